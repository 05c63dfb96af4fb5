namespace IncidentReporter.DAL.Models.DTOs.AuditV2
{
  /// <summary>
  /// A user that is not assignable for the audit.
  /// </summary>
  public class AllocationConflictDto
  {
    /// <summary>
    /// One entry per user and rule that failed. A user can appear more than once.
    /// </summary>
    public int UserId { get; set; }
    public string UserName { get; set; }

    /// <summary>Check id the rule belongs to.</summary>
    public string CheckId { get; set; }

    /// <summary>Rule that failed.</summary>
    public string Rule { get; set; }

    /// <summary>
    /// Detail of the failure.
    /// </summary>
    public string Detail { get; set; }
  }
}

namespace IncidentReporter.DAL.Models.DTOs.AuditV2
{
  /// <summary>
  /// Row of the eligible-users query.
  /// </summary>
  public class AllocationUserRow
  {
    /// <summary>
    /// Row shape that the eligible-users query maps into.
    /// </summary>
    public int UserId { get; set; }
    public string DisplayName { get; set; }
    public string Email { get; set; }
  }

  /// <summary>
  /// Row of the calendar config look-up (organisation and site).
  /// </summary>
  public class AllocationCalendarRow
  {
    /// <summary>
    /// Organisation and site calendar settings, kept as unparsed strings.
    /// </summary>
    public string OrgConfig { get; set; }
    public string SiteConfig { get; set; }
  }

  /// <summary>
  /// Stored allocation rules of a category.
  /// </summary>
  public class AllocationStoredRules
  {
    public bool OneAuditPerDay { get; set; }
    /// <summary>
    /// Stored as a string rather than a list, so it has to be parsed before use.
    /// </summary>
    public string BookedStateIds { get; set; }
    /// <summary>
    /// Stored as a string, the same as BookedStateIds.
    /// </summary>
    public string AvailabilityChecks { get; set; }
  }

  /// <summary>
  /// User skill-rank row.
  /// </summary>
  public class AllocationSkillRankRow
  {
    /// <summary>
    /// Rank of one skill for one user. There is one row per user and skill.
    /// </summary>
    public int UserId { get; set; }
    public int SkillId { get; set; }
    public int Rank { get; set; }
  }
}

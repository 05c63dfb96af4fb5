using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.AuditV2
{
  /// <summary>
  /// Per-category allocation settings.
  /// </summary>
  public class AllocationSettingsDto
  {
    /// <summary>
    /// Per-category flag that limits allocation to one audit per day.
    /// </summary>
    public bool OneAuditPerDay { get; set; }

    /// <summary>
    /// Check id of the Start-Date field.
    /// </summary>
    public string FromDateCheckId { get; set; }

    /// <summary>
    /// Check id of the End-Date field.
    /// </summary>
    public string ToDateCheckId { get; set; }

    /// <summary>
    /// State ids that make an audit count as "booked".
    /// </summary>
    public List<int> BookedStateIds { get; set; } = new List<int>();
  }
}

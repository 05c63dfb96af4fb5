/*
 * Returns one user's calendar over the From to To range: their audits, a per-day breakdown and the
 * busy-states flag, with both lists starting empty rather than null.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.AuditV2
{
  /// <summary>
  /// One user's audits and per-day breakdown.
  /// </summary>
  public class UserAuditCalendarResponseDto
  {
    public int UserId { get; set; }
    public string Name { get; set; }

    /// <summary>From date.</summary>
    public string From { get; set; }

    /// <summary>To date.</summary>
    public string To { get; set; }

    public List<CalendarAuditDto> Audits { get; set; } = new List<CalendarAuditDto>();
    public List<AvailabilityDayDto> Days { get; set; } = new List<AvailabilityDayDto>();
    public bool BusyStatesConfigured { get; set; }
  }
}

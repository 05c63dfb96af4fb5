/*
 * Holds the audit calendar result: the audits, the holidays to show beside them, and a flag for
 * whether busy states are configured. Both lists start empty.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.AuditV2
{
  /// <summary>
  /// calendarAuditInspection response.
  /// </summary>
  public class AuditCalendarResponseDto
  {
    public bool BusyStatesConfigured { get; set; }

    public List<CalendarAuditDto> Audits { get; set; } = new List<CalendarAuditDto>();

    public List<CalendarHolidayDto> Holidays { get; set; } = new List<CalendarHolidayDto>();
  }

  /// <summary>
  /// A holiday shown on the calendar.
  /// </summary>
  public class CalendarHolidayDto
  {
    public string Date { get; set; }
    public string Label { get; set; }
    public string Source { get; set; }
    /// <summary>
    /// SiteId is nullable, so a holiday may carry no site.
    /// </summary>
    public int? SiteId { get; set; }
  }
}

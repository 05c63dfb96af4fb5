/*
 * Shapes the audit calendar's rows: each CalendarAuditDto is one audit with its category, site,
 * date span, state and the people selected on it, and each CalendarPersonDto ties a user id and
 * name to the check id that selected them.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.AuditV2
{
  /// <summary>
  /// A person selected on an audit.
  /// </summary>
  public class CalendarPersonDto
  {
    public string CheckId { get; set; }
    public int UserId { get; set; }
    public string Name { get; set; }
  }

  /// <summary>
  /// One audit row of the calendar-audit list.
  /// </summary>
  public class CalendarAuditDto
  {
    public int Id { get; set; }
    public string Uid { get; set; }

    public int CategoryId { get; set; }
    public string CategoryName { get; set; }

    public int SiteId { get; set; }
    public string SiteName { get; set; }

    public System.DateTime From { get; set; }
    public System.DateTime To { get; set; }

    public string State { get; set; }
    public int StateTypeId { get; set; }

    public bool IsBusy { get; set; }

    /// <summary>
    /// Starts as an empty list, so an audit with no people has an empty collection rather than null
    /// unless a caller replaces it.
    /// </summary>
    public List<CalendarPersonDto> People { get; set; } = new List<CalendarPersonDto>();
  }
}

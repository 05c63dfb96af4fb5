using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.AuditV2
{
  /// <summary>
  /// One page of users of the availability calendar between From and To, with their days.
  /// </summary>
  public class AvailabilityCalendarResponseDto
  {
    public string From { get; set; }
    public string To { get; set; }
    public int TotalCount { get; set; }
    public int PageNumber { get; set; }
    public int PageSize { get; set; }
    public bool BusyStatesConfigured { get; set; }
    public List<AvailabilityUserDto> Users { get; set; } = new List<AvailabilityUserDto>();
  }

  /// <summary>
  /// An audit shown on a day of the availability grid.
  /// </summary>
  public class CalendarDayAuditDto
  {
    /// <summary>
    /// An audit shown inside one day cell.
    /// </summary>
    public int AuditId { get; set; }
    public string Uid { get; set; }
    public string CategoryName { get; set; }
  }

  /// <summary>
  /// One user row of the availability calendar.
  /// </summary>
  public class AvailabilityUserDto
  {
    public int UserId { get; set; }
    public string Name { get; set; }
    public List<AvailabilityDayDto> Days { get; set; } = new List<AvailabilityDayDto>();
  }

  /// <summary>
  /// One day of the availability grid.
  /// </summary>
  public class AvailabilityDayDto
  {
    /// <summary>
    /// The day is a string and not a DateTime, so the format is set by whoever fills it.
    /// </summary>
    public string Date { get; set; }

    public string Status { get; set; }

    public List<CalendarDayAuditDto> Audits { get; set; } = new List<CalendarDayAuditDto>();
    public string HolidayLabel { get; set; }
    /// <summary>
    /// Nullable, so left unset it serialises as null, not false.
    /// </summary>
    public bool? HasHiddenAudit { get; set; }
  }
}

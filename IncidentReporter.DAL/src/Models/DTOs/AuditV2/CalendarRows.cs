using System;

namespace IncidentReporter.DAL.Models.DTOs.AuditV2
{
  /// <summary>
  /// Row of the audit calendar query.
  /// </summary>
  public class AuditCalendarRow
  {
    /// <summary>
    /// One row per audit and selected person. An audit with several people gives several rows.
    /// </summary>
    public int AuditId { get; set; }
    public string Uid { get; set; }
    public int SiteId { get; set; }
    public string SiteName { get; set; }
    public int CategoryId { get; set; }
    public string CategoryName { get; set; }
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public string AuditState { get; set; }
    public int StateTypeId { get; set; }
    public string CheckId { get; set; }
    /// <summary>
    /// Null when the audit has no user in this check.
    /// </summary>
    public int? UserId { get; set; }
  }

  /// <summary>
  /// Parameters of the audit calendar query.
  /// </summary>
  public class AuditCalendarQuery
  {
    /// <summary>
    /// Parameters handed to the audit calendar query. The range is given in UTC.
    /// </summary>
    public int OrgId { get; set; }
    public int UsersModuleId { get; set; }
    public int AuditModuleId { get; set; }
    public DateTime FromUtc { get; set; }
    public DateTime ToUtc { get; set; }

    public System.Collections.Generic.List<int> SiteIds { get; set; }
    public System.Collections.Generic.List<int> CategoryIds { get; set; }
    public System.Collections.Generic.List<int> UserIds { get; set; }
    public System.Collections.Generic.List<int> StateTypeIds { get; set; }
    /// <summary>
    /// Keeps only the users listed in UserIds.
    /// </summary>
    public bool OnlyListedUsers { get; set; }
    /// <summary>
    /// Upper limit on the rows the query returns.
    /// </summary>
    public int MaxRows { get; set; }
  }

  /// <summary>
  /// User row of the availability calendar.
  /// </summary>
  public class CalendarUserRow
  {
    public int UserId { get; set; }
    public string DisplayName { get; set; }
  }

  /// <summary>
  /// A page of calendar users with the total count.
  /// </summary>
  public class CalendarUsersPage
  {
    /// <summary>
    /// Total matching users. It is not the size of the page.
    /// </summary>
    public int Total { get; set; }
    public System.Collections.Generic.List<CalendarUserRow> Users { get; set; } = new System.Collections.Generic.List<CalendarUserRow>();
  }

  /// <summary>
  /// Calendar config of a site.
  /// </summary>
  public class CalendarSiteConfigRow
  {
    public int SiteId { get; set; }
    public string CalendarConfig { get; set; }
  }
}

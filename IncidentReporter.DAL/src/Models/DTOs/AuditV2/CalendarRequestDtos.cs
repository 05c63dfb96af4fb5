/*
 * Defines the two calendar request bodies: a filter for the audit calendar by date range, sites,
 * categories, users and state types, and a paged request for the availability calendar narrowed by
 * date range, site, skills and users.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.AuditV2
{
  /// <summary>
  /// Calendar audit request.
  /// </summary>
  public class AuditCalendarRequestDto
  {
    public DateTime? From { get; set; }
    public DateTime? To { get; set; }
    public List<int> SiteIds { get; set; }
    public List<int> CategoryIds { get; set; }
    public List<int> UserIds { get; set; }
    public List<int> StateTypeIds { get; set; }
  }

  /// <summary>
  /// Availability calendar request (paged).
  /// </summary>
  public class AvailabilityCalendarRequestDto
  {
    public DateTime? From { get; set; }
    public DateTime? To { get; set; }
    public int? SiteId { get; set; }
    public List<int> SkillIds { get; set; }
    public List<int> UserIds { get; set; }
    /// <summary>
    /// Both paging values are plain ints, so an omitted value arrives as 0.
    /// </summary>
    public int PageNumber { get; set; }
    public int PageSize { get; set; }
  }
}

/*
 * Holds the filter for incident list queries and a smaller filter for ticket lists.
 * IncidentsFilter mixes single values and lists of ids, sort settings, paging and flags. Only
 * CompanyId starts as an empty list; every other list is null until set. TicketsFilter carries ids
 * and sort settings as plain strings.
 */
using System;
using System.Collections.Generic;
using System.Web;

namespace IncidentReporter.DAL.Models
{
    public class IncidentsFilter
    {
        public List<int> OrgId { get; set; }
        public List<int> DivisionId { get; set; }
        public List<int> LocationId { get; set; }
        public List<int> ProjectIds { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        /// <summary>
        /// Nullable paging, so null means no page or limit was given, which differs from 0.
        /// </summary>
        public int? PageNumber { get; set; }
        public int? PageLimit { get; set; }
        public string SearchTerm { get; set; }
        /// <summary>
        /// SortingColumn and SortingOrder are separate lists. Nothing here checks that they have
        /// the same length or that their entries match by index.
        /// </summary>
        public List<string> SortingColumn { get; set; }
        public List<string> SortingOrder { get; set; }
        public int? UserId { get; set; }
        public List<int> AssignedTo { get; set; }
        /// <summary>
        /// The status can be given several ways: as this string, the IncidentStatuses list,
        /// IncidentStatusId and IncidentStatusIds. All of them can be set at once.
        /// </summary>
        public string IncidentStatus { get; set; }
        public List<int> ReportedByUserIds { get; set; }
        public List<int> DepartmentId { get; set; }
        public List<string> Column { get; set; }
        /// <summary>
        /// Defaults to false when not sent.
        /// </summary>
        public bool Export { get; set; }
        public List<string> IncidentStatuses { get; set; }
        public string CurrentUserTicketStatus { get; set; }
        public int CurrentUserId { get; set; }
        public bool ShowReportedTicket { get; set; }
        public int? IncidentStatusId { get; set; }
        public List<int> IncidentStatusIds { get; set; }
        public List<int> AreaIds { get; set; }
        /// <summary>
        /// Starts as an empty list rather than null, so a reader can enumerate it without a null
        /// check. A caller that assigns null replaces the list.
        /// </summary>
        public List<int> CompanyId { get; set; } = new List<int>();
        public List<string> HazardCategories { get; set; }
        public bool ApplyHazardCategoryFilter { get; set; }
        /// <summary>
        /// A list of long rather than int, unlike the other id lists in this class.
        /// </summary>
        public List<long> HazardCategoryChecklistIds { get; set; }
    }

    /// <summary>
    /// Ids are strings here and sorting takes a single column and order, unlike the lists in
    /// IncidentsFilter.
    /// </summary>
    public class TicketsFilter
    {
        public string OrganisationId { get; set; }
        public string UserId { get; set; }
        public int? PageNumber { get; set; }
        public int? PageLimit { get; set; }
        public string SearchTerm { get; set; }
        public string SortingColumn { get; set; }
        public string SortingOrder { get; set; }
    }
}

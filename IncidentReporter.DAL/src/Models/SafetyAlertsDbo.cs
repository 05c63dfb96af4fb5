/*
 * Models safety alert listing and summaries: a main alert row, the filter a list query takes,
 * small rows that attach assignees and action tracker counts to alerts or count alerts per state
 * type, and a flat row for export. The main row keeps its stored columns first, then name and
 * display fields such as PendingWith, DaysToClose and ClosedOn held as strings. Most filter fields
 * are lists, so one request can cover many organisations, sites or users at once.
 */
using System;
using System.Collections.Generic;
using IncidentReporter.DAL.Models.DTOs.SafetyAlerts;

namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// Main SafetyAlerts record
    /// </summary>
    public class SafetyAlertsDbo
    {
        public int Id { get; set; }
        public int OrganisationId { get; set; }
        public int SiteId { get; set; }
        public int CategoryId { get; set; }
        public string Uid { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// AlertState holds the state as text while AlertStateTypeId is a nullable id, so an alert
        /// can carry a state name with no type id.
        /// </summary>
        public string AlertState { get; set; }
        public int? AlertStateTypeId { get; set; }
        /// <summary>
        /// ReportedBy is nullable and independent of IsAnonymous; this type does not clear one when
        /// the other is set.
        /// </summary>
        public int? ReportedBy { get; set; }
        public bool IsAnonymous { get; set; }
        public DateTime? AlertTimestamp { get; set; }
        public DateTime? DueDate { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
        /// <summary>
        /// Uses the shared RecordStatus type, as the assignee and checks rows do.
        /// </summary>
        public RecordStatus Status { get; set; }

        public string LocationName { get; set; }
        public string CategoryName { get; set; }
        public string ReportedByName { get; set; }
        public string AssignedToName { get; set; }
        /// <summary>
        /// ActionChecks and ListPageChecks are typed as object, so any parsed or raw value can be
        /// assigned and callers must cast or serialize it themselves.
        /// </summary>
        public object ActionChecks { get; set; }
        public object ListPageChecks { get; set; }
        /// <summary>
        /// A list of assignee DTOs, while AssignedToName above holds a single name string.
        /// </summary>
        public List<SafetyAlertsAssignedUsersDto> AssignedTo { get; set; }
        public List<AssociatedModuleRecordDto> AssociatedModules { get; set; }
        /// <summary>
        /// Stays 0 when no count is attached.
        /// </summary>
        public int ActionTrackerCount { get; set; }
        public string PendingWith { get; set; }
        /// <summary>
        /// DaysToClose and ClosedOn are strings, so they hold text rather than numbers or dates.
        /// </summary>
        public string DaysToClose { get; set; }
        public string ClosedOn { get; set; }
        public string Severity { get; set; }
    }
    
    /// <summary>
    /// Inputs to the alert list query; each list field accepts several ids at once.
    /// </summary>
    public class SafetyAlertListFilter
{
    public List<int> OrgId { get; set; }
    public List<int> SiteId { get; set; }
        public List<int> DivisionId { get; set; }
        public List<int> DepartmentId { get; set; }
    public List<int> AssignedTo { get; set; }
    public List<int> ReportedByUserIds { get; set; }
        public List<int> CompanyId { get; set; }
    /// <summary>
    /// Both dates are nullable, so either bound may be omitted.
    /// </summary>
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public string SearchTerm { get; set; }
    public List<string> SortingColumn { get; set; }
    public List<string> SortingOrder { get; set; }
    public List<string> Columns { get; set; }
    /// <summary>
    /// Paging values are plain ints and default to 0 when not supplied.
    /// </summary>
    public int PageNumber { get; set; }
        public int PageLimit { get; set; }
        public int? CurrentUserId { get; set; }

        public bool ShowPendingWithMe { get; set; }
        /// <summary>
        /// A list here, unlike the single nullable AlertStateTypeId on SafetyAlertsDbo, so several
        /// state types can be requested together.
        /// </summary>
        public List<int> AlertStateTypeId { get; set; }
        public string CurrentUserTicketStatus { get; set; }

        /// <summary>
        /// Filter by associated module links (Kaizen, PC, WP, TempWorker). OR across entries; "None" requires no rows of any module type.
        /// </summary>
        public List<ModuleAssociationFilterDto> AssociationFilters { get; set; }
        /// <summary>
        /// A list of ids kept separate from the ShowPendingWithMe flag, which is false by default.
        /// </summary>
        public List<int> PendingWithMeIds { get; set; }
        /// <summary>
        /// A single nullable user id, unlike the ReportedByUserIds list.
        /// </summary>
        public int? ShowOwnUserId { get; set; }
    }

    /// <summary>
    /// For attaching AssignedTo list to a list of alerts (list endpoint)
    /// </summary>
    public class SafetyAlertAssigneeDbo
    {
        /// <summary>
        /// One row per alert and assignee pair, with its own audit fields and RecordStatus.
        /// </summary>
        public int SafetyAlertId { get; set; }
        public int AssignedTo { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
    }

    /// <summary>
    /// For attaching ActionTrackerCount to a list of alerts
    /// </summary>
    public class SafetyAlertActionTrackerCountDbo
    {
        /// <summary>
        /// The alert key is named AlertId here but SafetyAlertId on the assignee and raw check
        /// rows.
        /// </summary>
        public int AlertId { get; set; }
        public int ActionTrackerCount { get; set; }
    }

    /// <summary>
    /// Single row for EHS summary: alert id, state type, and checks JSON (for days-overdue by exposure only — no SafetyAlerts fetch).
    /// </summary>
    public class SafetyAlertEhsSummaryRowDbo
    {
        public int AlertId { get; set; }
        /// <summary>
        /// Nullable, so a row can carry checks with no state type.
        /// </summary>
        public int? StateTypeId { get; set; }
        /// <summary>
        /// Kept as a raw string; this type does no parsing.
        /// </summary>
        public string Checks { get; set; }
    }

    /// <summary>
    /// ResolvedOn, AlertTimestamp and DueDate are non-nullable DateTime, so if never set they hold
    /// DateTime.MinValue, while AlertTimestampDisplay and DueDateDisplay carry separate text forms.
    /// </summary>
    public class SafetyAlertExportRow
    {
        public string Uid { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public string LocationName { get; set; }
        /// <summary>
        /// Location is a separate string held beside LocationName.
        /// </summary>
        public string Location { get; set; }
        public string CategoryName { get; set; }
        public string Description { get; set; }
        public string ReportedByName { get; set; }
        public string ReportedByDesignation { get; set; }
        public string Departments { get; set; }
        public string AssignedToName { get; set; }
        public string AlertState { get; set; }
        public DateTime ResolvedOn { get; set; }
        public string ResolvedByName { get; set; }
        public DateTime AlertTimestamp { get; set; }
        public DateTime DueDate { get; set; }
        public string AlertTimestampDisplay { get; set; }
        public string DueDateDisplay { get; set; }
        public string PendingWith { get; set; }
        public string Checks { get; set; }
        public string DaysToClose { get; set; }
        public string ClosedOn { get; set; }
        public string Severity { get; set; }
        public string AreaName { get; set; }
        public string ProjectName { get; set; }
        public string UserType { get; set; }
        /// <summary>
        /// OverdueDays and Logs are strings, so any count or entries arrive already formatted as
        /// text.
        /// </summary>
        public string OverdueDays { get; set; }
        public string Logs { get; set; }
    }

    /// <summary>
    /// Minimal row for processing checks to count by State Exposure (StateTypeId)
    /// </summary>
    public class SafetyAlertCheckRawDbo
    {
        /// <summary>
        /// Holds just an alert id and its checks text.
        /// </summary>
        public int SafetyAlertId { get; set; }
        public string Checks { get; set; }
    }

    /// <summary>
    /// Per-state-type counts for summary cards (checks path only; no SafetyAlerts fetch)
    /// </summary>
    public class SafetyAlertStateTypeCountDbo
    {
        public int StateTypeId { get; set; }
        /// <summary>
        /// A plain int that stays 0 when unset.
        /// </summary>
        public int Count { get; set; }
    }
}

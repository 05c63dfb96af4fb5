/*
 * Shapes the action tracker module's data as it moves between database rows, the BLL and JSON
 * answers. It covers a list row that combines the tracker's own columns, joined names and per-row
 * extras; the tracker's checks and assignee rows; the list filter and the export row; what a
 * tracker's PDF is filled from; and the snapshot of audited fields. Newtonsoft writes the JToken
 * properties as nested JSON. JSON columns read from the database travel as plain strings.
 */
using IncidentReporter.DAL.Models.DTOs.ActionTrackers.Enums;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// One action tracker (action_trackers) as the list, export and update read it: its own columns, the
    /// site, category and reporter names joined in, and the values the BLL adds per row (assignees,
    /// departments, linked records, pending-with, overdue days).
    /// </summary>
    public class ActionTrackersDbo
    {
        public int Id { get; set; }
        public string Uid { get; set; }
        public int OrganisationId { get; set; }
        public int SiteId { get; set; }
        public int CategoryId { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// ActionTrackerState holds the current state name and ActionTrackerStateTypeId its state
        /// type id. The id is nullable, so a row can carry a state name with no type id.
        /// </summary>
        public string ActionTrackerState { get; set; }
        public int? ActionTrackerStateTypeId { get; set; }
        public int ReportedBy { get; set; }
        public DateTime ActionTrackerTimestamp { get; set; }
        public DateTime? DueDate { get; set; }
        public ActionTrackerPriority? Priority { get; set; }
        /// <summary>
        /// ModuleId, EntityId, SectionId and CheckId are all optional, so a tracker may carry none
        /// of them. CheckId is text, while the other three are integer ids.
        /// </summary>
        public int? ModuleId { get; set; }
        public int? EntityId { get; set; }
        public int? SectionId { get; set; }
        public string CheckId { get; set; }
        public DateTime? ResolvedOn { get; set; }
        public int? ResolvedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }

        /// <summary>
        /// LocationName, CategoryName and ReportedByName are display names for SiteId, CategoryId
        /// and ReportedBy. AssignedToUsers, Departments, PendingWith and OverDue are each a single
        /// display string, not lists of ids.
        /// </summary>
        public string LocationName { get; set; }
        public string CategoryName { get; set; }
        public string ReportedByName { get; set; }
        public string AssignedToUsers { get; set; }
        public string Departments { get; set; }
        public string PendingWith { get; set; }
        public string OverDue { get; set; }

        /// <summary>The action history as read (JSON text), parsed to a token for the answer.</summary>
        public object ActionChecks { get; set; }

        /// <summary>
        /// JsonIgnore keeps the raw checks text out of serialized answers, so an answer carries the
        /// list-page checks once, as the ListPageChecks token, and not also as escaped text.
        /// </summary>
        [JsonIgnore]
        public string ListPageChecksString { get; set; }
        public JToken ListPageChecks { get; set; }

        /// <summary>
        /// AssociatedModules can hold several linked records, while PrimaryAssociation holds a
        /// single one. Neither has an initializer, so both stay null unless set.
        /// </summary>
        public List<AssociatedModuleRecordDto> AssociatedModules { get; set; }
        public PrimaryAssociationDto PrimaryAssociation { get; set; }
    }

    /// <summary>A tracker's checks row (action_tracker_checks).</summary>
    public class ActionTrackerChecksDbo
    {
        public int Id { get; set; }
        public int ActionTrackerId { get; set; }
        public int OrganisationId { get; set; }
        /// <summary>
        /// Checks, ActionChecks and ListPageChecks hold JSON as plain text, and nothing in this
        /// class parses them.
        /// </summary>
        public string Checks { get; set; }
        public string ActionChecks { get; set; }
        public string ListPageChecks { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
    }

    /// <summary>One assignee row of a tracker (action_tracker_assignees).</summary>
    public class ActionTrackersAssigneesDbo
    {
        public int Id { get; set; }
        public int ActionTrackerId { get; set; }
        /// <summary>
        /// AssignedTo is the assignee's user id and AssignedToDisplayName the name shown for it. A
        /// tracker with several assignees has one such row per user.
        /// </summary>
        public int AssignedTo { get; set; }
        public int OrganisationId { get; set; }
        public string AssignedToDisplayName { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
    }

    /// <summary>The action tracker list's filter (POST .../Action-Trackers/All and /Export).</summary>
    public class ActionTrackerListFilter
    {
        public int OrgId { get; set; }
        /// <summary>
        /// SiteId and CategoryId are lists, so one filter can match several sites or categories at
        /// once. StartDate and EndDate are optional bounds.
        /// </summary>
        public List<int> SiteId { get; set; }
        public List<int> CategoryId { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        /// <summary>
        /// PageNumber and PageLimit are plain ints with no initializers, so both read 0 when a
        /// request leaves them out.
        /// </summary>
        public int PageNumber { get; set; }
        public int PageLimit { get; set; }
        public int? CurrentUserId { get; set; }
        /// <summary>
        /// ShowPendingWithMe is only a flag; the user it concerns comes from CurrentUserId.
        /// ShowOwnUserId carries its own user id.
        /// </summary>
        public bool ShowPendingWithMe { get; set; }
        public int? ShowOwnUserId { get; set; }
        /// <summary>The export's chosen columns (keys of the list's fields or list-page checks).</summary>
        public List<string> Column { get; set; }
    }

    /// <summary>One row of the action tracker list export.</summary>
    public class ActionTrackerExportRow
    {
        public int Id { get; set; }
        public string Uid { get; set; }
        public string LocationName { get; set; }
        public string Location { get; set; }
        public string ActionTrackerState { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public DateTime? DueDate { get; set; }
        public string ReportedBy { get; set; }
        public string AssignedToUsers { get; set; }
        public string ActionTrackerDescription { get; set; }
        public string Category { get; set; }
        public ActionTrackerPriority? Priority { get; set; }
        public string Departments { get; set; }
        /// <summary>
        /// ListPageChecks is kept as a token because the export's chosen columns may be keys inside
        /// these checks rather than fields of this row.
        /// </summary>
        public JToken ListPageChecks { get; set; }
        public string OverdueDays { get; set; }
        public string PendingWith { get; set; }
    }

    /// <summary>What one tracker's PDF is filled from.</summary>
    public class ActionTrackerExportDbo
    {
        public ActionTrackerDetailsDbo Details { get; set; }
        /// <summary>
        /// TransitionHistoryJson is unparsed JSON text, held next to the Details object.
        /// </summary>
        public string TransitionHistoryJson { get; set; }
    }

    /// <summary>The tracker fields and names its PDF prints.</summary>
    public class ActionTrackerDetailsDbo
    {
        public int ActionTrackerId { get; set; }
        public string Uid { get; set; }
        public string ReportNo { get; set; }
        public string ConfigChecks { get; set; }
        public string ActionTrackerType { get; set; }
        public int CategoryId { get; set; }
        public string Category { get; set; }
        public int OrganisationId { get; set; }
        public string SiteName { get; set; }
        public string ProjectSite { get; set; }
        public string RaisedByName { get; set; }
        public string StatusName { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public DateTime? DateObservedIdentified { get; set; }
        public string Time { get; set; }
        public ActionTrackerPriority? Priority { get; set; }
        public DateTime? DueDate { get; set; }
        public string AssignedToUsers { get; set; }
        public string Departments { get; set; }
        public List<ActionTrackerAttachmentDbo> Attachments { get; set; }
        /// <summary>
        /// UserIdNameMap pairs each user id with a name, so ids can be printed as names.
        /// </summary>
        public Dictionary<int, string> UserIdNameMap { get; set; }
    }

    /// <summary>A tracker's audited fields (old and new value of its audit row).</summary>
    public class AuditLogActionTrackerDbo
    {
        public string Description { get; set; }
        /// <summary>
        /// DueDate is held as text and AssignedTo as a list of strings, rather than as a date and
        /// user ids.
        /// </summary>
        public string DueDate { get; set; }
        public ActionTrackerPriority? Priority { get; set; }
        public List<string> AssignedTo { get; set; }
        public JToken Checks { get; set; }
        public string State { get; set; }
    }
}

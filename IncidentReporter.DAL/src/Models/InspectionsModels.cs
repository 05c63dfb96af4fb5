/*
 * Rows and counts for inspections: user assignments, dated per-site counts, dashboard tallies (for
 * one site, or per site with names), reminder rows for notifications, reminder status, counts
 * grouped by status, asset-type mappings, approval dates and raw check configs. Every class is a
 * property bag with CLR defaults. The reminder notification row is the widest one: it joins
 * schedule, inspection, site, user and channel data so that a sender can work from one row.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class InspectionAssignedToUser
    {
        /// <summary>
        /// This is the user the inspection is assigned to. CreatedBy and ModifiedBy are the users
        /// who wrote the row.
        /// </summary>
        public int AssignedToUserId { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public int InspectionId { get; set; }
        public int ModifiedBy { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int Status { get; set; }
        public int Id { get; set; }
    }

    public class InspectionCountDTO
    {
        public int Count { get; set; }
        /// <summary>
        /// Count is tied to one InspectionDate and SiteId, so a range of days across several sites
        /// arrives as one row per day and site.
        /// </summary>
        public DateTime InspectionDate { get; set; }
        public int SiteId { get; set; }
    }

    public class InspectionDashboardCountsDTO
    {
        public int AssignedToMe { get; set; }
        public int DueToday { get; set; }
        public int Pending { get; set; }
        public int RaisedByMe { get; set; }
        /// <summary>
        /// The five tallies are separate counts and need not add up to a total, because one
        /// inspection can fall under more than one of them.
        /// </summary>
        public int RaisedForMe { get; set; }
    }

    public class InspectionReminderNotificationDBO
    {
        /// <summary>The inspection_reminder_schedule row's id (the query's irs.id).</summary>
        public int Id { get; set; }
        public string AssetName { get; set; }
        public string CreatedByName { get; set; }
        public DateTime CreatedOn { get; set; }
        public string DepartmentName { get; set; }
        /// <summary>
        /// DueDate is nullable, while DueDateFormatted is a separate string. The two are not kept
        /// in step by this class.
        /// </summary>
        public DateTime? DueDate { get; set; }
        public string DueDateFormatted { get; set; }
        public string CountryCode { get; set; }
        public string Email { get; set; }
        /// <summary>
        /// EmailFlag, NotificationFlag and WhatsAppFlag are separate booleans, one for each
        /// channel. Email and WhatsAppNumber carry the matching addresses, and CountryCode sits
        /// alongside them.
        /// </summary>
        public bool EmailFlag { get; set; }
        public int InspectionId { get; set; }
        public string InspectionName { get; set; }
        public string InspectionStatusName { get; set; }
        public string InspectionType { get; set; }
        public string InspectionUid { get; set; }
        public DateTime ModifiedOn { get; set; }
        public bool NotificationFlag { get; set; }
        public int OrganisationId { get; set; }
        /// <summary>
        /// ReminderId is separate from the schedule-row Id above and from InspectionId.
        /// </summary>
        public int ReminderId { get; set; }
        public int ReminderStatus { get; set; }
        /// <summary>
        /// This is a plain int with no unit given here.
        /// </summary>
        public int ReminderTime { get; set; }
        /// <summary>
        /// ReminderTriggerDate and TriggeredOn are separate non-nullable dates, so a row not yet
        /// triggered still carries a DateTime value in TriggeredOn.
        /// </summary>
        public DateTime ReminderTriggerDate { get; set; }
        public int SiteId { get; set; }
        public string SiteName { get; set; }
        public DateTime TriggeredOn { get; set; }
        public int UserId { get; set; }
        public string UserName { get; set; }
        public bool WhatsAppFlag { get; set; }
        public string WhatsAppNumber { get; set; }
    }

    public class InspectionReminderResponseDTO
    {
        public string CreatedByName { get; set; }
        public DateTime CreatedOn { get; set; }
        public int Id { get; set; }
        public int OrganisationId { get; set; }
        public string SiteName { get; set; }
        public string TypeName { get; set; }
        public string Uid { get; set; }
    }

    /// <summary>
    /// This is the status row written for one reminder, inspection and user. Its fields match the
    /// reminder columns of the notification row above.
    /// </summary>
    public class InspectionReminderStatusDBO
    {
        public int OrganisationId { get; set; }
        public int ReminderId { get; set; }
        public int InspectionId { get; set; }
        public int UserId { get; set; }
        public int ReminderStatus { get; set; }
        public DateTime TriggeredOn { get; set; }
        public DateTime ReminderTriggerDate { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
    }

    public class InspectionStatusGroupCountDTO
    {
        public string Status { get; set; }
        /// <summary>
        /// StatusPosition is returned with each group so that callers can order the groups by
        /// position rather than by name.
        /// </summary>
        public int StatusPosition { get; set; }
        public int Count { get; set; }
    }

    public class InspectionTypeAssetTypeMappingDTO
    {
        public int AssetTypeId { get; set; }
        public int CreatedBy { get; set; }
        public int InspectionTypeId { get; set; }
    }

    public class MultiSiteInspectionDashboardCountsDTO
    {
        /// <summary>
        /// The nested Counts object sits beside the same five tallies as flat fields on this class.
        /// Nothing here keeps the two copies equal.
        /// </summary>
        public InspectionDashboardCountsDTO Counts { get; set; }
        public int AssignedToMe { get; set; }
        public int DueToday { get; set; }
        public int Pending { get; set; }
        public int RaisedByMe { get; set; }
        public int RaisedForMe { get; set; }
        public int SiteId { get; set; }
        public string SiteName { get; set; }
    }

    public class InspectionApprovalDateResult
    {
        public int EntityId { get; set; }
        /// <summary>
        /// This is not nullable; an entity with no approval has no row here.
        /// </summary>
        public DateTime ApprovalDate { get; set; }
    }

    public class InspectionCheckRow
    {
        public int InspectionId { get; set; }
        /// <summary>
        /// This is the inspection's check configuration as an unparsed string.
        /// </summary>
        public string ConfigChecks { get; set; }
    }
}

/*
 * Data shapes for an incident and the records around it: the assignment row linking an incident to
 * a user, a reduced incident form with channel data, and a ticket. IncidentDBO gathers
 * attachments, checklist answers, field staff, history and other incidents, so one instance can
 * describe a whole incident with its related lists. The classes only store values, and where the
 * same data appears as both a list and a string, nothing here converts one into the other.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class IncidentDBO
    {
        /// <summary>
        /// Id is a long, like IncidentId in the other incident classes, while most other ids here
        /// are ints.
        /// </summary>
        public long Id { get; set; }
        public int? UserId { get; set; }
        /// <summary>
        /// TaskCount is a plain int, so it holds 0 on an object built without it, while the
        /// nullable media counts around it start as null.
        /// </summary>
        public int? ImageCount { get; set; }
        public int TaskCount { get; set; }
        public int? VideoCount { get; set; }
        public int? AudioCount { get; set; }
        public int? FileCount { get; set; }
        public string Location { get; set; }
        public int? OrganisationId { get; set; }
        public decimal? Latitude { get; set; }
        public decimal? Longitude { get; set; }
        public string IncidentUid { get; set; }
        public string UserUid { get; set; }
        public string IncidentDescription { get; set; }
        public string ResolvedBy { get; set; }
        public int? DivisionId { get; set; }
        public bool? AnonymouslyReported { get; set; }
        public int? OwnerId { get; set; }
        public int? LocationId { get; set; }
        public int? ProjectId { get; set; }
        public string ProjectName { get; set; }
        public string LocationName { get; set; }
        public DateTime? IncidentCreatedOn { get; set; }
        public RecordStatus? Status { get; set; }
        public DateTime? DueDate { get; set; }
        public DateTime? CreatedOn { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public int? DeletedDivisionId { get; set; }
        public bool? CanEscalated { get; set; }
        public DateTime? DateOfEscalation { get; set; }
        /// <summary>
        /// EscalateCronType, CronId, RetryCount and CronStatus are non-nullable, so a fresh object
        /// holds 0 for the ints and the value 0 for the enums.
        /// </summary>
        public EscalateType EscalateCronType { get; set; }
        public int? OverDue { get; set; }
        public List<IncidentAttachmentDBO> IncidentAttachments { get; set; }
        public List<int> DeletedAttachments { get; set; }
        public List<AppointmentDBO> Appointments { get; set; }
        public string ReportedBy { get; set; }
        public string MobileNumber { get; set; }
        public string CountryCode { get; set; }
        public string DivisionName { get; set; }
        public string OrganisationName { get; set; }
        public IncidentStatus? IncidentStatus { get; set; }
        [NoEmoji]
        public string Comments { get; set; }
        public string HistoryAttachments { get; set; }
        public List<CheckListDetails> CheckListData { get; set; }
        public int CheckListId { get; set; }
        public int? AssignedToID { get; set; }
        /// <summary>
        /// Assignees appear as a single AssignedToID, an id list, a name list and the string
        /// AssignedToUserNamesString; each is set separately and none is derived from another.
        /// </summary>
        public List<int> AssignedToUsers { get; set; }
        public string AssignedToName { get; set; }
        public List<string> AssignedToUserNames { get; set; }
        public List<FieldStaffDBO> FieldStaff { get; set; }
        public string UserEmail { get; set; }
        /// <summary>
        /// SimilarIncidents holds further IncidentDBO objects, each able to carry its own list, and
        /// SimilarIncidentsCount is stored apart from the list's Count.
        /// </summary>
        public List<IncidentDBO> SimilarIncidents { get; set; }
        public int? SimilarIncidentsCount { get; set; }
        public bool ResolveSimilarIncidents { get; set; }
        public DateTime? IncidentDateTime { get; set; }
        public string DisplayName { get; set; }
        public string NotificationType { get; set; }
        public int CronId { get; set; }
        public string UsersInvolved { get; set; }
        /// <summary>
        /// Users and Assets are id lists, UsersInvolved and AssetsInvolved are strings, and the
        /// Details lists hold richer entries; the class keeps none of them in step.
        /// </summary>
        public List<int> Users { get; set; }
        public List<UsersInvolvedDetails> UsersInvolvedDetails { get; set; }
        public List<int> Assets { get; set; }
        public string AssetsInvolved { get; set; }
        public List<AssetsInvolvedDetails> AssetsInvolvedDetails { get; set; }
        public List<ActivityDBO> Activities { get; set; }
        public bool? CanResolveIncidents { get; set; }
        public DateTime? Created { get; set; }
        public string IncidentOwnerPicture { get; set; }
        public string UserIds { get; set; }
        public Severity? Severity { get; set; }
        public DateTime? TargetDate { get; set; }
        public SeverityConfig SeverityConfig { get; set; }
        public string OthersInvolved { get; set; }
        /// <summary>
        /// LatestComment holds a structured comment while LatestCommentString is a separate string,
        /// and setting one leaves the other unchanged.
        /// </summary>
        public IncidentHistoryCommentDBO LatestComment { get; set; }
        public string LatestCommentString { get; set; }
        public DateTime? ResolvedOn { get; set; }
        public List<IncidentHistoryDBO> IncidentHistory { get; set; }
        public string UpdateSimilarIncidents { get; set; }
        public int? ResolvedById { get; set; }
        public DateTime? AssignedOn { get; set; }
        public int RetryCount { get; set; }
        public Status CronStatus { get; set; }
        public string Description { get; set; }
        public string ProfilePhoto { get; set; }
        public int OrgOwnerId { get; set; }
        public bool? AllowSms { get; set; }
        public string OrgAddress { get; set; }
        public int? PermitToWorkId { get; set; }
        /// <summary>
        /// PermitToWorkId is a single nullable id but PermitToWorkUId is a list of strings, so one
        /// incident object can carry several of the latter.
        /// </summary>
        public List<string> PermitToWorkUId { get; set; }
        public List<int> TaskIds { get; set; }
        public string AssignedToUserNamesString { get; set; }
        public int? DepartmentId { get; set; }
        public string DepartmentName { get; set; }
        public ReportedByType? ReportedByType { get; set; }
        public string CompanyName { get; set; }
        public string ContactName { get; set; }
        public int? AssetId { get; set; }
        public string PendingWith { get; set; }
        public int ExtensionsRequested { get; set; }
        public EntityTicketExtensionRequestDBO ExtensionRequest { get; set; }
        /// <summary>
        /// These int fields sit beside the nullable IncidentStatus enum; they default to 0 and are
        /// not read from the enum.
        /// </summary>
        public int IncidentStatusId { get; set; }
        public string IncidentStatusName { get; set; }
        public int IncidentStatusPosition { get; set; }
        public int? OverDueDays { get; set; }
        public int? AreaId { get; set; }
        public string AreaName { get; set; }
        public int? WorkPermitId { get; set; }
        public PtwTicketAssociationDto WorkPermit { get; set; }
        /// <summary>
        /// With Newtonsoft, JSON properties that match no member land in AdditionalData when
        /// reading, and its entries are written back as top-level properties when writing; it stays
        /// null if nothing extra arrives and nothing is assigned.
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, object> AdditionalData { get; set; }
        public string FirUid { get; set; }
    }

    public class IncidentUserDBO
    {
        public int Id { get; set; }
        public long IncidentId { get; set; }
        /// <summary>
        /// AssignedTo holds a user id as an int, and Status is a bare int rather than the
        /// RecordStatus enum used elsewhere.
        /// </summary>
        public int AssignedTo { get; set; }
        public int Status { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public int? ModifiedBy { get; set; }
    }

    /// <summary>
    /// A reduced incident that also carries channel data; IncidentDateTime is a non-nullable
    /// DateTime here, so it holds DateTime.MinValue when never set, unlike the nullable one in
    /// IncidentDBO.
    /// </summary>
    public class IncidentTeamsDBO
    {
        public long Id { get; set; }
        public int? UserId { get; set; }
        public string Location { get; set; }
        public decimal? Latitude { get; set; }
        public decimal? Longitude { get; set; }
        public string IncidentUid { get; set; }
        public string IncidentDescription { get; set; }
        public int? DivisionId { get; set; }
        public bool? AnonymouslyReported { get; set; }
        public int? LocationId { get; set; }
        public string LocationName { get; set; }
        public DateTime? CreatedOn { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public RecordStatus Status { get; set; }
        public int? ImageCount { get; set; }
        public string ReportedBy { get; set; }
        public string MobileNumber { get; set; }
        public string CountryCode { get; set; }
        public string DivisionName { get; set; }
        public string OrganisationName { get; set; }

        public int? AssignedToID { get; set; }
        public List<CheckListDetails> CheckListData { get; set; }
        public int CheckListId { get; set; }
        public DateTime? Created { get; set; }
        public string Description { get; set; }
        public DateTime IncidentDateTime { get; set; }
        public MsTeamsDataDBO MsTeamsData { get; set; }
    }

    public class MsTeamsDataDBO
    {
        public string ChannelId { get; set; }
        public string TenantId { get; set; }
        public string ServiceUrl { get; set; }
        /// <summary>
        /// UserData is typed as object, so it accepts any value, and code that reads it has to cast
        /// or inspect it.
        /// </summary>
        public object UserData { get; set; }
    }

    public class TicketsDBO
    {
        public long Id { get; set; }
        public int? UserId { get; set; }
        public string Location { get; set; }
        public int? OrganisationId { get; set; }
        public string TicketUid { get; set; }
        public string UserUid { get; set; }
        public string TicketDescription { get; set; }
        public RecordStatus? Status { get; set; }
        public DateTime? CreatedOn { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public string ReportedBy { get; set; }
        /// <summary>
        /// TicketStatus reuses the IncidentStatus enum, and TicketSeverity is a string kept beside
        /// the Severity enum; the class converts between neither pair.
        /// </summary>
        public IncidentStatus? TicketStatus { get; set; }
        public string Comments { get; set; }
        public List<CheckListDetails> TicketCheckListData { get; set; }
        public string UserIds { get; set; }

        public Severity? Severity { get; set; }
        public string TicketSeverity { get; set; }
        public DateTime? TargetDate { get; set; }
        public DateTime? ResolvedOn { get; set; }
        /// <summary>
        /// CreatedBy is a string here, unlike the int CreatedBy of the assignment and site role
        /// rows.
        /// </summary>
        public string CreatedBy { get; set; }
        public int TicketStatusId { get; set; }
        public string TicketStatusName { get; set; }
    }
}

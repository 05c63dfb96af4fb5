/*
 * Flat read model for one permit-to-work record. It combines identifiers, job type, company, site
 * and shift details, dates, and the people who requested, issued, reviewed and approved the
 * permit, with their names, phone numbers and coordinates. It also holds extension, closure and
 * cancellation details, involved users, assets, markers and files. Almost every value is nullable,
 * so unknown parts of a partly filled record stay null. Several collections appear twice, once as
 * a typed list and once as a separate string property.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.Ptw
{
    public class GetPtwDetailsDTO
    {
        public int? Id { get; set; }
        /// <summary>
        /// A single job type id sits beside a list of ids and, further down, two string forms of
        /// the ids and names; each is a separate auto-property, so nothing keeps them in step.
        /// </summary>
        public int? JobTypeId { get; set; }
        public List<int> JobTypeIds { get; set; }
        public string JobTypeName { get; set; }
        public int? OrganisationId { get; set; }
        public int? CompanyId { get; set; }
        public string CompanyName { get; set; }
        public int? SiteId { get; set; }
        public string SiteName { get; set; }
        public string PermitToWorkUId { get; set; }
        public string WorkLocation { get; set; }
        public string ScopeOfWork { get; set; }
        public DateTime? PermitToWorkStartDate { get; set; }
        public DateTime? PermitToWorkEndDate { get; set; }
        public int? ShiftId { get; set; }
        public string ShiftName { get; set; }
        public int? NoOfWorkers { get; set; }
        public string ToolsUsed { get; set; }
        public string WorkDescription { get; set; }
        public string ReferencePermitNumber { get; set; }
        public int? RequestedBy { get; set; }
        public string RequestedByName { get; set; }
        public DateTime? RequestedOn { get; set; }
        public DateTime? IssuedOn { get; set; }
        public int? IssuedBy { get; set; }
        public int? ApprovedBy { get; set; }
        /// <summary>
        /// Status and PermitToWorkStatus are nullable enums, so an unset value is null rather than
        /// the enum's zero member.
        /// </summary>
        public RecordStatus? Status { get; set; }
        public DateTime? ApprovedOn { get; set; }
        /// <summary>
        /// The numeric status id is kept apart from the enum above and the custom name below; the
        /// next expected status is likewise held as both an id and a name.
        /// </summary>
        public int? PtwStatusId { get; set; }
        public WorkPermitStatus? PermitToWorkStatus { get; set; }
        public string PtwStatusCustomName { get; set; }
        public int? NextExpectedStatusId { get; set; }
        public string NextExpectedStatus { get; set; }
        public DateTime? CreatedOn { get; set; }
        public int? CreatedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public int? ModifiedBy { get; set; }
        public DateTime? ReviewedOn { get; set; }
        public int? ReviewedBy { get; set; }
        public string ApprovedByName { get; set; }
        public string IssuedByName { get; set; }
        public string ReviewedByName { get; set; }
        public string RequestedByMobileNumber { get; set; }
        public string ApprovedByMobileNumber { get; set; }
        public string IssuedByMobileNumber { get; set; }
        public string ReviewedByMobileNumber { get; set; }
        public string PermitToWorkChecksString { get; set; }
        /// <summary>
        /// Starts as an empty list, as JobTypeNames does, so a new instance never has these null
        /// until a caller assigns null; PermitToWorkChecksString is a separate text property.
        /// </summary>
        public List<PermitToWorkSection> PermitToWorkChecks { get; set; } = new List<PermitToWorkSection>();
        public List<string> JobTypeNames { get; set; } = new List<string>();
        /// <summary>
        /// The assigned-to ids for each role are separate fields from IssuedBy, ReviewedBy and
        /// ApprovedBy above, so the two sets can differ.
        /// </summary>
        public int? IssuerAssignedTo { get; set; }
        public int? ReviewerAssignedTo { get; set; }
        public int? ApproverAssignedTo { get; set; }
        public string RejectionReason { get; set; }
        public string LatestExtensionUid { get; set; }
        public DateTime? StatusUpdatedOn { get; set; }
        /// <summary>
        /// The Ext-prefixed names and dates record the extension steps separately from the main
        /// request, issue, review, approval and rejection fields.
        /// </summary>
        public string ExtRequestedByName { get; set; }
        public string ExtIssuedByName { get; set; }
        public string ExtReviewedByName { get; set; }
        public string ExtApprovedByName { get; set; }
        public string CancelledByName { get; set; }
        public string ReApprovedByName { get; set; }
        public string RejectedByName { get; set; }
        public string ExtRejectedByName { get; set; }
        public DateTime? ExtRequestedOn { get; set; }
        public DateTime? ExtIssuedOn { get; set; }
        public DateTime? ExtReviewedOn { get; set; }
        public DateTime? ExtApprovedOn { get; set; }
        public DateTime? CancelledOn { get; set; }
        public DateTime? ReApprovedOn { get; set; }
        public DateTime? RejectedOn { get; set; }
        public DateTime? ExtRejectedOn { get; set; }
        public string PendingWith { get; set; }
        /// <summary>
        /// Start and end times are TimeSpan values held apart from the start and end DateTime
        /// fields above.
        /// </summary>
        public TimeSpan? PtwStartTime { get; set; }
        public TimeSpan? PtwEndTime { get; set; }
        public PtwValidationDBO PtwValidation { get; set; }
        /// <summary>
        /// Typed as object, so any value can be stored here and a consumer must check its runtime
        /// type before using it.
        /// </summary>
        public object PtwPreferences { get; set; }
        public string OrganisationShortCode { get; set; }
        public string SiteShortCode { get; set; }
        public string CompanyShortCode { get; set; }
        public string JobTypeShortCode { get; set; }
        /// <summary>
        /// Defaults to 1 rather than 0 when not set.
        /// </summary>
        public int IsOnline { get; set; } = 1;
        public bool? IsNightWork { get; set; }
        /// <summary>
        /// Coordinates are decimal. Each actor below has its own latitude and longitude pair, and
        /// RequestedLocation holds a further location object.
        /// </summary>
        public decimal? Latitude { get; set; }
        public decimal? Longitude { get; set; }
        public List<int> AssetIds { get; set; }
        public List<int> PtwUsersInvolved { get; set; }
        public string PtwOtherUsersInvolved { get; set; }
        public string UsersInvolved { get; set; }
        /// <summary>
        /// Involved users are split into previous-day and current-day lists, each for registered
        /// users and for other users, and all four share one item type.
        /// </summary>
        public List<PtwUsersInvolved> PreviousDayUsersInvolved { get; set; }
        public List<PtwUsersInvolved> PreviousDayOtherUsersInvolved { get; set; }
        public List<PtwUsersInvolved> CurrentDayUsersInvolved { get; set; }
        public List<PtwUsersInvolved> CurrentDayOtherUsersInvolved { get; set; }
        public string JobTypeIdsString { get; set; }
        public string JobTypeNamesString { get; set; }
        public decimal? RequestedByLatitude { get; set; }
        public decimal? RequestedByLongitude { get; set; }
        public decimal? IssuedByLatitude { get; set; }
        public decimal? IssuedByLongitude { get; set; }
        public decimal? ApprovedByLatitude { get; set; }
        public decimal? ApprovedByLongitude { get; set; }
        public decimal? ReviewedByLatitude { get; set; }
        public decimal? ReviewedByLongitude { get; set; }
        public LocationDTO RequestedLocation { get; set; }
        public bool? IsSigned { get; set; }
        public List<PtwClosureChecksDBO> PtwClosureChecks { get; set; }
        /// <summary>
        /// This string form sits next to the typed closure checks list; like StringJobTypeIds and
        /// StringJobTypeNames below, it is not derived from the list.
        /// </summary>
        public string StringPtwClosureChecks { get; set; }
        public bool? IsClosureSigned { get; set; }
        public string StringJobTypeIds { get; set; }
        public string StringJobTypeNames { get; set; }
        public List<SiteMarkerDBO> SiteMarkers { get; set; }
        /// <summary>
        /// The ids of site markers to delete sit beside the SiteMarkers list.
        /// </summary>
        public List<int> DeleteMarkerIds { get; set; }
        public string Comments { get; set; }
        public string HistoryAttachments { get; set; }
        public List<FileDetail> PtwAttachmentList { get; set; }
        public bool? IsUnInterruptedWork { get; set; }
        public string CountryCode { get; set; }
        public int? PendingWithUserId { get; set; }
        public int? DepartmentId { get; set; }
        public string DepartmentName { get; set; }
        public int? ClosureRequestedBy { get; set; }
        public string ClosureRequestedByName { get; set; }
        public DateTime? ClosureRequestedOn { get; set; }
        public List<CompanyUsersDTO> PtwCompanyUsers { get; set; }
        public DateTime? WorkPermitForDate { get; set; }
        public List<int> InspectionIds { get; set; }
        public string IssuerDisplayName { get; set; }
        public string ApproverDisplayName { get; set; }
        public string ReviewerDisplayName { get; set; }
        /// <summary>
        /// First and last names are kept as separate strings for each actor, alongside the combined
        /// name and display name fields above.
        /// </summary>
        public string RequestedByFirstName { get; set; }
        public string RequestedByLastName { get; set; }
        public string IssuedByFirstName { get; set; }
        public string IssuedByLastName { get; set; }
        public string ReviewedByFirstName { get; set; }
        public string ReviewedByLastName { get; set; }
        public string ApprovedByFirstName { get; set; }
        public string ApprovedByLastName { get; set; }
        public string ModifiedByFirstName { get; set; }
        public string ModifiedByLastName { get; set; }
    }
}

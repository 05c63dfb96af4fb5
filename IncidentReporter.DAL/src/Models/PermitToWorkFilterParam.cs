/*
 * Defines plain data shapes for permit-to-work queries: filters and paging, company and
 * user-company links, extension stage records with their checks, status lookups, short codes,
 * statistic rows and a wide export row. None of the types holds shared state or calls another. The
 * only behaviour is validation, through StringLength limits that report the given error keys and
 * through the private attribute inside PtwExtensionChecks. Every type with an ExtensionUID or
 * ExtensionUid field caps it at 50 characters. The stored, update and export shapes send their
 * coordinates in JSON as Lat and Long.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// Most filters are lists of nullable ids, so a list can be null, empty or hold null entries.
    /// No value is checked or normalised in this class.
    /// </summary>
    public class PermitToWorkFilterParam
    {
        public List<int?> SiteId { get; set; }
        public List<int?> CompanyId { get; set; }
        public List<int?> AssignedToId { get; set; }
        public int? OrgId { get; set; }
        public List<WorkPermitStatus> PermitToWorkStatus { get; set; }
        public int? PtwStatusId { get; set; }
        public bool? Live { get; set; }
        public bool? Pending { get; set; }
        /// <summary>
        /// There are three independent date windows: the total-permit graph, the dashboard, and the
        /// general FromDate/ToDate. Unlike PtwReportFilter.ToDate, none of these setters moves a
        /// value to the end of its day.
        /// </summary>
        public DateTime? TotalPtwGraphFromDate { get; set; }
        public DateTime? TotalPtwGraphToDate { get; set; }
        public DateTime? DashboardFromDate { get; set; }
        public DateTime? DashboardToDate { get; set; }
        public DateTime? FromDate { get; set; }
        public DateTime? ToDate { get; set; }
        public List<int?> ShiftId { get; set; }
        /// <summary>
        /// Both paging values are nullable and carry no range rule, so null, zero or negative
        /// numbers reach the consumer unchanged.
        /// </summary>
        public int? PageNumber { get; set; }
        public int? PageLimit { get; set; }
        public string SearchTerm { get; set; }
        /// <summary>
        /// SortingColumn and SortingOrder are separate lists. Nothing here ties their lengths or
        /// positions together.
        /// </summary>
        public List<string> SortingColumn { get; set; }
        public List<string> SortingOrder { get; set; }
        public int? RequestedBy { get; set; }
        public List<int?> JobType { get; set; }
        public List<string> Columns { get; set; }
        public bool IsAdminUser { get; set; }
        public bool IsMultiRoleEnabled { get; set; }
        public List<int?> DepartmentId { get; set; }
        public bool IsPortalUser { get; set; }
        public int? IsOnline { get; set; } // To help fetch only the offline data from the database
        public bool IsExport { get; set; }
        /// <summary>
        /// The client-level listing (PtwRepo.GetPtw): the ptw_status groups asked for (Live,
        /// Extended, Pending, ...) and whether to leave out the caller's own permits.
        /// </summary>
        public List<WorkPermitStatus> STATUS { get; set; } = new List<WorkPermitStatus>();
        public bool HideOwnPtwStatus { get; set; }

    }

    /// <summary>
    /// Unlike CompanyDBO, OrganisationId and CompanyTypeId are non-nullable ints that default to 0.
    /// Status is the nullable RecordStatus enum rather than an int. The name and short code keep
    /// the same limits and error keys.
    /// </summary>
    public class CompanyDTO
    {
        public int? Id { get; set; }
        [StringLength(255, ErrorMessage = "COMPANY_NAME_MAX_LENGTH_EXCEEDED")]
        public string CompanyName { get; set; }
        [StringLength(50, ErrorMessage = "COMPANY_SHORT_CODE_MAX_LENGTH_EXCEEDED")]
        public string CompanyShortCode { get; set; }
        public int OrganisationId { get; set; }
        public int CompanyTypeId { get; set; }
        public RecordStatus? Status { get; set; }
        public DateTime? CreatedOn { get; set; }
        public int? CreatedBy { get; set; }
        public DateTime? UpdatedOn { get; set; }
        public int? UpdatedBy { get; set; }
    }

    /// <summary>
    /// Sorting here takes a single column and order string, unlike the list form in
    /// PermitToWorkFilterParam. SiteId holds non-nullable ints.
    /// </summary>
    public class PermitToWorkPaginationParam
    {
        public int? PageNumber { get; set; }
        public int? PageLimit { get; set; }
        public string SearchTerm { get; set; }
        public string SortingColumn { get; set; }
        public string SortingOrder { get; set; }
        public List<int> SiteId { get; set; }
        public bool ContractorCompaniesOnly { get; set; }
        public int? CompanyTypeId { get; set; }
    }

    /// <summary>
    /// Links a user to a company within an organisation. All four fields are nullable, so an
    /// instance can exist with any of them missing.
    /// </summary>
    public class PTWUserCompanyDBO
    {
        public int? Id { get; set; }
        public int? UserId { get; set; }
        public int? OrganisationId { get; set; }
        public int? CompanyId { get; set; }
    }

    /// <summary>
    /// Records a user's action on a permit's extension, tied to it by PtwId, PtwVersion and
    /// ExtensionUID. The status appears both as the PTWTertiaryStatus enum and as the
    /// PtwTertiaryStatus string, and nothing here keeps the two in step.
    /// </summary>
    public class PTWTertiaryStatusUserDBO
    {
        public int? Id { get; set; }
        public int? PtwId { get; set; }
        public int? PtwVersion { get; set; }
        [StringLength(50, ErrorMessage = "EXTENSION_UID_MAX_LENGTH_EXCEEDED")]
        public string ExtensionUID { get; set; }
        public int? UserId { get; set; }
        public int? CompanyId { get; set; }
        public PTWTertiaryStatus? Status { get; set; }
        public int? PtwStatusId { get; set; }
        public string PtwTertiaryStatus { get; set; }
        public DateTime? CreatedOn { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public int? CreatedBy { get; set; }
        public int? ModifiedBy { get; set; }
        public int? Duration { get; set; }
        public List<PtwExtensionChecks> ExtensionChecks { get; set; }
        public DateTime? StatusUpdatedOn { get; set; }
        public int? IssuerAssignedTo { get; set; }
        public int? ReviewerAssignedTo { get; set; }
        public int? ApproverAssignedTo { get; set; }
        /// <summary>
        /// Latitude and Longitude are written and read in JSON under the names Lat and Long.
        /// Payloads must use those keys. Decimal keeps the coordinates without binary rounding.
        /// </summary>
        [JsonProperty("Lat")]
        public decimal? Latitude { get; set; }
        [JsonProperty("Long")]
        public decimal? Longitude { get; set; }
    }

    /// <summary>
    /// One check answer inside an extension. The check text is capped at 255 characters, Type is
    /// free text, and Value may hold any runtime type.
    /// </summary>
    public class PtwExtensionChecks
    {
        public int Id { get; set; }
        [StringLength(255, ErrorMessage = "CHECK_MAX_LENGTH_EXCEEDED")]
        public string Check { get; set; }
        /// <summary>
        /// The length rule is applied only when the dynamic value holds a string; other values pass.
        /// </summary>
        [DynamicStringLength(255, ErrorMessage = "VALUE_MAX_LENGTH_EXCEEDED")]
        public dynamic Value { get; set; }
        public string Type { get; set; }

        /// <summary>
        /// Because the class is nested and private, only PtwExtensionChecks can apply it. It passes
        /// the maximum straight to StringLengthAttribute and reuses that class's ErrorMessage
        /// handling.
        /// </summary>
        private sealed class DynamicStringLengthAttribute : StringLengthAttribute
        {
            public DynamicStringLengthAttribute(int maximumLength) : base(maximumLength) { }

            /// <summary>
            /// Trace: a 300-character string is a string, so base.IsValid runs and fails with
            /// VALUE_MAX_LENGTH_EXCEEDED. The number 42, a bool or null is not a string, so the
            /// method returns true before the base check.
            /// </summary>
            public override bool IsValid(object value) => !(value is string) || base.IsValid(value);
        }
    }

    /// <summary>
    /// Unlike the DBO, PtwStatusId is a non-nullable int that reads 0 if the caller omits it. This
    /// type adds a rejection reason, end and start dates and times, and an uninterrupted-work flag.
    /// </summary>
    public class PTWTertiaryStatusUpdateDTO
    {
        public int? Id { get; set; }
        public int? PtwId { get; set; }
        public int? PtwVersion { get; set; }
        [StringLength(50, ErrorMessage = "EXTENSION_UID_MAX_LENGTH_EXCEEDED")]
        public string ExtensionUID { get; set; }
        public int? UserId { get; set; }
        public int? CompanyId { get; set; }
        public PTWTertiaryStatus? Status { get; set; }
        public int PtwStatusId { get; set; }
        public string PtwStatusCustomName { get; set; }
        public int? Duration { get; set; }
        public string RejectionReason { get; set; }
        public DateTime? CreatedOn { get; set; }
        public int? CreatedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public int? ModifiedBy { get; set; }
        public List<PtwExtensionChecks> ExtensionChecks { get; set; }
        public DateTime? StatusUpdatedOn { get; set; }
        public DateTime? PtwEndDate { get; set; }
        /// <summary>
        /// Dates and times of day are kept as separate DateTime? and TimeSpan? values. Neither half
        /// is derived from the other here.
        /// </summary>
        public TimeSpan? PtwEndTime { get; set; }
        public int? IssuerAssignedTo { get; set; }
        public int? ReviewerAssignedTo { get; set; }
        public int? ApproverAssignedTo { get; set; }
        public DateTime? StartDate { get; set; }
        public TimeSpan? StartTime { get; set; }
        [JsonProperty("Lat")]
        public decimal? Latitude { get; set; }
        [JsonProperty("Long")]
        public decimal? Longitude { get; set; }
        /// <summary>
        /// Nullable, so an omitted flag stays null and can be told apart from an explicit false.
        /// </summary>
        public bool? IsUnInterruptedWork { get; set; }
    }

    /// <summary>
    /// UserId, PtwStatusId and Created are non-nullable, so they hold 0 or DateTime.MinValue when
    /// not filled. ExtensionChecks is dynamic and can hold any object. Coordinates here use plain
    /// property names, not Lat and Long.
    /// </summary>
    public class PermitToWorkTertiaryStatusDTO
    {
        public int? Id { get; set; }
        [StringLength(50, ErrorMessage = "EXTENSION_UID_MAX_LENGTH_EXCEEDED")]
        public string ExtensionUid { get; set; }
        public int UserId { get; set; }
        public int PtwStatusId { get; set; }
        public string UserName { get; set; }
        public string MobileNumber { get; set; }
        public string Status { get; set; }
        public DateTime Created { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public int? Duration { get; set; }
        public dynamic ExtensionChecks { get; set; }
        public DateTime? PtwEndDate { get; set; }
        public TimeSpan? PtwEndTime { get; set; }
        public int? IssuerAssignedTo { get; set; }
        public int? ReviewerAssignedTo { get; set; }
        public int? ApproverAssignedTo { get; set; }
        public decimal? ExtensionLatitude { get; set; }
        public decimal? ExtensionLongitude { get; set; }
    }

    /// <summary>
    /// Gathers one extension's stages into five fixed slots. A slot that is never filled stays
    /// null.
    /// </summary>
    public class TertiaryStatusDTO
    {
        [StringLength(50, ErrorMessage = "EXTENSION_UID_MAX_LENGTH_EXCEEDED")]
        public string ExtensionUid { get; set; }
        public PermitToWorkTertiaryStatusDTO ExtRequested { get; set; }
        public PermitToWorkTertiaryStatusDTO ExtIssued { get; set; }
        public PermitToWorkTertiaryStatusDTO ExtReviewed { get; set; }
        public PermitToWorkTertiaryStatusDTO ExtApproved { get; set; }
        public PermitToWorkTertiaryStatusDTO ExtRejected { get; set; }
    }

    /// <summary>
    /// A flat form of a stage in which ExtensionChecks is a string rather than dynamic, and Created
    /// is a non-nullable DateTime.
    /// </summary>
    public class TertiaryStatus
    {
        public int UserId { get; set; }
        public string UserName { get; set; }
        public string MobileNumber { get; set; }
        public string Status { get; set; }
        public DateTime Created { get; set; }
        public int? Duration { get; set; }
        public string ExtensionChecks { get; set; }
    }

    /// <summary>
    /// Holds an extension's stages as a list instead of fixed slots, so any number of stages fits,
    /// including none.
    /// </summary>
    public class TertiaryStatusesDTO
    {
        [StringLength(50, ErrorMessage = "EXTENSION_UID_MAX_LENGTH_EXCEEDED")]
        public string ExtensionUid { get; set; }
        public List<TertiaryStageDTO> Stages { get; set; }
    }

    public class TertiaryStageDTO
    {
        public int UserId { get; set; }
        public string UserName { get; set; }
        public string MobileNumber { get; set; }
        public string Status { get; set; }
        /// <summary>
        /// Created is a string here, unlike the DateTime in TertiaryStatus, so its format is
        /// whatever the filling code writes.
        /// </summary>
        public string Created { get; set; }
        public int? Duration { get; set; }
        public dynamic ExtensionChecks { get; set; }
    }

    /// <summary>
    /// A check tied to an organisation. Value is a plain string under the ordinary StringLength
    /// rule, unlike the dynamic Value in PtwExtensionChecks. IsMandatory is a nullable int rather
    /// than a bool.
    /// </summary>
    public class PermitToWorkExtensionChecks
    {
        public int? Id { get; set; }
        [StringLength(255, ErrorMessage = "CHECK_MAX_LENGTH_255_EXCEEDED")]
        public string Check { get; set; }
        public int? OrganisationId { get; set; }
        public DateTime? CreatedOn { get; set; }
        public RecordStatus? Status { get; set; }
        public string Type { get; set; }
        [StringLength(255, ErrorMessage = "VALUE_MAX_LENGTH_EXCEEDED")]
        public string Value { get; set; }
        public int? IsMandatory { get; set; }
    }

    /// <summary>
    /// Position is a non-nullable int that defaults to 0, while Level is nullable. Name is capped
    /// at 255 characters and DisplayName at 100.
    /// </summary>
    public class PermitToWorkStatuses
    {
        public int? Id { get; set; }
        [StringLength(255, ErrorMessage = "NAME_MAX_LENGTH_255_EXCEEDED")]
        public string Name { get; set; }
        [StringLength(100, ErrorMessage = "DISPLAY_NAME_MAX_LENGTH_EXCEEDED")]
        public string DisplayName { get; set; }
        public string PtwStatusCustomName { get; set; }
        public int? Level { get; set; }
        public RecordStatus? Status { get; set; }
        public DateTime? CreatedOn { get; set; }
        public int? CreatedBy { get; set; }
        public int Position { get; set; }
    }

    /// <summary>
    /// Each of the four short codes is capped at 50 characters. A null code passes, since
    /// StringLength accepts null.
    /// </summary>
    public class ShortCodesDTO
    {
        [StringLength(50, ErrorMessage = "ORGANISATION_SHORT_CODE_MAX_LENGTH_EXCEEDED")]
        public string OrganisationShortCode { get; set; }
        [StringLength(50, ErrorMessage = "SITE_SHORT_CODE_MAX_LENGTH_EXCEEDED")]
        public string SiteShortCode { get; set; }
        [StringLength(50, ErrorMessage = "COMPANY_SHORT_CODE_LENGTH_EXCEEDED")]
        public string CompanyShortCode { get; set; }
        [StringLength(50, ErrorMessage = "JOB_TYPE_SHORT_CODE_MAX_LENGTH_EXCEEDED")]
        public string JobTypeShortCode { get; set; }
    }

    /// <summary>
    /// Both fields are non-nullable ints, so an omitted value arrives as 0.
    /// </summary>
    public class PermitToWorkStatusesParam
    {
        public int OrgId { get; set; }
        public int Level { get; set; }
    }

    public class TotalPtwStatsDBO
    {
        public int OrganisationId { get; set; }
        public int LocationId { get; set; }
        public int CompanyId { get; set; }
        public int TotalPtwsCreated { get; set; }
        public DateTime CreatedOn { get; set; }
    }

    /// <summary>
    /// TotalSeconds is a long, so it can hold totals beyond int's 2,147,483,647. For example, 1000
    /// permits of 30 days each come to 2,592,000,000 seconds.
    /// </summary>
    public class WorkerAggregationDBO
    {
        public long TotalSeconds { get; set; }
        public int PtwCount { get; set; }
    }

    /// <summary>
    /// StartTime and EndTime are times of day without dates, and the checks arrive as one unparsed
    /// string.
    /// </summary>
    public class RawPtwDataDTO
    {
        public int PermitId { get; set; }
        public int OrganisationId { get; set; }
        public int LocationId { get; set; }
        public int CompanyId { get; set; }
        public TimeSpan StartTime { get; set; }
        public TimeSpan EndTime { get; set; }
        public string PermitToWorkChecksString { get; set; }
    }

    public class PtwStatsDBO
    {
        public int Id { get; set; }
        public int OrganisationId { get; set; }
        public int LocationId { get; set; }
        public int CompanyId { get; set; }
        /// <summary>
        /// Total man-hours are held as a long count of seconds and active man-hours as a decimal.
        /// Nothing here converts one into the other.
        /// </summary>
        public long TotalManHoursInSeconds {  get; set; }
        public decimal ActivePtwManHoursDecimal { get; set; }
        public int ActivePtwsTotal { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime Date { get; set; }
    }



    /// <summary>
    /// Counts permits for one combination of organisation, location, company, job type and status.
    /// Status is the non-nullable RecordStatus, while CreatedBy and ModifiedBy may be null.
    /// </summary>
    public class PtwStatusStatDBO
    {
        public int Id { get; set; }
        public int OrganisationId { get; set; }
        public int LocationId { get; set; }
        public int CompanyId { get; set; }
        public int JobTypeId { get; set; }
        public int PtwStatusId { get; set; }
        public int TotalPtws { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int? CreatedBy { get; set; }
        public int? ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
    }

    /// <summary>
    /// A wide export row in which each actor's id sits beside name and mobile-number fields, and
    /// nothing here keeps them matched. Checks and closure checks appear both as raw strings and as
    /// lists, and filling one form does not fill the other.
    /// </summary>
    public class PermitToWorkExportDBO
    {
        public int? Id { get; set; }
        public int? JobTypeId { get; set; }
        public string JobTypeName { get; set; }
        public string DocumentNumber { get; set; }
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
        /// <summary>
        /// As in the extension shapes, JSON uses Lat and Long for these two fields.
        /// </summary>
        [JsonProperty("Lat")]
        public decimal? Latitude { get; set; }
        [JsonProperty("Long")]
        public decimal? Longitude { get; set; }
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
        public RecordStatus? Status { get; set; }
        public DateTime? ApprovedOn { get; set; }
        public WorkPermitStatus? PermitToWorkStatus { get; set; }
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
        public List<PermitToWorkSection> PermitToWorkChecks { get; set; }
        public string RejectionReason { get; set; }
        public string LatestExtensionUid { get; set; }
        public DateTime? StatusUpdatedOn { get; set; }
        public List<TertiaryStatusesDTO> Extensions { get; set; }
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
        public TimeSpan? PtwStartTime { get; set; }
        public TimeSpan? PtwEndTime { get; set; }
        public List<PermitToWorkHistoryDBO> WorkPermitHistory { get; set; }
        public List<PtwUsersInvolved> PtwUsersInvolved { get; set; }
        public List<PtwUsersInvolved> PtwOtherUsersInvolved { get; set; }
        public List<PermitToWorkJobType> JobTypes { get; set; }
        public string JobTypeNames { get; set; }
        public List<PtwClosureChecksDBO> PtwClosureChecks { get; set; }
        public string StringPtwClosureChecks { get; set; }
        public string RequesterDisplayName { get; set; }
        public string IssuerDisplayName { get; set; }
        public string ApproverDisplayName { get; set; }
        public string ReviewerDisplayName { get; set; }
        /// <summary>
        /// DepartmentId is non-nullable, so a row with no department reads 0.
        /// </summary>
        public int DepartmentId { get; set; }
        public string DepartmentName { get; set; }
    }

}

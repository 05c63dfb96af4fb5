/*
 * Request, response and storage shapes for checklist sections and permit-to-work records, with
 * their checks, signatures, attachments, involved users and history. Length limits use
 * DataAnnotations StringLength with error-key messages, so they apply only when a validator runs.
 * A null string passes those limits, and only the length ceiling is enforced. Newtonsoft
 * attributes rename or hide some members in JSON. The only behaviour is a nested validator for
 * object values, a files alias on SectionDTO, a read-only name alias on history entries, and a few
 * property defaults.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace IncidentReporter.DAL.Models
{
    public class SectionDTO
    {
        public int SectionId { get; set; }
        [StringLength(100, ErrorMessage = "SECTION_NAME_MAX_LENGTH_EXCEEDED")]
        public string SectionName { get; set; }
        /// <summary>
        /// Nullable, so a section with no type stays null instead of taking the enum's zero value.
        /// </summary>
        public SectionTypes? SectionType { get; set; }
        public int OrganisationId { get; set; }
        public DateTime CreatedOn { get; set; }
        public int Status { get; set; }
        public int Rank { get; set; }
        public List<CheckDTO> Checks { get; set; }
        public bool AllowAttachments { get; set; }
        /// <summary>
        /// JsonIgnore means JobTypeId is never filled from a request body nor written to a
        /// response; server code must set it.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public int JobTypeId { get; set; }
        public List<FileDetail> Files { get; set; }
        public Dictionary<string, bool> FileUploadControl { get; set; }
        /// <summary>
        /// SectionFiles is a second name for Files backed by the same list. Setting either replaces
        /// both. In JSON both keys appear with the same content, and when a payload carries both,
        /// the one read last wins.
        /// </summary>
        public List<FileDetail> SectionFiles { get { return Files; } set { Files = value; } }
        public int MandatoryChecksCount { get; set; }

    }
    /// <summary>
    /// One checklist item. Id and CheckId are separate numbers, and the code here does not link
    /// them. A check nests through SubChecks and offers choices through CheckOptions.
    /// </summary>
    public class CheckDTO
    {
        public int Id { get; set; }
        public int CheckId { get; set; }
        [StringLength(500, ErrorMessage = "CHECK_MAX_LENGTH_EXCEEDED")]
        public string Check { get; set; }
        public int SectionId { get; set; }
        public int JobTypeId { get; set; }
        public DateTime CreatedOn { get; set; }
        /// <summary>
        /// Status and IsMandatory are nullable here but plain ints on the PSSR check type, so an
        /// absent value reads as null rather than 0.
        /// </summary>
        public int? Status { get; set; }
        public string Type { get; set; }
        /// <summary>
        /// The length limit applies only when the runtime value is a string; other values are not
        /// length-checked.
        /// </summary>
        [StringValueLength(255, ErrorMessage = "VALUE_MAX_LENGTH_EXCEEDED")]
        public object Value { get; set; }
        public string FileType { get; set; }
        public int? IsMandatory { get; set; }
        /// <summary>
        /// Recursive: a sub-check is itself a CheckDTO with its own SubChecks, and the type sets no
        /// depth limit.
        /// </summary>
        public List<CheckDTO> SubChecks { get; set; }
        public List<CheckOptionDTO> CheckOptions { get; set; }
        /// <summary>
        /// The signature setup is held three ways: two strings and the typed
        /// SignatureConfiguration. Nothing in this class keeps them in step, so whoever sets one
        /// must set the others if they are read.
        /// </summary>
        public string StringSignatureConfiguration { get; set; }
        public string SignatureConfigurationJson { get; set; }
        public SignatureConfiguration SignatureConfiguration { get; set; }
        public CheckConfiguration CheckConfiguration { get; set; }
        public string CheckConfigurationJson { get; set; }
        public int Rank { get; set; }

        /// <summary>
        /// Private nested attribute, so only members declared inside CheckDTO can use it. It
        /// narrows StringLength to string values on an object-typed property.
        /// </summary>
        private sealed class StringValueLengthAttribute : StringLengthAttribute
        {
            public StringValueLengthAttribute(int maximumLength) : base(maximumLength) { }

            public override bool IsValid(object value)
            {
                // Non-strings return true without a length check. A null or an int 5 is valid, a
                // 200-character string passes the base 255 check, and a 300-character string fails
                // it and reports VALUE_MAX_LENGTH_EXCEEDED.
                return !(value is string) || base.IsValid(value);
            }
        }
    }
    /// <summary>
    /// Filled when a signature check is signed: signer, time and position. Latitude, Longitude and
    /// Sequence are nullable so they can be absent, while SignedDateAndTime defaults to
    /// DateTime.MinValue when unset.
    /// </summary>
    public class SignatureConfiguration
    {
        public string Labels { get; set; }
        public string Declaration { get; set; }
        public int SignedUserId { get; set; }
        public string SignedUserName { get; set; }
        public DateTime SignedDateAndTime { get; set; }
        public decimal? Latitude { get; set; }
        public decimal? Longitude { get; set; }
        public int? Sequence { get; set; }
    }

    /// <summary>
    /// Pairs a row id with a raw JSON string, unparsed, which callers must deserialize themselves.
    /// </summary>
    public class SignatureConfigRecord
    {
        public int Id { get; set; }
        public string ConfigJson { get; set; }
    }

    /// <summary>
    /// Closure checks travel as one raw string per permit, and nothing here parses it.
    /// </summary>
    public class PtwClosureRecord
    {
        public int PermitToWorkId { get; set; }

        public string PtwClosureChecks { get; set; }
    }

    public class PtwChecksRecord
    {
        public int PermitToWorkId { get; set; }

        public string PermitToWorkChecks { get; set; }
    }

    public class CheckConfiguration
    {
        public List<string> columnItems { get; set; }
        public List<string> rowItems { get; set; }
    }
    public class CheckOptionDTO
    {
        public int OptionId { get; set; }
        public string OptionText { get; set; }

    }

    /// <summary>
    /// UserId and Response are nullable, so a user with no response yet reads as null, not 0.
    /// </summary>
    public class PtwInvolvedUsersResponse
    {
        public int PtwId { get; set; }
        public string PtwUid { get; set; }
        public int? UserId { get; set; }
        public int UserInvolvedId { get; set; }
        public string UserName { get; set; }
        public int? Response { get; set; }
    }

    /// <summary>
    /// DTO for other users involved who are not registered in the system.
    /// </summary>
    public class OtherUsers
    {
        public int UserInvolvedId { get; set; }
        public string UserName { get; set; }
        public string CountryCode { get; set; }
        public string UserMobileNumber { get; set; }
    }

    /// <summary>
    /// DTO for PTW creation that includes job type IDs.
    /// Inherits from PermitToWorkDBO and adds JobTypeIds property.
    /// </summary>
    public class CreatePermitToWorkDBO : PermitToWorkDBO
    {
        /// <summary>
        /// Supports both array format: [1,2,14] and comma-separated Id format: "1,2,14" or "14,11".
        /// </summary>
        public object JobTypeIds { get; set; }
    }
    /// <summary>
    /// Property names Lat and Long match the JSON names PermitToWorkDBO gives its Latitude and
    /// Longitude.
    /// </summary>
    public class LocationDTO
    {
        public decimal? Lat { get; set; }
        public decimal? Long { get; set; }
    }
    public class UserInvolvedPermitToWorkDBO
    {
        public int Id { get; set; }
        public string PermitToWorkUId { get; set; }
        public DateTime? PermitToWorkStartDate { get; set; }
        public DateTime? PermitToWorkEndDate { get; set; }
        public TimeSpan? PtwStartTime { get; set; }
        public TimeSpan? PtwEndTime { get; set; }
        public int? SiteId { get; set; }
        public string SiteName { get; set; }
        public List<JobTypeDTO> JobTypes { get; set; }
        public int OrganisationId { get; set; }
    }

    /// <summary>
    /// Main permit-to-work record. Most scalar members are nullable so an omitted JSON field stays
    /// null instead of 0. IsOnline and the two lists at the end carry defaults.
    /// </summary>
    public class PermitToWorkDBO
    {
        public int? Id { get; set; }

        public int? JobTypeId { get; set; }

        /// <summary>
        /// Job types appear in several forms: a single JobTypeId, this list, comma-joined strings
        /// and JobTypeNames. Nothing in the class derives one from another. CreatePermitToWorkDBO
        /// declares an object-typed JobTypeIds that hides this one, so code holding a
        /// PermitToWorkDBO reference sees only this list.
        /// </summary>
        public List<int> JobTypeIds { get; set; }

        [StringLength(100, ErrorMessage = "JOB_TYPE_NAME_MAX_LENGTH_EXCEEDED")]
        public string JobTypeName { get; set; }
        public int? OrganisationId { get; set; }
        public int? PtwVersion { get; set; }
        public int? CompanyId { get; set; }
        [StringLength(255, ErrorMessage = "COMPANY_NAME_MAX_LENGTH_EXCEEDED")]
        public string CompanyName { get; set; }
        public int? SiteId { get; set; }
        public string SiteName { get; set; }
        [StringLength(100, ErrorMessage = "TYPE_MAX_LENGTH_EXCEEDED")]
        public string PermitToWorkUId { get; set; }
        [StringLength(500, ErrorMessage = "WORK_LOCATION_MAX_LENGTH_EXCEEDED")]
        public string WorkLocation { get; set; }
        [StringLength(500, ErrorMessage = "SCOPE_OF_WORK_MAX_LENGTH_EXCEEDED")]
        public string ScopeOfWork { get; set; }
        public DateTime? PermitToWorkStartDate { get; set; }
        public DateTime? PermitToWorkEndDate { get; set; }
        public int? ShiftId { get; set; }
        public string ShiftName { get; set; }
        public int? NoOfWorkers { get; set; }
        [StringLength(500, ErrorMessage = "TOOLS_USED_MAX_LENGTH_EXCEEDED")]
        public string ToolsUsed { get; set; }
        [StringLength(500, ErrorMessage = "WORK_DESCRIPTION_MAX_LENGTH_EXCEEDED")]
        public string WorkDescription { get; set; }
        [StringLength(100, ErrorMessage = "REFERENCE_PERMIT_NUMBER_MAX_LENGTH_EXCEEDED")]
        public string ReferencePermitNumber { get; set; }
        public int? RequestedBy { get; set; }
        public string RequestedByName { get; set; }
        public DateTime? RequestedOn { get; set; }
        public DateTime? IssuedOn { get; set; }
        public int? IssuedBy { get; set; }
        public int? ApprovedBy { get; set; }
        /// <summary>
        /// Status (RecordStatus) and PermitToWorkStatus (WorkPermitStatus) are separate enums, and
        /// PtwStatusId with PtwStatusCustomName is a third, numeric-plus-text, form.
        /// </summary>
        public RecordStatus? Status { get; set; }
        public DateTime? ApprovedOn { get; set; }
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
        public int? IssuerAssignedTo { get; set; }
        public int? ReviewerAssignedTo { get; set; }
        public int? ApproverAssignedTo { get; set; }
        [StringLength(1000, ErrorMessage = "REJECTION_REASON_MAX_LENGTH_EXCEEDED")]
        public string RejectionReason { get; set; }
        [StringLength(50, ErrorMessage = "LATEST_EXTENSION_UID_MAX_LENGTH_EXCEEDED")]
        public string LatestExtensionUid { get; set; }
        public DateTime? StatusUpdatedOn { get; set; }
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
        public TimeSpan? PtwStartTime { get; set; }
        public TimeSpan? PtwEndTime { get; set; }
        public PtwValidationDBO PtwValidation { get; set; }
        /// <summary>
        /// dynamic, so members are resolved at run time and a wrong member name fails only when the
        /// code runs.
        /// </summary>
        public dynamic PtwPreferences { get; set; }
        public string OrganisationShortCode { get; set; }
        public string SiteShortCode { get; set; }
        public string CompanyShortCode { get; set; }
        public string JobTypeShortCode { get; set; }
        public bool? IsNightWork { get; set; }
        /// <summary>
        /// Serialized under Lat/Long instead of the C# names, so JSON must use those keys for these
        /// values to bind.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("Lat")]
        public decimal? Latitude { get; set; }
        [Newtonsoft.Json.JsonProperty("Long")]
        public decimal? Longitude { get; set; }
        public List<int> AssetIds { get; set; }
        public List<int> PtwUsersInvolved { get; set; }
        public string PtwOtherUsersInvolved { get; set; }
        public string UsersInvolved { get; set; }

        /// <summary>
        /// Defaults to 1, so a new object or a payload that omits IsOnline carries 1.
        /// </summary>
        public int IsOnline { get; set; } = 1;
        public List<PtwUsersInvolved> PreviousDayUsersInvolved { get; set; }
        public List<PtwUsersInvolved> PreviousDayOtherUsersInvolved { get; set; }
        public List<PtwUsersInvolved> CurrentDayUsersInvolved { get; set; }
        public List<PtwUsersInvolved> CurrentDayOtherUsersInvolved { get; set; }
        [Newtonsoft.Json.JsonIgnore]  // Hide from API input/output
        public string JobTypeIdsString { get; set; }  // "15,19,21"
        [Newtonsoft.Json.JsonIgnore]  // Hide from API input/output
        public string JobTypeNamesString { get; set; }  // "Hot Work,Electric Works,Cold Works"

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
        public string StringPtwClosureChecks { get; set; }
        public bool? IsClosureSigned { get; set; }
        public string StringJobTypeIds { get; set; }
        public string StringJobTypeNames { get; set; }
        public List<SiteMarkerDBO> SiteMarkers { get; set; }
        public List<int> DeleteMarkerIds { get; set; }
        public string Comments { get; set; }
        public string HistoryAttachments { get; set; }
        public List<FileDetail> PtwAttachmentList { get; set; }

        /// <summary>
        /// JsonIgnore keeps the parsed sections out of every payload, so the list exists only in
        /// memory after code fills it.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public List<PermitToWorkSection> ParsedPtwSectionsCache { get; set; }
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
        /// <summary>
        /// Starts as an empty list, so a payload that omits the field still leaves a list to add
        /// to. An explicit JSON null replaces it with null.
        /// </summary>
        public List<PermitToWorkSection> PermitToWorkChecks { get; set; } = new List<PermitToWorkSection>();
        public List<string> JobTypeNames { get; set; } = new List<string>();
    }
    /// <summary>
    /// A check as stored on a permit. SubChecks nests further PermitToWorkCheck items, and
    /// ParentCheckId and JobTypeId are plain ints that read 0 when absent.
    /// </summary>
    public class PermitToWorkCheck
    {
        public int Id { get; set; }
        [StringLength(500, ErrorMessage = "CHECK_MAX_LENGTH_EXCEEDED")]
        public string Check { get; set; }
        public object Value { get; set; }
        public string Type { get; set; }
        public int? IsMandatory { get; set; }
        public SignatureConfiguration SignatureConfiguration { get; set; }
        public CheckConfiguration CheckConfiguration { get; set; }
        public List<PermitToWorkCheck> SubChecks { get; set; }
        public List<CheckOption> CheckOptions { get; set; }
        public int JobTypeId { get; set; }
        public int ParentCheckId { get; set; }
    }

    public class PermitToWorkSection
    {
        public int SectionId { get; set; }
        public string SectionName { get; set; }
        public SectionTypes? SectionType { get; set; }
        public List<FileDetail> SectionFiles { get; set; }
        public List<PermitToWorkCheck> Checks { get; set; }
        public int JobTypeId { get; set; }
        /// <summary>
        /// AllowAttachments is nullable here but a plain bool on SectionDTO, so absent reads as
        /// null rather than false.
        /// </summary>
        public bool? AllowAttachments { get; set; }
        public Dictionary<string, bool> FileUploadControl { get; set; }
    }

    /// <summary>
    /// The 255 limit applies to Value when validation runs; FileType has none.
    /// </summary>
    public class FileDetail
    {
        [StringLength(255, ErrorMessage = "VALUE_MAX_LENGTH_EXCEEDED")]
        public string Value { get; set; }
        public string FileType { get; set; }
    }

    public class UserFilterParams
    {
        public int? JobDesignationId { get; set; }
        public int? SiteId { get; set; }
        public int? ContractorCompanyId { get; set; }
    }
    /// <summary>
    /// Id and UserId are nullable, so the same shape can describe a company not yet saved.
    /// </summary>
    public class PermitToWorkCompanyDTO
    {
        public int? Id { get; set; }
        public int? UserId { get; set; }
        [StringLength(255, ErrorMessage = "COMPANY_NAME_MAX_LENGTH_EXCEEDED")]
        public string CompanyName { get; set; }
        public string UserType { get; set; }
        public List<int> JobDesignationIds { get; set; }
    }

    public class PermitToWorkHistoryDBO
    {
        public int? Id { get; set; }
        public int? PermitToWorkId { get; set; }
        public int? EntityId { get; set; }
        [StringLength(1000, ErrorMessage = "COMMENTS_MAX_LENGTH_EXCEEDED")]
        [NoEmoji]
        public string Comments { get; set; }
        public DateTime? CreatedOn { get; set; }
        public int? CreatedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public int? ModifiedBy { get; set; }
        public string ModifiedByName { get; set; }
        public string Attachments { get; set; }
        public string AttachmentType { get; set; }
        public WorkPermitStatus? PtwStatus { get; set; }
        public int? PtwStatusId { get; set; }
        public string PtwStatusCustomName { get; set; }
        public string Status { get; set; }
        public int? CommentedBy { get; set; }
        public string CommentedByDisplayName { get; set; }

        // Deserialized JSON data from HistoryAttachments column
        public List<PtwCommentAttachmentsDBO> PtwHistoryAttachments { get; set; }
        public PtwEntityType? EntityType { get; set; }
        public string CommentAddedBy { get; set; }
        /// <summary>
        /// Read-only alias with no setter. It always returns CommentAddedBy, is written to JSON
        /// alongside it, and is ignored on input.
        /// </summary>
        public string CreatedByName
        {
            get
            {
                return CommentAddedBy;
            }
        }
        public string CreatedByPicture { get; set; }
    }

    public class PtwCommentAttachmentsDBO
    {
        public int? Id { get; set; }
        public int? PtwHistoryId { get; set; }
        public string AttachmentTypeName { get; set; }
        /// <summary>
        /// At most 500 characters when validated; a null path passes.
        /// </summary>
        [StringLength(500, ErrorMessage = "PATH_MAX_LENGTH_EXCEEDED")]
        public string Path { get; set; } // s3 path, GUID.type
        public int? CreatedBy { get; set; }
        public string CreatedByDisplayName { get; set; }
        public DateTime? CreatedOn { get; set; }
    }
}

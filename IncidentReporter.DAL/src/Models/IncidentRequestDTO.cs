using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Reflection.Emit;

namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// Represents the request payload for creating an incident.
    /// </summary>
    public class IncidentRequestDTO
    {
        /// <summary>
        /// Gets or sets the date and time when the incident occurred.
        /// </summary>
        public DateTime? IncidentDateTime { get; set; }

        /// <summary>
        /// Gets or sets the unique identifier of the Site.
        /// </summary>
        public int? SiteId { get; set; }

        /// <summary>
        /// Gets or sets the unique identifier of the Category.
        /// </summary>
        public int? CategoryId { get; set; }

        /// <summary>
        /// Gets or sets the unique identifier of the Department.
        /// </summary>
        public int? DepartmentId { get; set; }

        /// <summary>
        /// Gets or sets the description of any injuries treatment.
        /// </summary>
        public string TreatmentOfInjury { get; set; }

        /// <summary>
        /// Gets or sets the detailed description of the incident.
        /// </summary>
        public string IncidentDescription { get; set; }

        /// <summary>
        /// Gets or sets the unique identifier of the Organisation.
        /// </summary>
        public int OrganisationId { get; set; }

        /// <summary>
        /// Gets or sets the identifier of the person who reported the incident.
        /// </summary>
        public int? ReportedBy { get; set; }

        /// <summary>
        /// Gets or sets the unique identifier of the Incident Status.
        /// </summary>
        public int StatusId { get; set; }

        /// <summary>
        /// Gets or sets the list of incident approvers.
        /// </summary>
        public List<IncidentApproverDTO> Approvers { get; set; }

        /// <summary>
        /// Gets or sets the incident check.
        /// </summary>
        public JToken Checks { get; set; }

        /// <summary>
        /// Gets or sets the stringified incident check.
        /// </summary>
        public string ChecksString { get; set; }

        /// <summary>
        /// Gets or sets the list of injured person details.
        /// </summary>
        public List<InjuredPersonRequestDTO> InjuredPersons { get; set; }

        /// <summary>
        /// Gets or sets the comment.
        /// </summary>
        public string Comment { get; set; }

        /// <summary>
        /// Gets or sets the list of attachment IDs to be deleted.
        /// </summary>
        public List<int> DeleteAttachmentsIds { get; set; }

        /// <summary>
        /// Gets or sets the StatusPositionId for validation.
        /// </summary>
        public int? StatusPositionId { get; set; }

        /// <summary>
        /// Gets or sets the list of Process List IDs for the incident.
        /// </summary>
        public List<int> ProcessListIds { get; set; }

        /// <summary>
        /// Gets or sets the list of Asset IDs for the incident.
        /// </summary>
        public List<int> AssetIds { get; set; }

        /// <summary>
        /// Gets or sets the Supervisor ID against incident
        /// </summary>
        public int? SupervisorId { get; set; }

        /// <summary>
        /// Gets or sets other flags
        /// </summary>
        public bool IsSkipInvestigation { get; set; }
        /// <summary>
        /// Optional area for the incident. Null means no area, and the value is copied to AreaId on
        /// the stored record.
        /// </summary>
        public int? AreaId { get; set; }
        /// <summary>
        /// Only the user id is sent. The matching IncidentValidatedOn time exists only on the
        /// record and response types, not in this request.
        /// </summary>
        public int? IncidentValidatedBy { get; set; }
        /// <summary>
        /// Only the user id is sent. The matching IncidentReportReleasedOn time exists only on the
        /// record and response types, not in this request.
        /// </summary>
        public int? IncidentReportReleasedBy { get; set; }
    }

    /// <summary>
    /// Represents an approver assigned to approve an Incident.
    /// </summary>
    public class IncidentApproverDTO
    {
        /// <summary>
        /// Gets or sets the Approver's ID.
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Gets or sets the MIMETO Role ID of this approver.
        /// </summary>
        public int MimetoRoleId { get; set; }

        /// <summary>
        /// Gets or sets the user ID assigned to this approver.
        /// </summary>
        public int? UserId { get; set; }

        /// <summary>
        /// Gets or sets the Approver's level in the hierarchy.
        /// </summary>
        public IncidentApproverLevel LevelOfApprover { get; set; }

        /// <summary>
        /// Gets or sets the name of the Approver's level.
        /// </summary>
        public string LevelOfApproverString { get; set; }

        /// <summary>
        /// Gets or sets the sequence in which approval is required.
        /// </summary>
        public int Sequence { get; set; }

        /// <summary>
        /// Gets or sets whether this approval has been completed.
        /// </summary>
        public bool IsApproved { get; set; }
    }

    /// <summary>
    /// Represents configuration details related to incident checks.
    /// </summary>
    public class IncidentCheckConfig
    {
        /// <summary>
        /// Gets or sets the list of sections related to incident check configuration.
        /// </summary>
        /// <remarks>
        /// Each <see cref="IncidentSection"/> represents a logical grouping or display area
        /// within an incident's checklist, including its own checks, files, and metadata.
        /// </remarks>
        public List<IncidentSection> Sections { get; set; }
    }

    /// <summary>
    /// Represents a single section within the incident configuration,
    /// which groups check items and supporting metadata.
    /// </summary>
    public class IncidentSection
    {
        /// <summary>
        /// Gets or sets the ID of the section.
        /// </summary>
        public int SectionId { get; set; }

        /// <summary>
        /// Gets or sets the name of the section.
        /// </summary>
        public string SectionName { get; set; }

        /// <summary>
        /// Gets or sets the type of section
        /// </summary>
        public string SectionType { get; set; }

        /// <summary>
        /// Gets or sets the created on.
        /// </summary>
        public DateTime CreatedOn { get; set; }

        /// <summary>
        /// Gets or sets the status.
        /// </summary>
        public int Status { get; set; }

        /// <summary>
        /// Gets or sets the rank.
        /// </summary>
        public int Rank { get; set; }

        /// <summary>
        /// Gets or sets the allow attachments.
        /// </summary>
        public bool AllowAttachments { get; set; }

        /// <summary>
        /// Gets or sets the file upload control.
        /// </summary>
        public Dictionary<string, bool> FileUploadControl { get; set; }

        /// <summary>
        /// Gets or sets the checks.
        /// </summary>
        public List<IncidentSectionCheck> Checks { get; set; }

        /// <summary>
        /// Gets or sets the mandatory checks count.
        /// </summary>
        public int MandatoryChecksCount { get; set; }

        /// <summary>
        /// Gets or sets the files.
        /// </summary>
        public List<FileDetail> SectionFiles { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is main.
        /// </summary>
        public bool IsMainSection { get; set; }

        /// <summary>
        /// Gets or sets whether the section allows task association.
        /// </summary>
        public bool AllowTaskAssociation { get; set; }

        /// <summary>
        /// Gets or sets whether the section has mandatory attachment.
        /// </summary>
        public bool IsMandatoryAttachment { get; set; }

        //New Properties
        public bool IsSectionTable { get; set; }

        /// <summary>
        /// Gets or sets the incident table configuration details.
        /// </summary>
        public IncidentTableConfig TableConfig { get; set; }
    }

    /// <summary>
    /// Represents an individual check item within an incident section.
    /// Each check may contain nested sub-checks, metadata, or option configurations.
    /// </summary>
    public class IncidentSectionCheck
    {
        /// <summary>
        /// Gets or sets the check ID.
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets the section check.
        /// </summary>
        public string Check { get; set; }

        /// <summary>
        /// Gets or sets the check type.
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// Gets or sets the check value (if any).
        /// </summary>
        public object Value { get; set; }

        /// <summary>
        /// Gets or sets the type of file.
        /// </summary>
        public string FileType { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is mandatory.
        /// </summary>
        public int IsMandatory { get; set; }

        /// <summary>
        /// Gets or sets the sub check.
        /// </summary>
        public List<IncidentSectionCheck> SubChecks { get; set; }

        /// <summary>
        /// Gets or sets the check options.
        /// </summary>
        public List<CheckOptionDTO> CheckOptions { get; set; }

        /// <summary>
        /// Gets or sets the rank.
        /// </summary>
        public int Rank { get; set; }

        /// <summary>
        /// Gets or sets the check configuration.
        /// </summary>
        public IncidentCheckMatrixConfiguration CheckConfiguration { get; set; }

        /// <summary>
        /// Gets or sets the signature configuration.
        /// </summary>
        public IncidentCheckSignatureConfiguration SignatureConfiguration { get; set; }
    }

    /// <summary>
    /// Represents the standardized short codes used to construct an Incident UID.
    /// </summary>
    public class IncidentShortCodesDTO
    {
        /// <summary>
        /// Gets or sets the short code representing the associated organisation.
        /// </summary>
        public string OrganisationShortCode { get; set; }

        /// <summary>
        /// Gets or sets the short code representing the associated site.
        /// </summary>
        public string SiteShortCode { get; set; }

        /// <summary>
        /// Gets or sets the short code representing the associated category.
        /// </summary>
        public string CategoryShortCode { get; set; }
    }

    /// <summary>
    /// Represents configuration options used to generate a formatted Incident UID.
    /// </summary>
    public class IncidentManagementIncidentUIDFormatOptions
    {
        /// <summary>
        /// Gets or sets the list of short-code attributes used to construct the Incident UID
        /// (e.g., OrganisationShortCode, SiteShortCode, CategoryShortCode).
        /// </summary>
        public List<string> Attributes { get; set; }

        /// <summary>
        /// Gets or sets the delimiter/separator used when concatenating attribute values.
        /// </summary>
        public string Separator { get; set; }

        /// <summary>
        /// Gets or sets the minimum formatted serial number value for the Incident UID.
        /// </summary>
        public string SerialNumberMin { get; set; }

        /// <summary>
        /// Gets or sets the list of optional attributes that may be included in the UID.
        /// </summary>
        public List<string> OptionalAttributes { get; set; }

        /// <summary>
        /// Gets or sets the number of standard short codes expected in the UID structure.
        /// </summary>
        public int NumberOfStandardShortCodes { get; set; }
    }

    /// <summary>
    /// Represents an incident status with configurable names, ordering position, and state management.
    /// Status controls the incident lifecycle, display order, and whether it's active or discontinued.
    /// </summary>
    public class IncidentStatusDBO
    {
        /// <summary>
        /// Unique identifier for the statuses
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Display name of the incident status (e.g., "Approved", "In progress")
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Past tense display name for historical context and audit trails (e.g., "Approved on", "Investigation Completed on")
        /// </summary>
        public string PastTenseName { get; set; }

        /// <summary>
        /// Display order position for sorting incident statuses in the UI
        /// </summary>
        public int Position { get; set; }

        /// <summary>
        /// Identifier of the organisation that owns this status
        /// </summary>
        public int OrganisationId { get; set; }

        /// <summary>
        /// Date and time when this status was created
        /// </summary>
        public DateTime CreatedOn { get; set; }

        /// <summary>
        /// User who created this status
        /// </summary>
        public int CreatedBy { get; set; }

        /// <summary>
        /// Date and time of last modification to this status
        /// </summary>
        public DateTime? ModifiedOn { get; set; }

        /// <summary>
        /// User who last modified this status
        /// </summary>
        public int? ModifiedBy { get; set; }

        /// <summary>
        /// Status of the record (Active/Discontinued). 
        /// Discontinued statuses are hidden from UI but remain in the database.
        /// </summary>
        public RecordStatus Status { get; set; }
    }

    /// <summary>
    /// Represents the request payload for creating a new category.
    /// </summary>
    public class CreateIncidentCategoryRequestDTO
    {
        /// <summary>
        /// The name of the category. This is a required field.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Required(ErrorMessage = "CATEGORY_NAME_REQUIRED")]
        [System.ComponentModel.DataAnnotations.StringLength(100, ErrorMessage = "CATEGORY_NAME_TOO_LONG")]
        public string CategoryName { get; set; }

        /// <summary>
        /// The list of Site IDs associated with this category.
        /// </summary>
        public List<int> SiteIds { get; set; }

        /// <summary>
        /// The short code for the category. This is needed to reference in the incident checks.
        /// </summary>
        public string ShortCode { get; set; }

        /// <summary>
        /// The configuration data for the category.
        /// </summary>
        public JToken Configuration { get; set; }
    }

    /// <summary>
    /// Represents the request payload for updating an existing category.
    /// </summary>
    public class UpdateIncidentCategoryRequestDTO
    {
        /// <summary>
        /// The updated name of the category.
        /// </summary>
        public string CategoryName { get; set; }

        /// <summary>
        /// The updated list of Site IDs associated with this category.
        /// </summary>
        public List<int> SiteIds { get; set; }

        /// <summary>
        /// The updated configuration data for the category.
        /// </summary>
        public JToken Configuration { get; set; }

        /// <summary>
        /// The updated short code for the incident checks configuration.
        /// This is needed to reference in the incident checks.
        /// </summary>
        public string ShortCode { get; set; }
    }

    /// <summary>
    /// Represents a category record.
    /// </summary>
    public class IncidentCategoryDBO
    {
        /// <summary>
        /// The unique identifier of the category.
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// The name of the category.
        /// </summary>
        public string CategoryName { get; set; }

        /// <summary>
        /// The short code for the category.
        /// </summary>
        public string ShortCode { get; set; }

        /// <summary>
        /// The configuration data for the category.
        /// </summary>
        public JToken Configuration { get; set; }

        /// <summary>
        /// The configuration data for the category as a JSON string.
        /// </summary>
        public string ConfigurationJson { get; set; }

        /// <summary>
        /// The ID of the organisation this category belongs to.
        /// </summary>
        public int OrganisationId { get; set; }

        /// <summary>
        /// The ID of the user who created the category.
        /// </summary>
        public int CreatedBy { get; set; }

        /// <summary>
        /// The date and time when the category was created.
        /// </summary>
        public DateTime CreatedOn { get; set; }

        /// <summary>
        /// The ID of the user who last modified the category.
        /// </summary>
        public int? ModifiedBy { get; set; }

        /// <summary>
        /// The date and time when the category was last modified.
        /// </summary>
        public DateTime? ModifiedOn { get; set; }

        /// <summary>
        /// The status of the record.
        /// 0 = Active, 1 = Inactive.
        /// </summary>
        public int Status { get; set; }
    }

    /// <summary>
    /// Represents paginated results for category retrieval operations.
    /// </summary>
    public class IncidentCategoryListResult
    {
        /// <summary>
        /// Gets or sets the list of categories for the current page.
        /// </summary>
        public List<IncidentCategoryDBO> Categories { get; set; }

        /// <summary>
        /// Gets or sets the total count of records matching the filter criteria.
        /// Used for calculating TotalPages in pagination.
        /// </summary>
        public int TotalCount { get; set; }
    }

    /// <summary>
    /// Represents a category record for storing site categories
    /// </summary>

    public class IncidentSiteCategoryDBO
    {
        /// <summary>
        /// Gets or sets the unique identifier of the Sitecategory association.
        /// </summary>
        public int CategoryId { get; set; }

        /// <summary>
        /// Gets or sets the unique identifier of the Site.
        /// </summary>
        public int SiteId { get; set; }

        /// <summary>
        /// Gets or sets the date and time when the association was created.
        /// </summary>
        public DateTime CreatedOn { get; set; }

        /// <summary>
        /// Gets or sets the ID of the user who created the association.
        /// </summary>
        public int CreatedBy { get; set; }

        /// <summary>
        /// Gets or sets the date and time when the association was last modified.
        /// </summary>
        public DateTime? ModifiedOn { get; set; }

        /// <summary>
        /// Gets or sets the ID of the user who last modified the association.
        /// </summary>
        public int? ModifiedBy { get; set; }

        /// <summary>
        /// Gets or sets the status of the association (e.g., Active or Deleted).
        /// </summary>
        public int Status { get; set; }
    }

    /// <summary>
    /// Represents the request payload for creating a new category.
    /// </summary>
    public class CreateInvestigationCategoryRequestDTO
    {
        /// <summary>
        /// The name of the category. This is a required field.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Required(ErrorMessage = "CATEGORY_NAME_REQUIRED")]
        [System.ComponentModel.DataAnnotations.StringLength(100, ErrorMessage = "CATEGORY_NAME_TOO_LONG")]
        public string CategoryName { get; set; }

        /// <summary>
        /// The list of Site IDs associated with this category.
        /// </summary>
        public List<int> SiteIds { get; set; }

        /// <summary>
        /// The short code for the category. This is needed to reference in the investigation checks.
        /// This is nullable because investigation categories don't require short codes.
        /// </summary>
        public string ShortCode { get; set; }

        /// <summary>
        /// The configuration data for the category.
        /// </summary>
        public JToken Configuration { get; set; }
    }

    /// <summary>
    /// Represents the request payload for updating an existing category.
    /// </summary>
    public class UpdateInvestigationCategoryRequestDTO
    {
        /// <summary>
        /// The updated name of the category.
        /// </summary>
        public string CategoryName { get; set; }

        /// <summary>
        /// The updated list of Site IDs associated with this category.
        /// </summary>
        public List<int> SiteIds { get; set; }

        /// <summary>
        /// The updated configuration data for the category.
        /// </summary>
        public JToken Configuration { get; set; }

        /// <summary>
        /// The updated short code for the category.
        /// This is nullable because investigation categories don't require short codes.
        /// </summary>
        public string ShortCode { get; set; }
    }

    /// <summary>
    /// Represents a category record.
    /// </summary>
    public class InvestigationCategoryDBO
    {
        /// <summary>
        /// The unique identifier of the category.
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// The name of the category.
        /// </summary>
        public string CategoryName { get; set; }

        /// <summary>
        /// The short code for the category.
        /// This is nullable because investigation categories don't require short codes.
        /// </summary>
        public string ShortCode { get; set; }

        /// <summary>
        /// The configuration data for the category.
        /// </summary>
        public IncidentCheckConfig Configuration { get; set; }

        /// <summary>
        /// The configuration data for the category as a JSON string.
        /// </summary>
        public string ConfigurationJson { get; set; }

        /// <summary>
        /// The ID of the organisation this category belongs to.
        /// </summary>
        public int OrganisationId { get; set; }

        /// <summary>
        /// The ID of the user who created the category.
        /// </summary>
        public int CreatedBy { get; set; }

        /// <summary>
        /// The date and time when the category was created.
        /// </summary>
        public DateTime CreatedOn { get; set; }

        /// <summary>
        /// The ID of the user who last modified the category.
        /// </summary>
        public int? ModifiedBy { get; set; }

        /// <summary>
        /// The date and time when the category was last modified.
        /// </summary>
        public DateTime? ModifiedOn { get; set; }

        /// <summary>
        /// The status of the record.
        /// 0 = Active, 1 = Inactive.
        /// </summary>
        public int Status { get; set; }
    }

    /// <summary>
    /// Represents paginated results for investigation category retrieval operations.
    /// </summary>
    public class InvestigationCategoryListResult
    {
        /// <summary>
        /// Gets or sets the list of categories for the current page.
        /// </summary>
        public List<InvestigationCategoryDBO> Categories { get; set; }

        /// <summary>
        /// Gets or sets the total count of records matching the filter criteria.
        /// Used for calculating TotalPages in pagination.
        /// </summary>
        public int TotalCount { get; set; }
    }

    /// <summary>
    /// Represents a category record for storing site categories
    /// </summary>

    public class InvestigationSiteCategoryDBO
    {
        /// <summary>
        /// Gets or sets the unique identifier of the category.
        /// </summary>
        public int CategoryId { get; set; }

        /// <summary>
        /// Gets or sets the unique identifier of the site.
        /// </summary>
        public int SiteId { get; set; }

        /// <summary>
        /// Gets or sets the date and time when the association was created.
        /// </summary>
        public DateTime CreatedOn { get; set; }

        /// <summary>
        /// Gets or sets the ID of the user who created the association.
        /// </summary>
        public int CreatedBy { get; set; }

        /// <summary>
        /// Gets or sets the date and time when the association was last modified.
        /// </summary>
        public DateTime? ModifiedOn { get; set; }

        /// <summary>
        /// Gets or sets the ID of the user who last modified the association.
        /// </summary>
        public int? ModifiedBy { get; set; }

        /// <summary>
        /// Gets or sets the status of the association (Active/Deleted).
        /// </summary>
        public int Status { get; set; }
    }

    /// <summary>
    /// Represents a data access object for an Incident Management incident's check configuration.
    /// </summary>
    public class IncidentManagementIncidentCheckDBO
    {
        /// <summary>
        /// Gets or sets the unique identifier of the check record.
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Gets or sets the unique identifier of the associated incident.
        /// </summary>
        public int IncidentManagementIncidentId { get; set; }

        /// <summary>
        /// Gets or sets the raw stringified incident check.
        /// </summary>
        public string ChecksString { get; set; }

        /// <summary>
        /// Gets or sets the checks configuration as a strongly-typed object.
        /// </summary>
        public IncidentCheckConfig ChecksJson { get; set; }

        /// <summary>
        /// Gets or sets the unique identifier of the user who created the record.
        /// </summary>
        public int CreatedBy { get; set; }

        /// <summary>
        /// Gets or sets the date and time when the record was created.
        /// </summary>
        public DateTime CreatedOn { get; set; }

        /// <summary>
        /// Gets or sets the unique identifier of the user who last modified the record.
        /// </summary>
        public int? ModifiedBy { get; set; }

        /// <summary>
        /// Gets or sets the date and time when the record was last modified.
        /// </summary>
        public DateTime? ModifiedOn { get; set; }

        /// <summary>
        /// Gets or sets the status of the record (Active/Deleted).
        /// </summary>
        public RecordStatus Status { get; set; }
    }

    /// <summary>
    /// Represents a data access object for an Incident Management incident's approver details.
    /// </summary>
    public class IncidentManagementIncidentApproverDBO
    {
        /// <summary>
        /// Gets or sets the unique identifier of the approver record.
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Gets or sets the unique identifier of the associated incident.
        /// </summary>
        public int IncidentManagementIncidentId { get; set; }

        /// <summary>
        /// Gets or sets the MIMETO role ID assigned for this approval step.
        /// </summary>
        public int MimetoRoleId { get; set; }

        /// <summary>
        /// Gets or sets the user ID assigned as an approver (if applicable).
        /// </summary>
        public int? UserId { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this approval step has been approved.
        /// </summary>
        public bool IsApproved { get; set; }

        /// <summary>
        /// Gets or sets the order of the approval in the sequence.
        /// </summary>
        public int Sequence { get; set; }

        /// <summary>
        /// Gets or sets the unique identifier of the user who created the record.
        /// </summary>
        public int CreatedBy { get; set; }

        /// <summary>
        /// Gets or sets the date and time when the record was created.
        /// </summary>
        public DateTime CreatedOn { get; set; }

        /// <summary>
        /// Gets or sets the unique identifier of the user who last modified the record.
        /// </summary>
        public int? ModifiedBy { get; set; }

        /// <summary>
        /// Gets or sets the date and time when the record was last modified.
        /// </summary>
        public DateTime? ModifiedOn { get; set; }

        /// <summary>
        /// Gets or sets the status of the record (Active/Deleted).
        /// </summary>
        public RecordStatus Status { get; set; }
    }

    /// <summary>
    /// Represents an approver assigned to approve an Incident.
    /// </summary>
    public class IncidentManagementIncidentApproverDTO
    {
        /// <summary>
        /// Gets or sets the Approver's ID.
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Gets or sets the MIMETO Role ID.
        /// </summary>
        public int MimetoRoleId { get; set; }

        /// <summary>
        /// Gets or sets the assigned User ID.
        /// </summary>
        public int? UserId { get; set; }

        /// <summary>
        /// Gets or sets the approval sequence.
        /// </summary>
        public int Sequence { get; set; }

        /// <summary>
        /// Gets or sets whether this level has been approved.
        /// </summary>
        public bool IsApproved { get; set; }
    }

    /// <summary>
    /// Represents standardized short codes used to define an incident's type classification.
    /// </summary>
    public class IncidentManagementIncidentShortCodesDTO
    {
        /// <summary>
        /// Gets or sets the short code representing the associated organisation.
        /// </summary>
        public string OrganisationShortCode { get; set; }

        /// <summary>
        /// Gets or sets the short code representing the associated site.
        /// </summary>
        public string SiteShortCode { get; set; }

        /// <summary>
        /// Gets or sets the short code representing the associated category.
        /// </summary>
        public string CategoryShortCode { get; set; }
    }

    /// <summary>
    /// Represents an incident status with configurable names, ordering position, and state management.
    /// Status controls the incident lifecycle, display order, and whether it's active or discontinued.
    /// </summary>
    public class IncidentManagementIncidentStatusDBO
    {
        /// <summary>
        /// Unique identifier for the statuses
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Display name of the incident status (e.g., "Reported", "In progress")
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Past tense display name for historical context and audit trails (e.g., "Reported on", "Investigation Completed on")
        /// </summary>
        public string PastTenseName { get; set; }

        /// <summary>
        /// Display order position for sorting incident statuses in the UI
        /// </summary>
        public int Position { get; set; }

        /// <summary>
        /// Identifier of the organisation that owns this status
        /// </summary>
        public int OrganisationId { get; set; }

        /// <summary>
        /// Date and time when this status was created
        /// </summary>
        public DateTime CreatedOn { get; set; }

        /// <summary>
        /// User who created this status
        /// </summary>
        public int CreatedBy { get; set; }

        /// <summary>
        /// Date and time of last modification to this status
        /// </summary>
        public DateTime? ModifiedOn { get; set; }

        /// <summary>
        /// User who last modified this status
        /// </summary>
        public int? ModifiedBy { get; set; }

        /// <summary>
        /// Status of the record (Active/Discontinued). 
        /// Discontinued statuses are hidden from UI but remain in the database.
        /// </summary>
        public RecordStatus Status { get; set; }
    }

    /// <summary>
    /// Represents the response structure for an incident.
    /// </summary>
    public class IncidentManagementIncidentResponseDTO
    {
        /// <summary>
        /// Gets or sets the unique identifier of the incident.
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Gets or sets the date and time when the incident occurred.
        /// </summary>
        public DateTime IncidentDateTime { get; set; }

        /// <summary>
        /// Gets or sets the unique identifier of the site.
        /// </summary>
        public int SiteId { get; set; }

        /// <summary>
        /// Gets or sets the unique identifier of the incident.
        /// </summary>
        public string Uid { get; set; }

        /// <summary>
        /// Gets or sets the unique identifier of the category.
        /// </summary>
        public int CategoryId { get; set; }

        /// <summary>
        /// Gets or sets the unique identifier of the department.
        /// </summary>
        public int DepartmentId { get; set; }

        /// <summary>
        /// Gets or sets the details of any treatment received for an injury.
        /// </summary>
        public string TreatmentOfInjury { get; set; }

        /// <summary>
        /// Gets or sets the detailed description of the incident.
        /// </summary>
        public string IncidentDescription { get; set; }

        /// <summary>
        /// Gets or sets the unique identifier of the organisation.
        /// </summary>
        public int OrganisationId { get; set; }

        /// <summary>
        /// Gets or sets the unique identifier of the user who reported the incident.
        /// </summary>
        public int ReportedByID { get; set; }

        /// <summary>
        /// Gets or sets the unique identifier of the status of the incident.
        /// </summary>
        public int StatusId { get; set; }

        /// <summary>
        /// Gets or sets the date and time when the record was created.
        /// </summary>
        public DateTime CreatedOn { get; set; }

        /// <summary>
        /// Gets or sets the date and time when the record was modified.
        /// </summary>
        public DateTime ModifiedOn { get; set; }

        /// <summary>
        /// Gets or sets the unique identifier of the user who has created the record.
        /// </summary>
        public int CreatedBy { get; set; }

        /// <summary>
        /// Gets or sets the unique identifier of the user who has modified the record.
        /// </summary>
        public int? ModifiedBy { get; set; }

        /// <summary>
        /// Gets or sets the status of the record (Active/Discontinued).
        /// </summary>
        public RecordStatus Status { get; set; }

        /// <summary>
        /// Gets or sets the approver ID
        /// </summary>
        public int ApproverId { get; set; }

        /// <summary>
        /// Gets or sets the level of approver
        /// </summary>
        public IncidentApproverLevel LevelOfApprover { get; set; }

        /// <summary>
        /// Gets or sets the approver created by
        /// </summary>
        public int ApproverCreatedBy { get; set; }

        /// <summary>
        /// Gets or sets the mimeto role id  
        /// </summary>
        public int? MimetoRoleId { get; set; }

        /// <summary>
        /// Gets or sets the user id
        /// </summary>
        public int? UserId { get; set; }

        /// <summary>
        /// Gets or sets whether it is approved
        /// </summary>
        public bool? IsApproved { get; set; }

        /// <summary>
        /// Gets or sets the sequence of approval 
        /// </summary>
        public int? Sequence { get; set; }

        /// <summary>
        /// Gets or sets the checks value from Config
        /// </summary>
        [JsonIgnore]
        public string ConfigChecks { get; set; }

        /// <summary>
        /// Gets or sets the configuration checks.
        /// </summary>
        public JToken ConfigChecksJson { get; set; }

        /// <summary>
        /// Gets or sets the incident approvers
        /// </summary>
        public List<IncidentManagementIncidentResponseApproverDTO> IncidentApprovers { get; set; }

        /// <summary>
        /// Gets or sets the injured persons list.
        /// </summary>
        public List<IncidentFIRInjuredPersonResponseDTO> InjuredPersons { get; set; }

        
        /// <summary>
        /// Display names from here on are filled in for responses and have no matching column in
        /// IncidentManagementIncidentDBO.
        /// </summary>
        public string SiteName { get; set; }
        public string CategoryName { get; set; }
        public string DepartmentName { get; set; }
        public string ReportedByName { get; set; }
        public string StatusName { get; set; }
        public string ApproverName { get; set; }
        /// <summary>
        /// Null when no investigation exists for the incident. Likewise, InvestigationUid is then
        /// expected to be null.
        /// </summary>
        public int? InvestigationId { get; set; }
        public string InvestigationUid { get; set; }
        /// <summary>
        /// Past-tense form of the status name, taken from the status record's PastTenseName, for
        /// captions such as "Reported on".
        /// </summary>
        public string PastTenseStatusName { get; set; }

        /// <summary>
        /// Gets or sets the asset lists linked to the incident.
        /// </summary>
        public List<AssetListDTO> AssetLists { get; set; }

        /// <summary>
        /// Gets or sets the process lists linked to the incident.
        /// </summary>
        public List<ProcessListDTO> ProcessLists { get; set; }
        /// <summary>
        /// Gets or sets the IsSkipInvestigation
        /// </summary>
        public bool IsSkipInvestigation { get; set; }
        /// <summary>
        /// Nullable, so an incident without an area leaves both AreaId and AreaName null.
        /// </summary>
        public int? AreaId { get; set; }
        public string AreaName { get; set; }  
        /// <summary>
        /// Has no counterpart field in IncidentManagementIncidentDBO, so it is filled from another
        /// source than that record.
        /// </summary>
        public string TicketUid { get; set; }
        public int? IncidentValidatedBy { get; set; }
        /// <summary>
        /// Null until the incident is validated. It pairs with IncidentValidatedBy.
        /// </summary>
        public DateTime? IncidentValidatedOn { get; set; }
        public int? IncidentReportReleasedBy { get; set; }
        /// <summary>
        /// Null until the report is released. It pairs with IncidentReportReleasedBy.
        /// </summary>
        public DateTime? IncidentReportReleasedOn { get; set; }


    }

    /// <summary>
    /// Represents a FIR record  in the database.
    /// </summary>
    public class IncidentManagementIncidentDBO
    {
        /// <summary>
        /// An empty constructor leaves every member at its CLR default: 0 for ints, null for
        /// strings and nullable fields, and DateTime.MinValue for the non-nullable dates. Code that
        /// builds a new row must set the required fields itself.
        /// </summary>
        public IncidentManagementIncidentDBO()
        {
        }

        public int Id { get; set; }

        /// <summary>
        /// Non-nullable, while the request's IncidentDateTime is DateTime?. A missing value maps to
        /// DateTime.MinValue.
        /// </summary>
        public DateTime IncidentDateTime { get; set; }

        /// <summary>
        /// Non-nullable, while the request's SiteId is int?. A missing request value becomes 0 if
        /// it is copied across unchecked.
        /// </summary>
        public int SiteId { get; set; }

        /// <summary>
        /// Formatted incident identifier, distinct from the numeric Id.
        /// IncidentManagementIncidentUIDFormatOptions and the short-code types hold the pieces it
        /// is built from.
        /// </summary>
        public string Uid { get; set; }

        /// <summary>
        /// Non-nullable, while the request's CategoryId is int?. A missing request value becomes 0
        /// if it is copied across without a check.
        /// </summary>
        public int CategoryId { get; set; }

        /// <summary>
        /// Non-nullable, while the request's DepartmentId is int?. The same default of 0 applies if
        /// the request leaves it empty.
        /// </summary>
        public int DepartmentId { get; set; }

        public string TreatmentOfInjury { get; set; }

        public string IncidentDescription { get; set; }

        public int OrganisationId { get; set; }

        /// <summary>
        /// Non-nullable here, whereas IncidentRequestDTO.ReportedBy is int?. A request without a
        /// reporter maps to 0 unless a value is filled in before saving.
        /// </summary>
        public int ReportedBy { get; set; }

        public int StatusId { get; set; }

        public DateTime CreatedOn { get; set; }

        /// <summary>
        /// Non-nullable, unlike ModifiedBy below. A freshly created row needs an explicit value
        /// here, or it stays at DateTime.MinValue.
        /// </summary>
        public DateTime ModifiedOn { get; set; }

        public int CreatedBy { get; set; }

        public int? ModifiedBy { get; set; }

        /// <summary>
        /// Stored as int, while IncidentManagementIncidentResponseDTO.Status is RecordStatus.
        /// Mapping between the two relies on the enum's underlying numbers matching the stored
        /// ints.
        /// </summary>
        public int Status { get; set; }

        /// <summary>
        /// Raw check text for the incident. The response type keeps the same text in ConfigChecks,
        /// which is marked JsonIgnore, and exposes it through the ConfigChecksJson token instead.
        /// </summary>
        public string ConfigChecks { get; set; }

        /// <summary>
        /// Nullable in the record, while FIRListResponseDTO.FIRStatusPositionId is a plain int. A
        /// null read into that response must be given a value, or reading it will fail.
        /// </summary>
        public int? StatusPositionId { get; set; }
        public int? SupervisorId { get; set; }
        /// <summary>
        /// Nullable link to another record. FIRListResponseDTO carries the same value as int?.
        /// </summary>
        public int? AssociatedHealthId { get; set; }

        /// <summary>
        /// The default is false, so an incident goes through investigation unless this flag is set
        /// explicitly.
        /// </summary>
        public bool IsSkipInvestigation { get; set; }
        /// <summary>
        /// Optional. The response pairs this with AreaName, and list filters use AreaIds.
        /// </summary>
        public int? AreaId { get; set; }
        /// <summary>
        /// User id of the validator. The request carries only this value; the validation time is
        /// held in the record's IncidentValidatedOn.
        /// </summary>
        public int? IncidentValidatedBy { get; set; }
        /// <summary>
        /// Set together with IncidentValidatedBy. Both stay null while the incident is not
        /// validated.
        /// </summary>
        public DateTime? IncidentValidatedOn { get; set; }
        public int? IncidentReportReleasedBy { get; set; }
        /// <summary>
        /// Set together with IncidentReportReleasedBy. Both stay null until the report is released.
        /// </summary>
        public DateTime? IncidentReportReleasedOn { get; set; }
    }

    /// <summary>
    /// Represents the response details of an incident approver.
    /// </summary>
    public class IncidentManagementIncidentResponseApproverDTO
    {
        /// <summary>
        /// Gets or sets the unique identifier of the approver.
        /// </summary>
        public int ApproverId { get; set; }

        /// <summary>
        /// Gets or sets the unique identifier of the associated incident.
        /// </summary>
        public int IncidentManagementIncidentId { get; set; }

        /// <summary>
        /// Gets or sets the MIMETO role ID assigned to the approver.
        /// </summary>
        public int MimetoRoleId { get; set; }

        /// <summary>
        /// Gets or sets the unique identifier of the user assigned as the approver.
        /// </summary>
        public int? UserId { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the incident has been approved by this approver.
        /// </summary>
        public bool IsApproved { get; set; }

        /// <summary>
        /// Gets or sets the sequence order of the approval.
        /// </summary>
        public int Sequence { get; set; }

        /// <summary>
        /// Gets or sets the level of approver in the hierarchy.
        /// </summary>
        public IncidentApproverLevel LevelOfApprover { get; set; }

        /// <summary>
        /// Gets or sets the unique identifier of the user who created the record.
        /// </summary>
        public int ApproverCreatedBy { get; set; }

        /// <summary>
        /// Gets or sets the date and time when the record was created.
        /// </summary>
        public DateTime CreatedOn { get; set; }

        /// <summary>
        /// Gets or sets the unique identifier of the user who last modified the record.
        /// </summary>
        public int? ModifiedBy { get; set; }

        /// <summary>
        /// Gets or sets the date and time when the record was last modified.
        /// </summary>
        public DateTime? ModifiedOn { get; set; }

        /// <summary>
        /// Gets or sets the status of the record (Active/Deleted).
        /// </summary>
        public RecordStatus Status { get; set; }

        /// <summary>
        /// Gets or sets the unique identifier of the approver user (alias of UserId).
        /// </summary>
        public int ApproverUserId { get; set; }

        /// <summary>
        /// Gets or sets the name of the approver.
        /// </summary>
        public string ApproverName { get; set; }
    }

    /// <summary>
    /// Represents the request filters for retrieving a paginated list of FIRs.
    /// </summary>
    public class FIRListFilterDTO : GlobalPaginationFilterDto
    {
        /// <summary>
        /// Each list filter here may be null. How null and empty lists are treated is decided by
        /// the query that reads this filter.
        /// </summary>
        public List<int> SiteIds { get; set; }
        public List<int> DepartmentIds { get; set; }
        public List<int> CategoryIds { get; set; }
        public List<int> ReportedByIds { get; set; }
        public List<int> StatusIds { get; set; }
        /// <summary>
        /// Optional lower bound of the date range. Either end may be left null.
        /// </summary>
        public DateTime? FromDate { get; set; }
        public DateTime? ToDate { get; set; }
        /// <summary>
        /// Limits results to incidents pending with a user; UserId and PendingWithUserId supply
        /// that user.
        /// </summary>
        public bool ShowPendingWithMe { get; set; }
        public int? UserId { get; set; }
        public int? PendingWithUserId { get; set; }
        public List<int> AreaIds { get; set; }
        /// <summary>
        /// Modifies how ShowPendingWithMe selects rows. It defaults to false when the caller omits
        /// it.
        /// </summary>
        public bool IsExcludeApproverForPendingWithMeEnabled { get; set; }
    }

    /// <summary>
    /// Represents the response structure for an incident
    /// </summary>
    public class FIRListResponseDTO
    {
        /// <summary>
        /// Gets or sets the unique identifier of the incident.
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets the unique identifier of the incident.
        /// </summary>
        public string FirUid { get; set; }

        /// <summary>
        /// Gets or sets the date and time when the incident occurred.
        /// </summary>
        public DateTime IncidentDateTime { get; set; }

        /// <summary>
        /// Gets or sets the date and time when the record was created.
        /// </summary>
        public DateTime CreatedOn { get; set; }

        /// <summary>
        /// Gets or sets the unique identifier of the site.
        /// </summary>
        public int SiteId { get; set; }

        /// <summary>
        /// Gets or sets the name of the site.
        /// </summary>
        public string SiteName { get; set; }

        /// <summary>
        /// Gets or sets the name of the department.
        /// </summary>
        public string DepartmentName { get; set; }

        /// <summary>
        /// Gets or sets the detailed description of the incident.
        /// </summary>
        public string IncidentDescription { get; set; }

        /// <summary>
        /// Gets or sets the name of the category.
        /// </summary>
        public string CategoryName { get; set; }

        /// <summary>
        /// Gets or sets the name of the user who reported the incident.
        /// </summary>
        public string ReportedBy { get; set; }

        /// <summary>
        /// Gets or sets the details of any treatment received for an injury.
        /// </summary>
        public string TreatmentOfInjury { get; set; }

        /// <summary>
        /// Gets or sets the name of the status of the incident.
        /// </summary>
        public string FIRStatus { get; set; }

        /// <summary>
        /// Gets or sets the past tense name of the status of the incident.
        /// </summary>
        public string FIRStatusPastTenseName { get; set; }
        
        /// <summary>
        /// Gets or sets the investigation id.
        /// </summary>
        public int? InvestigationId { get; set; }
        
        /// <summary>
        /// Gets or sets the investigation uid.
        /// </summary>
        public string InvestigationUid { get; set; }
        
        /// <summary>
        /// Gets or sets the past tense name of the incident investigation status.
        /// </summary>
        public string InvestigationStatusPastTenseName { get; set; }
        
        /// <summary>
        /// Gets or sets the name of the incident investigation status.
        /// </summary>
        public string InvestigationStatusName { get; set; }

        /// <summary>
        /// Gets or sets the pending with details
        /// </summary>
        public string PendingWith { get; set; }
        /// <summary>
        /// Non-nullable, while the stored StatusPositionId is int?. The query must supply a value
        /// for every row.
        /// </summary>
        public int FIRStatusPositionId { get; set; }
        public int? AssociatedHealthId { get; set; }
        public int? SupervisorId { get; set; }
        public bool IsSkipInvestigation { get; set; }
        /// <summary>
        /// Numeric id of the reporter. ReportedBy in this type holds the reporter's name, not the
        /// id.
        /// </summary>
        public int ReportedById { get; set; }

        /// <summary>
        /// Nullable, so a row without an area leaves both AreaId and AreaName null.
        /// </summary>
        public int? AreaId { get; set; }
        public string AreaName { get; set; }
        /// <summary>
        /// No matching column in IncidentManagementIncidentDBO, so the list query fills it from
        /// elsewhere.
        /// </summary>
        public string TicketUid { get; set; }
    }

    /// <summary>
    /// Represents the standard information of the Incident Investigation.
    /// </summary>
    public class IncidentInvestigationDBO
    {
        /// <summary>
        /// The unique identifier of the category.
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// The name of the category.
        /// </summary>
        public string CategoryName { get; set; }

        /// <summary>
        /// The short code for the category.
        /// </summary>
        public string ShortCode { get; set; }

        /// <summary>
        /// The configuration data for the category.
        /// </summary>
        public JToken Configuration { get; set; }

        /// <summary>
        /// The configuration data for the category as a JSON string.
        /// </summary>
        public string ConfigurationJson { get; set; }

        /// <summary>
        /// The ID of the organisation this category belongs to.
        /// </summary>
        public int OrganisationId { get; set; }

        /// <summary>
        /// The ID of the user who created the category.
        /// </summary>
        public int CreatedBy { get; set; }

        /// <summary>
        /// The date and time when the category was created.
        /// </summary>
        public DateTime CreatedOn { get; set; }

        /// <summary>
        /// The ID of the user who last modified the category.
        /// </summary>
        public int? ModifiedBy { get; set; }

        /// <summary>
        /// The date and time when the category was last modified.
        /// </summary>
        public DateTime? ModifiedOn { get; set; }

        /// <summary>
        /// The status of the record.
        /// 0 = Active, 1 = Inactive.
        /// </summary>
        public int Status { get; set; }
    }

    /// <summary>
    /// Represents an injured person's details during an incident.
    /// </summary>
    public class InjuredPersonRequestDTO
    {
        /// <summary>
        /// Gets or sets the type of injured person (User or External).
        /// </summary>
        public InjuredPersonUserType InjuredPersonUserType { get; set; }

        /// <summary>
        /// Gets or sets the shift in which the incident occurred (e.g., A, B, C).
        /// </summary>
        public string InjuredHappenedShift { get; set; }

        /// <summary>
        /// Gets or sets the user ID of the injured person (applicable when Injured Person User Type is User).
        /// </summary>
        public int? UserId { get; set; }

        /// <summary>
        /// Gets or sets the company name of the injured person.
        /// </summary>
        public string CompanyName { get; set; }

        /// <summary>
        /// Gets or sets the name of the injured person.
        /// </summary>
        public string PersonName { get; set; }

        /// <summary>
        /// Gets or sets the gender of the injured person.
        /// </summary>
        public Gender Gender { get; set; }

        /// <summary>
        /// Gets or sets the age of the injured person.
        /// </summary>
        public int? Age { get; set; }

        /// <summary>
        /// Gets or sets the years of experience of the injured person.
        /// </summary>
        public int? YearsOfExperience { get; set; }

        /// <summary>
        /// Gets or sets the years the injured person has been in the process.
        /// </summary>
        public int? YearsInTheProcess { get; set; }
    }

    /// <summary>
    /// Persisted row for one injured person tied to an incident. Unlike InjuredPersonRequestDTO, it
    /// carries audit fields and a raw int Status, so a request entry must be copied field by field
    /// and given these values before it is stored.
    /// </summary>
    public class IncidentFIRInjuredPersonDBO
    {
        /// <summary>
        /// Must match the Id of an existing IncidentManagementIncidentDBO row.
        /// </summary>
        public int IncidentManagementIncidentId { get; set; } // FK to Incident Table
        public InjuredPersonUserType InjuredPersonUserType { get; set; }
        public string InjuredHappenedShift { get; set; } // A/B/C shift
        public int? UserId { get; set; }
        public string CompanyName { get; set; }
        public string PersonName { get; set; }
        public Gender Gender { get; set; }
        public int? Age { get; set; }
        public int? YearsOfExperience { get; set; }
        public int? YearsInTheProcess { get; set; }

        /// <summary>
        /// Kept as a plain int rather than RecordStatus. Any comparison with RecordStatus values
        /// needs an explicit cast.
        /// </summary>
        public int Status { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        /// <summary>
        /// Non-nullable here, while most other records in this file use int? for ModifiedBy. A row
        /// that has never been modified still holds 0 unless the caller sets it.
        /// </summary>
        public int ModifiedBy { get; set; }
        /// <summary>
        /// Non-nullable, so an unmodified row holds DateTime.MinValue (0001-01-01) unless the
        /// caller sets it. The database column must accept that value, or a real timestamp must be
        /// supplied when the row is inserted.
        /// </summary>
        public DateTime ModifiedOn { get; set; }
    }

    /// <summary>
    /// Represents the link between an Incident Management category and its associated site.
    /// Establishes the many-to-many relationship between organisation categories and physical locations (sites).
    /// </summary>
    public class IncidentManagementCategorySiteDBO
    {
        /// <summary>
        /// Gets or sets the unique identifier of the Incident Management category.
        /// </summary>
        public int CategoryId { get; set; }

        /// <summary>
        /// Gets or sets the unique identifier of the site.
        /// </summary>
        public int SiteId { get; set; }

        /// <summary>
        /// Gets or sets the date and time when the association was created.
        /// </summary>
        public DateTime CreatedOn { get; set; }

        /// <summary>
        /// Gets or sets the ID of the user who created the association.
        /// </summary>
        public int CreatedBy { get; set; }

        /// <summary>
        /// Gets or sets the date and time when the association was last modified.
        /// </summary>
        public DateTime? ModifiedOn { get; set; }

        /// <summary>
        /// Gets or sets the ID of the user who last modified the association.
        /// </summary>
        public int? ModifiedBy { get; set; }

        /// <summary>
        /// Gets or sets the status of the association (e.g., Active or Deleted).
        /// </summary>
        public int Status { get; set; }
    }

    /// <summary>
    /// Represents the request payload for creating a new investigation in the incident management system.
    /// Contains the essential information needed to initialize an investigation from an existing incident.
    /// </summary>
    public class CreateInvestigationRequestDTO
    {
        /// <summary>
        /// Gets or sets the unique identifier of the incident this investigation is based upon.
        /// </summary>
        public int? IncidentId { get; set; }

        /// <summary>
        /// Gets or sets the unique identifier of the category for this investigation.
        /// </summary>
        public int? CategoryId { get; set; }

        /// <summary>
        /// Gets or sets the unique identifier of the organisation.
        /// </summary>
        public int OrganisationId { get; set; }

        /// <summary>
        /// Gets or sets the unique identifier of the investigation status.
        /// </summary>
        public int? StatusId { get; set; }

        /// <summary>
        /// Gets or sets the list of approvers for this investigation.
        /// </summary>
        public List<InvestigationApproverDTO> Approvers { get; set; }

        /// <summary>
        /// Gets or sets the investigation checks.
        /// </summary>
        public JToken Checks { get; set; }

        /// <summary>
        /// Gets or sets the stringified investigation checks.
        /// </summary>
        public string ChecksString { get; set; }

        /// <summary>
        /// Gets or sets the category of investigation for filtering purposes
        /// </summary>
        public string CategoryOfIncident { get; set; }
    }

    /// <summary>
    /// Represents a DataBaseObject of Investigation
    /// </summary>
    public class InvestigationDBO
    {
        /// <summary>
        /// Gets or sets the unique identifier of the investigation.
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Gets or sets the unique identifier of the investigation.
        /// </summary>
        public string InvestigationUid { get; set; }

        /// <summary>
        /// Gets or sets the unique identifier of the incident this investigation is based upon.
        /// </summary>
        public int IncidentId { get; set; }

        /// <summary>
        /// Gets or sets the unique identifier of the organisation.
        /// </summary>
        public int OrganisationId { get; set; }

        /// <summary>
        /// Gets or sets the unique identifier of the category (investigation category ID).
        /// </summary>
        public int InvestigationCategoryId { get; set; }

        /// <summary>
        /// Gets or sets the category of investigation for filtering purposes.
        /// </summary>
        public string CategoryOfIncident { get; set; }

        /// <summary>
        /// Gets or sets the unique identifier of the investigation status.
        /// </summary>
        public int StatusId { get; set; }

        /// <summary>
        /// Gets or sets the unique identifier of the user who created the record.
        /// </summary>
        public int CreatedBy { get; set; }

        /// <summary>
        /// Gets or sets the date and time when the record was created.
        /// </summary>
        public DateTime CreatedOn { get; set; }

        /// <summary>
        /// Gets or sets the unique identifier of the user who last modified the record.
        /// </summary>
        public int? ModifiedBy { get; set; }

        /// <summary>
        /// Gets or sets the date and time when the record was last modified.
        /// </summary>
        public DateTime? ModifiedOn { get; set; }

        /// <summary>
        /// Gets or sets the status of the record (Active/Deleted).
        /// </summary>
        public RecordStatus Status { get; set; }
        /// <summary>
        /// Investigation counterparts of the incident's validation and release fields. Each By/On
        /// pair is null until that step has happened.
        /// </summary>
        public int? InvestigationValidatedBy { get; set; }
        public DateTime? InvestigationValidatedOn { get; set; }
        public int? InvestigationReportReleasedBy { get; set; }
        public DateTime? InvestigationReportReleasedOn { get; set; }
    }

    /// <summary>
    /// Represents the request payload for updating an existing investigation.
    /// </summary>
    public class UpdateInvestigationRequestDTO
    {
        /// <summary>
        /// Mirrors CreateInvestigationRequestDTO, with nullable ids so a caller can leave fields
        /// unset.
        /// </summary>
        public int? IncidentId { get; set; }
        public int? CategoryId { get; set; }
        /// <summary>
        /// Non-nullable, so it defaults to 0 when the caller omits it.
        /// </summary>
        public int OrganisationId { get; set; }
        public int? StatusId { get; set; }
        public List<InvestigationApproverDTO> Approvers { get; set; }
        /// <summary>
        /// Checks arrives both as a JSON token and as text, ChecksString. Which one is stored
        /// depends on the code that reads this request.
        /// </summary>
        public JToken Checks { get; set; }
        public string ChecksString { get; set; }
        public string CategoryOfIncident { get; set; }

        /// <summary>
        /// Gets or sets the list of attachments to be deleted.
        /// </summary>
        public List<int> DeleteAttachmentsIds { get; set; }

        /// <summary>
        /// Gets or sets the optional comment provided when updating the investigation.
        /// </summary>
        public string Comment { get; set; }
        /// <summary>
        /// Only user ids are sent. The Validated and Released times are held on InvestigationDBO.
        /// </summary>
        public int? InvestigationValidatedBy { get; set; }
        public int? InvestigationReportReleasedBy { get; set; }
    }
}

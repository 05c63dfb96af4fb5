using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// RecordCount is carried separately from PermitList, so it can count every matching record
    /// while PermitList holds only the current page.
    /// </summary>
    public class PermitToWorkResult
    {
        public List<PermitToWorkDBO> PermitList { get; set; }
        public int RecordCount { get; set; }
    }

    /// <summary>
    /// A shared base for the daily statistics rows. CreatedOn records when the row was written,
    /// while Date is the day the figures describe.
    /// </summary>
    public class BasePtwStatsReportDBO
    {
        public int Id { get; set; }
        public int OrganisationId { get; set; }
        public int SiteId { get; set; }
        public string SiteName { get; set; }
        public int CompanyId { get; set; }
        public string CompanyName { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime Date { get; set; }
    }

    public class ActivePtwStatsReportDBO : BasePtwStatsReportDBO
    {
        public int ActivePtwsTotal { get; set; }
        /// <summary>
        /// Man-hours as a decimal number of hours, so for example 7.5 means 7 hours 30 minutes.
        /// </summary>
        public decimal ActivePtwManHoursDecimal { get; set; }
    }

    public class TotalPtwStatsReportDBO : BasePtwStatsReportDBO
    {
        public int TotalPtwsCreated { get; set; }
    }

    /// <summary>
    /// Each user role has two flags: one for existing on the site and one for also being in the
    /// same company.
    /// </summary>
    public class UserExistsInSiteAndCompanyDBO
    {
        public bool IssuerExists { get; set; }
        public bool IssuerExistsInSameCompany { get; set; }
        public bool ApproverExists { get; set; }
        public bool ApproverExistsInSameCompany { get; set; }
        public bool ReviewerExists { get; set; }
        public bool ReviewerExistsInSameCompany { get; set; }
    }

    public class AllPtwUsersDBO
    {
        public int UserId { get; set; }
        public string DisplayName { get; set; }
        public string Email { get; set; }
        public string MobileNumber { get; set; }
        public int JobDesignationId { get; set; }
        public int OrganisationId { get; set; }
        public int CompanyId { get; set; }
        public int SiteId { get; set; }
    }

    public class PtwOrganisationCompanyDBO
    {
        public int? OrganisationId { get; set; }
        public int? DefaultCompanyId { get; set; }
    }

    /// <summary>
    /// PTW Users Involved
    /// </summary>
    public class PtwUsersInvolved
    {
        /// <summary>
        /// object primary key
        /// </summary>
        public int? Id { get; set; }

        /// <summary>
        /// ptw id
        /// </summary>
        public int? PtwId { get; set; }

        /// <summary>
        /// user id
        /// </summary>
        public int? UserId { get; set; }

        /// <summary>
        ///runtime purpose only
        /// </summary>
        public int? ValidationId { get; set; }

        /// <summary>
        /// other workers name
        /// </summary>
        public string WorkerName { get; set; }

        /// <summary>
        /// user display name
        /// </summary>
        public string UserDisplayName { get; set; }

        /// <summary>
        /// user mobile number
        /// </summary>
        public string CountryCode { get; set; }

        /// <summary>
        /// user mobile number
        /// </summary>
        public string MobileNumber { get; set; }

        /// <summary>
        /// user email address
        /// </summary>
        public string Email { get; set; }

        /// <summary>
        /// created user id
        /// </summary>
        public int? CreatedBy { get; set; }

        /// <summary>
        /// created time
        /// </summary>
        public DateTime? CreatedOn { get; set; }

        /// <summary>
        /// modified user id
        /// </summary>
        public int? ModifiedBy { get; set; }

        /// <summary>
        /// modified time
        /// </summary>
        public DateTime? ModifiedOn { get; set; }

        /// <summary>
        /// status
        /// </summary>
        public int? Status { get; set; }
    }

    public class PermitToWorkJobTypes
    {
        /// <summary>
        /// Primary key of the job types
        /// </summary>
        public int? Id { get; set; }
        
        /// <summary>
        /// Ptw foreign key
        /// </summary>
        public int? PermitToWorkId { get; set; }

        /// <summary>
        /// job type id
        /// </summary>
        public int? JobTypeId { get; set; }

        /// <summary>
        /// status of the jobtype
        /// </summary>
        public int? Status { get; set; }

        /// <summary>
        /// created user
        /// </summary>
        public int? CreatedBy { get; set; }

        /// <summary>
        /// modified user
        /// </summary>
        public int? ModifiedBy { get; set; }

        /// <summary>
        /// created time
        /// </summary>
        public DateTime? CreatedOn { get; set; }

        /// <summary>
        /// modified time
        /// </summary>
        public DateTime? ModifiedOn { get; set; }
    }

    /// <summary>
    /// Job type time
    /// </summary>
    public class JobTypeDTO
    {
        /// <summary>
        /// job type id
        /// </summary>
        public int JobTypeId { get; set; }

        /// <summary>
        /// job type name
        /// </summary>
        [StringLength(100, ErrorMessage = "JOB_TYPE_NAME_MAX_LENGTH_EXCEEDED")]
        public string JobTypeName { get; set; }

        /// <summary>
        /// document number
        /// </summary>
        public string DocumentNumber { get; set; }
    }

    /// <summary>
    /// Unlike PermitToWorkJobTypes, every field here is non-nullable, so missing values read as 0
    /// or DateTime.MinValue.
    /// </summary>
    public class PermitToWorkJobType
    {
        public int PermitToWorkId { get; set; }
        public int JobTypeId { get; set; }
        public string JobTypeName { get; set; }
        public int RequestedBy { get; set; }
        public DateTime RequestedOn { get; set; }
        public string DocumentNumber { get; set; }
    }

    public class JobTypeSectionsDTO
    {
        public PermitToWorkJobType JobType { get; set; }
        public List<SectionDTO> Sections { get; set; }
    }

    /// <summary>
    /// Object to combine multiple filter params into one
    /// </summary>
    public class PTWAssetFilterParams
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public PTWAssetFilterParams()
        { }

        /// <summary>
        /// Default page limit is 10 
        /// </summary>
        public int PageLimit { get; set; } = 10;

        /// <summary>
        /// Default page number is 1, as there is no record with zero as the ID
        /// </summary>
        public int PageNumber { get; set; } = 1;

        /// <summary>
        /// List of sorting columns or column names
        /// </summary>
        public List<string> SortingColumn { get; set; }

        /// <summary>
        /// List of orders, it'll be either 'asc' or 'desc'
        /// </summary>
        public List<string> SortingOrder { get; set; }
    }

    public class PTWListItem
    {
        public int PtwId { get; set; }
        public string PtwUid { get; set; }
        public DateTime FromDate { get; set; }
        public DateTime ToDate { get; set; }
        public string Site { get; set; }
        public string JobType { get; set; }
        public string PtwCompanyName { get; set; }
        public string RequestedByName { get; set; }
        /// <summary>
        /// Only the numeric status is left out of the JSON output; clients see StatusName instead.
        /// </summary>
        [JsonIgnore] public int Status { get; set; }
        public string StatusName { get; set; }
    }

    public class PTWResult
    {
        public List<PTWListItem> PtwList { get; set; }
        public int TotalRecords { get; set; }
    }

    public class PtwJobTypeDBO
    {
        public int PermitToWorkId { get; set; }
        public int JobTypeId { get; set; }
        public byte Status { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
    }

    public class PtwJobTypeDetails
    {
        public int JobTypeId { get; set; }
        public string JobTypeName { get; set; }
    }

    public class PtwActivityStatusDBO
    {
        public int? Id { get; set; }
        public int? PtwId { get; set; }
        public int? PtwValidationId { get; set; }
        public int? PtwExtensionId { get; set; }
        public string PtwActivityStatus { get; set; }
        public decimal? Latitude { get; set; }
        public decimal? Longitude { get; set; }
        public int? CreatedBy { get; set; }
        public DateTime? CreatedOn { get; set; }
        public int? ModifiedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public RecordStatus? Status { get; set; }
    }

    /// <summary>
    /// There is no parameterless constructor, so Newtonsoft.Json fills this through the constructor
    /// by matching the parameter names roleId and displayName.
    /// </summary>
    public class PtwPreferencesRoleDTO
    {
        public int RoleId { get; set; }
        public string DisplayName { get; set; }

        public PtwPreferencesRoleDTO(int roleId, string displayName)
        {
            RoleId = roleId;
            DisplayName = displayName;
        }
    }

    public class PtwClosureChecksDBO
    {
        public int? Id { get; set; }
        public string Check { get; set; }
        public int? OrganisationId { get; set; }
        public string Type { get; set; }
        public string Value { get; set; }
        public int? IsMandatory { get; set; }
        public DateTime? CreatedOn { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public int? CreatedBy { get; set; }
        public int? ModifiedBy { get; set; }
        public RecordStatus? Status { get; set; }
        /// <summary>
        /// The signature configuration appears both as an object and as
        /// StringSignatureConfiguration. Nothing in this class keeps the two the same.
        /// </summary>
        public SignatureConfiguration SignatureConfiguration { get; set; }
        public string StringSignatureConfiguration { get; set; }
    }

    public class PtwOrganisationPreferenceDBO
    {
        public int Id { get; set; }

        public int OrganisationId { get; set; }

        public bool EnableAutoClose { get; set; }

        public bool EnableAutoSuspend { get; set; }

        public string PtwPreferences { get; set; }
    }

    public class PtwCloseDBO
    {
        public int? Id { get; set; }
        public int? PtwVersion { get; set; }
        public List<PtwClosureChecksDBO> PtwClosureChecks { get; set; }
        public int? PtwStatusId { get; set; }
    }

    /// <summary>
    /// PtwPreferences holds the preferences as a raw string, and PreferenceForPtw holds the parsed
    /// object. Nothing in this class keeps them consistent.
    /// </summary>
    public class PtwOrganisationPreference
    {
        public int OrganisationId { get; set; }

        public bool EnableAutoClose { get; set; }

        public bool EnableAutoUpdates { get; set; }

        public bool EnableAutoSuspend { get; set; }

        public bool EnablePtwDailySummaryMail { get; set; }

        public string PtwPreferences { get; set; }

        public PtwPreferences PreferenceForPtw { get; set; }
    }

    public class PtwShortCodeDTO
    {
        /// <summary>
        /// Organisation short code
        /// </summary>
        public string OrganisationShortCode { get; set; }

        /// <summary>
        /// Site short code
        /// </summary>
        public string SiteShortCode { get; set; }

        /// <summary>
        /// Company short code
        /// </summary>
        public string CompanyShortCode { get; set; }

        /// <summary>
        /// Job type short codes
        /// </summary>
        public List<string> JobTypesShortCodes { get; set; }
    }

    public class PtwUIDFormatOptionsDBO
    {
        /// <summary>
        /// attributes for reference uid
        /// </summary>
        public List<string> Attributes { get; set; }

        /// <summary>
        /// separator to attributes
        /// </summary>
        public string Separator { get; set; }

        /// <summary>
        /// optional attributes
        /// </summary>
        public List<string> OptionalAttributes { get; set; }

        /// <summary>
        /// number of short codes that'll be used for PTWRenderV2 processing
        /// </summary>
        public int NumberOfStandardShortCodes { get; set; }

        /// <summary>
        /// Reference uid as csv
        /// </summary>
        public string AttributesFormat { get; set; }

        /// <summary>
        /// Increment number (min)
        /// </summary>
        public string IncrementNumberFormatMin { get; set; }

        /// <summary>
        /// Increment number (max)
        /// </summary>
        public string IncrementNumberFormatMax { get; set; }
    }
}

/*
 * Describes a user in full: identity and contact details, organisation and company membership,
 * roles, sites, sections, designations, preferences, history and contract dates. Most value-type
 * fields are nullable, so a missing value stays null rather than becoming zero. Several lists have
 * a string twin marked JsonIgnore, so Newtonsoft.Json skips the string form and carries only the
 * list. UserDesignationDbo pairs a user id with a designation name.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class UserDBO
    {
        /// <summary>
        /// Id is nullable, unlike RoleId further down, which reads zero when unset.
        /// </summary>
        public int? Id { get; set; }
        public string MobileNumber { get; set; }
        /// <summary>
        /// The WhatsApp number has its own country code and country id, separate from those of the
        /// main mobile number.
        /// </summary>
        public string WhatsAppNumber { get; set; }
        public string CountryCode { get; set; }
        public string UserUid { get; set; }
        public int? CountryId { get; set; }
        public string WhatsAppCountryCode { get; set; }
        public int? WhatsAppCountryId { get; set; }
        public string Photo { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string FatherName { get; set; }
        public string DisplayName { get; set; }
        public string Email { get; set; }
        /// <summary>
        /// Password and AppPassword are separate properties, and this type does not link them.
        /// </summary>
        public string Password { get; set; }
        public string City { get; set; }
        public string Country { get; set; }
        public string Address { get; set; }
        public string Pincode { get; set; }
        public int? CompanyId { get; set; }
        public int? CompanyTypeId { get; set; }
        /// <summary>
        /// JobDesignationIds is the list form, while StringJobDesignationIds, JobDesignationId and
        /// JobDesignationNames each hold related values independently.
        /// </summary>
        public List<int> JobDesignationIds { get; set; } 
        public string JobDesignationName { get; set; }
        public bool? ReceiveAllPtwNotifications { get; set; }
        public bool? SeeAllPtws { get; set; }
        public bool? SeeAllInspections { get; set; }
        /// <summary>
        /// Role is a single nullable enum while Roles is free text, and this type does not derive
        /// one from the other.
        /// </summary>
        public Role? Role { get; set; }     
        public string Roles { get; set; }
        public bool? AnonymousReporting { get; set; }
        public RecordStatus? Status { get; set; }
        public DateTime? CreatedOn { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public decimal? Latitude { get; set; }
        public decimal? Longitude { get; set; }
        public string Location { get; set; }
        public int? NotificationSoundId { get; set; }
        public string NotificationSoundName { get; set; }
        public string OrganisationName { get; set; }
        public bool? IsVerified { get; set; }
        public bool? IsCloseOrganisation { get; set; }
        public int? OrganisationId { get; set; }
        public string CompanyName { get; set; }
        public VerificationStatus? VerificationStatus { get; set; }
        public bool? IsPortalUser { get; set; }
        public bool? IsFieldStaff { get; set; }
        public int? LocationId { get; set; }
        public string LocationName { get; set; }
        /// <summary>
        /// Sites appear here as full IncidentSitesDBO objects, as ids and as text, and each form is
        /// set on its own.
        /// </summary>
        public List<IncidentSitesDBO> IncidentSites { get; set; }
        public List<int> IncidentSiteIds { get; set; }
        public string IncidentSitesText { get; set; }
        /// <summary>
        /// IsAppUser is a plain bool, so it reads false when unset, unlike the nullable
        /// IsPortalUser and IsFieldStaff.
        /// </summary>
        public bool IsAppUser { get; set; }
        public List<IncidentDBO> Incidents { get; set; }
        public List<IncidentDBO> IncidentHistory { get; set; }
        public bool? IsSelectAll { get; set; }
        public bool? IsSelectAllFieldStaff { get; set; }
        public string AppPassword { get; set; }
        public bool? ShowAllIncidents { get; set; }
        public DateTime? OrgUserCreatedOn { get; set; }
        public string AzureUserId { get; set; }
        public List<AppUserPreferenceDBO> AppUserPreferenceDBO { get; set; }
        public string EmployeeNumber { get; set; }
        public string EmergencyContactName { get; set; }
        public string EmergencyContactNumber { get; set; }
        public string ReportingManager { get; set; }
        public DateTime? DateOfJoining { get; set; }
        public string DateOfBirth { get; set; }
        public string Department { get; set; }
        public string Sites { get; set; }
        public string ShortCode { get; set; }
        /// <summary>
        /// MimetoRoleId, MimetoRole, MimetoRoles and MimetoRoleIds are four separate shapes of role
        /// data, ranging from plain ids to privilege DTOs.
        /// </summary>
        public List<int> MimetoRoleId { get; set; }
        public List<RoleModulePrivilegeDTO> MimetoRole { get; set; }
        public int? JobDesignationId { get; set; }
        public string MimetoRoles { get; set; }
        public List<int> JobTypeIds { get; set; }
        public List<int> SectionIds { get; set; }
        public List<OrganisationSectionDbo> Sections { get; set; }
        /// <summary>
        /// Newtonsoft.Json skips this CSV form both when writing and when reading JSON, so only
        /// SectionIds and Sections travel in JSON.
        /// </summary>
        [JsonIgnore]
        public string SectionIdsCsv { get; set; }
        [JsonIgnore]
        public string SectionNamesCsv { get; set; }
        public bool? IsActiveUser { get; set; }
        /// <summary>
        /// Like the section CSVs, this string form is skipped by Newtonsoft.Json, and
        /// JobDesignationIds is what JSON carries.
        /// </summary>
        [JsonIgnore]
        public string StringJobDesignationIds { get; set; }
        public string JobDesignationNames { get; set; }
        /// <summary>
        /// UserHistoryDTO starts with an empty Devices list.
        /// </summary>
        public UserHistoryDTO UserHistory { get; set; }
        public List<EscalateDBO> EscalateConfig { get; set; }
        /// <summary>
        /// These contract dates are nullable, unlike the non-nullable pair in UserContractDetails.
        /// </summary>
        public DateTime? ContractStartedOn { get; set; }
        public DateTime? ContractEndsOn { get; set; }
        public bool? IsOwner { get; set; }
        public DateTime? PortalPasswordLastChangedOn { get; set; }
        public DateTime? AppPasswordLastChangedOn { get; set; }
        public List<DepartmentDBO> Departments { get; set; }
        public string UserQrCodeImage { get; set; }
        public string UserQrCodePdf { get; set; }
        public List<UserMultiplePhotosDBO> UserMultiplePhotos { get; set; }
        public string UserTypeName { get; set; }
        public List<RoleModulePrivilegesDTO> MimetoRoleIds { get; set; }
        /// <summary>
        /// RoleId is a non-nullable int and reads 0 when unset.
        /// </summary>
        public int RoleId { get; set; }
        /// <summary>
        /// StringUserSiteIds is the text form kept beside the SiteIds list, and unlike the other
        /// string twins it is not marked JsonIgnore.
        /// </summary>
        public string StringUserSiteIds { get; set; }
        public List<int> SiteIds { get; set; }
        /// <summary>The sections the user is flagged to as staff (onboarding), each with its sign-off form.</summary>
        public List<UserStaffFlagDBO> UserStaffFlags { get; set; }
        public UserCreationSource? UserCreationSource { get; set; }
        public string Gender { get; set; }
        public int? DesignationId { get; set; }
        public string DesignationName { get; set; }
    }

    /// <summary>
    /// Pairs a user id with a designation name.
    /// </summary>
    public class UserDesignationDbo
    {
        public int UserId { get; set; }
        public string DesignationName { get; set; }
    }

    /// <summary>
    /// A password change asked for by the user: the login's email, the current password and the
    /// new one, both as typed.
    /// </summary>
    public class UserPasswordChangeDTO
    {
        public string Email { get; set; }
        public string OldPassword { get; set; }
        public string NewPassword { get; set; }
    }
}

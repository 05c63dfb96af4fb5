using System;
using System.Collections.Generic;
using IncidentReporter.DAL.Models;

namespace IncidentReporter.API.Models
{
    // Request bodies of the user administration calls (UsersController, UsersBLL).

    /// <summary>A portal user added to the caller's organisation (AddUser, AddAppUser).</summary>
    public class AddUserRequest
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string DisplayName { get; set; }
        public string Email { get; set; }
        public string UserUid { get; set; }
        public string CountryCode { get; set; }
        public string MobileNumber { get; set; }
        public string WhatsAppCountryCode { get; set; }
        /// <summary>A country code (not an id), resolved to the country's id by the BLL.</summary>
        public string WhatsAppCountryId { get; set; }
        public string WhatsAppNumber { get; set; }
        public int CountryId { get; set; }
        public string Address { get; set; }
        public string Pincode { get; set; }
        public string Country { get; set; }
        public string City { get; set; }
        public bool? IsFieldStaff { get; set; }
        public bool? IsSelectAll { get; set; }
        public bool? IsSelectAllFieldStaff { get; set; }
        public List<IncidentSitesDBO> IncidentSites { get; set; }
        /// <summary>Site ids as sent; the BLL adds each to IncidentSites.</summary>
        public List<int?> IncidentSitesArray { get; set; }
    }

    /// <summary>A user of any kind (portal, app, both) added to or updated in the caller's organisation.</summary>
    public class AddAllUserTypeRequest
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string FatherName { get; set; }
        public string Email { get; set; }
        public string UserUid { get; set; }
        public string CountryCode { get; set; }
        public int CountryId { get; set; }
        public string MobileNumber { get; set; }
        public string WhatsAppCountryCode { get; set; }
        public int WhatsAppCountryId { get; set; }
        public string WhatsAppNumber { get; set; }
        public string Address { get; set; }
        public string Gender { get; set; }
        public string DateOfBirth { get; set; }
        public DateTime? DateOfJoining { get; set; }
        public string EmployeeNumber { get; set; }
        public string EmergencyContactName { get; set; }
        public string EmergencyContactNumber { get; set; }
        public string ReportingManager { get; set; }
        public int? DesignationId { get; set; }
        public int? CompanyId { get; set; }
        /// <summary>Portal, app and other roles of the user (UserRole / Roles values).</summary>
        public List<int> RoleIds { get; set; }
        public string Password { get; set; }
        public string AppPassword { get; set; }
        public bool? AutoCreatePassword { get; set; }
        public bool? RegeneratePassword { get; set; }
        public bool? ModifyExistingUser { get; set; }
        public List<IncidentSitesDBO> IncidentSites { get; set; }
        /// <summary>Site ids as sent; the BLL adds each to IncidentSites.</summary>
        public List<int?> IncidentSitesArray { get; set; }
        public List<UserDivisionDBO> ResponsibleDivisionsArray { get; set; }
        public List<DepartmentDBO> Departments { get; set; }
        public List<int> SectionIds { get; set; }
        public List<int> JobTypeIds { get; set; }
        public List<int> JobDesignationIds { get; set; }
        public List<int> AssetTypeIds { get; set; }
        public List<int> BatchIds { get; set; }
        public List<int> DeleteBatchIds { get; set; }
        public List<int> DeleteUserPhotosIds { get; set; }
        public List<int> DeleteUserAttachmentsIds { get; set; }
        public List<EscalateDBO> EscalateConfig { get; set; }
        public UserOrganisationVisitorDBO VisitorDetails { get; set; }
        public List<int> MimetoRoleId { get; set; }
        public List<int> ReportingManagers { get; set; }
        public UserModuleAssociationsDto ModuleAssociations { get; set; }
        public UserType? UserType { get; set; }
        public bool? IsActive { get; set; }
        public bool? IsSelectAll { get; set; }
        public bool? IsSelectAllFieldStaff { get; set; }
        public bool? ShowAllIncidents { get; set; }
        public bool? ReceiveAllPtwNotifications { get; set; }
        public bool? SeeAllPtws { get; set; }
        public bool? SeeAllInspections { get; set; }
        public bool ExemptFromGeofencing { get; set; }
        public bool SendNotificationsOnCheckedOut { get; set; }
        public string AdditionalQualifications { get; set; }
        public DateTime? ContractStartedOn { get; set; }
        public DateTime? ContractEndsOn { get; set; }
    }

    /// <summary>The module types a user is mapped to, per module.</summary>
    public class UserModuleAssociationsDto
    {
        public List<ModuleTypeDto> ModuleMappings { get; set; }
    }

    /// <summary>
    /// One module's types for a user; an empty list removes all of them, a null list leaves them.
    /// </summary>
    public class ModuleTypeDto
    {
        public int ModuleId { get; set; }
        public List<int> ModuleTypeIds { get; set; }
    }

    public class ModuleNotificationPreferenceDto
    {
        public int MimetoModuleId { get; set; }
        public string MimetoModuleName { get; set; }
        public bool IsNotificationAllowed { get; set; }
    }
}

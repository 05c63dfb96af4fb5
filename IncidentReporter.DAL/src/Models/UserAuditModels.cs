using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    // Types of the user flows (UsersBLL, UsersRepo).

    /// <summary>A role of the user in an organisation (role id and name).</summary>
    public class GetUserRolesDTO
    {
        public int RoleId { get; set; }
        public string Name { get; set; }
    }

    /// <summary>Which onboarding steps of a company are done.</summary>
    public class OnboardingCompletionItemsDTO
    {
        public bool OrgSectionSignInFormFlag { get; set; }
    }

    /// <summary>
    /// A user as the user audit shows them: the audit trail's view (GetUserDetails) and the
    /// user-wise audit report (UserWiseAuditReport), texts ready to print.
    /// </summary>
    public class UserAuditLogDTO
    {
        public int OrgId { get; set; }
        public int UserId { get; set; }
        public string FullName { get; set; }
        public int IncidentSiteId { get; set; }
        public List<string> JobDesignation { get; set; }
        public List<GetUserRolesDTO> SelectedRoles { get; set; }

        public string DisplayName { get; set; }
        public string Email { get; set; }
        public string MobileCountryCode { get; set; }
        public string MobileNumber { get; set; }
        public string WhatsappCountryCode { get; set; }
        public string WhatsappNumber { get; set; }
        public string EmployeeCode { get; set; }
        public string EmployeeType { get; set; }
        public string ContractStartedOn { get; set; }
        public string ContractEndsOn { get; set; }
        public string CompanyName { get; set; }
        public string Department { get; set; }
        public string DateOfJoining { get; set; }
        public string DateOfBirth { get; set; }
        public string ReportingManager { get; set; }
        public string EmergencyContactName { get; set; }
        public string EmergencyContactNumber { get; set; }
        public string Address { get; set; }
        public string AdditionalQualifications { get; set; }
        public string UserUid { get; set; }
        public string ShowAllTickets { get; set; }
        public string ExemptFromGeofencing { get; set; }
        public string SeeAllPtw { get; set; }
        public string ReceiveAllPtwNotifications { get; set; }
        public string ViewAllInspections { get; set; }
        public string ReceiveAttendanceNotification { get; set; }
        public string Sites { get; set; }
        public string Role { get; set; }
        public string PtwRole { get; set; }
        public string TypeOfPermits { get; set; }
        public string AssetTypes { get; set; }
        public string IsUserActive { get; set; }
    }
}

using System;
using System.Collections.Generic;
using IncidentReporter.DAL.Models;

namespace IncidentReporter.API.Models
{
    // Types of the user flows (UsersBLL, UsersController).

    /// <summary>A user signing in from Azure AD (POST of UsersController.InsertAzureUser).</summary>
    public class AzureUserDBO
    {
        public string TenantId { get; set; }
        public string AzureUserId { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string CountryCode { get; set; }
        public string MobileNumber { get; set; }
    }

    /// <summary>The signed-in user asks to join an organisation by its uid.</summary>
    public class OrganisationJoinRequest
    {
        public string OrganisationUid { get; set; }
        public bool? IsSelectAll { get; set; }
        public bool? IsSelectAllFieldStaff { get; set; }
        public bool? ShowAllIncidents { get; set; }
    }

    /// <summary>A user's expected KPI numbers for one KPI master over a period.</summary>
    public class UserKpiUpdateDBO
    {
        public int KpiMasterId { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public List<UserKpiExpectedNumber> ExpectedNumbers { get; set; } = new List<UserKpiExpectedNumber>();
    }

    public class UserKpiExpectedNumber
    {
        public int MasterLookupId { get; set; }
        public string Value { get; set; }
    }

    /// <summary>The types a user can be given in one module (GetUserModuleTypes).</summary>
    public class UserModuleTypesDto
    {
        public int ModuleId { get; set; }
        public string ModuleName { get; set; }
        public List<UserModuleTypeCategoryDto> Types { get; set; }
    }

    /// <summary>A response's data that is one message.</summary>
    public class MsgData<T>
    {
        public MsgData(T msg)
        {
            Msg = msg;
        }

        public T Msg { get; set; }
    }

    /// <summary>A response's data that is one warning.</summary>
    public class WarningData<T>
    {
        public WarningData(T warning)
        {
            Warning = warning;
        }

        public T Warning { get; set; }
    }

    /// <summary>An appointment's new approval status (PUT Organisations/{orgId}/Appointments/{Id}).</summary>
    public class ApprovalStatusRequest
    {
        public AppointmentApprovalStatus? ApprovalStatus { get; set; }
    }
}

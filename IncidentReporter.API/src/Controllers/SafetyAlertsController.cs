/*
 * Exposes create, read, update, delete, listing, status-count and export endpoints for safety
 * alerts within one organisation. Each action builds a new SafetyAlertsBll from the constructor's
 * connection string and the caller's CurrentUserDetails, then returns that layer's BaseResponse
 * unchanged, so the controller holds no logic beyond routing and access checks. All actions
 * require token validation and an organisation access check on the route's orgId. Each also
 * requires a "Safety Alerts" permission, set on the Create, Read or Update field depending on the
 * action.
 */
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.SafetyAlerts;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;

namespace IncidentReporter.API.Controllers
{
    /// <summary>
    /// Controller for Safety Alerts
    /// </summary>
    public class SafetyAlertsController : BaseController
    {
        /// <summary>
        /// Shared by every action of this instance; it is assigned once and never changed
        /// afterwards.
        /// </summary>
        private readonly string _connectionString;

        /// <summary>
        /// Constructor
        /// </summary>
        public SafetyAlertsController()
        {
            // Reads the CONNECTION_STRING setting; no action reads configuration again, so each
            // one relies on this assignment.
            _connectionString = AppConfig.Conn("CONNECTION_STRING");
        }

        /// <summary>
        /// Create Safety Alert
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/Safety-Alerts")]
        [MimetoAuthorise(ModuleName = "Safety Alerts", Create = (short)MimetoPermissionType.WritePermit)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.SafetyAlerts, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> CreateSafetyAlertAsync(int orgId, [FromBody] CreateSafetyAlertRequestDto request)
        {
            // Creation is the only action whose permission attribute sets the Create field; the
            // body DTO is passed on exactly as received.
            SafetyAlertsBll safetyAlertsBll = new SafetyAlertsBll(_connectionString, CurrentUserDetails);
            return await safetyAlertsBll.CreateSafetyAlertAsync(orgId, request);
        }

        /// <summary>
        /// Update Safety Alert By Id
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="alertId"></param>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/Safety-Alerts/{alertId}")]
        [MimetoAuthorise(ModuleName = "Safety Alerts", Update = (short)MimetoPermissionType.WritePermit)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.SafetyAlerts, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> UpdateSafetyAlertByIdAsync(int orgId, int alertId, [FromBody] UpdateSafetyAlertRequestDto request)
        {
            var safetyAlertsBll = new SafetyAlertsBll(_connectionString, CurrentUserDetails);
            // The target alert comes from the route and the changes come from the body; orgId
            // travels with them, so the update is addressed within the organisation that the
            // access attribute checked.
            return await safetyAlertsBll.UpdateSafetyAlertByIdAsync(orgId, alertId, request);
        }

        /// <summary>
        /// Get Safety Alert By Id
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="alertId"></param>
        /// <returns></returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/Safety-Alerts/{alertId}")]
        [MimetoAuthorise(ModuleName = "Safety Alerts", Read = (short)MimetoPermissionType.WritePermit)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.SafetyAlerts, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetSafetyAlertByIdAsync(int orgId, int alertId)
        {
            SafetyAlertsBll safetyAlertsBll = new SafetyAlertsBll(_connectionString, CurrentUserDetails);
            // This shares its route template with update and delete, and the HTTP verb alone
            // selects which of the three runs.
            return await safetyAlertsBll.GetSafetyAlertByIdAsync(orgId, alertId);
        }

        /// <summary>
        /// Get Safety Alerts
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="filter"></param>
        /// <returns></returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/Safety-Alerts/All")]
        [MimetoAuthorise(ModuleName = "Safety Alerts", Read = (short)MimetoPermissionType.WritePermit)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.SafetyAlerts, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetSafetyAlertsAsync(int orgId, [FromBody] SafetyAlertListFilter filter)
        {
            var safetyAlertsBll = new SafetyAlertsBll(_connectionString, CurrentUserDetails);
            // The list is a POST so that SafetyAlertListFilter can arrive in the body. The literal
            // "All" segment does not clash with {alertId}, because that template serves only GET,
            // PUT and DELETE.
            return await safetyAlertsBll.GetSafetyAlertsAsync(orgId, filter);
        }

        /// <summary>
        /// Get Status Group Count for Safety Alerts
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="filter"></param>
        /// <returns></returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/Safety-Alerts/StatusGroupCount")]
        [MimetoAuthorise(ModuleName = "Safety Alerts", Read = (short)MimetoPermissionType.WritePermit)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.SafetyAlerts, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetSafetyAlertStatusGroupCountAsync(int orgId, [FromBody] SafetyAlertListFilter filter)
        {
            var safetyAlertsBll = new SafetyAlertsBll(_connectionString, CurrentUserDetails);
            // Takes the same filter type as the list and bulk export actions, so one filter from a
            // client can drive the list, its status counts and an export alike.
            return await safetyAlertsBll.GetSafetyAlertStatusGroupCountAsync(orgId, filter);
        }

        /// <summary>
        /// Export Safety Alert to PDF
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="alertId"></param>
        /// <returns></returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/Safety-Alerts/{alertId}/Export")]
        [MimetoAuthorise(ModuleName = "Safety Alerts", Read = (short)MimetoPermissionType.WritePermit)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.SafetyAlerts, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> ExportSafetyAlertPDFAsync(int orgId, int alertId)
        {
            SafetyAlertsBll safetyAlertsBll = new SafetyAlertsBll(_connectionString, CurrentUserDetails);
            // Selects a single alert by its route id over GET; the content of the response is left
            // entirely to ExportSafetyAlertPDFAsync.
            return await safetyAlertsBll.ExportSafetyAlertPDFAsync(orgId, alertId);
        }

        /// <summary>
        /// Export Safety Alerts
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="filter"></param>
        /// <returns></returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/Safety-Alerts/Export")]
        [MimetoAuthorise(ModuleName = "Safety Alerts", Read = (short)MimetoPermissionType.WritePermit)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.SafetyAlerts, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> ExportSafetyAlertsAsync(int orgId, [FromBody] SafetyAlertListFilter filter)
        {
            SafetyAlertsBll safetyAlertsBll = new SafetyAlertsBll(_connectionString, CurrentUserDetails);
            // Exports the alerts chosen by the same filter as the list. This POST route on
            // "Export" differs from the single-alert "{alertId}/Export" GET route in both path
            // depth and verb.
            return await safetyAlertsBll.ExportSafetyAlertsAsync(orgId, filter);
        }

        /// <summary>
        /// Delete Safety Alert By Id
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="alertId"></param>
        /// <returns></returns>
        [HttpDelete]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/Safety-Alerts/{alertId}")]
        [MimetoAuthorise(ModuleName = "Safety Alerts", Update = (short)MimetoPermissionType.WritePermit)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.SafetyAlerts, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> DeleteSafetyAlertByIdAsync(int orgId, int alertId)
        {
            // Deletion is checked against the Update permission field, the same as editing, rather
            // than a field of its own.
            SafetyAlertsBll safetyAlertsBll = new SafetyAlertsBll(_connectionString, CurrentUserDetails);
            // The response from DeleteSafetyAlertByIdAsync is returned as built, so any not-found
            // or refusal outcome comes from the business layer.
            return await safetyAlertsBll.DeleteSafetyAlertByIdAsync(orgId, alertId);
        }
    }
}

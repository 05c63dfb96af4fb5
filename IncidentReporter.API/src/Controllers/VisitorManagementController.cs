/*
 * Exposes an organisation's visitor records over HTTP: create, update, fetch one, list, delete,
 * record and pass PDF exports, a report trigger callback, and sending and checking a gate OTP.
 * Actions in the visitor and gate OTP regions declare token validation, a module permission, and
 * an organisation-access check keyed on orgId from the route. Every body builds a new
 * VisitorManagementBll from the connection string read at construction and the caller's
 * CurrentUserDetails, forwards route and body values, and returns that BLL's BaseResponse. The
 * trigger callback is the only synchronous action and the only one that examines its input before
 * calling the BLL.
 */
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models.DTOs.VisitorManagement;
using System.Threading.Tasks;
using System.Web.Http;

namespace IncidentReporter.API.Controllers
{
    /// <summary>
    /// Apart from the null check in the callback, every decision is left to VisitorManagementBll.
    /// That includes validation, not-found handling, and what happens to visits and OTPs.
    /// </summary>
    public class VisitorManagementController : BaseController
    {
        /// <summary>
        /// Read by every action to build its BLL. Because it is readonly, it cannot change between
        /// calls on one instance.
        /// </summary>
        private readonly string _connectionString;
        /// <summary>
        /// Web API creates a controller for each request by default, so this constructor runs once
        /// per call.
        /// </summary>
        public VisitorManagementController()
        {
            // The value from AppConfig.Conn is stored without any check and passed as is to every
            // VisitorManagementBll below.
            _connectionString = AppConfig.Conn("CONNECTION_STRING");
        }


        #region Visitor Management
        /// <summary>
        /// Visitor Management Create API
        /// </summary>
        /// <response code="200">Success. Returns a success status</response>
        /// <response code="400">Bad Request. A validation error occurred</response>
        /// <response code="401">Unauthorised. User is not logged in or token has expired</response>
        /// <response code="403">Forbidden. User lacks permission to create visitor management</response>
        /// <response code="500">Server Error. An unexpected error occurred</response>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/VisitorManagement")]
        [MimetoAuthorise(ModuleName = "Visitor Management", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.VisitorManagement, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> CreateVisitorManagementAsync(int orgId, [FromBody] CreateVisitorManagementRequestDto request)
        {
            // A new BLL per action binds this request's CurrentUserDetails, so nothing about the
            // user is shared between requests.
            var visitorManagementBll = new VisitorManagementBll(_connectionString, CurrentUserDetails);
            // orgId is the route value the organisation-access attribute reads, so the visitor is
            // created under the organisation that was checked. The DTO may be null if the body is
            // empty or cannot be read as that type.
            return await visitorManagementBll.CreateVisitorManagementAsync(orgId, request);
        }

        /// <summary>
        /// Visitor Management Update API
        /// </summary>
        /// <response code="200">Success. Returns a success status</response>
        /// <response code="400">Bad Request. A validation error occurred</response>
        /// <response code="401">Unauthorised. User is not logged in or token has expired</response>
        /// <response code="403">Forbidden. User lacks permission to update visitor management</response>
        /// <response code="404">Not Found. Visitor management record not found</response>
        /// <response code="500">Server Error. An unexpected error occurred</response>
        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/VisitorManagement/{visitorManagementId}")]
        [MimetoAuthorise(ModuleName = "Visitor Management", Update = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.VisitorManagement, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> UpdateVisitorManagementByIdAsync(int orgId, int visitorManagementId, [FromBody] UpdateVisitorManagementRequestDto request)
        {
            var visitorManagementBll = new VisitorManagementBll(_connectionString, CurrentUserDetails);
            // The record to change is chosen by the two route ids, not by anything in the body.
            // The documented 404 can only come from the BLL, since this method never looks the
            // record up.
            return await visitorManagementBll.UpdateVisitorManagementByIdAsync(orgId, visitorManagementId, request);
        }

        /// <summary>
        /// Visitor Management Details API
        /// </summary>
        /// <response code="200">Success. Returns visitor management details</response>
        /// <response code="400">Bad Request. A validation error occurred</response>
        /// <response code="401">Unauthorised. User is not logged in or token has expired</response>
        /// <response code="403">Forbidden. User lacks permission to view visitor management</response>
        /// <response code="404">Not Found. Visitor management record not found</response>
        /// <response code="500">Server Error. An unexpected error occurred</response>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/VisitorManagement/{visitorManagementId}")]
        [MimetoAuthorise(ModuleName = "Visitor Management", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.VisitorManagement, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetVisitorManagementByIdAsync(int orgId, int visitorManagementId)
        {
            var visitorManagementBll = new VisitorManagementBll(_connectionString, CurrentUserDetails);
            // A GET with no body that passes the checked orgId along with the record id, so the
            // BLL has the organisation available to scope the lookup.
            return await visitorManagementBll.GetVisitorManagementByIdAsync(orgId, visitorManagementId);
        }

        /// <summary>
        /// Export Visitor Management API
        /// </summary>
        /// <response code="200">Success. Returns visitor management details</response>
        /// <response code="400">Bad Request. A validation error occurred</response>
        /// <response code="401">Unauthorised. User is not logged in or token has expired</response>
        /// <response code="403">Forbidden. User lacks permission to export visitor management</response>
        /// <response code="404">Not Found. Visitor management record not found</response>
        /// <response code="500">Server Error. An unexpected error occurred</response>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.VisitorManagement, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [MimetoAuthorise(ModuleName = "Visitor Management", Read = 2)]
        [Route("Organisations/{orgId}/VisitorManagement/{visitorManagementId}/Export")]
        public async Task<BaseResponse> ExportVisitorManagementPDFAsync(int orgId, int visitorManagementId, int? sectionId = null)
        {
            var visitorManagementBll = new VisitorManagementBll(_connectionString, CurrentUserDetails);
            // sectionId is absent from the route template, so Web API reads it from the query
            // string. For example, /7/Export passes null and /7/Export?sectionId=2 passes 2,
            // unchanged.
            return await visitorManagementBll.ExportVisitorManagementPDFAsync(orgId, visitorManagementId, sectionId);
        }
        /// <summary>
        /// Visitor Management Pass PDF Export API
        /// </summary>
        /// <response code="200">Success. Returns a success status</response>
        /// <response code="400">Bad Request. A validation error occurred</response>
        /// <response code="401">Unauthorised. User is not logged in or token has expired</response>
        /// <response code="403">Forbidden. User lacks permission to export visitor pass</response>
        /// <response code="500">Server Error. An unexpected error occurred</response>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/VisitorManagement/{visitorManagementId}/ExportPass")]
        [MimetoAuthorise(ModuleName = "Visitor Management", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.VisitorManagement, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]

        public async Task<BaseResponse> ExportVisitorPassPdfAsync(int orgId, int visitorManagementId)
        {
            // A POST that reads no body. Only the two route ids reach ExportVisitorPassPdfAsync,
            // and unlike the record export it takes no sectionId.
            var visitorManagementBll = new VisitorManagementBll(_connectionString, CurrentUserDetails);
            return await visitorManagementBll.ExportVisitorPassPdfAsync(orgId, visitorManagementId);
        }

        /// <summary>
        /// Fetch All Visitor Management API
        /// </summary>
        /// <response code="200">Success. Returns a visitor management list</response>
        /// <response code="400">Bad Request. A validation error occurred</response>
        /// <response code="401">Unauthorised. User is not logged in or token has expired</response>
        /// <response code="403">Forbidden. User lacks permission to fetch visitor management records</response>
        /// <response code="500">Server Error. An unexpected error occurred</response>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/VisitorManagement/All")]
        [MimetoAuthorise(ModuleName = "Visitor Management", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.VisitorManagement, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetVisitorManagementListAsync(int orgId, [FromBody] VisitorManagementFilterParamDto filter)
        {
            // Uses POST so the filter can go in the body. The fixed All segment under POST does
            // not clash with the id routes, which use GET, PUT and DELETE.
            var visitorManagementBll = new VisitorManagementBll(_connectionString, CurrentUserDetails);
            // The filter is forwarded exactly as bound, including null when no body is sent.
            return await visitorManagementBll.GetVisitorManagementListAsync(orgId, filter);
        }

        /// <summary>
        /// Visitor Management Delete API
        /// </summary>
        /// <response code="200">Success. Returns success status</response>
        /// <response code="400">Bad Request. A validation error occurred</response>
        /// <response code="401">Unauthorised. User is not logged in or token has expired</response>
        /// <response code="403">Forbidden. User lacks permission to delete visitor management</response>
        /// <response code="404">Not Found. Visitor management record not found</response>
        /// <response code="500">Server Error. An unexpected error occurred</response>
        [HttpDelete]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/VisitorManagement/{visitorManagementId}")]
        [MimetoAuthorise(ModuleName = "Visitor Management", Update = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.VisitorManagement, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> DeleteVisitorManagementByIdAsync(int orgId, int visitorManagementId)
        {
            var visitorManagementBll = new VisitorManagementBll(_connectionString, CurrentUserDetails);
            // Deletes using the route ids alone; the returned status comes entirely from
            // DeleteVisitorManagementByIdAsync.
            return await visitorManagementBll.DeleteVisitorManagementByIdAsync(orgId, visitorManagementId);
        }

        /// <summary>
        /// Export All Visitor Managements API
        /// </summary>
        /// <response code="200">Success. Returns success status</response>
        /// <response code="400">Bad Request. A validation error occurred</response>
        /// <response code="401">Unauthorised. User is not logged in or token has expired</response>
        /// <response code="403">Forbidden. User lacks permission to export visitor management</response>
        /// <response code="500">Server Error. An unexpected error occurred</response>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/VisitorManagement/Export")]
        [MimetoAuthorise(ModuleName = "Visitor Management", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.VisitorManagement, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> ExportVisitorManagementAsync(int orgId, [FromBody] VisitorManagementFilterParamDto filter)
        {
            // Takes the same filter DTO as the list action, so the set that is listed can be
            // exported by sending the same body here. The fixed Export segment under POST stays
            // distinct from the per-record GET export, which carries an id.
            var visitorManagementBll = new VisitorManagementBll(_connectionString, CurrentUserDetails);
            return await visitorManagementBll.ExportVisitorManagementAsync(orgId, filter);
        }
        #endregion

        #region Module Trigger Report Callback
        /// <summary>
        /// Handles the trigger callback after  report has been created.
        /// </summary>
        /// <param name="orgId">The organisation ID</param>
        /// <param name="payload">The callback payload containing report details</param>
        /// <returns>Success/Failure response</returns>
        [HttpPost]
        [Route("Organisations/{orgId}/VisitorManagement/TriggerCallback")]
        public BaseResponse HandleTriggerCallback(int orgId, [FromBody] DAL.Models.DTOs.ModuleTrigger.TriggerCallbackPayloadDto payload)
        {
            // Web API leaves a [FromBody] parameter null when the body is missing or cannot be
            // read as the DTO. This check stops that case before any BLL is built.
            if (payload == null)
            {
                // Reports the problem as a Fail BaseResponse with a message instead of throwing,
                // so the caller gets the same response shape as on success.
                return new BaseResponse(ResponseStatus.Fail) { Message = "Payload is null" };
            }

            // Built only after the null check, so HandleTriggerCallback never receives a null
            // payload from this action.
            var visitorManagementBll = new VisitorManagementBll(_connectionString, CurrentUserDetails);
            // HandleTriggerCallback is synchronous, so this request does not return until the BLL
            // has finished with the callback. The route's orgId is passed alongside the payload.
            return visitorManagementBll.HandleTriggerCallback(orgId, payload);
        }
        #endregion

        #region Gate OTP Verification
        /// <summary>
        /// Verify gate OTP for a visitor
        /// </summary>
        /// <response code="200">Success. Returns whether gate exit is valid or not</response>
        /// <response code="400">Bad Request. Invalid OTP or validation error</response>
        /// <response code="401">Unauthorised. User is not logged in or token has expired</response>
        /// <response code="403">Forbidden. User lacks permission to verify otp</response>
        /// <response code="404">Not Found. Visitor management record not found</response>
        /// <response code="500">Server Error. An unexpected error occurred</response>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/VisitorManagement/GateVerifyOtp")]
        [MimetoAuthorise(ModuleName = "Visitor Management", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.VisitorManagement, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GateVerifyOtpAsync(int orgId, [FromBody] GateVerifyOtpRequestDto request)
        {
            var visitorManagementBll = new VisitorManagementBll(_connectionString, CurrentUserDetails);
            // The route carries no visitor id, so only orgId and the request body reach
            // GateVerifyOtpAsync. The DTO is forwarded as bound, null if the body is absent.
            return await visitorManagementBll.GateVerifyOtpAsync(orgId, request);
        }

        /// <summary>
        /// Send OTP SMS to the visitor
        /// </summary>
        /// <response code="200">Success. OTP sent successfully</response>
        /// <response code="400">Bad Request. Visitor phone number not found or visit is closed</response>
        /// <response code="401">Unauthorised. User is not logged in or token has expired</response>
        /// <response code="403">Forbidden. User lacks permission to send otp</response>
        /// <response code="404">Not Found. Visitor management record not found</response>
        /// <response code="500">Server Error. An unexpected error occurred</response>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/VisitorManagement/{visitorManagementId}/SendGateOtp")]
        [MimetoAuthorise(ModuleName = "Visitor Management", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.VisitorManagement, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> SendGateOtpAsync(int orgId, int visitorManagementId)
        {
            // Here, unlike verification, the route names the visit and no body is read. Sending
            // and verifying are separate requests, and this controller keeps no state between
            // them, so any link between a sent OTP and a later check lives in VisitorManagementBll
            // or below.
            var visitorManagementBll = new VisitorManagementBll(_connectionString, CurrentUserDetails);
            return await visitorManagementBll.SendGateOtpAsync(orgId, visitorManagementId);
        }
        #endregion
    }
}

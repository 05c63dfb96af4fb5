/*
 * Exposes an organisation's breakdown maintenance records over HTTP: create, update, fetch one,
 * list by filter, export one record, export a filtered set, and delete. Each action carries
 * attributes that declare token validation, a module permission, and an organisation-access check
 * keyed on the orgId route value. Each body then builds a new BreakdownMaintenanceBll from the
 * connection string read at construction and the caller's CurrentUserDetails. It passes on the
 * route and body values unchanged and returns the BaseResponse it gets back.
 */
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models.DTOs.BreakdownMaintenance;
using System.Threading.Tasks;
using System.Web.Http;

namespace IncidentReporter.API.Controllers
{
    /// <summary>
    /// Holds no state apart from the connection string and does no validation of its own. Any
    /// status other than what the attributes produce comes from BreakdownMaintenanceBll, so changes
    /// to behaviour belong there.
    /// </summary>
    public class BreakdownMaintenanceController : BaseController
    {
        /// <summary>
        /// Set once in the constructor and read by every action. Because it is readonly, no action
        /// can switch databases for a later call on the same instance.
        /// </summary>
        private readonly string _connectionString;

        /// <summary>
        /// Web API creates a controller for each request by default, so this constructor runs, and
        /// the setting is read, once per call.
        /// </summary>
        public BreakdownMaintenanceController()
        {
            // Nothing checks the value AppConfig.Conn returns for CONNECTION_STRING. It is stored
            // as is and handed to every BLL built below.
            _connectionString = AppConfig.Conn("CONNECTION_STRING");
        }
        #region Breakdown Maintenance
        /// <summary>
        /// Breakdown Maintenance Create API
        /// </summary>
        /// <response code="200">Success. Returns a success status</response>
        /// <response code="400">Bad Request. A validation error occurred</response>
        /// <response code="401">Unauthorised. User is not logged in or token has expired</response>
        /// <response code="403">Forbidden. User lacks permission to create breakdown maintenance</response>
        /// <response code="500">Server Error. An unexpected error occurred</response>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/BreakdownMaintenance")]
        [MimetoAuthorise(ModuleName = "Breakdown Maintenance", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.BreakdownMaintenance, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> CreateBreakdownMaintenanceAsync(int orgId, [FromBody] CreateBreakdownMaintenanceRequestDto request)
        {
            // A fresh BLL per call binds the connection string and this request's
            // CurrentUserDetails, so no user context carries over from one request to the next.
            var breakdownMaintenanceBll = new BreakdownMaintenanceBll(_connectionString, CurrentUserDetails);
            // orgId is the same route value the organisation-access attribute is told to read, so
            // the record goes to the organisation that was checked. The request DTO goes through
            // untouched, and Web API leaves it null when the body is empty or cannot be read as
            // that type.
            return await breakdownMaintenanceBll.CreateBreakdownMaintenanceAsync(orgId, request);
        }

        /// <summary>
        /// Breakdown Maintenance Update API
        /// </summary>
        /// <response code="200">Success. Returns a success status</response>
        /// <response code="400">Bad Request. A validation error occurred</response>
        /// <response code="401">Unauthorised. User is not logged in or token has expired</response>
        /// <response code="403">Forbidden. User lacks permission to update breakdown maintenance</response>
        /// <response code="404">Not Found. Breakdown maintenance record not found</response>
        /// <response code="500">Server Error. An unexpected error occurred</response>
        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/BreakdownMaintenance/{breakdownMaintenanceId}")]
        [MimetoAuthorise(ModuleName = "Breakdown Maintenance", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.BreakdownMaintenance, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> UpdateBreakdownMaintenanceAsync(int orgId, int breakdownMaintenanceId, [FromBody] UpdateBreakdownMaintenanceRequestDto request)
        {
            var breakdownMaintenanceBll = new BreakdownMaintenanceBll(_connectionString, CurrentUserDetails);
            // Both ids come from the route and the body is a separate update DTO, so the URL
            // chooses which record changes, not any id inside the body. The documented 404 can
            // only arise downstream, because nothing here looks the record up.
            return await breakdownMaintenanceBll.UpdateBreakdownMaintenanceAsync(orgId, breakdownMaintenanceId, request);
        }

        /// <summary>
        /// Breakdown Maintenance Details API
        /// </summary>
        /// <response code="200">Success. Returns breakdown maintenance details</response>
        /// <response code="400">Bad Request. A validation error occurred</response>
        /// <response code="401">Unauthorised. User is not logged in or token has expired</response>
        /// <response code="403">Forbidden. User lacks permission to view breakdown maintenance</response>
        /// <response code="404">Not Found. Breakdown maintenance record not found</response>
        /// <response code="500">Server Error. An unexpected error occurred</response>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/BreakdownMaintenance/{breakdownMaintenanceId}")]
        [MimetoAuthorise(ModuleName = "Breakdown Maintenance", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.BreakdownMaintenance, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetBreakdownMaintenanceDetailsById(int orgId, int breakdownMaintenanceId)
        {
            var breakdownMaintenanceBll = new BreakdownMaintenanceBll(_connectionString, CurrentUserDetails);
            // A GET with both ids in the route and no body.
            // GetBreakdownMaintenanceDetailsByIdAsync receives the checked orgId together with the
            // record id, so the lookup has the organisation available to scope on.
            return await breakdownMaintenanceBll.GetBreakdownMaintenanceDetailsByIdAsync(orgId, breakdownMaintenanceId);
        }

        /// <summary>
        /// Fetch All Breakdown Maintenance API
        /// </summary>
        /// <response code="200">Success. Returns a breakdown maintenance list</response>
        /// <response code="400">Bad Request. A validation error occurred</response>
        /// <response code="401">Unauthorised. User is not logged in or token has expired</response>
        /// <response code="403">Forbidden. User lacks permission to fetch breakdown maintenance records</response>
        /// <response code="500">Server Error. An unexpected error occurred</response>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/BreakdownMaintenance/All")]
        [MimetoAuthorise(ModuleName = "Breakdown Maintenance", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.BreakdownMaintenance, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetAllBreakdownMaintenances(int orgId, [FromBody] BreakdownMaintenanceFilterParamDto filter)
        {
            // Uses POST so the filter can travel as a JSON body. The fixed All segment and the
            // POST verb keep this route apart from the id routes, which use GET, PUT and DELETE.
            var breakdownMaintenanceBll = new BreakdownMaintenanceBll(_connectionString, CurrentUserDetails);
            // The filter is forwarded as bound; it is null when no body is sent.
            return await breakdownMaintenanceBll.GetAllBreakdownMaintenances(orgId, filter);
        }

        /// <summary>
        /// Export Breakdown Maintenance API
        /// </summary>
        /// <response code="200">Success. Returns breakdown maintenance details</response>
        /// <response code="400">Bad Request. A validation error occurred</response>
        /// <response code="401">Unauthorised. User is not logged in or token has expired</response>
        /// <response code="403">Forbidden. User lacks permission to export breakdown maintenance</response>
        /// <response code="404">Not Found. Breakdown maintenance record not found</response>
        /// <response code="500">Server Error. An unexpected error occurred</response>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/BreakdownMaintenance/{breakdownMaintenanceId}/Export")]
        [MimetoAuthorise(ModuleName = "Breakdown Maintenance", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.BreakdownMaintenance, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> ExportBreakdownMaintenancePDFAsync(int orgId, int breakdownMaintenanceId, int? sectionId = null)
        {
            // sectionId is not in the route template, so Web API binds it from the query string. A
            // path ending in /5/Export passes null, while /5/Export?sectionId=3 passes 3.
            var breakdownMaintenanceBll = new BreakdownMaintenanceBll(_connectionString, CurrentUserDetails);
            return await breakdownMaintenanceBll.ExportBreakdownMaintenancePDFAsync(orgId, breakdownMaintenanceId, sectionId);
        }

        /// <summary>
        /// Breakdown Maintenance Delete API
        /// </summary>
        /// <response code="200">Success. Returns success status</response>
        /// <response code="400">Bad Request. A validation error occurred</response>
        /// <response code="401">Unauthorised. User is not logged in or token has expired</response>
        /// <response code="403">Forbidden. User lacks permission to delete breakdown maintenance</response>
        /// <response code="404">Not Found. Breakdown maintenance record not found</response>
        /// <response code="500">Server Error. An unexpected error occurred</response>
        [HttpDelete]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/BreakdownMaintenance/{breakdownMaintenanceId}")]
        [MimetoAuthorise(ModuleName = "Breakdown Maintenance", Update = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.BreakdownMaintenance, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> DeleteBreakdownMaintenanceAsync(int orgId, int breakdownMaintenanceId)
        {
            var breakdownMaintenanceBll = new BreakdownMaintenanceBll(_connectionString, CurrentUserDetails);
            // Deletes by route ids only; no body is read, and the resulting status comes entirely
            // from DeleteBreakdownMaintenanceAsync.
            return await breakdownMaintenanceBll.DeleteBreakdownMaintenanceAsync(orgId, breakdownMaintenanceId);
        }

        /// <summary>
        /// Export Breakdown Maintenances API
        /// </summary>
        /// <response code="200">Success. Returns success status</response>
        /// <response code="400">Bad Request. A validation error occurred</response>
        /// <response code="401">Unauthorised. User is not logged in or token has expired</response>
        /// <response code="403">Forbidden. User lacks permission to export breakdown maintenance</response>
        /// <response code="500">Server Error. An unexpected error occurred</response>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/BreakdownMaintenance/Export")]
        [MimetoAuthorise(ModuleName = "Breakdown Maintenance", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.BreakdownMaintenance, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> ExportBreakdownMaintenancesAsync(int orgId, [FromBody] BreakdownMaintenanceFilterParamDto filter)
        {
            // Takes the same filter DTO as the list action, so a filter built for the list can be
            // sent here to export that same set. Being a POST on a fixed Export segment, it does
            // not collide with the single-record export, which is a GET whose path carries an id.
            var breakdownMaintenanceBll = new BreakdownMaintenanceBll(_connectionString, CurrentUserDetails);
            return await breakdownMaintenanceBll.ExportBreakdownMaintenancesAsync(orgId, filter);
        }
        #endregion
    }
}

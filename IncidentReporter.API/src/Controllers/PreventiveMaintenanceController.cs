/*
 * Exposes preventive maintenance operations as organisation-scoped HTTP endpoints under the
 * singular route segment PreventiveMaintenance. Every action runs its attribute filters, then
 * builds a fresh PreventiveMaintenanceBll from the connection string read in the constructor and
 * the CurrentUserDetails inherited from BaseController. It awaits one BLL method and returns the
 * resulting BaseResponse untouched. Two export actions share the Export segment and are told apart
 * only by HTTP verb and by whether a maintenanceId precedes it.
 */
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models.DTOs.PreventiveMaintenance;
using System.Threading.Tasks;
using System.Web.Http;

namespace IncidentReporter.API.Controllers
{
    /// <summary>
    /// Holds no logic of its own; CurrentUserDetails from BaseController is handed to the BLL on
    /// every call along with the route ids.
    /// </summary>
    public class PreventiveMaintenanceController : BaseController
    {
        /// <summary>
        /// Written only in the constructor, then read by each action when it builds its BLL.
        /// </summary>
        private readonly string _connectionString;

        public PreventiveMaintenanceController()
        {
            // Because Web API makes a controller per request, this lookup repeats for every call
            // to any action below.
            _connectionString = AppConfig.Conn("CONNECTION_STRING");
        }

        /// <summary>
        /// API to Create new PreventiveMaintenance
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/PreventiveMaintenance")]
        [MimetoAuthorise(ModuleName = "Preventive Maintenance", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.PreventiveMaintenance, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> CreatePreventiveMaintenanceAsync(int orgId, [FromBody] CreatePreventiveMaintenanceRequestDto request)
        {
            // A new BLL per call keeps each request's user details separate; none is reused across
            // actions.
            PreventiveMaintenanceBll preventiveMaintenanceBll = new PreventiveMaintenanceBll(_connectionString, CurrentUserDetails);
            // Whatever BaseResponse the BLL produces, success or failure, reaches the client
            // unchanged.
            return await preventiveMaintenanceBll.CreatePreventiveMaintenanceAsync(orgId, request);
        }

        /// <summary>
        /// API to Update PreventiveMaintenance
        /// </summary>
        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/PreventiveMaintenance/{maintenanceId}")]
        [MimetoAuthorise(ModuleName = "Preventive Maintenance", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.PreventiveMaintenance, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> UpdatePreventiveMaintenanceByIdAsync(int orgId, int maintenanceId, [FromBody] UpdatePreventiveMaintenanceRequestDto request)
        {
            // maintenanceId comes from the route rather than the body, so the URL decides which
            // record the BLL updates.
            PreventiveMaintenanceBll preventiveMaintenanceBll = new PreventiveMaintenanceBll(_connectionString, CurrentUserDetails);
            return await preventiveMaintenanceBll.UpdatePreventiveMaintenanceByIdAsync(orgId, maintenanceId, request);
        }

        /// <summary>
        /// API to Get PreventiveMaintenance Details by Id
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/PreventiveMaintenance/{maintenanceId}")]
        [MimetoAuthorise(ModuleName = "Preventive Maintenance", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.PreventiveMaintenance, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetPreventiveMaintenanceByIdAsync(int orgId, int maintenanceId)
        {
            // No body is bound here; the two route ids are the whole input besides the caller's
            // details.
            PreventiveMaintenanceBll preventiveMaintenanceBll = new PreventiveMaintenanceBll(_connectionString, CurrentUserDetails);
            return await preventiveMaintenanceBll.GetPreventiveMaintenanceByIdAsync(orgId, maintenanceId);
        }

        /// <summary>
        /// API to Manage Preventive Maintenance List using filters
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/PreventiveMaintenance/All")]
        [MimetoAuthorise(ModuleName = "Preventive Maintenance", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.PreventiveMaintenance, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetPreventiveMaintenanceListAsync(int orgId, [FromBody] PreventiveMaintenanceFilterParamDto filter)
        {
            // POST rather than GET lets the filter DTO arrive in the body; the All segment keeps
            // this route apart from the per-id routes.
            PreventiveMaintenanceBll preventiveMaintenanceBll = new PreventiveMaintenanceBll(_connectionString, CurrentUserDetails);
            return await preventiveMaintenanceBll.GetPreventiveMaintenanceListAsync(orgId, filter);
        }

        /// <summary>
        /// API to Export all PreventiveMaintenance list
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/PreventiveMaintenance/Export")]
        [MimetoAuthorise(ModuleName = "Preventive Maintenance", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.PreventiveMaintenance, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> ExportPreventiveMaintenancesAsync(int orgId, [FromBody] PreventiveMaintenanceFilterParamDto filter)
        {
            // Shares the filter DTO type with the list endpoint, so a client can send the same
            // body it used for listing. For example, POST
            // Organisations/4/PreventiveMaintenance/Export reaches this action.
            PreventiveMaintenanceBll preventiveMaintenanceBll = new PreventiveMaintenanceBll(_connectionString, CurrentUserDetails);
            return await preventiveMaintenanceBll.ExportPreventiveMaintenancesAsync(orgId, filter);
        }

        /// <summary>
        /// API to Export PreventiveMaintenance PDF
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/PreventiveMaintenance/{maintenanceId}/Export")]
        [MimetoAuthorise(ModuleName = "Preventive Maintenance", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.PreventiveMaintenance, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> ExportPreventiveMaintenancePDFAsync(int orgId, int maintenanceId)
        {
            // Its route differs from the list export by the maintenanceId segment and by using
            // GET. For example, GET Organisations/4/PreventiveMaintenance/12/Export reaches this
            // action with orgId 4 and maintenanceId 12.
            PreventiveMaintenanceBll preventiveMaintenanceBll = new PreventiveMaintenanceBll(_connectionString, CurrentUserDetails);
            return await preventiveMaintenanceBll.ExportPreventiveMaintenancePDFAsync(orgId, maintenanceId);
        }

        /// <summary>
        /// API to Delete PreventiveMaintenance by id
        /// </summary>
        [HttpDelete]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/PreventiveMaintenance/{maintenanceId}")]
        [MimetoAuthorise(ModuleName = "Preventive Maintenance", Update = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.PreventiveMaintenance, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> DeletePreventiveMaintenanceByIdAsync(int orgId, int maintenanceId)
        {
            // Uses the same route as the single-record read and update, and only the DELETE verb
            // selects this action; both ids pass through unchanged.
            PreventiveMaintenanceBll preventiveMaintenanceBll = new PreventiveMaintenanceBll(_connectionString, CurrentUserDetails);
            return await preventiveMaintenanceBll.DeletePreventiveMaintenanceByIdAsync(orgId, maintenanceId);
        }
    }
}

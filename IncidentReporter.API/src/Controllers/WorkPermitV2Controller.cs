/*
 * Serves HTTP endpoints for work permits within one organisation, covering create, renew, update,
 * read, renewal-chain lookup, filtered listing, status counts, delete, exports and a per-user
 * active permit query. Every action builds a new WorkPermitV2Bll from the configured connection
 * string and CurrentUserDetails, awaits one method, and returns its BaseResponse untouched. Route
 * ids and body DTOs are forwarded without checks here, so rules and data access belong to the
 * business layer. The listing, status-count and export actions all take WorkPermitV2FilterParamDto
 * in a POST body, so the same filter object drives each of them.
 */
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models.DTOs.WorkPermitV2;
using System.Threading.Tasks;
using System.Web.Http;

namespace IncidentReporter.API.Controllers
{
    public class WorkPermitV2Controller : BaseController
    {
        /// <summary>
        /// This is assigned only in the constructor and shared by every business service this
        /// instance creates.
        /// </summary>
        private readonly string _connectionString;
        public WorkPermitV2Controller()
        {
            // Web API creates a controller per request, so this lookup runs on every request.
            _connectionString = AppConfig.Conn("CONNECTION_STRING");
        }

        /// <summary>
        /// Creates a permit from the body under the route orgId.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/WorkPermitV2")]
        [MimetoAuthorise(ModuleName = "Work Permit V2", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.WorkPermit, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> CreateWorkPermitV2Async(int orgId, [FromBody] CreateWorkPermitV2RequestDto request)
        {
            var workPermitBusinessService = new WorkPermitV2Bll(_connectionString, CurrentUserDetails);
            // The Bll takes the request before orgId, which is the reverse of the id-first order
            // used by the update and read calls below.
            return await workPermitBusinessService.CreateWorkPermitV2Async(request, orgId);
        }

        /// <summary>
        /// Renews an existing permit. workPermitId names the permit being renewed, and the body
        /// holds the renewal details.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/WorkPermitV2/{workPermitId}/Renew")]
        [MimetoAuthorise(ModuleName = "Work Permit V2", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.WorkPermit, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> RenewWorkPermitV2Async(int orgId, int workPermitId, [FromBody] CreateRenewalWorkPermitV2RequestDto request)
        {
            var workPermitBusinessService = new WorkPermitV2Bll(_connectionString, CurrentUserDetails);
            // The Bll's parameter order here is request, orgId, then workPermitId.
            return await workPermitBusinessService.RenewWorkPermitV2Async(request, orgId, workPermitId);
        }

        /// <summary>
        /// PUT shares its template with the GET and DELETE actions on the same path, and the verb
        /// alone selects the action.
        /// </summary>
        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/WorkPermitV2/{workPermitId}")]
        [MimetoAuthorise(ModuleName = "Work Permit V2", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.WorkPermit, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> UpdateWorkPermitV2ByIdAsync(int orgId, int workPermitId, [FromBody] UpdateWorkPermitV2RequestDto request)
        {
            var workPermitBusinessService = new WorkPermitV2Bll(_connectionString, CurrentUserDetails);
            return await workPermitBusinessService.UpdateWorkPermitV2ByIdAsync(orgId, workPermitId, request);
        }

        /// <summary>
        /// A read by id, where both ids bind to int, so a non-numeric segment does not reach this
        /// action.
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/WorkPermitV2/{workPermitId}")]
        [MimetoAuthorise(ModuleName = "Work Permit V2", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.WorkPermit, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetWorkPermitV2ByIdAsync(int orgId, int workPermitId)
        {
            var _workPermitBusinessService = new WorkPermitV2Bll(_connectionString, CurrentUserDetails);
            return await _workPermitBusinessService.GetWorkPermitV2ByIdAsync(orgId, workPermitId);
        }

        /// <summary>
        /// Returns the renewal chain for the given permit, which links this read-only GET to the
        /// permits produced by RenewWorkPermitV2Async.
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/WorkPermitV2/{workPermitId}/RenewalChain")]
        [MimetoAuthorise(ModuleName = "Work Permit V2", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.WorkPermit, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetWorkPermitV2RenewalChainAsync(int orgId, int workPermitId)
        {
            var _workPermitBusinessService = new WorkPermitV2Bll(_connectionString, CurrentUserDetails);
            return await _workPermitBusinessService.GetWorkPermitV2RenewalChainAsync(orgId, workPermitId);
        }

        /// <summary>
        /// A single-permit export on GET "{workPermitId}/Export", which is separate from the POST
        /// "Export" for filtered lists further down.
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/WorkPermitV2/{workPermitId}/Export")]
        [MimetoAuthorise(ModuleName = "Work Permit V2", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.WorkPermit, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> ExportWorkPermitV2PDFAsync(int orgId, int workPermitId)
        {
            var _workPermitBusinessService = new WorkPermitV2Bll(_connectionString, CurrentUserDetails);
            return await _workPermitBusinessService.ExportWorkPermitV2PDFAsync(orgId, workPermitId);
        }

        /// <summary>
        /// This is a POST so that the filter DTO can ride in the body. Because the id template on
        /// this path serves only GET, PUT and DELETE, the literal "All" segment cannot collide with
        /// it.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/WorkPermitV2/All")]
        [MimetoAuthorise(ModuleName = "Work Permit V2", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.WorkPermit, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetWorkPermitsV2Async(int orgId, [FromBody] WorkPermitV2FilterParamDto filter)
        {
            var _workPermitBusinessService = new WorkPermitV2Bll(_connectionString, CurrentUserDetails);
            return await _workPermitBusinessService.GetWorkPermitsV2Async(orgId, filter);
        }

        /// <summary>
        /// This takes the same filter DTO as the list endpoint, so the grouped counts can be asked
        /// for with exactly the filter the list uses.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/WorkPermitV2/StatusGroupCount")]
        [MimetoAuthorise(ModuleName = "Work Permit V2", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.WorkPermit, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetWorkPermitV2StatusGroupCountAsync(int orgId, [FromBody] WorkPermitV2FilterParamDto filter)
        {
            var _workPermitBusinessService = new WorkPermitV2Bll(_connectionString, CurrentUserDetails);
            return await _workPermitBusinessService.GetWorkPermitV2StatusGroupCountAsync(orgId, filter);
        }

        /// <summary>
        /// Both ids come from the route, and the Bll's response is returned as it is.
        /// </summary>
        [HttpDelete]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/WorkPermitV2/{workPermitId}")]
        [MimetoAuthorise(ModuleName = "Work Permit V2", Update = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.WorkPermit, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> DeleteWorkPermitV2ByIdAsync(int orgId, int workPermitId)
        {
            var _workPermitBusinessService = new WorkPermitV2Bll(_connectionString, CurrentUserDetails);
            return await _workPermitBusinessService.DeleteWorkPermitV2ByIdAsync(orgId, workPermitId);
        }

        /// <summary>
        /// This reuses WorkPermitV2FilterParamDto, so a filter sent to "All" or "StatusGroupCount"
        /// works here unchanged.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/WorkPermitV2/Export")]
        [MimetoAuthorise(ModuleName = "Work Permit V2", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.WorkPermit, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> ExportWorkPermitsV2Async(int orgId, [FromBody] WorkPermitV2FilterParamDto filter)
        {
            var _workPermitBusinessService = new WorkPermitV2Bll(_connectionString, CurrentUserDetails);
            return await _workPermitBusinessService.ExportWorkPermitsV2Async(orgId, filter);
        }

        /// <summary>
        /// The user is given by a route segment rather than taken from CurrentUserDetails, so the
        /// caller chooses whose active permit to fetch within orgId.
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/User/{userId}/ActiveWorkPermitV2")]
        [MimetoAuthorise(ModuleName = "Work Permit V2", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.WorkPermit, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetActiveWorkPermitV2ByUserAsync(int orgId, int userId)
        {
            var _workPermitBusinessService = new WorkPermitV2Bll(_connectionString, CurrentUserDetails);
            // orgId and userId go to the Bll in route order.
            return await _workPermitBusinessService.GetActiveWorkPermitV2ByUserAsync(orgId, userId);
        }
    }
}

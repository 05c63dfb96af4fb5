/*
 * Exposes HTTP endpoints for environment management records belonging to one organisation. Each
 * action hands its work to EnvironmentManagementV2Bll and returns that layer's BaseResponse
 * unchanged. Every action creates a new Bll from the connection string read in the constructor and
 * the CurrentUserDetails from BaseController, so no business object outlives a call. Before an
 * action body runs, its token, module-permission and organisation-access attributes are applied,
 * with orgId read from the route. All routes start with
 * Organisations/{orgId}/EnvironmentManagementV2 and are told apart by HTTP method and trailing
 * segment.
 */
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models.DTOs.EnvironmentManagementV2;
using System.Threading.Tasks;
using System.Web.Http;
namespace IncidentReporter.API.Controllers

{
    public class EnvironmentManagementV2Controller : BaseController
    {
        /// <summary>
        /// The constructor reads this once per controller instance, and every action passes it to
        /// the Bll. Web API creates a controller for each request, so the lookup happens on every
        /// request.
        /// </summary>
        private readonly string _connectionString;

        public EnvironmentManagementV2Controller()
        {
            _connectionString = AppConfig.Conn("CONNECTION_STRING");
        }
        

        /// <summary>
        /// Create endpoint: a POST to the collection route. The new record is bound from the JSON
        /// body, and orgId is passed to the Bll separately from the route.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/EnvironmentManagementV2")]
        [MimetoAuthorise(ModuleName = "Environment Management", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.EnvironmentManagementV2, RequestPropertyName = "orgId",
                PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> CreateEnvironmentManagementV2Async(int orgId, [FromBody] CreateEnvironmentManagementV2RequestDto request)
        {
            // A fresh Bll per call carries this request's user details. Sharing one instance
            // across requests would mix callers.
            EnvironmentManagementV2Bll bll = new EnvironmentManagementV2Bll(_connectionString, CurrentUserDetails);
            BaseResponse response = await bll.CreateEnvironmentManagementV2Async(orgId, request);
            return response;
        }


        /// <summary>
        /// Update endpoint: a PUT on the single-record template. Both route ids and the body are
        /// forwarded to the Bll together.
        /// </summary>
        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/EnvironmentManagementV2/{environmentManagementId}")]
        [MimetoAuthorise(ModuleName = "Environment Management", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.EnvironmentManagementV2, RequestPropertyName = "orgId",
            PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> UpdateEnvironmentManagementV2ByIdAsync(int orgId, int environmentManagementId, [FromBody] UpdateEnvironmentManagementV2RequestDto request)
        {
            EnvironmentManagementV2Bll bll = new EnvironmentManagementV2Bll(_connectionString, CurrentUserDetails);
            BaseResponse response = await bll.UpdateEnvironmentManagementV2ByIdAsync(orgId, environmentManagementId, request);

            return response;
        }

        /// <summary>
        /// Fetches one record. It shares its template with PUT and DELETE, and only the HTTP method
        /// separates the three.
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/EnvironmentManagementV2/{environmentManagementId}")]
        [MimetoAuthorise(ModuleName = "Environment Management", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.EnvironmentManagementV2, RequestPropertyName = "orgId",
            PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetEnvironmentManagementV2ByIdAsync(int orgId, int environmentManagementId)
        {
            EnvironmentManagementV2Bll service = new EnvironmentManagementV2Bll(_connectionString, CurrentUserDetails);
            BaseResponse response = await service.GetEnvironmentManagementV2ByIdAsync(orgId, environmentManagementId);
            return response;
        }

        /// <summary>
        /// Listing uses POST so the filter object can travel in the request body. The literal All
        /// segment does not clash with the id template, because that template has no POST action.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/EnvironmentManagementV2/All")]
        [MimetoAuthorise(ModuleName = "Environment Management", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.EnvironmentManagementV2, RequestPropertyName = "orgId",
            PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetEnvironmentManagementV2ListAsync(int orgId, [FromBody] EnvironmentManagementV2FilterParamDto filter)
        {
            EnvironmentManagementV2Bll bll = new EnvironmentManagementV2Bll(_connectionString, CurrentUserDetails);
            BaseResponse response = await bll.GetEnvironmentManagementV2ListAsync(orgId, filter);
            return response;
        }

        /// <summary>
        /// Takes the same filter DTO as the All route, so one filter can drive both viewing and
        /// exporting. The content of the response is decided entirely by the Bll.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/EnvironmentManagementV2/Export")]
        [MimetoAuthorise(ModuleName = "Environment Management", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.EnvironmentManagementV2, RequestPropertyName = "orgId",
            PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> ExportEnvironmentManagementV2Async(int orgId, [FromBody] EnvironmentManagementV2FilterParamDto filter)
        {
            EnvironmentManagementV2Bll bll = new EnvironmentManagementV2Bll(_connectionString, CurrentUserDetails);
            BaseResponse response = await bll.ExportEnvironmentManagementV2Async(orgId, filter);
            return response;
        }


        /// <summary>
        /// Delete endpoint. Its permission requirement is declared through the Update property of
        /// MimetoAuthorise.
        /// </summary>
        [HttpDelete]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/EnvironmentManagementV2/{environmentManagementId}")]
        [MimetoAuthorise(ModuleName = "Environment Management", Update = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.EnvironmentManagementV2, RequestPropertyName = "orgId",
            PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> DeleteEnvironmentManagementV2ByIdAsync(int orgId, int environmentManagementId)
        {
            EnvironmentManagementV2Bll bll = new EnvironmentManagementV2Bll(_connectionString, CurrentUserDetails);
            BaseResponse response = await bll.DeleteEnvironmentManagementV2ByIdAsync(orgId, environmentManagementId);
            return response;
        }
        
        /// <summary>
        /// Per-record export: a GET with a trailing Export segment. It has one segment more than
        /// the plain GET by id, so the two never match the same path.
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/EnvironmentManagementV2/{environmentManagementId}/Export")]
        [MimetoAuthorise(ModuleName = "Environment Management", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.EnvironmentManagementV2, RequestPropertyName = "orgId",
            PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> ExportEnvironmentManagementV2PDFAsync(int orgId, int environmentManagementId)
        {
            EnvironmentManagementV2Bll service = new EnvironmentManagementV2Bll(_connectionString, CurrentUserDetails);
            BaseResponse response = await service.ExportEnvironmentManagementV2PDFAsync(orgId, environmentManagementId);
            return response;
        }
    }
}

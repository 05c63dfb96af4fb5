/*
 * Exposes one organisation's consequence management records over HTTP: create, update, fetch one,
 * list by filter, export by the same filter, and delete. Each action builds a fresh
 * ConsequenceManagementBll from the connection string read in the constructor and the
 * CurrentUserDetails inherited from BaseController. It then forwards the route and body values to
 * a single Bll method and returns that BaseResponse unchanged. No state is shared between actions
 * beyond the connection string, and no call order is required. Every action's
 * UserOrganisationAccess attribute is told to read orgId from the route.
 */
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models.DTOs.ConsequenceManagement;
using System.Threading.Tasks;
using System.Web.Http;

namespace IncidentReporter.API.Controllers
{
    public class ConsequenceManagementController : BaseController
    {
        /// <summary>
        /// Set once per controller instance; Web API creates a controller per request, so the
        /// configuration lookup runs again for every call.
        /// </summary>
        private readonly string _connectionString;

        public ConsequenceManagementController()
        {
            // The argument is the name of a configuration key, not a connection string; whatever
            // AppConfig.Conn returns is what every Bll in this class is given.
            _connectionString = AppConfig.Conn("CONNECTION_STRING");
        }

        /// <summary>
        /// The organisation comes from the route and the record data from the JSON body, and both
        /// reach the Bll as separate arguments.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/ConsequenceManagement")]
        [MimetoAuthorise(ModuleName = "Consequence Management", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.ConsequenceManagement, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> CreateConsequenceManagementAsync(int orgId, [FromBody] CreateConsequenceManagementRequestDto request)
        {
            // A new Bll per action means nothing carries over between requests; the caller's
            // details travel with it so the Bll sees who made the request.
            var bll = new ConsequenceManagementBll(_connectionString, CurrentUserDetails);

            return await bll.CreateConsequenceManagementAsync(orgId, request);
        }

        /// <summary>
        /// The URL, not the payload, supplies the id passed to the Bll as the record to update.
        /// </summary>
        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/ConsequenceManagement/{consequenceManagementId}")]
        [MimetoAuthorise(ModuleName = "Consequence Management", Update = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.ConsequenceManagement, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> UpdateConsequenceManagementAsync(int orgId, int consequenceManagementId, [FromBody] UpdateConsequenceManagementRequestDto request)
        {
            var bll = new ConsequenceManagementBll(_connectionString, CurrentUserDetails);

            return await bll.UpdateConsequenceManagementAsync(orgId, consequenceManagementId, request);
        }

        /// <summary>
        /// Shares its template with the update and delete actions, and only the HTTP verb decides
        /// which of the three runs.
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/ConsequenceManagement/{consequenceManagementId}")]
        [MimetoAuthorise(ModuleName = "Consequence Management", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.ConsequenceManagement, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetConsequenceManagementDetailsById(int orgId, int consequenceManagementId)
        {
            var bll = new ConsequenceManagementBll(_connectionString, CurrentUserDetails);

            return await bll.GetConsequenceManagementDetailsByIdAsync(orgId, consequenceManagementId);
        }

        /// <summary>
        /// Listing is a POST so the filter can travel as a JSON body. The literal segment All sits
        /// at the same depth as {consequenceManagementId}, but that template only answers GET, PUT
        /// and DELETE, so the two never compete.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/ConsequenceManagement/All")]
        [MimetoAuthorise(ModuleName = "Consequence Management", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.ConsequenceManagement, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetAllConsequenceManagement(int orgId, [FromBody] ConsequenceManagementFilterParamDto filter)
        {
            var bll = new ConsequenceManagementBll(_connectionString, CurrentUserDetails);

            return await bll.GetAllConsequenceManagement(orgId, filter);
        }

        /// <summary>
        /// Takes the same filter type as the All list, so one filter payload can drive both listing
        /// and export, and the result still comes back wrapped in a BaseResponse.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/ConsequenceManagement/Export")]
        [MimetoAuthorise(ModuleName = "Consequence Management", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.ConsequenceManagement, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> ExportConsequenceManagementAsync(int orgId, [FromBody] ConsequenceManagementFilterParamDto filter)
        {
            var bll = new ConsequenceManagementBll(_connectionString, CurrentUserDetails);

            return await bll.ExportConsequenceManagementAsync(orgId, filter);
        }

        /// <summary>
        /// Its permission attribute sets Update, the same right the update action declares, rather
        /// than a separate delete right.
        /// </summary>
        [HttpDelete]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/ConsequenceManagement/{consequenceManagementId}")]
        [MimetoAuthorise(ModuleName = "Consequence Management", Update = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.ConsequenceManagement, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> DeleteConsequenceManagementAsync(int orgId, int consequenceManagementId)
        {
            var bll = new ConsequenceManagementBll(_connectionString, CurrentUserDetails);

            return await bll.DeleteConsequenceManagementAsync(orgId, consequenceManagementId);
        }
    }
}

/*
 * Exposes HTTP create, update, read, list, delete and export endpoints for PMC V2 records under an
 * organisation route, each a thin pass-through to PmcV2Bll. Every action carries the same
 * attribute stack: token validation, a "PMC V2" module privilege check, and an organisation access
 * check that reads orgId from the route. It then builds a fresh PmcV2Bll from the stored
 * connection string and the inherited CurrentUserDetails, and returns that Bll's BaseResponse
 * unchanged. The only state the actions share is the connection string read at construction.
 */
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.PmcV2;
using System.Threading.Tasks;
using System.Web.Http;

namespace IncidentReporter.API.Controllers
{
    /// <summary>
    /// List and export both use POST so the filter travels in the body. Their literal segments All
    /// and Export sit beside the {pmcId} route, but no POST action is bound to {pmcId}, so the two
    /// never compete for the same POST request.
    /// </summary>
    public class PmcV2Controller : BaseController
    {
        /// <summary>
        /// Set once in the constructor and never changed, so every PmcV2Bll this instance creates
        /// gets the same connection.
        /// </summary>
        private readonly string _connectionString;

        public PmcV2Controller()
        {
            // Looked up by the key CONNECTION_STRING; no action passes its own connection, so a
            // change to this lookup reaches all of them.
            _connectionString = AppConfig.Conn("CONNECTION_STRING");
        }

        /// <summary>
        /// Create PMC V2 report
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/PmcV2")]
        [MimetoAuthorise(ModuleName = "PMC V2", Create = (int)ModulePrivilegesEnum.All)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.PmcV2, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> CreatePmcV2Async(int orgId, [FromBody] CreatePmcV2RequestDto request)
        {
            // A new business object is built per call with CurrentUserDetails, inherited from
            // BaseController, so the acting user comes from the request context rather than the
            // body. A missing body binds to null and is forwarded here without a check.
            PmcV2Bll pmcV2Bll = new PmcV2Bll(_connectionString, CurrentUserDetails);
            // There is no try/catch, so an exception thrown inside the Bll propagates to the Web
            // API pipeline instead of becoming a BaseResponse here.
            return await pmcV2Bll.CreatePmcV2Async(orgId, request);
        }

        /// <summary>
        /// Update PMC V2 report
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="pmcId"></param>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/PmcV2/{pmcId}")]
        [MimetoAuthorise(ModuleName = "PMC V2", Create = (int)ModulePrivilegesEnum.All)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.PmcV2, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> UpdatePmcV2ByIdAsync(int orgId, int pmcId, [FromBody] UpdatePmcV2RequestDto request)
        {
            // Update is gated by the Create privilege, the same level as create, so anyone allowed
            // to create PMC V2 records may also update them. pmcId comes from the route, not the
            // body.
            PmcV2Bll pmcV2Bll = new PmcV2Bll(_connectionString, CurrentUserDetails);
            return await pmcV2Bll.UpdatePmcV2ByIdAsync(orgId, pmcId, request);
        }

        /// <summary>
        /// Get PMC V2 report by ID
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="pmcId"></param>
        /// <returns></returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/PmcV2/{pmcId}")]
        [MimetoAuthorise(ModuleName = "PMC V2", Read = (int)ModulePrivilegesEnum.All)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.PmcV2, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetPmcV2ByIdAsync(int orgId, int pmcId)
        {
            // Read privilege gates this lookup, and the Bll receives orgId alongside pmcId.
            PmcV2Bll pmcV2Bll = new PmcV2Bll(_connectionString, CurrentUserDetails);
            return await pmcV2Bll.GetPmcV2ByIdAsync(orgId, pmcId);
        }

        /// <summary>
        /// Get PMC V2 reports with filtering
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="filter"></param>
        /// <returns></returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/PmcV2/All")]
        [MimetoAuthorise(ModuleName = "PMC V2", Read = (int)ModulePrivilegesEnum.All)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.PmcV2, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetPmcV2ListAsync(int orgId, [FromBody] PmcV2FilterParamDto filter)
        {
            // This action and ExportPmcV2Async take the same PmcV2FilterParamDto type, so a field
            // added to it reaches both Bll calls.
            PmcV2Bll pmcV2Bll = new PmcV2Bll(_connectionString, CurrentUserDetails);
            return await pmcV2Bll.GetPmcV2ListAsync(orgId, filter);
        }

        /// <summary>
        /// Delete PMC V2 report by ID
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="pmcId"></param>
        /// <returns></returns>
        [HttpDelete]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/PmcV2/{pmcId}")]
        [MimetoAuthorise(ModuleName = "PMC V2", Update = (int)ModulePrivilegesEnum.All)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.PmcV2, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> DeletePmcV2ByIdAsync(int orgId, int pmcId)
        {
            // Deletion is gated by the Update privilege rather than Create or Read, so changing
            // who may delete means changing that attribute value.
            PmcV2Bll pmcV2Bll = new PmcV2Bll(_connectionString, CurrentUserDetails);
            return await pmcV2Bll.DeletePmcV2ByIdAsync(orgId, pmcId);
        }

        /// <summary>
        /// Export PMC V2 reports
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="filter"></param>
        /// <returns></returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/PmcV2/Export")]
        [MimetoAuthorise(ModuleName = "PMC V2", Read = (int)ModulePrivilegesEnum.All)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.PmcV2, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> ExportPmcV2Async(int orgId, [FromBody] PmcV2FilterParamDto filter)
        {
            PmcV2Bll pmcV2Bll = new PmcV2Bll(_connectionString, CurrentUserDetails);
            // Same route shape, verb, filter type and Read privilege as the list action; only the
            // Bll method called differs.
            return await pmcV2Bll.ExportPmcV2Async(orgId, filter);
        }
    }
}

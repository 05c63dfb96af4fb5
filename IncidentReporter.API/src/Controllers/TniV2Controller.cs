/*
 * Handles create, update, read, list and delete requests for TNI V2 records within an
 * organisation, handing each to a new TniV2Bll. Every action requires token validation, a "TNI V2"
 * module permission at MimetoPermission.User level, and organisation access checked against the
 * orgId route value. It then forwards its route and body values unchanged. Unlike the PMC V2 and
 * Quality Management V2 controllers, it has no export action.
 */
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models.DTOs.TniV2;
using System.Threading.Tasks;
using System.Web.Http;

namespace IncidentReporter.API.Controllers
{
    public class TniV2Controller : BaseController
    {
        /// <summary>
        /// Set only in the constructor and passed to each TniV2Bll, so every action on one instance
        /// uses the same connection.
        /// </summary>
        private readonly string _connectionString;

        public TniV2Controller()
        {
            _connectionString = AppConfig.Conn("CONNECTION_STRING");
        }

        /// <summary>
        /// Create TNI V2 report
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/TniV2")]
        [MimetoAuthorise(ModuleName = "TNI V2", Create = (int)MimetoPermission.User)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.TniV2, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> CreateTniV2Async(int orgId, [FromBody] CreateTniV2RequestDto request)
        {
            // The acting user comes from CurrentUserDetails inherited from BaseController. The
            // request body is forwarded as bound, including null when no body was sent.
            TniV2Bll tniV2Bll = new TniV2Bll(_connectionString, CurrentUserDetails);
            return await tniV2Bll.CreateTniV2Async(orgId, request);
        }

        /// <summary>
        /// Update TNI V2 report
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="tniId"></param>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/TniV2/{tniId}")]
        [MimetoAuthorise(ModuleName = "TNI V2", Create = (int)MimetoPermission.User)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.TniV2, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> UpdateTniV2ByIdAsync(int orgId, int tniId, [FromBody] UpdateTniV2RequestDto request)
        {
            // Update shares the Create permission with create. tniId from the route identifies the
            // record, and orgId is the value the organisation access check reads.
            TniV2Bll tniV2Bll = new TniV2Bll(_connectionString, CurrentUserDetails);
            return await tniV2Bll.UpdateTniV2ByIdAsync(orgId, tniId, request);
        }

        /// <summary>
        /// Get TNI V2 report by ID
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="tniId"></param>
        /// <returns></returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/TniV2/{tniId}")]
        [MimetoAuthorise(ModuleName = "TNI V2", Read = (int)MimetoPermission.User)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.TniV2, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetTniV2ByIdAsync(int orgId, int tniId)
        {
            // Read permission is enough here; both orgId and tniId go to the Bll.
            TniV2Bll tniV2Bll = new TniV2Bll(_connectionString, CurrentUserDetails);
            return await tniV2Bll.GetTniV2ByIdAsync(orgId, tniId);
        }

        /// <summary>
        /// Get TNI V2 reports with filtering
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="filter"></param>
        /// <returns></returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/TniV2/All")]
        [MimetoAuthorise(ModuleName = "TNI V2", Read = (int)MimetoPermission.User)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.TniV2, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetTniV2ListAsync(int orgId, [FromBody] TniV2FilterParamDto filter)
        {
            // The filter arrives in the POST body. The literal All segment sits beside the {tniId}
            // routes, but no POST action is bound to {tniId}, so they do not compete.
            TniV2Bll tniV2Bll = new TniV2Bll(_connectionString, CurrentUserDetails);
            return await tniV2Bll.GetTniV2ListAsync(orgId, filter);
        }

        /// <summary>
        /// Delete TNI V2 report by ID
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="tniId"></param>
        /// <returns></returns>
        [HttpDelete]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/TniV2/{tniId}")]
        [MimetoAuthorise(ModuleName = "TNI V2", Update = (int)MimetoPermission.User)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.TniV2, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> DeleteTniV2ByIdAsync(int orgId, int tniId)
        {
            // Deletion is gated by the Update permission, so any change to who may delete has to
            // go through that attribute value.
            TniV2Bll tniV2Bll = new TniV2Bll(_connectionString, CurrentUserDetails);
            // BaseResponse is returned without wrapping or error handling, so exceptions from the
            // Bll propagate to the pipeline.
            return await tniV2Bll.DeleteTniV2ByIdAsync(orgId, tniId);
        }

    }
}

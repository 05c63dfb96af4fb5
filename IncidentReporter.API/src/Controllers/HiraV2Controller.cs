/*
 * Exposes HTTP endpoints for HIRA V2 records within one organisation: create, update, read one,
 * list, export and delete. Every action builds a fresh HiraV2Bll from the configured connection
 * string and CurrentUserDetails. It then forwards the route values and body unchanged and returns
 * the BaseResponse the BLL produces. Actions share no state beyond the connection string read at
 * construction. Each carries token validation, a module permission attribute and an organisation
 * access check keyed on the orgId route value.
 */
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models.DTOs.HiraV2;
using System;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;

namespace IncidentReporter.API.Controllers
{
    public class HiraV2Controller : BaseController
    {
        /// <summary>
        /// Read once per controller instance and handed to every HiraV2Bll the actions create.
        /// </summary>
        private readonly string _connectionString;
        public HiraV2Controller()
        {
            // Looked up under the key CONNECTION_STRING; nothing here checks the value, so
            // whatever AppConfig.Conn returns reaches the BLL.
            _connectionString = AppConfig.Conn("CONNECTION_STRING");
        }

        /// <summary>
        /// UserOrganisationAccess reads orgId from the route, so the organisation checked for
        /// access is the same orgId passed to the BLL.
        /// </summary>
        [HttpPost, Authorise(AuthType.TOKEN_VALIDATION), Route("Organisations/{orgId}/HiraV2"),
            MimetoAuthorise(ModuleName = "HIRA V2", Create = 2),
            UserOrganisationAccess(ModuleName = ModuleNameEnum.HIRA, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> CreateHiraV2Async(int orgId, [FromBody] CreateHiraV2RequestDto request)
        {
            // The controller does no validation of its own; a null or partial body is passed
            // straight to the BLL along with the caller's details.
            var hiraV2Bll = new HiraV2Bll(_connectionString, CurrentUserDetails);
            return await hiraV2Bll.CreateHiraV2Async(orgId, request);
        }

        /// <summary>
        /// hiraId comes from the route rather than the body and is passed to the BLL beside the
        /// request DTO.
        /// </summary>
        [HttpPut, Authorise(AuthType.TOKEN_VALIDATION), Route("Organisations/{orgId}/HiraV2/{hiraId}"),
            MimetoAuthorise(ModuleName = "HIRA V2", Update = 2),
            UserOrganisationAccess(ModuleName = ModuleNameEnum.HIRA, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> UpdateHiraV2ByIdAsync(int orgId, int hiraId, [FromBody] UpdateHiraV2RequestDto request)
        {
            var hiraV2Bll = new HiraV2Bll(_connectionString, CurrentUserDetails);
            return await hiraV2Bll.UpdateHiraV2ByIdAsync(orgId, hiraId, request);
        }

        [HttpGet, Authorise(AuthType.TOKEN_VALIDATION), Route("Organisations/{orgId}/HiraV2/{hiraId}"),
            MimetoAuthorise(ModuleName = "HIRA V2", Read = 2),
            UserOrganisationAccess(ModuleName = ModuleNameEnum.HIRA, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetHiraV2ByIdAsync(int orgId, int hiraId)
        {
            var hiraV2Bll = new HiraV2Bll(_connectionString, CurrentUserDetails);
            return await hiraV2Bll.GetHiraV2ByIdAsync(orgId, hiraId);
        }

        /// <summary>
        /// Listing is a POST to the literal All segment because the HiraV2FilterParamDto filter
        /// travels in the body; the GET route with {hiraId} differs by verb.
        /// </summary>
        [HttpPost, Authorise(AuthType.TOKEN_VALIDATION), Route("Organisations/{orgId}/HiraV2/All"),
           MimetoAuthorise(ModuleName = "HIRA V2", Read = 2),
           UserOrganisationAccess(ModuleName = ModuleNameEnum.HIRA, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetHiraV2Async(int orgId, [FromBody] HiraV2FilterParamDto filter)
        {
            var hiraV2Bll = new HiraV2Bll(_connectionString, CurrentUserDetails);
            return await hiraV2Bll.GetHiraV2ListAsync(orgId, filter);
        }

        /// <summary>
        /// Takes the same filter type as the list action but calls a separate BLL method, and the
        /// export result comes back inside BaseResponse like every other action.
        /// </summary>
        [HttpPost, Authorise(AuthType.TOKEN_VALIDATION), Route("Organisations/{orgId}/HiraV2/Export"),
           MimetoAuthorise(ModuleName = "HIRA V2", Read = 2),
           UserOrganisationAccess(ModuleName = ModuleNameEnum.HIRA, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> ExportHiraV2Async(int orgId, [FromBody] HiraV2FilterParamDto filter)
        {
            var hiraV2Bll = new HiraV2Bll(_connectionString, CurrentUserDetails);
            return await hiraV2Bll.ExportHiraV2Async(orgId, filter);
        }

        /// <summary>
        /// Delete is authorised with the same Update = 2 setting used by the PUT action.
        /// </summary>
        [HttpDelete, Authorise(AuthType.TOKEN_VALIDATION), Route("Organisations/{orgId}/HiraV2/{hiraId}"),
            MimetoAuthorise(ModuleName = "HIRA V2", Update = 2),
            UserOrganisationAccess(ModuleName = ModuleNameEnum.HIRA, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> DeleteHiraV2ByIdAsync(int orgId, int hiraId)
        {
            var hiraV2Bll = new HiraV2Bll(_connectionString, CurrentUserDetails);
            return await hiraV2Bll.DeleteHiraV2ByIdAsync(orgId, hiraId);
        }
    }
}

/*
 * Exposes HTTP endpoints that create, update, read, list and delete R6 records for the
 * organisation given in the route. Each action builds a new R6Bll from the stored connection
 * string and the caller's CurrentUserDetails, awaits one BLL call, and returns its BaseResponse
 * unchanged. Access is checked by attributes before the action runs: token validation, a module
 * permission level for "r6", and a check that the user can access the orgId route value.
 */
using System.Threading.Tasks;
using System.Web.Http;
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models.DTOs.R6;

namespace IncidentReporter.API.Controllers
{
    public class R6Controller : BaseController
    {
        /// <summary>
        /// Set once per controller instance and passed to every R6Bll the actions create.
        /// </summary>
        private readonly string _connectionString;

        public R6Controller()
        {
            // Read from AppConfig under the "CONNECTION_STRING" key and used by all actions.
            _connectionString = AppConfig.Conn("CONNECTION_STRING");
        }

        /// <summary>
        /// Create R6
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/r6")]
        [MimetoAuthorise(ModuleName = "r6", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.R6, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> CreateR6Async(int orgId,[FromBody]CreateR6RequestDto request) {
            // A new R6Bll is built for each request so the BLL receives the current user's details
            // with the connection string.
            var r6Bll = new R6Bll(_connectionString, CurrentUserDetails);
            var response = await r6Bll.CreateR6Async(orgId, request);
            return response;
        }
        
        /// <summary>
        /// Update R6
        /// </summary>
        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/r6/{r6Id}")]
        [MimetoAuthorise(ModuleName = "r6", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.R6, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> UpdateR6Async(int orgId, int r6Id,[FromBody]UpdateR6RequestDto request) {
            var r6Bll = new R6Bll(_connectionString, CurrentUserDetails);
            // Both orgId and r6Id come from the route; the body carries only the fields to update.
            var response = await r6Bll.UpdateR6Async(orgId,r6Id,request);
            return response;
        }
        
        /// <summary>
        /// Get R6 Details
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/r6/{r6Id}")]
        [MimetoAuthorise(ModuleName = "r6", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.R6, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetR6DetailsById(int orgId, int r6Id) {
            var r6Bll = new R6Bll(_connectionString, CurrentUserDetails);
            // The result comes back from the BLL unchanged.
            var response = await r6Bll.GetR6DetailsByIdAsync(orgId,r6Id);
            return response;
        }
        
        /// <summary>
        /// Get All R6
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/r6/All")]
        [MimetoAuthorise(ModuleName = "r6", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.R6, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetAllR6(int orgId, [FromBody] R6FilterParamDto filter){
            // Listing uses POST so the filter can travel in the request body, and "All" is a
            // literal route segment.
            var r6Bll = new R6Bll(_connectionString, CurrentUserDetails);
            var response = await r6Bll.GetAllR6(orgId,filter);
            return response;
        }
        
        /// <summary>
        /// Delete R6
        /// </summary>
        [HttpDelete]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/r6/{r6Id}")]
        [MimetoAuthorise(ModuleName = "r6", Update = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.R6, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> DeleteR6Async(int orgId, int r6Id) {
            var r6Bll = new R6Bll(_connectionString, CurrentUserDetails);
            // The permission attribute on this action requires Update level 2, not a separate
            // delete setting.
            var response = await r6Bll.DeleteR6Async(orgId,r6Id);
            return response;
        }
    }
}

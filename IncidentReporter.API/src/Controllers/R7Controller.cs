/*
 * Routes create, update, fetch, list and delete requests for R7 records belonging to an
 * organisation through to R7Bll. Each action creates its own R7Bll from the connection string and
 * CurrentUserDetails, calls a single matching BLL method and returns the resulting BaseResponse as
 * is. Attributes on each action set the checks: token validation, an R7 module permission level,
 * and organisation access keyed on the orgId route value.
 */
using System.Threading.Tasks;
using System.Web.Http;
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models.DTOs.R7;

namespace IncidentReporter.API.Controllers
{
    public class R7Controller : BaseController
    {
        /// <summary>
        /// Set once per controller instance from the "CONNECTION_STRING" setting and shared by
        /// every R7Bll built here.
        /// </summary>
        readonly string _connectionString;
        public R7Controller()
        {
            _connectionString = AppConfig.Conn("CONNECTION_STRING");
        }

        /// <summary>
        /// Organisation access is configured to read "orgId" from the route, so that name must
        /// match both the route segment and the action parameter.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/R7")]
        [MimetoAuthorise(ModuleName = "R7", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.R7, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> CreateR7Async(int orgId, [FromBody] CreateR7RequestDto request)
        {
            var bll = new R7Bll(_connectionString, CurrentUserDetails);
            var response = await bll.CreateR7Async(orgId, request);
            return response;
        }

        /// <summary>
        /// Update is gated by the same Create = 2 level as creation, not a separate update level.
        /// </summary>
        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/R7/{r7Id}")]
        [MimetoAuthorise(ModuleName = "R7", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.R7, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> UpdateR7Async(int orgId, int r7Id, [FromBody] UpdateR7RequestDto request)
        {
            var bll = new R7Bll(_connectionString, CurrentUserDetails);
            var response = await bll.UpdateR7Async(orgId, r7Id, request);
            return response;
        }

        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/R7/{r7Id}")]
        [MimetoAuthorise(ModuleName = "R7", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.R7, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetR7DetailsById(int orgId, int r7Id)
        {
            var bll = new R7Bll(_connectionString, CurrentUserDetails);
            return await bll.GetR7DetailsByIdAsync(orgId, r7Id);
        }

        /// <summary>
        /// POST carries the R7FilterParamDto in the body, and the literal "All" segment is routed
        /// only for POST, so it is kept apart from the actions that take an r7Id in that position.
        /// </summary>
        [HttpPost]
        [Route("Organisations/{orgId}/R7/All")]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
       [UserOrganisationAccess(ModuleName = ModuleNameEnum.R7, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [MimetoAuthorise(ModuleName = "R7", Read = 2)]
        public async Task<BaseResponse> GetAllR7(int orgId, [FromBody] R7FilterParamDto filter)
        {
            var bll = new R7Bll(_connectionString, CurrentUserDetails);
            return await bll.GetAllR7(orgId, filter);
        }


        /// <summary>
        /// Removal requires Update = 2 on the R7 module.
        /// </summary>
        [HttpDelete]
        [Route("Organisations/{orgId}/R7/{r7Id}")]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "R7", Update = 2)]
       [UserOrganisationAccess(ModuleName = ModuleNameEnum.R7, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> DeleteR7Async(int orgId, int r7Id)
        {
            var bll = new R7Bll(_connectionString, CurrentUserDetails);
            // The BLL's response is passed back unexamined, so it alone reports success or
            // failure.
            var response = await bll.DeleteR7Async(orgId, r7Id);
            return response;
        }
    }
}

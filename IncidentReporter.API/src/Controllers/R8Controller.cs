/*
 * Gives HTTP access to creating, updating, reading, listing and deleting R8 records scoped to an
 * organisation, with R8Bll doing the work. Each action constructs a new R8Bll from the connection
 * string and CurrentUserDetails, awaits one BLL call and returns the BaseResponse it yields
 * without change. Attributes on every action declare the checks: token validation, an R8 module
 * permission level, and organisation access tied to the orgId route value.
 */
using System.Threading.Tasks;
using System.Web.Http;
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models.DTOs.R8;

namespace IncidentReporter.API.Controllers
{
    public class R8Controller : BaseController
    {
        /// <summary>
        /// Loaded from the "CONNECTION_STRING" setting in the constructor and handed to each R8Bll
        /// this controller creates.
        /// </summary>
        readonly string _connectionString;
        public R8Controller()
        {
            _connectionString = AppConfig.Conn("CONNECTION_STRING");
        }

        /// <summary>
        /// The access attribute looks up "orgId" in the route by name, so renaming the segment or
        /// parameter means updating that string too.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/R8")]
        [MimetoAuthorise(ModuleName = "R8", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.R8, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> CreateR8Async(int orgId, [FromBody] CreateR8RequestDto request)
        {
            var bll = new R8Bll(_connectionString, CurrentUserDetails);
            var response = await bll.CreateR8Async(orgId, request);
            return response;
        }

        /// <summary>
        /// Editing is checked against Create = 2, the same level as creation, not a separate update
        /// level.
        /// </summary>
        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/R8/{r8Id}")]
        [MimetoAuthorise(ModuleName = "R8", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.R8, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> UpdateR8Async(int orgId, int r8Id, [FromBody] UpdateR8RequestDto request)
        {
            var bll = new R8Bll(_connectionString, CurrentUserDetails);
            var response = await bll.UpdateR8Async(orgId, r8Id, request);
            return response;
        }

        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/R8/{r8Id}")]
        [MimetoAuthorise(ModuleName = "R8", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.R8, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetR8DetailsById(int orgId, int r8Id)
        {
            var bll = new R8Bll(_connectionString, CurrentUserDetails);
            return await bll.GetR8DetailsByIdAsync(orgId, r8Id);
        }

        /// <summary>
        /// The list call is a POST so R8FilterParamDto can sit in the body, and the literal "All"
        /// segment is routed only for POST, apart from the actions that take an r8Id there.
        /// </summary>
        [HttpPost]
        [Route("Organisations/{orgId}/R8/All")]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "R8", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.R8, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetAllR8(int orgId, [FromBody] R8FilterParamDto filter)
        {
            var bll = new R8Bll(_connectionString, CurrentUserDetails);
            return await bll.GetAllR8(orgId, filter);
        }


        /// <summary>
        /// Deleting requires Update = 2 on the R8 module.
        /// </summary>
        [HttpDelete]
        [Route("Organisations/{orgId}/R8/{r8Id}")]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "R8", Update = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.R8, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> DeleteR8Async(int orgId, int r8Id)
        {
            var bll = new R8Bll(_connectionString, CurrentUserDetails);
            // Nothing is checked here, so success or failure is reported only through what the BLL
            // returns.
            var response = await bll.DeleteR8Async(orgId, r8Id);
            return response;
        }
    }
}

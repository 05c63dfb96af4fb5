/*
 * Publishes HTTP endpoints to create, update, read, list and delete R9 records for an
 * organisation, passing each request to R9Bll. Every action makes its own R9Bll from the
 * connection string and CurrentUserDetails, awaits a single BLL method and returns the
 * BaseResponse unaltered. The checks are declared per action through attributes: token validation,
 * an R9 module permission level, and an organisation-access check on the orgId route value.
 */
using System.Threading.Tasks;
using System.Web.Http;
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models.DTOs.R9;

namespace IncidentReporter.API.Controllers
{
    public class R9Controller : BaseController
    {
        /// <summary>
        /// Taken from the "CONNECTION_STRING" setting when the controller is constructed and reused
        /// for every R9Bll made here.
        /// </summary>
        readonly string _connectionString;
        public R9Controller()
        {
            _connectionString = AppConfig.Conn("CONNECTION_STRING");
        }

        /// <summary>
        /// The organisation-access attribute reads the route value named "orgId", so that string,
        /// the route segment and the parameter must keep the same name.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/R9")]
        [MimetoAuthorise(ModuleName = "R9", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.R9, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> CreateR9Async(int orgId, [FromBody] CreateR9RequestDto request)
        {
            var bll = new R9Bll(_connectionString, CurrentUserDetails);
            var response = await bll.CreateR9Async(orgId, request);
            return response;
        }

        /// <summary>
        /// Updates use the Create = 2 level, the same as creation, not a separate update level.
        /// </summary>
        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/R9/{r9Id}")]
        [MimetoAuthorise(ModuleName = "R9", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.R9, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> UpdateR9Async(int orgId, int r9Id, [FromBody] UpdateR9RequestDto request)
        {
            var bll = new R9Bll(_connectionString, CurrentUserDetails);
            var response = await bll.UpdateR9Async(orgId, r9Id, request);
            return response;
        }

        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/R9/{r9Id}")]
        [MimetoAuthorise(ModuleName = "R9", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.R9, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetR9DetailsById(int orgId, int r9Id)
        {
            var bll = new R9Bll(_connectionString, CurrentUserDetails);
            return await bll.GetR9DetailsByIdAsync(orgId, r9Id);
        }

        /// <summary>
        /// Using POST lets R9FilterParamDto travel in the body, and the literal "All" segment is
        /// routed only for POST, so it stays apart from the actions taking an r9Id there.
        /// </summary>
        [HttpPost]
        [Route("Organisations/{orgId}/R9/All")]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "R9", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.R9, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetAllR9(int orgId, [FromBody] R9FilterParamDto filter)
        {
            var bll = new R9Bll(_connectionString, CurrentUserDetails);
            return await bll.GetAllR9(orgId, filter);
        }


        /// <summary>
        /// Deletion requires Update = 2 on the R9 module.
        /// </summary>
        [HttpDelete]
        [Route("Organisations/{orgId}/R9/{r9Id}")]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "R9", Update = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.R9, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> DeleteR9Async(int orgId, int r9Id)
        {
            var bll = new R9Bll(_connectionString, CurrentUserDetails);
            // The response comes straight from the BLL, which alone decides how success or failure
            // is reported.
            var response = await bll.DeleteR9Async(orgId, r9Id);
            return response;
        }
    }
}

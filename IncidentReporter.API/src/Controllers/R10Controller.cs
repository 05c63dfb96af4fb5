/*
 * Serves HTTP endpoints that create, update, read, list and delete R10 records under one
 * organisation, each handing straight off to R10Bll. Every action builds a fresh R10Bll from the
 * stored connection string and the caller's CurrentUserDetails, awaits one BLL method, and returns
 * its BaseResponse unchanged. Access rules are declared per action through attributes: token
 * validation, an R10 module permission level, and an organisation-access check bound to the orgId
 * route value.
 */
using System.Threading.Tasks;
using System.Web.Http;
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models.DTOs.R10;

namespace IncidentReporter.API.Controllers
{
    public class R10Controller : BaseController
    {
        /// <summary>
        /// Read from the "CONNECTION_STRING" setting when the controller is built, then passed to
        /// every R10Bll it creates.
        /// </summary>
        readonly string _connectionString;
        public R10Controller()
        {
            _connectionString = AppConfig.Conn("CONNECTION_STRING");
        }

        /// <summary>
        /// The organisation-access attribute is told to read "orgId" from the route, so the route
        /// segment and the parameter name must stay in step with that string.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/R10")]
        [MimetoAuthorise(ModuleName = "R10", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.R10, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> CreateR10Async(int orgId, [FromBody] CreateR10RequestDto request)
        {
            var bll = new R10Bll(_connectionString, CurrentUserDetails);
            var response = await bll.CreateR10Async(orgId, request);
            return response;
        }

        /// <summary>
        /// Update is checked against the same Create = 2 level as creation, not a separate update
        /// level.
        /// </summary>
        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/R10/{r10Id}")]
        [MimetoAuthorise(ModuleName = "R10", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.R10, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> UpdateR10Async(int orgId, int r10Id, [FromBody] UpdateR10RequestDto request)
        {
            var bll = new R10Bll(_connectionString, CurrentUserDetails);
            var response = await bll.UpdateR10Async(orgId, r10Id, request);
            return response;
        }

        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/R10/{r10Id}")]
        [MimetoAuthorise(ModuleName = "R10", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.R10, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetR10DetailsById(int orgId, int r10Id)
        {
            var bll = new R10Bll(_connectionString, CurrentUserDetails);
            return await bll.GetR10DetailsByIdAsync(orgId, r10Id);
        }

        /// <summary>
        /// Listing uses POST so the R10FilterParamDto travels in the body, and the literal "All"
        /// segment is only routed for POST, apart from the verbs that take an r10Id there.
        /// </summary>
        [HttpPost]
        [Route("Organisations/{orgId}/R10/All")]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "R10", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.R10, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetAllR10(int orgId, [FromBody] R10FilterParamDto filter)
        {
            var bll = new R10Bll(_connectionString, CurrentUserDetails);
            return await bll.GetAllR10(orgId, filter);
        }


        /// <summary>
        /// Deletion requires Update = 2 on the R10 module.
        /// </summary>
        [HttpDelete]
        [Route("Organisations/{orgId}/R10/{r10Id}")]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "R10", Update = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.R10, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> DeleteR10Async(int orgId, int r10Id)
        {
            var bll = new R10Bll(_connectionString, CurrentUserDetails);
            // No checks are added here, so any failure is reported only through the BLL's
            // response.
            var response = await bll.DeleteR10Async(orgId, r10Id);
            return response;
        }
    }
}

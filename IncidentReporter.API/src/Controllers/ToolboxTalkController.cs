/*
 * Serves HTTP endpoints that create, edit, read, list, delete and export Toolbox Talk records
 * belonging to one organisation. Every action repeats the same three attributes: token validation,
 * a UserOrganisationAccess check on the orgId route value and a MimetoAuthorise flag for the
 * "Toolbox Talk" module. Each action then builds a new ToolboxTalkBll from the connection string
 * and the current user's details and passes its BaseResponse straight back. Apart from the
 * connection string set in the constructor, nothing is kept between requests.
 */
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models.DTOs.ToolboxTalk;
using System;
using System.Threading.Tasks;
using System.Web.Http;


namespace IncidentReporter.API.Controllers
{
    public class ToolboxTalkController : BaseController
    {
        /// <summary>
        /// Set once in the constructor and passed to every ToolboxTalkBll the actions build.
        /// </summary>
        private readonly string _connectionString;
        public ToolboxTalkController()
        {
            // Uses the same "CONNECTION_STRING" key as the other controllers here.
            _connectionString = AppConfig.Conn("CONNECTION_STRING");
        }

        [HttpPost()]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.ToolboxTalk, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [MimetoAuthorise(ModuleName = "Toolbox Talk", Create = 2)]
        [Route("Organisations/{orgId}/ToolboxTalk")]
        public async Task<BaseResponse> CreateToolboxTalkAsync(int orgId, [FromBody] CreateToolboxTalkRequestDto request)
        {
            // The BLL gets CurrentUserDetails from BaseController, so whatever it records or
            // checks is tied to the calling user.
            var bll = new ToolboxTalkBll(_connectionString, CurrentUserDetails);
            return await bll.CreateToolboxTalkAsync(orgId, request);
        }

        /// <summary>
        /// The edit route is checked against the Create flag, not a separate edit flag, so it
        /// shares its permission with creation.
        /// </summary>
        [HttpPut()]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.ToolboxTalk, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [MimetoAuthorise(ModuleName = "Toolbox Talk", Create = 2)]
        [Route("Organisations/{orgId}/ToolboxTalk/{toolboxTalkId}")]
        public async Task<BaseResponse> UpdateToolboxTalkAsync(int orgId, int toolboxTalkId, [FromBody] UpdateToolboxTalkRequestDto request)
        {
            var bll = new ToolboxTalkBll(_connectionString, CurrentUserDetails);
            return await bll.UpdateToolboxTalkAsync(orgId, toolboxTalkId, request);
        }

        /// <summary>
        /// The route value named "orgId" is what UserOrganisationAccess reads, so renaming it in
        /// this template would require changing RequestPropertyName as well.
        /// </summary>
        [HttpGet()]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.ToolboxTalk, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [MimetoAuthorise(ModuleName = "Toolbox Talk", Read = 2)]
        [Route("Organisations/{orgId}/ToolboxTalk/{toolboxTalkId}")]
        public async Task<BaseResponse> GetToolboxTalkDetailsById(int orgId, int toolboxTalkId)
        {
            var bll = new ToolboxTalkBll(_connectionString, CurrentUserDetails);
            return await bll.GetToolboxTalkDetailsByIdAsync(orgId, toolboxTalkId);
        }

        /// <summary>
        /// The filter arrives as a JSON body, hence a POST on the literal segment All; it stays
        /// distinct from the {toolboxTalkId} routes because those use GET, PUT and DELETE.
        /// </summary>
        [HttpPost()]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.ToolboxTalk, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [MimetoAuthorise(ModuleName = "Toolbox Talk", Read = 2)]
        [Route("Organisations/{orgId}/ToolboxTalk/All")]
        public async Task<BaseResponse> GetAllToolboxTalk(int orgId, [FromBody] ToolboxTalkFilterParamDto filter)
        {
            var bll = new ToolboxTalkBll(_connectionString, CurrentUserDetails);
            return await bll.GetAllToolboxTalk(orgId, filter);
        }

        /// <summary>
        /// Deletion is checked against the Update flag in MimetoAuthorise.
        /// </summary>
        [HttpDelete()]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.ToolboxTalk, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [MimetoAuthorise(ModuleName = "Toolbox Talk", Update = 2)]
        [Route("Organisations/{orgId}/ToolboxTalk/{toolboxTalkId}")]
        public async Task<BaseResponse> DeleteToolboxTalkAsync(int orgId, int toolboxTalkId)
        {
            var bll = new ToolboxTalkBll(_connectionString, CurrentUserDetails);
            return await bll.DeleteToolboxTalkAsync(orgId, toolboxTalkId);
        }

        /// <summary>
        /// Export reuses ToolboxTalkFilterParamDto from the All listing, so one filter shape serves
        /// both endpoints.
        /// </summary>
        [HttpPost()]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.ToolboxTalk, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [MimetoAuthorise(ModuleName = "Toolbox Talk", Read = 2)]
        [Route("Organisations/{orgId}/ToolboxTalk/Export")]
        public async Task<BaseResponse> ExportToolboxTalksAsync(int orgId, [FromBody] ToolboxTalkFilterParamDto filter)
        {
            var bll = new ToolboxTalkBll(_connectionString, CurrentUserDetails);
            return await bll.ExportToolboxTalksAsync(orgId, filter);
        }
    }
}

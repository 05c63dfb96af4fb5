/*
 * Exposes HTTP endpoints for LOTO execution records within one organisation: create, update, fetch
 * by id, list by filter, export a filtered list, export one record, and delete. Each action is
 * guarded by token validation, a privilege check on the LotoExecution module, and an organisation
 * access check on the orgId route value. It then creates a LotoExecutionBll with the configured
 * connection string and the current user's details, awaits one call, and returns that BaseResponse
 * as is. The only state an instance holds is the connection string set in its constructor.
 */
using System;
using System.Web.Http;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using System.Net.Http;
using System.Threading.Tasks;
using OfficeOpenXml;
using MySql.Data.MySqlClient;
using IncidentReporter.DAL.Models.DTOs.LotoExecution;
using IncidentReporter.API.BLL;
using AutoMapper;
using IncidentReporter.DAL.Models.DTOs;

namespace IncidentReporter.API.Controllers
{
    public class LotoExecutionController : BaseController
    {
        /// <summary>
        /// Shared by every action of this instance; each one passes it to its own new
        /// LotoExecutionBll.
        /// </summary>
        private readonly string _connectionString;
        public LotoExecutionController()
        {
            // Whatever AppConfig.Conn yields for CONNECTION_STRING is kept as is, with no check at
            // this point.
            _connectionString = AppConfig.Conn("CONNECTION_STRING");
        }

        /// <summary>
        /// Both attribute checks name the LotoExecution module, one through nameof and one through
        /// the enum value, so they refer to the same module.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = nameof(ModuleNameEnum.LotoExecution), Create = (int)ModulePrivilegesEnum.All)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.LotoExecution, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/LotoExecution")]
        public async Task<BaseResponse> CreateLotoExecutionAsync(int orgId, [FromBody] CreateLotoExecutionRequestDto request)
        {
            // The BLL is created per request with CurrentUserDetails from BaseController, so the
            // user context does not carry over between calls.
            var outcome = await new LotoExecutionBll(_connectionString, CurrentUserDetails).CreateLotoExecutionAsync(orgId, request);
            return outcome;
        }

        /// <summary>
        /// The PUT is gated on the Create privilege, like the POST above; Update is only checked by
        /// the DELETE at the end of the class.
        /// </summary>
        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = nameof(ModuleNameEnum.LotoExecution), Create = (int)ModulePrivilegesEnum.All)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.LotoExecution, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/LotoExecution/{lotoExecutionId}")]
        public async Task<BaseResponse> UpdateLotoExecutionAsync(int orgId, int lotoExecutionId, [FromBody] UpdateLotoExecutionRequestDto request)
        {
            var outcome = await new LotoExecutionBll(_connectionString, CurrentUserDetails).UpdateLotoExecutionAsync(orgId, lotoExecutionId, request);
            return outcome;
        }

        /// <summary>
        /// The organisation check reads orgId from the route, so a caller asking for an execution
        /// id under an organisation they cannot access is stopped by the attribute.
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = nameof(ModuleNameEnum.LotoExecution), Read = (int)ModulePrivilegesEnum.All)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.LotoExecution, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/LotoExecution/{lotoExecutionId}")]
        public async Task<BaseResponse> GetLotoExecutionDetailsById(int orgId, int lotoExecutionId)
        {
            var outcome = await new LotoExecutionBll(_connectionString, CurrentUserDetails).GetLotoExecutionDetailsByIdAsync(orgId, lotoExecutionId);
            return outcome;
        }

        /// <summary>
        /// sectionId is not part of the route template, so it comes from the query string; leaving
        /// it out passes null through to ExportLotoExecutionPDFAsync.
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = nameof(ModuleNameEnum.LotoExecution), Read = (int)ModulePrivilegesEnum.All)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.LotoExecution, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/LotoExecution/{lotoExecutionId}/Export")]
        public async Task<BaseResponse> ExportLotoExecutionPDFAsync(int orgId, int lotoExecutionId, int? sectionId = null)
        {
            var outcome = await new LotoExecutionBll(_connectionString, CurrentUserDetails).ExportLotoExecutionPDFAsync(orgId, lotoExecutionId, sectionId);
            return outcome;
        }

        /// <summary>
        /// The read is a POST so that LotoExecutionFilterParamDto can be sent in the body; the
        /// literal All segment shares its position with {lotoExecutionId}, whose routes use other
        /// HTTP methods.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.LotoExecution, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [MimetoAuthorise(ModuleName = nameof(ModuleNameEnum.LotoExecution), Read = (int)ModulePrivilegesEnum.All)]
        [Route("Organisations/{orgId}/LotoExecution/All")]
        public async Task<BaseResponse> GetAllLotoExecution(int orgId, [FromBody] LotoExecutionFilterParamDto filter)
        {
            var outcome = await new LotoExecutionBll(_connectionString, CurrentUserDetails).GetAllLotoExecution(orgId, filter);
            return outcome;
        }

        /// <summary>
        /// Uses the same filter type as the list endpoint, so a filter built for listing can be
        /// reused unchanged to export the same set.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.LotoExecution, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [MimetoAuthorise(ModuleName = nameof(ModuleNameEnum.LotoExecution), Read = (int)ModulePrivilegesEnum.All)]
        [Route("Organisations/{orgId}/LotoExecution/Export")]
        public async Task<BaseResponse> ExportLotoExecutionAsync(int orgId, [FromBody] LotoExecutionFilterParamDto filter)
        {
            var outcome = await new LotoExecutionBll(_connectionString, CurrentUserDetails).ExportLotoExecutionAsync(orgId, filter);
            return outcome;
        }

        /// <summary>
        /// Removal needs the module's Update privilege rather than a separate delete level.
        /// </summary>
        [HttpDelete]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.LotoExecution, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [MimetoAuthorise(ModuleName = nameof(ModuleNameEnum.LotoExecution), Update = (int)ModulePrivilegesEnum.All)]
        [Route("Organisations/{orgId}/LotoExecution/{lotoExecutionId}")]
        public async Task<BaseResponse> DeleteLotoExecutionAsync(int orgId, int lotoExecutionId)
        {
            var outcome = await new LotoExecutionBll(_connectionString, CurrentUserDetails).DeleteLotoExecutionAsync(orgId, lotoExecutionId);
            return outcome;
        }
    }
}

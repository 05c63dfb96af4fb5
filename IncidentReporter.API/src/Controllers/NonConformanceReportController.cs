/*
 * Exposes HTTP endpoints for non-conformance reports within one organisation: create, update,
 * fetch by id, list by filter, delete, export a filtered list, and export one report. Each action
 * passes token validation, then a module privilege check, then an organisation access check on the
 * orgId route value. It then builds a NonConformanceReportBll from the configured connection
 * string and the current user's details and returns whatever BaseResponse that call gives back.
 * The privilege checks here compare against PermissionLevel.PUBLIC, not ModulePrivilegesEnum.All
 * as the LOTO controllers do.
 */
using System;
using System.Web.Http;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using System.Net.Http;
using System.Threading.Tasks;
using OfficeOpenXml;
using MySql.Data.MySqlClient;
using IncidentReporter.DAL.Models.DTOs.NonConformanceReport;
using IncidentReporter.API.BLL;
using AutoMapper;
using IncidentReporter.DAL.Models.DTOs;

namespace IncidentReporter.API.Controllers
{
    /// <summary>
    /// Same pattern as the LOTO controllers, but its MimetoAuthorise uses the literal module name
    /// "Non-Conformance Report" instead of nameof. That string must match the permission store's
    /// module name exactly.
    /// </summary>
    public class NonConformanceReportController : BaseController
    {
        /// <summary>
        /// Set once per instance and passed to each NonConformanceReportBll the actions create.
        /// </summary>
        private readonly string _connectionString;
        public NonConformanceReportController()
        {
            // The value from AppConfig.Conn for CONNECTION_STRING is stored unchecked and handed
            // on as is.
            _connectionString = AppConfig.Conn("CONNECTION_STRING");
        }

        /// <summary>
        /// The module is named twice: as a string for MimetoAuthorise and as
        /// ModuleNameEnum.NonConformanceReport for UserOrganisationAccess. Renaming the module
        /// means updating both on every action.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/NonConformanceReport")]
        [MimetoAuthorise(ModuleName = "Non-Conformance Report", Create = (int)PermissionLevel.PUBLIC)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.NonConformanceReport, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> CreateNonConformanceReportAsync(int orgId, [FromBody] CreateNonConformanceReportRequestDto request)
        {
            // A new BLL per request carries this caller's CurrentUserDetails, so no user context
            // is shared across requests.
            var outcome = await new NonConformanceReportBll(_connectionString, CurrentUserDetails).CreateNonConformanceReportAsync(orgId, request);
            return outcome;
        }

        /// <summary>
        /// The PUT is checked against the Create privilege at PUBLIC level, the same as the POST;
        /// only the DELETE checks Update.
        /// </summary>
        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/NonConformanceReport/{nonConformanceReportId}")]
        [MimetoAuthorise(ModuleName = "Non-Conformance Report", Create = (int)PermissionLevel.PUBLIC)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.NonConformanceReport, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> UpdateNonConformanceReportAsync(int orgId, int nonConformanceReportId, [FromBody] UpdateNonConformanceReportRequestDto request)
        {
            // nonConformanceReportId comes from the route and orgId is the value already checked
            // by UserOrganisationAccess; both are passed through unchanged.
            var outcome = await new NonConformanceReportBll(_connectionString, CurrentUserDetails).UpdateNonConformanceReportAsync(orgId, nonConformanceReportId, request);
            return outcome;
        }

        /// <summary>
        /// Read access at PUBLIC level is all this route requires, in addition to the organisation
        /// check on orgId.
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/NonConformanceReport/{nonConformanceReportId}")]
        [MimetoAuthorise(ModuleName = "Non-Conformance Report", Read = (int)PermissionLevel.PUBLIC)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.NonConformanceReport, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetNonConformanceReportDetailsById(int orgId, int nonConformanceReportId)
        {
            var outcome = await new NonConformanceReportBll(_connectionString, CurrentUserDetails).GetNonConformanceReportDetailsByIdAsync(orgId, nonConformanceReportId);
            return outcome;
        }

        /// <summary>
        /// The listing is a POST so NonConformanceReportFilterParamDto can be sent in the body; All
        /// fills the slot that {nonConformanceReportId} holds on the GET, PUT and DELETE routes.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/NonConformanceReport/All")]
        [MimetoAuthorise(ModuleName = "Non-Conformance Report", Read = (int)PermissionLevel.PUBLIC)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.NonConformanceReport, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetAllNonConformanceReport(int orgId, [FromBody] NonConformanceReportFilterParamDto filter)
        {
            var outcome = await new NonConformanceReportBll(_connectionString, CurrentUserDetails).GetAllNonConformanceReport(orgId, filter);
            return outcome;
        }

        /// <summary>
        /// Deletion requires the Update privilege at PUBLIC level rather than a dedicated delete
        /// level.
        /// </summary>
        [HttpDelete]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/NonConformanceReport/{nonConformanceReportId}")]
        [MimetoAuthorise(ModuleName = "Non-Conformance Report", Update = (int)PermissionLevel.PUBLIC)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.NonConformanceReport, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> DeleteNonConformanceReportAsync(int orgId, int nonConformanceReportId)
        {
            var outcome = await new NonConformanceReportBll(_connectionString, CurrentUserDetails).DeleteNonConformanceReportAsync(orgId, nonConformanceReportId);
            return outcome;
        }

        /// <summary>
        /// Takes the same filter type as the list endpoint, so the same filter can select the
        /// reports to list and the reports to export.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/NonConformanceReport/Export")]
        [MimetoAuthorise(ModuleName = "Non-Conformance Report", Read = (int)PermissionLevel.PUBLIC)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.NonConformanceReport, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> ExportNonConformanceReportAsync(int orgId, [FromBody] NonConformanceReportFilterParamDto filter)
        {
            var outcome = await new NonConformanceReportBll(_connectionString, CurrentUserDetails).ExportNonConformanceReportAsync(orgId, filter);
            return outcome;
        }

        /// <summary>
        /// Unlike the LOTO single-record exports, this one takes no sectionId, so only the
        /// organisation and report id reach the BLL.
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/NonConformanceReport/{nonConformanceReportId}/Export")]
        [MimetoAuthorise(ModuleName = "Non-Conformance Report", Read = (int)PermissionLevel.PUBLIC)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.NonConformanceReport, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> ExportNonConformanceReportPDFAsync(int orgId, int nonConformanceReportId)
        {
            // The BaseResponse from the BLL is returned unchanged; the controller adds nothing to
            // the export result.
            var outcome = await new NonConformanceReportBll(_connectionString, CurrentUserDetails).ExportNonConformanceReportPDFAsync(orgId, nonConformanceReportId);
            return outcome;
        }
    }
}

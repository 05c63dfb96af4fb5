/*
 * Exposes the Audit V2 HTTP API one organisation at a time, since every route begins with
 * Organisations/{orgId}. Each action builds a fresh business-layer object and returns its
 * BaseResponse unchanged. Audit creation, listing, details, update, delete and export go to
 * AuditV2Bll, calendar and availability queries go to AuditCalendarBll, and the eligible-user
 * lookup goes to AuditAllocationBll. All three get the connection string read once in the
 * constructor, and all but AuditAllocationBll also get the caller's CurrentUserDetails from
 * BaseController. Authorisation is declared per action through the same three attributes; only the
 * permission flag set (Create, Read or Update) changes.
 */
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models.DTOs.AuditV2;
using System;
using System.Threading.Tasks;
using System.Web.Http;

namespace IncidentReporter.API.Controllers
{
    public class AuditV2Controller : BaseController
    {
        /// <summary>
        /// Read once per controller instance from the CONNECTION_STRING setting and handed to every
        /// business-layer object this controller creates.
        /// </summary>
        private readonly string _connectionString;

        public AuditV2Controller()
        {
            _connectionString = AppConfig.Conn("CONNECTION_STRING");
        }

        /// <summary>
        /// The UserOrganisationAccess attribute is pointed at the orgId route value, the same orgId
        /// this action passes on as the organisation the audit is created under.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Audit V2", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.AuditV2, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/AuditV2")]
        public async Task<BaseResponse> CreateAuditAsync(int orgId, [FromBody] CreateAuditV2RequestDto request)
        {
            var bll = new AuditV2Bll(_connectionString, CurrentUserDetails);
            return await bll.CreateAuditAsync(orgId, request);
        }

        /// <summary>
        /// Unlike the other actions, the allocation layer is built without CurrentUserDetails, so
        /// no caller details reach it from here: only orgId and the posted body.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Audit V2", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.AuditV2, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/AuditV2/EligibleUsers")]
        public async Task<BaseResponse> GetEligibleUsers(int orgId, [FromBody] EligibleUsersRequestDto request)
        {
            var bll = new AuditAllocationBll(_connectionString);
            return await bll.GetEligibleUsersAsync(orgId, request);
        }

        /// <summary>
        /// Calendar and availability reads are POSTs so their criteria travel in the request body;
        /// both share AuditCalendarBll with the per-user calendar action below.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Audit V2", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.AuditV2, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/AuditV2/Calendar")]
        public async Task<BaseResponse> GetAuditCalendar(int orgId, [FromBody] AuditCalendarRequestDto request)
        {
            var bll = new AuditCalendarBll(_connectionString, CurrentUserDetails);
            return await bll.GetCalendarAsync(orgId, request);
        }

        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Audit V2", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.AuditV2, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/AuditV2/AvailabilityCalendar")]
        public async Task<BaseResponse> GetAvailabilityCalendar(int orgId, [FromBody] AvailabilityCalendarRequestDto request)
        {
            var bll = new AuditCalendarBll(_connectionString, CurrentUserDetails);
            return await bll.GetAvailabilityAsync(orgId, request);
        }

        /// <summary>
        /// from, to and siteId bind from the query string and may each be omitted; any that are
        /// missing are forwarded to GetUserCalendarAsync as null, unchanged.
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Audit V2", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.AuditV2, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Users/{userId}/AuditCalendar")]
        public async Task<BaseResponse> GetUserAuditCalendar(int orgId, int userId, DateTime? from = null, DateTime? to = null, int? siteId = null)
        {
            var bll = new AuditCalendarBll(_connectionString, CurrentUserDetails);
            return await bll.GetUserCalendarAsync(orgId, userId, from, to, siteId);
        }

        /// <summary>
        /// The literal segments All, Export, Calendar and AvailabilityCalendar sit where {auditId}
        /// sits in other routes; every literal route here is POST, while the {auditId} routes are
        /// GET, PUT and DELETE.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Audit V2", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.AuditV2, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/AuditV2/All")]
        public async Task<BaseResponse> GetAllAudits(int orgId, [FromBody] AuditV2FilterParamDto filter)
        {
            var bll = new AuditV2Bll(_connectionString, CurrentUserDetails);
            return await bll.GetAllAudits(orgId, filter);
        }

        /// <summary>
        /// This route template is shared by the GET, PUT and DELETE actions, which are told apart
        /// by HTTP verb alone.
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Audit V2", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.AuditV2, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/AuditV2/{auditId}")]
        public async Task<BaseResponse> GetAuditDetailsById(int orgId, int auditId)
        {
            var bll = new AuditV2Bll(_connectionString, CurrentUserDetails);
            return await bll.GetAuditDetailsById(orgId, auditId);
        }

        /// <summary>
        /// Exports a V2 audit as a PDF, optionally for the given
        /// <paramref name="sectionId"/>.
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Audit V2", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.AuditV2, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/AuditV2/{auditId}/Export")]
        public async Task<BaseResponse> ExportAuditV2PDFAsync(int orgId, int auditId, int? sectionId = null)
        {
            // sectionId binds from the query string; leaving it off forwards null to
            // ExportAuditV2PDFAsync.
            var bll = new AuditV2Bll(_connectionString, CurrentUserDetails);
            return await bll.ExportAuditV2PDFAsync(orgId, auditId, sectionId);
        }

        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Audit V2", Update = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.AuditV2, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/AuditV2/{auditId}")]
        public async Task<BaseResponse> UpdateAuditAsync(int orgId, int auditId, [FromBody] UpdateAuditV2RequestDto request)
        {
            var bll = new AuditV2Bll(_connectionString, CurrentUserDetails);
            return await bll.UpdateAuditAsync(orgId, auditId, request);
        }

        /// <summary>
        /// Deletion is gated by the Update permission flag, the same flag the PUT action on this
        /// template uses.
        /// </summary>
        [HttpDelete]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Audit V2", Update = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.AuditV2, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/AuditV2/{auditId}")]
        public async Task<BaseResponse> DeleteAuditAsync(int orgId, int auditId)
        {
            var bll = new AuditV2Bll(_connectionString, CurrentUserDetails);
            return await bll.DeleteAuditAsync(orgId, auditId);
        }

        /// <summary>
        /// Takes the same filter DTO as the All listing, so a filter built for the list can be
        /// posted here unchanged; this action carries the Create permission flag rather than Read.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Audit V2", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.AuditV2, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/AuditV2/Export")]
        public async Task<BaseResponse> ExportAllAudits(int orgId, [FromBody] AuditV2FilterParamDto filterParams)
        {
            var bll = new AuditV2Bll(_connectionString, CurrentUserDetails);
            return await bll.ExportAllAudits(orgId, filterParams);
        }
    }
}

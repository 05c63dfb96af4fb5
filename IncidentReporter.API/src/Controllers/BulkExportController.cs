/*
 * Exposes HTTP endpoints that start bulk exports of three kinds for an organisation, fetch or list
 * export jobs, and receive the task engine's webhook. Every action builds a new BulkExportBll from
 * the connection string read in the constructor and returns that layer's BaseResponse unchanged,
 * so all validation and data work happens there. The organisation-scoped actions require token
 * validation, a "Bulk Export" module permission and an organisation access check on the route's
 * orgId. The webhook action has none of these attributes and passes no user details.
 */
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using System.Threading.Tasks;
using System.Web.Http;

namespace IncidentReporter.API.Controllers
{
    /// <summary>
    /// Controller for Bulk Export Module
    /// </summary>
    public class BulkExportController : BaseController
    {
        /// <summary>
        /// Assigned once in the constructor and handed to every BulkExportBll this instance
        /// creates; nothing changes it afterwards.
        /// </summary>
        private readonly string _connectionString;

        /// <summary>
        /// Constructor
        /// </summary>
        public BulkExportController()
        {
            // Read from the CONNECTION_STRING setting through AppConfig.Conn; no action reads
            // configuration itself, so each one depends on this assignment.
            _connectionString = AppConfig.Conn("CONNECTION_STRING");
        }

        /// <summary>
        ///  Trigger Work Permit Bulk Export
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [MimetoAuthorise(ModuleName = "Bulk Export", Read = (short)MimetoPermissionType.WritePermit)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.BulkExport, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/BulkExports/WorkPermit")]
        public async Task<BaseResponse> TriggerWorkPermitBulkExportAsync(int orgId, [FromBody] TriggerBulkExportRequestDto request)
        {
            // CurrentUserDetails from BaseController goes along with the connection string, and a
            // new instance per call means no business-layer state carries over between requests.
            BulkExportBll bulkExportBll = new BulkExportBll(_connectionString, CurrentUserDetails);
            // This work permit route calls the general TriggerBulkExportAsync, while the V2 and
            // PMC routes below call their own dedicated methods.
            return await bulkExportBll.TriggerBulkExportAsync(orgId, request);
        }

        /// <summary>
        /// Trigger Work Permit V2 Bulk Export
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [MimetoAuthorise(ModuleName = "Bulk Export", Read = (short)MimetoPermissionType.WritePermit)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.BulkExport, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/BulkExports/WorkPermitV2")]
        public async Task<BaseResponse> TriggerWorkPermitV2BulkExportAsync(int orgId, [FromBody] TriggerWorkPermitV2BulkExportRequestDto request)
        {
            BulkExportBll bulkExportBll = new BulkExportBll(_connectionString, CurrentUserDetails);
            // Same flow as the work permit action, but with the V2 request type and its own
            // business method.
            return await bulkExportBll.TriggerWorkPermitV2BulkExportAsync(orgId, request);
        }

        /// <summary>
        ///  Trigger PMC Bulk Export
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [MimetoAuthorise(ModuleName = "Bulk Export", Read = (short)MimetoPermissionType.WritePermit)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.BulkExport, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/BulkExports/Pmc")]
        public async Task<BaseResponse> TriggerPmcBulkExportAsync(int orgId, [FromBody] TriggerPmcBulkExportRequestDto request)
        {
            BulkExportBll bulkExportBll = new BulkExportBll(_connectionString, CurrentUserDetails);
            // PMC follows the same shape, with its own request DTO and business method.
            return await bulkExportBll.TriggerPmcBulkExportAsync(orgId, request);
        }

        /// <summary>
        /// Handle Bulk Export Webhook from Task Engine
        /// </summary>
        /// <param name="webhookData"></param>
        /// <returns></returns>
        [HttpPost]
        [Route("Internal/BulkExport/Webhook")]
        public async Task<BaseResponse> HandleBulkExportWebhookAsync([FromBody] TaskEngineWebhookDto webhookData)
        {
            // Built with the connection string only and no CurrentUserDetails, matching the lack
            // of token and organisation attributes on this route.
            BulkExportBll bulkExportBll = new BulkExportBll(_connectionString);
            // No route values are passed, so HandleWebhookAsync works only from what the webhook
            // body carries.
            return await bulkExportBll.HandleWebhookAsync(webhookData);
        }

        /// <summary>
        /// Get Bulk Export Job By ExportId for an Organisation
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="exportId"></param>
        /// <returns></returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [MimetoAuthorise(ModuleName = "Bulk Export", Read = (short)MimetoPermissionType.WritePermit)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.BulkExport, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/BulkExports/{exportId}")]
        public async Task<BaseResponse> GetBulkExportByIdAsync(int orgId, int exportId)
        {
            BulkExportBll bulkExportBll = new BulkExportBll(_connectionString, CurrentUserDetails);
            // Both ids come from the route, so the lookup receives the organisation as well as the
            // job. The literal WorkPermit and All segments serve only POST, so they do not compete
            // with this GET template.
            return await bulkExportBll.GetExportByIdAsync(orgId, exportId);
        }

        /// <summary>
        /// Get Bulk Export Jobs for an Organisation
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [MimetoAuthorise(ModuleName = "Bulk Export", Read = (short)MimetoPermissionType.WritePermit)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.BulkExport, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/BulkExports/All")]
        public async Task<BaseResponse> GetBulkExportListAsync(int orgId, [FromBody] BulkExportListRequestDto request)
        {
            BulkExportBll bulkExportBll = new BulkExportBll(_connectionString, CurrentUserDetails);
            // The listing criteria arrive in the body as BulkExportListRequestDto, which is why
            // this read uses POST on the literal "All" segment.
            return await bulkExportBll.GetExportListAsync(orgId, request);
        }
    }
}

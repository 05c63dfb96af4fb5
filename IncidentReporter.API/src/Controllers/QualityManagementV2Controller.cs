/*
 * Routes create, update, read, list, export, delete and single-record export requests for Quality
 * Management V2 records into QualityManagementV2Bll. Each action builds its own Bll from the
 * connection string fixed in the constructor and the inherited CurrentUserDetails, awaits one Bll
 * method and returns its BaseResponse as is. Privileges use MimetoPermission.User throughout:
 * Create covers both create and update, and Update covers delete. There are two export routes. One
 * is a POST on the collection that takes a filter in the body; the other is a GET on a single
 * record id with no filter.
 */
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models.DTOs.QualityManagementV2;
using System.Threading.Tasks;
using System.Web.Http;

namespace IncidentReporter.API.Controllers
{
    /// <summary>
    /// Every action here needs a validated token, a "Quality Management" module permission and
    /// organisation access, all enforced by attributes. The MIMETO module name differs from the
    /// ModuleNameEnum value QualityManagementV2, so both must be kept in step by hand.
    /// </summary>
    public class QualityManagementV2Controller : BaseController
    {
        /// <summary>
        /// Read once per instance in the constructor; every Bll this controller creates receives
        /// this same value.
        /// </summary>
        private readonly string _connectionString;

        public QualityManagementV2Controller()
        {
            // Uses the same CONNECTION_STRING key as PmcV2Controller and TniV2Controller, so the
            // three share one connection setting.
            _connectionString = AppConfig.Conn("CONNECTION_STRING");
        }

        /// <summary>
        /// Create Quality Management V2 record
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/QualityManagementV2")]
        [MimetoAuthorise(ModuleName = "Quality Management", Create = (int)MimetoPermission.User)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.QualityManagementV2, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> CreateQualityManagementV2Async(int orgId, [FromBody] CreateQualityManagementV2RequestDto request)
        {
            // orgId serves two roles. It is the value UserOrganisationAccess looks up by the
            // string "orgId", which must match the route token name, and it is the organisation
            // passed to the Bll. The body DTO is forwarded without a null check.
            QualityManagementV2Bll qualityManagementV2Bll = new QualityManagementV2Bll(_connectionString, CurrentUserDetails);
            // No exception handling here: anything the Bll throws surfaces through the Web API
            // pipeline rather than inside a BaseResponse.
            return await qualityManagementV2Bll.CreateQualityManagementV2Async(orgId, request);
        }

        /// <summary>
        /// Update Quality Management V2 record
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="qualityManagementId"></param>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/QualityManagementV2/{qualityManagementId}")]
        [MimetoAuthorise(ModuleName = "Quality Management", Create = (int)MimetoPermission.User)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.QualityManagementV2, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> UpdateQualityManagementV2ByIdAsync(int orgId, int qualityManagementId, [FromBody] UpdateQualityManagementV2RequestDto request)
        {
            // Gated by Create, not Update, at User level, so anyone allowed to create a record may
            // also edit one. qualityManagementId is taken from the route, not the body.
            QualityManagementV2Bll qualityManagementV2Bll = new QualityManagementV2Bll(_connectionString, CurrentUserDetails);
            return await qualityManagementV2Bll.UpdateQualityManagementV2ByIdAsync(orgId, qualityManagementId, request);
        }

        /// <summary>
        /// Get Quality Management V2 record by ID
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="qualityManagementId"></param>
        /// <returns></returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/QualityManagementV2/{qualityManagementId}")]
        [MimetoAuthorise(ModuleName = "Quality Management", Read = (int)MimetoPermission.User)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.QualityManagementV2, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetQualityManagementV2ByIdAsync(int orgId, int qualityManagementId)
        {
            // A Read-level lookup of one record; the Bll receives orgId as well as the record id.
            QualityManagementV2Bll qualityManagementV2Bll = new QualityManagementV2Bll(_connectionString, CurrentUserDetails);
            return await qualityManagementV2Bll.GetQualityManagementV2ByIdAsync(orgId, qualityManagementId);
        }

        /// <summary>
        /// Get Quality Management V2 list with filtering
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="filter"></param>
        /// <returns></returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/QualityManagementV2/All")]
        [MimetoAuthorise(ModuleName = "Quality Management", Read = (int)MimetoPermission.User)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.QualityManagementV2, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetQualityManagementV2ListAsync(int orgId, [FromBody] QualityManagementV2FilterParamDto filter)
        {
            // POST is used so the filter can come in the body. The literal All segment does not
            // compete with the {qualityManagementId} route, which has no POST action.
            QualityManagementV2Bll qualityManagementV2Bll = new QualityManagementV2Bll(_connectionString, CurrentUserDetails);
            return await qualityManagementV2Bll.GetQualityManagementV2ListAsync(orgId, filter);
        }

        /// <summary>
        /// Export Quality Management V2 list
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="filter"></param>
        /// <returns></returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/QualityManagementV2/Export")]
        [MimetoAuthorise(ModuleName = "Quality Management", Read = (int)MimetoPermission.User)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.QualityManagementV2, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> ExportQualityManagementV2Async(int orgId, [FromBody] QualityManagementV2FilterParamDto filter)
        {
            // Same filter type and Read level as the list action, so a field added to
            // QualityManagementV2FilterParamDto reaches both calls.
            QualityManagementV2Bll qualityManagementV2Bll = new QualityManagementV2Bll(_connectionString, CurrentUserDetails);
            return await qualityManagementV2Bll.ExportQualityManagementV2Async(orgId, filter);
        }

        /// <summary>
        /// Delete Quality Management V2 record by ID
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="qualityManagementId"></param>
        /// <returns></returns>
        [HttpDelete]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/QualityManagementV2/{qualityManagementId}")]
        [MimetoAuthorise(ModuleName = "Quality Management", Update = (int)MimetoPermission.User)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.QualityManagementV2, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> DeleteQualityManagementV2ByIdAsync(int orgId, int qualityManagementId)
        {
            // Deletion needs the Update permission at User level; this attribute offers no
            // separate delete privilege.
            QualityManagementV2Bll qualityManagementV2Bll = new QualityManagementV2Bll(_connectionString, CurrentUserDetails);
            return await qualityManagementV2Bll.DeleteQualityManagementV2ByIdAsync(orgId, qualityManagementId);
        }

        /// <summary>
        /// Export Quality Management V2 record to PDF
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="qualityManagementId"></param>
        /// <returns></returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/QualityManagementV2/{qualityManagementId}/Export")]
        [MimetoAuthorise(ModuleName = "Quality Management", Read = (int)MimetoPermission.User)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.QualityManagementV2, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> ExportQualityManagementV2PDFAsync(int orgId, int qualityManagementId)
        {
            // Unlike the POST Export route on the collection, this is a GET keyed by one record id
            // and carries no filter, yet it needs only Read permission.
            QualityManagementV2Bll qualityManagementV2Bll = new QualityManagementV2Bll(_connectionString, CurrentUserDetails);
            // The result comes back in the same BaseResponse envelope as every other action, with
            // nothing added by the controller.
            return await qualityManagementV2Bll.ExportQualityManagementV2PDFAsync(orgId, qualityManagementId);
        }
    }
}

/*
 * Exposes Pssr endpoints for one organisation: filtered listing and export, detail read and
 * update, creation, deletion, status and category lookups, comments, attachment uploads, a PDF
 * export and history. Each action builds a fresh PssrBLL from the CONNECTION_STRING connection and
 * the inherited CurrentUserDetails and returns its BaseResponse without changes. Before the body
 * runs, attributes apply token validation, a Mimeto permission check against the MOC module, and
 * an organisation-access check on the PSSR module that reads orgId from the route.
 */
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;

namespace IncidentReporter.API.Controllers
{
    /// <summary>
    /// The controller itself holds no fields. Each action creates its own PssrBLL, so nothing is
    /// carried between requests here.
    /// </summary>
    public class PssrController : BaseController
    {
        /// <param name="orgId">Id of Organisation</param>
        /// <param name="filter">Filters for getting Pssr</param>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "MOC", Read = (int)MimetoPermissionLevel.Organisation)]
        [Route("Organisations/{orgId}/Pssr/All")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.PSSR, RequestPropertyName = nameof(orgId), PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetAllPssrRequests(int orgId, [FromBody] PssrRequestFilterDTO filter)
        {
            var bll = new PssrBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // ConfigureAwait(false) lets the continuation run without the request's
            // synchronization context; nothing after the await uses that context, because the
            // result is just returned. This is the only action in the controller that does so.
            return await bll.GetAllPssrRequests(orgId, filter).ConfigureAwait(false);
        }

        /// <param name="orgId">Organisation Id</param>
        /// <param name="pssrId">Unique Identification Number</param>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "MOC", Read = (int)MimetoPermissionLevel.Organisation)]
        [Route("Organisations/{orgId}/Pssr/{pssrId}")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.PSSR, RequestPropertyName = nameof(orgId), PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetPssrDetailsById(int orgId, int pssrId)
        {
            // Both ids pass straight to the BLL, and orgId is the value the organisation-access
            // attribute reads from the route.
            var bll = new PssrBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await bll.GetPssrDetailsById(orgId, pssrId);
        }

        /// <param name="request">PreStartUpSafetyReviewRequestDTO</param>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "MOC", Create = (int)MimetoPermissionLevel.Organisation)]
        [Route("Organisations/{orgId}/Pssr")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.PSSR, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> CreatePssr([FromBody] PssrRequestDTO request)
        {
            // The route contains {orgId} and the access attribute reads it, but the action takes
            // no orgId parameter, so only the body DTO reaches the BLL.
            var bll = new PssrBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await bll.CreatePssrAsync(request);
        }

        /// <param name="orgId">Id of Organisation</param>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "MOC", Read = (int)MimetoPermissionLevel.Organisation)]
        [Route("Organisations/{orgId}/Pssr/Statuses")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.PSSR, RequestPropertyName = nameof(orgId), PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetStatuses(int orgId)
        {
            // Attribute routing ranks the literal Statuses segment ahead of the {pssrId} parameter
            // in Pssr/{pssrId}, so GET Pssr/Statuses arrives here rather than at
            // GetPssrDetailsById.
            var bll = new PssrBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await bll.GetPssrStatuses(orgId);
        }

        /// <param name="orgId">Id of Organisation</param>
        /// <param name="pssrId">Unique Transaction Number</param>
        /// <param name="request">UpdatePreStartUpSafetyReviewRequestDTO</param>
        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "MOC", Create = (int)MimetoPermissionLevel.Organisation)]
        [Route("Organisations/{orgId}/Pssr/{pssrId}")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.PSSR, RequestPropertyName = nameof(orgId), PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> UpdatePssrDetailsById(int orgId, int pssrId, UpdatePssrRequestDTO request)
        {
            // The request has no binding attribute, so as a complex type Web API reads it from the
            // body. The update is gated by the Create level in the Mimeto check, not Update.
            var bll = new PssrBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await bll.UpdatePssrDetailsById(orgId, pssrId, request);
        }

        /// <param name="orgId">Id of Organisation</param>
        /// <param name="pssrId">Pssr id</param>
        /// <param name="request">Request body</param>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "MOC", Create = (int)MimetoPermissionLevel.Organisation)]
        [Route("Organisations/{orgId}/Pssr/{pssrId}/Comment")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.PSSR, RequestPropertyName = nameof(orgId), PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> CreatePssrCommentAsync(int orgId, int pssrId, [FromBody] CreatePssrCommentRequestDTO request)
        {
            // The comment data arrives in the body, while both parent ids come from the route.
            var bll = new PssrBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await bll.CreatePssrCommentAsync(orgId, pssrId, request);
        }

        /// <param name="orgId">Id of Organisation</param>
        /// <param name="pssrId">PssrId</param>
        /// <param name="commentId">CommentId</param>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "MOC", Create = (int)MimetoPermissionLevel.Organisation)]
        [Route("Organisations/{orgId}/Pssr/{pssrId}/Comment/{commentId}/UploadCommentMedia")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.PSSR, RequestPropertyName = nameof(orgId), PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> UploadPssrCommentAttachments(int orgId, int pssrId, int commentId)
        {
            // No file content is bound as a parameter; the action passes just the three route ids
            // to the BLL.
            var bll = new PssrBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await bll.UploadPssrCommentAttachments(orgId, pssrId, commentId);
        }

        /// <param name="orgId">Id of Organisation</param>
        /// <param name="pssrId">Pssr Id</param>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "MOC", Create = (int)MimetoPermissionLevel.Organisation)]
        [Route("Organisations/{orgId}/PreStartUpSafetyReview/{pssrId}/UploadMedia")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.PSSR, RequestPropertyName = nameof(orgId), PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> UploadPssrAttachments(int orgId, int pssrId)
        {
            // This route sits under PreStartUpSafetyReview rather than Pssr, so clients must use
            // that segment. As with comment media, only the ids are passed on.
            var bll = new PssrBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await bll.UploadPssrAttachments(orgId, pssrId);
        }

        /// <param name="orgId">Id of Organisation</param>
        /// <param name="pssrFilterParams">Params for getting PSSR to export</param>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "MOC", Read = (int)MimetoPermissionLevel.Organisation)]
        [Route("Organisations/{orgId}/Pssr/Export")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.PSSR, RequestPropertyName = nameof(orgId), PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> ExportAllPssrData(int orgId, [FromBody] PssrRequestFilterDTO pssrFilterParams)
        {
            // Export is a POST that takes the same PssrRequestFilterDTO type as GetAllPssrRequests
            // in its body, and it needs only Read permission.
            var bll = new PssrBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await bll.ExportAllPssrAsync(orgId, pssrFilterParams);
        }

        /// <param name="orgId">Organisation Id</param>
        /// <param name="pssrId">Pssr Id</param>
        [HttpDelete]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "MOC", Update = (int)MimetoPermissionLevel.Organisation)]
        [Route("Organisations/{orgId}/PreStartUpSafetyReview/{pssrId}")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.PSSR, RequestPropertyName = nameof(orgId), PropertyLocation = PropertyLocationEnum.Route)]
        public BaseResponse DeletePssr(int orgId, int pssrId)
        {
            // This is the only synchronous action in the controller. Like UploadPssrAttachments,
            // it is routed under PreStartUpSafetyReview, and deletion is gated by the Update
            // level.
            var bll = new PssrBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return bll.DeletePssr(orgId, pssrId);
        }

        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "MOC", Read = (int)MimetoPermissionLevel.Organisation)]
        [Route("Organisations/{orgId}/Pssr/{pssrId}/ExportPDF")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.PSSR, RequestPropertyName = nameof(orgId), PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> ExportPssrPDF(int orgId, int pssrId)
        {
            // Only the two route ids reach ExportPssrPdf, and the action returns whatever
            // BaseResponse the BLL produces.
            var bll = new PssrBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await bll.ExportPssrPdf(orgId, pssrId);
        }

        /// <param name="orgId">Organisation Id</param>
        /// <param name="CategoryFilter">Params for getting pssr category</param>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "MOC", Read = (int)MimetoPermissionLevel.Organisation)]
        [Route("Organisations/{orgId}/Pssr/Category")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.PSSR, RequestPropertyName = nameof(orgId), PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetPssrCategoryById(int orgId, [FromUri] PssrChecksDTO CategoryFilter)
        {
            // CategoryFilter is bound from the query string via [FromUri] and passed on without a
            // null check, unlike the DTO in GetAuditLogs.
            var bll = new PssrBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await bll.GetPssrCategoryById(orgId, CategoryFilter);
        }

        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "MOC", Read = (int)MimetoPermissionLevel.Organisation)]
        [Route("Organisations/{orgId}/Pssr/{pssrId}/PssrHistory")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.PSSR, RequestPropertyName = nameof(orgId), PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetPssrHistory(int orgId, int pssrId)
        {
            // The entity type is fixed to PssrEntityType.PssrHistory, so only the two ids vary
            // from one request to the next.
            var bll = new PssrBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await bll.GetPssrHistory(orgId, pssrId, PssrEntityType.PssrHistory);
        }
    }
}

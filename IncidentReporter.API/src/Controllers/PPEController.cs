/*
 * Routes PPE item and PPE issue requests for an organisation to a PPEBLL, which does all the work
 * and builds each BaseResponse. Every action creates its own PPEBLL from the configured connection
 * string and the CurrentUserDetails inherited from BaseController, so no state is kept between
 * calls and the BLL always receives the current caller. Access rules are declared per action
 * through attributes, not in the method bodies; most name the "PPE Issuance" module and are told
 * to read orgId from the route. Several lookups are exposed twice: as a GET that takes its filter
 * from the query string and as a POST that takes it from the body.
 */
using System;
using System.Threading.Tasks;
using System.Web.Http;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;

namespace IncidentReporter.API.Controllers
{
    public class PPEController : BaseController
    {
        /// <summary>
        /// Nothing is built here, unlike in AppVersionsController; each action creates its own
        /// PPEBLL so that it can pass CurrentUserDetails at call time.
        /// </summary>
        public PPEController()
        {

        }

        /// <summary>
        /// Only this action, UpdatePPEItem and DeletePPEItems carry VersioningMiddleware with
        /// VersionType.Data, and all three change PPE items rather than issues.
        /// </summary>
        [HttpPost]
        [Route("Organisations/{orgId}/PPEItems")]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [VersioningMiddleware(ModuleName = "PPE Issuance", Type = VersionType.Data)]
        [MimetoAuthorise(ModuleName = "PPE Issuance", Create = (int)Permission.ENABLED)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.PPEIssuance, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> CreatePPEItem(int orgId, [FromBody] CreatePPEItemDTO createPPEItem)
        {
            // orgId from the route and the DTO from the body go to the BLL as they are; the
            // controller does no validation of its own.
            var bll = new BLL.PPEBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await bll.CreatePPEItem(orgId, createPPEItem);
        }
        /// <summary>
        /// This action shares its route with GetPPEItemList, and the HTTP verb decides which one
        /// runs. Both make the same BLL call and differ only in where PPEItemFilter is bound from,
        /// the query string here.
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/PPEItem/All")]
        [MimetoAuthorise(ModuleName = "PPE Issuance", Read = (int)Permission.ENABLED)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.PPEIssuance, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetAllPPEItems(int orgId ,[FromUri] PPEItemFilter PPEItemFilter)
        {
            var bll = new BLL.PPEBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await bll.GetAllPPEItems(orgId, PPEItemFilter);
        }
        /// <summary>
        /// Creation uses the singular PPEIssue segment, as does the issue attachments route, while
        /// reads and updates use PPEIssues. Clients must use these exact paths.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/PPEIssue")]
        [MimetoAuthorise(ModuleName = "PPE Issuance", Create = (int)Permission.ENABLED)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.PPEIssuance, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> CreatePPEIssue(int orgId, [FromBody] CreatePPEIssueDTO PPEIssueDTO)
        {
            var bll = new BLL.PPEBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await bll.CreatePPEIssue(orgId, PPEIssueDTO);
        }
        /// <summary>
        /// The route token ppeIssueId binds to the parameter PPEIssueId because Web API matches
        /// route values to parameter names without regard to case. Renaming either one so that the
        /// spellings differ beyond case stops the id from binding.
        /// </summary>
        [HttpPut]
        [Route("Organisations/{orgId}/PPEIssues/{ppeIssueId}/Items")]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [MimetoAuthorise(ModuleName = "PPE Issuance", Create = (int)Permission.ENABLED)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.PPEIssuance, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> UpdatePPEIssueItems(int orgId, int PPEIssueId,[FromBody] UpdatePPEIssueDTO updatedItems)
        {
            var bll = new BLL.PPEBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // The action name speaks of items, but the call goes to the BLL's UpdatePPEIssue with
            // the whole UpdatePPEIssueDTO.
            return await bll.UpdatePPEIssue(orgId, PPEIssueId, updatedItems);
        }
        [HttpGet]
        [Route("Organisations/{orgId}/PPEIssues/{ppeIssueId}")]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [MimetoAuthorise(ModuleName = "PPE Issuance", Read = (int)Permission.ENABLED)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.PPEIssuance, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetPPEIssueById(int orgId, int PPEIssueId)
        {
            var bll = new BLL.PPEBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await bll.GetPPEIssueById(orgId, PPEIssueId);
        }
        /// <summary>
        /// This is the GET twin of GetPPEIssueList, and it binds PPEIssueFilter from the query
        /// string.
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/PPEIssues")]
        [MimetoAuthorise(ModuleName = "PPE Issuance", Read = (int)Permission.ENABLED)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.PPEIssuance, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetAllPPEIssues(int orgId ,[FromUri] PPEIssueFilter filter)
        {
            var bll = new BLL.PPEBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await bll.GetAllPPEIssues(orgId, filter);
        }
        /// <summary>
        /// This action runs synchronously and binds no request content; the BLL receives only the
        /// issue id. orgId stays in the route, where the organisation-access attribute is set to
        /// read it. Like the other upload, holdings and export actions, it passes the extra true
        /// argument to Authorise.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [Route("Organisations/{orgId}/PPEIssue/{ppeIssueId}/Attachments")]
        [MimetoAuthorise(ModuleName = "PPE Issuance", Create = (int)Permission.ENABLED)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.PPEIssuance, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public BaseResponse UploadMedia(int PPEIssueId)
        {
            var bll = new BLL.PPEBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return bll.UploadMedia(PPEIssueId);
        }
        /// <summary>
        /// Updates reuse CreatePPEItemDTO, so one body shape serves both creating and updating. The
        /// item id comes only from the route.
        /// </summary>
        [HttpPut]
        [Route("Organisations/{orgId}/PPEItems/{ppeItemId}")]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [VersioningMiddleware(ModuleName = "PPE Issuance", Type = VersionType.Data)]
        [MimetoAuthorise(ModuleName = "PPE Issuance", Create = (int)Permission.ENABLED)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.PPEIssuance, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> UpdatePPEItem(int orgId,int ppeItemId, [FromBody] CreatePPEItemDTO PPEItem)
        {
            var bll = new BLL.PPEBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);

            return await bll.UpdatePPEItem(orgId, ppeItemId, PPEItem);
        }
        /// <summary>
        /// This action shares its route with UpdatePPEItem and DeletePPEItems; GET selects this
        /// one.
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/PPEItems/{ppeItemId}")]
        [MimetoAuthorise(ModuleName = "PPE Issuance", Read = (int)Permission.ENABLED)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.PPEIssuance, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetPPEItemById(int orgId,int ppeItemId)
        {
            var bll = new BLL.PPEBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);

            return await bll.GetPPEItemById(orgId, ppeItemId);
        }
        /// <summary>
        /// Only route values are bound and nothing is read from the body.
        /// </summary>
        [HttpDelete]
        [Route("Organisations/{orgId}/PPEItems/{ppeItemId}")]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [VersioningMiddleware(ModuleName = "PPE Issuance", Type = VersionType.Data)]
        [MimetoAuthorise(ModuleName = "PPE Issuance", Update = (int)Permission.ENABLED)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.PPEIssuance, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> DeletePPEItems(int orgId ,int ppeItemId)
        {
            var bll = new BLL.PPEBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await bll.DeletePPEItem(orgId, ppeItemId);
        }
        /// <summary>
        /// As with UploadMedia, only the item id is bound and passed on; orgId is used by the
        /// attributes alone.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [Route("Organisations/{orgId}/PPEItems/{ppeItemId}/AssociatedAttachments")]
        [MimetoAuthorise(ModuleName = "PPE Issuance", Create = (int)Permission.ENABLED)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.PPEIssuance, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public BaseResponse UploadPPEItemDocument(int ppeItemId)
        {
            var bll = new BLL.PPEBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return bll.UploadPPEItemDocument(ppeItemId);
        }
        /// <summary>
        /// ppeIssueStatus is an optional query-string value. For example,
        /// .../Users/7/PPEHoldings?ppeIssueStatus=X passes X on, while the same path without the
        /// query passes null, and the BLL decides what null means.
        /// </summary>
        [HttpGet]
        [Route("Organisations/{orgId}/Users/{userId}/PPEHoldings")]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "PPE Issuance", Read = (int)Permission.ENABLED)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.PPEIssuance, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetUserPPEHoldings(int orgId,int userId,[FromUri]string ppeIssueStatus=null)
        {
            var bll = new BLL.PPEBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await bll.GetUserPPEHoldings(orgId,userId, ppeIssueStatus);
        }

        /// <summary>
        /// This is the POST twin of GetAllPPEItems on the same route. It makes the same BLL call
        /// but binds PPEItemFilter from the JSON body.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/PPEItem/All")]
        [MimetoAuthorise(ModuleName = "PPE Issuance", Read = (int)Permission.ENABLED)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.PPEIssuance, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetPPEItemList(int orgId ,[FromBody] PPEItemFilter PPEItemFilter)
        {
            var bll = new BLL.PPEBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await bll.GetAllPPEItems(orgId, PPEItemFilter);
        }
        /// <summary>
        /// A POST to PPEIssues is a filtered read here, not a create; creation lives on the
        /// singular PPEIssue route. With GET, the same path reaches GetAllPPEIssues.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/PPEIssues")]
        [MimetoAuthorise(ModuleName = "PPE Issuance", Read = (int)Permission.ENABLED)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.PPEIssuance, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetPPEIssueList(int orgId ,[FromBody] PPEIssueFilter filter)
        {
            var bll = new BLL.PPEBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await bll.GetAllPPEIssues(orgId, filter);
        }

        /// <summary>
        /// This action carries only Authorise. No module-permission or organisation-access
        /// attribute is declared on it, unlike the other actions in this controller.
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/PPEStatus")]
        public async Task<BaseResponse> GetPPEStatuses(int orgId)
        {
            var bll = new BLL.PPEBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await bll.GetPPEStatuses(orgId);
        }

        /// <summary>
        /// The BLL's history method serves both entity kinds. Passing PPEEntityType.PPEIssue makes
        /// it treat issuanceId as an issue id.
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [MimetoAuthorise(ModuleName = "PPE Issuance", Read = (int)Permission.ENABLED)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.PPEIssuance, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/PPEIssues/{issuanceId}/History")]
        public async Task<BaseResponse> GetPpeHistoryByPpeIssuanceId(int orgId, int issuanceId)
        {
            var bll = new BLL.PPEBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await bll.GetPpeHistoryByPpeIssuanceId(orgId, issuanceId, PPEEntityType.PPEIssue);
        }

        /// <summary>
        /// This POST has no body, so only the two route ids reach the BLL.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [MimetoAuthorise(ModuleName = "PPE Issuance", Read = (int)Permission.ENABLED)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.PPEIssuance, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/PPEIssues/{issuanceId}/CreateHistory")]
        public async Task<BaseResponse> CreatePpeHistory(int orgId, int issuanceId)
        {
            var bll = new BLL.PPEBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await bll.CreatePpeHistory(orgId, issuanceId);
        }

        /// <summary>
        /// The route token {UserId} binds to userId because the match ignores case. This action
        /// declares organisation access but no MimetoAuthorise module permission.
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.PPEIssuance, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/User/{UserId}/IssuedItem")]
        public async Task<BaseResponse> GetUserIssuedItem(int orgId, int userId)
        {
            var bll = new BLL.PPEBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await bll.GetUserIssuedItem(orgId, userId);
        }

        /// <summary>
        /// Export takes the same PPEIssueFilter from the body as the list endpoints, so any filter
        /// field added there also applies to exports.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "PPE Issuance", Read = (int)Permission.ENABLED)]
        [Route("Organisations/{orgId}/PPEIssues/Export")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.PPEIssuance, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> ExportPPEIssues(int orgId,[FromBody]PPEIssueFilter filter)
        {
            var bll = new BLL.PPEBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await bll.ExportPPEIssues(orgId, filter);
        }
        #region PPE History
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [MimetoAuthorise(ModuleName = "PPE Issuance", Read = (int)Permission.ENABLED)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.PPEIssuance, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/PPEItem/{itemId}/History")]
        public async Task<BaseResponse> GetPpeHistoryByPpeItemId(int orgId, int itemId)
        {
            var bll = new BLL.PPEBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // The BLL method's name mentions issuance, but PPEEntityType.PPEItem makes it treat
            // the id as an item id. For example, itemId 12 is looked up as item 12, not as issue
            // 12.
            return await bll.GetPpeHistoryByPpeIssuanceId(orgId, itemId, PPEEntityType.PPEItem);
        }
        #endregion
    }
}

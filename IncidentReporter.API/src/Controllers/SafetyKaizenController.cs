/*
 * Exposes the Safety Kaizen module over HTTP, with each action mapping an organisation-scoped
 * route to exactly one SafetyKaizenBLL call and returning that call's BaseResponse unchanged.
 * Every action builds a fresh SafetyKaizenBLL from the CONNECTION_STRING setting and the
 * CurrentUserDetails inherited from BaseController, so this controller keeps no state between
 * requests. Access is declared per action through attributes: an Authorise check, an optional
 * MimetoAuthorise permission check against the "Safety Kaizen" module, and an organisation check
 * that reads orgId from the route. List, export and multi-site count reads are POSTs with filters
 * in the body, while the other reads are GETs that bind filters from the query string.
 */
using IncidentReporter.API.BLL;
using System.Net.Http;
using System.Web.Http;
using System;
using System.Threading.Tasks;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using System.Web;
using NLog;

namespace IncidentReporter.API.Controllers
{
    /// <summary>
    /// Holds no fields. Each action gets its inputs from route values, the bound request, and
    /// members of BaseController.
    /// </summary>
    public class SafetyKaizenController : BaseController
    {
        /// <summary>
        /// Web API's default controller activator needs a public parameterless constructor. This
        /// one only forwards to BaseController.
        /// </summary>
        public SafetyKaizenController() : base()
        {
        }

        /// <summary>
        /// Statuses carry no MimetoAuthorise check, so any user with organisation access to the module
        /// can read them.
        /// </summary>
        [Authorise()]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.SafetyKaizen, PropertyLocation = PropertyLocationEnum.Route, RequestPropertyName = "orgId")]
        [HttpGet]
        [Route("Organisations/{orgId}/SafetyKaizen/Statuses")]
        public async Task<BaseResponse> GetStatuses(int orgId)
        {
            // The BLL is tied to the caller through CurrentUserDetails, so it is created inside
            // the action and never stored, giving each call that caller's details.
            SafetyKaizenBLL safetyKaizenBll = new SafetyKaizenBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // The orgId passed on is the same route value the organisation access attribute was
            // configured to check.
            return await safetyKaizenBll.GetSafetyKaizenStatuses(orgId);
        }

        /// <summary>
        /// POST rather than GET, so that a SafetyKaizenFilterDTO of any size travels in the body.
        /// orgId comes from the route, not from the filter.
        /// </summary>
        [Authorise()]
        [MimetoAuthorise(ModuleName = "Safety Kaizen", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.SafetyKaizen, PropertyLocation = PropertyLocationEnum.Route, RequestPropertyName = "orgId")]
        [HttpPost]
        [Route("Organisations/{orgId}/SafetyKaizenList")]
        public async Task<BaseResponse> GetSafetyKaizenRequests(int orgId, [FromBody] SafetyKaizenFilterDTO filters)
        {

            SafetyKaizenBLL safetyKaizenBll = new SafetyKaizenBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await safetyKaizenBll.GetSafetyKaizenRequestsAsync(orgId,filters);
        }

        /// <summary>
        /// Model binding reads no body here, and only the three route ids are handed to the BLL.
        /// Creating comment media requires the Create permission.
        /// </summary>
        [Authorise()]
        [MimetoAuthorise(ModuleName = "Safety Kaizen", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.SafetyKaizen, PropertyLocation = PropertyLocationEnum.Route, RequestPropertyName = "orgId")]
        [HttpPost]
        [Route("Organisations/{orgId}/SafetyKaizen/{safetyKaizenId}/Comment/{safetyKaizenCommentId}/UploadCommentMedia")]
        public async Task<BaseResponse> UploadSafetyKaizenHistoryAttachments(int orgId, int safetyKaizenId,int safetyKaizenCommentId)
        {

            SafetyKaizenBLL safetyKaizenBll = new SafetyKaizenBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await safetyKaizenBll.UploadSafetyKaizenHistoryAttachments(orgId, safetyKaizenId, safetyKaizenCommentId);
        }

        /// <summary>
        /// TOKEN_VALIDATION with hasNoToken set applies a different Authorise mode from the
        /// parameterless form used by most actions here; MimetoAuthorise and UserOrganisationAccess
        /// still run for the route orgId.
        /// </summary>
        [Authorise(AuthType.TOKEN_VALIDATION, hasNoToken: true)]
        [MimetoAuthorise(ModuleName = "Safety Kaizen", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.SafetyKaizen, PropertyLocation = PropertyLocationEnum.Route, RequestPropertyName = "orgId")]
        [HttpPost]
        [Route("Organisations/{orgId}/SafetyKaizen")]
        public async Task<BaseResponse> CreateSafetyKaizen(int orgId, [FromBody] CreateSafetyKaizenRequestDTO request)
        {
            // Unlike most actions here, orgId is not forwarded and CreateSafetyKaizen receives
            // only the body. The route orgId is therefore read only by the access attributes.
            SafetyKaizenBLL safetyKaizenBll = new SafetyKaizenBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await safetyKaizenBll.CreateSafetyKaizen(request);
        }

        /// <summary>
        /// GET for a single record. Web API attribute routing ranks the literal Statuses segment
        /// ahead of the {safetyKaizenId} parameter, so .../SafetyKaizen/Statuses reaches
        /// GetStatuses and not this action.
        /// </summary>
        [Authorise()]
        [MimetoAuthorise(ModuleName = "Safety Kaizen", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.SafetyKaizen, PropertyLocation = PropertyLocationEnum.Route, RequestPropertyName = "orgId")]
        [HttpGet]
        [Route("Organisations/{orgId}/SafetyKaizen/{safetyKaizenId}")]
        public async Task<BaseResponse> GetSafetyKaizen(int orgId, int safetyKaizenId)
        {
            SafetyKaizenBLL safetyKaizenBll = new SafetyKaizenBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await safetyKaizenBll.GetSafetyKaizenById(orgId, safetyKaizenId);
        }

        /// <summary>
        /// Both category writes require the Create permission: creating here with POST and updating
        /// below with PUT. Neither requires Update.
        /// </summary>
        [Authorise()]
        [MimetoAuthorise(ModuleName = "Safety Kaizen", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.SafetyKaizen, PropertyLocation = PropertyLocationEnum.Route, RequestPropertyName = "orgId")]
        [HttpPost]
        [Route("Organisations/{orgId}/SafetyKaizen/Category")]
        public async Task<BaseResponse> CreateSafetyKaizenCategory(int orgId, [FromBody] CreateSafetyKaizenCategoryRequestDTO request)
        {
            SafetyKaizenBLL safetyKaizenBll = new SafetyKaizenBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await safetyKaizenBll.CreateSafetyKaizenCategory(orgId, request);
        }

        [Authorise()]
        [MimetoAuthorise(ModuleName = "Safety Kaizen", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.SafetyKaizen, PropertyLocation = PropertyLocationEnum.Route, RequestPropertyName = "orgId")]
        [HttpPut]
        [Route("Organisations/{orgId}/SafetyKaizen/Category/{categoryId}")]
        public async Task<BaseResponse> UpdateSafetyKaizenCategory(int orgId, int categoryId, [FromBody] UpdateSafetyKaizenCategoryRequestDTO request)
        {
            // categoryId comes from the route and the changes come from the body, and both are
            // passed with orgId.
            SafetyKaizenBLL safetyKaizenBll = new SafetyKaizenBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await safetyKaizenBll.UpdateSafetyKaizenCategory(orgId, categoryId, request);
        }

        /// <summary>
        /// Category/{categoryId} has one more segment than {safetyKaizenId}, so this GET and the
        /// single-record GET never match the same path.
        /// </summary>
        [Authorise()]
        [MimetoAuthorise(ModuleName = "Safety Kaizen", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.SafetyKaizen, PropertyLocation = PropertyLocationEnum.Route, RequestPropertyName = "orgId")]
        [HttpGet]
        [Route("Organisations/{orgId}/SafetyKaizen/Category/{categoryId}")]
        public async Task<BaseResponse> GetSafetyKaizenCategoryById(int orgId, int categoryId)
        {
            SafetyKaizenBLL safetyKaizenBll = new SafetyKaizenBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await safetyKaizenBll.GetSafetyKaizenCategoryById(orgId,categoryId);
        }

        /// <summary>
        /// filter has no binding attribute. Web API binds complex types from the body by default,
        /// which fits this POST.
        /// </summary>
        [Authorise()]
        [MimetoAuthorise(ModuleName = "Safety Kaizen", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.SafetyKaizen, PropertyLocation = PropertyLocationEnum.Route, RequestPropertyName = "orgId")]
        [HttpPost]
        [Route("Organisations/{orgId}/SafetyKaizen/Categories")]
        public async Task<BaseResponse> GetAllSafetyKaizenCategories(int orgId, SafetyKaizenCategoryFilterDTO filter)
        {
            SafetyKaizenBLL safetyKaizenBll = new SafetyKaizenBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await safetyKaizenBll.GetAllSafetyKaizenCategories(orgId, filter);
        }

        /// <summary>
        /// Uses the token-validation form of Authorise, which this controller shares with create,
        /// update, delete, file upload, export and category history.
        /// </summary>
        [Authorise(AuthType.TOKEN_VALIDATION, hasNoToken:true)]
        [MimetoAuthorise(ModuleName = "Safety Kaizen", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.SafetyKaizen, PropertyLocation = PropertyLocationEnum.Route, RequestPropertyName = "orgId")]
        [HttpGet]
        [Route("Organisations/{orgId}/SafetyKaizen/{safetyKaizenId}/SafetyKaizenHistory")]
        public async Task<BaseResponse> GetSafetyKaizenHistory(int orgId, int safetyKaizenId, [FromUri] SafetyKaizenHistoryFilterDTO filter)
        {
            SafetyKaizenBLL safetyKaizenBll = new SafetyKaizenBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Record history and category history share GetSafetyKaizenHistory. The
            // SafetyKaizenCommentEntityType argument tells it which kind of id sits in the second
            // position. Here that id is the record id.
            return await safetyKaizenBll.GetSafetyKaizenHistory(orgId, safetyKaizenId, filter, SafetyKaizenCommentEntityType.SafetyKaizen);
        }

        [Authorise(AuthType.TOKEN_VALIDATION, hasNoToken: true)]
        [MimetoAuthorise(ModuleName = "Safety Kaizen", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.SafetyKaizen, PropertyLocation = PropertyLocationEnum.Route, RequestPropertyName = "orgId")]
        [HttpGet]
        [Route("Organisations/{orgId}/SafetyKaizen/Category/{categoryId}/History")]
        public async Task<BaseResponse> GetSafetyKaizenCategoryHistory(int orgId, int categoryId, [FromUri] SafetyKaizenHistoryFilterDTO filter)
        {
            SafetyKaizenBLL safetyKaizenBll = new SafetyKaizenBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Same BLL method as record history, with categoryId in the id position and
            // SafetyKaizenCategory as the entity type. The id and the entity type must change
            // together, or the lookup uses the wrong kind of entity.
            return await safetyKaizenBll.GetSafetyKaizenHistory(orgId, categoryId, filter, SafetyKaizenCommentEntityType.SafetyKaizenCategory);
        }

        /// <summary>
        /// This action has no MimetoAuthorise attribute, so only the login and organisation access
        /// checks apply. It is marked Obsolete, so callers compiled against it get a warning.
        /// </summary>
        [Authorise()]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.SafetyKaizen, PropertyLocation = PropertyLocationEnum.Route, RequestPropertyName = "orgId")]
        [HttpPost]
        [System.Obsolete]
        [Route("Organisations/{orgId}/SafetyKaizen/{safetyKaizenId}/Comment")]
        public async Task<BaseResponse> AddSafetyKaizenCommentAsync(int orgId,int safetyKaizenId, [FromBody] CreateSafetyKaizenCommentRequestDTO request)
        {
            // Adding a comment through this route needs no MimetoAuthorise permission, whereas
            // uploading comment media through UploadSafetyKaizenHistoryAttachments needs Create.
            SafetyKaizenBLL safetyKaizenBll = new SafetyKaizenBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await safetyKaizenBll.AddSafetyKaizenCommentAsync(orgId,safetyKaizenId, request);
        }

        [Authorise(AuthType.TOKEN_VALIDATION, hasNoToken: true)]
        [MimetoAuthorise(ModuleName = "Safety Kaizen", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.SafetyKaizen, PropertyLocation = PropertyLocationEnum.Route, RequestPropertyName = "orgId")]
        [HttpPut]
        [Route("Organisations/{orgId}/SafetyKaizen/{safetyKaizenId}")]
        public async Task<BaseResponse> UpdateSafetyKaizen(int orgId, int safetyKaizenId, [FromBody] UpdateSafetyKaizenRequestDTO request)
        {
            // The template matches the single-record GET and DELETE, so only the HTTP verb decides
            // which of the three actions runs.
            SafetyKaizenBLL safetyKaizenBll = new SafetyKaizenBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await safetyKaizenBll.UpdateSafetyKaizen(orgId, safetyKaizenId, request);
        }

        [MimetoAuthorise(ModuleName = "Safety Kaizen", Create = 2)]
        [Authorise(AuthType.TOKEN_VALIDATION, hasNoToken: true)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.SafetyKaizen, PropertyLocation = PropertyLocationEnum.Route, RequestPropertyName = "orgId")]
        [HttpPost]
        [Route("Organisations/{orgId}/SafetyKaizenFileUpload")]
        public async Task<BaseResponse> UploadSafetyKaizenFiles(int orgId)
        {
            // No model-bound parameter carries the upload, so any form fields and files must be
            // read from the raw request.
            SafetyKaizenBLL safetyKaizenBll = new SafetyKaizenBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // HttpContext.Current.Request hands the BLL the whole incoming System.Web request.
            // HttpContext.Current is set only inside the ASP.NET (System.Web) pipeline, so this
            // action depends on that hosting model.
            return await safetyKaizenBll.UploadFiles(orgId, HttpContext.Current.Request);
        }

        /// <summary>
        /// Deleting a record requires the Update permission level, not a separate delete flag.
        /// </summary>
        [MimetoAuthorise(ModuleName = "Safety Kaizen",  Update = 2)]
        [Authorise(AuthType.TOKEN_VALIDATION, hasNoToken: true)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.SafetyKaizen, PropertyLocation = PropertyLocationEnum.Route, RequestPropertyName = "orgId")]
        [HttpDelete]
        [Route("Organisations/{orgId}/SafetyKaizen/{safetyKaizenId}")]
        public async Task<BaseResponse> DeletesafetyKaizenById(int orgId, int safetyKaizenId)
        {
            SafetyKaizenBLL safetyKaizenBll = new SafetyKaizenBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await safetyKaizenBll.DeleteSafetyKaizenByIdAsync(orgId, safetyKaizenId);
        }

        [MimetoAuthorise(ModuleName = "Safety Kaizen", Update = 2)]
        [Authorise(AuthType.TOKEN_VALIDATION, hasNoToken: true)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.SafetyKaizen, PropertyLocation = PropertyLocationEnum.Route, RequestPropertyName = "orgId")]
        [HttpDelete]
        [Route("Organisations/{orgId}/SafetyKaizen/Category/{categoryId}")]
        public async Task<BaseResponse> DeleteSafetyKaizenCategory(int orgId, int categoryId)
        {
            // Category deletion follows the same pattern as record deletion: the Update permission
            // plus token-validation Authorise, with both ids taken from the route.
            SafetyKaizenBLL safetyKaizenBll = new SafetyKaizenBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await safetyKaizenBll.DeleteSafetyKaizenCategoryAsync(orgId, categoryId);
        }

        /// <summary>
        /// Export is a POST so that the SafetyKaizenExportFilter travels in the body. Like the list
        /// it exports from, it needs only Read.
        /// </summary>
        [Authorise(AuthType.TOKEN_VALIDATION, hasNoToken: true)]
        [MimetoAuthorise(ModuleName = "Safety Kaizen", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.SafetyKaizen, PropertyLocation = PropertyLocationEnum.Route, RequestPropertyName = "orgId")]
        [HttpPost]
        [Route("Organisations/{orgId}/SafetyKaizen/Export")]
        public async Task<BaseResponse> ExportSafetyKaizenRequests(int orgId, [FromBody] SafetyKaizenExportFilter filters)
        {

            SafetyKaizenBLL safetyKaizenBll = new SafetyKaizenBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await safetyKaizenBll.ExportSafetyKaizenRequests(orgId, filters);
        }

        /// <summary>
        /// Single-site counts are a GET, with siteId from the route and DashboardCountFilters bound
        /// from the query string through FromUri.
        /// </summary>
        [Authorise()]
        [MimetoAuthorise(ModuleName = "Safety Kaizen", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.SafetyKaizen, PropertyLocation = PropertyLocationEnum.Route, RequestPropertyName = "orgId")]
        [HttpGet]
        [Route("Organisations/{orgId}/SafetyKaizen/Site/{siteId}/Counts")]
        public async Task<BaseResponse> GetSafetyKaizenCounts(int orgId, int siteId, [FromUri] DashboardCountFilters filters)
        {
            SafetyKaizenBLL safetyKaizenBll = new SafetyKaizenBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await safetyKaizenBll.GetSafetyKaizenCounts(orgId, siteId,filters);
        }

        /// <summary>
        /// The multi-site variant takes MultiDashboardCountFilters from the body and has no siteId
        /// in its route. It lives under the SafetyKaizenList prefix, like the list endpoint.
        /// </summary>
        [Authorise()]
        [MimetoAuthorise(ModuleName = "Safety Kaizen", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.SafetyKaizen, PropertyLocation = PropertyLocationEnum.Route, RequestPropertyName = "orgId")]
        [HttpPost]
        [Route("Organisations/{orgId}/SafetyKaizenList/Counts")]
        public async Task<BaseResponse> GetMultiSiteSafetyKaizenCounts(int orgId,[FromBody] MultiDashboardCountFilters filters)
        {
            SafetyKaizenBLL safetyKaizenBll = new SafetyKaizenBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await safetyKaizenBll.GetMultiSiteSafetyKaizenCounts(orgId, filters);
        }

        /// <summary>
        /// FromUri binds the same SafetyKaizenCategoryFilterDTO as the POST Categories action, but
        /// from query-string values, so this GET needs no body.
        /// </summary>
        [Authorise()]
        [MimetoAuthorise(ModuleName = "Safety Kaizen", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.SafetyKaizen, PropertyLocation = PropertyLocationEnum.Route, RequestPropertyName = "orgId")]
        [HttpGet]
        [Route("Organisations/{orgId}/SafetyKaizen/Categories/DropDown")]
        public async Task<BaseResponse> GetSafetyKaizenCategoriesDropDown(int orgId, [FromUri]SafetyKaizenCategoryFilterDTO filter)
        {
            SafetyKaizenBLL safetyKaizenBll = new SafetyKaizenBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await safetyKaizenBll.GetSafetyKaizenCategoriesDropDown(orgId, filter);
        }
    }
}

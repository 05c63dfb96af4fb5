using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using NLog;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;

namespace IncidentReporter.API.Controllers
{
	public class MocController : BaseController
	{
        /// <summary>
        /// The constructor is kept public and parameterless so the controller can be built without
        /// a dependency resolver. Each action creates its own MocBLL instead of sharing state
        /// between requests.
        /// </summary>
        public MocController()
        { }

        #region GET EndPoints

        /// <summary>
        /// API to get statuses by Org Id
        /// </summary>
        /// <param name="orgId"></param>
        /// <returns></returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/ManagementOfChange/Statuses")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.MOC, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetStatuses(int orgId)
        {
            // The literal segment "Statuses" takes precedence over the "{mocId}" parameter route
            // in attribute routing. That is why this GET is not captured by GetManagementOfChange,
            // even though "{mocId}" has no int constraint.
            var mocBll = new MocBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await mocBll.GetMocStatuses(orgId);
        }

        /// <summary>
        /// Api to get MOC requests by OrgId
        /// </summary>
        /// <param name="orgId">org ID</param>
        /// <param name="filters">List of filters</param>
        /// <returns></returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "MOC", Read = 2)]
        [Route("Organisations/{orgId}/ManagementOfChangeList")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.MOC, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetMocRequests(int orgId, [FromBody]MocFilterDTO filters)
        {
            // A new business object is built per call with the configured connection string and
            // the caller's details from BaseController. These details are what the business layer
            // works with as the current user.
            var mocBll = new MocBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Listing is a POST so the filter list can travel in the body instead of the query
            // string. The organisation id still comes from the route and is the value
            // UserOrganisationAccess checks.
            return await mocBll.GetMocRequestsAsync(orgId, filters);
        }

        /// <summary>
        /// Api to Upload MOC History Attachments
        /// </summary>
        /// <param name="orgId">org ID</param>
        /// <param name="mocId">Moc Id</param>
        /// <returns></returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "MOC", Create = 2)]
        [Route("Organisations/{orgId}/ManagementOfChange/{mocId}/Comment/{mocCommentId}/UploadCommentMedia")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.MOC, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> UploadMocHistoryAttachments(int orgId, int mocId, int mocCommentId)
        {
            var mocBll = new MocBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // No body or file parameter is bound here. The comment id from the route names the
            // comment the files belong to, and the upload content is left in the current request
            // for the business layer to read.
            return await mocBll.UploadMocHistoryAttachments(orgId, mocId, mocCommentId);
        }

        /// <summary>
        /// Api to Create MOC
        /// </summary>
        /// <param name="orgId">org ID</param>
        /// <param name="request">body</param>
        /// <returns></returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [MimetoAuthorise(ModuleName = "MOC", Create = 2)]
        [Route("Organisations/{orgId}/ManagementOfChange")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.MOC, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> CreateMOC(int orgId, [FromBody]CreateMocRequestDTO request)
        {
            var mocBll = new MocBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // The route orgId, checked by UserOrganisationAccess, is the change request's organisation.
            return await mocBll.CreateMoc(orgId, request);
        }

        /// <summary>
        /// Api to get Moc Details by MOC Id
        /// </summary>
        /// <param name="orgId">org ID</param>
        /// <param name="mocId">Moc ID</param>
        /// <returns></returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "MOC", Read = 2)]
        [Route("Organisations/{orgId}/ManagementOfChange/{mocId}")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.MOC, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetManagementOfChange(int orgId, int mocId)
        {
            var mocBll = new MocBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Both ids are passed on so the lookup is scoped to the organisation as well as the
            // moc.
            return await mocBll.GetMocById(orgId, mocId);
        }

        /// <summary>
        /// Api to Create MOC Category
        /// </summary>
        /// <param name="orgId">org ID</param>
        /// <param name="request">Body Request</param>
        /// <returns></returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "MOC", Create = 2)]
        [Route("Organisations/{orgId}/ManagementOfChange/Category")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.MOC, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> CreateMocCategory(int orgId, [FromBody]CreateMocCategoryRequestDTO request)
        {
            // "Category" is a literal segment on a POST route. No POST action takes
            // "ManagementOfChange/{mocId}", so creating a category cannot collide with a moc id
            // route. Adding such an action would rely on literal segments being preferred.
            var mocBll = new MocBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await mocBll.CreateMocCategory(orgId, request);
        }

        /// <summary>
        /// Api to Update Moc Category based on CategoryId
        /// </summary>
        /// <param name="orgId">org Id</param>
        /// <param name="categoryId">Category ID</param>
        /// <param name="request">Body Request</param>
        /// <returns></returns>
        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "MOC", Create = 2)]
        [Route("Organisations/{orgId}/ManagementOfChange/Category/{categoryId}")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.MOC, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> UpdateMocCategory(int orgId, int categoryId, [FromBody]UpdateMocCategoryRequestDTO request)
        {
            var mocBll = new MocBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // The category id comes from the route, not the body. The body holds only the fields
            // to update.
            return await mocBll.UpdateMocCategory(orgId, categoryId, request);
        }

        /// <summary>
        /// Api to get Moc Category Details by CategoryId
        /// </summary>
        /// <param name="orgId">org ID</param>
        /// <param name="categoryId">Category ID</param>
        /// <returns></returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "MOC", Read = 2)]
        [Route("Organisations/{orgId}/ManagementOfChange/Category/{categoryId}")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.MOC, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetMocCategoryById(int orgId, int categoryId)
        {
            var mocBll = new MocBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // The category lookup is scoped by organisation as well as category id.
            return await mocBll.GetMocCategoryById(orgId, categoryId);
        }

        /// <summary>
        /// API to get all moc categories
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="filter"></param>
        /// <returns></returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "MOC", Read = 2)]
        [Route("Organisations/{orgId}/ManagementOfChange/Categories")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.MOC, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetAllMocCategories(int orgId, MocCategoryFilterDTO filter)
        {
            // The filter has no binding attribute. Web API binds complex types from the request
            // body by default, which is why this is a POST like the other list endpoints.
            var mocBll = new MocBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await mocBll.GetAllMocCategories(orgId, filter);
        }

        /// <summary>
        /// Api to get Moc History by MocId
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="mocId"></param>
        /// <returns></returns>

        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [MimetoAuthorise(ModuleName = "MOC", Read = 2)]
        [Route("Organisations/{orgId}/ManagementOfChange/{mocId}/MocHistory")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.MOC, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetMocHistory(int orgId, int mocId, [FromUri] MocHistoryFilterDTO filter)
        {
            // The history filter is bound from the query string because this is a GET, and GET
            // requests carry no body.
            var mocBll = new MocBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Moc history and category history share one business method. The entity type decides
            // whether the second id is read as a moc id or a category id, so
            // MocCommentEntityType.Moc must stay paired with this route.
            BaseResponse mocHistories = await mocBll.GetMocHistory(orgId, mocId, filter, MocCommentEntityType.Moc);
            return mocHistories;
        }

        ///<summary>
        ///Api to get MOC category History by category ID
        ///</summary>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [MimetoAuthorise(ModuleName = "MOC", Read = 2)]
        [Route("Organisations/{orgId}/ManagementOfChange/Category/{categoryId}/History")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.MOC, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetMocCategoryHistory(int orgId, int categoryId, [FromUri] MocHistoryFilterDTO filter)
        {
            var mocBll = new MocBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // This passes a category id in the slot that GetMocHistory also uses for moc ids.
            // MocCommentEntityType.MocCategory is what keeps the lookup on categories, so the two
            // must change together.
            BaseResponse mocHistories = await mocBll.GetMocHistory(orgId, categoryId, filter, MocCommentEntityType.MocCategory);
            return mocHistories;
        }

        #endregion

        #region UPDATE


        /// <summary>
        /// Api to AddMOCCommentAsync
        /// </summary>
        /// <param name="orgId">org ID</param>
        /// <param name="mocId">moc ID</param>
        /// <param name="request">Comment</param>
        /// <returns></returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/ManagementOfChange/{mocId}/Comment")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.MOC, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Obsolete]
        public async Task<BaseResponse> AddMocCommentAsync(int orgId, int mocId, [FromBody] CreateMOCCommentRequestDTO request)
        {
            // This action carries no MimetoAuthorise attribute, so only the token and organisation
            // access checks apply before it runs.
            var mocBll = new MocBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await mocBll.AddMOCCommentAsync(orgId, mocId, request);
        }

        /// <summary>
        /// Api to Update MOC
        /// </summary>
        /// <param name="orgId">org ID</param>
        /// <param name="mocId">moc ID</param>
        /// <param name="request">body</param>
        /// <returns></returns>
        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/ManagementOfChange/{mocId}")]
        [MimetoAuthorise(ModuleName = "MOC", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.MOC, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> UpdateMOC(int orgId, int mocId, [FromBody]UpdateMocRequestDTO request)
        {
            var mocBll = new MocBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // The moc id comes from the route and the changes come from the body.
            return await mocBll.UpdateMoc(orgId, mocId, request);
        }

        #endregion

        #region Attachment

        /// <summary>
        /// API to Upload MOC Files
        /// </summary>
        /// <param name="orgId">org Id</param>
        /// <returns></returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/MocFileUpload")]
        [MimetoAuthorise(ModuleName = "MOC", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.MOC, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> UploadMocFiles(int orgId)
        {
            var mocBll = new MocBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Web API does not bind a multipart upload to an action parameter, so the raw ASP.NET
            // request is passed on and the business layer reads the posted files from it.
            // HttpContext.Current is read here, before any await, so it is taken from the request
            // thread. If this call is moved after an await or into a background task, the value
            // may be null.
            return await mocBll.UploadFiles(orgId, HttpContext.Current.Request);
        }

        /// <summary>
        /// API to Delete moc by Id
        /// </summary>
        /// <param name="orgId">org Id</param>
        /// <param name="mocId">moc Id</param>
        /// <returns></returns>
        [HttpDelete]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/ManagementOfChange/{mocId}")]
        [MimetoAuthorise(ModuleName = "MOC", Update = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.MOC, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> DeleteMocById(int orgId, int mocId)
        {
            // Deleting a moc is gated on Update permission in MimetoAuthorise, not Create. Changing
            // the attribute changes who may delete.
            var mocBll = new MocBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await mocBll.DeleteMocByIdAsync(orgId, mocId);
        }

        /// <summary>
        /// API to Delete Moc Category by Id
        /// </summary>
        /// <param name="orgId">org Id</param>
        /// <param name="categoryId">category Id</param>
        /// <returns></returns>
        [HttpDelete]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/ManagementOfChange/Category/{categoryId}")]
        [MimetoAuthorise(ModuleName = "MOC", Update = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.MOC, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> DeleteMocCategory(int orgId, int categoryId)
        {
            // Deleting a category uses the same Update permission as deleting a moc.
            var mocBll = new MocBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await mocBll.DeleteMocCategoryAsync(orgId, categoryId);
        }

        /// <summary>
        /// API to Get Associated PSSR
        /// </summary>
        /// <param name="orgId">org Id</param>
        /// <param name="mocId">moc Id</param>
        /// <returns></returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/ManagementOfChange/{mocId}/AssociatedPssr")]
        [MimetoAuthorise(ModuleName = "MOC", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.MOC, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetAssociatedPssr(int orgId, int mocId)
        {
            var mocBll = new MocBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // This returns the PSSR records linked to the given moc within the organisation from
            // the route.
            return await mocBll.GetAssociatedPssr(orgId, mocId);
        }

        #endregion

        #region Export

        /// <summary>
        /// API to Export Moc Requests
        /// </summary>
        /// <param name="orgId">org Id</param>
        /// <param name="filters">filters</param>
        /// <returns></returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [Route("Organisations/{orgId}/ManagementOfChange/Export")]
        [MimetoAuthorise(ModuleName = "MOC", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.MOC, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> ExportMocRequests(int orgId, [FromBody] MocExportFilter filters)
        {
            // The export takes its own MocExportFilter type, not MocFilterDTO, so list and export
            // filters can differ.
            var mocBll = new MocBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await mocBll.ExportMocRequests(orgId, filters);
        }

        #endregion

        #region Dashboard

        /// <summary>
        /// API to Get Moc Counts
        /// </summary>
        /// <param name="orgId">organisation id</param>
        /// <param name="siteId">site id</param>
        /// <param name="filters">filters</param>
        /// <returns></returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/ManagementOfChangeList/Site/{siteId}/Counts")]
        [MimetoAuthorise(ModuleName = "MOC", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.MOC, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetMocCounts(int orgId, int siteId, [FromUri] DashboardCountFilters filters)
        {
            // Single-site counts use GET, with the filters in the query string and the site in the
            // route.
            var mocBll = new MocBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await mocBll.GetMocCounts(orgId, siteId, filters);
        }

        /// <summary>
        /// API to Get Multi Site moc counts
        /// </summary>
        /// <param name="orgId">org ID</param>
        /// <param name="filters">filters</param>
        /// <returns></returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/ManagementOfChangeList/Counts")]
        [MimetoAuthorise(ModuleName = "MOC", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.MOC, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetMultiSiteMocCounts(int orgId, [FromBody] MultiDashboardCountFilters filters)
        {
            // Multi-site counts use POST so the filters, which can cover several sites, can be
            // sent in the body.
            var mocBll = new MocBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await mocBll.GetMultiSiteMocCounts(orgId, filters);
        }

        #endregion
    }
}

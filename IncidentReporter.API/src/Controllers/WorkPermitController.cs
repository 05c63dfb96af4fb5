using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;

namespace IncidentReporter.API.Controllers
{
    /// <summary>
    /// Each action builds its own WorkPermitBLL with the caller's details and the connection
    /// string, so no state is kept between requests and every BLL call acts as the current user.
    /// </summary>
    public class WorkPermitController : BaseController
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="WorkPermitController"/> class.
        /// </summary>
        public WorkPermitController()
        { }

        #region WorkPermit

        /// <summary>
        /// Creates new work permits
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.WorkPermit, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [MimetoAuthorise(ModuleName = "Work Permit", Create = 2)]
        [Route("Organisations/{orgId}/WorkPermit")]
        public async Task<BaseResponse> CreateWorkPermitAsync(int orgId, [FromBody]CreateWorkPermitRequestDTO request)
        {
            // The route orgId, checked by UserOrganisationAccess, is the permit's organisation.
            WorkPermitBLL workPermitBLL = new WorkPermitBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await workPermitBLL.CreateWorkPermitAsync(orgId, request);
        }

        /// <summary>
        /// Updates the work permit.
        /// </summary>
        /// <param name="orgId">The org identifier.</param>
        /// <param name="workPermitId">The work permit identifier.</param>
        /// <param name="request">The request.</param>
        /// <returns></returns>
        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Work Permit", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.WorkPermit, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/WorkPermit/{workPermitId}")]
        public async Task<BaseResponse> UpdateWorkPermitAsync(int orgId, int workPermitId, [FromBody]UpdateWorkPermitRequestDTO request)
        {
            WorkPermitBLL workPermitBLL = new WorkPermitBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Both the route orgId and workPermitId are passed so the update is scoped to a permit
            // in that organisation; any id in the body is not used to find the record.
            return await workPermitBLL.UpdateWorkPermitAsync(orgId, workPermitId, request);
        }

        /// <summary>
        /// Gets the work permit by identifier.
        /// </summary>
        /// <param name="orgId">The org identifier.</param>
        /// <param name="workPermitId">The work permit identifier.</param>
        /// <returns></returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.WorkPermit, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [MimetoAuthorise(ModuleName = "Work Permit", Read = 2)]
        [Route("Organisations/{orgId}/WorkPermit/{workPermitId}")]
        public async Task<BaseResponse> GetWorkPermitById(int orgId, int workPermitId)
        {
            WorkPermitBLL workPermitBLL = new WorkPermitBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // The orgId from the route goes with the id, so a permit is looked up inside the
            // organisation the caller was checked against.
            return await workPermitBLL.GetWorkPermitById(orgId, workPermitId);
        }

        /// <summary>
        /// Gets all work permits.
        /// </summary>
        /// <param name="orgId">The org identifier.</param>
        /// <param name="filters">The filters.</param>
        /// <returns></returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.WorkPermit, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [MimetoAuthorise(ModuleName = "Work Permit", Read = 2)]
        [Route("Organisations/{orgId}/WorkPermit/All")]
        public async Task<BaseResponse> GetAllWorkPermits(int orgId, [FromBody]WorkPermitFilterDTO filters)
        {
            WorkPermitBLL workPermitBLL = new WorkPermitBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // This uses POST so the filter object can travel in the body; the route's "All"
            // segment is fixed text and does not read as a permit id because the PUT/GET/DELETE
            // routes with an id take other verbs.
            return await workPermitBLL.GetAllWorkPermitsAsync(orgId, filters);
        }

        /// <summary>
        /// Deletes the work permitc by identifier.
        /// </summary>
        /// <param name="orgId">The org identifier.</param>
        /// <param name="workPermitId">The work permit identifier.</param>
        /// <returns></returns>
        [HttpDelete]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.WorkPermit, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [MimetoAuthorise(ModuleName = "Work Permit", Update = 2)]
        [Route("Organisations/{orgId}/WorkPermit/{workPermitId}")]
        public async Task<BaseResponse> DeleteWorkPermitcByIdAsync(int orgId, int workPermitId)
        {
            WorkPermitBLL workPermitBLL = new WorkPermitBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // The delete goes through the BLL with the org scope; this action needs the Update
            // permission level, not Create.
            return await workPermitBLL.DeleteWorkPermitByIdAsync(orgId, workPermitId);
        }

        /// <summary>
        /// Gets the work permit history.
        /// </summary>
        /// <param name="orgId">The org identifier.</param>
        /// <param name="workPermitId">The work permit identifier.</param>
        /// <param name="filter">The filter.</param>
        /// <returns></returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Work Permit", Read = 2)]
        [Route("Organisations/{orgId}/WorkPermit/{WorkPermitId}/History")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.WorkPermit, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetWorkPermitHistory(int orgId, int workPermitId, [FromUri]WorkPermitHistoryFilterDTO filter)
        {
            WorkPermitBLL workPermitBLL = new WorkPermitBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Permits and categories share one history store and one BLL method; the entity type
            // decides which kind of record the id refers to.
            return await workPermitBLL.GetWorkPermitHistory(orgId, workPermitId, filter, WorkPermitCommentEntityType.WorkPermit);
        }
        #endregion

        #region WorkPermit Category

        /// <summary>
        /// Creates the work permit category.
        /// </summary>
        /// <param name="orgId">The org identifier.</param>
        /// <returns></returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.WorkPermit, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [MimetoAuthorise(ModuleName = "Work Permit", Create = 2)]
        [Route("Organisations/{orgId}/WorkPermit/Category")]
        public async Task<BaseResponse> CreateWorkPermitCategory(int orgId, [FromBody]CreateWorkPermitCategoryRequestDTO request)
        {
            WorkPermitBLL workPermitBLL = new WorkPermitBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // As with permit creation, the route orgId is handed to the BLL, so the category is
            // created in the organisation checked by UserOrganisationAccess.
            return await workPermitBLL.CreateWorkPermitCategory(orgId, request);
        }

        /// <summary>
        /// Updates the work permit category.
        /// </summary>
        /// <param name="orgId">The org identifier.</param>
        /// <param name="categoryId">The category identifier.</param>
        /// <param name="request">The request.</param>
        /// <returns></returns>
        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.WorkPermit, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [MimetoAuthorise(ModuleName = "Work Permit", Create = 2)]
        [Route("Organisations/{orgId}/WorkPermit/Category/{categoryId}")]
        public async Task<BaseResponse> UpdateWorkPermitCategory(int orgId, int categoryId, [FromBody]UpdateWorkPermitCategoryRequestDTO request)
        {
            WorkPermitBLL workPermitBLL = new WorkPermitBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // The category id comes from the route; the BLL gets orgId as well so the update stays
            // within that organisation.
            return await workPermitBLL.UpdateWorkPermitCategory(orgId, categoryId, request);
        }

        /// <summary>
        /// Gets the work permit category by identifier.
        /// </summary>
        /// <param name="orgId">The org identifier.</param>
        /// <param name="categoryId">The category identifier.</param>
        /// <param name="categoryType">Type of the category.</param>
        /// <returns></returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Work Permit", Read = 2)]
        [Route("Organisations/{orgId}/WorkPermit/Category/{categoryId}")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.WorkPermit, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetWorkPermitCategoryById(int orgId, int categoryId, [FromUri]string categoryType = null)
        {
            WorkPermitBLL workPermitBLL = new WorkPermitBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // categoryType is an optional query string value and is null when the caller leaves it
            // out.
            return await workPermitBLL.GetWorkPermitCategoryById(orgId, categoryId, categoryType);
        }

        /// <summary>
        /// Gets all work permit categories.
        /// </summary>
        /// <param name="orgId">The org identifier.</param>
        /// <param name="filter">The filter.</param>
        /// <returns></returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Work Permit", Read = 2)]
        [Route("Organisations/{orgId}/WorkPermit/Categories")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.WorkPermit, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetAllWorkPermitCategories(int orgId, WorkPermitCategoryFilterDTO filter)
        {
            WorkPermitBLL workPermitBLL = new WorkPermitBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // The filter has no binding attribute, and Web API binds a complex type from the body
            // by default, so this POST reads its filter from the body like the other list actions.
            return await workPermitBLL.GetAllWorkPermitCategories(orgId, filter);
        }

        /// <summary>
        /// Deletes the work permit category.
        /// </summary>
        /// <param name="orgId">The org identifier.</param>
        /// <param name="categoryId">The category identifier.</param>
        /// <returns></returns>
        [HttpDelete]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Work Permit", Update = 2)]
        [Route("Organisations/{orgId}/WorkPermit/Category/{categoryId}")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.WorkPermit, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> DeleteWorkPermitCategoryAsync(int orgId, int categoryId)
        {
            WorkPermitBLL workPermitBLL = new WorkPermitBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Deleting a category needs the Update permission level, like deleting a permit.
            return await workPermitBLL.DeleteWorkPermitCategoryAsync(orgId, categoryId);
        }

        /// <summary>
        /// Gets the work permit category history.
        /// </summary>
        /// <param name="orgId">The org identifier.</param>
        /// <param name="categoryId">The category identifier.</param>
        /// <param name="filter">The filter.</param>
        /// <returns></returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.WorkPermit, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [MimetoAuthorise(ModuleName = "Work Permit", Read = 2)]
        [Route("Organisations/{orgId}/WorkPermit/Category/{categoryId}/History")]
        public async Task<BaseResponse> GetWorkPermitCategoryHistory(int orgId, int categoryId, [FromUri]WorkPermitHistoryFilterDTO filter)
        {
            WorkPermitBLL workPermitBLL = new WorkPermitBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // The category id is passed in the slot used for the permit id, and the
            // WorkPermitCategory entity type tells the BLL to read it as a category id.
            return await workPermitBLL.GetWorkPermitHistory(orgId, categoryId, filter, WorkPermitCommentEntityType.WorkPermitCategory);
        }
        #endregion

        /// <summary>
        /// Gets the work permit statuses.
        /// </summary>
        /// <param name="orgId">The org identifier.</param>
        /// <returns></returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.WorkPermit, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [MimetoAuthorise(ModuleName = "Work Permit", Read = 2)]
        [Route("Organisations/{orgId}/WorkPermit/Statuses")]
        public async Task<BaseResponse> GetWorkPermitStatusesAsync(int orgId)
        {
            WorkPermitBLL workPermitBLL = new WorkPermitBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Statuses are fetched per organisation, so the list can differ from one organisation
            // to another.
            return await workPermitBLL.GetWorkPermitStatusesAsync(orgId);
        }

        /// <summary>
        /// Files the upload.
        /// </summary>
        /// <param name="orgId">The org identifier.</param>
        /// <returns></returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Work Permit", Create = 2)]
        [Route("Organisations/{orgId}/WorkPermit/FileUpload")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.WorkPermit, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> UploadWorkPermitFiles(int orgId)
        {
            WorkPermitBLL ptwBLL = new WorkPermitBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // The files are read from the live ASP.NET request rather than a bound parameter, so
            // this action only works under IIS/System.Web hosting with a multipart form body;
            // HttpContext.Current is null outside a request thread.
            return await ptwBLL.UploadFiles(orgId, System.Web.HttpContext.Current.Request);
        }

        /// <summary>
        /// Uploads the work permit history attachments.
        /// </summary>
        /// <param name="orgId">The org identifier.</param>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.WorkPermit, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [MimetoAuthorise(ModuleName = "Work Permit", Create = 2)]
        [Route("Organisations/{orgId}/WorkPermit/{workPermitId}/Comment/{workPermitCommentId}/UploadCommentMedia")]
        public async Task<BaseResponse> UploadWorkPermitHistoryAttachments(int orgId, int workPermitId, int workPermitCommentId)
        {
            WorkPermitBLL ptwBLL = new WorkPermitBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Unlike UploadWorkPermitFiles, no request object is passed here, so the BLL gets the
            // uploaded files itself; the comment id ties the attachments to one history entry of
            // the given permit.
            return await ptwBLL.UploadWorkPermitHistoryAttachments(orgId, workPermitId, workPermitCommentId);
        }

        /// <summary>
        /// Gets the work permit shift timings by organisation asynchronous.
        /// </summary>
        /// <param name="orgId">The org identifier.</param>
        /// <returns></returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [Route("Organisations/{orgId}/WorkPermit/ShiftTimings")]
        [MimetoAuthorise(ModuleName = "Work Permit", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.WorkPermit, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetWorkPermitShiftTimingsByOrganisationAsync(int orgId)
        {
            WorkPermitBLL workPermitBLL = new WorkPermitBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // ConfigureAwait(false) lets the rest of this method run without the request context,
            // so nothing after this await may use HttpContext.Current.
            return await workPermitBLL.GetWorkPermitShiftTimingsByOrganisationAsync(orgId).ConfigureAwait(false);
        }

        /// <summary>
        /// Exports the work permits.
        /// </summary>
        /// <param name="orgId">The org identifier.</param>
        /// <param name="filters">The filters.</param>
        /// <returns></returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Work Permit", Read = 2)]
        [Route("Organisations/{orgId}/WorkPermit/Export")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.WorkPermit, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> ExportWorkPermits(int orgId, [FromBody]WorkPermitFilterDTO filters)
        {
            WorkPermitBLL workPermitBLL = new WorkPermitBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // This takes the same filter type as GetAllWorkPermits, so an export covers the same
            // set of permits the list would return for those filters.
            return await workPermitBLL.ExportWorkPermits(orgId, filters);
        }

        /// <summary>
        /// Exports the Work Permit Pdf.
        /// </summary>
        /// <param name="orgId">The org identifier.</param>
        /// <param name="permitId">The work permit identifier.</param>
        /// <returns></returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Work Permit", Read = 2)]
        [Route("Organisations/{orgId}/WorkPermit/{permitId}/Export")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.WorkPermit, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> ExportWorkPermitPdf(int orgId, int permitId)
        {
            WorkPermitBLL workPermitBLL = new WorkPermitBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // A single permit is exported by route id here, while the POST Export route above
            // exports a filtered set.
            return await workPermitBLL.ExportWorkPermitPdfAsync(orgId, permitId);
        }

        /// <summary>
        /// Gets dashboard permit to work counts
        /// </summary>
        /// <param name="orgId">org id of the permit</param>
        /// <param name="siteId">site id of the permit</param>
        /// <param name="filters">counts filters</param>
        /// <returns></returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Work Permit", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.WorkPermit, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/PermitToWork/All/Site/{siteId}/Counts")]
        public async Task<BaseResponse> GetDashboardPermitToWorkCounts(int orgId, int siteId, [FromUri] DashboardCountFilters filters)
        {
            WorkPermitBLL workPermitBLL = new WorkPermitBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // siteId comes from the route and limits the counts to one site; the other count
            // filters come from the query string.
            return await workPermitBLL.GetDashboardPermitToWorkCounts(orgId, siteId, filters);
        }

        /// <summary>
        /// Status counts for work permit in organisation/all/site
        /// </summary>
        /// <param name="orgId">org id</param>
        /// <param name="filter">status count filters</param>
        /// <returns></returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.WorkPermit, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/PermitToWorkStatusCounts")]
        public async Task<BaseResponse> GetPtwStatusCount(int orgId, [FromUri] PermitToWorkStatusCounts filter)
        {
            WorkPermitBLL workPermitBLL = new WorkPermitBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // The status count filter is bound from the query string, so its properties are given
            // as query parameters on this GET.
            return await workPermitBLL.GetPtwStatusCount(orgId, filter);
        }

        /// <summary>
        /// Gets dashboard permit to work counts
        /// </summary>
        /// <param name="orgId">org id </param>
        /// <param name="filters">counts filters</param>
        /// <returns></returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Work Permit", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.WorkPermit, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/PermitToWork/All/Sites/Counts")]
        public async Task<BaseResponse> GetDashboardPermitToWorkCountsAll(int orgId, [FromBody] MultiDashboardCountFilters filters)
        {
            WorkPermitBLL workPermitBLL = new WorkPermitBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // This POST takes the filters for several sites in the body, while the GET route above
            // counts for a single site.
            return await workPermitBLL.GetDashboardPermitToWorkCountsAll(orgId, filters);
        }

        /// <summary>
        /// Gets work permit by user and current date
        /// </summary>
        /// <param name="orgId">org id</param>
        /// <param name="userId">user id </param>
        /// <returns></returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Work Permit", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.WorkPermit, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/User/{userId}/ActiveWorkPermit")]
        public async Task<BaseResponse> GetActiveWorkPermitByUser (int orgId, int userId)
        {
            WorkPermitBLL workPermitBLL = new WorkPermitBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // userId comes from the route, so the permits returned are for that user, who need not
            // be the caller.
            return await workPermitBLL.GetActiveWorkPermitByUserAsync(orgId, userId);
        }

        /// <summary>
        /// Gets the linked work permit(s) for the given ticket
        /// </summary>
        /// <param name="orgId">Organisation of the work permit(s)</param>
        /// <param name="filters">Call centre ticket track Id for which work permit(s) are linked</param>
        /// <returns></returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.WorkPermit, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/WorkPermit/Linkable")]
        public async Task<BaseResponse> GetTicketLinkedWorkPermits(int orgId, [FromBody] WorkPermitFilterDTO filters)
        {
            WorkPermitBLL workPermitBLL = new WorkPermitBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // The filter uses the same type as the list endpoints; the ticket used to find linked
            // permits is read from it in the BLL.
            return await workPermitBLL.GetTicketLinkedWorkPermitsAsync(orgId, filters);
        }
    }
}

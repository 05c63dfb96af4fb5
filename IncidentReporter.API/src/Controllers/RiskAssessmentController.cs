/*
 * Exposes the HIRA risk assessment module over HTTP: assessments, their comments and comment
 * media, types, statuses, activity types, activities, sub-activities, exports and file uploads,
 * all scoped under an organisation id in the route. Before an action body runs, the Web API
 * pipeline applies the Authorise, MimetoAuthorise and UserOrganisationAccess attributes on that
 * action, the last of which names the route value orgId. Each action then builds a new
 * RiskAssessmentBLL from the CONNECTION_STRING setting and the current user's details, forwards
 * its route, query and body values, and returns the BLL's BaseResponse unchanged. The controller
 * keeps no state between requests, so the endpoints need no particular call order.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL;
using IncidentReporter.DAL.Models;
using System.Net.Http.Headers;
using System.Linq;
using NLog;

namespace IncidentReporter.API.Controllers
{
    /// <summary>
    /// Actions hold no logic beyond picking a BLL method and its arguments, so anything beyond the
    /// attribute filters is decided in RiskAssessmentBLL. Routes are attribute-based, and where a
    /// literal segment such as Statuses or Activities sits in the same position as
    /// {riskAssessmentId}, Web API attribute routing ranks the literal route ahead of the parameter
    /// route.
    /// </summary>
    public class RiskAssessmentController : BaseController
    {
        #region Assessment

        /// <summary>
        /// CreateRiskAssessmentAsync will creates a new Risk Assessment 
        /// </summary>
        /// <param name="orgId"></param>
        /// <returns></returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, CheckCompanyAdmin: true)]
        [MimetoAuthorise(ModuleName = "HIRA", Create = (int)ModulePrivilegesEnum.All)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.HIRA, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route(template: "Organisations/{orgId}/RiskAssessment")]
        public async Task<BaseResponse> CreateRiskAssessmentAsync(int orgId)
        {
            // A fresh BLL per request ties the connection string and the caller's identity to this
            // request alone; CurrentUserDetails is reached through the base class and read at
            // construction.
            var riskAssessmentBLL = new RiskAssessmentBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Only orgId is passed and no body is bound, so any starting values of the new
            // assessment come from the BLL, not from the client.
            return await riskAssessmentBLL.CreateRiskAssessmentAsync(orgId);
        }

        /// <summary>
        /// UpdateRiskAssessmentById will update a Risk Assessment values
        /// </summary>
        /// <param name="riskAssessmentId"></param>
        /// <param name="request"></param>
        /// <param name="orgId"></param>
        /// <returns></returns>
        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION, CheckCompanyAdmin: true)]
        [MimetoAuthorise(ModuleName = "HIRA", Create = (int)ModulePrivilegesEnum.All)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.HIRA, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route(template: "Organisations/{orgId}/RiskAssessment/{riskAssessmentId}")]
        public async Task<BaseResponse> UpdateRiskAssessmentById(int orgId, int riskAssessmentId, UpdateRiskAssessmentDTO request)
        {
            var riskAssessmentBLL = new RiskAssessmentBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // request has no [FromBody], but Web API binds a complex-type parameter from the body
            // by default, while orgId and riskAssessmentId come from the route.
            return await riskAssessmentBLL.UpdateRiskAssessmentAsync(orgId, riskAssessmentId, request);
        }

        /// <summary>
        /// Gets risk assessment comments by RiskAssessment Id
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="riskAssessmentId"></param>
        /// <returns></returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, CheckCompanyAdmin: false)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.HIRA, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [MimetoAuthorise(ModuleName = "HIRA", Read = (int)ModulePrivilegesEnum.All)]
        [Route(template: "Organisations/{orgId}/RiskAssessment/{riskAssessmentId}/Comments")]
        public async Task<BaseResponse> GetRiskAssessmentCommentsAsync(int orgId, int riskAssessmentId)
        {
            // Authorise gets CheckCompanyAdmin: false here, whereas the single-assessment GET
            // passes true; keep that difference in mind when changing who may read comments.
            var riskAssessmentBLL = new RiskAssessmentBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // The same BLL method also serves type comments; the RiskAssessment enum value tells
            // it that riskAssessmentId refers to an assessment, compare
            // GetRiskAssessmentTypeCommentsAsync.
            return await riskAssessmentBLL.GetRiskAssessmentCommentsAsync(orgId, riskAssessmentId, RiskAssessmentCommentEntityType.RiskAssessment);
        }

        /// <summary>
        /// Adds a new risk assessment comment
        /// </summary>
        /// <param name="riskAssessmentId"></param>
        /// <param name="orgId"></param>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, CheckCompanyAdmin: false)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.HIRA, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [MimetoAuthorise(ModuleName = "HIRA", Create = (int)ModulePrivilegesEnum.All)]
        [Route(template: "Organisations/{orgId}/RiskAssessment/{riskAssessmentId}/Comment")]
        [Obsolete()]
        public async Task<BaseResponse> AddRiskAssessmentCommentAsync(int orgId, int riskAssessmentId, [FromBody] CreateRiskAssessmentCommentRequestDTO request)
        {
            // [Obsolete] only raises compiler warnings for code that calls this method; the route
            // stays registered and still serves requests.
            var riskAssessmentBLL = new RiskAssessmentBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // The body DTO and both route ids go straight to the BLL; media for a comment is
            // posted separately to the UploadCommentMedia route below.
            return await riskAssessmentBLL.AddRiskAssessmentCommentAsync(orgId, riskAssessmentId, request);
        }

        /// <summary>
        /// UploadRiskAssessmentHistoryAttachments will upload media files for a risk assessment comment
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="riskAssessmentId"></param>
        /// <param name="riskAssessmentCommentId"></param>
        /// <returns></returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, CheckCompanyAdmin: false)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.HIRA, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [MimetoAuthorise(ModuleName = "HIRA", Create = (int)ModulePrivilegesEnum.All)]
        [Route(template: "Organisations/{orgId}/RiskAssessment/{riskAssessmentId}/Comment/{riskAssessmentCommentId}/UploadCommentMedia")]
        public async Task<BaseResponse> UploadRiskAssessmentHistoryAttachments(int orgId, int riskAssessmentId, int riskAssessmentCommentId)
        {
            // No body parameter is declared, so model binding does not read the POST content; only
            // the three route ids reach the BLL.
            var riskAssessmentBLL = new RiskAssessmentBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await riskAssessmentBLL.UploadRiskAssessmentHistoryAttachments(orgId, riskAssessmentId, riskAssessmentCommentId);
        }

        /// <summary>
        /// GetRiskAssessmentTypes will gets all risk assessment types
        /// </summary>
        /// <param name="filterParams"></param>
        /// <param name="orgId"></param>
        /// <returns></returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, CheckCompanyAdmin: true)]
        [Route(template: "Organisations/{orgId}/RiskAssessmentType/All")]
        [MimetoAuthorise(ModuleName = "HIRA", Read = (int)ModulePrivilegesEnum.All)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.HIRA, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetRiskAssessmentTypes(int orgId, [FromBody] RiskAssessmentTypeFilterParams filterParams)
        {
            // POST is used so RiskAssessmentTypeFilterParams can travel in the body; this action
            // itself writes nothing.
            var riskAssessmentBLL = new RiskAssessmentBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await riskAssessmentBLL.GetRiskAssessmentTypes(orgId, filterParams);
        }

        /// <summary>
        /// GetRiskAssessmentTypesById will gets a risk assessment type by Id
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="riskAssessmentTypeId"></param>
        /// <returns></returns>
        [HttpGet]
        [Route(template: "Organisations/{orgId}/RiskAssessmentType/{RiskAssessmentTypeId}")]
        [Authorise(AuthType.TOKEN_VALIDATION, CheckCompanyAdmin: true)]
        [MimetoAuthorise(ModuleName = "HIRA", Read = (int)ModulePrivilegesEnum.All)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.HIRA, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetRiskAssessmentTypesById(int orgId, int riskAssessmentTypeId)
        {
            // The route token is spelled {RiskAssessmentTypeId} while the parameter is
            // riskAssessmentTypeId; Web API matches route values to parameters case-insensitively,
            // so renaming either side must keep the two equal apart from case.
            var riskAssessmentBLL = new RiskAssessmentBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await riskAssessmentBLL.GetRiskAssessmentTypesById(orgId, riskAssessmentTypeId);
        }

        /// <summary>
        /// GetRiskAssessmentById will gets Risk Assessment values by RiskAssessmentId
        /// </summary>
        /// <param name="riskAssessmentId"></param>
        /// <param name="orgId"></param>
        /// <returns></returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, CheckCompanyAdmin: true)]
        [Route(template: "Organisations/{orgId}/RiskAssessment/{riskAssessmentId}")]
        [MimetoAuthorise(ModuleName = "HIRA", Read = (int)ModulePrivilegesEnum.All)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.HIRA, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetRiskAssessmentById(int orgId, int riskAssessmentId)
        {
            // This GET shares its template with the PUT and DELETE on the same path; the HTTP verb
            // alone selects the action, and here it calls GetRiskAssessmentDetailsById.
            var riskAssessmentBLL = new RiskAssessmentBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // ConfigureAwait(false) lets the continuation resume off the ASP.NET request context;
            // nothing after the await reads HttpContext, so the returned response is the same
            // either way.
            return await riskAssessmentBLL.GetRiskAssessmentDetailsById(orgId, riskAssessmentId).ConfigureAwait(false);
        }

        /// <summary>
        /// GetAllRiskAssessmentStatuses will gets all Risk Assessment Statuses
        /// </summary>
        /// <param name="orgId"></param>
        /// <returns></returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, CheckCompanyAdmin: true)]
        [Route(template: "Organisations/{orgId}/RiskAssessment/Statuses")]
        [MimetoAuthorise(ModuleName = "HIRA", Read = (int)ModulePrivilegesEnum.All)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.HIRA, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetAllRiskAssessmentStatuses(int orgId)
        {
            // Statuses sits where {riskAssessmentId} would; because attribute routing ranks
            // literal segments ahead of parameters, GET .../RiskAssessment/Statuses reaches this
            // action rather than GetRiskAssessmentById.
            var riskAssessmentBLL = new RiskAssessmentBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await riskAssessmentBLL.GetAllRiskAssessmentStatuses(orgId).ConfigureAwait(false);
        }

        /// <summary>
        /// GetAllRiskAssessmentActivityTypes will gets all risk assessment activity types
        /// </summary>
        /// <param name="orgId"></param>
        /// <returns></returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, CheckCompanyAdmin: true)]
        [Route(template: "Organisations/{orgId}/RiskAssessment/ActivityTypes")]
        [MimetoAuthorise(ModuleName = "HIRA", Read = (int)ModulePrivilegesEnum.All)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.HIRA, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetAllRiskAssessmentActivityTypes(int orgId)
        {
            // The same literal-over-parameter ranking keeps ActivityTypes from being read as an
            // assessment id by the GET on {riskAssessmentId}.
            var riskAssessmentBLL = new RiskAssessmentBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await riskAssessmentBLL.GetRiskAssessmentActivityTypes(orgId).ConfigureAwait(false);
        }

        /// <summary>
        /// Get all risk assessment's with paging, filtering and ordering
        /// </summary>
        /// <param name="filter"></param>
        /// <param name="parms"></param>
        /// <param name="orgId"></param>
        /// <returns></returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, CheckCompanyAdmin: true)]
        [MimetoAuthorise(ModuleName = "HIRA", Read = (int)ModulePrivilegesEnum.All)]
        [Route(template: "Organisations/{orgId}/RiskAssessment/All")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.HIRA, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetAllRiskAssessments(int orgId, [FromBody] RiskAssessmentFilterDTO filter, [FromUri] RiskFilter parms)
        {
            // filter is bound from the JSON body and parms from the query string, so one call
            // combines body criteria with the RiskFilter values in the URL; POST is what allows
            // the body.
            var riskBll = new RiskAssessmentBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await riskBll.GetAllRiskAssessments(orgId, filter, parms).ConfigureAwait(false);
        }

        /// <summary>
        /// Uploads files for risk assessments
        /// </summary>
        /// <param name="orgId"></param>
        /// <returns></returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, CheckCompanyAdmin: true)]
        [MimetoAuthorise(ModuleName = "HIRA", Create = (int)ModulePrivilegesEnum.All)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.HIRA, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route(template: "Organisations/{orgId}/RiskAssessmentFileUpload")]
        public async Task<BaseResponse> UploadFiles(int orgId)
        {
            // HttpContext.Current.Request is read while the argument list is evaluated, before any
            // await, so it is taken on the request thread where HttpContext.Current is set.
            var riskAssessmentBLL = new RiskAssessmentBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // The whole request object is handed to the BLL, so the uploaded content is read there
            // rather than through model binding in this controller.
            return await riskAssessmentBLL.UploadFiles(orgId, HttpContext.Current.Request);
        }

        /// <summary>
        /// Gets list of associated tasks for risk assessment
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="riskAssessmentId"></param>
        /// <returns></returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, CheckCompanyAdmin: false)]
        [Route(template: "Organisation/{orgId}/RiskAssessments/{riskAssessmentId}/AssociatedTasks")]
        [MimetoAuthorise(ModuleName = "HIRA", Read = (int)ModulePrivilegesEnum.All)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.HIRA, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetRiskAssessmentAssociatedTasks(int orgId, int riskAssessmentId)
        {
            // This path begins with Organisation (singular) and uses RiskAssessments (plural),
            // unlike most routes here; clients must use it exactly, and UserOrganisationAccess
            // still finds orgId by its name.
            var riskAssessmentBLL = new RiskAssessmentBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await riskAssessmentBLL.GetRiskAssessmentAssociatedTasks(orgId, riskAssessmentId);
        }

        /// <summary>
        /// Exports selected Risk Assessments by filters provided
        /// </summary>
        /// <param name="filters"></param>
        /// <param name="orgId"></param>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, CheckCompanyAdmin: true)]
        [MimetoAuthorise(ModuleName = "HIRA", Read = (int)ModulePrivilegesEnum.All)]
        [Route(template: "Organisations/{orgId}/RiskAssessments/Export")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.HIRA, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> ExportRiskAssessments(int orgId, [FromBody] RiskAssessmentExportFilter filters)
        {
            // Although this is a POST, MimetoAuthorise asks for the Read privilege, as the other
            // listing and export actions do; the export filters travel in the body.
            var riskAssessmentBLL = new RiskAssessmentBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await riskAssessmentBLL.ExportRiskAssessments(orgId, filters);
        }

        #endregion Assessment

        #region RiskAssessmentType

        /// <summary>
        /// CreateRiskAssessmentTypes will create risk assessment type
        /// </summary>
        /// <param name="createRiskAssessmentTypeRequest"></param>
        /// <param name="orgId"></param>
        /// <returns></returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, CheckCompanyAdmin: true)]
        [VersioningMiddleware(ModuleName = "HIRA", Type = VersionType.RiskAssessment_Types)]
        [Route(template: "Organisations/{orgId}/RiskAssessmentType")]
        [MimetoAuthorise(ModuleName = "HIRA", Create = (int)ModulePrivilegesEnum.All)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.HIRA, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> CreateRiskAssessmentTypes(RiskAssessmentTypeRequestDto createRiskAssessmentTypeRequest, int orgId)
        {
            // VersioningMiddleware with VersionType.RiskAssessment_Types is applied to type create
            // and update but not to type delete. The DTO comes first in the parameter list and,
            // having no [FromBody], binds from the body by default while orgId comes from the
            // route.
            var riskAssessmentBLL = new RiskAssessmentBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await riskAssessmentBLL.CreateRiskAssessmentTypesAsync(orgId, createRiskAssessmentTypeRequest);
        }

        /// <summary>
        /// UpdateRiskAssessmentTypes will update risk assessment type
        /// </summary>
        /// <param name="updateRequest"></param>
        /// <param name="riskAssessmentTypeId"></param>
        /// <param name="orgId"></param>
        /// <returns></returns>
        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION, CheckCompanyAdmin: true)]
        [VersioningMiddleware(ModuleName = "HIRA", Type = VersionType.RiskAssessment_Types)]
        [Route(template: "Organisations/{orgId}/RiskAssessmentType/{riskAssessmentTypeId}")]
        [MimetoAuthorise(ModuleName = "HIRA", Create = (int)ModulePrivilegesEnum.All)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.HIRA, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> UpdateRiskAssessmentTypes(int orgId, int riskAssessmentTypeId, [FromBody] RiskAssessmentTypeRequestDto updateRequest)
        {
            var riskAssessmentBLL = new RiskAssessmentBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Both ids come from the route and the DTO from the body; the route shares its
            // template with DeleteRiskAssessmentType, told apart by verb.
            return await riskAssessmentBLL.UpdateRiskAssessmentTypesAsync(orgId, riskAssessmentTypeId, updateRequest);
        }

        /// <summary>
        /// DeleteRiskAssessmentType will delete risk assessment type
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="riskAssessmentTypeId"></param>
        /// <returns></returns>
        [HttpDelete]
        [Authorise(AuthType.TOKEN_VALIDATION, CheckCompanyAdmin: true)]
        [Route(template: "Organisations/{orgId}/RiskAssessmentType/{riskAssessmentTypeId}")]
        [MimetoAuthorise(ModuleName = "HIRA", Update = (int)ModulePrivilegesEnum.All)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.HIRA, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> DeleteRiskAssessmentType(int orgId, int riskAssessmentTypeId)
        {
            // Deleting a type requires the Update privilege in MimetoAuthorise, as
            // DeleteRiskAssessment does, rather than a separate delete setting.
            var riskAssessmentBLL = new RiskAssessmentBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await riskAssessmentBLL.DeleteRiskAssessmentType(orgId, riskAssessmentTypeId);
        }

        /// <summary>
        /// DeleteRiskAssessment will deletes risk Assessment 
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="riskAssessmentId"></param>
        /// <returns></returns>
        [HttpDelete]
        [Authorise(AuthType.TOKEN_VALIDATION, CheckCompanyAdmin: true)]
        [Route(template: "Organisations/{orgId}/RiskAssessment/{riskAssessmentId}")]
        [MimetoAuthorise(ModuleName = "HIRA", Update = (int)ModulePrivilegesEnum.All)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.HIRA, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> DeleteRiskAssessment(int orgId, int riskAssessmentId)
        {
            // Shares its template with the assessment GET and PUT; the HttpDelete verb is what
            // routes the request here.
            var riskAssessmentBLL = new RiskAssessmentBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await riskAssessmentBLL.DeleteRiskAssessment(orgId, riskAssessmentId);
        }

        /// <summary>
        /// Exports the assessment document to PDF.
        /// </summary>
        /// <param name="orgId">The organization identifier.</param>
        /// <param name="riskAssessmentId">Id of the risk assessment record.</param>
        /// <param name="ExportCsv">Whether to export as CSV or not.</param>
        /// <returns></returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, CheckCompanyAdmin: true)]
        [Route(template: "Organisations/{orgId}/RiskAssessment/{riskAssessmentId}/ExportPdf")]
        [MimetoAuthorise(ModuleName = "HIRA", Read = (int)ModulePrivilegesEnum.All)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.HIRA, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> ExportRiskAssessmentPdf(int orgId, int riskAssessmentId, bool? ExportCsv = null)
        {
            // ExportCsv is an optional query-string value; when absent it stays null and the BLL
            // receives null rather than false, so it sees three possible states.
            var riskAssessmentBLL = new RiskAssessmentBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Arguments go as riskAssessmentId then orgId, the reverse of the other calls in this
            // controller; both are int, so a swap would still compile, and the order must stay in
            // step with the BLL signature.
            return await riskAssessmentBLL.ExportRiskAssessmentPdf(riskAssessmentId, orgId, ExportCsv);
        }

        /// <summary>
        /// GetRiskAssessmentTypeCommentsAsync will gets comments of a risk assessment type
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="riskAssessmentTypeId"></param>
        /// <returns></returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, CheckCompanyAdmin: false)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.HIRA, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [MimetoAuthorise(ModuleName = "HIRA", Read = (int)ModulePrivilegesEnum.All)]
        [Route(template: "Organisations/{orgId}/RiskAssessmentType/{riskAssessmentTypeId}/Comments")]
        public async Task<BaseResponse> GetRiskAssessmentTypeCommentsAsync(int orgId, int riskAssessmentTypeId)
        {
            var riskAssessmentBLL = new RiskAssessmentBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // riskAssessmentTypeId goes into the id slot with RiskAssessmentType as the entity
            // type, so the one BLL method returns type comments; the enum decides how the id is
            // read.
            return await riskAssessmentBLL.GetRiskAssessmentCommentsAsync(orgId, riskAssessmentTypeId, RiskAssessmentCommentEntityType.RiskAssessmentType);
        }

        /// <summary>
        /// Create a new risk assessment Activity
        /// </summary>
        /// <param name="request"></param>
        /// <param name="orgId"></param>
        /// <returns></returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, CheckCompanyAdmin: true)]
        [Route(template: "Organisations/{orgId}/RiskAssessment/Activity")]
        [MimetoAuthorise(ModuleName = "HIRA", Create = (int)ModulePrivilegesEnum.All)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.HIRA, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> CreateRiskAssessmentActivity(int orgId, [FromBody] RiskAssessmentActivitiesRequestDTO request)
        {
            // The literal Activity segment separates this POST from the PUT on
            // RiskAssessment/{riskAssessmentId}, which also differs by verb.
            var riskAssessmentBLL = new RiskAssessmentBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await riskAssessmentBLL.CreateRiskAssessmentActivityAsync(orgId, request);
        }

        /// <summary>
        /// Gets all risk assessment Activities
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="departmentId"></param>
        /// <returns></returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, CheckCompanyAdmin: true)]
        [Route(template: "Organisations/{orgId}/RiskAssessment/Activities")]
        [MimetoAuthorise(ModuleName = "HIRA", Read = (int)ModulePrivilegesEnum.All)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.HIRA, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetRiskAssessmentActivities(int orgId, [FromUri] int? departmentId = default(int?))
        {
            // departmentId is optional in the query string and defaults to null, so omitting it
            // passes null and the BLL decides what that means for the activity list.
            var riskAssessmentBLL = new RiskAssessmentBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await riskAssessmentBLL.GetRiskAssessmentActivitiesAsync(orgId, departmentId);
        }

        #endregion RiskAssessmentType

        #region RiskAssessmentSubActivities     
        /// <summary>
        /// Get Risk Assessment SubActivities
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="activityId"></param>
        /// <returns></returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, CheckCompanyAdmin: true)]
        [Route(template: "Organisations/{orgId}/RiskAssessment/{activityId}/SubActivities")]
        [MimetoAuthorise(ModuleName = "HIRA", Read = (int)ModulePrivilegesEnum.All)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.HIRA, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetRiskAssessmentSubActivities(int orgId, int activityId)
        {
            // activityId takes the position riskAssessmentId holds in other templates; the
            // trailing SubActivities literal is what keeps this route apart from those.
            var riskAssessmentBLL = new RiskAssessmentBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await riskAssessmentBLL.GetRiskAssessmentSubActivitiesAsync(orgId, activityId);
        }

        /// <summary>
        /// Get Risk Assessment Details By Hira Status
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="riskAssessmentStatusId"></param>
        /// <param name="riskAssessmentTypeId"></param>
        /// <returns></returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, CheckCompanyAdmin: true)]
        [Route(template: "Organisations/{orgId}/RiskAssessmentType/{riskAssessmentTypeId}/GetRiskAssessmentByStatus")]
        [MimetoAuthorise(ModuleName = "HIRA", Read = (int)ModulePrivilegesEnum.All)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.HIRA, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetRiskAssessmentDetailsByHiraStatus(int orgId, int riskAssessmentTypeId, [FromUri] int? riskAssessmentStatusId = default(int?))
        {
            // riskAssessmentStatusId is optional from the query string and reaches the BLL as null
            // when omitted, while riskAssessmentTypeId is always taken from the route.
            var riskAssessmentBLL = new RiskAssessmentBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await riskAssessmentBLL.GetRiskAssessmentDetailsByHiraStatus(orgId, riskAssessmentTypeId, riskAssessmentStatusId);
        }

        #endregion RiskAssessmentSubActivities
    }
}

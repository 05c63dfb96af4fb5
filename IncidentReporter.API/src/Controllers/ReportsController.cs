/*
 * Serves the reporting and dashboard HTTP endpoints by passing each request to ReportsBLL. Every
 * action builds a new ReportsBLL from the "CONNECTION_STRING" setting read through AppConfig.Conn
 * and the CurrentUserDetails inherited from BaseController. It forwards its bound route, query or
 * body values unchanged and returns the BaseResponse the BLL produces. The controller keeps no
 * fields, so nothing is shared between requests except what those two sources supply. Checks and
 * caching are declared as attributes on each action, and the bodies contain no checks of their
 * own.
 */
using IncidentReporter.API.BLL;
using IncidentReporter.API.Filters;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using NLog;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;

namespace IncidentReporter.API.Controllers
{
    /// <summary>
    /// CurrentUserDetails comes from BaseController, and every action hands it to ReportsBLL, so
    /// the BLL works with the caller of the current request.
    /// </summary>
    public class ReportsController : BaseController
    {
        /// <summary>
        /// The constructor is empty and takes no parameters, so the controller needs no injected
        /// services; each action creates what it uses.
        /// </summary>
        public ReportsController()
        {
        }

        /// <summary>
        /// This is the GET form of Reports/Heatmap. The ReportsFilter is bound from the query
        /// string, which is why UserOrganisationAccess reads OrgId with PropertyLocation Query. The
        /// POST form further down sends the same filter in the body to the same BLL method.
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.OWNED_ORGS, TokenVerrification: true)]
        [MimetoAuthorise(ModuleName = "Heatmap", Read = (int)MimetoAccessLevelEnum.VIEW)]
        [Route("Reports/Heatmap")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Reports, RequestPropertyName = "OrgId", PropertyLocation = PropertyLocationEnum.Query)]
        public async Task<BaseResponse> GetHeatMapData([FromUri] ReportsFilter objReportsFilter)
        {
            // This construction line is repeated in every action, so a change to how ReportsBLL is
            // built must be made in each one, not in a shared place.
            ReportsBLL objReportsBLL = new ReportsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);

            // Awaiting frees the request thread while the BLL works, and the BaseResponse it
            // returns goes back to the caller unchanged.
            return await objReportsBLL.GetHeatMapData(objReportsFilter);
        }

        /// <summary>
        /// No filter or organisation id is taken from the request, so only the caller's details
        /// reach the BLL. Stacking HttpGet, Authorise and Route in one bracket list has the same
        /// effect as separate attributes.
        /// </summary>
        [HttpGet, Authorise(AuthType.OWNED_ORGS, TokenVerrification: true)]
        [Route("Reports/UsersCountReport")]        
        public BaseResponse GetUserCounts()
        {
            ReportsBLL objReportsBLL = new ReportsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // This call is synchronous, so the BLL runs on the request thread and its BaseResponse
            // is returned as is.
            return objReportsBLL.GetUserCounts();
        }
        /// <summary>
        /// The URL comes from the Route attribute, so the Async suffix on the method name never
        /// appears in it. This action uses AuthType.TOKEN_VALIDATION, while the heatmap and count
        /// reports use OWNED_ORGS.
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, TokenVerrification: true)]
        [MimetoAuthorise(ModuleName = "Dashboard", Read = (int)MimetoAccessLevelEnum.VIEW)]
        [Route("Reports/IncidentStatusReport")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Reports, RequestPropertyName = "OrgId", PropertyLocation = PropertyLocationEnum.Query)]
        public async Task<BaseResponse> IncidentStatusReportAsync([FromUri] ReportsFilter objReportsFilter)
        {
            ReportsBLL objReportsBLL = new ReportsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // The route is named IncidentStatusReport, but the BLL method called is
            // GetIncidentCategoryCountsAsync. The query-bound filter passes through untouched.
            return await objReportsBLL.GetIncidentCategoryCountsAsync(objReportsFilter);
        }

        /// <summary>
        /// All attributes sit in one bracket list. OrgId is again read from the query, which
        /// matches the ReportsFilter bound with FromUri.
        /// </summary>
        [HttpGet, Authorise(AuthType.OWNED_ORGS, TokenVerrification: true), MimetoAuthorise(ModuleName = "Dashboard", Read = 2), Route("Reports/IncidentCountReport"), UserOrganisationAccess(ModuleName = ModuleNameEnum.Reports, RequestPropertyName = "OrgId", PropertyLocation = PropertyLocationEnum.Query)]
        public async Task<BaseResponse> GetIncidentCounts([FromUri] ReportsFilter objReportsFilter)
        {
            ReportsBLL objReportsBLL = new ReportsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await objReportsBLL.GetIncidentCountsAsync(objReportsFilter);
        }

        /// <summary>
        /// UserOrganisationAccess reads the {orgId} route segment (RequestPropertyName "orgId",
        /// PropertyLocation Route). Renaming the placeholder or the parameter means changing that
        /// attribute too. The DashboardCountFilter comes from the query.
        /// </summary>
        [HttpGet, Authorise(AuthType.TOKEN_VALIDATION, TokenVerrification: true), MimetoAuthorise(ModuleName = "Dashboard", Read = 2), Route("Organisation/{orgId}/OrganisationStats"), UserOrganisationAccess(ModuleName = ModuleNameEnum.Reports, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetOrganisationStatsAsync(int orgId, [FromUri] DashboardCountFilter dashboardCountFilter)
        {
            ReportsBLL reportBLL = new ReportsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // The organisation is passed separately from the filter, so the BLL takes it from the
            // route rather than from the query.
            return await reportBLL.GetOrganisationStatsAsync(orgId, dashboardCountFilter);
        }

        /// <summary>
        /// Any JSON body is accepted as a plain object. Because the action is void, Web API answers
        /// with an empty 204 response rather than a BaseResponse.
        /// </summary>
        [HttpPost, Route("webhook")]
        public void LogPayload(object webhookPayload)
        {
            // The payload is not inspected here; LogWebHookPayload receives it exactly as bound.
            ReportsBLL reportBLL = new ReportsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            reportBLL.LogWebHookPayload(webhookPayload);
        }

        /// <summary>
        /// reportType is a plain int taken from the route, so the choice of report is made in the
        /// BLL. A segment that is not a whole number cannot bind to it.
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, TokenVerrification: true)]
        [MimetoAuthorise(ModuleName = "Reports", Read = (int)MimetoAccessLevelEnum.VIEW)]
        [Route("Reports/Organisation/{orgId}/FieldstaffReport/{reportType}")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Reports, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetFieldstaffStatsReport(int orgId, int reportType, [FromUri] FieldstaffStatsFilter fieldStaffFilter)
        {
            ReportsBLL reportBLL = new ReportsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // The organisation, the report type and the query-bound FieldstaffStatsFilter reach
            // GetFieldstaffStatsReport as three separate arguments.
            return await reportBLL.GetFieldstaffStatsReport(orgId, reportType, fieldStaffFilter);
        }

        /// <summary>
        /// This action shares its route with the GET heatmap and is told apart by verb. The filter
        /// arrives in the body, so UserOrganisationAccess reads OrgId with PropertyLocation Body.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.OWNED_ORGS, TokenVerrification: true)]
        [Route("Reports/Heatmap")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Reports, RequestPropertyName = "OrgId", PropertyLocation = PropertyLocationEnum.Body)]
        public async Task<BaseResponse> GetHeatMapDataList([FromBody] ReportsFilter objReportsFilter)
        {
            ReportsBLL objReportsBLL = new ReportsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);

            // This calls the same GetHeatMapData as the GET action, so a change to that BLL method
            // affects both verbs.
            return await objReportsBLL.GetHeatMapData(objReportsFilter);
        }
        //Dashboard API's

        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, TokenVerrification: true)]
        [MimetoAuthorise(ModuleName = "Dashboard", Read = (int)MimetoAccessLevelEnum.VIEW)]
        [Route("Organisations/{orgId}/Reports/SafetyAlertAcrossSites")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Reports, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [CacheResponse("SafetyAlertsByMonth", 15)]
        public async Task<BaseResponse> GetSafetyAlertsByMonth(int orgId, [FromBody] DashboardReportFilter filter)
        {
            // This and several of the following chart actions carry CacheResponse with a fixed
            // key. Some pass a second argument of 15 and some leave it out. The orgId comes from
            // the route and the DashboardReportFilter from the POST body.
            ReportsBLL objReportsBLL = new ReportsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await objReportsBLL.GetSafetyAlertsByMonth(orgId, filter);
        }

        /// <summary>
        /// The key "IncidentsByMonth" matches the route's last segment here, but the key and the
        /// route are separate literals, so renaming one leaves the other as it was.
        /// </summary>
        [HttpPost, Authorise(AuthType.TOKEN_VALIDATION, TokenVerrification: true), MimetoAuthorise(ModuleName = "Dashboard", Read = (int)MimetoAccessLevelEnum.VIEW), Route("Organisations/{orgId}/Reports/IncidentsByMonth"), UserOrganisationAccess(ModuleName = ModuleNameEnum.Reports, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [CacheResponse("IncidentsByMonth", 15)]
        public async Task<BaseResponse> GetIncidentsByMonth(int orgId, [FromBody] DashboardReportFilter filter)
        {
            ReportsBLL objReportsBLL = new ReportsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // The result is whatever GetIncidentsByMonth returns for this organisation and filter.
            return await objReportsBLL.GetIncidentsByMonth(orgId, filter);
        }

        /// <summary>
        /// The key "InspectionsCompletedBySites" is given without a second argument, unlike the
        /// monthly reports above. The order of attributes in the list has no effect on routing.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, TokenVerrification: true)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Reports, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [MimetoAuthorise(ModuleName = "Dashboard", Read = (int)MimetoAccessLevelEnum.VIEW)]
        [CacheResponse("InspectionsCompletedBySites")]
        [Route("Organisations/{orgId}/Reports/InspectionsCompletedBySites")]
        public async Task<BaseResponse> GetInspectionsCompletedBySites(int orgId, [FromBody] DashboardReportFilter filter)
        {
            ReportsBLL objReportsBLL = new ReportsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await objReportsBLL.GetInspectionsCompletedBySites(orgId, filter);
        }

        /// <summary>
        /// This action is a GET that takes only the route orgId, so no filter is sent. Its cache
        /// key has a "Data" suffix that the route lacks.
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, TokenVerrification: true)]
        [MimetoAuthorise(ModuleName = "Dashboard", Read = (int)MimetoAccessLevelEnum.VIEW)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Reports, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [CacheResponse("DaysSinceSafetyAlertsReportedData")]
        [Route("Organisations/{orgId}/Reports/DaysSinceSafetyAlertsReported")]
        public async Task<BaseResponse> GetDaysSinceSafetyAlertsReported(int orgId)
        {
            ReportsBLL objReportsBLL = new ReportsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // The BLL receives just the organisation id.
            return await objReportsBLL.GetDaysSinceSafetyAlertsReported(orgId);
        }

        /// <summary>
        /// The cache key "SafetyAlertSiteComparison" is spelled differently from the route segment
        /// SafetyAlertsSiteComparison. Searching for one will not find the other.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, TokenVerrification: true)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Reports, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [CacheResponse("SafetyAlertSiteComparison")]
        [Route("Organisations/{orgId}/Reports/SafetyAlertsSiteComparison")]
        public async Task<BaseResponse> GetSafetyAlertSitesData(int orgId, [FromBody] DashboardReportFilter filter)
        {
            ReportsBLL objReportsBLL = new ReportsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await objReportsBLL.GetSafetyAlertSitesData(orgId, filter);
        }

        /// <summary>
        /// The cache key "InspectionsComparisonBySites" differs from both the route
        /// InspectionByStatuses and the BLL call GetInspectionByStatusesAsync. Look up the key by
        /// its literal, not by route name.
        /// </summary>
        [HttpPost, Authorise(AuthType.TOKEN_VALIDATION, TokenVerrification: true), MimetoAuthorise(ModuleName = "Dashboard", Read = (int)MimetoAccessLevelEnum.VIEW), Route("Organisations/{orgId}/Reports/InspectionByStatuses"), UserOrganisationAccess(ModuleName = ModuleNameEnum.Reports, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [CacheResponse("InspectionsComparisonBySites")]
        public async Task<BaseResponse> GetInspectionStatuses(int orgId, [FromBody] DashboardReportFilter filter)
        {
            ReportsBLL objReportsBLL = new ReportsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await objReportsBLL.GetInspectionByStatusesAsync(orgId, filter);
        }

        /// <summary>
        /// This follows the same shape as the safety alert counterpart: a GET with orgId from the
        /// route only, and a cache key with a "Data" suffix.
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, TokenVerrification: true)]
        [MimetoAuthorise(ModuleName = "Dashboard", Read = (int)MimetoAccessLevelEnum.VIEW)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Reports, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Reports/DaysSinceIncidentsReported")]
        [CacheResponse("DaysSinceIncidentsReportedData")]
        public async Task<BaseResponse> GetDaysSinceIncidentsReported(int orgId)
        {
            ReportsBLL reportBLL = new ReportsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Only the organisation id is forwarded, so the day count is worked out in the BLL.
            return await reportBLL.GetDaysSinceIncidentsReported(orgId);
        }

        /// <summary>
        /// This action is a POST with the filter in the body, cached under a key identical to the
        /// route segment.
        /// </summary>
        [HttpPost, Authorise(AuthType.TOKEN_VALIDATION, TokenVerrification: true), MimetoAuthorise(ModuleName = "Dashboard", Read = (int)MimetoAccessLevelEnum.VIEW), Route("Organisations/{orgId}/Reports/IncidentsComparisonBySites"), UserOrganisationAccess(ModuleName = ModuleNameEnum.Reports, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [CacheResponse("IncidentsComparisonBySites", 15)]
        public async Task<BaseResponse> GetIncidentsComparisonBySites(int orgId, [FromBody] DashboardReportFilter filter)
        {
            ReportsBLL objReportsBLL = new ReportsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await objReportsBLL.GetIncidentsComparisonBySites(orgId, filter);
        }

        /// <summary>
        /// The permit status report binds DashboardReportFilter from the body and uses a cache key
        /// of the same name as the route.
        /// </summary>
        [HttpPost, Authorise(AuthType.TOKEN_VALIDATION, TokenVerrification: true), MimetoAuthorise(ModuleName = "Dashboard", Read = (int)MimetoAccessLevelEnum.VIEW), Route("Organisations/{orgId}/Reports/PermitToWorkByStatuses"), UserOrganisationAccess(ModuleName = ModuleNameEnum.Reports, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [CacheResponse("PermitToWorkByStatuses", 15)]
        public async Task<BaseResponse> GetPermitToWorkByStatuses(int orgId, [FromBody] DashboardReportFilter filter)
        {
            ReportsBLL objReportsBLL = new ReportsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await objReportsBLL.GetPermitToWorkByStatusesAsync(orgId, filter);
        }

        /// <summary>
        /// This GET sibling of the permit report binds the same DashboardReportFilter type from the
        /// query string instead of the body. It carries no CacheResponse attribute.
        /// </summary>
        [HttpGet, Authorise(AuthType.TOKEN_VALIDATION, TokenVerrification: true), MimetoAuthorise(ModuleName = "Dashboard", Read = (int)MimetoAccessLevelEnum.VIEW), Route("Organisations/{orgId}/Reports/PermitToWorkByStatusesAndSites"), UserOrganisationAccess(ModuleName = ModuleNameEnum.Reports, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetPermitToWorkByStatusesAndSites(int orgId, [FromUri] DashboardReportFilter filter)
        {
            ReportsBLL objReportsBLL = new ReportsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await objReportsBLL.GetPermitToWorkByStatusesAndSitesAsync(orgId, filter);
        }

        #region Dashboards

        /// <summary>
        /// The dashboard actions are synchronous and return the BLL's BaseResponse directly.
        /// Creation sets the Create property of MimetoAuthorise instead of Read.
        /// </summary>
        [HttpPost, Authorise(AuthType.TOKEN_VALIDATION, TokenVerrification: true), MimetoAuthorise(ModuleName = "Dashboard", Create = (int)MimetoAccessLevelEnum.ADD), Route("Organisations/{orgId}/Reports/Dashboards"), UserOrganisationAccess(ModuleName = ModuleNameEnum.Reports, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public BaseResponse CreateDashboard(int orgId, [FromBody] DashboardRequest request)
        {
            ReportsBLL objReportsBLL = new ReportsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return objReportsBLL.CreateDashboard(orgId, request);
        }

        /// <summary>
        /// dashboardId is bound from the route and the new content from the body. Like
        /// CreateDashboard, this action sets the Create property of MimetoAuthorise.
        /// </summary>
        [HttpPut, Authorise(AuthType.TOKEN_VALIDATION, TokenVerrification: true), MimetoAuthorise(ModuleName = "Dashboard", Create = (int)MimetoAccessLevelEnum.ADD), Route("Organisations/{orgId}/Reports/Dashboards/{dashboardId}"), UserOrganisationAccess(ModuleName = ModuleNameEnum.Reports, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public BaseResponse UpdateDashboard(int orgId, int dashboardId, [FromBody] DashboardRequest request)
        {
            ReportsBLL objReportsBLL = new ReportsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return objReportsBLL.UpdateDashboard(orgId, dashboardId, request);
        }

        /// <summary>
        /// Deletion takes only route values and sets the Update property of MimetoAuthorise.
        /// </summary>
        [HttpDelete, Authorise(AuthType.TOKEN_VALIDATION, TokenVerrification: true), MimetoAuthorise(ModuleName = "Dashboard", Update = (int)MimetoAccessLevelEnum.ADD), Route("Organisations/{orgId}/Reports/Dashboards/{dashboardId}"), UserOrganisationAccess(ModuleName = ModuleNameEnum.Reports, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public BaseResponse DeleteDashboard(int orgId, int dashboardId)
        {
            ReportsBLL objReportsBLL = new ReportsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // orgId travels together with dashboardId, so the BLL receives both values.
            return objReportsBLL.DeleteDashboard(orgId, dashboardId);
        }

        /// <summary>
        /// GetDashboards and GetDashboardById are both GETs on the same base route. The extra
        /// {dashboardId} segment is what selects the single-dashboard action.
        /// </summary>
        [HttpGet, Authorise(AuthType.TOKEN_VALIDATION, TokenVerrification: true), MimetoAuthorise(ModuleName = "Dashboard", Read = (int)MimetoAccessLevelEnum.VIEW), Route("Organisations/{orgId}/Reports/Dashboards"), UserOrganisationAccess(ModuleName = ModuleNameEnum.Reports, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public BaseResponse GetDashboards(int orgId)
        {
            ReportsBLL objReportsBLL = new ReportsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return objReportsBLL.GetDashboards(orgId);
        }

        [HttpGet, Authorise(AuthType.TOKEN_VALIDATION, TokenVerrification: true), MimetoAuthorise(ModuleName = "Dashboard", Read = (int)MimetoAccessLevelEnum.VIEW), Route("Organisations/{orgId}/Reports/Dashboards/{dashboardId}"), UserOrganisationAccess(ModuleName = ModuleNameEnum.Reports, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public BaseResponse GetDashboardById(int orgId, int dashboardId)
        {
            ReportsBLL objReportsBLL = new ReportsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Both route values go straight to GetDashboardById.
            return objReportsBLL.GetDashboardById(orgId, dashboardId);
        }
        #endregion

        #region Dashboard V2

        /// <summary>
        /// The V2 endpoints check the module "Dashboard V2" rather than "Dashboard". They take
        /// typed request DTOs from the body and carry no CacheResponse attribute.
        /// </summary>
        [HttpPost, Authorise(AuthType.TOKEN_VALIDATION, TokenVerrification: true), MimetoAuthorise(ModuleName = "Dashboard V2", Read = (int)MimetoAccessLevelEnum.VIEW), Route("Organisations/{orgId}/Reports/LaggingIndicatorTrends"), UserOrganisationAccess(ModuleName = ModuleNameEnum.Reports, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetLaggingIndicatorTrends(int orgId, [FromBody] LaggingIndicatorTrendsRequestDto request)
        {
            ReportsBLL reportsBLL = new ReportsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // orgId and the LaggingIndicatorTrendsRequestDto are forwarded as two arguments.
            return await reportsBLL.GetLaggingIndicatorTrendsAsync(orgId, request);
        }

        [HttpPost, Authorise(AuthType.TOKEN_VALIDATION, TokenVerrification: true), MimetoAuthorise(ModuleName = "Dashboard V2", Read = (int)MimetoAccessLevelEnum.VIEW), Route("Organisations/{orgId}/Reports/TableWidget"), UserOrganisationAccess(ModuleName = ModuleNameEnum.Reports, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetTableWidgetData(int orgId, [FromBody] TableWidgetRequestDto request)
        {
            // The table widget request reaches the BLL exactly as bound from the body.
            ReportsBLL reportsBLL = new ReportsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await reportsBLL.GetTableWidgetDataAsync(orgId, request);
        }
        /// <summary>
        /// Although it sits in the V2 region, this action checks the module "Dashboard". quarter
        /// and year arrive as simple query values rather than a filter object, and the response is
        /// cached under "AuditQuarterWiseRemarks".
        /// </summary>
        [HttpGet, Authorise(AuthType.TOKEN_VALIDATION, TokenVerrification: true), MimetoAuthorise(ModuleName = "Dashboard", Read = (int)MimetoAccessLevelEnum.VIEW), Route("Organisations/{orgId}/Reports/AuditQuarterWiseRemarks"), UserOrganisationAccess(ModuleName = ModuleNameEnum.Reports, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [CacheResponse("AuditQuarterWiseRemarks")]
        public async Task<BaseResponse> GetAuditQuarterWiseRemarks(int orgId, [FromUri] string quarter, [FromUri] int year)
        {
            ReportsBLL reportsBLL = new ReportsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // quarter is forwarded as a string and year as an int, and this action does no parsing
            // or range check of its own.
            return await reportsBLL.GetAuditQuarterWiseRemarksAsync(orgId, quarter, year);

        }
        #endregion
    }
}

/*
 * Exposes the KPI module over HTTP: employee and plant KPI masters, lookups, lists, reports,
 * dashboard counts, manual values, daily and monthly site KPI data, and exports. Every action
 * passes its work straight through. It builds a new EmployeeKpiBLL from the connection string
 * named CONNECTION_STRING and CurrentUserDetails, forwards route, query or body values, and
 * returns that layer's BaseResponse unchanged. The controller keeps no state between calls, so no
 * call order is needed here. Access rules are declared as attributes: token validation and
 * organisation access on the route's orgId on every action, and on most actions a KPI module
 * permission, Create for writes and Read for reads.
 */
namespace IncidentReporter.API.Controllers
{
    #region Namespaces

    using System.Threading.Tasks;
    using System.Web.Http;
    using DAL.Models;
    using Handlers;
    using Models;
    using BLL;
    using System.Runtime.Caching;
    using System.Collections.Generic;
    using System.Linq;
    using System;
    using System.Transactions;
    #endregion

    /// <summary>
    /// CurrentUserDetails is inherited from BaseController rather than declared here. The class has
    /// no fields, so each action builds its own business object and shares nothing with other
    /// requests.
    /// </summary>
    public class EmployeeKpiController : BaseController
    {
        /// <summary>
        /// Create Kpi API for User and Plant
        /// </summary>
        /// <param name="orgId">Org Id</param>
        /// <param name="request">Request</param>
        /// <returns></returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [MimetoAuthorise(ModuleName = "KPI", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.KPI, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisation/{orgId}/KPI/EmployeeMaster")]
        public async Task<BaseResponse> CreateKpiMaster(int orgId, [FromBody]UserKpiMasterRequestDTO request)
        {
            // Creates an employee KPI master for the organisation in the route. The JSON body
            // binds to UserKpiMasterRequestDTO, and all handling happens inside
            // EmployeeKpiBLL.CreateKpiMaster, whose response is returned as is.
            return await new EmployeeKpiBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails).CreateKpiMaster(orgId, request);
        }

        /// <summary>
        /// Update Employee KPI API
        /// </summary>
        /// <param name="orgId">Organisation ID</param>
        /// <param name="masterId">ID of record to update</param>
        /// <param name="request">Request</param>
        /// <returns>Response</returns>
        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [MimetoAuthorise(ModuleName = "KPI", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.KPI, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisation/{orgId}/KPI/EmployeeMaster/{masterId}")]
        public async Task<BaseResponse> UpdateKpiMaster(int orgId, int masterId, [FromBody]UserKpiMasterUpdateDTO request)
        {
            // Both orgId and masterId come from the path, and the changes arrive as a
            // UserKpiMasterUpdateDTO body. This action uses the same Create permission as the
            // create action, so any caller allowed to create is also allowed to update.
            return await new EmployeeKpiBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails).UpdateKpiMaster(orgId, masterId, request);
        }

        /// <summary>
        /// Create Plant Kpi API
        /// </summary>
        /// <param name="orgId">Org Id</param>
        /// <param name="request">Request</param>
        /// <returns></returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [MimetoAuthorise(ModuleName = "KPI", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.KPI, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisation/{orgId}/KPI/PlantMaster")]
        public async Task<BaseResponse> CreatePlantKpiMaster(int orgId, [FromBody]PlantKpiMasterRequestDTO request)
        {
            // Plant counterpart of CreateKpiMaster. It has the same Create permission and route
            // shape, but sits under PlantMaster and hands a PlantKpiMasterRequestDTO body to
            // CreatePlantKpiMaster.
            return await new EmployeeKpiBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails).CreatePlantKpiMaster(orgId, request);
        }

        /// <summary>
        /// Update Plant KPI API
        /// </summary>
        /// <param name="orgId">Organisation ID</param>
        /// <param name="masterId">ID of record to update</param>
        /// <param name="request">Request</param>
        /// <returns>Response</returns>
        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [MimetoAuthorise(ModuleName = "KPI", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.KPI, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisation/{orgId}/KPI/PlantMaster/{masterId}")]
        public async Task<BaseResponse> UpdatePlantKpiMaster(int orgId, int masterId, [FromBody]PlantKpiMasterUpdateDTO request)
        {
            // Plant counterpart of UpdateKpiMaster: a PUT to PlantMaster/{masterId}, with orgId
            // and masterId taken from the path and the changes in a PlantKpiMasterUpdateDTO body.
            return await new EmployeeKpiBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails).UpdatePlantKpiMaster(orgId, masterId, request);
        }

        /// <summary>
        /// Get KPI Lookup
        /// </summary>
        /// <param name="orgId">Org Id</param>
        /// <returns></returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [MimetoAuthorise(ModuleName = "KPI", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.KPI, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisation/{orgId}/KPI/EmployeeMasterLookup")]
        public async Task<BaseResponse> GetUserKpiLookup(int orgId)
        {
            // Only orgId is forwarded, so nothing else in the request can change the employee
            // lookup that comes back.
            return await new EmployeeKpiBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails).GetUserKpiLookupAsync(orgId);
        }

        /// <summary>
        /// Get KPI Details
        /// </summary>
        /// <param name="orgId">Org Id</param>
        /// <param name="kpiMasterId">KPI Master Id</param>
        /// <returns></returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [MimetoAuthorise(ModuleName = "KPI", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.KPI, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisation/{orgId}/KPI/EmployeeMaster/{kpiMasterId}")]
        public async Task<BaseResponse> GetUserKpiMasterDetails(int orgId, int kpiMasterId)
        {
            // Shares the EmployeeMaster/{id} path with the employee update and differs only by
            // verb (GET here, PUT there). A POST to EmployeeMaster/List reaches the list action
            // instead, because both its verb and its literal segment differ.
            return await new EmployeeKpiBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails).GetUserKpiMasterDetailsAsync(orgId, kpiMasterId);
        }

        /// <summary>
        /// Get KPI master list
        /// </summary>
        /// <param name="filter">filter</param>
        /// <param name="orgId">Org Id</param>
        /// <returns></returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [MimetoAuthorise(ModuleName = "KPI", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.KPI, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisation/{orgId}/KPI/EmployeeMaster/List")]
        public BaseResponse GetUserKpiMasterList(int orgId, [FromBody] UserKpiMasterFilterDTO filter)
        {
            // Runs synchronously, unlike most actions here. It passes its arguments as (filter,
            // orgId), the reverse of the order the other actions use, so keep that order if the
            // call changes. A POST is used for this read so the filter can travel as a JSON body.
            return new EmployeeKpiBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails).GetAllUserKpiMasters(filter, orgId);
        }

        /// <summary>
        /// Get all month's KPI ratings for the User
        /// </summary>
        /// <param name="orgId">org Id</param>
        /// <param name="userId">User Id</param>
        /// <param name="kpiMasterId">kpiMasterId</param>
        /// <returns></returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [MimetoAuthorise(ModuleName = "KPI", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.KPI, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisation/{orgId}/Users/{userId}/Kpis")]
        public BaseResponse GetUserKpiSummary(int orgId, int userId, [FromUri] int kpiMasterId)
        {
            // orgId and userId come from the path under Users rather than KPI, and kpiMasterId
            // comes from the query string through FromUri. For example,
            // Organisation/5/Users/12/Kpis?kpiMasterId=3 forwards 5, 12 and 3. The call is
            // synchronous.
            return new EmployeeKpiBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails).GetUserKpiSummary(orgId, userId, kpiMasterId);
        }

        /// <summary>
        /// Get Plant KPI Lookup
        /// </summary>
        /// <param name="orgId">Org Id</param>
        /// <param name="isDailyComputed">True/False</param>
        /// <returns></returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [MimetoAuthorise(ModuleName = "KPI", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.KPI, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisation/{orgId}/KPI/PlantMasterLookup")]
        public async Task<BaseResponse> GetPlantKpiLookup(int orgId, [FromUri] bool? isDailyComputed = null)
        {
            // isDailyComputed is an optional query value. When the query omits it, the default
            // null reaches GetPlantKpiLookupAsync unchanged instead of being turned into true or
            // false here.
            return await new EmployeeKpiBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails).GetPlantKpiLookupAsync(orgId, isDailyComputed);
        }

        /// <summary>
        /// Get KPI Details
        /// </summary>
        /// <param name="orgId">Org Id</param>
        /// <param name="kpiMasterId">KPI Master Id</param>
        /// <returns></returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [MimetoAuthorise(ModuleName = "KPI", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.KPI, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisation/{orgId}/KPI/PlantMaster/{kpiMasterId}")]
        public async Task<BaseResponse> GetPlantKpiMasterDetails(int orgId, int kpiMasterId)
        {
            // Plant counterpart of GetUserKpiMasterDetails: a GET on PlantMaster/{kpiMasterId},
            // sharing that path with the plant update, which uses PUT.
            return await new EmployeeKpiBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails).GetPlantKpiMasterDetailsAsync(orgId, kpiMasterId);
        }

        /// <summary>
        /// Get KPI Plant master List
        /// </summary>
        /// <param name="filter">filter</param>
        /// <param name="orgId">Org Id</param>
        /// <returns></returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [MimetoAuthorise(ModuleName = "KPI", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.KPI, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisation/{orgId}/KPI/PlantMaster/List")]
        public BaseResponse GetPlantKpiMasterList(int orgId, [FromBody] PlantKpiMasterFilterDTO filter)
        {
            // Synchronous like the employee list, and like it passes its arguments to
            // GetAllPlantKpiMasters in the order (filter, orgId).
            return new EmployeeKpiBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails).GetAllPlantKpiMasters(filter, orgId);
        }

        /// <summary>
        /// Get Base Plant master Report
        /// </summary>
        /// <param name="filter">filter</param>
        /// <param name="orgId">Org Id</param>
        /// <returns></returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [MimetoAuthorise(ModuleName = "KPI", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.KPI, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisation/{orgId}/KPI/PlantMaster/Report")]
        public async Task<BaseResponse> GetPlantMasterReport(int orgId, [FromBody] PlantSiteReport filter)
        {
            // Reports over plant masters as a whole. The body binds to PlantSiteReport, the same
            // filter type GetPlantKPIReport takes, but no single KPI master id is given here.
            return await new EmployeeKpiBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails).GetPlantMasterReport(orgId, filter);
        }

        /// <summary>
        /// Get Plant Kpi Masters Dropdown
        /// </summary>
        /// <returns>Response with Plant Kpi Masters</returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.KPI, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisation/{orgId}/KPI/PlantMasterDropdown")]
        public async Task<BaseResponse> GetPlantKpiMasterDropdown(int orgId, KpiDropdownFilter filter)
        {
            // KpiDropdownFilter has no FromBody, but Web API binds complex types from the body by
            // default. The business call is synchronous and its result is returned directly, so
            // the task is already complete when the method returns. The attributes here are token
            // validation and organisation access; no MimetoAuthorise module permission is
            // declared.
            return new EmployeeKpiBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails).GetPlantKpiMasterDropdown(orgId, filter);
        }

        /// <summary>
        /// Get Employee Kpi Master List all / Active
        /// </summary>
        /// <param name="filter">filter</param>
        /// <returns></returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.KPI, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisation/{orgId}/KPI/EmployeeMasterDropdown")]
        public async Task<BaseResponse> GetEmployeeKpiMasterDropdown(int orgId, KpiDropdownFilter filter)
        {
            // Employee counterpart of the plant dropdown. It has the same default body binding,
            // the same synchronous call inside an async method, and the same two access attributes
            // without a module permission.
            return new EmployeeKpiBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails).GetEmployeeKpiMasterDropdown(orgId, filter);
        }

        /// <summary>
        /// Get Employee Report
        /// </summary>
        /// <param name="filter">filter</param>
        /// <param name="orgId">Org Id</param>
        /// <returns></returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [MimetoAuthorise(ModuleName = "KPI", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.KPI, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisation/{orgId}/KPI/EmployeeMaster/Ratings")]
        public async Task<BaseResponse> GetEmployeeRatingReport(int orgId, [FromUri] EmployeeKpiRatingFilter filter)
        {
            // The complex filter on this GET is bound from the query string through FromUri, so
            // each EmployeeKpiRatingFilter property is read from a query parameter of the same
            // name. The literal Ratings segment takes precedence over the
            // EmployeeMaster/{kpiMasterId} route, which is also a GET.
            return await new EmployeeKpiBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails).GetEmployeeRatingReport(orgId, filter);
        }

        /// <summary>
        /// Get Plant KPI counts for Dashboard
        /// </summary>
        /// <param name="orgId">Organisation Id</param>
        /// <param name="siteId">Site Id</param>
        /// <returns>Response</returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [MimetoAuthorise(ModuleName = "KPI", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.KPI, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/KPI/PlantMaster/Site/{siteId}/Counts")]
        public async Task<BaseResponse> GetDashboardPlantMasterKpiCounts(int orgId, int siteId)
        {
            // This route starts with plural Organisations, as do Sites/Counts and the two
            // Summary/Export routes; the other routes use the singular. Both the organisation and
            // the single site whose plant KPI counts are returned come from the path.
            return await new EmployeeKpiBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails).GetPlantKpiDashboardAsync(orgId, siteId);
        }

        /// <summary>
        /// Get Plant KPI Counts for Sites for Dashboard
        /// </summary>
        /// <param name="orgId">Organisation Id</param>
        /// <param name="request">Request (Site Ids in JSON payload)</param>
        /// <returns>Response</returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [MimetoAuthorise(ModuleName = "KPI", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.KPI, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/KPI/PlantMaster/Sites/Counts")]
        public async Task<BaseResponse> GetDashboardPlantMasterKpiCountsForSites(int orgId, [FromBody]PlantKpiDashboardRequest request)
        {
            // Multi-site version of the site counts action. Only request.SiteIds is forwarded, so
            // other properties of PlantKpiDashboardRequest have no effect here. With no body,
            // request is null and reading SiteIds throws a NullReferenceException before the
            // business layer is reached.
            return await new EmployeeKpiBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails).GetPlantKpiDashboardForSitesAsync(orgId, request.SiteIds);
        }

        /// <summary>
        /// Get Plant KPI Report
        /// </summary>
        /// <param name="filter">filter</param>
        /// <param name="orgId">Org Id</param>
        /// <returns></returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [MimetoAuthorise(ModuleName = "KPI", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.KPI, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisation/{orgId}/KPI/PlantKPI/{kpiMasterId}/Report")]
        public async Task<BaseResponse> GetPlantKPIReport(int orgId, int kpiMasterId, [FromBody] PlantSiteReport filter)
        {
            // Report for one plant KPI. Unlike GetPlantMasterReport, it also takes kpiMasterId
            // from the path, with the same PlantSiteReport filter in the body.
            return await new EmployeeKpiBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails).GetPlantKPIReport(orgId, kpiMasterId, filter);
        }

        /// <summary>
        /// Gets the KPI Report For Export
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="exportFilter"></param>
        /// <returns></returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "KPI", Read = 2)]
        [Route("Organisations/{orgId}/PlantKPI/Summary/Export")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.KPI, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> ExportPlantKPISummary(int orgId, [FromBody] ExportPlantSiteReport exportFilter)
        {
            // Export actions pass true as a second argument to Authorise, which the non-export
            // actions don't. The filter arrives as an ExportPlantSiteReport body, and the route
            // sits under Organisations/{orgId}/PlantKPI rather than the KPI segment.
            return await new EmployeeKpiBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails).ExportPlantKPISummary(orgId, exportFilter);
        }

        /// <summary>
        /// Gets the KPI Report For Export
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="exportFilter"></param>
        /// <returns></returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "KPI", Read = 2)]
        [Route("Organisations/{orgId}/EmployeeKPI/Summary/Export")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.KPI, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> ExportEmployeeKPISummary(int orgId, [FromBody] ExportEmployeeKpiRatingFilter exportFilter)
        {
            // Employee counterpart of the plant summary export. It has the same Authorise
            // arguments and plural route prefix, and takes an ExportEmployeeKpiRatingFilter body.
            return await new EmployeeKpiBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails).ExportEmployeeKPISummary(orgId, exportFilter);
        }

        /// <summary>
        /// Get Employee Kpi Users API
        /// </summary>
        /// <param name="orgId">Organisation Id</param>
        /// <param name="kpiMasterId">KPI Master Id</param>
        /// <returns>.Net Object</returns>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.KPI, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [MimetoAuthorise(ModuleName = "KPI", Read = 2)]
        [Route("Organisation/{orgId}/KPI/EmployeeKpi/{kpiMasterId}/Users")]
        public async Task<BaseResponse> GetEmployeeKpiUserDropDownAsync(int orgId, int kpiMasterId)
        {
            // Forwards orgId and kpiMasterId from the path to GetEmployeeKpiUserDropDownAsync. The
            // segment here is EmployeeKpi rather than EmployeeMaster, so this route does not
            // compete with the master routes.
            return await new EmployeeKpiBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails).GetEmployeeKpiUserDropDownAsync(orgId, kpiMasterId);
        }

        #region Dashboard API
        /// <summary>
        /// Get Average KPI Ratings
        /// </summary>
        /// <param name="orgId">Org Id</param>
        /// <param name="filter">filter</param>
        /// <returns>.Net Object</returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [MimetoAuthorise(ModuleName = "KPI", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.KPI, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisation/{orgId}/KPI/PlantMaster/AverageRatings")]
        public async Task<BaseResponse> GetPlantMasterAverageRatings(int orgId, [FromBody]PlantKpiAverageReportFilterDto filter)
        {
            // First of the dashboard group. Plant average ratings are read with a POST so the
            // PlantKpiAverageReportFilterDto can travel as a JSON body, and orgId is forwarded
            // with it.
            return await new EmployeeKpiBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails).GetPlantMasterAverageRatings(orgId, filter);
        }

        /// <summary>
        /// Update User KPI Lookup API
        /// </summary>
        /// <param name="orgId">Org Id</param>
        /// <param name="request">Request consisting the List of KPI Manual Lookups</param>
        /// <returns>.Net</returns>
        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [MimetoAuthorise(ModuleName = "KPI", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.KPI, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisation/{orgId}/EmployeeKpi/ManualLookup")]
        public async Task<BaseResponse> UpdateUserKPIManualLookup(int orgId, [FromBody] List<KpiManualLookupDTO> request)
        {
            // Takes a JSON array of KpiManualLookupDTO and forwards the whole list in one call to
            // UpdateManualKpiValues. An empty array arrives there as an empty list, and a missing
            // body as null.
            return await new EmployeeKpiBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails).UpdateManualKpiValues(orgId, request);
        }

        /// <summary>
        /// Export Sites Kpi API
        /// </summary>
        /// <param name="orgId">Organisation ID</param>
        /// <param name="request">filter</param>
        /// <returns>.Net object</returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "KPI", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.KPI, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisation/{orgId}/KPI/DailySiteKpi/Export")]
        public async Task<BaseResponse> ExportDailySiteKpiAsync(int orgId, [FromBody] DailySiteKpiDataFilterDTO request)
        {
            // Daily site KPI export. It uses the same DailySiteKpiDataFilterDTO as the daily read
            // and the Authorise variant with true, like the other exports. Unlike the read, it
            // also forwards orgId to the business layer.
            return await new EmployeeKpiBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails).ExportDailySiteKpiAsync(orgId, request);
        }

        /// <summary>
        /// Get Sites Kpi API
        /// </summary>
        /// <param name="orgId">Organisation ID</param>
        /// <param name="request">filter</param>
        /// <returns>.Net object</returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [MimetoAuthorise(ModuleName = "KPI", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.KPI, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisation/{orgId}/GetDailySiteKpi")]
        public async Task<BaseResponse> GetDailySiteKpiAsync(int orgId, [FromBody] DailySiteKpiDataFilterDTO request)
        {
            // Only the body reaches GetDailySiteKpiDataAsync. The route's orgId is named in
            // UserOrganisationAccess but is not passed on. ConfigureAwait(false) means the
            // continuation need not resume on the captured request context, and nothing but the
            // return follows the await.
            return await new EmployeeKpiBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails).GetDailySiteKpiDataAsync(request).ConfigureAwait(false);
        }

        /// <summary>
        /// Update Site Kpi API
        /// </summary>
        /// <param name="orgId">Organisation ID</param>
        /// <param name="request">Site Value</param>
        /// <returns>Net. Object</returns>
        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [MimetoAuthorise(ModuleName = "KPI", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.KPI, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisation/{orgId}/UpdateDailySiteKpi")]
        public async Task<BaseResponse> UpdateDailySiteKpiAsync(int orgId, [FromBody] DailySiteKpiUpdateDTO request)
        {
            // As with the daily read, orgId appears only in the route and the
            // UserOrganisationAccess attribute. The update call receives just the
            // DailySiteKpiUpdateDTO body.
            return await new EmployeeKpiBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails).UpdateDailySiteKpiDataAsync(request);
        }

        /// <summary>
        /// Update Plant KPI Lookup API
        /// </summary>
        /// <param name="orgId">Org Id</param>
        /// <param name="request">Request consisting the List of KPI Manual Lookups</param>
        /// <returns>.Net</returns>
        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [MimetoAuthorise(ModuleName = "KPI", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.KPI, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisation/{orgId}/PLantKpi/ManualLookup")]
        public async Task<BaseResponse> UpdatePLantKPIManualLookup(int orgId, [FromBody] List<PlantKpiManualLookupDTO> request)
        {
            // Plant counterpart of the employee manual lookup update. It forwards orgId and the
            // whole list of PlantKpiManualLookupDTO in one call to UpdateManualPlantKpiValues.
            return await new EmployeeKpiBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails).UpdateManualPlantKpiValues(orgId, request);
        }

        /// <summary>
        /// Get Sites Kpi API
        /// </summary>
        /// <param name="orgId">Organisation ID</param>
        /// <param name="request">filter</param>
        /// <returns>.Net object</returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.KPI, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [MimetoAuthorise(ModuleName = "KPI", Read = 2)]
        [Route("Organisation/{orgId}/GetMonthlySiteKpi")]
        public async Task<BaseResponse> GetMonthlySiteKpiAsync(int orgId, [FromBody] MonthlySiteKpiDataFilterDTO request)
        {
            // Monthly counterpart of GetDailySiteKpiAsync. Only the MonthlySiteKpiDataFilterDTO
            // body is forwarded, with the same ConfigureAwait(false) on the awaited call.
            return await new EmployeeKpiBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails).GetMonthlySiteKpiDataAsync(request).ConfigureAwait(false);
        }

        /// <summary>
        /// Update Site Kpi API
        /// </summary>
        /// <param name="orgId">Organisation ID</param>
        /// <param name="request">Site Value</param>
        /// <returns>Net. Object</returns>
        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [MimetoAuthorise(ModuleName = "KPI", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.KPI, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisation/{orgId}/UpdateMonthlySiteKpi")]
        public async Task<BaseResponse> UpdateMonthlySiteKpiAsync(int orgId, [FromBody] MonthlySiteKpiUpdateDTO request)
        {
            // Monthly counterpart of the daily update: a PUT whose MonthlySiteKpiUpdateDTO body is
            // the only value passed to UpdateMonthlySiteKpiDataAsync.
            return await new EmployeeKpiBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails).UpdateMonthlySiteKpiDataAsync(request);
        }

        /// <summary>
        /// Export Monthly Site Kpi Report API
        /// </summary>
        /// <param name="orgId">Organisation ID</param>
        /// <param name="request">filter</param>
        /// <returns>.Net object</returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [Route("Organisation/{orgId}/KPI/MonthlySiteKpi/Export")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.KPI, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [MimetoAuthorise(ModuleName = "KPI", Read = 2)]
        public async Task<BaseResponse> ExportMonthlySiteKpiAsync(int orgId, [FromBody] MonthlySiteKpiDataFilterDTO request)
        {
            // Exports monthly site KPI data with the same filter type as the monthly read. Unlike
            // that read, it also forwards orgId, and it uses the Authorise variant with true, as
            // the other export actions do.
            return await new EmployeeKpiBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails).ExportMonthlySiteKpiAsync(orgId, request);
        }
        #endregion
    }
}

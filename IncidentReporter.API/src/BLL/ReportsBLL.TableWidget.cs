/*
 * Builds two dashboard reports and their supporting lookups, all scoped to an organisation and to
 * the sites the current user can access. The permit-to-work report checks the organisation,
 * narrows the requested sites to accessible ones and takes "today" in the organisation's time
 * zone. It then sums per-site repository row counts into status buckets. The table widget
 * validates the request, site access and enabled modules, fetches raw rows, then counts them per
 * site by category (split into reportable and non-reportable) and by department, resolving ids to
 * names through helper lookups. Failures are logged and returned as an error status on the
 * BaseResponse rather than thrown to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using System.Threading.Tasks;
using System.Web;
using Amazon.S3;
using System.Data;

namespace IncidentReporter.API.BLL
{
    public partial class ReportsBLL : BaseBLL
    {
        // PTW reports (status-bucketed, grouped by site)
        public async Task<BaseResponse> GetPermitToWorkByStatusesAndSitesAsync(int orgId, DashboardReportFilter filter)
        {
            // The response starts as Success, and each early exit below overwrites only the fields
            // it needs before returning.
            var response = new BaseResponse(ResponseStatus.Success);
            try
            {
                var orgRepo = new OrganisationRepo(_connectionString);
                var org = await orgRepo.GetOrgById(orgId);
                // A missing organisation is reported as Fail with a 404, unlike the Error status
                // used by the catch block.
                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.Status = ResponseStatus.Fail;
                    response.ErrorCode = ErrorCode.InvalidArguments;
                    response.HttpStatusCode = 404;
                    return response;
                }

                // Sites (param or all user-accessible)
                var incidentsRepo = new IncidentsRepo(_connectionString);
                // No accessible sites is not an error: the caller gets Success with an empty list,
                // which also skips the time zone and repository work.
                var userSiteIds = incidentsRepo.GetUserAccessibleSites(orgId, _currentUserDetails.CurentUserId);
                if (userSiteIds == null || !userSiteIds.Any())
                {
                    response.Data = new GenericResponse<List<PtwCountsDto>>(new List<PtwCountsDto>());
                    response.Status = ResponseStatus.Success;
                    return response;
                }

                // A null filter or an empty SiteIds list means every accessible site is queried.
                var siteIds = filter?.SiteIds;
                if (siteIds == null || !siteIds.Any())
                {
                    siteIds = userSiteIds;
                }
                else
                {
                    // Requested sites are intersected with accessible ones, keeping the requested
                    // order. For example, requested [3, 8] with accessible [3, 5] gives [3], and
                    // requested [8] alone gives an empty list and an empty Success result.
                    siteIds = siteIds.Where(id => userSiteIds.Contains(id)).ToList();
                    if (!siteIds.Any())
                    {
                        response.Data = new GenericResponse<List<PtwCountsDto>>(new List<PtwCountsDto>());
                        response.Status = ResponseStatus.Success;
                        return response;
                    }
                }

                // "Today" based on org timezone
                var tz = TimeZoneInfo.FindSystemTimeZoneById(new OrganisationRepo(_connectionString).GetTimeZoneByOrgId(orgId));
                // ConvertTimeFromUtc followed by .Date gives local midnight. For example, 23:30
                // UTC on day 1 in a UTC+2 organisation is 01:30 on day 2 locally, so todayStart is
                // day 2 at 00:00.
                var todayStart = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, tz).Date;
                // Each returned row carries a site, a status id and a Count, so one site can span
                // several rows.
                var results = await _repo.GetActivePermitToWorkByStatusesAndSitesRowsAsync(orgId, siteIds, todayStart);

                // Status buckets
                var requestedStatusIds = new List<int> { 3 };
                // Each status id belongs to at most one bucket. A status in none of the lists adds
                // to no bucket and is also left out of TotalPtws.
                var pendingStatusIds = new List<int> { 2, 1, 5, 9, 10, 12, 13, 14, 15, 17, 19, 21 };
                var liveStatusIds = new List<int> { 4, 11, 18, 8 };
                var abandonedStatusIds = new List<int> { 22 };

                // Rows are grouped on the site id and name together. For example, rows (site 1,
                // status 3, Count 2), (site 1, status 4, Count 5) and (site 1, status 99, Count 7)
                // give Requested 2, Live 5 and Total 7, because status 99 is in no list.
                var data = results
                    .GroupBy(r => new { r.SiteId, r.SiteName })
                    .Select(g => new PtwCountsDto
                    {
                        SiteId = g.Key.SiteId,
                        SiteName = g.Key.SiteName,
                        RequestedPtws = g.Where(x => requestedStatusIds.Contains(x.PtwStatusId)).Sum(x => x.Count),
                        PendingPtws = g.Where(x => pendingStatusIds.Contains(x.PtwStatusId)).Sum(x => x.Count),
                        LivePtws = g.Where(x => liveStatusIds.Contains(x.PtwStatusId)).Sum(x => x.Count),
                        AbandonedPtws = g.Where(x => abandonedStatusIds.Contains(x.PtwStatusId)).Sum(x => x.Count),
                        TotalPtws = g.Where(x =>
                                       requestedStatusIds.Contains(x.PtwStatusId) ||
                                       pendingStatusIds.Contains(x.PtwStatusId) ||
                                       liveStatusIds.Contains(x.PtwStatusId) ||
                                       abandonedStatusIds.Contains(x.PtwStatusId))
                                   .Sum(x => x.Count)
                    })
                    .OrderBy(x => x.SiteName)
                    .ToList();

                response.Status = ResponseStatus.Success;
                response.Data = new GenericResponse<List<PtwCountsDto>>(data);
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetPermitToWorkByStatusesAndSitesAsync");
                // Unlike the table widget, this report puts the exception's own message into the
                // response.
                response.Message = ex.Message;
                response.Status = ResponseStatus.Error;
            }

            return response;
        }

        /// <summary>
        /// Rewrites the filter's dates in place: StartDate becomes the UTC instant of local
        /// midnight and EndDate the UTC instant of the last tick of its local day. Either date is
        /// left untouched when null.
        /// </summary>
        private void ConvertReportsFilterDatesToUtc(ReportsFilter reportsFilter)
        {
            var timeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById(new OrganisationRepo(_conn).GetTimeZoneByOrgId(reportsFilter.OrgId));

            // For an organisation at UTC+2, a StartDate of 5 March becomes 4 March 22:00 UTC.
            if (reportsFilter.StartDate != null)
            {
                var startDate = reportsFilter.StartDate.Value.Date; // Start of the day in local time
                reportsFilter.StartDate = TimeZoneInfo.ConvertTimeToUtc(startDate, timeZoneInfo); // Convert to UTC
            }

            // With the same UTC+2 zone, an EndDate of 5 March becomes 5 March 23:59:59.9999999
            // local, which is 21:59:59.9999999 UTC.
            if (reportsFilter.EndDate != null)
            {
                var endDate = reportsFilter.EndDate.Value.Date.AddDays(1).AddTicks(-1); // End of the day in local time
                reportsFilter.EndDate = TimeZoneInfo.ConvertTimeToUtc(endDate, timeZoneInfo); // Convert to UTC
            }
        }

        /// <summary>
        /// Returns true only when an entry in the organisation's PageFlags JSON array has an
        /// mimetoModuleId equal to the Dashboard module and an EnableSafetyAlertV2 value that converts
        /// to true. When several entries match, the first one wins.
        /// </summary>
        public async Task<bool> GetEnableSafetyAlertV2FlagAsync(int orgId)
        {
            // Get PageFlags from organisation preferences
            var orgRepo = new OrganisationRepo(_conn);
            // PageFlags is read from these preferences as a JSON array of objects.
            var orgPreferences = await orgRepo.GetOrganisationPreferences(orgId);

            // Get Dashboard module ID
            var taltetorRepo = new TaltetorRepo(_conn);
            // Newtonsoft deserialises JSON integers held in an object dictionary as Int64, which
            // is why the entry's mimetoModuleId goes through Convert.ToInt32 before it is compared
            // with this id.
            var moduleId = taltetorRepo.GetMimetoModuleIdByModuleName("Dashboard");

            // Parse PageFlags
            var pageFlags = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(orgPreferences.PageFlags);

            // Find flag for the Dashboard module
            var pageFlag = pageFlags
                .FirstOrDefault(p => p.ContainsKey("mimetoModuleId") && Convert.ToInt32(p["mimetoModuleId"]) == moduleId && p.ContainsKey("EnableSafetyAlertV2"));

            // Return true if found and enabled, default false if not found or not enabled
            return pageFlag != null && Convert.ToBoolean(pageFlag["EnableSafetyAlertV2"]);
        }

        /// <summary>
        /// Checks run in a fixed order: request present, SiteId present, Modules present, module
        /// ids initialised, organisation exists, dashboard access, site access, then enabled
        /// modules. The first check that fails decides the status code (400, 404 or 403).
        /// </summary>
        public async Task<BaseResponse> GetTableWidgetDataAsync(int orgId, TableWidgetRequestDto request)
        {
            var response = new BaseResponse(ResponseStatus.Success);

            try
            {
                // Missing input is reported as Error with a 400, while a missing organisation
                // below is reported as Fail with a 404.
                if (request == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Invalid input Request";
                    response.HttpStatusCode = 400;
                    return response;
                }
                if (!request.SiteId.HasValue)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "SiteId is Required";
                    response.HttpStatusCode = 400;
                    return response;
                }

                // Validate Modules
                if (request.Modules == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Modules parameter is required.";
                    response.HttpStatusCode = 400;
                    return response;
                }

                // Initialize module IDs if needed to ensure null safety
                await EnsureModuleIdsInitializedAsync();

                // Validate organization exists first
                var orgRepo = new OrganisationRepo(_connectionString);
                var org = await orgRepo.GetOrgById(orgId);
                if (org == null)
                {
                    response.Status = ResponseStatus.Fail;
                    response.ErrorCode = ErrorCode.InvalidArguments;
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    return response;
                }

                // A false result stops the request with a 403 before any site lookup is made.
                var pageAccessValidatedResult = await IsDashboardV2EnabledForOrg(orgId);


                if (pageAccessValidatedResult == false)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "You are not part of the requested organisation";
                    response.HttpStatusCode = 403;
                    return response;
                }

                // Get user accessible sites for the organization
                var incidentsRepo = new IncidentsRepo(_connectionString);
                var userSiteIds = incidentsRepo.GetUserAccessibleSites(orgId, _currentUserDetails.CurentUserId);
                // This check comes before the site-access check, so a user with no accessible
                // sites gets Success with an empty list rather than a 403.
                if (userSiteIds == null || !userSiteIds.Any())
                {
                    response.Data = new List<TableWidgetResponseDto>();
                    return response;
                }

                // Validate the requested site is accessible
                if (!userSiteIds.Contains(request.SiteId.Value))
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "You are not part of the requested organisation";
                    response.HttpStatusCode = 403;
                    return response;
                }

                // Only the single validated site is queried, even though the repository call
                // accepts a list.
                var siteIdsToQuery = new List<int> { request.SiteId.Value };

                // Handle modules - mandatory from FE
                var moduleIds = request.Modules.Count == 0 ? new List<int>() : request.Modules;

                // Get only the requested modules that are enabled
                var enabledModules = await GetEnabledModulesForOrg(orgId, moduleIds);
                // Requested modules that the organisation has not enabled are dropped. If none are
                // left, the result is Success with an empty list and no data query is made.
                if (enabledModules == null || enabledModules.Count == 0)
                {
                    response.Data = new List<TableWidgetResponseDto>();
                    return response;
                }

                // An unset SelectedMonth, which is DateTime's default minimum value, falls back to
                // today's date in UTC, not in the organisation's time zone.
                var selectedDate = request.SelectedMonth != default
      ? request.SelectedMonth.Date
      : DateTime.UtcNow.Date;

                // Get raw data
                var rawData = await _repo.GetTableWidgetDataAsync(
                    orgId,
                    siteIdsToQuery,
                    enabledModules,
                    selectedDate);

                // Transform data to frontend format
                var tableData = await TransformTableWidgetData(orgId, rawData);
                // Data holds the list directly here, whereas the permit-to-work report wraps its
                // list in GenericResponse.
                response.Data = tableData;
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetTableWidgetDataAsync");
                // The client gets a fixed message, and the exception details go only to the log.
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }

            return response;
        }

        /// <summary>
        /// Site, category and department names are fetched once for the whole data set before the
        /// loop, so each row needs only dictionary lookups. Missing names fall back to "Unknown …"
        /// placeholder strings instead of failing.
        /// </summary>
        private async Task<List<TableWidgetResponseDto>> TransformTableWidgetData(int orgId, List<TableWidgetRawDataDto> rawData)
        {
            if (rawData == null || rawData.Count == 0)
            {
                return new List<TableWidgetResponseDto>();
            }

            // Get site names
            var siteIds = rawData.Select(r => r.SiteId).Distinct().ToList();
            var siteNames = await GetSiteNamesAsync(orgId, siteIds);

            // Get category names for all modules in the data
            var categoryNames = await GetCategoryNamesAsync(orgId, rawData);

            // Get department names
            var departmentNames = await GetDepartmentNamesAsync(orgId, rawData);

            // Group by site and aggregate the data
            var groupedBySite = rawData.GroupBy(r => r.SiteId);
            var consolidatedResult = new List<TableWidgetResponseDto>();

            foreach (var siteGroup in groupedBySite)
            {
                var siteId = siteGroup.Key;
                // If the site lookup failed or did not return this site, its row is still produced
                // under the name "Unknown Site".
                var siteName = siteNames.ContainsKey(siteId) ? siteNames[siteId] : "Unknown Site";

                // Aggregate data for this site
                var aggregatedData = new TableWidgetResponseDto
                {
                    SiteId = siteId,
                    SiteName = siteName,
                    Reportable = new ReportableData(),
                    NonReportable = new ReportableData()
                };

                // Separate dictionaries for Reportable and Non-Reportable counting
                var reportableTypeCounts = new Dictionary<int, int>();
                var reportableTypeNames = new Dictionary<int, string>();
                // Category ids are paired with their module id, so the same category id under two
                // modules is counted separately.
                var reportableCategoryCounts = new Dictionary<Tuple<int, int>, int>();
                var reportableCategoryNames = new Dictionary<Tuple<int, int>, string>();

                var nonReportableTypeCounts = new Dictionary<int, int>();
                var nonReportableTypeNames = new Dictionary<int, string>();
                var nonReportableCategoryCounts = new Dictionary<Tuple<int, int>, int>();
                var nonReportableCategoryNames = new Dictionary<Tuple<int, int>, string>();
                var departmentCounts = new Dictionary<int, int>();

                foreach (var record in siteGroup)
                {
                    // A null module name is stored as "Unknown" in the type-name dictionaries,
                    // which are filled alongside the category counts.
                    var typeName = record.ModuleName ?? "Unknown";
                    var categoryName = GetCategoryName(categoryNames, record.ModuleId, record.CategoryId);
                    var categoryKey = Tuple.Create(record.ModuleId, record.CategoryId);

                    // Only a value equal to true counts as reportable. Every other record,
                    // including one whose value is not true, is counted as non-reportable.
                    if (record.Reportable == true)
                    {
                        // Count types
                        if (reportableTypeCounts.ContainsKey(record.ModuleId))
                            reportableTypeCounts[record.ModuleId]++;
                        else
                        {
                            reportableTypeCounts[record.ModuleId] = 1;
                            reportableTypeNames[record.ModuleId] = typeName;
                        }

                        // Count categories
                        if (reportableCategoryCounts.ContainsKey(categoryKey))
                            reportableCategoryCounts[categoryKey]++;
                        else
                        {
                            reportableCategoryCounts[categoryKey] = 1;
                            reportableCategoryNames[categoryKey] = categoryName;
                        }
                    }
                    else
                    {
                        // Count types
                        if (nonReportableTypeCounts.ContainsKey(record.ModuleId))
                            nonReportableTypeCounts[record.ModuleId]++;
                        else
                        {
                            nonReportableTypeCounts[record.ModuleId] = 1;
                            nonReportableTypeNames[record.ModuleId] = typeName;
                        }

                        // Count categories
                        if (nonReportableCategoryCounts.ContainsKey(categoryKey))
                            nonReportableCategoryCounts[categoryKey]++;
                        else
                        {
                            nonReportableCategoryCounts[categoryKey] = 1;
                            nonReportableCategoryNames[categoryKey] = categoryName;
                        }
                    }


                    // Count departments
                    if (record.DepartmentId.HasValue)
                    {
                        // Records without a department are skipped here. Any department id, even
                        // one the name lookup filtered out as non-positive, is counted and later
                        // shown as "Unknown Department".
                        var departmentId = record.DepartmentId.Value;
                        if (departmentCounts.ContainsKey(departmentId))
                            departmentCounts[departmentId]++;
                        else
                            departmentCounts[departmentId] = 1;
                    }
                }

                // Set data for both Reportable and Non-Reportable sections
                aggregatedData.Reportable = new ReportableData
                {
                    Counts = reportableCategoryCounts.Values.ToList(),
                    Types = reportableCategoryNames.Values.ToList()
                };

                // In both sections, a key's count and name are added to their two dictionaries at
                // the same step, and this is what keeps Counts[i] paired with Types[i]. For
                // example, reportable rows (module 1, category 3) twice and (module 1, category 4)
                // once give Counts [2, 1].
                aggregatedData.NonReportable = new ReportableData
                {
                    Counts = nonReportableCategoryCounts.Values.ToList(),
                    Types = nonReportableCategoryNames.Values.ToList()
                };

                // Counts and Types come from the Values and Keys of one dictionary, so entry i of
                // each refers to the same department.
                aggregatedData.Department = new DepartmentData
                {
                    Counts = departmentCounts.Values.ToList(),
                    Types = departmentCounts.Keys.Select(deptId =>
                        departmentNames.ContainsKey(deptId) ? departmentNames[deptId] : "Unknown Department"
                    ).ToList()
                };

                consolidatedResult.Add(aggregatedData);
            }

            // Sites are returned sorted by name, so placeholder names sort among the real ones.
            return consolidatedResult.OrderBy(s => s.SiteName).ToList();
        }

        /// <summary>
        /// Looks the name up by module first and then by category inside that module. When either
        /// level is missing, it logs a warning and returns "Unknown Category" rather than throwing.
        /// </summary>
        private string GetCategoryName(Dictionary<int, Dictionary<int, string>> categoryNames, int moduleId, int categoryId)
        {
            if (categoryNames.ContainsKey(moduleId) && categoryNames[moduleId].ContainsKey(categoryId))
            {
                return categoryNames[moduleId][categoryId];
            }

            // The warning records whether the module was found at all, which tells a missing
            // module apart from a missing category within a known module.
            _logger.Warn($"Category mapping failed - ModuleId: {moduleId}, CategoryId: {categoryId}. " +
                         $"Module exists in cache: {categoryNames.ContainsKey(moduleId)}");
            return "Unknown Category";
        }

        /// <summary>
        /// Runs synchronously and wraps its result in a completed Task. Any failure yields an empty
        /// dictionary, which makes every site fall back to "Unknown Site".
        /// </summary>
        private Task<Dictionary<int, string>> GetSiteNamesAsync(int orgId, List<int> siteIds)
        {
            try
            {
                if (siteIds == null || !siteIds.Any())
                {
                    return Task.FromResult(new Dictionary<int, string>());
                }
                var incidentsRepo = new IncidentsRepo(_connectionString);
                var allSites = incidentsRepo.GetIncidentSitesForOrg(orgId, siteIds);

                // Sites with a null Id are skipped, since they cannot be used as dictionary keys.
                return Task.FromResult(allSites
                    .Where(l => l.Id != null)
                    .ToDictionary(l => l.Id.Value, l => l.LocationName));
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetSiteNamesAsync");
                // Errors are logged and swallowed here, so a failed name lookup never fails the
                // whole widget.
                return Task.FromResult(new Dictionary<int, string>());
            }
        }

        /// <summary>
        /// Builds a map from each module id in the data to its distinct category ids, so names are
        /// fetched only for pairs that occur. There is no try/catch here, so a failure reaches the
        /// caller's catch block and fails the whole request.
        /// </summary>
        private async Task<Dictionary<int, Dictionary<int, string>>> GetCategoryNamesAsync(int orgId, List<TableWidgetRawDataDto> rawData)
        {
            // Get all unique module IDs with their category IDs
            var uniqueModuleIds = rawData.GroupBy(r => r.ModuleId)
                .ToDictionary(g => g.Key, g => g.Select(r => r.CategoryId).Distinct().ToList());

            var categoryNames = await GetCategoryNamesByModulesAsync(orgId, uniqueModuleIds);

            return categoryNames;
        }

        private async Task<Dictionary<int, string>> GetDepartmentNamesAsync(int orgId, List<TableWidgetRawDataDto> rawData)
        {
            try
            {
                // Only positive department ids are looked up, so records with an id of zero or
                // less end up as "Unknown Department".
                var departmentIds = rawData
                    .Where(r => r.DepartmentId.HasValue && r.DepartmentId.Value > 0)
                    .Select(r => r.DepartmentId.Value)
                    .Distinct()
                    .ToList();

                if (departmentIds.Count == 0)
                {
                    return new Dictionary<int, string>();
                }

                var departmentsRepo = new DepartmentsRepo(_connectionString);
                // All of the organisation's departments are loaded and then filtered in memory to
                // the ids present in the data.
                var allDepartments = await departmentsRepo.GetDepartmentsByOrgIdAsync(orgId);

                return allDepartments
                    .Where(d => departmentIds.Contains(d.Id))
                    .ToDictionary(d => d.Id, d => d.Name);
            }
            catch (Exception ex)
            {
                // On failure the widget still renders, with every department named "Unknown
                // Department".
                LogError(ex, null, "GetDepartmentNamesAsync");
                return new Dictionary<int, string>();
            }
        }

    }
}

/*
 * Holds part of ReportsBLL: a quarter-wise audit remarks report and helpers that read an
 * organisation's module preferences. GetAuditQuarterWiseRemarksAsync turns a quarter label and
 * year into a date range and finds the sites the current user can reach. It fetches audits through
 * AsyncCacheHelper, computes their metrics, and counts remark categories per site. The two
 * preference helpers deserialize the organisation's preferences JSON and treat entries with
 * IsVisible == 1 as enabled. EnsureModuleIdsInitializedAsync fills the lagging indicator
 * registry's module IDs once, guarded by a static flag and lock.
 */
#region Using Directives
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using IncidentReporter.API.Filters;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs;
using IncidentReporter.DAL.Models.DTOs.CategoryConfigurations;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
#endregion

namespace IncidentReporter.API.BLL
{
    public partial class ReportsBLL : BaseBLL
    {
        #region Private Methods

        /// <summary>
        /// Gets the list of enabled lagging indicator module IDs for an organization
        /// Returns an empty list if no preferences are set, otherwise checks preferences
        /// </summary>
        /// <param name="orgId">Organization ID</param>
        /// <param name="requestedModuleIds">Optional list of module IDs to check (if null or empty, gets all active modules)</param>
        /// <returns>List of enabled module IDs</returns>
        private async Task<List<int>> GetEnabledModulesForOrg(int orgId, List<int> requestedModuleIds)
        {
            // Any exception, including malformed JSON, is logged and gives an empty list, so
            // callers see a failure the same way as "no modules enabled".
            try
            {
                var organisationRepo = new OrganisationRepo(_connectionString);
                string preferencesJson = await organisationRepo.GetOrganisationPreferencesAsync(orgId);

                if (string.IsNullOrWhiteSpace(preferencesJson))
                {
                    return new List<int>();
                }
                List<OrgModulePreference> preferences = JsonConvert.DeserializeObject<List<OrgModulePreference>>(preferencesJson);

                // Missing or empty preferences mean no modules are enabled, not all of them.
                if (preferences == null || preferences.Count() == 0)
                {
                    return new List<int>();
                }

                // Only visible preferences enter the map. Duplicate Ids among them make
                // ToDictionary throw, which lands in the catch and returns an empty list.
                var enabledModulesMap = preferences.Where(p => p.IsVisible == 1).ToDictionary(p => p.Id, p => true);

                // A null or empty request means every active module in the registry; otherwise
                // only the registry modules matching the given IDs are considered.
                var modulesToCheck = requestedModuleIds == null || requestedModuleIds.Count == 0
                    ? LaggingIndicatorModuleRegistry.GetActiveModules()
                    : LaggingIndicatorModuleRegistry.GetModulesByIds(requestedModuleIds);

                // Keeps registry modules whose ModuleId has a visible preference, in registry
                // order. Example: visible Ids {3, 7} and modules checked {3, 5} give [3].
                var enabledModuleIds = modulesToCheck
                    .Where(m => enabledModulesMap.ContainsKey(m.ModuleId))
                    .Select(m => m.ModuleId)
                    .ToList();

                return enabledModuleIds;
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(GetEnabledModulesForOrg));
                return new List<int>(); 
            }
        }

        /// <summary>
        /// Checks if Dashboard V2 is enabled for an organization
        /// </summary>
        private async Task<bool> IsDashboardV2EnabledForOrg(int orgId)
        {
            try
            {
                var taltetorRepo = new TaltetorRepo(_connectionString);
                // The Dashboard V2 module ID is looked up by name on every call and compared
                // against preference Ids.
                int dashboardV2ModuleId = taltetorRepo.GetMimetoModuleIdByModuleName("Dashboard V2");

                var organisationRepo = new OrganisationRepo(_connectionString);
                string preferencesJson = await organisationRepo.GetOrganisationPreferencesAsync(orgId);

                if (string.IsNullOrWhiteSpace(preferencesJson))
                {
                    return false;
                }

                var preferences = JsonConvert.DeserializeObject<List<OrgModulePreference>>(preferencesJson);

                if (preferences == null || preferences.Count == 0)
                {
                    return false;
                }

                // Only the first preference with this Id is used; later entries with the same Id
                // are ignored.
                var dashboardPref = preferences.FirstOrDefault(p => p.Id == dashboardV2ModuleId);

                // A missing preference counts as disabled, as does any IsVisible value other than
                // 1.
                return dashboardPref != null && dashboardPref.IsVisible == 1;
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(IsDashboardV2EnabledForOrg));
                return false;
            }
        }

        #endregion

        public async Task<BaseResponse> GetAuditQuarterWiseRemarksAsync(int orgId, string quarter, int year)
        {
            var response = new BaseResponse(ResponseStatus.Success);
            try
            {
                // Each switch branch that does not return assigns both dates.
                DateTime fromDate, toDate;
                if (string.IsNullOrWhiteSpace(quarter))
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Quarter cannot be empty.";
                    response.HttpStatusCode = (int)HttpStatusCode.BadRequest;
                    return response;
                }

                // Matching ignores case and surrounding spaces, so " Apr-Jun " selects the
                // "apr-jun" case.
                switch (quarter.ToLower().Trim())
                {
                    case "jan-mar":
                        // A year outside DateTime's range (1 to 9999) throws here, and the outer
                        // catch turns it into a generic error rather than a BadRequest.
                        fromDate = new DateTime(year, 1, 1);
                        // toDate has no time of day; the repository query decides how this last
                        // day is bounded.
                        toDate = new DateTime(year, 3, 31);
                        break;
                    case "apr-jun":
                        fromDate = new DateTime(year, 4, 1);
                        toDate = new DateTime(year, 6, 30);
                        break;
                    case "jul-sep":
                        fromDate = new DateTime(year, 7, 1);
                        toDate = new DateTime(year, 9, 30);
                        break;
                    case "oct-dec":
                        fromDate = new DateTime(year, 10, 1);
                        toDate = new DateTime(year, 12, 31);
                        break;
                    default:
                        response.Status = ResponseStatus.Error;
                        response.Message = "Invalid quarter. Expected Jan-Mar, Apr-Jun, Jul-Sep, or Oct-Dec.";
                        response.HttpStatusCode = (int)HttpStatusCode.BadRequest;
                        return response;
                }

                var incidentsRepo = new IncidentsRepo(_connectionString);
                // The accessible site list both filters the audits and is part of the cache key,
                // so users with different site access get separate cache entries.
                var siteIds = incidentsRepo.GetUserAccessibleSites(orgId, _currentUserDetails.CurentUserId);

                // The key combines organisation, report name, sites and date range. The delegate
                // builds the value to store, and 15 is passed as the entry's lifetime argument.
                var basicAudits = await AsyncCacheHelper.GetOrSetAsync(
                    AsyncCacheHelper.BuildCacheKey(orgId, "AuditQuarterWiseRemarks", siteIds, fromDate, toDate),
                    async () =>
                    {
                        var dbAudits = await new AuditRepo(_conn).GetBasicAuditsForQuarterAsync(orgId, fromDate, toDate, siteIds);
                        if (dbAudits != null && dbAudits.Any())
                        {
                            var auditBLL = new AuditBLL(_connectionString);
                            // Metrics are computed before the list is returned for caching, so
                            // cached audits already carry them; an empty result skips the
                            // calculation.
                            await auditBLL.CalculateAuditMetricsForList(dbAudits, orgId);
                        }
                        // A null repository result becomes an empty list, so the grouping below
                        // yields no rows instead of throwing.
                        return dbAudits ?? new List<AuditDTO>();
                    },
                    15
                );

                // Groups on both SiteId and SiteName, so one SiteId reported under two names
                // produces two rows.
                var siteGroups = basicAudits.GroupBy(a => new { a.SiteId, a.SiteName });
                var formattedCounts = new List<AuditSiteRemarksCountDto>();

                foreach (var group in siteGroups)
                {
                    // Comparisons ignore case, and "Bad" is counted as Poor. Null or unlisted
                    // remarks fall in no category, so totals can be lower than the group size.
                    // Example: Good, bad, Poor, null gives Good 1, Poor 2, others 0.
                    var countDto = new AuditSiteRemarksCountDto
                    {
                        SiteId = group.Key.SiteId,
                        SiteName = group.Key.SiteName,
                        Good = group.Count(a => string.Equals(a.Remarks, "Good", StringComparison.OrdinalIgnoreCase)),
                        Poor = group.Count(a => string.Equals(a.Remarks, "Poor", StringComparison.OrdinalIgnoreCase) || string.Equals(a.Remarks, "Bad", StringComparison.OrdinalIgnoreCase)),
                        VeryGood = group.Count(a => string.Equals(a.Remarks, "Very Good", StringComparison.OrdinalIgnoreCase)),
                        Excellent = group.Count(a => string.Equals(a.Remarks, "Excellent", StringComparison.OrdinalIgnoreCase)),
                        Average = group.Count(a => string.Equals(a.Remarks, "Average", StringComparison.OrdinalIgnoreCase))
                    };
                    formattedCounts.Add(countDto);
                }

                // Quarter echoes the caller's string as given, not the trimmed lowercase form used
                // for matching.
                var resultDto = new AuditQuarterWiseRemarksResponseDto
                {
                    Quarter = quarter,
                    Year = year,
                    AuditCounts = formattedCounts
                };

                response.Status = ResponseStatus.Success;
                response.Message = "Data fetched successfully";
                response.Data = resultDto;
                return response;
            }
            catch (Exception ex)
            {
                // The error path leaves HttpStatusCode at whatever BaseResponse was constructed
                // with.
                LogError(ex, null, nameof(GetAuditQuarterWiseRemarksAsync));
                response.Status = ResponseStatus.Error;
                response.Message = "An error occurred while fetching audit quarter wise remarks.";
                return response;
            }
        }

        /// <summary>
        /// Static, so the flag and lock are shared by every ReportsBLL instance in the process.
        /// </summary>
        private static bool _moduleIdsInitialized = false;
        private static readonly object _initLock = new object();
        private Task EnsureModuleIdsInitializedAsync()
        {
            // Fast path that skips the lock once initialization has happened.
            if (_moduleIdsInitialized)
                return Task.FromResult(0);

            List<string> moduleNames;
            lock (_initLock)
            {
                if (_moduleIdsInitialized)
                    return Task.FromResult(0);
                // Only the name snapshot is taken under the lock, and the database call runs
                // outside it. Several threads may therefore query concurrently before any sets the
                // flag.
                moduleNames = LaggingIndicatorModuleRegistry.ModuleConfigsByName.Keys.ToList();
            }

            var moduleIdMap = new OrganisationRepo(_connectionString)
                .GetAppModuleIdsByName(moduleNames);

            lock (_initLock)
            {
                // Rechecked under the lock so InitializeModuleIds runs once even when several
                // threads fetched a map.
                if (!_moduleIdsInitialized)
                {
                    LaggingIndicatorModuleRegistry.InitializeModuleIds(moduleIdMap);
                    _moduleIdsInitialized = true;
                }
            }
            // All work is synchronous; the method only returns an already completed task.
            return Task.FromResult(0);
        }
    }
}

using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using IncidentReporter.DAL;
using System.Data;
using IncidentReporter.API.Helpers;
using System.Web.UI.WebControls;
using System.Text.RegularExpressions;
using System.Data.Common;
using IncidentReporter.API.BLL;
using System.Security.Principal;
using System.Data.Odbc;
using System.Threading.Tasks;
using NLog;
using IncidentReporter.DAL.Models.DTOs;
using IncidentReporter.DAL.Models.DTOs.CategoryConfigurations;

namespace IncidentReporter.API.BLL
{
    public partial class ReportsBLL : BaseBLL
    {
        /// <summary>
        /// Gets category names for each module by delegating to the generic GetCategoryNamesByModulesAsync method.
        /// Maps each raw data row to its CategoryId and looks up the display name from the appropriate source table.
        /// </summary>
        private async Task<Dictionary<int, Dictionary<int, string>>> GetCategoryNamesForLaggingIndicatorAsync(int orgId, List<LaggingIndicatorRawDataDto> rawData){
            // One entry per module with its distinct category IDs, so each ID is looked up once
            // per module. Empty raw data gives an empty map, and then no source is queried at all.
            var moduleCategoryMap = rawData
                .GroupBy(r => r.ModuleId)
                .ToDictionary(
                    g => g.Key,
                    g => g.Select(r => r.CategoryId).Distinct().ToList()
                );

            return await GetCategoryNamesByModulesAsync(orgId, moduleCategoryMap);
        }


        /// <summary>
        /// Gets category names for a set of modules and their category IDs.
        /// Optimized to batch database queries per module type instead of one query per category.
        /// </summary>
        /// <param name="orgId">Organisation ID</param>
        /// <param name="moduleCategoryMap">Dictionary mapping ModuleId to list of CategoryIds</param>
        /// <returns>Dictionary mapping ModuleId to dictionary of CategoryId to CategoryName</returns>
        private async Task<Dictionary<int, Dictionary<int, string>>> GetCategoryNamesByModulesAsync(int orgId,Dictionary<int, List<int>> moduleCategoryMap){
            var result = new Dictionary<int, Dictionary<int, string>>();

            try{
                // Build config cache and group category IDs by module name (not module ID)
                // This ensures modules with the same module name share the same database call
                var moduleCategoryIdsMap = new Dictionary<string, List<int>>();
                // Keyed by module name. It keeps the first module ID seen for that name, and only
                // the Safety Alerts lookup uses it. When several modules share a name, the
                // repository sees only that first ID.
                var moduleColumnToFirstModuleId = new Dictionary<string, int>(); // For use in batch retrieval switch
                var moduleConfigCache = new Dictionary<int, ModuleQueryConfig>();

                foreach (var kvp in moduleCategoryMap){
                    int moduleId = kvp.Key;
                    List<int> categoryIds = kvp.Value;

                    var moduleConfig = LaggingIndicatorModuleRegistry.GetModuleConfig(moduleId);
                    // Modules with no registry config or no category column are left out of the
                    // cache and the result. Their rows then get the "Category Name {id}" fallback
                    // in the trend report.
                    if (moduleConfig == null || string.IsNullOrEmpty(moduleConfig.CategoryColumn))
                    {
                        continue;
                    }

                    moduleConfigCache[moduleId] = moduleConfig;

                    // Group by module name instead of ModuleId
                    // This ensures all modules with the same module name are batched together
                    string categoryColumnName = moduleConfig.ModuleName;
                    // Modules that share a module name are merged into one ID list here, so one
                    // query serves all of them.
                    if (!moduleCategoryIdsMap.ContainsKey(categoryColumnName))
                    {
                        moduleCategoryIdsMap[categoryColumnName] = new List<int>();
                        moduleColumnToFirstModuleId[categoryColumnName] = moduleId; // Store first moduleId for batch retrieval
                    }
                    // The merged list can hold the same ID twice when modules share a name. Each
                    // lookup below applies Distinct before querying.
                    moduleCategoryIdsMap[categoryColumnName].AddRange(categoryIds);
                }

                // OPTIMIZATION: Batch query all categories by module name
                // This ensures modules with the same module name share the same database call
                var categoryCache = new Dictionary<string, Dictionary<int, string>>();

                // Batch query Safety Alerts using CategoryConfigurationsRepo
                if (moduleCategoryIdsMap.ContainsKey("Safety Alerts"))
                {
                    var categoryConfigRepo = new CategoryConfigurationsRepo(_connectionString);
                    var moduleId = moduleColumnToFirstModuleId["Safety Alerts"];
                    var uniqueIds = moduleCategoryIdsMap["Safety Alerts"].Distinct().ToList();

                    var safetyAlertConfigurations = await categoryConfigRepo.GetCategoryConfigurationsAsync(
                        orgId: orgId,
                        moduleId: moduleId,
                        filter: new CategoryConfigurationFilterParamsDto
                        {
                            PageNumber = 0,
                            PageLimit = 0,
                            FetchAll = false
                        },
                        categoryIds: uniqueIds
                    );

                    // Map result to dictionary (Id -> Name)
                    var configurations = safetyAlertConfigurations.CategoryConfigurations
                        .Select(c => new CategoryConfigurationsDbo { Id = c.Id, Name = c.Name }).ToList();
                    // ToDictionary throws on a repeated Id. The catch below would then return the
                    // result as it stands, which is still empty at this stage.
                    categoryCache["Safety Alerts"] = configurations.ToDictionary(c => c.Id, c => c.Name);
                }

                // Batch query Incident Management
                if (moduleCategoryIdsMap.ContainsKey("Incident Management"))
                {
                    var uniqueIds = moduleCategoryIdsMap["Incident Management"].Distinct().ToList();
                    var categoryDict = await _repo.GetIncidentManagementCategoriesByIdsAsync(orgId, uniqueIds);
                    categoryCache["Incident Management"] = categoryDict;
                }

                // Batch query HIRA (Group 1) using RiskAssessmentRepo
                if (moduleCategoryIdsMap.ContainsKey("HIRA"))
                {
                    var riskAssessmentRepo = new RiskAssessmentRepo(_connectionString);
                    // The whole type list for the org is loaded here, not just the requested IDs.
                    // The distribution loop narrows it to the requested IDs.
                    var riskAssessmentTypes = riskAssessmentRepo.GetRiskAssessmentTypesByOrgId(orgId);
                    categoryCache["HIRA"] = riskAssessmentTypes.ToDictionary(c => c.Id, c => c.Name);
                }

                // Batch query MOC (Group 1) using MocRepo
                if (moduleCategoryIdsMap.ContainsKey("MOC"))
                {
                    var mocRepo = new MocRepo(_connectionString);
                    var mocCategories = mocRepo.GetMocCategoriesByOrgId(orgId);
                    categoryCache["MOC"] = mocCategories.ToDictionary(c => c.Id, c => c.CategoryName);
                }

                // Batch query Inspections
                if (moduleCategoryIdsMap.ContainsKey("Inspections"))
                {
                    // No ID list is passed for this source, unlike the ID-filtered lookups. Only
                    // the distribution loop restricts it to the requested IDs.
                    var categoryThings = await _repo.GetInspectionTypeNamesByIdsAsync(orgId, null);
                    categoryCache["Inspections"] = categoryThings;
                }

                // Batch query Investigations
                if (moduleCategoryIdsMap.ContainsKey("Investigations"))
                {
                    var uniqueIds = moduleCategoryIdsMap["Investigations"].Distinct().ToList();
                    var categoryThings = await _repo.GetInvestigationCategoriesByIdsAsync(orgId, uniqueIds);
                    categoryCache["Investigations"] = categoryThings;
                }

                // Batch query Divisions using DivisionsRepo
                if (moduleCategoryIdsMap.ContainsKey("Tickets"))
                {
                    var divisionsRepo = new DivisionsRepo(_connectionString);
                    var divisionIds = moduleCategoryIdsMap["Tickets"].Distinct().ToList();
                    var divisions = divisionsRepo.GetByOrg(orgId, divisionIds);
                    // Divisions without an Id cannot be keyed and are dropped. Their categories
                    // fall back to the generic name.
                    categoryCache["Tickets"] = divisions
                        .Where(d => d.Id.HasValue)
                        .ToDictionary(d => d.Id.Value, d => d.DivisionName);
                }

                // Batch query Tasks
                if (moduleCategoryIdsMap.ContainsKey("Tasks"))
                {
                    var uniqueIds = moduleCategoryIdsMap["Tasks"].Distinct().ToList();
                    var categoryThings = await _repo.GetActionTrackerCategoriesByIdsAsync(orgId, uniqueIds);
                    categoryCache["Tasks"] = categoryThings;
                }

                // Batch query Assets
                if (moduleCategoryIdsMap.ContainsKey("Assets"))
                {
                    var assetsRepo = new AssetsRepo(_connectionString);
                    var uniqueIds = moduleCategoryIdsMap["Assets"].Distinct().ToList();
                    var assetTypes = assetsRepo.GetAssetTypesByOrgAndAssetTypeIds(orgId, uniqueIds);
                    categoryCache["Assets"] = assetTypes.ToDictionary(a => a.Id, a => a.AssetType);
                }

                // Batch query Audit Management (Group 1) using AuditRepo
                if (moduleCategoryIdsMap.ContainsKey("Audit Management"))
                {
                    var auditRepo = new AuditRepo(_connectionString);
                    var auditTypes = auditRepo.GetAuditTypesByOrgId(orgId);
                    categoryCache["Audit Management"] = auditTypes.ToDictionary(a => a.Id, a => a.Name);
                }

                // Batch query Health
                if (moduleCategoryIdsMap.ContainsKey("Health"))
                {
                    var categoryThings = await _repo.GetHealthTypeNamesByIdsAsync(orgId, null);
                    categoryCache["Health"] = categoryThings;
                }

                // Batch query Periodic Health Checkup
                if (moduleCategoryIdsMap.ContainsKey("Periodic Health Checkup"))
                {
                    var categoryThings = await _repo.GetProcessNamesByIdsAsync(orgId, null);
                    categoryCache["Periodic Health Checkup"] = categoryThings;
                }

                // Batch query Work Permit using WorkPermitRepo
                if (moduleCategoryIdsMap.ContainsKey("Work Permit"))
                {
                    var workPermitRepo = new WorkPermitRepo(_connectionString);
                    var uniqueIds = moduleCategoryIdsMap["Work Permit"].Distinct().ToList();
                    var workPermitCategories = await workPermitRepo.GetWorkPermitCategoriesByIds(orgId, uniqueIds);
                    categoryCache["Work Permit"] = workPermitCategories.ToDictionary(c => c.Id, c => c.CategoryName);
                }

                // Batch query Safety Kaizen (Group 1) using SafetyKaizenRepo
                if (moduleCategoryIdsMap.ContainsKey("Safety Kaizen"))
                {
                    var safetyKaizenRepo = new SafetyKaizenRepo(_connectionString);
                    var safetyKaizenCategories = safetyKaizenRepo.GetSafetyKaizenCategoriesByOrgId(orgId);
                    categoryCache["Safety Kaizen"] = safetyKaizenCategories.ToDictionary(c => c.Id, c => c.CategoryName);
                }


                // Distribute batched results back to modules
                foreach (var kvp in moduleCategoryMap)
                {
                    int moduleId = kvp.Key;
                    // Modules skipped in the first loop have no config cached and get no entry in
                    // the result.
                    if (!moduleConfigCache.ContainsKey(moduleId))
                    {
                        continue;
                    }

                    var config = moduleConfigCache[moduleId];
                    var categoryIds = kvp.Value;

                    // Get names from cache based on module name (not module ID)
                    // This ensures modules with the same module name use the same cached data
                    if (categoryCache.ContainsKey(config.ModuleName))
                    {
                        var allCategories = categoryCache[config.ModuleName];
                        // Only include categories that were requested for this module
                        var categoryNameMap = categoryIds
                            .Where(id => allCategories.ContainsKey(id))
                            .ToDictionary(id => id, id => allCategories[id]);

                        // Modules that share a name each get their own map, filtered to their own
                        // requested IDs from the shared cache.
                        result[moduleId] = categoryNameMap;
                    }
                }

                return result;
            } catch (Exception ex){
                // Errors are logged and not rethrown. The report still builds, using fallback
                // names for any module missing from the possibly partial result.
                LogError(ex, null, "GetCategoryNamesByModulesAsync");
                return result;
            }
        }

        /// <summary>
        /// Gets the lagging indicators data for trend analysis.
        /// </summary>
        /// <param name="orgId">Organisation ID</param>
        /// <param name="request">Request parameters containing siteId, fromDate, toDate, and modules</param>
        /// <returns>List of lagging indicator trends grouped by module, category and site</returns>
        public async Task<BaseResponse> GetLaggingIndicatorTrendsAsync(int orgId, LaggingIndicatorTrendsRequestDto request)
        {
            // Starts as Success. Every early exit below either overwrites the status or returns
            // success with an empty list.
            var response = new BaseResponse(ResponseStatus.Success);

            try
            {
                if (request == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Invalid input Request";
                    response.HttpStatusCode = 400;
                    return response;
                }

                // Validate required parameter
                if (!request.SiteId.HasValue)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "SiteId is Required";
                    response.HttpStatusCode = 400;
                    return response;
                }

                if (request.Modules == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Modules parameter is required.";
                    response.HttpStatusCode = 400;
                    return response;
                }

                // Init module ids
                await EnsureModuleIdsInitializedAsync();

                // A missing organisation gives 404 before the dashboard check, so an unknown org
                // is not reported as 403.
                var v2Enabled = await new OrganisationRepo(_connectionString).GetOrgById(orgId);
                if (v2Enabled == null)
                {
                    response.Status = ResponseStatus.Fail;
                    response.ErrorCode = ErrorCode.Other;
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    return response;
                }
                var v2DashboardEnabled = await IsDashboardV2EnabledForOrg(orgId);

                // Validate for org
                if (!v2DashboardEnabled)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "You are not part of the requested organisation";
                    response.HttpStatusCode = 403;
                    return response;
                }


                // IMPORTANT: Filter the site IDs to only those the caller is allowed to access
                var accessibleSiteIds = new IncidentsRepo(_connectionString).GetUserAccessibleSites(orgId, _currentUserDetails.CurentUserId);

                // A caller with no accessible sites gets a successful empty list rather than an
                // error.
                if (accessibleSiteIds == null || accessibleSiteIds.Count == 0)
                {
                    response.Data = new List<LaggingIndicatorTrendsResponseDto>();
                    return response;
                }

                // Filter requested site IDs to only those the caller has access to
                // If any requested site is not in accessible sites, return error
                if (accessibleSiteIds?.Contains(request.SiteId.Value) != true)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "You are not part of the requested organisation";
                    response.HttpStatusCode = 403;
                    return response;
                }

                // Only the one requested site is queried, even though the repository accepts a
                // list.
                var siteIdsToQuery = new List<int>() { request.SiteId.Value };

                // Get modules - if empty, return empty data
                var modulesToQuery = request.Modules.Count == 0 ? new List<int>() : request.Modules;

                // Filter modules to only those enabled for the organization
                var enabledModules = await GetEnabledModulesForOrg(orgId, modulesToQuery);
                // Modules not enabled for the org are dropped. If none remain, the response is
                // success with no data and no trend query runs.
                if (enabledModules == null || enabledModules.Count == 0)
                {
                    response.Data = new List<LaggingIndicatorTrendsResponseDto>();
                    return response;
                }

                var rawData = await _repo.GetLaggingIndicatorTrendsAsync(
                    orgId: orgId,
                    siteIds: siteIdsToQuery,
                    moduleIds: enabledModules,
                    fromDate: request.FromDate,
                    toDate: request.ToDate
                );

                // Category names are fetched once for all rows before grouping, so there is no
                // per-group lookup.
                var categoryNames = await GetCategoryNamesForLaggingIndicatorAsync(orgId, rawData);

                // Process the raw data into the final result
                var processedData = rawData
                    .GroupBy(r => new { r.ModuleId, r.CategoryId, r.SiteId })
                    .Select(g =>
                    {
                        // Module, site and org names are taken from the first row of the group.
                        // This relies on every row in a group carrying the same names for its IDs.
                        var firstItem = g.First();
                        // The result of this call is not used in the DTO below.
                        var moduleConfig = LaggingIndicatorModuleRegistry.GetModuleConfig(firstItem.ModuleId);

                        // Get category name from pre-fetched mapping, fallback to "Category Name {CategoryId}"
                        var categoryName = categoryNames?.ContainsKey(firstItem.ModuleId) == true &&
                                           categoryNames[firstItem.ModuleId].ContainsKey(firstItem.CategoryId)
                            ? categoryNames[firstItem.ModuleId][firstItem.CategoryId]
                            : $"Category Name {firstItem.CategoryId}";

                        return new LaggingIndicatorTrendsResponseDto
                        {
                            ModuleId = firstItem.ModuleId,
                            ModuleName = firstItem.ModuleName,
                            CategoryId = firstItem.CategoryId,
                            CategoryName = categoryName,
                            SiteId = firstItem.SiteId,
                            SiteName = firstItem.SiteName,
                            OrgId = firstItem.OrgId,
                            OrgName = firstItem.OrgName,
                            Count = g.Sum(x => x.Count),
                            WeightedScore = g.Sum(x => x.WeightedScore)
                        };
                    })
                    .OrderBy(x => x.ModuleId)
                    .ThenBy(x => x.CategoryId)
                    .ThenBy(x => x.SiteId)
                    .ToList();

                response.Data = processedData;
            }
            catch (Exception ex)
            {
                // The status becomes Error with a generic message. HttpStatusCode is not set in
                // this path, and Data stays unset.
                LogError(ex, null, "GetLaggingIndicatorTrendsAsync");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }
    }
}

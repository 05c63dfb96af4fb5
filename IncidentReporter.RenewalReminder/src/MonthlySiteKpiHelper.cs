/*
 * Computes per-site, month-to-date counts for plant KPIs and writes them through the employee KPI
 * repository. ExecuteMonthlySiteKpiCalculation walks each org returned as having the plant KPI
 * feature, loads that org's monthly computed KPIs and dispatches each one by its lookup id to a
 * handler taken from GetKpiHandlerMap. A handler reads the org's configured id list for its KPI
 * from the page-flag preferences through GetMonthlyKpiLookupCategoryIdsAsync and builds a window
 * from the first of the current month to the end of today. It then counts per site and sends one
 * batch of rows to UpsertMonthlySiteKpiCountBatch. Most repositories are built on the single
 * shared MySqlConnection, and handlers are awaited one after another.
 */
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.RenewalReminder.Helpers
{
    /// <summary>
    /// Per-instance state is the connection and KPI repository built in the constructor; every
    /// handler call on the same instance reuses them.
    /// </summary>
    public class MonthlySiteKpiHelper : PelrivoHelper
    {
        private readonly EmployeeKpiRepo _kpiRepo;
        /// <summary>
        /// Shared by all instances and used only for the start, end and fatal-error messages;
        /// per-step messages go through PelrivoHelper.LogInfo and LogError instead.
        /// </summary>
        private static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Created once per instance and handed to each repository that takes a connection object,
        /// so those repositories all work over this one connection.
        /// </summary>
        private MySqlConnection _conn;
        /// <summary>
        /// Read from app config when the instance is built. Field initializers run before the
        /// constructor body, so it is already set when the connection is created. FirRepo and
        /// ActionTrackersRepo are given this string rather than the shared connection.
        /// </summary>
        private readonly string _connectionString = IncidentReporter.API.Handlers.AppConfig.Get("CONNECTION_STRING");
        public MonthlySiteKpiHelper()
        {
            // The connection must exist before the KPI repository, which takes it as its argument.
            _conn = new MySqlConnection(_connectionString);
            _kpiRepo = new EmployeeKpiRepo(_conn);
        }
        /// <summary>
        /// Runs the whole job and returns nothing. Failures inside the try are logged, not
        /// rethrown. The org list is loaded first, then the handler map once, then the KPI list for
        /// each org in turn.
        /// </summary>
        public async Task ExecuteMonthlySiteKpiCalculation()
        {
            try
            {
                _logger.Debug("## Started Monthly Site KPI Calculation ##");
                PelrivoHelper.LogInfo("## Fetching all the orgs with Plant KPI feature enabled ##", null, "ExecuteMonthlySiteKpiCalculation");
                // The loop below enumerates this result directly, so a null result throws and
                // lands in the outer catch, which ends the run.
                var orgIdList = _kpiRepo.GetorgsWithPlantKPIEnable();
                PelrivoHelper.LogInfo("## Initializing Handler Map ##", null, "ExecuteMonthlySiteKpiCalculation");
                // Built once per run and reused for every org.
                var handlerMap = GetKpiHandlerMap();
                foreach (int orgId in orgIdList)
                {
                    PelrivoHelper.LogInfo($"## Processing Org: {orgId} ##", null, "ExecuteMonthlySiteKpiCalculation");
                    PelrivoHelper.LogInfo("## Fetching Monthly Site KPIs for org: ##" + orgId, null, "ExecuteMonthlySiteKpiCalculation");
                    // A null or empty list skips the org. An exception here is outside the per-KPI
                    // try, so the outer catch takes it and the remaining orgs are not processed.
                    var kpiList = _kpiRepo.GetMonthlyComputedKpisByOrgId(orgId);
                    if (kpiList == null || kpiList.Count == 0)
                    {
                        PelrivoHelper.LogInfo($"No Monthly KPIs found for Org: {orgId}", null, "ExecuteMonthlySiteKpiCalculation");
                        continue;
                    }
                    foreach (var kpi in kpiList)
                    {
                        // Keeps one failing KPI from stopping the later KPIs and orgs; the error
                        // is logged and the loop moves on.
                        try
                        {
                            // Dispatch is on kpi.Id alone. The handler gets the same KPI object,
                            // so it can use kpi.Id both as the key into the org's mapping and as
                            // the KpiLookupId stored on each row.
                            if (handlerMap.TryGetValue(kpi.Id, out var handleKpiFn))
                            {
                                PelrivoHelper.LogInfo("Executing KPI: " + kpi.Description, null, "ExecuteMonthlySiteKpiCalculation");
                                // Awaited before the next KPI starts, so only one handler at a
                                // time uses the shared connection.
                                await handleKpiFn(kpi, orgId);
                            }
                            else
                            {
                                // KPIs whose id has no entry in the map write no rows.
                                PelrivoHelper.LogInfo("No handler found for KPI: " + kpi.Description, null, "ExecuteMonthlySiteKpiCalculation");
                            }
                        }
                        catch (Exception ex)
                        {
                            PelrivoHelper.LogError(ex, null, "ExecuteMonthlySiteKpiCalculation");
                        }
                    }
                }


            }
            catch (Exception ex)
            {
                // Reached only for exceptions outside the per-KPI try, such as loading the org
                // list, building the map or fetching an org's KPI list. The run stops there, but
                // the completion message below is still logged.
                _logger.Error("Error in Monthly Site KPI Calculation");
                PelrivoHelper.LogError(ex, null, "ExecuteMonthlySiteKpiCalculation");
            }

            _logger.Debug("## Completed Monthly Site KPI Calculation ##");
        }




        /// <summary>
        /// Maps each KPI lookup id to its handler. Several ids share one handler, and each still
        /// gets its own result because the handler reads the category or course list keyed by the
        /// id it receives. A collection initializer throws ArgumentException on a repeated key, so
        /// each id may appear only once; a repeat would fail inside the caller's outer try and end
        /// the run. Ids not listed here are logged and skipped by the caller.
        /// </summary>
        private Dictionary<int, Func<PlantKpiMasterLookupDBO, int, Task>> GetKpiHandlerMap()
        {
            return new Dictionary<int, Func<PlantKpiMasterLookupDBO, int, Task>>
            {
                { 93, HandleSafetyAlertMonthly },
                { 94, HandleSafetyAlertMonthly },
                { 95, HandleSafetyAlertMonthly },
                { 96, HandleSafetyAlertMonthly },
                { 102, HandleIncidentCountMonthly },
                { 103, HandleIncidentCountMonthly },
                { 104, HandleIncidentCountMonthly },
                { 105, HandleIncidentCountMonthly },
                { 106, HandleIncidentCountMonthly },
                { 117, HandleIncidentCountMonthly },
                { 119, HandleIncidentCountMonthly },
                { 90, HandleInspectionCountMonthly },
                { 143, HandleInspectionCountMonthly },
                { 84, HandleCourseBatchCountMonthly },
                { 87, HandleCourseBatchCountMonthly },
                { 83, HandleCourseAttendanceCountMonthly },
                { 85, HandleCourseAttendanceCountMonthly },
                { 86, HandleManHoursTrainedMonthly },
                { 88, HandleActionTrackerCountMonthly },
                { 89, HandleActionTrackerCountMonthly },
                { 91, HandleAuditCountMonthly },
                { 92, HandleAuditCountMonthly }
            };
        }

        /// <summary>
        /// Returns this KPI's configured id list for the org and never returns null. Missing
        /// preferences, missing page flags, no mapping entry, no key for kpiLookupId and a badly
        /// shaped mapping all give an empty list. Depending on the handler, the ids are read as
        /// categories, courses or audit types.
        /// </summary>
        public async Task<List<int>> GetMonthlyKpiLookupCategoryIdsAsync(int orgId, int kpiLookupId)
        {
            var orgRepo = new OrganisationRepo(_conn);
            // A null preferences object or blank PageFlags yields an empty list without parsing.
            var prefs = await orgRepo.GetOrganisationPreferences(orgId);

            if (prefs == null || string.IsNullOrWhiteSpace(prefs.PageFlags))
                return new List<int>();

            // PageFlags is read as a JSON array of objects. This call is outside the try below, so
            // malformed JSON or a non-array value throws to the calling handler, whose catch logs
            // it and writes nothing for that KPI.
            var pageFlagsArray = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(prefs.PageFlags);
            // Only the first object that has the key is used; later objects with the same key are
            // ignored.
            var mappingObj = pageFlagsArray?
                .FirstOrDefault(p => p.ContainsKey("MonthlyKpiLookupCategoryMapping"));

            if (mappingObj == null)
                return new List<int>();

            try
            {
                // When deserializing into Dictionary<string, object>, Newtonsoft leaves nested
                // JSON objects as JObject, so this cast works only when the value is an object. An
                // array or string fails the cast. A JSON null makes ToObject throw on the null
                // reference. Either way the catch returns an empty list.
                var jObj = (JObject)mappingObj["MonthlyKpiLookupCategoryMapping"];
                // JSON keys are strings and are converted to int here. For example,
                // {"102":[5,7],"103":[]} gives [5,7] for kpiLookupId 102 and an empty list for
                // 104. A single non-numeric key makes the conversion throw, so every id gets an
                // empty list.
                var mapping = jObj.ToObject<Dictionary<int, List<int>>>();

                // A key present with a JSON null list still yields an empty list.
                if (mapping != null && mapping.ContainsKey(kpiLookupId))
                    return mapping[kpiLookupId] ?? new List<int>();

                return new List<int>();
            }
            catch
            {
                // Conversion failures give the same result as having no configuration, so callers
                // cannot tell the two apart.
                return new List<int>();
            }
        }



        // Safety Alert
        private async Task HandleSafetyAlertMonthly(PlantKpiMasterLookupDBO kpi, int orgId)
        {
            // Counts safety alerts in the configured categories per site. Sites are loaded first,
            // then the module id, then the categories. An empty site list or an empty category
            // list returns early with nothing written for this KPI.
            try
            {
                PelrivoHelper.LogInfo($"[Handler] {kpi.Description} Safety Alert Monthly for Org: {orgId}", null, "HandleSafetyAlertMonthly");
                int modifiedBy = 1;
                // UTC timestamp passed to the upsert together with modifiedBy. The window below is
                // built from the local date instead.
                var now = DateTime.UtcNow;
                var today = DateTime.Today;
                // First day of the current month at midnight, local time. It is also stored as
                // Month on every row, so all rows from a run in the same month carry the same
                // Month value.
                var monthStart = new DateTime(today.Year, today.Month, 1);
                // Last second of today, so the window is month-to-date. Run on day 14, it spans
                // day 1 00:00:00 through day 14 23:59:59, and a later run in the same month
                // recounts from day 1. Every handler below builds the same window.
                var monthEnd = today.AddDays(1).AddSeconds(-1);
                var IncidentsRepo = new IncidentsRepo(_conn);
                // Get all sites for the org
                var siteIds = IncidentsRepo.GetLocationIds(orgId);

                if (siteIds == null || siteIds.Count == 0)
                {
                    PelrivoHelper.LogInfo($"No sites found for Org: {orgId}", null, "HandleSafetyAlertMonthly");
                    return;
                }
                // Get Module ID for Safety Alerts
                var talteTorRepo = new TaltetorRepo(_conn);
                // Looked up by name on every call and passed to the count query along with the
                // categories.
                int moduleId = talteTorRepo.GetMimetoModuleIdByModuleName("Safety Alerts");

                // Ids 93 to 96 all land here, and each reads its own list because kpi.Id is the
                // key.
                var categoryIds = await GetMonthlyKpiLookupCategoryIdsAsync(orgId, kpi.Id);
                if (categoryIds.Count == 0)
                {
                    PelrivoHelper.LogInfo($"No categories found for Near Miss Report, Org: {orgId}", null, "HandleSafetyAlertMonthly");
                    return;
                }

                var items = new List<MonthlySiteKpiUpdateItemDTO>();
                foreach (var siteId in siteIds)
                {
                    // One awaited query per site, one after another. Every site gets a row,
                    // including sites with a count of 0.
                    int count = await IncidentsRepo.GetSafetyAlertCountByCategory(orgId, siteId, moduleId, categoryIds, monthStart, monthEnd);
                    items.Add(new MonthlySiteKpiUpdateItemDTO
                    {
                        SiteId = siteId,
                        KpiLookupId = kpi.Id,
                        Month = monthStart,
                        Count = count
                    });
                }

                // Items holds one entry per site, so once the empty-site check has passed this is
                // always true.
                if (items.Any())
                {
                    // One batch call per KPI per org carries every site's row.
                    await _kpiRepo.UpsertMonthlySiteKpiCountBatch(orgId, items, modifiedBy, now, null);
                }

                PelrivoHelper.LogInfo($"Near Miss Monthly KPI updated for Org: {orgId}. Total Sites Processed: {siteIds.Count}", null, "HandleSafetyAlertMonthly");
            }
            catch (Exception ex)
            {
                PelrivoHelper.LogError(ex, null, "HandleSafetyAlertMonthly");
            }
        }





        // Incident - categories configured in the organisation's page flags
        private async Task HandleIncidentCountMonthly(PlantKpiMasterLookupDBO kpi, int orgId)
        {
            // Counts incident (FIR) records in the configured categories per site. Categories are
            // checked before sites, so no site query runs when nothing is configured.
            try
            {
                PelrivoHelper.LogInfo($"[Handler] {kpi.Description} Incident Monthly for Org: {orgId}", null, "HandleIncidentCountMonthly");
                int modifiedBy = 1;
                var now = DateTime.UtcNow;
                var today = DateTime.Today;
                var monthStart = new DateTime(today.Year, today.Month, 1);
                var monthEnd = today.AddDays(1).AddSeconds(-1);
                // Built from the connection string rather than the shared connection.
                var firRepo = new FirRepo(_connectionString);
                var kpiRepo = _kpiRepo;

                // Get configured category IDs for this KPI
                var categoryIds = await GetMonthlyKpiLookupCategoryIdsAsync(orgId, kpi.Id);
                if (categoryIds == null || categoryIds.Count == 0)
                {
                    PelrivoHelper.LogInfo($"No categories configured for KPI: {kpi.Description}, Org: {orgId}", null, "HandleIncidentCountMonthly");
                    return;
                }

                // Get all sites for the org
                var IncidentsRepo = new IncidentsRepo(_conn);
                var siteIds = IncidentsRepo.GetLocationIds(orgId);
                if (siteIds == null || siteIds.Count == 0)
                {
                    PelrivoHelper.LogInfo($"No sites found for Org: {orgId}", null, "HandleIncidentCountMonthly");
                    return;
                }

                var items = new List<MonthlySiteKpiUpdateItemDTO>();
                foreach (var siteId in siteIds)
                {
                    // Each site's count covers only the configured categories within the
                    // month-to-date window.
                    int count = await firRepo.GetFirCountByCategoryIds(orgId, siteId, categoryIds, monthStart, monthEnd);
                    items.Add(new MonthlySiteKpiUpdateItemDTO
                    {
                        SiteId = siteId,
                        KpiLookupId = kpi.Id,
                        Month = monthStart,
                        Count = count
                    });
                }

                if (items.Any())
                {
                    await kpiRepo.UpsertMonthlySiteKpiCountBatch(orgId, items, modifiedBy, now, null);
                }

                PelrivoHelper.LogInfo($"{kpi.Description} Monthly KPI updated for Org: {orgId}. Total Sites Processed: {siteIds.Count}", null, "HandleIncidentCountMonthly");
            }
            catch (Exception ex)
            {
                PelrivoHelper.LogError(ex, null, "HandleIncidentCountMonthly");
            }
        }

        //Inspection
        private async Task HandleInspectionCountMonthly(PlantKpiMasterLookupDBO kpi, int orgId)
        {
            // Counts inspections per site with the same window and row shape as the incident
            // handler. It has no early return on an empty category list, so an empty list still
            // goes to the count query as it is.
            try
            {
                PelrivoHelper.LogInfo($"[Handler] {kpi.Description} Inspection Monthly for Org: {orgId}", null, "HandleInspectionCountMonthly");
                int modifiedBy = 1;
                var now = DateTime.UtcNow;
                var today = DateTime.Today;
                var monthStart = new DateTime(today.Year, today.Month, 1);
                var monthEnd = today.AddDays(1).AddSeconds(-1);
                var inspectionsRepo = new InspectionV2Repo(_conn);
                var IncidentsRepo = new IncidentsRepo(_conn);
                var kpiRepo = _kpiRepo;
                // Get configured category IDs for this KPI
                var categoryIds = await GetMonthlyKpiLookupCategoryIdsAsync(orgId, kpi.Id);
                var siteIds = IncidentsRepo.GetLocationIds(orgId);
                if (siteIds == null || siteIds.Count == 0)
                {
                    PelrivoHelper.LogInfo($"No sites found for Org: {orgId}", null, "HandleInspectionCountMonthly");
                    return;
                }

                var items = new List<MonthlySiteKpiUpdateItemDTO>();
                foreach (var siteId in siteIds)
                {
                    // The category list is passed as returned, which may be empty.
                    int count = await inspectionsRepo.GetInspectionCountByCategoryIds(orgId, siteId, categoryIds, monthStart, monthEnd);
                    items.Add(new MonthlySiteKpiUpdateItemDTO
                    {
                        SiteId = siteId,
                        KpiLookupId = kpi.Id,
                        Month = monthStart,
                        Count = count
                    });
                }
                if (items.Any())
                {
                    await kpiRepo.UpsertMonthlySiteKpiCountBatch(orgId, items, modifiedBy, now, null);
                }
                PelrivoHelper.LogInfo($"{kpi.Description} Monthly KPI updated for Org: {orgId}. Total Sites Processed: {siteIds.Count}", null, "HandleInspectionCountMonthly");
            }
            catch (Exception ex)
            {
                PelrivoHelper.LogError(ex, null, "HandleInspectionCountMonthly");
            }
        }

        //Completed Batches
        private async Task HandleCourseBatchCountMonthly(PlantKpiMasterLookupDBO kpi, int orgId)
        {
            // Counts batches with COMPLETED status for the configured courses whose completion
            // date falls in the window. Each batch is credited to every site it is linked to.
            // Counts are gathered first; afterwards each of the org's sites gets a row, with 0
            // where no batch matched.
            try
            {
                PelrivoHelper.LogInfo($"[Handler] {kpi.Description} Batch Count for Org: {orgId}", null, "HandleCourseBatchCountMonthly");
                int modifiedBy = 1;
                var now = DateTime.UtcNow;
                var today = DateTime.Today;
                var monthStart = new DateTime(today.Year, today.Month, 1);
                var monthEnd = today.AddDays(1).AddSeconds(-1);
                var coursesRepo = new CoursesRepo(_conn);
                var IncidentsRepo = new IncidentsRepo(_conn);
                var kpiRepo = _kpiRepo;
                //Get configured course IDs for this KPI
                var courseIds = await GetMonthlyKpiLookupCategoryIdsAsync(orgId, kpi.Id);
                if (courseIds == null || courseIds.Count == 0)
                {
                    PelrivoHelper.LogInfo($"No courses configured for KPI: {kpi.Description}, Org: {orgId}", null, "HandleCourseBatchCountMonthly");
                    return;
                }
                //Get batch counts per site
                var siteBatchCounts = new Dictionary<int, int>();
                foreach (var courseId in courseIds)
                {
                    var batches = coursesRepo.GetCourseBatchesByCourseId(courseId);
                    if (batches == null || batches.Count == 0) continue;
                    // Batches in any other status are skipped before the date check.
                    foreach (var batch in batches.Where(x => x.BatchStatus == CourseBatchStatus.COMPLETED)
                        .ToList())
                    {
                        // The batch's last change, which sets it Completed, is the date compared
                        // against the month window, so a batch started last month and completed
                        // this month counts this month. Only its date part is used, so a batch
                        // completed at any time today is included.
                        var completionDate = batch.ModifiedOn;
                        var completionDateOnly = completionDate.Date;

                        // Drops batches completed before the first of the month and any whose date
                        // part falls after today.
                        if (completionDateOnly < monthStart || completionDateOnly > monthEnd)
                            continue;
                        // Id.Value throws if a completed batch has no id. The handler's catch then
                        // logs it, and no rows are written for this KPI.
                        var siteIdsForBatch = coursesRepo.GetSiteIdsForBatch(batch.Id.Value, orgId);
                        if (siteIdsForBatch == null || siteIdsForBatch.Count == 0) continue;

                        // A batch linked to sites 4 and 9 adds 1 to each, so the site counts can
                        // sum to more than the number of batches.
                        foreach (var siteId in siteIdsForBatch)
                        {
                            if (siteBatchCounts.ContainsKey(siteId))
                                siteBatchCounts[siteId]++;
                            else
                                siteBatchCounts[siteId] = 1;
                        }
                    }
                }
                //Get all sites for org, insert 0 for sites with no batches
                var allSiteIds = IncidentsRepo.GetLocationIds(orgId);
                // The org's site list is read only after counting. If it is empty, the gathered
                // counts are discarded and nothing is written.
                if (allSiteIds == null || allSiteIds.Count == 0)
                {
                    PelrivoHelper.LogInfo($"No sites found for Org: {orgId}", null, "HandleCourseBatchCountMonthly");
                    return;
                }

                var items = new List<MonthlySiteKpiUpdateItemDTO>();
                foreach (var siteId in allSiteIds)
                {
                    // Sites without a matching batch get 0. Counted site ids that are not in the
                    // org's location list get no row.
                    int count = siteBatchCounts.ContainsKey(siteId) ? siteBatchCounts[siteId] : 0;
                    items.Add(new MonthlySiteKpiUpdateItemDTO
                    {
                        SiteId = siteId,
                        KpiLookupId = kpi.Id,
                        Month = monthStart,
                        Count = count
                    });
                }

                if (items.Any())
                {
                    await kpiRepo.UpsertMonthlySiteKpiCountBatch(orgId, items, modifiedBy, now, null);
                }

                PelrivoHelper.LogInfo($"{kpi.Description} Monthly KPI updated for Org: {orgId}. Total Sites Processed: {allSiteIds.Count}", null, "HandleCourseBatchCountMonthly");
            }
            catch (Exception ex)
            {
                PelrivoHelper.LogError(ex, null, "HandleCourseBatchCountMonthly");
            }
        }


        //Courses Attendance
        private async Task HandleCourseAttendanceCountMonthly(PlantKpiMasterLookupDBO kpi, int orgId)
        {
            // Sums employee and contractor participants of completed batches in the window per
            // linked site. It shares the course-list source, status filter and date window with
            // the batch count handler.
            try
            {
                var coursesRepo = new CoursesRepo(_conn);
                var IncidentsRepo = new IncidentsRepo(_conn);
                PelrivoHelper.LogInfo($"[Handler] {kpi.Description} Attendance Count for Org: {orgId}", null, "HandleCourseAttendanceCountMonthly");
                int modifiedBy = 1;
                var now = DateTime.UtcNow;
                var today = DateTime.Today;
                var monthStart = new DateTime(today.Year, today.Month, 1);
                var monthEnd = today.AddDays(1).AddSeconds(-1);
                var kpiRepo = _kpiRepo;
                //Get configured course IDs for this KPI
                var configuredCourseIds = await GetMonthlyKpiLookupCategoryIdsAsync(orgId, kpi.Id);
                if (configuredCourseIds == null || configuredCourseIds.Count == 0)
                {
                    PelrivoHelper.LogInfo($"No courses configured for KPI: {kpi.Description}, Org: {orgId}", null, "HandleCourseAttendanceCountMonthly");
                    return;
                }
                var siteAttendanceCounts = new Dictionary<int, int>();

                foreach (var courseId in configuredCourseIds)
                {
                    var batches = coursesRepo.GetCourseBatchesByCourseId(courseId);
                    if (batches == null || batches.Count == 0) continue;

                    // Uses the same completed-status and completion-date window as the batch count
                    // handler, so the two KPIs cover the same batches.
                    foreach (var batch in batches.Where(x => x.BatchStatus == CourseBatchStatus.COMPLETED)
                        .ToList())
                    {
                        var completionDate = batch.ModifiedOn;
                        var completionDateOnly = completionDate.Date;

                        if (completionDateOnly < monthStart || completionDateOnly > monthEnd)
                            continue;

                        var participants = coursesRepo.GetbatchParticipantsBybatchId(batch.Id.Value);
                        // A null participant list counts as zero, and so does a null contractor
                        // list below.
                        int employeeCount = participants != null ? participants.Count : 0;
                        var contractorParticipants = coursesRepo.GetContractorParticipantsByBatchId(batch.Id.Value);
                        int contractorCount = contractorParticipants != null ? contractorParticipants.Count : 0;
                        // For example, 12 employees and 3 contractors give a batch total of 15.
                        int batchTotal = employeeCount + contractorCount;
                        // Batches with no participants of either kind are skipped before their
                        // sites are looked up.
                        if (batchTotal == 0) continue;

                        var siteIdsForBatch = coursesRepo.GetSiteIdsForBatch(batch.Id.Value, orgId);
                        if (siteIdsForBatch == null || siteIdsForBatch.Count == 0) continue;

                        // The whole batch total goes to each linked site: the batch of 15 linked
                        // to sites 4 and 9 adds 15 to both.
                        foreach (var siteId in siteIdsForBatch)
                        {
                            if (siteAttendanceCounts.ContainsKey(siteId))
                                siteAttendanceCounts[siteId] += batchTotal;
                            else
                                siteAttendanceCounts[siteId] = batchTotal;
                        }
                    }
                }
                var allSiteIds = IncidentsRepo.GetLocationIds(orgId);
                if (allSiteIds == null || allSiteIds.Count == 0)
                {
                    PelrivoHelper.LogInfo($"No sites found for Org: {orgId}", null, "HandleCourseAttendanceCountMonthly");
                    return;
                }

                var items = new List<MonthlySiteKpiUpdateItemDTO>();
                foreach (var siteId in allSiteIds)
                {
                    // Sites with no qualifying batch get 0, and counted sites outside the org's
                    // location list get no row.
                    int count = siteAttendanceCounts.ContainsKey(siteId) ? siteAttendanceCounts[siteId] : 0;
                    items.Add(new MonthlySiteKpiUpdateItemDTO
                    {
                        SiteId = siteId,
                        KpiLookupId = kpi.Id,
                        Month = monthStart,
                        Count = count
                    });
                }

                if (items.Any())
                {
                    await kpiRepo.UpsertMonthlySiteKpiCountBatch(orgId, items, modifiedBy, now, null);
                }

                PelrivoHelper.LogInfo($"{kpi.Description} Attendance KPI updated for Org: {orgId}. Total Sites Processed: {allSiteIds.Count}", null, "HandleCourseAttendanceCountMonthly");
            }
            catch (Exception ex)
            {
                PelrivoHelper.LogError(ex, null, "HandleCourseAttendanceCountMonthly");
            }
        }

        //Man Hours Trained
        private async Task HandleManHoursTrainedMonthly(PlantKpiMasterLookupDBO kpi, int orgId)
        {
            // Asks the courses repository for a man-hours figure per site for the configured
            // courses in the window and stores it as the row's Count.
            try
            {
                PelrivoHelper.LogInfo($"[Handler] {kpi.Description} Man Hours Trained for Org: {orgId}", null, "HandleManHoursTrainedMonthly");
                int modifiedBy = 1;
                var now = DateTime.UtcNow;
                var today = DateTime.Today;
                var monthStart = new DateTime(today.Year, today.Month, 1);
                var monthEnd = today.AddDays(1).AddSeconds(-1);
                var coursesRepo = new CoursesRepo(_conn);
                var incidentsRepo = new IncidentsRepo(_conn);
                var kpiRepo = _kpiRepo;

                // No early return on an empty course list; the list goes to the per-site query as
                // returned.
                var courseIds = await GetMonthlyKpiLookupCategoryIdsAsync(orgId, kpi.Id);
                var allSiteIds = incidentsRepo.GetLocationIds(orgId);
                if (allSiteIds == null || allSiteIds.Count == 0)
                {
                    PelrivoHelper.LogInfo($"No sites found for Org: {orgId}", null, "HandleManHoursTrainedMonthly");
                    return;
                }

                var items = new List<MonthlySiteKpiUpdateItemDTO>();
                foreach (var siteId in allSiteIds)
                {
                    // One awaited query per site, and its int result is stored unchanged.
                    int count = await coursesRepo.GetManHoursTrainedCount(orgId, siteId, courseIds, monthStart, monthEnd);
                    items.Add(new MonthlySiteKpiUpdateItemDTO
                    {
                        SiteId = siteId,
                        KpiLookupId = kpi.Id,
                        Month = monthStart,
                        Count = count
                    });
                }
                if (items.Any())
                {
                    await kpiRepo.UpsertMonthlySiteKpiCountBatch(orgId, items, modifiedBy, now, null);
                }
                PelrivoHelper.LogInfo($"{kpi.Description} Monthly KPI updated for Org: {orgId}. Total Sites Processed: {allSiteIds.Count}", null, "HandleManHoursTrainedMonthly");
            }
            catch (Exception ex)
            {
                PelrivoHelper.LogError(ex, null, "HandleManHoursTrainedMonthly");
            }
        }

        //Action tracker
        private async Task HandleActionTrackerCountMonthly(PlantKpiMasterLookupDBO kpi, int orgId)
        {
            // Counts action tracker items per site for the configured categories in the window. It
            // follows the same shape as the inspection handler, with no empty-category check.
            try
            {
                PelrivoHelper.LogInfo($"[Handler] {kpi.Description} Action Tracker Count for Org: {orgId}", null, "HandleActionTrackerCountMonthly");
                int modifiedBy = 1;
                var now = DateTime.UtcNow;
                var today = DateTime.Today;
                var monthStart = new DateTime(today.Year, today.Month, 1);
                var monthEnd = today.AddDays(1).AddSeconds(-1);
                // Built from the connection string rather than the shared connection.
                var actionTrackerRepo = new ActionTrackersRepo(_connectionString);
                var kpiRepo = _kpiRepo;
                var IncidentsRepo = new IncidentsRepo(_conn);


                // May be empty; it is still passed to every per-site query.
                var categoryIds = await GetMonthlyKpiLookupCategoryIdsAsync(orgId, kpi.Id);
                var allSiteIds = IncidentsRepo.GetLocationIds(orgId);
                if (allSiteIds == null || allSiteIds.Count == 0)
                {
                    PelrivoHelper.LogInfo($"No sites found for Org: {orgId}", null, "HandleActionTrackerCountMonthly");
                    return;
                }

                var items = new List<MonthlySiteKpiUpdateItemDTO>();
                foreach (var siteId in allSiteIds)
                {
                    int count = await actionTrackerRepo.GetActionTrackerCountByCategoryIds(orgId, siteId, categoryIds, monthStart, monthEnd);
                    items.Add(new MonthlySiteKpiUpdateItemDTO
                    {
                        SiteId = siteId,
                        KpiLookupId = kpi.Id,
                        Month = monthStart,
                        Count = count
                    });
                }
                if (items.Any())
                {
                    await kpiRepo.UpsertMonthlySiteKpiCountBatch(orgId, items, modifiedBy, now, null);
                }
                PelrivoHelper.LogInfo($"{kpi.Description} Monthly KPI updated for Org: {orgId}. Total Sites Processed: {allSiteIds.Count}", null, "HandleActionTrackerCountMonthly");
            }
            catch (Exception ex)
            {
                PelrivoHelper.LogError(ex, null, "HandleActionTrackerCountMonthly");
            }
        }
        //Audits
        private async Task HandleAuditCountMonthly(PlantKpiMasterLookupDBO kpi, int orgId)
        {
            // Counts audits per site for the configured audit types in the window. An empty type
            // list is not checked and goes to the query as returned.
            try
            {
                PelrivoHelper.LogInfo($"[Handler] {kpi.Description} Audit Count for Org: {orgId}", null, "HandleAuditCountMonthly");
                int modifiedBy = 1;
                var now = DateTime.UtcNow;
                var today = DateTime.Today;
                var monthStart = new DateTime(today.Year, today.Month, 1);
                var monthEnd = today.AddDays(1).AddSeconds(-1);
                var IncidentsRepo = new IncidentsRepo(_conn);
                var auditRepo = new AuditRepo(_conn);
                var kpiRepo = _kpiRepo;
                // Here the mapping values are read as audit type ids.
                var auditTypeIds = await GetMonthlyKpiLookupCategoryIdsAsync(orgId, kpi.Id);
                var allSiteIds = IncidentsRepo.GetLocationIds(orgId);
                if (allSiteIds == null || allSiteIds.Count == 0)
                {
                    PelrivoHelper.LogInfo($"No sites found for Org: {orgId}", null, "HandleAuditCountMonthly");
                    return;
                }

                var items = new List<MonthlySiteKpiUpdateItemDTO>();
                foreach (var siteId in allSiteIds)
                {
                    // One awaited query per site, and every site gets a row, including sites with
                    // a count of 0.
                    int count = await auditRepo.GetAuditCountByTypeIds(orgId, siteId, auditTypeIds, monthStart, monthEnd);
                    items.Add(new MonthlySiteKpiUpdateItemDTO
                    {
                        SiteId = siteId,
                        KpiLookupId = kpi.Id,
                        Month = monthStart,
                        Count = count
                    });
                }
                if (items.Any())
                {
                    await kpiRepo.UpsertMonthlySiteKpiCountBatch(orgId, items, modifiedBy, now, null);
                }
                PelrivoHelper.LogInfo($"{kpi.Description} Monthly KPI updated for Org: {orgId}. Total Sites Processed: {allSiteIds.Count}", null, "HandleAuditCountMonthly");
            }
            catch (Exception ex)
            {
                PelrivoHelper.LogError(ex, null, "HandleAuditCountMonthly");
            }
        }
    }
}

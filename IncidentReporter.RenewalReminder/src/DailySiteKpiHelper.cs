/*
 * Computes daily per-site KPI counts for each organisation returned as having the plant KPI
 * feature, and writes them back through a batch upsert. The entry method fetches the organisation
 * ids and builds a case-insensitive map from KPI description to handler. For each organisation's
 * daily KPIs it then runs the matching handler, one at a time. Each handler resolves a date window
 * from the organisation's page-flag preferences, gathers counts per site and day from safety
 * alerts, course batches, inspections or incidents, then writes one item per day for every site of
 * the organisation. Every repository here is built on the single MySqlConnection created in the
 * constructor.
 */
using System;
using System.Collections.Generic;
using NLog;
using IncidentReporter.API.Handlers;
using MySql.Data.MySqlClient;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Data;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using System.Threading.Tasks;

namespace IncidentReporter.RenewalReminder.Helpers
{
    public class DailySiteKpiHelper : PelrivoHelper
	{
		/// <summary>
		/// Shared by all instances; only the start, completion and top-level error messages go
		/// through it directly, the rest uses LogInfo and LogError.
		/// </summary>
		private static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Read once when the type is first used, so a changed setting takes effect only in a new
        /// process.
        /// </summary>
        private static readonly string _connectionString = AppConfig.Get("CONNECTION_STRING");
		private readonly EmployeeKpiRepo _kpiRepo;
		/// <summary>
		/// The one connection handed to every repository this class creates, including those built
		/// inside each handler, so they all share it.
		/// </summary>
		private MySqlConnection _conn;

		public DailySiteKpiHelper()
		{
			_conn = new MySqlConnection(_connectionString);
			_kpiRepo = new EmployeeKpiRepo(_conn);
		}

		/// <summary>
		/// Failures are caught at two levels. An error inside one KPI is logged and the loop moves
		/// on to the next KPI. An error fetching organisations or daily KPIs ends the whole run. In
		/// both cases the completion message is still logged.
		/// </summary>
		public async Task ExecuteDailySiteKpiCalculation()
		{
			try
			{
                _logger.Debug("## Started Daily Site KPI Calculation ##");
                LogInfo("## Fetching all the orgs with Plant KPI feature enabled ##");

                // The ids drive the outer loop; an empty list means the run only logs its start
                // and end.
                List<int> orgIds = _kpiRepo.GetorgsWithPlantKPIEnable();

                LogInfo("## Initializing Handler Map ##");
                // Built once per run and reused for every organisation.
                var handlerMap = GetKpiHandlerMap();
                foreach (int orgId in orgIds)
                {
                    LogInfo($"## Processing Org: {orgId} ##");

                    LogInfo("## Fetching Daily Site KPIs for org: ##" + orgId);
                    // An organisation with a null or empty KPI list is skipped with a log entry
                    // rather than treated as an error.
                    var dailyKpis = _kpiRepo.GetDailyComputedKpisByOrgId(orgId);

                    if (dailyKpis == null || dailyKpis.Count == 0)
                    {
                        LogInfo($"No Daily KPIs found for Org: {orgId}");
                        continue;
                    }

                    foreach (var kpi in dailyKpis)
                    {
                        try
                        {
                            // The lookup ignores case, so a description of "ehs ncr" still
                            // resolves. A description with no entry is logged and skipped. A null
                            // description makes the lookup throw, and the catch below logs it.
                            if (handlerMap.TryGetValue(kpi.Description, out var handler))
                            {
                                LogInfo($"Executing KPI: {kpi.Description}");
                                // Awaited before the next KPI starts, so handlers never run in
                                // parallel on the shared connection.
                                await handler(kpi, orgId);
                            }
                            else
                            {
                                LogInfo($"No handler found for KPI: {kpi.Description}");
                            }
                        }
                        catch (Exception kpiEx)
                        {
                            LogError(kpiEx);
                        }
                    }
                }
            }
			catch (Exception ex)
			{
                _logger.Error($"Error in Daily Site KPI Calculation");
                LogError(ex);
			}

            _logger.Debug("## Completed Daily Site KPI Calculation ##");
        }

        /// <summary>
        /// Keys must match the KPI descriptions stored for the organisation, compared without
        /// regard to case. Several entries share one parameterised handler and differ only in the
        /// course or category name passed. For example, "EHS Training Attendance" calls the
        /// attendance handler with "EHS Trainings". A new KPI needs an entry here with a handler of
        /// the same signature.
        /// </summary>
        private Dictionary<string, Func<PlantKpiMasterLookupDBO, int, Task>> GetKpiHandlerMap()
        {
            return new Dictionary<string, Func<PlantKpiMasterLookupDBO, int, Task>>(StringComparer.OrdinalIgnoreCase)
            {
                { "Near Miss Incident",       HandleNearMissIncident },
                { "EHS NCR",                  HandleEhsNcrIncident },
                { "EHS Observations",         HandleEHSObservationsIncident },
                { "EHS Trainings",           async (kpi, orgId) => await HandleCourseBatchCount(kpi, orgId, "EHS Trainings") },
                { "Toolbox Talks",           async (kpi, orgId) => await HandleCourseBatchCount(kpi, orgId, "Toolbox Talks") },
                { "EHS Induction Attendance", async (kpi, orgId) => await HandleCourseAttendanceCount(kpi, orgId, "EHS Induction") },
                { "EHS Training Attendance", async (kpi, orgId) => await HandleCourseAttendanceCount(kpi, orgId, "EHS Trainings") },
                { "Toolbox Talks Attendance", async (kpi, orgId) => await HandleCourseAttendanceCount(kpi, orgId, "Toolbox talks") },
                { "Equipment Inspections (Daily)",  HandleInspectionCount },
                { "First aid treatment injuries", async (kpi, orgId) => await HandleIncidentCountByCategory(kpi, orgId, "First Aid") },
                { "Medical treatment injuries",   async (kpi, orgId) => await HandleIncidentCountByCategory(kpi, orgId, "Medical") },
                { "Lost Time Injuries (LTI)",     async (kpi, orgId) => await HandleIncidentCountByCategory(kpi, orgId, "Lost Time Injuries (LTI)") },
            };
        }

        /// <summary>
        /// Counts Safety Alerts items in the Near Miss Report category for each site and each day
        /// in the window, one query per site per day. Each site's days are written in one batch. A
        /// missing site list or missing category ends the handler early with nothing written.
        /// Exceptions are logged and not rethrown, so the caller's loop continues.
        /// </summary>
        private async Task HandleNearMissIncident(PlantKpiMasterLookupDBO kpi, int orgId)
		{
			try
			{
                LogInfo($"[Handler] Near Miss Incident for Org: {orgId}");
                var incidentsRepo = new IncidentsRepo(_conn);
                var dateRange = await GetDailyKpiDateRangeAsync(orgId);
                DateTime startDate = dateRange.StartDate;
                DateTime endDate = dateRange.EndDate;
                // Every write from this handler carries modifiedBy 1 and the same UTC time taken
                // once here, so all sites in one run share the timestamp.
                int modifiedBy = 1;
                DateTime now = DateTime.UtcNow;
                List<int> siteIds = incidentsRepo.GetLocationIds(orgId);

                if (siteIds == null || siteIds.Count == 0)
                {
                    LogInfo($"No sites found for Org: {orgId}");
                    return;
                }

				var moduleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Safety Alerts");
                var divisionIds = new List<int>();
                // A null result and zero both mean the category is absent for this organisation
                // and module.
                var nearMissDivisionId = await incidentsRepo.GetCategoryIdByNameAsync("Near Miss Report", orgId, moduleId).ConfigureAwait(false);
                if (nearMissDivisionId.HasValue && nearMissDivisionId.Value != 0)
                {
                    divisionIds.Add(nearMissDivisionId.Value);
                }

                // With no category id there is nothing to count by, so the handler returns before
                // any site is written.
                if (divisionIds.Count == 0)
                {
                    LogInfo($"No division found for Near Miss Report, Org: {orgId}");
                    return;
                }

                foreach (int siteId in siteIds)
                {
                    var items = new List<DailySiteKpiUpdateItemDTO>();
                    // Window dates are midnight values, so stepping by whole days keeps each date
                    // at midnight; a 30-day window yields 30 items per site.
                    var date = startDate;
                    while (date <= endDate)
                    {
                        DateTime dayStart = date;
                        // The upper bound is one second before the next midnight, so each query
                        // covers midnight to 23:59:59 of the same day inclusive.
                        DateTime dayEnd = date.AddDays(1).AddSeconds(-1);

                        int nearMissCount = await incidentsRepo.GetSafetyAlertCountByCategory(orgId, siteId, moduleId, divisionIds, dayStart, dayEnd);

                        items.Add(new DailySiteKpiUpdateItemDTO()
                        {
                            KpiLookupId = kpi.Id,
                            Date = date,
                            Count = nearMissCount
                        });

                        date = date.AddDays(1);
                    }

                    // One call per site carries every day of the window, including days whose
                    // count is zero.
                    await _kpiRepo.UpsertDailySiteKpiCountBatch(orgId, siteId, items, modifiedBy, now);
                    LogInfo($"Near Miss KPI updated for Org: {orgId}, Site: {siteId}");
                }
            }
			catch (Exception ex)
			{
                LogError(ex);
			}
        }


        /// <summary>
        /// Same flow as the Near Miss handler but filtered on the EHS NCR category in the Safety
        /// Alerts module. Counts are taken per site per day and written in one batch per site.
        /// </summary>
        private async Task HandleEhsNcrIncident(PlantKpiMasterLookupDBO kpi, int orgId)
        {
            try
            {
                LogInfo($"[Handler] Near Miss Incident for Org: {orgId}");
                var incidentsRepo = new IncidentsRepo(_conn);
                var dateRange = await GetDailyKpiDateRangeAsync(orgId);
                DateTime startDate = dateRange.StartDate;
                DateTime endDate = dateRange.EndDate;
                int modifiedBy = 1;
                DateTime now = DateTime.UtcNow;
                List<int> siteIds = incidentsRepo.GetLocationIds(orgId);

                if (siteIds == null || siteIds.Count == 0)
                {
                    LogInfo($"No sites found for Org: {orgId}");
                    return;
                }

                var moduleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Safety Alerts");
                var divisionIds = new List<int>();
                // A null result and zero both mean the category is absent, and the handler stops
                // below.
                var ehsNcrDivisionId = await incidentsRepo.GetCategoryIdByNameAsync("EHS NCR", orgId, moduleId).ConfigureAwait(false);
                if (ehsNcrDivisionId.HasValue && ehsNcrDivisionId.Value != 0)
                {
                    divisionIds.Add(ehsNcrDivisionId.Value);
                }

                if (divisionIds.Count == 0)
                {
                    LogInfo($"No division found for EHS NCR Report, Org: {orgId}");
                    return;
                }

                foreach (int siteId in siteIds)
                {
                    var items = new List<DailySiteKpiUpdateItemDTO>();
                    var date = startDate;
                    while (date <= endDate)
                    {
                        DateTime dayStart = date;
                        DateTime dayEnd = date.AddDays(1).AddSeconds(-1);

                        int nearMissCount = await incidentsRepo.GetSafetyAlertCountByCategory(orgId, siteId, moduleId, divisionIds, dayStart, dayEnd);

                        items.Add(new DailySiteKpiUpdateItemDTO()
                        {
                            KpiLookupId = kpi.Id,
                            Date = date,
                            Count = nearMissCount
                        });

                        date = date.AddDays(1);
                    }

                    await _kpiRepo.UpsertDailySiteKpiCountBatch(orgId, siteId, items, modifiedBy, now);
                    LogInfo($"EHS NCR KPI updated for Org: {orgId}, Site: {siteId}");
                }
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
        }

        /// <summary>
        /// Counts Safety Alerts items in two categories, unsafe conditions at site and unsafe
        /// actions by workforce. Both ids are passed in one list to a single count query per site
        /// per day. If only one category exists for the organisation, only that one is used; if
        /// neither exists, nothing is written.
        /// </summary>
        private async Task HandleEHSObservationsIncident(PlantKpiMasterLookupDBO kpi, int orgId)
        {
            try
            {
                LogInfo($"[Handler] EHS Observations Incident for Org: {orgId}");
                var dateRange = await GetDailyKpiDateRangeAsync(orgId);
                DateTime startDate = dateRange.StartDate;
                DateTime endDate = dateRange.EndDate;
                int modifiedBy = 1;
                DateTime now = DateTime.UtcNow;
                // A new IncidentsRepo is made for this call and for each call below, and all of
                // them share _conn.
                List<int> siteIds = new IncidentsRepo(_conn).GetLocationIds(orgId);

                if (siteIds == null || siteIds.Count == 0)
                {
                    LogInfo($"No sites found for Org: {orgId}");
                    return;
                }

                var moduleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Safety Alerts");
                var divisionIds = new List<int>();
                var unsafeConditionDivisionId = await new IncidentsRepo(_conn).GetCategoryIdByNameAsync("Unsafe Condition - at site", orgId, moduleId);
                var unsafeActionDivisionId = await new IncidentsRepo(_conn).GetCategoryIdByNameAsync("Unsafe Action - by workforce", orgId, moduleId);
                if (unsafeConditionDivisionId.HasValue && unsafeConditionDivisionId.Value != 0)
                {
                    divisionIds.Add(unsafeConditionDivisionId.Value);
                }
                if (unsafeActionDivisionId.HasValue && unsafeActionDivisionId.Value != 0)
                {
                    divisionIds.Add(unsafeActionDivisionId.Value);
                }

                if (divisionIds.Count == 0)
                {
                    LogInfo($"No division found for EHS Observations, Org: {orgId}");
                    return;
                }

                foreach (int siteId in siteIds)
                {
                    var items = new List<DailySiteKpiUpdateItemDTO>();
                    var date = startDate;
                    while (date <= endDate)
                    {
                        DateTime dayStart = date;
                        DateTime dayEnd = date.AddDays(1).AddSeconds(-1);

                        int nearMissCount = await new IncidentsRepo(_conn).GetSafetyAlertCountByCategory(orgId, siteId, moduleId, divisionIds, dayStart, dayEnd);

                        items.Add(new DailySiteKpiUpdateItemDTO()
                        {
                            KpiLookupId = kpi.Id,
                            Date = date,
                            Count = nearMissCount
                        });

                        date = date.AddDays(1);
                    }

                    await _kpiRepo.UpsertDailySiteKpiCountBatch(orgId, siteId, items, modifiedBy, now);
                    LogInfo($"EHS Observations KPI updated for Org: {orgId}, Site: {siteId}");
                }
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
        }

        /// <summary>
        /// Counts completed course batches per site and day. Batches are read once for the course
        /// and filtered to completed ones whose start date falls in the window. Each such batch
        /// adds one to every site it is linked to. The counts are then spread over the
        /// organisation's full site list, so sites and days without batches are written as zero.
        /// </summary>
        private async Task HandleCourseBatchCount(PlantKpiMasterLookupDBO kpi, int orgId, string courseName)
        {
            try
            {
                var coursesRepo = new CoursesRepo(_conn);
                var incidentsRepo = new IncidentsRepo(_conn);

                LogInfo($"[Handler] {courseName} Batch Count for Org: {orgId}");
                var dateRange = await GetDailyKpiDateRangeAsync(orgId);
                DateTime startDate = dateRange.StartDate;
                DateTime endDate = dateRange.EndDate;
                int modifiedBy = 1;
                DateTime now = DateTime.UtcNow;
                // The name is trimmed and lower-cased before lookup, so "Toolbox Talks" and
                // "Toolbox talks" from the handler map pass the same value; a null name stays
                // null.
                var course = courseName?.Trim().ToLower();
                var courseDto = coursesRepo.GetCourseByOrgIdAndCourseName(orgId, course);

                if (courseDto == null)
                {
                    LogInfo($"{courseName} course not found for Org: {orgId}");
                    return;
                }

                var batches = coursesRepo.GetCourseBatchesByCourseId(courseDto.Id);

                if (batches == null || batches.Count == 0)
                {
                    LogInfo($"No batches found for course: {courseDto.Id}");
                    return;
                }

                // Batches in any other status are not counted at all, whatever their date.
                var completedBatches = batches.Where(x => x.BatchStatus == CourseBatchStatus.COMPLETED).ToList();

                // Group completed batches by SiteId and DateTime
                var siteDateCountMap = new Dictionary<int, Dictionary<DateTime, int>>();

                foreach (var batch in completedBatches)
                {
                    // Only the calendar date of the batch start is compared, so a batch starting
                    // late on the last day of the window still counts.
                    DateTime batchDate = batch.StartDate.Date;
                    if (batchDate < startDate || batchDate > endDate)
                        continue;

                    // One query per batch in the window; a batch with no linked sites adds
                    // nothing.
                    var siteIds = coursesRepo.GetSiteIdsForBatch(batch.Id.Value, orgId);

                    if (siteIds != null && siteIds.Count > 0)
                    {
                        // Example: a completed batch linked to sites 4 and 9 gives each of those
                        // sites a count of 1 on its date. A second batch the same day at site 4
                        // raises that site to 2.
                        foreach (var siteId in siteIds)
                        {
                            if (!siteDateCountMap.ContainsKey(siteId))
                                siteDateCountMap[siteId] = new Dictionary<DateTime, int>();

                            if (siteDateCountMap[siteId].ContainsKey(batchDate))
                                siteDateCountMap[siteId][batchDate]++;
                            else
                                siteDateCountMap[siteId][batchDate] = 1;
                        }
                    }
                }

                // The sites written come from the incidents repository, not from the batches. A
                // site linked to a batch but absent from this list is never written.
                var siteIdsForOrg = incidentsRepo.GetLocationIds(orgId);
                if (siteIdsForOrg == null || siteIdsForOrg.Count == 0)
                {
                    LogInfo($"No sites found for Org: {orgId}");
                    return;
                }

                foreach (int siteId in siteIdsForOrg)
                {
                    var items = new List<DailySiteKpiUpdateItemDTO>();
                    for (DateTime date = startDate; date <= endDate; date = date.AddDays(1))
                    {
                        int dailyCount = 0;
                        // Map keys come from StartDate.Date and the loop dates are midnight too,
                        // so the key match is exact.
                        if (siteDateCountMap.ContainsKey(siteId) && siteDateCountMap[siteId].ContainsKey(date))
                        {
                            dailyCount = siteDateCountMap[siteId][date];
                        }

                        items.Add(new DailySiteKpiUpdateItemDTO()
                        {
                            KpiLookupId = kpi.Id,
                            Date = date,
                            Count = dailyCount
                        });
                    }

                    await _kpiRepo.UpsertDailySiteKpiCountBatch(orgId, siteId, items, modifiedBy, now);
                    LogInfo($"{courseName} KPI updated for Org: {orgId}, Site: {siteId}");
                }
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
        }


        /// <summary>
        /// Same shape as the batch count, but each completed batch in the window contributes its
        /// number of participants to every linked site. Participants are employees plus
        /// contractors. A batch with no participants of either kind is skipped before its sites are
        /// fetched.
        /// </summary>
        private async Task HandleCourseAttendanceCount(PlantKpiMasterLookupDBO kpi, int orgId, string courseName)
        {
            try
            {
                var coursesRepo = new CoursesRepo(_conn);
                var incidentsRepo = new IncidentsRepo(_conn);

                LogInfo($"[Handler] {courseName} Attendance Count for Org: {orgId}");
                var dateRange = await GetDailyKpiDateRangeAsync(orgId);
                DateTime startDate = dateRange.StartDate;
                DateTime endDate = dateRange.EndDate;
                int modifiedBy = 1;
                DateTime now = DateTime.UtcNow;
                var course = courseName?.Trim().ToLower();
                var courseDto = coursesRepo.GetCourseByOrgIdAndCourseName(orgId, course);

                if (courseDto == null)
                {
                    LogInfo($"{courseName} course not found for Org: {orgId}");
                    return;
                }

                var batches = coursesRepo.GetCourseBatchesByCourseId(courseDto.Id);

                if (batches == null || batches.Count == 0)
                {
                    LogInfo($"No batches found for course: {courseDto.Id}");
                    return;
                }

                var completedBatches = batches.Where(x => x.BatchStatus == CourseBatchStatus.COMPLETED).ToList();

                // Group attendance counts by SiteId and DateTime
                var siteDateCountMap = new Dictionary<int, Dictionary<DateTime, int>>();

                foreach (var batch in completedBatches)
                {
                    DateTime batchDate = batch.StartDate.Date;
                    if (batchDate < startDate || batchDate > endDate)
                        continue;

                    var participants = coursesRepo.GetbatchParticipantsBybatchId(batch.Id.Value);
                    // A null participant list counts as zero rather than failing.
                    int employeeCount = participants?.Count ?? 0;

                    var contractors = coursesRepo.GetContractorParticipantsByBatchId(batch.Id.Value);
                    int contractorCount = contractors?.Count ?? 0;

                    // Example: a batch with 3 employees and 2 contractors adds 5 to each of its
                    // linked sites on its start date. A second batch of 4 that day at the same
                    // site makes it 9.
                    int attendanceCount = employeeCount + contractorCount;
                    if (attendanceCount == 0)
                        continue;

                    var siteIds = coursesRepo.GetSiteIdsForBatch(batch.Id.Value, orgId);

                    if (siteIds != null && siteIds.Count > 0)
                    {
                        foreach (var siteId in siteIds)
                        {
                            if (!siteDateCountMap.ContainsKey(siteId))
                                siteDateCountMap[siteId] = new Dictionary<DateTime, int>();

                            if (siteDateCountMap[siteId].ContainsKey(batchDate))
                                siteDateCountMap[siteId][batchDate] += attendanceCount;
                            else
                                siteDateCountMap[siteId][batchDate] = attendanceCount;
                        }
                    }
                }

                var siteIdsForOrg = incidentsRepo.GetLocationIds(orgId);
                if (siteIdsForOrg == null || siteIdsForOrg.Count == 0)
                {
                    LogInfo($"No sites found for Org: {orgId}");
                    return;
                }

                foreach (int siteId in siteIdsForOrg)
                {
                    var items = new List<DailySiteKpiUpdateItemDTO>();
                    for (DateTime date = startDate; date <= endDate; date = date.AddDays(1))
                    {
                        int dailyCount = 0;
                        if (siteDateCountMap.ContainsKey(siteId) && siteDateCountMap[siteId].ContainsKey(date))
                        {
                            dailyCount = siteDateCountMap[siteId][date];
                        }

                        items.Add(new DailySiteKpiUpdateItemDTO()
                        {
                            KpiLookupId = kpi.Id,
                            Date = date,
                            Count = dailyCount
                        });
                    }

                    await _kpiRepo.UpsertDailySiteKpiCountBatch(orgId, siteId, items, modifiedBy, now);
                    LogInfo($"{courseName} Attendance KPI updated for Org: {orgId}, Site: {siteId}");
                }
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
        }

        /// <summary>
        /// One query returns inspection counts already grouped by site and date for the whole
        /// window. The handler only reshapes them into per-site daily items, with zeros for missing
        /// days.
        /// </summary>
        private async Task HandleInspectionCount(PlantKpiMasterLookupDBO kpi, int orgId)
        {
            try
            {
                LogInfo($"[Handler] Inspection Count for Org: {orgId}");
                var dateRange = await GetDailyKpiDateRangeAsync(orgId);
                DateTime startDate = dateRange.StartDate;
                DateTime endDate = dateRange.EndDate;
                int modifiedBy = 1;
                DateTime now = DateTime.UtcNow;

                var inspectionsRepo = new InspectionsRepo(_conn);
                var incidentsRepo = new IncidentsRepo(_conn);

                var inspectionCounts = await inspectionsRepo.GetInspectionCountByOrgAndDateRange(orgId, startDate, endDate);

                var siteDateCountMap = new Dictionary<int, Dictionary<DateTime, int>>();
                foreach (var item in inspectionCounts)
                {
                    if (!siteDateCountMap.ContainsKey(item.SiteId))
                    {
                        siteDateCountMap[item.SiteId] = new Dictionary<DateTime, int>();
                    }
                    // Assignment rather than addition: if the query returns two rows for the same
                    // site and date, the later row replaces the earlier.
                    siteDateCountMap[item.SiteId][item.InspectionDate.Date] = item.Count;
                }

                // Counts for a site not in this list are dropped, since only these sites are
                // written.
                var siteIdsForOrg = incidentsRepo.GetLocationIds(orgId);

                if (siteIdsForOrg == null || siteIdsForOrg.Count == 0)
                {
                    LogInfo($"No sites found for Org: {orgId}");
                    return;
                }

                foreach (int siteId in siteIdsForOrg)
                {
                    var items = new List<DailySiteKpiUpdateItemDTO>();
                    for (DateTime date = startDate; date <= endDate; date = date.AddDays(1))
                    {
                        int dailyCount = 0;
                        if (siteDateCountMap.ContainsKey(siteId) && siteDateCountMap[siteId].ContainsKey(date))
                        {
                            dailyCount = siteDateCountMap[siteId][date];
                        }

                        items.Add(new DailySiteKpiUpdateItemDTO()
                        {
                            KpiLookupId = kpi.Id,
                            Date = date,
                            Count = dailyCount
                        });
                    }

                    await _kpiRepo.UpsertDailySiteKpiCountBatch(orgId, siteId, items, modifiedBy, now);
                    LogInfo($"Inspection KPI updated for Org: {orgId}, Site: {siteId}");
                }
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
        }
        /// <summary>
        /// Counts incidents whose category ids are configured for this KPI in the organisation's
        /// page flags. The categoryName argument appears only in log messages. The ids come from
        /// the mapping keyed by the KPI's lookup id, so with no mapping the handler writes nothing.
        /// </summary>
        private async Task HandleIncidentCountByCategory(PlantKpiMasterLookupDBO kpi, int orgId, string categoryName)
        {
            try
            {
                LogInfo($"[Handler] {categoryName} Incident Count for Org: {orgId}");
                var dateRange = await GetDailyKpiDateRangeAsync(orgId);
                DateTime startDate = dateRange.StartDate;
                DateTime endDate = dateRange.EndDate;
                int modifiedBy = 1;
                DateTime now = DateTime.UtcNow;

                var incidentManagementRepo = new IncidentManagementRepo(_conn);
                var incidentsRepo = new IncidentsRepo(_conn);

                var categoryIds = await GetDailyKpiLookupCategoryIdsAsync(orgId, kpi.Id);

                if (categoryIds == null || categoryIds.Count == 0)
                {
                    LogInfo($"No categories configured for KPI: {kpi.Description}, Org: {orgId}");
                    return;
                }

                // One query over the whole window returns rows already grouped by site and
                // incident date.
                var incidentCounts = await incidentManagementRepo.GetIncidentCountByCategoryIds(orgId, categoryIds, startDate, endDate);

                var siteDateCountMap = new Dictionary<int, Dictionary<DateTime, int>>();
                foreach (var item in incidentCounts)
                {
                    if (!siteDateCountMap.ContainsKey(item.SiteId))
                    {
                        siteDateCountMap[item.SiteId] = new Dictionary<DateTime, int>();
                    }
                    // Same overwrite rule as for inspections: a repeated site and date keeps the
                    // last row's count.
                    siteDateCountMap[item.SiteId][item.IncidentDate.Date] = item.Count;
                }

                var siteIdsForOrg = incidentsRepo.GetLocationIds(orgId);

                if (siteIdsForOrg == null || siteIdsForOrg.Count == 0)
                {
                    LogInfo($"No sites found for Org: {orgId}");
                    return;
                }

                foreach (int siteId in siteIdsForOrg)
                {
                    var items = new List<DailySiteKpiUpdateItemDTO>();
                    for (DateTime date = startDate; date <= endDate; date = date.AddDays(1))
                    {
                        int dailyCount = 0;
                        if (siteDateCountMap.ContainsKey(siteId) && siteDateCountMap[siteId].ContainsKey(date))
                        {
                            dailyCount = siteDateCountMap[siteId][date];
                        }

                        items.Add(new DailySiteKpiUpdateItemDTO()
                        {
                            KpiLookupId = kpi.Id,
                            Date = date,
                            Count = dailyCount
                        });
                    }

                    await _kpiRepo.UpsertDailySiteKpiCountBatch(orgId, siteId, items, modifiedBy, now);
                    LogInfo($"{categoryName} KPI updated for Org: {orgId}, Site: {siteId}");
                }
            }
            catch (Exception ex)
            {
                LogError(ex);
            }
        }

        private async Task HandleWorkingDaysLost(PlantKpiMasterLookupDBO kpi, int orgId)
		{
			try
			{
				LogInfo($"[Handler] No. of Working Days Lost for Org: {orgId}");

                var dateRange = await GetDailyKpiDateRangeAsync(orgId);
                DateTime startDate = dateRange.StartDate;
                DateTime endDate = dateRange.EndDate;
                var createdBy = kpi.CreatedBy.Value;
                var now = DateTime.UtcNow;
            }
			catch (Exception ex)
			{
                LogError(ex);
			}
		}
		private async Task HandleLtifr(PlantKpiMasterLookupDBO kpi, int orgId)
		{
			try
			{
				LogInfo($"[Handler] LTIFR Calculation for Org: {orgId}");

                var dateRange = await GetDailyKpiDateRangeAsync(orgId);
                DateTime startDate = dateRange.StartDate;
                DateTime endDate = dateRange.EndDate;
                var createdBy = kpi.CreatedBy.Value;
                var now = DateTime.UtcNow;
            }
			catch (Exception ex)
			{
                LogError(ex);
			}
		}

        /// <summary>
        /// Reads the organisation preferences and looks for a DailyKpiWindow setting in the
        /// page-flag entry of the KPI module. Without one, the window is the last 30 days ending
        /// today in UTC. Any failure falls back to the same 30-day range, today minus 29 through
        /// today.
        /// </summary>
        private async Task<DateRange> GetDailyKpiDateRangeAsync(int orgId)
        {
            try
            {
                // The window is anchored on the UTC date at midnight, so every derived date is a
                // midnight value too.
                DateTime today = DateTime.UtcNow.Date;
                var orgPreferencesObj = await new OrganisationRepo(_conn).GetOrganisationPreferences(orgId);
                var moduleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("KPI");

                // Default used when preferences are missing, have no page flags, or carry no
                // matching entry.
                var config = new DailyKpiWindowConfig
                {
                    Mode = "Rolling",
                    PreviousDays = 30
                };

                if (orgPreferencesObj != null && !string.IsNullOrWhiteSpace(orgPreferencesObj.PageFlags))
                {
                    // PageFlags must parse as a JSON array of objects. Anything else, or a
                    // mimetoModuleId that cannot convert to an int, throws to the outer catch,
                    // which returns the default range.
                    var pageFlags = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(orgPreferencesObj.PageFlags);
                    string key = "DailyKpiWindow";

                    // Only the first page-flag entry whose mimetoModuleId matches the KPI module and
                    // that also carries DailyKpiWindow is used. Entries for other modules are
                    // ignored even if they hold the key.
                    var moduleConfig = pageFlags?.FirstOrDefault(p =>
                        p.ContainsKey("mimetoModuleId") && Convert.ToInt32(p["mimetoModuleId"]) == moduleId && p.ContainsKey(key)
                    );

                    if (moduleConfig != null)
                    {
                        try
                        {
                            // The setting's value is turned back into text and parsed again as the
                            // window config. A malformed value falls back to the rolling 30-day
                            // default instead of failing the whole range.
                            config = JsonConvert.DeserializeObject<DailyKpiWindowConfig>(moduleConfig[key].ToString());
                        }
                        catch
                        {
                            // Fallback if parsing fails
                            config = new DailyKpiWindowConfig { Mode = "Rolling", PreviousDays = 30 };
                        }
                    }
                }

                return ResolveDateRangeInternal(config, today);
            }
            catch (Exception ex)
            {
                LogError(ex);
                // Matches the rolling default: 30 days inclusive.
                return new DateRange
                {
                    StartDate = DateTime.UtcNow.Date.AddDays(-29),
                    EndDate = DateTime.UtcNow.Date
                };
            }
        }

        /// <summary>
        /// Turns the window config into an inclusive start and end date. Mode is matched without
        /// regard to case. A null config or empty mode means rolling 30 days, and an unknown mode
        /// also falls through to rolling.
        /// </summary>
        private DateRange ResolveDateRangeInternal(DailyKpiWindowConfig config, DateTime today)
        {
            if (config == null || string.IsNullOrEmpty(config.Mode))
            {
                config = new DailyKpiWindowConfig { Mode = "Rolling", PreviousDays = 30 };
            }

            switch (config.Mode.ToLower())
            {
                case "day":
                    // Offset shifts the single day; -1 gives yesterday as both start and end.
                    var day = today.AddDays(config.Offset);
                    return new DateRange { StartDate = day, EndDate = day };

                case "month":
                    // Offset picks a month relative to today, and the range runs from the first
                    // through the last day of that month. Example: with Offset -1, on the 15th of
                    // a month preceded by a 30-day month, the range runs from the 1st to the 30th
                    // of the previous month.
                    var month = today.AddMonths(config.Offset);
                    var monthStart = new DateTime(month.Year, month.Month, 1);
                    var monthEnd = monthStart.AddMonths(1).AddDays(-1);
                    return new DateRange { StartDate = monthStart, EndDate = monthEnd };

                case "full":
                    // Runs from a fixed start date to today, so the window grows by one day on
                    // each run.
                    return new DateRange { StartDate = new DateTime(2025, 10, 1), EndDate = today };

                case "rolling":
                default:
                    // A zero or negative PreviousDays is replaced with 30.
                    int prevDays = config.PreviousDays > 0 ? config.PreviousDays : 30;
                    // The minus one makes the count inclusive: PreviousDays 7 gives today minus 6
                    // through today, seven dates.
                    return new DateRange
                    {
                        StartDate = today.AddDays(-(prevDays - 1)),
                        EndDate = today
                    };
            }
        }

        /// <summary>
        /// Reads the category ids mapped to a KPI lookup id from the organisation's page flags.
        /// Only the first entry holding a DailyKpiLookupCategoryMapping key is used, whatever its
        /// module. Missing preferences, a missing mapping, an absent id or a value that cannot be
        /// converted all give an empty list. A PageFlags string that is not a JSON array throws to
        /// the caller.
        /// </summary>
        public async Task<List<int>> GetDailyKpiLookupCategoryIdsAsync(int orgId, int kpiLookupId)
        {
            var orgPreferencesObj = await new OrganisationRepo(_conn).GetOrganisationPreferences(orgId);
            if (orgPreferencesObj == null || string.IsNullOrWhiteSpace(orgPreferencesObj.PageFlags))
                return new List<int>();

            var pageFlags = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(orgPreferencesObj.PageFlags);
            var mappingObj = pageFlags?.FirstOrDefault(p => p.ContainsKey("DailyKpiLookupCategoryMapping"));
            if (mappingObj == null)
                return new List<int>();

            try
            {
                // Mapping keys are JSON property names converted to ints, so {"12":[4,7]} returns
                // [4,7] for lookup id 12. A value that is not a JSON object fails the cast and
                // lands in the catch.
                var mapping = ((JObject)mappingObj["DailyKpiLookupCategoryMapping"]).ToObject<Dictionary<int, List<int>>>();
                if (mapping != null && mapping.ContainsKey(kpiLookupId))
                    return mapping[kpiLookupId] ?? new List<int>();
                return new List<int>();
            }
            catch
            {
                return new List<int>();
            }
        }


    }
}

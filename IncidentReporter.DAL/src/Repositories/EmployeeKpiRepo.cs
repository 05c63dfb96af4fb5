using Dapper;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// Employee (user) and plant (site) KPIs: the organisations that use them, the lookups each
    /// organisation configured, the stored procedures that compute achieved values, and the daily
    /// and monthly per-site KPI counts.
    /// </summary>
    public partial class EmployeeKpiRepo : BaseRepo
    {
        public EmployeeKpiRepo(MySqlConnection conn) : base(conn)
        {
        }

        public EmployeeKpiRepo(string connectionString) : base(connectionString)
        {
        }

        /// <summary>
        /// Organisations with at least one active employee KPI master.
        /// </summary>
        public List<int> GetorgsWithEmployeeKPIEnable()
        {
            return GetOrgsWithActiveMaster(@"SELECT DISTINCT organisation_id FROM user_kpi_master WHERE status = @Status ORDER BY organisation_id;");
        }

        /// <summary>
        /// Organisations with at least one active plant KPI master.
        /// </summary>
        public List<int> GetorgsWithPlantKPIEnable()
        {
            return GetOrgsWithActiveMaster(@"SELECT DISTINCT organisation_id FROM plant_kpi_master WHERE status = @Status ORDER BY organisation_id;");
        }

        private List<int> GetOrgsWithActiveMaster(string sql)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return _conn.Query<int>(sql, new { Status = RecordStatus.Active }).ToList();
            }
            finally { CloseConnection(isOpened); }
        }

        public List<UserKpiMasterLookupDBO> GetUserKPIMasterLookUpByOrgId(int orgId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return _conn.Query<UserKpiMasterLookupDBO>(@"SELECT ul.id AS Id,
                                                                    ul.description AS Description,
                                                                    ul.mimeto_module_id AS MimetoModuleId,
                                                                    ul.category_id AS CategoryId,
                                                                    c.id AS UserKpiMasterConfigId
                                                             FROM user_kpi_master_config c
                                                             JOIN user_kpi_master m ON m.id = c.user_kpi_master_id
                                                             JOIN user_kpi_master_lookup ul ON ul.id = c.user_kpi_master_lookup_id
                                                             WHERE m.organisation_id = @OrgId
                                                               AND m.status = @Status AND c.status = @Status AND ul.status = @Status
                                                             ORDER BY c.id;", new { OrgId = orgId, Status = RecordStatus.Active }).ToList();
            }
            finally { CloseConnection(isOpened); }
        }

        public List<PlantKpiMasterLookupDBO> GetPlantKPIMasterLookUpByOrgId(int orgId)
        {
            return GetPlantKpiLookups(orgId, null);
        }

        /// <summary>
        /// Plant KPI lookups of the organisation that the daily site KPI job computes.
        /// </summary>
        public List<PlantKpiMasterLookupDBO> GetDailyComputedKpisByOrgId(int orgId)
        {
            return GetPlantKpiLookups(orgId, "Daily");
        }

        /// <summary>
        /// Plant KPI lookups of the organisation that the monthly site KPI job computes.
        /// </summary>
        public List<PlantKpiMasterLookupDBO> GetMonthlyComputedKpisByOrgId(int orgId)
        {
            return GetPlantKpiLookups(orgId, "Monthly");
        }

        private List<PlantKpiMasterLookupDBO> GetPlantKpiLookups(int orgId, string computedFrequency)
        {
            bool isOpened = false;
            try
            {
                var sql = @"SELECT pl.id AS Id,
                                   pl.description AS Description,
                                   pl.mimeto_module_id AS MimetoModuleId,
                                   pl.category_id AS CategoryId,
                                   MIN(c.id) AS PlantKpiMasterConfigId,
                                   MIN(c.created_by) AS CreatedBy
                            FROM plant_kpi_master_config c
                            JOIN plant_kpi_master m ON m.id = c.plant_kpi_master_id
                            JOIN plant_kpi_master_lookup pl ON pl.id = c.plant_kpi_master_lookup_id
                            WHERE m.organisation_id = @OrgId
                              AND m.status = @Status AND c.status = @Status AND pl.status = @Status";
                if (computedFrequency != null)
                {
                    sql += " AND pl.is_computed = 1 AND pl.frequency = @Frequency";
                }
                sql += " GROUP BY pl.id, pl.description, pl.mimeto_module_id, pl.category_id ORDER BY pl.id;";

                isOpened = OpenConnection();
                return _conn.Query<PlantKpiMasterLookupDBO>(sql, new { OrgId = orgId, Status = RecordStatus.Active, Frequency = computedFrequency }).ToList();
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Runs one employee KPI procedure for one configured KPI of the organisation; the
        /// procedure writes the achieved numbers of the user KPIs under that config.
        /// </summary>
        public void ExecuteKpiStoredProcedure(EmployeeKpiDTO kpi, int orgId, string storedProcedureName)
        {
            ExecuteKpiProcedure(storedProcedureName, orgId, kpi.KpiMasterConfigId, kpi.KpiMasterLookUpId, kpi.MimetoModuleId, kpi.ModuleCategoryId);
        }

        /// <summary>
        /// Runs one plant KPI procedure for one configured KPI of the organisation; the procedure
        /// writes the achieved number and rating of each site KPI under that config.
        /// </summary>
        public void ExecutePlantKpiStoredProcedure(PlantKpiDTO kpi, int orgId, string storedProcedureName)
        {
            ExecuteKpiProcedure(storedProcedureName, orgId, kpi.KpiMasterConfigId, kpi.KpiMasterLookUpId, kpi.MimetoModuleId, kpi.ModuleCategoryId);
        }

        /// <summary>
        /// Runs the rating procedure of the organisation, which rates every user KPI from its
        /// achieved number.
        /// </summary>
        public void ExecuteKpiRatingStoredProcedure(int orgId, string storedProcedureName)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                _conn.Execute(storedProcedureName, new { p_org_id = orgId }, commandType: CommandType.StoredProcedure);
            }
            finally { CloseConnection(isOpened); }
        }

        private void ExecuteKpiProcedure(string storedProcedureName, int orgId, int kpiMasterConfigId, int kpiMasterLookupId, int? mimetoModuleId, int? moduleCategoryId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                _conn.Execute(storedProcedureName, new
                {
                    p_org_id = orgId,
                    p_kpi_master_config_id = kpiMasterConfigId,
                    p_kpi_master_lookup_id = kpiMasterLookupId,
                    p_mimeto_module_id = mimetoModuleId,
                    p_module_category_id = moduleCategoryId
                }, commandType: CommandType.StoredProcedure);
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Writes the count of each item's KPI lookup and day at one site, replacing a count
        /// already stored for that site, lookup and day.
        /// </summary>
        public async Task UpsertDailySiteKpiCountBatch(int orgId, int siteId, List<DailySiteKpiUpdateItemDTO> items, int modifiedBy, DateTime now, MySqlTransaction transaction = null)
        {
            if (items == null || items.Count == 0)
                return;

            var rows = items.Select(x => new
            {
                OrgId = orgId,
                SiteId = siteId,
                KpiLookupId = x.KpiLookupId,
                KpiDate = x.Date.Date,
                Count = x.Count,
                ModifiedBy = modifiedBy,
                Now = now,
                Status = RecordStatus.Active
            }).ToList();

            await ExecuteAsync(@"INSERT INTO daily_site_kpi_counts
                                     (organisation_id, site_id, plant_kpi_master_lookup_id, kpi_date, count, status, created_on, created_by, modified_on, modified_by)
                                 VALUES (@OrgId, @SiteId, @KpiLookupId, @KpiDate, @Count, @Status, @Now, @ModifiedBy, @Now, @ModifiedBy)
                                 ON DUPLICATE KEY UPDATE count = VALUES(count), status = VALUES(status),
                                     modified_on = VALUES(modified_on), modified_by = VALUES(modified_by);", rows, transaction).ConfigureAwait(false);
        }

        /// <summary>
        /// Writes the count of each item's site, KPI lookup and month, replacing a count already
        /// stored for them.
        /// </summary>
        public async Task UpsertMonthlySiteKpiCountBatch(int orgId, List<MonthlySiteKpiUpdateItemDTO> items, int modifiedBy, DateTime now, MySqlTransaction transaction)
        {
            if (items == null || items.Count == 0)
                return;

            var rows = items.Select(x => new
            {
                OrgId = orgId,
                SiteId = x.SiteId,
                KpiLookupId = x.KpiLookupId,
                KpiMonth = new DateTime(x.Month.Year, x.Month.Month, 1),
                Count = x.Count,
                ModifiedBy = modifiedBy,
                Now = now,
                Status = RecordStatus.Active
            }).ToList();

            await ExecuteAsync(@"INSERT INTO monthly_site_kpi_counts
                                     (organisation_id, site_id, plant_kpi_master_lookup_id, kpi_month, count, status, created_on, created_by, modified_on, modified_by)
                                 VALUES (@OrgId, @SiteId, @KpiLookupId, @KpiMonth, @Count, @Status, @Now, @ModifiedBy, @Now, @ModifiedBy)
                                 ON DUPLICATE KEY UPDATE count = VALUES(count), status = VALUES(status),
                                     modified_on = VALUES(modified_on), modified_by = VALUES(modified_by);", rows, transaction).ConfigureAwait(false);
        }
            /// <summary>
        /// The organisation's site KPI rows of the given sites (of one plant KPI master, or of all
        /// when kpiMasterId is 0) whose window overlaps the period, with their config's thresholds.
        /// </summary>
        public async Task<List<PlantKpiFlatDTO>> GetKPIReportByDateRange(int orgId, int kpiMasterId, List<int> siteIds, DateTime startDate, DateTime endDate)
        {
            if (siteIds == null || siteIds.Count == 0)
                return new List<PlantKpiFlatDTO>();

            return await QueryListAsync<PlantKpiFlatDTO>(@"SELECT sk.site_id AS SiteId, pl.description AS Description,
                                                                  c.rating_0 AS Rating_0, c.rating_1 AS Rating_1, c.rating_2 AS Rating_2,
                                                                  c.rating_3 AS Rating_3, c.rating_4 AS Rating_4, c.rating_5 AS Rating_5,
                                                                  sk.achieved_number AS AchievedNumber, sk.achieved_rating AS AchievedRating
                                                           FROM site_kpis sk
                                                           JOIN plant_kpi_master_config c ON c.id = sk.plant_kpi_master_config_id AND c.status = @Status
                                                           JOIN plant_kpi_master_lookup pl ON pl.id = sk.plant_kpi_master_lookup_id
                                                           WHERE sk.organisation_id = @OrgId AND sk.status = @Status AND sk.site_id IN @SiteIds
                                                             AND (@KpiMasterId = 0 OR c.plant_kpi_master_id = @KpiMasterId)
                                                             AND sk.start_date <= @EndDate AND sk.end_date >= @StartDate
                                                           ORDER BY sk.site_id, pl.id;",
                new { OrgId = orgId, KpiMasterId = kpiMasterId, SiteIds = siteIds, StartDate = startDate, EndDate = endDate, Status = RecordStatus.Active }).ConfigureAwait(false);
        }

        /// <summary>
        /// Each site's plant KPIs of the report month, keyed by site id: the KPI name, its achieved
        /// number and its rating ("N/A" when not rated yet).
        /// </summary>
        public async Task<Dictionary<int, List<HSEKPIItem>>> GetHseKpiMetricsWithDetails(int orgId, List<int> siteIds, MonthlyReportPeriods periods)
        {
            var rows = await GetKPIReportByDateRange(orgId, 0, siteIds, periods.MonthStart, periods.MonthEnd).ConfigureAwait(false);
            return rows.GroupBy(r => r.SiteId).ToDictionary(g => g.Key, g => g.Select(r => new HSEKPIItem
            {
                KPIName = r.Description,
                Actual = r.AchievedNumber?.ToString() ?? "0",
                Rating = r.AchievedRating?.ToString() ?? "N/A"
            }).ToList());
        }
    }
}
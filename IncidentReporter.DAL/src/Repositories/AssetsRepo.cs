/*
 * Sets up the repository over an existing MySqlConnection or a connection string and defines the
 * private QueryList and ExecuteSql helpers every asset member uses. Both helpers hand the flag
 * from OpenConnection to CloseConnection in finally. The rest serves scheduled jobs: finding
 * maintenance logs due in the current UTC hour and the users to notify, writing log results,
 * comparing latest usage readings with usage-based maintenance and storing alerts and serviced
 * values, and building the monthly asset stats from incidents linked to each asset in a window.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// Assets with their sites (asset_locations), scheduled maintenance and its logs, usage
    /// readings and usage-based maintenance, and the monthly asset stats; the members the
    /// scheduled jobs call.
    /// </summary>
    public partial class AssetsRepo : BaseRepo
    {
        public AssetsRepo(MySqlConnection conn) : base(conn)
        {
        }

        public AssetsRepo(string connectionString) : base(connectionString)
        {
        }

        /// <summary>
        /// Aliases the incident_locations columns to IncidentSitesDBO properties; queries using it
        /// must alias that table as il.
        /// </summary>
        private const string SiteColumns = @"il.id AS Id, il.organisation_id AS OrganisationId, il.location_name AS LocationName,
                                             il.location_address AS LocationAddress, il.latitude AS Latitude, il.longitude AS Longitude";

        /// <summary>
        /// ToList materialises every row before the finally block closes the connection, so callers
        /// never read from a closed reader.
        /// </summary>
        private List<T> QueryList<T>(string sql, object param)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return _conn.Query<T>(sql, param).ToList();
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Returns affected rows; when param is a list Dapper runs the statement once per element
        /// and sums the counts.
        /// </summary>
        private int ExecuteSql(string sql, object param)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return _conn.Execute(sql, param);
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// The active sites the asset is placed at.
        /// </summary>
        public List<IncidentSitesDBO> GetIncidentSitesByAssetId(int assetId)
        {
            // A site is returned only when both the link and the site itself are active.
            return QueryList<IncidentSitesDBO>(@"SELECT " + SiteColumns + @"
                                                 FROM asset_locations al
                                                 JOIN incident_locations il ON il.id = al.location_id AND il.status = 1
                                                 WHERE al.asset_id = @AssetId AND al.status = 1
                                                 ORDER BY il.id;", new { AssetId = assetId });
        }

        /// <summary>
        /// The active sites of any of the assets, each site once.
        /// </summary>
        public List<IncidentSitesDBO> GetIncidentSitesForAssets(List<int> assetIds)
        {
            // DISTINCT returns a site shared by several assets once; an empty id list matches
            // nothing.
            return QueryList<IncidentSitesDBO>(@"SELECT DISTINCT " + SiteColumns + @"
                                                 FROM asset_locations al
                                                 JOIN incident_locations il ON il.id = al.location_id AND il.status = 1
                                                 WHERE al.asset_id IN @AssetIds AND al.status = 1
                                                 ORDER BY il.id;", new { AssetIds = assetIds });
        }

        /// <summary>
        /// Each asset's site links, keyed by asset id.
        /// </summary>
        public Dictionary<int, List<AssetLocationDBO>> GetAssetToLocationMap(List<int> assetIds)
        {
            // Assets without an active site link have no key in the result, so callers must not
            // assume every requested id is present.
            return QueryList<AssetLocationDBO>(@"SELECT asset_id AS AssetId, location_id AS LocationId
                                                 FROM asset_locations
                                                 WHERE asset_id IN @AssetIds AND status = 1;", new { AssetIds = assetIds })
                .GroupBy(x => x.AssetId)
                .ToDictionary(g => g.Key, g => g.ToList());
        }

        public AssetDBO GetAssetById(int assetId)
        {
            // Null when the asset is missing or removed.
            return GetAssets(new List<int> { assetId }).FirstOrDefault();
        }

        public Dictionary<int, AssetDBO> GetAssetsByIds(List<int> assetIds)
        {
            // Keyed by the asset id from the row; removed or unknown ids are absent.
            return GetAssets(assetIds).ToDictionary(a => a.Id.Value, a => a);
        }

        private List<AssetDBO> GetAssets(List<int> assetIds)
        {
            // Fills only id, organisation, name, type and unique id; the other AssetDBO properties
            // keep their defaults.
            return QueryList<AssetDBO>(@"SELECT a.id AS Id, a.organisation_id AS OrganisationId, a.name AS Name,
                                                a.asset_type_id AS AssetTypeId, a.unique_asset_id AS UniqueAssetId
                                         FROM assets a
                                         WHERE a.id IN @AssetIds AND a.status = 1;", new { AssetIds = assetIds });
        }

        public int? GetAssetTypeIdByAssetId(int assetId)
        {
            // Has no status filter; null when the asset is missing or has no type.
            return QueryList<int?>("SELECT asset_type_id FROM assets WHERE id = @AssetId;", new { AssetId = assetId }).FirstOrDefault();
        }

        /// <summary>
        /// Pending maintenance logs (status 0) scheduled in the current UTC hour.
        /// </summary>
        public List<AssetMaintenanceLogDBO> GetAssetsMaintenanceLogsOnCurrentDateAndHour()
        {
            // The window is the whole current UTC hour, half-open: at 14:37:12 it runs from
            // 14:00:00 up to but excluding 15:00:00.
            var now = DateTime.UtcNow;
            var hourStart = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0);
            // Only logs still at status 0 whose schedule is active are returned.
            return QueryList<AssetMaintenanceLogDBO>(@"SELECT l.id AS Id, l.asset_maintenance_id AS AssetMaintenanceId, l.scheduled_on AS ScheduledOn,
                                                              l.entity_ids AS EntityIds, l.mimeto_module_id AS MimetoModuleId,
                                                              l.created_on AS CreatedOn, l.modified_on AS ModifiedOn, l.status AS Status
                                                       FROM asset_maintenance_logs l
                                                       JOIN asset_maintenance m ON m.id = l.asset_maintenance_id AND m.status = 1
                                                       WHERE l.status = 0 AND l.scheduled_on >= @HourStart AND l.scheduled_on < @HourEnd
                                                       ORDER BY l.id;", new { HourStart = hourStart, HourEnd = hourStart.AddHours(1) });
        }

        public AssetMaintenanceDBO GetAssetMaintenanceByAssetMaintenanceId(int assetMaintenanceId)
        {
            // Has no status filter, so a removed schedule is still returned; null when the id is
            // unknown.
            return QueryList<AssetMaintenanceDBO>(@"SELECT id AS Id, asset_id AS AssetId, organisation_id AS OrganisationId, start_date AS StartDate,
                                                           frequency AS Frequency, module_category_id AS ModuleCategoryId, comment AS Comment,
                                                           mimeto_module_id AS MimetoModuleId, created_on AS CreatedOn, modified_on AS ModifiedOn, status AS Status
                                                    FROM asset_maintenance
                                                    WHERE id = @Id;", new { Id = assetMaintenanceId }).FirstOrDefault();
        }

        public int UpdateAssetMaintenanceLogs(AssetMaintenanceLogDBO log)
        {
            // Overwrites entity ids and status and stamps modified_on with the current UTC time;
            // the log's own ModifiedOn is ignored.
            return ExecuteSql(@"UPDATE asset_maintenance_logs
                                SET entity_ids = @EntityIds, status = @Status, modified_on = @ModifiedOn
                                WHERE id = @Id;", new { log.Id, log.EntityIds, log.Status, ModifiedOn = DateTime.UtcNow });
        }

        public int CreateAssetMaintenanceLog(AssetMaintenanceLogDBO log)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // ExecuteScalar returns the first column of the first row produced, which is the
                // new log id from LAST_INSERT_ID; created_on is set to the current UTC time
                // whatever the log holds.
                return _conn.ExecuteScalar<int>(@"INSERT INTO asset_maintenance_logs (asset_maintenance_id, scheduled_on, entity_ids, mimeto_module_id, created_on, status)
                                                  VALUES (@AssetMaintenanceId, @ScheduledOn, @EntityIds, @MimetoModuleId, @CreatedOn, @Status);
                                                  SELECT LAST_INSERT_ID();",
                    new { log.AssetMaintenanceId, log.ScheduledOn, log.EntityIds, log.MimetoModuleId, CreatedOn = DateTime.UtcNow, log.Status });
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// The users told of the maintenance's records at a site: the active users of the
        /// organisation who hold one of the maintenance's roles and have access to the site.
        /// </summary>
        public List<int> GetUserIdsBasedOnAssetMaintenanceId(int assetMaintenanceId, int orgId, int siteId)
        {
            // Users qualify by holding one of the schedule's active roles in the organisation and
            // having an incident_sites row for the site; DISTINCT keeps a user with several
            // matching roles once.
            return QueryList<int>(@"SELECT DISTINCT uar.user_id
                                    FROM asset_maintenance_roles amr
                                    JOIN user_mimeto_role uar ON uar.mimeto_role_id = amr.mimeto_role_id AND uar.org_id = @OrgId
                                    JOIN incident_sites iss ON iss.user_id = uar.user_id AND iss.incident_location_id = @SiteId
                                    WHERE amr.asset_maintenance_id = @Id AND amr.status = 1
                                    ORDER BY uar.user_id;", new { Id = assetMaintenanceId, OrgId = orgId, SiteId = siteId });
        }

        /// <summary>
        /// The users the maintenance's records are assigned to.
        /// </summary>
        public List<int> GetAssignedUsersBasedOnAssetMaintenanceId(int assetMaintenanceId, int orgId)
        {
            // The join confirms the schedule belongs to the organisation; ordered by user id.
            return QueryList<int>(@"SELECT ama.user_id
                                    FROM asset_maintenance_assignees ama
                                    JOIN asset_maintenance m ON m.id = ama.asset_maintenance_id
                                    WHERE ama.asset_maintenance_id = @Id AND m.organisation_id = @OrgId AND ama.status = 1
                                    ORDER BY ama.user_id;", new { Id = assetMaintenanceId, OrgId = orgId });
        }

        /// <summary>
        /// Every active asset with its organisation, for the monthly asset stats.
        /// </summary>
        public List<AssetOrganisationDBO> GetAssetIdsOfAssetStatsReport()
        {
            // Every active asset across all organisations, in id order; no parameters are needed.
            return QueryList<AssetOrganisationDBO>(@"SELECT id AS AssetId, organisation_id AS OrganisationId
                                                     FROM assets WHERE status = 1 ORDER BY id;", null);
        }

        /// <summary>
        /// Incidents linked to the asset (incident_assets) created in the window.
        /// </summary>
        public List<int> GetIncidentIdByAssetId(AssetOrganisationDBO assetOrg, string startDate, string endDate)
        {
            // The window strings are compared by MySQL and BETWEEN includes both ends; DISTINCT
            // keeps an incident linked to the asset more than once from repeating.
            return QueryList<int>(@"SELECT DISTINCT i.id
                                    FROM incident_assets ia
                                    JOIN incidents i ON i.id = ia.incident_id AND i.status = 1
                                    WHERE ia.asset_id = @AssetId AND i.organisation_id = @OrgId
                                      AND i.created BETWEEN @StartDate AND @EndDate
                                    ORDER BY i.id;", new { AssetId = assetOrg.AssetId, OrgId = assetOrg.OrganisationId, StartDate = startDate, EndDate = endDate });
        }

        public int AddAssetStats(AssetStatsDBO stats)
        {
            // Month and year default to the previous month in UTC; a run in January stores
            // December of the previous year, because AddMonths rolls the year back.
            var now = DateTime.UtcNow;
            var month = now.AddMonths(-1);
            return ExecuteSql(@"INSERT INTO asset_stats (organisation_id, asset_id, asset_type_id, month, year, total_resolved_incidents, total_resolved_days,
                                                         max_resolved_days, min_resolved_days, avg_resolve_days, incidents_list, resolved_incidents_list, created_on)
                                VALUES (@OrganisationId, @AssetId, @AssetTypeId, @Month, @Year, @TotalResolvedIncidents, @TotalResolvedDays,
                                        @MaxResolvedDays, @MinResolvedDays, @AvgResolveDays, @IncidentsListStr, @ResolvedIncidentsListStr, @CreatedOn);",
                new
                {
                    stats.OrganisationId, stats.AssetId, stats.AssetTypeId,
                    Month = stats.Month ?? month.Month, Year = stats.Year ?? month.Year,
                    stats.TotalResolvedIncidents, stats.TotalResolvedDays, stats.MaxResolvedDays, stats.MinResolvedDays, stats.AvgResolveDays,
                    stats.IncidentsListStr, stats.ResolvedIncidentsListStr, CreatedOn = now
                });
        }

        public async Task<List<UsageMaintenanceDBO>> GetAllUsageMaintenanceAsync()
        {
            // Covers active usage schedules of active assets only, and ConfigureAwait(false) does
            // not resume on the caller's context.
            return await QueryListAsync<UsageMaintenanceDBO>(@"SELECT um.id AS Id, um.asset_id AS AssetId, um.usage_limit AS UsageLimit, um.unit_id AS UnitId,
                                                                      um.last_serviced_at AS LastServicedAt, um.reminder_alert_before AS ReminderAlertBefore,
                                                                      um.is_reminder_alert_sent AS IsReminderAlertSent, um.organisation_id AS OrganisationId,
                                                                      um.mimeto_module_id AS MimetoModuleId, um.module_category_id AS ModuleCategoryId,
                                                                      um.comments AS Comments, um.created_on AS CreatedOn, um.modified_on AS ModifiedOn
                                                               FROM usage_maintenance um
                                                               JOIN assets a ON a.id = um.asset_id AND a.status = 1
                                                               WHERE um.status = 1
                                                               ORDER BY um.id;").ConfigureAwait(false);
        }

        /// <summary>
        /// Each asset's latest usage reading per unit, keyed by asset id.
        /// </summary>
        public Dictionary<int, List<AssetsUsageDBO>> GetLatestAssetUsageByAssetAndOrgIdBatch(List<int> assetIds, List<int> orgIds)
        {
            // The subquery finds the latest recorded_on per asset and unit, and the join pulls
            // that reading; two readings sharing the latest time both come back for that unit.
            return QueryList<AssetsUsageDBO>(@"SELECT u.asset_id AS AssetId, u.organisation_id AS OrganisationId, u.asset_usage AS AssetUsage,
                                                      u.unit_id AS UnitId, u.recorded_on AS RecordedOn
                                               FROM asset_usage u
                                               JOIN (SELECT asset_id, unit_id, MAX(recorded_on) AS recorded_on
                                                     FROM asset_usage
                                                     WHERE asset_id IN @AssetIds AND organisation_id IN @OrgIds AND status = 1
                                                     GROUP BY asset_id, unit_id) latest
                                                 ON latest.asset_id = u.asset_id AND latest.unit_id = u.unit_id AND latest.recorded_on = u.recorded_on
                                               WHERE u.status = 1;", new { AssetIds = assetIds, OrgIds = orgIds })
                .GroupBy(x => x.AssetId)
                .ToDictionary(g => g.Key, g => g.ToList());
        }

        /// <summary>
        /// Each organisation's active usage units, keyed by organisation id.
        /// </summary>
        public Dictionary<int, List<UsageUnitDBO>> GetGroupedUsageUnitsByOrgId(List<int> orgIds)
        {
            // Organisations without active units have no key, which GetUsageUnitsByOrgId relies on
            // for its empty-list fallback.
            return QueryList<UsageUnitDBO>(@"SELECT id AS Id, unit AS Unit, organisation_id AS OrganisationId, status AS Status,
                                                    created_on AS CreatedOn, modified_on AS ModifiedOn
                                             FROM usage_units
                                             WHERE organisation_id IN @OrgIds AND status = 1;", new { OrgIds = orgIds })
                .GroupBy(x => x.OrganisationId)
                .ToDictionary(g => g.Key, g => g.ToList());
        }

        public int InsertUsageMaintenanceAlerts(List<UsageMaintenanceAlertDBO> alerts)
        {
            // Runs once per alert and returns the total rows inserted; all timestamps and statuses
            // come from the alert objects.
            return ExecuteSql(@"INSERT INTO usage_maintenance_alerts (organisation_id, asset_id, usage_maintenance_id, mimeto_module_id, usage_value, unit_id,
                                                                      alert_status, alert_time, created_on, modified_on, status)
                                VALUES (@OrganisationId, @AssetId, @UsageMaintenanceId, @MimetoModuleId, @UsageValue, @UnitId,
                                        @AlertStatus, @AlertTime, @CreatedOn, @ModifiedOn, @Status);", alerts);
        }

        /// <summary>
        /// Stores the usage reading the maintenance counts from and whether its reminder was sent.
        /// </summary>
        public async Task<int> UpdateServiceValueForUsageMaintenance(UsageMaintenanceDBO usageMaintenance)
        {
            // Writes only the serviced value, reminder flag and modified_on, which comes from the
            // object rather than the clock.
            return await ExecuteAsync(@"UPDATE usage_maintenance
                                        SET last_serviced_at = @LastServicedAt, is_reminder_alert_sent = @IsReminderAlertSent, modified_on = @ModifiedOn
                                        WHERE id = @Id;",
                new { usageMaintenance.Id, usageMaintenance.LastServicedAt, usageMaintenance.IsReminderAlertSent, usageMaintenance.ModifiedOn }).ConfigureAwait(false);
        }

        /// <summary>The ids of the organisation's active asset types.</summary>
        public List<int> GetActiveAssetTypeIdsByOrganisation(int organisationId)
        {
            // Compares status with the integer value of RecordStatus.Active; default types owned
            // by other organisations are not included.
            return QueryList<int>(@"SELECT id FROM asset_types WHERE org_id = @OrganisationId AND status = @Status",
                                  new { OrganisationId = organisationId, Status = (int)RecordStatus.Active });
        }

        /// <summary>The organisation's active asset types (id and name) among the given ids.</summary>
        public List<AssetTypesDBO> GetAssetTypesByOrgAndAssetTypeIds(int organisationId, List<int> assetTypeIds)
        {
            // An empty or null id list returns an empty list without opening the connection.
            if (assetTypeIds == null || assetTypeIds.Count == 0)
                return new List<AssetTypesDBO>();

            bool openConn = false;
            try
            {
                const string sql = @"SELECT id AS Id, asset_type AS AssetType FROM asset_types
                                     WHERE org_id = @OrganisationId AND id IN @AssetTypeIds AND status = @Status";
                openConn = OpenConnection();
                // Only id and name are selected, so the other AssetTypesDBO properties keep their
                // defaults.
                return _conn.Query<AssetTypesDBO>(sql, new { OrganisationId = organisationId, AssetTypeIds = assetTypeIds, Status = (int)RecordStatus.Active }).ToList();
            }
            finally
            {
                CloseConnection(openConn);
            }
        }
    }
}

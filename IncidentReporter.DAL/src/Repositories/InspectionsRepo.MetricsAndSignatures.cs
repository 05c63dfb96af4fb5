/*
 * Builds and runs the SQL behind inspection dashboards and signature handling through Dapper on
 * the shared _conn connection. Every method follows the same pattern: it sets isOpened from
 * OpenConnection, queries, and calls CloseConnection(isOpened) in a finally block, so a connection
 * this method opened is released even when the query throws. The two metrics methods count
 * scheduled, completed and overdue inspections per site for a reporting window, then pad the
 * result so every requested site has an entry. The other methods build a filtered inspection-type
 * list, read or reset signature-department rows, find inactive users in an organisation and map
 * inspections to their config checks.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    public partial class InspectionsRepo : BaseRepo
    {
        public InspectionsMetrics GetInspectionsMetricsForOrg(MySql.Data.MySqlClient.MySqlConnection connection, int orgId, List<int> siteIds, WeeklyReportPeriods periods)
        {
            // Records whether this call opened the connection, so the finally block closes only a
            // connection it opened itself.
            bool isOpened = false;
            try
            {

                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                // BETWEEN includes both LastWeekStart and LastWeekEnd. Every count is limited to
                // inspections created in that window, so overdue counts only that week's
                // inspections. Because of the LEFT JOIN, an inspection with no matching status row
                // has a NULL past_tense_name. It therefore fails both the equals and the
                // not-equals test and is counted as scheduled but neither completed nor overdue.
                sb.Append(@"SELECT
                        s.id AS SiteId,
                        SUM(CASE
                            -- Scheduled: Inspections created in the last week
                            WHEN i.created_on BETWEEN @LastWeekStart AND @LastWeekEnd
                            THEN 1 ELSE 0
                        END) AS ScheduledInspections,
                        SUM(CASE
                            -- Completed: Inspections with a final status, using a common past tense name like 'Inspected'
                            WHEN ins.past_tense_name = 'Inspected'
                            AND i.created_on BETWEEN @LastWeekStart AND @LastWeekEnd
                            THEN 1 ELSE 0
                        END) AS CompletedInspections,
                        SUM(CASE
                            -- Overdue: Inspections not in a final/complete status AND due date is past
                            WHEN ins.past_tense_name != 'Inspected' AND i.due_date < @Now
                            AND i.created_on BETWEEN @LastWeekStart AND @LastWeekEnd
                            THEN 1 ELSE 0
                        END) AS OverdueInspections
                    FROM inspections i
                    JOIN incident_locations s
                        ON i.site_id = s.id
                    LEFT JOIN inspection_statuses ins
                        ON i.inspection_status_id = ins.id
                    WHERE
                        i.organisation_id = @OrgId
                        AND i.status = @ActiveStatus
                        AND s.id IN @SiteIds
                    GROUP BY s.id;");

                var parameters = new
                {
                    OrgId = orgId,
                    ActiveStatus = (int)RecordStatus.Active,
                    SiteIds = siteIds,
                    LastWeekStart = periods.LastWeekStart,
                    LastWeekEnd = periods.LastWeekEnd,
                    Now = DateTime.UtcNow
                };

                isOpened = OpenConnection();

                // GROUP BY returns one row only for each site that has at least one active
                // inspection in the organisation. Sites without one are missing here and get zeros
                // below.
                var results = _conn.Query(sb.ToString(), parameters).ToList();

                var updatedData = new InspectionsMetrics();
                // All three dictionaries are written together for each site, so they always share
                // the same keys.
                foreach (var row in results)
                {
                    int siteId = (int)row.SiteId;
                    updatedData.SiteScheduledInspections[siteId] = (int)row.ScheduledInspections;
                    updatedData.SiteCompletedInspections[siteId] = (int)row.CompletedInspections;
                    updatedData.SiteOverdueInspections[siteId] = (int)row.OverdueInspections;
                }

                // Fills in zeros for sites with no rows. For example, with siteIds [3, 7] and a
                // row only for site 3, site 7 gets 0 scheduled, 0 completed and 0 overdue.
                // Checking only the scheduled dictionary is enough because the three dictionaries
                // share their keys.
                foreach (var siteId in siteIds)
                {
                    if (!updatedData.SiteScheduledInspections.ContainsKey(siteId))
                    {
                        updatedData.SiteScheduledInspections[siteId] = 0;
                        updatedData.SiteCompletedInspections[siteId] = 0;
                        updatedData.SiteOverdueInspections[siteId] = 0;
                    }
                }

                return updatedData;

            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public async Task<Dictionary<int, InspectionMetric>> GetInspectionsMetricsBySite(int orgId, List<int> siteIds, MonthlyReportPeriods periods)
        {
            bool isOpened = false;
            try
            {

                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                // Same counting rules as the weekly query, but bounded by MonthStart and MonthEnd,
                // both inclusive.
                sb.Append(@"SELECT
                s.id AS SiteId,
                SUM(CASE
                    -- Scheduled: All inspections in the current month
                    WHEN i.created_on BETWEEN @MonthStart AND @MonthEnd
                    THEN 1 ELSE 0
                END) AS ScheduledInspections,
                SUM(CASE
                    -- Completed: Inspections with a final status
                    WHEN ins.past_tense_name = 'Inspected'
                    AND i.created_on BETWEEN @MonthStart AND @MonthEnd
                    THEN 1 ELSE 0
                END) AS CompletedInspections,
                SUM(CASE
                    -- Overdue: Inspections not completed AND due date is past
                    WHEN ins.past_tense_name != 'Inspected' 
                    AND i.due_date < @Now
                    AND i.created_on BETWEEN @MonthStart AND @MonthEnd
                    THEN 1 ELSE 0
                END) AS OverdueInspections
            FROM inspections i
            JOIN incident_locations s
                ON i.site_id = s.id
            LEFT JOIN inspection_statuses ins
                ON i.inspection_status_id = ins.id
            WHERE
                i.organisation_id = @OrgId
                AND i.status = @ActiveStatus
                AND s.id IN @SiteIds
            GROUP BY s.id;");

                var parameters = new
                {
                    OrgId = orgId,
                    ActiveStatus = (int)RecordStatus.Active,
                    SiteIds = siteIds,
                    MonthStart = periods.MonthStart,
                    MonthEnd = periods.MonthEnd,
                    Now = DateTime.UtcNow
                };

                isOpened = OpenConnection();

                var results = _conn.Query(sb.ToString(), parameters).ToList();

                var metricsBySite = new Dictionary<int, InspectionMetric>();

                // Each returned site gets one InspectionMetric. Later rows would overwrite earlier
                // ones, but GROUP BY gives at most one row per site.
                foreach (var row in results)
                {
                    int siteId = (int)row.SiteId;
                    metricsBySite[siteId] = new InspectionMetric
                    {
                        Scheduled = (int)row.ScheduledInspections,
                        Completed = (int)row.CompletedInspections,
                        Overdue = (int)row.OverdueInspections
                    };
                }

                // Sites with no matching inspections get a zeroed metric, so callers can index any
                // requested site id without checking.
                foreach (var siteId in siteIds)
                {
                    if (!metricsBySite.ContainsKey(siteId))
                    {
                        metricsBySite[siteId] = new InspectionMetric { Scheduled = 0, Completed = 0, Overdue = 0 };
                    }
                }

                return metricsBySite;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        public int FetchSecondSignatureCheckId(int inspectionId)
        {
            bool isOpened = false;
            try
            {
                var parameters = new
                {
                    InspectionId = inspectionId,
                    Status = 1
                };

                // The query is opened here and runs with the inspection id and the status value 1.
                isOpened = OpenConnection();

                // Get the first signature_check_id ordered by lowest number
                return _conn.Query<int>(
                    SelectSignatureCheckIdQuery,
                    parameters
                ).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }


        public async Task<List<InspectionTypeDropDownDto>> GetInspectionTypesByAssetTypeIds(
     int orgId,
     List<int> assetTypeIds,
     List<int> processIds,
     List<int> siteIds)
        {
            bool isOpened = false;
            try
            {
                var sb = new System.Text.StringBuilder(InspectionTypeDropDownString);

                // Holds the optional asset-type and process filters, which are combined with OR
                // further down.
                var conditions = new List<string>();

                // A null or empty list adds no filter, so the unused AssetTypeIds parameter is
                // passed but never referenced.
                if (assetTypeIds != null && assetTypeIds.Any())
                {
                    conditions.Add(@"EXISTS (
                    SELECT 1
                    FROM inspection_type_asset_types ita
                    WHERE ita.inspection_type_id = i.id
                      AND ita.status = @Status
                      AND ita.asset_type_id IN @AssetTypeIds)");
                }

                if (processIds != null && processIds.Any())
                {
                    conditions.Add(@"EXISTS (
                    SELECT 1
                    FROM inspection_type_processes itp
                    WHERE itp.inspection_type_id = i.id
                      AND itp.organisation_id = @OrgId
                      AND itp.status = @Status
                      AND itp.process_list_id IN @ProcessIds)");
                }

                // The asset-type and process conditions are joined by OR inside one parenthesised
                // group. That group is ANDed onto the base query's filter, so a type matches when
                // it is linked to any listed asset type or any listed process. With both lists
                // empty, neither restricts the result.
                if (conditions.Count > 0)
                {
                    sb.Append("\n            AND (");
                    sb.Append(string.Join(" OR ", conditions));
                    sb.Append(")");
                }

                // Site filtering is ANDed separately. A type passes when it has an active
                // association for the module looked up by ModuleName, either with site_id -1 or
                // with one of the given sites. Rows with site_id -1 match whatever site list is
                // passed.
                if (siteIds != null && siteIds.Any())
                {
                    sb.Append(@"
              AND EXISTS (
                    SELECT 1
                    FROM site_module_association sma
                    WHERE sma.module_type_id = i.id
                      AND sma.organisation_id = @OrgId
                      AND sma.module_id = (SELECT id FROM mimeto_modules
                                           WHERE name = @ModuleName LIMIT 1)
                      AND sma.status = @Status
                      AND (sma.site_id = -1 OR sma.site_id IN @SiteIds)
                    )");
                }

                // GROUP BY must be appended after every optional condition, because SQL does not
                // allow WHERE conditions after it. It collapses duplicate type rows that the base
                // query's joins may produce.
                sb.Append("\n            GROUP BY i.id;");

                var parameters = new
                {
                    OrgId = orgId,
                    Status = (int)RecordStatus.Active,
                    AssetTypeIds = assetTypeIds,
                    ProcessIds = processIds,
                    SiteIds = siteIds,
                    ModuleName = "Inspections"
                };

                isOpened = OpenConnection();
                var results = await _conn.QueryAsync<InspectionTypeDropDownDto>(sb.ToString(), parameters).ConfigureAwait(false);
                return results.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public async Task<List<InspectionSignatureDepartmentDBO>> GetInspectionSignatureDepartments(List<int> inspectionIds)
        {
            bool isOpened = false;
            try
            {
                var parameters = new
                {
                    InspectionIds = inspectionIds,
                    Status = (int)RecordStatus.Active
                };

                isOpened = OpenConnection();
                // Returns only active rows for the given inspections. They are ordered by
                // inspection and then signature check id, so each inspection's departments arrive
                // together in check order.
                var results = await _conn.QueryAsync<InspectionSignatureDepartmentDBO>(
                    @"
                                SELECT
                                    inspection_id       AS InspectionId,
                                    signature_check_id  AS SignatureCheckId,
                                    mimeto_role_id         AS MimetoRoleId,
                                    assigned_to_user_id AS AssignedToUserId,
                                    is_signed           AS IsSigned
                                FROM inspection_signature_departments
                                WHERE status = @Status
                                  AND inspection_id IN @InspectionIds
                                ORDER BY inspection_id, signature_check_id;",
                    parameters
                ).ConfigureAwait(false);

                return results.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public async Task<List<int>> GetInactiveUserIdsInOrganisation(int orgId, List<int> userIds)
        {
            // Returns early on a null or empty list, which skips opening a connection and avoids
            // running an IN clause with nothing in it.
            if (userIds == null || !userIds.Any())
            {
                return new List<int>();
            }

            bool isOpened = false;
            try
            {
                var parameters = new
                {
                    OrgId = orgId,
                    UserIds = userIds,
                    InactiveStatus = (int)RecordStatus.Inactive
                };

                isOpened = OpenConnection();

                // A user counts as inactive when either the status column or the is_active column
                // equals the Inactive value. DISTINCT removes duplicates when a user has more than
                // one matching membership row.
                var results = await _conn.QueryAsync<int>(
                    @"
                                SELECT DISTINCT user_id
                                FROM user_organisation
                                WHERE organisation_id = @OrgId
                                  AND user_id IN @UserIds
                                  AND (status = @InactiveStatus OR is_active = @InactiveStatus);",
                    parameters
                ).ConfigureAwait(false);

                return results.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public int SetIsSignedFalse(int inspectionId, int modifiedById)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // The connection is opened before the parameters are built, unlike the other
                // methods. Either order works because nothing between them touches the database.
                var parameters = new
                {
                    IsSigned = (int)UserResponse.No,
                    ModifiedOn = DateTime.UtcNow,
                    ModifiedBy = modifiedById,
                    InspectionId = inspectionId
                };

                // Resets every signature-department row of the inspection, whatever its status. It
                // marks each row unsigned, clears the assigned user and stamps the modifier. The
                // return value is the number of rows the UPDATE affected, and it is 0 when the
                // inspection has none.
                return _conn.Execute(
                    @"
                            UPDATE inspection_signature_departments
                            SET    is_signed = @IsSigned,
                                   assigned_to_user_id = NULL,
                                   modified_on = @ModifiedOn,
                                   modified_by = @ModifiedBy
                            WHERE  inspection_id = @InspectionId ",
                    parameters
                );
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public Dictionary<int, string> GetInspectionChecksByInspectionIds(List<int> inspectionIds)
        {
            bool isOpened = false;

            try
            {
                var parameters = new
                {
                    InspectionIds = inspectionIds,
                    Status = (int)RecordStatus.Active
                };

                isOpened = OpenConnection();
                // Reads all active check rows for the given inspections. Inspections with no
                // active row are simply absent from the returned dictionary.
                var results = _conn.Query<InspectionCheckRow>(
                    @"
                    SELECT 
                        inspection_id AS InspectionId,
                        config_checks  AS ConfigChecks
                    FROM inspection_checks
                    WHERE inspection_id IN @InspectionIds
                      AND status = @Status;",
                    parameters
                ).ToList();

                // When an inspection has several active rows, only the first one's ConfigChecks is
                // kept. The query has no ORDER BY, so which row comes first is decided by the
                // database.
                return results
                    .GroupBy(x => x.InspectionId)   // group by inspection_id
                    .ToDictionary(
                        g => g.Key,
                        g => g.First().ConfigChecks   // pick first row per inspection
                    );
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

    }
}

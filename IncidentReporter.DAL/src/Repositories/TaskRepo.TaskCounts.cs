/*
 * Reads task counts for dashboards from the tasks table joined to task_statuses, using Dapper over
 * the connection held in BaseRepo. Each public query builds its SQL, opens the connection, runs
 * the query and calls CloseConnection in a finally block with the flag OpenConnection returned.
 * Optional filter clauses are appended only when the filter carries a value, while every parameter
 * is always supplied. The two private helpers work as a pair: BuildWeeklyMetricsDictionary turns
 * per-site rows into ActionTrackerMetrics dictionaries, and EnsureAllWeeklySitesRepresented then
 * adds zero entries for sites that had no row.
 */
using Dapper;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    public partial class TaskRepo : BaseRepo
    {
        /// <summary>
        /// Each row must expose SiteId, TotalActions, ClosedActions, OpenActions, OverdueActions
        /// and Overdue30PlusActions as int-convertible values, since the dynamic casts fail at
        /// runtime on a missing or null column. If two rows share a SiteId, the later row
        /// overwrites the earlier one through the indexers.
        /// </summary>
        private static ActionTrackerMetrics BuildWeeklyMetricsDictionary(List<dynamic> results)
        {
            var metrics = new ActionTrackerMetrics();

            foreach (var row in results)
            {
                int siteId = (int)row.SiteId;

                metrics.SiteTotalActions[siteId] = (int)row.TotalActions;
                metrics.SiteClosedActions[siteId] = (int)row.ClosedActions;
                metrics.SiteOpenActions[siteId] = (int)row.OpenActions;
                // The overdue total is split into two disjoint buckets, for example 7 overdue with
                // 2 past thirty days gives 5 here and 2 in the next dictionary, and the result
                // goes negative if the 30-plus count exceeds the overdue count.
                metrics.SiteOverdue30Actions[siteId] = (int)row.OverdueActions - (int)row.Overdue30PlusActions;
                metrics.SiteOverdue30PlusActions[siteId] = (int)row.Overdue30PlusActions;
            }

            return metrics;
        }

        /// <summary>
        /// Must run after BuildWeeklyMetricsDictionary, because only SiteTotalActions is checked
        /// and the other four dictionaries are assumed to be filled for exactly the same keys.
        /// </summary>
        private static void EnsureAllWeeklySitesRepresented(ActionTrackerMetrics metrics, List<int> siteIds)
        {
            // Ensure every site has zero values if missing
            foreach (int siteId in siteIds)
            {
                // Sites that already have counts are left untouched, and duplicate ids in siteIds
                // are harmless because the second pass finds the key present.
                if (!metrics.SiteTotalActions.ContainsKey(siteId))
                {
                    metrics.SiteTotalActions[siteId] = 0;
                    metrics.SiteClosedActions[siteId] = 0;
                    metrics.SiteOpenActions[siteId] = 0;
                    metrics.SiteOverdue30Actions[siteId] = 0;
                    metrics.SiteOverdue30PlusActions[siteId] = 0;
                }
            }
        }

        /// <summary>
        /// Returns the due date of an active task, or null both when no active task has that id and
        /// when its due_date column is null.
        /// </summary>
        public DateTime? GetTaskDueDate(int taskId)
        {
            bool isOpened = false;
            try
            {
                // The flag is assigned only after OpenConnection returns, so if opening throws,
                // the finally block passes false.
                isOpened = OpenConnection();
                string sql = @"SELECT due_date 
                        FROM tasks 
                        WHERE id = @TaskId 
                        AND status = @Status 
                        LIMIT 1";
                
                // Status is sent as an int here, while the async methods pass the RecordStatus
                // enum directly, which Dapper also sends as its underlying integer.
                var dueDate = _conn.QueryFirstOrDefault<DateTime?>(sql, new { TaskId = taskId,Status = (int)RecordStatus.Active });
                
                return dueDate;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Counts one site's active tasks for one organisation. A task is completed when its status
        /// name is in the fixed list, open when its status has closable_status 0, and overdue when
        /// it is open and has a due date before today's UTC date, so a due date of today is not yet
        /// overdue. COUNT gives 0 when nothing matches, but the SUM columns are NULL in that case.
        /// </summary>
        public async Task<TasksDashboardCountsDTO> GetTaskCountsAsync(int siteId, int orgId, DashboardTaskCountFilters filter = null)
        {
            bool isOpened = false;
            try
            {
                // ✅ Builder query
                var sb = new StringBuilder(@"
                                        SELECT 
                                            COUNT(*) AS TotalActions,
                                            SUM(CASE WHEN ts.name IN 
                                                ('Rejected', 'Closed', 'Resolved', 'Validated') 
                                                THEN 1 ELSE 0 END) AS CompletedActions,
                                            SUM(CASE WHEN ts.closable_status = 0 THEN 1 ELSE 0 END) AS OpenActions,
                                            SUM(CASE WHEN ts.closable_status = 0 AND t.due_date IS NOT NULL AND t.due_date < @CurrentDate THEN 1 ELSE 0 END) AS OverdueActions
                                        FROM tasks t
                                        INNER JOIN task_statuses ts ON t.task_status = ts.id
                                        WHERE t.status = @Status
                                          AND t.organisation_id = @OrgId
                                          AND ts.status = @Status
                                          AND t.site_id = @SiteId");

                // Add optional filters dynamically
                if (filter?.FromDate != null)
                    sb.Append(" AND t.created_on >= @FromDate");

                // Both date bounds are inclusive on created_on, and each is applied on its own, so
                // a missing bound leaves that side open.
                if (filter?.ToDate != null)
                    sb.Append(" AND t.created_on <= @ToDate");

                // An empty category list adds no clause, so it means no category filter rather
                // than matching nothing.
                if (filter?.CategoryId != null  && filter.CategoryId.Any())
                    sb.Append(" AND t.category_id IN @CategoryId");

                // ✅ Open connection
                isOpened = OpenConnection();

                // ✅ Execute query with Dapper
                var urgency = await _conn.QueryFirstOrDefaultAsync<TasksDashboardCountsDTO>(
                    sb.ToString(),
                    new
                    {
                        SiteId = siteId,
                        OrgId = orgId,
                        FromDate = filter?.FromDate,
                        ToDate = filter?.ToDate,
                        CurrentDate = DateTime.UtcNow.Date,
                        Status = RecordStatus.Active,
                        CategoryId = filter?.CategoryId

                    });

                return urgency;
            }
            finally
            {
                CloseConnection(isOpened);
            }

        }


        /// <summary>
        /// Counts active tasks that have at least one active assignee row for the given user across
        /// the organisation. Open here is decided by status names, not closable_status, so Resolved
        /// and Validated tasks count as both completed and open. Overdue is any status other than
        /// Closed whose due_date is before the current UTC time, and tasks with a null due_date
        /// drop out because the comparison is not true.
        /// </summary>
        public async Task<TasksDashboardCountsDTO> GetTaskCountsByAssigneeAsync(
        int userId, 
        int orgId, 
        MultiDashboardTaskCountFilters filter = null)
        {
            bool isOpened = false;
            try
            {
                // Build dynamic query based on filters
                var sb = new StringBuilder(@"
                                        SELECT 
                                            COUNT(*) AS TotalActions,
                                            SUM(CASE WHEN ts.name IN 
                                                ('Rejected', 'Closed', 'Resolved', 'Validated') 
                                                THEN 1 ELSE 0 END) AS CompletedActions,
                                            SUM(CASE WHEN ts.name IN ('Open', 'Assigned', 'Resolved', 'Validated') THEN 1 ELSE 0 END) AS OpenActions,
                                            SUM(CASE WHEN ts.name <> 'Closed' 
                                                     AND t.due_date < @CurrentDate THEN 1 ELSE 0 END) AS OverdueActions
                                        FROM tasks t
                                        INNER JOIN task_statuses ts ON t.task_status = ts.id
                                        INNER JOIN (
                                            SELECT task_id
                                            FROM task_assignees
                                            WHERE user_id = @UserId AND status = @Status
                                            GROUP BY task_id
                                        ) ta ON t.id = ta.task_id
                                        WHERE t.status = @Status
                                          AND t.organisation_id = @OrgId
                                          AND ts.status = @Status");

                // Optional filters
                if (filter?.SiteIds != null && filter.SiteIds.Any())
                    sb.Append(" AND t.site_id IN @SiteIds");

                // The same inclusive created_on bounds and optional category list as the
                // single-site query apply here.
                if (filter?.FromDate != null)
                    sb.Append(" AND t.created_on >= @FromDate");

                if (filter?.ToDate != null)
                    sb.Append(" AND t.created_on <= @ToDate");

                if (filter?.CategoryId != null && filter.CategoryId.Any())
                    sb.Append(" AND t.category_id IN @CategoryId");

                // The connection is opened only once the SQL text is complete, so building the
                // query never holds a connection.
                isOpened = OpenConnection();

                // The assignee subquery groups by task_id, so a task with several active
                // assignment rows for this user is counted once rather than once per row.
                var urgency = await _conn.QueryFirstOrDefaultAsync<TasksDashboardCountsDTO>(
                    sb.ToString(),
                    new
                    {
                        UserId = userId,
                        SiteIds = filter?.SiteIds,
                        OrgId = orgId,
                        FromDate = filter?.FromDate,
                        ToDate = filter?.ToDate,
                        CurrentDate = DateTime.UtcNow,
                        Status = RecordStatus.Active,
                        CategoryId = filter?.CategoryId
                    });

                return urgency;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }


        /// <summary>
        /// Returns one row per site with the site's details and its task counts. Unlike the
        /// assignee query it does not filter by user: any task with at least one active assignee
        /// row is counted. With no site filter, all sites in the organisation that have matching
        /// tasks are included.
        /// </summary>
        public async Task<List<MultiSiteTasksDashboardCountsDTO>> GetMultiSiteTaskCountsByAssigneeAsync(MultiDashboardTaskCountFilters filter, int orgId)
        {
            bool isOpened = false;
            try
            {
                // Build the base query
                var sb = new StringBuilder(@"
                                        SELECT 
                                            t.site_id AS SiteId,
                                            s.facility AS SiteFacility,
                                            s.address AS SiteAddress,
                                            s.city AS SiteCity,
                                            s.state AS SiteState,
                                            s.created_at AS SiteCreatedDate,
                                            s.lga AS SiteLga,
                                            s.site_code AS SiteCode,
                                            s.country_id AS SiteCountryId,
                                            s.status AS SiteStatus,
                                            s.organisation_id AS SiteOrganisationId,
                                            COUNT(*) AS TotalActions,
                                            SUM(CASE WHEN ts.name IN 
                                                ('Rejected', 'Closed', 'Resolved', 'Validated') 
                                                THEN 1 ELSE 0 END) AS CompletedActions,
                                            SUM(CASE WHEN ts.name IN ('Open', 'Assigned', 'Resolved', 'Validated') THEN 1 ELSE 0 END) AS OpenActions,
                                            SUM(CASE WHEN ts.name <> 'Closed' 
                                                     AND t.due_date < @CurrentDate THEN 1 ELSE 0 END) AS OverdueActions
                                        FROM tasks t
                                        INNER JOIN sites s ON t.site_id = s.id
                                        INNER JOIN task_statuses ts ON t.task_status = ts.id
                                        INNER JOIN (
                                            SELECT task_id
                                            FROM task_assignees
                                            WHERE status = @Status
                                            GROUP BY task_id
                                        ) ta ON t.id = ta.task_id
                                        WHERE t.status = @Status
                                          AND t.organisation_id = @OrgId
                                          AND ts.status = @Status");

                // Optional filters
                if (filter?.SiteIds != null && filter.SiteIds.Any())
                    sb.Append(" AND t.site_id IN @SiteIds");

                if (filter?.FromDate != null)
                    sb.Append(" AND t.created_on >= @FromDate");

                if (filter?.ToDate != null)
                    sb.Append(" AND t.created_on <= @ToDate");

                if (filter?.CategoryId != null && filter.CategoryId.Any())
                    sb.Append(" AND t.category_id IN @CategoryId");

                // Grouping per site yields one aggregate row for each site; without it the counts
                // would collapse into a single row.
                sb.Append(" GROUP BY t.site_id, s.facility");

                isOpened = OpenConnection();

                // Map site columns and counts columns into the site DTO
                var rows = await _conn.QueryAsync<MultiSiteTasksDashboardCountsDTO, TasksDashboardCountsDTO, MultiSiteTasksDashboardCountsDTO>(
                    sb.ToString(),
                    (site, counts) =>
                    {
                        // Dapper splits each row at TotalActions, so SiteId through
                        // SiteOrganisationId fill the site object and TotalActions onward fill the
                        // counts object attached here.
                        site.Counts = counts;
                        return site;
                    },
                    new
                    {
                        SiteIds = filter?.SiteIds,
                        OrgId = orgId,
                        FromDate = filter?.FromDate,
                        ToDate = filter?.ToDate,
                        CurrentDate = DateTime.UtcNow,
                        Status = RecordStatus.Active,
                        CategoryId = filter?.CategoryId
                    },
                    splitOn: "TotalActions");

                // When no task matches, the query yields no rows and the list is empty, so sites
                // without matching tasks are absent rather than reported with zero counts.
                var result = rows.ToList();

                return result;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }


    }
}

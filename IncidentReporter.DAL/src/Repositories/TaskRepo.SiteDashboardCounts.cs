/*
 * Counts an organisation's active tasks per site for a multi-site dashboard. It builds a grouped
 * SQL query, appends only the filters that are set, and has Dapper map each row into a site DTO
 * that carries a nested counts DTO. The connection is opened before the query and closed in a
 * finally block.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using System.Threading.Tasks;
namespace IncidentReporter.DAL.Repositories
{
    public partial class TaskRepo : BaseRepo
    {
        public async Task<List<MultiSiteTasksDashboardCountsDTO>> GetTaskDashboardCountsBySite(int orgId ,MultiDashboardTaskCountFilters filter)
        {
              // Completed counts go by status name, while open and overdue counts go by
              // closable_status, so one task may count in both or in neither. Overdue means open
              // with a due date before today's UTC date, so a task due today is not yet overdue.
              // Inner joins drop tasks with no matching status or site row, and a site with no
              // matching tasks returns no row.
              var sql = new StringBuilder(@"
                    SELECT 
                        t.site_id AS SiteId,
                        l.location_name AS SiteName,
                        COUNT(*) AS TotalActions,
                        SUM(CASE WHEN ts.name IN ('Rejected', 'Closed', 'Resolved', 'Validated') 
                            THEN 1 ELSE 0 END) AS CompletedActions,
                        SUM(CASE WHEN ts.closable_status = 0 THEN 1 ELSE 0 END) AS OpenActions,
                        SUM(CASE WHEN ts.closable_status = 0 AND t.due_date IS NOT NULL AND t.due_date < @CurrentDate THEN 1 ELSE 0 END) AS OverdueActions
                    FROM tasks t
                    INNER JOIN task_statuses ts ON t.task_status = ts.id
                    INNER JOIN incident_locations l ON t.site_id = l.id
                    WHERE t.status = @Status
                        AND t.organisation_id = @OrgId
                        AND ts.status = @Status");

            // A null filter or an empty list adds no condition, so all sites are counted; Dapper
            // expands the list into one parameter per element for IN.
            if (filter?.SiteIds != null && filter.SiteIds.Any())
            {
                sql.Append(" AND t.site_id IN @SiteIds");
            }

            // Both date bounds are inclusive on created_on.
            if (filter?.FromDate != null)
            {
                sql.Append(" AND t.created_on >= @FromDate");
            }

            if (filter?.ToDate != null)
            {
                sql.Append(" AND t.created_on <= @ToDate");
            }

            if (filter?.CategoryId != null && filter.CategoryId.Any())
            {
                sql.Append(" AND t.category_id IN @CategoryId");
            }

            sql.Append(" GROUP BY t.site_id, l.location_name");
            
            var parameters = new
            {
                SiteIds = filter?.SiteIds,
                OrgId= orgId,
                FromDate = filter?.FromDate,
                ToDate = filter?.ToDate,
                CurrentDate = DateTime.UtcNow.Date,
                Status = RecordStatus.Active,
                CategoryId = filter?.CategoryId
            };
            var isOpened = OpenConnection();
            try
            {
                // Splitting on TotalActions sends SiteId and SiteName to the site object and the
                // remaining columns to the counts object, which the lambda attaches to the site.
                var result = 
                    await _conn.QueryAsync<MultiSiteTasksDashboardCountsDTO, TasksDashboardCountsDTO, MultiSiteTasksDashboardCountsDTO>(
                           sql.ToString(), (site, counts) =>
                        {
                            site.Counts = counts;
                            return site;
                        },parameters,
                        splitOn: "TotalActions");
                
                return result.ToList();
            }
            finally
            {
                // The flag returned by OpenConnection is passed back here, and this runs even when
                // the query throws.
                CloseConnection(isOpened);
            }
        }
    }
}

/*
 * Builds and runs aggregate SQL queries that count dashboard tickets as a total plus assigned,
 * closed and open subtotals, either as one row or as one row per site. Two methods read the
 * incidents table and find each organisation's status ids through the Position of each
 * IncidentOrgStatusDBO. The other two read safety_alerts and compare the alert_state text in lower
 * case. Each method builds a base query in a StringBuilder, adds an AND clause for each filter
 * value that is present, opens the shared connection, runs the query through Dapper and closes the
 * connection in a finally block.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Text;
using MySql.Data.MySqlClient;

namespace IncidentReporter.DAL.Repositories
{
    public partial class IncidentsRepo : BaseRepo
    {
        /// <summary>
        /// Counts active incidents in the organisation that are owned by userId. Status ids come
        /// from positions: 4 is assigned, 3 is closed, and 1, 2, 4 and 6 are open. For example,
        /// with positions 1→10, 2→11, 3→12, 4→13 and 6→15, AssignedStatusId is 13, ClosedStatusId
        /// is 12 and StatusIds is [10,11,13,15], so an incident in status 13 adds one to both
        /// AssignedAlert and OpenAlert.
        /// </summary>
        public async Task<TicketDashboardCountsDTO> MultiDashboardCounts(
          int orgId, int userId,
          MultiDashboardCountFilters filter,
          List<IncidentOrgStatusDBO> incidentOrgStatus)
        {
            // Stays false if anything throws before OpenConnection, so the finally block passes
            // false to CloseConnection.
            bool isConnectionOpened = false;
            try
            {
                var cmd = new StringBuilder(@"
                                        SELECT 
                                            COUNT(*) AS TotalAlert,
                                            SUM(CASE WHEN incident_status_id = @AssignedStatusId THEN 1 ELSE 0 END) AS AssignedAlert,
                                            SUM(CASE WHEN incident_status_id = @ClosedStatusId THEN 1 ELSE 0 END) AS ClosedAlert,
                                            SUM(CASE WHEN incident_status_id IN @StatusIds THEN 1 ELSE 0 END) AS OpenAlert
                                        FROM incidents
                                        WHERE status = @Status AND
                                              organisation_id = @OrgId AND
                                              owner_id = @UserId");

                // An empty SiteIds list counts as no filter, so it does not restrict the query to
                // zero sites. Dapper expands IN @SiteIds into one parameter per element.
                if (filter?.SiteIds != null && filter.SiteIds.Any())
                {
                    cmd.Append(" AND location_id IN @SiteIds");
                }
                // Both date bounds are inclusive, and each one is applied on its own when only one
                // is set.
                if (filter?.FromDate != null)
                {
                    cmd.Append(" AND created >= @FromDate");
                }
                if (filter?.ToDate != null)
                {
                    cmd.Append(" AND created <= @ToDate");
                }
                // The category filter is matched against the division_id column in this table.
                if (filter?.CategoryId != null && filter.CategoryId.Any())
                {
                    cmd.Append(" AND division_id IN @CategoryId");
                }

                // The connection opens only after the SQL text is built. The parameter object
                // below is still built after the connection opens, so a null incidentOrgStatus
                // throws there and the finally block still runs.
                isConnectionOpened = OpenConnection();
                // Property names must match the @ placeholders in the SQL. Values for clauses that
                // were skipped are still set here, but no placeholder refers to them.
                var param = new
                {
                    OrgId = orgId,
                    SiteIds = filter?.SiteIds,
                    UserId = userId,
                    FromDate = filter?.FromDate,
                    ToDate  = filter?.ToDate,
                    CategoryId = filter?.CategoryId,
                    Status = RecordStatus.Active,
                    // Assigned Status
                    AssignedStatusId =
                        incidentOrgStatus.Where(status => status.Position == 4)
                        .Select(status => status.Id).FirstOrDefault(),
                    // Closed Status
                    ClosedStatusId =
                        incidentOrgStatus.Where(status => status.Position == 3)
                        .Select(status => status.Id).FirstOrDefault(),
                    // Statuses for Open Tickets
                    StatusIds =
                        incidentOrgStatus.Where(status => new[] { 1, 2, 4, 6 }
                        .Contains(status.Position)).Select(status => status.Id).ToList()
                };
                // An aggregate query without GROUP BY returns exactly one row. When nothing
                // matches, TotalAlert is 0 and each SUM column is NULL rather than 0.
                return await _conn
                 .QueryFirstOrDefaultAsync<TicketDashboardCountsDTO>(cmd.ToString(), param);
            }
            finally
            {
                CloseConnection(isConnectionOpened);
            }
        }

        /// <summary>
        /// Counts active safety alerts for one site, grouped into states by their alert_state text
        /// rather than by status ids. Unlike the incidents version, assigned alerts are not also
        /// counted as open.
        /// </summary>
        public async Task<TicketDashboardCountsDTO> DashboardCounts(int siteId, int orgId, DashboardTicketCountFilters filter)
        {
            bool isConnectionOpened = false;
            try
            {
                // The location columns are tested in WHERE, so an alert whose site has no
                // incident_locations row fails l.status = @Status, because NULL never equals a
                // value. The LEFT JOIN therefore keeps only alerts whose location is active. The
                // same @Status value is compared against both l.status and l.is_active.
                var cmd = new StringBuilder(@"
                        SELECT 
                            COUNT(*) AS TotalAlert,
                            SUM(CASE WHEN LOWER(sa.alert_state) = 'assigned' THEN 1 ELSE 0 END) AS AssignedAlert,
                            SUM(CASE WHEN LOWER(sa.alert_state) = 'closed' THEN 1 ELSE 0 END) AS ClosedAlert,
                            SUM(CASE WHEN LOWER(sa.alert_state) IN ('open','resolved','validated') THEN 1 ELSE 0 END) AS OpenAlert
                        FROM safety_alerts sa
                        LEFT JOIN incident_locations l ON sa.site_id = l.id
                        WHERE sa.status = @Status 
                          AND sa.organisation_id = @OrgId 
                          AND sa.site_id = @SiteId
                          AND l.status = @Status
                          AND l.is_active = @Status
                    ");

                // These filters compare against the created_on column, not created as in the
                // incidents queries.
                if (filter?.FromDate != null)
                {
                    cmd.Append(" AND sa.created_on >= @FromDate");
                }
                if (filter?.ToDate != null)
                {
                    cmd.Append(" AND sa.created_on <= @ToDate");
                }
                if (filter?.CategoryId != null && filter.CategoryId.Any())
                {
                    cmd.Append(" AND sa.category_id IN @CategoryId");
                }
                isConnectionOpened = OpenConnection();
                var param = new
                {
                    SiteId = siteId,
                    OrgId = orgId,
                    FromDate = filter?.FromDate,
                    ToDate = filter?.ToDate,
                    CategoryId = filter?.CategoryId,
                    Status = RecordStatus.Active
                };

                // ConfigureAwait(false) lets the rest of the method resume without the captured
                // context. This is the only method here that uses it.
                return await _conn.QueryFirstOrDefaultAsync<TicketDashboardCountsDTO>(cmd.ToString(), param).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isConnectionOpened);
            }
        }

        /// <summary>
        /// Counts active incidents for the whole organisation, with no owner filter, and returns
        /// one row for each location that has at least one matching incident. The status ids come
        /// from positions exactly as in MultiDashboardCounts.
        /// </summary>
        public async Task<List<MultiSiteTicketDashboardCountsDTO>> MultiDashboardCountsPerSite(
            int orgId,
            List<IncidentOrgStatusDBO> incidentOrgStatus,
            MultiDashboardCountFilters filter)
        {
            bool isConnectionOpened = false;
            try
            {
                // The INNER JOIN drops incidents whose location_id has no incident_locations row.
                // SiteId and SiteName come before TotalAlert because the split in the mapping
                // below depends on that column order.
                var cmd = new StringBuilder(@"
                    SELECT 
                        i.location_id AS SiteId,
                        l.location_name AS SiteName,
                        COUNT(*) AS TotalAlert,
                        SUM(CASE WHEN i.incident_status_id = @AssignedStatusId THEN 1 ELSE 0 END) AS AssignedAlert,
                        SUM(CASE WHEN i.incident_status_id = @ClosedStatusId THEN 1 ELSE 0 END) AS ClosedAlert,
                        SUM(CASE WHEN i.incident_status_id IN @StatusIds THEN 1 ELSE 0 END) AS OpenAlert
                    FROM incidents i
                    INNER JOIN incident_locations l ON i.location_id = l.id
                    WHERE i.status = @Status
                        AND i.organisation_id = @OrgId");

                if (filter?.SiteIds != null && filter.SiteIds.Any())
                {
                    cmd.Append(" AND i.location_id IN @SiteIds");
                }
                if (filter?.FromDate != null)
                {
                    cmd.Append(" AND i.created >= @FromDate");
                }
                if (filter?.ToDate != null)
                {
                    cmd.Append(" AND i.created <= @ToDate");
                }
                if (filter?.CategoryId != null && filter.CategoryId.Any())
                {
                    cmd.Append(" AND i.division_id IN @CategoryId");
                }
                // GROUP BY has to follow every WHERE clause, so it is added after all optional
                // filters.
                cmd.Append(" GROUP BY i.location_id, l.location_name");

                isConnectionOpened = OpenConnection();
                var param = new
                {
                    SiteIds = filter?.SiteIds,
                    OrgId = orgId,
                    FromDate = filter?.FromDate,
                    ToDate = filter?.ToDate,
                    CategoryId = filter?.CategoryId,
                    Status = RecordStatus.Active,
                    AssignedStatusId = incidentOrgStatus.Where(status => status.Position == 4).Select(status => status.Id).FirstOrDefault(),
                    ClosedStatusId = incidentOrgStatus.Where(status => status.Position == 3).Select(status => status.Id).FirstOrDefault(),
                    StatusIds = incidentOrgStatus.Where(status => new[] { 1, 2, 4, 6 }.Contains(status.Position)).Select(status => status.Id).ToList()
                };

                // Multi-mapping with splitOn "TotalAlert" fills MultiSiteTicketDashboardCountsDTO
                // from SiteId and SiteName. It fills TicketDashboardCountsDTO from TotalAlert and
                // the columns after it, and the lambda attaches the second object to the first.
                var results = await _conn.QueryAsync<MultiSiteTicketDashboardCountsDTO, TicketDashboardCountsDTO, MultiSiteTicketDashboardCountsDTO>(
                    cmd.ToString(),
                    (site, counts) =>
                    {
                        site.Counts = counts;
                        return site;
                    },
                    param: param,
                    splitOn: "TotalAlert"
                );

                // Sites with no matching rows never form a group, so they are absent from the list
                // rather than shown with zero counts.
                return results.ToList();
            }
            finally
            {
                CloseConnection(isConnectionOpened);
            }
        }


        /// <summary>
        /// Per-site version of the safety alert counts for an organisation, filtered by the
        /// optional sites, dates and categories. Unlike DashboardCounts, it applies no status or
        /// activity check to the joined location.
        /// </summary>
        public async Task<List<MultiSiteTicketDashboardCountsDTO>> DashboardCountsPerSite(
            int orgId,
            MultiDashboardCountFilters filter)
        {
            bool isConnectionOpened = false;
            try
            {
                var cmd = new StringBuilder(@"
                        SELECT 
                            sa.site_id AS SiteId,
                            l.location_name AS SiteName,
                            COUNT(*) AS TotalAlert,
                            SUM(CASE WHEN LOWER(sa.alert_state) = 'assigned' THEN 1 ELSE 0 END) AS AssignedAlert,
                            SUM(CASE WHEN LOWER(sa.alert_state) = 'closed' THEN 1 ELSE 0 END) AS ClosedAlert,
                            SUM(CASE WHEN LOWER(sa.alert_state) IN ('open','resolved','validated') THEN 1 ELSE 0 END) AS OpenAlert
                        FROM safety_alerts sa
                        INNER JOIN incident_locations l ON sa.site_id = l.id
                        WHERE sa.status = @Status
                            AND sa.organisation_id = @OrgId
                    ");

                // If the site list is null or empty, every site in the organisation is included.
                if (filter?.SiteIds != null && filter.SiteIds.Any())
                {
                    cmd.Append(" AND sa.site_id IN @SiteIds");
                }
                if (filter?.FromDate != null)
                {
                    cmd.Append(" AND sa.created_on >= @FromDate");
                }
                if (filter?.ToDate != null)
                {
                    cmd.Append(" AND sa.created_on <= @ToDate");
                }
                if (filter?.CategoryId != null && filter.CategoryId.Any())
                {
                    cmd.Append(" AND sa.category_id IN @CategoryId");
                }
                // Grouping by site_id and location_name together gives one row per site, because
                // each site id joins to a single location row.
                cmd.Append(" GROUP BY sa.site_id, l.location_name");

                isConnectionOpened = OpenConnection();
                var param = new
                {
                    SiteIds = filter?.SiteIds,
                    OrgId = orgId,
                    FromDate = filter?.FromDate,
                    ToDate = filter?.ToDate,
                    CategoryId = filter?.CategoryId,
                    Status = RecordStatus.Active
                };

                // Splitting at TotalAlert depends on SiteId and SiteName being the first two
                // SELECT columns. Reordering them would change which object each column maps to.
                var results = await _conn.QueryAsync<MultiSiteTicketDashboardCountsDTO, TicketDashboardCountsDTO, MultiSiteTicketDashboardCountsDTO>(
                    cmd.ToString(),
                    (site, counts) =>
                    {
                        site.Counts = counts; // Assign the count details
                        return site;
                    },
                    param: param,
                    splitOn: "TotalAlert" // This tells Dapper where TicketDashboardCountsDTO starts
                );

                // Results come back grouped by the database. No order is requested, so the order
                // of sites in the list is not defined.
                return results.ToList();
            }
            finally
            {
                CloseConnection(isConnectionOpened);
            }
        }
    }
}

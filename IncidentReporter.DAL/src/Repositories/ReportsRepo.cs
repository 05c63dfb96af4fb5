/*
 * Reads report counts, chart rows and lookup names for an organisation from MySQL through Dapper,
 * and stores dashboards and their saved checks. Almost every query method follows one pattern:
 * build the SQL text, often adding optional AND clauses to a StringBuilder; set isOpened from
 * OpenConnection; run the query on the shared _conn; and hand isOpened to CloseConnection in
 * finally. Most report methods return flat rows for callers to shape, and one groups rows by site
 * in memory. The lagging-indicator and table-widget reports build one SELECT per module config
 * from LaggingIndicatorModuleRegistry and join them with UNION ALL. InsertOrUpdateDashboardChecks
 * calls private helpers that must run on the connection it has already opened.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Dapper;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// Holds no state of its own. Every query runs on _conn and brackets it with OpenConnection and
    /// CloseConnection, none of which are declared in this class.
    /// </summary>
    public class ReportsRepo : BaseRepo
    {
        /// <summary>
        /// Passes an already created MySqlConnection to the base constructor. This class adds no
        /// setup of its own.
        /// </summary>
        public ReportsRepo(MySqlConnection conn) : base(conn)
        {
        }

        /// <summary>
        /// Passes the connection string to the base constructor. Nothing else is set up here.
        /// </summary>
        public ReportsRepo(string connectionString) : base(connectionString)
        {
        }

        /// <summary>
        /// Points for the heat map. The division and location filters apply only when their lists
        /// are non-empty; otherwise every incident in the organisation is returned.
        /// </summary>
        public List<Point> GetHeatMapData(int orgId, List<int> divId = null, List<int> LocationIds = null)
        {
            // isOpened starts false, so if anything throws before OpenConnection runs, the finally
            // block still passes CloseConnection a defined value.
            bool isOpened = false;
            StringBuilder sql = new StringBuilder();
            try
            {
                // Each column is aliased to a Point property name so Dapper can map it by name.
                // DisplayName and MobileNumber read 'Anonymous user' when anonymously_reported is
                // true, and 'Deleted user' when the user column is NULL, which includes an owner
                // with no users row. The INNER JOIN on incident_statuses drops incidents whose
                // status row is missing, belongs to another organisation, or is not active. The
                // WHERE text ends in a space so the optional clauses can be appended directly.
                sql.Append(@"SELECT i.latitude as Lat,
                               i.longitude as Lng,
                               i.id as Id,
                               i.incident_uid as IncidentUid,
                               i.organisation_id as OrganisationId,
                               i.incident_description as IncidentDescription,
                               i.created as CreatedOn,
                               i.incident_status as IncidentStatus,
                               i.incident_status_id AS IncidentStatusId,
                               ts.name AS IncidentStatusName,
                               il.location_name as LocationName,
                               od.division_name as DivisionName,
                               o.organisation_name as OrganisationName,
                               u.country_code as CountryCode,
                               if (i.anonymously_reported, 'Anonymous user', if (u.display_name is not null, u.display_name, 'Deleted user')) as DisplayName,
                               if (i.anonymously_reported, 'Anonymous user', if (u.mobile_number is not null, u.mobile_number, 'Deleted user')) as MobileNumber,
                               u2.display_name as AssignedTo,
                               i.anonymously_reported as AnonymouslyReported
                               FROM incidents as i
                               INNER JOIN incident_statuses AS ts ON ts.id = i.incident_status_id AND ts.organisation_id = i.organisation_id AND ts.status = @Status
                               LEFT JOIN incident_locations as il ON il.id=i.location_id AND
                                il.status = @Status AND il.is_active = @Status
                               LEFT JOIN organisation_divisions as od ON od.id=i.division_id
                               LEFT JOIN organisations as o ON o.id=i.organisation_id
                               LEFT JOIN users as u2 ON u2.id=i.assigned_to
                               LEFT JOIN users as u ON u.id=i.owner_id
                               LEFT JOIN  incidents ON incidents.id=i.id AND i.id=i.assigned_to
                               WHERE i.organisation_id = @orgId AND i.status = 1 ");

                // Null and empty lists are handled the same way: no division filter is added. For
                // a list such as [3, 7], Dapper expands @divId into one parameter per element, so
                // only those two divisions match.
                if (divId != null && divId.Count > 0)
                {
                    sql.Append("AND i.division_id IN @divId ");
                }

                // Follows the same rule for locations. This fragment has no trailing space, so it
                // must stay the last text appended before the query runs.
                if (LocationIds != null && LocationIds.Count > 0)
                {
                    sql.Append("AND i.location_id IN @LocationIds");
                }

                // The connection is opened only after the SQL is built. isOpened is passed to
                // CloseConnection in finally so that it gets what OpenConnection reported.
                isOpened = OpenConnection();

                // Execute query using Dapper
                var query = _conn.Query<Point>(
                    sql.ToString(),
                    new
                    {
                        orgId = orgId,
                        divId = divId,
                        LocationIds = LocationIds,
                        Status = RecordStatus.Active
                    }
                );

                // Return as a List<Point>
                return query.ToList();
            }
            finally
            {
                // Runs whether the query returns or throws. If OpenConnection was never reached,
                // CloseConnection receives false.
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Counts active memberships per organisation. An organisation with no active members
        /// produces no row, not a zero.
        /// </summary>
        public List<UserCountsDBO> GetUserCounts(List<int> orgIds)
        {
            // Declared before try so the finally block can read it.
            var isOpened = false;
            try
            {
                // Dapper expands the list into the IN clause. An id listed twice still matches
                // each organisation only once, so it does not inflate any count.
                var request = new
                {
                    orgIds = orgIds
                };
                isOpened = OpenConnection();
                // count(*) counts membership rows, so a user with two active user_organisation
                // rows for the same organisation is counted twice. Only organisations with at
                // least one active membership produce a row, so a caller must treat a missing
                // organisation as zero.
                return _conn.Query<UserCountsDBO>(@"SELECT count(*) as Count,org.id as OrganisationId,
                                    org.organisation_name as OrganisationName
                                    from user_organisation  uorg
                                    inner join organisations org on org.id =uorg.organisation_id 
                                    where uorg.is_active=1 and org.id IN @orgIds
                                    group by org.id"
                                    , request).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Each count is a scalar subquery. The outer query over user_organisation only supplies
        /// one row per organisation, grouped by org.id, to carry them.
        /// </summary>
        private const string OrganisationStatsQuery = @"
        SELECT 
            (
                SELECT COUNT(DISTINCT u.id)
                FROM users u
                JOIN user_organisation uo ON uo.user_id = u.id
                LEFT JOIN incident_sites s ON s.user_id = u.id
                WHERE 
                    uo.organisation_id = @orgId
                    AND uo.is_active = 1
                    AND uo.role_id IN @AppRoleIds
                    AND s.incident_location_id IN @locationsId
            ) AS AppUsers,

            (
                SELECT COUNT(DISTINCT u.id)
                FROM users u
                JOIN user_organisation uo ON uo.user_id = u.id
                LEFT JOIN incident_sites s ON s.user_id = u.id
                WHERE 
                    uo.organisation_id = @orgId
                    AND uo.is_active = 1
                    AND uo.role_id IN @PortalRoleIds
                    AND s.incident_location_id IN @locationsId
            ) AS PortalUsers,

            (
                SELECT COUNT(*)
                FROM incidents i
                INNER JOIN incident_statuses ts 
                    ON ts.id = i.incident_status_id 
                    AND ts.organisation_id = i.organisation_id 
                    AND ts.status = @Status
                LEFT JOIN incident_locations il ON i.location_id = il.id
                LEFT JOIN organisation_divisions od ON i.division_id = od.id
                WHERE 
                    i.organisation_id = @orgId
                    AND ts.position = @Resolved
                    AND i.status = 1
                    AND il.status = 1
                    AND il.is_active = @Status
                    AND od.status = 1
                    AND i.location_id IN @locationsId
                    AND DATE(i.created) BETWEEN DATE(@startDate) AND DATE(@endDate)
            ) AS ResolvedIncidents,

            (
                SELECT COUNT(*)
                FROM incidents i
                INNER JOIN incident_statuses ts 
                    ON ts.id = i.incident_status_id 
                    AND ts.organisation_id = i.organisation_id 
                    AND ts.status = @Status
                LEFT JOIN incident_locations il ON i.location_id = il.id
                LEFT JOIN organisation_divisions od ON i.division_id = od.id
                WHERE 
                    i.organisation_id = @orgId
                    AND ts.position = @Open
                    AND i.status = 1
                    AND il.status = 1
                    AND il.is_active = @Status
                    AND od.status = 1
                    AND i.location_id IN @locationsId
                    AND DATE(i.created) BETWEEN DATE(@startDate) AND DATE(@endDate)
            ) AS OpenIncidents,

            (
                SELECT COUNT(*)
                FROM incidents i
                INNER JOIN incident_statuses ts 
                    ON ts.id = i.incident_status_id 
                    AND ts.organisation_id = i.organisation_id 
                    AND ts.status = @Status
                LEFT JOIN incident_locations il ON i.location_id = il.id
                LEFT JOIN organisation_divisions od ON i.division_id = od.id
                WHERE 
                    i.organisation_id = @orgId
                    AND ts.position = @Closed
                    AND i.status = 1
                    AND il.status = 1
                    AND il.is_active = @Status
                    AND od.status = 1
                    AND i.location_id IN @locationsId
                    AND DATE(i.created) BETWEEN DATE(@startDate) AND DATE(@endDate)
            ) AS ClosedIncidents,

            org.id AS OrganisationId,
            org.organisation_name AS OrganisationName

        FROM user_organisation uorg
        INNER JOIN organisations org ON org.id = uorg.organisation_id
        WHERE org.id = @orgId
        GROUP BY org.id;
    ";

        /// <summary>
        /// Safety alert states are matched case-insensitively against the literal words open,
        /// resolved and closed.
        /// </summary>
        private const string OrganisationStatsQuerySafetyAlertV2 = @"
            SELECT 
                (
                    SELECT COUNT(DISTINCT u.id)
                    FROM users u
                    JOIN user_organisation uo ON uo.user_id = u.id
                    LEFT JOIN incident_sites s ON s.user_id = u.id
                    WHERE 
                        uo.organisation_id = @orgId
                        AND uo.is_active = 1
                        AND uo.role_id IN @AppRoleIds
                        AND s.incident_location_id IN @locationsId
                ) AS AppUsers,

                (
                    SELECT COUNT(DISTINCT u.id)
                    FROM users u
                    JOIN user_organisation uo ON uo.user_id = u.id
                    LEFT JOIN incident_sites s ON s.user_id = u.id
                    WHERE 
                        uo.organisation_id = @orgId
                        AND uo.is_active = 1
                        AND uo.role_id IN @PortalRoleIds
                        AND s.incident_location_id IN @locationsId
                ) AS PortalUsers,

                (
                    SELECT COUNT(*)
                    FROM safety_alerts sa
                    LEFT JOIN incident_locations il ON sa.site_id = il.id
                    LEFT JOIN category_configurations cc ON sa.category_id = cc.id
                    WHERE 
                        sa.organisation_id = @orgId
                        AND LOWER(sa.alert_state) = 'resolved'
                        AND sa.status = 1
                        AND il.status = 1
                        AND il.is_active = @Status
                        AND cc.status = 1
                        AND sa.site_id IN @locationsId
                        AND DATE(sa.created_on) BETWEEN DATE(@startDate) AND DATE(@endDate)
                ) AS ResolvedIncidents,

                (
                    SELECT COUNT(*)
                    FROM safety_alerts sa
                    LEFT JOIN incident_locations il ON sa.site_id = il.id
                    LEFT JOIN category_configurations cc ON sa.category_id = cc.id
                    WHERE 
                        sa.organisation_id = @orgId
                        AND LOWER(sa.alert_state) = 'open'
                        AND sa.status = 1
                        AND il.status = 1
                        AND il.is_active = @Status
                        AND cc.status = 1
                        AND sa.site_id IN @locationsId
                        AND DATE(sa.created_on) BETWEEN DATE(@startDate) AND DATE(@endDate)
                ) AS OpenIncidents,

                (
                    SELECT COUNT(*)
                    FROM safety_alerts sa
                    LEFT JOIN incident_locations il ON sa.site_id = il.id
                    LEFT JOIN category_configurations cc ON sa.category_id = cc.id
                    WHERE 
                        sa.organisation_id = @orgId
                        AND LOWER(sa.alert_state) = 'closed'
                        AND sa.status = 1
                        AND il.status = 1
                        AND il.is_active = @Status
                        AND cc.status = 1
                        AND sa.site_id IN @locationsId
                        AND DATE(sa.created_on) BETWEEN DATE(@startDate) AND DATE(@endDate)
                ) AS ClosedIncidents,

                org.id AS OrganisationId,
                org.organisation_name AS OrganisationName

            FROM user_organisation uorg
            INNER JOIN organisations org ON org.id = uorg.organisation_id
            WHERE org.id = @orgId
            GROUP BY org.id;
        ";

        public List<OrganisationCountsDBO> GetOrganisationStats(int orgId, DashboardCountFilter dashboardCountFilter)
        {
            bool isOpened = false;
            try
            {
                // The SafetyAlertV2 flag switches the resolved, open and closed counts from
                // incidents to safety_alerts. Both queries return the same column names, so the
                // same DTO maps either one.
                var sqlQuery = OrganisationStatsQuery;

                // dashboardCountFilter is read here without a null check, so callers must always
                // pass one.
                if(dashboardCountFilter.SafetyAlertV2)
                {
                    sqlQuery = OrganisationStatsQuerySafetyAlertV2;
                }

                // The parameters are built before the connection opens, so an exception while
                // reading the filter never opens it.
                var parameters = BuildOrganisationStatsParams(orgId, dashboardCountFilter);
                isOpened = OpenConnection();

                // Both texts bind the same parameter set. The V2 text never refers to @Open,
                // @Resolved or @Closed, because it matches alert_state words instead of status
                // positions.
                var data = _conn.Query<OrganisationCountsDBO>(sqlQuery, parameters).ToList();

                return data;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// App users are standard users and supervisors; portal users are admins. Open, Resolved
        /// and Closed are the status positions that the incident query compares with ts.position.
        /// </summary>
        private object BuildOrganisationStatsParams(int orgId, DashboardCountFilter filter)
        {
            // IncidentLocationId feeds every figure, both the user counts and the incident counts,
            // so one site selection restricts all five values. FromDate and ToDate are compared
            // through DATE(), so their time parts are ignored and both end days are included in
            // full.
            return new
            {
                orgId = orgId,
                locationsId = filter.IncidentLocationId,
                startDate = filter.FromDate,
                endDate = filter.ToDate,
                Status = RecordStatus.Active,
                Open = (int)IncidentStatus.Open,
                Resolved = (int)IncidentStatus.Resolved,
                Closed = (int)IncidentStatus.Closed,
                AppRoleIds = new List<int> { (int)Role.Subscriber, (int)Role.FieldStaff},
                PortalRoleIds = new List<int> { (int)Role.Admin }
            };
        }

        //Ticket v2
        public List<IncidentCountDBO> GetIncidentCategoryCounts(int orgId, DateTime FromDate, DateTime ToDate, List<int> locationId, List<int> DivisionId)
        {
            // Assigned only after the SQL text is complete, so a failure while building the text
            // leaves it false.
            bool isOpened = false;
            StringBuilder sql = new StringBuilder();
            try
            {
                // If no sites are selected → filter by organisation_id only
                if (locationId == null)
                {
                    // Each division row carries four correlated subqueries keyed on i.division_id
                    // = od.id. The Open, Resolved and Closed counts need an active status row at
                    // the matching position. TotalIncidents skips the status join, so it also
                    // counts incidents in other positions or with no active status row, and it can
                    // exceed the sum of the other three. The outer joins keep only divisions
                    // linked to the module named by @TicketsModuleName in site_module_association,
                    // and only if the organisation has at least one active location.
                    sql.Append(@"
                                SELECT
                                    od.id AS Id,
                                    od.division_name AS DivisionName,
                                    (
                                        SELECT COUNT(1)
                                        FROM incidents i
                                        INNER JOIN incident_statuses AS ts ON ts.id = i.incident_status_id AND ts.organisation_id = i.organisation_id AND ts.status = @Status
                                        WHERE i.division_id = od.id
                                          AND ts.position = @OpenStatusPosition
                                          AND i.status = @Status
                                          AND DATE(i.created) >= DATE(@FromDate)
                                          AND DATE(i.created) <= DATE(@ToDate)
                                    ) AS OpenIncidents,
                                    (
                                        SELECT COUNT(1)
                                        FROM incidents i
                                        INNER JOIN incident_statuses AS ts ON ts.id = i.incident_status_id AND ts.organisation_id = i.organisation_id AND ts.status = @Status
                                        WHERE i.division_id = od.id
                                          AND ts.position = @ResolvedStatusPosition
                                          AND i.status = @Status
                                          AND DATE(i.created) >= DATE(@FromDate)
                                          AND DATE(i.created) <= DATE(@ToDate)
                                    ) AS ResolvedIncidents,
                                    (
                                        SELECT COUNT(1)
                                        FROM incidents i
                                        INNER JOIN incident_statuses AS ts ON ts.id = i.incident_status_id AND ts.organisation_id = i.organisation_id AND ts.status = @Status
                                        WHERE i.division_id = od.id
                                          AND ts.position = @ClosedStatusPosition
                                          AND i.status = 1
                                          AND DATE(i.created) >= DATE(@FromDate)
                                          AND DATE(i.created) <= DATE(@ToDate)
                                    ) AS ClosedIncidents,
                                    (
                                        SELECT COUNT(1)
                                        FROM incidents i
                                        WHERE i.division_id = od.id
                                          AND i.status = 1
                                          AND DATE(i.created) >= DATE(@FromDate)
                                          AND DATE(i.created) <= DATE(@ToDate)
                                    ) AS TotalIncidents
                                FROM organisation_divisions od
                                JOIN incident_locations il ON od.organisation_id = il.organisation_id
                                JOIN site_module_association sma ON sma.module_type_id = od.id
                                        AND sma.organisation_id = od.organisation_id
                                        AND sma.module_id = (SELECT id FROM mimeto_modules 
                                            WHERE name = @TicketsModuleName LIMIT 1)
                                        AND sma.status = @Status
                                WHERE od.organisation_id = @OrgId
                                  AND od.status = @Status
                                  AND il.status = @Status
                                  AND il.is_active = @Status
                            ");

                    // Only null skips this filter. An empty list still appends the IN clause.
                    if (DivisionId != null)
                    {
                        sql.Append(@"
                                AND sma.module_type_id IN @DivisionId
                            ");
                    }

                }
                else
                {
                    // Same shape as the branch above, but every subquery also requires
                    // i.location_id IN @LocationIds, so all four counts cover only the chosen
                    // sites. The outer incident_locations join is not narrowed here, so the set of
                    // listed divisions depends on the sites only when the division filter below is
                    // added.
                    sql.Append(@"
                                    SELECT
                                        od.id AS Id,
                                        od.division_name AS DivisionName,
                                        (
                                            SELECT COUNT(1)
                                            FROM incidents i
                                            INNER JOIN incident_statuses AS ts ON ts.id = i.incident_status_id AND ts.organisation_id = i.organisation_id AND ts.status = @Status
                                            WHERE i.division_id = od.id
                                              AND ts.position = @OpenStatusPosition
                                              AND i.status = @Status
                                              AND DATE(i.created) >= DATE(@FromDate)
                                              AND DATE(i.created) <= DATE(@ToDate)
                                              AND i.location_id IN @LocationIds
                                        ) AS OpenIncidents,
                                        (
                                            SELECT COUNT(1)
                                            FROM incidents i
                                            INNER JOIN incident_statuses AS ts ON ts.id = i.incident_status_id AND ts.organisation_id = i.organisation_id AND ts.status = @Status
                                            WHERE i.division_id = od.id
                                              AND ts.position = @ResolvedStatusPosition
                                              AND i.status = @Status
                                              AND DATE(i.created) >= DATE(@FromDate)
                                              AND DATE(i.created) <= DATE(@ToDate)
                                              AND i.location_id IN @LocationIds
                                        ) AS ResolvedIncidents,
                                        (
                                            SELECT COUNT(1)
                                            FROM incidents i
                                            INNER JOIN incident_statuses AS ts ON ts.id = i.incident_status_id AND ts.organisation_id = i.organisation_id AND ts.status = @Status
                                            WHERE i.division_id = od.id
                                              AND ts.position = @ClosedStatusPosition
                                              AND i.status = @Status
                                              AND DATE(i.created) >= DATE(@FromDate)
                                              AND DATE(i.created) <= DATE(@ToDate)
                                              AND i.location_id IN @LocationIds
                                        ) AS ClosedIncidents,
                                        (
                                            SELECT COUNT(1)
                                            FROM incidents i
                                            WHERE i.division_id = od.id
                                              AND i.status = @Status
                                              AND DATE(i.created) >= DATE(@FromDate)
                                              AND DATE(i.created) <= DATE(@ToDate)
                                              AND i.location_id IN @LocationIds
                                        ) AS TotalIncidents
                                    FROM organisation_divisions od
                                    JOIN incident_locations il ON od.organisation_id = il.organisation_id
                                    JOIN site_module_association sma ON sma.module_type_id = od.id
                                        AND sma.organisation_id = od.organisation_id
                                        AND sma.module_id = (SELECT id FROM mimeto_modules 
                                            WHERE name = @TicketsModuleName LIMIT 1)
                                        AND sma.status = @Status
                                    WHERE od.organisation_id = @OrgId
                                      AND od.status = @Status
                                      AND il.status = @Status
                                      AND il.is_active = @Status
                                ");

                    if (DivisionId != null)
                    {
                        // With a division list, the association row must also name one of the
                        // chosen sites. A division linked to the module only at other sites then
                        // drops out of the result entirely.
                        sql.Append(@"
                                    AND sma.module_type_id IN @DivisionId
                                    AND sma.site_id IN @LocationIds
                                ");
                    }
                }

                // Grouping by od.id collapses the rows that the location join repeats, so each
                // division appears once.
                sql.Append(@"
                            GROUP BY od.id
                        ");

                // OpenStatusPosition, ResolvedStatusPosition and ClosedStatusPosition are bound
                // below as literals, while GetOrganisationStats takes its positions from the
                // IncidentStatus enum. The two reports count the same incidents only if those
                // values agree.
                isOpened = OpenConnection();

                // Execute query using Dapper
                var query = _conn.Query<IncidentCountDBO>(
                    sql.ToString(),
                    new
                    {
                        orgId = orgId,
                        FromDate = FromDate,
                        ToDate = ToDate,
                        LocationIds = locationId,
                        DivisionId = DivisionId,
                        Status = RecordStatus.Active,
                        TicketsModuleName = "Tickets",
                        OpenStatusPosition = 1,
                        ResolvedStatusPosition = 2,
                        ClosedStatusPosition = 3
                    }
                );

                // Dapper's Query buffers rows by default. ToList gives the List the signature
                // promises, and it is created before finally closes the connection.
                return query.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        //Safety Alert v2
        public List<IncidentCountDBO> GetSafetyAlertCategoryCounts(int orgId,
            DateTime FromDate,
            DateTime ToDate,
            List<int> locationId,
            List<int> DivisionId)
        {
            bool isOpened = false;
            StringBuilder sql = new StringBuilder();

            try
            {
                // If no sites are selected → filter by organisation_id only
                if (locationId == null)
                {
                    // Rows are per category_configurations row, but the name is still aliased
                    // DivisionName so the same IncidentCountDBO can carry it. alert_state is
                    // lowercased before comparison, so 'Open' and 'OPEN' both count as open.
                    // Alerts in any other state appear only in TotalIncidents. The
                    // incident_locations join only requires the organisation to have an active
                    // location, and it repeats each category once per location until GROUP BY
                    // cc.id collapses the copies.
                    sql.Append(@"
                                    SELECT
                                        cc.id AS Id,
                                        cc.name AS DivisionName,
                                        (
                                            SELECT COUNT(1)
                                            FROM safety_alerts sa
                                            WHERE sa.category_id = cc.id
                                              AND LOWER(sa.alert_state) = 'open'
                                              AND sa.status = @Status
                                              AND DATE(sa.created_on) >= DATE(@FromDate)
                                              AND DATE(sa.created_on) <= DATE(@ToDate)
                                        ) AS OpenIncidents,
                                        (
                                            SELECT COUNT(1)
                                            FROM safety_alerts sa
                                            WHERE sa.category_id = cc.id
                                              AND LOWER(sa.alert_state) = 'resolved'
                                              AND sa.status = @Status
                                              AND DATE(sa.created_on) >= DATE(@FromDate)
                                              AND DATE(sa.created_on) <= DATE(@ToDate)
                                        ) AS ResolvedIncidents,
                                        (
                                            SELECT COUNT(1)
                                            FROM safety_alerts sa
                                            WHERE sa.category_id = cc.id
                                              AND LOWER(sa.alert_state) = 'closed'
                                              AND sa.status = @Status
                                              AND DATE(sa.created_on) >= DATE(@FromDate)
                                              AND DATE(sa.created_on) <= DATE(@ToDate)
                                        ) AS ClosedIncidents,
                                        (
                                            SELECT COUNT(1)
                                            FROM safety_alerts sa
                                            WHERE sa.category_id = cc.id
                                              AND sa.status = @Status
                                              AND DATE(sa.created_on) >= DATE(@FromDate)
                                              AND DATE(sa.created_on) <= DATE(@ToDate)
                                        ) AS TotalIncidents
                                    FROM category_configurations cc
                                    JOIN incident_locations il 
                                        ON cc.organisation_id = il.organisation_id
                                    WHERE cc.organisation_id = @OrgId
                                      AND cc.status = @Status
                                      AND il.status = @Status
                                      AND il.is_active = @Status
                    ");

                    // Division filters
                    if (DivisionId != null)
                    {
                        // The division list filters category ids directly. Only null skips it.
                        sql.Append(" AND cc.id IN @DivisionId ");
                    }
                }
                else
                {
                    // If organisation + sites are selected → filter by sites as well
                    sql.Append(@"
                                    SELECT
                                        cc.id AS Id,
                                        cc.name AS DivisionName,
                                        (
                                            SELECT COUNT(1)
                                            FROM safety_alerts sa
                                            WHERE sa.category_id = cc.id
                                              AND LOWER(sa.alert_state) = 'open'
                                              AND sa.status = @Status
                                              AND DATE(sa.created_on) >= DATE(@FromDate)
                                              AND DATE(sa.created_on) <= DATE(@ToDate)
                                              AND sa.site_id IN @LocationIds
                                        ) AS OpenIncidents,
                                        (
                                            SELECT COUNT(1)
                                            FROM safety_alerts sa
                                            WHERE sa.category_id = cc.id
                                              AND LOWER(sa.alert_state) = 'resolved'
                                              AND sa.status = @Status
                                              AND DATE(sa.created_on) >= DATE(@FromDate)
                                              AND DATE(sa.created_on) <= DATE(@ToDate)
                                              AND sa.site_id IN @LocationIds
                                        ) AS ResolvedIncidents,
                                        (
                                            SELECT COUNT(1)
                                            FROM safety_alerts sa
                                            WHERE sa.category_id = cc.id
                                              AND LOWER(sa.alert_state) = 'closed'
                                              AND sa.status = @Status
                                              AND DATE(sa.created_on) >= DATE(@FromDate)
                                              AND DATE(sa.created_on) <= DATE(@ToDate)
                                              AND sa.site_id IN @LocationIds
                                        ) AS ClosedIncidents,
                                        (
                                            SELECT COUNT(1)
                                            FROM safety_alerts sa
                                            WHERE sa.category_id = cc.id
                                              AND sa.status = @Status
                                              AND DATE(sa.created_on) >= DATE(@FromDate)
                                              AND DATE(sa.created_on) <= DATE(@ToDate)
                                              AND sa.site_id IN @LocationIds
                                        ) AS TotalIncidents
                                    FROM category_configurations cc
                                    JOIN incident_locations il 
                                        ON cc.organisation_id = il.organisation_id
                                    WHERE cc.organisation_id = @OrgId
                                      AND cc.status = @Status
                                      AND il.status = @Status
                                      AND il.is_active = @Status
                                      AND il.id IN @LocationIds
                    ");

                    // In this branch the outer WHERE already requires il.id IN @LocationIds, so a
                    // category is listed only when at least one chosen site is an active location
                    // of the organisation. The category filter is added on top of that.
                    if (DivisionId != null)
                    {
                        sql.Append(" AND cc.id IN @DivisionId ");
                    }
                }

                // Group by (same for both scenarios)
                sql.Append(" GROUP BY cc.id ");

                // Opened after both the branch text and the GROUP BY are in place, matching the
                // order used by the other report methods.
                isOpened = OpenConnection();

                // Execute query using Dapper
                var query = _conn.Query<IncidentCountDBO>(
                    sql.ToString(),
                    new
                    {
                        orgId = orgId,
                        FromDate = FromDate,
                        ToDate = ToDate,
                        LocationIds = locationId,
                        DivisionId = DivisionId,
                        Status = RecordStatus.Active
                    }
                );

                return query.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }



        /// <summary>
        /// Counts incidents per division and per exact i.created value, not per calendar day.
        /// Incidents created at different times on the same day form separate groups, and Count is
        /// the number of incidents that share one timestamp. Rows come ordered by division, then
        /// time. The date bounds are compared as full datetimes, so an EndDate at midnight leaves
        /// out the rest of that day. Null and empty location or division lists both skip their
        /// filter.
        /// </summary>
        public async Task<List<IncidentCountDBO>> incidentCountByDate(ReportsFilter reportFilter)
        {
            bool isOpened = false;
            try
            {
                // Start building SQL query
                StringBuilder sql = new StringBuilder();
                // The WHERE clause opens with the date range so the optional filters can follow as
                // AND clauses. The organisation and status conditions come after them, just before
                // GROUP BY.
                sql.Append(@"SELECT
                                i.division_id AS DivisionId,
                                od.division_name AS DivisionName,
                                i.created AS Date,
                                COUNT(*) AS Count
                            FROM
                                incidents i
                            JOIN
                                organisation_divisions od ON i.division_id = od.id
                            WHERE
                                i.created >= @StartDate AND i.created <= @EndDate ");

                // If LocationId filter is provided
                if (reportFilter.LocationId != null && reportFilter.LocationId.Any())
                {
                    sql.Append(" AND i.location_id IN @LocationIds ");
                }

                // If DivisionId filter is provided
                if (reportFilter.DivisionId != null && reportFilter.DivisionId.Any())
                {
                    sql.Append(" AND i.division_id IN @DivisionIds ");
                }

                // Always apply OrgId and isActive
                sql.Append(@" AND i.organisation_id = @OrgId
                                AND i.status = 1 AND od.status = 1
                            GROUP BY
                                i.division_id,
                                od.division_name,
                                i.created
                            ORDER BY
                                i.division_id,
                                i.created;");

                isOpened = OpenConnection();

                // The two lists are copied with ToList so Dapper receives a list. When a list is
                // null, null is bound, but the clause that would use it was never added.
                var data = await _conn.QueryAsync<IncidentCountDBO>(
                     sql.ToString(),
                     new
                     {
                         OrgId = reportFilter.OrgId,
                         StartDate = reportFilter.StartDate,
                         EndDate = reportFilter.EndDate,
                         LocationIds = reportFilter.LocationId?.ToList(),
                         DivisionIds = reportFilter.DivisionId?.ToList()
                     }
                 );

                return data.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Same shape as incidentCountByDate, but over safety_alerts: category_id plays the
        /// division role and created_on supplies the timestamp. Grouping is by the exact created_on
        /// value, so each distinct timestamp forms its own row. ConfigureAwait(false) lets the code
        /// after the query continue without returning to the caller's context.
        /// </summary>
        public async Task<List<IncidentCountDBO>> SafetyAlertCountByDate(ReportsFilter reportFilter)
        {
            bool isOpened = false;
            try
            {
                // Start building SQL query
                StringBuilder sql = new StringBuilder();
                // The leading newline and indentation inside the text do not affect MySQL. Each
                // appended clause starts with a space, so no clause runs into the token before it.
                sql.Append(@"
                                SELECT
                                    sa.category_id AS DivisionId,
                                    cc.name AS DivisionName,
                                    sa.created_on AS Date,
                                    COUNT(*) AS Count
                                FROM
                                    safety_alerts sa
                                JOIN
                                    category_configurations cc ON sa.category_id = cc.id
                                WHERE
                                    sa.created_on >= @StartDate AND sa.created_on <= @EndDate
                ");

                // If LocationId filter is provided
                if (reportFilter.LocationId != null && reportFilter.LocationId.Any())
                {
                    sql.Append(" AND sa.site_id IN @LocationIds ");
                }

                // If DivisionId filter is provided
                if (reportFilter.DivisionId != null && reportFilter.DivisionId.Any())
                {
                    // As in the location filter above, null and empty lists both skip this clause.
                    sql.Append(" AND sa.category_id IN @DivisionIds ");
                }

                // Always apply OrgId and status
                sql.Append(@"
                            AND sa.organisation_id = @OrgId
                            AND sa.status = 1 
                            AND cc.status = 1
                            GROUP BY
                                sa.category_id,
                                cc.name,
                                sa.created_on
                            ORDER BY
                                sa.category_id,
                                sa.created_on;
                ");

                // Opened only after the final ORDER BY text has been appended.
                isOpened = OpenConnection();

                // Execute Dapper query
                var data = await _conn.QueryAsync<IncidentCountDBO>(
                    sql.ToString(),
                    new
                    {
                        OrgId = reportFilter.OrgId,
                        StartDate = reportFilter.StartDate,
                        EndDate = reportFilter.EndDate,
                        LocationIds = reportFilter.LocationId?.ToList(),
                        DivisionIds = reportFilter.DivisionId?.ToList()
                    }
                ).ConfigureAwait(false);

                return data.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }


        /// <summary>
        /// Returns monthly field staff stat rows for an organisation, optionally for one user,
        /// whose month falls between the start and end months inclusive. Month names are lowercased
        /// before lookup, so "March" and "MARCH" both map to 3. A name not in the table throws
        /// KeyNotFoundException, and a null month name throws on ToLower. The filter itself must
        /// not be null, because its months and years are read when the parameters are bound.
        /// </summary>
        public List<FieldstaffReportDBO> GetFieldstaffStatsByOrgIdUserId(int orgId, FieldstaffStatsFilter fieldstaffStats)
        {
            //convert string to integer
            Dictionary<string, int> monthNumber = new Dictionary<string, int>()
            {
                { "january", 1 },
                { "february", 2 },
                { "march", 3 },
                { "april", 4 },
                { "may", 5 },
                { "june", 6 },
                { "july", 7 },
                { "august", 8 },
                { "september", 9 },
                { "october", 10 },
                { "november", 11 },
                { "december", 12 }
            };

            // Declared outside try so the finally block below can pass it to CloseConnection.
            var isOpened = false;
            try
            {
                StringBuilder sql = new StringBuilder();

                // The LEFT JOINs keep stat rows whose user or organisation no longer exists, with
                // UserName or OrganisationName left NULL. incidents_list is read as raw text into
                // IncidentsListStr and is not parsed here.
                sql.Append(@"SELECT fs.id AS Id,
                                fs.month AS Month,
                                fs.year AS Year,
                                fs.total_resolved_incidents AS TotalResolvedIncidents,
                                fs.total_resolved_days AS TotalResolvedDays,
                                fs.max_resolved_days AS MaxResolvedDays,
                                fs.min_resolved_days AS MinResolvedDays,
                                fs.incidents_list AS IncidentsListStr,
                                u.display_name AS UserName,
                                fs.user_id AS UserId,
                                fs.organisation_id AS OrganisationId,
                                Org.organisation_name AS OrganisationName
                                FROM  fieldstaff_stats fs
                                LEFT JOIN organisations Org ON fs.organisation_id = Org.id
                                LEFT JOIN users u ON fs.user_id = u.id
                                WHERE fs.organisation_id = @orgId");

                // With no user id, stats for every user in the organisation are returned.
                if (fieldstaffStats != null && fieldstaffStats.UserId != null)
                {
                    sql.Append(" AND fs.user_id =  @userId ");
                }

                // Month and year are joined and parsed as a date, so the range check compares
                // whole months.
                sql.Append(" AND STR_TO_DATE(CONCAT('01 ',fs.month,' ',fs.year), '%d %m %Y') BETWEEN @startDate AND @endDate; ");

                // STR_TO_DATE with %m expects fs.month to hold a month number. The bounds are
                // built below from the month names through monthNumber, without zero padding: for
                // StartMonth "March" the middle part of the string is 3, not 03.
                isOpened = OpenConnection();

                // Execute query using Dapper
                var query = _conn.Query<FieldstaffReportDBO>(
                    sql.ToString(),
                    new
                    {
                        orgId = orgId,
                        userId = fieldstaffStats.UserId,
                        startDate = $"{fieldstaffStats.StartYear}-{monthNumber[fieldstaffStats.StartMonth.ToLower()]}-01",
                        endDate = $"{fieldstaffStats.EndYear}-{monthNumber[fieldstaffStats.EndMonth.ToLower()]}-01"
                    }
                );

                // The month-name lookup runs while the parameter object is built, after the
                // connection has opened. An invalid month therefore throws with the connection
                // open, and the finally block still closes it.
                return query.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns each user id that has at least one fieldstaff_stats row for the organisation in
        /// the month range. It uses the same month-name lookup and the same STR_TO_DATE rule as
        /// GetFieldstaffStatsByOrgIdUserId, and DISTINCT removes repeats across months. The
        /// connection is opened before the parameters are built, so an unknown month name throws
        /// with it open, and finally still closes it.
        /// </summary>
        public List<int> GetUserIdsOfInicidentStatReport(int orgId, FieldstaffStatsFilter reportFilter)
        {

            //convert string to integer
            Dictionary<string, int> monthNumber = new Dictionary<string, int>()
            {
                { "january", 1 },
                { "february", 2 },
                { "march", 3 },
                { "april", 4 },
                { "may", 5 },
                { "june", 6 },
                { "july", 7 },
                { "august", 8 },
                { "september", 9 },
                { "october", 10 },
                { "november", 11 },
                { "december", 12 }
            };

            var isOpened = false;
            try
            {
                // Opened before the request object, unlike most methods here. Keep the finally
                // block, because the month lookup on the next statement can throw.
                isOpened = OpenConnection();
                var request = new
                {
                    orgId = orgId,
                    startDate = $"{reportFilter.StartYear}-{monthNumber[reportFilter.StartMonth.ToLower()]}-01",
                    endDate = $"{reportFilter.EndYear}-{monthNumber[reportFilter.EndMonth.ToLower()]}-01"
                };
                // Unlike GetFieldstaffStatsByOrgIdUserId, there is no user filter here. Every user
                // with stats in the range is returned, in no set order.
                return _conn.Query<int>(@"SELECT DISTINCT user_id FROM fieldstaff_stats
                                WHERE organisation_id = @orgId
                                AND STR_TO_DATE(CONCAT('01 ',month,' ',year), '%d %m %Y') 
                                BETWEEN @startDate AND @endDate;", request).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the incident_location_id of each site assignment for the user. The join is
        /// written as LEFT JOIN, but the WHERE conditions on il columns reject rows with no
        /// matching location, so it behaves as an inner join. If a user were assigned to the same
        /// location twice, the id would appear twice, because there is no DISTINCT.
        /// </summary>
        public List<int> GetLocationsByUserId(int userId, int orgId)
        {
            bool isOpened = false;
            try
            {
                StringBuilder sql = new StringBuilder();

                // Only sites that are active and still belong to the given organisation are
                // returned.
                sql.Append(@"SELECT sites.incident_location_id
                                FROM incident_sites sites
                                LEFT JOIN incident_locations il on il.id = sites.incident_location_id
                               WHERE sites.user_id = @UserId and il.organisation_id = @OrgId
                                    AND il.status = @Status AND il.is_active = @Status");

                // Status is bound once and compared with both il.status and il.is_active.
                var request = new
                {
                    orgId = orgId,
                    UserId = userId,
                    Status = RecordStatus.Active
                };

                isOpened = OpenConnection();
                return _conn.Query<int>(sql.ToString(), request).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Counts incident management incidents per category and month name for the organisation's
        /// active categories, with optional date and site filters. filter must not be null, because
        /// FromDate, ToDate and SiteIds are read without a check.
        /// </summary>
        public async Task<List<IncidentsRawDTO>> GetIncidentsByMonth(int orgId, DashboardReportFilter filter)
        {
            bool isOpened = false;

            try
            {
                StringBuilder sql = new StringBuilder();

                // Incidents are LEFT JOINed with every incident filter inside the ON clause, so
                // active categories with no matching incidents still appear. In that case Count is
                // 0 and Month is NULL.
                sql.Append(@"
                            SELECT
                            DATE_FORMAT(imi.created_on, '%b') AS Month,
                            imc.id AS IncidentCategoryId,
                            imc.category_name AS IncidentCategoryName,
                            COUNT(imi.id) AS Count
                            FROM incident_management_incident_categories imc
                            LEFT JOIN incident_management_incidents imi 
                            ON imc.id = imi.category_id
                            AND imi.organisation_id = @OrgId
                            AND imi.status = @Status");

                // These filters are appended before the WHERE below, so they stay part of the LEFT
                // JOIN's ON clause. Moving them into WHERE would drop the zero-count categories.
                if (filter.FromDate.HasValue)
                    sql.Append(" AND imi.created_on >= @FromDate");
                if (filter.ToDate.HasValue)
                    sql.Append(" AND imi.created_on <= @ToDate");
                // SiteIds?.Any() == true treats null and empty alike. Incidents at every site are
                // then counted.
                if (filter.SiteIds?.Any() == true)
                    sql.Append(" AND imi.site_id IN @SiteIds");

                // Grouping is by month number only, not year, so the same month from different
                // years is merged into one row.
                sql.Append(@"
                WHERE imc.status = @Status
                AND imc.organisation_id = @OrgId
                GROUP BY MONTH(imi.created_on), imc.id, imc.category_name
                ORDER BY MONTH(imi.created_on), IncidentCategoryId;");


                // All three optional values are bound even when their clauses were not appended,
                // so none of them needs to be set.
                var parameters = new
                {
                    FromDate = filter.FromDate,
                    ToDate = filter.ToDate,
                    SiteIds = filter.SiteIds,
                    Status = RecordStatus.Active,
                    OrgId = orgId
                };

                isOpened = OpenConnection();

                // Execute query using Dapper
                var result = await _conn.QueryAsync<IncidentsRawDTO>(sql.ToString(), parameters);

                // Zero-count categories have a NULL month, and MySQL sorts NULL first in ascending
                // order, so those rows come before any named month.
                return result.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }


        /// <summary>
        /// Counts completed inspections per site and calendar month using two queries, then nests
        /// the monthly rows under their site in memory. The connection is opened at the start
        /// because both queries and the early return sit inside try, so finally closes it in every
        /// case. filter must not be null, because SiteIds, FromDate and ToDate are read without a
        /// check.
        /// </summary>
        public async Task<List<InspectionsCompletedBySitesDTO>> GetInspectionsCompletedBySitesAsync(
     int organisationId,
     DashboardReportFilter filter)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                // Step 1: Fetch only the inspection statuses whose past_tense_name is in ('Inspected','Approved','Verified')
                const string statusSql = @"SELECT id 
                                       FROM inspection_statuses 
                                       WHERE organisation_id = @OrgId AND past_tense_name 
                                       IN ('Inspected', 'Approved', 'Verified') 
                                       AND status = @Status";

                // Only statuses whose past-tense name is Inspected, Approved or Verified count as
                // completed. The names must match exactly, and only this organisation's active
                // statuses are read.
                var inspectionStatusIds = (await _conn.QueryAsync<int>(statusSql, new
                {
                    OrgId = organisationId,
                    Status = RecordStatus.Active
                }))
                    .ToList();

                // When the organisation has none of those statuses, nothing can count as
                // completed. Returning here also avoids an empty IN list in the second query.
                if (!inspectionStatusIds.Any())
                    return new List<InspectionsCompletedBySitesDTO>();

                // Step 2: Build SQL
                var sql = new StringBuilder();
                // Only inspections whose status id came from step 1 are counted. The location must
                // have status equal to @Status. Month is a short month name and Year a number, so
                // each point carries enough to be labelled and ordered.
                sql.Append(@"SELECT 
                                    l.id AS SiteId,
                                    l.location_name AS SiteName,
                                    DATE_FORMAT(i.created_on, '%b') AS Month,
                                    YEAR(i.created_on) AS Year,
                                    COUNT(*) AS Count
                               FROM inspections i
                               INNER JOIN incident_locations l ON i.site_id = l.id AND l.status = @Status
                               WHERE i.organisation_id = @OrgId AND i.status = @Status AND i.inspection_status_id IN @InspectionStatusIds");

                // Null and empty SiteIds both mean all sites.
                if (filter.SiteIds != null && filter.SiteIds.Any())
                    sql.Append(" AND i.site_id IN @SiteIds");

                // FromDate and ToDate are compared as full datetimes, not by DATE(), so a ToDate
                // at midnight leaves out the rest of that day.
                if (filter.FromDate.HasValue)
                    sql.Append(" AND i.created_on >= @FromDate");

                if (filter.ToDate.HasValue)
                    sql.Append(" AND i.created_on <= @ToDate");

                // Rows are grouped by year and month, so the same month in two years stays
                // separate. Month is returned as a short name such as "Jan".
                sql.Append(@" GROUP BY l.id, l.location_name, YEAR(i.created_on), MONTH(i.created_on)
                                ORDER BY l.id ASC, Year ASC, MONTH(i.created_on) ASC");

                var parameters = new
                {
                    OrgId = organisationId,
                    Status = RecordStatus.Active,
                    SiteIds = filter.SiteIds,
                    FromDate = filter.FromDate,
                    ToDate = filter.ToDate,
                    InspectionStatusIds = inspectionStatusIds
                };

                // Rows arrive ordered by site id, year and month. LINQ GroupBy keeps groups in
                // order of first appearance and keeps elements in source order, so each site's
                // DataCount list is already chronological.
                var rows = (await _conn.QueryAsync<InspectionMonthRowDTO>(sql.ToString(), parameters)).ToList();

                // Step 3: Group by site
                var grouped = rows
                    .GroupBy(r => new { r.SiteId, r.SiteName })
                    .Select(g => new InspectionsCompletedBySitesDTO
                    {
                        SiteId = g.Key.SiteId,
                        SiteName = g.Key.SiteName,
                        DataCount = g.Select(m => new InspectionMonthDataDTO
                        {
                            Month = m.Month,
                            Year = m.Year,
                            Count = m.Count
                        }).ToList()
                    })
                    .ToList();

                return grouped;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// For each division and location pair with at least one active incident, returns the whole
        /// days from that pair's newest created value to today's UTC date. DATEDIFF ignores the
        /// time part, so an incident created at any time yesterday gives 1 and one created today
        /// gives 0. It reads the incidents and organisation_divisions tables. Pairs without
        /// incidents get no row at all.
        /// </summary>
        public async Task<List<DaysSinceSafetyAlertDTO>> GetDaysSinceSafetyAlertsReportedAsync(int organisationId)
        {
            bool isOpened = false;

            try
            {
                var parameters = new
                {
                    OrganisationId = organisationId,
                    Status = RecordStatus.Active
                };

                isOpened = OpenConnection();

                // Query
                var query = @"
                      SELECT
                      d.id AS IncidentTypeId,
                      d.division_name AS IncidentTypeName,
                      l.id AS SiteId,
                      l.location_name AS SiteName,
                      DATEDIFF(UTC_DATE(), MAX(i.created)) AS DaysSinceIncidentsReported
                      FROM incidents i
                      JOIN organisation_divisions d ON d.id = i.division_id AND d.status = @Status
                      JOIN incident_locations l ON l.id = i.location_id AND l.status = @Status
                      WHERE i.organisation_id = @OrganisationId AND i.status = @Status
                      GROUP BY d.id, d.division_name, l.id, l.location_name
                      ORDER BY d.id ASC;";

                // The result is listed by division id. Within a division, location order is not
                // fixed, because ORDER BY names only d.id.
                var result = await _conn.QueryAsync<DaysSinceSafetyAlertDTO>(query, parameters);

                return result.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }


        /// <summary>
        /// Counts incidents per site and division over an inclusive range compared by calendar day.
        /// Locations must have is_active = 1 and divisions status = 1. Pairs with no incidents
        /// produce no row, so a caller building a grid must fill missing pairs with zero.
        /// </summary>
        public async Task<List<SafetyAlertSiteComparisonResult>> GetSafetyAlertSitesComparison(int orgId, List<int> siteIds, List<int> divisionIds, DateTime fromDate, DateTime toDate)
        {
            bool isOpened = false;

            try
            {
                var sb = new StringBuilder();

                // Empty site or division lists leave the IN filters with nothing to match. Both
                // lists are required to get rows.
                sb.Append(@"SELECT i.location_id AS SiteId, i.division_id AS TicketCategoryId, COUNT(*) AS Count
                                FROM incidents i
                                INNER JOIN incident_locations il ON il.id = i.location_id
                                INNER JOIN organisation_divisions od ON od.id = i.division_id
                                WHERE i.organisation_id = @OrgId
                                  AND i.status = 1
                                  AND il.is_active = 1
                                  AND od.status = 1
                                  AND i.location_id IN @SiteIds
                                  AND i.division_id IN @DivisionIds
                                  AND DATE(i.created) >= DATE(@FromDate)
                                  AND DATE(i.created) <= DATE(@ToDate)
                                GROUP BY i.location_id, i.division_id");

                var request = new
                {
                    OrgId = orgId,
                    SiteIds = siteIds,
                    DivisionIds = divisionIds,
                    FromDate = fromDate,
                    ToDate = toDate
                };

                isOpened = OpenConnection();

                // Both lists are bound unchanged. Duplicate ids in either list do not duplicate
                // rows, because IN only tests membership.
                return (await _conn.QueryAsync<SafetyAlertSiteComparisonResult>(sb.ToString(), request)).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Counts inspections per site and inspection status for the organisation's active
        /// statuses, with optional date and site filters. Unlike the other dashboard report
        /// methods, filter may be null here. Each optional clause is guarded by its own filter !=
        /// null test.
        /// </summary>
        public async Task<List<InspectionStatusCountRowDTO>> GetInspectionByStatusesRowsAsync(
            int orgId,
            DashboardReportFilter filter)
        {
            bool isOpened = false;

            try
            {
                var sb = new StringBuilder();

                // The date and site filters that follow are appended into the ON clause of the
                // inspections join, before the locations join. They must be added in this order
                // for the SQL to stay valid.
                sb.Append(@"
            SELECT
                l.id AS SiteId,
                l.location_name AS SiteName,
                s.id AS InspectionStatusId,
                s.name AS InspectionStatusName,
                COUNT(insp.id) AS Count
            FROM inspection_statuses s
            INNER JOIN inspections insp
                ON insp.organisation_id = @OrgId
               AND insp.status = @Active
               AND insp.inspection_status_id = s.id");

                // Optional date filters
                if (filter != null && filter.FromDate.HasValue)
                    sb.Append(" AND insp.created_on >= @FromDate");

                if (filter != null && filter.ToDate.HasValue)
                    sb.Append(" AND insp.created_on <= @ToDate");

                // Optional site filter
                if (filter != null && filter.SiteIds != null && filter.SiteIds.Any())
                    sb.Append(" AND insp.site_id IN @SiteIds");

                // The INNER JOINs mean a status with no inspections at a site produces no row; it
                // does not produce a zero count.
                sb.Append(@"
            INNER JOIN incident_locations l
                ON l.id = insp.site_id
               AND l.status = @Active
            WHERE s.status = @Active
              AND s.organisation_id = @OrgId
            GROUP BY
                l.id, l.location_name,
                s.id, s.name
            ORDER BY
                l.location_name ASC, s.id ASC;");

                // The filter may be null, in which case all three optional values are passed as
                // null. Their SQL conditions were not added, so the nulls are never used.
                var request = new
                {
                    OrgId = orgId,
                    Active = RecordStatus.Active,

                    FromDate = filter?.FromDate,
                    ToDate = filter?.ToDate,
                    SiteIds = filter?.SiteIds
                };

                isOpened = OpenConnection();

                // Rows are ordered by site name, then status id, so two sites that share a name
                // sit next to each other and are told apart only by SiteId.
                var rows = await _conn.QueryAsync<InspectionStatusCountRowDTO>(sb.ToString(), request);
                return rows.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Same day-count rule as GetDaysSinceSafetyAlertsReportedAsync, but over
        /// incident_management_incidents. It uses created_on, category_id and site_id, and both the
        /// category and the location must be active. A pair whose incidents are all at an inactive
        /// location disappears from the result.
        /// </summary>
        public async Task<List<DaysSinceIncidentReportDTO>> GetDaysSinceIncidentsReportedAsync(int organisationId)
        {
            bool isOpened = false;

            try
            {
                var parameters = new
                {
                    OrganisationId = organisationId,
                    Status = RecordStatus.Active
                };

                isOpened = OpenConnection();

                var query = @"
            SELECT
                c.id AS IncidentTypeId,
                c.category_name AS IncidentTypeName,
                l.id AS SiteId,
                l.location_name AS SiteName,
                DATEDIFF(UTC_DATE(), MAX(i.created_on)) AS DaysSinceIncidentsReported
            FROM incident_management_incidents i
            JOIN incident_management_incident_categories c
                ON c.id = i.category_id
               AND c.status = @Status
            JOIN incident_locations l
                ON l.id = i.site_id
               AND l.status = @Status
            WHERE i.organisation_id = @OrganisationId
              AND i.status = @Status
            GROUP BY c.id, c.category_name, l.id, l.location_name
            ORDER BY c.id ASC;";

                var result = await _conn.QueryAsync<DaysSinceIncidentReportDTO>(query, parameters);
                return result.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }


        /// <summary>
        /// Counts incident management incidents per site and category, filtered by
        /// incident_date_time rather than creation time. Both joins are LEFT JOINs with the active
        /// check inside ON, so incidents at an inactive site or in an inactive category are still
        /// counted, with SiteName or IncidentCategoryName NULL.
        /// </summary>
        public async Task<List<IncidentsComparisonRowDTO>> GetIncidentsComparisonRows(
            int orgId,
            List<int> siteIds,
            DateTime? fromDate,
            DateTime? toDate)
        {
            bool isOpened = false;

            try
            {
                var sql = new StringBuilder(@"
                                                        SELECT 
                                                            i.site_id AS SiteId,
                                                            il.location_name AS SiteName,
                                                            i.category_id AS IncidentCategoryId,
                                                            c.category_name AS IncidentCategoryName,
                                                            COUNT(*) AS Count
                                                        FROM incident_management_incidents i
                                                        LEFT JOIN incident_locations il 
                                                            ON il.id = i.site_id AND il.status = @Active
                                                        LEFT JOIN incident_management_incident_categories c 
                                                            ON c.id = i.category_id AND c.status = @Active
                                                        WHERE i.organisation_id = @OrgId
                                                          AND i.status = @Active
                                                        ");

                // The date range is applied only when both bounds are present. A single bound on
                // its own is ignored.
                if (fromDate.HasValue && toDate.HasValue)
                    sql.Append(" AND i.incident_date_time BETWEEN @FromDate AND @ToDate ");

                if (siteIds != null && siteIds.Any())
                    sql.Append(" AND i.site_id IN @SiteIds ");

                sql.Append(@"
                            GROUP BY i.site_id, il.location_name, i.category_id, c.category_name
                            ORDER BY il.location_name, c.category_name;
                           ");

                // BETWEEN compares full datetimes, so a ToDate at midnight stops at the start of
                // that day. Active is bound as the literal 1 here, not through RecordStatus.
                var request = new
                {
                    OrgId = orgId,
                    Active = 1,
                    FromDate = fromDate,
                    ToDate = toDate,
                    SiteIds = siteIds
                };

                isOpened = OpenConnection();

                return (await _conn.QueryAsync<IncidentsComparisonRowDTO>(sql.ToString(), request)).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Counts permits per site and raw ptw_status value, filtered by permit start date and an
        /// optional site list. No status names are joined in, so PtwStatusId is the stored value.
        /// filter may be null, and each clause below checks it.
        /// </summary>
        public async Task<List<PtwStatusCountRowDTO>> GetPermitToWorkByStatusesRowsAsync(
       int orgId,
       DashboardReportFilter filter)
        {
            bool isOpened = false;

            try
            {
                var sb = new StringBuilder();
                // The location must pass both l.status and l.is_active, so permits at a site that
                // is inactive in either sense are left out.
                sb.Append(@" SELECT
                                l.id AS SiteId,
                                l.location_name AS SiteName,
                                ptw.ptw_status AS PtwStatusId,
                                COUNT(ptw.id) AS Count
                            FROM permit_to_work ptw
                            INNER JOIN incident_locations l
                                    ON l.id = ptw.site_id
                                   AND l.status = @Active
                                   AND l.is_active = @Active 
                            WHERE ptw.organisation_id = @OrgId
                              AND ptw.status = @Active");

                // Optional filters
                if (filter != null && filter.FromDate.HasValue)
                    sb.Append(" AND ptw.ptw_start_date >= @FromDate");

                // ToDate is not bound directly. @ToDateInclusive is its date part plus 23:59:59,
                // so a ToDate of 10:30 on a given day still admits permits starting at any time up
                // to 23:59:59 on that day.
                if (filter != null && filter.ToDate.HasValue)
                    sb.Append(" AND ptw.ptw_start_date <= @ToDateInclusive");

                if (filter != null && filter.SiteIds != null && filter.SiteIds.Any())
                    sb.Append(" AND ptw.site_id IN @SiteIds");

                sb.Append(@"
            GROUP BY
                l.id, l.location_name, ptw.ptw_status
            ORDER BY
                l.location_name ASC, ptw.ptw_status ASC;");

                var request = new
                {
                    OrgId = orgId,
                    Active = RecordStatus.Active,
                    FromDate = filter?.FromDate,

                    // Make ToDate inclusive of the whole day
                    ToDateInclusive = filter?.ToDate.HasValue == true
                        ? (DateTime?)filter.ToDate.Value.Date.AddHours(23).AddMinutes(59).AddSeconds(59)
                        : null,

                    SiteIds = filter?.SiteIds
                };

                isOpened = OpenConnection();

                var rows = await _conn.QueryAsync<PtwStatusCountRowDTO>(sb.ToString(), request);
                return rows.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Counts permits in force on currentOrgDate: the permit's start day must be on or before
        /// it and its end day on or after it, both compared by calendar day. For example, a permit
        /// running from the 3rd to the 5th of a month is counted for a currentOrgDate on the 3rd,
        /// 4th or 5th. The caller supplies the date, and this method applies no time zone of its
        /// own.
        /// </summary>
        public async Task<List<PtwStatusCountRowDTO>> GetActivePermitToWorkByStatusesAndSitesRowsAsync(
      int orgId,
      List<int> siteIds,
      DateTime currentOrgDate)
        {
            bool isOpened = false;

            try
            {
                var sb = new StringBuilder();
                sb.Append(@" SELECT
                                l.id AS SiteId,
                                l.location_name AS SiteName,
                                ptw.ptw_status AS PtwStatusId,
                                COUNT(ptw.id) AS Count
                            FROM permit_to_work ptw
                            INNER JOIN incident_locations l
                                    ON l.id = ptw.site_id
                                   AND l.status = @Active
                                   AND l.is_active = @Active 
                            WHERE ptw.organisation_id = @OrgId
                              AND ptw.status = @Active
                              AND DATE(ptw.ptw_start_date) <= DATE(@CurrentOrgDate) 
                              AND DATE(ptw.ptw_end_date) >= DATE(@CurrentOrgDate)");


                // Null and empty lists both count permits at every active site of the
                // organisation.
                if (siteIds != null && siteIds.Any())
                    sb.Append(" AND ptw.site_id IN @SiteIds");

                sb.Append(@"
            GROUP BY
                l.id, l.location_name, ptw.ptw_status
            ORDER BY
                l.location_name ASC, ptw.ptw_status ASC;");

                var request = new
                {
                    OrgId = orgId,
                    Active = RecordStatus.Active,
                    CurrentOrgDate = currentOrgDate,
                    SiteIds = siteIds
                };

                isOpened = OpenConnection();

                var rows = await _conn.QueryAsync<PtwStatusCountRowDTO>(sb.ToString(), request);
                return rows.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Reads the organisation's ptw_preferences JSON text and returns the PtwStatusNames list
        /// it contains. There is no ORDER BY, so if several preference rows exist for the
        /// organisation, whichever row the database returns first is used.
        /// </summary>
        public async Task<List<PtwCustomStatus>> GetPtwStatusNames(int orgId)
        {
            var isOpened = false;

            try
            {
                var request = new
                {
                    OrgId = orgId
                };
                isOpened = OpenConnection();

                var data = await _conn.QueryFirstOrDefaultAsync<string>(@"
                            SELECT ptw_preferences 
                            FROM ptw_organisation_preference 
                            WHERE organisation_id = @OrgId", request);

                // A missing or blank preference row gives an empty list, not null. Any other text
                // must deserialize as PtwPreferences, or JsonConvert throws.
                return (String.IsNullOrWhiteSpace(data)) ? new List<PtwCustomStatus>() : JsonConvert.DeserializeObject<PtwPreferences>(data).PtwStatusNames;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Counts incidents per category, year and month number of incident_date_time, for active
        /// categories only. Unlike GetIncidentsByMonth, months are numbers, years are kept apart,
        /// and categories without incidents produce no row. FromDate and ToDate are always in the
        /// SQL. If either is null, DATE(NULL) is NULL, no comparison is true, and the result is
        /// empty.
        /// </summary>
        public async Task<List<IncidentCategoryMonthResult>> GetIncidentCountsByMonth(
            int orgId,
            DashboardReportFilter filter)
        {
            bool isOpened = false;

            try
            {
                var sql = new StringBuilder();
                sql.Append(@"
                            SELECT 
                            i.category_id AS IncidentCategoryId,
                            MONTH(i.incident_date_time) AS MonthNum,
                            YEAR(i.incident_date_time) AS YearNum,
                            COUNT(*) AS Count
                            FROM incident_management_incidents i
                            INNER JOIN incident_management_incident_categories ic 
                            ON ic.id = i.category_id
                            WHERE i.organisation_id = @OrgId
                            AND i.status = @Status
                            AND ic.status = @Status
                            AND DATE(i.incident_date_time) >= DATE(@FromDate)
                            AND DATE(i.incident_date_time) <= DATE(@ToDate)");

                // When no sites are given, all sites are counted. FromDate and ToDate are always
                // applied, compared by date only.
                if (filter.SiteIds?.Any() == true)
                    sql.Append(" AND i.site_id IN @SiteIds");

                sql.Append(@"
                            GROUP BY i.category_id, YEAR(i.incident_date_time), MONTH(i.incident_date_time)
                            ORDER BY YearNum, MonthNum");

                // filter must not be null, because all three of its values are read here and the
                // site check above reads SiteIds directly.
                var parameters = new
                {
                    OrgId = orgId,
                    FromDate = filter.FromDate,
                    ToDate = filter.ToDate,
                    SiteIds = filter.SiteIds,
                    Status = RecordStatus.Active
                };
                isOpened = OpenConnection();
                var results = await _conn.QueryAsync<IncidentCategoryMonthResult>(sql.ToString(), parameters);

                return results.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns every active incident management category of the organisation, with id and name,
        /// in no set order.
        /// </summary>
        public async Task<List<IncidentMangementCategoryDBO>> GetAllIncidentCategoriesAsync(int orgId)
        {
            bool isOpened = false;

            try{
                var request = new
                {
                    OrgId = orgId,
                    Status = RecordStatus.Active
                };
                isOpened = OpenConnection();
                // Fetch Incident Management categories
                var sql = @"SELECT id AS Id, category_name AS CategoryName
                                FROM incident_management_incident_categories
                                WHERE organisation_id = @OrgId AND status = @Status";

                var categories = (await _conn.QueryAsync<IncidentMangementCategoryDBO>(sql, request)).ToList();

                return categories;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Safety alert categories are read from organisation_divisions, the same table that the
        /// incident reports above group by. Columns are aliased to the TicketCategory properties of
        /// SafetyAlertCategoryDBO.
        /// </summary>
        public async Task<List<SafetyAlertCategoryDBO>> GetAllSafetyAlertCategoriesAsync(int orgId)
        {
            bool isOpened = false;

            try
            {
                var request = new
                {
                    OrgId = orgId,
                    Status = RecordStatus.Active
                };
                isOpened = OpenConnection();
                // Fetch Safety Alert categories
                var sql = @"SELECT id AS TicketCategoryId, 
                                division_name AS TicketCategoryName
                                FROM organisation_divisions
                                WHERE organisation_id = @OrgId AND status = @Status";

                var categories = (await _conn.QueryAsync<SafetyAlertCategoryDBO>(sql, request)).ToList();

                return categories;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Works like GetIncidentCountsByMonth but over the incidents table: division_id is the
        /// category, incident_created_on the date, and location_id the site. As there, both date
        /// bounds are always in the SQL, so a null bound gives an empty result.
        /// </summary>
        public async Task<List<SafetyAlertCategoryMonthResult>> GetSafetyAlertCountsByMonth(int orgId, DashboardReportFilter filter)
        {
            bool isOpened = false;

            try
            {
                var sql = new StringBuilder();

                sql.Append(@"
                SELECT 
                i.division_id AS SafetyAlertCategoryId,
                MONTH(i.incident_created_on) AS MonthNum,
                YEAR(i.incident_created_on) AS YearNum,
                COUNT(*) AS Count
                FROM incidents i
                INNER JOIN organisation_divisions od
                ON od.id = i.division_id
                WHERE i.organisation_id = @OrgId
                AND i.status = @Status
                AND od.status = @Status    
                AND DATE(i.incident_created_on) >= DATE(@FromDate)
                AND DATE(i.incident_created_on) <= DATE(@ToDate)");

                // When no sites are given, all locations are counted. Results are grouped per
                // calendar month, so the same month in different years stays separate.
                if (filter.SiteIds?.Any() == true)
                    sql.Append(" AND i.location_id IN @SiteIds");

                sql.Append(@"
                GROUP BY i.division_id, YEAR(i.incident_created_on), MONTH(i.incident_created_on)
                ORDER BY YearNum, MonthNum");

                var parameters = new
                {
                    OrgId = orgId,
                    FromDate = filter.FromDate,
                    ToDate = filter.ToDate,
                    SiteIds = filter.SiteIds,
                    Status = RecordStatus.Active
                };
                isOpened = OpenConnection();
                var results = await _conn.QueryAsync<SafetyAlertCategoryMonthResult>(sql.ToString(), parameters);

                return results.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns true when any active dashboard in the organisation already uses the name. For a
        /// null name, LOWER(TRIM(NULL)) is NULL and matches nothing, so the result is false.
        /// </summary>
        public bool DashboardNameExists(int orgId, string name)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // Names are compared after trimming and lowercasing, so " Safety " and "safety"
                // count as the same name. Only active dashboards are compared, so a deleted
                // dashboard's name can be reused.
                var count = _conn.ExecuteScalar<int>(@"SELECT COUNT(1) 
                                    FROM dashboards 
                                    WHERE organisation_id = @OrgId 
                                    AND LOWER(TRIM(name)) = LOWER(TRIM(@Name)) 
                                    AND status = @Status;", new
                                                                {
                                                                    OrgId = orgId,
                                                                    Name = name,
                                                                    Status = RecordStatus.Active
                                                                });

                // The count can exceed 1 if clashing names already exist. Only whether it is above
                // zero matters.
                return count > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns true only when an active dashboard other than excludeDashboardId has the name
        /// under the same trim-and-lowercase comparison. A null name again yields false.
        /// </summary>
        public bool DashboardNameExistsExcludingId(int orgId, string name, int excludeDashboardId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // Same rule as DashboardNameExists, but the dashboard being renamed is left out so
                // that keeping its own name is not a clash.
                var count = _conn.ExecuteScalar<int>(@"SELECT COUNT(1) 
                                    FROM dashboards 
                                    WHERE organisation_id = @OrgId 
                                    AND LOWER(TRIM(name)) = LOWER(TRIM(@Name)) 
                                    AND id != @ExcludeDashboardId 
                                    AND status = @Status;", new
                                                                {
                                                                    OrgId = orgId,
                                                                    Name = name,
                                                                    ExcludeDashboardId = excludeDashboardId,
                                                                    Status = RecordStatus.Active
                                                                });

                return count > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Inserts a dashboard and returns its new id. It does not check for a duplicate name;
        /// DashboardNameExists does that as a separate call.
        /// </summary>
        public int CreateDashboard(DashboardDbo dashboard)
        {
            var isOpened = false;
            try
            {
                // Timestamps and status are written onto the passed object, so the caller sees the
                // values that were stored. The status is always set to active.
                dashboard.CreatedOn = DateTime.UtcNow;
                // ModifiedOn copies CreatedOn, so a new dashboard has identical created and
                // modified times.
                dashboard.ModifiedOn = dashboard.CreatedOn;
                dashboard.Status = 1;

                isOpened = OpenConnection();

                // Dapper fills @OrganisationId, @Name, @CreatedBy and the other parameters from
                // the DashboardDbo properties of the same names. Both statements go to the server
                // in one command.
                var sql = @"INSERT INTO dashboards (
                                        organisation_id, 
                                        name, 
                                        created_by, 
                                        created_on, 
                                        modified_by, 
                                        modified_on, 
                                        status)
                                   VALUES (
                                      @OrganisationId, 
                                      @Name, 
                                      @CreatedBy, 
                                      @CreatedOn, 
                                      @ModifiedBy, 
                                      @ModifiedOn, 
                                      @Status);
                                 SELECT LAST_INSERT_ID();";

                // LAST_INSERT_ID is read in the same batch on the same connection, so it returns
                // this insert's id.
                var id = _conn.ExecuteScalar<int>(sql, dashboard);

                return id;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// The organisation id is part of the lookup, so an id that belongs to another organisation
        /// also reads as null.
        /// </summary>
        public DashboardDbo GetDashboardById(int orgId, int dashboardId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // Only active dashboards are returned, so a soft-deleted id reads as null.
                var result = _conn.Query<DashboardDbo>(@"SELECT id AS Id, organisation_id AS OrganisationId, 
                                       name AS Name, created_by AS CreatedBy, created_on AS 
                                       CreatedOn, modified_by AS ModifiedBy, modified_on AS 
                                       ModifiedOn, status AS Status
                                    FROM dashboards
                                    WHERE id = @DashboardId AND organisation_id = @OrgId 
                                    AND status = @Status LIMIT 1;",
                                                        new
                                                        {
                                                            DashboardId = dashboardId,
                                                            OrgId = orgId,
                                                            Status = RecordStatus.Active
                                                        });

                return result.FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the single active checks row, or null when the dashboard has none.
        /// </summary>
        public DashboardChecksDbo GetActiveDashboardChecks(int dashboardId, int orgId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // Same query as GetDashboardChecks, but the arguments are in the opposite order:
                // dashboardId first here, orgId first there. Check the order at each call site.
                var result = _conn.Query<DashboardChecksDbo>(@"SELECT id AS Id, dashboard_id AS DashboardId, 
                                     organisation_id AS OrganisationId, 
                                     checks AS Checks, created_by AS CreatedBy, 
                                     created_on AS CreatedOn, modified_by AS ModifiedBy, 
                                     modified_on AS ModifiedOn, status AS Status
                                    FROM dashboard_checks
                                    WHERE dashboard_id = @DashboardId AND organisation_id = @OrgId 
                                    AND status = @Status LIMIT 1;",
                                                        new
                                                        {
                                                            DashboardId = dashboardId,
                                                            OrgId = orgId,
                                                            Status = RecordStatus.Active
                                                        });

                return result.FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Keeps one active checks row per dashboard and organisation. It looks for an existing
        /// active row, updates it if found, and inserts a new row otherwise. The existence check
        /// and the write are separate statements on the same open connection.
        /// </summary>
        public int InsertOrUpdateDashboardChecks(DashboardChecksDbo checks)
        {
            var isOpened = false;
            try
            {
                // ModifiedOn is always refreshed. CreatedOn is filled only when the caller did not
                // supply one, and the update path never writes it anyway.
                checks.ModifiedOn = DateTime.UtcNow;
                // Because CreatedOn is tested for null, a value the caller set is kept as is.
                if (checks.CreatedOn == null)
                {
                    checks.CreatedOn = checks.ModifiedOn;
                }

                // Opened after the timestamps are set and before the lookup, because both the
                // lookup and the write run on _conn.
                isOpened = OpenConnection();

                // Check if record exists
                var exists = FindExistingDashboardCheckId(checks);

                // Both helpers below run on the connection opened above, so they must be called
                // only between OpenConnection and CloseConnection.
                return exists.HasValue
                    ? UpdateDashboardChecks(checks, exists.Value)
                    : InsertDashboardChecks(checks);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Finds the active checks row for this dashboard and organisation. It returns null when
        /// none exists, because Query&lt;int?&gt; with FirstOrDefault yields null on an empty
        /// result.
        /// </summary>
        private int? FindExistingDashboardCheckId(DashboardChecksDbo checks)
        {
            const string checkSql = @"SELECT id FROM dashboard_checks 
                                   WHERE dashboard_id = @DashboardId 
                                   AND organisation_id = @OrganisationId 
                                   AND status = @Status LIMIT 1;";

            // DashboardId and OrganisationId come from the passed object and must already be set.
            // Only an active row is found, so after a soft delete a fresh row is inserted rather
            // than the old one revived.
            return _conn.Query<int?>(checkSql, new
            {
                checks.DashboardId,
                checks.OrganisationId,
                Status = RecordStatus.Active
            }).FirstOrDefault();
        }

        /// <summary>
        /// Only checks and the modified fields are changed. The owner, the creation fields and the
        /// status are left as stored.
        /// </summary>
        private int UpdateDashboardChecks(DashboardChecksDbo checks, int existingId)
        {
            // The row is addressed by id alone, because the dashboard and organisation were
            // already matched when the id was found.
            const string updateSql = @"UPDATE dashboard_checks SET checks = @Checks, 
                                    modified_by = @ModifiedBy, 
                                    modified_on = @ModifiedOn WHERE id = @Id;";

            return _conn.Execute(updateSql, new
            {
                checks.Checks,
                checks.ModifiedBy,
                checks.ModifiedOn,
                Id = existingId
            });
        }

        /// <summary>
        /// The inserted row is always active, whatever Status the passed object holds. The new id
        /// comes from LAST_INSERT_ID in the same batch.
        /// </summary>
        private int InsertDashboardChecks(DashboardChecksDbo checks)
        {
            // CreatedBy and CreatedOn come from the passed object. On this path CreatedOn holds
            // either the caller's value or the ModifiedOn stamp set in
            // InsertOrUpdateDashboardChecks.
            const string insertSql = @"INSERT INTO dashboard_checks (
                                     dashboard_id, 
                                     organisation_id, 
                                     checks, 
                                     created_by, 
                                     created_on, 
                                     modified_by, 
                                     modified_on, 
                                     status)
                                  VALUES (@DashboardId, 
                                          @OrganisationId, 
                                          @Checks, 
                                          @CreatedBy, 
                                          @CreatedOn, 
                                          @ModifiedBy, 
                                          @ModifiedOn, 
                                          @Status);
                                  SELECT LAST_INSERT_ID();";

            // Returns the new id. The update path instead returns the affected row count, so
            // callers cannot tell the two outcomes apart by the value alone.
            return _conn.ExecuteScalar<int>(insertSql, new
            {
                checks.DashboardId,
                checks.OrganisationId,
                checks.Checks,
                checks.CreatedBy,
                checks.CreatedOn,
                checks.ModifiedBy,
                checks.ModifiedOn,
                Status = RecordStatus.Active
            });
        }

        /// <summary>
        /// Renames a dashboard and stamps ModifiedOn with the current UTC time. It does not check
        /// for a name clash; DashboardNameExistsExcludingId does that as a separate call.
        /// </summary>
        public int UpdateDashboardName(int orgId, int dashboardId, string name, int modifiedBy)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // The status is not checked, so this also renames a soft-deleted dashboard. The
                // return value is the affected row count; 0 means no dashboard with that id exists
                // in this organisation.
                var updateSql = @"UPDATE dashboards SET name = @Name, 
                                              modified_by = @ModifiedBy, 
                                              modified_on = @ModifiedOn 
                                       WHERE id = @DashboardId 
                                          AND organisation_id = @OrgId;";

                return _conn.Execute(updateSql, new
                {
                    Name = name,
                    ModifiedBy = modifiedBy,
                    ModifiedOn = DateTime.UtcNow,
                    DashboardId = dashboardId,
                    OrgId = orgId
                });
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Lists the organisation's active dashboards and leaves out soft-deleted ones.
        /// </summary>
        public List<DashboardDbo> GetDashboardsByOrgId(int orgId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // The newest dashboards come first.
                var result = _conn.Query<DashboardDbo>(@"SELECT id AS Id, organisation_id AS OrganisationId, 
                                       name AS Name, created_by AS CreatedBy, created_on AS 
                                       CreatedOn, modified_by AS ModifiedBy, modified_on AS 
                                       ModifiedOn, status AS Status
                                    FROM dashboards
                                    WHERE organisation_id = @OrgId AND status = @Status
                                    ORDER BY created_on DESC;",
                                                        new
                                                        {
                                                            OrgId = orgId,
                                                            Status = RecordStatus.Active
                                                        });

                return result.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the active checks row for the dashboard, or null. The arguments are in orgId,
        /// dashboardId order.
        /// </summary>
        public DashboardChecksDbo GetDashboardChecks(int orgId, int dashboardId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();

                var result = _conn.Query<DashboardChecksDbo>(@"SELECT id AS Id, dashboard_id AS DashboardId, 
                                     organisation_id AS OrganisationId, 
                                     checks AS Checks, created_by AS CreatedBy, 
                                     created_on AS CreatedOn, modified_by AS ModifiedBy, 
                                     modified_on AS ModifiedOn, status AS Status
                                    FROM dashboard_checks
                                    WHERE dashboard_id = @DashboardId AND organisation_id = @OrgId 
                                    AND status = @Status LIMIT 1;",
                                                        new
                                                        {
                                                            DashboardId = dashboardId,
                                                            OrgId = orgId,
                                                            Status = RecordStatus.Active
                                                        });

                return result.FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// A soft delete sets status 0 on the dashboard and on every checks row for it. Nothing is
        /// removed.
        /// </summary>
        public int SoftDeleteDashboard(int orgId, int dashboardId, int modifiedBy)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();

                var updateDashboardSql = @"UPDATE dashboards SET status = @Status, 
                                          modified_by = @ModifiedBy, 
                                          modified_on = @ModifiedOn 
                                       WHERE id = @DashboardId 
                                          AND organisation_id = @OrgId;";

                // Only the modified fields and status change. Name and created fields stay, so a
                // deleted dashboard keeps its name in storage.
                var result = _conn.Execute(updateDashboardSql, new
                {
                    Status = (int)RecordStatus.Inactive,
                    ModifiedBy = modifiedBy,
                    ModifiedOn = DateTime.UtcNow,
                    DashboardId = dashboardId,
                    OrgId = orgId
                });

                // This update has no status condition, so checks rows that were already inactive
                // get their modified fields stamped again. DateTime.UtcNow is read separately for
                // each statement, so the two modified_on values can differ slightly.
                var updateChecksSql = @"UPDATE dashboard_checks SET status = @Status, 
                                              modified_by = @ModifiedBy, 
                                              modified_on = @ModifiedOn 
                                           WHERE dashboard_id = @DashboardId 
                                              AND organisation_id = @OrgId;";

                // The checks rows are updated even when the dashboard update matched nothing.
                // Their count is not returned.
                _conn.Execute(updateChecksSql, new
                {
                    Status = (int)RecordStatus.Inactive,
                    ModifiedBy = modifiedBy,
                    ModifiedOn = DateTime.UtcNow,
                    DashboardId = dashboardId,
                    OrgId = orgId
                });

                // This is the number of dashboard rows updated. 0 means the id was not found in
                // this organisation.
                return result;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns yearly counts per module, category and site for the chosen lagging-indicator
        /// modules, read from whichever tables LaggingIndicatorModuleRegistry names. The method
        /// checks the site and module lists, defaults missing dates, builds one UNION ALL query
        /// with BuildFinalQuery, and runs it with one parameter set shared by every branch.
        /// </summary>
        public async Task<List<LaggingIndicatorRawDataDto>> GetLaggingIndicatorTrendsAsync(
     int orgId,
     List<int> siteIds,
     List<int> moduleIds,
     DateTime? fromDate,
     DateTime? toDate)
        {
            bool isOpened = false;

            try
            {
                // No sites means no rows. Returning here also avoids sending an empty IN list to
                // MySQL.
                if (siteIds == null || !siteIds.Any())
                    return new List<LaggingIndicatorRawDataDto>();

                // 1️⃣ Get only requested module configs
                var moduleConfigs = LaggingIndicatorModuleRegistry
                    .GetModulesByIds(moduleIds)
                    .ToList();

                // Module ids that the registry does not know are dropped. If none remain there is
                // nothing to UNION, so an empty list is returned.
                if (!moduleConfigs.Any())
                    return new List<LaggingIndicatorRawDataDto>();

                // 2️⃣ Date fallback → default = UTC today (date only)
                var todayUtc = DateTime.UtcNow.Date;
                // A missing bound becomes UTC today. With both missing, the range is today only.
                // With only toDate given, fromDate becomes today, and a toDate earlier than today
                // then matches nothing.
                var fromDateValue = fromDate ?? todayUtc;
                var toDateValue = toDate ?? todayUtc;

                // 3️⃣ Build dynamic query
                var sql = BuildFinalQuery(moduleConfigs);

                // Every branch of the UNION reads these same five names, so a config cannot add
                // its own parameters.
                var parameters = new
                {
                    OrgId = orgId,
                    SiteIds = siteIds,
                    Status = RecordStatus.Active,
                    FromDate = fromDateValue,
                    ToDate = toDateValue
                };

                isOpened = OpenConnection();

                var result = await _conn.QueryAsync<LaggingIndicatorRawDataDto>(sql, parameters)
                                        .ConfigureAwait(false);

                return result.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Builds one SELECT per module config and joins them with UNION ALL. Each branch returns
        /// ModuleId, CategoryId, SiteId, Year and Count, grouped by year, so Count is the total for
        /// the part of each year inside the date range. A range that crosses a year boundary yields
        /// one row per year.
        /// </summary>
        private static string BuildFinalQuery(List<ModuleQueryConfig> moduleConfigs)
        {
            var unionQueries = new List<string>();

            foreach (var config in moduleConfigs)
            {
                // The alias is built from the module id so each UNION branch has its own alias.
                // Two configs sharing a ModuleId would still be separate SELECTs, because aliases
                // are scoped per branch.
                var tableAlias = $"t{config.ModuleId}";

                // Build dynamic parts based on whether category join is needed
                string categorySelect;
                // Stays empty unless a category join is needed. It is placed directly after the
                // table alias in the FROM clause.
                string joinClause = "";
                string groupByClause;
                string countExpression;

                // With a category join, the category comes from the joined table and one record
                // can fall under several categories. Without it, the category is a column of the
                // module table itself.
                if (config.RequiresCategoryJoin)
                {
                    // With ModuleId 4, the joined table is aliased j4 next to t4. The join also
                    // requires the joined row's status to equal @Status, so only active category
                    // links count.
                    var joinAlias = $"j{config.ModuleId}";
                    categorySelect = $"{joinAlias}.{config.CategoryJoinCategoryColumn}";

                    // Add JOIN for category table
                    joinClause = $@"
                    INNER JOIN {config.CategoryJoinTable} {joinAlias} 
                        ON {joinAlias}.{config.CategoryJoinForeignKey} = {tableAlias}.id
                        AND {joinAlias}.status = @Status";

                    // GROUP BY category from joined table
                    groupByClause = $"{joinAlias}.{config.CategoryJoinCategoryColumn}, {tableAlias}.{config.SiteColumn}, YEAR({tableAlias}.{config.DateColumn})";

                    // Count distinct incidents when joining with category table
                    countExpression = "COUNT(DISTINCT " + tableAlias + ".id)";
                }
                else
                {
                    // Direct category column from main table
                    categorySelect = string.IsNullOrEmpty(config.CategoryColumn) ? "0" : $"{tableAlias}.{config.CategoryColumn}";
                    // Without a category column, CategoryId is the constant 0 and grouping is by
                    // site and year only, so each site gets one row per year.
                    groupByClause = string.IsNullOrEmpty(config.CategoryColumn)
                        ? $"{tableAlias}.{config.SiteColumn}, YEAR({tableAlias}.{config.DateColumn})"
                        : $"{tableAlias}.{config.CategoryColumn}, {tableAlias}.{config.SiteColumn}, YEAR({tableAlias}.{config.DateColumn})";

                    // Count all rows in module table
                    countExpression = "COUNT(*)";
                }

                // Table and column names come from ModuleQueryConfig values and are spliced into
                // the SQL text. Only OrgId, Status, SiteIds and the dates are bound as parameters.
                var sql = $@"
                SELECT 
                    {config.ModuleId} AS ModuleId,
                    {categorySelect} AS CategoryId,
                    {tableAlias}.{config.SiteColumn} AS SiteId,
                    YEAR({tableAlias}.{config.DateColumn}) AS Year,
                    {countExpression} AS Count
                FROM {config.TableName} {tableAlias}{joinClause}
                WHERE {tableAlias}.{config.OrgColumn} = @OrgId
                    AND {tableAlias}.{config.StatusColumn} = @Status
                    AND {tableAlias}.{config.SiteColumn} IN @SiteIds
                    AND DATE({tableAlias}.{config.DateColumn}) 
                        BETWEEN DATE(@FromDate) AND DATE(@ToDate)
                GROUP BY {groupByClause}";

                // Branches are added in the order the registry returned the configs. The final
                // ORDER BY makes that order irrelevant to the caller.
                unionQueries.Add(sql);
            }

            // The ORDER BY binds to the whole UNION ALL result, not the last branch. It works only
            // because every branch uses the same column aliases in the same order.
            return string.Join(" UNION ALL ", unionQueries)
                   + " ORDER BY ModuleId, CategoryId, SiteId, Year";
        }

        /// <summary>
        /// Returns, per module, category, site and department, the count for the selected month
        /// (Ftm) and for the year up to the end of that month (Ytd). Sites and modules are checked
        /// the same way as in GetLaggingIndicatorTrendsAsync. An unset selectedMonth falls back to
        /// the current UTC month.
        /// </summary>
        public async Task<List<TableWidgetRawDataDto>> GetTableWidgetDataAsync(
            int orgId,
            List<int> siteIds,
            List<int> moduleIds,
            DateTime selectedMonth)
        {
            bool isOpened = false;

            try
            {
                // No sites means no rows, and no query is sent.
                if (siteIds == null || !siteIds.Any())
                    return new List<TableWidgetRawDataDto>();

                var moduleConfigs = LaggingIndicatorModuleRegistry.GetModulesByIds(moduleIds).ToList();

                // Module ids the registry does not know are dropped. If none remain, the result is
                // empty.
                if (!moduleConfigs.Any())
                    return new List<TableWidgetRawDataDto>();

                // Default to current month if not provided
                if (selectedMonth == default(DateTime) || selectedMonth == DateTime.MinValue)
                    selectedMonth = DateTime.UtcNow;

                // Calculate date ranges
                var yearStart = new DateTime(selectedMonth.Year, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                // Only the year and month of selectedMonth are used; its day and time are dropped.
                // A value in mid-February gives yearStart of 1 January and monthStart of 1
                // February of the same year.
                var monthStart = new DateTime(selectedMonth.Year, selectedMonth.Month, 1, 0, 0, 0, DateTimeKind.Utc);
                // This is the last calendar day of the selected month. For a 30-day month,
                // monthStart is day 1, AddMonths(1) gives day 1 of the next month, and AddDays(-1)
                // gives day 30. The SQL compares with DATE(), so the whole of that last day is
                // included.
                var monthEnd = monthStart.AddMonths(1).AddDays(-1); // Last day of selected month

                var sql = BuildTableWidgetQuery(moduleConfigs);

                // YearStart, MonthStart and MonthEnd are the only date parameters the widget query
                // reads.
                var parameters = new
                {
                    OrgId = orgId,
                    SiteIds = siteIds,
                    Status = RecordStatus.Active,
                    YearStart = yearStart,
                    MonthStart = monthStart,
                    MonthEnd = monthEnd
                };

                isOpened = OpenConnection();

                var result = await _conn.QueryAsync<TableWidgetRawDataDto>(sql, parameters)
                                        .ConfigureAwait(false);

                return result.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Joins the per-module SELECTs with UNION ALL and sorts the combined rows by module,
        /// category and site.
        /// </summary>
        private static string BuildTableWidgetQuery(List<ModuleQueryConfig> moduleConfigs)
        {
            var unionQueries = new List<string>();

            foreach (var config in moduleConfigs)
            {
                var sql = BuildSingleTableWidgetQuery(config);
                unionQueries.Add(sql);
            }

            // Each branch must keep the ModuleId, CategoryId, SiteId, DepartmentId, Ftm, Ytd
            // column order, or UNION ALL will pair values with the wrong columns.
            return string.Join(" UNION ALL ", unionQueries) + " ORDER BY ModuleId, CategoryId, SiteId";
        }

        /// <summary>
        /// Builds one branch. Its WHERE keeps rows from 1 January through monthEnd, and the two
        /// CASE expressions split that span into the selected month (Ftm) and the whole span (Ytd),
        /// so Ytd is always at least Ftm.
        /// </summary>
        private static string BuildSingleTableWidgetQuery(ModuleQueryConfig config)
        {
            var tableAlias = $"t{config.ModuleId}";
            // The department expression is chosen once and used only in the SELECT. The GROUP BY
            // gets the matching column from the query-parts builders.
            var departmentSelect = GetDepartmentSelect(config, tableAlias);
            var queryParts = config.RequiresCategoryJoin 
                ? BuildCategoryJoinQueryParts(config, tableAlias)
                : BuildStandardQueryParts(config, tableAlias);

            // A category join can repeat a module row once per matching category row, so joined
            // modules count DISTINCT ids. Unjoined modules have one row per record, so a
            // conditional SUM gives the same number more cheaply.
            var countExpressionFtm = config.RequiresCategoryJoin
                ? $@"COUNT(DISTINCT CASE 
                        WHEN DATE({tableAlias}.{config.DateColumn}) BETWEEN DATE(@MonthStart) 
                        AND DATE(@MonthEnd) 
                        THEN {tableAlias}.id 
                        ELSE NULL 
                    END)"
                : $@"SUM(CASE 
                        WHEN DATE({tableAlias}.{config.DateColumn}) BETWEEN DATE(@MonthStart) 
                        AND DATE(@MonthEnd) 
                        THEN 1 
                        ELSE 0 
                    END)";

            // Year-to-date runs from 1 January to the end of the selected month, not to today. A
            // record dated after monthEnd is never counted, even in the current year.
            var countExpressionYtd = config.RequiresCategoryJoin
             ? $@"COUNT(DISTINCT CASE 
                        WHEN DATE({tableAlias}.{config.DateColumn}) BETWEEN DATE(@YearStart) 
                        AND DATE(@MonthEnd) 
                        THEN {tableAlias}.id 
                        ELSE NULL 
                    END)"
                : $@"SUM(CASE 
                        WHEN DATE({tableAlias}.{config.DateColumn}) BETWEEN DATE(@YearStart) 
                        AND DATE(@MonthEnd) 
                        THEN 1 
                        ELSE 0 
                    END)";

            // The WHERE already limits rows to the year-to-date span, so the Ytd CASE matches
            // every row that reaches it. Ytd therefore equals the group's row count, or its
            // distinct id count when a category join is used.
            return $@"
                SELECT 
                    {config.ModuleId} AS ModuleId,
                    {queryParts.CategorySelect} AS CategoryId,
                    {tableAlias}.{config.SiteColumn} AS SiteId,
                    {departmentSelect} AS DepartmentId,
                    {countExpressionFtm} AS Ftm,
                    {countExpressionYtd} AS Ytd
                FROM {config.TableName} {tableAlias}{queryParts.JoinClause}
                WHERE {tableAlias}.{config.OrgColumn} = @OrgId
                    AND {tableAlias}.{config.StatusColumn} = @Status
                    AND {tableAlias}.{config.SiteColumn} IN @SiteIds
                    AND DATE({tableAlias}.{config.DateColumn}) BETWEEN DATE(@YearStart) 
                    AND DATE(@MonthEnd)
                GROUP BY {queryParts.GroupByClause}";
        }

        /// <summary>
        /// BuildGroupByClause makes the same choice from DepartmentColumn, so DepartmentId appears
        /// in the GROUP BY exactly when it is a real column in the SELECT.
        /// </summary>
        private static string GetDepartmentSelect(ModuleQueryConfig config, string tableAlias)
        {
            // When a module has no department column, DepartmentId is returned as SQL NULL and is
            // left out of the GROUP BY.
            return !string.IsNullOrEmpty(config.DepartmentColumn) 
                ? $"{tableAlias}.{config.DepartmentColumn}"
                : "NULL";
        }

        /// <summary>
        /// Join variant: the category comes from the joined table's CategoryJoinCategoryColumn,
        /// linked through CategoryJoinForeignKey to the module row's id. The INNER JOIN drops
        /// module rows that have no active category link.
        /// </summary>
        private static TableWidgetQueryParts BuildCategoryJoinQueryParts(ModuleQueryConfig config, string tableAlias)
        {
            var joinAlias = $"j{config.ModuleId}";
            var categorySelect = $"{joinAlias}.{config.CategoryJoinCategoryColumn}";

            var joinClause = $@"
                    INNER JOIN {config.CategoryJoinTable} {joinAlias} 
                        ON {joinAlias}.{config.CategoryJoinForeignKey} = {tableAlias}.id
                        AND {joinAlias}.status = @Status";

            var groupByClause = BuildGroupByClause(
                $"{joinAlias}.{config.CategoryJoinCategoryColumn}",
                $"{tableAlias}.{config.SiteColumn}",
                config.DepartmentColumn,
                tableAlias);

            return new TableWidgetQueryParts
            {
                CategorySelect = categorySelect,
                JoinClause = joinClause,
                GroupByClause = groupByClause
            };
        }

        /// <summary>
        /// Variant without a join: JoinClause is empty, and the category column, when there is one,
        /// comes from the module table itself.
        /// </summary>
        private static TableWidgetQueryParts BuildStandardQueryParts(ModuleQueryConfig config, string tableAlias)
        {
            // "0" keeps the CategoryId column present in every UNION branch, even for modules
            // without categories.
            var categorySelect = string.IsNullOrEmpty(config.CategoryColumn) ? "0" : $"{tableAlias}.{config.CategoryColumn}";
            // An empty category part makes BuildGroupByClause start the list at the site column.
            var groupByClause = BuildGroupByClause(
                string.IsNullOrEmpty(config.CategoryColumn) ? "" : $"{tableAlias}.{config.CategoryColumn}",
                $"{tableAlias}.{config.SiteColumn}",
                config.DepartmentColumn,
                tableAlias);

            return new TableWidgetQueryParts
            {
                CategorySelect = categorySelect,
                JoinClause = "",
                GroupByClause = groupByClause
            };
        }

        /// <summary>
        /// departmentColumn is a bare column name and gets tableAlias put in front of it here,
        /// while categoryPart and sitePart arrive already qualified.
        /// </summary>
        private static string BuildGroupByClause(string categoryPart, string sitePart, string departmentColumn, string tableAlias)
        {
            // For example, category "j3.cat", site "t3.site_id" and department "dept" give
            // "j3.cat, t3.site_id, t3.dept". An empty category part leaves only the site and
            // department.
            var groupBy = string.IsNullOrEmpty(categoryPart) ? sitePart : $"{categoryPart}, {sitePart}";
            if (!string.IsNullOrEmpty(departmentColumn))
            {
                groupBy += $", {tableAlias}.{departmentColumn}";
            }
            return groupBy;
        }

        // Helper class for query parts
        private sealed class TableWidgetQueryParts
        {
            /// <summary>
            /// Either a qualified category column or the constant 0.
            /// </summary>
            public string CategorySelect { get; set; }
            /// <summary>
            /// Either empty or an INNER JOIN clause that begins with a newline, placed right after
            /// the table alias.
            /// </summary>
            public string JoinClause { get; set; }
            /// <summary>
            /// A comma-separated list of grouping columns, without the GROUP BY keyword.
            /// </summary>
            public string GroupByClause { get; set; }
        }

        /// <summary>
        /// Maps active inspection type ids to names for the organisation. Ids that are inactive,
        /// missing or from another organisation are simply absent from the dictionary, so callers
        /// should use TryGetValue.
        /// </summary>
        public async Task<Dictionary<int, string>> GetInspectionTypeNamesByIdsAsync(
        int orgId,
        List<int> inspectionTypeIds)
        {
            bool isOpened = false;

            try
            {
                var sql = new StringBuilder();
                sql.Append(@"SELECT id AS Id, inspection_type AS Name 
                              FROM inspection_types 
                              WHERE organisation_id = @OrgId 
                              AND status = @Status");

                // With no ids, every active name in the organisation is returned.
                if (inspectionTypeIds != null && inspectionTypeIds.Count > 0)
                {
                    sql.Append(" AND id IN @InspectionTypeIds");
                }

                var parameters = new
                {
                    OrgId = orgId,
                    InspectionTypeIds = inspectionTypeIds,
                    Status = RecordStatus.Active
                };

                isOpened = OpenConnection();

                // Rows come back as dynamic so the Id and Name aliases can be read without a DTO.
                // The casts convert each value at run time.
                var result = await _conn.QueryAsync<dynamic>(sql.ToString(), parameters).ConfigureAwait(false);
                
                // ToDictionary throws if the query returns the same Id twice.
                return result.ToDictionary(item => (int)item.Id, item => (string)item.Name);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Same lookup pattern as GetInspectionTypeNamesByIdsAsync, over health_type and
        /// health_type_name. A null or empty id list returns every active health type of the
        /// organisation.
        /// </summary>
        public async Task<Dictionary<int, string>> GetHealthTypeNamesByIdsAsync(
        int orgId,
        List<int> healthTypeIds)
        {
            bool isOpened = false;

            try
            {
                var sql = new StringBuilder();
                sql.Append(@"SELECT id AS Id, health_type_name AS Name 
                              FROM health_type 
                              WHERE organisation_id = @OrgId 
                              AND status = @Status");

                if (healthTypeIds != null && healthTypeIds.Count > 0)
                {
                    sql.Append(" AND id IN @HealthTypeIds");
                }

                var parameters = new
                {
                    OrgId = orgId,
                    HealthTypeIds = healthTypeIds,
                    Status = RecordStatus.Active
                };

                isOpened = OpenConnection();

                var result = await _conn.QueryAsync<dynamic>(sql.ToString(), parameters).ConfigureAwait(false);
                
                // Keys are ids and values are names. Two types with the same name are both kept,
                // because only the key must be unique.
                return result.ToDictionary(item => (int)item.Id, item => (string)item.Name);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Same lookup pattern over process_lists and process_name, limited to the organisation's
        /// active rows.
        /// </summary>
        public async Task<Dictionary<int, string>> GetProcessNamesByIdsAsync(
        int orgId,
        List<int> processIds)
        {
            bool isOpened = false;

            try
            {
                var sql = new StringBuilder();
                sql.Append(@"SELECT id AS Id, process_name AS Name 
                              FROM process_lists 
                              WHERE organisation_id = @OrgId 
                              AND status = @Status");

                if (processIds != null && processIds.Count > 0)
                {
                    sql.Append(" AND id IN @ProcessIds");
                }

                var parameters = new
                {
                    OrgId = orgId,
                    ProcessIds = processIds,
                    Status = RecordStatus.Active
                };

                isOpened = OpenConnection();

                var result = await _conn.QueryAsync<dynamic>(sql.ToString(), parameters).ConfigureAwait(false);
                
                return result.ToDictionary(item => (int)item.Id, item => (string)item.Name);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Same lookup pattern over incident_management_incident_categories. It reads the same
        /// table as GetAllIncidentCategoriesAsync, but returns a dictionary keyed by id and can be
        /// narrowed to given ids.
        /// </summary>
        public async Task<Dictionary<int, string>> GetIncidentManagementCategoriesByIdsAsync(
        int orgId,
        List<int> categoryIds)
        {
            bool isOpened = false;

            try
            {
                var sql = new StringBuilder();
                sql.Append(@"SELECT id AS Id, category_name AS Name 
                              FROM incident_management_incident_categories 
                              WHERE organisation_id = @OrgId 
                              AND status = @Status");

                if (categoryIds != null && categoryIds.Count > 0)
                {
                    sql.Append(" AND id IN @CategoryIds");
                }

                var parameters = new
                {
                    OrgId = orgId,
                    CategoryIds = categoryIds,
                    Status = RecordStatus.Active
                };

                isOpened = OpenConnection();

                var result = await _conn.QueryAsync<dynamic>(sql.ToString(), parameters).ConfigureAwait(false);
                
                return result.ToDictionary(item => (int)item.Id, item => (string)item.Name);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Same lookup pattern over task_categories, whose name column is simply name.
        /// </summary>
        public async Task<Dictionary<int, string>> GetActionTrackerCategoriesByIdsAsync(
        int orgId,
        List<int> categoryIds)
        {
            bool isOpened = false;

            try
            {
                var sql = new StringBuilder();
                sql.Append(@"SELECT id AS Id, name AS Name 
                              FROM task_categories 
                              WHERE organisation_id = @OrgId 
                              AND status = @Status");

                if (categoryIds != null && categoryIds.Count > 0)
                {
                    sql.Append(" AND id IN @CategoryIds");
                }

                var parameters = new
                {
                    OrgId = orgId,
                    CategoryIds = categoryIds,
                    Status = RecordStatus.Active
                };

                isOpened = OpenConnection();

                var result = await _conn.QueryAsync<dynamic>(sql.ToString(), parameters).ConfigureAwait(false);
                
                return result.ToDictionary(item => (int)item.Id, item => (string)item.Name);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Same lookup pattern over incident_management_investigation_category and its
        /// category_name column. An empty dictionary means no active category matched.
        /// </summary>
        public async Task<Dictionary<int, string>> GetInvestigationCategoriesByIdsAsync(
        int orgId,
        List<int> categoryIds)
        {
            bool isOpened = false;

            try
            {
                var sql = new StringBuilder();
                sql.Append(@"SELECT id AS Id, category_name AS Name 
                              FROM incident_management_investigation_category 
                              WHERE organisation_id = @OrgId 
                              AND status = @Status");

                if (categoryIds != null && categoryIds.Count > 0)
                {
                    sql.Append(" AND id IN @CategoryIds");
                }

                var parameters = new
                {
                    OrgId = orgId,
                    CategoryIds = categoryIds,
                    Status = RecordStatus.Active
                };

                isOpened = OpenConnection();

                var result = await _conn.QueryAsync<dynamic>(sql.ToString(), parameters).ConfigureAwait(false);
                
                return result.ToDictionary(item => (int)item.Id, item => (string)item.Name);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

    }
}

/*
 * Handles data for ticket workflow and dashboards on the shared _conn. It finds users to notify
 * from module preferences, records the user tied to a ticket's status, links tasks, assignees and
 * site history, runs small ticket lookups, and counts tickets and safety alerts for dashboards.
 * Most methods pass the isOpened flag from OpenConnection to CloseConnection in a finally. The
 * dashboard methods turn the filter into text of extra WHERE clauses, escaping each inserted
 * string, and pass it to a stored procedure. The multi-site variants then read per-site rows with
 * a second select on the same connection.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    public partial class IncidentsRepo : BaseRepo
    {
        /// <summary>
        /// Returns the ids of users who meet three conditions: they hold the role that an active
        /// preference of the organisation names for this module and status name, incident_sites
        /// links them to the site, and their membership of the organisation is active. The query is
        /// the same as GetInformToUsersFromModulePreferences; only the status parameter name
        /// differs.
        /// </summary>
        public List<int> GetValidationUsersFromPreferences(
    int orgId,
    int moduleId,
    int validationLevel,
    string ticketStatusName,
    int siteId)
        {
            bool isOpened = false;
            try
            {
                // user_mimeto_role must be in the preference's organisation, incident_sites must
                // tie the user to SiteId, and user_organisation must be active. Preferences with
                // no role to inform are skipped. uo.is_active is compared with the same active
                // value as the status columns.
                const string query = @"
                            SELECT uar.user_id
                            FROM module_assigned_to_preferences pref
                            JOIN user_mimeto_role uar 
                                ON uar.mimeto_role_id = pref.inform_to_mimeto_role_id 
                                AND uar.org_id = pref.organisation_id
                            JOIN mimeto_roles ar 
                                ON ar.id = uar.mimeto_role_id
                            JOIN incident_sites i 
                                ON i.user_id = uar.user_id
                            JOIN user_organisation uo 
                                ON uo.user_id = uar.user_id
                                AND uo.organisation_id = @OrgId
                            WHERE pref.organisation_id = @OrgId
                              AND pref.mimeto_module_id = @ModuleId
                              AND i.incident_location_id = @SiteId
                              AND pref.status_name = @TicketStatusName
                              AND pref.status = @Status
                              AND uo.status = @Status
                              AND uo.is_active = @Status
                              AND pref.inform_to_mimeto_role_id IS NOT NULL";

                isOpened = OpenConnection();
                var result = _conn.Query<int>(query, new
                {
                    OrgId = orgId,
                    ModuleId = moduleId,
                    TicketStatusName = ticketStatusName,
                    SiteId = siteId,
                    Status = (int)RecordStatus.Active
                });
                // A user can come back several times when more than one role or site row matches;
                // Distinct keeps the first occurrence of each id.
                return result.Distinct().ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Makes userId the only status user of the ticket, recorded against incidentStatusId.
        /// </summary>
        public async Task InsertIntoIncidentStatusUsersAsync(int incidentId, int userId, int incidentStatusId)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                // Delete existing rows
                const string deleteSql = "DELETE FROM incident_status_users WHERE incident_id = @incidentId;";
                // The delete runs first and removes every row of the ticket, whatever its status,
                // so after the insert the ticket has just this one row. The two statements run
                // without a transaction, so if the insert fails, the ticket is left with no row.
                await _conn.ExecuteAsync(deleteSql, new { incidentId });

                // Insert new row
                const string insertSql = @"INSERT INTO incident_status_users (incident_id, incident_status_id, user_id)
                                VALUES (@incidentId, @incidentStatusId, @userId);";

                await _conn.ExecuteAsync(insertSql, new { incidentId, userId, incidentStatusId });
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the user stored for the ticket and status, or 0 when there is none. It calls
        /// neither OpenConnection nor CloseConnection and runs on _conn as it stands. The enum is
        /// sent as its underlying integer and compared with incident_status_id.
        /// </summary>
        public int GetIncidentStatusUserByIncidentId(int incidentId, IncidentStatus incidentStatus)
        {
            string query = "SELECT user_id FROM incident_status_users WHERE incident_id = @incidentId and incident_status_id = @incidentStatus;";

            return _conn.QueryFirstOrDefault<int>(query, new { incidentId, incidentStatus });
        }

        public async Task<string> GetModuleCustomNameAsync(int orgId, int moduleId)
        {
            bool isOpened = false;

            try
            {
                // The highest id wins when several active customisations exist, and
                // QueryFirstOrDefaultAsync gives null when there is none.
                const string query = @"
            SELECT custom_name
            FROM modules_name_customisations
            WHERE organisation_id = @OrganisationId
              AND mimeto_module_id = @ModuleId
              AND status = @Status
            ORDER BY id DESC
            LIMIT 1";

                isOpened = OpenConnection();

                // RecordStatus.Active is passed as the enum; Dapper sends its underlying integer.
                var result = await _conn.QueryFirstOrDefaultAsync<string>(query, new
                {
                    OrganisationId = orgId,
                    ModuleId = moduleId,
                    Status = RecordStatus.Active
                });

                return result;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }


        /// <summary>
        /// Inserts one task_assignees row per item; null or empty input returns before the
        /// connection is opened.
        /// </summary>
        public void BulkInsertTaskAssignees(List<TaskAssigneeDBO> assignees, MySqlTransaction transaction)
        {
            if (assignees == null || !assignees.Any())
            {
                return;
            }

            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                const string query = @"
        INSERT INTO task_assignees 
        (organisation_id, task_id, user_id, created_by, created_on, modified_by, modified_on, status)
        VALUES 
        (@OrganisationId, @TaskId, @UserId, @CreatedBy, @CreatedOn, @ModifiedBy, @ModifiedOn, @Status);";

                // Given a list, Dapper runs the insert once per item and binds each item's
                // properties by name, all under the caller's transaction; committing or rolling
                // back stays with the caller. The transaction must belong to _conn.
                _conn.Execute(query, assignees, transaction);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the ids of the ticket's active tasks from entity_tasks, for every module, in the
        /// order the database returns them.
        /// </summary>
        public List<int> GetTaskIdsByIncidentId(int incidentId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                const string query = @"SELECT task_id FROM entity_tasks 
                           WHERE entity_id = @IncidentId AND status = @Status;";

                var taskIds = _conn.Query<int>(query, new
                {
                    IncidentId = incidentId,
                    Status = 1 // RecordStatus.Active
                });

                return taskIds.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Marks the active assignees of the given tasks inactive instead of deleting them; null or
        /// empty input returns before any query.
        /// </summary>
        public void SoftDeleteTaskAssignees(List<int> taskIds, int modifiedBy)
        {
            if (taskIds == null || !taskIds.Any())
            {
                return;
            }
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // Only rows that are still active are changed, so a repeat call changes nothing.
                // modified_on takes the database's clock rather than the caller's.
                const string query = @"UPDATE task_assignees 
                           SET status = @InactiveStatus,
                               modified_by = @ModifiedBy,
                               modified_on = NOW()
                           WHERE task_id IN @TaskIds AND status = @ActiveStatus;";

                _conn.Execute(query, new
                {
                    InactiveStatus = (int)RecordStatus.Inactive,
                    ModifiedBy = modifiedBy,
                    TaskIds = taskIds,
                    ActiveStatus = 1  // RecordStatus.Active
                });
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Returns the sites in the organisation that the user is linked to, counting only sites
        /// that are active on both status and is_active.
        /// </summary>
        public List<int> GetUserAccessibleSites(int orgId, int userId)
        {
            // GROUP BY lists each site once, even when the user is linked to it several times.
            const string query = @"SELECT i.incident_location_id 
                                 FROM incident_sites AS i 
                                 JOIN incident_locations AS il ON il.id = i.incident_location_id
                                 WHERE i.user_id = @UserId 
                                   AND il.organisation_id = @OrgId 
                                   AND il.status = @Status
                                   AND il.is_active = @Status 
                                 GROUP BY i.incident_location_id";

            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var result = _conn.Query<int>(query, new
                {
                    OrgId = orgId,
                    UserId = userId,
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
        /// Returns the active sites of the organisation among siteIds, with their names; ids of
        /// other organisations or of inactive sites are dropped without notice.
        /// </summary>
        public List<LocationDBO> GetIncidentSitesForOrg(int orgId, List<int> siteIds)
        {
            // Returning early skips the connection and keeps an empty list out of the IN clause.
            if (siteIds == null || !siteIds.Any())
                return new List<LocationDBO>();

            const string query = @"SELECT l.id AS Id, l.location_name AS LocationName, l.organisation_id AS OrganisationId
                                 FROM incident_locations l
                                 WHERE l.organisation_id = @OrgId AND l.id IN @SiteIds AND l.status = @Status AND l.is_active = @Status";

            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var result = _conn.Query<LocationDBO>(query, new
                {
                    OrgId = orgId,
                    SiteIds = siteIds,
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
        /// Returns the history entries of one entity and type, newest first, with every status
        /// included.
        /// </summary>
        public List<SitesHistoryDBO> GetSiteHistoryByEntityIdAndType(int entityId, SiteEntityType type)
        {
            // The LEFT JOIN keeps entries whose creator has no users row; their name and picture
            // come back null.
            const string query = @"
                                        SELECT 
                                            sh.id AS Id,
                                            sh.entity_id AS EntityId,
                                            sh.entity_type AS EntityType,
                                            sh.comments AS Comments,
                                            sh.created_on AS CreatedOn,
                                            sh.modified_on AS ModifiedOn,
                                            sh.created_by AS CreatedBy,
                                            sh.modified_by AS ModifiedBy,
                                            sh.status AS Status,
                                            u.display_name AS CommentedByDisplayName,
                                            u.photo AS CreatedByPicture
                                        FROM sites_history sh
                                        LEFT JOIN users u ON sh.created_by = u.id
                                        WHERE sh.entity_id = @EntityId AND
                                              sh.entity_type = @EntityType
                                        ORDER BY sh.created_on DESC";

            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // The type enum is sent as its underlying integer to match entity_type.
                var result = _conn.Query<SitesHistoryDBO>(query, new
                {
                    EntityId = entityId,
                    EntityType = type,
                });
                return result.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public async Task<int> InsertSiteHistory(SitesHistoryDBO siteHistory)
        {
            // LAST_INSERT_ID runs in the same batch on the same connection, so it returns the id
            // of this insert.
            const string query = @"INSERT INTO sites_history 
                                 (entity_id, entity_type, comments, created_on, modified_on, created_by, modified_by, status) 
                                 VALUES 
                                 (@EntityId, @EntityType, @Comments, @CreatedOn, @ModifiedOn, @CreatedBy, @ModifiedBy, @Status);
                                 SELECT LAST_INSERT_ID();";
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // Dapper binds siteHistory's properties by name; ExecuteScalarAsync returns the id
                // that the SELECT produces, and the method returns that id.
                var result = await _conn.ExecuteScalarAsync<int>(query, siteHistory);

                return result;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Fills only Id, IncidentUid and OrganisationId, so the rest of the IncidentDBO keeps its
        /// defaults. Because of the organisation check, a ticket id of another organisation gives
        /// null, as does a missing or inactive ticket.
        /// </summary>
        public async Task<IncidentDBO>GetTicketByIdAsync(int organisationId, int ticketId)
        {
            const string query = @"
            SELECT 
                id AS Id, 
                incident_uid AS IncidentUid, 
                organisation_id AS OrganisationId
            FROM 
                incidents
            WHERE 
                id = @TicketId AND 
                organisation_id = @OrganisationId AND 
                status = @Status";

            var param = new
            {
                TicketId = ticketId,
                OrganisationId = organisationId,
                Status = 1 //RecordStatus.Active
            };

            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();
                return await _conn.QueryFirstOrDefaultAsync<IncidentDBO>(query, param);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// True when the ticket has at least one active task of the module.
        /// </summary>
        public async Task<bool> DoesTaskExistForTicketAsync(int incidentId, int moduleId)
        {
            bool isOpened = false;

            try
            {
                const string query = @"
                                SELECT COUNT(1)
                                FROM entity_tasks 
                                WHERE entity_id = @IncidentId
                                AND mimeto_module_id = @ModuleId
                                AND status = @Status";

                isOpened = OpenConnection();

                var param = new
                {
                    IncidentId = incidentId,
                    ModuleId = moduleId,
                    Status = RecordStatus.Active
                };

                var count = await _conn.ExecuteScalarAsync<int>(query, param);

                return count > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the organisation's active tickets whose incident_status is Closed and whose
        /// modified time lies between fromDate and toDate, both ends included. The period is tested
        /// on modified, not on resolved_on.
        /// </summary>
        public async Task<List<IncidentDBO>> GetClosedSafetyAlertsForPeriod(int orgId, DateTime fromDate, DateTime toDate)
        {
            bool isOpened = false;

            try
            {
                // The inner joins drop tickets whose division, organisation or location row is
                // missing, and the conditions drop those whose organisation, division or location
                // is inactive. The LEFT JOIN on users keeps tickets with no matching user, with
                // ReportedBy null.
                const string query = @"SELECT
                                 i.id as Id,
                                 i.created as CreatedOn,
                                 i.resolved_on as ResolvedOn,
                                 i.incident_uid as IncidentUID,
                                 i.incident_description as IncidentDescription,
                                 incident_status as IncidentStatus,
                                 i.location_id AS LocationId,
                                 il.location_name AS LocationName,
                                 ogd.division_name as DivisionName,
                                 ogd.id as DivisionId,
                                 og.id as OrganisationId,
                                 og.organisation_name as OrganisationName,
                                 u.display_name AS ReportedBy
                                 from incidents i
                               INNER JOIN
                                organisation_divisions ogd on ogd.id = i.division_id
                               INNER JOIN
                                organisations og on og.id = i.organisation_id
                               INNER JOIN 
                                incident_locations il ON i.location_id = il.id AND il.status = @ActiveStatus AND il.is_active = @ActiveStatus
                               LEFT JOIN 
                                users u ON i.user_id = u.id
                               WHERE
                                i.modified >= @FromDate
                                AND i.organisation_id = @OrgId
                                AND i.modified <= @ToDate
                                AND i.status = @ActiveStatus
                                AND i.incident_status = @IncidentStatus
                                AND og.status = @ActiveStatus
                                AND ogd.status = @ActiveStatus;";

                isOpened = OpenConnection();
                // IncidentStatus.Closed and RecordStatus.Active go in as enums; Dapper sends their
                // underlying integers.
                var result = await _conn.QueryAsync<IncidentDBO>(query, new
                {
                    OrgId = orgId,
                    FromDate = fromDate,
                    ToDate = toDate,
                    IncidentStatus = IncidentStatus.Closed,
                    ActiveStatus = RecordStatus.Active
                });

                return result.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the id of an active task of the module linked to the ticket, or 0 when there is
        /// none. When several rows match, the query has no ORDER BY, so the first row the database
        /// returns is taken.
        /// </summary>
        public async Task<int> GetAssociatedTaskForTicketAsync(int incidentId, int moduleId)
        {
            bool isOpened = false;

            try
            {
                const string query = @"SELECT task_id
                                 FROM entity_tasks 
                                 WHERE entity_id = @IncidentId
                                    AND mimeto_module_id = @ModuleId
                                    AND status = @Status";
                isOpened = OpenConnection();

                var param = new
                {
                    IncidentId = incidentId,
                    ModuleId = moduleId,
                    Status = RecordStatus.Active
                };

                return await _conn.ExecuteScalarAsync<int>(query, param);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Gets the counts for one site's dashboard. The filter becomes text of extra WHERE
        /// clauses, which goes as ParamterFilters, with the lists, dates and ids, to the
        /// GetTicketsCountForOrg stored procedure. The first row of the result is returned.
        /// </summary>
        public async Task<TicketDashboardCountsDTO> GetDashboardIncidentsCounts(int orgId, int siteId, DashboardTicketCountFilters filter, List<IncidentOrgStatusDBO> incidentOrgStatus)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();
                const string query = "GetTicketsCountForOrg";
                StringBuilder parameterFilters = new StringBuilder();
                // A siteId of 0 adds no site condition. Otherwise the number is appended to the
                // text, so 7 gives "... = 7". It is compared with the location's location_id when
                // that id names an existing location, and with the location's own id otherwise.
                if(siteId != 0)
                {
                    parameterFilters.Append(" AND ifnull(( select il.location_id from incident_locations il1 WHERE il1.id = il.location_id), il.id) =  ").Append(siteId);
                }
                if (filter != null)
                {
                    if (!String.IsNullOrEmpty(filter.Search))
                    {
                        // The search matches text it contains: "pump" becomes '%pump%'. The value
                        // goes into the text rather than being bound, so MySqlHelper.EscapeString
                        // escapes quotes and backslashes before the value is wrapped in quotes. A
                        // % or _ in the search still acts as a wildcard.
                        string search = "'%" + MySqlHelper.EscapeString(filter.Search) + "%'";
                        parameterFilters.Append(" AND (ts.name LIKE ").Append(search)
                                        .Append(" OR i.incident_uid LIKE ").Append(search)
                                        .Append(" OR ma.title LIKE ").Append(search)
                                        .Append(" OR il.location_name LIKE ").Append(search)
                                        .Append(" OR od.division_name LIKE ").Append(search)
                                        .Append(" OR u.display_name LIKE ").Append(search).Append(") ");
                    }
                    if (filter.Modules != null)
                    {
                        // int.Parse throws FormatException on any entry that is not a number, such
                        // as the empty one in "1,,2". The clause refers to @Modules, and the same
                        // numbers are passed below as the Modules parameter.
                        var modules = filter.Modules.Split(',').ToList().Select(int.Parse).ToList();
                        parameterFilters.Append(" AND i.ticket_module_id IN @Modules ");
                    }
                    if (filter.Statuses != null)
                    {
                        // "Open,Closed" yields " AND ts.name IN ('Open','Closed') ", with each
                        // name escaped and quoted; an empty Statuses string yields IN ('').
                        var statuses = filter.Statuses.Split(',').ToList();
                        parameterFilters.Append(" AND ts.name IN (");

                        // firstEntry puts a comma before every name but the first.
                        bool firstEntry = true;
                        for (int j = 0; j < statuses.Count; j++)
                        {
                            if (firstEntry)
                            {
                                parameterFilters.Append("'" + MySqlHelper.EscapeString(statuses[j]) + "'");
                                firstEntry = false;
                            }
                            else
                            {
                                parameterFilters.Append(",'" + MySqlHelper.EscapeString(statuses[j]) + "'");
                            }
                        }
                        parameterFilters.Append(") ");
                    }
                    if (filter.Sites != null)
                    {
                        // Parsed the same way as Modules; the clause refers to @Sites, which is
                        // passed below.
                        var sites = filter.Sites.Split(',').ToList().Select(int.Parse).ToList();
                        parameterFilters.Append(" AND il.id IN @Sites ");
                    }

                    // From is inclusive and To exclusive, so a From at the start of a day and a To
                    // at the start of the next cover exactly that day.
                    if (filter.ReportedDateFrom.HasValue)
                    {
                        parameterFilters.Append(" AND i.created >= @ReportedDateFrom ");
                    }
                    if (filter.ReportedDateTo.HasValue)
                    {
                        parameterFilters.Append(" AND i.created < @ReportedDateTo ");
                    }
                }

                // Joins the status ids into one comma-separated string, so [3, 5] becomes "3,5"
                // and an empty list becomes "". incidentOrgStatus must not be null, since Select
                // throws on null.
                string incidentStatusIds = String.Join(",", incidentOrgStatus.Select(u => u.Id).ToList());

                // filter must not be null here, although the clauses above skip a null filter,
                // because this object reads its members directly. Modules and Sites go in as int
                // arrays, null when not given, and ModuleViewTypes as a list of strings split from
                // its comma-separated value.
                var result = await _conn.QueryAsync<TicketDashboardCountsDTO>(query, new
                {
                    OrgId = orgId,
                    ModuleId = 1,
                    IncidentStatusIds = incidentStatusIds,
                    OpenStatus = 1,
                    ClosedStatus = 4,
                    Status = (int)RecordStatus.Active,
                    Modules = filter.Modules?.Split(',').Select(int.Parse).ToArray(),
                    Sites = filter.Sites?.Split(',').Select(int.Parse).ToArray(),
                    ReportedDateFrom = filter.ReportedDateFrom,
                    ReportedDateTo = filter.ReportedDateTo,
                    ParamterFilters = parameterFilters.ToString(),
                    Lang = filter.Lang,
                    UserId = filter.RequestingUserId ?? null,
                    ModuleViewTypes = ((filter.ModuleViewTypes != null) ? filter.ModuleViewTypes.Split(',').ToList() : null)
                }, commandType: CommandType.StoredProcedure);

               // When the procedure returns no row, an empty DTO is returned rather than null.
               return result.FirstOrDefault() ?? new TicketDashboardCountsDTO();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Gets safety-alert counts for one site's dashboard. The same filter text as in
        /// GetDashboardIncidentsCounts goes to the GetSafetyAlertsCountForOrg procedure, with a
        /// smaller parameter set that has no status ids, language or user.
        /// </summary>
        public async Task<TicketDashboardCountsDTO> GetDashboardSafetyAlertCounts(int orgId, int siteId, DashboardTicketCountFilters filter)
        {
            bool isOpened = false;

            try
            {
                const string query = @"GetSafetyAlertsCountForOrg";

                StringBuilder parameterFilters = new StringBuilder();
                if(siteId != 0)
                {
                    parameterFilters.Append(" AND ifnull(( select il.location_id from incident_locations il1 WHERE il1.id = il.location_id), il.id) =  ").Append(siteId);
                }
                if (filter != null)
                {
                    if (!String.IsNullOrEmpty(filter.Search))
                    {
                        string search = "'%" + MySqlHelper.EscapeString(filter.Search) + "%'";
                        parameterFilters.Append(" AND (ts.name LIKE ").Append(search)
                                        .Append(" OR i.incident_uid LIKE ").Append(search)
                                        .Append(" OR ma.title LIKE ").Append(search)
                                        .Append(" OR il.location_name LIKE ").Append(search)
                                        .Append(" OR od.division_name LIKE ").Append(search)
                                        .Append(" OR u.display_name LIKE ").Append(search).Append(") ");
                    }

                    if (filter.Modules != null)
                    {
                        var modules = filter.Modules.Split(',').ToList().Select(int.Parse).ToList();
                        parameterFilters.Append(" AND i.ticket_module_id IN @Modules ");
                    }
                    if (filter.Statuses != null)
                    {
                        var statuses = filter.Statuses.Split(',').ToList();
                        parameterFilters.Append(" AND ts.name IN (");

                        bool firstEntry = true;
                        for (int j = 0; j < statuses.Count; j++)
                        {
                            if (firstEntry)
                            {
                                parameterFilters.Append("'" + MySqlHelper.EscapeString(statuses[j]) + "'");
                                firstEntry = false;
                            }
                            else
                            {
                                parameterFilters.Append(",'" + MySqlHelper.EscapeString(statuses[j]) + "'");
                            }
                        }
                        parameterFilters.Append(") ");
                    }
                    if (filter.Sites != null)
                    {
                        var sites = filter.Sites.Split(',').ToList().Select(int.Parse).ToList();
                        parameterFilters.Append(" AND il.id IN @Sites ");
                    }

                    if (filter.ReportedDateFrom.HasValue)
                    {
                        parameterFilters.Append(" AND i.created >= @ReportedDateFrom ");
                    }
                    if (filter.ReportedDateTo.HasValue)
                    {
                        parameterFilters.Append(" AND i.created < @ReportedDateTo ");
                    }
                }

                // The connection is opened only after the filter text is built, so a parse error
                // above throws before it is opened.
                isOpened = OpenConnection();
                var result = await _conn.QueryAsync<TicketDashboardCountsDTO>(query, new
                {
                    OrgId = orgId,
                    ModuleId = 4,
                    Status = (int)RecordStatus.Active,
                    Modules = filter.Modules?.Split(',').Select(int.Parse).ToArray(),
                    Sites = filter.Sites?.Split(',').Select(int.Parse).ToArray(),
                    ReportedDateFrom = filter.ReportedDateFrom,
                    ReportedDateTo = filter.ReportedDateTo,
                    ParamterFilters = parameterFilters.ToString()

                }, commandType: CommandType.StoredProcedure);

                return result.FirstOrDefault() ?? new TicketDashboardCountsDTO();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public async Task<List<MultiSiteTicketDashboardCountsDTO>> GetMultiDashboardIncidentsCounts(int orgId, MultiDashboardCountFilters filter, List<IncidentOrgStatusDBO> incidentOrgStatus)
        {
            List<MultiSiteTicketDashboardCountsDTO> ticketsCount = new List<MultiSiteTicketDashboardCountsDTO>();

            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();
                const string query = "GetTicketsCountForMultiSiteOrg";

                StringBuilder parameterFilters = new StringBuilder();

                if (filter != null)
                {
                    if (!String.IsNullOrEmpty(filter.Search))
                    {
                        // Unlike the single-site methods, the search here is matched as a prefix:
                        // "pump" becomes 'pump%', which matches "pump room" but not "main pump".
                        string search = "'" + MySqlHelper.EscapeString(filter.Search) + "%'";
                        parameterFilters.Append(" AND (ts.name LIKE ").Append(search)
                                        .Append(" OR i.incident_uid LIKE ").Append(search)
                                        .Append(" OR ma.title LIKE ").Append(search)
                                        .Append(" OR il.location_name LIKE ").Append(search)
                                        .Append(" OR od.division_name LIKE ").Append(search)
                                        .Append(" OR u.display_name LIKE ").Append(search).Append(") ");
                    }
                    if (filter.Modules != null)
                    {
                        var modules = filter.Modules.Split(',').ToList().Select(int.Parse).ToList();
                        parameterFilters.Append(" AND i.ticket_module_id IN @Modules ");
                    }
                    if (filter.Statuses != null)
                    {
                        var statuses = filter.Statuses.Split(',').ToList();
                        parameterFilters.Append(" AND ts.name IN (");

                        bool firstEntry = true;
                        for (int j = 0; j < statuses.Count; j++)
                        {
                            if (firstEntry)
                            {
                                parameterFilters.Append("'" + MySqlHelper.EscapeString(statuses[j]) + "'");
                                firstEntry = false;
                            }
                            else
                            {
                                parameterFilters.Append(",'" + MySqlHelper.EscapeString(statuses[j]) + "'");
                            }
                        }
                        parameterFilters.Append(") ");
                    }
                    if (filter.Sites != null)
                    {
                        var sites = filter.Sites.Split(',').ToList().Select(int.Parse).ToList();
                        parameterFilters.Append(" AND il.id IN @Sites ");
                    }

                    if (filter.ReportedDateFrom.HasValue)
                    {
                        parameterFilters.Append(" AND i.created >= @ReportedDateFrom ");
                    }
                    if (filter.ReportedDateTo.HasValue)
                    {
                        parameterFilters.Append(" AND i.created < @ReportedDateTo ");
                    }
                }

                // Joined as in GetDashboardIncidentsCounts: [3, 5] becomes "3,5".
                string incidentStatusIds = String.Join(",", incidentOrgStatus.Select(u => u.Id).ToList());

                // The procedure's own return value is not read; the counts are read only by the
                // select that follows it on the same connection.
                _conn.Execute(query, new
                {
                    OrgId = orgId,
                    ModuleId = 1,
                    IncidentStatusIds = incidentStatusIds,
                    OpenStatus = 1,
                    Status = (int)RecordStatus.Active,
                    Modules = filter.Modules?.Split(',').Select(int.Parse).ToArray(),
                    Sites = filter.Sites?.Split(',').Select(int.Parse).ToArray(),
                    ReportedDateFrom = filter.ReportedDateFrom,
                    ReportedDateTo = filter.ReportedDateTo,
                    ParamterFilters = parameterFilters.ToString(),
                    Lang = filter.Lang,
                    UserId = filter.RequestingUserId ?? null,
                    ModuleViewTypes = ((filter.ModuleViewTypes != null) ? filter.ModuleViewTypes.Split(',').ToList() : null)
                }, commandType: CommandType.StoredProcedure);

                // Rows for sites listed in filter.Sites are left out, and the rest are sorted by
                // SiteName descending. The table name is in backticks because it contains @
                // characters.
                const string ticketsCountQuery = "SELECT SiteId, RequestId, SiteName, JobsOpened, JobsValidated, JobsClosed, JobsNew, JobsInProgress, JobsNormal, JobsHigh, JobsCritical, JobsStop, JobsPendingApproval FROM `@@TicketsCountForMultipleSites` WHERE SiteId NOT IN @Sites ORDER BY SiteName DESC;";

                // Sites is parsed again from the same string, and RequestId and UserId go in
                // alongside it.
                ticketsCount = (await _conn.QueryAsync<MultiSiteTicketDashboardCountsDTO>(ticketsCountQuery, new
                {
                    Sites = filter.Sites?.Split(',').Select(int.Parse).ToArray(),
                    RequestId = filter.RequestId,
                    UserId = filter.RequestingUserId ?? null
                })).ToList();

                return ticketsCount;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public async Task<List<MultiSiteTicketDashboardCountsDTO>> GetMultiDashboardSafetyAlertCounts(int orgId, MultiDashboardCountFilters filter)
        {
            List<MultiSiteTicketDashboardCountsDTO> ticketsCount = new List<MultiSiteTicketDashboardCountsDTO>();
            bool isOpened = false;

            try
            {
                const string query = @"GetSafetyAlertsCountForMultiSiteOrg";

                StringBuilder parameterFilters = new StringBuilder();

                if (filter != null)
                {
                    if (!String.IsNullOrEmpty(filter.Search))
                    {
                        // A prefix match, as in the other multi-site method: "pump" becomes
                        // 'pump%'.
                        string search = "'" + MySqlHelper.EscapeString(filter.Search) + "%'";
                        parameterFilters.Append(" AND (ts.name LIKE ").Append(search)
                                        .Append(" OR i.incident_uid LIKE ").Append(search)
                                        .Append(" OR ma.title LIKE ").Append(search)
                                        .Append(" OR il.location_name LIKE ").Append(search)
                                        .Append(" OR od.division_name LIKE ").Append(search)
                                        .Append(" OR u.display_name LIKE ").Append(search).Append(") ");
                    }
                    if (filter.Modules != null)
                    {
                        var modules = filter.Modules.Split(',').ToList().Select(int.Parse).ToList();
                        parameterFilters.Append(" AND i.ticket_module_id IN @Modules ");
                    }
                    if (filter.Statuses != null)
                    {
                        var statuses = filter.Statuses.Split(',').ToList();
                        parameterFilters.Append(" AND ts.name IN (");

                        bool firstEntry = true;
                        for (int j = 0; j < statuses.Count; j++)
                        {
                            if (firstEntry)
                            {
                                parameterFilters.Append("'" + MySqlHelper.EscapeString(statuses[j]) + "'");
                                firstEntry = false;
                            }
                            else
                            {
                                parameterFilters.Append(",'" + MySqlHelper.EscapeString(statuses[j]) + "'");
                            }
                        }
                        parameterFilters.Append(") ");
                    }
                    if (filter.Sites != null)
                    {
                        var sites = filter.Sites.Split(',').ToList().Select(int.Parse).ToList();
                        parameterFilters.Append(" AND il.id IN @Sites ");
                    }

                    if (filter.ReportedDateFrom.HasValue)
                    {
                        parameterFilters.Append(" AND i.created >= @ReportedDateFrom ");
                    }
                    if (filter.ReportedDateTo.HasValue)
                    {
                        parameterFilters.Append(" AND i.created < @ReportedDateTo ");
                    }
                }
                
                isOpened = OpenConnection();

                // The number that ExecuteAsync returns is kept in result, but the counts come only
                // from the select below.
                var result = await _conn.ExecuteAsync(query, new
                {
                    OrgId = orgId,
                    ModuleId = 4,
                    Status = (int)RecordStatus.Active,
                    Modules = filter.Modules?.Split(',').Select(int.Parse).ToArray(),
                    Sites = filter.Sites?.Split(',').Select(int.Parse).ToArray(),
                    ReportedDateFrom = filter.ReportedDateFrom,
                    ReportedDateTo = filter.ReportedDateTo,
                    ParamterFilters = parameterFilters.ToString()

                }, commandType: CommandType.StoredProcedure);

                // Sites listed in filter.Sites are left out, and the rest come sorted by SiteName
                // descending.
                const string ticketsCountQuery = "SELECT SiteId, RequestId, SiteName, SafetyObservationsOpened, SafetyObservationsClosed FROM `@@SafetyAlertsCountForMultipleSites` WHERE SiteId NOT IN @Sites ORDER BY SiteName DESC;";

                ticketsCount = (await _conn.QueryAsync<MultiSiteTicketDashboardCountsDTO>(ticketsCountQuery, new
                {
                    Sites = filter.Sites?.Split(',').Select(int.Parse).ToArray(),
                    RequestId = filter.RequestId,
                    UserId = filter.RequestingUserId ?? null
                })).ToList();


                return ticketsCount ?? new List<MultiSiteTicketDashboardCountsDTO>();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Gets counts for one user's dashboard. It calls GetTicketsCountForOrg like
        /// GetDashboardIncidentsCounts, but passes userId as UserId, has no site argument or
        /// ClosedStatus, and uses the prefix search of the multi-site methods.
        /// </summary>
        public async Task<TicketDashboardCountsDTO> GetDashboardIncidentsCountsForUser(int orgId, int userId, MultiDashboardCountFilters filter, List<IncidentOrgStatusDBO> incidentOrgStatus)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();
                const string query = "GetTicketsCountForOrg";
                StringBuilder parameterFilters = new StringBuilder();

                if (filter != null)
                {
                    if (!String.IsNullOrEmpty(filter.Search))
                    {
                        // A prefix match: "pump" becomes 'pump%'.
                        string search = "'" + MySqlHelper.EscapeString(filter.Search) + "%'";
                        parameterFilters.Append(" AND (ts.name LIKE ").Append(search)
                                        .Append(" OR i.incident_uid LIKE ").Append(search)
                                        .Append(" OR ma.title LIKE ").Append(search)
                                        .Append(" OR il.location_name LIKE ").Append(search)
                                        .Append(" OR od.division_name LIKE ").Append(search)
                                        .Append(" OR u.display_name LIKE ").Append(search).Append(") ");
                    }
                    if (filter.Modules != null)
                    {
                        var modules = filter.Modules.Split(',').ToList().Select(int.Parse).ToList();
                        parameterFilters.Append(" AND i.ticket_module_id IN @Modules ");
                    }
                    if (filter.Statuses != null)
                    {
                        var statuses = filter.Statuses.Split(',').ToList();
                        parameterFilters.Append(" AND ts.name IN (");

                        bool firstEntry = true;
                        for (int j = 0; j < statuses.Count; j++)
                        {
                            if (firstEntry)
                            {
                                parameterFilters.Append("'" + MySqlHelper.EscapeString(statuses[j]) + "'");
                                firstEntry = false;
                            }
                            else
                            {
                                parameterFilters.Append(",'" + MySqlHelper.EscapeString(statuses[j]) + "'");
                            }
                        }
                        parameterFilters.Append(") ");
                    }
                    if (filter.Sites != null)
                    {
                        var sites = filter.Sites.Split(',').ToList().Select(int.Parse).ToList();
                        parameterFilters.Append(" AND il.id IN @Sites ");
                    }

                    if (filter.ReportedDateFrom.HasValue)
                    {
                        parameterFilters.Append(" AND i.created >= @ReportedDateFrom ");
                    }
                    if (filter.ReportedDateTo.HasValue)
                    {
                        parameterFilters.Append(" AND i.created < @ReportedDateTo ");
                    }
                }

                string  incidentStatusIds = String.Join(",", incidentOrgStatus.Select(u => u.Id).ToList());

                var result = await _conn.QueryAsync<TicketDashboardCountsDTO>(query, new
                {
                    OrgId = orgId,
                    ModuleId = 1,
                    UserId = userId,
                    IncidentStatusIds = incidentStatusIds,
                    OpenStatus = 1,
                    Status = (int)RecordStatus.Active,
                    Modules = filter.Modules?.Split(',').Select(int.Parse).ToArray(),
                    Sites = filter.Sites?.Split(',').Select(int.Parse).ToArray(),
                    ReportedDateFrom = filter.ReportedDateFrom,
                    ReportedDateTo = filter.ReportedDateTo,
                    ParamterFilters = parameterFilters.ToString(),
                    Lang = filter.Lang,
                    ModuleViewTypes = ((filter.ModuleViewTypes != null) ? filter.ModuleViewTypes.Split(',').ToList() : null)
                }, commandType: CommandType.StoredProcedure);

                return result.FirstOrDefault() ?? new TicketDashboardCountsDTO();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Runs the same query as GetValidationUsersFromPreferences, with the status name bound as
        /// StatusName; the ids are made distinct in first-seen order.
        /// </summary>
        public List<int> GetInformToUsersFromModulePreferences(int orgId, int moduleId, string statusName, int siteId)
        {
            bool isOpened = false;
            try
            {
                const string query = @"
                            SELECT uar.user_id
                            FROM module_assigned_to_preferences pref
                            JOIN user_mimeto_role uar 
                                ON uar.mimeto_role_id = pref.inform_to_mimeto_role_id 
                                AND uar.org_id = pref.organisation_id
                            JOIN mimeto_roles ar 
                                ON ar.id = uar.mimeto_role_id
                            JOIN incident_sites i 
                                ON i.user_id = uar.user_id
                            JOIN user_organisation uo 
                                ON uo.user_id = uar.user_id
                                AND uo.organisation_id = @OrgId
                            WHERE pref.organisation_id = @OrgId
                              AND pref.mimeto_module_id = @ModuleId
                              AND i.incident_location_id = @SiteId
                              AND pref.status_name = @StatusName
                              AND pref.status = @Status
                              AND uo.status = @Status
                              AND uo.is_active = @Status
                              AND pref.inform_to_mimeto_role_id IS NOT NULL";

                isOpened = OpenConnection();
                var result = _conn.Query<int>(query, new
                {
                    OrgId = orgId,
                    ModuleId = moduleId,
                    StatusName = statusName,
                    SiteId = siteId,
                    Status = (int)RecordStatus.Active
                });
                return result.Distinct().ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Lists the users that the module preferences name for the ticket's next step: those with
        /// the preference's role who are linked to the ticket's site and are active in its
        /// organisation.
        /// </summary>
        public List<PendingWithUsersDTO> GetPendingWithUserForTicketByTicketStatus(IncidentDBO incident, int ticketModuleId)
        {
            bool isOpened = false;
            try
            {
                // GROUP BY collapses repeats from several role or site rows into one row per name,
                // role and status name. Preferences are not filtered on their status here.
                const string query = @"SELECT 
                                    u.display_name AS UserName,
                                    ma.inform_to_mimeto_role_id AS InformToMimetoRoleId,
                                    ma.status_name AS StatusName
                                FROM module_assigned_to_preferences AS ma
                                JOIN user_mimeto_role AS ua ON ua.mimeto_role_id = ma.inform_to_mimeto_role_id
                                JOIN users AS u ON u.id = ua.user_id
                                JOIN user_organisation AS uo ON uo.user_id = u.id AND uo.organisation_id = @OrgId AND uo.is_active = 1
                                JOIN incident_sites AS it ON it.user_id = u.id
                                WHERE ma.organisation_id = @OrgId
                                  AND ma.mimeto_module_id = @TicketModuleId
                                  AND ma.status_name = @StatusName 
                                  AND it.incident_location_id = @SiteId
                                GROUP BY u.display_name, ma.inform_to_mimeto_role_id, ma.status_name;";

                isOpened = OpenConnection();

                // Tickets at position New, InProgress or Resolved look up the preference for
                // status Resolved, and every other position looks up Validated. ToString gives the
                // enum member's name, which has to match status_name.
                string statusName = incident.IncidentStatusPosition == (int)TicketStatusPosition.New || incident.IncidentStatusPosition == (int)TicketStatusPosition.InProgress
                    || incident.IncidentStatusPosition == (int)TicketStatusPosition.Resolved ? IncidentStatus.Resolved.ToString() : IncidentStatus.Validated.ToString();

                var result = _conn.Query<PendingWithUsersDTO>(query, new
                {
                    OrgId = incident.OrganisationId,
                    TicketModuleId = ticketModuleId,
                    StatusName = statusName,
                    SiteId = incident.LocationId
                });

                return result.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Writes the ticket's pending_with only if the ticket is active, and returns the number of
        /// rows changed, 0 for a missing or inactive ticket. OpenConnection is not called, so
        /// isOpened stays false for the finally.
        /// </summary>
        public int UpdatePendingWithOfTickets(IncidentDBO incident)
        {
            bool isOpened = false;
            try
            {
                string query = @"UPDATE incidents 
                                SET pending_with = @PendingWith
                                WHERE id = @Id AND status = @Status";

                var param = new
                {
                    PendingWith = incident.PendingWith,
                    Id = incident.Id,
                    Status = (int)RecordStatus.Active
                };
                return _conn.Execute(query, param);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public List<SafetyAlertWeeklyReminderDTO> GetOpenSafetyAlertsForUsers(int orgId, DateTime currentDate, out int recordCount)
        {
            bool isOpened = false;
            try
            {
                // Calculate the period: from the most recent April 1st to the current date
                DateTime periodStart = new DateTime(currentDate.Month < 4 ? currentDate.Year - 1 : currentDate.Year, 4, 1);
                // For example, a currentDate in March gives April 1 of the previous year, and one
                // in April or later gives April 1 of the same year. periodStart is at midnight,
                // and periodEnd keeps currentDate's time of day.
                DateTime periodEnd = currentDate;

                StringBuilder query = new StringBuilder();
                // The inner join drops tickets whose status row belongs to another organisation or
                // is inactive. The LEFT JOINs keep tickets whose location or division is inactive,
                // with null names. BETWEEN includes both ends.
                query.Append(@"SELECT 
                              i.id AS Id,
                              i.incident_uid AS Uid,
                              i.organisation_id AS OrganisationId,
                              l.id AS SiteId,
                              l.location_name AS SiteName,
                              u.display_name AS CreatedByName,
                              i.incident_description AS Description,
                              od.division_name AS DivisionName,
                              i.status AS Status,
                              i.created AS CreatedOn
                           FROM incidents i
                           INNER JOIN incident_statuses AS ts 
                                  ON ts.id = i.incident_status_id 
                                 AND ts.organisation_id = i.organisation_id 
                                 AND ts.status = @Status
                           LEFT JOIN incident_locations l 
                                  ON i.location_id = l.id 
                                 AND l.status = @ActiveStatus
                           LEFT JOIN users u 
                                  ON i.user_id = u.id
                           LEFT JOIN organisation_divisions od 
                                  ON i.division_id = od.id 
                                 AND od.status = @ActiveStatus
                           WHERE i.organisation_id = @OrgId
                             AND ts.position = @OpenStatus
                             AND i.status = @ActiveStatus
                             AND i.created BETWEEN @StartDate AND @EndDate
                           ORDER BY i.created DESC;");

                var parameters = new
                {
                    OrgId = orgId,
                    Status = (int)RecordStatus.Active,
                    ActiveStatus = (int)RecordStatus.Active,
                    OpenStatus = 1,
                    StartDate = periodStart,
                    EndDate = periodEnd
                };

                isOpened = OpenConnection();
                var result = _conn.Query<SafetyAlertWeeklyReminderDTO>(query.ToString(), parameters);

                List<SafetyAlertWeeklyReminderDTO> response = result.ToList();
                // Nothing is paged, so recordCount always equals the number of rows returned.
                recordCount = response.Count;

                return response;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
    }
}

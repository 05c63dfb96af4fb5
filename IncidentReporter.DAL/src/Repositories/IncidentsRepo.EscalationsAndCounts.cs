/*
 * Reads and writes incident escalation rows, looks up single values for incidents, locations,
 * categories and checklist answers, and builds dashboard counts over incidents and safety alerts.
 * Escalations pass through the stored 'Pending' status: GetIncidentsNeedingEscalationAsync returns
 * old incidents that have an assignee but no active 'Pending' row, InsertIncidentEscalationAsync
 * stores a row whose status is the enum name, GetPendingIncidentEscalationsAsync returns 'Pending'
 * rows whose next escalation time has passed, and UpdateIncidentEscalationStatusAsync moves a row
 * to another status. All methods share the base class connection _conn. Every method except the
 * two count methods taking division ids wraps its query in OpenConnection and CloseConnection, and
 * its isOpened flag makes the finally block close only a connection that this call opened.
 */
using IncidentReporter.DAL.Models;
using Dapper;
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
        /// Returns one row per active assignee of each matching incident, so an incident with two
        /// active assignees appears twice. The LEFT JOIN to escalations combined with "e.id IS
        /// NULL" keeps only incidents that have no active 'Pending' escalation, so an incident is
        /// not returned again while its escalation is still pending. Example: hoursThreshold 24
        /// with the clock at 10:00 UTC keeps incidents created at or before 10:00 UTC the day
        /// before.
        /// </summary>
        public async Task<List<IncidentEscalationDto>> GetIncidentsNeedingEscalationAsync(int orgId, List<int> statusIds, int hoursThreshold, List<int> siteIds = null)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // A null or empty siteIds turns the site test off. HasSiteFilter is then 0, and
                // the OR in the WHERE clause is true without checking location_id.
                bool siteFilter = siteIds != null && siteIds.Any();

                var result = await _conn.QueryAsync<IncidentEscalationDto>(@"
                    SELECT 
                        i.id AS IncidentId,
                        i.incident_uid AS IncidentUid,
                        i.organisation_id AS OrgId,
                        ia.assigned_to AS SupervisorId,
                        i.incident_status_id AS StatusId,
                        i.created AS CreatedOn,
                        u.display_name AS EscalatedToUserName,
                        u.email AS EscalatedToUserEmail
                    FROM 
                        incidents i
                        INNER JOIN incident_assignees ia ON i.id = ia.incident_id 
                            AND ia.status = @Status
                        LEFT JOIN users u ON ia.assigned_to = u.id
                        LEFT JOIN incident_escalations e ON i.id = e.incident_id 
                            AND e.status = @Status
                            AND e.escalation_status = 'Pending'
                    WHERE 
                        i.organisation_id = @OrgId
                        AND i.incident_status_id IN @StatusIds
                        AND i.status = @Status
                        AND e.id IS NULL
                        AND ia.assigned_to IS NOT NULL
                        AND (@HasSiteFilter = 0 OR i.location_id IN @SiteIds)
                        AND i.created <= DATE_SUB(@CurrentTime, INTERVAL @HoursThreshold HOUR);",
                    new { OrgId = orgId, StatusIds = statusIds, Status = (int)RecordStatus.Active, HoursThreshold = hoursThreshold, CurrentTime = DateTime.UtcNow, HasSiteFilter = siteFilter ? 1 : 0, SiteIds = siteIds }).ConfigureAwait(false);

                // The query runs once here, and the rows are copied into a list so callers can
                // enumerate them more than once.
                return result.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
  
        /// <summary>
        /// Writes the enum name, not its number, because the escalation queries compare
        /// escalation_status with the text 'Pending'. Returns false when no row has escalationId,
        /// and it also sets the modification time and user.
        /// </summary>
        public async Task<bool> UpdateIncidentEscalationStatusAsync(int escalationId, EscalationStatus status, int modifiedBy)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                var result = await _conn.ExecuteAsync(@"
                    UPDATE incident_escalations
                    SET 
                        escalation_status = @Status,
                        modified_on = @ModifiedOn,
                        modified_by = @ModifiedBy
                    WHERE 
                        id = @EscalationId;",
                    new { EscalationId = escalationId, Status = status.ToString(), ModifiedOn = DateTime.UtcNow, ModifiedBy = modifiedBy }).ConfigureAwait(false);

                // The affected-row count is reduced to a yes/no answer. Callers cannot tell an
                // unknown id apart from any other case where no row is updated.
                return result > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Removes every escalation row for the incident, whatever its status or record status, and
        /// returns the number of rows removed. The result is 0 when the incident has none.
        /// </summary>
        public int DeleteIncidentEscalationsByIncidentId(int incidentId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                var result = _conn.Execute(@"DELETE FROM incident_escalations
                                       WHERE incident_id = @IncidentId;",
                new { IncidentId = incidentId });

                return result;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns 0 when no incident has this id, because FirstOrDefault on an empty int sequence
        /// gives default(int).
        /// </summary>
        public int GetIncidentOrgId(int incidentId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var model = new
                {
                    incidentsId = incidentId
                };

                string query = @"SELECT organisation_id FROM incidents 
                    WHERE id = @incidentsId ;";

                return _conn.Query<int>(query, model).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Same lookup as GetIncidentOrgId but against incident_locations. Returns 0 when the
        /// location id does not exist.
        /// </summary>
        public int GetIncidentLocationOrgId(int incidentLocationId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var model = new
                {
                    incidentslocationId = incidentLocationId
                };

                string query = @"SELECT organisation_id FROM incident_locations 
                    WHERE id = @incidentslocationId ;";

                return _conn.Query<int>(query, model).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Counts active incidents at one site and in the given divisions, with the created time
        /// inside the range. BETWEEN includes both startDate and endDate. The joined location and
        /// division tables take no part in the WHERE clause, so they do not narrow the count. The
        /// method calls _conn directly without OpenConnection. Dapper opens a closed connection for
        /// the call and closes it again afterwards.
        /// </summary>
        public async Task<int> GetIncidentCountByDivisions(
    int orgId,
    int siteId,
    List<int> divisionIds,
    DateTime startDate,
    DateTime endDate)
        {
            return await _conn.ExecuteScalarAsync<int>(@"
                    SELECT COUNT(*)
                    FROM incidents i
                    LEFT JOIN incident_locations l 
                        ON i.location_id = l.id 
                        AND l.status = 1 
                        AND l.is_active = 1
                    LEFT JOIN organisation_divisions od 
                        ON i.division_id = od.id 
                        AND od.status = 1
                    WHERE i.organisation_id = @OrgId
                      AND i.location_id = @SiteId
                      AND i.status = 1
                      AND i.division_id IN @DivisionIds
                      AND i.created BETWEEN @StartDate AND @EndDate;",
                new
                {
                    OrgId = orgId,
                    SiteId = siteId,
                    DivisionIds = divisionIds,
                    StartDate = startDate,
                    EndDate = endDate
                });
        }

        /// <summary>
        /// Matches the category name exactly, within one organisation and module, among active rows
        /// only. Returns null when nothing matches, so callers can tell "not found" apart from an
        /// id. RecordStatus.Active is sent as the enum's integer value.
        /// </summary>
        public async Task<int?> GetCategoryIdByNameAsync(string categoryName, int orgId, int moduleId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var model = new
                {
                    CategoryName = categoryName,
                    OrgId = orgId,
                    ModuleId = moduleId,
                    Status = RecordStatus.Active
                };

                return await _conn.QueryFirstOrDefaultAsync<int?>(@"
                        SELECT id 
                        FROM category_configurations
                        WHERE name = @CategoryName 
                        AND organisation_id = @OrgId
                        AND module_id = @ModuleId
                        AND status = @Status;", model).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Counts active safety alerts at one site whose category id is in the list passed as
        /// divisionIds, with created_on inside the inclusive range. The category join is limited to
        /// the organisation and module, but no WHERE condition depends on it, so moduleId does not
        /// change the count. Like GetIncidentCountByDivisions, it uses _conn without
        /// OpenConnection.
        /// </summary>
        public async Task<int> GetSafetyAlertCountByCategory(
    int orgId,
    int siteId,
    int moduleId,
    List<int> divisionIds,
    DateTime startDate,
    DateTime endDate)
        {
            return await _conn.ExecuteScalarAsync<int>(@"
                        SELECT COUNT(*)
                        FROM safety_alerts sa
                        LEFT JOIN incident_locations il 
                            ON sa.site_id = il.id 
                            AND il.status = 1 
                            AND il.is_active = 1
                        LEFT JOIN category_configurations cc 
                            ON sa.category_id = cc.id 
                            AND cc.status = 1
                            AND cc.organisation_id = @OrgId
                            AND cc.module_id = @ModuleId
                        WHERE sa.organisation_id = @OrgId
                          AND sa.site_id = @SiteId
                          AND sa.status = 1
                          AND sa.category_id IN @DivisionIds
                          AND sa.created_on BETWEEN @StartDate AND @EndDate;",
                new
                {
                    OrgId = orgId,
                    SiteId = siteId,
                    ModuleId = moduleId,
                    DivisionIds = divisionIds,
                    StartDate = startDate,
                    EndDate = endDate
                });
        }

        /// <summary>
        /// Returns the answer an incident gave to the checklist question about exact location, for
        /// the checklist of the given division. Ids of zero or less return an empty string straight
        /// away, before any connection is opened.
        /// </summary>
        public string GetIncidentExactLocationFromChecklist(int incidentId, int divisionId)
        {
            bool isOpened = false;
            if (incidentId <= 0 || divisionId <= 0)
                return string.Empty;

            try
            {
                // Questions are trimmed and lower-cased before the comparison, so " Exact Location
                // " still matches. Three phrasings are accepted, and LIMIT 1 keeps only the first
                // row the database returns when several match.
                string query = @"
                          SELECT cr.answer
                              FROM checklist_reponses cr
                              INNER JOIN checklists c ON c.id = cr.checklist_id
                              WHERE cr.incident_id = @IncidentId
                              AND c.division_id = @DivisionId
                              AND LOWER(TRIM(c.question)) IN (
                                  'exact location',
                                  'exact location of ticket',
                                  'exact location of ticket?'
                              )
                          LIMIT 1;";

                var model = new
                {
                    IncidentId = incidentId,
                    DivisionId = divisionId
                };

                isOpened = OpenConnection();
                // A missing row or a null answer both become an empty string, so callers never
                // receive null.
                return _conn.QueryFirstOrDefault<string>(query, model) ?? string.Empty;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Counts the active incidents at one site for a dashboard. The status ids for Assigned,
        /// Close and the open group are resolved from the organisation's own status list through
        /// each entry's Position. Incidents without an active location row drop out, because the
        /// WHERE clause tests l.status and l.is_active, and that fails for the NULLs of a missing
        /// join. l.is_active is compared with the numeric value of RecordStatus.Active.
        /// </summary>
        public async Task<TicketDashboardCountsDTO> GetIncidentCountsAsync(DashboardTicketCountFilters filter,
            int siteId,int orgId,List<IncidentOrgStatusDBO> incidentOrgStatus)
        {
            bool isOpened = false;
            try
            {
                var sql = new StringBuilder(@"
                                        SELECT 
                                            COUNT(*) AS TotalAlert,
                                            SUM(CASE WHEN i.incident_status_id = @AssignedStatusId THEN 1 ELSE 0 END) AS AssignedAlert,
                                            SUM(CASE WHEN i.incident_status_id = @ClosedStatusId THEN 1 ELSE 0 END) AS ClosedAlert,
                                            SUM(CASE WHEN i.incident_status_id IN @StatusIds THEN 1 ELSE 0 END) AS OpenAlert
                                        FROM incidents i
                                        LEFT JOIN incident_locations l ON i.location_id = l.id
                                        WHERE i.status = @Status 
                                          AND i.organisation_id = @OrgId 
                                          AND i.location_id = @SiteId
                                          AND l.status = @Status
                                          AND l.is_active = @Status");

                // Append date filters if provided
                if (filter?.FromDate != null)
                    sql.Append(" AND i.created >= @FromDate");
                // Each date bound is added only when it is set, and both bounds are inclusive.
                // With a null filter, no date or division clause is added.
                if (filter?.ToDate != null)
                    sql.Append(" AND i.created <= @ToDate");

                // Append divisions filter if provided
                if (filter?.CategoryId != null && filter.CategoryId.Any())
                    sql.Append(" AND i.division_id IN @CategoryId");

                // The connection is opened only after the SQL is built, so a failure while
                // building the SQL leaves nothing open. CloseConnection(false) then does nothing.
                isOpened = OpenConnection();
                // Example: statuses with positions New→11, Pending→12, Assigned→13, Denied→14 and
                // Close→15 give StatusIds [11, 12, 13, 14], AssignedStatusId 13 and ClosedStatusId
                // 15. An incident with status 13 is therefore counted in both AssignedAlert and
                // OpenAlert. If no status has a given position, FirstOrDefault yields 0.
                var result = await _conn.QueryFirstOrDefaultAsync<TicketDashboardCountsDTO>(
                    sql.ToString(),
                    new
                    {
                        SiteId = siteId,
                        OrgId = orgId,
                        FromDate = filter?.FromDate,
                        ToDate = filter?.ToDate,
                        CategoryId = filter?.CategoryId,
                        Status = RecordStatus.Active,
                        AssignedStatusId = incidentOrgStatus
                            .Where(status => status.Position == (int)IncidentOrgStatusEnum.Assigned)
                            .Select(status => status.Id)
                            .FirstOrDefault(),
                        ClosedStatusId = incidentOrgStatus
                             .Where(status => status.Position == (int)IncidentOrgStatusEnum.Close)
                             .Select(status => status.Id)
                             .FirstOrDefault(),
                        StatusIds = incidentOrgStatus
                               .Where(status => new[] { (int)IncidentOrgStatusEnum.New,
                                   (int)IncidentOrgStatusEnum.Pending,
                                   (int)IncidentOrgStatusEnum.Assigned,
                                   (int)IncidentOrgStatusEnum.Denied }
                                    .Contains(status.Position))
                               .Select(status => status.Id)
                               .ToList()
                    });
                return result;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Same counts as the site overload, but across many sites. The location must also belong
        /// to the organisation, and the result can be narrowed to incidents a user reported or is
        /// actively assigned to.
        /// </summary>
        public async Task<TicketDashboardCountsDTO> GetIncidentCountsAsync(MultiDashboardCountFilters filter, 
            int orgId, int userId, List<IncidentOrgStatusDBO> incidentOrgStatus)
        {
            bool isOpened = false;
            try
            {
                var sql = new StringBuilder(@"
                    SELECT 
                        COUNT(i.id) AS TotalAlert,
                        SUM(CASE WHEN i.incident_status_id = @AssignedStatusId THEN 1 ELSE 0 END) AS AssignedAlert,
                        SUM(CASE WHEN i.incident_status_id = @ClosedStatusId THEN 1 ELSE 0 END) AS ClosedAlert,
                        SUM(CASE WHEN i.incident_status_id IN @StatusIds THEN 1 ELSE 0 END) AS OpenAlert
                    FROM incidents i
                    LEFT JOIN incident_locations l ON i.location_id = l.id
                    WHERE i.status = @Status 
                    AND i.organisation_id = @OrgId 
                    AND l.organisation_id = @OrgId 
                    AND l.status = @Status
                    AND l.is_active = @Status  ");

                // Append site filter if provided
                if (filter?.SiteId != null && filter.SiteId.Any())
                {
                    // Without this clause every active site of the organisation is counted. A null
                    // or empty SiteId list means all sites.
                    sql.Append(" AND i.location_id IN @SiteId");
                }

                // Append date filters if provided
                if (filter?.FromDate != null)
                    sql.Append(" AND i.created >= @FromDate");
                // Date bounds are inclusive and independent, so only FromDate or only ToDate may
                // be given.
                if (filter?.ToDate != null)
                    sql.Append(" AND i.created <= @ToDate");

                // Append divisions filter if provided
                if (filter?.CategoryId != null && filter.CategoryId.Any())
                {
                    // CategoryId holds division ids and is compared with i.division_id.
                    sql.Append(" AND i.division_id IN @CategoryId");
                }

                // Filter by assigned user if provided
                if (userId > 0)
                {
                    // A userId of zero or less adds no clause, so all matching incidents are
                    // counted. Otherwise an incident counts if the user reported it or has an
                    // active assignment to it within the same organisation.
                    sql.Append(@" 
                        AND (
                            i.reported_by = @UserId 
                            OR i.id IN (
                                 SELECT incident_id 
                                 FROM incident_assignees 
                                 WHERE organisation_id = @OrgId 
                                 AND assigned_to = @UserId 
                                 AND status = @Status
                            )
                        )");
                }

                // Parameters such as SiteId and CategoryId are passed even when their clauses were
                // not appended. Dapper ignores any parameter that the SQL does not mention.
                isOpened = OpenConnection();
                var result = await _conn.QueryFirstOrDefaultAsync<TicketDashboardCountsDTO>(
                    sql.ToString(),
                    new
                    {
                        OrgId = orgId,
                        FromDate = filter?.FromDate,
                        ToDate = filter?.ToDate,
                        SiteId = filter?.SiteId,
                        CategoryId = filter?.CategoryId,
                        UserId = userId,
                        Status = RecordStatus.Active,
                        AssignedStatusId = incidentOrgStatus
                            .Where(status => status.Position == (int)IncidentOrgStatusEnum.Assigned)
                            .Select(status => status.Id)
                            .FirstOrDefault(),
                        ClosedStatusId = incidentOrgStatus
                             .Where(status => status.Position == (int)IncidentOrgStatusEnum.Close)
                             .Select(status => status.Id)
                             .FirstOrDefault(),
                        StatusIds = incidentOrgStatus
                             .Where(status => new[] { (int)IncidentOrgStatusEnum.New,
                                   (int)IncidentOrgStatusEnum.Pending,
                                   (int)IncidentOrgStatusEnum.Assigned,
                                   (int)IncidentOrgStatusEnum.Denied }
                                    .Contains(status.Position))
                             .Select(status => status.Id)
                             .ToList()
                    });
                return result;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }


        /// <summary>
        /// Adds an escalation row for an incident and returns its id. The status is stored as the
        /// enum name, which the escalation queries compare with 'Pending'.
        /// </summary>
        public async Task<int> InsertIncidentEscalationAsync(IncidentEscalationDbo escalation)
        {
            bool isOpened = false;
            try
            {
                // The INSERT and SELECT LAST_INSERT_ID() run as one command on the same
                // connection. LAST_INSERT_ID is per connection, so the returned id belongs to this
                // insert.
                isOpened = OpenConnection();

                return await _conn.ExecuteScalarAsync<int>(@"
                    INSERT INTO incident_escalations
                        (incident_id, org_id, escalation_level, escalated_from_user_id, escalated_to_user_id,
                         escalated_at, next_escalation_at, escalation_status, created_on, created_by,
                         modified_on, modified_by, status)
                    VALUES
                        (@IncidentId, @OrgId, @EscalationLevel, @EscalatedFromUserId, @EscalatedToUserId,
                         @EscalatedAt, @NextEscalationAt, @EscalationStatus, @CreatedOn, @CreatedBy,
                         @ModifiedOn, @ModifiedBy, @Status);
                    SELECT LAST_INSERT_ID();",
                    new
                    {
                        escalation.IncidentId,
                        escalation.OrgId,
                        escalation.EscalationLevel,
                        escalation.EscalatedFromUserId,
                        escalation.EscalatedToUserId,
                        escalation.EscalatedAt,
                        escalation.NextEscalationAt,
                        EscalationStatus = escalation.EscalationStatus.ToString(),
                        escalation.CreatedOn,
                        escalation.CreatedBy,
                        escalation.ModifiedOn,
                        escalation.ModifiedBy,
                        escalation.Status
                    }).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// The organisation's active 'Pending' escalations whose next escalation time has come,
        /// with the incident's uid and current status and the names of both managers. A null or
        /// empty siteIds means every site.
        /// </summary>
        public async Task<List<IncidentEscalationDto>> GetPendingIncidentEscalationsAsync(int orgId, DateTime currentUtcTime, List<int> siteIds = null)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // Same site switch as in GetIncidentsNeedingEscalationAsync, where a null or empty
                // list disables the location test.
                bool siteFilter = siteIds != null && siteIds.Any();
                // SupervisorId is filled from escalated_to_user_id, so the rows carry the same
                // field that GetIncidentsNeedingEscalationAsync fills from the assignee.
                // Escalations whose incident is not active are dropped by the INNER JOIN. Example:
                // a row with next_escalation_at 09:00 is returned for currentUtcTime 09:00 or
                // later.
                var result = await _conn.QueryAsync<IncidentEscalationDto>(@"
                    SELECT 
                        e.id AS Id,
                        e.incident_id AS IncidentId,
                        i.incident_uid AS IncidentUid,
                        e.org_id AS OrgId,
                        e.escalation_level AS EscalationLevel,
                        e.escalated_from_user_id AS EscalatedFromUserId,
                        uf.display_name AS EscalatedFromUserName,
                        e.escalated_to_user_id AS EscalatedToUserId,
                        ut.display_name AS EscalatedToUserName,
                        ut.email AS EscalatedToUserEmail,
                        e.escalated_at AS EscalatedAt,
                        e.next_escalation_at AS NextEscalationAt,
                        e.escalation_status AS EscalationStatus,
                        e.escalated_to_user_id AS SupervisorId,
                        i.incident_status_id AS StatusId,
                        e.created_on AS CreatedOn
                    FROM incident_escalations e
                        INNER JOIN incidents i ON i.id = e.incident_id AND i.status = @Status
                        LEFT JOIN users uf ON uf.id = e.escalated_from_user_id
                        LEFT JOIN users ut ON ut.id = e.escalated_to_user_id
                    WHERE e.org_id = @OrgId
                        AND e.status = @Status
                        AND e.escalation_status = 'Pending'
                        AND e.next_escalation_at <= @CurrentTime
                        AND (@HasSiteFilter = 0 OR i.location_id IN @SiteIds);",
                    new { OrgId = orgId, Status = (int)RecordStatus.Active, CurrentTime = currentUtcTime, HasSiteFilter = siteFilter ? 1 : 0, SiteIds = siteIds ?? new List<int>() }).ConfigureAwait(false);

                // Materialised into a list so the caller can enumerate it after the connection is
                // closed in the finally block.
                return result.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
    }
}

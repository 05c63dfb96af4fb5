/*
 * Reads and writes incident-reporting data through Dapper. It covers tasks linked to an incident,
 * bulk site images, ticket identifiers and short codes, and user-to-site links. It also builds a
 * user's access scope, a filtered and paged list of the tickets a user is involved in, and the
 * users that module preferences assign or inform. Most methods share one pattern on the shared
 * _conn: take the flag from OpenConnection, run the query, then pass that flag to CloseConnection
 * in a finally block, so the close step also runs when the query throws. GetUserAccessInfoAsync
 * instead runs on a connection the caller passes in, and the task status and category lookups use
 * _conn directly without the open and close steps. The ticket listing builds its SQL piece by
 * piece and uses ReturnDBColumnName to turn requested sort keys into ORDER BY columns.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Dapper;
using IncidentReporter.DAL.Models;

namespace IncidentReporter.DAL.Repositories
{
    public partial class IncidentsRepo : BaseRepo
    {
        /// <summary>
        /// Returns the active tasks linked to an incident through entity_tasks, with site,
        /// category, status and creator names joined in. The inner join on incident_locations drops
        /// any task whose site row is missing or not active on both status and is_active. The left
        /// joins keep tasks with no category, creator or task status row and leave those names
        /// null. Links are matched on entity_id alone, and GROUP BY t.id folds several active links
        /// of one task into a single row.
        /// </summary>
        public async Task<List<TaskDTO>> GetIncidentAssociatedTasksAsync(int orgId, int incidentId)
        {
            // Stays false if OpenConnection throws, so CloseConnection then receives false.
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();

                string sqlQuery = @"SELECT t.id AS Id,
                            t.task_uid AS TaskUid,
                            t.site_id AS SiteId,
                            il.location_name AS SiteName,
                            t.company_id AS CompanyId,
                            t.organisation_id AS OrganisationId,
                            tc.id AS TaskCategoryId,  
                            tc.name AS CategoryName,
                            t.due_date AS DueDate,
                            ts.name AS TaskStatusName,
                            ts.past_tense_name AS TaskPastTenseName,
                            t.status AS Status,
                            t.priority AS Priority,
                            t.task_title AS TaskTitle,
                            t.task_description AS TaskDescription,
                            t.created_on AS CreatedOn,
                            t.created_by AS CreatedBy,
                            t.modified_on AS ModifiedOn,
                            t.modified_by AS ModifiedBy,
                            u1.display_name AS CreatedByName
                        FROM 
                            tasks t
                        JOIN 
                            entity_tasks tt ON tt.task_id = t.id
                        JOIN 
                            incident_locations il ON il.id = t.site_id AND
                                il.status = @Status AND il.is_active = @Status
                        LEFT JOIN 
                            task_categories tc ON t.category_id = tc.id 
                        LEFT JOIN 
                            users u1 ON t.created_by = u1.id
                        LEFT JOIN 
                            task_statuses ts ON t.task_status = ts.id
                        WHERE 
                            t.organisation_id = @OrgId
                            AND t.status = @Status 
                             AND tt.status = @Status
                            AND tt.entity_id = @IncidentId
                        GROUP BY t.id";

                // One active value serves as @Status for the task, the link and the site,
                // including il.is_active.
                var parameters = new
                {
                    OrgId = orgId,
                    Status = (int)RecordStatus.Active,
                    IncidentId = incidentId
                };

                var result =
                    await _conn.QueryAsync<TaskDTO>(sqlQuery.ToString(), parameters);

                // An incident with no linked active tasks gives an empty list, not null.
                return result.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Inserts one site_images row per list element. Dapper runs the statement once for each
        /// item, reading SiteId, Order, FilePath, Width, Height, Created and CreatedBy from it, so
        /// an empty list inserts nothing.
        /// </summary>
        public void InsertSiteImagesBulk(List<SiteImageDBO> images)
        {
            var isOpened = false;
            try
            {
                var sql = @"INSERT INTO site_images (site_id, image_order, filepath, width, height, created_on, created_by)
                     VALUES (@SiteId, @Order, @FilePath, @Width, @Height, @Created, @CreatedBy)";

                isOpened = OpenConnection();
                _conn.Execute(sql, images);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns every incident_uid recorded for the organisation, whatever the incident's
        /// status. Repeats in the table are returned as they are, and an organisation with no
        /// incidents gives an empty list.
        /// </summary>
        public async Task<List<string>> GetExistingTicketUids(int orgId)
        {
            var isOpened = false;
            try
            {
                const string sqlQuery = @"
                            SELECT incident_uid 
                            FROM incidents 
                            WHERE organisation_id = @OrgId";

                var parameters = new
                {
                    OrgId = orgId
                };
                isOpened = OpenConnection();
                var result = await _conn.QueryAsync<string>(sqlQuery, parameters);
                return result.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Fetches three short codes for an incident in one row built from scalar subqueries on the
        /// organisation, its division and its site. The SELECT has no FROM, so MySQL always yields
        /// exactly one row: FirstOrDefault returns an object, and a code whose row is not found
        /// comes back as a NULL column. The site code also requires the site to belong to the
        /// incident's organisation; the division code is looked up by id alone.
        /// </summary>
        public TicketShortCodesDTO GetShortCodeByOrgId(IncidentDBO incident)
        {
            var isOpened = false;
            try
            {
                const string sqlQuery = @"SELECT
                                (SELECT short_code FROM organisations WHERE id = @OrganisationId ) AS OrganisationShortCode,
                                (SELECT short_code FROM organisation_divisions WHERE id = @DivisionId ) AS TicketCategoryShortCode,
                                (SELECT short_code FROM incident_locations WHERE organisation_id = @OrganisationId AND id = @siteId) AS SiteShortCode;";

                var parameters = new
                {
                    OrganisationId = incident.OrganisationId,
                    SiteId = incident.LocationId,
                    DivisionId = incident.DivisionId
                };
                isOpened = OpenConnection();
                return _conn.Query<TicketShortCodesDTO>(sqlQuery, parameters).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Returns the names of the active locations among the given ids. Unknown or inactive ids
        /// are left out and the database chooses the order, so the result can be shorter than the
        /// input and does not line up with it by position. Two ids sharing a location_name give
        /// that name twice.
        /// </summary>
        public List<string> GetSiteNamesBySiteIds(List<int> siteIds)
        {
            // A null or empty list returns an empty list before any connection is opened.
            if (siteIds is null || !siteIds.Any())
            {
                return new List<string>();
            }
            var isOpened = false;
            try
            {
                // Dapper expands @SiteIds into one parameter per element, e.g. ids 3 and 8 become
                // IN (@SiteIds1, @SiteIds2).
                const string sqlQuery = @"SELECT location_name
                                        FROM incident_locations 
                                        WHERE id IN @SiteIds AND status = @Status;";

                var parameters = new
                {
                    SiteIds = siteIds,
                    Status = (int)RecordStatus.Active,
                };
                isOpened = OpenConnection();
                return _conn.Query<string>(sqlQuery, parameters).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// True when the user has a link row for the site and the site's status is active;
        /// is_active is not checked here. The query returns the user_id itself, so siteId 5 and
        /// userId 12 with a link row give 12 and true. No row gives the int default 0 and false,
        /// and a userId of 0 or below always gives false.
        /// </summary>
        public bool IsUserLinkedToSite(int siteId, int userId)
        {
            var isOpened = false;
            try
            {
                const string sqlQuery = @"
                                SELECT 
	                                isa.user_id
                                FROM incident_sites AS isa
                                JOIN incident_locations AS il ON il.id = isa.incident_location_id
	                            WHERE isa.incident_location_id = @SiteId 
                                  AND isa.user_id = @UserId 
                                  AND il.status = @Status;";

                var parameters = new
                {
                    SiteId = siteId,
                    UserId = userId,
                    Status = (int)RecordStatus.Active
                };
                isOpened = OpenConnection();
                return _conn.Query<int>(sqlQuery, parameters).FirstOrDefault() > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Adds a link row between a site and a user. No existence check is made, so an already
        /// linked pair gets another row unless a database constraint rejects it; IsUserLinkedToSite
        /// is the read for that check.
        /// </summary>
        public void MapUserToSite(int siteId, int userId)
        {
            var isOpened = false;
            try
            {
                const string sqlQuery = @"INSERT INTO incident_sites(incident_location_id,user_id)VALUES(@SiteId,@UserId);";

                isOpened = OpenConnection();

                var parameters = new
                {
                    SiteId = siteId,
                    UserId = userId
                };
                // ExecuteScalar runs the INSERT and its return value is ignored.
                _conn.ExecuteScalar(sqlQuery, parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Reads five id sets for a user's access in one batch on the connection passed in, and
        /// neither opens nor closes it, so its state and disposal stay with the caller. The first
        /// three sets depend on the user; the last two cover every active site and division of the
        /// organisation.
        /// </summary>
        public async Task<OrganisationDetailsDBO> GetUserAccessInfoAsync(int userId, int organisationId, IDbConnection connection)
        {
            // The order of these five statements is the order of the reads below. Adding, removing
            // or reordering a SELECT shifts every later result set onto the wrong property.
            const string sqlQuery = @"
                        -- User Incident Location IDs
                        SELECT i.incident_location_id 
                        FROM incident_sites AS i 
                        JOIN incident_locations AS il ON il.id = i.incident_location_id
                        WHERE i.user_id = @UserId 
                          AND il.organisation_id = @OrgId 
                          AND il.status = @Status
                          AND il.is_active = @Status GROUP BY i.incident_location_id;

                        -- Division IDs
                        SELECT d.division_id 
                        FROM division_field_staff AS d
                        JOIN organisation_divisions AS od ON od.id = d.division_id
                        WHERE d.user_id = @UserId 
                          AND od.organisation_id = @OrgId 
                          AND od.status = @Status GROUP BY d.division_id;

                        -- PTW Company IDs
                        SELECT pt.ptw_company_id 
                        FROM user_companies AS pt 
                        JOIN user_organisation AS uo 
                          ON uo.organisation_id = pt.organisation_id 
                         AND pt.user_id = uo.user_id
                        WHERE pt.user_id = @UserId 
                          AND uo.organisation_id = @OrgId 
                          AND uo.user_type = 'Contractor'
                        GROUP BY pt.ptw_company_id;

                         -- Organisation Incident Location IDs
                        SELECT id 
                        FROM incident_locations 
                        WHERE organisation_id = @OrgId 
                        AND status = @Status 
                        AND is_active = @Status;

                        -- Division IDs
                       SELECT id 
                        FROM organisation_divisions 
                        WHERE organisation_id = @OrgId 
                        AND status = @Status;";

            var parameters = new
            {
                UserId = userId,
                OrgId = organisationId,
                Status = (int)RecordStatus.Active
            };

            // The grid reader is read strictly in sequence and disposed after the five reads.
            using (var multi = await connection.QueryMultipleAsync(sqlQuery, parameters))
            {
                var result = new OrganisationDetailsDBO();

                result.UserSiteIds = (await multi.ReadAsync<int>()).ToList();
                result.UserDivisionIds = (await multi.ReadAsync<uint>()).ToList();
                // Only the first company id is kept, so a contractor linked to several companies
                // gets whichever the database returns first. A user with none, or who is not a
                // Contractor in this organisation, gets 0.
                result.CompanyId = (await multi.ReadAsync<uint>()).FirstOrDefault();
                result.OrgSiteIds = (await multi.ReadAsync<uint>()).ToList();
                result.OrgDivisionIds = (await multi.ReadAsync<uint>()).ToList();

                return result;
            }
        }

        /// <summary>
        /// Lists the tickets of the filter's organisations in which the filter's UserId is an
        /// involved user, the resolver, the owner or an assignee, with names, counts and the latest
        /// comment joined in. The SQL is assembled in a fixed order: SELECT list and joins, WHERE,
        /// optional filters, search, GROUP BY, ORDER BY, then LIMIT. The method runs synchronously
        /// and hands the total back through recordCount.
        /// </summary>
        public List<IncidentDBO> GetAssociatedTicketsDataAsync(int userId, IncidentsFilter objIncidentFilter, out int recordCount)
        {
            var isOpened = false;

            try
            {
                StringBuilder objStrBldr = new StringBuilder();
                // Paging is on when PageNumber or PageLimit is positive. The same test is repeated
                // for the LIMIT clause and for how results are read, so all three must stay in
                // step. SQL_CALC_FOUND_ROWS makes MySQL count the rows the query would give
                // without LIMIT, which the trailing SELECT FOUND_ROWS() returns.
                if ((objIncidentFilter.PageNumber > 0 || objIncidentFilter.PageLimit > 0))
                {
                    objStrBldr.Append("SELECT SQL_CALC_FOUND_ROWS ");
                }
                else
                {
                    objStrBldr.Append("SELECT ");
                }

                // Anonymous reports return UserId, ReportedBy and MobileNumber as null and
                // IncidentOwnerPicture as empty. ResolvedBy is filled only while the status name
                // equals the Resolved enum name bound as @ResolvedStatus. The inner join on
                // incident_statuses drops incidents whose status row is missing, inactive or from
                // another organisation. The assignee and involved-user joins repeat an incident
                // once per match until GROUP BY collapses it.
                objStrBldr.Append("i.id as Id, \r\n                             i.image_count as ImageCount, \r\n                             i.location as Location,\r\n                             i.longitude as Longitude,\r\n                             i.latitude as Latitude,\r\n                             i.organisation_id as OrganisationId,\r\n                             if(i.anonymously_reported,null,i.user_id) as UserId,\r\n                             i.incident_description as IncidentDescription, \r\n                             i.status as Status,\r\n                             i.incident_uid as IncidentUid,\r\n                             i.division_id as DivisionId,\r\n                             i.anonymously_reported as AnonymouslyReported,\r\n                             i.created as CreatedOn,\r\n                             i.modified as ModifiedOn,\r\n                             i.resolved_on as ResolvedOn,\r\n                             if(ts.name = @ResolvedStatus,u3.display_name,null) as ResolvedBy,\r\n                             i.severity as Severity,\r\n                             i.target_date as TargetDate,\r\n                             if(i.anonymously_reported,null,u2.display_name) as ReportedBy,\r\n                             if(i.anonymously_reported,null,u2.mobile_number) as MobileNumber,\r\n                             o.organisation_name as OrganisationName,\r\n                             o.can_resolve_incidents as CanResolveIncidents,\r\n                             od.division_name as DivisionName,\r\n                             i.incident_status as IncidentStatus,\r\n                             i.incident_status_id AS IncidentStatusId,\r\n                             ts.name AS IncidentStatusName,\r\n                             i.comments as Comments,\r\n                             if(i.anonymously_reported or u2.mobile_number,null,u2.user_uid) as UserUid,\r\n                             l.location_name as LocationName,\r\n                             l.id as LocationId,\r\n                             if(i.anonymously_reported,'',u2.photo) as IncidentOwnerPicture,\r\n                             i.others_involved as OthersInvolved,\r\n                             (SELECT COUNT(*) from duplicate_incidents WHERE (incident_id = i.id OR duplicate_incident_id = i.id) AND status=1) as SimilarIncidentsCount,\r\n                             (SELECT ih.comments FROM incident_history ih WHERE ih.incident_id = i.id ORDER BY ih.created DESC LIMIT 1) AS LatestCommentString,\r\n                             (SELECT COUNT(*) FROM entity_tasks WHERE entity_id = i.id AND status = @Status) AS TaskCount,\r\n                             (SELECT GROUP_CONCAT(u.display_name ORDER BY u.display_name SEPARATOR ', ')\r\n                               FROM incident_assignees iaa\r\n                               JOIN users u ON u.id = iaa.assigned_to\r\n                               WHERE iaa.status = @Status AND iaa.incident_id = i.id) AS AssignedToUserNamesString,\r\n                             i.department_id as DepartmentId,\r\n                             d.name as DepartmentName\r\n                             from incidents as i\r\n                             left join incident_locations l on i.location_id = l.id AND\r\n                                l.status = @Status AND l.is_active = @Status\r\n                             left join users u on i.user_id=u.id\r\n                             left join organisations o on i.organisation_id=o.id\r\n                             left join organisation_divisions od on i.division_id=od.id\r\n                             left join users u3 on i.resolved_by=u3.id\r\n                             left join users u2 on i.owner_id=u2.id\r\n                             left join incident_assignees ia on i.id = ia.incident_id\r\n                             left join departments d on i.department_id = d.id\r\n                             left join incident_users_involved iui on i.id = iui.incident_id\r\n                             INNER JOIN incident_statuses AS ts ON ts.id = i.incident_status_id AND ts.organisation_id = i.organisation_id AND ts.status = @Status");
                // These status tests sit in WHERE, so incidents without an active division or
                // location row are left out even though those joins are LEFT joins. @OrgIds is a
                // list that Dapper expands into the IN list.
                objStrBldr.Append(" where i.organisation_id IN @OrgIds AND i.status=1 AND od.status = 1 AND l.status = 1 ");

                // One match among the four links is enough, using the filter's UserId bound as
                // @ReqUserId.
                objStrBldr.Append(@"AND (
                              iui.user_id = @ReqUserId 
                              OR i.resolved_by = @ReqUserId 
                              OR i.owner_id = @ReqUserId 
                              OR ia.assigned_to = @ReqUserId
                          )");

                // The date range applies only when both ends are set and neither is
                // DateTime.MinValue; with one end set, no date filter is added. Both ends compare
                // the calendar date of i.created and are inclusive, so a range from one day to the
                // same day returns that whole day.
                if (objIncidentFilter.StartDate != null && objIncidentFilter.StartDate != DateTime.MinValue)
                {
                    if (objIncidentFilter.EndDate != null && objIncidentFilter.EndDate != DateTime.MinValue)
                    {
                        objStrBldr.Append(" AND date(i.created) >= (date(@StartDate)) AND date(i.created) <= (date(@EndDate)) ");
                    }
                }

                // Each list filter is added when its list is non-null. Dapper turns an empty list
                // into a condition that matches nothing, so a non-null empty list yields no
                // tickets.
                if (objIncidentFilter.DivisionId != null)
                {
                    objStrBldr.Append(" AND i.division_id IN @DivisionIds ");
                }
                if (objIncidentFilter.LocationId != null)
                {
                    objStrBldr.Append(" AND i.location_id IN @LocationIds ");
                }
                // This filter is switched on by IncidentStatus being set, and compares
                // i.incident_status_id with the filter's IncidentStatusId.
                if (objIncidentFilter.IncidentStatus != null)
                {
                    objStrBldr.Append(" AND i.incident_status_id = @IncidentStatusId ");
                }
                if (objIncidentFilter.DepartmentId != null)
                {
                    objStrBldr.Append(" AND i.department_id IN @DepartmentIds ");
                }

                // The term is bound as %term%, so it matches any substring of the columns below,
                // and a % or _ inside the term also acts as a wildcard. The alternatives are ORed
                // inside one pair of parentheses, so they join the earlier conditions as a single
                // AND term.
                if (!string.IsNullOrWhiteSpace(objIncidentFilter.SearchTerm))
                {
                    objStrBldr.Append(" and ");

                    string conditionIncidentUid = "i.incident_uid LIKE @SearchTerm";
                    string conditionDivision = "OR od.division_name  LIKE @SearchTerm";
                    // Here u is the user from i.user_id, not the owner u2 whose name is returned
                    // as ReportedBy.
                    string conditionUser = "OR u.display_name LIKE @SearchTerm";
                    // The subquery declares its own u alias, which applies only inside EXISTS, and
                    // matches any active assignee whose name contains the term.
                    string conditionAssignedName = @"OR EXISTS (
                                            SELECT 1
                                            FROM incident_assignees iaa
                                            JOIN users u ON u.id = iaa.assigned_to
                                            WHERE iaa.status = @Status AND iaa.incident_id = i.id
                                            AND u.display_name LIKE @SearchTerm
                                        )";
                    string conditionDescription = "OR i.incident_description LIKE @SearchTerm";
                    string conditionIncidentStatus = "OR ts.name LIKE @SearchTerm";
                    // The creation time is formatted as two-digit day, short month name,
                    // four-digit year and 12-hour time with AM or PM, so a month abbreviation or
                    // part of a date written that way can match.
                    string conditionSearchDate = " OR date_format(i.created,'%d-%b-%Y %r') LIKE @SearchTerm";
                    string conditionSearchLocation = "OR l.location_name LIKE @SearchTerm";
                    string conditionResolvedUser = "OR u3.display_name LIKE @SearchTerm";
                    string conditionDepartment = "OR d.name LIKE @SearchTerm";
                    // Only the most recent history comment of each incident is searched, the same
                    // one returned as LatestCommentString.
                    string conditionComments = "OR (SELECT ih.comments FROM incident_history ih WHERE ih.incident_id = i.id ORDER BY ih.created DESC LIMIT 1) LIKE @SearchTerm";
                    string condition = "(" + conditionIncidentUid + "  " + conditionDivision + " " + conditionUser
                        + " " + conditionDescription + " " + conditionIncidentStatus + " " + conditionSearchDate
                        + " "+conditionAssignedName+" " + conditionSearchLocation + " " + conditionResolvedUser + " " + conditionComments + " " + conditionDepartment + ")";
                    objStrBldr.Append(condition);
                }

                // Collapses the rows repeated by the assignee and involved-user joins, so each
                // ticket appears once and paging counts tickets rather than join rows.
                objStrBldr.Append(" group by i.id ");

                // Custom sorting needs both lists and at least one entry in SortingOrder;
                // otherwise the newest tickets come first.
                if (
                       (objIncidentFilter.SortingColumn is object)
                       && (objIncidentFilter.SortingOrder is object)
                       && (objIncidentFilter.SortingOrder.Count > 0))
                {
                    string sortingColumn = string.Empty;
                    string sortingOrder = string.Empty;
                    string orderString = string.Empty;
                    string condition = string.Empty;
                    // The loop runs over SortingOrder, so SortingColumn must hold at least as many
                    // entries; each pair becomes one ORDER BY term in list order. Columns Severity
                    // and CreatedOn with orders DESC and x give order by i.severity desc ,
                    // i.created asc.
                    for (int i = 0; i < objIncidentFilter.SortingOrder.Count; i++)
                    {
                        sortingColumn = objIncidentFilter.SortingColumn[i].ToString();
                        // Any direction other than desc, in any letter case, becomes asc, so only
                        // these two words reach the SQL.
                        sortingOrder = string.Equals(objIncidentFilter.SortingOrder[i].ToString(), "desc", StringComparison.OrdinalIgnoreCase) ? "desc" : "asc";
                        condition = ReturnDBColumnName(sortingColumn) + " " + sortingOrder;
                        if (i == 0)
                        {
                            // The group by text appended earlier ends in a space, so order by
                            // needs no leading one.
                            objStrBldr.Append("order by " + condition);
                        }
                        else
                        {
                            objStrBldr.Append(" , " + condition);
                        }
                    }
                }
                else
                {
                    objStrBldr.Append(" order by i.created desc");
                }

                // MySQL reads LIMIT a, b as offset a then b rows, so PageNumber is a row offset,
                // not a page index: PageNumber 20 with PageLimit 10 returns rows 21 to 30. A
                // positive PageNumber with PageLimit 0 returns no tickets, while recordCount still
                // holds the full total.
                if ((objIncidentFilter.PageNumber > 0 || objIncidentFilter.PageLimit > 0))
                {
                    objStrBldr.Append(" Limit @pageNumber, @pageLimit; ");
                    objStrBldr.Append(" SELECT FOUND_ROWS();");
                }

                var parameters = new
                {
                    StartDate = objIncidentFilter.StartDate,
                    EndDate = objIncidentFilter.EndDate,
                    OrgIds = objIncidentFilter.OrgId,
                    LocationIds = objIncidentFilter.LocationId,
                    DivisionIds = objIncidentFilter.DivisionId,
                    PageNumber = objIncidentFilter.PageNumber,
                    PageLimit = objIncidentFilter.PageLimit,
                    ReqUserId = objIncidentFilter.UserId,
                    AssignedToUserIds = objIncidentFilter.AssignedTo,
                    IncidentStatus = objIncidentFilter.IncidentStatus,
                    CompanyId = objIncidentFilter.CompanyId,
                    ResolvedStatus = IncidentStatus.Resolved.ToString(),
                    ReportedByUserIds = objIncidentFilter.ReportedByUserIds,
                    DepartmentIds = objIncidentFilter.DepartmentId,
                    Status = RecordStatus.Active,
                    UserId = userId,
                    IncidentStatusId = objIncidentFilter.IncidentStatusId,
                    SearchTerm = "%" + objIncidentFilter.SearchTerm + "%"
                };

                isOpened = OpenConnection();

                // With paging, the batch returns the page of tickets and then the FOUND_ROWS
                // count, read in that order; Single throws if the count set is missing. Without
                // paging, every match is returned and recordCount is set to 0, not the row count.
                if (objIncidentFilter.PageNumber > 0 || objIncidentFilter.PageLimit > 0)
                {
                    var reader = _conn.QueryMultiple(objStrBldr.ToString(), parameters);
                    var dto = reader.Read<IncidentDBO>(true).ToList();
                    recordCount = reader.Read<int>(true).Single();
                    return dto;
                }
                else
                {
                    recordCount = 0;
                    return _conn.Query<IncidentDBO>(objStrBldr.ToString(), parameters,buffered:true).ToList();
                }
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the id of the organisation's active task status with this name, or 0 when none
        /// matches; with several matches, the first row returned is used. It runs on _conn as it
        /// stands, without the OpenConnection and CloseConnection steps the other methods use.
        /// </summary>
        public int GetTaskStatusIdByName(int orgId, string name)
        {
            const string sqlQuery = @"SELECT id FROM task_statuses 
                             WHERE organisation_id = @OrgId 
                             AND name = @Name 
                             AND status = @Status";

            return _conn.QueryFirstOrDefault<int>(sqlQuery, new { OrgId = orgId, Name = name, Status = RecordStatus.Active });
        }
        /// <summary>
        /// Same lookup against task_categories, also returning 0 when no active category has the
        /// name.
        /// </summary>
        public int GetTaskCategoryIdByName(int orgId, string categoryName)
        {
            const string sqlQuery = @"SELECT id FROM task_categories 
                             WHERE organisation_id = @OrgId 
                             AND name = @Name 
                             AND status = @Status";

            return _conn.QueryFirstOrDefault<int>(sqlQuery, new { OrgId = orgId, Name = categoryName, Status = RecordStatus.Active });
        }

        /// <summary>
        /// Collects the users that the module's preferences assign by default: members of each
        /// preferred role in the organisation, plus users named directly in a preference. Both
        /// branches keep only users whose membership in the organisation is active on both status
        /// and is_active.
        /// </summary>
        public List<int> GetDefaultAssignedUsersFromPreferences(int orgId, int moduleId)
        {
            var isOpened = false;

            try
            {
                const string sqlQuery = @"SELECT uar.user_id
                                FROM module_assigned_to_preferences pref
                                JOIN user_mimeto_role uar 
                                    ON uar.mimeto_role_id = pref.mimeto_role_id 
                                    AND uar.org_id = pref.organisation_id
                                JOIN user_organisation uo
                                    ON uo.user_id = uar.user_id 
                                    AND uo.organisation_id = @OrgId
                                WHERE pref.organisation_id = @OrgId
                                  AND pref.mimeto_module_id = @ModuleId
                                  AND pref.status = @Status
                                  AND uo.status = @Status
                                  AND uo.is_active = @Status
                                  AND pref.mimeto_role_id IS NOT NULL
                                UNION ALL
                                SELECT pref.user_id
                                FROM module_assigned_to_preferences pref
                                JOIN user_organisation uo
                                    ON uo.user_id = pref.user_id
                                    AND uo.organisation_id = @OrgId
                                WHERE pref.organisation_id = @OrgId
                                  AND pref.mimeto_module_id = @ModuleId
                                  AND pref.status = @Status
                                  AND uo.status = @Status
                                  AND uo.is_active = @Status
                                  AND pref.user_id IS NOT NULL;";

                isOpened = OpenConnection();

                var parameters = new
                {
                    OrgId = orgId,
                    ModuleId = moduleId,
                    Status = 1  
                };

                // UNION ALL keeps repeats, such as a user named directly who also holds a
                // preferred role. Distinct removes them in memory while keeping the order ids are
                // read in, so 4, 7, 7, 9 gives 4, 7, 9.
                var result = _conn.Query<int>(sqlQuery, parameters);

                return result.Distinct().ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Users to inform when a ticket of the module reaches the named status. The role branch
        /// yields only role members linked to the given site through incident_sites, while users
        /// named directly in a preference are included whatever their sites. Both branches need
        /// active membership of the organisation, and Distinct then removes repeats across them.
        /// </summary>
        public List<int> GetInformToUsersFromPreferences(int orgId, int moduleId, string ticketStatusName, int siteId)
        {
            var isOpened = false;

            try
            {
                const string sqlQuery = @"
                            SELECT uar.user_id
                            FROM module_assigned_to_preferences pref
                            JOIN user_mimeto_role uar 
                                ON uar.mimeto_role_id = pref.inform_to_mimeto_role_id 
                                AND uar.org_id = pref.organisation_id
                            JOIN incident_sites ic 
                                ON ic.user_id = uar.user_id
                            JOIN user_organisation uo
                                ON uo.user_id = uar.user_id
                                AND uo.organisation_id = @OrgId
                            WHERE pref.organisation_id = @OrgId
                              AND pref.mimeto_module_id = @ModuleId
                              AND ic.incident_location_id = @SiteId
                              AND pref.status_name = @StatusName
                              AND pref.status = @Status
                              AND uo.status = @Status
                              AND uo.is_active = @Status
                              AND pref.inform_to_mimeto_role_id IS NOT NULL
                            UNION ALL
                            SELECT pref.inform_to_user_id
                            FROM module_assigned_to_preferences pref
                            JOIN user_organisation uo
                                ON uo.user_id = pref.inform_to_user_id
                                AND uo.organisation_id = @OrgId
                            WHERE pref.organisation_id = @OrgId
                              AND pref.mimeto_module_id = @ModuleId
                              AND pref.status_name = @StatusName
                              AND pref.status = @Status
                              AND uo.status = @Status
                              AND uo.is_active = @Status
                              AND pref.inform_to_user_id IS NOT NULL;";

                isOpened = OpenConnection();

                var parameters = new
                {
                    OrgId = orgId,
                    ModuleId = moduleId,
                    StatusName = ticketStatusName,
                    SiteId = siteId,
                    Status = 1
                };

                var result = _conn.Query<int>(sqlQuery, parameters);

                return result.Distinct().ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }




        /// <summary>
        /// Maps a sort key (a result property of the incident lists) to its column. Both list
        /// queries alias incidents as i, locations as l, the owner as u2, divisions as od and
        /// statuses as ts. An unknown key sorts by i.id, since the callers put the result
        /// straight into ORDER BY.
        /// </summary>
        private string ReturnDBColumnName(string sortColumn)
        {
            // A null key gives null from ?.Trim() and matches no case. Matching is case-sensitive,
            // so severity in lower case also falls to i.id, while surrounding spaces are ignored.
            switch (sortColumn?.Trim())
            {
                case "IncidentUid": return "i.incident_uid";
                case "CreatedOn": return "i.created";
                case "ResolvedOn": return "i.resolved_on";
                case "Severity": return "i.severity";
                case "LocationName": return "l.location_name";
                case "ReportedBy": return "u2.display_name";
                case "DivisionName": return "od.division_name";
                case "IncidentStatus": return "i.incident_status";
                case "IncidentStatusName": return "ts.name";
                case "IncidentDateTime": return "i.incident_created_on";
                case "TargetDate": return "i.target_date";
                default: return "i.id";
            }
        }

        /// <summary>
        /// The users to inform for a ticket status through the module's role preferences, grouped
        /// by the role they hold: role id to the active users of that role linked to the site.
        /// </summary>
        public Dictionary<int, List<int>> GetInformToUsersByMimetoRoleIdAndStatus(int orgId, int moduleId, string ticketStatusName, int siteId)
        {
            var isOpened = false;

            try
            {
                // Same role branch as GetInformToUsersFromPreferences, returning the role id
                // beside each user, without the directly named users.
                const string sqlQuery = @"
                            SELECT pref.inform_to_mimeto_role_id AS RoleId, uar.user_id AS UserId
                            FROM module_assigned_to_preferences pref
                            JOIN user_mimeto_role uar 
                                ON uar.mimeto_role_id = pref.inform_to_mimeto_role_id 
                                AND uar.org_id = pref.organisation_id
                            JOIN incident_sites ic 
                                ON ic.user_id = uar.user_id
                            JOIN user_organisation uo
                                ON uo.user_id = uar.user_id
                                AND uo.organisation_id = @OrgId
                            WHERE pref.organisation_id = @OrgId
                              AND pref.mimeto_module_id = @ModuleId
                              AND ic.incident_location_id = @SiteId
                              AND pref.status_name = @StatusName
                              AND pref.status = @Status
                              AND uo.status = @Status
                              AND uo.is_active = @Status
                              AND pref.inform_to_mimeto_role_id IS NOT NULL;";

                isOpened = OpenConnection();
                // Dapper fills the value tuple from the columns by position, so RoleId and UserId
                // must stay first and second in the SELECT.
                var rows = _conn.Query<(int RoleId, int UserId)>(sqlQuery, new
                {
                    OrgId = orgId,
                    ModuleId = moduleId,
                    StatusName = ticketStatusName,
                    SiteId = siteId,
                    Status = (int)RecordStatus.Active
                });
                // A user holding several preferred roles appears under each one; Distinct drops
                // repeats within a role that come from several preference rows or site links. Rows
                // (3, 10), (3, 10), (5, 10) give 3 mapped to [10] and 5 mapped to [10]. Roles with
                // no qualifying user get no key, and no rows give an empty dictionary.
                return rows.GroupBy(r => r.RoleId)
                           .ToDictionary(g => g.Key, g => g.Select(r => r.UserId).Distinct().ToList());
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
    }
}

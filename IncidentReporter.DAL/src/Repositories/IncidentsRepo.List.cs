/*
 * Builds one dynamic query for the ticket list. It starts from a fixed select of ticket columns
 * with related names, task counts and assignee names, then adds one AND clause per filter that is
 * set, an ORDER BY from the requested sort pairs and, when paging is asked for, a LIMIT plus a
 * second statement for the unpaged total. All values go in through one parameter object. The only
 * text taken from the filter is the sort, and only through ReturnDBColumnName and a fixed asc or
 * desc.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Dapper;
using IncidentReporter.DAL.Models;

namespace IncidentReporter.DAL.Repositories
{
    public partial class IncidentsRepo
    {
        /// <summary>
        /// The organisations' tickets with the list's filters (period of creation, sites, divisions,
        /// departments, areas, statuses, assignees, reporters), search, sorting and paging, as
        /// GetAssociatedTicketsDataAsync builds its list but without limiting it to one user's
        /// tickets. recordCount is the number of matches before paging (0 when paging is off);
        /// PageNumber is the row offset there too.
        /// </summary>
        public List<IncidentDBO> Get(IncidentsFilter filter, out int recordCount)
        {
            // A null PageNumber or PageLimit compares as false, so paging is on when either has a
            // positive value.
            bool paged = filter.PageNumber > 0 || filter.PageLimit > 0;
            // SQL_CALC_FOUND_ROWS lets the later SELECT FOUND_ROWS() report how many rows matched
            // before LIMIT; it is added only together with that statement.
            var sql = new StringBuilder(paged ? "SELECT SQL_CALC_FOUND_ROWS " : "SELECT ");
            // The reporter's name and mobile number come back null for anonymous tickets.
            // TaskCount counts the ticket's active entity_tasks rows. AssignedToUserNamesString
            // joins the names of active assignees in alphabetical order with ", " between them,
            // and is null when there are none.
            sql.Append(@"i.id AS Id, i.incident_uid AS IncidentUid, i.organisation_id AS OrganisationId,
                    o.organisation_name AS OrganisationName, i.incident_description AS IncidentDescription,
                    i.incident_description AS Description, i.created AS CreatedOn, i.modified AS ModifiedOn,
                    i.incident_created_on AS IncidentDateTime, i.resolved_on AS ResolvedOn, u3.display_name AS ResolvedBy,
                    i.severity AS Severity, i.target_date AS TargetDate, i.target_date AS DueDate,
                    i.incident_status AS IncidentStatus, i.incident_status_id AS IncidentStatusId, ts.name AS IncidentStatusName,
                    i.comments AS Comments, i.others_involved AS OthersInvolved, i.users_involved AS UsersInvolved,
                    i.latitude AS Latitude, i.longitude AS Longitude, i.anonymously_reported AS AnonymouslyReported,
                    i.division_id AS DivisionId, od.division_name AS DivisionName, i.location_id AS LocationId,
                    l.location_name AS LocationName, i.department_id AS DepartmentId, d.name AS DepartmentName,
                    i.area_id AS AreaId, a.area_name AS AreaName,
                    if(i.anonymously_reported, null, u2.display_name) AS ReportedBy,
                    if(i.anonymously_reported, null, u2.mobile_number) AS MobileNumber,
                    (SELECT COUNT(*) FROM entity_tasks WHERE entity_id = i.id AND status = @Status) AS TaskCount,
                    (SELECT GROUP_CONCAT(au.display_name ORDER BY au.display_name SEPARATOR ', ')
                       FROM incident_assignees iaa JOIN users au ON au.id = iaa.assigned_to
                      WHERE iaa.status = @Status AND iaa.incident_id = i.id) AS AssignedToUserNamesString
                FROM incidents i
                LEFT JOIN organisations o ON o.id = i.organisation_id
                LEFT JOIN incident_statuses ts ON ts.id = i.incident_status_id
                LEFT JOIN incident_locations l ON l.id = i.location_id
                LEFT JOIN organisation_divisions od ON od.id = i.division_id
                LEFT JOIN departments d ON d.id = i.department_id
                LEFT JOIN areas a ON a.id = i.area_id
                LEFT JOIN users u2 ON u2.id = i.owner_id
                LEFT JOIN users u3 ON u3.id = i.resolved_by
                WHERE i.organisation_id IN @OrgIds AND i.status = @Status");

            // The date filter applies only when both ends are set and neither is
            // DateTime.MinValue. Comparing date() values drops the time, so both end days are
            // included whole: the same start and end day match every ticket created that day.
            if (filter.StartDate.HasValue && filter.StartDate != DateTime.MinValue
                && filter.EndDate.HasValue && filter.EndDate != DateTime.MinValue)
                sql.Append(" AND date(i.created) >= date(@StartDate) AND date(i.created) <= date(@EndDate)");
            if (filter.DivisionId != null && filter.DivisionId.Any())
                sql.Append(" AND i.division_id IN @DivisionIds");
            if (filter.LocationId != null && filter.LocationId.Any())
                sql.Append(" AND i.location_id IN @LocationIds");
            if (filter.DepartmentId != null && filter.DepartmentId.Any())
                sql.Append(" AND i.department_id IN @DepartmentIds");
            if (filter.AreaIds != null && filter.AreaIds.Any())
                sql.Append(" AND i.area_id IN @AreaIds");
            // IncidentStatusId and IncidentStatusIds can both apply; they are joined by AND, so a
            // ticket must satisfy both.
            if (filter.IncidentStatusId.HasValue)
                sql.Append(" AND i.incident_status_id = @IncidentStatusId");
            if (filter.IncidentStatusIds != null && filter.IncidentStatusIds.Any())
                sql.Append(" AND i.incident_status_id IN @IncidentStatusIds");
            if (filter.ReportedByUserIds != null && filter.ReportedByUserIds.Any())
                sql.Append(" AND i.owner_id IN @ReportedByUserIds");
            // EXISTS keeps one row per ticket even when several of its active assignees are in the
            // list, where a join would repeat the ticket.
            if (filter.AssignedTo != null && filter.AssignedTo.Any())
                sql.Append(" AND EXISTS (SELECT 1 FROM incident_assignees ia WHERE ia.incident_id = i.id AND ia.status = @Status AND ia.assigned_to IN @AssignedToUserIds)");
            // SearchTerm is wrapped in % below, so each column matches when it contains the text;
            // the creation time is matched in its formatted day-month-year form as well.
            if (!string.IsNullOrWhiteSpace(filter.SearchTerm))
                sql.Append(@" AND (i.incident_uid LIKE @SearchTerm OR od.division_name LIKE @SearchTerm OR u2.display_name LIKE @SearchTerm
                    OR i.incident_description LIKE @SearchTerm OR ts.name LIKE @SearchTerm OR l.location_name LIKE @SearchTerm
                    OR d.name LIKE @SearchTerm OR date_format(i.created, '%d-%b-%Y %r') LIKE @SearchTerm)");

            var order = new List<string>();
            // Column and order are paired by index, and the loop stops at the shorter list. Any
            // order other than "desc", in any case, becomes asc. For example, columns [A, B] with
            // orders ["DESC"] give one term: A's mapped column followed by desc.
            for (int k = 0; filter.SortingColumn != null && filter.SortingOrder != null && k < filter.SortingOrder.Count && k < filter.SortingColumn.Count; k++)
            {
                string direction = string.Equals(filter.SortingOrder[k], "desc", StringComparison.OrdinalIgnoreCase) ? "desc" : "asc";
                order.Add(ReturnDBColumnName(filter.SortingColumn[k]) + " " + direction);
            }
            // Without sort terms the list is newest first.
            sql.Append(order.Count > 0 ? " ORDER BY " + string.Join(", ", order) : " ORDER BY i.created desc");
            if (paged)
                sql.Append(" LIMIT @PageNumber, @PageLimit; SELECT FOUND_ROWS();");

            // Every parameter is passed whether or not its clause was added. A null OrgId becomes
            // an empty list for the IN clause. With no search term, SearchTerm is "%%", and its
            // clause is absent.
            var parameters = new
            {
                OrgIds = filter.OrgId ?? new List<int>(),
                filter.StartDate,
                filter.EndDate,
                DivisionIds = filter.DivisionId,
                LocationIds = filter.LocationId,
                DepartmentIds = filter.DepartmentId,
                filter.AreaIds,
                filter.IncidentStatusId,
                filter.IncidentStatusIds,
                filter.ReportedByUserIds,
                AssignedToUserIds = filter.AssignedTo,
                PageNumber = filter.PageNumber ?? 0,
                PageLimit = filter.PageLimit ?? 0,
                Status = (int)RecordStatus.Active,
                SearchTerm = "%" + filter.SearchTerm + "%"
            };

            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                if (paged)
                {
                    // The results are read in order: first the ticket rows, then the single total
                    // from FOUND_ROWS.
                    var reader = _conn.QueryMultiple(sql.ToString(), parameters);
                    var rows = reader.Read<IncidentDBO>().ToList();
                    recordCount = reader.Read<int>().Single();
                    return rows;
                }
                // Unpaged, no total is computed, and recordCount is 0 even when rows are returned.
                recordCount = 0;
                return _conn.Query<IncidentDBO>(sql.ToString(), parameters).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
    }
}

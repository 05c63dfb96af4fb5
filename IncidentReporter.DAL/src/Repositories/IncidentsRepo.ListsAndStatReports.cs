/*
 * Reads incident statistics, incident lists, attachments, history rows and checklist answers from
 * MySQL through Dapper, deletes attachment rows, and inserts one monthly field-staff statistics
 * row. Every method follows the same pattern: it builds its SQL text and an anonymous parameter
 * object, opens the shared `_conn` through `OpenConnection`, runs the query and passes the
 * returned flag to `CloseConnection` in a `finally` block. The two list methods build their SQL
 * step by step from optional filters. When paging is requested they append `SQL_CALC_FOUND_ROWS`,
 * a `LIMIT` clause and `SELECT FOUND_ROWS()` so that one round trip returns both the page and the
 * total match count. The per-user queries return raw rows that the caller aggregates, and the
 * results can then be saved with `AddFieldstaffStats`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Dapper;
using IncidentReporter.DAL.Models;
using Newtonsoft.Json;

namespace IncidentReporter.DAL.Repositories
{
    public partial class IncidentsRepo : BaseRepo
    {
        /// <summary>
        /// Returns the stored monthly statistics rows for one organisation and division whose month
        /// falls between the filter's start and end months, inclusive. Month names in the filter
        /// are matched case-insensitively against a fixed name table. An unknown name throws
        /// `KeyNotFoundException` and a null name throws before any query runs.
        /// </summary>
        public List<IncidentStatDBO> GetIncidentStatReportsByDivisionId(int orgId, IncidentStatReportFilter reportFilter)
        {
            // Maps lowercased English month names to their numbers 1–12, so "March" or "MARCH"
            // becomes 3.
            var months = new Dictionary<string, int> { { "january", 1 }, { "february", 2 }, { "march", 3 }, { "april", 4 }, { "may", 5 }, { "june", 6 }, { "july", 7 }, { "august", 8 }, { "september", 9 }, { "october", 10 }, { "november", 11 }, { "december", 12 } };

            // Starts false so that `CloseConnection` still gets a defined value if an exception
            // occurs before `OpenConnection` returns.
            bool isConnected = false;
            try
            {
                // Each stats row stores a month and year, so the WHERE clause rebuilds the first
                // day of that month with `STR_TO_DATE`, where `%m` parses a numeric month, and
                // compares it with the filter bounds. The LEFT JOINs keep a stats row even when
                // its organisation or division row is missing, and the names then come back null.
                string sqlQuery = @"SELECT IncStat.id AS Id,
                                IncStat.month AS Month,
                                IncStat.year AS Year,
                                IncStat.total_resolved_incidents AS TotalResolvedIncidents,
                                IncStat.total_resolved_days AS TotalResolvedDays,
                                IncStat.max_resolved_days AS MaxResolvedDays,
                                IncStat.min_resolved_days AS MinResolvedDays,
                                IncStat.incidents_list AS IncidentsListStr,
                                OrgDiv.division_name AS DivisionName,
                                IncStat.division_id AS DivisionId,
                                IncStat.organisation_id AS OrganisationId,
                                IncStat.total_incident_count AS TotalIncidentsCount,
                                Org.organisation_name AS OrganisationName
                                FROM incident_stats IncStat
                                LEFT JOIN organisations Org ON IncStat.organisation_id = Org.id
                                LEFT JOIN organisation_divisions OrgDiv ON IncStat.division_id = OrgDiv.id
                                WHERE IncStat.organisation_id = @orgId
                                AND IncStat.division_id = @divisionId
                                AND STR_TO_DATE(CONCAT('01 ',IncStat.month,' ',IncStat.year), '%d %m %Y') BETWEEN @startDate AND @endDate;";

                isConnected = OpenConnection();
                // Both bounds are the first day of a month, with the month number not zero-padded,
                // for example "{year}-3-01" for March. Stats dates are always built on day 01, so
                // a BETWEEN with an end bound of the first day of the end month still includes
                // that month's row.
                var param = new
                {
                    orgId = orgId,
                    divisionId = reportFilter.DivisionId,
                    startDate = string.Format("{0}-{1}-01", reportFilter.StartYear, months[reportFilter.StartMonth.ToLower()]),
                    endDate = string.Format("{0}-{1}-01", reportFilter.EndYear, months[reportFilter.EndMonth.ToLower()])
                };
                // Dapper maps each column alias to the `IncidentStatDBO` property of the same
                // name.
                return _conn.Query<IncidentStatDBO>(sqlQuery, param).ToList();
            }
            finally
            {
                // Runs whether the query succeeded or threw, so the connection state is always
                // handed back.
                this.CloseConnection(isConnected);
            }

        }

        /// <summary>
        /// Counts the incidents of one division that were created within the filter's month range,
        /// counting only incidents whose own row, organisation and division all have status 1.
        /// Returns 0 when nothing matches.
        /// </summary>
        public int GetTotalIncidentCount(int orgId, IncidentStatReportFilter reportFilter)
        {

            var months = new Dictionary<string, int> { { "january", 1 }, { "february", 2 }, { "march", 3 }, { "april", 4 }, { "may", 5 }, { "june", 6 }, { "july", 7 }, { "august", 8 }, { "september", 9 }, { "october", 10 }, { "november", 11 }, { "december", 12 } };

            bool isConnected = false;
            try
            {
                // `DATE(i.created)` drops the time part, so incidents created at any time on the
                // last day still fall inside the BETWEEN range. The INNER JOINs exclude incidents
                // whose organisation or division row is absent.
                string sqlQuery = @"SELECT
                                 COUNT(i.id)
                                 from incidents i
                               INNER JOIN
                                organisation_divisions ogd on ogd.id = i.division_id
                               INNER JOIN
                                organisations og on og.id = i.organisation_id
                               WHERE
                                i.organisation_id = @OrganisationId
                                AND i.division_id = @DivisionId
                                AND DATE(i.created) BETWEEN @StartDate AND @EndDate 
                                AND i.status = @Status
                                AND og.status = @Status
                                AND ogd.status = @Status;";

                isConnected = OpenConnection();
                // Unlike the stats query, the end bound uses the last day of the end month through
                // `DaysInMonth`. For example, EndMonth "February" in a leap year gives day 29, so
                // the whole final month is counted. The single `status = 1` value is applied to
                // the incident, organisation and division rows.
                var param = new
                {
                    organisationId = orgId,
                    divisionId = reportFilter.DivisionId,
                    startDate = string.Format("{0}-{1}-{2}", reportFilter.StartYear, months[reportFilter.StartMonth.ToLower()], 1),
                    endDate = string.Format("{0}-{1}-{2}", reportFilter.EndYear, months[reportFilter.EndMonth.ToLower()], DateTime.DaysInMonth(reportFilter.EndYear, months[reportFilter.EndMonth.ToLower()])),
                    status = 1
                };
                // `COUNT` always returns exactly one row, so `FirstOrDefault` yields that count.
                return _conn.Query<int>(sqlQuery, param).FirstOrDefault();
            }
            finally
            {
                this.CloseConnection(isConnected);
            }

        }

        /// <summary>
        /// Builds the dashboard incident list from optional filters, free-text search, multi-column
        /// sorting and optional paging. `recordCount` receives the total number of matches ignoring
        /// the page limit when paging is used, and 0 otherwise.
        /// </summary>
        public List<DashboardIncidentDBO> GetAllIncidentsForDashboard(IncidentsFilter objIncidentFilter, out int recordCount)
        {
            bool isConnected = false;
            try
            {
                StringBuilder stringBuilder = new StringBuilder();

                // Paging is turned on when either value is positive. The same test is repeated
                // below to add the LIMIT clause and to choose between `QueryMultiple` and `Query`,
                // so all three checks must stay in step.
                if (objIncidentFilter.PageNumber > 0 || objIncidentFilter.PageLimit > 0)
                {
                    // `SQL_CALC_FOUND_ROWS` makes MySQL remember how many rows would match without
                    // the LIMIT, which `SELECT FOUND_ROWS()` then reads in the same batch.
                    stringBuilder.Append("SELECT SQL_CALC_FOUND_ROWS ");
                }
                else
                {
                    stringBuilder.Append("SELECT ");
                }

                // `ReportedBy` is null for anonymously reported incidents. The INNER JOIN on
                // `incident_statuses` drops any incident whose status row is inactive or belongs
                // to another organisation. Locations that are not active are only blanked out
                // through the LEFT JOIN; they do not remove the incident.
                stringBuilder.Append(@"i.incident_uid as IncidentUid,
                             i.anonymously_reported as AnonymouslyReported,
                             i.created as CreatedOn,
                             i.resolved_on as ResolvedOn,
                             i.severity as Severity,
                             l.location_name as LocationName,
                             if(i.anonymously_reported,null,u2.display_name) as ReportedBy,
                             od.division_name as DivisionName,
                             i.incident_status as IncidentStatus,
                             i.incident_status_id AS IncidentStatusId,
                             ts.name AS IncidentStatusName,
                             i.incident_created_on as IncidentDateTime,
                             u1.display_name as AssignedToName
                             from incidents as i
                             left join organisation_divisions od on i.division_id=od.id
                             left join incident_locations l on i.location_id=l.id AND
                                l.status = @Status AND l.is_active = @Status
                             left join users u1 on i.assigned_to=u1.id
                             left join users u2 on i.owner_id=u2.id
                             INNER JOIN incident_statuses AS ts ON ts.id = i.incident_status_id AND ts.organisation_id = i.organisation_id AND ts.status = @Status");


                // `IN @OrgIds` is expanded by Dapper into one parameter per list element.
                // `od.status = 1` in WHERE also excludes incidents with no matching division row,
                // because the joined NULL fails the comparison.
                stringBuilder.Append(" where i.organisation_id IN @OrgIds AND i.status=1 AND od.status = 1 ");

                // Each optional filter adds its clause only when its value is non-null. The
                // parameter object always carries every value, so unused parameters are simply
                // ignored by the SQL.
                if (objIncidentFilter.DivisionId != null)
                {
                    stringBuilder.Append(" AND i.division_id IN @DivisionIds ");
                }
                // The date range is applied only when both the start and end dates are set and
                // neither is `DateTime.MinValue`. A start date without an end date adds no date
                // filter at all.
                if (objIncidentFilter.StartDate != null && objIncidentFilter.StartDate != DateTime.MinValue)
                {
                    if (objIncidentFilter.EndDate != null && objIncidentFilter.EndDate != DateTime.MinValue)
                    {
                        stringBuilder.Append(" AND date(i.created) >= (date(@StartDate)) AND date(i.created) <= (date(@EndDate)) ");
                    }
                }

                // Filtering by owner also hides that owner's anonymous reports, so a user's own
                // list never reveals which anonymous incidents they filed.
                if (objIncidentFilter.UserId != null)
                {
                    stringBuilder.Append(" AND i.owner_id = @UserId AND i.anonymously_reported = false ");
                }

                if (objIncidentFilter.AssignedTo != null)
                {
                    stringBuilder.Append(" AND i.assigned_to IN @AssignedTo ");
                }

                if (objIncidentFilter.LocationId != null)
                {
                    stringBuilder.Append(" AND i.location_id IN @LocationIds ");
                }

                if (objIncidentFilter.IncidentStatusId != null)
                {
                    stringBuilder.Append(" AND i.incident_status_id = @IncidentStatusId");
                }


                // Whitespace-only search text adds no clause. Otherwise the term is wrapped in %
                // in the parameters below, so it matches anywhere in the UID, division name,
                // status name or assignee name. Any % or _ characters in the input act as LIKE
                // wildcards.
                if (!string.IsNullOrWhiteSpace(objIncidentFilter.SearchTerm))
                {
                    stringBuilder.Append(" and ");
                    string incidentUid = "i.incident_uid LIKE @SearchTerm";
                    string divisionName = "OR od.division_name  LIKE @SearchTerm";
                    string assignedTo = "OR u1.display_name LIKE @SearchTerm";
                    string statusName = "OR ts.name LIKE @SearchTerm";
                    // The four conditions are wrapped in parentheses so their ORs do not combine
                    // with the preceding ANDs.
                    string searchTerm = "(" + incidentUid + "  " + divisionName + " " + statusName + " " + assignedTo + ")";

                    stringBuilder.Append(searchTerm);
                }

                //Add Sorting & Paging to Query
                if (objIncidentFilter.SortingColumn != null && objIncidentFilter.SortingOrder != null && objIncidentFilter.SortingOrder.Count > 0)
                {
                    string column = string.Empty, sortOrder = string.Empty, dBColumn = string.Empty, sortCondition = string.Empty;
                    // `SortingOrder.Count` drives the loop and `SortingColumn` is indexed with the
                    // same `i`, so `SortingColumn` needs at least as many entries as
                    // `SortingOrder`.
                    for (int i = 0; i < objIncidentFilter.SortingOrder.Count; i++)
                    {
                        column = objIncidentFilter.SortingColumn[i].ToString();
                        sortOrder = objIncidentFilter.SortingOrder[i].ToString();
                        // Any order other than "desc", in any letter case, becomes "asc", so only
                        // those two keywords reach the SQL from this value.
                        if (!string.Equals(sortOrder, "desc", StringComparison.OrdinalIgnoreCase))
                        {
                            sortOrder = "asc";
                        }
                        // The first pair starts the ORDER BY and later pairs are appended after
                        // commas. For example, columns [A, B] with orders [desc, x] give "order by
                        // colA desc , colB asc".
                        sortCondition = ReturnDBColumnName(column) + " " + sortOrder;   //Column Name is fetched from DB Mapping based on received sort column.
                        if (i == 0)
                        {
                            stringBuilder.Append(" order by " + sortCondition);
                        }
                        else
                        {
                            stringBuilder.Append(" , " + sortCondition);
                        }
                    }
                }
                else
                {
                    // Without sort input, the newest incidents come first.
                    stringBuilder.Append(" order by i.created desc");
                }

                // MySQL reads `LIMIT a, b` as skip `a` rows and return `b` rows, so `PageNumber`
                // is used directly as the row offset, not as a page index.
                if (objIncidentFilter.PageNumber > 0 || objIncidentFilter.PageLimit > 0)
                {
                    stringBuilder.Append(" Limit @pageNumber, @pageLimit; ");
                    stringBuilder.Append(" SELECT FOUND_ROWS();");
                }
                // `SearchTerm` is always wrapped in %, even when empty, but it is only referenced
                // when a search clause was added. `Status` carries `RecordStatus.Active` for the
                // status and location joins.
                var param = new
                {
                    startDate = objIncidentFilter.StartDate,
                    endDate = objIncidentFilter.EndDate,
                    OrgIds = objIncidentFilter.OrgId,
                    locationIds = objIncidentFilter.LocationId,
                    divisionIds = objIncidentFilter.DivisionId,
                    pageNumber = objIncidentFilter.PageNumber,
                    pageLimit = objIncidentFilter.PageLimit,
                    UserId = objIncidentFilter.UserId,
                    AssignedTo = objIncidentFilter.AssignedTo,
                    IncidentStatus = objIncidentFilter.IncidentStatus,
                    IncidentStatusId = objIncidentFilter.IncidentStatusId,
                    SearchTerm = "%" + objIncidentFilter.SearchTerm + "%",
                    Status = RecordStatus.Active
                };
                isConnected = OpenConnection();
                // The paged SQL contains two statements, so `QueryMultiple` is needed to read the
                // incident rows first and then the `FOUND_ROWS` result. The reads must happen in
                // that order.
                if (objIncidentFilter.PageNumber > 0 || objIncidentFilter.PageLimit > 0)
                {
                    var result = _conn.QueryMultiple(stringBuilder.ToString(), param);
                    var list = result.Read<DashboardIncidentDBO>().ToList();
                    // `FOUND_ROWS()` returns exactly one row, so `Single` holds.
                    recordCount = result.Read<int>().Single();
                    return list;
                }
                else
                {
                    // The unpaged branch reports 0 rather than the list length. Callers must use
                    // the list's own count in that case.
                    recordCount = 0;
                    return _conn.Query<DashboardIncidentDBO>(stringBuilder.ToString(), param, buffered: true).ToList();
                }

            }
            finally
            {
                this.CloseConnection(isConnected);
            }
        }

        /// <summary>
        /// Deletes the listed attachment ids, but only those that belong to the given entity id and
        /// entity type. Ids that belong to another entity are left untouched.
        /// </summary>
        public void DeleteAttachmentsBulk(List<int> attachmentIds, int siteId, EntityType entityType)
        {
            bool isConnected = false;
            var param = new { AttachmentIds = attachmentIds, SiteId = siteId, EntityType = entityType };

            try
            {
                // The entity id and type conditions limit the deletion to the named owner even if
                // the id list contains foreign ids.
                string sqlQuery = @"DELETE FROM attachments
                                     WHERE id IN @AttachmentIds AND
                                     entity_id = @SiteId AND
                                     entity_type = @EntityType";
                isConnected = OpenConnection();

                _conn.Execute(sqlQuery, param);
            }
            finally
            {
                this.CloseConnection(isConnected);
            }
        }

        /// <summary>
        /// Lists every attachment whose owner is the given entity id of the given entity type, in
        /// no guaranteed order.
        /// </summary>
        public List<IncidentHistoryAttachmentDBO> GetLocationAttachments(int locationId, EntityType entityType)
        {
            bool isConnected = false;
            try
            {
                // Attachments are tied to their owner by the pair entity_id/entity_type, so the
                // same id under a different type refers to a different owner.
                string sqlQuery = @"SELECT a.id as Id,
                                a.attachment_type as AttachmentTypeName,
                                a.path as Path,
                                a.created as Created,
                                a.created_by as CreatedBy,
                                a.file_name AS FileName
                                from attachments as a 
                                where a.entity_id = @locationId and a.entity_type=@entityType";
                var param = new { locationId = locationId, entityType = entityType };
                isConnected = OpenConnection();
                return _conn.Query<IncidentHistoryAttachmentDBO>(sqlQuery, param, buffered: true).ToList();
            }
            finally
            {
                this.CloseConnection(isConnected);
            }
        }

        /// <summary>
        /// Loads one incident history row by its id, together with the name of its status.
        /// </summary>
        public IncidentHistoryDBO GetIncidentHistoryById(long incidentHistoryId)
        {
            bool isConnected = false;
            try
            {
                // LEFT JOIN keeps the history row even when its status row is inactive or missing,
                // in which case `IncidentStatusName` is null.
                string sqlQuery = @"SELECT i.id AS Id, 
                               i.incident_id AS IncidentId,
                               i.comments AS Comments,
                               i.incident_update_comments AS IncidentUpdateComments,
                               i.created AS Created,
                               i.incident_status AS IncidentStatus,
                               i.incident_status_id AS IncidentStatusId,
                               ts.name AS IncidentStatusName,
                               i.modified AS Modified,
                               i.created_by AS CreatedById
                               FROM incident_history AS i
                               LEFT JOIN incident_statuses AS ts ON ts.id = i.incident_status_id AND ts.status = @Status
                               WHERE i.id = @incidentHistoryId";
                var param = new { incidentHistoryId = incidentHistoryId, Status = (int)RecordStatus.Active };
                isConnected = OpenConnection();
                // Returns null when no history row has that id.
                return _conn.Query<IncidentHistoryDBO>(sqlQuery, param).FirstOrDefault();
            }
            finally
            {
                this.CloseConnection(isConnected);
            }
        }

        /// <summary>
        ///To fetch incidents ids(checklist_answer id) using Equipment Integration Results
        /// </summary>
        /// <param name="productSupportDivisionId">Division Id</param>
        /// <param name="question">Equipment Id</param>
        /// <param name="answer">Test Result(Pass/Fail)</param>
        /// <returns>List<int> </returns>
        public List<int> GetIncidentIdsByChecklistAnswers(int productSupportDivisionId, string question, string answer)
        {
            bool isConnected = false;
            try
            {
                StringBuilder stringBuilder = new StringBuilder();
                // One incident can have several matching responses, so the returned list may
                // contain the same incident id more than once. Only checklists with active status
                // are considered.
                stringBuilder.Append(@"SELECT ca.incident_id 
                                    FROM checklist_reponses AS ca
                                    INNER JOIN checklists AS c ON c.id = ca.checklist_id
                                    WHERE c.division_id= @DivisionId AND c.question = @Questions AND ca.answer = @Answers AND c.status = @Status;");
                isConnected = OpenConnection();
                var param = new
                {
                    DivisionId = productSupportDivisionId,
                    Questions = question,
                    Answers = answer,
                    Status = (int)RecordStatus.Active
                };

                // Returns an empty list when nothing matches.
                return _conn.Query<int>(stringBuilder.ToString(), param).ToList();
            }
            finally
            {
                this.CloseConnection(isConnected);
            }
        }

        /// <summary>
        /// To get All incidents details
        /// </summary>
        /// <param name="ticketsFilter">TictketsFilter object passed to retreive the ticket details</param>
        /// <param name="incidentIds">Incident Ids</param>
        /// <returns> List<TicketsDBO> </returns>
        public List<TicketsDBO> GetIncidentsByIds(TicketsFilter ticketsFilter, List<int> incidentIds, out int recordCount)
        {
            bool isConnected = false;
            try
            {
                StringBuilder stringBuilder = new StringBuilder();

                // Uses the same paging scheme as the dashboard list: either value positive enables
                // `SQL_CALC_FOUND_ROWS`, LIMIT and `FOUND_ROWS`.
                if (ticketsFilter.PageNumber > 0 || ticketsFilter.PageLimit > 0)
                {
                    stringBuilder.Append("SELECT SQL_CALC_FOUND_ROWS ");
                }
                else
                {
                    stringBuilder.Append("SELECT ");
                }
                // Results are limited to the supplied incident ids that have status 1 and an
                // active status row of the same organisation. `CreatedBy` is null for anonymous
                // reports.
                stringBuilder.Append(@"i.id as Id,
                                i.organisation_id as OrganisationId,
                                if(i.anonymously_reported,null,u.display_name) as CreatedBy,
                                i.incident_description as TicketDescription,
                                i.severity as Severity,
                                i.status as Status,
                                i.created as CreatedOn,
                                i.modified as ModifiedOn,
                                i.incident_status as TicketStatus,
                                i.incident_status_id AS TicketStatusId,
                                ts.name AS TicketStatusName,
                                i.resolved_on as ResolvedOn
                                from incidents as i 
                                INNER JOIN incident_statuses AS ts ON ts.id = i.incident_status_id AND ts.organisation_id = i.organisation_id AND ts.status = @Status
                                left join users u on i.user_id=u.id  
                            WHERE i.id IN @IncidentIds AND i.status=1");


                // The % wrapping below makes each condition a substring match on the description,
                // severity, status name and the text forms of the created and modified timestamps.
                if (!string.IsNullOrWhiteSpace(ticketsFilter.SearchTerm))
                {
                    stringBuilder.Append(" AND (");
                    stringBuilder.Append("  i.incident_description LIKE @SearchTerm ");
                    stringBuilder.Append(" OR i.created LIKE @SearchTerm ");
                    // Matches the created date as written in day-abbreviated month-year form, with
                    // both sides lowercased. For example, searching "jan" matches any incident
                    // created in January regardless of case.
                    stringBuilder.Append(" OR LOWER(DATE_FORMAT(i.created, '%d-%b-%Y')) LIKE LOWER(@SearchTerm)");
                    stringBuilder.Append(" OR i.modified LIKE @SearchTerm ");
                    stringBuilder.Append(" OR i.severity LIKE @SearchTerm ");
                    stringBuilder.Append(" OR ts.name LIKE @SearchTerm ");
                    stringBuilder.Append(")");
                }

                //Add sorting and paging to query
                if (!string.IsNullOrWhiteSpace(ticketsFilter.SortingColumn) && !string.IsNullOrWhiteSpace(ticketsFilter.SortingOrder))
                {
                    string column = string.Empty, sortOrder = string.Empty, dBColumn = string.Empty, sortCondition = string.Empty;
                    column = ticketsFilter.SortingColumn;
                    sortOrder = ticketsFilter.SortingOrder;
                    // Only the trimmed, case-insensitive value "desc" is kept; anything else
                    // becomes "ASC".
                    if (!string.Equals(sortOrder.Trim(), "desc", StringComparison.OrdinalIgnoreCase))
                    {
                        sortOrder = "ASC";
                    }
                    // The sort column is translated through a fixed mapping, so only known column
                    // expressions are placed into the ORDER BY text.
                    dBColumn = ReturnDBColumn(column);
                    if (!string.IsNullOrWhiteSpace(dBColumn))
                    {
                        sortCondition = dBColumn + " " + sortOrder;
                        stringBuilder.Append(" ORDER BY " + sortCondition);
                    }
                    else
                    {
                        stringBuilder.Append(" ORDER BY i.created DESC");
                    }
                }
                else
                {
                    stringBuilder.Append(" ORDER BY i.created DESC");
                }
                // Adds the offset/count LIMIT and the found-rows query only in the paged case.
                // This matches the branch choice further down.
                if (ticketsFilter.PageNumber > 0 || ticketsFilter.PageLimit > 0)
                {
                    // `PageNumber` is the number of rows skipped, as MySQL reads the first LIMIT
                    // value as an offset.
                    stringBuilder.Append(" LIMIT @PageNumber, @PageLimit;");
                    stringBuilder.Append(" SELECT FOUND_ROWS();");
                }
                var param = new
                {
                    PageNumber = ticketsFilter.PageNumber,
                    PageLimit = ticketsFilter.PageLimit,
                    SearchTerm = "%" + ticketsFilter.SearchTerm + "%",
                    IncidentIds = incidentIds,
                    Status = RecordStatus.Active
                };

                isConnected = OpenConnection();
                List<TicketsDBO> lstIncidents = new List<TicketsDBO>();
                // Paged results read the page and then the total from two result sets. Unpaged
                // results count the returned list itself.
                if (ticketsFilter.PageNumber > 0 || ticketsFilter.PageLimit > 0)
                {
                    var result = _conn.QueryMultiple(stringBuilder.ToString(), param);
                    lstIncidents = result.Read<TicketsDBO>().ToList();
                    recordCount = result.Read<int>().Single();
                }
                else
                {
                    lstIncidents = _conn.Query<TicketsDBO>(stringBuilder.ToString(), buffered: true, param: param).ToList();
                    // Here, unlike the dashboard method, `recordCount` equals the number of
                    // returned rows when no paging is requested.
                    recordCount = lstIncidents.Count;
                }

                return lstIncidents;

            }
            finally
            {
                this.CloseConnection(isConnected);
            }
        }
        /// <summary>
        /// To return db column for database
        /// </summary>
        /// <param name="sortColumn">para db name</param>
        /// <returns>string</returns>
        private string ReturnDBColumn(string sortColumn)
        {
            // Translates a ticket property name into the SQL expression to sort by. The
            // comparisons are exact and case-sensitive, so "createdOn" falls through to the
            // default.
            string dBColumn = string.Empty;
            if (sortColumn == "CreatedBy")
            {
                dBColumn = "u.display_name";
            }
            else if (sortColumn == "Status")
            {
                dBColumn = "i.status";
            }
            else if (sortColumn == "CreatedOn")
            {
                dBColumn = "i.created";
            }
            else if (sortColumn == "ModifiedOn")
            {
                dBColumn = "i.modified";
            }
            else if (sortColumn == "TicketStatus")
            {
                dBColumn = "ts.name";
            }
            else if (sortColumn == "ResolvedOn")
            {
                dBColumn = "i.resolved_on";
            }
            else if (sortColumn == "Severity")
            {
                // Severity is sorted as text, so, for example, "10" sorts before "2".
                dBColumn = "CAST(i.severity AS CHAR)";
            }
            else if (sortColumn == "TicketDescription")
            {
                dBColumn = "i.incident_description";
            }
            else
            {
                // Any unrecognised name, including null, sorts by creation time, so the method
                // never returns an empty string.
                dBColumn = "i.created";
            }

            return dBColumn;
        }

        /// <summary>
        /// Returns the answer given for one active checklist question on one ticket, or null when
        /// there is none. With several matching responses, whichever row the database returns first
        /// is used.
        /// </summary>
        public string GetChecklistAnswersByQuestion(string question, int ticketId)
        {
            bool isConnected = false;
            try
            {
                int status = 1;
                string sqlQuery = @"SELECT cr.answer 
                                    FROM checklist_reponses AS cr INNER JOIN checklists AS c ON c.id = cr.checklist_id 
                                    WHERE cr.incident_id = @ticketId AND c.question = @question AND c.status = 1;";
                // The query compares `c.status` with the literal 1, so the `status` entry is never
                // bound in the SQL.
                var param = new { ticketId = ticketId, question = question, status = status };
                isConnected = OpenConnection();
                return _conn.Query<string>(sqlQuery, param).FirstOrDefault();
            }
            finally
            {
                this.CloseConnection(isConnected);
            }
        }

        /// <summary>
        /// Lists every assignee/organisation pair that has at least one incident with status 1,
        /// ordered by assignee. The callers feed each pair into the per-user queries below.
        /// </summary>
        public List<AssignedToUserDBO> GetDistinctAssignedToUsersFromIncidents()
        {
            bool isConnected = false;
            try
            {
                // `DISTINCT` applies to the whole selected row, not only to `assigned_to`, so a
                // user assigned incidents in two organisations yields two rows.
                string sqlQuery = @"SELECT DISTINCT(assigned_to) as AssignedToUser,
                                        organisation_id as OrganisationId 
                                        FROM incidents 
                                        WHERE assigned_to IS NOT NULL 
                                        AND status = @status 
                                        AND assigned_to IS NOT NULL
                                        ORDER BY assigned_to;";
                isConnected = OpenConnection();
                var param = new { status = 1 };
                return _conn.Query<AssignedToUserDBO>(sqlQuery, param).ToList();
            }
            finally
            {
                this.CloseConnection(isConnected);
            }
        }

        /// <summary>
        /// Returns the active incidents of one assignee in one organisation that were resolved
        /// within the given range. The id, creation and resolution times are enough for the caller
        /// to compute resolution durations.
        /// </summary>
        public List<IncidentDBO> GetResolvedIncidentsByUserIdOrgId(AssignedToUserDBO assignedToUser, string startDateStr, string endDateStr)
        {
            bool isConnected = false;
            try
            {
                // BETWEEN is inclusive at both ends. If `resolved_on` holds a time and the end
                // string is only a date, MySQL compares against midnight, so incidents resolved
                // later on the end day are excluded.
                string sqlQuery = @"SELECT id AS Id, 
                                    organisation_id AS OrganisationId,  
                                    assigned_to AS AssignedToID, 
                                    created AS Created, 
                                    resolved_on AS ResolvedOn 
                                    FROM incidents 
                                    WHERE assigned_to = @AssignedTo 
                                    AND organisation_id = @OrganisationId 
                                    AND status = @Status
                                    AND resolved_on IS NOT NULL 
                                    AND resolved_on BETWEEN @StartDate AND @EndDate;";
                isConnected = OpenConnection();
                // The date bounds are passed as the caller's strings unchanged, so their format
                // must be one MySQL can compare with `resolved_on`.
                var param = new
                {
                    AssignedTo = assignedToUser.AssignedToUser,
                    OrganisationId = assignedToUser.OrganisationId,
                    StartDate = startDateStr,
                    EndDate = endDateStr,
                    Status = (int)RecordStatus.Active
                };

                return _conn.Query<IncidentDBO>(sqlQuery, param).ToList();
            }
            finally
            {
                this.CloseConnection(isConnected);
            }
        }

        /// <summary>
        /// Returns the ids of active incidents assigned to the user within the range, measured by
        /// `assigned_on` rather than by resolution time. The caller counts them.
        /// </summary>
        public List<int> GetTotalIncidentsForUserByUserIdOrgId(AssignedToUserDBO assignedToUser, string startDateStr, string endDateStr)
        {
            bool isConnected = false;
            try
            {
                // Incidents never assigned have a null `assigned_on` and are excluded.
                string sqlQuery = @"SELECT id
                                    FROM incidents 
                                    WHERE assigned_to = @AssignedTo 
                                    AND organisation_id = @OrganisationId
                                    AND status = @Status
                                    AND assigned_on IS NOT NULL 
                                    AND assigned_on BETWEEN @StartDate AND @EndDate;";
                isConnected = OpenConnection();
                var param = new
                {
                    AssignedTo = assignedToUser.AssignedToUser,
                    OrganisationId = assignedToUser.OrganisationId,
                    StartDate = startDateStr,
                    EndDate = endDateStr,
                    Status = (int)RecordStatus.Active
                };

                // Returns an empty list when no assignments fall in the range.
                return _conn.Query<int>(sqlQuery, param).ToList();
            }
            finally
            {
                this.CloseConnection(isConnected);
            }
        }

        /// <summary>
        /// Inserts one field-staff statistics row for the previous calendar month and returns its
        /// new auto-increment id. The creation time, month and year are overwritten on the passed
        /// object, so the caller's values for those fields are ignored and the object is changed.
        /// </summary>
        public int AddFieldstaffStats(FieldStaffStats fieldStaffStats)
        {
            bool isConnected = false;
            try
            {
                fieldStaffStats.CreatedOn = DateTime.UtcNow;
                // `AddMonths(-1)` handles the year boundary. For example, when this runs in
                // January, Month becomes 12 and Year becomes the previous year, all in UTC.
                var previousMonthDateTime = DateTime.UtcNow.AddMonths(-1).Date;
                fieldStaffStats.Month = previousMonthDateTime.Month;
                fieldStaffStats.Year = previousMonthDateTime.Year;
                // `LAST_INSERT_ID()` is read in the same command and on the same connection as the
                // INSERT. It therefore returns the id generated by this insert, not one from
                // another session.
                string sqlQuery = @"INSERT INTO fieldstaff_stats(organisation_id,user_id,month,year,total_resolved_incidents,total_resolved_days,max_resolved_days,
                                    min_resolved_days,incidents_list,created_on)VALUES(@OrganisationId,@UserId,@Month,@Year,@TotalResolvedIncidents,@TotalResolvedDays,
                                    @MaxResolvedDays,@MinResolvedDays,@IncidentsList,@CreatedOn); SELECT LAST_INSERT_ID();";
                isConnected = OpenConnection();
                // The statistics object itself is the parameter source, so its property names must
                // match the @ names in the SQL.
                return _conn.ExecuteScalar<int>(sqlQuery, param: fieldStaffStats);
            }
            finally
            {
                this.CloseConnection(isConnected);
            }
        }
    }
}

/*
 * Reads checklist answers and the ticket data around them with Dapper on the shared _conn. It
 * covers the reporter's active tickets with their answers, a user's divisions matched by role,
 * answers grouped per ticket for the list's columns, single checklist and answer lookups, and the
 * distinct questions used as dynamic columns. Every method sets isOpened from OpenConnection just
 * before it queries and passes it to CloseConnection in a finally, so the connection is handed
 * back whether the query returns or throws.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using IncidentReporter.DAL.Models;

namespace IncidentReporter.DAL.Repositories
{
    public partial class IncidentsRepo
    {
        /// <summary>
        /// The active tickets that the user reported, newest first; the checklist answers of those
        /// tickets come out in checkLists, each with its ticket's id.
        /// </summary>
        public List<IncidentDBO> GetIncidentsByUserId(int userId, ref List<CheckListDetails> checkLists)
        {
            bool isOpened = false;
            try
            {
                // Both selects use the same owner and status filter, so the second returns answers
                // only for tickets in the first. The answer select inner-joins responses and
                // checklists, so a ticket with no answers appears only in the first set. Answer
                // rows are ordered by checklist id across all tickets, and the caller matches them
                // to tickets through IncidentId. The LEFT JOINs in the first select keep a ticket
                // whose organisation, status, division or location row is missing, with null
                // names.
                const string sqlQuery = @"SELECT i.id AS Id, i.incident_uid AS IncidentUid, i.organisation_id AS OrganisationId,
                                        o.organisation_name AS OrganisationName, i.incident_description AS IncidentDescription,
                                        i.created AS CreatedOn, i.modified AS ModifiedOn, i.severity AS Severity,
                                        i.incident_status AS IncidentStatus, i.incident_status_id AS IncidentStatusId,
                                        ts.name AS IncidentStatusName, ts.position AS IncidentStatusPosition,
                                        i.latitude AS Latitude, i.longitude AS Longitude, i.anonymously_reported AS AnonymouslyReported,
                                        i.division_id AS DivisionId, od.division_name AS DivisionName,
                                        i.location_id AS LocationId, l.location_name AS LocationName
                                FROM incidents i
                                LEFT JOIN organisations o ON o.id = i.organisation_id
                                LEFT JOIN incident_statuses ts ON ts.id = i.incident_status_id
                                LEFT JOIN organisation_divisions od ON od.id = i.division_id
                                LEFT JOIN incident_locations l ON l.id = i.location_id
                                WHERE i.owner_id = @UserId AND i.status = @Status
                                ORDER BY i.created DESC;

                                SELECT cr.answer AS Answer, cr.checklist_id AS CheckListId, c.question AS Question,
                                       i.id AS IncidentId, c.checklist_type AS CheckListType
                                FROM incidents i
                                JOIN checklist_reponses cr ON cr.incident_id = i.id
                                JOIN checklists c ON c.id = cr.checklist_id
                                WHERE i.owner_id = @UserId AND i.status = @Status
                                ORDER BY cr.checklist_id;";
                isOpened = OpenConnection();
                using (var multi = _conn.QueryMultiple(sqlQuery, new { UserId = userId, Status = (int)RecordStatus.Active }))
                {
                    // The reads must follow the order of the two selects in the batch: the ticket
                    // rows have to be consumed before the answer rows can be read.
                    var incidents = multi.Read<IncidentDBO>().ToList();
                    // The ref list is replaced, not appended to, and is assigned only after both
                    // reads succeed; if the query throws, the caller's list is left as it was.
                    checkLists = multi.Read<CheckListDetails>().ToList();
                    return incidents;
                }
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// The organisation's divisions in which the user holds, in division_field_staff, the role
        /// that the user has in the organisation.
        /// </summary>
        public List<int> GetDivisionIdByRoleIdUserId(int userId, int orgId)
        {
            bool isOpened = false;
            try
            {
                // The join on user_organisation matches both the organisation and role_id, so a
                // division counts only when the role recorded for it in division_field_staff
                // equals the user's role in the organisation. For example, with role 3 in the
                // organisation and staff rows of role 3 for division 10 and role 5 for division
                // 11, only 10 comes back. DISTINCT drops repeats when several staff rows match the
                // same division.
                const string sqlQuery = @"SELECT DISTINCT dfs.division_id
                                FROM division_field_staff dfs
                                JOIN organisation_divisions od ON od.id = dfs.division_id
                                JOIN user_organisation uo ON uo.user_id = dfs.user_id AND uo.organisation_id = od.organisation_id
                                                         AND uo.role_id = dfs.role_id
                                WHERE dfs.user_id = @UserId AND od.organisation_id = @OrgId AND od.status = @Status";
                isOpened = OpenConnection();
                return _conn.Query<int>(sqlQuery, new { UserId = userId, OrgId = orgId, Status = (int)RecordStatus.Active }).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// The checklist answers of the given tickets keyed by ticket id, each answer under its
        /// question as the column name.
        /// </summary>
        public Dictionary<int, List<TicketChecklistResponseDto>> GetChecklistResponseColumnData(List<int> incidentIds)
        {
            // Returning early skips the connection and keeps an empty list out of the IN clause
            // below.
            if (incidentIds == null || !incidentIds.Any())
                return new Dictionary<int, List<TicketChecklistResponseDto>>();

            bool isOpened = false;
            try
            {
                // The question text fills both ColumnName and TicketQuestion, so the answers line
                // up with the names GetDynamicColumnNamesFromChecklists returns. Ordering by
                // ticket and then display order keeps each ticket's answers in checklist order.
                const string sqlQuery = @"SELECT c.question AS ColumnName, c.question AS TicketQuestion,
                                        cr.answer AS TicketAnswer, cr.incident_id AS TicketId
                                FROM checklist_reponses cr
                                JOIN checklists c ON c.id = cr.checklist_id
                                WHERE cr.incident_id IN @IncidentIds
                                ORDER BY cr.incident_id, c.display_order, cr.checklist_id";
                isOpened = OpenConnection();
                // GroupBy keeps query order within each group, so each list stays in display
                // order. For example, rows for ticket 5 (Q1, Q2) and ticket 8 (Q1) give {5: [Q1,
                // Q2], 8: [Q1]}. A requested id with no answers gets no key, so callers must allow
                // for a missing key.
                return _conn.Query<TicketChecklistResponseDto>(sqlQuery, new { IncidentIds = incidentIds })
                            .GroupBy(r => r.TicketId)
                            .ToDictionary(g => g.Key, g => g.ToList());
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// The id of the division's active checklist with the given question; 0 when it has none.
        /// </summary>
        public int GetCheckListDescriptionIdByDivisionId(int divisionId, string question)
        {
            bool isOpened = false;
            try
            {
                // When several active checklists of the division share the question, the lowest
                // display_order wins, and the lowest id breaks ties.
                const string sqlQuery = @"SELECT id FROM checklists
                                WHERE division_id = @DivisionId AND question = @Question AND status = @Status
                                ORDER BY display_order, id LIMIT 1";
                isOpened = OpenConnection();
                // QueryFirstOrDefault<int> turns an empty result into 0.
                return _conn.QueryFirstOrDefault<int>(sqlQuery, new { DivisionId = divisionId, Question = question, Status = (int)RecordStatus.Active });
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// The ticket's answer to the given checklist; null when it has none.
        /// </summary>
        public string GetIncidentDescriptionAnswer(int incidentId, int checkListId)
        {
            bool isOpened = false;
            try
            {
                // When the ticket has several answers to the same checklist, the row with the
                // highest id is taken; no row gives null.
                const string sqlQuery = @"SELECT answer FROM checklist_reponses
                                WHERE incident_id = @IncidentId AND checklist_id = @CheckListId
                                ORDER BY id DESC LIMIT 1";
                isOpened = OpenConnection();
                return _conn.QueryFirstOrDefault<string>(sqlQuery, new { IncidentId = incidentId, CheckListId = checkListId });
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// The distinct questions of the active checklists of the organisation's active divisions,
        /// in checklist order: the ticket list's dynamic columns.
        /// </summary>
        public async Task<List<string>> GetDynamicColumnNamesFromChecklists(int orgId)
        {
            bool isOpened = false;
            try
            {
                // Grouping by question merges the same question asked in several divisions into
                // one column. Each group is placed by its smallest display_order, then by its
                // smallest id, so a question at order 1 in one division and order 3 in another
                // sorts as order 1. Null and empty questions are left out so no blank column
                // appears.
                const string sqlQuery = @"SELECT c.question
                                FROM checklists c
                                JOIN organisation_divisions od ON od.id = c.division_id
                                WHERE od.organisation_id = @OrgId AND od.status = @Status AND c.status = @Status
                                  AND c.question IS NOT NULL AND c.question <> ''
                                GROUP BY c.question
                                ORDER BY MIN(c.display_order), MIN(c.id)";
                isOpened = OpenConnection();
                return (await _conn.QueryAsync<string>(sqlQuery, new { OrgId = orgId, Status = (int)RecordStatus.Active })).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
    }
}

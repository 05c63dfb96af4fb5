/*
 * Reads and soft-deletes the batch side of course data in MySQL through Dapper: batches, their
 * participants, their faculty links and their sites. Every method follows the same pattern. It
 * builds SQL with parameters, opens the shared _conn through OpenConnection, runs one query or
 * command, and hands the flag OpenConnection returned to CloseConnection in a finally block.
 * Deletes never remove rows; they set the row's status to inactive and stamp modified_on with UTC
 * time and modified_by. GetAllBatches is the most involved method: it assembles a filtered,
 * searched, sorted and optionally paged listing, and uses ReturnBatchesDBColumnName to turn
 * caller-supplied sort names into SQL expressions.
 */
using MySql.Data.MySqlClient;
using Dapper;
using IncidentReporter.DAL.Models;
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;

namespace IncidentReporter.DAL.Repositories
{
    public partial class CoursesRepo : BaseRepo
    {
        #region Client APIs
        /// <summary>
        /// Method to get batch participant user by participant name
        /// </summary>
        /// <param name="batchId"></param>
        /// <param name="participantName"></param>
        /// <returns></returns>
        public BatchParticipantsDBO GetBatchParticipantByPaticipantNameAndBatchId(int batchId, string participantName)
        {
            // Starts false so that if anything throws before OpenConnection returns, the finally
            // block hands false to CloseConnection.
            bool connIsNew = false;
            try
            {
                // The AS aliases match the BatchParticipantsDBO property names so Dapper can map
                // each column by name. Only active rows (status = 1) whose stored participant_name
                // equals the given text exactly are matched.
                string query = "SELECT id AS Id,\r\n" +
                                    "batch_id AS BatchId,\r\n" +
                                    "user_id AS UserId,\r\n" +
                                    "created_on AS CreatedOn,\r\n" +
                                    "created_by AS CreatedBy,\r\n" +
                                    "modified_on AS ModifiedOn,\r\n" +
                                    "modified_by AS ModifiedBy,\r\n" +
                                    "batch_status AS BatchStatus,\r\n" +
                                    "is_additional_participant AS IsAdditionalParticipant,\r\n" +
                                    "attendance_marked_on AS AttendanceMarkedOn,\r\n" +
                                    "attendance_marked_by AS AttendanceMarkedBy,\r\n" +
                                    "attendance AS Attendance,\r\n" +
                                    "status AS Status\r\n" +
                                "FROM batch_participants\r\n" +
                                "WHERE batch_id = @batchId AND participant_name = @participantName AND status = 1;";
                // The flag from OpenConnection is kept so the finally block can pass it back to
                // CloseConnection.
                connIsNew = OpenConnection();
                // FirstOrDefault returns null when nothing matches. If the same name appears twice
                // in the batch, it returns whichever row MySQL yields first, since the query has
                // no ORDER BY.
                return _conn.Query<BatchParticipantsDBO>(query,
                                                        new
                                                        {
                                                            batchId = batchId,
                                                            participantName = participantName
                                                        }).FirstOrDefault();
            }
            finally
            {
                // Runs whether the query succeeded or threw, so the close step is never skipped.
                CloseConnection(connIsNew);
            }
        }

        /// <summary>
        /// Method to get batch participants by batch participants Ids
        /// </summary>
        /// <param name="batchParticipantsId"></param>
        /// <returns></returns>
        public List<BatchParticipantsDBO> GetBatchParticipantsById(List<int> batchParticipantsId)
        {
            // Same open/close flag pattern as the other methods.
            bool connIsNew = false;
            try
            {
                // Dapper expands the list parameter after IN into one placeholder per element.
                // There is no status filter, so soft-deleted participants are returned as well as
                // active ones.
                string query = "SELECT id AS Id,\r\n" +
                                    "batch_id AS BatchId,\r\n" +
                                    "user_id AS UserId,\r\n" +
                                    "batch_status AS BatchStatus,\r\n" +
                                    "created_on AS CreatedOn,\r\n" +
                                    "created_by AS CreatedBy,\r\n" +
                                    "modified_on AS ModifiedOn,\r\n" +
                                    "modified_by AS ModifiedBy,\r\n" +
                                    "status AS Status\r\n" +
                                "FROM batch_participants WHERE id IN @batchParticipantsId;";
                connIsNew = OpenConnection();
                // Rows come back in whatever order MySQL produces; the result is not aligned with
                // the order of the input ids.
                return _conn.Query<BatchParticipantsDBO>(query,
                                                        new
                                                        {
                                                            batchParticipantsId = batchParticipantsId
                                                        }).ToList();
            }
            finally
            {
                CloseConnection(connIsNew);
            }
        }

        /// <summary>
        /// Method to get batch faculty user by userId and batch Id
        /// </summary>
        /// <param name="batchId"></param>
        /// <param name="userId"></param>
        /// <returns></returns>
        public BatchFacultiesDBO GetBatchFacultyByUserIdAndBatchId(int batchId, int userId)
        {
            bool connIsNew = false;
            try
            {
                // The given userId is compared with both user_id and organisation_faculties_id, so
                // a row matches when either column holds that number. Only active faculty links of
                // the given batch count.
                string query = "SELECT id AS Id,\r\n" +
                                    "batch_id AS BatchId,\r\n" +
                                    "user_id AS UserId,\r\n" +
                                    "created_on AS CreatedOn,\r\n" +
                                    "created_by AS CreatedBy,\r\n" +
                                    "modified_on AS ModifiedOn,\r\n" +
                                    "modified_by AS ModifiedBy,\r\n" +
                                    "status AS Status\r\n" +
                                "FROM batch_faculties bf\r\n" +
                                "WHERE bf.batch_id = @batchId AND (bf.user_id = @userId  OR bf.organisation_faculties_id = @userId) AND bf.status = 1;";
                connIsNew = OpenConnection();
                // Returns null when neither column matches; otherwise the first matching row.
                return _conn.Query<BatchFacultiesDBO>(query,
                                                        new
                                                        {
                                                            batchId = batchId,
                                                            userId = userId
                                                        }).FirstOrDefault();
            }
            finally
            {
                CloseConnection(connIsNew);
            }
        }

        /// <summary>
        /// Method to get batch faculty userIds by batch Id
        /// </summary>
        /// <param name="batchId"></param>
        /// <returns></returns>
        public List<int> GetBatchFacultyUserIdsByBatchId(int batchId)
        {
            bool connIsNew = false;
            try
            {
                // Returns one user_id per active faculty row of the batch. The same user appears
                // twice if linked twice, because there is no DISTINCT.
                string query = @"SELECT user_id 
                         FROM batch_faculties 
                         WHERE batch_id = @batchId AND status = 1";
                connIsNew = OpenConnection();
                return _conn.Query<int>(query,
                                                        new
                                                        {
                                                            batchId = batchId
                                                        }).ToList();
            }
            finally
            {
                CloseConnection(connIsNew);
            }
        }

        /// <summary>
        /// Method to get batch faculty by id and batch Id
        /// </summary>
        /// <param name="batchId"></param>
        /// <param name="batchFacultyId"></param>
        /// <returns></returns>
        public BatchFacultiesDBO GetBatchFacultyByIdAndBatchId(int batchId, int batchFacultyId)
        {
            bool connIsNew = false;
            try
            {
                // The row must have this id and also belong to the given batch and be active. A
                // valid id from another batch therefore yields null.
                string query = "SELECT id AS Id,\r\n" +
                                    "batch_id AS BatchId,\r\n" +
                                    "user_id AS UserId,\r\n" +
                                    "created_on AS CreatedOn,\r\n" +
                                    "created_by AS CreatedBy,\r\n" +
                                    "modified_on AS ModifiedOn,\r\n" +
                                    "modified_by AS ModifiedBy,\r\n" +
                                    "status AS Status\r\n" +
                                "FROM batch_faculties bf\r\n" +
                                "WHERE bf.batch_id = @batchId AND bf.id = @batchFacultyId AND bf.status = 1;";
                connIsNew = OpenConnection();
                return _conn.Query<BatchFacultiesDBO>(query,
                                                        new
                                                        {
                                                            batchId = batchId,
                                                            batchFacultyId = batchFacultyId
                                                        }).FirstOrDefault();
            }
            finally
            {
                CloseConnection(connIsNew);
            }
        }

        /// <summary>
        /// Method to find faculty by faculty name
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="userName"></param>
        /// <returns></returns>
        public OrganisationFacultyDBO GetBatchFacultyByFacultyName(int orgId, string userName)
        {
            bool connIsNew = false;
            try
            {
                // Exact match on faculty_name within the organisation. There is no status filter,
                // so inactive faculty records can be returned.
                string query = "SELECT id AS Id,\r\n" +
                                    "faculty_name AS FacultyName,\r\n" +
                                    "organisation_id AS OrganisationId,\r\n" +
                                    "status AS Status,\r\n" +
                                    "created_on AS CreatedOn,\r\n" +
                                    "modified_on AS ModifiedOn\r\n" +
                                "FROM organisation_faculties WHERE organisation_id = @orgId AND faculty_name = @userName;";
                connIsNew = OpenConnection();
                return _conn.Query<OrganisationFacultyDBO>(query,
                                                        new
                                                        {
                                                            orgId = orgId,
                                                            userName = userName
                                                        }).FirstOrDefault();
            }
            finally
            {
                CloseConnection(connIsNew);
            }
        }

        /// <summary>
        /// This method is used remove batch participant by id and batch Id
        /// </summary>
        /// <param name="batchParticipant"></param>
        /// <returns></returns>
        public int DeleteBatchParticipantByIdAndBatchId(BatchParticipantsDBO batchParticipant)
        {
            bool connIsNew = false;
            try
            {
                // Soft delete: status becomes 0 and the audit columns are updated. The WHERE uses
                // only the row id; the entity's BatchId is not part of the condition.
                string query = "UPDATE batch_participants\r\n" +
                                "SET\r\n" +
                                    "modified_on = @modifiedOn,\r\n" +
                                    "modified_by = @modifiedBy,\r\n" +
                                    "status = 0\r\n" +
                                "WHERE id = @batchParticipantId;";
                connIsNew = OpenConnection();
                // Returns the affected row count: 0 when the id does not exist, 1 otherwise.
                // modified_on is always the current UTC time, not the entity's ModifiedOn.
                return _conn.Execute(query,
                                        new
                                        {
                                            modifiedOn = DateTime.UtcNow,
                                            modifiedBy = batchParticipant.ModifiedBy,
                                            batchParticipantId = batchParticipant.Id
                                        });
            }
            finally
            {
                CloseConnection(connIsNew);
            }
        }

        /// <summary>
        /// This method is used remove batch participants
        /// </summary>
        /// <param name="batchParticipants"></param>
        /// <param name="transaction"></param>
        /// <returns></returns>
        public int DeleteBatchParticipants(List<BatchParticipantsDBO> batchParticipants, MySqlTransaction transaction = null)
        {
            // Returning early avoids building "IN ()" with nothing inside, which MySQL rejects as
            // a syntax error.
            if (batchParticipants == null || batchParticipants.Count == 0)
            {
                return 0;
            }

            bool connIsNew = false;
            try
            {
                // Only the prefix; the parenthesised list of id placeholders is appended below.
                string query = @"UPDATE batch_participants SET status = 0, modified_on = @ModifiedOn, modified_by = @ModifiedBy WHERE id IN ";
                var ids = new List<string>();
                var parameters = new DynamicParameters();

                // Each participant gets its own numbered parameter, so the list is bound by value
                // rather than spliced into the SQL text.
                int count = 0;
                foreach (var bp in batchParticipants)
                {
                    // For three participants the keys are @Id0, @Id1 and @Id2.
                    var key = $"@Id{count}";
                    ids.Add(key);
                    parameters.Add(key, bp.Id);
                    count++;
                }

                parameters.Add("@ModifiedOn", DateTime.UtcNow);
                // One modifier is written to every row, taken from the first element; the
                // ModifiedBy values of the other elements are ignored.
                parameters.Add("@ModifiedBy", batchParticipants.First().ModifiedBy);

                // For three participants this yields "...WHERE id IN (@Id0, @Id1, @Id2);".
                string sqlIn = $"{query}({string.Join(", ", ids)});";

                // When a transaction is supplied, this method does not open the connection; the
                // caller must already have _conn open with that transaction.
                if (transaction is null)
                {
                    connIsNew = OpenConnection();
                }

                // Passing the transaction makes the update part of the caller's unit of work; with
                // null it runs on its own.
                return _conn.Execute(sqlIn, parameters, transaction);
            }
            finally
            {
                // With a caller's transaction, connIsNew is still false here, so the caller's
                // connection is handed back with false.
                CloseConnection(connIsNew);
            }
        }

        /// <summary>
        /// This method is used to fetch all batches
        /// </summary>
        /// <param name="batchFilters"></param>
        /// <param name="recordCount"></param>
        /// <returns></returns>
        public List<CourseBatchesDBO> GetAllBatches(BatchFilters batchFilters, out int recordCount)
        {
            bool connIsNew = false;
            try
            {
                // The SQL is assembled piece by piece: the select head, one optional condition per
                // filter, then grouping, ordering and paging.
                StringBuilder query = new StringBuilder();
                // Paging is on if either PageNumber or PageLimit is positive. The same test is
                // repeated below for LIMIT and for how results are read, so all three places must
                // stay in step.
                if (batchFilters.PageNumber > 0 || batchFilters.PageLimit > 0)
                {
                    // SQL_CALC_FOUND_ROWS makes MySQL remember how many rows the query would
                    // return without LIMIT, for the FOUND_ROWS() statement appended later.
                    query.Append("SELECT SQL_CALC_FOUND_ROWS ");
                }
                else
                {
                    query.Append("SELECT ");
                }
                // FacultyUserName joins the trimmed user name and external trainer name. For user
                // "A" and trainer "B" it is "A, B"; with only one, that one; with neither, NULL.
                // NumberOfRegistration is a correlated subquery, so the fan-out from the
                // participant, site and faculty joins does not inflate it.
                query.Append(" cb.id as Id, \r\n" +
                            "cb.course_id as CourseId, \r\n" +
                            "cb.batch_name as BatchName, \r\n" +
                            "cb.start_date as StartDate, \r\n" +
                            "cb.batch_status as BatchStatus, \r\n" +
                            "cb.created_on as CreatedOn, \r\n" +
                            "cb.created_by as CreatedBy, \r\n" +
                            "cb.modified_on as ModifiedOn, \r\n" +
                            "cb.modified_by as ModifiedBy,\r\n" +
                            "cb.location AS Location,\r\n" +
                            "bf.user_id AS FacultyUserId,\r\n" +
                            "CASE\r\n" +
                            "WHEN TRIM(COALESCE(u.display_name, '')) <> '' \r\n" +
                                 "AND TRIM(COALESCE(cb.external_trainer_name, '')) <> ''\r\n" +
                                "THEN CONCAT(TRIM(u.display_name), ', ', TRIM(cb.external_trainer_name))\r\n" +

                            "WHEN TRIM(COALESCE(u.display_name, '')) <> ''\r\n" +
                                "THEN TRIM(u.display_name)\r\n" +

                            "WHEN TRIM(COALESCE(cb.external_trainer_name, '')) <> ''\r\n" +
                                "THEN TRIM(cb.external_trainer_name)\r\n" +

                            "ELSE NULL   -- or '' if you prefer empty string\r\n" +
                            "END AS FacultyUserName,\r\n" +

                            "c.course_name AS CourseName,\r\n" +
                            "c.is_online_training AS IsOnlineTraining,\r\n" +
                            "c.course_hrs AS Duration,\r\n" +
                            "cb.status as Status,\r\n" +
                            "cb.external_trainer_name    AS ExternalTrainerName,\r\n" +
                            "cb.external_trainer_company AS ExternalTrainerCompany,\r\n" +
                            "(SELECT COUNT(*) FROM batch_participants WHERE batch_id = cb.id AND status = 1) as NumberOfRegistration\r\n" +
                            "FROM course_batches as cb \r\n" +
                            "LEFT JOIN batch_participants bp ON bp.batch_id = cb.id AND bp.status = @Status\r\n" +
                            "JOIN courses as c on c.id = cb.course_id\r\n" +
                            "JOIN organisations as o on o.id = c.organisation_id\r\n" +
                            "LEFT JOIN batch_sites bs ON cb.id = bs.batch_id\r\n" +
                            "LEFT JOIN batch_faculties AS bf ON bf.batch_id = cb.Id AND bf.status = 1\r\n" +
                            "LEFT JOIN users AS u ON u.id = bf.user_id AND u.status = 1\r\n" +
                            "WHERE c.organisation_id IN @OrgId AND cb.status = @Status AND c.status = @Status ");

                // The date range is applied only when both dates are set and not
                // DateTime.MinValue. A FromDate without a ToDate adds no date condition at all.
                // Both bounds are inclusive.
                if (batchFilters.FromDate != null && batchFilters.FromDate != DateTime.MinValue)
                {
                    if (batchFilters.ToDate != null && batchFilters.ToDate != DateTime.MinValue)
                    {
                        query.Append(" AND cb.start_date >= @FromDate AND cb.start_date <= @ToDate ");
                    }
                }

                // Empty lists are skipped, because Dapper would otherwise have to expand an IN
                // list with no values.
                if (batchFilters.CourseId != null && batchFilters.CourseId.Any() == true)
                {
                    query.Append(" AND cb.course_id IN @CourseId ");
                }

                // bs comes from a LEFT JOIN, but this condition drops batches with no site row in
                // the list, so it acts as a required match.
                if (batchFilters.SiteId != null && batchFilters.SiteId.Any() == true)
                {
                    query.Append(" AND bs.site_id IN @SiteId ");
                }

                // Keeps batches with at least one active faculty row whose user is in the list.
                if (batchFilters.FacultyUserId != null && batchFilters.FacultyUserId.Any() == true)
                {
                    query.Append(" AND bf.user_id IN @FacultyUserId ");
                }

                // Applied only when the nullable flag has a value; null means online and offline
                // courses both appear.
                if (batchFilters.IsOnlineTraining.HasValue)
                {
                    query.Append(" AND c.is_online_training = @IsOnlineTraining ");
                }

                // Filters on the LEFT-joined active participants, so a batch survives only if one
                // of its active participants is among UserIds.
                if (batchFilters.UserIds != null && batchFilters.UserIds.Any() == true)
                {
                    query.Append(" AND bp.user_id IN @UserIds ");
                }

                // EXISTS checks for an active participant with an active department link in the
                // list. It does not add joined rows, so it cannot multiply the batch rows.
                if (batchFilters.DepartmentIds != null && batchFilters.DepartmentIds.Any() == true)
                {
                    query.Append(" AND EXISTS (\r\n" +
                                "SELECT 1 \r\n" +
                                "FROM batch_participants bp_dept\r\n" +
                                "INNER JOIN user_departments ud ON bp_dept.user_id = ud.user_id\r\n" +
                                "WHERE bp_dept.batch_id = cb.id\r\n" +
                                  "AND bp_dept.status = @Status\r\n" +
                                  "AND ud.department_id IN @DepartmentIds\r\n" +
                                  "AND ud.status = @Status\r\n" +
                            ") ");
                }

                // The search is skipped for null, empty or whitespace-only text. The parameter
                // below is still built as "%%" in that case, but nothing uses it.
                if (!string.IsNullOrWhiteSpace(batchFilters.SearchTerm))
                {
                    query.Append(" AND ");
                    string batchName = " cb.batch_name LIKE @SearchTerm ";
                    string batchStatus = " OR cb.batch_status LIKE @SearchTerm ";
                    // The start date is formatted as day, abbreviated month, four-digit year and
                    // 12-hour time before matching, so the search works against that display form,
                    // not the stored value.
                    string startdate = " OR date_format(cb.start_date,'%d-%b-%Y %r') LIKE @SearchTerm";
                    // The count is matched as text, so searching "1" matches batches with 1, 10 or
                    // 21 registrations.
                    string numberOfRegistration = "OR (SELECT COUNT(*) FROM batch_participants bp WHERE bp.batch_id = cb.id AND bp.status = 1) LIKE @SearchTerm";
                    string facultyuserName = " OR u.display_name LIKE @SearchTerm ";
                    string externalTrainerName = " OR cb.external_trainer_name LIKE @SearchTerm";
                    string ExternalTrainerCompany = " OR cb.external_trainer_company LIKE @SearchTerm";
                    string duration = " OR c.course_hrs LIKE @SearchTerm";
                    // The OR alternatives are wrapped in one pair of parentheses so that they
                    // combine with the earlier AND conditions as a single term; without them, any
                    // OR branch alone could match rows from other organisations.
                    string search = "(" + batchName + " " + batchStatus + " " + startdate + " " + numberOfRegistration + " " + facultyuserName + " " + externalTrainerName + " " + ExternalTrainerCompany + " " + duration + ")";
                    query.Append(search);
                }

                // Collapses the multiplied join rows back to one row per batch id. The column list
                // starts with a space, and the ORDER BY text appended next relies on that.
                query.Append(" GROUP BY cb.id, cb.batch_name, cb.start_date, cb.batch_status, cb.created_on, cb.created_by, cb.modified_on, cb.modified_by, cb.status ");

                // Custom sorting needs both lists, with at least one order entry; otherwise the
                // newest-created batches come first.
                if (batchFilters.SortingColumn != null && batchFilters.SortingOrder != null && batchFilters.SortingOrder.Any() == true)
                {
                    string columnName = string.Empty;
                    string columnValue = string.Empty;
                    string dbName = string.Empty;
                    string sortData = string.Empty;
                    bool isFirstSort = true;
                    // SortingColumn is indexed by the same i as SortingOrder, so it must have at
                    // least as many entries or this loop throws.
                    for (int i = 0; i < batchFilters.SortingOrder.Count; i++)
                    {
                        columnName = batchFilters.SortingColumn[i].ToString();
                        columnValue = batchFilters.SortingOrder[i]?.ToString() ?? string.Empty;
                        // Only names known to ReturnBatchesDBColumnName produce SQL. Unknown names
                        // return an empty string and are skipped, so caller text is never appended
                        // as a column. If no entry maps, no ORDER BY is written at all.
                        dbName = ReturnBatchesDBColumnName(columnName);
                        if (!string.IsNullOrWhiteSpace(dbName))
                        {
                            // Any value other than "desc" (trimmed, any case), including empty or
                            // null, sorts ascending.
                            sortData = dbName + " " + (string.Equals(columnValue.Trim(), "desc", StringComparison.OrdinalIgnoreCase) ? "desc" : "asc");
                            if (isFirstSort)
                            {
                                // The first usable column opens the clause; each later one is
                                // appended after a comma, keeping the caller's priority order.
                                query.Append("ORDER BY " + sortData);
                                isFirstSort = false;
                            }
                            else
                            {
                                query.Append(" , " + sortData);
                            }
                        }
                    }
                }
                else
                {
                    query.Append(" ORDER BY cb.created_on desc");
                }

                // MySQL's two-argument LIMIT reads offset then count, so PageNumber is used as the
                // number of rows skipped. PageNumber 20 with PageLimit 10 returns rows 21 to 30.
                if (batchFilters.PageNumber > 0 || batchFilters.PageLimit > 0)
                {
                    query.Append(" LIMIT @PageNumber, @PageLimit; ");
                    // A second statement in the same batch; it returns the row count the first
                    // would have had without LIMIT.
                    query.Append(" SELECT FOUND_ROWS();");
                }

                // One parameter object serves every combination of filters. Status is the fixed
                // active value 1 used throughout the SQL, and SearchTerm is wrapped in % for a
                // substring match.
                var parameters = new
                {
                    CourseId = batchFilters.CourseId,
                    OrgId = batchFilters.OrgId,
                    PageNumber = batchFilters.PageNumber,
                    PageLimit = batchFilters.PageLimit,
                    Status = 1,
                    SiteId = batchFilters.SiteId,
                    FromDate = batchFilters.FromDate,
                    ToDate = batchFilters.ToDate,
                    FacultyUserId = batchFilters.FacultyUserId,
                    IsOnlineTraining = batchFilters.IsOnlineTraining,
                    UserIds = batchFilters.UserIds,
                    DepartmentIds = batchFilters.DepartmentIds,
                    SearchTerm = "%" + batchFilters.SearchTerm + "%"
                };

                connIsNew = OpenConnection();
                if (batchFilters.PageNumber > 0 || batchFilters.PageLimit > 0)
                {
                    // The paged SQL holds two statements, so their result sets must be read in
                    // order: first the rows, then the total.
                    var reader = _conn.QueryMultiple(query.ToString(), parameters);

                    List<CourseBatchesDBO> batches = reader.Read<CourseBatchesDBO>().ToList();
                    // Single expects exactly one value, which FOUND_ROWS() always returns. After
                    // GROUP BY it is the number of batches, not of joined rows.
                    recordCount = reader.Read<int>().Single();

                    return batches;
                }
                else
                {
                    // Unpaged calls report 0 rather than the list length; callers wanting a count
                    // must use the list itself.
                    recordCount = 0;
                    return _conn.Query<CourseBatchesDBO>(query.ToString(), parameters).ToList();
                }
            }
            finally
            {
                CloseConnection(connIsNew);
            }
        }

        /// <summary>
        /// This method is used to return batch column as per user's input
        /// </summary>
        /// <param name="sortColumn"></param>
        /// <returns></returns>
        private string ReturnBatchesDBColumnName(string sortColumn)
        {
            // The empty default tells the caller the name is not sortable.
            string dbName = string.Empty;
            if (sortColumn == "BatchName")
            {
                dbName = "cb.batch_name";
            }
            else if (sortColumn == "StartDate")
            {
                dbName = "cb.start_date";
            }
            else if (sortColumn == "BatchStatus")
            {
                // Remaps stored statuses for ordering: 2 sorts as 1, 1 as 2, 3 and 4 keep their
                // values, and anything else as 0. Ascending order is therefore 0, then status 2,
                // then 1, 3 and 4.
                dbName = "CASE WHEN cb.batch_status = 2"
                        + " THEN 1"
                        + " WHEN cb.batch_status = 1"
                        + " THEN 2"
                        + " WHEN cb.batch_status = 4"
                        + " THEN 4"
                        + " WHEN cb.batch_status = 3"
                        + " THEN 3"
                        + " ELSE 0"
                        + " END";
            }
            else if (sortColumn == "NumberOfRegistration")
            {
                // Refers to the select-list alias, which MySQL allows in ORDER BY, so the subquery
                // is not repeated.
                dbName = "NumberOfRegistration";
            }
            else if (sortColumn == "SiteName")
            {
                // Sorting by "SiteName" orders by the batch's location column, not by any site
                // table.
                dbName = "cb.location";
            }
            else if (sortColumn == "FacultyUser")
            {
                // Mirrors the FacultyUserName column, but without TRIM and with an empty string
                // instead of NULL as the fallback. Batches with no faculty name therefore sort as
                // empty text.
                dbName = @"CASE 
                        WHEN COALESCE(u.display_name, '') <> '' AND COALESCE(cb.external_trainer_name, '') <> ''
                             THEN CONCAT(u.display_name, ', ', cb.external_trainer_name)
                        WHEN COALESCE(u.display_name, '') <> ''
                             THEN u.display_name
                        WHEN COALESCE(cb.external_trainer_name, '') <> ''
                             THEN cb.external_trainer_name
                        ELSE ''
                   END";
            }
            else if (sortColumn == "ExternalTrainerName")
            {
                dbName = "cb.external_trainer_name";
            }
            else if (sortColumn == "ExternalTrainerCompany")
            {
                dbName = "cb.external_trainer_company";
            }
            else if (sortColumn == "Duration")
            {
                dbName = "c.course_hrs";
            }
            else if (sortColumn == "CourseName")
            {
                dbName = "c.course_name";
            }
            // Callers treat an empty result as "ignore this sort entry".
            return dbName;
        }

        /// <summary>
        /// This method is used remove batch Facualty by id and batch Id
        /// </summary>
        /// <param name="batchFaculty"></param>
        /// <returns></returns>
        public int DeleteBatchFacultyByIdAndBatchId(BatchFacultiesDBO batchFaculty)
        {
            bool connIsNew = false;
            try
            {
                // Soft delete by row id only; the entity's BatchId is not checked. Returns the
                // number of rows changed.
                string query = "UPDATE batch_faculties\r\n" +
                                "SET\r\n" +
                                    "modified_on = @modifiedOn,\r\n" +
                                    "modified_by = @modifiedBy,\r\n" +
                                    "status = 0\r\n" +
                                "WHERE id = @batchFacultyId;";
                connIsNew = OpenConnection();
                return _conn.Execute(query,
                                        new
                                        {
                                            modifiedOn = DateTime.UtcNow,
                                            modifiedBy = batchFaculty.ModifiedBy,
                                            batchFacultyId = batchFaculty.Id
                                        });

            }
            finally
            {
                CloseConnection(connIsNew);
            }
        }

        /// <summary>
        /// This method is used remove batch participants by batch id and modified by
        /// </summary>
        /// <param name="batchId"></param>
        /// <param name="modifiedBy"></param>
        /// <returns></returns>
        public int DeleteBatchParticipantByBatchId(int batchId, int modifiedBy)
        {
            bool connIsNew = false;
            try
            {
                // Marks every participant row of the batch inactive, including ones already
                // inactive, which also get fresh audit values. Returns the number of rows MySQL
                // reports as changed.
                string query = @"UPDATE batch_participants bp
                                SET bp.status = 0,
                                    bp.modified_on = @ModifiedOn,
                                    bp.modified_by = @ModifiedBy
                                WHERE bp.batch_id = @BatchId";
                connIsNew = OpenConnection();
                return _conn.Execute(query, new
                {
                    ModifiedOn = DateTime.UtcNow,
                    ModifiedBy = modifiedBy,
                    BatchId = batchId
                });
            }
            finally
            {
                CloseConnection(connIsNew);
            }
        }

        /// <summary>
        /// This method is used remove batch faculty by batch id and modified by
        /// </summary>
        /// <param name="batchId"></param>
        /// <param name="modifiedBy"></param>
        /// <returns></returns>
        public int DeleteBatchFacultiesByBatchId(int batchId, int modifiedBy)
        {
            bool connIsNew = false;
            try
            {
                // Same as the participant version, but for every faculty link of the batch.
                string query = @"UPDATE batch_faculties bf
                                SET bf.status = 0,
                                    bf.modified_on = @ModifiedOn,
                                    bf.modified_by = @ModifiedBy
                                WHERE bf.batch_id = @BatchId";
                connIsNew = OpenConnection();
                return _conn.Execute(query, new
                {
                    ModifiedOn = DateTime.UtcNow,
                    ModifiedBy = modifiedBy,
                    BatchId = batchId
                });
            }
            finally
            {
                CloseConnection(connIsNew);
            }
        }

        /// <summary>
        /// This method is used remove batch by batch id and modified by
        /// </summary>
        /// <param name="batchId"></param>
        /// <param name="modifiedBy"></param>
        /// <returns></returns>
        public int DeleteBatchByBatchId(int batchId, int modifiedBy)
        {
            bool connIsNew = false;
            try
            {
                // The inactive value comes from RecordStatus rather than a literal, unlike the
                // participant and faculty deletes above.
                string query = @"UPDATE course_batches cb
                                 SET cb.status = @Status,
                                    cb.modified_on = @ModifiedOn,
                                    cb.modified_by = @ModifiedBy
                                WHERE cb.id = @BatchId";
                connIsNew = OpenConnection();
                return _conn.Execute(query, new
                {
                    ModifiedOn = DateTime.UtcNow,
                    ModifiedBy = modifiedBy,
                    BatchId = batchId,
                    Status = (int)RecordStatus.Inactive
                });
            }
            finally
            {
                CloseConnection(connIsNew);
            }
        }

        /// <summary>
        /// Method to get batch by id and orgId
        /// </summary>
        /// <param name="batchId"></param>
        /// <param name="orgId"></param>
        /// <returns></returns>
        public CourseBatchesDBO GetBatchByIdAndOrgId(int batchId, int orgId)
        {
            bool connIsNew = false;
            try
            {
                // The join through courses limits the lookup to the given organisation. An active
                // batch of another organisation yields null, as does an inactive one.
                string query = "SELECT cb.id AS Id,\r\n" +
                                        "cb.course_id AS CourseId,\r\n" +
                                        "cb.batch_name AS BatchName,\r\n" +
                                        "cb.start_date AS StartDate,\r\n" +
                                        "cb.batch_status AS BatchStatus,\r\n" +
                                        "cb.created_on AS CreatedOn,\r\n" +
                                        "cb.created_by AS CreatedBy,\r\n" +
                                        "cb.modified_on AS ModifiedOn,\r\n" +
                                        "cb.modified_by AS ModifiedBy,\r\n" +
                                        "cb.status AS Status\r\n" +
                                    "FROM course_batches cb JOIN courses c ON c.id = cb.course_id\r\n" +
                                    "WHERE c.organisation_id = @orgId AND cb.id = @batchId AND cb.status = 1;";
                connIsNew = OpenConnection();
                return _conn.Query<CourseBatchesDBO>(query,
                                                        new
                                                        {
                                                            batchId = batchId,
                                                            orgId = orgId
                                                        }).FirstOrDefault();
            }
            finally
            {
                CloseConnection(connIsNew);
            }
        }

        /// <summary>
        /// This method is used to validate batch Ids
        /// </summary>
        /// <param name="batchIds"></param>
        /// <param name="orgId"></param>
        /// <returns></returns>
        public List<int> GetValidBatchIds(List<int> batchIds, int orgId)
        {
            bool connIsNew = false;
            try
            {
                // Returns the subset of the given ids that exist, are active and belong to the
                // organisation. For [3, 4, 9] with 9 in another organisation, the result is [3, 4]
                // in MySQL's order. Duplicate inputs come back once.
                string query = @"SELECT cb.id
                        FROM course_batches cb
                        JOIN courses c ON c.id = cb.course_id
                        WHERE c.organisation_id = @OrgId 
                          AND cb.id IN @BatchIds
                          AND cb.status = 1;";
                connIsNew = OpenConnection();
                return _conn.Query<int>(query,
                                        new
                                        {
                                            OrgId = orgId,
                                            BatchIds = batchIds
                                        }).ToList();
            }
            finally
            {
                CloseConnection(connIsNew);
            }
        }
        #endregion

        /// <summary>
        /// Shared select list and join for the single-batch lookups below. Callers append their own
        /// WHERE clause, starting with a space.
        /// </summary>
        private const string CourseBatchColumns = @"SELECT cb.id AS Id,
                                        cb.course_id AS CourseId,
                                        c.course_name AS CourseName,
                                        c.organisation_id AS OrganisationId,
                                        cb.batch_name AS BatchName,
                                        cb.start_date AS StartDate,
                                        cb.batch_status AS BatchStatus,
                                        cb.created_on AS CreatedOn,
                                        cb.created_by AS CreatedBy,
                                        cb.modified_on AS ModifiedOn,
                                        cb.modified_by AS ModifiedBy,
                                        cb.status AS Status
                                    FROM course_batches cb JOIN courses c ON c.id = cb.course_id";

        /// <summary>
        /// The active batch with this id, or null.
        /// </summary>
        public CourseBatchesDBO GetBatchById(int batchId)
        {
            bool connIsNew = false;
            try
            {
                // Unlike GetBatchByIdAndOrgId, no organisation is checked here.
                string query = CourseBatchColumns + " WHERE cb.id = @BatchId AND cb.status = 1;";
                connIsNew = OpenConnection();
                return _conn.Query<CourseBatchesDBO>(query, new { BatchId = batchId }).FirstOrDefault();
            }
            finally
            {
                CloseConnection(connIsNew);
            }
        }

        /// <summary>
        /// The active batch with this id when it belongs to the course, or null.
        /// </summary>
        public CourseBatchesDBO GetCourseBatchByIdAndCourseId(int courseId, int batchId)
        {
            bool connIsNew = false;
            try
            {
                // A batch under a different course returns null even if it is active.
                string query = CourseBatchColumns + " WHERE cb.id = @BatchId AND cb.course_id = @CourseId AND cb.status = 1;";
                connIsNew = OpenConnection();
                return _conn.Query<CourseBatchesDBO>(query, new { BatchId = batchId, CourseId = courseId }).FirstOrDefault();
            }
            finally
            {
                CloseConnection(connIsNew);
            }
        }

        /// <summary>
        /// The sites a batch is held for (its active batch_sites rows), for a batch of this
        /// organisation.
        /// </summary>
        public List<int> GetSiteIdsForBatch(int batchId, int orgId)
        {
            bool connIsNew = false;
            try
            {
                // DISTINCT collapses repeated site links. The organisation join makes a batch of
                // another organisation return an empty list. Only the link's status is checked,
                // not the batch's own status.
                string query = @"SELECT DISTINCT bs.site_id
                                 FROM batch_sites bs
                                 JOIN course_batches cb ON cb.id = bs.batch_id
                                 JOIN courses c ON c.id = cb.course_id
                                 WHERE bs.batch_id = @BatchId
                                   AND c.organisation_id = @OrgId
                                   AND bs.status = 1;";
                connIsNew = OpenConnection();
                return _conn.Query<int>(query, new { BatchId = batchId, OrgId = orgId }).ToList();
            }
            finally
            {
                CloseConnection(connIsNew);
            }
        }

        /// <summary>
        /// The active participants of a batch with their names and employee codes.
        /// </summary>
        public List<BatchParticipantsDBO> GetbatchParticipantsBybatchId(int batchId)
        {
            bool connIsNew = false;
            try
            {
                // The batch and user ids are each read into two properties
                // (BatchId/CourseBatchesId, UserId/ParticipantId), so either name is filled. The
                // account's name and employee number take precedence over the stored
                // participant_name and emp_code, and the LEFT JOIN keeps participants without a
                // user row.
                string query = @"SELECT bp.id AS Id,
                                        bp.batch_id AS BatchId,
                                        bp.batch_id AS CourseBatchesId,
                                        bp.user_id AS UserId,
                                        bp.user_id AS ParticipantId,
                                        bp.participant_course_status AS ParticipantCourseStatus,
                                        COALESCE(u.display_name, bp.participant_name) AS ParticipantName,
                                        COALESCE(u.employee_number, bp.emp_code) AS EmpCode,
                                        bp.attendance AS Attendance,
                                        bp.attendance_marked_by AS AttendanceMarkedBy,
                                        bp.attendance_marked_on AS AttendanceMarkedOn,
                                        bp.is_additional_participant AS IsAdditionalParticipant,
                                        bp.created_on AS CreatedOn,
                                        bp.created_by AS CreatedBy,
                                        bp.modified_on AS ModifiedOn,
                                        bp.modified_by AS ModifiedBy,
                                        bp.status AS Status
                                 FROM batch_participants bp
                                 LEFT JOIN users u ON u.id = bp.user_id
                                 WHERE bp.batch_id = @BatchId
                                   AND bp.status = 1
                                 ORDER BY bp.id;";
                connIsNew = OpenConnection();
                return _conn.Query<BatchParticipantsDBO>(query, new { BatchId = batchId }).ToList();
            }
            finally
            {
                CloseConnection(connIsNew);
            }
        }

        /// <summary>
        /// Adds the participants to their batches in one statement per row; returns the rows
        /// written. A row without BatchId uses CourseBatchesId, one without UserId uses
        /// ParticipantId, and a row without a status is active.
        /// </summary>
        public int BulkAddBatchParticipants(List<BatchParticipantsDBO> batchParticipants)
        {
            // Null or empty input writes nothing and returns 0 without touching the connection.
            if (batchParticipants == null || !batchParticipants.Any()) return 0;

            bool connIsNew = false;
            try
            {
                string query = @"INSERT INTO batch_participants
                                    (batch_id, user_id, participant_course_status, participant_name, emp_code,
                                     is_additional_participant, created_on, created_by, modified_on, modified_by, status)
                                 VALUES
                                    (@BatchId, @UserId, @ParticipantCourseStatus, @ParticipantName, @EmpCode,
                                     @IsAdditionalParticipant, @CreatedOn, @CreatedBy, @ModifiedOn, @ModifiedBy, @Status);";
                // One timestamp for the whole call, so all defaulted rows share the same created
                // and modified time.
                var now = DateTime.UtcNow;
                // UserId is kept when nonzero or when ParticipantId is 0; otherwise ParticipantId
                // is used. UserId null with ParticipantId 7 gives 7. UserId 5 with ParticipantId 7
                // gives 5. Null with 0 stays null. ModifiedBy falls back to CreatedBy, and a zero
                // Status becomes 1.
                var rows = batchParticipants.Select(p => new
                {
                    BatchId = p.BatchId != 0 ? p.BatchId : p.CourseBatchesId,
                    UserId = p.UserId.GetValueOrDefault() != 0 || p.ParticipantId == 0 ? p.UserId : p.ParticipantId,
                    p.ParticipantCourseStatus,
                    p.ParticipantName,
                    p.EmpCode,
                    p.IsAdditionalParticipant,
                    CreatedOn = p.CreatedOn == default(DateTime) ? now : p.CreatedOn,
                    p.CreatedBy,
                    ModifiedOn = p.ModifiedOn == default(DateTime) ? now : p.ModifiedOn,
                    ModifiedBy = p.ModifiedBy != 0 ? p.ModifiedBy : p.CreatedBy,
                    Status = p.Status != 0 ? p.Status : 1
                }).ToList();
                connIsNew = OpenConnection();
                // Given a list, Dapper runs the INSERT once per element and returns the sum of
                // affected rows. A successful call with five rows returns 5.
                return _conn.Execute(query, rows);
            }
            finally
            {
                CloseConnection(connIsNew);
            }
        }

        /// <summary>
        /// The active faculty members of a batch with their display names (read into DisplayName).
        /// </summary>
        public List<BatchFacultiesDBO> GetBatchFacultiesDisplayNameByBatchId(int batchId)
        {
            bool connIsNew = false;
            try
            {
                // The LEFT JOIN keeps faculty rows whose user is missing; their UserUid and
                // DisplayName are null, and in ascending ORDER BY MySQL places nulls first.
                string query = @"SELECT bf.id AS Id,
                                        bf.batch_id AS BatchId,
                                        bf.user_id AS UserId,
                                        u.user_uid AS UserUid,
                                        u.display_name AS DisplayName,
                                        bf.created_on AS CreatedOn,
                                        bf.created_by AS CreatedBy,
                                        bf.modified_on AS ModifiedOn,
                                        bf.modified_by AS ModifiedBy,
                                        bf.status AS Status
                                 FROM batch_faculties bf
                                 LEFT JOIN users u ON u.id = bf.user_id
                                 WHERE bf.batch_id = @BatchId
                                   AND bf.status = 1
                                 ORDER BY u.display_name;";
                connIsNew = OpenConnection();
                return _conn.Query<BatchFacultiesDBO>(query, new { BatchId = batchId }).ToList();
            }
            finally
            {
                CloseConnection(connIsNew);
            }
        }

        /// <summary>
        /// The organisation's active batches marked completed whose last change falls in the
        /// period, one row per batch site (SiteId, SiteName), for the weekly summary.
        /// </summary>
        public async System.Threading.Tasks.Task<List<CourseBatchesDBO>> GetCompletedCourseBatchesForPeriod(int orgId, DateTime fromDate, DateTime toDate)
        {
            bool connIsNew = false;
            try
            {
                // The inner join to active batch_sites repeats a batch once per site and omits
                // batches without an active site. The status is compared in upper case, so stored
                // text in any case matches. modified_on is the completion proxy, with both period
                // bounds inclusive.
                string query = @"SELECT cb.id AS Id,
                                        cb.course_id AS CourseId,
                                        c.course_name AS CourseName,
                                        c.organisation_id AS OrganisationId,
                                        cb.batch_name AS BatchName,
                                        cb.start_date AS StartDate,
                                        cb.batch_status AS BatchStatus,
                                        bs.site_id AS SiteId,
                                        il.location_name AS SiteName,
                                        cb.created_on AS CreatedOn,
                                        cb.created_by AS CreatedBy,
                                        cb.modified_on AS ModifiedOn,
                                        cb.modified_by AS ModifiedBy,
                                        cb.status AS Status
                                 FROM course_batches cb
                                 JOIN courses c ON c.id = cb.course_id
                                 JOIN batch_sites bs ON bs.batch_id = cb.id AND bs.status = 1
                                 LEFT JOIN incident_locations il ON il.id = bs.site_id
                                 WHERE c.organisation_id = @OrgId
                                   AND cb.status = 1
                                   AND UPPER(cb.batch_status) = @Completed
                                   AND cb.modified_on >= @FromDate
                                   AND cb.modified_on <= @ToDate
                                 ORDER BY cb.modified_on;";
                connIsNew = OpenConnection();
                // The awaited query finishes before the finally block runs, so the connection is
                // closed only after the rows are read. ConfigureAwait(false) lets the rest run
                // without returning to the caller's context.
                return (await _conn.QueryAsync<CourseBatchesDBO>(query, new
                {
                    OrgId = orgId,
                    Completed = BatchStatus.Completed.ToString().ToUpper(),
                    FromDate = fromDate,
                    ToDate = toDate
                }).ConfigureAwait(false)).ToList();
            }
            finally
            {
                CloseConnection(connIsNew);
            }
        }
    }
}

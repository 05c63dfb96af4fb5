/*
 * Reads and writes course batches, their participants' attendance, marks and schedule
 * confirmations, absentees batches and batch site links through Dapper over the shared MySQL
 * connection `_conn`. Methods that open the connection themselves hand the flag from
 * OpenConnection to CloseConnection in a finally block, so the close step runs even when a query
 * throws. Several methods accept a MySqlTransaction, and some open the connection only when none
 * is supplied. Other methods never open `_conn` and so need it already open. SyncBatchSites
 * computes a diff against the stored site links and delegates inserts to InsertBatchSites with the
 * same transaction.
 */
using Dapper;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    public partial class CoursesRepo : BaseRepo
    {
        /// <summary>
        /// Fetches all allocated participants for the given batch ids along with their user emails, 
        /// returning them via the optimized AllocatedParticipantDto class.
        /// </summary>
        public List<AllocatedParticipantDto> GetParticipantsByBatchIds(List<int> batchIds, int orgId)
        {

            // An empty or null id list returns an empty result without touching the database, so
            // no query is sent with an empty IN list.
            if (batchIds == null || !batchIds.Any())
                return new List<AllocatedParticipantDto>();

            // Starts false so that a throw before OpenConnection still reaches CloseConnection
            // with a flag saying nothing was opened here.
            bool isOpened = false;
            try
            {
                // The same @Status value is compared against both the batch row and the
                // participant row, so only active participants of active batches come back. The
                // LEFT JOIN on users keeps participants whose user row is missing, with Email left
                // null. The organisation filter goes through courses, so batch ids from another
                // organisation yield no rows.
                string sql = @"
                    SELECT bp.user_id AS UserId, 
                           u.email AS Email,
                           cb.id AS BatchId, 
                           c.id AS CourseId, 
                           c.course_name AS CourseName, 
                           cb.start_date AS StartDate
                    FROM batch_participants bp
                    INNER JOIN course_batches cb ON bp.batch_id = cb.id
                    INNER JOIN courses c ON cb.course_id = c.id
                    LEFT JOIN users u ON bp.user_id = u.id
                    WHERE cb.id IN @BatchIds 
                      AND c.organisation_id = @OrgId
                      AND cb.status = @Status 
                      AND bp.status = @Status;";


                // The connection is opened only after the SQL text is built, immediately before
                // the query that needs it.
                isOpened = OpenConnection();

                // Dapper automatically maps the SQL columns to the DTO properties
                return _conn.Query<AllocatedParticipantDto>(sql, new { BatchIds = batchIds, OrgId = orgId, Status = (int)RecordStatus.Active })
                            .ToList();
            }
            finally
            {
                // Runs whether the query succeeded or threw.
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Updates the batch start date. 
        /// Note: The caller MUST provide the UTC date already shifted by the organization's offset!
        /// </summary>
        public async Task<int> UpdateBatchStartDateAsync(int batchId, int orgId, DateTime utcStartDate, int modifiedBy)
        {
            // Same open/close pattern as the synchronous readers, but the connection is held until
            // the awaited ExecuteAsync completes, because finally runs only after the await.
            bool isOpened = false;
            try
            {
                // The join to courses lets the organisation filter apply to an UPDATE on
                // course_batches. A batch that is missing, belongs to another organisation or is
                // inactive matches no row, so the method returns 0.
                string sql = @"
                    UPDATE course_batches cb
                    INNER JOIN courses c ON cb.course_id = c.id
                    SET cb.start_date = @StartDate,
                        cb.modified_on = UTC_TIMESTAMP(),
                        cb.modified_by = @ModifiedBy
                    WHERE cb.id = @BatchId
                      AND c.organisation_id = @OrgId
                      AND cb.status = @Status;";

                isOpened = OpenConnection();

                // Returns the affected-row count from ExecuteAsync, letting a caller tell a
                // matched batch from no match.
                return await _conn.ExecuteAsync(sql, new
                {
                    StartDate = utcStartDate,
                    ModifiedBy = modifiedBy,
                    BatchId = batchId,
                    OrgId = orgId,
                    Status = (int)RecordStatus.Active
                });
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }


        /// <summary>
        /// Updates the pre-training or post-training marks for a specific user and batch.
        /// </summary>
        public void UpdateParticipantPrePostMarks(int userId, int batchId, int marks, CourseQuizType quizType, DateTime modifiedOn, int modifiedBy, MySqlTransaction transaction)
        {
            // The connection is opened here even though a transaction is passed in, and the
            // transaction is attached to the Execute call.
            bool isOpened = false;
            try
            {
                // The column name cannot be a SQL parameter, so it is chosen from two fixed
                // literals. Any quiz type other than PreTraining writes post_marks.
                string columnToUpdate = (quizType == CourseQuizType.PreTraining)
                    ? "pre_marks"
                    : "post_marks";

                // The chosen column is interpolated into the statement, while every value still
                // goes through Dapper parameters.
                string sql = $@"UPDATE batch_participants
                      SET {columnToUpdate} = @Marks,
                          modified_on = @ModifiedOn, modified_by = @ModifiedBy
                      WHERE user_id = @UserId AND batch_id = @BatchId;";

                // No status filter is applied, so the row for this user and batch is updated
                // whatever its status.
                isOpened = OpenConnection();
                _conn.Execute(sql, new
                {
                    Marks = marks,
                    UserId = userId,
                    BatchId = batchId,
                    ModifiedOn = modifiedOn,
                    ModifiedBy = modifiedBy,
                }, transaction: transaction);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }


        /// <summary>
        /// Fetches the user IDs of users who have NOT confirmed their pocket book/SOG schedule for a specific batch, 
        /// filtering them by their assigned user departments.
        /// </summary>
        public List<int> GetUnconfirmedBatchParticipantUserIdsByDepartments(int batchId, List<int> departmentIds)
        {
            // DISTINCT is needed because a user in several of the listed departments would
            // otherwise appear once per matching user_departments row. The connection is not
            // opened here, so `_conn` must already be open. Both the participant and the
            // department link must be active.
            string sql = @"
                SELECT DISTINCT bp.user_id 
                FROM batch_participants bp
                JOIN user_departments ud ON bp.user_id = ud.user_id
                WHERE bp.batch_id = @BatchId 
                  AND ud.department_id IN @DepartmentIds
                  AND bp.schedule_confirmed_by IS NULL
                  AND bp.status = @Status
                  AND ud.status = @Status;";

            // Dapper automatically maps the returned column (user_id) back to a List<int>
            return _conn.Query<int>(sql, new
            {
                BatchId = batchId,
                DepartmentIds = departmentIds,
                Status = (int)RecordStatus.Active
            }).ToList();
        }

        /// <summary>
        /// Updates the schedule confirmation details for a list of participants in a batch.
        /// </summary>
        public int UpdateBatchParticipantsScheduleConfirmation(int batchId, List<int> userIds, int confirmedBy, DateTime confirmedOn)
        {
            // The confirmer and time are also written to the modified columns, so one call records
            // both the confirmation and the audit fields. There is no status filter, and the
            // connection must already be open.
            string sql = @"
                UPDATE batch_participants 
                SET schedule_confirmed_by = @ConfirmedBy, 
                    schedule_confirmed_on = @ConfirmedOn,
                    modified_by = @ConfirmedBy,
                    modified_on = @ConfirmedOn
                WHERE batch_id = @BatchId 
                  AND user_id IN @UserIds;";

            // Dapper returns the number of rows affected, which we return to the calling service
            return _conn.Execute(sql, new
            {
                BatchId = batchId,
                UserIds = userIds,
                ConfirmedBy = confirmedBy,
                ConfirmedOn = confirmedOn
            });
        }

        /// <summary>
        /// Runs two result sets in one round trip and attaches each batch's site ids to it. Only
        /// batches whose batch_status equals the COMPLETED enum name and whose status is 1 are
        /// included. The same TNI, course and completion filters are repeated in the second query
        /// so that only sites of those batches return.
        /// </summary>
        public List<CourseBatchesDBO> GetCompletedBatchesByTniAndCourse(int orgId, int tniId, int courseId)
        {
            // The two statements must stay in this order, because the reader below consumes result
            // sets sequentially.
            string sql = @"
                -- Query 1: Batches
                SELECT cb.id AS Id, cb.batch_name AS BatchName, c.course_name AS CourseName
                FROM course_batches cb
                JOIN courses c ON cb.course_id = c.id
                WHERE cb.training_need_identification_id = @TniId 
                  AND cb.course_id = @CourseId 
                  AND cb.batch_status = @BatchStatusCompleted
                  AND cb.status = 1;

                -- Query 2: Linked Sites
                SELECT bs.batch_id AS BatchId, bs.site_id AS SiteId 
                FROM batch_sites bs
                INNER JOIN course_batches cb ON bs.batch_id = cb.id
                WHERE cb.training_need_identification_id = @TniId 
                  AND cb.course_id = @CourseId 
                  AND cb.batch_status = @BatchStatusCompleted
                  AND cb.status = 1
                  AND bs.status = 1;
            ";

            // The parameter object is shared by both statements.
            // CourseBatchStatus.COMPLETED.ToString() gives the enum member name, which is what
            // batch_status is compared against.
            using (var multi = _conn.QueryMultiple(sql, new
            {
                TniId = tniId,
                CourseId = courseId,
                BatchStatusCompleted = CourseBatchStatus.COMPLETED.ToString()
            }))
            {
                // Reads the first result set. It must be read before the second one.
                var batches = multi.Read<CourseBatchesDBO>().ToList();
                // Rows come back as dynamic objects with BatchId and SiteId members, taken from
                // the column aliases.
                var siteMappings = multi.Read().ToList(); // Using 'dynamic' mapping

                // Matches by scanning every mapping for each batch. For example, batches 7 and 9
                // with mappings (7,100), (7,101), (9,100) give 7 → [100,101] and 9 → [100].
                foreach (var batch in batches)
                {
                    // A batch with no active sites gets an empty list, not null.
                    batch.SiteIds = siteMappings
                        .Where(m => (int)m.BatchId == batch.Id)
                        .Select(m => (int)m.SiteId)
                        .ToList();
                }
                // Returned after the loop, while the using block still disposes the grid reader.
                return batches;
            }
        }

        /// <summary>
        /// Selects the absentees batch by the is_absentees_batch flag rather than by batch_status.
        /// The result is null when no active row matches, and `_conn` must already be open.
        /// </summary>
        public CourseBatchesDBO GetAbsenteesBatch(int orgId, int tniId, int courseId)
        {
            string sql = @"
                SELECT * FROM course_batches 
                WHERE training_need_identification_id = @TniId 
                  AND course_id = @CourseId 
                  AND is_absentees_batch = 1 
                  AND status = 1 LIMIT 1";

            // QueryFirstOrDefault maps SELECT * columns to CourseBatchesDBO by name.
            return _conn.QueryFirstOrDefault<CourseBatchesDBO>(sql, new { TniId = tniId, CourseId = courseId });
        }

        /// <summary>
        /// Updates the primary start date of a batch.
        /// </summary>
        public void UpdateBatchStartDate(int batchId, DateTime newDate, int modifiedBy, MySqlTransaction transaction = null)
        {
            // When a transaction is supplied, the connection is assumed open and is neither opened
            // nor closed here.
            bool isOpen = false;
            try
            {
                // modified_on is set to the current UTC time. No
                // organisation or status filter is applied here.
                string sql = "UPDATE course_batches SET start_date = @NewDate, modified_on = UTC_TIMESTAMP(), modified_by = @ModifiedBy WHERE id = @BatchId";

                // The same transaction == null test guards both opening here and closing in
                // finally, so the connection is closed only when this call opened it.
                if (transaction == null) isOpen = OpenConnection();

                // Unlike UpdateBatchStartDateAsync, the result count is discarded.
                _conn.Execute(sql, new { NewDate = newDate, ModifiedBy = modifiedBy, BatchId = batchId }, transaction: transaction);
            }
            finally
            {
                // Paired with the open above. A caller's transactional connection is left open.
                if (transaction == null) CloseConnection(isOpen);
            }
        }

        /// <summary>
        /// Syncs the physical sites linked to a batch. Soft-deletes removed sites and inserts added sites.
        /// </summary>
        public void SyncBatchSites(int batchId, List<int> newSiteIds, int organisationId, int currentUserId, MySqlTransaction transaction = null)
        {
            // A null list is treated as empty, so every currently active site of the batch is
            // soft-deleted.
            if (newSiteIds == null) newSiteIds = new List<int>();

            bool isOpen = false;
            try
            {
                // Opens only when running outside a caller's transaction. InsertBatchSites below
                // follows the same rule with the same transaction.
                if (transaction == null) isOpen = OpenConnection();

                // 1. Fetch existing active site mappings
                string fetchSql = "SELECT site_id FROM batch_sites WHERE batch_id = @BatchId AND status = 1";
                // Only status = 1 rows count as existing, so a site that was soft-deleted earlier
                // is treated as new and gets a fresh row inserted.
                List<int> existingSiteIds = _conn.Query<int>(fetchSql, new { BatchId = batchId }).ToList();

                // 2. Calculate differences
                var sitesToRemove = existingSiteIds.Except(newSiteIds).ToList();
                var sitesToAdd = newSiteIds.Except(existingSiteIds).ToList();

                // 3. Soft delete removed sites
                if (sitesToRemove.Any())
                {
                    // Soft delete: rows are kept with status 0 and stamped with the current UTC
                    // time and user instead of being removed.
                    string removeSql = @"
                        UPDATE batch_sites 
                        SET status = 0, 
                            modified_on = @ModifiedOn, 
                            modified_by = @ModifiedBy 
                        WHERE batch_id = @BatchId 
                          AND site_id IN @SiteIds";

                    _conn.Execute(removeSql, new
                    {
                        ModifiedOn = DateTime.UtcNow,
                        ModifiedBy = currentUserId,
                        BatchId = batchId,
                        SiteIds = sitesToRemove
                    }, transaction: transaction);
                }

                // 4. Insert newly added sites
                if (sitesToAdd.Any())
                {
                    // InsertBatchSites receives the same transaction and skips opening when one is
                    // given, so both writes share it.
                    InsertBatchSites(batchId, sitesToAdd, organisationId, currentUserId, transaction);
                }
            }
            finally
            {
                // Closes only if this call opened the connection.
                if (transaction == null) CloseConnection(isOpen);
            }
        }

        /// <summary>
        /// Soft-deletes specified participants from a batch.
        /// </summary>
        public void DeleteBatchParticipants(List<int> participantIds)
        {
            // Soft delete by participant row id, not user id. No audit columns are touched, and
            // `_conn` must already be open.
            string sql = "UPDATE batch_participants SET status = 0 WHERE id IN @Ids";
            _conn.Execute(sql, new { Ids = participantIds });
        }

        /// <summary>
        /// Returns null when no row matches, because MAX over zero rows gives NULL, which maps to a
        /// null DateTime?.
        /// </summary>
        public DateTime? GetLatestBatchDateByTniAndCourse(int tniId, int courseId)
        {
            // Batches whose batch_status equals the ABSENTEE enum name are left out, so only
            // regular batches determine the latest date.
            string sql = @"
                SELECT MAX(start_date) 
                FROM course_batches 
                WHERE training_need_identification_id = @TniId 
                  AND course_id = @CourseId 
                  AND batch_status != @AbsenteeStatus -- Ignore auto-generated absentees batches 
                  AND status = 1";

            return _conn.QueryFirstOrDefault<DateTime?>(sql, new
            {
                TniId = tniId,
                CourseId = courseId,
                AbsenteeStatus = CourseBatchStatus.ABSENTEE.ToString()
            });
        }

        /// <summary>
        /// Bulk inserts batch participants efficiently in a single database call.
        /// </summary>
        public void InsertAbsenteesBulkParticipants(List<BatchParticipantsDBO> batchParticipants, MySqlTransaction transaction = null)
        {
            // Returns with no call when the list is null or empty, which also avoids sending an
            // INSERT with an empty VALUES list.
            if (batchParticipants == null || !batchParticipants.Any()) return;

            bool isOpened = false;
            try
            {
                // Builds one multi-row INSERT. Each row gets its own parameter names, suffixed by
                // the row index.
                string sql = @"INSERT INTO batch_participants
                    (batch_id, user_id, created_on, created_by, modified_on, modified_by, 
                     participant_name, emp_code, status, participant_course_status)
                    VALUES ";

                var valueStrings = new List<string>();
                var parameters = new DynamicParameters();

                // For two participants the statement ends "VALUES (@BatchId0, …,
                // @ParticipantCourseStatus0), (@BatchId1, …, @ParticipantCourseStatus1);" with 20
                // parameters, ten per row.
                for (int i = 0; i < batchParticipants.Count; i++)
                {
                    var p = batchParticipants[i];
                    string paramIndex = i.ToString();

                    // The placeholder order must match the column list above, and each name must
                    // match a parameters.Add below.
                    string rowString = $"(@BatchId{paramIndex}, @UserId{paramIndex}, " +
                                       $"@CreatedOn{paramIndex}, @CreatedBy{paramIndex}, " +
                                       $"@ModifiedOn{paramIndex}, @ModifiedBy{paramIndex}, " +
                                       $"@ParticipantName{paramIndex}, @EmpCode{paramIndex}, @Status{paramIndex}, " +
                                       $"@ParticipantCourseStatus{paramIndex})";

                    valueStrings.Add(rowString);

                    // The names added here drop the '@' used in the SQL placeholders.
                    parameters.Add($"BatchId{paramIndex}", p.BatchId);
                    parameters.Add($"UserId{paramIndex}", p.UserId);
                    parameters.Add($"CreatedOn{paramIndex}", p.CreatedOn);
                    parameters.Add($"CreatedBy{paramIndex}", p.CreatedBy);
                    parameters.Add($"ModifiedOn{paramIndex}", p.ModifiedOn);
                    parameters.Add($"ModifiedBy{paramIndex}", p.ModifiedBy);
                    parameters.Add($"ParticipantName{paramIndex}", p.ParticipantName);
                    parameters.Add($"EmpCode{paramIndex}", p.EmpCode);
                    parameters.Add($"Status{paramIndex}", p.Status);
                    parameters.Add($"ParticipantCourseStatus{paramIndex}", p.ParticipantCourseStatus);
                }

                // Joining with ", " turns the row tuples into one VALUES clause, so the whole list
                // is inserted in one statement.
                string finalSql = sql + string.Join(", ", valueStrings) + ";";

                // Opened only after the SQL is built, and only when no transaction was supplied.
                if (transaction == null) isOpened = OpenConnection();

                // Dapper's Execute handles the list of parameters perfectly for bulk inserts
                _conn.Execute(finalSql, parameters, transaction: transaction);
            }
            finally
            {
                if (transaction == null) CloseConnection(isOpened);
            }
        }


        /// <summary>
        /// Batch-optimized method using the BatchParticipantsDBO model.
        /// </summary>
        public List<BatchParticipantsDBO> GetBatchParticipantsByBatchIds(List<int> batchIds)
        {
            // An empty or null id list returns an empty list without a query.
            if (batchIds == null || !batchIds.Any())
                return new List<BatchParticipantsDBO>();

            bool isOpened = false;
            try
            {
                // Only active participant rows (status = 1) are returned. Columns are aliased to
                // the property names of BatchParticipantsDBO, and columns not selected stay at
                // their defaults on the returned objects.
                string sql = @"
                    SELECT 
                        id AS Id,
                        batch_id AS BatchId,
                        user_id AS UserId,
                        emp_code AS EmpCode,
                        participant_name AS ParticipantName,
                        is_additional_participant AS IsAdditionalParticipant,
                        attendance_marked_on AS AttendanceMarkedOn,
                        attendance_marked_by AS AttendanceMarkedBy,
                        attendance AS Attendance
                    FROM batch_participants 
                    WHERE batch_id IN @BatchIds AND status = 1";

                // Opened unconditionally and closed in finally.
                isOpened = OpenConnection();
                // ToList materialises the rows before finally closes the connection.
                return _conn.Query<BatchParticipantsDBO>(sql, new { BatchIds = batchIds }).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Sets the attendance text for one active participant row identified by user and batch. It
        /// neither opens nor closes the connection, so the caller must supply an open `_conn` and,
        /// optionally, a transaction.
        /// </summary>
        public void UpdateParticipantAttendance(int userId, int batchId, string attendanceStatus, DateTime modifiedOn, int modifiedBy, MySqlTransaction transaction)
        {
            // Inactive rows (status other than 1) are left unchanged.
            string query = @"
                UPDATE batch_participants 
                SET attendance = @AttendanceStatus, 
                    modified_on = @ModifiedOn, 
                    modified_by = @ModifiedBy 
                WHERE user_id = @UserId 
                  AND batch_id = @BatchId 
                  AND status = 1;";

            var parameters = new
            {
                AttendanceStatus = attendanceStatus,
                ModifiedOn = modifiedOn,
                ModifiedBy = modifiedBy,
                UserId = userId,
                BatchId = batchId
            };

            // The affected-row count is discarded, so a participant with no matching active row
            // fails silently.
            _conn.Execute(query, parameters, transaction: transaction);
        }

        /// <summary>
        /// Marks participants of the given batch who have no post-quiz marks as absent.
        /// </summary>
        public void UpdateMissingPostMarksToAbsent(int batchId, DateTime modifiedOn, int modifiedBy, MySqlTransaction transaction)
        {
            // 1. Update Normal Participants who missed the post-quiz
            string queryEmployees = @"
                UPDATE batch_participants 
                SET attendance = 'Absent', 
                    modified_on = @ModifiedOn, 
                    modified_by = @ModifiedBy 
                WHERE batch_id = @BatchId 
                  AND status = 1
                  AND post_marks IS NULL;";

            // One parameter object serves both updates, because both statements use the same three
            // parameter names.
            var parameters = new
            {
                BatchId = batchId,
                ModifiedOn = modifiedOn,
                ModifiedBy = modifiedBy
            };

            // Updates employee participants. Only active rows with a NULL post_marks are changed,
            // and any existing mark keeps the row untouched.
            _conn.Execute(queryEmployees, parameters, transaction: transaction);

            // 2. Update Contractor Participants who missed the post-quiz
            string queryContractors = @"
                UPDATE batch_contractor_participants 
                SET attendance = 'Absent', 
                    modified_on = @ModifiedOn, 
                    modified_by = @ModifiedBy 
                WHERE batch_id = @BatchId 
                  AND status = 1
                  AND post_marks IS NULL;";

            // Updates contractor participants under the same rule in a separate table. Passing the
            // same transaction to both calls lets a caller's transaction cover both updates.
            _conn.Execute(queryContractors, parameters, transaction: transaction);
        }

        /// <summary>
        /// Fetches ALL active absentees batches for a specific TNI and Course.
        /// Ordered by oldest first so absentees are allocated sequentially.
        /// </summary>
        public List<CourseBatchesDBO> GetAbsenteesBatches(int orgId, int tniId, int courseId)
        {
            // Selects absentees batches by batch_status equal to the ABSENTEE enum name. Ordering
            // by created_on ascending puts the oldest batch first, and no LIMIT is applied. The
            // result is an empty list when none match.
            string sql = @"
                SELECT * FROM course_batches 
                WHERE training_need_identification_id = @TniId 
                  AND course_id = @CourseId 
                  AND batch_status = @AbsenteeStatus
                  AND status = 1
                ORDER BY created_on ASC";

            return _conn.Query<CourseBatchesDBO>(sql, new
            {
                TniId = tniId,
                CourseId = courseId,
                AbsenteeStatus = CourseBatchStatus.ABSENTEE.ToString()
            }).ToList();
        }

        /// <summary>
        /// Fetches all User IDs currently assigned to any active Planned batch 
        /// for a specific TNI and Course.
        /// </summary>
        public HashSet<int> GetInFlightParticipantUserIds(int tniId, int courseId)
        {
            // Counts only participants of active batches whose batch_status equals the PLANNED
            // enum name. Only active participant rows that have a user id are included, which
            // matches the int element type of the result.
            string sql = @"
                SELECT DISTINCT bp.user_id
                FROM batch_participants bp
                INNER JOIN course_batches cb ON bp.batch_id = cb.id
                WHERE cb.training_need_identification_id = @TniId 
                  AND cb.course_id = @CourseId
                  AND cb.batch_status = @Planned 
                  AND cb.status = 1 
                  AND bp.status = 1 
                  AND bp.user_id IS NOT NULL;";

            // Dapper pipes the result directly into a HashSet for O(1) lookups
            return new HashSet<int>(_conn.Query<int>(sql, new
            {
                TniId = tniId,
                CourseId = courseId,
                Planned = CourseBatchStatus.PLANNED.ToString()
            }));
        }

        private static readonly string IsDefaultPwaBatchQuery = @"
                                    SELECT CASE
                                             WHEN EXISTS (
                                                 SELECT 1
                                                 FROM pwa_default_courses
                                                 WHERE training_batch_id = @BatchId
                                             )
                                             THEN 1
                                             ELSE 0
                                           END AS IsDefault;";


        /// <summary>
        /// Links the given sites to a batch, one active batch_sites row per site.
        /// </summary>
        public void InsertBatchSites(int batchId, List<int> siteIds, int organisationId, int currentUserId, MySqlTransaction transaction = null)
        {
            // Returns with no database call when the list is null or empty.
            if (siteIds == null || !siteIds.Any()) return;

            bool isOpen = false;
            try
            {
                // Opens only outside a caller's transaction, matching the close in finally.
                if (transaction == null) isOpen = OpenConnection();

                // Each row is created active (status 1) with the same timestamp and user in both
                // the created and modified columns.
                string insertSql = @"
                    INSERT INTO batch_sites (batch_id, site_id, organisation_id, status, created_on, created_by, modified_on, modified_by)
                    VALUES (@BatchId, @SiteId, @OrganisationId, 1, @Now, @CurrentUserId, @Now, @CurrentUserId)";

                // Captured once, so every row inserted by this call carries an identical
                // timestamp.
                var now = DateTime.UtcNow;
                // Passing a sequence of parameter objects makes Dapper run the INSERT once per
                // element. Distinct collapses duplicate site ids, so [5,5,6] inserts two rows.
                _conn.Execute(insertSql, siteIds.Distinct().Select(siteId => new
                {
                    BatchId = batchId,
                    SiteId = siteId,
                    OrganisationId = organisationId,
                    Now = now,
                    CurrentUserId = currentUserId
                }), transaction: transaction);
            }
            finally
            {
                // Closes only if this call opened the connection.
                if (transaction == null) CloseConnection(isOpen);
            }
        }
     }
}

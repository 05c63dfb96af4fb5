/*
 * Data-access methods for course batches, batch participants, attendance OCR jobs, course details
 * and course sites, each running one parameterised SQL statement through Dapper on the shared
 * _conn connection. Most methods pair OpenConnection with CloseConnection in a finally block and
 * pass back the flag OpenConnection returned, leaving connection handling to the base class
 * helpers. Reads return DTO lists, dictionaries keyed by course id, a single DTO or a scalar,
 * while the single-statement writes return affected-row counts. The two bulk inserts run Dapper's
 * per-item execution inside a transaction that is committed only after every item succeeds, so a
 * set of batches or participants is written together or rolled back.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    public partial class CoursesRepo : BaseRepo
    {

        /// <summary>
        /// Sets one OCR job's status to 0 and stamps modified_on with the database's UTC time, then
        /// returns the number of rows the UPDATE touched, so 0 means no job has that id.
        /// </summary>
        public int UpdateDocumentExtractorJobAsProcessed(int jobId)
        {
            // The flag is declared outside the try so the finally block can hand it to
            // CloseConnection even when the query throws.
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                var sql = @"
                    UPDATE batch_attendance_ocr_jobs
                       SET status = 0,
                           modified_on = UTC_TIMESTAMP()
                     WHERE id = @JobId;";

                return _conn.Execute(sql, new { JobId = jobId });
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Rather than removing rows, this sets status to 0 on every OCR job of the batch and
        /// refreshes modified_on, then returns how many jobs were changed, which may be zero or
        /// more than one.
        /// </summary>
        public int DeleteBatchAttendanceOcrJobByBatchId(int batchId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                var sql = @"
                    UPDATE batch_attendance_ocr_jobs
                       SET status = 0,
                           modified_on = UTC_TIMESTAMP()
                     WHERE batch_id = @BatchId;";

                return _conn.Execute(sql, new { BatchId = batchId });
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Loads the batch and its course's organisation in one join. When the batch id is unknown
        /// or the batch's status is not 1, QueryFirstOrDefault returns the type's default, so
        /// callers must check the result before using it.
        /// </summary>
        public BatchAttendanceNotificationDto GetBatchAttendanceNotificationContextByBatchId(int batchId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                var sql = @"
                        SELECT
                            b.id                    AS BatchId,
                            b.course_id             AS CourseId,
                            c.organisation_id       AS OrganisationId,
                            b.batch_name            AS BatchName,
                            b.attendance_sheet_path AS AttendanceSheetPath,
                            b.created_by            AS CreatedBy
                        FROM course_batches b
                        INNER JOIN courses c
                            ON b.course_id = c.id
                        WHERE b.id = @BatchId
                          AND b.status = 1;";

                return _conn.QueryFirstOrDefault<BatchAttendanceNotificationDto>(sql, new { BatchId = batchId });
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }


        /// <summary>
        /// Finds users of the organisation whose employee numbers are in the list and who are not
        /// yet participants of the batch, returning rows shaped for insertion as participants.
        /// </summary>
        public async Task<List<BatchParticipantsDBO>> GetUsersByEmployeeNumbersNotInBatchAsync(int batchId, int organisationId, List<string> employeeNumbers)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // The course_batches join tests only b.id = @BatchId, so it attaches the same
                // batch columns to every user row, and an unknown batch id yields an empty result.
                // DISTINCT covers the whole selected row and collapses duplicates from repeated
                // user_organisation rows for the same organisation. When display_name is null, the
                // name falls back to the first and last names joined by a space.
                var sql = @"SELECT 
                                        DISTINCT(u.id) AS UserId,
                                        IF(u.display_name IS NULL,
                                            CONCAT(u.first_name, ' ', u.last_name), 
                                            u.display_name
                                        ) AS ParticipantName,
                                        u.employee_number AS Empcode,
                                        b.id                    AS BatchId,
                                        b.created_on            AS CreatedOn,
                                        b.created_by            AS CreatedBy,
                                        b.modified_on           AS ModifiedOn,
                                        b.modified_by           AS ModifiedBy,
                                        u.status                AS Status
                                    FROM users AS u
                                    INNER JOIN user_organisation AS uo 
                                        ON u.id = uo.user_id
                                    INNER JOIN course_batches b 
	                                    ON b.id = @BatchId
                                    WHERE u.employee_number IN @EmployeeNumbers
	                                      AND uo.organisation_id = @OrganisationId
                                    AND NOT EXISTS (
                                        SELECT 1    
                                        FROM batch_participants bp
                                        WHERE bp.user_id = u.id
                                        AND bp.batch_id = @BatchId
                                    );";

                // Dapper expands the EmployeeNumbers list into the IN clause with one parameter
                // per element.
                var result = await _conn.QueryAsync<BatchParticipantsDBO>(sql, new { BatchId = batchId, OrganisationId = organisationId, EmployeeNumbers = employeeNumbers }).ConfigureAwait(false);
                return result.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the organisation that owns the batch's course. Query&lt;int&gt; followed by
        /// FirstOrDefault gives 0 when no row matches, so 0 means the batch or its course was not
        /// found. Neither the batch's status nor the course's status is checked.
        /// </summary>
        public int GetOrgIdByBatchId(int batchId)
        {
            bool isOpened = false;
            try
            {
                var qryParams = new { CourseBatchId = batchId };

                isOpened = OpenConnection();

                var sql = @"SELECT c.organisation_id
                        FROM course_batches cb
                        INNER JOIN courses c 
                            ON cb.course_id = c.id
                        WHERE cb.id = @CourseBatchId;";

                return _conn.Query<int>(sql, qryParams).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns details for the organisation's active courses, keyed by course id. Ids that are
        /// missing, inactive or belong to another organisation are left out, so callers must not
        /// assume every requested id is present.
        /// </summary>
        public async Task<Dictionary<int, CourseMappingDto>> GetCourseDurationsAsync(int orgId, List<int> courseIds)
        {
            // Null or empty input returns at once without opening a connection, which also avoids
            // sending an empty IN list.
            if (courseIds == null || !courseIds.Any())
                return new Dictionary<int, CourseMappingDto>();

            bool isOpened = false;
            try
            {
                // Each row's Id becomes the dictionary key, and the remaining aliased columns are
                // copied by name into a CourseMappingDto.
                isOpened = OpenConnection();

                // Fetching dynamic anonymous rows and mapping them manually is safer for Dapper DTO constructors
                var result = await _conn.QueryAsync(@"
                    SELECT id AS Id, course_name AS CourseName, course_hrs AS CourseHrs, 
                    start_date AS StartDate, end_date AS EndDate,
                    batch_size AS BatchSize, holidays AS Holidays
                    FROM courses 
                    WHERE organisation_id = @OrgId AND id IN @CourseIds AND status = 1;",
                    new { OrgId = orgId, CourseIds = courseIds }).ConfigureAwait(false);

                // Safely map to the Detailed DTO
                return result.ToDictionary(
                    row => (int)row.Id,
                    row => new CourseMappingDto
                    {
                        CourseName = row.CourseName,
                        CourseHrs = row.CourseHrs,
                        StartDate = row.StartDate,
                        EndDate = row.EndDate,
                        BatchSize = row.BatchSize,
                        Holidays = row.Holidays
                    });
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Inserts every batch in one transaction with status PLANNED and marked active, recording
        /// currentUserId as creator and modifier. It returns true only when the affected count
        /// equals the input count, so 3 batches with 3 rows affected gives true. Null or empty
        /// input returns false without touching the database.
        /// </summary>
        public async Task<bool> InsertCourseBatchesBulkAsync(List<CourseBatchInsertDto> batches, int currentUserId)
        {
            if (batches == null || !batches.Any()) return false;

            bool isOpened = false;
            IDbTransaction transaction = null;

            try
            {
                // Select is deferred, so this projection runs while Dapper enumerates it inside
                // ExecuteAsync and DateTime.UtcNow is read once per row. created_on and
                // modified_on match within a row because both bind the same @Now.
                var dboList = batches.Select(b => new
                {
                    b.CourseId,
                    b.BatchName,
                    b.StartDate,
                    BatchStatus = CourseBatchStatus.PLANNED,
                    Now = DateTime.UtcNow,
                    UserId = currentUserId,
                    Status = RecordStatus.Active,
                    b.TrainingNeedIdentificationId
                });

                isOpened = OpenConnection();
                transaction = _conn.BeginTransaction();

                var sql = @"
                    INSERT INTO course_batches 
                        (course_id, batch_name, start_date, batch_status, 
                        created_on, created_by, modified_on, modified_by, 
                        status, training_need_identification_id)
                    VALUES 
                        (@CourseId, @BatchName, @StartDate, @BatchStatus, 
                        @Now, @UserId, @Now, @UserId, 
                        @Status, @TrainingNeedIdentificationId);";

                // Given an enumerable of parameter objects, Dapper runs the INSERT once per item
                // inside the transaction and returns the sum of the affected rows.
                var result = await _conn.ExecuteAsync(sql, dboList, transaction).ConfigureAwait(false);

                // Commit runs only after ExecuteAsync finishes without error. Any exception goes
                // to the catch, which rolls back and rethrows, so none of the batches persist.
                transaction.Commit();
                return result == batches.Count;
            }
            catch (Exception)
            {
                // The null check covers failures in OpenConnection or BeginTransaction, where no
                // transaction exists yet to roll back.
                transaction?.Rollback();
                throw;
            }
            finally
            {
                // Once a transaction was begun, the connection is closed directly, and only when
                // this method opened it. Otherwise the base helper closes it as in the other
                // methods.
                if (transaction != null)
                {
                    if (isOpened) _conn.Close();
                }
                else
                {
                    CloseConnection(isOpened);
                }
            }
        }

        /// <summary>
        /// Uses the same transactional pattern for participants. The loop first writes audit fields
        /// into the caller's objects, and these changes remain even when the insert fails: both
        /// timestamps share one UTC instant, ModifiedBy copies CreatedBy, and Status becomes 1.
        /// </summary>
        public async Task<bool> InsertBatchParticipantsBulkAsync(List<BatchParticipantsDBO> participants)
        {
            if (participants == null || !participants.Any()) return false;

            bool isOpened = false;
            IDbTransaction transaction = null;

            try
            {
                var currentTime = DateTime.UtcNow;

                foreach (var p in participants)
                {
                    p.CreatedOn = currentTime;
                    p.ModifiedOn = currentTime;
                    p.ModifiedBy = p.CreatedBy;
                    p.Status = 1;
                    // A status already set by the caller is kept. A null one becomes the member
                    // name of ParticipantCourseStatus.Planned, because ToString on an enum value
                    // yields its name.
                    p.ParticipantCourseStatus = p.ParticipantCourseStatus ?? ParticipantCourseStatus.Planned.ToString();
                }

                isOpened = OpenConnection();
                transaction = _conn.BeginTransaction();

                var sql = @"
                        INSERT INTO batch_participants 
                            (batch_id, user_id, created_on, created_by,
                             modified_on, modified_by, batch_status, status, 
                             participant_name, emp_code, marks, result, remarks, 
                             participant_course_status)
                        VALUES 
                            (@BatchId, @UserId, @CreatedOn, @CreatedBy, 
                             @ModifiedOn, @ModifiedBy, @BatchStatus, @Status, 
                             @ParticipantName, @EmpCode, @Marks, @Result, @Remarks, 
                             @ParticipantCourseStatus);
                    ";

                // BatchStatus, Marks, Result, Remarks and the identity fields are used as the
                // caller supplied them, and one INSERT runs per participant within the
                // transaction.
                var result = await _conn.ExecuteAsync(sql, participants, transaction).ConfigureAwait(false);

                transaction.Commit();
                // Returns true only when every participant produced exactly one affected row in
                // total count.
                return result == participants.Count;
            }
            catch (Exception)
            {
                transaction?.Rollback();
                throw;
            }
            finally
            {
                if (transaction != null)
                {
                    if (isOpened) _conn.Close();
                }
                else
                {
                    CloseConnection(isOpened);
                }
            }
        }

        /// <summary>
        /// Lists active batches linked to the training need identification whose course is also
        /// active, together with each course's batch size. Batches of inactive courses are left
        /// out.
        /// </summary>
        public async Task<List<TniCourseBatchDto>> GetBatchesByTniIdAsync(int tniId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var sql = @"
                        SELECT cb.id AS BatchId, cb.course_id AS CourseId, 
                        cb.batch_name AS BatchName, c.batch_size AS BatchSize
                        FROM course_batches cb
                        JOIN courses c ON cb.course_id = c.id AND c.status = 1  
                        WHERE training_need_identification_id = @TniId AND cb.status = 1;
                    ";
                var result = await _conn.QueryAsync<TniCourseBatchDto>(sql, new { TniId = tniId }).ConfigureAwait(false);
                return result.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Applies the same filters as GetBatchesByTniIdAsync but returns start date, batch status,
        /// course id and name, and the identification id.
        /// </summary>
        public async Task<List<CourseBatchResponseDto>> GetCourseBatchesByTniIdAsync(int tniId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var sql = @"
                        SELECT cb.id AS BatchId,cb.batch_name AS BatchName,
                        cb.start_date AS StartDate, cb.batch_status AS BatchStatus,
                        cb.course_id AS CourseId, c.course_name AS CourseName,
                        cb.training_need_identification_id AS TrainingNeedIdentificationId
                        FROM course_batches cb
                        JOIN courses c ON cb.course_id = c.id AND c.status = 1
                        WHERE cb.training_need_identification_id = @TniId AND cb.status = 1;
                    ";
                var result = await _conn.QueryAsync<CourseBatchResponseDto>(sql, new { TniId = tniId }).ConfigureAwait(false);
                return result.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Maps each course id to the ids of its active sites, and courses with no active site are
        /// absent from the dictionary. For rows (5,10), (5,11) and (7,10) the result is {5: [10,
        /// 11], 7: [10]}.
        /// </summary>
        public async Task<Dictionary<int, List<int>>> GetCourseSitesAsync(List<int> courseIds)
        {
            if (courseIds == null || !courseIds.Any())
                return new Dictionary<int, List<int>>();

            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // Join with active sites to ensure we only fetch valid locations
                var sql = @"
                    SELECT cs.course_id AS CourseId, cs.site_id AS SiteId
                    FROM course_sites cs
                    JOIN incident_locations il ON cs.site_id = il.id 
                    AND il.status = 1 AND il.is_active = 1
                    WHERE cs.course_id IN @CourseIds;";

                var result = await _conn.QueryAsync<CourseSiteDto>(sql, new
                {
                    CourseIds = courseIds
                }).ConfigureAwait(false);

                // The SQL requests no ordering, so the order of site ids within each list follows
                // whatever order the rows arrive in.
                return result
                    .GroupBy(x => x.CourseId)
                    .ToDictionary(g => g.Key, g => g.Select(x => x.SiteId).ToList());
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
    }
}

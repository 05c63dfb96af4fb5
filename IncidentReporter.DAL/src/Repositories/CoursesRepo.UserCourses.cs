/*
 * Reads course, batch, schedule and enrolment data, and changes batch membership, quiz-release
 * flags and audit columns, through Dapper calls on the shared _conn connection inherited from
 * BaseRepo. Every method follows the same pattern: build parameterised SQL, call OpenConnection,
 * run the statement, then pass the flag OpenConnection returned to CloseConnection in a finally
 * block, so the connection is handed back even when the query throws. The two user-removal methods
 * send several multi-statement batches one after another on the same connection. The schedule
 * mapping methods turn flat link rows into per-schedule lists, so a caller can load a course's
 * schedules and then fetch all their sites and faculties in two further queries.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace IncidentReporter.DAL.Repositories
{
    public partial class CoursesRepo : BaseRepo
    {
        /// <summary>
        /// Gets the course batch details by batch ID, course ID, and user ID.
        /// </summary>
        /// <param name="userId">The user ID.</param>
        /// <param name="courseId">The course ID.</param>
        /// <param name="batchId">The batch ID.</param>
        /// <returns>A CourseBatchesDBO object containing the course batch details or null if not found.</returns>
        public CourseBatchesDBO GetCourseBatchByCourseIdUserIdBatchIdWhereUserIsAParticipant(int userId, int courseId, int batchId)
        {
            // The flag starts as false so that, if anything throws before OpenConnection returns,
            // the finally block still calls CloseConnection with a defined value.
            var isConnectionOpen = default(bool);
            // Both membership tables are LEFT JOINed, with their status = 1 filters placed in the
            // ON clauses, and the WHERE accepts the user as either an active participant or an
            // active faculty member. Faculty-only users therefore match too. The joins can repeat
            // the batch row: with 3 active participants and 2 active faculties, one of whom is the
            // user, the join yields 3 × 2 = 6 rows, 3 of which pass, and FirstOrDefault keeps one.
            // The result is null when the batch, course or membership is missing or inactive.
            try
            {
                // SQL query to fetch the course batch details
                var sql = "SELECT cb.id AS Id,\r\n                                    cb.course_id AS CourseId,\r\n                                    cb.batch_name AS BatchName,\r\n                                    cb.start_date AS StartDate,\r\n                                    cb.batch_status AS BatchStatus,\r\n                                    cb.created_on AS CreatedOn,\r\n                                    cb.created_by AS CreatedBy,\r\n                                    cb.modified_on AS ModifiedOn,\r\n                                    cb.modified_by AS ModifiedBy,\r\n                                    cb.status AS Status\r\n                                FROM course_batches cb\r\n                                JOIN courses AS c ON cb.course_id = c.id\r\n                                LEFT JOIN batch_participants AS bp ON cb.id = bp.batch_id AND bp.status = 1\r\n                                LEFT JOIN batch_faculties AS bf ON bf.batch_id = cb.id AND bf.status = 1\r\n                                WHERE cb.id = @batchId AND c.id = @courseId AND (bp.user_id = @userId OR bf.user_id = @userId)\r\n                                    AND cb.status = 1 AND c.status = 1;";

                // Anonymous object containing parameters for the SQL query
                var param = new
                {
                    userId = userId, // User ID
                    courseId = courseId, // Course ID
                    batchId = batchId // Batch ID
                };

                // Open the database connection
                isConnectionOpen = OpenConnection();
                // Execute the SQL query and return the result
                return _conn.Query<CourseBatchesDBO>(sql, param).FirstOrDefault();
            }
            finally
            {
                // Close the database connection
                CloseConnection(isConnectionOpen);
            }
        }

        /// <summary>
        /// Retrieves a list of course batches where a user is a participant by user ID.
        /// </summary>
        /// <param name="userId">The ID of the user.</param>
        /// <returns>A list of course batches for the user.</returns>
        public List<CourseBatchesDBO> GetCourseBatchesWhereUserIsAParticipantByUserId(int userId)
        {
            // Unlike the single-batch lookup, this query INNER JOINs only batch_participants, so
            // it returns batches where the user is a participant and never faculty-only batches.
            // It also returns the participant row's own batch_status as BatchParticipantsStatus.
            var isConnectionOpen = default(bool);
            // Course, batch and participant rows must all have status = 1. If the user has two
            // active participant rows in one batch, that batch appears twice. When nothing
            // matches, the result is an empty list rather than null.
            try
            {
                // SQL query to retrieve the course batches
                var sql = "SELECT cb.id AS Id,\r\n                                    cb.course_id AS CourseId,\r\n                                    cb.batch_name AS BatchName,\r\n                                    cb.start_date AS StartDate,\r\n                                    cb.batch_status AS BatchStatus,\r\n                                    cb.created_on AS CreatedOn,\r\n                                    cb.created_by AS CreatedBy,\r\n                                    cb.modified_on AS ModifiedOn,\r\n                                    cb.modified_by AS ModifiedBy,\r\n                                    bp.batch_status AS BatchParticipantsStatus,\r\n                                    cb.status AS Status\r\n                                FROM course_batches cb\r\n                                JOIN courses c ON cb.course_id = c.id\r\n                                JOIN batch_participants bp ON cb.id = bp.batch_id\r\n                                WHERE bp.user_id = @userId AND cb.status = 1 AND c.status = 1 AND bp.status = 1;";

                // Parameters for the SQL query
                var param = new
                {
                    userId = userId
                };

                // Open the database connection
                isConnectionOpen = OpenConnection();

                // Execute the SQL query and return the list of course batches
                return _conn.Query<CourseBatchesDBO>(sql, param).ToList();
            }
            finally
            {
                // Close the database connection
                CloseConnection(isConnectionOpen);
            }
        }

        /// <summary>
        /// Gets a course by its ID.
        /// </summary>
        /// <param name="courseId">The ID of the course.</param>
        /// <returns>The course object.</returns>
        public CoursesDBO GetCourseById(int courseId)
        {
            // The flag stays false until OpenConnection succeeds. The finally block relies on that
            // to close only what this call opened.
            var isConnectionOpen = default(bool);
            // Only active courses (status = 1) are returned. A missing or inactive id yields null
            // from FirstOrDefault.
            try
            {
                // SQL script to retrieve a course by its ID
                var sql = "SELECT c.id AS Id,\r\n                                    c.organisation_id AS OrganisationId,\r\n                                    c.course_name AS CourseName,\r\n                                    c.description AS Description,\r\n                                    c.course_certification AS CourseCertification,\r\n                                    c.course_prerequisites AS CoursePrerequisites,\r\n                                    c.course_weeks AS CourseWeeks,\r\n                                    c.course_days AS CourseDays,\r\n                                    c.course_hrs AS CourseHrs,\r\n                                    c.created_on AS CreatedOn,\r\n                                    c.created_by AS CreatedBy,\r\n                                    c.modified_on AS ModifiedOn,\r\n                                    c.modified_by AS ModifiedBy,\r\n                                    c.status AS Status\r\n                                FROM courses c\r\n                                WHERE c.id = @courseId AND c.status = 1;";

                // Parameters for the SQL query
                var param = new
                {
                    courseId = courseId
                };

                // Open the database connection
                isConnectionOpen = OpenConnection();

                // Execute the SQL query and return the first result
                return _conn.Query<CoursesDBO>(sql, param).FirstOrDefault();
            }
            finally
            {
                // Close the database connection
                CloseConnection(isConnectionOpen);
            }
        }

        /// <summary>
        /// Retrieves batch details by batch ID.
        /// </summary>
        /// <param name="batchId">The ID of the batch.</param>
        /// <returns>CourseBatchesDBO object containing batch details.</returns>
        public CourseBatchesDBO GetBatchDetailsByBatchId(int batchId)
        {
            // Variable to maintain the connection state
            var isConnectionOpen = false;

            // The INNER JOINs to courses and organisations mean the query returns null when the
            // batch's course or organisation row is missing. Only the batch's own status is
            // checked, so a batch under an inactive course is still returned. Besides batch
            // fields, it fills CourseName, OrganisationId, OrganisationName and the group-photo
            // fields on the batch object.
            try
            {
                // SQL script to retrieve batch details
                var sql = @"SELECT b.id as Id, 
                                        b.batch_name as BatchName, 
                                        b.start_date as StartDate,
                                        b.batch_status AS BatchStatus,
                                        b.modified_by AS ModifiedBy,
                                        b.modified_on AS ModifiedOn,
                                        c.id as CourseId, 
                                        c.course_name as CourseName, 
                                        c.organisation_id as OrganisationId, 
                                        o.organisation_name as OrganisationName,
                                        b.group_photo_path AS GroupPhotoPath,
                                        b.is_participants_photo_updated AS IsParticipantsPhotoUpdated
                                    FROM course_batches as b 
                                    INNER JOIN courses as c on b.course_id = c.id 
                                    INNER JOIN organisations as o on c.organisation_id = o.id 
                                    WHERE b.id = @batchId and b.status = 1;";

                // Creating parameters object with the batch ID
                var param = new
                {
                    batchId = batchId
                };

                // Opening the database connection
                isConnectionOpen = OpenConnection();

                // Executing the SQL query and returning the first result
                return _conn.Query<CourseBatchesDBO>(sql, param).FirstOrDefault();
            }
            finally
            {
                // Closing the database connection
                CloseConnection(isConnectionOpen);
            }
        }

        /// <summary>
        /// Removes the user from every batch as faculty and as participant, then clears created_by
        /// and modified_by wherever they point at the user in five course tables. Batches, contents
        /// and courses themselves are kept. The five batches run in sequence without a transaction
        /// in this method, so an exception part-way leaves the earlier batches applied. The
        /// returned number comes only from the final courses batch, not from the whole operation.
        /// </summary>
        public int DeleteUserFromCourses(int userId)
        {
            // The flag stays false until OpenConnection has run, so CloseConnection in finally
            // receives a defined value on every path.
            var isConnectionOpen = default(bool);
            try
            {
                // One builder is reused for all five batches. Clear is called after each Execute;
                // without it, each later call would re-send and re-run the earlier statements.
                var sqlScript = new StringBuilder();
                // The connection is opened before the first statement and reused for all five
                // Execute calls.
                isConnectionOpen = OpenConnection();
                // The one parameter object serves every batch, since each statement refers only to
                // @userId.
                var param = new
                {
                    userId = userId
                };
                // In each table, the user's membership rows are deleted first, and the audit
                // columns of the remaining rows that name the user are then set to null.
                sqlScript.Append(@"DELETE FROM batch_faculties 
                                    WHERE user_id = @userId; 
                               UPDATE batch_faculties 
                                    SET created_by = null 
                                    WHERE created_by = @userId; 
                               UPDATE batch_faculties 
                                    SET modified_by = null 
                                    WHERE modified_by = @userId;");
                // Dapper sends the three statements as one command. The count it returns is not
                // kept.
                _conn.Execute(sqlScript.ToString(), param);
                sqlScript.Clear();
                // Participant rows get the same delete-then-clear treatment as faculty rows.
                sqlScript.Append(@"DELETE FROM batch_participants 
                                    WHERE user_id = @userId; 
                               UPDATE batch_participants 
                                    SET created_by = null 
                                    WHERE created_by = @userId; 
                               UPDATE batch_participants 
                                    SET modified_by = null 
                                    WHERE modified_by = @userId;");
                _conn.Execute(sqlScript.ToString(), param);
                sqlScript.Clear();
                // For course_batches, course_contents and courses, no rows are deleted; only the
                // audit references to the user are cleared.
                sqlScript.Append(@"UPDATE course_batches 
                                    SET created_by = null 
                                    WHERE created_by = @userId;
                               UPDATE course_batches 
                                    SET modified_by = null 
                                    WHERE modified_by = @userId;");
                _conn.Execute(sqlScript.ToString(), param);
                sqlScript.Clear();
                sqlScript.Append(@"UPDATE course_contents 
                                    SET created_by = null 
                                    WHERE created_by = @userId;
                               UPDATE course_contents 
                                    SET modified_by = null 
                                    WHERE modified_by = @userId;");
                _conn.Execute(sqlScript.ToString(), param);
                sqlScript.Clear();

                // This last batch's Execute result becomes the method's return value. A caller
                // checking it sees only the rows the provider reports for these two courses
                // updates.
                sqlScript.Append(@"UPDATE courses 
                                    SET created_by = null 
                                    WHERE created_by = @userId;
                               UPDATE courses 
                                    SET modified_by = null 
                                    WHERE modified_by = @userId;");
                // Returns the count reported for the courses batch alone. It can be zero even when
                // faculty or participant rows were removed above.
                return _conn.Execute(sqlScript.ToString(), param);
            }
            finally
            {
                // Runs after success or failure, handing back the flag from OpenConnection.
                CloseConnection(isConnectionOpen);
            }

        }

        /// <summary>
        /// Same five-step removal as DeleteUserFromCourses, but limited to rows whose course
        /// belongs to orgId. It uses MySQL's multi-table DELETE alias FROM ... JOIN and UPDATE ...
        /// JOIN ... SET forms to reach organisation_id through course_batches and courses. Because
        /// the joins are INNER, rows whose batch or course row is missing are never touched. As
        /// before, the return value is the count from the final courses batch only.
        /// </summary>
        public int DeleteUserFromCoursesByOrgId(int userId, int orgId)
        {
            // The flag remains false until the connection is opened, for the finally block below.
            var isConnectionOpen = default(bool);
            try
            {
                // The builder is shared by all five batches and must be cleared after each Execute
                // so that statements are not re-run.
                var sqlScript = new StringBuilder();
                // All five batches run on this one open connection, in sequence, without a
                // transaction in this method.
                isConnectionOpen = OpenConnection();
                // Both @userId and @orgId are used by every batch.
                var param = new
                {
                    userId = userId,
                    orgId = orgId
                };
                // Faculty rows are reached through their batch and then the batch's course, to
                // test organisation_id. For a user in batches of two organisations, only the rows
                // under orgId are deleted or cleared.
                sqlScript.Append(@"DELETE bf FROM batch_faculties as bf 
                                    INNER JOIN course_batches as cb ON cb.id = bf.batch_id 
                                    INNER JOIN courses as c ON c.id = cb.course_id 
                                    WHERE bf.user_id = @userId AND c.organisation_id = @orgId; 
                               UPDATE batch_faculties as bf 
                                    INNER JOIN course_batches as cb ON cb.id = bf.batch_id 
                                    INNER JOIN courses as c ON c.id = cb.course_id 
                                    SET bf.created_by = null 
                                    WHERE bf.created_by = @userId AND c.organisation_id = @orgId; 
                               UPDATE batch_faculties as bf 
                                    INNER JOIN course_batches as cb ON cb.id = bf.batch_id 
                                    INNER JOIN courses as c ON c.id = cb.course_id 
                                    SET bf.modified_by = null 
                                    WHERE bf.modified_by = @userId AND c.organisation_id = @orgId;");
                // The affected-row count of this batch is discarded.
                _conn.Execute(sqlScript.ToString(), param);
                sqlScript.Clear();
                // Participant rows in orgId's courses are deleted, and their audit columns are
                // cleared, through the same two-join path as faculties.
                sqlScript.Append(@"DELETE bp FROM batch_participants as bp 
                                    INNER JOIN course_batches as cb ON cb.id = bp.batch_id 
                                    INNER JOIN courses as c ON c.id = cb.course_id 
                                    WHERE user_id = @userId AND c.organisation_id = @orgId; 
                               UPDATE batch_participants as bp 
                                    INNER JOIN course_batches as cb ON cb.id = bp.batch_id 
                                    INNER JOIN courses as c ON c.id = cb.course_id 
                                    SET bp.created_by = null 
                                    WHERE bp.created_by = @userId AND c.organisation_id = @orgId; 
                               UPDATE batch_participants as bp 
                                    INNER JOIN course_batches as cb ON cb.id = bp.batch_id 
                                    INNER JOIN courses as c ON c.id = cb.course_id 
                                    SET bp.modified_by = null 
                                    WHERE bp.modified_by = @userId AND c.organisation_id = @orgId;");
                _conn.Execute(sqlScript.ToString(), param);
                sqlScript.Clear();
                // Batches need only one join, to courses, to find their organisation. Their audit
                // columns are cleared and no batch is deleted.
                sqlScript.Append(@"UPDATE course_batches as cb 
                                    INNER JOIN courses as c ON c.id = cb.course_id 
                                    SET cb.created_by = null 
                                    WHERE cb.created_by = @userId AND c.organisation_id = @orgId;
                               UPDATE course_batches as cb 
                                    INNER JOIN courses as c ON c.id = cb.course_id 
                                    SET cb.modified_by = null 
                                    WHERE cb.modified_by = @userId AND c.organisation_id = @orgId;");
                _conn.Execute(sqlScript.ToString(), param);
                sqlScript.Clear();
                // Course contents link to their course through cc.course_id. They are filtered the
                // same way and only have their audit columns cleared.
                sqlScript.Append(@"UPDATE course_contents as cc 
                                    INNER JOIN courses as c ON c.id = cc.course_id 
                                    SET cc.created_by = null 
                                    WHERE cc.created_by = @userId AND c.organisation_id = @orgId;
                               UPDATE course_contents as cc 
                                    INNER JOIN courses as c ON c.id = cc.course_id 
                                    SET cc.modified_by = null 
                                    WHERE cc.modified_by = @userId AND c.organisation_id = @orgId;");
                _conn.Execute(sqlScript.ToString(), param);
                sqlScript.Clear();

                // courses carries organisation_id itself, so no join is needed here.
                sqlScript.Append(@"UPDATE courses 
                                    SET created_by = null 
                                    WHERE created_by = @userId AND organisation_id = @orgId;
                               UPDATE courses 
                                    SET modified_by = null 
                                    WHERE modified_by = @userId AND organisation_id = @orgId;");
                // Returns the count for this courses batch alone, not a total across the five
                // batches.
                return _conn.Execute(sqlScript.ToString(), param);
            }
            finally
            {
                // Closes using the flag recorded after OpenConnection, even when an Execute
                // throws.
                CloseConnection(isConnectionOpen);
            }

        }

        /// <summary>
        /// Retrieves all course schedules for a given course ID.
        /// </summary>
        /// <param name="courseId">The ID of the course to retrieve schedules for.</param>
        /// <returns>List of CourseScheduleDBO objects.</returns>
        public List<CourseScheduleDBO> GetCourseSchedulesByCourseId(int courseId)
        {
            // The flag is false until the open succeeds. The finally block depends on that.
            var isConnectionOpen = false;
            try
            {
                // Here the connection is opened before the SQL text is built. The SQL is a
                // constant, so the order makes no difference.
                isConnectionOpen = OpenConnection();

                // Only schedules with status = 1 are returned. A course with none yields an empty
                // list.
                var sql = @"
                            SELECT id AS Id,
                                   course_id AS CourseId,
                                   start_date AS StartDate,
                                   frequency AS Frequency,
                                   number_of_sessions AS NumberOfSessions,
                                   next_schedule_date AS NextScheduleDate,
                                   created_on AS CreatedOn,
                                   modified_on AS ModifiedOn,
                                   created_by AS CreatedBy,
                                   modified_by AS ModifiedBy,
                                   status AS Status
                            FROM course_schedules
                            WHERE course_id = @CourseId AND status = 1;";

                // The property name CourseId matches the @CourseId placeholder that Dapper binds
                // by name.
                var param = new { CourseId = courseId };

                return _conn.Query<CourseScheduleDBO>(sql, param).ToList();
            }
            finally
            {
                CloseConnection(isConnectionOpen);
            }
        }

        /// <summary>
        /// Gets all site mappings for a given list of course schedule IDs in a single DB call.
        /// </summary>
        /// <param name="scheduleIds">List of Course Schedule IDs.</param>
        /// <returns>Dictionary of Schedule ID -> List of Site IDs.</returns>
        public Dictionary<int, List<int>> GetSiteMappingsByScheduleIds(List<int> scheduleIds)
        {
            // A null or empty list returns an empty dictionary straight away, without opening a
            // connection or sending a query with an empty IN list.
            if (scheduleIds == null || !scheduleIds.Any())
                return new Dictionary<int, List<int>>();

            // Because of the early return above, this flag and the try/finally only apply when
            // there is at least one id to look up.
            var isConnectionOpen = false;
            try
            {
                isConnectionOpen = OpenConnection();

                // Dapper expands IN @ScheduleIds into one parameter per list element. Only link
                // rows with status = 1 are read.
                var sql = @"
                                SELECT course_schedule_id AS CourseScheduleId, site_id AS SiteId
                                FROM course_schedule_sites
                                WHERE course_schedule_id IN @ScheduleIds AND status = 1;;";

                var param = new { ScheduleIds = scheduleIds };
                // Rows are grouped by schedule id into a dictionary of site-id lists. For ids [5,
                // 7] and rows (5, 10) and (5, 11), the result is {5: [10, 11]}, and 7 is absent
                // rather than mapped to an empty list, so callers must check for the key.
                // Duplicate link rows would repeat a site id in its list.
                return _conn.Query<CourseScheduleSiteDTO>(sql, param)
                           .GroupBy(x => x.CourseScheduleId)
                           .ToDictionary(g => g.Key, g => g.Select(x => x.SiteId).ToList());
            }
            finally
            {
                // Reached only on the non-empty path, and closes what OpenConnection opened there.
                CloseConnection(isConnectionOpen);
            }
        }

        /// <summary>
        /// Gets all faculty mappings for a given list of course schedule IDs in a single DB call.
        /// </summary>
        /// <param name="scheduleIds">List of Course Schedule IDs.</param>
        /// <returns>Dictionary of Schedule ID -> List of faculty IDs.</returns>
        public Dictionary<int, List<int>> GetFacultyMappingsByScheduleIds(List<int> scheduleIds)
        {
            // As with the site mappings, a null or empty id list returns an empty dictionary
            // without touching the database.
            if (scheduleIds == null || !scheduleIds.Any())
                return new Dictionary<int, List<int>>();
            var isConnectionOpen = false;
            try
            {
                // The connection is opened only once there is at least one schedule id to query.
                isConnectionOpen = OpenConnection();

                // The user_id column is read as FacultyId, and only active link rows are included.
                var sql = @"
                                SELECT course_schedule_id AS CourseScheduleId, user_id AS FacultyId
                                FROM course_schedule_faculties
                                WHERE course_schedule_id IN @ScheduleIds AND status = 1;;";

                var param = new { ScheduleIds = scheduleIds };
                // The result is grouped per schedule the same way as the site mappings. Schedules
                // with no active faculty rows are missing from the dictionary, not present with
                // empty lists.
                return _conn.Query<CourseScheduleFacultyDTO>(sql, param)
                           .GroupBy(x => x.CourseScheduleId)
                           .ToDictionary(g => g.Key, g => g.Select(x => x.FacultyId).ToList());
            }
            finally
            {
                // Closes the connection on both success and failure.
                CloseConnection(isConnectionOpen);
            }

        }

        /// <summary>
        /// Atomically marks a course batch quiz as released when it has not already been released.
        /// </summary>
        /// <param name="batchId">The batch ID.</param>
        /// <param name="quizType">The quiz type to update.</param>
        /// <param name="userId">The user who is releasing the quiz.</param>
        /// <returns>Number of updated rows.</returns>
        public int MarkCourseBatchQuizReleased(int batchId, CourseQuizType quizType, int userId)
        {
            // The flag lets finally skip closing a connection that was never opened.
            var isConnectionOpen = default(bool);
            try
            {
                // The interpolated column name always comes from one of these two fixed literals,
                // never from caller text. Any quizType other than PreTraining selects the
                // post-training column.
                var quizColumnName = quizType == CourseQuizType.PreTraining
                    ? "is_pre_training_quiz_released"
                    : "is_post_training_quiz_released";

                // The {quizColumnName} = 0 condition makes the update succeed at most once per
                // batch and quiz type. The first call returns 1 and any later call returns 0. A
                // batch that is missing or has status other than 1 also gives 0, so the return
                // value tells the caller whether this call did the release.
                var sql = $@"UPDATE course_batches
                                    SET {quizColumnName} = 1,
                                        modified_on = @ModifiedOn,
                                        modified_by = @ModifiedBy
                                    WHERE id = @BatchId AND status = 1 AND {quizColumnName} = 0;";

                // The connection is opened only after the column name and SQL text are ready.
                isConnectionOpen = OpenConnection();
                // The modification time is written in UTC, and the releasing user is recorded in
                // modified_by.
                return _conn.Execute(sql, new
                {
                    BatchId = batchId,
                    ModifiedOn = DateTime.UtcNow,
                    ModifiedBy = userId
                });
            }
            finally
            {
                CloseConnection(isConnectionOpen);
            }
        }

        public List<CourseBatchesDBO> GetBatchesByUserIdAsParticipant(List<int> userIds, int? organisationId = null, DateTime? fromDate = null, DateTime? toDate = null)
        {
            // The flag is false until OpenConnection returns, so finally closes only what was
            // opened here.
            var isConnectionOpen = default(bool);
            try
            {
                // Base SQL query
                var sql = @"SELECT bp.id AS Id,
                                        bp.batch_id AS BatchId,
                                        cb.batch_name AS BatchName,
                                        cb.course_id AS CourseId,
                                        c.course_name AS CourseName,
                                        c.is_online_training as IsOnlineTraining,
                                        bp.created_on AS CreatedOn,
                                        bp.created_by AS CreatedBy,
                                        bp.modified_on AS ModifiedOn,
                                        bp.modified_by AS ModifiedBy,
                                        cb.batch_status AS BatchStatus,
                                        bp.emp_code AS EmpCode,
                                        bp.marks AS Marks,
                                        bp.result AS Result,
                                        bp.remarks AS Remarks,
                                        bp.participant_course_status AS ParticipantCourseStatus, 
                                        c.organisation_id AS OrganisationId,
                                        c.course_hrs AS Duration,
                                        cb.start_date AS StartDate,
                                        cb.site_id AS SiteId,
                                        cb.is_pre_training_quiz_released AS IsPreTrainingQuizReleased,
                                        cb.is_post_training_quiz_released AS IsPostTrainingQuizReleased,
                                        bp.user_id AS BatchParticipantUserId
                                    FROM batch_participants AS bp 
                                    JOIN course_batches AS cb ON cb.id = bp.batch_id
                                    JOIN courses AS c ON c.id = cb.course_id
                                    WHERE bp.user_id IN @userIds AND bp.status = 1 AND cb.status = 1 AND c.status = 1
                                    AND (@organisationId IS NULL OR c.organisation_id = @organisationId)
                                    AND (@fromDate IS NULL OR cb.start_date >= @fromDate)
                                    AND (@toDate IS NULL OR cb.start_date <= @toDate);";

                // Parameter object for the SQL query
                var param = new
                {
                    userIds = userIds,
                    organisationId = organisationId,
                    fromDate = fromDate,
                    toDate = toDate
                };

                // Open the database connection
                isConnectionOpen = OpenConnection();
                // Execute the SQL query and return the result
                return _conn.Query<CourseBatchesDBO>(sql, param).ToList();
            }
            finally
            {
                // Closes the connection after the query or after an exception.
                CloseConnection(isConnectionOpen);
            }
        }

        /// <summary>
        /// Faculty counterpart of the participant query, built on batch_faculties with the same
        /// optional organisation and inclusive start-date filters. Id is the faculty row id. Unlike
        /// the participant version, it selects no user id column and no marks, result or
        /// participant status. With several userIds, the selected columns alone do not tell a
        /// caller which user each row belongs to.
        /// </summary>
        public List<CourseBatchesDBO> GetBatchesByUserIdAsFaculty(List<int> userIds, int? organisationId = null, DateTime? fromDate = null, DateTime? toDate = null)
        {
            // The flag stays false until the connection opens, for use in the finally block.
            var isConnectionOpen = default(bool);
            try
            {
                // Base SQL query
                var sql = @"SELECT bf.id AS Id,
                                        bf.batch_id AS BatchId,
                                        cb.batch_name AS BatchName,
                                        cb.course_id AS CourseId,
                                        c.course_name AS CourseName,
                                        c.is_online_training as IsOnlineTraining,
                                        bf.created_on AS CreatedOn,
                                        bf.created_by AS CreatedBy,
                                        bf.modified_on AS ModifiedOn,
                                        bf.modified_by AS ModifiedBy,
                                        c.organisation_id AS OrganisationId,
                                         c.course_hrs AS Duration,
                                        cb.start_date AS StartDate,
                                        cb.batch_status AS BatchStatus,
                                        cb.site_id AS SiteId,
                                        cb.is_pre_training_quiz_released AS IsPreTrainingQuizReleased,
                                        cb.is_post_training_quiz_released AS IsPostTrainingQuizReleased
                                    FROM batch_faculties AS bf 
                                    JOIN course_batches AS cb ON cb.id = bf.batch_id
                                    JOIN courses AS c ON c.id = cb.course_id
                                    WHERE bf.user_id IN @userIds AND bf.status = 1 AND cb.status = 1 AND c.status = 1
                                    AND (@organisationId IS NULL OR c.organisation_id = @organisationId)
                                    AND (@fromDate IS NULL OR cb.start_date >= @fromDate)
                                    AND (@toDate IS NULL OR cb.start_date <= @toDate);";

                // Parameter object for the SQL query
                var param = new
                {
                    userIds = userIds,
                    organisationId = organisationId,
                    fromDate = fromDate,
                    toDate = toDate
                };

                // Open the database connection
                isConnectionOpen = OpenConnection();
                // Execute the SQL query and return the result
                return _conn.Query<CourseBatchesDBO>(sql, param).ToList();
            }
            finally
            {
                // Always runs, passing the recorded flag back to CloseConnection.
                CloseConnection(isConnectionOpen);
            }
        }
    }
}

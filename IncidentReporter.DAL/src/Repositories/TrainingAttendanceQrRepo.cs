/*
 * Data access for marking training attendance by QR scan: it checks that the scanning user holds
 * an allowed role, locks the batch, user, participant and request rows, then records participants,
 * attendance requests, decisions and history. Every method runs on the caller's connection and
 * transaction, so the row locks taken by the FOR UPDATE reads hold until that transaction commits
 * or rolls back. For those locks to protect a later write, the locking read must be issued in the
 * same transaction before it. Rows count as live only when their status column equals the active
 * value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;

namespace IncidentReporter.DAL.Repositories
{
    public class TrainingAttendanceQrRepo : BaseRepo
    {
        /// <summary>
        /// Used both for each status column and for user_organisation.is_active, so both columns
        /// must hold 1 for a membership to count.
        /// </summary>
        private const int ActiveStatus = 1;

        public TrainingAttendanceQrRepo(MySqlConnection connection) : base(connection)
        {
        }

        /// <summary>
        /// True only when the user is active, holds one of the listed roles in this organisation
        /// through an active role, and has a membership row that is both active and flagged
        /// is_active. Dapper expands the id list into an IN list; an empty list matches nothing, so
        /// the result is false.
        /// </summary>
        public bool HasActiveScannerRole(int orgId, int actorId,
            IList<int> roleIds, MySqlTransaction transaction)
        {
            return _conn.ExecuteScalar<bool>(@"
                SELECT EXISTS (
                    SELECT 1 FROM user_mimeto_role ur
                    JOIN mimeto_roles r ON r.id = ur.mimeto_role_id AND r.status = @ActiveStatus
                    JOIN users u ON u.id = ur.user_id AND u.status = @ActiveStatus
                    WHERE ur.org_id = @orgId AND ur.user_id = @actorId
                        AND ur.mimeto_role_id IN @roleIds
                        AND EXISTS (
                            SELECT 1 FROM user_organisation uo WHERE uo.user_id = ur.user_id
                                AND uo.organisation_id = @orgId
                                AND uo.status = @ActiveStatus AND uo.is_active = @ActiveStatus));",
                new { orgId, actorId, roleIds, ActiveStatus }, transaction);
        }

        /// <summary>
        /// Locks the batch row and returns null when the batch, its course, or the course's
        /// organisation does not match; organisation ownership is checked through the course, not
        /// the batch.
        /// </summary>
        public TrainingAttendanceQrBatchDBO GetBatchForUpdate(int orgId, int batchId,
            MySqlTransaction transaction)
        {
            return _conn.QueryFirstOrDefault<TrainingAttendanceQrBatchDBO>(@"
                SELECT cb.id AS Id, cb.site_id AS SiteId, cb.batch_status AS BatchStatus,
                    cb.training_need_identification_id AS TrainingNeedIdentificationId,
                    cb.created_source AS CreatedSource
                FROM course_batches cb
                JOIN courses c ON c.id = cb.course_id AND c.status = @ActiveStatus
                WHERE cb.id = @batchId AND c.organisation_id = @orgId
                    AND cb.status = @ActiveStatus FOR UPDATE;",
                new { orgId, batchId, ActiveStatus }, transaction);
        }

        /// <summary>
        /// Plain read without a lock; returns an empty list when the batch has no active site rows.
        /// </summary>
        public List<int> GetBatchSites(int orgId, int batchId, MySqlTransaction transaction)
        {
            return _conn.Query<int>(@"
                SELECT site_id FROM batch_sites
                WHERE batch_id = @batchId AND organisation_id = @orgId
                    AND status = @ActiveStatus;",
                new { orgId, batchId, ActiveStatus }, transaction).ToList();
        }

        /// <summary>
        /// Locks an active user who has an active membership in the organisation; a null display
        /// name comes back as an empty string, and null is returned when there is no match.
        /// </summary>
        public TrainingAttendanceQrUserDBO GetActiveUserForUpdate(int orgId, int userId,
            MySqlTransaction transaction)
        {
            return _conn.QueryFirstOrDefault<TrainingAttendanceQrUserDBO>(@"
                SELECT u.id AS Id, COALESCE(u.display_name, '') AS DisplayName
                FROM users u WHERE u.id = @userId AND u.status = @ActiveStatus
                    AND EXISTS (
                        SELECT 1 FROM user_organisation uo WHERE uo.user_id = u.id
                            AND uo.organisation_id = @orgId AND uo.status = @ActiveStatus
                            AND uo.is_active = @ActiveStatus) FOR UPDATE;",
                new { orgId, userId, ActiveStatus }, transaction);
        }

        /// <summary>
        /// Locks the batch participant row, giving precedence to a Present row.
        /// </summary>
        public BatchParticipantsDBO GetParticipantForUpdate(int batchId, int userId,
            MySqlTransaction transaction)
        {
            // Present rows sort ahead of every other attendance value, and ties go to the lowest
            // id; for example, with id 5 Absent and id 9 Present, row 9 is returned and locked.
            return _conn.QueryFirstOrDefault<BatchParticipantsDBO>(@"
                SELECT id AS Id, attendance AS Attendance,
                    is_additional_participant AS IsAdditionalParticipant
                FROM batch_participants
                WHERE batch_id = @batchId AND user_id = @userId AND status = @ActiveStatus
                ORDER BY CASE WHEN attendance = 'Present' THEN 0 ELSE 1 END, id
                LIMIT 1 FOR UPDATE;", new { batchId, userId, ActiveStatus }, transaction);
        }

        /// <summary>
        /// Inserts a new participant already marked Present, using ActionOn for the created,
        /// modified and marked times and the acting user for all three authors. Batch status is
        /// written as the literal 0, and course status and attendance are stored as enum names.
        /// </summary>
        public void AddPresentParticipant(TrainingAttendanceQrResult result, int actorId,
            MySqlTransaction transaction)
        {
            _conn.Execute(@"
                INSERT INTO batch_participants
                    (batch_id, user_id, created_on, created_by, modified_on, modified_by,
                     batch_status, status, participant_course_status, attendance,
                     attendance_marked_on, attendance_marked_by, is_additional_participant)
                VALUES (@BatchId, @ParticipantUserId, @ActionOn, @actorId, @ActionOn, @actorId,
                    @BatchStatus, @ActiveStatus, @CourseStatus, @Attendance,
                    @ActionOn, @actorId, @IsAdditionalParticipant);",
            new
            {
                result.BatchId, result.ParticipantUserId, result.ActionOn,
                result.IsAdditionalParticipant, actorId,
                BatchStatus = 0,
                CourseStatus = ParticipantCourseStatus.Planned.ToString(),
                Attendance = AttendanceEnum.Present.ToString(),
                ActiveStatus
            }, transaction);
        }

        /// <summary>
        /// The additional flag is ORed with the stored value, so it can be set but never cleared
        /// here: a stored 1 with a false input stays 1. The affected row count is not returned, so
        /// an id that matches no active row changes nothing without any signal.
        /// </summary>
        public void MarkParticipantPresent(int participantId, TrainingAttendanceQrResult result,
            int actorId, MySqlTransaction transaction)
        {
            _conn.Execute(@"
                UPDATE batch_participants
                SET attendance = @Attendance, attendance_marked_on = @ActionOn,
                    attendance_marked_by = @actorId, modified_on = @ActionOn,
                    modified_by = @actorId,
                    is_additional_participant =
                        (is_additional_participant OR @IsAdditionalParticipant)
                WHERE id = @participantId AND status = @ActiveStatus;",
                new
                {
                    participantId, result.ActionOn, result.IsAdditionalParticipant, actorId,
                    Attendance = AttendanceEnum.Present.ToString(), ActiveStatus
                }, transaction);
        }

        /// <summary>
        /// Sets the additional flag to true without touching attendance or the marked fields.
        /// </summary>
        public void FlagAdditionalParticipant(int participantId, DateTime now, int actorId,
            MySqlTransaction transaction)
        {
            _conn.Execute(@"
                UPDATE batch_participants
                SET is_additional_participant = @Additional,
                    modified_on = @now, modified_by = @actorId
                WHERE id = @participantId AND status = @ActiveStatus;",
                new { participantId, now, actorId, Additional = true, ActiveStatus },
                transaction);
        }

        /// <summary>
        /// Looks up the request by participant rather than by id and selects only Id and Status, so
        /// other fields such as ParticipantUserId keep their defaults; null means no active request
        /// exists.
        /// </summary>
        public TrainingAttendanceQrPendingRequest GetRequestForUpdate(int orgId, int batchId,
            int userId, MySqlTransaction transaction)
        {
            return _conn.QueryFirstOrDefault<TrainingAttendanceQrPendingRequest>(@"
                SELECT id AS Id, decision_status AS Status
                FROM training_attendance_qr_requests
                WHERE organisation_id = @orgId AND batch_id = @batchId
                    AND participant_user_id = @userId AND status = @ActiveStatus FOR UPDATE;",
                new { orgId, batchId, userId, ActiveStatus }, transaction);
        }

        /// <summary>
        /// Scoped by organisation and batch as well as id, so an id belonging to another batch
        /// returns null; unlike the participant lookup, this query also fills ParticipantUserId.
        /// </summary>
        public TrainingAttendanceQrPendingRequest GetRequestByIdForUpdate(int orgId, int batchId,
            int requestId, MySqlTransaction transaction)
        {
            return _conn.QueryFirstOrDefault<TrainingAttendanceQrPendingRequest>(@"
                SELECT id AS Id, participant_user_id AS ParticipantUserId, decision_status AS Status
                FROM training_attendance_qr_requests
                WHERE id = @requestId AND organisation_id = @orgId AND batch_id = @batchId
                    AND status = @ActiveStatus FOR UPDATE;",
                new { orgId, batchId, requestId, ActiveStatus }, transaction);
        }

        public int AddRequest(int orgId, TrainingAttendanceQrResult result, int actorId,
            MySqlTransaction transaction)
        {
            // The insert and LAST_INSERT_ID run as one command on the same connection, so the
            // returned value is the id of the row just added.
            return _conn.ExecuteScalar<int>(@"
                INSERT INTO training_attendance_qr_requests
                    (organisation_id, batch_id, participant_user_id, decision_status,
                     created_on, created_by, status)
                VALUES (@orgId, @BatchId, @ParticipantUserId, @RequestStatus,
                    @ActionOn, @actorId, @ActiveStatus);
                SELECT LAST_INSERT_ID();",
                new
                {
                    orgId, result.BatchId, result.ParticipantUserId, result.RequestStatus,
                    result.ActionOn, actorId, ActiveStatus
                }, transaction);
        }

        /// <summary>
        /// Matches on request id and batch id only; the organisation was checked when the request
        /// was loaded. The decision is written to modified_on and modified_by, which GetRequests
        /// reads back as the decision time and author.
        /// </summary>
        public void UpdateRequestDecision(TrainingAttendanceQrResult result, int actorId,
            string reason, MySqlTransaction transaction)
        {
            _conn.Execute(@"
                UPDATE training_attendance_qr_requests
                SET decision_status = @RequestStatus, modified_on = @ActionOn,
                    modified_by = @actorId, decision_reason = @reason
                WHERE id = @RequestId AND batch_id = @BatchId AND status = @ActiveStatus;",
                new
                {
                    result.RequestId, result.BatchId, result.RequestStatus,
                    result.ActionOn, actorId, reason, ActiveStatus
                }, transaction);
        }

        /// <summary>
        /// Writes a history entry whose entity id is the batch id and whose entity type is the
        /// TrainingRegister name, with the same time and actor in both the created and modified
        /// fields.
        /// </summary>
        public void AddHistory(int batchId, string comment, int actorId, DateTime now,
            MySqlTransaction transaction)
        {
            _conn.Execute(@"
                INSERT INTO training_need_identification_history
                    (entity_id, entity_type, comment, created_on, created_by,
                     modified_on, modified_by, status)
                VALUES (@batchId, @EntityType, @comment, @now, @actorId,
                    @now, @actorId, @ActiveStatus);",
                new
                {
                    batchId, EntityType = TniCommentEntityType.TrainingRegister.ToString(),
                    comment, now, actorId, ActiveStatus
                }, transaction);
        }

        public List<TrainingAttendanceQrPendingRequest> GetRequests(int orgId, int batchId,
            MySqlTransaction transaction)
        {
            // Newest requests come first by descending id. The users join has no status filter, so
            // requests from inactive users are still listed, and ParticipantName can be null
            // because there is no COALESCE here.
            return _conn.Query<TrainingAttendanceQrPendingRequest>(@"
                SELECT r.id AS Id, r.participant_user_id AS ParticipantUserId,
                    u.display_name AS ParticipantName, r.decision_status AS Status,
                    r.created_on AS RequestedOn, r.created_by AS RequestedBy,
                    r.modified_on AS DecidedOn, r.modified_by AS DecidedBy,
                    r.decision_reason AS DecisionReason
                FROM training_attendance_qr_requests r
                JOIN users u ON u.id = r.participant_user_id
                WHERE r.organisation_id = @orgId AND r.batch_id = @batchId
                    AND r.status = @ActiveStatus ORDER BY r.id DESC;",
                new { orgId, batchId, ActiveStatus }, transaction).ToList();
        }
    }
}

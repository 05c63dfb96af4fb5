/*
 * Serves the training-need, batch, nomination and reminder features with Dapper queries against
 * MySQL on the _conn connection from BaseRepo. Each method opens the connection, runs its SQL and
 * hands the flag OpenConnection returned to CloseConnection in a finally block. Deletions are
 * soft: status moves from active (1) to deleted (0), and the active checks in the read queries
 * skip removed rows. Writes that span several statements or rows share one transaction, so a
 * thrown error undoes the earlier ones. Read queries with optional filters append SQL fragments
 * only for the request fields that are set.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    public partial class CoursesRepo : BaseRepo
    {
        // =====================================================================
        // DELETE COMPLETE TNI & NOMINATION FLOW (ATOMIC TRANSACTION)
        // =====================================================================
        public async Task<bool> DeleteTniCompleteFlowAsync(int tniId, int orgId, bool isNominationsEnabled, int modifiedBy)
        {
            // isOpened keeps what OpenConnection reported, so the finally block can hand it back
            // to CloseConnection even when an exception interrupts the steps.
            bool isOpened = false;
            // Declared outside the try so the catch can roll back. It stays null if opening the
            // connection or beginning the transaction throws, and the null-conditional call then
            // skips the rollback.
            MySql.Data.MySqlClient.MySqlTransaction transaction = null;

            try
            {
                isOpened = OpenConnection();
                // Every step below receives this transaction. A statement run without it would not
                // be covered by the rollback.
                transaction = _conn.BeginTransaction(); // Start atomic transaction block

                // One timestamp is shared by all three steps, so every row stamped by this
                // deletion carries the same modified_on value.
                DateTime now = DateTime.UtcNow;
                // Rows are never removed: each statement moves status from 1 to 0. The status =
                // @ActiveStatus guard leaves rows already at 0 untouched, so repeating the call
                // changes no batch or nomination rows.
                int deletedStatus = 0;
                int activeStatus = 1;

                // --- STEP 1: DELETE COURSE BATCHES & ASSOCIATIONS (ALWAYS DELETED) ---
                string deleteBatchesCourseSql = @"
                    -- Delete Batch Participants
                    UPDATE batch_participants bp
                    INNER JOIN course_batches cb ON bp.batch_id = cb.id
                    SET bp.status = @DeletedStatus, bp.modified_on = @Now, bp.modified_by = @ModifiedBy
                    WHERE cb.training_need_identification_id = @TniId AND bp.status = @ActiveStatus;

                    -- Delete Batch Contractors
                    UPDATE batch_contractors bc
                    INNER JOIN course_batches cb ON bc.batch_id = cb.id
                    SET bc.status = @DeletedStatus
                    WHERE cb.training_need_identification_id = @TniId AND bc.status = @ActiveStatus;

                    -- Delete Batch Sites
                    UPDATE batch_sites bs
                    INNER JOIN course_batches cb ON bs.batch_id = cb.id
                    SET bs.status = @DeletedStatus
                    WHERE cb.training_need_identification_id = @TniId AND bs.status = @ActiveStatus;

                    -- Delete Course Batches
                    UPDATE course_batches
                    SET status = @DeletedStatus, modified_on = @Now, modified_by = @ModifiedBy
                    WHERE training_need_identification_id = @TniId AND status = @ActiveStatus;
                ";
                // Participants, contractors and sites are found through their batch's
                // training_need_identification_id. That batch join has no status check, so these
                // rows are flipped even where the batch itself was already inactive. Only
                // participant and batch rows get modified_on and modified_by.
                await _conn.ExecuteAsync(deleteBatchesCourseSql, new { TniId = tniId, DeletedStatus = deletedStatus, ActiveStatus = activeStatus, Now = now, ModifiedBy = modifiedBy }, transaction).ConfigureAwait(false);

                // --- STEP 2: DELETE NOMINATIONS (IF ENABLED AT ORG) ---
                if (isNominationsEnabled)
                {
                    // Skipped when nominations are off for the organisation, so nomination rows
                    // stay active. The caller supplies this flag; the method does not look it up.
                    string deleteNominationsSql = @"
                        -- Delete Nomination Users
                        UPDATE training_nomination_users tnu
                        INNER JOIN training_nominations tn ON tnu.nomination_id = tn.id
                        SET tnu.status = @DeletedStatus
                        WHERE tn.training_need_identification_id = @TniId AND tnu.status = @ActiveStatus;

                        -- Delete Nomination Courses
                        UPDATE training_nomination_courses tnc
                        INNER JOIN training_nominations tn ON tnc.nomination_id = tn.id
                        SET tnc.status = @DeletedStatus
                        WHERE tn.training_need_identification_id = @TniId AND tnc.status = @ActiveStatus;

                        -- Delete Nomination Departments
                        UPDATE training_nomination_departments tnd
                        INNER JOIN training_nominations tn ON tnd.nomination_id = tn.id
                        SET tnd.status = @DeletedStatus
                        WHERE tn.training_need_identification_id = @TniId AND tnd.status = @ActiveStatus;

                        -- Delete Nomination Sites
                        UPDATE training_nomination_sites tns
                        INNER JOIN training_nominations tn ON tns.nomination_id = tn.id
                        SET tns.status = @DeletedStatus
                        WHERE tn.training_need_identification_id = @TniId AND tns.status = @ActiveStatus;

                        -- Delete Main Nominations Table
                        UPDATE training_nominations
                        SET status = @DeletedStatus, modified_on = @Now, modified_by = @ModifiedBy
                        WHERE training_need_identification_id = @TniId AND organisation_id = @OrgId AND status = @ActiveStatus;
                    ";
                    // Nomination child tables are reached through training_nominations by need id
                    // alone, while the parent nominations statement also requires organisation_id
                    // = @OrgId.
                    await _conn.ExecuteAsync(deleteNominationsSql, new { TniId = tniId, OrgId = orgId, DeletedStatus = deletedStatus, ActiveStatus = activeStatus, Now = now, ModifiedBy = modifiedBy }, transaction).ConfigureAwait(false);
                }

                // --- STEP 3: DELETE MAIN TNI COHORTS & ROLES ---
                string deleteTniSql = @"
                    -- Delete TNI Roles
                    UPDATE training_need_identification_roles tr
                    INNER JOIN training_need_identification t ON tr.training_need_identification_id = t.id
                    SET tr.status = @DeletedStatus
                    WHERE tr.training_need_identification_id = @TniId AND t.organisation_id = @OrgId AND tr.status = @ActiveStatus;

                    -- Delete TNI Courses
                    UPDATE training_need_identification_courses tc
                    INNER JOIN training_need_identification t ON tc.training_need_identification_id = t.id
                    SET tc.status = @DeletedStatus
                    WHERE tc.training_need_identification_id = @TniId AND t.organisation_id = @OrgId AND tc.status = @ActiveStatus;

                    -- Delete Main TNI Record
                    UPDATE training_need_identification
                    SET status = @DeletedStatus, modified_on = @Now, modified_by = @ModifiedBy
                    WHERE id = @TniId AND organisation_id = @OrgId AND status = @ActiveStatus;
                ";
                // The main record, roles and courses are filtered by organisation here, while the
                // batch updates match on the need id alone.
                int rows = await _conn.ExecuteAsync(deleteTniSql, new { TniId = tniId, OrgId = orgId, DeletedStatus = deletedStatus, ActiveStatus = activeStatus, Now = now, ModifiedBy = modifiedBy }, transaction).ConfigureAwait(false);

                // rows is the count from the step 3 call only. When it is zero, for example
                // because the need is already soft-deleted or belongs to another organisation, the
                // rollback also undoes steps 1 and 2. The caller then gets false and no change
                // from this call persists.
                if (rows == 0)
                {
                    transaction.Rollback();
                    return false;
                }

                // Reached only after every statement succeeded and step 3 reported at least one
                // affected row, so all three steps become visible together.
                transaction.Commit(); // Commit all changes cleanly to the database
                return true;
            }
            catch (Exception)
            {
                // A failure in any step undoes the whole deletion. The bare throw then passes the
                // original exception, with its stack trace, to the caller.
                transaction?.Rollback(); // Automatic safety rollback on exception
                throw;
            }
            finally
            {
                // Runs on success, on the false return and on exceptions alike.
                CloseConnection(isOpened);
            }
        }

        // =====================================================================
        // GET ALLOCATED PARTICIPANTS BY TNI ID
        // =====================================================================
        public List<AllocatedParticipantDto> GetAllocatedParticipantsByTniId(long tniId)
        {
            bool isOpened = false;
            try
            {
                // Returns one row per active participant per active batch of the need, so a user
                // allocated to two batches appears twice. A participant whose user, course or
                // batch is inactive is left out, because every joined table must be active.
                var sql = @"
                    SELECT u.id AS UserId, 
                           u.email AS Email, 
                           bp.batch_id AS BatchId,
                           cb.batch_name AS BatchName,
                           c.id AS CourseId,
                           c.course_name AS CourseName,
                           cb.start_date AS StartDate
                    FROM batch_participants bp
                    JOIN course_batches cb ON bp.batch_id = cb.id
                    JOIN courses c ON cb.course_id = c.id
                    JOIN users u ON bp.user_id = u.id
                    WHERE cb.training_need_identification_id = @TniId 
                      AND bp.status = @ActiveStatus 
                      AND cb.status = @ActiveStatus 
                      AND c.status = @ActiveStatus 
                      AND u.status = @ActiveStatus";

                isOpened = OpenConnection();
                // ToList runs before the finally block closes the connection, so the caller gets a
                // finished list.
                return _conn.Query<AllocatedParticipantDto>(sql, new { TniId = tniId, ActiveStatus = (int)RecordStatus.Active }).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        // =====================================================================
        // DYNAMIC ROLE CONTACTS RESOLUTION FOR WEBHOOKS
        // =====================================================================
        public async Task<List<int>> FetchInformToUserIdsBasedOnRolesFromPreference(int orgId, int moduleId, string statusName = null)
        {
            bool isOpened = false;
            try
            {
                // The SQL is built in two parts because the status_name condition differs in form,
                // not only in value, between null and non-null input.
                StringBuilder query = new StringBuilder();
                // Finds users who hold a role that an active preference for this module names as
                // inform-to, within the same organisation. The users must also be active in users
                // and in user_organisation. The one @Status value of 1 is compared with status and
                // with is_active alike.
                query.Append(@"
                    SELECT u.id
                    FROM module_assigned_to_preferences pref
                    JOIN user_mimeto_role uar 
                        ON uar.mimeto_role_id = pref.inform_to_mimeto_role_id 
                        AND uar.org_id = pref.organisation_id
                    JOIN mimeto_roles ar 
                        ON ar.id = uar.mimeto_role_id
                    JOIN users u
                        ON u.id = uar.user_id
                    JOIN user_organisation uo
                        ON uo.user_id = uar.user_id 
                        AND uo.organisation_id = @OrgId
                    WHERE pref.organisation_id = @OrgId
                      AND pref.mimeto_module_id = @ModuleId
                      AND pref.status = @Status
                      AND uo.status = @Status
                      AND uo.is_active = @Status
                      AND u.status = @Status
                      AND pref.inform_to_mimeto_role_id IS NOT NULL ");

                // In SQL, equality with NULL is never true, so a null statusName has to become IS
                // NULL. Otherwise preferences with no status name could never match.
                if (statusName == null)
                {
                    query.Append("AND status_name is NULL");
                }
                else
                {
                    query.Append("AND status_name = @StatusName");
                }
                query.Append(";");

                isOpened = OpenConnection();

                // StatusName is passed even when null; the IS NULL branch simply does not
                // reference it.
                var queryParam = new
                {
                    OrgId = orgId,
                    ModuleId = moduleId,
                    StatusName = statusName,
                    Status = 1
                };

                var userIds = await _conn.QueryAsync<int>(query.ToString(), queryParam);
                // SQL returns a user once per matching preference and role pair. For example, a
                // user in two inform-to roles for the module comes back twice, and Distinct
                // reduces that to one id.
                return userIds.Distinct().ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        // =====================================================================
        // GET BATCHES BY SPECIFIC START DATE (PRE-BATCH REMINDERS)
        // 
        //  NOTE: targetDate must already be in UTC (pass DateTime.UtcNow.Date)
        // =====================================================================
        public async Task<List<CourseBatchesDBO>> GetBatchesByStartDateAsync(int orgId, DateTime targetDate)
        {
            bool isOpened = false;
            try
            {
                // DATE() on both sides compares calendar days only, so any start time on the
                // target day matches. A batch at 09:30 and one at 23:59 both qualify, while one at
                // 00:00 the next day does not.
                var sql = @"
                    SELECT cb.id AS Id, 
                           cb.course_id AS CourseId, 
                           cb.batch_name AS BatchName, 
                           cb.training_need_identification_id AS TrainingNeedIdentificationId,
                           cb.start_date AS StartDate
                    FROM course_batches cb
                    JOIN courses c ON cb.course_id = c.id
                    WHERE c.organisation_id = @OrgId 
                      AND DATE(cb.start_date) = DATE(@TargetDate) 
                      AND cb.status = @ActiveStatus 
                      AND cb.batch_status != @BatchStatus";

                isOpened = OpenConnection();

                // batch_status is text and is compared with the enum's name. A NULL batch_status
                // makes != evaluate to NULL, so such batches are excluded as well as completed
                // ones.
                var queryParam = new
                {
                    OrgId = orgId,
                    TargetDate = targetDate,
                    BatchStatus = CourseBatchStatus.COMPLETED.ToString(),
                    ActiveStatus = (int)RecordStatus.Active
                };

                var results = await _conn.QueryAsync<CourseBatchesDBO>(sql, queryParam).ConfigureAwait(false);
                return results.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        // =====================================================================
        // GET PARTICIPANT CONTACTS BY BATCH ID
        // =====================================================================
        public List<BatchParticipantContactDto> GetParticipantContactsByBatchId(int batchId)
        {
            bool isOpened = false;
            try
            {
                // Lists active participants of one batch joined to their active user rows.
                // ParticipantName comes from the participant record, not from users.
                var sql = @"
                    SELECT u.id AS UserId, u.email AS Email, bp.participant_name AS ParticipantName
                    FROM batch_participants bp
                    JOIN users u ON bp.user_id = u.id
                    WHERE bp.batch_id = @BatchId 
                      AND bp.status = @ActiveStatus 
                      AND u.status = @ActiveStatus";

                isOpened = OpenConnection();
                return _conn.Query<BatchParticipantContactDto>(sql, new { BatchId = batchId, ActiveStatus = (int)RecordStatus.Active }).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        // =====================================================================
        // GET UPCOMING BATCHES IN UTC WINDOW (POST-BATCH TNI/SELF/DEFAULT REMINDERS)
        // 
        //  NOTE: Both utcStart and utcEnd MUST already be converted to UTC by the caller
        // =====================================================================
        public async Task<List<CourseBatchesDBO>> GetUpcomingBatchesInWindowAsync(int orgId, DateTime utcStart, DateTime utcEnd)
        {
            bool isOpened = false;
            try
            {
                // BETWEEN includes both ends, so a batch starting exactly at utcStart or utcEnd is
                // returned. Two adjacent windows that share a boundary would both return a batch
                // starting on it.
                var sql = @"
                    SELECT cb.id AS Id, 
                           cb.course_id AS CourseId, 
                           cb.batch_name AS BatchName, 
                           cb.training_need_identification_id AS TrainingNeedIdentificationId,
                           cb.start_date AS StartDate
                    FROM course_batches cb
                    JOIN courses c ON cb.course_id = c.id
                    WHERE c.organisation_id = @OrgId 
                      AND cb.start_date BETWEEN @UtcStart AND @UtcEnd 
                      AND cb.status = @ActiveStatus 
                      AND cb.batch_status != @BatchStatus";

                isOpened = OpenConnection();

                // Completed batches are excluded the same way as in the start-date query,
                // including those whose batch_status is NULL.
                var queryParam = new
                {
                    OrgId = orgId,
                    UtcStart = utcStart,
                    UtcEnd = utcEnd,
                    BatchStatus = CourseBatchStatus.COMPLETED.ToString(),
                    ActiveStatus = (int)RecordStatus.Active
                };

                var results = await _conn.QueryAsync<CourseBatchesDBO>(sql, queryParam).ConfigureAwait(false);
                return results.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        // =====================================================================
        // SWAP PARTICIPANTS BETWEEN BATCHES (MULTI-IDS IN SINGLE TRANSACTION)
        // =====================================================================
        public async Task<bool> SwapParticipantsAsync(SwapParticipantsRequestDTO request, int currentUserId)
        {
            bool isOpened = false;
            try
            {
                OpenConnection();
                isOpened = true;

                // The using block disposes the transaction after the commit or rollback. Both
                // directions of the swap run on it, so they succeed or fail together.
                using (var transaction = _conn.BeginTransaction())
                {
                    try
                    {
                        // One statement serves both directions. It re-points matching active
                        // participant rows from @SourceBatchId to @TargetBatchId, and Dapper
                        // expands @UserIds into one parameter per id.
                        var updateQuery = @"
                            UPDATE batch_participants 
                            SET batch_id = @TargetBatchId,
                                modified_on = @ModifiedOn,
                                modified_by = @ModifiedBy
                            WHERE batch_id = @SourceBatchId 
                              AND user_id IN @UserIds
                              AND status = @ActiveStatus;";

                        int totalUpdatedRows = 0;

                        // A null or empty list skips its direction, so no statement runs for it.
                        if (request.ParticipantIdsFromSourceToTarget != null && request.ParticipantIdsFromSourceToTarget.Any())
                        {
                            int rows = await _conn.ExecuteAsync(updateQuery, new
                            {
                                TargetBatchId = request.TargetBatchId,
                                SourceBatchId = request.SourceBatchId,
                                UserIds = request.ParticipantIdsFromSourceToTarget,
                                ModifiedOn = DateTime.UtcNow,
                                ModifiedBy = currentUserId,
                                ActiveStatus = (int)RecordStatus.Active
                            }, transaction);
                            totalUpdatedRows += rows;
                        }

                        // Runs after the first move, with the batch ids exchanged. An id listed in
                        // both directions is first moved into the target batch and then straight
                        // back. It ends in its original batch and adds to the count twice.
                        if (request.ParticipantIdsFromTargetToSource != null && request.ParticipantIdsFromTargetToSource.Any())
                        {
                            int rows = await _conn.ExecuteAsync(updateQuery, new
                            {
                                TargetBatchId = request.SourceBatchId,
                                SourceBatchId = request.TargetBatchId,
                                UserIds = request.ParticipantIdsFromTargetToSource,
                                ModifiedOn = DateTime.UtcNow,
                                ModifiedBy = currentUserId,
                                ActiveStatus = (int)RecordStatus.Active
                            }, transaction);
                            totalUpdatedRows += rows;
                        }

                        // Commits even when nothing moved. The result only reports whether at
                        // least one row changed, so two empty lists, or ids with no active row in
                        // the given batch, give false.
                        transaction.Commit();
                        return totalUpdatedRows > 0;
                    }
                    catch
                    {
                        // If the second direction throws, this also undoes the first.
                        transaction.Rollback();
                        throw;
                    }
                }
            }
            finally
            {
                if (isOpened) CloseConnection(true);
            }
        }

        // =====================================================================
        // GET PARTICIPANTS FROM OTHER COURSE BATCHES BY DEPARTMENT FILTER
        // =====================================================================
        public async Task<List<OtherBatchParticipantDTO>> GetOtherBatchParticipantsByDepartmentAsync(int orgId, GetBatchParticipantsByDepartmentRequestDTO request)
        {
            bool isOpened = false;
            try
            {
                var queryBuilder = new StringBuilder();
                // DISTINCT collapses the repeated rows the user_departments join produces, one per
                // department a participant belongs to. That inner join also drops participants
                // with no active department row, even when no department filter is given. Users
                // are left-joined with the active check inside ON, so an inactive or missing user
                // still yields a row, with EmpCode taken from bp.emp_code.
                queryBuilder.Append(@"
                    SELECT DISTINCT
                        bp.id AS ParticipantId,
                        bp.user_id AS UserId,
                        COALESCE(u.employee_number, bp.emp_code) AS EmpCode,
                        COALESCE(
                            NULLIF(u.display_name, ''), 
                            CONCAT_WS(' ', u.first_name, u.last_name), 
                            bp.participant_name
                        ) AS UserName,
                        cb.id AS BatchId,
                        cb.batch_name AS BatchName,
                        cb.start_date AS StartDate
                    FROM batch_participants bp
                    INNER JOIN course_batches cb 
                        ON bp.batch_id = cb.id
                    INNER JOIN courses c 
                        ON cb.course_id = c.id
                    INNER JOIN user_departments ud 
                        ON ud.user_id = bp.user_id
                    LEFT JOIN users u 
                        ON u.id = bp.user_id AND u.status = @ActiveStatus
                    WHERE cb.batch_status != @BatchStatusCompleted
                      AND c.organisation_id = @OrgId
                      AND cb.status = @ActiveStatus
                      AND bp.status = @ActiveStatus
                      AND ud.status = @ActiveStatus");

                // Each optional filter is appended only when its request field is set, while the
                // parameter object below always carries every value.
                if (request.TrainingNeedIdentificationId != null)
                {
                    queryBuilder.Append(" AND cb.training_need_identification_id = @TniId");
                }

                if (request.CourseId != null)
                {
                    queryBuilder.Append(" AND cb.course_id = @CourseId");
                }

                // This excludes rows by batch, not by user. A user who is in this batch and also
                // in another still appears through the other batch.
                if (request.BatchId != null)
                {
                    // Exclude users currently residing inside this target batch
                    queryBuilder.Append(" AND cb.id != @ExcludeBatchId");
                }

                // An empty list adds no condition, the same as null, so every department is
                // included.
                if (request.DepartmentIds != null && request.DepartmentIds.Any())
                {
                    queryBuilder.Append(" AND ud.department_id IN @DepartmentIds");
                }

                var queryParam = new
                {
                    TniId = request.TrainingNeedIdentificationId,
                    CourseId = request.CourseId,
                    ExcludeBatchId = request.BatchId,
                    DepartmentIds = request.DepartmentIds,
                    BatchStatusCompleted = CourseBatchStatus.COMPLETED.ToString(),
                    OrgId = orgId,
                    ActiveStatus = (int)RecordStatus.Active
                };

                isOpened = OpenConnection();
                var results = await _conn.QueryAsync<OtherBatchParticipantDTO>(queryBuilder.ToString(), queryParam);
                return results.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        // =====================================================================
        // GET COURSE BATCHES BY DEPARTMENT, SITE & DATE RANGE FILTERS
        // =====================================================================
        public async Task<List<BatchByDepartmentDTO>> GetCourseBatchesByDepartmentAsync(int orgId, GetBatchesByDepartmentRequestDTO request)
        {
            bool isOpened = false;
            try
            {
                var queryBuilder = new StringBuilder();
                // Roles come in through a LEFT JOIN, so a batch yields one row per active need
                // role. A batch with no such role, or with no need, gives a single row with NULL
                // role columns. RoleId and RoleName come last in the select list because splitOn
                // starts the second mapped object at RoleId.
                queryBuilder.Append(@"
                    SELECT 
                        cb.id AS BatchId,
                        cb.start_date AS StartDate,
                        cb.batch_name AS BatchName,
                        cb.batch_status AS BatchStatus,
                        cb.course_id AS CourseId,
                        cb.is_frozen AS IsFrozen,
                        cb.status AS Status,
                        tr.mimeto_role_id AS RoleId,
                        ar.name AS RoleName
                    FROM course_batches cb
                    INNER JOIN courses c 
                        ON cb.course_id = c.id
                    LEFT JOIN training_need_identification_roles tr 
                        ON tr.training_need_identification_id = cb.training_need_identification_id AND tr.status = @ActiveStatus
                    LEFT JOIN mimeto_roles ar 
                        ON ar.id = tr.mimeto_role_id
                    WHERE cb.status = @ActiveStatus
                      AND c.organisation_id = @OrgId");

                if (request.TrainingNeedIdentificationId != null)
                {
                    queryBuilder.Append(" AND cb.training_need_identification_id = @TniId");
                }

                if (request.CourseId != null)
                {
                    queryBuilder.Append(" AND cb.course_id = @CourseId");
                }

                // Sites and departments are matched in EXISTS subqueries, so a batch with many
                // matching sites or participants still produces one row per role instead of
                // multiplying.
                if (request.SiteIds != null && request.SiteIds.Any())
                {
                    queryBuilder.Append(@"
                      AND EXISTS (
                          SELECT 1 
                          FROM batch_sites bs
                          WHERE bs.batch_id = cb.id
                            AND bs.site_id IN @SiteIds
                            AND bs.status = @ActiveStatus
                      )");
                }

                // A batch qualifies when at least one active participant has an active membership
                // in one of the listed departments.
                if (request.DepartmentIds != null && request.DepartmentIds.Any())
                {
                    queryBuilder.Append(@"
                      AND EXISTS (
                          SELECT 1 
                          FROM batch_participants bp
                          INNER JOIN user_departments ud 
                              ON ud.user_id = bp.user_id
                          WHERE bp.batch_id = cb.id
                            AND ud.department_id IN @DepartmentIds
                            AND bp.status = @ActiveStatus
                            AND ud.status = @ActiveStatus
                      )");
                }

                // Both date bounds are inclusive, and each applies on its own when only one is
                // given.
                if (request.FromDate.HasValue)
                {
                    queryBuilder.Append(" AND cb.start_date >= @FromDate");
                }

                if (request.ToDate.HasValue)
                {
                    queryBuilder.Append(" AND cb.start_date <= @ToDate");
                }

                queryBuilder.Append(" ORDER BY cb.start_date ASC;");

                var queryParam = new
                {
                    TniId = request.TrainingNeedIdentificationId,
                    CourseId = request.CourseId,
                    SiteIds = request.SiteIds,
                    DepartmentIds = request.DepartmentIds,
                    FromDate = request.FromDate,
                    ToDate = request.ToDate,
                    OrgId = orgId,
                    ActiveStatus = (int)RecordStatus.Active
                };

                isOpened = OpenConnection();

                // Keyed by BatchId to fold the per-role rows back into one DTO per batch. The list
                // Dapper returns from the mapping call is discarded; only this dictionary's values
                // are returned.
                var batchDictionary = new Dictionary<int, BatchByDepartmentDTO>();

                await _conn.QueryAsync<BatchByDepartmentDTO, TniRolesDTO, BatchByDepartmentDTO>(
                    queryBuilder.ToString(),
                    (batch, role) =>
                    {
                        // The first row of a batch becomes its entry, with a fresh Roles list.
                        // Later rows for the same batch only contribute their role.
                        if (!batchDictionary.TryGetValue(batch.BatchId, out var batchEntry))
                        {
                            batchEntry = batch;
                            batchEntry.Roles = new List<TniRolesDTO>();
                            batchDictionary.Add(batch.BatchId, batchEntry);
                        }

                        // A null or non-positive role is skipped, which is how a batch with no
                        // role row keeps an empty Roles list. A RoleId already recorded is also
                        // skipped, so rows carrying roles 3, 3 and 5 leave two entries.
                        if (role != null && role.RoleId > 0 && !batchEntry.Roles.Any(r => r.RoleId == role.RoleId))
                        {
                            batchEntry.Roles.Add(role);
                        }

                        return batchEntry;
                    },
                    queryParam,
                    splitOn: "RoleId"
                );

                return batchDictionary.Values.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        // =====================================================================
        // FREEZE & UNFREEZE COURSE BATCHES BULK UPDATE DAPPER
        // =====================================================================
        public async Task<int> UpdateBatchFreezeStatusAsync(int orgId, List<int> batchIds, bool isFrozen, int modifiedBy)
        {
            bool isOpened = false;
            try
            {
                // The join to courses limits the update to batches whose course belongs to orgId.
                // Ids from another organisation, and inactive batches, are left unchanged rather
                // than causing an error.
                var sql = @"
                    UPDATE course_batches cb
                    INNER JOIN courses c ON cb.course_id = c.id
                    SET cb.is_frozen = @IsFrozen,
                        cb.modified_on = @ModifiedOn,
                        cb.modified_by = @ModifiedBy
                    WHERE cb.id IN @BatchIds
                      AND c.organisation_id = @OrgId
                      AND cb.status = @ActiveStatus;";

                // The flag is sent as 1 or 0. The method returns the count from ExecuteAsync
                // unchanged, which the caller can compare with the number of ids it sent.
                var queryParam = new
                {
                    IsFrozen = isFrozen ? 1 : 0,
                    ModifiedOn = DateTime.UtcNow,
                    ModifiedBy = modifiedBy,
                    BatchIds = batchIds,
                    OrgId = orgId,
                    ActiveStatus = (int)RecordStatus.Active
                };

                isOpened = OpenConnection();
                return await _conn.ExecuteAsync(sql, queryParam);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        // =====================================================================
        // ATOMIC BATCH UPDATE DAPPER BULK UPDATE WITH MYSQL TRANSACTION
        // =====================================================================
        public async Task UpdateBatchesQrCodesBulkAsync(Dictionary<int, string> batchQrCodes, int modifiedBy)
        {
            // Null or empty input returns before any connection is opened.
            if (batchQrCodes == null || !batchQrCodes.Any()) return;

            bool isOpened = false;
            System.Data.IDbTransaction transaction = null;
            try
            {
                // No status or organisation filter applies, so any existing id is updated, and an
                // id with no row changes nothing without error. modified_on comes from the
                // database's UTC clock, not the application's.
                var sql = @"
                    UPDATE course_batches 
                    SET modified_on = UTC_TIMESTAMP(),
                        modified_by = @ModifiedBy,
                        qr_code_png_path = @QrPath
                    WHERE id = @BatchId;";

                // Passing this sequence to ExecuteAsync makes Dapper run the statement once per
                // element, one dictionary entry each time, all on the same transaction.
                var updateData = batchQrCodes.Select(kvp => new
                {
                    BatchId = kvp.Key,
                    QrPath = kvp.Value,
                    ModifiedBy = modifiedBy
                });

                isOpened = OpenConnection();
                transaction = _conn.BeginTransaction();

                // If any single update throws, the catch rolls back the ones before it, so either
                // every QR path is saved or none is.
                await _conn.ExecuteAsync(sql, updateData, transaction).ConfigureAwait(false);
                transaction.Commit();
            }
            catch (Exception)
            {
                transaction?.Rollback();
                throw;
            }
            finally
            {
                // If an exception came before BeginTransaction returned, cleanup goes through
                // CloseConnection. Once a transaction exists, a connection opened here is closed
                // directly on _conn.
                if (transaction == null)
                {
                    CloseConnection(isOpened);
                }
                else if (isOpened)
                {
                    _conn.Close();
                }
            }
        }

        // =====================================================================
        // GET PARTICIPANT USER IDs BY COURSE IDS (EXCLUDING OLDER BATCHES)
        // =====================================================================
        public List<int> GetParticipantUserIdsByCourseIds(List<int> courseIds, int orgId, DateTime thresholdUtcDate)
        {
            // A null or empty courseIds returns an empty list without touching the database.
            if (courseIds == null || !courseIds.Any()) return new List<int>();

            bool isOpened = false;
            try
            {
                // DISTINCT returns each user once, even when they are enrolled in several
                // qualifying batches or courses. The threshold is inclusive: a batch starting
                // exactly at thresholdUtcDate counts and an earlier one does not, so users found
                // only in older batches are left out.
                var sql = @"
                    SELECT DISTINCT bp.user_id
                    FROM batch_participants bp
                    INNER JOIN course_batches cb ON bp.batch_id = cb.id
                    INNER JOIN courses c ON cb.course_id = c.id
                    WHERE cb.course_id IN @CourseIds
                      AND c.organisation_id = @OrganisationId
                      AND cb.start_date >= @ThresholdDate -- EXCLUDE USERS BEFORE THIS DATE
                      AND cb.status = @Status
                      AND bp.status = @Status
                      AND c.status = @Status
                      AND bp.user_id IS NOT NULL;";

                var param = new
                {
                    CourseIds = courseIds,
                    OrganisationId = orgId,
                    ThresholdDate = thresholdUtcDate,
                    Status = (int)RecordStatus.Active
                };

                isOpened = OpenConnection();
                // This synchronous read is materialised by ToList before the finally block closes
                // the connection.
                var results = _conn.Query<int>(sql, param);
                return results.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
    }
}

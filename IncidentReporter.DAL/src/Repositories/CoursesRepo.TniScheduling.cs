/*
 * Reads and updates a training need identification's batch state with Dapper. It fetches the
 * active TNI of an organisation, tests whether that TNI already has active batches, records the
 * batch scheduling status, and links new batches to sites. Each method opens the shared connection
 * through OpenConnection and passes the returned flag to CloseConnection in a finally block, so
 * the connection is released on success and on error alike.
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
    /// <summary>
    /// The training need identification (TNI) as the batch scheduling of its nominations reads and marks it.
    /// </summary>
    public partial class CoursesRepo
    {
        /// <summary>
        /// The organisation's active TNI with this id, or null.
        /// </summary>
        public async Task<TrainingNeedIdentificationResponseDTO> GetTniByIdAsync(int orgId, int tniId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Filters on organisation and active status, so an id from another organisation,
                // or an inactive TNI, gives null.
                return await _conn.QueryFirstOrDefaultAsync<TrainingNeedIdentificationResponseDTO>(@"
                    SELECT id AS Id, uid AS Uid, name AS Name, organisation_id AS OrganisationId,
                           start_date AS StartDate, end_date AS EndDate, batch_scheduling_status AS BatchSchedulingStatus,
                           attendee_allocation_status AS AttendeeAllocationStatus
                    FROM training_need_identification
                    WHERE id = @TniId AND organisation_id = @OrgId AND status = @Status;",
                    new { TniId = tniId, OrgId = orgId, Status = (int)RecordStatus.Active }).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Whether the TNI already has active batches.
        /// </summary>
        public async Task<bool> CheckIfBatchesExistForTniAsync(int tniId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Counts only active batches, so a TNI whose batches were all marked inactive
                // reports false.
                int count = await _conn.ExecuteScalarAsync<int>(@"
                    SELECT COUNT(*) FROM course_batches
                    WHERE training_need_identification_id = @TniId AND status = @Status;",
                    new { TniId = tniId, Status = (int)RecordStatus.Active }).ConfigureAwait(false);
                return count > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Records how far the scheduling of the TNI's batches has gone.
        /// </summary>
        public async Task<bool> UpdateTniBatchSchedulingStatusAsync(int tniId, BatchSchedulingStatus schedulingStatus, int currentUserId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Neither organisation nor status is checked, so any TNI row with this id is
                // updated. The enum is stored as its int value, with a UTC timestamp. The method
                // returns false when no row has the id.
                int rows = await _conn.ExecuteAsync(@"
                    UPDATE training_need_identification
                    SET batch_scheduling_status = @SchedulingStatus, modified_on = @Now, modified_by = @UserId
                    WHERE id = @TniId;",
                    new { TniId = tniId, SchedulingStatus = (int)schedulingStatus, Now = DateTime.UtcNow, UserId = currentUserId }).ConfigureAwait(false);
                return rows > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Links the scheduled batches to their sites in one transaction.
        /// </summary>
        public async Task<bool> InsertBatchSitesBulkAsync(List<BatchSiteInsertDto> batchSites, int orgId, int currentUserId)
        {
            // A null or empty list returns false before any connection is opened.
            if (batchSites == null || !batchSites.Any()) return false;

            bool isOpened = false;
            IDbTransaction transaction = null;
            try
            {
                // The projection is lazy: Dapper enumerates it during the insert, so Now is read
                // separately for each row at that moment.
                var rows = batchSites.Select(b => new
                {
                    b.BatchId,
                    b.SiteId,
                    OrgId = orgId,
                    Now = DateTime.UtcNow,
                    UserId = currentUserId,
                    Status = (int)RecordStatus.Active
                });

                isOpened = OpenConnection();
                transaction = _conn.BeginTransaction();
                // Passing the sequence makes Dapper run the insert once per element, all inside
                // the transaction. Either every batch-site link is stored or, on failure, none is.
                await _conn.ExecuteAsync(@"
                    INSERT INTO batch_sites (batch_id, site_id, organisation_id, created_on, created_by, modified_on, modified_by, status)
                    VALUES (@BatchId, @SiteId, @OrgId, @Now, @UserId, @Now, @UserId, @Status);", rows, transaction).ConfigureAwait(false);
                transaction.Commit();
                return true;
            }
            catch
            {
                // Rollback runs only when the transaction was begun, and the exception is then
                // rethrown unchanged.
                transaction?.Rollback();
                throw;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
    }
}

/*
 * Inserts what the batch scheduler produces: first the batches, then their trainers and sites.
 * BulkInsertBatches gives each batch its stored id and returns a map from the temporary id it
 * arrived with to that stored id. BulkInsertBatchFaculties uses the map to point trainers at the
 * stored batches, so it must run after BulkInsertBatches. BulkInsertBatchSites does no mapping, so
 * its BatchId values must already be stored ids. Only the batch insert runs inside a transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using IncidentReporter.DAL.Models;

namespace IncidentReporter.DAL.Repositories
{
    public partial class CoursesRepo
    {
        /// <summary>
        /// Inserts the scheduler's batches in one transaction. Each batch comes with a temporary
        /// (negative) Id; it is given its stored Id, and the returned map takes each temporary Id
        /// to the stored one.
        /// </summary>
        public Dictionary<int, int> BulkInsertBatches(List<CourseBatchesDBO> batches)
        {
            var idMapping = new Dictionary<int, int>();
            // A null or empty list returns the empty map without opening the connection.
            if (batches == null || !batches.Any()) return idMapping;

            bool openConn = false;
            try
            {
                openConn = OpenConnection();
                // If any insert throws, Commit is never reached, and disposing the transaction
                // rolls back every batch of this call.
                using (var transaction = _conn.BeginTransaction())
                {
                    const string sql = @"INSERT INTO course_batches
                                            (course_id, batch_name, start_date, batch_status, location, course_schedule_id,
                                             created_on, created_by, modified_on, modified_by, status)
                                         VALUES
                                            (@CourseId, @BatchName, @StartDate, @BatchStatus, @Location, @CourseScheduleId,
                                             @Now, @CreatedBy, @Now, @CreatedBy, @Status);
                                         SELECT LAST_INSERT_ID();";
                    // One timestamp is used for all rows, so every batch of a call gets the same
                    // created_on and modified_on.
                    var now = DateTime.UtcNow;
                    foreach (var batch in batches)
                    {
                        // Each insert runs on the transaction and returns its new id through
                        // LAST_INSERT_ID(). Dapper sends RecordStatus.Active as the enum's
                        // underlying number.
                        var newId = _conn.ExecuteScalar<int>(sql, new
                        {
                            batch.CourseId,
                            batch.BatchName,
                            batch.StartDate,
                            batch.BatchStatus,
                            batch.Location,
                            batch.CourseScheduleId,
                            Now = now,
                            batch.CreatedBy,
                            Status = RecordStatus.Active
                        }, transaction);
                        // Example: batches that arrive with Id -1 and -2 and are stored as 501 and
                        // 502 give the map {-1: 501, -2: 502}. A batch with no Id is still
                        // inserted but gets no map entry. The batch object is then given its
                        // stored Id, so callers holding it see the new value.
                        if (batch.Id.HasValue) idMapping[batch.Id.Value] = newId;
                        batch.Id = newId;
                    }
                    transaction.Commit();
                }
                return idMapping;
            }
            finally
            {
                CloseConnection(openConn);
            }
        }

        /// <summary>
        /// Inserts the batches' trainers; a BatchId found in the map (a temporary Id from
        /// BulkInsertBatches) is replaced by the stored batch Id.
        /// </summary>
        public void BulkInsertBatchFaculties(List<BatchFacultiesDBO> faculties, Dictionary<int, int> batchIdMapping)
        {
            if (faculties == null || !faculties.Any()) return;

            bool openConn = false;
            try
            {
                const string sql = @"INSERT INTO batch_faculties (batch_id, user_id, status, created_on, created_by, modified_on, modified_by)
                                     VALUES (@BatchId, @UserId, @Status, @Now, @CreatedBy, @Now, @CreatedBy)";
                var now = DateTime.UtcNow;
                openConn = OpenConnection();
                // A BatchId found as a key in the map is swapped for the stored id, so -2 becomes
                // 502. Any other BatchId is written unchanged, and so is every BatchId when the
                // map is null. Dapper runs the INSERT once per trainer, and all rows get one
                // shared timestamp.
                _conn.Execute(sql, faculties.Select(f => new
                {
                    BatchId = batchIdMapping != null && batchIdMapping.ContainsKey(f.BatchId) ? batchIdMapping[f.BatchId] : f.BatchId,
                    f.UserId,
                    Status = RecordStatus.Active,
                    Now = now,
                    f.CreatedBy
                }));
            }
            finally
            {
                CloseConnection(openConn);
            }
        }

        /// <summary>Inserts the batches' sites, one active batch_sites row each.</summary>
        public void BulkInsertBatchSites(List<BatchSitesDBO> batchSites)
        {
            // A null or empty list writes nothing and does not open the connection.
            if (batchSites == null || !batchSites.Any()) return;

            bool openConn = false;
            try
            {
                const string sql = @"INSERT INTO batch_sites (batch_id, site_id, organisation_id, status, created_on, created_by, modified_on, modified_by)
                                     VALUES (@BatchId, @SiteId, @OrganisationId, @Status, @Now, @CreatedBy, @Now, @CreatedBy)";
                var now = DateTime.UtcNow;
                openConn = OpenConnection();
                // Dapper runs the INSERT once per site row. Each row is written active, with its
                // creator also stored as modifier.
                _conn.Execute(sql, batchSites.Select(s => new
                {
                    s.BatchId,
                    s.SiteId,
                    s.OrganisationId,
                    Status = RecordStatus.Active,
                    Now = now,
                    s.CreatedBy
                }));
            }
            finally
            {
                CloseConnection(openConn);
            }
        }
    }
}

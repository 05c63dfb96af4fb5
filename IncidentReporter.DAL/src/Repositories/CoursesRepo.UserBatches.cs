/*
 * Finds a user's participant rows in course batches and adds new ones. Both lookups consider only
 * rows with status 1. AddBatchParticipant reuses BulkAddBatchParticipants for the insert and then
 * reads the generated id on the connection it opened first.
 */
using System.Collections.Generic;
using System.Linq;
using Dapper;
using IncidentReporter.DAL.Models;

namespace IncidentReporter.DAL.Repositories
{
    public partial class CoursesRepo
    {
        /// <summary>The ids of the user's active participant rows in the given batches.</summary>
        public List<int> GetBatchParticipantIdsByUserIdAndBatchIds(List<int> batchIds, int userId)
        {
            // Null or empty batch ids return an empty list without a query.
            if (batchIds == null || batchIds.Count == 0)
                return new List<int>();

            bool openConn = false;
            try
            {
                const string sql = @"SELECT bp.id
                                     FROM batch_participants bp
                                     WHERE bp.batch_id IN @BatchIds
                                       AND bp.user_id = @UserId
                                       AND bp.status = 1";
                // The SQL is fixed text, and only the batch ids and the user id travel as
                // parameters.
                openConn = OpenConnection();
                // Dapper expands the id list into the IN clause, one parameter per id.
                return _conn.Query<int>(sql, new { BatchIds = batchIds, UserId = userId }).ToList();
            }
            finally
            {
                CloseConnection(openConn);
            }
        }

        /// <summary>The user's active participant row in the batch, or null.</summary>
        public BatchParticipantsDBO GetBatchParticipantByUserIdAndBatchId(int batchId, int userId)
        {
            bool openConn = false;
            try
            {
                const string sql = @"SELECT bp.id AS Id, bp.batch_id AS BatchId, bp.user_id AS UserId,
                                            bp.participant_course_status AS ParticipantCourseStatus, bp.status AS Status
                                     FROM batch_participants bp
                                     WHERE bp.batch_id = @BatchId AND bp.user_id = @UserId AND bp.status = 1
                                     LIMIT 1";
                openConn = OpenConnection();
                // Null when no active row matches.
                return _conn.QueryFirstOrDefault<BatchParticipantsDBO>(sql, new { BatchId = batchId, UserId = userId });
            }
            finally
            {
                CloseConnection(openConn);
            }
        }

        /// <summary>Adds one participant to its batch (as BulkAddBatchParticipants adds a row) and returns the new row's id.</summary>
        public int AddBatchParticipant(BatchParticipantsDBO participant)
        {
            bool openConn = false;
            try
            {
                // One connection for the insert and LAST_INSERT_ID, which is per connection.
                openConn = OpenConnection();
                // Returns 0, not an id, when the bulk insert reports no rows added.
                if (BulkAddBatchParticipants(new List<BatchParticipantsDBO> { participant }) == 0)
                    return 0;
                return _conn.ExecuteScalar<int>("SELECT LAST_INSERT_ID()");
            }
            finally
            {
                CloseConnection(openConn);
            }
        }
    }
}

using System.Collections.Generic;
using System.Linq;
using Dapper;

namespace IncidentReporter.DAL.Repositories
{
    public partial class CoursesRepo
    {
        /// <summary>The ids of the user's active participant rows in the given batches.</summary>
        public List<int> GetBatchParticipantIdsByUserIdAndBatchIds(List<int> batchIds, int userId)
        {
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
                openConn = OpenConnection();
                return _conn.Query<int>(sql, new { BatchIds = batchIds, UserId = userId }).ToList();
            }
            finally
            {
                CloseConnection(openConn);
            }
        }
    }
}

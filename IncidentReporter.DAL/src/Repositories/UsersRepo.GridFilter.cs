/*
 * Looks up the id of an organisation's active grid filter preference row, synchronously through
 * Dapper on the shared connection, which is opened before the query and closed in a finally block.
 */
using Dapper;
using System.Linq;

namespace IncidentReporter.DAL.Repositories
{
    public sealed partial class UsersRepo : BaseRepo
    {
        /// <summary>
        /// Get grid filter preference by org id
        /// </summary>
        /// <param name="orgId">org id to filter data</param>
        public int GetOrgGridPreferenceByOrgId(int orgId)
        {
            var isOpened = false;
            try
            {
                const string sql = @"
                                SELECT 
                                    id   
                                FROM organisation_grid_filter_preferences
                                WHERE organisation_id = @OrgId
                                    AND status = @Status;";

                var parameters = new
                {
                    OrgId = orgId,
                    Status = 1
                };

                isOpened = this.OpenConnection();
                // FirstOrDefault on int gives 0 when no row matches, so a result of 0 means no
                // preference was found rather than null.
                return _conn.Query<int>(sql, parameters).FirstOrDefault();
            }
            finally
            {
                this.CloseConnection(isOpened);
            }
        }
    }
}

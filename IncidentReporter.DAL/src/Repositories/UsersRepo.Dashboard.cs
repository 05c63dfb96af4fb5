/*
 * Loads one user's saved dashboard preference for an organisation by selecting the active
 * user_dashboards row that matches both the user id and the organisation id. The query runs
 * asynchronously through Dapper on the shared _conn. The method opens the connection before
 * querying and passes the result of OpenConnection to CloseConnection in a finally block.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    public sealed partial class UsersRepo : BaseRepo
    {
        /// <summary>
        /// Get dashboard JSON preference by org id  and user id
        /// </summary>
        /// <param name="orgId">org id to filter data</param>
        /// <param name="userId">user id to filter data</param>
        public async Task<UserDashboardDBO> GetUserDashboardByOrgIdAndUserId(int orgId, int userId)
        {

            // Starts false so that, if OpenConnection throws before returning, the finally block
            // still calls CloseConnection, with false.
            var isOpened = false;
            try
            {
                const string sql = @"SELECT 
                            id AS Id,
                            user_id AS UserId,
                            organisation_id AS OrganisationId,
                            dashboard_name AS DashboardName,
                            dashboard_preference AS DashboardPreference,
                            created_on AS CreatedOn,
                            modified_on AS ModifiedOn,
                            created_by AS CreatedBy,
                            modified_by AS ModifiedBy,
                            status AS Status
                         FROM user_dashboards
                         WHERE user_id = @UserId 
                             AND organisation_id = @OrganisationId
                             AND status = @Status;";

                var parameters = new
                {
                    OrganisationId = orgId,
                    UserId = userId,
                    Status = RecordStatus.Active
                };

                isOpened = this.OpenConnection();

                // Returns null when the user has no active dashboard row in the organisation. With
                // several matches the query has no ORDER BY, so the database decides which row
                // comes first.
                return (await _conn.QueryAsync<UserDashboardDBO>(sql, parameters)).FirstOrDefault();
            }
            finally
            {
                this.CloseConnection(isOpened);
            }
        }


    }
}

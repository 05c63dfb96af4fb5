/*
 * Reads and writes a user's reporting-manager links in users_reporting_managers, and finds users
 * by first and last name within an organisation. Every method follows the same pattern: open the
 * shared _conn, run one Dapper statement, then close it in a finally block, passing along whether
 * OpenConnection reported opening it. Removal is a soft delete that flips active rows to inactive.
 * GetUserReportingManagers reads only active rows, so after a soft delete it returns none of the
 * earlier links until new ones are added. The name lookup builds its SQL at run time and adds the
 * company and exclusion filters only when those ids are given.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    public sealed partial class UsersRepo : BaseRepo
    {
        /// <summary>
        /// Adds new reporting manager records for a user
        /// </summary>
        /// <param name="reportingManagers">Reporting manager records</param>
        /// <returns>Task representing the asynchronous operation</returns>
        public async Task AddUserReportingManagers(List<ReportingManagersDBO> reportingManagers)
        {
            var isOpened = false;
            try
            {
                isOpened = this.OpenConnection();
                const string sql = @"
                                INSERT INTO users_reporting_managers 
                                    (org_id, user_id, reporting_manager_user_id, created_on, updated_on, created_by, updated_by, status)
                                VALUES 
                                    (@OrgId, @UserId, @ReportingManagerUserId, @CreatedOn, @UpdatedOn, @CreatedBy, @UpdatedBy, @Status);";

                // Dapper runs the INSERT once for each list element and binds that element's
                // properties to the named parameters, so an empty list inserts nothing.
                await _conn.ExecuteAsync(sql, reportingManagers);
            }
            finally
            {
                this.CloseConnection(isOpened);

            }
        }

        /// <summary>
        /// Soft deletes reporting managers by setting their status to inactive
        /// </summary>
        /// <param name="userId">User ID</param>
        /// <returns>Task representing the asynchronous operation</returns>
        public async Task SoftDeleteUserReportingManagers(int userId)
        {
            var isOpened = false;
            try
            {
                isOpened = this.OpenConnection();
                // Matches on user_id alone, so the user's active links in every organisation
                // become inactive. The updated_by column is left unchanged.
                const string sql = @"
                                UPDATE users_reporting_managers
                                SET 
                                    status = @InactiveStatus,
                                    updated_on = @UpdatedOn
                                WHERE 
                                    user_id = @UserId
                                    AND status = @ActiveStatus;";

                // The enum values are cast to int so the status parameters are sent as numbers,
                // and UpdatedOn is stamped in UTC.
                var parameters = new
                {
                    ActiveStatus = (int)RecordStatus.Active,
                    UpdatedOn = DateTime.UtcNow,
                    InactiveStatus = (int)RecordStatus.Inactive,
                    UserId = userId
                };

                await _conn.ExecuteAsync(sql, parameters);
            }
            finally
            {
                this.CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Gets all reporting managers for a specific user
        /// </summary>
        /// <param name="orgId">Organization Id</param>
        /// <param name="userId">User ID</param>
        /// <returns>List of reporting manager data transfer objects</returns>
        public List<ReportingManagersDTO> GetUserReportingManagers(int orgId, int userId)
        {
            var isOpened = false;
            try
            {
                isOpened = this.OpenConnection();
                // The INNER JOIN to users drops any link whose reporting_manager_user_id has no
                // users row. Only the manager's display name is taken from users.
                const string sql = @"
                        SELECT 
                            urm.reporting_manager_user_id AS ReportingManagerUserId,
                            u.display_name AS ManagerDisplayName,
                            urm.created_on AS CreatedOn,
                            urm.created_by AS CreatedBy,
                            urm.updated_on AS UpdatedOn,
                            urm.updated_by AS UpdatedBy,
                            urm.status AS Status
                        FROM 
                            users_reporting_managers urm
                            INNER JOIN users u ON urm.reporting_manager_user_id = u.id
                        WHERE 
                            urm.org_id = @OrgId
                            AND urm.user_id = @UserId
                            AND urm.status = @ActiveStatus;";

                var parameters = new
                {
                    OrgId = orgId,
                    ActiveStatus = (int)RecordStatus.Active,
                    UserId = userId
                };
                // Returns an empty list, not null, when the user has no active managers in the
                // organisation.
                return _conn.Query<ReportingManagersDTO>(sql, parameters).ToList();
            }
            finally
            {
                this.CloseConnection(isOpened);
            }
        }
        ///<summary>
        ///Get a single user by matching firstname and lastname
        ///</summary>
        ///<param name="firstName">Firstname of a user</param>
        ///<param name="lastName">Lastname of a user</param>
        ///<param name="orgId">Organization Id of a user</param>
        ///<param name="userId">User ID to exclude</param>
        ///<param name="companyId">Company ID to filter by</param>
        ///<returns>User object with Id, first name, last name, display name, email and mobile number</returns>
        public UserDBO GetUserByFirstAndLastName(string firstName, string lastName, int orgId, int? userId = null, int? companyId = null)
        {
            var isOpened = false;
            try
            {
                // Declared as a var rather than a const because the optional filters below are
                // appended to it. The user_organisation conditions in the WHERE clause keep only
                // users with an active membership in orgId, even though the join is a LEFT JOIN.
                var sql = @"
                SELECT 
                    u.id AS Id,
                    u.first_name AS FirstName,
                    u.last_name AS LastName,
                    u.display_name AS DisplayName,
                    u.mobile_number AS MobileNumber,
                    u.email AS Email
                FROM users AS u
                LEFT JOIN user_organisation uo ON uo.user_id = u.id
                LEFT JOIN user_companies puc ON puc.user_id = u.id
                LEFT JOIN ptw_companies pc ON pc.id = puc.ptw_company_id
                WHERE u.first_name = @FirstName
                  AND u.last_name = @LastName
                  AND u.status = @ActiveStatus
                  AND uo.status = @ActiveStatus
                  AND uo.organisation_id = @OrgId";

                // A null, zero or negative companyId adds no company filter. For example,
                // companyId 3 keeps only users linked through user_companies to ptw_companies id
                // 3.
                if (companyId.HasValue && companyId > 0)
                {
                    sql += " AND pc.id = @CompanyId";
                }

                // With userId 7 the query skips user 7 and returns a different user with the same
                // name, if there is one. A null, zero or negative id excludes nobody.
                if (userId.HasValue && userId > 0)
                {
                    sql += " AND u.id != @UserId";
                }

                var parameters = new
                {
                    FirstName = firstName,
                    LastName = lastName,
                    OrgId = orgId,
                    CompanyId = companyId,
                    UserId = userId,
                    ActiveStatus = RecordStatus.Active
                };

                isOpened = OpenConnection();

                // Returns null when nobody matches. A user linked to several companies can appear
                // in several joined rows, and only the first row is returned.
                return _conn.Query<UserDBO>(sql, parameters).FirstOrDefault();
            }
            finally
            {
                this.CloseConnection(isOpened);
            }
        }
    }
}

/*
 * Data-access queries for access checks: they look up who owns a record, which organisations a
 * user owns or belongs to, which staff cover an incident's division, and dashboard user details.
 * Every method runs one Dapper query on the shared connection from BaseRepo. The flag returned by
 * OpenConnection is kept and handed back to CloseConnection in a finally block, so that hand-off
 * runs even when the query throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;

namespace IncidentReporter.DAL.Repositories
{
    public class AclRepo : BaseRepo
    {
        public AclRepo(MySqlConnection conn) : base(conn)
        {
        }

        public AclRepo(string connectionString) : base(connectionString)
        {
        }

        /// <summary>
        /// Reads owner_id from any table that has id and owner_id columns. Dapper's
        /// ExecuteScalar&lt;int&gt; turns a missing row or a NULL owner into 0, so 0 means no owner
        /// was found.
        /// </summary>
        public int GetOwnerId(string tableName, int recordId)
        {
            var closeConnection = false;
            try
            {
                // The table name cannot be a SQL parameter, so it is lower-cased, any backtick is
                // doubled and the result is wrapped in backticks as a MySQL identifier; only the
                // record id is bound.
                tableName = tableName.ToLower();
                string query = "SELECT owner_id from `" + tableName.Replace("`", "``") + "` WHERE id=@recordId";
                var parameters = new { recordId = recordId };
                closeConnection = OpenConnection();
                return this._conn.ExecuteScalar<int>(query, parameters);
            }
            finally
            {
                this.CloseConnection(closeConnection);
            }
        }

        /// <summary>
        /// Organisations where the user holds role 2 or 3 on a row that is both status-active and
        /// is_active; GROUP BY removes duplicates when the user has several matching rows for one
        /// organisation.
        /// </summary>
        public List<int> GetOwnedOrgs(int userId)
        {
            var closeConnection = false;
            try
            {
                string query = @"
                    SELECT organisation_id
                    FROM user_organisation
                    WHERE user_id = @UserId
                      AND role_id IN (2, 3)
                      AND status = @Status
                      AND is_active = @Status
                    GROUP BY organisation_id";
                var parameters = new { UserId = userId, Status = RecordStatus.Active };
                closeConnection = OpenConnection();
                return _conn.Query<int>(query, parameters).ToList();
            }
            finally
            {
                this.CloseConnection(closeConnection);
            }
        }

        /// <summary>
        /// Role 2 only, with no status or active filter, so inactive memberships still count here,
        /// unlike GetOwnedOrgs; DISTINCT removes duplicates.
        /// </summary>
        public List<int> GetOwnerOrgs(int userId)
        {
            var closeConnection = false;
            try
            {
                string query = "select distinct organisation_id from \r\n                    (SELECT organisation_id from user_organisation \r\n                    WHERE user_id=@userId and role_id=2) as org";
                var parameters = new { userId = userId };
                closeConnection = OpenConnection();
                return _conn.Query<int>(query, parameters).ToList();
            }
            finally
            {
                this.CloseConnection(closeConnection);
            }
        }

        /// <summary>
        /// Memberships with verification_status 1, whatever their role; there is no DISTINCT, so an
        /// organisation appears once per matching row.
        /// </summary>
        public List<int> GetSubscribedOrgs(int userId)
        {
            var closeConnection = false;
            try
            {
                string query = @"SELECT organisation_id from user_organisation WHERE user_id=@userId 
                        AND verification_status=@verificationStatus";
                var parameters = new { UserId = userId, VerificationStatus = 1 };
                closeConnection = OpenConnection();
                return _conn.Query<int>(query, parameters).ToList();
            }
            finally
            {
                this.CloseConnection(closeConnection);
            }
        }
        /// <summary>
        /// Returns the id of the user's active role-2 membership row in the organisation. If none
        /// exists the result is 0; if several exist, ExecuteScalar takes the first row.
        /// </summary>
        public int GetUserOrganisation(int orgId, int userId)
        {
            var closeConnection = false;
            try
            {
                string query = @"
                    SELECT id 
                    FROM user_organisation 
                    WHERE organisation_id = @OrgId
                        AND user_id = @UserId
                        AND role_id = 2
                        AND status = @Status
                        AND is_active = @Status";
               
                var parameters = new { OrgId = orgId, UserId = userId, Status = RecordStatus.Active };
                closeConnection = OpenConnection();
                return _conn.ExecuteScalar<int>(query, parameters);
            }
            finally
            {
                this.CloseConnection(closeConnection);
            }
        }
        /// <summary>
        /// One row per field staff member of the incident's division, each carrying the incident
        /// owner. Because of the LEFT JOIN, an incident whose division has no staff still gives one
        /// row with no UserId, and an unknown incident id gives an empty list.
        /// </summary>
        public List<IncidentDBO> GetIncidentFieldStaff(int resourceId)
        {
            var closeConnection = false;
            try
            {
                string query = "SELECT i.owner_id as OwnerId,\r\n                                         dfs.user_id  as UserId\r\n                                        from incidents i\r\n                                        left join division_field_staff dfs \r\n                                        on dfs.division_id = i.division_id\r\n                                  WHERE i.id=@resourceId";
                var parameters = new { resourceId = resourceId };
                closeConnection = OpenConnection();
                return this._conn.Query<IncidentDBO>(query, parameters).ToList();
            }
            finally
            {
                this.CloseConnection(closeConnection);
            }
        }
        /// <summary>
        /// Counts division_field_staff rows, not organisations. Example: a user who owns one
        /// organisation whose divisions hold 4 staff rows gets 4, plus any rows where the user is
        /// staff with roleId. The query starts from division_field_staff, so an owner whose
        /// divisions have no staff rows gets 0.
        /// </summary>
        public int GetOrgOwnerOrDivisionFieldStaffCount(int userId, int roleId = 3)
        {
            var closeConnection = false;
            try
            {
                var query = @"SELECT count(1) 
                                        from division_field_staff dfs
                                        join organisation_divisions d on d.id=dfs.division_id
                                        left join organisations o on o.id = d.organisation_id
                                  WHERE o.owner_id=@userId OR (dfs.user_id = @userId and dfs.role_id=@roleId)";
                var parameters = new { userId = userId, roleId = roleId };
                closeConnection = OpenConnection();
                return this._conn.ExecuteScalar<int>(query, parameters);
            }
            finally
            {
                this.CloseConnection(closeConnection);
            }
        }
        /// <summary>
        /// Returns the single dashboard_users row for the user mapped to DashBoardUserDBO, or null
        /// from FirstOrDefault when there is none.
        /// </summary>
        public DashBoardUserDBO GetDashboardUserDetailsByUserId(int userId)
        {
            bool closeConnection = false;
            try
            {
                closeConnection = OpenConnection();
                string query = @"SELECT user_id as UserId, 
                                              name as Name, 
                                              email as Email, 
                                              password as Password 
                FROM dashboard_users WHERE user_id = @userId";
                var parameters = new { userId = userId };
                return this._conn.Query<DashBoardUserDBO>(query, parameters).FirstOrDefault();
            }
            finally
            {
                this.CloseConnection(closeConnection);
            }
        }


    }
}

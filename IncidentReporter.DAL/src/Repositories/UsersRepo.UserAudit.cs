/*
 * Reads a user's membership, access roles and contact details within one organisation. Each method
 * opens the connection, runs a single query and closes the connection in its finally block.
 * GetUserRoleAndDesignationByUserIdAndOrgId and GetUserDetailsIfExist return a row only for an
 * active membership (status 1). GetUserRolesByUserIdAndOrgId reads user_mimeto_role directly and
 * does not check the membership's status.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using IncidentReporter.DAL.Models;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// A user's roles, permit-to-work designations and details in an organisation, as the user
    /// audit (UsersBLL.GetUserDetails) compares them before and after a change.
    /// </summary>
    public sealed partial class UsersRepo
    {
        /// <summary>
        /// The user's membership in the organisation with its access role ids (UserOrgRole) and
        /// permit-to-work designation ids (UserJobDesignation) comma-separated; null when not a member.
        /// </summary>
        public async Task<UserOrganisationDBO> GetUserRoleAndDesignationByUserIdAndOrgId(int userId, int orgId)
        {
            // Passed to CloseConnectionAsync in the finally block; it stays false when opening the
            // connection fails.
            bool openConn = false;
            try
            {
                // Each correlated subquery gathers the matching ids into one comma-separated
                // string: roles 3 and 7 give "3,7". A user with no rows in that table gets NULL.
                // GROUP_CONCAT has no ORDER BY here, so the order of the ids is not fixed.
                const string sql = @"SELECT uo.id AS Id, uo.user_id AS UserId, uo.organisation_id AS OrganisationId,
                                            (SELECT GROUP_CONCAT(umr.mimeto_role_id) FROM user_mimeto_role umr
                                              WHERE umr.user_id = uo.user_id AND umr.org_id = uo.organisation_id) AS UserOrgRole,
                                            (SELECT GROUP_CONCAT(jd.job_designation_id) FROM ptw_user_job_designations jd
                                              WHERE jd.user_id = uo.user_id AND jd.organisation_id = uo.organisation_id) AS UserJobDesignation
                                     FROM user_organisation uo
                                     WHERE uo.user_id = @UserId AND uo.organisation_id = @OrgId AND uo.status = 1
                                     LIMIT 1";
                openConn = await OpenConnectionAsync().ConfigureAwait(false);
                // QueryFirstOrDefaultAsync yields null when no active membership row matches, and
                // callers must handle that.
                return await _conn.QueryFirstOrDefaultAsync<UserOrganisationDBO>(sql, new { UserId = userId, OrgId = orgId }).ConfigureAwait(false);
            }
            finally
            {
                await CloseConnectionAsync(openConn).ConfigureAwait(false);
            }
        }

        /// <summary>The user's access roles in the organisation (id and name).</summary>
        public async Task<List<GetUserRolesDTO>> GetUserRolesByUserIdAndOrgId(int userId, int orgId)
        {
            bool openConn = false;
            try
            {
                // Inner join, so a role id with no row in mimeto_roles is left out of the result.
                const string sql = @"SELECT mr.id AS RoleId, mr.name AS Name
                                     FROM user_mimeto_role umr
                                     JOIN mimeto_roles mr ON mr.id = umr.mimeto_role_id
                                     WHERE umr.user_id = @UserId AND umr.org_id = @OrgId";
                openConn = await OpenConnectionAsync().ConfigureAwait(false);
                // The result is materialised before the connection closes in finally; it is an
                // empty list when the user has no roles in the organisation.
                return (await _conn.QueryAsync<GetUserRolesDTO>(sql, new { UserId = userId, OrgId = orgId }).ConfigureAwait(false)).ToList();
            }
            finally
            {
                await CloseConnectionAsync(openConn).ConfigureAwait(false);
            }
        }

        /// <summary>The user's name and contact details when they are a member of the organisation, else null.</summary>
        public async Task<UserDBO> GetUserDetailsIfExist(int userId, int orgId)
        {
            bool openConn = false;
            try
            {
                // The membership condition sits in the join, so a user who is not an active member
                // of @OrgId produces no row. In that case the method returns null, even if the
                // user exists.
                const string sql = @"SELECT u.id AS Id, u.first_name AS FirstName, u.last_name AS LastName,
                                            u.display_name AS DisplayName, u.email AS Email,
                                            u.country_code AS CountryCode, u.mobile_number AS MobileNumber,
                                            uo.organisation_id AS OrganisationId
                                     FROM users u
                                     JOIN user_organisation uo ON uo.user_id = u.id AND uo.organisation_id = @OrgId AND uo.status = 1
                                     WHERE u.id = @UserId
                                     LIMIT 1";
                openConn = await OpenConnectionAsync().ConfigureAwait(false);
                // Null when no row matches; otherwise OrganisationId echoes the requested
                // organisation.
                return await _conn.QueryFirstOrDefaultAsync<UserDBO>(sql, new { UserId = userId, OrgId = orgId }).ConfigureAwait(false);
            }
            finally
            {
                await CloseConnectionAsync(openConn).ConfigureAwait(false);
            }
        }
    }
}

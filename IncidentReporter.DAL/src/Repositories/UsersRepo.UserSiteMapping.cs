/*
 * Lists the users of an organisation who hold any of the given roles, together with the sites they
 * are assigned to in that organisation. One SQL query returns a flat row for each user, role and
 * site. The method then groups those rows in memory into one UserSiteAccess for each user and
 * role, collecting the site ids and names into lists. The connection is opened before the query
 * and closed in a finally block.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    public sealed partial class UsersRepo : BaseRepo
    {
        /// <summary>
        ///  Get all users with their site access based on provided organization and role IDs.
        /// </summary>
        /// <param name="orgId">The organization ID.</param>
        /// <param name="roleIds">A list of MIMETO role IDs.</param>
        /// <returns>A list of UserSiteAccess objects representing users and their associated sites.</returns>
        public async Task<List<UserSiteAccess>> GetUsersWithSiteAccessByRoles(int orgId, List<int> roleIds)
        {
            var isOpened = false;
            try
            {
                // The site conditions sit in the incident_locations ON clause, so a user with no
                // active site in this organisation still gets a row, with null site columns,
                // instead of being dropped. The role INNER JOIN drops users who hold none of
                // roleIds.
                string sql = @"
                    SELECT
                        u.id AS UserId,
                        u.email AS UserEmail,
                        u.display_name AS UserName,
                        il.id AS SiteId,
                        il.location_name AS SiteName,
                        ar.name AS MimetoRole
                    FROM users u
                    LEFT JOIN user_organisation uo ON uo.user_id = u.id AND uo.organisation_id = @OrgId
                    INNER JOIN user_mimeto_role uar 
                        ON u.id = uar.user_id AND uar.mimeto_role_id IN @RoleIds AND uar.org_id = @OrgId
                    LEFT JOIN mimeto_roles ar ON ar.id = uar.mimeto_role_id
                    LEFT JOIN incident_sites ins 
                        ON u.id = ins.user_id 
                    LEFT JOIN incident_locations il 
                        ON ins.incident_location_id = il.id AND il.organisation_id = @OrgId AND il.status = @ActiveStatus
                    WHERE
                        u.status = @ActiveStatus AND uo.is_active = @ActiveStatus
                    GROUP BY
                        u.id, u.email, u.display_name, il.id, il.location_name, ar.name
                    ORDER BY
                        u.display_name, il.location_name;
                ";

                var parameters = new
                {
                    OrgId = orgId,
                    RoleIds = roleIds,
                    ActiveStatus = 1
                };

                isOpened = this.OpenConnection();
                // Without a type argument Dapper returns dynamic rows, so the grouping below reads
                // the columns by name and casts them.
                var rows = await _conn.QueryAsync(sql, parameters);

                // Example: user 5 with role Admin and sites 10 and 11 gives two rows, which merge
                // into one entry with SiteIds [10, 11]. A user holding two of the listed roles
                // gets one entry per role. The null checks turn a null-site row into empty lists.
                var result = rows
                                .GroupBy(r => new { r.UserId, r.UserEmail, r.UserName, r.MimetoRole })
                                .Select(g => new UserSiteAccess
                                {
                                    UserId = (int)g.Key.UserId,
                                    UserEmail = (string)g.Key.UserEmail,
                                    UserName = (string)g.Key.UserName,
                                    MimetoRole = (string)g.Key.MimetoRole,
                                    SiteIds = g
                                                .Where(r => r.SiteId != null)
                                                .Select(r => (int)r.SiteId)
                                                .Distinct()
                                                .ToList(),
                                    SiteNames = g
                                                    .Where(r => r.SiteName != null)
                                                    .Select(r => (string)r.SiteName)
                                                    .Distinct()
                                                    .ToList()
                                })
                                .ToList();

                return result;
            }
            finally
            {
                this.CloseConnection(isOpened);
            }
        }
    }
}

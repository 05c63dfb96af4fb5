/*
 * Reads an organisation's roles, either as a paged and searched list or as one role with its
 * module privileges. Each method opens _conn through OpenConnection and runs two statements in one
 * QueryMultipleAsync batch. It reads the result sets in statement order, and the finally block
 * passes the OpenConnection flag to CloseConnection even when the query throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using IncidentReporter.DAL.Models;

namespace IncidentReporter.DAL.Repositories
{
    public partial class TaltetorRepo
    {
        /// <summary>
        /// Maps sort names, in any case, to ORDER BY text; UserCount names the SELECT alias, not a
        /// table column.
        /// </summary>
        private static readonly Dictionary<string, string> RoleSortColumns = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Name", "r.name" },
            { "Description", "r.description" },
            { "UserCount", "UserCount" }
        };

        /// <summary>
        /// One page of the organisation's active roles (linked in organisation_mimeto_role), searched by
        /// name and description and sorted by the filter's columns (by name when none); total is the number
        /// of all matches. A page size of 0 gives every match.
        /// </summary>
        public async Task<(List<OrganisationRoleDTO> Roles, int Total)> GetOrganisationRolesAsync(int orgId, RolesFilterDTO filter)
        {
            bool isOpened = false;
            try
            {
                var order = new List<string>();
                // A null filter or column list skips the loop, and ordering falls back to r.name
                // ASC. An unknown name is skipped, but its order entry still pairs by index.
                for (int i = 0; filter?.SortingColumn != null && i < filter.SortingColumn.Count; i++)
                {
                    if (!RoleSortColumns.TryGetValue(filter.SortingColumn[i] ?? string.Empty, out string column))
                        continue;
                    // A missing or non-desc entry sorts ascending: ["Name","UserCount"] with
                    // ["DESC"] gives r.name DESC, UserCount ASC.
                    bool descending = filter.SortingOrder != null && i < filter.SortingOrder.Count
                        && string.Equals(filter.SortingOrder[i], "desc", StringComparison.OrdinalIgnoreCase);
                    order.Add(column + (descending ? " DESC" : " ASC"));
                }
                // A page size of 0 omits LIMIT. Otherwise page 2 of 25 gives Offset 25, and a page
                // below 1 counts as page 1.
                int pageSize = filter?.PageSize ?? 0;
                int pageNumber = Math.Max(filter?.PageNumber ?? 1, 1);
                // SQL_CALC_FOUND_ROWS followed by FOUND_ROWS() in the same batch counts all
                // matches as if there were no LIMIT. GROUP BY r.id folds a role linked more than
                // once into one row. A null SearchTerm turns the search test off.
                string sql = @"SELECT SQL_CALC_FOUND_ROWS r.id AS Id, r.name AS Name, r.description AS Description, r.status AS Status,
                                      (SELECT COUNT(DISTINCT umr.user_id) FROM user_mimeto_role umr
                                        WHERE umr.mimeto_role_id = r.id AND umr.org_id = @OrgId) AS UserCount
                               FROM mimeto_roles r
                               JOIN organisation_mimeto_role omr ON omr.mimeto_role_id = r.id AND omr.organisation_id = @OrgId
                               WHERE r.status = @Status AND (@SearchTerm IS NULL OR r.name LIKE @SearchTerm OR r.description LIKE @SearchTerm)
                               GROUP BY r.id
                               ORDER BY " + (order.Any() ? string.Join(", ", order) : "r.name ASC")
                             + (pageSize > 0 ? " LIMIT @Offset, @PageSize" : string.Empty) + "; SELECT FOUND_ROWS();";
                isOpened = OpenConnection();
                // The search text is trimmed and wrapped in % so it matches anywhere in the name
                // or description.
                using (var multi = await _conn.QueryMultipleAsync(sql, new
                {
                    OrgId = orgId,
                    Status = (int)RecordStatus.Active,
                    SearchTerm = string.IsNullOrWhiteSpace(filter?.SearchTerm) ? null : "%" + filter.SearchTerm.Trim() + "%",
                    Offset = (pageNumber - 1) * pageSize,
                    PageSize = pageSize
                }))
                {
                    var roles = (await multi.ReadAsync<OrganisationRoleDTO>()).ToList();
                    int total = await multi.ReadSingleAsync<int>();
                    return (roles, total);
                }
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// The organisation's role with its module privileges; null when the role is not linked to the
        /// organisation.
        /// </summary>
        public async Task<OrganisationRoleDTO> GetOrganisationRoleAsync(int orgId, int roleId)
        {
            bool isOpened = false;
            try
            {
                // The role's status is not tested, so an inactive linked role comes back with its
                // Status. Privilege rows match by role id alone. MySQL reserves read, create and
                // update, so they are backquoted.
                const string sql = @"SELECT r.id AS Id, r.name AS Name, r.description AS Description, r.status AS Status,
                                            (SELECT COUNT(DISTINCT umr.user_id) FROM user_mimeto_role umr
                                              WHERE umr.mimeto_role_id = r.id AND umr.org_id = @OrgId) AS UserCount
                                     FROM mimeto_roles r
                                     JOIN organisation_mimeto_role omr ON omr.mimeto_role_id = r.id AND omr.organisation_id = @OrgId
                                     WHERE r.id = @RoleId LIMIT 1;
                                     SELECT p.id AS Id, m.id AS MimetoModuleId, m.name AS MimetoModuleName,
                                            p.`read` AS `Read`, p.`create` AS `Create`, p.`update` AS `Update`
                                     FROM mimeto_module_privileges p
                                     JOIN mimeto_modules m ON m.id = p.mimeto_module_id
                                     WHERE p.mimeto_role_id = @RoleId
                                     ORDER BY m.id;";
                isOpened = OpenConnection();
                using (var multi = await _conn.QueryMultipleAsync(sql, new { OrgId = orgId, RoleId = roleId }))
                {
                    var role = (await multi.ReadAsync<OrganisationRoleDTO>()).FirstOrDefault();
                    // The privilege set is read even when no role came back, but is attached only
                    // when one did.
                    var privileges = (await multi.ReadAsync<ModulePrivileges>()).ToList();
                    if (role != null)
                        role.ModulesPrivileges = privileges;
                    return role;
                }
            }
            finally { CloseConnection(isOpened); }
        }
    }
}

/*
 * Reads and writes the role and privilege tables of a MySQL database through Dapper. The tables
 * cover roles, the links between roles and organisations, each user's role assignments per
 * organisation, and per-module privilege rows with read, create and update levels. Smaller parts
 * handle organisation preferences, custom module names and a comment history for roles. Nearly
 * every method follows one pattern: build a parameter object, call OpenConnection, run
 * parameterised SQL on the shared _conn, then call CloseConnection in a finally block. Ids flow
 * between calls: the id returned by InsertRole is the roleId that the privilege, organisation-link
 * and user-assignment inserts expect. The three ForAdminAndAppUser methods share one dictionary
 * layout and the fixed source role ids 1 and 8.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    public partial class TaltetorRepo : BaseRepo
    {
        /// <summary>
        /// Both constructors hand the connection, or the connection string, to BaseRepo. Every
        /// method below then works through _conn, so all calls on one instance share a single
        /// connection.
        /// </summary>
        public TaltetorRepo(MySql.Data.MySqlClient.MySqlConnection conn) : base(conn)
        {

        }

        public TaltetorRepo(string connectionString) : base(connectionString)
        {

        }

        /// <summary>
        /// Inserts the link without checking whether it already exists, so calling it twice for the
        /// same pair writes two rows. InsertOrganisationRole is the guarded variant. Returns true
        /// when Execute reports at least one written row.
        /// </summary>
        public bool InsertOrganisationMimetoRole(int organisationId, int mimetoRoleId)
        {
            // isOpened starts at false and takes OpenConnection's result, and the finally block
            // passes it to CloseConnection. If anything throws before OpenConnection returns,
            // CloseConnection still runs but receives false. The same pattern repeats in the
            // methods below.
            bool isOpened = false;
            try
            {
                var insertOrgRoleQuery = @"INSERT INTO organisation_mimeto_role (organisation_id, mimeto_role_id) VALUES (@OrganisationId, @MimetoRoleId);";
                var param = new
                {
                    OrganisationId = organisationId,
                    MimetoRoleId = mimetoRoleId
                };
                isOpened = OpenConnection();
                return _conn.Execute(insertOrgRoleQuery, param) > 0;

            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Repoints every organisation_mimeto_role row of the organisation to mimetoRoleId, because the
        /// WHERE clause filters on organisation_id only. An organisation with three linked roles
        /// ends up with three rows all holding mimetoRoleId. Returns false when the organisation has
        /// no link row.
        /// </summary>
        public bool UpdateOrganisationMimetoRole(int organisationId, int mimetoRoleId)
        {
            bool isOpened = false;
            try
            {
                var updateOrgRoleQuery = @"UPDATE organisation_mimeto_role SET mimeto_role_id = @MimetoRoleId WHERE organisation_id = @OrganisationId;";
                var param = new
                {
                    OrganisationId = organisationId,
                    MimetoRoleId = mimetoRoleId
                };
                isOpened = OpenConnection();
                return _conn.Execute(updateOrgRoleQuery, param) > 0;

            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// All three columns are overwritten on every call, so a caller that changes only the name
        /// must pass the current description and status again. Returns false when no role has
        /// roleId.
        /// </summary>
        public bool UpdateMimetoRole(int roleId, string name, string description, int status)
        {
            bool isOpened = false;
            try
            {
                var updateRoleQuery = @"UPDATE mimeto_roles SET name = @Name, description = @Description, status = @Status WHERE id = @RoleId;";
                var param = new
                {
                    RoleId = roleId,
                    Name = name,
                    Description = description,
                    Status = status,
                };
                isOpened = OpenConnection();
                return _conn.Execute(updateRoleQuery, param) > 0;

            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Upserts one privilege row per list entry by checking for a row first, then updating or
        /// inserting. An empty list runs no statements and still returns true. The method returns
        /// true whenever the loop finishes, whatever each statement reported, and exceptions
        /// propagate to the caller.
        /// </summary>
        public bool UpdateModulePrivileges(int roleId, List<ModulePrivilege> modulePrivileges)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                foreach (var privilege in modulePrivileges)
                {
                    // This parameter object serves only the existence check. The update and insert
                    // below build their own objects that also carry the three levels.
                    var param = new { RoleId = roleId, ModuleId = privilege.MimetoModuleId };

                    // Check if the record exists
                    int exists = _conn.ExecuteScalar<int>(@"
                        SELECT COUNT(*) FROM mimeto_module_privileges 
                        WHERE mimeto_role_id = @RoleId AND mimeto_module_id = @ModuleId;
                    ", param);
                    // Any count above zero takes the update branch, and that UPDATE rewrites every
                    // row for the role and module pair. Example: role 4 and module 9 with no row
                    // leads to an insert; after that insert, a second call with the same pair
                    // leads to an update.
                    if (exists > 0)
                    {
                        // Update existing record
                        var updateParam = new
                        {
                            RoleId = roleId,
                            ModuleId = privilege.MimetoModuleId,
                            privilege.Read,
                            privilege.Create,
                            privilege.Update,
                        };

                        _conn.Execute(@"
                            UPDATE mimeto_module_privileges 
                            SET `read` = @Read, `create` = @Create, `update` = @Update 
                            WHERE mimeto_role_id = @RoleId AND mimeto_module_id = @ModuleId;
                        ", updateParam);
                    }
                    else
                    {
                        // Insert new record
                        var insertParam = new
                        {
                            RoleId = roleId,
                            ModuleId = privilege.MimetoModuleId,
                            privilege.Read,
                            privilege.Create,
                            privilege.Update,
                        };

                        _conn.Execute(@"
                            INSERT INTO mimeto_module_privileges (mimeto_role_id, mimeto_module_id, `read`, `create`, `update`)
                            VALUES (@RoleId, @ModuleId, @Read, @Create, @Update);
                        ", insertParam);
                    }
                }
                return true;

            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Returns the first user_mimeto_role row holding this role in the organisation, or null when
        /// no user holds it. When several users share the role, which row comes first is not fixed,
        /// because the query has no ORDER BY.
        /// </summary>
        public UserMimetoRoleDBO GetUserRoleById(int orgId, int roleId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var param = new
                {
                    roleId,
                    orgId,
                };
                return _conn.Query<UserMimetoRoleDBO>($@"SELECT
                                    uar.id AS Id,
                                    uar.user_id AS UserId,
                                    uar.mimeto_role_id AS MimetoRoleId,
                                    uar.org_id AS OrgId
                                    FROM user_mimeto_role AS uar
                                   WHERE uar.mimeto_role_id = @roleId AND uar.org_id = @orgId", param).FirstOrDefault();

            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Returns every assignment row the user holds in the organisation, one per role, or an
        /// empty list when there are none.
        /// </summary>
        public List<UserMimetoRoleDBO> GetUserRoleByUserId(int userId, int orgId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var param = new
                {
                    userId,
                    orgId
                };
                return _conn.Query<UserMimetoRoleDBO>($@"SELECT
                                    uar.id AS Id,
                                    uar.user_id AS UserId,
                                    uar.mimeto_role_id AS MimetoRoleId,
                                    uar.org_id AS OrgId
                                    FROM user_mimeto_role AS uar
                                   WHERE uar.user_id = @userId AND uar.org_id = @orgId", param).ToList();

            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Looks up one exact user, organisation and role combination. Returns null when the user
        /// does not hold that role there. If duplicate rows exist, the first one returned is used.
        /// </summary>
        public UserMimetoRoleDBO GetUserRoleByUserIdOrgIdAndRoleId(int userId, int orgId, int roleId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var param = new
                {
                    userId,
                    orgId,
                    roleId
                };
                return _conn.Query<UserMimetoRoleDBO>($@"SELECT
                                    uar.id AS Id,
                                    uar.user_id AS UserId,
                                    uar.mimeto_role_id AS MimetoRoleId,
                                    uar.org_id AS OrgId
                                    FROM user_mimeto_role AS uar
                                   WHERE uar.user_id = @userId AND uar.org_id = @orgId AND uar.mimeto_role_id = @roleId", param).FirstOrDefault();

            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Despite the parameter name, roleId is matched against user_mimeto_role.id, the assignment
        /// row id, and orgId is not used in the filter. A null roleId matches no row, so the result
        /// is null.
        /// </summary>
        public RoleModulePrivilegeDTO GetRoleDetailsById(int? roleId, int? orgId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var param = new
                {
                    roleId,
                    orgId,
                };
                return _conn.Query<RoleModulePrivilegeDTO>($@"SELECT
                                    mimeto.id as Id,
                                    mimeto.user_id as UserId,
                                    mimeto.mimeto_role_id as MimetoRoleId,
                                    mimeto.org_id as OrgId
                                    from user_mimeto_role as mimeto
                                   where mimeto.id = @roleId", param).FirstOrDefault();

            }
            finally { CloseConnection(isOpened); }


        }

        /// <summary>
        /// Deletes only the link between the organisation and the role and returns the number of
        /// rows removed. The mimeto_roles row, its privileges and any user_mimeto_role assignments are
        /// left as they are.
        /// </summary>
        public int DeleteRoleById(int orgId, int roleId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var param = new
                {
                    roleId,
                    orgId,
                };
                return _conn.Execute($@"delete from organisation_mimeto_role 
                                    WHERE mimeto_role_id= @roleId and organisation_id = @orgId", param);

            }
            finally { CloseConnection(isOpened); }


        }

        /// <summary>
        /// Counts the distinct active users who hold roleId in orgId. Each user must be active in
        /// the organisation, must not have a pending verification status, and must have at least
        /// one of mobile number, user uid or email that is neither NULL nor empty.
        /// </summary>
        public int GetUserCountByRoleIdAndOrgId(int roleId, int orgId)
        {
            bool isOpened = false;
            // The Pending value is cast to int so it is compared with the integer
            // verification_status column. Rows with any other status pass the != test.
            var verificationStatus = (int)VerificationStatus.Pending;
            var status = 1;
            var role_status = 1;
            try
            {
                isOpened = OpenConnection();

                var param = new { RoleId = roleId, OrgId = orgId, Status = status, VerificationStatus = verificationStatus, RoleStatus = role_status };
                // GROUP BY u.id returns one row per user, and the C# Count() counts those rows, so
                // the result is a user count rather than a row count. Example: three matching
                // users, one holding two assignment rows, give three groups, so the result is 3.
                // No match gives an empty sequence, so the result is 0.
                return _conn.Query<int>(@"
                                SELECT COUNT(u.id)
                                FROM users AS u
                                JOIN user_organisation AS uo 
                                    ON uo.user_id = u.id
                                   AND uo.organisation_id = @OrgId
                                   AND uo.status = 1
                                   AND uo.verification_status != @VerificationStatus
                                JOIN organisations AS o 
                                    ON o.id = uo.organisation_id
                                JOIN user_mimeto_role AS ur 
                                    ON ur.user_id = u.id
                                   AND ur.org_id = o.id
                                   AND ur.mimeto_role_id = @RoleId
                                WHERE u.status = 1
                                  AND (
                                        (u.mobile_number IS NOT NULL 
                                        AND u.mobile_number <> '')
                                     OR (u.user_uid IS NOT NULL 
                                        AND u.user_uid <> '')
                                     OR (u.email IS NOT NULL AND u.email <> '')
                                  )
                                    GROUP BY u.id;", param).Count();

            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Reads role ids from the organisation link table, not from user assignments. An
        /// organisation with no linked roles gives an empty list.
        /// </summary>
        public List<int> GetAllRolesByOrgId(int orgId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var param = new
                {
                    orgId,
                };
                return _conn.Query<int>($@"SELECT
                                    oar.mimeto_role_id as MimetoRoleId
                                    from organisation_mimeto_role as oar
                                   where oar.organisation_id = @orgId", param).ToList();

            }
            finally { CloseConnection(isOpened); }


        }

        /// <summary>
        /// Returns the link row for the pair, or null when the role is not linked to the
        /// organisation.
        /// </summary>
        public OrganisationMimetoRole GetOrgDetailsByRoleIdAndOrgId(int orgId, int roleId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var param = new
                {
                    orgId,
                    roleId,
                };
                return _conn.Query<OrganisationMimetoRole>($@"SELECT
                                    oar.id as Id,
                                    oar.organisation_id as OrganisationId,
                                    oar.mimeto_role_id as MimetoRoleId
                                    from organisation_mimeto_role as oar
                                   where oar.organisation_id = @orgId and oar.mimeto_role_id = @roleId", param).FirstOrDefault();

            }
            finally { CloseConnection(isOpened); }


        }

        /// <summary>
        /// Matches the name across every role row, whatever its status or organisation.
        /// Query&lt;int?&gt; with FirstOrDefault returns null when nothing matches. When several
        /// roles share a name, the row returned first is used.
        /// </summary>
        public int? GetRoleIdByName(string roleName)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var param = new { RoleName = roleName };
                return _conn.Query<int?>(@"SELECT id FROM mimeto_roles WHERE name = @RoleName", param).FirstOrDefault();
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// New roles always get status 1. The command carries two statements. LAST_INSERT_ID
        /// returns the id just generated on this same connection, and Single expects exactly one
        /// row back.
        /// </summary>
        public int InsertRole(string roleName, string roleDescription)
        {
            bool isOpened = false;
            try
            {
                var insertQuery = "INSERT INTO mimeto_roles (name, description, status) VALUES (@RoleName, @RoleDescription, @Status); SELECT LAST_INSERT_ID();";
                isOpened = OpenConnection();
                var param = new { RoleName = roleName, RoleDescription = roleDescription, Status = 1 };
                return _conn.Query<int>(insertQuery, param).Single();
            }
            finally { CloseConnection(isOpened); }


        }

        /// <summary>
        /// Gives the role a 2/2/2 privilege row for every module that has no row for it yet.
        /// Existing rows are left untouched, so a rerun inserts only modules added since. Example:
        /// with 10 modules and 3 existing rows for the role, 7 rows are inserted.
        /// </summary>
        public void InsertModulePrivilege(int roleId)
        {
            bool isOpened = false;
            try { 
            var insertModulePrivilegeQuery = @"
            INSERT INTO mimeto_module_privileges (mimeto_role_id, mimeto_module_id, `read`, `create`, `update`)
            SELECT @RoleId, id, 2, 2, 2
            FROM mimeto_modules m
            WHERE NOT EXISTS (
                SELECT 1
                FROM mimeto_module_privileges mp
                WHERE mp.mimeto_role_id = @RoleId
                AND mp.mimeto_module_id = m.id
            );";
            isOpened = OpenConnection();
            _conn.Execute(insertModulePrivilegeQuery, new { RoleId = roleId });

            }
            finally { CloseConnection(isOpened); }

        }

        /// <summary>
        /// Module names beginning with the prefix "app-" are treated as app modules here and in the
        /// other methods that filter on this pattern.
        /// </summary>
        public List<int> GetAppModulesIds()
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return _conn.Query<int>(@"SELECT id FROM mimeto_modules WHERE name LIKE 'app-%';").ToList();
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// This is the complement of GetAppModulesIds. Rows with a NULL name satisfy neither LIKE
        /// nor NOT LIKE, so they appear in neither list.
        /// </summary>
        public List<int> GetPortalModulesIds()
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return _conn.Query<int>(@"SELECT id FROM mimeto_modules WHERE name NOT LIKE 'app-%';").ToList();
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Writes one row with all three levels at 0 and no duplicate check, so repeated calls for
        /// the same pair add more rows.
        /// </summary>
        public void InsertPortalModulePrivilegesForPortalUsers(int roleId, int moduleId)
        {
            bool isOpened = false;
            try
            {
                var param = new
                {
                    roleId,
                    moduleId
                };
                _conn.ExecuteScalar(@"INSERT INTO mimeto_module_privileges 
                        (mimeto_role_id, mimeto_module_id, `read`, `create`, `update`)
                        VALUES (@roleId, @moduleId, 0, 0, 0);", param);
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Same single-row insert as the portal variant, except that all three levels are 2, the
        /// level GetUserAccessibleModules treats as granting access.
        /// </summary>
        public void InsertAppModulePrivillegesForAppUsers(int roleId, int moduleId)
        {
            bool isOpened = false;
            try
            {
                var param = new
                {
                    roleId,
                    moduleId
                };
                _conn.ExecuteScalar(@"INSERT INTO mimeto_module_privileges 
                    (mimeto_role_id, mimeto_module_id, `read`, `create`, `update`)
                     VALUES (@roleId, @moduleId, 2, 2, 2);", param);
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Same shape as InsertPortalModulePrivilegesForPortalUsers, with all three levels set to
        /// 0.
        /// </summary>
        public void InsertAppModulePrivillegesForOtherRoles(int roleId, int moduleId)
        {
            bool isOpened = false;
            try
            {
                var param = new
                {
                    roleId,
                    moduleId
                };
                _conn.ExecuteScalar(@"INSERT INTO mimeto_module_privileges 
                            (mimeto_role_id, mimeto_module_id, `read`, `create`, `update`)
                                    VALUES 
                                    (@roleId, @moduleId, 0, 0, 0);", param);
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Selecting the values FROM dual under NOT EXISTS yields one row only when the pair is
        /// absent. The insert is therefore idempotent: a second call writes nothing and raises no
        /// error.
        /// </summary>
        public void InsertOrganisationRole(int organisationId, int roleId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var param = new { OrganisationId = organisationId, RoleId = roleId };
                _conn.Execute(@"
            INSERT INTO organisation_mimeto_role (organisation_id, mimeto_role_id)
            SELECT @OrganisationId, @RoleId
            FROM dual
            WHERE NOT EXISTS (
                SELECT 1
                FROM organisation_mimeto_role
                WHERE organisation_id = @OrganisationId
                AND mimeto_role_id = @RoleId
            );", param);
            }
            finally { CloseConnection(isOpened); }

        }

        /// <summary>
        /// Uses the same FROM dual and NOT EXISTS guard on the user, role and organisation triple,
        /// so assigning a role twice leaves a single row.
        /// </summary>
        public void InsertUserRole(int userId, int organisationId, int roleId)
        {
            var param = new { UserId = userId, RoleId = roleId, OrganisationId = organisationId };
            _conn.Execute(@"
        INSERT INTO user_mimeto_role (user_id, mimeto_role_id, org_id)
        SELECT @UserId, @RoleId, @OrganisationId
        FROM dual
        WHERE NOT EXISTS (
            SELECT 1
            FROM user_mimeto_role
            WHERE user_id = @UserId
            AND mimeto_role_id = @RoleId
            AND org_id = @OrganisationId
        );", param);
        }

        /// <summary>
        /// Each dictionary entry maps an organisation id to a list whose entry 0 is the new admin
        /// role id and entry 1 is the new DAP role id. A list with fewer than two entries makes the
        /// List indexer throw ArgumentOutOfRangeException. An empty dictionary returns 0.
        /// </summary>
        public int UpdateOrganisationMimetoRoleForAdminAndAppUser(Dictionary<int, List<int>> orgMimetoDict)
        {
            bool isOpened = false;
            try
            {
                // Both UPDATEs are sent in one command and run in order for the same organisation.
                // Example: org 5 with list [40, 41] moves its links from role 1 to 40 and from
                // role 8 to 41.
                var updateOrgRoleQuery = @"UPDATE organisation_mimeto_role SET mimeto_role_id = @MimetoAdminRoleId WHERE organisation_id = @OrganisationId AND mimeto_role_id = @AdminRoleId;
                                UPDATE organisation_mimeto_role SET mimeto_role_id = @MimetoDAPRoleId WHERE organisation_id = @OrganisationId AND mimeto_role_id = @AppUserRoleId;";
                isOpened = OpenConnection();
                int totalRowsAffected = 0;
                // These two ids are the roles being replaced. They bind to @AdminRoleId and
                // @AppUserRoleId in both statements.
                int adminRoleId = 1;  // Default for Admin
                int appUserRoleId = 8; // Default for App User
                foreach (var kvp in orgMimetoDict)
                {
                    int orgId = kvp.Key;
                    int mimetoAdminRoleId = kvp.Value[0];
                    int mimetoDAPRoleId = kvp.Value[1];

                    var param = new
                    {
                        OrganisationId = orgId,
                        MimetoAdminRoleId = mimetoAdminRoleId,
                        MimetoDAPRoleId = mimetoDAPRoleId,
                        AdminRoleId = adminRoleId,
                        AppUserRoleId = appUserRoleId
                    };
                    // Adds up the affected-row counts that Execute reports for each organisation's
                    // pair of statements, so the return value covers all organisations.
                    totalRowsAffected += _conn.Execute(updateOrgRoleQuery, param);
                }
                return totalRowsAffected;

            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Uses the same dictionary layout as UpdateOrganisationMimetoRoleForAdminAndAppUser, with
        /// index 0 for Admin and index 1 for DAP. The returned total adds up the rows inserted by
        /// both statements for every organisation.
        /// </summary>
        public int InsertModulePriviledgesForAdminAndAppUser(Dictionary<int, List<int>> orgMimetoDict)
        {
            bool isOpened = false;
            try
            {
                int adminRoleId = 1;  // Default for Admin
                int appUserRoleId = 8; // Default for App User
                int totalRowsAffected = 0;
                foreach (var kvp in orgMimetoDict)
                {
                    int orgId = kvp.Key;
                    int mimetoAdminRoleId = kvp.Value[0];
                    int mimetoDAPRoleId = kvp.Value[1];

                    var param = new
                    {
                        OrganisationId = orgId,
                        MimetoAdminRoleId = mimetoAdminRoleId,
                        MimetoDAPRoleId = mimetoDAPRoleId,
                        AdminRoleId = adminRoleId,
                        AppUserRoleId = appUserRoleId
                    };
                    // Copies every privilege row of role 1 to the new admin role with the same
                    // levels. The organisation id plays no part in this statement, so each
                    // organisation's admin role receives a full copy. Example: if role 1 has 12
                    // rows, 12 rows are inserted for that organisation.
                    totalRowsAffected += _conn.Execute(@"INSERT INTO mimeto_module_privileges 
                                (mimeto_role_id, mimeto_module_id, `read`, `create`, `update`)
                                SELECT @MimetoAdminRoleId, mimeto_module_id, `read`, `create`, `update` 
                                FROM mimeto_module_privileges
                                WHERE mimeto_role_id = @AdminRoleId;", param);

                    // Gives the DAP role one row per module: levels 0 for modules not named
                    // "app-…" and levels 2 for "app-…" modules. The two halves select disjoint
                    // names, so UNION here only removes exact duplicate rows and does not merge
                    // halves.
                    totalRowsAffected += _conn.Execute(@"INSERT INTO mimeto_module_privileges 
                        (mimeto_role_id, mimeto_module_id, `read`, `create`, `update`)
                         (SELECT @MimetoDAPRoleId as mimeto_role_id, id as mimeto_module_id, 
                        0 as `read`, 0 as `create`, 0 as `update`
                         FROM mimeto_modules
                         WHERE `name` not like 'app-%')
                         UNION
                         (SELECT @MimetoDAPRoleId as mimeto_role_id, id as mimeto_module_id, 
                        2 as `read`, 2 as `create`, 2 as `update`
                         FROM mimeto_modules
                         WHERE `name` like 'app-%')", param);
                }
                return totalRowsAffected;
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Applies the same role replacement as UpdateOrganisationMimetoRoleForAdminAndAppUser, but
        /// to user assignments, where the organisation column is org_id. It uses the same
        /// dictionary layout and the same exception when a list is too short.
        /// </summary>
        public int UpdateUserMimetoRoleForAdminAndAppUser(Dictionary<int, List<int>> orgMimetoDict)
        {
            bool isOpened = false;
            try
            {
                var updateOrgRoleQuery = @"UPDATE user_mimeto_role SET mimeto_role_id = @MimetoAdminRoleId WHERE org_id = @OrganisationId AND mimeto_role_id = @AdminRoleId;
                                UPDATE user_mimeto_role SET mimeto_role_id = @MimetoDAPRoleId WHERE org_id = @OrganisationId AND mimeto_role_id = @AppUserRoleId;";
                isOpened = OpenConnection();
                int totalRowsAffected = 0;
                int adminRoleId = 1;  // Default for Admin
                int appUserRoleId = 8; // Default for App User
                foreach (var kvp in orgMimetoDict)
                {
                    int orgId = kvp.Key;
                    int mimetoAdminRoleId = kvp.Value[0];
                    int mimetoDAPRoleId = kvp.Value[1];

                    var param = new
                    {
                        OrganisationId = orgId,
                        MimetoAdminRoleId = mimetoAdminRoleId,
                        MimetoDAPRoleId = mimetoDAPRoleId,
                        AdminRoleId = adminRoleId,
                        AppUserRoleId = appUserRoleId
                    };
                    // The two statements in the command follow the same order as in the
                    // organisation variant. Their affected-row counts are summed across all
                    // dictionary entries.
                    totalRowsAffected += _conn.Execute(updateOrgRoleQuery, param);
                }
                return totalRowsAffected;

            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Returns 0 when no module has that name, because FirstOrDefault on int yields the default
        /// value.
        /// </summary>
        public int GetMimetoModuleIdByModuleName(string moduleName)
        {
            bool isOpened = false;
            try
            {
                var param = new { moduleName };
                isOpened = OpenConnection();
                return _conn.Query<int>("SELECT id FROM mimeto_modules WHERE name = @moduleName;", param).FirstOrDefault();
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Dapper expands the list into the IN clause. Names with no module are simply missing from
        /// the result, so the result can be shorter than the input, and its order does not follow
        /// the input.
        /// </summary>
        public List<int> GetMimetoModuleIdByModuleNames(List<string> moduleNames)
        {
            bool isOpened = false;
            try
            {
                var param = new { moduleNames };
                isOpened = OpenConnection();
                return _conn.Query<int>("SELECT id FROM mimeto_modules WHERE name IN @moduleNames;", param).ToList();
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Returns the ids of every role the user holds in the organisation, or an empty list when
        /// there are none.
        /// </summary>
        public List<int> GetMimetoRoleIdsByUserIdOrgId(int userId, int orgId)
        {
            bool isOpened = false;
            try
            {
                var param = new { UserId = userId, OrgId = orgId };
                isOpened = OpenConnection();
                return _conn.Query<int>(@"SELECT mimeto_role_id AS MimetoRoleId
                                FROM user_mimeto_role
                                WHERE user_id = @UserId
                                AND org_id = @OrgId;", param).ToList();
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Only an active role that is also linked to this organisation counts. Otherwise the
        /// result is null, as with GetRoleIdByName.
        /// </summary>
        public int? GetRoleIdByNameAndOrgId(string roleName, int orgId)
        {
            bool isOpened = false;
            try
            {
                var selectRoleIdQuery = "SELECT o.mimeto_role_id FROM organisation_mimeto_role AS o JOIN mimeto_roles AS ar ON ar.id = o.mimeto_role_id " +
                    "WHERE ar.name = @RoleName AND o.organisation_id = @OrgId AND ar.status = @Status;";
                isOpened = OpenConnection();
                var param = new { RoleName = roleName, OrgId = orgId, Status = (int)RecordStatus.Active };
                return _conn.Query<int?>(selectRoleIdQuery, param).FirstOrDefault();
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Returns the organisation's first preferences row, or null when it has none. Preferences
        /// is returned exactly as stored.
        /// </summary>
        public OrganisationPreferences GetOrgPreferencesByOrgId(int orgId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var param = new
                {
                    orgId,
                };
                return _conn.Query<OrganisationPreferences>($@"SELECT
                                    op.id AS Id,
                                    op.org_id AS OrgId,
                                    op.preferences AS Preferences
                                    FROM organisation_preferences AS op
                                   WHERE op.org_id = @orgId", param).FirstOrDefault();

            }
            finally { CloseConnection(isOpened); }

        }

        /// <summary>
        /// Adds a new row every time it is called, even when the organisation already has one.
        /// </summary>
        public bool InsertOrganisationPreference(OrganisationPreferences preference)
        {
            bool isOpened = false;
            try
            {
                var param = new { OrgId=preference.OrgId, Preferences=preference.Preferences };
                isOpened = OpenConnection();
                return _conn.Execute(@"INSERT INTO organisation_preferences (org_id, preferences) 
                         VALUES (@OrgId, @Preferences)", param) > 0;            
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Returns false when the organisation has no preferences row. A false result is therefore
        /// the signal that InsertOrganisationPreference is needed instead.
        /// </summary>
        public bool UpdateOrganisationPreference(OrganisationPreferences preference)
        {
            bool isOpened = false;
            try
            {
                var param = new { OrgId = preference.OrgId, Preferences = preference.Preferences };
                isOpened = OpenConnection();
                return _conn.Execute(@"UPDATE organisation_preferences 
                         SET preferences = @Preferences 
                         WHERE org_id = @OrgId", param)>0;            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// True when at least one privilege row exists for the pair, whatever its levels.
        /// </summary>
        public bool CheckIfRoleHasModulePrivileges(int roleId, int moduleId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var param = new { RoleId = roleId, ModuleId = moduleId };
               return _conn.ExecuteScalar<int>(@"SELECT COUNT(*) FROM mimeto_module_privileges 
                         WHERE mimeto_role_id = @RoleId AND mimeto_module_id = @ModuleId",
                    param)>0;            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// The single privilegeLevel is written to read, create and update alike. Example: a level
        /// of 2 gives a 2/2/2 row.
        /// </summary>
        public void InsertModulePrivilegesForRole(int roleId, int moduleId, int privilegeLevel)
        {
            bool isOpened = false;
            try
            {
                var param = new { RoleId = roleId, ModuleId = moduleId, PrivilegeLevel= privilegeLevel };
                isOpened = OpenConnection();
                _conn.Execute(@"INSERT INTO mimeto_module_privileges 
                            (mimeto_role_id, mimeto_module_id, `read`, `create`, `update`)
                                VALUES (@RoleId, @ModuleId, @PrivilegeLevel, 
                                @PrivilegeLevel, @PrivilegeLevel)", param);            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Returns every active role id across all organisations, without any organisation filter.
        /// </summary>
        public List<int> GetAllRoleIds()
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return _conn.Query<int>("SELECT id FROM mimeto_roles WHERE status = 1").ToList();
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Adds a module row with fixed name, description and status 1, and returns its generated
        /// id. Each call adds another row. Any failure is rethrown as a general Exception, with the
        /// original error kept as the inner exception.
        /// </summary>
        public int InsertContractorInMimetoModule()
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return _conn.ExecuteScalar<int>(@"INSERT INTO mimeto_modules (name, description, status) 
                    VALUES ('Contractors', 'Contractor Module', 1);
                    SELECT LAST_INSERT_ID();");
            }
            catch (Exception ex)
            {
                throw new Exception("Error inserting MIMETO module", ex);
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// The caller supplies the id explicitly, and that id is returned. LAST_INSERT_ID is used
        /// only when the supplied id is 0 and the table generates one.
        /// </summary>
        public int InsertContractorInOrganisationModule(int id)
        {
            bool isOpened = false;
            try
            {
                var query = @"INSERT INTO `organisation_modules` (`id`,`modules`, `is_mandatory`, `is_visible`)
                                VALUES (@Id, 'Contractors', 0, 1);SELECT LAST_INSERT_ID();";
                isOpened = OpenConnection();
                // The anonymous property is named id, while the SQL uses @Id. Dapper matches
                // parameter names without regard to case.
                var param = new { id };
                var insertedId = _conn.ExecuteScalar<int>(query, param);
                return id != 0 ? id : insertedId;
            }
            catch (Exception ex)
            {
                throw new Exception("Error inserting MIMETO module", ex);
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Looks in organisation_modules, not mimeto_modules. Returns 0 when no module has that name.
        /// </summary>
        public int GetModuleIdByName(string moduleName)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var param = new { ModuleName = moduleName };

                return _conn.Query<int>(@"SELECT id FROM organisation_modules 
                            WHERE modules = @ModuleName", param).FirstOrDefault();
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Returns one id per organisation whose link points at an active role named Admin.
        /// Organisations without such a role contribute nothing, and the result is not
        /// de-duplicated.
        /// </summary>
        public List<int> GetAdminRoleIdsForOrganisations(List<int> orgIds)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var param = new { OrgIds = orgIds };

                return _conn.Query<int>(@"SELECT oar.mimeto_role_id
                                       FROM organisation_mimeto_role oar
                                       INNER JOIN mimeto_roles ar ON oar.mimeto_role_id = ar.id
                                       WHERE oar.organisation_id IN @OrgIds
                                       AND ar.name = 'Admin'
                                       AND ar.status = 1", param).ToList();
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Returns id and name pairs for the modules whose names start with "app-".
        /// </summary>
        public List<AppModules> GetAppModules()
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return _conn.Query<AppModules>(@"SELECT id AS Id,name AS Name FROM mimeto_modules 
                        WHERE name LIKE 'app-%';").ToList();
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// True only when the role exists, has Active status and is linked to orgId. Dapper sends
        /// the enum Status as its underlying integer.
        /// </summary>
        public async Task<bool> ValidateRoleId(int mimetoRoleId, int orgId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var param = new { MimetoRoleId = mimetoRoleId, OrgId = orgId, Status = RecordStatus.Active };
                return (await _conn.QueryAsync<int>(@"
                                SELECT ar.id 
                                FROM mimeto_roles AS ar
                                JOIN organisation_mimeto_role AS oar ON oar.mimeto_role_id = ar.id AND oar.organisation_id = @OrgId
	                                WHERE ar.id = @MimetoRoleId AND ar.status = @Status;", param)).Any();
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Lists the active users holding roleId in orgId, one row per user, for a dropdown.
        /// </summary>
        public List<UsersDropDownDBO> GetUsersData(int orgId, int roleId)
        {
            bool isOpened = false;
            try
            {
                var query = new StringBuilder();
                // When display_name is NULL, first and last name are joined with no separator, so
                // "Ana" and "Lee" give "AnaLee". In MySQL, CONCAT returns NULL if either part is
                // NULL. The u.status condition in WHERE drops assignment rows whose user is
                // missing, despite the LEFT JOIN.
                query.Append(@"
                                SELECT u.id AS Id, 
                                       IF(u.display_name IS NULL,
                                       CONCAT(u.first_name, u.last_name), u.display_name) AS DisplayName,
                                       u.country_code AS CountryCode,
                                       u.mobile_number AS MobileNumber
                                FROM user_mimeto_role AS uar 
                                LEFT JOIN users AS u ON u.id = uar.user_id
                                LEFT JOIN user_organisation AS uo ON uo.user_id = u.id AND uo.organisation_id = @OrgId
                                    WHERE uar.mimeto_role_id = @MimetoRoleId AND uar.org_id = @OrgId AND u.status = @Status GROUP BY u.id;");

                isOpened = OpenConnection();
                var param = new
                {
                    OrgId = orgId,
                    MimetoRoleId = roleId,
                    Status = (int)RecordStatus.Active
                };
                return _conn.Query<UsersDropDownDBO>(query.ToString(), param).ToList();
            }
            finally { CloseConnection(isOpened); }
        }
        /// <summary>
        /// Finds the id of the active role named Admin linked to orgId and returns whether it
        /// equals role. When the organisation has no such role, FirstOrDefault gives 0, and that 0
        /// is compared instead.
        /// </summary>
        public bool CheckIfRoleIsAdmin(int role, int orgId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var param = new { AdminRole = "Admin", OrgId = orgId, Status = (int)RecordStatus.Active };
                return _conn.Query<int>(@"SELECT 
	                                ac.id
                                FROM mimeto_roles AS ac
                                JOIN organisation_mimeto_role AS oa ON oa.mimeto_role_id = ac.id AND oa.organisation_id = @OrgId
                                WHERE ac.name = @AdminRole AND ac.status = @Status;", 
                                param).FirstOrDefault() == role;
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Returns every module id the role has a privilege row for, whatever the levels.
        /// </summary>
        public List<int> GetAllModuleIdsByRoleId(int roleId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var param = new { RoleId = roleId };
                return _conn.Query<int>(@"SELECT 
                                    a.mimeto_module_id
                                FROM mimeto_module_privileges AS a
                                WHERE a.mimeto_role_id = @RoleId;", param).ToList();
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Returns the organisation's active custom name for the named module, or null when none is
        /// set.
        /// </summary>
        public string GetCustomNameForModuleByModuleName(int orgId, string moduleName)
        {
            bool isOpened = false;
            try
            {
                var param = new { OrgId = orgId, ModuleName = moduleName, Status = (int)RecordStatus.Active };
                isOpened = OpenConnection();
                return _conn.Query<string>(@"SELECT
                                    mn.custom_name
                                FROM modules_name_customisations AS mn
                                INNER JOIN mimeto_modules AS am ON am.id = mn.mimeto_module_id
                                WHERE mn.organisation_id = @OrgId 
                                AND am.name = @ModuleName
                                AND mn.status = @Status;", param).FirstOrDefault();


            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Returns the role's name, or null when no role has that id.
        /// </summary>
        public string GetMimetoRoleNameById(int mimetoRoleId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var param = new { MimetoRoleId = mimetoRoleId };
                return _conn.Query<string>(@"SELECT name FROM mimeto_roles WHERE id = @MimetoRoleId", param).FirstOrDefault();
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Maps module ids to the organisation's active custom names. The result is an empty
        /// dictionary when there are none.
        /// </summary>
        public Dictionary<int, string> GetCustomModuleNamesByOrganisationId(int organisationId)
        {
            Dictionary<int, string> customModuleNames = new Dictionary<int, string>();
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                customModuleNames = _conn.Query(@"SELECT mimeto_module_id, custom_name
                                 FROM modules_name_customisations
                                 WHERE organisation_id = @OrganisationId
                                     AND status = @ActiveStatus",
                    new { OrganisationId = organisationId, ActiveStatus = (int)RecordStatus.Active }
                ).GroupBy(row => (int)row.mimeto_module_id)
                  .ToDictionary(g => g.Key, g => (string)g.First().custom_name);
            }
            finally { CloseConnection(isOpened); }

            return customModuleNames;
        }

        /// <summary>
        /// Returns the module's name, or null when no module has that id.
        /// </summary>
        public string GetMimetoModuleNameByModuleId(int moduleId)
        {
            bool isOpened = false;
            try
            {
                var param = new { ModuleId = moduleId };
                isOpened = OpenConnection();
                return _conn.Query<string>("SELECT name FROM mimeto_modules WHERE id = @ModuleId;", param).FirstOrDefault();
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Builds an id-to-name map of active modules only. The dynamic row values are cast to int
        /// and string as they are added.
        /// </summary>
        public Dictionary<int, string> GetMimetoModuleDictionary()
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return _conn.Query(@"
                        SELECT
                            id AS Id,
                            name AS Name
                        FROM mimeto_modules
                        WHERE status = 1;")
                 .ToDictionary(x => (int)x.Id, x => (string)x.Name);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Copies each role's privilege levels for the training module onto every id in
        /// newModuleIds. Roles that already have a row for a new module are skipped. Returns the
        /// number of rows inserted, and runs inside the caller's transaction.
        /// </summary>
        public int InsertPrivilegesForNewModules(int trainingModuleId,int[] newModuleIds,MySql.Data.MySqlClient.MySqlTransaction tran)
        {
            // This check comes before any SQL is built. An empty array would leave nothing between
            // the parentheses of the derived table below.
            if (newModuleIds == null || newModuleIds.Length == 0)
            {
                throw new ArgumentException("newModuleIds must contain at least one id.", nameof(newModuleIds));
            }
            bool isOpened = false;
            try
            {
                var serviceModuleIdsArrays = new List<string>();
                var param = new DynamicParameters();
                param.Add("TrainingModuleId", trainingModuleId, DbType.Int32);
                // Each id gets its own numbered parameter, so only parameter names enter the SQL
                // text. Example: [12, 13] produces "SELECT @newModule0 AS new_module_id UNION ALL
                // SELECT @newModule1 AS new_module_id".
                for (int i = 0; i < newModuleIds.Length; i++)
                {
                    var paramName = $"newModule{i}";
                    serviceModuleIdsArrays.Add($"SELECT @{paramName} AS new_module_id");
                    param.Add(paramName, newModuleIds[i], DbType.Int32);
                }
                string valuesClause = string.Join(" UNION ALL ",serviceModuleIdsArrays);

                // The cross join pairs every privilege row of the training module with every new
                // id. NOT EXISTS skips pairs the role already has. DISTINCT collapses identical
                // result rows, such as those from a repeated id. Example: with roles 3 and 4
                // holding training module 7 and new ids [12, 13], up to four rows are inserted.
                var query = $@"
                    INSERT INTO mimeto_module_privileges (
                        mimeto_role_id,
                        mimeto_module_id,
                        `read`,
                        `create`,
                        `update`
                    )
                    SELECT DISTINCT
                        mp.mimeto_role_id,
                        newmods.new_module_id,
                        mp.`read`,
                        mp.`create`,
                        mp.`update`
                    FROM mimeto_module_privileges mp
                    CROSS JOIN (
                        {valuesClause}
                    ) newmods
                    WHERE mp.mimeto_module_id = @TrainingModuleId
                      AND NOT EXISTS (
                          SELECT 1
                          FROM mimeto_module_privileges x
                          WHERE x.mimeto_role_id = mp.mimeto_role_id
                            AND x.mimeto_module_id = newmods.new_module_id
                      );";

                isOpened = OpenConnection();
                // Passing tran makes the insert part of the caller's transaction, so it commits or
                // rolls back with the caller's other work.
                return _conn.Execute(query, param, tran);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Dapper binds EntityId, EntityType, Comment and CreatedBy from the matching properties of
        /// comment. The second statement returns the new history row's id.
        /// </summary>
        public async Task<int> AddRolesComment(RolesHistoryDBO comment)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                var query = @"
                                INSERT INTO organisation_mimeto_role_history 
                                (entity_id, entity_type, comment, created_by)
                                VALUES
                                (@EntityId, @EntityType, @Comment, @CreatedBy);
                                SELECT LAST_INSERT_ID();";
                return await _conn.ExecuteScalarAsync<int>(query, comment);
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Checks only that the role exists and is linked to the organisation. Unlike
        /// ValidateRoleId, the role's status is not checked. LIMIT 1 makes the query return at most
        /// one row.
        /// </summary>
        public async Task<bool> CheckRoleExistsAsync(int orgId, int roleId)
        {
            bool isOpened = false;
            try
            {
                var parameters = new
                {
                    Id = roleId,
                    OrgId = orgId
                };
                var query = @"
                                SELECT 1
                                FROM mimeto_roles AS ar
                                JOIN organisation_mimeto_role AS oar ON oar.mimeto_role_id = ar.id AND oar.organisation_id = @OrgId
                                WHERE ar.id = @Id
                                LIMIT 1;";
                isOpened = OpenConnection();

                var result = await _conn.QueryAsync<int>(query, parameters);
                return result.Any();
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Returns the history entries for the entity, newest first. The LEFT JOIN keeps entries
        /// whose creator has no users row; for those, CommentedByName and CreatedByPicture are
        /// null.
        /// </summary>
        public async Task<List<Models.RolesHistoryDBO>> GetRoleHistory(int tniId, Models.RolesCommentEntityType entityType)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var param = new { TniId = tniId, EntityType = entityType };
                var query = @"
                    SELECT 
                    th.id AS Id,
                    th.entity_id AS EntityId, 
                    th.comment AS Comment, 
                    th.created_on AS CreatedOn, 
                    th.created_by AS CreatedBy, 
                    th.modified_on AS ModifiedOn, 
                    th.modified_by AS ModifiedBy,
                    th.entity_type AS EntityType,
                    th.status AS status,
                    u.display_name AS CommentedByName,
                    u.photo AS CreatedByPicture
                    FROM organisation_mimeto_role_history th
                    LEFT JOIN users u ON th.created_by = u.id
                    WHERE th.entity_id = @TniId AND th.entity_type = @EntityType
                    ORDER BY th.created_on DESC;";
                return (await _conn.QueryAsync<RolesHistoryDBO>(query, param)).ToList();
            }
            finally { CloseConnection(isOpened); }

        }

        /// <summary>
        /// Returns the active modules among the given ids. Ids that are missing or inactive are
        /// simply left out.
        /// </summary>
        public async Task<List<ModuleDTO>> GetModulesByIds(List<int> moduleIds)
        {
            bool isOpened = false;
            try
            {
                var param = new { ModuleIds = moduleIds, Status = RecordStatus.Active };
                isOpened = OpenConnection();
                return (await _conn.QueryAsync<ModuleDTO>(@"
                                SELECT id AS Id,
                                name AS Name
                                FROM mimeto_modules
                                WHERE status = @Status
                                AND id IN @ModuleIds", param)).ToList();
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Returns null when the module does not exist or is not active.
        /// </summary>
        public async Task<ModuleDTO> GetModuleById(int moduleId)
        {
            bool isOpened = false;
            try
            {
                var param = new { ModuleId = moduleId, Status = RecordStatus.Active };
                isOpened = OpenConnection();
                return (await _conn.QueryAsync<ModuleDTO>(@"
                                SELECT id AS Id,
                                name AS Name
                                FROM mimeto_modules
                                WHERE status = @Status
                                AND id = @ModuleId", param)).FirstOrDefault();
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Returns names only, so the result cannot be matched back to input ids by position.
        /// Unknown ids add nothing.
        /// </summary>
        public List<string> GetMimetoRoleNamesByIds(List<int> mimetoRoleIds)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var param = new { MimetoRoleIds = mimetoRoleIds };
                return _conn.Query<string>(@"SELECT name FROM mimeto_roles WHERE id IN @MimetoRoleIds", param).ToList();
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Lists the modules a user can reach in an organisation through any of their roles. A
        /// module counts when its read or create level equals 2. When moduleNames is given, the
        /// list is limited to those names.
        /// </summary>
        public List<UserAccessibleModules> GetUserAccessibleModules(int orgId, int userId, List<string> moduleNames = null)
        {
            bool isOpened = false;
            try
            {
                var query = new StringBuilder();
                query.Append(@"
                            SELECT a.id AS ModuleId,
                                   a.name AS ModuleName
                            FROM mimeto_modules AS a
                            JOIN mimeto_module_privileges AS am 
                                ON am.mimeto_module_id = a.id
                            JOIN mimeto_roles AS ar 
                                ON ar.id = am.mimeto_role_id
                            JOIN user_mimeto_role AS uar 
                                ON uar.mimeto_role_id = ar.id
                            WHERE uar.user_id = @UserId
                              AND uar.org_id = @OrgId ");
                // The IN clause is appended only for a non-empty list. A null or empty moduleNames
                // therefore means no name filter.
                if (moduleNames != null && moduleNames.Any())
                {
                    query.Append(" AND a.name IN @ModuleNames ");
                }

                // No DISTINCT is applied, so a module granted through two of the user's roles
                // appears twice. Rows are sorted by module name.
                query.Append(@" AND (am.read = @AccessLevel OR am.create = @AccessLevel)
                                ORDER BY a.name;");

                isOpened = OpenConnection();
                // ModuleNames is bound even when the IN clause was left out. In that case the
                // parameter is simply unused.
                var param = new { OrgId = orgId, UserId = userId, ModuleNames = moduleNames, AccessLevel = 2 };
                return _conn.Query<UserAccessibleModules>(query.ToString(), param).ToList();
            }
            finally { CloseConnection(isOpened); }
        }
        /// <summary>
        /// Reads role ids from user assignments rather than from organisation links, so a role
        /// linked to an organisation but held by no user is absent. DISTINCT gives each id once.
        /// </summary>
        public List<int> GetAllRoleIdsForOrganisations(List<int> orgIds)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return _conn.Query<int>(@"
            SELECT DISTINCT mimeto_role_id 
            FROM user_mimeto_role
            WHERE org_id IN @OrgIds;",
                    new { OrgIds = orgIds }
                ).ToList();
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Runs the same query as GetAllRoleIdsForOrganisations and returns the same set of ids.
        /// </summary>
        public List<int> GetRoleIdsForOrganisations(List<int> orgIds)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return _conn.Query<int>(@"
                    SELECT DISTINCT mimeto_role_id  
                    FROM user_mimeto_role 
                    WHERE org_id IN @OrgIds;",
                    new { OrgIds = orgIds }
                ).ToList();
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Builds the same SQL as GetUserAccessibleModules, with the same optional name filter and
        /// access test. Only the query itself runs asynchronously.
        /// </summary>
        public async Task<List<UserAccessibleModules>> GetUserAccessibleModulesAsync(int orgId, int userId, List<string> moduleNames = null)
        {
            bool isOpened = false;
            try
            {
                var query = new StringBuilder();
                query.Append(@"
                            SELECT a.id AS ModuleId,
                                   a.name AS ModuleName
                            FROM mimeto_modules AS a
                            JOIN mimeto_module_privileges AS am 
                                ON am.mimeto_module_id = a.id
                            JOIN mimeto_roles AS ar 
                                ON ar.id = am.mimeto_role_id
                            JOIN user_mimeto_role AS uar 
                                ON uar.mimeto_role_id = ar.id
                            WHERE uar.user_id = @UserId
                              AND uar.org_id = @OrgId ");
                if (moduleNames != null && moduleNames.Any())
                {
                    query.Append(" AND a.name IN @ModuleNames ");
                }

                query.Append(@" AND (am.read = @AccessLevel OR am.create = @AccessLevel)
                                ORDER BY a.name;");

                isOpened = OpenConnection();
                var param = new { OrgId = orgId, UserId = userId, ModuleNames = moduleNames, AccessLevel = 2 };
                return (await _conn.QueryAsync<UserAccessibleModules>(query.ToString(), param)).ToList();
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Returns the id and name of every module with status 1.
        /// </summary>
        public async Task<List<MimetoModuleDBO>> GetAllModulesAsync()
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return (await _conn.QueryAsync<MimetoModuleDBO>(@"SELECT id AS Id, name AS Name FROM mimeto_modules WHERE status = 1;")).ToList();
            }
            finally { CloseConnection(isOpened); }
        }

    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Dapper;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.Admin;
using Microsoft.CSharp.RuntimeBinder;
using MySql.Data.MySqlClient;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// Provides administrative repository operations for dashboard user management.
    /// </summary>
    public class AdminRepo : BaseRepo
    {
        /// <summary>
        /// Allowed sort columns for querying dashboard users.
        /// </summary>
        private static readonly Dictionary<string, string> AllowedSortColumns = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "UserId", "user_id" },
            { "Email", "email" },
            { "Name", "name" },
            { "CountryCode", "country_code" },
            { "MobileNumber", "mobile_number" },
            { "CreatedBy", "created_by" },
            { "ModifiedBy", "modified_by" },
            { "CreatedOn", "created_on" },
            { "ModifiedOn", "modified_on" }
        };

        /// <summary>
        /// Allowed sort columns for querying roles.
        /// </summary>
        private static readonly Dictionary<string, string> AllowedRoleSortColumns = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Id", "id" },
            { "Name", "role_name" },
            { "Description", "description" },
            { "CreatedOn", "created_on" },
            { "ModifiedOn", "modified_on" }
        };

        /// <summary>
        /// Initializes a new instance of AdminRepo with an existing MySqlConnection.
        /// </summary>
        /// <param name="conn">Existing connection instance.</param>
        public AdminRepo(MySqlConnection conn) : base(conn) { }

        /// <summary>
        /// Initializes a new instance of AdminRepo using a connection string.
        /// </summary>
        /// <param name="connectionString">Database connection string.</param>
        public AdminRepo(string connectionString) : base(connectionString) { }


        //Seed

        /// <summary>
        /// Creates the Super Admin role and returns its auto-generated ID.
        /// Called once during admin setup.
        /// </summary>
        /// <param name="actorId">The admin performing the action.</param>
        /// <param name="now">Current UTC timestamp.</param>
        /// <returns>The newly created role ID.</returns>
        public int SeedAdminRole(int actorId, DateTime now)
        {
            // Runs on whatever state the connection is already in: unlike the async methods it
            // never calls OpenConnection, so a caller passing a closed connection relies on Dapper
            // opening it for this one call. The name 'Admin' and status 1 are fixed, and
            // LAST_INSERT_ID() is read in the same batch so it reports this insert's key.
            return _conn.ExecuteScalar<int>(@"
                INSERT INTO admin_roles
                    (role_name, description, created_by, modified_by, created_on, modified_on, status)
                VALUES
                    ('Admin', 'Super admin role with full access to all modules.',
                     @ActorId, @ActorId, @Now, @Now, 1);
                SELECT LAST_INSERT_ID();",
                new { ActorId = actorId, Now = now });
        }

        /// <summary>
        /// Inserts admin modules and returns their auto-generated IDs in the same order as input.
        /// </summary>
        /// <param name="modules">List of (ModuleName, Description) pairs to insert.</param>
        /// <param name="actorId">The admin performing the action.</param>
        /// <param name="now">Current UTC timestamp.</param>
        /// <returns>List of newly created module IDs in input order.</returns>
        public List<int> SeedAdminModules(IEnumerable<KeyValuePair<string, string>> modules, int actorId, DateTime now)
        {
            // One ID per module, added in loop order, so ids[i] belongs to the i-th pair of the
            // input; callers that zip the two sequences depend on that order being kept.
            var ids = new List<int>();

            // Each module is its own insert-and-select round trip with no transaction around them;
            // if one fails partway, the earlier rows stay and no list is returned. An empty input
            // returns an empty list with no database call.
            foreach (var module in modules)
            {
                // LAST_INSERT_ID() must run in the same batch as the INSERT, because it reports
                // only the key generated on this connection by its latest insert.
                var id = _conn.ExecuteScalar<int>(@"
                INSERT INTO admin_modules
                    (module_name, description, created_by, modified_by, created_on, modified_on, status)
                VALUES
                    (@Name, @Description, @ActorId, @ActorId, @Now, @Now, 1);
                SELECT LAST_INSERT_ID();",
                    new
                    {
                        Name = module.Key,
                        Description = module.Value,
                        ActorId = actorId,
                        Now = now
                    });

                ids.Add(id);
            }

            return ids;
        }

        /// <summary>
        /// Grants full privileges (read, create, update, delete) to the given role
        /// across an array of modules.
        /// </summary>
        /// <param name="roleId">The role ID to grant privileges to.</param>
        /// <param name="moduleIds">List of module IDs to grant access to.</param>
        /// <param name="actorId">The admin performing the action.</param>
        /// <param name="now">Current UTC timestamp.</param>
        public void SeedRolePrivileges(int roleId, IEnumerable<int> moduleIds, int actorId, DateTime now)
        {
            // Every module gets all four flags set to 1 and status 1. Nothing here skips a module
            // that already has a row for this role, so calling it twice with the same IDs inserts
            // the pair twice unless the table itself refuses it.
            foreach (var moduleId in moduleIds)
            {
                _conn.Execute(@"
                INSERT INTO admin_role_privileges
                    (role_id, module_id, can_read, can_create, can_update, can_delete,
                     created_by, modified_by, created_on, modified_on, status)
                VALUES
                    (@RoleId, @ModuleId, 1, 1, 1, 1, @ActorId, @ActorId, @Now, @Now, 1);",
                    new
                    {
                        RoleId = roleId,
                        ModuleId = moduleId,
                        ActorId = actorId,
                        Now = now
                    });
            }
        }

        /// <summary>
        /// Assigns the given role to a list of users.
        /// Must be called after the role and users both exist.
        /// </summary>
        /// <param name="userIds">Collection of user IDs to assign the role to.</param>
        /// <param name="roleId">The role ID to assign.</param>
        /// <param name="actorId">The admin performing the action.</param>
        /// <param name="now">Current UTC timestamp.</param>
        public void SeedUserRoleMappings(IEnumerable<int> userIds, int roleId, int actorId, DateTime now)
        {
            // Inserts one active mapping per user ID as given; duplicates in the input are not
            // removed, unlike InsertUserOrganisationsAsync, which applies Distinct first.
            foreach (var userId in userIds)
            {
                _conn.Execute(@"
                INSERT INTO admin_user_roles
                    (user_id, role_id, created_by, modified_by, created_on, modified_on, status)
                VALUES
                    (@UserId, @RoleId, @ActorId, @ActorId, @Now, @Now, 1);",
                    new
                    {
                        UserId = userId,
                        RoleId = roleId,
                        ActorId = actorId,
                        Now = now
                    });
            }
        }


        //Dashboard User

        /// <summary>
        /// Asynchronously determines whether an active role with the given name already exists.
        /// </summary>
        /// <param name="roleName">The role name to check.</param>
        /// <param name="excludeRoleId">A role ID to ignore in the check.</param>
        /// <returns><c>true</c> if another active role has the name; otherwise, <c>false</c>.</returns>
        public async Task<bool> RoleNameExistsAsync(string roleName, int excludeRoleId = 0)
        {
            // isOpened is true only when this call opened the connection, so the finally block
            // closes only a connection it opened and leaves a caller's open one alone. The same
            // pattern appears in every async method below.
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // excludeRoleId lets an update check a role's new name without matching the role
                // itself. The default 0 excludes nothing as long as no role has id 0. Only active
                // roles (status 1) count, so a name held by a deleted role can be reused.
                return await _conn.ExecuteScalarAsync<int>(@"
                    SELECT COUNT(*)
                    FROM   admin_roles
                    WHERE  role_name = @RoleName
                      AND  status    = 1
                      AND  id       != @ExcludeRoleId;",
                    new { RoleName = roleName, ExcludeRoleId = excludeRoleId }) > 0;
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Checks if an email is already registered as a dashboard user (with a password).
        /// </summary>
        public async Task<bool> EmailExistsAsync(string email)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // A user whose password is NULL counts as deleted (see DeleteDashboardUserAsync),
                // so that user's email is reported as free here.
                var count = await _conn.ExecuteScalarAsync<int>(@"
                    SELECT COUNT(*)
                    FROM   dashboard_users
                    WHERE  email    = @Email
                      AND  password IS NOT NULL;",
                    new { Email = email });

                return count > 0;
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Creates a new dashboard user record.
        /// </summary>
        public async Task<int> CreateDashboardUserAsync(AdminUserDbo user)
        {
            bool isOpened = false;

            // The password is hashed in place on the caller's object, so after this call
            // user.Password holds the hash, not the input. A null or whitespace password is stored
            // as given; a NULL password makes the row invisible to every other query in this
            // class.
            if (!string.IsNullOrWhiteSpace(user.Password))
            {
                user.Password = PasswordHelper.HashPassword(user.Password);
            }

            try
            {
                // created_on and modified_on both get the same UtcNow value, so a new row starts
                // with equal timestamps.
                var parameters = new
                {
                    user.Email,
                    user.Password,
                    user.Name,
                    user.CountryCode,
                    user.MobileNumber,
                    user.CreatedBy,
                    user.ModifiedBy,
                    CurrentDateTime = DateTime.UtcNow
                };

                isOpened = OpenConnection();
                // Returns LAST_INSERT_ID() from the same batch; FirstOrDefault yields 0 only if no
                // row came back.
                return (await _conn.QueryAsync<int>(@"
                    INSERT INTO dashboard_users
                        (email, password, name, country_code, mobile_number, created_by, modified_by, created_on, modified_on)
                    VALUES
                        (@Email, @Password, @Name, @CountryCode, @MobileNumber, @CreatedBy, @ModifiedBy, @CurrentDateTime, @CurrentDateTime);
                    SELECT LAST_INSERT_ID();",
                    parameters)).FirstOrDefault();
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Updates an existing dashboard user's profile fields.
        /// Does NOT update the password — use a separate change-password flow for that.
        /// Returns true if at least one row was modified.
        /// </summary>
        public async Task<bool> UpdateDashboardUserAsync(AdminUserDbo user)
        {
            bool isOpened = false;

            try
            {
                var parameters = new
                {
                    user.Email,
                    user.Name,
                    user.CountryCode,
                    user.MobileNumber,
                    user.ModifiedBy,
                    user.UserId
                };

                isOpened = OpenConnection();
                // modified_on uses the database's NOW(), not DateTime.UtcNow as the create and
                // delete methods do, so it follows the server's clock and time zone. The password
                // filter keeps deleted users from being changed; for them this returns false.
                return await _conn.ExecuteAsync(@"
                    UPDATE dashboard_users
                    SET
                        email         = @Email,
                        name          = @Name,
                        country_code  = @CountryCode,
                        mobile_number = @MobileNumber,
                        modified_by   = @ModifiedBy,
                        modified_on   = NOW()
                    WHERE user_id = @UserId
                      AND (password IS NOT NULL);",
                    parameters) > 0;
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Retrieves a single dashboard user by their ID.
        /// Returns null if the user does not exist or has no password set.
        /// </summary>
        public async Task<DashboardUserResponseDto> GetDashboardUserByIdAsync(int userId)
        {
            bool isOpened = false;

            try
            {
                var parameters = new { UserId = userId };

                isOpened = OpenConnection();
                // Rows with a NULL password are treated as deleted and never come back.
                return (await _conn.QueryAsync<DashboardUserResponseDto>(@"
                    SELECT
                        user_id       AS UserId,
                        email         AS Email,
                        name          AS Name,
                        country_code  AS CountryCode,
                        mobile_number AS MobileNumber,
                        created_by    AS CreatedBy,
                        modified_by   AS ModifiedBy,
                        created_on    AS CreatedOn,
                        modified_on   AS ModifiedOn
                    FROM dashboard_users
                    WHERE user_id = @UserId
                      AND password IS NOT NULL;",
                    parameters)).FirstOrDefault();
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Returns the organisation IDs currently linked to a user (status = Active).
        /// </summary>
        public async Task<List<int>> GetUserOrganisationIdsAsync(int userId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Only links with status Active are returned; soft-deleted links stay in the table
                // but are skipped.
                return (await _conn.QueryAsync<int>(@"
                    SELECT organisation_id
                    FROM   admin_user_organisations
                    WHERE  user_id = @UserId
                      AND  status  = @Status;",
                    new { UserId = userId, Status = RecordStatus.Active })).ToList();
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Returns the organisations for a collection of user IDs.
        /// </summary>
        public async Task<IEnumerable<UserOrganisationQueryDto>> GetOrganisationsForUsersAsync(IEnumerable<int> userIds)
        {
            bool isOpened = false;
            try
            {
                // Returns early on a null or empty list. An empty IN list is not valid SQL, so no
                // query is sent in that case.
                if (userIds == null || !userIds.Any())
                {
                    return Enumerable.Empty<UserOrganisationQueryDto>();
                }

                isOpened = OpenConnection();
                // ToList fixes the sequence once, so Dapper expands @UserIds into one parameter
                // per ID and the enumerable is not run again.
                return await _conn.QueryAsync<UserOrganisationQueryDto>(@"
                    SELECT user_id AS UserId,
                           organisation_id AS OrganisationId
                    FROM   admin_user_organisations
                    WHERE  user_id IN @UserIds
                      AND  status = 1;",
                    new { UserIds = userIds.ToList() });
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Inserts organisation links for a user, one row per distinct organisation ID.
        /// </summary>
        public async Task InsertUserOrganisationsAsync(
            int userId,
            IEnumerable<int> organisationIds,
            int currentUserId)
        {
            // Does nothing on null or empty input and does not open the connection.
            if (organisationIds == null || !organisationIds.Any()) return;

            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // Distinct stops the same organisation from being inserted twice in one call. It
                // does not check rows that already exist, so a caller should pass only IDs that
                // are not linked yet. For example, current {1,2} and wanted {2,3} means inserting
                // only {3}.
                foreach (var orgId in organisationIds.Distinct())
                {
                    await _conn.ExecuteAsync(@"
                    INSERT INTO admin_user_organisations
                        (user_id, organisation_id, created_by,
                         modified_by, created_on, modified_on, status)
                    VALUES
                        (@UserId, @OrganisationId, @CurrentUserId,
                         @CurrentUserId, NOW(), NOW(), @Status);",
                        new
                        {
                            UserId = userId,
                            OrganisationId = orgId,
                            CurrentUserId = currentUserId,
                            Status = RecordStatus.Active
                        });
                }
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Soft deletes organisation links that are no longer present.
        /// Sets status = 0 and updates modified_by/modified_on on each removed row.
        /// </summary>
        public async Task RemoveUserOrganisationsAsync(
            int userId,
            IEnumerable<int> keepOrganisationIds,
            int currentUserId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // Reads the active links first so that only links missing from keepOrganisationIds
                // are touched. This is a set difference: current {1,2,5} with keep {2} removes 1
                // and 5.
                var currentOrgIds = await _conn.QueryAsync<int>(@"
                    SELECT organisation_id
                    FROM   admin_user_organisations
                    WHERE  user_id = @UserId
                      AND  status  = 1;",
                    new { UserId = userId });

                // A null keep list removes every active link. An empty list does the same through
                // Except.
                var toRemove = keepOrganisationIds == null
                    ? currentOrgIds
                    : currentOrgIds.Except(keepOrganisationIds);

                // Nothing is written when every current link is kept.
                if (!toRemove.Any()) return;

                // Each removal is its own UPDATE, with no transaction. The status filter in the
                // WHERE clause means a link already deactivated in the meantime is not stamped
                // again.
                foreach (var orgId in toRemove)
                {
                    await _conn.ExecuteAsync(@"
                      UPDATE admin_user_organisations
                      SET    status       = 0,
                          modified_by  = @CurrentUserId,
                          modified_on  = NOW()
                      WHERE  user_id         = @UserId
                     AND  organisation_id = @OrganisationId
                     AND  status          = @Status;",
                        new
                        {
                            UserId = userId,
                            OrganisationId = orgId,
                            CurrentUserId = currentUserId,
                            Status = RecordStatus.Active
                        });
                }
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Retrieves a paginated, filtered, and sorted list of dashboard users along with the total matching record count.
        /// </summary>
        /// <param name="filter">The filter, sorting, and pagination criteria.</param>
        /// <returns>A <see cref="DashboardUsersPagedResultDto"/> containing the paginated results and total count.</returns>
        public async Task<DashboardUsersPagedResultDto> GetAllDashboardUsersAsync(GetAllDashboardUsersFilterDto filter)
        {
            bool isOpened = false;

            try
            {
                // Sorting defaults to created_on DESC. Column names cannot be bound as parameters,
                // so only values mapped through AllowedSortColumns are put into the SQL text. An
                // unknown SortBy falls back to the default instead of raising an error.
                var sortColumn = "created_on";
                if (!string.IsNullOrWhiteSpace(filter.SortBy) && AllowedSortColumns.ContainsKey(filter.SortBy))
                {
                    sortColumn = AllowedSortColumns[filter.SortBy];
                }

                // Only a case-insensitive "ASC" gives ascending order; any other value, including
                // null, gives DESC.
                var sortOrder = "DESC";
                if (!string.IsNullOrWhiteSpace(filter.SortOrder) && string.Equals(filter.SortOrder, "ASC", StringComparison.OrdinalIgnoreCase))
                {
                    sortOrder = "ASC";
                }

                var whereClause = new StringBuilder();
                // Users with a NULL password are soft-deleted and are left out of both the count
                // and the page.
                whereClause.Append(" WHERE password IS NOT NULL ");

                var parameters = new DynamicParameters();

                // Search Filtering (name, email, mobile number, dates or role name)
                if (!string.IsNullOrWhiteSpace(filter.SearchTerm))
                {
                    // The same @Search value is matched against text columns, against dates
                    // formatted as, for example, '05-Mar-2024 02:15:00 PM', and against the names
                    // of the user's active roles on active mappings. So a search like "Mar-2024"
                    // finds users created or modified in that month.
                    whereClause.Append(@"
                AND (
                    name LIKE @Search
                    OR email LIKE @Search
                    OR mobile_number LIKE @Search
                    OR date_format(created_on, '%d-%b-%Y %r') LIKE @Search
                    OR date_format(modified_on, '%d-%b-%Y %r') LIKE @Search
                    OR EXISTS (
                        SELECT 1 FROM admin_user_roles aur
                        JOIN admin_roles ar ON aur.role_id = ar.id AND ar.status = 1
                        WHERE aur.user_id = dashboard_users.user_id
                          AND aur.status = 1
                          AND ar.role_name LIKE @Search
                    )
                )");
                    // The term is trimmed and wrapped in %, so it matches anywhere in the text.
                    // Any % or _ the user types still acts as a LIKE wildcard.
                    parameters.Add("Search", $"%{filter.SearchTerm.Trim()}%");
                }

                // Date Range Filtering
                if (filter.FromDate.HasValue)
                {
                    whereClause.Append(" AND created_on >= @FromDate ");
                    // Time of day is dropped, so the range starts at midnight of FromDate.
                    parameters.Add("FromDate", filter.FromDate.Value.Date);
                }

                if (filter.ToDate.HasValue)
                {
                    // For ToDate 2024-03-05, the bound is 2024-03-05 23:59:59, so the whole day is
                    // included. A value with a fraction of a second after :59 would still fall
                    // outside.
                    whereClause.Append(" AND created_on <= @ToDate ");
                    // Adds till the end of the given day (23:59:59)
                    parameters.Add("ToDate", filter.ToDate.Value.Date.AddDays(1).AddSeconds(-1));
                }

                // Both queries use the same whereClause text and parameters, so TotalCount and the
                // page apply the same filter. Limit and Offset are added after this, and the count
                // query simply ignores them.
                var countQuery = $@"
            SELECT COUNT(*)
            FROM dashboard_users
            {whereClause};";

                // Offset is the number of rows skipped. With PageNumber 3 and PageSize 20 it is
                // 40, so rows 41 to 60 are returned. PageNumber is assumed to be at least 1; a
                // value of 0 gives a negative offset.
                var page = (filter.PageNumber - 1) * filter.PageSize;
                parameters.Add("Limit", filter.PageSize);
                parameters.Add("Offset", page);

                var dataQuery = $@"
            SELECT
                user_id       AS UserId,
                email         AS Email,
                name          AS Name,
                country_code  AS CountryCode,
                mobile_number AS MobileNumber,
                created_by    AS CreatedBy,
                modified_by   AS ModifiedBy,
                created_on    AS CreatedOn,
                modified_on   AS ModifiedOn
            FROM dashboard_users
            {whereClause}
            ORDER BY {sortColumn} {sortOrder}
            LIMIT @Limit OFFSET @Offset;";

                isOpened = OpenConnection();

                // The count and the page are read separately, with no transaction, so rows
                // inserted between the two reads can make them disagree.
                int totalCount = await _conn.ExecuteScalarAsync<int>(countQuery, parameters);

                var users = await _conn.QueryAsync<DashboardUserResponseDto>(dataQuery, parameters);

                return new DashboardUsersPagedResultDto
                {
                    Items = users,
                    TotalCount = totalCount
                };
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }


        /// <summary>
        /// Asynchronously deletes (clears the password for) a specific dashboard user.
        /// </summary>
        /// <param name="userId">The identifier of the user.</param>
        /// <param name="deletedBy">The identifier of the admin performing the deletion.</param>
        /// <returns><c>true</c> if at least one row was affected; otherwise, <c>false</c>.</returns>
        public async Task<bool> DeleteDashboardUserAsync(int userId, int deletedBy)
        {
            bool isOpened = false;

            try
            {
                var parameters = new { UserId = userId, DeletedBy = deletedBy, CurrentDateTIme = DateTime.UtcNow };

                isOpened = OpenConnection();
                // A delete is soft: it clears the password, and every other query treats a NULL
                // password as gone. The row and its role and organisation links are left in place.
                // The password filter makes a second delete return false.
                return await _conn.ExecuteAsync(@"
                    UPDATE dashboard_users
                    SET
                        password    = NULL,
                        modified_by = @DeletedBy,
                        modified_on = @CurrentDateTIme
                    WHERE user_id = @UserId
                      AND password IS NOT NULL;",
                    parameters) > 0;
            }
            finally { CloseConnection(isOpened); }
        }


        //User Role Mapping

        /// <summary>
        /// Returns the role IDs currently assigned to a user (status = 1).
        /// </summary>
        public async Task<List<int>> GetUserRoleIdsAsync(int userId)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();
                return (await _conn.QueryAsync<int>(@"
                    SELECT role_id
                    FROM   admin_user_roles
                    WHERE  user_id = @UserId
                      AND  status  = 1;",
                    new { UserId = userId })).ToList();
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Inserts user-role mapping rows for the given user.
        /// </summary>
        public async Task InsertUserRolesAsync(
            int userId,
            IEnumerable<int> roleIds,
            int currentUserId)
        {
            // Does nothing on null or empty input. Unlike the seed mapping insert, this passes no
            // status, so the row's status comes from the table default. GetUserRoleIdsAsync only
            // sees the row if that default is 1.
            if (roleIds == null || !roleIds.Any()) return;

            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                // Duplicates are not removed, and roles the user already holds are inserted again.
                // A caller should pass only new IDs.
                foreach (var roleId in roleIds)
                {
                    await _conn.ExecuteAsync(@"
                    INSERT INTO admin_user_roles
                        (user_id, role_id, created_by, modified_by, created_on, modified_on)
                    VALUES
                        (@UserId, @RoleId, @CurrentUserId, @CurrentUserId, NOW(), NOW());",
                        new { UserId = userId, RoleId = roleId, CurrentUserId = currentUserId });
                }
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Soft deletes user-role mapping rows that are no longer present.
        /// Sets status = 0 and updates modified_by/modified_on.
        /// </summary>
        public async Task RemoveUserRolesAsync(
            int userId,
            IEnumerable<int> keepRoleIds,
            int currentUserId)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                // The same set difference as for organisations: the active role IDs minus
                // keepRoleIds. A null keep list removes every role.
                var currentRoleIds = await _conn.QueryAsync<int>(@"
                    SELECT role_id FROM admin_user_roles
                    WHERE  user_id = @UserId AND status = 1;",
                    new { UserId = userId });

                var toRemove = keepRoleIds == null
                    ? currentRoleIds
                    : currentRoleIds.Except(keepRoleIds);

                if (!toRemove.Any()) return;

                foreach (var roleId in toRemove)
                {
                    await _conn.ExecuteAsync(@"
                    UPDATE admin_user_roles
                    SET    status      = 0,
                           modified_by = @CurrentUserId,
                           modified_on = NOW()
                    WHERE  user_id  = @UserId
                      AND  role_id  = @RoleId
                      AND  status   = 1;",
                        new { UserId = userId, RoleId = roleId, CurrentUserId = currentUserId });
                }
            }
            finally { CloseConnection(isOpened); }
        }


        //Roles and Privilages

        /// <summary>
        /// Creates a new role record in the admin_roles table.
        /// Returns the auto-generated ID of the newly created role.
        /// </summary>
        public async Task<int> CreateRoleAsync(AdminRoleDbo role)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();
                // The role object is passed straight through, so Dapper binds its RoleName,
                // Description, CreatedBy, ModifiedBy, CreatedOn and ModifiedOn properties by name.
                // status is left to the table default, while RoleNameExistsAsync and the lists
                // only count status 1.
                return (await _conn.QueryAsync<int>(@"
                    INSERT INTO admin_roles
                        (role_name, description, created_by, modified_by, created_on, modified_on)
                    VALUES
                        (@RoleName, @Description, @CreatedBy, @ModifiedBy, @CreatedOn, @ModifiedOn);
                    SELECT LAST_INSERT_ID();",
                    role)).FirstOrDefault();
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Inserts privileges for a given role.
        /// Executes the parameterized insert once for each privilege item.
        /// </summary>
        public async Task InsertRolePrivilegesAsync(IEnumerable<AdminRolePrivilegeDbo> privileges)
        {
            // Does nothing on null or empty input.
            if (privileges == null || !privileges.Any()) return;

            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // Passing a sequence makes Dapper run the insert once per item, binding each
                // item's properties by name. It does this without a transaction, so a failure
                // partway leaves the earlier rows in place.
                await _conn.ExecuteAsync(@"
                    INSERT INTO admin_role_privileges
                        (role_id, module_id, can_read, can_create, can_update, can_delete,
                         created_by, modified_by, created_on, modified_on)
                    VALUES
                        (@RoleId, @ModuleId, @CanRead, @CanCreate, @CanUpdate, @CanDelete,
                         @CreatedBy, @ModifiedBy, @CreatedOn, @ModifiedOn);",
                    privileges);
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Updates the name and description of an existing role.
        /// Returns true if the row was found and updated.
        /// </summary>
        public async Task<bool> UpdateRoleAsync(AdminRoleDbo role)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                // Only active roles can be renamed; a deleted role returns false. Checking that
                // the name is unique is left to RoleNameExistsAsync, which the caller runs
                // beforehand.
                var affected = await _conn.ExecuteAsync(@"
                    UPDATE admin_roles
                    SET
                        role_name   = @RoleName,
                        description = @Description,
                        modified_by = @ModifiedBy,
                        modified_on = @ModifiedOn
                    WHERE id     = @Id
                      AND status = 1;",
                    role);

                return affected > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Replaces all privileges for a given role.
        /// Soft-deletes every existing privilege row for the role first,
        /// then inserts the new set.
        /// </summary>
        public async Task ReplaceRolePrivilegesAsync(
            int roleId,
            IEnumerable<AdminRolePrivilegeDbo> privileges, int currentUserId)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                // The deactivate must come before the insert. Otherwise the new rows would match
                // role_id and status 1 and be deactivated as well. The two steps are not one
                // transaction, so a failed insert leaves the role with no active privileges.
                await _conn.ExecuteAsync(@"
                    UPDATE admin_role_privileges
                    SET    status      = 0,
                           modified_by = @CurrentUserId,
                           modified_on = @ModifiedOn
                    WHERE  role_id = @RoleId
                      AND  status  = 1;",
                    new { RoleId = roleId, CurrentUserId = currentUserId, ModifiedOn = DateTime.UtcNow });

                // A null or empty list leaves the role with no active privileges at all. That is
                // how all access is cleared.
                if (privileges != null && privileges.Any())
                {
                    await _conn.ExecuteAsync(@"
                    INSERT INTO admin_role_privileges
                        (role_id, module_id, can_read, can_create, can_update, can_delete,
                         created_by, modified_by, created_on, modified_on)
                    VALUES
                        (@RoleId, @ModuleId, @CanRead, @CanCreate, @CanUpdate, @CanDelete,
                         @CreatedBy, @ModifiedBy, @CreatedOn, @ModifiedOn);",
                        privileges);
                }
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Retrieves a single role with its privileges by role ID.
        /// Returns null if the role does not exist or is inactive.
        /// </summary>
        public async Task<RoleResponseDto> GetRoleByIdAsync(int roleId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // The role row is read first, and the privilege query runs only if it exists. An
                // inactive or missing role returns null without a second query.
                var roleRows = await _conn.QueryAsync<RoleResponseDto>(@"
                    SELECT
                        id          AS Id,
                        role_name   AS Name,
                        description AS Description,
                        created_on  AS CreatedOn
                    FROM admin_roles
                    WHERE id = @RoleId AND status = 1;",
                    new { RoleId = roleId });

                var role = roleRows.FirstOrDefault();
                if (role == null) return null;

                // Privileges whose module is inactive are dropped by the join, so the list can be
                // shorter than what was last saved.
                var privileges = await _conn.QueryAsync<RolePrivilegeResponseDto>(@"
                    SELECT
                        arp.id         AS Id,
                        arp.module_id  AS ModuleId,
                        arp.can_read   AS CanRead,
                        arp.can_create AS CanCreate,
                        arp.can_update AS CanUpdate,
                        arp.can_delete AS CanDelete,
                        am.module_name AS ModuleName
                    FROM admin_role_privileges AS arp
                    JOIN admin_modules AS am
                        ON arp.module_id = am.id AND am.status = 1
                    WHERE arp.role_id = @RoleId AND arp.status = 1;",
                    new { RoleId = roleId });

                role.Privileges = privileges.ToList();
                return role;
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Retrieves a paginated, searched, and sorted list of roles.
        /// </summary>
        public async Task<RolesPagedResultDto> GetAllRolesAsync(GetAllRolesFilterDto filter)
        {
            bool isOpened = false;
            try
            {
                // Resolve sort column from the whitelist to prevent SQL injection.
                var sortColumn = "created_on";
                // Resolved through the whitelist because ORDER BY is built into the SQL text, not
                // bound. An unknown key falls back to created_on.
                if (!string.IsNullOrWhiteSpace(filter.SortBy) && AllowedRoleSortColumns.ContainsKey(filter.SortBy))
                {
                    sortColumn = AllowedRoleSortColumns[filter.SortBy];
                }

                // Resolve and normalise the sort order.
                var sortOrder = string.Equals(filter.SortOrder, "ASC", StringComparison.OrdinalIgnoreCase) ? "ASC" : "DESC";

                var whereClause = new StringBuilder(" WHERE status = 1 ");
                var parms = new DynamicParameters();

                if (!string.IsNullOrWhiteSpace(filter.SearchTerm))
                {
                    // Only active roles are searched. The created_on date is matched in the same
                    // text form as the user search, for example '05-Mar-2024 02:15:00 PM'.
                    whereClause.Append(" AND (role_name LIKE @Search OR description LIKE @Search OR date_format(created_on, '%d-%b-%Y %r') LIKE @Search) ");
                    parms.Add("Search", $"%{filter.SearchTerm.Trim()}%");
                }

                var countQuery = $"SELECT COUNT(*) FROM admin_roles {whereClause};";
                // Offset = (PageNumber - 1) * PageSize. For example, page 2 of 10 skips 10 rows.
                var offset = (filter.PageNumber - 1) * filter.PageSize;
                parms.Add("Limit", filter.PageSize);
                parms.Add("Offset", offset);

                var dataSql = $@"
                    SELECT
                        id          AS Id,
                        role_name   AS Name,
                        description AS Description,
                        created_on  AS CreatedOn
                    FROM admin_roles
                    {whereClause}
                    ORDER BY {sortColumn} {sortOrder}
                    LIMIT @Limit OFFSET @Offset;";

                isOpened = OpenConnection();
                int total = await _conn.ExecuteScalarAsync<int>(countQuery, parms);
                IEnumerable<RoleListItemDto> items = await _conn.QueryAsync<RoleListItemDto>(dataSql, parms);

                return new RolesPagedResultDto { Items = items, TotalCount = total };
            }
            finally { CloseConnection(isOpened); }
        }


        /// <summary>
        /// Marks a role as deleted by setting its status to 0.
        /// </summary>
        /// <param name="roleId">Id of the role to be deleted</param>
        /// <param name="deletedBy">The ID of the admin performing the deletion.</param>
        /// <returns>True if the deletion was successful (>0), otherwise false).</returns>
        public async Task<bool> DeleteRoleAsync(int roleId, int deletedBy)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();
                // A soft delete that sets status to 0. The role's privilege rows and its user
                // mappings are not changed here. GetRolesForUsersAsync, GetActiveRoleIdsByUserAsync
                // and the role-name search hide the role through the ar.status join.
                var affected = await _conn.ExecuteAsync(@"
                    UPDATE admin_roles
                    SET    status      = 0,
                           modified_by = @DeletedBy,
                           modified_on = NOW()
                    WHERE  id     = @RoleId
                      AND  status = 1;",
                    new { RoleId = roleId, DeletedBy = deletedBy });

                return affected > 0;
            }
            finally { CloseConnection(isOpened); }
        }


        //Access controls

        /// <summary>
        /// Returns the module ID for the given module name, or 0 if not found.
        /// Used by role/user access checks to resolve the module
        /// identifier from a well-known string name.
        /// </summary>
        public async Task<int> GetModuleIdByNameAsync(string moduleName)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                // When no row matches, FirstOrDefault on an int sequence gives 0. Callers use 0 as
                // "no such module", which holds as long as no module has id 0.
                var result = await _conn.QueryAsync<int>(@"
                    SELECT id FROM admin_modules
                    WHERE  module_name = @ModuleName AND status = 1
                    LIMIT 1;",
                    new { ModuleName = moduleName });

                return result.FirstOrDefault();
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Returns all active role IDs attached to a user.
        /// Used before the privilege check to resolve what roles a user has.
        /// </summary>
        public async Task<List<int>> GetActiveRoleIdsByUserAsync(int userId)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                // Both the mapping's status and the role's are checked here, so a role
                // soft-deleted through DeleteRoleAsync is not returned. Its privileges stay
                // active unless they were replaced.
                return (await _conn.QueryAsync<int>(@"
                    SELECT aur.role_id FROM admin_user_roles aur
                    JOIN   admin_roles ar
                           ON aur.role_id = ar.id AND ar.status = 1
                    WHERE  aur.user_id = @UserId AND aur.status = 1;",
                    new { UserId = userId })).ToList();
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Checks whether any of the given role IDs carry each
        /// required privilege flag on the given module.
        /// </summary>
        public async Task<bool> HasPrivilegeAsync(
            int moduleId,
            List<int> roleIds,
            bool requireRead,
            bool requireCreate,
            bool requireUpdate,
            bool requireDelete = false)
        {
            // No roles means no access. This also avoids sending an empty IN list.
            if (roleIds == null || roleIds.Count == 0) return false;

            bool isOpened = false;

            try
            {
                // Build the privilege flag conditions dynamically.
                var conditions = new StringBuilder(@"
                    WHERE  module_id = @ModuleId
                      AND  status    = 1
                      AND  role_id   IN @RoleIds");

                // The flags combine with AND within one row. A single role has to hold every
                // required flag on the module, so read from one role and update from another does
                // not count. With all four false, any active privilege row for the module is
                // enough.
                if (requireRead) conditions.Append(" AND can_read   = 1");
                if (requireCreate) conditions.Append(" AND can_create = 1");
                if (requireUpdate) conditions.Append(" AND can_update = 1");
                if (requireDelete) conditions.Append(" AND can_delete = 1");

                // COUNT(*) always returns exactly one row, so LIMIT 1 does not cut the count
                // short. Any match gives a count of 1 or more.
                var query = $"SELECT COUNT(*) FROM admin_role_privileges {conditions} LIMIT 1;";

                isOpened = OpenConnection();
                var count = await _conn.ExecuteScalarAsync<int>(query,
                    new { ModuleId = moduleId, RoleIds = roleIds });

                return count > 0;
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Asynchronously retrieves all available modules.
        /// </summary>
        /// <returns>A collection of <see cref="AdminModuleResponseDto"/> objects.</returns>
        public async Task<IEnumerable<AdminModuleResponseDto>> GetAllModulesAsync()
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();
                return await _conn.QueryAsync<AdminModuleResponseDto>(@"
                    SELECT
                        id          AS Id,
                        module_name AS ModuleName,
                        description AS Description
                    FROM admin_modules
                    WHERE status = 1
                    ORDER BY module_name ASC;",
                    null);
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Asynchronously retrieves all available roles.
        /// </summary>
        /// <returns>A collection of <see cref="RoleSummaryDto"/> objects.</returns>
        public async Task<IEnumerable<RoleSummaryDto>> GetAllRoleDropDownAsync()
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();
                return await _conn.QueryAsync<RoleSummaryDto>(@"
                    SELECT
                        id          AS Id,
                        role_name   AS Name,
                        description AS Description
                    FROM admin_roles
                    WHERE status = 1
                    ORDER BY role_name ASC;",
                    null);
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Returns the roles for a collection of user IDs.
        /// </summary>
        public async Task<IEnumerable<UserRoleQueryDto>> GetRolesForUsersAsync(
            IEnumerable<int> userIds)
        {
            // Returns an empty list on null or empty input, so no empty IN list is sent.
            if (userIds == null || !userIds.Any())
                return new List<UserRoleQueryDto>();

            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();
                // Roles that are soft-deleted, or mappings that are inactive, are left out. A user
                // may appear once per active role, or not at all.
                return await _conn.QueryAsync<UserRoleQueryDto>(@"
                    SELECT
                        aur.user_id  AS UserId,
                        ar.id        AS RoleId,
                        ar.role_name AS RoleName
                    FROM  admin_user_roles aur
                    JOIN  admin_roles ar
                          ON aur.role_id = ar.id AND ar.status = 1
                    WHERE aur.user_id IN @UserIds
                      AND aur.status  = 1;",
                    new { UserIds = userIds });
            }
            finally { CloseConnection(isOpened); }
        }


    }
}

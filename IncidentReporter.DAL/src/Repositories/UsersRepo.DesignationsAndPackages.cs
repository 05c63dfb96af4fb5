/*
 * Per-user data access for the partial UsersRepo, run through Dapper over the MySQL connection in
 * _conn. It covers module-type mappings, invoice, package and feature lookups, designation
 * records, and user lookups by id, email, mobile number or site role. The methods that change
 * module-type mappings take the caller's MySqlTransaction and never call OpenConnection, so the
 * caller must supply an open connection and own the commit. The other synchronous methods and the
 * two site-role lookups call OpenConnection inside try and hand its result to CloseConnection in
 * finally. List parameters go through Dapper's "IN @list" expansion, so an empty list matches no
 * rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Dapper;
using IncidentReporter.DAL.Models;
using Newtonsoft.Json;
using MySql.Data.MySqlClient;

namespace IncidentReporter.DAL.Repositories {

    public sealed partial class UsersRepo : BaseRepo {
        #region User Roles - Module Type Mappings

        public async Task<int> DeactivateModuleTypesAsync(
         int orgId,
         int userId,
         int mimetoRoleId,
         List<ModuleTypePair> modulePairs,
         MySqlTransaction transaction)
        {
            // Returning before any SQL is built keeps "AND (" from being closed with nothing
            // inside it, which would be invalid SQL; null and empty both give 0.
            if (modulePairs == null || modulePairs.Count == 0)
                return 0;

            // Build dynamic WHERE with OR conditions
            var sb = new StringBuilder(@"
            UPDATE user_module_type_mapping
            SET status = @Inactive,
                is_active = @Inactive,
                modified_on = UTC_TIMESTAMP()
            WHERE organisation_id = @OrgId
              AND user_id = @UserId
              AND mimeto_role_id = @MimetoRoleId
              AND (
        ");

            var dynamicParameters = new DynamicParameters();
            dynamicParameters.Add("@OrgId", orgId);
            dynamicParameters.Add("@UserId", userId);
            dynamicParameters.Add("@MimetoRoleId", mimetoRoleId);
            dynamicParameters.Add("@Inactive", 0);

            // The loop index in each parameter name keeps every pair's values apart, so pair i
            // binds only to @ModuleId{i} and @ModuleTypeId{i}.
            for (int i = 0; i < modulePairs.Count; i++)
            {
                // The first pair gets no separator, so the group never starts with a stray OR.
                sb.Append(i == 0 ? string.Empty : " OR ");
                sb.Append($"(module_id = @ModuleId{i} AND module_type_id = @ModuleTypeId{i})");

                dynamicParameters.Add($"@ModuleId{i}", modulePairs[i].ModuleId);
                dynamicParameters.Add($"@ModuleTypeId{i}", modulePairs[i].ModuleTypeId);
            }

            // Closes the parenthesis left open at the end of the base statement, so the role
            // filter applies to the whole OR group.
            sb.Append(");");

            // The transaction is passed by name so the update joins the caller's unit of work; the
            // count is the number of rows MySQL reports as affected.
            return await _conn.ExecuteAsync(sb.ToString(), dynamicParameters, transaction: transaction).ConfigureAwait(false);
        }

        /// <summary>
        /// Same statement shape as DeactivateModuleTypesAsync, but status and is_active are set to
        /// 1. It only revives rows that already exist, so pairs with no row are not added and do
        /// not count toward the result.
        /// </summary>
        public async Task<int> ReactivateModuleTypesAsync(
            int orgId,
            int userId,
            int mimetoRoleId,
            List<ModuleTypePair> modulePairs,
            MySqlTransaction transaction)
        {
            // Without this guard, the empty "AND ( )" group would produce invalid SQL.
            if (modulePairs == null || modulePairs.Count == 0)
                return 0;

            // Build dynamic WHERE with OR conditions
            var sb = new StringBuilder(@"
                UPDATE user_module_type_mapping
                SET status = @Active,
                    is_active = @Active,
                    modified_on = UTC_TIMESTAMP()
                WHERE organisation_id = @OrgId
                  AND user_id = @UserId
                  AND mimeto_role_id = @MimetoRoleId
                  AND (
            ");

            var dynamicParameters = new DynamicParameters();
            dynamicParameters.Add("@OrgId", orgId);
            dynamicParameters.Add("@UserId", userId);
            dynamicParameters.Add("@MimetoRoleId", mimetoRoleId);
            dynamicParameters.Add("@Active", 1);

            for (int i = 0; i < modulePairs.Count; i++)
            {
                sb.Append(i == 0 ? string.Empty : " OR ");
                sb.Append($"(module_id = @ModuleId{i} AND module_type_id = @ModuleTypeId{i})");

                dynamicParameters.Add($"@ModuleId{i}", modulePairs[i].ModuleId);
                dynamicParameters.Add($"@ModuleTypeId{i}", modulePairs[i].ModuleTypeId);
            }

            sb.Append(");");

            return await _conn.ExecuteAsync(sb.ToString(), dynamicParameters, transaction: transaction).ConfigureAwait(false);
        }


        /// <summary>
        /// Returns every mapping row for the user and role, inactive ones included, with no status
        /// filter. A caller can compare these rows against the wanted pairs and split them into
        /// pairs to insert and pairs to reactivate. It passes no transaction and does not call
        /// OpenConnection.
        /// </summary>
        public async Task<List<UserModuleMappingFlat>> GetUserModuleMappingsFullAsync(int orgId, int userId, int mimetoRoleId)
        {
            // Include status so caller can decide to add or reactivate.
            const string sql = @"
                SELECT
                    module_id      AS ModuleId,
                    module_type_id AS ModuleTypeId,
                    status          AS Status
                FROM user_module_type_mapping
                WHERE organisation_id = @OrgId
                  AND user_id = @UserId
                  AND mimeto_role_id = @MimetoRoleId;
            ";

            var result = await _conn.QueryAsync<UserModuleMappingFlat>(
                sql,
                new
                {
                    OrgId = orgId,
                    UserId = userId,
                    MimetoRoleId = mimetoRoleId
                }).ConfigureAwait(false);

            return result.ToList();
        }

        /// <summary>
        /// Unlike the pair-based methods, this has no mimeto_role_id filter. It deactivates every
        /// module type of the module for this user across all roles in the organisation.
        /// </summary>
        public async Task<int> DeactivateAllModuleTypesForModuleAsync(int orgId, int userId, int moduleId, MySqlTransaction transaction)
        {
            const string sql = @"
                UPDATE user_module_type_mapping
                SET status = @Inactive,
                    is_active = @Inactive,
                    modified_on = UTC_TIMESTAMP()
                WHERE organisation_id = @OrgId
                  AND user_id = @UserId
                  AND module_id = @ModuleId;
            ";

            // The third positional argument of ExecuteAsync is the transaction, so this update
            // joins the caller's transaction.
            return await _conn.ExecuteAsync(sql, new
            {
                OrgId = orgId,
                UserId = userId,
                ModuleId = moduleId,
                Inactive = 0
            }, transaction).ConfigureAwait(false);
        }
        /// <summary>
        /// Maps user id to display_name for the given ids that belong to active users. Ids that are
        /// missing or inactive are left out of the dictionary. A null or empty list gives an empty
        /// dictionary without touching the connection.
        /// </summary>
        public Dictionary<int, string> GetUserNamesByUserIds(List<int> userIds)
        {
            bool isOpened = false;
            try
            {
                // The check runs inside try before OpenConnection, so finally receives isOpened =
                // false.
                if (userIds == null || userIds.Count == 0)
                {
                    return new Dictionary<int, string>();
                }

                var param = new
                {
                    UserIds = userIds,
                    Status = (int)RecordStatus.Active
                };

                isOpened = OpenConnection();

                // Rows whose id is 0 or less are dropped before the dictionary is built.
                return _conn.Query<UserNameMapping>(@"SELECT 
	                    id AS UserId,
                        display_name AS UserName
                    FROM users
                    WHERE id IN @UserIds
	                    AND status = @Status;", param)
                    .ToList()
                    .Where(x => x.UserId > 0)
                    .ToDictionary(x => x.UserId, x => x.UserName);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        #endregion
        #region Invoice & Package & Feature
        /// <summary>
        /// For each organisation it returns the invoice or invoices whose end_date equals that
        /// organisation's latest end_date, found by joining the invoices to a grouped MAX(end_date)
        /// subquery. If two invoices share the latest end_date, both are returned. Organisations
        /// with no invoices produce no rows.
        /// </summary>
        public List<InvoicesDBO> GetLatestInvoices(List<int> orgIds)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                return _conn.Query<InvoicesDBO>(@"
            SELECT i.organisation_id AS OrganisationId,
                   i.id AS Id,
                   i.package_id AS PackageId,
                   i.start_date AS StartDate,
                   i.end_date AS EndDate
            FROM invoices i
            INNER JOIN (
                SELECT organisation_id, MAX(end_date) AS MaxEndDate
                FROM invoices
                WHERE organisation_id IN @orgIds
                GROUP BY organisation_id
            ) x ON x.organisation_id = i.organisation_id
               AND x.MaxEndDate = i.end_date;",
                new { orgIds }).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns one row per matching package id. Ids with no package are left out, and the
        /// result is in no set order.
        /// </summary>
        public List<PackagesDBO> GetPackagesByIds(List<int> packageIds)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                var packages = _conn.Query<PackagesDBO>(@"
            SELECT p.id AS Id,
                   p.name AS PackageName,
                   p.price_per_month_usd AS PricePerMonthUSD,
                   p.price_per_month_inr AS PricePerMonthINR
            FROM packages p
            WHERE p.id IN @packageIds", new { packageIds }).ToList();

                return packages;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns one row per package and feature link, so a feature in two requested packages
        /// appears twice, once with each PackageId. Rows are ordered by the feature's sorting_order
        /// across all packages, not grouped by package.
        /// </summary>
        public List<FeaturesDBO> GetPackageFeaturesByPackageIds(List<int> packageIds)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                return _conn.Query<FeaturesDBO>(@"
            SELECT f.id AS Id,
                   f.feature_name AS FeatureName,
                   pf.package_id AS PackageId,
                   pf.feature_threshold AS FeatureThreshold,
                   pf.enabled AS Enabled
            FROM features f
            JOIN package_features pf ON pf.feature_id = f.id
            WHERE pf.package_id IN @packageIds
            ORDER BY f.sorting_order", new { packageIds }).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }


        /// <summary>
        /// For each organisation it returns the largest package_id among invoices whose end_date is
        /// on or after today. Today is DateTime.UtcNow.Date, which is midnight UTC. For example, an
        /// organisation with a current invoice for package 2 and another for package 4 yields 4,
        /// while invoices that have already ended are ignored. Organisations with no current
        /// invoice produce no row.
        /// </summary>
        public List<HighestPackageDbo> GetHighestPackageIds(List<int> orgIds)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return _conn.Query<HighestPackageDbo>(@"SELECT organisation_id AS OrgId,
                                MAX(package_id) AS PackageId
                         FROM invoices
                         WHERE organisation_id IN @orgIds
                           AND @today <= end_date
                         GROUP BY organisation_id",
                            new { orgIds, today = DateTime.UtcNow.Date }).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        #endregion

        #region Designation Methods

        /// <summary>
        /// Returns only the organisation's active designations, sorted by name ascending. The
        /// RecordStatus enum is sent as its underlying integer value.
        /// </summary>
        public List<DesignationResponse> GetAllDesignations(int orgId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var param = new
                {
                    OrgId = orgId,
                    ActiveStatus = RecordStatus.Active
                };

                return _conn.Query<DesignationResponse>(@"SELECT 
                id AS Id,
                name AS Name,
                description AS Description,
                organisation_id AS OrganisationId,
                created_on AS CreatedOn,
                modified_on AS ModifiedOn,
                created_by AS CreatedBy,
                modified_by AS ModifiedBy,
                status AS Status
            FROM organisation_designations
            WHERE organisation_id = @OrgId
              AND status = @ActiveStatus
            ORDER BY name ASC", param).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns null when the id does not exist, belongs to another organisation, or is not
        /// active.
        /// </summary>
        public DesignationResponse GetDesignationById(int orgId, int designationId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var param = new
                {
                    OrgId = orgId,
                    DesignationId = designationId,
                    ActiveStatus = RecordStatus.Active
                };

                return _conn.Query<DesignationResponse>(@"SELECT 
                id AS Id,
                name AS Name,
                description AS Description,
                organisation_id AS OrganisationId,
                created_on AS CreatedOn,
                modified_on AS ModifiedOn,
                created_by AS CreatedBy,
                modified_by AS ModifiedBy,
                status AS Status
            FROM organisation_designations
            WHERE id = @DesignationId
              AND organisation_id = @OrgId
              AND status = @ActiveStatus", param).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Counts active designations in the organisation that have exactly this name. When
        /// excludeId is set, that row is left out of the count, so a designation being renamed does
        /// not clash with itself. Inactive designations never block a name.
        /// </summary>
        public bool CheckDesignationNameExists(int orgId, string name, int? excludeId = null)
        {
            bool isOpened = false;
            try
            {
                string query = @"SELECT COUNT(1)
            FROM organisation_designations
            WHERE organisation_id = @OrgId
              AND name = @Name
              AND status = @ActiveStatus";

                // The exclusion clause is appended only when excludeId has a value. ExcludeId is
                // still passed as a parameter when the clause is absent.
                if (excludeId.HasValue)
                {
                    query += " AND id != @ExcludeId";
                }

                var param = new
                {
                    OrgId = orgId,
                    Name = name,
                    ExcludeId = excludeId,
                    ActiveStatus = RecordStatus.Active
                };

                isOpened = OpenConnection();
                return _conn.Query<int>(query, param).FirstOrDefault() > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Inserts an active designation and returns its new id. The INSERT and SELECT
        /// LAST_INSERT_ID() run as one command on the same connection, so the id returned is the
        /// one just generated. created_on and modified_on get the same UTC time, and modified_by is
        /// not set.
        /// </summary>
        public int CreateDesignation(int orgId, DesignationRequest request, int userId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var param = new
                {
                    Name = request.Name,
                    Description = request.Description,
                    OrgId = orgId,
                    CurrentDateTime = DateTime.UtcNow,
                    UserId = userId,
                    ActiveStatus = RecordStatus.Active
                };

                return _conn.Query<int>(@"INSERT INTO organisation_designations
            (name, description, organisation_id,
             created_on, modified_on, created_by, status)
            VALUES
            (@Name, @Description, @OrgId,
             @CurrentDateTime, @CurrentDateTime, @UserId, @ActiveStatus);
            SELECT LAST_INSERT_ID();", param).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Updates name, description and the modified audit fields, and returns the number of
        /// affected rows. The result is 0 when the id does not belong to the organisation. There is
        /// no status filter, so an inactive designation is updated too.
        /// </summary>
        public int UpdateDesignation(int orgId, int designationId, DesignationRequest request, int userId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var param = new
                {
                    Name = request.Name,
                    Description = request.Description,
                    DesignationId = designationId,
                    OrgId = orgId,
                    CurrentDateTime = DateTime.UtcNow,
                    UserId = userId
                };

                return _conn.Execute(@"UPDATE organisation_designations
            SET name = @Name,
                description = @Description,
                modified_on = @CurrentDateTime,
                modified_by = @UserId
            WHERE id = @DesignationId
              AND organisation_id = @OrgId", param);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Soft delete: status is set to inactive and the row is kept, so GetAllDesignations,
        /// GetDesignationById and the name check stop seeing it. modified_on and modified_by are
        /// not changed. The return value is the affected row count.
        /// </summary>
        public int DeleteDesignation(int orgId, int designationId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var param = new
                {
                    DesignationId = designationId,
                    OrgId = orgId,
                    InactiveStatus = RecordStatus.Inactive
                };

                return _conn.Execute(@"UPDATE organisation_designations
            SET status = @InactiveStatus
            WHERE id = @DesignationId
              AND organisation_id = @OrgId", param);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// True when at least one active user has this designation_id. There is no organisation
        /// filter, and inactive users do not count.
        /// </summary>
        public bool IsDesignationInUse(int designationId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var param = new
                {
                    DesignationId = designationId,
                    ActiveStatus = RecordStatus.Active
                };

                return _conn.Query<int>(@"SELECT COUNT(1)
            FROM users
            WHERE designation_id = @DesignationId
              AND status = @ActiveStatus", param).FirstOrDefault() > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the lowest id among users that meet all of these conditions: assigned to the
        /// site, the site is in the organisation and active, the user is active, the user has an
        /// active membership in the organisation, and the user holds one of the roles in the site's
        /// organisation. For example, if users 12 and 9 both qualify, the result is 9. The result
        /// is null when roleIds is null or empty or no user qualifies.
        /// </summary>
        public async Task<int?> GetFirstUserIdByRolesInSiteAsync(int orgId, int siteId, List<int> roleIds)
        {
            bool isOpened = false;
            try
            {
                if (roleIds == null || roleIds.Count == 0)
                    return null;

                var param = new
                {
                    OrgId = orgId,
                    SiteId = siteId,
                    RoleIds = roleIds,
                    Status = (int)RecordStatus.Active
                };

                isOpened = OpenConnection();

                // Single query: filter by org + site + active + role, pick first user.
                const string sql = @"
                    SELECT DISTINCT
                        u.id
                    FROM incident_locations AS il
                    INNER JOIN incident_sites AS isite 
                    ON isite.incident_location_id = il.id
                    INNER JOIN users AS u ON u.id = isite.user_id
                    JOIN user_organisation AS uo ON 
                        uo.user_id = u.id AND 
                        uo.organisation_id = @OrgId
                    INNER JOIN user_mimeto_role AS uar ON uar.user_id = u.id 
                    AND uar.org_id = il.organisation_id
                    WHERE il.organisation_id = @OrgId
                      AND il.id = @SiteId
                      AND uar.mimeto_role_id IN @RoleIds
                      AND u.status = @Status
                      AND il.status = @Status
                      AND il.is_active = @Status
                      AND uo.status = @Status
                      AND uo.is_active = @Status
                    ORDER BY u.id ASC
                    LIMIT 1;";

                // Reading the column as int? lets QueryFirstOrDefaultAsync return null when there
                // is no row, rather than 0.
                return await _conn.QueryFirstOrDefaultAsync<int?>(sql, param).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns id, display name and email for the given ids that belong to active users. An
        /// empty list yields no rows, because Dapper expands it to a condition that matches
        /// nothing.
        /// </summary>
        public List<UserDBO> GetUserEmailsByIds(List<int> userIds)
        {
            bool isOpened = false;
            try
            {
                var sql = @"
                    SELECT
                        u.id AS Id,
                        u.display_name AS DisplayName,
                        u.email AS Email
                    FROM users u
                    WHERE u.id IN @UserIds
                      AND u.status = @Status";

                var param = new { UserIds = userIds, Status = (int)RecordStatus.Active };
                isOpened = OpenConnection();
                return _conn.Query<UserDBO>(sql, param).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Looks up a login row by exact email and returns it, or null when the email is blank or
        /// no row matches. LIMIT 1 has no ORDER BY, so if several rows share the email, which one
        /// comes back is not fixed.
        /// </summary>
        public UserLoginDBO GetUserLoginByEmail(string email)
        {
            bool isOpened = false;
            try
            {
                if (string.IsNullOrWhiteSpace(email))
                {
                    return null;
                }

                var param = new { Email = email };
                isOpened = OpenConnection();

                const string sql = @"
                SELECT 
                    u.id AS Id,
                    u.user_id AS UserId,
                    u.email AS Email,
                    u.password AS Password,
                    u.user_uid AS UserUid,
                    u.app_password AS AppPassword
                FROM user_logins AS u
                WHERE u.email = @Email
                LIMIT 1;";

                return _conn.QueryFirstOrDefault<UserLoginDBO>(sql, param);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Finds the organisation's active users whose email, user_uid or display_name matches any
        /// token without regard to case, or whose mobile number matches a token's digits. The user
        /// must have an active user_organisation row. For example, the token " (12) 345-678 " is
        /// compared as "(12) 345-678" against the text columns and as "12345678" against the
        /// stripped mobile column.
        /// </summary>
        public List<UserDBO> GetActiveUsersByEmailOrUid(int orgId, List<string> tokens)
        {
            bool isOpened = false;
            try
            {
                if (tokens == null || tokens.Count == 0)
                {
                    return new List<UserDBO>();
                }

                // Text tokens are trimmed, lowercased and de-duplicated, and the SQL applies LOWER
                // to the columns, so matching ignores case on both sides.
                var normalizedTokens = tokens
                    .Where(t => !string.IsNullOrWhiteSpace(t))
                    .Select(t => t.Trim().ToLowerInvariant())
                    .Distinct()
                    .ToList();

                // Mobile tokens keep only digits. A token such as "abc" has none, so it becomes
                // blank and is dropped, while it still takes part in the text match.
                var normalizedMobileTokens = tokens
                    .Where(t => !string.IsNullOrWhiteSpace(t))
                    .Select(NormalizeMobileNumber)
                    .Where(t => !string.IsNullOrWhiteSpace(t))
                    .Distinct()
                    .ToList();

                // This list is empty only when every token is blank, and then the mobile list is
                // empty too, so no query is run.
                if (!normalizedTokens.Any())
                {
                    return new List<UserDBO>();
                }

                // The mobile clause is added only when there is at least one digit token. The
                // stored number has spaces, hyphens, parentheses and plus signs removed, so it can
                // be compared with the digit-only tokens.
                var mobileCondition = normalizedMobileTokens.Any()
                    ? "OR REPLACE(REPLACE(REPLACE(REPLACE(REPLACE(u.mobile_number, ' ', ''), '-', ''), '(', ''), ')', ''), '+', '') IN @MobileTokens"
                    : string.Empty;

                var sql = @"
                    SELECT
                        u.id AS Id,
                        u.display_name AS DisplayName,
                        u.email AS Email,
                        u.user_uid AS UserUid,
                        u.mobile_number AS MobileNumber
                    FROM users u
                    INNER JOIN user_organisation uo
                        ON uo.user_id = u.id
                       AND uo.organisation_id = @OrgId
                       AND uo.is_active = @Status
                    WHERE u.status = @Status
                      AND (
                          LOWER(u.email) IN @Tokens
                          OR LOWER(u.user_uid) IN @Tokens
                          OR LOWER(u.display_name) IN @Tokens
                          " + mobileCondition + @"
                      );";

                var param = new
                {
                    OrgId = orgId,
                    Tokens = normalizedTokens,
                    MobileTokens = normalizedMobileTokens,
                    Status = (int)RecordStatus.Active
                };

                isOpened = OpenConnection();
                return _conn.Query<UserDBO>(sql, param).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Keeps only characters that char.IsDigit accepts, which includes Unicode decimal digits
        /// beyond ASCII 0-9. Null or whitespace gives an empty string.
        /// </summary>
        private static string NormalizeMobileNumber(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            return new string(value.Where(char.IsDigit).ToArray());
        }

        /// <summary>
        /// Applies the same site, organisation, role and active-status filters as
        /// GetFirstUserIdByRolesInSiteAsync, but returns every matching user id in ascending order
        /// instead of only the first. The list is empty when roleIds is null or empty or no user
        /// matches.
        /// </summary>
        public async Task<List<int>> GetUserIdsByRolesInSiteAsync(int orgId, int siteId, List<int> roleIds)
        {
            bool isOpened = false;
            try
            {
                if (roleIds == null || roleIds.Count == 0)
                    return new List<int>();

                var param = new
                {
                    OrgId = orgId,
                    SiteId = siteId,
                    RoleIds = roleIds,
                    Status = (int)RecordStatus.Active
                };

                isOpened = OpenConnection();

                const string sql = @"
                                SELECT DISTINCT
                                    u.id
                                FROM incident_locations AS il
                                INNER JOIN incident_sites AS isite
                                    ON isite.incident_location_id = il.id
                                INNER JOIN users AS u
                                    ON u.id = isite.user_id
                                INNER JOIN user_organisation AS uo
                                    ON uo.user_id = u.id
                                   AND uo.organisation_id = @OrgId
                                INNER JOIN user_mimeto_role AS uar
                                    ON uar.user_id = u.id
                                   AND uar.org_id = il.organisation_id
                                WHERE il.organisation_id = @OrgId
                                  AND il.id = @SiteId
                                  AND uar.mimeto_role_id IN @RoleIds
                                  AND u.status = @Status
                                  AND il.status = @Status
                                  AND il.is_active = @Status
                                  AND uo.status = @Status
                                  AND uo.is_active = @Status
                                ORDER BY u.id ASC;";

                var userIds = await _conn.QueryAsync<int>(sql, param).ConfigureAwait(false);
                // Distinct and ToList keep the SQL's ascending order and turn the result into a
                // list.
                return userIds != null ? userIds.Distinct().ToList() : new List<int>();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        #endregion
    }
}

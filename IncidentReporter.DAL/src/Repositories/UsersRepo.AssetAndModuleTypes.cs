/*
 * Reads and writes user-related rows in MySQL through Dapper: contractor company lookup, users by
 * MIMETO role, user asset-type mappings, OTP-disabled phone numbers, users without a QR code, user
 * module-type mappings, and per-module category lookups. Most methods follow one pattern: they
 * call OpenConnection, keep the returned flag in isOpened, and pass it to CloseConnection in
 * finally. DeleteUserModuleTypeMappingsAsync and InsertUserModuleTypeMappingsAsync do not use that
 * pair and work on _conn as they find it. Asset-type mappings are never removed; a status of 0
 * marks them inactive, and the readers here filter on the active status value. The category lookup
 * methods each hold one SQL string and run it through ExecuteUserModuleTypeQuery, which supplies
 * the shared organisation, module, status and site parameters.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    public sealed partial class UsersRepo : BaseRepo
    {
        /// <summary>
        /// Fetch the ptw_company_id linked to a user only if the user's user_type is 'Contractor'.
        /// Returns 0 if the user is not a contractor or no ptw company is found.
        /// </summary>
        /// <param name="orgId">Organisation ID</param>
        /// <param name="userId">User ID</param>
        /// <returns>ptw_company_id or 0</returns>
        public int FetchUserCompanyIdIfUserIsAContractor(int orgId, int userId)
        {
            // isOpened is false until OpenConnection returns, so if an exception happens earlier,
            // CloseConnection gets false; the same flag pattern repeats in each method that uses
            // OpenConnection.
            bool isOpened = false;
            try
            {
                // The join keeps only rows whose user_organisation entry is in the same
                // organisation with user_type 'Contractor'. GROUP BY folds repeated links to one
                // company into one row. If the user is linked to several companies, several rows
                // remain, and with no ORDER BY the SQL does not fix which one FirstOrDefault
                // takes.
                var sql = @"SELECT pt.ptw_company_id 
                                FROM user_companies AS pt 
                                JOIN user_organisation AS uo 
                                  ON uo.organisation_id = pt.organisation_id 
                                 AND pt.user_id = uo.user_id
                                WHERE pt.user_id = @UserId 
                                  AND uo.organisation_id = @OrgId 
                                  AND uo.user_type = 'Contractor'
                                GROUP BY pt.ptw_company_id;";

                var param = new { UserId = userId, OrgId = orgId };

                isOpened = OpenConnection();
                // With no row, FirstOrDefault gives default(int), which is 0, so "not a
                // contractor" and "no company linked" both return 0. The query runs before finally
                // closes the connection.
                return _conn.Query<int>(sql, param).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Fetches user IDs for an organisation filtered by MIMETO role IDs.
        /// </summary>
        public async Task<List<int>> GetUserIdsByMimetoRoleIdsAsync(int orgId, List<int> mimetoRoleIds)
        {
            bool isOpened = false;
            try
            {
                // DISTINCT is needed because a user holding two of the requested roles matches two
                // user_mimeto_role rows. Both the user and the organisation membership must have
                // the active status value, which is passed once as @ActiveStatus.
                var sql = @"
            SELECT DISTINCT 
                uar.user_id
            FROM user_mimeto_role uar
            INNER JOIN users u
                ON u.id = uar.user_id
               AND u.status = @ActiveStatus
            INNER JOIN user_organisation uo
                ON uo.user_id = u.id
               AND uo.organisation_id = @OrgId
               AND uo.status = @ActiveStatus
            WHERE uar.org_id = @OrgId
              AND uar.mimeto_role_id IN @MimetoRoleIds;";

                // Dapper expands MimetoRoleIds into an IN list, one parameter per element.
                var param = new
                {
                    OrgId = orgId,
                    MimetoRoleIds = mimetoRoleIds,
                    ActiveStatus = (int)RecordStatus.Active
                };

                isOpened = OpenConnection();
                // ToList is taken inside the try, so all rows are read before CloseConnection runs
                // in finally.
                return (await _conn.QueryAsync<int>(sql, param)).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Inserts multiple asset type mappings for a user.
        /// </summary>
        /// <param name="userId">User ID</param>
        /// <param name="assetTypeIds">List of asset type IDs to map</param>
        /// <param name="createdBy">ID of admin performing the mapping</param>
        /// <param name="organisationId">Organisation ID</param>
        /// <returns>Number of rows inserted</returns>
        public int InsertUserAssetTypes(int userId, List<int> assetTypeIds, int createdBy, int organisationId)
        {
            // A null or empty list returns 0 before any connection is opened, so nothing is
            // written.
            if (assetTypeIds == null || assetTypeIds.Count == 0)
                return 0;

            bool isOpened = false;
            try
            {
                // The statement inserts one row. Dapper runs it once for each object in the
                // parameter sequence built below.
                var sql = @"
                                INSERT INTO user_asset_types
                                    (user_id, asset_type_id, organisation_id, created_on, created_by, status)
                                VALUES
                                    (@UserId, @AssetTypeId, @OrganisationId, @CreatedOn, @CreatedBy, @Status);";

                // Prepare list of parameters
                var parameters = assetTypeIds.Select(assetTypeId => new
                {
                    UserId = userId,
                    AssetTypeId = assetTypeId,
                    OrganisationId = organisationId,
                    CreatedBy = createdBy,
                    CreatedOn = DateTime.UtcNow,
                    Status = 1 // active
                });

                isOpened = OpenConnection();
                // Given a sequence, Execute runs the INSERT once per element and returns the
                // summed row counts. For example, ids [3, 5, 8] give three inserts and a result of
                // 3. The Select is lazy, so DateTime.UtcNow is read per element as Dapper
                // enumerates it. Repeated ids are not removed here and each one gets its own row.
                return _conn.Execute(sql, parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Deletes all asset type mappings for a user.
        /// </summary>
        /// <param name="userId">User ID</param>
        /// <param name="organisationId">Organisation ID</param>
        /// <param name="modifiedBy">ID of admin performing the update</param>
        public void DeleteUserAssetTypes(int userId, int organisationId, int modifiedBy)
        {
            bool isOpened = false;
            try
            {
                // Every row for this user and organisation is set to status 0, whatever its asset
                // type or current status. Rows that are already inactive also get a new
                // modified_on and modified_by. The rows stay in the table, but the readers in this
                // file filter on the active status and so no longer return them.
                var sql = @"
                        UPDATE user_asset_types
                        SET 
                            status = 0,
                            modified_on = @ModifiedOn,
                            modified_by = @ModifiedBy
                        WHERE user_id = @UserId
                          AND organisation_id = @OrganisationId;";

                var param = new
                {
                    UserId = userId,
                    OrganisationId = organisationId,
                    ModifiedBy = modifiedBy,
                    ModifiedOn = DateTime.UtcNow
                };

                isOpened = OpenConnection();
                // The affected-row count is discarded. A user with no mappings updates zero rows,
                // and that is not treated as an error.
                _conn.Execute(sql, param);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Fetches all asset type IDs assigned to a user in a given organisation.
        /// </summary>
        /// <param name="userId">User ID</param>
        /// <param name="organisationId">Organisation ID</param>
        /// <returns>List of asset type IDs assigned to the user</returns>
        public List<int> GetAssetTypeIdsByUser(int userId, int organisationId)
        {
            bool isOpened = false;
            try
            {
                // There is no DISTINCT. If an asset type has two active rows for the same user,
                // its id appears twice in the result.
                var sql = @"
                        SELECT asset_type_id 
                        FROM user_asset_types 
                        WHERE user_id = @UserId
                          AND organisation_id = @OrganisationId
                          AND status = @Status;";

                var param = new
                {
                    UserId = userId,
                    OrganisationId = organisationId,
                    Status = (int)RecordStatus.Active
                };

                isOpened = OpenConnection();
                // The ?. and ?? guards make a null query result come back as an empty list. ToList
                // runs before the finally block closes the connection.
                return _conn.Query<int>(sql, param)?.ToList() ?? new List<int>();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Fetches all asset types assigned to a user along with their asset type names.
        /// </summary>
        public List<UserAssetTypesDTO> GetAssetTypesByUser(int userId, int organisationId)
        {
            bool isOpened = false;
            try
            {
                // @Status is used for both tables, so the mapping and the asset type must both be
                // active.
                var param = new
                {
                    UserId = userId,
                    OrganisationId = organisationId,
                    Status = (int)RecordStatus.Active
                };

                isOpened = OpenConnection();
                // at.org_id must equal the same organisation as the mapping, so a mapping that
                // points at another organisation's asset type is dropped. DISTINCT collapses
                // repeated active mappings of one asset type into one DTO.
                return _conn.Query<UserAssetTypesDTO>(@"
                    SELECT DISTINCT
                        uat.asset_type_id AS AssetTypeId,
                        at.asset_type AS AssetTypeName
                    FROM user_asset_types uat
                    INNER JOIN asset_types at 
                        ON at.id = uat.asset_type_id
                    WHERE uat.user_id = @UserId
                      AND uat.organisation_id = @OrganisationId
                      AND at.org_id = @OrganisationId
                      AND uat.status = @Status
                      AND at.status = @Status; ",
                        param)?.ToList() ?? new List<UserAssetTypesDTO>();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Fetches a list of users who are mapped to a specific asset type and belong to a given organisation.
        /// Optionally filters users by location if site IDs are provided, and by MIMETO role if role IDs are provided.
        /// Only users with valid contact details and verified status are returned.
        /// </summary>
        /// <param name="orgId">Organisation ID</param>
        /// <param name="assetTypeId">Asset type ID to filter users by</param>
        /// <param name="siteIds">Optional list of site IDs to filter users by location</param>
        /// <param name="mimetoRoleIds">Optional list of MIMETO role IDs to filter users by role</param>
        /// <returns>List of PortalUsersDTO containing user details</returns>
        public List<PortalUsersDTO> GetUsersByAssetType(int orgId, int assetTypeId, List<int> siteIds = null, List<int> mimetoRoleIds = null)
        {
            // The SQL text is built outside the try because building it does not touch the
            // connection; only the query itself needs the finally cleanup.
            bool isOpened = false;

            // Every join except countries is an inner join, so a user needs a membership, an
            // asset-type mapping and at least one MIMETO role in this organisation to appear at all.
            var sql = new StringBuilder(@"
                      SELECT u.id AS UserId,
                      u.display_name AS UserName
                      FROM users AS u
                      LEFT JOIN countries AS c ON c.id = u.country_id
                      JOIN user_organisation AS uo ON uo.user_id = u.id
                      JOIN organisations AS o ON o.id = uo.organisation_id
                      JOIN user_asset_types AS uat ON uat.user_id = u.id
                      INNER JOIN user_mimeto_role AS ur ON ur.user_id = u.id AND ur.org_id = o.id ");

            // The role filter is appended inside the ON clause of the user_mimeto_role inner join,
            // not in WHERE. It must come before the following LEFT JOIN text or the SQL would not
            // parse.
            if (mimetoRoleIds != null && mimetoRoleIds.Any())
            {
                // Dapper expands @MimetoRoleIds into one parameter per list element. Because the
                // filter sits in the inner join's ON clause, rows for other roles are not joined
                // and never reach GROUP BY.
                sql.Append(" AND ur.mimeto_role_id IN @MimetoRoleIds ");
            }

            // This mimeto_roles join adds no selected column or condition, so it does not change
            // which users are returned.
            sql.Append(" LEFT JOIN mimeto_roles AS ar ON ar.id = ur.mimeto_role_id ");

            if (siteIds != null && siteIds.Any())
            {
                // The derived table groups incident_sites by user_id, so it yields at most one row
                // per user. A user linked to several of the requested locations is not multiplied,
                // and a user linked to none of them is dropped. The list is bound as @LocationIds,
                // built from siteIds below, and compared with incident_location_id.
                sql.Append(@"
                            JOIN (
                                SELECT user_id FROM incident_sites
                                WHERE incident_location_id IN @LocationIds
                                GROUP BY user_id
                            ) AS s ON s.user_id = u.id
                        ");
            }
            // A user passes the contact test if at least one of mobile_number, user_uid or email
            // is neither NULL nor empty. @Status is compared with u.status, uo.is_active,
            // uat.status and uo.status alike. GROUP BY u.id folds the extra rows from several
            // roles or mappings into one row per user, and results are sorted by display name.
            sql.Append(@"WHERE 
                                uo.organisation_id = @OrgId
                                AND uat.organisation_id = @OrgId
                                AND u.status = @Status
                                AND uo.is_active = @Status
                                AND uat.status = @Status
                                AND uat.asset_type_id = @AssetTypeId
                                AND (
                                        (u.mobile_number IS NOT NULL AND u.mobile_number <> '') 
                                     OR (u.user_uid IS NOT NULL AND u.user_uid <> '') 
                                     OR (u.email IS NOT NULL AND u.email <> '')
                                    )
                                AND uo.verification_status = @VerificationStatus
                                AND uo.status = @Status
                                GROUP BY u.id
                                ORDER BY u.display_name;
            ");

            try
            {
                isOpened = OpenConnection();

                // LocationIds and MimetoRoleIds are passed even when null or empty. They only matter
                // when the matching SQL fragment was appended above.
                var param = new
                {
                    OrgId = orgId,
                    Status = (int)RecordStatus.Active,
                    AssetTypeId = assetTypeId,
                    VerificationStatus = (int)VerificationStatus.Verified,
                    LocationIds = siteIds,
                    MimetoRoleIds = mimetoRoleIds
                };

                // The ?? is applied before ToList, so a null result still becomes an empty list.
                return (_conn.Query<PortalUsersDTO>(sql.ToString(), param) ?? new List<PortalUsersDTO>()).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Inserts a login mobile number into the disabled otp table.
        /// </summary>
        /// <param name="mobileNumber">mobile Number</param>
        /// <param name="countryCode">countryCode</param>
        /// <returns>Result</returns>
        public int InsertDisabledOtpNumber(string mobileNumber, string countryCode)
        {
            bool isOpened = false;
            try
            {
                // Each call adds a new row and leaves earlier rows for the same number unchanged.
                // IsOtpDisabledForNumber reads only the newest active row, so the latest insert
                // starts a fresh window. modified_on is written as NULL.
                var sql = @"
            INSERT INTO login_otp_disabled_numbers
                (mobile_number, country_code, created_on, modified_on, status)
            VALUES
                (@mobileNumber, @countryCode, @createdOn, NULL, @status);";

                var param = new
                {
                    mobileNumber = mobileNumber,
                    countryCode = countryCode,
                    createdOn = DateTime.UtcNow,
                    status = (int)RecordStatus.Active
                };

                isOpened = OpenConnection();
                // The return value is the affected-row count from Execute, which is 1 for this
                // single-row INSERT.
                return _conn.Execute(sql, param);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Checks if a login otp is disabled for the given phone number.
        /// </summary>
        /// <param name="mobileNumber">mobile Number</param>
        /// <param name="countryCode">country Code</param>
        /// <param name="otpDisableDuration">otp disable duration</param>
        /// <returns>Result</returns>
        public bool IsOtpDisabledForNumber(string mobileNumber, string countryCode, int otpDisableDuration)
        {
            bool isOpened = false;
            try
            {
                // ORDER BY created_on DESC with LIMIT 1 selects only the most recent active entry
                // for this number and country code.
                var sql = @"
            SELECT created_on 
            FROM login_otp_disabled_numbers
            WHERE mobile_number = @mobileNumber
              AND country_code = @countryCode
              AND status = @status
            ORDER BY created_on DESC
            LIMIT 1;";

                var param = new
                {
                    mobileNumber = mobileNumber,
                    countryCode = countryCode,
                    status = (int)RecordStatus.Active
                };

                isOpened = OpenConnection();
                // Reading as DateTime? makes an empty result, or a NULL created_on, come back as
                // null instead of DateTime.MinValue.
                var lastCreatedTime = _conn.Query<DateTime?>(sql, param).FirstOrDefault();

                if (lastCreatedTime == null)
                    return false;

                // otpDisableDuration is in minutes. For example, with created_on at 10:00 and a
                // duration of 30, the window ends at 10:30: a check at 10:20 returns true, and one
                // at 10:30 or later returns false. With 0, the result is true only if created_on
                // is later than the current time.
                var disabledUntilTime = lastCreatedTime.Value.AddMinutes(otpDisableDuration);
                // Compared with DateTime.UtcNow, which matches the UtcNow value
                // InsertDisabledOtpNumber writes. A created_on stored in another time zone would
                // shift the window by the offset.
                return DateTime.UtcNow < disabledUntilTime;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Fetches all asset types for a specific user by User ID and Organisation ID.
        /// </summary>
        public List<UserAssetTypesDBO> GetAssetTypesByUserId(int userId, int orgId)
        {
            bool isOpened = false;

            try
            {
                // Column aliases match the property names on UserAssetTypesDBO so Dapper can map
                // each row. Only active rows are returned, without DISTINCT.
                var sql = @"SELECT id AS Id,
                                    user_id AS UserId,
                                    asset_type_id AS AssetTypeId,
                                    organisation_id AS OrganisationId,
                                    created_on AS CreatedOn,
                                    modified_on AS ModifiedOn,
                                    created_by AS CreatedBy,
                                    modified_by AS ModifiedBy,
                                    status AS Status
                                FROM user_asset_types 
                                WHERE user_id = @UserId AND organisation_id = @OrganisationId AND status = @Status;";

                isOpened = OpenConnection();


                var param = new
                {
                    UserId = userId,
                    OrganisationId = orgId,
                    Status = (int)RecordStatus.Active
                };

                return _conn.Query<UserAssetTypesDBO>(sql, param).ToList();

            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Fetch users that do not have a QR code yet.
        /// </summary>
        public List<UserDBO> FetchUsersWithoutQRCode(int orgId)
        {


            bool isOpened = false;
            try
            {
                var sbQuery = new StringBuilder();
                // Both company joins are LEFT JOINs, so users with no company link, or whose
                // company is inactive, still appear with a null CompanyName. The company status
                // checks sit in the ON clause for that reason; in WHERE they would drop such
                // users. GROUP BY u.id keeps one row per user. When a user has several companies,
                // the SQL does not determine which company name is returned.
                sbQuery.Append(@"SELECT 
                            u.id AS Id,
                            u.first_name AS FirstName,
                            u.last_name AS LastName,
                            u.display_name AS DisplayName,
                            uo.organisation_id AS OrganisationId,
                            pc.company_name AS CompanyName
                            FROM users AS u
                            JOIN user_organisation uo ON uo.user_id = u.id
                            LEFT JOIN user_companies puc ON puc.user_id = u.id 
                                AND puc.organisation_id = uo.organisation_id
                            LEFT JOIN ptw_companies pc ON pc.id = puc.ptw_company_id AND
                                pc.status = @Status AND pc.is_active = @Status
                            WHERE uo.organisation_id = @OrgId AND qr_code_png_path IS NULL
                            GROUP BY u.id
                            ;");

                isOpened = OpenConnection();

                var param = new
                {
                    Status = RecordStatus.Active,
                    OrgId = orgId
                };

                return _conn.Query<UserDBO>(sbQuery.ToString(), param).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        #region User Module Type Mapping
        /// <summary>
        /// Soft-deletes user_module_type_mapping rows for the given
        /// organisation_id + user_id + mimeto_role_id + module_type_ids.
        /// </summary>
        public async Task<int> DeleteUserModuleTypeMappingsAsync(int organisationId, int userId, int mimetoRoleId, List<int> moduleTypeIds)
        {
            // InactiveStatus 0 is written to both is_active and status.
            var parameters = new { OrgId = organisationId, UserId = userId, MimetoRoleId = mimetoRoleId, ModuleTypeIds = moduleTypeIds, InactiveStatus = 0 };
            
            // modified_on comes from the server's UTC_TIMESTAMP(), not from a DateTime.UtcNow
            // value passed in. Dapper expands @ModuleTypeIds into one parameter per element. Only
            // the listed module types for this organisation, user and role are changed.
            var sql = @"
                                UPDATE user_module_type_mapping
                                SET 
                                    is_active   = @InactiveStatus,
                                    status      = @InactiveStatus,
                                    modified_on = UTC_TIMESTAMP()
                                WHERE organisation_id = @OrgId
                                  AND user_id         = @UserId
                                  AND mimeto_role_id     = @MimetoRoleId
                                  AND module_type_id IN @ModuleTypeIds;
                                ";

            // Uses _conn directly, with no OpenConnection or CloseConnection and no transaction
            // argument. It returns the number of rows updated.
            return await _conn.ExecuteAsync(sql, parameters).ConfigureAwait(false);
        }

        /// <summary>
        /// Builds and executes a single bulk INSERT for all mappings.
        /// </summary>
        public async Task<int> InsertUserModuleTypeMappingsAsync(List<UserModuleTypeMappingDbo> mappings, MySqlTransaction transaction)
        {
            // A null or empty list returns 0 before any SQL is built or any connection is touched.
            if (mappings == null || mappings.Count == 0)
                return 0;

            var sqlBuilder = new StringBuilder();
            sqlBuilder.Append(@"
        INSERT INTO user_module_type_mapping
            (organisation_id,
             user_id,
             mimeto_role_id,
             module_id,
             module_type_id,
             is_active,
             status,
             created_by,
             created_on)
        VALUES ");

            // Each mapping gets its own set of parameter names with the loop index as a suffix, so
            // the names never clash inside the one statement.
            var parameters = new List<MySqlParameter>();
            int index = 0;

            foreach (var mapping in mappings)
            {
                // Every tuple ends with a comma, including the last one; the comma is removed
                // after the loop.
                sqlBuilder.Append(
                    $"(@OrgId{index}, @UserId{index}, @MimetoRoleId{index}, " +
                    $"@ModuleId{index}, @ModuleTypeId{index}, @IsActive{index}, " +
                    $"@Status{index}, @CreatedBy{index}, @CreatedOn{index}),");

                parameters.Add(new MySqlParameter($"@OrgId{index}", mapping.OrganisationId));
                parameters.Add(new MySqlParameter($"@UserId{index}", mapping.UserId));
                parameters.Add(new MySqlParameter($"@MimetoRoleId{index}", mapping.MimetoRoleId));
                parameters.Add(new MySqlParameter($"@ModuleId{index}", mapping.ModuleId));
                parameters.Add(new MySqlParameter($"@ModuleTypeId{index}", mapping.ModuleTypeId));
                parameters.Add(new MySqlParameter($"@IsActive{index}", mapping.IsActive));
                parameters.Add(new MySqlParameter($"@Status{index}", mapping.Status));
                parameters.Add(new MySqlParameter($"@CreatedBy{index}", mapping.CreatedBy));
                parameters.Add(new MySqlParameter($"@CreatedOn{index}", mapping.CreatedOn));

                index++;
            }

            // For example, two mappings give "VALUES (@OrgId0, …, @CreatedOn0),(@OrgId1, …,
            // @CreatedOn1)" with 18 parameters. TrimEnd(',') then removes only the comma after the
            // last tuple.
            var finalSql = sqlBuilder.ToString().TrimEnd(',');

            // The connection is opened only if it is not already open, and this method never
            // closes it, so it stays open after the call.
            if (_conn.State != ConnectionState.Open)
                await _conn.OpenAsync().ConfigureAwait(false);

            using (var cmd = _conn.CreateCommand())
            {
                cmd.CommandText = finalSql;
                cmd.CommandType = CommandType.Text;
                // The transaction must have been started on _conn for the insert to run inside it.
                // Its commit or rollback is left to the caller.
                cmd.Transaction = transaction;
                foreach (var param in parameters)
                    cmd.Parameters.Add(param);
                // The single multi-row INSERT returns the total number of rows inserted, for
                // example 2 for two mappings.
                return await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
            }
        }
        #endregion
        /// <summary>
        /// Runs one of the category queries below with a shared set of parameters and returns the
        /// rows as UserModuleTypeCategoryDto. filter must not be null, because filter.SiteIds is
        /// read directly. Queries that do not use some of the parameters simply ignore them.
        /// </summary>
        internal List<UserModuleTypeCategoryDto> ExecuteUserModuleTypeQuery(
    string sql,
    int organisationId,
    UserModuleTypeFilterDto filter,
    int moduleId)
        {
            bool isOpened = false;
            try
            {
                var siteIds = filter.SiteIds;
                bool hasSiteFilter = siteIds != null && siteIds.Count > 0;
                // HasSiteFilter is 1 only for a non-empty SiteIds list; null or empty gives 0.
                // SiteIds is passed even when HasSiteFilter is 0. The SQL's "@HasSiteFilter = 0
                // OR" branch then accepts any site.
                var param = new { OrganisationId = organisationId, ModuleId = moduleId, ActiveStatus = (int)RecordStatus.Active, HasSiteFilter = hasSiteFilter ? 1 : 0, SiteIds = siteIds };        
                isOpened = OpenConnection();
                return _conn.Query<UserModuleTypeCategoryDto>(sql, param).ToList();
            }
            finally 
            { 
                CloseConnection(isOpened);
            }
        }

        public List<UserModuleTypeCategoryDto> GetSafetyAlertCategories(int organisationId, UserModuleTypeFilterDto filter, int moduleId)
        {
            const string sql = @"
                SELECT DISTINCT
                       d.id AS Id,
                       d.division_name AS Name
                FROM organisation_divisions d
                LEFT JOIN site_module_association sma
                    ON sma.module_id = @ModuleId
                    AND sma.module_type_id = d.id
                    AND sma.organisation_id = @OrganisationId
                    AND (sma.status = @ActiveStatus OR sma.status IS NULL)
                WHERE d.organisation_id = @OrganisationId
                    AND d.status = @ActiveStatus
                    AND (sma.site_id = -1 OR (@HasSiteFilter = 0 OR sma.site_id IN @SiteIds))
                ORDER BY d.division_name ASC;";

            return ExecuteUserModuleTypeQuery(sql, organisationId, filter, moduleId);
        }

        /// <summary>
        /// Like GetSafetyAlertCategories, but reads task_categories and skips rows whose
        /// created_source is 'System'. The association status test is in the ON clause, so an
        /// inactive association is not joined and counts as no association.
        /// </summary>
        public List<UserModuleTypeCategoryDto> GetActionTrackerCategories(int organisationId, UserModuleTypeFilterDto filter, int moduleId) {
            const string sql = @"
        SELECT DISTINCT
               c.id   AS Id,
               c.name AS Name
        FROM task_categories c
             LEFT JOIN site_module_association sma
                 ON sma.module_id = @ModuleId
                 AND sma.module_type_id = c.id
                 AND sma.organisation_id = @OrganisationId
                 AND (sma.status = @ActiveStatus OR sma.status IS NULL)
        WHERE c.organisation_id = @OrganisationId
          AND c.status          = @ActiveStatus
          AND c.created_source != 'System'
               AND (sma.site_id = -1 OR (@HasSiteFilter = 0 OR sma.site_id IN @SiteIds))
        ORDER BY c.name ASC;";

            return ExecuteUserModuleTypeQuery(sql, organisationId, filter, moduleId);
        }
		
		
		/// <summary>
		/// Here the association status test is in WHERE, not in ON. An inactive association is
		/// therefore still joined and then fails the status check, which drops the category even
		/// without a site filter, unless another association row for it is active. A category with
		/// no association row at all passes through "sma.status IS NULL".
		/// </summary>
		public List<UserModuleTypeCategoryDto> GetIncidentCategories(int organisationId, UserModuleTypeFilterDto filter, int moduleId)
        {
            const string sql = @"
        SELECT DISTINCT
               c.id            AS Id,
               c.category_name AS Name
        FROM incident_management_incident_categories c
        LEFT JOIN site_module_association sma
               ON sma.module_id = @ModuleId
               AND sma.module_type_id = c.id
               AND sma.organisation_id = @OrganisationId
        WHERE c.organisation_id = @OrganisationId
          AND c.status          = @ActiveStatus
          AND (sma.status = @ActiveStatus OR sma.status IS NULL)
          AND (sma.site_id = -1 OR (@HasSiteFilter = 0 OR sma.site_id IN @SiteIds))
        ORDER BY c.category_name ASC;";

            return ExecuteUserModuleTypeQuery(sql, organisationId, filter, moduleId);
        }

        /// <summary>
        /// The association must be exactly active to be joined, since there is no "OR sma.status IS
        /// NULL" here. A category with only non-active associations is treated like one with none.
        /// </summary>
        public List<UserModuleTypeCategoryDto> GetInspectionTypes(int organisationId, UserModuleTypeFilterDto filter, int moduleId)
        {
            const string sql = @"
        SELECT DISTINCT
               t.id              AS Id,
               t.inspection_type AS Name
        FROM inspection_types t
        LEFT JOIN site_module_association sma
               ON sma.module_id = @ModuleId
               AND sma.module_type_id = t.id
               AND sma.organisation_id = @OrganisationId
               AND sma.status = @ActiveStatus
        WHERE t.organisation_id = @OrganisationId
          AND t.status          = @ActiveStatus
                    AND (sma.site_id = -1 OR (@HasSiteFilter = 0 OR sma.site_id IN @SiteIds))
                ORDER BY t.inspection_type ASC;";
            return ExecuteUserModuleTypeQuery(sql, organisationId, filter, moduleId);
        }

        /// <summary>
        /// Same join and site rules as GetInspectionTypes, applied to audit_types.
        /// </summary>
        public List<UserModuleTypeCategoryDto> GetAuditTypes(int organisationId, UserModuleTypeFilterDto filter, int moduleId)
        {
            const string sql = @"
        SELECT DISTINCT
               a.id   AS Id,
               a.name AS Name
        FROM audit_types a
        LEFT JOIN site_module_association sma
               ON sma.module_id = @ModuleId
               AND sma.module_type_id = a.id
               AND sma.organisation_id = @OrganisationId
               AND sma.status = @ActiveStatus
        WHERE a.organisation_id = @OrganisationId
          AND a.status          = @ActiveStatus
          AND (sma.site_id = -1 OR (@HasSiteFilter = 0 OR sma.site_id IN @SiteIds))
        ORDER BY a.name ASC;";
            return ExecuteUserModuleTypeQuery(sql, organisationId, filter, moduleId);
        }

        /// <summary>
        /// Same join and site rules as GetInspectionTypes, applied to moc_categories.
        /// </summary>
        public List<UserModuleTypeCategoryDto> GetMocCategories(int organisationId, UserModuleTypeFilterDto filter, int moduleId)
        {
            const string sql = @"
        SELECT DISTINCT
               c.id            AS Id,
               c.category_name AS Name
        FROM moc_categories c
        LEFT JOIN site_module_association sma
               ON sma.module_id = @ModuleId
               AND sma.module_type_id = c.id
              AND sma.status      = @ActiveStatus
               AND sma.organisation_id = @OrganisationId
        WHERE c.organisation_id = @OrganisationId
          AND c.status          = @ActiveStatus
          AND (sma.site_id = -1 OR (@HasSiteFilter = 0 OR sma.site_id IN @SiteIds))
        ORDER BY c.category_name ASC;";
            return ExecuteUserModuleTypeQuery(sql, organisationId, filter, moduleId);
        }

        /// <summary>
        /// No site_module_association join, so moduleId and the site filter have no effect; every
        /// active library category of the organisation is returned.
        /// </summary>
        public List<UserModuleTypeCategoryDto> GetPillarCategories(int organisationId, UserModuleTypeFilterDto filter, int moduleId)
        {
            const string sql = @"
        SELECT DISTINCT
               c.id   AS Id,
               c.name AS Name
        FROM library_categories c
        WHERE c.organisation_id = @OrganisationId
          AND c.status          = @ActiveStatus
        ORDER BY c.name ASC;";
            return ExecuteUserModuleTypeQuery(sql, organisationId, filter, moduleId);
        }

        /// <summary>
        /// Same join and site rules as GetActionTrackerCategories, where the status test is in ON
        /// and a NULL status is accepted, applied to work_permit_categories.
        /// </summary>
        public List<UserModuleTypeCategoryDto> GetWorkPermitJobTypes(int organisationId, UserModuleTypeFilterDto filter, int moduleId)
        {
            const string sql = @"
        SELECT DISTINCT
               mc.id            AS Id,
               mc.category_name AS Name
        FROM work_permit_categories mc
        LEFT JOIN site_module_association sma
               ON sma.module_id = @ModuleId
               AND sma.module_type_id = mc.id
              AND (sma.status = @ActiveStatus OR sma.status IS NULL)
               AND sma.organisation_id = @OrganisationId
        WHERE mc.organisation_id = @OrganisationId
          AND mc.status          = @ActiveStatus
          AND (sma.site_id = -1 OR (@HasSiteFilter = 0 OR sma.site_id IN @SiteIds))
        ORDER BY mc.category_name ASC;";
            return ExecuteUserModuleTypeQuery(sql, organisationId, filter, moduleId);
        }

        /// <summary>
        /// Reads task_categories like GetActionTrackerCategories, but has no site join and no
        /// created_source exclusion. It therefore also returns 'System' rows and ignores moduleId
        /// and the site filter.
        /// </summary>
        public List<UserModuleTypeCategoryDto> GetActionTrackerStatuses(int organisationId, UserModuleTypeFilterDto filter, int moduleId)
        {
            const string sql = @"
        SELECT DISTINCT
               c.id   AS Id,
               c.name AS Name
        FROM task_categories c
        WHERE c.organisation_id = @OrganisationId
          AND c.status          = @ActiveStatus
        ORDER BY c.name ASC;";
            return ExecuteUserModuleTypeQuery(sql, organisationId, filter, moduleId);
        }


        /// <summary>
        /// Same rules as GetIncidentCategories, with the status test in WHERE, applied to
        /// incident_management_investigation_category.
        /// </summary>
        public List<UserModuleTypeCategoryDto> GetInvestigationCategories(int organisationId, UserModuleTypeFilterDto filter, int moduleId)
        {
            const string sql = @"
        SELECT DISTINCT
               c.id AS Id,
               c.category_name AS Name
        FROM incident_management_investigation_category c
        LEFT JOIN site_module_association sma
               ON sma.module_id = @ModuleId
               AND sma.module_type_id = c.id
               AND sma.organisation_id = @OrganisationId
        WHERE c.organisation_id = @OrganisationId
          AND c.status          = @ActiveStatus
          AND (sma.status = @ActiveStatus OR sma.status IS NULL)
          AND (sma.site_id = -1 OR (@HasSiteFilter = 0 OR sma.site_id IN @SiteIds))
        ORDER BY c.category_name ASC;";
            return ExecuteUserModuleTypeQuery(sql, organisationId, filter, moduleId);
        }


        /// <summary>
        /// asset_types is filtered on its org_id column. There is no site join, so moduleId and the
        /// site filter have no effect.
        /// </summary>
        public List<UserModuleTypeCategoryDto> GetAssetTypesForUserModule(int organisationId, UserModuleTypeFilterDto filter, int moduleId)
        {
            const string sql = @"
        SELECT DISTINCT
               a.id         AS Id,
               a.asset_type AS Name
        FROM asset_types a
        WHERE a.org_id = @OrganisationId
          AND a.status = @ActiveStatus
        ORDER BY a.asset_type ASC;";
            return ExecuteUserModuleTypeQuery(sql, organisationId, filter, moduleId);
        }
    }
}

/*
 * Data access for user-related records: roles with full module access, registration consent
 * records, user–organisation activation, the latest one-time password for a phone number, failed
 * login tracking, user dashboards, incident site and location ids, and module assignment
 * preferences. Nearly every method follows the same pattern: build a SQL string and an anonymous
 * parameter object, call OpenConnection, run the statement through Dapper on the shared _conn, and
 * pass the returned flag to CloseConnection in a finally block. The failed-login methods share the
 * failed_login_attempts table. They record attempts, count them within a time window, stamp a
 * block time on the newest unblocked row, read that time back, and clear the rows. Enum values
 * such as RecordStatus.Active are sent by Dapper as their numeric value, so passing the enum or
 * casting it to int gives the same parameter.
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
    public sealed partial class UsersRepo : BaseRepo
    {
        /// <summary>
        /// Returns the distinct role ids of organisation orgId that have a privilege on any of the
        /// named modules where read or update equals the AllAccess value. A role qualifies if
        /// either column matches on at least one of the listed modules.
        /// </summary>
        public List<int> GetRolesWithFullAccess(List<string> moduleNames, int orgId)
        {
            // GROUP BY collapses a role that qualifies through several modules, or through several
            // privilege rows, into a single id.
            var multipleMIMETORolesHavingFullaccessSql = @"
                                SELECT 
                                    oar.mimeto_role_id
                                FROM organisation_mimeto_role AS oar                                
                                JOIN mimeto_module_privileges AS amp ON amp.mimeto_role_id = oar.mimeto_role_id
                                JOIN mimeto_modules AS am ON am.id = amp.mimeto_module_id
                                WHERE oar.organisation_id = @OrgId
                                  AND am.name IN @ModuleNames
                                  AND (amp.`read` = @AllAccess
                                  OR amp.`update` = @AllAccess)
                                GROUP BY oar.mimeto_role_id;
                                ";

            // Dapper expands ModuleNames into one parameter per list element for the IN clause.
            return _conn.Query<int>(multipleMIMETORolesHavingFullaccessSql, new
            {
                OrgId = orgId,
                ModuleNames = moduleNames,
                AllAccess = 2
            }).ToList();
        }
        public void AddUserConsentRecord(UserConsentDBO request)
        {
            // The flag starts false so that, if anything throws before OpenConnection returns, the
            // finally block passes false to CloseConnection.
            var isOpened = false;
            try
            {
                string insertQuery = @"
                            INSERT INTO user_registration_consents 
                            (user_id, org_id, consent_status, notification_medium, reference_id, created_on, modified_on, created_by, modified_by, status)
                            VALUES 
                            (@UserId, @OrgId, @ConsentStatus, @NotificationMedium, @ReferenceId, @CreatedOn, @ModifiedOn, @CreatedBy, @ModifiedBy, @Status);
                        ";
                // The value returned here is what the finally block hands to CloseConnection, so
                // the open and close calls stay paired on both the success path and the exception
                // path.
                isOpened = OpenConnection();
                _conn.Execute(insertQuery, request);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Sets is_active to the Inactive status value on every user_organisation row for this user
        /// and organisation. It returns nothing, so a pair with no row goes unnoticed.
        /// </summary>
        public void MarkUserOrganisationAsInactive(int userId, int orgId)
        {
            var isOpened = false;
            try
            {
                var sql = @"UPDATE user_organisation 
                                 SET is_active = @Status 
                                 WHERE user_id = @UserId AND 
                                       organisation_id = @OrgId";

                isOpened = OpenConnection();
                var statusId = new
                {
                    UserId = userId,
                    OrgId = orgId,
                    Status = RecordStatus.Inactive
                };

                _conn.Execute(sql, statusId);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Returns the newest OTP row with Active status for the country code and mobile number, or
        /// null when none exists.
        /// </summary>
        public OtpDBO GetLatestOtp(string countryCode, string mobileNumber)
        {
            var isOpened = false;
            try
            {
                // The query filters only on status and ordering. Expiry is returned in ExpiryTime
                // but is not compared against the current time here.
                var sql = @"
                                SELECT id, country_code AS CountryCode, mobile_number AS MobileNumber,
                                       otp, created AS CreatedOn, expires_on AS ExpiryTime, status
                                FROM otps
                                WHERE country_code = @countryCode
                                  AND mobile_number = @mobileNumber
                                  AND status = @Status
                                ORDER BY created DESC
                                LIMIT 1";

                // Property names match the @countryCode and @mobileNumber placeholders exactly,
                // taken from the parameter names.
                var parameters = new
                {
                    countryCode,
                    mobileNumber,
                    Status = RecordStatus.Active
                };

                isOpened = OpenConnection();
                var query = _conn.Query<OtpDBO>(sql, parameters);
                return query.FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Reads blocked_until from the most recent attempt row for this identifier and IP pair, or
        /// returns null when there are no rows. Only the newest row is read, so a block stored on
        /// an older row is not returned once a newer attempt row exists for the same pair.
        /// </summary>
        public FailedLoginAttemptDTO GetFailedLoginAttempt(string loginIdentifier, string ipAddress)
        {
            var isOpened = false;
            try
            {
                string sql = @"
                                SELECT blocked_until AS BlockedUntil
                                FROM failed_login_attempts
                                WHERE login_identifier = @loginIdentifier
                                  AND ip_address = @ipAddress
                                ORDER BY attempt_time DESC
                                LIMIT 1";

                isOpened = OpenConnection();
                return _conn.QueryFirstOrDefault<FailedLoginAttemptDTO>(sql, new { loginIdentifier, ipAddress });
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Records one failed attempt stamped by the database with UTC_TIMESTAMP().
        /// CountFailedLoginAttempts uses the same clock, so the two stay consistent whatever the
        /// application server's time zone.
        /// </summary>
        public void InsertFailedLoginAttempt(string loginIdentifier, string ipAddress)
        {
            var isOpened = false;
            try
            {
                string sql = @"
                                INSERT INTO failed_login_attempts (login_identifier, attempt_time, ip_address)
                                VALUES (@loginIdentifier, UTC_TIMESTAMP(), @ipAddress)";

                isOpened = OpenConnection();
                _conn.Execute(sql, new { loginIdentifier, ipAddress });
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Counts attempts for the identifier and IP pair whose attempt_time falls within the last
        /// attemptWindowInMinutes minutes. For example, with a window of 15 at 12:30 UTC, rows from
        /// 12:15:00 onward are counted, including the boundary.
        /// </summary>
        public int CountFailedLoginAttempts(string loginIdentifier, string ipAddress, int attemptWindowInMinutes)
        {
            var isOpened = false;
            try
            {
                // Blocked and unblocked rows are counted alike; only attempt_time limits the
                // count.
                string sql = @"
                                SELECT COUNT(*)
                                FROM failed_login_attempts
                                WHERE login_identifier = @loginIdentifier
                                  AND ip_address = @ipAddress
                                  AND attempt_time >= DATE_SUB(UTC_TIMESTAMP(), INTERVAL @AttemptWindowInMinutes MINUTE)";

                isOpened = OpenConnection();
                var count = _conn.ExecuteScalar<int>(sql, new
                {
                    loginIdentifier,
                    ipAddress,
                    AttemptWindowInMinutes = attemptWindowInMinutes
                });
                return count;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Stamps blockedUntil on the newest attempt row for the pair that is not yet blocked.
        /// Older rows and rows already carrying a block time are left unchanged.
        /// </summary>
        public void BlockUserLogin(string loginIdentifier, string ipAddress, DateTime blockedUntil)
        {
            var isOpened = false;
            try
            {
                var param = new
                {
                    LoginIdentifier = loginIdentifier,
                    IpAddress = ipAddress,
                    BlockedUntil = blockedUntil
                };
                isOpened = OpenConnection();
                // MySQL rejects a subquery that reads the table being updated. Wrapping the inner
                // SELECT in the derived table latest_attempt works around this. If no unblocked
                // row exists, the subquery yields NULL, id = NULL matches nothing, and no row is
                // updated.
                _conn.Execute(@"
                                    UPDATE failed_login_attempts
                                    SET blocked_until = @BlockedUntil
                                    WHERE id = (
                                        SELECT id FROM (
                                            SELECT id
                                            FROM failed_login_attempts
                                            WHERE login_identifier = @LoginIdentifier
                                                AND ip_address = @IpAddress
                                                AND blocked_until IS NULL
                                            ORDER BY attempt_time DESC
                                            LIMIT 1
                                        ) AS latest_attempt
                                    );", param);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Removes every attempt row for the identifier and IP pair, including rows that carry a
        /// block time. This clears both the count and any block that GetFailedLoginAttempt would
        /// read.
        /// </summary>
        public void DeleteFailedLoginAttempts(string loginIdentifier, string ipAddress)
        {
            var isOpened = false;
            try
            {
                string sql = @"
                                DELETE FROM failed_login_attempts
                                WHERE login_identifier = @loginIdentifier
                                  AND ip_address = @ipAddress";

                isOpened = OpenConnection();
                _conn.Execute(sql, new { loginIdentifier, ipAddress });
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Returns the ids of active locations in orgId linked to the user through incident_sites.
        /// </summary>
        public async Task<List<int>> GetSiteIdsByUserIdOrgId(int userId, int orgId)
        {
            var isOpened = false;

            try
            {
                // Although the join is LEFT, the WHERE conditions on il drop site rows without a
                // matching location, so only sites whose location is in the organisation and has
                // both status and is_active equal to the Active value are returned. A location
                // linked twice to the user appears twice, because there is no DISTINCT.
                var multipleLocationListSql = @"SELECT 
                                    il.id AS Id
                                FROM 
                                    incident_sites AS i
                                LEFT JOIN 
                                    incident_locations il ON i.incident_location_id = il.id
                                WHERE 
                                    i.user_id = @UserId 
                                    AND il.organisation_id = @OrgId 
                                    AND il.status = @Status 
                                    AND il.is_active = @Status;";

                var parameters = new
                {
                    UserId = userId,
                    OrgId = orgId,
                    Status = RecordStatus.Active
                };

                isOpened = OpenConnection();
                var result = await _conn.QueryAsync<int>(multipleLocationListSql.ToString(), parameters);

                return result.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Inserts a dashboard and returns its new id. Both statements run in one batch on the same
        /// connection, and LAST_INSERT_ID() is scoped per connection, so it returns the id
        /// generated by this INSERT.
        /// </summary>
        public async Task<int> CreateDashboard(UserDashboardDBO dashboard)
        {
            var isOpened = false;
            try
            {
                var sql = @"INSERT INTO user_dashboards 
                                    (organisation_id, user_id, dashboard_name, dashboard_preference, status, created_on, modified_on, created_by, modified_by) 
                                 VALUES 
                                    (@OrganisationId, @UserId, @DashboardName, @DashboardPreference, @Status, @CreatedOn, @ModifiedOn, @CreatedBy, @ModifiedBy);
                                 SELECT LAST_INSERT_ID();";
                isOpened = OpenConnection();
                return await _conn.ExecuteScalarAsync<int>(sql, dashboard);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Updates the name and preference of an active dashboard. The row changes only if its id,
        /// owner user and organisation all match, and no affected-row count is returned, so a
        /// mismatch passes silently.
        /// </summary>
        public async Task UpdateDashboard(UserDashboardDBO updateDashboard)
        {
            var isOpened = false;
            try
            {
                // modified_by is written from UserId, which is also the ownership filter, so the
                // recorded modifier is always the owner.
                var updateQuery = @"UPDATE user_dashboards
                                 SET dashboard_name = @DashboardName,
                                     dashboard_preference = @DashboardPreference,
                                     modified_on = @ModifiedOn,
                                     modified_by = @UserId
                                 WHERE id = @DashboardId
                                     AND user_id = @UserId 
                                     AND organisation_id = @OrganisationId
                                     AND status = @Status;";

                // The object's Id is mapped to the @DashboardId placeholder. Status is fixed to
                // Active rather than taken from the object.
                var param = new
                {
                    OrganisationId = updateDashboard.OrganisationId,
                    DashboardName = updateDashboard.DashboardName,
                    DashboardPreference = updateDashboard.DashboardPreference,
                    DashboardId = updateDashboard.Id,
                    UserId = updateDashboard.UserId,
                    ModifiedOn = updateDashboard.ModifiedOn,
                    Status = RecordStatus.Active
                };

                isOpened = OpenConnection();
                await _conn.ExecuteAsync(updateQuery, param);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Looks up an active dashboard by id within the organisation and returns null if none
        /// matches. Unlike UpdateDashboard, the owner user is not part of the filter.
        /// </summary>
        public async Task<UserDashboardDBO> GetDashboardById(int orgId, int dashboardId)
        {
            var isOpened = false;
            try
            {
                var getIndividualDashboardQuery = @"SELECT 
                                    id AS Id,
                                    organisation_id AS OrganisationId,
                                    user_id AS UserId,
                                    dashboard_name AS DashboardName,
                                    dashboard_preference AS DashboardPreference,
                                    created_on AS CreatedOn,
                                    modified_on AS ModifiedOn,
                                    created_by AS CreatedBy,
                                    modified_by AS ModifiedBy,
                                    status AS Status
                                 FROM user_dashboards
                                 WHERE id = @DashboardId
                                     AND organisation_id = @OrgId
                                     AND status = @Status;";

                var param = new
                {
                    OrgId = orgId,
                    DashboardId = dashboardId,
                    Status = RecordStatus.Active
                };

                isOpened = OpenConnection();
                return await _conn.QueryFirstOrDefaultAsync<UserDashboardDBO>(getIndividualDashboardQuery, param);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Returns all active dashboards the user owns in the organisation, sorted by
        /// dashboard_name. The result is an empty list when there are none.
        /// </summary>
        public async Task<List<UserDashboardDBO>> GetAllDashboards(int orgId, int userId)
        {
            var isOpened = false;
            try
            {
                var getAllDashboardsByUserIdQuery = @"SELECT 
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
                                     AND status = @Status
                                 ORDER BY dashboard_name;";

                var param = new
                {
                    OrganisationId = orgId,
                    UserId = userId,
                    Status = RecordStatus.Active
                };
                isOpened = OpenConnection();
                var result = await _conn.QueryAsync<UserDashboardDBO>(getAllDashboardsByUserIdQuery, param);
                return result.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Returns the division_id values of the organisation's active pwa_qrcode_ticket_categories
        /// rows.
        /// </summary>
        public List<int> GetCategoryIdByOrgId(int orgId)
        {
            var isOpened = false;
            try
            {
                var categoryIdSql = @"SELECT 
                                    division_id
                                FROM pwa_qrcode_ticket_categories
                                WHERE organisation_id = @OrgId AND status = @Status;";

                var param = new { OrgId = orgId, Status = (int)RecordStatus.Active };
                isOpened = OpenConnection();
                var result = _conn.Query<int>(categoryIdSql, param);

                return result.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Returns the mimeto_role_id values of the organisation's active pwa_qrcode_default_roles
        /// rows.
        /// </summary>
        public List<int> GetMimetoRoleIdByOrgId(int orgId)
        {
            var isOpened = false;
            try
            {
                var mimetoRoleIdSql = @"SELECT 
                                    mimeto_role_id
                                FROM pwa_qrcode_default_roles
                                WHERE organisation_id = @OrgId AND status = @Status;";

                var param = new { OrgId = orgId, Status = (int)RecordStatus.Active };
                isOpened = OpenConnection();
                var result = _conn.Query<int>(mimetoRoleIdSql, param);

                return result.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Returns the organisation's active assignment preferences for one module, with role and
        /// user display names resolved. The ORDER BY clause is built from sortFilter, which must
        /// not itself be null.
        /// </summary>
        public List<ModuleAssignedToPreferenceDTO> GetAssignedToModulePreferences(int orgId, int mimetoModuleId, ModuleAssignedToPreferenceSortFilter sortFilter)
        {
            bool isOpened = false;
            try
            {
                var sqlQuery = new StringBuilder();
                // Every join is LEFT, so a preference whose role or user id has no matching row
                // still appears, with a null name. The base text ends without a semicolon so that
                // the ORDER BY can be appended.
                sqlQuery.Append(@"
                                    SELECT
                                        pref.mimeto_role_id AS AssignedRoleId,
                                        assignedRole.name AS AssignedRoleName,
                                        pref.user_id AS AssignedUserId,
                                        assignedUser.display_name AS AssignedUserName,
                                        pref.inform_to_mimeto_role_id AS InformToRoleId,
                                        informRole.name AS InformToRoleName,
                                        pref.inform_to_user_id AS InformToUserId,
                                        informUser.display_name AS InformToUserName
                                    FROM module_assigned_to_preferences pref
                                    LEFT JOIN mimeto_roles assignedRole ON assignedRole.id = pref.mimeto_role_id
                                    LEFT JOIN users assignedUser ON assignedUser.id = pref.user_id
                                    LEFT JOIN mimeto_roles informRole ON informRole.id = pref.inform_to_mimeto_role_id
                                    LEFT JOIN users informUser ON informUser.id = pref.inform_to_user_id
                                    WHERE pref.organisation_id = @OrgId
                                      AND pref.mimeto_module_id = @MimetoModuleId
                                      AND pref.status = @Status
                                ");

                // Column names never enter the SQL directly. Each requested name goes through
                // ReturnPreferenceDBColumnName, so only its four fixed expressions can appear in
                // the ORDER BY.
                var orderByClauseList = new List<string>();

                // Build ORDER BY clause
                if (sortFilter.SortingColumn != null && sortFilter.SortingOrder != null)
                {
                    // Sorting is used only when both lists are non-null. If SortingOrder is null,
                    // the requested columns are ignored and the default order applies.
                    for (int i = 0; i < sortFilter.SortingColumn.Count; i++)
                    {
                        var column = ReturnPreferenceDBColumnName(sortFilter.SortingColumn[i]);
                        // The direction for column i is DESC only when the entry at the same index
                        // equals "desc" in any case. A missing entry yields null and falls back to
                        // ASC.
                        var order = sortFilter.SortingOrder.ElementAtOrDefault(i)?.ToUpper() == "DESC" ? "DESC" : "ASC";

                        // Unknown names map to an empty string and are dropped. For example,
                        // columns [AssignedRoleName, Foo, InformToUserName] with orders [desc]
                        // give "assignedRole.name DESC, informUser.display_name ASC".
                        if (!string.IsNullOrWhiteSpace(column))
                        {
                            orderByClauseList.Add($"{column} {order}");
                        }
                    }
                }
                if (orderByClauseList.Count > 0)
                {
                    sqlQuery.Append(" ORDER BY " + string.Join(", ", orderByClauseList));
                }
                else
                {
                    // With no usable sort column, results are ordered by assigned user display
                    // name ascending.
                    sqlQuery.Append(" ORDER BY assignedUser.display_name ASC");
                }
                
                var param = new
                {
                    OrgId = orgId,
                    MimetoModuleId = mimetoModuleId,
                    Status = (int)RecordStatus.Active
                };

                isOpened = OpenConnection();
                var result = _conn.Query<ModuleAssignedToPreferenceDTO>(sqlQuery.ToString(), param);
                return result.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Maps a ModuleAssignedToPreferenceDTO property name to the aliased column that sorts it.
        /// Matching is exact and case-sensitive, and any other value, including null, returns an
        /// empty string.
        /// </summary>
        private string ReturnPreferenceDBColumnName(string sortColumn)
        {
            switch (sortColumn)
            {
                case nameof(ModuleAssignedToPreferenceDTO.AssignedRoleName):
                    return "assignedRole.name";
                case nameof(ModuleAssignedToPreferenceDTO.AssignedUserName):
                    return "assignedUser.display_name";
                case nameof(ModuleAssignedToPreferenceDTO.InformToRoleName):
                    return "informRole.name";
                case nameof(ModuleAssignedToPreferenceDTO.InformToUserName):
                    return "informUser.display_name";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Returns the active locations in orgId linked to any of the given users, one row per
        /// distinct user and location pair, sorted by location name.
        /// </summary>
        public async Task<List<IncidentSitesDBO>> GetIncidentSitesByUserIds(List<int> userIds, int orgId)
        {
            // A null or empty list returns an empty result without touching the database, so the
            // IN clause never receives an empty list.
            if (userIds == null || !userIds.Any())
            {
                return new List<IncidentSitesDBO>();
            }
            var isOpened = false;
            try
            {
                // DISTINCT removes duplicate incident_sites links between the same user and
                // location. The WHERE conditions on il exclude sites whose location is missing,
                // inactive or in another organisation.
                var multipleLocationListSql = @"
                                SELECT DISTINCT 
                                    i.user_id AS UserId,
                                    il.id AS Id,
                                    il.location_name AS LocationName,
                                    il.longitude AS Longitude,
                                    il.latitude AS Latitude,
                                    il.location_address AS LocationAddress,
                                    il.zoom_level AS ZoomLevel
                                FROM incident_sites i
                                LEFT JOIN incident_locations il ON i.incident_location_id = il.id
                                WHERE i.user_id IN @UserIds 
                                  AND il.organisation_id=@OrgId
                                  AND il.status = @Status 
                                  AND il.is_active = @Status
                                ORDER BY il.location_name ASC;";

                var parameters = new
                {
                    UserIds = userIds,
                    OrgId = orgId,
                    Status = RecordStatus.Active
                };

                isOpened = OpenConnection();
                var result = await _conn.QueryAsync<IncidentSitesDBO>(multipleLocationListSql, parameters);

                return result.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Returns the active consent row for the user that was modified most recently, across all
        /// organisations, or null if none exists.
        /// </summary>
        public UserConsentDBO GetUserConsentRecord(int userId)
        {
            var isOpened = false;
            try
            {
                string getUserConsentRecordQuery = @"SELECT
                        id AS Id,
                        user_id AS UserId,
                        org_id AS OrgId,
                        consent_status AS ConsentStatus,
                        notification_medium AS NotificationMedium,
                        reference_id AS ReferenceId,
                        message_sid AS MessageSID,
                        consented_on AS ConsentedOn,
                        created_on AS CreatedOn,
                        modified_on AS ModifiedOn,
                        created_by AS CreatedBy,
                        modified_by AS ModifiedBy,
                        status AS Status
                     FROM user_registration_consents
                     WHERE user_id = @UserId
                     AND status = @Status
                     ORDER BY modified_on DESC
                     LIMIT 1";
                var parameters = new { UserId = userId, Status = RecordStatus.Active };
                isOpened = OpenConnection();
                return _conn.QueryFirstOrDefault<UserConsentDBO>(getUserConsentRecordQuery, parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Finds the most recently modified active consent row whose reference_id equals the token.
        /// The organisation name is added through a LEFT JOIN, so OrgName is null when org_id has
        /// no organisations row.
        /// </summary>
        public async Task<UserConsentDBO> GetUserConsentRecordByToken(string token)
        {
            var isOpened = false;
            try
            {
                // Only Id, UserId, OrgId, ConsentStatus and OrgName are selected. The other
                // properties of the returned UserConsentDBO keep their default values.
                string getUserConsentRecordQuery = @"SELECT
                                    urc.id AS Id,
                                    urc.user_id AS UserId,
                                    urc.org_id AS OrgId,
                                    urc.consent_status AS ConsentStatus,
                                    o.organisation_name AS OrgName
                                FROM user_registration_consents urc
                                LEFT JOIN organisations o ON urc.org_id = o.id
                                WHERE urc.reference_id = @Token
                                  AND urc.status = @Status
                                ORDER BY urc.modified_on DESC
                                LIMIT 1";
                isOpened = OpenConnection();
                var parameters = new { Token = token, Status = RecordStatus.Active };
                return await _conn.QueryFirstOrDefaultAsync<UserConsentDBO>(getUserConsentRecordQuery, parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Records the user's consent response on every active consent row for the user and
        /// organisation, and returns the number of rows updated. A result of 0 means no active row
        /// matched.
        /// </summary>
        public int UpdateUserRegistrationConsentRecord(int userId, int orgId, UserConsentStatus response)
        {
            var isOpened = false;
            try
            {
                string updateUserConsentQuery = @"UPDATE user_registration_consents
                                 SET consent_status = @ConsentStatus, 
                                     consented_on = @ConsentDate, 
                                     modified_on = @ConsentDate,
                                     modified_by = @UserId
                                 WHERE user_id = @UserId 
                                 AND org_Id = @OrgId 
                                 AND status = @Status;";

                isOpened = OpenConnection();
                // A single UtcNow value is captured, so consented_on and modified_on receive the
                // same timestamp. The enums are cast to their int values to match the integer
                // columns.
                var param = new
                {
                    UserId = userId,
                    OrgId = orgId,
                    ConsentDate = DateTime.UtcNow,
                    ConsentStatus = (int)response,
                    Status = (int)RecordStatus.Active
                };
                return _conn.Execute(updateUserConsentQuery, param);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Counterpart of MarkUserOrganisationAsInactive. It sets is_active to the Active status
        /// value on every matching user_organisation row.
        /// </summary>
        public void MarkUserOrganisationAsActive(int userId, int orgId)
        {
            var isOpened = false;
            try
            {
                var sql = @"UPDATE 
                                    user_organisation 
                                SET is_active = @Status 
                                WHERE user_id = @UserId AND 
                                      organisation_id = @OrgId";

                isOpened = OpenConnection();
                var statusId = new
                {
                    UserId = userId,
                    OrgId = orgId,
                    Status = RecordStatus.Active
                };

                _conn.Execute(sql, statusId);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Returns distinct ids of the user's active locations in the organisation, ordered by
        /// location name. A null orgId is sent as NULL, and organisation_id = NULL is never true,
        /// so that case returns an empty list.
        /// </summary>
        public async Task<List<int>> GetIncidentSiteIdsOnlyByUserAndOrg(int userId, int? orgId)
        {
            var isOpened = false;
            try
            {
                var multipleLocationListSql = new StringBuilder();
                multipleLocationListSql.Append(@"
                            SELECT DISTINCT il.id
                            FROM incident_sites AS i
                            LEFT JOIN incident_locations il ON i.incident_location_id = il.id
                            WHERE i.user_id = @userId 
                                AND il.organisation_id = @orgId 
                                AND il.status = @Status 
                                AND il.is_active = @Status
                            ORDER BY il.location_name ASC;
                        ");

                var param = new
                {
                    userId = userId,
                    orgId = orgId,
                    Status = RecordStatus.Active
                };
                isOpened = OpenConnection();

                var result = await _conn.QueryAsync<int>(multipleLocationListSql.ToString(), param);

                return result.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Marks the user's owner rows for the organisation as Inactive instead of deleting them.
        /// It returns the number of rows changed, which is 0 when the user is not an owner.
        /// </summary>
        public int DeleteUserAsOrganisationOwner(int userId, int orgId)
        {
            var isOpened = false;
            try
            {
                var deleteOrgOwnerQuery = @"
                                UPDATE organisation_owners
                                SET status = @Status
                                WHERE user_id = @UserId
                                AND organisation_id = @OrgId;";

                var date = new
                {
                    UserId = userId,
                    OrgId = orgId,
                    Status = (int)RecordStatus.Inactive
                };

                isOpened = OpenConnection();
                return _conn.Execute(deleteOrgOwnerQuery, date);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// True when at least one active consent row exists for the user in this organisation.
        /// </summary>
        public bool IsUserConsentRecordPresent(int userId, int orgId)
        {
            var isOpened = false;
            try
            {
                var query = @"
                                SELECT COUNT(1)
                                FROM user_registration_consents
                                WHERE user_id = @UserId
                                  AND org_id = @OrgId
                                  AND status = @Status";

                isOpened = OpenConnection();
                var parameters = new { UserId = userId, OrgId = orgId, Status = RecordStatus.Active };
                return  _conn.ExecuteScalar<int>(query, parameters) > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Returns the distinct ids of active users linked to any of the given locations, counting
        /// only locations whose status and is_active both equal the Active value.
        /// </summary>
        public List<int> GetUsersIdByLocationId(int orgId, List<int> locationIds)
        {
            // A null or empty list returns an empty result before any query runs, which also keeps
            // the IN clause from receiving an empty list.
            if (locationIds == null || locationIds.Count == 0)
            {
                return new List<int>();
            }
            var isOpened = false;
            try
            {
                // The status checks sit in the JOIN conditions, so inactive users or locations
                // remove the row entirely. GROUP BY u.id makes a user linked to several of the
                // locations appear only once.
                var sql = @"SELECT u.id
                                 FROM incident_sites ils
                                 JOIN users u 
                                     ON ils.user_id = u.id
                                    AND u.status = @Status
                                 JOIN incident_locations l 
                                     ON l.id = ils.incident_location_id
                                    AND l.status = @Status
                                    AND l.is_active = @Status
                                 WHERE ils.incident_location_id IN @LocationIds
                                 GROUP BY u.id";

                isOpened = OpenConnection();
                var parameters = new
                {
                    LocationIds = locationIds,
                    Status = RecordStatus.Active
                };
                var userIds = _conn.Query<int>(sql, parameters);
                return userIds.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
    }
}

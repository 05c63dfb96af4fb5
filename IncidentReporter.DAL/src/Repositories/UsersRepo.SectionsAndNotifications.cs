/*
 * Data-access members of the partial UsersRepo class, run with Dapper against MySQL: role, user,
 * organisation and section lookups, soft deletion and bulk insert of a user's section links,
 * notification sounds and per-module notification preferences, subdomain resolution, and login
 * checks by user uid with password or by mobile number. Most methods use the same pattern: set
 * isOpened to false, call OpenConnection inside try, run one statement on the shared _conn, and
 * pass isOpened to CloseConnection in finally. The result shapes chain together: module ids from
 * GetMimetoModuleIdsByEventName fit GetRolesWithPortalAccess, whose role ids fit
 * GetUserEmailsByMimetoRoleIds. Status filters compare against RecordStatus.Active or a literal 1,
 * and soft deletion writes status 0.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Helpers;
using MySql.Data.MySqlClient;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    public sealed partial class UsersRepo : BaseRepo
    {
        /// <summary>
        /// Returns the distinct role ids of orgId that have a privilege row with read equal to 2 on
        /// any of the given modules. Dapper expands the list parameter into the IN clause. GROUP BY
        /// collapses repeats: if role 5 qualifies on modules 1 and 3 and moduleIds is [1, 3], the
        /// result is [5] once. This method calls _conn without the OpenConnection/CloseConnection
        /// pair, and Dapper opens a closed connection for the call and closes it afterwards.
        /// </summary>
        public List<int> GetRolesWithPortalAccess(List<int> moduleIds, int orgId)
        {
            const string sql = @"
                                SELECT 
                                    oar.mimeto_role_id
                                FROM organisation_mimeto_role AS oar                                
                                JOIN mimeto_module_privileges AS amp 
                                    ON amp.mimeto_role_id = oar.mimeto_role_id
                                JOIN mimeto_modules AS am ON am.id = amp.mimeto_module_id
                                WHERE oar.organisation_id = @OrgId
                                  AND am.id IN @ModuleIds
                                  AND amp.`read` = @AllAccess
                                GROUP BY oar.mimeto_role_id;
                                ";

            var result = _conn.Query<int>(sql, new
            {
                OrgId = orgId,
                ModuleIds = moduleIds,
                AllAccess = 2
            });
            return result.ToList();
        }

        public UserDBO GetOtpLoginUserDetailsById(int? userId)
        {
            // isOpened starts false so that, if OpenConnection throws, the finally block passes
            // false to CloseConnection.
            var isOpened = false;
            try
            {
                var queryParams = new
                {
                    userId = userId
                };

                isOpened = OpenConnection();

                // Only DisplayName and the two password-change timestamps are populated. A null
                // userId binds as SQL NULL, and u.id = NULL matches no row, so the method then
                // returns null.
                string query = @"
                    SELECT 
                        u.display_name as DisplayName,
                        u.portal_password_last_changed_on as PortalPasswordLastChangedOn,
                        u.app_uid_password_last_changed_on as AppPasswordLastChangedOn
                    FROM users as u
                    WHERE u.id=@userId";

                return _conn.Query<UserDBO>(query, queryParams).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public List<OrganisationSectionDbo> GetOrganisationSections(int orgId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Returns only sections with status 1, sorted by name. An organisation with none
                // yields an empty list, not null.
                return _conn.Query<OrganisationSectionDbo>(
                    "SELECT id as Id, organisation_id as OrganisationId, name as Name, description as Description, created_on as CreatedOn, modified_on as ModifiedOn, created_by as CreatedBy, modified_by as ModifiedBy, status as Status FROM organisation_sections WHERE organisation_id = @orgId AND status = 1 ORDER BY name ASC",
                    new { orgId }).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public List<OrganisationSectionDbo> GetUserSections(int userId, int orgId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // Both the user_sections link and the section itself must have status 1, so a
                // section that is deactivated later drops out even when its link is still active.
                // No ORDER BY is applied, so the row order is not fixed.
                return _conn.Query<OrganisationSectionDbo>(
                    @"
                    SELECT os.id as Id, os.organisation_id as OrganisationId, 
                           os.name as Name, os.description as Description, 
                           os.created_on as CreatedOn, 
                           os.modified_on as ModifiedOn, 
                           os.created_by as CreatedBy,
                           os.modified_by as ModifiedBy, 
                           os.status as Status 
                    FROM organisation_sections os 
                    INNER JOIN user_sections us ON os.id = us.section_id 
                    WHERE us.user_id = @userId AND us.organisation_id = @orgId 
                    AND us.status = 1 AND os.status = 1",
                    new { userId, orgId }).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Soft-deletes the listed links by setting status 0 and recording modifiedBy. Links of
        /// this user and organisation to other sections are left untouched.
        /// </summary>
        public void DeleteSpecificUserSections(int userId, int orgId, List<int> sectionIds, int modifiedBy)
        {
            // A null or empty list returns early, because joining zero ids would produce "IN ()",
            // which MySQL rejects.
            if (sectionIds == null || !sectionIds.Any()) return;

            var isOpened = false;
            try
            {
                // The ids are joined straight into the SQL text rather than bound as parameters,
                // so [4, 7] becomes "section_id IN (4,7)". The other values are bound through
                // Dapper.
                string query = "UPDATE user_sections SET status = @status, modified_by = @modifiedBy WHERE user_id = @userId AND organisation_id = @orgId AND section_id IN (" + string.Join(",", sectionIds) + ")";

                isOpened = OpenConnection();
                _conn.Execute(query, new
                {
                    userId,
                    orgId,
                    modifiedBy = modifiedBy,
                    status = 0
                });
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Inserts one active user_sections row per id. It neither checks for existing rows nor
        /// reactivates rows that DeleteSpecificUserSections set to status 0.
        /// </summary>
        public void BatchInsertUserSections(int userId, int orgId, IEnumerable<int> sectionIds, int createdBy)
        {
            // Any() enumerates sectionIds once here, and Dapper enumerates the projected sequence
            // again below, so the source must yield the same ids both times.
            if (sectionIds == null || !sectionIds.Any()) return;

            var isOpened = false;
            try
            {
                // Each projected object carries the same user, org and creator plus one section
                // id. Dapper runs the INSERT once per element of the sequence.
                var userSections = sectionIds.Select(sectionId => new
                {
                    UserId = userId,
                    OrgId = orgId,
                    SectionId = sectionId,
                    CreatedBy = createdBy,
                    Status = 1
                });

                isOpened = OpenConnection();
                // CreatedBy is bound to both created_by and modified_by, so a new row starts with
                // the same creator and modifier.
                _conn.Execute(@"INSERT INTO user_sections (user_id, organisation_id, section_id,
                               created_by, modified_by, status) 
                               VALUES (@UserId, @OrgId, @SectionId, 
                               @CreatedBy, @CreatedBy, @Status)", userSections);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Retrieves all active notification sounds from the notification_sounds table.
        /// </summary>
        /// <returns>A list of NotificationSoundDto objects.</returns>
        public async Task<List<NotificationSoundDto>> GetAllNotificationSounds()
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // RecordStatus.Active is passed as the enum itself. Dapper sends its underlying
                // integer, the same value the later methods send with an explicit int cast.
                var queryParams = new
                {
                    ActiveStatus = RecordStatus.Active
                };

                // This query selects file_name as well, which GetNotificationSoundById leaves out.
                const string sql = @"
                                    SELECT 
                                        id AS Id,
                                        name AS Name,
                                        file_name AS FileName
                                    FROM notification_sounds
                                    WHERE status = @ActiveStatus
                                    ORDER BY name ASC";

                var result = await _conn.QueryAsync<NotificationSoundDto>(sql, queryParams);
                return result.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Retrieves a specific active notification sound by its ID.
        /// </summary>
        /// <param name="soundId">The ID of the notification sound to retrieve.</param>
        /// <returns>The NotificationSoundDto object if found and active, otherwise null.</returns>
        public async Task<NotificationSoundDto> GetNotificationSoundById(int soundId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var queryParams = new
                {
                    SoundId = soundId,
                    ActiveStatus = RecordStatus.Active
                };

                // Only Id and Name are selected, so FileName on the returned object keeps its
                // default value. An inactive sound counts as not found.
                const string sql = @"
                                    SELECT 
                                        id AS Id,
                                        name AS Name
                                    FROM notification_sounds
                                    WHERE id = @SoundId
                                      AND status = @ActiveStatus";

                // Use QueryFirstOrDefaultAsync as we expect at most one result
                return await _conn.QueryFirstOrDefaultAsync<NotificationSoundDto>(sql, queryParams);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Sets the user's sound without checking that soundId exists or is active;
        /// GetNotificationSoundById can be used for that check. The affected-row count from
        /// ExecuteAsync is discarded, so an unknown userId changes nothing and raises no error.
        /// </summary>
        public async Task UpdateUserNotificationSound(int userId, int soundId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var queryParams = new
                {
                    UserId = userId,
                    SoundId = soundId
                };

                const string sql = @"
                                    UPDATE users
                                    SET notification_sound_id = @SoundId
                                    WHERE id = @UserId";

                // Use ExecuteAsync for UPDATE queries
                await _conn.ExecuteAsync(sql, queryParams);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public async Task<List<NotificationPreferenceDBO>> GetUserNotificationPreferencesAsync(int userId, int orgId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var queryParams = new { userId = userId, orgId = orgId };

                // Only rows with status 1 are returned. A module with no row, or an inactive row,
                // is simply absent from the list.
                const string sql = @"SELECT 
                                        user_id AS UserId, 
                                        org_id AS OrgId, 
                                        mimeto_module_id AS MimetoModuleId, 
                                        is_notification_allowed AS IsNotificationAllowed
                                       FROM user_module_notification_preferences 
                                       WHERE user_id = @userId 
                                         AND org_id = @orgId 
                                         AND status = 1";

                var result = await _conn.QueryAsync<NotificationPreferenceDBO>(sql, queryParams);
                return result.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Dapper runs the statement once for each preference in the list.
        /// </summary>
        public async Task UpsertUserNotificationPreferencesAsync(List<NotificationPreferenceDBO> preferences)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // When an insert collides with a unique or primary key of the table, only
                // is_notification_allowed and modified_by are overwritten. created_by keeps its
                // first value, and status is not written at all, so a row that already has a
                // status other than 1 stays hidden from GetUserNotificationPreferencesAsync.
                string sql = @"INSERT INTO user_module_notification_preferences 
                                        (user_id, org_id, mimeto_module_id, is_notification_allowed, created_by, modified_by) 
                                       VALUES 
                                        (@UserId, @OrgId, @MimetoModuleId, @IsNotificationAllowed, @CreatedBy, @ModifiedBy)
                                       ON DUPLICATE KEY UPDATE 
                                        is_notification_allowed = VALUES(is_notification_allowed),
                                        modified_by = VALUES(modified_by)";

                // Dapper automatically maps the DTO properties to the parameters (@UserId, @OrgId, etc.)
                await _conn.ExecuteAsync(sql, preferences);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// One event name can map to several modules, so the result is a list. It is empty when no
        /// active mapping exists.
        /// </summary>
        public List<int> GetMimetoModuleIdsByEventName(string eventName)
        {
            var isOpened = false;
            try
            {
                string query = @"SELECT mimeto_module_id 
                                 FROM event_module_mapping 
                                 WHERE event_name = @EventName AND status = @Status";
                isOpened = OpenConnection();
                // Only return active mappings
                return _conn.Query<int>(query, new { EventName = eventName, Status = RecordStatus.Active }).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        public List<string> GetUserEmailsByMimetoRoleIds(int orgId, List<int> roleIds)
        {
            var isOpened = false;
            try
            {
                // DISTINCT lists a user once even if they hold several of the given roles. The
                // user and their membership in the organisation must both be active, and null or
                // empty emails are excluded. The membership join also requires org_id on the role
                // row to match the membership's organisation.
                const string query = @"
                    SELECT DISTINCT u.email 
                    FROM users u
                    JOIN user_mimeto_role uar ON u.id = uar.user_id
                    JOIN user_organisation uo ON uo.user_id = u.id AND uo.organisation_id = uar.org_id
                    WHERE uar.org_id = @OrgId 
                      AND uar.mimeto_role_id IN @RoleIds 
                      AND u.status = @Status 
                      AND uo.status = @Status 
                      AND u.email IS NOT NULL AND u.email != '';";

                var queryParams = new { OrgId = orgId, RoleIds = roleIds, Status = (int)RecordStatus.Active }; // 1: Active status

                isOpened = OpenConnection();
                return _conn.Query<string>(query, queryParams).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// The result type is int? so that a missing subdomain gives null. With Query&lt;int&gt;,
        /// FirstOrDefault would return 0 instead. The subdomain must match exactly and the
        /// organisation must be active.
        /// </summary>
        public int? GetOrganisationIdBySubdomain(string subdomain)
        {
            var isOpened = false;
            try
            {
                const string query = @"
                            SELECT id
                            FROM organisations
                            WHERE sub_domain = @Subdomain
                              AND status = @Status
                            LIMIT 1;";

                var queryParams = new
                {
                    Subdomain = subdomain,
                    Status = (int)RecordStatus.Active
                };

                isOpened = OpenConnection();
                return _conn.Query<int?>(query, queryParams).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public string GetSubDomainByOrganisationId(int organisationId)
        {
            var isOpened = false;
            try
            {
                // The subdomain is trimmed in SQL, and null or blank values are filtered out. The
                // result is therefore either null or a non-blank trimmed string; for example, a
                // stored "  north  " comes back as "north".
                const string query = @"
                            SELECT TRIM(sub_domain)
                            FROM organisations
                            WHERE id = @OrganisationId
                              AND status = @Status
                              AND sub_domain IS NOT NULL
                              AND TRIM(sub_domain) <> ''
                            LIMIT 1;";

                var queryParams = new
                {
                    OrganisationId = organisationId,
                    Status = (int)RecordStatus.Active
                };

                isOpened = OpenConnection();
                return _conn.Query<string>(query, queryParams).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public List<int> GetActiveOrganisationIdsByUserUid(string userUid)
        {
            var isOpened = false;
            try
            {
                // An organisation is returned only when the login row and the membership row both
                // belong to it, the membership has is_active = 1, and the organisation itself is
                // active. DISTINCT removes duplicates caused by several matching login rows.
                const string query = @"
                            SELECT DISTINCT uo.organisation_id
                            FROM users AS u
                            INNER JOIN user_logins AS ul
                                ON ul.user_id = u.id
                            INNER JOIN user_organisation AS uo
                                ON uo.user_id = u.id
                                AND uo.organisation_id = ul.organisation_id
                            INNER JOIN organisations AS o
                                ON o.id = uo.organisation_id
                            WHERE ul.user_uid = @UserUid
                              AND uo.is_active = 1
                              AND o.status = @Status;";

                var queryParams = new
                {
                    UserUid = userUid,
                    Status = (int)RecordStatus.Active
                };

                isOpened = OpenConnection();
                return _conn.Query<int>(query, queryParams).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public List<int> GetActiveOrganisationIdsByMobileNumber(string mobile, int countryId)
        {
            var isOpened = false;
            try
            {
                // The mobile number and country must both match. The same Status parameter is
                // applied to the user row and the organisation row. A login row in the same
                // organisation is required, and DISTINCT removes duplicates when several exist.
                const string query = @"
                            SELECT DISTINCT uo.organisation_id
                            FROM users AS u
                            INNER JOIN user_organisation AS uo
                                ON uo.user_id = u.id
                            INNER JOIN user_logins AS ul
                                ON ul.user_id = u.id
                                AND ul.organisation_id = uo.organisation_id
                            INNER JOIN organisations AS o
                                ON o.id = uo.organisation_id
                            WHERE u.mobile_number = @Mobile
                              AND u.country_id = @CountryId
                              AND u.status = @Status
                              AND o.status = @Status;";

                var queryParams = new
                {
                    Mobile = mobile,
                    CountryId = countryId,
                    Status = (int)RecordStatus.Active
                };

                isOpened = OpenConnection();
                return _conn.Query<int>(query, queryParams).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Looks up the login for userUid in organisationId and returns it only if password
        /// verifies against either stored hash; otherwise it returns null. The Id column comes from
        /// user_logins.user_id. The returned object also carries both stored hashes and the email.
        /// </summary>
        public UserDBO GetUserIDByUserUidAppPassword(string userUid, string password, int organisationId)
        {
            var isOpened = false;
            UserDBO user = null;

            try
            {
                const string query = @"SELECT u.user_id as Id,
                                u.password as Password,
                                u.app_password as AppPassword,
                                u.email as Email,
                                u.user_uid as UserUid
                         FROM user_logins as u
                         WHERE u.user_uid = @UserUid AND u.organisation_id = @OrganisationId;";

                var queryParams = new { UserUid = userUid, OrganisationId = organisationId };

                isOpened = OpenConnection();
                // If no login row exists, user stays null and the verification block is skipped.
                user = _conn.Query<UserDBO>(query, queryParams).FirstOrDefault();

                if (user != null)
                {
                    // The app password is tried first. The portal password is tried only when the
                    // first check failed or no app hash is stored. For example, with an empty
                    // AppPassword and a matching Password, the first branch is skipped and the
                    // second sets valid to true. If neither hash is present, valid stays false.
                    bool valid = false;

                    // Try app_password first (if present)
                    if (!string.IsNullOrEmpty(user.AppPassword))
                    {
                        valid = PasswordHelper.VerifyPassword(password, user.AppPassword);
                    }

                    // Fallback to portal password if app password fails or missing
                    if (!valid && !string.IsNullOrEmpty(user.Password))
                    {
                        valid = PasswordHelper.VerifyPassword(password, user.Password);
                    }

                    // If both failed → return null
                    if (!valid)
                    {
                        // A failed match gives the same null result as an unknown user, so callers
                        // cannot tell the two apart.
                        user = null;
                    }
                }
            }
            finally
            {
                // The connection stays open while the hashes are verified and is released only
                // afterwards.
                CloseConnection(isOpened);
            }

            return user;
        }

        /// <summary>
        /// Returns the first matching active user (status 1) that belongs to orgId and has a login
        /// row in that organisation. Only Id and MobileNumber are populated, and null is returned
        /// when nothing matches.
        /// </summary>
        public UserDBO GetUserByMobileNumberOrg(string mobile, int countryId, int orgId)
        {
            var isOpened = false;
            try
            {
                const string query = @"SELECT u.id AS Id,
                                u.mobile_number AS MobileNumber
                         FROM users AS u
                         INNER JOIN user_organisation AS uo
                            ON uo.user_id = u.id
                         INNER JOIN user_logins AS ul
                            ON ul.user_id = u.id
                            AND ul.organisation_id = uo.organisation_id
                         WHERE u.mobile_number = @Mobile
                            AND u.country_id = @CountryId
                            AND uo.organisation_id = @OrgId
                            AND u.status = 1;";

                var queryParams = new
                {
                    Mobile = mobile,
                    CountryId = countryId,
                    OrgId = orgId
                };

                isOpened = OpenConnection();
                return _conn.Query<UserDBO>(query, queryParams).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
    }
}

/*
 * Reads and writes user login records, user and organisation lookups, incident and industry
 * reference data, and per-user app preferences, using Dapper queries over the repository's shared
 * _conn connection. Every method follows one pattern: call OpenConnection, run one Dapper
 * statement, then pass the returned flag to CloseConnection in a finally block, so the connection
 * is released even when the query throws or the method returns early. Login methods fetch the
 * stored hashes by email, user UID or mobile number and check the supplied password with
 * PasswordHelper.VerifyPassword, returning null on any mismatch. Write methods hash passwords
 * through PasswordHelper before the values reach SQL.
 */
using Dapper;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
namespace IncidentReporter.DAL.Repositories
{
    public sealed partial class UsersRepo : BaseRepo
    {
        /// <summary>
        /// Returns the id of an active user whose display name matches and who has an active link
        /// to the organisation, or 0 when none matches because FirstOrDefault on Query&lt;int&gt;
        /// yields the default int. The WHERE conditions on userOrg columns drop rows where the LEFT
        /// JOIN found no link, so only linked users come back. With no ORDER BY, which row wins
        /// when two users share a display name is not fixed.
        /// </summary>
        public int GeUserIdByUserDisplayName(string userDisplayName, int orgId)
        {
            // Store the state of the connection (i.e. open or not) before the Query method internally opens or closes it
            bool isOpened = false;
            try
            {
                string query = @"SELECT u.id FROM users u
                                LEFT JOIN user_organisation userOrg ON u.id = userOrg.user_id
                                WHERE userOrg.organisation_id = @orgId AND u.display_name = @userDisplayName AND u.status = 1 and userOrg.is_active =1;";

                isOpened = OpenConnection();

                var queryParams = new
                {
                    orgId,
                    userDisplayName,
                };

                // isOpened stays false until OpenConnection returns, so if OpenConnection itself
                // throws, CloseConnection still runs in finally and receives false.
                return _conn.Query<int>(query, queryParams).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Lists up to ten of the most recent active incidents in the organisation that the user
        /// owns or is an active assignee on, skipping incidents whose status sits at position 3.
        /// Each incident must also join to an active status, division and location row, so an
        /// incident missing any of these is left out rather than returned with nulls.
        /// </summary>
        public async Task<List<IncidentDBO>> GetIncidentHistoryByUserIdOrgId(int orgId, int userId)
        {
            // Store the state of the connection (i.e. open or not) before the Query method internally opens or closes it
            bool isOpened = false;
            try
            {
                // Status is passed as the RecordStatus.Active enum and reused for every status
                // filter and for il.is_active. ClosedStatusPosition excludes incidents whose
                // status row has position 3.
                var queryParams = new
                {
                    OrgId = orgId,
                    UserId = userId,
                    Status = RecordStatus.Active,
                    ClosedStatusPosition = 3
                };


                isOpened = OpenConnection();

                // The EXISTS subquery lets a user see an incident once even if they are both owner
                // and assignee, or assigned more than once, because it tests for a matching row
                // instead of joining and multiplying rows. ConfigureAwait(false) lets the
                // continuation run without the caller's synchronization context; the finally block
                // still runs only after the query completes.
                var incidents = await _conn.QueryAsync<IncidentDBO>(@"
            SELECT
                i.id AS Id,
                i.incident_uid AS IncidentUid,
                i.created AS Created,
                il.location_name AS LocationName,
                od.division_name AS DivisionName,
                i.incident_description AS IncidentDescription,
                i.incident_status AS IncidentStatus,
                i.incident_status_id AS IncidentStatusId,
                ts.name AS IncidentStatusName
            FROM incidents i
            INNER JOIN incident_statuses ts 
                ON ts.id = i.incident_status_id
                AND ts.organisation_id = i.organisation_id
                AND ts.status = @Status
            INNER JOIN organisation_divisions od 
                ON i.division_id = od.id
                AND od.status = @Status
            INNER JOIN incident_locations il 
                ON il.id = i.location_id
                AND il.status = @Status
                AND il.is_active = @Status
            WHERE i.organisation_id = @OrgId
              AND i.status = @Status
              AND ts.position <> @ClosedStatusPosition
              AND (
                    i.owner_id = @UserId
                    OR EXISTS (
                        SELECT 1
                        FROM incident_assignees ia
                        WHERE ia.incident_id = i.id
                          AND ia.status = @Status
                          AND ia.assigned_to = @UserId
                    )
              )
            ORDER BY i.created DESC
            LIMIT 10;", queryParams).ConfigureAwait(false);

                return incidents.ToList();
            }
            finally
            {
                // Close connection only if it was opened here
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the email from the user's login row, or null when no row exists because
        /// ExecuteScalar&lt;string&gt; yields the default for an empty result.
        /// </summary>
        public string GetUserLoginEmail(int userId)
        {
            // Store the state of the connection (i.e. open or not) before the Query method internally opens or closes it
            bool isOpened = false;

            try
            {
                string query = @"SELECT email
                                 FROM user_logins
                                 WHERE user_id=@userId";

                var queryParams = new
                {
                    userId
                };

                isOpened = OpenConnection();

                return _conn.ExecuteScalar<string>(query, queryParams);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Authenticates by email against the app password only; the query does not load the
        /// regular password column. Returns the login row with Id, AppPassword and Email when the
        /// password verifies, otherwise null.
        /// </summary>
        public UserDBO GetAppUserByEmailPassword(string email, string password)
        {
            // Store the state of the connection (i.e. open or not) before the Query method internally opens or closes it
            bool isOpened = false;

            UserDBO user = null;
            try
            {
                string query = @"SELECT u.user_id as Id, u.app_password as AppPassword,u.email as Email from user_logins as u
                                WHERE email=@email";

                var queryParams = new
                {
                    email
                };

                isOpened = OpenConnection();

                user = _conn.Query<UserDBO>(query, queryParams).FirstOrDefault();
                // A null user here means no login row had that email, and null is returned
                // unchanged.
                if (user != null)
                {
                    // A login row without an app password cannot authenticate, so null is returned
                    // before VerifyPassword is called; the return inside try still runs the
                    // finally block, so the connection is closed.
                    if (user.AppPassword == null)
                    {
                        user = null;
                        return user;
                    }

                    // VerifyPassword compares the plain password against the stored hash; on false
                    // the fetched row is discarded so the caller cannot tell a wrong password from
                    // an unknown email.
                    bool isCorrectPassword = PasswordHelper.VerifyPassword(
                        password,
                        user.AppPassword
                    );

                    if (!isCorrectPassword)
                    {
                        user = null;
                    }
                }
            }
            finally
            {
                CloseConnection(isOpened);
            }

            return user;
        }

        /// <summary>
        /// Authenticates by user UID, accepting either the app password or the regular password.
        /// For example, a user with both hashes set who types the regular password fails the first
        /// check, passes the second, and the row is returned.
        /// </summary>
        public UserDBO GetAppUserByUidPassword(string userUid, string password)
        {
            // Store the state of the connection (i.e. open or not) before the Query method internally opens or closes it
            bool isOpened = false;

            UserDBO user = null;
            try
            {
                string query = @"SELECT u.user_id as Id, 
                                        u.password as Password,
                                        u.app_password as AppPassword,
                                        u.user_uid as UserUid 
                                 FROM user_logins as u
                                 WHERE u.user_uid = @userUid";

                var queryParams = new
                {
                    userUid
                };

                isOpened = OpenConnection();

                user = _conn.Query<UserDBO>(query, queryParams).FirstOrDefault();
                if (user != null)
                {
                    bool isCorrectPassword = false;

                    // The app password is tried first, and only when its hash is non-empty; an
                    // empty or null hash leaves isCorrectPassword false.
                    if (!string.IsNullOrEmpty(user.AppPassword))
                    {
                        isCorrectPassword = PasswordHelper.VerifyPassword(
                            password,
                            user.AppPassword
                        );
                    }

                    // The regular password is checked only when the app password check did not
                    // succeed, so a match on the app hash skips the second verification.
                    if (!isCorrectPassword && !string.IsNullOrEmpty(user.Password))
                    {
                        isCorrectPassword = PasswordHelper.VerifyPassword(
                            password,
                            user.Password
                        );
                    }
                    // Reaching here false means neither stored hash matched, or both were empty,
                    // and the row is discarded.
                    if (!isCorrectPassword)
                    {
                        user = null;
                    }
                }
            }
            finally
            {
                CloseConnection(isOpened);
            }

            return user;
        }

        /// <summary>
        /// Authenticates by country code and mobile number against the app password, matching only
        /// active users. The result carries Id, AppPassword, MobileNumber and CountryCode.
        /// </summary>
        public UserDBO GetAppUserByMobilePassword(string countryCode, string mobileNumber, string password)
        {
            // Store the state of the connection (i.e. open or not) before the Query method internally opens or closes it
            bool isOpened = false;

            UserDBO user = null;
            try
            {
                // The users columns are filtered in WHERE, so the LEFT JOIN behaves like an inner
                // join and a login row with no users row is never returned.
                string query = @"SELECT ul.user_id as Id, 
                                 ul.app_password as AppPassword,
                                 u.mobile_number as MobileNumber,
                                 u.country_code as CountryCode
                                 from user_logins as ul
                                 left join users u on ul.user_id=u.id
                                 WHERE u.country_code=@countryCode and u.mobile_number=@MobileNumber and u.status=1";

                var queryParams = new
                {
                    countryCode,
                    mobileNumber
                };

                isOpened = OpenConnection();

                user = _conn.Query<UserDBO>(query, queryParams).FirstOrDefault();
                if (user != null)
                {
                    // As with the email login, a missing app password ends the method with null
                    // before any hash comparison.
                    if (user.AppPassword == null)
                    {
                        user = null;
                        return user;
                    }

                    bool isCorrectPassword = PasswordHelper.VerifyPassword(
                        password,
                        user.AppPassword
                    );

                    if (!isCorrectPassword)
                    {
                        user = null;
                    }
                }
            }
            finally
            {
                CloseConnection(isOpened);
            }
            return user;
        }

        /// <summary>
        /// Returns true when another active user, meaning any id other than userId, already holds
        /// userUid, and false when the UID is free for this user despite the method name.
        /// </summary>
        public bool CheckIfUserUidIsUnique(int userId, string userUid)
        {
            // Store the state of the connection (i.e. open or not) before the Query method internally opens or closes it
            bool isOpened = false;
            try
            {
                // COUNT(*) > 0 always yields exactly one row, so FirstOrDefault returns that
                // boolean rather than falling back to false on an empty set.
                string query = @"select count(*) > 0 as user_exist 
                                    from users as u
                                    WHERE u.user_uid=@userUid and u.id!=@userId and u.status=1";
                var queryParams = new
                {
                    userId,
                    userUid
                };

                isOpened = OpenConnection();

                return _conn.Query<bool>(query, queryParams).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns true when any active user already has the given mobile number with country code,
        /// the email, or the user UID. Each criterion is skipped when its value is null or empty,
        /// so if all three are empty the OR group is false and the result is false.
        /// </summary>
        public bool CheckIfMobileNumberEmailUserUidIsUnique(string mobile, string countryCode, string emailId, string userUid, int userId = 0)
        {
            // Store the state of the connection (i.e. open or not) before the Query method internally opens or closes it
            bool isOpened = false;
            try
            {
                // Start building the SQL query
                string query = @"select count(*) > 0 as user_exist 
                             from users as u ";

                // A userId of 0, the default, means a new user and checks every active user; a
                // non-zero id excludes that user's own record so an update does not conflict with
                // itself.
                if (userId != 0) // Exclude the user with the specified userId for update
                {
                    // The \r\n sequences are line breaks inside the SQL text only. The mobile
                    // number counts as a clash only when the country code also matches, so the
                    // same number under another code is allowed.
                    query += " WHERE u.status = @activeStatus AND u.id != @userId AND (\r\n             (@mobile IS NOT NULL AND @mobile <> '' AND u.mobile_number = @mobile AND u.country_code = @countryCode)\r\n             or (@emailId IS NOT NULL AND @emailId <> '' AND u.email = @emailId)\r\n             or (@userUid IS NOT NULL AND @userUid <> '' AND u.user_uid = @userUid));";
                }
                else
                {
                    // Same conditions as the update branch but without the u.id exclusion.
                    query += " WHERE u.status = @activeStatus AND (\r\n             (@mobile IS NOT NULL AND @mobile <> '' AND u.mobile_number = @mobile AND u.country_code = @countryCode)\r\n             or (@emailId IS NOT NULL AND @emailId <> '' AND u.email = @emailId)\r\n             or (@userUid IS NOT NULL AND @userUid <> '' AND u.user_uid = @userUid));";

                }

                // userId is bound in both branches but only the update SQL references it;
                // activeStatus is the literal 1 used in u.status = @activeStatus.
                var queryParams = new
                {
                    mobile,
                    emailId,
                    countryCode,
                    userId,
                    userUid,
                    activeStatus = 1
                };

                isOpened = OpenConnection();

                return _conn.Query<bool>(query, queryParams).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns true when an active user with an active membership in orgId already has userUid.
        /// Unlike CheckIfUserUidIsUnique, users outside the organisation are ignored, and a null
        /// excludedUserId means no user is excluded.
        /// </summary>
        public bool IsUserUidInUseForOrganisation(int orgId, string userUid, int? excludedUserId = null)
        {
            bool isOpened = false;
            try
            {
                var queryParams = new
                {
                    OrgId = orgId,
                    UserUid = userUid,
                    ExcludedUserId = excludedUserId,
                    ActiveStatus = (int)RecordStatus.Active
                };

                isOpened = OpenConnection();

                // The (@ExcludedUserId IS NULL OR ...) condition lets one statement serve both
                // checks: with null every matching user counts; with, say, 42, user 42's own
                // record is ignored.
                return _conn.Query<bool>(@"SELECT COUNT(*) > 0 AS user_exist
                                    FROM users AS u
                                    INNER JOIN user_organisation AS uo ON uo.user_id = u.id
                                    WHERE u.status = @ActiveStatus
                                      AND uo.status = @ActiveStatus
                                      AND uo.organisation_id = @OrgId
                                      AND u.user_uid = @UserUid
                                      AND (@ExcludedUserId IS NULL OR u.id != @ExcludedUserId);", queryParams).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns true when an active member of the organisation, other than excludedUserId when
        /// given, already uses the mobile number. The country is compared by country_id, not by
        /// phone code.
        /// </summary>
        public bool IsMobileNumberInUseForOrganisation(int orgId, string mobileNumber, int countryId, int? excludedUserId = null)
        {
            bool isOpened = false;
            try
            {
                var queryParams = new
                {
                    OrgId = orgId,
                    MobileNumber = mobileNumber,
                    CountryId = countryId,
                    ExcludedUserId = excludedUserId,
                    ActiveStatus = (int)RecordStatus.Active
                };

                isOpened = OpenConnection();

                // A countryId of 0 disables the country filter, so the number clashes under any
                // country; any other value restricts the match to that country_id.
                return _conn.Query<bool>(@"SELECT COUNT(*) > 0 AS user_exist
                                    FROM users AS u
                                    INNER JOIN user_organisation AS uo ON uo.user_id = u.id
                                    WHERE u.status = @ActiveStatus
                                      AND uo.status = @ActiveStatus
                                      AND uo.organisation_id = @OrgId
                                      AND u.mobile_number = @MobileNumber
                                      AND (@CountryId = 0 OR u.country_id = @CountryId)
                                      AND (@ExcludedUserId IS NULL OR u.id != @ExcludedUserId);", queryParams).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Updates a login row's email, user UID, app password and, when one is supplied, the
        /// regular password, returning the number of rows affected. The row is matched by user id
        /// and organisation id.
        /// </summary>
        public int UpdateUsersLogin(UserDBO user)
        {
            // Store the state of the connection (i.e. open or not) before the Query method internally opens or closes it
            bool isOpened = false;

            // Store login value of each user as selected
            // Email and username update for admins

            try
            {
                // A plain-text Password is hashed here, but a value that IsHashedPassword already
                // recognises is stored unchanged, so callers can pass back the hash they loaded
                // without it being hashed twice.
                var hashedPassword = user.Password;
                if (!string.IsNullOrWhiteSpace(hashedPassword) && !PasswordHelper.IsHashedPassword(hashedPassword))
                {
                    hashedPassword = PasswordHelper.HashPassword(hashedPassword);
                }

                // A non-blank AppPassword is hashed whenever present, so callers pass it in plain
                // form. The hash overwrites AppPassword on the caller's object; a blank value goes
                // to the column as given.
                if (!string.IsNullOrWhiteSpace(user.AppPassword))
                {
                    user.AppPassword = PasswordHelper.HashPassword(user.AppPassword);
                }

                // The SQL is assembled in pieces so the password column is set only when a new
                // password exists; each fragment ends with a comma and app_password comes last, so
                // the SET list stays valid with or without the password line.
                StringBuilder resultStr = new StringBuilder();
                resultStr.Append(@"UPDATE user_logins u
                               SET u.email=@Email,
                               u.user_uid=@UserUid,");

                // When no password is supplied, u.password is left out of the SET list, so the
                // existing hash is kept rather than cleared.
                if (!string.IsNullOrWhiteSpace(hashedPassword))
                {
                    resultStr.Append("u.password=@Password,");
                }

                // <=> is the MySQL null-safe equality, so a null OrganisationId matches rows whose
                // organisation_id is also null, where = would match nothing.
                resultStr.Append(@"u.app_password=@AppPassword 
                               WHERE u.user_id = @Id AND u.organisation_id <=> @OrganisationId");

                // The parameters are built after hashing so they carry the hashed values; Password
                // is bound even when the SQL omits it, which Dapper tolerates.
                var updateParams = new
                {
                    user.Email,
                    user.UserUid,
                    Password = hashedPassword,
                    user.AppPassword,
                    user.Id,
                    user.OrganisationId
                };

                isOpened = OpenConnection();

                return _conn.Execute(resultStr.ToString(), updateParams);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns a UserDBO with only the organisation id filled, for the first active membership
        /// of the user with role_id 1, or null when there is none. With several such memberships
        /// and no ORDER BY, which one is returned is not fixed.
        /// </summary>
        public UserDBO GetAppUserOrganisationId(int? userId)
        {
            // Store the state of the connection (i.e. open or not) before the Query method internally opens or closes it
            bool isOpened = false;
            try
            {
                // The alias organisationId differs in case from the property; Dapper matches
                // column names to properties case-insensitively, so it still fills OrganisationId.
                string query = @"SELECT  uo.organisation_id as organisationId					       
                                         FROM user_organisation uo                                       
										 where uo.user_id=@userId and uo.role_id=1 and uo.is_active=1";
                var queryParams = new
                {
                    userId
                };

                isOpened = OpenConnection();

                return _conn.Query<UserDBO>(query, queryParams).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns only the display name and email of a user by id, with no status filter, or null
        /// when the id does not exist or is null.
        /// </summary>
        public UserDBO GetAppUserDetailsById(int? userId)
        {
            // Store the state of the connection (i.e. open or not) before the Query method internally opens or closes it
            bool isOpened = false;
            try
            {
                string query = @"SELECT u.display_name as DisplayName,
                                        u.email as Email
                                        from users as u
                                        WHERE u.id=@userId";
                var queryParams = new
                {
                    userId
                };

                isOpened = OpenConnection();

                return _conn.Query<UserDBO>(query, queryParams).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Loads both stored hashes for the user's login row, so a caller can verify a current
        /// password before changing it; null when no login row exists.
        /// </summary>
        public UserDBO GetUserAppPassword(int userId)
        {
            // Store the state of the connection (i.e. open or not) before the Query method internally opens or closes it
            bool isOpened = false;
            try
            {
                string query = @"SELECT u.user_id as Id,
                                        u.app_password as AppPassword,
                                        u.password as Password
                                from user_logins as u
                                WHERE u.user_id=@userId";
                isOpened = OpenConnection();

                var queryParams = new
                {
                    userId
                };

                return _conn.Query<UserDBO>(query, queryParams).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Sets both the app password and the regular password to the same hash of newPassword and
        /// returns the rows updated, which is 0 when the user has no login row.
        /// </summary>
        public int UpdateAppPassword(int userId, string newPassword)
        {
            // Store the state of the connection (i.e. open or not) before the Query method internally opens or closes it
            bool isOpened = false;
            try
            {
                string query = @"UPDATE user_logins u
                                    SET u.app_password = @newPassword,
                                        u.password = @newPassword
                                WHERE u.user_id=@userId";
                // The hash must replace newPassword before the parameter object is built, because
                // the anonymous object captures the value at creation; moving this line below it
                // would store the plain text.
                newPassword = PasswordHelper.HashPassword(newPassword);
                var queryParams = new
                {
                    newPassword,
                    userId
                };

                isOpened = OpenConnection();

                return _conn.Execute(query, queryParams);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the users with role_id 1 and an active membership in the incident's
        /// organisation, but only when the incident's division has the whatsapp_to_app_users flag
        /// set to 1; otherwise the list is empty.
        /// </summary>
        public List<UserDBO> GetAllWhatsAppToAppUsers(int incidentId)
        {
            // Store the state of the connection (i.e. open or not) before the Query method internally opens or closes it
            bool isOpened = false;
            try
            {
                // The join runs from the user through the membership to every incident of that
                // organisation, and the i.id and od filters in WHERE turn the LEFT JOINs into
                // inner matches, so exactly one incident and its division decide the result.
                string query = @"SELECT u.id as Id,
                                 u.display_name as DisplayName,
                                 u.country_code as CountryCode,
                                 u.mobile_number as MobileNumber
                                 from users u
                                 left join user_organisation uo on uo.user_id = u.id
                                 left join incidents i on i.organisation_id = uo.organisation_id
                                 left join organisation_divisions od on od.id = i.division_id
                                 where uo.role_id = 1 and od.whatsapp_to_app_users = 1 and i.id = @incidentId and uo.is_active=1";

                var queryParams = new
                {
                    incidentId
                };
                isOpened = OpenConnection();

                return _conn.Query<UserDBO>(query, queryParams).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the incident type ids mapped to an industry type. A null industryTypeId binds as
        /// NULL, and NULL = NULL is not true in SQL, so the list comes back empty.
        /// </summary>
        public List<int> GetIncidentTypeIdsByIndustryTypeId(int? industryTypeId)
        {
            // Store the state of the connection (i.e. open or not) before the Query method internally opens or closes it
            bool isOpened = false;
            try
            {
                string query = @"SELECT incident_type_id FROM industry_incident_types WHERE industry_type_id = @industryTypeId";
                var queryParams = new
                {
                    industryTypeId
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
        /// Looks up the default industry type whose name is exactly "Others" and returns its id and
        /// name, or null when that row is absent.
        /// </summary>
        public IndustryTypeDBO GetOthersIndustryType()
        {
            // Store the state of the connection (i.e. open or not) before the Query method internally opens or closes it
            bool isOpened = false;
            try
            {
                string others = "Others";
                string query = @"SELECT id as Id, industry_type as IndustryType FROM default_industry_types WHERE industry_type = @others";
                var queryParams = new
                {
                    others
                };
                isOpened = OpenConnection();

                return _conn.Query<IndustryTypeDBO>(query, queryParams).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Returns a default incident type by id with its timestamps and status, or null when the
        /// id is unknown; no status filter is applied.
        /// </summary>
        public IncidentTypeDBO GetIncidentTypeById(int id)
        {
            // Store the state of the connection (i.e. open or not) before the Query method internally opens or closes it
            bool isOpened = false;
            try
            {
                string query = @"SELECT id as Id, incident_type as IncidentType, created as Created, modified as Modified, status as Status 
                                    FROM default_incident_types WHERE id = @id";
                var queryParams = new
                {
                    id
                };
                isOpened = OpenConnection();

                return _conn.Query<IncidentTypeDBO>(query, queryParams).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the full profile of every active user with an active membership in the
        /// organisation. The country code comes from the countries table's phone_code through
        /// country_id, not from the users row, and is null when the country is missing.
        /// </summary>
        public List<UserDBO> GetUserByOrganisationId(int? orgId)
        {
            // Store the state of the connection (i.e. open or not) before the Query method internally opens or closes it
            bool isOpened = false;
            try
            {
                // The profile includes access_token and refresh_token, so every row returned
                // carries the user's stored tokens.
                string query = @"SELECT u.id as Id ,
                                    u.photo as Photo,
                                    u.first_name as FirstName,
                                    u.last_name as LastName,
                                    u.display_name as DisplayName,
                                    u.email as Email,
                                    u.country_id as CountryId,
                                    c.phone_code as CountryCode,
                                    u.mobile_number as MobileNumber,
                                    u.anonymous_reporting as AnonymousReporting,
                                    u.role_id as Role,
                                    u.status as Status,
                                    u.city as City,
                                    u.country as Country,
                                    u.address as Address,
                                    u.pincode as Pincode,
                                    u.created as CreatedOn,
                                    u.modified as ModifiedOn,
                                    u.access_token as AccessToken,
                                    u.refresh_token as RefreshToken
                                from users as u
                                left join countries as c on c.id=u.country_id
                                left join user_organisation as uo on uo.user_id=u.id
                                WHERE uo.organisation_id = @orgId and u.status=1 and uo.is_active=1";
                isOpened = OpenConnection();

                var queryParams = new
                {
                    orgId
                };
                return _conn.Query<UserDBO>(query, queryParams).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns only the ids of the same active members GetUserByOrganisationId returns, without
        /// loading profile columns.
        /// </summary>
        public List<int> GetUsersIdByOrganisationId(int? orgId)
        {
            // Store the state of the connection (i.e. open or not) before the Query method internally opens or closes it
            bool isOpened = false;
            try
            {
                string query = @"SELECT u.id as Id
                                from users as u
                                left join user_organisation as uo on uo.user_id=u.id
                                WHERE uo.organisation_id = @orgId and u.status=1 and uo.is_active=1";
                isOpened = OpenConnection();

                var queryParams = new
                {
                    orgId
                };
                return _conn.Query<int>(query, queryParams).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns "first last" names for the given user ids; the order follows the database, not
        /// the input list, and an id repeated in the input yields one row.
        /// </summary>
        public List<string> GetUserNameByIds(List<int> userIds)
        {
            // A null or empty list returns an empty list without opening a connection or sending a
            // query.
            if (userIds == null || userIds.Any() == false)
            {
                return new List<string>();
            }

            bool isOpened = false;

            try
            {
                var queryParams = new
                {
                    userIds
                };

                isOpened = OpenConnection();

                // Dapper expands IN @userIds into one parameter per list element. MySQL CONCAT
                // returns NULL when either name is NULL, so such users come back as a null entry.
                string query = "SELECT concat(first_name,' ', last_name) as DisplayName FROM users WHERE id IN @userIds";

                return _conn.Query<string>(query, queryParams).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        // App User Preference Delete
        public int DeleteAppPreferenceById(int userId, int preferenceId)
        {
            // Store the state of the connection (i.e. open or not) before the Query method internally opens or closes it
            bool isOpened = false;
            try
            {
                // The user_id condition scopes the delete to the owner, so another user's
                // preference id deletes nothing and the method returns 0 rows affected.
                string query = @"DELETE FROM app_user_preferences
                                    WHERE user_id = @userId AND id = @preferenceId";
                isOpened = OpenConnection();
                var queryParams = new
                {
                    userId,
                    preferenceId
                };

                return _conn.Execute(query, queryParams);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Returns the preference id when that preference belongs to the user, or 0 when it does
        /// not exist or belongs to someone else; no status filter is applied.
        /// </summary>
        public int GetAppPreferenceById(int userId, int preferenceId)
        {
            // Store the state of the connection (i.e. open or not) before the Query method internally opens or closes it
            bool isOpened = false;
            try
            {
                string query = @"SELECT aup.id as Id
                        from app_user_preferences as aup
                        WHERE aup.id = @preferenceId AND aup.user_id = @userId";
                isOpened = OpenConnection();

                var queryParams = new
                {
                    userId,
                    preferenceId
                };

                return _conn.Query<int>(query, queryParams).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Lists the user's preferences with their metadata but not the preferences text, and
        /// without a status filter, so inactive entries are included.
        /// </summary>
        public List<AppUserPreferenceDBO> GetAllPreferencesByUserId(int userId)
        {
            // Store the state of the connection (i.e. open or not) before the Query method internally opens or closes it
            bool isOpened = false;
            try
            {
                string query = @"SELECT aup.id as Id,
                                aup.organisation_id as OrganisationId,
                                aup.screen as Screen,
                                aup.user_id as UserId,
                                aup.preference_name as PreferenceName,
                                aup.status as Status,
                                aup.created_on as CreatedOn,
                                aup.created_by as CreatedBy
                                FROM app_user_preferences aup
                                WHERE aup.user_id = @userId";
                isOpened = OpenConnection();

                var queryParams = new
                {
                    userId
                };

                return _conn.Query<AppUserPreferenceDBO>(query, queryParams).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public AppUserPreferenceDBO GetSinglePreferenceById(int userId, int preferenceId)
        {
            // Store the state of the connection (i.e. open or not) before the Query method internally opens or closes it
            bool isOpened = false;
            try
            {
                // Unlike the list query, this one loads the preferences text into PreferencesStr
                // and returns only a preference with status 1, so an inactive entry gives null.
                string query = @"SELECT aup.id as Id,
                                 aup.user_id as UserId,
                                 aup.screen as Screen,
                                 aup.preference_name as PreferenceName,
                                 aup.preferences as PreferencesStr,
                                 aup.status as Status,
                                 aup.created_by as CreatedBy,
                                 aup.created_on as CreatedOn,
                                 aup.organisation_id as OrganisationId
                                 FROM app_user_preferences aup
                                 WHERE aup.user_id = @userId AND aup.id = @preferenceId
                                 and aup.Status=1";
                isOpened = OpenConnection();

                var queryParams = new
                {
                    userId,
                    preferenceId
                };

                return _conn.Query<AppUserPreferenceDBO>(query, queryParams).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Inserts a preference row and returns its new id.
        /// </summary>
        public int InsertAppUserPreferences(AppUserPreferenceDBO appUser)
        {
            // Store the state of the connection (i.e. open or not) before the Query method internally opens or closes it
            bool isOpened = false;

            try
            {
                // CreatedOn is stamped in UTC on the caller's object before insert, so the object
                // shows the stored time afterwards; any value the caller set is overwritten.
                appUser.CreatedOn = DateTime.UtcNow;
                // Status and id are not in the column list, so the table supplies them. The two
                // statements run as one command on the same connection, and MySQL's LAST_INSERT_ID
                // is per connection, so it returns this insert's id.
                string query = @"INSERT INTO app_user_preferences(organisation_id,user_id,screen,preference_name,preferences,created_on,created_by)
                                        VALUES(@OrganisationId,@UserId,@Screen,@PreferenceName,@PreferencesStr,@CreatedOn,@CreatedBy);
                                        SELECT LAST_INSERT_ID();";

                isOpened = OpenConnection();

                // ExecuteScalar reads the first column of the first row, which comes from the
                // SELECT LAST_INSERT_ID() result, since the INSERT produces no rows.
                return _conn.ExecuteScalar<int>(query, appUser);

            }
            finally
            {
                CloseConnection(isOpened);
            }
        }


    }
}

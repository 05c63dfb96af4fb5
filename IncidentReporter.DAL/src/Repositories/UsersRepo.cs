/*
 * Reads and writes user, login, OTP, company, KPI category and password-reset rows in a MySQL
 * database through Dapper on the connection held by BaseRepo. Almost every method follows one
 * pattern: set a false flag, build the SQL and an anonymous parameter object, call OpenConnection,
 * run one query, and pass the flag to CloseConnection in a finally block. Lookups return the first
 * matching row, or the type's default (null or 0) when nothing matches, so callers must treat 0
 * and null as "not found". The password-reset methods form a sequence: insert a pending token,
 * look it up while it is still valid, then mark it completed.
 */
using Dapper;
using IncidentReporter.API.Helpers;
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
        #region Constructor
        /// <summary>
        /// Builds the repository over a MySqlConnection the caller already has, handing it to
        /// BaseRepo.
        /// </summary>
        public UsersRepo(MySql.Data.MySqlClient.MySqlConnection conn)
            : base(conn)
        {

        }

        /// <summary>
        /// Builds the repository from a connection string; BaseRepo decides how the connection is
        /// created from it.
        /// </summary>
        public UsersRepo(string connectionString)
              : base(connectionString)
        {

        }
        #endregion

        /// <summary>
        /// Creates an OTP and inserts into DB
        /// </summary>
        /// <param name="countryCode"></param>
        /// <param name="mobileNumber"></param>
        /// <param name="validity"></param>
        /// <param name="otp"></param>
        /// <returns></returns>
        public OtpDBO CreateOTP(string countryCode, string mobileNumber, int validity, string otp = "")
        {
            // Starts as false so that if anything throws before OpenConnection runs,
            // CloseConnection in the finally block receives false.
            bool isOpened = false;
            try
            {
                // CreatedOn is set once here and reused for ExpiryTime, so both timestamps come
                // from the same UTC instant.
                OtpDBO otpRequest = new OtpDBO
                {
                    CountryCode = countryCode,
                    MobileNumber = mobileNumber,
                    CreatedOn = DateTime.UtcNow
                };

                // validity is counted in minutes from CreatedOn; for example, a creation time of
                // 12:00 UTC with validity 10 gives an ExpiryTime of 12:10 UTC. A zero or negative
                // validity gives a row that is already expired.
                otpRequest.ExpiryTime = otpRequest.CreatedOn.Value.AddMinutes(validity);
                otpRequest.Status = RecordStatus.Active;
                // A caller-supplied OTP is stored unchanged; an empty or whitespace value is
                // replaced just below.
                otpRequest.Otp = otp;

                // Generate OTP inside function if not provided
                if (string.IsNullOrWhiteSpace(otp))
                {
                    // Length and character set come from the shared Constants, so every generated
                    // OTP has the same format.
                    otpRequest.Otp = RandomGenerationHelper.GenerateRandomString(Helpers.Constants.RANDOM_OTP_LENGTH, Helpers.Constants.OTP_CHARACTER_SET);
                }

                // The INSERT and SELECT LAST_INSERT_ID() run as one command on the same
                // connection, so the scalar read back is the id of the row just inserted. The
                // parameter names match OtpDBO properties, which Dapper reads by name.
                string insertSql = @"INSERT INTO otps(country_code,mobile_number,otp,created,expires_on,status)
                                        VALUES(@CountryCode,@MobileNumber,@Otp,@CreatedOn,@ExpiryTime,
                                                    @Status);
                                        SELECT LAST_INSERT_ID();";

                // The connection is opened only after all in-memory preparation, so a failure
                // while generating the OTP never touches the database.
                isOpened = OpenConnection();
                // The new id is written back onto the same object, so the caller receives the
                // stored record with its key.
                otpRequest.Id = _conn.ExecuteScalar<int>(insertSql, otpRequest);

                // Returning inside try is safe for cleanup: the finally block still runs before
                // control leaves the method.
                return otpRequest;
            }
            finally
            {
                // The flag from OpenConnection is passed back so BaseRepo can decide whether this
                // method should close the connection.
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Get the User ID based on the user uid
        /// </summary>
        /// <param name="systemUserUid"></param>
        /// <returns></returns>
        public int GetUserIdByUserUid(string systemUserUid)
        {
            // Same open-flag pattern as CreateOTP.
            bool isOpened = false;
            try
            {
                // Matches only on user_uid, with no status filter, so inactive users are also
                // found.
                string sql = "SELECT id FROM users WHERE user_uid = @systemUserUid";

                var param = new
                {
                    systemUserUid
                };
                isOpened = OpenConnection();
                // FirstOrDefault on an int sequence yields 0 when no row matches, so 0 means "no
                // such user".
                return _conn.Query<int>(sql, param).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Get CompanyId based on OrgId and UserId
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="userId"></param>
        /// <returns></returns>
        public async Task<int> GetCompanyId(int orgId, int? userId)
        {
            // Same open-flag pattern as CreateOTP.
            bool isOpened = false;
            try
            {
                // userId is nullable; under SQL equality a null userId matches no row, so the
                // method then returns 0.
                string getCompanyIdQuery = "SELECT ptw_company_id FROM user_companies WHERE organisation_id = @orgId AND user_id = @userId";

                var param = new
                {
                    orgId,
                    userId
                };
                isOpened = OpenConnection();
                // Returns 0 when the user has no company link in that organisation; with several
                // links, the first row returned wins.
                return (await _conn.QueryAsync<int>(getCompanyIdQuery, param)).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Get CompanyTypeId based on UserId & OrgId 
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="orgId"></param>
        /// <returns></returns>
        public async Task<int> GetCompanyTypeId(int userId, int orgId)
        {
            // Same open-flag pattern as CreateOTP.
            bool isOpened = false;
            try
            {
                // The join keeps only companies whose status and is_active both equal the Active
                // value, so a user linked only to inactive companies yields no row.
                string sql = @"
                                SELECT pc.company_type_id 
                                FROM user_companies puc
                                INNER JOIN ptw_companies pc ON puc.ptw_company_id = pc.id AND
                                    pc.status = @Status AND pc.is_active = @Status
                                WHERE puc.user_id = @userId AND puc.organisation_id = @orgId";

                // The single Status value is bound to both pc.status and pc.is_active in the join.
                var param = new
                {
                    userId,
                    orgId,
                    Status = RecordStatus.Active
                };
                isOpened = OpenConnection();
                // The query reads int? so that a missing row and a null company_type_id both
                // collapse to 0 through the ?? operator.
                return (await _conn.QueryAsync<int?>(sql, param)).FirstOrDefault() ?? 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Get MIMETO module name by ID
        /// </summary>
        /// <param name="mimetoModuleId"></param>
        /// <returns></returns>
        public async Task<string> GetModuleNameById(int mimetoModuleId)
        {
            // status = 1 is written literally here rather than bound from RecordStatus.
            string sql = @"SELECT name 
                     FROM mimeto_modules 
                     WHERE id = @MimetoModuleId AND status = 1";

            // The property name MimetoModuleId matches the @MimetoModuleId placeholder, which is
            // how Dapper binds it.
            var param = new { MimetoModuleId = mimetoModuleId };

            // Returns null when no module row with that id and status exists.
            return await _conn.QueryFirstOrDefaultAsync<string>(sql, param);
        }

        /// <summary>
        /// Gets all the Division (KPI categories) for the tickets module
        /// that are associated with at least one active site.
        /// </summary>
        /// <param name="orgId">The organisation ID to filter the divisions.</param>
        /// <returns>A list of Division for the tickets module.</returns>
        public async Task<List<KpiCategoryResponse>> GetKpiCategoriesForTickets(int mimetoModuleId, int orgId)
        {
            // Same open-flag pattern as CreateOTP.
            bool isOpened = false;
            try
            {
                // A division is returned only if some active site-module link for this module
                // points to it and that site is an active location of the same organisation.
                // DISTINCT is needed because a division linked to several sites would otherwise
                // appear once per site. The EXISTS clause does not reference the outer row, so it
                // acts as an all-or-nothing gate: if the module has no active KPI link, the whole
                // result is empty.
                string sql = @"
                                 SELECT DISTINCT od.id AS Id,
                                                 od.division_name AS Name,
                                                 'tickets' AS ModuleType
                                 FROM organisation_divisions od
                                JOIN site_module_association sma ON sma.module_type_id = od.id
                                        AND sma.module_id = @MimetoModuleId
                                        AND sma.organisation_id = @OrgId
                                        AND sma.status = @Status
                                JOIN incident_locations il ON il.id = sma.site_id
                                 WHERE od.organisation_id = @OrgId
                                   AND od.status = @Status
                                   AND il.organisation_id = @OrgId
                                   AND il.status = @Status
                                   AND il.is_active = @IsActive
                                   AND EXISTS (
                                       SELECT 1
                                       FROM mimeto_modules am
                                       JOIN kpi_mimeto_modules kam ON kam.mimeto_module_id = am.id
                                       WHERE am.id = @MimetoModuleId AND kam.status = 1
                                   )
                                   ORDER BY LOWER(od.division_name);";

                // IsActive and Status are separate parameters because they filter different
                // columns (il.is_active versus the status columns).
                var param = new
                {
                    OrgId = orgId,
                    IsActive = 1,
                    Status = (int)RecordStatus.Active,
                    MimetoModuleId = mimetoModuleId
                };

                // Opened just before the query so the SQL and parameters are fully built first.
                isOpened = OpenConnection();
                var result = await _conn.QueryAsync<KpiCategoryResponse>(sql, param);
                // Materialised into a List; an empty list, never null, comes back when nothing
                // matches.
                return result.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }



        /// <summary>
        /// Gets all the courses (KPI categories) for the training module.
        /// </summary>
        /// <param name="orgId">The organisation ID to filter the courses.</param>
        /// <returns>A list of KPI categories for the training module.</returns>
        public async Task<List<KpiCategoryResponse>> GetKpiCategoriesForTraining(int mimetoModuleId, int orgId)
        {
            // Same open-flag pattern as CreateOTP.
            bool isOpened = false;
            try
            {
                // Unlike the tickets and tasks queries, courses are not filtered through site
                // associations, so no DISTINCT is needed and every active course of the
                // organisation qualifies. The EXISTS clause is the same module-level gate, here
                // using the bound Status rather than a literal. ORDER BY LOWER sorts names without
                // regard to case.
                string sql = @"SELECT c.id AS Id,
                    c.course_name AS Name,
                    'training' AS ModuleType
             FROM courses c
             WHERE c.organisation_id = @OrgId AND c.status = @Status
             AND EXISTS (
                 SELECT 1
                 FROM mimeto_modules am
                 JOIN kpi_mimeto_modules kam ON kam.mimeto_module_id = am.id
                 WHERE am.id = @MimetoModuleId AND kam.status = @Status
             )
             ORDER BY LOWER(c.course_name);";

                // Status is cast to int so the enum is sent as its numeric value for the status
                // comparisons.
                var param = new
                {
                    OrgId = orgId,
                    Status = (int)RecordStatus.Active,
                    MimetoModuleId = mimetoModuleId
                };

                // Same open-flag pattern as CreateOTP.
                isOpened = OpenConnection();
                var result = await _conn.QueryAsync<KpiCategoryResponse>(sql, param);
                // Returns an empty list when the gate fails or no course matches.
                return result.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Gets all the sub-categories (KPI categories) for the tasks module.
        /// </summary>
        /// <param name="orgId">The organisation ID to filter the sub-categories.</param>
        /// <returns>A list of KPI categories for the tasks module.</returns>
        public async Task<List<KpiCategoryResponse>> GetKpiCategoriesForTasks(int mimetoModuleId, int orgId)
        {
            // Same open-flag pattern as CreateOTP.
            bool isOpened = false;
            try
            {
                // Same shape as the tickets query, but over task_categories. Categories whose
                // created_source is 'System' are excluded, so only categories created by other
                // sources are offered. DISTINCT again removes duplicates caused by one category
                // being linked to several sites.
                string sql = @"
                                  SELECT DISTINCT tc.id AS Id,
                                                  tc.name AS Name,
                                                  'tasks' AS ModuleType
                                  FROM task_categories AS tc
                                JOIN site_module_association sma ON sma.module_type_id = tc.id
                                        AND sma.module_id = @MimetoModuleId
                                        AND sma.organisation_id = @OrgId
                                        AND sma.status = @Status
                                JOIN incident_locations il ON il.id = sma.site_id
                                  WHERE tc.organisation_id = @OrgId
                                    AND tc.status = @Status
                                    AND tc.created_source != 'System'
                                    AND il.organisation_id = @OrgId
                                    AND il.status = @Status
                                    AND il.is_active = @IsActive
                                    AND EXISTS (
                                        SELECT 1
                                        FROM mimeto_modules am
                                        JOIN kpi_mimeto_modules kam ON kam.mimeto_module_id = am.id
                                        WHERE am.id = @MimetoModuleId AND kam.status = @Status
                                    )
                                    ORDER BY LOWER(tc.name);";


                // Parameter names must match the @OrgId, @IsActive, @Status and @MimetoModuleId
                // placeholders exactly for Dapper to bind them.
                var param = new
                {
                    OrgId = orgId,
                    IsActive = 1,
                    Status = (int)RecordStatus.Active,
                    MimetoModuleId = mimetoModuleId
                };

                // Same open-flag pattern as CreateOTP.
                isOpened = OpenConnection();
                var result = await _conn.QueryAsync<KpiCategoryResponse>(sql, param);
                // Returns an empty list when nothing matches.
                return result.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Get CompanyName & ShortCode for the consolidated report
        /// </summary>
        /// <param name="companyId"></param>
        /// <param name="orgId"></param>
        /// <returns></returns>
        public async Task<UserDBO> GetCompanyDetails(int companyId, int orgId)
        {
            // Same open-flag pattern as CreateOTP.
            bool isOpened = false;
            try
            {
                // Only CompanyName and ShortCode are selected, so the returned UserDBO has only
                // those two properties filled. The company must be active on both status columns
                // and belong to the given organisation.
                string sql = @"
            SELECT company_name AS CompanyName, short_code AS ShortCode 
            FROM ptw_companies 
            WHERE id = @companyId AND
                  status = @Status AND
                  is_active = @Status AND
                  organisation_id = @orgId";

                // Status is bound to both status and is_active in the WHERE clause.
                var param = new
                {
                    companyId,
                    orgId,
                    Status = RecordStatus.Active
                };
                isOpened = OpenConnection();
                // Returns null when the company is missing, inactive or in another organisation.
                return (await _conn.QueryAsync<UserDBO>(sql, param)).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Selects userId based on email and password
        /// </summary>
        /// <param name="email"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public DashBoardUserDBO GetDashBoardUserFromEmailPswd(string email, string password)
        {
            // Same open-flag pattern as CreateOTP; user is declared outside try so it can be
            // returned after the finally block.
            bool isOpened = false;
            DashBoardUserDBO user = null;
            try
            {
                // The lookup is by email only; the stored password value is fetched so it can be
                // checked in code rather than in SQL.
                string sql = @"SELECT u.user_id as UserId, 
                                        u.password as Password,
                                        u.email as Email,
                                        u.name as Name 
                                    from dashboard_users as u
                                WHERE email=@email";

                var param = new
                {
                    email,

                };
                isOpened = OpenConnection();
                // With duplicate emails, only the first row returned is considered.
                user = _conn.Query<DashBoardUserDBO>(sql, param).FirstOrDefault();
                //Check for the password
                if (user != null)
                {
                    // PasswordHelper.VerifyPassword compares the supplied password with the stored
                    // value; on mismatch the user is discarded.
                    if (!PasswordHelper.VerifyPassword(password, user.Password))
                    {
                        // An unknown email and a wrong password both end as null, so the caller
                        // cannot tell them apart.
                        user = null;
                    }
                }
            }
            finally
            {
                CloseConnection(isOpened);
            }

            // Returned after the finally block has closed the connection.
            return user;
        }

        /// <summary>
        /// Selects userId based on email and password
        /// </summary>
        /// <param name="email"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public UserDBO GetUserIDByEmailPassword(string email, string password)
        {
            // Same open-flag pattern as CreateOTP, with the result held outside try.
            bool isOpened = false;
            UserDBO user = null;
            try
            {
                // Reads from user_logins, and maps user_id into Id, so the Id returned is the user
                // id, not the login row id.
                string sql = @"SELECT u.user_id as Id, u.password as Password,u.email as Email from user_logins as u
                                WHERE email=@email";

                var param = new
                {
                    email,

                };
                isOpened = OpenConnection();
                // Only the first row for the email is checked.
                user = _conn.Query<UserDBO>(sql, param).FirstOrDefault();
                //Check for the password
                if (user != null)
                {
                    // A login without a stored password is rejected before VerifyPassword is
                    // called; the finally block still runs on this early return.
                    if (user.Password == null) { user = null; return user; }
                    // A password that does not verify also yields null.
                    if (!PasswordHelper.VerifyPassword(password, user.Password))
                    {
                        user = null;
                    }
                }
            }
            finally
            {
                CloseConnection(isOpened);
            }

            // Non-null only when the email exists and the password verified.
            return user;
        }

        /// <summary>
        /// Selects userId based on email 
        /// </summary>
        /// <param name="email"></param>
        /// <returns></returns>
        public UserDBO GetUserIDByEmail(string email)
        {
            // Same open-flag pattern as CreateOTP.
            bool isOpened = false;
            try
            {
                // Returns the stored password value and role along with the id; no status filter
                // is applied, so inactive users are also returned.
                string sql = @"SELECT u.id as Id, u.display_name as DisplayName, u.password as Password,
                                 u.role_id as Role, u.email as Email
                                 from users as u
                                 WHERE email=@email";

                var param = new
                {
                    email,
                };
                isOpened = OpenConnection();
                // Null when no user has that email; the first row wins on duplicates.
                return _conn.Query<UserDBO>(sql, param).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Selects userId based on mobileNumber 
        /// </summary>
        /// <param name="mobileNumber"></param>
        /// <returns></returns>
        public UserDBO GetUserByMobileNumberAndCountrycode(string mobileNumber, string countryCode)
        {
            // Same open-flag pattern as CreateOTP.
            bool isOpened = false;
            try
            {
                StringBuilder sql = new StringBuilder();
                // The number may match either the mobile or the WhatsApp column, and the country
                // code either of its two columns, checked independently; so a mobile-number match
                // paired with a WhatsApp country-code match also qualifies. TRIM on both sides
                // makes stray spaces in stored or supplied codes irrelevant.
                sql.Append(@"SELECT u.id as Id, 
                            u.first_name as FirstName,
                            u.last_name as LastName,
                            u.display_name as DisplayName,
                            u.role_id as Role,
                            u.email as Email,
                            u.mobile_number as MobileNumber
                            FROM users AS u
                            WHERE 
                                (
                                    u.mobile_number = @MobileNumber
                                    OR u.whatsapp_number = @MobileNumber
                                )
                                AND (
                                    TRIM(u.country_code) = TRIM(@CountryCode)
                                    OR TRIM(u.whatsapp_country_code) = TRIM(@CountryCode)
                                )
                                AND u.status = @Status;
                        ");

                // Status is cast to int so the enum is compared numerically with u.status.
                var param = new
                {
                    CountryCode = countryCode,
                    MobileNumber = mobileNumber,
                    Status = (int)RecordStatus.Active
                };

                // Same open-flag pattern as CreateOTP.
                isOpened = OpenConnection();
                // Only active users are considered; the first match is returned, or null.
                return _conn.Query<UserDBO>(sql.ToString(), param).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Gets the user details using emailId or mobile (used for checking uniqueness among users)
        /// </summary>
        /// <param name="email"></param>
        /// <param name="mobile"></param>
        /// <param name="countryId"></param>
        /// <returns></returns>
        public UserDBO GetUserByEmailOrMobileOrUid(string email, string mobile, int countryId, string uid = null, string userId=null)
        {
            // Same open-flag pattern as CreateOTP.
            bool isOpened = false;
            try
            {
                StringBuilder sql = new StringBuilder();
                // The base query selects only active users; each non-empty argument below adds one
                // more AND condition, so all supplied criteria must match together.
                sql.Append(@"SELECT u.id as Id, 
                            u.first_name as FirstName,
                            u.last_name as LastName,
                            u.display_name as DisplayName,
                            u.role_id as Role,
                            u.email as Email,
                            u.mobile_number as MobileNumber
                            FROM users as u WHERE u.status = 1");

                // An empty or null email adds no email condition.
                if (!string.IsNullOrEmpty(email))
                {
                    sql.Append(" AND (u.email = @email)");
                }

                if (!string.IsNullOrEmpty(mobile))
                {
                    // The mobile match also accepts users with no country set (NULL or 0), so a
                    // number saved without a country still collides with the same number under any
                    // country. The embedded line breaks are only whitespace inside the SQL.
                    sql.Append(" AND u.mobile_number = @mobile \r\n                    AND (u.country_id = @countryId \r\n                         OR u.country_id IS NULL \r\n                         OR u.country_id = 0)");

                }

                // Narrows to the user with this uid when one is given.
                if (!string.IsNullOrEmpty(uid))
                {
                    sql.Append(" AND u.user_uid = @uid");
                }
                // Excludes the given user id, so a user being edited is not found as a duplicate
                // of itself; userId is a string compared with the numeric id column.
                if (!string.IsNullOrEmpty(userId))
                {
                    sql.Append(" AND u.id != @userId");
                }

                // Every argument is always bound, even when its condition was not appended; unused
                // parameters do not change the query.
                var param = new
                {
                    email,
                    mobile,
                    countryId,
                    uid,
                    userId,
                };

                // With every optional argument empty, the query reduces to the status filter and
                // returns the first active user.
                isOpened = OpenConnection();
                return _conn.Query<UserDBO>(sql.ToString(), param).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Selects orgId based on the tenantId
        /// </summary>
        /// <param name="tenantId"></param>
        /// <returns></returns>
        public int GetOrgIdByTenantId(string tenantId)
        {
            // Same open-flag pattern as CreateOTP.
            bool isOpened = false;
            try
            {
                // Only an active organisation (status = 1) is matched.
                string sql = @"SELECT id FROM organisations WHERE tenant_id = @tenantId AND status = 1;";

                var param = new
                {
                    tenantId
                };
                isOpened = OpenConnection();
                // Returns 0 when no active organisation has that tenant id.
                return _conn.Query<int>(sql, param).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Gets the User Login Record based on userId and organisationId
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="orgId"></param>
        /// <returns></returns>
        public UserLoginDBO GetUserLoginRecordByEmail(int userId, int? orgId = default(int?))
        {
            // Same open-flag pattern as CreateOTP.
            bool isOpened = false;
            try
            {
                // Despite the method name, the lookup is by user_id. The MySQL <=> operator is
                // null-safe equality, so a null orgId matches login rows whose organisation_id is
                // NULL instead of matching nothing.
                string sql = @"SELECT u.id as Id, 
                                        u.user_id as UserId,
                                        u.organisation_id as OrganisationId,
                                        u.password as Password,
                                        u.email as Email,
                                        u.user_uid as UserUid,
                                        u.app_password as AppPassword
                                    from user_logins as u
                                    WHERE user_id=@userId AND u.organisation_id <=> @orgId
                                    LIMIT 1";

                // orgId defaults to null, which, through <=>, selects the login with no
                // organisation.
                var param = new
                {
                    userId,
                    orgId
                };
                isOpened = OpenConnection();
                // LIMIT 1 plus FirstOrDefault gives one record or null.
                return _conn.Query<UserLoginDBO>(sql, param).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Gets user login detail using user uid.
        /// </summary>
        /// <param name="userUid">User uid</param>
        public UserDBO GetUserLoginDetailsByUid(string userUid, int orgId)
        {
            // Same open-flag pattern as CreateOTP.
            bool isOpened = false;
            try
            {
                // The login row must belong to the organisation; the membership and organisation
                // joins are LEFT joins, so a user without an active membership is still returned,
                // with OrganisationId and OrganisationName null. COALESCE prefers the login email
                // and falls back to the user email. ORDER BY uo.id picks the earliest membership
                // row when several match.
                string sql = @"SELECT u.id as Id,
                                        u.display_name as DisplayName,
                                        COALESCE(ul.email, u.email) as Email,
                                        u.country_code as CountryCode,
                                        u.mobile_number as MobileNumber,
                                        ul.user_uid as UserUid,
                                        o.id as OrganisationId,
                                        o.organisation_name as OrganisationName
                                 FROM users u
                                 JOIN user_logins ul ON ul.user_id = u.id
                                 LEFT JOIN user_organisation uo ON uo.user_id = u.id
                                                               AND uo.organisation_id = @OrgId
                                                               AND uo.is_active = 1
                                                               AND uo.status = 1
                                 LEFT JOIN organisations o ON o.id = uo.organisation_id
                                                          AND o.status = 1
                                 WHERE ul.user_uid = @userUid
                                   AND u.status = 1
                                   AND ul.organisation_id = @OrgId
                                 ORDER BY uo.id ASC
                                 LIMIT 1;";

                // OrgId is bound once and used both in the membership join and in the login
                // filter.
                var param = new
                {
                    userUid,
                    OrgId = orgId,
                };
                isOpened = OpenConnection();
                // Null when the uid has no active user with a login in that organisation.
                return _conn.Query<UserDBO>(sql, param).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Inserts a password reset request or challenge for later completion.
        /// </summary>
        /// <param name="passwordReset">Password reset record to persist.</param>
        /// <returns>Number of affected rows.</returns>
        public int InsertPasswordResetToken(PasswordResetTokenDBO passwordReset)
        {
            // Same open-flag pattern as CreateOTP.
            bool isOpened = false;
            try
            {
                // Every column is bound from a PasswordResetTokenDBO property of the same name, so
                // the caller must fill status, expiry and audit fields before calling.
                string sql = @"INSERT INTO password_reset_tokens
                                    (user_id, org_id, organisation_name, reset_status, notification_medium, token, expires_on, reset_on, created_on, modified_on, created_by, modified_by, status)
                                 VALUES
                                    (@UserId, @OrgId, @OrganisationName, @ResetStatus, @NotificationMedium, @Token, @ExpiresOn, @ResetOn, @CreatedOn, @ModifiedOn, @CreatedBy, @ModifiedBy, @Status)";

                isOpened = OpenConnection();
                // Execute returns the affected-row count, 1 when the row was inserted.
                return _conn.Execute(sql, passwordReset);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Gets a valid password reset challenge by token.
        /// </summary>
        /// <param name="token">Password reset token.</param>
        /// <returns>Matching password reset record.</returns>
        public PasswordResetTokenDBO GetValidPasswordResetByToken(string token)
        {
            // Same open-flag pattern as CreateOTP.
            bool isOpened = false;
            try
            {
                // A token is valid only while it is pending, active and its expires_on is later
                // than UTC_TIMESTAMP(); expiry is checked by the database clock in UTC. Once
                // CompletePasswordReset has run, the token no longer matches.
                string sql = @"SELECT id as Id,
                                        user_id as UserId,
                                        org_id as OrgId,
                                        organisation_name as OrganisationName,
                                        reset_status as ResetStatus,
                                        notification_medium as NotificationMedium,
                                        token as Token,
                                        expires_on as ExpiresOn,
                                        reset_on as ResetOn,
                                        created_on as CreatedOn,
                                        modified_on as ModifiedOn,
                                        created_by as CreatedBy,
                                        modified_by as ModifiedBy,
                                        status as Status
                                 FROM password_reset_tokens
                                 WHERE token = @token
                                   AND reset_status = @PendingStatus
                                   AND status = @ActiveStatus
                                   AND expires_on > UTC_TIMESTAMP()
                                 LIMIT 1";

                // Both enums are cast to int to compare with the numeric reset_status and status
                // columns.
                var param = new
                {
                    token,
                    PendingStatus = (int)PasswordResetStatus.Pending,
                    ActiveStatus = (int)RecordStatus.Active
                };

                isOpened = OpenConnection();
                // Null when the token is unknown, already completed, inactive or expired.
                return _conn.Query<PasswordResetTokenDBO>(sql, param).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Looks up an active reset record by token without checking reset_status or expiry, so
        /// completed and expired tokens are returned too; callers must inspect ResetStatus and
        /// ExpiresOn themselves.
        /// </summary>
        public PasswordResetTokenDBO GetPasswordResetByToken(string token)
        {
            // Same open-flag pattern as CreateOTP.
            bool isOpened = false;
            try
            {
                string sql = @"SELECT id as Id,
                                        user_id as UserId,
                                        org_id as OrgId,
                                        organisation_name as OrganisationName,
                                        reset_status as ResetStatus,
                                        notification_medium as NotificationMedium,
                                        token as Token,
                                        expires_on as ExpiresOn,
                                        reset_on as ResetOn,
                                        created_on as CreatedOn,
                                        modified_on as ModifiedOn,
                                        created_by as CreatedBy,
                                        modified_by as ModifiedBy,
                                        status as Status
                                 FROM password_reset_tokens
                                 WHERE token = @token
                                   AND status = @ActiveStatus
                                 LIMIT 1";

                // Only the active-status filter is bound here.
                var param = new
                {
                    token,
                    ActiveStatus = (int)RecordStatus.Active
                };

                isOpened = OpenConnection();
                // Null only when no active record has that token.
                return _conn.Query<PasswordResetTokenDBO>(sql, param).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Marks a password reset challenge as completed for the authenticated user.
        /// </summary>
        /// <param name="passwordResetId">Password reset record ID.</param>
        /// <param name="userId">Authenticated user ID.</param>
        /// <returns>Number of affected rows.</returns>
        public int CompletePasswordReset(int passwordResetId, int userId)
        {
            // Same open-flag pattern as CreateOTP.
            bool isOpened = false;
            try
            {
                // The WHERE clause requires the record to belong to userId and still be pending,
                // so the update runs at most once: a second call, or a call with a different user,
                // changes no row. reset_on and modified_on take the database UTC time.
                string sql = @"UPDATE password_reset_tokens
                                 SET reset_status = @completedStatus,
                                     reset_on = UTC_TIMESTAMP(),
                                     modified_on = UTC_TIMESTAMP(),
                                     modified_by = @userId
                                 WHERE id = @passwordResetId
                                   AND user_id = @userId
                                   AND reset_status = @pendingStatus
                                   AND status = @activeStatus";

                // userId is used both as the ownership check and as modified_by.
                var param = new
                {
                    passwordResetId,
                    completedStatus = (int)PasswordResetStatus.Completed,
                    pendingStatus = (int)PasswordResetStatus.Pending,
                    activeStatus = (int)RecordStatus.Active,
                    userId
                };

                isOpened = OpenConnection();
                // Returns 1 when the reset was completed, 0 when the record was missing, not
                // pending, inactive or owned by another user.
                return _conn.Execute(sql, param);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        ///  Gets settings for specific organisation using orgId
        /// </summary>
        /// <param name="orgId">organisationId</param>
        /// <returns></returns>
        public OrganisationSettings GetOrganisationSettingsByOrgId(int orgId)
        {
            // Same open-flag pattern as CreateOTP.
            bool isOpened = false;
            try
            {
                // additional_settings is read as a raw string into AdditionalSettingsJson; no
                // parsing happens in this query.
                string sql = @"SELECT os.id as Id,
                                        os.user_consent_required AS IsConsentRequired,
                                        os.additional_settings as AdditionalSettingsJson
                                FROM organisation_settings os 
                                WHERE os.organisation_id = @orgId";

                var param = new
                {
                    orgId
                };
                isOpened = OpenConnection();
                // QueryFirstOrDefault returns null when the organisation has no settings row.
                var result = _conn.QueryFirstOrDefault<OrganisationSettings>(sql, param);

                return result;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Selects userId based on mobileNumber 
        /// </summary>
        /// <param name="mobile"></param>
        /// <param name="countryId"></param>
        /// <returns></returns>
        public UserDBO GetUserIDByMobileNumber(string mobile, int countryId)
        {
            // Same open-flag pattern as CreateOTP.
            bool isOpened = false;
            try
            {
                // Matches the number together with the exact country_id among active users; unlike
                // GetUserByEmailOrMobileOrUid, users with no country set do not match.
                string sql = @"SELECT u.id as Id,u.mobile_number as MobileNumber from users as u
                                WHERE u.mobile_number=@mobile AND u.country_id=@countryId AND u.status=1";

                var param = new
                {
                    mobile,
                    countryId
                };
                isOpened = OpenConnection();
                // Null when no active user matches.
                return _conn.Query<UserDBO>(sql, param).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }

        }

        /// <summary>
        /// Selects userId based on mobileNumber 
        /// </summary>
        /// <param name="mobile"></param>
        /// <param name="countryCode"></param>
        /// <returns></returns>
        public UserDBO GetUserIDByMobileNumber(string mobile, string countryCode)
        {
            // Same open-flag pattern as CreateOTP.
            bool isOpened = false;
            try
            {
                // Resolves the country through countries.phone_code rather than an id, so users
                // whose country_id has no countries row are never found.
                string sql = @"SELECT u.id as Id,u.mobile_number as MobileNumber,u.display_name as DisplayName 
								from users as u
                                join countries as c on u.country_id=c.id
                                WHERE u.mobile_number=@mobile and c.phone_code=@countryCode and u.status=1";

                var param = new
                {
                    mobile,
                    countryCode
                };
                isOpened = OpenConnection();
                // Null when no active user matches.
                return _conn.Query<UserDBO>(sql, param).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }

        }

        /// <summary>
        /// Selects status if user exists based on userId
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        public bool CheckIfUserExists(int userId, bool onlyPortalUser = false)
        {
            // Same open-flag pattern as CreateOTP.
            bool isOpened = false;
            try
            {
                // count(*) > 0 makes MySQL return a single 0/1 value, which Dapper reads as bool;
                // membership must be active.
                string sql = @"select count(*) > 0 as user_exist 
                                    from user_organisation as u
                                    WHERE u.user_id=@userId and u.is_active=1";
                if (onlyPortalUser)
                {
                    // The role condition is appended only when onlyPortalUser is true.
                    sql += " and role_id=@roleId";
                }

                // roleId is always bound as 2, but it affects the query only when the role clause
                // above was appended.
                var param = new
                {
                    userId,
                    roleId = 2
                };
                isOpened = OpenConnection();
                // True when at least one matching active membership row exists.
                return _conn.Query<bool>(sql, param).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }


        /// <summary>
        /// Gets if a mobile number is already used by a user other than current
        /// </summary>
        /// <param name="mobile"></param>
        /// <param name="countryId"></param>
        /// <returns></returns>
        public bool CheckIfMobileNumberIsUnique(int userId, string mobile, int? countryId)
        {
            // Same open-flag pattern as CreateOTP.
            bool isOpened = false;
            try
            {
                // Returns true when another active user already has this mobile and country_id, so
                // true means the number is taken. A null countryId never satisfies SQL equality,
                // so the result is then false.
                string sql = @"select count(*) > 0 as user_exist 
                                    from users as u
                                    WHERE u.mobile_number=@mobile and u.country_id=@countryId and u.id!=@userId and u.status=1";

                var param = new
                {
                    mobile,
                    countryId,
                    userId
                };
                // Same open-flag pattern as CreateOTP.
                isOpened = OpenConnection();

                // The count query always yields one row, so FirstOrDefault reads that boolean.
                return _conn.Query<bool>(sql, param).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Selects status if user exists based on mobile number and email
        /// </summary>
        /// <param name="mobile"></param>
        /// <param name="emailId"></param>
        /// <returns></returns>
        public bool CheckIfMobileNumberEmailIsUnique(string mobile, string countryCode, string emailId, int userId = 0)
        {
            // Same open-flag pattern as CreateOTP.
            bool isOpened = false;
            try
            {
                // Returns true when any active user matches either the mobile with country code or
                // the email, so true means a conflict exists.
                string sql = @"select count(*) > 0 as user_exist 
                                    from users as u ";

                // A non-zero userId excludes that user from both branches, so editing a user does
                // not conflict with their own record.
                if (userId != 0)
                {
                    sql += " WHERE (u.mobile_number=@mobile and u.country_code=@countryCode and u.id!=@userId and u.status=1) or (u.email=@emailId and u.id!=@userId and u.status=1) ";
                }
                else
                {
                    // With userId 0, every active user is checked, as for a new registration.
                    sql += " WHERE (u.mobile_number=@mobile and u.country_code=@countryCode and u.status=1) or (u.email=@emailId and u.status=1)";
                }

                // userId is bound in both cases; it only takes effect in the first form of the
                // WHERE clause.
                var param = new
                {
                    mobile,
                    emailId,
                    countryCode,
                    userId
                };

                // Same open-flag pattern as CreateOTP.
                isOpened = OpenConnection();
                // One boolean row comes back from the count, read through FirstOrDefault.
                return _conn.Query<bool>(sql, param).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
    }//end of class
}//end of namespace

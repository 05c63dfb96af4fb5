/*
 * Reads and writes user-related rows in a MySQL-style database through Dapper: one-time passwords,
 * user inserts, permit-to-work job designations and company links, and single, bulk and filtered
 * user lists. Every public method follows the same pattern: it keeps the flag returned by
 * OpenConnection on the inherited _conn and hands it to CloseConnection in a finally block, so the
 * close step runs whether the query succeeds or throws. The insert methods first fill audit
 * fields, status and display name on the passed UserDBO, then run an INSERT plus SELECT
 * LAST_INSERT_ID() batch and pass the new id to UpdateOwnerId. The list queries are assembled in a
 * StringBuilder from filter values, with optional search, sorting and LIMIT paging whose total
 * comes from FOUND_ROWS.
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
        #region public methods
        /// <summary>
        /// Looks up an active OTP (status 1) matching country code, mobile number and code, and
        /// returns null when none matches. The query does not compare expires_on with the current
        /// time, so ExpiryTime is returned for the caller to check. If several active rows match,
        /// FirstOrDefault takes the first one the database returns.
        /// </summary>
        public OtpDBO GetOTPDetails(string countryCode, string mobileNumber, string otp)
        {
            bool _isOpened = false;
            try
            {
                // Column aliases match the OtpDBO property names so Dapper can map each row by
                // name.
                const string qry = @"SELECT o.id as Id,
                                    o.expires_on as ExpiryTime,
                                    o.status as Status
                                    from otps as o
                                WHERE o.country_code=@countryCode AND o.mobile_number=@mobileNumber AND
                                        o.otp=@otp AND o.status=1";
                var parameter = new { countryCode, mobileNumber, otp };
                _isOpened = OpenConnection();
                return _conn.Query<OtpDBO>(qry, parameter).FirstOrDefault();
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }
        /// <summary>
        /// Retires one OTP by id by setting its status to 0 and its expiry to the current UTC time.
        /// It returns the affected-row count, which is 0 when no row has that id.
        /// </summary>
        public int DeactivateOTP(int id)
        {
            bool _isOpened = false;
            try
            {
                // UTC is used so the stored expiry is comparable with other UTC timestamps written
                // by this repository, such as CreatedOn.
                var currentTime = DateTime.UtcNow;
                const string qry = @"UPDATE otps o
                                    SET o.Status = 0,
                                        o.expires_on=@currentTime
                                WHERE o.id=@id";
                var parameter = new { id, currentTime };
                _isOpened = OpenConnection();
                return _conn.Execute(qry, parameter);
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }
        /// <summary>
        /// Retires every still-active OTP for one country code and mobile number in a single
        /// update. The Status=1 condition leaves already-retired rows and their original expiry
        /// untouched. The return value is the number of OTPs that were active, so 0 means there was
        /// nothing to retire.
        /// </summary>
        public int DeactivateOtps(string countryCode, string mobileNumber)
        {
            bool _isOpened = false;
            try
            {
                var currentTime = DateTime.UtcNow;
                const string qry = @"UPDATE otps o
                                    SET o.Status = 0,
                                        o.expires_on=@currentTime
                                WHERE o.Status=1 AND o.country_code=@countryCode AND o.mobile_number=@mobileNumber";
                var parameter = new { countryCode, mobileNumber, currentTime };
                _isOpened = OpenConnection();
                return _conn.Execute(qry, parameter);
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        /// <summary>
        /// Creates a user from a minimal set of contact and address fields and returns the new
        /// auto-increment id. Before the insert it sets CreatedOn and ModifiedOn to the same UTC
        /// instant, sets Status to Active, defaults a null Role to Subscriber and derives
        /// DisplayName.
        /// </summary>
        public int InsertUser(UserDBO userDetails)
        {
            bool _isOpened = false;
            try
            {
                userDetails.CreatedOn = DateTime.UtcNow;
                // Copying CreatedOn rather than reading the clock again keeps both timestamps
                // identical on a new row.
                userDetails.ModifiedOn = userDetails.CreatedOn;
                userDetails.Status = RecordStatus.Active;
                if (userDetails.Role == null)
                {
                    userDetails.Role = Role.Subscriber;
                }
                // Must run before the insert because @DisplayName is read from userDetails when
                // the query executes.
                SetDisplayName(userDetails);
                // The batch returns no rows from the INSERT, so ExecuteScalar yields the value of
                // the trailing SELECT. LAST_INSERT_ID is scoped to the connection, which is why
                // both statements go in one call on the same _conn.
                const string qry = @"INSERT INTO users(country_id,mobile_number,first_name,last_name,father_name,display_name,country_code,
                                                   created,modified,status,email,address,pincode,country,city,whatsapp_country_code,whatsapp_country_id,whatsapp_number,user_uid)
                                        VALUES(@CountryId,@MobileNumber,@FirstName,@LastName,@FatherName,@DisplayName,@CountryCode,
                                                    @CreatedOn,@ModifiedOn,@Status,@Email,@Address,@Pincode,@Country,@City,@WhatsAppCountryCode,@WhatsAppCountryId,@WhatsAppNumber,@UserUid);
                                        SELECT LAST_INSERT_ID();";
                _isOpened = OpenConnection();
                // Convert.ToInt32 is needed because the driver returns LAST_INSERT_ID as a wider
                // numeric type, not an int.
                int userId = Convert.ToInt32(_conn.ExecuteScalar(qry, userDetails));
                // Runs while this method's connection is still open, so UpdateOwnerId receives the
                // id generated just before it.
                UpdateOwnerId(userId);
                return userId;
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        /// <summary>
        /// Inserts a user with login-related fields (password, azure_user_id, user_uid) and returns
        /// the new id, following the same timestamp, status, display-name and LAST_INSERT_ID steps
        /// as InsertUser. Unlike InsertUser it does not default Role, and it omits father_name,
        /// pincode, country and city from the column list.
        /// </summary>
        public int InsertAllTypeUser(UserDBO userDetails)
        {
            bool _isOpened = false;
            try
            {
                userDetails.CreatedOn = DateTime.UtcNow;
                userDetails.ModifiedOn = userDetails.CreatedOn;
                userDetails.Status = RecordStatus.Active;

                // Only a non-blank password is hashed. A null or whitespace-only value is inserted
                // as given, so such an account stores no hash.
                if (!string.IsNullOrWhiteSpace(userDetails.Password))
                {
                    userDetails.Password = PasswordHelper.HashPassword(userDetails.Password);
                }

                SetDisplayName(userDetails);

                const string qry = @"INSERT INTO users(country_id,mobile_number,whatsapp_number,first_name,last_name,display_name,country_code,
                                                   created,modified,status,email,address,whatsapp_country_code,whatsapp_country_id,user_uid,password,azure_user_id)
                                        VALUES(@CountryId,@MobileNumber,@WhatsAppNumber,@FirstName,@LastName,@DisplayName,@CountryCode,
                                                    @CreatedOn,@ModifiedOn,@Status,@Email,@Address,@WhatsAppCountryCode,@WhatsAppCountryId,@UserUid,@Password,@AzureUserId);
                                        SELECT LAST_INSERT_ID();";


                _isOpened = OpenConnection();
                int userId = Convert.ToInt32(_conn.ExecuteScalar(qry, userDetails));
                UpdateOwnerId(userId);
                return userId;
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }
        /// <summary>
        /// Superset of InsertAllTypeUser: it adds father_name and the employment fields (emergency
        /// contact, employee number, reporting manager, joining and birth dates, department,
        /// gender, designation). The password hashing, display name, timestamps and id retrieval
        /// are the same.
        /// </summary>
        public int InsertAllUserType(UserDBO userDetails)
        {
            bool _isOpened = false;
            try
            {
                userDetails.CreatedOn = DateTime.UtcNow;
                userDetails.ModifiedOn = userDetails.CreatedOn;
                userDetails.Status = RecordStatus.Active;

                if (!string.IsNullOrWhiteSpace(userDetails.Password))
                {
                    userDetails.Password = PasswordHelper.HashPassword(userDetails.Password);
                }

                SetDisplayName(userDetails);

                // Every @Name placeholder must match a UserDBO property name, because Dapper reads
                // parameter values from the object's properties.
                const string requiredQuery = @"
                    INSERT INTO users
                    (
                        country_id,mobile_number,whatsapp_number,first_name,last_name,father_name,display_name,
                        country_code, created,modified,status,email,address,whatsapp_country_code,
                        whatsapp_country_id,user_uid,password,azure_user_id,emergency_contact_name,
                        emergency_contact_number,employee_number,reporting_manager,date_of_joining,
                        date_of_birth,department,gender,designation_id
                    )
                    VALUES
                    (
                        @CountryId,@MobileNumber,@WhatsAppNumber,@FirstName,@LastName,@FatherName,@DisplayName,
                        @CountryCode,@CreatedOn,@ModifiedOn,@Status,@Email,@Address,
                        @WhatsAppCountryCode,@WhatsAppCountryId,@UserUid,@Password,@AzureUserId,
                        @EmergencyContactName,@EmergencyContactNumber,@EmployeeNumber,
                        @ReportingManager,@DateOfJoining,@DateOfBirth,@Department,@Gender,
                        @DesignationId
                    );
                    SELECT LAST_INSERT_ID();";

                _isOpened = OpenConnection();

                int userId = Convert.ToInt32(
                    _conn.ExecuteScalar(requiredQuery, userDetails));

                UpdateOwnerId(userId);
                return userId;
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        /// <summary>
        /// Replaces a user's permit-to-work job designations within one organisation: it deletes
        /// all existing rows for that user and organisation, then inserts one row per id in the
        /// list. A null list is treated as empty, so the call then only clears the user's
        /// designations. The return value is the list count, so duplicate ids are counted and each
        /// is sent as its own insert.
        /// </summary>
        public int UpdatePermitToWorkRecord(int userId, List<int> PTWJobDesignationIds,int orgId)
        {
            bool isOpened = false;
            try
            {
                const string deleteQry = @"DELETE FROM ptw_user_job_designations WHERE user_id = @userId AND organisation_id = @orgId;";
                isOpened = OpenConnection();
                // The delete runs before the inserts; reversing the order would remove the rows
                // just added.
                _conn.Execute(deleteQry, new { userId,orgId });
                if (PTWJobDesignationIds == null)
                {
                    PTWJobDesignationIds = new List<int>();
                }
                foreach (var Ids in PTWJobDesignationIds)
                {
                    const string insertQry = @"INSERT INTO ptw_user_job_designations(user_id, job_designation_id, organisation_id)
                                   VALUES(@userId, @jobDesignationId, @orgId);";
                    var parameter = new { userId, jobDesignationId = Ids, orgId };
                    // OpenConnection is called again on each pass, and isOpened stays true once any
                    // call opened the connection, which is what the finally block uses to decide whether to close.
                    isOpened |= OpenConnection();
                    _conn.Execute(insertQry, parameter);
                }
                // Counts the ids sent, not rows reported by Execute; for ids [4, 9] it returns 2
                // whatever the inserts reported.
                return PTWJobDesignationIds.Count;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Adds one user_companies row linking a user, an organisation and a permit-to-work
        /// company. The row count from Execute is discarded.
        /// </summary>
        public void InsertCompanyRecord(int? userId, int? OrganisationId,int CompanyId)
        {
            bool isOpened = false;
            try

            {
                // A null userId or OrganisationId is sent as SQL NULL in the inserted row.
                const string qry = @"INSERT INTO user_companies(user_id,organisation_id,ptw_company_id)
                                        VALUES(@userId,@OrganisationId,@CompanyId);";
                var parameter = new { userId, OrganisationId,CompanyId };
                isOpened = OpenConnection();
                _conn.Execute(qry, parameter);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Changes the company for an existing user and organisation link. When no row matches,
        /// nothing changes and no error is raised, because the count from Execute is discarded. A
        /// null userId or OrganisationId compares with = and matches no row.
        /// </summary>
        public void UpdateCompanyRecord(int? userId, int? OrganisationId, int? CompanyId)
        {
            bool isOpened = false;
            try
            {
                const string qry = @"UPDATE user_companies u
                                        SET u.ptw_company_id=@CompanyId
                                    WHERE u.user_id=@userId AND u.organisation_id=@OrganisationId";
                var parameter = new { userId, OrganisationId, CompanyId };
                isOpened = OpenConnection();
                _conn.Execute(qry, parameter);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Returns the job designation ids stored for a user within one organisation, or an empty
        /// list when none exist. The finally block runs only after the awaited query completes, so
        /// the connection stays open for the whole asynchronous read.
        /// </summary>
        public async Task<List<int>> GetJobDesignations(int userId,int orgId)
        {
            bool isOpened = false;
            try
            {
                const string qry = @"SELECT job_designation_id 
                         FROM ptw_user_job_designations 
                         WHERE user_id = @userId AND organisation_id = @orgId";

                isOpened = OpenConnection();
                var result = await _conn.QueryAsync<int>(qry, new { userId,orgId });
                return result.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }


        /// <summary>
        /// Overwrites a user's first name, last name and display name and returns the affected-row
        /// count. The display name is rebuilt from the two names, and becomes an empty string when
        /// both are blank.
        /// </summary>
        public int UpdateUserFirstLast(string firstName, string lastName,int userId)
        {
            bool _isOpened = false;
            try
            {
                var displayName = string.Empty;
                if (!string.IsNullOrWhiteSpace(firstName) || !string.IsNullOrWhiteSpace(lastName))
                {
                    // Trim removes the joining space when one part is missing; for firstName "Ann"
                    // and lastName null it becomes "Ann " and then "Ann".
                    displayName = (firstName + " " + lastName).Trim();
                }
                const string qry = @"UPDATE users u
                                    SET u.first_name=@firstname,
                                        u.last_name=@lastname,
                                        u.display_name=@displayname
                                WHERE u.id=@userid";
                var parameter = new { firstName, lastName, displayName,userId };
                _isOpened = OpenConnection();
                return _conn.Execute(qry, parameter);
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }
        #endregion
        #region private methods
        /// <summary>
        /// Chooses the display name by precedence: the trimmed "first last" when either name has
        /// text, otherwise the trimmed existing DisplayName, otherwise an empty string. For
        /// FirstName " Ann" and LastName "Lee" the result is "Ann Lee". When both names are blank
        /// but DisplayName is " Bob ", it becomes "Bob". A name that is only whitespace counts as
        /// blank.
        /// </summary>
        private void SetDisplayName(UserDBO userDetails)
        {
            if (!string.IsNullOrWhiteSpace(userDetails.FirstName) || !string.IsNullOrWhiteSpace(userDetails.LastName))
            {
                userDetails.DisplayName = (userDetails.FirstName + " " + userDetails.LastName).Trim();
            }
            else if (!string.IsNullOrWhiteSpace(userDetails.DisplayName))
            {
                userDetails.DisplayName = userDetails.DisplayName.Trim();
            }
            else
            {
                userDetails.DisplayName = string.Empty;
            }
        }
        #endregion
        /// <summary>
        /// Loads one active user by id with country phone code, notification sound name and an
        /// app-user flag. It returns null when the id is absent or the user is not Active. Role
        /// comes from users.role_id here, whereas GetAllUsers reads the role from the organisation
        /// membership.
        /// </summary>
        public UserDBO GetUserById(int userId)
        {
            bool _isOpened = false;
            try
            {
              // The same @Status value filters the user and the notification sound. Because the
              // sound condition sits in the LEFT JOIN, a missing or inactive sound leaves the user
              // row in place with a null NotificationSoundName.
              const string qry = @"SELECT u.id AS Id ,
                                    u.photo AS Photo,
                                    u.first_name AS FirstName,
                                    u.lASt_name AS LAStName,
                                    u.father_name AS FatherName,
                                    u.display_name AS DisplayName,
                                    u.email AS Email,
                                    u.country_id AS CountryId,
                                    c.phone_code AS CountryCode,
                                    u.mobile_number AS MobileNumber,
                                    u.whatsapp_country_code AS WhatsAppCountryCode,
                                    u.whatsapp_country_id AS WhatsAppCountryId,
                                    u.whatsapp_number AS WhatsAppNumber,
                                    u.anonymous_reporting AS AnonymousReporting,
                                    u.role_id AS Role,
                                    u.status AS Status,
                                    u.city AS City,
                                    u.country AS Country,
                                    u.address AS Address,
                                    u.user_uid AS UserUid,
                                    u.pincode AS Pincode,                                  
                                    u.emergency_contact_name AS EmergencyContactName,
                                    u.emergency_contact_number AS EmergencyContactNumber,
                                    u.employee_number AS EmployeeNumber,
                                    u.reporting_manager AS ReportingManager,
                                    u.date_of_joining AS DateOfJoining,
                                    u.date_of_birth AS DateOfBirth,
                                    u.gender AS Gender,
                                    (select CASE WHEN count(*)=0 THEN 'False' ELSE 'True' END FROM user_devices AS ud where ud.user_id=@userId and ud.status=1) AS IsAppUser,
                                    u.created AS CreatedOn,
                                    u.modified AS ModifiedOn,
                                    u.notification_sound_id AS NotificationSoundId,
                                    n.name AS NotificationSoundName
                                FROM users AS u
                                LEFT JOIN countries AS c on c.id=u.country_id
                                LEFT JOIN notification_sounds AS n on n.id=u.notification_sound_id AND n.status = @Status
                                WHERE u.id=@userId AND u.status = @Status;";
                _isOpened = OpenConnection();
                // Status is cast to int so the comparison with the numeric status columns uses the
                // enum's number.
                var parameter = new { userId, Status= (int)RecordStatus.Active };
                return _conn.Query<UserDBO>(qry, parameter).FirstOrDefault();
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        /// <summary>
        /// Reads stored password fields from user_logins for a user, or null when there is no row.
        /// Because GetUserLoginPasswords shows there can be one row per organisation, and this
        /// query has no ORDER BY, the query does not determine which row FirstOrDefault returns.
        /// </summary>
        public UserDBO GetUserPassword(int userId)
        {
            bool _isOpened = false;
            try
            {
                const string qry = @"SELECT u.user_id as Id,
                                        u.password as Password,
                                        u.app_password as AppPassword
                                from user_logins as u
                                WHERE u.user_id=@userId";
                _isOpened = OpenConnection();
                var parameter = new { userId };
                return _conn.Query<UserDBO>(qry, parameter).FirstOrDefault();
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        /// <summary>
        /// Returns every user_logins row for the user, one per row found, including OrganisationId
        /// so callers can tell the rows apart.
        /// </summary>
        public List<UserDBO> GetUserLoginPasswords(int userId)
        {
            bool _isOpened = false;
            try
            {
                const string qry = @"SELECT u.user_id as Id,
                                        u.password as Password,
                                        u.app_password as AppPassword,
                                        u.organisation_id as OrganisationId
                                from user_logins as u
                                WHERE u.user_id=@userId";
                _isOpened = OpenConnection();
                var parameter = new { userId };
                return _conn.Query<UserDBO>(qry, parameter).ToList();
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }

        /// <summary>
        /// Lists active users paired with each active organisation membership. A user active in two
        /// organisations appears twice, once per OrganisationId.
        /// </summary>
        public List<UserDBO> GetAllUsersForQrMigration()
        {
            bool _isOpened = false;
            try
            {
                const string qry = @"
                    SELECT u.id AS Id, 
                           uo.organisation_id AS OrganisationId
                    FROM users u
                    INNER JOIN user_organisation uo ON uo.user_id = u.id
                    WHERE u.status = 1 AND uo.is_active = 1;
                ";
                _isOpened = OpenConnection();
                return _conn.Query<UserDBO>(qry).ToList();
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }


        /// <summary>
        /// Lists users who are active members of the requested organisations, with optional
        /// company, location and text filters, sorting and paging. recordCount is the total before
        /// LIMIT when paging is requested, and 0 otherwise. The membership must not have the
        /// Rejected verification status, and the user must have at least one of mobile number,
        /// user_uid or email non-empty.
        /// </summary>
        public List<UserDBO> GetAllUsers(UsersFilter usersFilter, out int recordCount)
        {
            bool _isOpened = false;
            try
            {
                StringBuilder qry = new StringBuilder();
                // SQL_CALC_FOUND_ROWS makes MySQL remember how many rows matched before LIMIT, so
                // the FOUND_ROWS query appended later can report the full total. The same paging
                // condition is tested again below, and all three checks must stay in step.
                if (usersFilter.PageNumber > 0 || usersFilter.PageLimit > 0)
                {
                    qry.Append("SELECT SQL_CALC_FOUND_ROWS ");
                }
                else
                {
                    qry.Append("SELECT ");
                }
                // DISTINCT is needed because the joins to user_companies and incident_sites can
                // produce one row per company link or site for the same user and organisation.
                qry.Append(@" DISTINCT
                               u.id as Id,
                               u.photo as Photo,
                               u.first_name as FirstName,
                               u.last_name as LastName,
                               u.display_name as DisplayName,
                               u.email as Email,
                               u.country_id as CountryId,
                               c.phone_code as CountryCode,
                               u.mobile_number as MobileNumber,
                               u.whatsapp_number as WhatsAppNumber,
                               uo.role_id as Role,
                               u.status as Status,
                               u.created as CreatedOn,
                               u.modified as ModifiedOn,
                               uo.verification_status as VerificationStatus,
                               o.is_close_organisation as IsCloseOrganisation,
                               (select CASE WHEN count(*)=0 THEN 'False' ELSE 'True' END from user_devices as ud where ud.user_id=u.id and ud.status=1) as IsAppUser,
                               o.organisation_name as OrganisationName,
                               o.id as OrganisationId,
                               pc.company_name as CompanyName
                         from users as u
                         left join countries as c on c.id=u.country_id
                         join user_organisation as uo on uo.user_id=u.id
                         join organisations as o on o.id=uo.organisation_id
                         left join user_companies puc on puc.user_id = u.id  -- Join with company table
                         left join ptw_companies pc on pc.id = puc.ptw_company_id AND
                            pc.status = @Status AND pc.is_active = @Status
                         left join incident_sites as s on s.user_id=u.id
                         WHERE uo.organisation_id IN @OrgIds AND uo.verification_status!=@verificationStatus and u.status = 1 and uo.is_active=1 and ((u.mobile_number is not null and u.mobile_number <> '') or (u.user_uid is not null and u.user_uid <> '') or (u.email is not null and u.email <> '')) ");

                // The company filter is added only for a non-empty list. Without it, the left join
                // keeps users with no company link.
                if (usersFilter.CompanyId != null && usersFilter.CompanyId.Count > 0)
                {
                    qry.Append(" AND puc.ptw_company_id IN @CompanyIds ");
                }
                if (usersFilter.LocationId != null)
                {
                    qry.Append(" AND s.incident_location_id IN @LocationIds ");
                }
                // The search term matches as a substring against display name, mobile number,
                // country phone code, and created and modified times formatted as day-abbreviated
                // month-year followed by 12-hour time. A term matching any of these includes the
                // row. The term is passed as the @SearchTerm parameter, not spliced into the SQL
                // text.
                if (!string.IsNullOrWhiteSpace(usersFilter.SearchTerm))
                {
                    string displayName = string.Empty;
                    string phoneNumber = string.Empty;
                    string countryCode = string.Empty;
                    string createdOn = string.Empty;
                    string modifiedOn = string.Empty;
                    string searchFilter = string.Empty;
                    qry.Append(" and ");
                    displayName = "u.display_name LIKE CONCAT('%', @SearchTerm, '%')";
                    phoneNumber = "OR u.mobile_number LIKE CONCAT('%', @SearchTerm, '%')";
                    countryCode = "OR c.phone_code LIKE CONCAT('%', @SearchTerm, '%')";
                    createdOn = "OR date_format(u.created,'%d-%b-%Y %r') LIKE CONCAT('%', @SearchTerm, '%')";
                    modifiedOn = "OR date_format(u.modified,'%d-%b-%Y %r') LIKE CONCAT('%', @SearchTerm, '%')";
                    searchFilter = "(" + displayName + " " + phoneNumber + " " + countryCode + " " + createdOn + " " + modifiedOn + ")";
                    qry.Append(searchFilter);
                }
                //sorting from DB
                if (usersFilter.SortingColumn != null && usersFilter.SortingOrder != null && usersFilter.SortingOrder.Count > 0)
                {
                    string sortColumn = string.Empty;
                    string sortOrder = string.Empty;
                    string sortString = string.Empty;
                    // The loop runs over SortingOrder and reads SortingColumn at the same index.
                    // The first pair opens the ORDER BY and later pairs are comma-separated.
                    for (int i = 0; i < usersFilter.SortingOrder.Count; i++)
                    {
                        sortColumn = usersFilter.SortingColumn[i].ToString();
                        // Any order value that starts with "desc" after trimming, ignoring case,
                        // becomes desc, and everything else becomes asc. For example, "
                        // Descending" gives desc and "up" gives asc.
                        sortOrder = usersFilter.SortingOrder[i].ToString().Trim().StartsWith("desc", StringComparison.OrdinalIgnoreCase) ? "desc" : "asc";
                        // ReturnDBColumnName turns the requested column into the text placed in
                        // the ORDER BY clause.
                        sortString = ReturnDBColumnName(sortColumn) + " " + sortOrder;
                        if (i == 0)
                        {
                            qry.Append("order by " + sortString);
                        }
                        else
                        {
                            qry.Append(" , " + sortString);
                        }
                    }
                }
                else
                {
                    // Without a usable sort request, the newest users come first.
                    qry.Append(" order by u.created desc");
                }
                //paginations
                if (usersFilter.PageNumber > 0 || usersFilter.PageLimit > 0)
                {
                    // MySQL reads LIMIT a,b as offset a and count b, so PageNumber reaches the
                    // database as a row offset. PageNumber 20 with PageLimit 10 returns rows 21 to
                    // 30.
                    qry.Append(" LIMIT @PageNumber,@PageLimit;");
                    qry.Append(" SELECT FOUND_ROWS();");
                }
                _isOpened = OpenConnection();
                var parameter = new { OrgIds = usersFilter.OrgId, CompanyIds = usersFilter.CompanyId, verificationStatus = (int)VerificationStatus.Rejected, PageNumber = usersFilter.PageNumber, PageLimit = usersFilter.PageLimit,LocationIds=usersFilter.LocationId,Status= RecordStatus.Active, SearchTerm = usersFilter.SearchTerm };
                if (usersFilter.PageNumber > 0 || usersFilter.PageLimit > 0)
                {
                    // The paged batch returns two result sets, which must be read in order: first
                    // the user rows, then the single FOUND_ROWS total.
                    var result = _conn.QueryMultiple(qry.ToString(), parameter);
                    var content = result.Read<UserDBO>().ToList();
                    recordCount = result.Read<int>().Single();
                    return content;
                }
                else
                {
                    recordCount = 0;
                    return _conn.Query<UserDBO>(qry.ToString(), parameter).ToList();
                }
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }
        public List<UserDBO> GetUserDetailsByIds(List<int?> userIds)
        {
            bool _isOpened = false;
            try
            {
                const string qry = @"SELECT u.id AS Id ,
                                    u.photo AS Photo,
                                    u.first_name AS FirstName,
                                    u.last_name AS LastName,
                                    u.display_name AS DisplayName,
                                    u.email AS Email,
                                    u.country_id AS CountryId,
                                    c.phone_code AS CountryCode,
                                    u.mobile_number AS MobileNumber,
                                    u.whatsapp_country_code AS WhatsAppCountryCode,
                                    u.whatsapp_country_id AS WhatsAppCountryId,
                                    u.whatsapp_number AS WhatsAppNumber,
                                    u.anonymous_reporting AS AnonymousReporting,
                                    u.role_id AS Role,
                                    u.status AS Status,
                                    u.city AS City,
                                    u.country AS Country,
                                    u.address AS Address,
                                    u.pincode AS Pincode,                                   
                                    u.emergency_contact_name AS EmergencyContactName,
                                    u.emergency_contact_number AS EmergencyContactNumber,
                                    u.employee_number AS EmployeeNumber,
                                    u.reporting_manager AS ReportingManager,
                                    u.date_of_joining AS DateOfJoining,
                                    u.date_of_birth AS DateOfBirth,
                                    u.department AS Department,
                                    u.created AS CreatedOn,
                                    u.modified AS ModifiedOn
                                FROM users AS u
                                LEFT JOIN countries AS c on c.id=u.country_id
                                WHERE u.id IN @UserIds AND u.status = @Status;";
                _isOpened = OpenConnection();
                var parameter = new { UserIds = userIds, Status = (int)RecordStatus.Active };
                return _conn.Query<UserDBO>(qry, parameter).ToList();
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }
        /// <summary>
        /// Runs the role-aware user listing in three stages: it builds the SQL text, builds the
        /// parameters from the same filter and caller details, and then opens the connection and
        /// lets ExecuteQuery read the results. The query text and parameters are prepared before
        /// OpenConnection is called.
        /// </summary>
        public UsersResponseDto GetAllUsersByRole(UsersFilter usersFilter, Dictionary<string, object> userDetails)
        {
            bool _isOpened = false;
            try
            {
                StringBuilder qry = BuildUserQuery(usersFilter, userDetails);
                var parameter = BuildQueryParameters(usersFilter, userDetails);
                _isOpened = OpenConnection();
                return ExecuteQuery(qry.ToString(), parameter, usersFilter);
            }
            finally
            {
                CloseConnection(_isOpened);
            }
        }
        /// <summary>
        /// Appends the query clauses in the order SQL requires: select, from and joins, where,
        /// group by, order by, then pagination. Moving any call would produce invalid SQL, because
        /// GROUP BY must follow WHERE and LIMIT must come last.
        /// </summary>
        private StringBuilder BuildUserQuery(UsersFilter usersFilter, Dictionary<string, object> userDetails)
        {
            var qry = new StringBuilder();

            AppendSelectClause(qry, usersFilter);
            AppendFromAndJoinClauses(qry, usersFilter);
            AppendWhereClause(qry, usersFilter, userDetails);
            AppendGroupByClause(qry);
            AppendOrderByClause(qry, usersFilter);
            AppendPaginationClause(qry, usersFilter);

            return qry;
        }
        /// <summary>
        /// Writes the column list for the role-aware listing. The paging check mirrors GetAllUsers,
        /// so that SQL_CALC_FOUND_ROWS is present whenever a page is requested.
        /// </summary>
        private static void AppendSelectClause(StringBuilder qry, UsersFilter usersFilter)
        {
            if (usersFilter.PageNumber > 0 || usersFilter.PageLimit > 0)
            {
                qry.Append("SELECT SQL_CALC_FOUND_ROWS ");
            }
            else
            {
                qry.Append("SELECT ");
            }

            // GROUP_CONCAT folds the many MIMETO roles and departments into one string, which is why
            // AppendGroupByClause is required.
            qry.Append(@"
        u.id AS Id,
        GROUP_CONCAT(DISTINCT ar.name SEPARATOR ', ') AS MimetoRoles,
        u.photo AS Photo,
        u.first_name AS FirstName,
        u.last_name AS LastName,
        u.display_name AS DisplayName,
        u.employee_number AS EmployeeNumber,
        u.email AS Email,
        u.country_id AS CountryId,
        c.phone_code AS CountryCode,
        u.mobile_number AS MobileNumber,
        if(u.mobile_number,null,u.user_uid) AS UserUid,
        u.whatsapp_number AS WhatsAppNumber,
        u.whatsapp_country_code AS WhatsAppCountryCode,
        u.whatsapp_country_id AS WhatsAppCountryId,
        u.status AS Status,
        u.created AS CreatedOn,
        u.modified AS ModifiedOn,
        u.gender AS Gender,
        uo.verification_status AS VerificationStatus,
        uo.created_at AS OrgUserCreatedOn,
        uo.is_active AS IsActiveUser,
        uo.contract_started_on AS ContractStartedOn,
        uo.contract_expires_on AS ContractEndsOn,
        uo.user_creation_source AS UserCreationSource,
        o.is_close_organisation AS IsCloseOrganisation,
        o.organisation_name AS OrganisationName,
        o.id AS OrganisationId,
        pc.company_name AS CompanyName,
        od.name AS DesignationName,
        GROUP_CONCAT(DISTINCT d.name SEPARATOR ', ') AS Department");

            // The optional section columns continue the select list, which is why the appended
            // text begins with a comma. Both aggregates sort by os.id, so ids and names line up by
            // position; for example, "3,7" pairs with "Alpha, Beta". The id list uses "," and the
            // name list uses ", " as separators. The os alias must be available in the FROM clause
            // whenever this flag is set.
            if (usersFilter.IncludeSectionDetails)
            {
                qry.Append(@",
        GROUP_CONCAT(DISTINCT os.id ORDER BY os.id SEPARATOR ',') AS SectionIdsCsv,
        GROUP_CONCAT(DISTINCT os.name ORDER BY os.id SEPARATOR ', ') AS SectionNamesCsv");
            }
        }
    }
}

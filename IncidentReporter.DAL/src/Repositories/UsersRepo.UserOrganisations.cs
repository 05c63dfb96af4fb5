/*
 * Reads and writes user records for a MySQL-backed store through Dapper, covering profile updates,
 * password hashing and history, per-organisation role links, photo and attachment rows, and
 * user_organisation membership lookups. Each method follows the same pattern. It opens the shared
 * _conn through OpenConnection, runs one query (or, in UpdatePasswordAsync, a short sequence), and
 * passes the flag it got back to CloseConnection in a finally block, so the connection is handed
 * back even when Dapper throws. Passwords are hashed with PasswordHelper before they reach SQL.
 * UpdatePasswordAsync and AddOldPasswordToUserById select a login by the same rule (email,
 * optional organisation, lowest id), so both act on the same user_logins row.
 */
using Dapper;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using Newtonsoft.Json;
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
        /// Hashes the plain password, then writes it to every dashboard_users row for this user id.
        /// Returns the affected row count, which is 0 when the user has no dashboard row.
        /// </summary>
        public int UpdateDashboardUserPassword(int userId, string newPassword)
        {
            // Starts false so that if anything throws before OpenConnection returns, the finally
            // block passes false to CloseConnection.
            var isOpened = false;
            try
            {
                string query = @"UPDATE dashboard_users
                                SET password = @newPassword
                                WHERE user_id = @userId;";

                // The parameter is reassigned to its hash before the anonymous object is built, so
                // only the hash is bound to @newPassword.
                newPassword = PasswordHelper.HashPassword(newPassword);

                var args = new { newPassword, userId };
                isOpened = OpenConnection();
                return _conn.Execute(query, args);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }


        /// <summary>
        /// Builds an UPDATE for the users row with id user.Id from the user's contact fields and
        /// returns the affected row count. The user object is changed in place, because
        /// SetDisplayName and ModifiedOn run on it before binding.
        /// </summary>
        public int UpdateUserDetailsAfterRegistration(UserDBO user)
        {
            var isOpened = false;
            try
            {
                // SetDisplayName runs before the query is bound, so whatever it changes on the
                // user object is what gets written to display_name.
                SetDisplayName(user);
                user.ModifiedOn = DateTime.UtcNow;
                StringBuilder query = new StringBuilder(@"UPDATE users u
                                    SET");
                // The name columns are written only when at least one name is non-blank, and then
                // both are written. For example, FirstName "A" with LastName null sets first_name
                // to "A" and last_name to NULL, while two blank names leave both columns as they
                // are.
                if (!String.IsNullOrWhiteSpace(user.FirstName) || !String.IsNullOrWhiteSpace(user.LastName))
                {
                    query.Append(@" u.first_name=@FirstName,
                                    u.last_name=@LastName,");
                }

                // Each appended fragment starts with a space, so it does not run into the
                // preceding SET or trailing comma. The name fragment ends with a comma because
                // this list always follows it.
                query.Append(@" u.display_name=@DisplayName,
                                        u.modified=@ModifiedOn,
                                        u.father_name=@FatherName,
                                        u.email=@Email,
                                        u.mobile_number=@MobileNumber,
                                        u.address=@Address,
                                        u.pincode=@Pincode,
                                        u.country=@Country,
                                        u.city=@City
                                WHERE u.id=@Id");
                isOpened = OpenConnection();
                // Dapper binds each @Name placeholder to the same-named property of user, so the
                // UserDBO property names must match these placeholders.
                return _conn.Execute(query.ToString(), user);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the email of the users row with this id, or null when no row matches.
        /// </summary>
        public string GetEmailbyUserId(int userId)
        {
            var isOpened = false;
            try
            {
                string query = @"select u.email 
                                    from users as u
                                    WHERE u.id=@userId ";
                var param = new { userId };
                isOpened = OpenConnection();
                return _conn.Query<string>(query, param).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Like UpdateUserDetailsAfterRegistration, but it also writes country code, WhatsApp
        /// fields, user_uid and password, and it does not touch father_name, pincode, country or
        /// city.
        /// </summary>
        public int UpdateAllTypeUserDetailsAfterRegistration(UserDBO user)
        {
            var isOpened = false;
            try
            {
                SetDisplayName(user);
                user.ModifiedOn = DateTime.UtcNow;
                // Only a non-blank password is replaced by its hash on the user object; any other
                // value is bound to @Password as it stands.
                if (!string.IsNullOrWhiteSpace(user.Password))
                {
                    user.Password = PasswordHelper.HashPassword(user.Password);
                }

                StringBuilder query = new StringBuilder(@"UPDATE users u
                                    SET");
                // Same rule as in the other updates: both name columns are written only if at
                // least one of the two names is non-blank.
                if (!String.IsNullOrWhiteSpace(user.FirstName) || !String.IsNullOrWhiteSpace(user.LastName))
                {
                    query.Append(@" u.first_name=@FirstName,
                                    u.last_name=@LastName,");
                }

                query.Append(@" u.display_name=@DisplayName,
                                        u.modified=@ModifiedOn,
                                        u.email=@Email,
                                        u.country_code = @CountryCode,
                                        u.mobile_number=@MobileNumber,
                                        u.whatsapp_number=@WhatsAppNumber,
                                        u.address=@Address,
                                        u.whatsapp_country_code=@WhatsAppCountryCode,
                                        u.whatsapp_country_id=@WhatsAppCountryId,
                                        u.user_uid=@UserUid,
                                        u.password=@Password
                                WHERE u.id=@Id");
                isOpened = OpenConnection();
                return _conn.Execute(query.ToString(), user);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// The widest users update. It adds country_id, father_name, emergency contact, employment,
        /// birth, gender and designation columns to those written by
        /// UpdateAllTypeUserDetailsAfterRegistration, and returns the affected row count.
        /// </summary>
        public int UpdateAllUserTypeDetails(UserDBO user)
        {
            var isOpened = false;
            try
            {
                SetDisplayName(user);
                user.ModifiedOn = DateTime.UtcNow;
                // Hashing mutates user.Password, so after this call the caller's object holds the
                // hash rather than the plain text.
                if (!string.IsNullOrWhiteSpace(user.Password))
                {
                    user.Password = PasswordHelper.HashPassword(user.Password);
                }

                StringBuilder query = new StringBuilder(@"UPDATE users u
                                    SET");
                if (!String.IsNullOrWhiteSpace(user.FirstName) || !String.IsNullOrWhiteSpace(user.LastName))
                {
                    query.Append(@" u.first_name=@FirstName,
                                    u.last_name=@LastName,");
                }

                query.Append(@" u.display_name=@DisplayName,
                                        u.modified=@ModifiedOn,
                                        u.email=@Email,
                                        u.country_code = @CountryCode,
                                        u.country_id = @CountryId,
                                        u.mobile_number=@MobileNumber,
                                        u.whatsapp_number=@WhatsAppNumber,
                                        u.address=@Address,
                                        u.whatsapp_country_code=@WhatsAppCountryCode,
                                        u.whatsapp_country_id=@WhatsAppCountryId,
                                        u.user_uid=@UserUid,
                                        u.password=@Password,                                    
                                        u.father_name=@FatherName,
                                        u.emergency_contact_name = @EmergencyContactName,
                                        u.emergency_contact_number = @EmergencyContactNumber,
                                        u.employee_number = @EmployeeNumber,
                                        u.reporting_manager = @ReportingManager,
                                        u.date_of_joining = @DateOfJoining,
                                        u.date_of_birth = @DateOfBirth,
                                        u.department = @Department,
                                        u.gender = @Gender,
                                        u.designation_id = @DesignationId
                                WHERE u.id=@Id");
                isOpened = OpenConnection();
                return _conn.Execute(query.ToString(), user);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Links a user to a role within an organisation and returns the new row id. The INSERT and
        /// SELECT LAST_INSERT_ID() run as one batch on the same connection, so the id read back is
        /// the one generated by this insert. Nothing here prevents a duplicate link;
        /// GetUserMimetoRoleByUserIdRoleIdOrgId is the lookup for an existing row.
        /// </summary>
        public int InsertUserMimetoRole(int userId, int roleId, int orgId)
        {
            var isOpened = false;
            try
            {
                var query = @"INSERT INTO user_mimeto_role(user_id,mimeto_role_id,org_id)
                                                VALUES(@UserId,@RoleId,@OrgId); SELECT LAST_INSERT_ID();";
                var param = new { userId, roleId, orgId };
                isOpened = OpenConnection();
                return _conn.ExecuteScalar<int>(query, param);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns null when the user has no such role in the organisation; use this to check for
        /// an existing row before InsertUserMimetoRole.
        /// </summary>
        public UserMimetoRoleDBO GetUserMimetoRoleByUserIdRoleIdOrgId(int userId, int roleId, int orgId)
        {
            var isOpened = false;
            try
            {
                var query = @"SELECT id AS Id,
                                        user_id AS UserId,
                                        mimeto_role_id AS MimetoRoleId,
                                        org_id AS OrgId
                                FROM user_mimeto_role
                                WHERE user_id = @UserId
                                AND mimeto_role_id = @RoleId
                                AND org_id = @OrgId;";
                var param = new { userId, roleId, orgId };
                isOpened = OpenConnection();
                return _conn.Query<UserMimetoRoleDBO>(query, param).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// All role links the user has in one organisation. Returns an empty list, not null, when
        /// there are none.
        /// </summary>
        public List<UserMimetoRoleDBO> GetUserMimetoRoleByUserIdOrgId(int userId, int orgId)
        {
            var isOpened = false;
            try
            {
                var query = @"SELECT id AS Id,
                                user_id AS UserId,
                                mimeto_role_id AS MimetoRoleId,
                                org_id AS OrgId
                        FROM user_mimeto_role
                        WHERE user_id = @UserId
                        AND org_id = @OrgId;";
                var param = new { userId, orgId };
                isOpened = OpenConnection();
                return _conn.Query<UserMimetoRoleDBO>(query, param).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Deletes user_photos rows whose id is in the list and returns how many were removed.
        /// Dapper expands the list bound to the IN placeholder into one parameter per element.
        /// </summary>
        public int DeleteUserPhotosByIds(List<int> userPhotosIds)
        {
            var isOpened = false;
            try
            {
                string query = @"DELETE FROM user_photos WHERE id IN @UserPhotosIds;";
                var param = new { userPhotosIds };
                isOpened = OpenConnection();
                return _conn.Execute(query, param);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public int DeleteUserAttachmentsByIds(List<int> userAttachmentsIds)
        {
            var isOpened = false;
            try
            {
                string query = @"DELETE FROM attachments WHERE id IN @UserAttachmentIds;";
                var param = new { UserAttachmentIds = userAttachmentsIds };
                isOpened = OpenConnection();
                return _conn.Execute(query, param);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Stamps the photo with the current UTC time and Active status on the passed object, so
        /// the caller sees both values. It then inserts the row and returns the id from
        /// LAST_INSERT_ID().
        /// </summary>
        public int InsertIntoUserPhotos(UserPhotos userPhotos)
        {
            var isOpened = false;
            try
            {
                userPhotos.CreatedOn = DateTime.UtcNow;
                userPhotos.Status = (int)RecordStatus.Active;
                string query = @"INSERT INTO `user_photos`(`media_url`,`user_id`,`created_on`,`status`)VALUES
                                    (@MediaUrl,@UserId,@CreatedOn,@Status);SELECT LAST_INSERT_ID();";
                isOpened = OpenConnection();
                return _conn.ExecuteScalar<int>(query, userPhotos);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the user's role in the organisation from user_organisation. When role is given,
        /// the row must also have that role, so the result is either that role or, if the user
        /// lacks it, the default value of Role from FirstOrDefault. With several matching rows, the
        /// first returned is used.
        /// </summary>
        public async Task<Role> GetRoleOfUser(int userId, int orgId, Role? role = null)
        {
            var isOpened = false;
            try
            {
                var query = new StringBuilder(@"SELECT uo.role_id AS Role
                                 FROM user_organisation uo
                                 WHERE uo.user_id = @userId AND uo.organisation_id = @orgId");
                // The filter is appended only for a non-null role, although role is always present
                // in the parameter object; an unused parameter is simply not referenced.
                if (role != null)
                {
                    query.Append(" AND uo.role_id = @role");
                }
                var param = new { userId, orgId, role };
                isOpened = OpenConnection();

                return (await _conn.QueryAsync<Role>(query.ToString(), param)).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }

        }

        /// <summary>
        /// Active membership row (is_active = 1) for the user in the organisation, including portal
        /// flag and user type. Returns null when there is none, and the first row when several
        /// roles exist.
        /// </summary>
        public UserOrganisationDBO GetUserOrganisation(int userId, int orgId)
        {
            var isOpened = false;
            try
            {
                string query = @"SELECT uo.id as Id,
                                    uo.organisation_id as OrganisationId,
                                    uo.user_id as UserId,
                                    uo.verification_status as VerificationStatus,
                                    uo.status as Status,
                                    uo.role_id as Role,
                                    uo.is_portal_user as IsPortalUser,
                                    uo.created_at as CreatedOn,
                                    uo.modified_at as ModifiedOn,
                                    uo.user_type AS UserType
                                FROM user_organisation uo
                                WHERE uo.user_id=@userId AND uo.organisation_id=@orgId
                                    AND uo.is_active=1";
                var args = new { orgId, userId };
                isOpened = OpenConnection();
                return _conn.Query<UserOrganisationDBO>(query, args).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Active membership row for one specific role; returns null when the user does not hold
        /// that role in the organisation.
        /// </summary>
        public UserOrganisationDBO GetUserOrganisationByRoleId(int userId, int orgId, int roleId)
        {
            var isOpened = false;
            try
            {
                string query = @"SELECT uo.id as Id,
                                    uo.organisation_id as OrganisationId,
                                    uo.user_id as UserId,
                                    uo.verification_status as VerificationStatus,
                                    uo.status as Status,
                                    uo.role_id as Role,
                                    uo.created_at as CreatedOn,
                                    uo.modified_at as ModifiedOn
                                FROM user_organisation uo
                                WHERE uo.user_id=@userId AND uo.organisation_id=@orgId AND uo.role_id=@roleId AND uo.is_active=1";
                var args = new { orgId, userId, roleId };
                isOpened = OpenConnection();
                return _conn.Query<UserOrganisationDBO>(query, args).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Membership rows for one role across a list of organisations. Unlike the single-row
        /// lookups, this query has no is_active filter, so inactive rows are returned too.
        /// </summary>
        public List<UserOrganisationDBO> GetUserOrganisationsByRoleId(int userId, List<int> orgId, int roleId)
        {
            var isOpened = false;
            try
            {
                string query = @"SELECT uo.id as Id,
                                    uo.organisation_id as OrganisationId,
                                    uo.user_id as UserId,
                                    uo.verification_status as VerificationStatus,
                                    uo.status as Status,
                                    uo.role_id as Role,
                                    uo.created_at as CreatedOn,
                                    uo.modified_at as ModifiedOn
                                FROM user_organisation uo
                                WHERE uo.user_id=@userId AND uo.organisation_id IN @orgId AND uo.role_id=@roleId";
                var args = new { orgId, userId, roleId };
                isOpened = OpenConnection();
                return _conn.Query<UserOrganisationDBO>(query, args).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Requires both status = 1 and is_active = 1, which is stricter than GetUserOrganisation.
        /// It also reads the PTW notification flag.
        /// </summary>
        public UserOrganisationDBO GetUserOrganisationByUserAndOrgId(int userId, int orgId)
        {
            var isOpened = false;
            try
            {
                string query = @"SELECT uo.id as Id,
                                    uo.organisation_id as OrganisationId,
                                    uo.user_id as UserId,
                                    uo.verification_status as VerificationStatus,
                                    uo.status as Status,
                                    uo.role_id as Role,
                                    uo.created_at as CreatedOn,
                                    uo.modified_at as ModifiedOn,
                                    uo.receive_all_ptw_notification AS ReceiveAllPtwNotifications
                                FROM user_organisation uo
                                WHERE uo.user_id = @userId AND uo.organisation_id = @orgId AND uo.status = 1 AND uo.is_active=1";
                var args = new { orgId, userId };
                isOpened = OpenConnection();
                return _conn.Query<UserOrganisationDBO>(query, args).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Filters the given user ids down to those that are active in the organisation: the users
        /// row, the membership status and is_active must all equal the Active value.
        /// </summary>
        public List<int> GetActiveUserIdsInOrganisation(List<int> userIds, int orgId)
        {
            // A null or empty list returns an empty list at once, without opening a connection or
            // sending an empty IN list to the database.
            if (userIds == null || userIds.Any() == false)
            {
                return new List<int>();
            }
            var isOpened = false;
            try
            {
                string query = @"SELECT uo.user_id
                                FROM user_organisation uo
                                INNER JOIN users u ON u.id = uo.user_id AND u.status = @Status
                                WHERE uo.user_id IN @UserIds AND uo.organisation_id = @OrgId AND 
                                    uo.status = @Status AND uo.is_active = @Status
                                GROUP BY uo.user_id;";
                isOpened = OpenConnection();
                var args = new { UserIds = userIds, OrgId = orgId, Status = (int)RecordStatus.Active };
                return _conn.Query<int>(query, args).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }

        }

        /// <summary>
        /// Members of the organisation whose membership is active and not rejected.
        /// </summary>
        public List<UserOrganisationDBO> GetUsersByOrganisationId(int orgId)
        {
            var isOpened = false;
            try
            {
                // DISTINCT applies to the whole selected row, not only user_id, so a user with two
                // rows of different user_type appears twice.
                string query = @" SELECT DISTINCT(uo.user_id) as UserId,
                                    uo.organisation_id as OrganisationId,
                                    uo.user_type AS UserType
                                FROM user_organisation uo
                                WHERE uo.organisation_id = @OrgId AND uo.status = @Status AND uo.verification_status != @VerificationStatus AND uo.is_active=1;";
                var args = new { OrgId = orgId, Status = (int)RecordStatus.Active, VerificationStatus = (int)VerificationStatus.Rejected };

                isOpened = OpenConnection();
                return _conn.Query<UserOrganisationDBO>(query, args).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Every role id the user has in the organisation, with no status or is_active filter;
        /// duplicates are kept and an empty list means no rows.
        /// </summary>
        public async Task<List<int>> GetUserRolesByUserIdOrgId(int userId, int orgId)
        {
            var isOpened = false;
            try
            {
                string query = @"SELECT uo.role_id
                                from user_organisation as uo
                                WHERE uo.organisation_id=@orgId AND uo.user_id=@userId";
                isOpened = OpenConnection();
                var param = new { userId, orgId };
                return (await _conn.QueryAsync<int>(query, param)).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// True when the user has at least one active membership row with role id 1 in the
        /// organisation. COUNT(*) always returns one row, and any count above zero gives true.
        /// </summary>
        public bool IsAppUser(int userId, int orgId)
        {
            var isOpened = false;
            try
            {
                string query = @"SELECT COUNT(*)
                                FROM user_organisation AS uo
                                WHERE uo.organisation_id = @orgId AND uo.user_id = @userId AND uo.role_id = 1 AND uo.is_active=1";
                isOpened = OpenConnection();
                var param = new { userId, orgId };
                return (_conn.QueryFirstOrDefault<int>(query, param)) > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Joins the users row with the user's organisation membership to fill one
        /// UserOrganisationDBO with profile, membership and designation data.
        /// </summary>
        public async Task<UserOrganisationDBO> GetUserDetailsAsync(int userId, int orgId)
        {
            var isOpened = false;
            try
            {
                string query = @"SELECT u.id AS Id ,
                            u.photo AS Photo,
                            u.first_name AS FirstName,
                            u.last_name AS LastName,
                            u.display_name AS DisplayName,
                            u.father_name AS FatherName,
                            u.email AS Email,
                            u.country_id AS CountryId,
                            c.phone_code AS CountryCode,
                            u.mobile_number AS MobileNumber,
                            u.whatsapp_number AS WhatsAppNumber,
                            u.whatsapp_country_id AS WhatsAppCountryId,
                            u.whatsapp_country_code AS WhatsAppCountryCode,
                            u.user_uid AS UserUid,
                            u.password AS Password,
                            u.address AS Address,
                            u.role_id AS Role,
                            u.status AS Status,
                            u.created AS CreatedOn,
                            u.modified AS ModifiedOn,
                            uo.additional_qualifications AS AdditionalQualifications,
                            uo.verification_status AS VerificationStatus,
                            uo.created_at AS OrgUserCreatedOn,
                            uo.receive_all_ptw_notification AS ReceiveAllPtwNotifications,
                            uo.is_active AS IsActive,
                            uo.exempt_from_geofencing AS ExemptFromGeofencing,
                            uo.send_notifications_on_checked_out AS SendNotificationsOnCheckedOut,
                            uo.user_type AS UserType,
                            uo.contract_started_on AS ContractStartedOn,
                            uo.user_creation_source AS UserCreationSource,
                            uo.contract_expires_on AS ContractEndsOn,
                            u.emergency_contact_name AS EmergencyContactName,
                            u.emergency_contact_number AS EmergencyContactNumber,
                            u.employee_number AS EmployeeNumber,
                            u.reporting_manager AS ReportingManager,
                            u.date_of_joining AS DateOfJoining,
                            u.date_of_birth AS DateOfBirth,
                            u.gender AS Gender,
                            u.designation_id AS DesignationId,
                            od.name AS DesignationName
                        from users AS u
                        left join countries AS c on c.id=u.country_id
                        JOIN user_organisation uo on uo.user_id=u.id
                        LEFT JOIN organisation_designations od on u.designation_id = od.id     
                        WHERE uo.organisation_id=@orgId AND uo.user_id=@userId";
                isOpened = OpenConnection();
                var param = new { userId, orgId };
                return (await _conn.QueryAsync<UserOrganisationDBO>(query, param)).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }

        }

        /// <summary>
        /// user_uid of the user, but only when the user has a membership in the organisation with
        /// status 1 and is_active 1; otherwise null.
        /// </summary>
        public string GetUserUidByUserIdAndOrgId(int userId, int orgId)
        {
            var isOpened = false;
            try
            {
                string query = @"SELECT
                                    u.user_uid
                                from users as u
                                JOIN user_organisation uo on uo.user_id = u.id
                                WHERE uo.organisation_id = @orgId AND uo.user_id = @userId AND uo.status = 1 AND uo.is_active=1;";
                isOpened = OpenConnection();
                var param = new { userId, orgId };
                return _conn.Query<string>(query, param).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Inserts a membership row and returns its new id.
        /// </summary>
        public int InsertUserOrganisation(UserOrganisationDBO userOrgDetails)
        {
            var isOpened = false;
            try
            {
                // OrgUserCreatedOn and CreatedOn come from two separate UtcNow reads, so they can
                // differ slightly. ModifiedOn copies CreatedOn, so created_at and modified_at
                // start out equal.
                userOrgDetails.OrgUserCreatedOn = DateTime.UtcNow;
                userOrgDetails.CreatedOn = DateTime.UtcNow;
                userOrgDetails.ModifiedOn = userOrgDetails.CreatedOn;
                // Status is always forced to Active here, whatever the caller set.
                userOrgDetails.Status = RecordStatus.Active;
                // A null selection flag is turned into false before binding, so these flags are
                // written as false rather than NULL.
                userOrgDetails.IsSelectAll = !userOrgDetails.IsSelectAll.HasValue ? false : userOrgDetails.IsSelectAll;
                userOrgDetails.IsSelectAllFieldStaff = !userOrgDetails.IsSelectAllFieldStaff.HasValue ? false : userOrgDetails.IsSelectAllFieldStaff;
                userOrgDetails.ShowAllIncidents =
                    !userOrgDetails.ShowAllIncidents.HasValue ? false : userOrgDetails.ShowAllIncidents;
                string query = @"INSERT INTO user_organisation(user_id,organisation_id,user_login_id,status,created_at,modified_at,verification_status,role_id,is_portal_user,select_all_division,select_all_division_field_staff,show_all_incidents,created_date,receive_all_ptw_notification, see_all_ptws, see_all_inspections, user_type,additional_qualifications,is_active, exempt_from_geofencing, send_notifications_on_checked_out,contract_started_on,contract_expires_on, user_creation_source)
                                        VALUES(@UserId,@OrganisationId,@UserLoginId,@Status,@CreatedOn, 
                                                    @ModifiedOn,@VerificationStatus,@Role,@IsPortalUser,@IsSelectAll,@IsSelectAllFieldStaff,@ShowAllIncidents,@OrgUserCreatedOn,@ReceiveAllPtwNotifications, @SeeAllPtws, @SeeAllInspections, @UserType,@AdditionalQualifications,@IsActive,@ExemptFromGeofencing,@SendNotificationsOnCheckedOut,@ContractStartedOn, @ContractEndsOn, @UserCreationSource);
                                        SELECT LAST_INSERT_ID();";
                isOpened = OpenConnection();
                // ExecuteScalar returns LAST_INSERT_ID() as an object, and Convert.ToInt32 turns
                // it into the int id.
                return Convert.ToInt32(_conn.ExecuteScalar(query, userOrgDetails));
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Sets show_all_incidents on every membership row of the user in the organisation,
        /// whatever the role or active state, and returns how many rows changed.
        /// </summary>
        public int UpdateShowAllIncidentFlag(bool showAllIncidentFlag, int userId, int orgId)
        {
            var isOpened = false;
            try
            {
                string query = @"UPDATE user_organisation SET show_all_incidents = @showAllIncidentFlag
                                WHERE user_id = @userId AND organisation_id = @orgId";
                isOpened = OpenConnection();
                var param = new { showAllIncidentFlag, userId, orgId };
                return _conn.Execute(query, param);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// The logins (user id and organisation) that use this email; one email can have a login
        /// in several organisations.
        /// </summary>
        public async Task<List<UserDBO>> GetUserDetailsByEmailAsync(string email)
        {
            var isOpened = false;
            try
            {
                string query = @"SELECT ul.user_id AS Id,
                                        ul.organisation_id AS OrganisationId,
                                        ul.email AS Email,
                                        ul.user_uid AS UserUid
                                FROM user_logins ul
                                WHERE ul.email = @Email;";

                isOpened = OpenConnection();
                // ConfigureAwait(false) lets the continuation run without the captured context;
                // the list is empty when no login uses the email.
                return (await _conn.QueryAsync<UserDBO>(query, new { Email = email }).ConfigureAwait(false)).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Changes the password of the login with this email (in the subdomain's organisation when
        /// one is given). Returns false, changing nothing, when there is no such login, the old
        /// password does not verify, or the new password was used before by this user; otherwise
        /// both the portal and the app password become the new one.
        /// </summary>
        public async Task<bool> UpdatePasswordAsync(UserPasswordChangeDTO passwordChange, int? subdomainOrgId)
        {
            var isOpened = false;
            try
            {
                // A null subdomainOrgId makes the organisation test pass for every row. ORDER BY
                // id with LIMIT 1 picks the oldest matching login, the same row that
                // AddOldPasswordToUserById chooses.
                string loginQuery = @"SELECT ul.id AS Id, ul.user_id AS UserId, ul.password AS Password
                                      FROM user_logins ul
                                      WHERE ul.email = @Email
                                        AND (@OrgId IS NULL OR ul.organisation_id = @OrgId)
                                      ORDER BY ul.id
                                      LIMIT 1;";

                isOpened = OpenConnection();
                var login = await _conn.QueryFirstOrDefaultAsync<dynamic>(loginQuery,
                    new { Email = passwordChange.Email, OrgId = subdomainOrgId }).ConfigureAwait(false);
                // login is dynamic, so ?. yields null for a missing row, and storedHash is null in
                // that case as well.
                string storedHash = login?.Password;

                // The checks run in order: missing login, empty stored hash, then old-password
                // verification. The short-circuit means VerifyPassword never receives a null hash.
                if (login == null
                    || string.IsNullOrEmpty(storedHash)
                    || !PasswordHelper.VerifyPassword(passwordChange.OldPassword, storedHash))
                {
                    return false;
                }

                // The history lookup runs while this method's connection is still open. Empty
                // history entries are skipped, and a match against any earlier hash rejects the
                // change before anything is written.
                var previousHashes = GetOldPasswordHashesByUserId((int)login.UserId);
                if (previousHashes.Any(hash => !string.IsNullOrEmpty(hash) && PasswordHelper.VerifyPassword(passwordChange.NewPassword, hash)))
                {
                    return false;
                }

                string updateQuery = @"UPDATE user_logins
                                       SET password = @NewPassword,
                                           app_password = @NewPassword
                                       WHERE id = @Id;";

                // The new password is hashed once, and that single hash is stored in both password
                // and app_password. True is returned only if the row was actually updated.
                var rows = await _conn.ExecuteAsync(updateQuery, new
                {
                    NewPassword = PasswordHelper.HashPassword(passwordChange.NewPassword),
                    Id = (int)login.Id
                }).ConfigureAwait(false);
                return rows > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Hashes of the passwords this user had before, newest first.
        /// </summary>
        public List<string> GetOldPasswordHashesByUserId(int userId)
        {
            var isOpened = false;
            try
            {
                string query = @"SELECT password_hash
                                FROM user_password_history
                                WHERE user_id = @UserId
                                ORDER BY created_on DESC, id DESC;";

                isOpened = OpenConnection();
                return _conn.Query<string>(query, new { UserId = userId }).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Keeps the hash of a password the user has just replaced, so it cannot be chosen again.
        /// The user is found by the login's email (in the subdomain's organisation when given);
        /// returns the rows written, 0 when there is no such login.
        /// </summary>
        public int AddOldPasswordToUserById(string email, string oldPassword, int? subdomainOrgId)
        {
            var isOpened = false;
            try
            {
                string query = @"INSERT INTO user_password_history (user_id, password_hash, created_on)
                                 SELECT ul.user_id, @PasswordHash, @CreatedOn
                                 FROM user_logins ul
                                 WHERE ul.email = @Email
                                   AND (@OrgId IS NULL OR ul.organisation_id = @OrgId)
                                 ORDER BY ul.id
                                 LIMIT 1;";

                isOpened = OpenConnection();
                return _conn.Execute(query, new
                {
                    PasswordHash = PasswordHelper.HashPassword(oldPassword),
                    CreatedOn = DateTime.UtcNow,
                    Email = email,
                    OrgId = subdomainOrgId
                });
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
    }
}

/*
 * Data-access methods on UsersRepo that run SQL through Dapper against MySQL. They cover
 * soft-deleting and reading user photos, looking up and writing the facemate_user_id stored per
 * telmevo_user_id, reading employee codes, organisation memberships, role privileges and company
 * ids, inserting a user_organisation row, and listing users at given sites that the current user
 * may see. Every method follows the same shape: a local isOpened flag starts false, OpenConnection
 * sets it, the query runs on the shared _conn, and CloseConnection(isOpened) runs in finally even
 * when the query throws. Most queries keep only rows whose status matches RecordStatus.Active.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;

namespace IncidentReporter.DAL.Repositories
{
    public sealed partial class UsersRepo : BaseRepo
    {
        /// <summary>
        /// Soft delete: matching rows are set to Inactive with modified_by and a UTC modified_on,
        /// not removed. Ids that match no row are ignored without error. There is no status filter,
        /// so rows that are already inactive also get their modified fields rewritten.
        /// </summary>
        public void BulkDeleteUserPhotos(List<int> deleteUserPhotoIds, int modifiedBy)
        {
            // An empty list would build "IN ()", which MySQL rejects, so it returns before any
            // connection is opened; a null list throws from Any.
            if (!deleteUserPhotoIds.Any()) return;

            bool isOpened = false;
            try
            {
                // The ids are integers joined into the SQL text, not bound as parameters. Example:
                // [4, 9] gives "WHERE id IN (4,9)".
                string Query = @"UPDATE user_associated_photos
                         SET status = @Status, modified_by = @ModifiedBy, modified_on = @ModifiedOn
                         WHERE id IN (" + string.Join(",", deleteUserPhotoIds) + ")";


                var prms = new 
                {
                    Status = (int)RecordStatus.Inactive,
                    ModifiedBy = modifiedBy,
                    ModifiedOn = DateTime.UtcNow
                };
                
                isOpened = OpenConnection();
                _conn.Execute(Query, prms);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public List<UserMultiplePhotosDBO> GetUserPhotosByUserPhotoIds(List<int> userPhotoIds, int userId)
        {
            bool isOpened = false;
            try
            {
                const string Query = @"SELECT id AS Id,
                                    user_id AS UserId,
                                    user_image_path AS UserImagePath,
                                    status AS Status,
                                    created_by AS CreatedBy,
                                    modified_by AS ModifiedBy,
                                    created_on AS CreatedOn,
                                    modified_on AS ModifiedOn
                                FROM user_associated_photos 
                                WHERE id IN @UserPhotoIds
                                AND user_id = @UserId
                                AND status = @Status;";

                var prms = new 
                {
                    UserPhotoIds = userPhotoIds,
                    UserId = userId,
                    Status = (int)RecordStatus.Active
                };

                isOpened = OpenConnection();
                return _conn.Query<UserMultiplePhotosDBO>(Query, prms).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Try-style lookup. Rows with a NULL facemate id are skipped; among the rest, the highest
        /// status wins and ties go to the lowest id. When there is no row, FirstOrDefault yields 0,
        /// so the out value is 0 and the result is false. A stored id of 0 or below is also
        /// reported as false.
        /// </summary>
        public bool GetUserFacemateIdByUserId(int userId, out int facemateUserId)
        {
            bool isOpened = false;
            try
            {
                const string Query = @"SELECT
                                facemate_user_id
                            FROM users_facemate_ids
                            WHERE telmevo_user_id = @UserId
                            AND facemate_user_id IS NOT NULL
                            ORDER BY status DESC, id ASC
                            LIMIT 1;";

                isOpened = OpenConnection();
                facemateUserId = _conn.Query<int>(Query, new { UserId = userId }).FirstOrDefault();

                return facemateUserId > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Update-then-insert keyed on TelmevoUserId. Every existing row for that user is updated
        /// and forced to Active, whatever Status the argument carries. Only when the update reports
        /// zero rows is a new row inserted. Example: a user with two rows gets both updated and
        /// nothing inserted.
        /// </summary>
        public void UpsertUserFacemateId(UserFacemateDBO facemateUser)
        {
            bool isOpened = false;
            try
            {
                // The connection is opened before both statements, so the update and the follow-up
                // insert run on the same _conn.
                isOpened = OpenConnection();

                const string Query = @"UPDATE users_facemate_ids
                                SET facemate_user_id = @FacemateUserId,
                                    status = @Status,
                                    modified_on = @ModifiedOn,
                                    modified_by = @ModifiedBy
                                WHERE telmevo_user_id = @TelmevoUserId;";

                var prms = new 
                {
                    FacemateUserId = facemateUser.FacemateUserId,
                    Status = (int)RecordStatus.Active,
                    ModifiedOn = facemateUser.ModifiedOn,
                    ModifiedBy = facemateUser.ModifiedBy,
                    TelmevoUserId = facemateUser.TelmevoUserId
                };

                int affectedRows = _conn.Execute(Query, prms);

                // Insert new data on the block below
                if (affectedRows == 0)
                {
                    const string InsertQuery = @"INSERT INTO users_facemate_ids
                                (telmevo_user_id, facemate_user_id, status, created_on, modified_on,
                                 created_by, modified_by)
                                VALUES (@TelmevoUserId, @FacemateUserId, @Status, @CreatedOn,
                                        @ModifiedOn, @CreatedBy, @ModifiedBy);";

                    var insertPrms = new 
                    {
                        TelmevoUserId = facemateUser.TelmevoUserId,
                        FacemateUserId = facemateUser.FacemateUserId,
                        Status = (int)RecordStatus.Active,
                        CreatedOn = facemateUser.CreatedOn,
                        ModifiedOn = facemateUser.ModifiedOn,
                        CreatedBy = facemateUser.CreatedBy,
                        ModifiedBy = facemateUser.ModifiedBy
                    };

                    _conn.Execute(InsertQuery, insertPrms);
                }
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Adds all items in one multi-row INSERT, taking Status from each item rather than forcing
        /// Active as the upsert does. No check for existing rows is made. Each user adds seven
        /// parameters, so 100 users send 700 in one command.
        /// </summary>
        public void BulkAddUserFacemateIds(List<UserFacemateDBO> facemateUsers)
        {
            // Returning here avoids building "VALUES ;" with no row groups, which would not parse.
            if (!facemateUsers.Any()) return;

            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                string Query = @"INSERT INTO users_facemate_ids (telmevo_user_id, facemate_user_id, status, created_on, modified_on, created_by, modified_by)
                         VALUES ";

                List<string> valueStrings = new List<string>();
                DynamicParameters parameters = new DynamicParameters();

                int index = 0;
                foreach (var user in facemateUsers)
                {
                    // The row index is appended to every parameter name so each row gets its own
                    // set, and all rows go in one INSERT. Example: three users give
                    // @TelmevoUserId0 to @TelmevoUserId2.
                    valueStrings.Add($"(@TelmevoUserId{index}, @FacemateUserId{index}, @Status{index}, @CreatedOn{index}, @ModifiedOn{index}, @CreatedBy{index}, @ModifiedBy{index})");

                    parameters.Add($"TelmevoUserId{index}", user.TelmevoUserId);
                    parameters.Add($"FacemateUserId{index}", user.FacemateUserId);
                    parameters.Add($"Status{index}", user.Status);
                    parameters.Add($"CreatedOn{index}", user.CreatedOn);
                    parameters.Add($"ModifiedOn{index}", user.ModifiedOn);
                    parameters.Add($"CreatedBy{index}", user.CreatedBy);
                    parameters.Add($"ModifiedBy{index}", user.ModifiedBy);
                    index++;
                }

                // Example: two users give "VALUES (@TelmevoUserId0, ...), (@TelmevoUserId1, ...);"
                // bound against the parameters collected in the loop.
                Query += string.Join(", ", valueStrings) + ";";
                _conn.Execute(Query, parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// All active photos of one user, with no ordering; a user with none gets an empty list.
        /// </summary>
        public List<UserMultiplePhotosDBO> GetUserMultiplePhotos(int userId)
        {
            bool isOpened = false;
            try
            {
                const string Query = @"SELECT id AS Id,
                                    user_id AS UserId,
                                    user_image_path AS UserImagePath,
                                    status AS Status,
                                    created_by AS CreatedBy,
                                    modified_by AS ModifiedBy,
                                    created_on AS CreatedOn,
                                    modified_on AS ModifiedOn
                                FROM user_associated_photos 
                                WHERE user_id = @UserId
                                AND status = @Status;";

                var prms = new 
                {
                    UserId = userId,
                    Status = (int)RecordStatus.Active
                };

                isOpened = OpenConnection();
                return _conn.Query<UserMultiplePhotosDBO>(Query, prms).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Maps user id to employee code for active users only. Ids that are missing or inactive
        /// are absent from the dictionary, and null or blank codes become empty strings. Example:
        /// user 5 with "E12" and user 6 with NULL give {5: "E12", 6: ""}.
        /// </summary>
        public Dictionary<int, string> GetEmployeeCodesByUserIds(List<int> userIds)
        {
            bool isOpened = false;
            try
            {
                const string Query = "SELECT id, employee_number FROM users WHERE id IN @UserIds AND status = @Status;";

                var prms = new
                {
                    UserIds = userIds,
                    Status = (int)RecordStatus.Active
                };

                isOpened = OpenConnection();
                var rows = _conn.Query(Query, prms);

                // Rows come back as Dapper dynamic rows, so the column names id and
                // employee_number must match exactly and are cast at runtime.
                return rows.ToDictionary(
                row => (int)row.id,
                row => (string)(string.IsNullOrWhiteSpace((string)row.employee_number) ? string.Empty : row.employee_number));
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// QuerySingleOrDefault returns null when no active user matches and throws if more than
        /// one row comes back.
        /// </summary>
        public string GetEmployeeCodeByUserId(int userId)
        {
            bool isOpened = false;
            try
            {
                var prms = new
                {
                    UserId = userId,
                    Status = (int)RecordStatus.Active
                };

                isOpened = OpenConnection();
                var result = _conn.QuerySingleOrDefault<string>(@"
                        SELECT employee_number
                        FROM users
                        WHERE id = @UserId
                          AND status = @Status;", prms);

                // A missing user, an inactive user and a blank code all return the empty string,
                // so callers cannot tell these cases apart.
                return string.IsNullOrWhiteSpace(result) ? string.Empty : result;

            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns one active membership with only organisationId filled, or null when there is
        /// none. With several active memberships the chosen row is not fixed, because there is no
        /// ORDER BY. Status is passed as the enum, which Dapper sends as its underlying number. A
        /// null userId makes "user_id = NULL", which matches no row.
        /// </summary>
        public UserDBO GetAppUserOrgId(int? userId)
        {
            bool isOpened = false;
            try
            {
                const string Query = @"SELECT  uo.organisation_id as organisationId			       
                                 FROM user_organisation uo
								 where uo.user_id=@userId AND uo.is_active= @Status";
                var prms = new
                {
                    userId = userId,
                    Status = RecordStatus.Active
                };

                isOpened = OpenConnection();

                return _conn.Query<UserDBO>(Query, prms).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Lists every organisation where the user's membership has is_active = 1, checking
        /// is_active only and not status, in no set order. A null userId yields an empty list.
        /// </summary>
        public List<int> GetUserOrganisationIds(int? userId)
        {
            bool isOpened = false;
            try
            {
                const string Query = @"SELECT uo.organisation_id as organisationId								       
                                 FROM user_organisation uo          
								 where uo.user_id=@userId AND uo.is_active=1";
                var prms = new
                {
                    userId = userId
                };

                isOpened = OpenConnection();

                return _conn.Query<int>(Query, prms).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// The name is matched case-insensitively by lowering both sides. No match returns 0, the
        /// default int. If names differ only in case, LIMIT 1 picks one of them without a set
        /// order.
        /// </summary>
        public int GetMimetoRoleIdByName(string roleName)
        {
            bool isOpened = false;
            try
            {
                const string Query =
                    @"SELECT id FROM mimeto_roles 
                         WHERE LOWER(name) = LOWER(@roleName)
                         LIMIT 1;";

                var prms = new
                {
                    roleName = roleName
                };

                isOpened = OpenConnection();

                return _conn.QueryFirstOrDefault<int>(Query, prms);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Inner join, so privilege rows whose module row is missing are dropped. Read, Create and
        /// Update are quoted with backticks because they are MySQL reserved words. A role id with
        /// no privilege rows gives an empty list.
        /// </summary>
        public List<RoleModulePrivilegesDTO> GetModulePermissionsByMimetoRoleId(int mimetoRoleId)
        {
            bool isOpened = false;
            try
            {
                const string Query = @"
                                SELECT 
                                    amp.mimeto_module_id AS MimetoModuleId,
                                    am.name AS MimetoModuleName,
                                    amp.read AS `Read`,
                                    amp.create AS `Create`,
                                    amp.update AS `Update`
                                FROM mimeto_module_privileges amp
                                INNER JOIN mimeto_modules am ON amp.mimeto_module_id = am.id
                                WHERE amp.mimeto_role_id = @MimetoRoleId;";

                var parameters = new
                {
                    MimetoRoleId = mimetoRoleId
                };

                isOpened = OpenConnection();

                return _conn.Query<RoleModulePrivilegesDTO>(Query, parameters).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Exact name match within one organisation among rows with status 1. Not found returns 0;
        /// with several matches the first row returned is used.
        /// </summary>
        public int GetCompanyIdByCompanyName(string companyName, int orgId)
        {
            bool isOpened = false;
            try
            {
                const string Query = @"
                                SELECT id 
                                FROM ptw_companies 
                                WHERE company_name = @CompanyName 
                                  AND organisation_id = @OrgId
                                  AND status = 1;";

                var parameters = new
                {
                    CompanyName = companyName,
                    OrgId = orgId
                };

                isOpened = OpenConnection();

                return _conn.Query<int>(Query, parameters).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Writes directly into the caller's object before inserting: timestamps, Active status,
        /// and defaults for null flags. The caller therefore sees these values afterwards.
        /// </summary>
        public int InsertUsersToUserOrganisation(UserOrganisationDBO userOrgDetails)
        {
            bool isOpened = false;
            try
            {
                // OrgUserCreatedOn and CreatedOn read the clock separately and may differ
                // slightly; ModifiedOn copies CreatedOn, so those two are equal.
                userOrgDetails.OrgUserCreatedOn = DateTime.UtcNow;
                userOrgDetails.CreatedOn = DateTime.UtcNow;
                userOrgDetails.ModifiedOn = userOrgDetails.CreatedOn;
                userOrgDetails.Status = RecordStatus.Active;
                // Null flags default to false except IsActive, which defaults to true. Example:
                // ShowAllIncidents null becomes false, and IsActive null becomes true.
                userOrgDetails.IsSelectAll = userOrgDetails.IsSelectAll ?? false;
                userOrgDetails.IsSelectAllFieldStaff = userOrgDetails.IsSelectAllFieldStaff ?? false;
                userOrgDetails.ShowAllIncidents = userOrgDetails.ShowAllIncidents ?? false;
                userOrgDetails.ReceiveAllPtwNotifications = userOrgDetails.ReceiveAllPtwNotifications ?? false;
                userOrgDetails.SeeAllPtws = userOrgDetails.SeeAllPtws ?? false;
                userOrgDetails.IsActive = userOrgDetails.IsActive ?? true;

                // The INSERT and SELECT LAST_INSERT_ID() run as one command on one connection. The
                // INSERT yields no result set, so ExecuteScalar reads the new row's id, and
                // Convert.ToInt32 narrows it to an int.
                const string Query = @"INSERT INTO user_organisation(
                        user_id, organisation_id, user_login_id, status, created_at, modified_at, verification_status, role_id, 
                        is_portal_user, select_all_division, select_all_division_field_staff, show_all_incidents, created_date, 
                        receive_all_ptw_notification, see_all_ptws, user_type, additional_qualifications, contract_started_on, contract_expires_on, is_active)
                 VALUES(
                        @UserId, @OrganisationId, @UserLoginId, @Status, @CreatedOn, @ModifiedOn, @VerificationStatus, @Role, 
                        @IsPortalUser, @IsSelectAll, @IsSelectAllFieldStaff, @ShowAllIncidents, @OrgUserCreatedOn, 
                        @ReceiveAllPtwNotifications, @SeeAllPtws, @UserType, @AdditionalQualifications, @ContractStartedOn, @ContractEndsOn, @IsActive);
                 SELECT LAST_INSERT_ID();";

                isOpened = OpenConnection();

                // Some names differ between object and column: Role goes to role_id, UserTypeName
                // to user_type, OrgUserCreatedOn to created_date, and ContractEndsOn to
                // contract_expires_on.
                return Convert.ToInt32(_conn.ExecuteScalar(Query, new
                {
                    UserId = userOrgDetails.UserId,
                    OrganisationId = userOrgDetails.OrganisationId,
                    UserLoginId = userOrgDetails.UserLoginId,
                    Status = userOrgDetails.Status,
                    CreatedOn = userOrgDetails.CreatedOn,
                    ModifiedOn = userOrgDetails.ModifiedOn,
                    VerificationStatus = userOrgDetails.VerificationStatus,
                    Role = userOrgDetails.Role,
                    IsPortalUser = userOrgDetails.IsPortalUser,
                    IsSelectAll = userOrgDetails.IsSelectAll,
                    IsSelectAllFieldStaff = userOrgDetails.IsSelectAllFieldStaff,
                    ShowAllIncidents = userOrgDetails.ShowAllIncidents,
                    OrgUserCreatedOn = userOrgDetails.OrgUserCreatedOn,
                    ReceiveAllPtwNotifications = userOrgDetails.ReceiveAllPtwNotifications,
                    SeeAllPtws = userOrgDetails.SeeAllPtws,
                    UserType = userOrgDetails.UserTypeName,
                    AdditionalQualifications = userOrgDetails.AdditionalQualifications,
                    ContractStartedOn = userOrgDetails.ContractStartedOn,
                    ContractEndsOn = userOrgDetails.ContractEndsOn,
                    IsActive = userOrgDetails.IsActive
                }));
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Lists active users at the given sites within orgId, filtered by who is asking. If the
        /// current user's type is Employee, every matching user is returned. If it is Contractor,
        /// only users whose company equals the first company row found for the current user are
        /// returned. Any other type gets no rows.
        /// </summary>
        public async Task<List<UserFilterDTO>> GetFieldStaffAndAppUsersAsync(
                                        int orgId, 
                                        int currentUserId, 
                                        List<int> siteIds, 
                                        int? role)
        {
            bool isOpened = false;
            try
            {
                // GROUP BY iss.user_id collapses duplicates from several sites or company rows
                // into one entry per user, ordered by display name. The role condition relies on
                // AND binding tighter than OR: with no role given, role_id must be in @roles;
                // otherwise it must equal @role.
                const string Query = @"
            SELECT 
                iss.user_id AS UserId,
                u.display_name AS UserName,
                puc.ptw_company_id AS CompanyId,
                uo.organisation_id AS OrganisationId
            FROM incident_sites iss
            JOIN users u ON u.id = iss.user_id AND u.status = @Status
            JOIN user_organisation uo ON uo.user_id = u.id AND uo.organisation_id = @orgId AND uo.is_active = @Status
            JOIN user_companies puc ON puc.user_id = u.id AND puc.organisation_id = @orgId
            JOIN incident_locations il ON il.id = iss.incident_location_id AND il.organisation_id = @orgId AND il.status = @Status AND il.is_active = @Status
            WHERE iss.incident_location_id IN @siteIds
            AND (
                (SELECT uo2.user_type 
                 FROM user_organisation uo2 
                 WHERE uo2.user_id = @currentUserId AND uo2.organisation_id = @orgId AND uo2.is_active = @Status
                 LIMIT 1) = @EmployeeType
                OR (
                    (SELECT uo2.user_type 
                     FROM user_organisation uo2 
                     WHERE uo2.user_id = @currentUserId AND uo2.organisation_id = @orgId AND uo2.is_active = @Status
                     LIMIT 1) = @ContractorType
                    AND puc.ptw_company_id = (
                        SELECT puc2.ptw_company_id 
                        FROM user_companies puc2 
                        WHERE puc2.user_id = @currentUserId AND puc2.organisation_id = @orgId
                        LIMIT 1
                    )
                )
            )
            AND (
                @role IS NULL AND uo.role_id IN @roles
                OR @role IS NOT NULL AND uo.role_id = @role
            )
            GROUP BY iss.user_id
            ORDER BY u.display_name;";

                // The roles list is used only when role is null. User types are compared as their
                // enum names from ToString. Status goes out as the enum's number and is used for
                // both status and is_active checks.
                var parameters = new
                {
                    orgId = orgId,
                    currentUserId = currentUserId,
                    siteIds = siteIds,
                    role = role,
                    Status = RecordStatus.Active,
                    roles = new List<int> { 3, 1 },
                    EmployeeType = UserType.Employee.ToString(),
                    ContractorType = UserType.Contractor.ToString()
                };

                isOpened = OpenConnection();

                // CloseConnection runs in finally only after the awaited query has completed.
                return (await _conn.QueryAsync<UserFilterDTO>(Query, parameters)).ToList() ?? new List<UserFilterDTO>();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Unlike GetUserOrganisationIds, this requires both is_active and status to equal Active's
        /// number. It returns the ids oldest membership first by created_at, or an empty list.
        /// </summary>
        public List<int> GetOrganisationsByUserId(int userId)
        {
            bool isOpened = false;
            try
            {
                const string Query = @"SELECT 
	                                organisation_id 
                                FROM user_organisation AS o
                                WHERE o.user_id = @UserId AND
                                      o.is_active = @Status AND
                                      o.status = @Status
                               ORDER BY o.created_at ASC;";

                var prms = new
                {
                    UserId = userId,
                    Status = (int)RecordStatus.Active
                };

                isOpened = OpenConnection();

                return _conn.Query<int>(Query, prms).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
    }
}

using Dapper;
using IncidentReporter.DAL.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Text;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    public sealed partial class UsersRepo : BaseRepo
    {
        /// <summary>
        /// Retrieves a list of distinct user IDs from the database based on the specified organization ID and role IDs.
        /// This method is part of the UsersRepo repository in the DAL responsible for managing user-related data access.
        /// </summary>
        /// <param name="orgId">
        /// The ID of the organization to which the users belong. 
        /// Only users within this organization will be considered in the query.
        /// </param>
        /// <param name="roleIds">
        /// A list of role IDs to filter users by.
        /// Only users assigned to one or more of these roles within the organization will be included.
        /// If the list is null or contains no items, the method returns an empty list without performing a database query.
        /// </param>
        /// <returns>
        /// A list of unique user IDs (List of int) that match the given organization and role criteria.
        /// If no matching records are found or roleIds is null/empty, returns an empty list.
        /// </returns>
        public List<int> GetUsersIdByRoleIds(int orgId, List<int> roleIds, int? siteId = null)
        {
            // Returning early avoids sending an empty IN list to the database; Dapper would expand
            // an empty list into a clause that matches nothing, so the result is the same but no
            // connection is opened.
            if (roleIds == null || roleIds.Count == 0)
            {
                return new List<int>();
            }

            // isOpened records whether this call opened the connection. The finally block passes
            // it on so that only a connection opened here is closed, and a connection the caller
            // already had open is left open.
            var isOpened = false;
            try
            {
                var sql = @"SELECT u.id
                                 FROM user_mimeto_role ur
                                 JOIN users u 
                                      ON ur.user_id = u.id
                                      AND u.status = @Status
                                 WHERE ur.org_id = @OrgId
                                     AND ur.mimeto_role_id IN @RoleIds
                                     AND (@SiteId IS NULL OR EXISTS (
                                         SELECT 1
                                         FROM incident_sites s
                                         WHERE s.user_id = u.id
                                             AND s.incident_location_id = @SiteId))
                                 GROUP BY u.id";

                var parameters = new
                {
                    OrgId = orgId,
                    RoleIds = roleIds,
                    Status = RecordStatus.Active,
                    SiteId = siteId > 0 ? siteId : (int?)null
                };

                // The connection is opened inside the try block, so CloseConnection in finally
                // runs even if the query throws.
                isOpened = OpenConnection();

                return _conn.Query<int>(sql, parameters).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Retrieves a list of user-specific grid filter preferences along with their associated lookup details
        /// for the given organization and user. Supports optional filtering by module ID and preference name.
        /// </summary>
        /// <param name="orgId">The organization ID.</param>
        /// <param name="userId">The user ID.</param>
        /// <param name="userFilterParams">
        /// Filter object containing optional MimetoModuleId and PreferenceName.
        /// </param>
        /// <returns>List of UserGridPreferencesDTO objects.</returns>
        public List<UserGridPreferencesDTO> GetUserPreferencesByOrgIdAndUserId(int orgId, int userId, UserGridPreferenceFilterParams userFilterParams)
        {
            var isOpened = false;
            try
            {
                var sqlQuery = new StringBuilder();
                sqlQuery.Append(@"
                                SELECT 
	                                ug.Id AS UserGridPreferenceId,
                                    ug.uid AS PreferenceUId, 
                                    ugl.id AS UserGridPreferenceLookupId, 
                                    ugl.mimeto_module_id AS MimetoModuleId,
                                    ugl.organisation_grid_filter_preferences_lookup_id AS OrganisationFilterPreferencesLookupId,
                                    ugl.preference_name AS PreferenceName,
                                    ugl.preferences_json AS PreferencesJson,
                                    ugl.created_by AS CreatedBy,
                                    ugl.modified_by AS ModifiedBy,
                                    ugl.created_on AS CreatedOn,
                                    ugl.modified_on AS ModifiedOn,
                                    ugl.status AS Status
                                FROM user_grid_filter_preferences AS ug
                                JOIN user_grid_filter_preferences_lookup AS ugl ON ugl.user_filter_preferences_id = ug.id
                                WHERE ug.organisation_id = @OrgId AND 
	                                  ug.user_id = @UserId");

                // Both null and zero mean "no module filter". The clause is appended only for a
                // real module ID, so the @MimetoModuleId value sent below is ignored when it is
                // absent.
                if (userFilterParams.MimetoModuleId != null && userFilterParams.MimetoModuleId != default(int))
                {
                    sqlQuery.Append(" AND ugl.mimeto_module_id = @MimetoModuleId ");
                }

                // Whitespace-only names count as no filter. The PreferenceName parameter is still
                // sent as an empty string, but it is only used if this clause was appended.
                if (!string.IsNullOrWhiteSpace(userFilterParams.PreferenceName))
                {
                    sqlQuery.Append(" AND ugl.preference_name = @PreferenceName ");
                }

                // The status clauses go last and are joined with AND, so the optional filters
                // above must start with " AND " and may be appended in any order.
                sqlQuery.Append(@" AND ug.status = @Status AND 
                                ugl.status = @Status;");

                // The connection is opened only after the SQL text is complete, so it is not held
                // while the query is being built.
                isOpened = OpenConnection();

                var result = _conn.Query<UserGridPreferencesDTO>(sqlQuery.ToString(), new
                {
                    OrgId = orgId,
                    UserId = userId,
                    MimetoModuleId = userFilterParams.MimetoModuleId != null ? userFilterParams.MimetoModuleId : default(int?),
                    PreferenceName = !string.IsNullOrWhiteSpace(userFilterParams.PreferenceName) ? userFilterParams.PreferenceName : string.Empty,
                    Status = RecordStatus.Active
                });

                return result.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Retrieves the default organization-level grid-filter preferences for a given organization,
        /// optionally filtered by module and preference name.
        /// </summary>
        /// <param name="orgId">The organization ID.</param>
        /// <param name="userGridPreferenceFilterParams">
        /// Filter parameters including MimetoModuleId and PreferenceName.
        /// Both parameters are optional and only applied when provided.
        /// </param>
        /// <returns>
        /// A list of UserGridPreferencesDTO objects representing matching default organization filter preferences.
        /// </returns>
        public List<UserGridPreferencesDTO> GetOrgDefaultPreferenceByOrgId(int orgId, UserGridPreferenceFilterParams userGridPreferenceFilterParams)
        {
            var isOpened = false;
            try
            {
                var sqlQuery = new StringBuilder();
                sqlQuery.Append(@"
                                SELECT 
	                                og.id AS Id,
	                                og.uid AS PreferenceUId,
                                    ogl.id AS PreferenceId,
                                    ogl.mimeto_module_id AS MimetoModuleId,
                                    ogl.preference_name AS PreferenceName,
                                    ogl.preferences_json AS PreferencesJson,
                                    ogl.created_by AS CreatedBy,
                                    ogl.modified_by AS ModifiedBy,
                                    ogl.created_on AS CreatedOn,
                                    ogl.modified_on AS ModifiedOn,
                                    ogl.status AS Status
                                FROM organisation_grid_filter_preferences AS og
                                JOIN organisation_grid_filter_preferences_lookup AS ogl ON ogl.organisation_filter_preferences_id = og.id
                                WHERE og.organisation_id = @OrgId");

                // As in the user query, a module ID of null or zero applies no module filter.
                if (userGridPreferenceFilterParams.MimetoModuleId != null && userGridPreferenceFilterParams.MimetoModuleId != default(int))
                {
                    sqlQuery.Append(" AND ogl.mimeto_module_id = @MimetoModuleId ");
                }

                if (!string.IsNullOrWhiteSpace(userGridPreferenceFilterParams.PreferenceName))
                {
                    sqlQuery.Append(" AND ogl.preference_name = @PreferenceName ");
                }

                // The status filter is appended after the optional clauses so the WHERE clause
                // always ends with both active checks.
                sqlQuery.Append(@" AND og.status = @Status AND
                                ogl.status = @Status;");

                isOpened = OpenConnection();

                // The columns are aliased to UserGridPreferencesDTO property names. This DTO's ID
                // fields are named differently from those selected in
                // GetUserPreferencesByOrgIdAndUserId, so only the properties whose names match the
                // aliases here are filled.
                var result = _conn.Query<UserGridPreferencesDTO>(sqlQuery.ToString(), new
                {
                    OrgId = orgId,
                    MimetoModuleId = userGridPreferenceFilterParams.MimetoModuleId != null ? userGridPreferenceFilterParams.MimetoModuleId : default(int?),
                    PreferenceName = !string.IsNullOrWhiteSpace(userGridPreferenceFilterParams.PreferenceName) ? userGridPreferenceFilterParams.PreferenceName : string.Empty,
                    Status = RecordStatus.Active
                });

                return result.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }


        /// <summary>
        /// Retrieves the default organization-level grid-filter preferences with Organisational Preference Id
        /// for a given organization, optionally filtered by module and preference name.
        /// </summary>
        /// <param name="orgId">The organization ID.</param>
        /// <param name="userGridPreferenceFilterParams">
        /// Filter parameters including MimetoModuleId and PreferenceName.
        /// Both parameters are optional and only applied when provided.
        /// </param>
        /// <returns>
        /// A list of OrgGridPreferencesDTO objects representing matching default organization filter preferences.
        /// </returns>
        public List<OrgGridPreferencesDTO> GetOrgDefaultPreferenceByOrgPrefByOrgId(int orgId, UserGridPreferenceFilterParams userGridPreferenceFilterParams)
        {
            var isOpened = false;
            try
            {
                var sqlQuery = new StringBuilder();
                sqlQuery.Append(@"
                                SELECT 
	                                og.id AS OrgGridPreferenceId,
	                                og.uid AS PreferenceUId,
                                    ogl.id AS OrgGridPreferenceLookupId,
                                    ogl.mimeto_module_id AS MimetoModuleId,
                                    ogl.preference_name AS PreferenceName,
                                    ogl.preferences_json AS PreferencesJson,
                                    ogl.created_by AS CreatedBy,
                                    ogl.modified_by AS ModifiedBy,
                                    ogl.created_on AS CreatedOn,
                                    ogl.modified_on AS ModifiedOn,
                                    ogl.status AS Status
                                FROM organisation_grid_filter_preferences AS og
                                JOIN organisation_grid_filter_preferences_lookup AS ogl ON ogl.organisation_filter_preferences_id = og.id
                                WHERE og.organisation_id = @OrgId ");

                // A module ID of null or zero means no module filter.
                if (userGridPreferenceFilterParams.MimetoModuleId != null && userGridPreferenceFilterParams.MimetoModuleId != default(int))
                {
                    sqlQuery.Append(" AND ogl.mimeto_module_id = @MimetoModuleId ");
                }

                if (!string.IsNullOrWhiteSpace(userGridPreferenceFilterParams.PreferenceName))
                {
                    sqlQuery.Append(" AND ogl.preference_name = @PreferenceName ");
                }

                sqlQuery.Append(@" AND og.status = @Status AND
                                ogl.status = @Status;");

                isOpened = OpenConnection();

                var result = _conn.Query<OrgGridPreferencesDTO>(sqlQuery.ToString(), new
                {
                    OrgId = orgId,
                    MimetoModuleId = userGridPreferenceFilterParams.MimetoModuleId != null ? userGridPreferenceFilterParams.MimetoModuleId : default(int?),
                    PreferenceName = !string.IsNullOrWhiteSpace(userGridPreferenceFilterParams.PreferenceName) ? userGridPreferenceFilterParams.PreferenceName : string.Empty,
                    Status = RecordStatus.Active
                });

                return result.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Retrieves an existing user preference record for the specified organization and user.
        /// The lookup checks for an existing Active record in the database.
        /// </summary>
        /// <param name="orgId">The organization ID.</param>
        /// <param name="userId">The user ID.</param>
        /// <returns>
        /// A UserGridPreferenceDBO object if an existing preference exists; otherwise returns null.
        /// </returns>
        public UserGridPreferenceDBO GetExistingUserPreferenceByUserIdAndOrgId(int orgId, int userId)
        {
            var isOpened = false;
            try
            {
                var sqlQuery = @"SELECT id AS Id,
                                    uid AS PreferenceUId,
                                    user_id AS UserId,
                                    organisation_id AS OrganisationId,
                                    created_on AS CreatedOn,
                                    modified_on AS ModifiedOn,
                                    created_by AS CreatedBy,
                                    modified_by AS ModifiedBy,
                                    status AS Status
                                FROM user_grid_filter_preferences
                                WHERE organisation_id = @OrgId AND user_id = @UserId AND status = @Status;";

                isOpened = OpenConnection();

                var result = _conn.Query<UserGridPreferenceDBO>(sqlQuery, new
                {
                    OrgId = orgId,
                    UserId = userId,
                    Status = RecordStatus.Active
                }).FirstOrDefault();

                // Null means the user has no active preference header yet. The lookup and update
                // methods below need a header ID to work with.
                return result;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Retrieves the user grid preference lookup details 
        /// for the given user preference, module and preference lookup ID.
        /// </summary>
        /// <param name="userFilterPreferenceId">The user preference ID.</param>
        /// <param name="moduleId">The module ID.</param>
        /// <param name="preferenceId">The preference lookup ID.</param>
        /// <returns>
        /// A UserGridPreferenceLookupDBO object if an existing preference lookup exists; otherwise returns null.
        /// </returns>
        public UserGridPreferenceLookupDBO GetUserGridPreferenceLookupDetailsByUserIdOrgIdAndModuleId(int userFilterPreferenceId, int moduleId, int preferenceId)
        {
            var isOpened = false;
            try
            {
                var sqlQuery = @"SELECT id AS Id,
                                    user_filter_preferences_id AS UserFilterPreferenceId,
                                    mimeto_module_id AS MimetoModuleId,
                                    preference_name AS PreferenceName,
                                    preferences_json AS PreferencesJson,
                                    created_on AS CreatedOn,
                                    modified_on AS ModifiedOn,
                                    created_by AS CreatedBy,
                                    modified_by AS ModifiedBy,
                                    status AS Status
                                FROM user_grid_filter_preferences_lookup
                                WHERE id = @PreferenceId AND user_filter_preferences_id = @UserFilterPreferenceId AND 
	                                  mimeto_module_id = @MimetoModuleId AND 
                                      status = @Status;";

                isOpened = OpenConnection();

                var result = _conn.Query<UserGridPreferenceLookupDBO>(sqlQuery, new
                {
                    UserFilterPreferenceId = userFilterPreferenceId,
                    MimetoModuleId = moduleId,
                    PreferenceId = preferenceId,
                    Status = RecordStatus.Active
                }).FirstOrDefault();

                return result;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Retrieves the Organisation Filter Preference Lookup Id for the specified organization.
        /// </summary>
        public int GetOrgPreferenceLookupIdByOrgIdMimetoModuleIdAndPreferenceName(int orgId, int mimetoModuleId, string preferenceName)
        {
            var isOpened = false;
            try
            {
                var sqlQuery = @"SELECT 
	                                ogl.id
                                FROM organisation_grid_filter_preferences AS og
                                JOIN organisation_grid_filter_preferences_lookup AS ogl ON ogl.organisation_filter_preferences_id = og.id
                                WHERE og.organisation_id = @OrgId AND 
                                      ogl.mimeto_module_id = @MimetoModuleId AND
                                      ogl.preference_name = @PreferenceName AND 
                                      og.status = @Status AND
                                      ogl.status = @Status";

                isOpened = OpenConnection();

                // Without an ORDER BY, the ID chosen among several active matches depends on the
                // database.
                var result = _conn.Query<int>(sqlQuery, new
                {
                    OrgId = orgId,
                    MimetoModuleId = mimetoModuleId,
                    PreferenceName = preferenceName,
                    Status = RecordStatus.Active
                }).FirstOrDefault();

                return result;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Retrieves all visitors for a specific organization, ordered alphabetically by visitor name.
        /// Returns the list directly without paginated result wrapper.
        /// </summary>
        public async Task<List<UserDropDownDTO>> GetVisitorsByOrganisation(int orgId)
        {
            var isOpened = false;
            try
            {
                string sql = @"
                                SELECT 
                                id AS UserId,
                                visitor_name AS DisplayName
                                FROM visitors_visiting_records
                                WHERE organisation_id = @OrgId
                                AND status = @Status
                                ORDER BY visitor_name";

                isOpened = OpenConnection();
                // The connection is opened synchronously and only the query is awaited. The
                // finally block still closes it after the awaited query completes or fails.
                var result = await _conn.QueryAsync<UserDropDownDTO>(sql, new
                {
                    OrgId = orgId,
                    Status = RecordStatus.Active
                });

                return result.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Retrieves a list of users filtered by organisation IDs and role IDs.
        /// Only returns active users in active organisations and active user-organisation links.
        /// </summary>
        public async Task<List<UserInfo>> GetUsersByRoles(List<int> orgIds, List<int> roleIds)
        {
            var isOpened = false;
            try
            {
                var sql = @"
                            SELECT DISTINCT u.id AS UserId,
                                            uo.organisation_id AS OrganisationId,
                                            u.display_name AS DisplayName,
                                            u.email AS Email       
                            FROM users u
                            INNER JOIN user_organisation uo ON uo.user_id = u.id
                                AND uo.status = @Status AND uo.is_active = @Status
                            INNER JOIN user_mimeto_role ur ON ur.user_id = u.id AND ur.org_id = uo.organisation_id
                            WHERE uo.organisation_id IN @OrgIds
                              AND ur.mimeto_role_id IN @RoleIds
                              AND u.status = @Status;";

                var param = new
                {
                    OrgIds = orgIds,
                    RoleIds = roleIds,
                    Status = RecordStatus.Active
                };

                isOpened = OpenConnection();
                return (await _conn.QueryAsync<UserInfo>(sql, param)).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Retrieves site-based users (non-admin roles) from the specified organisations.
        /// Used when Child-Site Escalation is enabled to find users assigned to sites.
        /// </summary>
        public async Task<List<UserSiteInfo>> GetSiteBasedUsers(List<int> orgIds, List<int> excludedRoleIds)
        {
            var isOpened = false;
            try
            {
                var sql = @"
                            SELECT DISTINCT 
                                   u.id AS UserId,
                                   il.organisation_id AS OrganisationId,
                                   u.display_name AS DisplayName,
                                   u.email AS Email,
                                   i.incident_location_id AS SiteId
                            FROM users u
                            INNER JOIN user_organisation uo 
                                ON uo.user_id = u.id AND uo.status = @Status
                            INNER JOIN incident_sites i 
                                ON i.user_id = u.id
                            INNER JOIN incident_locations il 
                                ON il.id = i.incident_location_id AND il.organisation_id = uo.organisation_id
                            WHERE uo.organisation_id IN @OrgIds
                              AND il.status = @Status
                              AND il.is_active = @Status
                              AND u.status = @Status                              
                              AND NOT EXISTS (
                                  SELECT 1
                                  FROM user_mimeto_role ur
                                  WHERE ur.user_id = u.id
                                    AND ur.org_id = uo.organisation_id
                                    AND ur.mimeto_role_id IN @ExcludedRoleIds
                              )
                            GROUP BY u.id, il.organisation_id, u.display_name, i.incident_location_id;";

                var param = new
                {
                    OrgIds = orgIds,
                    ExcludedRoleIds = excludedRoleIds,
                    Status = RecordStatus.Active
                };

                isOpened = OpenConnection();
                return (await _conn.QueryAsync<UserSiteInfo>(sql, param)).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the user_kpi_master_id from the user's most recent user_kpi entry.
        /// Returns null if the user has no entries in user_kpis.
        /// </summary>
        /// <param name="userId">User ID</param>
        /// <param name="orgId">Organisation ID</param>
        /// <returns>user_kpi_master_id or null if no user KPI entries</returns>
        public int? GetLastKpiMasterIdForUser(int userId, int orgId)
        {
            var isOpened = false;
            string sql;
            try
            {
                sql = @"SELECT c.user_kpi_master_id
                                 FROM user_kpis uk
                                 INNER JOIN user_kpi_master_config c 
                                     ON uk.user_kpi_master_config_id = c.id
                                 WHERE uk.organisation_id = @OrgId
                                     AND uk.user_id = @UserId
                                     AND uk.status = @RecordStatus
                                     AND c.status = @RecordStatus
                                 ORDER BY uk.created_on DESC
                                 LIMIT 1;";

                var parameters = new { OrgId = orgId, UserId = userId, RecordStatus = RecordStatus.Active };

                isOpened = OpenConnection();
                // The result is read as int? so that "no rows" gives null rather than 0.
                return _conn.ExecuteScalar<int?>(sql, parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public List<UserDBO> GetAllExistingUsersForEmailMobileNumberAndUid(string email, string mobileNumber, string userUid,
            int countryId)
        {
            var isOpened = false;
            try
            {
                var queryBuilder = new StringBuilder();
                queryBuilder.Append(@"SELECT u.id as Id, 
                            u.first_name as FirstName,
                            u.last_name as LastName,
                            u.display_name as DisplayName,
                            u.role_id as Role,
                            u.email as Email,
                            u.mobile_number as MobileNumber
                            FROM users as u WHERE u.status = 1");

                var conditions = new List<string>();

                if (!string.IsNullOrEmpty(email))
                {
                    conditions.Add("u.email = @Email");
                }

                if (!string.IsNullOrEmpty(mobileNumber))
                {
                    // A mobile number only matches together with countryId, so the same number in
                    // another country is not a match. countryId is used only when a mobile number
                    // is given.
                    conditions.Add("(u.mobile_number = @Mobile AND u.country_id = @CountryId)");
                }

                if (!string.IsNullOrEmpty(userUid))
                {
                    conditions.Add("u.user_uid = @UserUid");
                }

                // Conditions are joined with OR inside parentheses so that the status filter
                // applies to every alternative. With all three identifiers empty, no clause is
                // added and every active user is returned.
                if (conditions.Any())
                {
                    queryBuilder.Append(" AND (");
                    queryBuilder.Append(string.Join(" OR ", conditions));
                    queryBuilder.Append(")");
                }

                // Every parameter is always sent, even when unused, because the SQL refers only to
                // the parameters whose conditions were added.
                var parameters = new
                {
                    Email = email,
                    Mobile = mobileNumber,
                    CountryId = countryId,
                    UserUid = userUid,
                };

                isOpened = OpenConnection();

                var result = _conn.Query<UserDBO>(queryBuilder.ToString(), parameters);

                return result.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Inserts a new record into the user_grid_filter_preferences table and returns its newly generated ID.
        /// </summary>
        /// <param name="userGridPreference">
        /// The user grid preference data to insert (UID, user, organisation, timestamps, status).
        /// </param>
        /// <returns>
        /// The auto-incremented ID of the newly inserted record.
        /// </returns>
        public int InsertUserGridPreference(UserGridPreferenceDBO userGridPreference)
        {
            var isOpened = false;
            try
            {
                // The insert and SELECT LAST_INSERT_ID() run as one command on the same
                // connection, so the ID returned belongs to this insert even when other sessions
                // are inserting at the same time.
                string sql = @"INSERT INTO user_grid_filter_preferences(uid,user_id,organisation_id,created_on,modified_on,created_by,modified_by,status)
                                VALUES(@PreferenceUId,@UserId,@OrganisationId,@CreatedOn,@ModifiedOn,@CreatedBy,@ModifiedBy,@Status); SELECT LAST_INSERT_ID();";

                isOpened = OpenConnection();
                // Dapper binds the DBO's properties by name, so PreferenceUId, UserId,
                // OrganisationId and the audit fields must exist on UserGridPreferenceDBO with
                // those names.
                return _conn.ExecuteScalar<int>(sql, userGridPreference);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Inserts a new record into the user_grid_filter_preferences_lookup table and returns its newly generated ID.
        /// </summary>
        /// <param name="userGridPreferenceLookup">
        /// The lookup object containing module-specific preference information for the user.
        /// </param>
        /// <returns>
        /// The auto-incremented ID of the newly inserted lookup record.
        /// </returns>
        public int InsertUserGridPreferenceLookup(UserGridPreferenceLookupDBO userGridPreferenceLookup)
        {
            var isOpened = false;
            try
            {
                // UserFilterPreferenceId must be the ID of an existing header, for example one
                // returned by InsertUserGridPreference. OrganisationFilterPreferencesLookupId
                // links this row to an organisation default lookup row.
                string sql = @"INSERT INTO user_grid_filter_preferences_lookup(user_filter_preferences_id,organisation_grid_filter_preferences_lookup_id,mimeto_module_id,preference_name,preferences_json,created_on,modified_on,
                    created_by,modified_by,status)
                    VALUE(@UserFilterPreferenceId,@OrganisationFilterPreferencesLookupId,@MimetoModuleId,@PreferenceName,@PreferencesJson,@CreatedOn,@ModifiedOn,@CreatedBy,@ModifiedBy,@Status); SELECT LAST_INSERT_ID();";

                isOpened = OpenConnection();
                return _conn.ExecuteScalar<int>(sql, userGridPreferenceLookup);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Updates an existing user grid preference lookup record with new preference data and modification details.
        /// </summary>
        /// <param name="userGridPreferenceLookup">
        /// An object containing updated preference information, including name, JSON data, and modification metadata.
        /// </param>
        /// <returns>
        /// The number of rows affected by the update operation.
        /// </returns>
        public int UpdateExistingUserPreference(UserGridPreferenceLookupDBO userGridPreferenceLookup)
        {
            var isOpened = false;
            try
            {
                // Only the name, JSON and modification audit fields change. The owner, module,
                // status and creation fields keep their stored values.
                string sql = @"UPDATE user_grid_filter_preferences_lookup
                                SET
                                preference_name = @PreferenceName,
                                preferences_json = @PreferencesJson,
                                modified_on = @ModifiedOn,
                                modified_by = @ModifiedBy
                                WHERE id = @Id;";

                isOpened = OpenConnection();
                return _conn.Execute(sql, new
                {
                    PreferenceName = userGridPreferenceLookup.PreferenceName,
                    PreferencesJson = userGridPreferenceLookup.PreferencesJson,
                    ModifiedOn = userGridPreferenceLookup.ModifiedOn,
                    ModifiedBy = userGridPreferenceLookup.ModifiedBy,
                    Id = userGridPreferenceLookup.Id
                });
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Retrieves all users mapped to an organisation with specified MIMETO role IDs,
        /// including user details, role, and site information.
        /// </summary>
        /// <param name="orgId">Organisation ID</param>
        /// <param name="mimetoRoleIds">List of MIMETO role IDs to filter users</param>
        /// <returns>List of UserDBO objects with comma-separated site IDs per user and role</returns>
        public List<UserDBO> GetUsersByOrganisationAndRole(int orgId, List<int> mimetoRoleIds)
        {
            // The parameters are built before the try block because building them cannot open a
            // connection.
            var parameters = new
            {
                OrgId = orgId,
                MimetoRoleIds = mimetoRoleIds,
                Active = RecordStatus.Active
            };

            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var result = _conn.Query<UserDBO>(@"
                                    SELECT 
                                        u.id            AS Id,
                                        u.display_name  AS DisplayName,
                                        u.email         AS Email,
                                        u.mobile_number AS MobileNumber,
                                        u.country_code  AS CountryCode,
                                        uar.mimeto_role_id AS RoleId,
                                        GROUP_CONCAT(DISTINCT il.id)   AS StringUserSiteIds
                                    FROM   users u
                                    JOIN   user_organisation uo
                                           ON uo.user_id = u.id
                                          AND uo.organisation_id = @OrgId
                                          AND uo.is_active = @Active
                                    JOIN   user_mimeto_role uar
                                           ON uar.user_id = uo.user_id
                                          AND uar.org_id  = @OrgId
                                    LEFT JOIN incident_sites isite
                                           ON isite.user_id = u.id
                                    LEFT JOIN incident_locations il
                                           ON il.id = isite.incident_location_id
                                          AND il.organisation_id = @OrgId
                                          AND il.status = @Active
                                          AND il.is_active = @Active
                                    WHERE  uar.mimeto_role_id IN @MimetoRoleIds
                                      AND  u.status = @Active
                                    GROUP BY 
                                        u.id, u.display_name, u.email, u.mobile_number,
                                        u.country_code, uar.mimeto_role_id;
                                    ", parameters).ToList();

                return result;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public List<UsersHistoryDBO> GetUserHistoryByEntityId(int entityId)
        {
            var isOpened = false;
            try
            {
                string sql = @"
                                        SELECT 
                                            uh.id AS Id,
                                            uh.entity_id AS EntityId,
                                            uh.comments AS Comments,
                                            uh.created_on AS CreatedOn,
                                            uh.modified_on AS ModifiedOn,
                                            uh.created_by AS CreatedBy,
                                            uh.modified_by AS ModifiedBy,
                                            uh.status AS Status,
                                            u.display_name AS CommentedByDisplayName,
                                            u.photo AS CreatedByPicture
                                        FROM user_details_history uh
                                        LEFT JOIN users u ON uh.created_by = u.id
                                        WHERE uh.entity_id = @EntityId
                                        ORDER BY uh.created_on DESC";

                isOpened = OpenConnection();
                var userHistory = _conn.Query<UsersHistoryDBO>(
                    sql,
                    new { EntityId = entityId }
                );

                return userHistory.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Inserts a new user history comment into the database and returns the generated ID.
        /// </summary>
        /// <param name="userHistory">The user history record to insert.</param>
        /// <returns>The ID of the newly created user history record.</returns>
        public async Task<int> InsertUsersHistory(UsersHistoryDBO userHistory)
        {
            var isOpened = false;
            try
            {
                string sql = @"INSERT INTO user_details_history 
                                 (entity_id, comments, created_on, modified_on, created_by, modified_by, status) 
                                 VALUES 
                                 (@EntityId, @Comments, @CreatedOn, @ModifiedOn, @CreatedBy, @ModifiedBy, @Status);
                                 SELECT LAST_INSERT_ID();";

                isOpened = OpenConnection();
                // The fields are bound by name from UsersHistoryDBO. The generated ID comes from
                // the same command, so it matches this insert.
                return await _conn.ExecuteScalarAsync<int>(sql, userHistory);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
    }
}

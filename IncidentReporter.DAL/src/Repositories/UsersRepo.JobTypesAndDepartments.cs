/*
 * Reads and writes user-related rows with Dapper on the repository's shared connection `_conn`:
 * site and faculty lookups, user pick lists filtered by module privileges or roles, job-type and
 * department links, role removal, organisation preferences and settings, contract-expiry alerts,
 * password-change timestamps and QR code paths. Most methods store the result of `OpenConnection`
 * in `isOpened` inside a try block and pass it to `CloseConnection` in the finally block, so the
 * close step runs even when a query throws. `GetUserJobTypes`, `InsertUserJobType`,
 * `BatchInsertUserJobTypes` and `DeleteUserJobType` neither open nor close the connection; they
 * run on `_conn` in whatever state the caller left it. `GetExpiringUserContracts` combines three
 * steps: it takes active organisations from an `OrganisationRepo` built on the same `_conn`, reads
 * their settings through `GetOrganistaionSettings`, and then queries contracts.
 */
using Dapper;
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
        /// Get all site faculty users
        /// </summary>
        /// <param name="courseSchedule"></param>
        /// <returns></returns>
        public List<CourseScheduleDBO> GetSiteFacultyUsers(CourseScheduleDBO courseSchedule)
        {
            // `isOpened` stays false if anything throws before `OpenConnection` returns, and the
            // finally block passes whatever value it holds to `CloseConnection`.
            var isOpened = false;
            try
            {
                // Left joins keep every matching `incident_sites` row even when its location is
                // inactive or its user's status is not 1; in that case the site columns or the
                // user columns come back null. The two IN filters are applied independently, so
                // each requested site is paired with each requested user. For example, `SiteIds`
                // [1,2] and `FacultyUserIds` [7] return the rows (1,7) and (2,7), where they
                // exist. The single `@Status` value is compared with both `il.status` and
                // `il.is_active`.
                var query = @"SELECT i.incident_location_id AS SiteId,
                                        i.user_id AS FacultyUserId,
                                        il.location_name AS SiteName,
                                        il.short_code AS SiteShortCode,
                                        u.display_name AS FacultyUserName,
                                        u.whatsapp_number AS WhatsappNumber,
                                        u.country_code AS CountryCode
                                    FROM incident_sites AS i
                                    LEFT JOIN incident_locations AS il ON il.id = i.incident_location_id AND 
                                        il.status = @Status AND il.is_active = @Status
                                    LEFT JOIN users AS u ON u.id = i.user_id AND u.status = 1
                                    WHERE i.incident_location_id IN @SiteIds 
                                    AND i.user_id IN @FacultyUserIds;";

                isOpened = this.OpenConnection();

                // The anonymous members take the property names `SiteIds` and `FacultyUserIds`, so
                // they match the placeholders. Dapper expands each list into a parameter list for
                // the `IN` clause, and an empty list matches no rows.
                var @params = new
                {
                    courseSchedule.SiteIds,
                    courseSchedule.FacultyUserIds,
                    Status = RecordStatus.Active
                };

                // Dapper's default buffered `Query` reads every row, and `ToList` finishes, before
                // the finally block closes the connection.
                return _conn.Query<CourseScheduleDBO>(query, @params).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Get Users Having Access To Training Module
        /// </summary>
        /// <param name="trainingModuleIds"></param>
        /// <param name="orgId"></param>
        /// <returns></returns>
        public List<UsersDropDownDBO> GetUsersHavingAccessToTrainingModule(int orgId,
            List<int> trainingModuleIds,
            UserDropDownFilter userDropDownFilter)
        {
            var isOpened = false;
            try
            {
                // This flag chooses between two filtering modes. If `FacultyAllowedRoleIds` has
                // entries, users are selected by membership in those roles alone. Otherwise they
                // are selected by create and update privileges on the given training modules,
                // optionally narrowed by `RoleId`.
                bool isAllowedRoleAvailable = userDropDownFilter.FacultyAllowedRoleIds != null && userDropDownFilter.FacultyAllowedRoleIds.Any();
                StringBuilder query = new StringBuilder();

                query.Append(@"
                    SELECT 
                    u.id AS Id,
                    u.display_name AS DisplayName
                    FROM users AS u
                    JOIN user_organisation AS uo ON uo.user_id = u.id ");

                // The `incident_sites` join is added only when a site filter is given. A user
                // linked to several of the sites produces several rows, and the `GROUP BY u.id` at
                // the end collapses them.
                if (userDropDownFilter.SiteId != null && userDropDownFilter.SiteId.Any())
                {
                    query.Append(" JOIN incident_sites AS i ON i.user_id = u.id ");
                }

                query.Append(" JOIN user_mimeto_role AS uar ON uar.org_id = uo.organisation_id AND uar.user_id = u.id ");

                // The privileges table is joined only in module mode. The `amp` alias is used only
                // in the else branch below, so this condition and that branch must stay in step.
                if (!isAllowedRoleAvailable)
                {
                    query.Append(" JOIN mimeto_module_privileges AS amp ON amp.mimeto_role_id = uar.mimeto_role_id ");
                }

                query.Append(" WHERE uo.organisation_id = @OrgId AND uo.is_active = @Status ");

                // This test must match the one guarding the join above, because the alias `i`
                // exists only when that join was appended.
                if (userDropDownFilter.SiteId != null && userDropDownFilter.SiteId.Any())
                {
                    query.Append(" AND i.incident_location_id IN @SiteIds ");
                }

                // In role mode, `trainingModuleIds` and `RoleId` have no effect on the result.
                if (isAllowedRoleAvailable)
                {
                    query.Append(" AND uar.mimeto_role_id IN @FacultyAllowedRoleIds ");
                }
                else
                {
                    // The role must grant `ModulePrivilegesEnum.All` for both create and update on
                    // at least one of the modules; a role with only one of the two is excluded.
                    query.Append(@" 
                    AND amp.mimeto_module_id IN @TrainingModuleIds 
                    AND amp.create = @CreatePermission 
                    AND amp.update = @UpdatePermission ");
                    // The `RoleId` narrowing is applied only in module mode. In role mode it is
                    // never added to the SQL.
                    if (userDropDownFilter.RoleId != null && userDropDownFilter.RoleId.Any())
                    {
                        query.Append(" AND uar.mimeto_role_id IN @RoleIds ");
                    }
                }

                // A user must have at least one non-empty value among mobile number, `user_uid`
                // and email. `GROUP BY u.id` removes duplicates caused by several sites, roles or
                // privilege rows. For example, a user holding two roles that both grant full
                // rights on module 5 is listed once.
                query.Append(@"
                    AND (
                          (u.mobile_number IS NOT NULL AND u.mobile_number <> '') 
                          OR (u.user_uid IS NOT NULL AND u.user_uid <> '') 
                          OR (u.email IS NOT NULL AND u.email <> '')
                        )
                    AND u.status = @Status
                    GROUP BY u.id
                    ORDER BY u.display_name ASC;");

                // The object carries every possible placeholder; which ones the SQL actually
                // references depends on the branches taken above.
                var @params = new
                {
                    OrgId = orgId,
                    TrainingModuleIds = trainingModuleIds,
                    SiteIds = userDropDownFilter.SiteId,
                    RoleIds = userDropDownFilter.RoleId,
                    FacultyAllowedRoleIds = userDropDownFilter.FacultyAllowedRoleIds,
                    Status = RecordStatus.Active,
                    CreatePermission = ModulePrivilegesEnum.All,
                    UpdatePermission = ModulePrivilegesEnum.All
                };
                // The connection is opened only after the SQL text has been built, just before the
                // query runs.
                isOpened = this.OpenConnection();
                return _conn.Query<UsersDropDownDBO>(query.ToString(), @params).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Get users of a organisation by job types and company
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="companyId"></param>
        /// <param name="jobTypeIds"></param>
        /// <returns></returns>
        public async Task<List<UserDropDownDTO>> GetUsersByJobTypesAndCompany(int orgId, int companyId, List<int> jobTypeIds)
        {
            var isOpened = false;
            try
            {
                // `DISTINCT` collapses the duplicates produced when a user holds several of the
                // requested job types or has several company rows. Both the job-type link and the
                // company link must belong to `@orgId`. In MySQL, `CONCAT` returns NULL if either
                // name part is NULL, so `DisplayName` is null for such users. Results are ordered
                // by first name only.
                StringBuilder whereUserQuery = new StringBuilder();
                whereUserQuery.Append(@"
                            SELECT DISTINCT
                                u.id AS UserId,
                                CONCAT(u.first_name, ' ', u.last_name) AS DisplayName
                            FROM ptw_user_job_types ut
                            INNER JOIN user_companies uc ON ut.user_id = uc.user_id
                            INNER JOIN users u ON ut.user_id = u.id
                            WHERE ut.organisation_id = @orgId
                              AND uc.organisation_id = @orgId
                              AND ut.job_type_id IN @jobTypeIds
                              AND uc.ptw_company_id = @companyId
                              AND u.status = 1
                              AND ut.status = 1
                              AND uc.ptw_company_id = @companyId
                            ORDER BY u.first_name ASC;");

                var @params = new
                {
                    orgId = orgId,
                    jobTypeIds = jobTypeIds,
                    companyId = companyId
                };

                isOpened = this.OpenConnection();

                // The query is awaited inside the try block, so the finally block closes the
                // connection only after the rows have been read.
                return (await _conn.QueryAsync<UserDropDownDTO>(whereUserQuery.ToString(), @params)).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }


        }

        /// <summary>
        /// Get Module Permissions By UserId
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        public async Task<List<UserModulePermissionDTO>> GetModulePermissionsByUserIdAsync(int userId)
        {
            var isOpened = false;
            try
            {
                // `MAX` per module merges the privileges of all of the user's roles. For example,
                // if role A has read 0 and role B has read 1 on a module, that module gets `Read`
                // 1. `read`, `create` and `update` are wrapped in backticks because they are SQL
                // keywords. `user_mimeto_role` is not filtered by `org_id`, so roles from every
                // organisation are combined. Only modules reached through at least one privilege
                // row are returned.
                var query = @"
                                SELECT 
                                    am.id AS MimetoModuleId,
                                    am.name AS MimetoModuleName,
                                    MAX(amp.read) AS `Read`,
                                    MAX(amp.create) AS `Create`,
                                    MAX(amp.update) AS `Update`
                                FROM 
                                    user_mimeto_role uar
                                INNER JOIN 
                                    mimeto_module_privileges amp ON uar.mimeto_role_id = amp.mimeto_role_id
                                INNER JOIN 
                                    mimeto_modules am ON amp.mimeto_module_id = am.id
                                WHERE 
                                    uar.user_id = @UserId
                                GROUP BY 
                                    am.id, am.name
                                ORDER BY 
                                    am.id;";

                var @param = new { UserId = userId };
                isOpened = this.OpenConnection();

                var permissions = await _conn.QueryAsync<UserModulePermissionDTO>(query, @param);

                return permissions.ToList();
            }
            finally
            {
                this.CloseConnection(isOpened);
            }
        }


        /// <summary>
        /// Get User Job Types by User Id
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="orgId"></param>
        /// <returns></returns>
        public List<int> GetUserJobTypes(int userId, int orgId)
        {
            // This query has no status filter, unlike `GetActiveJobTypesByUserId`, so job-type
            // rows of any status are returned.
            const string query = @"
                            SELECT job_type_id
                            FROM ptw_user_job_types
                            WHERE user_id = @UserId AND organisation_id = @OrgId";

            var @params = new { UserId = userId, OrgId = orgId };
            return _conn.Query<int>(query, @params).ToList();
        }

        /// <summary>
        /// Insert User Job Type
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="jobTypeId"></param>
        /// <param name="orgId"></param>
        /// <param name="createdBy"></param>
        public void InsertUserJobType(int userId, int jobTypeId, int orgId, int createdBy)
        {
            // `created_on` is taken from the database server's `NOW()`, not from the application
            // clock.
            const string query = @"
                            INSERT INTO ptw_user_job_types (user_id, job_type_id, organisation_id, created_by, created_on)
                            VALUES (@UserId, @JobTypeId, @OrgId, @CreatedBy, NOW())";

            var @params = new
            {
                UserId = userId,
                JobTypeId = jobTypeId,
                OrgId = orgId,
                CreatedBy = createdBy
            };

            _conn.Execute(query, @params);
        }

        /// <summary>
        /// Batch Insert User Job Types
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="jobTypeIds"></param>
        /// <param name="orgId"></param>
        /// <param name="createdBy"></param>
        public void BatchInsertUserJobTypes(int userId, IEnumerable<int> jobTypeIds, int orgId, int createdBy)
        {
            const string query = @"INSERT INTO ptw_user_job_types (user_id, job_type_id, organisation_id, created_by, created_on)
                     VALUES (@UserId, @JobTypeId, @OrgId, @CreatedBy, NOW())";

            // `Select` is lazy and is enumerated by `Execute`. Dapper runs the insert once per
            // element, so an empty sequence inserts nothing.
            var parameters = jobTypeIds.Select(jobTypeId => new
            {
                UserId = userId,
                JobTypeId = jobTypeId,
                OrgId = orgId,
                CreatedBy = createdBy
            });

            _conn.Execute(query, parameters);
        }

        /// <summary>
        /// Delete User Job Types by User Id
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="orgId"></param>
        public void DeleteUserJobType(int userId, int orgId)
        {
            // This is a hard delete of all the user's job-type rows in the organisation, whatever
            // their status; a later insert has to rebuild the set.
            const string query = @"DELETE FROM ptw_user_job_types
                             WHERE user_id = @UserId AND organisation_id = @OrgId";

            var @params = new { UserId = userId, OrgId = orgId };
            _conn.Execute(query, @params);
        }

        /// <summary>
        /// Insert User Job Types
        /// </summary>
        /// <param name="userJobType"></param>
        public void InsertUserJobTypes(UserJobTypeDBO userJobType)
        {
            var isOpened = false;
            // Unlike the two inserts above, this one fills `modified_by` and `modified_on` and
            // leaves `created_on` out of the column list.
            const string query = @"INSERT INTO ptw_user_job_types (user_id, job_type_id, organisation_id, created_by, modified_by, modified_on)
                                 VALUES (@UserId, @JobTypeId, @OrgId, @CreatedBy, @ModifiedBy, NOW());";

            var @params = new
            {
                UserId = userJobType.UserId,
                JobTypeId = userJobType.JobTypeId,
                OrgId = userJobType.OrgId,
                ModifiedBy = userJobType.ModifiedBy,
                CreatedBy = userJobType.CreatedBy,
            };

            try
            {
                isOpened = this.OpenConnection();
                _conn.Execute(query, @params);
            }
            finally
            {
                this.CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Get Active Job Types By User
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="userId"></param>
        /// <returns></returns>
        public async Task<List<JobTypeDTO>> GetActiveJobTypesByUserId(int orgId, int userId)
        {
            var isOpened = false;
            try
            {
                StringBuilder query = new StringBuilder();

                // Both the job type and the user's link to it must have status 1. `DISTINCT`
                // removes repeats when the same job type is linked more than once.
                query.Append(@"
                            SELECT DISTINCT
                                jt.id AS JobTypeId,
                                jt.job_type AS JobTypeName
                            FROM ptw_user_job_types ut
                            INNER JOIN ptw_job_types jt ON ut.job_type_id = jt.id
                            WHERE ut.user_id = @userId
                              AND ut.organisation_id = @orgId
                              AND jt.status = 1
                              AND ut.status = 1
                            ORDER BY jt.job_type ASC;");

                var @params = new
                {
                    userId = userId,
                    orgId = orgId
                };

                isOpened = this.OpenConnection();

                return (await _conn.QueryAsync<JobTypeDTO>(query.ToString(), @params)).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Allows us to delete user mimeto role associations
        /// </summary>
        /// <param name="userId"></param>
        /// <returns></returns>
        public int DeleteUserMIMETORoles(int userId)
        {
            var isOpened = false;
            try
            {
                // The delete covers the user's roles in every organisation. `Execute` returns the
                // number of rows deleted, which is 0 when the user had none.
                var query = @"DELETE FROM user_mimeto_role WHERE user_id = @userId";
                isOpened = OpenConnection();

                var @params = new
                {
                    userId = userId
                };

                return _conn.Execute(query, @params);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Allows us to delete user mimeto role associations based on user and org id
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="orgId"></param>
        /// <returns></returns>
        public int DeleteUserMIMETORolesByOrgId(int userId, int orgId)
        {
            var isOpened = false;
            try
            {
                // Only the user's roles in `orgId` are deleted; roles in other organisations
                // remain.
                var query = @"DELETE FROM user_mimeto_role WHERE user_id = @userId AND org_id = @orgId";
                isOpened = OpenConnection();

                var @params = new
                {
                    userId = userId,
                    orgId = orgId
                };

                return _conn.Execute(query, @params);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Get users mapped by a given set of MIMETO role IDs for a site/org constraint.
        /// </summary>
        /// <param name="signatureMimetoRoleIds"></param>
        /// <param name="permitToWork"></param>
        /// <param name="jobTypeIds"></param>
        /// <param name="defaultCompanyId"></param>
        /// <returns></returns>
        public List<int> GetUsersBySignaturesMimetoRoleIds(List<int> signatureMimetoRoleIds, PermitToWorkDBO permitToWork, List<int> jobTypeIds, int defaultCompanyId)
        {
            var isOpened = false;
            try
            {
                StringBuilder query = new StringBuilder();

                // Inner joins require the user to satisfy all of the following: an active,
                // `is_active` membership in the organisation, an assignment to at least one site
                // whose location is active, and at least one job type in the organisation. The
                // WHERE clause then narrows this to the permit's site, the given role IDs and the
                // given job types.
                query.Append(@"SELECT ua.user_id
                                    FROM user_mimeto_role AS ua
                                    JOIN user_organisation AS uo 
                                        ON uo.organisation_id = ua.org_id
                                        AND uo.user_id = ua.user_id
                                        AND uo.status = @Status 
                                        AND uo.is_active = @Status
                                    JOIN incident_sites AS isite 
                                        ON isite.user_id = ua.user_id
                                    JOIN incident_locations AS il 
                                        ON il.id = isite.incident_location_id AND
                                           il.status = @Status AND il.is_active = @Status
                                    JOIN ptw_user_job_types AS ptwjt 
                                        ON ptwjt.user_id = ua.user_id 
                                        AND ptwjt.organisation_id = @OrgId");

                // The company join and its filter below are added only when the permit's company
                // is not the default. In that case the user must belong to either the default
                // company or the permit's company; for example, default 1 and permit company 4
                // give `CompanyIds` [1,4]. When the two companies are equal, company is not
                // checked at all.
                if (permitToWork.CompanyId != defaultCompanyId)
                {
                    query.Append(@" JOIN user_companies AS puc 
                                        ON puc.user_id = ua.user_id 
                                        AND puc.organisation_id = @OrgId ");
                }

                // Final WHERE filters site, org, and plural lists of IDs
                query.Append(@" WHERE ua.org_id = @OrgId
                                    AND ua.mimeto_role_id IN @MimetoRoleIds
                                    AND isite.incident_location_id = @SiteId
                                    AND il.organisation_id = @OrgId
                                    AND ptwjt.job_type_id IN @JobTypeIds ");

                if (permitToWork.CompanyId != defaultCompanyId)
                {
                    query.Append(" AND puc.ptw_company_id IN @CompanyIds ");
                }

                // Grouping returns each qualifying user ID once, however many roles, sites or job
                // types matched.
                query.Append(" GROUP BY ua.user_id;");

                var @params = new
                {
                    OrgId = permitToWork.OrganisationId,
                    MimetoRoleIds = signatureMimetoRoleIds,
                    SiteId = permitToWork.SiteId,
                    JobTypeIds = jobTypeIds,
                    CompanyIds = new List<int>() { defaultCompanyId, (int)permitToWork.CompanyId },
                    Status = RecordStatus.Active
                };

                isOpened = this.OpenConnection();

                return _conn.Query<int>(query.ToString(), @params).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Get PTW Organisation Preferences by OrgIds
        /// </summary>
        /// <param name="orgIds"></param>
        /// <returns>Organisation Ids as keys and PTW preferences as values</returns>
        public Dictionary<int, string> GetOrganisationPreferencesByOrgIds(List<int> orgIds)
        {
            var isOpened = false;
            try
            {
                const string query = @"SELECT organisation_id, ptw_preferences FROM ptw_organisation_preference WHERE organisation_id IN @OrgIds;";

                var @params = new
                {
                    OrgIds = orgIds
                };

                isOpened = this.OpenConnection();

                // Each row is read as a dynamic object and cast by column name. If two rows share
                // an `organisation_id`, `ToDictionary` throws `ArgumentException`.
                return _conn.Query(query, @params).ToDictionary(row => (int)row.organisation_id, row => (string)row.ptw_preferences);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Get Organistaion Settings
        /// </summary>
        /// <param name="orgIds"></param>
        /// <returns>Non-empty additional settings JSON of the given organisations, each with its organisation id</returns>
        public List<(int OrganisationId, string Settings)> GetOrganistaionSettings(List<int> orgIds)
        {
            {
                var isOpened = false;
                try
                {
                    // Rows with NULL or empty `additional_settings` are excluded in SQL, so only
                    // organisations with some stored settings are returned.
                    const string query = @"
                                SELECT organisation_id, additional_settings FROM organisation_settings 
                                WHERE organisation_id IN @orgIds 
                                AND additional_settings IS NOT NULL 
                                AND additional_settings <> ''";

                    isOpened = this.OpenConnection();

                    var @params = new
                    {
                        orgIds = orgIds
                    };

                    // Dapper fills the value tuple by column position, so the SELECT order (id
                    // first, then settings) must match the tuple order.
                    return _conn.Query<(int OrganisationId, string Settings)>(query, @params).ToList();


                }
                finally
                {
                    CloseConnection(isOpened);
                }
            }
        }

        /// <summary>
        /// Get User Contracts that are about to expire based on Org preferences
        /// </summary>
        /// <returns>Contractor contracts expiring on one of the alert dates</returns>
        public List<UserContractDetails> GetExpiringUserContracts()
        {
            var isOpened = false;
            try
            {
                // Get the list of expiry dates
                DateTime todayUTC = DateTime.UtcNow.Date;

                // The organisation repository is built on this repository's `_conn`, so both work
                // on the same connection.
                OrganisationRepo orgRepo = new OrganisationRepo(_conn);
                List<int> activeOrgs = orgRepo.GetAllActiveOrganisations();

                // `GetOrganistaionSettings` opens and closes the connection on its own before this
                // method opens it at the contract query.
                List<(int OrganisationId, string Settings)> orgSettingsJsons = GetOrganistaionSettings(activeOrgs);
                List<(int OrganisationId, DateTime Date)> contractExpiryDates = new List<(int OrganisationId, DateTime Date)>();
                // Each alert date is kept with its organisation, so a contract matches only on its
                // own organisation's alert date.
                foreach (var (orgId, json) in orgSettingsJsons)
                {
                    // The whitespace check also skips settings made only of spaces, which the SQL
                    // filter for empty strings lets through.
                    if (!string.IsNullOrWhiteSpace(json))
                    {
                        // Each alert date is today's UTC date plus the organisation's
                        // `ContractEndingAlertInDays`. With 30 days, only contracts ending exactly
                        // 30 days from today match; contracts ending earlier or later are not
                        // picked up.
                        var orgSettings = Newtonsoft.Json.JsonConvert.DeserializeObject<OrganisationSettingsForContractExpiry>(json);
                        contractExpiryDates.Add((orgId, todayUTC.AddDays(orgSettings.ContractEndingAlertInDays)));
                    }
                }

                const string query = @"
                            SELECT 
                              user_id AS UserId, 
                              organisation_id AS OrganisationId, 
                              user_type AS UserType, 
                              contract_started_on AS ContractStartedOn, 
                              contract_expires_on AS ContractExpiresOn
                            FROM user_organisation
                            WHERE user_type = @UserType
                            AND contract_expires_on IN @ContactExpiringDates ";

                isOpened = this.OpenConnection();

                // The user type is compared as the enum's name string, so the column must store
                // names, not numbers.
                var @params = new
                {
                    UserType = UserType.Contractor.ToString(),
                    ContactExpiringDates = contractExpiryDates.Select(d => d.Date)
                };

                // The SQL can match a date that belongs to another organisation, so the rows are
                // filtered again by the (organisation, date) pair. For example, if org 1 alerts at
                // 30 days and org 2 at 7 days, an org 2 contract ending in 30 days passes the SQL
                // but is dropped here. `DateTime` equality compares ticks and ignores `Kind`.
                var result = _conn.Query<UserContractDetails>(query, @params)
                    .Where(c => contractExpiryDates.Contains((c.OrganisationId, c.ContractExpiresOn))).ToList();
                return result;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Adds the association between user and dept
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="departmentId"></param>
        /// <param name="createdBy"></param>
        /// <param name="orgId"></param>
        public void AssociateUserWithDepartment(int userId, int departmentId, int createdBy, int orgId)
        {
            var isOpened = false;
            try
            {
                isOpened = this.OpenConnection();

                // The new link is stored as active, with `createdBy` recorded as both creator and
                // last modifier.
                const string query = @"
                    INSERT INTO user_departments 
                        (user_id, organisation_id, department_id, created_on, 
                         modified_on, created_by, modified_by, status) 
                    VALUES 
                        (@UserId, @OrgId, @DepartmentId, @CreatedOn, 
                         @ModifiedOn, @CreatedBy, @ModifiedBy, @Status)";

                // `DateTime.UtcNow` is read twice, so `CreatedOn` and `ModifiedOn` may differ
                // slightly.
                var param = new
                {
                    UserId = userId,
                    OrgId = orgId,
                    DepartmentId = departmentId,
                    CreatedOn = DateTime.UtcNow,
                    ModifiedOn = DateTime.UtcNow,
                    CreatedBy = createdBy,
                    ModifiedBy = createdBy,
                    Status = (int)RecordStatus.Active
                };

                this._conn.Execute(query, param);
            }
            finally
            {
                this.CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Remove user and dept associations
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="modifiedBy"></param>
        /// <param name="orgId"></param>
        public void RemoveUserDepartmentAssociations(int userId, int modifiedBy, int orgId)
        {
            var isOpened = false;
            try
            {
                isOpened = this.OpenConnection();

                // This is a soft delete: only active rows are switched to inactive. Rows that were
                // already inactive keep their earlier modified-on and modified-by values.
                const string query = @"
                                UPDATE user_departments 
                                SET status = @InActive, 
                                    modified_on = @ModifiedOn, 
                                    modified_by = @ModifiedBy 
                                WHERE user_id = @UserId AND
                                      organisation_id = @OrgId AND
                                      status = @Status";

                // Dapper sends the enum values as their underlying numbers, which matches the
                // explicit `int` cast used in the insert above.
                var param = new
                {
                    UserId = userId,
                    OrgId = orgId,
                    InActive = RecordStatus.Inactive,
                    Status = RecordStatus.Active,
                    ModifiedOn = DateTime.UtcNow,
                    ModifiedBy = modifiedBy
                };

                this._conn.Execute(query, param);
            }
            finally
            {
                this.CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Get password retention days based on organisation id
        /// </summary>
        /// <param name="orgId"></param>
        /// <returns></returns>
        public int GetPwdRetentionDays(int orgId)
        {
            var isOpened = false;
            try
            {
                // If the organisation has no preferences row, or the value is NULL,
                // `ExecuteScalar<int>` returns 0.
                var query = @"
                SELECT user_password_retention_days from organisation_preferences where org_id = @orgId";

                var @params = new { orgId = orgId };

                isOpened = this.OpenConnection();
                return _conn.ExecuteScalar<int>(query, @params);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Resets the pwd updated on date to current UTC
        /// </summary>
        /// <param name="userId"></param>
        public void UpdateAppPwdLastChangedOn(int userId)
        {
            var isOpened = false;
            try
            {
                // `UTC_TIMESTAMP()` takes the time from the database server's clock, not the
                // application's.
                var query = @"
                UPDATE users 
                SET app_uid_password_last_changed_on = UTC_TIMESTAMP() 
                WHERE id = @userId";

                var @params = new
                {
                    userId = userId
                };

                isOpened = this.OpenConnection();
                this._conn.Execute(query, @params);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Resets the pwd updated on date to current UTC
        /// </summary>
        /// <param name="userId"></param>
        public void UpdatePortalPwdLastChangedOn(int userId)
        {
            var isOpened = false;
            try
            {
                // This updates the portal password column, which is separate from the app password
                // column set by the method above.
                var query = @"
                UPDATE users 
                SET portal_password_last_changed_on = UTC_TIMESTAMP()
                WHERE id = @userId";

                var @params = new
                {
                    userId = userId
                };

                isOpened = this.OpenConnection();
                this._conn.Execute(query, @params);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Allows us to update user QR code links for given Orgs
        /// </summary>
        /// <param name="updates"></param>
        /// <returns></returns>
        public int UpdateUserSiteForQrCodeBulk(IEnumerable<object> updates)
        {
            var isOpened = false;
            try
            {
                // Each object in `updates` must expose `UserQrCodeImage`, `UserId` and `OrgId`.
                // Dapper runs the update once per element and returns the total number of affected
                // rows, so a pair with no matching `user_organisation` row adds 0.
                const string query = @"UPDATE user_organisation
                       SET qr_code_png_path = @UserQrCodeImage
                       WHERE user_id = @UserId
                       AND organisation_id = @OrgId";

                isOpened = this.OpenConnection();

                return _conn.Execute(query, updates);
            }
            finally
            {
                this.CloseConnection(isOpened);
            }
        }
    }
}

/*
 * Reads and writes permit-to-work data through Dapper on the shared connection `_conn`:
 * configuration JSON and its site mappings, job types, company types, companies, company users,
 * validations and permits nearing their end time. Each method builds parameterised MySQL text and
 * runs one statement or batch. A `try`/`finally` hands the result of `OpenConnection` to
 * `CloseConnection`. Removals are soft: rows are kept, and their `status` column is switched to
 * the inactive value. Most reads match only active rows. The two company-user writes take the
 * caller's `MySqlTransaction`, so they commit or roll back together with the caller's other work.
 */
namespace IncidentReporter.DAL.Repositories
{
    using Dapper;
    using IncidentReporter.DAL.Models;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using System.Text;
    using System.Threading.Tasks;

    public sealed partial class PtwRepo : BaseRepo
    {
        /// <summary>
        /// Inserts PTW configuration into the database.
        /// </summary>
        /// <param name="organisationId">The organization ID.</param>
        /// <param name="jobTypeId">The job type ID.</param>
        /// <param name="ptwConfigJson">The PTW configuration JSON.</param>
        /// <param name="currentUserId">The current user ID.</param>
        public int InsertPtwConfig(int organisationId, int jobTypeId, string ptwConfigJson, int currentUserId)
        {
            // Starts false so that, if anything throws before `OpenConnection` runs, the `finally`
            // block passes false to `CloseConnection`.
            var isOpened = false;
            try
            {
                var sql = @"INSERT INTO ptw_configurations 
                         (organisation_id, job_type_id, ptw_config, created_on, modified_on, created_by, modified_by)
                         VALUES 
                         (@OrganisationId, @JobTypeId, @PtwConfigJson, @CreatedOn, @ModifiedOn, @CreatedBy, @ModifiedBy);
                         SELECT LAST_INSERT_ID();";

                // One timestamp is read once and used for both created and modified, so a new row
                // starts with equal values in the two columns.
                var dateTimeNow = DateTime.UtcNow;

                var param = new
                {
                    OrganisationId = organisationId,
                    JobTypeId = jobTypeId,
                    PtwConfigJson = ptwConfigJson,
                    CreatedOn = dateTimeNow,
                    ModifiedOn = dateTimeNow,
                    CreatedBy = currentUserId,
                    ModifiedBy = currentUserId
                };

                isOpened = this.OpenConnection();

                // `ExecuteScalar<int>` returns the first column of the first row. Here that is the
                // result of the trailing `SELECT LAST_INSERT_ID()`, not an affected-row count.
                return _conn.ExecuteScalar<int>(sql, param);
            }
            finally
            {
                this.CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Updates the PTW configuration in the database.
        /// </summary>
        /// <param name="request">The PTW configuration request.</param>
        public bool UpdatePtwConfiguration(UpdatePtwConfigRequest request)
        {
            var isOpened = false;
            try
            {
                // The `SET` list is built in pieces. The optional `job_type_id` assignment must be
                // appended before the `WHERE` clause, which is why the base text stops after
                // `modified_by`.
                string sql = @" UPDATE ptw_configurations 
                          SET ptw_config = @PtwConfigJson, 
                              modified_on = @ModifiedOn, 
                              modified_by = @ModifiedBy";

                // A null `JobTypeId` leaves the stored job type unchanged. A value rewrites it
                // together with the config JSON.
                if (request.JobTypeId != null)
                    sql += ", job_type_id = @JobTypeId";

                // Matching on both the organisation and the row id means a config id that belongs
                // to another organisation updates nothing, and the method returns false.
                sql += " WHERE organisation_id = @OrganisationId AND id = @PtwConfigId";

                // The modification time comes from the request rather than from the clock, unlike
                // `InsertPtwConfig`.
                Dictionary<string, object> sqlParameters = new Dictionary<string, object>
                {
                    { "@OrganisationId", request.OrganisationId },
                    { "@PtwConfigId", request.PtwConfigId },
                    { "@PtwConfigJson", request.PtwConfigJson },
                    { "@ModifiedBy", request.CurrentUserId },
                    { "@ModifiedOn", request.ModifiedOn }
                };

                // This check has to mirror the one that added `@JobTypeId` to the SQL. Otherwise
                // the statement would name a parameter that is never supplied.
                if (request.JobTypeId != null)
                    sqlParameters.Add("@JobTypeId", request.JobTypeId.Value);

                isOpened = this.OpenConnection();

                // The method returns true when the database reports at least one affected row. It
                // returns false when no row matches the id and organisation pair.
                return _conn.Execute(sql, sqlParameters) > 0;
            }
            finally
            {
                this.CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Inserts a new job type into the database if it doesn't already exist, or retrieves the existing job type ID.
        /// </summary>
        /// <param name="organisationId">The organisation ID.</param>
        /// <param name="jobTypeName">The name of the job type.</param>
        /// <param name="userId">The ID of the user performing the action.</param>
        /// <param name="createdOn">The timestamp of creation.</param>
        public int InsertJobTypeIfNotExists(
        int organisationId,
        string jobTypeName,
        int userId,
        DateTime createdOn)
        {
            var isOpened = false;
            try
            {
                // The lookup matches on organisation and exact name but not on status. A
                // soft-deleted job type with the same name is therefore returned instead of a new
                // row being created.
                string checkSql = @"SELECT id FROM ptw_job_types WHERE organisation_id = @OrganisationId AND job_type = @JobTypeName LIMIT 1;";

                string insertSql = @"INSERT INTO ptw_job_types 
                                        (job_type, short_code, organisation_id, created_on, status)
                                       VALUES 
                                        (@JobTypeName, @ShortCode, @OrganisationId, @CreatedOn, @Status);
                                       SELECT LAST_INSERT_ID();";

                // Surrounding spaces are removed before both the lookup and the insert. `"
                // Welding "` and `"Welding"` therefore resolve to the same row.
                var trimmedJobType = jobTypeName.Trim();

                // The short code is the first two characters, upper-cased. `"Welding"` gives
                // `"WE"`, a one-character name `"x"` gives `"X"`, and an empty name gives an empty
                // code.
                var shortCode = string.IsNullOrEmpty(trimmedJobType) || trimmedJobType.Length < 2
                ? trimmedJobType.ToUpper()
                : trimmedJobType.Substring(0, 2).ToUpper();

                // One parameter dictionary serves both statements. The lookup uses only
                // `@OrganisationId` and `@JobTypeName`; the rest are for the insert.
                var param = new Dictionary<string, object>
                {
                    { "@OrganisationId", organisationId },
                    { "@JobTypeName", trimmedJobType },
                    { "@ShortCode", shortCode },
                    { "@CreatedOn", createdOn },
                    {"@Status", 1 }
                };
                isOpened = this.OpenConnection();
                // `QueryFirstOrDefault<int?>` yields null when no row matches. That is how a
                // missing job type is told apart from a found one.
                var existingJobTypeId = _conn.QueryFirstOrDefault<int?>(checkSql, param);

                // Only an id above zero counts as existing. Otherwise the flow falls through to
                // the insert.
                if (existingJobTypeId.HasValue && existingJobTypeId.Value > 0)
                {
                    return existingJobTypeId.Value;
                }

                return _conn.ExecuteScalar<int>(insertSql, param);
            }
            finally
            {
                this.CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Updates the name of a job type in the database.
        /// </summary>
        /// <param name="organisationId">The organisation ID.</param>
        /// <param name="jobTypeId">The ID of the job type.</param>
        /// <param name="jobTypeName">The updated job type name.</param>
        /// <param name="userId">The ID of the user performing the action.</param>
        public bool UpdateJobTypeName(int organisationId, int jobTypeId, string jobTypeName, int userId)
        {
            var isOpened = false;
            try
            {
                // The row must belong to the given organisation. An id from another organisation
                // is not renamed, and the method returns false.
                var sql = @"UPDATE ptw_job_types 
                         SET job_type = @JobTypeName 
                         WHERE id = @JobTypeId AND organisation_id = @OrganisationId";

                // The new name is stored exactly as passed. The trimming that
                // `InsertJobTypeIfNotExists` and `CheckJobTypeExists` apply is not done here.
                var param = new Dictionary<string, object>
                {
                    { "@OrganisationId", organisationId },
                    { "@JobTypeId", jobTypeId },
                    { "@JobTypeName", jobTypeName }
                };

                isOpened = this.OpenConnection();

                return _conn.Execute(sql, param) > 0;
            }
            finally
            {
                this.CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Retrieves a list of PTW IDs that are extended.
        /// </summary>
        /// <param name="extensionPtwIds">List of extension PTW IDs to check for extended or not.</param>
        /// <param name="currentDateString">Current date string in 'yyyy-MM-dd' format.</param>
        public List<int> GetPtwIdWhoseExtensionIsReviewed(List<int> extensionPtwIds, string currentDateString)
        {
            var isOpened = false;

            try
            {
                // Keeps a permit id when it has an extension-reviewed status row created on the
                // given date or the following day. `DATE()` drops the time, and `BETWEEN` includes
                // both ends. `GROUP BY` returns each permit id once, however many rows it has.
                var sql = @"
                                SELECT p.ptw_id
                                FROM ptw_tertiary_status_users AS p
                                WHERE p.ptw_id IN @ExtensionPtwIds
                                    AND p.status = @PtwStatus 
                                    AND DATE(p.created_on) 
                                    BETWEEN @CurrentDateString 
                                    AND DATE_ADD(@CurrentDateString, INTERVAL 1 DAY) GROUP BY ptw_id;";

                // Dapper expands the `ExtensionPtwIds` list into an `IN (...)` list. The status is
                // compared as the enum member's name text, not its numeric value.
                var param = new
                {
                    ExtensionPtwIds = extensionPtwIds,
                    CurrentDateString = currentDateString,
                    PtwStatus = WorkPermitStatus.ExtReviewed.ToString()
                };

                isOpened = this.OpenConnection();

                return _conn.Query<int>(sql, param).ToList();
            }
            finally
            {
                this.CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Fetches the PTW data that is going to be closed after some time.
        /// </summary>
        public List<PermitToWorkDBO> FetchPtwThatAreGoingToBeClosedAfterSomeTime(int orgId, int reminderInMins, DateTime currentDateTime, List<int> closableStatusIds = null)
        {
            var isConnectionOpened = false;
            try
            {
                // The target moment is `currentDateTime` plus the reminder length. For example,
                // 10:00 with a reminder of 30 gives 10:30.
                var reminderCurrentTime = currentDateTime.AddMinutes(reminderInMins);
                var ptwStatusesForOnlinePtw = new List<int>();

                // With an explicit list, those statuses are the ones matched. Without one, the
                // fixed list below is used, and the query later excludes those statuses instead.
                if (closableStatusIds != null)
                {
                    ptwStatusesForOnlinePtw.AddRange(closableStatusIds);
                }
                else
                {
                    ptwStatusesForOnlinePtw.AddRange(new List<int>()
                    {
                        6,
                        7,
                        19,
                        22
                    });
                }

                // The `WHERE` clause depends on whether the caller supplied statuses, so the SQL
                // is assembled in a `StringBuilder`.
                var sqlQuery = new StringBuilder();
                // The `LEFT JOIN`s keep permits that lack a requester, job types or site. Job type
                // and site rows join only when active. `GROUP_CONCAT` folds all of a permit's job
                // type names into one comma-separated string.
                sqlQuery.Append(@"SELECT 
                                    p.id AS Id,
                                    p.organisation_id AS OrganisationId,
                                    p.company_id AS CompanyId,
                                    p.site_id AS SiteId,
                                    il.location_name AS SiteName,
                                    p.ptw_uid AS PermitToWorkUId,
                                    p.work_location AS WorkLocation,
                                    p.scope_of_work AS ScopeOfWork,
                                    p.ptw_start_date AS PermitToWorkStartDate,
                                    p.ptw_end_date AS PermitToWorkEndDate,
                                    p.ptw_start_time AS PtwStartTime,
                                    p.ptw_end_time AS PtwEndTime,
                                    p.no_of_workers AS NoOfWorkers,
                                    p.tools_used AS ToolsUsed,
                                    p.work_description AS WorkDescription,
                                    p.reference_permit_no AS ReferencePermitNumber,
                                    p.requested_by AS RequestedBy,
                                    p.requested_on AS RequestedOn,
                                    p.issued_on AS IssuedOn,
                                    p.issued_by AS IssuedBy,
                                    p.approved_by AS ApprovedBy,
                                    p.status AS Status,
                                    p.approved_on AS ApprovedOn,
                                    p.ptw_status AS PermitToWorkStatus,
                                    p.ptw_version AS PtwVersion,
                                    p.created_on AS CreatedOn,
                                    p.created_by AS CreatedBy,
                                    p.modified_on AS ModifiedOn,
                                    p.modified_by AS ModifiedBy,
                                    p.reviewed_by AS ReviewedBy,
                                    p.reviewed_on AS ReviewedOn,
                                    p.status_updated_on AS StatusUpdatedOn,
                                    p.latest_extension_uid AS LatestExtensionUid,
                                    u.display_name AS RequestedByName,
                                    u.whatsapp_number AS RequestedByMobileNumber,
                                    u.country_code AS CountryCode,
                                    GROUP_CONCAT(jt.job_type SEPARATOR ', ') AS StringJobTypeNames
                                FROM 
                                    permit_to_work AS p
                                LEFT JOIN 
                                    users AS u ON p.requested_by = u.id
                                LEFT JOIN 
                                    permit_to_work_job_types ptwjt ON p.id = ptwjt.permit_to_work_id AND ptwjt.status = @Status
                                LEFT JOIN 
                                    ptw_job_types jt ON ptwjt.job_type_id = jt.id AND jt.status = @Status
                                LEFT JOIN 
				                    incident_locations AS il ON il.id = p.site_id AND il.status = @Status
                                WHERE ");
                // The same `@PtwStatus` list means "include these" for caller-supplied ids and
                // "exclude these" for the default list.
                if (closableStatusIds != null)
                {
                    sqlQuery.Append(" ptw_status IN @PtwStatus ");
                }
                else
                {
                    sqlQuery.Append(" ptw_status NOT IN @PtwStatus ");
                }

                // The permit's end date and end time are joined into one datetime. That value must
                // fall within two minutes either side of the target. With a target of 10:30,
                // permits ending from 10:28 to 10:32 match, and only online permits of the given
                // organisation are returned.
                sqlQuery.Append(@" AND ADDTIME(CONVERT(ptw_end_date, DATETIME), ptw_end_time) 
                                    BETWEEN DATE_SUB(@ModifiedCurrentDateTime, INTERVAL 2 MINUTE)
                                    AND DATE_ADD(@ModifiedCurrentDateTime, INTERVAL 2 MINUTE)
                                AND p.organisation_id = @OrgId
                                AND p.is_online = 1 
                                    GROUP BY p.id;");

                // `PtwStatus` is expanded by Dapper into the `IN` list. `ModifiedCurrentDateTime`
                // is the shifted target moment, not the current time.
                var queryParam = new
                {
                    PtwStatus = ptwStatusesForOnlinePtw,
                    ModifiedCurrentDateTime = reminderCurrentTime,
                    OrgId = orgId,
                    status = 1
                };

                isConnectionOpened = this.OpenConnection();

                // `GROUP BY p.id` in the query yields one row per permit, even when several job
                // types joined to it.
                return _conn.Query<PermitToWorkDBO>(sqlQuery.ToString(), queryParam)
                                      .ToList();
            }
            finally
            {
                this.CloseConnection(isConnectionOpened);
            }
        }

        /// <summary>
        /// Maps the PTW configuration ID with site IDs
        /// </summary>
        public int MapPtwConfigIdWithSiteIds(PtwConfigurationSites ptwConfigSites, List<int> siteIds)
        {
            var isConnectionOpened = false;
            try
            {
                string sql = @"INSERT INTO ptw_configuration_sites
                            (site_id, ptw_configuration_id, created_by, created_on, modified_by, modified_on, status)
                         VALUES
                            (@SiteId, @PtwConfigurationId, @CreatedBy, @CreatedOn, @ModifiedBy, @ModifiedOn, @Status);";

                // Builds one parameter object per site id, all sharing the configuration id and
                // audit values. The modified fields copy the created fields, so each new mapping
                // starts unmodified and active.
                var objectList = siteIds.Select(siteId => new
                {
                    SiteId = siteId,
                    PtwConfigurationId = ptwConfigSites.PtwConfigurationId,
                    CreatedBy = ptwConfigSites.CreatedBy,
                    CreatedOn = ptwConfigSites.CreatedOn,
                    ModifiedBy = ptwConfigSites.CreatedBy,
                    ModifiedOn = ptwConfigSites.CreatedOn,
                    Status = 1
                });

                // Given a sequence, Dapper runs the insert once per element and returns the summed
                // affected rows. Three site ids give three rows and a result of 3.
                return _conn.Execute(sql, objectList);
            }
            finally
            {
                this.CloseConnection(isConnectionOpened);
            }
        }

        /// <summary>
        /// Retrieves site IDs mapped to a specific PTW configuration ID.
        /// </summary>
        public List<int> GetSiteIdsByPtwConfigId(int ptwConfigId)
        {
            var isConnectionOpened = false;
            try
            {
                // Returns only mappings still active, so sites removed by
                // `SoftDeleteTheSitesMappedToPtwConfigId` are left out.
                string sql = @"SELECT 
                                    site_id
                                FROM 
	                                ptw_configuration_sites
                                WHERE 
	                                ptw_configuration_id = @PtwConfigId
	                                AND status = @Status;";

                isConnectionOpened = this.OpenConnection();

                var param = new
                {
                    PtwConfigId = ptwConfigId,
                    Status = (int)RecordStatus.Active
                };

                return _conn.Query<int>(sql, param).ToList();
            }
            finally
            {
                this.CloseConnection(isConnectionOpened);
            }
        }

        /// <summary>
        /// Soft-delete PTW configuration sites linked to a specific PTW configuration ID, filtered by allowed site IDs.
        /// </summary>
        public int SoftDeleteTheSitesMappedToPtwConfigId(int ptwConfigId, List<int> siteIds, int modifiedById)
        {
            var isConnectionOpened = false;
            try
            {
                // Every listed site mapped to the configuration is marked inactive, whatever its
                // current status. Rows are kept, and `modified_by` and `modified_on` record the
                // change.
                string sql = @"
                                UPDATE ptw_configuration_sites
                                SET
	                                modified_by = @ModifiedBy,
	                                modified_on = @ModifiedOn,
	                                status = @Status
                                WHERE 
	                                ptw_configuration_id = @PtwConfigId
	                                AND site_id IN @SiteIds;";

                isConnectionOpened = this.OpenConnection();

                // The `SiteIds` list becomes an `IN` list. The returned count is the number of
                // mapping rows the database reports as affected.
                var param = new
                {
                    PtwConfigId = ptwConfigId,
                    SiteIds = siteIds,
                    ModifiedBy = modifiedById,
                    ModifiedOn = DateTime.UtcNow,
                    Status = (int)RecordStatus.Inactive
                };

                return _conn.Execute(sql, param);
            }
            finally
            {
                this.CloseConnection(isConnectionOpened);
            }
        }

        /// <summary>
        /// Insert the default company for the organisation.
        /// </summary>
        /// <param name="orgId">Org Id.</param>
        /// <param name="defaultCompanyType">Default Company Type.</param>
        /// <param name="userId">User Id.</param>
        public int CreateDefaultCompanyTypeForOrganisation(int orgId, string defaultCompanyType, int userId)
        {
            var isOpened = false;
            try
            {
                // Always inserts a new company type row; nothing here checks for an existing one.
                // The new id comes back through `LAST_INSERT_ID()`.
                string sql = @"INSERT INTO organisation_company_types(company_type,organisation_id,status,created_on,modified_on,created_by,modified_by)
                                VALUES(@CompanyType,@OrgId,@Status,@CreatedOn,@ModifiedOn,@CreatedBy,@ModifiedBy); SELECT LAST_INSERT_ID();";

                isOpened = this.OpenConnection();

                // `DateTime.UtcNow` is read twice here. The created and modified values can
                // therefore differ by the time between the two reads.
                var param = new
                {
                    CompanyType = defaultCompanyType,
                    OrgId = orgId,
                    Status = 1,
                    CreatedOn = DateTime.UtcNow,
                    ModifiedOn = DateTime.UtcNow,
                    CreatedBy = userId,
                    ModifiedBy = userId
                };

                return _conn.ExecuteScalar<int>(sql, param);
            }
            finally
            {
                this.CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Retrieves whether the job type exists in the Database or not.
        /// </summary>
        /// <param name="organisationId">The organisation ID to filter job types.</param>
        /// <param name="jobTypeName">The name of the job type to check.</param>
        public bool CheckJobTypeExists(int organisationId, string jobTypeName)
        {
            var isOpened = false;
            try
            {
                // Counts only active rows, so a soft-deleted job type of the same name reports
                // false. `InsertJobTypeIfNotExists` would still find and return such a row.
                var sql = @" SELECT COUNT(*)
                        FROM ptw_job_types
                        WHERE organisation_id = @OrganisationId
                          AND job_type = @JobType
                          AND status = @Status;";

                // The name is trimmed before comparing, matching how `InsertJobTypeIfNotExists`
                // stores names.
                var param = new Dictionary<string, object>
                {
                    { "@OrganisationId", organisationId },
                    { "@JobType", jobTypeName.Trim() },
                    { "@Status", 1 }
                };

                isOpened = this.OpenConnection();

                return _conn.ExecuteScalar<int>(sql, param) > 0;
            }
            finally
            {
                this.CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Get list of all check types which are supported.
        /// </summary>
        public async Task<List<CheckTypesDTO>> GetAllCheckTypes()
        {
            // Starts as an empty list, so the method never returns null.
            List<CheckTypesDTO> supportedChecks = new List<CheckTypesDTO>();
            bool isOpened = false;
            try
            {
                // `config_schema` is mapped to `ConfigSchemaString`, so the schema reaches the DTO
                // as raw text. Any parsing is left to the DTO or its callers.
                string sql = @" SELECT 
                                    id AS Id,
                                    name AS Name,
                                    created_on AS CreatedOn,
                                    modified_on AS ModifiedOn,
                                    created_by AS CreatedBy,
                                    modified_by AS ModifiedBy,
                                    config_schema AS ConfigSchemaString,
                                    status AS Status
                                FROM checks_types_supported
                                WHERE status = @Status;
                            ";

                Dictionary<string, object> parameters = new Dictionary<string, object>()
                {
                    { "@Status", 1 }
                };

                isOpened = this.OpenConnection();
                // The query is awaited inside the `try`, so the connection is closed only after
                // the rows have been read.
                supportedChecks = (await _conn.QueryAsync<CheckTypesDTO>(sql, parameters)).ToList();
            }
            finally 
            {
                this.CloseConnection(isOpened);
            }
            return supportedChecks;
        }

        /// <summary>
        /// Retrieving all the ptw uids available in the organisation.
        /// </summary>
        public async Task<List<string>> GetExistingPtwUids(int orgId)
        {
            bool isOpened = false;
            try
            {
                // Returns every permit UID of the organisation with no status filter, soft-deleted
                // permits included.
                string sql = @"SELECT ptw_uid FROM permit_to_work WHERE organisation_id = @OrgId";
                isOpened = this.OpenConnection();
                var existingUids = await _conn.QueryAsync<string>(sql, new { OrgId = orgId });
                return existingUids.ToList();
            }
            finally
            {
                this.CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Retrieves job type details by job type name.
        /// </summary>
        public JobTypes CheckJobTypeByName(int organisationId, string jobTypeName)
        {
            var isOpened = false;
            try
            {
                // Only `id` is selected, so the returned `JobTypes` object carries just `Id`. The
                // result is null when no active job type has exactly this untrimmed name.
                StringBuilder sql = new StringBuilder(@"SELECT 
                                                            id AS Id
                                                        FROM ptw_job_types
                                                        WHERE organisation_id = @OrgId
                                                          AND job_type = @JobType
                                                          AND status = @Status;");
                // `Status` is passed as the enum value. Dapper sends an enum as its underlying
                // integer, which is compared to the numeric `status` column.
                var param = new
                {
                    OrgId = organisationId,
                    JobType = jobTypeName,
                    Status = RecordStatus.Active
                };

                isOpened = this.OpenConnection();

                return _conn.Query<JobTypes>(sql.ToString(), param).FirstOrDefault();
            }
            finally
            {
                this.CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Retrieves the PTW configuration JSON by PTW configuration ID.
        /// </summary>
        public PtwConfigJson GetExistingPtwConfigWithPtwConfigId(int ptwConfigId)
        {
            var isOpened = false;
            try
            {
                // Looks up by id alone, with no organisation filter.
                string sql = @"SELECT ptw_config FROM ptw_configurations WHERE id = @PtwConfigId;";

                var param = new { PtwConfigId = ptwConfigId };

                var ptwConfig = _conn.Query<string>(sql, param).FirstOrDefault();

                // The result is null when no row has this id, and also when the stored
                // `ptw_config` column is null.
                if (ptwConfig == null)
                {
                    return null;
                }

                // The stored text is parsed with Newtonsoft.Json into `PtwConfigJson`. Malformed
                // JSON makes this call throw.
                return JsonConvert.DeserializeObject<PtwConfigJson>(ptwConfig);
            }
            finally
            {
                this.CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Retrieves site ids based on the PTW configurations
        /// </summary>
        /// <returns>Returns list of site ids</returns>
        public List<int> GetExistingPtwConfigSitesWithPtwConfigId(int ptwConfigId)
        {
            var isOpened = false;
            try
            {
                // Same filter as `GetSiteIdsByPtwConfigId`: active site mappings of one
                // configuration.
                string sql = @"SELECT site_id FROM ptw_configuration_sites WHERE ptw_configuration_id = @PtwConfigid AND status = @Status;";

                var param = new { PtwConfigid = ptwConfigId, Status = (int)RecordStatus.Active };

                return _conn.Query<int>(sql, param).ToList();
            }
            finally
            {
                this.CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Retrieves company type id of 'Others' by organisation ID.
        /// </summary>
        public int GetOthersCompanyTypeId(int orgId)
        {
            var isOpened = false;
            try
            {
                // Finds the organisation's active company type named exactly `"Others"`.
                string sql = @"
                                SELECT 
	                                id
                                FROM organisation_company_types
                                WHERE company_type = @CompanyType
                                AND organisation_id = @OrgId
                                AND status = @Status;";

                var param = new
                {
                    CompanyType = "Others",
                    OrgId = orgId,
                    Status = (int)RecordStatus.Active
                };

                isOpened = this.OpenConnection();
                var result = _conn.Query<int>(sql, param);
                // `FirstOrDefault` on `int` gives 0 when no row matches, so callers get 0 rather
                // than null for a missing type.
                return result.FirstOrDefault();
            }
            finally
            {
                this.CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Retrieves company ID by company name.
        /// </summary>
        public CompanyDTO GetCompanyIdByCompanyName(string companyName, int orgId)
        {
            var isOpened = false;
            try
            {
                // Matches the exact company name within the organisation among active companies,
                // and returns the whole company record, not just its id.
                string sql = @"
                                SELECT id AS Id,
                                    company_name AS CompanyName,
                                    short_code AS CompanyShortCode,
                                    organisation_id AS OrganisationId,
                                    company_type_id AS CompanyTypeId,
                                    status AS Status,
                                    created_on AS CreatedOn,
                                    updated_on AS UpdatedOn,
                                    created_by AS CreatedBy,
                                    updated_by AS UpdatedBy
                                FROM ptw_companies
                                WHERE company_name = @CompanyName
                                AND organisation_id = @OrgId
                                AND status = @Status;";

                var param = new
                {
                    CompanyName = companyName,
                    OrgId = orgId,
                    Status = (int)RecordStatus.Active
                };

                isOpened = this.OpenConnection();
                var result = _conn.Query<CompanyDTO>(sql, param);

                // The result is null when no active company matches. When several match, the first
                // row the database returns is used.
                return result.FirstOrDefault();
            }
            finally
            {
                this.CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Retrieves PTW user company by user ID and company ID.
        /// </summary>
        public PTWUserCompanyDBO GetPtwUserCompanyByUserIdAndCompanyId(int orgId, int userId)
        {
            var isOpened = false;
            try
            {
                // Despite the method name, the filter is the organisation and the user; no company
                // id is used. The columns keep their database names, with no aliases.
                string sql = @"
                                SELECT user_id,
                                    organisation_id,
                                    ptw_company_id
                                FROM user_companies
                                WHERE organisation_id = @OrgId
                                AND user_id = @UserId;";

                var param = new
                {
                    OrgId = orgId,
                    UserId = userId
                };

                isOpened = this.OpenConnection();
                var result = _conn.Query<PTWUserCompanyDBO>(sql, param);
                // The result is null when the user has no company in this organisation. If several
                // rows exist, the first one returned is used.
                return result.FirstOrDefault();
            }
            finally
            {
                this.CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Counts active organisation members for each combination of site, company and job
        /// designation. Inner joins drop any user lacking one of these. A user linked to two sites
        /// or two designations is counted once in each matching group.
        /// </summary>
        public List<PtwUserCountDTO> GetPtwDesignationsByOrgId(int orgId)
        {
            var isOpened = false;
            try
            {
                string sql = @"SELECT
                                    ins.incident_location_id AS SiteId,
                                    uc.ptw_company_id AS CompanyId ,
                                    pujd.job_designation_id AS PtwDesignationId ,
                                    COUNT(u.id) AS UserCount
                                FROM users u
                                JOIN user_organisation uo ON uo.user_id = u.id
                                JOIN incident_sites ins ON ins.user_id = u.id
                                JOIN user_companies uc ON uc.user_id = u.id
                                    AND uc.organisation_id = @OrgId
                                JOIN ptw_user_job_designations pujd ON pujd.user_id = u.id 
                                    AND pujd.organisation_id=@OrgId
                                WHERE uo.organisation_id = @OrgId AND uo.status = 1
                                GROUP BY
                                    ins.incident_location_id,
                                    uc.ptw_company_id,
                                    pujd.job_designation_id;";

                var param = new
                {
                    OrgId = orgId
                };

                return _conn.Query<PtwUserCountDTO>(sql, param).ToList();
            }
            finally
            {
                this.CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Fetches all ptw validations.
        /// </summary>
        /// <param name="ptwIds">List of Ptw Ids for which the validations must be fetched.</param>
        public List<PtwValidationDBO> FetchPtwValidationByPtwIds(List<int> ptwIds)
        {
            var isOpened = false;
            try
            {
                // All validation rows of the given permits come back in one list, newest first
                // across all permits. Callers must group by `PtwId` themselves.
                string sql = @"SELECT id AS Id,
                                        ptw_id AS PtwId,
                                        requested_by AS RequestedBy,
                                        requested_on AS RequestedOn,
                                        issued_by AS IssuedBy,
                                        issued_on AS IssuedOn,
                                        approved_by AS ApprovedBy,
                                        approved_on AS ApprovedOn,
                                        rejected_by AS RejectedBy,
                                        rejected_on AS RejectedOn,
                                        created_on AS CreatedOn
                                    FROM ptw_validations 
                                    WHERE ptw_id IN @PtwIds
                                    ORDER BY created_on DESC;";

                isOpened = this.OpenConnection();

                // Dapper expands `PtwIds` into the `IN` list.
                var param = new { PtwIds = ptwIds };

                return _conn.Query<PtwValidationDBO>(sql, param).ToList();
            }
            finally
            {
                this.CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Insert the bulk of ptw company users asynchronously.
        /// </summary>
        public async Task InsertPtwCompanyUsersBulkAsync(List<PtwCompanyUserDBO> users, MySql.Data.MySqlClient.MySqlTransaction transaction)
        {
            // A null or empty list returns at once, before the connection is opened or any
            // statement is sent.
            if (users == null || users.Count == 0)
            {
                return;
            }

            bool isOpened = false;
            try
            {
                // Parameter names match properties of `PtwCompanyUserDBO`. Dapper reads each
                // property from every list element.
                string sql = @"
                        INSERT INTO ptw_company_users
                            (company_name, user_email, ptw_id, organisation_id, status, created_on, created_by)
                        VALUES
                            (@CompanyName, @UserEmail, @PtwId, @OrganisationId, @Status, @CreatedOn, @CreatedBy);";

                isOpened = this.OpenConnection();

                // Dapper runs the insert once per user within the caller's transaction. The rows
                // commit or roll back with the caller's other work.
                await _conn.ExecuteAsync(sql, users, transaction);
            }
            finally
            {
                this.CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Retrieves the active PTW company users based on the PTW ID and organization ID.
        /// </summary>
        public async Task<List<CompanyUsersDTO>> GetActivePtwCompanyUserIds(int permitId, int orgId)
        {
            var isOpened = false;
            try
            {
                // Despite the method name, only the company name and user email of each active row
                // are returned.
                string sql = @"
                    SELECT company_name AS CompanyName,
                           user_email AS UserEmail
                    FROM ptw_company_users
                    WHERE status = @Status
                      AND ptw_id = @PermitId
                      AND organisation_id = @OrgId;";

                // `RecordStatus.Active` goes to Dapper as the enum's underlying integer.
                var param = new
                {
                    PermitId = permitId,
                    OrgId = orgId,
                    Status = RecordStatus.Active
                };

                isOpened = this.OpenConnection();

                return (await _conn.QueryAsync<CompanyUsersDTO>(sql, param)).ToList();
            }
            finally
            {
                this.CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Soft deletes PTW company users by marking them as inactive, rather than permanently removing them.
        /// </summary>
        public async Task SoftDeletePtwCompanyUsers(int ptwId, int organisationId, MySql.Data.MySqlClient.MySqlTransaction transaction)
        {
            bool isOpened = false;
            try
            {
                // Only currently active rows of the permit are switched to inactive, so rows
                // already inactive keep their earlier `modified_on`. The time comes from the
                // database clock via `CURRENT_TIMESTAMP`, not from `DateTime.UtcNow` as elsewhere
                // in this class.
                string sql = @"
                UPDATE ptw_company_users
                SET status = @InActive,
                    modified_on = CURRENT_TIMESTAMP
                WHERE ptw_id = @PtwId
                  AND organisation_id = @OrganisationId
                  AND status = @Status;";

                var param = new
                {
                    PtwId = ptwId,
                    OrganisationId = organisationId,
                    Status = RecordStatus.Active,
                    InActive = RecordStatus.Inactive
                };

                isOpened = this.OpenConnection();
                // Runs inside the caller's transaction, so the status change becomes visible only
                // when the caller commits.
                await _conn.ExecuteAsync(sql, param, transaction);
            }
            finally
            {
                this.CloseConnection(isOpened);
            }
        }
    }
}

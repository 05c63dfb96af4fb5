/*
 * Data access for permit-to-work records through Dapper on the shared connection field _conn,
 * covering extension (tertiary status) rows, extension checks, permit statuses, job types,
 * companies and the batch queries behind automatic closing and status updates. Most methods follow
 * one pattern: build SQL and an anonymous parameter object, call OpenConnection, run the
 * statement, and pass the flag it returned to CloseConnection in a finally block, so a failed
 * query still reaches CloseConnection. GetClosableStatusForOrganisations yields organisation ids
 * paired with status lists that match the orgId and closableStatuses parameters of
 * GetPermitToWorkExceedingEndTime. UpdatePermitToWork and BulkUpdatePermitToWorkStatus both bump
 * ptw_version, so they interact through its optimistic version check.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace IncidentReporter.DAL.Repositories
{
    public sealed partial class PtwRepo: BaseRepo
    {
        /// <summary>
        /// Returns the extension rows of one permit whose extension_uid is in tertiaryData, oldest
        /// first by created_on, each with the acting user's display name and phone number attached.
        /// </summary>
        public List<PermitToWorkTertiaryStatusDTO> GetPermitToWorkTertiaryStatusData(int permitId, List<string> tertiaryData)
        {
            // isOpened stays false unless OpenConnection is reached, and this value is what
            // CloseConnection in the finally block receives.
            bool isOpened = false;
            try
            {
                // LEFT JOIN keeps extension rows whose user_id has no users row, which then come
                // back with null UserName and MobileNumber. CONCAT with an empty separator joins
                // country code and number directly, so "44" and "7700" give "447700". MySQL's
                // CONCAT yields NULL if either part is NULL.
                string query = @"
                            SELECT
                                ptws.id AS Id,
                                ptws.extension_uid AS ExtensionUid,
                                ptws.user_id AS UserId,
                                u.display_name AS UserName,
                                CONCAT(u.country_code, '', u.mobile_number) AS MobileNumber,
                                ptws.status AS Status,
                                ptws.created_on AS Created,
                                ptws.modified_on As ModifiedOn,
                                ptws.duration AS Duration,
                                ptws.extension_checks AS ExtensionChecks,
                                ptws.ptw_end_date AS PtwEndDate,
                                ptws.issuer_assigned_to AS IssuerAssignedTo,
                                ptws.reviewer_assigned_to AS ReviewerAssignedTo,
                                ptws.approver_assigned_to AS ApproverAssignedTo,
                                ptws.ptw_end_time AS PtwEndTime
                            FROM ptw_tertiary_status_users ptws
                            LEFT JOIN users u ON ptws.user_id = u.id
                            WHERE ptws.ptw_id = @PermitId AND ptws.extension_uid IN @ExtensionUids
                            ORDER BY ptws.created_on;";
                // Property names must match the @PermitId and @ExtensionUids placeholders. Dapper
                // expands the list into one parameter per element for the IN clause.
                object value = new
                {
                    PermitId = permitId,
                    ExtensionUids = tertiaryData
                };
                // The flag is assigned before the query runs, so it is already set when the
                // finally block passes it on if Query throws.
                isOpened = this.OpenConnection();
                // The fourth argument is Dapper's buffered flag. True reads every row into memory
                // before returning, so all rows are consumed before the finally block calls
                // CloseConnection.
                return this._conn.Query<PermitToWorkTertiaryStatusDTO>(query, value, null, true, null, null).ToList<PermitToWorkTertiaryStatusDTO>();
            }
            finally
            {
                this.CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Returns the distinct extension uids of one permit that have an 'ExtRequested' row
        /// created on the given calendar day.
        /// </summary>
        public List<string> GetPermitToWorkTertiaryStatusUsingQuery(int permitId, DateTime? extensionRequestedDate)
        {
            bool isOpened = false;
            try
            {
                // The date is rendered as year-month-day text with no time part. When
                // extensionRequestedDate is null, text is null.
                string text = extensionRequestedDate?.ToString("yyyy-MM-dd");
                StringBuilder query = new StringBuilder(@" SELECT DISTINCT
                                extension_uid AS ExtensionUid
                            FROM ptw_tertiary_status_users
                            WHERE ptw_id = @PermitId AND status = 'ExtRequested' AND created_on LIKE @CreatedOnPattern");
                // Appending "%" turns the date into a prefix pattern, so LIKE matches any
                // created_on whose text starts with that day, whatever the time. If text is null,
                // C# concatenation gives just "%", which matches every non-null created_on for the
                // permit.
                object value = new { PermitId = permitId, CreatedOnPattern = text + "%" };
                isOpened = this.OpenConnection();
                return this._conn.Query<string>(query.ToString(), value, null, true, null, null).ToList<string>();
            }
            finally
            {
                this.CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Returns every extension check row of one organisation, whatever its status, with
        /// check_type and check_type_value mapped to the Type and Value properties.
        /// </summary>
        public List<PermitToWorkExtensionChecks> GetPtwExtensionChecksByOrgId(int orgId)
        {
            bool isOpened = false;
            try
            {
                // The alias `Check` is quoted with backticks because CHECK is a MySQL keyword.
                string query = @"SELECT pec.id AS Id,
                                    pec.check AS `Check`,
                                    pec.organisation_id AS OrganisationId,
                                    pec.created_on AS CreatedOn,
                                    pec.status AS Status,
                                    pec.check_type AS Type,
                                    pec.check_type_value AS Value,
                                    pec.is_mandatory AS IsMandatory
                                   FROM ptw_extension_checks pec
                                   WHERE pec.organisation_id = @orgId";
                // The anonymous property is named orgId to match the @orgId placeholder.
                object value = new { orgId };
                isOpened = this.OpenConnection();
                return this._conn.Query<PermitToWorkExtensionChecks>(query.ToString(), value, null, true, null, null).ToList<PermitToWorkExtensionChecks>();
            }
            finally
            {
                this.CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Returns every ptw_statuses row, with no organisation or level filter, ordered by
        /// position ascending.
        /// </summary>
        public List<PermitToWorkStatuses> GetPtwStatusesByOrgId()
        {
            bool isOpened = false;
            try
            {
                string query = @"SELECT id AS Id,
                        name AS Name,
                        display_name AS DisplayName,
                        level AS Level,
                        status AS Status,
                        created_on AS CreatedOn,
                        created_by AS CreatedBy,
                        position AS Position
                       FROM ptw_statuses
                       ORDER BY position ASC";
                isOpened = this.OpenConnection();
                return this._conn.Query<PermitToWorkStatuses>(query.ToString(), null, null, true, null, null).ToList<PermitToWorkStatuses>();
            }
            finally
            {
                this.CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Same columns and ordering as the parameterless overload, restricted to statuses whose
        /// level equals Level.
        /// </summary>
        public List<PermitToWorkStatuses> GetPtwStatusesByOrgId(int Level)
        {
            bool isOpened = false;
            try
            {
                string query = @"SELECT id AS Id,
                        name AS Name,
                        display_name AS DisplayName,
                        level AS Level,
                        status AS Status,
                        created_on AS CreatedOn,
                        created_by AS CreatedBy,
                        position AS Position
                       FROM ptw_statuses 
                       WHERE level = @Level
                       ORDER BY position ASC";
                // The property name Level, taken from the parameter, binds @Level.
                object value = new { Level };
                isOpened = this.OpenConnection();
                return this._conn.Query<PermitToWorkStatuses>(query.ToString(), value, null, true, null, null).ToList<PermitToWorkStatuses>();
            }
            finally
            {
                this.CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// True when at least one active permit_to_work row has this ptw_uid. Rows with any other
        /// record status do not count. A null uid compares as unknown in SQL, so the count is 0 and
        /// the result is false.
        /// </summary>
        public bool PermitUIdExists(string permitUId)
        {
            bool isOpened = false;
            try
            {
                string sql = "SELECT COUNT(1) FROM permit_to_work WHERE ptw_uid = @PermitUId AND status = @ActiveStatus;";
                object param = new
                {
                    PermitUId = permitUId,
                    ActiveStatus = (int)RecordStatus.Active
                };
                isOpened = this.OpenConnection();
                // ExecuteScalar reads the single COUNT value, and any count above zero means the
                // uid is in use.
                return this._conn.ExecuteScalar<int>(sql, param, null, null, null) > 0;
            }
            finally
            {
                this.CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Updates the editable fields of an active permit in its organisation and returns the
        /// number of rows changed. 0 means no row matched: wrong id or organisation, status not 1,
        /// or a version mismatch.
        /// </summary>
        public int UpdatePermitToWork(PermitToWorkDBO permitToWork)
        {
            bool isOpened = false;
            try
            {
                // ModifiedOn is written onto the caller's object, so the caller sees the same UTC
                // timestamp that was stored.
                permitToWork.ModifiedOn = new DateTime?(DateTime.UtcNow);
                // Optimistic concurrency: when PtwVersion is null the version test is skipped,
                // otherwise the row matches only if its stored ptw_version still equals it. Each
                // successful update adds 1. Example: two callers both read version 4; the first
                // update makes it 5, so the second, still sending 4, affects 0 rows.
                string query = @"UPDATE permit_to_work
                                      SET 
                                        site_id = @SiteId,
                                        work_location = @WorkLocation,
                                        scope_of_work = @ScopeOfWork,
                                        ptw_start_date = @PermitToWorkStartDate,
                                        ptw_end_date = @PermitToWorkEndDate,
                                        ptw_start_time = @PtwStartTime,
                                        ptw_end_time = @PtwEndTime,
                                        no_of_workers = @NoOfWorkers,
                                        tools_used = @ToolsUsed,
                                        work_description = @WorkDescription,
                                        reference_permit_no = @ReferencePermitNumber,
                                        company_id = @CompanyId,
                                        modified_on = @ModifiedOn,
                                        modified_by = @ModifiedBy,
                                        department_id = @DepartmentId,
                                        is_online = @IsOnline,
                                        ptw_version = ptw_version + 1
                                        WHERE id = @Id AND organisation_id = @OrganisationId AND status = 1
                                          AND (@PtwVersion IS NULL OR ptw_version = @PtwVersion)";
                isOpened = this.OpenConnection();
                // Dapper binds each @Name in the statement to the like-named property of
                // permitToWork.
                return this._conn.Execute(query, permitToWork, null, null, null);
            }
            finally
            {
                this.CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Returns the job type ids linked to one permit, counting only links whose status is 1.
        /// </summary>
        public List<int> GetJobTypesFromPtwId(int ptwId)
        {
            bool isOpened = false;
            try
            {
                string query = @"SELECT job_type_id 
                         FROM permit_to_work_job_types
                         WHERE permit_to_work_id = @PermitToWorkId AND status = 1;";
                object value = new
                {
                    PermitToWorkId = ptwId
                };
                isOpened = this.OpenConnection();
                return this._conn.Query<int>(query, value, null, true, null, null).ToList<int>();
            }
            finally
            {
                this.CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Inserts one permit-to-job-type link, taking every value, timestamps included, from
        /// ptwJobType as given. Returns rows affected (1 on success), not the new id.
        /// </summary>
        public int AddJobTypeToPtw(PtwJobTypeDBO ptwJobType)
        {
            bool isOpened = false;
            try
            {
                string query = @"INSERT INTO permit_to_work_job_types 
                                    (permit_to_work_id, job_type_id, status, created_by, created_on, modified_by, modified_on)
                                    VALUES
                                    (@PermitToWorkId, @JobTypeId, @Status, @CreatedBy, @CreatedOn, @ModifiedBy, @ModifiedOn);";
                isOpened = this.OpenConnection();
                return this._conn.Execute(query, ptwJobType, null, null, null);
            }
            finally
            {
                this.CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Returns the job_type text for each id found. Ids with no row are absent, so the list can
        /// be shorter than the input, and its order follows the database rather than jobTypeIds.
        /// </summary>
        public List<string> GetJobTypeNamesFromIds(List<int> jobTypeIds)
        {
            // A null or empty list returns an empty result at once, before any connection is
            // opened or SQL is built.
            if (jobTypeIds == null || !jobTypeIds.Any<int>())
            {
                return new List<string>();
            }
            bool isOpened = false;
            try
            {
                string query = @" SELECT job_type
                            FROM ptw_job_types
                            WHERE id IN @JobTypeIds;";
                object value = new { JobTypeIds = jobTypeIds };
                isOpened = this.OpenConnection();
                return this._conn.Query<string>(query, value, null, true, null, null).ToList<string>();
            }
            finally
            {
                this.CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Overwrites the stored checks JSON for every ptw_checks row of the permit and returns how
        /// many rows changed. The text is stored as given, and no row is inserted when none exists.
        /// </summary>
        public int UpdatePermitToWorkChecks(string permitToWorkChecksJson, int? ptwId)
        {
            bool isOpened = false;
            try
            {
                string sql = @"Update ptw_checks
                                    SET permit_to_work_checks = @PTWChecks
                                 WHERE permit_to_work_id = @PermitToWorkId;";
                // If ptwId is null, permit_to_work_id = NULL is never true in SQL, so nothing is
                // updated and 0 is returned.
                object param = new
                {
                    PTWChecks = permitToWorkChecksJson,
                    PermitToWorkId = ptwId
                };
                isOpened = this.OpenConnection();
                return this._conn.Execute(sql, param, null, null, null);
            }
            finally
            {
                this.CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Returns every row sharing this extension uid, in any status. The query has no ORDER BY,
        /// so row order is not defined.
        /// </summary>
        public List<PTWTertiaryStatusUpdateDTO> GetExtensionsRecordsByExtensionUid(string extensionUid)
        {
            bool isOpened = false;
            try
            {
                string query = @"SELECT id AS Id,
                                    extension_uid AS ExtensionUid,
                                    user_id AS UserId,
                                    status AS Status,
                                    created_on AS Created,
                                    duration AS Duration
                                    FROM ptw_tertiary_status_users
                                    WHERE extension_uid = @extensionUid;";
                isOpened = this.OpenConnection();
                object value = new { extensionUid };
                return this._conn.Query<PTWTertiaryStatusUpdateDTO>(query, value, null, true, null, null).ToList<PTWTertiaryStatusUpdateDTO>();
            }
            finally
            {
                this.CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Returns the user ids recorded against an extension. Rows without a user are filtered
        /// out, and a user appearing on several rows is listed once per row, since there is no
        /// DISTINCT.
        /// </summary>
        public List<int> GetUserIdsForExtensionPermitToWork(string extensionUid)
        {
            bool isOpened = false;
            try
            {
                string query = @"SELECT user_id AS UserId
                                    FROM ptw_tertiary_status_users
                                    WHERE extension_uid = @extensionUid AND user_id IS NOT NULL;";
                isOpened = this.OpenConnection();
                object value = new { extensionUid };
                return this._conn.Query<int>(query, value, null, true, null, null).ToList<int>();
            }
            finally
            {
                this.CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Renames and retypes a company, and returns 0 unless the row belongs to the organisation
        /// and has status 1 and is_active 1.
        /// </summary>
        public int UpdatePtwCompany(CompanyDTO company)
        {
            bool isOpened = false;
            try
            {
                company.UpdatedOn = new DateTime?(DateTime.UtcNow);
                string query = @"Update ptw_companies
                                    SET company_name = @CompanyName,
                                        company_type_id = @CompanyTypeId,
                                        short_code = @CompanyShortCode
                                 WHERE id = @Id AND organisation_id = @OrganisationId AND status = 1 AND is_active = 1;";
                isOpened = this.OpenConnection();
                // The statement's @ placeholders bind to the like-named properties of company.
                return this._conn.Execute(query, company, null, null, null);
            }
            finally
            {
                this.CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Returns permits from the listed organisations whose end moment has passed and whose
        /// ptw_status is not one of four fixed status ids.
        /// </summary>
        public List<PermitToWorkDBO> GetPermitToWorkExceedingEndTimeWithoutClosableStatus(string currentDateTime, List<int> orgIds)
        {
            bool isOpened = false;
            try
            {
                // ADDTIME(CONVERT(ptw_end_date, DATETIME), ptw_end_time) turns the end date into
                // midnight and adds the end time, so an end time of 17:30:00 gives that day at
                // 17:30. If either column is NULL the sum is NULL and the permit is not returned.
                string query = @"SELECT id AS Id,
                                        organisation_id AS OrganisationId,
                                        company_id AS CompanyId,
		                                site_id AS SiteId,
		                                ptw_uid AS PermitToWorkUId,
		                                work_location AS WorkLocation,
                                        scope_of_work AS ScopeOfWork,
		                                ptw_start_date AS PermitToWorkStartDate,
		                                ptw_end_date AS PermitToWorkEndDate,
                                        ptw_start_time AS PtwStartTime,
                                        ptw_end_time AS PtwEndTime,
		                                no_of_workers AS NoOfWorkers,
		                                tools_used AS ToolsUsed,
		                                work_description AS WorkDescription,
		                                reference_permit_no AS ReferencePermitNumber,
		                                requested_by AS RequestedBy,
		                                requested_on AS RequestedOn,
		                                issued_on AS IssuedOn,
		                                issued_by AS IssuedBy,
		                                approved_by AS ApprovedBy,
		                                status AS Status,
		                                approved_on AS ApprovedOn,
		                                ptw_status AS PermitToWorkStatus,
		                                ptw_version AS PtwVersion,
		                                created_on AS CreatedOn,
		                                created_by AS CreatedBy,
		                                modified_on AS ModifiedOn,
		                                modified_by AS ModifiedBy,
		                                reviewed_by AS ReviewedBy,
		                                reviewed_on AS ReviewedOn,
                                        status_updated_on AS StatusUpdatedOn,
                                        latest_extension_uid AS LatestExtensionUid
                                        FROM permit_to_work 
                                        WHERE ptw_status NOT IN @PtwStatus
                                        AND ADDTIME(CONVERT(ptw_end_date, DATETIME), ptw_end_time) < @CurrentDateTime
                                        AND organisation_id IN @OrgIds";
                // The excluded statuses are fixed here, while GetPermitToWorkExceedingEndTime
                // takes its status list from the caller. currentDateTime is sent as text, so it
                // must be in a form MySQL can compare with a DATETIME.
                object value = new
                {
                    PtwStatus = new List<int>
                    {
                        6,
                        7,
                        19,
                        22
                    },
                    CurrentDateTime = currentDateTime,
                    Status = 1,
                    OrgIds = orgIds
                };
                isOpened = this.OpenConnection();
                return this._conn.Query<PermitToWorkDBO>(query, value, null, true, null, null).ToList<PermitToWorkDBO>();
            }
            finally
            {
                this.CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Returns one organisation's permits whose end moment (end date plus end time, built as
        /// above) is earlier than currentDateTime and whose ptw_status is in closableStatuses. A
        /// list for one organisation from GetClosableStatusForOrganisations fits that parameter.
        /// </summary>
        public List<PermitToWorkDBO> GetPermitToWorkExceedingEndTime(string currentDateTime, int orgId, List<int> closableStatuses)
        {
            bool isOpened = false;
            try
            {
                string query = @"SELECT id AS Id,
                                        organisation_id AS OrganisationId,
                                        company_id AS CompanyId,
		                                site_id AS SiteId,
		                                ptw_uid AS PermitToWorkUId,
		                                work_location AS WorkLocation,
                                        scope_of_work AS ScopeOfWork,
		                                ptw_start_date AS PermitToWorkStartDate,
		                                ptw_end_date AS PermitToWorkEndDate,
                                        ptw_start_time AS PtwStartTime,
                                        ptw_end_time AS PtwEndTime,
		                                no_of_workers AS NoOfWorkers,
		                                tools_used AS ToolsUsed,
		                                work_description AS WorkDescription,
		                                reference_permit_no AS ReferencePermitNumber,
		                                requested_by AS RequestedBy,
		                                requested_on AS RequestedOn,
		                                issued_on AS IssuedOn,
		                                issued_by AS IssuedBy,
		                                approved_by AS ApprovedBy,
		                                status AS Status,
		                                approved_on AS ApprovedOn,
		                                ptw_status AS PermitToWorkStatus,
		                                ptw_version AS PtwVersion,
		                                created_on AS CreatedOn,
		                                created_by AS CreatedBy,
		                                modified_on AS ModifiedOn,
		                                modified_by AS ModifiedBy,
		                                reviewed_by AS ReviewedBy,
		                                reviewed_on AS ReviewedOn,
                                        status_updated_on AS StatusUpdatedOn,
                                        latest_extension_uid AS LatestExtensionUid
                                        FROM permit_to_work 
                                        WHERE ptw_status IN @ClosableStatuses
                                        AND ADDTIME(CONVERT(ptw_end_date, DATETIME), ptw_end_time) < @CurrentDateTime
                                        AND organisation_id = @OrgId";
                // ClosableStatuses is expanded by Dapper into one parameter per element for the IN
                // clause.
                object value = new
                {
                    ClosableStatuses = closableStatuses,
                    CurrentDateTime = currentDateTime,
                    OrgId = orgId
                };
                isOpened = this.OpenConnection();
                return this._conn.Query<PermitToWorkDBO>(query, value, null, true, null, null).ToList<PermitToWorkDBO>();
            }
            finally
            {
                this.CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Builds a map from organisation id to its closable status ids, using only organisations
        /// with auto-close turned on. ptw_preferences is a JSON object. Organisations with none, or whose
        /// preferences lack "closableStatus", or whose JSON parses to null, are left out of the
        /// map, so callers must use TryGetValue or ContainsKey.
        /// </summary>
        public Dictionary<int, List<int>> GetClosableStatusForOrganisations()
        {
            bool isOpened = false;
            try
            {
                // Only organisations whose enable_auto_close equals OrganisationPreference.Enable
                // are read.
                string query = @"SELECT organisation_id, ptw_preferences
                         FROM ptw_organisation_preference
                         WHERE enable_auto_close = @EnableAutoClose";
                object value = new
                {
                    EnableAutoClose = OrganisationPreference.Enable
                };
                isOpened = this.OpenConnection();
                // With Query<dynamic> each row is an object whose members carry the raw column
                // names, which is why the SELECT has no aliases and the loop reads
                // item.organisation_id and item.ptw_preferences.
                List<dynamic> source = this._conn.Query<dynamic>(query, value, null, true, null, null).ToList<dynamic>();
                Dictionary<int, List<int>> result = new Dictionary<int, List<int>>();
                foreach (dynamic item in source)
                {
                    // An explicit cast is needed because the member is dynamic.
                    int orgId = (int)item.organisation_id;
                    string preferences = item.ptw_preferences;
                    // Null preferences skip parsing. JSON text of null deserializes to null. JSON
                    // that is not an object makes DeserializeObject throw, and the exception
                    // leaves the method after the finally block runs.
                    Dictionary<string, object> dictionary = preferences == null ? null : JsonConvert.DeserializeObject<Dictionary<string, object>>(preferences);
                    if (dictionary != null && dictionary.ContainsKey("ClosableStatus"))
                    {
                        // Deserializing to object leaves the value as a Json.NET token. ToString
                        // turns it back into JSON text, which is then parsed as a list of ints: a
                        // stored value of [5,8] yields a list with 5 and 8.
                        List<int> list = JsonConvert.DeserializeObject<List<int>>(dictionary["ClosableStatus"].ToString());
                        // Add throws on a repeated key, so organisation_id must appear once among
                        // the enabled preference rows.
                        result.Add(orgId, list);
                    }
                }
                return result;
            }
            finally
            {
                this.CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Returns active permits in the listed organisations whose ptw_status is one of four fixed
        /// ids and whose status has not changed for at least 28 minutes.
        /// </summary>
        public List<PermitToWorkDBO> GetPermitToWorkExceedingAutoUpdateInterval(List<int> orgIds)
        {
            bool isOpened = false;
            try
            {
                // UTC_TIMESTAMP() is taken from the database server, so status_updated_on is
                // compared as UTC. BulkUpdatePermitToWorkStatus writes DateTime.UtcNow into it. A
                // status set at 10:00 first qualifies at 10:28. Rows with a NULL status_updated_on
                // never qualify.
                string query = @"SELECT id AS Id,
                                       organisation_id AS OrganisationId,
                                       company_id AS CompanyId,
                                       site_id AS SiteId,
                                       ptw_uid AS PermitToWorkUId,
                                       work_location AS WorkLocation,
                                       scope_of_work AS ScopeOfWork,
                                       ptw_start_date AS PermitToWorkStartDate,
                                       ptw_end_date AS PermitToWorkEndDate,
                                       ptw_start_time AS PtwStartTime,
                                       ptw_end_time AS PtwEndTime,
                                       no_of_workers AS NoOfWorkers,
                                       tools_used AS ToolsUsed,
                                       work_description AS WorkDescription,
                                       reference_permit_no AS ReferencePermitNumber,
                                       requested_by AS RequestedBy,
                                       requested_on AS RequestedOn,
                                       issued_on AS IssuedOn,
                                       issued_by AS IssuedBy,
                                       approved_by AS ApprovedBy,
                                       status AS Status,
                                       approved_on AS ApprovedOn,
                                       ptw_status AS PermitToWorkStatus,
                                       ptw_version AS PtwVersion,
                                       created_on AS CreatedOn,
                                       created_by AS CreatedBy,
                                       modified_on AS ModifiedOn,
                                       modified_by AS ModifiedBy,
                                       reviewed_by AS ReviewedBy,
                                       reviewed_on AS ReviewedOn,
                                       status_updated_on AS StatusUpdatedOn,
                                       latest_extension_uid AS LatestExtensionUid
                                FROM permit_to_work
                                WHERE (UTC_TIMESTAMP() - INTERVAL 28 MINUTE) >= status_updated_on
                                AND ptw_status IN @PtwStatus AND status = @Status
                                AND organisation_id IN @OrgIds;";
                // Status binds @Status to the Active record status.
                object value = new
                {
                    PtwStatus = new List<int>
                    {
                        3,
                        2,
                        10,
                        9
                    },
                    Status = (int)RecordStatus.Active,
                    OrgIds = orgIds
                };
                isOpened = this.OpenConnection();
                return this._conn.Query<PermitToWorkDBO>(query, value, null, true, null, null).ToList<PermitToWorkDBO>();
            }
            finally
            {
                this.CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Inserts one extension row and returns its new auto-increment id.
        /// </summary>
        public int InsertPtwExtension(PTWTertiaryStatusUserDBO request)
        {
            bool isOpened = false;
            try
            {
                // CreatedOn and ModifiedOn get the same UTC instant, and both are written back
                // onto the caller's object.
                request.CreatedOn = new DateTime?(DateTime.UtcNow);
                request.ModifiedOn = request.CreatedOn;
                // The INSERT and SELECT LAST_INSERT_ID() run as one command on one connection.
                // MySQL keeps that value per connection, so inserts made on other connections do
                // not change it.
                string query = @"INSERT INTO ptw_tertiary_status_users(ptw_id, extension_uid, user_id, company_id, status, created_on, created_by, modified_by, modified_on)
                        VALUES(@PtwId, @ExtensionUID, @UserId, @CompanyId, @PtwTertiaryStatus, @CreatedOn, @CreatedBy, @ModifiedBy, @ModifiedOn);
                        SELECT LAST_INSERT_ID();";
                isOpened = this.OpenConnection();
                // ExecuteScalar returns the first column of the first row produced, here the id
                // from LAST_INSERT_ID().
                return this._conn.ExecuteScalar<int>(query, request, null, null, null);
            }
            finally
            {
                this.CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Sets one ptw_status on every listed permit, bumps each ptw_version, and returns the
        /// number of rows changed. It has no version, record status or organisation filter. Because
        /// the version moves, a later UpdatePermitToWork that still sends the old PtwVersion will
        /// match 0 rows.
        /// </summary>
        public int BulkUpdatePermitToWorkStatus(List<int?> permitToWorkIds, int systemUserId, WorkPermitStatus status)
        {
            bool isOpened = false;
            try
            {
                StringBuilder query = new StringBuilder();
                // The trailing space lets the optional fragments and the WHERE clause be appended
                // without running words together.
                query.Append(@"UPDATE permit_to_work
                            SET ptw_status = @Status,
                                ptw_version = ptw_version + 1,
                                modified_by = @ModifiedBy,
                                modified_on = @ModifiedOn,
                                status_updated_on = @StatusUpdatedOn ");
                // Each fragment starts with a comma to continue the SET list. Issued also stamps
                // issued_by and issued_on with the same user and time as modified_by and
                // modified_on. Reviewed does the same for the reviewed columns.
                if (status == WorkPermitStatus.Issued)
                {
                    query.Append(@", issued_by = @ModifiedBy,
                             issued_on = @ModifiedOn ");
                }
                if (status == WorkPermitStatus.Reviewed)
                {
                    query.Append(@", reviewed_by = @ModifiedBy,
                             reviewed_on = @ModifiedOn ");
                }
                // Ids are matched with IN. A null element in permitToWorkIds matches no row.
                query.Append(" WHERE id IN @PermitToWorkIds");
                // The enum is cast to int because ptw_status holds its numeric value. ModifiedOn
                // and StatusUpdatedOn each call DateTime.UtcNow separately, so the two stored
                // times may differ slightly.
                object value = new
                {
                    Status = (int)status,
                    ModifiedBy = systemUserId,
                    ModifiedOn = DateTime.UtcNow,
                    StatusUpdatedOn = DateTime.UtcNow,
                    PermitToWorkIds = permitToWorkIds
                };
                isOpened = this.OpenConnection();
                return this._conn.Execute(query.ToString(), value, null, null, null);
            }
            finally
            {
                this.CloseConnection(isOpened);
            }
        }
    }
}

/*
 * Reads and writes permit-to-work configurations, statuses, closure checks, organisation
 * preferences and permit records through Dapper on the shared _conn connection, as one part of the
 * PtwRepo class. Most methods follow the same pattern: a flag starts false, takes the result of
 * OpenConnection, and is passed to CloseConnection in a finally block, so that call runs even when
 * the query throws. GetPtwConfigurations and GetAllPtwOrganisationPreferences return null instead
 * of an empty collection when nothing matches. Writes to permit_to_work use ptw_version as an
 * optimistic lock: a caller reads PtwVersion with GetWorkPermitDetailsByPermitIdAndOrgid and
 * passes it back to the status update or AdvancePtwVersion. A zero row count from those writes
 * means the version no longer matched, or the permit is missing or inactive.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    public sealed partial class PtwRepo : BaseRepo
    {
        public List<int> GetActiveSitesByOrganisationId(int organisationId)
        {
            const string sql = @"SELECT id FROM incident_locations 
                             WHERE organisation_id = @OrganisationId AND status = @Status AND is_active = @Status";

            var parameters = new Dictionary<string, object>
            {
                { "@OrganisationId", organisationId },
                { "@Status", RecordStatus.Active }
            };

            return _conn.Query<int>(sql, parameters).ToList();
        }

        /// <summary>
        /// Inserts one configuration row and returns its new id. A null siteId stores NULL in
        /// site_id, the same user id fills both created_by and modified_by, and both timestamps
        /// come from the database clock through NOW().
        /// </summary>
        public int InsertPtwConfiguration(int organisationId,int jobTypeId, string ptwConfigJson,int currentUserId,int ? siteId)
        {

            // The flag stays false if anything throws before OpenConnection returns, and
            // CloseConnection receives whatever OpenConnection reported.
            var isOpened = false;
            try
            {
                // The trailing SELECT LAST_INSERT_ID() runs in the same batch and on the same
                // connection as the INSERT, so the scalar read back is the id generated by this
                // insert.
                const string sql = @" INSERT INTO ptw_configurations 
                          (organisation_id, site_id, job_type_id, ptw_config, created_on, modified_on, created_by, modified_by)
                          VALUES 
                          (@OrganisationId, @SiteId, @JobTypeId, @PtwConfigJson, NOW(), NOW(), @CreatedBy, @ModifiedBy);
                          SELECT LAST_INSERT_ID();";

                var parameters = new Dictionary<string, object>
            { 
                { "@OrganisationId", organisationId }, 
                { "@SiteId", siteId }, 
                { "@JobTypeId", jobTypeId }, 
                { "@PtwConfigJson", ptwConfigJson }, 
                { "@CreatedBy", currentUserId }, 
                { "@ModifiedBy", currentUserId } 
            };

                isOpened = OpenConnection();

                var insertedId = _conn.ExecuteScalar<int>(sql, parameters);

                return insertedId;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Loads an organisation's configurations with their job type name and active site links,
        /// optionally filtered and sorted, then folds the one-row-per-site result into one DTO per
        /// configuration. Returns null, not an empty list, when no row matches.
        /// </summary>
        public List<PtwConfigurationDTO>? GetPtwConfigurations(int organisationId, PtwConfigurationFilterParams filterParams)
        {

            var isOpened = false;
            try
            {
                var sql = new StringBuilder();
                // The site join is a LEFT join and carries its active-status condition inside ON,
                // so a configuration without active site links still returns one row with a null
                // SiteId instead of being dropped.
                sql.Append(@"
                            SELECT 
                                pc.id AS PtwConfigId,
                                pc.organisation_id AS OrganisationId,
                                pc.job_type_id AS JobTypeId,
                                pc.ptw_config AS PtwConfigJson,
                                pc.created_on AS CreatedOn,
                                pc.modified_on AS ModifiedOn,
                                jt.job_type AS JobType,
                                pcs.site_id AS SiteId
                            FROM 
                                ptw_configurations pc
                            JOIN 
                                ptw_job_types jt ON pc.job_type_id = jt.id
                            LEFT JOIN 
                                ptw_configuration_sites pcs ON pcs.ptw_configuration_id = pc.id AND pcs.status = @Status
                            WHERE 
                                pc.organisation_id = @OrganisationId");

                // Filtering on pcs.site_id in WHERE discards those null-site rows, so with a site
                // filter only configurations linked to at least one listed active site remain.
                // Dapper expands the list bound to @SiteIds into one parameter per element.
                if (filterParams.SiteId != null && filterParams.SiteId.Any())
                {
                    sql.Append(" AND pcs.site_id IN @SiteIds ");
                }
                if (filterParams.JobTypeIds != null && filterParams.JobTypeIds.Count > 0)
                {
                    sql.Append(" AND pc.job_type_id IN @JobTypeIds");
                }

                // Sorting is applied only when both lists are non-empty, and columns are paired
                // with orders by index.
                if (filterParams.SortingColumns != null && filterParams.SortingOrders != null
                    && filterParams.SortingColumns.Count > 0 && filterParams.SortingOrders.Count > 0)
                {
                    var sortingParts = new List<string>();
                    for (int i = 0; i < filterParams.SortingColumns.Count; i++)
                    {
                        var column = filterParams.SortingColumns[i];
                        // An order missing at that index, or any value other than asc or desc in
                        // any casing, becomes ASC, so only ASC or DESC ever reaches the SQL text.
                        var order = i < filterParams.SortingOrders.Count ? filterParams.SortingOrders[i] : "ASC";
                        if (!order.Equals("Asc", StringComparison.OrdinalIgnoreCase) && !order.Equals("Desc", StringComparison.OrdinalIgnoreCase))
                        {
                            order = "ASC";
                        }
                        else
                        {
                            order = order.ToUpper();
                        }
                        string? sortColumn = null;

                        // Only the names listed here map to SQL columns, and any other name is
                        // dropped, so caller-supplied column text is never concatenated into the
                        // query. Example: columns ["JobType","Name"] with orders ["desc"] produce
                        // "ORDER BY jt.job_type DESC", and "Name" is skipped.
                        switch (column)
                        {
                            case "JobTypeId":
                                sortColumn = "pc.job_type_id";
                                break;
                            case "JobType":
                                sortColumn = "jt.job_type";
                                break;
                        }

                        if (!string.IsNullOrEmpty(sortColumn))
                        {
                            sortingParts.Add($"{sortColumn} {order}");
                        }
                    }

                    // If none of the requested columns was recognised, the default order by id
                    // descending is used, the same as when no sorting is requested.
                    if (sortingParts.Count > 0)
                    {
                        sql.Append(" ORDER BY " + string.Join(", ", sortingParts));
                    }
                    else
                    {
                        sql.Append(" ORDER BY pc.id DESC ");
                    }
                }
                else
                {
                    sql.Append(" ORDER BY pc.id DESC ");
                }

                var parameters = new Dictionary<string, object>
                {
                    { "@OrganisationId", organisationId }
                };

                // The list parameters are added under the same conditions that appended their IN
                // clauses, so the SQL never references a parameter that was not supplied.
                if (filterParams.SiteId != null && filterParams.SiteId.Any()) {
                    parameters.Add("@SiteIds",filterParams.SiteId);
                }
                if (filterParams.JobTypeIds != null && filterParams.JobTypeIds.Count > 0)
                {
                    parameters.Add("@JobTypeIds", filterParams.JobTypeIds);
                }
                // @Status is referenced only in the site join's ON clause.
                parameters.Add("@Status", (int)RecordStatus.Active);


                isOpened = OpenConnection();

                // Without a type argument, Dapper returns dynamic rows. Each can be cast to
                // IDictionary<string, object>, keyed by the column aliases above.
                var ptwConfigurations = _conn.Query(sql.ToString(), (object)parameters).ToList();

                if (ptwConfigurations.Count == 0)
                {
                    return null;
                }

                // A configuration linked to several active sites comes back once per site, so rows
                // are grouped by PtwConfigId. Example: configuration 7 linked to sites 3 and 5
                // gives two rows and one DTO with SiteIds [3, 5].
                var groupedConfigurations = new Dictionary<int, List<IDictionary<string, object>>>();
                foreach (var row in ptwConfigurations)
                {
                    var rowDict = (IDictionary<string, object>)row;
                    var ptwConfigId = Convert.ToInt32(rowDict["PtwConfigId"]);

                    if (!groupedConfigurations.ContainsKey(ptwConfigId))
                    {
                        groupedConfigurations[ptwConfigId] = new List<IDictionary<string, object>>();
                    }

                    groupedConfigurations[ptwConfigId].Add(rowDict);
                }

                var configurations = new List<PtwConfigurationDTO>();

                foreach (var group in groupedConfigurations)
                {
                    var ptwConfigDataList = group.Value;
                    // All rows in a group share the configuration columns, so the first row
                    // supplies them; only SiteId varies between rows.
                    var firstRow = ptwConfigDataList[0];

                    var siteIds = new List<int>();
                    foreach (var configData in ptwConfigDataList)
                    {
                        // With no site filter, a configuration without an active site link has a
                        // single row whose SiteId is DBNull, giving an empty SiteIds list. A site
                        // id that repeats is added once.
                        if (configData["SiteId"] != null && !(configData["SiteId"] is DBNull))
                        {
                            var siteId = Convert.ToInt32(configData["SiteId"]);
                            if (!siteIds.Contains(siteId))
                            {
                                siteIds.Add(siteId);
                            }
                        }
                    }
                    // The stored JSON is deserialised once per configuration, then sections are
                    // ordered by Rank and each section's checks by Rank. The Select reorders each
                    // section's Checks in place and returns the same section object.
                    var ptwConfig = JsonConvert.DeserializeObject<PtwConfigJson>(firstRow["PtwConfigJson"].ToString());

                    ptwConfig.Sections = ptwConfig.Sections
                    .OrderBy(s => s.Rank)
                    .Select(s =>
                    {
                        s.Checks = s.Checks
                            .OrderBy(c => c.Rank)
                            .ToList();
                        return s;
                    }).ToList();

                    configurations.Add(new PtwConfigurationDTO
                    {
                        PtwConfigId = Convert.ToInt32(firstRow["PtwConfigId"]),
                        OrganisationId = Convert.ToInt32(firstRow["OrganisationId"]),
                        JobTypeId = Convert.ToInt32(firstRow["JobTypeId"]),
                        JobType = firstRow["JobType"].ToString(),
                        SiteIds = siteIds,
                        CreatedOn = Convert.ToDateTime(firstRow["CreatedOn"]),
                        ModifiedOn = Convert.ToDateTime(firstRow["ModifiedOn"]),
                        PtwConfig = ptwConfig
                    });
                }

                return configurations;


            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Reads the organisation's preferences JSON. ExecuteScalarAsync yields null when there is
        /// no row or the column is NULL, and that case and an empty string both return null instead
        /// of being deserialised.
        /// </summary>
        public async Task<PtwPreferences?> GetPtwPreferencesByOrgId(int orgId)
        {
            var isOpened = false;
            try
            {
                const string sql =
                "SELECT ptw_preferences FROM ptw_organisation_preference WHERE organisation_id = @OrgId";

                var parameters = new { OrgId = orgId };
                isOpened = OpenConnection();
                
                var jsonPreferences = await _conn.ExecuteScalarAsync<string>(sql, parameters);
                return !string.IsNullOrEmpty(jsonPreferences)
                    ? JsonConvert.DeserializeObject<PtwPreferences>(jsonPreferences)
                    : null;
            }
            finally
            {

                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Returns the status with this id only if its status flag is 1. A missing or inactive id
        /// gives null from QueryFirstOrDefaultAsync.
        /// </summary>
        public async Task<PtwStatusDBO?> GetPtwStatusById(int statusId)
        {
            var isOpened = false;

            try
            {
                const string sql = "SELECT id, name, display_name FROM ptw_statuses WHERE id = @StatusId AND status = 1";
                var statusParameter = new { StatusId = statusId };

                isOpened = OpenConnection();

                return await _conn.QueryFirstOrDefaultAsync<PtwStatusDBO>(sql, statusParameter);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Lists every status row whose status flag is 1, in whatever order the database returns
        /// them, since the query has no ORDER BY.
        /// </summary>
        public async Task<List<PtwStatusDBO>?> GetActivePtwStatuses()
        {
            var isOpened = false;

            try
            {
                const string sql = "SELECT id, name, display_name FROM ptw_statuses WHERE status = 1";

                isOpened = OpenConnection();

                return (await _conn.QueryAsync<PtwStatusDBO>(sql))?.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }


        /// <summary>
        /// Returns all closure checks of the organisation, whatever their status value, each with
        /// the signature configuration text of a linked closure-type signature row when one exists.
        /// </summary>
        public List<PtwClosureChecksDBO>? GetPtwClosureChecksByOrgId(int orgId)
        {

            var isOpened = false;
            try
            {
                // Check is quoted with backticks because CHECK is a reserved word in MySQL. The
                // join accepts a signature row of the closure type or of no type. Checks without a
                // match get a null StringSignatureConfiguration, and a check matching several
                // signature rows appears once per row.
                var sql = @"SELECT cc.id AS Id,
	                                   cc.closure_check AS `Check`,
                                       cc.organisation_id AS OrganisationId,
                                       cc.check_type AS Type,
                                       cc.check_type_value AS Value,
                                       cc.is_mandatory AS IsMandatory,
                                       cc.created_on AS CreatedOn,
                                       cc.modified_on AS ModifiedOn,
                                       cc.created_by AS CreatedBy,
                                       cc.modified_by AS ModifiedBy,
                                       cc.status AS Status,
                                       sc.signature_configuration AS StringSignatureConfiguration
                                   FROM ptw_closure_checks AS cc
                                   LEFT JOIN signature_configuration AS sc ON sc.signature_check_id = cc.id
                                            AND (sc.signature_check_type = @SignatureCheckType OR sc.signature_check_type IS NULL)
                                   WHERE cc.organisation_id = @OrgId";

                var parameters = new { OrgId = orgId, SignatureCheckType = SignatureType.Closure };

                isOpened = OpenConnection();
                return _conn.Query<PtwClosureChecksDBO>(sql.ToString(),parameters).ToList();

            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Overwrites the whole closure-checks text for the permit and returns the affected row
        /// count, which is 0 when the permit has no ptw_checks row.
        /// </summary>
        public int UpdatePtwClosureChecks(int ptwId, string ptwClosureChecks)
        {
            var isOpened = false;
            try
            {
                const string sql = @"UPDATE ptw_checks
                                    SET ptw_closure_checks = @PtwClosureChecks
                                    WHERE permit_to_work_id = @PtwId";
                isOpened = OpenConnection();
                var parameters = new { PtwId = ptwId, PtwClosureChecks = ptwClosureChecks };
                return _conn.Execute(sql, parameters);
            }

            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Changes the permit's status, records the modifier as the closure requester with the
        /// current UTC time, and bumps ptw_version in the same write.
        /// </summary>
        public int UpdatePermitToWorkStatusByPtwId(PermitToWorkDBO permitToWork)
        {
            var isOpened = false;
            try
            {                
                // The version guard makes this an optimistic lock: when PtwVersion is null the
                // check is skipped, otherwise the row changes only if the stored version still
                // equals it. Example: two callers both read version 4; the first update sets it to
                // 5 and returns 1, the second matches no row and returns 0. Inactive or missing
                // permits also return 0.
                const string sql = @"UPDATE permit_to_work 
                        SET ptw_status = @PtwStatus, 
                        ptw_version = ptw_version + 1,
                        modified_on = @ModifiedOn,
                        modified_by = @ModifiedBy,
                        closure_requested_by = @ModifiedBy,
                        closure_requested_on = @ModifiedOn,
                        status_updated_on = @StatusUpdatedOn
                        WHERE id = @PtwId
                          AND status = 1
                          AND (@PtwVersion IS NULL OR ptw_version = @PtwVersion)";
                // ModifiedBy and PtwVersion take their parameter names from the member names,
                // matching @ModifiedBy and @PtwVersion in the SQL.
                var parameters = new
                {
                    PtwStatus = permitToWork.PtwStatusId,
                    ModifiedOn = DateTime.UtcNow,
                    PtwId = permitToWork.Id,
                    StatusUpdatedOn = DateTime.UtcNow,
                    permitToWork.ModifiedBy,
                    permitToWork.PtwVersion
                };
                return _conn.Execute(sql, parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Bumps ptw_version alone under the same guard as the status update, so a later writer
        /// holding the old version is rejected. Returns 1 when the row changed, and 0 when the
        /// expected version no longer matches or the permit is missing or inactive. Passing null
        /// skips the version comparison.
        /// </summary>
        public int AdvancePtwVersion(int ptwId, int? expectedVersion)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                const string sql = @"
                    UPDATE permit_to_work
                    SET ptw_version = ptw_version + 1
                    WHERE id = @PtwId AND status = 1
                      AND (@ExpectedVersion IS NULL OR ptw_version = @ExpectedVersion);";
                return _conn.Execute(sql, new { PtwId = ptwId, ExpectedVersion = expectedVersion });
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Returns the stored closure-checks text for the permit, or null when no ptw_checks row
        /// exists. If several rows exist, only the first one returned is used.
        /// </summary>
        public string GetExistingClosureChecksByPtwId(int ptwId)
        {
            var isOpened = false;
            try
            {
                const string sql = @"SELECT ptw_closure_checks
                                        FROM ptw_checks
                                        WHERE permit_to_work_id = @PtwId;";
                var parameters = new { PtwId = ptwId };
                isOpened = OpenConnection();
                return _conn.Query<string>(sql, parameters).FirstOrDefault();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Only updates an existing preference row. For an organisation without one, nothing
        /// changes and the method returns 0; it does not insert a row.
        /// </summary>
        public int UpdatePtwOrganisationPreference(string preferences, int orgId)
        {
            var isOpened = false;
            try
            {
                const string sql = @"UPDATE ptw_organisation_preference
                                SET ptw_preferences = @preferences
                                WHERE organisation_id = @orgId";
                // The anonymous member names preferences and orgId match the @preferences and
                // @orgId placeholders.
                var parameters = new { preferences, orgId };
                isOpened = OpenConnection();
                return _conn.Execute(sql, parameters);
            }

            finally
            {
                CloseConnection(isOpened);
            }
            
        }

        public IEnumerable<dynamic>? GetAllPtwOrganisationPreferences(List<int> orgIds) {
            var isOpened = false;
            try
            {
                const string sql = @"SELECT organisation_id As organisationId, ptw_preferences As preferences FROM ptw_organisation_preference WHERE organisation_id IN @orgIds;";
                var parameters = new
                {
                    orgIds=orgIds
                };

                isOpened = OpenConnection();

                // Dapper buffers results by default, so calling Any and then returning the same
                // sequence does not run the query a second time.
                var result = _conn.Query(sql, (object)parameters);
                if (!result.Any()) {
                    return null;
                }

                return result;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Loads one active permit by id, only if it belongs to the given organisation, together
        /// with its active site's name and its job types. Returns null when no such permit exists.
        /// </summary>
        public PermitToWorkDBO GetWorkPermitDetailsByPermitIdAndOrgid(int ptwId, int orgId)
        {
            var isOpened = false;
            try
            {
                // The job type joins produce one row per job type, and GROUP BY p.id with
                // GROUP_CONCAT collapses them into comma-separated strings; for example, job types
                // 2 and 9 give StringJobTypeIds "2,9". Names come only from active job types and
                // GROUP_CONCAT skips NULLs, so the names list can hold fewer entries than the ids
                // list. ptw_status fills both PermitToWorkStatus and PtwStatusId, and SiteName is
                // null when the site is missing or inactive.
                const string sql = @"SELECT p.id AS Id,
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
                                        p.ptw_status AS PtwStatusId,
		                                p.created_on AS CreatedOn,
		                                p.created_by AS CreatedBy,
		                                p.modified_on AS ModifiedOn,
		                                p.modified_by AS ModifiedBy,
		                                p.reviewed_by AS ReviewedBy,
		                                p.reviewed_on AS ReviewedOn,
                                        p.status_updated_on AS StatusUpdatedOn,
                                        p.latest_extension_uid AS LatestExtensionUid,
                                        GROUP_CONCAT(ptwj.job_type_id) AS StringJobTypeIds,
                                        GROUP_CONCAT(pj.job_type) AS StringJobTypeNames
                                        FROM permit_to_work AS p
                                        LEFT JOIN permit_to_work_job_types AS ptwj ON p.id = ptwj.permit_to_work_id
                                        LEFT JOIN ptw_job_types AS pj ON pj.id = ptwj.job_type_id AND pj.status = @Status
                                        LEFT JOIN incident_locations AS il ON il.id = p.site_id AND 
                                            il.status = @Status AND il.is_active = @Status
                                        WHERE p.organisation_id = @OrgId AND p.id = @PtwId AND p.status = @Status GROUP BY p.id";

                var parameters = new
                {
                    OrgId = orgId,
                    PtwId = ptwId,
                    Status = (int)RecordStatus.Active,
                };

                isOpened = OpenConnection();

                var permitToWorkDbo = _conn.Query<PermitToWorkDBO?>(sql, parameters).FirstOrDefault();

                return permitToWorkDbo;
            }

            finally
            {
                CloseConnection(isOpened);
            }
        }
    }
}

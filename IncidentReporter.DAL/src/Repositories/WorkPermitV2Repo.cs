/*
 * Reads and writes Work Permit V2 data in MySQL through Dapper: the permit row, its checks row
 * that holds JSON text, and the job-type rows that attach categories to a permit. Writers accept
 * an optional transaction, and when one is given they leave opening and closing the connection to
 * the caller; the public reads wrap their queries in OpenConnection and CloseConnection. The list
 * query and the per-state count share their filter clauses, so BuildGetAllQuery and
 * BuildGetAllParameters must agree on every parameter name. The workflow queries match a permit's
 * current state to configured transitions, scope configurations by category discriminators, and
 * read the ActionsTaken JSON to decide which actors and stages are still pending.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Dapper;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
using IncidentReporter.DAL.Models.DTOs.WorkPermitV2;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// Every method reaches the database through the _conn field inherited from BaseRepo. A method
    /// that takes an IDbTransaction skips OpenConnection and CloseConnection when one is passed, so
    /// a caller can run several writes on one open connection and commit them together. Reads add a
    /// status test for Active, so soft-deleted rows drop out of their results.
    /// GetExistingWorkPermitV2UidsAsync is the one read that has no such test.
    /// </summary>
    public class WorkPermitV2Repo : BaseRepo
    {
        private const string ShowOwnConfigMatchesCategory = @"
                        AND (
                            EXISTS (
                                SELECT 1 FROM workflow_configuration_discriminators d
                                WHERE d.configuration_id = wc.id
                                  AND d.dimension_key = 'CategoryTypeId'
                                  AND d.dimension_value = CAST(wpjt.category_id AS CHAR)
                                  AND d.status = @Status)
                            OR (
                                NOT EXISTS (
                                    SELECT 1 FROM workflow_configuration_discriminators d
                                    WHERE d.configuration_id = wc.id
                                      AND d.dimension_key = 'CategoryTypeId'
                                      AND d.status = @Status)
                                AND NOT EXISTS (
                                    SELECT 1 FROM workflow_configurations wc2
                                    JOIN workflow_configuration_discriminators d2
                                        ON d2.configuration_id = wc2.id AND d2.status = @Status
                                    WHERE wc2.organisation_id = @OrgId
                                      AND wc2.module_id = @SourceModuleId
                                      AND wc2.status = @Status
                                      AND d2.dimension_key = 'CategoryTypeId'
                                      AND d2.dimension_value = CAST(wpjt.category_id AS CHAR))
                            )
                        )";

        // ---------------------------------------------------------------
        // Current-visit condition for an ActionsTaken entry.
        //
        // An entry belongs to the permit's current visit of its state when
        // no entry at or after it in action_checks carries a StateName that
        // differs from the permit's current work_permit_state.
        //
        // Placeholders (substituted by CurrentStateVisitCondition):
        //   {CHECKS}  -- alias for the work_permit_checks_v2 row joined to permit
        //   {PERMIT}  -- alias for the work_permits_v2 row being inspected
        //   {ENTRY}   -- alias for the JSON_TABLE alias that exposes ord
        // ---------------------------------------------------------------
        private const string CurrentStateVisitConditionTemplate = @"NOT EXISTS (
                                SELECT 1 FROM JSON_TABLE(
                                    IFNULL({CHECKS}.action_checks, '{""ActionsTaken"":[]}'),
                                    '$.ActionsTaken[*]' COLUMNS (
                                        later_ord   FOR ORDINALITY,
                                        later_state VARCHAR(255) PATH '$.StateName'
                                    )
                                ) AS later_jt
                                WHERE later_jt.later_ord >= {ENTRY}.ord
                                  AND NOT (later_jt.later_state <=> {PERMIT}.work_permit_state)
                            )";

        /// <summary>
        /// The string overload lets BaseRepo build the connection from a connection string. The
        /// MySqlConnection overload reuses an existing connection object, which is how this class
        /// creates a TaltetorRepo from its own _conn to resolve the module id.
        /// </summary>
        public WorkPermitV2Repo(string connectionString) : base(connectionString) { }
        public WorkPermitV2Repo(MySqlConnection conn) : base(conn) { }

        /// <summary>
        /// Looks up the display name of one status in work_permit_statuses, limited to the
        /// organisation and to active rows. QueryFirstOrDefaultAsync&lt;string&gt; returns null
        /// when the id is unknown, inactive or belongs to another organisation, so callers must
        /// handle null rather than expect an exception.
        /// </summary>
        public async Task<string> GetWorkPermitStatusNameAsync(int orgId, int statusId)
        {
            // isOpened starts as false so that the finally block has a defined value to pass to
            // CloseConnection even if OpenConnection throws. The methods below use the same flag
            // pattern.
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                const string query = @"
                    SELECT name
                    FROM work_permit_statuses
                    WHERE organisation_id = @OrgId
                      AND id = @StatusId
                      AND status = @Status
                    LIMIT 1;";
                return await _conn.QueryFirstOrDefaultAsync<string>(query, new
                {
                    OrgId = orgId,
                    StatusId = statusId,
                    Status = RecordStatus.Active
                }).ConfigureAwait(false);
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Narrows the requested category ids to those that exist as active category_configurations
        /// of this organisation and module. Ids that are unknown, inactive, or configured for
        /// another organisation or module are dropped, so comparing the result with the input shows
        /// which ids were rejected. A repeated input id does not add output rows, because IN tests
        /// each table row once rather than each input value.
        /// </summary>
        public async Task<List<int>> GetValidWorkPermitCategoryIdsAsync(int orgId, List<int> categoryIds, int moduleId)
        {
            // Null or empty input returns an empty list without opening the connection, which also
            // keeps an empty collection out of the IN clause.
            if (categoryIds == null || !categoryIds.Any()) return new List<int>();
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                const string query = @"
                    SELECT id
                    FROM category_configurations
                    WHERE organisation_id = @OrgId
                      AND status = @Status
                      AND module_id = @ModuleId
                      AND id IN @CategoryIds;";
                var response = await _conn.QueryAsync<int>(query, new { OrgId = orgId, CategoryIds = categoryIds, Status = RecordStatus.Active, ModuleId = moduleId }).ConfigureAwait(false);
                return response.ToList();
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Returns the short_code of one active category of the given organisation and module, or
        /// null when no such row exists. The plural method below does the same for a list of ids in
        /// a single query.
        /// </summary>
        public async Task<string> GetWorkPermitCategoryShortCodeByIdAsync(int orgId, int categoryId, int moduleId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                const string query = @"
                    SELECT short_code
                    FROM category_configurations
                    WHERE id = @CategoryId
                      AND organisation_id = @OrganisationId
                      AND status = @Status
                      AND module_id = @ModuleId
                    LIMIT 1;";
                return await _conn.QueryFirstOrDefaultAsync<string>(query, new
                {
                    CategoryId = categoryId,
                    OrganisationId = orgId,
                    Status = RecordStatus.Active,
                    ModuleId = moduleId
                }).ConfigureAwait(false);
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Returns the short codes of all matching active categories in one round trip. The query
        /// has no ORDER BY, so the codes do not follow the order of categoryIds and cannot be
        /// paired with it by position. An id that fails any filter adds no entry. Null or empty
        /// input returns an empty list before any database work.
        /// </summary>
        public async Task<List<string>> GetWorkPermitCategoryShortCodesByIdsAsync(
            int orgId, List<int> categoryIds, int moduleId)
        {
            if (categoryIds == null || categoryIds.Count == 0)
                return new List<string>();
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                const string query = @"
                    SELECT short_code
                    FROM category_configurations
                    WHERE id IN @CategoryIds
                      AND organisation_id = @OrganisationId
                      AND status = @Status
                      AND module_id = @ModuleId;";
                var response = await _conn.QueryAsync<string>(query, new
                {
                    CategoryIds = categoryIds,
                    OrganisationId = orgId,
                    Status = RecordStatus.Active,
                    ModuleId = moduleId
                }).ConfigureAwait(false);
                return response.ToList();
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Returns the uid of every permit in the organisation with no status filter, so uids of
        /// soft-deleted permits are included along with active ones. The whole column is loaded
        /// into memory as one list.
        /// </summary>
        public async Task<List<string>> GetExistingWorkPermitV2UidsAsync(int orgId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                const string query = @"
                    SELECT uid
                    FROM work_permits_v2
                    WHERE organisation_id = @OrgId;";
                var response = await _conn.QueryAsync<string>(query, new { OrgId = orgId }).ConfigureAwait(false);
                return response.ToList();
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Inserts the permit row and returns its new id. Each column value comes from the
        /// WorkPermitV2Dbo property of the same name, Status and the audit fields included, so the
        /// caller must fill those in. Id is not in the column list; the table assigns it.
        /// </summary>
        public async Task<int> InsertWorkPermitV2Async(WorkPermitV2Dbo workPermit, IDbTransaction tx = null)
        {
            var isOpened = false;
            try
            {
                // With a caller-supplied transaction, the connection is neither opened nor closed
                // here; the caller owns it for the whole transaction.
                if (tx == null) isOpened = OpenConnection();
                const string query = @"
                    INSERT INTO work_permits_v2
                        (uid, organisation_id, site_id, due_date, start_date,
                         end_date, work_permit_state,
                         work_permit_state_type_id, created_on, modified_on,
                         created_by, modified_by, status)
                    VALUES
                        (@Uid, @OrganisationId, @SiteId, @DueDate, @StartDate,
                         @EndDate, @WorkPermitState,
                         @WorkPermitStateTypeId, @CreatedOn, @ModifiedOn,
                         @CreatedBy, @ModifiedBy, @Status);
                    SELECT LAST_INSERT_ID();";
                // The INSERT and LAST_INSERT_ID() run as one command on the same connection, so
                // the new permit id comes back.
                return await _conn.ExecuteScalarAsync<int>(query, workPermit, tx).ConfigureAwait(false);
            }
            finally { if (tx == null) CloseConnection(isOpened); }
        }

        /// <summary>
        /// Overwrites the editable columns of an active permit, matched on both organisation and
        /// id, so a permit of another organisation is never changed. Uid, organisation, the
        /// creation fields and status stay as they are. The return value is the driver's
        /// affected-row count, which is 0 when the permit is missing or soft-deleted.
        /// </summary>
        public async Task<int> UpdateWorkPermitV2Async(WorkPermitV2Dbo workPermit, IDbTransaction tx = null)
        {
            var isOpened = false;
            try
            {
                if (tx == null) isOpened = OpenConnection();
                const string query = @"
                    UPDATE work_permits_v2
                    SET
                        site_id = @SiteId,
                        due_date = @DueDate,
                        start_date = @StartDate,
                        end_date = @EndDate,
                        work_permit_state = @WorkPermitState,
                        work_permit_state_type_id = @WorkPermitStateTypeId,
                        modified_on = @ModifiedOn,
                        modified_by = @ModifiedBy
                    WHERE organisation_id = @OrganisationId
                      AND id = @Id
                      AND status = @Status;";
                return await _conn.ExecuteAsync(query, workPermit, tx).ConfigureAwait(false);
            }
            finally { if (tx == null) CloseConnection(isOpened); }
        }

        /// <summary>
        /// Inserts one checks row for a permit, binding the checks, action_checks and
        /// list_page_checks values as given. Status comes from the DBO, so a row inserted with any
        /// status other than Active is invisible to every checks read in this class.
        /// </summary>
        public async Task<int> InsertWorkPermitV2ChecksAsync(WorkPermitV2ChecksDbo workPermitChecks, IDbTransaction tx = null)
        {
            var isOpened = false;
            try
            {
                if (tx == null) isOpened = OpenConnection();
                const string query = @"
                    INSERT INTO work_permit_checks_v2
                        (work_permit_id, organisation_id, checks, action_checks, list_page_checks,
                         created_on, modified_on, created_by, modified_by, status)
                    VALUES
                        (@WorkPermitId, @OrganisationId, @Checks, @ActionChecks, @ListPageChecks,
                         @CreatedOn, @ModifiedOn, @CreatedBy, @ModifiedBy, @Status);";
                return await _conn.ExecuteAsync(query, workPermitChecks, tx).ConfigureAwait(false);
            }
            finally { if (tx == null) CloseConnection(isOpened); }
        }

        /// <summary>
        /// Rewrites the three JSON columns and the audit fields of the permit's active checks row,
        /// matched on work_permit_id only. The Status parameter is set to Active and is not read
        /// from the DBO, so the WHERE clause targets active rows whatever the DBO holds. If the
        /// permit has more than one active checks row, all of them receive the same values.
        /// </summary>
        public async Task<int> UpdateWorkPermitV2ChecksAsync(WorkPermitV2ChecksDbo checksDbo, IDbTransaction tx = null)
        {
            var isOpened = false;
            try
            {
                if (tx == null) isOpened = OpenConnection();
                const string query = @"
                    UPDATE work_permit_checks_v2
                    SET
                        checks = @Checks,
                        action_checks = @ActionChecks,
                        list_page_checks = @ListPageChecks,
                        modified_on = @ModifiedOn,
                        modified_by = @ModifiedBy
                    WHERE work_permit_id = @WorkPermitId
                      AND status = @Status;";
                return await _conn.ExecuteAsync(query, new
                {
                    checksDbo.Checks,
                    checksDbo.ActionChecks,
                    checksDbo.ListPageChecks,
                    checksDbo.ModifiedOn,
                    checksDbo.ModifiedBy,
                    checksDbo.WorkPermitId,
                    checksDbo.OrganisationId,
                    Status = RecordStatus.Active,
                    checksDbo.TransitionHistory
                }, tx).ConfigureAwait(false);
            }
            finally { if (tx == null) CloseConnection(isOpened); }
        }

        /// <summary>
        /// Marks every active checks row of the permit inactive and stamps the audit fields with
        /// the current UTC time. Rows that are already inactive are not matched, so a repeated call
        /// returns 0 and leaves their earlier modified_on unchanged.
        /// </summary>
        public async Task<int> SoftDeleteWorkPermitV2ChecksByWorkPermitIdAsync(int workPermitId, int currentUserId, IDbTransaction tx = null)
        {
            var isOpened = false;
            try
            {
                if (tx == null) isOpened = OpenConnection();
                const string query = @"
                    UPDATE work_permit_checks_v2
                    SET
                        status = @InactiveStatus,
                        modified_on = @UtcNow,
                        modified_by = @CurrentUserId
                    WHERE work_permit_id = @WorkPermitId
                      AND status = @ActiveStatus;";
                return await _conn.ExecuteAsync(query, new
                {
                    WorkPermitId = workPermitId,
                    CurrentUserId = currentUserId,
                    UtcNow = DateTime.UtcNow,
                    ActiveStatus = RecordStatus.Active,
                    InactiveStatus = RecordStatus.Inactive
                }, tx).ConfigureAwait(false);
            }
            finally { if (tx == null) CloseConnection(isOpened); }
        }

        /// <summary>
        /// Inserts one job-type row per list element. Dapper runs the INSERT once for each item of
        /// an enumerable parameter and returns the summed affected-row count, so a list of three
        /// categories normally returns 3. A null or empty list returns 0 without opening the
        /// connection.
        /// </summary>
        public async Task<int> InsertWorkPermitV2JobTypesAsync(List<WorkPermitV2JobTypeDbo> jobTypes, IDbTransaction tx = null)
        {
            if (jobTypes == null || !jobTypes.Any()) return 0;
            var isOpened = false;
            try
            {
                if (tx == null) isOpened = OpenConnection();
                const string query = @"
                    INSERT INTO work_permit_job_types_v2
                        (work_permit_id, category_id, created_on, modified_on,
                         created_by, modified_by, status)
                    VALUES
                        (@WorkPermitId, @CategoryId, @CreatedOn, @ModifiedOn,
                         @CreatedBy, @ModifiedBy, @Status);";
                return await _conn.ExecuteAsync(query, jobTypes, tx).ConfigureAwait(false);
            }
            finally { if (tx == null) CloseConnection(isOpened); }
        }

        /// <summary>
        /// Soft-deletes all active job-type rows of the permit and keeps them as inactive history.
        /// When InsertWorkPermitV2JobTypesAsync follows on the same tx, the two calls replace a
        /// permit's categories as one unit of work. The category readers see only active rows, so
        /// the old set disappears from them as soon as this runs.
        /// </summary>
        public async Task<int> SoftDeleteWorkPermitV2JobTypesByWorkPermitIdAsync(int workPermitId, int currentUserId, IDbTransaction tx = null)
        {
            var isOpened = false;
            try
            {
                if (tx == null) isOpened = OpenConnection();
                const string query = @"
                    UPDATE work_permit_job_types_v2
                    SET
                        status = @InactiveStatus,
                        modified_on = @UtcNow,
                        modified_by = @CurrentUserId
                    WHERE work_permit_id = @WorkPermitId
                      AND status = @ActiveStatus;";
                return await _conn.ExecuteAsync(query, new
                {
                    WorkPermitId = workPermitId,
                    CurrentUserId = currentUserId,
                    UtcNow = DateTime.UtcNow,
                    ActiveStatus = RecordStatus.Active,
                    InactiveStatus = RecordStatus.Inactive
                }, tx).ConfigureAwait(false);
            }
            finally { if (tx == null) CloseConnection(isOpened); }
        }

        /// <summary>
        /// Physically deletes every job-type row of the permit whatever its status, inactive
        /// history included, unlike the soft delete above. The returned count therefore covers
        /// active and inactive rows together.
        /// </summary>
        public async Task<int> DeleteWorkPermitV2JobTypesByWorkPermitIdAsync(int workPermitId, IDbTransaction tx = null)
        {
            var isOpened = false;
            try
            {
                if (tx == null) isOpened = OpenConnection();
                const string query = @"
                    DELETE FROM work_permit_job_types_v2
                    WHERE work_permit_id = @WorkPermitId;";
                return await _conn.ExecuteAsync(query, new { WorkPermitId = workPermitId }, tx).ConfigureAwait(false);
            }
            finally { if (tx == null) CloseConnection(isOpened); }
        }

        /// <summary>
        /// Returns the creation, start and end dates of the permits that one user created, that are
        /// active, and that are in one of the given state types. The IN list is bound as given, so
        /// an empty activeStateTypeIds yields no rows.
        /// </summary>
        public async Task<List<ActiveWorkPermitV2DateDto>> GetActiveWorkPermitV2DatesByUserAsync(
            int orgId, int userId, List<int> activeStateTypeIds)
        {
            var isOpened = false;
            try
            {
                const string query = @"
                    SELECT wp.created_on AS CreatedOn,
                           wp.start_date AS StartDate,
                           wp.end_date AS EndDate
                    FROM work_permits_v2 wp
                    WHERE wp.organisation_id = @OrgId
                      AND wp.created_by = @UserId
                      AND wp.status = @Status
                      AND wp.work_permit_state_type_id IN @ActiveStateTypeIds;";
                isOpened = OpenConnection();
                var response = await _conn.QueryAsync<ActiveWorkPermitV2DateDto>(query, new
                {
                    OrgId = orgId,
                    UserId = userId,
                    Status = RecordStatus.Active,
                    ActiveStateTypeIds = activeStateTypeIds
                }).ConfigureAwait(false);
                return response.ToList();
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Reads the bare permit row with no joins, as the same WorkPermitV2Dbo shape that
        /// UpdateWorkPermitV2Async accepts. Returns null when the permit is missing, soft-deleted
        /// or in another organisation.
        /// </summary>
        public async Task<WorkPermitV2Dbo> GetWorkPermitV2RecordByIdAsync(int orgId, int workPermitId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                const string query = @"
                    SELECT
                        id AS Id,
                        uid AS Uid,
                        organisation_id AS OrganisationId,
                        site_id AS SiteId,
                        due_date AS DueDate,
                        start_date AS StartDate,
                        end_date AS EndDate,
                        work_permit_state AS WorkPermitState,
                        work_permit_state_type_id AS WorkPermitStateTypeId,
                        created_on AS CreatedOn,
                        modified_on AS ModifiedOn,
                        created_by AS CreatedBy,
                        modified_by AS ModifiedBy,
                        status AS Status
                    FROM work_permits_v2
                    WHERE organisation_id = @OrgId
                      AND id = @WorkPermitId
                      AND status = @Status
                    LIMIT 1;";
                return await _conn.QueryFirstOrDefaultAsync<WorkPermitV2Dbo>(query, new
                {
                    OrgId = orgId,
                    WorkPermitId = workPermitId,
                    Status = RecordStatus.Active
                }).ConfigureAwait(false);
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Builds the full detail view of one permit from several queries on one open connection.
        /// The first query reads the main row with site name, initiator name, lifecycle fields and
        /// CanRenew. Later steps add the categories, then the latest checks and action_checks JSON.
        /// Every step after the first depends on the connection opened here, because the category
        /// helper it calls does not open one.
        /// </summary>
        public async Task<WorkPermitV2ResponseDto> GetWorkPermitV2ByIdAsync(int orgId, int workPermitId)
        {
            var isOpened = false;
            try
            {
                // This runs before OpenConnection, so it uses _conn in whatever state it is in;
                // the module id binds both the lifecycle and the renewal-config joins.
                var mimetoModuleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Work Permit V2");
                isOpened = OpenConnection();

                // CanRenew is 1 only when all of these hold: renewal is enabled for the module,
                // the permit is in the configured auto-close state type, it has not been renewed,
                // its renewal deadline exists and is not past in UTC, and its count is below
                // max_renewals (a NULL max means no limit). With max_renewals 2, a renewal_count
                // of 1 gives 1 < 2 and CanRenew 1, while a count of 2 gives 0. Without a lifecycle
                // row the deadline is NULL, so CanRenew is 0.
                const string query = @"
                    SELECT
                        wp.id AS Id,
                        wp.uid AS Uid,
                        wp.organisation_id AS OrganisationId,
                        wp.site_id AS SiteId,
                        il.location_name AS SiteName,
                        wp.created_by AS InitiatedBy,
                        u.display_name AS InitiatedByName,
                        wp.due_date AS DueDate,
                        wp.start_date AS StartDate,
                        wp.end_date AS EndDate,
                        wp.work_permit_state AS WorkPermitStatusName,
                        wp.work_permit_state_type_id AS WorkPermitStatusId,
                        wp.created_on AS CreatedOn,
                        wp.modified_on AS ModifiedOn,
                        wp.created_by AS CreatedBy,
                        wp.modified_by AS ModifiedBy,
                        wp.status AS Status,
                        mel.parent_entity_id AS ParentEntityId,
                        mel.root_entity_id AS RootEntityId,
                        COALESCE(mel.renewal_count, 0) AS RenewalCount,
                        COALESCE(mel.is_renewed, 0) AS IsRenewed,
                        mel.renewed_entity_id AS RenewedEntityId,
                        mel.closed_on AS ClosedOn,
                        mel.renewal_deadline AS RenewalDeadline,
                        CASE
                            WHEN cfg.renewal_enabled = 1
                                 AND wp.work_permit_state_type_id = cfg.auto_close_to_state_type_id
                                 AND COALESCE(mel.is_renewed, 0) = 0
                                 AND mel.renewal_deadline IS NOT NULL
                                 AND mel.renewal_deadline >= UTC_TIMESTAMP()
                                 AND (cfg.max_renewals IS NULL
                                      OR COALESCE(mel.renewal_count, 0) < cfg.max_renewals)
                            THEN 1
                            ELSE 0
                        END AS CanRenew
                    FROM work_permits_v2 wp
                    LEFT JOIN incident_locations il ON il.id = wp.site_id
                    LEFT JOIN users u ON u.id = wp.created_by
                    LEFT JOIN module_entity_lifecycles mel
                        ON mel.organisation_id = wp.organisation_id
                        AND mel.module_id = @ModuleId
                        AND mel.entity_id = wp.id
                        AND mel.status = @Status
                    LEFT JOIN org_module_lifecycle_configs cfg
                        ON cfg.organisation_id = wp.organisation_id
                        AND cfg.module_id = @ModuleId
                        AND cfg.status = @Status
                    WHERE wp.organisation_id = @OrgId
                      AND wp.id = @WorkPermitId
                      AND wp.status = @Status
                    LIMIT 1;";

                // The module id from TaltetorRepo binds @ModuleId in both the lifecycle join and
                // the config join. If it matches neither, those LEFT JOINs find no rows, so the
                // lifecycle fields come back null or 0 and CanRenew is 0.
                var rec = await _conn.QueryFirstOrDefaultAsync<WorkPermitV2ResponseDto>(query, new
                {
                    OrgId = orgId,
                    WorkPermitId = workPermitId,
                    ModuleId = mimetoModuleId,
                    Status = RecordStatus.Active
                }).ConfigureAwait(false);

                // A permit that is missing, soft-deleted or in another organisation returns null
                // here, before the category and checks queries run.
                if (rec == null) return null;
                // The category fields are reset to empty before mapping, so a permit without
                // categories returns empty lists and not null.
                InitializeCategoryFields(rec);

                // GetWorkPermitV2CategoryMapAsync uses _conn without opening it. It therefore has
                // to run here, after OpenConnection and before the finally block closes the
                // connection.
                var categoryMap = await GetWorkPermitV2CategoryMapAsync(new List<int> { workPermitId }).ConfigureAwait(false);
                if (categoryMap.TryGetValue(workPermitId, out var jobTypes) && jobTypes.Any())
                {
                    // Distinct collapses repeated job-type rows for the same category. Names are
                    // de-duplicated separately, so two categories that share a name give two ids
                    // but only one name.
                    rec.CategoryIds = jobTypes.Select(x => x.CategoryId).Distinct().ToList();
                    rec.CategoryNames = jobTypes.Select(x => x.CategoryName).Distinct().ToList();
                    // string.Join writes a null name as an empty segment, so a category whose
                    // configuration is inactive appears as a blank entry between commas.
                    rec.CategoryNameString = string.Join(", ", rec.CategoryNames);
                }
                // The newest active checks row is read, because more than one active row may
                // exist. Text that does not parse as JSON is returned as a raw string.
                const string checksQuery = @"
                    SELECT checks
                    FROM work_permit_checks_v2
                    WHERE work_permit_id = @WorkPermitId
                      AND status = @Status
                    ORDER BY id DESC
                    LIMIT 1;";
                var checksJson = await _conn.QueryFirstOrDefaultAsync<string>(checksQuery, new
                {
                    WorkPermitId = workPermitId,
                    Status = RecordStatus.Active
                }).ConfigureAwait(false);
                // Null or whitespace text leaves rec.Checks as the mapper set it. Otherwise parsed
                // JSON is used when possible, so consumers of Checks must accept either a JToken
                // or a string.
                if (!string.IsNullOrWhiteSpace(checksJson))
                {
                    try
                    {
                        rec.Checks = JToken.Parse(checksJson);
                    }
                    catch
                    {
                        rec.Checks = checksJson;
                    }
                }
                // action_checks is chosen the same way, as the newest active row. Both fields come
                // from one row unless a newer active checks row is inserted between the two
                // queries.
                const string actionChecksQuery = @"SELECT action_checks
                      FROM work_permit_checks_v2
                      WHERE work_permit_id = @WorkPermitId
                        AND status = @Status
                      ORDER BY id DESC
                      LIMIT 1;";
                var actionChecksJson = await _conn.QueryFirstOrDefaultAsync<string>(actionChecksQuery, new
                {
                    WorkPermitId = workPermitId,
                    Status = RecordStatus.Active
                }).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(actionChecksJson))
                {
                    try
                    {
                        rec.ActionChecks = JToken.Parse(actionChecksJson);
                    }
                    catch
                    {
                        rec.ActionChecks = actionChecksJson;
                    }
                }
                return rec;
            }
            finally { CloseConnection(isOpened); }
        }

        public async Task<WorkPermitV2ListResponseDto> GetAllWorkPermitsV2Async(int orgId, WorkPermitV2FilterParamDto filter)
        {
            var isOpened = false;
            try
            {
                // A null filter is replaced by a new default instance, so the helpers below can
                // read its properties without null checks.
                filter = filter ?? new WorkPermitV2FilterParamDto();
                // The resolved module id becomes @SourceModuleId. It scopes the lifecycle and
                // renewal-config joins, the show-own workflow lookup and the association filters.
                var workPermitV2ModuleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Work Permit V2");

                var hasPaging = HasPaging(filter);
                var sortColumn = GetSortColumn(filter);
                var sortOrder = GetSortOrder(filter);
                var query = BuildGetAllQuery(filter, hasPaging, sortColumn, sortOrder);

                isOpened = OpenConnection();
                IEnumerable<WorkPermitV2ResponseDto> responseList;
                var totalRecords = 0;
                var parameters = BuildGetAllParameters(orgId, workPermitV2ModuleId, filter);

                // With paging, the command holds two statements, which QueryMultipleAsync sends
                // together and reads as two result sets. Without paging it is a single SELECT read
                // directly.
                if (hasPaging)
                {
                    using (var result = await _conn.QueryMultipleAsync(query, parameters).ConfigureAwait(false))
                    {
                        responseList = await result.ReadAsync<WorkPermitV2ResponseDto>().ConfigureAwait(false);
                        // This reads the FOUND_ROWS() result set, which must be read second, after
                        // the page rows.
                        var counts = (await result.ReadAsync<long>().ConfigureAwait(false)).ToList();
                        // FOUND_ROWS() arrives as a long. FirstOrDefault gives 0 if that set is
                        // empty, and Convert.ToInt32 throws OverflowException for values above
                        // int.MaxValue rather than wrapping.
                        totalRecords = Convert.ToInt32(counts.FirstOrDefault());
                    }
                }
                else
                {
                    responseList = await _conn.QueryAsync<WorkPermitV2ResponseDto>(query, parameters).ConfigureAwait(false);
                    // Without paging, the total is the number of rows returned. That can include
                    // duplicates caused by the checks join.
                    totalRecords = responseList.Count();
                }

                // The rows are materialised once so that the category mapping edits the same
                // objects that are returned.
                var rows = responseList.ToList();
                foreach (var item in rows)
                {
                    // Every row gets empty category values first, so a permit without job types
                    // ends up with empty lists rather than null.
                    InitializeCategoryFields(item);
                }
                await MapCategoryDetailsAsync(rows).ConfigureAwait(false);

                return new WorkPermitV2ListResponseDto { WorkPermitList = rows, TotalRecords = totalRecords };
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Counts permits per state type using the same filter clauses as the list query, so each
        /// count matches what GetAllWorkPermitsV2Async returns for that filter, apart from paging
        /// and sorting. Here the caller supplies the module id instead of it being looked up by
        /// name.
        /// </summary>
        public async Task<Dictionary<int, int>> GetWorkPermitV2CountByStateTypeAsync(int orgId, int sourceModuleId, WorkPermitV2FilterParamDto filter)
        {
            var isOpened = false;
            try
            {
                filter = filter ?? new WorkPermitV2FilterParamDto();
                // COUNT(DISTINCT wp.id) protects the count from the extra rows that the checks
                // join can add. Permits with no state type are left out, so the dictionary keys
                // are never null.
                var sb = new StringBuilder(@"
                    SELECT
                        wp.work_permit_state_type_id AS StateTypeId,
                        COUNT(DISTINCT wp.id) AS Count
                    FROM work_permits_v2 wp
                    LEFT JOIN incident_locations il ON il.id = wp.site_id
                    LEFT JOIN users u ON u.id = wp.created_by
                    LEFT JOIN work_permit_checks_v2 wpc
                        ON wpc.work_permit_id = wp.id
                        AND wpc.status = @Status
                    WHERE wp.organisation_id = @OrgId
                      AND wp.status = @Status
                      AND wp.work_permit_state_type_id IS NOT NULL");

                // AppendGetAllFilters refers to the aliases wp, il, u and wpc: search uses il and
                // u, and show-own uses wpc. Any query that calls it must join those tables under
                // exactly these aliases, as this one does. None of the filters needs the lifecycle
                // tables.
                AppendGetAllFilters(sb, filter);

                sb.Append(" GROUP BY wp.work_permit_state_type_id;");

                var parameters = BuildGetAllParameters(orgId, sourceModuleId, filter);
                isOpened = OpenConnection();
                var rows = await _conn.QueryAsync<WorkPermitV2StateTypeCountDto>(
                    sb.ToString(), parameters).ConfigureAwait(false);

                // GROUP BY makes each state type appear once, so ToDictionary never meets a
                // duplicate key. A state type with no matching permits is absent from the
                // dictionary rather than present with 0.
                return rows.ToDictionary(r => r.StateTypeId, r => r.Count);
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Loads several permits with the same columns and lifecycle data as
        /// GetWorkPermitV2ByIdAsync, but without the checks JSON. Ids that are missing,
        /// soft-deleted or in another organisation are simply absent. Null or empty input returns
        /// an empty list before the module lookup runs.
        /// </summary>
        public async Task<List<WorkPermitV2ResponseDto>> GetWorkPermitsV2ByIdsAsync(int orgId, List<int> workPermitIds)
        {
            if (workPermitIds == null || !workPermitIds.Any()) return new List<WorkPermitV2ResponseDto>();
            var isOpened = false;
            try
            {
                // As in the single-permit read, the module id is resolved before OpenConnection,
                // and it binds @ModuleId in both the lifecycle join and the config join.
                var mimetoModuleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Work Permit V2");
                isOpened = OpenConnection();

                const string query = @"
                    SELECT
                        wp.id AS Id,
                        wp.uid AS Uid,
                        wp.organisation_id AS OrganisationId,
                        wp.site_id AS SiteId,
                        il.location_name AS SiteName,
                        wp.created_by AS InitiatedBy,
                        u.display_name AS InitiatedByName,
                        wp.due_date AS DueDate,
                        wp.start_date AS StartDate,
                        wp.end_date AS EndDate,
                        wp.work_permit_state AS WorkPermitStatusName,
                        wp.work_permit_state_type_id AS WorkPermitStatusId,
                        wp.created_on AS CreatedOn,
                        wp.modified_on AS ModifiedOn,
                        wp.created_by AS CreatedBy,
                        wp.modified_by AS ModifiedBy,
                        wp.status AS Status,
                        mel.parent_entity_id AS ParentEntityId,
                        mel.root_entity_id AS RootEntityId,
                        COALESCE(mel.renewal_count, 0) AS RenewalCount,
                        COALESCE(mel.is_renewed, 0) AS IsRenewed,
                        mel.renewed_entity_id AS RenewedEntityId,
                        mel.closed_on AS ClosedOn,
                        mel.renewal_deadline AS RenewalDeadline,
                        CASE
                            WHEN cfg.renewal_enabled = 1
                                 AND wp.work_permit_state_type_id = cfg.auto_close_to_state_type_id
                                 AND COALESCE(mel.is_renewed, 0) = 0
                                 AND mel.renewal_deadline IS NOT NULL
                                 AND mel.renewal_deadline >= UTC_TIMESTAMP()
                                 AND (cfg.max_renewals IS NULL
                                      OR COALESCE(mel.renewal_count, 0) < cfg.max_renewals)
                            THEN 1
                            ELSE 0
                        END AS CanRenew
                    FROM work_permits_v2 wp
                    LEFT JOIN incident_locations il ON il.id = wp.site_id
                    LEFT JOIN users u ON u.id = wp.created_by
                    LEFT JOIN module_entity_lifecycles mel
                        ON mel.organisation_id = wp.organisation_id
                        AND mel.module_id = @ModuleId
                        AND mel.entity_id = wp.id
                        AND mel.status = @Status
                    LEFT JOIN org_module_lifecycle_configs cfg
                        ON cfg.organisation_id = wp.organisation_id
                        AND cfg.module_id = @ModuleId
                        AND cfg.status = @Status
                    WHERE wp.organisation_id = @OrgId
                      AND wp.id IN @WorkPermitIds
                      AND wp.status = @Status
                    ORDER BY COALESCE(mel.renewal_count, 0), wp.id;";

                // Rows come back ordered by renewal count, with a permit that has no lifecycle row
                // counting as 0, and then by permit id.
                var result = await _conn.QueryAsync<WorkPermitV2ResponseDto>(query, new
                {
                    OrgId = orgId,
                    WorkPermitIds = workPermitIds,
                    ModuleId = mimetoModuleId,
                    Status = RecordStatus.Active
                }).ConfigureAwait(false);

                var list = result.ToList();
                foreach (var item in list)
                {
                    InitializeCategoryFields(item);
                }
                // Categories for all returned permits are fetched in one query and attached by
                // permit id.
                await MapCategoryDetailsAsync(list).ConfigureAwait(false);
                return list;
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Paging needs both values and a positive limit. PageNumber 0 still pages, because
        /// GetPageOffset treats it as page 1. PageLimit 0 or a missing PageNumber turns paging off
        /// and returns every matching row.
        /// </summary>
        private static bool HasPaging(WorkPermitV2FilterParamDto filter)
        {
            return filter.PageNumber.HasValue && filter.PageLimit.HasValue && filter.PageLimit.Value > 0;
        }

        private static string GetSortColumn(WorkPermitV2FilterParamDto filter)
        {
            // Only the first sort column and order are used. Unknown names fall back to wp.id, and
            // any order other than "asc" means DESC.
            var sortColRaw = filter.SortingColumn?.FirstOrDefault() ?? string.Empty;
            // The raw value is trimmed and lower-cased before matching, so ' SiteName ' and
            // 'sitename' both sort by il.location_name.
            switch (sortColRaw.Trim().ToLowerInvariant())
            {
                case "uid": return "wp.uid";
                case "id": return "wp.id";
                case "site": case "sitename": return "il.location_name";
                case "department": case "departmentname": return "wp.id";
                case "requestedby": case "initiatedbyname": return "u.display_name";
                case "status": return "wp.work_permit_state";
                case "duedate": return "wp.due_date";
                case "createdon": return "wp.created_on";
                default: return "wp.id";
            }
        }

        /// <summary>
        /// Unlike the column name, the order value is not trimmed. ' asc' with a leading space
        /// fails the comparison and gives DESC, while 'ASC' or 'Asc' give ASC.
        /// </summary>
        private static string GetSortOrder(WorkPermitV2FilterParamDto filter)
        {
            var sortOrderRaw = filter.SortingOrder?.FirstOrDefault();
            return (!string.IsNullOrWhiteSpace(sortOrderRaw) && string.Equals(sortOrderRaw, "asc", StringComparison.OrdinalIgnoreCase))
                ? "ASC"
                : "DESC";
        }

        /// <summary>
        /// Assembles the list query in a fixed order: column list, joins, base WHERE, optional
        /// filters, ORDER BY, and with paging a LIMIT plus a FOUND_ROWS() statement. Each filter
        /// starts with AND, so the filters depend on the base WHERE already being in place.
        /// </summary>
        private static string BuildGetAllQuery(WorkPermitV2FilterParamDto filter, bool hasPaging, string sortColumn, string sortOrder)
        {
            var query = new StringBuilder();
            // SQL_CALC_FOUND_ROWS together with the trailing FOUND_ROWS() select returns the
            // unpaged total as a second result set on the same connection. The two statements must
            // stay in this order within one command.
            query.Append(hasPaging ? "SELECT SQL_CALC_FOUND_ROWS " : "SELECT ");
            // The select list has the same columns and CanRenew rule as the detail query. It adds
            // ActionChecks and ListPageChecks straight from the joined checks row, as stored,
            // without the JSON parsing that GetWorkPermitV2ByIdAsync does.
            query.Append(@"
                wp.id AS Id,
                wp.uid AS Uid,
                wp.organisation_id AS OrganisationId,
                wp.site_id AS SiteId,
                il.location_name AS SiteName,
                wp.created_by AS InitiatedBy,
                u.display_name AS InitiatedByName,
                wp.due_date AS DueDate,
                wp.start_date AS StartDate,
                wp.end_date AS EndDate,
                wp.work_permit_state AS WorkPermitStatusName,
                wp.work_permit_state_type_id AS WorkPermitStatusId,
                wp.created_on AS CreatedOn,
                wp.modified_on AS ModifiedOn,
                wp.created_by AS CreatedBy,
                wp.modified_by AS ModifiedBy,
                wp.status AS Status,
                mel.parent_entity_id AS ParentEntityId,
                mel.root_entity_id AS RootEntityId,
                COALESCE(mel.renewal_count, 0) AS RenewalCount,
                COALESCE(mel.is_renewed, 0) AS IsRenewed,
                mel.renewed_entity_id AS RenewedEntityId,
                mel.closed_on AS ClosedOn,
                mel.renewal_deadline AS RenewalDeadline,
                CASE
                    WHEN cfg.renewal_enabled = 1
                         AND wp.work_permit_state_type_id = cfg.auto_close_to_state_type_id
                         AND COALESCE(mel.is_renewed, 0) = 0
                         AND mel.renewal_deadline IS NOT NULL
                         AND mel.renewal_deadline >= UTC_TIMESTAMP()
                         AND (cfg.max_renewals IS NULL
                              OR COALESCE(mel.renewal_count, 0) < cfg.max_renewals)
                    THEN 1
                    ELSE 0
                END AS CanRenew,
                wpc.action_checks AS ActionChecks,
                wpc.list_page_checks AS ListPageChecks
            FROM work_permits_v2 wp
            LEFT JOIN incident_locations il ON il.id = wp.site_id
            LEFT JOIN users u ON u.id = wp.created_by
            LEFT JOIN module_entity_lifecycles mel
                ON mel.organisation_id = wp.organisation_id
                AND mel.module_id = @SourceModuleId
                AND mel.entity_id = wp.id
                AND mel.status = @Status
            LEFT JOIN org_module_lifecycle_configs cfg
                ON cfg.organisation_id = wp.organisation_id
                AND cfg.module_id = @SourceModuleId
                AND cfg.status = @Status
            LEFT JOIN work_permit_checks_v2 wpc
                ON wpc.work_permit_id = wp.id
                AND wpc.status = @Status
            WHERE wp.organisation_id = @OrgId
              AND wp.status = @Status");

            AppendGetAllFilters(query, filter);
            // sortColumn and sortOrder are spliced in as text. They come only from the fixed
            // whitelists in GetSortColumn and GetSortOrder, so those methods must never pass raw
            // input through.
            query.Append(" ORDER BY " + sortColumn + " " + sortOrder);

            if (hasPaging)
            {
                // MySQL reads LIMIT a, b as an offset followed by a row count. The semicolon ends
                // the page statement, so FOUND_ROWS() runs as its own statement directly after it
                // and reports the unpaged row count of that SQL_CALC_FOUND_ROWS query.
                query.Append(" LIMIT @PageNumber, @PageLimit; ");
                query.Append("SELECT CAST(FOUND_ROWS() AS SIGNED);");
            }

            return query.ToString();
        }

        private static void AppendGetAllFilters(StringBuilder query, WorkPermitV2FilterParamDto filter)
        {
            if (filter.SiteIds != null && filter.SiteIds.Any())
                query.Append(" AND wp.site_id IN @SiteIds");
            if (filter.InitiatedBy != null && filter.InitiatedBy.Any())
                query.Append(" AND wp.created_by IN @InitiatedBy");
            if (filter.WorkPermitStatusId != null && filter.WorkPermitStatusId.Any())
                query.Append(" AND wp.work_permit_state_type_id IN @WorkPermitStatusIds");
            // A permit passes the type filter when any of its active job types is in the list. A
            // permit with categories 3 and 8 passes a filter of [8].
            if (filter.WorkPermitTypeId != null && filter.WorkPermitTypeId.Any())
                query.Append(@"
                    AND EXISTS (
                        SELECT 1
                        FROM work_permit_job_types_v2 wjt
                        WHERE wjt.work_permit_id = wp.id
                          AND wjt.status = @Status
                          AND wjt.category_id IN @WorkPermitTypeIds)");
            // DATE() drops the time on both sides, so a FromDate at 18:00 still includes a permit
            // that starts at 08:00 the same day. A permit must start on or after FromDate and end
            // on or before ToDate, so a permit that only partly overlaps the range is left out.
            if (filter.FromDate.HasValue)
                query.Append(" AND DATE(wp.start_date) >= DATE(@FromDate)");
            if (filter.ToDate.HasValue)
                query.Append(" AND DATE(wp.end_date) <= DATE(@ToDate)");
            // The formatted dates are day, abbreviated month name and four-digit year joined by
            // hyphens. A term such as 'Mar' therefore matches permits with any of the four dates
            // in March. The uid, site name, initiator name and state text are searched in the same
            // OR group.
            if (!string.IsNullOrWhiteSpace(filter.SearchTerm))
                query.Append(@"
                    AND (
                        wp.uid LIKE @SearchTerm
                        OR il.location_name LIKE @SearchTerm
                        OR u.display_name LIKE @SearchTerm
                        OR wp.work_permit_state LIKE @SearchTerm
                        OR DATE_FORMAT(wp.created_on, '%d-%b-%Y') LIKE @SearchTerm
                        OR DATE_FORMAT(wp.modified_on, '%d-%b-%Y') LIKE @SearchTerm
                        OR DATE_FORMAT(wp.start_date, '%d-%b-%Y') LIKE @SearchTerm
                        OR DATE_FORMAT(wp.end_date, '%d-%b-%Y') LIKE @SearchTerm
                    )");

            // Association filters are appended between the search clause and the pending and
            // show-own clauses. Their position does not change the result, because every clause is
            // combined with AND.
            AppendAssociationFilters(query, filter.AssociationFilters);

            // When both the pending-with-me and show-own flags are set, both clauses apply, so
            // only permits that satisfy both remain.
            if (filter.ShowPendingWithMe)
            {
                if (filter.PendingWithMeWorkPermitIds != null && filter.PendingWithMeWorkPermitIds.Any())
                    query.Append(" AND wp.id IN @PendingWithMeWorkPermitIds");
                else
                    query.Append(" AND 1=0");
            }

            // ShowOwnOnly without a CurrentUserId adds no restriction. BuildGetAllParameters tests
            // the same two conditions before adding the show-own parameters; the two tests must
            // stay identical, or the SQL would refer to parameters that were never added.
            if (filter.ShowOwnOnly && filter.CurrentUserId.HasValue)
            {
                AppendShowOwnFilter(query);
            }
        }

        /// <summary>
        /// A workflow configuration applies to a permit's job type in two cases: it has an active
        /// CategoryTypeId discriminator equal to that category, or it has no CategoryTypeId
        /// discriminator and no other active configuration of the module claims that category. With
        /// configuration A scoped to category 5 and configuration B unscoped, a category-5 permit
        /// uses A only and a category-7 permit uses B. The workflow branch checks transitions from
        /// any state, not only the current one, and the role branch requires active organisation
        /// membership.
        /// </summary>
        private static void AppendShowOwnFilter(StringBuilder query)
        {
            // Show-own keeps a permit in any of these cases: the user created it; the
            // action_checks text contains "UserId":<id>,; the user can act on some transition in
            // an applicable configuration (by role with org membership, by user, or as creator);
            // or a checks actor field holds the user's id as a scalar or inside an array.
            query.Append(@"
                AND (
                    wp.created_by = @CurrentUserId
                    OR wpc.action_checks LIKE @ShowOwnActionPattern
                    OR EXISTS (
                        SELECT 1
                        FROM work_permit_job_types_v2 wpjt
                        JOIN workflow_configurations wc
                            ON wc.organisation_id = @OrgId
                            AND wc.module_id = @SourceModuleId
                            AND wc.status = @Status
                        JOIN workflow_transitions wt
                            ON wt.configuration_id = wc.id AND wt.status = @Status
                        JOIN workflow_transition_actor_rules wtar
                            ON wtar.transition_id = wt.id AND wtar.status = @Status
                        WHERE wpjt.work_permit_id = wp.id
                          AND wpjt.status = @Status
                        AND (
                            EXISTS (
                                SELECT 1 FROM workflow_configuration_discriminators d
                                WHERE d.configuration_id = wc.id
                                  AND d.dimension_key = 'CategoryTypeId'
                                  AND d.dimension_value = CAST(wpjt.category_id AS CHAR)
                                  AND d.status = @Status)
                            OR (
                                NOT EXISTS (
                                    SELECT 1 FROM workflow_configuration_discriminators d
                                    WHERE d.configuration_id = wc.id
                                      AND d.dimension_key = 'CategoryTypeId'
                                      AND d.status = @Status)
                                AND NOT EXISTS (
                                    SELECT 1 FROM workflow_configurations wc2
                                    JOIN workflow_configuration_discriminators d2
                                        ON d2.configuration_id = wc2.id AND d2.status = @Status
                                    WHERE wc2.organisation_id = @OrgId
                                      AND wc2.module_id = @SourceModuleId
                                      AND wc2.status = @Status
                                      AND d2.dimension_key = 'CategoryTypeId'
                                      AND d2.dimension_value = CAST(wpjt.category_id AS CHAR))
                            )
                        )
                          AND (
                              (wtar.actor_type = @ActorTypeRole
                               AND wtar.role_id IN (
                                   SELECT mimeto_role_id FROM user_mimeto_role
                                   WHERE user_id = @CurrentUserId AND org_id = @OrgId)
                               AND EXISTS (
                                   SELECT 1 FROM user_organisation
                                   WHERE user_id = @CurrentUserId
                                     AND organisation_id = @OrgId
                                     AND status = @Status))
                              OR (wtar.actor_type = @ActorTypeUser
                                  AND wtar.user_id = @CurrentUserId)
                              OR (wtar.actor_type = @ActorTypeStatic
                                  AND wtar.static_actor_key = 'Creator'
                                  AND wp.created_by = @CurrentUserId)
                          )
                    )
                    OR (
                        wpc.checks LIKE @ShowOwnChecksPattern
                        AND EXISTS (
                            SELECT 1
                            FROM JSON_TABLE(
                                IFNULL(wpc.checks, '{""Sections"":[]}'),
                                '$.Sections[*].Checks[*]' COLUMNS (
                                    actor_key   VARCHAR(100) PATH '$.CheckConfiguration.ModuleAssociationConfiguration.actorKey',
                                    is_actor    TINYINT      PATH '$.CheckConfiguration.ModuleAssociationConfiguration.isActorContextIdentifier',
                                    user_id_val INT          PATH '$.Value',
                                    NESTED PATH '$.Value[*]' COLUMNS (
                                        nested_user_id INT   PATH '$'
                                    )
                                )
                            ) AS actor_jt
                            WHERE actor_jt.is_actor = 1
                                AND actor_jt.actor_key IS NOT NULL
                                AND actor_jt.actor_key <> ''
                                AND (
                                    actor_jt.user_id_val = @CurrentUserId
                                    OR actor_jt.nested_user_id = @CurrentUserId
                                )
                        )
                    )
                )");
        }
        private static void AppendPendingWithMeExcludeFilter(StringBuilder query)
        {
            query.Append(@"
                AND NOT EXISTS (
                    SELECT 1
                    FROM work_permit_checks_v2 wpc2
                    CROSS JOIN JSON_TABLE(
                        wpc2.action_checks,
                        '$.ActionsTaken[*]' COLUMNS (
                            acted_user_id INT PATH '$.UserId',
                            acted_state  VARCHAR(255) PATH '$.StateName'
                        )
                    ) AS jt
                    WHERE wpc2.work_permit_id = wp.id
                      AND wpc2.status = @Status
                      AND jt.acted_user_id = @CurrentUserId
                      AND jt.acted_state = wp.work_permit_state
                )");
        }

        /// <summary>
        /// Adds one EXISTS for each association filter that has target ids. Each EXISTS requires an
        /// active primary association from the permit to at least one of those records in the
        /// target module. Parameters carry the list index i as a suffix, and entries without ids
        /// are skipped here and in BuildGetAllParameters by the same test, so a skipped entry
        /// leaves a gap in the numbering. Several filters combine with AND, so a permit must be
        /// linked to a record in each target module.
        /// </summary>
        private static void AppendAssociationFilters(StringBuilder query, List<ModuleAssociationFilterDto> associationFilters)
        {
            if (associationFilters == null || !associationFilters.Any()) return;
            for (int i = 0; i < associationFilters.Count; i++)
            {
                var assoc = associationFilters[i];
                if (assoc.TargetRecordIds != null && assoc.TargetRecordIds.Any())
                {
                    query.Append($@"
                    AND EXISTS (
                        SELECT 1
                        FROM module_record_associations mra
                        INNER JOIN org_module_association_configs omac
                            ON mra.association_config_id = omac.id
                        WHERE mra.source_record_id = wp.id
                          AND mra.source_module_id = @SourceModuleId
                          AND mra.target_module_id = @TargetModuleId_{i}
                          AND mra.target_record_id IN @TargetRecordIds_{i}
                          AND mra.status = @Status
                          AND omac.is_primary_association = 1
                          AND omac.status = @Status
                    )");
                }
            }
        }

        /// <summary>
        /// Builds the parameter set for both the list query and the per-state count. It binds a
        /// value for every name that any filter fragment can use, so fragments can be switched on
        /// and off in the SQL without changing this method. The exceptions are the show-own and
        /// association parameters, which are added only under the same conditions that add their
        /// clauses.
        /// </summary>
        private static DynamicParameters BuildGetAllParameters(int orgId, int sourceModuleId, WorkPermitV2FilterParamDto filter)
        {
            var pageNumber = filter.PageNumber;
            var pageLimit = filter.PageLimit;
            // The offset is computed in memory and bound to @PageNumber, so LIMIT receives an
            // offset and not a page number. With page 3 and a limit of 20, skip is (3-1)*20 = 40.
            // Page numbers of 0 or below are treated as page 1.
            int? skip = HasPaging(filter) ? GetPageOffset(pageNumber.Value, pageLimit.Value) : (int?)null;

            var parameters = new DynamicParameters();
            parameters.Add("OrgId", orgId);
            // Status is bound once as RecordStatus.Active and reused by every join and subquery
            // that tests a status column.
            parameters.Add("Status", RecordStatus.Active);
            // Empty lists are bound even when the matching clause is left out. Dapper expands "IN
            // @x" only when the clause is present, so these values are never used in that case.
            parameters.Add("SiteIds", filter.SiteIds ?? new List<int>());
            parameters.Add("InitiatedBy", filter.InitiatedBy ?? new List<int>());
            parameters.Add("WorkPermitStatusIds", filter.WorkPermitStatusId ?? new List<int>());
            parameters.Add("WorkPermitTypeIds", filter.WorkPermitTypeId ?? new List<int>());
            parameters.Add("FromDate", filter.FromDate);
            parameters.Add("ToDate", filter.ToDate);
            // When SearchTerm is null or blank this becomes "%%". That is harmless, because the
            // search clause is appended only for a term that is not blank. Any % or _ characters
            // inside the term still act as LIKE wildcards.
            parameters.Add("SearchTerm", $"%{filter.SearchTerm?.Trim()}%");
            // With paging off, PageNumber is bound as null; in that case the SQL has no LIMIT
            // clause that would read it.
            parameters.Add("PageNumber", skip);
            parameters.Add("PageLimit", pageLimit);
            parameters.Add("SourceModuleId", sourceModuleId);
            // CurrentUserId may be null. Only the show-own clause reads it, and that clause is
            // added only when the value is present.
            parameters.Add("CurrentUserId", filter.CurrentUserId);
            parameters.Add("PendingWithMeWorkPermitIds", filter.PendingWithMeWorkPermitIds ?? new List<int>());
            if (filter.ShowOwnOnly && filter.CurrentUserId.HasValue)
            {
                // The action pattern needs the trailing comma so that user 12 does not match
                // "UserId":123. That holds only while UserId is never the last property written.
                // The checks pattern is a coarse prefilter; 12 also matches 120. The JSON_TABLE
                // test that follows does the exact match.
                parameters.Add("ShowOwnActionPattern", $"%\"UserId\":{filter.CurrentUserId.Value},%");
                parameters.Add("ShowOwnChecksPattern", $"%{filter.CurrentUserId.Value}%");
                // Actor types are bound as their int values, matching how the show-own SQL
                // compares wtar.actor_type.
                parameters.Add("ActorTypeRole", (int)ActorType.Role);
                parameters.Add("ActorTypeUser", (int)ActorType.User);
                parameters.Add("ActorTypeStatic", (int)ActorType.StaticActor);
            }

            if (filter.AssociationFilters != null && filter.AssociationFilters.Any())
            {
                for (int i = 0; i < filter.AssociationFilters.Count; i++)
                {
                    var assoc = filter.AssociationFilters[i];
                    if (assoc.TargetRecordIds != null && assoc.TargetRecordIds.Any())
                    {
                        // These names must equal the ones AppendAssociationFilters writes for the
                        // same index, for example TargetModuleId_0 and TargetRecordIds_0 for the
                        // first entry.
                        parameters.Add($"TargetModuleId_{i}", assoc.TargetModuleId);
                        parameters.Add($"TargetRecordIds_{i}", assoc.TargetRecordIds);
                    }
                }
            }
            return parameters;
        }

        private static int GetPageOffset(int pageNumber, int pageLimit)
        {
            return (Math.Max(pageNumber, 1) - 1) * pageLimit;
        }

        /// <summary>
        /// Attaches category ids, names and a comma-joined name string to each row using one
        /// batched query. Rows whose permit has no active job types keep the empty values that
        /// InitializeCategoryFields set, so callers must initialise the rows first. The helper uses
        /// _conn without opening it, so this method works only while the caller holds the
        /// connection open. Rows that the checks join repeats share an id and receive the same
        /// categories.
        /// </summary>
        private async Task MapCategoryDetailsAsync(List<WorkPermitV2ResponseDto> responseList)
        {
            var workPermitIds = responseList.Select(x => x.Id).ToList();
            var categoryMap = await GetWorkPermitV2CategoryMapAsync(workPermitIds).ConfigureAwait(false);
            foreach (var item in responseList)
            {
                if (categoryMap.TryGetValue(item.Id, out var jobTypes) && jobTypes.Any())
                {
                    item.CategoryIds = jobTypes.Select(x => x.CategoryId).Distinct().ToList();
                    item.CategoryNames = jobTypes.Select(x => x.CategoryName).Distinct().ToList();
                    item.CategoryNameString = string.Join(", ", item.CategoryNames);
                }
            }
        }

        /// <summary>
        /// Marks one active permit inactive and returns true only when a row changed, so false
        /// means the permit is missing, already inactive or in another organisation. Only the
        /// permit row changes; its checks and job-type rows have their own soft-delete methods,
        /// which can share the same tx.
        /// </summary>
        public async Task<bool> SoftDeleteWorkPermitV2ByIdAsync(int orgId, int workPermitId, int currentUserId, IDbTransaction tx = null)
        {
            var isOpened = false;
            try
            {
                if (tx == null) isOpened = OpenConnection();
                const string query = @"
                    UPDATE work_permits_v2
                    SET
                        status = @InactiveStatus,
                        modified_on = @UtcNow,
                        modified_by = @CurrentUserId
                    WHERE organisation_id = @OrgId
                      AND id = @WorkPermitId
                      AND status = @ActiveStatus;";
                return await _conn.ExecuteAsync(query, new
                {
                    OrgId = orgId,
                    WorkPermitId = workPermitId,
                    CurrentUserId = currentUserId,
                    UtcNow = DateTime.UtcNow,
                    ActiveStatus = RecordStatus.Active,
                    InactiveStatus = RecordStatus.Inactive
                }, tx).ConfigureAwait(false) > 0;
            }
            finally { if (tx == null) CloseConnection(isOpened); }
        }

        /// <summary>
        /// Each row gets new list instances, so no two rows share a list that the later mapping
        /// could modify.
        /// </summary>
        private static void InitializeCategoryFields(WorkPermitV2ResponseDto item)
        {
            item.CategoryIds = new List<int>();
            item.CategoryNames = new List<string>();
            item.CategoryNameString = string.Empty;
        }

        /// <summary>
        /// Categories come from active job-type rows. The LEFT JOIN leaves CategoryName null when
        /// the category configuration is inactive or missing. Permits with no job types are absent
        /// from the map.
        /// </summary>
        private async Task<Dictionary<int, List<WorkPermitV2CategoryDbo>>> GetWorkPermitV2CategoryMapAsync(List<int> workPermitIds)
        {
            // Empty input returns an empty map without querying, which also keeps an empty list
            // out of the IN clause.
            if (workPermitIds == null || !workPermitIds.Any())
                return new Dictionary<int, List<WorkPermitV2CategoryDbo>>();
            const string query = @"
                SELECT
                    wjt.work_permit_id AS WorkPermitId,
                    wjt.category_id AS CategoryId,
                    wc.name AS CategoryName
                FROM work_permit_job_types_v2 wjt
                LEFT JOIN category_configurations wc
                    ON wc.id = wjt.category_id
                    AND wc.status = @Status
                WHERE wjt.work_permit_id IN @WorkPermitIds
                  AND wjt.status = @Status;";
            var rows = await _conn.QueryAsync<WorkPermitV2CategoryDbo>(query, new
            {
                WorkPermitIds = workPermitIds,
                Status = RecordStatus.Active
            }).ConfigureAwait(false);
            // Grouping keeps each permit's rows in the order the database returned them. The query
            // has no ORDER BY, so the order of CategoryIds and CategoryNames is not fixed. A
            // permit id that appears twice in workPermitIds still yields one key, because IN
            // matches each row once.
            return rows.GroupBy(x => x.WorkPermitId).ToDictionary(group => group.Key, group => group.ToList());
        }

        /// <summary>
        /// Returns the permit's active checks row with its three JSON columns as text, or null when
        /// no row is active. The row is chosen by permit id alone, with no organisation test.
        /// </summary>
        public async Task<WorkPermitV2ChecksDbo> GetWorkPermitV2ChecksAsync(int workPermitId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                
                const string query = @"
            SELECT checks AS Checks, 
                action_checks AS ActionChecks, 
                list_page_checks AS ListPageChecks
            FROM work_permit_checks_v2
            WHERE work_permit_id = @WorkPermitId AND status = @Status
            LIMIT 1;
        ";
                
                return await _conn.QueryFirstOrDefaultAsync<WorkPermitV2ChecksDbo>(query, new { WorkPermitId = workPermitId, Status = RecordStatus.Active }).ConfigureAwait(false);
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Returns each active permit of the organisation that has at least one active job type in
        /// the given categories. DISTINCT lists such a permit once even when several of its job
        /// types match. An empty category list yields no ids.
        /// </summary>
        public async Task<List<int>> GetRecordIdsByCategoryIdsAsync(int orgId, List<int> categoryIds)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                const string query = @"
                    SELECT DISTINCT wp.id
                    FROM work_permits_v2 wp
                    INNER JOIN work_permit_job_types_v2 jt ON jt.work_permit_id = wp.id
                    WHERE wp.organisation_id = @OrgId
                      AND jt.category_id IN @CategoryIds
                      AND wp.status = @Status
                      AND jt.status = @Status";
                
                var recordIds = await _conn.QueryAsync<int>(query, new 
                { 
                    OrgId = orgId, 
                    CategoryIds = categoryIds, 
                    Status = RecordStatus.Active 
                }).ConfigureAwait(false);
                
                return recordIds.ToList();
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Collects the permit's active job-type category ids into CategoryTypeIds; these are the
        /// values the workflow queries in this class compare with the 'CategoryTypeId'
        /// discriminator dimension. A permit without job types returns a non-null DTO holding an
        /// empty list.
        /// </summary>
        public async Task<EntityWorkflowMultiDimensionsDto> GetDimensionsDataFromWorkPermitV2ByIdAsync(int orgId, int id)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();

                const string query = @"
                    SELECT
                        category_id
                    FROM work_permit_job_types_v2
                    WHERE work_permit_id = @Id
                      AND status = @Status;";
                
                var result = await _conn.QueryAsync<int>(query, new { OrgId = orgId, Id = id, Status = RecordStatus.Active }).ConfigureAwait(false);
                var response = new EntityWorkflowMultiDimensionsDto
                {
                    CategoryTypeIds = result.ToList()
                };

                return response;
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Returns the stored transition_history text of the permit's active checks row without
        /// parsing it, or null when no active row exists.
        /// UpdateWorkPermitV2ChecksActionAndTransitionHistory is the only method in this class that
        /// writes this column.
        /// </summary>
        public async Task<string> GetWorkPermitTransitionHistoryAsync(int workPermitId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                const string query = @"
            SELECT transition_history AS TransitionHistory
            FROM work_permit_checks_v2
            WHERE work_permit_id = @WorkPermitId AND status = @Status
            LIMIT 1;
        ";
                return await _conn.QueryFirstOrDefaultAsync<string>(query, new { WorkPermitId = workPermitId, Status = RecordStatus.Active }).ConfigureAwait(false);
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Changes only end_date and the audit fields of an active permit in the given
        /// organisation, using its own connection and with no transaction option. Moving end_date
        /// later removes the permit from GetWorkPermitsV2ExceedingEndTimeWithoutClosableStatus
        /// results until the new time has passed.
        /// </summary>
        public async Task<int> UpdateWorkPermitV2EndDateAsync(int organisationId, int workPermitId, DateTime endDate, int modifiedBy)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                const string query = @"
                    UPDATE work_permits_v2
                    SET
                        end_date = @EndDate,
                        modified_on = @ModifiedOn,
                        modified_by = @ModifiedBy
                    WHERE organisation_id = @OrganisationId
                      AND id = @Id
                      AND status = @Status;";
                return await _conn.ExecuteAsync(query, new
                {
                    OrganisationId = organisationId,
                    Id = workPermitId,
                    EndDate = endDate,
                    ModifiedOn = DateTime.UtcNow,
                    ModifiedBy = modifiedBy,
                    Status = RecordStatus.Active
                }).ConfigureAwait(false);
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Returns the distinct state type ids that are the from-state of an active transition
        /// whose actor rules name one of the given roles, within the module's active
        /// configurations. Category discriminators are not consulted, so a role counts for every
        /// configuration of the module. Null or empty roleIds returns an empty list; that return
        /// sits inside the try, so the finally runs with isOpened still false.
        /// </summary>
        public List<int> GetActionableStateTypeIds(int orgId, int moduleId, List<int> roleIds)
        {
            var isOpened = false;
            try
            {
                if (roleIds == null || !roleIds.Any()) return new List<int>();
                // Status is written as the literal 1 here and below, and it is meant to match
                // RecordStatus.Active.
                isOpened = OpenConnection();
                const string query = @"
                    SELECT DISTINCT ws.type_id
                    FROM workflow_configurations wc
                    JOIN workflow_transitions wt
                        ON wt.configuration_id = wc.id AND wt.status = 1
                    JOIN workflow_transition_actor_rules wtar
                        ON wtar.transition_id = wt.id AND wtar.status = 1
                        AND wtar.role_id IN @RoleIds
                    JOIN workflow_states ws
                        ON ws.id = wt.from_state_id AND ws.status = 1
                    WHERE wc.organisation_id = @OrgId
                      AND wc.module_id = @ModuleId
                      AND wc.status = 1
                      AND ws.type_id IS NOT NULL;";
                return _conn.Query<int>(query, new { OrgId = orgId, ModuleId = moduleId, RoleIds = roleIds }).ToList();
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Single-organisation overload: closedStateTypeId becomes the excluded list and
        /// startWorkTypeId the included list. With orgId 4, closedStateTypeId 9 and startWorkTypeId
        /// 3, the result is the active permits of organisation 4 in state type 3 whose end_date is
        /// before currentDateTime.
        /// </summary>
        public List<WorkPermitV2Dbo> GetWorkPermitsV2ExceedingEndTimeNotClosed(
            DateTime currentDateTime, int orgId, int closedStateTypeId, int startWorkTypeId)
        {
            return GetWorkPermitsV2ExceedingEndTimeWithoutClosableStatus(
                currentDateTime,
                new List<int> { orgId },
                new List<int> { closedStateTypeId },
                new List<int> { startWorkTypeId });
        }

        /// <summary>
        /// Finds active permits in the given organisations whose end_date is strictly before
        /// currentDateTime and whose state type is in the included list and not in the excluded
        /// list. Both lists test the same column, so the exclusion matters only for ids that appear
        /// in both: included [3, 9] with excluded [9] keeps only state type 3. currentDateTime is
        /// compared as given, so it must use the same time basis as the stored end_date. Null or
        /// empty orgIds returns an empty list with no query.
        /// </summary>
        public List<WorkPermitV2Dbo> GetWorkPermitsV2ExceedingEndTimeWithoutClosableStatus(
            DateTime currentDateTime, List<int> orgIds, List<int> excludedStateTypeIds, List<int> includedStateTypeIds)
        {
            if (orgIds == null || !orgIds.Any()) return new List<WorkPermitV2Dbo>();
            var isOpened = false;
            try
            {
                var query = new StringBuilder(@"
                    SELECT
                        id AS Id,
                        uid AS Uid,
                        organisation_id AS OrganisationId,
                        site_id AS SiteId,
                        due_date AS DueDate,
                        start_date AS StartDate,
                        end_date AS EndDate,
                        work_permit_state AS WorkPermitState,
                        work_permit_state_type_id AS WorkPermitStateTypeId,
                        created_on AS CreatedOn,
                        modified_on AS ModifiedOn,
                        created_by AS CreatedBy,
                        modified_by AS ModifiedBy,
                        status AS Status
                    FROM work_permits_v2
                    WHERE status = @Status
                      AND end_date < @CurrentDateTime
                      AND organisation_id IN @OrgIds
                      AND work_permit_state_type_id IN @IncludedStateTypeIds");
                // When the exclusion list is empty the clause is left out. The included list is
                // always applied, and an empty one leads Dapper to expand it to a clause that
                // matches nothing.
                if (excludedStateTypeIds != null && excludedStateTypeIds.Any())
                    query.Append(" AND work_permit_state_type_id NOT IN @ExcludedStateTypeIds");
                isOpened = OpenConnection();
                return _conn.Query<WorkPermitV2Dbo>(query.ToString(), new
                {
                    Status = RecordStatus.Active,
                    CurrentDateTime = currentDateTime,
                    OrgIds = orgIds,
                    ExcludedStateTypeIds = excludedStateTypeIds ?? new List<int>(),
                    IncludedStateTypeIds = includedStateTypeIds ?? new List<int>()
                }).ToList();
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// The earliest active job type by id is treated as the primary category. The result is 0
        /// when there is none.
        /// </summary>
        public int GetPrimaryCategoryIdByWorkPermitId(int workPermitId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                const string query = @"
                    SELECT category_id
                    FROM work_permit_job_types_v2
                    WHERE work_permit_id = @WorkPermitId
                      AND status = @Status
                    ORDER BY id ASC
                    LIMIT 1";
                return _conn.QueryFirstOrDefault<int>(query, new
                {
                    WorkPermitId = workPermitId,
                    Status = RecordStatus.Active
                });
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Writes action_checks and transition_history in one UPDATE, so the two columns of the
        /// active checks row change together or not at all. The checks and list_page_checks columns
        /// are left as they are. The row is matched on permit and organisation. The method is
        /// synchronous, and when given a tx it leaves the connection to the caller, as the async
        /// writers do.
        /// </summary>
        public int UpdateWorkPermitV2ChecksActionAndTransitionHistory(
            int workPermitId, int organisationId, string actionChecksJson, string transitionHistoryJson, int modifiedBy, IDbTransaction tx = null)
        {
            var isOpened = false;
            try
            {
                if (tx == null) isOpened = OpenConnection();
                const string query = @"
                    UPDATE work_permit_checks_v2
                    SET
                        action_checks = @ActionChecks,
                        transition_history = @TransitionHistory,
                        modified_on = @ModifiedOn,
                        modified_by = @ModifiedBy
                    WHERE work_permit_id = @WorkPermitId
                      AND organisation_id = @OrganisationId
                      AND status = @Status";
                return _conn.Execute(query, new
                {
                    WorkPermitId = workPermitId,
                    OrganisationId = organisationId,
                    ActionChecks = actionChecksJson,
                    TransitionHistory = transitionHistoryJson,
                    ModifiedOn = DateTime.UtcNow,
                    ModifiedBy = modifiedBy,
                    Status = RecordStatus.Active
                }, tx);
            }
            finally { if (tx == null) CloseConnection(isOpened); }
        }

        /// <summary>
        /// The result is used as PendingWithMeWorkPermitIds by the list filter. When
        /// ShowPendingWithMe is set and this list is empty, the list filter appends "1=0" and
        /// returns no rows.
        /// </summary>
        public List<int> GetPendingWithMeWorkPermitIds(int orgId, int moduleId, int currentUserId)
        {
            var isOpened = false;
            try
            {
                // Lists permits waiting on this user. A permit qualifies only when all of these
                // hold: its current state is the from-state of an active transition in the
                // module's workflows, and a category-scoped transition has an actor rule that
                // matches the user. That rule's stage must be open: stage 1, or the previous stage
                // acted on this transition during the current visit, and the stage itself not yet
                // acted on. The user must also not have acted during the current visit.
                var query = @"
                    SELECT DISTINCT wp.id
                    FROM work_permits_v2 wp
                    LEFT JOIN work_permit_checks_v2 wpc
                        ON wpc.work_permit_id = wp.id AND wpc.status = 1
                    WHERE wp.organisation_id = @OrgId
                      AND wp.status = 1
                      AND EXISTS (
                          SELECT 1
                          FROM workflow_configurations wc0
                          JOIN workflow_transitions wt0
                              ON wt0.configuration_id = wc0.id AND wt0.status = 1
                          JOIN workflow_states ws0
                              ON ws0.id = wt0.from_state_id AND ws0.status = 1
                          WHERE wc0.organisation_id = @OrgId
                            AND wc0.module_id = @ModuleId
                            AND wc0.status = 1
                            AND (
                                (ws0.type_id IS NOT NULL
                                    AND ws0.type_id = wp.work_permit_state_type_id)
                                OR ws0.state_name = wp.work_permit_state
                            )
                      )
                      AND EXISTS (
                          SELECT 1
                          FROM workflow_configurations wc
                          JOIN work_permit_job_types_v2 wpjt
                              ON wpjt.work_permit_id = wp.id AND wpjt.status = 1
                          JOIN workflow_transitions wt
                              ON wt.configuration_id = wc.id AND wt.status = 1
                          JOIN workflow_transition_actor_rules wtar
                              ON wtar.transition_id = wt.id AND wtar.status = 1
                          JOIN workflow_states ws
                              ON ws.id = wt.from_state_id AND ws.status = 1
                          WHERE wc.organisation_id = @OrgId
                            AND wc.module_id = @ModuleId
                            AND wc.status = 1
                            AND (
                                (ws.type_id IS NOT NULL AND ws.type_id = wp.work_permit_state_type_id)
                                OR ws.state_name = wp.work_permit_state
                            )
                            AND (
                                EXISTS (
                                    SELECT 1 FROM workflow_configuration_discriminators wcd_scope
                                    WHERE wcd_scope.configuration_id = wc.id
                                      AND wcd_scope.dimension_key = 'CategoryTypeId'
                                      AND wcd_scope.dimension_value = CAST(wpjt.category_id AS CHAR)
                                      AND wcd_scope.status = 1
                                )
                                OR (
                                    NOT EXISTS (
                                        SELECT 1 FROM workflow_configuration_discriminators wcd_scope
                                        WHERE wcd_scope.configuration_id = wc.id
                                          AND wcd_scope.dimension_key = 'CategoryTypeId'
                                          AND wcd_scope.status = 1
                                    )
                                    AND NOT EXISTS (
                                        SELECT 1 FROM workflow_configurations wc2
                                        JOIN workflow_configuration_discriminators wcd2
                                            ON wcd2.configuration_id = wc2.id AND wcd2.status = 1
                                        WHERE wc2.organisation_id = @OrgId AND wc2.module_id = @ModuleId AND wc2.status = 1
                                          AND wcd2.dimension_key = 'CategoryTypeId'
                                          AND wcd2.dimension_value = CAST(wpjt.category_id AS CHAR)
                                    )
                                )
                            )
                            AND (
                                (wtar.actor_type = @ActorTypeRole AND wtar.role_id IN (
                                    SELECT mimeto_role_id FROM user_mimeto_role
                                    WHERE user_id = @CurrentUserId AND org_id = @OrgId
                                ) AND EXISTS (
                                    SELECT 1 FROM incident_sites isite
                                    WHERE isite.user_id = @CurrentUserId
                                      AND isite.incident_location_id = wp.site_id
                                ))
                                OR (wtar.actor_type = @ActorTypeUser AND wtar.user_id = @CurrentUserId)
                                OR (
                                    wtar.actor_type = @ActorTypeDynamic
                                    AND wtar.dynamic_actor_key IS NOT NULL
                                    AND EXISTS (
                                        SELECT 1 FROM JSON_TABLE(
                                            IFNULL(wpc.checks, '{""Sections"":[]}'),
                                            '$.Sections[*].Checks[*]' COLUMNS (
                                                actor_key   VARCHAR(100) PATH '$.CheckConfiguration.ModuleAssociationConfiguration.actorKey',
                                                is_actor    TINYINT      PATH '$.CheckConfiguration.ModuleAssociationConfiguration.isActorContextIdentifier',
                                                user_id_val INT          PATH '$.Value'
                                            )
                                        ) AS actor_jt
                                        WHERE actor_jt.actor_key = wtar.dynamic_actor_key
                                          AND actor_jt.is_actor = 1
                                          AND actor_jt.user_id_val = @CurrentUserId
                                    )
                                )
                            )
                            AND (
                                wtar.stage_order = 1
                                OR EXISTS (
                                    SELECT 1
                                    FROM JSON_TABLE(
                                        IFNULL(wpc.action_checks, '{""ActionsTaken"":[]}'),
                                        '$.ActionsTaken[*]' COLUMNS (
                                            ord              FOR ORDINALITY,
                                            jt_action_type   VARCHAR(50) PATH '$.ActionType',
                                            jt_transition_id INT         PATH '$.TransitionId',
                                            jt_stage_order   INT         PATH '$.StageOrder'
                                        )
                                    ) AS jt
                                    WHERE jt.jt_action_type IS NOT NULL
                                      AND jt.jt_transition_id = wt.id
                                      AND jt.jt_stage_order = wtar.stage_order - 1
                                      AND {CURRENT_VISIT_JT}
                                )
                            )
                            AND NOT EXISTS (
                                SELECT 1
                                FROM JSON_TABLE(
                                    IFNULL(wpc.action_checks, '{""ActionsTaken"":[]}'),
                                    '$.ActionsTaken[*]' COLUMNS (
                                        ord              FOR ORDINALITY,
                                        jt_action_type   VARCHAR(50) PATH '$.ActionType',
                                        jt_transition_id INT         PATH '$.TransitionId',
                                        jt_stage_order   INT         PATH '$.StageOrder'
                                    )
                                ) AS jt_done
                                WHERE jt_done.jt_action_type IS NOT NULL
                                  AND jt_done.jt_transition_id = wt.id
                                  AND jt_done.jt_stage_order = wtar.stage_order
                                  AND {CURRENT_VISIT_DONE_JT}
                            )
                      )
                      AND NOT EXISTS (
                          SELECT 1 FROM JSON_TABLE(
                              IFNULL(wpc.action_checks, '{""ActionsTaken"":[]}'),
                              '$.ActionsTaken[*]' COLUMNS (
                                  ord            FOR ORDINALITY,
                                  acted_user_id  INT         PATH '$.UserId',
                                  acted_type     VARCHAR(50) PATH '$.ActionType'
                              )
                          ) AS mine_jt
                          WHERE mine_jt.acted_user_id = @CurrentUserId
                            AND mine_jt.acted_type IS NOT NULL
                            AND {CURRENT_VISIT_MINE_JT}
                      );"
                        .Replace("{CURRENT_VISIT_JT}", CurrentStateVisitCondition("wpc", "wp", "jt"))
                        .Replace("{CURRENT_VISIT_DONE_JT}", CurrentStateVisitCondition("wpc", "wp", "jt_done"))
                        .Replace("{CURRENT_VISIT_MINE_JT}", CurrentStateVisitCondition("wpc", "wp", "mine_jt"));
                
                // The three placeholders are replaced before the connection opens. Each receives
                // the current-visit condition bound to a different JSON_TABLE alias (jt, jt_done,
                // mine_jt), and each of those tables declares the ord FOR ORDINALITY column the
                // condition compares against. A new placeholder added to the SQL needs its own
                // Replace call here; otherwise MySQL receives the literal braces.
                isOpened = OpenConnection();
                // Trace for one transition with a stage-1 role rule and a stage-2 user rule. With
                // no ActionsTaken in the current visit, members of the role who are assigned to
                // the permit's site are pending. After a stage-1 entry for that transition, stage
                // 1 counts as done and drops out, and the stage-2 user becomes pending unless that
                // user already acted in this visit. The role branch checks site assignment through
                // incident_sites, whereas show-own checks organisation membership.
                return _conn.Query<int>(query, new
                {
                    OrgId = orgId,
                    ModuleId = moduleId,
                    CurrentUserId = currentUserId,
                    ActorTypeRole = (int)ActorType.Role,
                    ActorTypeUser = (int)ActorType.User,
                    ActorTypeDynamic = (int)ActorType.DynamicActor
                }).ToList();
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Builds a comma-joined, alphabetical, de-duplicated list of actor names for each permit.
        /// Names come from role actors (actor_type 1), named users (2) and dynamic actors resolved
        /// from the checks JSON (3). Permits with no pending actor are not keys in the result.
        /// </summary>
        public Dictionary<int, string> GetPendingWithNames(int orgId, int moduleId, List<int> entityIds)
        {
            // Null or empty entityIds returns an empty dictionary without opening the connection.
            if (entityIds == null || !entityIds.Any()) return new Dictionary<int, string>();
            var isOpened = false;
            try
            {
                // Pending-with names are collected from role actors, named user
                // actors and dynamic actors resolved from the permit's checks.
                const string baseJoin = @"
                    LEFT JOIN work_permit_checks_v2 c ON c.work_permit_id = e.id AND c.status = 1
                    JOIN work_permit_job_types_v2 wpjt ON wpjt.work_permit_id = e.id AND wpjt.status = 1
                    JOIN workflow_configurations wc
                        ON wc.organisation_id = @OrgId AND wc.module_id = @ModuleId AND wc.status = 1
                        AND (
                            EXISTS (
                                SELECT 1 FROM workflow_configuration_discriminators wcd_scope
                                WHERE wcd_scope.configuration_id = wc.id
                                  AND wcd_scope.dimension_key = 'CategoryTypeId'
                                  AND wcd_scope.dimension_value = CAST(wpjt.category_id AS CHAR)
                                  AND wcd_scope.status = 1
                            )
                            OR (
                                NOT EXISTS (
                                    SELECT 1 FROM workflow_configuration_discriminators wcd_scope
                                    WHERE wcd_scope.configuration_id = wc.id
                                      AND wcd_scope.dimension_key = 'CategoryTypeId'
                                      AND wcd_scope.status = 1
                                )
                                AND NOT EXISTS (
                                    SELECT 1 FROM workflow_configurations wc2
                                    JOIN workflow_configuration_discriminators wcd2
                                        ON wcd2.configuration_id = wc2.id AND wcd2.status = 1
                                    WHERE wc2.organisation_id = @OrgId AND wc2.module_id = @ModuleId AND wc2.status = 1
                                      AND wcd2.dimension_key = 'CategoryTypeId'
                                      AND wcd2.dimension_value = CAST(wpjt.category_id AS CHAR)
                                )
                            )
                        )
                    JOIN workflow_states ws ON ws.configuration_id = wc.id AND ws.status = 1
                        AND (
                            (ws.type_id IS NOT NULL AND ws.type_id = e.work_permit_state_type_id)
                            OR ws.state_name = e.work_permit_state
                        )
                    JOIN workflow_transitions wt
                        ON wt.configuration_id = wc.id AND wt.from_state_id = ws.id AND wt.status = 1";

                // Visit-aware gates used by all three name queries:
                //   - stage_order>1 actors need an entry for the previous stage on
                //     this transition within the current visit.
                //   - actors whose stage already has an entry on this transition
                //     within the current visit are left out.
                var visitGateClauses = @"
                    AND (
                        wtar.stage_order = 1
                        OR EXISTS (
                            SELECT 1 FROM JSON_TABLE(
                                IFNULL(c.action_checks, '{""ActionsTaken"":[]}'),
                                '$.ActionsTaken[*]' COLUMNS (
                                    ord        FOR ORDINALITY,
                                    prev_stage INT PATH '$.StageOrder',
                                    prev_tid   INT PATH '$.TransitionId'
                                )
                            ) AS prev_jt
                            WHERE prev_jt.prev_stage = wtar.stage_order - 1
                              AND prev_jt.prev_tid   = wt.id
                              AND " + CurrentStateVisitCondition("c", "e", "prev_jt") + @"
                        )
                    )
                    AND NOT EXISTS (
                        SELECT 1 FROM JSON_TABLE(
                            IFNULL(c.action_checks, '{""ActionsTaken"":[]}'),
                            '$.ActionsTaken[*]' COLUMNS (
                                ord        FOR ORDINALITY,
                                done_stage INT PATH '$.StageOrder',
                                done_tid   INT PATH '$.TransitionId'
                            )
                        ) AS done_jt
                        WHERE done_jt.done_stage = wtar.stage_order
                          AND done_jt.done_tid   = wt.id
                          AND " + CurrentStateVisitCondition("c", "e", "done_jt") + @"
                    )";

                // The WHERE clause goes after the actor joins and before visitGateClauses, whose
                // text begins with AND. Each of the three queries must keep the order: base joins,
                // actor join, WHERE, gates.
                const string whereClause = @"
                    WHERE e.id IN @EntityIds
                      AND e.organisation_id = @OrgId
                      AND e.status = 1";

                // Role actors contribute the role's name, not the names of users who hold the
                // role. No site or membership test is made, so a role is listed even when no user
                // currently holds it.
                var nameQuery = @"
                    SELECT e.id AS EntityId, ar.name AS display_name
                    FROM work_permits_v2 e" + baseJoin + @"
                    JOIN workflow_transition_actor_rules wtar
                        ON wtar.transition_id = wt.id AND wtar.status = 1 AND wtar.actor_type = 1
                    JOIN mimeto_roles ar ON ar.id = wtar.role_id AND ar.status = 1" + whereClause + visitGateClauses;

                // Named-user actors are listed only while the user is active and an active member
                // of the organisation, so a user removed from the organisation stops appearing
                // here.
                var staticActorQuery = @"
                    SELECT e.id AS EntityId, u.display_name
                    FROM work_permits_v2 e" + baseJoin + @"
                    JOIN workflow_transition_actor_rules wtar
                        ON wtar.transition_id = wt.id AND wtar.status = 1 AND wtar.actor_type = 2
                    JOIN users u ON u.id = wtar.user_id AND u.status = 1
                    JOIN user_organisation uorg
                        ON uorg.user_id = u.id AND uorg.organisation_id = @OrgId AND uorg.status = 1" + whereClause + visitGateClauses;

                // A dynamic actor resolves to the user whose id is the scalar Value of a check
                // marked as the actor context for that actor key. The same organisation-membership
                // test as for named users applies. Several such checks for one key can yield
                // several names.
                var dynamicActorQuery = @"
                    SELECT e.id AS EntityId, u.display_name
                    FROM work_permits_v2 e" + baseJoin + @"
                    JOIN workflow_transition_actor_rules wtar
                        ON wtar.transition_id = wt.id AND wtar.status = 1 AND wtar.actor_type = 3
                        AND wtar.dynamic_actor_key IS NOT NULL
                    JOIN JSON_TABLE(
                        IFNULL(c.checks, '{""Sections"":[]}'),
                        '$.Sections[*].Checks[*]' COLUMNS (
                            actor_key   VARCHAR(100) PATH '$.CheckConfiguration.ModuleAssociationConfiguration.actorKey',
                            is_actor    TINYINT      PATH '$.CheckConfiguration.ModuleAssociationConfiguration.isActorContextIdentifier',
                            user_id_val INT          PATH '$.Value'
                        )
                    ) AS actor_jt ON actor_jt.actor_key = wtar.dynamic_actor_key
                        AND actor_jt.is_actor = 1
                        AND actor_jt.user_id_val IS NOT NULL
                    JOIN users u ON u.id = actor_jt.user_id_val AND u.status = 1
                    JOIN user_organisation uorg
                        ON uorg.user_id = u.id AND uorg.organisation_id = @OrgId AND uorg.status = 1" + whereClause + visitGateClauses;

                // UNION ALL keeps duplicates across the three sources. The DISTINCT inside
                // GROUP_CONCAT then collapses a name that shows up as both a role and a user, or
                // under several categories. GROUP_CONCAT output is limited by the server's
                // group_concat_max_len, so a long list can come back truncated.
                var query = @"
                    SELECT EntityId,
                        GROUP_CONCAT(DISTINCT display_name ORDER BY display_name SEPARATOR ', ') AS PendingWith
                    FROM (
                        " + nameQuery + @"
                        UNION ALL
                        " + staticActorQuery + @"
                        UNION ALL
                        " + dynamicActorQuery + @"
                    ) AS all_actors
                    GROUP BY EntityId";

                isOpened = OpenConnection();
                // The untyped Query returns dynamic rows, and EntityId and PendingWith are read
                // through the outer SELECT's aliases.
                var results = _conn.Query(query, new
                {
                    OrgId = orgId,
                    ModuleId = moduleId,
                    EntityIds = entityIds
                });
                // GROUP BY EntityId makes every key unique, so ToDictionary never throws on a
                // duplicate.
                return results.ToDictionary(r => (int)r.EntityId, r => (string)r.PendingWith);
            }
            finally { CloseConnection(isOpened); }
        }

        // Fills the CurrentStateVisitConditionTemplate placeholders with the
        // given checks, permit and ActionsTaken entry aliases.
        private static string CurrentStateVisitCondition(string checksAlias, string permitAlias, string entryAlias)
        {
            // Example: ActionsTaken holds states Draft, Review, Draft, Review at ord 1 to 4, and
            // the permit is in Review. For entry 2, the later entries include Draft at ord 3, so
            // NOT EXISTS is false and the entry belongs to an earlier visit. For entry 4, only the
            // entry itself remains and it matches, so it is current. Because <=> is null-safe, an
            // entry without StateName never matches a permit that has a state, which ends the
            // current visit for that entry and every entry before it.
            return CurrentStateVisitConditionTemplate
                .Replace("{CHECKS}", checksAlias)
                .Replace("{PERMIT}", permitAlias)
                .Replace("{ENTRY}", entryAlias);
        }

        /// <summary>
        /// Private row shape for GetNextStatusNames; Dapper fills it from the outer query's
        /// EntityId and NextStatus column aliases.
        /// </summary>
        private class WorkPermitV2NextStatusRow
        {
            public int EntityId { get; set; }
            public string NextStatus { get; set; }
        }

        /// <summary>
        /// Returns each permit's possible next state names, based on active transitions out of its
        /// current state in the configurations that apply to its categories. Permits with no
        /// outgoing named state are left out of the dictionary.
        /// </summary>
        public Dictionary<int, string> GetNextStatusNames(int orgId, int moduleId, List<int> entityIds)
        {
            // Null or empty entityIds returns an empty dictionary with no query.
            if (entityIds == null || !entityIds.Any()) return new Dictionary<int, string>();
            var isOpened = false;
            try
            {
                // The inner query groups on permit and target state name, so a state reached by
                // several transitions or categories appears once. MIN(wt.id) gives it a stable
                // position. The outer query joins the names with '/' in that transition-id order.
                // For example, transitions 12→Approved, 9→Rejected and 15→Approved produce
                // "Rejected/Approved".
                const string query = @"
                    SELECT EntityId,
                        GROUP_CONCAT(
                            NextStatus
                            ORDER BY FirstTransitionId
                            SEPARATOR '/') AS NextStatus
                    FROM (
                        SELECT
                            e.id AS EntityId,
                            ws_to.state_name AS NextStatus,
                            MIN(wt.id) AS FirstTransitionId
                        FROM work_permits_v2 e
                        JOIN work_permit_job_types_v2 wpjt
                            ON wpjt.work_permit_id = e.id
                            AND wpjt.status = 1
                        JOIN workflow_configurations wc
                            ON wc.organisation_id = @OrgId
                            AND wc.module_id = @ModuleId
                            AND wc.status = 1
                            AND (
                                EXISTS (
                                    SELECT 1 FROM workflow_configuration_discriminators wcd_scope
                                    WHERE wcd_scope.configuration_id = wc.id
                                      AND wcd_scope.dimension_key = 'CategoryTypeId'
                                      AND wcd_scope.dimension_value = CAST(wpjt.category_id AS CHAR)
                                      AND wcd_scope.status = 1
                                )
                                OR (
                                    NOT EXISTS (
                                        SELECT 1 FROM workflow_configuration_discriminators wcd_scope
                                        WHERE wcd_scope.configuration_id = wc.id
                                          AND wcd_scope.dimension_key = 'CategoryTypeId'
                                          AND wcd_scope.status = 1
                                    )
                                    AND NOT EXISTS (
                                        SELECT 1 FROM workflow_configurations wc2
                                        JOIN workflow_configuration_discriminators wcd2
                                            ON wcd2.configuration_id = wc2.id
                                            AND wcd2.status = 1
                                        WHERE wc2.organisation_id = @OrgId
                                          AND wc2.module_id = @ModuleId
                                          AND wc2.status = 1
                                          AND wcd2.dimension_key = 'CategoryTypeId'
                                          AND wcd2.dimension_value = CAST(wpjt.category_id AS CHAR)
                                    )
                                )
                            )
                        JOIN workflow_states ws
                            ON ws.configuration_id = wc.id
                            AND ws.status = 1
                            AND (
                                (ws.type_id IS NOT NULL AND ws.type_id = e.work_permit_state_type_id)
                                OR ws.state_name = e.work_permit_state
                            )
                        JOIN workflow_transitions wt
                            ON wt.configuration_id = wc.id
                            AND wt.from_state_id = ws.id
                            AND wt.status = 1
                        JOIN workflow_states ws_to
                            ON ws_to.id = wt.to_state_id
                            AND ws_to.status = 1
                        WHERE e.id IN @EntityIds
                          AND e.organisation_id = @OrgId
                          AND e.status = 1
                          AND ws_to.state_name IS NOT NULL
                          AND ws_to.state_name <> ''
                        GROUP BY e.id, ws_to.state_name
                    ) unique_next
                    GROUP BY EntityId";

                isOpened = OpenConnection();
                var results = _conn.Query<WorkPermitV2NextStatusRow>(query,
                    new { OrgId = orgId, ModuleId = moduleId, EntityIds = entityIds });
                // The outer GROUP BY gives each permit one row, so keys are unique. For a permit
                // with many next states, NextStatus can be cut short by the server's GROUP_CONCAT
                // length limit.
                return results.ToDictionary(
                    x => x.EntityId,
                    x => x.NextStatus);
            }
            finally { CloseConnection(isOpened); }
        }
    }
}

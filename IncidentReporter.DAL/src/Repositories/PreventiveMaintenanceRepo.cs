/*
 * Reads and writes preventive maintenance records and their checks rows in MySQL through Dapper,
 * and every query takes the organisation id. Deleting a record sets its status to inactive instead
 * of removing the row, and the reads that filter on active status then skip it. The list and count
 * methods build SQL in a StringBuilder next to a DynamicParameters bag. Each optional clause they
 * append names a parameter that has to be added under the same name. Write methods take an
 * optional transaction: without one they open and close the connection themselves, and with one
 * they leave the caller's connection as it is, so several writes can commit together.
 */
using Dapper;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
using IncidentReporter.DAL.Models.DTOs.PreventiveMaintenance;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// Builds on BaseRepo's shared _conn. Each public method wraps its work between OpenConnection
    /// and a CloseConnection in a finally block, and passes along the flag that OpenConnection
    /// returned.
    /// </summary>
    public class PreventiveMaintenanceRepo : BaseRepo
    {
        /// <summary>
        /// Both constructors pass straight through to BaseRepo. The second lets several
        /// repositories work on one MySqlConnection, as the TaltetorRepo(_conn) calls below do with
        /// this one.
        /// </summary>
        public PreventiveMaintenanceRepo(string connectionString) : base(connectionString) { }
        public PreventiveMaintenanceRepo(MySqlConnection conn) : base(conn) { }
        /// <summary>
        /// Returns true only when an active category row with this id exists for the organisation
        /// and module. COUNT(1) always yields a row, so the scalar is 0 rather than null when
        /// nothing matches.
        /// </summary>
        public async Task<bool> IsValidMaintenanceCategoryIdAsync(int orgId, int categoryId, int moduleId)
        {
            // Ids of zero or below are rejected before any connection is opened, so a default or
            // missing id costs no database round trip.
            if (categoryId <= 0)
            {
                return false;
            }

            // Declared outside the try so the finally block can pass whatever OpenConnection
            // returned to CloseConnection, even when the query throws. The same pattern repeats in
            // every method below.
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();

                const string query = @"
                    SELECT COUNT(1)
                    FROM category_configurations
                    WHERE organisation_id = @OrgId
                      AND status = @Status
                      AND module_id = @ModuleId
                      AND id = @CategoryId;";

                var result = await _conn.ExecuteScalarAsync<int>(query, new
                {
                    OrgId = orgId,
                    Status = RecordStatus.Active,
                    ModuleId = moduleId,
                    CategoryId = categoryId
                }).ConfigureAwait(false);

                return result > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the short_code of an active category for the organisation and module.
        /// QueryFirstOrDefaultAsync&lt;string&gt; yields null when no such row exists.
        /// </summary>
        public async Task<string> GetMaintenanceCategoryShortCodeByIdAsync(int orgId, int categoryId, int moduleId)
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
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Collects every uid in the organisation whatever its status, so uids of soft-deleted
        /// records are included too. The list is empty rather than null when none exist.
        /// </summary>
        public async Task<List<string>> GetExistingPreventiveMaintenanceUidsAsync(int orgId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();

                const string query = @"
                    SELECT uid
                    FROM preventive_maintenance
                    WHERE organisation_id = @OrgId;";

                var result = await _conn.QueryAsync<string>(query, new { OrgId = orgId }).ConfigureAwait(false);
                // ToList copies the rows into a List before the finally block closes the
                // connection.
                return result.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Inserts one record and returns its new auto-increment id, read by SELECT
        /// LAST_INSERT_ID() in the same command on the same connection. Values bind from the dbo's
        /// properties by name, so renaming a property breaks the matching @ parameter.
        /// </summary>
        public async Task<int> InsertPreventiveMaintenanceAsync(PreventiveMaintenanceDbo maintenance, IDbTransaction tx = null)
        {
            var isOpened = false;
            try
            {
                // With a transaction the caller owns the connection, so it is neither opened here
                // nor closed in the finally block, and the caller's connection is used in whatever
                // state it is.
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                const string query = @"
                    INSERT INTO preventive_maintenance
                        (uid, organisation_id, site_id, category_id, due_date,
                         maintenance_state,
                         maintenance_state_type_id, created_on, modified_on,
                         created_by, modified_by, status)
                    VALUES
                        (@Uid, @OrganisationId, @SiteId, @CategoryId, @DueDate,
                         @MaintenanceState,
                         @MaintenanceStateTypeId, @CreatedOn, @ModifiedOn,
                         @CreatedBy, @ModifiedBy, @Status);
                    SELECT LAST_INSERT_ID();";

                // Passing tx makes the insert part of the caller's transaction. When tx is null,
                // Dapper runs the command without one.
                return await _conn.ExecuteScalarAsync<int>(query, maintenance, tx).ConfigureAwait(false);
            }
            finally
            {
                if (tx == null)
                {
                    CloseConnection(isOpened);
                }
            }
        }

        /// <summary>
        /// Returns the affected-row count, and 0 means no row matched the id, the organisation and
        /// the dbo's Status. The uid, organisation, status and created_* columns are never changed
        /// here.
        /// </summary>
        public async Task<int> UpdatePreventiveMaintenanceAsync(PreventiveMaintenanceDbo maintenance, IDbTransaction tx = null)
        {
            var isOpened = false;
            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                // The status condition uses the dbo's own Status. A dbo loaded through
                // GetPreventiveMaintenanceByIdAsync, which only returns active rows, therefore
                // updates nothing if the row was soft-deleted in the meantime.
                const string query = @"
                    UPDATE preventive_maintenance
                    SET site_id = @SiteId,
                        category_id = @CategoryId,
                        due_date = @DueDate,
                        maintenance_state = @MaintenanceState,
                        maintenance_state_type_id = @MaintenanceStateTypeId,
                        modified_on = @ModifiedOn,
                        modified_by = @ModifiedBy
                    WHERE id = @Id
                      AND organisation_id = @OrganisationId
                      AND status = @Status;";

                // ExecuteAsync returns the number of affected rows, not an id.
                return await _conn.ExecuteAsync(query, maintenance, tx).ConfigureAwait(false);
            }
            finally
            {
                if (tx == null)
                {
                    CloseConnection(isOpened);
                }
            }
        }

        /// <summary>
        /// Columns are aliased to the dbo's property names so Dapper can map them. Returns null
        /// when the id is absent, belongs to another organisation or is inactive.
        /// </summary>
        public async Task<PreventiveMaintenanceDbo> GetPreventiveMaintenanceByIdAsync(int orgId, int maintenanceId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();

                const string query = @"
                    SELECT id as Id,
                           uid as Uid,
                           organisation_id as OrganisationId,
                           site_id as SiteId,
                           category_id as CategoryId,
                           due_date as DueDate,
                           maintenance_state as MaintenanceState,
                           maintenance_state_type_id as MaintenanceStateTypeId,
                           created_on as CreatedOn,
                           modified_on as ModifiedOn,
                           created_by as CreatedBy,
                           modified_by as ModifiedBy,
                           status as Status
                    FROM preventive_maintenance
                    WHERE id = @MaintenanceId
                      AND organisation_id = @OrgId
                      AND status = @Status
                    LIMIT 1;";

                var preventiveMaintenance = await _conn.QueryFirstOrDefaultAsync<PreventiveMaintenanceDbo>(query, new
                {
                    MaintenanceId = maintenanceId,
                    OrgId = orgId,
                    Status = RecordStatus.Active
                }).ConfigureAwait(false);
                return preventiveMaintenance;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Fetches one record with its joined site, category and user names and its checks columns.
        /// It reuses the list's base query, so the detail and list rows have the same shape.
        /// </summary>
        public async Task<BasePreventiveMaintenanceResponseDto> GetPreventiveMaintenanceDetailsByIdAsync(int orgId, int maintenanceId)
        {
            var isOpened = false;
            try
            {
                // The module id fills @SourceModuleId in CreateBaseParameters. The lookup runs on
                // the shared _conn before this method calls OpenConnection.
                var mimetoModuleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Preventive Maintenance");

                var queryBuilder = BuildPreventiveMaintenanceBaseQuery();
                // Appended straight after the base WHERE, so the id check is ANDed with the
                // organisation and active-status conditions. LIMIT 1 keeps a single row even if
                // the checks join matches more than one.
                queryBuilder.Append(" AND pm.id = @MaintenanceId LIMIT 1;");

                var parameters = CreateBaseParameters(orgId, mimetoModuleId);
                parameters.Add("@MaintenanceId", maintenanceId);

                // The connection is opened only after the SQL and parameters are fully assembled,
                // right before the query runs.
                isOpened = OpenConnection();
                return await _conn.QueryFirstOrDefaultAsync<BasePreventiveMaintenanceResponseDto>(queryBuilder.ToString(), parameters).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Follows the same transaction rules as InsertPreventiveMaintenanceAsync and returns the
        /// new checks row id. The row is tied to its record only through MaintenanceId, so in a
        /// create flow the record insert comes first to supply that id.
        /// </summary>
        public async Task<int> InsertPreventiveMaintenanceChecksAsync(PreventiveMaintenanceChecksDbo checks, IDbTransaction tx = null)
        {
            var isOpened = false;
            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                const string query = @"
                    INSERT INTO preventive_maintenance_checks
                        (maintenance_id, organisation_id, checks, action_checks, list_page_checks, created_on, modified_on,
                         created_by, modified_by, status)
                    VALUES
                        (@MaintenanceId, @OrganisationId, @Checks, @ActionChecks, @ListPageChecks, @CreatedOn, @ModifiedOn,
                         @CreatedBy, @ModifiedBy, @Status);
                    SELECT LAST_INSERT_ID();";

                return await _conn.ExecuteScalarAsync<int>(query, checks, tx).ConfigureAwait(false);
            }
            finally
            {
                if (tx == null)
                {
                    CloseConnection(isOpened);
                }
            }
        }

        /// <summary>
        /// Matches on maintenance id, organisation and the dbo's Status rather than on the checks
        /// row's own id, so every matching checks row of that record is overwritten. Returns the
        /// affected-row count, which is 0 when none matched.
        /// </summary>
        public async Task<int> UpdatePreventiveMaintenanceChecksAsync(PreventiveMaintenanceChecksDbo checks, IDbTransaction tx = null)
        {
            var isOpened = false;
            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                const string query = @"
                    UPDATE preventive_maintenance_checks
                    SET checks = @Checks,
                        action_checks = @ActionChecks,
                        list_page_checks = @ListPageChecks,
                        modified_on = @ModifiedOn,
                        modified_by = @ModifiedBy
                    WHERE maintenance_id = @MaintenanceId
                      AND organisation_id = @OrganisationId
                      AND status = @Status;";

                return await _conn.ExecuteAsync(query, checks, tx).ConfigureAwait(false);
            }
            finally
            {
                if (tx == null)
                {
                    CloseConnection(isOpened);
                }
            }
        }

        /// <summary>
        /// Returns only the checks column as a raw string, or null when there is no active checks
        /// row. The action and list-page columns are read by
        /// GetPreventiveMaintenanceChecksRecordByIdAsync instead.
        /// </summary>
        public async Task<string> GetPreventiveMaintenanceChecksByIdAsync(int orgId, int maintenanceId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();

                const string query = @"
                    SELECT checks
                    FROM preventive_maintenance_checks
                    WHERE maintenance_id = @MaintenanceId
                      AND organisation_id = @OrgId
                      AND status = @Status
                    LIMIT 1;";

                var checksString = await _conn.QueryFirstOrDefaultAsync<string>(query, new
                {
                    MaintenanceId = maintenanceId,
                    OrgId = orgId,
                    Status = RecordStatus.Active
                }).ConfigureAwait(false);
                return checksString;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Only the three checks columns are selected, so the returned dbo's ids, audit fields and
        /// status stay at their defaults. Returns null when no active row exists.
        /// </summary>
        public async Task<PreventiveMaintenanceChecksDbo> GetPreventiveMaintenanceChecksRecordByIdAsync(int orgId, int maintenanceId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();

                const string query = @"
                    SELECT
                        checks AS Checks,
                        action_checks AS ActionChecks,
                        list_page_checks AS ListPageChecks
                    FROM preventive_maintenance_checks
                    WHERE maintenance_id = @MaintenanceId
                      AND organisation_id = @OrgId
                      AND status = @Status
                    LIMIT 1;";

                var record = await _conn.QueryFirstOrDefaultAsync<PreventiveMaintenanceChecksDbo>(query, new
                {
                    MaintenanceId = maintenanceId,
                    OrgId = orgId,
                    Status = RecordStatus.Active
                }).ConfigureAwait(false);
                return record;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Soft delete: the row stays and its status becomes Inactive, after which the
        /// active-status reads in this class no longer return it. The WHERE has no status
        /// condition, so calling it on an already inactive row still matches and refreshes the
        /// modified fields. The checks row is not touched.
        /// </summary>
        public async Task<int> DeletePreventiveMaintenanceAsync(int orgId, int maintenanceId, int userId, IDbTransaction tx = null)
        {
            var isOpened = false;
            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                const string query = @"
                    UPDATE preventive_maintenance
                    SET status = @Status,
                        modified_by = @ModifiedBy,
                        modified_on = @ModifiedOn
                    WHERE id = @MaintenanceId
                      AND organisation_id = @OrgId;";

                var result = await _conn.ExecuteAsync(query, new
                {
                    Status = RecordStatus.Inactive,
                    ModifiedBy = userId,
                    ModifiedOn = DateTime.UtcNow,
                    MaintenanceId = maintenanceId,
                    OrgId = orgId
                }, tx).ConfigureAwait(false);
                return result;
            }
            finally
            {
                if (tx == null)
                {
                    CloseConnection(isOpened);
                }
            }
        }

        /// <summary>
        /// Builds the list SQL in three stages on one StringBuilder: the base SELECT, then the
        /// filter clauses ending in ORDER BY, then LIMIT/OFFSET. The order matters because MySQL
        /// requires LIMIT to come after ORDER BY.
        /// </summary>
        public async Task<List<BasePreventiveMaintenanceResponseDto>> GetPreventiveMaintenanceListAsync(int orgId,
            PreventiveMaintenanceFilterParamDto filter)
        {
            var isOpened = false;
            try
            {
                // A null filter is replaced with a new instance so the helper methods can read its
                // properties without null checks.
                filter = filter ?? new PreventiveMaintenanceFilterParamDto();
                var mimetoModuleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Preventive Maintenance");

                var queryBuilder = BuildPreventiveMaintenanceBaseQuery();
                var parameters = CreateBaseParameters(orgId, mimetoModuleId);

                ApplyPreventiveMaintenanceFilters(queryBuilder, parameters, filter);
                ApplyPagination(queryBuilder, parameters, filter);

                // The connection is opened only once the SQL text is complete, right before the
                // query executes.
                isOpened = OpenConnection();
                var result = await _conn.QueryAsync<BasePreventiveMaintenanceResponseDto>(queryBuilder.ToString(), parameters).ConfigureAwait(false);
                return result.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Synchronous, unlike the other public methods. It gives the shared
        /// PendingWithMeQueryHelper this module's table and column names so the helper's generic
        /// lookup runs against preventive_maintenance and its checks table.
        /// </summary>
        public List<int> GetPendingWithMePreventiveMaintenanceIds(int orgId, int moduleId, int currentUserId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return PendingWithMeQueryHelper.GetPendingWithMeEntityIds(
                    _conn,
                    orgId,
                    moduleId,
                    currentUserId,
                    "preventive_maintenance",
                    "preventive_maintenance_checks",
                    "maintenance_id",
                    "maintenance_state",
                    "maintenance_state_type_id",
                    "category_id",
                    "created_by");
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        #region Private Helper Methods

        /// <summary>
        /// Shared SELECT for the list and detail reads. Every join is LEFT, so a record whose site,
        /// category or user is missing or inactive still appears, with null names; MySQL's CONCAT
        /// returns null if either name part is null. The text ends inside the WHERE with no
        /// semicolon, so callers can append AND clauses, ORDER BY and LIMIT.
        /// </summary>
        private static StringBuilder BuildPreventiveMaintenanceBaseQuery()
        {
            return new StringBuilder(@"
                    SELECT pm.id as Id,
                           pm.uid as Uid,
                           pm.organisation_id as OrganisationId,
                           pm.site_id as SiteId,
                           l.location_name as SiteName,
                           pm.category_id as CategoryId,
                           cc.name as CategoryName,
                           pm.due_date as DueDate,
                           pm.maintenance_state as MaintenanceState,
                           pm.maintenance_state_type_id as MaintenanceStateTypeId,
                           pm.created_on as CreatedOn,
                           pm.modified_on as ModifiedOn,
                           pm.created_by as CreatedBy,
                           CONCAT(cu.first_name, ' ', cu.last_name) as CreatedByName,
                           pm.modified_by as ModifiedBy,
                           CONCAT(mu.first_name, ' ', mu.last_name) as ModifiedByName,
                           pmc.checks AS Checks,
                           pmc.action_checks AS ActionChecks,
                           pmc.list_page_checks AS ListPageChecks
                    FROM preventive_maintenance pm
                    LEFT JOIN incident_locations l ON pm.site_id = l.id AND l.status = @Status
                    LEFT JOIN category_configurations cc ON pm.category_id = cc.id 
                         AND cc.status = @Status
                    LEFT JOIN users cu ON pm.created_by = cu.id AND cu.status = @Status
                    LEFT JOIN users mu ON pm.modified_by = mu.id AND mu.status = @Status
                    LEFT JOIN preventive_maintenance_checks pmc
                        ON pmc.maintenance_id = pm.id
                       AND pmc.organisation_id = @OrgId
                       AND pmc.status = @Status
                    WHERE pm.organisation_id = @OrgId
                      AND pm.status = @Status");
        }

        private static DynamicParameters CreateBaseParameters(int orgId, int sourceModuleId)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@OrgId", orgId);
            parameters.Add("@Status", RecordStatus.Active);
            parameters.Add("@SourceModuleId", sourceModuleId);
            return parameters;
        }

        /// <summary>
        /// Appends one AND clause for each filter that has values, adding the matching parameter
        /// each time, and finishes with ORDER BY. A null or empty list adds nothing, so an empty
        /// CategoryIds means every category, not none. GetPreventiveMaintenanceCountAsync repeats
        /// these clauses without sorting, so any change here needs the same change there to keep
        /// totals and pages consistent.
        /// </summary>
        private static void ApplyPreventiveMaintenanceFilters(StringBuilder queryBuilder, DynamicParameters parameters,
            PreventiveMaintenanceFilterParamDto filter)
        {
            // Category filter
            if (filter.CategoryIds != null && filter.CategoryIds.Any())
            {
                // Dapper expands a list bound to IN @Name into a parenthesised list of separate
                // values. The same holds for every IN clause below.
                queryBuilder.Append(" AND pm.category_id IN @CategoryIds");
                parameters.Add("@CategoryIds", filter.CategoryIds);
            }

            // Site filter
            if (filter.SiteIds != null && filter.SiteIds.Any())
            {
                queryBuilder.Append(" AND pm.site_id IN @SiteIds");
                parameters.Add("@SiteIds", filter.SiteIds);
            }

            // Initiated by filter (created_by)
            if (filter.InitiatedBy != null && filter.InitiatedBy.Any())
            {
                queryBuilder.Append(" AND pm.created_by IN @InitiatedBy");
                parameters.Add("@InitiatedBy", filter.InitiatedBy);
            }

            // State filter
            if (filter.States != null && filter.States.Any())
            {
                queryBuilder.Append(" AND pm.maintenance_state IN @States");
                parameters.Add("@States", filter.States);
            }

            // State type filter
            if (filter.MaintenanceStatusId != null && filter.MaintenanceStatusId.Any())
            {
                queryBuilder.Append(" AND pm.maintenance_state_type_id IN @PreventiveMaintenanceStatusIds");
                parameters.Add("@PreventiveMaintenanceStatusIds", filter.MaintenanceStatusId);
            }

            // Date range filters
            if (filter.FromDate.HasValue)
            {
                // DATE() on both sides compares calendar days only, so each bound includes the
                // whole day whatever time of day the filter value carries.
                queryBuilder.Append(" AND DATE(pm.created_on) >= DATE(@FromDate)");
                parameters.Add("@FromDate", filter.FromDate.Value);
            }

            if (filter.ToDate.HasValue)
            {
                queryBuilder.Append(" AND DATE(pm.created_on) <= DATE(@ToDate)");
                parameters.Add("@ToDate", filter.ToDate.Value);
            }

            // Search term filter
            if (!string.IsNullOrWhiteSpace(filter.SearchTerm))
            {
                // ORs across the uid, site, category, creator name, state and three dates. The
                // dates are formatted as day, abbreviated month name and four-digit year, so a
                // typed month abbreviation matches records created, modified or due in that month.
                // The l, cc and cu aliases come from the base query's joins.
                queryBuilder.Append(@"
                    AND (
                        pm.uid LIKE @SearchTerm
                        OR l.location_name LIKE @SearchTerm
                        OR cc.name LIKE @SearchTerm
                        OR CONCAT(cu.first_name, ' ', cu.last_name) LIKE @SearchTerm
                        OR pm.maintenance_state LIKE @SearchTerm
                        OR DATE_FORMAT(pm.created_on, '%d-%b-%Y') LIKE @SearchTerm
                        OR DATE_FORMAT(pm.modified_on, '%d-%b-%Y') LIKE @SearchTerm
                        OR DATE_FORMAT(pm.due_date, '%d-%b-%Y') LIKE @SearchTerm
                    )");
                // The term is wrapped in % for a contains-match; for example, pump becomes %pump%.
                // Case sensitivity of LIKE follows the column collation.
                parameters.Add("@SearchTerm", $"%{filter.SearchTerm}%");
            }

            // Module Association Filters
            AppendAssociationFilters(queryBuilder, filter.AssociationFilters);
            // Both helpers walk the same list with the same skip condition and index, so the
            // clauses built by one find the parameter names added by the other.
            AddAssociationFilterParameters(parameters, filter.AssociationFilters);

            // Show Pending With Me filter
            if (filter.ShowPendingWithMe)
            {
                // Takes effect only when ShowPendingWithMe is set; otherwise PendingWithMeIds is
                // ignored entirely.
                if (filter.PendingWithMeIds != null && filter.PendingWithMeIds.Any())
                {
                    queryBuilder.Append(" AND pm.id IN @PendingWithMeIds");
                    parameters.Add("@PendingWithMeIds", filter.PendingWithMeIds);
                }
                else
                {
                    // No pending items found for current user, return empty result
                    queryBuilder.Append(" AND 1=0");
                }
            }

            // Sorting
            string sortColumn = GetSortColumn(filter);
            string sortOrder = GetSortOrder(filter);
            // Interpolated rather than parameterized, because ORDER BY cannot take a column name
            // as a parameter. GetSortColumn only returns one of its fixed expressions, and
            // GetSortOrder only returns ASC or DESC.
            queryBuilder.Append($" ORDER BY {sortColumn} {sortOrder}");
        }

        /// <summary>
        /// Adds one EXISTS subquery for each filter that has target ids. Each subquery requires an
        /// active association row from this record to one of those target records in the given
        /// module, through an active primary association config. Several filters combine with AND.
        /// Entries without ids are skipped but keep their index: filters with ids, without ids,
        /// then with ids produce the suffixes _0 and _2.
        /// </summary>
        private static void AppendAssociationFilters(StringBuilder queryBuilder, List<ModuleAssociationFilterDto> associationFilters)
        {
            if (associationFilters == null || !associationFilters.Any())
                return;

            for (int i = 0; i < associationFilters.Count; i++)
            {
                var assocFilter = associationFilters[i];
                if (assocFilter.TargetRecordIds != null && assocFilter.TargetRecordIds.Any())
                {
                    queryBuilder.Append($@"
                    AND EXISTS (
                        SELECT 1
                        FROM module_record_associations mra
                        INNER JOIN org_module_association_configs omac
                            ON mra.association_config_id = omac.id
                        WHERE mra.source_record_id = pm.id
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

        private static void AddAssociationFilterParameters(DynamicParameters parameters, List<ModuleAssociationFilterDto> associationFilters)
        {
            if (associationFilters == null || !associationFilters.Any())
                return;

            for (int i = 0; i < associationFilters.Count; i++)
            {
                var assocFilter = associationFilters[i];
                if (assocFilter.TargetRecordIds != null && assocFilter.TargetRecordIds.Any())
                {
                    parameters.Add($"@TargetModuleId_{i}", assocFilter.TargetModuleId);
                    parameters.Add($"@TargetRecordIds_{i}", assocFilter.TargetRecordIds);
                }
            }
        }

        /// <summary>
        /// Maps the first requested sort field, trimmed and lower-cased, to a fixed SQL expression;
        /// later entries in SortingColumn are ignored. For example, " SiteName " becomes sitename
        /// and sorts by l.location_name, while a null, empty or unknown name falls through to
        /// pm.created_on.
        /// </summary>
        private static string GetSortColumn(PreventiveMaintenanceFilterParamDto filter)
        {
            var sortField = filter.SortingColumn?.FirstOrDefault() ?? string.Empty;
            var normalizedSortField = sortField.Trim().ToLowerInvariant();

            switch (normalizedSortField)
            {
                case "uid":
                    return "pm.uid";
                case "id":
                    return "pm.id";
                case "site":
                case "sitename":
                    return "l.location_name";
                case "category":
                case "categoryname":
                    return "cc.name";
                case "initiatedby":
                case "createdbyname":
                    return "CONCAT(cu.first_name, ' ', cu.last_name)";
                // The status sort key orders by the workflow state column, not by the soft-delete
                // status column.
                case "status":
                    return "pm.maintenance_state";
                case "duedate":
                    return "pm.due_date";
                case "modifiedon":
                    return "pm.modified_on";
                case "createdon":
                default:
                    return "pm.created_on";
            }
        }

        /// <summary>
        /// Sorts ascending only when the first SortingOrder entry equals asc in any letter case. A
        /// null or empty list, or any other value such as ascending, gives DESC.
        /// </summary>
        private static string GetSortOrder(PreventiveMaintenanceFilterParamDto filter)
        {
            return filter.SortingOrder != null &&
                   filter.SortingOrder.Any() &&
                   string.Equals(filter.SortingOrder.First(), "asc", StringComparison.OrdinalIgnoreCase)
                ? "ASC"
                : "DESC";
        }

        /// <summary>
        /// Pages count from 1: page 3 with size 20 gives an offset of (3 - 1) * 20 = 40, so the
        /// first 40 rows are skipped. If either value is missing, no LIMIT is added and the whole
        /// result is returned.
        /// </summary>
        private static void ApplyPagination(StringBuilder queryBuilder, DynamicParameters parameters,
            PreventiveMaintenanceFilterParamDto filter)
        {
            if (filter.PageNumber.HasValue && filter.PageSize.HasValue)
            {
                var offset = (filter.PageNumber.Value - 1) * filter.PageSize.Value;
                queryBuilder.Append(" LIMIT @PageSize OFFSET @Offset");
                parameters.Add("@PageSize", filter.PageSize.Value);
                parameters.Add("@Offset", offset);
            }
        }

        #endregion

        /// <summary>
        /// Counts the rows the list query would return before paging, using its own copy of the
        /// filter clauses without ORDER BY or LIMIT. It keeps only the site, category and creator
        /// joins that the search clause reads; the modifier and checks joins are left out because
        /// none of these clauses use them.
        /// </summary>
        public async Task<int> GetPreventiveMaintenanceCountAsync(int orgId,
            PreventiveMaintenanceFilterParamDto filter)
        {
            var isOpened = false;
            try
            {
                // A null filter is replaced just as in GetPreventiveMaintenanceListAsync, so both
                // methods see the same empty defaults.
                filter = filter ?? new PreventiveMaintenanceFilterParamDto();
                var mimetoModuleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Preventive Maintenance");

                var queryBuilder = new StringBuilder(@"
                    SELECT COUNT(1)
                    FROM preventive_maintenance pm
                    LEFT JOIN incident_locations l ON pm.site_id = l.id AND l.status = @Status
                    LEFT JOIN category_configurations cc ON pm.category_id = cc.id 
                         AND cc.status = @Status
                    LEFT JOIN users cu ON pm.created_by = cu.id AND cu.status = @Status
                    WHERE pm.organisation_id = @OrgId
                      AND pm.status = @Status");
                var parameters = new DynamicParameters();
                parameters.Add("@OrgId", orgId);
                parameters.Add("@Status", RecordStatus.Active);
                // @SourceModuleId is registered here too because the association EXISTS subqueries
                // reference it.
                parameters.Add("@SourceModuleId", mimetoModuleId);

                if (filter.CategoryIds != null && filter.CategoryIds.Any())
                {
                    queryBuilder.Append(" AND pm.category_id IN @CategoryIds");
                    parameters.Add("@CategoryIds", filter.CategoryIds);
                }

                if (filter.SiteIds != null && filter.SiteIds.Any())
                {
                    queryBuilder.Append(" AND pm.site_id IN @SiteIds");
                    parameters.Add("@SiteIds", filter.SiteIds);
                }

                if (filter.InitiatedBy != null && filter.InitiatedBy.Any())
                {
                    queryBuilder.Append(" AND pm.created_by IN @InitiatedBy");
                    parameters.Add("@InitiatedBy", filter.InitiatedBy);
                }

                if (filter.States != null && filter.States.Any())
                {
                    queryBuilder.Append(" AND pm.maintenance_state IN @States");
                    parameters.Add("@States", filter.States);
                }

                if (filter.MaintenanceStatusId != null && filter.MaintenanceStatusId.Any())
                {
                    queryBuilder.Append(" AND pm.maintenance_state_type_id IN @PreventiveMaintenanceStatusIds");
                    parameters.Add("@PreventiveMaintenanceStatusIds", filter.MaintenanceStatusId);
                }

                if (filter.FromDate.HasValue)
                {
                    queryBuilder.Append(" AND DATE(pm.created_on) >= DATE(@FromDate)");
                    parameters.Add("@FromDate", filter.FromDate.Value);
                }

                if (filter.ToDate.HasValue)
                {
                    queryBuilder.Append(" AND DATE(pm.created_on) <= DATE(@ToDate)");
                    parameters.Add("@ToDate", filter.ToDate.Value);
                }

                if (!string.IsNullOrWhiteSpace(filter.SearchTerm))
                {
                    queryBuilder.Append(@"
                    AND (
                        pm.uid LIKE @SearchTerm
                        OR l.location_name LIKE @SearchTerm
                        OR cc.name LIKE @SearchTerm
                        OR CONCAT(cu.first_name, ' ', cu.last_name) LIKE @SearchTerm
                        OR pm.maintenance_state LIKE @SearchTerm
                        OR DATE_FORMAT(pm.created_on, '%d-%b-%Y') LIKE @SearchTerm
                        OR DATE_FORMAT(pm.modified_on, '%d-%b-%Y') LIKE @SearchTerm
                        OR DATE_FORMAT(pm.due_date, '%d-%b-%Y') LIKE @SearchTerm
                    )");
                    parameters.Add("@SearchTerm", $"%{filter.SearchTerm}%");
                }

                // Module Association Filters
                AppendAssociationFilters(queryBuilder, filter.AssociationFilters);
                AddAssociationFilterParameters(parameters, filter.AssociationFilters);

                // Show Pending With Me filter
                if (filter.ShowPendingWithMe)
                {
                    if (filter.PendingWithMeIds != null && filter.PendingWithMeIds.Any())
                    {
                        queryBuilder.Append(" AND pm.id IN @PendingWithMeIds");
                        parameters.Add("@PendingWithMeIds", filter.PendingWithMeIds);
                    }
                    else
                    {
                        // No pending items found for current user, return 0 count
                        queryBuilder.Append(" AND 1=0");
                    }
                }

                isOpened = OpenConnection();
                // COUNT(1) always returns one row, so the result is 0, not null, when nothing
                // matches.
                return await _conn.ExecuteScalarAsync<int>(queryBuilder.ToString(), parameters).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the ids of active records in any of the given categories within the
        /// organisation. Dapper expands categoryIds into the IN list.
        /// </summary>
        public async Task<List<int>> GetRecordIdsByCategoryIdsAsync(int orgId, List<int> categoryIds)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();

                var query = @"
                    SELECT id
                    FROM preventive_maintenance
                    WHERE organisation_id = @OrgId
                      AND category_id IN @CategoryIds
                      AND status = @Status";

                var result = await _conn.QueryAsync<int>(query, new { OrgId = orgId, CategoryIds = categoryIds, Status = RecordStatus.Active }).ConfigureAwait(false);
                return result.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Fills only CategoryTypeId on the dimensions DTO, taken from the record's category_id,
        /// and leaves its other properties at their defaults. Returns null when no active record
        /// matches.
        /// </summary>
        public async Task<EntityWorkflowDimensionsDto> GetDimensionsDataFromPreventiveMaintenanceByIdAsync(int orgId, int preventiveMaintenanceId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();

                const string query = @"
                    SELECT
                        pm.category_id AS CategoryTypeId
                    FROM preventive_maintenance pm
                    WHERE pm.organisation_id = @OrgId
                      AND pm.id = @PreventiveMaintenanceId
                      AND pm.status = @Status";

                var dimensions = await _conn.QueryFirstOrDefaultAsync<EntityWorkflowDimensionsDto>(query, new
                {
                    OrgId = orgId,
                    PreventiveMaintenanceId = preventiveMaintenanceId,
                    Status = RecordStatus.Active
                }).ConfigureAwait(false);

                return dimensions;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
    }
}

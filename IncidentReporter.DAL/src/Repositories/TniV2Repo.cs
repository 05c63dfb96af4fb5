/*
 * Reads and writes training TNI records and their checks rows in MySQL through Dapper, scoping
 * every query to one organisation and, except in the soft deletes, to active rows. Each method
 * follows the same pattern: a flag from OpenConnection is passed to CloseConnection in a finally
 * block. Methods that take an optional transaction skip both steps when one is given and run on
 * the shared connection under it. The list query is assembled in steps: paging check, sort column
 * and order, SQL text with optional filters, then a matching DynamicParameters set whose names
 * must line up with the text.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
using IncidentReporter.DAL.Models.DTOs.TniV2;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// Repository over the training_tni_v2 table and its child table training_tni_checks_v2, using
    /// the connection held by BaseRepo as _conn.
    /// </summary>
    public class TniV2Repo : BaseRepo
    {
        public TniV2Repo(string connectionString) : base(connectionString) { }
        public TniV2Repo(MySqlConnection conn) : base(conn) { }

        #region Validation

        public async Task<bool> IsValidTrainingTniCategoryIdAsync(int orgId, int categoryId, int moduleId)
        {
            // Non-positive ids are rejected without a database round trip.
            if (categoryId <= 0) return false;

            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                // Counts matching rows, so the result is true when at least one active category
                // row exists for this organisation, module and id.
                return await _conn.ExecuteScalarAsync<int>(@"
                    SELECT COUNT(1)
                    FROM category_configurations
                    WHERE organisation_id = @OrgId
                      AND status = @Status
                      AND module_id = @ModuleId
                      AND id = @CategoryId;",
                    new
                    {
                        OrgId = orgId,
                        CategoryId = categoryId,
                        Status = RecordStatus.Active,
                        ModuleId = moduleId
                    }
                ).ConfigureAwait(false) > 0;
            }
            finally { CloseConnection(isOpened); }
        }

        public async Task<bool> IsValidTniSiteIdAsync(int orgId, int siteId)
        {

            // Same early rejection as the category check: zero or negative ids never reach the
            // query.
            if (siteId <= 0) return false;

            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                // The single Status value is bound to both status and is_active, so a site passes
                // only when both columns equal RecordStatus.Active.
                return await _conn.ExecuteScalarAsync<int>(@"
                    SELECT COUNT(1)
                    FROM incident_locations
                    WHERE organisation_id = @OrgId
                      AND id = @SiteId
                      AND status = @Status
                      AND is_active = @Status;",
                    new { OrgId = orgId, SiteId = siteId, Status = RecordStatus.Active }
                ).ConfigureAwait(false) > 0;
            }
            finally { CloseConnection(isOpened); }
        }

        #endregion

        #region Create

        /// <summary>
        /// Produces the next serial as the count of all TNI rows for the organisation plus one,
        /// counting rows of any status; with 7 existing rows it returns 8.
        /// </summary>
        public async Task<int> GetTniV2SerialAsync(int orgId)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                return await _conn.ExecuteScalarAsync<int>(@"
                    SELECT COUNT(1) + 1
                    FROM training_tni_v2
                    WHERE organisation_id = @OrgId;",
                    new { OrgId = orgId }
                ).ConfigureAwait(false);
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Inserts one TNI row and returns its new auto-increment id, read in the same batch with
        /// LAST_INSERT_ID().
        /// </summary>
        public async Task<int> InsertTniV2Async(TniV2Dbo tni, IDbTransaction tx = null)
        {
            bool isOpened = false;

            try
            {
                // With a transaction supplied, the connection is neither opened nor closed here,
                // so the caller must have _conn open with that transaction on it.
                if (tx == null) isOpened = OpenConnection();

                // Parameters bind by name from the TniV2Dbo properties, so each @ name must match
                // a property on that type.
                return await _conn.ExecuteScalarAsync<int>(@"
                    INSERT INTO training_tni_v2
                        (uid, organisation_id, site_id, category_id,
                         tni_state,
                         tni_state_type_id, created_on, modified_on,
                         created_by, modified_by, status)
                    VALUES
                        (@Uid, @OrganisationId, @SiteId, @CategoryId,
                         @TniState,
                         @TniStateTypeId, @CreatedOn, @ModifiedOn,
                         @CreatedBy, @ModifiedBy, @Status);
                    SELECT LAST_INSERT_ID();",
                    tni, transaction: tx).ConfigureAwait(false);
            }
            finally
            {
                if (tx == null) CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Updates the editable columns of one TNI row and returns the number of rows changed, so 0
        /// means no match.
        /// </summary>
        public async Task<int> UpdateTniV2Async(TniV2Dbo tni, IDbTransaction tx = null)
        {
            bool isOpened = false;

            try
            {
                if (tx == null) isOpened = OpenConnection();

                // The WHERE clause uses tni.Status, so the passed object must carry the row's
                // current status, normally active, or nothing is updated.
                return await _conn.ExecuteAsync(@"
                    UPDATE training_tni_v2
                    SET
                        site_id = @SiteId,
                        category_id = @CategoryId,
                        tni_state = @TniState,
                        tni_state_type_id = @TniStateTypeId,
                        modified_on = @ModifiedOn,
                        modified_by = @ModifiedBy
                    WHERE organisation_id = @OrganisationId
                      AND id = @Id
                      AND status = @Status;",
                    tni, transaction: tx).ConfigureAwait(false);
            }
            finally
            {
                if (tx == null) CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Adds a checks row linked to a TNI by TniId and returns rows inserted; the checks and
        /// transition history go in as whatever the Dbo holds.
        /// </summary>
        public async Task<int> InsertTniChecksV2Async(TniChecksV2Dbo checks, IDbTransaction tx = null)
        {
            bool isOpened = false;

            try
            {
                if (tx == null) isOpened = OpenConnection();

                return await _conn.ExecuteAsync(@"
                    INSERT INTO training_tni_checks_v2
                        (tni_id, organisation_id, checks, transition_history,
                         created_on, modified_on, created_by, modified_by, status)
                    VALUES
                        (@TniId, @OrganisationId, @Checks, @TransitionHistory,
                         @CreatedOn, @ModifiedOn, @CreatedBy, @ModifiedBy, @Status);",
                    checks, transaction: tx).ConfigureAwait(false);
            }
            finally
            {
                if (tx == null) CloseConnection(isOpened);
            }
        }

        #endregion

        #region Update
        /// <summary>
        /// Rewrites checks and transition history on every active checks row of the TNI and returns
        /// how many rows changed.
        /// </summary>
        public async Task<int> UpdateTniChecksV2Async(TniChecksV2Dbo checks, IDbTransaction tx = null)
        {
            bool isOpened = false;

            try
            {
                if (tx == null) isOpened = OpenConnection();

                // An anonymous object is bound instead of the Dbo so that Status is always forced
                // to active, whatever checks.Status holds.
                return await _conn.ExecuteAsync(@"
                    UPDATE training_tni_checks_v2
                    SET
                        checks = @Checks,
                        transition_history = @TransitionHistory,
                        modified_on = @ModifiedOn,
                        modified_by = @ModifiedBy
                    WHERE tni_id = @TniId
                      AND organisation_id = @OrganisationId
                      AND status = @Status;",
                    new
                    {
                        checks.TniId,
                        checks.OrganisationId,
                        checks.Checks,
                        checks.TransitionHistory,
                        checks.ModifiedOn,
                        checks.ModifiedBy,
                        Status = RecordStatus.Active
                    }, transaction: tx).ConfigureAwait(false);
            }
            finally
            {
                if (tx == null) CloseConnection(isOpened);
            }
        }
        #endregion

        #region Read

        /// <summary>
        /// Returns the raw active TNI row with aliases matching TniV2Dbo, or null when the id is
        /// missing, inactive or belongs to another organisation.
        /// </summary>
        public async Task<TniV2Dbo> GetTniV2RecordByIdAsync(int orgId, int tniId)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                return await _conn.QueryFirstOrDefaultAsync<TniV2Dbo>(@"
                    SELECT
                        id AS Id,
                        uid AS Uid,
                        organisation_id AS OrganisationId,
                        site_id AS SiteId,
                        category_id AS CategoryId,
                        tni_state AS TniState,
                        tni_state_type_id AS TniStateTypeId,
                        created_on AS CreatedOn,
                        modified_on AS ModifiedOn,
                        created_by AS CreatedBy,
                        modified_by AS ModifiedBy,
                        status AS Status
                    FROM training_tni_v2
                    WHERE organisation_id = @OrgId
                      AND id = @TniId
                      AND status = @Status
                    LIMIT 1;",
                    new { OrgId = orgId, TniId = tniId, Status = RecordStatus.Active }).ConfigureAwait(false);
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Builds the detail view in two queries: the TNI with joined site, category and creator
        /// names, then the latest active checks JSON.
        /// </summary>
        public async Task<TniV2ResponseDto> GetTniV2ByIdAsync(int orgId, int tniId)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                // LEFT JOINs keep the TNI row even when the site, category or creator row is gone;
                // the matching name fields then come back null.
                TniV2ResponseDto dto = await _conn.QueryFirstOrDefaultAsync<TniV2ResponseDto>(@"
                    SELECT
                        tc.id AS Id,
                        tc.uid AS Uid,
                        tc.organisation_id AS OrganisationId,
                        tc.site_id AS SiteId,
                        il.location_name AS SiteName,
                        tc.category_id AS CategoryId,
                        cc.name AS CategoryName,
                        tc.tni_state AS TniStatusName,
                        tc.tni_state_type_id AS TniStatusId,
                        tc.created_on AS CreatedOn,
                        tc.modified_on AS ModifiedOn,
                        tc.created_by AS CreatedBy,
                        u.display_name AS CreatedByName,
                        tc.modified_by AS ModifiedBy,
                        tc.status AS Status
                    FROM training_tni_v2 tc
                    LEFT JOIN incident_locations il ON il.id = tc.site_id
                    LEFT JOIN category_configurations cc ON cc.id = tc.category_id
                    LEFT JOIN users u ON u.id = tc.created_by
                    WHERE tc.organisation_id = @OrgId
                      AND tc.id = @TniId
                      AND tc.status = @Status
                    LIMIT 1;",
                    new { OrgId = orgId, TniId = tniId, Status = RecordStatus.Active }
                ).ConfigureAwait(false);

                // Stops before the second query when no active TNI matches, so callers get null
                // rather than an empty DTO.
                if (dto == null) return null;

                // Takes only the newest active checks row by highest id, in case more than one
                // exists.
                string checksRaw = await _conn.QueryFirstOrDefaultAsync<string>(@"
                    SELECT checks
                    FROM training_tni_checks_v2
                    WHERE tni_id = @TniId
                      AND organisation_id = @OrgId
                      AND status = @Status
                    ORDER BY id DESC
                    LIMIT 1;",
                    new { OrgId = orgId, TniId = tniId, Status = RecordStatus.Active }
                ).ConfigureAwait(false);

                // Null or whitespace checks leave dto.Checks at its default value.
                if (!string.IsNullOrWhiteSpace(checksRaw))
                {
                    try
                    {
                        // Valid JSON becomes a JToken, so the object or array is returned as
                        // structure rather than as an escaped string.
                        dto.Checks = JToken.Parse(checksRaw);
                    }
                    catch
                    {
                        // Text that fails to parse as JSON is returned unchanged as the raw
                        // string, so a bad checks value does not fail the whole read.
                        dto.Checks = checksRaw;
                    }
                }
                return dto;
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Returns the newest active checks row for the TNI, including transition history, or null
        /// when none exists.
        /// </summary>
        public async Task<TniChecksV2Dbo> GetTniChecksV2Async(int orgId, int tniId)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                return await _conn.QueryFirstOrDefaultAsync<TniChecksV2Dbo>(@"
                    SELECT
                        id AS Id,
                        tni_id AS TniId,
                        organisation_id AS OrganisationId,
                        checks AS Checks,
                        transition_history AS TransitionHistory,
                        created_on AS CreatedOn,
                        modified_on AS ModifiedOn,
                        created_by AS CreatedBy,
                        modified_by AS ModifiedBy,
                        status AS Status
                    FROM training_tni_checks_v2
                    WHERE tni_id = @TniId
                      AND organisation_id = @OrgId
                      AND status = @Status
                    ORDER BY id DESC
                    LIMIT 1;",
                    new { OrgId = orgId, TniId = tniId, Status = RecordStatus.Active }).ConfigureAwait(false);
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Returns one page or the full list of active TNIs for the organisation, with a total
        /// count; sourceModuleId is used only by the association filters.
        /// </summary>
        public async Task<TniV2ListResponseDto> GetAllTniV2Async(int orgId, int sourceModuleId, TniV2FilterParamDto filter)
        {
            // A null filter is replaced by an empty one, giving no paging, no filters and the
            // default order of id descending.
            filter = filter ?? new TniV2FilterParamDto();

            bool isOpened = false;

            try
            {
                bool hasPaging = HasPaging(filter);
                string sortColumn = GetSortColumn(filter);
                string sortOrder = GetSortOrder(filter);

                // The SQL text and parameters are built before the connection is opened, and both
                // read the same filter, so a condition added to one needs the same change in the
                // other.
                string query = BuildGetAllQuery(filter, hasPaging, sortColumn, sortOrder);
                DynamicParameters parameters = BuildGetAllParameters(orgId, sourceModuleId, filter);

                isOpened = OpenConnection();

                List<TniV2ResponseDto> tnis = new List<TniV2ResponseDto>();

                int totalRecords = 0;

                // The paged query returns two result sets, the page rows and then the full match
                // count, which must be read in that order.
                if (hasPaging)
                {
                    using (SqlMapper.GridReader result = await _conn.QueryMultipleAsync(query, parameters).ConfigureAwait(false))
                    {
                        tnis = (await result.ReadAsync<TniV2ResponseDto>().ConfigureAwait(false)).ToList();
                        // FOUND_ROWS is cast to a signed integer and read as long, then narrowed
                        // to int; an empty second set gives 0.
                        totalRecords = Convert.ToInt32((await result.ReadAsync<long>().ConfigureAwait(false)).ToList().FirstOrDefault());
                    }
                }
                else
                {
                    // Without paging every match is returned, so the total is simply the number of
                    // rows read.
                    tnis = (await _conn.QueryAsync<TniV2ResponseDto>(query, parameters).ConfigureAwait(false)).ToList();
                    totalRecords = tnis.Count;
                }

                return new TniV2ListResponseDto
                {
                    Tnis = tnis,
                    TotalRecords = totalRecords
                };
            }
            finally { CloseConnection(isOpened); }
        }

        #endregion

        #region Delete

        /// <summary>
        /// Marks one active TNI inactive with the current UTC time and user, returning true when a
        /// row changed; an already inactive or missing row gives false.
        /// </summary>
        public async Task<bool> SoftDeleteTniV2ByIdAsync(int orgId, int tniId, int currentUserId, IDbTransaction tx = null)
        {
            bool isOpened = false;

            try
            {
                if (tx == null) isOpened = OpenConnection();

                // Only rows still active are touched, so repeating the call has no further effect.
                return await _conn.ExecuteAsync(@"
                    UPDATE training_tni_v2
                    SET
                        status = @InactiveStatus,
                        modified_on = @UtcNow,
                        modified_by = @CurrentUserId
                    WHERE organisation_id = @OrgId
                      AND id = @TniId
                      AND status = @ActiveStatus;",
                    new
                    {
                        OrgId = orgId,
                        TniId = tniId,
                        CurrentUserId = currentUserId,
                        UtcNow = DateTime.UtcNow,
                        ActiveStatus = RecordStatus.Active,
                        InactiveStatus = RecordStatus.Inactive
                    },
                    transaction: tx
                ).ConfigureAwait(false) > 0;
            }
            finally
            {
                if (tx == null) CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Marks every active checks row of the TNI inactive and returns how many rows changed,
        /// which may be 0 if none were active.
        /// </summary>
        public async Task<int> SoftDeleteTniChecksV2ByTniIdAsync(
            int orgId, int tniId, int currentUserId, IDbTransaction tx = null)
        {
            bool isOpened = false;

            try
            {
                if (tx == null) isOpened = OpenConnection();

                return await _conn.ExecuteAsync(@"
                    UPDATE training_tni_checks_v2
                    SET
                        status = @InactiveStatus,
                        modified_on = @UtcNow,
                        modified_by = @CurrentUserId
                    WHERE tni_id = @TniId
                      AND organisation_id = @OrgId
                      AND status = @ActiveStatus;",
                    new
                    {
                        OrgId = orgId,
                        TniId = tniId,
                        CurrentUserId = currentUserId,
                        UtcNow = DateTime.UtcNow,
                        ActiveStatus = RecordStatus.Active,
                        InactiveStatus = RecordStatus.Inactive
                    },
                    transaction: tx
                ).ConfigureAwait(false);
            }
            finally
            {
                if (tx == null) CloseConnection(isOpened);
            }
        }

        #endregion Delete


        #region DataService

        /// <summary>
        /// Paging needs both values and a positive page size; PageNumber may be zero or negative
        /// here because GetPageOffset clamps it.
        /// </summary>
        private static bool HasPaging(TniV2FilterParamDto filter)
        {
            return filter.PageNumber.HasValue
                && filter.PageLimit.HasValue
                && filter.PageLimit.Value > 0;
        }

        /// <summary>
        /// Maps only the first requested sort key, trimmed and lower-cased, to a fixed column
        /// expression, so the ORDER BY text always comes from this switch.
        /// </summary>
        private static string GetSortColumn(TniV2FilterParamDto filter)
        {
            string sortKey = (filter.SortingColumn?.FirstOrDefault() ?? string.Empty)
                .Trim()
                .ToLowerInvariant();

            switch (sortKey)
            {
                case "uid": return "tc.uid";
                case "id": return "tc.id";
                case "site":
                case "sitename": return "il.location_name";
                case "category":
                case "categoryname": return "cc.name";
                // Sorting by status orders on the workflow state text, not on the active or
                // inactive status column.
                case "status":
                    return "tc.tni_state";
                case "createdby": return "u.display_name";
                case "createdon": return "tc.created_on";
                case "modifiedon": return "tc.modified_on";
                // Empty, null or unknown keys fall back to the TNI id.
                default: return "tc.id";
            }
        }

        /// <summary>
        /// Only a first entry equal to "asc" in any letter case gives ascending order; anything
        /// else, including no entry, gives descending.
        /// </summary>
        private static string GetSortOrder(TniV2FilterParamDto filter)
        {
            return filter.SortingOrder != null
                && filter.SortingOrder.Any()
                && string.Equals(filter.SortingOrder.FirstOrDefault(), "asc", StringComparison.OrdinalIgnoreCase)
                    ? "ASC"
                    : "DESC";
        }

        /// <summary>
        /// Assembles the list SQL; the select list and joins match the detail query so both fill
        /// TniV2ResponseDto the same way.
        /// </summary>
        private static string BuildGetAllQuery(
            TniV2FilterParamDto filter,
            bool hasPaging,
            string sortColumn,
            string sortOrder)
        {
            StringBuilder query = new StringBuilder();

            // SQL_CALC_FOUND_ROWS makes MySQL remember how many rows matched before LIMIT, which
            // the trailing FOUND_ROWS query then returns.
            query.Append(hasPaging ? "SELECT SQL_CALC_FOUND_ROWS " : "SELECT ");
            query.Append(@"
                tc.id AS Id,
                tc.uid AS Uid,
                tc.organisation_id AS OrganisationId,
                tc.site_id AS SiteId,
                il.location_name AS SiteName,
                tc.category_id AS CategoryId,
                cc.name AS CategoryName,
                tc.tni_state AS TniStatusName,
                tc.tni_state_type_id AS TniStatusId,
                tc.created_on AS CreatedOn,
                tc.modified_on AS ModifiedOn,
                tc.created_by AS CreatedBy,
                u.display_name AS CreatedByName,
                tc.modified_by AS ModifiedBy,
                tc.status AS Status
            FROM training_tni_v2 tc
            LEFT JOIN incident_locations il ON il.id = tc.site_id
            LEFT JOIN category_configurations cc ON cc.id = tc.category_id
            LEFT JOIN users u ON u.id = tc.created_by
            WHERE tc.organisation_id = @OrgId
              AND tc.status = @Status");

            AppendGetAllFilters(query, filter);

            // Both parts are fixed strings from GetSortColumn and GetSortOrder.
            query.Append($" ORDER BY {sortColumn} {sortOrder}");

            if (hasPaging)
            {
                // MySQL reads LIMIT a, b as offset then count, so @PageNumber carries the offset
                // computed in BuildGetAllParameters, not the page number.
                query.Append(" LIMIT @PageNumber, @PageLimit; ");
                query.Append("SELECT CAST(FOUND_ROWS() AS SIGNED);");
            }

            return query.ToString();
        }

        /// <summary>
        /// Adds one AND clause for each filter the caller filled in; all clauses must hold
        /// together.
        /// </summary>
        private static void AppendGetAllFilters(StringBuilder query, TniV2FilterParamDto filter)
        {
            // Each list filter is added only when non-empty, and Dapper expands the IN parameter
            // into one placeholder per id.
            if (filter.SiteIds != null && filter.SiteIds.Any())
                query.Append(" AND tc.site_id IN @SiteIds");

            if (filter.CategoryIds != null && filter.CategoryIds.Any())
                query.Append(" AND tc.category_id IN @CategoryIds");

            if (filter.TniStatusIds != null && filter.TniStatusIds.Any())
                query.Append(" AND tc.tni_state_type_id IN @TniStatusIds");

            if (filter.CreatedBy != null && filter.CreatedBy.Any())
                query.Append(" AND tc.created_by IN @CreatedBy");

            // Both date bounds compare calendar days with DATE(), so records from any time on the
            // boundary days are included.
            if (filter.FromDate.HasValue)
                query.Append(" AND DATE(tc.created_on) >= DATE(@FromDate)");

            if (filter.ToDate.HasValue)
                query.Append(" AND DATE(tc.created_on) <= DATE(@ToDate)");

            // One search term is matched with LIKE against several text columns; any single match
            // keeps the row.
            if (!string.IsNullOrWhiteSpace(filter.SearchTerm))
            {
                // Dates are also searched as text formatted as day, abbreviated month name and
                // four-digit year with hyphens, so a month abbreviation or year typed as a search
                // term matches.
                query.Append(@"
                    AND (
                        tc.uid LIKE @SearchTerm
                        OR il.location_name LIKE @SearchTerm
                        OR cc.name LIKE @SearchTerm
                        OR u.display_name LIKE @SearchTerm
                        OR tc.tni_state LIKE @SearchTerm
                        OR DATE_FORMAT(tc.created_on, '%d-%b-%Y') LIKE @SearchTerm
                        OR DATE_FORMAT(tc.modified_on, '%d-%b-%Y') LIKE @SearchTerm
                    )");
            }

            AppendAssociationFilters(query, filter.AssociationFilters);
        }

        /// <summary>
        /// Returns ids of active TNIs in the organisation whose category is in the given list,
        /// expanded by Dapper into an IN list.
        /// </summary>
        public async Task<List<int>> GetRecordIdsByCategoryIdsAsync(int orgId, List<int> categoryIds)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();
                return (await _conn.QueryAsync<int>(@"
                    SELECT id
                    FROM training_tni_v2
                    WHERE organisation_id = @OrgId
                      AND category_id IN @CategoryIds
                      AND status = @Status",
                    new
                    {
                        OrgId = orgId,
                        CategoryIds = categoryIds,
                        Status = RecordStatus.Active
                    }
                ).ConfigureAwait(false)).ToList();
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Returns the TNI's category as CategoryTypeId for the workflow dimensions DTO, or null
        /// when no active TNI matches.
        /// </summary>
        public async Task<EntityWorkflowDimensionsDto> GetDimensionsDataFromTniV2ByIdAsync(int orgId, int tniId)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                return await _conn.QueryFirstOrDefaultAsync<EntityWorkflowDimensionsDto>(@"
                    SELECT category_id AS CategoryTypeId
                    FROM training_tni_v2
                    WHERE id = @TniId
                      AND organisation_id = @OrgId
                      AND status = @Status
                    LIMIT 1;",
                    new { OrgId = orgId, TniId = tniId, Status = RecordStatus.Active }).ConfigureAwait(false);
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Adds one EXISTS clause for each association filter with target ids, so a TNI must be
        /// linked to at least one listed record in every such module.
        /// </summary>
        private static void AppendAssociationFilters(
            StringBuilder query,
            List<ModuleAssociationFilterDto> associationFilters)
        {
            if (associationFilters == null || !associationFilters.Any())
                return;

            // The loop index i names the parameters, so skipped entries leave gaps;
            // BuildGetAllParameters uses the same index and skip rule and must stay in step with
            // this loop.
            for (int i = 0; i < associationFilters.Count; i++)
            {
                ModuleAssociationFilterDto filter = associationFilters[i];

                if (filter.TargetRecordIds == null || !filter.TargetRecordIds.Any())
                    continue;

                // A link counts only when the association row is active and its configuration is
                // active and flagged as the primary association.
                query.Append($@"
                    AND EXISTS (
                        SELECT 1
                        FROM module_record_associations mra
                        INNER JOIN org_module_association_configs omac
                            ON mra.association_config_id = omac.id
                        WHERE mra.source_record_id = tc.id
                          AND mra.source_module_id = @SourceModuleId
                          AND mra.target_module_id = @TargetModuleId_{i}
                          AND mra.target_record_id IN @TargetRecordIds_{i}
                          AND mra.status = @Status
                          AND omac.is_primary_association = 1
                          AND omac.status = @Status
                    )");
            }
        }

        /// <summary>
        /// Builds the parameter set for BuildGetAllQuery; list and text parameters are always
        /// added, even when their clause is absent, and unused ones are simply not referenced.
        /// </summary>
        private static DynamicParameters BuildGetAllParameters(
            int orgId,
            int sourceModuleId,
            TniV2FilterParamDto filter)
        {
            int? pageNumber = filter.PageNumber;
            int? pageLimit = filter.PageLimit;

            // The offset is computed only when paging applies; otherwise PageNumber is bound as
            // null and no LIMIT appears in the SQL.
            int? pageOffset = HasPaging(filter)
                ? GetPageOffset(pageNumber.Value, pageLimit.Value)
                : (int?)null;

            DynamicParameters parameters = new DynamicParameters();

            parameters.Add("OrgId", orgId);
            parameters.Add("Status", RecordStatus.Active);
            // Null lists become empty lists, though their IN clauses are only added to the SQL
            // when the list has items.
            parameters.Add("SiteIds", filter.SiteIds ?? new List<int>());
            parameters.Add("CategoryIds", filter.CategoryIds ?? new List<int>());
            parameters.Add("TniStatusIds", filter.TniStatusIds ?? new List<int>());
            parameters.Add("CreatedBy", filter.CreatedBy ?? new List<int>());
            parameters.Add("FromDate", filter.FromDate);
            parameters.Add("ToDate", filter.ToDate);
            // The trimmed term is wrapped in percent signs for a contains match; a term of " abc "
            // becomes "%abc%". With no term it becomes "%%", which the SQL leaves unused.
            parameters.Add("SearchTerm", $"%{filter.SearchTerm?.Trim()}%");
            parameters.Add("PageNumber", pageOffset);
            parameters.Add("PageLimit", pageLimit);
            parameters.Add("SourceModuleId", sourceModuleId);

            // Adds TargetModuleId_i and TargetRecordIds_i for each filter that has target ids,
            // matching the names written into the EXISTS clauses.
            if (filter.AssociationFilters != null && filter.AssociationFilters.Any())
            {
                for (int i = 0; i < filter.AssociationFilters.Count; i++)
                {
                    var associationFilter = filter.AssociationFilters[i];

                    if (associationFilter.TargetRecordIds == null ||
                        !associationFilter.TargetRecordIds.Any())
                        continue;

                    parameters.Add($"TargetModuleId_{i}", associationFilter.TargetModuleId);
                    parameters.Add($"TargetRecordIds_{i}", associationFilter.TargetRecordIds);
                }
            }

            return parameters;
        }

        /// <summary>
        /// Turns a one-based page into a row offset, treating pages below 1 as page 1; page 3 with
        /// limit 20 gives (3 - 1) * 20 = 40, and page 0 gives 0.
        /// </summary>
        private static int GetPageOffset(int pageNumber, int pageLimit)
        {
            return (Math.Max(pageNumber, 1) - 1) * pageLimit;
        }

        #endregion DataService
    }
}

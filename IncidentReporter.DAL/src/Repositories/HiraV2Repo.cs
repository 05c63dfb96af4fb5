/*
 * Reads and writes HIRA records, their JSON check blobs, and the filtered, sorted and paged list
 * view over a MySQL connection through Dapper. Deletion is soft: rows move from the active to the
 * inactive status, and reads only see active rows. Writes take an optional transaction, and when
 * one is passed the caller owns opening and closing the connection. Other methods open the
 * inherited connection themselves and hand the flag from OpenConnection back to CloseConnection in
 * a finally block. The list query is built as text from the filter, and the parameter builder adds
 * values under the same conditions so every placeholder in the SQL has a value.
 */
using Dapper;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
using IncidentReporter.DAL.Models.DTOs.HiraV2;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// Every method here works on the single inherited _conn. Calls on one instance therefore share
    /// one connection and must not overlap.
    /// </summary>
    public class HiraV2Repo : BaseRepo
    {
        public HiraV2Repo(string connectionString) : base(connectionString)
        {
        }

        public HiraV2Repo(MySqlConnection conn) : base(conn)
        {
        }

        /// <summary>
        /// True only when the category id is positive and matches an active category_configurations
        /// row for this organisation and module.
        /// </summary>
        public async Task<bool> IsValidHiraCategoryIdAsync(int orgId, int categoryId, int moduleId)
        {
            // Zero and negative ids are rejected without a database round trip.
            if (categoryId <= 0)
                return false;

            var isOpened = false;

            try
            {
                isOpened = OpenConnection();

                var count = await _conn.ExecuteScalarAsync<int>(@"
                    SELECT COUNT(1)
                    FROM category_configurations
                    WHERE organisation_id = @OrgId
                      AND status = @Status
                      AND module_id = @ModuleId
                      AND id = @CategoryId;",
                    new
                    {
                        OrgId = orgId,
                        Status = RecordStatus.Active,
                        CategoryId = categoryId,
                        ModuleId = moduleId
                    }).ConfigureAwait(false);

                // COUNT(1) with a primary-key match gives 0 or 1, so any positive count means
                // valid.
                return count > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Inserts a HIRA row from the DBO's properties and returns the new auto-increment id. The
        /// Id property is not read, and the caller must set Status, the audit fields and Uid.
        /// </summary>
        public async Task<int> InsertHiraV2Async(HiraV2Dbo hira, IDbTransaction tx = null)
        {
            var isOpened = false;

            try
            {
                // With a transaction the connection already has to be open, because a transaction
                // is bound to an open connection, so it is neither opened here nor closed in the
                // finally block.
                if (tx is null)
                    isOpened = OpenConnection();

                // INSERT and SELECT LAST_INSERT_ID() run as one batch on the same connection.
                // LAST_INSERT_ID is per connection in MySQL, so the scalar is the id this insert
                // generated.
                return await _conn.ExecuteScalarAsync<int>(@"
                    INSERT INTO hira_v2
                        (uid, organisation_id, site_id, category_id,
                         hira_state, hira_state_type_id, created_on, modified_on,
                         created_by, modified_by, status)
                    VALUES
                        (@Uid, @OrganisationId, @SiteId, @CategoryId,
                         @HiraState, @HiraStateTypeId, @CreatedOn, @ModifiedOn,
                         @CreatedBy, @ModifiedBy, @Status);
                    SELECT LAST_INSERT_ID();",
                    hira, tx).ConfigureAwait(false);
            }
            finally
            {
                if (tx is null)
                    CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the affected-row count, which is 0 when the id belongs to another organisation,
        /// is inactive, or when hira.Status is not the active value. The Status in the WHERE clause
        /// comes from the DBO itself. uid, organisation, created fields and status are never
        /// changed here.
        /// </summary>
        public async Task<int> UpdateHiraV2Async(HiraV2Dbo hira, IDbTransaction tx = null)
        {
            var isOpened = false;

            try
            {
                if (tx is null)
                    isOpened = OpenConnection();

                // Only site, state, state type, category and modified audit columns are
                // overwritten, and every one is taken from the DBO. Null properties write NULLs.
                return await _conn.ExecuteAsync(@"
                    UPDATE hira_v2
                    SET
                        site_id = @SiteId,
                        hira_state = @HiraState,
                        hira_state_type_id = @HiraStateTypeId,
                        category_id = @CategoryId,
                        modified_on = @ModifiedOn,
                        modified_by = @ModifiedBy
                    WHERE organisation_id = @OrganisationId
                      AND id = @Id
                      AND status = @Status;",
                    hira, tx).ConfigureAwait(false);
            }
            finally
            {
                if (tx is null)
                    CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Adds a checks row for a HIRA. No earlier active row is deactivated, so callers wanting a
        /// single active row should first call SoftDeleteHiraV2ChecksByHiraIdAsync in the same
        /// transaction.
        /// </summary>
        public async Task<int> InsertHiraV2ChecksAsync(HiraV2ChecksDbo checks, IDbTransaction tx = null)
        {
            var isOpened = false;

            try
            {
                if (tx is null)
                    isOpened = OpenConnection();

                // checks, action_checks and list_page_checks are stored as the strings the DBO
                // holds. No JSON validation happens here.
                return await _conn.ExecuteAsync(@"
                    INSERT INTO hira_checks_v2
                        (hira_id, organisation_id, checks, action_checks, list_page_checks,
                         created_on, modified_on, created_by, modified_by, status)
                    VALUES
                        (@HiraId, @OrganisationId, @Checks, @ActionChecks, @ListPageChecks,
                         @CreatedOn, @ModifiedOn, @CreatedBy, @ModifiedBy, @Status);",
                    checks, tx).ConfigureAwait(false);
            }
            finally
            {
                if (tx is null)
                    CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Marks every active checks row of the HIRA inactive and returns how many changed. The
        /// match is by hira_id only, with no organisation filter, so the caller must already have
        /// checked the HIRA's ownership.
        /// </summary>
        public async Task<int> SoftDeleteHiraV2ChecksByHiraIdAsync(int hiraId, int currentUserId, IDbTransaction tx = null)
        {
            var isOpened = false;

            try
            {
                if (tx is null)
                    isOpened = OpenConnection();

                // modified_on is stamped with the server's UTC clock rather than a value from the
                // caller.
                return await _conn.ExecuteAsync(@"
                    UPDATE hira_checks_v2
                    SET
                        status = @InactiveStatus,
                        modified_on = @UtcNow,
                        modified_by = @CurrentUserId
                    WHERE hira_id = @HiraId
                      AND status = @ActiveStatus;",
                    new
                    {
                        HiraId = hiraId,
                        UtcNow = DateTime.UtcNow,
                        CurrentUserId = currentUserId,
                        ActiveStatus = RecordStatus.Active,
                        InactiveStatus = RecordStatus.Inactive
                    }, tx).ConfigureAwait(false);
            }
            finally
            {
                if (tx is null)
                    CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns only the three JSON columns; other DBO properties keep their defaults. Gives
        /// null when the HIRA has no active checks row for this organisation.
        /// </summary>
        public async Task<HiraV2ChecksDbo?> GetHiraV2ChecksByHiraIdAsync(int orgId, int hiraId)
        {
            var isOpened = false;

            try
            {
                isOpened = OpenConnection();

                // LIMIT 1 without ORDER BY, so if several active rows exist, which one comes back
                // is up to the database.
                return await _conn.QueryFirstOrDefaultAsync<HiraV2ChecksDbo>(@"
                    SELECT
                        checks AS Checks,
                        action_checks AS ActionChecks,
                        list_page_checks AS ListPageChecks
                    FROM hira_checks_v2
                    WHERE organisation_id = @OrgId
                      AND hira_id = @HiraId
                      AND status = @Status
                    LIMIT 1;",
                    new { OrgId = orgId, HiraId = hiraId, Status = RecordStatus.Active }).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Loads the raw active HIRA row for update or ownership checks. It is null when the row is
        /// missing, inactive or in another organisation.
        /// </summary>
        public async Task<HiraV2Dbo?> GetHiraV2RecordByIdAsync(int orgId, int hiraId)
        {
            var isOpened = false;

            try
            {
                isOpened = OpenConnection();

                return await _conn.QueryFirstOrDefaultAsync<HiraV2Dbo>(@"
                    SELECT
                        id AS Id,
                        uid AS Uid,
                        organisation_id AS OrganisationId,
                        site_id AS SiteId,
                        category_id AS CategoryId,
                        hira_state AS HiraState,
                        hira_state_type_id AS HiraStateTypeId,
                        created_on AS CreatedOn,
                        modified_on AS ModifiedOn,
                        created_by AS CreatedBy,
                        modified_by AS ModifiedBy,
                        status AS Status
                    FROM hira_v2
                    WHERE organisation_id = @OrgId
                      AND id = @HiraId
                      AND status = @Status
                    LIMIT 1;",
                    new { OrgId = orgId, HiraId = hiraId, Status = RecordStatus.Active }).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Soft-deletes the HIRA itself and returns 1 when an active row for this organisation was
        /// flipped, 0 otherwise. Its checks rows are not touched here.
        /// </summary>
        public async Task<int> SoftDeleteHiraV2ByIdAsync(int orgId, int hiraId, int currentUserId)
        {
            var isOpened = false;

            try
            {
                isOpened = OpenConnection();

                return await _conn.ExecuteAsync(@"
                    UPDATE hira_v2
                    SET
                        status = @InactiveStatus,
                        modified_on = @UtcNow,
                        modified_by = @CurrentUserId
                    WHERE organisation_id = @OrgId
                      AND id = @HiraId
                      AND status = @ActiveStatus;",
                    new
                    {
                        OrgId = orgId,
                        HiraId = hiraId,
                        UtcNow = DateTime.UtcNow,
                        CurrentUserId = currentUserId,
                        ActiveStatus = RecordStatus.Active,
                        InactiveStatus = RecordStatus.Inactive
                    }).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Builds the detail view in three queries on one open connection: the joined header, then
        /// the newest active checks and action checks. list_page_checks is not loaded.
        /// </summary>
        public async Task<HiraV2ResponseDto?> GetHiraV2ByIdAsync(int orgId, int hiraId)
        {
            var isOpened = false;

            try
            {
                isOpened = OpenConnection();

                // LEFT JOINs keep the HIRA even when its site, category or creator row is missing;
                // the matching name is then null.
                var dto = await _conn.QueryFirstOrDefaultAsync<HiraV2ResponseDto>(@"
                    SELECT
                        h.id AS Id,
                        h.uid AS Uid,
                        h.organisation_id AS OrganisationId,
                        h.site_id AS SiteId,
                        il.location_name AS SiteName,
                        h.category_id AS CategoryId,
                        cc.name AS CategoryName,
                        h.hira_state AS HiraState,
                        h.hira_state_type_id AS HiraStateTypeId,
                        h.created_on AS CreatedOn,
                        h.modified_on AS ModifiedOn,
                        h.created_by AS CreatedBy,
                        u.display_name AS CreatedByName
                    FROM hira_v2 h
                    LEFT JOIN incident_locations il ON il.id = h.site_id
                    LEFT JOIN category_configurations cc ON cc.id = h.category_id
                    LEFT JOIN users u ON u.id = h.created_by
                    WHERE h.organisation_id = @OrgId
                      AND h.id = @HiraId
                      AND h.status = @Status
                    LIMIT 1;",
                    new { OrgId = orgId, HiraId = hiraId, Status = RecordStatus.Active }).ConfigureAwait(false);

                // Stops before the checks queries so a missing or foreign HIRA returns null, not
                // an empty DTO.
                if (dto is null)
                    return null;

                // This lookup has no organisation filter; it is only reached after the header
                // query confirmed the HIRA belongs to orgId. ORDER BY id DESC picks the latest
                // active row.
                var checksRaw = await _conn.QueryFirstOrDefaultAsync<string>(@"
                    SELECT checks
                    FROM hira_checks_v2
                    WHERE hira_id = @HiraId
                      AND status = @Status
                    ORDER BY id DESC
                    LIMIT 1;",
                    new { HiraId = hiraId, Status = RecordStatus.Active }).ConfigureAwait(false);

                // A null, empty or whitespace column leaves Checks at its default instead of
                // trying to parse it.
                if (!string.IsNullOrWhiteSpace(checksRaw))
                {
                    try
                    {
                        dto.Checks = JToken.Parse(checksRaw);
                    }
                    catch
                    {
                        // Text that is not valid JSON is returned as a plain string. For example
                        // {"a":1} becomes a JObject, while the bare word abc fails to parse and is
                        // passed on as "abc".
                        dto.Checks = checksRaw;
                    }
                }

                // Same newest-active-row lookup as above, repeated for the action_checks column.
                var actionChecksRaw = await _conn.QueryFirstOrDefaultAsync<string>(@"
                    SELECT action_checks
                    FROM hira_checks_v2
                    WHERE hira_id = @HiraId
                      AND status = @Status
                    ORDER BY id DESC
                    LIMIT 1;",
                    new { HiraId = hiraId, Status = RecordStatus.Active }).ConfigureAwait(false);

                if (!string.IsNullOrWhiteSpace(actionChecksRaw))
                {
                    try
                    {
                        dto.ActionChecks = JToken.Parse(actionChecksRaw);
                    }
                    catch
                    {
                        dto.ActionChecks = actionChecksRaw;
                    }
                }

                return dto;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns one page of the filtered list, or all matches when paging is not requested,
        /// together with the total match count.
        /// </summary>
        public async Task<HiraV2ListResultDto> GetAllHiraV2Async(int orgId, HiraV2FilterParamDto filter)
        {
            var isOpened = false;

            try
            {
                // A null filter means no filters, default sort by id descending, and no paging.
                filter ??= new HiraV2FilterParamDto();

                // The module repository is built on this repo's own connection. Its lookup runs
                // before OpenConnection here.
                var moduleRepo = new TaltetorRepo(_conn);

                var moduleName = "HIRA V2";
                // The module id is only used by association filters, as the source side of
                // module_record_associations.
                var sourceModuleId = moduleRepo.GetMimetoModuleIdByModuleName(moduleName);

                // Paging decides both the SQL shape and how the total is read, so it is computed
                // once and passed to the query builder.
                var hasPaging = HasPaging(filter);
                var query = BuildGetAllQuery(filter, hasPaging);

                isOpened = OpenConnection();

                var rows = new List<HiraV2ResponseDto>();
                int totalRecords = 0;

                // The parameter builder skips the same empty entries as the query builder, so
                // every @ placeholder in the text has a value.
                var dynamicParameters = BuildGetAllParameters(orgId, filter, sourceModuleId);

                if (hasPaging)
                {
                    // The paged SQL holds two statements: the page rows, then FOUND_ROWS().
                    // SQL_CALC_FOUND_ROWS makes the second give the count without the LIMIT. Both
                    // results must be read in this order.
                    using var result = await _conn.QueryMultipleAsync(query, dynamicParameters).ConfigureAwait(false);
                    rows = (await result.ReadAsync<HiraV2ResponseDto>().ConfigureAwait(false)).ToList();
                    // FOUND_ROWS is cast to SIGNED and read as long, then narrowed to int. An
                    // empty second result gives 0.
                    totalRecords = Convert.ToInt32((await result.ReadAsync<long>().ConfigureAwait(false)).ToList().FirstOrDefault());
                }
                else
                {
                    rows = (await _conn.QueryAsync<HiraV2ResponseDto>(query, dynamicParameters).ConfigureAwait(false)).ToList();
                    // Without LIMIT every match is returned, so the list length is the total.
                    totalRecords = rows.Count;
                }

                return new HiraV2ListResultDto
                {
                    Hiras = rows,
                    RecordCount = totalRecords
                };
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Paging needs both a page number and a positive limit. For example PageNumber 2 with
        /// PageLimit 0, or with PageLimit null, returns every row.
        /// </summary>
        private static bool HasPaging(HiraV2FilterParamDto filter)
        {
            return filter.PageNumber.HasValue && filter.PageLimit.HasValue && filter.PageLimit.Value > 0;
        }

        /// <summary>
        /// Maps only the first requested sort key to a fixed SQL column. The caller's text never
        /// goes into the SQL; only these literals do.
        /// </summary>
        private static string GetSortColumn(HiraV2FilterParamDto filter)
        {
            var sortColumn = filter.SortingColumn?.FirstOrDefault() ?? string.Empty;

            // Trim plus lower-case makes " SiteName " and "sitename" the same key.
            switch (sortColumn.Trim().ToLowerInvariant())
            {
                case "uid":
                    return "h.uid";
                case "id":
                    return "h.id";
                case "site":
                case "sitename":
                    return "il.location_name";
                case "category":
                case "categoryname":
                    return "cc.name";
                case "createdby":
                case "createdbyname":
                    return "u.display_name";
                case "hirastate":
                // "status" sorts by the workflow state text, not by the record status column,
                // which is always active in this query.
                case "status":
                    return "h.hira_state";
                case "createdon":
                    return "h.created_on";
                default:
                    // Empty, null or unknown keys fall back to the id, so ORDER BY always has a
                    // column.
                    return "h.id";
            }
        }

        /// <summary>
        /// Only "asc" in any case gives ascending order. Null, empty or any other text gives DESC,
        /// so the default list is newest id first.
        /// </summary>
        private static string GetSortOrder(HiraV2FilterParamDto filter)
        {
            var sortOrder = filter.SortingOrder?.FirstOrDefault() ?? string.Empty;
            return string.Equals(sortOrder, "asc", StringComparison.OrdinalIgnoreCase) ? "ASC" : "DESC";
        }

        /// <summary>
        /// Clauses are appended in the order SQL requires: select list, joins and base WHERE,
        /// optional filters, ORDER BY, then LIMIT and the count statement.
        /// </summary>
        private static string BuildGetAllQuery(HiraV2FilterParamDto filter, bool hasPaging)
        {
            var query = new StringBuilder();

            // SQL_CALC_FOUND_ROWS is only added when paging, because only then is FOUND_ROWS read.
            query.Append(hasPaging ? "SELECT SQL_CALC_FOUND_ROWS " : "SELECT ");
            // The checks join matches every active checks row of a HIRA, so a HIRA with two active
            // checks rows appears twice and one with none still appears with null check strings.
            query.Append(@"
                h.id AS Id,
                h.uid AS Uid,
                h.organisation_id AS OrganisationId,
                h.site_id AS SiteId,
                il.location_name AS SiteName,
                h.category_id AS CategoryId,
                cc.name AS CategoryName,
                h.hira_state AS HiraState,
                h.hira_state_type_id AS HiraStateTypeId,
                h.created_on AS CreatedOn,
                h.created_by AS CreatedBy,
                u.display_name AS CreatedByName,
                h.modified_on AS ModifiedOn,
                hc.action_checks AS ActionChecksString,
                hc.list_page_checks AS ListPageChecksString
            FROM hira_v2 h
            LEFT JOIN incident_locations il
                ON il.id = h.site_id
            LEFT JOIN category_configurations cc
                ON cc.id = h.category_id
            LEFT JOIN users u
                ON u.id = h.created_by
            LEFT JOIN hira_checks_v2 hc
                ON hc.hira_id = h.id
                AND hc.status = @Status
            WHERE h.organisation_id = @OrgId
              AND h.status = @Status");

            // Filters are appended after the base WHERE, so each starts with AND.
            AppendGetAllFilters(query, filter);

            // The column and direction are fixed strings from the two mappers, so concatenating
            // them into the text is required; ORDER BY cannot take parameters.
            query.Append(" ORDER BY " + GetSortColumn(filter) + " " + GetSortOrder(filter));

            if (hasPaging)
            {
                // MySQL reads LIMIT a, b as offset then count, so the PageNumber parameter holds
                // an offset, not a page. Page 3 of 20 binds 40 and 20.
                query.Append(" LIMIT @PageNumber, @PageLimit; ");
                query.Append("SELECT CAST(FOUND_ROWS() AS SIGNED);");
            }

            return query.ToString();
        }

        private static void AppendGetAllFilters(StringBuilder query, HiraV2FilterParamDto filter)
        {
            if (filter.SiteIds != null && filter.SiteIds.Any())
                query.Append(" AND h.site_id IN @SiteIds");
            
            if (filter.CategoryIds != null && filter.CategoryIds.Any())
                query.Append(" AND h.category_id IN @CategoryIds");
            
            if (filter.HiraStatusId != null && filter.HiraStatusId.Any())
                query.Append(" AND h.hira_state_type_id IN @HiraStatusId");
            
            // DATE() on both sides drops the time, so FromDate and ToDate are inclusive of whole
            // days whatever time they carry.
            if (filter.FromDate.HasValue)
                query.Append(" AND DATE(h.created_on) >= DATE(@FromDate)");
            
            if (filter.ToDate.HasValue)
                query.Append(" AND DATE(h.created_on) <= DATE(@ToDate)");
            
            // One search term is matched with LIKE against several columns; the parameter builder
            // wraps it in % so it matches anywhere in the text.
            if (!string.IsNullOrWhiteSpace(filter.SearchTerm))
            {
                query.Append(@"
                    AND (
                        h.uid LIKE @SearchTerm
                        OR il.location_name LIKE @SearchTerm
                        OR cc.name LIKE @SearchTerm
                        OR h.hira_state LIKE @SearchTerm
                        OR u.display_name LIKE @SearchTerm");

                // Dates are formatted as day, abbreviated month name and four-digit year, so a
                // search for a month abbreviation or a year finds records created or modified
                // then.
                query.Append(@" OR DATE_FORMAT(h.created_on, '%d-%b-%Y') LIKE @SearchTerm");
                query.Append(@" OR DATE_FORMAT(h.modified_on, '%d-%b-%Y') LIKE @SearchTerm
                    )");
            }
            
            // Asking for pending items with no ids forces an always-false condition, so the result
            // is empty rather than unfiltered.
            if (filter.ShowPendingWithMe)
            {
                if (filter.PendingWithMeIds != null && filter.PendingWithMeIds.Any())
                    query.Append(" AND h.id IN @PendingWithMeIds");
                else
                    query.Append(" AND 1=0");
            }

            AppendAssociationFilters(query, filter.AssociationFilters);
        }

        /// <summary>
        /// Each non-empty association filter adds its own EXISTS, so a HIRA must be linked to
        /// matching records in every listed target module, not in any one of them.
        /// </summary>
        private static void AppendAssociationFilters(
            StringBuilder query,
            List<ModuleAssociationFilterDto> associationFilters)
        {
            if (associationFilters == null || !associationFilters.Any())
                return;

            for (var i = 0; i < associationFilters.Count; i++)
            {
                var association = associationFilters[i];

                // Entries without target ids are skipped but keep their index i, which the
                // parameter builder uses the same way, so suffixed names stay aligned. With
                // filters [A, empty, C] the SQL uses suffixes 0 and 2.
                if (association.TargetRecordIds == null || !association.TargetRecordIds.Any())
                    continue;

                // Only active links whose association config is active and marked primary count.
                // The suffix _{i} keeps each filter's placeholders distinct.
                query.Append($@"
                    AND EXISTS (
                        SELECT 1
                        FROM module_record_associations mra
                        INNER JOIN org_module_association_configs omac
                            ON mra.association_config_id = omac.id
                        WHERE mra.source_record_id = h.id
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
        /// Adds every value the query text may reference. Unused values such as empty lists or a
        /// search pattern are harmless, because parameters the SQL does not name are not
        /// referenced.
        /// </summary>
        private static DynamicParameters BuildGetAllParameters(int orgId, HiraV2FilterParamDto filter, int sourceModuleId)
        {
            var hasPaging = HasPaging(filter);
            var pageNumber = filter.PageNumber;
            var pageLimit = filter.PageLimit;

            // The null-forgiving reads are covered by HasPaging, which already required both
            // values.
            var offset = hasPaging
                ? GetPageOffset(pageNumber!.Value, pageLimit!.Value)
                : (int?)null;

            var dynamicParams = new DynamicParameters();

            dynamicParams.Add("OrgId", orgId);
            dynamicParams.Add("Status", RecordStatus.Active);
            dynamicParams.Add("SiteIds", filter.SiteIds ?? new List<int>());
            dynamicParams.Add("CategoryIds", filter.CategoryIds ?? new List<int>());
            // A null term becomes "%%", which is only bound, never used, because the search clause
            // is appended only for non-blank terms. Trim drops surrounding spaces, so " pump "
            // searches for %pump%.
            dynamicParams.Add("SearchTerm", $"%{filter.SearchTerm?.Trim()}%");
            dynamicParams.Add("HiraStatusId", filter.HiraStatusId ?? new List<int>());
            dynamicParams.Add("FromDate", filter.FromDate);
            dynamicParams.Add("ToDate", filter.ToDate);
            // Holds the row offset, not the page number, to match the LIMIT offset, count form.
            dynamicParams.Add("PageNumber", offset);
            dynamicParams.Add("PageLimit", pageLimit);
            dynamicParams.Add("SourceModuleId", sourceModuleId);

            // Same condition as the IN @PendingWithMeIds clause, so the parameter exists exactly
            // when the SQL names it.
            if (filter.ShowPendingWithMe && filter.PendingWithMeIds != null && filter.PendingWithMeIds.Any())
            {
                dynamicParams.Add("PendingWithMeIds", filter.PendingWithMeIds);
            }

            if (filter.AssociationFilters != null && filter.AssociationFilters.Any())
            {
                for (var i = 0; i < filter.AssociationFilters.Count; i++)
                {
                    var association = filter.AssociationFilters[i];

                    // Must skip exactly the entries AppendAssociationFilters skips, or a suffixed
                    // placeholder would have no value.
                    if (association.TargetRecordIds == null || !association.TargetRecordIds.Any())
                        continue;

                    dynamicParams.Add($"TargetModuleId_{i}", association.TargetModuleId);
                    dynamicParams.Add($"TargetRecordIds_{i}", association.TargetRecordIds);
                }
            }

            return dynamicParams;
        }

        /// <summary>
        /// Converts a 1-based page to a row offset. Page 3 with limit 25 gives (3 - 1) * 25 = 50,
        /// and page 0 or a negative page is clamped to 1, giving offset 0.
        /// </summary>
        private static int GetPageOffset(int pageNumber, int pageLimit)
        {
            return (Math.Max(pageNumber, 1) - 1) * pageLimit;
        }

        /// <summary>
        /// Returns the active category's short code for this organisation and module, or null when
        /// no such category exists.
        /// </summary>
        public async Task<string?> GetCategoryShortCodeByIdAsync(int orgId, int categoryId, int moduleId)
        {
            var isOpened = false;

            try
            {
                isOpened = OpenConnection();

                return await _conn.QueryFirstOrDefaultAsync<string>(@"
                    SELECT short_code
                    FROM category_configurations
                    WHERE id = @CategoryId
                      AND organisation_id = @OrganisationId
                      AND status = @Status
                      AND module_id = @ModuleId
                    LIMIT 1;",
                    new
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
        /// Returns every HIRA uid of the organisation with no status filter, so soft-deleted
        /// records' uids are included too.
        /// </summary>
        public async Task<List<string>> GetExistingHiraV2UidsAsync(int orgId)
        {
            var isOpened = false;

            try
            {
                isOpened = OpenConnection();

                var result = await _conn.QueryAsync<string>(@"
                    SELECT uid
                    FROM hira_v2
                    WHERE organisation_id = @OrgId;",
                    new { OrgId = orgId }).ConfigureAwait(false);

                // An empty table gives an empty list rather than null.
                return result?.ToList() ?? new List<string>();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Synchronous, unlike the rest of the repository. It opens the shared connection and
        /// passes it to the helper.
        /// </summary>
        public List<int> GetPendingWithMeHiraIds(int orgId, int moduleId, int currentUserId)
        {
            var isOpened = false;

            try
            {
                isOpened = OpenConnection();

                // The helper is given the HIRA table and column names so it can work on this
                // module's tables. The argument order must match its parameter list.
                return PendingWithMeQueryHelper.GetPendingWithMeEntityIds(
                    _conn,
                    orgId,
                    moduleId,
                    currentUserId,
                    "hira_v2",
                    "hira_checks_v2",
                    "hira_id",
                    "hira_state",
                    "hira_state_type_id",
                    "category_id",
                    "created_by"
                );
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns only the category id, as CategoryTypeId, for the workflow dimension lookup. Null
        /// when the HIRA is missing, inactive or in another organisation.
        /// </summary>
        public async Task<EntityWorkflowDimensionsDto?> GetDimensionsDataFromHiraV2ByIdAsync(int orgId, int hiraId)
        {
            var isOpened = false;

            try
            {
                isOpened = OpenConnection();

                return await _conn.QueryFirstOrDefaultAsync<EntityWorkflowDimensionsDto>(@"
                    SELECT
                        category_id AS CategoryTypeId
                    FROM hira_v2
                    WHERE organisation_id = @OrgId
                      AND id = @HiraId
                      AND status = @Status",
                    new { OrgId = orgId, HiraId = hiraId, Status = RecordStatus.Active }).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
    }
}

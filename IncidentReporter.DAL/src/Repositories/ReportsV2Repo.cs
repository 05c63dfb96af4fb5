/*
 * Reads and writes incident reports in the reports_v2 table and their check data in
 * report_checks_v2 with Dapper over a MySQL connection held by BaseRepo. Each method brackets its
 * SQL between OpenConnection and a CloseConnection call in a finally block, handing back the flag
 * OpenConnection returned; write methods given an IDbTransaction skip both steps so the caller can
 * group several writes on its own open connection. Most lookups filter on Active status and, on
 * reports_v2, on organisation, and deletes are soft, switching status to Inactive. The list query
 * is assembled from a filter DTO by private helpers that pick sorting and paging, append optional
 * WHERE clauses and bind matching parameters, with an optional second statement returning the
 * total row count.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
using IncidentReporter.DAL.Models.DTOs.ReportsV2;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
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
    /// Holds no state of its own beyond the connection inherited from BaseRepo, so every method
    /// here runs its SQL on that one _conn; the string constructor lets the base build the
    /// connection, and the connection constructor lets it share one with other repositories.
    /// </summary>
    public class ReportsV2Repo : BaseRepo
    {
        // =========================================================================
        // Constructors — passes connection string (or existing connection) up to BaseRepo
        // =========================================================================

        public ReportsV2Repo(string connectionString) : base(connectionString) { }

        /// <summary>
        /// Uses an existing connection, which lets several repositories share one connection and
        /// transaction. TaltetorRepo is built this way inside GetAllReportsV2Async.
        /// </summary>
        public ReportsV2Repo(MySqlConnection conn) : base(conn) { }

        /// <summary>
        /// Validates whether a given category ID exists and is Active
        /// for the specified organisation and module.
        /// Returns true if valid; false if categoryId is not positive, invalid, or belongs
        /// to a different organisation or module, or is not Active.
        /// </summary>
        public async Task<bool> IsValidReportsV2CategoryIdAsync(int orgId,int categoryId,int moduleId)
        {
            // A non-positive id is rejected before any connection work, so a caller passing 0 or a
            // negative placeholder gets false without a database round trip.
            if (categoryId <= 0)
            {
                return false;
            }

            // Starts false so that, if OpenConnection throws, the finally block still passes a
            // defined flag to CloseConnection.
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                const string sql = @"
                    SELECT COUNT(1)
                    FROM category_configurations
                    WHERE organisation_id = @OrgId
                      AND status = @Status
                      AND module_id = @ModuleId
                      AND id = @CategoryId;";

                // The scalar COUNT is read as int and only compared with zero, so the method
                // reports existence and never how many rows matched.
                var count = await _conn.ExecuteScalarAsync<int>(
                    sql,
                    new { OrgId = orgId, CategoryId = categoryId, Status = RecordStatus.Active, ModuleId = moduleId }).ConfigureAwait(false);

                return count > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Retrieves the short_code of a category by its ID, scoped to the given
        /// organisation, module and Active status.
        /// Returns null when the category does not exist or does not belong to the org.
        /// </summary>
        public async Task<string> GetReportsV2CategoryShortCodeByIdAsync(int orgId, int categoryId, int moduleId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                const string sql = @"
                    SELECT short_code
                    FROM category_configurations
                    WHERE id = @CategoryId
                      AND organisation_id = @OrganisationId
                      AND status = @Status
                      AND module_id = @ModuleId
                    LIMIT 1;";

                // Dapper maps the first column of the first row to a string; no matching row gives
                // default(string), which is null, and a matching row whose short_code is NULL also
                // gives null, so the two cases look the same to the caller.
                return await _conn.QueryFirstOrDefaultAsync<string>(
                    sql,
                    new { CategoryId = categoryId, OrganisationId = orgId, Status = RecordStatus.Active ,ModuleId = moduleId}).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the list of UIDs already in use in reports_v2 for the given
        /// organisation.
        /// </summary>
        public async Task<List<string>> GetExistingReportsV2UidsAsync(int orgId)
        {
            bool isOpened = false;
  
            try
            {
                isOpened = OpenConnection();

                const string sql = @"
                    SELECT uid
                    FROM reports_v2
                    WHERE organisation_id = @OrgId;";

                // No status filter is applied, so uids of soft-deleted (Inactive) rows are
                // returned too and still count as in use; duplicates, if any, are not removed.
                var results = await _conn.QueryAsync<string>(sql, new { OrgId = orgId }).ConfigureAwait(false);
                return results.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Inserts a new row into reports_v2 and returns the auto-generated id.
        /// CreatedOn, ModifiedOn, CreatedBy, ModifiedBy, and ReportsV2State are expected
        /// to be fully populated on the incoming ReportsV2Dbo by the time it reaches
        /// this method — no field transformation is performed here.
        /// </summary>
        public async Task<int> InsertReportsV2Async(ReportsV2Dbo reportsV2, IDbTransaction tx = null)
        {
            bool isOpened = false;

            try
            {
                // With a caller transaction nothing is opened here: the caller must already have
                // _conn open with the transaction started on it, and keeps ownership of both.
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                // The INSERT and SELECT LAST_INSERT_ID() run as one command on the same
                // connection, so the value read back is the id MySQL generated for this insert in
                // this session.
                const string sql = @"
                    INSERT INTO reports_v2
                        (uid, organisation_id, site_id, category_id,
                         reports_v2_state,
                         reports_v2_state_type_id, created_on, modified_on,
                         created_by, modified_by, status)
                    VALUES
                        (@Uid, @OrganisationId, @SiteId, @CategoryId,
                         @ReportsV2State,
                         @ReportsV2StateTypeId, @CreatedOn, @ModifiedOn,
                         @CreatedBy, @ModifiedBy, @Status);
                    SELECT LAST_INSERT_ID();";

                // Dapper binds each @Name from the same-named property of reportsV2;
                // ExecuteScalarAsync<int> takes the first column of the first result set, which is
                // the LAST_INSERT_ID row because the INSERT returns none.
                return await _conn.ExecuteScalarAsync<int>(sql, reportsV2, transaction: tx).ConfigureAwait(false);
            }
            finally
            {
                // Mirrors the open step: CloseConnection is reached only when this method did its
                // own open, leaving a caller's transaction connection untouched.
                if (tx == null)
                {
                    CloseConnection(isOpened);
                }
            }
        }

        /// <summary>
        /// Updates an existing reports_v2 row by its auto-increment PK (ReportsV2.Id).
        /// Only the mutable fields listed in the SET clause are written — counter and
        /// audit columns (created_*, uid, organisation_id) are
        /// intentionally excluded and left unchanged.
        /// The WHERE clause scopes by organisation_id and status so a caller cannot
        /// accidentally touch another tenant's row.
        /// Returns the number of rows affected (1 = success, 0 = not found / wrong org).
        /// </summary>
        public async Task<int> UpdateReportsV2Async(ReportsV2Dbo reportsV2, IDbTransaction tx = null)
        {
            bool isOpened = false;

            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                // Status sits in the WHERE clause, not the SET, so this method can never change a
                // row's status, and the DBO's Status must equal the row's current status; a DBO
                // read through GetReportsV2ByIdRecordAsync carries Active and matches an active
                // row.
                const string sql = @"
                    UPDATE reports_v2
                    SET
                        site_id = @SiteId,
                        category_id = @CategoryId,
                        reports_v2_state = @ReportsV2State,
                        reports_v2_state_type_id = @ReportsV2StateTypeId,
                        modified_on = @ModifiedOn,
                        modified_by = @ModifiedBy
                    WHERE organisation_id = @OrganisationId
                      AND id = @Id
                      AND status = @Status;";

                return await _conn.ExecuteAsync(sql, reportsV2, transaction: tx).ConfigureAwait(false);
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
        /// Inserts a new row into report_checks_v2.
        /// All field assignments are expected to be fully resolved on the incoming
        /// ReportsV2ChecksDbo by the service layer before this method is called —
        /// no field transformation is performed here.
        /// </summary>
        public async Task<int> InsertReportsV2ChecksAsync(ReportsV2ChecksDbo reportsV2Checks,IDbTransaction tx = null)
        {
            bool isOpened = false;

            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                // Every check column, including transition_history, comes straight from the DBO;
                // the return value is ExecuteAsync's affected-row count, 1 for a successful single
                // insert, not the new row's id.
                const string sql = @"
                INSERT INTO report_checks_v2
                 (reports_v2_id, organisation_id, checks, action_checks, list_page_checks,
                 created_on, modified_on, created_by, modified_by, status, transition_history)
                VALUES
                 (@ReportsV2Id, @OrganisationId, @Checks, @ActionChecks, @ListPageChecks,
                 @CreatedOn, @ModifiedOn, @CreatedBy, @ModifiedBy, @Status, @TransitionHistory);";

                return await _conn.ExecuteAsync(sql, reportsV2Checks, transaction: tx).ConfigureAwait(false);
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
        /// Soft-deletes all active report_checks_v2 rows linked to a reports_v2 row.
        /// </summary>
        public async Task<int> SoftDeleteReportsV2ChecksByReportsV2IdAsync(
            int reportsV2Id,
            int currentUserId,
            IDbTransaction tx = null)
        {
            bool isOpened = false;

            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                // Matches by reports_v2_id and Active status only, so every active check row for
                // that report is marked Inactive in one statement and the return is how many were
                // switched; 0 means none were active.
                const string sql = @"
                    UPDATE report_checks_v2
                    SET
                        status = @InactiveStatus,
                        modified_on = @UtcNow,
                        modified_by = @CurrentUserId
                    WHERE reports_v2_id = @ReportsV2Id
                      AND status = @ActiveStatus;";

                // modified_on comes from DateTime.UtcNow on the application server rather than
                // from a database function, so the stored time follows that machine's clock.
                return await _conn.ExecuteAsync(
                    sql,
                    new
                    {
                        CurrentUserId = currentUserId,
                        ReportsV2Id = reportsV2Id,
                        UtcNow = DateTime.UtcNow,
                        ActiveStatus = RecordStatus.Active,
                        InactiveStatus = RecordStatus.Inactive
                    },
                    transaction: tx).ConfigureAwait(false);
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
        /// Updates active checks for a single reports_v2 row.
        /// The lookup is expected to use reports_v2_id on the incoming DBO.
        /// </summary>
        public async Task<int> UpdateReportsV2ChecksAsync(ReportsV2ChecksDbo checksDbo, IDbTransaction tx = null)
        {
            bool isOpened = false;

            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                // Every active row for the report and organisation is overwritten with the same
                // three check columns and audit fields; a soft-deleted check row never matches and
                // is never updated.
                const string sql = @"
                    UPDATE report_checks_v2
                    SET
                        checks = @Checks,
                        action_checks = @ActionChecks,
                        list_page_checks = @ListPageChecks,
                        modified_on = @ModifiedOn,
                        modified_by = @ModifiedBy
                    WHERE reports_v2_id = @ReportsV2Id
                      AND organisation_id = @OrganisationId
                      AND status = @Status;";

                // An explicit parameter object is built instead of passing checksDbo, which is how
                // RecordStatus.Active replaces whatever Status the DBO carries in the WHERE match.
                return await _conn.ExecuteAsync(
                    sql,
                    new
                    {
                        Checks = checksDbo.Checks,
                        ActionChecks = checksDbo.ActionChecks,
                        ListPageChecks = checksDbo.ListPageChecks,
                        ModifiedOn = checksDbo.ModifiedOn,
                        ModifiedBy = checksDbo.ModifiedBy,
                        ReportsV2Id = checksDbo.ReportsV2Id,
                        OrganisationId = checksDbo.OrganisationId,
                        Status = RecordStatus.Active,
                        TransitionHistory = checksDbo.TransitionHistory
                    },
                    transaction: tx).ConfigureAwait(false);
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
        /// Retrieves a single ReportsV2 record by organisation and internal ID.
        /// </summary>
        public async Task<ReportsV2Dbo> GetReportsV2ByIdRecordAsync(int orgId, int reportsV2Id)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                // Each column is aliased to the ReportsV2Dbo property name so Dapper maps by name;
                // renaming a column without keeping its alias would leave that property at its
                // default value.
                const string sql = @"
                    SELECT
                        id AS Id,
                        uid AS Uid,
                        organisation_id AS OrganisationId,
                        site_id AS SiteId,
                        category_id AS CategoryId,
                        reports_v2_state AS ReportsV2State,
                        reports_v2_state_type_id AS ReportsV2StateTypeId,
                        created_on AS CreatedOn,
                        modified_on AS ModifiedOn,
                        created_by AS CreatedBy,
                        modified_by AS ModifiedBy,
                        status AS Status
                    FROM reports_v2
                    WHERE organisation_id = @OrgId
                      AND id = @ReportsV2Id
                      AND status = @Status
                    LIMIT 1;";

                // Returns null when no active row exists for the id in this organisation,
                // including a row that exists but has been soft-deleted.
                return await _conn.QueryFirstOrDefaultAsync<ReportsV2Dbo>(
                    sql,
                    new
                    {
                        OrgId = orgId,
                        ReportsV2Id = reportsV2Id,
                        Status = RecordStatus.Active
                    }).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Fetches full report details by reports_v2 id, including enriched columns and latest checks.
        /// </summary>
        public async Task<ReportsV2ResponseDto> GetReportsV2DetailsByIdAsync(int orgId, int reportsV2Id)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                // The three LEFT JOINs add display names for site, category and creator; a missing
                // location, category or user still returns the report, with that name null.
                // created_by is mapped twice, to InitiatedBy and CreatedBy.
                const string sql = @"
                   SELECT
                       reports_v2.id AS Id,
                       reports_v2.uid AS Uid,
                       reports_v2.organisation_id AS OrganisationId,
                       reports_v2.site_id AS SiteId,
                       il.location_name AS SiteName,
                       reports_v2.category_id AS CategoryId,
                       cc.name AS CategoryName,
                       reports_v2.created_by AS InitiatedBy,
                       u.display_name AS InitiatedByName,
                       reports_v2.reports_v2_state 
                           AS ReportsV2StatusName,
                       reports_v2.reports_v2_state_type_id 
                           AS ReportsV2StatusId,
                       reports_v2.created_on AS CreatedOn,
                       reports_v2.modified_on AS ModifiedOn,
                       reports_v2.created_by AS CreatedBy,
                       reports_v2.modified_by AS ModifiedBy,
                       reports_v2.status AS Status
                   FROM reports_v2
                   LEFT JOIN incident_locations il ON il.id = reports_v2.site_id
                   LEFT JOIN category_configurations cc ON cc.id = reports_v2.category_id
                   LEFT JOIN users u ON u.id = reports_v2.created_by
                   WHERE reports_v2.organisation_id = @OrgId
                     AND reports_v2.id = @ReportsV2Id
                     AND reports_v2.status = @Status
                   LIMIT 1;";

                var dto = await _conn.QueryFirstOrDefaultAsync<ReportsV2ResponseDto>(
                    sql,
                    new { OrgId = orgId, ReportsV2Id = reportsV2Id, Status = RecordStatus.Active }).ConfigureAwait(false);

                // Stops before the checks queries when the report is absent, so a missing or
                // other-organisation report costs one round trip and returns null.
                if (dto == null) return null;

                // Picks the newest active check row by highest id; this lookup has no organisation
                // filter and relies on reportsV2Id having been matched to orgId by the query
                // above.
                const string checksSql = @"
                    SELECT checks
                    FROM report_checks_v2
                    WHERE reports_v2_id = @ReportsV2Id
                      AND status = @Status
                    ORDER BY id DESC
                    LIMIT 1;";

                var checksRaw = await _conn.QueryFirstOrDefaultAsync<string>(
                    checksSql,
                    new { ReportsV2Id = reportsV2Id, Status = RecordStatus.Active }).ConfigureAwait(false);

                // Null or whitespace text leaves dto.Checks unset; otherwise it is parsed as JSON
                // so the response carries a structured token, and text that fails to parse is
                // stored as the raw string instead of throwing.
                if (!string.IsNullOrWhiteSpace(checksRaw))
                {
                    try { dto.Checks = JToken.Parse(checksRaw); }
                    catch { dto.Checks = checksRaw; }
                }

                // Uses the same filter and ordering as the checks query, so both values come from
                // the same newest active row, even when that row's action_checks is null; the
                // result gets the same parse-or-fallback handling.
                const string actionChecksSql = @"
                    SELECT action_checks
                    FROM report_checks_v2
                    WHERE reports_v2_id = @ReportsV2Id
                      AND status = @Status
                    ORDER BY id DESC
                    LIMIT 1;";

                var actionChecksRaw = await _conn.QueryFirstOrDefaultAsync<string>(
                    actionChecksSql,
                    new { ReportsV2Id = reportsV2Id, Status = RecordStatus.Active }).ConfigureAwait(false);

                if (!string.IsNullOrWhiteSpace(actionChecksRaw))
                {
                    try { dto.ActionChecks = JToken.Parse(actionChecksRaw); }
                    catch { dto.ActionChecks = actionChecksRaw; }
                }

                return dto;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Fetches report_id list by category ids.
        /// </summary>
        public async Task<List<int>> GetRecordIdsByCategoryIdsAsync(int orgId, List<int> categoryIds)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                // Dapper expands IN @CategoryIds into one parameter per list item; an empty list
                // becomes a condition that matches nothing, so the method then returns an empty
                // list.
                const string sql = @"
                    SELECT id
                    FROM reports_v2
                    WHERE organisation_id = @OrgId
                      AND category_id IN @CategoryIds
                      AND status = @Status";

                var reportIds = await _conn.QueryAsync<int>(
                    sql,
                    new
                    {
                        OrgId = orgId,
                        CategoryIds = categoryIds,
                        Status = RecordStatus.Active
                    }).ConfigureAwait(false);

                return reportIds.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Fetches entity-state workflow dimensions (category type) for a reports_v2 record.
        /// </summary>
        public async Task<EntityWorkflowDimensionsDto> GetDimensionsDataFromReportsV2ByIdAsync(int orgId, int reportsV2Id)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                // category_id is aliased to CategoryTypeId, the property name the workflow DTO
                // carries, so the report's category is returned as its workflow dimension; no
                // active row in the organisation yields null.
                const string sql = @"
                    SELECT
                        reports_v2.category_id AS CategoryTypeId
                    FROM reports_v2
                    WHERE reports_v2.organisation_id = @OrgId
                      AND reports_v2.id = @ReportsV2Id
                      AND reports_v2.status = @Status";

                return await _conn.QueryFirstOrDefaultAsync<EntityWorkflowDimensionsDto>(
                    sql,
                    new { OrgId = orgId, ReportsV2Id = reportsV2Id, Status = RecordStatus.Active }).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        // =========================================================================
        // GetAll
        // =========================================================================

        /// <summary>
        /// Returns a paginated list of reports_v2 records for the given organisation,
        /// plus the total filtered row count.
        /// </summary>
        public async Task<ReportsV2ListResponseDto> GetAllReportsV2Async(int orgId, ReportsV2FilterParamDto filter)
        {
            bool isOpened = false;
            try
            {
                // A null filter is replaced with a new ReportsV2FilterParamDto so the helpers
                // below can read its properties without first checking the filter itself.
                filter = filter ?? new ReportsV2FilterParamDto();

                // The module lookup runs on the shared connection before OpenConnection is called
                // below. It depends on TaltetorRepo handling the connection state itself.
                var taltetorRepo = new TaltetorRepo(_conn);
                // The module id looked up by name is bound later as @SourceModuleId, used only
                // inside the association EXISTS subqueries.
                int sourceModuleId = taltetorRepo.GetMimetoModuleIdByModuleName("Reports V2");

                // Paging, sort column, sort order and SQL text are derived before the connection
                // opens; BuildGetAllParameters calls HasPaging again on the same filter, so the
                // LIMIT clause and its bound values always agree.
                bool hasPaging = HasPaging(filter);
                string sortColumn = GetSortColumn(filter);
                string sortOrder = GetSortOrder(filter);
                string query = BuildGetAllQuery(filter, hasPaging, sortColumn, sortOrder);

                isOpened = OpenConnection();

                List<ReportsV2ResponseDto> reportsList = new List<ReportsV2ResponseDto>();
                int totalFilteredCount = 0;

                var parameters = BuildGetAllParameters(orgId, sourceModuleId, filter);

                if (hasPaging)
                {
                    // With paging the SQL holds two statements; the grid returned by
                    // QueryMultipleAsync must be read in order, first the page of rows, then the
                    // single FOUND_ROWS value.
                    using (SqlMapper.GridReader result = await _conn.QueryMultipleAsync(query, parameters).ConfigureAwait(false))
                    {
                        IEnumerable<ReportsV2ResponseDto> rows = await result.ReadAsync<ReportsV2ResponseDto>().ConfigureAwait(false);
                        reportsList = rows.ToList();
                        // FOUND_ROWS is cast to SIGNED and read as long, then narrowed to int;
                        // FirstOrDefault gives 0 if no count row comes back. Example: 45 matching
                        // rows with PageLimit 20 on page 3 returns 5 rows and TotalRecords 45.
                        totalFilteredCount = Convert.ToInt32((await result.ReadAsync<long>().ConfigureAwait(false)).ToList().FirstOrDefault());
                    }
                }
                else
                {
                    IEnumerable<ReportsV2ResponseDto> rows =
                        await _conn.QueryAsync<ReportsV2ResponseDto>(query, parameters).ConfigureAwait(false);

                    reportsList = rows.ToList();
                    // Without paging every matching row is returned, so the list length is itself
                    // the total.
                    totalFilteredCount = reportsList.Count;
                }

                return new ReportsV2ListResponseDto
                {
                    ReportsV2List = reportsList,
                    TotalRecords = totalFilteredCount
                };
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        // -------------------------------------------------------------------------
        // Private helpers — GetAll
        // -------------------------------------------------------------------------

        private static bool HasPaging(ReportsV2FilterParamDto filter)
        {
            // Paging needs both values and a positive limit; PageNumber 2 with PageLimit 0 or null
            // falls through to the unpaged query and returns every row. PageNumber may be zero or
            // negative, which GetPageOffset clamps to the first page.
            return filter.PageNumber.HasValue &&
                   filter.PageLimit.HasValue &&
                   filter.PageLimit.Value > 0;
        }

        private static string GetSortColumn(ReportsV2FilterParamDto filter)
        {
            // Only the first SortingColumn entry is used, trimmed and lower-cased, then mapped
            // through a fixed switch so only the listed column expressions reach the ORDER BY
            // text. Example: " SiteName " becomes "sitename" and maps to il.location_name; a null
            // list, an empty string or an unknown name falls back to reports_v2.id.
            string sortColumn = (filter.SortingColumn?.FirstOrDefault() ?? string.Empty)
                .Trim()
                .ToLowerInvariant();

            switch (sortColumn)
            {
                case "uid":
                    return "reports_v2.uid";

                case "id":
                    return "reports_v2.id";

                case "site":
                case "sitename":
                    return "il.location_name";

                case "category":
                case "categoryname":
                    return "cc.name";

                case "requestedby":
                case "initiatedby":
                    return "u.display_name";

                case "status":
                    return "reports_v2.reports_v2_state";

                case "createdon":
                    return "reports_v2.created_on";

                case "modifiedon":
                    return "reports_v2.modified_on";

                default:
                    return "reports_v2.id";
            }
        }

        private static string GetSortOrder(ReportsV2FilterParamDto filter)
        {
            // Only the first SortingOrder entry counts and only a case-insensitive "asc" gives
            // ASC: "Asc" returns ASC, while null, an empty list, "desc" or any other text returns
            // DESC.
            return filter.SortingOrder != null &&
                   filter.SortingOrder.Any() &&
                   string.Equals(
                       filter.SortingOrder.FirstOrDefault(),
                       "asc",
                       StringComparison.OrdinalIgnoreCase)
                ? "ASC"
                : "DESC";
        }

        private static string BuildGetAllQuery(
            ReportsV2FilterParamDto filter,
            bool hasPaging,
            string sortColumn,
            string sortOrder)
        {
            var query = new StringBuilder();

            // SQL_CALC_FOUND_ROWS makes MySQL record how many rows the query would have returned
            // without LIMIT, which the FOUND_ROWS statement appended below reads back in the same
            // command.
            query.Append(hasPaging
                ? "SELECT SQL_CALC_FOUND_ROWS "
                : "SELECT ");

            // Same select list and joins as GetReportsV2DetailsByIdAsync plus ActionChecks and
            // ListPageChecks; because report_checks_v2 is LEFT joined on active rows only, a
            // report with no active check row still appears with both columns null. @Status serves
            // both the check rows and the reports.
            query.Append(@"
                reports_v2.id AS Id,
                reports_v2.uid AS Uid,
                reports_v2.organisation_id AS OrganisationId,
                reports_v2.site_id AS SiteId,
                il.location_name AS SiteName,
                reports_v2.category_id AS CategoryId,
                cc.name AS CategoryName,
                reports_v2.created_by AS InitiatedBy,
                u.display_name AS InitiatedByName,
                reports_v2.reports_v2_state 
                    AS ReportsV2StatusName,
                reports_v2.reports_v2_state_type_id 
                    AS ReportsV2StatusId,
                reports_v2.created_on AS CreatedOn,
                reports_v2.modified_on AS ModifiedOn,
                reports_v2.created_by AS CreatedBy,
                reports_v2.modified_by AS ModifiedBy,
                reports_v2.status AS Status,
                bmc.action_checks AS ActionChecks,
                bmc.list_page_checks AS ListPageChecks
            FROM reports_v2
            LEFT JOIN incident_locations il ON il.id = reports_v2.site_id
            LEFT JOIN category_configurations cc ON cc.id = reports_v2.category_id
            LEFT JOIN users u ON u.id = reports_v2.created_by
            LEFT JOIN report_checks_v2 bmc
                ON bmc.reports_v2_id = reports_v2.id
                AND bmc.status = @Status
            WHERE reports_v2.organisation_id = @OrgId
              AND reports_v2.status = @Status");

            // Optional filters are appended after the fixed WHERE, so each one begins with AND.
            AppendGetAllFilters(query, filter);

            // ORDER BY cannot take bind parameters, so column and direction are concatenated as
            // text; both come only from GetSortColumn's switch and GetSortOrder's ASC or DESC.
            query.Append(" ORDER BY " + sortColumn + " " + sortOrder);

            if (hasPaging)
            {
                // MySQL's LIMIT offset, count form: @PageNumber is bound to the computed row
                // offset, not the page number. The count statement must stay directly after this
                // SELECT so FOUND_ROWS reports on it.
                query.Append(" LIMIT @PageNumber, @PageLimit; ");
                query.Append("SELECT CAST(FOUND_ROWS() AS SIGNED);");
            }

            return query.ToString();
        }

        private static void AppendGetAllFilters(StringBuilder query, ReportsV2FilterParamDto filter)
        {
            // Plain list filters — IN clause, one column each
            if (filter.SiteIds != null && filter.SiteIds.Any())
            {
                // Each list clause is added only when the list has items, while
                // BuildGetAllParameters binds the list whether or not it is used, so a new list
                // filter needs changes in both places.
                query.Append(" AND reports_v2.site_id IN @SiteIds");
            }

            if (filter.InitiatedBy != null && filter.InitiatedBy.Any())
            {
                query.Append(" AND reports_v2.created_by IN @InitiatedBy");
            }

            if (filter.ReportsV2StatusId != null && filter.ReportsV2StatusId.Any())
            {
                // The filter property ReportsV2StatusId is bound under the plural name
                // ReportsV2StatusIds, so the name here must match the one in
                // BuildGetAllParameters.
                query.Append(" AND reports_v2.reports_v2_state_type_id IN @ReportsV2StatusIds");
            }

            if (filter.CategoryIds != null && filter.CategoryIds.Any())
            {
                query.Append(" AND reports_v2.category_id IN @CategoryIds");
            }

            // Date range filter
            if (filter.FromDate.HasValue)
            {
                // Wrapping both sides in DATE() drops the time of day, so both bounds are whole
                // days and inclusive: a ToDate on a given day keeps rows created at any time that
                // day.
                query.Append(" AND DATE(reports_v2.created_on) >= DATE(@FromDate)");
            }

            if (filter.ToDate.HasValue)
            {
                query.Append(" AND DATE(reports_v2.created_on) <= DATE(@ToDate)");
            }

            // searchTerm filter
            if (!string.IsNullOrWhiteSpace(filter.SearchTerm))
            {
                // One @SearchTerm, wrapped in % by BuildGetAllParameters, is tested against uid,
                // site, category, creator, state and both dates rendered as day-month-year text
                // with an abbreviated month name, so a three-letter month abbreviation can match
                // by date.
                query.Append(@"
                    AND (
                        reports_v2.uid LIKE @SearchTerm
                        OR il.location_name LIKE @SearchTerm
                        OR cc.name LIKE @SearchTerm
                        OR u.display_name LIKE @SearchTerm
                        OR reports_v2.reports_v2_state LIKE @SearchTerm
                        OR DATE_FORMAT(reports_v2.created_on, '%d-%b-%Y') LIKE @SearchTerm
                        OR DATE_FORMAT(reports_v2.modified_on, '%d-%b-%Y') LIKE @SearchTerm
                    )");
            }

            // Pending With Me filter
            if (filter.ShowPendingWithMe && filter.PendingWithMeIds != null && filter.PendingWithMeIds.Any())
            {
                // Applies only when the flag is set and ids are present; the flag with an empty
                // list adds no restriction rather than returning nothing.
                query.Append(" AND reports_v2.id IN @PendingWithMeIds");
            }

            AppendAssociationFilters(query, filter.AssociationFilters);
        }

        private static void AppendAssociationFilters(StringBuilder query, List<ModuleAssociationFilterDto> associationFilters)
        {
            if (associationFilters == null || !associationFilters.Any()) return;

            // Parameter suffixes use the list index i, and entries with no target ids are skipped
            // without renumbering, so [A with no ids, B with ids] produces only _1 names;
            // BuildGetAllParameters loops the same way, and both loops must keep identical skip
            // rules for the names to line up.
            for (int i = 0; i < associationFilters.Count; i++)
            {
                var assoc = associationFilters[i];
                if (assoc.TargetRecordIds != null && assoc.TargetRecordIds.Any())
                {
                    // Each kept entry adds its own EXISTS, so the entries are ANDed: the report
                    // needs an active association to records of every listed target module,
                    // counted only through a config that is active and marked primary.
                    query.Append($@"
                    AND EXISTS (
                        SELECT 1
                        FROM module_record_associations mra
                        INNER JOIN org_module_association_configs omac
                            ON mra.association_config_id = omac.id
                        WHERE mra.source_record_id = reports_v2.id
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

        private static DynamicParameters BuildGetAllParameters(
            int orgId,
            int sourceModuleId,
            ReportsV2FilterParamDto filter)
        {
            int? pageNumber = filter.PageNumber;
            int? pageLimit = filter.PageLimit;

            // Controller sends 1-based pageNumber.
            // MySQL LIMIT uses row offset, so convert PageNumber -> offset.
            int? pageOffset = HasPaging(filter)
                ? GetPageOffset(pageNumber.Value, pageLimit.Value)
                : (int?)null;

            var parameters = new DynamicParameters();

            // @Status is the single value behind every Active check in the SQL: the reports, the
            // joined check rows and the association subqueries.
            parameters.Add("OrgId", orgId);
            parameters.Add("Status", RecordStatus.Active);

            // Plain lists — send empty list if null to keep the IN @Param valid
            parameters.Add("SiteIds", filter.SiteIds ?? new List<int>());
            parameters.Add("InitiatedBy", filter.InitiatedBy ?? new List<int>());
            parameters.Add("CategoryIds", filter.CategoryIds ?? new List<int>());
            parameters.Add("ReportsV2StatusIds", filter.ReportsV2StatusId ?? new List<int>());

            parameters.Add("FromDate", filter.FromDate);
            parameters.Add("ToDate", filter.ToDate);

            // The search text is trimmed and wrapped in % for a contains match, so " fire "
            // becomes "%fire%". A null term gives "%%", which is never used because the search
            // clause is added only for non-blank terms.
            parameters.Add("SearchTerm", "%" + filter.SearchTerm?.Trim() + "%");
            // Offset and limit stay null without paging; the LIMIT clause is then absent, so the
            // null values are bound but not referenced.
            parameters.Add("PageNumber", pageOffset);
            parameters.Add("PageLimit", pageLimit);
            parameters.Add("SourceModuleId", sourceModuleId);

            if (filter.AssociationFilters != null && filter.AssociationFilters.Any())
            {
                for (int i = 0; i < filter.AssociationFilters.Count; i++)
                {
                    var assoc = filter.AssociationFilters[i];
                    if (assoc.TargetRecordIds != null && assoc.TargetRecordIds.Any())
                    {
                        // Added only for entries with target ids, under the same index i used by
                        // AppendAssociationFilters, so every @TargetModuleId_i and
                        // @TargetRecordIds_i in the SQL has a value.
                        parameters.Add($"TargetModuleId_{i}", assoc.TargetModuleId);
                        parameters.Add($"TargetRecordIds_{i}", assoc.TargetRecordIds);
                    }
                }
            }

            if (filter.ShowPendingWithMe && filter.PendingWithMeIds != null && filter.PendingWithMeIds.Any())
            {
                // Bound under the same condition that adds the IN @PendingWithMeIds clause, so the
                // parameter exists exactly when the SQL references it.
                parameters.Add("PendingWithMeIds", filter.PendingWithMeIds);
            }

            return parameters;
        }

        private static int GetPageOffset(int pageNumber, int pageLimit)
        {
            // Converts a 1-based page to a row offset: page 3 with limit 20 gives (3 - 1) * 20 =
            // 40, so rows 41 to 60 come back. Page 0 or a negative page is clamped to 1, giving
            // offset 0.
            return (Math.Max(pageNumber, 1) - 1) * pageLimit;
        }
        /// <summary>
        /// Soft-deletes a ReportsV2 record by setting its status to inactive.
        /// </summary>
        public async Task<bool> SoftDeleteReportsV2Async(
            int orgId,
            int reportsV2Id,
            int currentUserId,
            IDbTransaction tx = null)
        {
            bool isOpened = false;

            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                // Only switches an Active row in the given organisation, so a second call on the
                // same id matches nothing and returns false. report_checks_v2 rows are untouched;
                // SoftDeleteReportsV2ChecksByReportsV2IdAsync handles those and can share the same
                // transaction.
                const string sql = @"
                    UPDATE reports_v2
                    SET
                        status = @InactiveStatus,
                        modified_on = @UtcNow,
                        modified_by = @CurrentUserId
                    WHERE organisation_id = @OrgId
                      AND id = @ReportsV2Id
                      AND status = @ActiveStatus;";

                var rows = await _conn.ExecuteAsync(
                    sql,
                    new
                    {
                        OrgId = orgId,
                        ReportsV2Id = reportsV2Id,
                        CurrentUserId = currentUserId,
                        UtcNow = DateTime.UtcNow,
                        ActiveStatus = RecordStatus.Active,
                        InactiveStatus = RecordStatus.Inactive
                    },
                    transaction: tx).ConfigureAwait(false);

                return rows > 0;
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
        /// Returns the three check columns of one active row for the report, or null when there is
        /// none; the lookup is by report id and Active status only, with no organisation filter.
        /// </summary>
        public async Task<ReportsV2ChecksDbo> GetReportsV2ChecksAsync(int reportsV2Id)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                const string sql = @"
            SELECT checks AS Checks, 
                action_checks AS ActionChecks, 
                list_page_checks AS ListPageChecks
            FROM report_checks_v2
            WHERE reports_v2_id = @ReportsV2Id AND status = @Status
            LIMIT 1;
        ";
                return await _conn.QueryFirstOrDefaultAsync<ReportsV2ChecksDbo>(
                    sql,
                    new { ReportsV2Id = reportsV2Id, Status = RecordStatus.Active }).ConfigureAwait(false);
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Reads transition_history from the report's active check row as raw text; null comes back
        /// both when no active row exists and when the column itself is null.
        /// </summary>
        public async Task<string> GetReportsV2TransitionHistoryAsync(int reportsV2Id)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                const string sql = @"
            SELECT transition_history AS TransitionHistory
            FROM report_checks_v2
            WHERE reports_v2_id = @ReportsV2Id AND status = @Status
            LIMIT 1;
        ";
                return await _conn.QueryFirstOrDefaultAsync<string>(
                    sql,
                    new { ReportsV2Id = reportsV2Id, Status = RecordStatus.Active }).ConfigureAwait(false);
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Synchronous, unlike the other methods: it opens the connection, passes it together with
        /// the reports_v2 and report_checks_v2 table and column names to PendingWithMeQueryHelper,
        /// and runs CloseConnection in finally once the helper returns or throws.
        /// </summary>
        public List<int> GetPendingWithMeReportsV2Ids(int orgId, int moduleId, int currentUserId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // Query 1 table: reports_v2 + 1 check table report_checks_v2
                return Helpers.PendingWithMeQueryHelper.GetPendingWithMeEntityIds(
                    _conn,
                    orgId,
                    moduleId,
                    currentUserId,
                    "reports_v2",           // Entity table
                    "report_checks_v2",     // Check table
                    "reports_v2_id",  // FK column in report_checks_v2
                    "reports_v2_state",    // State column on main table
                    "reports_v2_state_type_id", // StateTypeId column on main table
                    "category_id",          // CategoryId column on main table
                    "created_by"
                );
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
    }
}

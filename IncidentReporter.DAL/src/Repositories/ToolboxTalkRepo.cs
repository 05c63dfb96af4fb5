/*
 * Reads and writes toolbox talk records and their checks rows in MySQL through Dapper, scoping
 * most queries by organisation and by the active record status. Every method opens the shared
 * `_conn` with `OpenConnection` and passes the returned flag to `CloseConnection` in a finally
 * block. Write methods that take an optional transaction skip both calls when one is given, so
 * they can run inside a caller's unit of work. The list query is built in steps: paging and sort
 * are resolved from the filter, SQL text is assembled with optional clauses, then matching named
 * parameters are bound. Detail reads join site, category and user names and parse stored check
 * data as JSON where possible.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Dapper;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
using IncidentReporter.DAL.Models.DTOs.ToolboxTalk;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// Repository for the `toolbox_talk` table and its `toolbox_talk_checks` companion rows,
    /// layered on `BaseRepo`, which supplies `_conn` and the open/close helpers used by every
    /// method.
    /// </summary>
    public class ToolboxTalkRepo : BaseRepo
    {
        //constructor will call base repo constructor
        public ToolboxTalkRepo(String connectionString) : base(connectionString) {}
        /// <summary>
        /// Wraps an already built connection; any `tx` handed to the write methods must belong to
        /// this same connection, because every statement executes on `_conn`.
        /// </summary>
        public ToolboxTalkRepo(MySqlConnection conn) : base(conn) {}

        /// <summary>
        /// Returns whether the category id names an active `category_configurations` row for the
        /// given organisation and module.
        /// </summary>
        public async Task<bool> IsValidToolboxTalkCategoryIdAsync(int orgId, int categoryId,int moduleId)
        {
            // Ids of zero or below are rejected before any database work, so the connection is
            // never opened for them.
            if (categoryId <= 0)
            {
                return false;
            }

            // Holds whatever `OpenConnection` reports; it is passed unchanged to `CloseConnection`
            // in the finally block, which runs even when the query throws.
            Boolean isOpened = false;

            try
            {
                isOpened = OpenConnection();

                var count = await this._conn.ExecuteScalarAsync<int>(@"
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
                        ModuleId =moduleId
                    }).ConfigureAwait(false);

                // `COUNT(1)` yields 0 or more matches, so any positive count means the category
                // exists, is active and belongs to this organisation and module.
                return count > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Fetches the category's `short_code`; the result is null when no active category matches
        /// the id, organisation and module together.
        /// </summary>
        public async Task<string> GetToolboxTalkCategoryShortCodeByIdAsync(int orgId, int categoryId, int moduleId)
        {
            Boolean isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var shortCode = await this._conn.QueryFirstOrDefaultAsync<string>(@"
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
                        ModuleId =moduleId
                    }).ConfigureAwait(false);

                return shortCode;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns every uid in the organisation with no status condition, so inactive (soft
        /// deleted) records are included as well as active ones.
        /// </summary>
        public async Task<List<string>> GetExistingToolboxTalkUidsAsync(int orgId)
        {
            Boolean isOpened = false;

            try
            {
                isOpened = OpenConnection();

                var uids = await this._conn.QueryAsync<string>(@"
                    SELECT uid
                    FROM toolbox_talk
                    WHERE organisation_id = @OrgId;",
                    new { OrgId = orgId }).ConfigureAwait(false);

                return uids.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public async Task<int> InsertToolboxTalkAsync(ToolboxTalkDbo toolboxTalk, System.Data.IDbTransaction tx = null)
        {
            Boolean isOpened = false;

            try
            {
                // With a caller transaction the connection is left alone, both here and in
                // finally; the caller owns its opening, commit and closing.
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                // The INSERT and `SELECT LAST_INSERT_ID()` run as one command on one connection,
                // so the scalar read back is the id produced by this insert.
                var id = await this._conn.ExecuteScalarAsync<int>(@"
                    INSERT INTO toolbox_talk
                        (uid, organisation_id, site_id, category_id,
                         toolbox_talk_state,
                         toolbox_talk_state_type_id, created_on, modified_on,
                         created_by, modified_by, status)
                    VALUES
                        (@Uid, @OrganisationId, @SiteId, @CategoryId,
                         @ToolboxTalkState,
                         @ToolboxTalkStateTypeId, @CreatedOn, @ModifiedOn,
                         @CreatedBy, @ModifiedBy, @Status);
                    SELECT LAST_INSERT_ID();",
                    toolboxTalk, transaction: tx).ConfigureAwait(false);

                return id;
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
        /// Updates site, category, workflow state and modification stamps of an active row in the
        /// given organisation; uid, creation stamps and status are left as stored.
        /// </summary>
        public async Task<int> UpdateToolboxTalkAsync(ToolboxTalkDbo toolboxTalk, System.Data.IDbTransaction tx = null)
        {
            Boolean isOpened = false;

            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                var affectedRows = await this._conn.ExecuteAsync(@"
                    UPDATE toolbox_talk
                    SET
                        site_id = @SiteId,
                        category_id = @CategoryId,
                        toolbox_talk_state = @ToolboxTalkState,
                        toolbox_talk_state_type_id = @ToolboxTalkStateTypeId,
                        modified_on = @ModifiedOn,
                        modified_by = @ModifiedBy
                    WHERE organisation_id = @OrganisationId
                      AND id = @Id
                      AND status = @Status;",
                    toolboxTalk, transaction: tx).ConfigureAwait(false);

                // Zero means nothing matched: the id does not exist, belongs to another
                // organisation or is no longer active.
                return affectedRows;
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
        /// Adds one checks row for a toolbox talk, including its transition history, and returns
        /// the affected row count (1 when the insert succeeds).
        /// </summary>
        public async Task<int> InsertToolboxTalkChecksAsync(ToolboxTalkChecksDbo toolboxTalkChecks, System.Data.IDbTransaction tx = null)
        {
            Boolean isOpened = false;

            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                var affectedRows = await this._conn.ExecuteAsync(@"
                INSERT INTO toolbox_talk_checks
                 (toolbox_talk_id, organisation_id, checks, action_checks, list_page_checks,
                 created_on, modified_on, created_by, modified_by, status, transition_history)
                VALUES
                 (@ToolboxTalkId, @OrganisationId, @Checks, @ActionChecks, @ListPageChecks,
                 @CreatedOn, @ModifiedOn, @CreatedBy, @ModifiedBy, @Status, @TransitionHistory);",
                toolboxTalkChecks, transaction: tx).ConfigureAwait(false);

                return affectedRows;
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
        /// Marks every active checks row of the talk inactive, stamping the current UTC time and
        /// user; the WHERE has no organisation condition, only the talk id.
        /// </summary>
        public async Task<int> SoftDeleteToolboxTalkChecksByToolboxTalkIdAsync(int toolboxTalkId, int currentUserId, System.Data.IDbTransaction tx = null)
        {
            Boolean isOpened = false;

            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                // Requiring `status = Active` in the WHERE makes a repeat call touch no rows, so
                // the count returned reflects only rows switched by this call.
                var affectedRows = await this._conn.ExecuteAsync(@"
                    UPDATE toolbox_talk_checks
                    SET
                        status = @InactiveStatus,
                        modified_on = @UtcNow,
                        modified_by = @CurrentUserId
                    WHERE toolbox_talk_id = @ToolboxTalkId
                      AND status = @ActiveStatus;",
                transaction: tx,
                param: new
                {
                    ToolboxTalkId = toolboxTalkId,
                    CurrentUserId = currentUserId,
                    UtcNow = DateTime.UtcNow,
                    InactiveStatus = RecordStatus.Inactive,
                    ActiveStatus = RecordStatus.Active
                }).ConfigureAwait(false);

                return affectedRows;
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
        /// Rewrites the check columns and modification stamps on the talk's active checks rows,
        /// matched by talk id and organisation; returns how many rows were updated.
        /// </summary>
        public async Task<int> UpdateToolboxTalkChecksAsync(ToolboxTalkChecksDbo checksDbo, System.Data.IDbTransaction tx = null)
        {
            Boolean isOpened = false;

            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                var affectecRows = await _conn.ExecuteAsync(@"
                    UPDATE toolbox_talk_checks
                    SET
                        checks = @Checks,
                        action_checks = @ActionChecks,
                        list_page_checks = @ListPageChecks,
                        modified_on = @ModifiedOn,
                        modified_by = @ModifiedBy
                    WHERE toolbox_talk_id = @ToolboxTalkId
                      AND organisation_id = @OrganisationId
                      AND status = @Status;",
                    new
                    {
                        Checks = checksDbo.Checks,
                        ActionChecks = checksDbo.ActionChecks,
                        ListPageChecks = checksDbo.ListPageChecks,
                        ModifiedOn = checksDbo.ModifiedOn,
                        ModifiedBy = checksDbo.ModifiedBy,
                        ToolboxTalkId = checksDbo.ToolboxTalkId,
                        OrganisationId = checksDbo.OrganisationId,
                        Status = RecordStatus.Active,
                        TransitionHistory=checksDbo.TransitionHistory
                    },
                    transaction: tx
                ).ConfigureAwait(false);

                return affectecRows;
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
        /// Loads the raw stored toolbox talk row by id within the organisation, or null when no
        /// active row matches.
        /// </summary>
        public async Task<ToolboxTalkDbo> GetToolboxTalkByIdRecordAsync(
            int orgId,
            int toolboxTalkId)
        {
            Boolean isOpened = false;

            try
            {
                isOpened = OpenConnection();

                var toolboxTalk = await _conn.QueryFirstOrDefaultAsync<ToolboxTalkDbo>(@"
                    SELECT
                        id AS Id,
                        uid AS Uid,
                        organisation_id AS OrganisationId,
                        site_id AS SiteId,
                        category_id AS CategoryId,
                        toolbox_talk_state AS ToolboxTalkState,
                        toolbox_talk_state_type_id AS ToolboxTalkStateTypeId,
                        created_on AS CreatedOn,
                        modified_on AS ModifiedOn,
                        created_by AS CreatedBy,
                        modified_by AS ModifiedBy,
                        status AS Status
                    FROM toolbox_talk
                    WHERE organisation_id = @OrgId
                      AND id = @ToolboxTalkId
                      AND status = @Status
                    LIMIT 1;",
                    new
                    {
                        OrgId = orgId,
                        ToolboxTalkId = toolboxTalkId,
                        Status = RecordStatus.Active
                    }).ConfigureAwait(false);

                return toolboxTalk;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Builds the detail view in up to three queries: the talk with its joined site, category
        /// and initiator names, then its latest checks and action checks.
        /// </summary>
        public async Task<ToolboxTalkResponseDto> GetToolboxTalkDetailsByIdAsync(
            int orgId,
            int toolboxTalkId)
        {
            Boolean isOpened = false;

            try
            {
                isOpened = OpenConnection();

                // LEFT JOINs keep the talk even when its site, category or creating user row is
                // missing; the matching name columns then come back null.
                var toolboxTalk = await _conn.QueryFirstOrDefaultAsync<ToolboxTalkResponseDto>(@"
                   SELECT
                       tt.id AS Id,
                       tt.uid AS Uid,
                       tt.organisation_id AS OrganisationId,
                       tt.site_id AS SiteId,
                       il.location_name AS SiteName,
                       tt.category_id AS CategoryId,
                       cc.name AS CategoryName,
                       tt.created_by AS InitiatedBy,
                       u.display_name AS InitiatedByName,
                       tt.toolbox_talk_state 
                           AS ToolboxTalkStatusName,
                       tt.toolbox_talk_state_type_id 
                           AS ToolboxTalkStatusId,
                       tt.created_on AS CreatedOn,
                       tt.modified_on AS ModifiedOn,
                       tt.created_by AS CreatedBy,
                       tt.modified_by AS ModifiedBy,
                       tt.status AS Status
                   FROM toolbox_talk tt
                   LEFT JOIN incident_locations il ON il.id = tt.site_id
                   LEFT JOIN category_configurations cc ON cc.id = tt.category_id
                   LEFT JOIN users u ON u.id = tt.created_by
                   WHERE tt.organisation_id = @OrgId
                     AND tt.id = @ToolboxTalkId
                     AND tt.status = @Status
                   LIMIT 1;",
                    new
                    {
                        OrgId = orgId,
                        ToolboxTalkId = toolboxTalkId,
                        Status = RecordStatus.Active
                    }).ConfigureAwait(false);

                // A missing or inactive talk ends here with null, before the checks queries run.
                if (toolboxTalk == null)
                {
                    return null;
                }

                // Takes the active checks row with the highest id, so when several active rows
                // exist for the talk the newest one supplies the data.
                var checksRaw = await _conn.QueryFirstOrDefaultAsync<string>(@"
                    SELECT checks
                    FROM toolbox_talk_checks
                    WHERE toolbox_talk_id = @ToolboxTalkId
                      AND status = @Status
                    ORDER BY id DESC
                    LIMIT 1;",
                    new
                    {
                        ToolboxTalkId = toolboxTalkId,
                        Status = RecordStatus.Active
                    }).ConfigureAwait(false);

                // Null, empty or whitespace-only text leaves `Checks` at its default; otherwise
                // parsing is attempted.
                if (!string.IsNullOrWhiteSpace(checksRaw))
                {
                    try
                    {
                        // Valid JSON becomes a `JToken`, for example an object or array string;
                        // text that fails to parse falls through to the catch and is stored as the
                        // plain string.
                        toolboxTalk.Checks = JToken.Parse(checksRaw);
                    }
                    catch
                    {
                        toolboxTalk.Checks = checksRaw;
                    }
                }

                // Same newest-active-row rule as the checks query, read separately for the
                // `action_checks` column.
                var actionChecksRaw = await _conn.QueryFirstOrDefaultAsync<string>(@"
                    SELECT action_checks
                    FROM toolbox_talk_checks
                    WHERE toolbox_talk_id = @ToolboxTalkId
                      AND status = @Status
                    ORDER BY id DESC
                    LIMIT 1;",
                    new
                    {
                        ToolboxTalkId = toolboxTalkId,
                        Status = RecordStatus.Active
                    }).ConfigureAwait(false);

                // Same parse-or-keep-raw handling as for `Checks`, applied to the action checks
                // text.
                if (!string.IsNullOrWhiteSpace(actionChecksRaw))
                {
                    try
                    {
                        toolboxTalk.ActionChecks = JToken.Parse(actionChecksRaw);
                    }
                    catch
                    {
                        toolboxTalk.ActionChecks = actionChecksRaw;
                    }
                }

                return toolboxTalk;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public async Task<List<int>> GetRecordIdsByCategoryIdsAsync(int orgId, List<int> categoryIds)
        {
            Boolean isOpened = false;

            try
            {
                isOpened = OpenConnection();

                var ids = await _conn.QueryAsync<int>(@"
                    SELECT id
                    FROM toolbox_talk
                    WHERE organisation_id = @OrgId
                      AND category_id IN @CategoryIds
                      AND status = @Status",
                      new
                    {
                        OrgId = orgId,
                        CategoryIds = categoryIds,
                        Status =RecordStatus.Active
                    }
                ).ConfigureAwait(false);

                return ids.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Reads the workflow dimension data for one active talk, currently only its category id
        /// exposed as `CategoryTypeId`; null when the talk is not found.
        /// </summary>
        public async Task<EntityWorkflowDimensionsDto> GetDimensionsDataFromToolboxTalkByIdAsync(int orgId, int toolboxTalkId)
        {
            Boolean isOpened = false;

            try
            {
                isOpened = OpenConnection();

                var result = await _conn.QueryFirstOrDefaultAsync<
                    EntityWorkflowDimensionsDto>(@"
                    SELECT
                        tt.category_id AS CategoryTypeId
                    FROM toolbox_talk tt
                    WHERE tt.organisation_id = @OrgId
                      AND tt.id = @ToolboxTalkId
                      AND tt.status = @Status",
                    new
                    {
                        OrgId = orgId,
                        ToolboxTalkId = toolboxTalkId,
                        Status = RecordStatus.Active
                    }).ConfigureAwait(false);

                return result;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns one page, or the full list, of active toolbox talks matching the filter, with
        /// the total count of matches.
        /// </summary>
        public async Task<ToolboxTalkListResponseDto> GetAllToolboxTalkAsync(int orgId, ToolboxTalkFilterParamDto filter)
        {
            bool isOpened = false;

            try
            {
                // A null filter is replaced by an empty one, so every later step can read its
                // properties without null checks and the query runs unfiltered.
                filter = filter ?? new ToolboxTalkFilterParamDto();
                // The module id is looked up by the name "Toolbox Talk" through `TaltetorRepo`
                // sharing `_conn`; it is later bound as `SourceModuleId` for association filters.
                var moduleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Toolbox Talk");

                bool hasPaging = HasPaging(filter);
                string sortColumn = GetSortColumn(filter);
                string sortOrder = GetSortOrder(filter);

                // The SQL text depends only on which filters are present and on the resolved sort,
                // while values are bound separately by `BuildGetAllParameters`.
                var query = BuildGetAllQuery(filter, hasPaging, sortColumn, sortOrder);
                isOpened = OpenConnection();

                IEnumerable<ToolboxTalkResponseDto> rows;
                int totalRecords;
                var parameters = BuildGetAllParameters(orgId, moduleId, filter);
                // With paging the command returns two result sets, the page rows and then the
                // `FOUND_ROWS()` count; they must be read in that order from the same reader.
                if (hasPaging)
                {
                    using (var result = await this._conn.QueryMultipleAsync(
                        query,
                        parameters).ConfigureAwait(false))
                    {
                        rows = await result
                            .ReadAsync<ToolboxTalkResponseDto>()
                            .ConfigureAwait(false);
                        // The count is read as `long` because `CAST(... AS SIGNED)` yields a
                        // 64-bit integer; an empty result turns into 0 via `FirstOrDefault`.
                        var counts = await result.ReadAsync<long>().ConfigureAwait(false);
                        totalRecords = Convert.ToInt32(counts.ToList().FirstOrDefault());
                    }
                }
                else
                {
                    rows = await this._conn.QueryAsync<ToolboxTalkResponseDto>(
                        query,
                        parameters).ConfigureAwait(false);
                    // Without paging every match is returned, so the total is just the number of
                    // rows read.
                    totalRecords = rows.ToList().Count;
                }

                return new ToolboxTalkListResponseDto
                {
                    ToolboxTalkList = rows.ToList(),
                    TotalRecords = totalRecords
                };
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Paging applies only when both page number and page limit are given and the limit is
        /// positive; a limit of 0 or below returns all rows instead.
        /// </summary>
        private static bool HasPaging(ToolboxTalkFilterParamDto filter)
        {
            return filter.PageNumber.HasValue
                && filter.PageLimit.HasValue
                && filter.PageLimit.Value > 0;
        }

        /// <summary>
        /// Maps the first requested sort name, trimmed and lower-cased, to a fixed column; null,
        /// empty or unknown names fall back to `tt.id`.
        /// </summary>
        private static string GetSortColumn(ToolboxTalkFilterParamDto filter)
        {
            // Only these literal column strings ever reach the ORDER BY text, which is
            // concatenated rather than bound, so the caller's sort name is never inserted into
            // SQL.
            switch (filter.SortingColumn?.FirstOrDefault()?.Trim().ToLowerInvariant()
                    ?? string.Empty)
            {
                case "uid":
                    return "tt.uid";
                case "id":
                    return "tt.id";
                case "site":
                case "sitename":
                    return "il.location_name";
                case "category":
                case "categoryname":
                    return "cc.name";
                case "department":
                case "departmentname":
                    return "tt.id";
                case "requestedby":
                case "initiatedby":
                    return "u.display_name";
                case "status":
                    return "tt.toolbox_talk_state";
                case "createdon":
                    return "tt.created_on";
                case "modifiedon":
                    return "tt.modified_on";
                default:
                    return "tt.id";
            }
        }

        /// <summary>
        /// Returns ASC only when the first sort order entry equals "asc" ignoring case; a null
        /// list, an empty list or any other value gives DESC.
        /// </summary>
        private static string GetSortOrder(ToolboxTalkFilterParamDto filter)
        {
            return filter.SortingOrder != null
                && filter.SortingOrder.Any()
                && string.Equals(
                    filter.SortingOrder.FirstOrDefault(),
                    "asc",
                    StringComparison.OrdinalIgnoreCase)
                    ? "ASC"
                    : "DESC";
        }

        /// <summary>
        /// Assembles the list SQL: column list, joins, the organisation and active status
        /// conditions, optional filters, ORDER BY and, when paging, LIMIT plus a count query.
        /// </summary>
        private static string BuildGetAllQuery(
            ToolboxTalkFilterParamDto filter,
            bool hasPaging,
            string sortColumn,
            string sortOrder)
        {
            var query = new StringBuilder();
            // `SQL_CALC_FOUND_ROWS` makes MySQL remember how many rows matched before LIMIT, which
            // the trailing `FOUND_ROWS()` query then returns as the total.
            query.Append(
                hasPaging ? "SELECT SQL_CALC_FOUND_ROWS " : "SELECT ");
            // The checks table is joined on the talk id and on active status, bringing action and
            // list page checks into each row; `@Status` serves both the join and the WHERE.
            query.Append(@"
                tt.id AS Id,
                tt.uid AS Uid,
                tt.organisation_id AS OrganisationId,
                tt.site_id AS SiteId,
                il.location_name AS SiteName,
                tt.category_id AS CategoryId,
                cc.name AS CategoryName,
                tt.created_by AS InitiatedBy,
                u.display_name AS InitiatedByName,
                tt.toolbox_talk_state 
                    AS ToolboxTalkStatusName,
                tt.toolbox_talk_state_type_id 
                    AS ToolboxTalkStatusId,
                tt.created_on AS CreatedOn,
                tt.modified_on AS ModifiedOn,
                tt.created_by AS CreatedBy,
                tt.modified_by AS ModifiedBy,
                tt.status AS Status,
                bmc.action_checks AS ActionChecks,
                bmc.list_page_checks AS ListPageChecks
            FROM toolbox_talk tt
            LEFT JOIN incident_locations il ON il.id = tt.site_id
            LEFT JOIN category_configurations cc ON cc.id = tt.category_id
            LEFT JOIN users u ON u.id = tt.created_by
            LEFT JOIN toolbox_talk_checks bmc
                ON bmc.toolbox_talk_id = tt.id
                AND bmc.status = @Status
            WHERE tt.organisation_id = @OrgId
              AND tt.status = @Status");

            // Optional filters are appended after the fixed WHERE and before ORDER BY, so each one
            // narrows the base condition with AND.
            AppendGetAllFilters(query, filter);
            query.Append(" ORDER BY " + sortColumn + " " + sortOrder);

            if (hasPaging)
            {
                // MySQL reads `LIMIT offset, count`; `@PageNumber` is bound to the computed
                // offset, not the page number itself. Example: page 3 with limit 20 gives offset
                // 40, returning rows 41 to 60.
                query.Append(" LIMIT @PageNumber, @PageLimit; ");
                // Must directly follow the paged SELECT within the same command so `FOUND_ROWS()`
                // refers to it.
                query.Append("SELECT CAST(FOUND_ROWS() AS SIGNED);");
            }

            return query.ToString();
        }

        /// <summary>
        /// Appends one AND clause per filter that carries values; absent or empty filters add
        /// nothing, leaving the matching bound parameter unused.
        /// </summary>
        private static void AppendGetAllFilters(
            StringBuilder query,
            ToolboxTalkFilterParamDto filter)
        {
            if (filter.SiteIds != null && filter.SiteIds.Any())
            {
                query.Append(" AND tt.site_id IN @SiteIds");
            }

            if (filter.InitiatedBy != null && filter.InitiatedBy.Any())
            {
                query.Append(" AND tt.created_by IN @InitiatedBy");
            }

            if (filter.ToolboxTalkStatusId != null
                && filter.ToolboxTalkStatusId.Any())
            {
                query.Append(
                    " AND tt.toolbox_talk_state_type_id IN @ToolboxTalkStatusIds");
            }

            if (filter.CategoryIds != null && filter.CategoryIds.Any())
            {
                query.Append(" AND tt.category_id IN @CategoryIds");
            }

            if (filter.FromDate.HasValue)
            {
                // Comparing with `DATE()` drops the time part on both sides, so both bounds are
                // inclusive whole days: a talk created late on the `ToDate` day still matches.
                query.Append(" AND DATE(tt.created_on) >= DATE(@FromDate)");
            }

            if (filter.ToDate.HasValue)
            {
                query.Append(" AND DATE(tt.created_on) <= DATE(@ToDate)");
            }

            // The search term is a substring match across uid, site, category, initiator name,
            // state text and both dates rendered as day, abbreviated month name and year text.
            if (!string.IsNullOrWhiteSpace(filter.SearchTerm))
            {
                query.Append(@"
                    AND (
                        tt.uid LIKE @SearchTerm
                        OR il.location_name LIKE @SearchTerm
                        OR cc.name LIKE @SearchTerm
                        OR u.display_name LIKE @SearchTerm
                        OR tt.toolbox_talk_state LIKE @SearchTerm
                        OR DATE_FORMAT(tt.created_on, '%d-%b-%Y') LIKE @SearchTerm
                        OR DATE_FORMAT(tt.modified_on, '%d-%b-%Y') LIKE @SearchTerm
                    )");
            }

            // When the pending-with-me view is on but no ids were supplied, `1=0` forces an empty
            // result instead of silently returning every record.
            if (filter.ShowPendingWithMe)
            {
                if (filter.PendingWithMeIds != null && filter.PendingWithMeIds.Any())
                {
                    query.Append(" AND tt.id IN @PendingWithMeIds");
                }
                else
                {
                    query.Append(" AND 1=0");
                }
            }

            AppendAssociationFilters(query, filter.AssociationFilters);
        }

        /// <summary>
        /// Adds one EXISTS clause per association filter that has target record ids; because they
        /// are joined with AND, a talk must be linked to targets in every listed module.
        /// </summary>
        private static void AppendAssociationFilters(
            StringBuilder query,
            List<ModuleAssociationFilterDto> associationFilters)
        {
            if (associationFilters == null || !associationFilters.Any())
            {
                return;
            }

            // The loop index becomes the parameter suffix; `BuildGetAllParameters` skips exactly
            // the same entries with the same index, so the names `TargetModuleId_i` and
            // `TargetRecordIds_i` line up.
            for (var i = 0; i < associationFilters.Count; i++)
            {
                var association = associationFilters[i];
                if (association.TargetRecordIds == null
                    || !association.TargetRecordIds.Any())
                {
                    continue;
                }

                // Only active links whose association config is active and marked primary count;
                // the link's source must be this talk under the Toolbox Talk module id.
                query.Append($@"
                    AND EXISTS (
                        SELECT 1
                        FROM module_record_associations mra
                        INNER JOIN org_module_association_configs omac
                            ON mra.association_config_id = omac.id
                        WHERE mra.source_record_id = tt.id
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
        /// Binds every value the list SQL may reference; list parameters default to empty lists and
        /// some values are bound even when their clause was not appended.
        /// </summary>
        private static DynamicParameters BuildGetAllParameters(
            int orgId,
            int sourceModuleId,
            ToolboxTalkFilterParamDto filter)
        {
            // The offset is computed only under the same condition as `HasPaging`, so `.Value` is
            // read only when both page values are present.
            var pageOffset = HasPaging(filter)
                ? (int?)GetPageOffset(filter.PageNumber.Value, filter.PageLimit.Value)
                : null;
            var parameters = new DynamicParameters();
            parameters.Add("OrgId", orgId);
            parameters.Add("Status", RecordStatus.Active);
            parameters.Add("SiteIds", filter.SiteIds ?? new List<int>());
            parameters.Add("InitiatedBy", filter.InitiatedBy ?? new List<int>());
            parameters.Add("CategoryIds", filter.CategoryIds ?? new List<int>());
            parameters.Add("ToolboxTalkStatusIds", filter.ToolboxTalkStatusId ?? new List<int>());
            parameters.Add("FromDate", filter.FromDate);
            parameters.Add("ToDate", filter.ToDate);
            // The trimmed term is wrapped in `%` wildcards for a contains-match; a null term binds
            // `%%`, but then no search clause was appended to use it.
            parameters.Add("SearchTerm", "%" + filter.SearchTerm?.Trim() + "%");
            parameters.Add("PageNumber", pageOffset);
            parameters.Add("PageLimit", filter.PageLimit);
            parameters.Add("SourceModuleId", sourceModuleId);
            // This mirrors the condition under which `AppendGetAllFilters` writes `IN
            // @PendingWithMeIds`, so the parameter exists exactly when the SQL names it.
            if (filter.ShowPendingWithMe && filter.PendingWithMeIds != null && filter.PendingWithMeIds.Any())
            {
                parameters.Add("PendingWithMeIds", filter.PendingWithMeIds);
            }
            if (filter.AssociationFilters != null && filter.AssociationFilters.Any())
            {
                // The skip test must stay identical to the one in `AppendAssociationFilters`; if
                // they diverged, an indexed parameter name would be missing or left unused.
                for (var i = 0; i < filter.AssociationFilters.Count; i++)
                {
                    var association = filter.AssociationFilters[i];
                    if (association.TargetRecordIds == null
                        || !association.TargetRecordIds.Any())
                    {
                        continue;
                    }

                    parameters.Add($"TargetModuleId_{i}", association.TargetModuleId);
                    parameters.Add($"TargetRecordIds_{i}", association.TargetRecordIds);
                }
            }

            return parameters;
        }

        /// <summary>
        /// Converts a 1-based page number into a row offset; numbers below 1 are treated as page 1.
        /// Examples: page 1, limit 25 gives 0; page 0 also gives 0; page 4, limit 25 gives 75.
        /// </summary>
        private static int GetPageOffset(int pageNumber, int pageLimit)
        {
            return (Math.Max(pageNumber, 1) - 1) * pageLimit;
        }

        /// <summary>
        /// Marks an active toolbox talk in the organisation inactive, stamping UTC time and user;
        /// returns true only when a row actually changed state.
        /// </summary>
        public async Task<bool> SoftDeleteToolboxTalkAsync(
            int orgId,
            int toolboxTalkId,
            int currentUserId,
            System.Data.IDbTransaction tx = null)
        {
            bool isOpened = false;

            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                var affectedRows = await _conn.ExecuteAsync(@"
                    UPDATE toolbox_talk
                    SET
                        status = @InactiveStatus,
                        modified_on = @UtcNow,
                        modified_by = @CurrentUserId
                    WHERE organisation_id = @OrgId
                      AND id = @ToolboxTalkId
                      AND status = @ActiveStatus;",
                    new
                    {
                        OrgId = orgId,
                        ToolboxTalkId = toolboxTalkId,
                        CurrentUserId = currentUserId,
                        UtcNow = DateTime.UtcNow,
                        InactiveStatus = RecordStatus.Inactive,
                        ActiveStatus = RecordStatus.Active
                    },
                    transaction: tx).ConfigureAwait(false);

                // False covers an unknown id, another organisation's record, or a record already
                // soft deleted, since the WHERE requires active status.
                return affectedRows > 0;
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
        /// Returns the check columns of an active checks row for the talk, or null when none is
        /// active; unlike the update, no organisation condition is applied.
        /// </summary>
        public async Task<ToolboxTalkChecksDbo> GetToolboxTalkChecksAsync(int toolboxTalkId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var checks = await _conn.QueryFirstOrDefaultAsync<ToolboxTalkChecksDbo>(@"
            SELECT checks AS Checks, 
                action_checks AS ActionChecks, 
                list_page_checks AS ListPageChecks
            FROM toolbox_talk_checks
            WHERE toolbox_talk_id = @ToolboxTalkId AND status = @Status
            LIMIT 1;
        ", new { ToolboxTalkId = toolboxTalkId, Status = RecordStatus.Active })
        .ConfigureAwait(false);

                return checks;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the raw transition history text from an active checks row of the talk, or null
        /// when no active row exists or the column is null.
        /// </summary>
        public async Task<string> GetToolboxTalkTransitionHistoryAsync(int toolboxTalkId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                const string sql = @"
            SELECT transition_history AS TransitionHistory
            FROM toolbox_talk_checks
            WHERE toolbox_talk_id = @ToolboxTalkId AND status = @Status
            LIMIT 1;
        ";

                var history = await _conn.QueryFirstOrDefaultAsync<string>(
                    sql,
                    new
                    {
                        ToolboxTalkId = toolboxTalkId,
                        Status = RecordStatus.Active
                    }).ConfigureAwait(false);

                return history;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Synchronous lookup of talk ids pending with the current user, delegating to
        /// `PendingWithMeQueryHelper` with the main table, checks table, link column, state
        /// columns, category column and creator column names.
        /// </summary>
        public List<int> GetPendingWithMeToolboxTalkIds(
            int orgId, int moduleId, int currentUserId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // The helper runs on `_conn` while it is held open here; the finally block passes
                // the flag to `CloseConnection` once the helper returns or throws.
                return PendingWithMeQueryHelper.GetPendingWithMeEntityIds(
                    _conn, orgId, moduleId, currentUserId,
                    "toolbox_talk",
                    "toolbox_talk_checks",
                    "toolbox_talk_id",
                    "toolbox_talk_state",
                    "toolbox_talk_state_type_id",
                    "category_id",
                    "created_by");
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
    }
}

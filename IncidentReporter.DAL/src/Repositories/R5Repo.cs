/*
 * Reads and writes R5 records and their r5_checks rows in MySQL through Dapper, and builds the
 * filtered, sorted and paged R5 list. Each public method follows the same pattern: it calls
 * OpenConnection, runs its SQL on the shared _conn, and passes the returned flag to
 * CloseConnection in a finally block. Methods that take an optional transaction skip both calls
 * when one is given, so several writes can share one connection and commit together. GetAllR5Async
 * builds its SQL text and its Dapper parameters in two separate private builders, which must agree
 * on every parameter name.
 */
using Dapper;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
using IncidentReporter.DAL.Models.DTOs.R5;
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
    /// Each query is scoped by organisation and, except where noted, only matches rows whose status
    /// equals RecordStatus.Active; deletes are soft and flip status to RecordStatus.Inactive.
    /// </summary>
    public class R5Repo : BaseRepo
    {
        public R5Repo(string connectionString)
            : base(connectionString) { }

        /// <summary>
        /// Reuses an existing connection, as GetAllR5Async does when it builds a TaltetorRepo on
        /// this repo's _conn.
        /// </summary>
        public R5Repo(MySqlConnection conn)
            : base(conn) { }

        // Pure validation query. Repo only answers "does X exist?"
        public async Task<bool> IsValidR5CategoryIdAsync(int orgId, int categoryId, int moduleId)
        {
            // A non-positive id returns false without opening a connection or running a query.
            if (categoryId <= 0) return false;

            // Stays false if OpenConnection throws, so the finally block passes false to
            // CloseConnection.
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                string query = @"
                    SELECT COUNT(1)
                    FROM category_configurations
                    WHERE organisation_id = @OrgId
                      AND status = @Status
                      AND module_id = @ModuleId
                      AND id = @CategoryId;";

                int count = await _conn.ExecuteScalarAsync<int>(query, new
                {
                    OrgId      = orgId,
                    Status     = RecordStatus.Active,
                    ModuleId   = moduleId,
                    CategoryId = categoryId
                }).ConfigureAwait(false);

                // Any count of one or more active rows matching organisation, module and id counts
                // as valid; for example, a category that exists but is inactive gives 0 and
                // returns false.
                return count > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Uses the same organisation, module and active-status filter as IsValidR5CategoryIdAsync,
        /// so a category that fails that check yields null here.
        /// </summary>
        public async Task<string> GetR5CategoryShortCodeByIdAsync(int orgId, int categoryId, int moduleId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                string query = @"
                    SELECT short_code
                    FROM category_configurations
                    WHERE id = @CategoryId
                      AND organisation_id = @OrganisationId
                      AND status = @Status
                      AND module_id = @ModuleId
                    LIMIT 1;";

                // QueryFirstOrDefaultAsync<string> returns null when no row matches; LIMIT 1 keeps
                // the result to one short_code.
                return await _conn.QueryFirstOrDefaultAsync<string>(query, new
                {
                    CategoryId     = categoryId,
                    OrganisationId = orgId,
                    Status         = RecordStatus.Active,
                    ModuleId       = moduleId
                }).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Has no status filter, so uids of soft-deleted R5 rows are returned along with active
        /// ones.
        /// </summary>
        public async Task<List<string>> GetExistingR5UidsAsync(int orgId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                string query = @"
                    SELECT uid
                    FROM r5
                    WHERE organisation_id = @OrgId;";

                var rows = await _conn.QueryAsync<string>(query, new { OrgId = orgId }).ConfigureAwait(false);
                return rows.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        // Returns the new auto-increment id.
        public async Task<int> InsertR5Async(R5Dbo r5, IDbTransaction tx = null)
        {
            // With a transaction, the connection belongs to the transaction's owner, so this
            // method neither opens nor closes it.
            bool isOpened = false;
            try
            {
                if (tx == null)
                    isOpened = OpenConnection();

                // Column values are bound by name from the R5Dbo properties (@Uid to Uid and so
                // on). The trailing SELECT runs in the same command and on the same connection, so
                // LAST_INSERT_ID() reports the id this INSERT generated.
                string query = @"
                    INSERT INTO r5
                        (uid, organisation_id, site_id, category_id,
                         r5_state,
                         r5_state_type_id, created_on, modified_on,
                         created_by, modified_by, status)
                    VALUES
                        (@Uid, @OrganisationId, @SiteId, @CategoryId,
                         @R5State,
                         @R5StateTypeId, @CreatedOn, @ModifiedOn,
                         @CreatedBy, @ModifiedBy, @Status);
                    SELECT LAST_INSERT_ID();";

                // ExecuteScalarAsync reads the first column of the first row returned, which is
                // the LAST_INSERT_ID() value, not an affected-row count.
                return await _conn.ExecuteScalarAsync<int>(query, r5, transaction: tx).ConfigureAwait(false);
            }
            finally
            {
                if (tx == null)
                    CloseConnection(isOpened);
            }
        }

        // Workflow update — moves site, category and state columns + modified_on/modified_by.
        public async Task<int> UpdateR5Async(R5Dbo r5, IDbTransaction tx = null)
        {
            // Same transaction rule as InsertR5Async: with tx given, the connection is left to the
            // transaction owner.
            bool isOpened = false;
            try
            {
                if (tx == null)
                    isOpened = OpenConnection();

                // uid, created_on, created_by and status are not in the SET list, so an update
                // cannot change them. The WHERE matches on the Id, OrganisationId and Status
                // values carried by the R5Dbo.
                string query = @"
                    UPDATE r5
                    SET
                        site_id = @SiteId,
                        category_id = @CategoryId,
                        r5_state = @R5State,
                        r5_state_type_id = @R5StateTypeId,
                        modified_on = @ModifiedOn,
                        modified_by = @ModifiedBy
                    WHERE organisation_id = @OrganisationId
                      AND id = @Id
                      AND status = @Status;";

                // Returns the affected-row count; 0 means no row with that id, organisation and
                // status was found.
                return await _conn.ExecuteAsync(query, r5, transaction: tx).ConfigureAwait(false);
            }
            finally
            {
                if (tx == null)
                    CloseConnection(isOpened);
            }
        }

        // INSERT new row in r5_checks.
        public async Task<int> InsertR5ChecksAsync(R5ChecksDbo r5Checks, IDbTransaction tx = null)
        {
            // With tx given, connection handling is left to the transaction owner.
            bool isOpened = false;
            try
            {
                if (tx == null)
                    isOpened = OpenConnection();

                // transition_history is stored only at insert time; the later checks update in
                // this repo does not write it.
                string query = @"
                INSERT INTO r5_checks
                 (r5_id, organisation_id, checks, action_checks, list_page_checks,
                 created_on, modified_on, created_by, modified_by, status, transition_history)
                VALUES
                 (@R5Id, @OrganisationId, @Checks, @ActionChecks, @ListPageChecks,
                 @CreatedOn, @ModifiedOn, @CreatedBy, @ModifiedBy, @Status, @TransitionHistory);";

                // Returns the affected-row count (1 on success), not the new r5_checks id, unlike
                // InsertR5Async.
                return await _conn.ExecuteAsync(query, r5Checks, transaction: tx).ConfigureAwait(false);
            }
            finally
            {
                if (tx == null)
                    CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Deactivates every active r5_checks row for the R5, with no organisation filter, and
        /// returns how many rows changed. Calling it twice in a row returns 0 the second time.
        /// </summary>
        public async Task<int> SoftDeleteR5ChecksByR5IdAsync(int r5Id, int currentUserId, IDbTransaction tx = null)
        {
            bool isOpened = false;
            try
            {
                if (tx == null)
                    isOpened = OpenConnection();

                string query = @"
                    UPDATE r5_checks
                    SET
                        status = @InactiveStatus,
                        modified_on = @UtcNow,
                        modified_by = @CurrentUserId
                    WHERE r5_id = @R5Id
                      AND status = @ActiveStatus;";

                // DateTime.UtcNow is captured here in C# and sent as a parameter, so modified_on
                // is the application's UTC time rather than the database clock.
                return await _conn.ExecuteAsync(query, new
                {
                    R5Id = r5Id,
                    CurrentUserId = currentUserId,
                    UtcNow = DateTime.UtcNow,
                    ActiveStatus = RecordStatus.Active,
                    InactiveStatus = RecordStatus.Inactive
                }, transaction: tx).ConfigureAwait(false);
            }
            finally
            {
                if (tx == null)
                    CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Rewrites the three checks columns on every active r5_checks row for this R5 and
        /// organisation; created fields and status are left as they are.
        /// </summary>
        public async Task<int> UpdateR5ChecksAsync(R5ChecksDbo checksDbo, IDbTransaction tx = null)
        {
            bool isOpened = false;
            try
            {
                if (tx == null)
                    isOpened = OpenConnection();

                string query = @"
                    UPDATE r5_checks
                    SET
                        checks = @Checks,
                        action_checks = @ActionChecks,
                        list_page_checks = @ListPageChecks,
                        modified_on = @ModifiedOn,
                        modified_by = @ModifiedBy
                    WHERE r5_id = @R5Id
                      AND organisation_id = @OrganisationId
                      AND status = @Status;";

                // An anonymous object is built so that Status is always RecordStatus.Active,
                // whatever Status the passed R5ChecksDbo carries.
                return await _conn.ExecuteAsync(query, new
                {
                    checksDbo.Checks,
                    checksDbo.ActionChecks,
                    checksDbo.ListPageChecks,
                    checksDbo.ModifiedOn,
                    checksDbo.ModifiedBy,
                    checksDbo.R5Id,
                    checksDbo.OrganisationId,
                    Status = RecordStatus.Active,
                    checksDbo.TransitionHistory
                }, transaction: tx).ConfigureAwait(false);
            }
            finally
            {
                if (tx == null)
                    CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the raw R5Dbo for workflow updates, or null when the id is missing, inactive or
        /// belongs to another organisation.
        /// </summary>
        public async Task<R5Dbo> GetR5ByIdRecordAsync(int orgId, int r5Id)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // The AS aliases map snake_case columns onto R5Dbo property names so Dapper can
                // fill them.
                string query = @"
                    SELECT
                        id AS Id,
                        uid AS Uid,
                        organisation_id AS OrganisationId,
                        site_id AS SiteId,
                        category_id AS CategoryId,
                        r5_state AS R5State,
                        r5_state_type_id AS R5StateTypeId,
                        created_on AS CreatedOn,
                        modified_on AS ModifiedOn,
                        created_by AS CreatedBy,
                        modified_by AS ModifiedBy,
                        status AS Status
                    FROM r5
                    WHERE organisation_id = @OrgId
                      AND id = @R5Id
                      AND status = @Status
                    LIMIT 1;";

                return await _conn.QueryFirstOrDefaultAsync<R5Dbo>(query, new
                {
                    OrgId = orgId,
                    R5Id = r5Id,
                    Status = RecordStatus.Active
                }).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Builds the detail view in up to three round trips on one connection: the R5 with its
        /// joined names, then the newest active checks JSON, then the newest active action_checks
        /// JSON.
        /// </summary>
        public async Task<R5ResponseDto> GetR5DetailsByIdAsync(int orgId, int r5Id)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // LEFT JOINs keep the R5 row when its site, category or creator row is missing;
                // the matching name fields then come back null. created_by is read twice, as
                // InitiatedBy and CreatedBy.
                string query = @"
                   SELECT
                       r5.id AS Id,
                       r5.uid AS Uid,
                       r5.organisation_id AS OrganisationId,
                       r5.site_id AS SiteId,
                       il.location_name AS SiteName,
                       r5.category_id AS CategoryId,
                       cc.name AS CategoryName,
                       r5.created_by AS InitiatedBy,
                       u.display_name AS InitiatedByName,
                       r5.r5_state 
                           AS R5StatusName,
                       r5.r5_state_type_id 
                           AS R5StatusId,
                       r5.created_on AS CreatedOn,
                       r5.modified_on AS ModifiedOn,
                       r5.created_by AS CreatedBy,
                       r5.modified_by AS ModifiedBy,
                       r5.status AS Status
                   FROM r5 r5
                   LEFT JOIN incident_locations il ON il.id = r5.site_id
                   LEFT JOIN category_configurations cc ON cc.id = r5.category_id
                   LEFT JOIN users u ON u.id = r5.created_by
                   WHERE r5.organisation_id = @OrgId
                     AND r5.id = @R5Id
                     AND r5.status = @Status
                   LIMIT 1;";

                R5ResponseDto dto = await _conn.QueryFirstOrDefaultAsync<R5ResponseDto>(query, new
                {
                    OrgId = orgId,
                    R5Id = r5Id,
                    Status = RecordStatus.Active
                }).ConfigureAwait(false);

                // Stops before the two checks queries when the R5 is absent, inactive or in
                // another organisation.
                if (dto == null)
                    return null;

                // ORDER BY id DESC picks the most recently inserted active checks row when more
                // than one exists.
                string checksQuery = @"
                    SELECT checks
                    FROM r5_checks
                    WHERE r5_id = @R5Id
                      AND status = @Status
                    ORDER BY id DESC
                    LIMIT 1;";

                string checks = await _conn.QueryFirstOrDefaultAsync<string>(checksQuery, new
                {
                    R5Id = r5Id,
                    Status = RecordStatus.Active
                }).ConfigureAwait(false);

                // Null, empty and whitespace-only values leave dto.Checks at whatever
                // R5ResponseDto sets by default.
                if (!string.IsNullOrWhiteSpace(checks))
                {
                    try
                    {
                        // Parsed into a JToken so the response carries structured JSON rather than
                        // a quoted string.
                        dto.Checks = Newtonsoft.Json.Linq.JToken.Parse(checks);
                    }
                    catch
                    {
                        // Text that is not valid JSON is kept as the raw string, so a bad value
                        // does not fail the whole detail call.
                        dto.Checks = checks;
                    }
                }

                // Reads action_checks in a separate query with the same newest-active-row rule, so
                // both values come from the same row only while no new checks row is inserted
                // between the two reads.
                string actionChecksQuery = @"
                    SELECT action_checks
                    FROM r5_checks
                    WHERE r5_id = @R5Id
                      AND status = @Status
                    ORDER BY id DESC
                    LIMIT 1;";

                string actionChecks = await _conn.QueryFirstOrDefaultAsync<string>(actionChecksQuery, new
                {
                    R5Id = r5Id,
                    Status = RecordStatus.Active
                }).ConfigureAwait(false);

                // Same parse-or-keep-raw handling as for checks above.
                if (!string.IsNullOrWhiteSpace(actionChecks))
                {
                    try
                    {
                        dto.ActionChecks = Newtonsoft.Json.Linq.JToken.Parse(actionChecks);
                    }
                    catch
                    {
                        dto.ActionChecks = actionChecks;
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
        /// Fills only CategoryTypeId of the dimensions DTO from the R5's category_id; null when the
        /// R5 is not active in that organisation.
        /// </summary>
        public async Task<EntityWorkflowDimensionsDto> GetDimensionsDataFromR5ByIdAsync(int orgId,int r5Id)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // No LIMIT is needed here because QueryFirstOrDefaultAsync reads just the first
                // row.
                string query = @"
                    SELECT
                        r5.category_id AS CategoryTypeId
                    FROM r5 r5
                    WHERE r5.organisation_id = @OrgId
                      AND r5.id = @R5Id
                      AND r5.status = @Status";

                return await _conn.QueryFirstOrDefaultAsync<EntityWorkflowDimensionsDto>(query, new
                {
                    OrgId = orgId,
                    R5Id = r5Id,
                    Status = RecordStatus.Active
                }).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        // Dapper's QueryMultipleAsync: SELECT rows + SELECT FOUND_ROWS() in one round-trip.
        // FOUND_ROWS() is cast to a signed BIGINT → read as long, then ToList+FirstOrDefault.
        public async Task<R5ListResponseDto> GetAllR5Async(int orgId, R5FilterParamDto filter)
        {
            // Flow: default the filter, resolve the source module id, compute paging and sort,
            // build the SQL, open the connection, then run either the paged two-statement batch or
            // a single unpaged query.
            bool isOpened = false;
            try
            {
                // A null filter is replaced with a fresh R5FilterParamDto so the builders below
                // can read its members without null checks on the object itself.
                filter = filter ?? new R5FilterParamDto();
                var orgRepo = new TaltetorRepo(_conn);

                // This runs on the shared _conn before OpenConnection is called here. The id it
                // returns is bound to @SourceModuleId for the association EXISTS clauses.
                int sourceModuleId = orgRepo.GetMimetoModuleIdByModuleName("r5");
                bool hasPaging = HasPaging(filter);
                string sortColumn = GetSortColumn(filter);
                string sortOrder = GetSortOrder(filter);
                string query = BuildGetAllQuery(filter, hasPaging, sortColumn, sortOrder);

                isOpened = OpenConnection();

                List<R5ResponseDto> rows = new List<R5ResponseDto>();
                int totalRecords = 0;
                var param = BuildGetAllParameters(orgId, sourceModuleId, filter);
                // Only the paged query ends with a second SELECT, so QueryMultipleAsync is used
                // only in this branch.
                if (hasPaging)
                {
                    using (var multi = await _conn.QueryMultipleAsync(query, param).ConfigureAwait(false))
                    {
                        var resultRows = await multi.ReadAsync<R5ResponseDto>().ConfigureAwait(false);
                        rows = resultRows.ToList();
                        var totalResults = await multi.ReadAsync<long>().ConfigureAwait(false);
                        // FOUND_ROWS() is the match count without LIMIT. For example, 57 matches
                        // with PageLimit 20 give at most 20 rows but a TotalRecords of 57.
                        totalRecords = Convert.ToInt32(totalResults.ToList().FirstOrDefault());
                    }
                }
                else
                {
                    var resultRows = await _conn.QueryAsync<R5ResponseDto>(query, param).ConfigureAwait(false);
                    rows = resultRows.ToList();
                    // Without paging every match is returned, so the row count is the total.
                    totalRecords = rows.Count;
                }

                return new R5ListResponseDto
                {
                    R5List = rows,
                    TotalRecords = totalRecords
                };
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Paging needs both values present and a positive limit. For example, PageNumber 1 with
        /// PageLimit 0 or null returns the full list.
        /// </summary>
        private static bool HasPaging(R5FilterParamDto filter)
        {
            return filter.PageNumber.HasValue &&
                   filter.PageLimit.HasValue &&
                   filter.PageLimit.Value > 0;
        }

        /// <summary>
        /// Only the first SortingColumn entry is used, trimmed and compared case-insensitively; a
        /// missing or unknown key falls back to r5.id. For example, [" SiteName "] becomes
        /// "il.location_name". Every result is one of these fixed column names, so no request text
        /// reaches the ORDER BY.
        /// </summary>
        private static string GetSortColumn(R5FilterParamDto filter)
        {
            string sortKey = filter.SortingColumn?.FirstOrDefault() ?? string.Empty;

            switch (sortKey.Trim().ToLowerInvariant())
            {
                case "uid":         return "r5.uid";
                case "id":          return "r5.id";
                case "site":
                case "sitename":    return "il.location_name";
                case "category":
                case "categoryname":return "cc.name";
                case "department":
                case "departmentname":       return "r5.id"; // no dept on R5 — stable ordering
                case "requestedby":
                case "initiatedby": return "u.display_name";
                case "status":      return "r5.r5_state"; // single state column on R5
                case "createdon":   return "r5.created_on";
                case "modifiedon":  return "r5.modified_on";
                default:            return "r5.id";
            }
        }

        /// <summary>
        /// Only a first SortingOrder entry equal to "asc" in any case gives ASC; an empty list,
        /// null or any other text gives DESC.
        /// </summary>
        private static string GetSortOrder(R5FilterParamDto filter)
        {
            if (filter.SortingOrder != null &&
                filter.SortingOrder.Any() &&
                string.Equals(filter.SortingOrder.FirstOrDefault(), "asc", StringComparison.OrdinalIgnoreCase))
            {
                return "ASC";
            }

            return "DESC";
        }

        // SQL_CALC_FOUND_ROWS must stay in the SELECT list to count rows before LIMIT.
        private static string BuildGetAllQuery(R5FilterParamDto filter, bool hasPaging, string sortColumn, string sortOrder)
        {
            // The SELECT list, joins, filters and paging are appended in SQL order;
            // AppendGetAllFilters must run after the base WHERE because each clause it adds starts
            // with AND.
            var query = new StringBuilder();

            // The SQL_CALC_FOUND_ROWS modifier is only added when paging, the same condition that
            // appends the FOUND_ROWS() statement below.
            query.Append(hasPaging ? "SELECT SQL_CALC_FOUND_ROWS " : "SELECT ");

            // The r5_checks join matches active checks rows on r5_id, giving the list its
            // action_checks and list_page_checks columns. @Status appears twice and binds to one
            // parameter.
            query.Append(@"
                r5.id AS Id,
                r5.uid AS Uid,
                r5.organisation_id AS OrganisationId,
                r5.site_id AS SiteId,
                il.location_name AS SiteName,
                r5.category_id AS CategoryId,
                cc.name AS CategoryName,
                r5.created_by AS InitiatedBy,
                u.display_name AS InitiatedByName,
                r5.r5_state 
                    AS R5StatusName,
                r5.r5_state_type_id 
                    AS R5StatusId,
                r5.created_on AS CreatedOn,
                r5.modified_on AS ModifiedOn,
                r5.created_by AS CreatedBy,
                r5.modified_by AS ModifiedBy,
                r5.status AS Status,
                bmc.action_checks AS ActionChecks,
                bmc.list_page_checks AS ListPageChecks
            FROM r5 r5
            LEFT JOIN incident_locations il ON il.id = r5.site_id
            LEFT JOIN category_configurations cc ON cc.id = r5.category_id
            LEFT JOIN users u ON u.id = r5.created_by
            LEFT JOIN r5_checks bmc
                ON bmc.r5_id = r5.id
                AND bmc.status = @Status
            WHERE r5.organisation_id = @OrgId
              AND r5.status = @Status");

            AppendGetAllFilters(query, filter);

            // Sort values come from GetSortColumn/GetSortOrder (controlled switch).
            query.Append(" ORDER BY " + sortColumn + " " + sortOrder);

            // MySQL reads LIMIT a, b as offset a and count b, so @PageNumber holds the computed
            // offset and not the page number; see BuildGetAllParameters.
            if (hasPaging)
            {
                query.Append(" LIMIT @PageNumber, @PageLimit; ");
                // The second statement returns the count as a signed integer, which GetAllR5Async
                // reads as long.
                query.Append("SELECT CAST(FOUND_ROWS() AS SIGNED);");
            }

            return query.ToString();
        }

        private static void AppendGetAllFilters(StringBuilder query, R5FilterParamDto filter)
        {
            if (filter.SiteIds != null && filter.SiteIds.Any())
                query.Append(" AND r5.site_id IN @SiteIds");

            if (filter.InitiatedBy != null && filter.InitiatedBy.Any())
                query.Append(" AND r5.created_by IN @InitiatedBy");

            // The SQL parameter is @R5StatusIds, plural, and is bound from filter.R5StatusId in
            // BuildGetAllParameters.
            if (filter.R5StatusId != null && filter.R5StatusId.Any())
                query.Append(" AND r5.r5_state_type_id IN @R5StatusIds");

            if (filter.CategoryIds != null && filter.CategoryIds.Any())
                query.Append(" AND r5.category_id IN @CategoryIds");

            // DATE() on both sides compares calendar days only, so both bounds include every row
            // created on those days whatever the time.
            if (filter.FromDate.HasValue)
                query.Append(" AND DATE(r5.created_on) >= DATE(@FromDate)");

            if (filter.ToDate.HasValue)
                query.Append(" AND DATE(r5.created_on) <= DATE(@ToDate)");

            // The bound value is the trimmed term wrapped in %, so the term matches anywhere in
            // any listed column. Dates are matched by their text in day, abbreviated month, year
            // form.
            if (!string.IsNullOrWhiteSpace(filter.SearchTerm))
            {
                query.Append(@"
                    AND (
                        r5.uid LIKE @SearchTerm
                        OR il.location_name LIKE @SearchTerm
                        OR cc.name LIKE @SearchTerm
                        OR u.display_name LIKE @SearchTerm
                        OR r5.r5_state LIKE @SearchTerm
                        OR DATE_FORMAT(r5.created_on, '%d-%b-%Y') LIKE @SearchTerm
                        OR DATE_FORMAT(r5.modified_on, '%d-%b-%Y') LIKE @SearchTerm
                    )");
            }

            // The PendingWithMeIds clause needs both the flag and a non-empty list; the same three
            // conditions decide whether BuildGetAllParameters binds that parameter.
            if (filter.ShowPendingWithMe && filter.PendingWithMeIds != null && filter.PendingWithMeIds.Any())
            {
                query.Append(" AND r5.id IN @PendingWithMeIds");
            }

            AppendAssociationFilters(query, filter.AssociationFilters);
        }

        /// <summary>
        /// Each non-empty association filter adds its own EXISTS clause, so several filters combine
        /// with AND: the R5 must have a primary, active association to matching records in every
        /// listed target module.
        /// </summary>
        private static void AppendAssociationFilters(StringBuilder query, List<ModuleAssociationFilterDto> associationFilters)
        {
            if (associationFilters == null || !associationFilters.Any())
                return;

            // The list index i, not a running counter, forms the parameter suffix. Entries without
            // target ids are skipped, so filters [empty, {module 7, ids}] produce only _1 names,
            // which match the names BuildGetAllParameters adds.
            for (int i = 0; i < associationFilters.Count; i++)
            {
                var association = associationFilters[i];
                if (association.TargetRecordIds == null || !association.TargetRecordIds.Any())
                    continue;

                query.Append($@"
                    AND EXISTS (
                        SELECT 1
                        FROM module_record_associations mra
                        INNER JOIN org_module_association_configs omac
                            ON mra.association_config_id = omac.id
                        WHERE mra.source_record_id = r5.id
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
        /// Must bind every name that BuildGetAllQuery and its filter helpers can emit; a name
        /// present in the SQL but absent here fails the query at run time.
        /// </summary>
        private static Dapper.DynamicParameters BuildGetAllParameters(int orgId, int sourceModuleId, R5FilterParamDto filter)
        {
            int? pageNumber = filter.PageNumber;
            int? pageLimit = filter.PageLimit;
            // The offset is computed only when HasPaging is true, which guarantees both nullable
            // values are present before .Value is read.
            int? pageOffset = HasPaging(filter)
                ? GetPageOffset(pageNumber.Value, pageLimit.Value)
                : (int?)null;

            var parameters = new Dapper.DynamicParameters();
            parameters.Add("OrgId", orgId);
            parameters.Add("Status", RecordStatus.Active);
            // Null lists become empty lists so the parameter always exists, even though the IN
            // clause is only written when the list has items.
            parameters.Add("SiteIds", filter.SiteIds ?? new List<int>());
            parameters.Add("InitiatedBy", filter.InitiatedBy ?? new List<int>());
            parameters.Add("CategoryIds", filter.CategoryIds ?? new List<int>());
            parameters.Add("R5StatusIds", filter.R5StatusId ?? new List<int>());
            parameters.Add("FromDate", filter.FromDate);
            parameters.Add("ToDate", filter.ToDate);
            // When SearchTerm is null this binds "%%", which is never used because the search
            // clause is only added for a non-blank term.
            parameters.Add("SearchTerm", $"%{filter.SearchTerm?.Trim()}%");
            parameters.Add("PageNumber", pageOffset);
            parameters.Add("PageLimit", pageLimit);
            parameters.Add("SourceModuleId", sourceModuleId);

            if (filter.AssociationFilters != null && filter.AssociationFilters.Any())
            {
                // Uses the same index and skip rule as AppendAssociationFilters so each
                // @TargetModuleId_i and @TargetRecordIds_i exists exactly when its clause does.
                for (int i = 0; i < filter.AssociationFilters.Count; i++)
                {
                    var association = filter.AssociationFilters[i];
                    if (association.TargetRecordIds == null || !association.TargetRecordIds.Any())
                        continue;

                    parameters.Add($"TargetModuleId_{i}", association.TargetModuleId);
                    parameters.Add($"TargetRecordIds_{i}", association.TargetRecordIds);
                }
            }

            if (filter.ShowPendingWithMe && filter.PendingWithMeIds != null && filter.PendingWithMeIds.Any())
            {
                parameters.Add("PendingWithMeIds", filter.PendingWithMeIds);
            }

            return parameters;
        }

        /// <summary>
        /// Page numbers below 1 are treated as page 1. For example, page 3 with limit 20 gives (3 -
        /// 1) * 20 = 40 rows skipped, and page 0 or -2 gives offset 0.
        /// </summary>
        private static int GetPageOffset(int pageNumber, int pageLimit)
        {
            int normalizedPage = Math.Max(pageNumber, 1);
            return (normalizedPage - 1) * pageLimit;
        }

        /// <summary>
        /// Returns true when an active R5 in the organisation was switched to inactive; false when
        /// no such active row exists, including a second delete of the same R5. Its r5_checks rows
        /// are deactivated separately by SoftDeleteR5ChecksByR5IdAsync.
        /// </summary>
        public async Task<bool> SoftDeleteR5Async(int orgId, int r5Id, int currentUserId, IDbTransaction tx = null)
        {
            bool isOpened = false;
            try
            {
                // With tx given, the connection is left to the transaction owner so this can run
                // together with the checks soft delete.
                if (tx == null)
                    isOpened = OpenConnection();

                string query = @"
                    UPDATE r5
                    SET
                        status = @InactiveStatus,
                        modified_on = @UtcNow,
                        modified_by = @CurrentUserId
                    WHERE organisation_id = @OrgId
                      AND id = @R5Id
                      AND status = @ActiveStatus;";

                int rowsAffected = await _conn.ExecuteAsync(query, new
                {
                    OrgId = orgId,
                    R5Id = r5Id,
                    CurrentUserId = currentUserId,
                    UtcNow = DateTime.UtcNow,
                    ActiveStatus = RecordStatus.Active,
                    InactiveStatus = RecordStatus.Inactive
                }, transaction: tx).ConfigureAwait(false);

                return rowsAffected > 0;
            }
            finally
            {
                if (tx == null)
                    CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the three checks columns from one active r5_checks row for the R5, or null when
        /// none is active; there is no organisation filter here.
        /// </summary>
        public async Task<R5ChecksDbo> GetR5ChecksAsync(int r5Id)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                string query = @"
            SELECT checks AS Checks, 
                action_checks AS ActionChecks, 
                list_page_checks AS ListPageChecks
            FROM r5_checks
            WHERE r5_id = @R5Id AND status = @Status
            LIMIT 1;
        ";

                return await _conn.QueryFirstOrDefaultAsync<R5ChecksDbo>(query, new
                {
                    R5Id = r5Id,
                    Status = RecordStatus.Active
                }).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Fetch transition_history of an active r5_checks row for an R5.
        /// </summary>
        public async Task<string> GetR5TransitionHistoryAsync(int r5Id)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // The query carries no ORDER BY, so when several active rows exist the one
                // returned is whichever MySQL reads first; null when none is active.
                string query = @"
            SELECT transition_history AS TransitionHistory
            FROM r5_checks
            WHERE r5_id = @R5Id AND status = @Status
            LIMIT 1;
        ";

                return await _conn.QueryFirstOrDefaultAsync<string>(query, new
                {
                    R5Id = r5Id,
                    Status = RecordStatus.Active
                }).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Runs synchronously on the opened connection and hands the shared helper the R5 table,
        /// checks table and column names it needs to look up pending state for this module and
        /// user.
        /// </summary>
        public List<int> GetPendingWithMeR5Ids(int orgId, int moduleId, int currentUserId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                return PendingWithMeQueryHelper.GetPendingWithMeEntityIds(
                    _conn, orgId, moduleId, currentUserId,
                    "r5", "r5_checks", "r5_id",
                    "r5_state", "r5_state_type_id",
                    "category_id", "created_by");
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
    }
}

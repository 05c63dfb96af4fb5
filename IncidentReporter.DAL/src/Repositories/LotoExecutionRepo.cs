/*
 * Reads and writes LOTO execution records and their companion checks rows in MySQL through Dapper.
 * Most statements are scoped by organisation id, and deletes are soft: the status flag is switched
 * from active to inactive. Each public method brackets its work with OpenConnection and
 * CloseConnection from the base repository. The write methods take an optional transaction; when
 * one is given, they leave the connection untouched so the caller can chain several writes. The
 * list query is built in stages: paging, sort column and sort order are read from the filter, then
 * the SQL text is assembled with matching optional clauses, then a DynamicParameters set is built
 * whose names line up with those clauses.
 */
using Dapper;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
using IncidentReporter.DAL.Models.DTOs.LotoExecution;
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
    /// Holds no state of its own beyond the connection from BaseRepo. Methods that run without a
    /// transaction open and close that connection themselves, so they can be called one after
    /// another on the same instance.
    /// </summary>
    public class LotoExecutionRepo : BaseRepo
    {
        /// <summary>
        /// Builds the repository from a connection string, which is passed unchanged to BaseRepo.
        /// </summary>
        public LotoExecutionRepo(string connectionString) : base(connectionString)
        {
        }

        /// <summary>
        /// Wraps an existing connection. GetAllLotoExecutionAsync uses this same form when it
        /// builds TaltetorRepo on this repository's connection.
        /// </summary>
        public LotoExecutionRepo(MySqlConnection conn) : base(conn)
        {
        }

        /// <summary>
        /// Returns true only when an active category configuration with this id exists for the
        /// organisation and module. The count is compared with zero, so duplicate matching rows
        /// still give true.
        /// </summary>
        public async Task<bool> IsValidLotoExecutionCategoryIdAsync(int orgId, int categoryId, int moduleId)
        {
            // Ids of zero or below can never match, so the method returns false without opening
            // the connection.
            if (categoryId <= 0)
                return false;

            bool isOpened = false;
            try
            {
                // The flag returned here goes to CloseConnection in the finally block, which runs
                // whether the query succeeds or throws.
                isOpened = OpenConnection();

                var query = @"
                    SELECT COUNT(1)
                    FROM category_configurations
                    WHERE organisation_id = @OrgId
                      AND status = @Status
                      AND module_id = @ModuleId
                      AND id = @CategoryId;";

                var request = new
                {
                    OrgId = orgId,
                    Status = RecordStatus.Active,
                    ModuleId = moduleId,
                    CategoryId = categoryId
                };

                int count = await _conn.ExecuteScalarAsync<int>(query, request).ConfigureAwait(false);
                return count > 0;
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Returns the short_code of the matching active category, or null when no row matches,
        /// since QueryFirstOrDefaultAsync yields the default for string.
        /// </summary>
        public async Task<string> GetLotoExecutionCategoryShortCodeByIdAsync(int orgId, int categoryId, int moduleId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                var query = @"
                    SELECT short_code
                    FROM category_configurations
                    WHERE id = @CategoryId
                      AND organisation_id = @OrganisationId
                      AND status = @Status
                      AND module_id = @ModuleId
                    LIMIT 1;";

                var request = new
                {
                    CategoryId = categoryId,
                    OrganisationId = orgId,
                    Status = RecordStatus.Active,
                    ModuleId = moduleId
                };

                return await _conn.QueryFirstOrDefaultAsync<string>(query, request).ConfigureAwait(false);
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Lists every uid stored for the organisation. There is no status filter, so soft-deleted
        /// executions are included alongside active ones.
        /// </summary>
        public async Task<List<string>> GetExistingLotoExecutionUidsAsync(int orgId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                var query = @"
                    SELECT uid
                    FROM loto_execution
                    WHERE organisation_id = @OrgId;";

                var rows = await _conn.QueryAsync<string>(query, new { OrgId = orgId })
                    .ConfigureAwait(false);

                return rows.ToList();
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Inserts one execution row and returns its new auto-increment id. The id is read with
        /// LAST_INSERT_ID() in the same command, so it belongs to this insert on this connection.
        /// When tx is supplied, the connection is neither opened nor closed here, and the caller
        /// owns its lifetime.
        /// </summary>
        public async Task<int> InsertLotoExecutionAsync(LotoExecutionDbo lotoExecution, IDbTransaction tx = null)
        {
            bool isOpened = false;
            try
            {
                if (tx == null)
                    isOpened = OpenConnection();

                var query = @"
                    INSERT INTO loto_execution
                        (uid, organisation_id, site_id, category_id,
                         loto_execution_state,
                         loto_execution_state_type_id, created_on, modified_on,
                         created_by, modified_by, status)
                    VALUES
                        (@Uid, @OrganisationId, @SiteId, @CategoryId,
                         @LotoExecutionState,
                         @LotoExecutionStateTypeId, @CreatedOn, @ModifiedOn,
                         @CreatedBy, @ModifiedBy, @Status);
                    SELECT LAST_INSERT_ID();";

                // The INSERT yields no result set, so the scalar read here is the value of SELECT
                // LAST_INSERT_ID().
                return await _conn.ExecuteScalarAsync<int>(query, lotoExecution, tx).ConfigureAwait(false);
            }
            finally { if (tx == null) CloseConnection(isOpened); }
        }

        /// <summary>
        /// Rewrites the site, category, state and audit columns of an active execution and returns
        /// the affected row count. Because the WHERE clause checks organisation, id and active
        /// status, a wrong organisation, unknown id or soft-deleted record gives zero and nothing
        /// changes. The uid, created fields and status are never touched here.
        /// </summary>
        public async Task<int> UpdateLotoExecutionAsync(LotoExecutionDbo lotoExecution, IDbTransaction tx = null)
        {
            bool isOpened = false;
            try
            {
                if (tx == null)
                    isOpened = OpenConnection();

                var query = @"
                    UPDATE loto_execution
                    SET
                        site_id = @SiteId,
                        category_id = @CategoryId,
                        loto_execution_state = @LotoExecutionState,
                        loto_execution_state_type_id = @LotoExecutionStateTypeId,
                        modified_on = @ModifiedOn,
                        modified_by = @ModifiedBy
                    WHERE organisation_id = @OrganisationId
                      AND id = @Id
                      AND status = @Status;";

                return await _conn.ExecuteAsync(query, lotoExecution, tx).ConfigureAwait(false);
            }
            finally { if (tx == null) CloseConnection(isOpened); }
        }

        /// <summary>
        /// Adds one checks row for an execution, taking every value, status included, from the DBO,
        /// and returns the number of rows inserted.
        /// </summary>
        public async Task<int> InsertLotoExecutionChecksAsync(LotoExecutionChecksDbo lotoExecutionChecks, IDbTransaction tx = null)
        {
            bool isOpened = false;
            try
            {
                if (tx == null)
                    isOpened = OpenConnection();

                const string query = @"
                INSERT INTO loto_execution_checks
                 (loto_execution_id, organisation_id, checks, action_checks, list_page_checks,
                 created_on, modified_on, created_by, modified_by, status, transition_history)
                VALUES
                 (@LotoExecutionId, @OrganisationId, @Checks, @ActionChecks, @ListPageChecks,
                 @CreatedOn, @ModifiedOn, @CreatedBy, @ModifiedBy, @Status, @TransitionHistory);";

                return await _conn.ExecuteAsync(query, lotoExecutionChecks, tx).ConfigureAwait(false);
            }
            finally { if (tx == null) CloseConnection(isOpened); }
        }

        /// <summary>
        /// Marks every active checks row of the execution inactive and stamps the modifier and the
        /// current UTC time. Rows that are already inactive are left alone, so a second run returns
        /// zero. Afterwards, the detail and checks lookups find no checks until a new active row is
        /// inserted. The filter is by execution id only, not by organisation.
        /// </summary>
        public async Task<int> SoftDeleteLotoExecutionChecksByLotoExecutionIdAsync(
            int lotoExecutionId,
            int currentUserId,
            IDbTransaction tx = null)
        {
            bool isOpened = false;
            try
            {
                if (tx == null)
                    isOpened = OpenConnection();

                var query = @"
                    UPDATE loto_execution_checks
                    SET
                        status = @InactiveStatus,
                        modified_on = @UtcNow,
                        modified_by = @CurrentUserId
                    WHERE loto_execution_id = @LotoExecutionId
                      AND status = @ActiveStatus;";

                return await _conn.ExecuteAsync(query, new
                {
                    LotoExecutionId = lotoExecutionId,
                    CurrentUserId = currentUserId,
                    UtcNow = DateTime.UtcNow,
                    InactiveStatus = RecordStatus.Inactive,
                    ActiveStatus = RecordStatus.Active
                }, tx).ConfigureAwait(false);
            }
            finally { if (tx == null) CloseConnection(isOpened); }
        }

        /// <summary>
        /// Overwrites the three check columns and the audit fields on the active checks rows of the
        /// execution within the organisation, and returns how many rows matched the update.
        /// </summary>
        public async Task<int> UpdateLotoExecutionChecksAsync(LotoExecutionChecksDbo checksDbo, IDbTransaction tx = null)
        {
            bool isOpened = false;
            try
            {
                if (tx == null)
                    isOpened = OpenConnection();

                var query = @"
                    UPDATE loto_execution_checks
                    SET
                        checks = @Checks,
                        action_checks = @ActionChecks,
                        list_page_checks = @ListPageChecks,
                        modified_on = @ModifiedOn,
                        modified_by = @ModifiedBy
                    WHERE loto_execution_id = @LotoExecutionId
                      AND organisation_id = @OrganisationId
                      AND status = @Status;";

                // Status is fixed to Active here rather than read from the DBO, so only active
                // rows can be matched by the WHERE clause.
                return await _conn.ExecuteAsync(query, new
                {
                    Checks = checksDbo.Checks,
                    ActionChecks = checksDbo.ActionChecks,
                    ListPageChecks = checksDbo.ListPageChecks,
                    ModifiedOn = checksDbo.ModifiedOn,
                    ModifiedBy = checksDbo.ModifiedBy,
                    LotoExecutionId = checksDbo.LotoExecutionId,
                    OrganisationId = checksDbo.OrganisationId,
                    Status = RecordStatus.Active,
                    TransitionHistory = checksDbo.TransitionHistory,
                }, tx).ConfigureAwait(false);
            }
            finally { if (tx == null) CloseConnection(isOpened); }
        }

        /// <summary>
        /// Loads the raw execution row as a LotoExecutionDbo, with column aliases matching its
        /// property names so Dapper can map them. Returns null when the id is unknown, belongs to
        /// another organisation or is soft-deleted.
        /// </summary>
        public async Task<LotoExecutionDbo> GetLotoExecutionByIdRecordAsync(int orgId, int lotoExecutionId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                var query = @"
                    SELECT
                        id AS Id,
                        uid AS Uid,
                        organisation_id AS OrganisationId,
                        site_id AS SiteId,
                        category_id AS CategoryId,
                        loto_execution_state AS LotoExecutionState,
                        loto_execution_state_type_id AS LotoExecutionStateTypeId,
                        created_on AS CreatedOn,
                        modified_on AS ModifiedOn,
                        created_by AS CreatedBy,
                        modified_by AS ModifiedBy,
                        status AS Status
                    FROM loto_execution
                    WHERE organisation_id = @OrgId
                      AND id = @LotoExecutionId
                      AND status = @Status
                    LIMIT 1;";

                var result = await _conn.QueryFirstOrDefaultAsync<LotoExecutionDbo>(query, new
                {
                    OrgId = orgId,
                    LotoExecutionId = lotoExecutionId,
                    Status = RecordStatus.Active
                }).ConfigureAwait(false);

                return result;
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Builds the detail view with three queries on the same open connection. The first reads
        /// the execution with its site, category and creator names; the next two read the newest
        /// active checks and action_checks values. The LEFT JOINs keep the execution even when a
        /// site, category or user row is missing, leaving that name null.
        /// </summary>
        public async Task<LotoExecutionResponseDto> GetLotoExecutionDetailsByIdAsync(
            int orgId,
            int lotoExecutionId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                var query = @"
                   SELECT
                       lotoExecution.id AS Id,
                       lotoExecution.uid AS Uid,
                       lotoExecution.organisation_id AS OrganisationId,
                       lotoExecution.site_id AS SiteId,
                       il.location_name AS SiteName,
                       lotoExecution.category_id AS CategoryId,
                       cc.name AS CategoryName,
                       lotoExecution.created_by AS InitiatedBy,
                       u.display_name AS InitiatedByName,
                       lotoExecution.loto_execution_state 
                           AS LotoExecutionStatusName,
                       lotoExecution.loto_execution_state_type_id 
                           AS LotoExecutionStatusId,
                       lotoExecution.created_on AS CreatedOn,
                       lotoExecution.modified_on AS ModifiedOn,
                       lotoExecution.created_by AS CreatedBy,
                       lotoExecution.modified_by AS ModifiedBy,
                       lotoExecution.status AS Status
                   FROM loto_execution lotoExecution
                   LEFT JOIN incident_locations il ON il.id = lotoExecution.site_id
                   LEFT JOIN category_configurations cc ON cc.id = lotoExecution.category_id
                   LEFT JOIN users u ON u.id = lotoExecution.created_by
                   WHERE lotoExecution.organisation_id = @OrgId
                     AND lotoExecution.id = @LotoExecutionId
                     AND lotoExecution.status = @Status
                   LIMIT 1;";

                var data = await _conn.QueryFirstOrDefaultAsync<LotoExecutionResponseDto>(query, new
                {
                    OrgId = orgId,
                    LotoExecutionId = lotoExecutionId,
                    Status = RecordStatus.Active
                }).ConfigureAwait(false);

                // With no active execution there is nothing to attach checks to, so the caller
                // gets null and the two checks queries are skipped.
                if (data == null) return null;

                // Populate Checks
                var checksJson = await _conn.QueryFirstOrDefaultAsync<string>(@"
                    SELECT checks
                    FROM loto_execution_checks
                    WHERE loto_execution_id = @LotoExecutionId
                      AND status = @Status
                    ORDER BY id DESC
                    LIMIT 1;",
                        new { LotoExecutionId = lotoExecutionId, Status = RecordStatus.Active })
                        .ConfigureAwait(false);

                // A null, empty or whitespace value leaves Checks unset. ORDER BY id DESC in the
                // query picks the most recently inserted active row when several exist.
                if (!string.IsNullOrWhiteSpace(checksJson))
                {
                    // Valid JSON is stored as a JToken so it stays structured data. Text that
                    // fails to parse is kept as the raw string instead of failing the whole
                    // request.
                    try { data.Checks = JToken.Parse(checksJson); } catch { data.Checks = checksJson; }
                }

                // Populate ActionChecks
                var actionChecksJson = await _conn.QueryFirstOrDefaultAsync<string>(@"
                    SELECT action_checks
                    FROM loto_execution_checks
                    WHERE loto_execution_id = @LotoExecutionId
                      AND status = @Status
                    ORDER BY id DESC
                    LIMIT 1;",
                        new { LotoExecutionId = lotoExecutionId, Status = RecordStatus.Active })
                        .ConfigureAwait(false);

                // Follows the same rule as Checks: a blank value leaves ActionChecks unset, and
                // unparsable text is kept as a plain string.
                if (!string.IsNullOrWhiteSpace(actionChecksJson))
                {
                    try { data.ActionChecks = JToken.Parse(actionChecksJson); } catch { data.ActionChecks = actionChecksJson; }
                }

                return data;
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Returns the ids of active executions in the organisation whose category is in the list.
        /// Dapper expands the list parameter into one placeholder per value for the IN clause.
        /// </summary>
        public async Task<List<int>> GetRecordIdsByCategoryIdsAsync(int orgId, List<int> categoryIds)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                var query = @"
                    SELECT id
                    FROM loto_execution
                    WHERE organisation_id = @OrgId
                      AND category_id IN @CategoryIds
                      AND status = @Status";

                var result = await _conn.QueryAsync<int>(query, new
                {
                    OrgId = orgId,
                    CategoryIds = categoryIds,
                    Status = RecordStatus.Active
                }).ConfigureAwait(false);

                return result.ToList();
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Returns only the category id, aliased to CategoryTypeId and wrapped in the dimensions
        /// DTO, or null when no active execution matches.
        /// </summary>
        public async Task<EntityWorkflowDimensionsDto> GetDimensionsDataFromLotoExecutionByIdAsync(int orgId, int lotoExecutionId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                var query = @"
                    SELECT
                        lotoExecution.category_id AS CategoryTypeId
                    FROM loto_execution lotoExecution
                    WHERE lotoExecution.organisation_id = @OrgId
                      AND lotoExecution.id = @LotoExecutionId
                      AND lotoExecution.status = @Status";
                var data = await _conn.QueryFirstOrDefaultAsync<EntityWorkflowDimensionsDto>(query, new
                {
                    OrgId = orgId,
                    LotoExecutionId = lotoExecutionId,
                    Status = RecordStatus.Active
                })
                .ConfigureAwait(false);
                return data;
            }
            finally { CloseConnection(isOpened); }
        }

        public async Task<LotoExecutionListResponseDto> GetAllLotoExecutionAsync(
            int orgId,
            LotoExecutionFilterParamDto filter)
        {
            bool isOpened = false;
            try
            {
                // A null filter is replaced by an empty one, which returns the whole active list
                // sorted by id descending with no paging.
                filter = filter ?? new LotoExecutionFilterParamDto();
                var repo = new TaltetorRepo(_conn);
                // The module id looked up by name becomes @SourceModuleId in the association
                // EXISTS clauses.
                int lotoExecModuleId = repo.GetMimetoModuleIdByModuleName("LotoExecution");

                var hasPaging = HasPaging(filter);
                var sortColumn = GetSortColumn(filter);
                var sortOrder = GetSortOrder(filter);

                var query = BuildGetAllQuery(filter, hasPaging, sortColumn, sortOrder);

                isOpened = OpenConnection();

                List<LotoExecutionResponseDto> rows = new();
                int totalRecords = 0;

                var request = BuildGetAllParameters(orgId, lotoExecModuleId, filter);
                // The QueryMultipleAsync results must be read in order: rows first, then the
                // FOUND_ROWS() count that MySQL records for the preceding SQL_CALC_FOUND_ROWS
                // select.
                if (hasPaging)
                {
                    using var result = await _conn.QueryMultipleAsync(query, request)
                        .ConfigureAwait(false);
                    rows = (await result.ReadAsync<LotoExecutionResponseDto>().ConfigureAwait(false))
                        .ToList();
                    // FOUND_ROWS() is cast to SIGNED and read as a long, then narrowed to int. An
                    // empty second result gives 0.
                    totalRecords = Convert.ToInt32((await result.ReadAsync<long>().ConfigureAwait(false))
                        .ToList()
                        .FirstOrDefault());
                }
                else
                {
                    rows = (await _conn.QueryAsync<LotoExecutionResponseDto>(query, request)
                        .ConfigureAwait(false))
                        .ToList();
                    // Without LIMIT every matching row is returned, so the list length is the
                    // total.
                    totalRecords = rows.Count;
                }

                return new LotoExecutionListResponseDto
                {
                    LotoExecutionList = rows,
                    TotalRecords = totalRecords
                };
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Paging needs both values and a positive limit. For example, PageNumber 2 with PageLimit
        /// 0 falls back to an unpaged query that returns all rows.
        /// </summary>
        private static bool HasPaging(LotoExecutionFilterParamDto filter)
        {
            return filter.PageNumber.HasValue && filter.PageLimit.HasValue && filter.PageLimit.Value > 0;
        }

        /// <summary>
        /// Maps the first requested sort key, trimmed and lowercased, to a fixed SQL expression.
        /// Unknown, empty or missing keys fall back to lotoExecution.id. Because only these
        /// literals can come out, the ORDER BY text built later is always one of them.
        /// </summary>
        private static string GetSortColumn(LotoExecutionFilterParamDto filter)
        {
            // Only the first entry of SortingColumn is used. A null list or a null first entry
            // becomes an empty key.
            var sortBy = filter.SortingColumn?.FirstOrDefault() ?? string.Empty;

            return sortBy.Trim().ToLowerInvariant() switch
            {
                "uid" => "lotoExecution.uid",
                "id" => "lotoExecution.id",
                "site" or "sitename" => "il.location_name",
                "category" or "categoryname" => "cc.name",
                "department" or "departmentname" => "lotoExecution.id",
                "requestedby" or "initiatedby" => "u.display_name",
                "status" => "lotoExecution.loto_execution_state",
                "createdon" => "lotoExecution.created_on",
                "modifiedon" => "lotoExecution.modified_on",
                _ => "lotoExecution.id"
            };
        }

        /// <summary>
        /// Only a first entry equal to asc, in any letter case, gives ASC. A null list, an empty
        /// list or any other value gives DESC.
        /// </summary>
        private static string GetSortOrder(LotoExecutionFilterParamDto filter)
        {
            return filter.SortingOrder != null
                && filter.SortingOrder.Any()
                && string.Equals(filter.SortingOrder.FirstOrDefault(), "asc", StringComparison.OrdinalIgnoreCase)
                ? "ASC"
                : "DESC";
        }

        /// <summary>
        /// Joins site, category, user and active checks rows with LEFT JOINs, so an execution
        /// without them still appears. It then adds the filters, the ORDER BY and, when paging, the
        /// LIMIT plus a second SELECT for the total.
        /// </summary>
        private static string BuildGetAllQuery(
            LotoExecutionFilterParamDto filter,
            bool hasPaging,
            string sortColumn,
            string sortOrder)
        {
            var query = new StringBuilder();
            // SQL_CALC_FOUND_ROWS is added only for paged queries, because only they issue the
            // FOUND_ROWS() select that reads the count it records.
            query.Append(hasPaging ? "SELECT SQL_CALC_FOUND_ROWS " : "SELECT ");
            query.Append(@"
                lotoExecution.id AS Id,
                lotoExecution.uid AS Uid,
                lotoExecution.organisation_id AS OrganisationId,
                lotoExecution.site_id AS SiteId,
                il.location_name AS SiteName,
                lotoExecution.category_id AS CategoryId,
                cc.name AS CategoryName,
                lotoExecution.created_by AS InitiatedBy,
                u.display_name AS InitiatedByName,
                lotoExecution.loto_execution_state 
                    AS LotoExecutionStatusName,
                lotoExecution.loto_execution_state_type_id 
                    AS LotoExecutionStatusId,
                lotoExecution.created_on AS CreatedOn,
                lotoExecution.modified_on AS ModifiedOn,
                lotoExecution.created_by AS CreatedBy,
                lotoExecution.modified_by AS ModifiedBy,
                lotoExecution.status AS Status,
                bmc.action_checks AS ActionChecks,
                bmc.list_page_checks AS ListPageChecks
            FROM loto_execution lotoExecution
            LEFT JOIN incident_locations il ON il.id = lotoExecution.site_id
            LEFT JOIN category_configurations cc ON cc.id = lotoExecution.category_id
            LEFT JOIN users u ON u.id = lotoExecution.created_by
            LEFT JOIN loto_execution_checks bmc
                ON bmc.loto_execution_id = lotoExecution.id
                AND bmc.status = @Status
            WHERE lotoExecution.organisation_id = @OrgId
              AND lotoExecution.status = @Status");

            AppendGetAllFilters(query, filter);

            // Both values come from the fixed mappings in GetSortColumn and GetSortOrder. The sort
            // comes after all filters and before LIMIT, as MySQL requires.
            query.Append(" ORDER BY " + sortColumn + " " + sortOrder);
            if (hasPaging)
            {
                // MySQL reads LIMIT a, b as the offset, then the row count. @PageNumber is bound
                // to the computed offset, not to the page number itself.
                query.Append(" LIMIT @PageNumber, @PageLimit; ");
                query.Append("SELECT CAST(FOUND_ROWS() AS SIGNED);");
            }

            return query.ToString();
        }

        /// <summary>
        /// Appends an AND clause only for filters that have values, so an empty list never reaches
        /// an IN clause. The parameter names used here must match those added in
        /// BuildGetAllParameters.
        /// </summary>
        private static void AppendGetAllFilters(StringBuilder query, LotoExecutionFilterParamDto filter)
        {
            if (filter.SiteIds != null && filter.SiteIds.Any())
            {
                query.Append(" AND lotoExecution.site_id IN @SiteIds");
            }

            if (filter.InitiatedBy != null && filter.InitiatedBy.Any())
            {
                query.Append(" AND lotoExecution.created_by IN @InitiatedBy");
            }

            if (filter.LotoExecutionStatusId != null && filter.LotoExecutionStatusId.Any())
            {
                query.Append(" AND lotoExecution.loto_execution_state_type_id IN @LotoExecutionStatusIds");
            }

            if (filter.CategoryIds != null && filter.CategoryIds.Any())
            {
                query.Append(" AND lotoExecution.category_id IN @CategoryIds");
            }

            if (filter.FromDate.HasValue)
            {
                // DATE() on both sides drops the time part, so FromDate and ToDate cover whole
                // days: a record created late on the ToDate day still matches.
                query.Append(" AND DATE(lotoExecution.created_on) >= DATE(@FromDate)");
            }

            if (filter.ToDate.HasValue)
            {
                query.Append(" AND DATE(lotoExecution.created_on) <= DATE(@ToDate)");
            }


            // One @SearchTerm, wrapped in percent signs when the parameters are built, is matched
            // against the uid, site, category, creator name and state. It is also matched against
            // both dates formatted as day, abbreviated month and year text, so a partial id or a
            // typed date fragment can match.
            if (!string.IsNullOrWhiteSpace(filter.SearchTerm))
            {
                query.Append(@"
                    AND (
                        lotoExecution.uid LIKE @SearchTerm
                        OR il.location_name LIKE @SearchTerm
                        OR cc.name LIKE @SearchTerm
                        OR u.display_name LIKE @SearchTerm
                        OR lotoExecution.loto_execution_state LIKE @SearchTerm
                        OR DATE_FORMAT(lotoExecution.created_on, '%d-%b-%Y') LIKE @SearchTerm
                        OR DATE_FORMAT(lotoExecution.modified_on, '%d-%b-%Y') LIKE @SearchTerm    
                    )");
            }

            // ShowPendingWithMe filter — restrict to pre-computed entity IDs
            if (filter.ShowPendingWithMe && filter.PendingWithMeIds != null && filter.PendingWithMeIds.Any())
            {
                // When ShowPendingWithMe is set but the id list is null or empty, this clause is
                // skipped and no pending restriction applies.
                query.Append(" AND lotoExecution.id IN @PendingWithMeIds");
            }

            AppendAssociationFilters(query, filter.AssociationFilters);
        }

        /// <summary>
        /// Adds one EXISTS clause for each association filter that has target ids, so several
        /// filters must all be satisfied. A link counts only if it is active, starts from this
        /// execution in the source module, and uses an active primary association config.
        /// </summary>
        private static void AppendAssociationFilters(
            StringBuilder query,
            List<ModuleAssociationFilterDto> associationFilters)
        {
            if (associationFilters == null || !associationFilters.Any()) return;

            for (int i = 0; i < associationFilters.Count; i++)
            {
                var association = associationFilters[i];
                if (association.TargetRecordIds != null && association.TargetRecordIds.Any())
                {
                    // The loop index is appended to the parameter names so each clause has its own
                    // values. Filters skipped for empty ids leave gaps: if index 0 is empty and
                    // index 1 is populated, only TargetModuleId_1 and TargetRecordIds_1 appear,
                    // and BuildGetAllParameters adds them under the same test.
                    query.Append($@"
                    AND EXISTS (
                        SELECT 1
                        FROM module_record_associations mra
                        INNER JOIN org_module_association_configs omac
                            ON mra.association_config_id = omac.id
                        WHERE mra.source_record_id = lotoExecution.id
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
        /// Builds one parameter set for the list query. List parameters default to empty lists, and
        /// the date, search and paging values are added even when their clause was not appended to
        /// the text.
        /// </summary>
        private static DynamicParameters BuildGetAllParameters(
            int orgId,
            int sourceModuleId,
            LotoExecutionFilterParamDto filter)
        {
            var pageNumber = filter.PageNumber;
            var pageLimit = filter.PageLimit;

            // The ! reads rely on HasPaging having confirmed that both values exist. Without
            // paging, the offset stays null.
            int? offset = HasPaging(filter)
                ? GetPageOffset(pageNumber!.Value, pageLimit!.Value)
                : null;

            var request = new DynamicParameters();
            request.Add("OrgId", orgId);
            request.Add("Status", RecordStatus.Active);
            request.Add("SiteIds", filter.SiteIds ?? new List<int>());
            request.Add("InitiatedBy", filter.InitiatedBy ?? new List<int>());
            request.Add("CategoryIds", filter.CategoryIds ?? new List<int>());
            request.Add("LotoExecutionStatusIds", filter.LotoExecutionStatusId ?? new List<int>());
            request.Add("FromDate", filter.FromDate);
            request.Add("ToDate", filter.ToDate);
            // Trims the term and wraps it for LIKE, so ' A12 ' becomes '%A12%'. A null term gives
            // '%%', but no search clause is appended for blank terms, so that value is not used.
            request.Add("SearchTerm", "%" + filter.SearchTerm?.Trim() + "%");
            request.Add("PageNumber", offset);
            request.Add("PageLimit", pageLimit);
            request.Add("SourceModuleId", sourceModuleId);
            if (filter.AssociationFilters != null && filter.AssociationFilters.Any())
            {
                for (int i = 0; i < filter.AssociationFilters.Count; i++)
                {
                    var association = filter.AssociationFilters[i];
                    if (association.TargetRecordIds != null && association.TargetRecordIds.Any())
                    {
                        // These are added only under the same non-empty test as
                        // AppendAssociationFilters, so the suffixed names match the SQL text.
                        request.Add($"TargetModuleId_{i}", association.TargetModuleId);
                        request.Add($"TargetRecordIds_{i}", association.TargetRecordIds);
                    }
                }
            }

            // ShowPendingWithMe parameter
            if (filter.ShowPendingWithMe && filter.PendingWithMeIds != null && filter.PendingWithMeIds.Any())
            {
                request.Add("PendingWithMeIds", filter.PendingWithMeIds);
            }

            return request;
        }

        /// <summary>
        /// Converts a one-based page number to a row offset, treating numbers below 1 as page 1.
        /// Example: page 3 with limit 20 gives (3 - 1) * 20 = 40, and page 0 gives 0.
        /// </summary>
        private static int GetPageOffset(int pageNumber, int pageLimit)
        {
            return (Math.Max(pageNumber, 1) - 1) * pageLimit;
        }

        /// <summary>
        /// Soft-deletes an active execution by setting its status to inactive with the modifier and
        /// the UTC time. Returns true only when a row changed; unknown, other-organisation or
        /// already inactive ids give false. Checks rows are not touched here.
        /// </summary>
        public async Task<bool> SoftDeleteLotoExecutionAsync(
            int orgId,
            int lotoExecutionId,
            int currentUserId,
            IDbTransaction tx = null)
        {
            bool isOpened = false;
            try
            {
                if (tx == null)
                    isOpened = OpenConnection();

                var query = @"
                    UPDATE loto_execution
                    SET
                        status = @InactiveStatus,
                        modified_on = @UtcNow,
                        modified_by = @CurrentUserId
                    WHERE organisation_id = @OrgId
                      AND id = @LotoExecutionId
                      AND status = @ActiveStatus;";

                var affectedRows = await _conn.ExecuteAsync(query, new
                {
                    OrgId = orgId,
                    LotoExecutionId = lotoExecutionId,
                    CurrentUserId = currentUserId,
                    UtcNow = DateTime.UtcNow,
                    InactiveStatus = RecordStatus.Inactive,
                    ActiveStatus = RecordStatus.Active
                }, tx).ConfigureAwait(false);

                return affectedRows > 0;
            }
            finally { if (tx == null) CloseConnection(isOpened); }
        }

        /// <summary>
        /// Returns the check columns of one active checks row for the execution, or null when none
        /// exists. No organisation filter is applied.
        /// </summary>
        public async Task<LotoExecutionChecksDbo> GetLotoExecutionChecksAsync(int lotoExecutionId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                var query = @"
            SELECT checks AS Checks, 
                action_checks AS ActionChecks, 
                list_page_checks AS ListPageChecks
            FROM loto_execution_checks
            WHERE loto_execution_id = @LotoExecutionId AND status = @Status
            LIMIT 1;
        ";

                var request = new
                {
                    LotoExecutionId = lotoExecutionId,
                    Status = RecordStatus.Active
                };

                return await _conn.QueryFirstOrDefaultAsync<LotoExecutionChecksDbo>(query, request).ConfigureAwait(false);
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Reads transition_history from an active checks row of the execution as a raw string, or
        /// returns null when there is no such row.
        /// </summary>
        public async Task<string> GetLotoExecutionTransitionHistoryAsync(int lotoExecutionId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                var query = @"
            SELECT transition_history AS TransitionHistory
            FROM loto_execution_checks
            WHERE loto_execution_id = @LotoExecutionId AND status = @Status
            LIMIT 1;
        ";

                var request = new
                {
                    LotoExecutionId = lotoExecutionId,
                    Status = RecordStatus.Active
                };

                return await _conn.QueryFirstOrDefaultAsync<string>(query, request).ConfigureAwait(false);
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Runs synchronously, unlike the other methods. It opens the connection, passes it to
        /// PendingWithMeQueryHelper along with this module's table and column names, and closes it
        /// after the helper returns.
        /// </summary>
        public List<int> GetPendingWithMeLotoExecutionIds(int orgId, int moduleId, int currentUserId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return PendingWithMeQueryHelper.GetPendingWithMeEntityIds(
                    _conn, orgId, moduleId, currentUserId,
                    "loto_execution",
                    "loto_execution_checks",
                    "loto_execution_id",
                    "loto_execution_state",
                    "loto_execution_state_type_id",
                    "category_id",
                    "created_by");
            }
            finally { CloseConnection(isOpened); }
        }
    }
}

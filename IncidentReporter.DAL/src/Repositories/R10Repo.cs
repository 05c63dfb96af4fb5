/*
 * Reads and writes R10 records and their r10_checks rows in MySQL through Dapper, scoped to an
 * organisation and, in most queries, to rows whose status is active. Each method opens the
 * connection inherited from BaseRepo and closes it in a finally block. The write methods skip both
 * steps when the caller passes a transaction, so several writes can share one unit on a connection
 * the caller already manages. Deletes are soft: rows are switched to inactive status instead of
 * being removed. GetAllR10Async builds its list query from a filter object in stages, and the SQL
 * text and the parameter set must add matching clauses and names.
 */
using Dapper;
using MySql.Data.MySqlClient;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
using IncidentReporter.DAL.Models.DTOs.R10;
using IncidentReporter.DAL.Repositories;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// Data access for the r10 table and its r10_checks child table, using the _conn,
    /// OpenConnection and CloseConnection members supplied by BaseRepo.
    /// </summary>
    public class R10Repo : BaseRepo
    {
        /// <summary>
        /// Passes a connection string to BaseRepo, which builds the connection this repository
        /// uses.
        /// </summary>
        public R10Repo(string connectionString) : base(connectionString)
        {
        }

        /// <summary>
        /// Reuses an existing MySqlConnection, for example one shared with other repositories.
        /// </summary>
        public R10Repo(MySqlConnection conn) : base(conn)
        {
        }

        /// <summary>
        /// Returns true only when the category exists for the organisation and module and is
        /// active. Any id of zero or below is rejected before the database is touched.
        /// </summary>
        public async Task<bool> IsValidR10CategoryIdAsync(int orgId, int categoryId, int moduleId)
        {
            if (categoryId <= 0)
            {
                return false;
            }

            bool isOpened = false;

            try
            {
                // The value returned by OpenConnection is handed to CloseConnection in the finally
                // block, so the connection is closed even when the query throws.
                isOpened = OpenConnection();

                const string sql = @"
                    SELECT COUNT(1)
                    FROM category_configurations
                    WHERE organisation_id = @OrgId
                      AND status = @Status
                      AND module_id = @ModuleId
                      AND id = @CategoryId;";

                int count = await _conn.ExecuteScalarAsync<int>(sql, new
                {
                    OrgId = orgId,
                    CategoryId = categoryId,
                    Status = RecordStatus.Active,
                    ModuleId = moduleId
                }).ConfigureAwait(false);

                // COUNT(1) gives 0 when nothing matches, so a missing, inactive or
                // other-organisation category all produce false.
                return count > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the short_code of an active category for the organisation and module, or null
        /// when no row matches.
        /// </summary>
        public async Task<string> GetR10CategoryShortCodeByIdAsync(
            int orgId,
            int categoryId,
            int moduleId)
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

                return await _conn.QueryFirstOrDefaultAsync<string>(
                    sql,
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
        /// Returns every uid stored for the organisation. There is no status filter, so uids of
        /// soft-deleted rows are included. The result is an empty list when the organisation has
        /// none.
        /// </summary>
        public async Task<List<string>> GetExistingR10UidsAsync(int orgId)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                const string sql = @"
                    SELECT uid
                    FROM r10
                    WHERE organisation_id = @OrgId;";

                var result = await _conn.QueryAsync<string>(sql, new { OrgId = orgId }).ConfigureAwait(false);
                return result.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Inserts one r10 row and returns its new auto-increment id. With a transaction the caller
        /// owns the connection, which must already be open, and this method neither opens nor
        /// closes it.
        /// </summary>
        public async Task<int> InsertR10Async(
            R10Dbo r10,
            IDbTransaction tx = null)
        {
            bool isOpened = false;

            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                // Both statements run as one batch. MySQL's LAST_INSERT_ID() is per connection, so
                // the trailing SELECT returns the id generated by this INSERT, and
                // ExecuteScalarAsync reads that single value.
                const string sql = @"
                    INSERT INTO r10
                        (uid, organisation_id, site_id, category_id,
                         r10_state,
                         r10_state_type_id, created_on, modified_on,
                         created_by, modified_by, status)
                    VALUES
                        (@Uid, @OrganisationId, @SiteId, @CategoryId,
                         @R10State,
                         @R10StateTypeId, @CreatedOn, @ModifiedOn,
                         @CreatedBy, @ModifiedBy, @Status);
                    SELECT LAST_INSERT_ID();";

                // Dapper binds each @name to the matching property of r10, so the property names
                // on R10Dbo must match the placeholders.
                return await _conn.ExecuteScalarAsync<int>(sql, r10, tx).ConfigureAwait(false);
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
        /// Updates the mutable columns of one r10 row and returns the affected-row count. The
        /// result is 0 when no row matches the organisation, id and status.
        /// </summary>
        public async Task<int> UpdateR10Async(
            R10Dbo r10,
            IDbTransaction tx = null)
        {
            bool isOpened = false;

            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                // Status in the WHERE clause comes from r10.Status, so the object must carry the
                // active status to hit a live row. created_on, created_by and uid are not touched.
                const string sql = @"
                    UPDATE r10
                    SET
                        site_id = @SiteId,
                        category_id = @CategoryId,
                        r10_state = @R10State,
                        r10_state_type_id = @R10StateTypeId,
                        modified_on = @ModifiedOn,
                        modified_by = @ModifiedBy
                    WHERE organisation_id = @OrganisationId
                      AND id = @Id
                      AND status = @Status;";

                return await _conn.ExecuteAsync(sql, r10, tx).ConfigureAwait(false);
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
        /// Inserts one r10_checks row linked to its parent by R10Id and returns the affected-row
        /// count, not a new id.
        /// </summary>
        public async Task<int> InsertR10ChecksAsync(
            R10ChecksDbo r10Checks,
            IDbTransaction tx = null)
        {
            bool isOpened = false;

            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                const string sql = @"
                INSERT INTO r10_checks
                 (r10_id, organisation_id, checks, action_checks, list_page_checks,
                 created_on, modified_on, created_by, modified_by, status, transition_history)
                VALUES
                 (@R10Id, @OrganisationId, @Checks, @ActionChecks, @ListPageChecks,
                 @CreatedOn, @ModifiedOn, @CreatedBy, @ModifiedBy, @Status, @TransitionHistory);";

                return await _conn.ExecuteAsync(sql, r10Checks, tx).ConfigureAwait(false);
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
        /// Marks every active r10_checks row for the given r10 as inactive and stamps the modifier
        /// and the current UTC time. Returns the number of rows changed, which is 0 when none were
        /// active. The WHERE clause has no organisation filter.
        /// </summary>
        public async Task<int> SoftDeleteR10ChecksByR10IdAsync(
            int r10Id,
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

                const string sql = @"
                    UPDATE r10_checks
                    SET
                        status = @InactiveStatus,
                        modified_on = @UtcNow,
                        modified_by = @CurrentUserId
                    WHERE r10_id = @R10Id
                      AND status = @ActiveStatus;";

                return await _conn.ExecuteAsync(sql, new
                {
                    R10Id = r10Id,
                    CurrentUserId = currentUserId,
                    UtcNow = DateTime.UtcNow,
                    InactiveStatus = RecordStatus.Inactive,
                    ActiveStatus = RecordStatus.Active
                }, tx).ConfigureAwait(false);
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
        /// Rewrites the three checks columns of the active r10_checks row for an r10 within an
        /// organisation. Returns the affected-row count.
        /// </summary>
        public async Task<int> UpdateR10ChecksAsync(
            R10ChecksDbo checksDbo,
            IDbTransaction tx = null)
        {
            bool isOpened = false;

            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                const string sql = @"
                    UPDATE r10_checks
                    SET
                        checks = @Checks,
                        action_checks = @ActionChecks,
                        list_page_checks = @ListPageChecks,
                        modified_on = @ModifiedOn,
                        modified_by = @ModifiedBy
                    WHERE r10_id = @R10Id
                      AND organisation_id = @OrganisationId
                      AND status = @Status;";

                // The anonymous object sets Status to active itself instead of reading
                // checksDbo.Status, so the update always targets the active row. The other
                // properties keep their own names so they bind to the same-named placeholders.
                return await _conn.ExecuteAsync(sql, new
                {
                    checksDbo.Checks,
                    checksDbo.ActionChecks,
                    checksDbo.ListPageChecks,
                    checksDbo.ModifiedOn,
                    checksDbo.ModifiedBy,
                    checksDbo.R10Id,
                    checksDbo.OrganisationId,
                    Status = RecordStatus.Active,
                    checksDbo.TransitionHistory
                }, tx).ConfigureAwait(false);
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
        /// Loads the raw r10 row as an R10Dbo. Returns null when the id is missing, belongs to
        /// another organisation or is not active.
        /// </summary>
        public async Task<R10Dbo> GetR10ByIdRecordAsync(int orgId, int r10Id)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                // Each column is aliased to its R10Dbo property name because Dapper maps by name
                // and the snake_case columns would not match.
                const string sql = @"
                    SELECT
                        id AS Id,
                        uid AS Uid,
                        organisation_id AS OrganisationId,
                        site_id AS SiteId,
                        category_id AS CategoryId,
                        r10_state AS R10State,
                        r10_state_type_id AS R10StateTypeId,
                        created_on AS CreatedOn,
                        modified_on AS ModifiedOn,
                        created_by AS CreatedBy,
                        modified_by AS ModifiedBy,
                        status AS Status
                    FROM r10
                    WHERE organisation_id = @OrgId
                      AND id = @R10Id
                      AND status = @Status
                    LIMIT 1;";

                return await _conn.QueryFirstOrDefaultAsync<R10Dbo>(
                    sql,
                    new
                    {
                        OrgId = orgId,
                        R10Id = r10Id,
                        Status = RecordStatus.Active
                    }).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Builds the detail view of one r10 in three reads on the same open connection. The first
        /// read gets the main row joined to site, category and creator names. The second and third
        /// read the checks and action_checks columns of the newest active r10_checks row. Returns
        /// null when the main row is not found.
        /// </summary>
        public async Task<R10ResponseDto> GetR10DetailsByIdAsync(int orgId, int r10Id)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                // LEFT JOINs keep the r10 row even when its site, category or user is missing, and
                // the joined name fields then come back null.
                const string sql = @"
                   SELECT
                       r10.id AS Id,
                       r10.uid AS Uid,
                       r10.organisation_id AS OrganisationId,
                       r10.site_id AS SiteId,
                       il.location_name AS SiteName,
                       r10.category_id AS CategoryId,
                       cc.name AS CategoryName,
                       r10.created_by AS InitiatedBy,
                       u.display_name AS InitiatedByName,
                       r10.r10_state 
                           AS R10StatusName,
                       r10.r10_state_type_id 
                           AS R10StatusId,
                       r10.created_on AS CreatedOn,
                       r10.modified_on AS ModifiedOn,
                       r10.created_by AS CreatedBy,
                       r10.modified_by AS ModifiedBy,
                       r10.status AS Status
                   FROM r10 r10
                   LEFT JOIN incident_locations il ON il.id = r10.site_id
                   LEFT JOIN category_configurations cc ON cc.id = r10.category_id
                   LEFT JOIN users u ON u.id = r10.created_by
                   WHERE r10.organisation_id = @OrgId
                     AND r10.id = @R10Id
                     AND r10.status = @Status
                   LIMIT 1;";

                var dto = await _conn.QueryFirstOrDefaultAsync<R10ResponseDto>(sql, new
                {
                    OrgId = orgId,
                    R10Id = r10Id,
                    Status = RecordStatus.Active
                }).ConfigureAwait(false);

                // Stops before the checks queries when there is no active r10, so no child lookups
                // run for a missing record.
                if (dto == null)
                {
                    return null;
                }

                // ORDER BY id DESC LIMIT 1 picks the most recently inserted active checks row when
                // several exist.
                const string isChecksSql = @"
                    SELECT checks
                    FROM r10_checks
                    WHERE r10_id = @R10Id
                      AND status = @Status
                    ORDER BY id DESC
                    LIMIT 1;";

                var isChecksRaw = await _conn.QueryFirstOrDefaultAsync<string>(isChecksSql, new
                {
                    R10Id = r10Id,
                    Status = RecordStatus.Active
                }).ConfigureAwait(false);

                // Null or whitespace-only values leave dto.Checks at its default.
                if (!string.IsNullOrWhiteSpace(isChecksRaw))
                {
                    try
                    {
                        // Valid JSON is stored as a JToken so it is returned as structured data.
                        // Text that fails to parse is kept as the raw string instead, so bad data
                        // does not fail the whole read.
                        dto.Checks = JToken.Parse(isChecksRaw);
                    }
                    catch
                    {
                        dto.Checks = isChecksRaw;
                    }
                }
                
                // Same pattern as the checks read, but against the action_checks column, and the
                // result goes into dto.ActionChecks.
                const string observationChecksSql = @"
                    SELECT action_checks
                    FROM r10_checks
                    WHERE r10_id = @R10Id
                      AND status = @Status
                    ORDER BY id DESC
                    LIMIT 1;";

                var observationChecksRaw = await _conn.QueryFirstOrDefaultAsync<string>(observationChecksSql, new
                {
                    R10Id = r10Id,
                    Status = RecordStatus.Active
                }).ConfigureAwait(false);

                if (!string.IsNullOrWhiteSpace(observationChecksRaw))
                {
                    try
                    {
                        dto.ActionChecks = JToken.Parse(observationChecksRaw);
                    }
                    catch
                    {
                        dto.ActionChecks = observationChecksRaw;
                    }
                }
                return dto;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public async Task<List<int>> GetRecordIdsByCategoryIdsAsync(
            int orgId,
            List<int> categoryIds
            )
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                const string sql = @"
                    SELECT id
                    FROM r10
                    WHERE organisation_id = @OrgId
                      AND category_id IN @CategoryIds
                      AND status = @Status";

                var result = await _conn.QueryAsync<int>(sql, new
                {
                    OrgId = orgId,
                    CategoryIds = categoryIds,
                    Status = RecordStatus.Active
                }).ConfigureAwait(false);

                return result.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns only the category id of an active r10, exposed as CategoryTypeId on
        /// EntityWorkflowDimensionsDto. Returns null when no row matches.
        /// </summary>
        public async Task<EntityWorkflowDimensionsDto> GetDimensionsDataFromR10ByIdAsync(int orgId, int r10Id)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                const string sql = @"
                    SELECT
                        r10.category_id AS CategoryTypeId
                    FROM r10 r10
                    WHERE r10.organisation_id = @OrgId
                      AND r10.id = @R10Id
                      AND r10.status = @Status";

                return await _conn.QueryFirstOrDefaultAsync<EntityWorkflowDimensionsDto>(sql, new
                {
                    OrgId = orgId,
                    R10Id = r10Id,
                    Status = RecordStatus.Active
                }).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns one page or the full list of active r10 rows for the organisation, plus a total
        /// count. A null filter is replaced by an empty one, which means no paging, the default
        /// sort and no optional clauses. Helpers decide paging, sort column and order, then build
        /// the SQL and the parameters from the same filter, so their conditions must stay in step.
        /// </summary>
        public async Task<R10ListResponseDto> GetAllR10Async(int orgId, R10FilterParamDto filter)
        {
            bool isOpened = false;

            try
            {
                filter = filter ?? new R10FilterParamDto();

                // The module id looked up for "R10" becomes the SourceModuleId parameter, which
                // the association EXISTS clauses use to match module_record_associations rows. The
                // lookup goes through a second repository on this same connection and runs before
                // OpenConnection is called here.
                var omsRepo = new TaltetorRepo(_conn);
                int sourceModuleId = omsRepo.GetMimetoModuleIdByModuleName("R10");
                bool hasPaging = HasPaging(filter);
                string sortColumn = GetSortColumn(filter);
                string sortOrder = GetSortOrder(filter);
                string sql = BuildGetAllQuery(filter, hasPaging, sortColumn, sortOrder);

                isOpened = OpenConnection();

                List<R10ResponseDto> rows = new List<R10ResponseDto>();
                int total = 0;

                var param = BuildGetAllParameters(orgId, sourceModuleId, filter);

                // With paging the SQL holds two statements. The first returns the page of rows and
                // the second returns FOUND_ROWS(), which is the row count the first SELECT would
                // have had without its LIMIT.
                if (hasPaging)
                {
                    using (var result = await _conn
                        .QueryMultipleAsync(sql, param)
                        .ConfigureAwait(false))
                    {
                        var rowsQuery = await result.ReadAsync<R10ResponseDto>().ConfigureAwait(false);
                        rows = rowsQuery.ToList();

                        // The count is CAST to SIGNED in SQL and read as long, then narrowed to
                        // int. If the second result set is empty, FirstOrDefault yields 0.
                        var totalList = (await result.ReadAsync<long>().ConfigureAwait(false)).ToList();
                        total = Convert.ToInt32(totalList.FirstOrDefault());
                    }
                }
                else
                {
                    // Without paging every matching row is returned, so the total is just the
                    // number of rows read.
                    var rowsQuery = await _conn.QueryAsync<R10ResponseDto>(sql, param).ConfigureAwait(false);
                    rows = rowsQuery.ToList();
                    total = rows.Count;
                }

                return new R10ListResponseDto
                {
                    R10List = rows,
                    TotalRecords = total
                };
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Paging needs both a page number and a page limit, and the limit must be positive. For
        /// example PageNumber 2 with PageLimit 0, or PageNumber null with PageLimit 10, both return
        /// every row.
        /// </summary>
        private static bool HasPaging(R10FilterParamDto filter)
        {
            return filter.PageNumber.HasValue &&
                   filter.PageLimit.HasValue &&
                   filter.PageLimit.Value > 0;
        }

        /// <summary>
        /// Maps the first requested sort name to a fixed column expression. Matching is
        /// case-insensitive and ignores surrounding spaces, so " SiteName" becomes "sitename" and
        /// maps to il.location_name. Identifiers cannot be bound as parameters, so only the column
        /// strings in this switch ever reach the ORDER BY text. Unknown, empty or missing names
        /// fall back to r10.id.
        /// </summary>
        private static string GetSortColumn(R10FilterParamDto filter)
        {
            string requestedSortColumn = filter.SortingColumn?.FirstOrDefault() ?? string.Empty;
            switch (requestedSortColumn.Trim().ToLowerInvariant())
            {
                case "uid":
                    return "r10.uid";
                case "id":
                    return "r10.id";
                case "site":
                case "sitename":
                    return "il.location_name";
                case "category":
                case "categoryname":
                    return "cc.name";
                case "department":
                case "departmentname":
                    return "r10.id";
                case "requestedby":
                case "initiatedby":
                    return "u.display_name";
                case "status":
                    return "r10.r10_state";
                case "createdon":
                    return "r10.created_on";
                case "modifiedon":
                    return "r10.modified_on";
                default:
                    return "r10.id";
            }
        }

        /// <summary>
        /// Only a first entry equal to "asc", ignoring case, gives ASC. A null or empty list, or
        /// any other value, gives DESC.
        /// </summary>
        private static string GetSortOrder(R10FilterParamDto filter)
        {
            return filter.SortingOrder != null &&
                   filter.SortingOrder.Any() &&
                   string.Equals(filter.SortingOrder.FirstOrDefault(), "asc", StringComparison.OrdinalIgnoreCase)
                ? "ASC"
                : "DESC";
        }

        /// <summary>
        /// Assembles the list SQL: a fixed SELECT with joins, the optional filter clauses, ORDER
        /// BY, and with paging a LIMIT and a second statement that reads the unlimited count.
        /// </summary>
        private static string BuildGetAllQuery(
            R10FilterParamDto filter,
            bool hasPaging,
            string sortColumn,
            string sortOrder)
        {
            StringBuilder query = new StringBuilder();
            // SQL_CALC_FOUND_ROWS is added only when paging. The FOUND_ROWS() statement appended
            // below depends on it to report the full match count instead of the page size.
            query.Append(hasPaging ? "SELECT SQL_CALC_FOUND_ROWS " : "SELECT ");
            // The r10_checks join is limited to active checks rows, and its action_checks and
            // list_page_checks feed the list columns. Site, category and user joins are LEFT, so
            // rows with missing lookups still appear.
            query.Append(@"
                r10.id AS Id,
                r10.uid AS Uid,
                r10.organisation_id AS OrganisationId,
                r10.site_id AS SiteId,
                il.location_name AS SiteName,
                r10.category_id AS CategoryId,
                cc.name AS CategoryName,
                r10.created_by AS InitiatedBy,
                u.display_name AS InitiatedByName,
                r10.r10_state 
                    AS R10StatusName,
                r10.r10_state_type_id 
                    AS R10StatusId,
                r10.created_on AS CreatedOn,
                r10.modified_on AS ModifiedOn,
                r10.created_by AS CreatedBy,
                r10.modified_by AS ModifiedBy,
                r10.status AS Status,
                bmc.action_checks AS ActionChecks,
                bmc.list_page_checks AS ListPageChecks
            FROM r10 r10
            LEFT JOIN incident_locations il ON il.id = r10.site_id
            LEFT JOIN category_configurations cc ON cc.id = r10.category_id
            LEFT JOIN users u ON u.id = r10.created_by
            LEFT JOIN r10_checks bmc
                ON bmc.r10_id = r10.id
                AND bmc.status = @Status
            WHERE r10.organisation_id = @OrgId
              AND r10.status = @Status");

            AppendGetAllFilters(query, filter);

            // sortColumn and sortOrder are concatenated into the SQL text, so they must come only
            // from GetSortColumn and GetSortOrder.
            query.Append(" ORDER BY " + sortColumn + " " + sortOrder);
            if (hasPaging)
            {
                // MySQL reads LIMIT a, b as offset a and count b. The parameter named PageNumber
                // carries the row offset computed in BuildGetAllParameters, not the page number.
                query.Append(" LIMIT @PageNumber, @PageLimit; ");
                query.Append("SELECT CAST(FOUND_ROWS() AS SIGNED);");
            }

            return query.ToString();
        }

        /// <summary>
        /// Appends an AND clause only for each filter field that has a value. Each placeholder it
        /// uses is added under the same name by BuildGetAllParameters.
        /// </summary>
        private static void AppendGetAllFilters(
            StringBuilder query,
            R10FilterParamDto filter)
        {
            if (filter.SiteIds != null && filter.SiteIds.Any())
            {
                query.Append(" AND r10.site_id IN @SiteIds");
            }

            if (filter.InitiatedBy != null && filter.InitiatedBy.Any())
            {
                query.Append(" AND r10.created_by IN @InitiatedBy");
            }

            if (filter.R10StatusId != null && filter.R10StatusId.Any())
            {
                // The filter property is R10StatusId but the placeholder is @R10StatusIds. The
                // name added in BuildGetAllParameters must match the placeholder.
                query.Append(" AND r10.r10_state_type_id IN @R10StatusIds");
            }

            if (filter.CategoryIds != null && filter.CategoryIds.Any())
            {
                query.Append(" AND r10.category_id IN @CategoryIds");
            }

            // DATE() on both sides compares calendar days only, so a ToDate of any time on a day
            // still includes rows created later that day.
            if (filter.FromDate.HasValue)
            {
                query.Append($" AND DATE(r10.created_on) >= DATE(@FromDate)");
            }

            if (filter.ToDate.HasValue)
            {
                query.Append(" AND DATE(r10.created_on) <= DATE(@ToDate)");
            }

            // One search term is matched with LIKE against uid, site, category, creator, state
            // text and the two dates formatted as day-abbreviated month-year, so a term such as
            // "Mar-2024" can match a date. The wildcards are added to the parameter, not here.
            if (!string.IsNullOrWhiteSpace(filter.SearchTerm))
            {
                query.Append(@"
                    AND (
                        r10.uid LIKE @SearchTerm
                        OR il.location_name LIKE @SearchTerm
                        OR cc.name LIKE @SearchTerm
                        OR u.display_name LIKE @SearchTerm
                        OR r10.r10_state LIKE @SearchTerm
                        OR DATE_FORMAT(r10.created_on, '%d-%b-%Y') LIKE @SearchTerm
                        OR DATE_FORMAT(r10.modified_on, '%d-%b-%Y') LIKE @SearchTerm    
                    )");
            }

            // The same three-part condition guards the parameter in BuildGetAllParameters. If
            // either copy changes alone, the SQL can reference @PendingWithMeIds without a value
            // being bound.
            if (filter.ShowPendingWithMe && filter.PendingWithMeIds != null && filter.PendingWithMeIds.Any())
            {
                query.Append(" AND r10.id IN @PendingWithMeIds");
            }

            AppendAssociationFilters(query, filter.AssociationFilters);
        }

        /// <summary>
        /// Adds one EXISTS clause per association that has target ids. Each clause requires an
        /// active link from this r10 to one of those target records in the given module, through an
        /// active primary association config.
        /// </summary>
        private static void AppendAssociationFilters(
            StringBuilder query,
            List<ModuleAssociationFilterDto> associationFilters)
        {
            if (associationFilters == null || !associationFilters.Any())
            {
                return;
            }

            // Parameter suffixes use the list index i, not a running count, and entries with no
            // target ids are skipped. For filters [A with ids, B empty, C with ids] the names are
            // _0 and _2. BuildGetAllParameters uses the same index and skip rule, so the names
            // line up.
            for (int i = 0; i < associationFilters.Count; i++)
            {
                var association = associationFilters[i];
                if (association.TargetRecordIds == null || !association.TargetRecordIds.Any())
                {
                    continue;
                }

                query.Append($@"
                    AND EXISTS (
                        SELECT 1
                        FROM module_record_associations mra
                        INNER JOIN org_module_association_configs omac
                            ON mra.association_config_id = omac.id
                        WHERE mra.source_record_id = r10.id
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
        /// Builds every named value the list SQL may reference. List fields fall back to empty
        /// lists so no list parameter is bound as null. Association and pending-with-me values are
        /// added only under the same conditions that add their clauses.
        /// </summary>
        private static DynamicParameters BuildGetAllParameters(
            int orgId,
            int sourceModuleId,
            R10FilterParamDto filter)
        {
            int? pageNumber = filter.PageNumber;
            int? pageLimit = filter.PageLimit;
            // The offset is computed only when HasPaging holds, so the .Value reads here cannot
            // hit a null. Without paging the offset stays null and the LIMIT clause is not
            // emitted.
            int? limitStart = HasPaging(filter)
                ? GetPageOffset(pageNumber.Value, pageLimit.Value)
                : (int?)null;

            var param = new DynamicParameters();
            param.Add("OrgId", orgId);
            param.Add("Status", RecordStatus.Active);
            param.Add("SiteIds", filter.SiteIds ?? new List<int>());
            param.Add("InitiatedBy", filter.InitiatedBy ?? new List<int>());
            param.Add("CategoryIds", filter.CategoryIds ?? new List<int>());
            param.Add("R10StatusIds", filter.R10StatusId ?? new List<int>());
            param.Add("FromDate", filter.FromDate);
            param.Add("ToDate", filter.ToDate);
            // Trims the term and wraps it in % so LIKE matches it anywhere in the text. For
            // example "  abc " becomes "%abc%". A null term yields "%%", but the search clause is
            // only added when the term has non-whitespace text.
            param.Add("SearchTerm", "%" + filter.SearchTerm?.Trim() + "%");
            param.Add("PageNumber", limitStart);
            param.Add("PageLimit", pageLimit);
            param.Add("SourceModuleId", sourceModuleId);

            if (filter.AssociationFilters != null && filter.AssociationFilters.Any())
            {
                for (int i = 0; i < filter.AssociationFilters.Count; i++)
                {
                    var association = filter.AssociationFilters[i];
                    if (association.TargetRecordIds == null || !association.TargetRecordIds.Any())
                    {
                        continue;
                    }

                    param.Add($"TargetModuleId_{i}", association.TargetModuleId);
                    param.Add($"TargetRecordIds_{i}", association.TargetRecordIds);
                }
            }

            if (filter.ShowPendingWithMe && filter.PendingWithMeIds != null && filter.PendingWithMeIds.Any())
            {
                param.Add("PendingWithMeIds", filter.PendingWithMeIds);
            }

            return param;
        }

        /// <summary>
        /// Turns a 1-based page number into a row offset. Page 3 with limit 20 gives (3 - 1) * 20 =
        /// 40. Page 0 or a negative page is raised to 1 and gives offset 0.
        /// </summary>
        private static int GetPageOffset(int pageNumber, int pageLimit)
        {
            return (Math.Max(pageNumber, 1) - 1) * pageLimit;
        }

        /// <summary>
        /// Soft-deletes one active r10 in the organisation by switching it to inactive and stamping
        /// the modifier and the UTC time. Returns true only when a row changed, so an unknown,
        /// other-organisation or already inactive id gives false. Its r10_checks rows are handled
        /// separately by SoftDeleteR10ChecksByR10IdAsync.
        /// </summary>
        public async Task<bool> SoftDeleteR10Async(
            int orgId,
            int r10Id,
            int currentUserId,
            IDbTransaction tx = null
        )
        {
            bool isOpened = false;

            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                const string sql = @"
                    UPDATE r10
                    SET
                        status = @InactiveStatus,
                        modified_on = @UtcNow,
                        modified_by = @CurrentUserId
                    WHERE organisation_id = @OrgId
                      AND id = @R10Id
                      AND status = @ActiveStatus;";

                var affectedRows = await _conn.ExecuteAsync(sql, new
                {
                    OrgId = orgId,
                    R10Id = r10Id,
                    CurrentUserId = currentUserId,
                    UtcNow = DateTime.UtcNow,
                    InactiveStatus = RecordStatus.Inactive,
                    ActiveStatus = RecordStatus.Active
                }, tx).ConfigureAwait(false);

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
        /// Returns the checks, action_checks and list_page_checks of an active r10_checks row for
        /// the r10, as the raw stored strings. Returns null when no active row exists.
        /// </summary>
        public async Task<R10ChecksDbo> GetR10ChecksAsync(int r10Id)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                const string sql = @"
            SELECT checks AS Checks, 
                action_checks AS ActionChecks, 
                list_page_checks AS ListPageChecks
            FROM r10_checks
            WHERE r10_id = @R10Id AND status = @Status
            LIMIT 1;
        ";
                var parameters = new
                {
                    R10Id = r10Id,
                    Status = RecordStatus.Active
                };
                return await _conn.QueryFirstOrDefaultAsync<R10ChecksDbo>(sql, parameters).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the stored transition_history text of an active r10_checks row for the r10, or
        /// null when none exists.
        /// </summary>
        public async Task<string> GetR10TransitionHistoryAsync(int r10Id)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                const string sql = @"
            SELECT transition_history AS TransitionHistory
            FROM r10_checks
            WHERE r10_id = @R10Id AND status = @Status
            LIMIT 1;
        ";
                var parameters = new
                {
                    R10Id = r10Id,
                    Status = RecordStatus.Active
                };
                return await _conn.QueryFirstOrDefaultAsync<string>(sql, parameters).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Synchronous lookup of the r10 ids pending with the current user. It passes the shared
        /// helper the r10 table and its checks table, and the column names for the link, state,
        /// state type, category and creator, so the helper can query these tables by name.
        /// </summary>
        public List<int> GetPendingWithMeR10Ids(int orgId, int moduleId, int currentUserId)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                return IncidentReporter.DAL.Helpers.PendingWithMeQueryHelper.GetPendingWithMeEntityIds(
                    _conn, orgId, moduleId, currentUserId,
                    "r10", "r10_checks",
                    "r10_id",
                    "r10_state",
                    "r10_state_type_id",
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

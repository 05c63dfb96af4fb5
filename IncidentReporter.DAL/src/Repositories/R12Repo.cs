/*
 * Reads and writes r12 records and their r12_checks rows in MySQL through Dapper. Most queries are
 * limited to one organisation and to rows whose status is RecordStatus.Active. Each method calls
 * OpenConnection, runs its SQL on the shared _conn, and passes the flag it got back to
 * CloseConnection in a finally block. Write methods take an optional transaction; when one is
 * given they skip both calls and leave the connection to the caller. Deleting flips status to
 * RecordStatus.Inactive. The paged list query is assembled from fixed SQL pieces whose named
 * parameters must match those added in BuildGetAllParameters.
 */
using Dapper;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
using IncidentReporter.DAL.Models.DTOs.R12;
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
    /// Repository for the r12 table and its r12_checks rows. Every query goes through the _conn
    /// connection inherited from BaseRepo.
    /// </summary>
    public class R12Repo : BaseRepo
    {
        public R12Repo(string connectionString) : base(connectionString) { }

        public R12Repo(MySqlConnection conn) : base(conn) { }

        /// <summary>
        /// Returns true only when an active category_configurations row with this id exists for the
        /// organisation and module. A category that is inactive, belongs to another organisation or
        /// belongs to another module gives false.
        /// </summary>
        public async Task<bool> IsValidR12CategoryIdAsync(int orgId, int categoryId, int moduleId)
        {
            // Ids of zero or below return false at once, without opening the connection or running
            // a query.
            if (categoryId <= 0)
            {
                return false;
            }

            bool isOpened = false;

            try
            {
                // The flag from OpenConnection is kept so the finally block hands the same value
                // to CloseConnection.
                isOpened = OpenConnection();

                const string sql = @"
                    SELECT COUNT(1)
                    FROM category_configurations
                    WHERE organisation_id = @OrgId
                      AND status = @Status
                      AND module_id = @ModuleId
                      AND id = @CategoryId;";

                // COUNT(1) always returns one row, so the scalar is 0 when nothing matches and
                // never null.
                int count = await _conn.ExecuteScalarAsync<int>(
                    sql,
                    new
                    {
                        OrgId = orgId,
                        CategoryId = categoryId,
                        Status = RecordStatus.Active,
                        ModuleId = moduleId,
                    }).ConfigureAwait(false);

                return count > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Looks up the short_code of an active category for the organisation and module.
        /// QueryFirstOrDefaultAsync gives null when no row matches.
        /// </summary>
        public async Task<string> GetR12CategoryShortCodeByIdAsync(
            int orgId,
            int categoryId,
            int moduleId
        )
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
                        ModuleId = moduleId,
                    }).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns every uid stored for the organisation. There is no status filter, so
        /// soft-deleted records are included. There is no ORDER BY, so the order is whatever MySQL
        /// returns.
        /// </summary>
        public async Task<List<string>> GetExistingR12UidsAsync(int orgId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                const string sql = @"
                    SELECT uid
                    FROM r12
                    WHERE organisation_id = @OrgId;";

                var result = await _conn.QueryAsync<string>(
                    sql,
                    new { OrgId = orgId }
                ).ConfigureAwait(false);

                return result.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Inserts one r12 row from the dbo's properties and returns the new id. The id column is
        /// not in the insert list, and status is taken from the dbo as given. When tx is supplied
        /// it goes to Dapper with _conn, so it must be a transaction opened on that same
        /// connection, which the caller has to keep open.
        /// </summary>
        public async Task<int> InsertR12Async(
            R12Dbo r12,
             IDbTransaction tx = null
        )
        {
            bool isOpened = false;
            try
            {
                // With a transaction the connection is managed by the caller, so it is neither
                // opened here nor closed in the finally block.
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                const string sql = @"
                    INSERT INTO r12
                        (uid, organisation_id, site_id, category_id,
                         r12_state,
                         r12_state_type_id, created_on, modified_on,
                         created_by, modified_by, status)
                    VALUES
                        (@Uid, @OrganisationId, @SiteId, @CategoryId,
                         @R12State,
                         @R12StateTypeId, @CreatedOn, @ModifiedOn,
                         @CreatedBy, @ModifiedBy, @Status);
                    SELECT LAST_INSERT_ID();";

                // The batch runs the INSERT and then SELECT LAST_INSERT_ID() on the same
                // connection. The scalar read is that id, which belongs to this connection's most
                // recent insert.
                return await _conn.ExecuteScalarAsync<int>(
                    sql,
                    r12,
                    tx
                ).ConfigureAwait(false);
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
        /// Updates site, category, state, state type and the modified fields of one active r12 row,
        /// matched by Id and OrganisationId. Uid, the created fields and status are never changed
        /// here. The result is Dapper's affected-row count, so 0 means no active row with that id
        /// exists in that organisation.
        /// </summary>
        public async Task<int> UpdateR12Async(
            R12Dbo r12,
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
                    UPDATE r12
                    SET
                        site_id = @SiteId,
                        category_id = @CategoryId,
                        r12_state = @R12State,
                        r12_state_type_id = @R12StateTypeId,
                        modified_on = @ModifiedOn,
                        modified_by = @ModifiedBy
                    WHERE organisation_id = @OrganisationId
                      AND id = @Id
                      AND status = @Status;";

                return await _conn.ExecuteAsync(
                    sql,
                    r12,
                    tx).ConfigureAwait(false);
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
        /// Inserts one r12_checks row, including the checks, action_checks, list_page_checks and
        /// transition_history values exactly as the dbo holds them. It returns the affected-row
        /// count, not the new id. Earlier active rows for the same r12_id stay active;
        /// SoftDeleteR12ChecksByR12IdAsync deactivates them separately.
        /// </summary>
        public async Task<int> InsertR12ChecksAsync(R12ChecksDbo r12Checks, IDbTransaction tx = null)
        {
            bool isOpened = false;
            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                const string sql = @"
                INSERT INTO r12_checks
                 (r12_id, organisation_id, checks, action_checks, list_page_checks,
                 created_on, modified_on, created_by, modified_by, status, transition_history)
                VALUES
                 (@R12Id, @OrganisationId, @Checks, @ActionChecks, @ListPageChecks,
                 @CreatedOn, @ModifiedOn, @CreatedBy, @ModifiedBy, @Status, @TransitionHistory);";

                return await _conn.ExecuteAsync(
                    sql,
                    r12Checks,
                    tx).ConfigureAwait(false);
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
        /// Sets every active r12_checks row for the r12 id to inactive and stamps each with the
        /// current UTC time and user. There is no organisation condition, so the r12 id alone
        /// selects the rows. It returns how many rows were switched; 0 means none were active.
        /// </summary>
        public async Task<int> SoftDeleteR12ChecksByR12IdAsync(int r12Id, int currentUserId, IDbTransaction tx = null)
        {
            bool isOpened = false;
            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                const string sql = @"
                    UPDATE r12_checks
                    SET
                        status = @InactiveStatus,
                        modified_on = @UtcNow,
                        modified_by = @CurrentUserId
                    WHERE r12_id = @R12Id
                      AND status = @ActiveStatus;";

                return await _conn.ExecuteAsync(
                    sql,
                    new
                    {
                        R12Id = r12Id,
                        CurrentUserId = currentUserId,
                        UtcNow = DateTime.UtcNow,
                        ActiveStatus = RecordStatus.Active,
                        InactiveStatus = RecordStatus.Inactive
                    },
                    tx).ConfigureAwait(false);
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
        /// Overwrites the checks, action_checks and list_page_checks columns and the modified
        /// fields of the active r12_checks rows for the record in the organisation. If several
        /// active rows exist for the r12_id, all of them get the same values.
        /// </summary>
        public async Task<int> UpdateR12ChecksAsync(R12ChecksDbo checksDbo, IDbTransaction tx = null)
        {
            bool isOpened = false;
            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                const string sql = @"
                    UPDATE r12_checks
                    SET
                        checks = @Checks,
                        action_checks = @ActionChecks,
                        list_page_checks = @ListPageChecks,
                        modified_on = @ModifiedOn,
                        modified_by = @ModifiedBy
                    WHERE r12_id = @R12Id
                      AND organisation_id = @OrganisationId
                      AND status = @Status;";

                // The parameters are built from the dbo except Status, which is always Active. A
                // dbo carrying another status still targets only active rows.
                return await _conn.ExecuteAsync(
                    sql,
                    new
                    {
                        checksDbo.Checks,
                        checksDbo.ActionChecks,
                        checksDbo.ListPageChecks,
                        checksDbo.ModifiedOn,
                        checksDbo.ModifiedBy,
                        checksDbo.R12Id,
                        checksDbo.OrganisationId,
                        Status = RecordStatus.Active,
                        checksDbo.TransitionHistory
                    },
                     tx).ConfigureAwait(false);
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
        /// Maps the active r12 row with this id in the organisation onto R12Dbo, using column
        /// aliases that match its property names. It returns null when the row is missing, inactive
        /// or in another organisation.
        /// </summary>
        public async Task<R12Dbo> GetR12ByIdRecordAsync(int orgId, int r12Id)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                const string sql = @"
                    SELECT
                        id AS Id,
                        uid AS Uid,
                        organisation_id AS OrganisationId,
                        site_id AS SiteId,
                        category_id AS CategoryId,
                        r12_state AS R12State,
                        r12_state_type_id AS R12StateTypeId,
                        created_on AS CreatedOn,
                        modified_on AS ModifiedOn,
                        created_by AS CreatedBy,
                        modified_by AS ModifiedBy,
                        status AS Status
                    FROM r12
                    WHERE organisation_id = @OrgId
                      AND id = @R12Id
                      AND status = @Status
                    LIMIT 1;";

                return await _conn.QueryFirstOrDefaultAsync<R12Dbo>(
                    sql,
                    new { OrgId = orgId, R12Id = r12Id, Status = RecordStatus.Active }
                ).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Builds the detail view in three queries on one open connection: the record with joined
        /// names, then the newest active checks value, then the newest active action_checks value.
        /// list_page_checks is not loaded here. The LEFT JOINs keep a record whose site, category
        /// or creator row is missing, with SiteName, CategoryName or InitiatedByName left null.
        /// </summary>
        public async Task<R12ResponseDto> GetR12DetailsByIdAsync(int orgId, int r12Id)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                const string sql = @"
                   SELECT
                       r12.id AS Id,
                       r12.uid AS Uid,
                       r12.organisation_id AS OrganisationId,
                       r12.site_id AS SiteId,
                       il.location_name AS SiteName,
                       r12.category_id AS CategoryId,
                       cc.name AS CategoryName,
                       r12.created_by AS InitiatedBy,
                       u.display_name AS InitiatedByName,
                       r12.r12_state 
                           AS R12StatusName,
                       r12.r12_state_type_id 
                           AS R12StatusId,
                       r12.created_on AS CreatedOn,
                       r12.modified_on AS ModifiedOn,
                       r12.created_by AS CreatedBy,
                       r12.modified_by AS ModifiedBy,
                       r12.status AS Status
                   FROM r12 r12
                   LEFT JOIN incident_locations il ON il.id = r12.site_id
                   LEFT JOIN category_configurations cc ON cc.id = r12.category_id
                   LEFT JOIN users u ON u.id = r12.created_by
                   WHERE r12.organisation_id = @OrgId
                     AND r12.id = @R12Id
                     AND r12.status = @Status
                   LIMIT 1;";

                R12ResponseDto dto = await _conn.QueryFirstOrDefaultAsync<R12ResponseDto>(
                    sql,
                    new { OrgId = orgId, R12Id = r12Id, Status = RecordStatus.Active }
                ).ConfigureAwait(false);

                // A missing or inactive record returns null before either checks query runs.
                if (dto == null)
                {
                    return null;
                }

                // ORDER BY id DESC picks the most recently inserted active checks row when more
                // than one is active for the record.
                string checksJson = await _conn.QueryFirstOrDefaultAsync<string>(
                    @"
                    SELECT checks
                    FROM r12_checks
                    WHERE r12_id = @R12Id
                      AND status = @Status
                    ORDER BY id DESC
                    LIMIT 1;",
                    new { R12Id = r12Id, Status = RecordStatus.Active }).ConfigureAwait(false);

                // Null, empty or whitespace-only JSON leaves dto.Checks at whatever value the DTO
                // already held.
                if (!string.IsNullOrWhiteSpace(checksJson))
                {
                    try
                    {
                        // Valid JSON becomes a JToken, for example an object text becomes a
                        // JObject and a bare number becomes a JValue.
                        dto.Checks = JToken.Parse(checksJson);
                    }
                    catch
                    {
                        // Text that fails to parse is stored as the raw string, so Checks can hold
                        // either a JToken or a plain string.
                        dto.Checks = checksJson;
                    }
                }

                // Same newest-row selection and parse-or-keep-raw handling as the checks query,
                // applied to action_checks.
                string actionChecksJson = await _conn.QueryFirstOrDefaultAsync<string>(
                    @"
                    SELECT action_checks
                    FROM r12_checks
                    WHERE r12_id = @R12Id
                      AND status = @Status
                    ORDER BY id DESC
                    LIMIT 1;",
                    new { R12Id = r12Id, Status = RecordStatus.Active }).ConfigureAwait(false);

                if (!string.IsNullOrWhiteSpace(actionChecksJson))
                {
                    try
                    {
                        dto.ActionChecks = JToken.Parse(actionChecksJson);
                    }
                    catch
                    {
                        dto.ActionChecks = actionChecksJson;
                    }
                }

                return dto;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public async Task<List<int>> GetRecordIdsByCategoryIdsAsync(int orgId, List<int> categoryIds)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                const string sql = @"
                    SELECT id
                    FROM r12
                    WHERE organisation_id = @OrgId
                      AND category_id IN @CategoryIds
                      AND status = @Status";

                var result = await _conn.QueryAsync<int>(
                    sql,
                    new
                    {
                        OrgId = orgId,
                        CategoryIds = categoryIds,
                        Status = RecordStatus.Active
                    }
                ).ConfigureAwait(false);

                return result.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Fills only CategoryTypeId, taken from the record's category_id. It returns null when
        /// there is no active record with that id in the organisation.
        /// </summary>
        public async Task<EntityWorkflowDimensionsDto> GetDimensionsDataFromR12ByIdAsync(int orgId, int r12Id)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                const string sql = @"
                    SELECT
                        r12.category_id AS CategoryTypeId
                    FROM r12 r12
                    WHERE r12.organisation_id = @OrgId
                      AND r12.id = @R12Id
                      AND r12.status = @Status";

                EntityWorkflowDimensionsDto result = await _conn.QueryFirstOrDefaultAsync<EntityWorkflowDimensionsDto>(sql,
                    new
                    {
                        OrgId = orgId,
                        R12Id = r12Id,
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
        /// Returns a filtered, sorted and optionally paged list of active records with a total
        /// count. The SQL text and the parameters are built first, and the connection is opened
        /// only afterwards.
        /// </summary>
        public async Task<R12ListResponseDto> GetAllR12Async(int orgId, R12FilterParamDto filter)
        {
            bool isOpened = false;
            try
            {
                // A null filter becomes an empty filter, which means no clauses, sorting by r12.id
                // DESC and no paging.
                filter = filter ?? new R12FilterParamDto();
                // The id looked up here becomes @SourceModuleId, which only the association EXISTS
                // clauses use. The lookup runs on the same _conn before this method opens it.
                int sourceModuleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("R12");

                bool hasPaging = HasPaging(filter);
                string sortColumn = GetSortColumn(filter);
                string sortOrder = GetSortOrder(filter);
                string query = BuildGetAllQuery(filter, hasPaging, sortColumn, sortOrder);

                isOpened = OpenConnection();

                List<R12ResponseDto> rows = new List<R12ResponseDto>();
                int totalRecords = 0;
                DynamicParameters parameters = BuildGetAllParameters(orgId, sourceModuleId, filter);

                // Paged SQL holds two statements, so the grid reader must read the page rows first
                // and then the count.
                if (hasPaging)
                {
                    using (SqlMapper.GridReader result = await _conn.QueryMultipleAsync(query, parameters).ConfigureAwait(false))
                    {
                        rows = (await result.ReadAsync<R12ResponseDto>().ConfigureAwait(false)).ToList();
                        // FOUND_ROWS is cast to SIGNED and read as long, then narrowed to int.
                        // Because of SQL_CALC_FOUND_ROWS it counts all matches, ignoring LIMIT: 57
                        // matches with PageLimit 10 and PageNumber 2 gives rows 11 to 20 and
                        // TotalRecords 57.
                        totalRecords = Convert.ToInt32((await result.ReadAsync<long>().ConfigureAwait(false)).ToList().FirstOrDefault());
                    }
                }
                else
                {
                    // Without paging every matching row is returned, so the total is simply how
                    // many rows came back.
                    rows = (await _conn.QueryAsync<R12ResponseDto>(query, parameters).ConfigureAwait(false)).ToList();
                    totalRecords = rows.Count;
                }

                return new R12ListResponseDto
                {
                    R12List = (rows),
                    TotalRecords = totalRecords
                };
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Paging needs both PageNumber and PageLimit set and PageLimit above zero. A PageNumber of
        /// 0 or below still counts as paging, and GetPageOffset treats it as the first page.
        /// </summary>
        private static bool HasPaging(R12FilterParamDto filter)
        {
            return filter.PageNumber.HasValue && filter.PageLimit.HasValue && filter.PageLimit.Value > 0;
        }

        /// <summary>
        /// Only the first SortingColumn entry is used, trimmed and lower-cased, then mapped to a
        /// fixed column expression. For example " SiteName " becomes sitename and sorts by
        /// il.location_name. Any text not listed, including an empty or missing value, sorts by
        /// r12.id. Every branch returns a literal, so caller text never reaches the ORDER BY
        /// clause.
        /// </summary>
        private static string GetSortColumn(R12FilterParamDto filter)
        {
            switch ((filter.SortingColumn?.FirstOrDefault() ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "uid":
                    return "r12.uid";
                case "id":
                    return "r12.id";
                case "site":
                case "sitename":
                    return "il.location_name";
                case "category":
                case "categoryname":
                    return "cc.name";
                case "department":
                case "departmentname":
                    return "r12.id";
                case "requestedby":
                case "initiatedby":
                    return "u.display_name";
                case "status":
                    return "r12.r12_state";
                case "createdon":
                    return "r12.created_on";
                case "modifiedon":
                    return "r12.modified_on";
                default:
                    return "r12.id";
            }
        }

        /// <summary>
        /// ASC only when the first SortingOrder entry equals asc, ignoring case. A missing list, an
        /// empty list or any other value gives DESC.
        /// </summary>
        private static string GetSortOrder(R12FilterParamDto filter)
        {
            return filter.SortingOrder?.Any() == true && string.Equals(filter.SortingOrder.First(), "asc", StringComparison.OrdinalIgnoreCase)
                ? "ASC"
                : "DESC";
        }

        /// <summary>
        /// Assembles the list SQL in a fixed order: SELECT, columns and joins, the base WHERE, the
        /// optional filters, ORDER BY, then LIMIT plus a count statement when paging. sortColumn
        /// and sortOrder are concatenated into the text, so they must come from GetSortColumn and
        /// GetSortOrder.
        /// </summary>
        private static string BuildGetAllQuery(
            R12FilterParamDto filter,
            bool hasPaging,
            string sortColumn,
            string sortOrder)
        {
            StringBuilder query = new StringBuilder();
            // SQL_CALC_FOUND_ROWS makes MySQL remember how many rows matched before LIMIT, so the
            // FOUND_ROWS() statement appended later can return it.
            query.Append(hasPaging ? "SELECT SQL_CALC_FOUND_ROWS " : "SELECT ");

            // The LEFT JOIN to r12_checks produces one output row for each active checks row of a
            // record. A record with no active checks row appears once, with null ActionChecks and
            // ListPageChecks. @Status filters both r12 and the checks rows.
            query.Append(@"
                r12.id AS Id,
                r12.uid AS Uid,
                r12.organisation_id AS OrganisationId,
                r12.site_id AS SiteId,
                il.location_name AS SiteName,
                r12.category_id AS CategoryId,
                cc.name AS CategoryName,
                r12.created_by AS InitiatedBy,
                u.display_name AS InitiatedByName,
                r12.r12_state 
                    AS R12StatusName,
                r12.r12_state_type_id 
                    AS R12StatusId,
                r12.created_on AS CreatedOn,
                r12.modified_on AS ModifiedOn,
                r12.created_by AS CreatedBy,
                r12.modified_by AS ModifiedBy,
                r12.status AS Status,
                bmc.action_checks AS ActionChecks,
                bmc.list_page_checks AS ListPageChecks
            FROM r12 r12
            LEFT JOIN incident_locations il ON il.id = r12.site_id
            LEFT JOIN category_configurations cc ON cc.id = r12.category_id
            LEFT JOIN users u ON u.id = r12.created_by
            LEFT JOIN r12_checks bmc
                ON bmc.r12_id = r12.id
                AND bmc.status = @Status
            WHERE r12.organisation_id = @OrgId
              AND r12.status = @Status");

            // Filter clauses are appended after the base WHERE and before ORDER BY, each starting
            // with AND.
            AppendGetAllFilters(query, filter);

            query.Append(" ORDER BY " + sortColumn + " " + sortOrder);

            if (hasPaging)
            {
                // MySQL reads LIMIT a, b as offset a and count b, so @PageNumber actually carries
                // the row offset from GetPageOffset. Page 3 with limit 20 gives LIMIT 40, 20.
                query.Append(" LIMIT @PageNumber, @PageLimit; ");
                // This second statement returns the remembered match count as the second result
                // set.
                query.Append("SELECT CAST(FOUND_ROWS() AS SIGNED);");
            }

            return query.ToString();
        }

        private static void AppendGetAllFilters(
            StringBuilder query,
            R12FilterParamDto filter
        )
        {
            if (filter.SiteIds?.Any() == true)
            {
                query.Append(" AND r12.site_id IN @SiteIds");
            }

            if (filter.InitiatedBy?.Any() == true)
            {
                query.Append(" AND r12.created_by IN @InitiatedBy");
            }

            if (filter.R12StatusId?.Any() == true)
            {
                query.Append(" AND r12.r12_state_type_id IN @R12StatusIds");
            }

            if (filter.CategoryIds?.Any() == true)
            {
                query.Append(" AND r12.category_id IN @CategoryIds");
            }

            if (filter.FromDate.HasValue)
            {
                // DATE() on both sides compares calendar days only, so both bounds are inclusive.
                // A ToDate carrying a time of day still includes records created later that same
                // day.
                query.Append(" AND DATE(r12.created_on) >= DATE(@FromDate)");
            }

            if (filter.ToDate.HasValue)
            {
                query.Append(" AND DATE(r12.created_on) <= DATE(@ToDate)");
            }

            if (!string.IsNullOrWhiteSpace(filter.SearchTerm))
            {
                // The same pattern is matched against each column, and the dates are rendered as
                // day-abbreviated month-year text. A term such as Mar therefore also matches
                // records created or modified in March.
                query.Append(@"
                    AND (
                        r12.uid LIKE @SearchTerm
                        OR il.location_name LIKE @SearchTerm
                        OR cc.name LIKE @SearchTerm
                        OR u.display_name LIKE @SearchTerm
                        OR r12.r12_state LIKE @SearchTerm
                        OR DATE_FORMAT(r12.created_on, '%d-%b-%Y') LIKE @SearchTerm
                        OR DATE_FORMAT(r12.modified_on, '%d-%b-%Y') LIKE @SearchTerm    
                    )");
            }

            // Applies only when the flag is set and the id list is non-empty. Setting the flag
            // with an empty list adds no restriction. BuildGetAllParameters uses the same
            // condition to decide whether @PendingWithMeIds is added.
            if (filter.ShowPendingWithMe && filter.PendingWithMeIds?.Any() == true)
            {
                query.Append(" AND r12.id IN @PendingWithMeIds");
            }

            AppendAssociationFilters(query, filter.AssociationFilters);
        }

        /// <summary>
        /// Each association filter that has target ids adds an EXISTS clause. A record must have an
        /// active primary association to one of the listed target records in that target module.
        /// Because the clauses are joined with AND, every such filter must be satisfied.
        /// </summary>
        private static void AppendAssociationFilters(StringBuilder query, List<ModuleAssociationFilterDto> associationFilters)
        {
            if (associationFilters == null || !associationFilters.Any())
            {
                return;
            }

            for (int i = 0; i < associationFilters.Count; i++)
            {
                ModuleAssociationFilterDto componentFilter = associationFilters[i];
                if (componentFilter.TargetRecordIds == null || !componentFilter.TargetRecordIds.Any())
                {
                    // Skipped entries keep their index, and names use the list index i, so they
                    // stay matched with BuildGetAllParameters, which skips the same entries. For
                    // filters [A with no ids, B with ids], only clauses and parameters with suffix
                    // _1 are produced.
                    continue;
                }

                query.Append($@"
                    AND EXISTS (
                        SELECT 1
                        FROM module_record_associations mra
                        INNER JOIN org_module_association_configs omac
                            ON mra.association_config_id = omac.id
                        WHERE mra.source_record_id = r12.id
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
        /// Creates every named parameter the SQL from BuildGetAllQuery may reference. Parameters
        /// for unused clauses are still added, with harmless defaults.
        /// </summary>
        private static DynamicParameters BuildGetAllParameters(int orgId, int sourceModuleId, R12FilterParamDto filter)
        {
            Dapper.DynamicParameters parameters = new Dapper.DynamicParameters();
            // The offset is computed only when HasPaging is true; otherwise @PageNumber is null
            // and no LIMIT clause refers to it.
            int? offset = HasPaging(filter) ? GetPageOffset(filter.PageNumber.Value, filter.PageLimit.Value) : (int?)null;

            parameters.Add("OrgId", orgId);
            parameters.Add("Status", RecordStatus.Active);
            parameters.Add("SiteIds", filter.SiteIds ?? new List<int>());
            parameters.Add("InitiatedBy", filter.InitiatedBy ?? new List<int>());
            parameters.Add("CategoryIds", filter.CategoryIds ?? new List<int>());
            parameters.Add("R12StatusIds", filter.R12StatusId ?? new List<int>());
            parameters.Add("FromDate", filter.FromDate);
            parameters.Add("ToDate", filter.ToDate);
            // Surrounding % makes LIKE match the trimmed term anywhere in a column. With no term
            // the value is just %%, but the search clause is then never added.
            parameters.Add("SearchTerm", "%" + filter.SearchTerm?.Trim() + "%");
            parameters.Add("PageNumber", offset);
            // PageLimit is bound as given and serves as the row count in LIMIT.
            parameters.Add("PageLimit", filter.PageLimit);
            parameters.Add("SourceModuleId", sourceModuleId);
            if (filter.AssociationFilters != null && filter.AssociationFilters.Any())
            {
                for (int i = 0; i < filter.AssociationFilters.Count; i++)
                {
                    ModuleAssociationFilterDto componentFilter = filter.AssociationFilters[i];
                    if (componentFilter.TargetRecordIds == null || !componentFilter.TargetRecordIds.Any())
                    {
                        continue;
                    }

                    // Names carry the same _i suffix as the EXISTS clause built for the same list
                    // entry.
                    parameters.Add($"TargetModuleId_{i}", componentFilter.TargetModuleId);
                    parameters.Add($"TargetRecordIds_{i}", componentFilter.TargetRecordIds);
                }
            }

            if (filter.ShowPendingWithMe && filter.PendingWithMeIds?.Any() == true)
            {
                parameters.Add("PendingWithMeIds", filter.PendingWithMeIds);
            }

            return parameters;
        }

        /// <summary>
        /// Converts a 1-based page number into a zero-based row offset, treating any page below 1
        /// as page 1. Page 1 gives 0; page 4 with limit 25 gives 75; page 0 or below gives 0.
        /// </summary>
        private static int GetPageOffset(int pageNumber, int pageLimit)
        {
            return (Math.Max(pageNumber, 1) - 1) * pageLimit;
        }

        /// <summary>
        /// Marks one active r12 record in the organisation inactive and stamps the current UTC time
        /// and user. It returns true when a row changed, and false when the record is missing,
        /// already inactive or in another organisation. Its r12_checks rows are left as they are.
        /// </summary>
        public async Task<bool> SoftDeleteR12Async(int orgId, int r12Id, int currentUserId, IDbTransaction tx = null)
        {
            bool isOpened = false;
            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                const string sql = @"
                    UPDATE r12
                    SET
                        status = @InactiveStatus,
                        modified_on = @UtcNow,
                        modified_by = @CurrentUserId
                    WHERE organisation_id = @OrgId
                      AND id = @R12Id
                      AND status = @ActiveStatus;";

                return await _conn.ExecuteAsync(
                    sql,
                    new
                    {
                        OrgId = orgId,
                        R12Id = r12Id,
                        CurrentUserId = currentUserId,
                        UtcNow = DateTime.UtcNow,
                        ActiveStatus = RecordStatus.Active,
                        InactiveStatus = RecordStatus.Inactive
                    },
                    tx).ConfigureAwait(false) > 0;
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
        /// Returns the checks, action_checks and list_page_checks of an active r12_checks row for
        /// the record, with other R12ChecksDbo properties left at their defaults. There is no ORDER
        /// BY and no organisation condition. When several rows are active, which one comes back is
        /// not fixed, unlike GetR12DetailsByIdAsync, which takes the highest id.
        /// </summary>
        public async Task<R12ChecksDbo> GetR12ChecksAsync(int r12Id)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                const string sql = @"
            SELECT checks AS Checks, 
                action_checks AS ActionChecks, 
                list_page_checks AS ListPageChecks
            FROM r12_checks
            WHERE r12_id = @R12Id AND status = @Status
            LIMIT 1;
        ";
                var parameters = new
                {
                    R12Id = r12Id,
                    Status = RecordStatus.Active
                };

                return await _conn.QueryFirstOrDefaultAsync<R12ChecksDbo>(sql, parameters).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns transition_history from an active r12_checks row for the record, or null when
        /// none is active. Row selection works the same way as in GetR12ChecksAsync.
        /// </summary>
        public async Task<string> GetR12TransitionHistoryAsync(int r12Id)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                const string sql = @"
            SELECT transition_history AS TransitionHistory
            FROM r12_checks
            WHERE r12_id = @R12Id AND status = @Status
            LIMIT 1;
        ";
                var parameters = new
                {
                    R12Id = r12Id,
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
        /// Synchronous, unlike the other methods. It passes the open connection and this entity's
        /// table names and columns (key, state, state type, category and creator) to
        /// PendingWithMeQueryHelper. The connection is closed after the helper returns its list.
        /// </summary>
        public List<int> GetPendingWithMeR12Ids(int orgId, int moduleId, int currentUserId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return PendingWithMeQueryHelper.GetPendingWithMeEntityIds(
                    _conn,
                    orgId,
                    moduleId,
                    currentUserId,
                    "r12",
                    "r12_checks",
                    "r12_id",
                    "r12_state",
                    "r12_state_type_id",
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

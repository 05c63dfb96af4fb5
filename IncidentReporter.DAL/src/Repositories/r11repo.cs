/*
 * Reads and writes R11 records and their companion r11_checks rows in MySQL through Dapper, always
 * scoped by organisation and, for most reads, by an Active RecordStatus. Each method keeps
 * OpenConnection's result in isOpened and passes it to CloseConnection in a finally block. Write
 * methods that receive a transaction skip both calls and run on the caller's connection, so
 * several writes can commit together. Deletes are soft: status flips from Active to Inactive.
 * GetAllR11Async builds its list query from a filter through private helpers that produce both the
 * SQL text and a matching DynamicParameters set, and these two must stay aligned clause by clause.
 */
using Dapper;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
using IncidentReporter.DAL.Models.DTOs.R11;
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
    /// Repository for the r11 and r11_checks tables, working on the _conn connection supplied by
    /// BaseRepo.
    /// </summary>
    public class R11Repo : BaseRepo
    {
        // Constructors
        public R11Repo(string connectionString) : base(connectionString) { }
        /// <summary>
        /// Wrapping an existing connection lets this repo share a connection with other repos, the
        /// same way GetAllR11Async builds a TaltetorRepo over _conn.
        /// </summary>
        public R11Repo(MySqlConnection conn) : base(conn) { }

        //Category validation
        public async Task<bool> IsValidR11CategoryIdAsync(int orgId, int categoryId, int moduleId)
        {
            // A non-positive id can never match, so the method returns false without touching the
            // database; for example, categoryId 0 returns false at once.
            if (categoryId <= 0)
            {
                return false;
            }

            bool isOpened = false;

            try
            {
                // isOpened keeps what OpenConnection returned so the finally block can hand it
                // back to CloseConnection.
                isOpened = OpenConnection();

                const string query = @"
                    SELECT COUNT(1)
                    FROM category_configurations
                    WHERE organisation_id = @OrgId
                      AND status = @Status
                      AND module_id = @ModuleId
                      AND id = @CategoryId;";

                // COUNT(1) always returns one row, so the scalar is 0 when the category is
                // missing, inactive, belongs to another organisation or to another module.
                int count = await _conn.ExecuteScalarAsync<int>(query, new
                {
                    OrgId = orgId,
                    CategoryId = categoryId,
                    Status = RecordStatus.Active,
                    ModuleId = moduleId
                }).ConfigureAwait(false);

                return count > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }


        /// <summary>
        /// Returns null when no active category matches the id, organisation and module; unlike the
        /// validity check, ids of zero or below still go to the database.
        /// </summary>
        public async Task<string> GetR11CategoryShortCodeByIdAsync(int orgId, int categoryId, int moduleId)
        {
            bool isOpened = false;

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

                return await _conn.QueryFirstOrDefaultAsync<string>(
                    query,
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
        /// There is no status filter, so uids of soft-deleted records are included alongside active
        /// ones.
        /// </summary>
        public async Task<List<string>> GetExistingR11UidsAsync(int orgId)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                const string query = @"
                    SELECT uid
                    FROM r11
                    WHERE organisation_id = @OrgId;";

                var uids = await _conn.QueryAsync<string>(
                    query,
                    new { OrgId = orgId }
                ).ConfigureAwait(false);

                return uids.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }


        //Insert R11 Repo to save data
        public async Task<int> InsertR11Async(R11Dbo r11, IDbTransaction tx = null)
        {
            bool isOpened = false;
            try
            {
                // With a transaction, the connection is assumed to be already open and owned by
                // the caller, so it is neither opened here nor closed in finally.
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                // The id column is left out so the database assigns it. The trailing SELECT
                // LAST_INSERT_ID() returns that value in the same session, and ExecuteScalarAsync
                // reads it from the first result set, because the INSERT produces none.
                const string query = @"
                    INSERT INTO r11
                        (uid, organisation_id, site_id, category_id,
                         r11_state,
                         r11_state_type_id, created_on, modified_on,
                         created_by, modified_by, status)
                    VALUES
                        (@Uid, @OrganisationId, @SiteId, @CategoryId,
                         @R11State,
                         @R11StateTypeId, @CreatedOn, @ModifiedOn,
                         @CreatedBy, @ModifiedBy, @Status);
                    SELECT LAST_INSERT_ID();";

                // The transaction must belong to _conn, since the command runs on _conn with tx
                // attached.
                return await _conn.ExecuteScalarAsync<int>(query, r11, tx).ConfigureAwait(false);
            }
            finally
            {
                // Close ONLY if we opened it
                if (tx == null)
                {
                    CloseConnection(isOpened);
                }
            }
        }

        /// <summary>
        /// Returns the affected row count, which is 0 when the record is missing, belongs to
        /// another organisation, or doesn't match the Status carried on the R11Dbo. Uid, the
        /// created fields and status itself are never changed here.
        /// </summary>
        public async Task<int> UpdateR11Async(R11Dbo r11, IDbTransaction tx = null)
        {
            bool isOpened = false;

            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                // The WHERE uses r11.Status from the object, so callers normally pass an Active
                // record, such as one loaded by GetR11ByIdRecordAsync.
                const string query = @"
                    UPDATE r11
                    SET
                        site_id = @SiteId,
                        category_id = @CategoryId,
                        r11_state = @R11State,
                        r11_state_type_id = @R11StateTypeId,
                        modified_on = @ModifiedOn,
                        modified_by = @ModifiedBy
                    WHERE organisation_id = @OrganisationId
                      AND id = @Id
                      AND status = @Status;";

                return await _conn.ExecuteAsync(
                    query,
                    r11,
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

        // Insert R11 Checks Repo to save data

        public async Task<int> InsertR11ChecksAsync(R11ChecksDbo r11Checks, IDbTransaction tx = null)
        {
            bool isOpened = false;

            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                // Checks, ActionChecks, ListPageChecks and TransitionHistory are stored as the
                // text already held on the R11ChecksDbo; no serialisation happens here.
                const string query = @"
                INSERT INTO r11_checks
                 (r11_id, organisation_id, checks, action_checks, list_page_checks,
                 created_on, modified_on, created_by, modified_by, status, transition_history)
                VALUES
                 (@R11Id, @OrganisationId, @Checks, @ActionChecks, @ListPageChecks,
                 @CreatedOn, @ModifiedOn, @CreatedBy, @ModifiedBy, @Status, @TransitionHistory);";


                return await _conn.ExecuteAsync(query, r11Checks, tx).ConfigureAwait(false);
            }
            finally
            {
                if (tx == null)
                {
                    CloseConnection(isOpened);
                }
            }
        }

        // Soft Delete R11 Checks When We Delete the R11 Record

        public async Task<int> SoftDeleteR11ChecksByR11IdAsync(int r11Id, int currentUserId, IDbTransaction tx = null)
        {
            bool isOpened = false;

            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                // The filter is on r11_id alone, with no organisation check, so the caller is
                // expected to have already scoped r11Id to its organisation.
                const string query = @"
                    UPDATE r11_checks
                    SET
                        status = @InactiveStatus,
                        modified_on = @UtcNow,
                        modified_by = @CurrentUserId
                    WHERE r11_id = @R11Id
                      AND status = @ActiveStatus;";

                // CommandDefinition carries the parameters and the transaction together; the
                // timestamp comes from the application clock in UTC, not from the database.
                return await _conn.ExecuteAsync(
                    new CommandDefinition(
                        query,
                        new
                        {
                            R11Id = r11Id,
                            CurrentUserId = currentUserId,
                            UtcNow = DateTime.UtcNow,
                            InactiveStatus = RecordStatus.Inactive,
                            ActiveStatus = RecordStatus.Active
                        },
                        tx
                    )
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
        /// Overwrites the three check columns on the active r11_checks row of a record within an
        /// organisation and returns the affected row count.
        /// </summary>
        public async Task<int> UpdateR11ChecksAsync(R11ChecksDbo checksDbo, IDbTransaction tx = null)
        {
            bool isOpened = false;

            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                // COALESCE keeps the stored transition_history when TransitionHistory is null, so
                // callers can update checks without resending history. The other three check
                // columns are written as given, including null.
                const string query = @"
                    UPDATE r11_checks
                    SET
                        checks = @Checks,
                        action_checks = @ActionChecks,
                        list_page_checks = @ListPageChecks,
                        transition_history = COALESCE(@TransitionHistory, transition_history),
                        modified_on = @ModifiedOn,
                        modified_by = @ModifiedBy
                    WHERE r11_id = @R11Id
                      AND organisation_id = @OrganisationId
                      AND status = @Status;";

                // An anonymous object sends only the fields the statement uses, and it forces
                // Status to Active, whatever status the R11ChecksDbo carries.
                return await _conn.ExecuteAsync(
                    query,
                    new
                    {
                        checksDbo.Checks,
                        checksDbo.ActionChecks,
                        checksDbo.ListPageChecks,
                        checksDbo.ModifiedOn,
                        checksDbo.ModifiedBy,
                        checksDbo.R11Id,
                        checksDbo.OrganisationId,
                        Status = RecordStatus.Active,
                        checksDbo.TransitionHistory
                    },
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

        // Get R11 by ID Record Async
        public async Task<R11Dbo> GetR11ByIdRecordAsync(int orgId, int r11Id)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // Column aliases map the snake_case columns onto R11Dbo property names for
                // Dapper's by-name mapping.
                const string query = @"
                    SELECT
                        id AS Id,
                        uid AS Uid,
                        organisation_id AS OrganisationId,
                        site_id AS SiteId,
                        category_id AS CategoryId,
                        r11_state AS R11State,
                        r11_state_type_id AS R11StateTypeId,
                        created_on AS CreatedOn,
                        modified_on AS ModifiedOn,
                        created_by AS CreatedBy,
                        modified_by AS ModifiedBy,
                        status AS Status
                    FROM r11
                    WHERE organisation_id = @OrgId
                      AND id = @R11Id
                      AND status = @Status
                    LIMIT 1;";

                return await _conn.QueryFirstOrDefaultAsync<R11Dbo>(
                    query,
                    new
                    {
                        OrgId = orgId,
                        R11Id = r11Id,
                        Status = RecordStatus.Active
                    }
                ).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        // Get R11 by ID Details Async
        public async Task<R11ResponseDto> GetR11DetailsByIdAsync(int orgId, int r11Id)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                // LEFT JOINs keep the record even when its site, category or creator row is
                // missing; the matching name columns then come back null. created_by fills both
                // InitiatedBy and CreatedBy.
                const string query = @"
                   SELECT
                       r11.id AS Id,
                       r11.uid AS Uid,
                       r11.organisation_id AS OrganisationId,
                       r11.site_id AS SiteId,
                       il.location_name AS SiteName,
                       r11.category_id AS CategoryId,
                       cc.name AS CategoryName,
                       r11.created_by AS InitiatedBy,
                       u.display_name AS InitiatedByName,
                       r11.r11_state 
                           AS R11StatusName,
                       r11.r11_state_type_id 
                           AS R11StatusId,
                       r11.created_on AS CreatedOn,
                       r11.modified_on AS ModifiedOn,
                       r11.created_by AS CreatedBy,
                       r11.modified_by AS ModifiedBy,
                       r11.status AS Status
                   FROM r11 r11
                   LEFT JOIN incident_locations il ON il.id = r11.site_id
                   LEFT JOIN category_configurations cc ON cc.id = r11.category_id
                   LEFT JOIN users u ON u.id = r11.created_by
                   WHERE r11.organisation_id = @OrgId
                     AND r11.id = @R11Id
                     AND r11.status = @Status
                   LIMIT 1;";

                var dto = await _conn.QueryFirstOrDefaultAsync<R11ResponseDto>(
                    query,
                    new
                    {
                        OrgId = orgId,
                        R11Id = r11Id,
                        Status = RecordStatus.Active
                    }
                ).ConfigureAwait(false);

                // A missing or inactive record stops here, so the checks queries never run for a
                // record outside the organisation.
                if (dto == null)
                {
                    return null;
                }

                // ORDER BY id DESC LIMIT 1 picks the newest active checks row when more than one
                // exists for the record.
                const string checksQuery = @"
                    SELECT checks
                    FROM r11_checks
                    WHERE r11_id = @R11Id
                      AND status = @Status
                    ORDER BY id DESC
                    LIMIT 1;";

                string checksRaw = await _conn.QueryFirstOrDefaultAsync<string>(
                    checksQuery,
                    new
                    {
                        R11Id = r11Id,
                        Status = RecordStatus.Active
                    }
                ).ConfigureAwait(false);

                // Null or whitespace text leaves dto.Checks at its default value.
                if (!string.IsNullOrWhiteSpace(checksRaw))
                {
                    try
                    {
                        // Valid JSON becomes a JToken, so a stored object or array is returned as
                        // structured data; for example, the text {"a":1} becomes a JObject.
                        dto.Checks = JToken.Parse(checksRaw);
                    }
                    catch
                    {
                        // Text that isn't valid JSON is kept as the raw string, so Checks can hold
                        // either a JToken or a string.
                        dto.Checks = checksRaw;
                    }
                }

                const string actionChecksQuery = @"
                    SELECT action_checks
                    FROM r11_checks
                    WHERE r11_id = @R11Id
                      AND status = @Status
                    ORDER BY id DESC
                    LIMIT 1;";

                // The same newest-active-row lookup is repeated for action_checks, with the same
                // parse-or-keep-raw handling below.
                string actionChecksRaw = await _conn.QueryFirstOrDefaultAsync<string>(
                    actionChecksQuery,
                    new
                    {
                        R11Id = r11Id,
                        Status = RecordStatus.Active
                    }
                ).ConfigureAwait(false);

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

        public async Task<List<int>> GetRecordIdsByCategoryIdsAsync(int orgId,List<int> categoryIds)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                const string query = @"
                    SELECT id
                    FROM r11
                    WHERE organisation_id = @OrgId
                      AND category_id IN @CategoryIds
                      AND status = @Status";

                var ids = await _conn.QueryAsync<int>(
                    query,
                    new
                    {
                        OrgId = orgId,
                        CategoryIds = categoryIds,
                        Status = RecordStatus.Active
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
        /// Returns only the record's category id, mapped to CategoryTypeId; the result is null when
        /// the record is missing, inactive or in another organisation.
        /// </summary>
        public async Task<EntityWorkflowDimensionsDto> GetDimensionsDataFromR11ByIdAsync(int orgId, int r11Id)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                const string query = @"
                    SELECT
                        r11.category_id AS CategoryTypeId
                    FROM r11 r11
                    WHERE r11.organisation_id = @OrgId
                      AND r11.id = @R11Id
                      AND r11.status = @Status";

                return await _conn.QueryFirstOrDefaultAsync<EntityWorkflowDimensionsDto>(
                    query,
                    new
                    {
                        OrgId = orgId,
                        R11Id = r11Id,
                        Status = RecordStatus.Active
                    }
                ).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        // Get All R11 
        public async Task<R11ListResponseDto> GetAllR11Async(
            int orgId,
            R11FilterParamDto filter)
        {
            bool isOpened = false;

            try
            {
                // A null filter becomes an empty one, which means no filters, no paging and the
                // default sort of r11.id DESC.
                filter = filter ?? new R11FilterParamDto();

                var mimetoRepo = new TaltetorRepo(_conn);
                // The module id for "R11" is looked up before this method opens the connection. It
                // fills @SourceModuleId, which the association EXISTS clauses need.
                int sourceModuleId = mimetoRepo.GetMimetoModuleIdByModuleName("R11");

                bool hasPaging = HasPaging(filter);
                string sortColumn = GetSortColumn(filter);
                string sortOrder = GetSortOrder(filter);

                // The ORDER BY text is always one of the fixed strings returned by GetSortColumn
                // and GetSortOrder, so nothing from the filter is concatenated into the SQL
                // directly.
                string query = BuildGetAllQuery(filter, hasPaging, sortColumn, sortOrder);

                isOpened = OpenConnection();

                var rows = new List<R11ResponseDto>();
                int totalRecords = 0;

                var parameters = BuildGetAllParameters(orgId, sourceModuleId, filter);

                if (hasPaging)
                {
                    // The paged query has two statements: the page of rows, then the FOUND_ROWS
                    // count. They are read in that order from the same grid reader.
                    using (var result = await _conn.QueryMultipleAsync(query, parameters).ConfigureAwait(false))
                    {
                        var rowsAsync = await result.ReadAsync<R11ResponseDto>()
                            .ConfigureAwait(false);

                        rows = rowsAsync.ToList();
                        // FOUND_ROWS is cast to SIGNED in SQL and read as long, then narrowed to
                        // int. FirstOrDefault gives 0 if no count row comes back.
                        totalRecords = Convert.ToInt32(
                            (await result.ReadAsync<long>().ConfigureAwait(false)).ToList().FirstOrDefault()
                        );
                    }
                }
                else
                {
                    var rowsAsync = await _conn.QueryAsync<R11ResponseDto>(query, parameters)
                        .ConfigureAwait(false);

                    rows = rowsAsync.ToList();
                    // Without paging every matching row is returned, so the total is simply the
                    // number of rows read.
                    totalRecords = rows.Count;
                }

                return new R11ListResponseDto
                {
                    R11List = rows,
                    TotalRecords = totalRecords
                };
            }
            finally
            {
                CloseConnection(isOpened);
            }

        }

        /// <summary>
        /// Paging needs both values and a PageLimit above zero; PageNumber may be any value,
        /// including 0 or negative, since GetPageOffset clamps it. For example, PageNumber 2 with
        /// PageLimit 0 means no paging.
        /// </summary>
        private static bool HasPaging(R11FilterParamDto filter)
        {
            return filter.PageNumber.HasValue
                   && filter.PageLimit.HasValue
                   && filter.PageLimit.Value > 0;
        }

        /// <summary>
        /// Only the first entry of SortingColumn is used. It is trimmed and lower-cased before
        /// matching, so " SiteName " maps to il.location_name.
        /// </summary>
        private static string GetSortColumn(R11FilterParamDto filter)
        {
            var sortingColumn = filter.SortingColumn?.FirstOrDefault() ?? string.Empty;

            switch (sortingColumn.Trim().ToLowerInvariant())
            {
                case "uid":
                    return "r11.uid";

                case "id":
                    return "r11.id";

                case "site":
                case "sitename":
                    return "il.location_name";

                case "category":
                case "categoryname":
                    return "cc.name";

                // Department names map to r11.id, since the query selects no department column.
                case "department":
                case "departmentname":
                    return "r11.id";

                case "requestedby":
                case "initiatedby":
                    return "u.display_name";

                case "status":
                    return "r11.r11_state";

                case "createdon":
                    return "r11.created_on";

                case "modifiedon":
                    return "r11.modified_on";

                // Unknown or empty column names fall back to r11.id.
                default:
                    return "r11.id";
            }
        }

        /// <summary>
        /// Only a first entry equal to "asc", ignoring case, gives ASC. Null, an empty list, or
        /// anything else, including "ascending" or " asc" with a space, gives DESC. Unlike the
        /// column, the value isn't trimmed.
        /// </summary>
        private static string GetSortOrder(R11FilterParamDto filter)
        {
            if (filter.SortingOrder == null
                || !filter.SortingOrder.Any()
                || !string.Equals(filter.SortingOrder.FirstOrDefault(), "asc", StringComparison.OrdinalIgnoreCase))
            {
                return "DESC";
            }

            return "ASC";
        }

        private static string BuildGetAllQuery(
            R11FilterParamDto filter,
            bool hasPaging,
            string sortColumn,
            string sortOrder)
        {
            var query = new StringBuilder();

            // SQL_CALC_FOUND_ROWS makes MySQL remember how many rows matched before LIMIT, which
            // the FOUND_ROWS statement appended below reads back.
            query.Append(hasPaging
                ? "SELECT SQL_CALC_FOUND_ROWS "
                : "SELECT ");

            // The r11_checks join adds ActionChecks and ListPageChecks for the list page; @Status
            // is reused for both the checks row and the r11 row.
            query.Append(@"
                r11.id AS Id,
                r11.uid AS Uid,
                r11.organisation_id AS OrganisationId,
                r11.site_id AS SiteId,
                il.location_name AS SiteName,
                r11.category_id AS CategoryId,
                cc.name AS CategoryName,
                r11.created_by AS InitiatedBy,
                u.display_name AS InitiatedByName,
                r11.r11_state 
                    AS R11StatusName,
                r11.r11_state_type_id 
                    AS R11StatusId,
                r11.created_on AS CreatedOn,
                r11.modified_on AS ModifiedOn,
                r11.created_by AS CreatedBy,
                r11.modified_by AS ModifiedBy,
                r11.status AS Status,
                bmc.action_checks AS ActionChecks,
                bmc.list_page_checks AS ListPageChecks
            FROM r11 r11
            LEFT JOIN incident_locations il ON il.id = r11.site_id
            LEFT JOIN category_configurations cc ON cc.id = r11.category_id
            LEFT JOIN users u ON u.id = r11.created_by
            LEFT JOIN r11_checks bmc
                ON bmc.r11_id = r11.id
                AND bmc.status = @Status
            WHERE r11.organisation_id = @OrgId
              AND r11.status = @Status");

            // Filters are appended directly after the base WHERE so that they come before ORDER BY
            // and LIMIT.
            AppendGetAllFilters(query, filter);

            query.Append(" ORDER BY " + sortColumn + " " + sortOrder);

            if (hasPaging)
            {
                // MySQL's LIMIT offset, count form is used: @PageNumber carries the computed row
                // offset, not the page number. For example, page 3 at 20 per page sends 40, 20.
                query.Append(" LIMIT @PageNumber, @PageLimit; ");
                // FOUND_ROWS must run right after the paged SELECT in the same session to return
                // that SELECT's unlimited match count.
                query.Append("SELECT CAST(FOUND_ROWS() AS SIGNED);");
            }

            return query.ToString();
        }

        /// <summary>
        /// Adds one AND clause per filter that has a value; each @ name must match a parameter
        /// added in BuildGetAllParameters.
        /// </summary>
        private static void AppendGetAllFilters(
            StringBuilder query,
            R11FilterParamDto filter)
        {
            if (filter.SiteIds != null && filter.SiteIds.Any())
            {
                query.Append(" AND r11.site_id IN @SiteIds");
            }

            if (filter.InitiatedBy != null && filter.InitiatedBy.Any())
            {
                query.Append(" AND r11.created_by IN @InitiatedBy");
            }

            if (filter.R11StatusId != null && filter.R11StatusId.Any())
            {
                // The SQL parameter is named R11StatusIds even though the filter property is
                // R11StatusId; BuildGetAllParameters maps one to the other.
                query.Append(" AND r11.r11_state_type_id IN @R11StatusIds");
            }

            if (filter.CategoryIds != null && filter.CategoryIds.Any())
            {
                query.Append(" AND r11.category_id IN @CategoryIds");
            }

            if (filter.FromDate.HasValue)
            {
                // DATE() drops the time of day on both sides, so FromDate and ToDate are inclusive
                // whole days.
                query.Append(" AND DATE(r11.created_on) >= DATE(@FromDate)");
            }

            if (filter.ToDate.HasValue)
            {
                query.Append(" AND DATE(r11.created_on) <= DATE(@ToDate)");
            }

            if (!string.IsNullOrWhiteSpace(filter.SearchTerm))
            {
                // The term is matched as a substring across the uid, the display names, the state
                // text, and both dates formatted as day, abbreviated month name and four-digit
                // year.
                query.Append(@"
                    AND (
                        r11.uid LIKE @SearchTerm
                        OR il.location_name LIKE @SearchTerm
                        OR cc.name LIKE @SearchTerm
                        OR u.display_name LIKE @SearchTerm
                        OR r11.r11_state LIKE @SearchTerm
                        OR DATE_FORMAT(r11.created_on, '%d-%b-%Y') LIKE @SearchTerm
                        OR DATE_FORMAT(r11.modified_on, '%d-%b-%Y') LIKE @SearchTerm    
                    )");
            }

            // The restriction applies only when ShowPendingWithMe is set and the id list is
            // non-empty; with the flag set but an empty list, no restriction is added.
            if (filter.ShowPendingWithMe && filter.PendingWithMeIds != null && filter.PendingWithMeIds.Any())
            {
                query.Append(" AND r11.id IN @PendingWithMeIds");
            }


            AppendAssociationFilters(query, filter.AssociationFilters);
        }

        /// <summary>
        /// Adds one EXISTS clause per association filter, so a record must link to at least one of
        /// the target ids in every filter given. Only active links through active primary
        /// association configs count.
        /// </summary>
        private static void AppendAssociationFilters(
            StringBuilder query,
            List<ModuleAssociationFilterDto> associationFilters)
        {
            if (associationFilters == null || !associationFilters.Any())
            {
                return;
            }

            // Parameter names use the filter's index in the original list, so skipped entries
            // leave gaps. For example, with entry 0 empty, only _1 names appear.
            // BuildGetAllParameters must skip entries under the same condition and use the same
            // indices.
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
                        WHERE mra.source_record_id = r11.id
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
        /// Builds the parameter set for the query text from BuildGetAllQuery. Most values are added
        /// even when their clause is absent; unused parameters are simply ignored by the statement.
        /// </summary>
        private static DynamicParameters BuildGetAllParameters(
            int orgId,
            int sourceModuleId,
            R11FilterParamDto filter)
        {
            int? pageNumber = filter.PageNumber;
            int? pageLimit = filter.PageLimit;

            // The offset is only computed when paging applies, so the .Value reads are guarded by
            // HasPaging.
            var pageOffset = HasPaging(filter)
                ? (int?)GetPageOffset(pageNumber.Value, pageLimit.Value)
                : null;

            var parameters = new DynamicParameters();
            parameters.Add("OrgId", orgId);
            parameters.Add("Status", RecordStatus.Active);
            // Null lists become empty lists, so these parameters never carry null.
            parameters.Add("SiteIds", filter.SiteIds ?? new List<int>());
            parameters.Add("InitiatedBy", filter.InitiatedBy ?? new List<int>());
            parameters.Add("CategoryIds", filter.CategoryIds ?? new List<int>());
            parameters.Add("R11StatusIds", filter.R11StatusId ?? new List<int>());
            parameters.Add("FromDate", filter.FromDate);
            parameters.Add("ToDate", filter.ToDate);
            // The term is trimmed and wrapped in % for a substring LIKE. For example, " abc "
            // becomes "%abc%", and a null term becomes "%%", which is only used when the search
            // clause is present.
            parameters.Add("SearchTerm", "%" + filter.SearchTerm?.Trim() + "%");
            parameters.Add("PageNumber", pageOffset);
            parameters.Add("PageLimit", pageLimit);
            parameters.Add("SourceModuleId", sourceModuleId);

            if (filter.AssociationFilters != null && filter.AssociationFilters.Any())
            {
                for (int i = 0; i < filter.AssociationFilters.Count; i++)
                {
                    var association = filter.AssociationFilters[i];

                    // This skip rule must stay identical to the one in AppendAssociationFilters,
                    // or the numbered parameters and clauses fall out of step.
                    if (association.TargetRecordIds == null || !association.TargetRecordIds.Any())
                    {
                        continue;
                    }

                    parameters.Add($"TargetModuleId_{i}", association.TargetModuleId);
                    parameters.Add($"TargetRecordIds_{i}", association.TargetRecordIds);
                }
            }

            // Added under the same condition that appends the @PendingWithMeIds clause.
            if (filter.ShowPendingWithMe && filter.PendingWithMeIds != null && filter.PendingWithMeIds.Any())
            {
                parameters.Add("PendingWithMeIds", filter.PendingWithMeIds);
            }

            return parameters;
        }

        /// <summary>
        /// Turns a page number into a zero-based row offset: pageNumber 3 with pageLimit 20 gives
        /// (3 - 1) * 20 = 40, and pageNumber 0 or -5 is clamped to 1, which gives offset 0.
        /// </summary>
        private static int GetPageOffset(int pageNumber, int pageLimit)
        {
            return (Math.Max(pageNumber, 1) - 1) * pageLimit;
        }

        /// <summary>
        /// Marks one active record Inactive and returns true only when a row changed. It is false
        /// when the record is missing, already inactive, or in another organisation. Its r11_checks
        /// rows are left untouched here.
        /// </summary>
        public async Task<bool> SoftDeleteR11Async(
            int orgId,
            int r11Id,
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

                const string query = @"
                    UPDATE r11
                    SET
                        status = @InactiveStatus,
                        modified_on = @UtcNow,
                        modified_by = @CurrentUserId
                    WHERE organisation_id = @OrgId
                      AND id = @R11Id
                      AND status = @ActiveStatus;";

                int affectedRows = await _conn.ExecuteAsync(
                    new CommandDefinition(
                        query,
                        new
                        {
                            OrgId = orgId,
                            R11Id = r11Id,
                            CurrentUserId = currentUserId,
                            UtcNow = DateTime.UtcNow,
                            InactiveStatus = RecordStatus.Inactive,
                            ActiveStatus = RecordStatus.Active
                        },
                        tx
                    )
                ).ConfigureAwait(false);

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

        // R11 Checks Repo By R11 ID
        public async Task<R11ChecksDbo> GetR11ChecksAsync(int r11Id)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                // LIMIT 1 has no ORDER BY here, unlike the newest-first lookup in
                // GetR11DetailsByIdAsync.
                const string query = @"
            SELECT checks AS Checks, 
                action_checks AS ActionChecks, 
                list_page_checks AS ListPageChecks
            FROM r11_checks
            WHERE r11_id = @R11Id AND status = @Status
            LIMIT 1;
        ";

                var parameters = new
                {
                    R11Id = r11Id,
                    Status = RecordStatus.Active
                };

                return await _conn.QueryFirstOrDefaultAsync<R11ChecksDbo>(query, parameters)
                                  .ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Returns the stored transition history text, or null when there is no active checks row
        /// or the column is NULL.
        /// </summary>
        public async Task<string> GetR11TransitionHistoryAsync(int r11Id)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                const string query = @"
            SELECT transition_history AS TransitionHistory
            FROM r11_checks
            WHERE r11_id = @R11Id AND status = @Status
            LIMIT 1;
        ";

                var parameters = new
                {
                    R11Id = r11Id,
                    Status = RecordStatus.Active
                };

                return await _conn.QueryFirstOrDefaultAsync<string>(query, parameters)
                                  .ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Synchronous lookup that passes the r11 table names and column names to
        /// PendingWithMeQueryHelper together with the open connection. Its list of ints matches the
        /// shape of PendingWithMeIds, which AppendGetAllFilters applies as an IN filter on r11.id.
        /// </summary>
        public List<int> GetPendingWithMeR11Ids(
            int orgId,
            int moduleId,
            int currentUserId)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                // The table and column names are fixed strings, so the helper always receives the
                // same r11 schema names whatever the caller passes.
                return PendingWithMeQueryHelper.GetPendingWithMeEntityIds(
                    _conn,
                    orgId,
                    moduleId,
                    currentUserId,
                    "r11",
                    "r11_checks",
                    "r11_id",
                    "r11_state",
                    "r11_state_type_id",
                    "category_id",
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

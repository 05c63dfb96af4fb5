/*
 * Data access for r9 records and their r9_checks rows in MySQL, through Dapper on the connection
 * held by BaseRepo. Each method opens the connection, runs its SQL and closes it in finally. Write
 * methods accept an optional transaction; when one is given they leave the connection alone, so
 * the caller owns its open and close. GetAllR9Async builds its list query from a filter. The sort
 * column, sort order, WHERE clauses and parameter names are produced by separate helpers that must
 * stay in step with each other. Rows are scoped by organisation and, in most queries, by
 * RecordStatus.Active, and deletes only flip that status to Inactive.
 */
using Dapper;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
using IncidentReporter.DAL.Models.DTOs.R9;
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
    /// Repository for r9 rows and their r9_checks companion rows; every query goes through the
    /// inherited _conn.
    /// </summary>
    public class R9Repo : BaseRepo
    {
        public R9Repo(string connectionString) : base(connectionString) { }

        public R9Repo(MySqlConnection conn) : base(conn) { }
        #region Validations
        /// <summary>
        /// Returns true only when an active category with this id exists for the given organisation
        /// and module; the module filter keeps categories of other modules from passing.
        /// </summary>
        public async Task<bool> IsValidR9CategoryIdAsync(int orgId, int categoryId, int moduleId)
        {
            // Ids of zero or below are rejected here without a database round trip.
            if (categoryId <= 0)
                return false;
            // The flag from OpenConnection is passed back to CloseConnection in finally, so the
            // pair runs even when the query throws.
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

                int count = await _conn.ExecuteScalarAsync<int>(query, new { OrgId = orgId, CategoryId = categoryId, Status = RecordStatus.Active, ModuleId = moduleId })
                .ConfigureAwait(false);
                // COUNT(1) yields 0 or more, so any match at all gives true.
                return count > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Returns the short_code of an active category in the given organisation and module, or
        /// null when no row matches.
        /// </summary>
        public async Task<string> GetR9CategoryShortCodeByIdAsync(int orgId, int categoryId, int moduleId)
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

                return await _conn.QueryFirstOrDefaultAsync<string>(query, new { CategoryId = categoryId, OrganisationId = orgId, Status = RecordStatus.Active ,ModuleId = moduleId })
                .ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Returns every uid stored for the organisation; there is no status filter, so inactive
        /// records are included too.
        /// </summary>
        public async Task<List<string>> GetExistingR9UidsAsync(int orgId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                string query = @"
                    SELECT uid
                    FROM r9
                    WHERE organisation_id = @OrgId;";

                var uids = await _conn.QueryAsync<string>(query, new { OrgId = orgId })
                .ConfigureAwait(false);
                return uids.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        #endregion

        /// <summary>
        /// Inserts one r9 row from the Dbo's properties and returns the generated id.
        /// </summary>
        public async Task<int> InsertR9Async(R9Dbo r9, IDbTransaction tx = null)
        {
            bool isOpened = false;
            try
            {
                // With a transaction supplied, the connection is neither opened nor closed here,
                // because the caller's transaction needs it to stay open across several calls.
                if (tx == null)
                    isOpened = OpenConnection();
                string query = @"
                    INSERT INTO r9
                        (uid, organisation_id, site_id, category_id,
                         r9_state,
                         r9_state_type_id, created_on, modified_on,
                         created_by, modified_by, status)
                    VALUES
                        (@Uid, @OrganisationId, @SiteId, @CategoryId,
                         @R9State,
                         @R9StateTypeId, @CreatedOn, @ModifiedOn,
                         @CreatedBy, @ModifiedBy, @Status);
                    SELECT LAST_INSERT_ID();";

                return await _conn.ExecuteScalarAsync<int>(query, r9, tx)
                .ConfigureAwait(false);
            }
            finally
            {
                if (tx == null)
                    CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Updates site, category, state and modification fields of one r9 row and returns the
        /// affected row count.
        /// </summary>
        public async Task<int> UpdateR9Async(R9Dbo r9, IDbTransaction tx = null)
        {
            bool isOpened = false;
            try
            {
                if (tx == null)
                    isOpened = OpenConnection();
                // The WHERE clause matches on r9.Status as well as organisation and id, so the
                // count is 0 when the id is unknown, belongs to another organisation, or has a
                // status other than the one in the Dbo.
                string query = @"
                    UPDATE r9
                    SET
                        site_id = @SiteId,
                        category_id = @CategoryId,
                        r9_state = @R9State,
                        r9_state_type_id = @R9StateTypeId,
                        modified_on = @ModifiedOn,
                        modified_by = @ModifiedBy
                    WHERE organisation_id = @OrganisationId
                      AND id = @Id
                      AND status = @Status;";

                return await _conn.ExecuteAsync(query, r9, tx)
                .ConfigureAwait(false);
            }
            finally
            {
                if (tx == null)
                    CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Inserts one r9_checks row holding the JSON check columns and transition history for an
        /// r9 record, and returns the inserted row count.
        /// </summary>
        public async Task<int> InsertR9ChecksAsync(R9ChecksDbo r9Checks, IDbTransaction tx = null)
        {
            bool isOpened = false;
            try
            {
                if (tx == null)
                    isOpened = OpenConnection();
                string query = @"
                INSERT INTO r9_checks
                 (r9_id, organisation_id, checks, action_checks, list_page_checks,
                 created_on, modified_on, created_by, modified_by, status, transition_history)
                VALUES
                 (@R9Id, @OrganisationId, @Checks, @ActionChecks, @ListPageChecks,
                 @CreatedOn, @ModifiedOn, @CreatedBy, @ModifiedBy, @Status, @TransitionHistory);";

                return await _conn.ExecuteAsync(query, r9Checks, tx)
                .ConfigureAwait(false);
            }
            finally
            {
                if (tx == null)
                    CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Marks every active r9_checks row of the record as inactive and stamps the current UTC
        /// time and user; returns how many rows changed, 0 when none were active.
        /// </summary>
        public async Task<int> SoftDeleteR9ChecksByR9IdAsync(int r9Id, int currentUserId, IDbTransaction tx = null)
        {
            bool isOpened = false;

            try
            {
                if (tx == null)
                    isOpened = OpenConnection();

                // Only the r9_id is matched, with no organisation filter, so all active checks
                // rows of that record change together.
                const string query = @"
                    UPDATE r9_checks
                    SET
                        status = @InactiveStatus,
                        modified_on = @UtcNow,
                        modified_by = @CurrentUserId
                    WHERE r9_id = @R9Id
                      AND status = @ActiveStatus;";

                return await _conn.ExecuteAsync(
                    query,
                    new
                    {
                        R9Id = r9Id,
                        CurrentUserId = currentUserId,
                        UtcNow = DateTime.UtcNow,
                        InactiveStatus = RecordStatus.Inactive,
                        ActiveStatus = RecordStatus.Active
                    },
                    tx).ConfigureAwait(false);
            }
            finally
            {
                if (tx == null)
                    CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Overwrites the check JSON columns and modification stamp on the record's active
        /// r9_checks row(s) in the given organisation; returns the affected count.
        /// </summary>
        public async Task<int> UpdateR9ChecksAsync(R9ChecksDbo checksDbo, IDbTransaction tx = null)
        {
            bool isOpened = false;
            try
            {
                if (tx == null)
                    isOpened = OpenConnection();

                const string query = @"
                    UPDATE r9_checks
                    SET
                        checks = @Checks,
                        action_checks = @ActionChecks,
                        list_page_checks = @ListPageChecks,
                        modified_on = @ModifiedOn,
                        modified_by = @ModifiedBy
                    WHERE r9_id = @R9Id
                      AND organisation_id = @OrganisationId
                      AND status = @Status;";

                // Status is fixed to Active here instead of being read from the Dbo, so only
                // active rows are updated.
                return await _conn.ExecuteAsync(query, new {
                    checksDbo.Checks,
                    checksDbo.ActionChecks,
                    checksDbo.ListPageChecks,
                    checksDbo.ModifiedOn,
                    checksDbo.ModifiedBy,
                    checksDbo.R9Id,
                    checksDbo.OrganisationId,
                    Status = RecordStatus.Active,
                    checksDbo.TransitionHistory
                }, tx).ConfigureAwait(false);
            }
            finally
            {
                if (tx == null)
                    CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Loads one active r9 row as an R9Dbo, with columns aliased to the property names; null
        /// when there is no match.
        /// </summary>
        public async Task<R9Dbo> GetR9ByIdRecordAsync(int orgId, int r9Id)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                string query = @"
                    SELECT
                        id AS Id,
                        uid AS Uid,
                        organisation_id AS OrganisationId,
                        site_id AS SiteId,
                        category_id AS CategoryId,
                        r9_state AS R9State,
                        r9_state_type_id AS R9StateTypeId,
                        created_on AS CreatedOn,
                        modified_on AS ModifiedOn,
                        created_by AS CreatedBy,
                        modified_by AS ModifiedBy,
                        status AS Status
                    FROM r9
                    WHERE organisation_id = @OrgId
                      AND id = @R9Id
                      AND status = @Status
                    LIMIT 1;";

                return await _conn.QueryFirstOrDefaultAsync<R9Dbo>(query, new { OrgId = orgId, R9Id = r9Id, Status = RecordStatus.Active })
                .ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Builds the detail view of one active r9 record: a joined header query, then the newest
        /// active checks and action_checks JSON. Returns null when the header row is missing.
        /// </summary>
        public async Task<R9ResponseDto?> GetR9DetailsByIdAsync(int orgId, int r9Id)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // LEFT JOINs keep the record even when its site, category or creating user row is
                // absent; the joined names are then null. created_by fills both InitiatedBy and
                // CreatedBy.
                string query = @"
                   SELECT
                       r9.id AS Id,
                       r9.uid AS Uid,
                       r9.organisation_id AS OrganisationId,
                       r9.site_id AS SiteId,
                       il.location_name AS SiteName,
                       r9.category_id AS CategoryId,
                       cc.name AS CategoryName,
                       r9.created_by AS InitiatedBy,
                       u.display_name AS InitiatedByName,
                       r9.r9_state 
                           AS R9StatusName,
                       r9.r9_state_type_id 
                           AS R9StatusId,
                       r9.created_on AS CreatedOn,
                       r9.modified_on AS ModifiedOn,
                       r9.created_by AS CreatedBy,
                       r9.modified_by AS ModifiedBy,
                       r9.status AS Status
                   FROM r9 r9
                   LEFT JOIN incident_locations il ON il.id = r9.site_id
                   LEFT JOIN category_configurations cc ON cc.id = r9.category_id
                   LEFT JOIN users u ON u.id = r9.created_by
                   WHERE r9.organisation_id = @OrgId
                     AND r9.id = @R9Id
                     AND r9.status = @Status
                   LIMIT 1;";

                var dto = await _conn.QueryFirstOrDefaultAsync<R9ResponseDto>(
                    query,
                    new
                    {
                        OrgId = orgId,
                        R9Id = r9Id,
                        Status = RecordStatus.Active
                    })
                    .ConfigureAwait(false);

                // No header row means no record, and the checks queries are skipped.
                if (dto == null)
                    return null;

                // ORDER BY id DESC picks the most recently inserted active checks row when more
                // than one is active.
                string checksJson = await _conn.QueryFirstOrDefaultAsync<string>(@"
                    SELECT checks
                    FROM r9_checks
                    WHERE r9_id = @R9Id
                      AND status = @Status
                    ORDER BY id DESC
                    LIMIT 1;",new { R9Id = r9Id, Status = RecordStatus.Active }).ConfigureAwait(false);

                // Null, empty or whitespace JSON leaves dto.Checks untouched.
                if (!string.IsNullOrWhiteSpace(checksJson))
                {
                    try
                    {
                        // Valid JSON becomes a JToken. Text that fails to parse is stored as the
                        // raw string, so a malformed column does not fail the whole read.
                        dto.Checks = JToken.Parse(checksJson);
                    }
                    catch
                    {
                        dto.Checks = checksJson;
                    }
                }
                // A second query reads action_checks the same way: newest active row, parsed to
                // JToken, raw text kept on a parse failure.
                string actionChecksJson = await _conn.QueryFirstOrDefaultAsync<string>(@"
                    SELECT action_checks
                    FROM r9_checks
                    WHERE r9_id = @R9Id
                      AND status = @Status
                    ORDER BY id DESC
                    LIMIT 1;", new { R9Id = r9Id, Status = RecordStatus.Active }).ConfigureAwait(false);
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

        /// <summary>
        /// Returns the ids of active r9 records in the organisation whose category is in the list;
        /// Dapper expands the list into the IN clause.
        /// </summary>
        public async Task<List<int>> GetRecordIdsByCategoryIdsAsync(int orgId, List<int> categoryIds)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                const string query = @"
                    SELECT id
                    FROM r9
                    WHERE organisation_id = @OrgId
                      AND category_id IN @CategoryIds
                      AND status = @Status";

                var record = await _conn.QueryAsync<int>(
                    query,
                    new
                    {
                        OrgId = orgId,
                        CategoryIds = categoryIds,
                        Status = RecordStatus.Active
                    }).ConfigureAwait(false);

                return record.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Returns the record's category_id as CategoryTypeId in an EntityWorkflowDimensionsDto, or
        /// null when no active record matches.
        /// </summary>
        public async Task<EntityWorkflowDimensionsDto?> GetDimensionsDataFromR9ByIdAsync(int orgId, int r9Id)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                const string query = @"
                    SELECT
                        r9.category_id AS CategoryTypeId
                    FROM r9 r9
                    WHERE r9.organisation_id = @OrgId
                      AND r9.id = @R9Id
                      AND r9.status = @Status";

                return await _conn.QueryFirstOrDefaultAsync<EntityWorkflowDimensionsDto>(
                    query,
                    new
                    {
                        OrgId = orgId,
                        R9Id = r9Id,
                        Status = RecordStatus.Active
                    }).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Lists r9 records for the organisation, filtered, sorted and optionally paged, together
        /// with a total count.
        /// </summary>
        public async Task<R9ListResponseDto> GetAllR9Async(int orgId, R9FilterParamDto filter)
        {
            bool isOpened = false;
            try
            {
                // A null filter is replaced by an empty one, so no filters apply and there is no
                // paging.
                filter ??= new R9FilterParamDto();
                var taltetorRepo = new TaltetorRepo(_conn);
                // The id resolved for the name "R9" is passed on as SourceModuleId for the
                // association filters.
                int moduleId = taltetorRepo.GetMimetoModuleIdByModuleName("R9");
                bool hasPaging = HasPaging(filter);
                string sortColumn = GetSortColumn(filter);
                string sortOrder = GetSortOrder(filter);
                // Query text and parameters are built before the connection opens; both depend on
                // the same filter and on the same HasPaging result.
                string query = BuildGetAllQuery(filter, hasPaging, sortColumn, sortOrder);
                var parameters = BuildGetAllParameters(orgId, moduleId, filter);
                isOpened = OpenConnection();
                List<R9ResponseDto> rows = new();
                int totalRecords = 0;
                // A paged query returns two result sets: the page of rows, then the FOUND_ROWS
                // count.
                if (hasPaging)
                {
                    using var result = await _conn.QueryMultipleAsync(query, parameters)
                    .ConfigureAwait(false);
                    rows = (await result.ReadAsync<R9ResponseDto>(true).ConfigureAwait(false)).ToList();
                    // FOUND_ROWS is cast to SIGNED and read as long, then converted to int.
                    // FirstOrDefault gives 0 if the set is empty.
                    totalRecords = Convert.ToInt32((await result.ReadAsync<long>(true).ConfigureAwait(false)).ToList().FirstOrDefault());
                }
                else
                {
                    // Without paging, every matching row is returned, so the total is just the row
                    // count.
                    rows = (await _conn.QueryAsync<R9ResponseDto>(query, parameters).ConfigureAwait(false)).ToList();
                    totalRecords = rows.Count;
                }

                return new R9ListResponseDto
                {
                    R9List = rows,
                    TotalRecords = totalRecords
                };
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Paging applies only when both page number and limit are set and the limit is positive. A
        /// limit of 0 or a missing number returns every row.
        /// </summary>
        private static bool HasPaging(R9FilterParamDto filter)
        {
            return filter.PageNumber.HasValue
                && filter.PageLimit.HasValue
                && filter.PageLimit.Value > 0;
        }
        /// <summary>
        /// Maps the first requested sort column to a fixed SQL expression. Trimmed,
        /// case-insensitive input such as " SiteName" gives il.location_name. Unknown, empty or
        /// missing input falls back to r9.id, so the caller's text never appears in the ORDER BY.
        /// </summary>
        private static string GetSortColumn(R9FilterParamDto filter)
        {
            return (filter.SortingColumn?.FirstOrDefault() ?? string.Empty)
                .Trim()
                .ToLowerInvariant() switch
                {
                    "uid" => "r9.uid",
                    "id" => "r9.id",

                    "site" or "sitename" => "il.location_name",

                    "category" or "categoryname"
                        => "cc.name",

                    "department"
                    or "departmentname"
                        => "r9.id",

                    "requestedby"
                    or "initiatedby"
                        => "u.display_name",

                    "status"
                        => "r9.r9_state",
                    "createdon"
                        => "r9.created_on",
                    "modifiedon"
                        => "r9.modified_on",
                    _ => "r9.id"
                };
        }
        /// <summary>
        /// Only the first entry counts: "asc" in any case gives ASC, and anything else, including
        /// null or an empty list, gives DESC.
        /// </summary>
        private static string GetSortOrder(R9FilterParamDto filter)
        {
            return filter.SortingOrder != null
                && filter.SortingOrder.Any()
                && string.Equals(filter.SortingOrder.First(), "asc", StringComparison.OrdinalIgnoreCase)
                    ? "ASC"
                    : "DESC";
        }
        /// <summary>
        /// Assembles the list SQL. It uses SQL_CALC_FOUND_ROWS when paging, a shared joined SELECT,
        /// optional filters, ORDER BY and, when paging, LIMIT plus a FOUND_ROWS query.
        /// </summary>
        private static string BuildGetAllQuery(
    R9FilterParamDto filter,
    bool hasPaging,
    string sortColumn,
    string sortOrder)
        {
            var query = new StringBuilder();

            // SQL_CALC_FOUND_ROWS makes MySQL remember the row count before LIMIT, which the
            // second statement reads with FOUND_ROWS().
            query.Append(hasPaging
                ? "SELECT SQL_CALC_FOUND_ROWS "
                : "SELECT ");

            // The r9_checks join is limited to active rows and supplies ActionChecks and
            // ListPageChecks; LEFT JOIN keeps records that have no checks row.
            query.Append(@"
                r9.id AS Id,
                r9.uid AS Uid,
                r9.organisation_id AS OrganisationId,
                r9.site_id AS SiteId,
                il.location_name AS SiteName,
                r9.category_id AS CategoryId,
                cc.name AS CategoryName,
                r9.created_by AS InitiatedBy,
                u.display_name AS InitiatedByName,
                r9.r9_state 
                    AS R9StatusName,
                r9.r9_state_type_id 
                    AS R9StatusId,
                r9.created_on AS CreatedOn,
                r9.modified_on AS ModifiedOn,
                r9.created_by AS CreatedBy,
                r9.modified_by AS ModifiedBy,
                r9.status AS Status,
                bmc.action_checks AS ActionChecks,
                bmc.list_page_checks AS ListPageChecks
            FROM r9 r9
            LEFT JOIN incident_locations il ON il.id = r9.site_id
            LEFT JOIN category_configurations cc ON cc.id = r9.category_id
            LEFT JOIN users u ON u.id = r9.created_by
            LEFT JOIN r9_checks bmc
                ON bmc.r9_id = r9.id
                AND bmc.status = @Status
            WHERE r9.organisation_id = @OrgId
              AND r9.status = @Status");

            AppendGetAllFilters(query, filter);

            // sortColumn and sortOrder are concatenated as text because ORDER BY cannot take
            // parameters. They come only from GetSortColumn and GetSortOrder.
            query.Append(" ORDER BY " + sortColumn + " " + sortOrder);

            if (hasPaging)
            {
                // @PageNumber holds the row offset computed in BuildGetAllParameters, not the page
                // number; MySQL reads LIMIT a, b as offset a, count b.
                query.Append(" LIMIT @PageNumber, @PageLimit; ");
                query.Append("SELECT CAST(FOUND_ROWS() AS SIGNED);");
            }

            return query.ToString();
        }

        /// <summary>
        /// Appends one AND clause per filter that is set. Each parameter name here must match a
        /// name added in BuildGetAllParameters.
        /// </summary>
        private static void AppendGetAllFilters(StringBuilder query, R9FilterParamDto filter)
        {
            // List filters are added only when non-empty, so an empty list means "no filter" and
            // not "match nothing".
            if (filter.SiteIds != null && filter.SiteIds.Any())
            {
                query.Append(" AND r9.site_id IN @SiteIds");
            }

            if (filter.InitiatedBy != null && filter.InitiatedBy.Any())
            {
                query.Append(" AND r9.created_by IN @InitiatedBy");
            }

            if (filter.R9StatusId != null && filter.R9StatusId.Any())
            {
                // The filter property is R9StatusId, but the SQL parameter is R9StatusIds, the
                // name BuildGetAllParameters registers it under.
                query.Append(" AND r9.r9_state_type_id IN @R9StatusIds");
            }
            if (filter.CategoryIds != null && filter.CategoryIds.Any())
            {
                query.Append(" AND r9.category_id IN @CategoryIds");
            }

            // DATE() on both sides compares whole days. A ToDate carrying a time of day still
            // includes every record created later that same day.
            if (filter.FromDate.HasValue)
            {
                query.Append(
                    " AND DATE(r9.created_on) >= DATE(@FromDate)");
            }

            if (filter.ToDate.HasValue)
            {
                query.Append(
                    " AND DATE(r9.created_on) <= DATE(@ToDate)");
            }

            // The term, wrapped in % by BuildGetAllParameters, is matched against uid, site,
            // category, user name, state text, and the created and modified dates formatted as
            // day-month abbreviation-year text.
            if (!string.IsNullOrWhiteSpace(filter.SearchTerm))
            {
                query.Append(@"
                    AND (
                        r9.uid LIKE @SearchTerm
                        OR il.location_name LIKE @SearchTerm
                        OR cc.name LIKE @SearchTerm
                        OR u.display_name LIKE @SearchTerm
                        OR r9.r9_state LIKE @SearchTerm
                        OR DATE_FORMAT(r9.created_on, '%d-%b-%Y') LIKE @SearchTerm
                        OR DATE_FORMAT(r9.modified_on, '%d-%b-%Y') LIKE @SearchTerm    
                    )");
            }
            // This clause needs ShowPendingWithMe and a non-empty id list. If the flag is set but
            // the list is empty or null, no restriction is added.
            if (filter.ShowPendingWithMe &&
                filter.PendingWithMeIds != null &&
                filter.PendingWithMeIds.Any())
            {
                query.Append(" AND r9.id IN @PendingWithMeIds");
            }

            AppendAssociationFilters(
                query,
                filter.AssociationFilters);
        }
        /// <summary>
        /// Adds one EXISTS clause per association filter that has target ids. Each clause requires
        /// an active primary association from this r9 record to one of those target records in the
        /// target module.
        /// </summary>
        private static void AppendAssociationFilters(
            StringBuilder query,
            List<ModuleAssociationFilterDto>? associationFilters)
        {
            if (associationFilters == null || !associationFilters.Any())
                return;

            // The loop index is baked into the parameter names, and BuildGetAllParameters uses the
            // same index. Skipped entries leave gaps: filters [A, empty B, C] produce suffixes _0
            // and _2, which both methods agree on.
            for (int index = 0; index < associationFilters.Count; index++)
            {
                var filter = associationFilters[index];

                if (filter.TargetRecordIds == null ||
                    !filter.TargetRecordIds.Any())
                {
                    continue;
                }

                query.Append($@"
                    AND EXISTS (
                        SELECT 1
                        FROM module_record_associations mra
                        INNER JOIN org_module_association_configs omac
                            ON mra.association_config_id = omac.id
                        WHERE mra.source_record_id = r9.id
                          AND mra.source_module_id = @SourceModuleId
                          AND mra.target_module_id = @TargetModuleId_{index}
                          AND mra.target_record_id IN @TargetRecordIds_{index}
                          AND mra.status = @Status
                          AND omac.is_primary_association = 1
                          AND omac.status = @Status
                    )");
            }
        }
        /// <summary>
        /// Builds the Dapper parameter set for BuildGetAllQuery. Fixed parameters are always added,
        /// whether or not their clause was appended.
        /// </summary>
        private static DynamicParameters BuildGetAllParameters(
    int orgId,
    int sourceModuleId,
    R9FilterParamDto filter)
        {
            int? pageNumber = filter.PageNumber;
            int? pageLimit = filter.PageLimit;

            // Example: page 3 with limit 20 gives offset 40. Without paging the offset stays null
            // and no LIMIT clause exists to use it.
            int? pageOffset = HasPaging(filter)
                ? GetPageOffset(
                    pageNumber!.Value,
                    pageLimit!.Value)
                : null;

            var parameters = new DynamicParameters();

            parameters.Add("OrgId", orgId);
            parameters.Add("Status", RecordStatus.Active);
            // Null lists become empty lists so the parameter always has a value, even though the
            // matching clause is only appended for non-empty lists.
            parameters.Add("SiteIds", filter.SiteIds ?? new List<int>());
            parameters.Add("InitiatedBy", filter.InitiatedBy ?? new List<int>());
            parameters.Add("CategoryIds", filter.CategoryIds ?? new List<int>());
            parameters.Add("R9StatusIds", filter.R9StatusId ?? new List<int>());
            parameters.Add("FromDate", filter.FromDate);
            parameters.Add("ToDate", filter.ToDate);
            // A null or blank term gives "%%". It is only used when the term is non-blank, and
            // then it is trimmed and wrapped so LIKE matches anywhere in the text.
            parameters.Add("SearchTerm", "%" + filter.SearchTerm?.Trim() + "%");
            parameters.Add("PageNumber", pageOffset);
            parameters.Add("PageLimit", pageLimit);
            parameters.Add("SourceModuleId", sourceModuleId);

            if (filter.AssociationFilters != null && filter.AssociationFilters.Any())
            {
                for (int index = 0; index < filter.AssociationFilters.Count; index++)
                {
                    var associationFilter = filter.AssociationFilters[index];

                    // The skip condition matches AppendAssociationFilters exactly, so every _index
                    // name in the SQL has a parameter and no unused ones are added.
                    if (associationFilter.TargetRecordIds == null ||
                        !associationFilter.TargetRecordIds.Any())
                    {
                        continue;
                    }

                    parameters.Add($"TargetModuleId_{index}", associationFilter.TargetModuleId);
                    parameters.Add($"TargetRecordIds_{index}", associationFilter.TargetRecordIds);
                }
            }

            if (filter.ShowPendingWithMe &&
                filter.PendingWithMeIds != null &&
                filter.PendingWithMeIds.Any())
            {
                parameters.Add(
                    "PendingWithMeIds",
                    filter.PendingWithMeIds);
            }

            return parameters;
        }

        /// <summary>
        /// Page numbers below 1 count as page 1: page 0 or -5 with limit 10 gives offset 0, and
        /// page 2 gives 10.
        /// </summary>
        private static int GetPageOffset(
            int pageNumber,
            int pageLimit)
        {
            return (Math.Max(pageNumber, 1) - 1) * pageLimit;
        }
        /// <summary>
        /// Marks one active r9 record in the organisation as inactive and stamps the UTC time and
        /// user. True means a row changed, false means it was missing, already inactive or in
        /// another organisation. Its r9_checks rows are untouched; SoftDeleteR9ChecksByR9IdAsync
        /// handles those.
        /// </summary>
        public async Task<bool> SoftDeleteR9Async(int orgId, int r9Id, int currentUserId, IDbTransaction tx = null)
        {
            bool isOpened = false;
            try
            {
                if (tx == null)
                    isOpened = OpenConnection();

                const string query = @"
                    UPDATE r9
                    SET
                        status = @InactiveStatus,
                        modified_on = @UtcNow,
                        modified_by = @CurrentUserId
                    WHERE organisation_id = @OrgId
                      AND id = @R9Id
                      AND status = @ActiveStatus;";

                int rowsAffected = await _conn.ExecuteAsync(
                    query,
                    new
                    {
                        OrgId = orgId,
                        R9Id = r9Id,
                        CurrentUserId = currentUserId,
                        UtcNow = DateTime.UtcNow,
                        InactiveStatus = RecordStatus.Inactive,
                        ActiveStatus = RecordStatus.Active
                    },
                    tx).ConfigureAwait(false);

                return rowsAffected > 0;
            }
            finally
            {
                if (tx == null)
                    CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Returns the checks, action_checks and list_page_checks of an active r9_checks row for
        /// the record, or null when none is active.
        /// </summary>
        public async Task<R9ChecksDbo> GetR9ChecksAsync(int r9Id)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                string query = @"
            SELECT checks AS Checks, 
                action_checks AS ActionChecks, 
                list_page_checks AS ListPageChecks
            FROM r9_checks
            WHERE r9_id = @R9Id AND status = @Status
            LIMIT 1;
        ";

                var parameters = new
                {
                    R9Id = r9Id,
                    Status = RecordStatus.Active
                };

                var checks = await _conn.QueryFirstOrDefaultAsync<R9ChecksDbo>(query, parameters)
                .ConfigureAwait(false);
                return checks;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Returns the transition_history text of an active r9_checks row for the record, or null
        /// when there is no active row or the column is null.
        /// </summary>
        public async Task<string?> GetR9TransitionHistoryAsync(int r9Id)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                string query = @"
            SELECT transition_history AS TransitionHistory
            FROM r9_checks
            WHERE r9_id = @R9Id AND status = @Status
            LIMIT 1;
        ";
                var parameters = new
                {
                    R9Id = r9Id,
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
        /// Synchronous wrapper that opens the connection and hands PendingWithMeQueryHelper the r9
        /// table and column names. The helper runs the shared pending-with-me lookup on r9 and
        /// r9_checks for this organisation, module and user.
        /// </summary>
        public List<int> GetPendingWithMeR9Ids(
    int orgId,
    int moduleId,
    int currentUserId)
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
                    "r9",
                    "r9_checks",
                    "r9_id",
                    "r9_state",
                    "r9_state_type_id",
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

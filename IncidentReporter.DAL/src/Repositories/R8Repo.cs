/*
 * Reads and writes r8 records and their companion r8_checks rows in MySQL through Dapper,
 * filtering by organisation or by parent r8 id, and by active status for most reads and updates.
 * Each public method opens the connection inherited from BaseRepo around its query and closes it
 * in a finally block. Write methods take an optional transaction; when one is given, opening and
 * closing are left to the caller, so several writes can commit together. Single-record reads
 * return null when nothing matches, and GetR8DetailsByIdAsync adds the newest checks text to a
 * joined row. GetAllR8Async turns a filter object into one SQL string built from fixed fragments,
 * plus a matching DynamicParameters set. For paged requests it runs a second statement in the same
 * batch to fetch the total count.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Dapper;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
using IncidentReporter.DAL.Models.DTOs.R8;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// Derives from BaseRepo, which supplies _conn together with the OpenConnection and
    /// CloseConnection calls used by every method here.
    /// </summary>
    public class R8Repo : BaseRepo
    {
        public R8Repo(string connectionString) : base(connectionString) { }
        /// <summary>
        /// The second overload takes an already created MySqlConnection, the same way GetAllR8Async
        /// passes _conn to TaltetorRepo.
        /// </summary>
        public R8Repo(MySqlConnection conn) : base(conn) { }

        /// <summary>
        /// Tells whether categoryId names an active category configuration of the given
        /// organisation and module by counting matching rows; any count above zero means valid.
        /// </summary>
        public async Task<bool> IsValidR8CategoryIdAsync(int orgId, int categoryId, int moduleId)
        {
            // Ids of zero or below can never match, so they return false without touching the
            // database.
            if (categoryId <= 0)
            {
                return false;
            }

            // Starts false so that if OpenConnection throws, the finally block still hands
            // CloseConnection a defined flag; the same pattern repeats in every method below.
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                const string query = @"
                    SELECT COUNT(1)
                    FROM category_configurations
                    WHERE organisation_id = @OrgId
                      AND status = @Status
                      AND module_id = @ModuleId
                      AND id = @CategoryId;";

                // An aggregate without GROUP BY yields exactly one row, so ExecuteScalarAsync gets
                // a number, 0, even when nothing matches.
                int count = await _conn.ExecuteScalarAsync<int>(
                    query,
                    new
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
        /// Looks up the short code of an active category configuration for the organisation and
        /// module; returns null when no row matches or when the column itself is null.
        /// </summary>
        public async Task<string> GetR8CategoryShortCodeByIdAsync(int orgId, int categoryId, int moduleId)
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
        /// Lists every uid stored in r8 for the organisation, with no status filter, so uids of
        /// soft-deleted records are included as well.
        /// </summary>
        public async Task<List<string>> GetExistingR8UidsAsync(int orgId)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                const string query = @"
                    SELECT uid
                    FROM r8
                    WHERE organisation_id = @OrgId;";

                var rows = await _conn.QueryAsync<string>(
                    query,
                    new
                    {
                        OrgId = orgId
                    }).ConfigureAwait(false);

                return rows.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Inserts one r8 row from the dbo's properties and returns the auto-increment id the
        /// database assigned to it.
        /// </summary>
        public async Task<int> InsertR8Async(R8Dbo r8, IDbTransaction tx = null)
        {
            bool isOpened = false;

            try
            {
                // When a transaction is passed, the caller owns the connection: it is neither
                // opened here nor closed in finally, and the statement runs inside that
                // transaction.
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                // The INSERT and SELECT LAST_INSERT_ID() run as one batch on the same connection,
                // and MySQL keeps LAST_INSERT_ID per connection, so the scalar is this insert's
                // id. The dbo's Id is not in the column list, so the database generates it.
                const string query = @"
                    INSERT INTO r8
                        (uid, organisation_id, site_id, category_id,
                         r8_state,
                         r8_state_type_id, created_on, modified_on,
                         created_by, modified_by, status)
                    VALUES
                        (@Uid, @OrganisationId, @SiteId, @CategoryId,
                         @R8State,
                         @R8StateTypeId, @CreatedOn, @ModifiedOn,
                         @CreatedBy, @ModifiedBy, @Status);
                    SELECT LAST_INSERT_ID();";

                return await _conn.ExecuteScalarAsync<int>(query, r8, tx)
                    .ConfigureAwait(false);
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
        /// Overwrites the editable columns of one r8 row and returns the number of rows changed.
        /// The WHERE uses the dbo's own OrganisationId, Id and Status, so a row in another
        /// organisation, or one whose status differs from r8.Status, is left alone and 0 comes
        /// back. uid, created_on and created_by are not in the SET list and keep their inserted
        /// values.
        /// </summary>
        public async Task<int> UpdateR8Async(R8Dbo r8, IDbTransaction tx = null)
        {
            bool isOpened = false;

            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                const string query = @"
                    UPDATE r8
                    SET
                        site_id = @SiteId,
                        category_id = @CategoryId,
                        r8_state = @R8State,
                        r8_state_type_id = @R8StateTypeId,
                        modified_on = @ModifiedOn,
                        modified_by = @ModifiedBy
                    WHERE organisation_id = @OrganisationId
                      AND id = @Id
                      AND status = @Status;";

                return await _conn.ExecuteAsync(query, r8, tx)
                    .ConfigureAwait(false);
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
        /// Inserts one r8_checks row linked to the parent through R8Id and returns the affected row
        /// count rather than a new id, so success gives 1.
        /// </summary>
        public async Task<int> InsertR8ChecksAsync(R8ChecksDbo r8Checks, IDbTransaction tx = null)
        {
            bool isOpened = false;

            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                const string query = @"
                INSERT INTO r8_checks
                 (r8_id, organisation_id, checks, action_checks, list_page_checks,
                 created_on, modified_on, created_by, modified_by, status, transition_history)
                VALUES
                 (@R8Id, @OrganisationId, @Checks, @ActionChecks, @ListPageChecks,
                 @CreatedOn, @ModifiedOn, @CreatedBy, @ModifiedBy, @Status, @TransitionHistory);";

                return await _conn.ExecuteAsync(query, r8Checks, tx)
                    .ConfigureAwait(false);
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
        /// Marks every active r8_checks row of the r8 as inactive, stamping the current UTC time
        /// and user, and returns how many rows changed; with no active rows it returns 0.
        /// </summary>
        public async Task<int> SoftDeleteR8ChecksByR8IdAsync(int r8Id, int currentUserId, IDbTransaction tx = null)
        {
            bool isOpened = false;

            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                // Only active rows are matched, so rows already inactive keep their earlier
                // modified_on and modified_by.
                const string query = @"
                    UPDATE r8_checks
                    SET
                        status = @InactiveStatus,
                        modified_on = @UtcNow,
                        modified_by = @CurrentUserId
                    WHERE r8_id = @R8Id
                      AND status = @ActiveStatus;";

                return await _conn.ExecuteAsync(query,
                    new
                    {
                        R8Id = r8Id,
                        CurrentUserId = currentUserId,
                        UtcNow = DateTime.UtcNow,
                        ActiveStatus = RecordStatus.Active,
                        InactiveStatus = RecordStatus.Inactive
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
        /// Updates the active r8_checks rows for the r8 and organisation from checksDbo and returns
        /// the number of rows affected.
        /// </summary>
        public async Task<int> UpdateR8ChecksAsync(R8ChecksDbo checksDbo, IDbTransaction tx = null)
        {
            bool isOpened = false;

            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                // COALESCE keeps the stored transition_history when checksDbo.TransitionHistory is
                // null, so callers that leave the history alone can pass null; the three check
                // columns, by contrast, are overwritten even with null.
                const string query = @"
                    UPDATE r8_checks
                    SET
                        checks = @Checks,
                        action_checks = @ActionChecks,
                        list_page_checks = @ListPageChecks,
                        transition_history = COALESCE(@TransitionHistory, transition_history),
                        modified_on = @ModifiedOn,
                        modified_by = @ModifiedBy
                    WHERE r8_id = @R8Id
                      AND organisation_id = @OrganisationId
                      AND status = @Status;";

                // Properties are copied into an anonymous object so that Status is bound to the
                // active value rather than to whatever checksDbo.Status holds.
                return await _conn.ExecuteAsync(
                        query, new
                        {
                            checksDbo.Checks,
                            checksDbo.ActionChecks,
                            checksDbo.ListPageChecks,
                            checksDbo.ModifiedOn,
                            checksDbo.ModifiedBy,
                            checksDbo.R8Id,
                            checksDbo.OrganisationId,
                            Status = RecordStatus.Active,
                            checksDbo.TransitionHistory
                        }, tx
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
        /// Fetches the active r8 row by id within the organisation, mapping snake_case columns to
        /// R8Dbo through aliases, or null if it is missing or inactive.
        /// </summary>
        public async Task<R8Dbo> GetR8ByIdRecordAsync(int orgId, int r8Id)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                const string query = @"
                    SELECT
                        id AS Id,
                        uid AS Uid,
                        organisation_id AS OrganisationId,
                        site_id AS SiteId,
                        category_id AS CategoryId,
                        r8_state AS R8State,
                        r8_state_type_id AS R8StateTypeId,
                        created_on AS CreatedOn,
                        modified_on AS ModifiedOn,
                        created_by AS CreatedBy,
                        modified_by AS ModifiedBy,
                        status AS Status
                    FROM r8
                    WHERE organisation_id = @OrgId
                      AND id = @R8Id
                      AND status = @Status
                    LIMIT 1;";

                return await _conn.QueryFirstOrDefaultAsync<R8Dbo>(
                    query,
                    new
                    {
                        OrgId = orgId,
                        R8Id = r8Id,
                        Status = RecordStatus.Active
                    }).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Builds the detail view of one active r8. One query joins the site name, category name
        /// and creator display name, then two more queries read checks and action_checks from the
        /// newest active r8_checks row.
        /// </summary>
        public async Task<R8ResponseDto> GetR8DetailsByIdAsync(int orgId, int r8Id)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                // The LEFT JOINs keep the r8 row even when the site, category or user row is
                // absent, in which case the matching name properties stay null. created_by is read
                // twice, as InitiatedBy and as CreatedBy.
                const string query = @"
                   SELECT
                       r8.id AS Id,
                       r8.uid AS Uid,
                       r8.organisation_id AS OrganisationId,
                       r8.site_id AS SiteId,
                       il.location_name AS SiteName,
                       r8.category_id AS CategoryId,
                       cc.name AS CategoryName,
                       r8.created_by AS InitiatedBy,
                       u.display_name AS InitiatedByName,
                       r8.r8_state 
                           AS R8StatusName,
                       r8.r8_state_type_id 
                           AS R8StatusId,
                       r8.created_on AS CreatedOn,
                       r8.modified_on AS ModifiedOn,
                       r8.created_by AS CreatedBy,
                       r8.modified_by AS ModifiedBy,
                       r8.status AS Status
                   FROM r8 r8
                   LEFT JOIN incident_locations il ON il.id = r8.site_id
                   LEFT JOIN category_configurations cc ON cc.id = r8.category_id
                   LEFT JOIN users u ON u.id = r8.created_by
                   WHERE r8.organisation_id = @OrgId
                     AND r8.id = @R8Id
                     AND r8.status = @Status
                   LIMIT 1;";

                var dto = await _conn.QueryFirstOrDefaultAsync<R8ResponseDto>(
                    query,
                    new
                    {
                        OrgId = orgId,
                        R8Id = r8Id,
                        Status = RecordStatus.Active
                    }).ConfigureAwait(false);

                // Without a matching r8 row, the checks queries are skipped and null is returned.
                if (dto == null)
                {
                    return null;
                }

                // ORDER BY id DESC picks the newest active checks row when more than one exists.
                const string checksQuery = @"
                    SELECT checks
                    FROM r8_checks
                    WHERE r8_id = @R8Id
                      AND status = @Status
                    ORDER BY id DESC
                    LIMIT 1;";

                var checksRaw = await _conn.QueryFirstOrDefaultAsync<string>(
                    checksQuery,
                    new
                    {
                        R8Id = r8Id,
                        Status = RecordStatus.Active
                    }).ConfigureAwait(false);

                // Null, empty or whitespace text leaves dto.Checks untouched.
                if (!string.IsNullOrWhiteSpace(checksRaw))
                {
                    // Valid JSON is stored as a JToken, and any parse failure falls back to the
                    // raw string, so Checks ends up holding either a parsed token or plain text.
                    try
                    {
                        dto.Checks = JToken.Parse(checksRaw);
                    }
                    catch
                    {
                        dto.Checks = checksRaw;
                    }
                }

                // Uses the same row selection as the checks query, run as a separate statement for
                // the action_checks column.
                const string actionChecksQuery = @"
                    SELECT action_checks
                    FROM r8_checks
                    WHERE r8_id = @R8Id
                      AND status = @Status
                    ORDER BY id DESC
                    LIMIT 1;";

                var actionChecksRaw = await _conn.QueryFirstOrDefaultAsync<string>(
                    actionChecksQuery,
                    new
                    {
                        R8Id = r8Id,
                        Status = RecordStatus.Active
                    }).ConfigureAwait(false);

                // Parsed the same way as Checks: a JToken when the text is JSON, the raw string
                // otherwise, and left untouched when blank.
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
        /// Returns the ids of active r8 records in the organisation whose category is among
        /// categoryIds; Dapper expands the IN list into one parameter per element.
        /// </summary>
        public async Task<List<int>> GetRecordIdsByCategoryIdsAsync(int orgId, List<int> categoryIds)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                const string query = @"
                    SELECT id
                    FROM r8
                    WHERE organisation_id = @OrgId
                      AND category_id IN @CategoryIds
                      AND status = @Status";

                var ids = await _conn.QueryAsync<int>(query, new
                {
                    OrgId = orgId,
                    CategoryIds = categoryIds,
                    Status = RecordStatus.Active
                }).ConfigureAwait(false);

                return ids.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Reads only the category of an active r8 record into
        /// EntityWorkflowDimensionsDto.CategoryTypeId, so the other properties keep their defaults;
        /// null comes back when the record is missing or inactive.
        /// </summary>
        public async Task<EntityWorkflowDimensionsDto> GetDimensionsDataFromR8ByIdAsync(int orgId, int r8Id)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                const string query = @"
                    SELECT
                        r8.category_id AS CategoryTypeId
                    FROM r8 r8
                    WHERE r8.organisation_id = @OrgId
                      AND r8.id = @R8Id
                      AND r8.status = @Status";

                return await _conn.QueryFirstOrDefaultAsync<EntityWorkflowDimensionsDto>(
                    query,
                    new
                    {
                        OrgId = orgId,
                        R8Id = r8Id,
                        Status = RecordStatus.Active
                    }).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns one page of the organisation's active r8 records, or all of them, with joined
        /// display names and checks columns, plus the total number of matches.
        /// </summary>
        public async Task<R8ListResponseDto> GetAllR8Async(
            int orgId,
            R8FilterParamDto filter)
        {
            bool isOpened = false;

            try
            {
                // A null filter becomes an empty one, which means no paging, sorting by r8.id
                // descending and no filter clauses.
                filter = filter ?? new R8FilterParamDto();

                // The module id found for "R8" feeds the SourceModuleId parameter, which
                // association filters compare against module_record_associations.source_module_id.
                int mimetoModuleId = new TaltetorRepo(_conn)
                    .GetMimetoModuleIdByModuleName("R8");

                // The query text and the parameter set are built separately from the same filter.
                // Every clause appended to the SQL must find its parameter, so both sides test the
                // same conditions.
                bool hasPaging = HasPaging(filter);
                string sortColumn = GetSortColumn(filter);
                string sortOrder = GetSortOrder(filter);
                string query = BuildGetAllQuery(
                    filter,
                    hasPaging,
                    sortColumn,
                    sortOrder);

                isOpened = OpenConnection();

                IEnumerable<R8ResponseDto> rows;
                var totalRecords = 0;

                var parameters = BuildGetAllParameters(orgId, mimetoModuleId, filter);

                // The paged query holds two statements, so QueryMultipleAsync reads the rows first
                // and then the single FOUND_ROWS value, which counts every match while ignoring
                // LIMIT. Example: 45 matches with a limit of 20 give 20 rows and TotalRecords 45.
                if (hasPaging)
                {
                    using (var result = await _conn.QueryMultipleAsync(
                        query,
                        parameters).ConfigureAwait(false))
                    {
                        rows = await result.ReadAsync<R8ResponseDto>()
                            .ConfigureAwait(false);

                        // FOUND_ROWS is cast to SIGNED, read as long, then narrowed to int; an
                        // empty second result gives 0 through FirstOrDefault.
                        totalRecords = Convert.ToInt32(
                            (await result.ReadAsync<long>().ConfigureAwait(false))
                            .ToList()
                            .FirstOrDefault());
                    }
                }
                else
                {
                    // Without paging every match is returned, so the total is simply the row
                    // count.
                    rows = await _conn.QueryAsync<R8ResponseDto>(
                        query,
                        parameters).ConfigureAwait(false);

                    totalRecords = rows.Count();
                }

                return new R8ListResponseDto
                {
                    R8List = rows.ToList(),
                    TotalRecords = totalRecords
                };
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Paging needs both a page number and a positive page limit. A missing number, a missing
        /// limit, or a limit of zero or below means all rows come back, while a page number of zero
        /// still counts as paged.
        /// </summary>
        private static bool HasPaging(R8FilterParamDto filter)
        {
            return filter.PageNumber.HasValue
                && filter.PageLimit.HasValue
                && filter.PageLimit.Value > 0;
        }

        /// <summary>
        /// Maps the first requested sort key, trimmed and lower-cased, to a fixed column
        /// expression. The value is concatenated into the SQL, so only these literal strings ever
        /// reach ORDER BY. Unknown, empty or missing keys fall back to r8.id. Example: " SiteName "
        /// becomes "sitename" and sorts by il.location_name.
        /// </summary>
        private static string GetSortColumn(R8FilterParamDto filter)
        {
            string column = filter.SortingColumn?.FirstOrDefault() ?? string.Empty;

            switch (column.Trim().ToLowerInvariant())
            {
                case "uid":
                    return "r8.uid";
                case "id":
                    return "r8.id";
                case "site":
                case "sitename":
                    return "il.location_name";
                case "category":
                case "categoryname":
                    return "cc.name";
                case "department":
                case "departmentname":
                    return "r8.id";
                case "requestedby":
                case "initiatedby":
                    return "u.display_name";
                case "status":
                    return "r8.r8_state";
                case "createdon":
                    return "r8.created_on";
                case "modifiedon":
                    return "r8.modified_on";
                default:
                    return "r8.id";
            }
        }

        /// <summary>
        /// Only a first SortingOrder entry equal to "asc", in any letter case, gives ASC; anything
        /// else, including a null or empty list, gives DESC.
        /// </summary>
        private static string GetSortOrder(R8FilterParamDto filter)
        {
            if (filter.SortingOrder != null
                && filter.SortingOrder.Any()
                && string.Equals(
                    filter.SortingOrder.FirstOrDefault(),
                    "asc",
                    StringComparison.OrdinalIgnoreCase))
            {
                return "ASC";
            }

            return "DESC";
        }

        /// <summary>
        /// Assembles the list query in order: the SELECT with joins, the filter clauses, ORDER BY,
        /// and, when paging, a LIMIT plus a second count statement.
        /// </summary>
        private static string BuildGetAllQuery(
            R8FilterParamDto filter,
            bool hasPaging,
            string sortColumn,
            string sortOrder)
        {
            StringBuilder query = new StringBuilder();

            // SQL_CALC_FOUND_ROWS makes MySQL remember how many rows the query would return
            // without LIMIT, which the trailing FOUND_ROWS() then reads; the modifier has to sit
            // directly after SELECT.
            query.Append(hasPaging ? "SELECT SQL_CALC_FOUND_ROWS " : "SELECT ");

            // r8_checks is LEFT JOINed on active rows only, so records without checks still
            // appear, with null ActionChecks and ListPageChecks; @Status serves both the join
            // condition and the r8 filter.
            query.Append(@"
                r8.id AS Id,
                r8.uid AS Uid,
                r8.organisation_id AS OrganisationId,
                r8.site_id AS SiteId,
                il.location_name AS SiteName,
                r8.category_id AS CategoryId,
                cc.name AS CategoryName,
                r8.created_by AS InitiatedBy,
                u.display_name AS InitiatedByName,
                r8.r8_state 
                    AS R8StatusName,
                r8.r8_state_type_id 
                    AS R8StatusId,
                r8.created_on AS CreatedOn,
                r8.modified_on AS ModifiedOn,
                r8.created_by AS CreatedBy,
                r8.modified_by AS ModifiedBy,
                r8.status AS Status,
                bmc.action_checks AS ActionChecks,
                bmc.list_page_checks AS ListPageChecks
            FROM r8 r8
            LEFT JOIN incident_locations il ON il.id = r8.site_id
            LEFT JOIN category_configurations cc ON cc.id = r8.category_id
            LEFT JOIN users u ON u.id = r8.created_by
            LEFT JOIN r8_checks bmc
                ON bmc.r8_id = r8.id
                AND bmc.status = @Status
            WHERE r8.organisation_id = @OrgId
              AND r8.status = @Status");

            AppendGetAllFilters(query, filter);

            // sortColumn and sortOrder come only from GetSortColumn and GetSortOrder, which return
            // fixed strings, so no caller text is placed in this clause.
            query.Append(" ORDER BY " + sortColumn + " " + sortOrder);

            if (hasPaging)
            {
                // This is MySQL's LIMIT offset, count form: @PageNumber carries the row offset
                // computed by GetPageOffset, not the page number itself.
                query.Append(" LIMIT @PageNumber, @PageLimit; ");
                query.Append("SELECT CAST(FOUND_ROWS() AS SIGNED);");
            }

            return query.ToString();
        }

        /// <summary>
        /// Appends one AND clause for each filter that holds values; empty lists, unset dates and
        /// blank search text add nothing and so do not restrict results.
        /// </summary>
        private static void AppendGetAllFilters(
            StringBuilder query,
            R8FilterParamDto filter)
        {
            if (filter.SiteIds != null && filter.SiteIds.Any())
            {
                query.Append(" AND r8.site_id IN @SiteIds");
            }

            if (filter.InitiatedBy != null && filter.InitiatedBy.Any())
            {
                query.Append(" AND r8.created_by IN @InitiatedBy");
            }

            if (filter.R8StatusId != null && filter.R8StatusId.Any())
            {
                query.Append(" AND r8.r8_state_type_id IN @R8StatusIds");
            }

            if (filter.CategoryIds != null && filter.CategoryIds.Any())
            {
                query.Append(" AND r8.category_id IN @CategoryIds");
            }

            // DATE() on both sides compares calendar days only, so a ToDate carrying a time of day
            // still includes every record created later on that same day.
            if (filter.FromDate.HasValue)
            {
                query.Append(" AND DATE(r8.created_on) >= DATE(@FromDate)");
            }

            if (filter.ToDate.HasValue)
            {
                query.Append(" AND DATE(r8.created_on) <= DATE(@ToDate)");
            }

            // One term is matched with LIKE against the uid, site, category, creator name, state
            // text and both formatted dates; the wildcards are added in BuildGetAllParameters.
            // DATE_FORMAT with '%d-%b-%Y' renders dates as day, abbreviated month name and
            // four-digit year, so searches can match that text.
            if (!string.IsNullOrWhiteSpace(filter.SearchTerm))
            {
                query.Append(@"
                    AND (
                        r8.uid LIKE @SearchTerm
                        OR il.location_name LIKE @SearchTerm
                        OR cc.name LIKE @SearchTerm
                        OR u.display_name LIKE @SearchTerm
                        OR r8.r8_state LIKE @SearchTerm
                        OR DATE_FORMAT(r8.created_on, '%d-%b-%Y') LIKE @SearchTerm
                        OR DATE_FORMAT(r8.modified_on, '%d-%b-%Y') LIKE @SearchTerm    
                    )");
            }

            // The pending clause applies only when ShowPendingWithMe is set and ids were supplied;
            // with the flag set but no ids, no restriction is added at all.
            if (filter.ShowPendingWithMe && filter.PendingWithMeIds != null && filter.PendingWithMeIds.Any())
            {
                query.Append(" AND r8.id IN @PendingWithMeIds");
            }

            AppendAssociationFilters(query, filter.AssociationFilters);
        }

        /// <summary>
        /// Adds one EXISTS clause for each association filter that lists target record ids. Each
        /// clause requires an active, primary association from this r8 record to one of those
        /// records in the target module. Entries without ids are skipped.
        /// </summary>
        private static void AppendAssociationFilters(
            StringBuilder query,
            List<ModuleAssociationFilterDto> associationFilters)
        {
            if (associationFilters == null || !associationFilters.Any())
            {
                return;
            }

            for (int i = 0; i < associationFilters.Count; i++)
            {
                ModuleAssociationFilterDto association = associationFilters[i];

                if (association.TargetRecordIds != null && association.TargetRecordIds.Any())
                {
                    // The loop index becomes the parameter suffix, so several EXISTS clauses get
                    // distinct names; BuildGetAllParameters uses the same index and the same skip
                    // rule. Example: filters [A without ids, B with ids 5 and 7] produce only
                    // TargetModuleId_1 and TargetRecordIds_1 on both sides.
                    query.Append($@"
                    AND EXISTS (
                        SELECT 1
                        FROM module_record_associations mra
                        INNER JOIN org_module_association_configs omac
                            ON mra.association_config_id = omac.id
                        WHERE mra.source_record_id = r8.id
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
        /// Creates the parameter set that matches the placeholders BuildGetAllQuery may emit for
        /// the same filter.
        /// </summary>
        private static DynamicParameters BuildGetAllParameters(
            int orgId,
            int sourceModuleId,
            R8FilterParamDto filter)
        {
            // The offset exists only when paging applies; otherwise PageNumber is bound as null,
            // and the LIMIT clause that would use it is absent from the SQL.
            int? pageOffset = HasPaging(filter)
                ? (int?)GetPageOffset(
                    filter.PageNumber.Value,
                    filter.PageLimit.Value)
                : null;

            var parameters = new DynamicParameters();

            parameters.Add("OrgId", orgId);
            parameters.Add("Status", RecordStatus.Active);
            // List parameters are always added, with empty lists in place of null, even when their
            // clause was not appended to the query.
            parameters.Add("SiteIds", filter.SiteIds ?? new List<int>());
            parameters.Add("InitiatedBy", filter.InitiatedBy ?? new List<int>());
            parameters.Add("CategoryIds", filter.CategoryIds ?? new List<int>());
            parameters.Add("R8StatusIds", filter.R8StatusId ?? new List<int>());
            parameters.Add("FromDate", filter.FromDate);
            parameters.Add("ToDate", filter.ToDate);
            // A null or blank term becomes "%%" here, but the LIKE clause is only appended for a
            // non-blank term. Example: " pump " becomes "%pump%", matching the word anywhere in
            // each text.
            parameters.Add("SearchTerm", "%" + filter.SearchTerm?.Trim() + "%");
            parameters.Add("PageNumber", pageOffset);
            parameters.Add("PageLimit", filter.PageLimit);
            parameters.Add("SourceModuleId", sourceModuleId);

            if (filter.AssociationFilters != null && filter.AssociationFilters.Any())
            {
                for (int i = 0; i < filter.AssociationFilters.Count; i++)
                {
                    ModuleAssociationFilterDto association = filter.AssociationFilters[i];

                    if (association.TargetRecordIds != null && association.TargetRecordIds.Any())
                    {
                        parameters.Add($"TargetModuleId_{i}", association.TargetModuleId);
                        parameters.Add($"TargetRecordIds_{i}", association.TargetRecordIds);
                    }
                }
            }

            // Added under the same condition that appends the pending clause, so the name is bound
            // exactly when the SQL references it.
            if (filter.ShowPendingWithMe && filter.PendingWithMeIds != null && filter.PendingWithMeIds.Any())
            {
                parameters.Add("PendingWithMeIds", filter.PendingWithMeIds);
            }

            return parameters;
        }

        /// <summary>
        /// Converts a 1-based page number into a row offset, treating zero or negative page numbers
        /// as page 1. Example: page 3 with a limit of 20 gives (3 - 1) * 20 = 40, and page 0 gives
        /// 0.
        /// </summary>
        private static int GetPageOffset(int pageNumber, int pageLimit)
        {
            return (Math.Max(pageNumber, 1) - 1) * pageLimit;
        }

        /// <summary>
        /// Soft-deletes one active r8 record by switching its status to inactive and stamping the
        /// UTC time and user. true means a row changed; false means the record was missing, in
        /// another organisation or already inactive. Its r8_checks rows are not touched here, but
        /// SoftDeleteR8ChecksByR8IdAsync accepts the same transaction.
        /// </summary>
        public async Task<bool> SoftDeleteR8Async(int orgId, int r8Id, int currentUserId, IDbTransaction tx = null)
        {
            bool isOpened = false;

            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                const string query = @"
                    UPDATE r8
                    SET
                        status = @InactiveStatus,
                        modified_on = @UtcNow,
                        modified_by = @CurrentUserId
                    WHERE organisation_id = @OrgId
                      AND id = @R8Id
                      AND status = @ActiveStatus;";

                int rowsAffected = await _conn.ExecuteAsync(query,
                    new
                    {
                        OrgId = orgId,
                        R8Id = r8Id,
                        CurrentUserId = currentUserId,
                        UtcNow = DateTime.UtcNow,
                        ActiveStatus = RecordStatus.Active,
                        InactiveStatus = RecordStatus.Inactive
                    }, tx).ConfigureAwait(false);

                return rowsAffected > 0;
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
        /// Reads the checks, action_checks and list_page_checks of an active r8_checks row for the
        /// r8, or null when none exists; the other properties, TransitionHistory included, are not
        /// selected and keep their defaults.
        /// </summary>
        public async Task<R8ChecksDbo> GetR8ChecksAsync(int r8Id)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                var parameters = new
                {
                    R8Id = r8Id,
                    Status = RecordStatus.Active
                };
                const string query = @"
            SELECT checks AS Checks, 
                action_checks AS ActionChecks, 
                list_page_checks AS ListPageChecks
            FROM r8_checks
            WHERE r8_id = @R8Id AND status = @Status
            LIMIT 1;
        ";
                return await _conn.QueryFirstOrDefaultAsync<R8ChecksDbo>(query, parameters)
                    .ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the transition_history text of an active r8_checks row for the r8; null comes
        /// back both when no active row exists and when the column itself is null.
        /// </summary>
        public async Task<string> GetR8TransitionHistoryAsync(int r8Id)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                var parameters = new
                {
                    R8Id = r8Id,
                    Status = RecordStatus.Active
                };

                const string query = @"
            SELECT transition_history AS TransitionHistory
            FROM r8_checks
            WHERE r8_id = @R8Id AND status = @Status
            LIMIT 1;
        ";

                return await _conn.QueryFirstOrDefaultAsync<string>(query, parameters)
                    .ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Unlike the other methods this runs synchronously. It hands the r8 table, its checks
        /// table and the relevant column names to PendingWithMeQueryHelper and returns the entity
        /// ids that helper computes for the organisation, module and user.
        /// </summary>
        public List<int> GetPendingWithMeR8Ids(int orgId, int moduleId, int currentUserId)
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
                    "r8",
                    "r8_checks",
                    "r8_id",
                    "r8_state",
                    "r8_state_type_id",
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

/*
 * Reads and writes PMC V2 records in MySQL through Dapper. It covers the pmc_v2 header rows, the
 * pmc_checks_v2 rows that hold serialized checks and transition history, and category lookups in
 * category_configurations. Almost every query is limited to active rows and most to one
 * organisation, and deletes only flip status to inactive. Write methods take an optional
 * transaction, so a caller can change a record and its checks together; when one is given, the
 * method leaves the connection alone. The list query is built from a filter object by separate
 * SQL-text and parameter builders, which must agree on which optional clauses and parameter names
 * appear.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Dapper;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.PmcV2;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
using Newtonsoft.Json.Linq;
using MySql.Data.MySqlClient;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// Each public method is a self-contained unit of work on the inherited _conn. It opens the
    /// connection unless a caller's transaction is in play, and in a finally block hands the flag
    /// from OpenConnection back to CloseConnection, so a throwing query still goes through the same
    /// closing step.
    /// </summary>
    public class PmcV2Repo : BaseRepo
    {
        /// <summary>
        /// Builds the repository from a connection string; the overload below takes an existing
        /// MySqlConnection instead, and both pass their argument straight to BaseRepo.
        /// </summary>
        public PmcV2Repo(string connectionString) : base(connectionString)
        {
        }

        public PmcV2Repo(MySqlConnection conn) : base(conn)
        {
        }

        public async Task<bool> IsValidPmcCategoryIdAsync(int orgId, int categoryId, int moduleId)
        {
            // Ids of zero or below can never be valid, so they return false without opening the
            // connection or running the query.
            if (categoryId <= 0)
            {
                return false;
            }

            var isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // A category only counts when it belongs to the same organisation and module and
                // is still active, so an id from another organisation or a retired category gives
                // a count of 0 and false.
                var query = @"
                    SELECT COUNT(1)
                    FROM category_configurations
                    WHERE organisation_id = @OrgId
                      AND status = @Status
                      AND module_id = @ModuleId
                      AND id = @CategoryId;";

                var param = new { OrgId = orgId, CategoryId = categoryId, Status = RecordStatus.Active, ModuleId = moduleId };
                var count = await _conn.ExecuteScalarAsync<int>(query, param).ConfigureAwait(false);
                return count > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public async Task<string?> GetPmcCategoryShortCodeByIdAsync(int orgId, int categoryId, int moduleId)
        {
            var isOpened = false;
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

                // Returns null when no active category matches the id, organisation and module;
                // LIMIT 1 keeps the read to a single row.
                return await _conn.QueryFirstOrDefaultAsync<string>(query, new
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

        public async Task<List<string>> GetExistingPmcV2UidsAsync(int orgId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // There is no status filter here, so uids of soft-deleted records are returned
                // too, and the whole set for the organisation is materialised into a list.
                var query = @"
                    SELECT uid
                    FROM pmc_v2
                    WHERE organisation_id = @OrgId;";

                var uids = await _conn.QueryAsync<string>(query, new { OrgId = orgId }).ConfigureAwait(false);
                return uids.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public async Task<int> InsertPmcV2Async(PmcV2Dbo pmc, IDbTransaction? tx = null)
        {
            var isOpened = false;
            try
            {
                // With a caller-supplied transaction the connection stays under the caller's
                // control, so it is neither opened here nor closed in finally; every method taking
                // tx follows the same pattern.
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                // The id column is left to the database. The trailing SELECT LAST_INSERT_ID() runs
                // in the same command on the same connection, so ExecuteScalarAsync returns the
                // newly generated id as the method's result.
                var query = @"
                    INSERT INTO pmc_v2
                        (uid, organisation_id, site_id, category_id, due_date,
                         pmc_state,
                         pmc_state_type_id, created_on, modified_on,
                         created_by, modified_by, status)
                    VALUES
                        (@Uid, @OrganisationId, @SiteId, @CategoryId, @DueDate,
                         @PmcState,
                         @PmcStateTypeId, @CreatedOn, @ModifiedOn,
                         @CreatedBy, @ModifiedBy, @Status);
                    SELECT LAST_INSERT_ID();";

                // Dapper binds each @ name to the PmcV2Dbo property of the same name, so renaming
                // a property breaks the matching placeholder.
                return await _conn.ExecuteScalarAsync<int>(query, pmc, tx).ConfigureAwait(false);
            }
            finally
            {
                if (tx == null)
                {
                    CloseConnection(isOpened);
                }
            }
        }

        public async Task<int> UpdatePmcV2Async(PmcV2Dbo pmc, IDbTransaction? tx = null)
        {
            var isOpened = false;
            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                // Only site, category, due date, state and the modification fields change; uid,
                // organisation, creation fields and status stay as inserted. The WHERE clause ties
                // the row to the organisation and requires it to be active, so an update aimed at
                // a deleted or foreign record affects no rows and returns 0.
                var query = @"
                    UPDATE pmc_v2
                    SET
                        site_id = @SiteId,
                        category_id = @CategoryId,
                        due_date = @DueDate,
                        pmc_state = @PmcState,
                        pmc_state_type_id = @PmcStateTypeId,
                        modified_on = @ModifiedOn,
                        modified_by = @ModifiedBy
                    WHERE organisation_id = @OrganisationId
                      AND id = @Id
                      AND status = @Status;";

                return await _conn.ExecuteAsync(query, pmc, tx).ConfigureAwait(false);
            }
            finally
            {
                if (tx == null)
                {
                    CloseConnection(isOpened);
                }
            }
        }

        public async Task<int> InsertPmcV2ChecksAsync(PmcV2ChecksDbo pmcChecks, IDbTransaction? tx = null)
        {
            var isOpened = false;
            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                // Returns the number of inserted rows, not an id. Checks, action checks and list
                // page checks are stored as whatever text the Dbo carries; GetPmcV2ByIdAsync later
                // tries to parse checks and action checks as JSON.
                var query = @"
                    INSERT INTO pmc_checks_v2
                        (pmc_id, organisation_id, checks, action_checks, list_page_checks,
                         created_on, modified_on, created_by, modified_by, status, transition_history)
                    VALUES
                        (@PmcId, @OrganisationId, @Checks, @ActionChecks, @ListPageChecks,
                         @CreatedOn, @ModifiedOn, @CreatedBy, @ModifiedBy, @Status, @TransitionHistory);";

                return await _conn.ExecuteAsync(query, pmcChecks, tx).ConfigureAwait(false);
            }
            finally
            {
                if (tx == null)
                {
                    CloseConnection(isOpened);
                }
            }
        }

        public async Task<int> SoftDeletePmcV2ChecksByPmcIdAsync(int pmcId, int currentUserId, IDbTransaction? tx = null)
        {
            var isOpened = false;
            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                // Keyed on pmc_id alone, this marks every active checks row of the record inactive
                // in one statement, stamped with the current UTC time and user. The returned count
                // is how many rows changed, which is 0 when none were active.
                var query = @"
                    UPDATE pmc_checks_v2
                    SET
                        status = @InactiveStatus,
                        modified_on = @UtcNow,
                        modified_by = @CurrentUserId
                    WHERE pmc_id = @PmcId
                      AND status = @ActiveStatus;";

                var updatedRows = await _conn.ExecuteAsync(query, new
                {
                    PmcId = pmcId,
                    CurrentUserId = currentUserId,
                    UtcNow = DateTime.UtcNow,
                    ActiveStatus = RecordStatus.Active,
                    InactiveStatus = RecordStatus.Inactive
                }, tx).ConfigureAwait(false);

                return updatedRows;
            }
            finally
            {
                if (tx == null)
                {
                    CloseConnection(isOpened);
                }
            }
        }

        public async Task<int> UpdatePmcV2ChecksAsync(PmcV2ChecksDbo checksDbo, IDbTransaction? tx = null)
        {
            var isOpened = false;
            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                // COALESCE keeps the stored transition_history when the Dbo carries null, so
                // callers can update the checks without resending the history; a non-null value
                // replaces it entirely.
                var query = @"
                    UPDATE pmc_checks_v2
                    SET
                        checks = @Checks,
                        action_checks = @ActionChecks,
                        list_page_checks = @ListPageChecks,
                        transition_history = COALESCE(@TransitionHistory, transition_history),
                        modified_on = @ModifiedOn,
                        modified_by = @ModifiedBy
                    WHERE pmc_id = @PmcId
                      AND organisation_id = @OrganisationId
                      AND status = @Status;";

                // The parameters are listed one by one so that Status is pinned to Active for the
                // WHERE clause instead of being taken from the Dbo. Only the active checks row of
                // this record within the organisation is updated.
                var updatedRows = await _conn.ExecuteAsync(query, new
                {
                    checksDbo.Checks,
                    checksDbo.ActionChecks,
                    checksDbo.ListPageChecks,
                    checksDbo.ModifiedOn,
                    checksDbo.ModifiedBy,
                    checksDbo.PmcId,
                    checksDbo.OrganisationId,
                    Status = RecordStatus.Active,
                    checksDbo.TransitionHistory
                }, tx).ConfigureAwait(false);

                return updatedRows;
            }
            finally
            {
                if (tx == null)
                {
                    CloseConnection(isOpened);
                }
            }
        }

        public async Task<PmcV2Dbo?> GetPmcV2RecordByIdAsync(int orgId, int pmcId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // Column aliases map the snake_case columns to PmcV2Dbo property names so Dapper
                // can fill the object. Null comes back when the record is missing, inactive or
                // belongs to another organisation.
                var query = @"
                    SELECT
                        id AS Id,
                        uid AS Uid,
                        organisation_id AS OrganisationId,
                        site_id AS SiteId,
                        category_id AS CategoryId,
                        due_date AS DueDate,
                        pmc_state AS PmcState,
                        pmc_state_type_id AS PmcStateTypeId,
                        created_on AS CreatedOn,
                        modified_on AS ModifiedOn,
                        created_by AS CreatedBy,
                        modified_by AS ModifiedBy,
                        status AS Status
                    FROM pmc_v2
                    WHERE organisation_id = @OrgId
                      AND id = @PmcId
                      AND status = @Status
                    LIMIT 1;";

                return await _conn.QueryFirstOrDefaultAsync<PmcV2Dbo>(query, new
                {
                    OrgId = orgId,
                    PmcId = pmcId,
                    Status = RecordStatus.Active
                }).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public async Task<PmcV2ResponseDto?> GetPmcV2ByIdAsync(int orgId, int pmcId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // The LEFT JOINs keep the record even when its site, category or creating-user row
                // is missing, leaving SiteName, CategoryName or InitiatedByName null. created_by
                // is returned both as InitiatedBy and as CreatedBy.
                var query = @"
                    SELECT
                        pmc.id AS Id,
                        pmc.uid AS Uid,
                        pmc.organisation_id AS OrganisationId,
                        pmc.site_id AS SiteId,
                        il.location_name AS SiteName,
                        pmc.category_id AS CategoryId,
                        cc.name AS CategoryName,
                        pmc.created_by AS InitiatedBy,
                        u.display_name AS InitiatedByName,
                        pmc.due_date AS DueDate,
                        pmc.pmc_state AS PmcStatusName,
                        pmc.pmc_state_type_id AS PmcStatusId,
                        pmc.created_on AS CreatedOn,
                        pmc.modified_on AS ModifiedOn,
                        pmc.created_by AS CreatedBy,
                        pmc.modified_by AS ModifiedBy,
                        pmc.status AS Status
                    FROM pmc_v2 pmc
                    LEFT JOIN incident_locations il ON il.id = pmc.site_id
                    LEFT JOIN category_configurations cc ON cc.id = pmc.category_id
                    LEFT JOIN users u ON u.id = pmc.created_by
                    WHERE pmc.organisation_id = @OrgId
                      AND pmc.id = @PmcId
                      AND pmc.status = @Status
                    LIMIT 1;";

                var dto = await _conn.QueryFirstOrDefaultAsync<PmcV2ResponseDto>(query, new
                {
                    OrgId = orgId,
                    PmcId = pmcId,
                    Status = RecordStatus.Active
                }).ConfigureAwait(false);

                // Stops before the checks queries when the header is missing, inactive or outside
                // the organisation, so no checks are loaded for it.
                if (dto == null)
                {
                    return null;
                }

                // When more than one active checks row exists, ORDER BY id DESC picks the most
                // recently inserted one.
                var checksQuery = @"
                    SELECT checks
                    FROM pmc_checks_v2
                    WHERE pmc_id = @PmcId
                      AND status = @Status
                    ORDER BY id DESC
                    LIMIT 1;";

                var serializedChecks = await _conn.QueryFirstOrDefaultAsync<string?>(checksQuery, new
                {
                    PmcId = pmcId,
                    Status = RecordStatus.Active
                }).ConfigureAwait(false);

                // Null or blank text leaves Checks unset. Text that parses as JSON becomes a
                // JToken; anything else is stored as the raw string, so consumers may get either a
                // token or plain text, and no parse error escapes.
                if (!string.IsNullOrWhiteSpace(serializedChecks))
                {
                    try
                    {
                        dto.Checks = JToken.Parse(serializedChecks);
                    }
                    catch
                    {
                        dto.Checks = serializedChecks;
                    }
                }

                // Read as a second single-column query with the same newest-active-row rule as
                // checks, then given the same parse-or-keep-text handling.
                var actionChecksQuery = @"
                    SELECT action_checks
                    FROM pmc_checks_v2
                    WHERE pmc_id = @PmcId
                      AND status = @Status
                    ORDER BY id DESC
                    LIMIT 1;";

                var serializedActionChecks = await _conn.QueryFirstOrDefaultAsync<string?>(actionChecksQuery, new
                {
                    PmcId = pmcId,
                    Status = RecordStatus.Active
                }).ConfigureAwait(false);

                if (!string.IsNullOrWhiteSpace(serializedActionChecks))
                {
                    try
                    {
                        dto.ActionChecks = JToken.Parse(serializedActionChecks);
                    }
                    catch
                    {
                        dto.ActionChecks = serializedActionChecks;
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
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // Dapper expands @CategoryIds into one placeholder per list element, so a list of
                // three ids becomes an IN clause of three values. Only active records of the
                // organisation are returned.
                const string sql = @"
                    SELECT id
                    FROM pmc_v2
                    WHERE organisation_id = @OrgId
                      AND category_id IN @CategoryIds
                      AND status = @Status";

                var ids = await _conn.QueryAsync<int>(sql, new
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

        public async Task<EntityWorkflowDimensionsDto?> GetDimensionsDataFromPmcV2ByIdAsync(int orgId, int pmcId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // Only the category is read, aliased to CategoryTypeId so Dapper fills that
                // property of the dimensions DTO. Its other members keep their defaults, and the
                // result is null when no active record matches.
                const string query = @"
                    SELECT
                        pmc.category_id AS CategoryTypeId
                    FROM pmc_v2 pmc
                    WHERE pmc.organisation_id = @OrgId
                      AND pmc.id = @PmcId
                      AND pmc.status = @Status";

                var dto = await _conn.QueryFirstOrDefaultAsync<EntityWorkflowDimensionsDto>
                (
                    query,
                    new
                    {
                        OrgId = orgId,
                        PmcId = pmcId,
                        Status = RecordStatus.Active
                    }
                ).ConfigureAwait(false);

                return dto;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public async Task<PmcV2ListResponseDto> GetAllPmcV2Async(int orgId, PmcV2FilterParamDto filter)
        {
            var isOpened = false;
            try
            {
                // A null filter is replaced with a default one, so every later helper can read its
                // members without null checks.
                filter ??= new PmcV2FilterParamDto();
                // The source module id is resolved through TaltetorRepo on the same connection,
                // before this method opens it. It is bound as @SourceModuleId, which only the
                // association filter subqueries read.
                var sourceModuleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("PMC V2");
                var hasPaging = HasPaging(filter);
                var sortColumn = GetSortColumn(filter);
                var sortOrder = GetSortOrder(filter);
                // The SQL text is built before the parameters; both come from the same filter and
                // must agree on which optional clauses and parameter names appear.
                var query = BuildGetAllQuery(filter, hasPaging, sortColumn, sortOrder);

                isOpened = OpenConnection();

                IEnumerable<PmcV2ResponseDto> rows;
                var recordsTotal = 0;
                var parameters = BuildGetAllParameters(orgId, sourceModuleId, filter);

                // With paging, the command holds two statements: the page of rows, then the
                // FOUND_ROWS count, which must be read in that order from the same reader. For
                // example, 45 matching rows with page 3 and limit 20 give 5 rows and a
                // TotalRecords of 45.
                if (hasPaging)
                {
                    using var result = await _conn.QueryMultipleAsync(query, parameters).ConfigureAwait(false);
                    rows = await result.ReadAsync<PmcV2ResponseDto>().ConfigureAwait(false);
                    recordsTotal = Convert.ToInt32((await result.ReadAsync<long>().ConfigureAwait(false)).ToList().FirstOrDefault());
                }
                else
                {
                    // Without paging every matching row comes back, so the total is simply their
                    // count.
                    rows = await _conn.QueryAsync<PmcV2ResponseDto>(query, parameters).ConfigureAwait(false);
                    recordsTotal = rows.Count();
                }

                return new PmcV2ListResponseDto
                {
                    PmcList = rows.ToList(),
                    TotalRecords = recordsTotal,
                };
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        private static bool HasPaging(PmcV2FilterParamDto filter)
        {
            // Paging needs both numbers and a positive limit; a limit of 0 or a missing page
            // number returns the full list instead.
            return filter.PageNumber.HasValue && filter.PageLimit.HasValue && filter.PageLimit.Value > 0;
        }

        private static string GetSortColumn(PmcV2FilterParamDto filter)
        {
            // Only the first sorting column is used, trimmed and lowercased, so " SiteName " maps
            // to il.location_name. Unknown or missing names fall back to pmc.id. The result is
            // always one of the fixed expressions listed and never caller text, which is what lets
            // BuildGetAllQuery concatenate it into ORDER BY.
            return (filter.SortingColumn?.FirstOrDefault() ?? string.Empty).Trim().ToLowerInvariant() switch
            {
                "uid" => "pmc.uid",
                "id" => "pmc.id",
                "site" or "sitename" => "il.location_name",
                "category" or "categoryname" => "cc.name",
                "department" or "departmentname" => "pmc.id",
                "requestedby" or "initiatedby" => "u.display_name",
                "status" => "pmc.pmc_state",
                "duedate" => "pmc.due_date",
                "createdon" => "pmc.created_on",
                _ => "pmc.id"
            };
        }

        private static string GetSortOrder(PmcV2FilterParamDto filter)
        {
            // Only a first entry equal to asc, in any letter case, gives ASC; null, empty or any
            // other value gives DESC.
            return filter.SortingOrder?.FirstOrDefault()?.Equals("asc", StringComparison.OrdinalIgnoreCase) == true
                ? "ASC"
                : "DESC";
        }

        private static string BuildGetAllQuery(
            PmcV2FilterParamDto filter,
            bool hasPaging,
            string sortColumn,
            string sortOrder
        )
        {
            var query = new StringBuilder();
            // SQL_CALC_FOUND_ROWS is added only for paged queries, where it lets the trailing
            // FOUND_ROWS() report how many rows matched before LIMIT.
            query.Append(hasPaging ? "SELECT SQL_CALC_FOUND_ROWS " : "SELECT ");
            // The checks table is joined on its active rows so list entries carry ActionChecks and
            // ListPageChecks, and the single @Status value serves both that join and the header
            // filter.
            query.Append(@"
                pmc.id AS Id,
                pmc.uid AS Uid,
                pmc.organisation_id AS OrganisationId,
                pmc.site_id AS SiteId,
                il.location_name AS SiteName,
                pmc.category_id AS CategoryId,
                cc.name AS CategoryName,
                pmc.created_by AS InitiatedBy,
                u.display_name AS InitiatedByName,
                pmc.due_date AS DueDate,
                pmc.pmc_state AS PmcStatusName,
                pmc.pmc_state_type_id AS PmcStatusId,
                pmc.created_on AS CreatedOn,
                pmc.modified_on AS ModifiedOn,
                pmc.created_by AS CreatedBy,
                pmc.modified_by AS ModifiedBy,
                pmc.status AS Status,
                pc.action_checks AS ActionChecks,
                pc.list_page_checks AS ListPageChecks
            FROM pmc_v2 pmc
            LEFT JOIN incident_locations il ON il.id = pmc.site_id
            LEFT JOIN category_configurations cc ON cc.id = pmc.category_id
            LEFT JOIN users u ON u.id = pmc.created_by
            LEFT JOIN pmc_checks_v2 pc
                ON pc.pmc_id = pmc.id
                AND pc.status = @Status
            WHERE pmc.organisation_id = @OrgId
              AND pmc.status = @Status");

            // Filters go after the base WHERE and before ORDER BY, because each one starts with
            // AND.
            AppendGetAllFilters(query, filter);
            // Both parts are concatenated rather than bound, because MySQL cannot take a column
            // name or direction as a parameter.
            query.Append(" ORDER BY " + sortColumn + " " + sortOrder);

            if (hasPaging)
            {
                // @PageNumber holds the row offset from GetPageOffset, not the page number,
                // because MySQL LIMIT takes the offset first and then the count.
                query.Append(" LIMIT @PageNumber, @PageLimit; ");
                // CAST to SIGNED gives an integer that GetAllPmcV2Async reads as long and converts
                // to int.
                query.Append("SELECT CAST(FOUND_ROWS() AS SIGNED);");
            }

            return query.ToString();
        }

        private static void AppendGetAllFilters(StringBuilder query, PmcV2FilterParamDto filter)
        {
            // Each list filter is appended only when its list has entries, so an empty list means
            // no restriction rather than matching nothing. For PmcStateTypeId and CategoryId the
            // SQL names differ from the filter members, and BuildGetAllParameters binds them under
            // the SQL names.
            if (filter.SiteIds != null && filter.SiteIds.Any())
            {
                query.Append(" AND pmc.site_id IN @SiteIds");
            }

            if (filter.InitiatedBy != null && filter.InitiatedBy.Any())
            {
                query.Append(" AND pmc.created_by IN @InitiatedBy");
            }

            if (filter.PmcStateTypeId != null && filter.PmcStateTypeId.Any())
            {
                query.Append(" AND pmc.pmc_state_type_id IN @PmcStatusIds");
            }

            if (filter.CategoryId != null && filter.CategoryId.Any())
            {
                query.Append(" AND pmc.category_id IN @CategoryIds");
            }

            // DATE() on both sides compares whole days, so both bounds are inclusive: a ToDate
            // with any time of day still keeps records created later that same day.
            if (filter.FromDate.HasValue)
            {
                query.Append(" AND DATE(pmc.created_on) >= DATE(@FromDate)");
            }

            if (filter.ToDate.HasValue)
            {
                query.Append(" AND DATE(pmc.created_on) <= DATE(@ToDate)");
            }

            // The term is bound as %term% after trimming, so it matches anywhere in the uid, site,
            // category, user or state text. It also matches the created or modified dates
            // formatted as day, abbreviated month name and four-digit year.
            if (!string.IsNullOrWhiteSpace(filter.SearchTerm))
            {
                query.Append(@"
                    AND (
                        pmc.uid LIKE @SearchTerm
                        OR il.location_name LIKE @SearchTerm
                        OR cc.name LIKE @SearchTerm
                        OR u.display_name LIKE @SearchTerm
                        OR pmc.pmc_state LIKE @SearchTerm
                        OR DATE_FORMAT(pmc.created_on, '%d-%b-%Y') LIKE @SearchTerm
                        OR DATE_FORMAT(pmc.modified_on, '%d-%b-%Y') LIKE @SearchTerm
                    )");
            }

            if (filter.ShowPendingWithMe)
            {
                // When ShowPendingWithMe is true and pending-with-me IDs are provided,
                // filter records to only those pending record IDs
                // When true but no pending-with-me IDs, return empty result
                if (filter.PendingWithMeIds != null && filter.PendingWithMeIds.Any())
                {
                    query.Append(" AND pmc.id IN @PendingWithMeIds");
                }
                else
                {
                    // 1=0 keeps the statement valid while matching nothing, so a paged query also
                    // reports a FOUND_ROWS total of 0.
                    query.Append(" AND 1=0");
                }
            }

            AppendAssociationFilters(query, filter.AssociationFilters);
        }

        private static void AppendAssociationFilters(
            StringBuilder query,
            List<ModuleAssociationFilterDto>? associationFilters)
        {
            // A null or empty list adds no clause.
            if (associationFilters == null || !associationFilters.Any())
            {
                return;
            }

            for (var index = 0; index < associationFilters.Count; index++)
            {
                var filter = associationFilters[index];
                // Filters without target ids are skipped. BuildGetAllParameters skips the same
                // entries by the same index, so every appended clause has its suffixed parameters
                // bound.
                if (filter.TargetRecordIds == null || !filter.TargetRecordIds.Any())
                {
                    continue;
                }

                // The index suffix keeps parameter names distinct per filter: for filters [A with
                // no ids, B with ids], only the _1 clause and parameters appear. Each clause keeps
                // records with an active association to one of the target ids in the target
                // module, through an active config flagged as primary. Several filters are joined
                // with AND, so a record must satisfy all of them.
                query.Append($@"
                    AND EXISTS (
                        SELECT 1
                        FROM module_record_associations mra
                        INNER JOIN org_module_association_configs omac
                            ON mra.association_config_id = omac.id
                        WHERE mra.source_record_id = pmc.id
                          AND mra.source_module_id = @SourceModuleId
                          AND mra.target_module_id = @TargetModuleId_{index}
                          AND mra.target_record_id IN @TargetRecordIds_{index}
                          AND mra.status = @Status
                          AND omac.is_primary_association = 1
                          AND omac.status = @Status
                    )");
            }
        }

        private static DynamicParameters BuildGetAllParameters(int orgId, int sourceModuleId, PmcV2FilterParamDto filter)
        {
            var pageNumber = filter.PageNumber;
            var pageLimit = filter.PageLimit;
            // The offset is computed only when paging applies, and null is bound otherwise; the
            // unpaged query never references it. The null-forgiving operators rely on HasPaging
            // having checked both values.
            var pageOffset = HasPaging(filter) ? GetPageOffset(pageNumber!.Value, pageLimit!.Value) : (int?)null;

            var parameters = new DynamicParameters();
            parameters.Add("OrgId", orgId);
            parameters.Add("Status", RecordStatus.Active);
            // Null lists are replaced with empty ones so every name can be bound even when its IN
            // clause was not appended.
            parameters.Add("SiteIds", filter.SiteIds ?? new List<int>());
            parameters.Add("InitiatedBy", filter.InitiatedBy ?? new List<int>());
            parameters.Add("CategoryIds", filter.CategoryId ?? new List<int>());
            parameters.Add("PmcStatusIds", filter.PmcStateTypeId ?? new List<int>());
            parameters.Add("FromDate", filter.FromDate);
            parameters.Add("ToDate", filter.ToDate);
            // A null SearchTerm yields %%, which is bound but unused, since the search clause is
            // only appended for non-blank terms.
            parameters.Add("SearchTerm", "%" + filter.SearchTerm?.Trim() + "%");
            parameters.Add("PageNumber", pageOffset);
            parameters.Add("PageLimit", pageLimit);
            parameters.Add("SourceModuleId", sourceModuleId);

            // This is the same condition as in AppendGetAllFilters, so @PendingWithMeIds is bound
            // exactly when its IN clause exists.
            if (filter.ShowPendingWithMe && filter.PendingWithMeIds != null && filter.PendingWithMeIds.Any())
            {
                parameters.Add("PendingWithMeIds", filter.PendingWithMeIds);
            }

            if (filter.AssociationFilters != null && filter.AssociationFilters.Any())
            {
                for (var index = 0; index < filter.AssociationFilters.Count; index++)
                {
                    var associationFilter = filter.AssociationFilters[index];
                    if (associationFilter.TargetRecordIds == null || !associationFilter.TargetRecordIds.Any())
                    {
                        continue;
                    }

                    parameters.Add($"TargetModuleId_{index}", associationFilter.TargetModuleId);
                    parameters.Add($"TargetRecordIds_{index}", associationFilter.TargetRecordIds);
                }
            }

            return parameters;
        }

        private static int GetPageOffset(int pageNumber, int pageLimit)
        {
            // Pages count from 1, and anything lower is treated as page 1. Page 3 with limit 20
            // gives (3 - 1) * 20 = 40, which returns rows 41 to 60, while page 0 or -2 gives
            // offset 0.
            var normalizedPageNumber = Math.Max(pageNumber, 1);
            return (normalizedPageNumber - 1) * pageLimit;
        }

        public async Task<bool> SoftDeletePmcV2ByIdAsync(int orgId, int pmcId, int currentUserId, IDbTransaction? tx = null)
        {
            var isOpened = false;
            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                // The row stays but is marked inactive, with the modifying user and UTC time.
                // Because of the active-status condition, a second call on the same record changes
                // nothing and returns false. Checks rows are not touched here;
                // SoftDeletePmcV2ChecksByPmcIdAsync handles them, and passing the same tx to both
                // keeps the two together.
                var query = @"
                    UPDATE pmc_v2
                    SET
                        status = @InactiveStatus,
                        modified_on = @UtcNow,
                        modified_by = @CurrentUserId
                    WHERE organisation_id = @OrgId
                      AND id = @PmcId
                      AND status = @ActiveStatus;";

                var updatedRows = await _conn.ExecuteAsync(query, new
                {
                    OrgId = orgId,
                    PmcId = pmcId,
                    CurrentUserId = currentUserId,
                    UtcNow = DateTime.UtcNow,
                    ActiveStatus = RecordStatus.Active,
                    InactiveStatus = RecordStatus.Inactive
                }, tx).ConfigureAwait(false);

                return updatedRows > 0;
            }
            finally
            {
                if (tx == null)
                {
                    CloseConnection(isOpened);
                }
            }
        }

        public async Task<PmcV2ChecksDbo?> GetPmcChecksAsync(int pmcId)
        {
            var isOpened = false;

            try
            {
                isOpened = OpenConnection();

                // Keyed on pmc_id alone, this returns the checks, action checks and list page
                // checks of an active row as a Dbo, or null when the record has no active checks
                // row.
                const string query = @"
            SELECT checks AS Checks, action_checks AS ActionChecks, list_page_checks AS ListPageChecks
            FROM pmc_checks_v2
            WHERE pmc_id = @PmcId AND status = @Status
            LIMIT 1;
        ";

                var param = new
                {
                    PmcId = pmcId,
                    Status = RecordStatus.Active
                };

                return await _conn
                    .QueryFirstOrDefaultAsync<PmcV2ChecksDbo?>(query, param)
                    .ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public async Task<string?> GetPmcTransitionHistoryAsync(int pmcId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // Returns null both when no active checks row exists and when its
                // transition_history is null, so the two cases look the same to the caller.
                const string query = @"
            SELECT transition_history AS TransitionHistory
            FROM pmc_checks_v2
            WHERE pmc_id = @PmcId AND status = @Status
            LIMIT 1;
        ";

                var param = new
                {
                    PmcId = pmcId,
                    Status = RecordStatus.Active
                };

                return await _conn
                    .QueryFirstOrDefaultAsync<string?>(query, param)
                    .ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Unlike the rest of the class this call is synchronous. It passes the PMC table and
        /// column names to PendingWithMeQueryHelper along with the connection opened here, and
        /// returns the id list the helper produces.
        /// </summary>
        public List<int> GetPendingWithMePmcIds(int orgId, int moduleId, int currentUserId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();

                return Helpers.PendingWithMeQueryHelper.GetPendingWithMeEntityIds(
                    _conn,
                    orgId,
                    moduleId,
                    currentUserId,
                    "pmc_v2",
                    "pmc_checks_v2",
                    "pmc_id",
                    "pmc_state",
                    "pmc_state_type_id",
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

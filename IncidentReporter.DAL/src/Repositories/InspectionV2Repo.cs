/*
 * Reads and writes inspection records and their checks rows in MySQL through Dapper. Every query
 * is scoped by organisation or inspection id and by a status column. Soft deletes set that column
 * to inactive instead of removing rows, and almost every read keeps only active rows. Each method
 * opens the connection inherited from BaseRepo, runs its statements and closes the connection in a
 * finally block; methods that take a transaction skip both steps so several writes can share it.
 * The list query is assembled by small static helpers that pick the sort column, append filter
 * clauses and build the matching named parameters, so these must agree on parameter names.
 */
using Dapper;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
using IncidentReporter.DAL.Models.DTOs.InspectionV2;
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
    /// Repository for the inspections_v2 table and its companion inspection_checks_v2 table. The
    /// companion table holds checks, action checks, list-page checks and transition history as JSON
    /// text keyed by inspection_id. It uses the _conn connection and the
    /// OpenConnection/CloseConnection pair from BaseRepo.
    /// </summary>
    public class InspectionV2Repo : BaseRepo
    {
        public InspectionV2Repo(string connectionString) : base(connectionString)
        {
        }

        /// <summary>
        /// Wraps an existing MySqlConnection, so several repositories can work over one connection,
        /// as GetAllInspectionsV2Async does when it builds a TaltetorRepo over _conn.
        /// </summary>
        public InspectionV2Repo(MySqlConnection conn) : base(conn)
        {
        }

        /// <summary>
        /// Returns the name of an inspection status for the organisation, or null when no active
        /// status row has that id; an inactive status is treated the same as a missing one.
        /// </summary>
        public async Task<string> GetInspectionStatusNameAsync(int orgId, int statusId)
        {
            var isOpened = false;
            // The flag returned by OpenConnection is handed back to CloseConnection in the finally
            // block, so the close step runs even when the query throws; the same pattern repeats
            // in every method below.
            try
            {
                isOpened = OpenConnection();

                const string query = @"
                    SELECT name
                    FROM inspection_statuses
                    WHERE organisation_id = @OrgId
                      AND id = @StatusId
                      AND status = @Status
                    LIMIT 1;";

                return await _conn.QueryFirstOrDefaultAsync<string>(query, new
                {
                    OrgId = orgId,
                    StatusId = statusId,
                    Status = RecordStatus.Active
                }).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        public async Task<bool> IsValidInspectionCategoryIdAsync(int orgId, int categoryId, int moduleId)
        {
            // A non-positive id cannot match a row, so it is rejected without a database round
            // trip; for example categoryId 0 returns false at once.
            if (categoryId <= 0)
            {
                return false;
            }

            var isOpened = false;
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

                // COUNT(1) yields 0 or more, and any positive count means the category exists, is
                // active and belongs to both this organisation and this module, so an active
                // category of another module still gives false.
                var count = await _conn.ExecuteScalarAsync<int>(query, new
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
        /// Uses the same filters as IsValidInspectionCategoryIdAsync but returns short_code; the
        /// result is null when the category is missing, inactive or belongs to another module.
        /// </summary>
        public async Task<string> GetInspectionCategoryShortCodeByIdAsync(int orgId, int categoryId, int moduleId)
        {
            var isOpened = false;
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

        public async Task<List<string>> GetExistingInspectionV2UidsAsync(int orgId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // There is no status condition, so uids of soft-deleted inspections are returned
                // too, giving every uid stored for the organisation.
                const string query = @"
                    SELECT uid
                    FROM inspections_v2
                    WHERE organisation_id = @OrgId;";

                var uids = await _conn.QueryAsync<string>(query, new { OrgId = orgId }).ConfigureAwait(false);
                return uids.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Inserts one inspection row and returns its new auto-increment id. Dapper fills each @
        /// name from the InspectionV2Dbo property of the same name, so the caller must set the
        /// audit fields and Status before calling; Id is not read.
        /// </summary>
        public async Task<int> InsertInspectionV2Async(InspectionV2Dbo inspection, IDbTransaction tx = null)
        {
            var isOpened = false;
            try
            {
                // When a transaction is supplied the connection is neither opened nor closed here,
                // leaving its lifetime to whoever began the transaction; tx is passed to Dapper so
                // the statement runs inside that transaction.
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                const string query = @"
                    INSERT INTO inspections_v2
                        (uid, organisation_id, site_id, category_id, due_date,
                         inspection_state,
                         inspection_state_type_id, created_on, modified_on,
                         created_by, modified_by, status)
                    VALUES
                        (@Uid, @OrganisationId, @SiteId, @CategoryId, @DueDate,
                         @InspectionState,
                         @InspectionStateTypeId, @CreatedOn, @ModifiedOn,
                         @CreatedBy, @ModifiedBy, @Status);
                    SELECT LAST_INSERT_ID();";

                // Both statements run as one command on the same connection, and LAST_INSERT_ID()
                // in MySQL is per connection, so the scalar read from the trailing SELECT is the
                // id generated by this insert even when other sessions insert at the same time.
                return await _conn.ExecuteScalarAsync<int>(query, inspection, tx).ConfigureAwait(false);
            }
            finally
            {
                // Mirrors the open guard: when a transaction was passed in, the close step is
                // skipped so the connection under the transaction stays open.
                if (tx == null)
                {
                    CloseConnection(isOpened);
                }
            }
        }

        /// <summary>
        /// Updates the editable columns of one inspection and returns rows affected: 0 when the id
        /// is unknown, belongs to another organisation or is inactive. uid, created_on, created_by
        /// and status are never changed here. The Status property of the passed object feeds the
        /// WHERE clause, so it must hold the active value for a row to match.
        /// </summary>
        public async Task<int> UpdateInspectionV2Async(InspectionV2Dbo inspection, IDbTransaction tx = null)
        {
            var isOpened = false;
            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                const string query = @"
                    UPDATE inspections_v2
                    SET
                        site_id = @SiteId,
                        category_id = @CategoryId,
                        due_date = @DueDate,
                        inspection_state = @InspectionState,
                        inspection_state_type_id = @InspectionStateTypeId,
                        modified_on = @ModifiedOn,
                        modified_by = @ModifiedBy
                    WHERE organisation_id = @OrganisationId
                      AND id = @Id
                      AND status = @Status;";

                return await _conn.ExecuteAsync(query, inspection, tx).ConfigureAwait(false);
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
        /// Adds one checks row for an inspection and returns rows affected, normally 1, not the new
        /// id; the JSON columns are stored as the strings held on the object.
        /// </summary>
        public async Task<int> InsertInspectionV2ChecksAsync(InspectionV2ChecksDbo inspectionChecks, IDbTransaction tx = null)
        {
            var isOpened = false;
            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                const string query = @"
                    INSERT INTO inspection_checks_v2
                        (inspection_id, organisation_id, checks, action_checks, list_page_checks,
                         created_on, modified_on, created_by, modified_by, status, transition_history)
                    VALUES
                        (@InspectionId, @OrganisationId, @Checks, @ActionChecks, @ListPageChecks,
                         @CreatedOn, @ModifiedOn, @CreatedBy, @ModifiedBy, @Status, @TransitionHistory);";

                return await _conn.ExecuteAsync(query, inspectionChecks, tx).ConfigureAwait(false);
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
        /// Marks every active checks row of the inspection inactive, stamping the current UTC time
        /// and the user. It returns how many rows changed, so 0 means none was active. Rows are
        /// matched by inspection_id alone.
        /// </summary>
        public async Task<int> SoftDeleteInspectionV2ChecksByInspectionIdAsync(int inspectionId, int currentUserId, IDbTransaction tx = null)
        {
            var isOpened = false;
            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                const string query = @"
                    UPDATE inspection_checks_v2
                    SET
                        status = @InactiveStatus,
                        modified_on = @UtcNow,
                        modified_by = @CurrentUserId
                    WHERE inspection_id = @InspectionId
                      AND status = @ActiveStatus;";

                // Both status values are bound as parameters, and the WHERE clause on the active
                // value makes a repeat call change nothing.
                var parameters = new
                {
                    InspectionId = inspectionId,
                    CurrentUserId = currentUserId,
                    UtcNow = DateTime.UtcNow,
                    ActiveStatus = RecordStatus.Active,
                    InactiveStatus = RecordStatus.Inactive
                };

                return await _conn.ExecuteAsync(query, parameters, tx).ConfigureAwait(false);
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
        /// Overwrites the three checks JSON columns of the inspection's active checks row, appends
        /// to its transition history and returns rows affected.
        /// </summary>
        public async Task<int> UpdateInspectionV2ChecksAsync(InspectionV2ChecksDbo checksDbo, IDbTransaction tx = null)
        {
            var isOpened = false;
            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                // JSON_MERGE_PRESERVE concatenates arrays, so history grows rather than being
                // replaced: a stored [A] merged with an incoming [B] becomes [A, B]. A NULL or
                // empty stored value is first replaced by [], and a null incoming value also
                // becomes [], so passing no history leaves the stored list unchanged.
                const string query = @"
                    UPDATE inspection_checks_v2
                    SET
                        checks = @Checks,
                        action_checks = @ActionChecks,
                        list_page_checks = @ListPageChecks,
                        transition_history = JSON_MERGE_PRESERVE(COALESCE(NULLIF(transition_history, ''), '[]'), COALESCE(@TransitionHistory, '[]')),
                        modified_on = @ModifiedOn,
                        modified_by = @ModifiedBy
                    WHERE inspection_id = @InspectionId
                      AND organisation_id = @OrganisationId
                      AND status = @Status;";

                // Parameters are projected from the object rather than passing it whole, so Status
                // is forced to the active value whatever the object holds, and CreatedOn and
                // CreatedBy are never sent.
                return await _conn.ExecuteAsync(query, new
                {
                    checksDbo.Checks,
                    checksDbo.ActionChecks,
                    checksDbo.ListPageChecks,
                    checksDbo.ModifiedOn,
                    checksDbo.ModifiedBy,
                    checksDbo.InspectionId,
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
        /// Reads the raw inspections_v2 row. Columns are aliased to the InspectionV2Dbo property
        /// names so Dapper can map them. The result is null when the inspection is absent, in
        /// another organisation or inactive.
        /// </summary>
        public async Task<InspectionV2Dbo?> GetInspectionV2RecordByIdAsync(int orgId, int inspectionId)
        {
            var isOpened = false;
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
                        due_date AS DueDate,
                        inspection_state AS InspectionState,
                        inspection_state_type_id AS InspectionStateTypeId,
                        created_on AS CreatedOn,
                        modified_on AS ModifiedOn,
                        created_by AS CreatedBy,
                        modified_by AS ModifiedBy,
                        status AS Status
                    FROM inspections_v2
                    WHERE organisation_id = @OrgId
                      AND id = @InspectionId
                      AND status = @Status
                    LIMIT 1;";

                return await _conn.QueryFirstOrDefaultAsync<InspectionV2Dbo>(query, new
                {
                    OrgId = orgId,
                    InspectionId = inspectionId,
                    Status = RecordStatus.Active
                }).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Builds the detail view in up to three round trips. The first reads the inspection joined
        /// to its site name, category name and creator's display name; the next two read the latest
        /// checks and action checks. InitiatedBy is created_by, and InspectionStatusName is the
        /// inspection_state text stored on the record.
        /// </summary>
        public async Task<InspectionV2ResponseDto?> GetInspectionV2ByIdAsync(int orgId, int inspectionId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // LEFT JOINs keep the inspection even when its site, category or user row is
                // missing, leaving those name fields null.
                const string query = @"
                    SELECT
                        wp.id AS Id,
                        wp.uid AS Uid,
                        wp.organisation_id AS OrganisationId,
                        wp.site_id AS SiteId,
                        il.location_name AS SiteName,
                        wp.category_id AS CategoryId,
                        cc.name AS CategoryName,
                        wp.created_by AS InitiatedBy,
                        u.display_name AS InitiatedByName,
                        wp.inspection_state AS InspectionStatusName,
                        wp.inspection_state_type_id AS InspectionStatusId,
                        wp.created_on AS CreatedOn,
                        wp.modified_on AS ModifiedOn,
                        wp.created_by AS CreatedBy,
                        wp.modified_by AS ModifiedBy,
                        wp.status AS Status
                    FROM inspections_v2 wp
                    LEFT JOIN incident_locations il ON il.id = wp.site_id
                    LEFT JOIN category_configurations cc ON cc.id = wp.category_id
                    LEFT JOIN users u ON u.id = wp.created_by
                    WHERE wp.organisation_id = @OrgId
                      AND wp.id = @InspectionId
                      AND wp.status = @Status
                    LIMIT 1;";

                var dto = await _conn.QueryFirstOrDefaultAsync<InspectionV2ResponseDto>(query, new
                {
                    OrgId = orgId,
                    InspectionId = inspectionId,
                    Status = RecordStatus.Active
                }).ConfigureAwait(false);

                // Returns before the checks queries when no active inspection matched, so a
                // missing record costs a single query.
                if (dto == null)
                {
                    return null;
                }

                // ORDER BY id DESC with LIMIT 1 picks the most recently inserted active checks row
                // when more than one exists.
                const string checksQuery = @"
                    SELECT checks
                    FROM inspection_checks_v2
                    WHERE inspection_id = @InspectionId
                      AND status = @Status
                    ORDER BY id DESC
                    LIMIT 1;";

                var checks = await _conn.QueryFirstOrDefaultAsync<string>(checksQuery, new
                {
                    InspectionId = inspectionId,
                    Status = RecordStatus.Active
                }).ConfigureAwait(false);

                // Text that parses as JSON is stored as a JToken, so it serialises as a nested
                // object or array. Text that fails to parse is kept as the raw string, so Checks
                // can hold either type. Null, empty or whitespace text leaves Checks unset.
                if (!string.IsNullOrWhiteSpace(checks))
                {
                    try
                    {
                        dto.Checks = JToken.Parse(checks);
                    }
                    catch
                    {
                        dto.Checks = checks;
                    }
                }

                // Fetch ActionChecks
                const string actionChecksQuery = @"
                    SELECT action_checks
                    FROM inspection_checks_v2
                    WHERE inspection_id = @InspectionId
                      AND status = @Status
                    ORDER BY id DESC
                    LIMIT 1;";

                // Uses the same latest-row rule as the checks query; list_page_checks is not
                // loaded for the detail view.
                var actionChecks = await _conn.QueryFirstOrDefaultAsync<string>(actionChecksQuery, new
                {
                    InspectionId = inspectionId,
                    Status = RecordStatus.Active
                }).ConfigureAwait(false);

                // Same parse-or-keep-raw rule as for Checks, applied to ActionChecks.
                if (!string.IsNullOrWhiteSpace(actionChecks))
                {
                    try
                    {
                        dto.ActionChecks = JToken.Parse(actionChecks);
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

        public async Task<List<int>> GetRecordIdsByCategoryIdsAsync(int orgId, List<int> categoryIds)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();

                const string query = @"
                    SELECT id
                    FROM inspections_v2
                    WHERE organisation_id = @OrgId
                      AND category_id IN @CategoryIds
                      AND status = @Status";

                var recordIds = await _conn.QueryAsync<int>(query, new
                {
                    OrgId = orgId,
                    CategoryIds = categoryIds,
                    Status = RecordStatus.Active
                }).ConfigureAwait(false);

                return recordIds.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns a dimensions object with only CategoryTypeId filled from category_id; the result
        /// is null when the inspection is missing or inactive.
        /// </summary>
        public async Task<EntityWorkflowDimensionsDto?> GetDimensionsDataFromInspectionV2ByIdAsync(int orgId, int inspectionId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();

                const string query = @"
                    SELECT
                        wp.category_id AS CategoryTypeId
                    FROM inspections_v2 wp
                    WHERE wp.organisation_id = @OrgId
                      AND wp.id = @InspectionId
                      AND wp.status = @Status";

                return await _conn.QueryFirstOrDefaultAsync<EntityWorkflowDimensionsDto>(query, new
                {
                    OrgId = orgId,
                    InspectionId = inspectionId,
                    Status = RecordStatus.Active
                }).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Lists inspections for the list page with filters, search, sorting and optional paging.
        /// It returns the rows together with a total count of matches.
        /// </summary>
        public async Task<InspectionV2ListResponseDto> GetAllInspectionsV2Async(int orgId, InspectionV2FilterParamDto filter)
        {
            var isOpened = false;
            try
            {
                // A null filter becomes an empty one, which returns every active inspection of the
                // organisation without paging, newest id first.
                filter ??= new InspectionV2FilterParamDto();
                // The module id found for this module name is bound as @SourceModuleId in the
                // association EXISTS subqueries.
                var sourceModuleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Inspection V2");
                var hasPaging = HasPaging(filter);
                var sortColumn = GetSortColumn(filter);
                var sortOrder = GetSortOrder(filter);

                // The SQL text is composed before the connection is opened. sortColumn and
                // sortOrder are pasted in as text, and they can only be the fixed strings returned
                // by GetSortColumn and GetSortOrder.
                var query = BuildGetAllQuery(filter, hasPaging, sortColumn, sortOrder);

                isOpened = OpenConnection();

                List<InspectionV2ResponseDto> rows = new();
                int totalRecords = 0;
                var parameters = BuildGetAllParameters(orgId, sourceModuleId, filter);

                // With paging the command carries two statements, the page of rows and a
                // FOUND_ROWS() count, and the grid reader must read them in that order.
                if (hasPaging)
                {
                    using var result = await _conn.QueryMultipleAsync(query, parameters).ConfigureAwait(false);
                    var pagedRows = await result.ReadAsync<InspectionV2ResponseDto>().ConfigureAwait(false);
                    rows = pagedRows.ToList();
                    // MySQL returns CAST(... AS SIGNED) as BIGINT, hence reading long and
                    // converting; FirstOrDefault gives 0 if no count row comes back. For example,
                    // 53 matches with limit 20 on page 1 yield 20 rows and a total of 53.
                    totalRecords = Convert.ToInt32((await result.ReadAsync<long>().ConfigureAwait(false)).ToList().FirstOrDefault());
                }
                else
                {
                    // Without paging there is one statement and no LIMIT, so the total is simply
                    // the number of rows returned.
                    var allRows = await _conn.QueryAsync<InspectionV2ResponseDto>(query, parameters).ConfigureAwait(false);
                    rows = allRows.ToList();
                    totalRecords = rows.Count;
                }
                return new InspectionV2ListResponseDto
                {
                    InspectionList = rows,
                    TotalRecords = totalRecords
                };
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Paging needs both values and a positive limit; PageNumber may be 0 or negative, which
        /// GetPageOffset treats as page 1. A PageLimit of 0 turns paging off and returns all rows.
        /// </summary>
        private static bool HasPaging(InspectionV2FilterParamDto filter)
        {
            return filter.PageNumber.HasValue && filter.PageLimit.HasValue && filter.PageLimit.Value > 0;
        }

        /// <summary>
        /// Only the first SortingColumn entry is used. It is trimmed and lowercased, then mapped to
        /// a fixed column expression; unknown, empty or missing keys fall back to wp.id. For
        /// example, " SiteName " maps to il.location_name.
        /// </summary>
        private static string GetSortColumn(InspectionV2FilterParamDto filter)
        {
            var sortBy = filter.SortingColumn?.FirstOrDefault() ?? string.Empty;

            switch (sortBy.Trim().ToLowerInvariant())
            {
                case "uid":
                    return "wp.uid";
                case "id":
                    return "wp.id";
                case "site":
                case "sitename":
                    return "il.location_name";
                case "category":
                case "categoryname":
                    return "cc.name";
                case "department":
                case "departmentname":
                    return "wp.id";
                case "requestedby":
                case "initiatedby":
                    return "u.display_name";
                case "status":
                    return "wp.inspection_state";
                case "createdon":
                    return "wp.created_on";
                default:
                    return "wp.id";
            }
        }

        /// <summary>
        /// Only a first entry equal to "asc" in any letter case yields ASC; anything else,
        /// including a null or empty list, yields DESC.
        /// </summary>
        private static string GetSortOrder(InspectionV2FilterParamDto filter)
        {
            return filter.SortingOrder?.Any() == true && string.Equals(filter.SortingOrder.FirstOrDefault(), "asc", StringComparison.OrdinalIgnoreCase)
                ? "ASC"
                : "DESC";
        }

        /// <summary>
        /// Produces the list SQL: a fixed select over inspections with their site, category,
        /// creator and active checks row, then the optional filters, the ORDER BY, and, when
        /// paging, a LIMIT plus a count statement.
        /// </summary>
        private static string BuildGetAllQuery(
            InspectionV2FilterParamDto filter,
            bool hasPaging,
            string sortColumn,
            string sortOrder)
        {
            var query = new StringBuilder();
            // SQL_CALC_FOUND_ROWS makes MySQL record how many rows matched before LIMIT, and the
            // trailing SELECT FOUND_ROWS() reports that number. It is left out without paging,
            // because the row count is then the total.
            query.Append(hasPaging ? "SELECT SQL_CALC_FOUND_ROWS " : "SELECT ");
            // The active-status condition for the checks row sits inside ON, so an inspection
            // without an active checks row still appears, with null ActionChecks and
            // ListPageChecks. The single @Status parameter serves both the inspection and the
            // checks conditions.
            query.Append(@"
                wp.id AS Id,
                wp.uid AS Uid,
                wp.organisation_id AS OrganisationId,
                wp.site_id AS SiteId,
                il.location_name AS SiteName,
                wp.category_id AS CategoryId,
                cc.name AS CategoryName,
                wp.created_by AS InitiatedBy,
                u.display_name AS InitiatedByName,
                wp.inspection_state AS InspectionStatusName,
                wp.inspection_state_type_id AS InspectionStatusId,
                wp.created_on AS CreatedOn,
                wp.modified_on AS ModifiedOn,
                wp.created_by AS CreatedBy,
                wp.modified_by AS ModifiedBy,
                wp.status AS Status,
                ic.action_checks AS ActionChecks,
                ic.list_page_checks AS ListPageChecks
            FROM inspections_v2 wp
            LEFT JOIN incident_locations il ON il.id = wp.site_id
            LEFT JOIN category_configurations cc ON cc.id = wp.category_id
            LEFT JOIN users u ON u.id = wp.created_by
            LEFT JOIN inspection_checks_v2 ic
                ON ic.inspection_id = wp.id
                AND ic.status = @Status
            WHERE wp.organisation_id = @OrgId
              AND wp.status = @Status");

            AppendGetAllFilters(query, filter);
            // ORDER BY is appended after every WHERE fragment, which is why each clause added by
            // AppendGetAllFilters must begin with AND.
            query.Append(" ORDER BY " + sortColumn + " " + sortOrder);

            if (hasPaging)
            {
                // MySQL reads LIMIT a, b as offset a and row count b. @PageNumber therefore
                // carries the offset computed in BuildGetAllParameters, not the page number: page
                // 3 with limit 20 gives LIMIT 40, 20.
                query.Append(" LIMIT @PageNumber, @PageLimit; ");
                query.Append("SELECT CAST(FOUND_ROWS() AS SIGNED);");
            }

            return query.ToString();
        }

        /// <summary>
        /// Appends one AND clause per filter that is set. Each clause refers to a parameter name
        /// supplied by BuildGetAllParameters, so the two methods must change together.
        /// </summary>
        private static void AppendGetAllFilters(StringBuilder query, InspectionV2FilterParamDto filter)
        {
            if (filter.SiteIds != null && filter.SiteIds.Any())
            {
                query.Append(" AND wp.site_id IN @SiteIds");
            }

            if (filter.InitiatedBy != null && filter.InitiatedBy.Any())
            {
                query.Append(" AND wp.created_by IN @InitiatedBy");
            }

            // The filter property is InspectionStatusId but the SQL name is @InspectionStatusIds,
            // which is the name BuildGetAllParameters binds the list under.
            if (filter.InspectionStatusId != null && filter.InspectionStatusId.Any())
            {
                query.Append(" AND wp.inspection_state_type_id IN @InspectionStatusIds");
            }

            if (filter.CategoryIds != null && filter.CategoryIds.Any())
            {
                query.Append(" AND wp.category_id IN @CategoryIds");
            }

            // The created-on bounds compare calendar dates only, so ToDate includes the whole of
            // that day whatever its time part; the due-date bounds below compare full values.
            if (filter.FromDate.HasValue)
            {
                query.Append(" AND DATE(wp.created_on) >= DATE(@FromDate)");
            }

            if (filter.ToDate.HasValue)
            {
                query.Append(" AND DATE(wp.created_on) <= DATE(@ToDate)");
            }

            if (filter.DueFromDate.HasValue)
            {
                query.Append(" AND wp.due_date >= @DueFromDate");
            }

            if (filter.DueToDate.HasValue)
            {
                query.Append(" AND wp.due_date <= @DueToDate");
            }

            // One @SearchTerm, wrapped in % on both sides, is matched against uid, site, category,
            // creator name, state text and the created and modified dates. The dates are formatted
            // as day, three-letter month and year, so typing a month abbreviation finds records
            // created or modified in that month.
            if (!string.IsNullOrWhiteSpace(filter.SearchTerm))
            {
                query.Append(@"
                    AND (
                        wp.uid LIKE @SearchTerm
                        OR il.location_name LIKE @SearchTerm
                        OR cc.name LIKE @SearchTerm
                        OR u.display_name LIKE @SearchTerm
                        OR wp.inspection_state LIKE @SearchTerm
                        OR DATE_FORMAT(wp.created_on, '%d-%b-%Y') LIKE @SearchTerm
                        OR DATE_FORMAT(wp.modified_on, '%d-%b-%Y') LIKE @SearchTerm
                    )");
            }


            // Each association filter adds its own EXISTS clause, so several filters must all be
            // satisfied together.
            AppendAssociationFilters(query, filter.AssociationFilters);

            // When pending-with-me is requested but the id list is null or empty, AND 1=0 forces
            // an empty result instead of dropping the condition and returning everything.
            if (filter.ShowPendingWithMe)
            {
                if (filter.PendingWithMeInspectionIds != null && filter.PendingWithMeInspectionIds.Any())
                {
                    query.Append(" AND wp.id IN @PendingWithMeInspectionIds");
                }
                else
                {
                    query.Append(" AND 1=0");
                }
            }
        }

        /// <summary>
        /// For each association filter that has target ids, requires at least one active link from
        /// the inspection to one of those target records through an active primary association
        /// config. Filters with null or empty target ids add nothing.
        /// </summary>
        private static void AppendAssociationFilters(StringBuilder query, List<ModuleAssociationFilterDto> associationFilters)
        {
            if (associationFilters == null || !associationFilters.Any())
            {
                return;
            }

            for (var i = 0; i < associationFilters.Count; i++)
            {
                var associationFilter = associationFilters[i];
                if (associationFilter.TargetRecordIds != null && associationFilter.TargetRecordIds.Any())
                {
                    // The loop index i suffixes the parameter names. BuildGetAllParameters skips
                    // entries by the same test, so the names line up: filters [no ids, {module 7,
                    // ids [3]}] produce only @TargetModuleId_1 and @TargetRecordIds_1.
                    query.Append($@"
                    AND EXISTS (
                        SELECT 1
                        FROM module_record_associations mra
                        INNER JOIN org_module_association_configs omac
                            ON mra.association_config_id = omac.id
                        WHERE mra.source_record_id = wp.id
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
        /// Builds the named values for BuildGetAllQuery in a DynamicParameters bag, so some names
        /// can be added only under conditions.
        /// </summary>
        private static DynamicParameters BuildGetAllParameters(int orgId, int sourceModuleId, InspectionV2FilterParamDto filter)
        {
            var pageNumber = filter.PageNumber;
            var pageLimit = filter.PageLimit;
            // The offset is computed only when HasPaging holds, which has already checked both
            // values, so the ! operators cannot meet a null.
            var offset = HasPaging(filter) ? GetPageOffset(pageNumber!.Value, pageLimit!.Value) : (int?)null;

            var parameters = new DynamicParameters();
            parameters.Add("OrgId", orgId);
            parameters.Add("Status", RecordStatus.Active);
            // Null lists are replaced by empty lists so each fixed name always has a value; a list
            // only takes effect when its clause was appended.
            parameters.Add("SiteIds", filter.SiteIds ?? new List<int>());
            parameters.Add("InitiatedBy", filter.InitiatedBy ?? new List<int>());
            parameters.Add("CategoryIds", filter.CategoryIds ?? new List<int>());
            parameters.Add("InspectionStatusIds", filter.InspectionStatusId ?? new List<int>());
            parameters.Add("FromDate", filter.FromDate);
            parameters.Add("ToDate", filter.ToDate);
            parameters.Add("DueFromDate", filter.DueFromDate);
            parameters.Add("DueToDate", filter.DueToDate);
            // Always bound, giving "%%" when SearchTerm is empty, but only used when the search
            // clause was appended. The term is trimmed, so " abc " searches for %abc%, while % or
            // _ typed by the user keep their LIKE wildcard meaning.
            parameters.Add("SearchTerm", $"%{filter.SearchTerm?.Trim()}%");
            // The offset, not the page number, is bound under this name because it feeds the first
            // LIMIT argument.
            parameters.Add("PageNumber", offset);
            parameters.Add("PageLimit", pageLimit);
            parameters.Add("SourceModuleId", sourceModuleId);

            // Add filter params per config (dynamic)
            if (filter.AssociationFilters != null && filter.AssociationFilters.Any())
            {
                // Uses the same index and the same skip test as AppendAssociationFilters, so each
                // suffixed name matches a clause in the query.
                for (var i = 0; i < filter.AssociationFilters.Count; i++)
                {
                    var assocFilter = filter.AssociationFilters[i];
                    if (assocFilter.TargetRecordIds != null && assocFilter.TargetRecordIds.Any())
                    {
                        parameters.Add($"TargetModuleId_{i}", assocFilter.TargetModuleId);
                        parameters.Add($"TargetRecordIds_{i}", assocFilter.TargetRecordIds);
                    }
                }
            }

            // Added only when the query holds the IN clause; with an empty list the query uses 1=0
            // and needs no parameter.
            if (filter.ShowPendingWithMe && filter.PendingWithMeInspectionIds != null && filter.PendingWithMeInspectionIds.Any())
            {
                parameters.Add("PendingWithMeInspectionIds", filter.PendingWithMeInspectionIds);
            }

            return parameters;
        }

        /// <summary>
        /// Returns the offset of the first row of a 1-based page, clamping page numbers below 1 to
        /// 1. Page 1 with limit 25 gives 0, page 4 gives 75, and page 0 gives 0.
        /// </summary>
        private static int GetPageOffset(int pageNumber, int pageLimit)
        {
            return (Math.Max(pageNumber, 1) - 1) * pageLimit;
        }

        /// <summary>
        /// Soft-deletes one inspection by marking it inactive with the current UTC time and the
        /// user. It returns true when a row changed, and false when the inspection is missing, in
        /// another organisation or already inactive. Checks rows are not touched;
        /// SoftDeleteInspectionV2ChecksByInspectionIdAsync does that.
        /// </summary>
        public async Task<bool> SoftDeleteInspectionV2ByIdAsync(int orgId, int inspectionId, int currentUserId, IDbTransaction tx = null)
        {
            var isOpened = false;
            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                const string query = @"
                    UPDATE inspections_v2
                    SET
                        status = @InactiveStatus,
                        modified_on = @UtcNow,
                        modified_by = @CurrentUserId
                    WHERE organisation_id = @OrgId
                      AND id = @InspectionId
                      AND status = @ActiveStatus;";

                return await _conn.ExecuteAsync(query, new
                {
                    OrgId = orgId,
                    InspectionId = inspectionId,
                    CurrentUserId = currentUserId,
                    UtcNow = DateTime.UtcNow,
                    ActiveStatus = RecordStatus.Active,
                    InactiveStatus = RecordStatus.Inactive
                }, tx).ConfigureAwait(false) > 0;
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
        /// Reads the three JSON columns of an active checks row matched by inspection_id alone.
        /// Only Checks, ActionChecks and ListPageChecks are filled, and the result is null when no
        /// active row exists.
        /// </summary>
        public async Task<InspectionV2ChecksDbo?> GetInspectionChecksAsync(int inspectionId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();

                const string query = @"
            SELECT checks AS Checks, 
                action_checks AS ActionChecks, 
                list_page_checks AS ListPageChecks
            FROM inspection_checks_v2
            WHERE inspection_id = @InspectionId AND status = @Status
            LIMIT 1;
        ";

                return await _conn.QueryFirstOrDefaultAsync<InspectionV2ChecksDbo>(query, new
                {
                    InspectionId = inspectionId,
                    Status = RecordStatus.Active
                }).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the raw transition_history JSON text of an active checks row; the result is null
        /// when no such row exists or the column is null.
        /// </summary>
        public async Task<string?> GetInspectionTransitionHistoryAsync(int inspectionId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();

                const string query = @"
            SELECT transition_history AS TransitionHistory
            FROM inspection_checks_v2
            WHERE inspection_id = @InspectionId AND status = @Status
            LIMIT 1;
        ";

                return await _conn.QueryFirstOrDefaultAsync<string>(query, new
                {
                    InspectionId = inspectionId,
                    Status = RecordStatus.Active
                }).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Counts active inspections at one site created within the range. BETWEEN includes both
        /// ends, so an EndDate at midnight leaves out later times on that day.
        /// </summary>
        public async Task<int> GetInspectionCountByCategoryIds(
            int orgId,
            int siteId,
            List<int> categoryIds,
            DateTime startDate,
            DateTime endDate)
        {
            var isOpened = false;
            try
            {
                string query = @"
                            SELECT COUNT(*)
                            FROM inspections_v2
                            WHERE organisation_id = @OrgId
                              AND site_id = @SiteId
                              AND status = @Status
                              AND created_on BETWEEN @StartDate AND @EndDate";

                // The category clause is added only for a non-empty list, so a null or empty list
                // counts every category rather than none.
                if (categoryIds != null && categoryIds.Any())
                {
                    query += " AND category_id IN @CategoryIds";
                }

                var parameters = new
                {
                    OrgId = orgId,
                    SiteId = siteId,
                    CategoryIds = categoryIds,
                    StartDate = startDate,
                    EndDate = endDate,
                    Status = (int)RecordStatus.Active
                };

                isOpened = OpenConnection();

                return await _conn.ExecuteScalarAsync<int>(query, parameters);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Runs synchronously. It passes PendingWithMeQueryHelper the inspection table, the checks
        /// table and their column names along with this connection, and returns the inspection ids
        /// it yields for the user.
        /// </summary>
        public List<int> GetPendingWithMeInspectionIds(int orgId, int moduleId, int currentUserId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();

                return PendingWithMeQueryHelper.GetPendingWithMeEntityIds(
                    _conn,
                    orgId,
                    moduleId,
                    currentUserId,
                    "inspections_v2",
                    "inspection_checks_v2",
                    "inspection_id",
                    "inspection_state",
                    "inspection_state_type_id",
                    "category_id",
                    "created_by"
                );
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Passes PendingWithQueryHelper the same table and column names as
        /// GetPendingWithMeInspectionIds, with a list of entity ids, and returns its map from each
        /// id to a name.
        /// </summary>
        public Dictionary<int, string> GetPendingWithNames(int orgId, int moduleId, List<int> entityIds)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();

                return PendingWithQueryHelper.GetPendingWithNameMap(
                    _conn,
                    orgId,
                    moduleId,
                    entityIds,
                    "inspections_v2",
                    "inspection_checks_v2",
                    "inspection_id",
                    "inspection_state",
                    "inspection_state_type_id",
                    "category_id",
                    "created_by"
                );
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns every active checks row of the given inspections within the organisation,
        /// possibly several per inspection, with each id in the list becoming its own IN parameter.
        /// </summary>
        public async Task<List<InspectionV2ChecksDbo>> GetInspectionChecksByInspectionIdsAsync(int orgId, List<int> inspectionIds)
        {
            var isOpened = false;
            try
            {
                var parameters = new { InspectionIds = inspectionIds, OrgId = orgId, Status = RecordStatus.Active };

                const string query = @"
                    SELECT
                        id AS Id,
                        inspection_id AS InspectionId,
                        organisation_id AS OrganisationId,
                        checks AS Checks,
                        action_checks AS ActionChecks,
                        list_page_checks AS ListPageChecks,
                        created_on AS CreatedOn,
                        modified_on AS ModifiedOn,
                        created_by AS CreatedBy,
                        modified_by AS ModifiedBy,
                        status AS Status
                    FROM inspection_checks_v2
                    WHERE inspection_id IN @InspectionIds
                      AND organisation_id = @OrgId
                      AND status = @Status;
                ";

                isOpened = OpenConnection();

                var results = await _conn.QueryAsync<InspectionV2ChecksDbo>(query, parameters).ConfigureAwait(false);
                return results.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Finds active inspections whose next due date falls exactly daysBeforeReminder days after
        /// today, for reminders. The next due date is the creation time plus an interval taken from
        /// the inspection's Frequency check in its checks JSON.
        /// </summary>
        public async Task<List<InspectionDueTodayResponseDto>> GetCreationInspectionsV2DueAsync(
            int organisationId,
            int moduleId,
            int daysBeforeReminder = 0,
            List<int> allowedStatusIds = null)
        {
            var isOpened = false;
            try
            {
                // The joins to category_configurations and inspection_checks_v2 are inner, so an
                // inspection is returned only when its category is in this module and it has an
                // active checks row with a Frequency check. The site join is a LEFT JOIN, leaving
                // SiteName null when no matching site row exists.
                var query = new StringBuilder();

                // JSON_TABLE turns each entry of every Sections[].Checks[] array into a row, and
                // the WHERE keeps the entry whose Check is Frequency. DisplayValue is preferred,
                // with Value used when it is empty or missing, and the text is lowercased with
                // spaces removed, so "Half Yearly" becomes halfyearly. A recognised name or code
                // sets both the Frequency label and the interval added to created_on; anything
                // else yields NULL.
                query.Append(@"
                    SELECT
                        inspection.InspectionId,
                        inspection.InspectionUid,
                        inspection.OrganisationId,
                        inspection.InspectionName,
                        inspection.InspectionTypeName,
                        inspection.SiteName,
                        inspection.Frequency,
                        inspection.InspectionTypeId,
                        inspection.InspectionStatusId,
                        inspection.NextDueDate,
                        inspection.CreatedByUserId,
                        inspection.LastInspectedByUserId,
                        inspection.SiteId,
                        inspection.InspectionStatusName
                    FROM (
                        SELECT
                            i.id AS InspectionId,
                            i.uid AS InspectionUid,
                            i.organisation_id AS OrganisationId,
                            cc.name AS InspectionName,
                            cc.name AS InspectionTypeName,
                            s.location_name AS SiteName,
                            CASE
                                WHEN LOWER(REPLACE(COALESCE(NULLIF(freq.display_value, ''), NULLIF(freq.check_value, '')), ' ', '')) IN ('daily', '1')
                                    THEN 'Daily'
                                WHEN LOWER(REPLACE(COALESCE(NULLIF(freq.display_value, ''), NULLIF(freq.check_value, '')), ' ', '')) IN ('weekly', '2')
                                    THEN 'Weekly'
                                WHEN LOWER(REPLACE(COALESCE(NULLIF(freq.display_value, ''), NULLIF(freq.check_value, '')), ' ', '')) IN ('monthly', '3')
                                    THEN 'Monthly'
                                WHEN LOWER(REPLACE(COALESCE(NULLIF(freq.display_value, ''), NULLIF(freq.check_value, '')), ' ', '')) IN ('quarterly', '4')
                                    THEN 'Quarterly'
                                WHEN LOWER(REPLACE(COALESCE(NULLIF(freq.display_value, ''), NULLIF(freq.check_value, '')), ' ', '')) IN ('halfyearly', '5')
                                    THEN 'HalfYearly'
                                WHEN LOWER(REPLACE(COALESCE(NULLIF(freq.display_value, ''), NULLIF(freq.check_value, '')), ' ', '')) IN ('yearly', '6')
                                    THEN 'Yearly'
                            END AS Frequency,
                            i.category_id AS InspectionTypeId,
                            i.inspection_state_type_id AS InspectionStatusId,
                            i.inspection_state AS InspectionStatusName,
                            CASE
                                WHEN LOWER(REPLACE(COALESCE(NULLIF(freq.display_value, ''), NULLIF(freq.check_value, '')), ' ', '')) IN ('daily', '1')
                                    THEN DATE_ADD(i.created_on, INTERVAL 1 DAY)
                                WHEN LOWER(REPLACE(COALESCE(NULLIF(freq.display_value, ''), NULLIF(freq.check_value, '')), ' ', '')) IN ('weekly', '2')
                                    THEN DATE_ADD(i.created_on, INTERVAL 7 DAY)
                                WHEN LOWER(REPLACE(COALESCE(NULLIF(freq.display_value, ''), NULLIF(freq.check_value, '')), ' ', '')) IN ('monthly', '3')
                                    THEN DATE_ADD(i.created_on, INTERVAL 1 MONTH)
                                WHEN LOWER(REPLACE(COALESCE(NULLIF(freq.display_value, ''), NULLIF(freq.check_value, '')), ' ', '')) IN ('quarterly', '4')
                                    THEN DATE_ADD(i.created_on, INTERVAL 3 MONTH)
                                WHEN LOWER(REPLACE(COALESCE(NULLIF(freq.display_value, ''), NULLIF(freq.check_value, '')), ' ', '')) IN ('halfyearly', '5')
                                    THEN DATE_ADD(i.created_on, INTERVAL 6 MONTH)
                                WHEN LOWER(REPLACE(COALESCE(NULLIF(freq.display_value, ''), NULLIF(freq.check_value, '')), ' ', '')) IN ('yearly', '6')
                                    THEN DATE_ADD(i.created_on, INTERVAL 1 YEAR)
                            END AS NextDueDate,
                            i.created_by AS CreatedByUserId,
                            NULL AS LastInspectedByUserId,
                            i.site_id AS SiteId
                        FROM inspections_v2 i
                        JOIN category_configurations cc
                            ON i.category_id = cc.id
                           AND cc.organisation_id = i.organisation_id
                           AND cc.module_id = @ModuleId
                        LEFT JOIN incident_locations s
                            ON i.site_id = s.id
                           AND s.status = @Status
                           AND s.is_active = @Status
                        JOIN inspection_checks_v2 ic
                            ON ic.inspection_id = i.id
                           AND ic.organisation_id = i.organisation_id
                           AND ic.status = @Status
                        CROSS JOIN JSON_TABLE(
                            ic.checks,
                            '$.Sections[*].Checks[*]' COLUMNS (
                                check_name VARCHAR(255) PATH '$.Check',
                                check_value VARCHAR(100) PATH '$.Value',
                                display_value VARCHAR(255) PATH '$.DisplayValue'
                            )
                        ) AS freq
                        WHERE i.status = @Status
                          AND cc.status = @Status
                          AND i.organisation_id = @OrganisationId
                          AND freq.check_name = 'Frequency'");

                // An optional status restriction; when the list is null or empty, inspections in
                // every state are considered.
                if (allowedStatusIds != null && allowedStatusIds.Any())
                {
                    query.Append(" AND i.inspection_state_type_id IN @AllowedStatusIds");
                }

                // The outer query exists so the computed NextDueDate alias can be filtered, and
                // NULL dates from unrecognised frequencies are dropped. For example, Weekly with
                // daysBeforeReminder 2 matches inspections created five days ago, since creation
                // plus 7 days equals today plus 2. CURDATE() is the database server's current
                // date.
                query.Append(@"
                    ) inspection
                    WHERE inspection.NextDueDate IS NOT NULL
                      AND DATE(inspection.NextDueDate) = DATE_ADD(CURDATE(), INTERVAL @DaysBeforeReminder DAY);");

                // AllowedStatusIds is null whenever its clause was not appended, so the value is
                // bound only when the query uses it.
                var parameters = new
                {
                    OrganisationId = organisationId,
                    ModuleId = moduleId,
                    Status = (int)RecordStatus.Active,
                    DaysBeforeReminder = daysBeforeReminder,
                    AllowedStatusIds = allowedStatusIds != null && allowedStatusIds.Any() ? allowedStatusIds : null
                };

                isOpened = OpenConnection();

                // Rows map to InspectionDueTodayResponseDto by column alias; LastInspectedByUserId
                // is always null from this query, and InspectionName and InspectionTypeName both
                // carry the category name.
                var results = await _conn.QueryAsync<InspectionDueTodayResponseDto>(query.ToString(), parameters).ConfigureAwait(false);
                return results.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
    }
}

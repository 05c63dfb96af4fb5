/*
 * Reads and writes non-conformance reports and their companion checks rows in MySQL through
 * Dapper. Most queries are scoped by organisation and by an active record status, so soft-deleted
 * rows drop out. Each method opens the inherited connection and passes the flag OpenConnection
 * returned to CloseConnection in finally. The write methods skip both steps when a transaction is
 * supplied, so several calls can share one caller-owned transaction. The list query is built in
 * stages (whitelisted sort fragments, optional AND filters, optional paging), and a separate
 * parameter builder supplies values whose names must match those clauses.
 */
using Dapper;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
using IncidentReporter.DAL.Models.DTOs.NonConformanceReport;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// Repository for the non_conformance_report and non_conformance_report_checks tables; every
    /// statement runs on the _conn field inherited from BaseRepo.
    /// </summary>
    public class NonConformanceReportRepo : BaseRepo
    {
        /// <summary>
        /// Builds the repository from a connection string and leaves creating the connection to
        /// BaseRepo.
        /// </summary>
        public NonConformanceReportRepo(string connectionString) : base(connectionString) { }
        /// <summary>
        /// Wraps an existing MySqlConnection, so another repository can work on a connection
        /// already in use; GetAllNonConformanceReportAsync builds TaltetorRepo this way from _conn.
        /// </summary>
        public NonConformanceReportRepo(MySql.Data.MySqlClient.MySqlConnection conn) : base(conn) { }

        /// <summary>
        /// Checks that a category id names an active category configuration of the given
        /// organisation and module; an inactive match, or one in another organisation or module,
        /// counts as invalid.
        /// </summary>
        public async Task<bool> IsValidNonConformanceReportCategoryIdAsync(
            int orgId,
            int categoryId,
            int moduleId)
        {
            // Ids of zero or below are rejected before any connection is opened, so categoryId 0
            // returns false without a query.
            if (categoryId <= 0)
                return false;

            // Declared outside try so finally can read it; if OpenConnection throws, it is still
            // false when CloseConnection runs.
            bool isOpened = false;

            try
            {
                // The flag returned here goes back to CloseConnection in finally; every
                // non-transactional path in this class follows that pairing.
                isOpened = OpenConnection();

                const string query = @"
                    SELECT COUNT(1)
                    FROM category_configurations
                    WHERE organisation_id = @OrgId
                      AND status = @Status
                      AND module_id = @ModuleId
                      AND id = @CategoryId;";

                var parameters = new
                {
                    OrgId = orgId,
                    CategoryId = categoryId,
                    Status = RecordStatus.Active,
                    ModuleId = moduleId
                };

                // COUNT(1) always yields one row, so ExecuteScalarAsync gets a number; any count
                // above zero, duplicates included, means valid.
                var count = await _conn.ExecuteScalarAsync<int>(query, parameters).ConfigureAwait(false);
                return count > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the short_code of an active category for the organisation and module, or null
        /// from QueryFirstOrDefaultAsync when nothing matches.
        /// </summary>
        public async Task<string> GetNonConformanceReportCategoryShortCodeByIdAsync(int orgId, int categoryId, int moduleId)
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
                    })
                    .ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Lists every uid recorded for the organisation; there is no status filter, so uids of
        /// soft-deleted reports are returned too.
        /// </summary>
        public async Task<List<string>> GetExistingNonConformanceReportUidsAsync(int orgId)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                const string query = @"
                    SELECT uid
                    FROM non_conformance_report
                    WHERE organisation_id = @OrgId;";

                var rows = await _conn.QueryAsync<string>(query, new
                {
                    OrgId = orgId
                }).ConfigureAwait(false);

                // Copies the rows into a List to match the return type.
                return rows.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Inserts one report row from the DBO's properties and returns the new auto-increment id;
        /// Id is not in the column list, so the database assigns it.
        /// </summary>
        public async Task<int> InsertNonConformanceReportAsync(NonConformanceReportDbo nonConformanceReport, System.Data.IDbTransaction tx = null)
        {
            bool isOpened = false;

            try
            {
                // With a transaction the caller owns the connection: it is neither opened here nor
                // closed in finally, and tx goes to Dapper so the insert joins that transaction.
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                // The trailing SELECT LAST_INSERT_ID() runs in the same batch on the same
                // connection, so it returns the id generated by this INSERT.
                const string query = @"
                    INSERT INTO non_conformance_report
                        (uid, organisation_id, site_id, category_id,
                         non_conformance_report_state,
                         non_conformance_report_state_type_id, created_on, modified_on,
                         created_by, modified_by, status)
                    VALUES
                        (@Uid, @OrganisationId, @SiteId, @CategoryId,
                         @NonConformanceReportState,
                         @NonConformanceReportStateTypeId, @CreatedOn, @ModifiedOn,
                         @CreatedBy, @ModifiedBy, @Status);
                    SELECT LAST_INSERT_ID();";

                // Dapper binds @Uid, @OrganisationId and the rest to the like-named DBO
                // properties; ExecuteScalarAsync returns the SELECT's single value as the id.
                return await _conn.ExecuteScalarAsync<int>(query, nonConformanceReport, transaction: tx).ConfigureAwait(false);
            }
            finally
            {
                if (tx == null) { CloseConnection(isOpened); }
            }
        }

        /// <summary>
        /// Updates the editable fields of an active report in the given organisation and returns
        /// the affected-row count; uid, creation stamps and status are left as they are.
        /// </summary>
        public async Task<int> UpdateNonConformanceReportAsync(NonConformanceReportDbo nonConformanceReport, System.Data.IDbTransaction tx = null)
        {
            bool isOpened = false;

            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                // Both organisation_id and status are in the WHERE clause, so an id from another
                // organisation, or a soft-deleted report, updates 0 rows.
                const string query = @"
                    UPDATE non_conformance_report
                    SET
                        site_id = @SiteId,
                        category_id = @CategoryId,
                        non_conformance_report_state = @NonConformanceReportState,
                        non_conformance_report_state_type_id = @NonConformanceReportStateTypeId,
                        modified_on = @ModifiedOn,
                        modified_by = @ModifiedBy
                    WHERE organisation_id = @OrganisationId
                      AND id = @Id
                      AND status = @Status;";

                return await _conn.ExecuteAsync(query, nonConformanceReport, transaction: tx).ConfigureAwait(false);
            }
            finally
            {
                if (tx == null) { CloseConnection(isOpened); }
            }
        }

        /// <summary>
        /// Inserts the checks row tied to a report, including its transition history, and returns
        /// the number of rows inserted.
        /// </summary>
        public async Task<int> InsertNonConformanceReportChecksAsync(
            NonConformanceReportChecksDbo nonConformanceReportChecks, System.Data.IDbTransaction tx = null)
        {
            bool isOpened = false;

            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                // When this runs with the same tx as InsertNonConformanceReportAsync, the report
                // and its checks row commit or roll back together.
                const string query = @"
                INSERT INTO non_conformance_report_checks
                 (non_conformance_report_id, organisation_id,
                  checks, action_checks, list_page_checks,
                 created_on, modified_on, created_by, modified_by, status, transition_history)
                VALUES
                 (@NonConformanceReportId, @OrganisationId, @Checks, @ActionChecks, @ListPageChecks,
                 @CreatedOn, @ModifiedOn, @CreatedBy, @ModifiedBy, @Status, @TransitionHistory);";

                return await _conn.ExecuteAsync(
                query,
                nonConformanceReportChecks,
                transaction: tx).ConfigureAwait(false);
            }
            finally
            {
                if (tx == null) { CloseConnection(isOpened); }
            }
        }

        /// <summary>
        /// Marks every active checks row of a report inactive, stamping the time and user, and
        /// returns how many rows changed; the status test excludes rows already inactive, so a
        /// repeat call returns 0.
        /// </summary>
        public async Task<int> SoftDeleteNonConformanceReportChecksByNonConformanceReportIdAsync(
            int nonConformanceReportId, int currentUserId, System.Data.IDbTransaction tx = null)
        {
            bool isOpened = false;

            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                // There is no organisation filter here; rows are found by report id alone.
                const string query = @"
                    UPDATE non_conformance_report_checks
                    SET
                        status = @InactiveStatus,
                        modified_on = @UtcNow,
                        modified_by = @CurrentUserId
                    WHERE non_conformance_report_id = @NonConformanceReportId
                      AND status = @ActiveStatus;";

                // The timestamp comes from DateTime.UtcNow in the application, not from the
                // database clock, so it is stored in UTC.
                var parameters = new
                {
                    NonConformanceReportId = nonConformanceReportId,
                    CurrentUserId = currentUserId,
                    UtcNow = DateTime.UtcNow,
                    ActiveStatus = RecordStatus.Active,
                    InactiveStatus = RecordStatus.Inactive
                };

                return await _conn.ExecuteAsync(query, parameters, transaction: tx).ConfigureAwait(false);
            }
            finally
            {
                if (tx == null) { CloseConnection(isOpened); }
            }
        }

        /// <summary>
        /// Overwrites the three JSON check columns and the modification stamp of the active checks
        /// rows for a report within an organisation, and returns the affected-row count.
        /// </summary>
        public async Task<int> UpdateNonConformanceReportChecksAsync(
            NonConformanceReportChecksDbo checksDbo, System.Data.IDbTransaction tx = null)
        {
            bool isOpened = false;

            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                const string query = @"
                    UPDATE non_conformance_report_checks
                    SET
                        checks = @Checks,
                        action_checks = @ActionChecks,
                        list_page_checks = @ListPageChecks,
                        modified_on = @ModifiedOn,
                        modified_by = @ModifiedBy
                    WHERE non_conformance_report_id = @NonConformanceReportId
                      AND organisation_id = @OrganisationId
                      AND status = @Status;";

                // Values are copied into an anonymous object so that Status is always
                // RecordStatus.Active, whatever the DBO's own Status holds.
                var parameters = new
                {
                    Checks = checksDbo.Checks,
                    ActionChecks = checksDbo.ActionChecks,
                    ListPageChecks = checksDbo.ListPageChecks,
                    ModifiedOn = checksDbo.ModifiedOn,
                    ModifiedBy = checksDbo.ModifiedBy,
                    NonConformanceReportId = checksDbo.NonConformanceReportId,
                    OrganisationId = checksDbo.OrganisationId,
                    Status = RecordStatus.Active,
                    TransitionHistory = checksDbo.TransitionHistory
                };

                return await _conn.ExecuteAsync(query, parameters, transaction: tx).ConfigureAwait(false);
            }
            finally
            {
                if (tx == null) { CloseConnection(isOpened); }
            }
        }

        /// <summary>
        /// Loads one active report as a DBO, with column aliases matching its property names;
        /// returns null when the id is missing, belongs to another organisation or is soft-deleted.
        /// </summary>
        public async Task<NonConformanceReportDbo?> GetNonConformanceReportByIdRecordAsync(int orgId, 
            int nonConformanceReportId)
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
                        non_conformance_report_state AS NonConformanceReportState,
                        non_conformance_report_state_type_id AS NonConformanceReportStateTypeId,
                        created_on AS CreatedOn,
                        modified_on AS ModifiedOn,
                        created_by AS CreatedBy,
                        modified_by AS ModifiedBy,
                        status AS Status
                    FROM non_conformance_report
                    WHERE organisation_id = @OrgId
                      AND id = @NonConformanceReportId
                      AND status = @Status
                    LIMIT 1;";

                return await _conn.QueryFirstOrDefaultAsync<NonConformanceReportDbo>(
                    query,
                    new
                    {
                        OrgId = orgId,
                        NonConformanceReportId = nonConformanceReportId,
                        Status = RecordStatus.Active
                    }).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Builds the detail view of an active report in three steps. One joined query reads the
        /// report with its site, category and initiator names, then two more queries read the
        /// newest active checks and action checks, each parsed as JSON where possible.
        /// </summary>
        public async Task<NonConformanceReportResponseDto?> GetNonConformanceReportDetailsByIdAsync(
            int orgId,
            int nonConformanceReportId)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                // The LEFT JOINs keep the report when its site, category or user has no matching
                // row; the name columns then come back null. InitiatedBy and CreatedBy both come
                // from created_by.
                const string dataQuery = @"
                   SELECT
                       ncr.id AS Id,
                       ncr.uid AS Uid,
                       ncr.organisation_id AS OrganisationId,
                       ncr.site_id AS SiteId,
                       il.location_name AS SiteName,
                       ncr.category_id AS CategoryId,
                       cc.name AS CategoryName,
                       ncr.created_by AS InitiatedBy,
                       u.display_name AS InitiatedByName,
                       ncr.non_conformance_report_state
                           AS NonConformanceReportStatusName,
                       ncr.non_conformance_report_state_type_id
                           AS NonConformanceReportStatusId,
                       ncr.created_on AS CreatedOn,
                       ncr.modified_on AS ModifiedOn,
                       ncr.created_by AS CreatedBy,
                       ncr.modified_by AS ModifiedBy,
                       ncr.status AS Status
                   FROM non_conformance_report ncr
                   LEFT JOIN incident_locations il ON il.id = ncr.site_id
                   LEFT JOIN category_configurations cc ON cc.id = ncr.category_id
                   LEFT JOIN users u ON u.id = ncr.created_by
                   WHERE ncr.organisation_id = @OrgId
                     AND ncr.id = @NonConformanceReportId
                     AND ncr.status = @Status
                   LIMIT 1;";

                var dto = await _conn.QueryFirstOrDefaultAsync<NonConformanceReportResponseDto>(
                    dataQuery,
                    new
                    {
                        OrgId = orgId,
                        NonConformanceReportId = nonConformanceReportId,
                        Status = RecordStatus.Active
                    }).ConfigureAwait(false);

                // A missing or inactive report returns here, so the checks queries run only for a
                // report that was found.
                if (dto == null)
                    return null;

                // Fetch checks separately
                const string checksQuery = @"
                    SELECT checks
                    FROM non_conformance_report_checks
                    WHERE non_conformance_report_id = @NonConformanceReportId
                      AND status = @Status
                    ORDER BY id DESC
                    LIMIT 1;";

                // ORDER BY id DESC LIMIT 1 picks the most recently inserted active checks row when
                // more than one exists.
                var checksRaw = await _conn.QueryFirstOrDefaultAsync<string?>(
                    checksQuery,
                    new { NonConformanceReportId = nonConformanceReportId, Status = RecordStatus.Active })
                    .ConfigureAwait(false);

                // Null, empty or whitespace-only text leaves dto.Checks at the DTO's default.
                if (!string.IsNullOrWhiteSpace(checksRaw))
                {
                    // Valid JSON becomes a JToken, so callers get structure rather than an escaped
                    // string; text that fails to parse is kept as the raw string instead of
                    // failing the call, e.g. "[1,2]" becomes an array and "abc" stays "abc".
                    try { dto.Checks = JToken.Parse(checksRaw); }
                    catch { dto.Checks = checksRaw; }
                }

                // Fetch action checks separately
                const string actionChecksQuery = @"
                    SELECT action_checks
                    FROM non_conformance_report_checks
                    WHERE non_conformance_report_id = @NonConformanceReportId
                      AND status = @Status
                    ORDER BY id DESC
                    LIMIT 1;";

                // This uses the same filters and ordering as the checks query, so action_checks is
                // read from that same newest active row.
                var actionChecksRaw = await _conn.QueryFirstOrDefaultAsync<string?>(
                    actionChecksQuery,
                    new { NonConformanceReportId = nonConformanceReportId, Status = RecordStatus.Active })
                    .ConfigureAwait(false);

                if (!string.IsNullOrWhiteSpace(actionChecksRaw))
                {
                    // The same parse-or-keep-raw rule as for Checks applies.
                    try { dto.ActionChecks = JToken.Parse(actionChecksRaw); }
                    catch { dto.ActionChecks = actionChecksRaw; }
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

                const string query = @"
                    SELECT id
                    FROM non_conformance_report
                    WHERE organisation_id = @OrgId
                      AND category_id IN @CategoryIds
                      AND status = @Status";

                var rows = await _conn.QueryAsync<int>(query, new
                {
                    OrgId = orgId,
                    CategoryIds = categoryIds,
                    Status = RecordStatus.Active
                }).ConfigureAwait(false);

                return rows.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Reads an active report's category into the CategoryTypeId of a workflow-dimensions DTO;
        /// returns null when no active report matches.
        /// </summary>
        public async Task<EntityWorkflowDimensionsDto?> GetDimensionsDataFromNonConformanceReportByIdAsync(int orgId, int nonConformanceReportId)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                const string query = @"
                    SELECT
                        ncr.category_id AS CategoryTypeId
                    FROM non_conformance_report ncr
                    WHERE ncr.organisation_id = @OrgId
                      AND ncr.id = @NonConformanceReportId
                      AND ncr.status = @Status";

                var row = await _conn.QueryFirstOrDefaultAsync<EntityWorkflowDimensionsDto?>(query, new
                {
                    OrgId = orgId,
                    NonConformanceReportId = nonConformanceReportId,
                    Status = RecordStatus.Active
                }).ConfigureAwait(false);

                return row;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns one page, or all matching rows, of active reports for an organisation, together
        /// with a total count; the query text and its parameters come from separate helpers that
        /// must agree on parameter names.
        /// </summary>
        public async Task<NonConformanceReportListResponseDto?> GetAllNonConformanceReportAsync(
            int orgId,
            NonConformanceReportFilterParamDto filter)
        {
            bool isOpened = false;

            try
            {
                // A null filter is replaced by a default instance, so the helpers can dereference
                // it; with no paging values set, every active report is returned.
                filter ??= new NonConformanceReportFilterParamDto();

                // The module id is looked up by name on a second repository sharing _conn, and is
                // later bound as @SourceModuleId for the association filters.
                var moduleRepo = new TaltetorRepo(_conn);
                var moduleId = moduleRepo.GetMimetoModuleIdByModuleName("Non-Conformance Report");

                bool hasPaging = HasPaging(filter);
                string resolvedSortColumn = GetSortColumn(filter);
                string resolvedSortOrder = GetSortOrder(filter);
                // The SQL text is composed before the connection opens; user input reaches it only
                // through bound parameters or the fixed sort fragments.
                var query = BuildGetAllQuery(filter, hasPaging, resolvedSortColumn, resolvedSortOrder);

                isOpened = OpenConnection();

                List<NonConformanceReportResponseDto> nonConformanceReportList = new();
                int totalRecords = 0;

                var parameters = BuildGetAllParameters(orgId, moduleId, filter);

                if (hasPaging)
                {
                    // The batch holds two statements and the reads must follow their order: first
                    // the page rows, then the FOUND_ROWS total.
                    using var result = await _conn.QueryMultipleAsync(query, parameters).ConfigureAwait(false);
                    nonConformanceReportList = (await result.ReadAsync<NonConformanceReportResponseDto>().ConfigureAwait(false)).ToList();

                    var countRows = (await result.ReadAsync<long>().ConfigureAwait(false)).ToList();
                    // The total is cast to SIGNED and read as long, then narrowed to int; an empty
                    // count result gives 0 via FirstOrDefault.
                    totalRecords = Convert.ToInt32(countRows.FirstOrDefault());
                }
                else
                {
                    nonConformanceReportList = (await _conn.QueryAsync<NonConformanceReportResponseDto>(query, parameters)
                        .ConfigureAwait(false)).ToList();
                    // Without paging every match is returned, so the list length is the total.
                    totalRecords = nonConformanceReportList.Count;
                }

                return new NonConformanceReportListResponseDto
                {
                    NonConformanceReportList = nonConformanceReportList,
                    TotalRecords = totalRecords
                };
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Paging applies only when both values are present and the limit is positive; e.g.
        /// PageNumber 2 with PageLimit 0 falls back to returning all rows.
        /// </summary>
        private static bool HasPaging(NonConformanceReportFilterParamDto filter)
        => filter.PageNumber.HasValue && filter.PageLimit.HasValue && filter.PageLimit.Value > 0;

        /// <summary>
        /// Maps the first sort name, trimmed and lower-cased, to a fixed column expression, e.g. "
        /// SiteName " gives il.location_name; a null list, an empty string or an unknown name gives
        /// ncr.id, so only these literals reach ORDER BY.
        /// </summary>
        private static string GetSortColumn(NonConformanceReportFilterParamDto filter)
        {
            string sortColumn = filter.SortingColumn?.FirstOrDefault() ?? string.Empty;

            return sortColumn.Trim().ToLowerInvariant() switch
            {
                "uid" => "ncr.uid",
                "id" => "ncr.id",
                "site" or "sitename" => "il.location_name",
                "category" or "categoryname" => "cc.name",
                "department" or "departmentname" => "ncr.id",
                "requestedby" or "initiatedby" => "u.display_name",
                "status" => "ncr.non_conformance_report_state",
                "createdon" => "ncr.created_on",
                "modifiedon" => "ncr.modified_on",
                _ => "ncr.id"
            };
        }

        /// <summary>
        /// Returns ASC only when the first sort-order entry equals "asc" ignoring case, e.g. "Asc";
        /// null, an empty list or any other value gives DESC.
        /// </summary>
        private static string GetSortOrder(NonConformanceReportFilterParamDto filter)
        {
            return filter.SortingOrder is not null &&
                   filter.SortingOrder.Any() &&
                   string.Equals(filter.SortingOrder.FirstOrDefault(), "asc", StringComparison.OrdinalIgnoreCase)
                ? "ASC"
                : "DESC";
        }

        /// <summary>
        /// Assembles the list SQL: the base select with its joins, then optional filters, then
        /// ORDER BY, and with paging a LIMIT plus a second statement that returns the unlimited
        /// match count.
        /// </summary>
        private static string BuildGetAllQuery(
            NonConformanceReportFilterParamDto filter,
            bool hasPaging,
            string sortColumn,
            string sortOrder)
        {
            var query = new StringBuilder();
            // SQL_CALC_FOUND_ROWS makes MySQL keep the number of rows matched before LIMIT, which
            // the FOUND_ROWS() statement appended below reads back.
            query.Append(hasPaging ? "SELECT SQL_CALC_FOUND_ROWS " : "SELECT ");
            // The checks table is joined on its active rows to supply ActionChecks and
            // ListPageChecks; @Status binds the same active value for that join and for the report
            // filter.
            query.Append(@"
                ncr.id AS Id,
                ncr.uid AS Uid,
                ncr.organisation_id AS OrganisationId,
                ncr.site_id AS SiteId,
                il.location_name AS SiteName,
                ncr.category_id AS CategoryId,
                cc.name AS CategoryName,
                ncr.created_by AS InitiatedBy,
                u.display_name AS InitiatedByName,
                ncr.non_conformance_report_state
                    AS NonConformanceReportStatusName,
                ncr.non_conformance_report_state_type_id
                    AS NonConformanceReportStatusId,
                ncr.created_on AS CreatedOn,
                ncr.modified_on AS ModifiedOn,
                ncr.created_by AS CreatedBy,
                ncr.modified_by AS ModifiedBy,
                ncr.status AS Status,
                bmc.action_checks AS ActionChecks,
                bmc.list_page_checks AS ListPageChecks
            FROM non_conformance_report ncr
            LEFT JOIN incident_locations il ON il.id = ncr.site_id
            LEFT JOIN category_configurations cc ON cc.id = ncr.category_id
            LEFT JOIN users u ON u.id = ncr.created_by
            LEFT JOIN non_conformance_report_checks bmc
                ON bmc.non_conformance_report_id = ncr.id
                AND bmc.status = @Status
            WHERE ncr.organisation_id = @OrgId
              AND ncr.status = @Status");

            // Filters go after the base WHERE and before ORDER BY, each starting with AND.
            AppendGetAllFilters(query, filter);

            // Column names and sort keywords cannot be bound as parameters, so they are
            // concatenated; both come from the fixed sets in GetSortColumn and GetSortOrder.
            query.Append(" ORDER BY " + sortColumn + " " + sortOrder);

            if (hasPaging)
            {
                // MySQL reads this as LIMIT offset, count, and @PageNumber holds the computed row
                // offset: page 3 with limit 20 gives LIMIT 40, 20.
                query.Append(" LIMIT @PageNumber, @PageLimit; ");
                // FOUND_ROWS reports on the previous statement, so this must run right after the
                // limited SELECT on the same connection.
                query.Append("SELECT CAST(FOUND_ROWS() AS SIGNED);");
            }

            return query.ToString();
        }

        /// <summary>
        /// Appends one AND clause for each filter that has a value; empty lists, missing dates and
        /// blank search text add nothing and do not narrow the results.
        /// </summary>
        private static void AppendGetAllFilters(StringBuilder query, NonConformanceReportFilterParamDto filter)
        {
            // The list parameter is always bound, but its IN clause is added only when there is at
            // least one id.
            if (filter.SiteIds is not null && filter.SiteIds.Any())
            {
                query.Append(" AND ncr.site_id IN @SiteIds");
            }

            if (filter.InitiatedBy is not null && filter.InitiatedBy.Any())
            {
                query.Append(" AND ncr.created_by IN @InitiatedBy");
            }

            if (filter.NonConformanceReportStatusId is not null && filter.NonConformanceReportStatusId.Any())
            {
                // The clause uses the plural @NonConformanceReportStatusIds, which is the name
                // BuildGetAllParameters binds from NonConformanceReportStatusId.
                query.Append(" AND ncr.non_conformance_report_state_type_id IN @NonConformanceReportStatusIds");
            }

            if (filter.CategoryIds is not null && filter.CategoryIds.Any())
            {
                query.Append(" AND ncr.category_id IN @CategoryIds");
            }

            if (filter.FromDate.HasValue)
            {
                // DATE() on both sides compares calendar days only, so a ToDate includes reports
                // created at any time on that day.
                query.Append(" AND DATE(ncr.created_on) >= DATE(@FromDate)");
            }

            if (filter.ToDate.HasValue)
            {
                query.Append(" AND DATE(ncr.created_on) <= DATE(@ToDate)");
            }

            // Each column is matched against the %term% pattern from BuildGetAllParameters, so any
            // substring hits; dates are matched in their DATE_FORMAT text of day, abbreviated
            // month and year.
            if (!string.IsNullOrWhiteSpace(filter.SearchTerm))
            {
                query.Append(@"
                    AND (
                        ncr.uid LIKE @SearchTerm
                        OR il.location_name LIKE @SearchTerm
                        OR cc.name LIKE @SearchTerm
                        OR u.display_name LIKE @SearchTerm
                        OR ncr.non_conformance_report_state LIKE @SearchTerm
                        OR DATE_FORMAT(ncr.created_on, '%d-%b-%Y') LIKE @SearchTerm
                        OR DATE_FORMAT(ncr.modified_on, '%d-%b-%Y') LIKE @SearchTerm
                    )");
            }

            // This is added only when ShowPendingWithMe is set. If the flag is set but the id
            // list is empty, the filter matches no rows.
            if (filter.ShowPendingWithMe)
            {
                // PendingWithMeIds is bound only when the list is non-empty, which is exactly when
                // the IN branch is emitted.
                query.Append(filter.PendingWithMeIds != null && filter.PendingWithMeIds.Any()
                    ? " AND ncr.id IN @PendingWithMeIds"
                    : " AND 1 = 0");
            }

            // Association filters come last, each as its own EXISTS clause, so a report must
            // satisfy all of them.
            AppendAssociationFilters(query, filter.AssociationFilters);
        }

        /// <summary>
        /// For each association filter with target ids, requires an active association of the
        /// primary kind from this report to one of those records in the target module.
        /// </summary>
        private static void AppendAssociationFilters(StringBuilder query, List<ModuleAssociationFilterDto>? associationFilters)
        {
            if (associationFilters == null || !associationFilters.Any())
                return;

            for (int i = 0; i < associationFilters.Count; i++)
            {
                var filterItem = associationFilters[i];
                // A skipped entry leaves its index unused: with [A with no ids, B with ids 5 and
                // 6] only the _1 names appear. BuildGetAllParameters skips the same entries, so
                // the names line up.
                if (filterItem.TargetRecordIds == null || !filterItem.TargetRecordIds.Any())
                    continue;

                // Only the int loop counter is interpolated, to make distinct parameter names; the
                // record ids themselves stay bound.
                query.Append($@"
                    AND EXISTS (
                        SELECT 1
                        FROM module_record_associations mra
                        INNER JOIN org_module_association_configs omac
                            ON mra.association_config_id = omac.id
                        WHERE mra.source_record_id = ncr.id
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
        /// Builds the bound values for BuildGetAllQuery; null lists become empty lists, and every
        /// fixed name is added whether or not its clause was appended.
        /// </summary>
        private static DynamicParameters BuildGetAllParameters(
            int orgId,
            int sourceModuleId,
            NonConformanceReportFilterParamDto filter)
        {
            var pageNumber = filter.PageNumber;
            var pageLimit = filter.PageLimit;
            // The ! operators rely on HasPaging having confirmed both values; without paging the
            // offset stays null.
            var pageOffset = HasPaging(filter) ? GetPageOffset(pageNumber!.Value, pageLimit!.Value) : (int?)null;

            var parameters = new DynamicParameters();
            parameters.Add("OrgId", orgId);
            parameters.Add("Status", RecordStatus.Active);
            parameters.Add("SiteIds", filter.SiteIds ?? new List<int>());
            parameters.Add("InitiatedBy", filter.InitiatedBy ?? new List<int>());
            parameters.Add("CategoryIds", filter.CategoryIds ?? new List<int>());
            parameters.Add("NonConformanceReportStatusIds", filter.NonConformanceReportStatusId ?? new List<int>());
            parameters.Add("FromDate", filter.FromDate);
            parameters.Add("ToDate", filter.ToDate);
            // The term is trimmed and wrapped in % for substring matching, e.g. " pump " becomes
            // "%pump%"; without a term it is "%%", bound but not referenced.
            parameters.Add("SearchTerm", $"%{filter.SearchTerm?.Trim()}%");
            // PageNumber carries the row offset, not the page index, to fit LIMIT @PageNumber,
            // @PageLimit.
            parameters.Add("PageNumber", pageOffset);
            parameters.Add("PageLimit", pageLimit);
            parameters.Add("SourceModuleId", sourceModuleId);

            if (filter.AssociationFilters is not null && filter.AssociationFilters.Any())
            {
                for (int i = 0; i < filter.AssociationFilters.Count; i++)
                {
                    var assocFilteritem = filter.AssociationFilters[i];
                    if (assocFilteritem.TargetRecordIds == null || !assocFilteritem.TargetRecordIds.Any())
                        continue;

                    parameters.Add($"TargetModuleId_{i}", assocFilteritem.TargetModuleId);
                    parameters.Add($"TargetRecordIds_{i}", assocFilteritem.TargetRecordIds);
                }
            }

            // This parameter is added under the same condition in which AppendGetAllFilters emits
            // the IN @PendingWithMeIds clause.
            if (filter.ShowPendingWithMe && filter.PendingWithMeIds != null && filter.PendingWithMeIds.Any())
                parameters.Add("PendingWithMeIds", filter.PendingWithMeIds);

            return parameters;
        }

        /// <summary>
        /// Converts a 1-based page number into a row offset, treating values below 1 as page 1:
        /// page 3 with limit 20 gives (3 − 1) × 20 = 40, and page 0 gives 0.
        /// </summary>
        private static int GetPageOffset(int pageNumber, int pageLimit)
        {
            return (Math.Max(pageNumber, 1) - 1) * pageLimit;
        }

        /// <summary>
        /// Soft-deletes a report by setting it inactive with a UTC stamp and the acting user.
        /// Returns true only when an active row in that organisation changed, so a repeat call
        /// returns false. The checks rows are handled by
        /// SoftDeleteNonConformanceReportChecksByNonConformanceReportIdAsync.
        /// </summary>
        public async Task<bool> SoftDeleteNonConformanceReportAsync(int orgId, int nonConformanceReportId, int currentUserId,
            System.Data.IDbTransaction tx = null)
        {
            bool isOpened = false;

            try
            {
                // A supplied tx means the caller manages the connection, so this call and the
                // checks soft-delete can commit together.
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                const string query = @"
                    UPDATE non_conformance_report
                    SET
                        status = @InactiveStatus,
                        modified_on = @UtcNow,
                        modified_by = @CurrentUserId
                    WHERE organisation_id = @OrgId
                      AND id = @NonConformanceReportId
                      AND status = @ActiveStatus;";

                var parameters = new
                {
                    OrgId = orgId,
                    NonConformanceReportId = nonConformanceReportId,
                    CurrentUserId = currentUserId,
                    UtcNow = DateTime.UtcNow,
                    ActiveStatus = RecordStatus.Active,
                    InactiveStatus = RecordStatus.Inactive
                };

                var rowsAffected = await _conn.ExecuteAsync(query, parameters, transaction: tx).ConfigureAwait(false);
                return rowsAffected > 0;
            }
            finally
            {
                if (tx == null) { CloseConnection(isOpened); }
            }
        }

        /// <summary>
        /// Reads the three check columns of an active checks row into a DBO, or returns null when
        /// none is active; unlike the detail query, it filters by report id only.
        /// </summary>
        public async Task<NonConformanceReportChecksDbo?> GetNonConformanceReportChecksAsync(int nonConformanceReportId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var query = @"
            SELECT checks AS Checks,
                action_checks AS ActionChecks,
                list_page_checks AS ListPageChecks
            FROM non_conformance_report_checks
            WHERE non_conformance_report_id = @NonConformanceReportId AND status = @Status
            LIMIT 1;
        ";
                var parameters = new { NonConformanceReportId = nonConformanceReportId, Status = RecordStatus.Active };
                return await _conn.QueryFirstOrDefaultAsync<NonConformanceReportChecksDbo>(query, parameters).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the transition_history text of an active checks row for a report, or null when
        /// there is no such row or the column is null.
        /// </summary>
        public async Task<string?> GetNonConformanceReportTransitionHistoryAsync(int nonConformanceReportId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var query = @"
            SELECT transition_history AS TransitionHistory
            FROM non_conformance_report_checks
            WHERE non_conformance_report_id = @NonConformanceReportId AND status = @Status
            LIMIT 1;
        ";
                var parameters = new { NonConformanceReportId = nonConformanceReportId, Status = RecordStatus.Active };
                return await _conn.QueryFirstOrDefaultAsync<string?>(query, parameters).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Runs synchronously: opens the connection, hands it to PendingWithMeQueryHelper and
        /// returns the helper's list of ids.
        /// </summary>
        public List<int> GetPendingWithMeNonConformanceReportIds(int orgId, int moduleId, int currentUserId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                // The table and column names are passed as strings and must match the ones used by
                // the queries above.
                return PendingWithMeQueryHelper.GetPendingWithMeEntityIds(
                    _conn, orgId, moduleId, currentUserId,
                    "non_conformance_report",
                    "non_conformance_report_checks",
                    "non_conformance_report_id",
                    "non_conformance_report_state",
                    "non_conformance_report_state_type_id",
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

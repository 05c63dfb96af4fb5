/*
 * Reads and writes contractor lifecycle records and their companion checks rows in MySQL through
 * Dapper, scoped by organisation and by an active or inactive record status. Each method pairs
 * OpenConnection with CloseConnection in a finally block. Write methods take an optional
 * transaction, and when one is passed they leave opening and closing the connection to the caller.
 * The listing method builds its SQL from a filter object in three steps: helpers choose the
 * paging, the sort column and the sort order; the query text gains one clause per filter that is
 * set; a parallel DynamicParameters set is built whose names must match those clauses. A details
 * read combines a joined record row with the newest active checks and action checks, which are
 * parsed as JSON when possible.
 */
using Dapper;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.ContractorLifecycle;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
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
    /// Repository over the contractor_lifecycle and contractor_lifecycle_checks tables. It relies
    /// on BaseRepo for the shared _conn field and for the OpenConnection and CloseConnection pair
    /// that every method here wraps around its queries.
    /// </summary>
    public class ContractorLifecycleRepo : BaseRepo
    {
        /// <summary>
        /// Builds the repository from a connection string, passed on to BaseRepo.
        /// </summary>
        public ContractorLifecycleRepo(string connectionString) : base(connectionString)
        {

        }

        /// <summary>
        /// Builds the repository on an existing MySQL connection, so several repositories can share
        /// one connection; GetAllContractorLifecycleAsync uses the same pattern when it creates a
        /// TaltetorRepo over _conn.
        /// </summary>
        public ContractorLifecycleRepo(MySql.Data.MySqlClient.MySqlConnection conn) : base(conn)
        {

        }

        /// <summary>
        /// Returns true only when the category exists for this organisation and module and is
        /// active. Any of those not matching gives a count of zero and so false.
        /// </summary>
        public async Task<bool> IsValidContractorLifecycleCategoryIdAsync(int orgId, int categoryId, int moduleId)
        {
            // Ids of zero or below are rejected here without touching the database, so no
            // connection is opened for them.
            if (categoryId <= 0)
            {
                return false;
            }

            // Starts false so that, if OpenConnection throws, the finally block still passes a
            // defined flag to CloseConnection.
            bool isOpened = false;

            try
            {
                // The flag returned here is handed back to CloseConnection in the finally block,
                // so the open and the close stay paired even when the query throws.
                isOpened = OpenConnection();

                const string query = @"
                    SELECT COUNT(1)
                    FROM category_configurations
                    WHERE organisation_id = @OrgId
                      AND status = @Status
                      AND module_id = @ModuleId
                      AND id = @CategoryId;";

                // COUNT(1) always yields one row, so the scalar is never missing; it is zero when
                // nothing matches.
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
        /// Returns the short_code of an active category for the organisation and module, or null
        /// when no row matches, since QueryFirstOrDefault gives the default for string.
        /// </summary>
        public async Task<string?> GetContractorLifecycleCategoryShortCodeByIdAsync(int orgId, int categoryId, int moduleId)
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
        /// Lists every uid stored for the organisation, with no status filter, so soft-deleted
        /// records are included; an organisation with no records gives an empty list.
        /// </summary>
        public async Task<List<string>> GetExistingContractorLifecycleUidsAsync(int orgId)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                const string query = @"
                    SELECT uid
                    FROM contractor_lifecycle
                    WHERE organisation_id = @OrgId;";

                var uids = await _conn.QueryAsync<string>(query, new { OrgId = orgId }).ConfigureAwait(false);
                // Materialises the Dapper sequence so the caller gets a list it can search and
                // reuse after the connection is closed.
                return uids.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Inserts one contractor lifecycle row from the properties of the passed object, whose
        /// names must match the @ placeholders, and returns the new auto-increment id.
        /// </summary>
        public async Task<int> InsertContractorLifecycleAsync(ContractorLifecycleDbo contractorLifecycle, IDbTransaction tx = null)
        {
            bool isOpened = false;

            try
            {
                // With a transaction the caller owns the connection and its state, so it is
                // neither opened here nor closed in finally; the transaction must belong to _conn
                // because the command runs on _conn.
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                // The INSERT produces no result set, so the scalar read by ExecuteScalarAsync
                // comes from the trailing SELECT LAST_INSERT_ID(), which gives the id generated by
                // this insert on this connection.
                const string query = @"
                    INSERT INTO contractor_lifecycle
                        (uid, organisation_id, site_id, category_id,
                         contractor_lifecycle_state,
                         contractor_lifecycle_state_type_id, created_on, modified_on,
                         created_by, modified_by, status)
                    VALUES
                        (@Uid, @OrganisationId, @SiteId, @CategoryId,
                         @ContractorLifecycleState,
                         @ContractorLifecycleStateTypeId, @CreatedOn, @ModifiedOn,
                         @CreatedBy, @ModifiedBy, @Status);
                    SELECT LAST_INSERT_ID();";

                return await _conn.ExecuteScalarAsync<int>(query, contractorLifecycle, tx).ConfigureAwait(false);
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
        /// Updates the editable columns of one record and returns the number of affected rows. A
        /// row matches only when its id, organisation and status all equal the values on the passed
        /// object, so zero means nothing matched on all three.
        /// </summary>
        public async Task<int> UpdateContractorLifecycleAsync(ContractorLifecycleDbo contractorLifecycle, IDbTransaction tx = null)
        {
            bool isOpened = false;

            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                // uid, organisation_id, created_on and created_by are not in the SET list, so they
                // cannot be changed through this method.
                const string query = @"
                    UPDATE contractor_lifecycle
                    SET
                        site_id = @SiteId,
                        category_id = @CategoryId,
                        contractor_lifecycle_state = @ContractorLifecycleState,
                        contractor_lifecycle_state_type_id = @ContractorLifecycleStateTypeId,
                        modified_on = @ModifiedOn,
                        modified_by = @ModifiedBy
                    WHERE organisation_id = @OrganisationId
                      AND id = @Id
                      AND status = @Status;";

                return await _conn.ExecuteAsync(query, contractorLifecycle, tx).ConfigureAwait(false);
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
        /// Inserts one checks row for a contractor lifecycle record and returns the affected row
        /// count, normally one. The object's properties supply the JSON columns and the transition
        /// history as given.
        /// </summary>
        public async Task<int> InsertContractorLifecycleChecksAsync(ContractorLifecycleChecksDbo contractorLifecycleChecks, IDbTransaction tx = null)
        {
            bool isOpened = false;

            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                const string query = @"
                INSERT INTO contractor_lifecycle_checks
                 (contractor_lifecycle_id, organisation_id, checks, action_checks, list_page_checks,
                 created_on, modified_on, created_by, modified_by, status, transition_history)
                VALUES
                 (@ContractorLifecycleId, @OrganisationId, @Checks, @ActionChecks, @ListPageChecks,
                 @CreatedOn, @ModifiedOn, @CreatedBy, @ModifiedBy, @Status, @TransitionHistory);";

                return await _conn.ExecuteAsync(query, contractorLifecycleChecks, tx).ConfigureAwait(false);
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
        /// Sets every active checks row of the given record to inactive and stamps it with the
        /// current UTC time and user. It returns how many rows changed, so zero means the record
        /// had no active checks.
        /// </summary>
        public async Task<int> SoftDeleteContractorLifecycleChecksByContractorLifecycleIdAsync(
            int contractorLifecycleId,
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

                // Filtering on the active status means rows that are already inactive keep their
                // earlier modified_on and modified_by.
                const string query = @"
                    UPDATE contractor_lifecycle_checks
                    SET
                        status = @InactiveStatus,
                        modified_on = @UtcNow,
                        modified_by = @CurrentUserId
                    WHERE contractor_lifecycle_id = @ContractorLifecycleId
                      AND status = @ActiveStatus;";

                return await _conn.ExecuteAsync(
                    query,
                    new
                    {
                        ContractorLifecycleId = contractorLifecycleId,
                        CurrentUserId = currentUserId,
                        UtcNow = DateTime.UtcNow,
                        ActiveStatus = RecordStatus.Active,
                        InactiveStatus = RecordStatus.Inactive
                    },
                    tx)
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
        /// Rewrites the JSON columns and the transition history of the record's active checks rows
        /// and returns the affected row count. Rows are matched by record id and organisation, not
        /// by checks row id, so every active checks row of that record is updated.
        /// </summary>
        public async Task<int> UpdateContractorLifecycleChecksAsync(ContractorLifecycleChecksDbo checksDbo, IDbTransaction tx = null)
        {
            bool isOpened = false;

            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                const string query = @"
                    UPDATE contractor_lifecycle_checks
                    SET
                        checks = @Checks,
                        action_checks = @ActionChecks,
                        list_page_checks = @ListPageChecks,
                        modified_on = @ModifiedOn,
                        modified_by = @ModifiedBy,
                        transition_history = @TransitionHistory
                    WHERE contractor_lifecycle_id = @ContractorLifecycleId
                      AND organisation_id = @OrganisationId
                      AND status = @Status;";

                // An explicit anonymous object is built so Status is always the active value,
                // whatever Status the passed checksDbo carries, and only the listed properties are
                // sent as parameters.
                return await _conn.ExecuteAsync(
                    query,
                    new
                    {
                        checksDbo.Checks,
                        checksDbo.ActionChecks,
                        checksDbo.ListPageChecks,
                        checksDbo.ModifiedOn,
                        checksDbo.ModifiedBy,
                        checksDbo.ContractorLifecycleId,
                        checksDbo.OrganisationId,
                        Status = RecordStatus.Active,
                        checksDbo.TransitionHistory
                    },
                    tx)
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
        /// Loads the plain database row of one active record for the organisation, with columns
        /// aliased to the DBO property names. It returns null when the id is unknown, belongs to
        /// another organisation, or is inactive.
        /// </summary>
        public async Task<ContractorLifecycleDbo?> GetContractorLifecycleByIdRecordAsync(int orgId, int contractorLifecycleId)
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
                        contractor_lifecycle_state AS ContractorLifecycleState,
                        contractor_lifecycle_state_type_id AS ContractorLifecycleStateTypeId,
                        created_on AS CreatedOn,
                        modified_on AS ModifiedOn,
                        created_by AS CreatedBy,
                        modified_by AS ModifiedBy,
                        status AS Status
                    FROM contractor_lifecycle
                    WHERE organisation_id = @OrgId
                      AND id = @ContractorLifecycleId
                      AND status = @Status
                    LIMIT 1;";

                return await _conn.QueryFirstOrDefaultAsync<ContractorLifecycleDbo>(
                    query,
                    new
                    {
                        OrgId = orgId,
                        ContractorLifecycleId = contractorLifecycleId,
                        Status = RecordStatus.Active
                    }).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Builds the detail view of one active record in two stages. The first stage is a joined
        /// row with site, category and initiator names. The second stage adds the newest active
        /// checks and action checks, each read by its own query. It returns null when the record
        /// itself is missing, and only then are the later queries skipped.
        /// </summary>
        public async Task<ContractorLifecycleResponseDto?> GetContractorLifecycleDetailsByIdAsync(int orgId, int contractorLifecycleId)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                // LEFT JOINs keep the record even when its site, category or creating user row is
                // missing; the matching name columns then come back null.
                const string query = @"
                   SELECT
                       contractorLifecycle.id AS Id,
                       contractorLifecycle.uid AS Uid,
                       contractorLifecycle.organisation_id AS OrganisationId,
                       contractorLifecycle.site_id AS SiteId,
                       il.location_name AS SiteName,
                       contractorLifecycle.category_id AS CategoryId,
                       cc.name AS CategoryName,
                       contractorLifecycle.created_by AS InitiatedBy,
                       u.display_name AS InitiatedByName,
                       contractorLifecycle.contractor_lifecycle_state 
                           AS ContractorLifecycleStatusName,
                       contractorLifecycle.contractor_lifecycle_state_type_id 
                           AS ContractorLifecycleStatusId,
                       contractorLifecycle.created_on AS CreatedOn,
                       contractorLifecycle.modified_on AS ModifiedOn,
                       contractorLifecycle.created_by AS CreatedBy,
                       contractorLifecycle.modified_by AS ModifiedBy,
                       contractorLifecycle.status AS Status
                   FROM contractor_lifecycle contractorLifecycle
                   LEFT JOIN incident_locations il ON il.id = contractorLifecycle.site_id
                   LEFT JOIN category_configurations cc ON cc.id = contractorLifecycle.category_id
                   LEFT JOIN users u ON u.id = contractorLifecycle.created_by
                   WHERE contractorLifecycle.organisation_id = @OrgId
                     AND contractorLifecycle.id = @ContractorLifecycleId
                     AND contractorLifecycle.status = @Status
                   LIMIT 1;";

                var dto = await _conn.QueryFirstOrDefaultAsync<ContractorLifecycleResponseDto>(
                    query,
                    new
                    {
                        OrgId = orgId,
                        ContractorLifecycleId = contractorLifecycleId,
                        Status = RecordStatus.Active
                    }).ConfigureAwait(false);

                // Stops before the checks queries when the record was not found, so no further
                // round trips are made.
                if (dto == null)
                {
                    return null;
                }

                // ORDER BY id DESC with LIMIT 1 picks the most recently inserted active checks row
                // when more than one exists.
                const string checksQuery = @"
                    SELECT checks
                    FROM contractor_lifecycle_checks
                    WHERE contractor_lifecycle_id = @ContractorLifecycleId
                      AND status = @Status
                    ORDER BY id DESC
                    LIMIT 1;";

                string? checksJson = await _conn.QueryFirstOrDefaultAsync<string>(
                    checksQuery,
                    new
                    {
                        ContractorLifecycleId = contractorLifecycleId,
                        Status = RecordStatus.Active
                    }).ConfigureAwait(false);

                // Null, empty or whitespace-only JSON leaves dto.Checks at whatever value the DTO
                // gave it.
                if (!string.IsNullOrWhiteSpace(checksJson))
                {
                    try
                    {
                        // Valid JSON becomes a JToken so it serialises as structured JSON. For
                        // example, a stored {"a":1} becomes a JObject.
                        dto.Checks = JToken.Parse(checksJson);
                    }
                    catch
                    {
                        // Text that JToken.Parse rejects is kept as the raw string rather than
                        // failing the whole read, so the property holds either a JToken or a
                        // string.
                        dto.Checks = checksJson;
                    }
                }

                // Same selection rule as the checks query above, applied to the action_checks
                // column; the two reads are separate, so each takes its value from the newest
                // active row at the time of its own query.
                const string actionChecksQuery = @"
                    SELECT action_checks
                    FROM contractor_lifecycle_checks
                    WHERE contractor_lifecycle_id = @ContractorLifecycleId
                      AND status = @Status
                    ORDER BY id DESC
                    LIMIT 1;";

                string? actionChecksJson = await _conn.QueryFirstOrDefaultAsync<string>(
                    actionChecksQuery,
                    new
                    {
                        ContractorLifecycleId = contractorLifecycleId,
                        Status = RecordStatus.Active
                    }).ConfigureAwait(false);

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

                const string query = @"
                    SELECT id
                    FROM contractor_lifecycle
                    WHERE organisation_id = @OrgId
                      AND category_id IN @CategoryIds
                      AND status = @Status";

                var recordIds = await _conn.QueryAsync<int>(
                    query,
                    new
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
        /// Fills only CategoryTypeId of the dimensions DTO from the record's category_id, leaving
        /// its other members at their defaults. It returns null when no active record matches the
        /// organisation and id.
        /// </summary>
        public async Task<EntityWorkflowDimensionsDto?> GetDimensionsDataFromContractorLifecycleByIdAsync(int orgId, int contractorLifecycleId)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                const string query = @"
                    SELECT
                        contractorLifecycle.category_id AS CategoryTypeId
                    FROM contractor_lifecycle contractorLifecycle
                    WHERE contractorLifecycle.organisation_id = @OrgId
                      AND contractorLifecycle.id = @ContractorLifecycleId
                      AND contractorLifecycle.status = @Status";

                return await _conn.QueryFirstOrDefaultAsync<EntityWorkflowDimensionsDto>(
                    query,
                    new
                    {
                        OrgId = orgId,
                        ContractorLifecycleId = contractorLifecycleId,
                        Status = RecordStatus.Active
                    }).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns a filtered, sorted and optionally paged list of active records plus a total
        /// count. The query text and its parameters are built separately, so a clause and the
        /// parameters it names must be added under the same conditions. With paging the total is
        /// the number of rows matching before LIMIT; without paging it is simply the number of rows
        /// returned.
        /// </summary>
        public async Task<ContractorLifecycleListResponseDto> GetAllContractorLifecycleAsync(
            int orgId,
            ContractorLifecycleFilterParamDto filter)
        {
            bool isOpened = false;

            try
            {
                // A null filter is replaced with an empty one, so all helper methods below can
                // read its members without null checks on the filter itself.
                filter = filter ?? new ContractorLifecycleFilterParamDto();
                var taltetorRepo = new TaltetorRepo(_conn);
                // This lookup runs before OpenConnection below. Its result is used only as the
                // @SourceModuleId parameter inside association filter clauses.
                var sourceModuleId = taltetorRepo.GetMimetoModuleIdByModuleName("Contractor Lifecycle");

                bool hasPaging = HasPaging(filter);
                string sortColumn = GetSortColumn(filter);
                string sortOrder = GetSortOrder(filter);

                string query = BuildGetAllQuery(filter, hasPaging, sortColumn, sortOrder);

                isOpened = OpenConnection();

                List<ContractorLifecycleResponseDto> rows;
                int totalRecords;

                var parameters = BuildGetAllParameters(orgId, sourceModuleId, filter);

                if (hasPaging)
                {
                    // With paging the SQL holds two statements, the paged SELECT and the
                    // FOUND_ROWS count, so QueryMultipleAsync is used to read both result sets in
                    // order.
                    using var result = await _conn.QueryMultipleAsync(query, parameters).ConfigureAwait(false);
                    rows = (await result.ReadAsync<ContractorLifecycleResponseDto>().ConfigureAwait(false)).ToList();
                    // The count is read as Int64 because CAST(... AS SIGNED) yields a BIGINT in
                    // MySQL; FirstOrDefault turns an empty result into zero before the conversion
                    // to int.
                    totalRecords = Convert.ToInt32((await result.ReadAsync<Int64>().ConfigureAwait(false)).ToList().FirstOrDefault());
                }
                else
                {
                    rows = (await _conn.QueryAsync<ContractorLifecycleResponseDto>(query, parameters).ConfigureAwait(false)).ToList();
                    // Without paging every matching row is returned, so the row count is the
                    // total.
                    totalRecords = rows.Count;
                }

                return new ContractorLifecycleListResponseDto
                {
                    ContractorLifecycleList = rows,
                    TotalRecords = totalRecords
                };
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Paging is on only when both a page number and a positive page limit are given. For
        /// example, a limit of 0 or a missing page number returns every row.
        /// </summary>
        private static bool HasPaging(ContractorLifecycleFilterParamDto filter)
        {
            return filter.PageNumber.HasValue && filter.PageLimit.HasValue && filter.PageLimit.Value > 0;
        }
        /// <summary>
        /// Maps a caller's sort name to a fixed SQL column expression, so only these literal
        /// expressions reach the ORDER BY text. Only the first entry of SortingColumn is used, and
        /// it is trimmed and lowercased first. For example, " SiteName " becomes sitename and maps
        /// to il.location_name. Missing, empty or unknown names fall back to the record id.
        /// </summary>
        private static string GetSortColumn(ContractorLifecycleFilterParamDto filter)
        {
            string sortColumn = filter.SortingColumn?.FirstOrDefault() ?? string.Empty;

            return sortColumn.Trim().ToLowerInvariant() switch
            {
                "uid" => "contractorLifecycle.uid",
                "id" => "contractorLifecycle.id",
                "site" => "il.location_name",
                "sitename" => "il.location_name",
                "category" => "cc.name",
                "categoryname" => "cc.name",
                "department" => "contractorLifecycle.id",
                "departmentname" => "contractorLifecycle.id",
                "requestedby" => "u.display_name",
                "initiatedby" => "u.display_name",
                "status" => "contractorLifecycle.contractor_lifecycle_state",
                "createdon" => "contractorLifecycle.created_on",
                "modifiedon" => "contractorLifecycle.modified_on",
                _ => "contractorLifecycle.id"
            };
        }
        /// <summary>
        /// Only the first SortingOrder entry counts. It gives ASC when it equals asc in any letter
        /// case; a missing list, an empty list or any other value gives DESC.
        /// </summary>
        private static string GetSortOrder(ContractorLifecycleFilterParamDto filter)
        {
            return filter.SortingOrder?.Any() == true &&
                   string.Equals(filter.SortingOrder.First(), "asc", StringComparison.OrdinalIgnoreCase)
                ? "ASC"
                : "DESC";
        }
        /// <summary>
        /// Assembles the listing SQL. The sort column and order are pasted in as text because SQL
        /// placeholders cannot name columns, which is why they come only from the fixed values of
        /// the two helpers above. All filter values stay as @ parameters.
        /// </summary>
        private static string BuildGetAllQuery(
            ContractorLifecycleFilterParamDto filter,
            bool hasPaging,
            string sortColumn,
            string sortOrder)
        {
            var query = new StringBuilder();

            // SQL_CALC_FOUND_ROWS makes MySQL remember how many rows matched before LIMIT, and the
            // FOUND_ROWS() statement appended below reads that number back.
            query.Append(hasPaging
                ? "SELECT SQL_CALC_FOUND_ROWS "
                : "SELECT ");

            // The checks table is LEFT JOINed on active rows so records without checks still
            // appear, with null check columns.
            query.Append(@"
                contractorLifecycle.id AS Id,
                contractorLifecycle.uid AS Uid,
                contractorLifecycle.organisation_id AS OrganisationId,
                contractorLifecycle.site_id AS SiteId,
                il.location_name AS SiteName,
                contractorLifecycle.category_id AS CategoryId,
                cc.name AS CategoryName,
                contractorLifecycle.created_by AS InitiatedBy,
                u.display_name AS InitiatedByName,
                contractorLifecycle.contractor_lifecycle_state 
                    AS ContractorLifecycleStatusName,
                contractorLifecycle.contractor_lifecycle_state_type_id 
                    AS ContractorLifecycleStatusId,
                contractorLifecycle.created_on AS CreatedOn,
                contractorLifecycle.modified_on AS ModifiedOn,
                contractorLifecycle.created_by AS CreatedBy,
                contractorLifecycle.modified_by AS ModifiedBy,
                contractorLifecycle.status AS Status,
                bmc.checks AS ChecksJson,
                bmc.action_checks AS ActionChecks,
                bmc.list_page_checks AS ListPageChecks
            FROM contractor_lifecycle contractorLifecycle
            LEFT JOIN incident_locations il ON il.id = contractorLifecycle.site_id
            LEFT JOIN category_configurations cc ON cc.id = contractorLifecycle.category_id
            LEFT JOIN users u ON u.id = contractorLifecycle.created_by
            LEFT JOIN contractor_lifecycle_checks bmc
                ON bmc.contractor_lifecycle_id = contractorLifecycle.id
                AND bmc.status = @Status
            WHERE contractorLifecycle.organisation_id = @OrgId
              AND contractorLifecycle.status = @Status");

            // Filter clauses must be appended after the fixed WHERE and before ORDER BY, which
            // comes next.
            AppendGetAllFilters(query, filter);

            query.Append(" ORDER BY " + sortColumn + " " + sortOrder);

            if (hasPaging)
            {
                // MySQL's LIMIT offset, count form is used here. @PageNumber carries the computed
                // row offset, not the page number, as set in BuildGetAllParameters.
                query.Append(" LIMIT @PageNumber, @PageLimit; ");
                // Must follow the paged SELECT in the same batch on the same connection so
                // FOUND_ROWS() reports that query's count.
                query.Append("SELECT CAST(FOUND_ROWS() AS SIGNED);");
            }

            return query.ToString();
        }
        /// <summary>
        /// Appends an AND clause for each filter that is set. A null or empty list, or a missing
        /// date, adds nothing, so it does not narrow the result. The parameter each clause names is
        /// added in BuildGetAllParameters.
        /// </summary>
        private static void AppendGetAllFilters(
            StringBuilder query,
            ContractorLifecycleFilterParamDto filter)
        {
            if (filter.SiteIds?.Any() == true)
            {
                query.Append(" AND contractorLifecycle.site_id IN @SiteIds");
            }

            if (filter.InitiatedBy?.Any() == true)
            {
                query.Append(" AND contractorLifecycle.created_by IN @InitiatedBy");
            }

            if (filter.ContractorLifecycleStatusId?.Any() == true)
            {
                query.Append(
                    " AND contractorLifecycle.contractor_lifecycle_state_type_id IN @ContractorLifecycleStatusIds");
            }

            if (filter.CategoryIds?.Any() == true)
            {
                query.Append(" AND contractorLifecycle.category_id IN @CategoryIds");
            }

            // DATE() on both sides drops the time of day, so the bounds compare whole days and
            // ToDate includes every record created on its day.
            if (filter.FromDate.HasValue)
            {
                query.Append(
                    " AND DATE(contractorLifecycle.created_on) >= DATE(@FromDate)");
            }

            if (filter.ToDate.HasValue)
            {
                query.Append(
                    " AND DATE(contractorLifecycle.created_on) <= DATE(@ToDate)");
            }

            // One @SearchTerm, wrapped in % on both sides in BuildGetAllParameters, is matched
            // against each listed column. The created and modified dates are first formatted as
            // day, abbreviated month and year text, so a search on that text can match them.
            if (!string.IsNullOrWhiteSpace(filter.SearchTerm))
            {
                query.Append(@"
                    AND (
                        contractorLifecycle.uid LIKE @SearchTerm
                        OR il.location_name LIKE @SearchTerm
                        OR cc.name LIKE @SearchTerm
                        OR u.display_name LIKE @SearchTerm
                        OR contractorLifecycle.contractor_lifecycle_state LIKE @SearchTerm
                        OR DATE_FORMAT(contractorLifecycle.created_on, '%d-%b-%Y') LIKE @SearchTerm
                        OR DATE_FORMAT(contractorLifecycle.modified_on, '%d-%b-%Y') LIKE @SearchTerm
                    )");
            }
            // Narrows to the precomputed pending ids only when the flag is set and the list has
            // entries. If the flag is set and the list is null or empty, no clause is added.
            if (filter.ShowPendingWithMe && filter.PendingWithMeIds?.Any() == true)
            {
                query.Append(" AND contractorLifecycle.id IN @PendingWithMeIds");
            }
            AppendAssociationFilters(query, filter.AssociationFilters);
        }
        /// <summary>
        /// Adds one EXISTS clause per association filter that has target record ids; the clauses
        /// are ANDed, so a record must match every such filter. Each clause needs an active
        /// association row from this record to one of the targets, made under an active
        /// configuration marked as primary.
        /// </summary>
        private static void AppendAssociationFilters(
            StringBuilder query,
            List<ModuleAssociationFilterDto>? associationFilters)
        {
            if (associationFilters == null || !associationFilters.Any())
            {
                return;
            }

            for (int i = 0; i < associationFilters.Count; i++)
            {
                var associationFilter = associationFilters[i];

                // Entries without target ids are skipped but still take up their index. The
                // parameter loop skips the same entries, so the suffixes line up. For example,
                // with ids only on filters 0 and 2, both methods use _0 and _2.
                if (associationFilter.TargetRecordIds != null && associationFilter.TargetRecordIds.Any())
                {
                    // The index suffix gives each filter its own parameter names, such as
                    // @TargetModuleId_1 and @TargetRecordIds_1, so several filters can be combined
                    // in one query.
                    query.Append($@"
                    AND EXISTS (
                        SELECT 1
                        FROM module_record_associations mra
                        INNER JOIN org_module_association_configs omac
                            ON mra.association_config_id = omac.id
                        WHERE mra.source_record_id = contractorLifecycle.id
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
        /// Builds the parameter set for the listing SQL. Every filter list is added, with an empty
        /// list standing in for null, even when its clause is absent, which keeps the parameter set
        /// the same whatever the filters.
        /// </summary>
        private static DynamicParameters BuildGetAllParameters(
            int orgId,
            int sourceModuleId,
            ContractorLifecycleFilterParamDto filter)
        {
            int? pageNumber = filter.PageNumber;
            int? pageLimit = filter.PageLimit;
            // The offset is computed only when paging is on; otherwise both page values are left
            // as they came and are not used, since the LIMIT text is left out.
            int? pageOffset = HasPaging(filter) ? GetPageOffset(pageNumber!.Value, pageLimit!.Value) : null;

            var parameters = new DynamicParameters();

            parameters.Add("OrgId", orgId);
            parameters.Add("Status", RecordStatus.Active);
            parameters.Add("SiteIds", filter.SiteIds ?? new List<int>());
            parameters.Add("InitiatedBy", filter.InitiatedBy ?? new List<int>());
            parameters.Add("CategoryIds", filter.CategoryIds ?? new List<int>());
            parameters.Add("ContractorLifecycleStatusIds", filter.ContractorLifecycleStatusId ?? new List<int>());
            parameters.Add("FromDate", filter.FromDate);
            parameters.Add("ToDate", filter.ToDate);
            // A null search term becomes "%%" here, but the LIKE clause is only appended for
            // non-blank terms, so that value is never matched against anything.
            parameters.Add("SearchTerm", "%" + filter.SearchTerm?.Trim() + "%");
            // The offset goes under the name PageNumber because the LIMIT text reads @PageNumber
            // as its first, offset argument.
            parameters.Add("PageNumber", pageOffset);
            parameters.Add("PageLimit", pageLimit);

            parameters.Add("SourceModuleId", sourceModuleId);

            // Mirrors the loop in AppendAssociationFilters with the same skip test, so each
            // suffixed placeholder in the SQL has a value.
            if (filter.AssociationFilters != null && filter.AssociationFilters.Any())
            {
                for (int i = 0; i < filter.AssociationFilters.Count; i++)
                {
                    var associationFilter = filter.AssociationFilters[i];

                    if (associationFilter.TargetRecordIds != null && associationFilter.TargetRecordIds.Any())
                    {
                        parameters.Add($"TargetModuleId_{i}", associationFilter.TargetModuleId);
                        parameters.Add($"TargetRecordIds_{i}", associationFilter.TargetRecordIds);
                    }
                }
            }
            // Added under the same condition as the clause in AppendGetAllFilters.
            if (filter.ShowPendingWithMe && filter.PendingWithMeIds?.Any() == true)
            {
                parameters.Add("PendingWithMeIds", filter.PendingWithMeIds);
            }
            return parameters;
        }
        /// <summary>
        /// Converts a one-based page number into a row offset. For example, page 3 with limit 20
        /// gives (3 - 1) * 20 = 40. Page 0 or a negative page is treated as page 1, giving offset
        /// 0.
        /// </summary>
        private static int GetPageOffset(int pageNumber, int pageLimit)
        {
            return (Math.Max(pageNumber, 1) - 1) * pageLimit;
        }

        /// <summary>
        /// Marks one active record of the organisation as inactive, stamped with the current UTC
        /// time and user. It returns true only when a row changed, and false for an unknown,
        /// foreign or already inactive record. It does not touch the record's checks rows;
        /// SoftDeleteContractorLifecycleChecksByContractorLifecycleIdAsync does that.
        /// </summary>
        public async Task<bool> SoftDeleteContractorLifecycleAsync(
            int orgId,
            int contractorLifecycleId,
            int currentUserId,
            IDbTransaction tx = null)
        {
            bool isOpened = false;
            try
            {
                // As in the other write methods, a supplied transaction means the caller manages
                // the connection.
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                const string query = @"
                    UPDATE contractor_lifecycle
                    SET
                        status = @InactiveStatus,
                        modified_on = @UtcNow,
                        modified_by = @CurrentUserId
                    WHERE organisation_id = @OrgId
                      AND id = @ContractorLifecycleId
                      AND status = @ActiveStatus;";

                int affectedRows = await _conn.ExecuteAsync(
                    query,
                    new
                    {
                        OrgId = orgId,
                        ContractorLifecycleId = contractorLifecycleId,
                        CurrentUserId = currentUserId,
                        UtcNow = DateTime.UtcNow,
                        ActiveStatus = RecordStatus.Active,
                        InactiveStatus = RecordStatus.Inactive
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
        /// Returns the JSON columns and transition history of an active checks row for the record,
        /// mapped onto the checks DBO, or null when there is none. Members not selected keep their
        /// defaults.
        /// </summary>
        public async Task<ContractorLifecycleChecksDbo?> GetContractorLifecycleChecksAsync(int contractorLifecycleId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                const string query = @"
            SELECT checks AS Checks,
                action_checks AS ActionChecks,
                list_page_checks AS ListPageChecks,
                transition_history AS TransitionHistory
            FROM contractor_lifecycle_checks
            WHERE contractor_lifecycle_id = @ContractorLifecycleId AND status = @Status
            LIMIT 1;
        ";
                var queryParams = new
                {
                    ContractorLifecycleId = contractorLifecycleId,
                    Status = RecordStatus.Active
                };

                return await _conn.QueryFirstOrDefaultAsync<ContractorLifecycleChecksDbo>(query, queryParams).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns only the transition_history text of an active checks row for the record, or null
        /// when no active row exists or the column itself is null.
        /// </summary>
        public async Task<string?> GetContractorLifecycleTransitionHistoryAsync(int contractorLifecycleId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                const string query = @"
            SELECT transition_history AS TransitionHistory
            FROM contractor_lifecycle_checks
            WHERE contractor_lifecycle_id = @ContractorLifecycleId AND status = @Status
            LIMIT 1;
        ";
                var queryParams = new
                {
                    ContractorLifecycleId = contractorLifecycleId,
                    Status = RecordStatus.Active
                };
                return await _conn.QueryFirstOrDefaultAsync<string>(query, queryParams).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Synchronous method that opens the connection and hands it to PendingWithMeQueryHelper.
        /// The table and column names passed tell the helper which entity table, checks table, link
        /// column, state columns, category column and creator column to work with. The resulting
        /// ids feed PendingWithMeIds in the listing filter.
        /// </summary>
        public List<int> GetPendingWithMeContractorLifecycleIds(
            int orgId,
            int moduleId,
            int currentUserId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();
                return PendingWithMeQueryHelper.GetPendingWithMeEntityIds(
                    _conn, orgId, moduleId, currentUserId,
                    "contractor_lifecycle",
                    "contractor_lifecycle_checks",
                    "contractor_lifecycle_id",
                    "contractor_lifecycle_state",
                    "contractor_lifecycle_state_type_id",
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

/*
 * Reads and writes PPE item records and their checks rows in MySQL through Dapper, filtering
 * almost every query by organisation and by an active record status. Each method opens the
 * inherited shared connection with OpenConnection and passes that result to CloseConnection in a
 * finally block. Write methods take an optional transaction; when one is given they neither open
 * nor close the connection, so the transaction's owner controls its lifetime. The detail read
 * combines one joined item row with the newest active checks values, parsed as JSON where
 * possible. The list read builds SQL at runtime from helper filters and sorting, and when paging
 * is on it gets the unpaged total from a second result set. Deletes are soft: they set status to
 * inactive instead of removing rows.
 */
using Dapper;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
using IncidentReporter.DAL.Models.DTOs.PpeItems;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories {
    public class PpeItemsRepo : BaseRepo {
        /// <summary>
        /// Shared list helper used by GetAllPpeItemsAsync and BuildGetAllQuery for sort columns,
        /// parameters and filters. Its first argument is the same text as the table alias in the
        /// built list SQL, so the two should be changed together.
        /// </summary>
        private static readonly V2ModuleListQuery ListQuery = new("ppeItems", "ppe_items_state", "PpeItemsStatusIds");

        /// <summary>
        /// Reads a single active item with display names. LEFT JOINs keep the row when the
        /// location, category or user is missing, leaving those names null. created_by is read
        /// twice, into InitiatedBy and CreatedBy, and the state columns map to the PpeItemsStatus*
        /// names of the response DTO.
        /// </summary>
        private const string DetailQuery = @"
           SELECT
               ppeItems.id AS Id,
               ppeItems.uid AS Uid,
               ppeItems.organisation_id AS OrganisationId,
               ppeItems.site_id AS SiteId,
               il.location_name AS SiteName,
               ppeItems.category_id AS CategoryId,
               cc.name AS CategoryName,
               ppeItems.created_by AS InitiatedBy,
               u.display_name AS InitiatedByName,
               ppeItems.ppe_items_state 
                   AS PpeItemsStatusName,
               ppeItems.ppe_items_state_type_id 
                   AS PpeItemsStatusId,
               ppeItems.created_on AS CreatedOn,
               ppeItems.modified_on AS ModifiedOn,
               ppeItems.created_by AS CreatedBy,
               ppeItems.modified_by AS ModifiedBy,
               ppeItems.status AS Status
           FROM ppe_items ppeItems
           LEFT JOIN incident_locations il ON il.id = ppeItems.site_id
           LEFT JOIN category_configurations cc
                ON cc.id = ppeItems.category_id
           LEFT JOIN users u ON u.id = ppeItems.created_by
           WHERE ppeItems.organisation_id = @OrgId
             AND ppeItems.id = @PpeItemsId
             AND ppeItems.status = @Status
           LIMIT 1;";

        /// <summary>
        /// ORDER BY id DESC with LIMIT 1 picks the newest active checks row when an item has
        /// several. The next query differs only in the column it reads.
        /// </summary>
        private const string LatestChecksQuery = @"
            SELECT checks
            FROM ppe_items_checks
            WHERE ppe_items_id = @PpeItemsId
              AND status = @Status
            ORDER BY id DESC
            LIMIT 1;";

        /// <summary>
        /// Kept as a separate constant so GetLatestChecksValueAsync selects a whole query rather
        /// than building SQL from a column name.
        /// </summary>
        private const string LatestActionChecksQuery = @"
            SELECT action_checks
            FROM ppe_items_checks
            WHERE ppe_items_id = @PpeItemsId
              AND status = @Status
            ORDER BY id DESC
            LIMIT 1;";

        public PpeItemsRepo(string connectionString) : base(connectionString) { }
        public PpeItemsRepo(MySqlConnection conn) : base(conn) { }

        public async Task<bool> IsValidPpeItemsCategoryIdAsync(
            int orgId,
            int categoryId,
            int moduleId)
        {
            // A zero or negative id returns false without touching the database.
            if (categoryId <= 0)
            {
                return false;
            }

            var parameters = new
            {
                OrgId = orgId,
                CategoryId = categoryId,
                Status = Models.RecordStatus.Active,
                ModuleId = moduleId,
            };

            const string sql = @"
                SELECT COUNT(1)
                FROM category_configurations
                WHERE organisation_id = @OrgId
                  AND status = @Status
                  AND module_id = @ModuleId
                  AND id = @CategoryId;";

            // The connection is opened before the try block, so if OpenConnection throws,
            // CloseConnection is not reached.
            var isOpened = OpenConnection();
            try
            {
                // COUNT(1) over an id match is 0 or 1 in practice, so any positive count means an
                // active category exists for this organisation and module.
                var count = await _conn.ExecuteScalarAsync<int>(sql, parameters).ConfigureAwait(false);
                return count > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns null when no active category matches the id, organisation and module, because
        /// QueryFirstOrDefault gives default(string).
        /// </summary>
        public async Task<string> GetPpeItemsCategoryShortCodeByIdAsync(
            int orgId,
            int categoryId,
            int moduleId) {

            var isOpened = false;

            const string sql = @"
                    SELECT short_code
                    FROM category_configurations
                    WHERE id = @CategoryId
                      AND organisation_id = @OrganisationId
                      AND status = @Status
                      AND module_id = @ModuleId
                    LIMIT 1;";

            var recordStatus = Models.RecordStatus.Active;
            var param = new {
                CategoryId = categoryId,
                OrganisationId = orgId,
                Status = recordStatus,
                ModuleId = moduleId
            };

            try {
                isOpened = OpenConnection();
                var code = await _conn.QueryFirstOrDefaultAsync<string>(sql, param)
                                           .ConfigureAwait(false);

                return code;
            }
            finally {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// EXISTS yields 0 or 1, which Dapper maps to bool. Only active rows count, so the uid of a
        /// soft-deleted item is reported as free.
        /// </summary>
        public async Task<bool> ActivePpeItemsUidExistsAsync(int orgId, string uid) {

            var isOpened = false;
            var recordStatus = Models.RecordStatus.Active;
            var param = new {
                OrgId = orgId,
                Uid = uid,
                Status = recordStatus
            };

            const string sql = @"
                    SELECT EXISTS(
                        SELECT 1
                        FROM ppe_items
                        WHERE organisation_id = @OrgId
                          AND uid = @Uid
                          AND status = @Status);";

            try {
                isOpened = OpenConnection();
                return await _conn.ExecuteScalarAsync<bool>(sql, param)
                                  .ConfigureAwait(false);
            }
            finally {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Unlike ActivePpeItemsUidExistsAsync, there is no status filter here, so uids of inactive
        /// items are included too. The result is an empty list when the organisation has no items.
        /// </summary>
        public async Task<List<string>> GetExistingPpeItemsUidsAsync(int orgId) {

            var isOpened = false;
            var param = new { OrgId = orgId };

            const string sql = @"
                    SELECT uid
                    FROM ppe_items
                    WHERE organisation_id = @OrgId;";

            try {
                isOpened = OpenConnection();
                var result = await _conn.QueryAsync<string>(sql, param)
                                                     .ConfigureAwait(false);
                return result.ToList();
            }
            finally {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// The INSERT and the SELECT LAST_INSERT_ID() run as one batch on one connection.
        /// LAST_INSERT_ID is tracked per connection, and the INSERT returns no result set, so the
        /// scalar read is the new row's id. Parameters bind by property name from the DBO, and its
        /// Id is ignored.
        /// </summary>
        public async Task<int> InsertPpeItemsAsync(Models.PpeItemsDbo ppeItems, IDbTransaction tx = null) {
            bool isOpened = false;
            const string query = @"
                    INSERT INTO ppe_items
                        (uid, organisation_id, site_id, category_id,
                         ppe_items_state,
                         ppe_items_state_type_id, created_on, modified_on,
                         created_by, modified_by, status)
                    VALUES
                        (@Uid, @OrganisationId, @SiteId, @CategoryId,
                         @PpeItemsState,
                         @PpeItemsStateTypeId, @CreatedOn, @ModifiedOn,
                         @CreatedBy, @ModifiedBy, @Status);
                    SELECT LAST_INSERT_ID();";
            try {
                // With a transaction, the connection is expected to be open already, so it is
                // neither opened here nor closed in finally.
                if (tx == null) {
                    isOpened = OpenConnection();
                }
                var ppeItemsId = await _conn.ExecuteScalarAsync<int>(query, ppeItems, tx).ConfigureAwait(false);
                return ppeItemsId;
            }
            finally {
                if (tx == null) {
                    CloseConnection(isOpened);
                }
            }
        }

        /// <summary>
        /// Returns the affected row count. It is 0 when the id is missing, belongs to another
        /// organisation or is not at the status carried in the DBO. uid and the created_* columns
        /// are never changed.
        /// </summary>
        public async Task<int> UpdatePpeItemsAsync(Models.PpeItemsDbo ppeItems, IDbTransaction tx = null) {
            bool isOpened = false;
            const string query = @"
                    UPDATE ppe_items
                    SET
                        site_id = @SiteId,
                        category_id = @CategoryId,
                        ppe_items_state = @PpeItemsState,
                        ppe_items_state_type_id = @PpeItemsStateTypeId,
                        modified_on = @ModifiedOn,
                        modified_by = @ModifiedBy
                    WHERE organisation_id = @OrganisationId
                      AND id = @Id
                      AND status = @Status;";
            try {
                if (tx == null) {
                    isOpened = OpenConnection();
                }
                return await _conn.ExecuteAsync(query, ppeItems, tx).ConfigureAwait(false);
            }
            finally {
                if (tx == null) {
                    CloseConnection(isOpened);
                }
            }
        }


        /// <summary>
        /// Adds one checks row per call and returns the affected count. Nothing here stops several
        /// rows for one item, which is why the read queries use LIMIT 1 or the newest id.
        /// </summary>
        public async Task<int> InsertPpeItemsChecksAsync(Models.PpeItemsChecksDbo ppeItemsChecks, IDbTransaction tx = null) {
            bool isOpened = false;
            const string query = @"
                INSERT INTO ppe_items_checks
                 (ppe_items_id, organisation_id, checks, action_checks,
                 list_page_checks, created_on, modified_on, created_by, modified_by,
                 status, transition_history)
                VALUES
                 (@PpeItemsId, @OrganisationId, @Checks, @ActionChecks,
                 @ListPageChecks, @CreatedOn, @ModifiedOn, @CreatedBy, @ModifiedBy,
                 @Status, @TransitionHistory);";
            try {
                if (tx == null) {
                    isOpened = OpenConnection();
                }
                return await _conn.ExecuteAsync(query, ppeItemsChecks, tx).ConfigureAwait(false);
            }
            finally {
                if (tx == null) {
                    CloseConnection(isOpened);
                }
            }
        }

        /// <summary>
        /// Marks every active checks row of the item inactive, with no organisation filter. The
        /// timestamp is taken in UTC when the parameters are built, and the return value is the
        /// number of rows changed.
        /// </summary>
        public async Task<int> SoftDeletePpeItemsChecksByPpeItemsIdAsync(
            int ppeItemsId,
            int currentUserId,
            IDbTransaction tx = null) {
            bool isOpened = false;
            const string query = @"
                    UPDATE ppe_items_checks
                    SET
                        status = @InactiveStatus,
                        modified_on = @UtcNow,
                        modified_by = @CurrentUserId
                    WHERE ppe_items_id = @PpeItemsId
                      AND status = @ActiveStatus;";

            var parameters = new {
                PpeItemsId = ppeItemsId,
                CurrentUserId = currentUserId,
                UtcNow = DateTime.UtcNow,
                ActiveStatus = Models.RecordStatus.Active,
                InactiveStatus = Models.RecordStatus.Inactive
            };

            try {
                if (tx == null) {
                    isOpened = OpenConnection();
                }
                return await _conn.ExecuteAsync(query, parameters, tx)
                    .ConfigureAwait(false);
            }
            finally {
                if (tx == null) {
                    CloseConnection(isOpened);
                }
            }
        }


        /// <summary>
        /// Updates all active checks rows of the item within the organisation. TransitionHistory is
        /// bound as a parameter, but transition_history is not in the SET list, so this call leaves
        /// the stored history unchanged.
        /// </summary>
        public async Task<int> UpdatePpeItemsChecksAsync(Models.PpeItemsChecksDbo checksDbo, IDbTransaction tx = null) {
            bool isOpened = false;
            const string sql = @"
                    UPDATE ppe_items_checks
                    SET
                        checks = @Checks,
                        action_checks = @ActionChecks,
                        list_page_checks = @ListPageChecks,
                        modified_on = @ModifiedOn,
                        modified_by = @ModifiedBy
                    WHERE ppe_items_id = @PpeItemsId
                      AND organisation_id = @OrganisationId
                      AND status = @Status;";

            var parameters = new {
                Checks = checksDbo.Checks,
                ActionChecks = checksDbo.ActionChecks,
                ListPageChecks = checksDbo.ListPageChecks,
                ModifiedOn = checksDbo.ModifiedOn,
                ModifiedBy = checksDbo.ModifiedBy,
                PpeItemsId = checksDbo.PpeItemsId,
                OrganisationId = checksDbo.OrganisationId,
                Status = Models.RecordStatus.Active,
                TransitionHistory = checksDbo.TransitionHistory
            };

            try {
                if (tx == null) {
                    isOpened = OpenConnection();
                }
                return await _conn.ExecuteAsync(sql, parameters, tx)
                    .ConfigureAwait(false);
            }
            finally {
                if (tx == null) {
                    CloseConnection(isOpened);
                }
            }
        }


        /// <summary>
        /// Returns the raw active item row with no joined names, or null when it is missing or
        /// inactive.
        /// </summary>
        public async Task<Models.PpeItemsDbo> GetPpeItemsByIdRecordAsync(int orgId, int ppeItemsId) {

            bool isOpened = false;
            const string query = @"
                    SELECT
                        id AS Id,
                        uid AS Uid,
                        organisation_id AS OrganisationId,
                        site_id AS SiteId,
                        category_id AS CategoryId,
                        ppe_items_state AS PpeItemsState,
                        ppe_items_state_type_id AS PpeItemsStateTypeId,
                        created_on AS CreatedOn,
                        modified_on AS ModifiedOn,
                        created_by AS CreatedBy,
                        modified_by AS ModifiedBy,
                        status AS Status
                    FROM ppe_items
                    WHERE organisation_id = @OrgId
                      AND id = @PpeItemsId
                      AND status = @Status
                    LIMIT 1;";

            var parameters = new { OrgId = orgId, PpeItemsId = ppeItemsId, Status = Models.RecordStatus.Active };
            try {
                isOpened = OpenConnection();
                return await _conn.QueryFirstOrDefaultAsync<Models.PpeItemsDbo>(query, parameters)
                    .ConfigureAwait(false);
            }
            finally {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// The connection stays open across three queries, the item row and then two checks reads.
        /// The checks helpers use _conn without opening it themselves.
        /// </summary>
        public async Task<PpeItemsResponseDto> GetPpeItemsDetailsByIdAsync(
            int orgId,
            int ppeItemsId) {
            var isOpened = false;

            var parameters = new { OrgId = orgId, PpeItemsId = ppeItemsId, Status = Models.RecordStatus.Active };

            try {
                isOpened = OpenConnection();

                var dto = await _conn.QueryFirstOrDefaultAsync<PpeItemsResponseDto>(
                        DetailQuery, parameters).ConfigureAwait(false);

                // A missing or inactive item returns null before any checks query runs.
                if (dto == null) {
                    return null;
                }

                // The two latest-value reads are independent queries, each taking the newest
                // active checks row on its own. Each value ends up as a JToken, a raw string or
                // null.
                dto.Checks = await GetLatestChecksValueAsync(
                    "checks", ppeItemsId).ConfigureAwait(false);
                dto.ActionChecks = await GetLatestChecksValueAsync(
                    "action_checks", ppeItemsId).ConfigureAwait(false);

                return dto;
            }
            finally {
                CloseConnection(isOpened);
            }
        }

        public async Task<List<int>> GetRecordIdsByCategoryIdsAsync(
            int orgId,
            List<int> categoryIds
        ) {
            var parameters = new
            {
                OrgId = orgId,
                CategoryIds = categoryIds,
                Status = Models.RecordStatus.Active
            };

            const string query = @"
                SELECT id
                FROM ppe_items
                WHERE organisation_id = @OrgId
                  AND category_id IN @CategoryIds
                  AND status = @Status";

            var isOpened = OpenConnection();

            try {
                var ids = await _conn.QueryAsync<int>(
                    query,
                    parameters
                ).ConfigureAwait(false);

                return ids.ToList();
            }
            finally {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Only CategoryTypeId is selected, so every other property of the DTO keeps its default.
        /// Returns null when no active item matches.
        /// </summary>
        public async Task<EntityWorkflowDimensionsDto>
            GetDimensionsDataFromPpeItemsByIdAsync(
                int orgId,
                int ppeItemsId) {

            var isOpened = false;

            const string query = @"
                    SELECT
                        ppeItems.category_id AS CategoryTypeId
                    FROM ppe_items ppeItems
                    WHERE ppeItems.organisation_id = @OrgId
                      AND ppeItems.id = @PpeItemsId
                      AND ppeItems.status = @Status";

            var param = new {
                OrgId = orgId,
                PpeItemsId = ppeItemsId,
                Status = Models.RecordStatus.Active
            };

            try {
                isOpened = OpenConnection();

                var dimensions = await _conn
                    .QueryFirstOrDefaultAsync<EntityWorkflowDimensionsDto>(
                        query,
                        param
                    )
                    .ConfigureAwait(false);

                return dimensions;
            }
            finally {
                CloseConnection(isOpened);
            }
        }

        public async Task<PpeItemsListResponseDto> GetAllPpeItemsAsync(
            int orgId, PpeItemsFilterParamDto filter) {
            var isOpened = false;
            try {
                // A null filter becomes a default filter, so the later filter.PpeItemsStatusId
                // reads do not fail.
                filter ??= new PpeItemsFilterParamDto();
                // The module id is looked up by module name through a repository built on the same
                // connection object, before OpenConnection is called below.
                int moduleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("PPE Items");
                var hasPaging = IncidentReporter.DAL.Helpers.V2ModuleListQuery.HasPaging(filter);
                var sortColumn = ListQuery.GetSortColumn(filter);
                var sortOrder = IncidentReporter.DAL.Helpers.V2ModuleListQuery.GetSortOrder(filter);
                // The SQL text is built before the connection opens. The same filter is passed to
                // BuildParameters so the parameters match the placeholders that AppendFilters
                // wrote.
                var query = BuildGetAllQuery(filter, hasPaging, sortColumn, sortOrder);

                isOpened = OpenConnection();

                var rows = new List<PpeItemsResponseDto>();
                int totalRecords = 0;
                var param = ListQuery.BuildParameters(orgId, moduleId, filter, filter.PpeItemsStatusId);
                // In paged mode the batch returns two result sets, which must be read in order:
                // the page rows, then the unpaged total. For example, 45 matching items with a
                // page size of 10 give 10 rows and TotalRecords = 45.
                if (hasPaging) {
                    using var result = await _conn.QueryMultipleAsync(query, param)
                        .ConfigureAwait(false);
                    rows = (await result.ReadAsync<PpeItemsResponseDto>().ConfigureAwait(false))
                        .ToList();
                    // FOUND_ROWS is cast to SIGNED in the SQL, so it is read as long and then
                    // narrowed to int.
                    totalRecords = Convert.ToInt32((await result.ReadAsync<long>().ConfigureAwait(false))
                        .ToList().FirstOrDefault());
                }
                else {
                    // Without paging the whole result is fetched, so the total is simply the
                    // number of rows returned.
                    rows = (await _conn.QueryAsync<PpeItemsResponseDto>(query, param)
                        .ConfigureAwait(false)).ToList();
                    totalRecords = rows.Count;
                }

                var response = new PpeItemsListResponseDto {
                    PpeItemsList = rows,
                    TotalRecords = totalRecords
                };
                return response;
            }
            finally {
                CloseConnection(isOpened);
            }
        }

        private Task<object> GetLatestChecksValueAsync(
            string columnName,
            int ppeItemsId) {
            // Only the two known column names are accepted; any other value throws
            // ArgumentOutOfRangeException, so no caller text reaches the SQL.
            var query = columnName switch {
                "checks" => LatestChecksQuery,
                "action_checks" => LatestActionChecksQuery,
                _ => throw new ArgumentOutOfRangeException(nameof(columnName))
            };

            return ReadLatestChecksValueAsync(query, ppeItemsId);
        }

        private async Task<object> ReadLatestChecksValueAsync(
            string query,
            int ppeItemsId) {
            // Uses _conn without opening it, so the caller must already hold the connection open,
            // as GetPpeItemsDetailsByIdAsync does.
            var rawValue = await _conn.QueryFirstOrDefaultAsync<string>(query,
                new {
                    PpeItemsId = ppeItemsId,
                    Status = Models.RecordStatus.Active
                })
                .ConfigureAwait(false);

            // A missing row, an empty value or a whitespace-only value all return null.
            if (string.IsNullOrWhiteSpace(rawValue)) {
                return null;
            }

            // Valid JSON comes back as a JToken. Anything that fails to parse is returned as the
            // original string, so callers may receive a JToken, a string or null.
            try {
                return JToken.Parse(rawValue);
            }
            catch {
                return rawValue;
            }
        }

        private static string BuildGetAllQuery(
            PpeItemsFilterParamDto filter,
            bool hasPaging,
            string sortColumn,
            string sortOrder) {
            var sql = new StringBuilder();

            // SQL_CALC_FOUND_ROWS is added only in paged mode, so that FOUND_ROWS() at the end
            // reports the total while ignoring LIMIT.
            sql.Append(hasPaging ? "SELECT SQL_CALC_FOUND_ROWS " : "SELECT ");
            // The checks join has no LIMIT. Each active checks row of an item produces its own
            // output row, and an item with no active checks row still appears, with null
            // ActionChecks and ListPageChecks.
            sql.Append(@"
                ppeItems.id AS Id,
                ppeItems.uid AS Uid,
                ppeItems.organisation_id AS OrganisationId,
                ppeItems.site_id AS SiteId,
                il.location_name AS SiteName,
                ppeItems.category_id AS CategoryId,
                cc.name AS CategoryName,
                ppeItems.created_by AS InitiatedBy,
                u.display_name AS InitiatedByName,
                ppeItems.ppe_items_state 
                    AS PpeItemsStatusName,
                ppeItems.ppe_items_state_type_id 
                    AS PpeItemsStatusId,
                ppeItems.created_on AS CreatedOn,
                ppeItems.modified_on AS ModifiedOn,
                ppeItems.created_by AS CreatedBy,
                ppeItems.modified_by AS ModifiedBy,
                ppeItems.status AS Status,
                bmc.action_checks AS ActionChecks,
                bmc.list_page_checks AS ListPageChecks
            FROM ppe_items ppeItems
            LEFT JOIN incident_locations il ON il.id = ppeItems.site_id
            LEFT JOIN category_configurations cc ON cc.id = ppeItems.category_id
            LEFT JOIN users u ON u.id = ppeItems.created_by
            LEFT JOIN ppe_items_checks bmc
                ON bmc.ppe_items_id = ppeItems.id
                AND bmc.status = @Status
            WHERE ppeItems.organisation_id = @OrgId
              AND ppeItems.status = @Status");

            // Helper filters are appended after the fixed organisation and status conditions, and
            // before ORDER BY and LIMIT.
            ListQuery.AppendFilters(sql, filter, filter.PpeItemsStatusId);

            // The sort column and order are written into the SQL text as given by GetSortColumn
            // and GetSortOrder, not bound as parameters.
            sql.Append($" ORDER BY {sortColumn} {sortOrder}");

            if (hasPaging) {
                // In MySQL, LIMIT a, b takes a as a row offset, so the value bound to @PageNumber
                // acts as an offset, not a page index. For example, an offset of 20 with a limit
                // of 10 returns rows 21 to 30.
                sql.Append(" LIMIT @PageNumber, @PageLimit; ");
                // A second statement in the same batch returns the total; it must follow the paged
                // SELECT on the same connection.
                sql.Append("SELECT CAST(FOUND_ROWS() AS SIGNED);");
            }

            return sql.ToString();
        }

        /// <summary>
        /// Returns true only when an active row of this organisation changed to inactive; a
        /// missing, already inactive or foreign item gives false. Checks rows are not touched here.
        /// SoftDeletePpeItemsChecksByPpeItemsIdAsync handles them, and passing both calls the same
        /// transaction makes the two updates commit together.
        /// </summary>
        public async Task<bool> SoftDeletePpeItemsAsync(
            int orgId,
            int ppeItemsId,
            int currentUserId,
            IDbTransaction tx = null) {
            bool isOpened = false;
            const string sql = @"
                    UPDATE ppe_items
                    SET
                        status = @InactiveStatus,
                        modified_on = @UtcNow,
                        modified_by = @CurrentUserId
                    WHERE organisation_id = @OrgId
                      AND id = @PpeItemsId
                      AND status = @ActiveStatus;";

            var parameters = new {
                OrgId = orgId,
                PpeItemsId = ppeItemsId,
                CurrentUserId = currentUserId,
                UtcNow = DateTime.UtcNow,
                ActiveStatus = Models.RecordStatus.Active,
                InactiveStatus = Models.RecordStatus.Inactive
            };

            try {
                if (tx == null) {
                    isOpened = OpenConnection();
                }
                var rows = await _conn.ExecuteAsync(sql, parameters, tx)
                    .ConfigureAwait(false);
                return rows > 0;
            }
            finally {
                if (tx == null) {
                    CloseConnection(isOpened);
                }
            }
        }

        /// <summary>
        /// There is no ORDER BY, so when several active checks rows exist, which one is returned is
        /// not fixed, unlike the newest-id queries above. There is no organisation filter, and the
        /// result is null when no active row exists.
        /// </summary>
        public async Task<Models.PpeItemsChecksDbo> GetPpeItemsChecksAsync(
            int ppeItemsId) {
            bool isOpened = false;
            const string query = @"
            SELECT checks AS Checks, 
                action_checks AS ActionChecks, 
                list_page_checks AS ListPageChecks
            FROM ppe_items_checks
            WHERE ppe_items_id = @PpeItemsId AND status = @Status
            LIMIT 1;
        ";
            try {
                isOpened = OpenConnection();

                var param = new {
                    PpeItemsId = ppeItemsId,
                    Status = Models.RecordStatus.Active
                };

                var bmChecks = await _conn.QueryFirstOrDefaultAsync<Models.PpeItemsChecksDbo>(query, param)
                    .ConfigureAwait(false);

                return bmChecks;
            }
            finally {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the stored history text unparsed, or null when the item has no active checks
        /// row. Like the method above, it has no ORDER BY when several rows are active.
        /// </summary>
        public async Task<string> GetPpeItemsTransitionHistoryAsync(
            int ppeItemsId) {
            bool isOpened = false;
            const string query = @"
            SELECT transition_history AS TransitionHistory
            FROM ppe_items_checks
            WHERE ppe_items_id = @PpeItemsId AND status = @Status
            LIMIT 1;
        ";
            try {
                isOpened = OpenConnection();

                var param = new {
                    PpeItemsId = ppeItemsId,
                    Status = Models.RecordStatus.Active
                };

                var transitionHistory = await _conn.QueryFirstOrDefaultAsync<string>(query, param)
                    .ConfigureAwait(false);

                return transitionHistory;
            }
            finally {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// A synchronous call that opens the connection and hands it to the shared helper together
        /// with this module's table and column names. Those names must match the ppe_items and
        /// ppe_items_checks schema used elsewhere in this class.
        /// </summary>
        public List<int> GetPendingWithMePpeItemsIds(int orgId, int moduleId, int currentUserId) {
            var isOpened = false;
            try {
                isOpened = OpenConnection();
                return PendingWithMeQueryHelper.GetPendingWithMeEntityIds(
                    _conn, orgId, moduleId, currentUserId,
                    "ppe_items",
                    "ppe_items_checks",
                    "ppe_items_id",
                    "ppe_items_state",
                    "ppe_items_state_type_id",
                    "category_id",
                    "created_by");
            }
            finally {
                CloseConnection(isOpened);
            }
        }
    }
}

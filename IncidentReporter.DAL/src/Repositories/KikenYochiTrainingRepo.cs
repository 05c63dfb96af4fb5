/*
 * Reads and writes kiken_yochi_training records and their kiken_yochi_training_checks rows in
 * MySQL through Dapper, over the _conn connection held by BaseRepo. Each public method opens that
 * connection for its own call and closes it in a finally block. The write methods that take an
 * IDbTransaction do this only when no transaction is passed; otherwise they leave opening and
 * closing to the transaction's owner. Records are soft-deleted by moving status from Active to
 * Inactive, and most reads keep only Active rows. The paged list is built from a filter DTO by
 * private helpers: a paging check, a fixed sort column and direction, SQL text with optional
 * clauses, and a DynamicParameters set whose names must match the clauses that were appended.
 */
using Dapper;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.KikenYochiTraining;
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
    /// Data access for one training entity and its checks rows. Every method here runs its SQL on
    /// the inherited _conn connection.
    /// </summary>
    public class KikenYochiTrainingRepo : BaseRepo
    {
        public KikenYochiTrainingRepo(string connectionString) : base(connectionString) { }
        /// <summary>
        /// Takes an existing MySqlConnection instead of a connection string. This lets several
        /// repositories work over one connection, as GetAllKikenYochiTrainingAsync does when it
        /// passes _conn to TaltetorRepo.
        /// </summary>
        public KikenYochiTrainingRepo(MySql.Data.MySqlClient.MySqlConnection conn) : base(conn) { }

        // IsValidKikenYochiTrainingCategoryIdAsync — checks if the category id exists and is
        // active for the given organisation and module
        public async Task<bool> IsValidKikenYochiTrainingCategoryIdAsync(
            int orgId,
            int categoryId,
            int moduleId)
        {
            // Non-positive ids are rejected here without any query, so categoryId 0 or -5 gives
            // false at once.
            if (categoryId <= 0)
            {
                return false;
            }

            bool isOpened = false;

            try
            {
                // The value OpenConnection returns is kept so the finally block can hand it back
                // to CloseConnection, pairing the close with this call's open.
                isOpened = OpenConnection();

                // COUNT(1) always returns one row, so ExecuteScalar gets a number even when
                // nothing matches. The category must belong to the org, sit under the same module
                // and be Active, so an inactive id or an id from another module counts as 0.
                int matchedCount = await _conn.ExecuteScalarAsync<int>(
                    @"
                    SELECT COUNT(1)
                    FROM category_configurations
                    WHERE organisation_id = @OrgId
                      AND status = @Status
                      AND module_id = @ModuleId
                      AND id = @CategoryId;",
                    new
                    {
                        OrgId = orgId,
                        CategoryId = categoryId,
                        Status = (int)RecordStatus.Active,
                        ModuleId = moduleId
                    }).ConfigureAwait(false);

                return matchedCount > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        // GetKikenYochiTrainingCategoryShortCodeByIdAsync — returns the short_code for the
        // given category config id within the specified org and module
        public async Task<string> GetKikenYochiTrainingCategoryShortCodeByIdAsync(
            int orgId,
            int categoryId,
            int moduleId)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                // QueryFirstOrDefault yields null when no Active row matches, so callers get null
                // rather than an exception for an unknown, inactive or other-org category.
                string shortCode = await _conn.QueryFirstOrDefaultAsync<string>(
                    @"
                    SELECT short_code
                    FROM category_configurations
                    WHERE id = @CategoryId
                      AND organisation_id = @OrganisationId
                      AND status = @Status
                      AND module_id = @ModuleId
                    LIMIT 1;",
                    new
                    {
                        CategoryId = categoryId,
                        OrganisationId = orgId,
                        Status = (int) RecordStatus.Active,
                        ModuleId = moduleId
                    }).ConfigureAwait(false);

                return shortCode;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        // GetExistingKikenYochiTrainingUidsAsync — returns all existing Kiken Yochi Training UIDs for the org (not filtered by status)
        public async Task<List<string>> GetExistingKikenYochiTrainingUidsAsync(int orgId)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                // There is no status filter here, so soft-deleted trainings keep their uid in the
                // result and the list covers every uid stored for the org.
                IEnumerable<string> uids = await _conn.QueryAsync<string>(
                    @"
                    SELECT uid
                    FROM kiken_yochi_training
                    WHERE organisation_id = @OrgId;",
                    new
                    {
                        OrgId = orgId
                    }).ConfigureAwait(false);

                return uids.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        // InsertKikenYochiTrainingAsync — inserts a new Kiken Yochi Training record and returns the generated Id
        public async Task<int> InsertKikenYochiTrainingAsync(KikenYochiTrainingDbo kikenYochiTraining, IDbTransaction tx = null)
        {
            bool isOpened = false;

            try
            {
                // When a transaction is passed, it is handed to Dapper together with _conn, so it
                // has to be on that same connection, which the caller keeps open. Only without a
                // transaction does this method open the connection and later close it.
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                // The INSERT and SELECT LAST_INSERT_ID() run as one command on the same
                // connection, and ExecuteScalar reads the single value the SELECT returns, which
                // is the new auto-increment id. Id itself is not inserted; every other column
                // comes from the DBO property of the matching name.
                return await _conn.ExecuteScalarAsync<int>(
                    @"
                    INSERT INTO kiken_yochi_training
                        (uid, organisation_id, site_id, category_id,
                         kiken_yochi_training_state,
                         kiken_yochi_training_state_type_id, created_on, modified_on,
                         created_by, modified_by, status)
                    VALUES
                        (@Uid, @OrganisationId, @SiteId, @CategoryId,
                         @KikenYochiTrainingState,
                         @KikenYochiTrainingStateTypeId, @CreatedOn, @ModifiedOn,
                         @CreatedBy, @ModifiedBy, @Status);
                    SELECT LAST_INSERT_ID();", kikenYochiTraining, tx).ConfigureAwait(false);
            }
            finally
            {
                // This repeats the null check from above so the close stays paired with the open;
                // with a transaction, the connection stays open for the caller's next steps.
                if (tx == null)
                {
                    CloseConnection(isOpened);
                }
            }
        }

        // UpdateKikenYochiTrainingAsync — updates an existing Kiken Yochi Training record by org and id
        public async Task<int> UpdateKikenYochiTrainingAsync(KikenYochiTrainingDbo kikenYochiTraining, IDbTransaction tx = null)
        {
            bool isOpened = false;

            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                // Returns the affected-row count. The WHERE takes Id, OrganisationId and Status
                // from the DBO, so a record of another org, or one whose stored status differs
                // from the DBO's Status, is not updated and the result is 0. The uid, created_on,
                // created_by and status columns are never rewritten here.
                return await _conn.ExecuteAsync(
                    @"
                    UPDATE kiken_yochi_training
                    SET
                        site_id = @SiteId,
                        category_id = @CategoryId,
                        kiken_yochi_training_state = @KikenYochiTrainingState,
                        kiken_yochi_training_state_type_id = @KikenYochiTrainingStateTypeId,
                        modified_on = @ModifiedOn,
                        modified_by = @ModifiedBy
                    WHERE organisation_id = @OrganisationId
                      AND id = @Id
                      AND status = @Status;", kikenYochiTraining, tx).ConfigureAwait(false);
            }
            finally
            {
                if (tx == null)
                {
                    CloseConnection(isOpened);
                }
            }
        }

        // InsertKikenYochiTrainingChecksAsync — inserts a new kiken_yochi_training_checks record for the given Kiken Yochi Training
        public async Task<int> InsertKikenYochiTrainingChecksAsync(KikenYochiTrainingChecksDbo kikenYochiTrainingChecks, IDbTransaction tx = null)
        {
            bool isOpened = false;

            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                // Returns the affected-row count. transition_history is written here on insert;
                // the SET list in UpdateKikenYochiTrainingChecksAsync does not include that
                // column.
                return await _conn.ExecuteAsync(
                @"
                INSERT INTO kiken_yochi_training_checks
                 (kiken_yochi_training_id, organisation_id, checks, action_checks, list_page_checks,
                 created_on, modified_on, created_by, modified_by, status, transition_history)
                VALUES
                 (@KikenYochiTrainingId, @OrganisationId, @Checks, @ActionChecks, @ListPageChecks,
                 @CreatedOn, @ModifiedOn, @CreatedBy, @ModifiedBy, @Status, @TransitionHistory);", kikenYochiTrainingChecks, tx).ConfigureAwait(false);
            }
            finally
            {
                if (tx == null)
                {
                    CloseConnection(isOpened);
                }
            }
        }

        // SoftDeleteKikenYochiTrainingChecksByKikenYochiTrainingIdAsync — soft deletes all active checks records for the given Kiken Yochi Training
        public async Task<int> SoftDeleteKikenYochiTrainingChecksByKikenYochiTrainingIdAsync(
            int kikenYochiTrainingId,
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

                // Matches by training id and Active status only, not by organisation, and marks
                // every active checks row of that training Inactive. The return value is the
                // number of rows retired, or 0 when none were active. The timestamp comes from
                // DateTime.UtcNow in the application, not from the database clock.
                return await _conn.ExecuteAsync(
                    @"
                    UPDATE kiken_yochi_training_checks
                    SET
                        status = @InactiveStatus,
                        modified_on = @UtcNow,
                        modified_by = @CurrentUserId
                    WHERE kiken_yochi_training_id = @KikenYochiTrainingId
                      AND status = @ActiveStatus;",
                    new
                    {
                        KikenYochiTrainingId = kikenYochiTrainingId,
                        CurrentUserId = currentUserId,
                        UtcNow = DateTime.UtcNow,
                        ActiveStatus = (int) RecordStatus.Active,
                        InactiveStatus = (int) RecordStatus.Inactive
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

        // UpdateKikenYochiTrainingChecksAsync — updates Entity checks columns for the given Kiken Yochi Training
        public async Task<int> UpdateKikenYochiTrainingChecksAsync(KikenYochiTrainingChecksDbo checksDbo, IDbTransaction tx = null)
        {
            bool isOpened = false;

            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                // Only Active checks rows of the training within the given org are changed, and
                // the status filter is fixed to Active here rather than read from the DBO. Columns
                // not named in SET, such as transition_history, keep their stored values.
                return await _conn.ExecuteAsync(
                @"
                    UPDATE kiken_yochi_training_checks
                    SET
                        checks = @Checks,
                        action_checks = @ActionChecks,
                        list_page_checks = @ListPageChecks,
                        modified_on = @ModifiedOn,
                        modified_by = @ModifiedBy
                    WHERE kiken_yochi_training_id = @KikenYochiTrainingId
                      AND organisation_id = @OrganisationId
                      AND status = @Status;",
                    new
                    {
                        Checks = checksDbo.Checks,
                        ActionChecks = checksDbo.ActionChecks,
                        ListPageChecks = checksDbo.ListPageChecks,
                        ModifiedOn = checksDbo.ModifiedOn,
                        ModifiedBy = checksDbo.ModifiedBy,
                        KikenYochiTrainingId = checksDbo.KikenYochiTrainingId,
                        OrganisationId = checksDbo.OrganisationId,
                        Status = (int) RecordStatus.Active,
                        TransitionHistory = checksDbo.TransitionHistory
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

        // GetKikenYochiTrainingByIdRecordAsync — returns the Kiken Yochi Training record for the given org and id, or null if not found
        public async Task<KikenYochiTrainingDbo> GetKikenYochiTrainingByIdRecordAsync(int orgId, int kikenYochiTrainingId)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                // Columns are aliased to the DBO property names so Dapper can map them. The result
                // is null when the id does not exist, belongs to another org or has been
                // soft-deleted.
                KikenYochiTrainingDbo record = await _conn.QueryFirstOrDefaultAsync<KikenYochiTrainingDbo>(
                    @"
                    SELECT
                        id AS Id,
                        uid AS Uid,
                        organisation_id AS OrganisationId,
                        site_id AS SiteId,
                        category_id AS CategoryId,
                        kiken_yochi_training_state AS KikenYochiTrainingState,
                        kiken_yochi_training_state_type_id AS KikenYochiTrainingStateTypeId,
                        created_on AS CreatedOn,
                        modified_on AS ModifiedOn,
                        created_by AS CreatedBy,
                        modified_by AS ModifiedBy,
                        status AS Status
                    FROM kiken_yochi_training
                    WHERE organisation_id = @OrgId
                      AND id = @KikenYochiTrainingId
                      AND status = @Status
                    LIMIT 1;",
                    new
                    {
                        OrgId = orgId,
                        KikenYochiTrainingId = kikenYochiTrainingId,
                        Status = (int)RecordStatus.Active
                    }).ConfigureAwait(false);

                return record;
            }

            finally
            {
                CloseConnection(isOpened);
            }
        }

        // GetKikenYochiTrainingDetailsByIdAsync — returns the Kiken Yochi Training details with checks for the given org and id, or null if not found
        public async Task<KikenYochiTrainingResponseDto> GetKikenYochiTrainingDetailsByIdAsync(int orgId, int kikenYochiTrainingId)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                // The LEFT JOINs keep the training even when its site, category or creator row is
                // missing; SiteName, CategoryName or InitiatedByName then come back null.
                // created_by fills both InitiatedBy and CreatedBy, and the two state columns fill
                // the status name and status id fields.
                KikenYochiTrainingResponseDto response =
                    await _conn.QueryFirstOrDefaultAsync<KikenYochiTrainingResponseDto>(
                    @"
                   SELECT
                       kikenYochiTraining.id AS Id,
                       kikenYochiTraining.uid AS Uid,
                       kikenYochiTraining.organisation_id AS OrganisationId,
                       kikenYochiTraining.site_id AS SiteId,
                       il.location_name AS SiteName,
                       kikenYochiTraining.category_id AS CategoryId,
                       cc.name AS CategoryName,
                       kikenYochiTraining.created_by AS InitiatedBy,
                       u.display_name AS InitiatedByName,
                       kikenYochiTraining.kiken_yochi_training_state 
                           AS KikenYochiTrainingStatusName,
                       kikenYochiTraining.kiken_yochi_training_state_type_id 
                           AS KikenYochiTrainingStatusId,
                       kikenYochiTraining.created_on AS CreatedOn,
                       kikenYochiTraining.modified_on AS ModifiedOn,
                       kikenYochiTraining.created_by AS CreatedBy,
                       kikenYochiTraining.modified_by AS ModifiedBy,
                       kikenYochiTraining.status AS Status
                   FROM kiken_yochi_training kikenYochiTraining
                   LEFT JOIN incident_locations il ON il.id = kikenYochiTraining.site_id
                   LEFT JOIN category_configurations cc ON cc.id = kikenYochiTraining.category_id
                   LEFT JOIN users u ON u.id = kikenYochiTraining.created_by
                   WHERE kikenYochiTraining.organisation_id = @OrgId
                     AND kikenYochiTraining.id = @KikenYochiTrainingId
                     AND kikenYochiTraining.status = @Status
                   LIMIT 1;",
                    new
                    {
                        OrgId = orgId,
                        KikenYochiTrainingId = kikenYochiTrainingId,
                        Status = (int)RecordStatus.Active
                    }).ConfigureAwait(false);

                // Returns early, before the checks lookups, so a missing, inactive or other-org
                // training never gets checks attached.
                if (response == null)
                {
                    return null;
                }

                // Scoped by training id and Active status only, since the org check already passed
                // above. ORDER BY id DESC picks the newest active checks row when there is more
                // than one.
                string checks = await _conn.QueryFirstOrDefaultAsync<string>(
                    @"
                    SELECT checks
                    FROM kiken_yochi_training_checks
                    WHERE kiken_yochi_training_id = @KikenYochiTrainingId
                      AND status = @Status
                    ORDER BY id DESC
                    LIMIT 1;",
                    new
                    {
                        KikenYochiTrainingId = kikenYochiTrainingId,
                        Status = (int)RecordStatus.Active
                    }).ConfigureAwait(false);

                // Blank or missing checks leave response.Checks untouched.
                if (!string.IsNullOrWhiteSpace(checks))
                {
                    try
                    {
                        // Valid JSON becomes a JToken so it is passed on as structured data; text
                        // that fails to parse is kept as the raw string. For example, {"a":1}
                        // becomes an object token, while abc stays the string abc.
                        response.Checks = JToken.Parse(checks);
                    }
                    catch
                    {
                        response.Checks = checks;
                    }
                }

                // A second query against the newest active row fetches action_checks. It is
                // handled the same way as checks: parsed to a JToken when it is JSON, kept as the
                // raw string otherwise, and left unset when blank.
                string actionChecks = await _conn.QueryFirstOrDefaultAsync<string>(
                    @"
                    SELECT action_checks
                    FROM kiken_yochi_training_checks
                    WHERE kiken_yochi_training_id = @KikenYochiTrainingId
                      AND status = @Status
                    ORDER BY id DESC
                    LIMIT 1;",
                    new
                    {
                        KikenYochiTrainingId = kikenYochiTrainingId,
                        Status = (int)RecordStatus.Active
                    }).ConfigureAwait(false);

                if (!string.IsNullOrWhiteSpace(actionChecks))
                {
                    try
                    {
                        response.ActionChecks = JToken.Parse(actionChecks);
                    }
                    catch
                    {
                        response.ActionChecks = actionChecks;
                    }
                }

                return response;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        // GetRecordIdsByCategoryIdsAsync — fetches kiken yochi training ids for a given organisation and category ids
        public async Task<List<int>> GetRecordIdsByCategoryIdsAsync(int orgId, List<int> categoryIds)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                // Dapper expands IN @CategoryIds into one parameter per list entry. An empty list
                // is rewritten into a clause that matches nothing, so the result is then an empty
                // list.
                IEnumerable<int> ids = await _conn.QueryAsync<int>(
                    @"
                    SELECT id
                    FROM kiken_yochi_training
                    WHERE organisation_id = @OrgId
                      AND category_id IN @CategoryIds
                      AND status = @Status",
                    new
                    {
                        OrgId = orgId,
                        CategoryIds = categoryIds,
                        Status = (int)RecordStatus.Active
                    }).ConfigureAwait(false);

                return ids.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        // GetDimensionsDataFromKikenYochiTrainingByIdAsync — fetches the Category Type dimension
        // for a given kiken yochi training id scoped to the organisation
        public async Task<EntityWorkflowDimensionsDto> GetDimensionsDataFromKikenYochiTrainingByIdAsync(
            int orgId,
            int kikenYochiTrainingId)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                // Only CategoryTypeId is filled, from the training's category_id. The result is
                // null when no Active row of that org has the given id.
                EntityWorkflowDimensionsDto dimensions =
                    await _conn.QueryFirstOrDefaultAsync<EntityWorkflowDimensionsDto>(
                        @"
                    SELECT
                        kikenYochiTraining.category_id AS CategoryTypeId
                    FROM kiken_yochi_training kikenYochiTraining
                    WHERE kikenYochiTraining.organisation_id = @OrgId
                      AND kikenYochiTraining.id = @KikenYochiTrainingId
                      AND kikenYochiTraining.status = @Status",
                        new
                        {
                            OrgId = orgId,
                            KikenYochiTrainingId = kikenYochiTrainingId,
                            Status = (int) RecordStatus.Active
                        }).ConfigureAwait(false);

                return dimensions;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        // GetAllKikenYochiTrainingAsync — returns paginated kiken yochi training list with filters, sorting, association exists checks and total records
        public async Task<KikenYochiTrainingListResponseDto> GetAllKikenYochiTrainingAsync(
            int orgId,
            KikenYochiTrainingFilterParamDto filter)
        {
            bool isOpened = false;

            try
            {
                // A null filter becomes an empty one, so the helpers below can read its properties
                // directly. With an empty filter, paging is off and sorting falls back to
                // kikenYochiTraining.id DESC.
                filter = filter ?? new KikenYochiTrainingFilterParamDto();

                // The module id is looked up by its name text over the shared connection. It feeds
                // @SourceModuleId in the association EXISTS clauses.
                TaltetorRepo taltetorRepo = new TaltetorRepo(_conn);
                int sourceModuleId = taltetorRepo.GetMimetoModuleIdByModuleName(
                    "Kiken Yochi Training");

                // The query text and the parameter set are built from the same filter and must
                // agree. Every @ name the text uses needs a bound value, and hasPaging decides
                // both the two-statement form of the text and whether an offset is computed.
                bool hasPaging = HasPaging(filter);
                string sortColumn = GetSortColumn(filter);
                string sortOrder = GetSortOrder(filter);
                string query = BuildGetAllQuery(filter, hasPaging, sortColumn, sortOrder);

                isOpened = OpenConnection();

                List<KikenYochiTrainingResponseDto> rows =
                    new List<KikenYochiTrainingResponseDto>();

                int totalRecords = 0;
                DynamicParameters queryParams = BuildGetAllParameters(orgId, sourceModuleId, filter);

                // With paging, the text holds two statements, the page select and the FOUND_ROWS
                // count. The GridReader reads them in that order on the same connection.
                if (hasPaging)
                {
                    using (SqlMapper.GridReader result = await _conn.QueryMultipleAsync(
                        query,
                        queryParams).ConfigureAwait(false))
                    {
                        rows = (await result.ReadAsync<KikenYochiTrainingResponseDto>(true)
                            .ConfigureAwait(false)).ToList();

                        // FOUND_ROWS() reports how many rows the SQL_CALC_FOUND_ROWS select
                        // matched before LIMIT, cast to SIGNED so it reads as a long. For example,
                        // 53 matches with a limit of 20 give 20 rows and TotalRecords 53.
                        totalRecords = Convert.ToInt32(
                            (await result.ReadAsync<long>(true)
                                .ConfigureAwait(false)).ToList().FirstOrDefault());
                    }
                }
                else
                {
                    rows = (await _conn.QueryAsync<KikenYochiTrainingResponseDto>(
                        query,
                        queryParams
                    ).ConfigureAwait(false)).ToList();

                    // Without paging, every match is returned, so the total is simply the row
                    // count.
                    totalRecords = rows.Count;
                }

                return new KikenYochiTrainingListResponseDto
                {
                    KikenYochiTrainingList = rows,
                    TotalRecords = totalRecords
                };
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        // HasPaging — checks whether pagination params are valid
        private static bool HasPaging(KikenYochiTrainingFilterParamDto filter)
        {
            // PageNumber only needs a value, because 0 or negative numbers are clamped later by
            // GetPageOffset. PageLimit must be positive, so a limit of 0 turns paging off and
            // every matching row is returned.
            return filter.PageNumber.HasValue
                && filter.PageLimit.HasValue
                && filter.PageLimit.Value > 0;
        }

        // GetSortColumn — maps API sort column names to SQL columns
        private static string GetSortColumn(KikenYochiTrainingFilterParamDto filter)
        {
            // Only the first requested column counts; a null or empty list falls to the default
            // column.
            string sortColumnValue = filter.SortingColumn?.FirstOrDefault() ?? string.Empty;

            // The input is trimmed and lower-cased before matching, so " SiteName " maps to
            // il.location_name. The returned text is pasted into ORDER BY, so only these fixed
            // column names ever reach the SQL, and any unknown name sorts by
            // kikenYochiTraining.id.
            switch (sortColumnValue.Trim().ToLowerInvariant())
            {
                case "uid":
                    return "kikenYochiTraining.uid";
                case "id":
                    return "kikenYochiTraining.id";
                case "site":
                case "sitename":
                    return "il.location_name";
                case "category":
                case "categoryname":
                    return "cc.name";
                case "department":
                case "departmentname":
                    return "kikenYochiTraining.id";
                case "requestedby":
                case "initiatedby":
                    return "u.display_name";
                case "status":
                    return "kikenYochiTraining.kiken_yochi_training_state";
                case "createdon":
                    return "kikenYochiTraining.created_on";
                case "modifiedon":
                    return "kikenYochiTraining.modified_on";
                default:
                    return "kikenYochiTraining.id";
            }
        }

        // GetSortOrder — converts API sort order to SQL ORDER BY direction
        private static string GetSortOrder(KikenYochiTrainingFilterParamDto filter)
        {
            // Only "asc", in any letter case, as the first entry gives ascending order. Null, an
            // empty list, "ascending" or anything else gives DESC.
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

        // BuildGetAllQuery — builds the paginated list query and optional count query
        private static string BuildGetAllQuery(
            KikenYochiTrainingFilterParamDto filter,
            bool hasPaging,
            string sortColumn,
            string sortOrder)
        {
            var query = new StringBuilder();

            // SQL_CALC_FOUND_ROWS is added only when paging, so that the trailing FOUND_ROWS()
            // select can count the matches beyond the LIMIT.
            query.Append(hasPaging ? "SELECT SQL_CALC_FOUND_ROWS " : "SELECT ");

            // Site, category and creator are joined for their display names, and active checks
            // rows are joined for ActionChecks and ListPageChecks. @Status is used both in the
            // checks join and in the main WHERE. A training with no active checks row still
            // appears, with those two fields null, and each additional active checks row adds
            // another result row.
            query.Append(@"
                kikenYochiTraining.id AS Id,
                kikenYochiTraining.uid AS Uid,
                kikenYochiTraining.organisation_id AS OrganisationId,
                kikenYochiTraining.site_id AS SiteId,
                il.location_name AS SiteName,
                kikenYochiTraining.category_id AS CategoryId,
                cc.name AS CategoryName,
                kikenYochiTraining.created_by AS InitiatedBy,
                u.display_name AS InitiatedByName,
                kikenYochiTraining.kiken_yochi_training_state 
                    AS KikenYochiTrainingStatusName,
                kikenYochiTraining.kiken_yochi_training_state_type_id 
                    AS KikenYochiTrainingStatusId,
                kikenYochiTraining.created_on AS CreatedOn,
                kikenYochiTraining.modified_on AS ModifiedOn,
                kikenYochiTraining.created_by AS CreatedBy,
                kikenYochiTraining.modified_by AS ModifiedBy,
                kikenYochiTraining.status AS Status,
                bmc.action_checks AS ActionChecks,
                bmc.list_page_checks AS ListPageChecks
            FROM kiken_yochi_training kikenYochiTraining
            LEFT JOIN incident_locations il ON il.id = kikenYochiTraining.site_id
            LEFT JOIN category_configurations cc ON cc.id = kikenYochiTraining.category_id
            LEFT JOIN users u ON u.id = kikenYochiTraining.created_by
            LEFT JOIN kiken_yochi_training_checks bmc
                ON bmc.kiken_yochi_training_id = kikenYochiTraining.id
                AND bmc.status = @Status
            WHERE kikenYochiTraining.organisation_id = @OrgId
              AND kikenYochiTraining.status = @Status");

            // Filter clauses are added after the fixed WHERE, which is why each one starts with
            // AND.
            AppendGetAllFilters(query, filter);

            // sortColumn and sortOrder come from GetSortColumn and GetSortOrder, which return only
            // fixed strings.
            query.Append(" ORDER BY " + sortColumn + " " + sortOrder);

            if (hasPaging)
            {
                // This is MySQL's LIMIT offset, count form. @PageNumber carries the record offset
                // computed in BuildGetAllParameters, not the page number.
                query.Append(" LIMIT @PageNumber, @PageLimit; ");
                query.Append("SELECT CAST(FOUND_ROWS() AS SIGNED);");
            }

            return query.ToString();
        }

        // AppendGetAllFilters — appends all optional GetAll filters, search, pending-with-me, and association exists checks
        private static void AppendGetAllFilters(
            StringBuilder query,
            KikenYochiTrainingFilterParamDto filter)
        {
            // Each list filter is added only when the list has entries, so an empty list means no
            // restriction rather than no match. BuildGetAllParameters still binds an empty list
            // for each name the text does not use.
            if (filter.SiteIds != null && filter.SiteIds.Any())
            {
                query.Append(" AND kikenYochiTraining.site_id IN @SiteIds");
            }

            if (filter.InitiatedBy != null && filter.InitiatedBy.Any())
            {
                query.Append(" AND kikenYochiTraining.created_by IN @InitiatedBy");
            }

            if (filter.KikenYochiTrainingStatusId != null && filter.KikenYochiTrainingStatusId.Any())
            {
                query.Append(" AND kikenYochiTraining.kiken_yochi_training_state_type_id IN @KikenYochiTrainingStatusIds");
            }

            if (filter.CategoryIds != null && filter.CategoryIds.Any())
            {
                query.Append(" AND kikenYochiTraining.category_id IN @CategoryIds");
            }

            // DATE() drops the time on both sides, so both bounds are whole days and inclusive. A
            // ToDate with any time of day still admits every record created on that day.
            if (filter.FromDate.HasValue)
            {
                query.Append(" AND DATE(kikenYochiTraining.created_on) >= DATE(@FromDate)");
            }

            if (filter.ToDate.HasValue)
            {
                query.Append(" AND DATE(kikenYochiTraining.created_on) <= DATE(@ToDate)");
            }

            // appends all search-able column conditions to the query when a search term is given
            if (!string.IsNullOrWhiteSpace(filter.SearchTerm))
            {
                // Every LIKE shares @SearchTerm, which BuildGetAllParameters wraps in % on both
                // sides, so the text can match anywhere in these columns. The two dates are
                // compared in their DATE_FORMAT text of day, short month name and four-digit year,
                // so a typed month abbreviation finds records by date.
                query.Append(@"
                    AND (
                        kikenYochiTraining.uid LIKE @SearchTerm
                        OR il.location_name LIKE @SearchTerm
                        OR cc.name LIKE @SearchTerm
                        OR u.display_name LIKE @SearchTerm
                        OR kikenYochiTraining.kiken_yochi_training_state LIKE @SearchTerm
                        OR DATE_FORMAT(kikenYochiTraining.created_on, '%d-%b-%Y') LIKE @SearchTerm
                        OR DATE_FORMAT(kikenYochiTraining.modified_on, '%d-%b-%Y') LIKE @SearchTerm
                    )");
            }

            // With ShowPendingWithMe on, only the given ids are kept. A null or empty id list adds
            // 1=0, which returns no rows instead of ignoring the flag.
            if (filter.ShowPendingWithMe)
            {
                if (filter.PendingWithMeIds != null && filter.PendingWithMeIds.Any())
                {
                    query.Append(" AND kikenYochiTraining.id IN @PendingWithMeIds");
                }
                else
                {
                    query.Append(" AND 1=0");
                }
            }

            AppendAssociationFilters(query, filter.AssociationFilters);
        }

        // AppendAssociationFilters — appends EXISTS conditions from active org module
        // association configs and target record ids
        private static void AppendAssociationFilters(
            StringBuilder query,
            List<ModuleAssociationFilterDto> associationFilters)
        {
            if (associationFilters == null || !associationFilters.Any())
            {
                return;
            }

            // The loop index i names the parameters. BuildGetAllParameters skips exactly the same
            // entries with the same indexes, so each @TargetModuleId_i and @TargetRecordIds_i used
            // here gets a value there. For filters [A with ids, B empty, C with ids], the clauses
            // use _0 and _2, and _1 is never bound; changing the skip rule in only one of the two
            // places breaks the query.
            for (int i = 0; i < associationFilters.Count; i++)
            {
                ModuleAssociationFilterDto associationFilter = associationFilters[i];
                if (associationFilter.TargetRecordIds == null
                    || !associationFilter.TargetRecordIds.Any())
                {
                    continue;
                }

                // Each filter adds its own EXISTS, so the filters combine with AND. A training
                // must have an Active association to one of the listed records in every filtered
                // target module, through an Active, primary association config. Only the index is
                // interpolated into the text; the ids go in as parameters.
                query.Append($@"
                    AND EXISTS (
                        SELECT 1
                        FROM module_record_associations mra
                        INNER JOIN org_module_association_configs omac
                            ON mra.association_config_id = omac.id
                        WHERE mra.source_record_id = kikenYochiTraining.id
                          AND mra.source_module_id = @SourceModuleId
                          AND mra.target_module_id = @TargetModuleId_{i}
                          AND mra.target_record_id IN @TargetRecordIds_{i}
                          AND mra.status = @Status
                          AND omac.is_primary_association = 1
                          AND omac.status = @Status
                    )");
            }
        }

        // BuildGetAllParameters — builds Dapper params for all optional GetAll filters,
        // association filter target module ids, and pagination
        private static DynamicParameters BuildGetAllParameters(
            int orgId,
            int sourceModuleId,
            KikenYochiTrainingFilterParamDto filter)
        {
            int? pageNumber = filter.PageNumber;
            int? pageLimit = filter.PageLimit;
            // The offset is computed only when paging applies; otherwise it is null, and the text
            // then has no LIMIT clause that would use it.
            int? pageOffset = HasPaging(filter)
                ? GetPageOffset(
                    pageNumber.GetValueOrDefault(),
                    pageLimit.GetValueOrDefault())
                : (int?)null;

            var queryParams = new DynamicParameters();

            queryParams.Add("OrgId", orgId);
            queryParams.Add("Status", RecordStatus.Active);
            // The list names are always bound, with empty lists as a fallback. Their clauses
            // appear only when the lists have entries, so a binding the text does not reference is
            // simply unused.
            queryParams.Add("SiteIds", filter.SiteIds ?? new List<int>());
            queryParams.Add("InitiatedBy", filter.InitiatedBy ?? new List<int>());
            queryParams.Add("CategoryIds", filter.CategoryIds ?? new List<int>());
            queryParams.Add("KikenYochiTrainingStatusIds", filter.KikenYochiTrainingStatusId ?? new List<int>());
            queryParams.Add("FromDate", filter.FromDate);
            queryParams.Add("ToDate", filter.ToDate);
            // Wraps the trimmed term in % for a contains-match, so "abc " becomes "%abc%". A null
            // term gives "%%", but the search clause is absent in that case.
            queryParams.Add("SearchTerm", "%" + filter.SearchTerm?.Trim() + "%");
            // The PageNumber parameter is bound to the offset, not the page number, to fit the
            // LIMIT offset, count form used in BuildGetAllQuery.
            queryParams.Add("PageNumber", pageOffset);
            queryParams.Add("PageLimit", pageLimit);
            queryParams.Add("SourceModuleId", sourceModuleId);

            if (filter.ShowPendingWithMe
                && filter.PendingWithMeIds != null
                && filter.PendingWithMeIds.Any())
            {
                // Added under the same condition that makes AppendGetAllFilters emit IN
                // @PendingWithMeIds.
                queryParams.Add("PendingWithMeIds", filter.PendingWithMeIds);
            }

            if (filter.AssociationFilters != null && filter.AssociationFilters.Any())
            {
                for (int i = 0; i < filter.AssociationFilters.Count; i++)
                {
                    ModuleAssociationFilterDto associationFilter = filter.AssociationFilters[i];
                    if (associationFilter.TargetRecordIds == null
                        || !associationFilter.TargetRecordIds.Any())
                    {
                        continue;
                    }

                    queryParams.Add($"TargetModuleId_{i}", associationFilter.TargetModuleId);
                    queryParams.Add($"TargetRecordIds_{i}", associationFilter.TargetRecordIds);
                }
            }

            return queryParams;
        }

        // GetPageOffset — converts 1-based page number into SQL record offset
        private static int GetPageOffset(int pageNumber, int pageLimit)
        {
            // Page numbers start at 1, and anything lower is treated as page 1. Page 3 with a
            // limit of 20 gives (3-1)*20 = 40, while page 0 or -2 gives 0.
            return (Math.Max(pageNumber, 1) - 1) * pageLimit;
        }

        // SoftDeleteKikenYochiTrainingAsync — soft deletes a kiken yochi training by org and id
        public async Task<bool> SoftDeleteKikenYochiTrainingAsync(
            int orgId,
            int kikenYochiTrainingId,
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

                // Returns true when an Active row of that org and id was turned Inactive. It
                // returns false when the row was already inactive, missing or belongs to another
                // org. Checks rows are not touched here;
                // SoftDeleteKikenYochiTrainingChecksByKikenYochiTrainingIdAsync handles those.
                return await _conn.ExecuteAsync(
                    @"
                    UPDATE kiken_yochi_training
                    SET
                        status = @InactiveStatus,
                        modified_on = @UtcNow,
                        modified_by = @CurrentUserId
                    WHERE organisation_id = @OrgId
                      AND id = @KikenYochiTrainingId
                      AND status = @ActiveStatus;",
                    new
                    {
                        OrgId = orgId,
                        KikenYochiTrainingId = kikenYochiTrainingId,
                        CurrentUserId = currentUserId,
                        UtcNow = DateTime.UtcNow,
                        ActiveStatus = (int)RecordStatus.Active,
                        InactiveStatus = (int)RecordStatus.Inactive
                    },
                    tx
                ).ConfigureAwait(false) > 0;
            }
            finally
            {
                if (tx == null)
                {
                    CloseConnection(isOpened);
                }
            }
        }

        // GetKikenYochiTrainingChecksAsync — get the full checks by Kiken Yochi Training id from kiken_yochi_training_checks table
        public async Task<KikenYochiTrainingChecksDbo> GetKikenYochiTrainingChecksAsync(int kikenYochiTrainingId)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                var queryParams = new
                {
                    KikenYochiTrainingId = kikenYochiTrainingId,
                    Status = (int)RecordStatus.Active
                };

                // Only Checks, ActionChecks and ListPageChecks are mapped, as raw strings. The
                // result is null when the training has no Active checks row; unlike the details
                // method, nothing is parsed into JSON here.
                var checks = await _conn.QueryFirstOrDefaultAsync<KikenYochiTrainingChecksDbo>(
                    @"
            SELECT checks AS Checks, 
                action_checks AS ActionChecks, 
                list_page_checks AS ListPageChecks
            FROM kiken_yochi_training_checks
            WHERE kiken_yochi_training_id = @KikenYochiTrainingId AND status = @Status
            LIMIT 1;
        ",
                    queryParams
                ).ConfigureAwait(false);

                return checks;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        //GetKikenYochiTrainingTransitionHistoryAsync — get only the transition history JSON string from kiken_yochi_training_checks table for the given Kiken Yochi Training id
        public async Task<string> GetKikenYochiTrainingTransitionHistoryAsync(int kikenYochiTrainingId)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                var queryParams = new
                {
                    KikenYochiTrainingId = kikenYochiTrainingId,
                    Status = (int)RecordStatus.Active
                };

                // Reads transition_history from an Active checks row of the training as a plain
                // string, or null when there is none.
                var transitionHistory = await _conn.QueryFirstOrDefaultAsync<string>(
                    @"
            SELECT transition_history AS TransitionHistory
            FROM kiken_yochi_training_checks
            WHERE kiken_yochi_training_id = @KikenYochiTrainingId AND status = @Status
            LIMIT 1;
        ",
                    queryParams
                ).ConfigureAwait(false);

                return transitionHistory;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        // this method uses the helper method GetPendingWithMeEntityIds on PendingWithMeQueryHelper, 
        // passing the appropriate table names for kiken yochi training and checks, column names for id, state and state type id, and the user columns for filtering pending with me records
        // GetPendingWithMeKikenYochiTrainingIds — returns kiken yochi training ids pending with the current user
        public List<int> GetPendingWithMeKikenYochiTrainingIds(int orgId, int moduleId, int currentUserId)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                // The helper runs synchronously on _conn, which is opened just before the call and
                // closed in the finally block once the id list has been returned.
                return PendingWithMeQueryHelper.GetPendingWithMeEntityIds(
                    _conn,
                    orgId,
                    moduleId,
                    currentUserId,
                    "kiken_yochi_training",
                    "kiken_yochi_training_checks",
                    "kiken_yochi_training_id",
                    "kiken_yochi_training_state",
                    "kiken_yochi_training_state_type_id",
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

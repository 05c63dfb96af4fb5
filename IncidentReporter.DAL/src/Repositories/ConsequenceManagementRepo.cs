/*
 * Reads and writes consequence management records and their companion checks rows in MySQL through
 * Dapper. Most queries are scoped to one organisation and to rows whose status is
 * RecordStatus.Active. Each method wraps its work in OpenConnection and CloseConnection from
 * BaseRepo. The write methods that take an IDbTransaction skip both calls when a transaction is
 * passed, so a caller can insert a record, take its generated id and write its checks row in one
 * transaction. Deletion is soft: status becomes RecordStatus.Inactive, which hides the row from
 * every query here that filters on active status. The list query is built from a filter by private
 * helpers, which must agree on which optional clauses and parameters exist.
 */
using Dapper;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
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
    /// Uses _conn and the OpenConnection/CloseConnection pair inherited from BaseRepo. Every public
    /// method follows the same bracket: open, run one or more Dapper calls, then close in finally.
    /// </summary>
    public class ConsequenceManagementRepo : BaseRepo
    {
        /// <summary>
        /// Two constructors: one builds from a connection string, the other shares an existing
        /// MySqlConnection. GetAllConsequenceManagementAsync uses the second pattern when it passes
        /// _conn to TaltetorRepo.
        /// </summary>
        public ConsequenceManagementRepo(string connectionString) : base(connectionString) { }
        public ConsequenceManagementRepo(MySqlConnection conn) : base(conn) { }

        /// <summary>
        /// Returns true only when the id names a category that is active and belongs to this
        /// organisation and module. An inactive category, or one under another organisation or
        /// module, counts as invalid.
        /// </summary>
        public async Task<bool> IsValidConsequenceManagementCategoryIdAsync(int orgId, int categoryId, int moduleId)
        {
            // A zero or negative id is rejected before any connection is opened, so 0 or -1
            // returns false with no database call.
            if (categoryId <= 0)
                return false;
            bool isOpened = false;
            try
            {
                // The flag returned by OpenConnection is handed back to CloseConnection in the
                // finally block, so the close step runs even when the query throws; the other
                // methods repeat this pattern.
                isOpened = OpenConnection();
                const string query = @"
                    SELECT COUNT(1)
                    FROM category_configurations
                    WHERE organisation_id = @OrgId
                      AND status = @Status
                      AND module_id = @ModuleId
                      AND id = @CategoryId;";

                var count = await _conn.ExecuteScalarAsync<int>(
                    query,
                    new
                    {
                        OrgId = orgId,
                        CategoryId = categoryId,
                        Status = RecordStatus.Active,
                        ModuleId = moduleId
                    }).ConfigureAwait(false);

                // COUNT(1) yields zero or more, and any positive count means the category is
                // valid.
                return count > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Uses the same organisation, module and active-status scoping as the validity check. When
        /// nothing matches, QueryFirstOrDefaultAsync gives null, so callers must handle a missing
        /// short code.
        /// </summary>
        public async Task<string> GetConsequenceManagementCategoryShortCodeByIdAsync(int orgId, int categoryId, int moduleId)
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
        /// Has no status condition, so uids of soft-deleted records are included too. An
        /// organisation with no records yields an empty list, not null.
        /// </summary>
        public async Task<List<string>> GetExistingConsequenceManagementUidsAsync(int orgId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                const string query = @"
                    SELECT uid
                    FROM consequence_management
                    WHERE organisation_id = @OrgId;";

                var result = await _conn.QueryAsync<string>(
                    query,
                    new
                    {
                        OrgId = orgId
                    }).ConfigureAwait(false);

                return result.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Inserts one record and returns its new auto-increment id. When tx is given, the command
        /// runs inside that transaction and the connection is neither opened nor closed here. The
        /// caller that owns tx must therefore keep _conn open until it commits.
        /// </summary>
        public async Task<int> InsertConsequenceManagementAsync(ConsequenceManagementDbo consequence_management, IDbTransaction tx = null)
        {
            bool isOpened = false;
            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                // In MySQL, LAST_INSERT_ID is kept per connection, so running it in the same
                // command as the INSERT returns this insert's id. The SELECT is the only statement
                // that yields a row, and ExecuteScalarAsync reads its value.
                const string query = @"
                    INSERT INTO consequence_management
                        (uid, organisation_id, site_id, category_id,
                         consequence_management_state,
                         consequence_management_state_type_id, created_on, modified_on,
                         created_by, modified_by, status)
                    VALUES
                        (@Uid, @OrganisationId, @SiteId, @CategoryId,
                         @ConsequenceManagementState,
                         @ConsequenceManagementStateTypeId, @CreatedOn, @ModifiedOn,
                         @CreatedBy, @ModifiedBy, @Status);
                    SELECT LAST_INSERT_ID();";

                // Dapper binds each @Name to the dbo property of the same name, so renaming a
                // ConsequenceManagementDbo property breaks this statement.
                return await _conn.ExecuteScalarAsync<int>(query, consequence_management, tx).ConfigureAwait(false);
            }
            finally
            {
                // The tx test is repeated here so that a transaction-bound call never closes a
                // connection it did not open.
                if (tx == null)
                {
                    CloseConnection(isOpened);
                }
            }
        }

        /// <summary>
        /// Rewrites site, category, state text, state type and the modified stamp of one record,
        /// and returns the number of affected rows. Uid, organisation, creation fields and status
        /// are never changed here. The WHERE clause takes OrganisationId, Id and Status from the
        /// dbo itself. So 0 comes back when the id is absent, belongs to another organisation, or
        /// has a status different from the dbo's Status.
        /// </summary>
        public async Task<int> UpdateConsequenceManagementAsync(ConsequenceManagementDbo consequence_management, IDbTransaction tx = null)
        {
            bool isOpened = false;
            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                const string query = @"
                    UPDATE consequence_management
                    SET
                        site_id = @SiteId,
                        category_id = @CategoryId,
                        consequence_management_state = @ConsequenceManagementState,
                        consequence_management_state_type_id = @ConsequenceManagementStateTypeId,
                        modified_on = @ModifiedOn,
                        modified_by = @ModifiedBy
                    WHERE organisation_id = @OrganisationId
                      AND id = @Id
                      AND status = @Status;";

                return await _conn.ExecuteAsync(query, consequence_management, tx).ConfigureAwait(false);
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
        /// Adds the checks row for a record. Checks, ActionChecks, ListPageChecks and
        /// TransitionHistory are bound straight from the dbo's properties, in whatever form the
        /// caller serialised them. The return value is the count of inserted rows, 1 on success,
        /// not the new row's id.
        /// </summary>
        public async Task<int> InsertConsequenceManagementChecksAsync(ConsequenceManagementChecksDbo checksDbo, IDbTransaction tx = null)
        {
            bool isOpened = false;
            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                const string query = @"
                INSERT INTO consequence_management_checks
                 (consequence_management_id, organisation_id, checks, action_checks, list_page_checks,
                 created_on, modified_on, created_by, modified_by, status, transition_history)
                VALUES
                 (@ConsequenceManagementId, @OrganisationId, @Checks, @ActionChecks, @ListPageChecks,
                 @CreatedOn, @ModifiedOn, @CreatedBy, @ModifiedBy, @Status, @TransitionHistory);";

                return await _conn
                    .ExecuteAsync(query, checksDbo, tx)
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
        /// Sets every active checks row of the record to inactive, stamping the modifier and the
        /// current UTC time, and returns how many rows changed. A result of 0 means no active
        /// checks row existed. There is no organisation condition, so the record id alone selects
        /// the rows.
        /// </summary>
        public async Task<int> SoftDeleteConsequenceManagementChecksByIdAsync(int ConsequenceManagementId, int currentUserId, IDbTransaction tx = null)
        {
            bool isOpened = false;
            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                const string query = @"
                    UPDATE consequence_management_checks
                    SET
                        status = @InactiveStatus,
                        modified_on = @UtcNow,
                        modified_by = @CurrentUserId
                    WHERE consequence_management_id = @ConsequenceManagementId
                      AND status = @ActiveStatus;";

                // DateTime.UtcNow is read once while the parameters are built, so every row this
                // statement touches gets the same modified_on value.
                return await _conn.ExecuteAsync(
                    query,
                    new
                    {
                        ConsequenceManagementId = ConsequenceManagementId,
                        CurrentUserId = currentUserId,
                        UtcNow = DateTime.UtcNow,
                        ActiveStatus = RecordStatus.Active,
                        InactiveStatus = RecordStatus.Inactive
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

        /// <summary>
        /// Overwrites the three check columns and the modified stamp on the record's active checks
        /// row within the given organisation. Status is fixed to Active here instead of being read
        /// from the dbo, so an inactive checks row is never touched. A return of 0 tells the caller
        /// there was no active row to update.
        /// </summary>
        public async Task<int> UpdateConsequenceManagementChecksAsync(ConsequenceManagementChecksDbo checksDbo, IDbTransaction tx = null)
        {
            bool isOpened = false;
            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                const string query = @"
                    UPDATE consequence_management_checks
                    SET
                        checks = @Checks,
                        action_checks = @ActionChecks,
                        list_page_checks = @ListPageChecks,
                        modified_on = @ModifiedOn,
                        modified_by = @ModifiedBy
                    WHERE consequence_management_id = @ConsequenceManagementId
                      AND organisation_id = @OrganisationId
                      AND status = @Status;";

                // The anonymous object names each dbo member explicitly. Any new @ parameter added
                // to the SQL must also be listed here, or Dapper has no value to bind for it.
                return await _conn.ExecuteAsync(
                    query,
                    new
                    {
                        checksDbo.Checks,
                        checksDbo.ActionChecks,
                        checksDbo.ListPageChecks,
                        checksDbo.ModifiedOn,
                        checksDbo.ModifiedBy,
                        checksDbo.ConsequenceManagementId,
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
        /// <summary>
        /// Loads one active record of the organisation as the raw dbo. The snake_case columns are
        /// aliased to property names so Dapper can map them. Returns null when the id is absent,
        /// inactive, or under another organisation.
        /// </summary>
        public async Task<ConsequenceManagementDbo> GetConsequenceManagementByIdRecordAsync(
            int orgId,
            int ConsequenceManagementId)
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
                        consequence_management_state AS ConsequenceManagementState,
                        consequence_management_state_type_id AS ConsequenceManagementStateTypeId,
                        created_on AS CreatedOn,
                        modified_on AS ModifiedOn,
                        created_by AS CreatedBy,
                        modified_by AS ModifiedBy,
                        status AS Status
                    FROM consequence_management
                    WHERE organisation_id = @OrgId
                      AND id = @ConsequenceManagementId
                      AND status = @Status
                    LIMIT 1;";

                var result = await _conn.QueryFirstOrDefaultAsync<ConsequenceManagementDbo>(
                    query,
                    new
                    {
                        OrgId = orgId,
                        ConsequenceManagementId = ConsequenceManagementId,
                        Status = RecordStatus.Active
                    }
                ).ConfigureAwait(false);

                return result;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Builds the detail view in three queries on one open connection. The first reads the
        /// record with its site, category and creator names. The next two read the checks and
        /// action_checks columns of its newest active checks row.
        /// </summary>
        public async Task<Models.DTOs.ConsequenceManagement.ConsequenceManagementResponseDto> GetConsequenceManagementDetailsByIdAsync(
            int orgId,
            int ConsequenceManagementId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // The LEFT JOINs keep the record even when its site, category or user row is
                // missing; SiteName, CategoryName or InitiatedByName then come back null.
                // InitiatedBy carries the created_by user id.
                const string query = @"
                   SELECT
                       consequence_management.id AS Id,
                       consequence_management.uid AS Uid,
                       consequence_management.organisation_id AS OrganisationId,
                       consequence_management.site_id AS SiteId,
                       il.location_name AS SiteName,
                       consequence_management.category_id AS CategoryId,
                       cc.name AS CategoryName,
                       consequence_management.created_by AS InitiatedBy,
                       u.display_name AS InitiatedByName,
                       consequence_management.consequence_management_state 
                           AS ConsequenceManagementStatusName,
                       consequence_management.consequence_management_state_type_id 
                           AS ConsequenceManagementStatusId,
                       consequence_management.created_on AS CreatedOn,
                       consequence_management.modified_on AS ModifiedOn,
                       consequence_management.created_by AS CreatedBy,
                       consequence_management.modified_by AS ModifiedBy,
                       consequence_management.status AS Status
                   FROM consequence_management consequence_management
                   LEFT JOIN incident_locations il ON il.id = consequence_management.site_id
                   LEFT JOIN category_configurations cc ON cc.id = consequence_management.category_id
                   LEFT JOIN users u ON u.id = consequence_management.created_by
                   WHERE consequence_management.organisation_id = @OrgId
                     AND consequence_management.id = @ConsequenceManagementId
                     AND consequence_management.status = @Status
                   LIMIT 1;";

                var result = await _conn.QueryFirstOrDefaultAsync<Models.DTOs.ConsequenceManagement.ConsequenceManagementResponseDto>(
                    query,
                    new
                    {
                        OrgId = orgId,
                        ConsequenceManagementId = ConsequenceManagementId,
                        Status = RecordStatus.Active
                    }
                ).ConfigureAwait(false);

                // A missing record returns here, so the checks queries never run for an id that
                // failed the organisation or status test.
                if (result == null)
                {
                    return null;
                }

                // ORDER BY id DESC with LIMIT 1 picks the highest-id active checks row when more
                // than one exists.
                const string checksQuery = @"
                    SELECT checks
                    FROM consequence_management_checks
                    WHERE consequence_management_id = @ConsequenceManagementId
                      AND status = @Status
                    ORDER BY id DESC
                    LIMIT 1;";

                var checksString = await _conn.QueryFirstOrDefaultAsync<string>(
                    checksQuery,
                    new
                    {
                        ConsequenceManagementId = ConsequenceManagementId,
                        Status = RecordStatus.Active
                    }).ConfigureAwait(false);

                // Empty or whitespace text leaves Checks at its default. Text that parses as JSON,
                // for example {"step":1}, is stored as a JToken and serialises as nested
                // structure. Text that does not parse, for example abc, makes JToken.Parse throw,
                // and the raw string is kept instead.
                if (!string.IsNullOrWhiteSpace(checksString))
                {
                    try
                    {
                        result.Checks = JToken.Parse(checksString);
                    }
                    catch
                    {
                        result.Checks = checksString;
                    }
                }

                // Same newest-active-row selection and parse-or-keep-string handling as the checks
                // lookup, applied to action_checks.
                const string actionChecksQuery = @"
                    SELECT action_checks
                    FROM consequence_management_checks
                    WHERE consequence_management_id = @ConsequenceManagementId
                      AND status = @Status
                    ORDER BY id DESC
                    LIMIT 1;";

                var actionChecksString = await _conn.QueryFirstOrDefaultAsync<string>(
                    actionChecksQuery,
                    new
                    {
                        ConsequenceManagementId = ConsequenceManagementId,
                        Status = RecordStatus.Active
                    }).ConfigureAwait(false);

                if (!string.IsNullOrWhiteSpace(actionChecksString))
                {
                    try
                    {
                        result.ActionChecks = JToken.Parse(actionChecksString);
                    }
                    catch
                    {
                        result.ActionChecks = actionChecksString;
                    }
                }

                return result;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
       
        /// <summary>
        /// Returns the ids of active records in the organisation whose category appears in
        /// categoryIds. Dapper expands the list into one bound parameter per element inside the IN
        /// clause.
        /// </summary>
        public async Task<List<int>> GetRecordIdsByCategoryIdsAsync(int orgId, List<int> categoryIds)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                const string query = @"
                    SELECT id
                    FROM consequence_management
                    WHERE organisation_id = @OrgId
                      AND category_id IN @CategoryIds
                      AND status = @Status";

                var result = await _conn.QueryAsync<int>(
                    query,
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
        /// Reads only the record's category, aliased to CategoryTypeId so Dapper fills that member
        /// of EntityWorkflowDimensionsDto. Other members keep their defaults, and null is returned
        /// when no active record matches the organisation and id.
        /// </summary>
        public async Task<EntityWorkflowDimensionsDto> GetDimensionsDataFromConsequenceManagementByIdAsync(int orgId, int ConsequenceManagementId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                const string query = @"
                    SELECT
                        consequence_management.category_id AS CategoryTypeId
                    FROM consequence_management consequence_management
                    WHERE consequence_management.organisation_id = @OrgId
                      AND consequence_management.id = @ConsequenceManagementId
                      AND consequence_management.status = @Status";

                var result = await _conn.QueryFirstOrDefaultAsync<EntityWorkflowDimensionsDto>(
                    query,
                    new
                    {
                        OrgId = orgId,
                        ConsequenceManagementId = ConsequenceManagementId,
                        Status = RecordStatus.Active
                    }
                ).ConfigureAwait(false);

                return result;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Returns one page, or all, of the organisation's active records that pass the filter,
        /// together with a total count. A null filter is replaced by a newly constructed one, so
        /// none of the helpers ever receives null.
        /// </summary>
        public async Task<Models.DTOs.ConsequenceManagement.ConsequenceManagementListResponseDto> GetAllConsequenceManagementAsync(
            int orgId,
            Models.DTOs.ConsequenceManagement.ConsequenceManagementFilterParamDto filter)
        {
            bool isOpened = false;

            try
            {
                filter = filter ?? new Models.DTOs.ConsequenceManagement.ConsequenceManagementFilterParamDto();

                // Looks up the module id for the name Consequence Management through TaltetorRepo
                // on the shared _conn. The id is bound as @SourceModuleId, which only the
                // association EXISTS clauses reference.
                var mimetoRepo = new TaltetorRepo(_conn);
                int consequenceManagementModuleId = mimetoRepo.GetMimetoModuleIdByModuleName("Consequence Management");

                // Paging, sort column and sort order are resolved first because BuildGetAllQuery
                // needs them to shape the SQL text. BuildGetAllParameters then decides the bound
                // values from the same filter.
                bool hasPaging = HasPaging(filter);
                string sortColumn = GetSortColumn(filter);
                string sortOrder = GetSortOrder(filter);

                string query = BuildGetAllQuery(filter, hasPaging, sortColumn, sortOrder);

                isOpened = OpenConnection();

                var rows = new List<Models.DTOs.ConsequenceManagement.ConsequenceManagementResponseDto>();
                int totalRecords = 0;
                var param = BuildGetAllParameters(orgId, consequenceManagementModuleId, filter);

                // With paging, the command holds two statements: the page SELECT using
                // SQL_CALC_FOUND_ROWS, then SELECT FOUND_ROWS(). They must be read from the grid
                // in that order. The second gives the match count ignoring LIMIT, so with 95
                // matches and a limit of 20 the page holds up to 20 rows while TotalRecords is 95.
                if (hasPaging)
                {
                    using (var result = await _conn.QueryMultipleAsync(query, param).ConfigureAwait(false))
                    {
                        rows = (await result.ReadAsync<Models.DTOs.ConsequenceManagement.ConsequenceManagementResponseDto>(true)
                            .ConfigureAwait(false)).ToList();
                        // FOUND_ROWS is cast to SIGNED and read as long, then narrowed to int.
                        // FirstOrDefault would give 0 if that result set were empty.
                        totalRecords = Convert.ToInt32((await result.ReadAsync<long>(true).ConfigureAwait(false)).ToList().FirstOrDefault());
                    }
                }
                else
                {
                    // Without paging every match is returned, so the total is just the number of
                    // rows read.
                    rows = (await _conn.QueryAsync<Models.DTOs.ConsequenceManagement.ConsequenceManagementResponseDto>(
                        query,
                        param).ConfigureAwait(false)).ToList();
                    totalRecords = rows.Count;
                }

                return new Models.DTOs.ConsequenceManagement.ConsequenceManagementListResponseDto
                {
                    ConsequenceManagementList = rows,
                    TotalRecords = totalRecords
                };
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Paging is on only when PageNumber and PageLimit are both set and the limit is positive.
        /// A null value on either side, or a limit of 0 or less, returns the whole list. A
        /// PageNumber of 0 or below still counts as paging and is clamped later in GetPageOffset.
        /// </summary>
        private static bool HasPaging(Models.DTOs.ConsequenceManagement.ConsequenceManagementFilterParamDto filter)
        {
            return filter.PageNumber != null && filter.PageLimit != null && filter.PageLimit > 0;
        }

        /// <summary>
        /// Maps the first requested sort key, trimmed and lower-cased, onto a fixed column
        /// expression; later elements of SortingColumn are ignored. The result is always one of
        /// these literal strings, and that matters because it is concatenated into the ORDER BY
        /// text rather than bound. For example, " SiteName " becomes sitename and sorts by
        /// il.location_name. A null list, an empty string or an unknown key sorts by id.
        /// </summary>
        private static string GetSortColumn(Models.DTOs.ConsequenceManagement.ConsequenceManagementFilterParamDto filter)
        {
            switch ((filter.SortingColumn?.FirstOrDefault() ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "uid":
                    return "consequence_management.uid";
                case "id":
                    return "consequence_management.id";
                case "site":
                case "sitename":
                    return "il.location_name";
                case "category":
                case "categoryname":
                    return "cc.name";
                case "department":
                case "departmentname":
                    return "consequence_management.id";
                case "requestedby":
                case "initiatedby":
                    return "u.display_name";
                case "status":
                    return "consequence_management.consequence_management_state";
                case "createdon":
                    return "consequence_management.created_on";
                case "modifiedon":
                    return "consequence_management.modified_on";
                default:
                    return "consequence_management.id";
            }
        }

        /// <summary>
        /// Gives ASC only when the first SortingOrder element equals asc, ignoring case. A null or
        /// empty list, or any other word, gives DESC, so with the default column the highest ids
        /// come first.
        /// </summary>
        private static string GetSortOrder(Models.DTOs.ConsequenceManagement.ConsequenceManagementFilterParamDto filter)
        {
            return filter.SortingOrder != null && filter.SortingOrder.Any() &&
                   string.Equals(filter.SortingOrder.FirstOrDefault(), "asc", StringComparison.OrdinalIgnoreCase)
                ? "ASC"
                : "DESC";
        }

        /// <summary>
        /// Assembles the list SQL: the fixed SELECT with its joins, the optional AND clauses, then
        /// ORDER BY, and when paging a LIMIT plus a second FOUND_ROWS statement. Every @ name
        /// emitted here must be supplied by BuildGetAllParameters. Each optional clause must be
        /// guarded by the same test that adds its parameter there.
        /// </summary>
        private static string BuildGetAllQuery(
            Models.DTOs.ConsequenceManagement.ConsequenceManagementFilterParamDto filter,
            bool hasPaging,
            string sortColumn,
            string sortOrder)
        {
            var query = new StringBuilder();

            // SQL_CALC_FOUND_ROWS is added only when paging, because only then is FOUND_ROWS read
            // afterwards.
            query.Append(hasPaging ? "SELECT SQL_CALC_FOUND_ROWS " : "SELECT ");
            // ActionChecks and ListPageChecks come from a LEFT JOIN on the record's active checks
            // row, so both are null for a record without one. @Status is used in the join and
            // again in the WHERE, and is bound once to RecordStatus.Active.
            query.Append(@"
                consequence_management.id AS Id,
                consequence_management.uid AS Uid,
                consequence_management.organisation_id AS OrganisationId,
                consequence_management.site_id AS SiteId,
                il.location_name AS SiteName,
                consequence_management.category_id AS CategoryId,
                cc.name AS CategoryName,
                consequence_management.created_by AS InitiatedBy,
                u.display_name AS InitiatedByName,
                consequence_management.consequence_management_state 
                    AS ConsequenceManagementStatusName,
                consequence_management.consequence_management_state_type_id 
                    AS ConsequenceManagementStatusId,
                consequence_management.created_on AS CreatedOn,
                consequence_management.modified_on AS ModifiedOn,
                consequence_management.created_by AS CreatedBy,
                consequence_management.modified_by AS ModifiedBy,
                consequence_management.status AS Status,
                bmc.action_checks AS ActionChecks,
                bmc.list_page_checks AS ListPageChecks
            FROM consequence_management consequence_management
            LEFT JOIN incident_locations il ON il.id = consequence_management.site_id
            LEFT JOIN category_configurations cc ON cc.id = consequence_management.category_id
            LEFT JOIN users u ON u.id = consequence_management.created_by
            LEFT JOIN consequence_management_checks bmc
                ON bmc.consequence_management_id = consequence_management.id
                AND bmc.status = @Status
            WHERE consequence_management.organisation_id = @OrgId
              AND consequence_management.status = @Status");

            // Each appended filter begins with AND after the base WHERE, so filters can only
            // narrow the organisation-and-active result.
            AppendGetAllFilters(query, filter);
            query.Append(" ORDER BY " + sortColumn + " " + sortOrder);

            if (hasPaging)
            {
                // LIMIT takes an offset then a count. @PageNumber is bound to the computed offset,
                // not the page number, so page 3 with a limit of 20 skips 40 rows.
                query.Append(" LIMIT @PageNumber, @PageLimit; ");
                query.Append("SELECT CAST(FOUND_ROWS() AS SIGNED);");
            }

            return query.ToString();
        }

        /// <summary>
        /// Adds one AND clause for each filter that has a value. A null or empty list adds nothing,
        /// so an omitted filter never restricts the result.
        /// </summary>
        private static void AppendGetAllFilters(
            StringBuilder query,
            Models.DTOs.ConsequenceManagement.ConsequenceManagementFilterParamDto filter)
        {
            if (filter.SiteIds != null && filter.SiteIds.Any())
            {
                query.Append(" AND consequence_management.site_id IN @SiteIds");
            }

            if (filter.InitiatedBy != null && filter.InitiatedBy.Any())
            {
                query.Append(" AND consequence_management.created_by IN @InitiatedBy");
            }

            if (filter.ConsequenceManagementStatusId != null && filter.ConsequenceManagementStatusId.Any())
            {
                query.Append(" AND consequence_management.consequence_management_state_type_id IN @ConsequenceManagementStatusIds");
            }

            if (filter.CategoryIds != null && filter.CategoryIds.Any())
            {
                query.Append(" AND consequence_management.category_id IN @CategoryIds");
            }

            // FromDate and ToDate are inclusive bounds on created_on, and either one can be given
            // alone.
            if (filter.FromDate.HasValue)
            {
                query.Append(" AND consequence_management.created_on >= @FromDate");
            }

            if (filter.ToDate.HasValue)
            {
                query.Append(" AND consequence_management.created_on <= @ToDate");
            }

            // The term is matched as a substring against uid, site name, category name, creator
            // name and state text. It is also matched against both dates rendered by DATE_FORMAT
            // as two-digit day, short month name and four-digit year, so a partial date typed in
            // that form can match.
            if (!string.IsNullOrWhiteSpace(filter.SearchTerm))
            {
                query.Append(@"
                    AND (
                        consequence_management.uid LIKE @SearchTerm
                        OR il.location_name LIKE @SearchTerm
                        OR cc.name LIKE @SearchTerm
                        OR u.display_name LIKE @SearchTerm
                        OR consequence_management.consequence_management_state LIKE @SearchTerm
                        OR DATE_FORMAT(consequence_management.created_on, '%d-%b-%Y') LIKE @SearchTerm
                        OR DATE_FORMAT(consequence_management.modified_on, '%d-%b-%Y') LIKE @SearchTerm
                    )");
            }

            // When pending-with-me is on but the id list is empty, the clause AND 1=0 is appended,
            // so no rows come back instead of the filter being ignored. @PendingWithMeIds is bound
            // only in the non-empty case, which matches this branch.
            if (filter.ShowPendingWithMe)
            {
                if (filter.PendingWithMeIds != null && filter.PendingWithMeIds.Any())
                {
                    query.Append(" AND consequence_management.id IN @PendingWithMeIds");
                }
                else
                {
                    query.Append(" AND 1=0");
                }
            }

            AppendAssociationFilters(query, filter.AssociationFilters);
        }

        /// <summary>
        /// Adds one EXISTS clause per association filter that has target ids, so a record must
        /// satisfy all of them. Each clause needs an active link from this record to one of the
        /// listed records in that target module, through an active primary association config.
        /// Parameter names carry the list index i. Entries without ids are skipped here and in
        /// BuildGetAllParameters alike, so filters at 0 and 2 with 1 empty yield suffixes _0 and
        /// _2.
        /// </summary>
        private static void AppendAssociationFilters(
            StringBuilder query,
            List<Models.ModuleAssociationFilterDto> associationFilters)
        {
            if (associationFilters == null || !associationFilters.Any()) return;

            for (int i = 0; i < associationFilters.Count; i++)
            {
                var assoc = associationFilters[i];
                if (assoc.TargetRecordIds == null || !assoc.TargetRecordIds.Any()) continue;

                query.Append($@"
                    AND EXISTS (
                        SELECT 1
                        FROM module_record_associations mra
                        INNER JOIN org_module_association_configs omac
                            ON mra.association_config_id = omac.id
                        WHERE mra.source_record_id = consequence_management.id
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
        /// Binds every value the list SQL might reference. Lists default to empty, and the search
        /// term is always wrapped in percent signs, even when the clause that uses it is absent.
        /// Only PendingWithMeIds and the indexed association parameters are added conditionally,
        /// under the same tests that add their SQL.
        /// </summary>
        private static DynamicParameters BuildGetAllParameters(
            int orgId,
            int sourceModuleId,
            Models.DTOs.ConsequenceManagement.ConsequenceManagementFilterParamDto filter)
        {
            int pageNumber = filter.PageNumber ?? 1;
            int pageLimit = filter.PageLimit ?? 0;
            // pageOffset stays null without paging, since no LIMIT then refers to it. With paging,
            // PageNumber 3 and PageLimit 20 give (3 - 1) * 20 = 40.
            int? pageOffset = HasPaging(filter) ? GetPageOffset(pageNumber, pageLimit) : (int?)null;

            var param = new DynamicParameters();
            param.Add("OrgId", orgId);
            param.Add("Status", RecordStatus.Active);
            param.Add("SiteIds", filter.SiteIds ?? new List<int>());
            param.Add("InitiatedBy", filter.InitiatedBy ?? new List<int>());
            param.Add("CategoryIds", filter.CategoryIds ?? new List<int>());
            param.Add("ConsequenceManagementStatusIds", filter.ConsequenceManagementStatusId ?? new List<int>());
            param.Add("FromDate", filter.FromDate);
            param.Add("ToDate", filter.ToDate);
            // A null SearchTerm becomes %% here, which is unused because the search clause is only
            // appended for a non-blank term. A term such as abc becomes %abc%, matching abc
            // anywhere in the text.
            param.Add("SearchTerm", $"%{filter.SearchTerm?.Trim()}%");
            param.Add("PageNumber", pageOffset);
            // The raw PageLimit is bound here; HasPaging has already required it to be positive
            // whenever the LIMIT clause exists.
            param.Add("PageLimit", filter.PageLimit);
            param.Add("SourceModuleId", sourceModuleId);

            if (filter.ShowPendingWithMe && filter.PendingWithMeIds != null && filter.PendingWithMeIds.Any())
            {
                param.Add("PendingWithMeIds", filter.PendingWithMeIds);
            }

            if (filter.AssociationFilters != null && filter.AssociationFilters.Any())
            {
                for (int i = 0; i < filter.AssociationFilters.Count; i++)
                {
                    var assoc = filter.AssociationFilters[i];
                    if (assoc.TargetRecordIds == null || !assoc.TargetRecordIds.Any()) continue;

                    param.Add($"TargetModuleId_{i}", assoc.TargetModuleId);
                    param.Add($"TargetRecordIds_{i}", assoc.TargetRecordIds);
                }
            }

            return param;
        }

        /// <summary>
        /// Turns a one-based page number into a row offset, treating anything below 1 as page 1.
        /// Page 0 or -5 gives offset 0, and page 4 with a limit of 25 gives (4 - 1) * 25 = 75.
        /// </summary>
        private static int GetPageOffset(int pageNumber, int pageLimit)
        {
            return (Math.Max(pageNumber, 1) - 1) * pageLimit;
        }
        /// <summary>
        /// Sets one active record of the organisation to inactive, with the modifier and the
        /// current UTC time, and reports whether a row changed. False means the id was absent,
        /// belonged to another organisation, or was already inactive. Its checks rows are not
        /// touched here. SoftDeleteConsequenceManagementChecksByIdAsync handles those, and with a
        /// shared tx both changes can commit together.
        /// </summary>
        public async Task<bool> SoftDeleteConsequenceManagementAsync(int orgId, int ConsequenceManagementId, int currentUserId, IDbTransaction tx = null)
        {
            bool isOpened = false;
            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                const string query = @"
                    UPDATE consequence_management
                    SET
                        status = @InactiveStatus,
                        modified_on = @UtcNow,
                        modified_by = @CurrentUserId
                    WHERE organisation_id = @OrgId
                      AND id = @ConsequenceManagementId
                      AND status = @ActiveStatus;";

                var affected = await _conn.ExecuteAsync(
                    query,
                    new
                    {
                        OrgId = orgId,
                        ConsequenceManagementId = ConsequenceManagementId,
                        CurrentUserId = currentUserId,
                        UtcNow = DateTime.UtcNow,
                        ActiveStatus = RecordStatus.Active,
                        InactiveStatus = RecordStatus.Inactive
                    },
                    tx
                ).ConfigureAwait(false);

                return affected > 0;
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
        /// Reads the three check columns from one active checks row of the record, with no
        /// organisation condition. Returns null when the record has no active checks row.
        /// </summary>
        public async Task<ConsequenceManagementChecksDbo> GetConsequenceManagementChecksAsync(int ConsequenceManagementId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                const string query = @"
            SELECT checks AS Checks, 
                action_checks AS ActionChecks, 
                list_page_checks AS ListPageChecks
            FROM consequence_management_checks
            WHERE consequence_management_id = @ConsequenceManagementId AND status = @Status
            LIMIT 1;
        ";

                return await _conn.QueryFirstOrDefaultAsync<ConsequenceManagementChecksDbo>(
                    query,
                    new
                    {
                        ConsequenceManagementId = ConsequenceManagementId,
                        Status = RecordStatus.Active
                    }
                ).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Returns the raw transition_history text from the record's active checks row, or null
        /// when there is no such row or the column is null. Unlike the detail query, it does no
        /// JSON parsing.
        /// </summary>
        public async Task<string> GetConsequenceManagementTransitionHistoryAsync(int ConsequenceManagementId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                const string query = @"
            SELECT transition_history AS TransitionHistory
            FROM consequence_management_checks
            WHERE consequence_management_id = @ConsequenceManagementId AND status = @Status
            LIMIT 1;
        ";

                return await _conn.QueryFirstOrDefaultAsync<string>(
                    query,
                    new
                    {
                        ConsequenceManagementId = ConsequenceManagementId,
                        Status = RecordStatus.Active
                    }
                ).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Runs synchronously, unlike the other readers here. It passes PendingWithMeQueryHelper
        /// the table and column names that describe this module's records and checks rows, which
        /// lets one helper serve other tables. These names must stay in step with the schema used
        /// elsewhere in this class.
        /// </summary>
        public List<int> GetPendingWithMeCmIds(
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
                    "consequence_management",
                    "consequence_management_checks",
                    "consequence_management_id",
                    "consequence_management_state",
                    "consequence_management_state_type_id",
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

/*
 * Stores and reads environment management records and their checks in MySQL through Dapper, scoped
 * by organisation and by an active status so that soft-deleted rows drop out of reads. Each public
 * method either opens and closes the shared connection from BaseRepo around one query, or, for the
 * write methods, runs on a caller's transaction and leaves the connection alone so several writes
 * can commit together. Records live in environment_management_v2 and their checks JSON and
 * transition history in environment_management_checks_v2, joined by environment_management_id. The
 * list query is put together from private helpers that choose paging, sort column, sort order,
 * filter clauses and a matching parameter set, which must stay in step with each other.
 */
using Dapper;
using IncidentReporter.DAL.Helpers;
using Newtonsoft.Json.Linq;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
using IncidentReporter.DAL.Models.DTOs.EnvironmentManagementV2;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Data;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// All methods share the _conn connection from BaseRepo, so one instance runs its queries one
    /// after another on that connection.
    /// </summary>
    public class EnvironmentManagementV2Repo : BaseRepo
    {
        /// <summary>
        /// Both constructors hand their argument to BaseRepo, which owns the connection the methods
        /// use.
        /// </summary>
        public EnvironmentManagementV2Repo(string connectionString) : base(connectionString) { }
        public EnvironmentManagementV2Repo(MySql.Data.MySqlClient.MySqlConnection conn) : base(conn) { }

        /// <summary>
        /// Checks that a category id belongs to the organisation and module and is active; answers
        /// true when at least one row matches.
        /// </summary>
        public async Task<bool> IsValidEnvironmentManagementCategoryIdAsync(int orgId, int categoryId, int moduleId)
        {
            // Zero and negative ids are rejected before any query, so no connection is opened for
            // them.
            if (categoryId <= 0)
            {
                return false;
            }

            // The flag from OpenConnection is handed to CloseConnection in the finally block, so
            // the close step runs even when the query throws.
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                const string checkQuery = @"
                    SELECT COUNT(1)
                    FROM category_configurations
                    WHERE organisation_id = @OrgId
                      AND status = @Status
                      AND module_id = @ModuleId
                      AND id = @CategoryId;";

                // COUNT(1) always returns one row, so ExecuteScalar yields 0 rather than null when
                // nothing matches.
                int count = await _conn.ExecuteScalarAsync<int>(checkQuery, new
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
        /// Checks that a site id is one of the organisation's locations; zero or negative ids
        /// return false without a query.
        /// </summary>
        public async Task<bool> IsValidEnvironmentManagementSiteIdAsync(int orgId, int siteId)
        {
            if (siteId <= 0)
            {
                return false;
            }

            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // The same @Status value is compared with both status and is_active, so a location
                // passes only when both columns hold the active value.
                const string checkQuery = @"
                    SELECT COUNT(1)
                    FROM incident_locations
                    WHERE organisation_id = @OrgId
                      AND id = @SiteId
                      AND status = @Status
                      AND is_active = @Status;";

                int count = await _conn.ExecuteScalarAsync<int>(checkQuery, new
                {
                    OrgId = orgId,
                    SiteId = siteId,
                    Status = RecordStatus.Active
                }).ConfigureAwait(false);

                return count > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Produces the next serial for an organisation as the count of its records plus one, for
        /// example 4 existing rows give 5.
        /// </summary>
        public async Task<int> GetEnvironmentManagementV2SerialAsync(int orgId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // The count has no status filter, so soft-deleted rows still raise the serial.
                const string query = @"
                    SELECT COUNT(1) + 1
                    FROM environment_management_v2
                    WHERE organisation_id = @OrgId;";

                return await _conn.ExecuteScalarAsync<int>(query, new { OrgId = orgId }).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns every uid stored for the organisation, including those of soft-deleted records,
        /// since no status condition is applied.
        /// </summary>
        public async Task<List<string>> GetExistingEnvironmentManagementV2Uids(int orgId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                const string query = @"
                    SELECT uid
                    FROM environment_management_v2
                    WHERE organisation_id = @OrgId;";

                IEnumerable<string> result = await _conn.QueryAsync<string>(query, new { OrgId = orgId })
                    .ConfigureAwait(false);

                return result.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Inserts one record from the Dbo's properties and returns the new auto-increment id; pass
        /// a transaction to make it part of a larger unit of work.
        /// </summary>
        public async Task<int> InsertEnvironmentManagementV2Async(EnvironmentManagementV2Dbo trainingRegister, IDbTransaction tx = null)
        {
            bool isOpened = false;
            try
            {
                // With a transaction the connection is neither opened here nor closed in finally,
                // leaving its lifetime to the caller that owns the transaction.
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                // The INSERT yields no result set, so the single value ExecuteScalar reads is the
                // LAST_INSERT_ID from the trailing SELECT, run on the same connection right after
                // the insert.
                const string insertQuery = @"
                    INSERT INTO environment_management_v2
                        (uid, organisation_id, site_id, category_id,
                         environment_management_state,
                         environment_management_state_type_id, created_on, modified_on,
                         created_by, modified_by, status)
                    VALUES
                        (@Uid, @OrganisationId, @SiteId, @CategoryId,
                         @EnvironmentManagementState,
                         @EnvironmentManagementStateTypeId, @CreatedOn, @ModifiedOn,
                         @CreatedBy, @ModifiedBy, @Status);
                    SELECT LAST_INSERT_ID();";

                int id = await _conn.ExecuteScalarAsync<int>(insertQuery, trainingRegister, tx).ConfigureAwait(false);

                return id;
            }
            finally
            {
                // Mirrors the open step: only a connection opened by this call is handed back to
                // CloseConnection.
                if (tx == null)
                {
                    CloseConnection(isOpened);
                }
            }
        }

        /// <summary>
        /// Updates site, category, state and modification fields of one record and returns the
        /// affected row count, 0 when nothing matched.
        /// </summary>
        public async Task<int> UpdateEnvironmentManagementV2Async(EnvironmentManagementV2Dbo trainingRegister, IDbTransaction tx = null)
        {
            bool isOpened = false;
            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                // Status in the WHERE clause is read from the Dbo, so the caller must set it to
                // the stored status (normally active) or no row is updated; uid, created fields
                // and status itself are never changed here.
                const string updateQuery = @"
                    UPDATE environment_management_v2
                    SET
                        site_id = @SiteId,
                        category_id = @CategoryId,
                        environment_management_state = @EnvironmentManagementState,
                        environment_management_state_type_id = @EnvironmentManagementStateTypeId,
                        modified_on = @ModifiedOn,
                        modified_by = @ModifiedBy
                    WHERE organisation_id = @OrganisationId
                      AND id = @Id
                      AND status = @Status;";

                // The Dbo is passed straight to Dapper, so its property names must match the @
                // names in the SQL.
                int rows = await _conn.ExecuteAsync(updateQuery, trainingRegister, tx).ConfigureAwait(false);

                return rows;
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
        /// Inserts one checks row for a record, taking the JSON checks and transition history as
        /// stored text, and returns the number of rows inserted.
        /// </summary>
        public async Task<int> InsertEnvironmentManagementChecksV2Async(EnvironmentManagementChecksV2Dbo checks, IDbTransaction tx = null)
        {
            bool isOpened = false;
            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                const string insertQuery = @"
                    INSERT INTO environment_management_checks_v2
                        (environment_management_id, organisation_id, checks, transition_history,
                         created_on, modified_on, created_by, modified_by, status)
                    VALUES
                        (@EnvironmentManagementId, @OrganisationId, @Checks, @TransitionHistory,
                         @CreatedOn, @ModifiedOn, @CreatedBy, @ModifiedBy, @Status);";

                int rows = await _conn.ExecuteAsync(insertQuery, checks, tx).ConfigureAwait(false);

                return rows;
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
        /// Rewrites checks and transition history for a record and returns the affected row count.
        /// </summary>
        public async Task<int> UpdateEnvironmentManagementChecksV2Async(EnvironmentManagementChecksV2Dbo checks, IDbTransaction tx = null)
        {
            bool isOpened = false;
            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                // Rows are matched by record id and organisation, not by the checks row's own id,
                // so every active checks row of that record receives the same values.
                const string updateQuery = @"
                    UPDATE environment_management_checks_v2
                    SET
                        checks = @Checks,
                        transition_history = @TransitionHistory,
                        modified_on = @ModifiedOn,
                        modified_by = @ModifiedBy
                    WHERE environment_management_id = @EnvironmentManagementId
                      AND organisation_id = @OrganisationId
                      AND status = @Status;";

                // The Status in the WHERE clause is forced to active, ignoring the value on the
                // checks object.
                int rows = await _conn.ExecuteAsync(updateQuery, new
                {
                    checks.EnvironmentManagementId,
                    checks.OrganisationId,
                    checks.Checks,
                    checks.TransitionHistory,
                    checks.ModifiedOn,
                    checks.ModifiedBy,
                    Status = RecordStatus.Active
                }, tx).ConfigureAwait(false);

                // Callers can treat 0 as no active checks row for that record.
                return rows;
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
        /// Loads the raw record as its Dbo, or null when no active row with that id exists in the
        /// organisation.
        /// </summary>
        public async Task<EnvironmentManagementV2Dbo> GetEnvironmentManagementV2RecordByIdAsync(int orgId, int environmentManagementId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // Each column is aliased to the Dbo property name so Dapper can map it by name.
                const string query = @"
                    SELECT
                        id AS Id,
                        uid AS Uid,
                        organisation_id AS OrganisationId,
                        site_id AS SiteId,
                        category_id AS CategoryId,
                        environment_management_state AS EnvironmentManagementState,
                        environment_management_state_type_id AS EnvironmentManagementStateTypeId,
                        created_on AS CreatedOn,
                        modified_on AS ModifiedOn,
                        created_by AS CreatedBy,
                        modified_by AS ModifiedBy,
                        status AS Status
                    FROM environment_management_v2
                    WHERE organisation_id = @OrgId
                      AND id = @EnvironmentManagementId
                      AND status = @Status
                    LIMIT 1;";

                return await _conn.QueryFirstOrDefaultAsync<EnvironmentManagementV2Dbo>(
                    query,
                    new { OrgId = orgId, EnvironmentManagementId = environmentManagementId, Status = RecordStatus.Active }).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Builds the detailed view of one record: the record with site, category and creator
        /// names, plus the latest checks attached as parsed JSON.
        /// </summary>
        public async Task<EnvironmentManagementV2ResponseDto> GetEnvironmentManagementV2ByIdAsync(int orgId, int environmentManagementId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // LEFT JOINs keep the record even when its site, category or creator row is
                // missing, leaving the matching name null; the joins match by id only.
                const string query = @"
                    SELECT
                        tc.id AS Id,
                        tc.uid AS Uid,
                        tc.organisation_id AS OrganisationId,
                        tc.site_id AS SiteId,
                        il.location_name AS SiteName,
                        tc.category_id AS CategoryId,
                        cc.name AS CategoryName,
                        tc.environment_management_state AS EnvironmentManagementStatusName,
                        tc.environment_management_state_type_id AS EnvironmentManagementStatusId,
                        tc.created_on AS CreatedOn,
                        tc.modified_on AS ModifiedOn,
                        tc.created_by AS CreatedBy,
                        u.display_name AS CreatedByName,
                        tc.modified_by AS ModifiedBy,
                        tc.status AS Status
                    FROM environment_management_v2 tc
                    LEFT JOIN incident_locations il ON il.id = tc.site_id
                    LEFT JOIN category_configurations cc ON cc.id = tc.category_id
                    LEFT JOIN users u ON u.id = tc.created_by
                    WHERE tc.organisation_id = @OrgId
                      AND tc.id = @EnvironmentManagementId
                      AND tc.status = @Status
                    LIMIT 1;";

                EnvironmentManagementV2ResponseDto dto = await _conn.QueryFirstOrDefaultAsync<EnvironmentManagementV2ResponseDto>(
                    query,
                    new { OrgId = orgId, EnvironmentManagementId = environmentManagementId, Status = RecordStatus.Active })
                    .ConfigureAwait(false);

                // With no active record the checks query is skipped and null is returned.
                if (dto == null)
                {
                    return null;
                }

                // If several active checks rows exist the highest id wins, the same choice
                // GetEnvironmentManagementChecksV2Async makes.
                const string checksQuery = @"
                    SELECT checks
                    FROM environment_management_checks_v2
                    WHERE environment_management_id = @EnvironmentManagementId
                      AND organisation_id = @OrgId
                      AND status = @Status
                    ORDER BY id DESC
                    LIMIT 1;";

                string checksJson = await _conn.QueryFirstOrDefaultAsync<string>(
                    checksQuery,
                    new { OrgId = orgId, EnvironmentManagementId = environmentManagementId, Status = RecordStatus.Active })
                    .ConfigureAwait(false);

                // A null or blank checks value leaves dto.Checks unset.
                if (!string.IsNullOrWhiteSpace(checksJson))
                {
                    try
                    {
                        dto.Checks = JToken.Parse(checksJson);
                    }
                    catch
                    {
                        // Text that is not valid JSON is kept as the raw string instead of failing
                        // the whole read.
                        dto.Checks = checksJson;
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
        /// Returns the newest active checks row for a record as its Dbo, or null when there is
        /// none.
        /// </summary>
        public async Task<EnvironmentManagementChecksV2Dbo> GetEnvironmentManagementChecksV2Async(int orgId, int environmentManagementId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                const string query = @"
                    SELECT
                        id AS Id,
                        environment_management_id AS EnvironmentManagementId,
                        organisation_id AS OrganisationId,
                        checks AS Checks,
                        transition_history AS TransitionHistory,
                        created_on AS CreatedOn,
                        modified_on AS ModifiedOn,
                        created_by AS CreatedBy,
                        modified_by AS ModifiedBy,
                        status AS Status
                    FROM environment_management_checks_v2
                    WHERE environment_management_id = @EnvironmentManagementId
                      AND organisation_id = @OrgId
                      AND status = @Status
                    ORDER BY id DESC
                    LIMIT 1;";

                return await _conn.QueryFirstOrDefaultAsync<EnvironmentManagementChecksV2Dbo>(
                    query,
                    new { OrgId = orgId, EnvironmentManagementId = environmentManagementId, Status = RecordStatus.Active })
                    .ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns one page, or all, of the organisation's active records matching the filter, with
        /// the total count of matches before paging.
        /// </summary>
        public async Task<EnvironmentManagementV2ListResponseDto> GetAllEnvironmentManagementV2Async(int orgId, int sourceModuleId, EnvironmentManagementV2FilterParamDto filter)
        {
            // A null filter becomes an empty one, which means no filter clauses, no paging and the
            // default sort.
            filter = filter ?? new EnvironmentManagementV2FilterParamDto();

            bool isOpened = false;
            try
            {
                // The SQL text and parameters are prepared before the connection is opened, so the
                // connection is held only for the query itself.
                bool hasPaging = HasPaging(filter);
                string sortColumn = GetSortColumn(filter);
                string sortOrder = GetSortOrder(filter);
                string getAllQuery = BuildGetAllQuery(filter, hasPaging, sortColumn, sortOrder);
                var queryParams = BuildGetAllParameters(orgId, sourceModuleId, filter);
                isOpened = OpenConnection();

                IEnumerable<EnvironmentManagementV2ResponseDto> result;
                List<EnvironmentManagementV2ResponseDto> environmentManagementRecords = new List<EnvironmentManagementV2ResponseDto>();
                int totalRecords = 0;

                // Paged queries carry two statements, the page rows then the FOUND_ROWS count,
                // which must be read in that order from the same GridReader.
                if (hasPaging)
                {
                    using (SqlMapper.GridReader gridReader = await _conn.QueryMultipleAsync(getAllQuery, queryParams).ConfigureAwait(false))
                    {
                        result = await gridReader.ReadAsync<EnvironmentManagementV2ResponseDto>().ConfigureAwait(false);
                        environmentManagementRecords = result.ToList();
                        // FOUND_ROWS gives the number of matches ignoring LIMIT: with 53 matches
                        // and a page size of 10 the list holds 10 records and TotalRecords is 53.
                        // It is cast to SIGNED, read as long and converted to int.
                        totalRecords = Convert.ToInt32((await gridReader.ReadAsync<long>().ConfigureAwait(false)).ToList().FirstOrDefault());
                    }
                }
                else
                {
                    result = await _conn.QueryAsync<EnvironmentManagementV2ResponseDto>(getAllQuery, queryParams).ConfigureAwait(false);
                    environmentManagementRecords = result.ToList();
                    // Without paging every match is returned, so the total is simply the list
                    // length.
                    totalRecords = environmentManagementRecords.Count;
                }

                return new EnvironmentManagementV2ListResponseDto
                {
                    EnvironmentManagementRecords = environmentManagementRecords,
                    TotalRecords = totalRecords
                };
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Marks one active record inactive with the current UTC time and user and reports whether
        /// a row changed.
        /// </summary>
        public async Task<bool> SoftDeleteEnvironmentManagementV2ByIdAsync(int orgId, int environmentManagementId, int currentUserId, IDbTransaction tx = null)
        {
            bool isOpened = false;
            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                // Only a row that is still active is touched, so a second call for the same record
                // matches nothing and returns false.
                const string query = @"
                    UPDATE environment_management_v2
                    SET
                        status = @InactiveStatus,
                        modified_on = @UtcNow,
                        modified_by = @CurrentUserId
                    WHERE organisation_id = @OrgId
                      AND id = @EnvironmentManagementId
                      AND status = @ActiveStatus;";

                int rows = await _conn.ExecuteAsync(query, new
                {
                    OrgId = orgId,
                    EnvironmentManagementId = environmentManagementId,
                    CurrentUserId = currentUserId,
                    UtcNow = DateTime.UtcNow,
                    ActiveStatus = RecordStatus.Active,
                    InactiveStatus = RecordStatus.Inactive
                }, tx).ConfigureAwait(false);

                return rows > 0;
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
        /// Marks every active checks row of a record inactive and returns how many were changed; it
        /// does not touch the record itself, which has its own soft-delete method.
        /// </summary>
        public async Task<int> SoftDeleteEnvironmentManagementChecksV2ByEnvironmentManagementIdAsync(int orgId, int environmentManagementId, int currentUserId, IDbTransaction tx = null)
        {
            bool isOpened = false;
            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                const string query = @"
                    UPDATE environment_management_checks_v2
                    SET
                        status = @InactiveStatus,
                        modified_on = @UtcNow,
                        modified_by = @CurrentUserId
                    WHERE environment_management_id = @EnvironmentManagementId
                      AND organisation_id = @OrgId
                      AND status = @ActiveStatus;";

                int rows = await _conn.ExecuteAsync(query, new
                {
                    OrgId = orgId,
                    EnvironmentManagementId = environmentManagementId,
                    CurrentUserId = currentUserId,
                    UtcNow = DateTime.UtcNow,
                    ActiveStatus = RecordStatus.Active,
                    InactiveStatus = RecordStatus.Inactive
                }, tx).ConfigureAwait(false);

                // Returns the count rather than a bool because a record may have none, one or
                // several checks rows.
                return rows;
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
        /// Synchronous, unlike the other reads: returns ids of records that a shared helper judges
        /// to be pending with the given user.
        /// </summary>
        public List<int> GetPendingWithMeEnvironmentManagementIds(int orgId, int moduleId, int currentUserId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // The table and column names tell the shared helper where this module keeps its
                // records, checks, state, category and creator; the ids it returns fit the
                // PendingWithMeEnvironmentManagementIds filter of the list query.
                List<int> ids = PendingWithMeQueryHelper.GetPendingWithMeEntityIds(
                    _conn,
                    orgId,
                    moduleId,
                    currentUserId,
                    "environment_management_v2",
                    "environment_management_checks_v2",
                    "environment_management_id",
                    "environment_management_state",
                    "environment_management_state_type_id",
                    "category_id",
                    "created_by");

                return ids;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Paging needs both a page number and a page size above zero; page number 0 still counts
        /// as paging and is treated as the first page by GetPageOffset.
        /// </summary>
        private static bool HasPaging(EnvironmentManagementV2FilterParamDto filter)
        {
            return filter.PageNumber != null
                && filter.PageLimit != null
                && filter.PageLimit.Value > 0;
        }

        /// <summary>
        /// Maps the first requested sort name, trimmed and matched case-insensitively, to a fixed
        /// SQL column; any other name, or none, sorts by record id.
        /// </summary>
        private static string GetSortColumn(EnvironmentManagementV2FilterParamDto filter)
        {
            switch (filter.SortingColumn?.FirstOrDefault()?.Trim().ToLowerInvariant() ?? string.Empty)
            {
                case "uid": return "tc.uid";
                case "id": return "tc.id";
                // Two spellings reach the same column, so "site" and "sitename" sort alike, as do
                // "category" and "categoryname".
                case "site":
                case "sitename": return "il.location_name";
                case "category":
                case "categoryname": return "cc.name";
                // "status" sorts by the workflow state text, not by the soft-delete status column.
                case "status": return "tc.environment_management_state";
                case "createdby": return "u.display_name";
                case "createdon": return "tc.created_on";
                case "modifiedon": return "tc.modified_on";
                default: return "tc.id";
            }
        }

        /// <summary>
        /// Only the first sort order entry counts: "asc" in any case gives ASC, anything else or
        /// nothing gives DESC, so the default list shows the highest ids first.
        /// </summary>
        private static string GetSortOrder(EnvironmentManagementV2FilterParamDto filter)
        {
            return filter.SortingOrder != null
                && filter.SortingOrder.Any()
                && string.Equals(filter.SortingOrder.FirstOrDefault(), "asc", StringComparison.OrdinalIgnoreCase)
                    ? "ASC"
                    : "DESC";
        }

        /// <summary>
        /// Builds the list SQL: fixed columns and joins, then optional filters, then ORDER BY, then
        /// LIMIT and the count query when paging.
        /// </summary>
        private static string BuildGetAllQuery(EnvironmentManagementV2FilterParamDto filter, bool hasPaging, string sortColumn, string sortOrder)
        {
            StringBuilder query = new StringBuilder();

            // SQL_CALC_FOUND_ROWS lets the later FOUND_ROWS() report the match count as if there
            // were no LIMIT.
            query.Append(hasPaging ? "SELECT SQL_CALC_FOUND_ROWS " : "SELECT ");

            query.Append(@"
                tc.id AS Id,
                tc.uid AS Uid,
                tc.organisation_id AS OrganisationId,
                tc.site_id AS SiteId,
                il.location_name AS SiteName,
                tc.category_id AS CategoryId,
                cc.name AS CategoryName,
                tc.environment_management_state AS EnvironmentManagementStatusName,
                tc.environment_management_state_type_id AS EnvironmentManagementStatusId,
                tc.created_on AS CreatedOn,
                tc.modified_on AS ModifiedOn,
                tc.created_by AS CreatedBy,
                u.display_name AS CreatedByName,
                tc.modified_by AS ModifiedBy,
                tc.status AS Status
            FROM environment_management_v2 tc
            LEFT JOIN incident_locations il ON il.id = tc.site_id
            LEFT JOIN category_configurations cc ON cc.id = tc.category_id
            LEFT JOIN users u ON u.id = tc.created_by
            WHERE tc.organisation_id = @OrgId
              AND tc.status = @Status");

            AppendGetAllFilters(query, filter);

            // Sort column and order are written into the SQL text, not bound, and only the fixed
            // names from GetSortColumn and ASC or DESC from GetSortOrder ever reach this point.
            query.Append(" ORDER BY " + sortColumn + " " + sortOrder);

            if (hasPaging)
            {
                // MySQL reads LIMIT a, b as offset then row count, so @PageNumber carries the
                // computed offset, not the page number.
                query.Append(" LIMIT @PageNumber, @PageLimit; ");
                query.Append("SELECT CAST(FOUND_ROWS() AS SIGNED);");
            }

            return query.ToString();
        }

        /// <summary>
        /// Appends one AND clause per filter that has a value; each @ name here must match a
        /// parameter added in BuildGetAllParameters.
        /// </summary>
        private static void AppendGetAllFilters(StringBuilder query, EnvironmentManagementV2FilterParamDto filter)
        {
            // Dapper expands IN @list into one bound value per list item, which is why the lists
            // are passed whole.
            if (filter.SiteIds != null && filter.SiteIds.Any())
            {
                query.Append(" AND tc.site_id IN @SiteIds");
            }

            if (filter.CategoryIds != null && filter.CategoryIds.Any())
            {
                query.Append(" AND tc.category_id IN @CategoryIds");
            }

            if (filter.EnvironmentManagementStatusIds != null && filter.EnvironmentManagementStatusIds.Any())
            {
                query.Append(" AND tc.environment_management_state_type_id IN @EnvironmentManagementStatusIds");
            }

            if (filter.CreatedBy != null && filter.CreatedBy.Any())
            {
                query.Append(" AND tc.created_by IN @CreatedBy");
            }

            // DATE() drops the time on both sides, so both bounds are inclusive whole days: equal
            // FromDate and ToDate return every record created on that day at any time.
            if (filter.FromDate != null)
            {
                query.Append(" AND DATE(tc.created_on) >= DATE(@FromDate)");
            }

            if (filter.ToDate != null)
            {
                query.Append(" AND DATE(tc.created_on) <= DATE(@ToDate)");
            }

            // The term is wrapped in % when bound, so each LIKE matches anywhere in the text; the
            // two date columns are formatted as day, short month name and four-digit year so a
            // month abbreviation can match.
            if (!string.IsNullOrWhiteSpace(filter.SearchTerm))
            {
                query.Append(@"
                    AND (
                        tc.uid LIKE @SearchTerm
                        OR il.location_name LIKE @SearchTerm
                        OR cc.name LIKE @SearchTerm
                        OR u.display_name LIKE @SearchTerm
                        OR tc.environment_management_state LIKE @SearchTerm
                        OR DATE_FORMAT(tc.created_on, '%d-%b-%Y') LIKE @SearchTerm
                        OR DATE_FORMAT(tc.modified_on, '%d-%b-%Y') LIKE @SearchTerm
                    )");
            }

            // Association filters come after the search clause and before the pending filter; each
            // adds its own EXISTS and they are combined with AND.
            AppendAssociationFilters(query, filter.AssociationFilters);

            // Limits the list to ids found earlier, such as those from
            // GetPendingWithMeEnvironmentManagementIds; the parameter is added only under the same
            // condition.
            if (filter.PendingWithMeEnvironmentManagementIds != null && filter.PendingWithMeEnvironmentManagementIds.Any())
            {
                query.Append(" AND tc.id IN @PendingWithMeEnvironmentManagementIds");
            }
        }

        /// <summary>
        /// Returns ids of the organisation's active records that use any of the given categories.
        /// </summary>
        public async Task<List<int>> GetRecordIdsByCategoryIdsAsync(int orgId, List<int> categoryIds)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                const string query = @"
                    SELECT id
                    FROM environment_management_v2
                    WHERE organisation_id = @OrgId
                      AND category_id IN @CategoryIds
                      AND status = @Status";

                IEnumerable<int> ids = await _conn.QueryAsync<int>(query, new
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
        /// Reads the category of one active record into the workflow dimensions DTO, or null when
        /// no such record exists.
        /// </summary>
        public async Task<EntityWorkflowDimensionsDto> GetDimensionsDataFromEnvironmentManagementV2ByIdAsync(int orgId, int environmentManagementId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // category_id is aliased to CategoryTypeId so it maps onto that DTO property.
                const string query = @"
                    SELECT category_id AS CategoryTypeId
                    FROM environment_management_v2
                    WHERE id = @EnvironmentManagementId
                      AND organisation_id = @OrgId
                      AND status = @Status
                    LIMIT 1;";

                return await _conn.QueryFirstOrDefaultAsync<EntityWorkflowDimensionsDto>(
                    query,
                    new { OrgId = orgId, EnvironmentManagementId = environmentManagementId, Status = RecordStatus.Active })
                    .ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// For each association filter with target ids, requires an active link from this record,
        /// as the source module, to one of those target records through an active primary
        /// association config.
        /// </summary>
        private static void AppendAssociationFilters(StringBuilder query, List<ModuleAssociationFilterDto> associationFilters)
        {
            if (associationFilters == null || !associationFilters.Any())
            {
                return;
            }

            // The loop index names the parameters, so a filter at position 2 uses
            // @TargetModuleId_2 and @TargetRecordIds_2; BuildGetAllParameters walks the same list
            // with the same index and the same skip rule, and both must keep doing so.
            for (int i = 0; i < associationFilters.Count; i++)
            {
                ModuleAssociationFilterDto associationFilter = associationFilters[i];

                if (associationFilter.TargetRecordIds != null && associationFilter.TargetRecordIds.Any())
                {
                    // mra.source_record_id = tc.id ties the subquery to the outer row, so a record
                    // passes only if a matching link exists for it.
                    query.Append($@"
                    AND EXISTS (
                        SELECT 1
                        FROM module_record_associations mra
                        INNER JOIN org_module_association_configs omac
                            ON mra.association_config_id = omac.id
                        WHERE mra.source_record_id = tc.id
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
        /// Builds every parameter the list SQL may reference; list filters default to empty lists
        /// and optional ones are added only when their clause is present.
        /// </summary>
        private static DynamicParameters BuildGetAllParameters(int orgId, int sourceModuleId, EnvironmentManagementV2FilterParamDto filter)
        {
            // The offset is worked out only when paging, otherwise PageNumber is bound as null and
            // the SQL has no LIMIT to use it.
            int? offset = HasPaging(filter)
                ? GetPageOffset(filter.PageNumber.Value, filter.PageLimit.Value)
                : (int?)null;

            var parameters = new DynamicParameters();
            parameters.Add("OrgId", orgId);
            parameters.Add("Status", RecordStatus.Active);
            // Empty lists stand in for missing filters; the IN clauses that would use them are
            // left out of the SQL in that case.
            parameters.Add("SiteIds", filter.SiteIds ?? new List<int>());
            parameters.Add("CategoryIds", filter.CategoryIds ?? new List<int>());
            parameters.Add("EnvironmentManagementStatusIds", filter.EnvironmentManagementStatusIds ?? new List<int>());
            parameters.Add("CreatedBy", filter.CreatedBy ?? new List<int>());
            parameters.Add("FromDate", filter.FromDate);
            parameters.Add("ToDate", filter.ToDate);
            // Binds the search term trimmed and wrapped in %, so "  pump " becomes "%pump%"; a
            // missing term gives "%%", which no clause uses.
            parameters.Add("SearchTerm", $"%{filter.SearchTerm?.Trim()}%");
            parameters.Add("PageNumber", offset);
            parameters.Add("PageLimit", filter.PageLimit);
            parameters.Add("SourceModuleId", sourceModuleId);

            if (filter.PendingWithMeEnvironmentManagementIds != null && filter.PendingWithMeEnvironmentManagementIds.Any())
            {
                parameters.Add("PendingWithMeEnvironmentManagementIds", filter.PendingWithMeEnvironmentManagementIds);
            }

            // Uses the same index and the same non-empty TargetRecordIds test as
            // AppendAssociationFilters, so each appended EXISTS finds its parameters.
            if (filter.AssociationFilters != null && filter.AssociationFilters.Any())
            {
                for (int i = 0; i < filter.AssociationFilters.Count; i++)
                {
                    ModuleAssociationFilterDto associationFilter = filter.AssociationFilters[i];

                    if (associationFilter.TargetRecordIds != null && associationFilter.TargetRecordIds.Any())
                    {
                        parameters.Add($"TargetModuleId_{i}", associationFilter.TargetModuleId);
                        parameters.Add($"TargetRecordIds_{i}", associationFilter.TargetRecordIds);
                    }
                }
            }

            return parameters;
        }

        /// <summary>
        /// Turns a one-based page number into a row offset; pages 0 and 1 both give 0, and page 3
        /// with a limit of 20 gives (3 - 1) * 20 = 40.
        /// </summary>
        private static int GetPageOffset(int pageNumber, int pageLimit)
        {
            return (Math.Max(pageNumber, 1) - 1) * pageLimit;
        }
    }
}

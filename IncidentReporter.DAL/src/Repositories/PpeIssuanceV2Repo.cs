/*
 * Reads and writes PPE issuance records in MySQL through Dapper: ppe_issuance_v2 holds each
 * record's site, category and workflow state, and ppe_issuance_v2_checks holds check data for each
 * record. Public methods open the shared _conn from BaseRepo when needed and close it in finally,
 * passing back the flag that OpenConnection returned. Write methods that take an IDbTransaction
 * skip both steps, so the caller owns the open connection and the transaction. Deletes are soft:
 * rows flip from RecordStatus.Active to Inactive, and most reads filter on Active. The list path
 * builds SQL text and a matching DynamicParameters set from the filter DTO, while the detail path
 * adds the newest active checks row, parsed as JSON when it can be.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
using IncidentReporter.DAL.Models.DTOs.PpeIssuanceV2;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
using System.Text;
using static System.Math;
using System;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// All queries run on the _conn inherited from BaseRepo, so methods on one instance share a
    /// single connection rather than each creating its own.
    /// </summary>
    public class PpeIssuanceV2Repo : BaseRepo
    {
        /// <summary>
        /// Turns a caller-supplied sort key into a fixed SQL column reference, so only these values
        /// or DefaultSortColumn ever reach the ORDER BY text. Keys are lowercase because
        /// GetSortColumn trims and lowercases the input before lookup, and several aliases point at
        /// the same column, so "site" and "sitename" sort identically.
        /// </summary>
        private static readonly Dictionary<string, string> SortColumnMap = new Dictionary<string, string>
        {
            { "uid", "ppeIssuanceV2.uid" },
            { "id", "ppeIssuanceV2.id" },
            { "site", "il.location_name" },
            { "sitename", "il.location_name" },
            { "category", "cc.name" },
            { "categoryname", "cc.name" },
            { "department", "ppeIssuanceV2.id" },
            { "departmentname", "ppeIssuanceV2.id" },
            { "requestedby", "u.display_name" },
            { "initiatedby", "u.display_name" },
            { "status", "ppeIssuanceV2.ppe_issuance_v2_state" },
            { "createdon", "ppeIssuanceV2.created_on" },
            { "modifiedon", "ppeIssuanceV2.modified_on" },
        };

        /// <summary>
        /// Fallback used by GetSortColumn when the sort key is missing, empty or not a key of
        /// SortColumnMap.
        /// </summary>
        private const string DefaultSortColumn = "ppeIssuanceV2.id";

        /// <summary>
        /// Detail projection for one record. Its aliases match PpeIssuanceV2ResponseDto properties
        /// for Dapper mapping. The LEFT JOINs keep the record even when its site, category or
        /// creator row is absent; SiteName, CategoryName or InitiatedByName then come back null.
        /// </summary>
        private const string DetailQuery = @"
           SELECT
               ppeIssuanceV2.id AS Id,
               ppeIssuanceV2.uid AS Uid,
               ppeIssuanceV2.organisation_id AS OrganisationId,
               ppeIssuanceV2.site_id AS SiteId,
               il.location_name AS SiteName,
               ppeIssuanceV2.category_id AS CategoryId,
               cc.name AS CategoryName,
               ppeIssuanceV2.created_by AS InitiatedBy,
               u.display_name AS InitiatedByName,
               ppeIssuanceV2.ppe_issuance_v2_state 
                   AS PpeIssuanceV2StatusName,
               ppeIssuanceV2.ppe_issuance_v2_state_type_id 
                   AS PpeIssuanceV2StatusId,
               ppeIssuanceV2.created_on AS CreatedOn,
               ppeIssuanceV2.modified_on AS ModifiedOn,
               ppeIssuanceV2.created_by AS CreatedBy,
               ppeIssuanceV2.modified_by AS ModifiedBy,
               ppeIssuanceV2.status AS Status
           FROM ppe_issuance_v2 ppeIssuanceV2
           LEFT JOIN incident_locations il ON il.id = ppeIssuanceV2.site_id
           LEFT JOIN category_configurations cc
                ON cc.id = ppeIssuanceV2.category_id
           LEFT JOIN users u ON u.id = ppeIssuanceV2.created_by
           WHERE ppeIssuanceV2.organisation_id = @OrgId
             AND ppeIssuanceV2.id = @PpeIssuanceV2Id
             AND ppeIssuanceV2.status = @Status
           LIMIT 1;";

        /// <summary>
        /// Returns the checks column from the newest active checks row of a record, where newest
        /// means highest id, because more than one active row per record can exist.
        /// </summary>
        private const string LatestChecksQuery = @"
            SELECT checks
            FROM ppe_issuance_v2_checks
            WHERE ppe_issuance_v2_id = @PpeIssuanceV2Id
              AND status = @Status
            ORDER BY id DESC
            LIMIT 1;";

        /// <summary>
        /// Same selection as LatestChecksQuery but returns action_checks. Keeping two fixed queries
        /// lets GetLatestChecksValueAsync choose a column without putting a column name into SQL
        /// text.
        /// </summary>
        private const string LatestActionChecksQuery = @"
            SELECT action_checks
            FROM ppe_issuance_v2_checks
            WHERE ppe_issuance_v2_id = @PpeIssuanceV2Id
              AND status = @Status
            ORDER BY id DESC
            LIMIT 1;";

        /// <summary>
        /// Builds the repository from a connection string, handing connection setup to BaseRepo.
        /// </summary>
        public PpeIssuanceV2Repo(string connectionString)
            : base(connectionString) { }

        /// <summary>
        /// Builds the repository on an existing connection, the same way GetAllPpeIssuanceV2Async
        /// builds another repository on _conn.
        /// </summary>
        public PpeIssuanceV2Repo(MySqlConnection conn)
            : base(conn) { }

        /// <summary>
        /// Reports whether categoryId names an active category configuration of this organisation
        /// and module.
        /// </summary>
        public async Task<bool> IsValidPpeIssuanceV2CategoryIdAsync(
            int orgId,
            int categoryId,
            int moduleId)
        {
            // Ids of zero or below return false before any connection is opened, so no query runs
            // for them.
            if (categoryId <= 0)
            {
                return false;
            }

            // Stays false when OpenConnection throws, so the finally block passes false to
            // CloseConnection.
            var isOpened = false;

            try
            {
                isOpened = OpenConnection();

                // COUNT(1) over the four equality conditions gives 0 when no active match exists
                // and at least 1 otherwise, which the next line turns into the result.
                var count = await _conn.ExecuteScalarAsync<int>(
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
                        Status = RecordStatus.Active,
                        ModuleId = moduleId
                    }
                ).ConfigureAwait(false);

                return count > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Looks up a category's short_code, limited to the same organisation, module and Active
        /// status that IsValidPpeIssuanceV2CategoryIdAsync checks.
        /// </summary>
        public async Task<string?> GetPpeIssuanceV2CategoryShortCodeByIdAsync(
            int orgId,
            int categoryId,
            int moduleId)
        {
            var isOpened = false;

            try
            {
                isOpened = OpenConnection();

                // QueryFirstOrDefaultAsync returns null when no active category matches, so
                // callers get null rather than an exception for an unknown id.
                return await _conn.QueryFirstOrDefaultAsync<string?>(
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
                        Status = RecordStatus.Active,
                        ModuleId = moduleId
                    }
                ).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Lists every uid stored for the organisation; the query has no status condition, so
        /// soft-deleted records' uids are included too.
        /// </summary>
        public async Task<List<string>> GetExistingPpeIssuanceV2UidsAsync(
            int orgId)
        {
            var isOpened = false;

            try
            {
                isOpened = OpenConnection();

                // Only the uid column is read, so Dapper maps each row straight to a string.
                var result = await _conn.QueryAsync<string>(
                    @"
                    SELECT uid
                    FROM ppe_issuance_v2
                    WHERE organisation_id = @OrgId;",
                    new { OrgId = orgId }
                ).ConfigureAwait(false);

                return result.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Inserts one issuance row and returns the id MySQL assigned to it.
        /// </summary>
        public async Task<int> InsertPpeIssuanceV2Async(
            PpeIssuanceV2Dbo ppeIssuanceV2,
            IDbTransaction? tx = null)
        {
            var isOpened = false;

            try
            {
                // With a transaction the caller must already have opened _conn and begun tx on it;
                // this method then neither opens nor closes the connection.
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                // The INSERT and SELECT LAST_INSERT_ID() run as one command on the same
                // connection, so ExecuteScalarAsync returns the first column of the SELECT, the
                // new auto-increment id. Property names of the dbo supply every @ parameter.
                return await _conn.ExecuteScalarAsync<int>(
                    @"
                    INSERT INTO ppe_issuance_v2
                        (uid, organisation_id, site_id, category_id,
                         ppe_issuance_v2_state,
                         ppe_issuance_v2_state_type_id, created_on, modified_on,
                         created_by, modified_by, status)
                    VALUES
                        (@Uid, @OrganisationId, @SiteId, @CategoryId,
                         @PpeIssuanceV2State,
                         @PpeIssuanceV2StateTypeId, @CreatedOn, @ModifiedOn,
                         @CreatedBy, @ModifiedBy, @Status);
                    SELECT LAST_INSERT_ID();",
                    ppeIssuanceV2,
                    tx
                ).ConfigureAwait(false);
            }
            finally
            {
                // Closing only when this method did the opening keeps a caller's transaction
                // connection open for its later statements.
                if (tx == null)
                {
                    CloseConnection(isOpened);
                }
            }
        }

        /// <summary>
        /// Updates the editable columns of one issuance row and returns the number of rows changed.
        /// uid, organisation_id, created_on and created_by are not in the SET list and keep their
        /// stored values.
        /// </summary>
        public async Task<int> UpdatePpeIssuanceV2Async(
            PpeIssuanceV2Dbo ppeIssuanceV2,
            IDbTransaction? tx = null)
        {
            var isOpened = false;

            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                // The WHERE clause reads OrganisationId, Id and Status from the dbo, so the row
                // changes only when all three match. Otherwise 0 is returned and nothing is
                // written.
                return await _conn.ExecuteAsync(
                    @"
                    UPDATE ppe_issuance_v2
                    SET
                        site_id = @SiteId,
                        category_id = @CategoryId,
                        ppe_issuance_v2_state = @PpeIssuanceV2State,
                        ppe_issuance_v2_state_type_id = @PpeIssuanceV2StateTypeId,
                        modified_on = @ModifiedOn,
                        modified_by = @ModifiedBy
                    WHERE organisation_id = @OrganisationId
                      AND id = @Id
                      AND status = @Status;",
                    ppeIssuanceV2,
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
        /// Adds a checks row for a record and returns rows affected (1 on success), not the new row
        /// id.
        /// </summary>
        public async Task<int> InsertPpeIssuanceV2ChecksAsync(
            PpeIssuanceV2ChecksDbo ppeIssuanceV2Checks,
            IDbTransaction? tx = null)
        {
            var isOpened = false;

            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                // TransitionHistory is stored alongside the three check columns, and
                // GetPpeIssuanceV2TransitionHistoryAsync reads it back later.
                return await _conn.ExecuteAsync(
                    @"
                INSERT INTO ppe_issuance_v2_checks
                 (ppe_issuance_v2_id, organisation_id, checks, action_checks,
                 list_page_checks, created_on, modified_on, created_by, modified_by,
                 status, transition_history)
                VALUES
                 (@PpeIssuanceV2Id, @OrganisationId, @Checks, @ActionChecks,
                 @ListPageChecks, @CreatedOn, @ModifiedOn, @CreatedBy, @ModifiedBy,
                 @Status, @TransitionHistory);",
                    ppeIssuanceV2Checks,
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
        /// Marks every active checks row of a record inactive and returns how many rows changed,
        /// which is 0 when none were active. Rows are matched on the record id alone.
        /// </summary>
        public async Task<int> SoftDeletePpeIssuanceV2ChecksByPpeIssuanceV2IdAsync(
            int ppeIssuanceV2Id,
            int currentUserId,
            IDbTransaction? tx = null)
        {
            var isOpened = false;

            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                // UtcNow is taken in .NET at call time, so modified_on records the application
                // clock in UTC, not the database clock.
                return await _conn.ExecuteAsync(
                    @"
                    UPDATE ppe_issuance_v2_checks
                    SET
                        status = @InactiveStatus,
                        modified_on = @UtcNow,
                        modified_by = @CurrentUserId
                    WHERE ppe_issuance_v2_id = @PpeIssuanceV2Id
                      AND status = @ActiveStatus;",
                    new
                    {
                        PpeIssuanceV2Id = ppeIssuanceV2Id,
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
        /// Overwrites the check columns of the record's active checks row or rows and returns the
        /// count changed, which is 0 when no active row exists for that record and organisation.
        /// </summary>
        public async Task<int> UpdatePpeIssuanceV2ChecksAsync(
            PpeIssuanceV2ChecksDbo checksDbo,
            IDbTransaction? tx = null)
        {
            var isOpened = false;

            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                // An anonymous object is built instead of passing the dbo, so Status is always
                // bound as Active whatever the dbo carries.
                return await _conn.ExecuteAsync(
                    @"
                    UPDATE ppe_issuance_v2_checks
                    SET
                        checks = @Checks,
                        action_checks = @ActionChecks,
                        list_page_checks = @ListPageChecks,
                        modified_on = @ModifiedOn,
                        modified_by = @ModifiedBy
                    WHERE ppe_issuance_v2_id = @PpeIssuanceV2Id
                      AND organisation_id = @OrganisationId
                      AND status = @Status;",
                    new
                    {
                        checksDbo.Checks,
                        checksDbo.ActionChecks,
                        checksDbo.ListPageChecks,
                        checksDbo.ModifiedOn,
                        checksDbo.ModifiedBy,
                        checksDbo.PpeIssuanceV2Id,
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
        /// Loads one active issuance row as a PpeIssuanceV2Dbo with raw ids and state columns but
        /// no joined names, or null when it is missing or inactive.
        /// </summary>
        public async Task<PpeIssuanceV2Dbo?> GetPpeIssuanceV2ByIdRecordAsync(
            int orgId,
            int ppeIssuanceV2Id)
        {
            var isOpened = false;

            try
            {
                isOpened = OpenConnection();

                // The AS aliases map snake_case columns onto the dbo's PascalCase properties,
                // which Dapper matches by name.
                return await _conn.QueryFirstOrDefaultAsync<PpeIssuanceV2Dbo>(
                    @"
                    SELECT
                        id AS Id,
                        uid AS Uid,
                        organisation_id AS OrganisationId,
                        site_id AS SiteId,
                        category_id AS CategoryId,
                        ppe_issuance_v2_state AS PpeIssuanceV2State,
                        ppe_issuance_v2_state_type_id AS PpeIssuanceV2StateTypeId,
                        created_on AS CreatedOn,
                        modified_on AS ModifiedOn,
                        created_by AS CreatedBy,
                        modified_by AS ModifiedBy,
                        status AS Status
                    FROM ppe_issuance_v2
                    WHERE organisation_id = @OrgId
                      AND id = @PpeIssuanceV2Id
                      AND status = @Status
                    LIMIT 1;",
                    new
                    {
                        OrgId = orgId,
                        PpeIssuanceV2Id = ppeIssuanceV2Id,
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
        /// Builds the full detail view of one active record: joined names from DetailQuery plus the
        /// latest checks and action_checks values. Returns null when the record is missing,
        /// inactive or in another organisation.
        /// </summary>
        public async Task<PpeIssuanceV2ResponseDto?> GetPpeIssuanceV2DetailsByIdAsync(
            int orgId,
            int ppeIssuanceV2Id)
        {
            var isOpened = false;

            try
            {
                isOpened = OpenConnection();

                var ppeIssuanceV2 = await _conn.QueryFirstOrDefaultAsync<PpeIssuanceV2ResponseDto>(
                    DetailQuery,
                    new
                    {
                        OrgId = orgId,
                        PpeIssuanceV2Id = ppeIssuanceV2Id,
                        Status = RecordStatus.Active
                    }
                ).ConfigureAwait(false);

                // Returning here skips both checks queries for a missing record; the finally block
                // still closes the connection.
                if (ppeIssuanceV2 == null)
                {
                    return null;
                }

                // GetLatestChecksValueAsync does not open a connection itself, so both calls must
                // stay inside this try, before finally closes the connection opened above.
                ppeIssuanceV2.Checks = await GetLatestChecksValueAsync(
                    "checks",
                    ppeIssuanceV2Id
                ).ConfigureAwait(false);
                // This runs as a second query after the first completes, because both use the same
                // _conn and are awaited one after the other.
                ppeIssuanceV2.ActionChecks = await GetLatestChecksValueAsync(
                    "action_checks",
                    ppeIssuanceV2Id
                ).ConfigureAwait(false);

                return ppeIssuanceV2;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns ids of active records in the organisation whose category is any of categoryIds;
        /// Dapper expands the list into the IN clause, so {3, 7} becomes two bound values.
        /// </summary>
        public async Task<List<int>> GetRecordIdsByCategoryIdsAsync(
            int orgId,
            List<int> categoryIds)
        {
            var isOpened = false;

            try
            {
                isOpened = OpenConnection();

                var result = await _conn.QueryAsync<int>(
                    @"
                    SELECT id
                    FROM ppe_issuance_v2
                    WHERE organisation_id = @OrgId
                      AND category_id IN @CategoryIds
                      AND status = @Status",
                    new
                    {
                        OrgId = orgId,
                        CategoryIds = categoryIds,
                        Status = RecordStatus.Active
                    }).ConfigureAwait(false);

                return result.ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Reads a record's category for workflow lookups, exposing category_id under the name
        /// CategoryTypeId. Returns null when the record is not active in the organisation.
        /// </summary>
        public async Task<EntityWorkflowDimensionsDto?>
            GetDimensionsDataFromPpeIssuanceV2ByIdAsync(
                int orgId,
                int ppeIssuanceV2Id)
        {
            var isOpened = false;

            try
            {
                isOpened = OpenConnection();

                return await _conn.QueryFirstOrDefaultAsync<EntityWorkflowDimensionsDto>(
                    @"
                    SELECT
                        ppeIssuanceV2.category_id AS CategoryTypeId
                    FROM ppe_issuance_v2 ppeIssuanceV2
                    WHERE ppeIssuanceV2.organisation_id = @OrgId
                      AND ppeIssuanceV2.id = @PpeIssuanceV2Id
                      AND ppeIssuanceV2.status = @Status",
                    new
                    {
                        OrgId = orgId,
                        PpeIssuanceV2Id = ppeIssuanceV2Id,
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
        /// Returns a page or the full set of active records matching the filter, plus a total
        /// count. A null filter is replaced by an empty one, which means no filters, no paging, and
        /// sorting by id descending.
        /// </summary>
        public async Task<PpeIssuanceV2ListResponseDto> GetAllPpeIssuanceV2Async(
            int orgId,
            PpeIssuanceV2FilterParamDto filter)
        {
            var isOpened = false;

            try
            {
                filter ??= new PpeIssuanceV2FilterParamDto();

                // The id returned here is bound as @SourceModuleId, which only the association
                // EXISTS clauses use. It is fetched before this method opens the connection.
                var sourceModuleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName(
                    "PPE Issuance V2");

                // Paging, sort column, sort order and SQL text are all derived before opening the
                // connection, since none of them touch the database.
                var hasPaging = HasPaging(filter);
                var sortColumn = GetSortColumn(filter);
                var sortOrder = GetSortOrder(filter);
                var query = BuildGetAllQuery(filter, hasPaging, sortColumn, sortOrder);

                isOpened = OpenConnection();

                var rows = new List<PpeIssuanceV2ResponseDto>();
                var totalRecords = 0;

                // BuildGetAllParameters must produce a value for every placeholder that
                // BuildGetAllQuery emitted; both call the same helper conditions so their choices
                // agree.
                var parameters = BuildGetAllParameters(orgId, sourceModuleId, filter);

                // With paging the SQL holds two statements, the page query and SELECT
                // FOUND_ROWS(). They are read in that order from one QueryMultipleAsync, so the
                // count reflects the rows before LIMIT.
                if (hasPaging)
                {
                    using (var result = await _conn.QueryMultipleAsync(query, parameters).ConfigureAwait(false))
                    {
                        rows = (await result.ReadAsync<PpeIssuanceV2ResponseDto>().ConfigureAwait(false)).ToList();
                        // FOUND_ROWS() comes back as a 64-bit value and is read as long, then
                        // narrowed to int. FirstOrDefault yields 0 if the second result has no
                        // row.
                        totalRecords = Convert.ToInt32((await result.ReadAsync<long>().ConfigureAwait(false)).ToList().FirstOrDefault());
                    }
                }
                else
                {
                    // Without paging every matching row is returned, so the row count is already
                    // the total.
                    rows = (await _conn.QueryAsync<PpeIssuanceV2ResponseDto>(query, parameters).ConfigureAwait(false)).ToList();
                    totalRecords = rows.Count;
                }

                return new PpeIssuanceV2ListResponseDto
                {
                    PpeIssuanceV2List = rows,
                    TotalRecords = totalRecords
                };
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Maps a column name to one of the two fixed checks queries. Any name other than "checks"
        /// or "action_checks" throws ArgumentOutOfRangeException before any query runs.
        /// </summary>
        private Task<object?> GetLatestChecksValueAsync(
            string columnName,
            int ppeIssuanceV2Id)
        {
            var query = columnName switch
            {
                "checks" => LatestChecksQuery,
                "action_checks" => LatestActionChecksQuery,
                _ => throw new ArgumentOutOfRangeException(nameof(columnName))
            };

            return ReadLatestChecksValueAsync(query, ppeIssuanceV2Id);
        }

        /// <summary>
        /// Runs a latest-checks query on the already open _conn and returns the stored value as a
        /// JToken when it parses as JSON, or as the raw string when it does not.
        /// </summary>
        private async Task<object?> ReadLatestChecksValueAsync(
            string query,
            int ppeIssuanceV2Id)
        {
            var json = await _conn.QueryFirstOrDefaultAsync<string?>(
                query,
                new
                {
                    PpeIssuanceV2Id = ppeIssuanceV2Id,
                    Status = RecordStatus.Active
                }
            ).ConfigureAwait(false);

            // A missing row, a null column and whitespace-only text all yield null, so callers
            // never receive an empty string.
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }

            try
            {
                // For example "[1,2]" becomes a JArray and "{\"a\":1}" a JObject, so the value
                // serialises as JSON rather than as a quoted string.
                return JToken.Parse(json);
            }
            catch
            {
                // Text that JToken.Parse rejects, such as plain words, is returned unchanged
                // instead of failing the detail read.
                return json;
            }
        }

        /// <summary>
        /// The pending-with-me filter applies only when the flag is set and at least one id is
        /// supplied; a set flag with a null or empty list adds no condition. AppendGetAllFilters
        /// and BuildGetAllParameters both call this so the clause and its parameter stay paired.
        /// </summary>
        private static bool HasPendingWithMe(
            PpeIssuanceV2FilterParamDto filter)
        {
            return filter.ShowPendingWithMe
                && filter.PendingWithMeIds != null
                && filter.PendingWithMeIds.Any();
        }

        /// <summary>
        /// Paging needs both values and a limit above zero. A page number of 0 or below still
        /// counts, and GetPageOffset treats it as page 1.
        /// </summary>
        private static bool HasPaging(
            PpeIssuanceV2FilterParamDto filter)
        {
            return filter.PageNumber.HasValue
                && filter.PageLimit.HasValue
                && filter.PageLimit.Value > 0;
        }

        /// <summary>
        /// Uses only the first entry of SortingColumn. For example " SiteName " becomes "sitename"
        /// and maps to il.location_name, while a null list, an empty entry or an unknown key such
        /// as "foo" gives DefaultSortColumn.
        /// </summary>
        private static string GetSortColumn(
            PpeIssuanceV2FilterParamDto filter)
        {
            var sortColumn = (filter.SortingColumn?.FirstOrDefault() ?? string.Empty)
                .Trim()
                .ToLowerInvariant();

            return SortColumnMap.TryGetValue(sortColumn, out var mappedColumn)
                ? mappedColumn
                : DefaultSortColumn;
        }

        /// <summary>
        /// Gives "ASC" only when the first SortingOrder entry equals "asc" in any letter case.
        /// Null, empty or any other value, such as "ascending", gives "DESC".
        /// </summary>
        private static string GetSortOrder(
            PpeIssuanceV2FilterParamDto filter)
        {
            return filter.SortingOrder?.Any() == true
                && string.Equals(
                    filter.SortingOrder.FirstOrDefault(),
                    "asc",
                    StringComparison.OrdinalIgnoreCase)
                    ? "ASC"
                    : "DESC";
        }

        /// <summary>
        /// Assembles the list SQL in a fixed order: SELECT list and joins, base WHERE, optional
        /// filters, ORDER BY, then LIMIT and the count statement when paging. Later clauses must
        /// follow the WHERE, so this order cannot change.
        /// </summary>
        private static string BuildGetAllQuery(
            PpeIssuanceV2FilterParamDto filter,
            bool hasPaging,
            string sortColumn,
            string sortOrder)
        {
            var query = new StringBuilder();
            // SQL_CALC_FOUND_ROWS makes MySQL count all rows that matched before LIMIT, which the
            // FOUND_ROWS() statement added below then returns.
            query.Append(hasPaging ? "SELECT SQL_CALC_FOUND_ROWS " : "SELECT ");
            // The checks join carries bmc.status = @Status in its ON clause rather than in WHERE,
            // so records without an active checks row still appear, with ActionChecks and
            // ListPageChecks null.
            query.Append(@"
                ppeIssuanceV2.id AS Id,
                ppeIssuanceV2.uid AS Uid,
                ppeIssuanceV2.organisation_id AS OrganisationId,
                ppeIssuanceV2.site_id AS SiteId,
                il.location_name AS SiteName,
                ppeIssuanceV2.category_id AS CategoryId,
                cc.name AS CategoryName,
                ppeIssuanceV2.created_by AS InitiatedBy,
                u.display_name AS InitiatedByName,
                ppeIssuanceV2.ppe_issuance_v2_state 
                    AS PpeIssuanceV2StatusName,
                ppeIssuanceV2.ppe_issuance_v2_state_type_id 
                    AS PpeIssuanceV2StatusId,
                ppeIssuanceV2.created_on AS CreatedOn,
                ppeIssuanceV2.modified_on AS ModifiedOn,
                ppeIssuanceV2.created_by AS CreatedBy,
                ppeIssuanceV2.modified_by AS ModifiedBy,
                ppeIssuanceV2.status AS Status,
                bmc.action_checks AS ActionChecks,
                bmc.list_page_checks AS ListPageChecks
            FROM ppe_issuance_v2 ppeIssuanceV2
            LEFT JOIN incident_locations il ON il.id = ppeIssuanceV2.site_id
            LEFT JOIN category_configurations cc ON cc.id = ppeIssuanceV2.category_id
            LEFT JOIN users u ON u.id = ppeIssuanceV2.created_by
            LEFT JOIN ppe_issuance_v2_checks bmc
                ON bmc.ppe_issuance_v2_id = ppeIssuanceV2.id
                AND bmc.status = @Status
            WHERE ppeIssuanceV2.organisation_id = @OrgId
              AND ppeIssuanceV2.status = @Status");

            // Filters are appended straight after the base WHERE, so each begins with AND.
            AppendGetAllFilters(query, filter);
            // Concatenating here is limited to values from GetSortColumn and GetSortOrder, both
            // drawn from fixed sets, since ORDER BY targets cannot be bound as parameters.
            query.Append(" ORDER BY " + sortColumn + " " + sortOrder);

            if (hasPaging)
            {
                // The @PageNumber placeholder is bound to the computed row offset, not the page
                // number; MySQL reads LIMIT a, b as skip a rows, return b.
                query.Append(" LIMIT @PageNumber, @PageLimit; ");
                query.Append("SELECT CAST(FOUND_ROWS() AS SIGNED);");
            }

            return query.ToString();
        }

        /// <summary>
        /// Adds a WHERE condition for each filter that has a value; placeholder names here must
        /// match those bound in BuildGetAllParameters.
        /// </summary>
        private static void AppendGetAllFilters(
            StringBuilder query,
            PpeIssuanceV2FilterParamDto filter)
        {
            // Each IN clause is added only for a non-empty list, so an absent or empty list means
            // no restriction on that column rather than matching nothing.
            AppendInFilter(query, filter.SiteIds, " AND ppeIssuanceV2.site_id IN @SiteIds");
            AppendInFilter(query, filter.InitiatedBy, " AND ppeIssuanceV2.created_by IN @InitiatedBy");
            AppendInFilter(query, filter.PpeIssuanceV2StatusId, " AND ppeIssuanceV2.ppe_issuance_v2_state_type_id IN @PpeIssuanceV2StatusIds");
            AppendInFilter(query, filter.CategoryIds, " AND ppeIssuanceV2.category_id IN @CategoryIds");

            // Comparing DATE() values drops the time of day, so a record created late on the
            // ToDate day still matches.
            if (filter.FromDate.HasValue)
            {
                query.Append(" AND DATE(ppeIssuanceV2.created_on) >= DATE(@FromDate)");
            }

            if (filter.ToDate.HasValue)
            {
                query.Append(" AND DATE(ppeIssuanceV2.created_on) <= DATE(@ToDate)");
            }

            // Whitespace-only search terms add nothing. Otherwise one bound value is matched
            // against uid, site, category, creator, state and two formatted dates, with any single
            // match enough.
            if (!string.IsNullOrWhiteSpace(filter.SearchTerm))
            {
                // The date columns are formatted as day, abbreviated month name and four-digit
                // year, so a search for a month abbreviation can match them.
                query.Append(@"
                    AND (
                        ppeIssuanceV2.uid LIKE @SearchTerm
                        OR il.location_name LIKE @SearchTerm
                        OR cc.name LIKE @SearchTerm
                        OR u.display_name LIKE @SearchTerm
                        OR ppeIssuanceV2.ppe_issuance_v2_state LIKE @SearchTerm
                        OR DATE_FORMAT(ppeIssuanceV2.created_on, '%d-%b-%Y') LIKE @SearchTerm
                        OR DATE_FORMAT(ppeIssuanceV2.modified_on, '%d-%b-%Y') LIKE @SearchTerm    
                    )");
            }

            // The id list is supplied by the caller in the filter; this method only restricts rows
            // to it.
            if (HasPendingWithMe(filter))
            {
                query.Append(" AND ppeIssuanceV2.id IN @PendingWithMeIds");
            }

            AppendAssociationFilters(query, filter.AssociationFilters);
        }

        /// <summary>
        /// Appends the clause text unchanged when values holds at least one element.
        /// </summary>
        private static void AppendInFilter(
            StringBuilder query,
            List<int>? values,
            string clause)
        {
            if (values != null && values.Any())
            {
                query.Append(clause);
            }
        }

        /// <summary>
        /// Adds one EXISTS condition per association filter that has target record ids. The
        /// conditions are ANDed, so a record must be linked to targets in every listed module, and
        /// only through active primary association configs.
        /// </summary>
        private static void AppendAssociationFilters(
            StringBuilder query,
            List<ModuleAssociationFilterDto>? associationFilters)
        {
            if (associationFilters == null || !associationFilters.Any())
            {
                return;
            }

            // The suffix uses the filter's position in the full list, not a running count, so
            // skipped entries leave gaps: filters at 0 and 2 with 1 empty give _0 and _2, and
            // AddAssociationParameters uses the same rule.
            for (var index = 0; index < associationFilters.Count; index++)
            {
                var associationFilter = associationFilters[index];

                if (associationFilter.TargetRecordIds != null && associationFilter.TargetRecordIds.Any())
                {
                    // Each EXISTS gets its own numbered placeholders so several association
                    // filters can sit in one statement without their parameters colliding.
                    query.Append($@"
                    AND EXISTS (
                        SELECT 1
                        FROM module_record_associations mra
                        INNER JOIN org_module_association_configs omac
                            ON mra.association_config_id = omac.id
                        WHERE mra.source_record_id = ppeIssuanceV2.id
                          AND mra.source_module_id = @SourceModuleId
                          AND mra.target_module_id = @TargetModuleId_{index}
                          AND mra.target_record_id IN @TargetRecordIds_{index}
                          AND mra.status = @Status
                          AND omac.is_primary_association = 1
                          AND omac.status = @Status
                    )");
                }
            }
        }

        /// <summary>
        /// Binds every value BuildGetAllQuery may reference. Lists are bound as empty lists and
        /// unused values as null when absent, so some parameters go unused, which leaves the SQL
        /// text alone to decide which filters apply.
        /// </summary>
        private static DynamicParameters BuildGetAllParameters(
            int orgId,
            int sourceModuleId,
            PpeIssuanceV2FilterParamDto filter)
        {
            var pageNumber = filter.PageNumber;
            var pageLimit = filter.PageLimit;
            // The null-forgiving reads are sound only because HasPaging has just confirmed both
            // values exist; without paging the offset stays null.
            var offset = HasPaging(filter) ? (int?)GetPageOffset(pageNumber!.Value, pageLimit!.Value) : null;

            var parameters = new DynamicParameters();
            parameters.Add("OrgId", orgId);
            parameters.Add("Status", RecordStatus.Active);
            parameters.Add("SiteIds", filter.SiteIds ?? new List<int>());
            parameters.Add("InitiatedBy", filter.InitiatedBy ?? new List<int>());
            parameters.Add("CategoryIds", filter.CategoryIds ?? new List<int>());
            parameters.Add("PpeIssuanceV2StatusIds", filter.PpeIssuanceV2StatusId ?? new List<int>());
            parameters.Add("FromDate", filter.FromDate);
            parameters.Add("ToDate", filter.ToDate);
            // The trimmed term is wrapped for a contains match, so "abc" becomes "%abc%". With no
            // term the value is "%%", which the query does not use.
            parameters.Add("SearchTerm", $"%{filter.SearchTerm?.Trim()}%");
            parameters.Add("PageNumber", offset);
            // PageLimit is bound as given; it is read only when paging added a LIMIT clause.
            parameters.Add("PageLimit", pageLimit);
            parameters.Add("SourceModuleId", sourceModuleId);
            // Adds the numbered association values; this and the pending-with-me check below must
            // mirror the conditions in AppendGetAllFilters.
            AddAssociationParameters(parameters, filter.AssociationFilters);

            if (HasPendingWithMe(filter))
            {
                parameters.Add("PendingWithMeIds", filter.PendingWithMeIds);
            }

            return parameters;
        }

        /// <summary>
        /// Binds TargetModuleId_n and TargetRecordIds_n for each association filter with target
        /// ids, using the same index and skip rule as AppendAssociationFilters so each EXISTS
        /// clause finds its values.
        /// </summary>
        private static void AddAssociationParameters(
            DynamicParameters parameters,
            List<ModuleAssociationFilterDto>? associationFilters)
        {
            if (associationFilters == null)
            {
                return;
            }

            for (var index = 0; index < associationFilters.Count; index++)
            {
                var associationFilter = associationFilters[index];
                if (associationFilter.TargetRecordIds != null && associationFilter.TargetRecordIds.Any())
                {
                    parameters.Add($"TargetModuleId_{index}", associationFilter.TargetModuleId);
                    parameters.Add($"TargetRecordIds_{index}", associationFilter.TargetRecordIds);
                }
            }
        }

        /// <summary>
        /// Turns a one-based page number into a row offset. Page 3 with limit 20 gives (3 - 1) * 20
        /// = 40, and page 0 or a negative page is raised to 1, giving offset 0.
        /// </summary>
        private static int GetPageOffset(int pageNumber, int pageLimit)
        {
            return (Math.Max(pageNumber, 1) - 1) * pageLimit;
        }

        /// <summary>
        /// Soft-deletes one active record in the organisation. Returns true when a row changed and
        /// false when the record was already inactive, missing or in another organisation. Checks
        /// rows are left as they are.
        /// </summary>
        public async Task<bool> SoftDeletePpeIssuanceV2Async(
            int orgId,
            int ppeIssuanceV2Id,
            int currentUserId,
            IDbTransaction? tx = null)
        {
            var isOpened = false;

            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                // The ActiveStatus condition makes a repeat call change no rows, so it returns
                // false rather than updating modified_on again.
                var rowsAffected = await _conn.ExecuteAsync(
                    @"
                    UPDATE ppe_issuance_v2
                    SET
                        status = @InactiveStatus,
                        modified_on = @UtcNow,
                        modified_by = @CurrentUserId
                    WHERE organisation_id = @OrgId
                      AND id = @PpeIssuanceV2Id
                      AND status = @ActiveStatus;",
                    new
                    {
                        OrgId = orgId,
                        PpeIssuanceV2Id = ppeIssuanceV2Id,
                        CurrentUserId = currentUserId,
                        UtcNow = DateTime.UtcNow,
                        ActiveStatus = RecordStatus.Active,
                        InactiveStatus = RecordStatus.Inactive
                    },
                    tx
                ).ConfigureAwait(false);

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
        /// Reads the check columns of an active checks row for a record, or null when none is
        /// active; no organisation condition is applied.
        /// </summary>
        public async Task<PpeIssuanceV2ChecksDbo?> GetPpeIssuanceV2ChecksAsync(
            int ppeIssuanceV2Id)
        {
            var isOpened = false;

            try
            {
                isOpened = OpenConnection();

                var query = new
                {
                    PpeIssuanceV2Id = ppeIssuanceV2Id,
                    Status = RecordStatus.Active
                };

                // With LIMIT 1 and no ORDER BY, MySQL may return any one of the active rows when
                // more than one exists.
                return await _conn.QueryFirstOrDefaultAsync<PpeIssuanceV2ChecksDbo>(
                    @"
            SELECT checks AS Checks, 
                action_checks AS ActionChecks, 
                list_page_checks AS ListPageChecks
            FROM ppe_issuance_v2_checks
            WHERE ppe_issuance_v2_id = @PpeIssuanceV2Id AND status = @Status
            LIMIT 1;
        ",
                    query
                ).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the stored transition history text of an active checks row for the record, or
        /// null when there is none.
        /// </summary>
        public async Task<string?> GetPpeIssuanceV2TransitionHistoryAsync(
            int ppeIssuanceV2Id)
        {
            var isOpened = false;

            try
            {
                isOpened = OpenConnection();

                var query = new
                {
                    PpeIssuanceV2Id = ppeIssuanceV2Id,
                    Status = RecordStatus.Active
                };

                return await _conn.QueryFirstOrDefaultAsync<string?>(
                    @"
            SELECT transition_history AS TransitionHistory
            FROM ppe_issuance_v2_checks
            WHERE ppe_issuance_v2_id = @PpeIssuanceV2Id AND status = @Status
            LIMIT 1;
        ",
                    query
                ).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Runs synchronously, unlike the other reads, and returns the record ids the helper
        /// selects for this user, organisation and module.
        /// </summary>
        public List<int> GetPendingWithMePpeIssuanceV2Ids(int orgId, int moduleId, int currentUserId)
        {
            var isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // The helper receives table and column names as strings, so these must match the
                // schema used by the queries above: the main table, the checks table, its foreign
                // key, the two state columns, category and creator.
                return PendingWithMeQueryHelper.GetPendingWithMeEntityIds(
                    _conn,
                    orgId,
                    moduleId,
                    currentUserId,
                    "ppe_issuance_v2",
                    "ppe_issuance_v2_checks",
                    "ppe_issuance_v2_id",
                    "ppe_issuance_v2_state",
                    "ppe_issuance_v2_state_type_id",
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

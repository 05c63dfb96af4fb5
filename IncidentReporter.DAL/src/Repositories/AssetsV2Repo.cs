/*
 * Reads and writes asset records and their companion checks rows in a MySQL database through
 * Dapper, always scoping asset rows by organisation and treating rows whose status is Active as
 * the only live ones. Each public method takes the connection-open flag from OpenConnection and
 * hands it to CloseConnection in a finally block. Write methods that accept a transaction skip
 * that open and close, so a caller can run an asset insert or update together with its checks
 * write on one connection and commit them together. The list path combines ListQuery's sorting,
 * filters and parameters with BuildGetAllQuery. The detail path layers the newest checks JSON onto
 * the header row from DetailQuery.
 */
using Dapper;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.AssetsV2;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// Data access for the assets_v2 and assets_v2_checks tables, built on the shared _conn and
    /// connection helpers of BaseRepo.
    /// </summary>
    public class AssetsV2Repo : BaseRepo
    {
        /// <summary>
        /// Shared list-query helper for the list path: GetAllAssetsV2Async and BuildGetAllQuery ask
        /// it for the sort column, filter clauses and parameters. The first argument matches the
        /// alias assetsV2 used in the list SQL.
        /// </summary>
        private static readonly V2ModuleListQuery ListQuery = new V2ModuleListQuery(
            "assetsV2",
            "assets_v2_state",
            "AssetsV2StatusIds");

        /// <summary>
        /// Header row for one asset. The LEFT JOINs keep the asset even when its site, category or
        /// creating user has no matching row, leaving SiteName, CategoryName or InitiatedByName
        /// null. created_by is read twice so it fills both InitiatedBy and CreatedBy.
        /// </summary>
        private const string DetailQuery = @"
           SELECT
               assetsV2.id AS Id,
               assetsV2.uid AS Uid,
               assetsV2.organisation_id AS OrganisationId,
               assetsV2.site_id AS SiteId,
               il.location_name AS SiteName,
               assetsV2.category_id AS CategoryId,
               cc.name AS CategoryName,
               assetsV2.created_by AS InitiatedBy,
               u.display_name AS InitiatedByName,
               assetsV2.assets_v2_state 
                   AS AssetsV2StatusName,
               assetsV2.assets_v2_state_type_id 
                   AS AssetsV2StatusId,
               assetsV2.created_on AS CreatedOn,
               assetsV2.modified_on AS ModifiedOn,
               assetsV2.created_by AS CreatedBy,
               assetsV2.modified_by AS ModifiedBy,
               assetsV2.status AS Status
           FROM assets_v2 assetsV2
           LEFT JOIN incident_locations il ON il.id = assetsV2.site_id
           LEFT JOIN category_configurations cc
                ON cc.id = assetsV2.category_id
           LEFT JOIN users u ON u.id = assetsV2.created_by
           WHERE assetsV2.organisation_id = @OrgId
             AND assetsV2.id = @AssetsV2Id
             AND assetsV2.status = @Status
           LIMIT 1;";

        /// <summary>
        /// ORDER BY id DESC with LIMIT 1 picks the newest active checks row when an asset has more
        /// than one, so the detail view shows the latest JSON.
        /// </summary>
        private const string LatestChecksQuery = @"
            SELECT checks
            FROM assets_v2_checks
            WHERE assets_v2_id = @AssetsV2Id
              AND status = @Status
            ORDER BY id DESC
            LIMIT 1;";

        /// <summary>
        /// Same selection rule as LatestChecksQuery, but returns the action_checks column;
        /// GetLatestChecksValueAsync chooses between the two.
        /// </summary>
        private const string LatestActionChecksQuery = @"
            SELECT action_checks
            FROM assets_v2_checks
            WHERE assets_v2_id = @AssetsV2Id
              AND status = @Status
            ORDER BY id DESC
            LIMIT 1;";

        public AssetsV2Repo(string connectionString) : base(connectionString) { }
        public AssetsV2Repo(MySqlConnection conn) : base(conn) { }

        /// <summary>
        /// Checks that the category exists, is active and belongs to both the organisation and the
        /// given module. Any id of zero or below returns false without touching the database. For
        /// example, categoryId 0 gives false, and categoryId 12 gives true only when COUNT(1) finds
        /// a matching row.
        /// </summary>
        public async Task<bool> IsValidAssetsV2CategoryIdAsync(int orgId, int categoryId, int moduleId)
        {
            if (categoryId <= 0) return false;

            var p = new { OrgId = orgId, CategoryId = categoryId, Status = RecordStatus.Active, ModuleId = moduleId };
            var isOpened = OpenConnection();
            try
            {
                const string sql = @"
                SELECT COUNT(1)
                FROM category_configurations
                WHERE organisation_id = @OrgId
                  AND status = @Status
                  AND module_id = @ModuleId
                  AND id = @CategoryId;";

                var count = await _conn.ExecuteScalarAsync<int>(sql, p).ConfigureAwait(false);
                return count > 0;
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Returns the short_code of an active category in this organisation and module, or null
        /// when no row matches. A row whose short_code is null also comes back as null.
        /// </summary>
        public async Task<string?> GetAssetsV2CategoryShortCodeByIdAsync(int orgId, int categoryId, int moduleId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                const string sql = @"
                    SELECT short_code
                    FROM category_configurations
                    WHERE id = @CategoryId
                      AND organisation_id = @OrganisationId
                      AND status = @Status
                      AND module_id = @ModuleId
                    LIMIT 1;";

                return await _conn.QueryFirstOrDefaultAsync<string?>(sql, new
                {
                    CategoryId = categoryId,
                    OrganisationId = orgId,
                    Status = RecordStatus.Active,
                    ModuleId = moduleId
                }).ConfigureAwait(false);
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Returns every uid in the organisation with no status filter, so soft-deleted assets are
        /// included. This lets a caller avoid reusing any uid already stored in the table.
        /// </summary>
        public async Task<List<string?>> GetExistingAssetsV2UidsAsync(int orgId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                const string sql = @"
                    SELECT uid
                    FROM assets_v2
                    WHERE organisation_id = @OrgId;";

                var result = await _conn.QueryAsync<string?>(sql, new
                {
                    OrgId = orgId
                }).ConfigureAwait(false);

                return result.ToList();
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// When tx is null this method opens and closes its own connection. When tx is given, the
        /// caller owns the open connection and its lifetime, and tx must belong to _conn.
        /// </summary>
        public async Task<int> InsertAssetsV2Async(AssetsV2Dbo assetsV2, IDbTransaction? tx = null)
        {
            bool isOpened = false;
            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                // LAST_INSERT_ID runs in the same batch on the same connection. It therefore
                // returns the auto-increment id generated by this INSERT, and ExecuteScalarAsync
                // passes it back as the new asset id.
                const string sql = @"
                    INSERT INTO assets_v2
                        (uid, organisation_id, site_id, category_id,
                         assets_v2_state,
                         assets_v2_state_type_id, created_on, modified_on,
                         created_by, modified_by, status)
                    VALUES
                        (@Uid, @OrganisationId, @SiteId, @CategoryId,
                         @AssetsV2State,
                         @AssetsV2StateTypeId, @CreatedOn, @ModifiedOn,
                         @CreatedBy, @ModifiedBy, @Status);
                    SELECT LAST_INSERT_ID();";

                return await _conn.ExecuteScalarAsync<int>(sql, assetsV2, tx).ConfigureAwait(false);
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
        /// Returns the number of affected rows, so 0 means no active asset with that organisation
        /// and id was found. Uid, creation fields and status are never changed here.
        /// </summary>
        public async Task<int> UpdateAssetsV2Async(AssetsV2Dbo assetsV2, IDbTransaction? tx = null)
        {
            bool isOpened = false;
            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                // Matching on status = @Status uses the Status carried by the dbo. The caller must
                // set it to the active value for the row to be found.
                const string sql = @"
                    UPDATE assets_v2
                    SET
                        site_id = @SiteId,
                        category_id = @CategoryId,
                        assets_v2_state = @AssetsV2State,
                        assets_v2_state_type_id = @AssetsV2StateTypeId,
                        modified_on = @ModifiedOn,
                        modified_by = @ModifiedBy
                    WHERE organisation_id = @OrganisationId
                      AND id = @Id
                      AND status = @Status;";

                return await _conn.ExecuteAsync(sql, assetsV2, tx).ConfigureAwait(false);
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
        /// Writes one checks row holding the JSON columns and transition history for an asset. It
        /// returns the affected row count, not the new row's id.
        /// </summary>
        public async Task<int> InsertAssetsV2ChecksAsync(AssetsV2ChecksDbo assetsV2Checks, IDbTransaction? tx = null)
        {
            bool isOpened = false;
            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                const string sql = @"
                INSERT INTO assets_v2_checks
                 (assets_v2_id, organisation_id, checks, action_checks,
                 list_page_checks, created_on, modified_on, created_by, modified_by,
                 status, transition_history)
                VALUES
                 (@AssetsV2Id, @OrganisationId, @Checks, @ActionChecks,
                 @ListPageChecks, @CreatedOn, @ModifiedOn, @CreatedBy, @ModifiedBy,
                 @Status, @TransitionHistory);";

                return await _conn.ExecuteAsync(sql, assetsV2Checks, tx).ConfigureAwait(false);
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
        /// Marks every active checks row of the asset as inactive instead of deleting it, which
        /// clears the way for a fresh row from InsertAssetsV2ChecksAsync. Rows already inactive are
        /// left alone, so a second call returns 0. There is no organisation filter, so the asset id
        /// alone decides which rows change.
        /// </summary>
        public async Task<int> SoftDeleteAssetsV2ChecksByAssetsV2IdAsync(
            int assetsV2Id,
            int currentUserId,
            IDbTransaction? tx = null)
        {
            bool isOpened = false;
            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                const string sql = @"
                    UPDATE assets_v2_checks
                    SET
                        status = @InactiveStatus,
                        modified_on = @UtcNow,
                        modified_by = @CurrentUserId
                    WHERE assets_v2_id = @AssetsV2Id
                      AND status = @ActiveStatus;";

                return await _conn.ExecuteAsync(
                    sql,
                    new
                    {
                        AssetsV2Id = assetsV2Id,
                        CurrentUserId = currentUserId,
                        UtcNow = DateTime.UtcNow,
                        ActiveStatus = RecordStatus.Active,
                        InactiveStatus = RecordStatus.Inactive
                    },
                    tx).ConfigureAwait(false);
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
        /// Overwrites the JSON columns of the asset's active checks rows within the organisation,
        /// in place. Status is forced to Active here rather than read from the dbo. The return
        /// value is the affected row count, and 0 means no active row existed.
        /// </summary>
        public async Task<int> UpdateAssetsV2ChecksAsync(AssetsV2ChecksDbo checksDbo, IDbTransaction? tx = null)
        {
            bool isOpened = false;
            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                const string sql = @"
                    UPDATE assets_v2_checks
                    SET
                        checks = @Checks,
                        action_checks = @ActionChecks,
                        list_page_checks = @ListPageChecks,
                        modified_on = @ModifiedOn,
                        modified_by = @ModifiedBy
                    WHERE assets_v2_id = @AssetsV2Id
                      AND organisation_id = @OrganisationId
                      AND status = @Status;";

                return await _conn.ExecuteAsync(
                    sql,
                    new
                    {
                        checksDbo.Checks,
                        checksDbo.ActionChecks,
                        checksDbo.ListPageChecks,
                        checksDbo.ModifiedOn,
                        checksDbo.ModifiedBy,
                        checksDbo.AssetsV2Id,
                        checksDbo.OrganisationId,
                        Status = RecordStatus.Active,
                        checksDbo.TransitionHistory
                    },
                    tx).ConfigureAwait(false);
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
        /// Loads the raw asset row for editing, or returns null when the asset is missing, inactive
        /// or belongs to another organisation. The AssetsV2State and AssetsV2StateTypeId aliases
        /// match the dbo property names used by the insert and update statements.
        /// </summary>
        public async Task<AssetsV2Dbo?> GetAssetsV2ByIdRecordAsync(int orgId, int assetsV2Id)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                const string sql = @"
                    SELECT
                        id AS Id,
                        uid AS Uid,
                        organisation_id AS OrganisationId,
                        site_id AS SiteId,
                        category_id AS CategoryId,
                        assets_v2_state AS AssetsV2State,
                        assets_v2_state_type_id AS AssetsV2StateTypeId,
                        created_on AS CreatedOn,
                        modified_on AS ModifiedOn,
                        created_by AS CreatedBy,
                        modified_by AS ModifiedBy,
                        status AS Status
                    FROM assets_v2
                    WHERE organisation_id = @OrgId
                      AND id = @AssetsV2Id
                      AND status = @Status
                    LIMIT 1;";

                var result = await _conn.QueryFirstOrDefaultAsync<AssetsV2Dbo>(sql, new
                {
                    OrgId = orgId,
                    AssetsV2Id = assetsV2Id,
                    Status = RecordStatus.Active
                }).ConfigureAwait(false);

                return result;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// The header query and both checks reads run on the one connection opened here. The
        /// private readers use _conn directly and never open it, so they depend on this order.
        /// </summary>
        public async Task<AssetsV2ResponseDto?> GetAssetsV2DetailsByIdAsync(int orgId, int assetsV2Id)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var assetsV2Detail = await _conn.QueryFirstOrDefaultAsync<AssetsV2ResponseDto>(DetailQuery, new
                {
                    OrgId = orgId,
                    AssetsV2Id = assetsV2Id,
                    Status = RecordStatus.Active
                }).ConfigureAwait(false);

                // An early return when the asset is missing or inactive also skips both checks
                // queries.
                if (assetsV2Detail is null)
                {
                    return null;
                }

                // Checks and ActionChecks are each filled from the newest active checks row, as a
                // parsed JSON token, the raw string, or null; see ReadLatestChecksValueAsync.
                assetsV2Detail.Checks = await GetLatestChecksValueAsync("checks", assetsV2Id).ConfigureAwait(false);
                assetsV2Detail.ActionChecks = await GetLatestChecksValueAsync("action_checks", assetsV2Id).ConfigureAwait(false);

                return assetsV2Detail;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        public async Task<List<int>> GetRecordIdsByCategoryIdsAsync(int orgId, List<int> categoryIds)
        {
            var p = new { OrgId = orgId, CategoryIds = categoryIds, Status = RecordStatus.Active };
            var isOpened = OpenConnection();
            try
            {
                const string sql = @"
                SELECT id
                FROM assets_v2
                WHERE organisation_id = @OrgId
                  AND category_id IN @CategoryIds
                  AND status = @Status";
                var result = await _conn.QueryAsync<int>(sql, p).ConfigureAwait(false);
                return result.ToList();
            }
            finally { CloseConnection(isOpened); }
        }

        /// <summary>
        /// Returns the asset's category as CategoryTypeId, the field the entity workflow reads. The
        /// result is null when the asset is missing or inactive.
        /// </summary>
        public async Task<EntityWorkflowDimensionsDto?> GetDimensionsDataFromAssetsV2ByIdAsync(int orgId, int assetsV2Id)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                const string sql = @"
                    SELECT
                        assetsV2.category_id AS CategoryTypeId
                    FROM assets_v2 assetsV2
                    WHERE assetsV2.organisation_id = @OrgId
                      AND assetsV2.id = @AssetsV2Id
                      AND assetsV2.status = @Status";

                return await _conn.QueryFirstOrDefaultAsync<EntityWorkflowDimensionsDto>(sql, new
                {
                    OrgId = orgId,
                    AssetsV2Id = assetsV2Id,
                    Status = RecordStatus.Active
                }).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// A null filter is replaced by a default one, so every later call can read its properties.
        /// Paging decides both the SQL shape and how TotalRecords is computed.
        /// </summary>
        public async Task<AssetsV2ListResponseDto> GetAllAssetsV2Async(int orgId, AssetsV2FilterParamDto filter)
        {
            bool isOpened = false;
            try
            {
                filter = filter ?? new AssetsV2FilterParamDto();
                // The module id is looked up by the module name "Assets V2" and passed into the
                // list parameters built by ListQuery.
                var moduleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Assets V2");

                bool hasPaging = V2ModuleListQuery.HasPaging(filter);
                string sortColumn = ListQuery.GetSortColumn(filter);
                string sortOrder = V2ModuleListQuery.GetSortOrder(filter);

                // The SQL text is built from the filter before the connection opens. Sort column
                // and order are joined into the text, while filter values travel as parameters.
                string query = BuildGetAllQuery(filter, hasPaging, sortColumn, sortOrder);

                isOpened = OpenConnection();

                List<AssetsV2ResponseDto> rows = new List<AssetsV2ResponseDto>();
                int totalRecords = 0;

                var parameters = ListQuery.BuildParameters(
                  orgId,
                  moduleId,
                  filter,
                  filter.AssetsV2StatusId
              );

                // With paging the batch returns two result sets, the page rows and then the
                // FOUND_ROWS count, and they must be read in that order. For example, 57 matching
                // assets with a page size of 10 gives 10 rows and TotalRecords 57.
                if (hasPaging)
                {
                    using var result = await _conn.QueryMultipleAsync(query, parameters).ConfigureAwait(false);
                    rows = (await result.ReadAsync<AssetsV2ResponseDto>().ConfigureAwait(false)).ToList();
                    // FOUND_ROWS is cast to SIGNED, which arrives as a long, so it is read as long
                    // and then narrowed. If no count row is read, FirstOrDefault gives 0.
                    totalRecords = Convert.ToInt32(
                        (await result.ReadAsync<long>().ConfigureAwait(false)).ToList().FirstOrDefault()
                    );
                }
                else
                {
                    // Without paging every matching row is returned, so the total is simply the
                    // row count.
                    var listRows = await _conn.QueryAsync<AssetsV2ResponseDto>(query, parameters).ConfigureAwait(false);
                    rows = listRows.ToList();
                    totalRecords = rows.Count;
                }

                return new AssetsV2ListResponseDto
                {
                    AssetsV2List = rows,
                    TotalRecords = totalRecords
                };
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Maps a column name to one of the two prepared queries, so only known SQL text can run.
        /// Any other name throws ArgumentOutOfRangeException before a query is sent.
        /// </summary>
        private Task<object?> GetLatestChecksValueAsync(string columnName, int assetsV2Id)
        {
            var query = columnName switch
            {
                "checks" => LatestChecksQuery,
                "action_checks" => LatestActionChecksQuery,
                _ => throw new ArgumentOutOfRangeException(nameof(columnName))
            };

            return ReadLatestChecksValueAsync(query, assetsV2Id);
        }

        /// <summary>
        /// Must be called while _conn is already open. The stored text comes back as a JToken when
        /// it parses as JSON, and otherwise as the original string. For example, [1,2] becomes a
        /// JArray, while plain text that fails to parse is returned unchanged.
        /// </summary>
        private async Task<object?> ReadLatestChecksValueAsync(string query, int assetsV2Id)
        {
            var jsonString = await _conn.QueryFirstOrDefaultAsync<string?>(query, new
            {
                AssetsV2Id = assetsV2Id,
                Status = RecordStatus.Active
            }).ConfigureAwait(false);

            // A missing row, a null column and a blank or whitespace-only value all give null
            // instead of a parse attempt.
            if (string.IsNullOrWhiteSpace(jsonString))
            {
                return null;
            }

            try
            {
                return Newtonsoft.Json.Linq.JToken.Parse(jsonString);
            }
            catch
            {
                return jsonString;
            }
        }

        /// <summary>
        /// Builds the list SQL in a fixed order: the select, the joins, the base WHERE, the filters
        /// from ListQuery, then ORDER BY, then the paging tail. LIMIT has to follow ORDER BY, and
        /// the FOUND_ROWS select has to come right after the paged select in the same batch.
        /// </summary>
        private static string BuildGetAllQuery(
           AssetsV2FilterParamDto filter,
           bool hasPaging,
           string sortColumn,
           string sortOrder)
        {
            var sb = new StringBuilder();

            // SQL_CALC_FOUND_ROWS makes MySQL keep the count of rows that would match without the
            // LIMIT. FOUND_ROWS reads that count later in the batch.
            if (hasPaging)
                sb.Append("SELECT SQL_CALC_FOUND_ROWS ");
            else
                sb.Append("SELECT ");

            // The checks join places its status test in the ON clause, so assets without an active
            // checks row still appear, with null ActionChecks and ListPageChecks. Each extra
            // active checks row for one asset repeats that asset in the list.
            sb.Append(@"
                assetsV2.id AS Id,
                assetsV2.uid AS Uid,
                assetsV2.organisation_id AS OrganisationId,
                assetsV2.site_id AS SiteId,
                il.location_name AS SiteName,
                assetsV2.category_id AS CategoryId,
                cc.name AS CategoryName,
                assetsV2.created_by AS InitiatedBy,
                u.display_name AS InitiatedByName,
                assetsV2.assets_v2_state 
                    AS AssetsV2StatusName,
                assetsV2.assets_v2_state_type_id 
                    AS AssetsV2StatusId,
                assetsV2.created_on AS CreatedOn,
                assetsV2.modified_on AS ModifiedOn,
                assetsV2.created_by AS CreatedBy,
                assetsV2.modified_by AS ModifiedBy,
                assetsV2.status AS Status,
                bmc.action_checks AS ActionChecks,
                bmc.list_page_checks AS ListPageChecks
            FROM assets_v2 assetsV2
            LEFT JOIN incident_locations il ON il.id = assetsV2.site_id
            LEFT JOIN category_configurations cc ON cc.id = assetsV2.category_id
            LEFT JOIN users u ON u.id = assetsV2.created_by
            LEFT JOIN assets_v2_checks bmc
                ON bmc.assets_v2_id = assetsV2.id
                AND bmc.status = @Status
            WHERE assetsV2.organisation_id = @OrgId
              AND assetsV2.status = @Status");

            // Filter clauses are appended after the base WHERE, so each one must begin with its
            // own AND to join the existing conditions.
            ListQuery.AppendFilters(sb, filter, filter.AssetsV2StatusId);
            sb.Append(" ORDER BY " + sortColumn + " " + sortOrder);
            if (hasPaging)
            {
                // MySQL reads the first LIMIT value as the number of rows to skip and the second
                // as the most rows to return.
                sb.Append(" LIMIT @PageNumber, @PageLimit; ");
                sb.Append("SELECT CAST(FOUND_ROWS() AS SIGNED);");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Soft-deletes the asset by setting its status to Inactive. It returns false when no
        /// active asset with that organisation and id exists, including a second call on the same
        /// asset. The asset's checks rows are left unchanged here;
        /// SoftDeleteAssetsV2ChecksByAssetsV2IdAsync handles those.
        /// </summary>
        public async Task<bool> SoftDeleteAssetsV2Async(int orgId, int assetsV2Id, int currentUserId, IDbTransaction? tx = null)
        {
            bool isOpened = false;

            try
            {
                if (tx == null)
                {
                    isOpened = OpenConnection();
                }

                const string sql = @"
                    UPDATE assets_v2
                    SET
                        status = @InactiveStatus,
                        modified_on = @UtcNow,
                        modified_by = @CurrentUserId
                    WHERE organisation_id = @OrgId
                      AND id = @AssetsV2Id
                      AND status = @ActiveStatus;";

                var affectedRows = await _conn.ExecuteAsync(sql, new
                {
                    OrgId = orgId,
                    AssetsV2Id = assetsV2Id,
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
        /// Returns the JSON columns of one active checks row for the asset, or null when none
        /// exists. The query has no ORDER BY, so when several active rows exist, which one comes
        /// back is not fixed by the query.
        /// </summary>
        public async Task<AssetsV2ChecksDbo?> GetAssetsV2ChecksAsync(int assetsV2Id)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                var p = new
                {
                    AssetsV2Id = assetsV2Id,
                    Status = RecordStatus.Active
                };

                const string sql = @"
            SELECT checks AS Checks, 
                action_checks AS ActionChecks, 
                list_page_checks AS ListPageChecks
            FROM assets_v2_checks
            WHERE assets_v2_id = @AssetsV2Id AND status = @Status
            LIMIT 1;
        ";

                return await _conn.QueryFirstOrDefaultAsync<AssetsV2ChecksDbo>(sql, p).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the transition_history text of an active checks row. The result is null when no
        /// active row exists or when the column itself is null.
        /// </summary>
        public async Task<string?> GetAssetsV2TransitionHistoryAsync(int assetsV2Id)
        {
            bool isOpened = false;

            try
            {
                isOpened = OpenConnection();

                var p = new
                {
                    AssetsV2Id = assetsV2Id,
                    Status = RecordStatus.Active
                };

                const string sql = @"
            SELECT transition_history AS TransitionHistory
            FROM assets_v2_checks
            WHERE assets_v2_id = @AssetsV2Id AND status = @Status
            LIMIT 1;
        ";

                return await _conn.QueryFirstOrDefaultAsync<string?>(sql, p).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
        /// <summary>
        /// Runs synchronously and hands the table and column names of this module to the shared
        /// pending-with-me helper. The helper runs its query on the connection opened here, which
        /// is then closed in the finally block.
        /// </summary>
        public List<int> GetPendingWithMeAssetsV2Ids(int orgId, int moduleId, int currentUserId)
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
                    "assets_v2",
                    "assets_v2_checks",
                    "assets_v2_id",
                    "assets_v2_state",
                    "assets_v2_state_type_id",
                    "category_id",
                    "created_by");
            }
            finally { CloseConnection(isOpened); }
        }
    }
}

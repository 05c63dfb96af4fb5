/*
 * Reads and writes inventory items, their links to sites and their check records in MySQL through
 * Dapper, scoping most statements to an organisation and to rows whose status is active. Deletions
 * are soft: they switch status to inactive and stamp modified_on and modified_by. Public methods
 * open the shared connection with OpenConnection and release it with CloseConnection in a finally
 * block. Methods that take a transaction skip both steps when one is passed, so a caller can group
 * several writes. GetAllInventoryAsync builds its list SQL with BuildGetAllQuery and its helpers,
 * while BuildGetAllParameters binds the matching placeholders, so the two must change together.
 * The detail and list reads attach site names in a second query, and the detail read also parses
 * the stored check JSON.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
using IncidentReporter.DAL.Models.DTOs.Inventory;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// Derives from BaseRepo, which provides _conn, OpenConnection and CloseConnection. Every query
    /// here runs on that one connection, so one instance must not run two queries at the same time.
    /// </summary>
    public class InventoryRepo : BaseRepo
    {
        private const string InventoryModuleName = "Inventory";

        /// <summary>
        /// Hands the connection string to BaseRepo unchanged.
        /// </summary>
        public InventoryRepo(string connectionString) : base(connectionString)
        {
        }

        /// <summary>
        /// Wraps an existing connection, so this repository and any other repository given the same
        /// object share one connection, as GetAllInventoryAsync does with TaltetorRepo.
        /// </summary>
        public InventoryRepo(MySqlConnection conn) : base(conn)
        {
        }

        /// <summary>
        /// Answers whether categoryId names an active category configuration of this organisation
        /// within the given module. A category from another module or organisation, or an inactive
        /// one, yields false.
        /// </summary>
        public async Task<bool> IsValidInventoryCategoryIdAsync(int orgId, int categoryId, int moduleId)
        {
            // Ids of zero or below are rejected without touching the database.
            if (categoryId <= 0)
                return false;

            // isOpened is set only after OpenConnection returns. If opening throws,
            // CloseConnection in the finally block receives false.
            bool isOpened = false;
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

                int count = await _conn.ExecuteScalarAsync<int>(query, new
                {
                    OrgId = orgId,
                    CategoryId = categoryId,
                    Status = RecordStatus.Active,
                    ModuleId = moduleId
                }).ConfigureAwait(false);

                // Any matching row makes the id valid. Duplicates would only raise the count.
                return count > 0;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns short_code of the active category in this organisation and module. Returns null
        /// when no row matches or the column is NULL. LIMIT 1 together with QueryFirstOrDefault
        /// keeps a single value even if several rows match.
        /// </summary>
        public async Task<string> GetInventoryCategoryShortCodeByIdAsync(int orgId, int categoryId, int moduleId)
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

        /// <summary>
        /// Collects the uid of every inventory row of the organisation regardless of status, so
        /// soft-deleted rows are included. An organisation with no rows gives an empty list, not
        /// null.
        /// </summary>
        public async Task<List<string>> GetExistingInventoryUidsAsync(int orgId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                const string query = @"
                    SELECT uid
                    FROM inventory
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
        /// Inserts one inventory row from the properties of inventory and returns the new
        /// auto-increment id. With tx supplied, the statement joins the caller's transaction and
        /// the connection is neither opened nor closed here. The caller keeps it open until commit.
        /// Without tx, the method manages the connection itself.
        /// </summary>
        public async Task<int> InsertInventoryAsync(InventoryDbo inventory, IDbTransaction tx = null)
        {
            bool isOpened = false;
            try
            {
                if (tx == null)
                    isOpened = OpenConnection();

                // The INSERT and SELECT LAST_INSERT_ID() reach MySQL as one batch on the same
                // connection. LAST_INSERT_ID is tracked per connection, so it returns the id
                // created by this INSERT and not one created by another session.
                const string query = @"
                    INSERT INTO inventory
                        (uid, inventory_name, organisation_id, site_id, category_id,
                         inventory_state,
                         inventory_state_type_id, created_on, modified_on,
                         created_by, modified_by, status)
                    VALUES
                        (@Uid, @InventoryName, @OrganisationId, @SiteId, @CategoryId,
                         @InventoryState,
                         @InventoryStateTypeId, @CreatedOn, @ModifiedOn,
                         @CreatedBy, @ModifiedBy, @Status);
                    SELECT LAST_INSERT_ID();";

                // ExecuteScalar returns the first column of the first result set. The INSERT
                // produces none, so the value read is the id from the SELECT. Dapper does not
                // write it back into inventory.Id.
                return await _conn.ExecuteScalarAsync<int>(query, inventory, tx).ConfigureAwait(false);
            }
            finally
            {
                // Mirrors the open step. When a transaction was passed, closing is left to whoever
                // owns that transaction.
                if (tx == null)
                    CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Rewrites the editable columns of one inventory row and returns the affected row count.
        /// The WHERE compares status with inventory.Status as passed, not with a fixed active
        /// value. uid, organisation_id, created_on, created_by and status are never changed here.
        /// </summary>
        public async Task<int> UpdateInventoryAsync(InventoryDbo inventory, IDbTransaction tx = null)
        {
            bool isOpened = false;
            try
            {
                if (tx == null)
                    isOpened = OpenConnection();

                // Rows are matched by Id and OrganisationId together, so an item belonging to
                // another organisation is left unchanged even when its Id is given.
                const string query = @"
                    UPDATE inventory
                    SET
                        inventory_name = @InventoryName,
                        site_id = @SiteId,
                        category_id = @CategoryId,
                        inventory_state = @InventoryState,
                        inventory_state_type_id = @InventoryStateTypeId,
                        modified_on = @ModifiedOn,
                        modified_by = @ModifiedBy
                    WHERE organisation_id = @OrganisationId
                      AND id = @Id
                      AND status = @Status;";

                return await _conn.ExecuteAsync(query, inventory, tx).ConfigureAwait(false);
            }
            finally
            {
                if (tx == null)
                    CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Adds one inventory_checks row for an item, storing the checks, action checks, list-page
        /// checks and transition history as given. Returns the number of inserted rows (1), not the
        /// new id.
        /// </summary>
        public async Task<int> InsertInventoryChecksAsync(InventoryChecksDbo inventoryChecks, IDbTransaction tx = null)
        {
            bool isOpened = false;
            try
            {
                if (tx == null)
                    isOpened = OpenConnection();

                const string query = @"
                INSERT INTO inventory_checks
                 (inventory_id, organisation_id, checks, action_checks, list_page_checks,
                 created_on, modified_on, created_by, modified_by, status, transition_history)
                VALUES
                 (@InventoryId, @OrganisationId, @Checks, @ActionChecks, @ListPageChecks,
                 @CreatedOn, @ModifiedOn, @CreatedBy, @ModifiedBy, @Status, @TransitionHistory);";

                return await _conn.ExecuteAsync(query, inventoryChecks, tx).ConfigureAwait(false);
            }
            finally
            {
                if (tx == null)
                    CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Links an inventory item to each site in siteIds, creating one inventory_sites row per
        /// entry, and returns the total number of rows inserted.
        /// </summary>
        public async Task<int> InsertInventorySitesAsync(List<int> siteIds, int inventoryId, int orgId, int currentUserId, IDbTransaction tx = null)
        {
            // A null or empty list returns 0 before any connection work, so callers may pass an
            // empty selection.
            if (siteIds == null || !siteIds.Any())
                return 0;

            bool isOpened = false;
            try
            {
                if (tx == null)
                    isOpened = OpenConnection();

                // DateTime.UtcNow is read once per site as ToList runs the projection, so rows
                // from one call may carry slightly different timestamps. Within a single row,
                // created_on and modified_on share one value. Each entry, duplicates included,
                // becomes its own row.
                var siteRows = siteIds.Select(siteId => new
                {
                    InventoryId = inventoryId,
                    OrganisationId = orgId,
                    SiteId = siteId,
                    UtcNow = DateTime.UtcNow,
                    CurrentUserId = currentUserId,
                    Status = RecordStatus.Active
                }).ToList();

                const string query = @"
                    INSERT INTO inventory_sites
                        (inventory_id, organisation_id, site_id, created_on, created_by, 
                         modified_on, modified_by, status)
                    VALUES
                        (@InventoryId, @OrganisationId, @SiteId, @UtcNow, @CurrentUserId, 
                        @UtcNow, @CurrentUserId, @Status);";

                // Given a list, Dapper runs the INSERT once per element and sums the affected
                // counts. For example, three site ids return 3.
                return await _conn.ExecuteAsync(query, siteRows, tx).ConfigureAwait(false);
            }
            finally
            {
                if (tx == null)
                    CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Soft-deletes the links between an item and the given sites by switching active rows to
        /// inactive. Returns how many rows changed, so links that are already inactive or absent
        /// add nothing, and repeating the call returns 0.
        /// </summary>
        public async Task<int> DeleteInventorySitesAsync(
            int inventoryId,
            IEnumerable<int> siteIds,
            int currentUserId,
            IDbTransaction tx = null)
        {
            // A null or empty list returns 0 without opening the connection.
            if (siteIds == null || !siteIds.Any())
                return 0;

            bool isOpened = false;
            try
            {
                if (tx == null)
                    isOpened = OpenConnection();

                // The active-status condition limits the update to links that are still active, so
                // rows deactivated earlier keep their earlier modified_on and modified_by.
                const string query = @"
                    UPDATE inventory_sites
                    SET
                        status = @InactiveStatus,
                        modified_on = @UtcNow,
                        modified_by = @CurrentUserId
                    WHERE inventory_id = @InventoryId
                      AND site_id IN @SiteIds
                      AND status = @ActiveStatus;";

                // The ids are copied to an array, which Dapper expands into one placeholder per id
                // for IN @SiteIds.
                return await _conn.ExecuteAsync(query, new
                {
                    InventoryId = inventoryId,
                    SiteIds = siteIds.ToArray(),
                    CurrentUserId = currentUserId,
                    UtcNow = DateTime.UtcNow,
                    InactiveStatus = RecordStatus.Inactive,
                    ActiveStatus = RecordStatus.Active
                }, tx).ConfigureAwait(false);
            }
            finally
            {
                if (tx == null)
                    CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the site ids of active links for an item, in no stated order. There is no
        /// organisation condition, so inventoryId alone selects the rows.
        /// </summary>
        public async Task<List<int>> GetInventorySiteIdsAsync(int inventoryId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                const string query = @"
                    SELECT site_id 
                    FROM inventory_sites
                    WHERE inventory_id = @InventoryId
                      AND status = @Status;";

                return (await _conn.QueryAsync<int>(query, new
                {
                    InventoryId = inventoryId,
                    Status = RecordStatus.Active
                }).ConfigureAwait(false)).ToList();
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Marks every active checks row of the item inactive and stamps the modifier. Returns the
        /// number of rows changed, which is 0 when none were active. There is no organisation
        /// condition.
        /// </summary>
        public async Task<int> SoftDeleteInventoryChecksByInventoryIdAsync(int inventoryId, int currentUserId, IDbTransaction tx = null)
        {
            bool isOpened = false;
            try
            {
                if (tx == null)
                    isOpened = OpenConnection();

                const string query = @"
                    UPDATE inventory_checks
                    SET
                        status = @InactiveStatus,
                        modified_on = @UtcNow,
                        modified_by = @CurrentUserId
                    WHERE inventory_id = @InventoryId
                      AND status = @ActiveStatus;";

                return await _conn.ExecuteAsync(query, new
                {
                    InventoryId = inventoryId,
                    CurrentUserId = currentUserId,
                    UtcNow = DateTime.UtcNow,
                    ActiveStatus = RecordStatus.Active,
                    InactiveStatus = RecordStatus.Inactive
                }, tx).ConfigureAwait(false);
            }
            finally
            {
                if (tx == null)
                    CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Overwrites the three checks JSON columns on every active checks row of the item within
        /// checksDbo.OrganisationId and returns the affected count. The status filter is fixed to
        /// active, whatever checksDbo.Status holds. Rows are not selected by checks row id.
        /// </summary>
        public async Task<int> UpdateInventoryChecksAsync(InventoryChecksDbo checksDbo, IDbTransaction tx = null)
        {
            bool isOpened = false;
            try
            {
                if (tx == null)
                    isOpened = OpenConnection();

                const string query = @"
                    UPDATE inventory_checks
                    SET
                        checks = @Checks,
                        action_checks = @ActionChecks,
                        list_page_checks = @ListPageChecks,
                        modified_on = @ModifiedOn,
                        modified_by = @ModifiedBy
                    WHERE inventory_id = @InventoryId
                      AND organisation_id = @OrganisationId
                      AND status = @Status;";

                return await _conn.ExecuteAsync(query, new
                {
                    checksDbo.Checks,
                    checksDbo.ActionChecks,
                    checksDbo.ListPageChecks,
                    checksDbo.ModifiedOn,
                    checksDbo.ModifiedBy,
                    checksDbo.InventoryId,
                    checksDbo.OrganisationId,
                    Status = RecordStatus.Active,
                    checksDbo.TransitionHistory
                }, tx).ConfigureAwait(false);
            }
            finally
            {
                if (tx == null)
                    CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Loads one active inventory row of the organisation as InventoryDbo. Returns null when
        /// the row is missing, belongs to another organisation or is inactive.
        /// </summary>
        public async Task<InventoryDbo> GetInventoryByIdRecordAsync(int orgId, int inventoryId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // The column aliases match InventoryDbo property names, which is how Dapper maps
                // them.
                const string query = @"
                    SELECT
                        id AS Id,
                        uid AS Uid,
                        organisation_id AS OrganisationId,
                        site_id AS SiteId,
                        category_id AS CategoryId,
                        inventory_state AS InventoryState,
                        inventory_state_type_id AS InventoryStateTypeId,
                        created_on AS CreatedOn,
                        modified_on AS ModifiedOn,
                        created_by AS CreatedBy,
                        modified_by AS ModifiedBy,
                        status AS Status
                    FROM inventory
                    WHERE organisation_id = @OrgId
                      AND id = @InventoryId
                      AND status = @Status
                    LIMIT 1;";

                return await _conn.QueryFirstOrDefaultAsync<InventoryDbo>(query, new
                {
                    OrgId = orgId,
                    InventoryId = inventoryId,
                    Status = RecordStatus.Active
                }).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Builds the detail view of one active item in four steps on one connection: the main row
        /// with category and creator names, its active sites, then the newest active checks and
        /// action checks. Returns null as soon as the main row is missing and skips the later
        /// queries.
        /// </summary>
        public async Task<InventoryResponseDto> GetInventoryDetailsByIdAsync(int orgId, int inventoryId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                // InventoryName falls back to uid when the stored name is NULL, empty or only
                // spaces. For example, a name of '  ' trims to '', NULLIF turns it into NULL, and
                // COALESCE picks uid. The LEFT JOINs keep the item when its category or creator
                // row is missing, leaving CategoryName or InitiatedByName null.
                const string query = @"
                    SELECT
                        inventory.id AS Id,
                        inventory.uid AS Uid,
                        COALESCE(NULLIF(TRIM(inventory.inventory_name), ''), inventory.uid) AS InventoryName, 
                        inventory.organisation_id AS OrganisationId,
                        inventory.category_id AS CategoryId,
                        cc.name AS CategoryName,
                        inventory.created_by AS InitiatedBy,
                        u.display_name AS InitiatedByName,
                        inventory.inventory_state 
                            AS InventoryStatusName,
                        inventory.inventory_state_type_id 
                            AS InventoryStatusId,
                        inventory.created_on AS CreatedOn,
                        inventory.modified_on AS ModifiedOn,
                        inventory.created_by AS CreatedBy,
                        inventory.modified_by AS ModifiedBy,
                        inventory.status AS Status
                    FROM inventory inventory
                    LEFT JOIN category_configurations cc ON cc.id = inventory.category_id
                   LEFT JOIN users u ON u.id = inventory.created_by
                   WHERE inventory.organisation_id = @OrgId
                     AND inventory.id = @InventoryId
                     AND inventory.status = @Status
                   LIMIT 1;";

                var parameters = new
                {
                    OrgId = orgId,
                    InventoryId = inventoryId,
                    Status = RecordStatus.Active
                };
                var dto = await _conn.QueryFirstOrDefaultAsync<InventoryResponseDto>(query, parameters).ConfigureAwait(false);
                if (dto == null)
                    return null;

                // The INNER JOIN drops site links whose site_id has no incident_locations row, so
                // Sites holds only named sites. An item with no active links gets an empty list.
                const string sitesQuery = @"
                    SELECT
                        isites.site_id AS SiteId,
                        il.location_name AS SiteName
                    FROM inventory_sites isites
                    INNER JOIN incident_locations il ON il.id = isites.site_id
                    WHERE isites.inventory_id = @InventoryId
                      AND isites.status = @Status;";

                dto.Sites = (await _conn.QueryAsync<SiteDto>(
                    sitesQuery,
                    new
                    {
                        InventoryId = inventoryId,
                        Status = RecordStatus.Active
                    }).ConfigureAwait(false)).ToList();

                // Picks the checks column of the active checks row with the highest id, that is,
                // the one inserted last.
                const string checksQuery = @"
                    SELECT checks
                    FROM inventory_checks
                    WHERE inventory_id = @InventoryId
                      AND status = @Status
                    ORDER BY id DESC
                    LIMIT 1;";

                var checks = await _conn.QueryFirstOrDefaultAsync<string>(checksQuery, new
                {
                    InventoryId = inventoryId,
                    Status = RecordStatus.Active
                }).ConfigureAwait(false);

                // Null, empty or whitespace-only text leaves dto.Checks unset.
                if (!string.IsNullOrWhiteSpace(checks))
                {
                    try
                    {
                        // Valid JSON is stored as a parsed JToken, which may be an object, an
                        // array or a single value.
                        dto.Checks = JToken.Parse(checks);
                    }
                    catch
                    {
                        // Text that JToken.Parse rejects is kept as the raw string instead of
                        // failing the request, so Checks can hold either a JToken or a string.
                        dto.Checks = checks;
                    }
                }

                // Uses the same row selection as the checks query and reads action_checks instead.
                const string actionChecksQuery = @"
                    SELECT action_checks
                    FROM inventory_checks
                    WHERE inventory_id = @InventoryId
                      AND status = @Status
                    ORDER BY id DESC
                    LIMIT 1;";

                string actionChecks = await _conn.QueryFirstOrDefaultAsync<string>(actionChecksQuery, new
                {
                    InventoryId = inventoryId,
                    Status = RecordStatus.Active
                }).ConfigureAwait(false);

                // Handled like Checks. Blank text leaves ActionChecks unset, valid JSON becomes a
                // JToken, and anything else stays a string.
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
                

                // Sites is always set at this point, while Checks and ActionChecks may still be
                // unset.
                return dto;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns the ids of active inventory rows in the organisation whose category is any of
        /// categoryIds. Dapper expands the list into one placeholder per element.
        /// </summary>
        public async Task<List<int>> GetRecordIdsByCategoryIdsAsync(int orgId, List<int> categoryIds)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                const string query = @"
                    SELECT id
                    FROM inventory
                    WHERE organisation_id = @OrgId
                      AND category_id IN @CategoryIds
                      AND status = @Status";

                var ids = await _conn.QueryAsync<int>(query, new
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
        /// Reads only category_id of one active item, mapped onto CategoryTypeId of
        /// EntityWorkflowDimensionsDto, and leaves the other properties at their defaults. Returns
        /// null when no active row matches.
        /// </summary>
        public async Task<EntityWorkflowDimensionsDto> GetDimensionsDataFromInventoryByIdAsync(int orgId, int inventoryId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();

                const string query = @"
                    SELECT
                        inventory.category_id AS CategoryTypeId
                    FROM inventory inventory
                    WHERE inventory.organisation_id = @OrgId
                      AND inventory.id = @InventoryId
                      AND inventory.status = @Status";

                var parameters = new
                {
                    OrgId = orgId,
                    InventoryId = inventoryId,
                    Status = RecordStatus.Active
                };

                return await _conn.QueryFirstOrDefaultAsync<EntityWorkflowDimensionsDto>(query, parameters).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Lists an organisation's inventory items according to filter. It resolves module ids,
        /// builds SQL and parameters that agree with each other, and runs either a paged query with
        /// a total count or an unpaged one. It then attaches active sites to every returned item
        /// with one more query.
        /// </summary>
        public async Task<InventoryListResponseDto> GetAllInventoryAsync(int orgId, InventoryFilterParamDto filter)
        {
            bool isOpened = false;
            try
            {
                // A null filter becomes an empty one. That means no paging, sorting by
                // inventory.id DESC, and only the organisation and active-status conditions.
                filter = filter ?? new InventoryFilterParamDto();

                // The module ids are resolved before this method opens the connection.
                // TaltetorRepo is handed the same connection.
                int inventoryModuleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName(InventoryModuleName);
                // Module names are matched as literal strings. The ids found for them are bound as
                // @BreakdownModuleId and @AssetModuleId and are used only by the asset filter.
                int breakdownModuleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Breakdown Maintenance");
                int assetModuleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Assets");
                // hasPaging is computed once and decides both the shape of the SQL and how the
                // results are read, so the two cannot disagree.
                bool hasPaging = HasPaging(filter);
                string sortColumn = GetSortColumn(filter);
                string sortOrder = GetSortOrder(filter);

                // The sort column and direction go into the SQL text instead of being bound, and
                // both come only from the fixed values returned by GetSortColumn and GetSortOrder.
                string dataQuery = BuildGetAllQuery(filter, hasPaging, sortColumn, sortOrder);

                isOpened = OpenConnection();

                var inventoryList = new List<InventoryResponseDto>();
                int totalRecords = 0;
                var parameters = BuildGetAllParameters(orgId, inventoryModuleId, breakdownModuleId, assetModuleId, filter);

                // With paging, the SQL holds two statements, the page SELECT and SELECT
                // FOUND_ROWS(). They are read in that order from one QueryMultiple reader, and
                // reading them in another order would misalign the result sets.
                if (hasPaging)
                {
                    using (var result = await _conn.QueryMultipleAsync(
                        dataQuery,
                        parameters).ConfigureAwait(false))
                    {
                        var rows = await result.ReadAsync<InventoryResponseDto>().ConfigureAwait(false);
                        inventoryList = rows.ToList();

                        var countRows = await result.ReadAsync<long>().ConfigureAwait(false);
                        // FOUND_ROWS() after a SQL_CALC_FOUND_ROWS query gives the count the query
                        // would have had without LIMIT. For example, 137 matches with PageLimit 20
                        // give 20 rows and TotalRecords 137. The value arrives as long because of
                        // CAST AS SIGNED. Convert.ToInt32 throws OverflowException above
                        // int.MaxValue, and an empty result gives 0.
                        totalRecords = Convert.ToInt32(countRows.FirstOrDefault());
                    }
                }
                else
                {
                    var rows = await _conn.QueryAsync<InventoryResponseDto>(
                        dataQuery,
                        parameters).ConfigureAwait(false);
                    inventoryList = rows.ToList();
                    // Without paging, every matching row is returned, so the total is just the
                    // list size.
                    totalRecords = inventoryList.Count;
                }

                // Skipping an empty page avoids running the sites query with an empty IN list.
                if (inventoryList.Any())
                {

                    var inventoryIds = inventoryList.Select(x => x.Id).ToList();

                    const string sitesQuery = @"
                        SELECT
                            isites.inventory_id AS InventoryId,
                            isites.site_id AS SiteId,
                            il.location_name AS SiteName
                        FROM inventory_sites isites
                        INNER JOIN incident_locations il ON il.id = isites.site_id
                        WHERE isites.inventory_id IN @InventoryIds
                          AND isites.status = @Status;";

                    // Rows come back as dynamic objects. One query covers every listed item
                    // instead of one query per item.
                    var sitesRows = await _conn.QueryAsync(
                        sitesQuery, new
                        {
                            InventoryIds = inventoryIds.ToArray(),
                            Status = RecordStatus.Active
                        }).ConfigureAwait(false);

                    foreach (var row in inventoryList)
                    {
                        // Each item gets its sites by matching InventoryId in memory. An item with
                        // no active named site gets an empty list, never null.
                        row.Sites = sitesRows
                            .Where(s => (int)s.InventoryId == row.Id)
                            .Select(s => new SiteDto
                            {
                                SiteId = (int)s.SiteId,
                                SiteName = (string)s.SiteName
                            }).ToList();
                    }
                }

                return new InventoryListResponseDto
                {
                    InventoryList = inventoryList,
                    TotalRecords = totalRecords
                };
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Paging applies only when PageNumber and PageLimit are both set and the limit is
        /// positive. A limit of 0 or below returns all rows, and TotalRecords then comes from the
        /// list size.
        /// </summary>
        private static bool HasPaging(InventoryFilterParamDto filter)
        {
            return filter.PageNumber.HasValue && filter.PageLimit.HasValue && filter.PageLimit.Value > 0;
        }

        /// <summary>
        /// Maps the first entry of SortingColumn, trimmed and lowercased, to a qualified column.
        /// For example, [' CreatedOn'] becomes 'createdon' and sorts by inventory.created_on. Later
        /// entries are ignored. A null list, a blank value or an unknown name falls to the default.
        /// cc and u refer to the joins that BuildGetAllQuery always includes.
        /// </summary>
        private static string GetSortColumn(InventoryFilterParamDto filter)
        {
            switch ((filter.SortingColumn?.FirstOrDefault() ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "uid":
                    return "inventory.uid";
                case "id":
                    return "inventory.id";
                case "category":
                case "categoryname":
                    return "cc.name";
                case "department":
                case "departmentname":
                    return "inventory.id";
                case "requestedby":
                case "initiatedby":
                    return "u.display_name";
                case "status":
                    return "inventory.inventory_state";
                case "createdon":
                    return "inventory.created_on";
                case "modifiedon":
                    return "inventory.modified_on";
                default:
                    return "inventory.id";
            }
        }

        /// <summary>
        /// Sorts ascending only when the first entry equals 'asc' in any letter case. No trimming
        /// is applied, so ' asc', an empty list or null all give DESC.
        /// </summary>
        private static string GetSortOrder(InventoryFilterParamDto filter)
        {
            return filter.SortingOrder != null &&
                   filter.SortingOrder.Any() &&
                   string.Equals(filter.SortingOrder.FirstOrDefault(), "asc", StringComparison.OrdinalIgnoreCase)
                ? "ASC"
                : "DESC";
        }

        /// <summary>
        /// Assembles the list SQL in a fixed order: select list, joins, checks-join condition,
        /// WHERE with organisation and status, optional filters and ORDER BY. Paged queries then
        /// add a LIMIT and a second FOUND_ROWS statement. Every placeholder emitted here must be
        /// bound by BuildGetAllParameters.
        /// </summary>
        private static string BuildGetAllQuery(InventoryFilterParamDto filter, bool hasPaging, string sortColumn, string sortOrder)
        {
            var query = new System.Text.StringBuilder();
            // SQL_CALC_FOUND_ROWS is added only for paged queries, because only they read
            // FOUND_ROWS() afterwards.
            query.Append(hasPaging ? "SELECT SQL_CALC_FOUND_ROWS " : "SELECT ");
            query.Append(@"
                inventory.id AS Id,
                inventory.uid AS Uid,
                COALESCE(NULLIF(TRIM(inventory.inventory_name), ''), inventory.uid) AS InventoryName,
                inventory.organisation_id AS OrganisationId,
                inventory.category_id AS CategoryId,
                cc.name AS CategoryName,
                inventory.created_by AS InitiatedBy,
                u.display_name AS InitiatedByName,
                inventory.inventory_state 
                    AS InventoryStatusName,
                inventory.inventory_state_type_id 
                    AS InventoryStatusId,
                inventory.created_on AS CreatedOn,
                inventory.modified_on AS ModifiedOn,
                inventory.created_by AS CreatedBy,
                inventory.modified_by AS ModifiedBy,
                inventory.status AS Status,
                bmc.action_checks AS ActionChecks,
                bmc.list_page_checks AS ListPageChecks
            FROM inventory inventory
            LEFT JOIN category_configurations cc ON cc.id = inventory.category_id
            LEFT JOIN users u ON u.id = inventory.created_by
            LEFT JOIN inventory_checks bmc
                ON bmc.inventory_id = inventory.id");

            if (filter.InventoryIds != null && filter.InventoryIds.Any())
            {
                // When explicit inventory ids are given, the join condition is widened so those
                // rows can still pick up a checks row even if it is not active. At most one checks
                // row joins per item, an active one first and then the latest. Because this is a
                // LEFT JOIN, rows with no match still appear, with null ActionChecks and
                // ListPageChecks.
                query.Append(@"
                AND bmc.id = (
                    SELECT ic.id FROM inventory_checks ic
                    WHERE ic.inventory_id = inventory.id
                      AND (ic.status = @Status OR inventory.id IN @FilterInventoryIds)
                    ORDER BY ic.status = @Status DESC, ic.id DESC
                    LIMIT 1)");
            }
            else
            {
                // Without explicit ids, only active checks rows are joined. An item with none
                // still appears, with null ActionChecks and ListPageChecks.
                query.Append(@"
                AND bmc.status = @Status");
            }

            query.Append(@"
            WHERE inventory.organisation_id = @OrgId");

            if (filter.InventoryIds != null && filter.InventoryIds.Any())
            {
                // The OR widens the result rather than narrowing it. Active items still match, and
                // items in FilterInventoryIds match even when inactive, so the id list does not
                // restrict the result to those ids.
                query.Append(@"
              AND (inventory.status = @Status OR inventory.id IN @FilterInventoryIds)");
            }
            else
            {
                query.Append(@"
              AND inventory.status = @Status");
            }

            AppendGetAllFilters(query, filter);
            // sortColumn and sortOrder are concatenated into the text, so only the fixed column
            // names produced by GetSortColumn belong here.
            query.Append(" ORDER BY " + sortColumn + " " + sortOrder);

            if (hasPaging)
            {
                // @PageNumber is bound to the row offset from GetPageOffset, not to the page
                // number, which fits MySQL's LIMIT offset, count form.
                query.Append(" LIMIT @PageNumber, @PageLimit; ");
                // FOUND_ROWS() refers to the statement run just before it on the same connection,
                // so this must directly follow the paged SELECT.
                query.Append("SELECT CAST(FOUND_ROWS() AS SIGNED);");
            }

            return query.ToString();
        }

        /// <summary>
        /// Appends an AND condition for each filter that is set, so an item must satisfy all of
        /// them. Null or empty lists add no condition.
        /// </summary>
        private static void AppendGetAllFilters(System.Text.StringBuilder query, InventoryFilterParamDto filter)
        {
            // EXISTS keeps one output row per item even when the item is linked to several of the
            // chosen sites. Only active links count.
            if (filter.SiteIds != null && filter.SiteIds.Any())
            {
                query.Append(@" AND EXISTS (
                    SELECT 1 FROM inventory_sites isites
                    WHERE isites.inventory_id = inventory.id 
                      AND isites.site_id IN @SiteIds
                      AND isites.status = @Status
                )");
            }

            if (filter.InitiatedBy != null && filter.InitiatedBy.Any())
            {
                query.Append(" AND inventory.created_by IN @InitiatedBy");
            }

            if (filter.InventoryStatusId != null && filter.InventoryStatusId.Any())
            {
                query.Append(" AND inventory.inventory_state_type_id IN @InventoryStatusIds");
            }

            if (filter.CategoryIds != null && filter.CategoryIds.Any())
            {
                query.Append(" AND inventory.category_id IN @CategoryIds");
            }

            // DATE() on both sides compares whole days, so ToDate includes the entire last day
            // even when its time part is midnight.
            if (filter.FromDate.HasValue)
            {
                query.Append(" AND DATE(inventory.created_on) >= DATE(@FromDate)");
            }

            if (filter.ToDate.HasValue)
            {
                query.Append(" AND DATE(inventory.created_on) <= DATE(@ToDate)");
            }

            // An AssetId of 0 or below adds nothing. A positive id keeps items that share a source
            // record with the asset: a record of the module bound as @BreakdownModuleId must be
            // associated both with this asset and with this inventory item. Both associations must
            // be active, and the asset association must be in this organisation.
            if (filter.AssetId.HasValue)
            {
                if (filter.AssetId.Value > 0)
                    query.Append(@"
                    AND EXISTS (
                        SELECT 1
                        FROM module_record_associations asset_mra
                        INNER JOIN module_record_associations inventory_mra
                            ON inventory_mra.organisation_id = asset_mra.organisation_id
                           AND inventory_mra.source_module_id = asset_mra.source_module_id
                           AND inventory_mra.source_record_id = asset_mra.source_record_id
                           AND inventory_mra.status = @Status
                        WHERE asset_mra.organisation_id = @OrgId
                          AND asset_mra.source_module_id = @BreakdownModuleId
                          AND asset_mra.target_module_id = @AssetModuleId
                          AND asset_mra.target_record_id = @AssetId
                          AND asset_mra.status = @Status
                          AND inventory_mra.target_module_id = @SourceModuleId
                          AND inventory_mra.target_record_id = inventory.id
                    )");
            }

            // The term may match anywhere in uid, category name, creator name, workflow state, the
            // created or modified date formatted as day, short month name and four-digit year, or
            // the name of any active linked site. Any one match keeps the item.
            if (!string.IsNullOrWhiteSpace(filter.SearchTerm))
            {
                query.Append(@"
                    AND (
                        inventory.uid LIKE @SearchTerm
                        OR cc.name LIKE @SearchTerm
                        OR u.display_name LIKE @SearchTerm
                        OR inventory.inventory_state LIKE @SearchTerm
                        OR DATE_FORMAT(inventory.created_on, '%d-%b-%Y') LIKE @SearchTerm
                        OR DATE_FORMAT(inventory.modified_on, '%d-%b-%Y') LIKE @SearchTerm
                        OR EXISTS (
                        SELECT 1 FROM inventory_sites isites
                        INNER JOIN incident_locations il ON il.id = isites.site_id
                        WHERE isites.inventory_id = inventory.id
                          AND isites.status = @Status
                          AND il.location_name LIKE @SearchTerm
                    )
                    )");
            }

            // Association filters come last, and each adds its own EXISTS block.
            AppendAssociationFilters(query, filter.AssociationFilters);
        }

        /// <summary>
        /// For each association filter with target ids, requires an active association from the
        /// item to that filter's target module and one of its target records. The association's
        /// config must be marked primary and active.
        /// </summary>
        private static void AppendAssociationFilters(System.Text.StringBuilder query, List<ModuleAssociationFilterDto> associationFilters)
        {
            if (associationFilters == null || !associationFilters.Any())
                return;

            for (int i = 0; i < associationFilters.Count; i++)
            {
                var item = associationFilters[i];
                // Filters without target ids are skipped but still use up their index, so
                // placeholder suffixes equal list positions. BuildGetAllParameters skips the same
                // entries by the same rule. For example, filters at positions 0 and 2 bind
                // @TargetModuleId_0 and @TargetModuleId_2.
                if (item.TargetRecordIds == null || !item.TargetRecordIds.Any())
                    continue;

                // string.Format writes the list position into both parameter names. The SQL has no
                // braces of its own, so only the {0} and {1} markers are replaced.
                query.Append(string.Format(@"
                    AND EXISTS (
                        SELECT 1
                        FROM module_record_associations mra
                        INNER JOIN org_module_association_configs omac
                            ON mra.association_config_id = omac.id
                        WHERE mra.source_record_id = inventory.id
                          AND mra.source_module_id = @SourceModuleId
                          AND mra.target_module_id = @TargetModuleId_{0}
                          AND mra.target_record_id IN @TargetRecordIds_{1}
                          AND mra.status = @Status
                          AND omac.is_primary_association = 1
                          AND omac.status = @Status
                    )", i, i));
            }
        }

        /// <summary>
        /// Binds every placeholder BuildGetAllQuery may emit. Most values are bound even when the
        /// query does not reference them, such as empty lists or a null AssetId.
        /// </summary>
        private static DynamicParameters BuildGetAllParameters(
            int orgId,
            int sourceModuleId,
            int breakdownModuleId,
            int assetModuleId,
            InventoryFilterParamDto filter)
        {
            int? pageNumber = filter.PageNumber;
            int? pageLimit = filter.PageLimit;
            // The page number is turned into an offset only when paging applies. Otherwise
            // @PageNumber is null and no LIMIT appears in the SQL.
            int? pageOffset = HasPaging(filter) ? (int?)GetPageOffset(pageNumber.Value, pageLimit.Value) : null;

            var parameters = new DynamicParameters();
            parameters.Add("OrgId", orgId);
            parameters.Add("Status", RecordStatus.Active);
            // Null lists become empty lists so each parameter has a value. The matching conditions
            // appear only for non-empty lists.
            parameters.Add("SiteIds", filter.SiteIds ?? new List<int>());
            parameters.Add("InitiatedBy", filter.InitiatedBy ?? new List<int>());
            parameters.Add("CategoryIds", filter.CategoryIds ?? new List<int>());
            parameters.Add("InventoryStatusIds", filter.InventoryStatusId ?? new List<int>());
            parameters.Add("FromDate", filter.FromDate);
            parameters.Add("ToDate", filter.ToDate);
            // Wraps the trimmed term in % for a contains match, so ' pump ' becomes '%pump%'. A
            // null term gives '%%', which the query never uses because blank terms add no
            // condition.
            parameters.Add("SearchTerm", "%" + filter.SearchTerm?.Trim() + "%");
            parameters.Add("PageNumber", pageOffset);
            parameters.Add("PageLimit", pageLimit);
            parameters.Add("SourceModuleId", sourceModuleId);
            parameters.Add("BreakdownModuleId", breakdownModuleId);
            parameters.Add("AssetModuleId", assetModuleId);
            parameters.Add("AssetId", filter.AssetId);

            // Bound under the same condition that makes BuildGetAllQuery reference
            // @FilterInventoryIds. Distinct drops repeated ids before Dapper expands the list.
            if (filter.InventoryIds != null && filter.InventoryIds.Any())
                parameters.Add("FilterInventoryIds", filter.InventoryIds.Distinct().ToList());

            if (filter.AssociationFilters != null && filter.AssociationFilters.Any())
            {
                for (int i = 0; i < filter.AssociationFilters.Count; i++)
                {
                    var item = filter.AssociationFilters[i];
                    if (item.TargetRecordIds == null || !item.TargetRecordIds.Any())
                        continue;

                    // The names carry the filter's list position, matching the suffixes written by
                    // AppendAssociationFilters.
                    parameters.Add($"TargetModuleId_{i}", item.TargetModuleId);
                    parameters.Add($"TargetRecordIds_{i}", item.TargetRecordIds);
                }
            }

            return parameters;
        }

        /// <summary>
        /// Converts a 1-based page number to a row offset, treating pages below 1 as page 1. For
        /// example, page 3 with limit 20 gives (3-1)*20 = 40, and page 0 gives 0.
        /// </summary>
        private static int GetPageOffset(int pageNumber, int pageLimit)
        {
            int normalizedPageNumber = Math.Max(pageNumber, 1);
            return (normalizedPageNumber - 1) * pageLimit;
        }

        /// <summary>
        /// Marks one active item of the organisation inactive. Returns true only when a row
        /// changed, and false when the item is missing, in another organisation or already
        /// inactive. Its sites and checks rows are not touched here.
        /// </summary>
        public async Task<bool> SoftDeleteInventoryAsync(int orgId, int inventoryId, int currentUserId, IDbTransaction tx = null)
        {
            bool isOpened = false;
            try
            {
                if (tx == null)
                    isOpened = OpenConnection();

                const string query = @"
                    UPDATE inventory
                    SET
                        status = @InactiveStatus,
                        modified_on = @UtcNow,
                        modified_by = @CurrentUserId
                    WHERE organisation_id = @OrgId
                      AND id = @InventoryId
                      AND status = @ActiveStatus;";

                int affectedRows = await _conn.ExecuteAsync(query, new
                {
                    OrgId = orgId,
                    InventoryId = inventoryId,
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
                    CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Retrieves the checks data (JSON) for a given inventory ID.
        /// </summary>
        public async Task<InventoryChecksDbo> GetInventoryChecksAsync(int inventoryId)
        {
            // Passes no transaction, so the overload below opens and closes the connection itself.
            return await GetInventoryChecksAsync(inventoryId, null).ConfigureAwait(false);
        }

        /// <summary>
        /// Retrieves the checks data (JSON) for a given inventory ID.
        /// </summary>
        public async Task<InventoryChecksDbo> GetInventoryChecksAsync(int inventoryId, IDbTransaction tx)
        {
            bool isOpened = false;
            try
            {
                if (tx == null) isOpened = OpenConnection();

                var parameters = new { InventoryId = inventoryId, Status = RecordStatus.Active };

                // Only the three JSON columns are selected, so other InventoryChecksDbo properties
                // keep their defaults. Null is returned when the item has no active checks row.
                const string query = @"
            SELECT checks AS Checks, 
                action_checks AS ActionChecks, 
                list_page_checks AS ListPageChecks
            FROM inventory_checks
            WHERE inventory_id = @InventoryId AND status = @Status
            LIMIT 1;
        ";

                return await _conn.QueryFirstOrDefaultAsync<InventoryChecksDbo>(query, parameters, transaction: tx).ConfigureAwait(false);
            }
            finally
            {
                if (tx == null) CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Locks one active item row inside tx with SELECT ... FOR UPDATE. Returns true when the
        /// item exists, is active and belongs to the organisation, and false otherwise. In MySQL
        /// the lock lasts until the transaction commits or rolls back, and other transactions that
        /// lock or change the row wait until then. Follow-up reads and writes belong on the same
        /// tx.
        /// </summary>
        public async Task<bool> LockInventoryRecordAsync(
            int orgId,
            int inventoryId,
            IDbTransaction tx)
        {
            bool isOpened = false;
            try
            {
                if (tx == null)
                    isOpened = OpenConnection();

                const string query = @"
                    SELECT id
                    FROM inventory
                    WHERE id = @InventoryId
                      AND organisation_id = @OrgId
                      AND status = @Status
                    LIMIT 1
                    FOR UPDATE;";

                int? result = await _conn.QueryFirstOrDefaultAsync<int?>(
                    query,
                    new
                    {
                        InventoryId = inventoryId,
                        OrgId = orgId,
                        Status = RecordStatus.Active
                    },
                    tx).ConfigureAwait(false);

                // int? lets a missing row come back as null instead of 0. The > 0 test also treats
                // an id of 0 as not found.
                return result.HasValue && result.Value > 0;
            }
            finally
            {
                if (tx == null)
                    CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Returns transition_history of an active checks row of the item, or null when there is
        /// none or the column is NULL. It opens its own connection and takes no transaction.
        /// </summary>
        public async Task<string> GetInventoryTransitionHistoryAsync(int inventoryId)
        {
            bool isOpened = false;
            try
            {
                isOpened = OpenConnection();
                var parameters = new { InventoryId = inventoryId, Status = RecordStatus.Active };

                const string query = @"
            SELECT transition_history AS TransitionHistory
            FROM inventory_checks
            WHERE inventory_id = @InventoryId AND status = @Status
            LIMIT 1;
        ";

                return await _conn.QueryFirstOrDefaultAsync<string>(query, parameters).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }
    }
}

/*
 * Reads and writes a hierarchy of levels and nodes scoped to one organisation and module, plus the
 * mappings that tie categories to nodes. Read methods pass a lambda to the inherited
 * ExecuteQueryAsync, which hands them a connection; write methods take the caller's connection and
 * transaction so several steps commit or roll back together. A node is inserted with an empty path
 * that SetNodePathAsync fills in later, and ResolveCategoryIdsAsync matches descendants by path
 * prefix while skipping nodes whose path is still empty. Mappings exist as live rows (is_pending =
 * 0) and draft rows (is_pending = 1): CopyLiveMappingsToDraftAsync seeds a draft,
 * ReplaceMappingsAsync rewrites one state, and PublishDraftMappingsAsync turns the draft into the
 * live set.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.ModuleHierarchy;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    public class ModuleHierarchyRepo : BaseRepo
    {
        /// <summary>
        /// Each column is aliased to a property name of ModuleHierarchyLevelDbo so Dapper maps rows
        /// by name; renaming an alias leaves that property unset.
        /// </summary>
        private const string LevelColumns = @"
            id AS Id, organisation_id AS OrganisationId, module_id AS ModuleId, name AS Name,
            source_type AS SourceType, source_key AS SourceKey,
            source_module_id AS SourceModuleId, is_root AS IsRoot, status AS Status";

        /// <summary>
        /// Every column is qualified with the alias n, so any query that splices this in must alias
        /// module_hierarchy_nodes as n, as GetNodesAsync and the fetch in InsertOrGetNodeAsync do.
        /// </summary>
        private const string NodeColumns = @"
            n.id AS Id, n.organisation_id AS OrganisationId, n.module_id AS ModuleId,
            n.level_id AS LevelId, n.parent_node_id AS ParentNodeId,
            n.child_level_id AS ChildLevelId, n.name AS Name,
            n.source_record_id AS SourceRecordId, n.path AS Path, n.status AS Status";

        public ModuleHierarchyRepo(string connectionString) : base(connectionString) { }

        /// <summary>
        /// COUNT(1) &gt; 0 turns the row count into a bool, so an unknown id or a module with any
        /// other status gives false.
        /// </summary>
        public async Task<bool> IsActiveModuleAsync(int moduleId)
        {
            return await ExecuteQueryAsync(async connection =>
                await connection.ExecuteScalarAsync<int>(@"
                SELECT COUNT(1) FROM mimeto_modules WHERE id = @ModuleId AND status = @Status;",
                new { ModuleId = moduleId, Status = RecordStatus.Active }).ConfigureAwait(false) > 0
            ).ConfigureAwait(false);
        }

        public async Task<List<ModuleHierarchyLevelDbo>> GetLevelsAsync(int orgId, int moduleId)
        {
            // Both organisation and module must match, and ordering by id gives callers a
            // repeatable order.
            string query = @"
                SELECT " + LevelColumns + @"
                FROM module_hierarchy_levels
                WHERE organisation_id = @OrgId AND module_id = @ModuleId
                ORDER BY id;";

            return await ExecuteQueryAsync(async connection =>
                (await connection.QueryAsync<ModuleHierarchyLevelDbo>(query,
                    new { OrgId = orgId, ModuleId = moduleId }).ConfigureAwait(false)).ToList()
            ).ConfigureAwait(false);
        }

        public async Task<List<ModuleHierarchyNodeDbo>> GetNodesAsync(int orgId, int moduleId)
        {
            string query = @"
                SELECT " + NodeColumns + @"
                FROM module_hierarchy_nodes n
                WHERE n.organisation_id = @OrgId AND n.module_id = @ModuleId
                ORDER BY n.id;";

            return await ExecuteQueryAsync(async connection =>
                (await connection.QueryAsync<ModuleHierarchyNodeDbo>(query,
                    new { OrgId = orgId, ModuleId = moduleId }).ConfigureAwait(false)).ToList()
            ).ConfigureAwait(false);
        }

        /// <summary>
        /// Node ids referenced by any category mapping or by any child's parent link.
        /// </summary>
        public async Task<List<int>> GetUsedNodeIdsAsync(int orgId, int moduleId)
        {
            // UNION drops duplicates, so a node that is both mapped and a parent appears once;
            // mappings count in either state because is_pending is not filtered. For example, node
            // 5 mapped by a category and parent of node 9 yields [5].
            return await ExecuteQueryAsync(async connection =>
                (await connection.QueryAsync<int>(@"
                SELECT m.node_id
                FROM category_hierarchy_mappings m
                JOIN module_hierarchy_nodes n ON n.id = m.node_id
                WHERE n.organisation_id = @OrgId AND n.module_id = @ModuleId
                UNION
                SELECT c.parent_node_id
                FROM module_hierarchy_nodes c
                WHERE c.organisation_id = @OrgId AND c.module_id = @ModuleId
                  AND c.parent_node_id IS NOT NULL;",
                new { OrgId = orgId, ModuleId = moduleId }).ConfigureAwait(false)).ToList()
            ).ConfigureAwait(false);
        }

        /// <summary>
        /// LAST_INSERT_ID() is per connection, so sending it in the same batch as the INSERT
        /// returns the id of this row; created and modified stamps both start at the database's UTC
        /// time.
        /// </summary>
        public static async Task<int> InsertLevelAsync(ModuleHierarchyLevelDbo level,
            IDbConnection connection, IDbTransaction transaction)
        {
            return await connection.ExecuteScalarAsync<int>(@"
                INSERT INTO module_hierarchy_levels
                    (organisation_id, module_id, name, source_type, source_key, source_module_id,
                     is_root, status, created_on, created_by, modified_on, modified_by)
                VALUES
                    (@OrganisationId, @ModuleId, @Name, @SourceType, @SourceKey, @SourceModuleId,
                     @IsRoot, @Status, UTC_TIMESTAMP(), @CreatedBy, UTC_TIMESTAMP(), @ModifiedBy);
                SELECT LAST_INSERT_ID();",
                level, transaction).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns the affected row count; only name, is_root and status change, and the
        /// organisation and module filters make a level id from another module update zero rows.
        /// </summary>
        public static async Task<int> UpdateLevelAsync(ModuleHierarchyLevelDbo level,
            IDbConnection connection, IDbTransaction transaction)
        {
            return await connection.ExecuteAsync(@"
                UPDATE module_hierarchy_levels
                SET name = @Name, is_root = @IsRoot, status = @Status,
                    modified_by = @ModifiedBy, modified_on = UTC_TIMESTAMP()
                WHERE id = @Id AND organisation_id = @OrganisationId AND module_id = @ModuleId;",
                level, transaction).ConfigureAwait(false);
        }

        /// <summary>
        /// Inserts a node; on a duplicate key the existing row is returned instead.
        /// </summary>
        public async Task<ModuleHierarchyNodeDbo> InsertOrGetNodeAsync(ModuleHierarchyNodeDbo node,
            IDbConnection connection, IDbTransaction transaction)
        {
            // ON DUPLICATE KEY UPDATE id = LAST_INSERT_ID(id) loads the existing row's id into
            // LAST_INSERT_ID, so the SELECT returns an id whether the row was inserted or already
            // there; on a duplicate, the other values passed in are not applied.
            int nodeId = await connection.ExecuteScalarAsync<int>(@"
                INSERT INTO module_hierarchy_nodes
                    (organisation_id, module_id, level_id, parent_node_id, name,
                     source_record_id, path, status, created_on, created_by, modified_on,
                     modified_by)
                VALUES
                    (@OrganisationId, @ModuleId, @LevelId, @ParentNodeId, @Name,
                     @SourceRecordId, '', @Status, UTC_TIMESTAMP(), @CreatedBy, UTC_TIMESTAMP(),
                     @ModifiedBy)
                ON DUPLICATE KEY UPDATE id = LAST_INSERT_ID(id);
                SELECT LAST_INSERT_ID();",
                node, transaction).ConfigureAwait(false);

            // The row is read back in the same transaction so the caller sees stored values, such
            // as an existing node's status and path, not the values it passed.
            string fetch = @"
                SELECT " + NodeColumns + @"
                FROM module_hierarchy_nodes n
                WHERE n.id = @NodeId;";
            return await connection.QueryFirstOrDefaultAsync<ModuleHierarchyNodeDbo>(fetch,
                new { NodeId = nodeId }, transaction).ConfigureAwait(false);
        }

        /// <summary>
        /// Called after the insert, once the node id is known; only the id picks the row, so the
        /// caller owns the path format and the organisation and module scope.
        /// </summary>
        public async Task SetNodePathAsync(int nodeId, string path,
            IDbConnection connection, IDbTransaction transaction)
        {
            await connection.ExecuteAsync(@"
                UPDATE module_hierarchy_nodes SET path = @Path WHERE id = @NodeId;",
                new { NodeId = nodeId, Path = path }, transaction).ConfigureAwait(false);
        }

        /// <summary>
        /// child_level_id is set only here, never on insert; level, parent and path keep their
        /// values.
        /// </summary>
        public static async Task<int> UpdateNodeAsync(ModuleHierarchyNodeDbo node,
            IDbConnection connection, IDbTransaction transaction)
        {
            return await connection.ExecuteAsync(@"
                UPDATE module_hierarchy_nodes
                SET name = @Name, child_level_id = @ChildLevelId, status = @Status,
                    modified_by = @ModifiedBy, modified_on = UTC_TIMESTAMP()
                WHERE id = @Id AND organisation_id = @OrganisationId AND module_id = @ModuleId;",
                node, transaction).ConfigureAwait(false);
        }

        /// <summary>
        /// Categories that would lose every mapped value if <paramref name="nodeIds"/> became
        /// inactive: they have at least one mapped node inside the set and no active mapped node
        /// outside it.
        /// </summary>
        public async Task<List<HierarchyCategoryDto>> GetCategoriesLosingAllValuesAsync(
            int orgId, int moduleId, List<int> nodeIds)
        {
            // Null or empty input returns an empty list without a database round trip.
            if (nodeIds == null || !nodeIds.Any())
                return new List<HierarchyCategoryDto>();

            // Distinct shortens the IN list Dapper expands from NodeIds.
            var parameters = new
            {
                OrgId = orgId,
                ModuleId = moduleId,
                NodeIds = nodeIds.Distinct().ToList(),
                Status = RecordStatus.Active
            };

            // In MySQL a comparison yields 1 or 0, so SUM counts matching rows. With a category
            // mapped to active nodes 3 and 7, NodeIds [3] gives sums 1 and 1, so it is left out;
            // NodeIds [3, 7] gives 2 and 0, so it is returned. Nodes already inactive outside the
            // set do not count, and only live mappings of active categories are read.
            return await ExecuteQueryAsync(async connection =>
                (await connection.QueryAsync<HierarchyCategoryDto>(@"
                SELECT cc.id AS CategoryId, cc.name AS Name
                FROM category_configurations cc
                JOIN category_hierarchy_mappings m
                  ON m.category_id = cc.id AND m.is_pending = 0
                JOIN module_hierarchy_nodes n ON n.id = m.node_id
                WHERE cc.organisation_id = @OrgId AND cc.module_id = @ModuleId
                  AND cc.status = @Status
                GROUP BY cc.id, cc.name
                HAVING SUM(n.id IN @NodeIds) > 0
                   AND SUM(n.status = @Status AND n.id NOT IN @NodeIds) = 0
                ORDER BY cc.name, cc.id;",
                parameters).ConfigureAwait(false)).ToList()
            ).ConfigureAwait(false);
        }

        /// <summary>Of the given nodes, those that are active and have an active level.</summary>
        public async Task<List<int>> GetActiveNodeIdsAsync(int orgId, int moduleId, List<int> nodeIds)
        {
            // Null or empty input returns an empty list without a query.
            if (nodeIds == null || !nodeIds.Any())
                return new List<int>();

            var parameters = new
            {
                OrgId = orgId,
                ModuleId = moduleId,
                NodeIds = nodeIds.Distinct().ToList(),
                Status = RecordStatus.Active
            };

            // The inner join on an active level drops nodes whose level is inactive; ids that are
            // unknown, inactive or in another module are left out, so the result can be shorter
            // than the input.
            return await ExecuteQueryAsync(async connection =>
                (await connection.QueryAsync<int>(@"
                SELECT n.id
                FROM module_hierarchy_nodes n
                JOIN module_hierarchy_levels l ON l.id = n.level_id AND l.status = @Status
                WHERE n.organisation_id = @OrgId AND n.module_id = @ModuleId
                  AND n.status = @Status AND n.id IN @NodeIds;",
                parameters).ConfigureAwait(false)).ToList()
            ).ConfigureAwait(false);
        }

        /// <summary>
        /// For each active, published category relevant to the site (site-specific or
        /// shared), the live node mappings. A category with no mappings yields a row with a
        /// null <c>NodeId</c>.
        /// </summary>
        public async Task<List<SiteCategoryMappingRowDto>> GetSiteCategoryMappingsAsync(
            int orgId, int moduleId, int siteId)
        {
            var parameters = new
            {
                OrgId = orgId,
                ModuleId = moduleId,
                SiteId = siteId,
                Status = RecordStatus.Active
            };

            // Site rows with site_id -1 apply to every site. The LEFT JOIN keeps categories with
            // no live mapping as one row with a null NodeId, and DISTINCT stops a category linked
            // through both its own site row and a -1 row from repeating each mapping; the result
            // is one row per category and node, ordered by name.
            return await ExecuteQueryAsync(async connection =>
                (await connection.QueryAsync<SiteCategoryMappingRowDto>(@"
                SELECT DISTINCT cc.id AS CategoryId, cc.name AS Name, m.node_id AS NodeId
                FROM category_configurations cc
                JOIN category_configurations_sites s
                  ON s.category_id = cc.id AND s.status = @Status AND s.site_id IN (@SiteId, -1)
                LEFT JOIN category_hierarchy_mappings m
                  ON m.category_id = cc.id AND m.is_pending = 0
                WHERE cc.organisation_id = @OrgId AND cc.module_id = @ModuleId
                  AND cc.status = @Status AND cc.is_published = 1
                ORDER BY cc.name, cc.id;",
                parameters).ConfigureAwait(false)).ToList()
            ).ConfigureAwait(false);
        }

        public async Task<List<CategoryHierarchyMappingDbo>> GetMappingsByCategoryIdsAsync(
            List<int> categoryIds)
        {
            // Null or empty input returns an empty list without a query.
            if (categoryIds == null || !categoryIds.Any())
                return new List<CategoryHierarchyMappingDbo>();

            // Live and draft rows both come back, told apart by IsPending, and only the category
            // ids select them; each category's nodes are ordered by path.
            return await ExecuteQueryAsync(async connection =>
                (await connection.QueryAsync<CategoryHierarchyMappingDbo>(@"
                SELECT m.category_id AS CategoryId, m.node_id AS NodeId,
                       m.is_pending AS IsPending, n.path AS Path
                FROM category_hierarchy_mappings m
                JOIN module_hierarchy_nodes n ON n.id = m.node_id
                WHERE m.category_id IN @CategoryIds
                ORDER BY m.category_id, n.path;",
                new { CategoryIds = categoryIds.Distinct().ToList() }).ConfigureAwait(false)).ToList()
            ).ConfigureAwait(false);
        }

        /// <summary>Category ids with a live mapping to any descendant (or the node itself) of the given nodes.</summary>
        public async Task<List<int>> ResolveCategoryIdsAsync(int orgId, int moduleId,
            List<int> filterNodeIds)
        {
            // Null or empty input returns an empty list without a query.
            if (filterNodeIds == null || !filterNodeIds.Any())
                return new List<int>();

            var parameters = new
            {
                OrgId = orgId,
                ModuleId = moduleId,
                FilterNodeIds = filterNodeIds.Distinct().ToList()
            };

            // A filter node with path P matches itself and every node in the same module whose
            // path starts with P, so mappings on descendants count. Filters with an empty path are
            // skipped because an empty prefix would match every node in the module. DISTINCT
            // returns a category once even when several matched nodes map to it.
            return await ExecuteQueryAsync(async connection =>
                (await connection.QueryAsync<int>(@"
                SELECT DISTINCT m.category_id
                FROM module_hierarchy_nodes f
                JOIN module_hierarchy_nodes d
                  ON d.organisation_id = f.organisation_id AND d.module_id = f.module_id
                 AND d.path LIKE CONCAT(f.path, '%')
                JOIN category_hierarchy_mappings m
                  ON m.node_id = d.id AND m.is_pending = 0
                WHERE f.id IN @FilterNodeIds
                  AND f.organisation_id = @OrgId AND f.module_id = @ModuleId
                  AND f.path <> '';",
                parameters).ConfigureAwait(false)).ToList()
            ).ConfigureAwait(false);
        }

        /// <summary>Replaces a category's mappings of one state. A null or empty node set removes them.</summary>
        public async Task ReplaceMappingsAsync(int categoryId, List<int> nodeIds, bool isPending,
            int userId, IDbConnection connection, IDbTransaction transaction)
        {
            // Only rows of the requested state are deleted, so live rows survive a draft rewrite
            // and the reverse; the delete and the inserts rely on the caller's transaction to
            // commit together.
            await connection.ExecuteAsync(@"
                DELETE FROM category_hierarchy_mappings
                WHERE category_id = @CategoryId AND is_pending = @IsPending;",
                new { CategoryId = categoryId, IsPending = isPending }, transaction).ConfigureAwait(false);

            // After the delete, null or empty input leaves the category with no mappings of that
            // state.
            if (nodeIds == null || !nodeIds.Any())
                return;

            // One application-clock UTC time is shared by every inserted row, unlike the methods
            // that stamp with UTC_TIMESTAMP() on the server.
            DateTime now = DateTime.UtcNow;
            // Distinct keeps a node listed twice from producing two rows.
            var rows = nodeIds.Distinct().Select(nodeId => new
            {
                CategoryId = categoryId,
                NodeId = nodeId,
                IsPending = isPending,
                CreatedOn = now,
                CreatedBy = userId
            }).ToList();

            // Dapper runs the command once per element of rows; include_descendants is always
            // written as 0.
            await connection.ExecuteAsync(@"
                INSERT INTO category_hierarchy_mappings
                    (category_id, node_id, is_pending, include_descendants, created_on,
                     created_by)
                VALUES
                    (@CategoryId, @NodeId, @IsPending, 0, @CreatedOn, @CreatedBy);",
                rows, transaction).ConfigureAwait(false);
        }

        public async Task CopyLiveMappingsToDraftAsync(int categoryId, int userId,
            IDbConnection connection, IDbTransaction transaction)
        {
            // Existing drafts are cleared first, then each live row is copied as a draft keeping
            // include_descendants, with a new creator and time; with no live rows the draft ends
            // empty and live rows are untouched.
            await connection.ExecuteAsync(@"
                DELETE FROM category_hierarchy_mappings
                WHERE category_id = @CategoryId AND is_pending = 1;
                INSERT INTO category_hierarchy_mappings
                    (category_id, node_id, is_pending, include_descendants, created_on,
                     created_by)
                SELECT category_id, node_id, 1, include_descendants, UTC_TIMESTAMP(), @UserId
                FROM category_hierarchy_mappings
                WHERE category_id = @CategoryId AND is_pending = 0;",
                new { CategoryId = categoryId, UserId = userId }, transaction).ConfigureAwait(false);
        }

        public async Task PublishDraftMappingsAsync(int categoryId,
            IDbConnection connection, IDbTransaction transaction)
        {
            // The order matters: live rows are deleted before drafts are flipped, since flipping
            // first would let the DELETE remove the newly published rows. With no drafts, the
            // category ends with no live mappings.
            await connection.ExecuteAsync(@"
                DELETE FROM category_hierarchy_mappings
                WHERE category_id = @CategoryId AND is_pending = 0;
                UPDATE category_hierarchy_mappings
                SET is_pending = 0
                WHERE category_id = @CategoryId AND is_pending = 1;",
                new { CategoryId = categoryId }, transaction).ConfigureAwait(false);
        }
    }
}

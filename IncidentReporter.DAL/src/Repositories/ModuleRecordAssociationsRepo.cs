/*
 * Keeps links between records of different modules in MySQL. There are two kinds:
 * organisation-level configs that let a source module link to a target module, and per-record
 * association rows that carry the id of the config they were made under. Writes upsert configs and
 * rows with status 1, then set those missing from the current payload to status 0 instead of
 * deleting them. Most reads of association rows join them to their config and require both to be
 * active. Nearly every method takes the connection as an argument and shares no state; table and
 * column names come from module_table_configs or are probed in information_schema.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Dapper;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// Methods that accept a MySqlTransaction put their commands in it, so a caller can run an
    /// upsert and its matching stale-row deactivation in one transaction. The other methods run
    /// their commands on the connection without one.
    /// </summary>
    public class ModuleRecordAssociationsRepo : BaseRepo
    {
        /// <summary>
        /// The connection is handed to the base class. In this class only GetAssociationConfigId
        /// reads it back through _conn; every other method uses the connection passed to it.
        /// </summary>
        public ModuleRecordAssociationsRepo(MySqlConnection conn)
            : base(conn) { }

        // =============================================
        // 0. GET ALL ACTIVE MODULE TABLE CONFIGS
        // =============================================
        public async Task<List<ModuleTableConfigDbo>> GetAllActiveModuleTableConfigsAsync(
           MySqlConnection conn)
        {
            // Returns every active row of module_table_configs, which maps a module id to the
            // table that holds its records and that table's name column. There is no ORDER BY, so
            // the order is whatever MySQL returns, and the list is empty when no row is active.
            var result = new List<ModuleTableConfigDbo>();
            string sql = @"
                SELECT id,
                       mimeto_module_id,
                       table_name,
                       name_column,
                       module_display_name,
                       status
                FROM module_table_configs
                WHERE status = 1";

            // The reader is cast to MySqlDataReader for its by-name GetInt32 and GetString
            // overloads, which the base data reader type lacks.
            using (var cmd = new MySqlCommand(sql, conn))
            using (var reader = (MySqlDataReader)await cmd.ExecuteReaderAsync())
            {
                while (await reader.ReadAsync())
                {
                    // GetString throws on NULL, so table_name, name_column and module_display_name
                    // must be non-null on active rows. The checks_* properties are not selected
                    // here and stay unset.
                    result.Add(new ModuleTableConfigDbo
                    {
                        Id = reader.GetInt32("id"),
                        MimetoModuleId = reader.GetInt32("mimeto_module_id"),
                        TableName = reader.GetString("table_name"),
                        NameColumn = reader.GetString("name_column"),
                        ModuleDisplayName = reader.GetString("module_display_name"),
                        Status = reader.GetInt32("status"),
                    });
                }
            }
            return result;
        }

        // =============================================
        // 1. UPSERT ASSOCIATION CONFIG
        // INSERT … ON DUPLICATE KEY UPDATE.
        // =============================================
        public async Task UpsertAssociationConfigAsync(
            OrgModuleAssociationConfigDbo config,
            MySqlConnection conn,
            MySqlTransaction transaction)
        {
            // Treats every call as a non-primary association. On an existing row both paths below
            // write is_primary_association = 0, so calling this overload on a row that was primary
            // clears the flag.
            await UpsertAssociationConfigAsync(
                config,
                isPrimaryAssociation: false,
                conn,
                transaction
            );
        }

        /// <summary>
        /// Writes one config row with status 1. Without a section it first looks for a matching
        /// sectionless row and updates that; otherwise it relies on the INSERT's duplicate-key
        /// handling. Passing the caller's transaction lets the lookup see rows written earlier in
        /// that same transaction.
        /// </summary>
        public async Task UpsertAssociationConfigAsync(
            OrgModuleAssociationConfigDbo config,
            bool isPrimaryAssociation,
            MySqlConnection conn,
            MySqlTransaction transaction)
        {
            // SectionId extends the identity, so the plain
            // upsert's ON DUPLICATE KEY keys no longer cover it.
            // An existing matching row without a section
            // is re-activated instead of inserting a duplicate.
            if (config.SectionId == null)
            {
                // The null-safe <=> makes a NULL category or check match a stored NULL, which
                // plain = does not. A blank CheckId is turned into NULL first so it matches what
                // the INSERT below would have stored. ORDER BY id LIMIT 1 picks the oldest match,
                // and inactive rows are included so they can be revived.
                int? existingId = (await conn.QueryAsync<int?>(@"
                    SELECT id
                    FROM org_module_association_configs
                    WHERE organisation_id = @OrgId
                      AND source_module_id = @SourceModuleId
                      AND target_module_id = @TargetModuleId
                      AND category_id <=> @CategoryId
                      AND section_id IS NULL
                      AND check_id <=> @CheckId
                    ORDER BY id
                    LIMIT 1",
                    new
                    {
                        OrgId = config.OrganisationId,
                        config.SourceModuleId,
                        config.TargetModuleId,
                        config.CategoryId,
                        CheckId = string.IsNullOrWhiteSpace(config.CheckId)
                            ? null
                            : config.CheckId,
                    },
                    transaction).ConfigureAwait(false)).FirstOrDefault();

                // When a row is found it is updated in place and the INSERT is skipped; category
                // and check stay as they are because they were the lookup keys. Example: org 4,
                // source 2, target 9, category null, check 'c1' finds row 17, which gets status 1,
                // the new label and the new primary flag.
                if (existingId != null)
                {
                    await conn.ExecuteAsync(@"
                        UPDATE org_module_association_configs
                        SET label = @Label,
                            status = 1,
                            is_primary_association = @IsPrimaryAssociation,
                            modified_by = @UserId,
                            modified_on = NOW()
                        WHERE id = @Id",
                        new
                        {
                            Id = existingId.Value,
                            Label = string.IsNullOrWhiteSpace(config.Label)
                                ? null
                                : config.Label,
                            IsPrimaryAssociation = isPrimaryAssociation ? 1 : 0,
                            UserId = config.ModifiedBy,
                        },
                        transaction).ConfigureAwait(false);
                    return;
                }
            }

            // Reached when a section is given or no sectionless row matched. What counts as a
            // duplicate is decided by the table's unique key. On a duplicate the row is
            // reactivated and its label, section, check, primary flag and modifier are
            // overwritten, while created_by and created_on keep their first values.
            const string sql = @"
                INSERT INTO org_module_association_configs
                    (organisation_id, source_module_id, target_module_id,
                     category_id, label, section_id, check_id,
                     status, is_primary_association, created_by, modified_by, created_on, modified_on)
                VALUES
                    (@OrgId, @SourceModuleId, @TargetModuleId,
                     @CategoryId, @Label, @SectionId, @CheckId,
                     1, @IsPrimaryAssociation, @UserId, @UserId, NOW(), NOW())
                ON DUPLICATE KEY UPDATE
                    label       = @Label,
                    section_id  = @SectionId,
                    check_id    = @CheckId,
                    status      = 1,
                    is_primary_association = @IsPrimaryAssociation,
                    modified_by = @UserId,
                    modified_on = NOW()";

            using (var cmd = new MySqlCommand(sql, conn, transaction))
            {
                cmd.Parameters.AddWithValue("@OrgId", config.OrganisationId);
                cmd.Parameters.AddWithValue("@SourceModuleId", config.SourceModuleId);
                cmd.Parameters.AddWithValue("@TargetModuleId", config.TargetModuleId);
                // @UserId fills both created_by and modified_by on insert; on a duplicate only
                // modified_by changes.
                cmd.Parameters.AddWithValue("@UserId", config.ModifiedBy);
                cmd.Parameters.AddWithValue(
                    "@CategoryId",
                    config.CategoryId is null ? DBNull.Value : (object)config.CategoryId.Value
                );
                // Blank labels and check ids are stored as NULL, the same normalisation the
                // sectionless lookup and update apply.
                cmd.Parameters.AddWithValue(
                    "@Label",
                    string.IsNullOrWhiteSpace(config.Label) ? DBNull.Value : (object)config.Label
                );
                cmd.Parameters.AddWithValue(
                    "@SectionId",
                    config.SectionId is null ? DBNull.Value : (object)config.SectionId.Value
                );
                cmd.Parameters.AddWithValue(
                    "@CheckId",
                    string.IsNullOrWhiteSpace(config.CheckId)
                        ? DBNull.Value : (object)config.CheckId
                );
                cmd.Parameters.AddWithValue(
                    "@IsPrimaryAssociation",
                    isPrimaryAssociation ? 1 : 0
                );

                await cmd.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Finds the organisation's generic config for a source/target pair, the one with no
        /// category, section or check. Status is not filtered, so an inactive row is returned too.
        /// The lowest id wins when there are several, and null comes back when there are none. The
        /// aliases let Dapper map columns straight onto the DTO; is_primary_association is not
        /// selected.
        /// </summary>
        public async Task<OrgModuleAssociationConfigDbo?> GetGenericAssociationConfigAsync(
            int orgId,
            int sourceModuleId,
            int targetModuleId,
            MySqlConnection conn,
            MySqlTransaction transaction)
        {
            const string sql = @"
                SELECT id                AS Id,
                       organisation_id   AS OrganisationId,
                       source_module_id  AS SourceModuleId,
                       target_module_id  AS TargetModuleId,
                       category_id       AS CategoryId,
                       label             AS Label,
                       section_id        AS SectionId,
                       check_id          AS CheckId,
                       status            AS Status,
                       created_by        AS CreatedBy,
                       modified_by       AS ModifiedBy
                FROM org_module_association_configs
                WHERE organisation_id  = @OrgId
                  AND source_module_id = @SourceModuleId
                  AND target_module_id = @TargetModuleId
                  AND category_id IS NULL
                  AND section_id  IS NULL
                  AND check_id    IS NULL
                ORDER BY id
                LIMIT 1;";

            return (await conn.QueryAsync<OrgModuleAssociationConfigDbo>(
                sql,
                new
                {
                    OrgId = orgId,
                    SourceModuleId = sourceModuleId,
                    TargetModuleId = targetModuleId,
                },
                transaction
            ).ConfigureAwait(false)).FirstOrDefault();
        }

        // =============================================
        // 3. GET ASSOCIATION CONFIG ID
        // =============================================
        public int? GetAssociationConfigId(
            int orgId,
            int sourceModuleId,
            int targetModuleId,
            int categoryId,
            int sectionId,
            string checkId,
            MySqlTransaction transaction)
        {
            // Runs on _conn, the connection given to the constructor, and is the only synchronous
            // method here. It compares every key with plain =, so a row whose category, section or
            // check is NULL cannot match. Only active configs count, and the result is null when
            // nothing matches.
            return _conn.Query<int?>(@"
                SELECT id
                FROM org_module_association_configs
                WHERE organisation_id = @OrgId
                  AND source_module_id = @SourceModuleId
                  AND target_module_id = @TargetModuleId
                  AND category_id = @CategoryId
                  AND section_id = @SectionId
                  AND check_id = @CheckId
                  AND status = 1
                LIMIT 1;",
                new
                {
                    OrgId = orgId,
                    SourceModuleId = sourceModuleId,
                    TargetModuleId = targetModuleId,
                    CategoryId = categoryId,
                    SectionId = sectionId,
                    CheckId = checkId
                },
                transaction
            ).FirstOrDefault();
        }

        // =============================================
        // 2. DEACTIVATE ASSOCIATION CONFIGS FOR ROWS
        // THAT ARE NO LONGER IN THE PAYLOAD
        // =============================================
        public async Task DeactivateStaleAssociationConfigsAsync(
            int orgId,
            int sourceModuleId,
            List<string> incomingCheckIds,
            int modifiedBy,
            MySqlConnection conn,
            MySqlTransaction transaction)
        {
            // Builds one placeholder per incoming check id, so ['a', 'b'] yields check_id NOT IN
            // (@CheckId0,@CheckId1). The scope is the whole organisation and source module, across
            // every target and category. Rows whose check_id is NULL stay active in this branch,
            // because NULL NOT IN (...) is not true in SQL.
            if (incomingCheckIds != null && incomingCheckIds.Count > 0)
            {
                var paramNames = new List<string>();

                for (int i = 0; i < incomingCheckIds.Count; i++)
                    paramNames.Add("@CheckId" + i);

                string inClause = string.Join(",", paramNames);

                string sql = $@"
                    UPDATE org_module_association_configs
                    SET status = 0,
                        modified_by = @ModifiedBy,
                        modified_on = NOW()
                    WHERE organisation_id = @OrgId
                      AND source_module_id = @SourceModuleId
                      AND check_id NOT IN ({inClause})
                      AND status = 1";

                using (var cmd = new MySqlCommand(sql, conn, transaction))
                {
                    cmd.Parameters.AddWithValue("@OrgId", orgId);
                    cmd.Parameters.AddWithValue("@SourceModuleId", sourceModuleId);
                    cmd.Parameters.AddWithValue("@ModifiedBy", modifiedBy);

                    for (int i = 0; i < incomingCheckIds.Count; i++)
                        cmd.Parameters.AddWithValue("@CheckId" + i, incomingCheckIds[i]);

                    await cmd.ExecuteNonQueryAsync();
                }
            }
            else
            {
                // A null list takes this path like an empty one. Every active config of the source
                // module is deactivated, including those with a NULL check_id, which the branch
                // above leaves alone.
                const string noNewRowsSql = @"
                    UPDATE org_module_association_configs
                    SET status = 0,
                        modified_by = @ModifiedBy,
                        modified_on = NOW()
                    WHERE organisation_id = @OrgId
                      AND source_module_id = @SourceModuleId
                      AND status = 1";

                using (var cmd = new MySqlCommand(noNewRowsSql, conn, transaction))
                {
                    cmd.Parameters.AddWithValue("@OrgId", orgId);
                    cmd.Parameters.AddWithValue("@SourceModuleId", sourceModuleId);
                    cmd.Parameters.AddWithValue("@ModifiedBy", modifiedBy);
                    await cmd.ExecuteNonQueryAsync();
                }
            }
        }

        // =============================================
        // 5. GET ACTIVE CONFIGS FOR A SOURCE MODULE
        // filtered by source category
        // =============================================
        public async Task<List<OrgModuleAssociationConfigDbo>> GetActiveConfigsBySourceModuleAsync(
            int orgId, int sourceModuleId, int? categoryId,
            MySqlConnection conn, MySqlTransaction transaction)
        {
            var result = new List<OrgModuleAssociationConfigDbo>();

            // Zero and negative category ids mean no category. Example: categoryId null or 0
            // returns only configs whose category_id is NULL, while 5 takes the category branch
            // below.
            int? normalizedCategoryId = categoryId.HasValue && categoryId.Value > 0
                ? categoryId
                : null;

            string sql = @"
                SELECT id,
                       organisation_id,
                       source_module_id,
                       target_module_id,
                       category_id,
                       label,
                       section_id,
                       check_id,
                       status,
                       created_by,
                       modified_by
                FROM org_module_association_configs
                WHERE organisation_id = @OrgId
                  AND source_module_id = @SourceModuleId
                  AND status = 1";

            // The NOT EXISTS is checked across all targets of the source module. If any active
            // config exists for category 5, every global config is dropped, even one for a target
            // that has no category-5 config. If none exists, only the globals come back.
            if (normalizedCategoryId.HasValue)
            {
                // Category-specific configs OR global configs with no category-specific alternative
                sql += @" AND (
                        category_id = @CategoryId
                        OR (
                            category_id IS NULL
                            AND NOT EXISTS (
                                SELECT 1
                                FROM org_module_association_configs omac
                                WHERE omac.organisation_id = @OrgId
                                  AND omac.source_module_id = @SourceModuleId
                                  AND omac.status = 1
                                  AND omac.category_id = @CategoryId
                            )
                        )
                    )";
            }
            else
            {
                sql += @" AND category_id IS NULL";
            }

            using (var cmd = new MySqlCommand(sql, conn, transaction))
            {
                cmd.Parameters.AddWithValue("@OrgId", orgId);
                cmd.Parameters.AddWithValue("@SourceModuleId", sourceModuleId);
                // @CategoryId is bound in both cases; the global branch simply does not reference
                // it.
                cmd.Parameters.AddWithValue(
                    "@CategoryId",
                    normalizedCategoryId.HasValue ? (object)normalizedCategoryId.Value : DBNull.Value
                );

                using (var reader = (MySqlDataReader)await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        // Nullable columns are checked with IsDBNull before reading. Id, status
                        // and the creator and modifier ids are read directly and must be non-null.
                        // is_primary_association is not selected, so that property stays unset.
                        result.Add(new OrgModuleAssociationConfigDbo
                        {
                            Id = reader.GetInt32("id"),
                            OrganisationId = reader.GetInt32("organisation_id"),
                            SourceModuleId = reader.GetInt32("source_module_id"),
                            TargetModuleId = reader.GetInt32("target_module_id"),
                            CategoryId = reader.IsDBNull(reader.GetOrdinal("category_id")) ? (int?)null : reader.GetInt32("category_id"),
                            Status = reader.GetInt32("status"),
                            CreatedBy = reader.GetInt32("created_by"),
                            ModifiedBy = reader.GetInt32("modified_by"),
                            Label = reader.IsDBNull(reader.GetOrdinal("label")) ? null : reader.GetString("label"),
                            SectionId = reader.IsDBNull(reader.GetOrdinal("section_id")) ? (int?)null : reader.GetInt32("section_id"),
                            CheckId = reader.IsDBNull(reader.GetOrdinal("check_id")) ? null : reader.GetString("check_id"),
                        });
                    }
                }
            }
            return result;
        }

        // =============================================
        // 6. UPSERT ASSOCIATIONS
        // INSERT … ON DUPLICATE KEY UPDATE.
        // =============================================
        public async Task UpsertAssociationsAsync(
            List<ModuleRecordAssociationDbo> associations,
            MySqlConnection conn,
            MySqlTransaction transaction)
        {
            // Null or empty input is a no-op and runs no command.
            if (associations == null || associations.Count == 0) return;

            // A duplicate, as defined by the table's unique key, reactivates the row but updates
            // only cross-site visibility and the modifier. association_config_id, section_id and
            // check_id keep the values stored when the row was first inserted.
            const string query = @"
                INSERT INTO module_record_associations
                    (organisation_id, association_config_id,
                     source_module_id, source_record_id,
                     target_module_id, target_record_id,
                     section_id, check_id,
                     allow_cross_site_visibility,
                     status, created_by, modified_by, created_on, modified_on)
                VALUES
                    (@OrgId, @AssocConfigId,
                     @SourceModuleId, @SourceRecordId,
                     @TargetModuleId, @TargetRecordId,
                     @SectionId, @CheckId,
                     @AllowCrossSiteVisibility,
                     1, @UserId, @UserId, NOW(), NOW())
                ON DUPLICATE KEY UPDATE
                    allow_cross_site_visibility = @AllowCrossSiteVisibility,
                    status = 1,
                    modified_by = @UserId,
                    modified_on = NOW()";

            // One command and one round trip per association, all in the same transaction. If one
            // fails partway, the earlier inserts stay in that transaction until the caller commits
            // or rolls back.
            foreach (var assoc in associations)
            {
                using (var cmd = new MySqlCommand(query, conn, transaction))
                {
                    cmd.Parameters.AddWithValue("@OrgId", assoc.OrganisationId);
                    cmd.Parameters.AddWithValue("@AssocConfigId", assoc.AssociationConfigId);
                    cmd.Parameters.AddWithValue("@SourceModuleId", assoc.SourceModuleId);
                    cmd.Parameters.AddWithValue("@SourceRecordId", assoc.SourceRecordId);
                    cmd.Parameters.AddWithValue("@TargetModuleId", assoc.TargetModuleId);
                    cmd.Parameters.AddWithValue("@TargetRecordId", assoc.TargetRecordId);
                    cmd.Parameters.AddWithValue("@AllowCrossSiteVisibility", assoc.AllowCrossSiteVisibility);
                    cmd.Parameters.AddWithValue("@UserId", assoc.ModifiedBy);
                    cmd.Parameters.AddWithValue("@SectionId",
                        assoc.SectionId.HasValue
                            ? (object)assoc.SectionId.Value
                        : DBNull.Value);
                    // A blank check id is stored as NULL, the same rule the config upsert uses.
                    cmd.Parameters.AddWithValue("@CheckId",
                        string.IsNullOrWhiteSpace(assoc.CheckId) ? DBNull.Value :
                        (object)assoc.CheckId);

                    await cmd.ExecuteNonQueryAsync();
                }
            }
        }

        // =============================================
        // 7. DEACTIVATE STALE ASSOCIATIONS
        // Deactivate rows where the target is no
        // longer in the current payload.
        // =============================================
        public async Task DeactivateStaleAssociationsAsync(
            int associationConfigId,
            int sourceModuleId,
            int sourceRecordId,
            List<int> currentTargetRecordIds,
            int modifiedBy,
            MySqlConnection conn,
            MySqlTransaction transaction)
        {
            // A null list takes the same path as an empty one.
            if (currentTargetRecordIds == null || currentTargetRecordIds.Count == 0)
            {
                // No current targets: deactivate every active association
                // row for this (config, source_module, record).
                const string deactivateAllSql = @"
                    UPDATE module_record_associations
                    SET status = 0,
                        modified_by = @ModifiedBy,
                        modified_on = NOW()
                    WHERE association_config_id = @AssocConfigId
                      AND source_module_id = @SourceModuleId
                      AND source_record_id = @SourceRecordId
                      AND status = 1";

                using (var cmd = new MySqlCommand(deactivateAllSql, conn, transaction))
                {
                    cmd.Parameters.AddWithValue("@AssocConfigId", associationConfigId);
                    cmd.Parameters.AddWithValue("@SourceModuleId", sourceModuleId);
                    cmd.Parameters.AddWithValue("@SourceRecordId", sourceRecordId);
                    cmd.Parameters.AddWithValue("@ModifiedBy", modifiedBy);
                    await cmd.ExecuteNonQueryAsync();
                }
            }
            else
            {
                // Example: current targets [7, 9] build target_record_id NOT IN
                // (@TargetId0,@TargetId1). An active row pointing at 12 is then set to status 0,
                // while the rows for 7 and 9 stay. The organisation is not part of either filter;
                // only the config, source module and record are.
                var paramNames = new List<string>();
                for (int i = 0; i < currentTargetRecordIds.Count; i++)
                    paramNames.Add("@TargetId" + i);

                string inClause = string.Join(",", paramNames);

                string sql = $@"
                    UPDATE module_record_associations
                    SET status = 0,
                        modified_by = @ModifiedBy,
                        modified_on = NOW()
                    WHERE association_config_id = @AssocConfigId
                      AND source_module_id = @SourceModuleId
                      AND source_record_id = @SourceRecordId
                      AND target_record_id NOT IN ({inClause})
                      AND status = 1";

                using (var cmd = new MySqlCommand(sql, conn, transaction))
                {
                    cmd.Parameters.AddWithValue("@AssocConfigId", associationConfigId);
                    cmd.Parameters.AddWithValue("@SourceModuleId", sourceModuleId);
                    cmd.Parameters.AddWithValue("@SourceRecordId", sourceRecordId);
                    cmd.Parameters.AddWithValue("@ModifiedBy", modifiedBy);

                    for (int i = 0; i < currentTargetRecordIds.Count; i++)
                        cmd.Parameters.AddWithValue("@TargetId" + i, currentTargetRecordIds[i]);

                    await cmd.ExecuteNonQueryAsync();
                }
            }
        }

        // =============================================
        // 6b. PRIMARY PARENT LINKS
        // Resolves each record's main parent from active
        // association configs and association rows only.
        // =============================================
        public static async Task<List<PrimaryParentLinkDbo>> GetPrimaryParentLinksAsync(
            int orgId,
            int moduleId,
            IDictionary<int, int> categoryByRecord,
            MySqlConnection conn)
        {
            // With no records, no query runs and the result is empty.
            if (categoryByRecord == null || categoryByRecord.Count == 0)
                return new List<PrimaryParentLinkDbo>();

            // Only distinct category ids are sent, so many records in one category cost one
            // lookup. Categories whose configuration holds no usable main-association check are
            // absent from the returned map.
            var mainCheckByCategory = await GetCategoryMainAssociationChecksAsync(
                orgId,
                categoryByRecord.Values.Distinct().ToList(),
                conn
            ).ConfigureAwait(false);

            // If no category defines a main check, no record can have a primary parent, so the
            // links query is skipped.
            if (mainCheckByCategory.Count == 0)
                return new List<PrimaryParentLinkDbo>();

            // Records whose category has no main check are dropped here. Example: {101→5, 102→5,
            // 103→7} with a main check only for category 5 gives {101, 102}, both mapped to that
            // check.
            var mainCheckByRecord = categoryByRecord
                .Where(x => mainCheckByCategory.ContainsKey(x.Value))
                .ToDictionary(x => x.Key, x => mainCheckByCategory[x.Value]);

            // The query is given the union of all main check ids, so a record can come back with a
            // link on another category's main check. The filter below removes those.
            var links = await GetMainAssociationLinksAsync(
                orgId,
                moduleId,
                mainCheckByRecord.Keys.ToList(),
                mainCheckByCategory.Values
                    .Select(x => x.CheckId)
                    .Distinct()
                    .ToList(),
                conn
            ).ConfigureAwait(false);

            // Keeps a link only when its check id and its parent module both equal the main check
            // of the record's own category. Example: if record 101's category main check is ('c1',
            // module 12), it keeps ('c1', 12) and loses ('c2', 12) and ('c1', 14). The indexer
            // cannot miss, because the query was limited to mainCheckByRecord's keys.
            links = links.Where(link =>
                    mainCheckByRecord[link.RecordId].CheckId == link.CheckId &&
                    mainCheckByRecord[link.RecordId].ModuleId == link.ParentModuleId
                )
                .ToList();

            // Runs on the filtered links only and sets OpenOnEdit on those objects in place.
            await SetOpenOnEditAsync(
                orgId,
                moduleId,
                links,
                mainCheckByRecord,
                conn
            ).ConfigureAwait(false);

            return links;
        }

        /// <summary>
        /// Sets OpenOnEdit on each link in place. It is true only when the record's main check has
        /// openParentOnEditWhenAutoCreated and a successful create_record trigger log names that
        /// record as a target in this module. When no link's check has the setting, the method
        /// returns before touching any link, so OpenOnEdit keeps its default.
        /// </summary>
        private static async Task SetOpenOnEditAsync(
            int orgId,
            int moduleId,
            List<PrimaryParentLinkDbo> links,
            Dictionary<int, MainAssociationCheckDbo> mainCheckByRecord,
            MySqlConnection conn)
        {
            var recordIds = links
                .Where(link => mainCheckByRecord[link.RecordId].OpenParentOnEdit)
                .Select(link => link.RecordId)
                .ToList();

            if (recordIds.Count == 0)
                return;

            // The HashSet gives a cheap membership test per link. Records whose check lacks the
            // setting are never in recordIds, so the loop below sets them to false.
            var autoCreatedRecordIds = new HashSet<int>(
                await conn.QueryAsync<int>(@"
                SELECT DISTINCT l.target_record_id
                FROM module_trigger_execution_logs l
                WHERE l.organisation_id  = @OrgId
                  AND l.target_module_id = @ModuleId
                  AND l.target_record_id IN @RecordIds
                  AND l.action_type      = @ActionType
                  AND l.execution_status = @ExecutionStatus;
            ",
                    new
                    {
                        OrgId = orgId,
                        ModuleId = moduleId,
                        RecordIds = recordIds,
                        ActionType = "create_record",
                        ExecutionStatus = "success",
                    }).ConfigureAwait(false)
            );

            foreach (var link in links)
                link.OpenOnEdit = autoCreatedRecordIds.Contains(link.RecordId);
        }

        /// <summary>
        /// Maps a category id to its main-association check. The LIKE is only a text prefilter on
        /// the raw configuration; the JSON is still parsed. A category whose text mentions
        /// isMainAssociation but holds no check with it set to true, or whose JSON fails to parse,
        /// is left out.
        /// </summary>
        private static async Task<Dictionary<int, MainAssociationCheckDbo>> GetCategoryMainAssociationChecksAsync(
            int orgId,
            List<int> categoryIds,
            MySqlConnection conn)
        {
            // Dapper expands IN @CategoryIds into one parameter per id.
            var configs = await conn.QueryAsync<CategoryConfigurationJsonDbo>(@"
                SELECT cc.id AS CategoryId, cc.configuration AS Configuration
                FROM category_configurations cc
                WHERE cc.organisation_id = @OrgId
                  AND cc.id IN @CategoryIds
                  AND cc.configuration LIKE '%isMainAssociation%';
            ",
                new
                {
                    OrgId = orgId,
                    CategoryIds = categoryIds,
                }).ConfigureAwait(false);

            var result = new Dictionary<int, MainAssociationCheckDbo>();

            foreach (var config in configs)
            {
                var mainCheck = FindMainAssociationCheck(config.Configuration);

                // Indexer assignment rather than Add, so a repeated category id keeps the last
                // parsed value instead of throwing.
                if (mainCheck != null)
                    result[config.CategoryId] = mainCheck;
            }

            return result;
        }

        /// <summary>
        /// Returns the first check, in document order, whose ModuleAssociationConfiguration is a
        /// main association with a positive target module. The '$..' path searches at any depth.
        /// Invalid JSON returns null instead of throwing. A null argument is parsed as an empty
        /// string, which also fails to parse and returns null.
        /// </summary>
        public static MainAssociationCheckDbo? FindMainAssociationCheck(string configurationJson)
        {
            JToken? document;

            try
            {
                document = JToken.Parse(configurationJson ?? string.Empty);
            }
            catch (JsonException)
            {
                return null;
            }

            return document
                .SelectTokens("$..ModuleAssociationConfiguration")
                .OfType<JObject>()
                .Select(ToMainAssociationCheck)
                .FirstOrDefault(mainCheck => mainCheck != null);
        }

        /// <summary>
        /// Turns one ModuleAssociationConfiguration object into a main check. It returns null when
        /// isMainAssociation is not true, the owning check has no Id, or targetModuleId is missing,
        /// non-numeric or not positive.
        /// </summary>
        private static MainAssociationCheckDbo? ToMainAssociationCheck(JObject settings)
        {
            if (!IsTrue(settings, "isMainAssociation"))
                return null;

            // Four Parent steps climb from the settings object to the check that owns it. They
            // pass the ModuleAssociationConfiguration property, the CheckConfiguration object and
            // the CheckConfiguration property, and land on the check object whose Id is read. If
            // any level is missing, ?. yields null and the check is skipped.
            var checkId = settings.Parent?.Parent?.Parent?.Parent?["Id"];
            var targetModuleId = ReadSetting(settings, "targetModuleId");

            // targetModuleId may be a JSON number or a numeric string, since both print as digits.
            // 12 and '12' both give module 12, while '0', '-3' or 'abc' reject the check.
            if (checkId == null || targetModuleId == null ||
                !int.TryParse(targetModuleId.ToString(), out int moduleId) || moduleId <= 0)
            {
                return null;
            }

            // Each flag is false when its key is absent or its value does not parse as a boolean.
            return new MainAssociationCheckDbo
            {
                CheckId = checkId.ToString(),
                ModuleId = moduleId,
                PrefillParentOnCreate = IsTrue(settings, "prefillParentOnCreate"),
                OpenParentOnEdit = IsTrue(settings, "openParentOnEditWhenAutoCreated"),
            };
        }

        /// <summary>
        /// Tries the exact key first, then the same key with its first letter upper-cased, so
        /// targetModuleId also finds TargetModuleId. The name must be non-empty, since its first
        /// character is indexed.
        /// </summary>
        private static JToken? ReadSetting(JObject settings, string camelCaseName)
        {
            // Settings may be stored camelCase or PascalCase.
            var value = settings[camelCaseName];

            if (value == null)
            {
                value = settings[
                    char.ToUpperInvariant(camelCaseName[0]) + camelCaseName.Substring(1)
                ];
            }

            return value;
        }

        /// <summary>
        /// A setting is true only if its text parses as a boolean true. JSON true and the strings
        /// 'true' or 'True' pass, while 1, 'yes' or a missing key count as false.
        /// </summary>
        private static bool IsTrue(JObject settings, string camelCaseName)
        {
            var value = ReadSetting(settings, camelCaseName);

            return value != null &&
                   bool.TryParse(value.ToString(), out bool parsed) &&
                   parsed;
        }

        private static async Task<List<PrimaryParentLinkDbo>> GetMainAssociationLinksAsync(
            int orgId,
            int moduleId,
            List<int> recordIds,
            List<string> checkIds,
            MySqlConnection conn)
        {
            return (await conn.QueryAsync<PrimaryParentLinkDbo>(@"
                SELECT
                    mra.source_record_id      AS RecordId,
                    mra.check_id              AS CheckId,
                    mra.target_module_id      AS ParentModuleId,
                    MIN(mra.target_record_id) AS ParentRecordId
                FROM module_record_associations mra
                INNER JOIN org_module_association_configs omac
                    ON mra.association_config_id = omac.id
                WHERE mra.organisation_id  = @OrgId
                  AND mra.source_module_id = @ModuleId
                  AND mra.source_record_id IN @RecordIds
                  AND mra.check_id         IN @CheckIds
                  AND mra.status           = @Status
                  AND omac.status          = @Status
                GROUP BY mra.source_record_id, mra.check_id, mra.target_module_id;
            ",
                    new
                    {
                        OrgId = orgId,
                        ModuleId = moduleId,
                        RecordIds = recordIds,
                        CheckIds = checkIds,
                        Status = RecordStatus.Active,
                    }).ConfigureAwait(false))
                .ToList();
        }

        // =============================================
        // 8. FETCH LINKED TARGET RECORDS FOR SOURCE RECORDS
        // =============================================
        public async Task<List<AssociationLinkRow>> FetchAssociationLinksAsync(
            int orgId,
            int sourceModuleId,
            List<int> sourceRecordIds,
            MySqlConnection conn,
            bool primaryOnly = true)
        {
            var links = new List<AssociationLinkRow>();

            var paramNames = new List<string>();
            // Placeholders are numbered per source id; three ids yield IN
            // (@SrcId0,@SrcId1,@SrcId2). No transaction is attached to the command.
            for (int i = 0; i < sourceRecordIds.Count; i++)
                paramNames.Add("@SrcId" + i);

            string inClause = string.Join(",", paramNames);

            // primaryOnly, true by default, keeps only links made under configs flagged
            // is_primary_association; false returns links under every active config. Both the row
            // and its config must be active either way.
            string sql = $@"
                SELECT mra.source_record_id,
                       mra.target_module_id,
                       mra.target_record_id,
                       mra.section_id,
                       mra.check_id
                FROM module_record_associations mra
                INNER JOIN org_module_association_configs omac 
                        ON mra.association_config_id = omac.id
                WHERE mra.organisation_id = @OrgId
                  AND mra.source_module_id = @SourceModuleId
                  AND mra.source_record_id IN ({inClause})
                  AND mra.status = 1
                  {(primaryOnly ? "AND omac.is_primary_association = 1" : "")}
                  AND omac.status = 1";

            using (var cmd = new MySqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@OrgId", orgId);
                cmd.Parameters.AddWithValue("@SourceModuleId", sourceModuleId);

                for (int i = 0; i < sourceRecordIds.Count; i++)
                    cmd.Parameters.AddWithValue("@SrcId" + i, sourceRecordIds[i]);

                using (var reader = (MySqlDataReader)await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        // Section and check may be NULL on a row and map to null.
                        links.Add(new AssociationLinkRow
                        {
                            SourceRecordId = reader.GetInt32("source_record_id"),
                            TargetModuleId = reader.GetInt32("target_module_id"),
                            TargetRecordId = reader.GetInt32("target_record_id"),
                            SectionId = reader.IsDBNull(reader.GetOrdinal("section_id")) ? (int?)null : reader.GetInt32("section_id"),
                            CheckId = reader.IsDBNull(reader.GetOrdinal("check_id")) ? null : reader.GetString("check_id")
                        });
                    }
                }
            }

            return links;
        }

        /// <summary>
        /// Reads the same rows from the other end: the aliases swap the columns so each result is
        /// seen from the target record. Example: a row from module 3 record 40 to module 8 record
        /// 12, queried with module 8 and [12], comes back as SourceRecordId 12, TargetModuleId 3,
        /// TargetRecordId 40. Unlike the forward fetch, there is no primary-association filter.
        /// </summary>
        public async Task<List<AssociationLinkRow>> FetchReverseAssociationLinksAsync(
    int orgId,
    int targetModuleId,
    List<int> targetRecordIds,
    MySqlConnection conn)
        {
            string sql = @"
        SELECT 
            mra.target_record_id  AS SourceRecordId,   
            mra.source_module_id  AS TargetModuleId,  
            mra.source_record_id  AS TargetRecordId,  
            mra.section_id        AS SectionId,
            mra.check_id          AS CheckId
        FROM module_record_associations mra
        INNER JOIN org_module_association_configs omac
            ON mra.association_config_id = omac.id
        WHERE mra.organisation_id   = @OrgId
          AND mra.target_module_id  = @TargetModuleId
          AND mra.target_record_id  IN @TargetRecordIds
          AND mra.status            = @Status
          AND omac.status           = @Status";

            var rows = await conn.QueryAsync<AssociationLinkRow>(sql, new
            {
                OrgId = orgId,
                TargetModuleId = targetModuleId,
                TargetRecordIds = targetRecordIds,
                Status = RecordStatus.Active
            }).ConfigureAwait(false);

            return rows.ToList();
        }

        // =============================================
        // 9. GET CHECKS TABLE CONFIG FOR A MODULE
        // Returns checks_table, checks_id_column,
        // checks_json_column from module_table_configs.
        // Returns null if no checks table is configured.
        // =============================================
        public static async Task<ModuleTableConfigDbo?>
            GetChecksTableConfigByModuleAsync(
            int mimetoModuleId,
            MySqlConnection conn)
        {
            // Selects only the checks table, its id column and its JSON column, so every other
            // property of the result stays unset. A module with no active row that names a checks
            // table gives null. When several rows match, LIMIT 1 without ORDER BY returns any one
            // of them.
            const string sql = @"
                SELECT checks_table,
                       checks_id_column,
                       checks_json_column
                FROM module_table_configs
                WHERE mimeto_module_id = @ModuleId
                  AND checks_table IS NOT NULL
                  AND status = 1
                LIMIT 1;";

            using (var cmd = new MySqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@ModuleId", mimetoModuleId);

                var reader = (MySqlDataReader)await cmd.ExecuteReaderAsync()
                                     .ConfigureAwait(false);
                using (reader)
                {
                    if (await reader.ReadAsync()
                                    .ConfigureAwait(false))
                    {
                        return new ModuleTableConfigDbo
                        {
                            ChecksTable = reader.IsDBNull(
                                               reader.GetOrdinal("checks_table"))
                                          ? null
                                          : reader.GetString("checks_table"),
                            ChecksIdColumn = reader.IsDBNull(
                                               reader.GetOrdinal("checks_id_column"))
                                          ? null
                                          : reader.GetString("checks_id_column"),
                            ChecksJsonColumn = reader.IsDBNull(
                                               reader.GetOrdinal("checks_json_column"))
                                          ? null
                                          : reader.GetString("checks_json_column"),
                        };
                    }
                }
            }
            return null;
        }

        // =============================================
        // 10. READ CHECKS JSON FOR A SOURCE RECORD
        // Uses checks_table, checks_id_column from M1
        // module_table_configs — NOT the caller's table.
        // =============================================
        public static async Task<string?> GetSourceChecksJsonAsync(
            string checksTable,
            string checksIdColumn,
            string checksJsonColumn,
            int recordId,
            int orgId,
            MySqlConnection conn)
        {
            // Table and column names cannot be bound as parameters, so they are placed into the
            // SQL text, while the record id and organisation are bound. The record is found
            // through checksIdColumn, which is not necessarily the checks table's own id.
            string sql = $@"
                SELECT {checksJsonColumn}
                FROM {checksTable}
                WHERE {checksIdColumn} = @RecordId
                  AND organisation_id = @OrgId
                LIMIT 1;";

            using (var cmd = new MySqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@RecordId", recordId);
                cmd.Parameters.AddWithValue("@OrgId", orgId);

                var result = await cmd.ExecuteScalarAsync()
                                      .ConfigureAwait(false);

                // ExecuteScalar gives null when no row matches and DBNull when the JSON column is
                // NULL. Both come back as null, so a missing record and an empty column look the
                // same to the caller.
                return result == null || result == DBNull.Value
                       ? null
                       : result.ToString();
            }
        }

        // =============================================
        // 11. FETCH ASSOCIATION HISTORY (FIRST/LAST PAGE)
        // Returns the first-N and last-N target ids
        // plus TotalCount for the full matching set.
        // =============================================
        public async Task<AssociationHistoryPage> FetchAssociationHistoryFirstLastAsync(
    int orgId,
    int sourceModuleId,
    List<int> sourceRecordIds,
    int targetModuleId,
    int pageLimit,
    string targetTableName,
    DateTime? from,
    DateTime? to,
    int? site,
    MySqlConnection conn)
        {
            // With no source records the page is returned before any query runs.
            var page = new AssociationHistoryPage();

            if (sourceRecordIds == null || sourceRecordIds.Count == 0)
                return page;

            // Each probe is a separate information_schema query. Without a created_on column the
            // from/to filters are skipped and ordering falls back to mra.id. The site filter needs
            // both a site value and a site_id column, so a site asked for on a table without one
            // is ignored.
            bool hasCreatedOn = await ColumnExistsAsync(targetTableName, "created_on", conn);
            bool hasSiteId = site != null && await ColumnExistsAsync(targetTableName, "site_id", conn);

            var srcParams = new List<string>();
            for (int i = 0; i < sourceRecordIds.Count; i++)
                srcParams.Add("@SrcId" + i);

            string inClause = string.Join(",", srcParams);

            // The optional filters are built once and appended to every query. bindParams below
            // must add exactly the matching parameters, so a new filter needs an entry in both
            // places.
            var sb = new StringBuilder();
            if (hasCreatedOn && from != null)
                sb.Append(" AND tgt.created_on >= @From");
            if (hasCreatedOn && to != null)
                sb.Append(" AND tgt.created_on <= @To");
            if (hasSiteId)
                sb.Append(" AND tgt.site_id = @Site");

            // The inner join on the target table drops links whose target record no longer exists.
            // COUNT(*) counts association rows, so a target linked from two of the given source
            // records counts twice and can be listed twice.
            string baseWhere = $@"
                FROM module_record_associations mra
                INNER JOIN org_module_association_configs omac
                    ON omac.id = mra.association_config_id
                INNER JOIN {targetTableName} tgt ON tgt.id = mra.target_record_id
                WHERE mra.organisation_id = @OrgId
                  AND mra.source_module_id = @SourceModuleId
                  AND mra.source_record_id IN ({inClause})
                  AND mra.target_module_id = @TargetModuleId
                  AND mra.status = @Status
                  AND omac.status = @Status{sb}";

            string countSql = "SELECT COUNT(*) " + baseWhere + ";";

            // First page is ascending, last page is descending. mra.id
            // breaks ties for records sharing a created_on timestamp.
            string firstQuery = "SELECT mra.target_record_id " + baseWhere
                + (hasCreatedOn
                    ? " ORDER BY tgt.created_on ASC, mra.id ASC"
                    : " ORDER BY mra.id ASC")
                + " LIMIT @Limit;";

            string lastQuery = "SELECT mra.target_record_id " + baseWhere
                + (hasCreatedOn
                    ? " ORDER BY tgt.created_on DESC, mra.id DESC"
                    : " ORDER BY mra.id DESC")
                + " LIMIT @Limit;";

            // Shared by the count and both page queries. @Limit is added separately because the
            // count query has no LIMIT.
            Action<MySqlCommand> bindParams = cmd =>
            {
                cmd.Parameters.AddWithValue("@OrgId", orgId);
                cmd.Parameters.AddWithValue("@SourceModuleId", sourceModuleId);

                for (int i = 0; i < sourceRecordIds.Count; i++)
                    cmd.Parameters.AddWithValue(srcParams[i], sourceRecordIds[i]);

                cmd.Parameters.AddWithValue("@TargetModuleId", targetModuleId);
                // The raw command gets RecordStatus.Active cast to int, while the Dapper queries
                // pass the enum itself.
                cmd.Parameters.AddWithValue("@Status", (int)RecordStatus.Active);

                if (hasCreatedOn && from != null)
                    cmd.Parameters.AddWithValue("@From", from.Value);
                if (hasCreatedOn && to != null)
                    cmd.Parameters.AddWithValue("@To", to.Value);
                if (hasSiteId)
                    cmd.Parameters.AddWithValue("@Site", site.Value);
            };

            using (var cmd = new MySqlCommand(countSql, conn))
            {
                bindParams(cmd);
                var result = await cmd.ExecuteScalarAsync().ConfigureAwait(false);

                page.TotalCount = result == null || result == DBNull.Value
                    ? 0 : Convert.ToInt32(result);
            }

            // Example: 0 matches ends here without the page queries. With 5 matches and pageLimit
            // 3, FirstRecordIds is [a, b, c] oldest first and LastRecordIds is [e, d, c] newest
            // first. The lists overlap whenever TotalCount is at most twice pageLimit.
            if (page.TotalCount == 0)
                return page;

            using (var cmd = new MySqlCommand(firstQuery, conn))
            {
                bindParams(cmd);
                cmd.Parameters.AddWithValue("@Limit", pageLimit);

                using (var reader = (MySqlDataReader)await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    while (await reader.ReadAsync().ConfigureAwait(false))
                        page.FirstRecordIds.Add(reader.GetInt32("target_record_id"));
                }
            }

            // LastRecordIds comes back in descending order, newest first.
            using (var cmd = new MySqlCommand(lastQuery, conn))
            {
                bindParams(cmd);
                cmd.Parameters.AddWithValue("@Limit", pageLimit);

                using (var reader = (MySqlDataReader)await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    while (await reader.ReadAsync().ConfigureAwait(false))
                        page.LastRecordIds.Add(reader.GetInt32("target_record_id"));
                }
            }

            return page;
        }
        /// <summary>
        /// Pages the records of the target table that hold an association pointing at any of the
        /// given composite records. The table is joined on mra.source_record_id, so the records
        /// returned are the sources of those links. The config table is not joined, so a row under
        /// an inactive config still counts. tgt.status is used without a probe, so the table must
        /// have a status column.
        /// </summary>
        public async Task<AssociationHistoryPage> FetchCompositeReverseLookupFirstLastAsync(
    int orgId,
    int targetModuleId,
    int compositeModuleId,
    List<int> compositeRecordIds,
    int pageLimit,
    string targetTableName,
    DateTime? from,
    DateTime? to,
    int? site,
    int? categoryId,
    string? checkId,
    MySqlConnection conn)
        {
            var page = new AssociationHistoryPage();

            if (compositeRecordIds == null || compositeRecordIds.Count == 0)
                return page;

            bool hasCreatedOn = await ColumnExistsAsync(targetTableName, "created_on", conn);
            // The category and site filters apply only when a value is given and the column
            // exists; checkId applies whenever it is not blank.
            bool hasCategoryId = categoryId != null && await ColumnExistsAsync(targetTableName, "category_id", conn);
            bool hasSiteId = site != null && await ColumnExistsAsync(targetTableName, "site_id", conn);

            var cmpParams = new List<string>();
            for (int i = 0; i < compositeRecordIds.Count; i++)
                cmpParams.Add("@CmpId" + i);

            string inClause = string.Join(",", cmpParams);

            var sb = new StringBuilder();
            if (!string.IsNullOrWhiteSpace(checkId))
                sb.Append(" AND mra.check_id = @CheckId");
            if (hasCategoryId)
                sb.Append(" AND tgt.category_id = @CategoryId");
            if (hasCreatedOn && from != null)
                sb.Append(" AND tgt.created_on >= @From");
            if (hasCreatedOn && to != null)
                sb.Append(" AND tgt.created_on <= @To");
            if (hasSiteId)
                sb.Append(" AND tgt.site_id = @Site");

            string baseWhere = $@"
                FROM module_record_associations mra
                INNER JOIN {targetTableName} tgt ON tgt.id = mra.source_record_id
                WHERE mra.organisation_id = @OrgId
                  AND mra.source_module_id = @TargetModuleId
                  AND mra.target_module_id = @CompositeModuleId
                  AND mra.target_record_id IN ({inClause})
                  AND mra.status = @Status
                  AND tgt.status = @Status{sb}";

            // COUNT(DISTINCT) counts records, so a record linked to two of the composite records
            // counts once.
            string countSql = "SELECT COUNT(DISTINCT mra.source_record_id) " + baseWhere + ";";

            // tgt.created_on is selected alongside the id because MySQL rejects ORDER BY on a
            // column missing from a SELECT DISTINCT list. Since a record has one created_on, a
            // record with two links still collapses to one row.
            string firstQuery = "SELECT DISTINCT mra.source_record_id AS source_record_id "
                + (hasCreatedOn ? ", tgt.created_on " : "") + baseWhere
                + (hasCreatedOn
                    ? " ORDER BY tgt.created_on ASC, mra.source_record_id ASC"
                    : " ORDER BY mra.source_record_id ASC")
                + " LIMIT @Limit;";

            string lastQuery = "SELECT DISTINCT mra.source_record_id AS source_record_id "
                + (hasCreatedOn ? ", tgt.created_on " : "") + baseWhere
                + (hasCreatedOn
                    ? " ORDER BY tgt.created_on DESC, mra.source_record_id DESC"
                    : " ORDER BY mra.source_record_id DESC")
                + " LIMIT @Limit;";

            // Same binding rule as the history method: each parameter is added only when its
            // placeholder was appended above.
            Action<MySqlCommand> bindParams = cmd =>
            {
                cmd.Parameters.AddWithValue("@OrgId", orgId);
                cmd.Parameters.AddWithValue("@TargetModuleId", targetModuleId);
                cmd.Parameters.AddWithValue("@CompositeModuleId", compositeModuleId);

                for (int i = 0; i < compositeRecordIds.Count; i++)
                    cmd.Parameters.AddWithValue(cmpParams[i], compositeRecordIds[i]);

                cmd.Parameters.AddWithValue("@Status", (int)RecordStatus.Active);

                if (!string.IsNullOrWhiteSpace(checkId))
                    cmd.Parameters.AddWithValue("@CheckId", checkId);
                if (hasCategoryId)
                    cmd.Parameters.AddWithValue("@CategoryId", categoryId.Value);
                if (hasCreatedOn && from != null)
                    cmd.Parameters.AddWithValue("@From", from.Value);
                if (hasCreatedOn && to != null)
                    cmd.Parameters.AddWithValue("@To", to.Value);
                if (hasSiteId)
                    cmd.Parameters.AddWithValue("@Site", site.Value);
            };

            using (var cmd = new MySqlCommand(countSql, conn))
            {
                bindParams(cmd);
                var result = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
                page.TotalCount = result == null || result == DBNull.Value
                    ? 0 : Convert.ToInt32(result);
            }

            if (page.TotalCount == 0) return page;

            using (var cmd = new MySqlCommand(firstQuery, conn))
            {
                bindParams(cmd);
                cmd.Parameters.AddWithValue("@Limit", pageLimit);
                using (var reader = (MySqlDataReader)await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    while (await reader.ReadAsync().ConfigureAwait(false))
                        page.FirstRecordIds.Add(reader.GetInt32("source_record_id"));
                }
            }

            using (var cmd = new MySqlCommand(lastQuery, conn))
            {
                bindParams(cmd);
                cmd.Parameters.AddWithValue("@Limit", pageLimit);
                using (var reader = (MySqlDataReader)await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    while (await reader.ReadAsync().ConfigureAwait(false))
                        page.LastRecordIds.Add(reader.GetInt32("source_record_id"));
                }
            }

            return page;
        }

        /// <summary>
        /// Maps each given source record to the given composite records it is actively linked to,
        /// limited to the two id lists. Sources with no link are absent from the map rather than
        /// mapped to an empty list. Config status is not checked.
        /// </summary>
        public async Task<Dictionary<int, List<int>>> GetCompositeMatchMapAsync(
            int orgId,
            int targetModuleId,
            int compositeModuleId,
            List<int> sourceRecordIds,
            List<int> compositeRecordIds,
            MySqlConnection conn)
        {
            var map = new Dictionary<int, List<int>>();
            // Only an empty source list returns early. The composite list must be non-empty too,
            // since its placeholders form the second IN list.
            if (sourceRecordIds == null || sourceRecordIds.Count == 0)
                return map;

            var srcParams = new List<string>();
            for (int i = 0; i < sourceRecordIds.Count; i++) srcParams.Add("@SrcId" + i);

            var cmpParams = new List<string>();
            for (int i = 0; i < compositeRecordIds.Count; i++) cmpParams.Add("@CmpId" + i);

            string sql = $@"
                SELECT mra.source_record_id, mra.target_record_id
                FROM module_record_associations mra
                WHERE mra.organisation_id = @OrgId
                  AND mra.source_module_id = @TargetModuleId
                  AND mra.target_module_id = @CompositeModuleId
                  AND mra.source_record_id IN ({string.Join(",", srcParams)})
                  AND mra.target_record_id IN ({string.Join(",", cmpParams)})
                  AND mra.status = @Status;";

            using (var cmd = new MySqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@OrgId", orgId);
                cmd.Parameters.AddWithValue("@TargetModuleId", targetModuleId);
                cmd.Parameters.AddWithValue("@CompositeModuleId", compositeModuleId);
                for (int i = 0; i < sourceRecordIds.Count; i++)
                    cmd.Parameters.AddWithValue(srcParams[i], sourceRecordIds[i]);
                for (int i = 0; i < compositeRecordIds.Count; i++)
                    cmd.Parameters.AddWithValue(cmpParams[i], compositeRecordIds[i]);
                cmd.Parameters.AddWithValue("@Status", (int)RecordStatus.Active);

                var reader = (MySqlDataReader)await cmd.ExecuteReaderAsync().ConfigureAwait(false);
                using (reader)
                {
                    while (await reader.ReadAsync().ConfigureAwait(false))
                    {
                        int src = reader.GetInt32("source_record_id");
                        int tgt = reader.GetInt32("target_record_id");

                        // Example: rows (10,3), (10,3), (10,4) and (11,3) give {10: [3, 4], 11:
                        // [3]}; the Contains check drops the repeated pair.
                        if (!map.ContainsKey(src))
                            map[src] = new List<int>();
                        if (!map[src].Contains(tgt))
                            map[src].Add(tgt);
                    }
                }
            }
            return map;
        }
        /// <summary>
        /// Pages records of the target table whose checks JSON holds a module-association check
        /// pointing at any of the given composite records; module_record_associations is not read.
        /// With a usable cursor it returns the records on either side of the cursor record. Without
        /// one it returns a total count plus the first-N and last-N records.
        /// </summary>
        public async Task<AssociationHistoryPage> FetchByChecksJsonFirstLastAsync(
            int orgId,
            int compositeModuleId,
            List<int> compositeRecordIds,
            int pageLimit,
            string targetTableName,
            string checksTable,
            string checksIdColumn,
            DateTime? from,
            DateTime? to,
            int? site,
            int? categoryId,
            int? cursorRecordId,
            MySqlConnection conn)
        {
            var page = new AssociationHistoryPage();

            if (compositeRecordIds == null || compositeRecordIds.Count == 0)
                return page;

            bool hasCreatedOn = await ColumnExistsAsync(
                targetTableName, "created_on", conn);
            bool hasCategoryId = categoryId != null && await ColumnExistsAsync(
                targetTableName, "category_id", conn);
            bool hasSiteId = site != null && await ColumnExistsAsync(
                targetTableName, "site_id", conn);

            // Cursor mode needs created_on to order on. When the column is missing, a cursor is
            // ignored and the no-cursor path runs.
            bool cursorPaging = cursorRecordId.HasValue && hasCreatedOn;

            var cmpParams = new List<string>();
            for (int i = 0; i < compositeRecordIds.Count; i++)
                cmpParams.Add("@CmpId" + i);

            string inClause = string.Join(",", cmpParams);

            // The JSON_TABLE query below reads the JSON from the fixed column ic.checks, joined
            // through checksIdColumn. It keeps a check only when its Type is 'module-association',
            // its targetModuleId equals the composite module and its Value is one of the composite
            // ids. A record with two matching checks yields two rows, which is why every query
            // below uses DISTINCT.
            var sb = new StringBuilder();
            if (hasCategoryId)
                sb.Append(" AND inv.category_id = @CategoryId");
            if (hasCreatedOn && from != null)
                sb.Append(" AND inv.created_on >= @From");
            // The upper bound is exclusive and lies one day past @To. A @To at midnight therefore
            // takes in the whole of that day, and a @To with a time of day reaches that far into
            // the next day.
            if (hasCreatedOn && to != null)
                sb.Append(" AND inv.created_on < DATE_ADD(@To, INTERVAL 1 DAY)");
            if (hasSiteId)
                sb.Append(" AND inv.site_id = @Site");

            // Every check in the record's checks JSON is expanded into a row,
            // so module-association values can be matched directly in SQL.
            string baseWhere = $@"
                FROM {targetTableName} inv
                JOIN {checksTable} ic ON ic.{checksIdColumn} = inv.id AND ic.status = @Status
                CROSS JOIN JSON_TABLE(
                  ic.checks,
                  '$.Sections[*].Checks[*]' COLUMNS (
                    check_type       VARCHAR(100) PATH '$.Type',
                    target_module_id INT          PATH '$.CheckConfiguration.ModuleAssociationConfiguration.targetModuleId',
                    check_value      INT          PATH '$.Value'
                  )
                ) AS jt
                WHERE inv.organisation_id = @OrgId
                  AND inv.status = @Status
                  AND jt.check_type = 'module-association'
                  AND jt.target_module_id = @CompositeModuleId
                  AND jt.check_value IN ({inClause}){sb}";

            // A local function, so the count, page and cursor queries bind the same base
            // parameters; it must add exactly the placeholders in baseWhere. @Status is used for
            // both the checks row and the target record.
            void BindBase(MySqlCommand cmd)
            {
                cmd.Parameters.AddWithValue("@OrgId", orgId);
                cmd.Parameters.AddWithValue("@CompositeModuleId", compositeModuleId);
                cmd.Parameters.AddWithValue("@Status", (int)RecordStatus.Active);
                for (int i = 0; i < compositeRecordIds.Count; i++)
                    cmd.Parameters.AddWithValue(cmpParams[i], compositeRecordIds[i]);
                if (hasCategoryId)
                    cmd.Parameters.AddWithValue("@CategoryId", categoryId.Value);
                if (hasCreatedOn && from != null)
                    cmd.Parameters.AddWithValue("@From", from.Value);
                if (hasCreatedOn && to != null)
                    cmd.Parameters.AddWithValue("@To", to.Value);
                if (hasSiteId)
                    cmd.Parameters.AddWithValue("@Site", site.Value);
            }

            if (cursorPaging)
            {
                // Records with equal created_on cannot be separated by the
                // date alone, so read the cursor's own timestamp and split
                // on (created_on, id).
                string pivotSql = $@"SELECT created_on FROM {targetTableName} WHERE id = @CursorId AND organisation_id = @OrgId LIMIT 1;";

                // The pivot is read without the base filters, so the cursor record need not match
                // them itself. If the cursor record is not found in this organisation, an empty
                // page is returned.
                DateTime pivotDate;
                using (var cmd = new MySqlCommand(pivotSql, conn))
                {
                    cmd.Parameters.AddWithValue("@CursorId", cursorRecordId.Value);
                    cmd.Parameters.AddWithValue("@OrgId", orgId);
                    var v = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
                    if (v == null || v == DBNull.Value)
                        return page;
                    pivotDate = Convert.ToDateTime(v);
                }

                // Records before the cursor go to FirstRecordIds (newest
                // first), records after it to LastRecordIds (oldest first).
                string lastWhere = baseWhere
                    + " AND (inv.created_on < @PivotDate"
                    + " OR (inv.created_on = @PivotDate AND inv.id < @CursorId))";
                // Example: records 40, 50 and 60 share the cursor's created_on and the cursor is
                // 50. Record 40 lands in FirstRecordIds and 60 in LastRecordIds; the cursor record
                // itself is in neither list.
                string firstQuery = "SELECT DISTINCT inv.id AS record_id, inv.created_on " + lastWhere
                    + " ORDER BY inv.created_on DESC, inv.id DESC LIMIT @Limit;";

                string nextWhere = baseWhere
                    + " AND (inv.created_on > @PivotDate"
                    + " OR (inv.created_on = @PivotDate AND inv.id > @CursorId))";
                string nextQuery = "SELECT DISTINCT inv.id AS record_id, inv.created_on " + nextWhere
                    + " ORDER BY inv.created_on ASC, inv.id ASC LIMIT @Limit;";

                using (var cmd = new MySqlCommand(firstQuery, conn))
                {
                    BindBase(cmd);
                    cmd.Parameters.AddWithValue("@PivotDate", pivotDate);
                    cmd.Parameters.AddWithValue("@CursorId", cursorRecordId.Value);
                    cmd.Parameters.AddWithValue("@Limit", pageLimit);
                    using (var reader = (MySqlDataReader)await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    {
                        while (await reader.ReadAsync().ConfigureAwait(false))
                            page.FirstRecordIds.Add(reader.GetInt32("record_id"));
                    }
                }
                using (var cmd = new MySqlCommand(nextQuery, conn))
                {
                    BindBase(cmd);
                    cmd.Parameters.AddWithValue("@PivotDate", pivotDate);
                    cmd.Parameters.AddWithValue("@CursorId", cursorRecordId.Value);
                    cmd.Parameters.AddWithValue("@Limit", pageLimit);
                    using (var reader = (MySqlDataReader)await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                    {
                        while (await reader.ReadAsync().ConfigureAwait(false))
                            page.LastRecordIds.Add(reader.GetInt32("record_id"));
                    }
                }

                // Cursor mode runs no count query, so TotalCount keeps its initial value.
                return page;
            }

            // No cursor: total count plus the first-N and last-N record ids.
            string countSql = "SELECT COUNT(DISTINCT inv.id) " + baseWhere + ";";

            // inv.created_on is selected alongside the id so the DISTINCT result can be ordered by
            // it. mra.id is not available here, so inv.id breaks ties.
            string forwardQuery = "SELECT DISTINCT inv.id AS record_id "
                + (hasCreatedOn ? ", inv.created_on " : "") + baseWhere
                + (hasCreatedOn
                    ? " ORDER BY inv.created_on ASC, inv.id ASC"
                    : " ORDER BY inv.id ASC")
                + " LIMIT @Limit;";

            string lastQuery = "SELECT DISTINCT inv.id AS record_id "
                + (hasCreatedOn ? ", inv.created_on " : "") + baseWhere
                + (hasCreatedOn
                    ? " ORDER BY inv.created_on DESC, inv.id DESC"
                    : " ORDER BY inv.id DESC")
                + " LIMIT @Limit;";

            using (var cmd = new MySqlCommand(countSql, conn))
            {
                BindBase(cmd);
                var result = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
                page.TotalCount = result == null || result == DBNull.Value
                    ? 0 : Convert.ToInt32(result);
            }

            // A zero count skips both page queries.
            if (page.TotalCount == 0) return page;

            using (var cmd = new MySqlCommand(forwardQuery, conn))
            {
                BindBase(cmd);
                cmd.Parameters.AddWithValue("@Limit", pageLimit);
                using (var reader = (MySqlDataReader)await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    while (await reader.ReadAsync().ConfigureAwait(false))
                        page.FirstRecordIds.Add(reader.GetInt32("record_id"));
                }
            }

            using (var cmd = new MySqlCommand(lastQuery, conn))
            {
                BindBase(cmd);
                cmd.Parameters.AddWithValue("@Limit", pageLimit);
                using (var reader = (MySqlDataReader)await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    while (await reader.ReadAsync().ConfigureAwait(false))
                        page.LastRecordIds.Add(reader.GetInt32("record_id"));
                }
            }

            return page;
        }
        /// <summary>
        /// Looks up, in the current schema's key metadata, which table the checks table's id column
        /// references as a foreign key. It returns null when that column has none. With several,
        /// LIMIT 1 without ORDER BY returns any one.
        /// </summary>
        public async Task<string?> GetReferencedTableAsync(
        string checksTable,
        string checksIdColumn,
        MySqlConnection conn)
        {
            const string sql = @"
                SELECT REFERENCED_TABLE_NAME
                FROM information_schema.KEY_COLUMN_USAGE
                WHERE TABLE_SCHEMA = DATABASE()
                  AND TABLE_NAME = @ChecksTable
                  AND COLUMN_NAME = @ChecksIdColumn
                  AND REFERENCED_TABLE_NAME IS NOT NULL
                LIMIT 1;";

            using (var cmd = new MySqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@ChecksTable", checksTable);
                cmd.Parameters.AddWithValue("@ChecksIdColumn", checksIdColumn);

                var result = await cmd.ExecuteScalarAsync()
                                      .ConfigureAwait(false);

                return result == null || result == DBNull.Value
                       ? null
                       : result.ToString();
            }
        }
        /// <summary>
        /// Returns whether the column exists on the table in the current database. The query
        /// methods use it to adapt their SQL to tables that lack created_on, site_id, category_id,
        /// uid or a status column. Nothing is cached, so each probe costs one round trip on every
        /// call.
        /// </summary>
        private static async Task<bool> ColumnExistsAsync(
            string tableName,
            string columnName,
            MySqlConnection conn)
        {
            // Parameterised lookup in information_schema.
            const string sql = @"
                SELECT 1 FROM information_schema.columns
                WHERE table_schema = DATABASE()
                  AND table_name = @Table
                  AND column_name = @Column
                LIMIT 1;";

            using (var cmd = new MySqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@Table", tableName);
                cmd.Parameters.AddWithValue("@Column", columnName);

                var result = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
                return result != null && result != DBNull.Value;
            }
        }
        /// <summary>
        /// True when the organisation has at least one active config for the module pair, whatever
        /// its category, section or check.
        /// </summary>
        public async Task<bool> IsAssociationPairAllowedAsync(int orgId, int sourceModuleId, int targetModuleId, MySqlConnection conn)
        {
            const string sql = @"
                SELECT 1
                FROM org_module_association_configs
                WHERE organisation_id = @OrgId
                  AND source_module_id = @SourceModuleId
                  AND target_module_id = @TargetModuleId
                  AND status = @Status
                LIMIT 1;";

            using (var cmd = new MySqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@OrgId", orgId);
                cmd.Parameters.AddWithValue("@SourceModuleId", sourceModuleId);
                cmd.Parameters.AddWithValue("@TargetModuleId", targetModuleId);
                cmd.Parameters.AddWithValue("@Status", (int)RecordStatus.Active);

                var result = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
                return result != null && result != DBNull.Value;
            }
        }
        /// <summary>
        /// Single-module version of GetAllActiveModuleTableConfigsAsync: one active row for the
        /// module, or null. Unlike GetChecksTableConfigByModuleAsync, it fills the table and name
        /// columns and leaves the checks fields unset.
        /// </summary>
        public async Task<ModuleTableConfigDbo?> GetModuleTableConfigAsync(
            int mimetoModuleId,
            MySqlConnection conn)
        {
            const string sql = @"
                SELECT id, mimeto_module_id, table_name, name_column,
                       module_display_name, status
                FROM module_table_configs
                WHERE mimeto_module_id = @ModuleId AND status = @Status
                LIMIT 1;";

            using (var cmd = new MySqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@ModuleId", mimetoModuleId);
                cmd.Parameters.AddWithValue("@Status", (int)RecordStatus.Active);
                var reader = (MySqlDataReader)await cmd.ExecuteReaderAsync()
                                     .ConfigureAwait(false);
                using (reader)
                {
                    if (await reader.ReadAsync().ConfigureAwait(false))
                    {
                        return new ModuleTableConfigDbo
                        {
                            Id = reader.GetInt32("id"),
                            MimetoModuleId = reader.GetInt32("mimeto_module_id"),
                            TableName = reader.GetString("table_name"),
                            NameColumn = reader.GetString("name_column"),
                            ModuleDisplayName = reader.GetString("module_display_name"),
                            Status = reader.GetInt32("status"),
                        };
                    }
                }
            }
            return null;
        }
        // =============================================
        // 12. FETCH ASSOCIATION HISTORY (PAGED)
        // Returns TargetRecordIds from the requested
        // page plus TotalCount for the full matching set.
        // =============================================
        public async Task<AssociationHistoryPage> FetchAssociationHistoryPagedAsync(
            int orgId,
            int sourceModuleId,
            int sourceRecordId,
            int targetModuleId,
            int pageNumber,
            int pageLimit,
            string targetTableName,
            MySqlConnection conn)
        {
            var page = new AssociationHistoryPage();
            // Pages are 1-based: page 3 with pageLimit 20 gives offset 40, so rows 41 to 60 are
            // returned.
            int offset = (pageNumber - 1) * pageLimit;

            // The inner join on the target table keeps only links whose
            // target record still exists.
            string countSql = $@"
                SELECT COUNT(*)
                FROM module_record_associations mra
                INNER JOIN org_module_association_configs omac
                    ON omac.id = mra.association_config_id
                INNER JOIN {targetTableName} tgt ON tgt.id = mra.target_record_id
                WHERE mra.organisation_id = @OrgId
                  AND mra.source_module_id = @SourceModuleId
                  AND mra.source_record_id = @SourceRecordId
                  AND mra.target_module_id = @TargetModuleId
                  AND mra.status = @Status
                  AND omac.status = @Status;";

            // Ordered by when the association row was created, newest first, with mra.id breaking
            // ties. The first/last history orders by the target's created_on instead. This method
            // also takes a single source record and has no date or site filters.
            string pageQuery = $@"
                SELECT mra.target_record_id
                FROM module_record_associations mra
                INNER JOIN org_module_association_configs omac
                    ON omac.id = mra.association_config_id
                INNER JOIN {targetTableName} tgt ON tgt.id = mra.target_record_id
                WHERE mra.organisation_id = @OrgId
                  AND mra.source_module_id = @SourceModuleId
                  AND mra.source_record_id = @SourceRecordId
                  AND mra.target_module_id = @TargetModuleId
                  AND mra.status = @Status
                  AND omac.status = @Status
                ORDER BY mra.created_on DESC, mra.id DESC
                LIMIT @Offset, @Limit;";

            using (var cmd = new MySqlCommand(countSql, conn))
            {
                cmd.Parameters.AddWithValue("@OrgId", orgId);
                cmd.Parameters.AddWithValue("@SourceModuleId", sourceModuleId);
                cmd.Parameters.AddWithValue("@SourceRecordId", sourceRecordId);
                cmd.Parameters.AddWithValue("@TargetModuleId", targetModuleId);
                cmd.Parameters.AddWithValue("@Status", (int)RecordStatus.Active);

                var result = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
                page.TotalCount = result == null || result == DBNull.Value
                    ? 0
                    : Convert.ToInt32(result);
            }

            // A zero count skips the page query. A page past the end still runs and returns no
            // ids, while TotalCount holds the full count.
            if (page.TotalCount == 0)
                return page;

            using (var cmd = new MySqlCommand(pageQuery, conn))
            {
                cmd.Parameters.AddWithValue("@OrgId", orgId);
                cmd.Parameters.AddWithValue("@SourceModuleId", sourceModuleId);
                cmd.Parameters.AddWithValue("@SourceRecordId", sourceRecordId);
                cmd.Parameters.AddWithValue("@TargetModuleId", targetModuleId);
                cmd.Parameters.AddWithValue("@Status", (int)RecordStatus.Active);
                cmd.Parameters.AddWithValue("@Offset", offset);
                cmd.Parameters.AddWithValue("@Limit", pageLimit);

                using (var reader = (MySqlDataReader)await cmd.ExecuteReaderAsync().ConfigureAwait(false))
                {
                    while (await reader.ReadAsync().ConfigureAwait(false))
                        page.TargetRecordIds.Add(reader.GetInt32("target_record_id"));
                }
            }

            return page;
        }

        // =============================================
        // 13. FETCH TARGET RECORDS WITH LIVE DATA
        // uid/name/created_on/status are resolved FROM
        // the target module's own table through the
        // module_table_configs column map. The uid,
        // created_on and status columns are probed per
        // table — a missing column reads as null.
        // =============================================
        public async Task<List<TargetRecordRow>> FetchTargetRecordsAsync(
            ModuleTableConfigDbo cfg,
            List<int> targetRecordIds,
            MySqlConnection conn)
        {
            var rows = new List<TargetRecordRow>();

            if (targetRecordIds == null || targetRecordIds.Count == 0)
                return rows;

            // uid and created_on are probed on the configured table. The config's name column is
            // used as given, without a probe.
            bool hasUidColumn = await ColumnExistsAsync(
                cfg.TableName, "uid", conn);
            bool hasCreatedOnColumn = await ColumnExistsAsync(
                cfg.TableName, "created_on", conn);

            string statusCol;
            // The status column name comes from ModuleAssociationConstants.STATUS_COLUMN_MAP,
            // keyed by table name. It is used only when the table has an entry, the entry is not
            // blank and the column exists. The && chain stops before the probe when there is no
            // usable entry.
            bool hasStatusColumn =
                ModuleAssociationConstants.STATUS_COLUMN_MAP.TryGetValue(
                    cfg.TableName, out statusCol)
                && !string.IsNullOrWhiteSpace(statusCol)
                && await ColumnExistsAsync(cfg.TableName, statusCol, conn);

            var paramNames = new List<string>();
            for (int i = 0; i < targetRecordIds.Count; i++)
                paramNames.Add("@Id" + i);

            string inClause = string.Join(",", paramNames);

            // Missing columns are selected as a literal NULL under the same alias, so the reader
            // below finds Uid, CreatedOn and Status in every case and maps them to null.
            // statusCol2 is separate because statusCol is null when the table has no map entry.
            string uidCol      = hasUidColumn ? "uid" : "NULL";
            string createdOnCol = hasCreatedOnColumn ? "created_on" : "NULL";
            string statusCol2   = hasStatusColumn ? statusCol : "NULL";

            string sql = $@"
                SELECT id AS RecordId,
                       {uidCol} AS Uid,
                       {cfg.NameColumn} AS Name,
                       {createdOnCol} AS CreatedOn,
                       {statusCol2} AS Status
                FROM {cfg.TableName}
                WHERE id IN ({inClause});";

            using (var cmd = new MySqlCommand(sql, conn))
            {
                for (int i = 0; i < targetRecordIds.Count; i++)
                    cmd.Parameters.AddWithValue(paramNames[i], targetRecordIds[i]);

                var reader = (MySqlDataReader)await cmd.ExecuteReaderAsync()
                                     .ConfigureAwait(false);
                using (reader)
                {
                    while (await reader.ReadAsync()
                                       .ConfigureAwait(false))
                    {
                        // Rows come back in whatever order MySQL returns, not in the order of
                        // targetRecordIds. Ids with no row are simply absent.
                        rows.Add(new TargetRecordRow
                        {
                            RecordId = reader.GetInt32("RecordId"),
                            Uid = reader.IsDBNull(reader.GetOrdinal("Uid"))
                                          ? null
                                          : reader.GetString("Uid"),
                            Name = reader.IsDBNull(reader.GetOrdinal("Name"))
                                          ? null
                                          : reader.GetString("Name"),
                            CreatedOn = reader.IsDBNull(
                                                reader.GetOrdinal("CreatedOn"))
                                          ? (DateTime?)null
                                          : reader.GetDateTime("CreatedOn"),
                            Status = reader.IsDBNull(
                                                reader.GetOrdinal("Status"))
                                          ? null
                                          : reader.GetString("Status"),
                        });
                    }
                }
            }

            return rows;
        }

        // =============================================
        // 14. UPDATE SOURCE CHECKS JSON
        // Writes back updated checks JSON using
        // checks_table + checks_id_column from
        // module_table_configs (M1) — NOT the
        // caller's table name.
        // =============================================
        public static async Task UpdateSourceChecksJsonAsync(
            string checksTable,
            string checksIdColumn,
            string checksJsonColumn,
            int recordId,
            int orgId,
            string updatedJson,
            int modifiedBy,
            MySqlConnection conn)
        {
            // Takes the same table and column arguments as GetSourceChecksJsonAsync. Only the row
            // whose checksIdColumn and organisation match is updated, and modified_by and
            // modified_on on the checks table change with it. No row count is returned and no
            // transaction is attached, so an unmatched record id changes nothing and raises no
            // error.
            string sql = $@"UPDATE {checksTable} SET {checksJsonColumn} = @UpdatedJson, modified_by = @ModifiedBy, modified_on = NOW()
                  WHERE {checksIdColumn} = @RecordId AND organisation_id = @OrgId;";

            using (var cmd = new MySqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@UpdatedJson", updatedJson);
                cmd.Parameters.AddWithValue("@ModifiedBy", modifiedBy);
                cmd.Parameters.AddWithValue("@RecordId", recordId);
                cmd.Parameters.AddWithValue("@OrgId", orgId);
                await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
            }
        }
    }
}

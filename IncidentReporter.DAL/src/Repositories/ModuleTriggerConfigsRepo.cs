/*
 * Persists organisation trigger configurations with Dapper on MySQL: each config row says what
 * happens in a target module when a source module raises an event, and has child field mappings
 * and status mappings. Read-only lookups run through the base class's ExecuteQueryAsync, which
 * supplies the connection. Write methods and a few context lookups take the caller's connection
 * and transaction, so a save can read existing config ids, insert or update configs, soft-delete
 * or replace their mappings, and soft-delete leftovers as one unit. Across these tables, status 1
 * marks live rows and soft deletes set it to 0. Three private helpers normalise the action type
 * and turn transition and condition lists into JSON before insert and update.
 */
using Dapper;
using IncidentReporter.DAL.Models.DTOs.TriggerConfigs;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// Every query filters on status 1 unless it is looking for all rows, so soft-deleted configs
    /// and mappings stay in the tables but stop taking effect.
    /// </summary>
    public class ModuleTriggerConfigsRepo : BaseRepo
    {
        /// <summary>
        /// Both constructors only pass their argument to BaseRepo; which one is used decides what
        /// connection ExecuteQueryAsync hands to the lambdas below.
        /// </summary>
        public ModuleTriggerConfigsRepo(string connectionString) : base(connectionString) { }

        public ModuleTriggerConfigsRepo(MySqlConnection conn) : base(conn) { }

        /// <summary>
        /// Returns true when at least one active config exists for the organisation, source module
        /// and event. A config whose source_module_type_id is NULL matches any category. When
        /// sourceModuleTypeId is null, only those NULL-type configs match, because comparing a
        /// column to NULL with = is never true.
        /// </summary>
        public async Task<bool> HasActiveTriggerConfigAsync(
            int organisationId,
            int sourceModuleId,
            string triggerEvent,
            int? sourceModuleTypeId)
        {
            return await ExecuteQueryAsync(async (connection) =>
            {
                // SELECT 1 with LIMIT 1 yields either the value 1 or no row;
                // QueryFirstOrDefaultAsync<int?> turns the no-row case into null, so HasValue is
                // the existence test.
                var _ = await connection.QueryFirstOrDefaultAsync<int?>(
                    @"
                SELECT 1
                FROM org_module_trigger_configs
                WHERE organisation_id = @OrganisationId
                  AND source_module_id = @SourceModuleId
                  AND trigger_event = @TriggerEvent
                  AND (source_module_type_id IS NULL OR source_module_type_id = @SourceModuleTypeId)
                  AND status = 1
                LIMIT 1;",
                    new
                    {
                        OrganisationId = organisationId,
                        SourceModuleId = sourceModuleId,
                        TriggerEvent = triggerEvent,
                        SourceModuleTypeId = sourceModuleTypeId
                    }).ConfigureAwait(false);

                return _.HasValue;
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Same test as HasActiveTriggerConfigAsync, narrowed to configs that point at
        /// targetModuleId. For example, with one active config from module 4 to module 9, asking
        /// about target 9 gives true and asking about target 11 gives false.
        /// </summary>
        public async Task<bool> HasActiveTriggerConfigForTargetAsync(
            int organisationId,
            int sourceModuleId,
            string triggerEvent,
            int? sourceModuleTypeId,
            int targetModuleId)
        {
            return await ExecuteQueryAsync(async (connection) =>
            {
                // Status is passed as a parameter here, while the previous query has the literal 1
                // in its SQL; both match only active configs.
                var _ = await connection.QueryFirstOrDefaultAsync<int?>(
                    @"
                SELECT 1
                FROM org_module_trigger_configs
                WHERE organisation_id = @OrganisationId
                  AND source_module_id = @SourceModuleId
                  AND trigger_event = @TriggerEvent
                  AND (source_module_type_id IS NULL OR source_module_type_id = @SourceModuleTypeId)
                  AND target_module_id = @TargetModuleId
                  AND status = @Status
                LIMIT 1;",
                    new
                    {
                        OrganisationId = organisationId,
                        SourceModuleId = sourceModuleId,
                        TriggerEvent = triggerEvent,
                        SourceModuleTypeId = sourceModuleTypeId,
                        TargetModuleId = targetModuleId,
                        Status = 1
                    }).ConfigureAwait(false);

                return _.HasValue;
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns one flat row per active config and active mapping pair. A config without active
        /// mappings still gives one row, with every mapping column NULL, because of the LEFT JOIN.
        /// Sorting by c.id then m.id keeps each config's rows together. For example, config 5 with
        /// mappings 10 and 12 and config 8 with none give (5,10), (5,12), (8,NULL).
        /// </summary>
        public async Task<List<TriggerConfigFlatRowDto>> GetTriggerConfigsWithMappingsAsync(
            int orgId,
            int moduleId,
            int? categoryId,
            string triggerEvent)
        {
            return await ExecuteQueryAsync(async (connection) =>
            {
                // A null triggerEvent disables the event filter. The category match uses MySQL's
                // null-safe <=>, so a null categoryId selects only configs with a NULL
                // source_module_type_id, and a value selects only that exact type; NULL-type
                // configs do not act as wildcards here.
                var rows = await connection.QueryAsync<TriggerConfigFlatRowDto>(
                    @"
                SELECT
                    c.id                       AS ConfigId,
                    c.name                     AS Name,
                    c.status                   AS Status,
                    c.trigger_event            AS TriggerEvent,
                    c.action_type              AS ActionType,
                    c.trigger_from_status_id   AS TriggerFromStatusId,
                    c.trigger_to_status_id     AS TriggerToStatusId,
                    c.condition_section_id     AS ConditionSectionId,
                    c.condition_check_id       AS ConditionCheckId,
                    c.condition_operator       AS ConditionOperator,
                    c.condition_value          AS ConditionValue,
                    c.target_module_id         AS TargetModuleId,
                    c.target_module_type_id    AS TargetModuleTypeId,
                    c.enable_reverse_association AS EnableReverseAssociation,
                    c.reverse_section_id       AS ReverseSectionId,
                    c.reverse_check_id         AS ReverseCheckId,
                    m.id                       AS MappingId,
                    m.source_type              AS SourceType,
                    m.source_db_column         AS SourceDbColumn,
                    m.source_section_id        AS SourceSectionId,
                    m.source_check_id          AS SourceCheckId,
                    m.source_static_value      AS SourceStaticValue,
                    m.target_type              AS TargetType,
                    m.target_db_column         AS TargetDbColumn,
                    m.target_section_id        AS TargetSectionId,
                    m.target_check_id          AS TargetCheckId
                FROM org_module_trigger_configs c
                LEFT JOIN org_module_trigger_field_mappings m
                    ON m.trigger_config_id = c.id AND m.status = 1
                WHERE c.organisation_id      = @OrgId
                  AND c.source_module_id     = @ModuleId
                  AND (@TriggerEvent IS NULL OR c.trigger_event = @TriggerEvent)
                  AND c.source_module_type_id <=> @CategoryId
                  AND c.status              = 1
                ORDER BY c.id, m.id;",
                    new { OrgId = orgId, ModuleId = moduleId, TriggerEvent = triggerEvent, CategoryId = categoryId }).ConfigureAwait(false);

                // The status = 1 test on mappings sits in the join condition and not in WHERE, so
                // a config whose mappings are all inactive still shows up with a NULL mapping.
                return rows.ToList();
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns the ids of every config in the context, active or soft-deleted, read inside the
        /// caller's transaction. The context is organisation, module, exact event and null-safe
        /// category. A HashSet gives fast membership checks against incoming ids.
        /// </summary>
        public async Task<HashSet<int>> GetAllConfigIdsByContextAsync(
            int orgId,
            int moduleId,
            int? categoryId,
            string triggerEvent,
            MySqlConnection conn,
            MySqlTransaction tx)
        {
            // triggerEvent is compared with =, so passing null here matches no rows, unlike the
            // optional event filter in GetTriggerConfigsWithMappingsAsync.
            var ids = await conn.QueryAsync<int>(
                @"
                SELECT id
                FROM org_module_trigger_configs
                WHERE organisation_id      = @OrgId
                  AND source_module_id     = @ModuleId
                  AND trigger_event        = @TriggerEvent
                  AND source_module_type_id <=> @CategoryId;",
                new { OrgId = orgId, ModuleId = moduleId, TriggerEvent = triggerEvent, CategoryId = categoryId },
                transaction: tx).ConfigureAwait(false);

            return new HashSet<int>(ids);
        }

        /// <summary>
        /// Same context filter as GetAllConfigIdsByContextAsync, limited to status 1, and returned
        /// as a list in the order the database yields.
        /// </summary>
        public async Task<List<int>> GetActiveConfigIdsByContextAsync(
            int orgId,
            int moduleId,
            int? categoryId,
            string triggerEvent,
            MySqlConnection conn,
            MySqlTransaction tx)
        {
            var ids = await conn.QueryAsync<int>(
                @"
                SELECT id
                FROM org_module_trigger_configs
                WHERE organisation_id      = @OrgId
                  AND source_module_id     = @ModuleId
                  AND trigger_event        = @TriggerEvent
                  AND source_module_type_id <=> @CategoryId
                  AND status              = 1;",
                new { OrgId = orgId, ModuleId = moduleId, TriggerEvent = triggerEvent, CategoryId = categoryId },
                transaction: tx).ConfigureAwait(false);

            return ids.ToList();
        }

        /// <summary>
        /// Looks up the physical table name for a module from module_table_configs. Returns null
        /// when no active row exists; if several rows match, LIMIT 1 returns one of them without a
        /// defined order.
        /// </summary>
        public async Task<string> GetModuleTableNameAsync(int moduleId)
        {
            return await ExecuteQueryAsync(async (connection) =>
            {
                // QueryFirstOrDefaultAsync<string> returns null for an empty result, and the
                // method passes that null on to the caller.
                return await connection.QueryFirstOrDefaultAsync<string>(
                    @"
                SELECT table_name
                FROM module_table_configs
                WHERE mimeto_module_id = @ModuleId
                  AND status = 1
                LIMIT 1;",
                    new { ModuleId = moduleId }).ConfigureAwait(false);
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Lists the columns of a table in the schema of the current connection, in declared order.
        /// An unknown table name gives an empty list, not an error.
        /// </summary>
        public async Task<List<string>> GetColumnsByTableNameAsync(string tableName)
        {
            return await ExecuteQueryAsync(async (connection) =>
            {
                // DATABASE() limits the lookup to the connected schema, so a table of the same
                // name in another schema on the server is not mixed in.
                var columns = await connection.QueryAsync<string>(
                    @"
                SELECT COLUMN_NAME
                FROM INFORMATION_SCHEMA.COLUMNS
                WHERE TABLE_NAME   = @TableName
                  AND TABLE_SCHEMA = DATABASE()
                ORDER BY ORDINAL_POSITION;",
                    new { TableName = tableName }).ConfigureAwait(false);

                return columns.ToList();
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Reads a comma-separated list of module ids allowed as targets for a source module, then
        /// returns the matching active modules sorted by name. Returns an empty list when there is
        /// no mapping row, the list is blank, or no entry parses to a positive id.
        /// </summary>
        public async Task<List<TargetModuleDto>> GetAllowedTargetModulesAsync(int orgId, int sourceModuleId)
        {
            return await ExecuteQueryAsync(async (connection) =>
            {
                const string sql = @"
                SELECT target_module_ids
                FROM org_module_trigger_target_mappings
                WHERE organisation_id = @OrgId
                  AND source_module_id = @SourceModuleId
                  AND status = 1
                LIMIT 1;";

                // Only the first active mapping row is read; the ids live in one text column and
                // not in child rows.
                var targetModuleIdsCsv = await connection.QueryFirstOrDefaultAsync<string>(
                    sql,
                    new { OrgId = orgId, SourceModuleId = sourceModuleId }).ConfigureAwait(false);

                // Null, empty and whitespace-only values all end here, before any parsing.
                if (string.IsNullOrWhiteSpace(targetModuleIdsCsv))
                {
                    return new List<TargetModuleDto>();
                }

                // Parses tolerantly. For example, " 3, ,x,7,0" splits into " 3", " ", "x", "7",
                // "0"; after trimming and TryParse these become 3, 0, 0, 7, 0, and the positive
                // filter leaves [3, 7]. Duplicates are kept, which only repeats a value inside the
                // IN list.
                var ids = targetModuleIdsCsv
                    .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => int.TryParse(s.Trim(), out var id) ? id : 0)
                    .Where(id => id > 0)
                    .ToList();

                // This return keeps the second query from running with an empty id list.
                if (!ids.Any())
                {
                    return new List<TargetModuleDto>();
                }

                // Dapper expands the IN @Ids list into one parameter per id. Ids whose module is
                // missing or inactive simply drop out, so the result can be shorter than ids.
                return (await connection.QueryAsync<TargetModuleDto>(
                    @"
                    SELECT id AS ModuleId, name AS ModuleName
                    FROM mimeto_modules
                    WHERE id IN @Ids AND status = 1
                    ORDER BY name;",
                    new { Ids = ids }).ConfigureAwait(false)).ToList();
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Inserts a config for the given context and returns the new auto-increment id. The caller
        /// must pass its own connection and transaction. The transitions JSON goes into
        /// trigger_from_status_id and the conditions JSON into condition_check_id, while
        /// trigger_to_status_id, condition_section_id, condition_operator and condition_value are
        /// always written as NULL.
        /// </summary>
        public async Task<int> InsertTriggerConfigAsync(
            int orgId,
            int moduleId,
            int? categoryId,
            string triggerEvent,
            SyncTriggerItemDto item,
            int userId,
            DateTime utcNow,
            MySqlConnection conn,
            MySqlTransaction tx)
        {
            // INSERT and SELECT LAST_INSERT_ID() are sent as one command on the same connection,
            // and ExecuteScalarAsync reads the first column of the first row, which is the id the
            // insert just generated.
            var newId = await conn.ExecuteScalarAsync<int>(
                @"
                INSERT INTO org_module_trigger_configs
                    (organisation_id, `name`, source_module_id, source_module_type_id,
                     trigger_event, action_type, trigger_from_status_id, trigger_to_status_id,
                     condition_section_id, condition_check_id, condition_operator, condition_value,
                     target_module_id, target_module_type_id,
                     enable_reverse_association, reverse_section_id, reverse_check_id,
                     status, created_by, modified_by, created_on, modified_on)
                VALUES
                    (@OrgId, @Name, @ModuleId, @CategoryId,
                     @TriggerEvent, @ActionType, @TriggerFromStatusId, @TriggerToStatusId,
                     @ConditionSectionId, @ConditionCheckId, @ConditionOperator, @ConditionValue,
                     @TargetModuleId, @TargetModuleTypeId,
                     @EnableReverseAssociation, @ReverseSectionId, @ReverseCheckId,
                     @Status, @UserId, @UserId, @UtcNow, @UtcNow);
                SELECT LAST_INSERT_ID();",
                new
                {
                    OrgId = orgId,
                    Name = item.Name,
                    ModuleId = moduleId,
                    CategoryId = categoryId,
                    TriggerEvent = triggerEvent,
                    ActionType = ResolveActionType(item),
                    TriggerFromStatusId = SerializeTransitions(item),
                    TriggerToStatusId   = (string)null,
                    ConditionSectionId  = (int?)null,
                    ConditionCheckId    = SerializeConditions(item),
                    ConditionOperator   = (string)null,
                    ConditionValue      = (string)null,
                    TargetModuleId = item.TargetModuleId,
                    TargetModuleTypeId = item.TargetModuleTypeId,
                    EnableReverseAssociation = item.EnableReverseAssociation,
                    ReverseSectionId = item.ReverseSectionId,
                    ReverseCheckId = item.ReverseCheckId,
                    Status = item.Status,
                    UserId = userId,
                    UtcNow = utcNow
                },
                transaction: tx).ConfigureAwait(false);

            return newId;
        }

        /// <summary>
        /// Overwrites the editable fields of one config and stamps modified_by and modified_on. The
        /// context columns (organisation, source module, category, event) and the created_* stamps
        /// are never changed. Nulls and serialisation follow InsertTriggerConfigAsync, so empty
        /// transition or condition lists clear those columns.
        /// </summary>
        public async Task UpdateTriggerConfigAsync(
            int orgId,
            int configId,
            SyncTriggerItemDto item,
            int userId,
            DateTime utcNow,
            MySqlConnection conn,
            MySqlTransaction tx)
        {
            // The extra organisation_id test means a configId that belongs to another organisation
            // updates nothing. The affected-row count from ExecuteAsync is not returned.
            await conn.ExecuteAsync(
                @"
                UPDATE org_module_trigger_configs
                SET
                    `name`                     = @Name,
                    action_type                = @ActionType,
                    trigger_from_status_id     = @TriggerFromStatusId,
                    trigger_to_status_id       = @TriggerToStatusId,
                    condition_section_id       = @ConditionSectionId,
                    condition_check_id         = @ConditionCheckId,
                    condition_operator         = @ConditionOperator,
                    condition_value            = @ConditionValue,
                    target_module_id           = @TargetModuleId,
                    target_module_type_id      = @TargetModuleTypeId,
                    enable_reverse_association = @EnableReverseAssociation,
                    reverse_section_id         = @ReverseSectionId,
                    reverse_check_id           = @ReverseCheckId,
                    status                     = @Status,
                    modified_by                = @UserId,
                    modified_on                = @UtcNow
                WHERE id              = @ConfigId
                  AND organisation_id = @OrgId;",
                new
                {
                    ConfigId = configId,
                    OrgId    = orgId,
                    Name     = item.Name,
                    ActionType = ResolveActionType(item),
                    TriggerFromStatusId = SerializeTransitions(item),
                    TriggerToStatusId = (string)null,
                    ConditionSectionId = (int?)null,
                    ConditionCheckId = SerializeConditions(item),
                    ConditionOperator = (string)null,
                    ConditionValue = (string)null,
                    TargetModuleId = item.TargetModuleId,
                    TargetModuleTypeId = item.TargetModuleTypeId,
                    EnableReverseAssociation = item.EnableReverseAssociation,
                    ReverseSectionId = item.ReverseSectionId,
                    ReverseCheckId = item.ReverseCheckId,
                    Status = item.Status,
                    UserId = userId,
                    UtcNow = utcNow
                },
                transaction: tx).ConfigureAwait(false);
        }

        /// <summary>
        /// Physically deletes every field mapping of a config, active or not, inside the caller's
        /// transaction.
        /// </summary>
        public async Task DeleteMappingsByConfigIdAsync(int configId, MySqlConnection conn, MySqlTransaction tx)
        {
            await conn.ExecuteAsync(
                @"
                DELETE FROM org_module_trigger_field_mappings
                WHERE trigger_config_id = @ConfigId;",
                new { ConfigId = configId },
                transaction: tx).ConfigureAwait(false);
        }

        /// <summary>
        /// Sets every field mapping of the config to status 0. There is no status filter, so rows
        /// that were already inactive also get new modified_by and modified_on values.
        /// </summary>
        public async Task SoftDeleteMappingsByConfigIdAsync(int configId, int userId, DateTime utcNow, MySqlConnection conn, MySqlTransaction tx)
        {
            await conn.ExecuteAsync(
                @"
                UPDATE org_module_trigger_field_mappings
                SET status      = 0,
                    modified_by = @UserId,
                    modified_on = @UtcNow
                WHERE trigger_config_id = @ConfigId;",
                new { ConfigId = configId, UserId = userId, UtcNow = utcNow },
                transaction: tx).ConfigureAwait(false);
        }

        /// <summary>
        /// Inserts the mappings one statement at a time, in list order, inside the caller's
        /// transaction. Each new row is active and gets the same user and timestamp for both
        /// created and modified stamps.
        /// </summary>
        public async Task BulkInsertMappingsAsync(
            int configId,
            List<TriggerMappingDto> mappings,
            int userId,
            DateTime utcNow,
            MySqlConnection conn,
            MySqlTransaction tx)
        {
            // A null or empty list returns before any database call, so callers can pass an item's
            // mappings unchecked.
            if (mappings == null || mappings.Count == 0) return;

            foreach (var m in mappings)
            {
                // This runs one round trip per mapping; an exception on any row ends the loop and
                // leaves the rollback decision to the transaction owner.
                await conn.ExecuteAsync(
                    @"
                INSERT INTO org_module_trigger_field_mappings
                    (trigger_config_id,
                     source_type, source_db_column, source_section_id,
                     source_check_id, source_static_value,
                     target_type, target_db_column, target_section_id, target_check_id,
                     status, created_by, modified_by, created_on, modified_on)
                VALUES
                    (@ConfigId,
                     @SourceType, @SourceDbColumn, @SourceSectionId,
                     @SourceCheckId, @SourceStaticValue,
                     @TargetType, @TargetDbColumn, @TargetSectionId, @TargetCheckId,
                     1, @UserId, @UserId, @UtcNow, @UtcNow);",
                    new
                    {
                        ConfigId          = configId,
                        SourceType        = m.SourceType,
                        SourceDbColumn    = m.SourceDbColumn,
                        SourceSectionId   = m.SourceSectionId,
                        SourceCheckId     = m.SourceCheckId,
                        SourceStaticValue = m.SourceStaticValue,
                        TargetType        = m.TargetType,
                        TargetDbColumn    = m.TargetDbColumn,
                        TargetSectionId   = m.TargetSectionId,
                        TargetCheckId     = m.TargetCheckId,
                        UserId            = userId,
                        UtcNow            = utcNow
                    },
                    transaction: tx).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Returns the ids of active workflow state types for an organisation and module, as a set
        /// for membership checks against state type ids in status mappings.
        /// </summary>
        public async Task<HashSet<int>> GetActiveStateTypeIdsAsync(int orgId, int moduleId)
        {
            return await ExecuteQueryAsync(async (connection) =>
            {
                var ids = await connection.QueryAsync<int>(
                    @"
                SELECT id
                FROM workflow_state_types
                WHERE organisation_id = @OrgId
                  AND module_id = @ModuleId
                  AND status = @Status;",
                    new { OrgId = orgId, ModuleId = moduleId, Status = 1 }).ConfigureAwait(false);

                return new HashSet<int>(ids);
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Loads active status mappings for several configs in one query. Rows are ordered by
        /// config id and then mapping id, so each config's mappings are contiguous.
        /// </summary>
        public async Task<List<TriggerStatusMappingRowDto>> GetStatusMappingsByConfigIdsAsync(List<int> configIds)
        {
            // An empty or null id list returns an empty result without opening a query.
            if (configIds == null || configIds.Count == 0)
                return new List<TriggerStatusMappingRowDto>();

            return await ExecuteQueryAsync(async (connection) =>
            {
                var rows = await connection.QueryAsync<TriggerStatusMappingRowDto>(
                    @"
                SELECT id                   AS MappingId,
                       trigger_config_id    AS TriggerConfigId,
                       source_state_type_id AS SourceStateTypeId,
                       target_state_type_id AS TargetStateTypeId
                FROM org_module_trigger_status_mappings
                WHERE trigger_config_id IN @ConfigIds
                  AND status = @Status
                ORDER BY trigger_config_id, id;",
                    new { ConfigIds = configIds, Status = 1 }).ConfigureAwait(false);

                return rows.ToList();
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Deactivates only the status mappings that are still active. Rows that were already at 0
        /// keep their earlier modified_by and modified_on, unlike
        /// SoftDeleteMappingsByConfigIdAsync.
        /// </summary>
        public async Task SoftDeleteStatusMappingsByConfigIdAsync(
            int configId,
            int userId,
            DateTime utcNow,
            MySqlConnection conn,
            MySqlTransaction tx)
        {
            await conn.ExecuteAsync(
                @"
                UPDATE org_module_trigger_status_mappings
                SET status      = @Inactive,
                    modified_by = @UserId,
                    modified_on = @UtcNow
                WHERE trigger_config_id = @ConfigId
                  AND status = @Active;",
                new
                {
                    ConfigId  = configId,
                    UserId    = userId,
                    UtcNow    = utcNow,
                    Inactive  = 0,
                    Active    = 1
                },
                transaction: tx).ConfigureAwait(false);
        }

        /// <summary>
        /// Inserts the status mappings one statement at a time with status 1, inside the caller's
        /// transaction. Null or empty input does nothing.
        /// </summary>
        public async Task BulkInsertStatusMappingsAsync(
            int configId,
            List<TriggerStatusMappingDto> statusMappings,
            int userId,
            DateTime utcNow,
            MySqlConnection conn,
            MySqlTransaction tx)
        {
            if (statusMappings == null || statusMappings.Count == 0) return;

            foreach (var m in statusMappings)
            {
                await conn.ExecuteAsync(
                    @"
                INSERT INTO org_module_trigger_status_mappings
                    (trigger_config_id, source_state_type_id, target_state_type_id,
                     status, created_by, modified_by, created_on, modified_on)
                VALUES
                    (@ConfigId, @SourceStateTypeId, @TargetStateTypeId,
                     @Status, @UserId, @UserId, @UtcNow, @UtcNow);",
                    new
                    {
                        ConfigId          = configId,
                        SourceStateTypeId = m.SourceStateTypeId,
                        TargetStateTypeId = m.TargetStateTypeId,
                        Status            = 1,
                        UserId            = userId,
                        UtcNow            = utcNow
                    },
                    transaction: tx).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Soft-deletes a batch of configs by id in a single UPDATE. The filter is the id list
        /// alone, with no organisation or status test, so configs that were already inactive get
        /// fresh modified stamps too. Their mapping rows are left unchanged.
        /// </summary>
        public async Task SoftDeleteTriggerConfigsAsync(
            List<int> configIds,
            int userId,
            DateTime utcNow,
            MySqlConnection conn,
            MySqlTransaction tx)
        {
            // The guard keeps an empty list from reaching the IN clause.
            if (configIds == null || configIds.Count == 0) return;

            await conn.ExecuteAsync(
                @"
                UPDATE org_module_trigger_configs
                SET status      = 0,
                    modified_by = @UserId,
                    modified_on = @UtcNow
                WHERE id IN @ConfigIds;",
                new { ConfigIds = configIds, UserId = userId, UtcNow = utcNow },
                transaction: tx).ConfigureAwait(false);
        }

        /// <summary>
        /// Soft-deletes one config and returns the number of affected rows. That number is 0 when
        /// the id does not exist, belongs to another organisation, or is already inactive, and 1
        /// otherwise, since id identifies a single row.
        /// </summary>
        public async Task<int> SoftDeleteTriggerConfigByIdAsync(
            int orgId,
            int configId,
            int userId,
            DateTime utcNow,
            MySqlConnection conn,
            MySqlTransaction tx)
        {
            // The status = 1 filter makes a repeated call return 0 instead of touching the stamps
            // again.
            return await conn.ExecuteAsync(
                @"
                UPDATE org_module_trigger_configs
                SET status      = 0,
                    modified_by = @UserId,
                    modified_on = @UtcNow
                WHERE id              = @ConfigId
                  AND organisation_id = @OrgId
                  AND status         = 1;",
                new { ConfigId = configId, OrgId = orgId, UserId = userId, UtcNow = utcNow },
                transaction: tx).ConfigureAwait(false);
        }

        /// <summary>
        /// True when an active module with this id exists. tx defaults to null, so the check can
        /// run outside a transaction on the given connection.
        /// </summary>
        public async Task<bool> IsValidModuleIdAsync(int moduleId, MySqlConnection conn, MySqlTransaction tx = null)
        {
            var count = await conn.ExecuteScalarAsync<int>(
                @"
                SELECT COUNT(1)
                FROM mimeto_modules
                WHERE id = @ModuleId
                  AND status = 1;",
                new { ModuleId = moduleId },
                transaction: tx).ConfigureAwait(false);

            return count > 0;
        }

        /// <summary>
        /// True only when the category is active and belongs to both the given organisation and the
        /// given module; a valid category id from another module gives false.
        /// </summary>
        public async Task<bool> IsValidCategoryIdAsync(int orgId, int moduleId, int categoryId, MySqlConnection conn, MySqlTransaction tx = null)
        {
            var count = await conn.ExecuteScalarAsync<int>(
                @"
                SELECT COUNT(1)
                FROM category_configurations
                WHERE organisation_id = @OrgId
                  AND module_id = @ModuleId
                  AND id = @CategoryId
                  AND status = 1;",
                new { OrgId = orgId, ModuleId = moduleId, CategoryId = categoryId },
                transaction: tx).ConfigureAwait(false);

            return count > 0;
        }

        // ── Helpers ───────────────────────────────────────────────────────────

        private static string ResolveActionType(SyncTriggerItemDto item)
        {
            // The comparison ignores case and always yields one of two lowercase values. For
            // example, "Update_Status" becomes "update_status", while null, an empty string or any
            // other text becomes "create_record".
            return string.Equals(item.ActionType, "update_status", StringComparison.OrdinalIgnoreCase)
                ? "update_status"
                : "create_record";
        }

        /// <summary>
        /// An empty list is stored as NULL, not as "[]", so a null and an empty Transitions list
        /// give the same column value.
        /// </summary>
        private static string SerializeTransitions(SyncTriggerItemDto item)
        {
            return (item.Transitions != null && item.Transitions.Count > 0)
                ? JsonConvert.SerializeObject(item.Transitions)
                : null;
        }

        /// <summary>
        /// Same rule as SerializeTransitions: conditions become a JSON array only when at least one
        /// exists, and NULL otherwise.
        /// </summary>
        private static string SerializeConditions(SyncTriggerItemDto item)
        {
            return (item.Conditions != null && item.Conditions.Count > 0)
                ? JsonConvert.SerializeObject(item.Conditions)
                : null;
        }
    }
}

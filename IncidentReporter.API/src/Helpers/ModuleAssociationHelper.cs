using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;

namespace IncidentReporter.API.Helpers
{
    /// <summary>
    /// Shared helpers for cross-module association logic.
    /// </summary>
    public static class ModuleAssociationHelper
    {
        /// <summary>Check type string for eligibility select associations.</summary>
        public const string EligibilitySelectType = "eligibility-select";

        // ===================== SYNC ASSOCIATIONS ON SAVE =====================

        /// <summary>
        /// Syncs cross-module associations when a record is saved (either create or update).
        ///
        /// CREATE flow  — isUpdate = false:
        ///   • Finds all active config rows for the source module
        ///   • For each config, parses the JSON for the relevant association check
        ///   • Upserts one association row per selected target record
        ///
        /// UPDATE flow  — isUpdate = true (additional step):
        ///   • Soft-deletes any existing association rows for this source record
        ///     whose TargetRecordId is no longer present in the new JSON selection
        ///
        /// The function is self-contained: it performs its own DTO creation and
        /// calls the repository upsert/deactivate. All errors are caught and logged
        /// — association failures are non-fatal and will not roll back the main save.
        /// </summary>
        public static async Task<bool> SyncAssociationsAsync(
            MySqlConnection conn,
            MySqlTransaction transaction,
            int orgId,
            int sourceModuleId,        // module the record was saved in
            int sourceRecordId,        // the record's PK
            int? categoryId,
            JToken sectionsJson,       // parsed JSON string of the Sections array
            int currentUserId,
            bool isUpdate,
            JToken categoryConfiguration = null,
            int usersModuleId = 0)
        {
            try
            {
                // The repository uses the caller's connection and transaction, so every upsert and
                // retirement commits or rolls back with the main record save.
                var repo = new ModuleRecordAssociationsRepo(conn);

                // ── 1. Find all active association configs for this source module ──
                var allConfigs = await repo.GetActiveConfigsBySourceModuleAsync(
                    orgId, sourceModuleId, categoryId, conn, transaction);

                // A null or empty config list means the module has no associations; this counts as
                // success and no links are upserted or retired.
                if (allConfigs == null || allConfigs.Count == 0)
                    return true; // No associations configured for this module — nothing to do

                // Deduplicate configs: keep first Id per (TargetModuleId, SectionId, CheckId) so we don't save the same combination twice.
                allConfigs = allConfigs
                    .GroupBy(c => new { c.TargetModuleId, c.SectionId, c.CheckId })
                    .Select(g => g.OrderBy(c => c.Id).First())
                    .ToList();

                // Extract checks from Sections wrapper if present (edit payload), else use root array
                JToken sectionsToken = (sectionsJson as JObject)?["Sections"] ?? sectionsJson;

                // The check list is built once per save and shared by every config, so each config
                // only filters it and never re-reads the JSON.
                var allAssocChecks = ExtractModuleAssociationChecks(sectionsToken);

                // Both a category configuration and a positive users module id are needed to read
                // the enabled checks; otherwise the list is empty and no link gets cross-site
                // visibility.
                var crossSiteChecks = categoryConfiguration != null && usersModuleId > 0
                    ? DAL.Helpers.AuditV2CrossSiteVisibility.ReadEnabledChecks(categoryConfiguration.ToString(), usersModuleId)
                    : new List<DAL.Models.DTOs.CrossSiteVisibilityCheck>();

                // ── 4. For each config, process associations ──
                foreach (var config in allConfigs)
                {
                    // Cross-site visibility is only set for links into the users module, and only
                    // when the category configuration enables the same section and check; any
                    // other target module always gets false.
                    bool allowCrossSiteVisibility = config.TargetModuleId == usersModuleId
                        && crossSiteChecks.Any(check =>
                            check.SectionId == config.SectionId
                            && string.Equals(check.CheckId, config.CheckId, StringComparison.OrdinalIgnoreCase));

                    // Config scope decides which checks feed it: no section and no check takes ids
                    // from every association check, a section alone takes checks in that section,
                    // and a CheckId takes only the matching check, compared case-insensitively.
                    var targetRecordIds = ResolveTargetRecordIds(config, allAssocChecks);

                    // ── 4a. Upsert associations: ensure each target record is linked to source ──
                    if (targetRecordIds.Count > 0)
                    {
                        // Rows copy SourceModuleId from the config rather than from the argument,
                        // so the link follows the config's own source module.
                        var associations = new List<ModuleRecordAssociationDbo>();
                        foreach (int targetRecordId in targetRecordIds)
                        {
                            associations.Add(new ModuleRecordAssociationDbo
                            {
                                OrganisationId = orgId,
                                AssociationConfigId = config.Id,
                                SourceModuleId = config.SourceModuleId,
                                SourceRecordId = sourceRecordId,
                                TargetModuleId = config.TargetModuleId,
                                SectionId = config.SectionId,
                                CheckId = config.CheckId,
                                AllowCrossSiteVisibility = allowCrossSiteVisibility,
                                TargetRecordId = targetRecordId,
                                ModifiedBy = currentUserId,
                                CreatedBy = currentUserId
                            });
                        }

                        // One batch per config; the same target id reached through two checks of
                        // one config appears only once, because ResolveTargetRecordIds drops
                        // duplicates.
                        await repo.UpsertAssociationsAsync(associations, conn, transaction);
                    }

                    // ── 4b. On UPDATE: deactivate association links that were removed ──
                    // SKIP for generic module-level associations (CheckId is empty)
                    if (isUpdate && !string.IsNullOrWhiteSpace(config.CheckId))
                    {
                        // With CheckId set, this runs even when targetRecordIds is empty, so
                        // clearing every selection for the check, or dropping its section from the
                        // payload, retires all of this record's links under this config.
                        await repo.DeactivateStaleAssociationsAsync(
                            config.Id, config.SourceModuleId, sourceRecordId,
                            targetRecordIds, // May be empty if check is in a deleted section or unconfigured
                            currentUserId, conn, transaction);
                    }
                }

                // True is returned only after every config has been upserted and, on update,
                // retired without throwing.
                return true;
            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown, so the caller sees only false and
                // decides whether the save goes ahead.
                LogError("SyncAssociationsAsync", ex, orgId, sourceModuleId, sourceRecordId);
                return false; // Non-fatal: association failure must not abort the main record save
            }
        }

        // ===================== GET ASSOCIATED RECORDS FOR MODULE LIST =====================

        /// <summary>
        /// Batch-fetches associated records for a list of source records (DataListModule use).
        ///
        /// Returns a dictionary keyed by SourceRecordId.
        /// Each value is a list of modules whose records are linked to that source record.
        /// Grouped by (TargetModuleId + TargetRecordId) — one entry per unique related record.
        /// If multiple checks link source→target, SectionId/CheckId come from the config that produced that association.
        ///
        /// Uses ONE connection for the entire operation (link lookup + metadata resolution).
        /// </summary>
        public static async Task<Dictionary<int, List<AssociatedModuleRecordDto>>> GetAssociatedRecordsForListAsync(
            string connectionString,
            int orgId,
            int sourceModuleId,
            List<int> sourceRecordIds,
            bool primaryOnly = true)
        {
            var result = new Dictionary<int, List<AssociatedModuleRecordDto>>();
            // Null or empty input returns an empty dictionary without opening a connection.
            if (sourceRecordIds == null || sourceRecordIds.Count == 0)
                return result;

            try
            {
                using (var conn = new MySqlConnection(connectionString))
                {
                    await conn.OpenAsync();

                    var repo = new ModuleRecordAssociationsRepo(conn);

                    // Fetch module table configs
                    var allTableConfigs = await repo.GetAllActiveModuleTableConfigsAsync(conn);
                    var tableConfigMap = new Dictionary<int, ModuleTableConfigDbo>();
                    foreach (var tc in allTableConfigs)
                    {
                        // On a repeated module id the last config read wins.
                        tableConfigMap[tc.MimetoModuleId] = tc;
                    }

                    // Fetch forward links (source → target) and reverse links (target → source)
                    var forwardLinks = await repo.FetchAssociationLinksAsync(orgId, sourceModuleId, sourceRecordIds, conn, primaryOnly);
                    // Reverse links are merged in with forward links; both are read as
                    // SourceRecordId and TargetModuleId/TargetRecordId, so each source record sees
                    // both directions.
                    var reverseLinks = await repo.FetchReverseAssociationLinksAsync(orgId, sourceModuleId, sourceRecordIds, conn);
                    var allLinks = new List<AssociationLinkRow>();
                    allLinks.AddRange(forwardLinks);
                    allLinks.AddRange(reverseLinks);

                    // No links in either direction gives an empty dictionary, not one with empty
                    // lists.
                    if (allLinks.Count == 0)
                        return result;

                    // Group target record IDs by target module id
                    var targetRecordIdsByModule = new Dictionary<int, List<int>>();
                    foreach (var link in allLinks)
                    {
                        if (!targetRecordIdsByModule.ContainsKey(link.TargetModuleId))
                            targetRecordIdsByModule[link.TargetModuleId] = new List<int>();

                        // Ids are kept unique per module so each name query asks for each record
                        // once.
                        if (!targetRecordIdsByModule[link.TargetModuleId].Contains(link.TargetRecordId))
                            targetRecordIdsByModule[link.TargetModuleId].Add(link.TargetRecordId);
                    }

                    // Resolve names via parameterised queries
                    var resolvedRecords = new Dictionary<string, ResolvedRecord>();

                    foreach (var kvp in targetRecordIdsByModule)
                    {
                        int targetModuleId = kvp.Key;
                        List<int> recordIds = kvp.Value;

                        // Modules with no active table config are not queried; their records show
                        // as "Unknown" with no name.
                        if (!tableConfigMap.TryGetValue(targetModuleId, out var tableConfig))
                        {
                            foreach (int rid in recordIds)
                                resolvedRecords[MakeKey(targetModuleId, rid)] = new ResolvedRecord { ModuleName = "Unknown" };
                            continue;
                        }

                        var nameMap = await FetchRecordNamesAsync(conn, tableConfig, recordIds);

                        foreach (int rid in recordIds)
                        {
                            // A record missing from the table leaves name null, but the module
                            // name is still filled in.
                            nameMap.TryGetValue(rid, out string name);
                            resolvedRecords[MakeKey(targetModuleId, rid)] = new ResolvedRecord
                            {
                                ModuleName = tableConfig.ModuleDisplayName,
                                RecordName = name
                            };
                        }
                    }

                    // Assemble final result
                    foreach (var link in allLinks)
                    {
                        if (!result.ContainsKey(link.SourceRecordId))
                            result[link.SourceRecordId] = new List<AssociatedModuleRecordDto>();

                        // Deduplicate by (TargetModuleId, TargetRecordId)
                        bool alreadyExists = result[link.SourceRecordId].Any(a =>
                            a.ModuleId == link.TargetModuleId &&
                            a.RecordId == link.TargetRecordId);

                        if (!alreadyExists)
                        {
                            resolvedRecords.TryGetValue(MakeKey(link.TargetModuleId, link.TargetRecordId), out var resolved);

                            result[link.SourceRecordId].Add(new AssociatedModuleRecordDto
                            {
                                ModuleId = link.TargetModuleId,
                                ModuleName = resolved?.ModuleName ?? "Unknown",
                                RecordId = link.TargetRecordId,
                                RecordName = resolved?.RecordName,
                                SectionId = link.SectionId,
                                CheckId = link.CheckId
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure returns what was built so far, which may be partial for some source
                // records.
                LogError("GetAssociatedRecordsForListAsync", ex, orgId, sourceModuleId, null);
            }

            return result;
        }

        /// <summary>
        /// Batch-resolves names for module+record ids across all associated modules.
        /// Input: module_id => record_id list
        /// Output: module_id => (record_id => name)
        /// Loads all module table configs once to avoid per-module DB lookups.
        /// </summary>
        public static async Task<Dictionary<int, Dictionary<int, string>>> GetAssociatedEntityNamesAsync(
            string connectionString,
            Dictionary<int, List<int>> moduleRecordIds)
        {
            var result = new Dictionary<int, Dictionary<int, string>>();
            if (moduleRecordIds == null || moduleRecordIds.Count == 0)
                return result;

            try
            {
                using (var conn = new MySqlConnection(connectionString))
                {
                    await conn.OpenAsync();

                    var repo = new ModuleRecordAssociationsRepo(conn);
                    var allTableConfigs = await repo.GetAllActiveModuleTableConfigsAsync(conn);
                    // ToDictionary throws on a repeated module id; that would be caught below and
                    // give an empty result.
                    var tableConfigMap = allTableConfigs.ToDictionary(c => c.MimetoModuleId, c => c);

                    foreach (var kvp in moduleRecordIds)
                    {
                        int moduleId = kvp.Key;
                        // Non-positive and repeated ids are dropped before querying, so "[0, 4,
                        // 4]" becomes "[4]" and a module with nothing left is skipped.
                        List<int> recordIds = (kvp.Value ?? new List<int>())
                            .Where(id => id > 0)
                            .Distinct()
                            .ToList() ?? new List<int>();

                        if (recordIds.Count == 0)
                            continue;

                        // Modules with no active table config are left out of the result rather
                        // than given an entry.
                        if (!tableConfigMap.TryGetValue(moduleId, out var tableConfig))
                            continue;

                        var nameMap = await FetchRecordNamesAsync(conn, tableConfig, recordIds);
                        // Ids not found in the table are absent from the inner map, so callers
                        // must allow for missing keys.
                        result[moduleId] = nameMap ?? new Dictionary<int, string>();
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors give back whatever was resolved before the failure, possibly an empty
                // map.
                Trace.TraceError("[ModuleAssociationHelper.GetAssociatedEntityNamesAsync] {0}", ex);
            }

            return result;
        }

        /// <summary>
        /// Convenience method: parses module-association values from sections/checks JSON,
        /// then batch-resolves names for all related modules/records.
        /// </summary>
        public static async Task<Dictionary<int, Dictionary<int, string>>> GetAssociatedEntityNamesFromChecksAsync(
            string connectionString,
            JToken checksToken)
        {
            var moduleRecordIds = ExtractModuleAssociationIdsFromChecks(checksToken);
            if (moduleRecordIds == null || moduleRecordIds.Count == 0)
                return new Dictionary<int, Dictionary<int, string>>();

            return await GetAssociatedEntityNamesAsync(connectionString, moduleRecordIds).ConfigureAwait(false);
        }

        /// <summary>
        /// Extracts { moduleId => [recordIds] } from a check array by reading each check's
        /// moduleAssociationConfiguration and its corresponding Value property.
        /// </summary>
        private static Dictionary<int, List<int>> ExtractModuleAssociationIdsFromChecks(JToken checksToken)
        {
            var map = new Dictionary<int, HashSet<int>>();
            // Input must be the wrapper object holding "Sections"; a bare array is not a JToken
            // with that key and returns an empty map.
            var sections = checksToken?["Sections"] as JArray;
            if (sections == null)
                return new Dictionary<int, List<int>>();

            foreach (var section in sections)
            {
                if (section["Checks"] is JArray checks)
                {
                    foreach (var check in checks)
                    {
                        AddModuleAssociationValue(
                            map,
                            check?["CheckConfiguration"]?["ModuleAssociationConfiguration"]
                            ?? check?["CheckConfiguration"]?["moduleAssociationConfiguration"],
                            check?["Value"]);
                    }
                }

                // Table-section ids come from the columns typed module-association; each row's
                // value under the column's field name holds the selection.
                var columns = section["TableConfig"]?["CheckConfiguration"]?["columnsItems"] as JArray;
                var rows = section["TableConfig"]?["Rows"] as JArray;
                if (columns == null || rows == null)
                    continue;

                foreach (var column in columns)
                {
                    string columnType = column?["type"]?.ToString() ?? string.Empty;
                    if (!string.Equals(columnType, "module-association", StringComparison.OrdinalIgnoreCase))
                        continue;

                    string columnId = column?["field"]?.ToString();
                    if (string.IsNullOrWhiteSpace(columnId))
                        continue;

                    var moduleAssocCfg = column?["moduleAssociationConfiguration"] ?? column?["ModuleAssociationConfiguration"];
                    int targetModuleId = moduleAssocCfg?["targetModuleId"]?.Value<int?>()
                                      ?? moduleAssocCfg?["TargetModuleId"]?.Value<int?>()
                                      ?? 0;
                    if (targetModuleId <= 0)
                        continue;

                    foreach (var row in rows)
                        AddRecordIdsToMap(map, targetModuleId, row?[columnId]);
                }
            }

            // HashSets are turned into lists here; the ids keep no particular order.
            return map.ToDictionary(k => k.Key, v => v.Value.ToList());
        }

        private static void AddModuleAssociationValue(
            Dictionary<int, HashSet<int>> map,
            JToken moduleAssocConfig,
            JToken valueToken)
        {
            // Both camelCase and PascalCase keys are read; a missing or non-positive module id
            // skips the check.
            int moduleId = moduleAssocConfig?["targetModuleId"]?.Value<int?>()
                        ?? moduleAssocConfig?["TargetModuleId"]?.Value<int?>()
                        ?? 0;
            if (moduleId <= 0)
                return;

            AddRecordIdsToMap(map, moduleId, valueToken);
        }

        private static void AddRecordIdsToMap(Dictionary<int, HashSet<int>> map, int moduleId, JToken token)
        {
            // Null values and non-positive module ids add nothing, so a check whose value is
            // cleared leaves the map unchanged.
            if (token == null || token.Type == JTokenType.Null || moduleId <= 0)
                return;

            // The module entry is created before any id is read, so a module whose values all fail
            // to parse still shows up with an empty list.
            if (!map.ContainsKey(moduleId))
                map[moduleId] = new HashSet<int>();

            if (token.Type == JTokenType.Array)
            {
                foreach (var child in (JArray)token)
                    AddRecordIdsToMap(map, moduleId, child);
                return;
            }

            if (token.Type == JTokenType.Object)
            {
                // Unlike ParseTargetRecordIds, the UserId key is not tried here, so a user object
                // gives no id on this path.
                var idToken = token["OptionId"] ?? token["id"] ?? token["Id"] ?? token["ID"];
                if (idToken != null && int.TryParse(idToken.ToString(), out int objRecordId) && objRecordId > 0)
                    map[moduleId].Add(objRecordId);
                return;
            }

            if (int.TryParse(token.ToString(), out int recordId) && recordId > 0)
                map[moduleId].Add(recordId);
        }

        // ===================== HELPERS =====================

        /// <summary>
        /// Returns true if the check type string identifies an association check
        /// (module-association or eligibility-select).
        /// </summary>
        public static bool IsAssociationCheckType(string checkType)
        {
            return string.Equals(checkType, "module-association", StringComparison.OrdinalIgnoreCase)
                || string.Equals(checkType, EligibilitySelectType, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Extracts association check DTOs from the sections/checks JSON structure.
        /// Each entry captures the check ID (fieldId) and the selected target record IDs.
        /// </summary>
        public static List<ModuleAssociationCheckDto> ExtractModuleAssociationChecks(JToken sectionsJson)
        {
            var result = new List<ModuleAssociationCheckDto>();

            // Anything other than a JArray, including null or a wrapper object, returns an empty
            // list, so the caller must unwrap "Sections" first.
            var sections = sectionsJson as JArray;
            if (sections == null) return result;

            foreach (var section in sections)
            {
                var checks = section["Checks"];
                if (checks == null) continue;

                var tableRows    = section["TableConfig"]?["Rows"] as JArray;
                bool isTableSec  = string.Equals(section["SectionType"]?.ToString(), "table", StringComparison.OrdinalIgnoreCase)
                                  && tableRows != null;

                // Resolve section ID once per section (used for generic associations)
                int sectionIdFromSection = -1;
                if (section["SectionId"] != null && int.TryParse(section["SectionId"].ToString(), out int sId))
                    sectionIdFromSection = sId;

                foreach (var check in checks)
                {
                    var checkType = check["Type"]?.ToString() ?? string.Empty;
                    // Only module-association and eligibility-select checks produce entries; all
                    // other check types are skipped.
                    if (!IsAssociationCheckType(checkType)) continue;

                    string checkId = check["Id"]?.ToString() ?? string.Empty;
                    // A check without an Id is dropped, because configs are matched by CheckId and
                    // a blank id cannot be told apart from a generic config.
                    if (string.IsNullOrWhiteSpace(checkId)) continue;

                    // Ids come from the check's own Value first; table cells are read only when
                    // that gives nothing, while repeatable rows are always added on top.
                    var targetRecordIds = ParseTargetRecordIds(check["Value"]);

                    // For table sections, check the cell where checkId = Id
                    if (targetRecordIds.Count == 0 && isTableSec)
                    {
                        // Each row is an object whose properties are cells; a cell counts when its
                        // checkId equals this check's id, ignoring case, and ids from all matching
                        // cells in all rows are gathered.
                        foreach (var row in tableRows)
                        {
                            if (row.Type != JTokenType.Object) continue;

                            foreach (var cell in row.Children<JProperty>())
                            {
                                var cellObj = cell.Value;
                                if (cellObj == null || cellObj.Type != JTokenType.Object) continue;

                                string cellCheckId = cellObj["checkId"]?.ToString() ?? string.Empty;
                                if (!string.Equals(cellCheckId, checkId, StringComparison.OrdinalIgnoreCase)) continue;

                                targetRecordIds.AddRange(ParseTargetRecordIds(cellObj));
                            }
                        }
                    }

                    // For repeatable sections, inspect Section.RepeatableValues[] and read `Values[checkId]`.
                    targetRecordIds.AddRange(ParseRepeatableRowIds(section, checkId));

                    // A positive SectionId on the section wins; with none, the number before the
                    // first underscore of the check id is used, so "5_ABCD1234" gives section 5,
                    // and an id with no numeric prefix gives -1, which matches no section-scoped
                    // config.
                    int resolvedSectionId = sectionIdFromSection > 0
                        ? sectionIdFromSection
                        : ParseSectionIdFromCheckId(checkId);

                    // Distinct keeps one copy of an id found in the value, a table cell and a
                    // repeatable row, so "[3, 3, 7]" becomes "[3, 7]".
                    result.Add(new ModuleAssociationCheckDto
                    {
                        CheckId = checkId,
                        SectionId = resolvedSectionId,
                        TargetRecordIds = targetRecordIds.Distinct().ToList()
                    });
                }
            }

            return result;
        }

        /// <summary>
        /// Parses target ids from repeatable row values for a specific check id.
        /// </summary>
        private static IEnumerable<int> ParseRepeatableRowIds(JToken section, string checkId)
        {
            // A section with no RepeatableValues array yields no ids; rows that are not objects,
            // or have no Values object, are skipped.
            return ((section["RepeatableValues"] as JArray) ?? new JArray())
                .OfType<JObject>()
                .Select(row => row["Values"] as JObject)
                .Where(values => values != null)
                .SelectMany(values => ParseTargetRecordIds(values[(checkId)]));
        }

        /// <summary>
        /// Resolves which target record IDs should be bound to a specific config.
        /// </summary>
        private static List<int> ResolveTargetRecordIds(
            OrgModuleAssociationConfigDbo config,
            List<ModuleAssociationCheckDto> allAssocChecks)
        {
            var targetRecordIds = new List<int>();

            // Generic config with no section and no check: the union of ids from every association
            // check, in first-seen order.
            if (!config.SectionId.HasValue && string.IsNullOrWhiteSpace(config.CheckId))
            {
                foreach (var check in allAssocChecks)
                {
                    foreach (var id in check.TargetRecordIds)
                        if (!targetRecordIds.Contains(id))
                            targetRecordIds.Add(id);
                }
                return targetRecordIds;
            }

            if (config.SectionId.HasValue && string.IsNullOrWhiteSpace(config.CheckId))
            {
                foreach (var check in allAssocChecks)
                {
                    // SectionId values of -1 from checks with no resolvable section never equal a
                    // configured section.
                    if (check.SectionId != config.SectionId.Value) continue;
                    foreach (var id in check.TargetRecordIds)
                        if (!targetRecordIds.Contains(id))
                            targetRecordIds.Add(id);
                }
                return targetRecordIds;
            }

            if (!string.IsNullOrWhiteSpace(config.CheckId))
            {
                foreach (var check in allAssocChecks)
                {
                    if (!string.Equals(check.CheckId, config.CheckId, StringComparison.OrdinalIgnoreCase))
                        continue;

                    foreach (var id in check.TargetRecordIds)
                        if (!targetRecordIds.Contains(id))
                            targetRecordIds.Add(id);
                }
            }

            return targetRecordIds;
        }

        /// <summary>
        /// Fetches {id => name} map for a set of record IDs from a specific module's table.
        /// Uses dynamically built placeholders for type safety and SQL injection prevention.
        /// </summary>
        private static async Task<Dictionary<int, string>> FetchRecordNamesAsync(
            MySqlConnection conn,
            ModuleTableConfigDbo tableConfig,
            List<int> recordIds)
        {
            var nameMap = new Dictionary<int, string>();
            
            // Build placeholders: @RecId0, @RecId1, ...
            var parameterNames = new List<string>();
            // One placeholder per id, so for three ids the clause is "IN
            // (@RecId0,@RecId1,@RecId2)"; callers must pass at least one id, since "IN ()" is not
            // valid SQL.
            for (int i = 0; i < recordIds.Count; i++)
            {
                parameterNames.Add($"@RecId{i}");
            }
            
            // Record ids are bound as parameters; table and column names come from the module
            // table config and are placed in the text as they are.
            string sql = $"SELECT id, {tableConfig.NameColumn} AS RecordName FROM {tableConfig.TableName} WHERE id IN ({string.Join(",", parameterNames)})";

            using (var cmd = new MySqlCommand(sql, conn))
            {
                for (int i = 0; i < recordIds.Count; i++)
                {
                    cmd.Parameters.AddWithValue($"@RecId{i}", recordIds[i]);
                }

                using (var reader = (MySqlDataReader)await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        int id = reader.GetInt32("id");
                        // A NULL name column is stored as null rather than an empty string.
                        string name = reader.IsDBNull(reader.GetOrdinal("RecordName")) ? null : reader.GetString("RecordName");
                        nameMap[id] = name;
                    }
                }
            }

            return nameMap;
        }

        /// <summary>
        /// Extracts the section ID from a check ID string (e.g. "5_ABCD1234" → 5).
        /// Returns -1 if the check ID does not follow the {sectionId}_{hexString} pattern.
        /// </summary>
        private static int ParseSectionIdFromCheckId(string checkId)
        {
            if (string.IsNullOrWhiteSpace(checkId)) return -1;

            // Section IDs are always prefixed with the section's numeric ID followed by an underscore,
            // e.g.:  "5_ABCD1234"  →  section 5
            int underscorePos = checkId.IndexOf('_');
            // A position of 0 means the id starts with an underscore, so there is no prefix to
            // parse and -1 is returned.
            if (underscorePos <= 0) return -1;

            if (!int.TryParse(checkId.Substring(0, underscorePos), out int parsed)) 
                return -1;

            return parsed;
        }

        /// <summary>
        /// Normalizes target record id token shapes into a flat numeric id list.
        /// </summary>
        private static List<int> ParseTargetRecordIds(JToken valueToken)
        {
            var ids = new List<int>();
            if (valueToken == null || valueToken.Type == JTokenType.Null) return ids;

            // Nested arrays are flattened by recursion, so "[[1,2],[3]]" gives "[1,2,3]"; order is
            // kept and duplicates stay.
            if (valueToken.Type == JTokenType.Array)
            {
                foreach (var item in (JArray)valueToken)
                    ids.AddRange(ParseTargetRecordIds(item));

                return ids;
            }

            if (valueToken.Type == JTokenType.Object)
            {
                // Keys are tried in order: OptionId, UserId, id, Id, ID; the first present wins
                // even if it fails to parse, in which case the object adds nothing.
                var idToken = valueToken["OptionId"]
                           ?? valueToken["UserId"]
                           ?? valueToken["id"]
                           ?? valueToken["Id"]
                           ?? valueToken["ID"];

                if (idToken != null
                    && int.TryParse(idToken.ToString(), out int objRecordId)
                    && objRecordId > 0)
                    ids.Add(objRecordId);

                return ids;
            }

            // Scalars are parsed from their text, so both 12 and "12" give 12, while zero,
            // negatives and non-numeric text are dropped.
            if (int.TryParse(valueToken.ToString(), out int recordId) && recordId > 0)
                ids.Add(recordId);

            return ids;
        }

        /// <summary>
        /// Centralised error logger for this helper — prevents exceptions from escaping into
        /// calling code and rolling back the main record save.
        /// </summary>
        private static void LogError(string methodName, Exception ex, int orgId, int sourceModuleId, int? sourceRecordId)
        {
            Trace.TraceError(
                "[ModuleAssociationHelper.{0}] OrgId={1} SourceModuleId={2} SourceRecordId={3} | {4}",
                methodName, orgId, sourceModuleId,
                sourceRecordId.HasValue ? sourceRecordId.ToString() : "N/A",
                ex);
        }

        /// <summary>
        /// Key "module_record", so module 3 record 12 gives "3_12"; both parts are integers, so
        /// keys cannot collide.
        /// </summary>
        private static string MakeKey(int moduleId, int recordId) => $"{moduleId}_{recordId}";

        /// <summary>
        /// Resolves the primary parent association per record under an org.
        /// Primary = latest active link in org_module_record_primary_links; each record appears at most once.
        /// </summary>
        /// <param name="connectionString">MySQL connection string.</param>
        /// <param name="orgId">Organisation id.</param>
        /// <param name="moduleId">Module id whose records are being enriched.</param>
        /// <param name="categoryByRecord">Map of recordId → categoryId for config resolution.</param>
        /// <param name="associatedByRecord">Map of recordId → list of all associations (from enrichment pipeline).</param>
        /// <returns>Dictionary keyed by recordId with primary parent DTO.</returns>
        public static async Task<Dictionary<int, PrimaryAssociationDto>> GetPrimaryAssociationsAsync(
            string connectionString,
            int orgId,
            int moduleId,
            IDictionary<int, int> categoryByRecord,
            IDictionary<int, List<AssociatedModuleRecordDto>> associatedByRecord)
        {
            var result = new Dictionary<int, PrimaryAssociationDto>();
            // Records are read from the category map, so a record with no category entry never
            // gets a primary parent.
            if (categoryByRecord == null || categoryByRecord.Count == 0)
                return result;

            List<PrimaryParentLinkDbo> resolvedLinks;
            using (var conn = new MySqlConnection(connectionString))
            {
                await conn.OpenAsync().ConfigureAwait(false);
                resolvedLinks = await ModuleRecordAssociationsRepo.GetPrimaryParentLinksAsync(
                    orgId, moduleId, categoryByRecord, conn).ConfigureAwait(false);
            }

            // Each record id ends with one entry; if links repeat a record, the later one
            // overwrites.
            foreach (var link in resolvedLinks)
            {
                List<AssociatedModuleRecordDto> associations = null;
                associatedByRecord?.TryGetValue(link.RecordId, out associations);

                // Find matching association to get the name
                var assoc = associations?.FirstOrDefault(x =>
                    x.ModuleId == link.ParentModuleId && x.RecordId == link.ParentRecordId);

                result[link.RecordId] = new PrimaryAssociationDto
                {
                    ModuleId = link.ParentModuleId,
                    ModuleName = assoc?.ModuleName,
                    RecordId = link.ParentRecordId,
                    RecordName = assoc?.RecordName,
                    OpenOnEdit = link.OpenOnEdit
                };
            }

            return result;
        }

        // ===================== ACTION TRACKER PARENT LINKS =====================

        /// <summary>
        /// Inserts association rows linking newly created action trackers to their parent module record.
        /// Each action tracker must include optional ModuleId/EntityId/CategoryId.
        /// SectionId/CheckId are optional and used when the parent association is section/check-scoped.
        /// </summary>
        public static async Task InsertActionTrackerAssociationsAsync(
            MySqlConnection conn,
            MySqlTransaction transaction,
            int orgId,
            int actionTrackerModuleId,
            List<IncidentReporter.DAL.Models.DTOs.ActionTrackers.CreateActionTrackersRequestDto> actionTrackers,
            List<int> insertedIds,
            int userId)
        {
            var repo = new ModuleRecordAssociationsRepo(conn);
            var configCache = new Dictionary<string, OrgModuleAssociationConfigDbo>();
            var associations = new List<ModuleRecordAssociationDbo>();

            for (int i = 0; i < actionTrackers.Count; i++)
            {
                var tracker = actionTrackers[i];
                // Trackers without both a parent module and entity are skipped, but the index
                // still lines up with insertedIds, which must be in the same order as
                // actionTrackers.
                if (!tracker.ModuleId.HasValue || !tracker.EntityId.HasValue) continue;

                int sourceModuleId = tracker.ModuleId.Value;
                // A category of zero or less counts as none, so the config lookup and cache key
                // both use null.
                int? categoryId = tracker.CategoryId > 0 ? tracker.CategoryId : (int?)null;

                // The cache is keyed by source module and category, so one batch looks up and
                // provisions each pair once.
                var cacheKey = MakeAssociationConfigCacheKey(sourceModuleId, categoryId);
                if (!configCache.ContainsKey(cacheKey))
                {
                    var configs = await repo.GetActiveConfigsBySourceModuleAsync(
                        orgId, sourceModuleId, categoryId, conn, transaction);
                    // The first active config targeting the action tracker module is used,
                    // whatever its section or check scope.
                    var match = configs.FirstOrDefault(c => c.TargetModuleId == actionTrackerModuleId);
                    if (match == null)
                    {
                        match = await EnsureActionTrackerParentConfigAsync(
                            repo, conn, transaction, orgId, sourceModuleId, actionTrackerModuleId, userId);
                    }
                    // When no config can be found or made, the tracker gets no link and nothing is
                    // cached, so the next tracker for the same key tries again.
                    if (match == null) continue;
                    configCache[cacheKey] = match;
                }

                var config = configCache[cacheKey];
                associations.Add(new ModuleRecordAssociationDbo
                {
                    OrganisationId = orgId,
                    AssociationConfigId = config.Id,
                    SourceModuleId = sourceModuleId,
                    SourceRecordId = tracker.EntityId.Value,
                    TargetModuleId = actionTrackerModuleId,
                    TargetRecordId = insertedIds[i],
                    SectionId = tracker.SectionId,
                    CheckId = tracker.CheckId,
                    CreatedBy = userId,
                    ModifiedBy = userId
                });
            }

            // The upsert runs once for the whole batch, and only when at least one link was built.
            if (associations.Any())
                await repo.UpsertAssociationsAsync(associations, conn, transaction);
        }

        /// <summary>
        /// Creates the generic "module + Action Tracker" association config (no section/check scope)
        /// so the new Action Tracker record can be persisted and the audit parent link created.
        ///
        /// Some organisations do not have a generic "module + Action Tracker" config provisioned, in
        /// which case the association could not be created — leaving the audit's
        /// primary-link logic with no parent to resolve.
        /// This helper auto-provisions the missing config using the same query used to read it.
        /// </summary>
        private static async Task<OrgModuleAssociationConfigDbo> EnsureActionTrackerParentConfigAsync(
            ModuleRecordAssociationsRepo repo,
            MySqlConnection conn,
            MySqlTransaction transaction,
            int orgId,
            int sourceModuleId,
            int actionTrackerModuleId,
            int userId)
        {
            var existing = await repo.GetGenericAssociationConfigAsync(
                orgId, sourceModuleId, actionTrackerModuleId, conn, transaction);

            if (existing != null)
            {
                // An existing config that is not active is returned as null, so it is never
                // reactivated or duplicated here.
                if (existing.Status != (int)RecordStatus.Active)
                {
                    Trace.TraceWarning($"[ModuleAssociationHelper.EnsureActionTrackerParentConfigAsync] Association config {existing.Id} (org {orgId}, source module {sourceModuleId} to Action Trackers) is inactive; skipping the parent link.");
                    return null;
                }
                return existing;
            }

            var newConfig = new OrgModuleAssociationConfigDbo
            {
                OrganisationId = orgId,
                SourceModuleId = sourceModuleId,
                TargetModuleId = actionTrackerModuleId,
                CategoryId = null,
                Label = "Action Tracker",
                SectionId = null,
                CheckId = null,
                CreatedBy = userId,
                ModifiedBy = userId
            };

            // The config is written inside the caller's transaction, so it rolls back with the
            // tracker insert.
            await repo.UpsertAssociationConfigAsync(newConfig, true, conn, transaction);

            // Read back so we get the id.
            var created = await repo.GetGenericAssociationConfigAsync(
                orgId, sourceModuleId, actionTrackerModuleId, conn, transaction);

            if (created == null)
            {
                Trace.TraceError($"[ModuleAssociationHelper.EnsureActionTrackerParentConfigAsync] Could not create the association config for org {orgId}, source module {sourceModuleId} to Action Trackers.");
            }

            return created;
        }

        private static string MakeAssociationConfigCacheKey(int sourceModuleId, int? categoryId)
        {
            // "null" keeps no-category keys apart from category ids, so module 4 with no category
            // gives "4_null" and category 9 gives "4_9".
            var categoryKey = categoryId.HasValue ? categoryId.Value.ToString() : "null";
            return $"{sourceModuleId}_{categoryKey}";
        }

        /// <summary>
        /// Syncs association rows between an ActionTracker record and its selected departments.
        ///
        /// The ActionTracker module generates its own config rows for these associations
        /// (source_module_id = ActionTracker, target_module_id = Departments, no category).
        ///
        /// Flow:
        ///   1. Upsert the config row.
        ///   2. Look up the config row to get its Id.
        ///   3. Insert association rows for each selected department.
        ///   4. On update, soft-delete any rows that were removed from the array.
        /// </summary>
        public static async Task UpsertActionTrackerDepartmentAssociationsAsync(
            MySqlConnection conn, MySqlTransaction transaction,
            int orgId, int actionTrackerModuleId, int departmentsModuleId,
            int actionTrackerId, List<int> departmentIds,
            int userId, bool isUpdate)
        {
            // A null list is treated as empty, so on update every department link for the tracker
            // is retired.
            if (departmentIds == null) departmentIds = new List<int>();

            var repo = new ModuleRecordAssociationsRepo(conn);

            // ── 1. Ensure the config row exists ──
            var configRow = new OrgModuleAssociationConfigDbo
            {
                OrganisationId = orgId,
                SourceModuleId = actionTrackerModuleId,
                TargetModuleId = departmentsModuleId,
                CategoryId = null,
                Label = "Department",
                SectionId = null,
                CheckId = null,
                ModifiedBy = userId,
                CreatedBy = userId
            };

            // The config row is upserted on every call so the lookup below finds it even for a
            // first use in an organisation.
            await repo.UpsertAssociationConfigAsync(configRow, conn, transaction);

            // ── 2. Fetch config ID ──
            const string cfgSql = @"
                SELECT id FROM org_module_association_configs
                WHERE organisation_id = @OrgId
                  AND source_module_id = @SourceModuleId
                  AND target_module_id = @TargetModuleId
                  AND section_id IS NULL
                  AND check_id   IS NULL
                  AND status = 1
                LIMIT 1;";

            int configId = 0;
            using (var cmd = new MySqlCommand(cfgSql, conn, transaction))
            {
                cmd.Parameters.AddWithValue("@OrgId", orgId);
                cmd.Parameters.AddWithValue("@SourceModuleId", actionTrackerModuleId);
                cmd.Parameters.AddWithValue("@TargetModuleId", departmentsModuleId);
                var result = await cmd.ExecuteScalarAsync();
                if (result != null && result != DBNull.Value)
                    configId = Convert.ToInt32(result);
            }

            // If no active generic config is found, no links are added or retired.
            if (configId == 0) return;

            // ── 3. Insert associations for selected departments ──
            if (departmentIds.Any())
            {
                // Department ids are not deduplicated or range-checked here; they pass to the
                // upsert as given.
                var associations = departmentIds.Select(deptId => new ModuleRecordAssociationDbo
                {
                    OrganisationId = orgId,
                    AssociationConfigId = configId,
                    SourceModuleId = actionTrackerModuleId,
                    SourceRecordId = actionTrackerId,
                    TargetModuleId = departmentsModuleId,
                    TargetRecordId = deptId,
                    SectionId = null,
                    CheckId = null,
                    CreatedBy = userId,
                    ModifiedBy = userId
                }).ToList();

                await repo.UpsertAssociationsAsync(associations, conn, transaction);
            }

            // ── 4. On update: deactivate departments that were removed ──
            if (isUpdate)
            {
                // Departments left out of the list are soft-deleted; ones still listed stay
                // active.
                await repo.DeactivateStaleAssociationsAsync(
                    configId, actionTrackerModuleId, actionTrackerId,
                    departmentIds, userId, conn, transaction);
            }
        }

        /// <summary>
        /// Display names resolved for one module and record during list assembly.
        /// </summary>
        private sealed class ResolvedRecord
        {
            public string ModuleName { get; set; }
            public string RecordName { get; set; }
        }
    }
}

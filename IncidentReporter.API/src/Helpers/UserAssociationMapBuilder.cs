/*
 * Builds a map from user id to user name for module-association values that point at the Users
 * module; the map has the shape ResolveCheckValue accepts as userIdNameMap. It walks a
 * configuration JSON with a Sections array and collects positive integer ids from qualifying
 * checks and from matching columns of table rows. It then asks UsersRepo for all the names in one
 * call. Bad JSON and repository errors both yield an empty map rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using NLog;
using IncidentReporter.DAL.Repositories;

namespace IncidentReporter.API.Helpers
{
    // Resolves stored Users.USER_ID integers to their NAME strings so that
    // module-association values targeting Users can be shown as actual user
    // names instead of integer IDs.
    public static class UserAssociationMapBuilder
    {
        /// <summary>
        /// A parse failure inside ExtractUserIdsFromConfigChecks becomes an empty id set, which
        /// BuildFromUserIds turns into an empty map without creating a repository.
        /// </summary>
        public static Dictionary<int, string> BuildForConfigChecksJson(string configChecksJson, string connectionString)
        {
            return BuildFromUserIds(ExtractUserIdsFromConfigChecks(configChecksJson), connectionString);
        }

        public static Dictionary<int, string> BuildForConfigChecksToken(JToken configChecksToken, string connectionString)
        {
            if (configChecksToken == null)
            {
                return new Dictionary<int, string>();
            }

            return BuildFromUserIds(ExtractUserIdsFromToken(configChecksToken), connectionString);
        }

        /// <summary>
        /// Ids of zero or below are removed and the rest deduplicated before the query. With no ids
        /// left, no repository is created, and a null result from GetUserNamesByUserIds is replaced
        /// by an empty map.
        /// </summary>
        public static Dictionary<int, string> BuildFromUserIds(IEnumerable<int> userIds, string connectionString)
        {
            if (userIds == null)
            {
                return new Dictionary<int, string>();
            }

            var ids = userIds.Where(id => id > 0).Distinct().ToList();
            if (!ids.Any())
            {
                return new Dictionary<int, string>();
            }

            // Any exception from creating or querying the repository is swallowed and produces an
            // empty map.
            try
            {
                var repo = new UsersRepo(connectionString);
                return repo.GetUserNamesByUserIds(ids) ?? new Dictionary<int, string>();
            }
            catch
            {
                return new Dictionary<int, string>();
            }
        }

        public static HashSet<int> ExtractUserIdsFromConfigChecks(string configChecksJson)
        {
            var ids = new HashSet<int>();
            if (string.IsNullOrWhiteSpace(configChecksJson))
                return ids;

            try
            {
                return ExtractUserIdsFromToken(JToken.Parse(configChecksJson));
            }
            catch
            {
                return ids;
            }
        }

        private static HashSet<int> ExtractUserIdsFromToken(JToken root)
        {
            var ids = new HashSet<int>();

            // A root without a Sections array is treated as having no sections, giving an empty
            // set.
            var sections = root["Sections"] as JArray ?? new JArray();

            foreach (var sec in sections)
            {
                // ── Regular checks: collect values where targetModule = "Users" ──
                var chkArr = sec["Checks"] as JArray;
                if (chkArr != null)
                {
                    foreach (var chk in chkArr)
                    {
                        // Only checks whose Type is module-association and whose
                        // CheckConfiguration.ModuleAssociationConfiguration.targetModule is Users
                        // contribute their Value.
                        if (!IsUserModuleAssociationCheck(chk)) continue;
                        CollectIntValue(chk["Value"], ids);
                    }
                }

                // ── Table rows: collect values for User-module-association columns ──
                var rows  = sec["TableConfig"]?["Rows"] as JArray;
                // Table columns use the camel-cased keys type, moduleAssociationConfiguration and
                // targetModule, unlike regular checks.
                var items = sec["TableConfig"]?["CheckConfiguration"]?["columnsItems"] as JArray;

                if (rows != null && items != null)
                {
                    // Build a set of JSON row-keys (check_N naming) for User-targeting columns
                    var userRowKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // Row cells are keyed by column position counting every column, not only user
                    // columns: with columns [text, module-association to Users], the user column's
                    // cells are read from check_2.
                    int colIdx0 = 1; // check_N starts at 1
                    foreach (var col in items)
                    {
                        string colT = col["type"]?.ToString() ?? string.Empty;
                        if (string.Equals(colT, "module-association", StringComparison.OrdinalIgnoreCase))
                        {
                            string targetModule = col["moduleAssociationConfiguration"]?["targetModule"]?.ToString() ?? string.Empty;
                            if (string.Equals(targetModule, "Users", StringComparison.OrdinalIgnoreCase))
                                userRowKeys.Add($"check_{colIdx0}");
                        }
                        colIdx0++;
                    }

                    foreach (var row in rows)
                    {
                        foreach (var key in userRowKeys)
                        {
                            CollectIntValue(row[key], ids);
                        }
                    }
                }
            }

            return ids;
        }

        // A module-association check targets Users when its CheckConfiguration.ModuleAssociationConfiguration.targetModule == "Users".
        private static bool IsUserModuleAssociationCheck(JToken chk)
        {
            string type = chk["Type"]?.ToString() ?? string.Empty;
            if (!string.Equals(type, "module-association", StringComparison.OrdinalIgnoreCase))
                return false;

            string targetModule = chk["CheckConfiguration"]?["ModuleAssociationConfiguration"]?["targetModule"]?.ToString() ?? string.Empty;
            return string.Equals(targetModule, "Users", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Accepts a single value or an array of numbers or numeric strings. For example, ["7",
        /// "x", 0, 7] adds only 7, because non-integers and values not above zero are skipped and
        /// the set ignores the repeat.
        /// </summary>
        private static void CollectIntValue(JToken val, HashSet<int> ids)
        {
            if (val == null || val.Type == JTokenType.Null) return;

            if (val.Type == JTokenType.Array)
            {
                foreach (var item in (JArray)val)
                {
                    if (int.TryParse(item.ToString(), out int id) && id > 0) ids.Add(id);
                }
            }
            else
            {
                if (int.TryParse(val.ToString(), out int id) && id > 0) ids.Add(id);
            }
        }
    }
}

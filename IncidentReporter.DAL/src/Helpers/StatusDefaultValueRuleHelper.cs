/*
 * Applies status-driven default values to checklist JSON when an item moves to a new state.
 * TryApply parses the checks document and treats every nested object with both Id and Check as a
 * check. It gathers rule values and the suspended next-action value into one map keyed by check
 * object, and writes them with SetValues. It then copies the changed values, by check name, into
 * DisplayAsColumnChecks and into the separate list-page array. The map keys are live JObjects in
 * the parsed tree, so writes land in the document that is serialised back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Helpers
{
    /// <summary>
    /// Evaluates configured status default-value rules outside the UI.
    /// This keeps API writes independent of whether a browser session ran the
    /// checklist's client-side default-value logic.
    /// </summary>
    public static class StatusDefaultValueRuleHelper
    {
        private const string StatusSourceType = "status";
        private const string EqualsCondition = "equals";
        private const string SetDefaultValueAction = "setDefaultValue";
        private const string DisplayAsColumnChecksKey = "DisplayAsColumnChecks";
        private const string CheckNameKey = "Check";
        private const string ValueKey = "Value";
        private const string DisplayValueKey = "DisplayValue";
        /// <summary>
        /// Compared with the new state name after trimming that name, ignoring case.
        /// </summary>
        private const string SuspendedStateName = "Temporarily Suspended";
        private const string NextActionCheckName = "Next action:";
        private const string SuspendedNextAction = "Validation Request";

        public static bool TryApply(
            string checksJson,
            string listPageChecksJson,
            int newStateTypeId,
            string newStateName,
            out string updatedChecksJson,
            out string updatedListPageChecksJson)
        {
            // Outputs start as the inputs, so every false return leaves the caller with unchanged
            // JSON.
            updatedChecksJson = checksJson;
            updatedListPageChecksJson = listPageChecksJson;

            if (!TryParse(checksJson, out JObject checks))
            {
                return false;
            }

            // A check is any object at any depth that carries both Id and Check. The list is built
            // once because the helpers below scan it repeatedly.
            var checkList = checks.Descendants()
                .OfType<JObject>()
                .Where(item => item["Id"] != null && item[CheckNameKey] != null)
                .ToList();
            var newValues = GetRuleValues(checkList, newStateTypeId);
            // Runs after the rule pass and skips checks that already have a value, so a
            // rule-driven value is never overwritten by the next-action default.
            AddSuspendedNextAction(checkList, newStateName, newValues);

            // Maps each check name to its new value, only for checks whose Value actually changed.
            // An empty map means nothing to save, and the method returns false.
            var changedColumns = SetValues(newValues);
            if (changedColumns.Count == 0)
            {
                return false;
            }
            UpdateColumns(checks[DisplayAsColumnChecksKey] as JArray, changedColumns);

            updatedChecksJson = checks.ToString(Formatting.None);
            // The list-page JSON must parse as an array with at least one matching column.
            // Otherwise its output stays as given, while the updated checks JSON is still
            // returned.
            if (TryParse(listPageChecksJson, out JArray listPageChecks) && UpdateColumns(listPageChecks, changedColumns))
            {
                updatedListPageChecksJson = listPageChecks.ToString(Formatting.None);
            }

            return true;
        }

        private static Dictionary<JObject, string> GetRuleValues(List<JObject> checks, int stateTypeId)
        {
            // Later matches overwrite earlier ones. When several rules target the same check, the
            // last match in document order wins.
            var values = new Dictionary<JObject, string>();

            foreach (var check in checks)
            {
                foreach (var rule in GetRules(check))
                {
                    if (IsMatchingRule(rule, stateTypeId, out var defaultValue))
                    {
                        foreach (var target in FindTargets(checks, check, rule))
                        {
                            values[target] = defaultValue;
                        }
                    }
                }
            }

            return values;
        }

        private static IEnumerable<JObject> GetRules(JObject check)
        {
            var rules = (check["CheckConfiguration"] as JObject)?["ConditionalRules"] as JArray;
            return rules?.OfType<JObject>() ?? Enumerable.Empty<JObject>();
        }

        private static IEnumerable<JObject> FindTargets(List<JObject> checks, JObject owner, JObject rule)
        {
            var targetId = Text(rule["targetFieldId"]);
            if (string.IsNullOrWhiteSpace(targetId))
            {
                return Enumerable.Empty<JObject>();
            }

            // A rule that targets its own check needs no search. Otherwise only the first check
            // with that Id is used. Ids are compared as text, so 5 and "5" match.
            return Text(owner["Id"]) == targetId
                ? new[] { owner }
                : checks.Where(check => Text(check["Id"]) == targetId).Take(1);
        }

        private static void AddSuspendedNextAction(
            List<JObject> checks,
            string stateName,
            Dictionary<JObject, string> values)
        {
            if (!IsSameText(stateName, SuspendedStateName))
            {
                return;
            }

            // Every next-action check without a rule value is set. The candidates are evaluated
            // fully before the map is written.
            foreach (var sibling in checks
                .Where(check => IsSameText(Text(check[CheckNameKey]), NextActionCheckName)
                    && !values.ContainsKey(check))
                .ToList())
            {
                values[sibling] = SuspendedNextAction;
            }
        }

        private static Dictionary<string, string> SetValues(Dictionary<JObject, string> newValues)
        {
            var updatedChecks = new Dictionary<string, string>(StringComparer.Ordinal);

            // Entries whose current Value text already equals the new value are skipped, so
            // reapplying the same state reports no change.
            foreach (var pair in newValues.Where(pair => Text(pair.Key[ValueKey]) != pair.Value))
            {
                pair.Key[ValueKey] = pair.Value;
                // DisplayValue is written only when the property already exists, so no new
                // property is added.
                if (pair.Key.Property(DisplayValueKey) != null)
                {
                    pair.Key[DisplayValueKey] = pair.Value;
                }

                // Keyed by the check's name text. Two changed checks with the same name leave the
                // later value.
                updatedChecks[Text(pair.Key[CheckNameKey])] = pair.Value;
            }

            return updatedChecks;
        }

        private static bool TryParse<T>(string json, out T token)
            where T : JToken
        {
            token = default;
            if (string.IsNullOrWhiteSpace(json))
            {
                return false;
            }

            try
            {
                // Date-like strings stay strings and numbers are read as decimal, so untouched
                // dates and numbers are not turned into DateTime or double values before the tree
                // is written back.
                using (var reader = new JsonTextReader(new StringReader(json))
                {
                    DateParseHandling = DateParseHandling.None,
                    FloatParseHandling = FloatParseHandling.Decimal
                })
                {
                    // The as cast gives null when the root has a different token type, for example
                    // an array where an object is expected. The method then returns false.
                    token = JToken.ReadFrom(reader) as T;
                }
            }
            catch (JsonException)
            {
                // Malformed JSON returns false instead of throwing.
                return false;
            }

            return token != null;
        }

        private static bool IsMatchingRule(JObject rule, int stateTypeId, out string defaultValue)
        {
            var rawDefaultValue = rule["defaultValue"];
            // Only a string default counts. A numeric or boolean defaultValue becomes empty and
            // the rule is rejected.
            defaultValue = rawDefaultValue != null && rawDefaultValue.Type == JTokenType.String
                ? rawDefaultValue.ToString()
                : string.Empty;
            return !string.IsNullOrWhiteSpace(defaultValue)
                && IsStatusDefaultValueRule(rule)
                && MatchesStateType(rule["value"], stateTypeId);
        }

        private static bool IsStatusDefaultValueRule(JObject rule)
        {
            if (Text(rule["sourceType"]) != StatusSourceType
                || Text(rule["condition"]) != EqualsCondition)
            {
                return false;
            }

            // actions must be an array containing exactly setDefaultValue. The sourceType and
            // condition comparisons are case-sensitive.
            return (rule["actions"] as JArray)?.Any(action =>
                Text(action) == SetDefaultValueAction) == true;
        }

        private static bool MatchesStateType(JToken ruleValue, int stateTypeId)
        {
            if (ruleValue == null)
            {
                return false;
            }

            // Invariant culture gives plain digits, so state type 3 becomes "3". The rule value
            // may be one value or an array such as [2, "3"], which matches if any element equals
            // it.
            var expected = stateTypeId.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (!(ruleValue is JArray values))
            {
                return Text(ruleValue) == expected;
            }

            return values.Any(item => Text(item) == expected);
        }

        private static bool UpdateColumns(JArray columns, Dictionary<string, string> changedColumns)
        {
            if (columns == null)
            {
                return false;
            }

            var changed = false;

            foreach (var column in columns.OfType<JObject>())
            {
                // A change goes to every column object that already has a property named after the
                // check. A change for Status updates each column with a Status property and adds
                // none.
                foreach (var change in changedColumns.Where(item => column.Property(item.Key) != null))
                {
                    column[change.Key] = change.Value;
                    changed = true;
                }
            }

            return changed;
        }

        private static bool IsSameText(string first, string second)
            => string.Equals(first?.Trim(), second, StringComparison.OrdinalIgnoreCase);

        private static string Text(JToken token)
            => token == null || token.Type == JTokenType.Null ? string.Empty : token.ToString();
    }
}

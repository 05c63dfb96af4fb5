using IncidentReporter.DAL.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IncidentReporter.API.Helpers
{
    /// <summary>
    /// The list-page copy of a record's checks: a JSON array of one-property objects, each naming a
    /// check by its label and holding its answer, e.g. [{"Location":"Yard 2"},{"Severity":[...]}].
    /// The V2 modules store it beside the full checks and read it back for list pages and exports.
    /// </summary>
    public static class ListPageChecksHelper
    {
        /// <summary>
        /// Builds the list-page array from checks shaped as Sections[].Checks[] (Check, Value). Checks
        /// without a label or without a value are left out. Null checks give null.
        /// </summary>
        public static string BuildListPageChecksJson(object checks)
        {
            JToken root = ToToken(checks);
            if (root == null)
            {
                return null;
            }

            var listPageChecks = new JArray();
            IEnumerable<JToken> sections = root is JArray ? root.Children() : (root["Sections"] as JArray)?.Children() ?? Enumerable.Empty<JToken>();
            foreach (var section in sections.OfType<JObject>())
            {
                foreach (var check in ((section["Checks"] as JArray) ?? new JArray()).OfType<JObject>())
                {
                    string label = check["Check"]?.ToString()?.Trim();
                    JToken value = check["Value"];
                    if (string.IsNullOrWhiteSpace(label) || value == null || value.Type == JTokenType.Null)
                    {
                        continue;
                    }

                    listPageChecks.Add(new JObject(new JProperty(label, value.DeepClone())));
                }
            }

            return listPageChecks.ToString(Formatting.None);
        }

        /// <summary>
        /// Replaces each item's list-page checks, when they were read as JSON text, by the parsed
        /// token; values already parsed, and string-typed properties, stay as they are.
        /// </summary>
        public static void NormalizeListPageChecksOnList<T, TValue>(IEnumerable<T> items, Func<T, TValue> getValue, Action<T, TValue> setValue)
        {
            if (items == null || typeof(TValue) == typeof(string))
            {
                return;
            }

            foreach (var item in items)
            {
                object value = getValue(item);
                string text = value as string ?? ((value as JValue)?.Type == JTokenType.String ? ((JValue)value).Value<string>() : null);
                if (text == null)
                {
                    continue;
                }

                object parsed = ParseForResponse(text);
                if (parsed is TValue typed)
                {
                    setValue(item, typed);
                }
            }
        }

        /// <summary>
        /// Sets each item's list-page checks from its JSON text; blank or malformed text gives null.
        /// </summary>
        public static void ParseListPageChecksStringOnList<T>(this IEnumerable<T> items, Func<T, string> getText, Action<T, JToken> setValue)
        {
            if (items == null)
            {
                return;
            }

            foreach (var item in items)
            {
                setValue(item, ParseForResponse(getText(item)) as JToken);
            }
        }

        /// <summary>
        /// The parsed token of a stored JSON text; blank text or "null" gives null, and text that
        /// is not JSON is returned as it is.
        /// </summary>
        public static object ParseForResponse(string json)
        {
            if (string.IsNullOrWhiteSpace(json) || string.Equals(json.Trim(), "null", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            try
            {
                return JToken.Parse(json);
            }
            catch (JsonReaderException)
            {
                return json;
            }
        }

        /// <summary>
        /// The first non-blank answer whose label matches one of the labels (trimmed, ignoring case),
        /// as display text; null when none matches.
        /// </summary>
        public static string GetValue(object listPageChecks, params string[] labels)
        {
            return FindValue(ToToken(listPageChecks), labels, label => label.Trim().ToLowerInvariant());
        }

        /// <summary>
        /// As GetValue on the stored JSON text, with labels compared on their letters and digits
        /// only, so "Due date:" matches "Due Date". The raw answer text is returned.
        /// </summary>
        public static string GetValueByNormalizedLabel(string listPageChecksJson, params string[] labels)
        {
            return FindValue(ToToken(listPageChecksJson), labels, NormalizeLabel, raw: true);
        }

        /// <summary>
        /// The option text of a select answer (an option object or a list of them, as JSON text);
        /// several are joined with ", ". Text that is not an option is returned as it is.
        /// </summary>
        public static string ParseOptionText(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return value;
            }

            string trimmed = value.Trim();
            if (!trimmed.StartsWith("[") && !trimmed.StartsWith("{"))
            {
                return value;
            }

            try
            {
                return ToDisplayText(JToken.Parse(trimmed));
            }
            catch (JsonReaderException)
            {
                return value;
            }
        }

        /// <summary>
        /// The assignee text for display: option lists become their texts joined with ", ", and a
        /// blank value becomes an empty string.
        /// </summary>
        public static string FormatAssignedTo(string assignedTo)
        {
            if (string.IsNullOrWhiteSpace(assignedTo))
            {
                return string.Empty;
            }

            var names = ParseOptionText(assignedTo)
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(name => name.Trim())
                .Where(name => name.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase);
            return string.Join(", ", names);
        }

        /// <summary>
        /// The names of the associated records of the named modules (ignoring case), joined with
        /// ", "; null when there are none.
        /// </summary>
        public static string GetAssociatedRecordNames(IEnumerable<AssociatedModuleRecordDto> associatedModules, params string[] moduleNames)
        {
            if (associatedModules == null || moduleNames == null || moduleNames.Length == 0)
            {
                return null;
            }

            var names = associatedModules
                .Where(record => record != null && moduleNames.Any(name => string.Equals(record.ModuleName?.Trim(), name?.Trim(), StringComparison.OrdinalIgnoreCase)))
                .Select(record => record.RecordName)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct()
                .ToList();
            return names.Count == 0 ? null : string.Join(", ", names);
        }

        /// <summary>
        /// Sets the answer of the labelled entry in the stored list-page JSON and returns the new
        /// JSON; an entry is added when none has the label. Null when the stored JSON is blank or
        /// not an array.
        /// </summary>
        public static string UpdateListPageCheckValue(string listPageChecksJson, string label, string value)
        {
            if (!(ToToken(listPageChecksJson) is JArray entries) || string.IsNullOrWhiteSpace(label))
            {
                return null;
            }

            var property = entries.OfType<JObject>()
                .SelectMany(entry => entry.Properties())
                .FirstOrDefault(p => string.Equals(p.Name.Trim(), label.Trim(), StringComparison.OrdinalIgnoreCase));
            if (property != null)
            {
                property.Value = value;
            }
            else
            {
                entries.Add(new JObject(new JProperty(label, value)));
            }

            return entries.ToString(Formatting.None);
        }

        private static string FindValue(JToken listPageChecks, string[] labels, Func<string, string> normalize, bool raw = false)
        {
            if (listPageChecks == null || labels == null || labels.Length == 0)
            {
                return null;
            }

            var wanted = new HashSet<string>(labels.Where(label => label != null).Select(normalize));
            IEnumerable<JObject> entries = listPageChecks is JArray array ? array.OfType<JObject>() : new[] { listPageChecks as JObject }.Where(entry => entry != null);
            foreach (var property in entries.SelectMany(entry => entry.Properties()))
            {
                if (!wanted.Contains(normalize(property.Name)))
                {
                    continue;
                }

                string text = raw
                    ? (property.Value.Type == JTokenType.String ? property.Value.Value<string>() : property.Value.ToString(Formatting.None))
                    : ToDisplayText(property.Value);
                if (!string.IsNullOrWhiteSpace(text))
                {
                    return text;
                }
            }

            return null;
        }

        private static string ToDisplayText(JToken value)
        {
            if (value == null || value.Type == JTokenType.Null)
            {
                return null;
            }

            if (value is JArray array)
            {
                return string.Join(", ", array.Select(ToDisplayText).Where(text => !string.IsNullOrWhiteSpace(text)));
            }

            if (value is JObject option)
            {
                JToken text = option["OptionText"] ?? option["DisplayValue"] ?? option["Name"];
                return text != null ? text.ToString() : option.ToString(Formatting.None);
            }

            return value.ToString();
        }

        private static string NormalizeLabel(string label)
        {
            return new string(label.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
        }

        private static JToken ToToken(object value)
        {
            switch (value)
            {
                case null:
                    return null;
                case JToken token:
                    return token.Type == JTokenType.String ? ParseForResponse(token.Value<string>()) as JToken : token;
                case string text:
                    return ParseForResponse(text) as JToken;
                default:
                    return JToken.FromObject(value);
            }
        }
    }
}

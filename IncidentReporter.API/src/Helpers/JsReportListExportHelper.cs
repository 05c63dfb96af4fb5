using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using JValue = Newtonsoft.Json.Linq.JValue;

namespace IncidentReporter.API.Helpers
{
    /// <summary>
    /// Slim shapers for list-page checks payloads going into list-page PDFs.
    /// The per-check metadata is stripped down to just what the list table needs.
    /// </summary>
    public static class JsReportListExportHelper
    {
        /// <summary>
        /// Converts the FE Checks JSON string into a slim array:
        ///   [{ "SectionName": "...", "Checks": [{ "Check", "Type", "Value", "DisplayValue" }], "Rows": [...] }]
        /// </summary>
        public static JArray BuildSlimChecks(string checksJson)
        {
            // The literal text "null" is checked here because it would parse to a Null token that
            // holds no sections.
            if (string.IsNullOrWhiteSpace(checksJson) || checksJson == "null")
            {
                return new JArray();
            }

            try
            {
                return BuildSlimChecks(JToken.Parse(checksJson));
            }
            catch (JsonException)
            {
                return new JArray();
            }
        }

        /// <summary>
        /// Token overload. Accepts the FE Checks shape, which is either:
        ///   (a) a JSON array of sections
        ///   (b) <c>{ "Sections": [ ... ] }</c>
        /// The returned slim array is always a plain list of sections.
        /// </summary>
        public static JArray BuildSlimChecks(JToken checksToken)
        {
            JArray result = new JArray();

            // Items in the sections array that are not objects are skipped by ResolveSections.
            foreach (JObject section in ResolveSections(checksToken))
            {
                JArray slimChecks = new JArray();

                // Rows held directly in section["Checks"] are reduced to
                // { Check, Type, Value, DisplayValue }.
                JArray rows = section["Checks"] as JArray ?? new JArray();
                // Entries in Checks that are not objects are dropped without error.
                foreach (JObject check in rows.OfType<JObject>())
                {
                    // Missing Check and Type become empty strings, while Value and DisplayValue
                    // become explicit JSON nulls, so every slim check has all four keys.
                    slimChecks.Add(new JObject
                    {
                        ["Check"] = check["Check"] ?? string.Empty,
                        ["Type"] = check["Type"] ?? string.Empty,
                        ["Value"] = check["Value"] ?? JValue.CreateNull(),
                        ["DisplayValue"] = check["DisplayValue"] ?? JValue.CreateNull()
                    });
                }

                result.Add(new JObject
                {
                    ["SectionName"] = section["SectionName"] ?? string.Empty,
                    ["Checks"] = slimChecks,
                    // ["Rows"] carries the table rows from TableConfig.Rows. Always emit the
                    // property even when empty.
                    ["Rows"] = BuildSlimTableRows(section)
                });
            }

            return result;
        }

        /// <summary>
        /// Builds a list-page payload with the module key, the "Metadata" object and the
        /// "Records" array as top-level properties.
        /// </summary>
        public static JObject BuildListPayload(string moduleKey, JObject metadata, JArray records)
        {
            return new JObject
            {
                ["Module"] = moduleKey ?? string.Empty,
                ["Metadata"] = metadata ?? new JObject(),
                ["Records"] = records ?? new JArray()
            };
        }

        /// <summary>
        /// Normalises the two shapes callers hold checks in:
        ///   - a JSON array of sections
        ///   - an object with a "Sections" property
        /// Returning everything as one sequence of sections keeps the payload and template uniform.
        /// </summary>
        private static IEnumerable<JObject> ResolveSections(JToken checksToken)
        {
            if (checksToken == null)
            {
                return Enumerable.Empty<JObject>();
            }

            // A bare array is treated as the list of sections. Any other token is searched for a
            // "Sections" array.
            if (checksToken.Type == JTokenType.Array)
            {
                return ((JArray)checksToken).OfType<JObject>();
            }

            // For a non-container token such as a plain value, the indexer throws rather than
            // returning null.
            JArray sections = checksToken["Sections"] as JArray;
            return sections == null ? Enumerable.Empty<JObject>() : sections.OfType<JObject>();
        }

        /// <summary>
        /// Translates each row of TableConfig.Rows into a display-ready object whose keys are
        /// the column headers from CheckConfiguration.columnsItems (falling back to the raw
        /// field id when a header is missing), so the list-page template can render one
        /// table per section without knowing the FE column metadata shape.
        /// </summary>
        private static JArray BuildSlimTableRows(JObject section)
        {
            JArray slimRows = new JArray();

            // The null-conditional access covers a missing TableConfig or CheckConfiguration. If
            // the value is not an array, the cast gives null.
            JArray rows = (section["TableConfig"]?["Rows"]) as JArray;
            JArray columns = (section["TableConfig"]?["CheckConfiguration"]?["columnsItems"]) as JArray;

            if (rows == null || rows.Count == 0)
            {
                return slimRows;
            }

            // Field ids are matched without regard to case, so "siteName" in a row finds the
            // header set for "SiteName".
            Dictionary<string, string> headerByField = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            if (columns != null)
            {
                foreach (JObject column in columns.OfType<JObject>())
                {
                    string field = column["field"]?.ToString();
                    if (string.IsNullOrWhiteSpace(field))
                    {
                        continue;
                    }

                    string header = column["header"]?.ToString();
                    // A column with a blank header is labelled by its field id. When a field
                    // appears twice, the later column wins.
                    headerByField[field] = string.IsNullOrWhiteSpace(header) ? field : header;
                }
            }

            foreach (JObject row in rows.OfType<JObject>())
            {
                JObject display = new JObject();
                foreach (JProperty property in row.Properties())
                {
                    string label;
                    // Row properties with no matching column keep their raw name as the label.
                    if (!headerByField.TryGetValue(property.Name, out label))
                    {
                        label = property.Name;
                    }

                    // If two fields share one header, the later property overwrites the earlier
                    // one in the display row.
                    display[label] = property.Value ?? JValue.CreateNull();
                }

                slimRows.Add(display);
            }

            return slimRows;
        }
    }
}

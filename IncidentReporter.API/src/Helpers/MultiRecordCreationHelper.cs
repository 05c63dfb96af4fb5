/*
 * Splits one checks JSON payload into a separate copy for each row when the first section carries
 * MultiRecordValues, an object that maps each check Id to an array of per-row values.
 * TryExpandChecks works on clones, so the caller's token is never changed. Where expansion does
 * not apply, it returns the payload as a single entry. Otherwise the row count is the length of
 * the longest array. Each row starts from a fresh copy of the input, gets its values and its
 * DisplayAsColumnChecks entry filled in, and then has the MultiRecordValues metadata removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.API.Helpers
{
    public static class MultiRecordCreationHelper
    {
        private const string SectionsPropertyName = "Sections";
        private const string ChecksPropertyName = "Checks";
        private const string MultiRecordValuesPropertyName = "MultiRecordValues";
        private const string DisplayAsColumnChecksPropertyName = "DisplayAsColumnChecks";
        private const string CheckIdPropertyName = "Id";
        private const string ValuePropertyName = "Value";

        /// <summary>
        /// Returns false only when a MultiRecordValues property is not an array or a row clone
        /// fails, and in both cases expandedChecks stays empty. Every true result holds at least
        /// one entry.
        /// </summary>
        public static bool TryExpandChecks(JToken checks, out List<JToken> expandedChecks, out string errorMessage)
        {
            expandedChecks = new List<JToken>();
            errorMessage = null;

            if (checks == null)
            {
                // A null payload still gives one (null) entry, so the caller handles exactly one
                // record.
                expandedChecks.Add(null);
                return true;
            }

            var normalizedChecks = checks.DeepClone();
            if (!(normalizedChecks is JObject checksRoot))
            {
                expandedChecks.Add(normalizedChecks);
                return true;
            }

            // In these fallback cases the clone is returned with its MultiRecordValues, if any,
            // left in place.
            if (!(checksRoot[SectionsPropertyName] is JArray sections) || !sections.Any())
            {
                expandedChecks.Add(checksRoot);
                return true;
            }

            if (!(sections[0] is JObject firstSection))
            {
                expandedChecks.Add(checksRoot);
                return true;
            }

            if (!(firstSection[MultiRecordValuesPropertyName] is JObject multiRecordValues) || !multiRecordValues.Properties().Any())
            {
                expandedChecks.Add(checksRoot);
                return true;
            }

            // Keys are matched without regard to case, so check Ids that differ only in case
            // resolve to the same array, and the later one wins.
            var rowValuesByCheckId = new Dictionary<string, JArray>(StringComparer.OrdinalIgnoreCase);
            var totalRows = 0;

            foreach (var property in multiRecordValues.Properties())
            {
                if (!(property.Value is JArray rowArray))
                {
                    errorMessage = $"Invalid MultiRecordValues format for check '{property.Name}'. Expected an array of values.";
                    return false;
                }

                rowValuesByCheckId[property.Name] = rowArray;
                // Example: {"a":[1,2,3],"b":["x"]} gives 3 rows, and check b gets "x" in row 0 and
                // null in rows 1 and 2.
                totalRows = Math.Max(totalRows, rowArray.Count);
            }

            // When every array is empty, one entry is returned with the metadata stripped.
            if (totalRows <= 0)
            {
                RemoveMultiRecordMetadata(checksRoot);
                expandedChecks.Add(checksRoot);
                return true;
            }

            for (var rowIndex = 0; rowIndex < totalRows; rowIndex++)
            {
                var rowChecks = checks.DeepClone() as JObject;
                if (rowChecks == null)
                {
                    errorMessage = "Unable to clone multi-record checks payload.";
                    return false;
                }

                ApplyRowValues(rowChecks, rowIndex, rowValuesByCheckId);
                ApplyRowDisplayAsColumnChecks(rowChecks, rowIndex);
                RemoveMultiRecordMetadata(rowChecks);
                expandedChecks.Add(rowChecks);
            }

            return true;
        }

        /// <summary>
        /// Only checks in the first section's Checks array that have a non-blank Id found in the
        /// map are changed. All other checks keep their existing Value.
        /// </summary>
        private static void ApplyRowValues(JObject root, int rowIndex, Dictionary<string, JArray> rowValuesByCheckId)
        {
            if (root == null || rowValuesByCheckId == null || rowValuesByCheckId.Count == 0)
            {
                return;
            }

            if (!(root[SectionsPropertyName] is JArray sections) || !sections.Any())
            {
                return;
            }

            if (!(sections[0] is JObject firstSection))
            {
                return;
            }

            if (!(firstSection[ChecksPropertyName] is JArray sectionChecks) || !sectionChecks.Any())
            {
                return;
            }

            foreach (var checkToken in sectionChecks)
            {
                if (!(checkToken is JObject checkObject))
                {
                    continue;
                }

                var checkId = checkObject[CheckIdPropertyName]?.ToString();
                if (string.IsNullOrWhiteSpace(checkId) || !rowValuesByCheckId.ContainsKey(checkId))
                {
                    continue;
                }

                var rowValues = rowValuesByCheckId[checkId];
                var rowValue = rowIndex < rowValues.Count ? rowValues[rowIndex] : null;
                // Cloning keeps separate row payloads from sharing one value token.
                checkObject[ValuePropertyName] = rowValue?.DeepClone();
            }
        }

        /// <summary>
        /// Expects a root DisplayAsColumnChecks array with one element per row, e.g. row 1 of [p,
        /// q] becomes [q]. A row with no element loses the property altogether.
        /// </summary>
        private static void ApplyRowDisplayAsColumnChecks(JObject root, int rowIndex)
        {
            if (root == null)
            {
                return;
            }

            if (!(root[DisplayAsColumnChecksPropertyName] is JArray fullArray))
            {
                return;
            }

            if (rowIndex >= 0 && rowIndex < fullArray.Count)
            {
                root[DisplayAsColumnChecksPropertyName] = new JArray(fullArray[rowIndex].DeepClone());
                return;
            }

            root.Remove(DisplayAsColumnChecksPropertyName);
        }

        /// <summary>
        /// Removes MultiRecordValues from the first section only.
        /// </summary>
        private static void RemoveMultiRecordMetadata(JObject root)
        {
            if (root == null)
            {
                return;
            }

            if (!(root[SectionsPropertyName] is JArray sections) || !sections.Any())
            {
                return;
            }

            if (!(sections[0] is JObject firstSection))
            {
                return;
            }

            firstSection.Remove(MultiRecordValuesPropertyName);
        }
    }
}

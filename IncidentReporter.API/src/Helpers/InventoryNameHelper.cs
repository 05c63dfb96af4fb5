using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.API.Helpers
{
    /// <summary>
    /// Builds the name of an Inventory item from a submitted Inventory checks document.
    ///
    /// The name comes from the "Item Name" check, which is looked up by its check name
    /// rather than by position, so a section that is re-ordered or has something else
    /// added cannot break the item's name.
    /// </summary>
    public static class InventoryNameHelper
    {
        private const string ItemNameCheck = "Item Name";
        private const string ItemIdCheck = "Item Id/Code";
        private const string NameSeparator = " ";

        /// <summary>
        /// Returns the inventory item's name, trimmed.
        ///
        /// A brand new submission may carry no checks at all, so the name is built from
        /// whatever is there. Returns null when there is nothing at all, so a caller can
        /// tell "no name" apart from "name unchanged".
        /// </summary>
        public static string BuildInventoryName(JToken checks)
        {
            var root = checks as JObject;
            var sections = root?["Sections"] as JArray;
            if (sections == null)
            {
                return null;
            }

            string itemNameValue = null;
            string itemIdValue = null;

            foreach (var section in sections)
            {
                var sectionChecks = section?["Checks"] as JArray;
                if (sectionChecks == null)
                {
                    continue;
                }

                foreach (var check in sectionChecks)
                {
                    // Check names are trimmed before comparison, so " Item Name " still matches. A
                    // check with no name is passed over.
                    var checkName = check?["Check"]?.ToString()?.Trim();
                    if (string.IsNullOrEmpty(checkName))
                    {
                        continue;
                    }

                    // Only the first non-empty "Item Name" value is kept, across all sections. A
                    // later check with the same name never overwrites it. A match whose value is
                    // null or empty leaves the slot open for a later match.
                    if (string.IsNullOrEmpty(itemNameValue)
                        && string.Equals(checkName, ItemNameCheck, System.StringComparison.OrdinalIgnoreCase))
                    {
                        itemNameValue = GetCheckValue(check);
                    }
                    else if (string.IsNullOrEmpty(itemIdValue)
                        && string.Equals(checkName, ItemIdCheck, System.StringComparison.OrdinalIgnoreCase))
                    {
                        itemIdValue = GetCheckValue(check);
                    }
                }
            }

            // Blank or whitespace-only values add nothing, so a document whose values are all
            // blank returns null rather than an empty string.
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(itemNameValue))
            {
                parts.Add(itemNameValue.Trim());
            }
            if (!string.IsNullOrWhiteSpace(itemIdValue))
            {
                parts.Add(itemIdValue.Trim());
            }

            // Parts are joined by one space, for example "Pump" and "P-01" give "Pump P-01". A
            // single part is returned on its own.
            return parts.Any() ? string.Join(NameSeparator, parts) : null;
        }

        /// <summary>
        /// A check's stored value, as plain text. Null when the check has no value.
        ///
        /// Checks are one of a number of types, so the stored value can be a string,
        /// a number, or a boolean - all of which are taken as their text form.
        /// </summary>
        private static string GetCheckValue(JToken check)
        {
            var value = check?["Value"];
            // An explicit JSON null is treated the same as a missing Value.
            if (value == null || value.Type == JTokenType.Null)
            {
                return null;
            }

            // Numbers and booleans come back as their JSON text, for example "12" or "True".
            return value.ToString();
        }
    }
}

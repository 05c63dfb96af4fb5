/*
 * Turns a submitted breakdown or maintenance form's JSON into spare-part totals per inventory
 * item, and compares two such totals. ResolveSectionConfig reads an optional section filter from
 * page flags. ExtractConsumptionByInventoryId walks the form's Sections and picks the tables that
 * match that filter or, without one, that have an inventory column and a number column. Column
 * names and item options come from the table's columnsItems, or otherwise from the section's
 * checks by position. ComputeConsumptionDelta keeps only the items whose amount changed between
 * two totals. The class keeps no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IncidentReporter.DAL.Models;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.API.Helpers
{
    /// <summary>
    /// Works out how much of each inventory item a breakdown or maintenance submission
    /// consumed, from its Spare Parts table.
    ///
    /// The table is a section table on the submission's form. Its columns hold the
    /// inventory item used and how many were used.
    /// </summary>
    public static class BreakdownSparePartsStockHelper
    {
        /// <summary>
        /// Optional filter naming the Spare Parts section. The id, the name or both may be set, and
        /// a section that matches either one is enough.
        /// </summary>
        public sealed class SparePartsSectionConfig
        {
            public int? SectionId { get; set; }
            public string SectionName { get; set; }

            /// <summary>
            /// False when neither value is set. ExtractConsumptionByInventoryId then recognises the
            /// table by its columns instead of by id or name.
            /// </summary>
            public bool HasSectionFilter => SectionId.HasValue || !string.IsNullOrWhiteSpace(SectionName);
        }

        /// <summary>
        /// Reads both settings from the page flags scoped to the breakdown/maintenance module,
        /// passing null as the fallback for each.
        /// </summary>
        public static SparePartsSectionConfig ResolveSectionConfig(OrganisationPreferences preferences, int breakdownMaintenanceModuleId)
        {
            var id = Utils.GetModuleScopedValueFromPageFlags<int?>(
                preferences,
                breakdownMaintenanceModuleId,
                "BreakdownMaintenanceSparePartsSectionId",
                null);

            var name = Utils.GetModuleScopedValueFromPageFlags<string>(
                preferences,
                breakdownMaintenanceModuleId,
                "BreakdownMaintenanceSparePartsSectionName",
                null);

            return new SparePartsSectionConfig
            {
                SectionId = id,
                SectionName = string.IsNullOrWhiteSpace(name) ? null : name.Trim()
            };
        }

        /// <summary>
        /// Reads every Spare Parts table in a submitted form and totals the quantity
        /// used per inventory item, keyed by the item's id.
        ///
        /// A row with no inventory item, or with a zero, negative or non numeric quantity, is
        /// skipped rather than recorded as zero - it represents no consumption at all.
        /// </summary>
        public static Dictionary<int, decimal> ExtractConsumptionByInventoryId(JToken checksToken, int inventoryModuleId, SparePartsSectionConfig sectionConfig = null)
        {
            // One dictionary collects rows from every matching section, so an item used in two
            // tables is totalled once across both.
            var consumption = new Dictionary<int, decimal>();
            // A null checks token, or a document without a Sections array, gives an empty result
            // rather than an error.
            var sections = (checksToken?["Sections"]) as JArray;
            if (sections == null)
            {
                return consumption;
            }

            foreach (var section in sections)
            {
                // With a filter set, only sections matching it by id or name are read. Without
                // one, a section is also read when its association column names the Inventory
                // module or carries the given inventory module id, and it has a number column.
                if (!IsSparePartsTableSection(section, sectionConfig)
                    && !((sectionConfig == null || !sectionConfig.HasSectionFilter)
                        && HasInventoryAssociationColumn(section, inventoryModuleId)))
                {
                    continue;
                }

                MergeSectionConsumption(consumption, section, inventoryModuleId);
            }

            return consumption;
        }

        private static bool IsSparePartsTableSection(JToken section, SparePartsSectionConfig sectionConfig)
        {
            var tableConfig = section?["TableConfig"] as JObject;
            // Only sections whose TableConfig holds a Rows array can be Spare Parts tables, so
            // anything else is rejected before the flag is read.
            if (!(tableConfig?["Rows"] is JArray))
            {
                return false;
            }

            var isSectionTable = section?["IsSectionTable"] != null
                && section["IsSectionTable"].Value<bool?>() == true;

            // A section without the IsSectionTable flag is still recognised by its table.
            var hasTableConfig = tableConfig != null;

            if (!isSectionTable && !hasTableConfig)
            {
                return false;
            }

            if (sectionConfig == null || !sectionConfig.HasSectionFilter)
            {
                // No flag configured: fall back to recognising the table by what the
                // Spare Parts table looks like - it has a link back to inventory.
                return HasInventoryAssociationColumn(section, null);
            }

            // The id is compared first. A section whose SectionId is missing or not an integer
            // falls through to the name check.
            if (sectionConfig.SectionId.HasValue
                && section?["SectionId"] is JToken sectionIdToken
                && sectionIdToken.Value<int?>() is int sectionId
                && sectionId == sectionConfig.SectionId.Value)
            {
                return true;
            }

            // Section names are trimmed and compared ignoring case, so " spare parts " matches a
            // configured "Spare Parts".
            if (!string.IsNullOrWhiteSpace(sectionConfig.SectionName)
                && string.Equals(
                    section?["SectionName"]?.ToString()?.Trim(),
                    sectionConfig.SectionName,
                    StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// True only when both an inventory column and a quantity column resolve; an inventory
        /// column alone is not enough. A null module id limits the match to associations that name
        /// the Inventory module.
        /// </summary>
        private static bool HasInventoryAssociationColumn(JToken section, int? inventoryModuleId)
        {
            var hasTableColumns = TryResolveTableColumns(
                section,
                inventoryModuleId,
                out _,
                out _);

            return hasTableColumns;
        }

        private static void MergeSectionConsumption(Dictionary<int, decimal> consumption, JToken section, int inventoryModuleId)
        {
            // A section lacking either the item column or the quantity column adds nothing.
            if (!TryResolveTableColumns(
                    section,
                    inventoryModuleId,
                    out var inventoryField,
                    out var quantityField))
            {
                return;
            }

            var tableRows = section["TableConfig"]?["Rows"] as JArray;
            if (tableRows == null)
            {
                return;
            }

            // Inventory item columns may not include options. When there are no options
            // in the column config, the item id is read straight from the stored value.
            var columnsDef = section["TableConfig"]?["CheckConfiguration"]?["columnsItems"] as JArray;
            JArray inventoryOptions = null;
            // With a column configuration, the options come from the item whose field equals the
            // inventory field, ignoring case. If that item has no options array, the options stay
            // null and row values are read as plain ids.
            if (columnsDef != null && columnsDef.Count > 0)
            {
                foreach (JObject colObj in columnsDef)
                {
                    if (colObj == null)
                    {
                        continue;
                    }

                    var fieldValue = colObj["field"]?.ToString();
                    if (!string.IsNullOrWhiteSpace(fieldValue)
                        && string.Equals(fieldValue, inventoryField, StringComparison.OrdinalIgnoreCase))
                    {
                        inventoryOptions = colObj["options"] as JArray;
                        break;
                    }
                }
            }
            else
            {
                // Row fields are named for their column's position (check_1, check_2, ...),
                // so check_N picks up the options of the Nth check of the section.
                var viewEngineChecks = section["Checks"] as JArray;

                // For example, inventoryField "check_3" with four checks reads Checks[2]. A field
                // outside 1..Count leaves the options null.
                if (viewEngineChecks != null
                    && viewEngineChecks.Count > 0
                    && inventoryField != null
                    && inventoryField.StartsWith("check_")
                    && int.TryParse(inventoryField.Substring("check_".Length), out var columnIndex)
                    && columnIndex > 0
                    && columnIndex <= viewEngineChecks.Count)
                {
                    var column = viewEngineChecks[columnIndex - 1] as JObject;
                    // Options may sit under the column's CheckConfiguration or directly on the
                    // column; the CheckConfiguration ones are preferred.
                    var columnOptions =
                        column?["CheckConfiguration"]?["options"] as JArray
                        ?? column?["options"] as JArray;

                    inventoryOptions = columnOptions;
                }
            }

            foreach (var row in tableRows)
            {
                var inventoryValue = row?[inventoryField];
                // A row whose item cannot be resolved is skipped before its quantity is read.
                if (!TryParseInventoryId(inventoryValue, inventoryOptions, out var inventoryId))
                {
                    continue;
                }

                var quantityValue = row?[quantityField];
                // Quantity parsing is shared with InventoryStockHelper. JSON numbers are taken as
                // they are, and text is parsed with the invariant culture, so a dot is the decimal
                // separator.
                if (!InventoryStockHelper.TryParseQuantity(quantityValue, out var quantity))
                {
                    continue;
                }

                // For example, rows (item 7, "2"), (item 7, "3") and (item 9, "0") give {7: 5}.
                // Item 9 is left out, not stored as zero.
                if (quantity <= 0)
                {
                    continue;
                }

                if (consumption.ContainsKey(inventoryId))
                {
                    consumption[inventoryId] += quantity;
                }
                else
                {
                    consumption[inventoryId] = quantity;
                }
            }
        }

        private static bool TryResolveTableColumns(
            JToken section,
            int? inventoryModuleId,
            out string inventoryField,
            out string quantityField)
        {
            inventoryField = null;
            quantityField = null;

            // Prefer the table's column configuration when it is present; otherwise the
            // section's checks give the columns, named check_1, check_2, ... by position.
            var columnsDef = section["TableConfig"]?["CheckConfiguration"]?["columnsItems"] as JArray;
            // Once a non-empty columnsItems array exists, the section's checks are never
            // consulted, even if no columns resolve from it.
            if (columnsDef != null && columnsDef.Count > 0)
            {
                return TryResolveColumnsFromItems(columnsDef, inventoryModuleId, out inventoryField, out quantityField);
            }

            var viewEngineChecks = section["Checks"] as JArray;
            if (viewEngineChecks == null || viewEngineChecks.Count == 0)
            {
                return false;
            }

            // Checks that are not objects are skipped but still use up a position, so each field
            // name stays tied to the check's index in the array.
            for (var index = 0; index < viewEngineChecks.Count; index++)
            {
                var check = viewEngineChecks[index] as JObject;
                if (check == null)
                {
                    continue;
                }

                var fieldName = $"check_{index + 1}";
                var columnType = ResolveColumnType(check);

                // If several columns link to inventory, the last one wins, because each match
                // overwrites inventoryField. A column that matches as inventory is never taken as
                // the quantity.
                if (IsInventoryAssociationColumn(check, columnType, inventoryModuleId))
                {
                    inventoryField = fieldName;
                    continue;
                }

                // The quantity column is the first number-typed column. For example, checks typed
                // text, module-association to Inventory, number, number give check_2 as the item
                // and check_3 as the quantity.
                if (string.IsNullOrWhiteSpace(quantityField)
                    && string.Equals(columnType, "number", StringComparison.OrdinalIgnoreCase))
                {
                    quantityField = fieldName;
                }
            }

            return !string.IsNullOrWhiteSpace(inventoryField) && !string.IsNullOrWhiteSpace(quantityField);
        }

        private static bool TryResolveColumnsFromItems(
            JArray columnsItems,
            int? inventoryModuleId,
            out string inventoryField,
            out string quantityField)
        {
            inventoryField = null;
            quantityField = null;

            foreach (JObject obj in columnsItems)
            {
                if (obj == null)
                {
                    continue;
                }

                // Works like the positional path in TryResolveTableColumns. Here the names come
                // from each item's "field" and the type from its lowercase "type" key, and items
                // without a field are skipped.
                var fieldName = obj["field"]?.ToString();
                if (string.IsNullOrWhiteSpace(fieldName))
                {
                    continue;
                }

                var columnType = obj["type"]?.ToString() ?? string.Empty;

                if (IsInventoryAssociationColumn(obj, columnType, inventoryModuleId))
                {
                    inventoryField = fieldName;
                    continue;
                }

                if (string.IsNullOrWhiteSpace(quantityField)
                    && string.Equals(columnType, "number", StringComparison.OrdinalIgnoreCase))
                {
                    quantityField = fieldName;
                }
            }

            return !string.IsNullOrWhiteSpace(inventoryField) && !string.IsNullOrWhiteSpace(quantityField);
        }

        /// <summary>
        /// A column holds an inventory item when its type is "module-association" and its
        /// association targets the Inventory module, either by module id or by module name.
        /// </summary>
        private static bool IsInventoryAssociationColumn(
            JObject column,
            string columnType,
            int? inventoryModuleId)
        {
            var typeMatches = string.Equals(columnType, "module-association", StringComparison.OrdinalIgnoreCase);
            if (!typeMatches)
            {
                return false;
            }

            // The association settings and their keys are looked up under both camel and Pascal
            // case.
            var config = column["moduleAssociationConfiguration"]
                ?? column["ModuleAssociationConfiguration"];
            if (config == null)
            {
                return false;
            }

            if (inventoryModuleId.HasValue)
            {
                // A missing target id counts as 0. An id that does not match falls through to the
                // name check, so a column whose target module is named "Inventory" still matches
                // with a different id.
                var moduleId = config["targetModuleId"]?.Value<int?>()
                    ?? config["TargetModuleId"]?.Value<int?>()
                    ?? 0;
                if (moduleId == inventoryModuleId.Value)
                {
                    return true;
                }
            }

            var targetModuleName = config["targetModule"]?.ToString() ?? config["TargetModule"]?.ToString();
            return string.Equals(targetModuleName, "Inventory", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A form's column configuration stores the type in either "Type" or
        /// "type" depending on how the payload was serialised. Both are checked.
        /// </summary>
        private static string ResolveColumnType(JObject column)
        {
            var type = column["Type"]?.ToString() ?? column["type"]?.ToString();

            return type ?? string.Empty;
        }

        /// <summary>
        /// An Inventory item can arrive in a grid row as anything - an id, a typed uid,
        /// the option's text, or a nested object. Every one of those has to resolve.
        /// </summary>
        private static bool TryParseInventoryId(JToken valueToken, JArray options, out int inventoryId)
        {
            // On failure the id stays 0.
            inventoryId = 0;
            if (valueToken == null || valueToken.Type == JTokenType.Null)
            {
                return false;
            }

            // Object values are resolved only through their OptionId; options and text are not
            // used for them, and an id of zero or less fails.
            if (valueToken.Type == JTokenType.Object)
            {
                var obj = valueToken as JObject;
                var optionIdToken = obj?["OptionId"] ?? obj?["optionId"];
                if (optionIdToken != null && (optionIdToken.Value<int?>() ?? 0) > 0)
                {
                    inventoryId = optionIdToken.Value<int?>() ?? 0;

                    return true;
                }

                return false;
            }

            // An array resolves to its first element that parses, and later elements are ignored.
            if (valueToken.Type == JTokenType.Array)
            {
                foreach (var item in valueToken)
                {
                    if (TryParseInventoryId(item, options, out inventoryId))
                    {
                        return true;
                    }
                }

                return false;
            }

            var text = valueToken.ToString()?.Trim();
            // When options are present, a scalar must match one of them; the plain-integer reading
            // below is not tried. An empty options array therefore rejects every row.
            if (options != null)
            {
                foreach (JObject optionObj in options)
                {
                    if (optionObj == null)
                    {
                        continue;
                    }

                    var optionId = optionObj["OptionId"]?.Value<int?>() ?? 0;
                    var optionText = optionObj["OptionText"]?.ToString();
                    var optionUid = optionObj["OptionUid"]?.ToString() ?? optionObj["uid"]?.ToString();

                    if (string.IsNullOrEmpty(text))
                    {
                        continue;
                    }

                    // Each option is tried against its id, then its text, then its uid, before the
                    // next option is tried. For example, options [{OptionId: 7, OptionText:
                    // "Bearing"}] resolve both "7" and "bearing" to 7. Options with an id of zero
                    // or less never match.
                    if (optionId > 0 && string.Equals(optionId.ToString(), text, StringComparison.OrdinalIgnoreCase))
                    {
                        inventoryId = optionId;

                        return true;
                    }

                    if (optionId > 0
                        && !string.IsNullOrWhiteSpace(optionText)
                        && string.Equals(optionText.Trim(), text, StringComparison.OrdinalIgnoreCase))
                    {
                        inventoryId = optionId;

                        return true;
                    }

                    if (optionId > 0
                        && !string.IsNullOrWhiteSpace(optionUid)
                        && string.Equals(optionUid.Trim(), text, StringComparison.OrdinalIgnoreCase))
                    {
                        inventoryId = optionId;

                        return true;
                    }
                }

                return false;
            }

            // Without options the value must be a positive integer. "12" gives 12, while "0", "-3"
            // or "12.5" fail.
            if (!string.IsNullOrEmpty(text) && int.TryParse(text, out var parsedId) && parsedId > 0)
            {
                inventoryId = parsedId;

                return true;
            }

            return false;
        }

        /// <summary>
        /// Stock is adjusted by the change in consumption, not the total. Editing a
        /// breakdown that already counted 5 of an item while the new version counts 3
        /// must give the item back 2 - crediting the whole amount back would overstate
        /// the stock.
        /// </summary>
        public static Dictionary<int, decimal> ComputeConsumptionDelta(Dictionary<int, decimal> oldConsumption, Dictionary<int, decimal> newConsumption)
        {
            // A positive change means more of the item is used than before; a negative change
            // means less. Items whose change is zero are not returned.
            var delta = new Dictionary<int, decimal>();
            var itemIds = new HashSet<int>();

            // Null dictionaries are read as empty. A null old total gives the full new amounts,
            // and a null new total gives the old amounts negated.
            if (oldConsumption != null)
            {
                foreach (var id in oldConsumption.Keys)
                {
                    itemIds.Add(id);
                }
            }

            if (newConsumption != null)
            {
                foreach (var id in newConsumption.Keys)
                {
                    itemIds.Add(id);
                }
            }

            foreach (var itemId in itemIds)
            {
                var oldValue = 0m;
                var newValue = 0m;

                if (oldConsumption != null)
                {
                    oldConsumption.TryGetValue(itemId, out oldValue);
                }

                if (newConsumption != null)
                {
                    newConsumption.TryGetValue(itemId, out newValue);
                }

                // For example, old {7: 4} and new {7: 4, 9: 2} give {9: 2}; item 7 is dropped
                // because its change is zero.
                var change = newValue - oldValue;
                if (change == 0)
                {
                    continue;
                }

                delta[itemId] = change;
            }

            return delta;
        }
    }
}

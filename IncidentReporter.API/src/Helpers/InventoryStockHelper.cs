using System;
using System.Globalization;
using IncidentReporter.DAL.Models;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.API.Helpers
{
    /// <summary>
    /// Keeps an inventory item's Physical Stock in step with breakdown or maintenance
    /// work that uses it.
    ///
    /// "Physical Stock" is a check in an Inventory form. It is configured per
    /// organisation in the Inventory module's page flags. When no check is configured
    /// there, reading or writing the stock does nothing.
    /// </summary>
    public static class InventoryStockHelper
    {
        /// <summary>
        /// Which check in an Inventory form holds Physical Stock for an organisation.
        /// Id is preferred over Name so a rename of the check does not silently
        /// detach the setting.
        /// </summary>
        public sealed class StockFieldConfig
        {
            public string CheckId { get; set; }
            public string CheckName { get; set; }

            /// <summary>
            /// Either the id or the name is enough. When both are blank, stock is neither read nor
            /// written for the organisation.
            /// </summary>
            public bool IsConfigured => !string.IsNullOrWhiteSpace(CheckId) || !string.IsNullOrWhiteSpace(CheckName);
        }

        public static StockFieldConfig ResolveStockFieldConfig(OrganisationPreferences preferences, int inventoryModuleId)
        {
            var id = Utils.GetModuleScopedValueFromPageFlags<string>(
                preferences,
                inventoryModuleId,
                "InventoryPhysicalStockCheckId",
                null);

            var name = Utils.GetModuleScopedValueFromPageFlags<string>(
                preferences,
                inventoryModuleId,
                "InventoryPhysicalStockCheckName",
                null);

            // Whitespace-only page flag values become null, so IsConfigured treats them as unset.
            return new StockFieldConfig
            {
                CheckId = string.IsNullOrWhiteSpace(id) ? null : id.Trim(),
                CheckName = string.IsNullOrWhiteSpace(name) ? null : name.Trim()
            };
        }

        /// <summary>
        /// Finds the Physical Stock check's current value in a submitted checks document.
        /// </summary>
        /// <param name="stock">The value as a decimal. Zero when the value is empty or not a number.</param>
        public static bool TryGetStockQuantity(JToken checksToken, StockFieldConfig config, out decimal stock)
        {
            // Stock is zero on every false return, so a caller that reads it regardless gets 0.
            stock = 0m;
            if (config == null || !config.IsConfigured)
            {
                return false;
            }

            var check = FindStockCheck(checksToken, config);
            if (check == null)
            {
                return false;
            }

            // A check that is found but holds an empty or non-numeric value also returns false.
            // That case cannot be told apart from a missing check.
            return TryParseQuantity(check["Value"], out stock);
        }

        /// <summary>
        /// Writes a new Physical Stock value into a submitted checks document, in place.
        /// The value is written as text because that is how Inventory forms store every check.
        /// </summary>
        public static bool TrySetStockQuantity(JToken checksToken, StockFieldConfig config, decimal newStock)
        {
            if (config == null || !config.IsConfigured)
            {
                return false;
            }

            var check = FindStockCheck(checksToken, config);
            if (check == null)
            {
                return false;
            }

            // Replaces whatever token was there with a string. Only the first matching check is
            // changed.
            check["Value"] = FormatStockValue(newStock);
            return true;
        }

        private static JObject FindStockCheck(JToken checksToken, StockFieldConfig config)
        {
            var sections = (checksToken?["Sections"]) as JArray;
            if (sections == null)
            {
                return null;
            }

            foreach (var section in sections)
            {
                var checks = section?["Checks"] as JArray;
                if (checks == null)
                {
                    continue;
                }

                // The first match in document order wins, across all sections.
                foreach (JObject check in checks)
                {
                    if (MatchesStockCheck(check, config))
                    {
                        return check;
                    }
                }
            }

            return null;
        }

        private static bool MatchesStockCheck(JObject check, StockFieldConfig config)
        {
            if (check == null)
            {
                return false;
            }

            // A check matches on either its Id or its name, compared case-insensitively. With both
            // configured, a check with a different Id but the configured name still matches.
            if (!string.IsNullOrWhiteSpace(config.CheckId))
            {
                var id = check["Id"]?.ToString()?.Trim();
                if (string.Equals(id, config.CheckId, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            if (!string.IsNullOrWhiteSpace(config.CheckName))
            {
                var name = check["Check"]?.ToString()?.Trim();
                if (string.Equals(name, config.CheckName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        internal static bool TryParseQuantity(JToken valueToken, out decimal quantity)
        {
            quantity = 0m;
            if (valueToken == null || valueToken.Type == JTokenType.Null)
            {
                return false;
            }

            // JSON numbers are converted directly, so no culture-dependent text parsing applies to
            // them.
            if (valueToken.Type == JTokenType.Integer || valueToken.Type == JTokenType.Float)
            {
                quantity = valueToken.Value<decimal>();
                return true;
            }

            var text = valueToken.ToString()?.Trim();
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            // This uses invariant culture with NumberStyles.Number. "1,250.5" parses as 1250.5,
            // "-3" is accepted, and "1.250,5" and exponent forms fail.
            return decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out quantity);
        }

        internal static string FormatStockValue(decimal value)
        {
            // Keep the written form clean for whole numbers - no trailing ".00".
            if (value == decimal.Truncate(value))
            {
                // Truncate drops the stored scale, so 5.00m is written as "5". A fractional value
                // keeps its scale, so 2.50m stays "2.50".
                return decimal.Truncate(value).ToString(CultureInfo.InvariantCulture);
            }

            return value.ToString(CultureInfo.InvariantCulture);
        }
    }
}

/*
 * Turns a stored check (a JSON object with Type, Value and, optionally, DisplayValue, CheckOptions
 * and SignatureConfiguration) into the text shown in exports. ResolveCheckValue reads those fields
 * and answers signature checks, and module-association checks that already carry display text.
 * Everything else goes to ResolveCheckValueByType, which folds legacy type names into the newer
 * ones through NormalizeCheckType and dispatches to one resolver or formatter per type.
 * Option-based types look the stored id up in CheckOptions by OptionId and fall back to the raw
 * id. Date and time values are reparsed and printed with patterns from app settings, and empty or
 * unusable input ends in DefaultNaValue.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;
using NLog;

namespace IncidentReporter.API.Helpers
{
    /// <summary>
    /// Centralized check value processing for all export methods.
    /// Handles resolution of stored values to display values based on check type.
    /// Supports both Old Style (FreeText, RadioButton, SingleSelect, MultiSelect) and New Style (text, radio, select) check types.
    /// </summary>
    public class CheckValueProcessor
    {
        #region Configuration

        /// <summary>
        /// Read once, when the class is first used, so a changed DEFAULT_NA_VALUE setting is not
        /// seen by the running process. Every resolver and formatter returns this string for
        /// missing or unparseable input.
        /// </summary>
        private static readonly string DefaultNaValue = ConfigurationManager.AppSettings["DEFAULT_NA_VALUE"] ?? "N/A";

        #endregion

        #region Check Type Mappings

        /// <summary>
        /// New style check types (v2.0 configuration).
        /// </summary>
        public static class NewCheckTypes
        {
            /// <summary>
            /// ResolveCheckValueByType compares the trimmed, lowercased, normalized type against
            /// these strings, so each must stay lowercase. Names containing a space or hyphen must
            /// match the stored Type exactly, apart from case and outer whitespace.
            /// </summary>
            public const string Text = "text";
            public const string TextArea = "textarea";
            public const string Radio = "radio";
            public const string Select = "select";
            public const string CheckBox = "checkbox";
            public const string Date = "date";
            public const string Time = "time";
            public const string DateTime = "datetime";
            public const string Number = "number";
            public const string Email = "email";
            public const string File = "file";
            public const string Equation = "equation";
            public const string Matrix = "matrix";
            public const string Range = "range";
            public const string Signature = "signature";
            public const string SignatureWithApproval = "signature with approval";
            public const string Score = "score";
            public const string Rating = "rating";
            public const string StaticMedia = "static_media";
            public const string ModuleAssociation = "module-association";
        }

        /// <summary>
        /// Old style check types (backward compatibility).
        /// </summary>
        public static class OldCheckTypes
        {
            /// <summary>
            /// NormalizeCheckType maps freetext, radiobutton, dynamicradiobutton, singleselect and
            /// multiselect to new names. The others share their string with a NewCheckTypes
            /// constant and pass through unchanged.
            /// </summary>
            public const string FreeText = "freetext";
            public const string TextArea = "textarea";
            public const string RadioButton = "radiobutton";
            public const string DynamicRadioButton = "dynamicradiobutton";
            public const string SingleSelect = "singleselect";
            public const string MultiSelect = "multiselect";
            public const string CheckBox = "checkbox";
            public const string Date = "date";
            public const string Time = "time";
            public const string DateTime = "datetime";
            public const string Number = "number";
        }

        /// <summary>
        /// Check types that require special null/empty handling.
        /// </summary>
        public static class SpecialCheckTypes
        {
            public const string MultiSelectCheckType = "multiselect";
            public const string SingleSelect = "select";
            public const string DynamicRadioButton = "dynamicradiobutton";
            public const string SignatureCheckType = "signature";
            public const string SignatureWithApprovalCheckType = "signature with approval";
        }

        #endregion

        #region Main Resolution Method

        /// <summary>
        /// Resolves a check value to its display text based on check type.
        /// Supports both Old Style and New Style check types.
        /// Handles JSON-based values and lookups in CheckOptions when needed.
        /// Returns DefaultNaValue for empty/null values (configurable, default "N/A").
        /// </summary>
        /// <param name="check">The check JSON object containing Type, Value, and optionally CheckOptions.</param>
        /// <param name="timeZone">Optional timezone for datetime formatting.</param>
        /// <param name="includeFormatting">Whether to apply formatting for dates/times.</param>
        /// <returns>The formatted display value or default N/A value.</returns>
        public static string ResolveCheckValue(JToken check, string timeZone = null, bool includeFormatting = true)
        {
            // Delegates with no user map, so module-association values can only be resolved
            // through CheckOptions or shown as ids.
            return ResolveCheckValue(check, timeZone, includeFormatting, null);
        }

        /// <summary>
        /// Resolves a check value to its display text based on check type.
        /// Supports both Old Style and New Style check types.
        /// When <paramref name="userIdNameMap"/> is supplied, module-association values
        /// are resolved against user ids.
        /// </summary>
        public static string ResolveCheckValue(JToken check, string timeZone, bool includeFormatting, Dictionary<int, string> userIdNameMap)
        {
            if (check == null)
                return DefaultNaValue;

            // A missing Type becomes an empty string, which NormalizeCheckType returns unchanged
            // and ResolveCheckValueByType turns into DefaultNaValue. A missing Value stays null
            // and is caught by each resolver's blank check.
            var type = check["Type"]?.ToString() ?? string.Empty;
            var value = check["Value"]?.ToString();
            var displayValue = check["DisplayValue"]?.ToString();
            // Kept as a raw token; resolvers use it only when it is a JArray of objects carrying
            // OptionId and OptionText.
            var checkOptions = check["CheckOptions"];

            // Normalizing before the special cases lets legacy names reach the same branches, e.g.
            // 'MultiSelect' becomes 'select'.
            var normalizedType = NormalizeCheckType(type).ToLowerInvariant();

            // Signature handling
            if (normalizedType == "signature" || normalizedType == "signature with approval")
                return ResolveSignature(check);

            // Module-association: prefer the stored DisplayValue. Falls through to
            // ResolveCheckValueByType only when DisplayValue is absent and we
            // need to resolve from Value + CheckOptions.
            if (normalizedType == "module-association" && !string.IsNullOrWhiteSpace(displayValue))
                return displayValue;

            // Signature checks never reach this call: they are answered from
            // SignatureConfiguration on the check object rather than from Value.
            // Module-association checks reach it only when DisplayValue is blank.
            return ResolveCheckValueByType(normalizedType, value, checkOptions, timeZone, includeFormatting, userIdNameMap);
        }

        /// <summary>
        /// Resolves a check value based on explicit check type and value.
        /// Used when check type and value are passed separately (e.g., from JORecord).
        /// </summary>
        public static string ResolveCheckValueByType(string checkType, string checkValue, JToken checkOptions = null, string timeZone = null, bool includeFormatting = true)
        {
            // Same as the six-argument overload with no user map.
            return ResolveCheckValueByType(checkType, checkValue, checkOptions, timeZone, includeFormatting, null);
        }

        /// <summary>
        /// Dispatches on the normalized type through a fixed sequence of equality tests. A type
        /// matching none of them falls to the last line and is shown as its raw value, or as
        /// DefaultNaValue when blank.
        /// </summary>
        public static string ResolveCheckValueByType(string checkType, string checkValue, JToken checkOptions,
            string timeZone, bool includeFormatting, Dictionary<int, string> userIdNameMap)
        {
            if (string.IsNullOrWhiteSpace(checkType))
                return DefaultNaValue;

            // Normalizing again lets callers pass legacy names directly, e.g. ' SingleSelect ' is
            // trimmed and lowered to 'singleselect' and mapped to 'select'.
            var normalizedType = NormalizeCheckType(checkType).ToLowerInvariant();

            // Handle all check types
            if (normalizedType == NewCheckTypes.CheckBox)
                return ResolveCheckBox(checkValue);

            if (normalizedType == NewCheckTypes.Radio)
                return ResolveRadioButton(checkValue, checkOptions);

            if (normalizedType == NewCheckTypes.Select)
                return ResolveSelect(checkValue, checkOptions);

            // With includeFormatting false the stored string is returned as is, even when null or
            // empty, so no DefaultNaValue substitution happens for the date, time and datetime
            // branches.
            if (normalizedType == NewCheckTypes.Date)
                return includeFormatting ? FormatDate(checkValue) : checkValue;

            if (normalizedType == NewCheckTypes.Time)
                return includeFormatting ? FormatTime(checkValue) : checkValue;

            if (normalizedType == NewCheckTypes.DateTime)
                return includeFormatting ? FormatDateTime(checkValue, timeZone) : checkValue;

            // These values are neither parsed nor reformatted; any non-blank string, numeric or
            // not, is shown verbatim.
            if (normalizedType == NewCheckTypes.Number || normalizedType == NewCheckTypes.Score || normalizedType == NewCheckTypes.Rating)
                return string.IsNullOrWhiteSpace(checkValue) ? DefaultNaValue : checkValue;

            // Free-form values are returned as stored, without HTML encoding;
            // FormatTextWithLineBreaks is the separate step that encodes text and converts line
            // breaks.
            if (normalizedType == NewCheckTypes.Email ||
                normalizedType == NewCheckTypes.File ||
                normalizedType == NewCheckTypes.Text ||
                normalizedType == NewCheckTypes.TextArea ||
                normalizedType == NewCheckTypes.Equation ||
                normalizedType == NewCheckTypes.Matrix ||
                normalizedType == NewCheckTypes.Range ||
                normalizedType == NewCheckTypes.StaticMedia)
                return string.IsNullOrWhiteSpace(checkValue) ? DefaultNaValue : checkValue;

            // userIdNameMap may be null here, in which case only CheckOptions can supply names.
            if (normalizedType == NewCheckTypes.ModuleAssociation)
                return ResolveModuleAssociation(checkValue, checkOptions, userIdNameMap);

            // Here the signer data is expected inside Value as a JSON object, unlike
            // ResolveCheckValue, which reads SignatureConfiguration on the check itself.
            if (normalizedType == NewCheckTypes.Signature || normalizedType == NewCheckTypes.SignatureWithApproval)
                return ResolveSignatureFromValue(checkValue);

            // Default fallback - N/A for empty values
            return string.IsNullOrWhiteSpace(checkValue) ? DefaultNaValue : checkValue;
        }

        #endregion

        #region Type Specific Resolvers

        /// <summary>
        /// bool.TryParse accepts 'true' and 'false' in any case. Any integer is Yes only when it
        /// equals 1, so '2' and '-1' give No, and text such as 'on' gives DefaultNaValue.
        /// </summary>
        private static string ResolveCheckBox(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return DefaultNaValue;

            // Handle boolean-like values
            if (bool.TryParse(value, out bool boolValue))
                return boolValue ? "Yes" : "No";

            // Handle integer-like boolean (1/0)
            if (int.TryParse(value, out int intValue))
                return intValue == 1 ? "Yes" : "No";

            return DefaultNaValue;
        }

        private static string ResolveRadioButton(string value, JToken checkOptionsToken)
        {
            // '0' counts as no selection.
            if (string.IsNullOrWhiteSpace(value) || value == "0")
                return DefaultNaValue;

            if (checkOptionsToken == null)
                return value;

            var checkOptions = checkOptionsToken as JArray;
            if (checkOptions == null || !checkOptions.Any())
                return value;

            // OptionId is compared as text, so a numeric OptionId 3 matches the value '3'. The
            // first match with non-blank OptionText wins; with no options or no match, the raw id
            // is returned.
            foreach (var opt in checkOptions)
            {
                var optId = opt["OptionId"]?.ToString();
                var optText = opt["OptionText"]?.ToString();

                if (optId == value && !string.IsNullOrWhiteSpace(optText))
                    return optText;
            }

            return value;
        }

        /// <summary>
        /// Value may be a plain id, a JSON object or a JSON array. Objects and arrays are rendered
        /// from the value itself, and only a single id goes through the CheckOptions lookup below.
        /// </summary>
        private static string ResolveSelect(string value, JToken checkOptionsToken)
        {
            if (string.IsNullOrWhiteSpace(value) || value == "0")
                return DefaultNaValue;

            // First, try to parse as JSON array for multi-select values
            string selectedId = value;
            try
            {
                // '5' parses as a JSON integer and '"5"' as a JSON string; both take the last
                // branch and become '5'. Text that is not JSON, such as 'abc', throws and is kept
                // unchanged by the catch. A stored 'null' becomes an empty string and ends as
                // DefaultNaValue.
                var parsedValue = JToken.Parse(value);
                // A single object supplies its own OptionText; when it has none, the result is
                // DefaultNaValue, not the OptionId.
                if (parsedValue.Type == JTokenType.Object)
                {
                    // Value is JSON object directly with OptionText
                    return parsedValue["OptionText"]?.ToString() ?? DefaultNaValue;
                }
                else if (parsedValue.Type == JTokenType.Array)
                {
                    var parsedArray = (JArray)parsedValue;
                    if (parsedArray == null || !parsedArray.Any())
                        return DefaultNaValue;

                    // Check if it's an array of objects (OptionId + OptionText)
                    if (parsedArray.First.Type == JTokenType.Object)
                    {
                        // Extract OptionText from each object
                        var optionTexts = new List<string>();
                        // The first element decides the shape. When it is an object, each
                        // element's OptionText is collected and blank ones are skipped, e.g.
                        // [{"OptionId":1,"OptionText":"Fire"},{"OptionId":2}] gives 'Fire'.
                        foreach (var item in parsedArray)
                        {
                            var text = item["OptionText"]?.ToString();
                            if (!string.IsNullOrWhiteSpace(text))
                            {
                                optionTexts.Add(text);
                            }
                        }
                        return optionTexts.Any() ? string.Join(", ", optionTexts) : DefaultNaValue;
                    }
                    else
                    {
                        // Array of IDs, join them
                        var valueArray = new List<string>();
                        // Elements are joined as they are, without a CheckOptions lookup, so [3,4]
                        // gives '3, 4'.
                        foreach (var item in parsedArray)
                        {
                            var itemStr = item.ToString();
                            if (!string.IsNullOrWhiteSpace(itemStr))
                            {
                                valueArray.Add(itemStr);
                            }
                        }
                        return valueArray.Any() ? string.Join(", ", valueArray) : DefaultNaValue;
                    }
                }
                else
                {
                    // Simple string parse
                    selectedId = parsedValue.ToString();
                }
            }
            catch
            {
                // Not valid JSON, use as-is
                selectedId = value;
            }

            // Look up in CheckOptions to get OptionText
            if (string.IsNullOrWhiteSpace(selectedId) || selectedId == "0")
                return DefaultNaValue;

            // Same lookup rule as ResolveRadioButton: OptionId is compared as text, the first
            // non-blank OptionText is returned, and otherwise the id itself is returned.
            var checkOptions = checkOptionsToken as JArray;
            if (checkOptions != null && checkOptions.Count > 0)
            {
                foreach (var opt in checkOptions)
                {
                    var optId = opt["OptionId"]?.ToString();
                    var optText = opt["OptionText"]?.ToString();

                    if (optId == selectedId && !string.IsNullOrWhiteSpace(optText))
                        return optText;
                }
            }

            // If OptionText not found, return the ID
            return selectedId;
        }

        private static string ResolveModuleAssociation(string value, JToken checkOptionsToken)
        {
            return ResolveModuleAssociation(value, checkOptionsToken, null);
        }

        /// <summary>
        /// Names come from CheckOptions first. Only when that finds no name at all is userIdNameMap
        /// tried, and only when both find nothing are the ids themselves joined. Within one path,
        /// ids without a name are dropped: for ids 12 and 15 with only 12 in CheckOptions, the
        /// result is just that one name.
        /// </summary>
        private static string ResolveModuleAssociation(string value, JToken checkOptionsToken,
            Dictionary<int, string> userIdNameMap)
        {
            if (string.IsNullOrWhiteSpace(value))
                return DefaultNaValue;

            var idStrings = new List<string>();
            try
            {
                // A JSON array contributes each element; any other JSON value contributes its
                // text; non-JSON text is kept whole by the catch. '[]' leaves the list empty and
                // returns DefaultNaValue below.
                var parsed = JToken.Parse(value);
                if (parsed.Type == JTokenType.Array)
                {
                    foreach (var item in (JArray)parsed)
                        idStrings.Add(item.ToString());
                }
                else
                {
                    idStrings.Add(parsed.ToString());
                }
            }
            catch { idStrings.Add(value); }

            if (!idStrings.Any())
                return DefaultNaValue;

            // 1. CheckOptions path
            var checkOptions = checkOptionsToken as JArray;
            if (checkOptions != null && checkOptions.Any())
            {
                var names = new List<string>();
                foreach (var idStr in idStrings)
                {
                    // FirstOrDefault returns null when no option matches, and the null-conditional
                    // index then yields a null name, which is skipped.
                    var name = checkOptions
                        .FirstOrDefault(o => o["OptionId"]?.ToString() == idStr)
                        ?["OptionText"]?.ToString();
                    if (!string.IsNullOrWhiteSpace(name))
                        names.Add(name);
                }
                if (names.Any())
                    return string.Join(", ", names);
            }

            // 2. Users-map path
            if (userIdNameMap != null && userIdNameMap.Count > 0)
            {
                var names = new List<string>();
                foreach (var idStr in idStrings)
                {
                    int id;
                    // Only ids that parse as int can match the user map, and a blank name counts
                    // as no match.
                    if (int.TryParse(idStr, out id)
                        && userIdNameMap.TryGetValue(id, out var name)
                        && !string.IsNullOrWhiteSpace(name))
                    {
                        names.Add(name);
                    }
                }
                if (names.Any())
                    return string.Join(", ", names);
            }

            // The fallback keeps every id, e.g. '[12,15]' with no names found gives '12, 15'.
            var joined = string.Join(", ", idStrings);
            return string.IsNullOrWhiteSpace(joined) ? DefaultNaValue : joined;
        }

        /// <summary>
        /// Both SignedUserName and SignedDateAndTime under SignatureConfiguration must be
        /// non-blank. The time text is inserted as stored, without FormatDateTime.
        /// </summary>
        private static string ResolveSignature(JToken check)
        {
            if (check == null)
                return DefaultNaValue;

            var signedUserName = check["SignatureConfiguration"]?["SignedUserName"]?.ToString();
            var signedDateAndTime = check["SignatureConfiguration"]?["SignedDateAndTime"]?.ToString();

            if (!string.IsNullOrWhiteSpace(signedUserName) && !string.IsNullOrWhiteSpace(signedDateAndTime))
                return $"Signed by {signedUserName} at {signedDateAndTime}";

            return DefaultNaValue;
        }

        private static string ResolveSignatureFromValue(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return DefaultNaValue;

            try
            {
                // A parse failure, a value that is not an object (indexing a plain JSON value
                // throws) or a missing field all end in DefaultNaValue.
                var parsed = JToken.Parse(value);
                var signedUserName = parsed["SignedUserName"]?.ToString();
                var signedDateAndTime = parsed["SignedDateAndTime"]?.ToString();

                if (!string.IsNullOrWhiteSpace(signedUserName) && !string.IsNullOrWhiteSpace(signedDateAndTime))
                    return $"Signed by {signedUserName} at {signedDateAndTime}";
            }
            catch { }

            return DefaultNaValue;
        }

        #endregion

        #region Type Checking Utilities

        /// <summary>
        /// Trims and lowercases before comparing, so ' RadioButton ' becomes 'radio'; blank input
        /// gives an empty string, never null. Both radio kinds collapse to 'radio' and both select
        /// kinds to 'select', so the single- versus multi-select difference must be read from the
        /// value, as IsMultiSelect does.
        /// </summary>
        public static string NormalizeCheckType(string typeName)
        {
            if (string.IsNullOrWhiteSpace(typeName))
                return string.Empty;

            var normalized = typeName.Trim().ToLowerInvariant();

            // Map deprecated types to new types
            if (normalized == OldCheckTypes.FreeText)
                return NewCheckTypes.Text;
            if (normalized == OldCheckTypes.RadioButton)
                return NewCheckTypes.Radio;
            if (normalized == OldCheckTypes.DynamicRadioButton)
                return NewCheckTypes.Radio;
            if (normalized == OldCheckTypes.SingleSelect)
                return NewCheckTypes.Select;
            if (normalized == OldCheckTypes.MultiSelect)
                return NewCheckTypes.Select;

            return normalized;
        }

        public static bool IsOldStyleType(string typeName)
        {
            if (string.IsNullOrWhiteSpace(typeName))
                return false;

            // Lowercases without trimming, so a padded name such as ' freetext' returns false,
            // although NormalizeCheckType would still map it.
            var normalized = typeName.ToLowerInvariant();
            return normalized == OldCheckTypes.FreeText ||
                   normalized == OldCheckTypes.RadioButton ||
                   normalized == OldCheckTypes.DynamicRadioButton ||
                   normalized == OldCheckTypes.SingleSelect ||
                   normalized == OldCheckTypes.MultiSelect;
        }

        public static bool IsNewStyleType(string typeName)
        {
            if (string.IsNullOrWhiteSpace(typeName))
                return false;

            // Compares the lowercased, untrimmed, unnormalized name against a fixed list that does
            // not contain 'checkbox' or 'signature with approval', so both return false.
            var normalized = typeName.ToLowerInvariant();
            return normalized == NewCheckTypes.Text ||
                   normalized == NewCheckTypes.Radio ||
                   normalized == NewCheckTypes.Select ||
                   normalized == NewCheckTypes.TextArea ||
                   normalized == NewCheckTypes.Date ||
                   normalized == NewCheckTypes.Time ||
                   normalized == NewCheckTypes.DateTime ||
                   normalized == NewCheckTypes.Email ||
                   normalized == NewCheckTypes.File ||
                   normalized == NewCheckTypes.Number ||
                   normalized == NewCheckTypes.Equation ||
                   normalized == NewCheckTypes.Matrix ||
                   normalized == NewCheckTypes.Range ||
                   normalized == NewCheckTypes.Signature ||
                   normalized == NewCheckTypes.Score ||
                   normalized == NewCheckTypes.Rating ||
                   normalized == NewCheckTypes.StaticMedia ||
                   normalized == NewCheckTypes.ModuleAssociation;
        }

        /// <summary>
        /// Determines if a select field allows multiple selections.
        /// </summary>
        public static bool IsMultiSelect(JToken check)
        {
            if (check == null)
                return false;

            // Uses the raw Type, not NormalizeCheckType. 'MultiSelect' is true by name alone,
            // 'select' only when Value parses as a JSON array, and 'singleselect' is false
            // whatever the value.
            var type = check["Type"]?.ToString() ?? string.Empty;
            var value = check["Value"]?.ToString();

            // Check for multiselect type
            if (string.Equals(type, OldCheckTypes.MultiSelect, StringComparison.OrdinalIgnoreCase))
                return true;

            // Check if value is a JSON array (multi-select)
            if (string.Equals(type, NewCheckTypes.Select, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(value))
            {
                try
                {
                    var parsedValue = JToken.Parse(value);
                    if (parsedValue.Type == JTokenType.Array)
                        return true;
                }
                catch { }
            }

            return false;
        }

        #endregion

        #region Formatting Methods

        public static string FormatDate(string value)
        {
            if (string.IsNullOrEmpty(value))
                return DefaultNaValue;

            try
            {
                // Try multiple date formats
                string[] dateFormats = { "dd-MM-yyyy", "d-M-yyyy", "dd-MM-yy", "d-M-yy", "dd/MM/yyyy", "d/M/yyyy", "yyyy-MM-dd", "yyyy/MM/dd" };

                // The exact day-first patterns are tried before any culture-dependent parse, so
                // '5-3-24' matches d-M-yy and is read as day 5 of March, not as May 3. After that
                // comes invariant-culture parsing, then parsing with the server's current culture.
                if (DateTime.TryParseExact(value, dateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsedDate) ||
                    DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsedDate) ||
                    DateTime.TryParse(value, out parsedDate))
                {
                    // The pattern is read from PTW_PDF_DATE_FORMAT on every call, and ToString
                    // uses the current culture, so month names follow the server's culture.
                    var format = ConfigurationManager.AppSettings["PTW_PDF_DATE_FORMAT"] ?? "dd-MMM-yyyy";
                    return parsedDate.ToString(format);
                }
            }
            catch { }

            return DefaultNaValue;
        }

        public static string FormatTime(string value)
        {
            if (string.IsNullOrEmpty(value))
                return DefaultNaValue;

            try
            {
                string[] timeFormats = { "HH:mm:ss", "HH:mm", "H:mm:ss", "H:mm", "h:mm tt", "hh:mm tt", "h:mm:ss tt", "hh:mm:ss tt" };

                // Only these exact patterns are accepted, with no culture fallback. '14:30'
                // matches HH:mm and prints as '02:30 PM' with the default pattern in an English
                // culture, while '2:30PM' (no space) or '14:30:00.000' gives DefaultNaValue.
                if (DateTime.TryParseExact(value, timeFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsedTime))
                {
                    var format = ConfigurationManager.AppSettings["PTW_TIME_FORMAT"] ?? "hh:mm tt";
                    return parsedTime.ToString(format);
                }
            }
            catch { }

            return DefaultNaValue;
        }

        public static string FormatDateTime(string value, string timeZone = null)
        {
            if (string.IsNullOrEmpty(value))
                return DefaultNaValue;

            try
            {
                string[] dateTimeFormats = { "dd-MM-yyyy", "d-M-yyyy", "dd-MM-yy", "d-M-yy", "dd/MM/yyyy", "d/M/yyyy", "yyyy-MM-dd", "yyyy/MM/dd", "dd-MM-yyyy HH:mm", "dd/MM/yyyy HH:mm", "yyyy-MM-ddTHH:mm:ss" };

                // Parses like FormatDate, with extra patterns that include a time of day.
                if (DateTime.TryParseExact(value, dateTimeFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsedDate) ||
                    DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsedDate) ||
                    DateTime.TryParse(value, out parsedDate))
                {
                    // DATE_FORMAT defaults to 'dd-MMM-yyyy', which prints only the date, so any
                    // parsed time is dropped unless the setting includes time specifiers.
                    var format = ConfigurationManager.AppSettings["DATE_FORMAT"] ?? "dd-MMM-yyyy";
                    return parsedDate.ToString(format);
                }
            }
            catch { }

            return DefaultNaValue;
        }

        /// <summary>
        /// Preserves multi-line text as HTML with line breaks.
        /// </summary>
        public static string FormatTextWithLineBreaks(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return DefaultNaValue;

            // Encoding first keeps characters such as < and & from being read as markup, while the
            // <br/> tags added afterwards stay real tags.
            var encoded = WebUtility.HtmlEncode(value);
            // '\r\n' is replaced before the single characters, so a Windows line ending becomes
            // one break, not two.
            return encoded.Replace("\r\n", "<br/>").Replace("\n", "<br/>").Replace("\r", "<br/>");
        }

        #endregion

        #region Utility Methods

        /// <summary>
        /// Gets supported check types with their descriptions.
        /// </summary>
        public static Dictionary<string, string> GetSupportedCheckTypes()
        {
            // Keys must stay distinct: the collection initializer calls Add, which throws on a
            // duplicate. Types whose Old and New constants share a string, such as textarea,
            // checkbox and date, therefore appear once.
            return new Dictionary<string, string>
            {
                { NewCheckTypes.Text, "Single-line text input" },
                { NewCheckTypes.TextArea, "Multi-line text input" },
                { NewCheckTypes.Email, "Email input" },
                { NewCheckTypes.Equation, "Equation expression" },
                { OldCheckTypes.FreeText, "[DEPRECATED] Use 'text'" },
                { NewCheckTypes.CheckBox, "Boolean checkbox" },
                { NewCheckTypes.Radio, "Radio button selection" },
                { NewCheckTypes.Select, "Dropdown select (single or multi based on value format)" },
                { OldCheckTypes.RadioButton, "[DEPRECATED] Use 'radio'" },
                { OldCheckTypes.DynamicRadioButton, "[DEPRECATED] Use 'radio'" },
                { OldCheckTypes.SingleSelect, "[DEPRECATED] Use 'select'" },
                { OldCheckTypes.MultiSelect, "[DEPRECATED] Use 'select' with array value" },
                { NewCheckTypes.Date, "Date picker" },
                { NewCheckTypes.Time, "Time picker" },
                { NewCheckTypes.DateTime, "DateTime picker" },
                { NewCheckTypes.Number, "Numeric input" },
                { NewCheckTypes.Score, "Score/rating value" },
                { NewCheckTypes.Rating, "Rating value" },
                { NewCheckTypes.File, "File upload" },
                { NewCheckTypes.StaticMedia, "Static media URL" },
                { NewCheckTypes.Matrix, "Matrix/grid configuration" },
                { NewCheckTypes.Range, "Range configuration" },
                { NewCheckTypes.Signature, "Signature/approval" },
                { NewCheckTypes.SignatureWithApproval, "Signature with approval workflow" },
                { NewCheckTypes.ModuleAssociation, "Module association - maps integer OptionId array to OptionText via CheckOptions" },
            };
        }

        #endregion
    }
}

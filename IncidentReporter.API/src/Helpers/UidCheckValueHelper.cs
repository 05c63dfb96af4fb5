using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.API.Helpers
{
    /// <summary>
    /// Finds the values of checks, by their internal check Id, anywhere in a submitted
    /// form's checks document.
    ///
    /// An Inventory UID can be built from the form's free text checks; the UID format
    /// names the check's Id (its "CheckId"), and that id is looked up here.
    /// </summary>
    public static class UidCheckValueHelper
    {
        private const string TextCheckType = "text";

        /// <summary>
        /// Characters that must never appear in a value used in a UID:
        ///   backslash  "\"
        ///   colon      ":"
        ///   asterisk   "*"
        ///   question   "?"
        ///   quote      "\""
        ///   less-than  "&lt;"
        ///   greater    "&gt;"
        ///   pipe       "|"
        ///
        /// Control characters and ".." are not listed above, but are rejected as well.
        /// </summary>
        private const string InvalidCharacters = "\\:*?\"<>|";

        /// <summary>
        /// Returns the value of the check with the given Id.
        ///
        /// Returns false, with a human readable reason, when the id is blank, when no
        /// check carrying that id is found, when that check is not a text check, or when its value is
        /// blank or holds a character that is not allowed in a UID.
        /// </summary>
        public static bool TryGetFreeTextValue(JToken checks, string checkId, out string value, out string error)
        {
            value = null;
            error = null;

            if (string.IsNullOrWhiteSpace(checkId))
            {
                error = "The UID format uses CheckValue but no CheckId is configured.";

                return false;
            }

            // The id is trimmed for lookup, but error messages show it as configured.
            var wantedId = checkId.Trim();
            var check = FindCheck(checks, wantedId);
            if (check == null)
            {
                error = $"The check '{checkId}' used in the UID was not found in the form.";

                return false;
            }

            // Both "text" and "freetext" are accepted, case-insensitively. A check with no Type
            // fails, and its type shows as empty in the message.
            var type = check["Type"]?.ToString()?.Trim();
            if (
                !string.Equals(type, TextCheckType, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(type, "freetext", StringComparison.OrdinalIgnoreCase))
            {
                error = $"The check '{checkId}' used in the UID must be a text check, but its type is '{type}'.";

                return false;
            }

            // Later messages name the check by its display name and fall back to its id.
            var checkName = check["Check"]?.ToString();
            if (string.IsNullOrWhiteSpace(checkName))
            {
                checkName = checkId;
            }

            var rawValue = string.Empty;
            // Only a scalar Value is read. An object or array value counts as blank and gives the
            // "required" error.
            if (check["Value"] is JValue valueToken && valueToken.Type != JTokenType.Null)
            {
                // The value is trimmed before validation and is returned trimmed.
                rawValue = (valueToken.ToString() ?? string.Empty).Trim();
            }

            if (rawValue.Length == 0)
            {
                error = $"'{checkName}' is required, because it is used in the UID.";

                return false;
            }

            if (ContainsInvalidCharacters(rawValue))
            {
                error = $"'{checkName}' cannot contain any of these: \\ : * ? \" < > |, a control character or '..'.";

                return false;
            }

            value = rawValue;

            return true;
        }

        private static JObject FindCheck(JToken checks, string wantedId)
        {
            var root = checks as JObject;
            var sections = root?["Sections"] as JArray;
            if (sections == null)
            {
                return null;
            }

            foreach (var section in sections)
            {
                var sectionObj = section as JObject;
                if (sectionObj == null)
                {
                    continue;
                }

                var sectionChecks = sectionObj["Checks"] as JArray;
                if (sectionChecks == null)
                {
                    continue;
                }

                foreach (var check in sectionChecks)
                {
                    var checkObj = check as JObject;
                    if (checkObj == null)
                    {
                        continue;
                    }

                    var checkId = checkObj["Id"]?.ToString()?.Trim();
                    // The first check with this id wins, compared case-insensitively.
                    if (string.Equals(checkId, wantedId, StringComparison.OrdinalIgnoreCase))
                    {
                        return checkObj;
                    }
                }
            }

            return null;
        }

        private static bool ContainsInvalidCharacters(string text)
        {
            // ".." is matched as a substring, so "a..b" is rejected while single dots such as
            // "v1.2" pass.
            if (text.Contains(".."))
            {
                return true;
            }

            foreach (var character in text)
            {
                // char.IsControl also catches tab, carriage return and newline.
                if (char.IsControl(character) || InvalidCharacters.IndexOf(character) >= 0)
                {
                    return true;
                }
            }

            return false;
        }
    }
}

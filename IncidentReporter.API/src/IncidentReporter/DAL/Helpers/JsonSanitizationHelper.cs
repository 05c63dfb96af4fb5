/*
 * Checks JSON text before it is used. ValidateJsonStructure parses the input and stops at the
 * first failing check: size, then nesting depth, then script/SQL patterns in string values. It
 * then runs an HTML sanitizer over the re-serialized JSON and scans that output for a wider set of
 * patterns. CompareJsonSchema reads a setup JSON and a data JSON and checks that the data uses
 * only the structure the setup declares. Both methods return a BaseResponse that starts as Fail
 * and turns Success only once every check passes. Exceptions are caught and turned into messages.
 */
using AngleSharp;
using Ganss.XSS;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Configuration;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace IncidentReporter.DAL.Helpers
{
    public class JsonSanitizationHelper
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private static readonly HtmlSanitizer _htmlSanitizer = new HtmlSanitizer();

        /// <summary>
        /// Read once, when the type is first used. A missing key gives null, and GetConfigInt then
        /// falls back to its default.
        /// </summary>
        private static readonly string SetupJsonSizeKey = ConfigurationManager.AppSettings["SetupJsonMaxSizeKB"];
        private static readonly string DataJsonSizeKey = ConfigurationManager.AppSettings["DataJsonMaxSizeKB"];
        private static readonly string JsonDepthKey = ConfigurationManager.AppSettings["JsonMaxDepth"];


        public static BaseResponse ValidateJsonStructure(string json, bool isSetupJson = false)
        {
            // Starting as Fail makes every early return and both catch blocks report failure
            // without setting Status again.
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // Malformed text raises JsonReaderException, which the first catch below handles.
                var parsed = JToken.Parse(json);

                // Size check
                int size = GetJsonSizeInKB(parsed);
                // If the settings are missing, the limits are 100 KB for setup JSON and 500 KB for
                // data JSON.
                int maxSize = isSetupJson ? GetConfigInt(SetupJsonSizeKey, 100) : GetConfigInt(DataJsonSizeKey, 500);
                if (size > maxSize)
                {
                    _logger.Error("JSON size exceeded: {0} KB (max allowed: {1} KB)", size, maxSize);
                    response.Message = "The submitted JSON exceeds the maximum allowed size.";
                    return response;
                }

                // Depth check
                int depth = GetJsonDepth(parsed);
                // If JsonMaxDepth is missing or not a number, the depth limit is 6.
                int maxDepth = GetConfigInt(JsonDepthKey, 6);
                if (depth > maxDepth)
                {
                    _logger.Error("JSON depth exceeded: {0} (max allowed: {1})", depth, maxDepth);
                    response.Message = "The submitted JSON exceeds the allowed depth.";
                    return response;
                }

                // String values are tested one at a time before sanitizing. A value is rejected
                // for its pattern even if the sanitizer would strip it later.
                if (ContainsSuspiciousValue(parsed))
                {
                    _logger.Error("Suspicious script/SQL patterns found in JSON string values.");
                    response.Message = "The JSON contains suspicious or unsafe content.";
                    return response;
                }

                // Sanitize raw JSON
                string sanitizedJson = SanitizeHtml(parsed.ToString());

                // This is run on the sanitizer's output, with a larger SQL keyword set than the
                // per-value check.
                if (ContainsSuspiciousContent(sanitizedJson))
                {
                    _logger.Error("Suspicious script or SQL content found in JSON.");
                    response.Message = "The JSON contains suspicious or unsafe content.";
                    return response;
                }

                _logger.Info("Sanitized JSON passed validation: {0}", sanitizedJson);

                response.Status = ResponseStatus.Success;
                response.Message = "Valid JSON";
            }
            catch (Newtonsoft.Json.JsonReaderException ex)
            {
                _logger.Error(ex, "Invalid JSON.");
                response.Message = "PTW Config JSON is empty or invalid.";
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Exception occurred during JSON validation.");
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }


        public static BaseResponse CompareJsonSchema(string setupJson, string dataJson)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                // DateParseHandling.None keeps date-like text as String tokens. They are then
                // compared by type with setup strings and are not turned into Date tokens.
                var setup = JToken.ReadFrom(new Newtonsoft.Json.JsonTextReader(new System.IO.StringReader(setupJson)) { DateParseHandling = Newtonsoft.Json.DateParseHandling.None });
                var data = JToken.ReadFrom(new Newtonsoft.Json.JsonTextReader(new System.IO.StringReader(dataJson)) { DateParseHandling = Newtonsoft.Json.DateParseHandling.None });

                string error;
                // On failure, error holds the path built up by the recursion, for example "In
                // property 'a': Array item 2 mismatch: Unexpected property 'x' found.".
                if (!ValidatePropertyStructure(setup, data, out error))
                {
                    _logger.Error("Schema mismatch: {0}", error);
                    response.Message = $"The submitted JSON does not match the expected schema. Details: {error}";
                    return response;
                }

                response.Status = ResponseStatus.Success;
                response.Message = "Schema matched.";
            }
            catch (Newtonsoft.Json.JsonReaderException ex)
            {
                _logger.Error(ex, "Invalid JSON while comparing schemas.");
                response.Message = "Invalid Risk Assessment Type Json structure";
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error while comparing JSON schemas.");
                response.Message = "Error occurred during JSON validation";
            }

            return response;
        }

        #region Privates

        /// <summary>
        /// A value counts as 1, and a non-empty container counts as one more than its deepest
        /// child. A property adds no level of its own, and an empty container counts as 1. Example:
        /// {"a":[1,2]} gives values 1, array 2, property 2, object 3.
        /// </summary>
        private static int GetJsonDepth(JToken token)
        {
            if (token == null) return 0;

            if (token is JProperty)
                return GetJsonDepth(((JProperty)token).Value);

            if (token is JValue) return 1;

            if (token is JContainer container && container.HasValues)
            {
                int maxDepth = 0;
                foreach (var child in container.Children())
                {
                    int childDepth = GetJsonDepth(child);
                    if (childDepth > maxDepth) maxDepth = childDepth;
                }
                return maxDepth + 1;
            }

            return 1;
        }

        /// <summary>
        /// Measures the UTF-8 byte count of the re-serialized token, not of the submitted string.
        /// Integer division truncates: 1500 bytes gives 1, so with a 100 KB limit anything under
        /// 101 × 1024 bytes passes.
        /// </summary>
        private static int GetJsonSizeInKB(JToken token)
        {
            var jsonString = token.ToString();
            return (Encoding.UTF8.GetByteCount(jsonString) / 1024);
        }
        /// <summary>
        /// Empty or whitespace input gives an empty string. Otherwise the whole serialized JSON
        /// goes through the one static HtmlSanitizer that all calls share.
        /// </summary>
        private static string SanitizeHtml(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
            {
                return string.Empty;
            }

            return _htmlSanitizer.Sanitize(input, "", null);
        }

        /// <summary>
        /// The match is case-insensitive. The script alternative needs both an opening and a
        /// closing tag. Each SQL alternative needs its keywords separated by whitespace, for
        /// example "DROP   TABLE".
        /// </summary>
        private static bool ContainsSuspiciousContent(string input)
        {
            string pattern = @"(<script\b[^>]*>.*?</script>)|" +
                             @"(\bunion\s+select\b)|" +
                             @"(\bdrop\s+table\b)|" +
                             @"(\binsert\s+into\b)|" +
                             @"(\bdelete\s+from\b)|" +
                             @"(\bupdate\s+\w+\s+set\b)|" +
                             @"(\balter\s+table\b)|" +
                             @"(\bexec\s*\()";

            return Regex.IsMatch(input, pattern, RegexOptions.IgnoreCase);
        }
        /// <summary>
        /// Walks the tree depth-first and stops at the first hit. Only String tokens are tested;
        /// objects, arrays and properties are just walked through to their children.
        /// </summary>
        private static bool ContainsSuspiciousValue(JToken token)
        {
            if (token == null) return false;

            // If token is a string, check for suspicious content
            if (token.Type == JTokenType.String)
            {
                string value = token.Value<string>();
                if (Regex.IsMatch(value, @"<\s*script\b", RegexOptions.IgnoreCase)) return true;
                // Matches event-handler style text such as "onload=" or "onClick =".
                if (Regex.IsMatch(value, @"\bon\w+\s*=", RegexOptions.IgnoreCase)) return true;
                if (Regex.IsMatch(value, @"\bjavascript\s*:", RegexOptions.IgnoreCase)) return true;
                if (Regex.IsMatch(value, @"(';--|--\s|/\*|\*/|\bunion\s+select\b|\bdrop\s+table\b|\bexec\s*\()", RegexOptions.IgnoreCase)) return true;
            }

            // Recurse into child tokens
            foreach (var child in token.Children())
            {
                if (ContainsSuspiciousValue(child))
                    return true;
            }

            return false;
        }
        /// <summary>
        /// Null or non-numeric text gives the fallback. "0" parses as 0, so a size limit of 0
        /// rejects anything of 1 KB or more.
        /// </summary>
        private static int GetConfigInt(string configValue, int fallback)
        {
            return int.TryParse(configValue, out int result) ? result : fallback;
        }
        private static bool CompareTokens(JToken setupToken, JToken dataToken, out string error)
        {
            error = string.Empty;

            if (setupToken.Type != dataToken.Type)
                return true; //Do not compare Objects of different types

            if (setupToken.Type == JTokenType.Object)
            {
                var setupObj = (JObject)setupToken;
                var dataObj = (JObject)dataToken;

                foreach (var property in dataObj.Properties())
                {
                    var setupProp = setupObj.Property(property.Name);
                    if (setupProp == null)
                    {
                        error = $"Unexpected property '{property.Name}' found.";
                        return false;
                    }

                    if (!CompareTokens(setupObj[property.Name], property.Value, out error))
                        return false;
                }
            }
            else if (setupToken.Type == JTokenType.Array)
            {
                var setupArray = (JArray)setupToken;
                var dataArray = (JArray)dataToken;

                if (setupArray.Count > 0 && dataArray.Count > 0)
                {
                    for (var n = 0; n < dataArray.Count; n++)
                    {
                        //every item of dataArray is compared against the first item of setupArray
                        if (!CompareTokens(setupArray[0], dataArray[n], out error))
                            return false;
                    }
                }
            }

            return true;
        }
        /// <summary>
        /// The rules, in order: when both tokens are arrays, each data item is checked against the
        /// first setup item, and an empty array on either side passes. Tokens of different types
        /// fail. For objects, each data property that is not ignored must exist in the setup and
        /// match it recursively, and setup properties missing from the data are allowed. Leaves of
        /// the same type pass without their values being compared. Example: setup [{"a":""}] and
        /// data [{"a":"x"},{"b":1}] fail with "Array item 1 mismatch: Unexpected property 'b'
        /// found.".
        /// </summary>
        private static bool ValidatePropertyStructure(JToken setup, JToken data, out string error)
        {
            error = string.Empty;

            // This branch runs only when both tokens are arrays. A setup array paired with a data
            // object falls through to the type-mismatch check.
            if (setup.Type == JTokenType.Array && data.Type == JTokenType.Array)
            {
                var setupArray = (JArray)setup;
                var dataArray = (JArray)data;

                if (setupArray.Count == 0 || dataArray.Count == 0)
                    return true;

                var setupSchema = setupArray[0];

                for (int i = 0; i < dataArray.Count; i++)
                {
                    if (!ValidatePropertyStructure(setupSchema, dataArray[i], out error))
                    {
                        error = $"Array item {i} mismatch: {error}";
                        return false;
                    }
                }

                return true;
            }

            if (setup.Type != data.Type)
            {
                error = "Mismatched token types between setup and data.";
                return false;
            }


            if (setup.Type == JTokenType.Object)
            {
                var setupObj = (JObject)setup;
                var dataObj = (JObject)data;

                foreach (var dataProp in dataObj.Properties())
                {
                    // Skip ignored property names
                    if (ConstantsDBO.IgnoredJsonSchemaProperties.Contains(dataProp.Name))
                        continue;

                    // Names are compared with ==, which is ordinal and case-sensitive, so "Name"
                    // and "name" are different properties.
                    var setupProp = setupObj.Properties().FirstOrDefault(p => p.Name == dataProp.Name);

                    if (setupProp == null)
                    {
                        error = $"Unexpected property '{dataProp.Name}' found.";
                        return false;
                    }

                    var setupTypeToken = setupObj[dataProp.Name];
                    var dataValueToken = dataProp.Value;

                    if (!ValidatePropertyStructure(setupTypeToken, dataValueToken, out error))
                    {
                        error = $"In property '{dataProp.Name}': {error}";
                        return false;
                    }
                }
            }
            return true; // leaf token type match is valid
        }
        #endregion
    }
}

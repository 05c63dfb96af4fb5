/*
 * Keeps an action log in a JSON object under the ActionsTaken key and reads it back. AppendAction
 * parses the stored JSON, or starts from an empty object, adds one record built from an
 * ActionCheckEntryDto and returns compact JSON. The ExtractActionsTaken overloads turn that array
 * into ActorActionEntryDto lists and give an empty list whenever a part is missing or malformed.
 * The Parse and Normalize helpers turn stored strings or tokens into JTokens for responses, one
 * value at a time or across a list through getter and setter delegates the caller supplies.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;

namespace IncidentReporter.API.Helpers
{
    // Input DTO: the fields a caller provides when recording an action.
    public class ActionCheckEntryDto
    {
        public int UserId { get; set; }
        public string UserName { get; set; }
        public string StateName { get; set; }
        public string DynamicActor { get; set; }
        /// <summary>
        /// TimestampUtc is not nullable, so an unset value is written as DateTime.MinValue;
        /// AppendAction uses the current UTC time only when the whole entry is null.
        /// </summary>
        public DateTime TimestampUtc { get; set; }

        public string ActionType { get; set; }              // "Edit" | "Transition"
        public int? TransitionId { get; set; }               // null for Edit actions
        public string Trigger { get; set; }                  // null for Edit actions
        public int? MatchedRuleId { get; set; }              // null for Edit actions
        public int? StageOrder { get; set; }                 // null for Edit actions
        public bool? IsFinalizingAction { get; set; }        // null for Edit actions
        /// <summary>
        /// Written to the JSON as a string, so 7 becomes "7".
        /// </summary>
        public int? GroupKey { get; set; }
        public string Comments { get; set; }
        public DateTime? ActedOn { get; set; }
    }

    public static class ActionChecksHelper
    {
        /// <summary>
        /// These top-level keys hold log or section data, not actor id lists, so
        /// ExtractActorContext skips them even when they are arrays; matching ignores case.
        /// </summary>
        private static readonly HashSet<string> ReservedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Sections", "ActionsTaken", "TransitionHistory"
        };

        // ─────────────────────────────────────────────
        //  CORE MUTATION — called from service layer
        // ─────────────────────────────────────────────

        /// <summary>
        /// Appends an action entry to the ActionsTaken key of the JSON.
        /// </summary>
        /// <param name="existingActionChecksJson">
        ///   The ActionChecks value already stored for this entity (null = first action).
        /// </param>
        /// <param name="requestChecks">
        ///   ActionChecks from the incoming request.
        /// </param>
        /// <param name="actorContext">
        ///   Context dictionary, e.g. { "assigned_to": [789], "location_manager": [1,2] }.
        /// </param>
        /// <param name="entry">The new action to append.</param>
        /// <returns>Serialized ActionChecks JSON string.</returns>
        public static string AppendAction(
            string existingActionChecksJson,
            JToken requestChecks,
            Dictionary<string, List<int>> actorContext,
            ActionCheckEntryDto entry)
        {
            // ── 1. Parse existing JSON ────────────────────────────────────────
            var root = ParseObject(existingActionChecksJson);

            // ── 2. Ensure ActionsTaken array exists ──────────────────────────
            var actionsArray = root["ActionsTaken"] as JArray;
            // A missing key, or one holding a non-array value such as an object, gets a fresh
            // array, so any non-array value stored there is replaced.
            if (actionsArray == null)
            {
                actionsArray = new JArray();
                root["ActionsTaken"] = actionsArray;
            }

            // ── 3. Append entry ───────────────────────────────────────────────
            var actionObj = new JObject
            {
                ["UserId"] = entry?.UserId,
                ["UserName"] = entry?.UserName,
                ["StateName"] = entry?.StateName,
                ["DynamicActor"] = entry?.DynamicActor,
                ["Timestamp"] = (entry?.TimestampUtc ?? DateTime.UtcNow).ToString("o"),
                ["ActionType"] = entry?.ActionType,
                ["TransitionId"] = entry?.TransitionId,
                ["Trigger"] = entry?.Trigger,
                ["MatchedRuleId"] = entry?.MatchedRuleId,
                ["StageOrder"] = entry?.StageOrder,
                ["IsFinalizingAction"] = entry?.IsFinalizingAction ?? false,
                ["GroupKey"] = entry?.GroupKey?.ToString(),
                ["Comments"] = entry?.Comments,
                ["ActedOn"] = (entry?.ActedOn ?? DateTime.UtcNow).ToString("o")
            };

            // Each record goes at the end, so the array is in call order and
            // GetLatestActionByNames walks it from the end to find the newest record.
            actionsArray.Add(actionObj);

            return root.ToString(Newtonsoft.Json.Formatting.None);
        }

        // ─────────────────────────────────────────────
        //  READ HELPERS — for service layer
        // ─────────────────────────────────────────────

        public static List<ActorActionEntryDto> ExtractActionsTaken(JToken checks)
        {
            // Null, a token that is not an object (such as an array), or a missing or non-array
            // ActionsTaken each give an empty list rather than null, so callers can iterate the
            // result directly.
            if (checks == null) return new List<ActorActionEntryDto>();

            var root = checks as JObject;
            if (root == null) return new List<ActorActionEntryDto>();

            var arr = root["ActionsTaken"] as JArray;
            if (arr == null) return new List<ActorActionEntryDto>();

            try
            {
                // If any element can't be converted to ActorActionEntryDto, the exception is
                // swallowed and the whole list comes back empty, not only the bad entries.
                return arr.ToObject<List<ActorActionEntryDto>>() ?? new List<ActorActionEntryDto>();
            }
            catch
            {
                return new List<ActorActionEntryDto>();
            }
        }

        /// <summary>
        /// Deserializes a raw JSON string (e.g. action_log from a joined query result) and
        /// returns the parsed ActionsTaken list.
        /// Returns an empty list if the string is null, empty, or not valid JSON —
        /// so the caller doesn't need any try/catch around it.
        /// Use this when reading action_log from result objects;
        /// use the JToken overload (ExtractActionsTaken) when you already have a parsed JToken.
        /// </summary>
        public static List<ActorActionEntryDto> ExtractActionsTaken(string checksStr)
        {
            // Only JsonException is caught while parsing; after that the checks match the JToken
            // overload, so text such as [1,2] parses but still gives an empty list.
            JToken checks = null;
            if (!string.IsNullOrWhiteSpace(checksStr))
            {
                try { checks = JsonConvert.DeserializeObject<JToken>(checksStr); }
                catch (JsonException) { return new List<ActorActionEntryDto>(); }
            }

            if (checks == null) return new List<ActorActionEntryDto>();

            var root = checks as JObject;
            if (root == null) return new List<ActorActionEntryDto>();

            var arr = root["ActionsTaken"] as JArray;
            if (arr == null) return new List<ActorActionEntryDto>();

            try { return arr.ToObject<List<ActorActionEntryDto>>() ?? new List<ActorActionEntryDto>(); }
            catch { return new List<ActorActionEntryDto>(); }
        }

        /// <summary>
        /// Returns null for blank input or the literal null in any letter case, the parsed JToken
        /// for valid JSON, and the original string when parsing fails. For example {"a":1} becomes
        /// an object, but draft comes back as the string draft.
        /// </summary>
        public static object ParseForResponse(string actionChecksJson)
        {
            if (string.IsNullOrWhiteSpace(actionChecksJson) ||
                string.Equals(actionChecksJson, "null", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            try
            {
                return JToken.Parse(actionChecksJson);
            }
            catch
            {
                return actionChecksJson;
            }
        }

        /// <summary>
        /// JTokens pass through untouched. Strings go to ParseForResponse, and any other object is
        /// first turned into text with ToString, so the result is null, a JToken or a string.
        /// </summary>
        public static object NormalizeActionChecks(object actionChecks)
        {
            if (actionChecks == null)
            {
                return null;
            }

            var token = actionChecks as JToken;
            if (token != null)
            {
                return token;
            }

            return ParseForResponse(actionChecks as string ?? actionChecks.ToString());
        }

        /// <summary>
        /// Turns ParseForResponse output into a JToken. Tokens are returned as they are, an
        /// unparsed string becomes a JSON string value through Newtonsoft's implicit string
        /// conversion, and any other type gives null.
        /// </summary>
        public static JToken ToJTokenActionChecks(object parsed)
        {
            if (parsed == null)
            {
                return null;
            }

            var token = parsed as JToken;
            if (token != null)
            {
                return token;
            }

            var raw = parsed as string;
            if (raw != null)
            {
                return raw;
            }

            return null;
        }

        /// <summary>
        /// Items whose normalized value is null keep their current value, because the setter runs
        /// only for non-null results; a null items sequence does nothing.
        /// </summary>
        public static void NormalizeActionChecksOnList<T>(
            IEnumerable<T> items,
            Func<T, object> getActionChecks,
            Action<T, object> setActionChecks)
        {
            if (items == null)
            {
                return;
            }

            foreach (var item in items)
            {
                var normalized = NormalizeActionChecks(getActionChecks(item));
                if (normalized != null)
                {
                    setActionChecks(item, normalized);
                }
            }
        }

        public static void ParseActionChecksStringOnList<T>(
            IEnumerable<T> items,
            Func<T, string> getActionChecksString,
            Action<T, JToken> setActionChecks)
        {
            if (items == null)
            {
                return;
            }

            foreach (var item in items)
            {
                var raw = getActionChecksString(item);
                // Blank values and the exact text null are skipped without calling the setter;
                // this comparison is case-sensitive, unlike the one in ParseForResponse.
                if (string.IsNullOrWhiteSpace(raw) || raw == "null")
                {
                    continue;
                }

                var parsed = ParseForResponse(raw);
                setActionChecks(item, ToJTokenActionChecks(parsed));
            }
        }

        /// <summary>
        /// Accepts one token or an array of them. Only string tokens count; they are trimmed, empty
        /// ones are dropped, and duplicates are removed ignoring case, keeping the first spelling.
        /// So ["Approve", " approve ", 5, ""] gives ["Approve"], and with no usable strings the
        /// result is [defaultName].
        /// </summary>
        public static List<string> ParseActionNames(JToken flagValue, string defaultName)
        {
            var names = (flagValue is JArray
                    ? (JArray)flagValue
                    : new JArray(flagValue))
                .Where(token => token != null && token.Type == JTokenType.String)
                .Select(token => token.ToString().Trim())
                .Where(name => name.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (names.Count == 0)
            {
                names.Add(defaultName);
            }

            return names;
        }

        /// <summary>
        /// Scans ActionsTaken from last to first, so the newest match wins; a record matches when
        /// its Trigger or its StateName equals any of the names, ignoring case. Gives null for an
        /// absent or empty array, a null name list, or no match.
        /// </summary>
        public static JToken GetLatestActionByNames(JToken actionChecks, List<string> actionNames)
        {
            var actionsTaken = actionChecks?["ActionsTaken"] as JArray;
            if (actionsTaken == null || actionsTaken.Count == 0 || actionNames == null)
            {
                return null;
            }

            foreach (var action in actionsTaken.Reverse())
            {
                var trigger = action["Trigger"]?.ToString();
                var stateName = action["StateName"]?.ToString();

                if (actionNames.Any(name =>
                    string.Equals(trigger, name, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(stateName, name, StringComparison.OrdinalIgnoreCase)))
                {
                    return action;
                }
            }

            return null;
        }

        /// <summary>
        /// Blank input, invalid JSON, or JSON whose top level is not an object all give an empty
        /// object, so AppendAction then starts a new document and the stored text that could not be
        /// parsed is not kept.
        /// </summary>
        private static JObject ParseObject(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return new JObject();
            try { return JObject.Parse(json); } catch { return new JObject(); }
        }

        /// <summary>
        /// Maps each non-reserved top-level array property to its positive integer ids,
        /// deduplicated; properties with no such ids are left out. For example
        /// {"assigned_to":[789,"789",0],"Sections":[1]} gives {assigned_to:[789]}.
        /// </summary>
        private static Dictionary<string, List<int>> ExtractActorContext(JObject source)
        {
            var result = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);
            if (source == null) return result;

            foreach (var property in source.Properties())
            {
                if (ReservedKeys.Contains(property.Name)) continue;

                var arr = property.Value as JArray;
                if (arr == null) continue;

                var ids = arr
                    .Select(token => TryGetInt(token))
                    .Where(id => id > 0)
                    .Distinct()
                    .ToList();

                if (ids.Any()) result[property.Name] = ids;
            }

            return result;
        }

        /// <summary>
        /// Parses the token's text, so 5 and "5" both give 5. Null, 1.5 and "abc" give 0, which
        /// ExtractActorContext drops because it is not positive.
        /// </summary>
        private static int TryGetInt(JToken token)
        {
            if (token == null) return 0;
            return int.TryParse(token.ToString(), out var id) ? id : 0;
        }

        /// <summary>
        /// Returns the first key, in dictionary enumeration order, whose id list contains userId;
        /// with userId 2 and {location_manager:[1,2]} it gives "location_manager". A null or empty
        /// context, a non-positive userId or no match gives null, because the default pair's key is
        /// null.
        /// </summary>
        private static string ResolveDynamicActor(
            Dictionary<string, List<int>> actorContext,
            int userId)
        {
            if (actorContext == null || !actorContext.Any() || userId <= 0) return null;

            var match = actorContext.FirstOrDefault(x => x.Value != null && x.Value.Contains(userId));
            if (!string.IsNullOrWhiteSpace(match.Key)) return match.Key;

            return null;
        }
    }
}

/*
 * Extracts user ids from the actor fields of a checks JSON document, once as a MySQL JSON_TABLE
 * fragment and once in memory over Json.NET tokens. Both walk Sections and keep checks whose
 * ModuleAssociationConfiguration marks them as an actor context identifier. Each value is read
 * from every RepeatableValues row when the section has rows, and from the check's own Value
 * otherwise. Values that are single ids and values that are arrays of ids are both flattened.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Helpers
{
    public static class ActorFieldUsersHelper
    {
        /// <summary>
        /// The user id takes the list element when the value was an array, and the scalar
        /// otherwise.
        /// </summary>
        public const string SqlActorKeyColumn = "actor_fld.actor_key";
        public const string SqlUserIdColumn = "COALESCE(actor_val.listed_id, actor_val.single_id)";
        private const string ActorSettingsPath =
            "$.CheckConfiguration.ModuleAssociationConfiguration";

        /// <summary>
        /// IFNULL replaces a NULL document with an empty Sections list.
        /// </summary>
        public const string UsersSqlBeforeChecks = @"JSON_TABLE(
                    IFNULL(";
        /// <summary>
        /// JSON_EXTRACT with a wildcard gathers the field's entry from every row into one array,
        /// while a lone Value is wrapped in brackets, so both feed the same '$[*]' unnesting:
        /// scalars land in single_id and array members in listed_id.
        /// </summary>
        public const string UsersSqlAfterChecks = @", '{""Sections"":[]}'),
                    '$.Sections[*]' COLUMNS (
                        checks_json JSON PATH '$.Checks',
                        rows_json   JSON PATH '$.RepeatableValues'
                    )
                ) AS actor_sec
                JOIN JSON_TABLE(
                    actor_sec.checks_json,
                    '$[*]' COLUMNS (
                        field_id   VARCHAR(100) PATH '$.Id',
                        actor_key  VARCHAR(100) PATH '" + ActorSettingsPath + @".actorKey',
                        is_actor   TINYINT      PATH
                            '" + ActorSettingsPath + @".isActorContextIdentifier',
                        value_json JSON         PATH '$.Value'
                    )
                ) AS actor_fld
                    ON actor_fld.is_actor = 1
                JOIN JSON_TABLE(
                    IF(
                        JSON_LENGTH(actor_sec.rows_json) > 0,
                        JSON_EXTRACT(
                            actor_sec.rows_json,
                            CONCAT('$[*].Values.""', actor_fld.field_id, '""')),
                        CONCAT('[', actor_fld.value_json, ']')
                    ),
                    '$[*]' COLUMNS (
                        single_id INT PATH '$' NULL ON ERROR,
                        NESTED PATH '$[*]' COLUMNS (
                            listed_id INT PATH '$' NULL ON ERROR
                        )
                    )
                ) AS actor_val";

        /// <summary>
        /// The argument is inserted as SQL text between the two halves, for example a column
        /// holding the checks JSON.
        /// </summary>
        public static string UsersSql(string checksExpression)
        {
            return UsersSqlBeforeChecks + checksExpression + UsersSqlAfterChecks;
        }

        /// <summary>
        /// A null document or a missing Sections array gives an empty list, and ids repeated across
        /// sections, rows or fields appear once.
        /// </summary>
        public static List<int> GetUserIds(JObject checks, string actorKey)
        {
            return ((checks?["Sections"] as JArray ?? new JArray()).OfType<JObject>()
                .SelectMany(section => GetSectionUserIds(section, actorKey))
                .Distinct()
                .ToList());
        }

        private static IEnumerable<int> GetSectionUserIds(JObject section, string actorKey)
        {
            JArray rows = section["RepeatableValues"] as JArray;
            bool hasRows = rows != null && rows.Count > 0;

            foreach (JObject field in (section["Checks"] as JArray ?? new JArray()).OfType<JObject>()
                .Where(field => IsActorField(field, actorKey)))
            {
                // A row without this field yields a JSON null, which produces no id.
                IEnumerable<JToken> values = hasRows
                    ? rows.Select(row => GetRowValue(row, (string)field["Id"]))
                    : new[] { field["Value"] };

                foreach (int userId in values.SelectMany(ToUserIds))
                {
                    yield return userId;
                }
            }
        }

        private static JToken GetRowValue(JToken row, string fieldId)
        {
            JObject values = (row as JObject)?["Values"] as JObject;
            return (values != null && fieldId != null ? values[fieldId] : null)
                ?? JValue.CreateNull();
        }

        /// <summary>
        /// Key and flag are compared trimmed and case-insensitively, so a JSON true (rendered
        /// "True") and the string "true" both qualify.
        /// </summary>
        private static bool IsActorField(JObject field, string actorKey)
        {
            JObject settings =
                (field["CheckConfiguration"] as JObject)?["ModuleAssociationConfiguration"]
                    as JObject;
            return settings != null
                && IsSame((string)settings["actorKey"], actorKey)
                && IsSame(settings["isActorContextIdentifier"]?.ToString(),
                    bool.TrueString);
        }

        /// <summary>
        /// Flattens one level: [3, "4", "x"] yields 3 and 4, while nulls, text and nested arrays
        /// are dropped.
        /// </summary>
        private static IEnumerable<int> ToUserIds(JToken value)
        {
            foreach (JToken item in (IEnumerable<JToken>)(value as JArray) ?? new[] { value })
            {
                if (int.TryParse(item?.ToString(), out int userId))
                {
                    yield return userId;
                }
            }
        }

        /// <summary>
        /// A blank left side never matches anything.
        /// </summary>
        private static bool IsSame(string left, string right)
        {
            return !string.IsNullOrWhiteSpace(left)
                && string.Equals(left.Trim(), right?.Trim(),
                    StringComparison.OrdinalIgnoreCase);
        }
    }
}

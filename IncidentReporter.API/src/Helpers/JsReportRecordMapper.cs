using System;
using System.Collections.Generic;
using IncidentReporter.DAL.Helpers;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.API.Helpers
{
    /// <summary>
    /// Fluent helper for building a flat list of JObject rows from a collection of DTOs.
    /// Each Add method corresponds to a known DTO field type and applies the right
    /// formatting (localised date, FE-checks-string to slim array, etc.) for you, so
    /// per-module builders only need to list "which DTO field maps to which export key".
    ///
    /// <code>
    /// records.Add(new JsReportRecordMapper&lt;SiteWellnessListDto&gt;()
    ///     .Text        ("Site Name",      x =&gt; x.SiteName)
    ///     .Date        ("Completion Date", x =&gt; x.CompletionDate)
    ///     .LocalDate   ("Created On",     x =&gt; x.CreatedOn, timeZone)
    ///     .Checks      (checksByRecordId, x =&gt; x.Id)
    ///     .Build(items));
    /// </code>
    /// </summary>
    public sealed class JsReportRecordMapper<T>
    {
        private readonly string _defaultDateTimeFormat;
        private readonly List<KeyValuePair<string, Func<T, JToken>>> _fields = new List<KeyValuePair<string, Func<T, JToken>>>();

        public JsReportRecordMapper(string defaultDateTimeFormat = null)
        {
            _defaultDateTimeFormat = defaultDateTimeFormat ?? "dd-MMM-yyyy hh:mm tt";
        }

        /// <summary>Field that is already a string (names, descriptions, user names).</summary>
        public JsReportRecordMapper<T> Text(string key, Func<T, object> selector)
        {
            return Add(key, item =>
            {
                object value = selector(item);
                // Null becomes an empty string, so a text field is never a JSON null.
                return new JValue(value == null ? string.Empty : value.ToString());
            });
        }

        /// <summary>Nullable DateTime rendered with the given or default format, empty string when unset.</summary>
        public JsReportRecordMapper<T> Date(string key, Func<T, DateTime?> selector, string format = null)
        {
            return Add(key, item => FormatDate(selector(item), format ?? _defaultDateTimeFormat));
        }

        /// <summary>Nullable DateTime shifted from UTC to the organisation's timezone before rendering.</summary>
        public JsReportRecordMapper<T> LocalDate(string key, Func<T, DateTime?> selector, string timeZoneId, string format = null)
        {
            return Add(key, item =>
            {
                DateTime? value = selector(item);
                // A null or default(DateTime) value skips the time-zone conversion and is rendered
                // as an empty string.
                DateTime? local = IsSet(value) ? TimeConverter.LocalTime(value.Value, timeZoneId) : value;
                return FormatDate(local, format ?? _defaultDateTimeFormat);
            });
        }

        /// <summary>
        /// ModuleChecks doesn't flow through the list DTOs — look it up by record id from the
        /// pre-fetched dictionary and convert the FE format into a slim sections array.
        /// Emits an empty array (never null) when the record has no checks so the template can
        /// iterate without null-guarding every module's rows.
        /// </summary>
        public JsReportRecordMapper<T> Checks(IDictionary<int, string> checksByRecordId, Func<T, int> idSelector)
        {
            return Add("Checks", item =>
            {
                int id = idSelector(item);
                // A record missing from the dictionary, or a null dictionary, gives an empty
                // array.
                return checksByRecordId != null && checksByRecordId.TryGetValue(id, out string checksJson)
                    ? JsReportListExportHelper.BuildSlimChecks(checksJson)
                    : new JArray();
            });
        }

        /// <summary>
        /// ListPageChecks holds the list-page columns per record. Accepts any of: raw JToken,
        /// JSON string, or arbitrary object.
        /// </summary>
        public JsReportRecordMapper<T> ListPageChecks(Func<T, object> selector)
        {
            return Add("ListPageChecks", item => ToListPageChecksToken(selector(item)));
        }

        public JArray Build(IEnumerable<T> items)
        {
            JArray rows = new JArray();
            // A null items collection gives an empty array.
            foreach (T item in items ?? new List<T>())
            {
                JObject row = new JObject();
                foreach (KeyValuePair<string, Func<T, JToken>> field in _fields)
                {
                    // A key added twice is written once, and the selector registered later wins.
                    row[field.Key] = field.Value(item);
                }
                rows.Add(row);
            }
            return rows;
        }

        /// <summary>
        /// Normalises a ListPageChecks-shaped value into a JToken the payload can splice in
        /// verbatim. Returns an empty array when there is nothing to splice in.
        /// </summary>
        public static JToken ToListPageChecksToken(object listPageChecks)
        {
            JToken token = listPageChecks as JToken;
            if (token == null && listPageChecks is string rawJson)
            {
                token = ListPageChecksHelper.ParseForResponse(rawJson) as JToken;
            }
            else if (token == null && listPageChecks != null)
            {
                token = JToken.FromObject(listPageChecks);
            }

            // A null result, or a token of type Null, becomes an empty array. Other tokens are
            // deep-cloned so the source is left unchanged.
            return token != null && token.Type != JTokenType.Null ? token.DeepClone() : new JArray();
        }

        private JsReportRecordMapper<T> Add(string key, Func<T, JToken> selector)
        {
            _fields.Add(new KeyValuePair<string, Func<T, JToken>>(key, selector));
            return this;
        }

        private static bool IsSet(DateTime? value)
        {
            // default(DateTime) counts as unset, so a default date from a non-nullable source
            // shows as blank instead of year 0001.
            return value.HasValue && value.Value != default(DateTime);
        }

        private static JToken FormatDate(DateTime? value, string format)
        {
            return new JValue(IsSet(value) ? value.Value.ToString(format) : string.Empty);
        }
    }
}

/*
 * Finds the first named check in a checks JSON document whose value can be read as a date, and
 * returns it in UTC. ExtractUtcDate walks Sections and then Checks, and passes each matching Value
 * to ParseCheckValueToUtc. That method tries typed date tokens first, then strings with an
 * explicit offset, then fixed local formats. Values without an offset go through LocalToUtc with
 * the supplied time zone id.
 */
using Newtonsoft.Json.Linq;
using IncidentReporter.DAL.Helpers;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace IncidentReporter.API.Helpers
{
    public static class ChecksDateHelper
    {
        /// <summary>
        /// Exact patterns for offset-less strings, which are read as wall-clock time in the
        /// caller's zone; the 12-hour pattern is the one DateConversionHelper writes for date-time
        /// checks.
        /// </summary>
        private static readonly string[] LocalDateFormats = new[]
        {
            "dd-MMM-yyyy",
            "yyyy-MM-dd",
            "dd-MM-yyyy",
            "dd-MMM-yyyy hh:mm:ss tt",
            "yyyy-MM-dd HH:mm",
            "yyyy-MM-dd HH:mm:ss",
            "yyyy-MM-dd'T'HH:mm",
            "yyyy-MM-dd'T'HH:mm:ss",
            "yyyy-MM-dd'T'HH:mm:ss.fff",
        };

        /// <summary>
        /// Scans checks for any of the named answers (case-insensitive), in the order given,
        /// and returns the first non-empty match as UTC.
        /// </summary>
        public static DateTime? ExtractUtcDate(JToken checks, IEnumerable<string> checkNames, string timeZoneId)
        {
            if (!(checks?["Sections"] is JArray sections) || checkNames == null) return null;

            // Materialised once so the enumerable is not enumerated again for every check.
            var wanted = checkNames.ToList();
            foreach (var section in sections.OfType<JObject>())
            {
                if (!(section["Checks"] is JArray checksArr)) continue;

                foreach (var check in checksArr.OfType<JObject>())
                {
                    var name = check["Check"]?.ToString()?.Trim();
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    // The first match in section and check order wins, whatever the order of
                    // checkNames; a matching check whose value does not parse is skipped and the
                    // search goes on.
                    if (!wanted.Contains(name, StringComparer.OrdinalIgnoreCase)) continue;

                    var utc = ParseCheckValueToUtc(check["Value"], timeZoneId);
                    if (utc.HasValue) return utc;
                }
            }
            return null;
        }

        /// <summary>Parses a single JToken to UTC DateTime. Handles dates, date-times, offsets and strings.</summary>
        private static DateTime? ParseCheckValueToUtc(JToken valueToken, string timeZoneId)
        {
            if (valueToken == null || valueToken.Type == JTokenType.Null) return null;

            if (valueToken.Type == JTokenType.Date)
                return DateTokenToUtc(((JValue)valueToken).Value, timeZoneId);

            // Non-string tokens such as numbers are turned into their text, which must then match
            // one of the patterns.
            var s = valueToken.ToString().Trim();
            if (string.IsNullOrWhiteSpace(s)) return null;

            // Offset strings are tried first because their offset already fixes the instant, so
            // timeZoneId plays no part for them.
            if (TryParseExplicitOffsetDateTime(s, out var offsetUtc))
                return offsetUtc;

            if (DateTime.TryParseExact(s, LocalDateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var local))
                return LocalToUtc(local, timeZoneId);

            return null;
        }

        private static DateTime? DateTokenToUtc(object tokenValue, string timeZoneId)
        {
            // A DateTimeOffset already carries its instant, so timeZoneId is not used.
            if (tokenValue is DateTimeOffset dto)
                return dto.UtcDateTime;
            // Local kind is converted with the server's own zone, not timeZoneId; only Unspecified
            // values go through timeZoneId.
            if (tokenValue is DateTime dt)
                return dt.Kind switch
                {
                    DateTimeKind.Utc => dt,
                    DateTimeKind.Local => dt.ToUniversalTime(),
                    _ => LocalToUtc(dt, timeZoneId)
                };
            return null;
        }

        private static DateTime LocalToUtc(DateTime local, string timeZoneId)
            => TimeConverter.UtcTime(DateTime.SpecifyKind(local, DateTimeKind.Unspecified), timeZoneId);

        /// <summary>
        /// Returns true when the string is a datetime that carries an explicit UTC offset
        /// (e.g. trailing Z, +05:30, -08:00). Local-format strings without an offset return false.
        /// </summary>
        public static bool TryParseExplicitOffsetDateTime(string value, out DateTime utcDateTime)
        {
            utcDateTime = default;

            // Locates the date/time separator, trying 'T' first and then a space.
            var tIdx = value.IndexOf('T');
            if (tIdx < 0) tIdx = value.IndexOf(' ');
            if (tIdx < 0) return false;

            var timePart = value.Substring(tIdx + 1);
            // Only the time part is searched, so dashes in the date don't count as an offset;
            // "…T10:00:00+05:30" passes and yields 04:30 UTC, while "…T10:00:00" returns false.
            var hasOffset = timePart.EndsWith("Z", StringComparison.OrdinalIgnoreCase)
                            || timePart.IndexOf('+') >= 0
                            || timePart.IndexOf('-') >= 0;

            if (!hasOffset || !DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture,
                                                        DateTimeStyles.None, out var dto))
                return false;

            utcDateTime = dto.UtcDateTime;
            return true;
        }
    }
}

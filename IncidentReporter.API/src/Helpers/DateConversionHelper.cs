/*
 * Formats UTC instants and checks JSON values for display in an organisation's time zone, and
 * turns date-range filters into UTC bounds. Display strings use fixed "dd-MMM-yyyy" and
 * "dd-MMM-yyyy hh:mm:ss tt" patterns. ApplyDateFilters changes the filter in place. The two checks
 * walkers visit Sections and then Checks: StripTimeFromDateChecks edits the token it is given,
 * while ConvertDateTimeChecksTo12HrFormat works on a deep clone, so its return value must be used.
 */
using System;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using Newtonsoft.Json.Linq;
using IncidentReporter.API.Handlers;
using System.Web.Http;
using System.Net.Http;
using System.Linq;

namespace IncidentReporter.API.Helpers
{
    public class DateConversionHelper
    {
        public static string ConvertDateTimeToLocalString(DateTime dateTimeUtc, string timeZoneId)
        {
            var dateTimeLocal = TimeConverter.LocalTime(dateTimeUtc, timeZoneId);
            // 12-hour clock with an AM/PM marker; ChecksDateHelper can parse this pattern back.
            return dateTimeLocal.ToString("dd-MMM-yyyy hh:mm:ss tt");
        }

        public static string ConvertDateToString(DateTime dateOnly)
        {
            // No time zone conversion is applied; the value's own calendar date is formatted.
            return dateOnly.ToString("dd-MMM-yyyy");
        }

        /// <summary>
        /// Treats timeString as a UTC time of day on today's UTC date, so the result follows
        /// today's offset and can move by an hour across daylight-saving changes; "14:30" in a zone
        /// at UTC+05:30 gives "08:00 PM". An unknown timeZoneId throws from FindSystemTimeZoneById.
        /// </summary>
        public static string ConvertTimeToLocalString(string timeString, string timeZoneId)
        {
            // Null or unparseable input yields null instead of throwing.
            if (!IsValidTimeSpan(timeString))
            {
                return null;
            }
            // Parse the time string to a TimeSpan
            var time = TimeSpan.Parse(timeString);

            // Combine with today's date (UTC) to create a DateTime
            DateTime utcDateTime = DateTime.UtcNow.Date.Add(time);

            // Get local time zone
            var localZone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);

            // Convert UTC DateTime to local DateTime
            DateTime localDateTime = TimeZoneInfo.ConvertTimeFromUtc(utcDateTime, localZone);

            // Return formatted time string
            return localDateTime.ToString("hh:mm tt");
        }

        public static bool IsValidTimeSpan(string input)
        {
            // Parses with the current culture; any exception, including one for null input, counts
            // as invalid.
            try { TimeSpan.Parse(input); return true; }
            catch { return false; }
        }

        /// <summary>
        /// Converts inclusive calendar-day bounds in orgTimeZone into UTC instants; calling it
        /// twice on the same filter would shift values that are already UTC.
        /// </summary>
        public static void ApplyDateFilters(IDateFilter filter, TimeZoneInfo orgTimeZone)
        {
            if (filter.FromDate.HasValue)
            {
                // Time of day is dropped so the range starts at local midnight.
                DateTime dateStart = filter.FromDate.Value.Date;
                filter.FromDate = TimeZoneInfo.ConvertTimeToUtc(dateStart, orgTimeZone);
            }

            if (filter.ToDate.HasValue)
            {
                DateTime dateEnd = filter.ToDate.Value.Date;
                // Extends to the last tick of the local day: in a zone at UTC+02:00,
                // 23:59:59.9999999 local becomes 21:59:59.9999999 UTC.
                filter.ToDate = TimeZoneInfo.ConvertTimeToUtc(dateEnd.AddDays(1).AddTicks(-1), orgTimeZone);
            }
        }

        /// <summary>
        /// Walks the checks JSON and reformats any "date" field's Value to dd-MMM-yyyy (strips time).
        /// Mutates the input in place and returns the same token.
        /// </summary>
        public static JToken StripTimeFromDateChecks(JToken checksToken)
        {
            // Null input returns null; a token without a Sections array comes back unchanged.
            if (checksToken == null) return null;
            var sections = checksToken["Sections"] as JArray;
            if (sections == null) return checksToken;

            foreach (var section in sections)
            {
                if (section == null || section.Type != JTokenType.Object) continue;
                var checks = section["Checks"] as JArray;
                if (checks == null) continue;

                foreach (var check in checks)
                {
                    // Exceptions for a single check are swallowed, so one bad value doesn't stop
                    // the rest being processed.
                    try
                    {
                        if (check == null || check.Type != JTokenType.Object) continue;
                        // Only checks whose Type is exactly "date", case-sensitive, are changed.
                        if (check["Type"]?.Value<string>() != "date") continue;
                        var valueToken = check["Value"];
                        if (valueToken == null) continue;

                        // Date tokens are used as stored; offset-less strings are read as UTC and
                        // kept in UTC, so the written date is the UTC calendar date.
                        DateTime dt;
                        if (valueToken.Type == JTokenType.Date)
                        {
                            dt = valueToken.Value<DateTime>();
                        }
                        else if (valueToken.Type == JTokenType.String &&
                                 DateTime.TryParse(valueToken.Value<string>(),
                                     System.Globalization.CultureInfo.InvariantCulture,
                                     System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
                                     out dt))
                        {
                            // parsed from a UTC-stored string
                        }
                        else continue;

                        ((JObject)check)["Value"] = ConvertDateToString(dt);
                    }
                    catch
                    {
                        // ignore unparseable values; leave token as-is
                    }
                }
            }

            // The same instance as the input, now modified.
            return checksToken;
        }

        /// <summary>
        /// Deep-clones a checks JToken and converts all date-time field values
        /// to 12-hour format (dd-MMM-yyyy hh:mm:ss tt).
        /// </summary>
        public static JToken ConvertDateTimeChecksTo12HrFormat(JToken checksToken)
        {
            // Null input returns null.
            if (checksToken == null) return null;

            // Deep clone so we don't modify the original
            var clone = checksToken.DeepClone();

            var sections = clone["Sections"] as JArray;
            // With no Sections array, the clone is returned untouched.
            if (sections == null) return clone;

            foreach (var section in sections)
            {
                if (section == null || section.Type != JTokenType.Object) continue;
                var checks = section["Checks"] as JArray;
                if (checks == null) continue;

                foreach (var check in checks)
                {
                    try
                    {
                        if (check == null || check.Type != JTokenType.Object) continue;
                        var typeToken = check["Type"];
                        // Only "date-time" checks are reformatted; plain "date" checks are handled
                        // by StripTimeFromDateChecks.
                        if (typeToken == null || typeToken.Value<string>() != "date-time") continue;

                        var valueToken = check["Value"];
                        if (valueToken == null) continue;
                        // Date tokens are formatted as stored, with no time zone conversion.
                        if (valueToken.Type == JTokenType.Date)
                        {
                            ((JObject)check)["Value"] = valueToken.Value<DateTime>().ToString("dd-MMM-yyyy hh:mm:ss tt");
                            continue;
                        }
                        // Numbers, booleans and other token types are left unchanged.
                        if (valueToken.Type != JTokenType.String) continue;

                        var valueStr = valueToken.Value<string>();
                        if (string.IsNullOrWhiteSpace(valueStr)) continue;

                        // Strings that fail to parse keep their original value.
                        if (DateTime.TryParse(valueStr, System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.None, out var parsed))
                        {
                            ((JObject)check)["Value"] = parsed.ToString("dd-MMM-yyyy hh:mm:ss tt");
                        }
                    }
                    catch { /* Skip un-parseable values */ }
                }
            }

            // The input token is never modified; callers must use this clone.
            return clone;
        }
    }
}

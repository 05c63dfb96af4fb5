/*
 * Lists the closed days between two dates from an organisation's and a site's calendar JSON.
 * GetHolidays caps the span at 400 days past the start. ReadCalendar then walks each day and tests
 * it against every closed exception of an enabled calendar. The two lists are merged so each date
 * appears once, the organisation's entry wins, and the result is in date order. Covers handles
 * one-off spans and annual ones, including spans that wrap past the year end and 29 February.
 * Blank or malformed JSON gives no holidays rather than an error.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.API.Helpers
{
    /// <summary>
    /// One closed date; Source is "Organisation" or "Site", depending on which calendar supplied
    /// it.
    /// </summary>
    public class HolidayDto
    {
        public DateTime Date { get; set; }
        public string Label { get; set; }
        public string Source { get; set; }
    }

    /// <summary>
    /// Day off resolution for the allocation window.
    ///
    ///   - exceptions are read from the organisation's and the site's calendar settings
    ///   - the relevant ones are those of kind "closed" in a calendar that is not disabled
    ///   - a date exception that recurs annually recurs on the same month and day; 29
    ///     February falls on 28 February in a common year
    ///   - a non-recurring one covers fromDate..toDate exactly
    ///   - the two calendars are combined as a union
    /// </summary>
    public static class CalendarHolidayHelper
    {
        /// <summary>
        /// Fixed: weekly off days are not subtracted.
        /// </summary>
        public const bool CountWeeklyOffDays = false;

        /// <summary>
        /// Upper bound on the number of days one query covers.
        /// </summary>
        private const int MaxDays = 400;

        public static List<HolidayDto> GetHolidays(
            string orgConfigJson, string siteConfigJson,
            DateTime fromDay, DateTime toDay)
        {
            var result = new List<HolidayDto>();

            // A reversed range yields an empty list.
            if (toDay < fromDay)
                return result;

            // A 500-day range becomes fromDay plus 400 days. Both ends are inclusive, so at most
            // 401 days are walked.
            toDay = fromDay.AddDays(Math.Min((toDay - fromDay).TotalDays, MaxDays));

            result.AddRange(ReadCalendar(orgConfigJson, "Organisation", fromDay, toDay));
            result.AddRange(ReadCalendar(siteConfigJson, "Site", fromDay, toDay));

            // When both calendars close the same day, the organisation entry is kept because it
            // was added first.
            return result.GroupBy(h => h.Date).Select(g => g.First()).OrderBy(h => h.Date).ToList();
        }

        private static IEnumerable<HolidayDto> ReadCalendar(
            string configJson, string source, DateTime fromDay, DateTime toDay)
        {
            var found = new List<HolidayDto>();
            var config = Parse(configJson);

            if (config == null || IsDisabled(config))
                return found;

            // Only exceptions whose kind is "closed" (ignoring case) count; a missing or non-array
            // exceptions value gives none.
            var closures = (Get(config, "exceptions") as JArray)
                ?.OfType<JObject>()
                .Where(e => string.Equals(Get(e, "kind")?.ToString(), "closed", StringComparison.OrdinalIgnoreCase))
                .ToList() ?? new List<JObject>();

            for (var day = fromDay.Date; day <= toDay.Date; day = day.AddDays(1))
            {
                foreach (var exception in closures)
                {
                    // Two overlapping exceptions add the same day twice here; GetHolidays removes
                    // the repeat.
                    if (Covers(exception, day))
                    {
                        found.Add(new HolidayDto
                        {
                            Date = day,
                            Label = Get(exception, "label")?.ToString(),
                            Source = source
                        });
                    }
                }
            }

            return found;
        }

        private static bool Covers(JObject exception, DateTime day)
        {
            DateTime from, to;
            if (!TryReadDate(Get(exception, "fromDate"), out from))
                return false;

            if (!TryReadDate(Get(exception, "toDate"), out to))
                to = from;

            if (!ToBool(Get(exception, "recurringAnnually")))
            {
                return day >= from && day <= to;
            }

            // Annual. Compare on month and day, carrying into the next year where the span
            // crosses a year boundary, and allowing for 29 February in a common year.
            for (var year = day.Year - 1; year <= day.Year; year++)
            {
                var start = InYear(from, year);
                var end = InYear(to, year);

                if (end < start)
                    end = InYear(to, year + 1);

                if (day >= start && day <= end)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// The month and day of an annual date, in a given year, clamped for 29 February in
        /// a year that has none.
        /// </summary>
        private static DateTime InYear(DateTime date, int year)
        {
            // In a year whose February has 28 days, 29 February becomes 28 February.
            var day = Math.Min(date.Day, DateTime.DaysInMonth(year, date.Month));
            return new DateTime(year, date.Month, day);
        }

        private static bool TryReadDate(JToken token, out DateTime date)
        {
            date = DateTime.MinValue;
            if (token == null || token.Type == JTokenType.Null)
                return false;

            if (token.Type == JTokenType.Date)
            {
                date = token.Value<DateTime>().Date;
                return true;
            }

            var text = token.ToString();
            return DateTime.TryParseExact(
                text.Length >= 10 ? text.Substring(0, 10) : text,
                "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
        }

        private static bool IsDisabled(JObject config)
        {
            var enabled = Get(config, "enabled");
            // A missing or null enabled means enabled. Any present value not parsed as true, such
            // as "yes", disables the calendar.
            return enabled != null
                && enabled.Type != JTokenType.Null
                && !ToBool(enabled);
        }

        private static bool ToBool(JToken token)
        {
            bool value;
            // Only text that bool.TryParse reads as true counts, such as true or True; numbers
            // like 1 give false.
            return token != null && bool.TryParse(token.ToString(), out value) && value;
        }

        private static JToken Get(JObject obj, string camelCaseKey)
        {
            // Tries the camelCase key first, then the form with a capital first letter (fromDate,
            // then FromDate); other casings are not found. The key must be non-empty.
            return obj[camelCaseKey] ?? obj[char.ToUpperInvariant(camelCaseKey[0]) + camelCaseKey.Substring(1)];
        }

        private static JObject Parse(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return null;

            try
            {
                return JsonConvert.DeserializeObject<JToken>(
                    json,
                    new JsonSerializerSettings { DateParseHandling = DateParseHandling.None }) as JObject;
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }
}

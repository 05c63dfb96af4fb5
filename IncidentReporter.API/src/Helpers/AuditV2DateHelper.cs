/*
 * Finds an audit's start and end date checks by name among its sections and turns their values
 * into a UTC period. ReadPeriod flattens the checks, resolves the location's zone (UTC when blank
 * or unknown) and reads each boundary. A date-time value becomes its own moment, cut to whole
 * seconds. A plain date widens to the start or the last second of that day in the zone. Values
 * without an offset are read as location time and converted through ToUtc; a missing or
 * unparseable boundary stays null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.API.Helpers
{
    /// <summary>
    /// The period of a Survey Audit v2, in UTC.
    /// 
    /// Date checks come in two shapes: plain date, and date+time. A plain date's
    /// period runs from the start of the day to the last second of that day, in
    /// the location's time zone.
    /// </summary>
    public class AuditV2Period
    {
        public DateTime? StartUtc { get; set; }
        public DateTime? EndUtc { get; set; }
    }

    public static class AuditV2DateHelper
    {
        /// <summary>
        /// The "Start Date" and "End Date" checks are named per audit type, so they
        /// are matched by name rather than position.
        /// </summary>
        public static readonly string[] StartCheckNames =
        {
            "Audit Start Date", "Start Date", "From Date", "Audit From Date",
            "Start Time", "From Date and Time", "Start Date and Time"
        };

        public static readonly string[] EndCheckNames =
        {
            "Audit End Date", "End Date", "To Date", "Audit To Date",
            "End Time", "To Date and Time", "End Date and Time"
        };

        public static AuditV2Period ReadPeriod(JToken checks, string timeZoneId)
        {
            var period = new AuditV2Period();
            // A null input gives a period with both ends null.
            if (checks == null) return period;

            var flat = EnumerateChecks(checks).ToList();
            var zone = ResolveTimeZone(timeZoneId);

            period.StartUtc = ReadBoundary(FindDateCheck(flat, StartCheckNames), zone, false);
            period.EndUtc = ReadBoundary(FindDateCheck(flat, EndCheckNames), zone, true);

            return period;
        }

        /// <summary>
        /// Date and date-time checks only, matched by name.
        /// </summary>
        public static JObject FindDateCheck(IEnumerable<JObject> checks, IEnumerable<string> names)
        {
            // Names are trimmed and compared without regard to case, here and on each check's
            // Check text, so " end date " matches "End Date". The first match in section order
            // wins.
            var wanted = new HashSet<string>(names.Select(n => n.Trim()), StringComparer.OrdinalIgnoreCase);

            return checks.FirstOrDefault(c =>
                IsDateCheck(c) && wanted.Contains((c["Check"]?.ToString() ?? string.Empty).Trim()));
        }

        public static TimeZoneInfo ResolveTimeZone(string timeZoneId)
        {
            try
            {
                return string.IsNullOrWhiteSpace(timeZoneId)
                    ? TimeZoneInfo.Utc
                    : TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
            }
            catch (TimeZoneNotFoundException)
            {
                // An unknown id falls back to UTC without error, so days are then read in UTC.
                return TimeZoneInfo.Utc;
            }
        }

        /// <summary>
        /// A local wall-clock moment to UTC.
        /// 
        /// One that never exists nudges an hour past the gap, and one that exists twice
        /// keeps the later of the two. Both give a real moment, at worst one hour out.
        /// </summary>
        public static DateTime ToUtc(DateTime local, TimeZoneInfo timeZone)
        {
            var wall = DateTime.SpecifyKind(local, DateTimeKind.Unspecified);

            // A wall time inside a spring-forward gap has no UTC moment and would make the
            // conversion throw. With clocks jumping from 02:00 to 03:00, 02:30 becomes 03:30.
            if (timeZone.IsInvalidTime(wall))
                wall = wall.AddHours(1);

            return TimeZoneInfo.ConvertTimeToUtc(wall, timeZone);
        }

        /// <summary>
        /// At UTC+2, midnight local gives 22:00 UTC on the previous day.
        /// </summary>
        public static DateTime StartOfDayUtc(DateTime day, TimeZoneInfo timeZone)
        {
            return ToUtc(day.Date, timeZone);
        }

        /// <summary>
        /// At UTC+2, the local 23:59:59 gives 21:59:59 UTC on the same day.
        /// </summary>
        public static DateTime EndOfDayUtc(DateTime day, TimeZoneInfo timeZone)
        {
            // One second before the next day begins, so the end of a date check
            // does not reach the next day.
            return ToUtc(day.Date.AddDays(1).AddSeconds(-1), timeZone);
        }

        private static bool IsDateCheck(JToken check)
        {
            var type = check["Type"]?.ToString();

            return string.Equals(type, "date", StringComparison.OrdinalIgnoreCase)
                || string.Equals(type, "date-time", StringComparison.OrdinalIgnoreCase);
        }

        private static IEnumerable<JObject> EnumerateChecks(JToken root)
        {
            var doc = root as JObject;
            // Accepts either the whole audit object with a Sections array or the sections array
            // itself. Anything else yields no checks, and sections without a Checks array or
            // non-object entries are skipped.
            var sections = (doc != null ? doc["Sections"] : root) as JArray;

            if (sections == null)
                return Enumerable.Empty<JObject>();

            return sections.Select(s => s["Checks"] as JArray)
                .Where(c => c != null)
                .SelectMany(c => c.OfType<JObject>());
        }

        private static DateTime? ReadBoundary(JObject check, TimeZoneInfo timeZone, bool endOfDay)
        {
            var value = check?["Value"];
            DateTime utc, local;

            // A missing check, a missing or JSON null Value, or text that does not parse gives a
            // null boundary.
            if (value == null || !TryParseInstant(value, timeZone, out utc, out local))
                return null;

            var type = check["Type"]?.ToString();

            // A date check is a day, not a moment. The period is the whole of that
            // day in location time.
            if (!string.Equals(type, "date", StringComparison.OrdinalIgnoreCase))
                return WholeSeconds(utc);

            // local is used rather than utc, so a date given with an offset is still placed on the
            // location's own day.
            return endOfDay ? EndOfDayUtc(local, timeZone) : StartOfDayUtc(local, timeZone);
        }

        /// <summary>
        /// A date without an offset is taken as location time. A date with its own
        /// offset is honoured.
        /// </summary>
        private static bool TryParseInstant(JToken value, TimeZoneInfo timeZone, out DateTime utc, out DateTime local)
        {
            DateTime parsed;

            if (value.Type == JTokenType.Date)
            {
                // Json.NET may already have parsed ISO text into a Date token; its Kind then picks
                // the branch below.
                parsed = value.Value<DateTime>();
            }
            else if (value.Type != JTokenType.String
                  || !DateTime.TryParse(value.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out parsed))
            {
                utc = default(DateTime);
                local = default(DateTime);
                return false;
            }

            if (parsed.Kind == DateTimeKind.Unspecified)
            {
                local = parsed;
                utc = ToUtc(parsed, timeZone);
            }
            else
            {
                utc = parsed.ToUniversalTime();
                // local is recomputed in the location zone, not the server's, so day widening uses
                // the location's calendar.
                local = TimeZoneInfo.ConvertTimeFromUtc(utc, timeZone);
            }

            return true;
        }

        private static DateTime WholeSeconds(DateTime value)
        {
            // Drops the sub-second ticks and keeps Kind, so 10:15:30.750 becomes 10:15:30.
            return new DateTime(value.Ticks - (value.Ticks % TimeSpan.TicksPerSecond), value.Kind);
        }
    }
}

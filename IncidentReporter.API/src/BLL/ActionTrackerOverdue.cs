/*
 * Picks the end date for a time span: today, or the organisation-local date on which the action
 * checks last recorded a "Resolved" action. EndDate falls back to today unless the caller asks to
 * stop at resolution, supplies a time converter and the current state is Resolved.
 * LatestActionTime reads the checks as JSON, scans "ActionsTaken" from the end, and returns the
 * first parsable UTC timestamp of a matching state.
 */
using System;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.API.BLL
{
    internal static class ActionTrackerOverdue
    {
        private const string ResolvedState = "Resolved";

        public static DateTime EndDate(DateTime todayDate, bool stopAtResolvedDate, string currentState, object actionChecks, Func<DateTime, DateTime> toOrgLocal)
        {
            // The state is trimmed and compared case-insensitively, so " resolved " counts as
            // Resolved; any failed condition returns today unchanged.
            if (!stopAtResolvedDate || toOrgLocal == null || !string.Equals(currentState?.Trim(), ResolvedState, StringComparison.OrdinalIgnoreCase))
            {
                return todayDate;
            }

            DateTime? resolvedAt = LatestActionTime(actionChecks, ResolvedState);
            if (resolvedAt == null)
            {
                return todayDate;
            }

            // The UTC resolution time is shifted through the caller's converter, then the time of
            // day is dropped.
            return toOrgLocal(resolvedAt.Value).Date;
        }

        private static DateTime? LatestActionTime(object actionChecks, string stateName)
        {
            // Accepts an already parsed JToken or a raw JSON string; any other type ends up
            // returning null.
            JToken checks = actionChecks as JToken;
            if (checks == null)
            {
                string raw = actionChecks as string;
                if (string.IsNullOrWhiteSpace(raw))
                {
                    return null;
                }

                try
                {
                    checks = JToken.Parse(raw);
                }
                catch (JsonException)
                {
                    // Malformed JSON counts as "no timestamp found" rather than an error.
                    return null;
                }
            }

            if (!(checks["ActionsTaken"] is JArray actionsTaken))
            {
                return null;
            }

            // Walking in reverse makes the last entry in array order win when several entries
            // match.
            foreach (JToken action in actionsTaken.Reverse())
            {
                if (!string.Equals(action["StateName"]?.ToString(), stateName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // "Timestamp" is preferred; "ActedOn" is read only when "Timestamp" is absent.
                JToken stamp = action["Timestamp"] ?? action["ActedOn"];
                if (stamp is JValue offsetToken && offsetToken.Value is DateTimeOffset offsetValue)
                {
                    return offsetValue.UtcDateTime;
                }

                if (stamp is JValue dateToken && dateToken.Value is DateTime dateValue)
                {
                    // An Unspecified kind is taken to be UTC already; Local values are converted.
                    return dateValue.Kind == DateTimeKind.Unspecified
                        ? DateTime.SpecifyKind(dateValue, DateTimeKind.Utc)
                        : dateValue.ToUniversalTime();
                }

                string timestamp = stamp?.ToString();
                // String fallback: a value with no offset is read as UTC. If parsing fails, the
                // loop moves on to earlier matching entries.
                if (DateTime.TryParse(
                    timestamp,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                    out DateTime parsed))
                {
                    return parsed;
                }
            }

            return null;
        }
    }
}

/*
 * Finds a date, and optionally a time of day, in the check values of a checks JSON object. The key
 * passed in is either "dateCheckId" or "dateCheckId|timeCheckId". TryResolve checks the payload
 * and the key, looks each id up among the checks of the top-level Sections, and parses the date.
 * When a time check is named, it joins the date's day with the parsed time. On any failure it
 * returns false with a message, and resolvedDateTime is the default value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;
namespace IncidentReporter.DAL.Helpers {
  public static class TimerChecksDateResolver {
    public static bool TryResolve(
      JToken checks,
      string dateSourceKey,
      out DateTime resolvedDateTime,
      out string error) {
      resolvedDateTime = new DateTime();
      error = null;
      if (checks == null || checks.Type == JTokenType.Null) {
        error = "Checks payload is missing.";
        return false;
      }
      if (checks.Type != JTokenType.Object) {
        error = "Checks payload must be a JSON object.";
        return false;
      }
      if (string.IsNullOrWhiteSpace(dateSourceKey)) {
        error = "Date source key is missing.";
        return false;
      }
      // "a|b|c" is rejected. "a|" gives an empty time id, so only the date is resolved.
      string[] parts = dateSourceKey.Split('|');
      string dateCheckId = parts[0].Trim();
      string timeCheckId = parts.Length > 1 ? parts[1].Trim() : null;
      if (parts.Length > 2 || string.IsNullOrWhiteSpace(dateCheckId)) {
        error = "Date source key must be dateCheckId or dateCheckId|timeCheckId.";
        return false;
      }
      JToken dateCheck = TimerChecksDateResolver.FindCheck(checks, dateCheckId);
      DateTime date;
      if (dateCheck == null || !TimerChecksDateResolver.TryParseDate(TimerChecksDateResolver.ReadValue(dateCheck), out date)) {
        error = "Configured date check is missing, empty, or invalid.";
        return false;
      }
      // A date-only result keeps the kind set by RoundtripKind, so a value ending in "Z" comes
      // back as Utc.
      resolvedDateTime = date;
      if (string.IsNullOrWhiteSpace(timeCheckId))
        return true;
      JToken timeCheck = TimerChecksDateResolver.FindCheck(checks, timeCheckId);
      TimeSpan time;
      if (timeCheck == null || !TimerChecksDateResolver.TryParseTime(TimerChecksDateResolver.ReadValue(timeCheck), out time)) {
        resolvedDateTime = new DateTime();
        error = "Configured time check is missing, empty, or invalid.";
        return false;
      }
      // The date's own time of day and kind are dropped, and the combined value is Unspecified.
      resolvedDateTime = DateTime.SpecifyKind(date.Date.Add(time), DateTimeKind.Unspecified);
      return true;
    }
    private static JToken FindCheck(JToken checks, string checkId) {
      // Only top-level sections are searched, in order, and ids are compared ignoring case. The
      // first match wins.
      if (!(checks["Sections"] is JArray sections))
        return null;
      foreach (JToken section in sections) {
        if (section != null && section.Type == JTokenType.Object && section["Checks"] is JArray sectionChecks) {
          JToken match = sectionChecks.FirstOrDefault<JToken>(check => check != null && check.Type == JTokenType.Object && string.Equals(check["Id"]?.ToString(), checkId, StringComparison.OrdinalIgnoreCase));
          if (match != null)
            return match;
        }
      }
      return null;
    }
    private static string ReadValue(JToken check) {
      JToken value = check?["Value"];
      if (value != null && value.Type != JTokenType.Null)
        return Convert.ToString(value, CultureInfo.InvariantCulture);
      return null;
    }
    private static bool TryParseDate(string value, out DateTime parsed) {
      parsed = new DateTime();
      // The invariant culture is tried first and the current culture only after it fails, so some
      // forms parse differently depending on the machine's culture.
      return !string.IsNullOrWhiteSpace(value) && (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite | DateTimeStyles.AllowInnerWhite | DateTimeStyles.RoundtripKind, out parsed) || DateTime.TryParse(value, CultureInfo.CurrentCulture, DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite | DateTimeStyles.AllowInnerWhite | DateTimeStyles.RoundtripKind, out parsed));
    }
    private static bool TryParseTime(string value, out TimeSpan parsed) {
      parsed = new TimeSpan();
      DateTime dateTime;
      // Values containing ':' are read as a date-time first and only the time of day is kept, so
      // "2:30 PM" gives 14:30.
      if (value != null && value.Contains<char>(':') && DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out dateTime)) {
        parsed = dateTime.TimeOfDay;
        return true;
      }
      // The time must fall in [0, 24h). For example, "6" parses as six days and is rejected.
      return TimeSpan.TryParse(value, CultureInfo.InvariantCulture, out parsed) && parsed >= TimeSpan.Zero && parsed < TimeSpan.FromDays(1.0);
    }
  }
}

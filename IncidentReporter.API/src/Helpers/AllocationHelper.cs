/*
 * Reads an audit configuration's allocation settings and per-check allocation rules into an
 * AllocationContext, then uses that frozen context to police later submissions. On submit,
 * ApplyFrozen strips every allocation field from the incoming JSON, checks that the frozen checks
 * still exist, and writes the frozen settings, skill selections and rules back in. The same
 * context drives date extraction: boundary checks are found by configured id or by a name
 * fallback, and their values are parsed in the audit's time zone into whole-second or day-boundary
 * UTC instants. Read produces the context that ApplyFrozen, GetDates, GetDatesFromValues and
 * ToStoredRules consume, and every check lookup goes through EnumerateChecks, which flattens
 * Sections[].Checks[].
 */
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.AuditV2;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace IncidentReporter.API.Helpers
{
    /// <summary>
    /// Audit V2 allocation helpers: reads the allocation configuration saved on the checks screen, enforces it on submit,
    /// and builds the stored rules. Everything is read best-effort so an unreadable configuration never fails a save.
    /// </summary>
    public static class AllocationHelper
    {
        /// <summary>
        /// Property on the configuration root that holds the allocation settings object;
        /// ApplyFrozen removes it and then rewrites it from the frozen copy.
        /// </summary>
        public const string SettingsKey = "AllocationConfiguration";

        /// <summary>
        /// Property inside a check's CheckConfiguration that holds that check's allocation rules
        /// object.
        /// </summary>
        public const string RulesKey = "AllocationRules";

        #region Reading (tolerant)

        /// <summary>
        /// Checks without an Id are skipped. A skills check records its parsed requirements and raw
        /// value and is never read for rules. An association to a module other than Users is
        /// skipped. Every other check contributes rules only when
        /// CheckConfiguration.AllocationRules is an object. A later check with the same Id
        /// overwrites the earlier entry, because the dictionaries are assigned by indexer.
        /// </summary>
        public static AllocationContext Read(JToken root, AllocationModuleIds moduleIds)
        {
            AllocationContext context = new AllocationContext();

            JObject rawSettings = root?[SettingsKey] as JObject;

            if (rawSettings != null)
            {
                // Deep-cloned so that later edits to the caller's JSON do not change what the
                // context holds.
                context.RawSettings = (JObject)rawSettings.DeepClone();
                context.Settings = ReadSettings(rawSettings);
            }

            foreach (JObject check in EnumerateChecks(root))
            {
                string checkId = check["Id"]?.ToString();

                if (string.IsNullOrWhiteSpace(checkId))
                {
                    continue;
                }

                if (SkillsCheckHelper.IsSkillsCheck(check, moduleIds.SkillsModuleId))
                {
                    context.SkillsChecks[checkId] = SkillsCheckHelper.ParseRequirements(check["Value"]);
                    // A missing Value is stored as an empty array, so ApplyFrozen always has a
                    // non-null token to clone back.
                    context.RawSkillValues[checkId] = check["Value"]?.DeepClone() ?? new JArray();

                    continue;
                }

                // Only a Users-module association is one of our user lookups; any other association keeps its own lookup.
                if (IsOtherModuleAssociation(check, moduleIds.UsersModuleId))
                {
                    continue;
                }

                JObject rules = check["CheckConfiguration"]?[RulesKey] as JObject;

                if (rules != null)
                {
                    context.UsersChecks[checkId] = ReadRules(rules);
                    context.RawRules[checkId] = (JObject)rules.DeepClone();
                }
            }

            return context;
        }

        /// <summary>
        /// Returns true only for a "module-association" check (type compared case-insensitively)
        /// whose targetModuleId parses as an int different from the Users module id. A missing or
        /// non-numeric target returns false, so that check is treated as a possible user lookup.
        /// </summary>
        private static bool IsOtherModuleAssociation(JObject check, int usersModuleId)
        {
            if (!string.Equals(check["Type"]?.ToString(), "module-association", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            int targetModuleId;

            return int.TryParse(check["CheckConfiguration"]?["ModuleAssociationConfiguration"]?["targetModuleId"]?.ToString(), out targetModuleId)
                && (targetModuleId != usersModuleId);
        }

        #endregion

        #region Enforcing on submit

        /// <summary>
        /// Applies the frozen allocation configuration to a submitted audit's configuration. When there is no frozen
        /// allocation the configuration is stripped of the allocation fields.
        /// Returns an error message when the submitted checks do not match the frozen configuration, otherwise null.
        /// </summary>
        public static string ApplyFrozen(JToken incoming, AllocationContext frozen, AllocationModuleIds moduleIds)
        {
            // A payload that is not a JSON object is left untouched and accepted with no error.
            JObject root = incoming as JObject;

            if (root == null)
            {
                return null;
            }

            List<JObject> checks = EnumerateChecks(root).ToList();

            // Stripping runs first whatever the client sent, so submitted allocation fields never
            // survive. When frozen.HasAllocation is false, the stripped payload is the result.
            RemoveAllocationFields(root, checks);

            if (!frozen.HasAllocation)
            {
                return null;
            }

            // Validation runs before any frozen value is written, so a rejected submission leaves
            // the payload stripped but not refilled.
            string missing = FindMissingCheck(checks, frozen, moduleIds);

            if (missing != null)
            {
                return missing;
            }

            root[SettingsKey] = frozen.RawSettings.DeepClone();

            foreach (JObject check in checks)
            {
                // Each check receives its frozen skills value or frozen rules, matched by Id.
                ApplyToCheck(check, frozen);
            }

            return null;
        }

        #endregion

        #region Dates

        /// <summary>
        /// The allocated instants an audit booked by its answered date-time checks claims, stored as whole-second UTC so
        /// every later read reproduces the same value.
        /// </summary>
        public static AllocationDates GetDates(JToken checks, AllocationContext frozen, string timeZoneId)
        {
            // Returned exactly as constructed when there is no allocation.
            AllocationDates dates = new AllocationDates();

            if (!frozen.HasAllocation)
            {
                return dates;
            }

            List<JObject> all = EnumerateChecks(checks).ToList();

            // A blank or unknown zone id falls back to UTC through ResolveTimeZone.
            TimeZoneInfo timeZone = ResolveTimeZone(timeZoneId);

            // A date-only start resolves to local midnight of its day, and a date-only end to
            // local 23:59:59 of its day, so a one-day booking covers the whole local day.
            dates.StartUtc = ReadBoundary(FindBoundaryCheck(all, frozen.Settings, start: true), timeZone, endOfDay: false);
            dates.EndUtc = ReadBoundary(FindBoundaryCheck(all, frozen.Settings, start: false), timeZone, endOfDay: true);

            return dates;
        }

        /// <summary>
        /// The same instants taken from given values (used when one submission may carry several ranges), read with the
        /// types of the configured boundary checks.
        /// </summary>
        public static AllocationDates GetDatesFromValues(JToken ruleSource, AllocationContext frozen, JToken fromValue, JToken toValue, string timeZoneId)
        {
            AllocationDates dates = new AllocationDates();

            if (!frozen.HasAllocation)
            {
                return dates;
            }

            List<JObject> all = EnumerateChecks(ruleSource).ToList();
            TimeZoneInfo timeZone = ResolveTimeZone(timeZoneId);

            // WithValue builds a throwaway check carrying only the boundary check's Type and the
            // supplied value. ReadBoundary therefore applies the configured check's date or
            // date-time rule to these external values without touching the audit's own checks.
            JObject startCheck = WithValue(FindBoundaryCheck(all, frozen.Settings, start: true), fromValue);
            JObject endCheck = WithValue(FindBoundaryCheck(all, frozen.Settings, start: false), toValue);

            dates.StartUtc = ReadBoundary(startCheck, timeZone, endOfDay: false);
            dates.EndUtc = ReadBoundary(endCheck, timeZone, endOfDay: true);

            return dates;
        }

        /// <summary>
        /// The ticks are treated as UTC whatever their Kind, then moved into the zone and cut to
        /// the local calendar day.
        /// </summary>
        public static DateTime LocalDay(DateTime utc, TimeZoneInfo timeZone)
        {
            return TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), timeZone).Date;
        }

        public static TimeZoneInfo ResolveTimeZone(string timeZoneId)
        {
            try
            {
                // Blank ids and ids unknown to the system resolve to UTC. Only
                // TimeZoneNotFoundException is caught, so any other lookup exception still
                // propagates.
                return string.IsNullOrWhiteSpace(timeZoneId)
                    ? TimeZoneInfo.Utc
                    : TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
            }
            catch (TimeZoneNotFoundException)
            {
                return TimeZoneInfo.Utc;
            }
        }

        #endregion

        #region Shared check identification

        public static bool IsDateCheck(JToken check)
        {
            string type = check["Type"]?.ToString();

            // The type match is case-insensitive, and only "date" and "date-time" count.
            return string.Equals(type, "date", StringComparison.OrdinalIgnoreCase)
                || string.Equals(type, "date-time", StringComparison.OrdinalIgnoreCase);
        }

        public static IEnumerable<JObject> EnumerateChecks(JToken root)
        {
            // A missing Sections array yields nothing. Sections without a Checks array, and
            // non-object entries, are skipped. The result is materialised in section order.
            JArray sections = root?["Sections"] as JArray;

            if (sections == null)
            {
                return Enumerable.Empty<JObject>();
            }

            return sections
                .Select(section => section["Checks"] as JArray)
                .Where(checks => checks != null)
                .SelectMany(checks => checks.OfType<JObject>())
                .ToList();
        }

        public static List<JObject> FindDateChecks(IEnumerable<JObject> checks, IEnumerable<string> names)
        {
            // Names are trimmed and matched case-insensitively against the trimmed Check text. The
            // result keeps audit order, so FindDateCheck returns the first match in section order.
            HashSet<string> wanted = new HashSet<string>(names.Select(n => n.Trim()), StringComparer.OrdinalIgnoreCase);

            return checks
                .Where(c => IsDateCheck(c) && wanted.Contains((c["Check"]?.ToString() ?? string.Empty).Trim()))
                .ToList();
        }

        /// <summary>
        /// The configured boundary check, else the first named boundary check of the audit.
        /// </summary>
        public static JObject FindBoundaryCheck(List<JObject> checks, AllocationSettingsDto settings, bool start)
        {
            // Null settings or a blank configured id fall through to the name lookup.
            string configuredId = start ? settings?.FromDateCheckId : settings?.ToDateCheckId;

            if (!string.IsNullOrWhiteSpace(configuredId))
            {
                JObject configured = FindCheck(checks, configuredId);

                // A configured id that matches no check, or matches a non-date check, is passed
                // over silently in favour of the name fallback.
                if (configured != null && IsDateCheck(configured))
                {
                    return configured;
                }
            }

            string[] names = start ? AuditV2DateHelper.StartCheckNames : AuditV2DateHelper.EndCheckNames;

            return FindDateCheck(checks, names);
        }

        public static JObject FindDateCheck(IEnumerable<JObject> checks, IEnumerable<string> names)
        {
            return FindDateChecks(checks, names).FirstOrDefault();
        }

        public static AllocationStoredRules ToStoredRules(AllocationContext frozen)
        {
            // Stored rules exist only when OneAuditPerDay is set; otherwise a fresh default object
            // is returned.
            if (frozen == null || !frozen.HasAllocation || !frozen.Settings.OneAuditPerDay)
            {
                return new AllocationStoredRules();
            }

            // Collects the ids of the Users checks whose rules ask for availability, in dictionary
            // enumeration order.
            List<string> availabilityChecks = frozen.UsersChecks
                .Where(c => c.Value.CheckAvailability)
                .Select(c => c.Key)
                .ToList();

            return new AllocationStoredRules
            {
                OneAuditPerDay = true,
                BookedStateIds = frozen.Settings.BookedStateIds.Count == 0
                    ? null
                    : string.Join(",", frozen.Settings.BookedStateIds.Distinct()),
                AvailabilityChecks = availabilityChecks.Count == 0 ? null : string.Join(",", availabilityChecks)
            };
        }

        public static JObject FindCheck(IEnumerable<JObject> checks, string checkId)
        {
            // The Id comparison is case-insensitive and the first match wins.
            return checks.FirstOrDefault(c => string.Equals(c["Id"]?.ToString(), checkId, StringComparison.OrdinalIgnoreCase));
        }

        #endregion

        #region Private helpers

        private static void RemoveAllocationFields(JObject root, List<JObject> checks)
        {
            // The settings are removed from the root, and the rules are removed from each check
            // that has a CheckConfiguration object.
            root.Remove(SettingsKey);

            foreach (JObject check in checks)
            {
                (check["CheckConfiguration"] as JObject)?.Remove(RulesKey);
            }
        }

        /// <summary>
        /// Returns the first problem found, in this order. Frozen skills checks must still exist
        /// and still be skills checks. Frozen Users checks need only exist by Id. Then both
        /// boundary checks must resolve through FindBoundaryCheck.
        /// </summary>
        private static string FindMissingCheck(List<JObject> checks, AllocationContext frozen, AllocationModuleIds moduleIds)
        {
            foreach (string checkId in frozen.SkillsChecks.Keys)
            {
                JObject check = FindCheck(checks, checkId);

                if (check == null || !SkillsCheckHelper.IsSkillsCheck(check, moduleIds.SkillsModuleId))
                {
                    return MissingCheckMessage(checkId);
                }
            }

            foreach (string checkId in frozen.UsersChecks.Keys)
            {
                if (FindCheck(checks, checkId) == null)
                {
                    return MissingCheckMessage(checkId);
                }
            }

            if (FindBoundaryCheck(checks, frozen.Settings, start: true) == null)
            {
                return $"The audit type needs exactly one date or date-time check for the {"start"} of the audit, named one of: {string.Join(", ", AuditV2DateHelper.StartCheckNames)}.";
            }

            if (FindBoundaryCheck(checks, frozen.Settings, start: false) == null)
            {
                return $"The audit type needs exactly one date or date-time check for the {"end"} of the audit, named one of: {string.Join(", ", AuditV2DateHelper.EndCheckNames)}.";
            }

            return null;
        }

        private static string MissingCheckMessage(string checkId)
        {
            return $"The audit type needs check '{checkId}' with its original type; it is missing from the audit.";
        }

        /// <summary>
        /// Skills checks take priority: a match in RawSkillValues replaces the value and returns
        /// before rules are considered. Any other check gets rules back only if it has a
        /// CheckConfiguration object and a frozen entry. Without both it stays without rules,
        /// because RemoveAllocationFields already cleared them.
        /// </summary>
        private static void ApplyToCheck(JObject check, AllocationContext frozen)
        {
            string checkId = check["Id"]?.ToString() ?? string.Empty;

            JObject checkConfiguration = check["CheckConfiguration"] as JObject;

            if (frozen.RawSkillValues.TryGetValue(checkId, out JToken skillsValue))
            {
                // The frozen selection replaces the submitted value and is locked.
                check["Value"] = skillsValue.DeepClone();

                if (checkConfiguration != null)
                {
                    // The read-only flag locks the frozen skills selection on the screen.
                    checkConfiguration["ReadOnly"] = true;
                }

                return;
            }

            if (checkConfiguration != null && frozen.RawRules.TryGetValue(checkId, out JObject rules))
            {
                // Derived rules come from the frozen configuration, never from what the screen sent.
                checkConfiguration[RulesKey] = rules.DeepClone();
            }
        }

        private static JObject WithValue(JObject check, JToken value)
        {
            if (check == null)
            {
                return null;
            }

            return new JObject { ["Type"] = check["Type"], ["Value"] = value };
        }

        /// <summary>
        /// Returns null when there is no check, no Value, or the value does not parse. A date-time
        /// check yields its UTC instant truncated to whole seconds. A date-only check yields its
        /// local day start or 23:59:59, converted through ToUtc. For example, a date-only end in a
        /// UTC+2 zone gives local 23:59:59, which is 21:59:59 UTC on the same day.
        /// </summary>
        private static DateTime? ReadBoundary(JObject check, TimeZoneInfo timeZone, bool endOfDay)
        {
            JToken value = check?["Value"];

            if (value == null || !TryParseInstant(value, timeZone, out _, out DateTime localInstant))
            {
                return null;
            }

            bool dateOnly = string.Equals(check["Type"]?.ToString(), "date", StringComparison.OrdinalIgnoreCase);

            if (!dateOnly)
            {
                // Parses again to take the UTC output of TryParseInstant.
                return WholeSeconds(TryParseInstant(value, timeZone, out DateTime timeUtc, out _) ? timeUtc : default(DateTime));
            }

            DateTime localDay = DateTime.SpecifyKind(localInstant.Date, DateTimeKind.Unspecified);
            DateTime boundary = endOfDay ? localDay.AddDays(1).AddSeconds(-1) : localDay;

            return ToUtc(boundary, timeZone);
        }

        /// <summary>Truncates to whole seconds.</summary>
        public static DateTime WholeSeconds(DateTime value)
        {
            // Removes the sub-second remainder and keeps the Kind; for example, 12:00:00.750
            // becomes 12:00:00.
            return new DateTime(value.Ticks - (value.Ticks % TimeSpan.TicksPerSecond), value.Kind);
        }

        /// <summary>
        /// Parses a captured value. Values without an offset are the audit's local time; explicit offsets are taken at
        /// face value.
        /// </summary>
        private static bool TryParseInstant(JToken value, TimeZoneInfo timeZone, out DateTime utc, out DateTime local)
        {
            DateTime parsed;

            // A token Json.NET already holds as a date is used as is. Strings are parsed in the
            // invariant culture with RoundtripKind, so a trailing Z gives Utc kind, an explicit
            // offset gives Local kind, and no zone gives Unspecified.
            if (value.Type == JTokenType.Date)
            {
                parsed = value.Value<DateTime>();
            }
            else if (!DateTime.TryParse(value.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out parsed))
            {
                utc = default(DateTime);
                local = default(DateTime);

                return false;
            }

            // An Unspecified value is the audit's local clock. Any other kind is converted through
            // UTC into the zone, so both outputs describe the same instant.
            if (parsed.Kind == DateTimeKind.Unspecified)
            {
                local = parsed;
                utc = ToUtc(parsed, timeZone);
            }
            else
            {
                utc = parsed.ToUniversalTime();
                local = TimeZoneInfo.ConvertTimeFromUtc(utc, timeZone);
            }

            return true;
        }

        public static DateTime ToUtc(DateTime local, TimeZoneInfo timeZone)
        {
            // The local clock is the source of truth: an hour the zone never had is nudged forwards, and an ambiguous
            // hour uses the standard offset.
            DateTime localClock = DateTime.SpecifyKind(local, DateTimeKind.Unspecified);

            // An invalid local time moves forward one hour. For example, 02:30 on a night when
            // clocks jump from 02:00 to 03:00 becomes 03:30.
            if (timeZone.IsInvalidTime(localClock))
            {
                localClock = localClock.AddHours(1);
            }

            return TimeZoneInfo.ConvertTimeToUtc(localClock, timeZone);
        }

        private static AllocationSettingsDto ReadSettings(JObject settings)
        {
            // Missing or non-boolean flags read as false, and blank ids read as null.
            AllocationSettingsDto dto = new AllocationSettingsDto
            {
                OneAuditPerDay = ToBool(settings["OneAuditPerDay"]),
                FromDateCheckId = ReadText(settings["FromDateCheckId"]),
                ToDateCheckId = ReadText(settings["ToDateCheckId"])
            };

            // Only entries that parse as int are kept. Duplicates are kept here and removed later
            // in ToStoredRules.
            if (settings["BookedStateIds"] is JArray states)
            {
                foreach (JToken state in states)
                {
                    if (int.TryParse(state.ToString(), out int stateId))
                    {
                        dto.BookedStateIds.Add(stateId);
                    }
                }
            }

            return dto;
        }

        private static string ReadText(JToken token)
        {
            // Whitespace-only or missing text becomes null; any other text is trimmed.
            string text = token != null ? token.ToString() : null;

            return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
        }

        private static AllocationRulesDto ReadRules(JObject rules)
        {
            return new AllocationRulesDto
            {
                SkillsCheckId = ReadText(rules["SkillsCheckId"]),
                CheckAvailability = ToBool(rules["CheckAvailability"])
            };
        }

        private static bool ToBool(JToken token)
        {
            bool value;

            // Returns true only when the text parses as a boolean true. bool.TryParse ignores
            // case, so a JSON true (text "True") and the string "true" both qualify.
            return token != null && bool.TryParse(token.ToString(), out value) && value;
        }
        #endregion
    }
}

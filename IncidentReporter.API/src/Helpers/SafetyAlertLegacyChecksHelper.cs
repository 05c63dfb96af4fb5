/*
 * Migrates alert form JSON so that a configuration document and a checks document both carry a
 * date-time metadata section, and copies legacy alert fields into that section.
 * AddDateTimeMetadataSectionToConfiguration puts the section first in the configuration and
 * returns a definition holding the Ids of its four known checks. That definition is then passed to
 * ApplyLegacyFieldsToChecks or ApplyLegacyFieldsToChecksObject, which create the section in a
 * checks document when it is missing and fill only empty values from
 * SafetyAlertLegacyFieldSources. AlignChecksStructureWithConfiguration reorders and re-keys checks
 * sections and their checks to follow a configuration, and appends unmatched ones at the end. A
 * section counts as the date-time one when one of its checks is labelled "Alert date and time",
 * ignoring case, and blank or unparsable JSON is read as a document with empty Sections and
 * ActorContext arrays.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using IncidentReporter.DAL.Helpers;

namespace IncidentReporter.API.Helpers
{
    /// <summary>
    /// Holds no state: every method works only on the JSON it is given, and the overloads that take
    /// a JObject change that argument in place.
    /// </summary>
    public static class SafetyAlertLegacyChecksHelper
    {
        /// <summary>
        /// These labels are compared, ignoring case, with each check's "Check" property. They must
        /// stay equal to the labels in GetDateTimeMetadataSectionJsonTemplate, because
        /// SetCheckIdentity finds the template's checks by these strings.
        /// </summary>
        private const string AlertDateTimeCheckLabel = "Alert date and time";
        private const string DueDateTimeCheckLabel = "Due date and time";
        private const string AssignedToCheckLabel = "Assigned to";
        private const string ReportedByCheckLabel = "Reported by";
        /// <summary>
        /// FindCheckIdByLabels tries these labels in order when it reads an existing section, so an
        /// assignee check that uses one of the other spellings still yields an AssignedToCheckId;
        /// the first label that matches a check wins.
        /// </summary>
        private static readonly string[] AssignedToCheckLabelAliases = { AssignedToCheckLabel, "Assignee to", "Assigned to", "Assignee To" };

        /// <summary>
        /// When a date-time section already exists, returns the configuration with WasModified
        /// false and reads the check Ids from that section; otherwise puts a new section first.
        /// Example: sections with SectionId 2 and 7 and ranks 1 and 2 give a new section with
        /// SectionId 8 and rank 1, and the old sections move to ranks 2 and 3.
        /// </summary>
        public static SafetyAlertConfigurationMigrationResult AddDateTimeMetadataSectionToConfiguration(string configurationJson)
        {
            var root = ParseConfigurationRoot(configurationJson);
            // A missing or non-array Sections counts as empty, so the new section becomes the only
            // one.
            var sections = root["Sections"] as JArray ?? new JArray();
            var existingSection = FindDateTimeMetadataSection(sections);

            if (existingSection != null)
            {
                // The Ids come from the stored section's checks by label; a label missing there
                // gives a null Id, and SetCheckValueIfEmpty later skips that field.
                var existingDefinition = BuildDefinitionFromSection(existingSection);
                return new SafetyAlertConfigurationMigrationResult
                {
                    ConfigurationJson = root.ToString(Formatting.None),
                    Definition = existingDefinition,
                    WasModified = false
                };
            }

            // The new id is one above the largest numeric SectionId, or 1 when no section has a
            // numeric id.
            var sectionId = GetMaxSectionId(sections) + 1;
            // The definition and the template use the same fixed suffixes, 5, 6, 1 and 3, so the
            // returned Ids point at the checks inside newSection.
            var definition = BuildDefinition(sectionId);
            var newSection = BuildDateTimeMetadataSectionTemplate(sectionId);

            // Every existing rank goes up by one before the new rank-1 section is put in front, so
            // the array order and the rank order still agree.
            BumpSectionRanks(sections);
            var newSections = new JArray { newSection };
            foreach (var section in sections)
            {
                newSections.Add(section);
            }

            root["Sections"] = newSections;

            // In this branch ActorContext is added as an empty array when it is absent, so the
            // written configuration has both top-level arrays; an existing value of any kind is
            // kept.
            if (root["ActorContext"] == null)
            {
                root["ActorContext"] = new JArray();
            }

            return new SafetyAlertConfigurationMigrationResult
            {
                ConfigurationJson = root.ToString(Formatting.None),
                Definition = definition,
                WasModified = true
            };
        }

        /// <summary>
        /// String form of ApplyLegacyFieldsToChecksObject. A null definition returns the input text
        /// unchanged; otherwise the text is parsed, updated and written back without indentation,
        /// and blank or invalid text starts from an empty document.
        /// </summary>
        public static string ApplyLegacyFieldsToChecks(string checksJson, SafetyAlertLegacyFieldSources sources, string timeZoneId, SafetyAlertDateTimeSectionDefinition definition)
        {
            if (definition == null)
            {
                return checksJson;
            }

            var root = ParseChecksRoot(checksJson);
            ApplyLegacyFieldsToChecksObject(root, sources, timeZoneId, definition);
            return root.ToString(Formatting.None);
        }

        /// <summary>
        /// Works in place on checksRoot. When no date-time section exists, one is built from the
        /// template with definition.SectionId and placed first, and the other sections' ranks go
        /// up. Then only empty check values in that section are filled, so a second call leaves
        /// values from the first call as they are. A null sources still inserts the section but
        /// writes no values.
        /// </summary>
        public static void ApplyLegacyFieldsToChecksObject(JObject checksRoot, SafetyAlertLegacyFieldSources sources, string timeZoneId, SafetyAlertDateTimeSectionDefinition definition)
        {
            if (checksRoot == null || definition == null)
            {
                return;
            }

            // When Sections is missing, this new array is not attached to checksRoot unless the
            // insertion branch below assigns checksRoot["Sections"].
            var sections = checksRoot["Sections"] as JArray ?? new JArray();
            var targetSection = FindDateTimeMetadataSection(sections);

            if (targetSection == null)
            {
                BumpSectionRanks(sections);
                // The template sets the Ids in this new section from its fixed suffixes, not from
                // the definition. They match the definition's Ids when BuildDefinition produced it
                // for the same SectionId.
                targetSection = BuildDateTimeMetadataSectionTemplate(definition.SectionId);
                var newSections = new JArray { targetSection };
                foreach (var section in sections)
                {
                    newSections.Add(section);
                }
                sections = newSections;
                checksRoot["Sections"] = sections;
            }

            // This also runs on a section that already existed. Checks are looked up by Id, not by
            // label, so the definition's Ids must match the Ids that section's checks already
            // carry.
            ApplyLegacyValuesToSection(targetSection, sources, timeZoneId, definition);

            if (checksRoot["ActorContext"] == null)
            {
                checksRoot["ActorContext"] = new JArray();
            }
        }

        /// <summary>
        /// Rebuilds checksRoot["Sections"] in configuration order. Each configured section takes a
        /// clone of its best-matching checks section, or a clone of itself when nothing matches,
        /// and then adopts the configured SectionId, Rank, check order and check Ids. Checks
        /// sections that no configured section claims are appended after the highest aligned rank,
        /// with their check Ids re-keyed. A blank, invalid or section-less configuration leaves
        /// checksRoot untouched.
        /// </summary>
        public static void AlignChecksStructureWithConfiguration(JObject checksRoot, string configurationJson)
        {
            if (checksRoot == null)
            {
                return;
            }

            var configuredSections = ParseConfigurationRoot(configurationJson)["Sections"] as JArray;

            if (configuredSections == null || !configuredSections.Any())
            {
                return;
            }

            // A working list that shrinks as sections are matched, so each checks section is
            // claimed at most once; entries that are not objects are dropped.
            var checksSections = ((checksRoot["Sections"] as JArray) ?? new JArray()).OfType<JObject>().ToList();
            var alignedSections = new JArray();

            foreach (var configuredSection in configuredSections.OfType<JObject>())
            {
                var matchedSection = FindMatchingChecksSection(configuredSection, checksSections);
                // Cloning leaves the caller's sections unchanged until the final assignment
                // replaces the whole array.
                var alignedSection = matchedSection != null
                    ? (JObject)matchedSection.DeepClone()
                    : (JObject)configuredSection.DeepClone();

                if (matchedSection != null)
                {
                    checksSections.Remove(matchedSection);
                }

                AlignSectionWithConfiguration(alignedSection, configuredSection);
                alignedSections.Add(alignedSection);
            }

            // Unmatched sections are ranked after the highest aligned rank, keeping their original
            // order. Example: aligned ranks 1, 2 and 3 give the leftovers ranks 4, 5 and so on;
            // with no aligned objects the count starts from 0.
            var nextRank = alignedSections.OfType<JObject>().Select(section => section["Rank"]?.Value<int?>() ?? 0).DefaultIfEmpty(0).Max();

            foreach (var unconfiguredSection in checksSections)
            {
                var preservedSection = (JObject)unconfiguredSection.DeepClone();
                nextRank++;
                preservedSection["Rank"] = nextRank;
                // A leftover section without a positive numeric SectionId keeps its check Ids as
                // they are.
                var sectionId = preservedSection["SectionId"]?.Value<int?>() ?? 0;
                if (sectionId > 0)
                {
                    NormalizeCheckIdsForSection(preservedSection, sectionId);
                }
                alignedSections.Add(preservedSection);
            }

            checksRoot["Sections"] = alignedSections;

            if (checksRoot["ActorContext"] == null)
            {
                checksRoot["ActorContext"] = new JArray();
            }
        }

        /// <summary>
        /// A null or non-positive user id becomes null, so later steps treat it as missing; the two
        /// timestamps pass through as given.
        /// </summary>
        public static SafetyAlertLegacyFieldSources BuildSourcesFromAlert(int? reportedBy, DateTime? alertTimestamp, DateTime? dueDate, int? assignedToUserId)
        {
            return new SafetyAlertLegacyFieldSources
            {
                ReportedBy = reportedBy > 0 ? reportedBy : null,
                AlertTimestampUtc = alertTimestamp,
                DueDateUtc = dueDate,
                AssignedToUserId = assignedToUserId > 0 ? assignedToUserId : null
            };
        }

        /// <summary>
        /// Returns null when the value or the time zone id is missing, and SetCheckValueIfEmpty
        /// then writes nothing. Otherwise TimeConverter.LocalTime converts the value for
        /// timeZoneId, and the result is formatted with the invariant culture: two-digit day,
        /// abbreviated month name and four-digit year joined by hyphens, then 12-hour time with AM
        /// or PM.
        /// </summary>
        public static string FormatDateTimeForCheck(DateTime? utcValue, string timeZoneId)
        {
            if (!utcValue.HasValue || string.IsNullOrWhiteSpace(timeZoneId))
            {
                return null;
            }

            return DAL.Helpers.TimeConverter.LocalTime(utcValue.Value, timeZoneId).ToString("dd-MMM-yyyy hh:mm tt", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Touches only the four Ids named by the definition. A null or blank Id is skipped, and a
        /// section without a Checks array is left alone.
        /// </summary>
        private static void ApplyLegacyValuesToSection(JObject section, SafetyAlertLegacyFieldSources sources, string timeZoneId, SafetyAlertDateTimeSectionDefinition definition)
        {
            if (section == null || sources == null || definition == null)
            {
                return;
            }

            var checks = section["Checks"] as JArray;
            if (checks == null)
            {
                return;
            }

            SetCheckValueIfEmpty(checks, definition.AlertTimestampCheckId, FormatDateTimeForCheck(sources.AlertTimestampUtc, timeZoneId));
            SetCheckValueIfEmpty(checks, definition.DueDateCheckId, FormatDateTimeForCheck(sources.DueDateUtc, timeZoneId));
            // User ids are stored as decimal text; a null or non-positive id yields null and
            // leaves the check as it is.
            SetCheckValueIfEmpty(checks, definition.AssignedToCheckId, sources.AssignedToUserId > 0 ? sources.AssignedToUserId.ToString() : null);
            SetCheckValueIfEmpty(checks, definition.ReportedByCheckId, sources.ReportedBy > 0 ? sources.ReportedBy.ToString() : null);
        }

        /// <summary>
        /// Only the first check whose Id equals checkId, ignoring case, is considered. If it
        /// already has a value, the method returns without looking at later checks with the same
        /// Id, and if no check has that Id nothing is written.
        /// </summary>
        private static void SetCheckValueIfEmpty(JArray checks, string checkId, string value)
        {
            if (checks == null || string.IsNullOrWhiteSpace(checkId) || string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            foreach (var check in checks.OfType<JObject>())
            {
                if (!string.Equals(check["Id"]?.ToString(), checkId, StringComparison.OrdinalIgnoreCase))
                    continue;

                if (!IsCheckValueEmpty(check["Value"]))
                    return;

                check["Value"] = value;
                return;
            }
        }

        /// <summary>
        /// A value is empty when it is absent, JSON null or a whitespace-only string. Numbers,
        /// booleans, objects and arrays count as filled, even an empty array.
        /// </summary>
        private static bool IsCheckValueEmpty(JToken valueToken)
        {
            if (valueToken == null || valueToken.Type == JTokenType.Null)
                return true;

            return valueToken.Type == JTokenType.String && string.IsNullOrWhiteSpace(valueToken.Value<string>());
        }

        /// <summary>
        /// Tries these rules in order: the date-time section matches the checks' date-time section;
        /// then equal trimmed SectionName and SectionType, ignoring case; then the checks section
        /// sharing the most labels. The first remaining section is the fallback, so a configured
        /// section claims some leftover whenever one remains. Example: labels {A, B, C} against
        /// candidates {A} and {B, C} pick the second with score 2.
        /// </summary>
        private static JObject FindMatchingChecksSection(JObject configurationSection, List<JObject> checksSections)
        {
            if (configurationSection == null || checksSections == null || checksSections.Count == 0)
            {
                return null;
            }

            // If the configured date-time section finds no date-time checks section, it falls
            // through to the name and label rules below.
            if (IsDateTimeMetadataSection(configurationSection))
            {
                var dateTimeMetadataSection = checksSections.FirstOrDefault(IsDateTimeMetadataSection);
                if (dateTimeMetadataSection != null)
                {
                    return dateTimeMetadataSection;
                }
            }

            // A missing name or type compares as an empty string, so two sections that both lack
            // them match each other.
            var configurationSectionName = configurationSection["SectionName"]?.ToString()?.Trim() ?? string.Empty;
            var configurationSectionType = configurationSection["SectionType"]?.ToString()?.Trim() ?? string.Empty;
            var sectionMatch = checksSections.FirstOrDefault(section =>
                string.Equals(section["SectionName"]?.ToString()?.Trim() ?? string.Empty, configurationSectionName, StringComparison.OrdinalIgnoreCase)
                && string.Equals(section["SectionType"]?.ToString()?.Trim() ?? string.Empty, configurationSectionType, StringComparison.OrdinalIgnoreCase));

            if (sectionMatch != null)
            {
                return sectionMatch;
            }

            var configurationLabels = GetCheckLabels(configurationSection);
            if (configurationLabels.Count == 0)
            {
                // With no labels to score, the first leftover section is taken.
                return checksSections.FirstOrDefault();
            }

            var bestMatch = (JObject)null;
            // bestScore starts at 0, so only a section sharing at least one label can become
            // bestMatch; on a tie the earlier candidate stays, because only a strictly higher
            // score replaces it.
            var bestScore = 0;

            foreach (var checksSection in checksSections)
            {
                // The score counts this section's distinct trimmed labels that also appear in the
                // configured set, compared ignoring case through that set's comparer.
                var score = GetCheckLabels(checksSection).Count(configurationLabels.Contains);
                if (score > bestScore)
                {
                    bestScore = score;
                    bestMatch = checksSection;
                }
            }

            return bestScore > 0 ? bestMatch : checksSections.FirstOrDefault();
        }

        /// <summary>
        /// Returns the trimmed, non-blank labels as a case-insensitive set, so duplicates and case
        /// variants count once. A null section or a section without a Checks array gives an empty
        /// set.
        /// </summary>
        private static HashSet<string> GetCheckLabels(JObject section)
        {
            var labels = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (section == null)
            {
                return labels;
            }

            var checks = section["Checks"] as JArray;
            if (checks == null)
            {
                return labels;
            }

            foreach (var check in checks.OfType<JObject>())
            {
                var label = check["Check"]?.ToString();
                if (!string.IsNullOrWhiteSpace(label))
                {
                    labels.Add(label.Trim());
                }
            }

            return labels;
        }

        /// <summary>
        /// Same test as FindDateTimeMetadataSection: the label must be equal apart from case and is
        /// not trimmed, so surrounding spaces make it fail.
        /// </summary>
        private static bool IsDateTimeMetadataSection(JObject section)
        {
            if (section == null)
            {
                return false;
            }

            var checks = section["Checks"] as JArray;
            if (checks == null)
            {
                return false;
            }

            return checks.OfType<JObject>().Any(check =>
                string.Equals(check["Check"]?.ToString(), AlertDateTimeCheckLabel, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Rewrites checksSection in place. Configured checks come in configuration order, each
        /// reusing the first unused stored check with the same untrimmed label, ignoring case, and
        /// all take the configured Id. Example: configured X then Y, against stored Y with a value
        /// and Z whose Id ends in _7, give X with a null value, Y keeping its value, then Z
        /// re-keyed with suffix 7.
        /// </summary>
        private static void AlignSectionWithConfiguration(JObject checksSection, JObject configurationSection)
        {
            if (checksSection == null || configurationSection == null)
            {
                return;
            }

            // A missing SectionId or Rank becomes 0.
            var sectionId = configurationSection["SectionId"]?.Value<int?>() ?? 0;
            var rank = configurationSection["Rank"]?.Value<int?>() ?? 0;

            checksSection["SectionId"] = sectionId;
            checksSection["Rank"] = rank;

            var checksArray = checksSection["Checks"] as JArray ?? new JArray();
            var configuredChecks = configurationSection["Checks"] as JArray ?? new JArray();
            var preservedChecks = checksArray.OfType<JObject>().ToList();
            var alignedChecks = new JArray();

            foreach (var configuredCheck in configuredChecks.OfType<JObject>())
            {
                var configuredLabel = configuredCheck["Check"]?.ToString();
                var preservedCheck = preservedChecks.FirstOrDefault(check =>
                    string.Equals(check["Check"]?.ToString(), configuredLabel, StringComparison.OrdinalIgnoreCase));

                var alignedCheck = preservedCheck != null
                    ? (JObject)preservedCheck.DeepClone()
                    : (JObject)configuredCheck.DeepClone();

                if (preservedCheck != null)
                {
                    preservedChecks.Remove(preservedCheck);
                }
                else
                {
                    // A check with no stored counterpart starts empty, even if the configured
                    // check carries a value.
                    alignedCheck["Value"] = JValue.CreateNull();
                }

                // The configured Id replaces the stored one, so values follow checks by label
                // rather than by their old Id; a configured check without an Id gets null.
                alignedCheck["Id"] = configuredCheck["Id"]?.ToString();
                alignedChecks.Add(alignedCheck);
            }

            // The suffixes of the configured Ids seed the used set. An Id without a numeric suffix
            // adds 0, which cannot collide, because every suffix given to a leftover check below
            // is at least 1.
            var usedSuffixes = new HashSet<int>(alignedChecks.OfType<JObject>().Select(check => ExtractCheckIdSuffix(check["Id"]?.ToString())));
            foreach (var unconfiguredCheck in preservedChecks)
            {
                var preservedCheck = (JObject)unconfiguredCheck.DeepClone();
                var checkIdSuffix = ExtractCheckIdSuffix(preservedCheck["Id"]?.ToString());
                if (checkIdSuffix <= 0 || usedSuffixes.Contains(checkIdSuffix))
                {
                    // A preserved check with no usable or free numeric suffix is numbered by its
                    // position after the configured checks, skipping suffixes already in use.
                    // With three configured checks, the first such check gets suffix 4.
                    checkIdSuffix = alignedChecks.Count + 1;
                    while (usedSuffixes.Contains(checkIdSuffix))
                    {
                        checkIdSuffix++;
                    }
                }
                // Recording the suffix stops later leftover checks from reusing it.
                usedSuffixes.Add(checkIdSuffix);
                // Preserved checks keep their own suffix when it is free but are moved under the
                // configured section's Id, so every Id in the section shares one section prefix.
                preservedCheck["Id"] = SafetyAlertDateTimeSectionDefinition.BuildCheckId(sectionId, checkIdSuffix);
                alignedChecks.Add(preservedCheck);
            }

            checksSection["Checks"] = alignedChecks;
        }

        /// <summary>
        /// Reads the integer after the last underscore. Returns 0 for a blank Id, an Id without an
        /// underscore or a tail that is not an integer. Example: "12_4" gives 4 and "a_b" gives 0.
        /// </summary>
        private static int ExtractCheckIdSuffix(string checkId)
        {
            if (string.IsNullOrWhiteSpace(checkId))
            {
                return 0;
            }

            var parts = checkId.Split('_');
            if (parts.Length < 2)
            {
                return 0;
            }

            return int.TryParse(parts[parts.Length - 1], out var suffix) ? suffix : 0;
        }

        /// <summary>
        /// Gives every check in a leftover section an Id under sectionId. Positive suffixes are
        /// kept, and each other check takes one past the highest suffix seen so far. Example:
        /// suffixes 3, none, 1, none become 3, 4, 1, 5.
        /// </summary>
        private static void NormalizeCheckIdsForSection(JObject section, int sectionId)
        {
            if (section == null || sectionId <= 0)
            {
                return;
            }

            var checksArray = section["Checks"] as JArray;
            if (checksArray == null)
            {
                return;
            }

            var nextSuffix = 1;

            foreach (var check in checksArray.OfType<JObject>())
            {
                var currentSuffix = ExtractCheckIdSuffix(check["Id"]?.ToString());
                if (currentSuffix <= 0)
                {
                    currentSuffix = nextSuffix;
                }

                check["Id"] = SafetyAlertDateTimeSectionDefinition.BuildCheckId(sectionId, currentSuffix);
                nextSuffix = Math.Max(nextSuffix, currentSuffix + 1);
            }
        }

        /// <summary>
        /// Suffixes 5, 6, 1 and 3 must equal those set in BuildDateTimeMetadataSectionTemplate, or
        /// the Ids would not point at the template's checks.
        /// </summary>
        private static SafetyAlertDateTimeSectionDefinition BuildDefinition(int sectionId)
        {
            return new SafetyAlertDateTimeSectionDefinition
            {
                SectionId = sectionId,
                AlertTimestampCheckId = SafetyAlertDateTimeSectionDefinition.BuildCheckId(sectionId, 5),
                DueDateCheckId = SafetyAlertDateTimeSectionDefinition.BuildCheckId(sectionId, 6),
                AssignedToCheckId = SafetyAlertDateTimeSectionDefinition.BuildCheckId(sectionId, 1),
                ReportedByCheckId = SafetyAlertDateTimeSectionDefinition.BuildCheckId(sectionId, 3)
            };
        }

        /// <summary>
        /// Looks up each Id by label in an existing section; a missing label gives null, and
        /// SectionId falls back to 0 when the property is absent.
        /// </summary>
        private static SafetyAlertDateTimeSectionDefinition BuildDefinitionFromSection(JObject section)
        {
            var sectionId = section["SectionId"]?.Value<int>() ?? 0;

            return new SafetyAlertDateTimeSectionDefinition
            {
                SectionId = sectionId,
                AlertTimestampCheckId = FindCheckIdByLabel(section, AlertDateTimeCheckLabel),
                DueDateCheckId = FindCheckIdByLabel(section, DueDateTimeCheckLabel),
                AssignedToCheckId = FindCheckIdByLabels(section, AssignedToCheckLabelAliases),
                ReportedByCheckId = FindCheckIdByLabel(section, ReportedByCheckLabel)
            };
        }

        /// <summary>
        /// Returns the Id from the first label, in the given order, that finds a check with a
        /// non-blank Id. Blank labels are skipped, and the result is null when no label finds one.
        /// </summary>
        private static string FindCheckIdByLabels(JObject section, IEnumerable<string> labels)
        {
            if (labels == null)
            {
                return null;
            }

            foreach (var label in labels)
            {
                if (string.IsNullOrWhiteSpace(label))
                {
                    continue;
                }

                var checkId = FindCheckIdByLabel(section, label);
                if (!string.IsNullOrWhiteSpace(checkId))
                {
                    return checkId;
                }
            }

            return null;
        }

        /// <summary>
        /// The first check whose label equals label, ignoring case, wins; its Id is returned as
        /// text, or null if it has none.
        /// </summary>
        private static string FindCheckIdByLabel(JObject section, string label)
        {
            var checks = section["Checks"] as JArray;
            if (checks == null)
            {
                return null;
            }

            foreach (var check in checks.OfType<JObject>())
            {
                if (string.Equals(check["Check"]?.ToString(), label, StringComparison.OrdinalIgnoreCase))
                {
                    return check["Id"]?.ToString();
                }
            }

            return null;
        }

        /// <summary>
        /// SectionIds are read from their text, so numeric strings count too. Values that do not
        /// parse and non-positive ids are ignored, so an empty array gives 0.
        /// </summary>
        private static int GetMaxSectionId(JArray sections)
        {
            var maxId = 0;
            if (sections == null)
            {
                return maxId;
            }

            foreach (var section in sections.OfType<JObject>())
            {
                if (int.TryParse(section["SectionId"]?.ToString(), out var sectionId) && sectionId > maxId)
                {
                    maxId = sectionId;
                }
            }

            return maxId;
        }

        /// <summary>
        /// Adds one to the Rank of every object section in place; a missing Rank counts as 0 and
        /// becomes 1.
        /// </summary>
        private static void BumpSectionRanks(JArray sections)
        {
            if (sections == null)
            {
                return;
            }

            foreach (var section in sections.OfType<JObject>())
            {
                var rank = section["Rank"]?.Value<int?>() ?? 0;
                section["Rank"] = rank + 1;
            }
        }

        /// <summary>
        /// Any parse failure, including JSON whose top level is not an object, returns the empty
        /// document, so bad configuration text never raises an exception to callers.
        /// </summary>
        private static JObject ParseConfigurationRoot(string configurationJson)
        {
            if (string.IsNullOrWhiteSpace(configurationJson))
            {
                return new JObject
                {
                    ["Sections"] = new JArray(),
                    ["ActorContext"] = new JArray()
                };
            }

            try
            {
                return JObject.Parse(configurationJson);
            }
            catch
            {
                return new JObject
                {
                    ["Sections"] = new JArray(),
                    ["ActorContext"] = new JArray()
                };
            }
        }

        /// <summary>
        /// Same fallback as ParseConfigurationRoot, applied to checks text.
        /// </summary>
        private static JObject ParseChecksRoot(string checksJson)
        {
            if (string.IsNullOrWhiteSpace(checksJson))
            {
                return new JObject
                {
                    ["Sections"] = new JArray(),
                    ["ActorContext"] = new JArray()
                };
            }

            try
            {
                return JObject.Parse(checksJson);
            }
            catch
            {
                return new JObject
                {
                    ["Sections"] = new JArray(),
                    ["ActorContext"] = new JArray()
                };
            }
        }

        /// <summary>
        /// Returns the first object section in array order that has a check labelled "Alert date
        /// and time", ignoring case; when several sections qualify, the earliest one wins.
        /// </summary>
        private static JObject FindDateTimeMetadataSection(JArray sections)
        {
            if (sections == null)
            {
                return null;
            }

            return sections.OfType<JObject>()
                .FirstOrDefault(section =>
                {
                    var checks = section["Checks"] as JArray;
                    if (checks == null)
                    {
                        return false;
                    }

                    return checks.Any(check =>
                        string.Equals(check["Check"]?.ToString(), AlertDateTimeCheckLabel, StringComparison.OrdinalIgnoreCase));
                });
        }

        /// <summary>
        /// Parses a fresh copy of the template on each call, so callers can change the result
        /// freely. It sets SectionId and rank 1, then re-keys the four known checks with Ids built
        /// from sectionId and their fixed suffixes.
        /// </summary>
        private static JObject BuildDateTimeMetadataSectionTemplate(int sectionId)
        {
            var section = JObject.Parse(GetDateTimeMetadataSectionJsonTemplate());
            section["SectionId"] = sectionId;
            section["Rank"] = 1;

            SetCheckIdentity(section, AlertDateTimeCheckLabel, sectionId, 5);
            SetCheckIdentity(section, DueDateTimeCheckLabel, sectionId, 6);
            SetCheckIdentity(section, AssignedToCheckLabel, sectionId, 1);
            SetCheckIdentity(section, ReportedByCheckLabel, sectionId, 3);

            return section;
        }

        /// <summary>
        /// Sets the Id only on the first check with this label; nothing changes when no check has
        /// that label.
        /// </summary>
        private static void SetCheckIdentity(JObject section, string checkLabel, int sectionId, int suffix)
        {
            var checks = section["Checks"] as JArray;
            if (checks == null)
            {
                return;
            }

            foreach (var check in checks.OfType<JObject>())
            {
                if (string.Equals(check["Check"]?.ToString(), checkLabel, StringComparison.OrdinalIgnoreCase))
                {
                    check["Id"] = SafetyAlertDateTimeSectionDefinition.BuildCheckId(sectionId, suffix);
                    break;
                }
            }
        }

        /// <summary>
        /// Template for the date-time section. It has four checks: two mandatory date-time checks
        /// and two module-association checks targeting Users, laid out in one row of four 25
        /// percent columns. Its labels must stay equal to the label constants, because checks are
        /// found and re-keyed by label, and BuildDateTimeMetadataSectionTemplate replaces the
        /// placeholder Ids.
        /// </summary>
        private static string GetDateTimeMetadataSectionJsonTemplate()
        {
            return @"{
    ""SectionId"": 0,
    ""SectionName"": """",
    ""SectionType"": ""date-time"",
    ""MandatoryChecksCount"": 0,
    ""OrganisationId"": null,
    ""Status"": 1,
    ""Rank"": 1,
    ""AllowAttachments"": false,
    ""FileUploadControl"": {
        ""IsCameraAllowed"": false,
        ""IsImageUploadAllowed"": false,
        ""IsVideoUploadAllowed"": false,
        ""IsAudioUploadAllowed"": false,
        ""IsFileUploadAllowed"": false
    },
    ""Checks"": [
        {
            ""Id"": ""0_5"",
            ""Check"": ""Alert date and time"",
            ""Type"": ""date-time"",
            ""Value"": null,
            ""IsMandatory"": 1,
            ""CheckConfiguration"": {
                ""Validations"": {
                    ""Required"": true,
                    ""RequiredMessage"": ""This field is mandatory"",
                    ""MinLength"": null,
                    ""MinLengthMessage"": null,
                    ""MaxLength"": null,
                    ""MaxLengthMessage"": null,
                    ""Min"": null,
                    ""MinMessage"": null,
                    ""Max"": null,
                    ""MaxMessage"": null,
                    ""Pattern"": null,
                    ""PatternMessage"": null
                },
                ""Placeholder"": """",
                ""DisplayOrientation"": ""vertical"",
                ""Multiselect"": false,
                ""ShouldReset"": false,
                ""FloatingLabel"": false,
                ""DisplayAsColumn"": true,
                ""DisplayAsFilter"": false,
                ""ReadOnly"": false,
                ""ConditionalRules"": [],
                ""VisibilityRules"": [],
                ""AccessControlRules"": [],
                ""DynamicLabels"": [],
                ""Alignment"": ""center"",
                ""LabelStyle"": {
                    ""bold"": false,
                    ""italic"": false,
                    ""underline"": false,
                    ""fontSizePx"": 14,
                    ""textColor"": ""#111827"",
                    ""backgroundColor"": ""transparent""
                },
                ""PrefillConfiguration"": {
                    ""enabled"": false,
                    ""source"": ""displayName"",
                    ""sourcePath"": """",
                    ""overwriteWhenEmptyOnly"": true
                }
            },
            ""LayoutMetadata"": {
                ""RowNumber"": 0,
                ""ColumnOrder"": 0,
                ""WidthPercentage"": 25
            }
        },
        {
            ""Id"": ""0_6"",
            ""Check"": ""Due date and time"",
            ""Type"": ""date-time"",
            ""Value"": null,
            ""IsMandatory"": 1,
            ""CheckConfiguration"": {
                ""Validations"": {
                    ""Required"": true,
                    ""RequiredMessage"": ""This field is mandatory"",
                    ""MinLength"": null,
                    ""MinLengthMessage"": null,
                    ""MaxLength"": null,
                    ""MaxLengthMessage"": null,
                    ""Min"": null,
                    ""MinMessage"": null,
                    ""Max"": null,
                    ""MaxMessage"": null,
                    ""Pattern"": null,
                    ""PatternMessage"": null
                },
                ""Placeholder"": """",
                ""DisplayOrientation"": ""vertical"",
                ""Multiselect"": false,
                ""ShouldReset"": false,
                ""FloatingLabel"": false,
                ""DisplayAsColumn"": true,
                ""DisplayAsFilter"": false,
                ""ReadOnly"": false,
                ""ConditionalRules"": [],
                ""VisibilityRules"": [],
                ""AccessControlRules"": [],
                ""DynamicLabels"": [],
                ""Alignment"": ""center"",
                ""LabelStyle"": {
                    ""bold"": false,
                    ""italic"": false,
                    ""underline"": false,
                    ""fontSizePx"": 14,
                    ""textColor"": ""#111827"",
                    ""backgroundColor"": ""transparent""
                },
                ""PrefillConfiguration"": {
                    ""enabled"": false,
                    ""source"": ""displayName"",
                    ""sourcePath"": """",
                    ""overwriteWhenEmptyOnly"": true
                }
            },
            ""LayoutMetadata"": {
                ""RowNumber"": 0,
                ""ColumnOrder"": 1,
                ""WidthPercentage"": 25
            }
        },
        {
            ""Id"": ""0_1"",
            ""Check"": ""Assigned to"",
            ""Type"": ""module-association"",
            ""Value"": null,
            ""IsMandatory"": 0,
            ""CheckConfiguration"": {
                ""Validations"": {
                    ""Required"": false,
                    ""RequiredMessage"": ""This field is required"",
                    ""MinLength"": null,
                    ""MinLengthMessage"": null,
                    ""MaxLength"": null,
                    ""MaxLengthMessage"": null,
                    ""Min"": null,
                    ""MinMessage"": null,
                    ""Max"": null,
                    ""MaxMessage"": null,
                    ""Pattern"": null,
                    ""PatternMessage"": null
                },
                ""Placeholder"": """",
                ""DisplayOrientation"": ""vertical"",
                ""Multiselect"": false,
                ""ShouldReset"": false,
                ""FloatingLabel"": false,
                ""DisplayAsColumn"": true,
                ""DisplayAsFilter"": false,
                ""ReadOnly"": false,
                ""ConditionalRules"": [],
                ""VisibilityRules"": [],
                ""AccessControlRules"": [],
                ""DynamicLabels"": [],
                ""Alignment"": ""center"",
                ""LabelStyle"": {
                    ""bold"": false,
                    ""italic"": false,
                    ""underline"": false,
                    ""fontSizePx"": 14,
                    ""textColor"": ""#111827"",
                    ""backgroundColor"": ""transparent""
                },
                ""ModuleAssociationConfiguration"": {
                    ""targetModule"": ""Users"",
                    ""targetModuleId"": 6,
                    ""selectionMode"": ""single"",
                    ""filters"": [],
                    ""isActorContextIdentifier"": true,
                    ""actorKey"": ""AssignedTo"",
                    ""showTimestamp"": false
                },
                ""PrefillConfiguration"": {
                    ""enabled"": false,
                    ""source"": ""displayName"",
                    ""sourcePath"": """",
                    ""overwriteWhenEmptyOnly"": true
                }
            },
            ""LayoutMetadata"": {
                ""RowNumber"": 0,
                ""ColumnOrder"": 2,
                ""WidthPercentage"": 25
            }
        },
        {
            ""Id"": ""0_3"",
            ""Check"": ""Reported by"",
            ""Type"": ""module-association"",
            ""Value"": null,
            ""IsMandatory"": 0,
            ""CheckConfiguration"": {
                ""Validations"": {
                    ""Required"": false,
                    ""RequiredMessage"": ""This field is required"",
                    ""MinLength"": null,
                    ""MinLengthMessage"": null,
                    ""MaxLength"": null,
                    ""MaxLengthMessage"": null,
                    ""Min"": null,
                    ""MinMessage"": null,
                    ""Max"": null,
                    ""MaxMessage"": null,
                    ""Pattern"": null,
                    ""PatternMessage"": null
                },
                ""Placeholder"": """",
                ""DisplayOrientation"": ""vertical"",
                ""Multiselect"": false,
                ""ShouldReset"": false,
                ""FloatingLabel"": false,
                ""DisplayAsColumn"": true,
                ""DisplayAsFilter"": false,
                ""ReadOnly"": false,
                ""ConditionalRules"": [],
                ""VisibilityRules"": [],
                ""AccessControlRules"": [],
                ""DynamicLabels"": [],
                ""Alignment"": ""center"",
                ""LabelStyle"": {
                    ""bold"": false,
                    ""italic"": false,
                    ""underline"": false,
                    ""fontSizePx"": 14,
                    ""textColor"": ""#111827"",
                    ""backgroundColor"": ""transparent""
                },
                ""ModuleAssociationConfiguration"": {
                    ""targetModule"": ""Users"",
                    ""targetModuleId"": 6,
                    ""selectionMode"": ""single"",
                    ""filters"": [],
                    ""isActorContextIdentifier"": false,
                    ""actorKey"": """",
                    ""showTimestamp"": false
                },
                ""PrefillConfiguration"": {
                    ""enabled"": true,
                    ""source"": ""displayName"",
                    ""sourcePath"": """",
                    ""overwriteWhenEmptyOnly"": true
                }
            },
            ""LayoutMetadata"": {
                ""RowNumber"": 0,
                ""ColumnOrder"": 3,
                ""WidthPercentage"": 25
            }
        }
    ],
    ""IsMainSection"": false,
    ""AllowTaskAssociation"": false,
    ""AllowTaskAssociationV2"": false,
    ""IsMandatoryAttachment"": false,
    ""IsSectionTable"": false,
    ""MaxRows"": null,
    ""RequiredRows"": 1,
    ""ConditionalRules"": [],
    ""VisibilityRules"": [],
    ""AccessControlRules"": [],
    ""LabelStyle"": {
        ""bold"": false,
        ""italic"": false,
        ""underline"": false,
        ""fontSizePx"": 14,
        ""textColor"": ""#111827"",
        ""backgroundColor"": ""transparent""
    }
}";
        }
    }
}

/*
 * Reads an AuditV2 configuration JSON document and collects the checks that opt into cross-site
 * visibility through a module association with the Users module. ReadEnabledChecks walks Sections,
 * AddSectionChecks walks each section's Checks, ParseCheck filters one check with help from
 * IsUsersAssociation, and AddCheck drops duplicates before appending to the one result list they
 * share. Missing or mistyped fields are skipped rather than raising errors. JObject.Parse still
 * throws on malformed text or on a root that is not a JSON object.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using IncidentReporter.DAL.Models.DTOs;

namespace IncidentReporter.DAL.Helpers
{
    /// <summary>
    /// Understands the AuditV2 configuration fields that opt a check into a
    /// Users field relationship as a cross-site visibility bypass.
    /// </summary>
    public static class AuditV2CrossSiteVisibility
    {
        /// <summary>
        /// Checks whose Id text is longer than this are ignored.
        /// </summary>
        private const int MaxCheckIdLength = 100;

        public static List<CrossSiteVisibilityCheck> ReadEnabledChecks(string configuration, int usersModuleId)
        {
            var enabled = new List<CrossSiteVisibilityCheck>();
            // A blank string or the literal text null, in any case, means no configuration and
            // gives an empty list.
            if (string.IsNullOrWhiteSpace(configuration)
                || string.Equals(configuration, "null", StringComparison.OrdinalIgnoreCase))
            {
                return enabled;
            }

            // The as cast yields null when Sections is absent or not an array, so such documents
            // also give an empty list.
            var sections = JObject.Parse(configuration)["Sections"] as JArray;
            if (sections == null)
            {
                return enabled;
            }

            foreach (var section in sections)
            {
                AddSectionChecks(enabled, section, usersModuleId);
            }

            return enabled;
        }

        private static void AddSectionChecks(
            List<CrossSiteVisibilityCheck> enabled,
            JToken section,
            int usersModuleId)
        {
            var checks = section["Checks"] as JArray;
            if (checks == null)
            {
                return;
            }

            // Parsed once per section. A missing, non-numeric, zero or negative SectionId becomes
            // null, and checks in that section are still accepted with a null section.
            var sectionId = ParseSectionId(section);
            foreach (var check in checks)
            {
                var parsedCheck = ParseCheck(check, sectionId, usersModuleId);
                if (parsedCheck != null)
                {
                    AddCheck(enabled, parsedCheck);
                }
            }
        }

        private static CrossSiteVisibilityCheck ParseCheck(
            JToken check,
            int? sectionId,
            int usersModuleId)
        {
            var association = check["CheckConfiguration"]?["ModuleAssociationConfiguration"];
            var bypass = association?["allowCrossSiteVisibility"];
            // Every condition must pass. allowCrossSiteVisibility must be a real JSON boolean
            // true, so the string "true" is rejected. The Users module id must be positive, and
            // the check must associate with that module.
            if (bypass == null
                || bypass.Type != JTokenType.Boolean
                || !bypass.Value<bool>()
                || usersModuleId <= 0
                || !IsUsersAssociation(check, association, usersModuleId))
            {
                return null;
            }

            // ToString accepts a numeric Id, so 42 becomes the text 42. A blank Id or one over 100
            // characters is rejected.
            var checkId = check["Id"]?.ToString();
            if (string.IsNullOrWhiteSpace(checkId) || checkId.Length > MaxCheckIdLength)
            {
                return null;
            }

            return new CrossSiteVisibilityCheck
            {
                SectionId = sectionId,
                CheckId = checkId
            };
        }

        private static bool IsUsersAssociation(JToken check, JToken association, int usersModuleId)
        {
            var checkType = check["Type"]?.ToString();
            var targetModuleId = association["targetModuleId"]?.ToString();

            // Type must equal module-association, ignoring case. targetModuleId must parse as an
            // integer equal to usersModuleId, whether it is stored as a number or a string; for
            // example "7" matches usersModuleId 7.
            return string.Equals(checkType, "module-association", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(targetModuleId, out var id)
                && id == usersModuleId;
        }

        private static int? ParseSectionId(JToken section)
        {
            var raw = section["SectionId"]?.ToString();
            return int.TryParse(raw, out var id) && id > 0 ? id : (int?)null;
        }

        private static void AddCheck(List<CrossSiteVisibilityCheck> enabled, CrossSiteVisibilityCheck check)
        {
            // A duplicate has the same SectionId, where two nulls count as equal, and the same
            // CheckId, ignoring case. The first occurrence is kept.
            if (enabled.Exists(existing => existing.SectionId == check.SectionId
                && string.Equals(existing.CheckId, check.CheckId, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            enabled.Add(check);
        }
    }
}

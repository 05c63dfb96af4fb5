/*
 * Reads a form configuration JSON and returns each check that associates with the skills module,
 * with its id, label and required skill-level pairs. FindSkillsChecks walks Sections and then
 * Checks, filters each check with IsSkillsCheck and reads its Value array with ParseRequirements.
 * Malformed or missing parts are skipped, not reported.
 */
using IncidentReporter.DAL.Models;
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.API.Helpers
{
    public static class SkillsCheckHelper
    {
        public static List<SkillsCheckDto> FindSkillsChecks(string configurationJson, int skillsModuleId)
        {
            var results = new List<SkillsCheckDto>();
            // Blank input, the exact text "{}" and unparsable JSON all return an empty list. "{}"
            // with extra whitespace is parsed and then ends at the Sections check.
            if (string.IsNullOrWhiteSpace(configurationJson) || configurationJson == "{}") return results;

            JObject cfg;
            try { cfg = JObject.Parse(configurationJson); } catch { return results; }

            var sections = cfg["Sections"] as JArray;
            if (sections == null) return results;

            foreach (var section in sections)
            {
                var checks = section["Checks"] as JArray;
                if (checks == null) continue;

                foreach (var check in checks)
                {
                    if (!IsSkillsCheck(check, skillsModuleId)) continue;
                    results.Add(new SkillsCheckDto
                    {
                        CheckId      = check["Id"]?.ToString(),
                        Label        = check["Check"]?.ToString(),
                        Requirements = ParseRequirements(check["Value"])
                    });
                }
            }
            return results;
        }

        public static bool IsSkillsCheck(JToken check, int skillsModuleId)
        {
            // The type match ignores case. The target module id must parse as an integer, so a
            // missing level anywhere in the nested path, or a non-numeric value, returns false.
            if (!string.Equals(check["Type"]?.ToString(), "module-association", StringComparison.OrdinalIgnoreCase))
                return false;

            int targetModuleId;
            return int.TryParse(check["CheckConfiguration"]?["ModuleAssociationConfiguration"]?["targetModuleId"]?.ToString(), out targetModuleId)
                   && targetModuleId == skillsModuleId;
        }

        public static List<SkillRequirementDto> ParseRequirements(JToken value)
        {
            var list = new List<SkillRequirementDto>();
            var arr = value as JArray;
            if (arr == null) return list;

            foreach (var item in arr)
            {
                int skillId, levelId;
                // An entry is kept only when both OptionId and LevelId parse as integers. Others
                // are dropped silently, so an array with one valid entry and one bad OptionId
                // gives a single requirement.
                if (int.TryParse(item["OptionId"]?.ToString(), out skillId) &&
                    int.TryParse(item["LevelId"]?.ToString(),  out levelId))
                {
                    list.Add(new SkillRequirementDto { SkillId = skillId, LevelId = levelId });
                }
            }
            return list;
        }
    }
}

/*
 * Rewrites an audit type's JSON in place before it is saved. When the allocation settings read
 * from it have allocation on, the start and end boundary checks those settings point to get
 * IsMandatory set to 1. Every check recognised as a skills check gets ReadOnly set to true inside
 * its CheckConfiguration, whether or not allocation is on. Finding the settings, checks and
 * boundary checks is left to AllocationHelper and SkillsCheckHelper, and the tokens they return
 * are edited directly.
 */
using System.Collections.Generic;
using System.Linq;
using IncidentReporter.DAL.Models.DTOs.AuditV2;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.API.Helpers
{
    /// <summary>
    /// Applied to a composed audit type before it is saved.
    ///
    /// Making the date checks required and the skills checks read-only is enforced here
    /// rather than left to whatever the audit type happened to hold.
    /// </summary>
    public static class AllocationConfigNormaliser
    {
        public static void Normalise(JToken config, AllocationModuleIds moduleIds)
        {
            var allocation = AllocationHelper.Read(config, moduleIds);
            // The list is built once so both passes work over the same check objects.
            var checks = AllocationHelper.EnumerateChecks(config).ToList();

            if (allocation.HasAllocation)
            {
                // With allocation on, the checks the period is read from are required.
                MakeDateChecksMandatory(checks, allocation.Settings);
            }

            MakeSkillsChecksReadOnly(checks, moduleIds);
        }

        private static void MakeDateChecksMandatory(List<JObject> checks, AllocationSettingsDto settings)
        {
            // Both the end and the start boundary check.
            foreach (var end in new[] { true, false })
            {
                var check = AllocationHelper.FindBoundaryCheck(checks, settings, end);

                if (check != null)
                    check["IsMandatory"] = 1;
            }
        }

        private static void MakeSkillsChecksReadOnly(List<JObject> checks, AllocationModuleIds moduleIds)
        {
            foreach (var check in checks)
            {
                if (SkillsCheckHelper.IsSkillsCheck(check, moduleIds.SkillsModuleId))
                {
                    var settings = check["CheckConfiguration"] as JObject;
                    // A skills check with no CheckConfiguration object is left unchanged.
                    if (settings != null)
                        settings["ReadOnly"] = true;
                }
            }
        }
    }
}

/*
 * Reads the status groups configured for a module from an organisation's preferences and adds up
 * per-status-type record counts into one count for each group.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models.DTOs.Common;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;

namespace IncidentReporter.API.Helpers
{
    public static class StatusGroupCountHelper
    {
        /// <summary>
        /// Returns null when the organisation does not exist, and otherwise a list, possibly empty,
        /// so callers can tell the two cases apart.
        /// </summary>
        public static async Task<List<StatusGroupConfigDto>> GetConfiguredGroupsForOrgAsync(MySqlConnection conn, int orgId, int moduleId)
        {
            var organisationRepo = new OrganisationRepo(conn);
            var organisation = await organisationRepo.GetOrgById(orgId).ConfigureAwait(false);
            if (organisation == null)
            {
                return null;
            }

            var orgPrefs = await organisationRepo.GetOrganisationPreferences(orgId).ConfigureAwait(false);
            return GetConfiguredGroups(orgPrefs, moduleId);
        }

        /// <summary>
        /// A missing StatusGroups setting yields an empty list. Null groups and groups with blank
        /// names are dropped.
        /// </summary>
        public static List<StatusGroupConfigDto> GetConfiguredGroups(DAL.Models.OrganisationPreferences preferences, int moduleId)
        {
            return (Utils.GetModuleScopedValueFromPageFlags<List<StatusGroupConfigDto>>(
                    preferences,
                    moduleId,
                    "StatusGroups",
                    null) ?? new List<StatusGroupConfigDto>())
                .Where(g => g != null && !string.IsNullOrWhiteSpace(g.GroupName))
                .ToList();
        }

        public static StatusGroupCountResponseDto BuildResponse(
            List<StatusGroupConfigDto> groups,
            Dictionary<int, int> countsByStateTypeId)
        {
            // TotalCount adds up every status type's count, including types that belong to no
            // group, while a type listed in two groups counts toward both.
            countsByStateTypeId = countsByStateTypeId ?? new Dictionary<int, int>();

            return new StatusGroupCountResponseDto
            {
                TotalCount = countsByStateTypeId.Values.Sum(),
                Groups = groups.Select(g =>
                {
                    // Duplicate Ids are removed first, so ids [1,1,2] with counts {1:5, 2:3} give
                    // 8, not 13. Ids with no count add 0.
                    var ids = (g.StatusTypeIds ?? new List<int>()).Distinct().ToList();
                    return new StatusGroupCountDto
                    {
                        GroupName = g.GroupName,
                        StatusTypeIds = ids,
                        Count = ids.Sum(id => countsByStateTypeId.TryGetValue(id, out var c) ? c : 0)
                    };
                }).ToList()
            };
        }
    }
}

/*
 * Build starts from the event's organisation, module and entity, then walks the scope table and
 * merges the ids found under each scope's single and plural parameter names. Each value is split
 * on commas, and only positive whole numbers are kept, once each. A scope is added only when it
 * has at least one id. So a null parameter dictionary, or one that names no scope, gives a context
 * with no scopes.
 */
using IncidentReporter.DAL.Models.DTOs.NotificationOrchestrator;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IncidentReporter.API.Services
{
    /// <summary>
    /// Builds the NotificationContext of a queued notification event: the organisation, module,
    /// entity type and id it is about, and the recipient scopes (site, department, section, area,
    /// company) named in the event's context parameters ("siteId" or "siteIds", ...; one id or a
    /// comma-separated list).
    /// </summary>
    public class NotificationContextBuilder
    {
        /// <summary>
        /// Both names of a scope feed one list, so ids sent under "siteId" and under "siteIds" end
        /// up in the same scope.
        /// </summary>
        private static readonly Dictionary<RecipientScopeType, string[]> ScopeParameterNames = new Dictionary<RecipientScopeType, string[]>
        {
            { RecipientScopeType.Site, new[] { "siteId", "siteIds" } },
            { RecipientScopeType.Department, new[] { "departmentId", "departmentIds" } },
            { RecipientScopeType.Section, new[] { "sectionId", "sectionIds" } },
            { RecipientScopeType.Area, new[] { "areaId", "areaIds" } },
            { RecipientScopeType.Company, new[] { "companyId", "companyIds" } }
        };

        public NotificationContextDto Build(int orgId, int moduleId, string entityType, int? entityId, Dictionary<string, string> parameters)
        {
            var context = new NotificationContextDto
            {
                OrganisationId = orgId,
                ModuleId = moduleId,
                EntityType = entityType,
                EntityId = entityId
            };

            if (parameters == null)
                return context;

            foreach (var scope in ScopeParameterNames)
            {
                var ids = new List<int>();
                foreach (string name in scope.Value)
                {
                    string value;
                    // A missing, empty or whitespace-only value adds nothing for this name.
                    if (!parameters.TryGetValue(name, out value) || string.IsNullOrWhiteSpace(value))
                        continue;
                    foreach (string part in value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        int id;
                        // Example: "3, x,0,3,7" gives [3, 7]. "x" does not parse, 0 is not
                        // positive, and the second 3 is already listed.
                        if (int.TryParse(part.Trim(), out id) && id > 0 && !ids.Contains(id))
                            ids.Add(id);
                    }
                }
                // Scopes that gathered no valid id are left out rather than added empty.
                if (ids.Any())
                    context.Scopes.Add(new NotificationContextScopeDto { Type = scope.Key, Ids = ids });
            }

            return context;
        }
    }
}

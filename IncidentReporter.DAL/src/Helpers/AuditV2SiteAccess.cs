/*
 * Holds a requester's site scope and appends SQL text that restricts AuditV2 audit rows to it. The
 * constructor deduplicates the accessible and requested site lists and derives the selected sites
 * once. AppendPredicate only reads these lists. The emitted text refers to parameters by name, so
 * the caller must bind @RequestedSiteIds, @SelectedSiteIds and @AccessibleSiteIds. When the
 * cross-site branch is emitted, the caller must also bind @OrgId, @SourceModuleId, @Status,
 * @UsersModuleId and @CurrentUserId.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace IncidentReporter.DAL.Helpers
{
    /// <summary>
    /// Adds visibility and explicit location-filter predicates to AuditV2
    /// queries. Requesters without any accessible site list get no visibility
    /// predicate. Ordinary users see only their assigned sites, optionally using the
    /// resolved per-check AuditV2 User association configuration.
    /// </summary>
    public sealed class AuditV2SiteAccess
    {
        public int CurrentUserId { get; private set; }

        public int AuditModuleId { get; private set; }

        public int UsersModuleId { get; private set; }

        public List<int> AccessibleSiteIds { get; private set; }

        public List<int> RequestedSiteIds { get; private set; }

        public List<int> SelectedSiteIds { get; private set; }

        public AuditV2SiteAccess(
            int currentUserId,
            int auditModuleId,
            int usersModuleId,
            IEnumerable<int> accessibleSiteIds,
            IEnumerable<int> requestedSiteIds)
        {
            CurrentUserId = currentUserId;
            AuditModuleId = auditModuleId;
            UsersModuleId = usersModuleId;
            // Null inputs become empty lists, and Distinct drops repeated ids.
            AccessibleSiteIds = (accessibleSiteIds ?? Enumerable.Empty<int>()).Distinct().ToList();
            RequestedSiteIds = (requestedSiteIds ?? Enumerable.Empty<int>()).Distinct().ToList();
            // With no requested sites, all accessible sites are selected. Otherwise only the
            // requested sites that are also accessible are selected; for example requested [1, 5]
            // with accessible [1, 2] gives [1].
            SelectedSiteIds = RequestedSiteIds.Count == 0
                ? AccessibleSiteIds.ToList()
                : RequestedSiteIds.Intersect(AccessibleSiteIds).ToList();
        }

        /// <summary>
        /// Appends the AuditV2 predicate to an audit query whose audits alias is
        /// `a` and whose optional category alias is `cc`.
        /// </summary>
        public void AppendPredicate(StringBuilder query)
        {
            // The explicit location filter is added before the access check, so it still applies
            // when the visibility predicate is skipped.
            if (RequestedSiteIds.Count > 0)
            {
                query.Append(" AND a.site_id IN @RequestedSiteIds");
            }

            if (AccessibleSiteIds.Count == 0)
            {
                return;
            }

            // An empty selection, for example when every requested site is inaccessible, becomes 1
            // = 0. The group then matches nothing unless the cross-site branch below matches. The
            // parenthesis opened here is closed at the end of the method.
            query.Append(SelectedSiteIds.Count > 0
                ? " AND (a.site_id IN @SelectedSiteIds"
                : " AND (1 = 0");

            // The cross-site branch is emitted only when all three ids are positive. Otherwise
            // only the site test stays inside the group.
            if (CurrentUserId > 0 && AuditModuleId > 0 && UsersModuleId > 0)
            {
                query.Append(" OR (");
                // Rows on accessible sites are already covered by the first test, so this branch
                // adds only audits from other sites. Such an audit needs a published category in
                // the source module and an association linking it to the current user, through a
                // configuration for the same category, check and section that has cross-site
                // visibility on. In MySQL, <=> is null-safe equality, so two null section ids
                // match.
                query.Append("a.site_id NOT IN @AccessibleSiteIds AND ");
                query.Append(@"cc.organisation_id = @OrgId
                    AND cc.module_id = @SourceModuleId AND cc.status = @Status
                    AND cc.is_published = 1
                    AND EXISTS (
                        SELECT 1 FROM module_record_associations m
                        INNER JOIN org_module_association_configs p
                            ON p.id = m.association_config_id
                        WHERE m.organisation_id = @OrgId
                          AND m.source_module_id = @SourceModuleId
                          AND m.source_record_id = a.id
                          AND m.target_module_id = @UsersModuleId
                          AND m.target_record_id = @CurrentUserId
                          AND m.status = @Status
                          AND p.organisation_id = m.organisation_id
                          AND p.source_module_id = m.source_module_id
                          AND p.target_module_id = m.target_module_id
                          AND p.category_id = a.category_id
                          AND p.check_id = m.check_id
                          AND p.section_id <=> m.section_id
                          AND p.status = @Status
                          AND m.allow_cross_site_visibility = 1
                    ))");
            }

            // Closes the group, so the OR stays inside a single AND condition.
            query.Append(")");
        }
    }
}

/*
 * For a batch of record ids, builds one MySQL query from four SELECT branches, one per actor type.
 * Each branch joins a record through its checks row to its workflow configuration, current state,
 * outgoing transitions and the actor rules still open at their stage. The branches are combined
 * with UNION ALL and grouped per record, and GROUP_CONCAT yields a sorted, de-duplicated,
 * comma-separated name list. Records with no open rule are absent from the map rather than mapped
 * to an empty string. Table and column names are concatenated into the text, while ids go in as
 * parameters.
 */
using Dapper;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace IncidentReporter.DAL.Helpers
{
    /// <summary>
    /// Provides a SQL query helper to resolve the full "PendingWith" list for a batch of entity records.
    /// </summary>
    public static class PendingWithQueryHelper
    {
        /// <summary>
        /// Executes a single SQL query for all <paramref name="entityIds"/> and returns a
        /// dictionary keyed by entity ID, with the comma-separated display name of every
        /// actor whose action is currently pending.
        /// </summary>
        public static Dictionary<int, string> GetPendingWithNameMap(
            IDbConnection conn,
            int orgId,
            int moduleId,
            List<int> entityIds,
            string entityTable,
            string checksTable,
            string checksFkColumn,
            string stateColumn,
            string stateTypeIdColumn,
            string categoryIdColumn = "category_id",
            string createdByColumn  = "created_by")
        {
            // With no ids, an empty map is returned without touching the connection.
            if (entityIds == null || !entityIds.Any())
                return new Dictionary<int, string>();

            // The dynamic branch relies on this fragment exposing the aliases actor_fld and
            // actor_val.
            var actorJoin       = ActorFieldUsersHelper.UsersSql("c.checks");

            // Shared by all four branches. The state must belong to the chosen configuration and
            // match by type_id when it has one, else by name. For category scoping, with
            // configurations A (discriminator "5") and B (none), a category 5 record uses only A.
            // A category 9 record that no configuration targets uses B.
            var configJoin = @"
                LEFT JOIN " + checksTable + @" c
                    ON c." + checksFkColumn + @" = e.id AND c.status = 1
                JOIN workflow_configurations wc
                    ON wc.organisation_id = @OrgId AND wc.module_id = @ModuleId AND wc.status = 1
                    AND (
                        EXISTS (
                            SELECT 1 FROM workflow_configuration_discriminators wcd_scope
                            WHERE wcd_scope.configuration_id = wc.id
                              AND wcd_scope.dimension_key = 'CategoryTypeId'
                              AND wcd_scope.dimension_value = CAST(e." + categoryIdColumn + @" AS CHAR)
                              AND wcd_scope.status = 1
                        )
                        OR (
                            NOT EXISTS (
                                SELECT 1 FROM workflow_configuration_discriminators wcd_scope
                                WHERE wcd_scope.configuration_id = wc.id
                                  AND wcd_scope.dimension_key = 'CategoryTypeId'
                                  AND wcd_scope.status = 1
                            )
                            AND NOT EXISTS (
                                SELECT 1 FROM workflow_configurations wc2
                                JOIN workflow_configuration_discriminators wcd2
                                    ON wcd2.configuration_id = wc2.id AND wcd2.status = 1
                                WHERE wc2.organisation_id = @OrgId AND wc2.module_id = @ModuleId AND wc2.status = 1
                                  AND wcd2.dimension_key = 'CategoryTypeId'
                                  AND wcd2.dimension_value = CAST(e." + categoryIdColumn + @" AS CHAR)
                            )
                        )
                    )
                JOIN workflow_states ws
                    ON ws.configuration_id = wc.id AND ws.status = 1
                    AND (
                        (ws.type_id IS NOT NULL AND ws.type_id = e." + stateTypeIdColumn + @")
                        OR ws.state_name = e." + stateColumn + @"
                    )
                JOIN workflow_transitions wt
                    ON wt.configuration_id = wc.id
                    AND wt.from_state_id = ws.id
                    AND wt.status = 1";

            // A stage 1 rule is always open. A stage n rule opens once ActionsTaken holds an entry
            // for the same transition with StageOrder n-1, and it closes once an entry with
            // StageOrder n exists. This string is verbatim but not interpolated, so single braces
            // are literal and only quotes are doubled.
            var pendingFilter = @"
                AND (
                    wtar.stage_order = 1
                    OR EXISTS (
                        SELECT 1 FROM JSON_TABLE(
                            IFNULL(c.action_checks, '{""ActionsTaken"":[]}'),
                            '$.ActionsTaken[*]' COLUMNS (
                                prev_stage INT PATH '$.StageOrder',
                                prev_tid   INT PATH '$.TransitionId'
                            )
                        ) AS prev_jt
                        WHERE prev_jt.prev_stage = wtar.stage_order - 1
                          AND prev_jt.prev_tid   = wt.id
                    )
                )
                AND NOT EXISTS (
                    SELECT 1 FROM JSON_TABLE(
                        IFNULL(c.action_checks, '{""ActionsTaken"":[]}'),
                        '$.ActionsTaken[*]' COLUMNS (
                            done_stage INT PATH '$.StageOrder',
                            done_tid   INT PATH '$.TransitionId'
                        )
                    ) AS done_jt
                    WHERE done_jt.done_stage = wtar.stage_order
                      AND done_jt.done_tid   = wt.id
                )";

            // IN @EntityIds without parentheses relies on Dapper expanding the list into one
            // parameter per id. This clause must be concatenated before pendingFilter, whose text
            // begins with AND.
            var baseWhere = @"
                WHERE e.id IN @EntityIds
                  AND e.organisation_id = @OrgId
                  AND e.status = 1";

            // Role rules show the role's name, not the names of its members.
            var roleBranch = @"
                SELECT e.id AS EntityId, ar.name AS display_name
                FROM " + entityTable + @" e" + configJoin + @"
                JOIN workflow_transition_actor_rules wtar
                    ON wtar.transition_id = wt.id AND wtar.status = 1 AND wtar.actor_type = 1
                JOIN mimeto_roles ar ON ar.id = wtar.role_id AND ar.status = 1" + baseWhere + pendingFilter;

            // A directly named user appears only while active and an active member of the
            // organisation; otherwise the rule contributes no name.
            var userBranch = @"
                SELECT e.id AS EntityId, u.display_name
                FROM " + entityTable + @" e" + configJoin + @"
                JOIN workflow_transition_actor_rules wtar
                    ON wtar.transition_id = wt.id AND wtar.status = 1 AND wtar.actor_type = 2
                JOIN users u ON u.id = wtar.user_id AND u.status = 1
                JOIN user_organisation uorg
                    ON uorg.user_id = u.id AND uorg.organisation_id = @OrgId AND uorg.status = 1" + baseWhere + pendingFilter;

            // Each user resolved from the checks fragment gives its own row, so one dynamic rule
            // can add several names.
            var dynamicBranch = @"
                SELECT e.id AS EntityId, u.display_name
                FROM " + entityTable + @" e" + configJoin + @"
                JOIN workflow_transition_actor_rules wtar
                    ON wtar.transition_id = wt.id AND wtar.status = 1 AND wtar.actor_type = 3
                    AND wtar.dynamic_actor_key IS NOT NULL
                JOIN " + actorJoin + @"
                JOIN users u
                    ON u.id = COALESCE(actor_val.listed_id, actor_val.single_id)
                    AND actor_fld.actor_key = wtar.dynamic_actor_key
                    AND u.status = 1
                JOIN user_organisation uorg
                    ON uorg.user_id = u.id AND uorg.organisation_id = @OrgId AND uorg.status = 1" + baseWhere + pendingFilter;

            // Only the Creator static key is handled, and it resolves to the user in the record's
            // created-by column.
            var staticBranch = @"
                SELECT e.id AS EntityId, u.display_name
                FROM " + entityTable + @" e" + configJoin + @"
                JOIN workflow_transition_actor_rules wtar
                    ON wtar.transition_id = wt.id AND wtar.status = 1 AND wtar.actor_type = 4
                    AND wtar.static_actor_key = 'Creator'
                JOIN users u ON u.id = e." + createdByColumn + @" AND u.status = 1
                JOIN user_organisation uorg
                    ON uorg.user_id = u.id AND uorg.organisation_id = @OrgId AND uorg.status = 1" + baseWhere + pendingFilter;

            // Every branch yields EntityId and display_name, so UNION ALL lines the columns up.
            // For example, rows (12, Reviewer), (12, Safety Lead) and (12, Reviewer) become 12
            // with "Reviewer, Safety Lead".
            var sql = @"
                SELECT
                    EntityId,
                    GROUP_CONCAT(
                        DISTINCT display_name
                        ORDER BY display_name
                        SEPARATOR ', '
                    ) AS PendingWith
                FROM (
                    " + roleBranch    + @"
                    UNION ALL
                    " + userBranch    + @"
                    UNION ALL
                    " + dynamicBranch + @"
                    UNION ALL
                    " + staticBranch  + @"
                ) AS all_actors
                GROUP BY EntityId";

            // Dapper maps the EntityId and PendingWith result columns onto PendingWithRow by name.
            var rows = conn.Query<PendingWithRow>(sql, new { OrgId = orgId, ModuleId = moduleId, EntityIds = entityIds });
            // GROUP BY EntityId gives one row per record, so ToDictionary meets no duplicate key.
            return rows.ToDictionary(r => r.EntityId, r => r.PendingWith);
        }

        /// <summary>
        /// Exists only as the mapping target for the grouped rows.
        /// </summary>
        private class PendingWithRow
        {
            public int EntityId { get; set; }
            public string PendingWith { get; set; }
        }
    }
}

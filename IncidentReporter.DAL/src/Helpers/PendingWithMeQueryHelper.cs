/*
 * Runs one MySQL query that picks active records of a given table for which the current user holds
 * an actor rule on an active transition leaving the record's current state. Table and column names
 * are spliced into the SQL text, while organisation, module, user and actor type codes go in as
 * Dapper parameters. A workflow configuration applies to a record when it has a CategoryTypeId
 * discriminator equal to the record's category. An undiscriminated configuration applies only when
 * no configuration in the module targets that category. The action_checks JSON of the record's
 * checks row decides which approval stage is open.
 */
using Dapper;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace IncidentReporter.DAL.Helpers
{
    /// <summary>
    /// Provides a SQL query helper to find entity records that a given user is
    /// eligible to act on (i.e. the record appears in the user's "Pending with Me" list).
    /// </summary>
    public static class PendingWithMeQueryHelper
    {
        /// <summary>
        /// Returns the distinct entity IDs of records pending with <paramref name="currentUserId"/>.
        /// </summary>
        public static List<int> GetPendingWithMeEntityIds(
            IDbConnection conn,
            int orgId,
            int moduleId,
            int currentUserId,
            string entityTable,
            string checksTable,
            string checksFkColumn,
            string stateColumn,
            string stateTypeIdColumn,
            string categoryIdColumn = "category_id",
            string createdByColumn  = "created_by")
        {
            // The fragment is built over the checks column, and the query relies on it exposing
            // the aliases actor_fld (with actor_key) and actor_val (with listed_id and single_id).
            var actorJoin = ActorFieldUsersHelper.UsersSql("c.checks");

            // The LEFT JOIN keeps records with no active checks row; then IFNULL supplies an empty
            // ActionsTaken list, so only stage 1 rules can match. Doubled braces and quotes are
            // interpolated-verbatim escapes for literal { } and ". A rule at stage n is open when
            // ActionsTaken holds an acted entry for the same transition with StageOrder n-1 and
            // none with StageOrder n. For example, stage 2 on transition 7 opens after a stage 1
            // entry for transition 7. The final REGEXP drops records where this user already has
            // an entry in the current state, relying on the serialized key order.
            var sql = $@"
                SELECT DISTINCT e.id
                FROM {entityTable} e
                LEFT JOIN {checksTable} c
                    ON c.{checksFkColumn} = e.id AND c.status = 1
                WHERE e.organisation_id = @OrgId
                  AND e.status = 1
                  AND EXISTS (
                      SELECT 1
                      FROM workflow_configurations wc
                      JOIN workflow_transitions wt
                          ON wt.configuration_id = wc.id AND wt.status = 1
                      JOIN workflow_transition_actor_rules wtar
                          ON wtar.transition_id = wt.id AND wtar.status = 1
                      JOIN workflow_states ws
                          ON ws.id = wt.from_state_id AND ws.status = 1
                      WHERE wc.organisation_id = @OrgId
                        AND wc.module_id = @ModuleId
                        AND wc.status = 1
                        AND (
                            (ws.type_id IS NOT NULL AND ws.type_id = e.{stateTypeIdColumn})
                            OR ws.state_name = e.{stateColumn}
                        )
                        AND (
                            EXISTS (
                                SELECT 1 FROM workflow_configuration_discriminators wcd_scope
                                WHERE wcd_scope.configuration_id = wc.id
                                  AND wcd_scope.dimension_key = 'CategoryTypeId'
                                  AND wcd_scope.dimension_value = CAST(e.{categoryIdColumn} AS CHAR)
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
                                      AND wcd2.dimension_value = CAST(e.{categoryIdColumn} AS CHAR)
                                )
                            )
                        )
                        AND (
                            (wtar.actor_type = @ActorTypeRole AND wtar.role_id IN (
                                SELECT mimeto_role_id FROM user_mimeto_role
                                WHERE user_id = @CurrentUserId AND org_id = @OrgId
                            ) AND EXISTS (
                                SELECT 1 FROM user_organisation
                                WHERE user_id = @CurrentUserId AND organisation_id = @OrgId AND status = 1
                            ))
                            OR (wtar.actor_type = @ActorTypeUser AND wtar.user_id = @CurrentUserId)
                            OR (
                                wtar.actor_type = @ActorTypeDynamic
                                AND wtar.dynamic_actor_key IS NOT NULL
                                AND EXISTS (
                                    SELECT 1 FROM {actorJoin}
                                    WHERE actor_fld.actor_key = wtar.dynamic_actor_key
                                      AND COALESCE(actor_val.listed_id, actor_val.single_id) = @CurrentUserId
                                )
                            )
                            OR (
                                wtar.actor_type = @ActorTypeStatic
                                AND wtar.static_actor_key = 'Creator'
                                AND e.{createdByColumn} = @CurrentUserId
                            )
                        )
                        AND (
                            wtar.stage_order = 1
                            OR EXISTS (
                                SELECT 1
                                FROM JSON_TABLE(
                                    IFNULL(c.action_checks, '{{""ActionsTaken"":[]}}'),
                                    '$.ActionsTaken[*]' COLUMNS (
                                        jt_action_type   VARCHAR(50) PATH '$.ActionType',
                                        jt_transition_id INT         PATH '$.TransitionId',
                                        jt_stage_order   INT         PATH '$.StageOrder'
                                    )
                                ) AS jt
                                WHERE jt.jt_action_type IS NOT NULL
                                  AND jt.jt_transition_id = wt.id
                                  AND jt.jt_stage_order = wtar.stage_order - 1
                            )
                        )
                        AND NOT EXISTS (
                            SELECT 1
                            FROM JSON_TABLE(
                                IFNULL(c.action_checks, '{{""ActionsTaken"":[]}}'),
                                '$.ActionsTaken[*]' COLUMNS (
                                    jt_action_type   VARCHAR(50) PATH '$.ActionType',
                                    jt_transition_id INT         PATH '$.TransitionId',
                                    jt_stage_order   INT         PATH '$.StageOrder'
                                )
                            ) AS jt_done
                            WHERE jt_done.jt_action_type IS NOT NULL
                              AND jt_done.jt_transition_id = wt.id
                              AND jt_done.jt_stage_order = wtar.stage_order
                        )
                  )
                  AND (
                      c.action_checks IS NULL
                      OR c.action_checks NOT REGEXP CONCAT(
                          '""UserId"":', @CurrentUserId,
                          ',""UserName"":""[^""]*"",""StateName"":""',
                          e.{stateColumn}, '""[^}}]*""ActionType"":""'
                      )
                  );";

            // Four actor kinds can make the user eligible. For a role rule, the rule's role must
            // be one of the user's roles in the organisation and the user must be an active
            // member. For a user rule, the rule must name the user. For a dynamic rule, the first
            // non-null of listed_id or single_id for the rule's dynamic key must be the user. For
            // the static Creator rule, the user must have created the record. The enum casts must
            // equal the codes stored in actor_type. DISTINCT collapses duplicates from several
            // checks rows or rules, and no match gives an empty list.
            return conn.Query<int>(sql, new
            {
                OrgId = orgId,
                ModuleId = moduleId,
                CurrentUserId = currentUserId,
                ActorTypeRole = (int)ActorType.Role,
                ActorTypeUser = (int)ActorType.User,
                ActorTypeDynamic = (int)ActorType.DynamicActor,
                ActorTypeStatic = (int)ActorType.StaticActor
            }).ToList();
        }
    }
}

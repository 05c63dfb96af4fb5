using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Helpers
{
    /// <summary>
    /// Shared predicate builder for role-aware visibility filtering.
    /// Include the returned SQL string inside an existing WHERE clause.
    /// All parameters (@ShowOwnUserId etc.) must be added to DynamicParameters
    /// via <see cref="AddShowOwnParameters"/>.
    /// </summary>
    public static class VisibilityQueryHelper
    {
        /// <summary>
        /// JSON path inside each check object where the actor settings live; used for both actorKey
        /// and isActorContextIdentifier columns below.
        /// </summary>
        private const string ActorConfigJsonPath = "$.CheckConfiguration.ModuleAssociationConfiguration";

        /// <summary>
        /// Builds the show-own-only predicate for actor-visibility filtering.
        /// Returns a SQL snippet starting with "AND (" — embed inside a WHERE clause.
        /// Parameters required: @ShowOwnUserId, @ShowOwnOrgId, @ShowOwnModuleId,
        ///                      @ShowOwnStatus, @ShowOwnActionPattern, @ShowOwnChecksPattern,
        ///                      @ShowOwnActorTypeRole, @ShowOwnActorTypeUser.
        /// </summary>
        /// <param name="entityAlias">Table alias for the entity table (e.g. "i" or "e")</param>
        /// <param name="checksAlias">Table alias for the checks table (e.g. "ic" or "ec")</param>
        public static string BuildShowOwnPredicate(
            string entityAlias,
            string checksAlias,
            string categoryIdColumn = "category_id",
            string createdByColumn = "created_by")
        {
            // Clause 1: caller created the entity.
            // Clause 2: caller performed an action on the entity (action_checks JSON).
            // Clause 3: caller is recorded as an actor in the entity's checks JSON.
            // Clause 4: caller is an authorized actor for a transition of the
            //           module's active workflow configuration.
            return @"
                AND (
                    " + entityAlias + @"." + createdByColumn + @" = @ShowOwnUserId
                    OR " + checksAlias + @".action_checks LIKE @ShowOwnActionPattern
                    OR " + BuildDynamicActorClause(checksAlias) + @"
                    OR " + BuildTransitionActorClause(entityAlias, categoryIdColumn) + @"
                )";
        }

        private static string BuildDynamicActorClause(string checksAlias)
        {
            // The cheap LIKE runs first so JSON_TABLE is only expanded for rows whose checks text
            // mentions the user id at all. IFNULL gives JSON_TABLE an empty Sections array when
            // checks is NULL, so the EXISTS is simply false. Value may be a single id or an array
            // of ids, hence both user_id_val and the nested path.
            return @"(
                        " + checksAlias + @".checks LIKE @ShowOwnChecksPattern
                        AND EXISTS (
                            SELECT 1 FROM JSON_TABLE(
                                IFNULL(" + checksAlias + @".checks, '{""Sections"":[]}'),
                                '$.Sections[*].Checks[*]' COLUMNS (
                                    actor_key   VARCHAR(100)
                                        PATH '" + ActorConfigJsonPath + @".actorKey',
                                    is_actor    TINYINT
                                        PATH '" + ActorConfigJsonPath + @".isActorContextIdentifier',
                                    user_id_val INT          PATH '$.Value',
                                    NESTED PATH '$.Value[*]' COLUMNS (
                                        nested_user_id INT   PATH '$'
                                    )
                                )
                            ) AS actor_jt
                            WHERE actor_jt.is_actor = 1
                              AND actor_jt.actor_key IS NOT NULL
                              AND actor_jt.actor_key <> ''
                              AND (
                                  actor_jt.user_id_val = @ShowOwnUserId
                                  OR actor_jt.nested_user_id = @ShowOwnUserId
                              )
                        )
                    )";
        }

        private static string BuildTransitionActorClause(string entityAlias, string categoryIdColumn)
        {
            // Discriminator values are compared as text, so the numeric category id is cast to
            // CHAR for the equality.
            var categoryIdExpr = "CAST(" + entityAlias + "." + categoryIdColumn + " AS CHAR)";
            return @"EXISTS (
                        SELECT 1
                        FROM workflow_configurations wc
                        JOIN workflow_transitions wt
                            ON wt.configuration_id = wc.id AND wt.status = @ShowOwnStatus
                        JOIN workflow_transition_actor_rules wtar
                            ON wtar.transition_id = wt.id AND wtar.status = @ShowOwnStatus
                        WHERE wc.organisation_id = @ShowOwnOrgId
                          AND wc.module_id = @ShowOwnModuleId
                          AND wc.status = @ShowOwnStatus
                          AND " + BuildCategoryScopeClause(categoryIdExpr) + @"
                          AND " + BuildActorRuleClause() + @"
                    )";
        }

        private static string BuildCategoryScopeClause(string categoryExpr)
        {
            // A configuration applies when it has an active CategoryTypeId discriminator matching
            // this category, or when it has none and no other active configuration of the same org
            // and module claims this category. A category-specific configuration therefore takes
            // precedence over the generic one.
            return @"(
                              EXISTS (
                                  SELECT 1 FROM workflow_configuration_discriminators wcd_scope
                                  WHERE wcd_scope.configuration_id = wc.id
                                    AND wcd_scope.dimension_key = 'CategoryTypeId'
                                    AND wcd_scope.dimension_value = " + categoryExpr + @"
                                    AND wcd_scope.status = @ShowOwnStatus
                              )
                              OR (
                                  NOT EXISTS (
                                      SELECT 1 FROM workflow_configuration_discriminators wcd_scope
                                      WHERE wcd_scope.configuration_id = wc.id
                                        AND wcd_scope.dimension_key = 'CategoryTypeId'
                                        AND wcd_scope.status = @ShowOwnStatus
                                  )
                                  AND NOT EXISTS (
                                      SELECT 1 FROM workflow_configurations wc2
                                      JOIN workflow_configuration_discriminators wcd2
                                          ON wcd2.configuration_id = wc2.id
                                          AND wcd2.status = @ShowOwnStatus
                                      WHERE wc2.organisation_id = @ShowOwnOrgId
                                        AND wc2.module_id = @ShowOwnModuleId
                                        AND wc2.status = @ShowOwnStatus
                                        AND wcd2.dimension_key = 'CategoryTypeId'
                                        AND wcd2.dimension_value = " + categoryExpr + @"
                                  )
                              )
                          )";
        }

        private static string BuildActorRuleClause()
        {
            // Role rules require the user to hold the role in this org and to have an active
            // membership there; user rules match the user id directly.
            return @"(
                              (wtar.actor_type = @ShowOwnActorTypeRole
                               AND wtar.role_id IN (
                                   SELECT mimeto_role_id FROM user_mimeto_role
                                   WHERE user_id = @ShowOwnUserId AND org_id = @ShowOwnOrgId
                               )
                               AND EXISTS (
                                   SELECT 1 FROM user_organisation
                                   WHERE user_id = @ShowOwnUserId
                                     AND organisation_id = @ShowOwnOrgId
                                     AND status = @ShowOwnStatus
                               ))
                              OR (wtar.actor_type = @ShowOwnActorTypeUser
                                  AND wtar.user_id = @ShowOwnUserId)
                          )";
        }

        /// <summary>
        /// Adds all parameters required by <see cref="BuildShowOwnPredicate"/>.
        /// </summary>
        public static void AddShowOwnParameters(
            DynamicParameters parameters,
            int orgId,
            int moduleId,
            int currentUserId)
        {
            parameters.Add("ShowOwnUserId", currentUserId);
            parameters.Add("ShowOwnOrgId", orgId);
            parameters.Add("ShowOwnModuleId", moduleId);
            // Status 1 is used as the active marker for every table the predicate joins.
            parameters.Add("ShowOwnStatus", 1);
            // Matches the serialized form "UserId":42, so with 42 the pattern is %"UserId":42,%
            // and will not match 420; an id that is the last property before a closing brace is
            // not matched.
            parameters.Add("ShowOwnActionPattern", "%\"UserId\":" + currentUserId + ",%");
            // Deliberately loose (42 also matches 142); it is only a prefilter and the JSON_TABLE
            // check decides.
            parameters.Add("ShowOwnChecksPattern", "%" + currentUserId + "%");
            parameters.Add("ShowOwnActorTypeRole", 1);
            parameters.Add("ShowOwnActorTypeUser", 2);
        }

        /// <summary>
        /// Returns true if the user should be restricted to show-own-only records.
        /// Reads ShowAllRecords role IDs from org preferences for the given orgId + moduleId.
        /// Returns false if the module has no ShowAllRecords configuration.
        /// </summary>
        public static bool ShouldApplyShowOwnFilter(
            MySqlConnection conn, int orgId, int currentUserId, int mimetoModuleId)
        {
            // Preferences may be null; GetShowAllRoleIds then receives null and reports no
            // configuration.
            var pref = new OrganisationRepo(conn)
                .GetOrganisationPreferencesByOrgId(orgId);

            var showAllRoleIds = GetShowAllRoleIds(pref?.PageFlags, mimetoModuleId);
            if (showAllRoleIds == null)
                return false; // no config → everyone sees everything

            var userRoleIds = new UsersRepo(conn)
                .GetMimetoRoleIdsByUserIdOrgId(currentUserId, orgId);

            // An empty ShowAllRecords list means the module is configured but no role is exempt,
            // so every user is filtered.
            var userHasShowAll = showAllRoleIds.Any()
                && userRoleIds.Any(r => showAllRoleIds.Contains(r));

            return !userHasShowAll; // show-all role → no filter
        }

        /// <summary>
        /// Returns the ShowAllRecords MIMETO role IDs configured for a given module
        /// from the org preferences PageFlags JSON. Returns null if not configured.
        /// </summary>
        public static List<int> GetShowAllRoleIds(string pageFlags, int mimetoModuleId)
        {
            if (string.IsNullOrWhiteSpace(pageFlags))
                return null;

            var entries = JArray.Parse(pageFlags);
            foreach (var entry in entries)
            {
                // PageFlags entries may be stored either as objects or as JSON strings holding an
                // object, so strings are parsed again.
                var obj = entry.Type == JTokenType.String
                    ? JObject.Parse(entry.Value<string>())
                    : (JObject)entry;

                var entryModuleId = obj.Value<int?>("mimetoModuleId");
                // The first entry matching the module that has a ShowAllRecords key wins; later
                // duplicates are ignored.
                if (entryModuleId != mimetoModuleId || !obj.ContainsKey("ShowAllRecords"))
                    continue;

                var showAllArr = obj["ShowAllRecords"] as JArray;
                // A ShowAllRecords value that is not an array yields an empty list, which filters
                // everyone rather than returning null.
                return showAllArr?.Select(x => x.Value<int>()).ToList()
                       ?? new List<int>();
            }

            return null; // ShowAllRecords not configured
        }
    }
}

/*
 * Builds SQL fragments, each starting with AND, that restrict module rows for the user bound to
 * @UserId. The caller supplies SQL text for the module type column and the module id, and may
 * override the status and organisation expressions. These pieces are spliced in as SQL text rather
 * than bound as parameters, so callers pass column names or expressions. @UserId is fixed in the
 * text and must be bound by the caller. The two clauses are independent and can be appended to the
 * same WHERE.
 */
namespace IncidentReporter.DAL.Helpers
{
    /// <summary>
    /// Shared SQL snippets for user data access filters.
    /// </summary>
    public static class UserAccessSqlHelper
    {
        /// <summary>
        /// The clause passes when an active association exists for the module type and module whose
        /// site_id is either -1 or a site listed for the user in incident_sites. A site_id of -1
        /// matches regardless of the user's sites.
        /// </summary>
        public static string BuildSiteAssociationExistsClause(
            string moduleTypeColumn,
            string moduleIdSql,
            string statusParameter = "@Status",
            string organisationExpression = "@OrgId")
        {
            return $@"
                    AND EXISTS (
                        SELECT 1
                        FROM site_module_association sma_user
                        WHERE sma_user.module_type_id = {moduleTypeColumn}
                            AND sma_user.module_id = {moduleIdSql}
                            AND sma_user.organisation_id = {organisationExpression}
                            AND sma_user.status = {statusParameter}
                            AND (
                                sma_user.site_id = -1
                                OR sma_user.site_id IN (
                                    SELECT ius.incident_location_id
                                    FROM incident_sites ius
                                    WHERE ius.user_id = @UserId
                                )
                                )
                    )";
        }

        /// <summary>
        /// Filters modules by selected module types without falling through to site scope.
        /// Users without a type selection remain subject to the separate site association rule.
        /// </summary>
        public static string BuildModuleTypeAccessClause(
            string moduleTypeColumn,
            string moduleIdSql,
            string statusParameter = "@Status",
            string organisationExpression = "@OrgId")
        {
            // If the user has any active mapping with a non-zero type for the module, the row's
            // type must be one of those types. Otherwise the row passes only when a mapping with
            // type 0 exists. With mappings {0, 4} only type 4 passes; with {0} alone any type
            // passes. A user with no active mapping fails this clause.
            return $@"
                    AND (
                        (
                            EXISTS (
                                SELECT 1 FROM user_module_type_mapping umtm
                                WHERE umtm.user_id = @UserId
                                    AND umtm.organisation_id = {organisationExpression}
                                  AND umtm.module_id = {moduleIdSql}
                                    AND umtm.status = {statusParameter}
                                  AND umtm.module_type_id <> 0
                            )
                            AND {moduleTypeColumn} IN (
                                SELECT umtm.module_type_id
                                FROM user_module_type_mapping umtm
                                WHERE umtm.user_id = @UserId
                                    AND umtm.organisation_id = {organisationExpression}
                                  AND umtm.module_id = {moduleIdSql}
                                    AND umtm.status = {statusParameter}
                                  AND umtm.module_type_id <> 0
                            )
                        )
                        OR
                        (
                            NOT EXISTS (
                                SELECT 1 FROM user_module_type_mapping umtm
                                WHERE umtm.user_id = @UserId
                                    AND umtm.organisation_id = {organisationExpression}
                                  AND umtm.module_id = {moduleIdSql}
                                    AND umtm.status = {statusParameter}
                                  AND umtm.module_type_id <> 0
                            )
                            AND EXISTS (
                                SELECT 1 FROM user_module_type_mapping umtm
                                WHERE umtm.user_id = @UserId
                                    AND umtm.organisation_id = {organisationExpression}
                                  AND umtm.module_id = {moduleIdSql}
                                    AND umtm.status = {statusParameter}
                                  AND umtm.module_type_id = 0
                            )
                        )
                    )";
        }
    }
}

/*
 * Decides which module types or categories a user may see, by reading per-user module-type
 * mappings, site-to-module associations and configured categories from MySQL through Dapper.
 * ResolveAccessibleModuleTypeIds is the central path: it loads the user's mappings grouped by
 * module, then returns an explicit id list, an empty list, null, or falls back to ids derived from
 * the sites the user can reach. Site scoping throughout treats a site_id of -1 as matching every
 * site. Most queries run on the shared _conn, and several wrap their work in an
 * OpenConnection/CloseConnection pair.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using BCrypt.Net;
using Dapper;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;

namespace IncidentReporter.DAL.Repositories
{
    public sealed partial class UsersRepo : BaseRepo
    {
        /// <summary>
        /// Active risk-assessment types for the organisation, joined to site_module_association
        /// rows for this module; the SQL expects ModuleId, ActiveStatus, OrganisationId,
        /// HasSiteFilter and SiteIds to be bound from the arguments passed to the shared helper.
        /// </summary>
        public List<UserModuleTypeCategoryDto> GetHiraTypes(int organisationId, UserModuleTypeFilterDto filter, int moduleId)
        {
            return ExecuteUserModuleTypeQuery(@"
        SELECT DISTINCT
               t.id   AS Id,
               t.name AS Name
        FROM risk_assessment_types t
        LEFT JOIN site_module_association sma
               ON sma.module_id = @ModuleId
               AND sma.module_type_id = t.id
              AND sma.status = @ActiveStatus
               AND sma.organisation_id = @OrganisationId
        WHERE t.organisation_id = @OrganisationId
          AND t.status          = @ActiveStatus
          AND (sma.site_id = -1 OR (@HasSiteFilter = 0 OR sma.site_id IN @SiteIds))
        ORDER BY t.name ASC;",
                organisationId,
                filter,
                moduleId);
        }

        /// <summary>
        /// Same shape as GetHiraTypes but over health_type; here a join row with a NULL status is
        /// also accepted alongside active ones.
        /// </summary>
        public List<UserModuleTypeCategoryDto> GetHealthRecordTypes(int organisationId, UserModuleTypeFilterDto filter, int moduleId)
        {
            return ExecuteUserModuleTypeQuery(@"
        SELECT DISTINCT
               h.id               AS Id,
               h.health_type_name AS Name
        FROM health_type h
        LEFT JOIN site_module_association sma
               ON sma.module_id = @ModuleId
               AND sma.module_type_id = h.id
              AND (sma.status = @ActiveStatus OR sma.status IS NULL)
               AND sma.organisation_id = @OrganisationId
        WHERE h.organisation_id = @OrganisationId
          AND h.status          = @ActiveStatus
          AND (sma.site_id = -1 OR (@HasSiteFilter = 0 OR sma.site_id IN @SiteIds))
        ORDER BY h.health_type_name ASC;",
                organisationId,
                filter,
                moduleId);
        }

        /// <summary>
        /// Same pattern for safety kaizen categories, again accepting association rows whose status
        /// is active or NULL.
        /// </summary>
        public List<UserModuleTypeCategoryDto> GetKaizenCategories(int organisationId, UserModuleTypeFilterDto filter, int moduleId)
        {
            return ExecuteUserModuleTypeQuery(@"
        SELECT DISTINCT
               c.id            AS Id,
               c.category_name AS Name
        FROM safety_kaizen_categories c
        LEFT JOIN site_module_association sma
               ON sma.module_id = @ModuleId
               AND sma.module_type_id = c.id
              AND (sma.status = @ActiveStatus OR sma.status IS NULL)
               AND sma.organisation_id = @OrganisationId
        WHERE c.organisation_id = @OrganisationId
          AND c.status          = @ActiveStatus
          AND (sma.site_id = -1 OR (@HasSiteFilter = 0 OR sma.site_id IN @SiteIds))
        ORDER BY c.category_name ASC;",
                organisationId,
                filter,
                moduleId);
        }
        /// <summary>
        /// Returns configured categories for several modules at once, each row tagged with its
        /// ModuleId and ordered by module, then name.
        /// </summary>
        public List<UserModuleConfiguredCategoryDto> GetConfiguredUserModuleTypeCategories(
    int organisationId,
    UserModuleTypeFilterDto filter,
    List<int> moduleIds)
        {
            // A null or empty module list short-circuits to an empty result without touching the
            // database.
            if (moduleIds == null || moduleIds.Count == 0)
                return new List<UserModuleConfiguredCategoryDto>();

            // Duplicates in the input are dropped before they are expanded into the IN list.
            var distinctModuleIds = moduleIds.Distinct().ToList();

            var siteIds = filter?.SiteIds;
            var hasSiteFilter = siteIds != null && siteIds.Count > 0;

            // With no site filter the IN list still gets a single placeholder value; its content
            // is irrelevant because HasSiteFilter = 0 makes the OR true. Example: filter null
            // gives hasSiteFilter false and siteIds {0}, so every active category of the listed
            // modules is returned.
            if (!hasSiteFilter)
            {
                siteIds = new List<int> { 0 };
            }

            // With a site filter, a category qualifies only if it has an active site row that is
            // either -1 or one of the requested sites.
            const string sql = @"
                    SELECT DISTINCT
                           cc.module_id AS ModuleId,
                           cc.id        AS Id,
                           cc.name      AS Name
                    FROM category_configurations cc
                    WHERE cc.organisation_id = @OrganisationId
                      AND cc.module_id IN @ModuleIds
                      AND cc.status = @ActiveStatus
                      AND (
                          @HasSiteFilter = 0
                          OR EXISTS (
                              SELECT 1
                              FROM category_configurations_sites ccs
                              WHERE ccs.category_id = cc.id
                                AND ccs.status = @ActiveStatus
                                AND (ccs.site_id = -1 OR ccs.site_id IN @SiteIds)
                          )
                      )
                    ORDER BY cc.module_id ASC, cc.name ASC;";

            // The flag from OpenConnection is handed to CloseConnection in the finally block, so
            // the close step runs whether the query returns or throws.
            var shouldClose = OpenConnection();
            try
            {
                return _conn.Query<UserModuleConfiguredCategoryDto>(
                    sql,
                    new
                    {
                        OrganisationId = organisationId,
                        ModuleIds = distinctModuleIds,
                        ActiveStatus = (int)RecordStatus.Active,
                        HasSiteFilter = hasSiteFilter ? 1 : 0,
                        SiteIds = siteIds
                    }).ToList();
            }
            finally
            {
                CloseConnection(shouldClose);
            }
        }

        /// <summary>
        /// Ids of module types mapped to this user under the given role, where both is_active and
        /// status equal 1; it runs directly on _conn with no open/close pair.
        /// </summary>
        public async Task<List<int>> GetUserModuleMappingsAsync(int orgId, int userId, int mimetoRoleId)
        {
            const string sql = @"
                          SELECT module_type_id
                          FROM user_module_type_mapping
                          WHERE organisation_id = @OrgId
                            AND user_id         = @UserId
                            AND mimeto_role_id     = @MimetoRoleId
                            AND is_active       = @ActiveStatus
                            AND status          = @ActiveStatus;";

            var result = await _conn.QueryAsync<int>(sql, new { OrgId = orgId, UserId = userId, MimetoRoleId = mimetoRoleId, ActiveStatus = 1 })
                                     .ConfigureAwait(false);
            return result.ToList();
        }

        /// <summary>
        /// Counts every mapping row for the user and role regardless of status, so an inactive-only
        /// mapping still yields true.
        /// </summary>
        public async Task<bool> UserHasAnyModuleMappings(int orgId, int userId, int mimetoRoleId)
        {
            const string sql = @"
                           SELECT COUNT(*) 
                           FROM user_module_type_mapping
                           WHERE organisation_id = @OrgId
                             AND user_id         = @UserId
                             AND mimeto_role_id     = @MimetoRoleId;";

            var count = await _conn.ExecuteScalarAsync<int>(sql, new { OrgId = orgId, UserId = userId, MimetoRoleId = mimetoRoleId })
                                    .ConfigureAwait(false);

            return count > 0;
        }
        /// <summary>
        /// Returns the preferences column of the organisation's row, or null when there is no row;
        /// ExecuteScalar reads only the first column of the first row.
        /// </summary>
        public string GetOrganisationPreferencesJson(int orgId)
        {
            const string sql = @"
            SELECT preferences
            FROM organisation_preferences
            WHERE org_id = @OrgId;";

            var shouldClose = OpenConnection();
            try
            {
                return _conn.ExecuteScalar<string>(sql, new { OrgId = orgId });
            }
            finally
            {
                CloseConnection(shouldClose);
            }
        }

        /// <summary>
        /// Builds a generic id/name lookup over a caller-named table. Table and column names are
        /// spliced into the SQL text, so each is checked by IsSafeSqlIdentifier first; any failure
        /// returns an empty list, and orgCol may be null or empty to skip the organisation clause.
        /// </summary>
        public List<SiteModuleTypeCategoryDto> GetCategoriesForModule(int orgId, string table, string idCol, string nameCol, string orgCol, List<int> filterIds)
        {
            if (!IsSafeSqlIdentifier(table) || !IsSafeSqlIdentifier(idCol) || !IsSafeSqlIdentifier(nameCol)
                || (!string.IsNullOrEmpty(orgCol) && !IsSafeSqlIdentifier(orgCol)))
            {
                return new List<SiteModuleTypeCategoryDto>();
            }

            var shouldClose = OpenConnection();
            try
            {
                string orgFilter = "";
                object queryParams;

                // Ids is added to the parameter object only when filterIds is non-null, matching
                // the IN @Ids clause appended below.
                if (!string.IsNullOrEmpty(orgCol))
                {
                    orgFilter = $" AND {orgCol} = @OrgId";
                    queryParams = filterIds == null
                        ? (object)new { OrgId = orgId, ActiveStatus = (int)RecordStatus.Active }
                        : new { OrgId = orgId, ActiveStatus = (int)RecordStatus.Active, Ids = filterIds };
                }
                else
                {
                    queryParams = filterIds == null
                        ? (object)new { ActiveStatus = (int)RecordStatus.Active }
                        : new { ActiveStatus = (int)RecordStatus.Active, Ids = filterIds };
                }

                // Example: table health_type, idCol id, nameCol health_type_name, orgCol
                // organisation_id and filterIds [4,7] give "SELECT id AS Id, health_type_name AS
                // Name FROM health_type WHERE status = @ActiveStatus AND organisation_id = @OrgId
                // AND id IN @Ids ORDER BY health_type_name ASC;".
                string sql = $@"
                    SELECT {idCol} AS Id,
                    {nameCol} AS Name
                    FROM {table}
                    WHERE status = @ActiveStatus
                    {orgFilter}";

                // A null filterIds means no id restriction, returning every active row.
                if (filterIds == null)
                {
                    sql += $" ORDER BY {nameCol} ASC;";
                    return _conn.Query<SiteModuleTypeCategoryDto>(sql, queryParams).ToList();
                }
                else
                {
                    // An empty, non-null filterIds means "none of them", so an empty list is
                    // returned without running the query.
                    if (filterIds.Count == 0) return new List<SiteModuleTypeCategoryDto>();

                    sql += $" AND {idCol} IN @Ids ORDER BY {nameCol} ASC;";
                    return _conn.Query<SiteModuleTypeCategoryDto>(sql, queryParams).ToList();
                }
            }
            finally
            {
                CloseConnection(shouldClose);
            }
        }

        /// <summary>
        /// Accepts only non-empty names made of ASCII letters, digits, underscore, dot and
        /// backtick; anything with spaces, quotes, semicolons or parentheses fails.
        /// </summary>
        private static bool IsSafeSqlIdentifier(string name)
        {
            return !string.IsNullOrEmpty(name) && Regex.IsMatch(name, @"^[A-Za-z0-9_.`]+$");
        }

        /// <summary>
        /// Groups the user's mapping rows for one role by module_id. A module gets an entry as soon
        /// as any row exists, whatever its status, with HasAnyMapping set; only rows with status 1
        /// add their module_type_id to ActiveTypeIds. Example: rows (5,3,1), (5,8,0), (6,2,0) give
        /// module 5 with [3] and module 6 with an empty list.
        /// </summary>
        public Dictionary<int, SiteModuleMappingResult> GetUserModuleTypeMappingsByUserIdOrgId(int userId, int orgId, int mimetoRoleId)
        {
            var result = new Dictionary<int, SiteModuleMappingResult>();
            const string sql = @"
        SELECT module_id, module_type_id, status
        FROM user_module_type_mapping
        WHERE organisation_id = @OrgId
          AND user_id = @UserId
          AND mimeto_role_id = @MimetoRoleId;
    ";
            var rows = _conn.Query(sql, new { OrgId = orgId, UserId = userId, MimetoRoleId = mimetoRoleId });

            foreach (var row in rows)
            {
                int moduleId = (int)row.module_id;
                int module_type_id = (int)row.module_type_id;
                int st = Convert.ToInt32(row.status);

                if (!result.TryGetValue(moduleId, out var info))
                {
                    info = new SiteModuleMappingResult
                    {
                        HasAnyMapping = true
                    };
                    result[moduleId] = info;
                }

                if (st == 1)
                {
                    info.ActiveTypeIds.Add(module_type_id);
                }
            }

            return result;
        }

        /// <summary>
        /// Same grouping as the overload above but across all roles for the user; this is the
        /// version ResolveAccessibleModuleTypeIds uses.
        /// </summary>
        public Dictionary<int, SiteModuleMappingResult> GetUserModuleTypeMappingsByUserIdOrgId(int userId, int orgId)
        {
            var result = new Dictionary<int, SiteModuleMappingResult>();

            const string sql = @"
        SELECT module_id, module_type_id, status
        FROM user_module_type_mapping
        WHERE organisation_id = @OrgId
          AND user_id = @UserId;";

            var rows = _conn.Query(sql, new { OrgId = orgId, UserId = userId });

            foreach (var row in rows)
            {
                int moduleId = (int)row.module_id;
                int module_type_id = (int)row.module_type_id;
                int st = Convert.ToInt32(row.status);

                if (!result.TryGetValue(moduleId, out var info))
                {
                    info = new SiteModuleMappingResult
                    {
                        HasAnyMapping = true
                    };
                    result[moduleId] = info;
                }

                if (st == 1)
                {
                    info.ActiveTypeIds.Add(module_type_id);
                }
            }

            return result;
        }
        /// <summary>
        /// Result meanings: a list of type ids, an empty list for no access, or null when the user
        /// is mapped with type 0 on a module without site-type association (Assets or Library).
        /// </summary>
        public List<int> ResolveAccessibleModuleTypeIds(int userId, int orgId, int moduleId, bool isV2Module = false)
        {
            var userMappings = GetUserModuleTypeMappingsByUserIdOrgId(userId, orgId);
            bool userHasAnyModuleMapping = HasAnyMappingAcrossAnyModule(userMappings);
            var moduleMappingInfo = GetModuleMappingInfo(userMappings, moduleId);

            bool hasMappingForThisModule = moduleMappingInfo != null && moduleMappingInfo.HasAnyMapping;
            var mappedTypeIdsForThisModule = moduleMappingInfo?.ActiveTypeIds;


            // No mapping for this module: a user with no mappings anywhere falls back to
            // site-scoped ids, while a user mapped only in other modules gets nothing. Example:
            // mappings only in module 5 and a request for module 7 return an empty list.
            if (!hasMappingForThisModule)
            {
                if (!userHasAnyModuleMapping)
                {

                    if (isV2Module)
                    {
                        return GetV2SiteScopedModuleTypeIdsForUser(userId, orgId, moduleId);
                    }

                    return GetSiteScopedModuleTypeIdsForUser(userId, orgId, moduleId);
                }
                return new List<int>();
            }

            // The module is mapped but no row is active, so no types are accessible.
            if (mappedTypeIdsForThisModule == null || mappedTypeIdsForThisModule.Count == 0)
            {
                return new List<int>();
            }

            // A type id of 0 among the active mappings switches from the explicit list to the
            // site-derived lookup, or to null for Assets and Library.
            if (mappedTypeIdsForThisModule.Contains(0))
            {
                if (IsModuleWithoutSiteTypeAssociation(moduleId))
                {
                    return null;
                }

                if (isV2Module)
                {
                    return GetV2SiteScopedModuleTypeIdsForUser(userId, orgId, moduleId);
                }

                return GetSiteScopedModuleTypeIdsForUser(userId, orgId, moduleId);
            }

            // Explicit mappings are returned de-duplicated; active ids [3,3,9] become [3,9].
            return mappedTypeIdsForThisModule.Distinct().ToList();
        }

        private static bool HasAnyMappingAcrossAnyModule(
            Dictionary<int, SiteModuleMappingResult> userMappings)
        {
            if (userMappings == null || userMappings.Values == null)
            {
                return false;
            }

            // Null entries are skipped; true if at least one module has any mapping row.
            return userMappings.Values.Any(x => x != null && x.HasAnyMapping);
        }

        /// <summary>
        /// Returns a fresh SiteModuleMappingResult rather than null when the module has no entry,
        /// so callers can read its fields directly.
        /// </summary>
        private static SiteModuleMappingResult GetModuleMappingInfo(
            Dictionary<int, SiteModuleMappingResult> userMappings,
            int moduleId)
        {
            if (userMappings != null && userMappings.ContainsKey(moduleId))
            {
                return userMappings[moduleId];
            }

            return new SiteModuleMappingResult();
        }

        /// <summary>
        /// Type ids linked through site_module_association to any site the user can access, or to
        /// site -1. An empty or null site list returns an empty list before querying.
        /// </summary>
        private List<int> GetSiteScopedModuleTypeIdsForUser(int userId, int orgId, int moduleId)
        {
            // IncidentsRepo is built over the same _conn, so the site lookup shares this
            // repository's connection.
            var incidentRepo = new IncidentsRepo(_conn);
            var accessibleSiteIds =
                incidentRepo.GetUserAccessibleSites(orgId, userId);

            if (accessibleSiteIds == null || accessibleSiteIds.Count == 0)
            {
                return new List<int>();
            }

            // module_type_id > 0 excludes 0 entries, so this path never yields 0 itself.
            const string sql = @"
                SELECT DISTINCT sma.module_type_id
                FROM site_module_association sma
                WHERE sma.organisation_id = @OrgId
                  AND sma.module_id = @ModuleId
                  AND sma.status = @ActiveStatus
                  AND (sma.site_id = -1 OR sma.site_id IN @SiteIds)
                  AND sma.module_type_id > 0;";

            var result = _conn.Query<int>(sql, new
            {
                OrgId = orgId,
                ModuleId = moduleId,
                ActiveStatus = (int)RecordStatus.Active,
                SiteIds = accessibleSiteIds
            });

            return result.Distinct().ToList();
        }
        /// <summary>
        /// V2 counterpart that reads active categories from category_configurations and their
        /// active site rows instead of site_module_association, returning category ids.
        /// </summary>
        private List<int> GetV2SiteScopedModuleTypeIdsForUser(int userId, int orgId, int moduleId)
        {
            var incidentRepo = new IncidentsRepo(_conn);

            var accessibleSiteIds =
                incidentRepo.GetUserAccessibleSites(orgId, userId);

            if (accessibleSiteIds == null || accessibleSiteIds.Count == 0)
            {
                return new List<int>();
            }

            const string sql = @"
                SELECT DISTINCT ccs.category_id
                FROM category_configurations_sites ccs
                INNER JOIN category_configurations cc
                    ON ccs.category_id = cc.id
                WHERE cc.organisation_id = @OrgId
                  AND cc.module_id = @ModuleId
                  AND cc.status = @ActiveStatus
                  AND ccs.status = @ActiveStatus
                  AND (
                      ccs.site_id = -1
                      OR ccs.site_id IN @SiteIds
                  );";

            var result = _conn.Query<int>(sql, new
            {
                OrgId = orgId,
                ModuleId = moduleId,
                ActiveStatus = (int)RecordStatus.Active,
                SiteIds = accessibleSiteIds
            });

            return result.Distinct().ToList();
        }
        /// <summary>
        /// Looks up the Assets and Library module ids by name on every call and checks whether
        /// moduleId equals either one.
        /// </summary>
        private bool IsModuleWithoutSiteTypeAssociation(int moduleId)
        {
            var taltetorRepo = new TaltetorRepo(_conn);

            int assetsModuleId = taltetorRepo.GetMimetoModuleIdByModuleName("Assets");
            int libraryModuleId = taltetorRepo.GetMimetoModuleIdByModuleName("Library");

            return moduleId == assetsModuleId || moduleId == libraryModuleId;
        }
    }
}

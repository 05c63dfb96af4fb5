/*
 * Reads and writes a skills catalogue, per-organisation skill levels and per-user skill
 * assignments in MySQL through Dapper, with every query scoped to one organisation id. Reusable
 * SQL fragments (column maps, a module-id subquery, site, category, search and sort clauses) are
 * concatenated into the statements, so each query must supply every @parameter its fragments
 * reference. Multi-step writes open the connection, begin a transaction, run their statements on
 * _conn with that transaction, and then commit or roll back before closing. The matrix save reads
 * the stored cells under row locks, diffs each requested cell against them, and writes the cell
 * and a history row only for real changes.
 */
using Dapper;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// Skills module base access: the skill catalogue plus per-organisation skill levels.
    /// "Accessible sites" = the caller's own incident_sites restricted to the
    /// org's live locations.
    /// </summary>
    public class SkillsRepo : BaseRepo
    {
        /// <summary>
        /// Both constructors only hand their argument to BaseRepo; the _conn, ExecuteQueryAsync,
        /// OpenConnection and CloseConnection members used below come from there.
        /// </summary>
        public SkillsRepo(MySqlConnection conn) : base(conn) { }
        public SkillsRepo(string connectionString) : base(connectionString) { }

        #region Column maps

        /// <summary>
        /// Aliases each snake_case column to the PascalCase property name so Dapper can map rows
        /// onto SkillDbo. The names are unqualified, so this list only fits queries where the
        /// skills table is the sole source of these column names.
        /// </summary>
        private const string SkillColumns = @"
            id AS Id,
            organisation_id AS OrganisationId,
            name AS Name,
            short_code AS ShortCode,
            category AS Category,
            description AS Description,
            created_on AS CreatedOn,
            modified_on AS ModifiedOn,
            created_by AS CreatedBy,
            modified_by AS ModifiedBy,
            status AS Status";

        // `rank` is a MySQL 8 reserved word, hence the backticks.
        private const string LevelColumns = @"
            id AS Id,
            organisation_id AS OrganisationId,
            name AS Name,
            `rank` AS Rank,
            description AS Description,
            color AS Color,
            created_on AS CreatedOn,
            modified_on AS ModifiedOn,
            created_by AS CreatedBy,
            modified_by AS ModifiedBy,
            status AS Status";

        /// <summary>
        /// Ready-made SELECT heads for queries that need only the mapped columns of one table.
        /// </summary>
        private const string SkillSelect = @"SELECT " + SkillColumns;
        private const string LevelSelect = @"SELECT " + LevelColumns;

        private const string SkillsModuleIdSql =
            @"(SELECT am.id FROM mimeto_modules am WHERE am.name = @SkillsModule AND am.status = @Status LIMIT 1)";
        private const string SkillsAtSitesFilter =
            @"
                  AND (@FilterSites = 0
                       OR EXISTS (SELECT 1
                                  FROM site_module_association smf
                                  WHERE smf.organisation_id = @OrgId
                                    AND smf.module_id = " + SkillsModuleIdSql + @"
                                    AND smf.module_type_id = skills.id
                                    AND smf.status = @Status
                                    AND (smf.site_id = -1 OR smf.site_id IN @SiteIds)))";
        // Alias-aware twin of SkillsAtSitesFilter for queries that name the skills table `s`.
        private const string SkillAliasSAtSitesFilter =
            @"
                  AND (@FilterSites = 0
                       OR EXISTS (SELECT 1
                                  FROM site_module_association smf
                                  WHERE smf.organisation_id = @OrgId
                                    AND smf.module_id = " + SkillsModuleIdSql + @"
                                    AND smf.module_type_id = s.id
                                    AND smf.status = @Status
                                    AND (smf.site_id = -1 OR smf.site_id IN @SiteIds)))";
        // Category facet, applied on top of the site scope; the '' sentinel matches a
        // missing category. When off, every caller-visible skill matches.
        private const string SkillsCategoryFilter =
            @"
                  AND (@FilterCategories = 0
                       OR COALESCE(skills.category, '') IN @Categories)";
        // Each SortKey branch matches only its own key, so no string is ever interpolated
        // into the SQL; the 'default' branches give category, name, and skills.id keeps
        // the order deterministic.
        private const string SkillsListOrderBy =
            @"
                ORDER BY
                  CASE WHEN @SortKey = 'name' AND @SortAscending = 1
                       THEN skills.name END ASC,
                  CASE WHEN @SortKey = 'name' AND @SortAscending = 0
                       THEN skills.name END DESC,
                  CASE WHEN @SortKey = 'shortcode' AND @SortAscending = 1
                       THEN skills.short_code END ASC,
                  CASE WHEN @SortKey = 'shortcode' AND @SortAscending = 0
                       THEN skills.short_code END DESC,
                  CASE WHEN @SortKey = 'category' AND @SortAscending = 1
                       THEN skills.category END ASC,
                  CASE WHEN @SortKey = 'category' AND @SortAscending = 0
                       THEN skills.category END DESC,
                  CASE WHEN @SortKey = 'createdon' AND @SortAscending = 1
                       THEN skills.created_on END ASC,
                  CASE WHEN @SortKey = 'createdon' AND @SortAscending = 0
                       THEN skills.created_on END DESC,
                  CASE WHEN @SortKey = 'modifiedon' AND @SortAscending = 1
                       THEN skills.modified_on END ASC,
                  CASE WHEN @SortKey = 'modifiedon' AND @SortAscending = 0
                       THEN skills.modified_on END DESC,
                  CASE WHEN @SortKey = 'default' THEN skills.category END ASC,
                  CASE WHEN @SortKey = 'default' THEN skills.name END ASC,
                  skills.id ASC";

        // Seeded on first use of the levels API per organisation.
        private const string DefaultLevelBeginner = "Beginner";
        /// <summary>
        /// Paired with Beginner as the names of ranks 2 and 3 in the default seed.
        /// </summary>
        private const string DefaultLevelIntermediate = "Intermediate";
        private const string DefaultLevelAdvanced = "Advanced";

        private static readonly string CallerSeesSkill = UserAccessSqlHelper.BuildSiteAssociationExistsClause(
            "skills.id", SkillsModuleIdSql, "@Status", "@OrgId");
        /// <summary>
        /// Same clause for queries that alias the skills table as s.
        /// </summary>
        private static readonly string CallerSeesSkillAliasS = UserAccessSqlHelper.BuildSiteAssociationExistsClause(
            "s.id", SkillsModuleIdSql, "@Status", "@OrgId");

        // Free-text search over the skill fields, the dates as rendered in the org's zone and
        // the names of linked sites the caller can access; "all sites" links match when
        // @MatchAllSites is set.
        private static readonly string SkillsSearchFilter = @"
                  AND (@Search IS NULL
                       OR skills.name LIKE @Search
                       OR skills.short_code LIKE @Search
                       OR skills.category LIKE @Search
                       OR skills.description LIKE @Search
                       OR " + DateTextLike("skills.created_on") + @"
                       OR " + DateTextLike("skills.modified_on") + @"
                       OR EXISTS (SELECT 1
                                  FROM site_module_association sms
                                  INNER JOIN incident_locations il ON il.id = sms.site_id
                                  INNER JOIN incident_sites ics
                                      ON ics.incident_location_id = il.id
                                     AND ics.user_id = @UserId
                                  WHERE sms.organisation_id = @OrgId
                                    AND sms.module_id = " + SkillsModuleIdSql + @"
                                    AND sms.module_type_id = skills.id
                                    AND sms.status = @Status
                                    AND il.organisation_id = @OrgId
                                    AND il.status = @Status
                                    AND il.is_active = @Status
                                    AND il.location_name LIKE @Search)
                       OR (@MatchAllSites = 1
                           AND EXISTS (SELECT 1
                                       FROM site_module_association sma
                                       WHERE sma.organisation_id = @OrgId
                                         AND sma.module_id = " + SkillsModuleIdSql + @"
                                         AND sma.module_type_id = skills.id
                                         AND sma.status = @Status
                                         AND sma.site_id = -1)))";

        // Returns a contains-pattern for LIKE (or null to disable the search).
        internal static string LikePattern(string text)
        {
            // Null, empty or whitespace-only input returns null, which turns every "@Search IS
            // NULL OR ..." clause into a no-op.
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            // Escape LIKE wildcards/backslash so typed text matches literally.
            var escaped = text.Trim().Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");
            // Example: "50%_off" is trimmed, escaped to 50\%\_off and wrapped to %50\%\_off%.
            // Backslashes are doubled first; otherwise the backslashes added for % and _ would be
            // doubled again. MySQL's default LIKE escape character is the backslash, so the
            // escaped characters then match literally.
            return "%" + escaped + "%";
        }

        // Matches against the datetime rendered in the org's local zone via @OrgTimezoneOffset.
        private static string DateTextLike(string column)
        {
            // CONVERT_TZ reads the stored value as UTC (+00:00) and shifts it by
            // @OrgTimezoneOffset. DATE_FORMAT then renders day, abbreviated month name, four-digit
            // year and a 12-hour time with AM/PM, so users can search dates in the text they see.
            // An offset MySQL cannot parse makes CONVERT_TZ return NULL, and the LIKE then never
            // matches.
            return "DATE_FORMAT(CONVERT_TZ(" + column + ", '+00:00', @OrgTimezoneOffset), '%d-%b-%Y %r') LIKE @Search";
        }

        #endregion

        /// <summary>
        /// Returns null when no active mimeto_modules row has the given name; LIMIT 1 picks one row
        /// if several share the name.
        /// </summary>
        public async Task<int?> GetMimetoModuleIdByNameAsync(string moduleName) =>
            await ExecuteQueryAsync(conn => conn.QueryFirstOrDefaultAsync<int?>(@"
                SELECT id
                FROM mimeto_modules
                WHERE name = @ModuleName
                  AND status = @Status
                LIMIT 1;", new
            {
                ModuleName = moduleName,
                Status = (int)RecordStatus.Active
            })).ConfigureAwait(false);

        /// <summary>
        /// True when the user has at least one user_organisation row in the org whose role_id
        /// equals AdminRole and whose status and is_active both equal 1.
        /// </summary>
        public async Task<bool> IsOrgAdminAsync(int userId, int orgId)
        {
            var count = await ExecuteQueryAsync(conn => conn.ExecuteScalarAsync<int>(@"
                SELECT COUNT(*)
                FROM user_organisation
                WHERE user_id = @UserId
                  AND organisation_id = @OrgId
                  AND role_id = @AdminRole
                  AND status = @Status
                  AND is_active = @Status;", new
            {
                UserId = userId,
                OrgId = orgId,
                AdminRole = 2,
                Status = 1
            })).ConfigureAwait(false);

            return count > 0;
        }

        #region Skill catalogue

        /// <summary>
        /// Unscoped catalogue read: active skills of the org with no caller-visibility or site
        /// check. Search looks only at name and category, and rows are ordered by category and then
        /// name.
        /// </summary>
        public async Task<List<SkillDbo>> GetSkillsAsync(int orgId, string searchText = null)
        {
            var search = LikePattern(searchText);
            var skills = await ExecuteQueryAsync(conn => conn.QueryAsync<SkillDbo>(SkillSelect + @"
                FROM skills
                WHERE organisation_id = @OrgId
                  AND status = @Status
                  AND (@Search IS NULL OR name LIKE @Search OR category LIKE @Search)
                ORDER BY category, name;", new
            {
                OrgId = orgId,
                Status = (int)RecordStatus.Active,
                Search = search
            })).ConfigureAwait(false);

            return skills.ToList();
        }

        /// <summary>
        /// Returns null when the id is unknown, belongs to another org or is soft-deleted. No
        /// visibility check is made, unlike GetVisibleSkillByIdAsync.
        /// </summary>
        public async Task<SkillDbo> GetSkillByIdAsync(int orgId, int skillId) =>
            await ExecuteQueryAsync(conn => conn.QueryFirstOrDefaultAsync<SkillDbo>(SkillSelect + @"
                FROM skills
                WHERE id = @SkillId
                  AND organisation_id = @OrgId
                  AND status = @Status
                LIMIT 1;", new
            {
                SkillId = skillId,
                OrgId = orgId,
                Status = (int)RecordStatus.Active
            })).ConfigureAwait(false);

        /// <summary>
        /// Same search and ordering as GetSkillsAsync, but every row must also pass the
        /// caller-visibility clause, and the site facet when siteIds is non-empty.
        /// </summary>
        public async Task<List<SkillDbo>> GetVisibleSkillsAsync(
            int orgId,
            int callerId,
            string searchText = null,
            List<int> siteIds = null)
        {
            // A null list becomes empty, which sets FilterSites to 0 and disables the site facet
            // rather than matching no sites.
            var sites = siteIds ?? new List<int>();

            var skills = await ExecuteQueryAsync(conn => conn.QueryAsync<SkillDbo>(@"SELECT " + SkillColumns + @"
                FROM skills
                WHERE organisation_id = @OrgId
                  AND status = @Status
                  AND (@Search IS NULL OR name LIKE @Search OR category LIKE @Search)" +
                SkillsAtSitesFilter + @"" + CallerSeesSkill + @"
                ORDER BY category, name;", new
            {
                OrgId = orgId,
                UserId = callerId,
                Status = (int)RecordStatus.Active,
                SkillsModule = "Skills",
                Search = LikePattern(searchText),
                FilterSites = sites.Count > 0 ? 1 : 0,
                SiteIds = sites
            })).ConfigureAwait(false);

            // Materialises the rows so callers get a List rather than a lazy Dapper sequence.
            return skills.ToList();
        }

        // Server-side search/sort/filter/page in one round trip. SearchTerm matches the skill
        // fields, the local-time created/modified dates and the names of linked sites. An
        // unpaged request returns the whole filtered set; TotalRecords is always the full count.
        public async Task<SkillListResponseDto> GetVisibleSkillsPageAsync(
            int orgId,
            int callerId,
            SkillFilterParamDto filter,
            string orgTimezoneOffset)
        {
            // A null filter becomes a default DTO, so the search term, sites, categories and
            // paging are all absent and the unpaged, unfiltered visible set comes back.
            var data = filter ?? new SkillFilterParamDto();
            var sites = data.SiteIds ?? new List<int>();
            var categories = data.Categories ?? new List<string>();
            // Paging is applied only when SkillListQueryHelper.HasPaging accepts the page number
            // and limit. Otherwise the SQL gets offset 0 and int.MaxValue as the limit, which
            // returns every filtered row.
            var paged = SkillListQueryHelper.HasPaging(data.PageNumber, data.PageLimit);

            // One anonymous object binds every parameter referenced by the search, site, category,
            // sort and module fragments; leaving out any one of them makes MySQL reject the
            // statement.
            var parameters = new
            {
                OrgId = orgId,
                UserId = callerId,
                Status = (int)RecordStatus.Active,
                SkillsModule = "Skills",
                Search = LikePattern(data.SearchTerm),
                MatchAllSites = SkillListQueryHelper.MatchesAllSitesText(data.SearchTerm) ? 1 : 0,
                OrgTimezoneOffset = orgTimezoneOffset,
                FilterSites = sites.Count > 0 ? 1 : 0,
                SiteIds = sites,
                FilterCategories = categories.Count > 0 ? 1 : 0,
                Categories = categories,
                SortKey = SkillListQueryHelper.SortKey(data.SortingColumn),
                SortAscending = SkillListQueryHelper.IsAscending(data.SortingOrder) ? 1 : 0,
                Offset = paged
                    ? SkillListQueryHelper.Offset(data.PageNumber.Value, data.PageLimit.Value)
                    : 0,
                PageLimit = paged ? data.PageLimit.Value : int.MaxValue
            };

            // The page and the FOUND_ROWS total are read in one multi-statement round trip.
            var pageQuery = @"SELECT SQL_CALC_FOUND_ROWS " + SkillColumns + @"
                FROM skills
                WHERE organisation_id = @OrgId
                  AND status = @Status
                  AND (@FilterSites = 0
                       OR EXISTS (SELECT 1
                                  FROM site_module_association smf
                                  WHERE smf.organisation_id = @OrgId
                                    AND smf.module_id = " + SkillsModuleIdSql + @"
                                    AND smf.module_type_id = skills.id
                                    AND smf.status = @Status
                                    AND (smf.site_id = -1 OR smf.site_id IN @SiteIds)))
                  AND (@FilterCategories = 0
                       OR COALESCE(skills.category, '') IN @Categories)" + SkillsSearchFilter +
                CallerSeesSkill + SkillsListOrderBy + @"
                LIMIT @Offset, @PageLimit;
                SELECT CAST(FOUND_ROWS() AS SIGNED);";

            // The connection comes from ExecuteQueryAsync and both statements go in one batch.
            // FOUND_ROWS() reports the count from the SQL_CALC_FOUND_ROWS select just before it on
            // the same connection, ignoring its LIMIT. That is why it must follow immediately in
            // the same round trip.
            return await ExecuteQueryAsync(async conn =>
            {
                using (var grid = await conn.QueryMultipleAsync(pageQuery, parameters)
                    .ConfigureAwait(false))
                {
                    // Result sets must be read in the order the statements appear: the skill page
                    // first, then the single total.
                    var skills = (await grid.ReadAsync<SkillDbo>().ConfigureAwait(false)).ToList();
                    // The count is CAST to SIGNED and read as long, then narrowed to int for the
                    // DTO. FirstOrDefault gives 0 if no row comes back.
                    var total = (await grid.ReadAsync<long>().ConfigureAwait(false)).FirstOrDefault();

                    return new SkillListResponseDto
                    {
                        Skills = skills,
                        TotalRecords = (int)total
                    };
                }
            }).ConfigureAwait(false);
        }

        // The caller's visible skill categories — deliberately NOT @Categories-filtered, or
        // unticking a category in the dropdown could never show it again.
        // `''` is the missing-category sentinel.
        public async Task<List<string>> GetVisibleSkillCategoriesAsync(int orgId, int callerId)
        {
            // COALESCE folds NULL categories into '', and GROUP BY collapses them with any stored
            // empty category into one entry. The list is sorted, so '' comes first when present.
            var categories = await ExecuteQueryAsync(conn => conn.QueryAsync<string>(@"
                SELECT COALESCE(skills.category, '')
                FROM skills
                WHERE skills.organisation_id = @OrgId
                  AND skills.status = @Status" + CallerSeesSkill + @"
                GROUP BY COALESCE(skills.category, '')
                ORDER BY COALESCE(skills.category, '');", new
            {
                OrgId = orgId,
                UserId = callerId,
                Status = (int)RecordStatus.Active,
                SkillsModule = "Skills"
            })).ConfigureAwait(false);

            // Only visibility, org and active status limit this list; the site facet and the
            // search term are not applied.
            return categories.ToList();
        }

        /// <summary>
        /// Single skill under the caller's visibility: NULL if it does not exist, is
        /// soft-deleted, belongs to another org, or is not visible to the caller.
        /// </summary>
        public async Task<SkillDbo> GetVisibleSkillByIdAsync(int orgId, int skillId, int callerId) =>
            await ExecuteQueryAsync(conn => conn.QueryFirstOrDefaultAsync<SkillDbo>(@"SELECT " + SkillColumns + @"
                FROM skills
                WHERE id = @SkillId
                  AND organisation_id = @OrgId
                  AND status = @Status" + CallerSeesSkill + @"
                LIMIT 1;", new
            {
                SkillId = skillId,
                OrgId = orgId,
                UserId = callerId,
                Status = (int)RecordStatus.Active,
                SkillsModule = "Skills"
            })).ConfigureAwait(false);

        /// <summary>
        /// Batch version of the caller's skill visibility: of the given ids, returns the
        /// ones that exist for this org and are visible to the caller.
        /// </summary>
        public async Task<List<int>> GetVisibleSkillIdsAsync(
            int orgId,
            int callerId,
            IEnumerable<int> skillIds)
        {
            // Ids that are unknown, in another org, soft-deleted or hidden from the caller are
            // dropped. A repeated input id still yields one row, because IN matches each skill
            // once. The order of the returned ids is not defined by the query.
            var visible = await ExecuteQueryAsync(conn => conn.QueryAsync<int>(@"
                SELECT id
                FROM skills
                WHERE organisation_id = @OrgId
                  AND status = @Status
                  AND id IN @SkillIds" + CallerSeesSkill + @";", new
            {
                OrgId = orgId,
                UserId = callerId,
                Status = (int)RecordStatus.Active,
                SkillsModule = "Skills",
                SkillIds = skillIds.ToList()
            })).ConfigureAwait(false);

            // skillIds is enumerated once by ToList before the query, so lazy sequences are
            // evaluated a single time. A null argument throws from ToList.
            return visible.ToList();
        }

        public async Task<List<SkillSiteLinkRow>> GetSkillSiteLinksAsync(
            int orgId,
            IEnumerable<int> skillIds)
        {
            // LEFT JOIN returns one row per active site link of each requested active skill. A
            // skill with no active link still appears once with a NULL site_id. Links stored with
            // site_id -1 come back as -1. No caller-visibility check is made here.
            var links = await ExecuteQueryAsync(conn => conn.QueryAsync<SkillSiteLinkRow>(@"
                SELECT s.id AS SkillId,
                       s.name AS SkillName,
                       sma.site_id AS SiteId
                FROM skills s
                LEFT JOIN site_module_association sma
                    ON sma.module_type_id = s.id
                   AND sma.organisation_id = s.organisation_id
                   AND sma.module_id = " + SkillsModuleIdSql + @"
                   AND sma.status = @Status
                WHERE s.organisation_id = @OrgId
                  AND s.status = @Status
                  AND s.id IN @SkillIds;", new
            {
                OrgId = orgId,
                Status = (int)RecordStatus.Active,
                SkillsModule = "Skills",
                SkillIds = skillIds.ToList()
            })).ConfigureAwait(false);

            // A skill can appear on several rows, so callers group by SkillId to rebuild each
            // skill's site list.
            return links.ToList();
        }

        #endregion

        #region Access

        public async Task<List<int>> GetAccessibleSiteIdsAsync(int orgId, int userId)
        {
            // Sites come from the user's incident_sites rows, kept only when the location belongs
            // to the org and both its status and is_active equal 1. GROUP BY removes duplicate
            // assignments of the same location.
            var siteIds = await ExecuteQueryAsync(conn => conn.QueryAsync<int>(@"
                SELECT i.incident_location_id
                FROM incident_sites AS i
                INNER JOIN incident_locations AS il ON il.id = i.incident_location_id
                WHERE i.user_id = @UserId
                  AND il.organisation_id = @OrgId
                  AND il.status = @Status
                  AND il.is_active = @Status
                GROUP BY i.incident_location_id;", new
            {
                UserId = userId,
                OrgId = orgId,
                Status = 1
            })).ConfigureAwait(false);

            // An empty list means the user has no live site in this org.
            return siteIds.ToList();
        }

        #endregion

        #region Skill maintenance

        /// <summary>
        /// The excluded id lets an update keep its own name without tripping the check. Only active
        /// skills count, so the name of a soft-deleted skill can be reused. Whether the match
        /// ignores case depends on the column's collation.
        /// </summary>
        public async Task<bool> IsSkillNameDuplicateAsync(int orgId, string name, int excludeSkillId)
        {
            var count = await ExecuteQueryAsync(conn => conn.ExecuteScalarAsync<int>(@"
                SELECT COUNT(*)
                FROM skills
                WHERE organisation_id = @OrgId
                  AND name = @Name
                  AND id <> @ExcludeId
                  AND status = @Status;", new
            {
                OrgId = orgId,
                Name = name,
                ExcludeId = excludeSkillId,
                Status = (int)RecordStatus.Active
            })).ConfigureAwait(false);

            // Any matching row, not a particular count, makes the name a duplicate.
            return count > 0;
        }

        public async Task<int> InsertSkillAsync(SkillDbo skill, List<int> siteIds)
        {
            // The flag from OpenConnection is passed back to CloseConnection in finally, so
            // closing follows what OpenConnection reported.
            var isOpened = OpenConnection();
            MySqlTransaction transaction = null;
            try
            {
                // A transaction keeps the skill row and its site links together: a failure in
                // either rolls back both.
                transaction = await _conn.BeginTransactionAsync().ConfigureAwait(false);

                // The INSERT and SELECT LAST_INSERT_ID() run as one command on the same
                // connection, so the id returned is the one generated by this insert. The values
                // bind from SkillDbo's properties, Status included.
                var skillId = await _conn.ExecuteScalarAsync<int>(@"
                INSERT INTO skills
                    (organisation_id, name, short_code, category, description,
                     created_on, modified_on, created_by, modified_by, status)
                VALUES
                    (@OrganisationId, @Name, @ShortCode, @Category, @Description,
                     UTC_TIMESTAMP(), UTC_TIMESTAMP(), @CreatedBy, @ModifiedBy, @Status);
                SELECT LAST_INSERT_ID();", skill, transaction).ConfigureAwait(false);

                // The site links are written with the new skill id inside the same transaction.
                await SaveSkillSitesAsync(skill.OrganisationId, skillId, siteIds, transaction).ConfigureAwait(false);

                transaction.Commit();
                return skillId;
            }
            catch
            {
                // transaction is still null if BeginTransactionAsync itself failed, so the
                // null-conditional skips the rollback and the original exception is rethrown.
                transaction?.Rollback();
                throw;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        private async Task SaveSkillSitesAsync(
            int orgId,
            int skillId,
            List<int> siteIds,
            MySqlTransaction transaction)
        {
            // First step of the link sync: deactivates, rather than deletes, each active link of
            // this skill whose site is not in the new list. Example: active links {1, 2} with new
            // list {2, 3} sets the row for site 1 to status 0.
            await _conn.ExecuteAsync(@"
                UPDATE site_module_association
                SET status = @Inactive,
                    updated_on = UTC_TIMESTAMP()
                WHERE organisation_id = @OrgId
                  AND module_id = " + SkillsModuleIdSql + @"
                  AND module_type_id = @SkillId
                  AND status = @Status
                  AND site_id NOT IN @SiteIds;", new
            {
                OrgId = orgId,
                SkillId = skillId,
                SiteIds = siteIds,
                Status = 1,
                Inactive = 0,
                SkillsModule = "Skills"
            }, transaction).ConfigureAwait(false);

            // One parameter object per site. Dapper runs the following INSERT once for each
            // element of the list, and an empty list runs it zero times.
            var rows = siteIds
                .Select(siteId => new
                {
                    OrgId = orgId,
                    SiteId = siteId,
                    SkillId = skillId,
                    Status = 1,
                    SkillsModule = "Skills"
                })
                .ToList();

            // Second step of the link sync: INSERT ... SELECT takes the module id from
            // mimeto_modules and skips any site that already has an active link. Continuing the
            // example, site 2 is left alone and a row for site 3 is inserted. A site that is
            // re-added after deactivation gets a new row, not a reactivated one. If the Skills
            // module row is missing, the SELECT yields nothing and no link is written.
            await _conn.ExecuteAsync(@"
                INSERT INTO site_module_association
                    (organisation_id, site_id, module_id, module_type_id, status, created_on)
                SELECT @OrgId, @SiteId, am.id, @SkillId, @Status, UTC_TIMESTAMP()
                FROM mimeto_modules am
                WHERE am.name = @SkillsModule
                  AND am.status = @Status
                  AND NOT EXISTS (SELECT 1
                                  FROM site_module_association x
                                  WHERE x.organisation_id = @OrgId
                                    AND x.site_id = @SiteId
                                    AND x.module_id = am.id
                                    AND x.module_type_id = @SkillId
                                    AND x.status = @Status);", rows, transaction).ConfigureAwait(false);
        }

        /// <summary>
        /// Same transaction pattern as InsertSkillAsync. The return value reflects only the skill
        /// row update; the link sync runs whether or not that update matched a row.
        /// </summary>
        public async Task<bool> UpdateSkillAsync(SkillDbo skill, List<int> siteIds)
        {
            var isOpened = OpenConnection();
            MySqlTransaction transaction = null;
            try
            {
                transaction = await _conn.BeginTransactionAsync().ConfigureAwait(false);

                // Runs before the link sync; both use the same transaction, so a later failure
                // undoes this update too.
                var updated = await UpdateSkillRowAsync(skill, transaction).ConfigureAwait(false);
                await SaveSkillSitesAsync(skill.OrganisationId, skill.Id, siteIds, transaction).ConfigureAwait(false);

                transaction.Commit();
                return updated;
            }
            catch
            {
                transaction?.Rollback();
                throw;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        /// <summary>
        /// Only an active skill in the same organisation is updated. The result is true when MySQL
        /// reports at least one affected row.
        /// </summary>
        private async Task<bool> UpdateSkillRowAsync(SkillDbo skill, MySqlTransaction transaction)
        {
            var rows = await _conn.ExecuteAsync(@"
                UPDATE skills
                SET name = @Name,
                    short_code = @ShortCode,
                    category = @Category,
                    description = @Description,
                    modified_by = @ModifiedBy,
                    modified_on = UTC_TIMESTAMP()
                WHERE id = @Id
                  AND organisation_id = @OrganisationId
                  AND status = @Status;", new
            {
                Id = skill.Id,
                OrganisationId = skill.OrganisationId,
                Name = skill.Name,
                ShortCode = skill.ShortCode,
                Category = skill.Category,
                Description = skill.Description,
                ModifiedBy = skill.ModifiedBy,
                Status = (int)RecordStatus.Active
            }, transaction).ConfigureAwait(false);

            return rows > 0;
        }

        /// <summary>
        /// Counts assignments of the skill held by users whose own status is 1 and whose membership
        /// in the same org has status and is_active equal to 1. Assignments held by inactive users
        /// do not count.
        /// </summary>
        public async Task<bool> IsSkillAssignedToUsersAsync(int orgId, int skillId)
        {
            var count = await ExecuteQueryAsync(conn => conn.ExecuteScalarAsync<int>(@"
                SELECT COUNT(*)
                FROM user_skills us
                INNER JOIN users u
                    ON u.id = us.user_id
                   AND u.status = @Status
                INNER JOIN user_organisation uo
                    ON uo.user_id = us.user_id
                   AND uo.organisation_id = us.organisation_id
                WHERE us.organisation_id = @OrgId
                  AND us.skill_id = @SkillId
                  AND uo.status = @Status
                  AND uo.is_active = @Status;", new
            {
                OrgId = orgId,
                SkillId = skillId,
                Status = 1
            })).ConfigureAwait(false);

            return count > 0;
        }

        public async Task<bool> SoftDeleteSkillAsync(int orgId, int skillId, int userId)
        {
            var parameters = new
            {
                SkillId = skillId,
                OrgId = orgId,
                UserId = userId,
                Inactive = 0,
                Status = 1,
                Active = 1,
                SkillsModule = "Skills"
            };

            var isOpened = OpenConnection();
            MySqlTransaction transaction = null;
            try
            {
                transaction = await _conn.BeginTransactionAsync().ConfigureAwait(false);
                // Soft delete: the row is kept with status set to @Inactive and stamped with the
                // deleting user. Only an active skill of this org matches.
                var rows = await _conn.ExecuteAsync(@"
                UPDATE skills
                SET status = @Inactive,
                    modified_by = @UserId,
                    modified_on = UTC_TIMESTAMP()
                WHERE id = @SkillId
                  AND organisation_id = @OrgId
                  AND status = @Active;", parameters, transaction).ConfigureAwait(false);

                // All active site links of the skill are deactivated in the same transaction, so a
                // committed deletion never leaves live links behind.
                await _conn.ExecuteAsync(@"
                UPDATE site_module_association
                SET status = @Inactive,
                    updated_on = UTC_TIMESTAMP()
                WHERE organisation_id = @OrgId
                  AND module_id = " + SkillsModuleIdSql + @"
                  AND module_type_id = @SkillId
                  AND status = @Active;", parameters, transaction).ConfigureAwait(false);

                transaction.Commit();
                // The result reports only whether the skill row changed; the link update runs
                // either way.
                return rows > 0;
            }
            catch
            {
                transaction?.Rollback();
                throw;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        #endregion

        /// <summary>
        /// Seeds three levels only when the org has no skill_levels rows at all. Rows of any status
        /// count as existing, so an org that already has levels is never reseeded.
        /// </summary>
        public async Task EnsureDefaultLevelsAsync(int orgId, int userId)
        {
            var existing = await ExecuteQueryAsync(conn => conn.ExecuteScalarAsync<int>(
                @"SELECT COUNT(*) FROM skill_levels WHERE organisation_id = @OrgId;",
                new { OrgId = orgId })).ConfigureAwait(false);

            // Example: an org with zero rows gets Beginner, Intermediate and Advanced at ranks 1,
            // 2 and 3, all created and modified by userId. Columns not listed take their table
            // defaults.
            if (existing > 0)
            {
                return;
            }

            // INSERT IGNORE guards the (organisation_id, rank) unique key against races.
            await ExecuteQueryAsync(conn => conn.ExecuteAsync(@"
                INSERT IGNORE INTO skill_levels
                    (organisation_id, name, `rank`, created_by, modified_by)
                VALUES
                    (@OrgId, @Name1, 1, @UserId, @UserId),
                    (@OrgId, @Name2, 2, @UserId, @UserId),
                    (@OrgId, @Name3, 3, @UserId, @UserId);", new
            {
                OrgId = orgId,
                UserId = userId,
                Name1 = DefaultLevelBeginner,
                Name2 = DefaultLevelIntermediate,
                Name3 = DefaultLevelAdvanced
            })).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns every level row of the org regardless of status, lowest rank first.
        /// </summary>
        public async Task<List<SkillLevelDbo>> GetLevelsAsync(int orgId)
        {
            var levels = await ExecuteQueryAsync(conn => conn.QueryAsync<SkillLevelDbo>(LevelSelect + @"
                FROM skill_levels
                WHERE organisation_id = @OrgId
                ORDER BY `rank`;", new { OrgId = orgId })).ConfigureAwait(false);

            return levels.ToList();
        }

        /// <summary>
        /// Returns null when the id is unknown or belongs to another organisation; status is not
        /// filtered.
        /// </summary>
        public async Task<SkillLevelDbo> GetLevelByIdAsync(int orgId, int levelId) =>
            await ExecuteQueryAsync(conn => conn.QueryFirstOrDefaultAsync<SkillLevelDbo>(LevelSelect + @"
                FROM skill_levels
                WHERE id = @LevelId
                  AND organisation_id = @OrgId
                LIMIT 1;", new { LevelId = levelId, OrgId = orgId })).ConfigureAwait(false);

        /// <summary>
        /// Rows of every status count, unlike the skill-name check, so a level name is unique
        /// across all of the org's rows.
        /// </summary>
        public async Task<bool> IsLevelNameDuplicateAsync(int orgId, string name, int excludeLevelId)
        {
            var count = await ExecuteQueryAsync(conn => conn.ExecuteScalarAsync<int>(@"
                SELECT COUNT(*)
                FROM skill_levels
                WHERE organisation_id = @OrgId
                  AND name = @Name
                  AND id <> @ExcludeId;", new { OrgId = orgId, Name = name, ExcludeId = excludeLevelId }))
                .ConfigureAwait(false);

            return count > 0;
        }

        /// <summary>
        /// The excluded id lets an update keep its own rank. A match against any other row of the
        /// org makes the rank a duplicate.
        /// </summary>
        public async Task<bool> IsLevelRankDuplicateAsync(int orgId, int rank, int excludeLevelId)
        {
            var count = await ExecuteQueryAsync(conn => conn.ExecuteScalarAsync<int>(@"
                SELECT COUNT(*)
                FROM skill_levels
                WHERE organisation_id = @OrgId
                  AND `rank` = @Rank
                  AND id <> @ExcludeId;", new { OrgId = orgId, Rank = rank, ExcludeId = excludeLevelId }))
                .ConfigureAwait(false);

            return count > 0;
        }

        /// <summary>
        /// The INSERT and LAST_INSERT_ID run in one command on one connection, so the new level's
        /// id comes back. The values bind from SkillLevelDbo's properties, Status included.
        /// </summary>
        public async Task<int> InsertLevelAsync(SkillLevelDbo level) =>
            await ExecuteQueryAsync(conn => conn.ExecuteScalarAsync<int>(@"
                INSERT INTO skill_levels
                    (organisation_id, name, `rank`, description, color,
                     created_on, modified_on, created_by, modified_by, status)
                VALUES
                    (@OrganisationId, @Name, @Rank, @Description, @Color,
                     UTC_TIMESTAMP(), UTC_TIMESTAMP(), @CreatedBy, @ModifiedBy, @Status);
                SELECT LAST_INSERT_ID();", level)).ConfigureAwait(false);

        /// <summary>
        /// The update is limited to the given organisation, so an id from another org updates
        /// nothing and returns false. Rank is written as given.
        /// </summary>
        public async Task<bool> UpdateLevelAsync(SkillLevelDbo level)
        {
            var rows = await ExecuteQueryAsync(conn => conn.ExecuteAsync(@"
                UPDATE skill_levels
                SET name = @Name,
                    `rank` = @Rank,
                    description = @Description,
                    color = @Color,
                    modified_by = @ModifiedBy,
                    modified_on = UTC_TIMESTAMP()
                WHERE id = @Id
                  AND organisation_id = @OrganisationId;", new
            {
                Id = level.Id,
                OrganisationId = level.OrganisationId,
                Name = level.Name,
                Rank = level.Rank,
                Description = level.Description,
                Color = level.Color,
                ModifiedBy = level.ModifiedBy
            })).ConfigureAwait(false);

            return rows > 0;
        }

        /// <summary>
        /// Only assignments on active skills count. DeleteLevelAsync clears the assignments on
        /// soft-deleted skills itself before removing the level.
        /// </summary>
        public async Task<bool> IsLevelAssignedToUsersAsync(int orgId, int levelId)
        {
            var count = await ExecuteQueryAsync(conn => conn.ExecuteScalarAsync<int>(@"
                SELECT COUNT(*)
                FROM user_skills us
                INNER JOIN skills s ON s.id = us.skill_id
                WHERE us.organisation_id = @OrgId
                  AND us.skill_level_id = @LevelId
                  AND s.status = @Status;", new { OrgId = orgId, LevelId = levelId, Status = (int)RecordStatus.Active }))
                .ConfigureAwait(false);

            return count > 0;
        }

        public async Task<bool> DeleteLevelAsync(int orgId, int levelId)
        {
            // Both DELETE statements run on the connection given by ExecuteQueryAsync, in order,
            // with no transaction around them.
            var deleted = await ExecuteQueryAsync(async conn =>
            {
                // Assignments of this level on soft-deleted skills are removed before the
                // level itself.
                await conn.ExecuteAsync(@"
                DELETE us
                FROM user_skills us
                INNER JOIN skills s ON s.id = us.skill_id
                WHERE us.organisation_id = @OrgId
                  AND us.skill_level_id = @LevelId
                  AND s.status <> @Status;", new { LevelId = levelId, OrgId = orgId, Status = (int)RecordStatus.Active }).ConfigureAwait(false);

                // The returned count is the number of level rows removed, so true means the level
                // existed in this org.
                return await conn.ExecuteAsync(@"
                DELETE FROM skill_levels
                WHERE id = @LevelId
                  AND organisation_id = @OrgId;", new { LevelId = levelId, OrgId = orgId }).ConfigureAwait(false);
            }).ConfigureAwait(false);

            return deleted > 0;
        }

        /// <summary>
        /// orderedLevelIds lists the new order: index i gets rank i + 1. Ids from another
        /// organisation match nothing because of the org filter. A level left out of the list keeps
        /// its negated rank after commit.
        /// </summary>
        public async Task ReorderLevelsAsync(int orgId, List<int> orderedLevelIds, int userId)
        {
            var isOpened = OpenConnection();
            MySqlTransaction transaction = null;
            try
            {
                transaction = await _conn.BeginTransactionAsync().ConfigureAwait(false);

                // Negate first: ranks are unique per org and swaps would collide mid-update.
                await _conn.ExecuteAsync(
                    @"UPDATE skill_levels SET `rank` = -`rank` WHERE organisation_id = @OrgId;",
                    new { OrgId = orgId }, transaction).ConfigureAwait(false);

                // Example: A at rank 1 and B at rank 2, reordered as [B, A]. The negation makes
                // them -1 and -2, then B is set to 1 and A to 2, and no two rows ever share a rank
                // along the way.
                for (var i = 0; i < orderedLevelIds.Count; i++)
                {
                    await _conn.ExecuteAsync(@"
                UPDATE skill_levels
                SET `rank` = @Rank,
                    modified_by = @UserId,
                    modified_on = UTC_TIMESTAMP()
                WHERE id = @LevelId
                  AND organisation_id = @OrgId;", new
                    {
                        Rank = i + 1,
                        UserId = userId,
                        LevelId = orderedLevelIds[i],
                        OrgId = orgId
                    }, transaction).ConfigureAwait(false);
                }

                // Until Commit, other sessions still see the old ranks. A failure anywhere rolls
                // back the negation as well.
                transaction.Commit();
            }
            catch
            {
                transaction?.Rollback();
                throw;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        #region External configuration link

        /// <summary>
        /// Configuration prefers the pending text. NULLIF turns an empty pending value into NULL,
        /// so COALESCE falls back to the live configuration. HasPending is 1 only for non-null,
        /// non-empty pending text; a NULL pending value makes the AND evaluate to 0.
        /// LiveConfiguration always carries the live text.
        /// </summary>
        public async Task<List<AuditCategoryConfigRow>> GetAuditCategoryConfigsAsync(
            int orgId,
            int auditModuleId)
        {
            var rows = await ExecuteQueryAsync(conn => conn.QueryAsync<AuditCategoryConfigRow>(@"
                SELECT id AS Id,
                       name AS Name,
                       COALESCE(NULLIF(pending_configuration, ''), configuration)
                           AS Configuration,
                       configuration AS LiveConfiguration,
                       (pending_configuration IS NOT NULL
                        AND pending_configuration <> '') AS HasPending,
                       modified_on AS ModifiedOn
                FROM category_configurations
                WHERE organisation_id = @OrgId
                  AND module_id = @ModuleId
                  AND status = @Status
                ORDER BY name;", new
            {
                OrgId = orgId,
                ModuleId = auditModuleId,
                Status = (int)RecordStatus.Active
            })).ConfigureAwait(false);

            // Rows come back sorted by name, active rows of the given module only.
            return rows.ToList();
        }

        #endregion

        #region Matrix users, cell values, persistence

        /// <summary>
        /// Filters the given ids down to users with an active membership (status and is_active
        /// equal 1) in the org. DISTINCT removes duplicates from the input, and unknown ids are
        /// dropped.
        /// </summary>
        public async Task<List<int>> GetOrgUserIdsAsync(int orgId, IEnumerable<int> userIds)
        {
            var matched = await ExecuteQueryAsync(conn => conn.QueryAsync<int>(@"
                SELECT DISTINCT uo.user_id
                FROM user_organisation uo
                WHERE uo.organisation_id = @OrgId
                  AND uo.status = @Status
                  AND uo.is_active = @Status
                  AND uo.user_id IN @UserIds;", new
            {
                OrgId = orgId,
                Status = 1,
                UserIds = userIds.ToList()
            })).ConfigureAwait(false);

            return matched.ToList();
        }

        // Count and id-page run over the SAME FROM/WHERE, so the two can never drift apart.
        private static readonly string MatrixUsersFrom = @"
            FROM users u
            WHERE u.status = @Status
              AND EXISTS (SELECT 1
                          FROM user_organisation uo
                          WHERE uo.user_id = u.id
                            AND uo.organisation_id = @OrgId
                            AND uo.status = @Status
                            AND uo.is_active = @Status)
              AND (@Search IS NULL
                   OR u.display_name LIKE @Search
                   OR u.email LIKE @Search)
              AND (@FilterDepartments = 0
                   OR EXISTS (SELECT 1
                              FROM user_departments ud
                              WHERE ud.user_id = u.id
                                AND ud.organisation_id = @OrgId
                                AND ud.status = @Status
                                AND ud.department_id IN @DepartmentIds))
              AND (@FilterDesignations = 0 OR u.designation_id IN @DesignationIds)
              AND (@FilterSites = 0
                   OR EXISTS (SELECT 1
                              FROM incident_sites iis
                              WHERE iis.user_id = u.id
                                AND iis.incident_location_id IN @SiteIds))
              AND (@OnlyMissing = 0
                   OR EXISTS (SELECT 1
                              FROM skills s
                              WHERE s.organisation_id = @OrgId
                                AND s.status = @Status
                                AND (@FilterCategories = 0 OR s.category IN @SkillCategories)" +
                CallerSeesSkillAliasS + @"
                                AND NOT EXISTS (SELECT 1
                                                FROM user_skills us
                                                WHERE us.user_id = u.id
                                                  AND us.skill_id = s.id)))
              AND (@FilterHasSkills = 0
                   OR @HasSkills = EXISTS (SELECT 1
                                           FROM user_skills us
                                           INNER JOIN skills s ON s.id = us.skill_id
                                           WHERE us.user_id = u.id
                                             AND us.organisation_id = @OrgId
                                             AND s.status = @Status
                                             AND (@FilterCategories = 0
                                                  OR s.category IN @SkillCategories)" +
                CallerSeesSkillAliasS + SkillAliasSAtSitesFilter + @"))";

        /// <summary>
        /// The COUNT ignores paging, so it gives the full filtered total.
        /// </summary>
        private static readonly string MatrixUsersCountQuery = @"SELECT COUNT(*) " + MatrixUsersFrom;

        /// <summary>
        /// display_name alone can tie, so u.id is added as a tie-breaker. This keeps page
        /// boundaries stable between requests.
        /// </summary>
        private static readonly string MatrixUsersPageQuery = @"SELECT u.id AS UserId, u.display_name AS DisplayName, u.email AS Email " +
            MatrixUsersFrom + @" ORDER BY u.display_name, u.id LIMIT @Offset, @Limit;";

        /// <summary>
        /// filter must not be null, since its properties are read directly. Example: pageNumber 3
        /// and pageSize 25 give Offset 50 and Limit 25. UserId carries the caller for the
        /// visibility clause, which is separate from the users being listed.
        /// </summary>
        private static object BuildMatrixUserParameters(
            int orgId,
            int callerId,
            SkillMatrixFilterDto filter,
            int pageNumber,
            int pageSize)
        {
            // One shape for BOTH present and absent filters (empty values when the facet
            // is off): count and page share the identical parameter object.
            var departments = filter.DepartmentIds ?? new List<int>();
            var designations = filter.DesignationIds ?? new List<int>();
            var sites = filter.SiteIds ?? new List<int>();
            var categories = filter.SkillCategories ?? new List<string>();

            return new
            {
                OrgId = orgId,
                UserId = callerId,
                SkillsModule = "Skills",
                Status = 1,
                Search = LikePattern(filter.SearchText),
                FilterDepartments = departments.Count > 0 ? 1 : 0,
                DepartmentIds = departments,
                FilterDesignations = designations.Count > 0 ? 1 : 0,
                DesignationIds = designations,
                FilterSites = sites.Count > 0 ? 1 : 0,
                SiteIds = sites,
                OnlyMissing = filter.OnlyUsersMissingSkill ? 1 : 0,
                FilterHasSkills = filter.HasSkills.HasValue ? 1 : 0,
                HasSkills = filter.HasSkills == true ? 1 : 0,
                FilterCategories = categories.Count > 0 ? 1 : 0,
                SkillCategories = categories,
                Offset = (pageNumber - 1) * pageSize,
                Limit = pageSize
            };
        }

        /// <summary>
        /// Turns a null list into an empty one so that its Count can be read.
        /// </summary>
        private static List<T> OrEmpty<T>(List<T> list) => list ?? new List<T>();

        /// <summary>
        /// Gives the 1/0 form the SQL facet flags use: 1 for a non-empty collection, 0 for an empty
        /// one.
        /// </summary>
        private static int Flag(System.Collections.ICollection list) => list.Count > 0 ? 1 : 0;

        public async Task<MatrixUserPage> GetMatrixUsersAsync(
            int orgId,
            int callerId,
            SkillMatrixFilterDto filter)
        {
            // Example: PageSize 0 or -5 becomes 25, 500 is capped at 200, and 50 stays 50. A
            // PageNumber of 0 or less becomes page 1.
            var pageSize = filter.PageSize <= 0 ? 25 : Math.Min(filter.PageSize, 200);
            var pageNumber = filter.PageNumber <= 0 ? 1 : filter.PageNumber;

            // The count and the page both bind this single object, so they always see the same
            // filters.
            var parameters = BuildMatrixUserParameters(orgId, callerId, filter, pageNumber, pageSize);

            return await ExecuteQueryAsync(async conn =>
            {
                var page = new MatrixUserPage();
                // The count and the page run as two separate statements on one connection with no
                // transaction, so writes in between can make them differ.
                page.TotalCount = await conn.ExecuteScalarAsync<int>(MatrixUsersCountQuery, parameters)
                    .ConfigureAwait(false);
                var users = await conn.QueryAsync<MatrixUserRow>(MatrixUsersPageQuery, parameters)
                    .ConfigureAwait(false);
                page.Users = users.ToList();
                return page;
            }).ConfigureAwait(false);
        }

        public async Task<List<UserSkillCellRow>> GetUserSkillCellsAsync(
            int orgId,
            IEnumerable<int> userIds)
        {
            // Returns only cells whose skill is active, for the given users in this org. No
            // caller-visibility or level check is made, and users with no cells simply produce no
            // rows.
            var cells = await ExecuteQueryAsync(conn => conn.QueryAsync<UserSkillCellRow>(@"
                SELECT us.user_id AS UserId,
                       us.skill_id AS SkillId,
                       us.skill_level_id AS SkillLevelId,
                       us.notes AS Notes
                FROM user_skills us
                INNER JOIN skills s ON s.id = us.skill_id
                WHERE us.organisation_id = @OrgId
                  AND s.status = @Status
                  AND us.user_id IN @UserIds;", new
            {
                OrgId = orgId,
                Status = (int)RecordStatus.Active,
                UserIds = userIds.ToList()
            })).ConfigureAwait(false);

            return cells.ToList();
        }

        public async Task<List<UserSkillResponseDto>> GetUserSkillsAsync(
            int orgId,
            int userId,
            int callerId)
        {
            // Two user parameters are used: TargetUserId selects whose skills are read, and UserId
            // (the caller) drives the visibility clause. The INNER JOIN to skill_levels drops any
            // cell whose level row no longer exists.
            var skills = await ExecuteQueryAsync(conn => conn.QueryAsync<UserSkillResponseDto>(@"
                SELECT s.id AS SkillId,
                       s.name AS SkillName,
                       s.category AS SkillCategory,
                       sl.id AS SkillLevelId,
                       sl.name AS SkillLevelName,
                       sl.`rank` AS Rank,
                       us.notes AS Notes,
                       us.modified_on AS ModifiedOn
                FROM user_skills us
                INNER JOIN skills s ON s.id = us.skill_id
                INNER JOIN skill_levels sl ON sl.id = us.skill_level_id
                WHERE us.organisation_id = @OrgId
                  AND us.user_id = @TargetUserId
                  AND s.status = @Status" + CallerSeesSkillAliasS + @"
                ORDER BY s.category, s.name;", new
            {
                OrgId = orgId,
                TargetUserId = userId,
                UserId = callerId,
                Status = (int)RecordStatus.Active,
                SkillsModule = "Skills"
            })).ConfigureAwait(false);

            return skills.ToList();
        }

        public async Task<List<UserSkillHistoryResponseDto>> GetUserSkillHistoryAsync(int orgId, int userId)
        {
            // LEFT JOINs keep a history row even when its skill or its changing user row is gone;
            // SkillName or ChangedByName is then null. The level names come from the history row
            // itself, so they survive level renames and deletions.
            var rows = await ExecuteQueryAsync(conn => conn.QueryAsync<UserSkillHistoryResponseDto>(@"
                SELECT h.skill_id AS SkillId,
                       s.name AS SkillName,
                       h.old_skill_level_id AS OldSkillLevelId,
                       h.new_skill_level_id AS NewSkillLevelId,
                       h.old_level_name AS OldLevelName,
                       h.new_level_name AS NewLevelName,
                       h.notes AS Notes,
                       h.changed_by AS ChangedBy,
                       u.display_name AS ChangedByName,
                       h.changed_on AS ChangedOn
                FROM user_skills_history h
                LEFT JOIN skills s ON s.id = h.skill_id
                LEFT JOIN users u ON u.id = h.changed_by
                WHERE h.organisation_id = @OrgId
                  AND h.user_id = @UserId
                ORDER BY h.changed_on DESC, h.id DESC;", new
            {
                OrgId = orgId,
                UserId = userId
            })).ConfigureAwait(false);

            // Newest first. Since one save stamps every row with the same whole-second changed_on,
            // h.id DESC settles the order within a save.
            return rows.ToList();
        }

        /// <summary>
        /// Of the supplied skill ids, returns the ones that exist and are active for the
        /// organisation (status = 1), in a single query.
        /// </summary>
        public async Task<List<int>> GetActiveSkillIdsAsync(int orgId, IEnumerable<int> skillIds)
        {
            // Same as GetVisibleSkillIdsAsync but without the caller-visibility clause.
            var active = await ExecuteQueryAsync(conn => conn.QueryAsync<int>(@"
                SELECT id
                FROM skills
                WHERE organisation_id = @OrgId
                  AND status = @Status
                  AND id IN @SkillIds;", new
            {
                OrgId = orgId,
                Status = (int)RecordStatus.Active,
                SkillIds = skillIds.ToList()
            })).ConfigureAwait(false);

            return active.ToList();
        }

        /// <summary>
        /// Inserts, updates, or deletes user_skills cells and records a user_skills_history
        /// row for every cell that actually changed, in one transaction. The existing rows
        /// are locked (FOR UPDATE) before the diff so two overlapping saves serialize and
        /// the history old_* values are exactly the state each save replaced.
        /// </summary>
        public async Task<int> ApplySkillChangesAsync(
            int orgId,
            List<SkillMatrixUpdateItemDto> changes,
            Dictionary<int, SkillLevelDbo> levelsById,
            int changedBy)
        {
            // changes must not be null; it is enumerated several times below. levelsById is used
            // only to put level names into the history rows.
            var isOpened = OpenConnection();
            MySqlTransaction transaction = null;
            try
            {
                transaction = await _conn.BeginTransactionAsync().ConfigureAwait(false);

                // Distinct user ids decide which stored rows are loaded and locked.
                var userIds = changes.Select(c => c.UserId).Distinct().ToList();

                // Authoritative "before" state, re-read inside the transaction so the diff
                // does not depend on what the client sent as the old value.
                var existing = await LoadExistingCellsAsync(orgId, userIds, transaction).ConfigureAwait(false);

                // One changedOn per save, truncated to whole seconds.
                var changedOn = SaveTime();

                // Counts only the cells that were actually written, so the caller can tell saved
                // edits from no-ops.
                int changed = 0;
                foreach (var item in changes)
                {
                    // A missing key leaves current null, which means the user holds no row for
                    // that skill.
                    existing.TryGetValue(CellKey(item.UserId, item.SkillId), out var current);

                    // Example: the stored cell is level 2 with notes "x" and the item asks for
                    // level 2 with null notes. IsChange returns false, so nothing is written, no
                    // history is recorded and changed is not incremented.
                    if (!IsChange(item, current))
                    {
                        continue;
                    }

                    // The cell write comes first, then its history row; both share the
                    // transaction, so a failure in either rolls back the whole save.
                    await SaveCellAsync(orgId, item, current, changedBy, transaction).ConfigureAwait(false);
                    await InsertHistoryAsync(orgId, item, current, levelsById, changedBy, changedOn, transaction)
                        .ConfigureAwait(false);
                    changed++;
                }

                // Commit also releases the FOR UPDATE row locks taken by LoadExistingCellsAsync.
                transaction.Commit();
                return changed;
            }
            catch
            {
                transaction?.Rollback();
                throw;
            }
            finally
            {
                CloseConnection(isOpened);
            }
        }

        // Current UTC time without sub-second ticks.
        private static DateTime SaveTime()
        {
            // Example: 12:00:05.7 UTC becomes 12:00:05. Subtracting the remainder of Ticks modulo
            // TicksPerSecond removes exactly the fraction of a second, and Kind stays Utc.
            var now = DateTime.UtcNow;
            return new DateTime(now.Ticks - now.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Utc);
        }

        /// <summary>
        /// Example: user 7 and skill 12 give "7:12". The separator keeps pairs such as 1 and 23
        /// from colliding with 12 and 3.
        /// </summary>
        private static string CellKey(int userId, int skillId) => userId + ":" + skillId;

        private async Task<Dictionary<string, UserSkillDbo>> LoadExistingCellsAsync(
            int orgId,
            List<int> userIds,
            MySqlTransaction transaction)
        {
            // FOR UPDATE locks the user_skills rows it reads until the transaction ends. Only rows
            // that already exist are locked. Status is not filtered, so rows of every status take
            // part in the diff.
            var rows = await _conn.QueryAsync<UserSkillDbo>(@"
                SELECT id AS Id,
                       organisation_id AS OrganisationId,
                       user_id AS UserId,
                       skill_id AS SkillId,
                       skill_level_id AS SkillLevelId,
                       notes AS Notes
                FROM user_skills
                WHERE organisation_id = @OrgId
                  AND user_id IN @UserIds
                FOR UPDATE;", new
            {
                OrgId = orgId,
                UserIds = userIds
            }, transaction).ConfigureAwait(false);

            // ToDictionary throws ArgumentException if two stored rows share the same user and
            // skill.
            return rows.ToDictionary(r => CellKey(r.UserId, r.SkillId));
        }

        private async Task SaveCellAsync(
            int orgId,
            SkillMatrixUpdateItemDto item,
            UserSkillDbo current,
            int changedBy,
            MySqlTransaction transaction)
        {
            // A null level means the cell should be removed. This branch is reached only after
            // IsChange returned true, which for a null level requires a stored row, so current is
            // non-null here.
            if (item.SkillLevelId == null)
            {
                await _conn.ExecuteAsync(@"DELETE FROM user_skills WHERE id = @Id;",
                    new { Id = current.Id }, transaction).ConfigureAwait(false);
                return;
            }

            // No stored row for this user and skill, so a new one is inserted with the caller as
            // both creator and modifier.
            if (current == null)
            {
                await _conn.ExecuteAsync(@"
                INSERT INTO user_skills
                    (organisation_id, user_id, skill_id, skill_level_id, notes,
                     created_on, modified_on, created_by, modified_by, status)
                VALUES
                    (@OrgId, @UserId, @SkillId, @LevelId, @Notes,
                     UTC_TIMESTAMP(), UTC_TIMESTAMP(), @ChangedBy, @ChangedBy, @Status);",
                    new
                    {
                        OrgId = orgId,
                        UserId = item.UserId,
                        SkillId = item.SkillId,
                        LevelId = item.SkillLevelId.Value,
                        Notes = item.Notes,
                        ChangedBy = changedBy,
                        Status = 1
                    }, transaction).ConfigureAwait(false);
                return;
            }

            // COALESCE(@Notes, notes) keeps the stored notes when the item sends null, while an
            // empty string overwrites them.
            await _conn.ExecuteAsync(@"
                UPDATE user_skills
                SET skill_level_id = @LevelId,
                    notes = COALESCE(@Notes, notes),
                    modified_by = @ChangedBy,
                    modified_on = UTC_TIMESTAMP()
                WHERE id = @Id;", new
            {
                Id = current.Id,
                LevelId = item.SkillLevelId.Value,
                Notes = item.Notes,
                ChangedBy = changedBy
            }, transaction).ConfigureAwait(false);
        }

        private async Task InsertHistoryAsync(
            int orgId,
            SkillMatrixUpdateItemDto item,
            UserSkillDbo current,
            Dictionary<int, SkillLevelDbo> levelsById,
            int changedBy,
            DateTime changedOn,
            MySqlTransaction transaction)
        {
            // Null for a newly assigned cell; the new level id is null for a removal.
            var oldLevelId = current?.SkillLevelId;

            await _conn.ExecuteAsync(@"
                INSERT INTO user_skills_history
                    (organisation_id, user_id, skill_id,
                     old_skill_level_id, new_skill_level_id,
                     old_level_name, new_level_name, notes, changed_by, changed_on)
                VALUES
                    (@OrgId, @UserId, @SkillId,
                     @OldLevelId, @NewLevelId,
                     @OldLevelName, @NewLevelName, @Notes, @ChangedBy, @ChangedOn);", new
            {
                OrgId = orgId,
                UserId = item.UserId,
                SkillId = item.SkillId,
                OldLevelId = oldLevelId,
                NewLevelId = item.SkillLevelId,
                OldLevelName = LevelName(levelsById, oldLevelId),
                NewLevelName = LevelName(levelsById, item.SkillLevelId),
                Notes = HistoryNote(item, current),
                ChangedBy = changedBy,
                ChangedOn = changedOn
            }, transaction).ConfigureAwait(false);
        }

        /// <summary>
        /// A note is recorded only when the level is set and the item's notes are non-null and
        /// differ from the stored ones. Example: stored "x" and sent "y" records "y"; sent null or
        /// "x" records null. A removal always records null.
        /// </summary>
        public static string HistoryNote(SkillMatrixUpdateItemDto item, UserSkillDbo current) =>
            item.SkillLevelId != null && item.Notes != null && item.Notes != current?.Notes
                ? item.Notes
                : null;

        /// <summary>
        /// Decides whether a requested cell differs from the stored state. A removal counts only if
        /// a row exists. An assignment counts when there is no row, when the level differs, or when
        /// non-null notes differ. Null notes never count as a change on their own.
        /// </summary>
        private static bool IsChange(SkillMatrixUpdateItemDto item, UserSkillDbo current)
        {
            if (item.SkillLevelId == null)
            {
                return current != null;
            }

            return current == null
                || current.SkillLevelId != item.SkillLevelId
                || (item.Notes != null && item.Notes != current.Notes);
        }

        /// <summary>
        /// Returns null for a null id, for an id missing from levelsById, or for a null entry, so
        /// the history name columns can be empty.
        /// </summary>
        private static string LevelName(Dictionary<int, SkillLevelDbo> levelsById, int? levelId) =>
            levelId != null && levelsById.TryGetValue(levelId.Value, out var level)
                ? level?.Name
                : null;

        #endregion
    }
}

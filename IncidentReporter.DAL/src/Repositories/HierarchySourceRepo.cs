/*
 * Looks up active hierarchy source records by id for an organisation, and narrows a list of ids to
 * those linked to a given site. A hierarchy level picks the SQL: module-type levels use fixed
 * category configuration queries, and org-master levels look up a pair of queries by source key in
 * a static table. Both public methods remove duplicate ids, pass them to Dapper's list expansion
 * for IN @Ids, and run the query through the base class's ExecuteQueryAsync.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    public class HierarchySourceRepo : BaseRepo
    {
        /// <summary>
        /// A level's SourceKey must match one of these exactly, because the table below uses the
        /// dictionary's default case-sensitive string comparison.
        /// </summary>
        public const string DepartmentsKey = "departments";
        public const string SectionsKey = "sections";
        public const string ZonesKey = "zones";
        public const string ProcessesKey = "processes";

        private sealed class SourceQueries
        {
            public SourceQueries(string recordsQuery, string siteQuery)
            {
                RecordsQuery = recordsQuery;
                SiteQuery = siteQuery;
            }

            public string RecordsQuery { get; }

            public string SiteQuery { get; }
        }

        /// <summary>
        /// Each entry pairs a records query with a site query. The processes site query is null, so
        /// GetIdsAvailableOnSiteAsync returns the ids unfiltered for that source. Every records
        /// query aliases its name column to Name, so all sources map onto one record type.
        /// </summary>
        private static readonly Dictionary<string, SourceQueries> OrgMasterSources =
            new Dictionary<string, SourceQueries>
            {
                [DepartmentsKey] = new SourceQueries(
                    @"SELECT id AS Id, name AS Name
                      FROM departments
                      WHERE organisation_id = @OrgId AND status = @Status AND id IN @Ids;",
                    @"SELECT DISTINCT department_id
                      FROM department_sites
                      WHERE department_id IN @Ids AND status = @Status AND site_id = @SiteId;"),
                [SectionsKey] = new SourceQueries(
                    @"SELECT id AS Id, name AS Name
                      FROM organisation_sections
                      WHERE organisation_id = @OrgId AND status = @Status AND id IN @Ids;",
                    @"SELECT DISTINCT section_id
                      FROM section_sites
                      WHERE section_id IN @Ids AND organisation_id = @OrgId
                        AND status = @Status AND site_id = @SiteId;"),
                [ZonesKey] = new SourceQueries(
                    @"SELECT id AS Id, zone_name AS Name
                      FROM zones
                      WHERE organisation_id = @OrgId AND status = @Status AND id IN @Ids;",
                    @"SELECT DISTINCT zone_id
                      FROM zone_sites
                      WHERE zone_id IN @Ids AND organisation_id = @OrgId
                        AND status = @Status AND site_id = @SiteId;"),
                [ProcessesKey] = new SourceQueries(
                    @"SELECT id AS Id, process_name AS Name
                      FROM process_lists
                      WHERE organisation_id = @OrgId AND status = @Status AND id IN @Ids;",
                    null)
            };

        /// <summary>
        /// Returns only published categories of the level's source module, which is why the
        /// parameter object carries SourceModuleId.
        /// </summary>
        private const string ModuleTypeRecordsQuery = @"
            SELECT id AS Id, name AS Name
            FROM category_configurations
            WHERE organisation_id = @OrgId AND module_id = @SourceModuleId
              AND status = @Status AND is_published = 1 AND id IN @Ids;";

        /// <summary>
        /// Rows whose site_id is -1 match as well as rows for the requested site.
        /// </summary>
        private const string ModuleTypeSiteQuery = @"
            SELECT DISTINCT category_id
            FROM category_configurations_sites
            WHERE category_id IN @Ids AND status = @Status AND site_id IN (@SiteId, -1);";

        public HierarchySourceRepo(string connectionString) : base(connectionString)
        {
        }

        /// <summary>
        /// The null check is needed because Dictionary.ContainsKey throws on a null key.
        /// </summary>
        public static bool IsSupportedSourceKey(string sourceKey)
        {
            return sourceKey != null && OrgMasterSources.ContainsKey(sourceKey);
        }

        public async Task<List<HierarchySourceRecordDbo>> GetActiveRecordsAsync(
            ModuleHierarchyLevelDbo level, int orgId, List<int> ids)
        {
            string query = GetRecordsQuery(level);
            // An unknown source gives no query, and an empty id list has nothing to match, so both
            // cases return an empty list without running a query.
            if (query == null || ids == null || !ids.Any())
            {
                return new List<HierarchySourceRecordDbo>();
            }

            // One parameter object serves every records query. Distinct turns ids [3, 3, 5] into
            // [3, 5] before Dapper expands them into the IN list.
            object parameters = new
            {
                OrgId = orgId,
                SourceModuleId = level.SourceModuleId,
                Ids = ids.Distinct().ToList(),
                Status = RecordStatus.Active
            };

            return await ExecuteQueryAsync(async connection =>
            {
                IEnumerable<HierarchySourceRecordDbo> records =
                    await connection.QueryAsync<HierarchySourceRecordDbo>(query, parameters).ConfigureAwait(false);
                return records.ToList();
            }).ConfigureAwait(false);
        }

        public async Task<List<int>> GetIdsAvailableOnSiteAsync(
            ModuleHierarchyLevelDbo level, int orgId, List<int> ids, int siteId)
        {
            if (ids == null || !ids.Any())
            {
                return new List<int>();
            }

            // With no site query, as for processes or a key missing from the table, every distinct
            // id is treated as available on the site.
            string query = GetSiteQuery(level);
            if (query == null)
            {
                return ids.Distinct().ToList();
            }

            object parameters = new
            {
                OrgId = orgId,
                SiteId = siteId,
                Ids = ids.Distinct().ToList(),
                Status = RecordStatus.Active
            };

            return await ExecuteQueryAsync(async connection =>
            {
                // Only ids with an active link to the site come back, each once because of
                // DISTINCT, in no guaranteed order.
                IEnumerable<int> found = await connection.QueryAsync<int>(query, parameters).ConfigureAwait(false);
                return found.ToList();
            }).ConfigureAwait(false);
        }

        private static string GetRecordsQuery(ModuleHierarchyLevelDbo level)
        {
            if (level.SourceType == HierarchySourceType.ModuleType)
            {
                return ModuleTypeRecordsQuery;
            }

            SourceQueries queries;
            // Levels of any other source type, and org-master levels whose key is null or unknown,
            // get null, which the caller turns into an empty list.
            return level.SourceType == HierarchySourceType.OrgMaster
                && level.SourceKey != null
                && OrgMasterSources.TryGetValue(level.SourceKey, out queries)
                    ? queries.RecordsQuery
                    : null;
        }

        private static string GetSiteQuery(ModuleHierarchyLevelDbo level)
        {
            if (level.SourceType == HierarchySourceType.ModuleType)
            {
                return ModuleTypeSiteQuery;
            }

            SourceQueries queries;
            // Apart from module types, the key alone selects the site query here, without the
            // OrgMaster check that GetRecordsQuery applies.
            return level.SourceKey != null && OrgMasterSources.TryGetValue(level.SourceKey, out queries)
                ? queries.SiteQuery
                : null;
        }
    }
}

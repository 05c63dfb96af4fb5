/*
 * Keeps the projects of an organisation and their site mappings. Each read opens the repository's
 * connection through OpenConnection and releases it in finally with the flag that call returned.
 * The write methods do neither; they run on _conn with the MySqlTransaction the caller passes, so
 * the caller must open the connection, begin the transaction on it and commit. Reads return only
 * rows whose status is RecordStatus.Active, which is how soft-deleted projects, mappings and sites
 * drop out of every list. The listing query is assembled from fixed SQL fragments, and its sort
 * columns are limited to a fixed map.
 */
using Dapper;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using IncidentReporter.DAL.Models;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// Projects of an organisation and the sites each project is mapped to (projects,
    /// project_sites), kept the way ZonesRepo keeps zones and zone_sites: soft deletes through
    /// status, writes on the caller's transaction.
    /// </summary>
    public class ProjectsRepo : BaseRepo
    {
        /// <summary>
        /// Every write runs on _conn, so a transaction passed to the writes must be begun on this
        /// same connection.
        /// </summary>
        public ProjectsRepo(MySqlConnection conn) : base(conn) { }

        public ProjectsRepo(string connectionString)
            : base(connectionString)
        {
        }

        public async Task<bool> IsProjectNameDuplicateAsync(string name, int orgId)
        {
            // The flag from OpenConnection is handed to CloseConnection in finally, so that step
            // runs on every exit, including a failed query; each read below repeats this pattern.
            bool isopened = false;
            try
            {
                isopened = OpenConnection();
                // Only active projects count, so the name of a soft-deleted project can be reused.
                var count = await _conn.ExecuteScalarAsync<int>(
                    @"SELECT COUNT(1) FROM projects WHERE organisation_id = @OrgId AND project_name = @Name AND status = @Status",
                    new { OrgId = orgId, Name = name, Status = (int)RecordStatus.Active }).ConfigureAwait(false);
                return count > 0;
            }
            finally
            {
                CloseConnection(isopened);
            }
        }

        public async Task<bool> IsProjectNameDuplicateForUpdateAsync(string name, int orgId, int projectId)
        {
            bool isopened = false;
            try
            {
                isopened = OpenConnection();
                // Excluding projectId lets a project keep its own name on update, while another
                // active project with that name still counts as a duplicate.
                var count = await _conn.ExecuteScalarAsync<int>(
                    @"SELECT COUNT(1) FROM projects WHERE organisation_id = @OrgId AND project_name = @Name AND id != @ProjectId AND status = @Status",
                    new { OrgId = orgId, Name = name, ProjectId = projectId, Status = (int)RecordStatus.Active }).ConfigureAwait(false);
                return count > 0;
            }
            finally
            {
                CloseConnection(isopened);
            }
        }

        /// <summary>
        /// Returns null when there is no active project with this id.
        /// </summary>
        public async Task<ProjectDetailsDbo> GetProjectDetailsByIdAsync(int projectId)
        {
            bool isopened = false;
            try
            {
                isopened = OpenConnection();
                var query = @"SELECT p.id as Id, p.project_name as Name, p.description as Description,
                                       p.organisation_id as OrganisationId, p.created_by as CreatedBy,
                                       p.modified_by as ModifiedBy, p.created_on as CreatedOn,
                                       p.modified_on as ModifiedOn, p.status as Status
                                       FROM projects p
                                       WHERE p.id = @ProjectId
                                       AND p.status = @Status";
                return await _conn.QueryFirstOrDefaultAsync<ProjectDetailsDbo>(query,
                    new { ProjectId = projectId, Status = (int)RecordStatus.Active }).ConfigureAwait(false);
            }
            finally
            {
                CloseConnection(isopened);
            }
        }

        public async Task<List<ProjectSiteDetailsDbo>> GetSitesByProjectIdAsync(int projectId)
        {
            bool isopened = false;
            try
            {
                isopened = OpenConnection();
                // The inner join and both status filters drop inactive mappings and mappings whose
                // site is inactive or gone, so a project can list fewer sites than it has mapping
                // rows.
                var query = @"SELECT ps.project_id as ProjectId,
                                       ps.site_id as SiteId, il.location_name as SiteName
                                       FROM project_sites ps
                                       INNER JOIN incident_locations il ON ps.site_id = il.id
                                       WHERE ps.project_id = @ProjectId AND ps.status = @Status
                                       AND il.status = @Status";
                var result = await _conn.QueryAsync<ProjectSiteDetailsDbo>(query,
                    new { ProjectId = projectId, Status = (int)RecordStatus.Active }).ConfigureAwait(false);
                return result.ToList();
            }
            finally
            {
                CloseConnection(isopened);
            }
        }

        /// <summary>
        /// Sites of several projects in one query; an empty or null list returns at once.
        /// </summary>
        public async Task<List<ProjectSiteDetailsDbo>> GetSitesByProjectIdsAsync(List<int> projectIds)
        {
            if (projectIds == null || !projectIds.Any())
                return new List<ProjectSiteDetailsDbo>();

            bool isopened = false;
            try
            {
                isopened = OpenConnection();
                // Dapper expands @ProjectIds into one parameter per id, so [1, 2] becomes IN
                // (@ProjectIds1, @ProjectIds2). Rows of all the projects come back in one list, to
                // be told apart by ProjectId.
                var query = @"SELECT ps.project_id as ProjectId,
                                       ps.site_id as SiteId, il.location_name as SiteName
                                       FROM project_sites ps
                                       INNER JOIN incident_locations il ON ps.site_id = il.id
                                       WHERE ps.project_id IN @ProjectIds AND ps.status = @Status
                                       AND il.status = @Status";
                var result = await _conn.QueryAsync<ProjectSiteDetailsDbo>(query,
                    new { ProjectIds = projectIds, Status = (int)RecordStatus.Active }).ConfigureAwait(false);
                return result.ToList();
            }
            finally
            {
                CloseConnection(isopened);
            }
        }

        /// <summary>
        /// The active projects of the organisation mapped to any of the given sites; with no
        /// site ids, every active project of the organisation.
        /// </summary>
        public async Task<List<ProjectDropdownDto>> GetSitesByProjectIdsAsync(int orgId, List<int> siteIds)
        {
            // This overload returns projects, not sites. DISTINCT keeps a project once when
            // several of its mapped sites match. Without a site filter, the LEFT JOIN also lists
            // projects with no active mapping; with a filter, those drop out because their null
            // site_id matches no IN list.
            string query = @"
                SELECT DISTINCT p.id AS Id, p.project_name AS ProjectName
                FROM projects p
                LEFT JOIN project_sites ps ON ps.project_id = p.id AND ps.status = @Status
                WHERE p.organisation_id = @OrgId AND p.status = @Status";
            // The IN clause is added only for a non-empty list; SiteIds is still passed below but
            // is unused when null or empty.
            if (siteIds != null && siteIds.Any())
                query += " AND ps.site_id IN @SiteIds";
            query += " ORDER BY p.project_name ASC";

            bool isopened = false;
            try
            {
                isopened = OpenConnection();
                var result = await _conn.QueryAsync<ProjectDropdownDto>(query,
                    new { OrgId = orgId, SiteIds = siteIds, Status = (int)RecordStatus.Active }).ConfigureAwait(false);
                return result.ToList();
            }
            finally
            {
                CloseConnection(isopened);
            }
        }

        public async Task<List<ProjectDropdownDto>> GetProjectsByOrganisationIdAsync(int orgId)
        {
            bool isopened = false;
            try
            {
                isopened = OpenConnection();
                // Unlike the overload above, this ignores site mappings entirely.
                var result = await _conn.QueryAsync<ProjectDropdownDto>(@"
                    SELECT p.id AS Id, p.project_name AS ProjectName
                    FROM projects p
                    WHERE p.organisation_id = @OrgId AND p.status = @Status
                    ORDER BY p.project_name ASC",
                    new { OrgId = orgId, Status = (int)RecordStatus.Active }).ConfigureAwait(false);
                return result.ToList();
            }
            finally
            {
                CloseConnection(isopened);
            }
        }

        public async Task<ProjectListResult> GetAllProjectsAsync(int orgId, ProjectFilterDto filter)
        {
            bool isopened = false;
            try
            {
                // The main query and countQuery start with the same joins and WHERE and receive
                // the same filter fragments, so TotalCount counts exactly the projects the filters
                // match, before paging.
                var query = new StringBuilder(@"
                SELECT p.id AS Id, p.project_name AS Name, p.description AS Description,
                       p.organisation_id AS OrganisationId, p.created_on AS CreatedOn,
                       p.modified_on AS ModifiedOn, p.created_by AS CreatedBy,
                       p.modified_by AS ModifiedBy, p.status AS Status
                FROM projects p
                LEFT JOIN project_sites ps ON p.id = ps.project_id AND ps.status = @Status
                LEFT JOIN incident_locations il ON ps.site_id = il.id AND il.status = @Status
                WHERE p.organisation_id = @OrgId AND p.status = @Status ");
                // The site join yields one row per active site, so the count uses DISTINCT p.id,
                // and a project on three sites counts once.
                var countQuery = new StringBuilder(@"
                SELECT COUNT(DISTINCT p.id)
                FROM projects p
                LEFT JOIN project_sites ps ON p.id = ps.project_id AND ps.status = @Status
                LEFT JOIN incident_locations il ON ps.site_id = il.id AND il.status = @Status
                WHERE p.organisation_id = @OrgId AND p.status = @Status ");

                // One DynamicParameters object serves both queries; @Offset and @PageSize are
                // added for the main query and are unused by the count.
                var parameters = new DynamicParameters();
                parameters.Add("@OrgId", orgId);
                parameters.Add("@Status", (int)RecordStatus.Active);

                if (filter != null && filter.SiteIds != null && filter.SiteIds.Any())
                {
                    query.Append(" AND ps.site_id IN @SiteIds ");
                    countQuery.Append(" AND ps.site_id IN @SiteIds ");
                    parameters.Add("@SiteIds", filter.SiteIds);
                }
                if (filter != null && !string.IsNullOrWhiteSpace(filter.SearchTerm))
                {
                    // The search also matches site names, so a project is found when any active
                    // site mapped to it matches. The term is trimmed and wrapped in % for a
                    // contains match, so " north " becomes %north%.
                    var search = " AND (p.project_name LIKE @SearchTerm OR p.description LIKE @SearchTerm OR il.location_name LIKE @SearchTerm) ";
                    query.Append(search);
                    countQuery.Append(search);
                    parameters.Add("@SearchTerm", $"%{filter.SearchTerm.Trim()}%");
                }

                // GROUP BY p.id folds the per-site rows back into one row per project; only the
                // main query needs it.
                query.Append(" GROUP BY p.id ");

                var orderByClauses = new List<string>();
                if (filter?.SortingColumn != null)
                {
                    // Example: SortingColumn ["name", "bogus", "createdon"] with SortingOrder
                    // ["desc", "asc"] gives ORDER BY p.project_name DESC, p.created_on ASC. The
                    // unknown column is skipped but still uses up index 1, and index 2 has no
                    // order entry, so it defaults to ASC.
                    for (int i = 0; i < filter.SortingColumn.Count; i++)
                    {
                        // Only column names from the fixed map reach the SQL text; anything else
                        // maps to an empty string and is skipped.
                        string dbCol = ReturnDBColumnNameProjects(filter.SortingColumn[i]);
                        if (string.IsNullOrEmpty(dbCol)) continue;
                        string order = (filter.SortingOrder != null && filter.SortingOrder.Count > i &&
                                        filter.SortingOrder[i]?.ToUpper() == "DESC") ? "DESC" : "ASC";
                        orderByClauses.Add($"{dbCol} {order}");
                    }
                }
                query.Append(orderByClauses.Any() ? " ORDER BY " + string.Join(", ", orderByClauses) : " ORDER BY p.project_name ASC ");

                // Paging applies only when both numbers are positive; otherwise every matching
                // project is returned. Page 3 with size 20 gives an offset of (3 - 1) * 20 = 40,
                // so rows 41 to 60.
                if (filter != null && filter.PageNumber > 0 && filter.PageSize > 0)
                {
                    query.Append(" LIMIT @Offset, @PageSize ");
                    parameters.Add("@PageSize", filter.PageSize);
                    parameters.Add("@Offset", (filter.PageNumber - 1) * filter.PageSize);
                }

                // The connection is opened only after the SQL is built, and the count runs before
                // the page query on the same connection.
                isopened = OpenConnection();
                var result = new ProjectListResult();
                result.TotalCount = await _conn.ExecuteScalarAsync<int>(countQuery.ToString(), parameters).ConfigureAwait(false);
                result.Projects = (await _conn.QueryAsync<ProjectDetailsDbo>(query.ToString(), parameters).ConfigureAwait(false)).ToList();
                return result;
            }
            finally
            {
                CloseConnection(isopened);
            }
        }

        private string ReturnDBColumnNameProjects(string column)
        {
            // Matching ignores case through ToLower; null falls to the default and yields an empty
            // string.
            switch (column?.ToLower())
            {
                case "name":
                case "projectname":
                    return "p.project_name";
                case "description":
                    return "p.description";
                case "createdon":
                    return "p.created_on";
                case "modifiedon":
                    return "p.modified_on";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Runs on the caller's transaction; the project is saved active and its new id returned.
        /// </summary>
        public async Task<int> CreateProjectRecordAsync(ProjectDetailsDbo project, MySqlTransaction transaction)
        {
            // The INSERT and SELECT LAST_INSERT_ID() run as one command on the same connection, so
            // the scalar read back is the id this insert generated.
            const string insertProject =
                @"INSERT INTO projects (project_name, description,
                                  organisation_id, created_by, modified_by, created_on,
                                  modified_on, status)
                                  VALUES (@Name, @Description, @OrganisationId, @CreatedBy,
                                  @ModifiedBy, @CreatedOn, @ModifiedOn, @Status);
                                   SELECT LAST_INSERT_ID();";

            // Status is set on the caller's object before the insert, so afterwards the passed DBO
            // reads Active whatever it held before.
            project.Status = RecordStatus.Active;
            return await _conn.ExecuteScalarAsync<int>(insertProject, project, transaction).ConfigureAwait(false);
        }

        public async Task<bool> UpdateProjectAsync(ProjectDetailsDbo project, MySqlTransaction transaction)
        {
            // Status is left unchanged, and the organisation in the WHERE means a project id from
            // another organisation changes nothing, so the method returns false.
            var updateQuery = @"UPDATE projects SET project_name = @Name,
                                description = @Description,
                                modified_by = @ModifiedBy, modified_on = @ModifiedOn
                                WHERE id = @Id
                                AND organisation_id = @OrganisationId";
            var rowsaffected = await _conn.ExecuteAsync(updateQuery, project, transaction).ConfigureAwait(false);
            return rowsaffected > 0;
        }

        public async Task InsertProjectSiteMappingsAsync(ProjectSiteDbo mapping, List<int> siteIds, MySqlTransaction transaction)
        {
            // The Select is lazy, and Dapper enumerates it and runs the INSERT once per site id.
            // An empty list inserts nothing and a null list throws. Any Status on mapping is
            // ignored, and each new row takes CreatedBy and CreatedOn as its modified values too.
            var mappings = siteIds.Select(siteId => new
            {
                mapping.ProjectId,
                SiteId = siteId,
                mapping.OrganisationId,
                mapping.CreatedBy,
                mapping.CreatedOn,
                Status = (int)RecordStatus.Active
            });
            var insertMapping = @"INSERT INTO project_sites (project_id, site_id, organisation_id,
                                 created_by, modified_by, created_on, modified_on, status)
                                 VALUES (@ProjectId, @SiteId, @OrganisationId, @CreatedBy,
                                 @CreatedBy, @CreatedOn, @CreatedOn, @Status)";

            await _conn.ExecuteAsync(insertMapping, mappings, transaction).ConfigureAwait(false);
        }

        public async Task SoftDeleteProjectSiteMappingsAsync(int projectId, int modifiedBy, MySqlTransaction transaction)
        {
            // Only active mappings change, so mappings retired earlier keep their old modified_by
            // and modified_on. The time comes from the database's UTC_TIMESTAMP rather than the
            // application's clock.
            const string sql = "UPDATE project_sites SET status = @Status, " +
                                "modified_by = @ModifiedBy, modified_on = UTC_TIMESTAMP() " +
                                "WHERE project_id = @ProjectId AND status = @ActiveStatus";

            await _conn.ExecuteAsync(sql, new
            {
                ProjectId = projectId,
                ModifiedBy = modifiedBy,
                Status = (int)RecordStatus.Inactive,
                ActiveStatus = (int)RecordStatus.Active
            }, transaction).ConfigureAwait(false);
        }

        public async Task<bool> SoftDeleteProjectByIdAsync(int projectId, int modifiedBy, MySqlTransaction transaction)
        {
            // There is no status or organisation filter, so any project with this id is marked
            // inactive. Its site mappings stay as they are; SoftDeleteProjectSiteMappingsAsync
            // retires those.
            const string sql = "UPDATE projects SET status = @Status, " +
                                "modified_by = @ModifiedBy, modified_on = UTC_TIMESTAMP() " +
                                "WHERE id = @ProjectId";

            var rows = await _conn.ExecuteAsync(sql, new
            {
                ProjectId = projectId,
                ModifiedBy = modifiedBy,
                Status = (int)RecordStatus.Inactive
            }, transaction).ConfigureAwait(false);

            return rows > 0;
        }
    }
}

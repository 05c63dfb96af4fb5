/*
 * Runs the create, read, update and soft-delete operations for projects that belong to an
 * organisation, and the links between projects and sites. Each public method first looks up the
 * organisation, then checks that the project belongs to it, then calls ProjectsRepo, and returns a
 * BaseResponse that starts as Fail. All repositories share the one MySqlConnection built in the
 * constructor. The create, update and delete methods open that connection and start a transaction,
 * and pass the transaction only to the repository calls that write. Exceptions are caught, logged
 * through LogError and turned into an Error response with a generic message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;

namespace IncidentReporter.API.BLL
{
    /// <summary>
    /// Each instance holds one connection and one user context, so it is meant to serve a single
    /// request and its calls.
    /// </summary>
    public class ProjectsBLL : BaseBLL
    {
        /// <summary>
        /// Built on the same connection as the OrganisationRepo instances made in each method, so
        /// all their queries run over that one connection.
        /// </summary>
        private readonly ProjectsRepo _repo;
        /// <summary>
        /// Supplies CurentUserId, which is stamped into the CreatedBy and ModifiedBy fields and the
        /// soft-delete calls.
        /// </summary>
        private readonly RequestParams _currentUserDetails;
        private readonly string _connectionString;
        /// <summary>
        /// Created unopened here. The write methods call Open on it, and the read methods use it as
        /// the repositories receive it.
        /// </summary>
        private readonly MySqlConnection _conn;

        public ProjectsBLL(string connectionString, RequestParams currentUserDetails)
        {
            _connectionString = connectionString;
            _conn = new MySqlConnection(_connectionString);
            _repo = new ProjectsRepo(_conn);
            _currentUserDetails = currentUserDetails;
        }

        /// <summary>
        /// Checks in order that the organisation exists, that the name is present and that the
        /// trimmed name is unique within the organisation. It then inserts the project and, if site
        /// ids are given, its site mappings, and commits both together.
        /// </summary>
        public async Task<BaseResponse> CreateProjectAsync(CreateProjectRequestDto request, int orgId)
        {
            // Any path that returns without setting Status stays Fail. The validation branches
            // below set it to Error instead.
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // The connection must be open before BeginTransaction. The checks that follow run
                // after the transaction has started but are not given it.
                _conn.Open();
                MySqlTransaction transaction = _conn.BeginTransaction();

                var orgRepo = new OrganisationRepo(_conn);
                var org = await orgRepo.GetOrgById(orgId);
                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    response.Status = ResponseStatus.Error;
                    return response;
                }
                // A name of only spaces, such as "   ", counts as missing here, because the
                // trimmed value would be empty.
                if (string.IsNullOrWhiteSpace(request.ProjectName))
                {
                    response.Message = "Project name is required.";
                    response.HttpStatusCode = 400;
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                // The check uses the trimmed name, the same value that is stored, so "Alpha " and
                // "Alpha" are treated as one name.
                bool isDuplicate = await _repo.IsProjectNameDuplicateAsync(request.ProjectName.Trim(), orgId);
                if (isDuplicate)
                {
                    response.Message = "Duplicate project name.";
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                // CreatedOn and ModifiedOn call DateTime.UtcNow separately, so they may differ by
                // a few ticks.
                var project = new ProjectDetailsDbo
                {
                    Name = request.ProjectName.Trim(),
                    Description = request.Description?.Trim(),
                    OrganisationId = orgId,
                    CreatedBy = _currentUserDetails.CurentUserId,
                    ModifiedBy = _currentUserDetails.CurentUserId,
                    CreatedOn = DateTime.UtcNow,
                    ModifiedOn = DateTime.UtcNow,
                    Status = RecordStatus.Active
                };

                // The id returned by the insert is written back onto the object. The site mappings
                // need it, and it appears in the response data.
                project.Id = await _repo.CreateProjectRecordAsync(project, transaction);

                // A null or empty SiteIds list creates the project with no site mappings, not an
                // error.
                if (request.SiteIds != null && request.SiteIds.Any())
                {
                    var mapping = new ProjectSiteDbo
                    {
                        ProjectId = project.Id,
                        OrganisationId = orgId,
                        CreatedBy = _currentUserDetails.CurentUserId,
                        CreatedOn = DateTime.UtcNow
                    };
                    // One template row is passed with the id list. ProjectId, OrganisationId and
                    // the audit fields come from the template, and each id supplies the site.
                    await _repo.InsertProjectSiteMappingsAsync(mapping, request.SiteIds, transaction);
                }

                // The project row and its mappings become visible only here. An exception before
                // this point skips the commit and goes to the catch.
                transaction.Commit();
                response.Data = new { Project = project };
                response.Message = "Project created successfully.";
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "CreateProjectAsync");
            }
            return response;
        }

        /// <summary>
        /// The projectId from the route is copied onto the request, so any ProjectId in the body is
        /// ignored. The method then validates, updates the name and description, and replaces the
        /// site mappings only if the set of site ids has changed.
        /// </summary>
        public async Task<BaseResponse> UpdateProjectAsync(UpdateProjectRequestDto request, int orgId, int projectId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                _conn.Open();
                MySqlTransaction transaction = _conn.BeginTransaction();

                var orgRepo = new OrganisationRepo(_conn);
                var org = await orgRepo.GetOrgById(orgId);
                request.ProjectId = projectId;
                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    return response;
                }
                // The failures in this method only set a message and an HTTP code, so Status stays
                // Fail, unlike the Error status used in CreateProjectAsync.
                if (request.ProjectId <= 0 || string.IsNullOrWhiteSpace(request.ProjectName))
                {
                    response.Message = "Invalid project name or ID.";
                    response.HttpStatusCode = 400;
                    return response;
                }

                var existingProject = await _repo.GetProjectDetailsByIdAsync(request.ProjectId);
                // A project from another organisation is reported as not found, so the caller
                // cannot tell whether that id exists elsewhere.
                if (existingProject == null || existingProject.OrganisationId != orgId)
                {
                    response.Message = "Project not found.";
                    response.HttpStatusCode = 404;
                    return response;
                }

                // Unlike the create check, this one is given the project's own id, presumably so
                // that keeping the same name does not count as a duplicate of itself.
                bool isDuplicate = await _repo.IsProjectNameDuplicateForUpdateAsync(request.ProjectName.Trim(), orgId, request.ProjectId);
                if (isDuplicate)
                {
                    response.Message = "Duplicate project name.";
                    return response;
                }

                existingProject.Name = request.ProjectName.Trim();
                existingProject.Description = request.Description?.Trim();
                existingProject.ModifiedBy = _currentUserDetails.CurentUserId;
                existingProject.ModifiedOn = DateTime.UtcNow;

                var success = await _repo.UpdateProjectAsync(existingProject, transaction);

                // A false result from the repository rolls back the transaction before any site
                // mapping is touched.
                if (!success)
                {
                    transaction.Rollback();
                    response.Message = "Project update failed.";
                    return response;
                }

                var currentSiteMappings = await _repo.GetSitesByProjectIdAsync(existingProject.Id);
                // Both lists are sorted so that order does not matter. For example, current [3,1]
                // and requested [1,3] both become [1,3], the sequences are equal and the mappings
                // are left as they are.
                var currentSiteIds = currentSiteMappings.Select(s => s.SiteId).OrderBy(x => x).ToList();
                // A null SiteIds is treated as an empty list. If the project has sites, the lists
                // differ, so every mapping is soft-deleted and none is added.
                var requestedSiteIds = (request.SiteIds ?? new List<int>()).OrderBy(x => x).ToList();

                // Duplicates count in the comparison: requested [1,1,3] against current [1,3] is
                // not equal, so the mappings are replaced.
                if (!currentSiteIds.SequenceEqual(requestedSiteIds))
                {
                    // Every current mapping is soft-deleted before the requested set is inserted,
                    // so a changed list fully replaces the old one rather than merging with it.
                    await _repo.SoftDeleteProjectSiteMappingsAsync(existingProject.Id, _currentUserDetails.CurentUserId, transaction);
                    if (requestedSiteIds.Any())
                    {
                        var mapping = new ProjectSiteDbo
                        {
                            ProjectId = existingProject.Id,
                            OrganisationId = orgId,
                            CreatedBy = _currentUserDetails.CurentUserId,
                            CreatedOn = DateTime.UtcNow
                        };
                        await _repo.InsertProjectSiteMappingsAsync(mapping, requestedSiteIds, transaction);
                    }
                }

                // The commit applies the project update and the mapping changes together.
                transaction.Commit();
                response.Status = ResponseStatus.Success;
                response.Message = "Project updated successfully.";
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "UpdateProjectAsync");
            }
            return response;
        }

        /// <summary>
        /// Read-only: no connection is opened here and no transaction is used. The project and its
        /// site mappings are returned together.
        /// </summary>
        public async Task<BaseResponse> GetProjectByIdAsync(int orgId, int projectId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var orgRepo = new OrganisationRepo(_conn);
                var org = await orgRepo.GetOrgById(orgId);
                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    return response;
                }

                var project = await _repo.GetProjectDetailsByIdAsync(projectId);
                if (project == null || project.OrganisationId != orgId)
                {
                    response.Message = "Project not found.";
                    response.HttpStatusCode = 404;
                    return response;
                }

                // Site lookup uses the projectId parameter after the ownership check has passed.
                var sites = await _repo.GetSitesByProjectIdAsync(projectId);
                response.Data = new { Project = project, Sites = sites };
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "GetProjectByIdAsync");
            }
            return response;
        }

        /// <summary>
        /// Fetches one filtered page of projects, then loads the sites for all of them in a single
        /// query and groups them onto each project in memory.
        /// </summary>
        public async Task<BaseResponse> GetAllProjectsAsync(int orgId, ProjectFilterDto filter)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var orgRepo = new OrganisationRepo(_conn);
                var org = await orgRepo.GetOrgById(orgId);
                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    return response;
                }

                var result = await _repo.GetAllProjectsAsync(orgId, filter);

                // The sites query is skipped when there are no projects, so it is never given an
                // empty id list.
                if (result?.Projects != null && result.Projects.Any())
                {
                    var projectIds = result.Projects.Select(p => p.Id).ToList();
                    var allSites = await _repo.GetSitesByProjectIdsAsync(projectIds);

                    foreach (var project in result.Projects)
                    {
                        // Matching in memory goes through allSites once per project. For 3
                        // projects and 10 sites that is 30 comparisons.
                        project.Sites = allSites.Where(s => s.ProjectId == project.Id).ToList();
                    }
                }

                // TotalCount is sent only when paging is requested. PageNumber 0 with PageSize 0
                // gives null, while PageNumber 2 with PageSize 0 still includes the count.
                response.Data = new
                {
                    Projects = result.Projects,
                    TotalCount = (filter.PageNumber > 0 || filter.PageSize > 0) ? result.TotalCount : (int?)null
                };
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "GetAllProjectsAsync");
            }
            return response;
        }

        /// <summary>
        /// Soft-deletes the project and then all its site mappings inside one transaction, after
        /// the same organisation and ownership checks as the other methods.
        /// </summary>
        public async Task<BaseResponse> DeleteProjectByIdAsync(int orgId, int projectId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                _conn.Open();
                MySqlTransaction transaction = _conn.BeginTransaction();

                var orgRepo = new OrganisationRepo(_conn);
                var org = await orgRepo.GetOrgById(orgId);
                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    return response;
                }

                var project = await _repo.GetProjectDetailsByIdAsync(projectId);
                if (project == null || project.OrganisationId != orgId)
                {
                    response.Message = "Project not found.";
                    response.HttpStatusCode = 404;
                    return response;
                }

                // The mappings are soft-deleted only after the project's own soft-delete reports
                // success. A false result rolls back and returns Fail.
                var success = await _repo.SoftDeleteProjectByIdAsync(projectId, _currentUserDetails.CurentUserId, transaction);
                if (!success)
                {
                    transaction.Rollback();
                    response.Message = "Project deletion failed.";
                    return response;
                }

                // The result of this call is not checked, so a project with no mappings still
                // commits.
                await _repo.SoftDeleteProjectSiteMappingsAsync(projectId, _currentUserDetails.CurentUserId, transaction);

                transaction.Commit();
                response.Message = "Project deleted successfully.";
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "DeleteProjectByIdAsync");
            }
            return response;
        }

        /// <summary>
        /// Returns only the site mappings of a project, after the organisation and ownership
        /// checks. It is read-only and opens no transaction.
        /// </summary>
        public async Task<BaseResponse> GetSitesByProjectIdAsync(int orgId, int projectId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var orgRepo = new OrganisationRepo(_conn);
                var org = await orgRepo.GetOrgById(orgId);
                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    return response;
                }

                var project = await _repo.GetProjectDetailsByIdAsync(projectId);
                if (project == null || project.OrganisationId != orgId)
                {
                    response.Message = "Project not found.";
                    response.HttpStatusCode = 404;
                    return response;
                }

                var sites = await _repo.GetSitesByProjectIdAsync(projectId);
                response.Data = new { Sites = sites };
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "GetSitesByProjectIdAsync");
            }
            return response;
        }
        /// <summary>
        /// Lists the organisation's projects through a repository call separate from the filtered
        /// GetAllProjectsAsync, with no paging, filter or site data.
        /// </summary>
        public async Task<BaseResponse> GetProjectsAsync(int orgId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var orgRepo = new OrganisationRepo(_conn);
                var org = await orgRepo.GetOrgById(orgId);
                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    return response;
                }

                var projects = await _repo.GetProjectsByOrganisationIdAsync(orgId);
                response.Data = new { Projects = projects };
                response.Status = ResponseStatus.Success;
                response.Message = "Projects fetched successfully.";
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "GetProjectsAsync");
            }
            return response;
        }

        /// <summary>
        /// Calls the repository overload that takes an organisation id and a list of ids, and wraps
        /// the result under the key Projects.
        /// </summary>
        public async Task<BaseResponse> GetSitesByProjectIdsAsync(int orgId, ProjectSitesRequestDto request)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var orgRepo = new OrganisationRepo(_conn);
                var org = await orgRepo.GetOrgById(orgId);
                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    return response;
                }

                // Only positive, distinct ids are passed on. For example, [0,5,5,-2,7] becomes
                // [5,7]. A null request or a null SiteIds list passes null to the repository.
                var data = await _repo.GetSitesByProjectIdsAsync(orgId, request?.SiteIds?.Where(x => x > 0).Distinct().ToList());
                response.Data = new { Projects = data };
                response.Status = ResponseStatus.Success;
                response.Message = "Projects fetched successfully.";
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "GetSitesByProjectIdsAsync");
            }
            return response;
        }
    }
}

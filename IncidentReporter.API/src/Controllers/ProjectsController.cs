/*
 * Routes project create, update, listing, lookup, delete and site queries for an organisation to
 * ProjectsBLL. Each action builds a new ProjectsBLL from a freshly read connection string and
 * CurrentUserDetails, awaits it and returns the BaseResponse without inspecting it. Every action
 * stacks a token check, a "Projects" module permission and an organisation-access check that reads
 * orgId from the route, so a new endpoint needs all three. Unlike the report template and trigger
 * controllers, this one keeps no connection string field and fetches it inside each action.
 */
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using System.Threading.Tasks;
using System.Web.Http;

namespace IncidentReporter.API.Controllers
{
    public class ProjectsController : BaseController
    {
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Projects", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Projects, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Project")]
        public async Task<BaseResponse> CreateProject(CreateProjectRequestDto request, int orgId)
        {
            var projectsBll = new ProjectsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await projectsBll.CreateProjectAsync(request, orgId);
        }

        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Projects", Update = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Projects, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Project/{projectId}")]
        public async Task<BaseResponse> UpdateProject(UpdateProjectRequestDto request, int orgId, int projectId)
        {
            var projectsBll = new ProjectsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await projectsBll.UpdateProjectAsync(request, orgId, projectId);
        }

        /// <summary>
        /// Filtered listing uses POST so ProjectFilterDto can travel in the body. The literal All
        /// segment under Projects keeps it apart from the POST to Project.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Projects", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Projects, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Projects/All")]
        public async Task<BaseResponse> GetAllProjects(int orgId, ProjectFilterDto filter)
        {
            var projectsBll = new ProjectsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await projectsBll.GetAllProjectsAsync(orgId, filter);
        }

        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Projects", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Projects, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Project/{projectId}")]
        public async Task<BaseResponse> GetProjectById(int orgId, int projectId)
        {
            var projectsBll = new ProjectsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await projectsBll.GetProjectByIdAsync(orgId, projectId);
        }

        /// <summary>
        /// Deletion is gated by the Update permission value, the same setting UpdateProject uses,
        /// so changing that module permission affects both actions.
        /// </summary>
        [HttpDelete]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Projects", Update = 2)]
        [Route("Organisations/{orgId}/Project/{projectId}")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Projects, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> DeleteProjectById(int orgId, int projectId)
        {
            var projectsBll = new ProjectsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await projectsBll.DeleteProjectByIdAsync(orgId, projectId);
        }

        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Projects", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Projects, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Project/{projectId}/Sites")]
        public async Task<BaseResponse> GetSitesByProjectId(int orgId, int projectId)
        {
            var projectsBll = new ProjectsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await projectsBll.GetSitesByProjectIdAsync(orgId, projectId);
        }

        /// <summary>
        /// This action and GetSitesByProjectIdsAsync pass false as the second Authorise argument,
        /// while the other actions here pass true.
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/Projects")]
        [MimetoAuthorise(ModuleName = "Projects", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Projects, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetProjectsAsync(int orgId)
        {
            var projectsBll = new ProjectsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await projectsBll.GetProjectsAsync(orgId);
        }

        /// <summary>
        /// The multi-project site lookup uses POST so the set of projects can travel in
        /// ProjectSitesRequestDto. The single-project version is the GET on
        /// Project/{projectId}/Sites.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/Projects/Sites")]
        [MimetoAuthorise(ModuleName = "Projects", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Projects, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetSitesByProjectIdsAsync(int orgId, [FromBody] ProjectSitesRequestDto request)
        {
            var projectsBll = new ProjectsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await projectsBll.GetSitesByProjectIdsAsync(orgId, request);
        }
    }
}

/*
 * Exposes a module's hierarchy under Organisations/{orgId}/Modules/{moduleId}/Hierarchy: reading
 * the whole hierarchy, and creating or updating its levels and nodes. Each action passes its route
 * values and body to a new ModuleHierarchyBll made by CreateBll from the connection string read in
 * the constructor and the caller's CurrentUserDetails, and returns the BLL's BaseResponse as is.
 * Every action checks the token and organisation access on the route orgId, but names no
 * ModuleName and carries no MimetoAuthorise permission check.
 */
using System;
using System.Threading.Tasks;
using System.Web.Http;
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models.DTOs.ModuleHierarchy;

namespace IncidentReporter.API.Controllers
{
    /// <summary>
    /// Controller for managing module hierarchies and hierarchy nodes
    /// </summary>
    public class ModuleHierarchyController : BaseController
    {
        /// <summary>
        /// Set once per controller instance and reused by CreateBll for every action.
        /// </summary>
        private readonly string _connectionString;

        public ModuleHierarchyController()
        {
            _connectionString = AppConfig.Conn("CONNECTION_STRING");
        }

        /// <summary>
        /// Gets hierarchy for an organisation/module, optionally filtered by siteId
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/Modules/{moduleId}/Hierarchy")]
        [UserOrganisationAccess(RequestPropertyName = "orgId",
            PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetHierarchyAsync(int orgId, int moduleId, int? siteId = null)
        {
            // siteId is an optional query value: GET Organisations/2/Modules/4/Hierarchy?siteId=9
            // passes 9, and the same URL without the query passes null.
            return await CreateBll().GetHierarchyAsync(orgId, moduleId, siteId);
        }

        /// <summary>
        /// Creates a hierarchy level
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/Modules/{moduleId}/Hierarchy/Levels")]
        [UserOrganisationAccess(RequestPropertyName = "orgId",
            PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> CreateHierarchyLevelAsync(int orgId, int moduleId, [FromBody] CreateHierarchyLevelRequestDto request)
        {
            // The level is created under the module named in the route; orgId, moduleId and the
            // body all go to the BLL.
            return await CreateBll().CreateLevelAsync(orgId, moduleId, request);
        }

        /// <summary>
        /// Updates an existing hierarchy level
        /// </summary>
        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/Modules/{moduleId}/Hierarchy/Levels/{levelId}")]
        [UserOrganisationAccess(RequestPropertyName = "orgId",
            PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> UpdateHierarchyLevelAsync(int orgId, int moduleId, int levelId, [FromBody] UpdateHierarchyLevelRequestDto request)
        {
            // levelId comes from the route, so the body alone does not choose which level changes.
            return await CreateBll().UpdateLevelAsync(orgId, moduleId, levelId, request);
        }

        /// <summary>
        /// Creates a hierarchy node
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/Modules/{moduleId}/Hierarchy/Nodes")]
        [UserOrganisationAccess(RequestPropertyName = "orgId",
            PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> CreateHierarchyNodeAsync(int orgId,int moduleId, [FromBody] CreateHierarchyNodeRequestDto request)
        { 
            // Like levels, nodes are created under the route's module, with the body DTO forwarded
            // unchecked.
            return await CreateBll().CreateNodeAsync(orgId, moduleId, request);
        }

        /// <summary>
        /// Updates an existing hierarchy node
        /// </summary>
        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/Modules/{moduleId}/Hierarchy/Nodes/{nodeId}")]
        [UserOrganisationAccess(RequestPropertyName = "orgId",
            PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> UpdateHierarchyNodeAsync(int orgId, int moduleId, int nodeId,[FromBody] UpdateHierarchyNodeRequestDto request)
        { 
            // nodeId comes from the route and is passed with orgId and moduleId so the BLL can
            // place the node in that module.
            return await CreateBll().UpdateNodeAsync(orgId, moduleId, nodeId, request);
        }

        /// <summary>
        /// Every action goes through here, so the connection string and current user are wired into
        /// the BLL in one place, with a new instance per call.
        /// </summary>
        private ModuleHierarchyBll CreateBll()
        {
            return new ModuleHierarchyBll(_connectionString, CurrentUserDetails);
        }
    }
}

/*
 * Exposes workflow configuration endpoints for a module within an organisation: state types,
 * workflows identified by a dimensions dictionary, and dependency-rule validation. Most actions
 * build a WorkflowsBll from CurrentUserDetails alone, forward orgId, moduleId and the body, and
 * return the BLL's BaseResponse. Only the dependency-rule validation uses the connection string
 * read in the constructor, handing it to WorkflowDependencyRulesBll. Every route requires token
 * validation, and all actions except the state-type read add an organisation access check on the
 * orgId route value.
 */
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
using System.Threading.Tasks;
using System.Web.Http;

namespace IncidentReporter.API.Controllers
{
    public class WorkflowsController : BaseController
    {

        /// <summary>
        /// Used only by ValidateDependencyRulesAsync; every WorkflowsBll here is built without it.
        /// </summary>
        private readonly string _connectionString;
        public WorkflowsController()
        {
            _connectionString = AppConfig.Conn("CONNECTION_STRING");
        }

        [HttpGet, Authorise(AuthType.TOKEN_VALIDATION), Route("Organisations/{orgId}/Modules/{moduleId}/Workflows/States/Types")]
        public async Task<BaseResponse> GetStateTypesAsync(int orgId, int moduleId)
        {
            // orgId and moduleId are passed through as-is; the controller does no range or
            // existence check on either.
            WorkflowsBll bll = new WorkflowsBll(CurrentUserDetails);
            return await bll.GetStateTypesAsync(orgId, moduleId);
        }

        /// <summary>
        /// The DTO parameter has no [FromBody], but Web API binds complex types from the request
        /// body by default, so it is still read from the content.
        /// </summary>
        [HttpPost, Authorise(AuthType.TOKEN_VALIDATION), Route("Organisations/{orgId}/Modules/{moduleId}/Workflows/States/Types")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Setup, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> CreateStateTypesAsync(int orgId, int moduleId, CreateWorkflowStateTypeRequestDto request)
        {
            var bll = new WorkflowsBll(CurrentUserDetails);

            return await bll.CreateStateTypesAsync(orgId, moduleId, request);
        }

        /// <summary>
        /// typeId names the state type to remove, and orgId and moduleId are passed along with it.
        /// </summary>
        [HttpDelete, Authorise(AuthType.TOKEN_VALIDATION), Route("Organisations/{orgId}/Modules/{moduleId}/Workflows/States/Types/{typeId}")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Setup, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> DeleteStateTypeAsync(int orgId, int moduleId, int typeId)
        {
            var bll = new WorkflowsBll(CurrentUserDetails);

            return await bll.DeleteStateTypeAsync(orgId, moduleId, typeId);
        }

        /// <summary>
        /// Create and update share CreateWorkflowRequestDto and this same route, told apart only by
        /// POST versus PUT.
        /// </summary>
        [HttpPost, Authorise(AuthType.TOKEN_VALIDATION), Route("Organisations/{orgId}/Modules/{moduleId}/Workflows")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Setup, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> CreateWorkflowAsync(int orgId, int moduleId, CreateWorkflowRequestDto request)
        {
            WorkflowsBll bll = new WorkflowsBll(CurrentUserDetails);
            return await bll.CreateWorkflowAsync(orgId, moduleId, request);
        }

        [HttpPut, Authorise(AuthType.TOKEN_VALIDATION), Route("Organisations/{orgId}/Modules/{moduleId}/Workflows")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Setup, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> UpdateWorkflowAsync(int orgId, int moduleId, CreateWorkflowRequestDto request)
        {
            WorkflowsBll bll = new WorkflowsBll(CurrentUserDetails);
            return await bll.UpdateWorkflowAsync(orgId, moduleId, request);
        }

        /// <summary>
        /// Delete takes its dimensions dictionary from the body on the same route that POST uses to
        /// create and PUT uses to update.
        /// </summary>
        [HttpDelete, Authorise(AuthType.TOKEN_VALIDATION), Route("Organisations/{orgId}/Modules/{moduleId}/Workflows")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Setup, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> DeleteWorkflowAsync(int orgId, int moduleId, EntityWorkflowDimensionsDictionaryDto request)
        {
            WorkflowsBll bll = new WorkflowsBll(CurrentUserDetails);
            // Only Dimensions is forwarded; request is dereferenced here, so a missing body raises
            // a NullReferenceException before the BLL is reached.
            return await bll.DeleteWorkflowAsync(orgId, moduleId, request.Dimensions);
        }

        /// <summary>
        /// A read exposed as POST because the dimensions dictionary that selects the workflow
        /// arrives in the body; unlike delete, the whole DTO is passed on.
        /// </summary>
        [HttpPost, Authorise(AuthType.TOKEN_VALIDATION), Route("Organisations/{orgId}/Modules/{moduleId}/Workflows/States")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Setup, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetWorkflowAsync(int orgId, int moduleId, EntityWorkflowDimensionsDictionaryDto request)
        {
            WorkflowsBll bll = new WorkflowsBll(CurrentUserDetails);
            return await bll.GetWorkflowAsync(orgId, moduleId, request);
        }


        /// <summary>
        /// Route sits in the second attribute list; placement does not change the mapping, and the
        /// path still supplies orgId and moduleId.
        /// </summary>
        [HttpPost, Authorise(AuthType.TOKEN_VALIDATION)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Setup, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route),
        Route("Organisations/{orgId}/Modules/{moduleId}/Workflows/Dependency-Rules/Validate")]
        public async Task<BaseResponse> ValidateDependencyRulesAsync(int orgId, int moduleId,
            ValidateDependencyRulesRequestDto request)
        {
            // The one action routed to WorkflowDependencyRulesBll, which needs the connection
            // string as well as the user details and is invoked through EvaluateAsync.
            var bll = new WorkflowDependencyRulesBll(_connectionString, CurrentUserDetails);
            return await bll.EvaluateAsync(orgId, moduleId, request);
        }
    }
}

/*
 * Exposes create, read, update, delete and filtered listing of processes for one organisation,
 * each route under Organisations/{orgId}/Processes. Each action is a thin pass-through: it builds
 * a new ProcessesBLL from the CONNECTION_STRING connection and the inherited CurrentUserDetails,
 * hands it the route ids and body, and returns its BaseResponse as is. Before the method body
 * runs, three attributes gate access: token validation, a Mimeto permission check on the Processes
 * module, and an organisation-access check that reads orgId from the route.
 */
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using System.Threading.Tasks;
using System.Web.Http;

namespace IncidentReporter.API.Controllers
{
    public class ProcessesController : BaseController
    {
        /// <summary>
        /// Get all processes
        /// </summary>
        /// <param name="orgId">Id of Organisation</param>
        /// <param name="filter">Filters for getting processes</param>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Processes", Read = (int)MimetoPermissionLevel.Organisation)]
        [Route("Organisations/{orgId}/Processes/All")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Processes, RequestPropertyName = nameof(orgId), PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetAllProcesses(int orgId, ProcessFilter filter)
        {
            // The filter has no binding attribute, but as a complex type Web API reads it from the
            // request body, so this listing is a POST that carries its filter in the body.
            var bll = new ProcessesBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await bll.GetAllProcessesAsync(orgId, filter);
        }

        /// <summary>
        /// Get process by Id
        /// </summary>
        /// <param name="orgId">Organisation Id</param>
        /// <param name="processId">Unique Identification Number</param>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Processes", Read = (int)MimetoPermissionLevel.Organisation)]
        [Route("Organisations/{orgId}/Processes/{processId}")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Processes, RequestPropertyName = nameof(orgId), PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetProcessById(int orgId, int processId)
        {
            // This action passes false to Authorise where the create, update, delete and list
            // actions pass true. Both ids go to the BLL, and orgId is the same route value the
            // UserOrganisationAccess attribute reads.
            var bll = new ProcessesBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await bll.GetProcessAsync(orgId, processId);
        }

        /// <summary>
        /// Create a New process
        /// </summary>
        /// <param name="orgId">Id of Organisation</param>
        /// <param name="request">Process Request DTO</param>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Processes", Create = (int)MimetoPermissionLevel.Organisation)]
        [Route("Organisations/{orgId}/Processes")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Processes, RequestPropertyName = nameof(orgId), PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> CreateProcess(int orgId, [FromBody] ProcessRequestDTO request)
        {
            // Creation is gated by the Create permission level, while update and delete both check
            // Update.
            var bll = new ProcessesBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await bll.CreateProcessAsync(orgId, request);
        }

        /// <summary>
        /// Update a process
        /// </summary>
        /// <param name="orgId">Id of Organisation</param>
        /// <param name="processId">Process Id</param>
        /// <param name="request">Process Request DTO</param>
        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Processes", Update = (int)MimetoPermissionLevel.Organisation)]
        [Route("Organisations/{orgId}/Processes/{processId}")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Processes, RequestPropertyName = nameof(orgId), PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> UpdateProcess(int orgId, int processId, [FromBody] ProcessRequestDTO request)
        {
            // processId comes from the route and the replacement data from the body, and both go
            // to the BLL together with orgId.
            var bll = new ProcessesBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await bll.UpdateProcessAsync(orgId, processId, request);
        }

        /// <summary>
        /// Delete a process
        /// </summary>
        /// <param name="orgId">Organisation Id</param>
        /// <param name="processId">Process Id</param>
        [HttpDelete]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Processes", Update = (int)MimetoPermissionLevel.Organisation)]
        [Route("Organisations/{orgId}/Processes/{processId}")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Processes, RequestPropertyName = nameof(orgId), PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> DeleteProcess(int orgId, int processId)
        {
            // Deletion is gated by the Update permission in the Mimeto check, not by a separate
            // delete level; the BLL's BaseResponse is returned as is.
            var bll = new ProcessesBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await bll.DeleteProcessAsync(orgId, processId);
        }
    }
}

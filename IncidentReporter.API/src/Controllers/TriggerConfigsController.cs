/*
 * Serves trigger configuration endpoints: a module's columns, the configs of a module category for
 * one trigger event, a bulk sync of those configs, dropdown data, and deletion by id. Each action
 * builds a new TriggerConfigsBll from the connection string cached in the constructor plus
 * CurrentUserDetails. The read and sync paths first turn a missing or blank trigger event into
 * "record_updated".
 */
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models.DTOs.TriggerConfigs;
using System.Threading.Tasks;
using System.Web.Http;

namespace IncidentReporter.API.Controllers
{
    public class TriggerConfigsController : BaseController
    {
        readonly string _connectionString;
        public TriggerConfigsController()
        {
            _connectionString = AppConfig.Conn("CONNECTION_STRING");
        }

        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/Modules/{moduleId}/Columns")]
        public async Task<BaseResponse> GetModuleColumnsAsync(int orgId, int moduleId)
        {
            var bll = new TriggerConfigsBll(_connectionString, CurrentUserDetails);
            return await bll.GetModuleColumnsAsync(orgId, moduleId);
        }

        /// <summary>
        /// Two routes map here. Without the last segment the parameter default applies, so
        /// .../Categories/3/Trigger-Configs reads the record_updated configs. The whitespace check
        /// catches a segment that binds to blank text.
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/Modules/{moduleId}/Categories/{categoryId}/Trigger-Configs")]
        [Route("Organisations/{orgId}/Modules/{moduleId}/Categories/{categoryId}/Trigger-Configs/{triggerEvent}")]
        public async Task<BaseResponse> GetTriggerConfigsAsync(int orgId, int moduleId, int categoryId, string triggerEvent = "record_updated")
        {
            if (string.IsNullOrWhiteSpace(triggerEvent))
            {
                triggerEvent = "record_updated";
            }

            var bll = new TriggerConfigsBll(_connectionString, CurrentUserDetails);
            return await bll.GetTriggerConfigsAsync(orgId, moduleId, categoryId, triggerEvent);
        }

        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/Modules/{moduleId}/Categories/{categoryId}/Trigger-Configs/Sync")]
        public async Task<BaseResponse> SyncTriggerConfigsAsync(
            int orgId,
            int moduleId,
            int categoryId,
            [FromBody] SyncTriggerConfigsRequestDto request)
        {
            // A null body passes through to the BLL untouched. Only a present request whose
            // TriggerEvent is null, empty or whitespace gets the default.
            if (request != null && string.IsNullOrWhiteSpace(request.TriggerEvent))
            {
                request.TriggerEvent = "record_updated";
            }

            var bll = new TriggerConfigsBll(_connectionString, CurrentUserDetails);
            return await bll.SyncTriggerConfigsAsync(orgId, moduleId, categoryId, request);
        }

        /// <summary>
        /// Runs synchronously and takes no organisation or other route value.
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Trigger-Configs/Dropdowns")]
        public BaseResponse GetTriggerConfigsDropdowns()
        {
            var bll = new TriggerConfigsBll(_connectionString, CurrentUserDetails);
            return bll.GetTriggerConfigsDropdowns();
        }

        /// <summary>
        /// The config is addressed only by orgId and configId, with no module or category in the
        /// route.
        /// </summary>
        [HttpDelete]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/Trigger-Configs/{configId}")]
        public async Task<BaseResponse> DeleteTriggerConfigAsync(int orgId, int configId)
        {
            var bll = new TriggerConfigsBll(_connectionString, CurrentUserDetails);
            return await bll.DeleteTriggerConfigAsync(orgId, configId);
        }
    }
}

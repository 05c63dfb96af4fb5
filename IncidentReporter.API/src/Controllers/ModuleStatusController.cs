/*
 * Exposes one PATCH endpoint that changes the status of a single record. The record is addressed
 * by organisation, module and record ids, and all three go to ModuleStatusBll along with the body.
 */
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models.DTOs.ModuleStatus;
using System.Threading.Tasks;
using System.Web.Http;

namespace IncidentReporter.API.Controllers
{
    public class ModuleStatusController : BaseController
    {
        private readonly string _connectionString;

        public ModuleStatusController()
        {
            _connectionString = AppConfig.Conn("CONNECTION_STRING");
        }

        [AcceptVerbs("PATCH")]
        [Route("Organisations/{orgId}/Modules/{moduleId}/Records/{recordId}/Status")]
        public async Task<BaseResponse> UpdateModuleRecordStatusAsync(
            int orgId,
            int moduleId,
            int recordId,
            [FromBody] UpdateModuleStatusRequestDto request)
        {
            var bll = new ModuleStatusBll(_connectionString, CurrentUserDetails);
            // ConfigureAwait(false) lets the continuation run off the request context. Nothing
            // after the await needs that context, because the result is returned directly.
            return await bll.UpdateModuleRecordStatusAsync(orgId, moduleId, recordId, request).ConfigureAwait(false);
        }


    }
}

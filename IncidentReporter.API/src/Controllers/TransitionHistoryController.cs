/*
 * Returns the transition history of one record, chosen by organisation, module and entity ids, by
 * passing them to TransitionHistoryBLL with the caller's details.
 */
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models.DTOs;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;

namespace IncidentReporter.API.Controllers
{
    public class TransitionHistoryController : BaseController
    {
        private readonly string _connectionString;
        public TransitionHistoryController()
        {
            // Read once per controller instance, so the action reuses it.
            _connectionString = AppConfig.Conn("CONNECTION_STRING");
        }
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Transition-History")]
        public async Task<BaseResponse> GetTransitionHistory(int orgId, int moduleId, int entityId)
        {
            TransitionHistoryBLL transitionHistoryBll = new TransitionHistoryBLL(_connectionString, CurrentUserDetails);
            return await transitionHistoryBll.GetTransitionHistoryForRecord(orgId, moduleId, entityId);
        }
    }
}

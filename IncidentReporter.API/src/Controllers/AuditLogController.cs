/*
 * Exposes audit-log HTTP endpoints: a query-string search served through AuditLogHelper, and
 * track-history, entity-type and comment endpoints served by AuditLogBLL. Every action carries the
 * same token-validation Authorise attribute. The helper is made once per controller instance,
 * while each other action builds a fresh AuditLogBLL from the CONNECTION_STRING connection and the
 * inherited CurrentUserDetails.
 */
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using NLog;
using System.Threading.Tasks;
using System.Web.Http;

namespace IncidentReporter.API.Controllers
{
    public class AuditLogController : BaseController
    {        
        /// <summary>
        /// Created in the constructor and used only by GetAuditLogs; unlike the BLL actions, it is
        /// given no connection string or user details here.
        /// </summary>
        private readonly AuditLogHelper _auditLogHelper;        
        public AuditLogController()
        {            
            _auditLogHelper = new AuditLogHelper();          
        }

        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [Route("AuditLog")]
        public async Task<IHttpActionResult> GetAuditLogs([FromUri] AuditLogDTO auditLogParams)
        {         
            // If query-string binding leaves the DTO null, the action answers 400 before the
            // helper is called.
            if (auditLogParams == null)
            {
                return BadRequest("Invalid request parameters.");
            }        
            var result = await _auditLogHelper.GetAuditLogsAsync(auditLogParams);
            return Ok(result);
        }

        /// <summary>
        /// Get Audit Logs Comments
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [Route("TrackHistory")]
        public async Task<BaseResponse> GetAuditLogComments([FromBody] GetAuditLogCommentsRequestDto request)
        {
            // The body's four fields are passed through as separate arguments, and the BLL's
            // BaseResponse is returned unchanged.
            var bll = new AuditLogBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await bll.GetAuditLogComments(request.OrganisationId, request.ModuleId, request.EntityId, request.EntityType);
        }

        /// <summary>
        /// Get Audit Log Entity Types
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [Route("EntityTypes")]
        public BaseResponse GetAuditLogEntityTypes()
        {
            var bll = new AuditLogBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return bll.GetAuditLogEntityTypes();
        }

        /// <summary>
        /// Add entity comment
        /// </summary>
        /// <param name="request"></param>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [Route("Comments")]
        public async Task<BaseResponse> AddEntityComments([FromBody] CreateCommentRequestDto request)
        {
            var bll = new AuditLogBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await bll.AddEntityComments(request);
        }

    }
}

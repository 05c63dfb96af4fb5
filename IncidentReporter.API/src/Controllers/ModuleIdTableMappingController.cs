/*
 * Exposes HTTP endpoints for module-to-table mapping records and for an organisation's associated
 * module history, each passing straight to ModuleIdTableMappingBLL. Every action carries the same
 * token-validation attribute and builds its own business-layer instance from the shared connection
 * string and the caller's details, returning that layer's BaseResponse unchanged.
 */
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models.DTOs.AssociatedModuleHistory;
using System.Threading.Tasks;
using System.Web.Http;

namespace IncidentReporter.API.Controllers
{
    public class ModuleIdTableMappingController : BaseController
    {
        readonly string _connectionString;
        public ModuleIdTableMappingController() 
        {
            // Read once per controller instance and then reused by every action below.
            _connectionString = AppConfig.Conn("CONNECTION_STRING");
        }

        [HttpPost]
        [Route("Module-Id-Table-Mapping")]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        public async Task<BaseResponse> InsertModuleIdTableMappingRecord([FromBody] ModuleIdTableMappingDTO request)
        {
            // A fresh business-layer object is built per call, carrying CurrentUserDetails, so no
            // state is kept between requests.
            var bll = new ModuleIdTableMappingBLL(_connectionString, CurrentUserDetails);
            return await bll.InsertModuleIdTableMappingRecord(request);    
        }
        [HttpGet]
        [Route("Module-Id-Table-Mapping/{moduleId}")]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        public async Task<BaseResponse> GetModuleIdTableMappingByModuleId(int moduleId)
        {
            var bll = new ModuleIdTableMappingBLL(_connectionString, CurrentUserDetails);
            return await bll.GetModuleIdTableMappingByModuleId(moduleId);
        }
        [HttpGet]
        [Route("Module-Id-Table-Mapping")]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        public async Task<BaseResponse> GetAllModuleIdTableMappingRecords()
        {
            var bll = new ModuleIdTableMappingBLL(_connectionString, CurrentUserDetails);
            return await bll.GetAllModuleIdTableMappings();
        }

        /// <summary>
        /// This read is bound as POST, so the filter arrives in the request body. The int
        /// constraint means a non-numeric orgId never matches this route, and
        /// UserOrganisationAccess checks that same route value.
        /// </summary>
        [Route("Organisations/{orgId:int}/Associated-Module-History")]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [UserOrganisationAccess(RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [HttpPost]
        public async Task<BaseResponse> GetAssociatedModuleHistory(int orgId, [FromBody] AssociatedModuleHistoryFilter filter)
        {
            var bll = new ModuleIdTableMappingBLL(_connectionString, CurrentUserDetails);
            return await bll.GetAssociatedModuleHistoryAsync(orgId, filter);
        }
    }
}

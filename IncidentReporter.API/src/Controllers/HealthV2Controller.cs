/*
 * Maps REST routes for the Health V2 records of one organisation onto HealthV2Bll: create, update,
 * read, list, delete and two exports. The constructor reads the connection string once per
 * controller instance. Every action builds a new HealthV2Bll from that string and
 * CurrentUserDetails, so no BLL state carries over between calls. Each action returns the BLL's
 * BaseResponse as is, with no Ok wrapper, and passes orgId first, next to any record id or body.
 */
using System.Threading.Tasks;
using System.Web.Http;

using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models.DTOs.HealthV2;

namespace IncidentReporter.API.Controllers
{
    public class HealthV2Controller : BaseController
    {
        /// <summary>
        /// This is set only in the constructor. Web API creates a controller for each request, so
        /// the value is read once per request.
        /// </summary>
        readonly string _connectionString;
        public HealthV2Controller()
        {
            _connectionString = AppConfig.Conn("CONNECTION_STRING");
        }

        /// <summary>
        /// The three filters are the same on every action except the permission flag in
        /// MimetoAuthorise. It is Create for this POST, Update for the PUT and DELETE, and Read for
        /// the GETs and for the list and export POSTs.
        /// </summary>
        [HttpPost]
        [Route("Organisations/{orgId}/HealthV2")]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Health V2", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.HealthV2, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> CreateHealthV2Async(int orgId, [FromBody] CreateHealthV2RequestDto request)
        {
            var bll = new HealthV2Bll(_connectionString, CurrentUserDetails);
            return await bll.CreateHealthV2Async(orgId, request);
        }

        [HttpPut]
        [Route("Organisations/{orgId}/HealthV2/{healthId}")]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Health V2", Update = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.HealthV2, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> UpdateHealthV2ByIdAsync(int orgId, int healthId, [FromBody] UpdateHealthV2RequestDto request)
        {
            var bll = new HealthV2Bll(_connectionString, CurrentUserDetails);
            return await bll.UpdateHealthV2ByIdAsync(orgId, healthId, request);
        }

        [HttpGet]
        [Route("Organisations/{orgId}/HealthV2/{healthId}")]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Health V2", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.HealthV2, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetHealthV2ByIdAsync(int orgId, int healthId)
        {
            var bll = new HealthV2Bll(_connectionString, CurrentUserDetails);
            return await bll.GetHealthV2ByIdAsync(orgId, healthId);
        }
        /// <summary>
        /// sectionId is not part of the route, so Web API binds it from the query string. When it
        /// is absent, it stays null and the BLL receives null. healthId still comes from the route.
        /// </summary>
        [HttpGet]
        [Route("Organisations/{orgId}/HealthV2/{healthId}/Export")]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Health V2", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.HealthV2, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> ExportHealthV2PDFAsync(int orgId, int healthId,int? sectionId=null)
        {
            var bll = new HealthV2Bll(_connectionString, CurrentUserDetails);
            return await bll.ExportHealthV2PDFAsync(orgId, healthId, sectionId);
        }

        /// <summary>
        /// The list is fetched with POST so that the HealthV2FilterParamDto can travel as a JSON
        /// body. The literal segments All and Export live beside {healthId} routes, which use other
        /// verbs.
        /// </summary>
        [HttpPost]
        [Route("Organisations/{orgId}/HealthV2/All")]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Health V2", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.HealthV2, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetHealthV2ListAsync(int orgId, [FromBody] HealthV2FilterParamDto filter)
        {
            var bll = new HealthV2Bll(_connectionString, CurrentUserDetails);
            return await bll.GetHealthV2ListAsync(orgId, filter);
        }

        [HttpDelete]
        [Route("Organisations/{orgId}/HealthV2/{healthId}")]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Health V2", Update = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.HealthV2, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> DeleteHealthV2ByIdAsync(int orgId, int healthId)
        {
            var bll = new HealthV2Bll(_connectionString, CurrentUserDetails);
            return await bll.DeleteHealthV2ByIdAsync(orgId, healthId);
        }
        /// <summary>
        /// This takes the same HealthV2FilterParamDto as the list action, so a filter built for the
        /// list can be sent here unchanged to export those records.
        /// </summary>
        [HttpPost]
        [Route("Organisations/{orgId}/HealthV2/Export")]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Health V2", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.HealthV2, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> ExportHealthV2Async(int orgId, [FromBody] HealthV2FilterParamDto filter)
        {
            var bll = new HealthV2Bll(_connectionString, CurrentUserDetails);
            return await bll.ExportHealthV2Async(orgId, filter);
        }
    }
}

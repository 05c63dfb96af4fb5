/*
 * Handles one organisation's contractor lifecycle records: create, update, fetch by id, list and
 * bulk export by filter, export a single record, and delete. Every action follows the same path:
 * it builds a ContractorLifecycleBll from the configured connection string and the inherited
 * CurrentUserDetails, passes the route and body values to one Bll method, and returns that
 * BaseResponse as is. Nothing is kept between requests except the connection string held by the
 * controller instance, and actions can be called in any order. There are two exports: a POST on
 * Export that takes a filter body, and a GET on a record's own Export route that may be narrowed
 * to one section.
 */
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models.DTOs.ContractorLifecycle;
using System.Threading.Tasks;
using System.Web.Http;

namespace IncidentReporter.API.Controllers
{
    public class ContractorLifecycleController : BaseController
    {
        /// <summary>
        /// Read in the constructor and shared by each Bll this instance creates; Web API makes a
        /// new controller per request, so this is per request too.
        /// </summary>
        private readonly string _connectionString;

        public ContractorLifecycleController()
        {
            // The argument names a configuration key; the returned value is passed unchanged to
            // every Bll below.
            _connectionString = AppConfig.Conn("CONNECTION_STRING");
        }

        /// <summary>
        /// orgId comes from the route and the record data from the JSON body, and they reach the
        /// Bll as separate arguments.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/ContractorLifecycle")]
        [MimetoAuthorise(ModuleName = "Contractor Lifecycle", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.ContractorLifecycle, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> CreateContractorLifecycleAsync(int orgId, [FromBody] CreateContractorLifecycleRequestDto request)
        {
            ContractorLifecycleBll bll = new ContractorLifecycleBll(_connectionString, CurrentUserDetails);

            return await bll.CreateContractorLifecycleAsync(orgId, request);
        }

        /// <summary>
        /// The route id selects the record. The permission attribute here sets Create, the same
        /// right the create action above declares, not Update.
        /// </summary>
        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/ContractorLifecycle/{contractorLifecycleId}")]
        [MimetoAuthorise(ModuleName = "Contractor Lifecycle", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.ContractorLifecycle, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> UpdateContractorLifecycleAsync(int orgId, int contractorLifecycleId, [FromBody] UpdateContractorLifecycleRequestDto request)
        {
            ContractorLifecycleBll bll = new ContractorLifecycleBll(_connectionString, CurrentUserDetails);

            return await bll.UpdateContractorLifecycleAsync(orgId, contractorLifecycleId, request);
        }

        /// <summary>
        /// Shares its template with the update and delete actions, and the HTTP verb alone picks
        /// which one runs.
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/ContractorLifecycle/{contractorLifecycleId}")]
        [MimetoAuthorise(ModuleName = "Contractor Lifecycle", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.ContractorLifecycle, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetContractorLifecycleDetailsById(int orgId, int contractorLifecycleId)
        {
            var bll = new ContractorLifecycleBll(_connectionString, CurrentUserDetails);

            return await bll.GetContractorLifecycleDetailsByIdAsync(orgId, contractorLifecycleId);
        }

        /// <summary>
        /// sectionId is not in the route template, so Web API binds it from the query string. For
        /// example, Export?sectionId=3 on record 7 passes 7 and 3 to the Bll, while plain Export on
        /// record 7 passes 7 and null.
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/ContractorLifecycle/{contractorLifecycleId}/Export")]
        [MimetoAuthorise(ModuleName = "Contractor Lifecycle", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.ContractorLifecycle, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> ExportContractorLifecyclePDFAsync(int orgId, int contractorLifecycleId, int? sectionId = null)
        {
            ContractorLifecycleBll bll = new ContractorLifecycleBll(_connectionString, CurrentUserDetails);

            return await bll.ExportContractorLifecyclePDFAsync(orgId, contractorLifecycleId, sectionId);
        }

        /// <summary>
        /// A POST so the filter can be a JSON body. The literal All sits where
        /// {contractorLifecycleId} sits, but the id routes only answer GET, PUT and DELETE, so they
        /// do not clash.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/ContractorLifecycle/All")]
        [MimetoAuthorise(ModuleName = "Contractor Lifecycle", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.ContractorLifecycle, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetAllContractorLifecycle(int orgId, [FromBody] ContractorLifecycleFilterParamDto filter)
        {
            var bll = new ContractorLifecycleBll(_connectionString, CurrentUserDetails);

            return await bll.GetAllContractorLifecycle(orgId, filter);
        }

        /// <summary>
        /// This route is one segment shorter than the per-record export, so the literal Export
        /// never reaches that action. It reuses the All filter type, so one payload can both list
        /// and export.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/ContractorLifecycle/Export")]
        [MimetoAuthorise(ModuleName = "Contractor Lifecycle", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.ContractorLifecycle, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> ExportContractorLifecyclesAsync(int orgId, [FromBody] ContractorLifecycleFilterParamDto filter)
        {
            ContractorLifecycleBll bll = new ContractorLifecycleBll(_connectionString, CurrentUserDetails);

            return await bll.ExportContractorLifecyclesAsync(orgId, filter);
        }

        /// <summary>
        /// Told apart from the GET and PUT on the same template only by the verb; its permission
        /// attribute declares Update.
        /// </summary>
        [HttpDelete]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/ContractorLifecycle/{contractorLifecycleId}")]
        [MimetoAuthorise(ModuleName = "Contractor Lifecycle", Update = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.ContractorLifecycle, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> DeleteContractorLifecycleAsync(int orgId, int contractorLifecycleId)
        {
            ContractorLifecycleBll bll = new ContractorLifecycleBll(_connectionString, CurrentUserDetails);

            return await bll.DeleteContractorLifecycleAsync(orgId, contractorLifecycleId);
        }
    }
}

/*
 * Serves the Assets V2 HTTP endpoints under Organisations/{orgId}/AssetsV2. Each request is
 * forwarded to a freshly built AssetsV2Bll that receives the configured connection string and the
 * current user's details. Route parameters and body DTOs reach the business layer unchanged, and
 * its BaseResponse goes back to the client without any reshaping. The routes cover create, update,
 * delete, a single-record read, a filtered list, a filtered export and a per-record export.
 */
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models.DTOs.AssetsV2;
using System.Threading.Tasks;
using System.Web.Http;

namespace IncidentReporter.API.Controllers
{
    /// <summary>
    /// Each action is guarded by Authorise, MimetoAuthorise for the "Assets V2" module, and
    /// UserOrganisationAccess on the route orgId; the string module name and the enum value name
    /// the module separately and both must stay in step.
    /// </summary>
    public class AssetsV2Controller : BaseController
    {
        /// <summary>
        /// Filled by the constructor from configuration and reused by each action on this
        /// controller instance.
        /// </summary>
        private readonly string _connectionString;

        public AssetsV2Controller()
        {
            // If the CONNECTION_STRING key is absent or wrong, every action here passes that value
            // on, because nothing in this class validates it.
            _connectionString = AppConfig.Conn("CONNECTION_STRING");
        }

        [HttpPost]
        [Authorise]
        [Route("Organisations/{orgId}/AssetsV2")]
        [MimetoAuthorise(ModuleName = "Assets V2", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.AssetsV2, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> CreateAssetsV2Async(int orgId, [FromBody] CreateAssetsV2RequestDto request)
        {
            // The business object is created per call with CurrentUserDetails, so user context
            // comes from the base controller rather than from the request DTO.
            var service = new AssetsV2Bll(_connectionString, CurrentUserDetails);
            return await service.CreateAssetsV2Async(orgId, request);
        }

        /// <summary>
        /// The update route checks Create = 2, the same permission level as creation, so create
        /// rights are enough to edit an asset.
        /// </summary>
        [HttpPut]
        [Authorise]
        [Route("Organisations/{orgId}/AssetsV2/{assetsV2Id}")]
        [MimetoAuthorise(ModuleName = "Assets V2", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.AssetsV2, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> UpdateAssetsV2Async(int orgId, int assetsV2Id, [FromBody] UpdateAssetsV2RequestDto request)
        {
            var service = new AssetsV2Bll(_connectionString, CurrentUserDetails);
            return await service.UpdateAssetsV2Async(orgId, assetsV2Id, request);
        }

        /// <summary>
        /// The route segment is AssetsV2 with no space, while the permission name above keeps the
        /// space; the two strings are independent.
        /// </summary>
        [HttpGet]
        [Authorise]
        [Route("Organisations/{orgId}/AssetsV2/{assetsV2Id}")]
        [MimetoAuthorise(ModuleName = "Assets V2", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.AssetsV2, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetAssetsV2DetailsById(int orgId, int assetsV2Id)
        {
            var service = new AssetsV2Bll(_connectionString, CurrentUserDetails);
            return await service.GetAssetsV2DetailsByIdAsync(orgId, assetsV2Id);
        }

        /// <summary>
        /// POST because the AssetsV2FilterParamDto is read from the body; All is a literal segment
        /// occupying the position the id takes on the GET, PUT and DELETE routes.
        /// </summary>
        [HttpPost]
        [Authorise]
        [Route("Organisations/{orgId}/AssetsV2/All")]
        [MimetoAuthorise(ModuleName = "Assets V2", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.AssetsV2, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetAllAssetsV2(int orgId, [FromBody] AssetsV2FilterParamDto filter)
        {
            var service = new AssetsV2Bll(_connectionString, CurrentUserDetails);
            return await service.GetAllAssetsV2(orgId, filter);
        }

        /// <summary>
        /// Removal requires Update = 2 in MimetoAuthorise, so the update permission also covers
        /// deleting an asset.
        /// </summary>
        [HttpDelete]
        [Authorise]
        [Route("Organisations/{orgId}/AssetsV2/{assetsV2Id}")]
        [MimetoAuthorise(ModuleName = "Assets V2", Update = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.AssetsV2, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> DeleteAssetsV2Async(int orgId, int assetsV2Id)
        {
            var service = new AssetsV2Bll(_connectionString, CurrentUserDetails);
            return await service.DeleteAssetsV2Async(orgId, assetsV2Id);
        }

        /// <summary>
        /// Shares the list action's filter DTO and verb, so a filtered export matches what the same
        /// filter lists.
        /// </summary>
        [HttpPost]
        [Authorise]
        [Route("Organisations/{orgId}/AssetsV2/Export")]
        [MimetoAuthorise(ModuleName = "Assets V2", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.AssetsV2, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> ExportAssetsV2Async(int orgId, [FromBody] AssetsV2FilterParamDto filter)
        {
            var service = new AssetsV2Bll(_connectionString, CurrentUserDetails);
            return await service.ExportAssetsV2Async(orgId, filter);
        }

        /// <summary>
        /// Per-asset export takes only route values and returns the business layer's BaseResponse
        /// like every other action.
        /// </summary>
        [HttpGet]
        [Authorise]
        [Route("Organisations/{orgId}/AssetsV2/{assetsV2Id}/Export")]
        [MimetoAuthorise(ModuleName = "Assets V2", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.AssetsV2, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> ExportAssetsV2PDFAsync(int orgId, int assetsV2Id)
        {
            var service = new AssetsV2Bll(_connectionString, CurrentUserDetails);
            return await service.ExportAssetsV2PDFAsync(orgId, assetsV2Id);
        }
    }
}

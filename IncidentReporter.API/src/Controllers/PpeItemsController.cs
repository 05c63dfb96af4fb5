/*
 * Provides the PPE item HTTP endpoints, mounted under Organisations/{orgId}/PpeItemsV2. Each
 * action builds a new PpeItemsBll from the configured connection string and the current user's
 * details and returns that object's BaseResponse unchanged. Beyond what the attributes declare,
 * there is no validation, mapping or error handling in the controller. Writes go through create,
 * update and delete, and reads through the details, list and two export actions.
 */
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models.DTOs.PpeItems;
using System.Threading.Tasks;
using System.Web.Http;

namespace IncidentReporter.API.Controllers
{
    /// <summary>
    /// Each action is guarded by Authorise, MimetoAuthorise for the "PPE Items" module, and
    /// UserOrganisationAccess reading orgId from the route; the permission module name is a string
    /// and must match the stored name exactly, including the space.
    /// </summary>
    public class PpeItemsController : BaseController
    {
        /// <summary>
        /// Assigned once in the constructor; every action on this instance passes the same value to
        /// the business layer.
        /// </summary>
        private readonly string _connectionString;

        public PpeItemsController()
        {
            // Every action relies on the CONNECTION_STRING setting, and this class forwards the
            // value from AppConfig.Conn without checking it.
            _connectionString = AppConfig.Conn("CONNECTION_STRING");
        }

        /// <summary>
        /// The URL segment is PpeItemsV2 while the class, business type and enum use PpeItems, so
        /// clients must call the V2 path.
        /// </summary>
        [HttpPost]
        [Authorise]
        [Route("Organisations/{orgId}/PpeItemsV2")]
        [MimetoAuthorise(ModuleName = "PPE Items", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.PpeItems, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> CreatePpeItemsAsync(int orgId, [FromBody] CreatePpeItemsRequestDto request)
        {
            // A per-request business object carries CurrentUserDetails, keeping user context out
            // of the DTOs and out of shared state.
            var service = new PpeItemsBll(_connectionString, CurrentUserDetails);
            return await service.CreatePpeItemsAsync(orgId, request);
        }

        /// <summary>
        /// Editing is gated by Create = 2 in MimetoAuthorise, the same level as adding an item, so
        /// create rights also allow updates.
        /// </summary>
        [HttpPut]
        [Authorise]
        [Route("Organisations/{orgId}/PpeItemsV2/{ppeItemsId}")]
        [MimetoAuthorise(ModuleName = "PPE Items", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.PpeItems, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> UpdatePpeItemsAsync(int orgId, int ppeItemsId, [FromBody] UpdatePpeItemsRequestDto request)
        {
            var service = new PpeItemsBll(_connectionString, CurrentUserDetails);
            return await service.UpdatePpeItemsAsync(orgId, ppeItemsId, request);
        }

        [HttpGet]
        [Authorise]
        [Route("Organisations/{orgId}/PpeItemsV2/{ppeItemsId}")]
        [MimetoAuthorise(ModuleName = "PPE Items", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.PpeItems, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetPpeItemsDetailsById(int orgId, int ppeItemsId)
        {
            var service = new PpeItemsBll(_connectionString, CurrentUserDetails);
            return await service.GetPpeItemsDetailsByIdAsync(orgId, ppeItemsId);
        }

        /// <summary>
        /// A POST is used so the PpeItemsFilterParamDto arrives in the body; the literal All
        /// segment stands where an id would sit on the GET, PUT and DELETE routes.
        /// </summary>
        [HttpPost]
        [Authorise]
        [Route("Organisations/{orgId}/PpeItemsV2/All")]
        [MimetoAuthorise(ModuleName = "PPE Items", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.PpeItems, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetAllPpeItems(int orgId, [FromBody] PpeItemsFilterParamDto filter)
        {
            var service = new PpeItemsBll(_connectionString, CurrentUserDetails);
            return await service.GetAllPpeItems(orgId, filter);
        }

        /// <summary>
        /// Deleting needs Update = 2 in MimetoAuthorise, so the update right also covers removal.
        /// </summary>
        [HttpDelete]
        [Authorise]
        [Route("Organisations/{orgId}/PpeItemsV2/{ppeItemsId}")]
        [MimetoAuthorise(ModuleName = "PPE Items", Update = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.PpeItems, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> DeletePpeItemsAsync(int orgId, int ppeItemsId)
        {
            var service = new PpeItemsBll(_connectionString, CurrentUserDetails);
            return await service.DeletePpeItemsAsync(orgId, ppeItemsId);
        }

        /// <summary>
        /// Takes the same filter DTO as the list action, so an export reflects the list the client
        /// filtered.
        /// </summary>
        [HttpPost]
        [Authorise]
        [Route("Organisations/{orgId}/PpeItemsV2/Export")]
        [MimetoAuthorise(ModuleName = "PPE Items", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.PpeItems, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> ExportPpeItemsAsync(int orgId, [FromBody] PpeItemsFilterParamDto filter)
        {
            var service = new PpeItemsBll(_connectionString, CurrentUserDetails);
            return await service.ExportPpeItemsAsync(orgId, filter);
        }

        /// <summary>
        /// Exports one item by route id with no body; the result comes back as a BaseResponse like
        /// every other action.
        /// </summary>
        [HttpGet]
        [Authorise]
        [Route("Organisations/{orgId}/PpeItemsV2/{ppeItemsId}/Export")]
        [MimetoAuthorise(ModuleName = "PPE Items", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.PpeItems, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> ExportPpeItemsPDFAsync(int orgId, int ppeItemsId)
        {
            var service = new PpeItemsBll(_connectionString, CurrentUserDetails);
            return await service.ExportPpeItemsPDFAsync(orgId, ppeItemsId);
        }
    }
}

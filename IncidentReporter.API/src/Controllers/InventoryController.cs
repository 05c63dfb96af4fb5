/*
 * Exposes HTTP endpoints for an organisation's inventory records: create, update, fetch one, list
 * by filter, delete and export. Each action is gated by attributes for token validation, a module
 * permission level and organisation access taken from the orgId route value. It then builds a new
 * InventoryBll from the configured connection string and the caller's CurrentUserDetails and
 * returns that BLL's BaseResponse unchanged. The actions share no state besides the connection
 * string stored when the controller is constructed.
 */
using IncidentReporter.API.BLL;
using System.Threading.Tasks;
using System.Web.Http;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models.DTOs.Inventory;
using IncidentReporter.API.Handlers;

namespace IncidentReporter.API.Controllers
{
public class InventoryController : BaseController
{
      /// <summary>
      /// Set once in the constructor and only handed on to each InventoryBll; the controller itself
      /// opens no connection.
      /// </summary>
      private readonly string _connectionString;

        public InventoryController()
        {
            // Looked up under the key CONNECTION_STRING whenever a controller instance is built;
            // what happens for a missing key is decided inside AppConfig.Conn.
            _connectionString = AppConfig.Conn("CONNECTION_STRING");
        }

        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/Inventory")]
        [MimetoAuthorise(ModuleName = "Inventory", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Inventory, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> CreateInventoryAsync(int orgId, [FromBody] CreateInventoryRequestDto request)
        {
            var bll = new InventoryBll(_connectionString, this.CurrentUserDetails);
            return await bll.CreateInventoryAsync(orgId, request);
        }

        /// <summary>
        /// Update is gated by the Create permission level, the same as CreateInventoryAsync, so any
        /// caller allowed to create can also update.
        /// </summary>
        [HttpPut]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/Inventory/{inventoryId}")]
        [MimetoAuthorise(ModuleName = "Inventory", Create = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Inventory, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> UpdateInventoryAsync(int orgId, int inventoryId, [FromBody] UpdateInventoryRequestDto request)
        {
            var bll = new InventoryBll(_connectionString, this.CurrentUserDetails);
            return await bll.UpdateInventoryAsync(orgId, inventoryId, request);
        }

        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/Inventory/{inventoryId}")]
        [MimetoAuthorise(ModuleName = "Inventory", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Inventory, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetInventoryDetailsById(int orgId, int inventoryId)
        {
            var bll = new InventoryBll(_connectionString, this.CurrentUserDetails);
            return await bll.GetInventoryDetailsByIdAsync(orgId, inventoryId);
        }

        /// <summary>
        /// Listing uses POST so the InventoryFilterParamDto can travel in the body; the filter
        /// reaches the BLL as received, including null when no body is sent.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/Inventory/All")]
        [MimetoAuthorise(ModuleName = "Inventory", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Inventory, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetAllInventory(int orgId, [FromBody] InventoryFilterParamDto filter)
        {
            var bll = new InventoryBll(_connectionString, this.CurrentUserDetails);
            return await bll.GetAllInventory(orgId, filter);
        }

        /// <summary>
        /// Deleting is gated by the Update permission level rather than by Create or Read.
        /// </summary>
        [HttpDelete]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/Inventory/{inventoryId}")]
        [MimetoAuthorise(ModuleName = "Inventory", Update = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Inventory, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> DeleteInventoryAsync(int orgId, int inventoryId)
        {
            var bll = new InventoryBll(_connectionString, this.CurrentUserDetails);
            return await bll.DeleteInventoryAsync(orgId, inventoryId);
        }

        /// <summary>
        /// Export takes the same filter type as GetAllInventory, so sending the same body exports
        /// the records that the list call selects.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Organisations/{orgId}/Inventory/Export")]
        [MimetoAuthorise(ModuleName = "Inventory", Read = 2)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Inventory, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> ExportInventoriesAsync(int orgId, [FromBody] InventoryFilterParamDto filter)
        {
            var bll = new InventoryBll(_connectionString, this.CurrentUserDetails);
            return await bll.ExportInventoriesAsync(orgId, filter);
        }
}
}

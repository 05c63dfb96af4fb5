/*
 * Serves organisation-scoped HTTP endpoints for energy types, ESG purchases and their change
 * history, all under routes that begin with Organisations/{orgId}. Each action builds a new
 * EnergyBLL from the connection string read in the constructor and the current user's details. It
 * passes the route, body or query values to the matching EnergyBLL method unchanged and returns
 * that method's BaseResponse. The only instance state is the connection string. Both history
 * endpoints call the same GetEnergyHistory method and differ only in the EnergyCommentEntityType
 * value they pass.
 */
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;

namespace IncidentReporter.API.Controllers
{
    public class EnergyController : BaseController
    {
        /// <summary>
        /// Set once in the constructor and never changed afterwards, so every EnergyBLL that this
        /// instance creates gets the same connection string.
        /// </summary>
        private readonly string _connectionString;

        public EnergyController()
        {
            // Reads the setting named "CONNECTION_STRING" through AppConfig.Conn when the
            // controller is built, not on each action call.
            _connectionString = AppConfig.Conn("CONNECTION_STRING");
        }

        /// <summary>
        /// End point to create new energy type
        /// </summary>
        [MimetoAuthorise(ModuleName = "Esg", Create = (int)MimetoPermissionLevel.Organisation)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Esg, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [HttpPost, Authorise(AuthType.TOKEN_VALIDATION, false), Route("Organisations/{orgId}/Energy/Type")]
        public async Task<BaseResponse> CreateEnergyType(int orgId, [FromBody] CreateEnergyTypeRequestDTO request)
        {
            // CurrentUserDetails is not declared in this class, so it comes from BaseController;
            // it goes into the business layer together with the connection string.
            EnergyBLL energyBLL = new EnergyBLL(_connectionString, CurrentUserDetails);
            // The controller does no checks of its own: orgId from the route and the deserialised
            // body go to the BLL as received.
            return await energyBLL.CreateEnergyType(orgId, request);
        }

        /// <summary>
        /// End point to update energy type
        /// </summary>
        [MimetoAuthorise(ModuleName = "Esg", Create = (int)MimetoPermissionLevel.Organisation)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Esg, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [HttpPut, Authorise(AuthType.TOKEN_VALIDATION, false), Route("Organisations/{orgId}/Energy/Type/{typeId}")]
        public async Task<BaseResponse> UpdateEnergyType(int orgId, int typeId,
            [FromBody] UpdateEnergyTypeRequestDTO request)
        {
            // Same construction as in every other action; no EnergyBLL instance is shared between
            // calls.
            EnergyBLL energyBLL = new EnergyBLL(_connectionString, CurrentUserDetails);
            // The route's typeId is passed next to orgId, so the BLL gets both the organisation
            // and the energy type the update targets.
            return await energyBLL.UpdateEnergyType(orgId, typeId, request);
        }

        /// <summary>
        /// End point to get energy type details
        /// </summary>
        [MimetoAuthorise(ModuleName = "Esg", Read = (int)MimetoPermissionLevel.Organisation)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Esg, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [HttpGet, Authorise(AuthType.TOKEN_VALIDATION, false), Route("Organisations/{orgId}/Energy/Type/{typeId}")]
        public async Task<BaseResponse> GetEnergyTypeById(int orgId, int typeId)
        {
            EnergyBLL energyBLL = new EnergyBLL(_connectionString, CurrentUserDetails);
            // No body or filter here; the two route ids are the whole input the BLL gets for the
            // lookup.
            return await energyBLL.GetEnergyTypeById(orgId, typeId);
        }

        /// <summary>
        /// End point to get all energy types
        /// </summary>
        [MimetoAuthorise(ModuleName = "Esg", Read = (int)MimetoPermissionLevel.Organisation)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Esg, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [HttpPost, Authorise(AuthType.TOKEN_VALIDATION, false), Route("Organisations/{orgId}/Energy/Types")]
        public async Task<BaseResponse> GetAllEnergyTypes(int orgId, [FromBody] EnergyTypeFilterDTO filter)
        {
            // Unlike the single-type GET, this listing read is mapped to POST and takes its filter
            // from the request body.
            EnergyBLL energyBLL = new EnergyBLL(_connectionString, CurrentUserDetails);
            return await energyBLL.GetAllEnergyTypes(orgId, filter);
        }

        /// <summary>
        /// End point to get energy reading history of an energy type
        /// </summary>
        [MimetoAuthorise(ModuleName = "Esg", Read = (int)MimetoPermissionLevel.Organisation)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Esg, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [HttpGet, Authorise(AuthType.TOKEN_VALIDATION, true), Route("Organisations/{orgId}/Energy/{typeId}/History")]
        public async Task<BaseResponse> GetEnergyHistory(int orgId, int typeId, [FromUri] EnergyHistoryFilterDTO filter)
        {
            EnergyBLL energyBLL = new EnergyBLL(_connectionString, CurrentUserDetails);
            // The filter is bound from the query string via [FromUri], and
            // EnergyCommentEntityType.EnergyType goes with typeId; the purchase history action
            // calls this same method with a different value.
            return await energyBLL.GetEnergyHistory(orgId, typeId, filter, EnergyCommentEntityType.EnergyType);
        }

        /// <summary>
        /// End point to create a new esg purchase
        /// </summary>
        [HttpPost, Authorise(AuthType.TOKEN_VALIDATION, true)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Esg, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [MimetoAuthorise(ModuleName = "Esg", Create = (int)MimetoPermissionLevel.Organisation)]
        [Route("Organisations/{orgId}/EsgPurchases")]
        public async Task<BaseResponse> CreateEsgPurchaseAsync(int orgId, [FromBody] CreateEsgPurchaseDTO request)
        {
            EnergyBLL energyBLL = new EnergyBLL(_connectionString, CurrentUserDetails);
            // The body DTO and orgId go straight through; the BaseResponse returned by the BLL is
            // the HTTP result.
            return await energyBLL.CreateEsgPurchaseAsync(orgId, request);
        }

        /// <summary>
        /// End point to get esg purchase details
        /// </summary>
        [HttpGet, Authorise(AuthType.TOKEN_VALIDATION, true)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Esg, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [MimetoAuthorise(ModuleName = "Esg", Read = (int)MimetoPermissionLevel.Organisation)]
        [Route("Organisations/{orgId}/EsgPurchases/{esgPurchaseId}")]
        public async Task<BaseResponse> GetEsgPurchaseDetailsAsync(int orgId, int esgPurchaseId)
        {
            EnergyBLL energyBLL = new EnergyBLL(_connectionString, CurrentUserDetails);
            // Both route ids are forwarded as they are, with the organisation id first and the
            // purchase id second.
            return await energyBLL.GetEsgPurchaseDetailsAsync(orgId, esgPurchaseId);
        }

        /// <summary>
        /// End point to update esg purchase
        /// </summary>
        [HttpPut, Authorise(AuthType.TOKEN_VALIDATION, true)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Esg, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [MimetoAuthorise(ModuleName = "Esg", Create = (int)MimetoPermissionLevel.Organisation)]
        [Route("Organisations/{orgId}/EsgPurchases/{esgPurchaseId}")]
        public async Task<BaseResponse> UpdateEsgPurchaseAsync(int orgId, int esgPurchaseId, [FromBody] UpdateEsgPurchaseDTO request)
        {
            EnergyBLL energyBLL = new EnergyBLL(_connectionString, CurrentUserDetails);
            // Uses the same route template as the GET above; the HTTP verb alone decides which of
            // the two actions runs.
            return await energyBLL.UpdateEsgPurchaseAsync(orgId, esgPurchaseId, request);
        }

        /// <summary>
        /// End point to get all esg purchases
        /// </summary>
        [HttpPost, Authorise(AuthType.TOKEN_VALIDATION, true)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Esg, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [MimetoAuthorise(ModuleName = "Esg", Create = (int)MimetoPermissionLevel.Organisation)]
        [Route("Organisations/{orgId}/EsgPurchases/All")]
        public async Task<BaseResponse> GetAllEsgPurchasesAsync(int orgId, [FromBody] EsgPurchasesFilterDTO filter)
        {
            EnergyBLL energyBLL = new EnergyBLL(_connectionString, CurrentUserDetails);
            // This is the only action that awaits with ConfigureAwait(false), so the code after
            // the await may resume without the captured request context.
            return await energyBLL.GetAllEsgPurchasesAsync(orgId, filter).ConfigureAwait(false);
        }

        /// <summary>
        /// End point to get esg purchase history
        /// </summary>
        [MimetoAuthorise(ModuleName = "Esg", Read = (int)MimetoPermissionLevel.Organisation)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Esg, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [HttpGet, Authorise(AuthType.TOKEN_VALIDATION, true), Route("Organisations/{orgId}/EsgPurchases/{purchaseId}/History")]
        public async Task<BaseResponse> GetEsgPurchaseyHistory(int orgId, int purchaseId, [FromUri] EnergyHistoryFilterDTO filter)
        {
            // Reuses EnergyHistoryFilterDTO, bound from the query string, so both history
            // endpoints accept the same filter fields.
            EnergyBLL energyBLL = new EnergyBLL(_connectionString, CurrentUserDetails);
            // purchaseId fills the same parameter slot that typeId fills in GetEnergyHistory
            // above; EnergyCommentEntityType.EsgPurchase is the only difference between the two
            // calls.
            return await energyBLL.GetEnergyHistory(orgId, purchaseId, filter, EnergyCommentEntityType.EsgPurchase);
        }
    }
}

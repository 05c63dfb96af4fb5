/*
 * Routes an organisation's asset requests to LorviRioBLL: filtered listing, reading, adding,
 * updating and deleting single assets, checking connection credentials, and reading model classes.
 * Each action builds a new BLL from the connection string and the current user and returns its
 * response untouched. Asset actions validate the token and check organisation access against the
 * Assets module, using the orgId route value.
 */
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using System;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;

namespace IncidentReporter.API.Controllers
{
    public class LorviRioController : BaseController
    {
        [HttpGet]
        [Route("Organisations/{orgId}/LorviRio/ModelClasses")]
        public async Task<BaseResponse> GetModelClasses(int orgId)
        {
            var bll = new LorviRioBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await bll.GetModelClasses();
        }

        /// <summary>
        /// This is a POST so the filter object comes in the JSON body. orgId comes from the route
        /// and is checked by the access attribute before the body runs.
        /// </summary>
        [HttpPost]
        [Route("Organisations/{orgId}/LorviRio/Assets")]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Assets, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetAssetsList(int orgId, [FromBody] LorviRioAssetFilters filters)
        {
            var bll = new LorviRioBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await bll.GetLorviRioAssetList(orgId, filters);
        }

        /// <summary>
        /// This shares its template with DeleteAsset, and the verb decides which action runs. The
        /// BLL takes assetId before orgId, and both are int, so their order matters.
        /// </summary>
        [HttpGet]
        [Route("Organisations/{orgId}/LorviRio/Assets/{assetId}")]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Assets, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetAssetById(int orgId, int assetId)
        {
            var bll = new LorviRioBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await bll.GetLorviRioAssetById(assetId, orgId);
        }

        [HttpPost]
        [Route("Organisations/{orgId}/LorviRio/AddAsset")]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Assets, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> InsertAsset(int orgId, [FromBody] LorviRioAssetRequest assetRequest)
        {
            var bll = new LorviRioBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await bll.InsertLorviRioAsset(assetRequest, orgId);
        }

        /// <summary>
        /// Insert and update bind the same request model. Update adds the route's assetId, passed
        /// between the request and orgId.
        /// </summary>
        [HttpPut]
        [Route("Organisations/{orgId}/LorviRio/UpdateAsset/{assetId}")]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Assets, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> UpdateAsset(int orgId, int assetId, [FromBody] LorviRioAssetRequest assetRequest)
        {
            var bll = new LorviRioBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await bll.UpdateLorviRioAsset(assetRequest, assetId, orgId);
        }

        [HttpDelete]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Assets, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/LorviRio/Assets/{assetId}")]

        public async Task<BaseResponse> DeleteAsset(int orgId, int assetId)
        {
            var bll = new LorviRioBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await bll.DeleteLorviRioAsset(assetId, orgId);
        }

        /// <summary>
        /// The route ends in a literal TestCreds segment. As a POST it does not collide with the
        /// GET and DELETE routes on Assets/{assetId}.
        /// </summary>
        [HttpPost]
        [Route("Organisations/{orgId}/LorviRio/Assets/TestCreds")]
        [Authorise(AuthType.TOKEN_VALIDATION)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Assets, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        // For testing assets credentials
        public async Task<BaseResponse> TestCreds(int orgId, [FromBody] ConnectionCreds credsRequest)
        {
            var bll = new LorviRioBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await bll.TestCreds(credsRequest, orgId);
        }

    }
}

/*
 * Exposes the asset module over HTTP: asset and asset-type create, read, update and delete, usage
 * logs, maintenance, stats reports, Excel import and export, QR codes, history and dropdown lists.
 * Each action builds a fresh AssetsBLL from the CONNECTION_STRING setting and the
 * CurrentUserDetails supplied by BaseController, forwards route, query or body values to one BLL
 * method and returns its BaseResponse unchanged. No state is kept between requests and the
 * controller adds no logic of its own. Access is declared per action through attributes: Authorise
 * picks the auth mode, MimetoAuthorise names a module and privilege flag, UserOrganisationAccess
 * says where the organisation id is found, and most create, update and delete actions also carry
 * VersioningMiddleware.
 */
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using System;
using System.Web.Http;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

using IncidentReporter.DAL.Models;

namespace IncidentReporter.API.Controllers
{
    /// <summary>
    /// No AssetsBLL is stored in a field; each action creates its own from CurrentUserDetails, so
    /// every BLL instance is tied to the request that built it.
    /// </summary>
    public class AssetsController : BaseController
    {
        /// <summary>
        /// The controller takes no dependencies, so it can be created without arguments.
        /// </summary>
        public AssetsController() { }

        /// <summary>
        /// PUT on the same template as DeleteAsset and the GET by id, so the HTTP verb alone picks
        /// the action. No body parameter is bound here: AssetsBLL.UpdateAsset receives only orgId
        /// and Id. The MIMETO check uses the Create flag.
        /// </summary>
        [HttpPut]
        [Authorise(AuthType.ORG_OWNER, true)]
        [MimetoAuthorise(ModuleName = "Assets", Create = (int)ModulePrivilegesEnum.All)]
        [VersioningMiddleware(ModuleName = "Assets")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Assets, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Assets/{Id}")]
        public async Task<BaseResponse> UpdateAsset(int orgId,int Id)
        {
            AssetsBLL assetBLL = new AssetsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await assetBLL.UpdateAsset(orgId, Id);
        }

        /// <summary>
        /// Contorller Function to update Asset Type
        /// </summary>
        /// <param name="assetTypeId">Id of Asset Type to be updated</param>
        /// <param name="request">AssetType Object to be updated</param>
        /// <param name="orgId">Organisation Id</param>
        [HttpPut]
        [Authorise(AuthType.ORG_OWNER, true)]
        [MimetoAuthorise(ModuleName = "Assets", Create = (int)ModulePrivilegesEnum.All)]
        [VersioningMiddleware(ModuleName = "Assets", Type = DAL.Models.VersionType.Data)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Assets, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisation/{orgId}/AssetType/{assetTypeId}")]
        public async Task<BaseResponse> UpdateAssetType(int orgId, int assetTypeId, [FromBody] UpdateAssetTypeDTO request)
        {
            // Shares its route template with GetAssetTypeDetails, which is GET. The template uses
            // the singular Organisation segment, unlike the Organisations routes for assets, so
            // callers must match it exactly. The body DTO is passed unchanged with both route ids.
            AssetsBLL assetBLL = new AssetsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await assetBLL.UpdateAssetType(orgId, assetTypeId, request);
        }

        /// <summary>
        /// The MIMETO check for deletion is expressed through the Update flag with ActionEnum.Update.
        /// </summary>
        [HttpDelete]
        [Authorise(AuthType.ORG_OWNER, true)]
        [MimetoAuthorise(ModuleName = "Assets", Update = (int)ModulePrivilegesEnum.All)]
        [VersioningMiddleware(ModuleName = "Assets")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Assets, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Assets/{Id}")]
        public BaseResponse DeleteAsset(int orgId,int Id)
        {
            // Runs synchronously, so the request thread waits for the BLL delete to finish. Both
            // ids come from the route template shared with UpdateAsset.
            AssetsBLL assetBLL = new AssetsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return assetBLL.DeleteAsset(orgId, Id);
        }

        /// <summary>
        /// POST to the asset collection. The action binds no parameters, so orgId in the route is
        /// read only by the UserOrganisationAccess attribute, and AssetsBLL.CreateAssets is called
        /// with no arguments.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.ORG_OWNER, true)]
        [MimetoAuthorise(ModuleName = "Assets", Create = (int)ModulePrivilegesEnum.All)]
        [VersioningMiddleware(ModuleName = "Assets")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Assets, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Assets")]
        public async Task<BaseResponse> CreateAssets()
        {
            AssetsBLL assetBLL = new AssetsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await assetBLL.CreateAssets();
        }

        /// <summary>
        /// Authorised by token validation rather than ORG_OWNER, then gated by the MIMETO Create
        /// flag and the organisation attribute. CreateAssetTypeDTO has no [FromBody], but as a
        /// complex type Web API binds it from the request body by default. VersionType.Data matches
        /// UpdateAssetType.
        /// </summary>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Assets", Create = (int)ModulePrivilegesEnum.All)]
        [VersioningMiddleware(ModuleName ="Assets", Type =DAL.Models.VersionType.Data)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Assets, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/AssetType")]
        public async Task<BaseResponse> CreateAssetType(int orgId,CreateAssetTypeDTO assetType)
        {
            AssetsBLL assetBLL = new AssetsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await assetBLL.CreateAssetType(orgId, assetType);
        }

        /// <summary>
        /// Upload Assets attached document
        /// </summary>
        /// <param name="id">Asset Id</param>
        /// <returns></returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Assets/{id}/UploadAssetAssociatedMedia")]
        public BaseResponse UploadAssetAssociatedMedia(int id)
        {
            // Only the Authorise attribute applies, with its second argument false; there is no
            // MIMETO or organisation attribute, and the BLL receives just the asset id from the
            // route.
            AssetsBLL assetBLL = new AssetsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return assetBLL.InsertAssetAssociatedDocuments(id);
        }

        /// <summary>
        /// Get All Assets By OrgID
        /// </summary>
        /// <param name="orgId"></param>
        [HttpGet]
        [Authorise(AuthType.OWNED_ORGS, true)]
        [MimetoAuthorise(ModuleName = "Assets", Read = (int)ModulePrivilegesEnum.All)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Assets, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Assets")]
        public BaseResponse GetAssetsByOrgId(int orgId)
        {
            // Returns the BLL response for the assets of orgId; the organisation attribute reads
            // the same orgId from the route.
            AssetsBLL assetBLL = new AssetsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return assetBLL.GetAssetsByOrgId(orgId);
        }

        /// <summary>
        /// GET counterpart of the UpdateAssetType route, including its singular Organisation
        /// segment.
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.OWNED_ORGS, true)]
        [MimetoAuthorise(ModuleName = "Assets", Read = (int)ModulePrivilegesEnum.All)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Assets, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/AssetType/{assetTypeId}")]
        public BaseResponse GetAssetTypeDetails(int orgId,int assetTypeId)
        {
            AssetsBLL assetBLL = new AssetsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return assetBLL.GetAssetTypeDetails(orgId, assetTypeId);
        } 
        
        [HttpGet]
        [Authorise(AuthType.OWNED_ORGS, true)]
        [MimetoAuthorise(ModuleName = "Assets", Read = (int)ModulePrivilegesEnum.All)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Assets, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Assets/{id}")]
        public async Task<BaseResponse> GetAssetByOrgIdAssetId(int orgId, int id)
        {
            // Awaits the BLL lookup of one asset. The route names the id in lower case here, while
            // UpdateAsset and DeleteAsset use Id on the same template.
            AssetsBLL assetBLL = new AssetsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await assetBLL.GetAssetByOrgIdAssetId(orgId, id);
        }

        /// <summary>
        /// Get asset all usage logs
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="id">asset id</param>
        /// <returns></returns>
        [HttpPost]
        [Authorise(AuthType.OWNED_ORGS, true)]
        [MimetoAuthorise(ModuleName = "Assets", Read = (int)ModulePrivilegesEnum.All)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Assets, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Assets/{id}/Usage")]
        public BaseResponse GetAssetUsageByOrgIdAssetId(int orgId, int id,AssetUsageFilter assetUsageFilter)
        {
            // A read served over POST: AssetUsageFilter is a complex type with no binding
            // attribute, so it comes from the request body while orgId and id come from the route.
            AssetsBLL assetBLL = new AssetsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return assetBLL.GetAssetUsageByOrgIdAssetId(orgId, id, assetUsageFilter);
        }

        /// <summary>
        /// Get All Asset Maintenance by orgId 
        /// </summary>
        /// <param name="orgId"></param>
        /// <returns></returns>
        [HttpGet]
        [Authorise(AuthType.OWNED_ORGS, true)]
        [MimetoAuthorise(ModuleName = "Assets", Read = (int)ModulePrivilegesEnum.All)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Assets, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/AssetMaintenance")]
        public BaseResponse GetAssetMaintenance(int orgId, [FromUri] AssetMaintenanceFilter assetMaintenanceFilter)
        {
            // Unlike the usage endpoint, this filter is bound from the query string by [FromUri]
            // and forwarded with orgId as it arrives.
            AssetsBLL assetBLL = new AssetsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return assetBLL.GetAssetMaintenance(orgId 
                ,assetMaintenanceFilter);
        }

        /// <summary>
        /// Read access is checked against the "Reports" MIMETO module, while the organisation check
        /// still uses the Assets module.
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.OWNED_ORGS, true)]
        [MimetoAuthorise(ModuleName = "Reports", Read = (int)ModulePrivilegesEnum.All)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Assets, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Reports/Organisation/{orgId}/AssetStats/{reportType}")]
        public async Task<BaseResponse> GetAssetStatsReport(int orgId,int reportType, [FromUri] AssetStatReportFilter reportFilter)
        {
            // reportType is an int taken from the route and passed alongside the query-string
            // filter; which report it selects is decided inside the BLL.
            AssetsBLL assetBLL = new AssetsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await assetBLL.GetAssetStatsReport(orgId, reportType, reportFilter);
        }

        /// <summary>
        /// No MimetoAuthorise attribute applies here, so only the owned-organisation and membership
        /// checks gate this list.
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.OWNED_ORGS, true)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Assets, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/UsageUnits")]
        public Task<BaseResponse> GetUsageUnitsByOrgId(int orgId)
        {
            // Returns the BLL task directly, without async or await, so no state machine is built
            // here; an exception thrown before the BLL method hands back its task surfaces from
            // this call rather than from the task.
            AssetsBLL assetBLL = new AssetsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return assetBLL.GetUsageUnitsByOrgId(orgId);
        }

        /// <summary>
        /// Get Assets Listing
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Assets, RequestPropertyName = "OrgId", PropertyLocation = PropertyLocationEnum.Query)]
        public BaseResponse Get([FromUri] AssetsFilter assetsFilter)
        {
            // Has no Route attribute, unlike most actions here. The organisation attribute reads
            // OrgId from the query, which is the same source the AssetsFilter is bound from by
            // [FromUri].
            AssetsBLL assetBLL = new AssetsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return assetBLL.Get(assetsFilter);
        }

        /// <summary>
        /// Export Assets to excel
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        [Authorise(AuthType.OWNED_ORGS, true)]
        [MimetoAuthorise(ModuleName = "Assets", Read = (int)ModulePrivilegesEnum.All)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Assets, RequestPropertyName = "OrgId", PropertyLocation = PropertyLocationEnum.Body)]
        [Route("Assets/Export")]
        public async Task<BaseResponse> ExportAssets(bool Export, [FromBody] AssetsFilter assetsFilter)
        {
            // Only the body filter reaches ExportAssetsAsync, and the organisation attribute reads
            // OrgId from that same body.
            AssetsBLL assetBLL = new AssetsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await assetBLL.ExportAssetsAsync(assetsFilter);
        }

        /// <summary>
        /// Import Assets from excel
        /// </summary>
        /// <returns></returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Assets", Create = (int)ModulePrivilegesEnum.All)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Assets, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/ImportAssets")]
        public BaseResponse ImportAssets(int orgId)
        {
            // Synchronous, and no file parameter is bound; only orgId from the route is passed to
            // the BLL.
            AssetsBLL assetBLL = new AssetsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return assetBLL.ImportAssets(orgId);
        }

        /// <summary>
        /// Import asset usage from excel
        /// </summary>
        /// <param name="orgId"></param>
        /// <returns></returns>
        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [MimetoAuthorise(ModuleName = "Assets", Create = (int)ModulePrivilegesEnum.All)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Assets, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/ImportAssetUsage")]
        public async Task<BaseResponse> ImportAssetUsage(int orgId)
        {
            // Same attribute set as ImportAssets, but the BLL call is awaited.
            AssetsBLL assetBLL = new AssetsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await assetBLL.ImportAssetUsage(orgId);
        }

        /// <summary>
        /// Lists asset types by a filter bound from the query. The organisation attribute reads
        /// OrgId from that query, and no MIMETO attribute applies.
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, false)]
        [Route("Assets/AssetTypes")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Assets, RequestPropertyName = "OrgId", PropertyLocation = PropertyLocationEnum.Query)]
        public BaseResponse GetAllAssetTypes([FromUri] AssetTypeFilters assetTypeFilter)
        {
            AssetsBLL assetBLL = new AssetsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return assetBLL.GetAllAssetTypes(assetTypeFilter);
        }
        /// <summary>
        /// Get Qr Code against asset id
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [Authorise(AuthType.OWNED_ORGS, true)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Assets, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [HttpGet]
        [Route("Organisations/{orgId}/Assets/{id}/Qrcode")]
        public async Task<BaseResponse> GetAssetQrPDF(int orgId, int id)
        {
            // Both ids come from the route and are handed to GetQrCodePDF; no MIMETO attribute
            // applies to this read.
            AssetsBLL assetBLL = new AssetsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await assetBLL.GetQrCodePDF(orgId, id);
        }

        /// <summary>
        /// Apart from UploadAssetAssociatedMedia, this is the only action without
        /// UserOrganisationAccess. orgId is optional in the query, and null is passed to the BLL
        /// when it is omitted.
        /// </summary>
        [Authorise(AuthType.OWNED_ORGS, true)]
        [HttpGet]
        [Route("Assets/Maintenance/MimetoModules")]
        public async Task<BaseResponse> GetAssetMimetoModules([FromUri] int? orgId = null)
        {
            AssetsBLL assetBLL = new AssetsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await assetBLL.GetAssetMimetoModules(orgId);
        }

        /// <summary>
        /// Sits under the AssetMaintenance route. The organisation attribute reads orgId from the
        /// route, but there is no MIMETO attribute.
        /// </summary>
        [Authorise(AuthType.OWNED_ORGS, true)]
        [HttpGet]
        [Route("Organisations/{orgId}/AssetMaintenance/{mimetoModuleId}/Categories")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Assets, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetCategoriesByMimetoModuleId(int orgId,int mimetoModuleId)
        {
            AssetsBLL assetBLL = new AssetsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            // Both ids come from the route. mimetoModuleId selects the module whose asset categories
            // are returned for the organisation.
            return await assetBLL.GetAssetCategoriesByModuleIdAsync(orgId,mimetoModuleId);
        }

        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Assets, RequestPropertyName = "OrgId", PropertyLocation = PropertyLocationEnum.Body)]
        public BaseResponse GetAssets([FromBody] AssetsFilter assetsFilter)
        {
            // Makes the same BLL call as Get, but the filter is read from a POST body and the
            // organisation attribute looks for OrgId there. Like Get, it has no Route attribute.
            AssetsBLL assetBLL = new AssetsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return assetBLL.Get(assetsFilter);
        }

        /// <summary>
        /// Unlike the other reads, this one authorises by token validation, then applies the MIMETO
        /// and organisation checks.
        /// </summary>
        [HttpGet]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [MimetoAuthorise(ModuleName = "Assets", Read = (int)ModulePrivilegesEnum.All)]
        [Route("Organisations/{orgId}/Assets/{assetId}/History")]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Assets, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        public async Task<BaseResponse> GetAssetHistory(int orgId,int assetId)
        {
            // Passes AssetEntityType.Asset with the asset id, so the BLL history method is told
            // the id belongs to an asset.
            AssetsBLL assetBLL = new AssetsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await assetBLL.GetAssetHisotryAsync(orgId, assetId,AssetEntityType.Asset);
        }

        [HttpPost]
        [Authorise(AuthType.TOKEN_VALIDATION, true)]
        [UserOrganisationAccess(ModuleName = ModuleNameEnum.Assets, RequestPropertyName = "orgId", PropertyLocation = PropertyLocationEnum.Route)]
        [Route("Organisations/{orgId}/Assets/Dropdown")]
        public async Task<BaseResponse> GetAssetsDropdown(int orgId, [FromBody] AssetDropdownFilter assetDropdownFilter)
        {
            // The dropdown data comes from GetAssetsByAssetType, which receives orgId from the
            // route and the filter from the body.
            AssetsBLL assetBLL = new AssetsBLL(AppConfig.Conn("CONNECTION_STRING"), CurrentUserDetails);
            return await assetBLL.GetAssetsByAssetType(orgId, assetDropdownFilter);
        }
    }

}

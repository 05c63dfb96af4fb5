/*
 * Bridges an external asset API, whose base address is read from the LORVIRIO_API_URL app setting
 * on each call, with local asset rows reached through LorviRioRepo. Each asset's site, division
 * and organisation live locally, while its metadata, model classes, status and credentials come
 * from the remote service. Reads consult the local row first and then merge remote and local
 * fields. Writes call the remote API first and mirror the result locally only after a positive id
 * or, for deletes, an exact confirmation text. Each public method returns a BaseResponse that
 * starts as Success and is switched to Error by validation or by one of two catch blocks, so
 * exceptions from the method body are reported in the response rather than thrown to the caller.
 */
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.API.BLL
{
    /// <summary>
    /// Holds one MySQL connection object per instance, built from the connection string given to
    /// the constructor, and shares it with the repository.
    /// </summary>
    public sealed class LorviRioBLL : BaseBLL
    {
        private LorviRioRepo _repo;
        private RequestParams _currentUserDetails;
        /// <summary>
        /// Created once in the constructor and passed to LorviRioRepo, so every repository call
        /// made through this instance uses this same connection object.
        /// </summary>
        private MySql.Data.MySqlClient.MySqlConnection _conn;

        private NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        private string _connectionString = string.Empty;
        private readonly AuditLogHelper _auditLogHelper;

        public LorviRioBLL(string connectionString, RequestParams currentUserDetails)
        {
            _connectionString = connectionString;
            // The connection must exist before the repository is constructed, because the
            // repository receives it here.
            _conn = new MySql.Data.MySqlClient.MySqlConnection(_connectionString);
            _repo = new LorviRioRepo(_conn);
            _currentUserDetails = currentUserDetails;
            _auditLogHelper = new AuditLogHelper();
        }

        /// <summary>
        /// Calls the remote model-classes endpoint and returns its list unchanged; no local data is
        /// involved.
        /// </summary>
        public async Task<BaseResponse> GetModelClasses()
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Success);
            try
            {
                List<ModelClasses> apiResponse = await LorviRioApiHelper.GetAsync<List<ModelClasses>>($"{ConfigurationManager.AppSettings["LORVIRIO_API_URL"]}/model-classes");
                response.Data = apiResponse;
            }
            catch (LorviRioApiException ex)
            {
                LogError(ex, null, "GetModelClasses");
                response.Message = ex.Message;
                response.Status = ResponseStatus.Error;
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetModelClasses");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }

        /// <summary>
        /// Fetches one page of assets for the tenant from the remote API and hands that list, with
        /// the filters, to the repository, which produces the returned asset rows.
        /// </summary>
        public async Task<BaseResponse> GetLorviRioAssetList(int orgId, LorviRioAssetFilters filters)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Success);
            try
            {
                // The configured maximum caps the requested page size before the request is built.
                // For example, with a maximum of 100, a PageLimit of 500 becomes 100, while a
                // PageLimit of 20 stays 20.
                int maxPageLimit = Convert.ToInt32(ConfigurationManager.AppSettings["MAX_PAGE_LIMIT"]);
                // The clamped value is written back into filters, so the repository call below
                // sees the same size that was sent to the API.
                filters.PageLimit = filters.PageLimit > maxPageLimit ? maxPageLimit : filters.PageLimit;
                List<LorviRioApiResponse> apiResponse = await LorviRioApiHelper.GetAsync<List<LorviRioApiResponse>>($"{ConfigurationManager.AppSettings["LORVIRIO_API_URL"]}/asset?tenantId={orgId}&page={filters.PageNumber}&size={filters.PageLimit}");
                List<LorviRioAssetResponse> dbResponse = _repo.GetAllAssetDetailsFromTelmevo(apiResponse, orgId, filters);
                // TotalCount is the number of rows in this result list, not a count across all
                // pages.
                response.Data = new { Assets = dbResponse, TotalCount = dbResponse.Count };
            }
            catch (LorviRioApiException ex)
            {
                LogError(ex, null, "GetLorviRioAssetList");
                response.Message = ex.Message;
                response.Status = ResponseStatus.Error;
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetLorviRioAssetList");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }

        /// <summary>
        /// Looks the asset up locally by both id and organisation before contacting the remote API,
        /// so an id belonging to another organisation is reported as not found without a remote
        /// call.
        /// </summary>
        public async Task<BaseResponse> GetLorviRioAssetById(int assetId, int orgId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Success);
            try
            {
                LorviRioAssetDBO dbResponse = _repo.GetAssetDetailsFromTelmevo(assetId, orgId);
                if (dbResponse == null)
                {
                    response.Message = "Asset not found.";
                    response.Status = ResponseStatus.Error;
                    return response;
                }
                // The remote fetch uses only assetId; the organisation scoping comes entirely from
                // the local lookup above.
                LorviRioApiResponse apiResponse = await LorviRioApiHelper.GetAsync<LorviRioApiResponse>($"{ConfigurationManager.AppSettings["LORVIRIO_API_URL"]}/asset/{assetId}");
                // Remote fields (id, uid, metadata, model classes, status, credentials) are
                // combined with local ones (site, division, timestamps). The single stored site
                // and division are each wrapped in a one-element list to match the request shape.
                LorviRioAssetResponse result = new LorviRioAssetResponse
                {
                    Id = apiResponse.Id,
                    LocationId = new List<int> { dbResponse.SiteId },
                    DivisionId = new List<int> { dbResponse.DivisionId },
                    OrganisationId = orgId,
                    AssetUid = apiResponse.AssetUid,
                    AssetMetadata = apiResponse.AssetMetadata,
                    ModelClasses = apiResponse.ModelClasses,
                    AssetStatus = apiResponse.AssetStatus,
                    ConnectionCreds = apiResponse.ConnectionCreds,
                    CreatedOn = dbResponse.CreatedOn,
                    ModifiedOn = dbResponse.ModifiedOn
                };
                response.Data = result;
            }
            catch (LorviRioApiException ex)
            {
                LogError(ex, null, "GetLorviRioAssetById");
                response.Message = ex.Message;
                response.Status = ResponseStatus.Error;
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetLorviRioAssetById");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }

        /// <summary>
        /// Creates the asset remotely under the organisation as tenant, then records its site and
        /// division locally against the id the remote service assigned.
        /// </summary>
        public async Task<BaseResponse> InsertLorviRioAsset(LorviRioAssetRequest asset, int orgId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Success);
            try
            {
                LorviRioApiRequest apiRequest = new LorviRioApiRequest
                {
                    AssetUid = asset.AssetUid,
                    TenantId = orgId,
                    AssetMetadata = asset.AssetMetadata,
                    ConnectionCreds = asset.ConnectionCreds,
                    ModelClasses = asset.ModelClasses
                };
                // Both lists must be non-null and non-empty; this check runs before any remote
                // call, so a rejected request creates nothing.
                if (asset.LocationId == null || !asset.LocationId.Any() || asset.DivisionId == null || !asset.DivisionId.Any())
                {
                    response.Message = "Location and division are required.";
                    response.Status = ResponseStatus.Error;
                    return response;
                }
                // The remote create happens before the local insert. If the local insert then
                // throws, the remote asset already exists and the caller receives the generic
                // error.
                LorviRioApiResponse apiResponse = await LorviRioApiHelper.PostAsync<LorviRioApiResponse>($"{ConfigurationManager.AppSettings["LORVIRIO_API_URL"]}/asset", apiRequest);
                // A non-positive id skips the local insert and leaves the response as Success with
                // no Data.
                if (apiResponse.Id > 0) {
                    LorviRioAssetDBO dbRequest = new LorviRioAssetDBO
                    {
                        AssetId = apiResponse.Id,
                        AssetUid = asset.AssetUid,
                        SiteId = asset.LocationId[0],
                        DivisionId = asset.DivisionId[0],
                        OrganisationId = orgId
                    };
                    _repo.InsertAssetDetailsInTelmevo(dbRequest);
                    // Unlike GetLorviRioAssetById, this result omits ConnectionCreds, and its
                    // timestamps come from the remote response rather than the local row.
                    LorviRioAssetResponse result = new LorviRioAssetResponse
                    {
                        Id = apiResponse.Id,
                        LocationId = new List<int> { dbRequest.SiteId },
                        DivisionId = new List<int> { dbRequest.DivisionId },
                        OrganisationId = orgId,
                        AssetUid = apiResponse.AssetUid,
                        AssetMetadata = apiResponse.AssetMetadata,
                        ModelClasses = apiResponse.ModelClasses,
                        AssetStatus = apiResponse.AssetStatus,
                        CreatedOn = apiResponse.CreatedOn,
                        ModifiedOn = apiResponse.UpdatedOn
                    };
                    response.Data = result;
                }
            }
            catch (LorviRioApiException ex)
            {
                LogError(ex, null, "InsertLorviRioAsset");
                response.Message = ex.Message;
                response.Status = ResponseStatus.Error;
            }
            catch (Exception ex)
            {
                LogError(ex, null, "InsertLorviRioAsset");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }

        /// <summary>
        /// Requires an existing local row for this id and organisation, updates the remote asset,
        /// then rewrites the local site, division and uid.
        /// </summary>
        public async Task<BaseResponse> UpdateLorviRioAsset(LorviRioAssetRequest asset, int assetId, int orgId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Success);
            try
            {
                // The ownership check comes first, so an asset of another organisation is never
                // sent to the remote PUT.
                if (_repo.GetAssetDetailsFromTelmevo(assetId, orgId) == null)
                {
                    response.Message = "Asset not found.";
                    response.Status = ResponseStatus.Error;
                    return response;
                }
                LorviRioApiRequest apiRequest = new LorviRioApiRequest
                {
                    AssetUid = asset.AssetUid,
                    TenantId = orgId,
                    AssetMetadata = asset.AssetMetadata,
                    ConnectionCreds = asset.ConnectionCreds,
                    ModelClasses = asset.ModelClasses
                };
                // The same location and division rule as on insert is applied. It is checked after
                // the existence lookup, so an unknown asset reports not found even when the lists
                // are empty.
                if (asset.LocationId == null || !asset.LocationId.Any() || asset.DivisionId == null || !asset.DivisionId.Any())
                {
                    response.Message = "Location and division are required.";
                    response.Status = ResponseStatus.Error;
                    return response;
                }
                LorviRioApiResponse apiResponse = await LorviRioApiHelper.PutAsync<LorviRioApiResponse>($"{ConfigurationManager.AppSettings["LORVIRIO_API_URL"]}/asset/{assetId}", apiRequest);
                if (apiResponse.Id > 0) {
                    LorviRioAssetDBO dbRequest = new LorviRioAssetDBO
                    {
                        AssetId = apiResponse.Id,
                        AssetUid = apiResponse.AssetUid,
                        SiteId = asset.LocationId[0],
                        DivisionId = asset.DivisionId[0],
                        OrganisationId = orgId
                    };
                    // The row is located by the path assetId and orgId, and dbRequest supplies the
                    // new values.
                    _repo.UpdateAssetDetailsInTelmevo(assetId, orgId, dbRequest);
                    LorviRioAssetResponse result = new LorviRioAssetResponse
                    {
                        Id = apiResponse.Id,
                        LocationId = new List<int> { dbRequest.SiteId },
                        DivisionId = new List<int> { dbRequest.DivisionId },
                        OrganisationId = orgId,
                        AssetUid = apiResponse.AssetUid,
                        AssetMetadata = apiResponse.AssetMetadata,
                        ModelClasses = apiResponse.ModelClasses,
                        AssetStatus = apiResponse.AssetStatus,
                        CreatedOn = apiResponse.CreatedOn,
                        ModifiedOn = apiResponse.UpdatedOn
                    };
                    response.Data = result;
                }
            }
            catch (LorviRioApiException ex)
            {
                LogError(ex, null, "UpdateLorviRioAsset");
                response.Message = ex.Message;
                response.Status = ResponseStatus.Error;
            }
            catch (Exception ex)
            {
                LogError(ex, null, "UpdateLorviRioAsset");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }

        /// <summary>
        /// Removes the asset remotely and then locally, after confirming the local row belongs to
        /// this organisation.
        /// </summary>
        public async Task<BaseResponse> DeleteLorviRioAsset(int assetId, int orgId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Success);
            try
            {
                if (_repo.GetAssetDetailsFromTelmevo(assetId, orgId) == null)
                {
                    response.Message = "Asset not found.";
                    response.Status = ResponseStatus.Error;
                    return response;
                }
                // The reply is read as a raw JSON object because only its detail text is
                // inspected.
                var apiResponse = await LorviRioApiHelper.DeleteAsync<JObject>($"{ConfigurationManager.AppSettings["LORVIRIO_API_URL"]}/asset/{assetId}");
                if (apiResponse != null)
                { 
                    // The local row is deleted only when detail equals this exact text. Any other
                    // reply leaves the local row in place and still returns Success with no
                    // message.
                    if (apiResponse?["detail"]?.ToString() == "Asset deleted successfully") 
                    {
                        _repo.DeleteAssetFromTelmevo(assetId, orgId);
                    }
                }
            }
            catch (LorviRioApiException ex)
            {
                LogError(ex, null, "DeleteLorviRioAsset");
                response.Message = ex.Message;
                response.Status = ResponseStatus.Error;
            }
            catch (Exception ex)
            {
                LogError(ex, null, "DeleteLorviRioAsset");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }

        /// <summary>
        /// Forwards the credentials to the remote test-connection endpoint and reports the outcome
        /// through Data.
        /// </summary>
        public async Task<BaseResponse> TestCreds(ConnectionCreds creds, int orgId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Success);
            try
            {
                var apiResponse = await LorviRioApiHelper.PostAsync<JObject>($"{ConfigurationManager.AppSettings["LORVIRIO_API_URL"]}/asset/test-connection", creds);
                if (apiResponse != null)
                {
                    // A missing success property yields null, which does not equal true. So Data
                    // is set only for an explicit true, and any other reply returns Success with
                    // Data left unset.
                    if (apiResponse["success"]?.Value<bool>() == true) 
                    {
                        response.Data = new { Success = true };
                    }
                }
            }
            catch (LorviRioApiException ex)
            {
                LogError(ex, null, "TestCreds");
                response.Message = ex.Message;
                response.Status = ResponseStatus.Error;
            }
            catch (Exception ex)
            {
                LogError(ex, null, "TestCreds");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }
    }
}

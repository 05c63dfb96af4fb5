/*
 * Device types, device credentials and IoT devices are kept in an external connector service
 * reached over HTTP, and the asset links for those devices are kept in local repositories. Most
 * methods build a URL from the configured base address plus an endpoint template from app
 * settings. They fill the product ID and sometimes a record ID into the template, add the
 * organisation as tenantId and send the request, usually with the API-key header. The JSON reply
 * is then mapped onto local DTOs, merged where needed with mapping counts or asset details from
 * the database. Each BaseResponse method catches every exception and reports Error with a generic
 * message. The asset-association helpers return plain lists or null and let exceptions reach their
 * caller. Each PUT or DELETE sent to the connector is preceded by a GET that confirms the record
 * exists for this tenant.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using IncidentReporter.API.Models;
using Newtonsoft.Json;
using NLog;
using System.Configuration;
using IncidentReporter.API.Handlers;
using IncidentReporter.DAL.Helpers;
using static IncidentReporter.API.Models.BaseResponseData;
using System.Net;

namespace IncidentReporter.API.BLL
{
    /// <summary>
    /// Combines calls to the IoT connector with the IotDevicesRepo and AssetsRepo repositories for
    /// one organisation at a time. Every public method takes orgId explicitly rather than reading
    /// it from the stored caller details. The two repositories are built from the same connection
    /// string passed to the constructor.
    /// </summary>
    public class IotDevicesBLL : BaseBLL
    {
        #region Properties

        private RequestParams _currentUserDetails;
        private string _connectionString;
        private MySqlConnection _conn;
        private IotDevicesRepo _iotDevicesRepo;
        private AssetsRepo _assetsRepo;
        /// <summary>
        /// Used directly only when the device list GET fails inside
        /// UpdateDeviceAssociationWithAsset, where it records the URL, status and body. Other
        /// failures are logged through LogError in the catch blocks.
        /// </summary>
        private Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// These settings are read by field initialisers, so they are read again each time an
        /// instance is constructed. The base URL is joined to every endpoint by plain string
        /// concatenation, with no separator added.
        /// </summary>
        private string _baseIotConnectorApiUrl = ConfigurationManager.AppSettings["OSMOSENSE_API_BASE_URL"];
        /// <summary>
        /// A missing product ID setting converts to 0. A non-numeric value makes Convert.ToInt32
        /// throw a FormatException while the object is being constructed, before any method runs.
        /// </summary>
        private int _iotConnectorProductId = Convert.ToInt32(AppConfig.Get("OSMOSENSE_PRODUCT_ID"));
        private string _iotConnectorApiAuthKey = AppConfig.Get("OSMOSENSE_AUTH_KEY");
        /// <summary>
        /// This header carries the configured key on the credential and device calls. The three
        /// device-type GETs below pass null headers, so they go out without it.
        /// </summary>
        private string _iotConnectorAuthHeaderName = "X-Api-Key";

        #endregion

        #region Constructor

        /// <summary>
        /// The repositories receive the raw connection string. The MySqlConnection is created here
        /// but not opened by the constructor.
        /// </summary>
        public IotDevicesBLL(string connectionString, RequestParams currentUserDetails)
        {
            this._connectionString = connectionString;
            this._conn = new MySqlConnection(_connectionString);
            this._currentUserDetails = currentUserDetails;
            this._iotDevicesRepo = new IotDevicesRepo(connectionString);
            this._assetsRepo = new AssetsRepo(connectionString);
        }

        #endregion

        #region Public Methods - Device Types

        /// <summary>
        /// Lists the device types from the connector and attaches to each one the number of assets
        /// in this org that are mapped to a device of that type. No paging is applied, so the total
        /// always equals the list length.
        /// </summary>
        public async Task<BaseResponse> GetAllIotDeviceTypes(int orgId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                // The endpoint setting is appended to the base URL exactly as stored. Any slash
                // between the two parts must therefore be present in one of the settings.
                var iotDeviceTypesApiEndpoint = ConfigurationManager.AppSettings["GET_IOT_DEVICE_TYPES_API"];

                var iotDeviceTypesHttpResponse = await DAL.Helpers.HttpRequestHelper.SendRequestAsync($"{_baseIotConnectorApiUrl}{iotDeviceTypesApiEndpoint}", HttpMethod.Get, null, null).ConfigureAwait(false);

                // On a non-success status the body is read with the same envelope type, so that
                // the connector's own Message can be returned to the caller instead of the generic
                // text.
                if (!iotDeviceTypesHttpResponse.IsSuccessStatusCode)
                {
                    IotConnectorResponseDTO<List<IotConnectorDeviceTypesResponseDTO>> iotConnectorErrorResponse = await HttpRequestHelper.DeserializeHttpResponseAsync<IotConnectorResponseDTO<List<IotConnectorDeviceTypesResponseDTO>>>(iotDeviceTypesHttpResponse).ConfigureAwait(false);
                    response.Status = ResponseStatus.Error;
                    response.Message = iotConnectorErrorResponse.Message;
                    return response;
                }

                IotConnectorResponseDTO<List<IotConnectorDeviceTypesResponseDTO>> iotConnectorResponse = await HttpRequestHelper.DeserializeHttpResponseAsync<IotConnectorResponseDTO<List<IotConnectorDeviceTypesResponseDTO>>>(iotDeviceTypesHttpResponse).ConfigureAwait(false);

                // Every declared value of IotDeviceTypes is sent as the filter, so the repository
                // can report counts for all known types in one query.
                var deviceTypes = Enum.GetValues(typeof(IotDeviceTypes)).Cast<int>().ToList();

                // The result is keyed by device type ID with an integer count as the value, as the
                // TryGetValue call below shows.
                var iotDeviceTypeMappings = _iotDevicesRepo.GetNumberOfAssetMappingsByOrgIdAndDeviceTypeId(orgId, deviceTypes);

                List<IotDeviceTypesResponseDTO> iotDeviceTypesDtos = new List<IotDeviceTypesResponseDTO>();

                // The connector's list decides which rows appear in the output. A type declared in
                // the enum but absent from the reply is left out. A returned type with no mappings
                // shows zero assets.
                foreach (var iotDeviceType in iotConnectorResponse.Data)
                {
                    var numOfAssetMappings = 0;

                    // TryGetValue writes default(int) when the key is missing, so unmapped types
                    // get 0. Example: the connector returns types 1 and 2 and the dictionary holds
                    // only {1: 3}, which gives NumAssets 3 for type 1 and 0 for type 2.
                    iotDeviceTypeMappings.TryGetValue(iotDeviceType.Id, out numOfAssetMappings);

                    iotDeviceTypesDtos.Add(new IotDeviceTypesResponseDTO
                    {
                        DeviceTypeId = iotDeviceType.Id,
                        DeviceTypeName = iotDeviceType.Name,
                        NumAssets = numOfAssetMappings,
                        CreatedOn = iotDeviceType.CreatedOn
                    });
                }

                response.Status = ResponseStatus.Success;
                response.Data = new BaseResponseData
                {
                    DeviceTypes = iotDeviceTypesDtos,
                    TotalNumberOfRecords = iotDeviceTypesDtos.Count
                };
                response.Message = "Successfully fetched the IoT device types";
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetAllIotDeviceTypes");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }

            return response;
        }

        /// <summary>
        /// Returns one device type with its asset count. The connector has no per-ID call here, so
        /// the full type list is fetched and filtered in memory.
        /// </summary>
        public async Task<BaseResponse> GetIotDeviceTypeById(int orgId, int deviceTypeId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                // Enum.IsDefined on an int is true only for numeric values the enum declares. An
                // unknown ID is therefore rejected before any network call is made.
                var isValidEnum = Enum.IsDefined(typeof(IotDeviceTypes), deviceTypeId);

                if (!isValidEnum)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Invalid enum value received";

                    return response;
                }

                var iotDeviceTypesApiEndpoint = ConfigurationManager.AppSettings["GET_IOT_DEVICE_TYPES_API"];

                var iotDeviceTypesHttpResponse = await DAL.Helpers.HttpRequestHelper.SendRequestAsync($"{_baseIotConnectorApiUrl}{iotDeviceTypesApiEndpoint}", HttpMethod.Get, null, null).ConfigureAwait(false);

                if (!iotDeviceTypesHttpResponse.IsSuccessStatusCode)
                {
                    // The error body is read with an int payload type, but only its Message is
                    // used, so the payload type does not affect the result.
                    IotConnectorResponseDTO<int> iotConnectorErrorResponse = await HttpRequestHelper.DeserializeHttpResponseAsync<IotConnectorResponseDTO<int>>(iotDeviceTypesHttpResponse).ConfigureAwait(false);
                    response.Status = ResponseStatus.Error;
                    response.Message = iotConnectorErrorResponse.Message;
                    return response;
                }

                IotConnectorResponseDTO<List<IotConnectorDeviceTypesResponseDTO>> iotConnectorResponse = await HttpRequestHelper.DeserializeHttpResponseAsync<IotConnectorResponseDTO<List<IotConnectorDeviceTypesResponseDTO>>>(iotDeviceTypesHttpResponse).ConfigureAwait(false);

                // An ID can be declared in the local enum and still be missing from the
                // connector's list. That case falls through to the not-found error below.
                var iotDeviceType = iotConnectorResponse.Data.Where(x => x.Id == deviceTypeId).FirstOrDefault();

                if (iotDeviceType == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Unable to find any IoT device type with the given device type ID";

                    return response;
                }

                // Only the requested type is sent to the repository. A type with no mappings is
                // absent from the result, and the TryGetValue below leaves the count at 0.
                var iotDeviceTypeMappings = _iotDevicesRepo.GetNumberOfAssetMappingsByOrgIdAndDeviceTypeId(orgId, new List<int> { deviceTypeId });

                var numOfAssetMappings = 0;

                iotDeviceTypeMappings.TryGetValue(deviceTypeId, out numOfAssetMappings);

                var iotDeviceTypesDto = new IotDeviceTypesResponseDTO
                {
                    DeviceTypeId = iotDeviceType.Id,
                    DeviceTypeName = iotDeviceType.Name,
                    NumAssets = numOfAssetMappings,
                    CreatedOn = iotDeviceType.CreatedOn
                };

                response.Status = ResponseStatus.Success;
                response.Data = iotDeviceTypesDto;
                response.Message = "Successfully fetched the IoT device type";
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetIotDeviceTypeById");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }

            return response;
        }

        /// <summary>
        /// Uses the connector only to confirm that the type exists and to read its name. The asset
        /// rows and the paging come from the database through the repository.
        /// </summary>
        public async Task<BaseResponse> GetAssetsAssociatedToIotDeviceType(int orgId, int deviceTypeId, IotDeviceTypeAssetsFilter iotAssetFilter)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                var isValidEnum = Enum.IsDefined(typeof(IotDeviceTypes), deviceTypeId);

                if (!isValidEnum)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Invalid enum value received";

                    return response;
                }

                var iotDeviceTypesApiEndpoint = ConfigurationManager.AppSettings["GET_IOT_DEVICE_TYPES_API"];

                var iotDeviceTypesHttpResponse = await DAL.Helpers.HttpRequestHelper.SendRequestAsync($"{_baseIotConnectorApiUrl}{iotDeviceTypesApiEndpoint}", HttpMethod.Get, null, null).ConfigureAwait(false);

                if (!iotDeviceTypesHttpResponse.IsSuccessStatusCode)
                {
                    IotConnectorResponseDTO<int> iotConnectorErrorResponse = await HttpRequestHelper.DeserializeHttpResponseAsync<IotConnectorResponseDTO<int>>(iotDeviceTypesHttpResponse).ConfigureAwait(false);
                    response.Status = ResponseStatus.Error;
                    response.Message = iotConnectorErrorResponse.Message;
                    return response;
                }

                IotConnectorResponseDTO<List<IotConnectorDeviceTypesResponseDTO>> iotConnectorResponse = await HttpRequestHelper.DeserializeHttpResponseAsync<IotConnectorResponseDTO<List<IotConnectorDeviceTypesResponseDTO>>>(iotDeviceTypesHttpResponse).ConfigureAwait(false);

                var iotDeviceType = iotConnectorResponse.Data.Where(x => x.Id == deviceTypeId).FirstOrDefault();

                if (iotDeviceType == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Unable to find any IoT device type with the given device type ID";

                    return response;
                }

                // The paging values are clamped by writing into the caller's filter object, so the
                // caller sees the adjusted values afterwards. Example with MAX_PAGE_LIMIT 100:
                // PageNumber 0 becomes 1, PageLimit -5 becomes 1, and PageLimit 250 becomes 100.
                var maxPageLimit = Convert.ToInt32(ConfigurationManager.AppSettings["MAX_PAGE_LIMIT"]);
                iotAssetFilter.PageNumber = (iotAssetFilter.PageNumber > 0) ? iotAssetFilter.PageNumber : 1;
                iotAssetFilter.PageLimit = (iotAssetFilter.PageLimit > 0) ? iotAssetFilter.PageLimit : 1;
                iotAssetFilter.PageLimit = (iotAssetFilter.PageLimit > maxPageLimit) ? maxPageLimit : iotAssetFilter.PageLimit;

                var totalNumOfRecords = 0;

                // The repository returns one page of rows and reports the full match count through
                // the out parameter, so the total is not limited by the page size.
                var iotDeviceTypeAssets = _iotDevicesRepo.GetAssetsAssociatedToIotDeviceType(orgId, deviceTypeId, iotAssetFilter, out totalNumOfRecords);

                foreach (var asset in iotDeviceTypeAssets)
                {
                    // The type name comes from the connector reply and is copied onto every
                    // returned row.
                    asset.DeviceTypeName = iotDeviceType.Name;
                }

                response.Status = ResponseStatus.Success;
                // Unlike the other list methods, this one wraps its data in an anonymous object
                // rather than BaseResponseData, so the property names are fixed here.
                response.Data = new { IotDeviceTypeAssets = iotDeviceTypeAssets, TotalNumberOfRecords = totalNumOfRecords };
                response.Message = "Successfully fetched the IoT device type";
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetAssetsAssociatedToIotDeviceType");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }

            return response;
        }

        /// <summary>
        /// Creates a credential record in the connector for the org (as tenant) and the given
        /// device type. Nothing is written locally, and the connector's reply body is not read.
        /// </summary>
        public async Task<BaseResponse> CreateDeviceCredentialByDeviceTypeId(int orgId, int deviceTypeId, IotDeviceCredentialRequestDTO credentialRequest)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                var isValidEnum = Enum.IsDefined(typeof(IotDeviceTypes), deviceTypeId);

                if (!isValidEnum)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Invalid enum value received";

                    return response;
                }

                // The special-cased device type requires its configuration block. The ID was
                // already checked against the enum above, so this is the only other check made
                // before the body is built.
                if (deviceTypeId == (int) IotDeviceTypes.MapMyIndiaDevice && credentialRequest.MapMyIndia == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Map My India credential configuration is required";

                    return response;
                }

                // The product ID comes from configuration and the tenant is the org ID. The three
                // configuration values are copied from the request block as given.
                var deviceCredentialRequest = new DeviceCredentialRequestDTO
                {
                    ProductId = _iotConnectorProductId,
                    DeviceType = deviceTypeId,
                    TenantId = orgId,
                    Configuration = new DeviceCredentialConfigurationRequestDTO
                    {
                        MapMyIndia = new MapMyIndiaConfigurationRequestDTO
                        {
                            ClientId = credentialRequest.MapMyIndia.ClientId,
                            ClientSecret = credentialRequest.MapMyIndia.ClientSecret,
                            PollingIntervalInDays = credentialRequest.MapMyIndia.PollingIntervalInDays
                        }
                    }
                };

                var pushDeviceCredentialApiEndpoint = ConfigurationManager.AppSettings["POST_IOT_CREATE_DEVICE_CRENDENTIAL_API"];

                var pushDeviceCredentialApiUrl = $"{_baseIotConnectorApiUrl}{pushDeviceCredentialApiEndpoint}";

                var headers = new Dictionary<string, string>
                {
                    { _iotConnectorAuthHeaderName, _iotConnectorApiAuthKey }
                };

                // POST and PUT calls across this class pass the same trailing true to
                // SendRequestAsync whenever a body object is sent.
                var pushDeviceCredHttpReq = await HttpRequestHelper.SendRequestAsync(pushDeviceCredentialApiUrl, HttpMethod.Post, headers, deviceCredentialRequest, true).ConfigureAwait(false);

                // Every non-success status is turned into an exception, which the catch below
                // reports with the generic message. The connector's own error text is not passed
                // back here, unlike CreateIotDevice.
                if (!pushDeviceCredHttpReq.IsSuccessStatusCode)
                {
                    throw new Exception("An unexpected error occurred.");
                }

                response.Status = ResponseStatus.Success;
                response.Message = "Successfully saved the IoT credential record";
            }
            catch (Exception ex)
            {
                LogError(ex, null, "CreateDeviceCredentialByDeviceTypeId");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }

            return response;
        }

        /// <summary>
        /// Fetches every credential the connector holds for this tenant and type, then searches,
        /// sorts and pages in memory. Only the special-cased type produces entries. For any other
        /// valid type the result is an empty credentials object with a total of 0.
        /// </summary>
        public async Task<BaseResponse> GetAllDeviceCredentialByDeviceTypeId(int orgId, int deviceTypeId, IotDeviceCredentialFilter credentialFilter)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                var isValidEnum = Enum.IsDefined(typeof(IotDeviceTypes), deviceTypeId);

                if (!isValidEnum)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Invalid enum value received";

                    return response;
                }

                var getDeviceCredentialApiEndpoint = ConfigurationManager.AppSettings["GET_IOT_DEVICE_CRENDENTIAL_API"];

                // string.Format fills any {0} placeholder in the endpoint template with the
                // configured product ID. Tenant and type go in the query string.
                getDeviceCredentialApiEndpoint = string.Format(getDeviceCredentialApiEndpoint, _iotConnectorProductId);

                var getDeviceCredentialApiUrl = $"{_baseIotConnectorApiUrl}{getDeviceCredentialApiEndpoint}?tenantId={orgId}&deviceType={deviceTypeId}";

                var headers = new Dictionary<string, string>
                {
                    { _iotConnectorAuthHeaderName, _iotConnectorApiAuthKey }
                };

                var getDeviceCrendentialHttpRes = await HttpRequestHelper.SendRequestAsync(getDeviceCredentialApiUrl, HttpMethod.Get, headers, null).ConfigureAwait(false);

                if (!getDeviceCrendentialHttpRes.IsSuccessStatusCode)
                {
                    throw new Exception("An unexpected error occurred.");
                }

                IotConnectorResponseDTO<List<DeviceCredentialResponseDTO>> iotConnectorResponse = await HttpRequestHelper.DeserializeHttpResponseAsync<IotConnectorResponseDTO<List<DeviceCredentialResponseDTO>>>(getDeviceCrendentialHttpRes).ConfigureAwait(false);

                // Clamping happens after the fetch because the connector returns the full set.
                // Paging applies only to the in-memory list built below.
                var maxPageLimit = Convert.ToInt32(ConfigurationManager.AppSettings["MAX_PAGE_LIMIT"]);
                credentialFilter.PageNumber = (credentialFilter.PageNumber > 0) ? credentialFilter.PageNumber : 1;
                credentialFilter.PageLimit = (credentialFilter.PageLimit > 0) ? credentialFilter.PageLimit : 1;
                credentialFilter.PageLimit = (credentialFilter.PageLimit > maxPageLimit) ? maxPageLimit : credentialFilter.PageLimit;

                var deviceCredentials = iotConnectorResponse.Data;

                var iotDeviceCredentialsDto = new IotDeviceCredentialResponseDTO();

                var totalNumOfRecords = 0;

                if (deviceTypeId == (int) IotDeviceTypes.MapMyIndiaDevice)
                {
                    // A credential is kept only if its client ID is non-blank and either the
                    // search term is blank or it appears in the client ID, ignoring case. The term
                    // is trimmed first. Example: a term of " AbC " becomes "abc" and matches
                    // "xABCy". Results are ordered newest ModifiedOn first.
                    var sortedDeviceCredentialsByClientId = deviceCredentials.Where(cred => 
                        !string.IsNullOrWhiteSpace(cred.Configuration.MapMyIndia.ClientId) && (string.IsNullOrWhiteSpace(credentialFilter.SearchTerm) 
                        || 
                        cred.Configuration.MapMyIndia.ClientId.ToLower().Contains(credentialFilter.SearchTerm.ToLower().Trim())))
                        .OrderByDescending(cred => cred.ModifiedOn);

                    // The count is taken before Skip and Take, so the total covers every match and
                    // not only the page. The query is deferred, so the filter and sort run again
                    // for the page below.
                    totalNumOfRecords = sortedDeviceCredentialsByClientId.Count();

                    // Example: 23 matches with PageNumber 3 and PageLimit 10 skips 20 and takes
                    // the last 3. PageNumber 4 gives an empty page while the total stays 23.
                    var deviceCredentialsWithDefinedPageLength = sortedDeviceCredentialsByClientId.Skip((credentialFilter.PageNumber - 1) * credentialFilter.PageLimit)
                                                                    .Take(credentialFilter.PageLimit)
                                                                    .ToList();

                    iotDeviceCredentialsDto.MapMyIndia = new List<MapMyIndiaDeviceConfigurationResponseDTO>();

                    foreach (var deviceCredential in deviceCredentialsWithDefinedPageLength)
                    {
                        // The connector's CredentialStatus is exposed as HealthStatus. The client
                        // secret is not copied into the response object.
                        iotDeviceCredentialsDto.MapMyIndia.Add(
                            new MapMyIndiaDeviceConfigurationResponseDTO
                            {
                                DeviceCredentialId = deviceCredential.Id,
                                ClientId = deviceCredential.Configuration.MapMyIndia.ClientId,
                                PollingIntervalInDays = deviceCredential.Configuration.MapMyIndia.PollingIntervalInDays,
                                ModifiedOn = deviceCredential.ModifiedOn,
                                HealthStatus = deviceCredential.CredentialStatus
                            }
                        );
                    }
                }

                response.Status = ResponseStatus.Success;
                response.Data = new BaseResponseData
                {
                    TotalNumberOfRecords = totalNumOfRecords,
                    DeviceCredentials = iotDeviceCredentialsDto
                };
                response.Message = "Successfully fetched the device credentials";
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetAllDeviceCredentialByDeviceTypeId");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }

            return response;
        }

        /// <summary>
        /// Builds an unpaged list for a dropdown, showing the client ID as the display name, newest
        /// first. Credentials without a configuration block or client ID are skipped. Any other
        /// device type yields an empty list.
        /// </summary>
        public async Task<BaseResponse> GetDeviceCredentialDropdownByDeviceTypeId(int orgId, int deviceTypeId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                var isValidEnum = Enum.IsDefined(typeof(IotDeviceTypes), deviceTypeId);

                if (!isValidEnum)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Invalid enum value received";

                    return response;
                }

                var getDeviceCredentialApiEndpoint = ConfigurationManager.AppSettings["GET_IOT_DEVICE_CRENDENTIAL_API"];

                getDeviceCredentialApiEndpoint = string.Format(getDeviceCredentialApiEndpoint, _iotConnectorProductId);

                var getDeviceCredentialApiUrl = $"{_baseIotConnectorApiUrl}{getDeviceCredentialApiEndpoint}?tenantId={orgId}&deviceType={deviceTypeId}";

                var headers = new Dictionary<string, string>
                {
                    { _iotConnectorAuthHeaderName, _iotConnectorApiAuthKey }
                };

                var getDeviceCrendentialHttpRes = await HttpRequestHelper.SendRequestAsync(getDeviceCredentialApiUrl, HttpMethod.Get, headers, null).ConfigureAwait(false);

                if (!getDeviceCrendentialHttpRes.IsSuccessStatusCode)
                {
                    throw new Exception("An unexpected error occurred.");
                }

                IotConnectorResponseDTO<List<DeviceCredentialResponseDTO>> iotConnectorResponse = await HttpRequestHelper.DeserializeHttpResponseAsync<IotConnectorResponseDTO<List<DeviceCredentialResponseDTO>>>(getDeviceCrendentialHttpRes).ConfigureAwait(false);

                var deviceCredentials = iotConnectorResponse.Data;

                if (deviceCredentials != null && deviceCredentials.Any())
                {
                    // The sort runs only when the list has items, and ToList keeps the ordered
                    // result as a List.
                    deviceCredentials = deviceCredentials.OrderByDescending(cred => cred.ModifiedOn).ToList();
                }

                List<DeviceCredentialDropdownResponseDTO> filteredDeviceCredentials = new List<DeviceCredentialDropdownResponseDTO>();

                foreach (var deviceCredential in deviceCredentials)
                {
                    // Unlike the paged list above, this check tests the configuration block for
                    // null before reading ClientId, so a credential missing that block is skipped.
                    if (deviceTypeId == (int)IotDeviceTypes.MapMyIndiaDevice && deviceCredential.Configuration.MapMyIndia != null && !string.IsNullOrWhiteSpace(deviceCredential.Configuration.MapMyIndia.ClientId))
                    {
                        filteredDeviceCredentials.Add(new DeviceCredentialDropdownResponseDTO
                        {
                            CredentialId = deviceCredential.Id,
                            CredentialName = deviceCredential.Configuration.MapMyIndia.ClientId,
                            CredentialStatus = deviceCredential.CredentialStatus
                        });
                    }
                }

                response.Status = ResponseStatus.Success;
                response.Data = filteredDeviceCredentials;
                response.Message = "Successfully fetched the device credentials";
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetDeviceCredentialDropdownByDeviceTypeId");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }

            return response;
        }

        /// <summary>
        /// The connector is not asked for a single credential. The tenant's credentials for this
        /// type are fetched and searched by ID, so an ID belonging to another tenant or type is
        /// reported as not found.
        /// </summary>
        public async Task<BaseResponse> GetDeviceCredentialById(int orgId, int deviceTypeId, int deviceCredentialId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                var isValidEnum = Enum.IsDefined(typeof(IotDeviceTypes), deviceTypeId);

                if (!isValidEnum)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Invalid enum value received";

                    return response;
                }

                var getDeviceCredentialApiEndpoint = ConfigurationManager.AppSettings["GET_IOT_DEVICE_CRENDENTIAL_API"];

                getDeviceCredentialApiEndpoint = string.Format(getDeviceCredentialApiEndpoint, _iotConnectorProductId);

                var getDeviceCredentialApiUrl = $"{_baseIotConnectorApiUrl}{getDeviceCredentialApiEndpoint}?tenantId={orgId}&deviceType={deviceTypeId}";

                var headers = new Dictionary<string, string>
                {
                    { _iotConnectorAuthHeaderName, _iotConnectorApiAuthKey }
                };

                var getDeviceCrendentialHttpRes = await HttpRequestHelper.SendRequestAsync(getDeviceCredentialApiUrl, HttpMethod.Get, headers, null).ConfigureAwait(false);

                if (!getDeviceCrendentialHttpRes.IsSuccessStatusCode)
                {
                    throw new Exception("An unexpected error occurred.");
                }

                IotConnectorResponseDTO<List<DeviceCredentialResponseDTO>> iotConnectorResponse = await HttpRequestHelper.DeserializeHttpResponseAsync<IotConnectorResponseDTO<List<DeviceCredentialResponseDTO>>>(getDeviceCrendentialHttpRes).ConfigureAwait(false);

                var deviceCredentials = iotConnectorResponse.Data;

                // An empty list and an unmatched ID give the same message, so the caller cannot
                // tell them apart.
                if (deviceCredentials == null || !deviceCredentials.Any())
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Unable to find the device credential record";
                    return response;
                }

                var deviceCredential = deviceCredentials.Where(cred => cred.Id == deviceCredentialId).FirstOrDefault();

                if (deviceCredential == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Unable to find the device credential record";

                    return response;
                }

                response.Status = ResponseStatus.Success;
                // The reply always uses the special-cased type's configuration shape, whichever
                // valid type ID was passed.
                response.Data = new MapMyIndiaDeviceConfigurationResponseDTO
                {
                    DeviceCredentialId = deviceCredential.Id,
                    ClientId = deviceCredential.Configuration.MapMyIndia.ClientId,
                    PollingIntervalInDays = deviceCredential.Configuration.MapMyIndia.PollingIntervalInDays,
                    ModifiedOn = deviceCredential.ModifiedOn,
                    HealthStatus = deviceCredential.CredentialStatus
                };
                response.Message = "Successfully fetched the device credential";
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetDeviceCredentialById");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }

            return response;
        }

        /// <summary>
        /// Confirms that the credential exists for this tenant and type, then sends a PUT built
        /// from the request's configuration block. Success means the connector accepted the PUT.
        /// Its reply body is not read.
        /// </summary>
        public async Task<BaseResponse> UpdateDeviceCredentialById(int orgId, int deviceTypeId, int deviceCredentialId, IotDeviceCredentialRequestDTO credentialUpdateRequest)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                var isValidEnum = Enum.IsDefined(typeof(IotDeviceTypes), deviceTypeId);

                if (!isValidEnum)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Invalid enum value received";

                    return response;
                }

                var getDeviceCredentialApiEndpoint = ConfigurationManager.AppSettings["GET_IOT_DEVICE_CRENDENTIAL_API"];

                getDeviceCredentialApiEndpoint = string.Format(getDeviceCredentialApiEndpoint, _iotConnectorProductId);

                var getDeviceCredentialApiUrl = $"{_baseIotConnectorApiUrl}{getDeviceCredentialApiEndpoint}?tenantId={orgId}&deviceType={deviceTypeId}";

                var headers = new Dictionary<string, string>
                {
                    { _iotConnectorAuthHeaderName, _iotConnectorApiAuthKey }
                };

                var getDeviceCrendentialHttpRes = await HttpRequestHelper.SendRequestAsync(getDeviceCredentialApiUrl, HttpMethod.Get, headers, null).ConfigureAwait(false);

                // The 404 test must come before the IsSuccessStatusCode test. Since 404 is not a
                // success code, reversing the order would turn a not-found into the generic thrown
                // error.
                if (getDeviceCrendentialHttpRes.StatusCode == HttpStatusCode.NotFound)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Unable to find the device credential record";

                    return response;
                }

                if (!getDeviceCrendentialHttpRes.IsSuccessStatusCode)
                {
                    throw new Exception("An unexpected error occurred.");
                }

                IotConnectorResponseDTO<List<DeviceCredentialResponseDTO>> iotConnectorResponse = await HttpRequestHelper.DeserializeHttpResponseAsync<IotConnectorResponseDTO<List<DeviceCredentialResponseDTO>>>(getDeviceCrendentialHttpRes).ConfigureAwait(false);

                // The list is scoped by tenant and type in the query string. A credential ID from
                // another org or type therefore fails here, before the PUT is sent.
                var deviceCredentialExist = iotConnectorResponse.Data.Any(cred => cred.Id == deviceCredentialId);

                if (!deviceCredentialExist)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Unable to find the device credential record";

                    return response;
                }

                // The update body carries only the device type and the configuration. The product
                // ID and credential ID travel in the URL instead.
                var updateDeviceCredentialReqDto = new UpdateDeviceCredentialRequestDTO
                {
                    DeviceType = deviceTypeId,
                    Configuration = new DeviceCredentialConfigurationRequestDTO
                    {
                        MapMyIndia = new MapMyIndiaConfigurationRequestDTO
                        {
                            ClientId = credentialUpdateRequest.MapMyIndia.ClientId,
                            ClientSecret = credentialUpdateRequest.MapMyIndia.ClientSecret,
                            PollingIntervalInDays = credentialUpdateRequest.MapMyIndia.PollingIntervalInDays
                        }
                    }
                };

                var updateDeviceCredentialApiEndpoint = ConfigurationManager.AppSettings["PUT_IOT_DEVICE_CRENDENTIAL_API"];

                // {0} receives the product ID and {1} the credential ID, in that order, so the
                // endpoint setting must use the placeholders that way.
                updateDeviceCredentialApiEndpoint = string.Format(updateDeviceCredentialApiEndpoint, _iotConnectorProductId, deviceCredentialId);

                var updateIotDeviceCredHttpResponse = await DAL.Helpers.HttpRequestHelper.SendRequestAsync($"{_baseIotConnectorApiUrl}{updateDeviceCredentialApiEndpoint}", HttpMethod.Put, headers, updateDeviceCredentialReqDto, true).ConfigureAwait(false);

                // A 404 can still come back from the PUT itself even after the existence check
                // passed. It is reported with the same not-found text.
                if (updateIotDeviceCredHttpResponse.StatusCode == HttpStatusCode.NotFound)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Unable to find the device credential record";

                    return response;
                }

                // A 400 passes the connector's message through. Any other failure is turned into
                // the generic error by the throw below.
                if (updateIotDeviceCredHttpResponse.StatusCode == HttpStatusCode.BadRequest)
                {
                    IotConnectorResponseDTO<int> errorRes = await HttpRequestHelper.DeserializeHttpResponseAsync<IotConnectorResponseDTO<int>>(updateIotDeviceCredHttpResponse).ConfigureAwait(false);
                    response.Status = ResponseStatus.Error;
                    response.Message = errorRes.Message;
                    return response;
                }

                if (!updateIotDeviceCredHttpResponse.IsSuccessStatusCode)
                {
                    throw new Exception("An unexpected error occurred.");
                }

                response.Status = ResponseStatus.Success;
                response.Message = "Successfully updated the device credentials";
            }
            catch (Exception ex)
            {
                LogError(ex, null, "UpdateDeviceCredentialById");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }

            return response;
        }

        /// <summary>
        /// Follows the same steps as the credential update: list, confirm the ID, then send DELETE
        /// to the endpoint formatted with product and credential IDs. Nothing is removed locally.
        /// </summary>
        public async Task<BaseResponse> DeleteDeviceCredentialById(int orgId, int deviceTypeId, int deviceCredentialId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                var isValidEnum = Enum.IsDefined(typeof(IotDeviceTypes), deviceTypeId);

                if (!isValidEnum)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Invalid enum value received";

                    return response;
                }

                var getDeviceCredentialApiEndpoint = ConfigurationManager.AppSettings["GET_IOT_DEVICE_CRENDENTIAL_API"];

                getDeviceCredentialApiEndpoint = string.Format(getDeviceCredentialApiEndpoint, _iotConnectorProductId);

                var getDeviceCredentialApiUrl = $"{_baseIotConnectorApiUrl}{getDeviceCredentialApiEndpoint}?tenantId={orgId}&deviceType={deviceTypeId}";

                var headers = new Dictionary<string, string>
                {
                    { _iotConnectorAuthHeaderName, _iotConnectorApiAuthKey }
                };

                var getDeviceCrendentialHttpRes = await HttpRequestHelper.SendRequestAsync(getDeviceCredentialApiUrl, HttpMethod.Get, headers, null).ConfigureAwait(false);

                if (getDeviceCrendentialHttpRes.StatusCode == HttpStatusCode.NotFound)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Unable to find the device credential record";

                    return response;
                }

                if (!getDeviceCrendentialHttpRes.IsSuccessStatusCode)
                {
                    throw new Exception("An unexpected error occurred.");
                }

                IotConnectorResponseDTO<List<DeviceCredentialResponseDTO>> iotConnectorResponse = await HttpRequestHelper.DeserializeHttpResponseAsync<IotConnectorResponseDTO<List<DeviceCredentialResponseDTO>>>(getDeviceCrendentialHttpRes).ConfigureAwait(false);

                var deviceCredentialExist = iotConnectorResponse.Data.Any(cred => cred.Id == deviceCredentialId);

                if (!deviceCredentialExist)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Unable to find the device credential record";

                    return response;
                }

                var deleteDeviceCredentialApiEndpoint = ConfigurationManager.AppSettings["DELETE_IOT_DEVICE_CRENDENTIAL_API"];

                deleteDeviceCredentialApiEndpoint = string.Format(deleteDeviceCredentialApiEndpoint, _iotConnectorProductId, deviceCredentialId);

                var deleteIotDeviceCredHttpResponse = await DAL.Helpers.HttpRequestHelper.SendRequestAsync($"{_baseIotConnectorApiUrl}{deleteDeviceCredentialApiEndpoint}", HttpMethod.Delete, headers, null).ConfigureAwait(false);

                // The body is read before any status check because its Message is needed for the
                // 400 branch. For 404 and success the parsed value is not used.
                IotConnectorResponseDTO<int> iotDeleteCredentialResponse = await HttpRequestHelper.DeserializeHttpResponseAsync<IotConnectorResponseDTO<int>>(deleteIotDeviceCredHttpResponse).ConfigureAwait(false);

                if (deleteIotDeviceCredHttpResponse.StatusCode == HttpStatusCode.NotFound)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Unable to find the device credential record";
                    return response;
                }

                if (deleteIotDeviceCredHttpResponse.StatusCode == HttpStatusCode.BadRequest)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = iotDeleteCredentialResponse.Message;
                    return response;
                }

                if (!deleteIotDeviceCredHttpResponse.IsSuccessStatusCode)
                {
                    throw new Exception("An unexpected error occurred.");
                }

                response.Status = ResponseStatus.Success;
                response.Message = "Successfully deleted the device credentials";
            }
            catch (Exception ex)
            {
                LogError(ex, null, "DeleteDeviceCredentialById");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }

            return response;
        }

        #endregion

        #region Public Methods - Device

        /// <summary>
        /// Reads only the database. Status is set to Success before the repository call, and the
        /// catch overwrites it with Error if that call throws. No message is set on success.
        /// </summary>
        public BaseResponse GetAssetAssociatedToDeviceId(int orgId, int deviceId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                response.Status = ResponseStatus.Success;
                response.Data = new { Asset = _iotDevicesRepo.GetAssetAssociatedToDeviceId(orgId, deviceId) };
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetAssetAssociatedToDeviceId");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }

            return response;
        }

        /// <summary>
        /// Registers a new device with the connector under this product and tenant. No asset
        /// mapping is created here, since mappings are written by the association methods further
        /// down.
        /// </summary>
        public async Task<BaseResponse> CreateIotDevice(int orgId, IotWriteDeviceRequestDTO deviceRequest)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                // The fully qualified name selects the DAL.Models request type. Credential ID,
                // device type and metadata are copied from the request unchanged.
                var deviceRequestDto = new DAL.Models.IotDeviceRequestDTO
                {
                    ProductId = _iotConnectorProductId,
                    Ssid = deviceRequest.Ssid,
                    TenantId = orgId,
                    DeviceCredentialId = deviceRequest.DeviceCredentialId,
                    DeviceType = deviceRequest.DeviceType,
                    Metadata = deviceRequest.Metadata
                };

                var createIotDeviceApiEndpoint = ConfigurationManager.AppSettings["POST_IOT_DEVICE_API"];

                var createIotDeviceApiUrl = $"{_baseIotConnectorApiUrl}{createIotDeviceApiEndpoint}";

                var headers = new Dictionary<string, string>
                {
                    { _iotConnectorAuthHeaderName, _iotConnectorApiAuthKey }
                };

                var iotDeviceHttpResponse = await DAL.Helpers.HttpRequestHelper.SendRequestAsync(createIotDeviceApiUrl, HttpMethod.Post, headers, deviceRequestDto, true).ConfigureAwait(false);

                // Both 404 and 400 return the connector's message, so the caller sees the
                // connector's reason. Only other failures become the generic error.
                if (iotDeviceHttpResponse.StatusCode == HttpStatusCode.NotFound)
                {
                    IotConnectorResponseDTO<int> iotConnectorErrorResponse = await HttpRequestHelper.DeserializeHttpResponseAsync<IotConnectorResponseDTO<int>>(iotDeviceHttpResponse).ConfigureAwait(false);
                    response.Status = ResponseStatus.Error;
                    response.Message = iotConnectorErrorResponse.Message;
                    return response;
                }

                if (iotDeviceHttpResponse.StatusCode == HttpStatusCode.BadRequest)
                {
                    IotConnectorResponseDTO<int> iotConnectorErrorResponse = await HttpRequestHelper.DeserializeHttpResponseAsync<IotConnectorResponseDTO<int>>(iotDeviceHttpResponse).ConfigureAwait(false);
                    response.Status = ResponseStatus.Error;
                    response.Message = iotConnectorErrorResponse.Message;
                    return response;
                }

                if (!iotDeviceHttpResponse.IsSuccessStatusCode)
                {
                    throw new Exception("An unexpected error occurred.");
                }

                response.Status = ResponseStatus.Success;
                response.Message = "Successfully created IoT device";
            }
            catch (Exception ex)
            {
                LogError(ex, null, "CreateIotDevice");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }

            return response;
        }

        /// <summary>
        /// Lists the tenant's devices from the connector and joins each one to its local asset
        /// mapping. It then sorts by caller-chosen columns and pages in memory. With an asset
        /// filter, only that asset's mapped devices are requested.
        /// </summary>
        public async Task<BaseResponse> GetIotDevicesByOrgId(int orgId, IotDeviceFilter deviceFilter)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                var getDevicesApiEndpoint = ConfigurationManager.AppSettings["GET_IOT_DEVICES_LIST_API"];

                getDevicesApiEndpoint = string.Format(getDevicesApiEndpoint, _iotConnectorProductId);

                var getIotDevicesApiUrl = $"{_baseIotConnectorApiUrl}{getDevicesApiEndpoint}?tenantId={orgId}";

                // A null or non-positive DeviceTypeId means no type filter. Only a positive value
                // is validated against the enum and added to the query.
                if (deviceFilter.DeviceTypeId != null && deviceFilter.DeviceTypeId > 0)
                {
                    var isValidEnum = Enum.IsDefined(typeof(IotDeviceTypes), deviceFilter.DeviceTypeId);

                    if (!isValidEnum)
                    {
                        response.Status = ResponseStatus.Error;
                        response.Message = "Invalid enum value received";

                        return response;
                    }

                    getIotDevicesApiUrl += $"&deviceType={deviceFilter.DeviceTypeId}";
                }


                // Keyed by device ID. Each value carries the asset ID, UID and name that the
                // output rows read.
                Dictionary<int, IotDeviceAssetsMappingDTO> deviceAssetMappings;

                // With an asset filter, the connector query is narrowed to the devices mapped to
                // that asset. If the asset has no mappings, an empty list is returned without
                // calling the connector.
                if (deviceFilter.AssetId != null && deviceFilter.AssetId > 0)
                {
                    deviceAssetMappings = _iotDevicesRepo.GetDeviceAssetMappingByAssetId(orgId, deviceFilter.DeviceTypeId, deviceFilter.AssetId);

                    if (deviceAssetMappings == null || !deviceAssetMappings.Any())
                    {
                        response.Status = ResponseStatus.Success;
                        response.Data = new BaseResponseData
                        {
                            TotalNumberOfRecords = 0,
                            Devices = new List<IotDeviceAssetsMappingDTO>()
                        };
                        response.Message = "Successfully fetched the IoT devices";
                        return response;
                    }

                    if (deviceAssetMappings != null)
                    {
                        // Each mapped device ID is added as another deviceIds parameter. Example:
                        // IDs 4 and 9 append "&deviceIds=4&deviceIds=9".
                        foreach (var deviceId in deviceAssetMappings.Keys)
                        {
                            getIotDevicesApiUrl += $"&deviceIds={deviceId}";
                        }
                    }
                }
                else
                {
                    // Without an asset filter, the repository is called without an asset ID, so
                    // each device in the connector's reply can be matched to whatever asset it is
                    // mapped to.
                    deviceAssetMappings = _iotDevicesRepo.GetDeviceAssetMappingByAssetId(orgId, deviceFilter.DeviceTypeId);
                }

                var headers = new Dictionary<string, string>
                {
                    { _iotConnectorAuthHeaderName, _iotConnectorApiAuthKey }
                };

                var getDevicesHttpResponse = await DAL.Helpers.HttpRequestHelper.SendRequestAsync(getIotDevicesApiUrl, HttpMethod.Get, headers, null).ConfigureAwait(false);

                if (!getDevicesHttpResponse.IsSuccessStatusCode)
                {
                    throw new Exception("An unexpected error occurred.");
                }

                var getDevicesRes = await DAL.Helpers.HttpRequestHelper.DeserializeHttpResponseAsync<IotConnectorResponseDTO<List<IotConnectorDeviceResponseDTO>>>(getDevicesHttpResponse).ConfigureAwait(false);

                List<IotDeviceAssetsMappingDTO> iotDevices = new List<IotDeviceAssetsMappingDTO>();

                foreach (var device in getDevicesRes.Data)
                {
                    IotDeviceAssetsMappingDTO mapObj = null;
                    // When the device has no mapping, TryGetValue leaves mapObj null, and the
                    // null-conditional reads below give null asset fields instead of throwing.
                    deviceAssetMappings.TryGetValue(device.Id, out mapObj);

                    iotDevices.Add(new IotDeviceAssetsMappingDTO
                    {
                        AssetId = mapObj?.AssetId,
                        AssetUid = mapObj?.AssetUid,
                        AssetName = mapObj?.AssetName,
                        DeviceId = device.Id,
                        DeviceType = device.Type,
                        DeviceTypeId = (int) device.Type,
                        DeviceSsid = device.Ssid,
                        CreatedOn = device.CreatedOn
                    });
                }

                // As in the other list methods, clamping mutates the caller's filter, and the
                // connector list is paged only after it has been fully built.
                var maxPageLimit = Convert.ToInt32(ConfigurationManager.AppSettings["MAX_PAGE_LIMIT"]);
                deviceFilter.PageNumber = (deviceFilter.PageNumber > 0) ? deviceFilter.PageNumber : 1;
                deviceFilter.PageLimit = (deviceFilter.PageLimit > 0) ? deviceFilter.PageLimit : 1;
                deviceFilter.PageLimit = (deviceFilter.PageLimit > maxPageLimit) ? maxPageLimit : deviceFilter.PageLimit;

                IOrderedEnumerable<IotDeviceAssetsMappingDTO> sortedDevices = null;

                // Sorting applies only when both lists are present and have the same length.
                // Otherwise the default order below is used.
                if (deviceFilter.SortingColumn != null && deviceFilter.SortingOrder != null && deviceFilter.SortingColumn.Count == deviceFilter.SortingOrder.Count)
                {
                    for (int i = 0; i < deviceFilter.SortingColumn.Count; i++)
                    {
                        var column = deviceFilter.SortingColumn[i];
                        var order = deviceFilter.SortingOrder[i];

                        // Type.GetProperty with only a name is case-sensitive and matches public
                        // properties, so a name that differs only in case is skipped like an
                        // unknown one.
                        var prop = typeof(IotDeviceAssetsMappingDTO).GetProperty(column);
                        if (prop != null)
                        {
                            // The property variable is declared inside the loop, so each selector
                            // captures its own property. Values are compared as objects, so the
                            // chosen property's values must be comparable.
                            Func<IotDeviceAssetsMappingDTO, object> selector = x => prop.GetValue(x, null);

                            // The first usable column starts the ordering and later ones are added
                            // with ThenBy. Example: columns [AssetName, Bogus, CreatedOn] with
                            // orders [asc, desc, DESC] give OrderBy(AssetName) then
                            // ThenByDescending(CreatedOn). Bogus is skipped.
                            if (sortedDevices == null)
                            {
                                // Only "DESC" in any letter case sorts descending. Any other order
                                // text, including an empty string, sorts ascending.
                                sortedDevices = order.Equals("DESC", StringComparison.OrdinalIgnoreCase)
                                    ? iotDevices.OrderByDescending(selector)
                                    : iotDevices.OrderBy(selector);
                            }
                            else
                            {
                                sortedDevices = order.Equals("DESC", StringComparison.OrdinalIgnoreCase)
                                    ? sortedDevices.ThenByDescending(selector)
                                    : sortedDevices.ThenBy(selector);
                            }
                        }
                    }
                }

                // Apply default sorting if sortedDevices is null
                var finalSortedDevices = sortedDevices ?? iotDevices.OrderByDescending(x => x.CreatedOn);

                // The total is counted over the full sorted sequence before paging. Because the
                // sequence is deferred, the sort is evaluated again for the page.
                var totalNumOfRecords = finalSortedDevices.Count();

                // Example: 45 devices with PageLimit 10 and PageNumber 5 skip 40 and return 5.
                // PageNumber 6 returns an empty list with a total of 45.
                var skip = (deviceFilter.PageNumber - 1) * deviceFilter.PageLimit;

                var paginatedAndSortedDevices = finalSortedDevices.Skip(skip).Take(deviceFilter.PageLimit).ToList();

                response.Status = ResponseStatus.Success;
                response.Data = new BaseResponseData
                {
                    TotalNumberOfRecords = totalNumOfRecords,
                    Devices = paginatedAndSortedDevices
                };
                response.Message = "Successfully fetched the IoT devices";
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetIotDevicesByOrgId");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }

            return response;
        }

        /// <summary>
        /// Fetches one device by ID, with the product and device in the path and the tenant in the
        /// query. A connector 404 becomes a not-found error, and other failures become the generic
        /// error.
        /// </summary>
        public async Task<BaseResponse> GetIotDeviceById(int orgId, int deviceId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                var getDeviceApiEndpoint = ConfigurationManager.AppSettings["GET_IOT_DEVICE_API"];

                // {0} is the product ID and {1} the device ID. The same GET_IOT_DEVICE_API setting
                // is reused by the update and delete methods for their existence checks.
                getDeviceApiEndpoint = string.Format(getDeviceApiEndpoint, _iotConnectorProductId, deviceId);

                var getIotDeviceApiUrl = $"{_baseIotConnectorApiUrl}{getDeviceApiEndpoint}?tenantId={orgId}";

                var headers = new Dictionary<string, string> 
                { 
                    { _iotConnectorAuthHeaderName, _iotConnectorApiAuthKey }
                };

                var getDeviceHttpResponse = await HttpRequestHelper.SendRequestAsync(getIotDeviceApiUrl, HttpMethod.Get, headers, null).ConfigureAwait(false);

                if (getDeviceHttpResponse.StatusCode == HttpStatusCode.NotFound)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Unable to find any IoT device with the given ID";

                    return response;
                }

                if (!getDeviceHttpResponse.IsSuccessStatusCode)
                {
                    throw new Exception("An unexpected error occurred.");
                }

                var getDeviceRes = await HttpRequestHelper.DeserializeHttpResponseAsync<IotConnectorResponseDTO<IotConnectorDeviceResponseDTO>>(getDeviceHttpResponse).ConfigureAwait(false);

                response.Status = ResponseStatus.Success;
                response.Data = new IotSingleDeviceResponseDTO
                {
                    Id = getDeviceRes.Data.Id,
                    Ssid = getDeviceRes.Data.Ssid,
                    Type = getDeviceRes.Data.Type,
                    TypeId = (int) getDeviceRes.Data.Type,
                    Metadata = getDeviceRes.Data.Metadata,
                    DeviceCredentialId = getDeviceRes.Data.DeviceCredentialId,
                    CreatedOn = getDeviceRes.Data.CreatedOn,
                    ModifiedOn = getDeviceRes.Data.ModifiedOn,
                    Status = getDeviceRes.Data.Status
                };
                response.Message = "Successfully fetched the IoT device";
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetIotDeviceById");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }

            return response;
        }

        /// <summary>
        /// Checks that the device exists for this tenant, then sends a PUT with the request's SSID,
        /// credential, type and metadata. Local asset mappings are left unchanged, even if the
        /// device type changes.
        /// </summary>
        public async Task<BaseResponse> UpdateIotDeviceById(int orgId, int deviceId, IotWriteDeviceRequestDTO deviceRequest)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                var getDeviceApiEndpoint = ConfigurationManager.AppSettings["GET_IOT_DEVICE_API"];

                getDeviceApiEndpoint = string.Format(getDeviceApiEndpoint, _iotConnectorProductId, deviceId);

                var getIotDeviceApiUrl = $"{_baseIotConnectorApiUrl}{getDeviceApiEndpoint}?tenantId={orgId}";

                var headers = new Dictionary<string, string>
                {
                    { _iotConnectorAuthHeaderName, _iotConnectorApiAuthKey }
                };

                // Only the status of this GET is used. Its body is never read, so the update does
                // not merge with the stored device.
                var getDeviceHttpResponse = await HttpRequestHelper.SendRequestAsync(getIotDeviceApiUrl, HttpMethod.Get, headers, null).ConfigureAwait(false);

                if (getDeviceHttpResponse.StatusCode == HttpStatusCode.NotFound)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Unable to find any IoT device with the given ID";

                    return response;
                }

                if (!getDeviceHttpResponse.IsSuccessStatusCode)
                {
                    throw new Exception("An unexpected error occurred.");
                }

                // The update body has no product or tenant fields. The product goes in the URL
                // path, and the tenant appears only on the preceding GET.
                var updateDeviceDto = new IotDeviceUpdateRequestDTO
                {
                    Ssid = deviceRequest.Ssid,
                    DeviceCredentialId = deviceRequest.DeviceCredentialId,
                    DeviceType = deviceRequest.DeviceType,
                    Metadata = deviceRequest.Metadata
                };

                var updateDeviceApiEndpoint = ConfigurationManager.AppSettings["PUT_IOT_DEVICE_API"];

                updateDeviceApiEndpoint = string.Format(updateDeviceApiEndpoint, _iotConnectorProductId, deviceId);

                var updateIotDeviceHttpResponse = await DAL.Helpers.HttpRequestHelper.SendRequestAsync($"{_baseIotConnectorApiUrl}{updateDeviceApiEndpoint}", HttpMethod.Put, headers, updateDeviceDto, true).ConfigureAwait(false);

                if (updateIotDeviceHttpResponse.StatusCode == HttpStatusCode.NotFound)
                {
                    IotConnectorResponseDTO<int> iotConnectorErrorResponse = await HttpRequestHelper.DeserializeHttpResponseAsync<IotConnectorResponseDTO<int>>(updateIotDeviceHttpResponse).ConfigureAwait(false);
                    response.Status = ResponseStatus.Error;
                    response.Message = iotConnectorErrorResponse.Message;
                    return response;
                }

                if (updateIotDeviceHttpResponse.StatusCode == HttpStatusCode.BadRequest)
                {
                    IotConnectorResponseDTO<int> iotConnectorErrorResponse = await HttpRequestHelper.DeserializeHttpResponseAsync<IotConnectorResponseDTO<int>>(updateIotDeviceHttpResponse).ConfigureAwait(false);
                    response.Status = ResponseStatus.Error;
                    response.Message = iotConnectorErrorResponse.Message;
                    return response;
                }

                if (!updateIotDeviceHttpResponse.IsSuccessStatusCode)
                {
                    throw new Exception("An unexpected error occurred.");
                }

                response.Status = ResponseStatus.Success;
                response.Message = "Successfully updated the IoT device";
            }
            catch (Exception ex)
            {
                LogError(ex, null, "UpdateIotDeviceById");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }

            return response;
        }

        /// <summary>
        /// Deletes the device in the connector, then removes its local asset mappings. The local
        /// step runs only after the connector reports success.
        /// </summary>
        public async Task<BaseResponse> DeleteIotDeviceById(int orgId, int deviceId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                var getDeviceApiEndpoint = ConfigurationManager.AppSettings["GET_IOT_DEVICE_API"];

                getDeviceApiEndpoint = string.Format(getDeviceApiEndpoint, _iotConnectorProductId, deviceId);

                var getIotDeviceApiUrl = $"{_baseIotConnectorApiUrl}{getDeviceApiEndpoint}?tenantId={orgId}";

                var headers = new Dictionary<string, string>
                {
                    { _iotConnectorAuthHeaderName, _iotConnectorApiAuthKey }
                };

                var getDeviceHttpResponse = await HttpRequestHelper.SendRequestAsync(getIotDeviceApiUrl, HttpMethod.Get, headers, null).ConfigureAwait(false);

                if (getDeviceHttpResponse.StatusCode == HttpStatusCode.NotFound)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Unable to find any IoT device with the given ID";

                    return response;
                }

                if (!getDeviceHttpResponse.IsSuccessStatusCode)
                {
                    throw new Exception("An unexpected error occurred.");
                }

                var deleteDeviceApiEndpoint = ConfigurationManager.AppSettings["DELETE_IOT_DEVICE_API"];

                deleteDeviceApiEndpoint = string.Format(deleteDeviceApiEndpoint, _iotConnectorProductId, deviceId);

                var deleteIotDeviceHttpResponse = await DAL.Helpers.HttpRequestHelper.SendRequestAsync($"{_baseIotConnectorApiUrl}{deleteDeviceApiEndpoint}", HttpMethod.Delete, headers, null).ConfigureAwait(false);

                if (deleteIotDeviceHttpResponse.StatusCode == HttpStatusCode.NotFound)
                {
                    IotConnectorResponseDTO<int> iotConnectorErrorResponse = await HttpRequestHelper.DeserializeHttpResponseAsync<IotConnectorResponseDTO<int>>(deleteIotDeviceHttpResponse).ConfigureAwait(false);
                    response.Status = ResponseStatus.Error;
                    response.Message = iotConnectorErrorResponse.Message;
                    return response;
                }

                if (deleteIotDeviceHttpResponse.StatusCode == HttpStatusCode.BadRequest)
                {
                    IotConnectorResponseDTO<int> iotConnectorErrorResponse = await HttpRequestHelper.DeserializeHttpResponseAsync<IotConnectorResponseDTO<int>>(deleteIotDeviceHttpResponse).ConfigureAwait(false);
                    response.Status = ResponseStatus.Error;
                    response.Message = iotConnectorErrorResponse.Message;
                    return response;
                }

                if (!deleteIotDeviceHttpResponse.IsSuccessStatusCode)
                {
                    throw new Exception("An unexpected error occurred.");
                }

                // If this repository call throws, the device is already gone from the connector,
                // and the catch still reports an error to the caller.
                _iotDevicesRepo.DeleteAssetDeviceMappingByDeviceId(deviceId);

                response.Status = ResponseStatus.Success;
                response.Message = "Successfully deleted the IoT device";
            }
            catch (Exception ex)
            {
                LogError(ex, null, "DeleteIotDeviceById");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }

            return response;
        }

        /// <summary>
        /// Sends the device IDs the repository returns for this org as repeated deviceIds
        /// parameters to a separate listing endpoint. Whatever devices the connector returns are
        /// passed back unpaged.
        /// </summary>
        public async Task<BaseResponse> GetUnassociatedIotDeviceById(int orgId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                var getDeviceApiEndpoint = ConfigurationManager.AppSettings["GET_EXCLUDED_IOT_DEVICE_API"];

                getDeviceApiEndpoint = string.Format(getDeviceApiEndpoint, _iotConnectorProductId);

                var getIotDeviceApiUrl = $"{_baseIotConnectorApiUrl}{getDeviceApiEndpoint}?tenantId={orgId}";

                var alreadyAssociatedDeviceIds = _iotDevicesRepo.GetDeviceIdsByOrganisationId(orgId);

                // With no IDs from the repository, the URL carries only tenantId.
                if (alreadyAssociatedDeviceIds != null && alreadyAssociatedDeviceIds.Any())
                {
                    foreach (var deviceId in alreadyAssociatedDeviceIds)
                    {
                        getIotDeviceApiUrl += $"&deviceIds={deviceId}";
                    }
                }

                var headers = new Dictionary<string, string> 
                { 
                    { _iotConnectorAuthHeaderName, _iotConnectorApiAuthKey }
                };

                var getDeviceHttpResponse = await HttpRequestHelper.SendRequestAsync(getIotDeviceApiUrl, HttpMethod.Get, headers, null).ConfigureAwait(false);

                if (getDeviceHttpResponse.StatusCode == HttpStatusCode.NotFound)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Unable to find any IoT device with the given ID";

                    return response;
                }

                if (!getDeviceHttpResponse.IsSuccessStatusCode)
                {
                    throw new Exception("An unexpected error occurred.");
                }

                var getDeviceRes = await HttpRequestHelper.DeserializeHttpResponseAsync<IotConnectorResponseDTO<List<IotConnectorDeviceResponseDTO>>>(getDeviceHttpResponse).ConfigureAwait(false);

                List<IotSingleDeviceResponseDTO> iotSingleDeviceResponses = new List<IotSingleDeviceResponseDTO>();

                // A null envelope, null data or empty data all give an empty list with Success,
                // not an error.
                if (getDeviceRes != null && getDeviceRes.Data != null && getDeviceRes.Data.Any())
                {
                    foreach (var device in getDeviceRes.Data)
                    {
                        // TypeId is not filled here, unlike in GetIotDeviceById.
                        iotSingleDeviceResponses.Add(new IotSingleDeviceResponseDTO
                        {
                            Id = device.Id,
                            Ssid = device.Ssid,
                            Type = device.Type,
                            Metadata = device.Metadata,
                            DeviceCredentialId = device.DeviceCredentialId,
                            CreatedOn = device.CreatedOn,
                            ModifiedOn = device.ModifiedOn,
                            Status = device.Status
                        });
                    }
                }

                response.Status = ResponseStatus.Success;
                response.Data = iotSingleDeviceResponses;
                response.Message = "Successfully fetched the excluded IoT device";
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetUnassociatedIotDeviceById");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }

            return response;
        }

        /// <summary>
        /// Returns the connector's details for every device mapped to the asset, each paired with
        /// the snapshot stored locally for that mapping. There is no try/catch, so connector
        /// failures throw to the caller. An asset with no mappings returns null, not an empty list.
        /// </summary>
        public async Task<List<IotSingleDeviceResponseDTO>> GetDevicesByAssetId(int orgId, int assetId)
        {
            List<IotSingleDeviceResponseDTO> assetDevices = new List<IotSingleDeviceResponseDTO>();

            var getDevicesApiEndpoint = ConfigurationManager.AppSettings["GET_IOT_DEVICES_LIST_API"];

            getDevicesApiEndpoint = string.Format(getDevicesApiEndpoint, _iotConnectorProductId);

            var getIotDevicesApiUrl = $"{_baseIotConnectorApiUrl}{getDevicesApiEndpoint}?tenantId={orgId}";

            // Keyed by device ID. Each value is the snapshot object stored with that asset
            // mapping.
            var associatedDeviceIds = _iotDevicesRepo.GetDeviceIdsAndSnapshotsByAssetId(orgId, assetId);

            if (associatedDeviceIds == null || !associatedDeviceIds.Any())
            {
                return null;
            }

            foreach (var deviceId in associatedDeviceIds.Keys)
            {
                getIotDevicesApiUrl += $"&deviceIds={deviceId}";
            }

            var headers = new Dictionary<string, string>
            {
                { _iotConnectorAuthHeaderName, _iotConnectorApiAuthKey }
            };

            var getDevicesHttpResponse = await DAL.Helpers.HttpRequestHelper.SendRequestAsync(getIotDevicesApiUrl, HttpMethod.Get, headers, null).ConfigureAwait(false);

            if (!getDevicesHttpResponse.IsSuccessStatusCode)
            {
                throw new Exception("An unexpected error occurred.");
            }

            var getDevicesRes = await DAL.Helpers.HttpRequestHelper.DeserializeHttpResponseAsync<IotConnectorResponseDTO<List<IotConnectorDeviceResponseDTO>>>(getDevicesHttpResponse).ConfigureAwait(false);

            foreach (var device in getDevicesRes.Data)
            {
                AssociateMapMyIndiaIotDeviceInitialValueDTO associatedDevice = new AssociateMapMyIndiaIotDeviceInitialValueDTO();
                // TryGetValue replaces the instance created on the line above. When the connector
                // returns an ID that is not in the dictionary, the snapshot becomes null.
                associatedDeviceIds.TryGetValue(device.Id, out associatedDevice);

                assetDevices.Add(new IotSingleDeviceResponseDTO
                {
                    Id = device.Id,
                    Ssid = device.Ssid,
                    Type = device.Type,
                    Metadata = device.Metadata,
                    DeviceSnapshot = associatedDevice,
                    DeviceCredentialId = device.DeviceCredentialId,
                    CreatedOn = device.CreatedOn,
                    ModifiedOn = device.ModifiedOn,
                    Status = device.Status
                });
            }

            return assetDevices;
        }

        /// <summary>
        /// Removes every device mapping for the asset in the local database only. The connector is
        /// not called.
        /// </summary>
        public void DeleteAssetDeviceMappingByAssetId(int orgId, int assetId)
        {
            _iotDevicesRepo.DeleteAssetDeviceMappingByAssetId(orgId, assetId);
        }

        /// <summary>
        /// Returns true if the repository finds any mapping for the given device IDs.
        /// assetIdToExclude is passed through unchanged and defaults to null.
        /// </summary>
        public bool IsAnyDeviceIdAlreadyAssociatedToAnAsset(List<int> deviceIds, int? assetIdToExclude = null)
        {
            // The HashSet removes duplicate IDs before the query. A null list makes the HashSet
            // constructor throw ArgumentNullException.
            var deviceIdsSet = new HashSet<int>(deviceIds);

            var mappingIds = _iotDevicesRepo.GetMappingIdsByDeviceIds(deviceIdsSet, assetIdToExclude);

            if (mappingIds != null && mappingIds.Any())
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Maps the requested devices to the asset and records any positive start readings as usage
        /// entries. Exceptions are not caught here. Only devices the connector returns for this
        /// tenant are mapped, and unknown IDs are skipped without an error.
        /// </summary>
        public async Task<List<IotSingleDeviceResponseDTO>> AssociateDevicesWithAssetId(int orgId, int assetId, List<AssociateIotDeviceRequestDTO> associateIotDevices)
        {
            // Null or empty input returns null before any call is made. An empty connector reply
            // later returns an empty list, so callers must handle both.
            if (associateIotDevices == null || !associateIotDevices.Any())
            {
                return null;
            }

            List<int> iotDeviceIds = associateIotDevices.Select(x => x.DeviceId).Distinct().ToList();

            // GroupBy keys are unique, so ToDictionary cannot hit a duplicate key. When the same
            // device appears twice, the first entry's snapshot wins. Example: two entries for
            // device 5 keep the first entry's readings.
            var deviceSnapshotGroupById = associateIotDevices
                .GroupBy(x => x.DeviceId)
                .ToDictionary(
                    g => g.Key,
                    g => g.FirstOrDefault()?.MapMyIndiaDevice
                );

            List<IotSingleDeviceResponseDTO> assetDevices = new List<IotSingleDeviceResponseDTO>();

            var getDevicesApiEndpoint = ConfigurationManager.AppSettings["GET_IOT_DEVICES_LIST_API"];

            getDevicesApiEndpoint = string.Format(getDevicesApiEndpoint, _iotConnectorProductId);

            var getIotDevicesApiUrl = $"{_baseIotConnectorApiUrl}{getDevicesApiEndpoint}?tenantId={orgId}";

            foreach (var deviceId in iotDeviceIds)
            {
                getIotDevicesApiUrl += $"&deviceIds={deviceId}";
            }

            var headers = new Dictionary<string, string>
            {
                { _iotConnectorAuthHeaderName, _iotConnectorApiAuthKey }
            };

            var getDevicesHttpResponse = await DAL.Helpers.HttpRequestHelper.SendRequestAsync(getIotDevicesApiUrl, HttpMethod.Get, headers, null).ConfigureAwait(false);

            if (!getDevicesHttpResponse.IsSuccessStatusCode)
            {
                throw new Exception("An unexpected error occurred.");
            }

            var getDevicesRes = await DAL.Helpers.HttpRequestHelper.DeserializeHttpResponseAsync<IotConnectorResponseDTO<List<IotConnectorDeviceResponseDTO>>>(getDevicesHttpResponse).ConfigureAwait(false);

            if (getDevicesRes.Data == null || !getDevicesRes.Data.Any())
            {
                return assetDevices;
            }

            List<AssetIotDevicesDBO> associatedAsetDevices = new List<AssetIotDevicesDBO>();
            List<AssetsUsageDBO> assetsUsages = new List<AssetsUsageDBO>();

            // Unit IDs are looked up by the names "Kms" and "Hours", ignoring case. If either unit
            // is missing for the org, readings of that kind are not recorded.
            var assetUsageUnits = _assetsRepo.GetUsageUnitsByOrgId(orgId);

            var kmUnitId = assetUsageUnits.Where(u => u.Unit.Equals("Kms", StringComparison.OrdinalIgnoreCase)).FirstOrDefault()?.Id;
            var hourUnitId = assetUsageUnits.Where(u => u.Unit.Equals("Hours", StringComparison.OrdinalIgnoreCase)).FirstOrDefault()?.Id;

            foreach (var device in getDevicesRes.Data)
            {
                AssociateMapMyIndiaIotDeviceInitialValueDTO deviceSnapshot = null;
                // The lookup can succeed with a null value when the request entry had no snapshot.
                // In that case JsonConvert.SerializeObject(null) stores the JSON text null.
                var isDeviceSnapshotExist = deviceSnapshotGroupById.TryGetValue(device.Id, out deviceSnapshot);

                associatedAsetDevices.Add(new AssetIotDevicesDBO
                {
                    OrganisationId = orgId,
                    AssetId = assetId,
                    DeviceId = device.Id,
                    DeviceType = device.Type,
                    DeviceSnapshot = isDeviceSnapshotExist ? JsonConvert.SerializeObject(deviceSnapshot) : null,
                    CreatedOn = device.CreatedOn,
                    ModifiedOn = device.ModifiedOn,
                    Status = device.Status,
                });

                assetDevices.Add(new IotSingleDeviceResponseDTO
                {
                    Id = device.Id,
                    Ssid = device.Ssid,
                    Type = device.Type,
                    Metadata = device.Metadata,
                    DeviceCredentialId = device.DeviceCredentialId,
                    CreatedOn = device.CreatedOn,
                    ModifiedOn = device.ModifiedOn,
                    Status = device.Status
                });

                // Both tests are needed because a key can exist whose value is null.
                if (isDeviceSnapshotExist && deviceSnapshot != null)
                {
                    // Only positive readings create usage rows. Example: odometer 12000 with
                    // uptime 0 adds one row under the Kms unit and none under Hours. Each row is
                    // stamped with the current UTC time.
                    if (deviceSnapshot.OdometerStartReading != null && deviceSnapshot.OdometerStartReading > 0 && kmUnitId != null)
                    {
                        assetsUsages.Add(new AssetsUsageDBO
                        {
                            AssetId = assetId,
                            OrganisationId = orgId,
                            UnitId = kmUnitId.Value,
                            AssetUsage = deviceSnapshot.OdometerStartReading.Value,
                            RecordedOn = DateTime.UtcNow
                        });
                    }

                    if (deviceSnapshot.UptimeStartReading != null && deviceSnapshot.UptimeStartReading > 0 && hourUnitId != null)
                    {
                        assetsUsages.Add(new AssetsUsageDBO
                        {
                            AssetId = assetId,
                            OrganisationId = orgId,
                            UnitId = hourUnitId.Value,
                            AssetUsage = deviceSnapshot.UptimeStartReading.Value,
                            RecordedOn = DateTime.UtcNow
                        });
                    }
                }
            }

            // Mappings are inserted before usages, as two separate repository calls on two
            // repositories.
            if (associatedAsetDevices != null && associatedAsetDevices.Any())
            {
                 _iotDevicesRepo.InsertAssetDeviceMappings(associatedAsetDevices);
            }

            if (assetsUsages != null && assetsUsages.Any())
            {
                _assetsRepo.CreateMultipleAssetUsages(assetsUsages);
            }

            return assetDevices;
        }

        /// <summary>
        /// Brings the asset's device mappings in line with the request. Devices already mapped and
        /// still returned are kept as they are. New ones are inserted with snapshot and usage rows.
        /// Mapped devices missing from the connector's reply are deleted. Exceptions are not caught
        /// here.
        /// </summary>
        public async Task<List<IotSingleDeviceResponseDTO>> UpdateDeviceAssociationWithAsset(int orgId, int assetId, List<AssociateIotDeviceRequestDTO> associateIotDevices)
        {
            // A null request is treated as an empty one, which removes every existing mapping for
            // the asset.
            if (associateIotDevices == null)
            {
                associateIotDevices = new List<AssociateIotDeviceRequestDTO>();
            }

            List<int> iotDeviceIds = associateIotDevices.Select(x => x.DeviceId).Distinct().ToList();

            var deviceSnapshotGroupById = associateIotDevices
                .GroupBy(x => x.DeviceId)
                .ToDictionary(
                    g => g.Key,
                    g => g.FirstOrDefault()?.MapMyIndiaDevice
                );

            var alreadyAssociatedDeviceIds = _iotDevicesRepo.GetDeviceIdsByAssetId(orgId, assetId) ?? new List<int>();

            // The set version gives constant-time membership tests in the splits below. The list
            // version is still used for Except and for the bulk delete.
            var alreadyAssociatedDeviceIdsSet = new HashSet<int>(alreadyAssociatedDeviceIds);

            // With nothing requested, all current mappings are deleted by their device IDs and
            // null is returned without calling the connector.
            if (!iotDeviceIds.Any())
            {
                if (alreadyAssociatedDeviceIds.Any())
                {
                    _iotDevicesRepo.DeleteAssetDeviceMappingByAssetIdAndDeviceId(orgId, assetId, alreadyAssociatedDeviceIds);
                }

                return null;
            }

            List<IotSingleDeviceResponseDTO> assetDevices = new List<IotSingleDeviceResponseDTO>();

            var getDevicesApiEndpoint = ConfigurationManager.AppSettings["GET_IOT_DEVICES_LIST_API"];

            getDevicesApiEndpoint = string.Format(getDevicesApiEndpoint, _iotConnectorProductId);

            var getIotDevicesApiUrl = $"{_baseIotConnectorApiUrl}{getDevicesApiEndpoint}?tenantId={orgId}";

            foreach (var deviceId in iotDeviceIds)
            {
                getIotDevicesApiUrl += $"&deviceIds={deviceId}";
            }

            var headers = new Dictionary<string, string> 
            { 
                { _iotConnectorAuthHeaderName, _iotConnectorApiAuthKey }
            };

            var getDevicesHttpResponse = await HttpRequestHelper.SendRequestAsync(getIotDevicesApiUrl, HttpMethod.Get, headers, null).ConfigureAwait(false);

            if (!getDevicesHttpResponse.IsSuccessStatusCode)
            {
                // The body is read only to log it with the URL and status before the generic
                // exception is thrown.
                var responseBody = await getDevicesHttpResponse.Content.ReadAsStringAsync().ConfigureAwait(false);
                _logger.Error($"AlratecSense GET devices failed. URL: {getIotDevicesApiUrl} | Status: {(int)getDevicesHttpResponse.StatusCode} | Body: {responseBody}");
                throw new Exception("An unexpected error occurred.");
            }

            var getDevicesRes = await HttpRequestHelper.DeserializeHttpResponseAsync<IotConnectorResponseDTO<List<IotConnectorDeviceResponseDTO>>>(getDevicesHttpResponse).ConfigureAwait(false);

            List<int> allAvailableDeviceIds = getDevicesRes.Data
                .Select(device => device.Id)
                .ToList(); 

            // If the connector returns no devices, every mapping for the asset is removed with the
            // asset-wide delete, and null is returned.
            if (getDevicesRes.Data == null || !getDevicesRes.Data.Any())
            {
                if (alreadyAssociatedDeviceIds.Any())
                {
                    _iotDevicesRepo.DeleteAssetDeviceMappingByAssetId(orgId, assetId);
                }

                return null;
            }

            // Devices that are already mapped keep their existing row. Their stored snapshot is
            // not replaced, no usage rows are added, and any snapshot sent for them in the request
            // is ignored.
            List<IotConnectorDeviceResponseDTO> devicesToRetainTheirMapping = getDevicesRes.Data
                .Where(device => alreadyAssociatedDeviceIdsSet.Contains(device.Id))
                .ToList();

            List<IotConnectorDeviceResponseDTO> devicesToRetainTheirMappingWithNewSnapshot = getDevicesRes.Data
                .Where(device => !alreadyAssociatedDeviceIdsSet.Contains(device.Id))
                .ToList();

            // Example: existing mappings {1,2,3}, a request for {2,4}, and a connector reply of
            // {2,4}. Device 2 is kept, 4 is inserted, and 1 and 3 are deleted. If the connector
            // did not know 4, only 2 would remain.
            List<int> devicesNoLongerAssociated = alreadyAssociatedDeviceIds
                .Except(allAvailableDeviceIds)
                .ToList();

            if (devicesToRetainTheirMapping != null && devicesToRetainTheirMapping.Any())
            {
                foreach (var device in devicesToRetainTheirMapping)
                {
                    assetDevices.Add(new IotSingleDeviceResponseDTO
                    {
                        Id = device.Id,
                        Ssid = device.Ssid,
                        Type = device.Type,
                        Metadata = device.Metadata,
                        DeviceCredentialId = device.DeviceCredentialId,
                        CreatedOn = device.CreatedOn,
                        ModifiedOn = device.ModifiedOn,
                        Status = device.Status
                    });
                }
            }

            if (devicesToRetainTheirMappingWithNewSnapshot != null && devicesToRetainTheirMappingWithNewSnapshot.Any())
            {
                List<AssetIotDevicesDBO> associatedAsetDevices = new List<AssetIotDevicesDBO>();
                List<AssetsUsageDBO> assetsUsages = new List<AssetsUsageDBO>();

                // Unit lookup happens only when there are new devices, so units are not read when
                // every requested device was already mapped.
                var assetUsageUnits = _assetsRepo.GetUsageUnitsByOrgId(orgId);

                var kmUnitId = assetUsageUnits.Where(u => u.Unit.Equals("Kms", StringComparison.OrdinalIgnoreCase)).FirstOrDefault()?.Id;
                var hourUnitId = assetUsageUnits.Where(u => u.Unit.Equals("Hours", StringComparison.OrdinalIgnoreCase)).FirstOrDefault()?.Id;

                foreach (var device in devicesToRetainTheirMappingWithNewSnapshot)
                {
                    AssociateMapMyIndiaIotDeviceInitialValueDTO deviceSnapshot = null;
                    var isDeviceSnapshotExist = deviceSnapshotGroupById.TryGetValue(device.Id, out deviceSnapshot);

                    associatedAsetDevices.Add(new AssetIotDevicesDBO
                    {
                        OrganisationId = orgId,
                        AssetId = assetId,
                        DeviceId = device.Id,
                        DeviceType = device.Type,
                        DeviceSnapshot = isDeviceSnapshotExist ? JsonConvert.SerializeObject(deviceSnapshot) : null,
                        CreatedOn = device.CreatedOn,
                        ModifiedOn = device.ModifiedOn,
                        Status = device.Status,
                    });

                    assetDevices.Add(new IotSingleDeviceResponseDTO
                    {
                        Id = device.Id,
                        Ssid = device.Ssid,
                        Type = device.Type,
                        Metadata = device.Metadata,
                        DeviceCredentialId = device.DeviceCredentialId,
                        CreatedOn = device.CreatedOn,
                        ModifiedOn = device.ModifiedOn,
                        Status = device.Status
                    });

                    // The reading rules are the same as in AssociateDevicesWithAssetId: positive
                    // values only, each converted only when the matching unit exists for the org.
                    if (isDeviceSnapshotExist && deviceSnapshot != null)
                    {
                        if (deviceSnapshot.OdometerStartReading != null && deviceSnapshot.OdometerStartReading > 0 && kmUnitId != null)
                        {
                            assetsUsages.Add(new AssetsUsageDBO
                            {
                                AssetId = assetId,
                                OrganisationId = orgId,
                                UnitId = kmUnitId.Value,
                                AssetUsage = deviceSnapshot.OdometerStartReading.Value,
                                RecordedOn = DateTime.UtcNow
                            });
                        }

                        if (deviceSnapshot.UptimeStartReading != null && deviceSnapshot.UptimeStartReading > 0 && hourUnitId != null)
                        {
                            assetsUsages.Add(new AssetsUsageDBO
                            {
                                AssetId = assetId,
                                OrganisationId = orgId,
                                UnitId = hourUnitId.Value,
                                AssetUsage = deviceSnapshot.UptimeStartReading.Value,
                                RecordedOn = DateTime.UtcNow
                            });
                        }
                    }
                }

                if (associatedAsetDevices != null && associatedAsetDevices.Any())
                {
                    _iotDevicesRepo.InsertAssetDeviceMappings(associatedAsetDevices);
                }

                if (assetsUsages != null && assetsUsages.Any())
                {
                    _assetsRepo.CreateMultipleAssetUsages(assetsUsages);
                }
            }

            // Removal runs last, after the inserts, and it deletes only the listed device IDs for
            // this asset.
            if (devicesNoLongerAssociated != null && devicesNoLongerAssociated.Any())
            {
                _iotDevicesRepo.DeleteAssetDeviceMappingByAssetIdAndDeviceId(orgId, assetId, devicesNoLongerAssociated);
            }

            return assetDevices;
        }

        /// <summary>
        /// Fetches the connector's latest snapshot for one device. A 404 becomes a not-found error.
        /// When the envelope's data is null, a snapshot with Odometer 0 is returned instead, so
        /// callers always receive an object on success.
        /// </summary>
        public async Task<BaseResponse> GetIotDeviceSnapshotById(int orgId, int deviceId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                var iotDeviceSnapshotApiEndpoint = ConfigurationManager.AppSettings["GET_IOT_DEVICE_SNAPSHOT_API"];

                iotDeviceSnapshotApiEndpoint = string.Format(iotDeviceSnapshotApiEndpoint, _iotConnectorProductId, deviceId);

                var iotDeviceSnapshotApiUrl = $"{_baseIotConnectorApiUrl}{iotDeviceSnapshotApiEndpoint}?tenantId={orgId}";

                var headers = new Dictionary<string, string>
                {
                    { _iotConnectorAuthHeaderName, _iotConnectorApiAuthKey }
                };

                var iotDeviceSnapshotHttpResponse = await DAL.Helpers.HttpRequestHelper.SendRequestAsync(iotDeviceSnapshotApiUrl, HttpMethod.Get, headers, null).ConfigureAwait(false);

                if (iotDeviceSnapshotHttpResponse.StatusCode == HttpStatusCode.NotFound)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Unable to find any IoT device with the given ID";

                    return response;
                }

                if (!iotDeviceSnapshotHttpResponse.IsSuccessStatusCode)
                {
                    throw new Exception("An unexpected error occurred.");
                }

                IotConnectorResponseDTO<IotDeviceSnapshotDTO> iotConnectorResponse = await HttpRequestHelper.DeserializeHttpResponseAsync<IotConnectorResponseDTO<IotDeviceSnapshotDTO>>(iotDeviceSnapshotHttpResponse).ConfigureAwait(false);

                response.Data = iotConnectorResponse.Data;

                if (iotConnectorResponse.Data == null)
                {
                    response.Data = new IotDeviceSnapshotDTO
                    {
                        Odometer = 0
                    };
                }

                response.Status = ResponseStatus.Success;
                response.Message = "Successfully fetched the IoT device snapshot";

            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetIotDeviceSnapshotById");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }

            return response;
        }

        #endregion
    }
}

/*
 * Business-layer operations on organisations: listing with filters, timezone lookup, paged
 * dashboard listing limited by the caller's roles, and assembly of a single organisation's full
 * detail or dashboard view. Each public method starts a BaseResponse, calls OrganisationRepo (and
 * AdminRepo for role checks), and turns stored JSON and text columns into typed properties before
 * returning. Any exception is logged through LogError and replaced by a generic message with Error
 * status, so callers never see the exception itself. The constructor's connection string, repo and
 * current-user details are shared by every method, so an instance belongs to one request's user.
 */
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.DAL.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Data;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;

namespace IncidentReporter.API.BLL
{
    public partial class OrganisationBLL : BaseBLL
    {
        NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        OrganisationRepo _repo;
        /// <summary>
        /// Kept as well as the repo because GetOrgsForDashboard builds a separate AdminRepo from it
        /// on each call.
        /// </summary>
        private string _connectionString = string.Empty;
        /// <summary>
        /// Current User's details
        /// </summary>
        RequestParams _currentUserDetails;

        /// <summary>
        /// Mysql connection object
        /// </summary>
        MySqlConnection _conn;

        /// <summary>
        /// Constructor - Injects DB connection string and other required parameters
        /// </summary>
        /// <param name="connectionString"></param>
        /// <param name="currentUserDetails"></param>
        public OrganisationBLL(string connectionString, RequestParams currentUserDetails)
        {
            _connectionString = connectionString;
            _conn = new MySqlConnection(_connectionString);
            _repo = new OrganisationRepo(connectionString);
            _currentUserDetails = currentUserDetails;
        }

        /// <summary>
        /// The filter must not be null, because CountryCode is read from it directly; a null filter
        /// throws, and the catch turns that into an Error response.
        /// </summary>
        public BaseResponse GetAllOrgs(bool? isPublic, FilterOrganisation organisationFilter)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Success);
            try
            {
                // Normalize country code (remove spaces)
                if (!string.IsNullOrEmpty(organisationFilter.CountryCode))
                {
                    // Every space is removed, not just outer ones, so "A B" is sent to the repo as
                    // "AB".
                    organisationFilter.CountryCode = organisationFilter.CountryCode.Replace(" ", "");
                }

                List<OrganisationDBO> list = _repo.GetAllOrgsData(isPublic, organisationFilter);

                foreach (var org in list)
                {
                    // Each row's calendar config is deserialized in place; a failure on any one
                    // row discards the whole list and returns Error.
                    DeserializeCalendarConfig(org);
                }

                response.Data = new BaseResponseData { Organisations = list };
            }
            catch (Exception ex)
            {
                this.LogError(ex, null, "GetAllOrgs");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }

        public BaseResponse GetTimezones()
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Success);
            try
            {

                var result = _repo.GetTimezones();

                // Set the response status to success and include the data
                response.Status = ResponseStatus.Success;
                // Unlike the other methods, Data here is an anonymous object rather than
                // BaseResponseData, so callers receive a Timezones property on it.
                response.Data = new { Timezones = result };

            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetTimezones");
                response.Message = "An unexpected error occurred.";
                response.Status = IncidentReporter.API.Models.ResponseStatus.Error;
            }
            return response;
        }

        public async Task<BaseResponse> GetOrgsForDashboard(DashboardFilter filter)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Success);
            try
            {
                // If the key is missing, Convert.ToInt32 of a null string gives 0, and every
                // positive PageLimit is then clamped to 0.
                var maxLimit = Convert.ToInt32(ConfigurationManager.AppSettings["MAX_PAGE_LIMIT"]);

                if (filter == null)
                {
                    filter = new DashboardFilter();
                }
                // Only an upper bound is applied; a zero or negative PageLimit passes through
                // unchanged.
                filter.PageLimit = filter.PageLimit > maxLimit ? maxLimit : filter.PageLimit;
                // PageNumber is overwritten with a row offset for the repo, e.g. page 3 with limit
                // 20 becomes (3 - 1) * 20 = 40; after this line the field no longer holds a page
                // number.
                filter.PageNumber = (filter.PageNumber - 1) * (filter.PageLimit);
                int totalNumberOfRecords = 0;

                // Get user's roles and organisations
                int currentUserId = _currentUserDetails.CurentUserId;
                var adminRepo = new AdminRepo(_connectionString);
                // Role id 1 is the only role treated as admin; admins keep userOrganisationIds
                // null and get the unfiltered query.
                var userRoleIds = await adminRepo.GetUserRoleIdsAsync(currentUserId);
                List<int> userOrganisationIds = null;
                // If not admin, filter by user's organisations
                if (!userRoleIds.Contains(1)) // Not admin
                {
                    userOrganisationIds = await adminRepo.GetUserOrganisationIdsAsync(currentUserId);

                    // If user has no organisations, return empty result
                    if (userOrganisationIds != null && userOrganisationIds.Count == 0)
                    {
                        // Returning here skips the repo query entirely, and reports zero records
                        // with an empty list and Success status.
                        response.Data = new BaseResponseData
                        {
                            TotalNumberOfRecords = 0,
                            DashboardOrganisations = new List<DashBoardDBO>()
                        };
                        return response;
                    }
                }

                // Fetch organisations: use filtered query if user has specific orgs, otherwise get all
                // Explicitly use parameterized method to pass null for admins, list for non-admins
                var list = userOrganisationIds == null
                    ? _repo.GetOrgsForDashboard(filter, out totalNumberOfRecords)
                    : _repo.GetOrgsForDashboard(filter, userOrganisationIds, out totalNumberOfRecords);

                // totalNumberOfRecords comes from the repo's out parameter and is reported
                // alongside the page of rows.
                response.Data = new BaseResponseData { TotalNumberOfRecords = totalNumberOfRecords, DashboardOrganisations = list };

            }
            catch (Exception ex)
            {
                this.LogError(ex, null, "GetOrgsForDashboard");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }
        /// <summary>
        /// To get org by Id
        /// </summary>
        /// <param name="orgId"></param>
        /// <returns></returns>
        public async Task<BaseResponse> GetOrgById(int orgId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Success);
            try
            {
                var data = await _repo.GetOrgById(orgId);

                // A missing organisation is not an error: the response stays Success with a null
                // Organisation.
                if (data != null)
                {
                    if (!string.IsNullOrEmpty(data.PtwPreferencesJson))
                    {
                        // The two nullable PTW flags are defaulted to false so the client always
                        // gets explicit values, and the raw JSON is cleared so only the typed
                        // object is returned.
                        data.PtwPreferences =
                            JsonConvert.DeserializeObject<PtwPreferences>(data.PtwPreferencesJson);

                        if (!data.PtwPreferences.EnableMultipleJobTypesForPTW.HasValue)
                        {
                            data.PtwPreferences.EnableMultipleJobTypesForPTW = false;
                        }

                        if (!data.PtwPreferences.EnableUninterruptedPtw.HasValue)
                        {
                            data.PtwPreferences.EnableUninterruptedPtw = false;
                        }

                        data.PtwPreferencesJson = null;
                    }
                    DeserializeCalendarConfig(data);
                    if (!string.IsNullOrWhiteSpace(data.CenterText))
                    {
                        // Stored text geometry is converted through Utils into point and polygon
                        // objects, and the source text is nulled so it is not sent as well.
                        data.Center = Utils.ConvertTextToPoint(data.CenterText);
                        data.CenterText = null;
                    }

                    if (!string.IsNullOrWhiteSpace(data.GeoFenceText))
                    {
                        data.GeoFence = Utils.ConvertTextToPolygon(data.GeoFenceText);
                        data.GeoFenceText = null;
                    }


                    // To get organisation specific module
                    var preference = await _repo.GetOrganisationPreferences(orgId);
                    // parsedModules is a second, separate deserialization of the same JSON; custom
                    // names written into data.Modules below do not reach it, so page flags take
                    // the stored module names, not the per-organisation overrides.
                    List<IncidentReporter.DAL.Models.Modules> parsedModules = null;
                    if (preference != null)
                    {
                        data.Modules = JsonConvert.DeserializeObject<List<IncidentReporter.DAL.Models.Modules>>(preference.Preferences);
                        parsedModules = JsonConvert.DeserializeObject<List<IncidentReporter.DAL.Models.Modules>>(preference.Preferences);

                        // If org has a custom module name (from org_mimeto_module_mapping), apply it over the default MimetoModuleName
                        if (data.Modules != null && data.Modules.Count > 0)
                        {
                            var moduleIds = data.Modules.Select(m => m.Id).ToList();
                            // The lookup is keyed by module id; modules with no entry or a blank
                            // custom name keep their stored name.
                            var customModuleNamesByModuleId = _repo.GetCustomModuleNamesByOrganisation(orgId, moduleIds);
                            foreach (var module in data.Modules)
                            {
                                if (customModuleNamesByModuleId.TryGetValue(module.Id, out var customName) && !string.IsNullOrWhiteSpace(customName))
                                {
                                    module.ModuleName = customName;
                                }
                            }
                        }

                        if (!string.IsNullOrWhiteSpace(preference.PageFlags))
                        {
                            // PageFlags must hold a JSON array; any other JSON shape makes
                            // JArray.Parse throw, which ends in the generic Error response.
                            var flags = string.IsNullOrWhiteSpace(preference.PageFlags)
                          ? new JArray()
                          : JArray.Parse(preference.PageFlags ?? "[]");

                            foreach (var flag in flags)
                            {
                                // Check if MimetoModuleId exists
                                var moduleId = (int?)flag["mimetoModuleId"];
                                // A flag without mimetoModuleId, or whose id matches no parsed
                                // module, keeps whatever MimetoModuleName it already carried.
                                if (moduleId.HasValue && parsedModules != null && parsedModules.Any())
                                {
                                    var module = parsedModules.FirstOrDefault(m => m.Id == moduleId.Value);
                                    // Only update if module exists in parsedModules and has a valid module name
                                    if (module != null && !string.IsNullOrWhiteSpace(module.ModuleName))
                                    {
                                        flag["MimetoModuleName"] = module.ModuleName;
                                    }
                                }

                                // The name is read after the possible overwrite above and trimmed,
                                // and the match is case-insensitive, so " incident management "
                                // still counts.
                                var moduleName = ((string)flag["MimetoModuleName"])?.Trim();
                                if (!string.IsNullOrEmpty(moduleName) &&
                                    moduleName.Equals("Incident Management", StringComparison.OrdinalIgnoreCase) &&
                                    flag["EnableSkipInvestigation"] == null)
                                {
                                    // The flag is added only when the key is absent; an existing
                                    // value is left as it is.
                                    flag["EnableSkipInvestigation"] = false;
                                }
                            }

                            // The edited JArray itself is returned, so the default flags added
                            // above reach the client.
                            data.PageFlagsJson = flags;
                        }
                    }
                    else
                    {
                        // With no preference row, only mandatory modules are returned and
                        // PageFlagsJson is left unset.
                        var mandatoryModules = await _repo.GetOrganisationMandatoryModules();
                        data.Modules = mandatoryModules;
                    }
                    // To get organisation Owners under Basic Info
                    var owners = await _repo.GetOrganisationOwnersAsync(orgId);
                    if (owners != null)
                    {
                        data.Owners = owners;
                    }

                    //To get organisation settings
                    var organisationSettings = await _repo.GetOrganisationSettings(orgId);
                    if (organisationSettings != null)
                    {
                        data.OrganisationSettings = organisationSettings;
                        // AdditionalSettings may be null, in which case NotificationTimeWindow is
                        // set to null rather than throwing.
                        data.NotificationTimeWindow = organisationSettings?.AdditionalSettings?.NotificationTimeWindow;
                    }

                    // Filter asset maintenance modules based on visible organisation modules
                    var organisationModuleList = data.Modules ?? new List<Modules>();
                    // A module counts as visible only when IsVisible is 1 and its Id is positive;
                    // e.g. modules 4 (visible) and 7 (hidden) give the set {4}, and only DTOs with
                    // MimetoModuleId 4 are kept below.
                    var visibleModuleIds = new HashSet<int>(
                        organisationModuleList
                            .Where(m => m.IsVisible == 1 && m.Id > 0)
                            .Select(m => m.Id)
                    );

                    var assetMaintenanceModules = await _repo.GetAssetMaintenanceMimetoModulesAsync(orgId);
                    data.AssetMaintenanceModules = (assetMaintenanceModules ?? Enumerable.Empty<AssetMaintenanceModuleDto>())
                        .Where(dto => visibleModuleIds.Contains(dto.MimetoModuleId))
                        .ToList();

                    var assetUsageMaintenanceModules = await _repo.GetAssetUsageMaintenanceMimetoModulesAsync(orgId);
                    data.AssetUsageMaintenanceModules = (assetUsageMaintenanceModules ?? Enumerable.Empty<AssetUsageMaintenanceModuleDto>())
                        .Where(dto => visibleModuleIds.Contains(dto.MimetoModuleId))
                        .ToList();

                    // KPI modules are fetched without the organisation id, so the visible-module
                    // filter is what narrows them to this organisation.
                    var kpiModules = await _repo.GetKpiMimetoModulesAsync();
                    data.KpiSupportedModules = (kpiModules ?? Enumerable.Empty<KpiModuleDto>())
                        .Where(dto => visibleModuleIds.Contains(dto.MimetoModuleId))
                        .ToList();
                }

                response.Data = new BaseResponseData { Organisation = data };

            }
            catch (Exception ex)
            {
                this.LogError(ex, null, "GetOrgById");
                response.Message = "An unexpected error occurred.";
                response.Status = IncidentReporter.API.Models.ResponseStatus.Error;
            }
            return response;
        }

        private const string TransitionHistoryTablesConfigKey = "TRANSITION_HISTORY_CLEANUP_TABLES";
        /// <summary>
        /// To update EnableAssignedTo
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="EnableAssignedTo"></param>
        /// <returns></returns>
        public BaseResponse UpdateEnableAssignedTo(int orgId, bool? EnableAssignedTo)
        {
            // The response starts as Fail, so when the repo reports zero affected rows the method
            // returns Fail with no message.
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                // A null flag is rejected before any database call.
                if (EnableAssignedTo == null)
                {
                    response.Message = "EnableAssignedTo cannot be null";
                    return response;
                }
                if (_repo.UpdateEnableAssignedTo(orgId, EnableAssignedTo.Value) > 0)
                {
                    response.Message = "Updated succesfully";
                    response.Status = ResponseStatus.Success;
                }
            }
            catch (Exception ex)
            {
                this.LogError(ex, null, "UpdateEnableAssignedTo");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }

        public async Task<BaseResponse> GetOrgByIdForDashboard(int orgId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Success);
            try
            {
                // This lookup is synchronous, unlike GetOrgById; the null-conditional below lets a
                // missing organisation pass through to a null DashboardOrganisation with Success
                // status.
                var data = _repo.GetOrgByIdForDashboard(orgId);
                if (!string.IsNullOrEmpty(data?.PtwPreferencesJson))
                {
                    data.PtwPreferences =
                        JsonConvert.DeserializeObject<PtwPreferences>(data.PtwPreferencesJson);

                    // Unlike GetOrgById, the nullable PTW flags are not defaulted to false here.
                    data.PtwPreferencesJson = null; // optional cleanup
                }
                if (data != null)
                {
                    data.Packages = _repo.getOrgPackages(orgId);
                    // Activity is judged against today's UTC date with both bounds inclusive, so a
                    // package whose StartDate and EndDate are both today is active.
                    var currentDate = DateTime.UtcNow.Date;
                    // Packages is iterated without a null check, so a null result from the repo
                    // ends in the Error response.
                    foreach (var package in data.Packages)
                    {
                        if (currentDate >= package.StartDate && currentDate <= package.EndDate)
                        {
                            package.IsActive = true;
                        }
                        else
                        {
                            package.IsActive = false;
                        }
                    }
                }

                // To get organisation Owners under Basic Info
                if (data != null)
                {
                    var owners = await _repo.GetOrganisationOwnersAsync(orgId);

                    // owners is used without a null check here; a null list throws and is reported
                    // as an error, while an empty list leaves the owner fields unset.
                    if (owners.Any())
                    {
                        data.Owners = owners;
                        data.OwnerIds = owners.Select(x => (int?)x.Id).ToList();
                        // An existing UserId is kept; otherwise the first owner's id is used, e.g.
                        // owners with ids 12 and 15 and no UserId give UserId 12.
                        data.UserId = (data.UserId) 
                                      ?? owners.Select(x => x.Id).FirstOrDefault();
                    }
                    // To display module on org edit page
                    var preference = await _repo.GetOrganisationPreferences(orgId);
                    if (preference != null)
                    {
                        data.Modules = JsonConvert.DeserializeObject<List<IncidentReporter.DAL.Models.Modules>>(preference.Preferences);
                    }
                    else
                    {
                        // The fallback here is the general module list from
                        // GetOrganisationModules, not the mandatory modules used by GetOrgById,
                        // and no page flags are attached.
                        var defaultModules = _repo.GetOrganisationModules();
                        data.Modules = defaultModules;
                    }
                }
                response.Data = new BaseResponseData { DashboardOrganisation = data };

            }
            catch (Exception ex)
            {
                this.LogError(ex, null, "GetOrgByIdForDashboard");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }
    }
}

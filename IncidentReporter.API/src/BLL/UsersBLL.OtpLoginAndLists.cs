/*
 * Handles one-time-password login and several read operations on users, KPI modules and module
 * permissions, each returning a BaseResponse whose Status, Message, ErrorCode, HttpStatusCode and
 * Data carry the outcome. The OTP login checks the number for a lockout, validates the code and
 * counts failures, creates the user if none exists, and checks app access. It then works out
 * password expiry across the user's organisations and issues a JWT whose id is saved through
 * _jwtRepo. The listing methods narrow the caller's organisation and site filters using
 * _currentUserDetails before querying _repo. All methods share _repo, _conn and
 * _currentUserDetails, catch every exception, log it and return a generic Error response.
 */
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web;

namespace IncidentReporter.API.BLL
{
    public sealed partial class UsersBLL : BaseBLL
    {
        #region Private Methods

        /// <summary>
        /// Only a valid, unexpired OTP for an approved user yields a Success response carrying a
        /// token. Every other path returns early with Status left at Fail or set to Fail, and the
        /// lockout paths also set ErrorCode.
        /// </summary>
        private async Task<BaseResponse> LoginUsingOTP(LoginRequest loginRequest)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // Sanitize mobile number
                loginRequest.MobileNumber = loginRequest.MobileNumber.TrimStart(new[] { '0' });
                // Get country ID
                var countryId = _repo.GetCountryIdByCountryCode(loginRequest.CountryCode);

                // Security configurations
                int maxAttempts = Convert.ToInt32(ConfigurationManager.AppSettings["MAX_FAILED_LOGIN_ATTEMPTS"]);
                // The lockout length does two jobs. It is the window in which failures are
                // counted, and it is how long a block lasts once the limit is reached.
                int lockDurationMinutes = Convert.ToInt32(ConfigurationManager.AppSettings["LOGIN_LOCK_DURATION_MINUTES"]);
                // Built after the leading zeros are stripped, so "91" with "012345" and "91" with
                // "12345" both give "9112345" and share one attempt record. Tracking is keyed on
                // this identifier together with the caller's IP.
                string identifier = $"{loginRequest.CountryCode}{loginRequest.MobileNumber}";
                // Get client IP correctly
                string ipAddress = System.Web.HttpContext.Current.Request.UserHostAddress;

                // May be null when this identifier and IP have no record, which is why the
                // null-conditional check follows.
                var attemptRecord = _repo.GetFailedLoginAttempt(identifier, ipAddress);

                // Check lockout status
                if (attemptRecord?.BlockedUntil != null && attemptRecord.BlockedUntil.Value > DateTime.UtcNow)
                {
                    response.Status = ResponseStatus.Fail;
                    response.ErrorCode = ErrorCode.TooManyAttempts;
                    response.Message = "Your account is temporarily locked due to too many failed login attempts.";
                    // RetryAfterSeconds is the remaining block time truncated to whole seconds.
                    // For example, 90.7 seconds left is reported as 90.
                    response.Data = new { BlockedUntil = attemptRecord.BlockedUntil.Value.ToString("o"), RetryAfterSeconds = (int)(attemptRecord.BlockedUntil.Value - DateTime.UtcNow).TotalSeconds };
                    return response;
                }

                // Validate OTP
                OtpDBO otpDBO = _repo.GetOTPDetails(loginRequest.CountryCode, loginRequest.MobileNumber, loginRequest.OTP);

                // A null result covers a wrong code, an unknown number, and any other case in
                // which the repository finds no matching OTP.
                if (otpDBO == null)
                {
                    // Record failed attempt
                    _repo.InsertFailedLoginAttempt(identifier, ipAddress);
                    // Counts failures for this identifier and IP within the last
                    // lockDurationMinutes, including the one just inserted. With a limit of 5 and
                    // a 15-minute window, the fifth failure inside 15 minutes triggers the block.
                    int attemptCount = _repo.CountFailedLoginAttempts(
                        identifier,
                        ipAddress,
                        lockDurationMinutes
                    );

                    // Check max attempt threshold
                    if (attemptCount >= maxAttempts)
                    {
                        // The block starts at the moment the threshold is hit. The response
                        // reports the full lockDurationMinutes * 60 seconds rather than a value
                        // recomputed from the stored time.
                        DateTime blockedUntil = DateTime.UtcNow.AddMinutes(lockDurationMinutes);
                        _repo.BlockUserLogin(identifier, ipAddress, blockedUntil);

                        response.Status = ResponseStatus.Fail;
                        response.ErrorCode = ErrorCode.TooManyAttempts;
                        response.Message = "Your account is temporarily locked due to too many failed login attempts.";
                        response.Data = new { BlockedUntil = blockedUntil.ToString("o"), RetryAfterSeconds = lockDurationMinutes * 60 };
                        return response;
                    }

                    // Standard invalid OTP response
                    response.Data = new { Message = "No record found with given details (or) otp has expired." };
                    // A plain wrong code still returns Fail without an ErrorCode. Only the lockout
                    // paths set TooManyAttempts.
                    return response;
                }

                // OTP expiry validation
                if (DateTime.UtcNow > otpDBO.ExpiryTime.Value)
                {
                    // An expired OTP is deactivated here but is not counted as a failed attempt.
                    // Existing failure records for the number are also left in place.
                    _repo.DeactivateOTP(otpDBO.Id.Value); // mark invalid
                    response.Data = new { Message = "OTP has expired." };
                    return response;
                }

                // Delete failed attempts on success
                _repo.DeleteFailedLoginAttempts(identifier, ipAddress);

                // Check if user exists, if not insert user automatically
                UserDBO user = _repo.GetUserIDByMobileNumber(loginRequest.MobileNumber, countryId);
                // An unknown number with a valid OTP is provisioned on the spot with an empty
                // password. The id returned by InsertUser is then used for every later lookup.
                if (user == null)
                {
                    user = new UserDBO()
                    {
                        MobileNumber = loginRequest.MobileNumber,
                        CountryId = countryId,
                        CountryCode = loginRequest.CountryCode,
                        Password = string.Empty
                    };
                    // Insert user into database
                    user.Id = _repo.InsertUser(user);
                }

                // After fetching user by MobileNumber
                if (!_repo.CheckUserHasAppAccess(user.Id.Value))
                {
                    // Stop login if user not approved for app
                    response.ErrorCode = ErrorCode.UserAccessNotApproved;
                    // Failed attempts were already cleared above. The OTP is still active on this
                    // path, because it is only deactivated after a token is issued.
                    return response; // login flow stops here
                }
                // Check user is field staff or not
                bool isFieldStaff = _repo.VerifyWhetherUserIsFieldStaff(user.Id);
                // Awaited before the remaining synchronous lookups. isFieldStaff, showAllIncidents
                // and sites are copied unchanged into the login payload.
                bool showAllIncidents = await _repo.GetShowAllIncidentsFlag(user.Id); // check incident > org module show all incidents
                List<IncidentSitesDBO> sites = _repo.GetIncidentSiteByUserId(user.Id.Value);

                // Migrate device IDs across platforms
                if (loginRequest.IsTelmevo == true)
                {
                    // Runs only when IsTelmevo is exactly true.
                    MigrateUserDevicesToTelmevoPlatform(user.Id.Value);
                }
                // Fetch password expiry info from DB
                var userFromDb = _repo.GetOtpLoginUserDetailsById(user.Id);

                // The IP recorded here comes from ClientIpHelper. The lockout tracking above uses
                // Request.UserHostAddress instead.
                _repo.UpdateLastSignedApp(user.Id.Value, IncidentReporter.API.Helpers.ClientIpHelper.GetClientIp(System.Web.HttpContext.Current.Request));

                _repo.GetAppUserOrgId(user.Id);
                // A null value or DateTime.MinValue for either date means that password is never
                // flagged as expired below.
                DateTime? userPortalLastChangedOn = userFromDb.PortalPasswordLastChangedOn;
                DateTime? userAppLastChangedOn = userFromDb.AppPasswordLastChangedOn;

                bool isPortalPwdExpired = false;
                bool isAppPwdExpired = false;

                // Expiry is judged against every organisation the user belongs to. A flag that
                // becomes true stays true, so the strictest positive retention period decides.
                var userOrgIds = _repo.GetUserOrganisationIds(user.Id); //get users org id
                if (userOrgIds != null && userOrgIds.Any())
                {
                    foreach (var orgId in userOrgIds)
                    {
                        var retentionDays = _repo.GetPwdRetentionDays(orgId);
                        // A retention of zero or less turns expiry off for that organisation.
                        if (retentionDays > 0)
                        {
                            if (!isPortalPwdExpired && userPortalLastChangedOn.HasValue && userPortalLastChangedOn.Value != DateTime.MinValue)
                            {
                                var diffPortal = DateTime.UtcNow - userPortalLastChangedOn.Value;
                                // TimeSpan.Days counts whole days only. A change made 89 days and
                                // 23 hours ago gives 89, which is not expired under a 90-day
                                // retention, while exactly 90 days is.
                                isPortalPwdExpired = diffPortal.Days >= retentionDays;
                            }

                            if (!isAppPwdExpired && userAppLastChangedOn.HasValue && userAppLastChangedOn.Value != DateTime.MinValue)
                            {
                                var diffApp = DateTime.UtcNow - userAppLastChangedOn.Value;
                                isAppPwdExpired = diffApp.Days >= retentionDays;
                            }

                            // Stop early if both are already expired
                            if (isPortalPwdExpired && isAppPwdExpired)
                                break;
                        }
                    }
                }
                // Generate custom JWT token
                string tokenSalt = AppConfig.Get("JWT_SALT");
                // Stays 0 on the RememberMe branch, because the permanent token is built without a
                // validity period.
                int tokenValidityInDays = 0;
                // The user's organisation roles are serialised to JSON and embedded in the token
                // by both token generators.
                var userOrgRoles = _repo.GetOrgRolesByUserId(user.Id.Value);
                // Only an explicit false takes the expiring-token path. Every other value falls
                // through to the permanent token.
                if (loginRequest.RememberMe == false)
                {
                    tokenValidityInDays = Convert.ToInt32(ConfigurationManager.AppSettings["TOKEN_VALIDITY"]);
                    var jti = Guid.NewGuid().ToString();
                    // A fresh GUID is used as the token id and then persisted by SaveJti for this
                    // user. isAppClient is true whenever the request carries any DeviceType.
                    var token = JWTHelper.GenerateToken(user.Id.Value, tokenValidityInDays, tokenSalt, JsonConvert.SerializeObject(userOrgRoles), jti, isAppClient: loginRequest.DeviceType.HasValue);
                    var jwtId = await _jwtRepo.SaveJti(jti, user.Id.Value);
                    response.Data = new BaseResponseData()
                    {
                        Login = new LoginResponse()
                        {
                            UserId = user.Id,
                            Token = token,
                            IsFieldStaff = isFieldStaff,
                            IncidentSites = sites,
                            isPortalPwdExpired = isPortalPwdExpired,
                            isAppPwdExpired = isAppPwdExpired,
                            ShowAllIncidents=showAllIncidents
                        }
                    };
                }
                else
                {
                    var jti = Guid.NewGuid().ToString();
                    // This branch matches the one above except for the token generator: same new
                    // token id, same SaveJti call, same payload.
                    var token = JWTHelper.GeneratePermanentToken(user.Id.Value, tokenSalt, JsonConvert.SerializeObject(userOrgRoles), jti, isAppClient: loginRequest.DeviceType.HasValue);
                    var jwtId = await _jwtRepo.SaveJti(jti, user.Id.Value);
                    response.Data = new BaseResponseData()
                    {
                        Login = new LoginResponse()
                        {
                            UserId = user.Id,
                            Token = token,
                            IsFieldStaff = isFieldStaff,
                            IncidentSites = sites,
                            isPortalPwdExpired = isPortalPwdExpired,
                            isAppPwdExpired = isAppPwdExpired,
                            ShowAllIncidents=showAllIncidents
                        }
                    };
                }

                // Set before the OTP is deactivated. If that deactivation throws, the catch turns
                // the status to Error even though Data already holds the token.
                response.Status = ResponseStatus.Success;

                // De-activate OTP instance
                _repo.DeactivateOTP(otpDBO.Id.Value);
            }
            catch (Exception ex)
            {
                // Any exception, including a missing HttpContext or a null field on the OTP or
                // user record, ends up here as Error with a generic message.
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "LoginUsingOTP");
            }
            return response;
        }

        /// <summary>
        /// Returns the users of the requested organisations that the caller also belongs to, one
        /// page at a time. Each user is enriched with ownership, app-user status, job designations,
        /// site names and the incidents that list them.
        /// </summary>
        public async Task<BaseResponse> GetAllUsers(UsersFilter usersFilter)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                UserDeviceRepo userDeviceRepo = new UserDeviceRepo(_conn);
                int recordCount = 0;

                // Initialize filter if null
                usersFilter = usersFilter ?? new DAL.Models.UsersFilter();

                // Default UserStatus to 1 (Active)
                if (!usersFilter.Status.HasValue)
                    usersFilter.Status = 1;


                // Preferences are looked up using the ids as requested, before they are narrowed
                // to the caller's organisations.
                var orgPreferences = new Dictionary<int, string>();  // orgId - orgPref mapping

                if (usersFilter.OrgId != null && usersFilter.OrgId.Any())
                {
                    orgPreferences = _repo.GetOrganisationPreferencesByOrgIds(usersFilter.OrgId);
                }

                var userOrganisations = new DAL.Repositories.OrganisationRepo(_connectionString).GetAssociatedOrganisation(_currentUserDetails.CurentUserId);
                // Intersect keeps the order of userOrganisations. Every later FirstOrDefault()
                // therefore picks the first organisation the caller is associated with, not the
                // first one requested.
                usersFilter.OrgId = userOrganisations.Intersect(usersFilter.OrgId).ToList();

                // An empty intersection means none of the requested organisations belong to the
                // caller, and the method answers 404 with Status Fail.
                if (usersFilter.OrgId.Count == 0)
                {
                    response.Message = "You are not part of the requested organisation.";
                    response.HttpStatusCode = 404;
                    return response;
                }
                // If LocationId not provided, set it to user's assigned sites
                if (usersFilter.LocationId == null || !usersFilter.LocationId.Any())
                {
                    // The site default is taken from the first organisation only, even when
                    // several organisations remain.
                    usersFilter.LocationId = await _repo.GetSiteIdsByUserIdOrgId(_currentUserDetails.CurentUserId, usersFilter.OrgId.FirstOrDefault());
                }

                PtwPreferences ptwPreferences;
                // PTW preferences come from the first organisation only. When there is no entry
                // for it, a default PtwPreferences is used, which means no role names and so no
                // name resolution below.
                if (usersFilter.OrgId.FirstOrDefault() > 0 && orgPreferences != null &&
                    orgPreferences.TryGetValue(usersFilter.OrgId.FirstOrDefault(), out string prefJson))
                {
                    ptwPreferences = JsonConvert.DeserializeObject<PtwPreferences>(prefJson);
                }
                else
                {
                    ptwPreferences = new PtwPreferences();
                }
                OrganisationPreferences organisationPrefernces = await new OrganisationRepo(_conn).GetOrganisationPreferences(usersFilter.OrgId.FirstOrDefault());

                int mimetoModuleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Users");
                // Whether section details are included depends on the "ShowSection" page flag that
                // the first organisation's preferences set for the module looked up by the name
                // "Users".
                usersFilter.IncludeSectionDetails = IncidentReporter.API.Helpers.Utils.GetModuleScopedBooleanFlagFromPageFlags(organisationPrefernces, mimetoModuleId, "ShowSection");

                string jobDesignationNames = string.Empty;
                // Fetch users
                int maxPageLimit = Convert.ToInt32(ConfigurationManager.AppSettings["MAX_PAGE_LIMIT"]);
                // Requests above MAX_PAGE_LIMIT are cut down to it. Smaller values, including 0,
                // are kept.
                usersFilter.PageLimit = usersFilter.PageLimit > maxPageLimit ? maxPageLimit : usersFilter.PageLimit;
                // Turns the page number into a row offset. Page 3 with a limit of 20 becomes 40,
                // and page 1 becomes 0. From here on PageNumber holds the offset.
                usersFilter.PageNumber = (usersFilter.PageNumber - 1) * usersFilter.PageLimit;
                Dictionary<string, object> dictRoles = _repo.GetUserDetailsWithPtwCompany(_currentUserDetails.CurentUserId, usersFilter.OrgId);
                // One call returns both the current page of users and the total match count used
                // for pagination.
                var userdetails = _repo.GetAllUsersByRole(usersFilter, dictRoles);
                recordCount = userdetails.TotalRecords;
                List<UserDBO> data = userdetails.Users;

                foreach (UserDBO user in data)
                {
                    // Populate conditional shortcode fields based on org preferences
                    PopulateSectionDetails(user);
                    // Determine if user is owner of any of the requested organizations
                    user.IsOwner = usersFilter.OrgId.Any(orgId => _repo.IsUserOwnerOfOrganisation(user.Id.Value, orgId));

                    // Check user device details
                    List<UserDeviceDBO> userDeviceDetails = userDeviceRepo.GetUserDeviceDetails(user.Id.Value);
                    // Get userObject in organizationId
                    List<UserOrganisationDBO> usersObj = _repo.GetUserOrganisationsByRoleId(user.Id.Value, usersFilter.OrgId, 1);
                    // A user is marked as an app user only when they have an organisation link
                    // with role id 1 in the filtered organisations and at least one device record.
                    // Otherwise IsAppUser keeps the value it was loaded with.
                    if (usersObj != null && usersObj.Any() && userDeviceDetails != null && userDeviceDetails.Any())
                    {
                        user.IsAppUser = true;
                    }
                    // Retrieve and set Job Designation linked with user
                    user.JobDesignationIds = await _repo.GetJobDesignations(user.Id.Value, usersFilter.OrgId.FirstOrDefault());
                    // Resolve job designation names from the PTW role names
                    if (ptwPreferences.PtwRoleNames != null && ptwPreferences.PtwRoleNames.Any())
                    {
                        // The condition does not depend on the user. So either every user gets
                        // jobDesignationNames reassigned through the out parameter, or it stays
                        // empty for all of them.
                        ConvertJobDesignationNamesFromIds(user.JobDesignationIds, ptwPreferences.PtwRoleNames, out jobDesignationNames);
                    }
                    // When no names were resolved, the designation names loaded from the database
                    // are kept.
                    user.JobDesignationNames = !string.IsNullOrWhiteSpace(jobDesignationNames) ? jobDesignationNames : user.JobDesignationNames;
                    // Uses the user's own OrganisationId rather than the filter's organisations.
                    user.IncidentSiteIds = await _repo.GetIncidentSiteIdsOnlyByUserAndOrg(user.Id.Value, user.OrganisationId.Value);
                    List<IncidentDBO> incidentList = new IncidentsRepo(_conn).GetIncidentsIfUserInvolved(user.Id.Value);
                    List<IncidentDBO> incidents = new List<IncidentDBO>();
                    List<string> siteNames = new IncidentsRepo(_conn).GetSiteNamesBySiteIds(user.IncidentSiteIds);
                    user.Sites = string.Join(", ", siteNames);
                    // Matches the user's id exactly against the comma-separated UsersInvolved
                    // list. For example, "3,17,42" matches user 17. A duplicated id adds the
                    // incident twice, and an entry that is not numeric makes int.Parse throw,
                    // which leads to the Error response.
                    foreach (IncidentDBO incident in incidentList)
                    {
                        if (incident.UsersInvolved != null)
                        {
                            incident.Users = incident.UsersInvolved.Split(',').Select(int.Parse).ToList();
                            foreach (var incidentUser in incident.Users)
                            {
                                if (incidentUser == user.Id.Value)
                                {
                                    incidents.Add(incident);
                                }
                            }
                        }
                    }
                    user.Incidents = incidents;
                }

                // Build response with or without pagination
                if (usersFilter.PageNumber > 0 || usersFilter.PageLimit > 0)
                {
                    response.Data = new BaseResponseData()
                    {
                        Users = data,
                        TotalNumberOfRecords = recordCount
                    };
                }
                else
                {
                    response.Data = new BaseResponseData()
                    {
                        Users = data
                    };

                }
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "GetAllUsers");
            }
            return response;
        }
        /// <summary>
        /// Lists users for the app's filter screen. Unlike GetUsersInvolvedDetails, a provided
        /// OrgId list is used as given and is not intersected with the caller's owned
        /// organisations.
        /// </summary>
        public async Task<BaseResponse> GetUsersforAppFilter(UsersInvolvedFilter usersFilter)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var userDeviceRepo = new UserDeviceRepo(_conn);
                // Initialize filter if null
                usersFilter = usersFilter ?? new DAL.Models.UsersInvolvedFilter();
                // Set default org from current user if not provided
                if (usersFilter.OrgId == null)
                    usersFilter.OrgId = _currentUserDetails.OwnedOrgs;

                // If LocationId not provided, set it to user's assigned sites
                if (usersFilter.LocationId == null || !usersFilter.LocationId.Any())
                {
                    var incidentsRepo = new IncidentsRepo(_conn);
                    // The default sites are those the caller can access in the first organisation.
                    // FirstOrDefault yields 0 for an empty list.
                    usersFilter.LocationId = incidentsRepo.GetUserAccessibleSites(usersFilter.OrgId.FirstOrDefault(), _currentUserDetails.CurentUserId);
                }
                List<UserDBO> data = await _repo.GetAppFilterUsers(usersFilter);
                response.Data = new BaseResponseData()
                {
                    Users = data
                };
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "GetUsersforAppFilter");
            }
            return response;
        }
        /// <summary>
        /// Passes the repository's module DTO straight through as Data, with no filtering.
        /// </summary>
        public async Task<BaseResponse> GetKPIMimetoModulesAsync()
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                KPIMimetoModuleResponseDTO data = await _repo.GetKPIMimetoModulesAsync();

                response.Data = data;
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetKPIMimetoModulesAsync");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }
        /// <summary>
        /// Starts as Success, unlike the other methods, so each failure path has to set Fail
        /// itself.
        /// </summary>
        public async Task<BaseResponse> GetKPICategoriesByModuleIdAsync(int orgId, int moduleId)
        {
            // Default Response
            BaseResponse response = new BaseResponse(ResponseStatus.Success);

            try
            {
                // 1. Fetch module name using MIMETO Module ID
                string moduleName = await _repo.GetModuleNameById(moduleId);

                // A module id that resolves to no name returns 404 before any category query runs.
                if (string.IsNullOrEmpty(moduleName))
                {
                    response.Status = ResponseStatus.Fail;
                    response.Message = "Invalid module ID or module not found.";
                    response.HttpStatusCode = 404;
                    return response;
                }

                // 2. Call appropriate repo method based on module name
                List<KpiCategoryResponse> categories = new List<KpiCategoryResponse>();

                // The module name is matched case-insensitively against three names. Any other
                // module answers 404 with the same message used for empty results.
                switch (moduleName.ToLower())
                {

                    case "tickets":
                        categories = await _repo.GetKpiCategoriesForTickets(moduleId, orgId);
                        break;

                    case "training":
                        categories = await _repo.GetKpiCategoriesForTraining(moduleId, orgId);
                        break;

                    case "tasks":
                        categories = await _repo.GetKpiCategoriesForTasks(moduleId, orgId);
                        break;

                    default:
                        response.Status = ResponseStatus.Fail;
                        response.Message = "No categories found for this module.";
                        response.HttpStatusCode = 404;
                        return response;
                }

                // 3. Empty result -> standardized error
                if (categories == null || !categories.Any())
                {
                    // An empty category list returns Fail without setting HttpStatusCode, so it
                    // differs from the 404 given for an unknown module.
                    response.Status = ResponseStatus.Fail;
                    response.Message = "No categories found for this module.";
                    return response;
                }

                // 4. Success
                response.Data = categories;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "GetKPICategoriesByModuleIdAsync");
            }

            return response;

        }

        /// <summary>
        /// Synchronous lookup of the users who can be marked as involved. The organisation filter
        /// is always narrowed to the caller's owned organisations.
        /// </summary>
        public BaseResponse GetUsersInvolvedDetails(UsersInvolvedFilter usersFilter)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // Initialize filter if null
                usersFilter = usersFilter ?? new UsersInvolvedFilter();

                // Set default org from current user if not provided
                if (usersFilter.OrgId == null)
                    usersFilter.OrgId = _currentUserDetails.OwnedOrgs;

                // Ensure only orgs the current user has access to
                usersFilter.OrgId = _currentUserDetails.OwnedOrgs.Intersect(usersFilter.OrgId).ToList();

                // If LocationId not provided, set it to user's assigned sites
                if (usersFilter.LocationId == null || !usersFilter.LocationId.Any())
                {
                    var incidentsRepo = new IncidentsRepo(_conn);
                    usersFilter.LocationId = incidentsRepo.GetUserAccessibleSites(usersFilter.OrgId.FirstOrDefault(), _currentUserDetails.CurentUserId);
                }

                // The narrowed filter, including the defaulted sites, is passed directly to the
                // repository query.
                List<UserDBO> data = _repo.GetAllUsers(usersFilter);
                response.Data = new BaseResponseData()
                {
                    Users = data,
                };
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "GetUsersInvolvedDetails");
            }
            return response;
        }
        // Fetches the PAC (Permissions & Access Control) module permissions for a user.
        public async Task<BaseResponse> GetModulePermissionsByUserId(int userId)
        {
            // Both not-found cases return Status Error together with HTTP 404, and use the enum
            // name as the message.
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                if (_repo.GetUserById(userId) == null)
                {
                    response.ErrorCode = ErrorCode.NoRecordExists;
                    response.Status = ResponseStatus.Error;
                    response.Message = ErrorCode.NoRecordExists.ToString();
                    response.HttpStatusCode = 404;
                    return response;
                }
                // ConfigureAwait(false) means the rest of this method may continue without the
                // request context.
                List<UserModulePermissionDTO> data = await _repo.GetModulePermissionsByUserIdAsync(userId).ConfigureAwait(false);

                // Check for null OR empty list (both mean "no permissions found")
                if (data == null || data.Count == 0)
                {
                    response.ErrorCode = ErrorCode.NoModulePermissions;
                    response.Status = ResponseStatus.Error;
                    response.Message = ErrorCode.NoModulePermissions.ToString();
                    response.HttpStatusCode = 404;
                    return response;
                }
                // Wrapped in an anonymous object so the list appears under UserModulePermissions
                // in the response.
                response.Data = new
                {
                    UserModulePermissions = data
                };

                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "GetModulePermissionsByUserId");
            }

            return response;
        }
        #endregion Private Methods
    }
}

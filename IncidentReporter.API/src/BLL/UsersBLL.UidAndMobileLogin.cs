/*
 * Logs a user into an organisation either with a user identifier and password or with a mobile
 * number and one-time code, and returns a signed token with profile, role, site and, for the
 * password path, package data. Both paths use the same lockout scheme keyed by login identifier
 * plus client IP. Before checking credentials they refuse while a stored block time is still in
 * the future, record each failure, and block for the configured minutes once the counted failures
 * reach the configured maximum. A success clears those failure records, flags portal and app
 * passwords older than any connected organisation's retention days, and saves a fresh token id
 * through the JWT repository. Any exception is caught, logged and returned as an Error response
 * carrying the exception message.
 */
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net.Http;
using System.Web;
using System.Web.Compilation;
using System.Web.UI;
using IncidentReporter.API.Helpers;
using System.Data;
using Newtonsoft.Json;
using Amazon.Util;
using System.Threading.Tasks;
using IncidentReporter.DAL;
using System.Text.RegularExpressions;
using Amazon.Runtime;
using System.Runtime.Remoting.Messaging;

namespace IncidentReporter.API.BLL
{
    public sealed partial class UsersBLL : BaseBLL
    {
        /// <summary>
        /// Password path: returns Fail with an ErrorCode or Message on lockout, bad credentials, a
        /// missing organisation or an invalid invoice, otherwise Success with login details, the
        /// current package and a package entry per organisation of the user.
        /// </summary>
        private async Task<BaseResponse> LoginUsingUid(LoginRequest loginRequest, int organisationId)
        {
            // Starts as Fail so early returns that set only ErrorCode or Message, such as the
            // missing organisation case, still report failure.
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // Convert.ToInt32 turns a missing setting into 0; with a maximum of 0 the very
                // first failed attempt already meets the lock threshold.
                int maxFailedAttempts = Convert.ToInt32(ConfigurationManager.AppSettings["MAX_FAILED_LOGIN_ATTEMPTS"]);
                int lockDurationMinutes = Convert.ToInt32(ConfigurationManager.AppSettings["LOGIN_LOCK_DURATION_MINUTES"]);
                OrganisationRepo organisationRepo = new OrganisationRepo(_conn);
                // Falls back to the raw request address when the helper yields null or empty, so
                // the lockout key still carries an address.
                string ipAddress = ClientIpHelper.GetClientIp(HttpContext.Current.Request);
                if (string.IsNullOrEmpty(ipAddress))
                {
                    ipAddress = HttpContext.Current.Request.UserHostAddress;
                }
                bool isFieldStaffMember = false;
                bool showAllIncidents = false;
                // UserUid takes precedence over Email; trimming makes " abc " and "abc" share one
                // lockout record. With both null the identifier is null.
                string loginIdentifier = loginRequest.UserUid?.Trim() ?? loginRequest.Email?.Trim();
                var failedAttempt = _repo.GetFailedLoginAttempt(loginIdentifier, ipAddress);

                // Only a record with a BlockedUntil still ahead of UTC now stops the login; an
                // elapsed block falls through to the normal credential check.
                if (failedAttempt != null && failedAttempt.BlockedUntil.HasValue)
                {
                    if (failedAttempt.BlockedUntil.Value > DateTime.UtcNow)
                    {
                        response.Status = ResponseStatus.Fail;
                        response.ErrorCode = ErrorCode.OperationBlocked;
                        response.Message = "Your account is temporarily locked due to too many failed login attempts.";
                        // blockedSeconds truncates the remaining time: a block ending 90.7 seconds
                        // from now reports 90.
                        response.Data = new
                        {
                            blockedUntil = failedAttempt.BlockedUntil.Value.ToString("o"),
                            blockedSeconds = (int)(failedAttempt.BlockedUntil.Value - DateTime.UtcNow).TotalSeconds
                        };

                        return response;
                    }
                }

                // A null result covers every mismatch of identifier, password and organisation
                // alike, so the caller gets one generic message either way.
                UserDBO user = _repo.GetUserIDByUserUidAppPassword(loginIdentifier, loginRequest.Password, organisationId);

                if (user == null)
                {
                    // The failure is inserted before counting so the current attempt is included,
                    // with the lock duration passed to the count. Example: maximum 5 and duration
                    // 15 give a block on the fifth counted failure, lasting 15 minutes, reported
                    // as 900 seconds.
                    _repo.InsertFailedLoginAttempt(loginIdentifier, ipAddress);
                    int attemptCount = _repo.CountFailedLoginAttempts(loginIdentifier, ipAddress, lockDurationMinutes);

                    if (attemptCount >= maxFailedAttempts)
                    {
                        DateTime blockedUntil = DateTime.UtcNow.AddMinutes(lockDurationMinutes);
                        _repo.BlockUserLogin(loginIdentifier, ipAddress, blockedUntil);
                        response.Status = ResponseStatus.Fail;
                        response.ErrorCode = ErrorCode.OperationBlocked;
                        response.Message = "Your account is temporarily locked due to too many failed login attempts.";
                        response.Data = new
                        {
                            blockedUntil = DateTime.UtcNow.AddMinutes(lockDurationMinutes).ToString("o"),
                            blockedSeconds = lockDurationMinutes * 60
                        };

                        return response;
                    }

                    response.Status = ResponseStatus.Fail;
                    response.ErrorCode = ErrorCode.InvalidUserNameOrPassword;
                    response.Message = "Invalid username or password.";

                    return response;
                }

                // Failures for this identifier and address are cleared only after a credential
                // match, so each good login resets the counter.
                _repo.DeleteFailedLoginAttempts(loginIdentifier, ipAddress);
                string tokenSalt = AppConfig.Get("JWT_SALT");
                int tokenValidity = 0;

                // Only an explicit false selects TOKEN_VALIDITY; any other value selects
                // TOKEN_VALIDITY_REMEMBER_ME. The chosen number is passed to GenerateToken below.
                if (loginRequest.RememberMe == false)
                {
                    tokenValidity = Convert.ToInt32(ConfigurationManager.AppSettings["TOKEN_VALIDITY"]);
                }
                else
                {
                    tokenValidity = Convert.ToInt32(ConfigurationManager.AppSettings["TOKEN_VALIDITY_REMEMBER_ME"]);
                }

                UserDBO userDetails = _repo.GetUserDetailsById(user.Id);
                var userOrgRoles = _repo.GetOrgRolesByUserId(user.Id.Value);

                // A null organisation record ends the login with InvalidUserOrgId while the status
                // stays Fail; the lookups above it have already run.
                UserDBO organisationID = _repo.GetUserOrganisationId(user.Id);
                var organisations = _repo.GetUserOrganisationsById(user.Id.Value);

                if (organisationID == null)
                {
                    response.ErrorCode = ErrorCode.InvalidUserOrgId;
                    return response;
                }

                // The lookup is given the user's id, and its result is returned as the login's
                // TimeZone.
                string userTimeZone = organisationRepo.GetUserTimeZoneByOrgId(user.Id);

                // Fetch the active invoice of the user's organisation
                InvoicesDBO invoice = _repo.GetActiveInvoice(organisationID.OrganisationId);

                PackagesDBO packageData = new PackagesDBO();
                List<PackagesDBO> packageList = new List<PackagesDBO>();

                // Without an active invoice the latest invoice's package is returned with an empty
                // feature list; with one, both ids must be positive before the package and its
                // features are loaded.
                if (invoice == null)
                {
                    invoice = _repo.GetLatestInvoice(organisationID.OrganisationId);
                    packageData = _repo.GetCurrentPackage(invoice.PackageId);
                    packageData.Features = new List<FeaturesDBO>();
                }
                else
                {
                    if ( organisationID.OrganisationId > 0 && invoice.Id > 0)
                    {
                        packageData = _repo.GetCurrentPackage(invoice.PackageId);
                        packageData.Features = _repo.GetUserPackageFeatures(packageData.Id);
                    }
                    else
                    {
                        // Status stays Fail from the constructor, and the logged exception lets
                        // this case be told apart from real exceptions.
                        response.Message = "Invalid organisation ID or invoice ID.";
                        LogError(new Exception("Invalid organisation ID or invoice ID."), null, "LoginUsingUid");
                        return response;
                    }

                   
                }

                var organisationRepository = new OrganisationRepo(_conn);

                // Fetch all data
                var invoices = _repo.GetLatestInvoices(organisations);
                // ToDictionary throws on a repeated OrganisationId, which the catch block turns
                // into an Error response.
                var invoiceDict = invoices.ToDictionary(x => x.OrganisationId);

                // Distinct package ids from invoices that carry one feed two batched lookups for
                // packages and features instead of one query per organisation.
                var packageIds = invoices.Where(x => x.PackageId.HasValue)
                                         .Select(x => x.PackageId.Value)
                                         .Distinct()
                                         .ToList();

                var packages = _repo.GetPackagesByIds(packageIds);
                var packageDict = packages.ToDictionary(x => x.Id);

                // Get all features in one query
                var features = _repo.GetPackageFeaturesByPackageIds(packageIds);

                // Group the features by PackageId into a dictionary
                Dictionary<int?, List<FeaturesDBO>> featuresDict = features.GroupBy(x => x.PackageId)
                                                    .ToDictionary(x => x.Key, x => x.ToList());

                // Maps organisation id to its highest package id; organisations missing from the
                // result get 0 in the loop below.
                Dictionary<int, int> highestPackageIdDict = new Dictionary<int, int>();

                var highestPackageIdFetchResult = _repo.GetHighestPackageIds(organisations);

                highestPackageIdDict = highestPackageIdFetchResult.ToDictionary(
                        x => x.OrgId,
                        x => x.PackageId
                    );
                // Loop through organisations
                foreach (var orgId in organisations)
                {
                    // Organisations with no latest invoice, or whose package was not returned, are
                    // skipped, so packageList can hold fewer entries than organisations.
                    if (invoiceDict.TryGetValue(orgId, out var invoiceData) &&
                        packageDict.TryGetValue(invoiceData.PackageId.Value, out var packageData1))
                    {
                        // If not found, assign a default value (e.g., 0):
                        int highestPackageId = highestPackageIdDict.TryGetValue(orgId, out var value) ? value : 0;

                        // A package with no features gets an empty list rather than null, so every
                        // entry's Features is set.
                        if (!featuresDict.TryGetValue(packageData1.Id, out var featureList))
                            featureList = new List<FeaturesDBO>();

                        // IsExpired compares EndDate with today's UTC date: an invoice ending
                        // yesterday is expired, one ending today is not.
                        var newPackage = new PackagesDBO
                        {
                            Id = packageData1.Id,
                            PackageName = packageData1.PackageName,
                            PricePerMonthUSD = packageData1.PricePerMonthUSD,
                            PricePerMonthINR = packageData1.PricePerMonthINR,
                            OrgId = orgId,
                            IsExpired = invoiceData.EndDate < DateTime.UtcNow.Date,
                            HighestPackageId = highestPackageId,
                            Features = featureList
                        };

                        packageList.Add(newPackage);
                    }
                }
                // With connected organisations, the current package is marked expired only when
                // none of them has an active invoice; with none, IsExpired keeps its earlier
                // value.
                List<int> connectedOrgs = _repo.GetUserConnectedOrganisationId(user.Id);

                if (connectedOrgs != null && connectedOrgs.Any())
                {
                    var allActiveInvoice = _repo.GetAllActiveInvoice(connectedOrgs);
                    packageData.IsExpired = allActiveInvoice == null || !allActiveInvoice.Any();
                }

                // Overwrites HighestPackageId on the current package with the value for the user's
                // own organisation.
                packageData.HighestPackageId = _repo.GetHighestPackageId(organisationID.OrganisationId);

                isFieldStaffMember = _repo.VerifyWhetherUserIsFieldStaff(user.Id);
                bool resultOfAllIncident = await _repo.GetShowAllIncidentsFlag(user.Id);
                showAllIncidents = resultOfAllIncident;

                bool isOwner = _repo.VerifyWhetherUserIsOwnerOfAnyOrganisation(user.Id);

                List<IncidentSitesDBO> sites = _repo.GetIncidentSiteByUserId(user.Id.Value);


                // Records the portal version and client address in the user's history before the
                // token is built.
                _repo.UpdateUsersHistory(user.Id.Value, loginRequest.PortalVersion, ClientIpHelper.GetClientIp(HttpContext.Current.Request));

                DateTime? passwordLastChangedOn = userDetails.PortalPasswordLastChangedOn;
                DateTime? appPasswordLastChangedOn = userDetails.AppPasswordLastChangedOn;

                bool isPortalPwdExpired = false;
                bool isAppPwdExpired = false;

                // Each connected organisation with positive retention days is checked; once a flag
                // turns true it stays true, and the loop stops when both are true. A null or
                // MinValue change date never expires. Example: retention 90 and a change 95 days
                // ago gives 95 >= 90, expired; 89 days 23 hours truncates to 89, not expired.
                if (connectedOrgs != null && connectedOrgs.Any())
                {
                    foreach (var connectedOrgId in connectedOrgs)
                    {
                        int retentionDays = _repo.GetPwdRetentionDays(connectedOrgId);

                        if (retentionDays > 0)
                        {
                            if (!isPortalPwdExpired && passwordLastChangedOn.HasValue && passwordLastChangedOn.Value != DateTime.MinValue)
                            {
                                isPortalPwdExpired = (DateTime.UtcNow - passwordLastChangedOn.Value).Days >= retentionDays;
                            }
                            if (!isAppPwdExpired && appPasswordLastChangedOn.HasValue && appPasswordLastChangedOn.Value != DateTime.MinValue)
                            {
                                isAppPwdExpired = (DateTime.UtcNow - appPasswordLastChangedOn.Value).Days >= retentionDays;
                            }
                            if (isPortalPwdExpired && isAppPwdExpired)
                            {
                                break;
                            }
                        }
                    }
                }

                // A new GUID is placed in the token as its id and stored by SaveJti for this user,
                // tying the issued token to a saved record.
                string jti = Guid.NewGuid().ToString();
                string token = JWTHelper.GenerateToken(user.Id.Value, tokenValidity, tokenSalt, JsonConvert.SerializeObject(userOrgRoles), jti, true, loginRequest.DeviceType.HasValue);
                var jwtInfo = await _jwtRepo.SaveJti(jti, user.Id.Value);
                // UserUid falls back to the login identifier when the stored value is null, for
                // instance after an email login; OrganisationId echoes the requested organisation.
                response.Data = new BaseResponseData
                {
                    Login = new LoginResponse
                    {
                        UserId = user.Id.Value,
                        Token = token,
                        DisplayName = userDetails.DisplayName,
                        Email = userDetails.Email,
                        UserUid = userDetails.UserUid ?? loginIdentifier,
                        OrganisationId = organisationId,
                        SubDomain = _repo.GetSubDomainByOrganisationId(organisationId),
                        isPortalPwdExpired = isPortalPwdExpired,
                        isAppPwdExpired = isAppPwdExpired,
                        IsFieldStaff = isFieldStaffMember,
                        IsOwner = isOwner,
                        IncidentSites = sites,
                        ShowAllIncidents = showAllIncidents,
                        TimeZone = userTimeZone
                    },
                    Package = packageData,
                    Packages = packageList
                };
                response.Status = ResponseStatus.Success;

            }
            catch (Exception ex)
            {
                // Error, unlike Fail, marks an exception rather than a rejected login; the
                // exception message is passed to the client.
                response.Status = ResponseStatus.Error;
                response.Message = ex.Message;
                LogError(ex, null, "LoginUsingUid");
            }

            return response;

        }

        /// <summary>
        /// Mobile path: validates a one-time code for the country code and number, creates a user
        /// for an unknown number, checks app access, and returns a token without package data.
        /// </summary>
        private async Task<BaseResponse> LoginUsingMobileNumberOTP(LoginRequest loginRequest, int organisationId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                // Leading zeros are stripped before every use, so "0098765" and "98765" share one
                // lockout key, code lookup and user record. With country code "91" the identifier
                // becomes "9198765".
                loginRequest.MobileNumber = loginRequest.MobileNumber.TrimStart('0');
                // The country id is used for the user lookup and for a newly created user below.
                int countryID = _repo.GetCountryIdByCountryCode(loginRequest.CountryCode);
                int maxFailedAttempts = Convert.ToInt32(ConfigurationManager.AppSettings["MAX_FAILED_LOGIN_ATTEMPTS"]);
                int lockDurationMinutes = Convert.ToInt32(ConfigurationManager.AppSettings["LOGIN_LOCK_DURATION_MINUTES"]);
                string loginIdentifier = string.Format("{0}{1}", loginRequest.CountryCode, loginRequest.MobileNumber);
                string ipAddress = ClientIpHelper.GetClientIp(HttpContext.Current.Request);
                if (string.IsNullOrEmpty(ipAddress))
                {
                    ipAddress = HttpContext.Current.Request.UserHostAddress;
                }

                var failedAttempt = _repo.GetFailedLoginAttempt(loginIdentifier, ipAddress);

                if (failedAttempt != null && failedAttempt.BlockedUntil.HasValue)
                {
                    if (failedAttempt.BlockedUntil.Value > DateTime.UtcNow)
                    {
                        response.Status = ResponseStatus.Fail;
                        response.ErrorCode = ErrorCode.OperationBlocked;
                        response.Message = "Your account is temporarily locked due to too many failed login attempts.";
                        response.Data = new
                        {
                            blockedUntil = failedAttempt.BlockedUntil.Value.ToString("o"),
                            blockedSeconds = (int)(failedAttempt.BlockedUntil.Value - DateTime.UtcNow).TotalSeconds
                        };

                        return response;
                    }
                }

                // Check if OTP is valid
                OtpDBO otpDBO = _repo.GetOTPDetails(loginRequest.CountryCode, loginRequest.MobileNumber, loginRequest.OTP);

                // A missing code record counts as a failed attempt under the same lockout rule;
                // the stored block time and the reported blockedUntil are the same value. Below
                // the threshold the reason goes in Data and no ErrorCode is set.
                if (otpDBO == null)
                {
                    _repo.InsertFailedLoginAttempt(loginIdentifier, ipAddress);
                    int attemptCount = _repo.CountFailedLoginAttempts(loginIdentifier, ipAddress, lockDurationMinutes);

                    if (attemptCount >= maxFailedAttempts)
                    {
                        DateTime blockedUntil = DateTime.UtcNow.AddMinutes(lockDurationMinutes);
                        _repo.BlockUserLogin(loginIdentifier, ipAddress, blockedUntil);
                        response.Status = ResponseStatus.Fail;
                        response.ErrorCode = ErrorCode.OperationBlocked;
                        response.Message = "Your account is temporarily locked due to too many failed login attempts.";
                        response.Data = new
                        {
                            blockedUntil = blockedUntil.ToString("o"),
                            blockedSeconds = lockDurationMinutes * 60
                        };

                        return response;
                    }

                    response.Data = new { message = "No record found with given details (or) otp has expired." };
                    return response;
                }

                // An expired code is deactivated and rejected, but it is neither counted as a
                // failure nor clears earlier failures. ExpiryTime is compared against UTC now.
                if (DateTime.UtcNow > otpDBO.ExpiryTime.Value)
                {
                    _repo.DeactivateOTP(otpDBO.Id.Value);
                    response.Data = new { message = "OTP has expired." };
                    return response;
                }

                // Failures are cleared once a matching unexpired code is found, before the user
                // lookup.
                _repo.DeleteFailedLoginAttempts(loginIdentifier, ipAddress);

                // An unknown number in this organisation creates a user with an empty password;
                // InsertUser's return value becomes the id used from here on.
                UserDBO user = _repo.GetUserByMobileNumberOrg(loginRequest.MobileNumber, countryID, organisationId);
                if (user == null)
                {
                    user = new UserDBO
                    {
                        MobileNumber = loginRequest.MobileNumber,
                        CountryId = countryID,
                        CountryCode = loginRequest.CountryCode,
                        Password = string.Empty
                    };

                    // Insert user into DB		
                    user.Id = _repo.InsertUser(user);
                }

                // Denied app access returns Fail with AppAccessDenied before the code is
                // deactivated at the end.
                if (!_repo.CheckUserHasAppAccess(user.Id.Value))
                {
                    response.ErrorCode = ErrorCode.AppAccessDenied;
                    return response;
                }

                bool isFieldStaff = _repo.VerifyWhetherUserIsFieldStaff(user.Id);
                bool responseOfAllIncident = await _repo.GetShowAllIncidentsFlag(user.Id);
                bool showAllIncidents = responseOfAllIncident;

                List<IncidentSitesDBO> sites = _repo.GetIncidentSiteByUserId(user.Id.Value);

                // Only an explicit true runs the device migration, before the user's details are
                // loaded.
                if (loginRequest.IsTelmevo == true)
                {
                    MigrateUserDevicesToTelmevoPlatform(user.Id.Value);
                }

                UserDBO otpLoginUserDetails = _repo.GetOtpLoginUserDetailsById(user.Id);
                // Stores the client address as the user's last app sign-in.
                _repo.UpdateLastSignedApp(user.Id.Value, ClientIpHelper.GetClientIp(HttpContext.Current.Request));

                _repo.GetAppUserOrgId(user.Id);

                DateTime? passwordLastChangedOn = otpLoginUserDetails.PortalPasswordLastChangedOn;
                DateTime? appPasswordLastChangedOn = otpLoginUserDetails.AppPasswordLastChangedOn;

                bool isPortalPwdExpired = false;
                bool isAppPwdExpired = false;

                // Connected organisations come from GetUserOrganisationIds here; the expiry rule
                // matches the password path.
                List<int> connectedOrgIds = _repo.GetUserOrganisationIds(user.Id);

                if (connectedOrgIds != null && connectedOrgIds.Any())
                {
                    foreach (var connectedOrgIdValue in connectedOrgIds)
                    {
                        int retentionDays = _repo.GetPwdRetentionDays(connectedOrgIdValue);

                        if (retentionDays > 0)
                        {
                            if (!isPortalPwdExpired && passwordLastChangedOn.HasValue && passwordLastChangedOn.Value != DateTime.MinValue)
                            {
                                isPortalPwdExpired = (DateTime.UtcNow - passwordLastChangedOn.Value).Days >= retentionDays;
                            }
                            if (!isAppPwdExpired && appPasswordLastChangedOn.HasValue && appPasswordLastChangedOn.Value != DateTime.MinValue)
                            {
                                isAppPwdExpired = (DateTime.UtcNow - appPasswordLastChangedOn.Value).Days >= retentionDays;
                            }
                            if (isPortalPwdExpired && isAppPwdExpired)
                            {
                                break;
                            }
                        }
                    }
                }

                string tokenSalt = AppConfig.Get("JWT_SALT");
                int tokenValidity = 0;
                var userOrgRoles = _repo.GetOrgRolesByUserId(user.Id.Value);
                // Get organisation subdomain

                string subDomain = _repo.GetSubDomainByOrganisationId(organisationId);

                // Only an explicit false issues a token limited by TOKEN_VALIDITY; otherwise a
                // permanent token is issued with no validity period. Both branches store the token
                // id and return the same login fields.
                if (loginRequest.RememberMe == false)
                {
                    tokenValidity = Convert.ToInt32(ConfigurationManager.AppSettings["TOKEN_VALIDITY"]);
                    string jti = Guid.NewGuid().ToString();
                    string token = JWTHelper.GenerateToken(user.Id.Value, tokenValidity, tokenSalt, JsonConvert.SerializeObject(userOrgRoles), jti, false, loginRequest.DeviceType.HasValue);
                    var jwtInfo = await _jwtRepo.SaveJti(jti, user.Id.Value);

                    response.Data = new BaseResponseData
                    {
                        Login = new LoginResponse
                        {
                            UserId = user.Id.Value,
                            Token = token,
                            OrganisationId = organisationId,
                            SubDomain = subDomain,
                            IsFieldStaff = isFieldStaff,
                            IncidentSites = sites,
                            isPortalPwdExpired = isPortalPwdExpired,
                            isAppPwdExpired = isAppPwdExpired,
                            ShowAllIncidents = showAllIncidents
                        }
                    };

                }
                else
                {
                    string jti = Guid.NewGuid().ToString();
                    string token = JWTHelper.GeneratePermanentToken(user.Id.Value, tokenSalt, JsonConvert.SerializeObject(userOrgRoles), jti, loginRequest.DeviceType.HasValue);
                    var jwtInfo = await _jwtRepo.SaveJti(jti, user.Id.Value);

                    response.Data = new BaseResponseData
                    {
                        Login = new LoginResponse
                        {
                            UserId = user.Id.Value,
                            Token = token,
                            OrganisationId = organisationId,
                            SubDomain = subDomain,
                            IsFieldStaff = isFieldStaff,
                            IncidentSites = sites,
                            isPortalPwdExpired = isPortalPwdExpired,
                            isAppPwdExpired = isAppPwdExpired,
                            ShowAllIncidents = showAllIncidents
                        }
                    };
                }


                response.Status = ResponseStatus.Success;
                // The code is deactivated only after a successful login, so it stays single use;
                // if this call throws, the catch replaces Success with Error.
                _repo.DeactivateOTP(otpDBO.Id.Value);
            }
            catch (Exception ex)
            {
                // As in the password path, exceptions become an Error response with the message
                // passed through and the method name logged.
                response.Status = ResponseStatus.Error;
                response.Message = ex.Message;
                LogError(ex, null, "LoginUsingMobileNumberOTP");
            }
            return response;

        }
    }
}

/*
 * Signs users in and returns a JWT: dashboard users by email and password, and portal or app users
 * by email and password or by mobile number and OTP. The public entry points only check that the
 * required fields are filled and then hand off to a routine for that login type. Each routine
 * starts from a Fail response, fills in data only on success, and turns any exception into a
 * generic Error response after logging it. A successful login saves the token's jti through
 * _jwtRepo. Token lifetime comes from TOKEN_VALIDITY, or from TOKEN_VALIDITY_REMEMBER_ME when the
 * user asks to stay signed in. Portal password login also locks out repeated failures per email
 * and IP, and adds package, invoice and password-expiry details to the response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using NLog;

namespace IncidentReporter.API.BLL
{
    public sealed partial class UsersBLL : BaseBLL
    {
        /// <summary>
        /// Returns the delegate's response as it is. A missing or whitespace-only email or password
        /// gives a Fail with a message and no error code, and a null RememberMe counts as false.
        /// </summary>
        public async Task<BaseResponse> DashBoardLogin(LoginRequest loginRequest)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                if (!string.IsNullOrWhiteSpace(loginRequest.Email) && !string.IsNullOrWhiteSpace(loginRequest.Password))
                    return await DashBoardLoginUsingPassword(loginRequest.Email, loginRequest.Password, loginRequest.RememberMe ?? false);
                else
                    response.Message = "Required params missing.";
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex);
            }

            return response;
        }
        /// <summary>
        /// Password login wins: when email and password are both present, the OTP fields are
        /// ignored. Otherwise CountryCode, MobileNumber and OTP must all be non-blank before
        /// LoginUsingOTP is tried.
        /// </summary>
        public async Task<BaseResponse> Login(LoginRequest loginRequest)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                if (!string.IsNullOrWhiteSpace(loginRequest.Email) && !string.IsNullOrWhiteSpace(loginRequest.Password))
                    return await LoginUsingPassword(loginRequest);
                else if (!string.IsNullOrWhiteSpace(loginRequest.CountryCode) && !string.IsNullOrWhiteSpace(loginRequest.MobileNumber) && !string.IsNullOrWhiteSpace(loginRequest.OTP))
                    return await LoginUsingOTP(loginRequest);
                else
                    response.Message = "Required params missing.";
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex);
            }

            return response;
        }
        /// <summary>
        /// Unknown credentials return Fail with InvalidLogin and no message. This path keeps no
        /// failed-attempt count, unlike LoginUsingPassword.
        /// </summary>
        public async Task<BaseResponse> DashBoardLoginUsingPassword(string email, string password, bool rememberMe = false)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var dashboardUser = _repo.GetDashBoardUserFromEmailPswd(email, password);
                if (dashboardUser == null)
                {
                    response.ErrorCode = ErrorCode.InvalidLogin;
                    return response;
                }
                var tokenSalt = AppConfig.Get("JWT_SALT");
                var tokenValidity = 0;
                // Convert.ToInt32 turns a missing setting (null) into 0, and a non-numeric setting
                // throws, which the catch reports as Error.
                if (!rememberMe)
                {
                    tokenValidity = Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["TOKEN_VALIDITY"]);
                }
                else
                {
                    tokenValidity = Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["TOKEN_VALIDITY_REMEMBER_ME"]);
                }
                // The user's organisation roles go into the token as a JSON string. The two
                // trailing flags are false here, while portal login passes true and whether
                // DeviceType is set.
                var userOrgRoles = _repo.GetOrgRolesByUserId(dashboardUser.UserId);
                var jti = Guid.NewGuid().ToString();
                var token = JWTHelper.GenerateToken(dashboardUser.UserId, tokenValidity, tokenSalt,
                                                      JsonConvert.SerializeObject(userOrgRoles), jti, false, false);
                // The jti is saved only after the token exists. If saving fails, the token is
                // never returned and the caller gets Error.
                await _jwtRepo.SaveJti(jti, dashboardUser.UserId);
                response.Data = new BaseResponseData()
                {
                    DashboardLogin = new DashBoardLoginResponse()
                    {
                        UserId = dashboardUser.UserId,
                        Token = token,
                        Name = dashboardUser.Name,
                        Email = email,

                    }
                };

                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex);
            }
            return response;
        }
        /// <summary>
        /// Works in this order: lockout check, credential check with failure counting,
        /// portal-access check, organisation, invoice and package lookup, password-expiry check,
        /// then token issue. An early exit at any step returns Fail with its own error code.
        /// </summary>
        private async Task<BaseResponse> LoginUsingPassword(LoginRequest loginRequest)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                // Both settings are read on every call. A missing MAX_FAILED_LOGIN_ATTEMPTS
                // converts to 0, so any failed attempt would lock the account, since attempts >= 0
                // always holds.
                var maxFailedLoginAttempts = Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["MAX_FAILED_LOGIN_ATTEMPTS"]);
                var loginLockDurationMinutes = Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["LOGIN_LOCK_DURATION_MINUTES"]);
                var orgRepo1 = new IncidentReporter.DAL.Repositories.OrganisationRepo(_conn);
                // Lockout records are keyed by the email and IP pair. If the helper yields
                // nothing, the request's UserHostAddress is used instead.
                var ipAddress = ClientIpHelper.GetClientIp(HttpContext.Current.Request);
                if (string.IsNullOrEmpty(ipAddress))
                {
                    ipAddress = HttpContext.Current.Request.UserHostAddress;
                }
                bool isFieldStaffMember = false;
                var showAllIncidents = false;
                var failedLoginAttempt = _repo.GetFailedLoginAttempt(loginRequest.Email, ipAddress);
                // A BlockedUntil in the past does not block, and the attempt goes on to the
                // credential check. The remaining seconds are truncated, so 90.7 seconds left
                // reports 90.
                if (failedLoginAttempt != null && failedLoginAttempt.BlockedUntil.HasValue && failedLoginAttempt.BlockedUntil.Value > DateTime.UtcNow)
                {
                    response.Status = ResponseStatus.Fail;
                    response.ErrorCode = ErrorCode.AccountTempLocked;
                    response.Message = "Your account is temporarily locked due to too many failed login attempts.";
                    response.Data = new { blockedUntil = failedLoginAttempt.BlockedUntil.Value.ToString("o"), blockedRemainingSeconds = (int)(failedLoginAttempt.BlockedUntil.Value - DateTime.UtcNow).TotalSeconds };
                    return response;
                }

                var user = _repo.GetUserIDByEmailPassword(loginRequest.Email, loginRequest.Password);
                // The failed attempt is inserted before counting, so the count includes the
                // current one. With a maximum of 5, the fifth counted failure locks the account.
                // With a 15-minute duration, that gives blockedRemainingSeconds of 900.
                if (user == null)
                {
                    _repo.InsertFailedLoginAttempt(loginRequest.Email, ipAddress);
                    var attempts = _repo.CountFailedLoginAttempts(loginRequest.Email, ipAddress, loginLockDurationMinutes);
                    if (attempts >= maxFailedLoginAttempts)
                    {
                        var blockedUntil = DateTime.UtcNow.AddMinutes(loginLockDurationMinutes);
                        _repo.BlockUserLogin(loginRequest.Email, ipAddress, blockedUntil);
                        response.Status = ResponseStatus.Fail;
                        response.ErrorCode = ErrorCode.AccountTempLocked;
                        response.Message = "Your account is temporarily locked due to too many failed login attempts.";
                        // The reported blockedUntil comes from a fresh UtcNow call, not from the
                        // value passed to BlockUserLogin.
                        response.Data = new { blockedUntil = DateTime.UtcNow.AddMinutes(loginLockDurationMinutes).ToString("o"), blockedRemainingSeconds = loginLockDurationMinutes * 60 };
                    }
                    else
                    {
                        response.Status = ResponseStatus.Fail;
                        response.ErrorCode = ErrorCode.InvalidLogin;
                        response.Message = "Invalid username or password.";
                    }
                    return response;
                }
                // Correct credentials clear the failure history for this email and IP even when
                // the user then turns out to lack portal access.
                _repo.DeleteFailedLoginAttempts(loginRequest.Email, ipAddress);
                if (_repo.CheckUserHasPortalAccess(user.Id.Value))
                {
                    var tokenSalt = AppConfig.Get("JWT_SALT");
                    var tokenValidity = 0;
                    // A null RememberMe is not equal to false, so it falls to the remember-me
                    // validity here. DashBoardLogin instead maps null to false.
                    if (loginRequest.RememberMe == false)
                    {
                        tokenValidity = Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["TOKEN_VALIDITY"]);
                    }
                    else
                    {
                        tokenValidity = Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["TOKEN_VALIDITY_REMEMBER_ME"]);
                    }

                    var userDetails = _repo.GetUserDetailsById(user.Id);
                    var userOrgRoles = _repo.GetOrgRolesByUserId(user.Id.Value);
                    var userOrgId = _repo.GetUserOrganisationId(user.Id);
                    var org = _repo.GetUserOrganisationsById(user.Id.Value);

                    // The user must belong to an organisation. The detail and role lookups above
                    // have already run by this point.
                    if (userOrgId == null)
                    {
                        response.ErrorCode = ErrorCode.UserNotAssociatedWithAnyOrganisation;
                        return response;
                    }
                    var userTimeZone = orgRepo1.GetUserTimeZoneByOrgId(user.Id);
                    var invoice = _repo.GetActiveInvoice(userOrgId.OrganisationId);

                    PackagesDBO packageData = new PackagesDBO();
                    List<PackagesDBO> packageList = new List<PackagesDBO>();

                    // With no active invoice, the latest invoice's package is reported with an
                    // empty feature list. Features are loaded only for an active invoice whose id
                    // and organisation id are both positive.
                    if (invoice == null)
                    {
                        invoice = _repo.GetLatestInvoice(userOrgId.OrganisationId);
                        packageData = _repo.GetCurrentPackage(invoice.PackageId);
                        packageData.Features = new List<FeaturesDBO>();
                    }
                    else if (userOrgId != null &&
                     userOrgId.OrganisationId > 0 &&
                     invoice != null && invoice.Id > 0)
                    {
                        packageData = _repo.GetCurrentPackage(invoice.PackageId);
                        packageData.Features = _repo.GetUserPackageFeatures(packageData.Id);
                    }
                    else
                    {
                        // An active invoice with a non-positive id, or an organisation id of zero
                        // or less, ends in Fail with this message and a logged error.
                        response.Message = "Invalid organisation ID or invoice ID.";
                        LogError(new Exception("Invalid organisation ID or invoice ID."));
                        return response;
                    }

                    var orgRepo = new OrganisationRepo(_conn);
                    // Fetches the latest invoice for every organisation in one batch. ToDictionary
                    // throws on a repeated OrganisationId, which ends in the Error response.
                    var invoices = _repo.GetLatestInvoices(org);
                    var invoiceMap = invoices.ToDictionary(x => x.OrganisationId);

                    // Invoices without a package are skipped, and repeated package ids are loaded
                    // once.
                    var packageIds = invoiceMap.Values
                        .Where(x => x.PackageId != null)
                        .Select(x => x.PackageId.Value)
                        .Distinct()
                        .ToList();

                    var packagesDict = _repo.GetPackagesByIds(packageIds)
                        .ToDictionary(x => x.Id);

                    var featuresByPackage = _repo.GetPackageFeaturesByPackageIds(packageIds)
                        .GroupBy(x => x.PackageId)
                        .ToDictionary(x => x.Key, x => x.ToList());

                    var highestMap = _repo.GetHighestPackageIds(org)
                        .ToDictionary(x => x.OrgId, x => x.PackageId);


                    // Organisations without an invoice, or whose package was not found, are left
                    // out, so packageList can be shorter than org. A missing highest package
                    // becomes 0, and missing features become an empty list. An invoice ending
                    // today is not yet expired, because EndDate is compared with today's UTC date.
                    foreach (var orgId in org)
                    {
                        if (invoiceMap.TryGetValue(orgId, out var inv) &&
                            packagesDict.TryGetValue(inv.PackageId.Value, out var pkg))
                        {
                            var highestPackageId = highestMap.TryGetValue(orgId, out var h) ? h : 0;

                            if (!featuresByPackage.TryGetValue(pkg.Id, out var features))
                                features = new List<FeaturesDBO>();

                            packageList.Add(new PackagesDBO
                            {
                                Id = pkg.Id,
                                PackageName = pkg.PackageName,
                                PricePerMonthUSD = pkg.PricePerMonthUSD,
                                PricePerMonthINR = pkg.PricePerMonthINR,
                                OrgId = orgId,
                                IsExpired = inv.EndDate < DateTime.UtcNow.Date,
                                HighestPackageId = highestPackageId,
                                Features = features
                            });
                        }
                    }

                    var connectedOrgs = _repo.GetUserConnectedOrganisationId(user.Id);
                    // With connected organisations, the main package is marked expired only when
                    // none of them has an active invoice. Without any, IsExpired keeps its earlier
                    // value.
                    if (connectedOrgs != null && connectedOrgs.Any())
                    {

                        var connectedInvoice = _repo.GetAllActiveInvoice(connectedOrgs);
                        packageData.IsExpired = (connectedInvoice != null && connectedInvoice.Any()) ? false : true;
                    }



                    // Set after the per-organisation list and taken from the user's own
                    // organisation only.
                    packageData.HighestPackageId = _repo.GetHighestPackageId(userOrgId.OrganisationId);

                    isFieldStaffMember = _repo.VerifyWhetherUserIsFieldStaff(user.Id);
                    showAllIncidents = await _repo.GetShowAllIncidentsFlag(user.Id);
                    var isOwner = _repo.VerifyWhetherUserIsOwnerOfAnyOrganisation(user.Id);
                    var sites = _repo.GetIncidentSiteByUserId(user.Id.Value);
                    // History gets the helper's IP directly, without the UserHostAddress fallback
                    // that the lockout used.
                    _repo.UpdateUsersHistory(user.Id.Value, loginRequest.PortalVersion, ClientIpHelper.GetClientIp(HttpContext.Current.Request));
                    DateTime? dtPP = (DateTime?)userDetails.PortalPasswordLastChangedOn;
                    DateTime? dtAP = (DateTime?)userDetails.AppPasswordLastChangedOn;
                    bool isPortalPwdExpired = false;
                    bool isAppPwdExpired = false;

                    // A password counts as expired once any connected organisation with a positive
                    // retention period says so. A flag already set is not re-checked, so later
                    // organisations cannot clear it. Whole elapsed days are compared: a change
                    // made 30 days and 5 hours ago has Days 30, which is expired at 30 days but
                    // not at 31. A null or MinValue change date never expires. The loop stops
                    // early once both flags are set.
                    if (connectedOrgs != null && connectedOrgs.Any())
                    {
                        foreach (var org1 in connectedOrgs)
                        {
                            var days = _repo.GetPwdRetentionDays(org1);
                            if (days > 0)
                            {
                                if (isPortalPwdExpired == false && dtPP.HasValue && dtPP.Value != DateTime.MinValue)
                                {
                                    var passwordAge = DateTime.UtcNow - dtPP.Value;
                                    isPortalPwdExpired = passwordAge.Days >= days;
                                }
                                if (isAppPwdExpired == false && dtAP.HasValue && dtAP.Value != DateTime.MinValue)
                                {
                                    var passwordAge = DateTime.UtcNow - dtAP.Value;
                                    isAppPwdExpired = passwordAge.Days >= days;
                                }
                                if (isPortalPwdExpired && isAppPwdExpired)
                                {
                                    break;
                                }
                            }
                        }
                    }

                    var jti = Guid.NewGuid().ToString();
                    // The role JSON is embedded as in dashboard login. The last argument is true
                    // when the request named a device type.
                    var token = JWTHelper.GenerateToken(user.Id.Value, tokenValidity, tokenSalt,
                                                       JsonConvert.SerializeObject(userOrgRoles), jti, true, loginRequest.DeviceType.HasValue);
                    // The jti is stored before the response is built, so a storage failure returns
                    // Error instead of a token.
                    await _jwtRepo.SaveJti(jti, user.Id.Value);
                    response.Data = new BaseResponseData()
                    {
                        Login = new LoginResponse()
                        {
                            UserId = user.Id,
                            Token = token,
                            DisplayName = userDetails.DisplayName,
                            Email = loginRequest.Email,
                            OrganisationId = userOrgId.OrganisationId,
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
                else
                {
                    // Valid credentials without portal access return Fail with no token and no
                    // message.
                    response.ErrorCode = ErrorCode.NoPortalAccess;
                }
            }
            catch (Exception ex)
            {
                // Any exception, including conversion errors or a null Id reaching .Value, lands
                // here. The details are logged, and the caller sees only a generic message.
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex);
            }

            return response;
        }
    }

}

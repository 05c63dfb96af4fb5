/*
 * Handles three parts of user management: saving per-module notification preferences, moving a
 * user's push devices to the TELMEVO platform application, and logging in with reCAPTCHA checks.
 * SaveNotificationPreferences keeps only the modules the user can reach, then upserts them in one
 * batch. UserLogin picks UID/password or mobile OTP login and fixes the organisation, either from
 * the request subdomain or by looking up the identifier. It then passes control to LoginUsingUid
 * or LoginUsingMobileNumberOTP. The captcha check goes through VerifyRecaptchaToken, which asks
 * Google's verify service and then applies IsRecaptchaResponseValid's score and action rules.
 */
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using System.IO.Compression;
using System.Net;
using NLog;
using System.Security.Cryptography;

namespace IncidentReporter.API.BLL
{
    public sealed partial class UsersBLL : BaseBLL
    {
        /// <summary>
        /// Keeps only entries for modules the user can reach. It returns Success with Data true
        /// even when no entry matched and nothing was written. A null or empty list returns Fail
        /// with a message, and any exception returns Error.
        /// </summary>
        public async Task<BaseResponse> SaveNotificationPreferences(int userId, int orgId, List<ModuleNotificationPreferenceDto> request)
        {
            // Starts as Fail so the early validation return reports failure without setting
            // Status.
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                if (request == null || !request.Any())
                {
                    response.Message = "Preferences payload cannot be empty.";
                    return response;
                }

                // ResolveToPortalModules combines both module lists from this repo to decide which
                // requested module IDs are kept.
                var alratecRepo = new TaltetorRepo(_conn);

                var accessibleModules = await alratecRepo.GetUserAccessibleModulesAsync(orgId, userId, null);
                var dvModules = await alratecRepo.GetAllModulesAsync();
                // Keys of this map are the MIMETO module IDs the user may reach; only its keys are
                // used below.
                var mimetoToPortalMap = ResolveToPortalModules(accessibleModules, dvModules);

                var rows = new List<NotificationPreferenceDBO>();
                // Entries for unreachable modules are dropped without notice, so a request for
                // modules 3 and 9 where only 3 is reachable builds one row.
                foreach (var p in request)
                {
                    if (mimetoToPortalMap.ContainsKey(p.MimetoModuleId))
                    {
                        // CreatedBy and ModifiedBy come from the current session's user, which
                        // need not be the userId whose preferences are saved.
                        rows.Add(new NotificationPreferenceDBO
                        {
                            UserId = userId,
                            OrgId = orgId,
                            MimetoModuleId = p.MimetoModuleId,
                            IsNotificationAllowed = p.IsNotificationAllowed,
                            CreatedBy = _currentUserDetails.CurentUserId,
                            ModifiedBy = _currentUserDetails.CurentUserId
                        });
                    }
                }

                // Skips the database call when filtering left nothing, yet the method still
                // reports success below.
                if (rows.Any())
                {
                    await _repo.UpsertUserNotificationPreferencesAsync(rows);
                }

                response.Data = true;
                response.Message = "Preferences saved successfully.";
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                // The exception detail goes only to the log; the caller gets the generic message.
                base.LogError(ex);
            }
            return response;
        }

        /// <summary>
        /// Re-homes all of <paramref name="userId"/>'s push-notification device endpoints to the
        /// TELMEVO-specific platform application, and subscribes them to the TELMEVO SNS topic. Idempotent - only processes rows
        /// whose IsTelmevo flag isn't already set.
        /// </summary>
        private void MigrateUserDevicesToTelmevoPlatform(int userId)
        {
            try
            {
                var userDeviceRepo = new UserDeviceRepo(_conn);
                List<UserDeviceDBO> userDevices = userDeviceRepo.GetUserDeviceDetails(userId);
                var channel = AppConfig.Get("SNS_CHANNEL");
                // The topic config key is built from the upper-cased channel, e.g. channel "prod"
                // reads SNS_TOPIC_ARN_TELMEVO_PROD. A missing SNS_CHANNEL throws here and is caught
                // by the outer handler, so no device is processed.
                var topicArn = AppConfig.Get($"SNS_TOPIC_ARN_TELMEVO_{channel.ToUpper()}");

                foreach (var device in userDevices)
                {
                    // Only devices whose flag is exactly true are skipped, so a rerun touches only
                    // devices not yet moved.
                    if (device.IsTelmevo == true)
                    {
                        continue;
                    }
                    try
                    {
                        // The old endpoint is removed before a new one is registered under the
                        // TELMEVO platform application, so each device has one live endpoint.
                        AmazonSnsHelper.TryDeleteFromAmazonSNS(device.EndPoint);

                        // Any device type other than Android is given the iOS platform application
                        // ARN.
                        var telmevoPlatformAppArn = device.DeviceType.Equals(DeviceType.Android)
                            ? AppConfig.Get("ANDROID_APP_ARN_TELMEVO")
                            : AppConfig.Get("IOS_APP_ARN_TELMEVO");

                        // The result supplies the new endpoint and subscription ARNs, plus an
                        // Outcome that is logged after the update.
                        var result = AmazonSnsHelper.RegisterOrHealEndpoint(
                            device.DeviceId,
                            telmevoPlatformAppArn,
                            topicArn,
                            userId);

                        // The new endpoint, topic, subscription and channel are saved together
                        // with IsTelmevo, so a device is marked migrated only once registration has
                        // succeeded.
                        device.EndPoint = result.EndpointArn;
                        device.TopicArn = topicArn;
                        device.SubscriptionArn = result.SubscriptionArn;
                        device.DeploymentChannel = channel.ToUpper();
                        device.IsTelmevo = true;

                        userDeviceRepo.UpdateUserDeviceEndPointById(device);

                        var msg = $"Device {device.Id} moved to the TELMEVO platform application. Outcome : {result.Outcome}";
                        LogInfo(msg);
                    }
                    catch (SnsRegistrationException snsEx)
                    {
                        // A transient migration failure is acceptable; non-fatal.
                        LogError(snsEx);
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures outside the per-device loop, such as reading devices or config, are
                // logged and end the migration without being rethrown.
                LogError(ex);
            }
        }

        /// <summary>
        /// Works out the login mode, fixes the organisation ID and applies the captcha check. It
        /// then returns whatever LoginUsingUid or LoginUsingMobileNumberOTP produces.
        /// </summary>
        public async Task<BaseResponse> UserLogin(LoginRequest loginRequest)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // UID login wins when both UID and password are non-blank. Mobile OTP needs
                // country code, number and OTP all non-blank and is considered only otherwise, so
                // a UID with a blank password plus full mobile fields goes the OTP way.
                bool isUidLogin = !string.IsNullOrWhiteSpace(loginRequest.UserUid) && !string.IsNullOrWhiteSpace(loginRequest.Password);
                bool isMobileOtpLogin = !isUidLogin
                    && !string.IsNullOrWhiteSpace(loginRequest.CountryCode)
                    && !string.IsNullOrWhiteSpace(loginRequest.MobileNumber)
                    && !string.IsNullOrWhiteSpace(loginRequest.OTP);

                if (!isUidLogin && !isMobileOtpLogin)
                {
                    response.Message = "Required params missing.";
                    return response;
                }

                var currentSubDomain = Utils.GetSubdomainFromRequest();
                int organisationId;

                // Subdomain-first: an explicit org subdomain pins the user to that org.
                if (!string.IsNullOrEmpty(currentSubDomain))
                {
                    // A null or non-positive ID means the subdomain matched no organisation, and
                    // login stops with Error.
                    int? otpOrgId = this._repo.GetOrganisationIdBySubdomain(currentSubDomain);
                    if (!otpOrgId.HasValue || otpOrgId <= 0)
                    {
                        response.Status = ResponseStatus.Error;
                        response.Message = "Organisation Not found for given Subdomain";
                        return response;
                    }
                    organisationId = otpOrgId.Value;

                    // On its subdomain the organisation's settings say whether the captcha is
                    // checked, for an app client (DeviceType sent) or for the portal.
                    var additionalSettings = new OrganisationRepo(_conn).GetAdditionalSettings(organisationId);
                    // The ternary picks the app or portal flag. Missing settings or a null flag
                    // give null, which is not equal to true, so the captcha is skipped.
                    if ((loginRequest.DeviceType.HasValue ? additionalSettings?.IsCaptchaRequiredForApp : additionalSettings?.IsCaptchaRequiredForPortal) == true)
                    {
                        var subdomainRecaptchaResponse = await VerifyRecaptchaToken(loginRequest);
                        if (subdomainRecaptchaResponse != null)
                        {
                            return subdomainRecaptchaResponse;
                        }
                    }
                }
                else
                {
                    // Without a subdomain the captcha is always checked. A null result means the
                    // check passed, and any non-null response is returned to the caller as is.
                    var recaptchaResponse = await VerifyRecaptchaToken(loginRequest);
                    if (recaptchaResponse != null)
                    {
                        return recaptchaResponse;
                    }

                    // No subdomain - fall back to discovering the org by identifier.
                    var activeOrgIds = isUidLogin
                        ? this._repo.GetActiveOrganisationIdsByUserUid(loginRequest.UserUid.Trim())
                        : this._repo.GetActiveOrganisationIdsByMobileNumber(
                            loginRequest.MobileNumber.TrimStart('0'),
                            this._repo.GetCountryIdByCountryCode(loginRequest.CountryCode));
                    // Several active organisations can't be told apart without a subdomain, so the
                    // caller gets a dedicated error code asking them to use their organisation's
                    // address.
                    if (activeOrgIds.Count > 1)
                    {
                        response.Status = ResponseStatus.Fail;
                        response.ErrorCode = ErrorCode.MultiOrganisationAccount;
                        response.Message = "This account belongs to more than one organisation. Sign in from your organisation's address.";
                        return response;
                    }
                    // An empty result fails at once only for OTP login. A UID login goes on with
                    // organisation ID 0 and leaves the outcome to LoginUsingUid.
                    if (activeOrgIds.Count == 0 && isMobileOtpLogin)
                    {
                        response.ErrorCode = ErrorCode.UserNotFoundOrNotActive;
                        return response;
                    }
                    organisationId = activeOrgIds.Count == 1 ? activeOrgIds[0] : 0;
                }

                if (isUidLogin)
                {
                    return await LoginUsingUid(loginRequest, organisationId);
                }

                return await LoginUsingMobileNumberOTP(loginRequest, organisationId);
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                // The exception's own message is placed in the response returned to the caller.
                response.Message = ex.Message;
                LogError(ex);
            }
            return response;
        }

        /// <summary>
        /// Returns null when the token passes. Every failure returns the prepared Fail response
        /// with CaptchaVerificationFailed and HTTP 400, so callers only test for non-null.
        /// </summary>
        private async Task<BaseResponse> VerifyRecaptchaToken(LoginRequest loginRequest)
        {
            // Built up front so each failure path below returns this same object, changing only
            // Message or Data where needed.
            var response = new BaseResponse(ResponseStatus.Fail)
            {
                ErrorCode = ErrorCode.CaptchaVerificationFailed,
                Message = "Captcha verification failed.",
                HttpStatusCode = 400
            };

            if (loginRequest == null || string.IsNullOrWhiteSpace(loginRequest.CaptchaToken))
            {
                // The missing-token case keeps the generic Message and adds the detail in Data.
                response.Data = new ResponseMessage<string>("Captcha token is required.");

                return response;
            }

            var secretKey = AppConfig.Get("GOOGLE_RECAPTCHA_SECRET_KEY");
            if (string.IsNullOrWhiteSpace(secretKey))
            {
                LogError(new Exception("GOOGLE_RECAPTCHA_SECRET_KEY is not configured."));
                response.Message = "GOOGLE_RECAPTCHA_SECRET_KEY is not configured.";

                return response;
            }

            RecaptchaVerificationResponse verificationResponse;
            try
            {
                // Posts the secret and token as form fields to Google's verify endpoint and
                // deserializes its JSON reply.
                using (var client = new HttpClient())
                {
                    var formData = new Dictionary<string, string>
                    {
                        { "secret", secretKey },
                        { "response", loginRequest.CaptchaToken }
                    };

                    using (var content = new FormUrlEncodedContent(formData))
                    using (var httpResponse =
                           await client.PostAsync("https://www.google.com/recaptcha/api/siteverify", content)
                               .ConfigureAwait(false))
                    {
                        // A non-success status ends here; network and deserialization errors reach
                        // the catch below. Neither path throws to the caller.
                        if (!httpResponse.IsSuccessStatusCode)
                        {
                            LogError(new Exception($"Google reCAPTCHA verification failed with status code: {httpResponse.StatusCode}"));
                            return response;
                        }

                        LogError(new Exception("reCAPTCHA: HTTP response received"));
                        var responseContent = await httpResponse.Content.ReadAsStringAsync().ConfigureAwait(false);
                        LogError(new Exception("reCAPTCHA: Response content received: " + responseContent));

                        // Deserializing can yield null, which IsRecaptchaResponseValid treats as a
                        // failed check.
                        verificationResponse =
                            JsonConvert.DeserializeObject<RecaptchaVerificationResponse>(responseContent);
                    }
                }
            }
            catch (Exception ex)
            {
                LogError(ex);

                return response;
            }

            if (IsRecaptchaResponseValid(verificationResponse))
            {
                return null;
            }

            return response;
        }

        /// <summary>
        /// Passes only if Google reported success and a score is present and at least the minimum.
        /// When an expected action is configured, the action must also match, ignoring case. A
        /// success without a score fails.
        /// </summary>
        private bool IsRecaptchaResponseValid(RecaptchaVerificationResponse verificationResponse)
        {
            if (verificationResponse == null || !verificationResponse.Success)
            {
                return false;
            }

            // The 0.5 default is replaced by a configured value parsed with invariant culture, so
            // "0.7" raises the bar while an unparseable value such as "abc" leaves 0.5.
            var minimumScore = 0.5m;
            var configuredMinimumScore = AppConfig.Get("GOOGLE_RECAPTCHA_MINIMUM_SCORE");
            if (!string.IsNullOrWhiteSpace(configuredMinimumScore) &&
                decimal.TryParse(configuredMinimumScore, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsedScore))
            {
                minimumScore = parsedScore;
            }

            // reCAPTCHA scores run from 0.0 to 1.0; with the default threshold a score of 0.5
            // passes and 0.49 fails.
            if (!verificationResponse.Score.HasValue || verificationResponse.Score.Value < minimumScore)
            {
                return false;
            }

            // An empty or unset expected action skips the action comparison entirely.
            var expectedAction = AppConfig.Get("GOOGLE_RECAPTCHA_EXPECTED_ACTION");
            if (!string.IsNullOrWhiteSpace(expectedAction) &&
                !string.Equals(verificationResponse.Action, expectedAction, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return true;
        }
    }
}

/*
 * Serves user account operations that turn repository data into BaseResponse objects. These cover
 * listing a user's incident sites with parsed shapes, storing a profile picture, reading
 * per-organisation JSON resource files kept inside a configured folder, and queuing a demo
 * request. Most of the code is password recovery. ResetPassword and AdminPortalResetPassword
 * generate a new password at once. In the token flow, ForgotPassword stores a time-limited token
 * and queues a link, GetOrganisationInfoByTokenAsync gives the reset page the organisation's
 * password and captcha rules, and ResetPasswordWithToken applies the new password. Every method
 * turns exceptions into an Error status, and those with a finally block close the shared _conn.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.API.Models;
using IncidentReporter.API.Helpers;
using Newtonsoft.Json;

namespace IncidentReporter.API.BLL
{
    public sealed partial class UsersBLL : BaseBLL
    {
        /// <summary>
        /// Returns the user's incident sites for the organisation with their location text replaced
        /// by parsed shapes. CenterText becomes a point in Center and GeoFenceText a polygon in
        /// GeoFence, and each text field is set to null after parsing, so the response carries only
        /// the parsed form.
        /// </summary>
        public async Task<BaseResponse> GetUserIncidentSites(int userId, int orgId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var sitesList = await _repo.GetIncidentSiteByUserIdOrgId(userId, orgId);
                foreach (var site in sitesList)
                {
                    if (!string.IsNullOrWhiteSpace(site.CenterText))
                    {
                        site.Center = Utils.ConvertTextToPoint(site.CenterText);
                        site.CenterText = null;
                    }
                    if (!string.IsNullOrWhiteSpace(site.GeoFenceText))
                    {
                        site.GeoFence = Utils.ConvertTextToPolygon(site.GeoFenceText);
                        site.GeoFenceText = null;
                    }
                }

                // Success only needs a non-null list, so an empty list still returns Success with
                // empty Data.
                if (sitesList != null)
                {
                    response.Status = ResponseStatus.Success;
                    response.Data = new BaseResponseData<List<IncidentSitesDBO>>(sitesList);
                }
            }
            catch (Exception ex)
            {

                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                this.LogError(ex, callerName: "GetUserIncidentSites");
            }
            return response;
        }

        /// <summary>
        /// Saves the uploaded picture into the USERS_ATTACHMENTS_FOLDER folder and records the
        /// returned path as the user's Photo. A blank path stops with Fail before the database is
        /// touched. If the update changes no rows, the status stays Fail with no message. Only a
        /// successful update returns the partial UserDBO holding Id and Photo.
        /// </summary>
        public BaseResponse UpdatePicture(int userId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                //save picture
                string picturePath = AttachmentsHelper.SaveAttachment(ConfigurationManager.AppSettings["USERS_ATTACHMENTS_FOLDER"]);
                if (string.IsNullOrWhiteSpace(picturePath))
                {
                    response.Message = "Some error occurred while saving attachment.";
                    return response;
                }

                UserDBO user = new UserDBO { Id = userId, Photo = picturePath };
                if (_repo.UpdateUserPicture(user) > 0)
                {
                    response.Status = ResponseStatus.Success;
                    response.Data = new BaseResponseData
                    {
                        User = user
                    };
                }
            }
            catch (Exception ex)
            {
                this.LogError(ex, callerName: "UpdatePicture");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }
            return response;
        }

        /// <summary>
        /// Loads the JSON resource named by fileName, from RESOURCES_FOLDER or its orgId subfolder,
        /// and returns it parsed as a dynamic object. The response starts as Success, so each
        /// failure branch must overwrite the status. A missing file, a missing folder and a path
        /// outside the base folder all give the same 400 "Resource not found." reply. Any other
        /// error, such as malformed JSON, returns Error with the exception text.
        /// </summary>
        public BaseResponse GetResourceFileData(int? orgId, string fileName)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Success);
            try
            {
                string resourcesFolder = ConfigurationManager.AppSettings["RESOURCES_FOLDER"];

                // baseFolder is the directory the final path has to stay inside: for orgId 5 the
                // check uses RESOURCES_FOLDER\5, not the shared root.
                string baseFolder = orgId.HasValue
                    ? Path.Combine(resourcesFolder ?? string.Empty, orgId.ToString())
                    : resourcesFolder;

                string finalPath = orgId.HasValue
                    ? Path.Combine(resourcesFolder, orgId.ToString(), fileName + ".json")
                    : Path.Combine(resourcesFolder, fileName + ".json");

                // fileName comes from the caller and may contain separators or "..". For example,
                // with orgId 5 a fileName of "../6/x" resolves into folder 6 and fails this check.
                if (!IsPathInsideFolder(baseFolder, finalPath))
                {
                    response.Status = ResponseStatus.Fail;
                    response.HttpStatusCode = 400;
                    response.Message = "Resource not found.";
                    return response;
                }

                string fileData = ReadFile(finalPath);

                response.Data = new BaseResponseData
                {
                    Resource = JsonConvert.DeserializeObject<dynamic>(fileData)
                };
            }
            catch (FileNotFoundException)
            {
                response.Status = ResponseStatus.Fail;
                response.HttpStatusCode = 400;
                response.Message = "Resource not found.";
            }
            catch (DirectoryNotFoundException)
            {
                response.Status = ResponseStatus.Fail;
                response.HttpStatusCode = 400;
                response.Message = "Resource not found.";
            }
            catch (Exception ex)
            {
                response.Message = ex.Message;
                response.Status = ResponseStatus.Error;
            }
            return response;
        }

        /// <summary>
        /// Resolves both paths to absolute form, which collapses ".." segments, then tests whether
        /// the target starts with the base folder, ignoring case. The appended separator makes the
        /// match end at a folder boundary. With base C:\res the prefix is C:\res\, so
        /// C:\res2\a.json is rejected even though its text begins with C:\res. An empty folder
        /// stands for the current working directory.
        /// </summary>
        private static bool IsPathInsideFolder(string folder, string path)
        {
            string baseFull = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
            if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                baseFull += Path.DirectorySeparatorChar;
            }
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Packs the request fields into a DEMO_REQUEST event, logs it and pushes it to the
        /// NOTIFICATIONS_TOPIC_NAME topic. Success only means the push returned without throwing.
        /// </summary>
        public BaseResponse DemoRequest(DemoRequest demoRequest)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                Event evt = new Event(Events.DEMO_REQUEST.ToString());

                evt.Add("Name", demoRequest.Name);
                evt.Add("Email", demoRequest.Email);
                evt.Add("Message", demoRequest.Message);
                evt.Add("Country", demoRequest.Country);
                evt.Add("CountryCode", demoRequest.CountryCode);
                evt.Add("PhoneNumber", demoRequest.PhoneNumber);
                evt.Add("IndustryType", demoRequest.IndustryType);

                //To send notification to user
                LogInfo("Pushing Demo Request Notification object to NSQ ", callerName: "DemoRequest");
                LogInfo("NotificationObject: {@Object}", additionalData: evt, callerName: "DemoRequest");
                NsqHelper.AddToNSQ(evt, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"], true);
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                this.LogError(ex, callerName: "DemoRequest");
            }
            finally
            {
                _conn.Close();
            }
            return response;
        }


        /// <summary>
        /// Replaces an app user's password with a generated one and queues a notification to the
        /// given email. An unknown email, or a user with no role info, gets the same Success
        /// message as a real reset, so the reply doesn't show whether the address is registered.
        /// The password follows the first PortalPasswordRegExp found among the user's
        /// organisations, in repository order. When none sets one, it is random.
        /// </summary>
        public BaseResponse ResetPassword(RegistrationRequest request)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                if (request == null || string.IsNullOrWhiteSpace(request.Email))
                {
                    response.Data = new BaseResponseData<string>("Email is required.");
                    response.HttpStatusCode = 400;
                    return response;
                }

                var existingUser = _repo.GetUserLoginDetailsByEmail(request.Email);
                if (existingUser == null)
                {
                    response.Status = ResponseStatus.Success;
                    response.Message = "New password has been sent to the given email.";
                    return response;
                }

                // Value throws if Id is null, and the catch reports that as Error.
                int userId = existingUser.Id.Value;
                var existingUserRole = _repo.GetUserRolesInfo(userId);
                if (existingUserRole == null)
                {
                    response.Status = ResponseStatus.Success;
                    response.Message = "New password has been sent to the given email.";
                    return response;
                }

                // Fetch regExp of password
                var orgIds = _repo.GetOrganisationsByUserId(userId);
                string regExpValue = string.Empty;
                // Stops at the first organisation whose settings have a non-empty
                // PortalPasswordRegExp. Organisations with no settings or a blank pattern are
                // skipped.
                foreach (var orgId in orgIds)
                {
                    var organisationSettings = _repo.GetOrganisationSettingsByOrgId(orgId);
                    if (!string.IsNullOrEmpty(organisationSettings?.AdditionalSettings?.PortalPasswordRegExp))
                    {
                        regExpValue = organisationSettings.AdditionalSettings.PortalPasswordRegExp;
                        break;
                    }
                }
                existingUser.Password = !string.IsNullOrWhiteSpace(regExpValue)
                    ? PasswordHelper.GeneratePasswordFromRegex(regExpValue)
                    : PasswordHelper.GenerateRandomPassword();

                int result = _repo.UpdatePassword(userId, existingUser.Password);

                // Update last changed On for portal pwd visiibility
                _repo.UpdatePortalPwdLastChangedOn(userId);

                // The last-changed stamp above is written whatever UpdatePassword returned. The
                // event, the success status and the history row follow only when a row was
                // updated; otherwise the status stays Fail.
                if (result > 0)
                {
                    // The event gets the first organisation id, or 0 when the user has none,
                    // together with the generated password that the success message reports as
                    // sent.
                    AddPasswordResetEventToQueue(existingUser.DisplayName, existingUser.Password, request.Email, orgIds != null && orgIds.Any() ? orgIds.First() : 0);
                    response.Status = ResponseStatus.Success;
                    response.Message = "New password has been sent to the given email.";

                    UsersHistoryDBO history = new UsersHistoryDBO()
                    {
                        EntityId = userId,
                        Comments = "Password has been reset",
                        CreatedBy = userId,
                        CreatedOn = DateTime.UtcNow,
                        ModifiedBy = userId,
                        ModifiedOn = DateTime.UtcNow,
                        Status = RecordStatus.Active
                    };

                    _repo.InsertUsersHistory(history);
                    response.Status = ResponseStatus.Success;
                }
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                this.LogError(ex, callerName: "ResetPassword");
            }
            finally
            {
                _conn.Close();
            }
            return response;
        }

        /// <summary>
        /// Starts the token reset flow for a user identified by UserUid. The organisation comes
        /// from the request subdomain or, when there is none, from the user's active organisations,
        /// which must be exactly one. The Referer must be a configured portal host, and its URL
        /// becomes the base of the emailed link. A random GUID token is stored as a Pending reset.
        /// The link is queued only after that insert returns a positive id.
        /// </summary>
        public BaseResponse ForgotPassword(ForgotPasswordRequest request)
        {
            var result = new BaseResponse(ResponseStatus.Fail);
            try
            {
                if (request == null || string.IsNullOrWhiteSpace(request.UserUid))
                {
                    result.Data = new BaseResponseData<string>("UserUid is required.");
                    result.HttpStatusCode = 400;
                    return result;
                }

                string subdomain = Utils.GetSubdomainFromRequest();
                int? orgId = null;

                if (string.IsNullOrEmpty(subdomain))
                {
                    var orgIds = _repo.GetActiveOrganisationIdsByUserUid(request.UserUid.Trim());

                    // With no subdomain, UserUid alone must identify one organisation. Two or more
                    // active memberships return UnqUserNameReqForPortal with a message pointing
                    // the user to their organisation's address.
                    if (orgIds.Count > 1)
                    {
                        result.Status = ResponseStatus.Error;
                        result.ErrorCode = ErrorCode.UnqUserNameReqForPortal;
                        result.Message = "This account belongs to more than one organisation. Try from your organisation's address.";
                        return result;
                    }

                    // Count is 0 or 1 here, so orgId becomes the single id or 0, and 0 gives
                    // "Invalid Subdomain".
                    orgId = orgIds.Count == 1 ? orgIds[0] : 0;
                    if (orgId == null || orgId == 0)
                    {
                        result.Status = ResponseStatus.Error;
                        result.Message = "Invalid Subdomain";
                        return result;
                    }
                }
                else
                {
                    // An unknown subdomain can yield null or a non-positive id, and the check
                    // after this branch rejects both.
                    orgId = _repo.GetOrganisationIdBySubdomain(subdomain);
                }

                if (orgId == null || orgId <= 0)
                {
                    result.Status = ResponseStatus.Error;
                    result.Message = "Organisation Not found for given Subdomain";
                    return result;
                }


                // Get Current domain URL
                // The link goes only to a configured portal host: a host of SUBDOMAIN_HOST_PATTERNS or
                // the request's subdomain under one of its patterns.
                Uri referrer = HttpContext.Current.Request.UrlReferrer;
                string currentDomain = referrer?.ToString();
                var portalHosts = SubDomainUrlHelper.ParseHostPatterns(IncidentReporter.API.Handlers.AppConfig.Get("SUBDOMAIN_HOST_PATTERNS"));
                // The referrer passes when its host is a key of the parsed patterns. It also
                // passes when a subdomain is present and some pattern, with "{domain}" replaced by
                // it, equals the host ignoring case. For example, subdomain acme and pattern
                // {domain}.host accept host acme.host. A missing referrer fails first, so
                // referrer.Host is only read when the referrer exists.
                if (string.IsNullOrEmpty(currentDomain)
                    || !(portalHosts.ContainsKey(referrer.Host) || (!string.IsNullOrEmpty(subdomain)
                        && portalHosts.Values.Any(p => string.Equals(p.Replace("{domain}", subdomain), referrer.Host, StringComparison.OrdinalIgnoreCase)))))
                {
                    result.Status = ResponseStatus.Error;
                    result.Message = "Invalid Referer URL";
                    return result;
                }

                var existingUser = _repo.GetUserLoginDetailsByUid(request.UserUid, orgId.Value);
                if (existingUser == null || existingUser.Id == null)
                {
                    result.Message = "No user found.";
                    result.HttpStatusCode = 404;
                    return result;
                }

                // A user without an email address is refused with 404 before any token is created.
                if (string.IsNullOrEmpty(existingUser.Email))
                {
                    result.Message = "User email not found, Please Contact your Administrator for Password Reset.";
                    result.HttpStatusCode = 404;
                    return result;
                }

                // ExpiresOn is CreatedOn plus tokenValidityMinutes, both UTC: with 30 it is 30
                // minutes later. The link is the whole referrer URL with trailing slashes removed,
                // followed by "/#/reset-password?tc=" and the token. A referrer with or without a
                // final "/" therefore gives one slash before "#".
                int tokenValidityMinutes = GetPasswordResetTokenValidityMinutes();
                string resetToken = Guid.NewGuid().ToString();
                var now = DateTime.UtcNow;
                var expiresOn = now.AddMinutes(tokenValidityMinutes);
                string resetLink = $"{currentDomain.TrimEnd('/')}/#/reset-password?tc={resetToken}";

                var resetRequest = new PasswordResetTokenDBO
                {
                    UserId = existingUser.Id.Value,
                    OrgId = orgId,
                    OrganisationName = existingUser.OrganisationName,
                    ResetStatus = PasswordResetStatus.Pending,
                    NotificationMedium = GetPasswordResetNotificationMedium(existingUser),
                    Token = resetToken,
                    ExpiresOn = expiresOn,
                    CreatedOn = now,
                    ModifiedOn = now,
                    CreatedBy = existingUser.Id,
                    ModifiedBy = existingUser.Id,
                    Status = RecordStatus.Active
                };

                int resetRequestId = _repo.InsertPasswordResetToken(resetRequest);
                // A non-positive id means the token wasn't stored, and the response stays Fail
                // without queuing anything.
                if (resetRequestId > 0)
                {
                    AddForgotPasswordResetEventToQueue(existingUser, resetLink, tokenValidityMinutes);
                    result.Status = ResponseStatus.Success;
                    result.Message = "Password reset link has been sent successfully.";
                }
            }
            catch (Exception ex)
            {
                result.Status = ResponseStatus.Error;
                result.Message = ex.Message;
                this.LogError(ex, callerName: "ForgotPassword");
            }
            finally
            {
                _conn.Close();
            }
            return result;
        }

        /// <summary>
        /// Sets a new app password from a reset token. A null result from
        /// GetValidPasswordResetByToken, or one without Id, is reported as invalid or expired. The
        /// last-changed stamp is written regardless. The token is marked complete, a history row is
        /// added and Success is returned only when UpdateAppPassword changes a row.
        /// </summary>
        public BaseResponse ResetPasswordWithToken(ResetPasswordWithTokenRequest request)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                if (request == null || string.IsNullOrWhiteSpace(request.Token))
                {
                    response.Data = new BaseResponseData<string>("Token is required.");
                    response.HttpStatusCode = 400;
                    return response;
                }

                if (string.IsNullOrWhiteSpace(request.Password))
                {
                    response.Data = new BaseResponseData<string>("Password is required.");
                    response.HttpStatusCode = 400;
                    return response;
                }

                var passwordReset = _repo.GetValidPasswordResetByToken(request.Token);
                if (passwordReset == null || !passwordReset.Id.HasValue)
                {
                    response.Message = "Reset token is invalid or expired.";
                    response.HttpStatusCode = 400;
                    return response;
                }

                int result = _repo.UpdateAppPassword(passwordReset.UserId, request.Password);

                // Update last changed on
                _repo.UpdateAppPwdLastChangedOn(passwordReset.UserId);
                if (result > 0)
                {
                    _repo.CompletePasswordReset(passwordReset.Id.Value, passwordReset.UserId);

                    var history = new UsersHistoryDBO
                    {
                        EntityId = passwordReset.UserId,
                        Comments = "Password has been reset using reset token",
                        CreatedBy = passwordReset.UserId,
                        CreatedOn = DateTime.UtcNow,
                        ModifiedBy = passwordReset.UserId,
                        ModifiedOn = DateTime.UtcNow,
                        Status = RecordStatus.Active
                    };

                    _repo.InsertUsersHistory(history);
                    response.Status = ResponseStatus.Success;
                    response.Message = "Password has been reset successfully.";
                }
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = ex.Message;
                this.LogError(ex, callerName: "ResetPasswordWithToken");
            }
            finally
            {
                _conn.Close();
            }
            return response;
        }

        /// <summary>
        /// Gives the reset page the captcha flags, password patterns and requirement texts of the
        /// organisation that issued a token. The subdomain is checked before the token. The token's
        /// OrgId must match the subdomain's organisation, so a token from one organisation is
        /// refused on another's address with 400. This lookup uses GetPasswordResetByToken, not
        /// GetValidPasswordResetByToken.
        /// </summary>
        public async Task<BaseResponse> GetOrganisationInfoByTokenAsync(OrganisationInfoByTokenRequest request)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // Get subdomain from URL, if available
                string subdomain = Utils.GetSubdomainFromRequest();
                // Exit with error if subdomain not found
                if (string.IsNullOrEmpty(subdomain))
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Invalid Subdomain";
                    return response;
                }

                // Validate OrganisationId using subdomain
                var orgId = _repo.GetOrganisationIdBySubdomain(subdomain);
                if (orgId == null || orgId <= 0)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Organisation Not found for given Subdomain";
                    return response;
                }

                if (request == null || string.IsNullOrWhiteSpace(request.Token))
                {
                    response.Data = new BaseResponseData<string>("Token is required.");
                    response.HttpStatusCode = 400;
                    return response;
                }

                var resetToken = _repo.GetPasswordResetByToken(request.Token);
                if (resetToken == null)
                {
                    response.Message = "Invalid Token";
                    response.HttpStatusCode = 404;
                    return response;
                }

                // A token with no OrgId becomes 0 and is refused like a mismatched one.
                var tokenOrgId = resetToken.OrgId ?? 0;
                if (tokenOrgId <= 0 || tokenOrgId != orgId)
                {
                    response.Message = "Invalid Token for this Organisation";
                    response.HttpStatusCode = 400;
                    return response;
                }

                var organisationInfo = new OrganisationInfoByTokenResponse();
                var organisationSettings = await new OrganisationRepo(_conn).GetOrganisationSettings(tokenOrgId);
                
                // Missing settings leave every flag false and every text empty, and the call still
                // succeeds. The same defaults apply field by field when AdditionalSettings or a
                // single value is null.
                if(organisationSettings != null)
                {
                    organisationInfo.IsCaptchaRequiredForApp = organisationSettings.AdditionalSettings?.IsCaptchaRequiredForApp ?? false;
                    organisationInfo.IsCaptchaRequiredForPortal = organisationSettings.AdditionalSettings?.IsCaptchaRequiredForPortal ?? false;
                    organisationInfo.AppPasswordRegExp = organisationSettings.AdditionalSettings?.AppPasswordRegExp ?? string.Empty;
                    organisationInfo.PortalPasswordRegExp = organisationSettings.AdditionalSettings?.PortalPasswordRegExp ?? string.Empty;
                    organisationInfo.AppPassswordRequirements = organisationSettings.AdditionalSettings?.AppPassswordRequirements ?? string.Empty;
                    organisationInfo.PortalPassswordRequirements = organisationSettings.AdditionalSettings?.PortalPassswordRequirements ?? string.Empty;
                }

                response.Data = new BaseResponseData<OrganisationInfoByTokenResponse>(organisationInfo);
                response.Status = ResponseStatus.Success;
                response.Message = "Organisation Info fetched successfully.";
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = ex.Message;
                this.LogError(ex, callerName: "GetOrganisationInfoByTokenAsync");
            }
            finally
            {
                _conn.Close();
            }
            return response;
        }

        /// <summary>
        /// Resets a dashboard user's password to a random one. Unlike ResetPassword, an unknown
        /// email returns UserNotFound with 404, and no organisation pattern is consulted. The
        /// notification is queued with organisation id 0, and success sets no message.
        /// </summary>
        public BaseResponse AdminPortalResetPassword(ResetPasswordRequest request)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                if (request == null || string.IsNullOrWhiteSpace(request.Email))
                {
                    response.Data = new BaseResponseData<string>("Email is required.");
                    response.HttpStatusCode = 400;
                    return response;
                }

                var existingUser = _repo.GetDashboardUserLoginDetailsByEmail(request.Email);
                if (existingUser == null)
                {
                    response.ErrorCode = ErrorCode.UserNotFound;
                    response.HttpStatusCode = 404;
                    return response;
                }

                existingUser.Password = PasswordHelper.GenerateRandomPassword();

                int result = _repo.UpdateDashboardUserPassword(existingUser.UserId, existingUser.Password);
                if (result > 0)
                {
                    AddPasswordResetEventToQueue(existingUser.Name, existingUser.Password, request.Email, 0);
                    response.Status = ResponseStatus.Success;
                }
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                this.LogError(ex, callerName: "AdminPortalResetPassword");
            }
            finally
            {
                _conn.Close();
            }
            return response;
        }
    }
}

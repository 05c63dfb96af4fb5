/*
 * Handles two account operations for the signed-in user and for mobile sign-in: changing a
 * password and issuing a one-time password (OTP). A password change looks up the user's app or
 * portal login and checks the old password against every login row the user has. It then writes
 * the new password, blacklists the user's token ids and records a history entry. OTP issuing
 * validates the number, applies test-number and rate-limit rules from app settings, replaces any
 * earlier OTPs, sends the code by a message payload and returns the OTP record with its code
 * blanked. Both methods start from a Fail response and report problems through Message, Data,
 * ErrorCode or HttpStatusCode rather than by throwing.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.DAL;
using NLog;
using Newtonsoft.Json;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net;

namespace IncidentReporter.API.BLL
{
    public sealed partial class UsersBLL : BaseBLL
    {
        /// <summary>
        /// Being static readonly, this is read once, when the class's static fields are
        /// initialised, so later changes to the setting are not seen by it.
        /// </summary>
        private static readonly string _googleMapsApiKey = IncidentReporter.API.Handlers.AppConfig.Get("GOOGLE_MAPS_API_KEY");

        public BaseResponse ChangeUserPassword(PasswordUpdateRequest passUpdateReq)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // IsAppUser is compared with true, so a null value takes the portal branch just as
                // false does.
                var isAppUser = passUpdateReq.IsAppUser is true;

                // Validate required fields
                if (string.IsNullOrWhiteSpace(passUpdateReq.OldPassword))
                {
                    response.Data = new { message = "Old password is required." };
                    response.HttpStatusCode = (int)HttpStatusCode.BadRequest;
                    return response;
                }
                if (string.IsNullOrWhiteSpace(passUpdateReq.NewPassword))
                {
                    response.Data = new { message = "New password is required." };
                    response.HttpStatusCode = (int)HttpStatusCode.BadRequest;
                    return response;
                }

                UserDBO userInfo = new UserDBO();

                // Stays 0 on every early return; only a positive count from the update marks the
                // change a success below.
                var rowUpdated = 0;
                if (isAppUser)
                {
                    userInfo = _repo.GetUserAppPassword(_currentUserDetails.CurentUserId);

                    if (userInfo == null)
                    {
                        response.Message = "No user found.";
                        response.HttpStatusCode = (int)HttpStatusCode.NotFound;
                        return response;
                    }

                    // The branch is refused only when both passwords are missing; a user with just
                    // a portal password can still pass this check, and the old-password check
                    // accepts either password.
                    if (userInfo.AppPassword == null
                        && userInfo.Password == null)
                    {
                        response.Message = "No app user login found.";
                        response.HttpStatusCode = (int)HttpStatusCode.NotFound;
                        return response;
                    }

                    // The app password is tried before the plain password on each login row, but a
                    // match on either is accepted.
                    if (!IsOldPasswordValid(passUpdateReq.OldPassword, isAppUser: true))
                    {
                        response.ErrorCode = ErrorCode.INVALID_OLD_PASSWORD;
                        return response;
                    }

                    rowUpdated = _repo.UpdateAppPassword(
                        _currentUserDetails.CurentUserId,
                        passUpdateReq.NewPassword);

                    // Runs whatever count UpdateAppPassword returned, so the last-changed date
                    // moves even when no row was updated.
                    _repo.UpdateAppPwdLastChangedOn(_currentUserDetails.CurentUserId);
                }
                else
                {
                    userInfo = _repo.GetUserPassword(_currentUserDetails.CurentUserId);

                    if (userInfo == null)
                    {
                        response.Message = "No user found.";
                        response.HttpStatusCode = (int)HttpStatusCode.NotFound;
                        return response;
                    }

                    if (userInfo.Password == null
                        && userInfo.AppPassword == null)
                    {
                        response.Message = "No portal user login found.";
                        response.HttpStatusCode = (int)HttpStatusCode.NotFound;
                        return response;
                    }

                    // Same check as the app branch with the order reversed: the plain password is
                    // tried first, then the app password.
                    if (!IsOldPasswordValid(passUpdateReq.OldPassword, isAppUser: false))
                    {
                        response.ErrorCode = ErrorCode.INVALID_OLD_PASSWORD;
                        return response;
                    }
                    rowUpdated = _repo.UpdatePassword(
                        _currentUserDetails.CurentUserId,
                        passUpdateReq.NewPassword);

                    _repo.UpdatePortalPwdLastChangedOn(_currentUserDetails.CurentUserId);
                }

                // Blacklist all token ids of this user so existing sessions are invalidated.
                int blacklistedCount = _jwtRepo.BlacklistAllJtisForUserId((long)userInfo.Id.Value);
                // The blacklist step runs once the old password is valid, even if the update later
                // reports zero rows; a null userInfo.Id throws here and ends in the Error branch.
                LogInfo($"Current User: {_currentUserDetails.CurentUserId}, JTIs blacklisted count for the userId ({userInfo.Id.Value}) = {blacklistedCount}", callerName: "ChangeUserPassword");

                // Log password change to history
                if (rowUpdated > 0)
                {
                    // Written only when at least one row was updated; otherwise the response keeps
                    // its initial Fail status although tokens were already blacklisted.
                    UsersHistoryDBO history = new UsersHistoryDBO
                    {
                        EntityId = userInfo.Id.Value,
                        Comments = $"Password has been Updated",
                        CreatedBy = _currentUserDetails.CurentUserId,
                        CreatedOn = DateTime.UtcNow,
                        ModifiedBy = _currentUserDetails.CurentUserId,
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
                // Unlike SendUserOTP, the exception's own message is passed back to the caller.
                response.Message = ex.Message;
                LogError(ex, callerName: "ChangeUserPassword");
            }
            return response;
        }

        private bool IsOldPasswordValid(string oldPassword, bool isAppUser)
        {
            // Loads all login rows of the current user so the static overload can pick among
            // organisations.
            List<UserDBO> logins = _repo.GetUserLoginPasswords(_currentUserDetails.CurentUserId);
            return IsOldPasswordValid(oldPassword, isAppUser, logins, _currentUserDetails.SubdomainOrgId);
        }

        /// <summary>
        /// Checks the old password against the given login rows.
        ///
        /// appPasswordFirst: when true, the app password is checked before the plain password.
        /// </summary>
        public static bool IsOldPasswordValid(
            string oldPassword,
            bool appPasswordFirst,
            List<UserDBO> logins,
            int? subdomainOrgId)
        {
            // With a subdomain organisation, its rows are tried first, then rows without an organisation.
            IEnumerable<UserDBO> candidates = logins;
            // Example: with subdomainOrgId 5 and rows for organisation 5, organisation 7 and no
            // organisation, the organisation 5 row is tried first, then the row without one; the
            // organisation 7 row is never checked. Without a subdomain every row is tried in list
            // order.
            if (subdomainOrgId.HasValue)
            {
                candidates = logins.Where(l => l.OrganisationId.HasValue && l.OrganisationId.Value == subdomainOrgId.Value)
                    .Concat(logins.Where(l => !l.OrganisationId.HasValue));
            }

            foreach (var login in candidates)
            {
                var checkOrder = appPasswordFirst
                    ? new[] { login.AppPassword, login.Password }
                    : new[] { login.Password, login.AppPassword };

                // Null passwords are skipped, so a row with neither password can never match; the
                // first match on any row ends the search with true.
                if (checkOrder.Any(pwd => pwd != null && Utils.ValidatePassword(oldPassword, pwd)))
                    return true;
            }

            return false;
        }

        public BaseResponse SendUserOTP(UserDBO request)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                if (string.IsNullOrWhiteSpace(request.CountryCode))
                {
                    response.Data = new { message = "CountryCode is required." };
                    response.HttpStatusCode = 400;
                    return response;
                }

                if (string.IsNullOrWhiteSpace(request.MobileNumber))
                {
                    response.Data = new { message = "MobileNumber is required." };
                    response.HttpStatusCode = 400;
                    return response;
                }

                UserDBO user = _repo.GetUserByMobileNumberAndCountrycode(request.MobileNumber, request.CountryCode);

                //condition to disable OTP mechanism based on number
                var otpDisableDuration = GetOtpDisableDuration(MobileNumberLogin.LOGIN_WITH_MOBILE_NUMBER_AND_PASSWORD);
                // When OTP is disabled for this number, Success is returned with no OTP created
                // and no data, before the user-exists check below.
                if (_repo.IsOtpDisabledForNumber(request.MobileNumber, request.CountryCode, otpDisableDuration))
                {
                    response.Status = ResponseStatus.Success;
                    return response;
                }

                if (user == null)
                {
                    response.Data = new { message = "No user found with this mobile number." };
                    response.HttpStatusCode = (int)HttpStatusCode.NotFound;
                    return response;
                }

                // Leading zeros are stripped only after the user lookup and disabled check, which
                // used the number as sent; every later call uses the trimmed form.
                request.MobileNumber = request.MobileNumber.TrimStart('0');

                // Without a subdomain, refuse when the number belongs to more than one active organisation.
                if (string.IsNullOrEmpty(Utils.GetSubdomainFromRequest())
                    && _repo.GetActiveOrganisationIdsByMobileNumber(request.MobileNumber, _repo.GetCountryIdByCountryCode(request.CountryCode)).Count > 1)
                {
                    response.Status = ResponseStatus.Fail;
                    response.ErrorCode = ErrorCode.ACCOUNT_BELONGS_TO_MULTIPLE_ORGANISATIONS;
                    response.Message = "This account belongs to more than one organisation. Sign in from your organisation's address.";
                    return response;
                }

                var otpMsg = string.Empty;
                // Entries are compared exactly after splitting on commas, so a space after a comma
                // stops a number from matching; a missing setting throws here and ends in the
                // generic error response.
                string[] digits = ConfigurationManager.AppSettings["OTP_TEST_MOBILE_NUMBERS"].Split(',');
                bool IsAllowedMobileNumber = digits.Any(x => x.Equals(request.MobileNumber));
                var otpExpirationInMins = Convert.ToInt32(ConfigurationManager.AppSettings["OTP_VALIDITY"]);

                // A "*" entry treats every number like a listed test number: the OTP_TEST setting
                // is passed as the message and no rate limit applies.
                if (IsAllowedMobileNumber || digits.Any(x => x.Equals("*")))
                {
                    otpMsg = ConfigurationManager.AppSettings["OTP_TEST"];
                }
                else
                {
                    int otpRateLimitInSeconds = Convert.ToInt32(ConfigurationManager.AppSettings["OTP_REQUEST_RATE_LIMIT_IN_SECONDS"]);
                    OtpDBO latestOtp = _repo.GetLatestOtp(request.CountryCode, request.MobileNumber);

                    if (latestOtp != null && latestOtp.CreatedOn.HasValue)
                    {
                        double timeElapsed = (DateTime.UtcNow - latestOtp.CreatedOn.Value).TotalSeconds;
                        // Elapsed time is rounded up. Example: with a 60-second limit and 12.3
                        // seconds elapsed, ceil gives 13 and waitTime is 47, so the request is
                        // refused with 47 in Data; at 60 or more seconds waitTime is 0 or less and
                        // the request goes ahead.
                        int waitTime = otpRateLimitInSeconds - (int)Math.Ceiling(timeElapsed);

                        if (waitTime > 0)
                        {
                            response.Status = ResponseStatus.Fail;
                            response.ErrorCode = ErrorCode.OTP_ALREADY_SENT;
                            response.Message = $"OTP already sent. Please wait {waitTime} seconds.";
                            response.Data = new { waitTime = waitTime };
                            return response;
                        }
                    }
                }

                // Earlier OTPs are deactivated only after the rate-limit check passes, so a
                // refused request leaves the previous OTP as it was.
                _repo.DeactivateOtps(request.CountryCode, request.MobileNumber);
                OtpDBO otp = _repo.CreateOTP(request.CountryCode, request.MobileNumber, otpExpirationInMins, otpMsg);

                // Country code and trimmed number are joined with no separator to form the
                // destination for the message.
                var mobileNumber = request.CountryCode + request.MobileNumber;

                // Test numbers and the "*" setting skip sending entirely; for other numbers a
                // failed send returns Fail with the OTP already created.
                if (!IsAllowedMobileNumber)
                {
                    if (!digits.Any(x => x.Equals("*")))
                    {
                        var payload = BuildOtpWhatsappPayload(mobileNumber, otp.Otp);
                        if (!SendMessage(payload))
                        {
                            response.Message = "OTP could not be sent.";
                            return response;
                        }
                    }
                }

                if (otp != null)
                {
                    response.Status = ResponseStatus.Success;
                    // The code is blanked on the returned record after it has been sent, so it
                    // never appears in the response body.
                    otp.Otp = string.Empty;
                    response.Data = new BaseResponseData
                    {
                        Otp = otp
                    };
                }

                if (otp != null)
                {
                    response.Status = ResponseStatus.Success;
                    otp.Otp = string.Empty;
                    response.Data = new BaseResponseData
                    {
                        Otp = otp
                    };
                }
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                // A fixed message is returned here; the exception details go only to the log.
                response.Message = "An unexpected error occurred.";
                LogError(ex, callerName: "SendUserOTP");
            }

            return response;
        }
    }
}

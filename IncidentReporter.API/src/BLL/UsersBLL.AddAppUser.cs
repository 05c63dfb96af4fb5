/*
 * Adds app users to the current organisation and queues notification events for them. AddAppUser
 * validates the request, then opens the shared connection and a transaction. It inserts a new user
 * or reuses an existing one, links the user to the organisation, and makes the user's incident
 * sites match the request. It then commits, or rolls back on an exception, and always closes the
 * connection. The queue helpers build an Event, log it, add the password or OTP fields after that
 * log call, and push it to an NSQ topic named in app settings. CreateDomainUser overwrites
 * _currentUserDetails.OrgId before delegating, so later calls on this instance see that
 * organisation.
 */
using Amazon.SimpleNotificationService;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using NLog;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Web;
using Twilio.Rest.Api.V2010.Account;
using Twilio.Types;

namespace IncidentReporter.API.BLL
{
    public sealed partial class UsersBLL : BaseBLL
    {
        /// <summary>
        /// The WhatsApp number wins when present and takes its own country code, falling back to
        /// countryCode. Without it the mobile number is used with countryCode, and with neither the
        /// result is null. Parts are joined with no separator, e.g. ("", "9876", "+91", "5555")
        /// gives "+919876".
        /// </summary>
        private static string GetPreferredWhatsAppNumber(string whatsAppCountryCode, string whatsAppNumber, string countryCode, string mobileNumber)
        {
            if (!string.IsNullOrWhiteSpace(whatsAppNumber))
            {
                var code = !string.IsNullOrWhiteSpace(whatsAppCountryCode) ? whatsAppCountryCode : countryCode;
                return code + whatsAppNumber;
            }
            else if (!string.IsNullOrWhiteSpace(mobileNumber))
            {
                return countryCode + mobileNumber;
            }
            return null;
        }

        /// <summary>
        /// The organisation id is sent twice, as a string under "OrgId" and as an int under
        /// "OrganisationId". The event name comes from the caller.
        /// </summary>
        private void AddAppUserConsentEventToQueue(int userId, int orgId, string orgName, string displayName, string email,
            string password, string userUid, string mobileNumber, string eventName)
        {
            var notificationObj = new Event(eventName);
            notificationObj.Add("DisplayName", displayName);
            notificationObj.Add("OrganisationName", orgName);
            notificationObj.Add("UserUid", userUid);
            notificationObj.Add("UserId", userId.ToString());
            notificationObj.Add("OrgId", orgId.ToString());
            notificationObj.Add("OrganisationId", orgId);
            // This log call happens before Password, Email and MobileNumber are added to the
            // event.
            LogInfo("NotificationObject: {@Object}", notificationObj, nameof(AddAppUserConsentEventToQueue));

            notificationObj.Add("Password", password);
            notificationObj.Add("Email", email);
            notificationObj.Add("MobileNumber", mobileNumber);
            LogInfo("Pushing App User Event Notification object to NSQ ", null, nameof(AddAppUserConsentEventToQueue));
            string topic = ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"];
            NsqHelper.AddToNSQ(notificationObj, topic, true);
        }

        /// <summary>
        /// Uses the SEND_OTP event on the OTP topic.
        /// </summary>
        public void AddOTPEventToQueue(string otp, String mobileNumber)
        {

            var notificationObj = new Event(Events.SEND_OTP.ToString());
            notificationObj.Add("MobileNumber", mobileNumber);

            string topic = ConfigurationManager.AppSettings["OTP_NOTIFICATIONS_TOPIC_NAME"];

            LogInfo(String.Format("Adding OTP event to topic: {0}", topic), null, nameof(AddOTPEventToQueue));
            LogInfo("NotificationObject: {@Object}", notificationObj, nameof(AddOTPEventToQueue));
            // The OTP is added only after the object has been logged.
            notificationObj.Add("OTP", otp);
            LogInfo("Pushing OTP Notification object to NSQ ", null, nameof(AddOTPEventToQueue));
            NsqHelper.AddToNSQ(notificationObj, topic, true);

        }

        /// <summary>
        /// Shares the OTP topic with the SMS variant; consumers can tell them apart by the
        /// SEND_OTP_WHATSAPP event name.
        /// </summary>
        public void AddOTPWhatsAppEventToQueue(string otp, string whatsAppNumber)
        {

            var notificationObj = new Event(Events.SEND_OTP_WHATSAPP.ToString());
            notificationObj.Add("WhatsappNumber", whatsAppNumber);
            LogInfo("NotificationObject: {@Object}", notificationObj, nameof(AddOTPWhatsAppEventToQueue));
            notificationObj.Add("OTP", otp);
            LogInfo("Pushing OTP Whatsapp Notification object to NSQ ", null, nameof(AddOTPWhatsAppEventToQueue));
            NsqHelper.AddToNSQ(notificationObj, ConfigurationManager.AppSettings["OTP_NOTIFICATIONS_TOPIC_NAME"], true);
        }


        /// <summary>
        /// Resolves the template relative to the application root through HttpContext.Current, so
        /// it only works while an HTTP request is being handled.
        /// </summary>
        public static string ReadFile(string template)
        {
            return System.IO.File.ReadAllText(System.Web.HttpContext.Current.Server.MapPath(Path.Combine("~", template)));
        }

        public BaseResponse AddAppUser(AddUserRequest regRequest)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction transaction = null;
            int countryId = 0, userId = 0;
            UserDBO user = null;
            try
            {
                // Email is optional and is validated only when supplied.
                if (!string.IsNullOrWhiteSpace(regRequest.Email) && !IsValidEmail(regRequest.Email))
                {
                    response.ErrorCode = ErrorCode.InvalidValue;
                    response.HttpStatusCode = (int)HttpStatusCode.BadRequest;

                    return response;
                }
                // ValidateRequest fills countryId and userId. A non-zero userId sends the flow
                // down the existing-user branch below.
                if (!this.ValidateRequest(regRequest, response, out countryId, out userId)) return response;
                // Turns each IncidentSitesArray value into an IncidentSitesDBO id. This happens
                // before the connection opens, and the reconciliation below compares these ids
                // with the stored ones.
                regRequest.IncidentSitesArray.ForEach(req => regRequest.IncidentSites.Add(new IncidentSitesDBO() { Id = req.Value }));
                _conn.Open();
                // Every repository write below runs inside this transaction, so a failure in any
                // of them rolls back the user, the organisation link and the site changes
                // together.
                transaction = _conn.BeginTransaction();
                if (userId == 0)
                {
                    user = new UserDBO();
                    user.FirstName = regRequest.DisplayName;
                    user.DisplayName = regRequest.DisplayName;
                    user.CountryId = countryId;
                    user.MobileNumber = regRequest.MobileNumber;
                    user.CountryCode = regRequest.CountryCode;
                    if (!string.IsNullOrWhiteSpace(regRequest.Email)) user.Email = regRequest.Email;
                    if (!string.IsNullOrWhiteSpace(regRequest.UserUid)) user.UserUid = regRequest.UserUid;
                    user.Address = regRequest.Address;
                    user.Pincode = regRequest.Pincode;
                    user.Country = regRequest.Country;
                    user.City = regRequest.City;
                    // The id returned by the insert replaces userId, so every later step works on
                    // the new row.
                    user.Id = _repo.InsertUser(user);
                    userId = user.Id.Value;
                }
                else
                {
                    user = new UserDBO()
                    {
                        Id = userId,
                    };
                    // An existing user already linked to this organisation is rejected. No writes
                    // have happened on this path, so returning without a commit leaves nothing
                    // behind.
                    int? indId = this._repo.CheckUserByOrgIdUserId(this._currentUserDetails.OrgId, userId);
                    if (indId != null)
                    {
                        response.ErrorCode = ErrorCode.MobileNumberExist;
                        response.Message = "The entered Mobile number is already in use as app user.";
                        _logger.Error("The entered Mobile number is already in use as app user.");
                        response.Status = ResponseStatus.Fail;
                        return response;
                    }
                }
                // Both branches leave user.Id equal to userId here.
                user.Id = userId;
                // An existing organisation link is kept as is, so IsSelectAll and
                // IsSelectAllFieldStaff from the request apply only when the link is created.
                UserOrganisationDBO userOrganisation = _repo.GetUserOrganisation(user.Id.Value, _currentUserDetails.OrgId);
                if (userOrganisation == null)
                {
                    userOrganisation = new UserOrganisationDBO()
                    {
                        OrganisationId = _currentUserDetails.OrgId,
                        UserId = user.Id,
                        VerificationStatus = VerificationStatus.Active,
                        IsPortalUser = false,
                        Role = Role.AppUser,
                        IsSelectAll = regRequest.IsSelectAll,
                        IsSelectAllFieldStaff = regRequest.IsSelectAllFieldStaff,
                        IsActive = true
                    };
                    userOrganisation.Id = _repo.InsertUserOrganisation(userOrganisation);
                }
                //This Part of Code to insert IncidentSiteLocation
                var incidentLocationsIds = _repo.GetIncidentLocationsByOrgIdUserId(_currentUserDetails.OrgId, userId);
                // Collects stored site ids that are missing from the request. For example, stored
                // {1,2,3} and requested {2,4} give {1,3} to delete, and 4 is inserted below.
                var deleteIncidentLocationsIds = new List<int>();
                //To check which Location ids are need to be delete
                if (incidentLocationsIds != null)
                {
                    foreach (int i in incidentLocationsIds)
                    {
                        bool isBelong = false;
                        foreach (IncidentSitesDBO l in regRequest.IncidentSites)
                        {
                            if (i == l.Id)
                            {
                                isBelong = true;
                                break;
                            }
                        }
                        if (isBelong == false) deleteIncidentLocationsIds.Add(i);
                    }
                }
                //To Insert New locations
                if (regRequest.IncidentSites != null)
                {
                    foreach (IncidentSitesDBO l in regRequest.IncidentSites)
                    {
                        // canInsert is set true when the site is already stored for this
                        // organisation and user, and such sites are skipped.
                        bool canInsert = false;
                        //to check this is alredy Exist Or not
                        if (incidentLocationsIds != null)
                        foreach (int i in incidentLocationsIds)
                        {
                            if (i == l.Id)
                            {
                                canInsert = true;
                                break;
                            }
                        }
                        if (!canInsert)
                        {
                            // A second check by user and location only, not scoped to the
                            // organisation, so no duplicate row is inserted for the same user and
                            // site.
                            if (_repo.GetIncidentSiteByUserIdAndLocationId(userId, l.Id) == null)
                            { _repo.InsertIncidentSites(l.Id, userId); }
                        }
                    }
                }

                //To delete locations
                if (deleteIncidentLocationsIds.Count > 0)
                {
                    // Deletion runs after the inserts, still inside the same transaction.
                    _repo.DeleteIncidentSitesByLocationIds(deleteIncidentLocationsIds, userId);
                }
                transaction.Commit();
                // A newly created user carries all the request fields. An existing user carries
                // only its Id.
                response.Data = new BaseResponseData() { User = user };
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                // transaction is null when the failure came before BeginTransaction, for example
                // while opening the connection or during validation.
                if (transaction != null)
                    transaction.Rollback();
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(AddAppUser));
            }
            finally
            {
                // Runs on every path, including the early returns after the connection was opened.
                _conn.Close();
            }
            return response;
        }

        /// <summary>
        /// The response starts as Fail, so a passing check still comes back as Fail. Only the Error
        /// status marks the case where ReceiveAllPtwNotifications is true while SeeAllPtws is false
        /// or null.
        /// </summary>
        private BaseResponse ValidateNotificationFlags(AddAllUserTypeRequest regRequest)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            if (regRequest.ReceiveAllPtwNotifications == true && regRequest.SeeAllPtws != true)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "ReceiveAllPtwNotifications can only be true if SeeAllPtws is true";
            }

            return response;
        }

        public async System.Threading.Tasks.Task<BaseResponse> AddAllUserTypes(AddAllUserTypeRequest regRequest)
        {
            return await AddAllUserTypesInternal(regRequest, false);
        }

        /// <summary>
        /// Changes OrgId on _currentUserDetails for this instance rather than only for this call,
        /// and passes true where AddAllUserTypes passes false.
        /// </summary>
        public async System.Threading.Tasks.Task<BaseResponse> CreateDomainUser(int orgId, AddAllUserTypeRequest regRequest)
        {
            _currentUserDetails.OrgId = orgId;
            return await AddAllUserTypesInternal(regRequest, true);
        }
    }

}

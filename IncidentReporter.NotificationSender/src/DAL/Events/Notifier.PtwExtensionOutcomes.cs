/*
 * Tells the people around a permit to work that its extension was reviewed or rejected, over
 * WhatsApp, e-mail and app push. Both methods of this partial Notifier take the same path. They
 * deserialize the user-id lists and channel preferences, keep only the direct recipients who are
 * active in the organisation, and resolve the organisation's display names for the permit statuses
 * before messaging each user. Users who were sent an e-mail are collected and recorded afterwards
 * as one module notification. Push notifications go last, to devices looked up from a wider set of
 * user ids, with a subject and body filled from application settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IncidentReporter.DAL.Repositories;
using NLog;
using IncidentReporter.DAL.Models;
using System.Configuration;
using Newtonsoft.Json;
using Twilio;
using Twilio.Types;
using Twilio.Rest.Api.V2010.Account;
using IncidentReporter.NotificationSender.Helpers;
using Newtonsoft.Json.Linq;
using IncidentReporter.NotificationSender.Models;

namespace IncidentReporter.NotificationSender.DAL.Events
{
    public partial class Notifier : PelrivoHelper
    {
        #region SendNotificationToAllExceptReviewerForExtendedPTW
        /// <summary>
        /// Handles the reviewed-extension case. stringUserIds names the direct recipients who may
        /// get WhatsApp and e-mail. stringPrevStateUserIds only widens the set of users whose
        /// devices get the push notification.
        /// </summary>
        public void SendNotificationToAllExceptReviewerForExtendedPTW(string eventName, long ptwId, string permitToWorkUId, string stringUserIds, string stringPrevStateUserIds, string durationInHours, string approverDisplayName, long orgId,
            string jobType, string statusChangeUserDisplayName, string statusChangedTime, string startDate, string workLocation, string siteName, string modeOfNotifications, string customStatusJson)
        {
            var userSvc = new UsersRepo(connectionString);
            var userDeviceSvc = new UserDeviceRepo(connectionString);
            var generalNotificationService = new GeneralNotificationSettingService(connectionString);
            var preferredCommunication = JsonConvert.DeserializeObject<PreferredCommunication>(modeOfNotifications);
            // For mentioned reviewer 
            var userIds = DeserializeUserIds(stringUserIds);
            // For previous state
            var prevStateUserIds = DeserializeUserIds(stringPrevStateUserIds);

            // Union drops duplicate ids. It is taken before the active-user filter below, so that
            // filter narrows userIds here but not the push targets.
            var allUserIds = userIds.Union(prevStateUserIds).ToList();

            // The module id is looked up by this fixed name and is only used when the module
            // notification for sent e-mails is written.
            var moduleId = new TaltetorRepo(connectionString).GetMimetoModuleIdByModuleName("Permit to work");
            // WhatsApp and e-mail go only to users who pass this filter and whose details are then
            // loaded.
            userIds = GetActiveUserIdsForOrganisation(userIds, (int)orgId);
            var userDetails = userSvc.GetUserDetailsByIds(userIds);
            List<UserDeviceDBO> targetdUserDevices = new List<UserDeviceDBO>();
            // Devices are chosen by event name and organisation from allUserIds. The loop at the
            // end of the method sends one push per returned entry.
            targetdUserDevices = GetTargetedUserDevices(eventName, (int)orgId, allUserIds);
            // Created here but filled only after the per-user loop, with the formatted body and
            // the permit link.
            NotificationDBO notification = new NotificationDBO();
            var appNotificationSubject = ConfigurationManager.AppSettings["EXTENDED_PTW_REVIEWED_SUBJECT"];
            var appNotificationBody = ConfigurationManager.AppSettings["EXTENDED_PTW_REVIEWED_TEMPLATE_BODY"];
            // A format string with four slots, filled for each user with the past-tense status,
            // the changer's name, the duration in hours and the change time.
            var ptwExtensionApproveStatus = ConfigurationManager.AppSettings["PTW_EXTENSION_STATUS_FORMAT"];

            var orgLogoTag = HelperExtensions.GetOrganisationLogo(Convert.ToInt32(orgId), connectionString);
            // The same link goes into the WhatsApp and e-mail parameters, the stored module
            // notification and the push LinkUrl.
            var ptwLink = BuildPtwLink(Convert.ToInt64(orgId), Convert.ToInt64(ptwId));
            // A blank customStatusJson gives an empty list, so both lookups below return null and
            // the literal fallbacks apply.
            var ptwCustomStatus = string.IsNullOrWhiteSpace(customStatusJson) ? new List<PtwCustomStatus>() : JsonConvert.DeserializeObject<List<PtwCustomStatus>>(customStatusJson);
            // The organisation may rename statuses. The requested-extension status supplies the
            // past-tense label, and the issued-extension status supplies the present-tense next
            // action. For example, with no custom statuses the text reads 'Extension reviewed' and
            // the action reads 'Start work'.
            var pendingReviewStatus = ptwCustomStatus.FirstOrDefault(s => s.StatusId == (int)WorkPermitStatus.ExtRequested);
            var startWorkStatus = ptwCustomStatus.FirstOrDefault(s => s.StatusId == (int)WorkPermitStatus.ExtIssued);
            string pendingReviewStatusPastTense = pendingReviewStatus?.PastTenseName ?? "Extension reviewed";
            string startWorkStatusPresentTense = startWorkStatus?.PresentTenseName ?? "Start work";
            // These hold the ids of users whose e-mail was sent and the rendered template for each
            // of them. Both feed the single module notification written after the loop.
            var custumsUserIds = new List<int>();
            var templateByUser = new Dictionary<int, string>();
            PelrivoHelper.LogInfo("Starting Execution for whatsapp notification for all");

            foreach (UserDBO user in userDetails)
            {
                // The WhatsApp number is preferred over the mobile number. Either one is prefixed
                // with the country code and every '+' is removed. For example, code '+1' and
                // number '5550100' give '15550100'.
                var userMobileNumber = !string.IsNullOrWhiteSpace(user.WhatsAppNumber) ? $"{user.CountryCode}{user.WhatsAppNumber}".Replace("+", "") :
                 $"{user.CountryCode}{user.MobileNumber}".Replace("+", "");
                // A user is skipped only when the country code and the chosen number are both
                // blank and e-mail is not enabled. A country code alone still counts as a number.
                if (string.IsNullOrWhiteSpace(userMobileNumber) && !(preferredCommunication != null && preferredCommunication.Email))
                    continue;
                {
                    // A blank work location is replaced by a single space before it goes into the
                    // message parameters.
                    var pushParams = new PushParameters(permitToWorkUId, startDate, jobType, siteName, !string.IsNullOrWhiteSpace(workLocation) ? workLocation : " ",
                        string.Format(ptwExtensionApproveStatus, pendingReviewStatusPastTense, statusChangeUserDisplayName, durationInHours, statusChangedTime),
                        startWorkStatusPresentTense, ptwLink);
                    _objLogger.Debug($"Sending notification to requester regarding permit to work {ptwId.ToString()}");
                    // A missing preference object counts as WhatsApp allowed, so a user with no
                    // stored preferences still gets WhatsApp if they have a number.
                    if ((preferredCommunication == null || preferredCommunication.Whatsapp) && !string.IsNullOrWhiteSpace(userMobileNumber))
                    {
                        WhatsappHelper.SendWhatsAppMessage(WhatsAppEvents.ptw_generic_status_template_v4.ToString(), pushParams, userMobileNumber);
                    }
                    // E-mail needs three things: an explicit Email preference (a null preference
                    // sends none), a non-blank address, and the user's general setting for
                    // request-status changes. The user's Id must be set, because .Value is read.
                    if ((preferredCommunication != null && preferredCommunication.Email) && !string.IsNullOrWhiteSpace(user.Email) && generalNotificationService.CheckIfUserAllowed(user.Id.Value, GeneralNotificationType.PtwRequestStatusChanged, connectionString))
                    {
                        // The subject slots are the duration, the permit UId, the lower-cased
                        // past-tense status and the changer's name. The sender address comes from
                        // the organisation mapping, or the type's default when the organisation
                        // has no entry.
                        var result = EmailHelper.SendEmail(ConfigurationManager.AppSettings["PTW_GENERIC_EMAIL_TEMPLATE"],
                          string.Format(ConfigurationManager.AppSettings["PTW_EXTENSION_GENERIC_SUBJECT"], durationInHours, permitToWorkUId, pendingReviewStatusPastTense.ToLower(), statusChangeUserDisplayName),
                          pushParams, user.Email, string.Empty, null, null, null, organisationEmailFromMappings.GetValueOrDefault((int)orgId), orgLogoTag);
                        // Only confirmed sends are recorded. A null result, or isSent false,
                        // leaves the user out of the module notification.
                        if (result != null && result.isSent)
                        {
                            custumsUserIds.Add(user.Id.Value);
                            if (!string.IsNullOrWhiteSpace(result.TemplateContent))
                            {
                                // Assigning through the indexer means a repeated id keeps the last
                                // template instead of throwing.
                                templateByUser[user.Id.Value] = result.TemplateContent;
                            }
                        }
                    }
                }
            }

            #region Create Notifications
            // Skipped when no e-mail was sent. One call covers all recipients, and the first id is
            // also passed as a separate argument.
            if (custumsUserIds.Any())
            {
                AddUserModuleNotificationHelper.AddUserModuleNotification(Convert.ToInt32(orgId), Convert.ToInt32(ptwId), custumsUserIds, templateByUser, moduleId, UserModuleNotificationType.Email, custumsUserIds.FirstOrDefault(), connectionString, ptwLink);
            }
            #endregion
            
            PelrivoHelper.LogInfo("# Preparing notification body #");
            PelrivoHelper.LogInfo($" # Push Subject for Issuer {permitToWorkUId}");
            //Send push notifications.
            appNotificationSubject = string.Format(appNotificationSubject, permitToWorkUId);
            PelrivoHelper.LogInfo($" # string body {statusChangeUserDisplayName}, {durationInHours}, {permitToWorkUId}");
            // The body slots are the changer's name, the fixed word 'Reviewed' (not the custom
            // status name), the duration and the permit UId.
            appNotificationBody = string.Format(appNotificationBody, statusChangeUserDisplayName, "Reviewed", durationInHours, permitToWorkUId);
            notification.Description = appNotificationBody;
            notification.LinkUrl = ptwLink;
            //Push notification properties.
            var pushNotificationObj = new PushNotificationProperties
            {
                PermitToWorkId = ptwId,
                OrganisationId = Convert.ToInt32(orgId),
                NotificationType = NotificationType.PTW_GENERAL_NOTIFICATION
            };

            // The same notification, subject and properties objects are reused for every device.
            // Null entries and failed sends are only logged, and the loop carries on with the next
            // device.
            foreach (UserDeviceDBO userDevice in targetdUserDevices)
            {
                PelrivoHelper.LogInfo("# Checking for device existence #");
                if (userDevice != null)
                {
                    PelrivoHelper.LogInfo("# User device exists #");
                    _objLogger.Debug($"Sending notification for permit to work: {ptwId.ToString()}");
                    var output = AwsHelper.SendAppNotification(userDevice, notification, appNotificationSubject, connectionString, pushNotificationObj);

                    if (output == false)
                    {
                        PelrivoHelper.LogInfo("# Push notification did not send #");
                    }
                    else
                    {
                        PelrivoHelper.LogInfo("# Push notification sent #");
                    }
                }
                else
                {
                    PelrivoHelper.LogInfo("# No device exists #");
                }
            }
        }
        #endregion

        #region SendNotificationToAllForExtensionRejectedStatus
        /// <summary>
        /// Handles the rejected-extension case. Here stringReceiveAllPtwUserIds widens the push
        /// set, and rejectionReason is carried into both the per-user status text and the push
        /// body.
        /// </summary>
        public void SendNotificationToAllForExtensionRejectedStatus(string eventName, long ptwId,
            string permitToWorkUId, string stringUserIds, string stringReceiveAllPtwUserIds, string durationInHours, long orgId,string jobType,
            string statusChangeUserDisplayName, string statusChangedTime, string startDate, string workLocation, string rejectionReason, string siteName, string modeOfNotifications, string customStatusJson)
        {
            var userSvc = new UsersRepo(connectionString);
            var userDeviceSvc = new UserDeviceRepo(connectionString);
            var generalNotificationService = new GeneralNotificationSettingService(connectionString);
            List<UserDBO> userDetails = new List<UserDBO>();
            List<int?> userIds = DeserializeUserIds(stringUserIds);
            var receiveAllPtwUserIds = DeserializeUserIds(stringReceiveAllPtwUserIds);
            var allUserIds = userIds.Union(receiveAllPtwUserIds).ToList();
            List<UserDeviceDBO> targetdUserDevices = new List<UserDeviceDBO>();
            var preferredCommunication = JsonConvert.DeserializeObject<PreferredCommunication>(modeOfNotifications);
            int moduleId = new TaltetorRepo(connectionString).GetMimetoModuleIdByModuleName("Permit to work");
            // When the direct list is empty, nothing is looked up. userDetails and the device list
            // stay empty, so no WhatsApp, e-mail or push is sent, not even to users listed only in
            // receiveAllPtwUserIds.
            if (userIds != null && userIds.Any())
            {
                userIds = GetActiveUserIdsForOrganisation(userIds, (int)orgId);
                userDetails = userSvc.GetUserDetailsByIds(userIds);
                targetdUserDevices = GetTargetedUserDevices(eventName, (int)orgId, allUserIds);
            }
            var ptwLink = BuildPtwLink(Convert.ToInt64(orgId), Convert.ToInt64(ptwId));

            var orgLogoTag = HelperExtensions.GetOrganisationLogo(Convert.ToInt32(orgId), connectionString);

            // A format string with five slots: the past-tense status, the changer's name, the
            // duration, the change time and the rejection reason.
            var ptwExtensionRejected = ConfigurationManager.AppSettings["PTW_EXT_REJECTED_STATUS_FORMAT"];
            var ptwCustomStatus = string.IsNullOrWhiteSpace(customStatusJson) ? new List<PtwCustomStatus>() : JsonConvert.DeserializeObject<List<PtwCustomStatus>>(customStatusJson);
            // The rejected status supplies the past-tense label and the request-again status
            // supplies the next action. For example, with no custom statuses the text reads
            // 'Extension rejected' and the action reads 'Request again'.
            var rejectedStatus = ptwCustomStatus.FirstOrDefault(s => s.StatusId == (int)WorkPermitStatus.ExtRejected);
            var requestAgainStatus = ptwCustomStatus.FirstOrDefault(s => s.StatusId == (int)WorkPermitStatus.RequestAgain);
            string rejectedStatusPastTense = rejectedStatus?.PastTenseName ?? "Extension rejected";
            string requestAgainStatusPresentTense = requestAgainStatus?.PresentTenseName ?? "Request again";

            var customUserIds = new List<int>();
            var templateByUser = new Dictionary<int, string>();
            _objLogger.Debug("Executing sending notification for extension rejection status through whatsapp");
            foreach (UserDBO user in userDetails)
            {
                var userMobileNumber = !string.IsNullOrWhiteSpace(user.WhatsAppNumber) ? $"{user.CountryCode}{user.WhatsAppNumber}".Replace("+", "") :
                 $"{user.CountryCode}{user.MobileNumber}".Replace("+", "");
                // The same skip rule as in the reviewed flow: a user is dropped only when the
                // number is blank and e-mail is not preferred.
                if (string.IsNullOrWhiteSpace(userMobileNumber) && !(preferredCommunication != null && preferredCommunication.Email))
                    continue;
                {
                    var pushParams = new PushParameters(permitToWorkUId, startDate, jobType, siteName, !string.IsNullOrWhiteSpace(workLocation) ? workLocation : " ",
                        string.Format(ptwExtensionRejected,rejectedStatusPastTense, statusChangeUserDisplayName, durationInHours, statusChangedTime, rejectionReason), requestAgainStatusPresentTense, ptwLink);
                    _objLogger.Debug($"Sending notification for extension rejection status regarding permit to work with Id: {ptwId.ToString()}");

                    // As in the reviewed flow, null preferences mean WhatsApp is allowed and
                    // e-mail is not.
                    if ((preferredCommunication == null || preferredCommunication.Whatsapp) && !string.IsNullOrWhiteSpace(userMobileNumber))
                    {
                        WhatsappHelper.SendWhatsAppMessage(WhatsAppEvents.ptw_generic_status_template_v4.ToString(), pushParams, userMobileNumber);
                    }

                    if ((preferredCommunication != null && preferredCommunication.Email) && !string.IsNullOrWhiteSpace(user.Email) && generalNotificationService.CheckIfUserAllowed(user.Id.Value, GeneralNotificationType.PtwRequestStatusChanged, connectionString))
                    {
                        // The subject uses the literal word 'rejected' in the status slot, not the
                        // organisation's custom label that the message parameters carry.
                        var result = EmailHelper.SendEmail(ConfigurationManager.AppSettings["PTW_GENERIC_EMAIL_TEMPLATE"],
                         string.Format(ConfigurationManager.AppSettings["PTW_EXTENSION_GENERIC_SUBJECT"], durationInHours, permitToWorkUId, "Rejected".ToLower(), statusChangeUserDisplayName),
                         pushParams, user.Email, string.Empty, null, null, null, organisationEmailFromMappings.GetValueOrDefault((int)orgId), orgLogoTag);
                        if (result != null && result.isSent)
                        {
                            customUserIds.Add(user.Id.Value);
                            if (!string.IsNullOrWhiteSpace(result.TemplateContent))
                            {
                                templateByUser[user.Id.Value] = result.TemplateContent;
                            }
                        }
                    }
                }
            }

            #region Create Notification
            // Written only when at least one e-mail was confirmed sent, as one record covering
            // every such user.
            if (customUserIds.Any())
            {
                AddUserModuleNotificationHelper.AddUserModuleNotification(Convert.ToInt32(orgId), Convert.ToInt32(ptwId), customUserIds, templateByUser, moduleId, UserModuleNotificationType.Email, customUserIds.FirstOrDefault(), connectionString, ptwLink);
            }
            #endregion

            #region Notification content
            PelrivoHelper.LogInfo("Starting Execution for push notification for extension rejection status");
            //Prepare notification.
            var notification = new NotificationDBO();
            var appNotificationSubject = ConfigurationManager.AppSettings["PERMIT_TO_WORK_EXTENSION_REJECTED_SUBJECT"];
            var appNotificationBody = ConfigurationManager.AppSettings["PERMIT_TO_WORK_EXTENSION_REJECTED_TEMPLATE_BODY"];

            PelrivoHelper.LogInfo("# Preparing notification body #");
            PelrivoHelper.LogInfo($" # Push Subject for Issuer {permitToWorkUId}");
            //Send push notifications.
            appNotificationSubject = string.Format(appNotificationSubject, permitToWorkUId);
            PelrivoHelper.LogInfo($" # string body {statusChangeUserDisplayName},{permitToWorkUId}, {rejectionReason}");
            // The body slots here are the changer's name, the permit UId and the rejection reason,
            // a different order from the reviewed body.
            appNotificationBody = string.Format(appNotificationBody, statusChangeUserDisplayName, permitToWorkUId, rejectionReason);
            notification.Description = appNotificationBody;
            notification.LinkUrl = ptwLink;
            //Push notification properties.
            var pushNotificationObj = new PushNotificationProperties
            {
                PermitToWorkId = ptwId,
                OrganisationId = Convert.ToInt32(orgId),
                NotificationType = NotificationType.PTW_GENERAL_NOTIFICATION
            };

            // Mirrors the reviewed flow: the shared objects are reused for each device, and null
            // entries and failed sends are only logged.
            foreach (UserDeviceDBO userDevice in targetdUserDevices)
            {
                PelrivoHelper.LogInfo("# Checking for device existence #");
                if (userDevice != null)
                {
                    PelrivoHelper.LogInfo("# User device exists #");
                    _objLogger.Debug($"Sending extension rejected status for permit to work with Id: {ptwId.ToString()}");
                    var output = AwsHelper.SendAppNotification(userDevice, notification, appNotificationSubject, connectionString, pushNotificationObj);
                    if (output == false)
                    {
                        PelrivoHelper.LogInfo("# Push notification did not send #");
                    }
                    else
                    {
                        PelrivoHelper.LogInfo("# Push notification sent #");
                    }
                }
                else
                {
                    PelrivoHelper.LogInfo("# No device exists #");
                }
            }
            #endregion
        }
        #endregion
    }
}

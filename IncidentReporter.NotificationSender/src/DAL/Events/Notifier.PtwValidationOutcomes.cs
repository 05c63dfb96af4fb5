/*
 * Sends permit-to-work messages over WhatsApp, email and app push when a validation is issued or
 * rejected. Each public method turns three serialized user id lists into two audiences. Issuers,
 * narrowed to active members of the organisation, get WhatsApp and email. Push messages go to
 * devices found for the union of all three lists. Status wording comes from an optional custom
 * status list with built-in English fallbacks, and templates and subjects come from application
 * settings. Successful emails are recorded per user before any push is sent, and the private
 * helpers narrow id lists to active members or check site access.
 */
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.NotificationSender.Helpers;
using IncidentReporter.NotificationSender.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;

namespace IncidentReporter.NotificationSender.DAL.Events
{
    public partial class Notifier : PelrivoHelper
    {
        /// <summary>
        /// Notifies about an issued validation. ptwId and orgId are narrowed to int in several
        /// places: Convert.ToInt32 throws on values outside int range, and the plain (int) casts
        /// wrap in an unchecked context.
        /// </summary>
        public void SendNotificationForValidationIssued(string eventName, long ptwId, string permitToWorkUId, string stringUserIds,
            string stringPrevStateUserIds, string stringReceieveAllPtwUserIds, long orgId,
            string jobType, string statusChangeUserDisplayName, string statusChangedTime, string startDate, string workLocation, string siteName
            , string assignToUserDisplayName, string nextStatus, string modeOfNotifications, string customStatusJson)
        {
            UsersRepo usersRepo = new UsersRepo(connectionString);
            UserDeviceRepo userDeviceRepo = new UserDeviceRepo(connectionString);
            // A null result here means no stated preference. WhatsApp is then still sent, but
            // email never is.
            var preferredCommunication = JsonConvert.DeserializeObject<PreferredCommunication>(modeOfNotifications);
            var validationIssuersUserIds = DeserializeUserIds(stringUserIds);
            List<int?> validationIssuersWhoAreNotAssigneeUserIds = DeserializeUserIds(stringPrevStateUserIds);
            List<int?> receiveAllPtwWhichAreNotAssigneesPrevStatusUserIds = DeserializeUserIds(stringReceieveAllPtwUserIds);
            // Union removes duplicates and keeps first-seen order. For example, [1,2], [2,3] and
            // [3] become [1,2,3]. Unlike the issuer list, this union is not filtered by active
            // membership.
            List<int?> receiveAllPtwAndPreviousStateUserIds = validationIssuersUserIds.Union(validationIssuersWhoAreNotAssigneeUserIds.Union(receiveAllPtwWhichAreNotAssigneesPrevStatusUserIds)).ToList();
            TaltetorRepo taltetorRepo = new TaltetorRepo(connectionString);
            // The module id is only used when recording sent emails further down.
            int moduleId = taltetorRepo.GetMimetoModuleIdByModuleName("Permit to work");

            // Only this issuer list is narrowed to active organisation members, and it alone
            // decides who gets WhatsApp and email.
            validationIssuersUserIds = GetActiveUserIdsForOrganisation(validationIssuersUserIds, (int)orgId);

            List<UserDBO> userDetails = usersRepo.GetUserDetailsByIds(validationIssuersUserIds);

            List<UserDeviceDBO> userDevices = new List<UserDeviceDBO>();
            // Push targets depend on the event name and the unfiltered union, so the push audience
            // can include users who are not in the issuer list.
            userDevices = GetTargetedUserDevices(eventName, (int)orgId, receiveAllPtwAndPreviousStateUserIds);
            NotificationDBO notification = new NotificationDBO();
            string subject = ConfigurationManager.AppSettings["VALIDATION_PERMIT_TO_WORK_ISSUED_SUBJECT"];
            string bodyTemplate = ConfigurationManager.AppSettings["VALIDATION_PERMIT_TO_WORK_ISSUED_TEMPLATE_BODY"];
            // The status format is filled with the status label, the changing user's name and the
            // change time, in that order.
            var ptwStatusBodyTemplate = ConfigurationManager.AppSettings["PTW_STATUS_FORMAT"];
            var ptwLink = BuildPtwLink(Convert.ToInt64(orgId), Convert.ToInt64(ptwId));
            // Blank or missing JSON yields an empty list, so every lookup below returns null and
            // each label falls back to its built-in text.
            var customStatusList = !string.IsNullOrWhiteSpace(customStatusJson) ? 
                JsonConvert.DeserializeObject<List<PtwCustomStatus>>(customStatusJson): 
                new List<PtwCustomStatus>();
            // Each lookup takes the first entry with a matching StatusId, so later entries with
            // the same id are ignored.
            var validationIssuedStatus = customStatusList.FirstOrDefault(s => s.StatusId == (int)WorkPermitStatus.ValidationIssued);
            var approveValidationStatus = customStatusList.FirstOrDefault(s => s.StatusId == (int)WorkPermitStatus.ValidationApproved);
            var startWorkStatus = customStatusList.FirstOrDefault(s => s.StatusId == (int)WorkPermitStatus.StartWork);

            var validationIssuedStatusString = validationIssuedStatus?.PastTenseName ?? "Validation issued";
            var approveValidationStatusString = approveValidationStatus?.PresentTenseName ?? "Approve validation";
            var approvedValidationStatusString = approveValidationStatus?.PresentTenseName ?? "Approved";
            List<int> userModuleNotificationDbList = new List<int>();
            // Maps a user id to the rendered email content returned by the send. A second write
            // for the same id replaces the first.
            Dictionary<int, string> emailContentMap = new Dictionary<int, string>();
            WorkPermitStatus parsedNextStatus;
            // Enum.TryParse accepts an exact member name or a numeric string. A parsed status is
            // then looked up in the custom list, and a hit replaces both next-action labels below:
            // present tense for the message, past tense for the push body.
            var nextStatusInMsg = Enum.TryParse(nextStatus, out parsedNextStatus)
                ? customStatusList.FirstOrDefault(s => s.StatusId == (int)parsedNextStatus)
                : null;
            if(nextStatusInMsg != null)
            {
                approveValidationStatusString = nextStatusInMsg.PresentTenseName;
                approvedValidationStatusString = nextStatusInMsg.PastTenseName;
            }

            // Reached only when the label is null or empty, because the ?? fallbacks above replace
            // only null. That happens when a matched custom status has a blank present-tense name.
            // The literal nextStatus then chooses a default pair, and "Start work" is compared as
            // text with a space.
            if (string.IsNullOrEmpty(approveValidationStatusString))
            {
                if (nextStatus == WorkPermitStatus.ValidationApproved.ToString())
                {
                    approveValidationStatusString = "Approve validation";
                    approvedValidationStatusString = "Approved";
                }
                else if (nextStatus == "Start work")
                {
                    approveValidationStatusString = startWorkStatus?.PresentTenseName ?? "Start work";
                    approvedValidationStatusString = "Issued";
                }
            }
            PelrivoHelper.LogInfo("Starting Execution for whatsapp notification for all");
            foreach (var u in userDetails)
            {
                // A WhatsApp number wins over the mobile number, the country code is prefixed and
                // every "+" is removed. For example, "+1" and "5550100" become "15550100". If all
                // parts are null the result is an empty string.
                var mobileNumber = !string.IsNullOrWhiteSpace(u.WhatsAppNumber) ? (u.CountryCode + u.WhatsAppNumber).Replace("+", "") : (u.CountryCode + u.MobileNumber).Replace("+", "");
                // A user is skipped only when no number could be built and email is not preferred.
                if (!string.IsNullOrWhiteSpace(mobileNumber) || (preferredCommunication != null && preferredCommunication.Email))
                {
                    // A non-blank assignee name selects the assigned template, which adds
                    // AssignedTo; otherwise the generic status template is used. Location becomes
                    // a single space when blank.
                    if (!string.IsNullOrWhiteSpace(assignToUserDisplayName))
                    {
                        var valuesObject = new { PTWUId = permitToWorkUId, StartDate = startDate, JobType = jobType, Site = siteName, Location = !string.IsNullOrWhiteSpace(workLocation) ? workLocation : " ", Status = string.Format(ptwStatusBodyTemplate, validationIssuedStatusString, statusChangeUserDisplayName, statusChangedTime), NextAction = approveValidationStatusString, AssignedTo = assignToUserDisplayName, ReqLink = ptwLink };
                        _objLogger.Debug("Sending notification to issuers of the comapny regarding permit to work " + ptwId);

                        // WhatsApp goes out when there is no preference object or WhatsApp is
                        // enabled, and only if a number exists.
                        if ((preferredCommunication == null || preferredCommunication.Whatsapp) && !string.IsNullOrWhiteSpace(mobileNumber))
                        {
                            WhatsappHelper.SendWhatsAppMessage(WhatsAppEvents.ptw_assigned_to_generic_template_v4.ToString(), valuesObject, mobileNumber);
                        }
                        if (preferredCommunication != null && preferredCommunication.Email && !string.IsNullOrWhiteSpace(u.Email))
                        {
                            // The subject format gets the permit UId, the lower-cased status label
                            // and the changing user's name. The last argument is the
                            // organisation's mapped sender address.
                            var response = EmailHelper.SendEmail(ConfigurationManager.AppSettings["PTW_ASSIGNED_TO_GENERIC_TEMPLATE"],
                                string.Format(ConfigurationManager.AppSettings["PTW_VALIDATION_GENERIC_SUBJECT"], permitToWorkUId, validationIssuedStatusString.ToLower(), statusChangeUserDisplayName), valuesObject, u.Email, string.Empty, null, null, null, organisationEmailFromMappings.GetValueOrDefault((int)orgId));
                            // Only confirmed sends are collected, so users whose email failed get
                            // no record.
                            if (response != null && response.isSent)
                            {
                                userModuleNotificationDbList.Add((int)u.Id);
                                if (!string.IsNullOrWhiteSpace(response.TemplateContent))
                                {
                                    emailContentMap[(int)u.Id] = response.TemplateContent;
                                }
                            }
                        }
                    }
                    else
                    {
                        // This is the unassigned variant. It differs from the branch above only by
                        // the missing AssignedTo field and by its WhatsApp and email templates.
                        var valuesObject = new { PTWUId = permitToWorkUId, StartDate = startDate, JobType = jobType, Site = siteName, Location = !string.IsNullOrWhiteSpace(workLocation) ? workLocation : " ", Status = string.Format(ptwStatusBodyTemplate, validationIssuedStatusString, statusChangeUserDisplayName, statusChangedTime), NextAction = approveValidationStatusString, ReqLink = ptwLink };
                        _objLogger.Debug("Sending notification to issuers of the comapny regarding permit to work " + ptwId);

                        if ((preferredCommunication == null || preferredCommunication.Whatsapp) && !string.IsNullOrWhiteSpace(mobileNumber))
                        {
                            WhatsappHelper.SendWhatsAppMessage(WhatsAppEvents.ptw_generic_status_template_v4.ToString(), valuesObject, mobileNumber);
                        }

                        if (preferredCommunication != null && preferredCommunication.Email && !string.IsNullOrWhiteSpace(u.Email))
                        {
                            var response = EmailHelper.SendEmail(ConfigurationManager.AppSettings["PTW_GENERIC_EMAIL_TEMPLATE"],
                                string.Format(ConfigurationManager.AppSettings["PTW_VALIDATION_GENERIC_SUBJECT"], permitToWorkUId, validationIssuedStatusString.ToLower(), statusChangeUserDisplayName), valuesObject, u.Email, string.Empty, null, null, null, organisationEmailFromMappings.GetValueOrDefault((int)orgId));
                            if (response != null && response.isSent)
                            {
                                userModuleNotificationDbList.Add((int)u.Id);
                                if (!string.IsNullOrWhiteSpace(response.TemplateContent))
                                {
                                    emailContentMap[(int)u.Id] = response.TemplateContent;
                                }
                            }
                        }
                    }
                }
            }
            // One batch record of type Email is written only if at least one email succeeded.
            // WhatsApp sends are not recorded here.
            if (userModuleNotificationDbList.Any())
            {
                AddUserModuleNotificationHelper.AddUserModuleNotification(Convert.ToInt32(orgId),
                    Convert.ToInt32(ptwId), userModuleNotificationDbList, emailContentMap, moduleId, UserModuleNotificationType.Email, userModuleNotificationDbList.FirstOrDefault(), connectionString, ptwLink);
            }
            PelrivoHelper.LogInfo("Starting Execution for push notification for all");
            PelrivoHelper.LogInfo("# Preparing notification body #");
            PelrivoHelper.LogInfo(" # Push Subject for Issuer " + permitToWorkUId);

            // The push subject takes the permit UId as its only format argument.
            subject = string.Format(subject, permitToWorkUId);
            PelrivoHelper.LogInfo(" # string body " + statusChangeUserDisplayName + ", " + permitToWorkUId);
            // The two push body settings take arguments in different orders: the end-status body
            // gets name, status and UId, while the default body gets name, UId and status. Each
            // setting's placeholders must match its order. In the default body an empty label
            // becomes ".".
            if (nextStatus == "Start work")
            {
                bodyTemplate = ConfigurationManager.AppSettings["VALIDATION_PERMIT_TO_WORK_END_STATUS_TEMPLATE_BODY"];
                bodyTemplate = string.Format(bodyTemplate, statusChangeUserDisplayName, approvedValidationStatusString.ToLower(), permitToWorkUId);
            }
            else
            {
                bodyTemplate = string.Format(bodyTemplate, statusChangeUserDisplayName, permitToWorkUId, (!string.IsNullOrWhiteSpace(approvedValidationStatusString) ? approvedValidationStatusString.ToLower() : "."));
            }
            notification.Description = bodyTemplate;
            notification.LinkUrl = ptwLink;

            // The same properties object and notification are reused for every device.
            var notificationProperties = new PushNotificationProperties
            {
                PermitToWorkId = ptwId,
                OrganisationId = (int)orgId,
                NotificationType = NotificationType.PTW_GENERAL_NOTIFICATION
            };
            // A null device or a failed send is only logged and the loop moves on to the next
            // device.
            foreach (var userDevice in userDevices)
            {
                PelrivoHelper.LogInfo("# Checking for device existence #");
                if (!(userDevice is null))
                {
                    PelrivoHelper.LogInfo("# User device exists #");
                    _objLogger.Debug("Sending notification for permit to work: " + ptwId.ToString());
                    bool status = AwsHelper.SendAppNotification(userDevice, notification, subject, connectionString, notificationProperties);
                    if (!status)
                    {
                        PelrivoHelper.LogInfo("# Push notification did not send #");
                        continue;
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

        /// <summary>
        /// Notifies about a rejected validation request. Unlike the issued path, it always uses the
        /// generic template and a fixed "Request again" next action, and the rejection reason
        /// appears in both the status text and the push body.
        /// </summary>
        public void SendNotificationForRejectingValidationRequestToAllExceptApproved(string eventName, long ptwId, string permitToWorkUId, string stringUserIds, string stringPrevStateUserIds, string stringReceieveAllPtwUserIds,
            long orgId, string jobType, string statusChangeUserDisplayName, string statusChangedTime,
            string startDate, string workLocation, string rejectionReason, string siteName, string modeOfNotifications, string customStatusJson)
        {
            UsersRepo usersRepo = new UsersRepo(connectionString);
            UserDeviceRepo userDeviceRepo = new UserDeviceRepo(connectionString);
            List<UserDBO> userDetails = new List<UserDBO>();
            var preferredCommunication = JsonConvert.DeserializeObject<PreferredCommunication>(modeOfNotifications);
            var validationIssuersUserIds = DeserializeUserIds(stringUserIds);
            List<int?> validationIssuersWhoAreNotAssigneeUserIds = DeserializeUserIds(stringPrevStateUserIds);
            List<int?> receiveAllPtwWhichAreNotAssigneesPrevStatusUserIds = DeserializeUserIds(stringReceieveAllPtwUserIds);
            List<int?> receiveAllPtwAndPreviousStateUserIds = validationIssuersUserIds.Union(validationIssuersWhoAreNotAssigneeUserIds.Union(receiveAllPtwWhichAreNotAssigneesPrevStatusUserIds)).ToList();
            List<UserDeviceDBO> userDevices = new List<UserDeviceDBO>();
            TaltetorRepo taltetorRepo = new TaltetorRepo(connectionString);
            int moduleId = taltetorRepo.GetMimetoModuleIdByModuleName("Permit to work");
            List<int> userModuleNotificationDbList = new List<int>();
            Dictionary<int, string> emailContentMap = new Dictionary<int, string>();
            // User details and devices are loaded only when the issuer list is non-empty.
            // Otherwise both lists stay empty and nobody is notified, even ids that appear only in
            // the other two lists.
            if (validationIssuersUserIds != null && validationIssuersUserIds.Any())
            {
                validationIssuersUserIds = GetActiveUserIdsForOrganisation(validationIssuersUserIds, (int)orgId);
                userDetails = usersRepo.GetUserDetailsByIds(validationIssuersUserIds);
                userDevices = GetTargetedUserDevices(eventName, (int)orgId, receiveAllPtwAndPreviousStateUserIds);
            }
            var ptwLink = BuildPtwLink(Convert.ToInt64(orgId), Convert.ToInt64(ptwId));
            // This format gets a fourth argument, the rejection reason, after the label, name and
            // time.
            var ptwStatusBodyTemplate = ConfigurationManager.AppSettings["PTW_REJECTED_STATUS_FORMAT"];
            var customStatusList = !string.IsNullOrWhiteSpace(customStatusJson) ?
                JsonConvert.DeserializeObject<List<PtwCustomStatus>>(customStatusJson) :
                new List<PtwCustomStatus>();
            var validationRejectedStatus = customStatusList.FirstOrDefault(s => s.StatusId == (int)WorkPermitStatus.ValidationRejected);
            var cancelValidationStatus = customStatusList.FirstOrDefault(s => s.StatusId == (int)WorkPermitStatus.Cancelled);
            // Without a custom ValidationRejected entry the label is "Validation rejected". It is
            // lower-cased for the email subject.
            var validationRejectedString = validationRejectedStatus?.PastTenseName ?? "Validation rejected";
            var requestAgain = cancelValidationStatus?.PresentTenseName;

            _objLogger.Debug("Executing sending notification for validation request rejected through whatsapp");
            foreach (var u in userDetails)
            {
                // Numbers are normalised the same way as in the issued path: WhatsApp number
                // first, country code prefixed, "+" removed.
                var mobileNumber = !string.IsNullOrWhiteSpace(u.WhatsAppNumber) ? (u.CountryCode + u.WhatsAppNumber).Replace("+", "") : (u.CountryCode + u.MobileNumber).Replace("+", "");
                if (!string.IsNullOrWhiteSpace(mobileNumber) || (preferredCommunication != null && preferredCommunication.Email))
                {
                    var valuesObject = new { PTWUId = permitToWorkUId, StartDate = startDate, JobType = jobType, Site = siteName, Location = !string.IsNullOrWhiteSpace(workLocation) ? workLocation : " ", Status = string.Format(ptwStatusBodyTemplate, validationRejectedString, statusChangeUserDisplayName, statusChangedTime, rejectionReason), NextAction = "Request again", ReqLink = ptwLink };
                    _objLogger.Debug("Sending notification for extension rejection status regarding permit to work with Id: " + ptwId);
                    if ((preferredCommunication == null || preferredCommunication.Whatsapp) && !string.IsNullOrWhiteSpace(mobileNumber))
                    {
                        WhatsappHelper.SendWhatsAppMessage(WhatsAppEvents.ptw_generic_status_template_v4.ToString(), valuesObject, mobileNumber);
                    }

                    if (preferredCommunication != null && preferredCommunication.Email && !string.IsNullOrWhiteSpace(u.Email))
                    {
                        var response = EmailHelper.SendEmail(ConfigurationManager.AppSettings["PTW_GENERIC_EMAIL_TEMPLATE"],
                            string.Format(ConfigurationManager.AppSettings["PTW_VALIDATION_GENERIC_SUBJECT"], permitToWorkUId, validationRejectedString.ToLower(), statusChangeUserDisplayName), valuesObject, u.Email, string.Empty, null, null, null, organisationEmailFromMappings.GetValueOrDefault((int)orgId));
                        if (response != null && response.isSent)
                        {
                            userModuleNotificationDbList.Add((int)u.Id);
                            if (!string.IsNullOrWhiteSpace(response.TemplateContent))
                            {
                                emailContentMap[(int)u.Id] = response.TemplateContent;
                            }
                        }
                    }
                }
            }
            // As in the issued path, a record is written only when at least one email was
            // confirmed sent.
            if (userModuleNotificationDbList.Any())
            {
                AddUserModuleNotificationHelper.AddUserModuleNotification(Convert.ToInt32(orgId),
                    Convert.ToInt32(ptwId), userModuleNotificationDbList, emailContentMap, moduleId, UserModuleNotificationType.Email, userModuleNotificationDbList.FirstOrDefault(), connectionString, ptwLink);
            }
            PelrivoHelper.LogInfo("Starting Execution for push notification validation request rejection status");
            NotificationDBO notification = new NotificationDBO();
            string subject = ConfigurationManager.AppSettings["VALIDATION_PERMIT_TO_WORK_REJECTED_SUBJECT"];
            string bodyTemplate = ConfigurationManager.AppSettings["VALIDATION_PERMIT_TO_WORK_REJECTED_TEMPLATE_BODY"];
            PelrivoHelper.LogInfo("# Preparing notification body #");
            PelrivoHelper.LogInfo(" # Push Subject for Issuer " + permitToWorkUId);
            subject = string.Format(subject, permitToWorkUId);
            PelrivoHelper.LogInfo(" # string body " + statusChangeUserDisplayName + "," + permitToWorkUId + ", " + rejectionReason);
            // The rejected body template receives the name, the permit UId and the rejection
            // reason, in that order.
            bodyTemplate = string.Format(bodyTemplate, statusChangeUserDisplayName, permitToWorkUId, rejectionReason);
            notification.Description = bodyTemplate;
            notification.LinkUrl = ptwLink;
            var actionData = new PushNotificationProperties
            {
                PermitToWorkId = ptwId,
                OrganisationId = (int)orgId,
                NotificationType = NotificationType.PTW_GENERAL_NOTIFICATION
            };
            // Each device is tried independently. A null entry or failed send is logged and
            // skipped.
            foreach (var userDevice in userDevices)
            {
                PelrivoHelper.LogInfo("# Checking for device existence #");
                if (!(userDevice is null))
                {
                    PelrivoHelper.LogInfo("# User device exists #");
                    _objLogger.Debug($"Sending extension rejected status for permit to work with Id: {ptwId}");
                    bool status = AwsHelper.SendAppNotification(userDevice, notification, subject, connectionString, actionData);
                    if (!status)
                    {
                        PelrivoHelper.LogInfo("# Push notification did not send #");
                        continue;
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
        /// <summary>
        /// Returns true only when a site record with a positive Id exists for the user at the
        /// location. LocationId must hold a value, because casting a null int? to int throws
        /// InvalidOperationException.
        /// </summary>
        private bool CheckIfUserIdHasAccessToSite(int UserId, int? LocationId)
        {
            UsersRepo usersRepo = new UsersRepo(_conn);
            var site = usersRepo.GetIncidentSiteByUserIdAndLocationId(UserId, (int)LocationId);
            if (site != null && site.Id > 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Null or empty input returns a new empty list without a repository call. Otherwise the
        /// repository decides which ids are active in the organisation.
        /// </summary>
        private List<int> GetActiveUserIdsForOrganisation(List<int> userIds, int orgId)
        {
            if (userIds == null || !userIds.Any())
                return new List<int>();

            UsersRepo userRepo = new UsersRepo(_conn);
            return userRepo.GetActiveUserIdsInOrganisation(userIds, orgId);
        }
        /// <summary>
        /// Drops null ids, runs the int overload and widens the result back to int?. For example,
        /// [3, null, 7] queries [3, 7], and if only 7 is active the result is [7].
        /// </summary>
        private List<int?> GetActiveUserIdsForOrganisation(List<int?> userIds, int orgId)
        {
            if (userIds == null || !userIds.Any())
                return new List<int?>();

            return GetActiveUserIdsForOrganisation(userIds.Where(id => id.HasValue).Select(id => id.Value).ToList(), orgId).Select(id => (int?)id).ToList();
        }
    }
}

/*
 * Notifies users about a permit-to-work status change over WhatsApp, email and app push. The first
 * method handles a transition toward review, approval or starting work; the second handles a
 * reviewed permit that is now ready to start. Each method turns JSON strings into user id lists, a
 * notification preference and custom status names, then resolves display wording for the current
 * and next status. It then sends WhatsApp and email to each active user and records the delivered
 * emails as module notifications. Push messages go to the targeted devices. Both methods read the
 * class's connectionString to build their repositories.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using IncidentReporter.DAL.Models;
using IncidentReporter.NotificationSender.Helpers;
using IncidentReporter.NotificationSender.Models;
using Newtonsoft.Json;
using IncidentReporter.DAL.Repositories;
using NLog;


namespace IncidentReporter.NotificationSender.DAL.Events
{
    public partial class Notifier : PelrivoHelper
    {
        /// <summary>
        /// The user id lists, preferences, custom statuses and company emails arrive as JSON
        /// strings. workPermitStatus and nextStatus must be WorkPermitStatus member names, except
        /// that nextStatus may also be the literal "Start work". WhatsApp and email go to the
        /// active users in stringUserIds. Push goes to devices of the wider id union. Every address
        /// in companyUsersEmails gets an email at the end.
        /// </summary>
        public void SendNotificationToEitherReviewerOrApprover(string eventName, long ptwId, long orgId, string stringUserIds, string stringPrevStateUserIds,
            string stringReceieveAllPtwUserIds, string workPermitStatus, string jobType, string statusChangeUserDisplayName, string permitToWorkUId, string startDate,
            string statusChangedTime, string workLocation, string assignToUserDisplayName, string nextStatus, string siteName, string modeOfNotifications, string customStatusJson, string companyUsersEmails)
        {
            var ptwRepo = new PtwRepo(connectionString);
            var userRepo = new UsersRepo(connectionString);
            var userDeviceRepo = new UserDeviceRepo(connectionString);

            // If the JSON is the literal null, preferredCommunication is null. The checks below
            // then treat WhatsApp as on and email as off.
            PreferredCommunication preferredCommunication = JsonConvert.DeserializeObject<PreferredCommunication>(modeOfNotifications);
            var mimetoModuleID = new TaltetorRepo(connectionString).GetMimetoModuleIdByModuleName("Permit to work");

            var userIds = DeserializeUserIds(stringUserIds);
            var prevStateUserIds = DeserializeUserIds(stringPrevStateUserIds);
            var receiveAllPtwUserIds = DeserializeUserIds(stringReceieveAllPtwUserIds);
            // Union removes duplicates: [1,2] ∪ [2,3] ∪ [] gives [1,2,3]. This list is used only
            // to target push devices, so previous-state and receive-all users get push but not
            // WhatsApp or email.
            var exceptReviewUserIds = userIds.Union(prevStateUserIds).Union(receiveAllPtwUserIds).ToList();
            // A blank string yields an empty list, so the closing company email loop sends
            // nothing.
            List<string> companyEmailIds = string.IsNullOrWhiteSpace(companyUsersEmails) ? new List<string>() : JsonConvert.DeserializeObject<List<string>>(companyUsersEmails);
            
            PermitToWorkDBO permitToWork = ptwRepo.GetWorkPermitDetailsByPermitIdAndOrgid((int)ptwId, (int)orgId);
            // This narrows only userIds. exceptReviewUserIds was built earlier from the unfiltered
            // lists, so device targeting is not affected.
            userIds = GetActiveUserIdsForOrganisation(userIds, (int)orgId);
            List<UserDBO> userDetails = userRepo.GetUserDetailsByIds(userIds);

            List<UserDeviceDBO> deviceInformation = GetTargetedUserDevices(eventName, (int)orgId, exceptReviewUserIds);
            // A blank customStatusJson gives an empty list, so every status lookup below falls
            // back to the raw status names.
            var customStatuses = !string.IsNullOrWhiteSpace(customStatusJson) ? JsonConvert.DeserializeObject<List<PtwCustomStatus>>(customStatusJson) : new List<PtwCustomStatus>();

            NotificationDBO notification;
            string sub;
            // This is the default push body. It is replaced entirely when nextStatus is "Start
            // work".
            string body = ConfigurationManager.AppSettings["PERMIT_TO_WORK_REVIEWER_APPROVER_TEMPLATE_BODY"];
            // The format takes the current status name as {0}, the changing user's display name as
            // {1} and the change time as {2}.
            string statusBodyDisplay = ConfigurationManager.AppSettings["PTW_STATUS_FORMAT"];
            string statusTemplate = string.Empty;
            string reviewerBody = string.Empty;

            var linkUrl = BuildPtwLink(Convert.ToInt64(orgId), Convert.ToInt64(ptwId));

            // Enum.Parse is case-sensitive and throws on a name that is not a WorkPermitStatus
            // member. The custom status list is then matched by numeric id.
            var currentStatusDetails = customStatuses.FirstOrDefault(c => c.StatusId == (int)Enum.Parse(typeof(WorkPermitStatus), workPermitStatus));
            PtwCustomStatus nextStatusDetails = null;
            // The literal "Start work" is never parsed. It is handled by name further down
            // instead.
            if (nextStatus != "Start work")
                nextStatusDetails = customStatuses.FirstOrDefault(c => c.StatusId == (int)Enum.Parse(typeof(WorkPermitStatus), nextStatus));

            // Each name falls back to the raw input when no custom status matches. With no custom
            // entry for Issued, issuedCurrentStatusDetails is simply "Issued".
            var issuedCurrentStatusDetails = currentStatusDetails?.PastTenseName ?? workPermitStatus;
            // This is the approver wording used in the review message. It is the custom past tense
            // of Approved if one is configured, otherwise "Approved".
            var approvedCurrentStatusDetails = customStatuses.FirstOrDefault(c => c.StatusId == (int)WorkPermitStatus.Approved)?.PastTenseName ?? (nameof(WorkPermitStatus.Approved));
            var nextStatusPastTense = nextStatusDetails?.PastTenseName ?? nextStatus;
            var nextStatusPresentTense = nextStatusDetails?.PresentTenseName ?? nextStatus;


            var moduleNotificationUserIds = new List<int>();
            var notificationMessages = new Dictionary<int, string>();


            // workPermitStatus is overwritten with the custom past-tense name here. reviewerBody
            // starts as the current status's present tense and is replaced below when the next
            // status is Approved or Reviewed.
            if (currentStatusDetails != null)
            {
                workPermitStatus = currentStatusDetails.PastTenseName;
                reviewerBody = currentStatusDetails.PresentTenseName;
            }
            if (nextStatusDetails != null)
            {
                // nextStatus now holds the custom present-tense name. The Approved and Reviewed
                // checks below therefore use the custom status id when one is configured.
                nextStatus = nextStatusDetails.PresentTenseName;
                nextStatusPresentTense = nextStatusDetails.PresentTenseName;
            }

            // With a custom next status the match is by id; without one, the raw string is
            // compared to the enum name. Example: nextStatus "Approved" with no custom entry gives
            // "This has been approved by <IssuedByName>, please approve."
            if (nextStatusDetails != null ? nextStatusDetails.StatusId == (int)WorkPermitStatus.Approved : nextStatus == WorkPermitStatus.Approved.ToString())
            {
                nextStatusPresentTense = nextStatusDetails?.PresentTenseName ?? "Approve";
                reviewerBody = $"This has been {nextStatusPastTense.ToLower()} by {permitToWork.IssuedByName}, please {(nextStatusDetails?.PresentTenseName.ToLower() ?? "approve")}.";
            }
            else if (nextStatusDetails != null ? nextStatusDetails.StatusId == (int)WorkPermitStatus.Reviewed : nextStatus == WorkPermitStatus.Reviewed.ToString())
            {
                // The message joins two optional parts, each starting with a space. The part
                // naming the issuer appears only when IssuedBy has a value, and the part naming
                // the approver only when ApprovedBy has a value.
                nextStatusPresentTense = nextStatusDetails?.PresentTenseName ?? "Review";
                var currentStatus = permitToWork.IssuedBy.HasValue? $" {nextStatusPastTense.ToLower()} by {permitToWork.IssuedByName}": string.Empty;
                var nextStaus = permitToWork.ApprovedBy.HasValue? $" {approvedCurrentStatusDetails.ToLower()} by {permitToWork.ApprovedByName}": string.Empty;
                reviewerBody = $"This has been {currentStatus + nextStaus}, please {(nextStatusDetails?.PresentTenseName.ToLower() ?? "review")}.";
            }

            // When nextStatus is "Start work", the WhatsApp and email action text is exactly
            // "Start work".
            if (nextStatus == "Start work")
            {
                nextStatusPresentTense = nextStatus;
            }

            PelrivoHelper.LogInfo("Starting Execution for whatsapp notification for users");
            // A null result from the repository becomes an empty list, so the loop below simply
            // does nothing.
            if(userDetails == null)
            {
                userDetails = new List<UserDBO>();
            }
            PelrivoHelper.LogInfo("Executing sending notification to users through whatsapp");
            

            
            foreach (UserDBO user in userDetails)
            {
                // The WhatsApp number takes priority over the mobile number, prefixed with the
                // country code and with every '+' removed. For example, "+44" and "7700" give
                // "447700".
                string mobileNumber = !string.IsNullOrWhiteSpace(user.WhatsAppNumber) ? $"{user.CountryCode}{user.WhatsAppNumber}".Replace("+", "") : $"{user.CountryCode}{user.MobileNumber}".Replace("+", "");

                // A user is skipped only when there is no number and email is not a chosen
                // channel.
                if (!string.IsNullOrWhiteSpace(mobileNumber) || (preferredCommunication != null && preferredCommunication.Email))
                {
                    // A non-blank assignee selects the assigned-to templates, whose data carries
                    // the extra assignToUserDisplayName field. Otherwise the generic status
                    // templates are used.
                    if (!string.IsNullOrWhiteSpace(assignToUserDisplayName))
                    {
                        // A blank location is sent as a single space rather than an empty value.
                        var ptwData = new
                        {
                            ptwUId = permitToWorkUId,
                            startDate,
                            jobType,
                            site = siteName,
                            location = !string.IsNullOrWhiteSpace(workLocation) ? workLocation : " ",
                            status = string.Format(statusBodyDisplay, issuedCurrentStatusDetails, statusChangeUserDisplayName, statusChangedTime),
                            action = nextStatusPresentTense,
                            assignToUserDisplayName,
                            link = linkUrl
                        };
                        PelrivoHelper.LogInfo("Sending notification to approver of the comapny regarding permit to work " + permitToWork.Id.ToString());
                        // WhatsApp is the default channel: it is sent when there is no preference
                        // or WhatsApp is chosen, provided a number exists.
                        if ((preferredCommunication == null || preferredCommunication.Whatsapp) && !string.IsNullOrWhiteSpace(mobileNumber))
                        {
                            WhatsappHelper.SendWhatsAppMessage($"{WhatsAppEvents.ptw_assigned_to_generic_template_v4}", ptwData, mobileNumber);
                        }
                        if (preferredCommunication != null && preferredCommunication.Email)
                        {
                            if (!string.IsNullOrWhiteSpace(user.Email))
                            {
                                // The subject format takes the permit UId as {0}, the lowercased
                                // current status as {1} and the changing user as {2}. The sender
                                // comes from the organisation's email mapping, or the type default
                                // if the organisation has no entry.
                                var mail = EmailHelper.SendEmail(ConfigurationManager.AppSettings["PTW_ASSIGNED_TO_GENERIC_TEMPLATE"], string.Format(ConfigurationManager.AppSettings["PTW_GENERIC_SUBJECT"], permitToWorkUId, issuedCurrentStatusDetails.ToLower(), statusChangeUserDisplayName), ptwData, user.Email, string.Empty, null, null, null, organisationEmailFromMappings.GetValueOrDefault((int)orgId));
                                // Only emails reported as sent are recorded. Each record stores
                                // the rendered template per user id; a repeated user id overwrites
                                // the earlier content.
                                if (mail != null && mail.isSent)
                                {
                                    moduleNotificationUserIds.Add((int)user.Id);
                                    if (!string.IsNullOrWhiteSpace(mail.TemplateContent))
                                    {
                                        notificationMessages[(int)user.Id] = mail.TemplateContent;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        var ptwData = new
                        {
                            ptwUId = permitToWorkUId,
                            startDate,
                            jobType,
                            site = siteName,
                            location = !string.IsNullOrWhiteSpace(workLocation) ? workLocation : " ",
                            status = string.Format(statusBodyDisplay, issuedCurrentStatusDetails, statusChangeUserDisplayName, statusChangedTime),
                            action = nextStatusPresentTense,
                            link = linkUrl
                        };
                        PelrivoHelper.LogInfo("Sending notification to approver of the comapny regarding permit to work " + permitToWork.Id.ToString());
                        if ((preferredCommunication == null || preferredCommunication.Whatsapp) && !string.IsNullOrWhiteSpace(mobileNumber))
                        {
                            WhatsappHelper.SendWhatsAppMessage($"{WhatsAppEvents.ptw_generic_status_template_v4}", ptwData, mobileNumber);
                        }
                        if (preferredCommunication != null && preferredCommunication.Email)
                        {
                            if (!string.IsNullOrWhiteSpace(user.Email))
                            {
                                // The call matches the assigned-to branch but uses the generic
                                // email template.
                                var mail = EmailHelper.SendEmail(ConfigurationManager.AppSettings["PTW_GENERIC_EMAIL_TEMPLATE"], string.Format(ConfigurationManager.AppSettings["PTW_GENERIC_SUBJECT"], permitToWorkUId, issuedCurrentStatusDetails.ToLower(), statusChangeUserDisplayName), ptwData, user.Email, string.Empty, null, null, null, organisationEmailFromMappings.GetValueOrDefault((int)orgId));
                                if (mail != null && mail.isSent)
                                {
                                    moduleNotificationUserIds.Add((int)user.Id);
                                    if (!string.IsNullOrWhiteSpace(mail.TemplateContent))
                                    {
                                        notificationMessages[(int)user.Id] = mail.TemplateContent;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // All delivered emails are stored as one Email-type module notification batch. The
            // first recorded user id is passed as well.
            if (moduleNotificationUserIds.Any())
            {
                AddUserModuleNotificationHelper.AddUserModuleNotification(Convert.ToInt32(orgId), Convert.ToInt32(ptwId), moduleNotificationUserIds, notificationMessages, mimetoModuleID, UserModuleNotificationType.Email, moduleNotificationUserIds.FirstOrDefault(), connectionString, linkUrl);
            }
            PelrivoHelper.LogInfo("# Preparing notification body #");
            PelrivoHelper.LogInfo($" # Push Subject {permitToWorkUId}");

            // The push subject is formatted from the permit UId loaded from the database, not from
            // the permitToWorkUId parameter.
            sub = ConfigurationManager.AppSettings["PERMIT_TO_WORK_REVIEWER_APPROVER_SUBJECT"];
            sub = string.Format(sub, permitToWork.PermitToWorkUId);

            PelrivoHelper.LogInfo(" # string body " + startDate + ", " + permitToWork.IssuedByName + ", " + permitToWork.ReviewedByName);
            // When work is starting, the body names the last sign-off. "approved" takes precedence
            // over "issued", and the value is empty when neither ApprovedBy nor IssuedBy has a
            // value.
            if (nextStatus == "Start work")
            {
                body = ConfigurationManager.AppSettings["PERMIT_TO_WORK_REVIEWED_TEMPLATE_BODY"];
                statusTemplate = permitToWork.IssuedBy.HasValue ? "Issued".ToLower() : string.Empty;
                statusTemplate = permitToWork.ApprovedBy.HasValue ? "Approved".ToLower() : statusTemplate;
                body = string.Format(body, statusChangeUserDisplayName, statusTemplate, permitToWorkUId, startDate);

            }
            else
            {
                // Otherwise the body is formatted with startDate as {0} and the reviewer sentence
                // built above as {1}.
                body = workPermitStatus == "Issued" ? string.Format(body, startDate, reviewerBody) : string.Format(body, startDate, reviewerBody);
            }
            // One notification, subject and push payload are built once and shared by every
            // device.
            notification = new NotificationDBO
            {
                Description = body,
                LinkUrl = linkUrl
            };
            var notificationPushDto = new PushNotificationProperties
            {
                PermitToWorkId = ptwId,
                OrganisationId = (int)orgId,
                NotificationType = NotificationType.PTW_GENERAL_NOTIFICATION
            };
            // Null device entries are logged and skipped. A failed push is only logged, and the
            // loop moves on to the next device.
            foreach (UserDeviceDBO userDevice in deviceInformation)
            {
                PelrivoHelper.LogInfo("# Checking for device existence #");

                if (userDevice != null)
                {
                    PelrivoHelper.LogInfo("# User device exists #");


                    _objLogger.Debug($"Sending notification for permit to work: {permitToWork.Id.ToString()}");

                    if (!AwsHelper.SendAppNotification(userDevice, notification, sub, connectionString, notificationPushDto))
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
            // The company addresses get the same templates and subject as the users. They are sent
            // without the organisation sender, and the results are neither checked nor recorded.
            foreach(var email in companyEmailIds)
            {
                if (!string.IsNullOrWhiteSpace(assignToUserDisplayName))
                {
                    var ptwData = new
                    {
                        ptwUId = permitToWorkUId,
                        startDate,
                        jobType,
                        site = siteName,
                        location = !string.IsNullOrWhiteSpace(workLocation) ? workLocation : " ",
                        status = string.Format(statusBodyDisplay, issuedCurrentStatusDetails, statusChangeUserDisplayName, statusChangedTime),
                        action = nextStatusPresentTense,
                        assignToUserDisplayName,
                        link = linkUrl
                    };
                    EmailHelper.SendEmail(ConfigurationManager.AppSettings["PTW_ASSIGNED_TO_GENERIC_TEMPLATE"], string.Format(ConfigurationManager.AppSettings["PTW_GENERIC_SUBJECT"], permitToWorkUId, issuedCurrentStatusDetails.ToLower(), statusChangeUserDisplayName), ptwData, email);
                }
                else
                {
                    var ptwData = new
                    {
                        ptwUId = permitToWorkUId,
                        startDate,
                        jobType,
                        site = siteName,
                        location = !string.IsNullOrWhiteSpace(workLocation) ? workLocation : " ",
                        status = string.Format(statusBodyDisplay, issuedCurrentStatusDetails, statusChangeUserDisplayName, statusChangedTime),
                        action = nextStatusPresentTense,
                        link = linkUrl
                    };
                    EmailHelper.SendEmail(ConfigurationManager.AppSettings["PTW_GENERIC_EMAIL_TEMPLATE"], string.Format(ConfigurationManager.AppSettings["PTW_GENERIC_SUBJECT"], permitToWorkUId, issuedCurrentStatusDetails.ToLower(), statusChangeUserDisplayName), ptwData, email);
                }
            }
        }

        /// <summary>
        /// This method sends the fixed Reviewed-to-Start-work message. The current status is always
        /// Reviewed and the action is always starting work, using custom names when they are
        /// configured. Unlike the first method, it has no receive-all list and no company email
        /// addresses.
        /// </summary>
        public void SendNotificationToAllExceptReviewer(string eventName, long ptwId, long orgId, string stringUserIds, string stringPrevStateUserIds,
            string jobType, string statusChangeUserDisplayName, string startDate, string statusChangedTime, string permitToWorkUId, string workLocation, string siteName, string modeOfNotifications, string customStatusJson)
        {
            var ptwRepo = new PtwRepo(connectionString);
            var userRepo = new UsersRepo(connectionString);
            var userDeviceRepo = new UserDeviceRepo(connectionString);


            List<UserDBO> userDetails = new List<UserDBO>();
            List<UserDeviceDBO> deviceInformation = new List<UserDeviceDBO>();

            PreferredCommunication preferredCommunication = JsonConvert.DeserializeObject<PreferredCommunication>(modeOfNotifications);
            var mimetoModuleId = new TaltetorRepo(connectionString).GetMimetoModuleIdByModuleName("Permit to work");

            var userIds = DeserializeUserIds(stringUserIds);
            var prevStateUserIds = DeserializeUserIds(stringPrevStateUserIds);
            // As in the first method, push targets the union of current and previous-state users,
            // while WhatsApp and email reach only the active current users.
            var exceptReviewUserIds = userIds.Union(prevStateUserIds).ToList();
            PelrivoHelper.LogInfo("User Ids for notification: " + JsonConvert.SerializeObject(userIds));
            // With no current user ids, both lists stay empty. No WhatsApp, email or push is then
            // sent, even if previous-state ids exist.
            if (userIds != null && userIds.Any())
            {
                userIds = GetActiveUserIdsForOrganisation(userIds, (int)orgId);
                userDetails = userRepo.GetUserDetailsByIds(userIds);
                deviceInformation = GetTargetedUserDevices(eventName, Convert.ToInt32(orgId), exceptReviewUserIds);
            }

            var linkUrl = BuildPtwLink(Convert.ToInt64(orgId), Convert.ToInt64(ptwId));

            var statusBodyDisplay = System.Configuration.ConfigurationManager.AppSettings["PTW_STATUS_FORMAT"];
            var customStatuses = !string.IsNullOrWhiteSpace(customStatusJson) ? JsonConvert.DeserializeObject<List<PtwCustomStatus>>(customStatusJson) : new List<PtwCustomStatus>();
            // The custom Reviewed and StartWork entries are looked up by enum id. Missing entries
            // fall back to "Reviewed" and "Start work".
            var reviewCurrStatusDetails = customStatuses.FirstOrDefault(c => c.StatusId == (int)WorkPermitStatus.Reviewed);
            var nextStatusDetails = customStatuses.FirstOrDefault(c => c.StatusId == (int)WorkPermitStatus.StartWork);

            var moduleNotificationUserIds = new List<int>();
            var notificationMessages = new Dictionary<int, string>();


            var currentStatus = reviewCurrStatusDetails?.PastTenseName ?? nameof(WorkPermitStatus.Reviewed);
            var nextStatus = nextStatusDetails?.PresentTenseName ?? "Start work";

            PelrivoHelper.LogInfo("Starting Execution for whatsapp notification for all");
            foreach (UserDBO user in userDetails)
            {
                // The number is built the same way as in the first method: the WhatsApp number is
                // preferred and every '+' is stripped.
                string mobileNumber = !string.IsNullOrWhiteSpace(user.WhatsAppNumber)  ? $"{user.CountryCode}{user.WhatsAppNumber}".Replace("+", "") : $"{user.CountryCode}{user.MobileNumber}".Replace("+", "");


                if (!string.IsNullOrWhiteSpace(mobileNumber) || (preferredCommunication != null && preferredCommunication.Email))
                {
                    var ptwData = new
                    {
                        ptwUId = permitToWorkUId,
                        startDate,
                        jobType,
                        site = siteName,
                        location = !string.IsNullOrWhiteSpace(workLocation) ? workLocation : " ",
                        status = string.Format(statusBodyDisplay, currentStatus, statusChangeUserDisplayName, statusChangedTime),
                        action = nextStatus,
                        link = linkUrl
                    };
                    _objLogger.Debug("Sending notification to requester regarding permit to work " + ptwId.ToString());
                    // WhatsApp is sent unless a preference exists with WhatsApp turned off, and
                    // only when a number was built.
                    if ((preferredCommunication == null || preferredCommunication.Whatsapp) && !string.IsNullOrWhiteSpace(mobileNumber))
                    {
                        WhatsappHelper.SendWhatsAppMessage($"{WhatsAppEvents.ptw_generic_status_template_v4}", ptwData, mobileNumber);
                    }
                    if (preferredCommunication != null && preferredCommunication.Email)
                    {
                        if (!string.IsNullOrWhiteSpace(user.Email))
                        {
                            // This email has no organisation-specific sender. The subject carries
                            // the lowercased Reviewed name.
                            var mail = EmailHelper.SendEmail(ConfigurationManager.AppSettings["PTW_GENERIC_EMAIL_TEMPLATE"], string.Format(ConfigurationManager.AppSettings["PTW_GENERIC_SUBJECT"], permitToWorkUId, currentStatus.ToLower(), statusChangeUserDisplayName), ptwData, user.Email);
                            // Only emails reported as sent are recorded, with the template content
                            // saved per user id.
                            if (mail != null && mail.isSent)
                            {
                                moduleNotificationUserIds.Add((int)user.Id);
                                if (!string.IsNullOrWhiteSpace(mail.TemplateContent))
                                {
                                    notificationMessages[(int)user.Id] = mail.TemplateContent;
                                }
                            }
                        }
                    }
                }
            }
            // Delivered emails are stored as one Email-type batch, with the first recorded user id
            // passed alongside.
            if (moduleNotificationUserIds.Any())
            {
                AddUserModuleNotificationHelper.AddUserModuleNotification(Convert.ToInt32(orgId), Convert.ToInt32(ptwId), moduleNotificationUserIds, notificationMessages, mimetoModuleId, UserModuleNotificationType.Email, Convert.ToInt32(moduleNotificationUserIds.FirstOrDefault()), connectionString, linkUrl);
            }


            PelrivoHelper.LogInfo("Starting Execution for push notification for all");

            NotificationDBO notification = new NotificationDBO();
            string sub = ConfigurationManager.AppSettings["PERMIT_TO_WORK_REVIEWED_SUBJECT"];
            string body = ConfigurationManager.AppSettings["PERMIT_TO_WORK_REVIEWED_TEMPLATE_BODY"];
            PelrivoHelper.LogInfo("# Preparing notification body #");
            PelrivoHelper.LogInfo($" # Push Subject for Issuer {permitToWorkUId}");

            // Unlike the first method, the subject uses the permitToWorkUId parameter, because no
            // permit record is loaded here.
            sub = string.Format(sub, permitToWorkUId);

            PelrivoHelper.LogInfo(" # string body " + startDate + ", " + statusChangeUserDisplayName + ", " + permitToWorkUId + ", " + startDate);
            // The body template gets the changing user as {0}, the fixed word "reviewed" as {1},
            // the permit UId as {2} and the start date as {3}.
            body = string.Format(body, statusChangeUserDisplayName, "Reviewed".ToLower(), permitToWorkUId, startDate);

            notification = new NotificationDBO()
            {
                Description = body,
                LinkUrl = linkUrl
            };
            var notificationPushDto = new PushNotificationProperties
            {
                PermitToWorkId = ptwId,
                OrganisationId = (int)orgId,
                NotificationType = NotificationType.PTW_GENERAL_NOTIFICATION
            };
            // Each device receives the same notification. Null entries and failed sends are only
            // logged.
            foreach (UserDeviceDBO userDevice in deviceInformation)
            {
                PelrivoHelper.LogInfo("# Checking for device existence #");

                if (userDevice != null)
                {
                    PelrivoHelper.LogInfo("# User device exists #");


                    _objLogger.Debug("Sending permit to work Notification for permit id: " + ptwId.ToString());

                    if (!AwsHelper.SendAppNotification(userDevice, notification, sub, connectionString, notificationPushDto))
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
    }
}

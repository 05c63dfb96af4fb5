/*
 * Sends notifications about permit-to-work events: a new comment in a permit's history, and a
 * permit being rejected. Both methods follow the same path. They decode JSON lists of user ids and
 * keep only users active in the organisation. They load those users and their targeted devices,
 * then fill message parameters from arguments and format strings in app settings. Each user gets
 * WhatsApp and/or e-mail according to the decoded PreferredCommunication, and push notifications
 * then go to the loaded devices. Both rely on state shared across the partial Notifier class:
 * connectionString, organisationEmailFromMappings and helpers such as BuildPtwLink,
 * GetActiveUserIdsForOrganisation and GetTargetedUserDevices.
 */
using IncidentReporter.API.Helpers;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.NotificationSender.Helpers;
using IncidentReporter.NotificationSender.Models;
using OsmMailer;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;


namespace IncidentReporter.NotificationSender.DAL.Events
{
    public partial class Notifier : PelrivoHelper
    {
        /// <summary>
        /// Sends a history comment to the listed users. Nothing goes out when the history entry has
        /// no non-blank comment. Whether an attachment exists picks a plain template message or a
        /// media message. WhatsApp is the default when no preferences are given. E-mail and push
        /// are sent only when the preferences explicitly enable them. An empty or null user list
        /// leaves both the user list and the device list empty, so nothing is sent.
        /// </summary>
        public void SendNotificationForPTWHistory(String eventName, long ptwId, long orgId, String stringUserIds, String historyCreatedUserDisplayName, string permitToWorkUID, string siteName, string jobType, string startDate, string commentedOnTime, long ptwHistoryId, string workLocation, string modeOfNotifications)
        {
            PtwRepo ptwRepo = new PtwRepo(connectionString);
            UsersRepo userRepository = new UsersRepo(connectionString);
            UserDeviceRepo deviceRepository = new UserDeviceRepo(connectionString);
            List<UserDBO> objUserModel = new List<UserDBO>();
            // Expects a JSON array such as "[12, 15]". The JSON text "null" yields a null list,
            // which the check before user loading handles.
            List<int?> userIds = JsonConvert.DeserializeObject<List<int?>>(stringUserIds);
            List<UserDeviceDBO> objUserDeviceList = new List<UserDeviceDBO>();
            // A null result means no stated preferences. Later checks treat that as WhatsApp only,
            // with no e-mail and no push.
            PreferredCommunication preferredCommunication = (JsonConvert.DeserializeObject<PreferredCommunication>(modeOfNotifications));
            var permitToWorkHistory = ptwRepo.GetWorkPermitHistoryByPermitHistoryId((int)ptwHistoryId);

            // The latest attachment for this history entry decides the branch in the user loop.
            // Null selects the text-only template; non-null selects the media message.
            PtwCommentAttachmentsDBO ptwCommentAttachment = ptwRepo.GetAttachmentsLatesByHistoryId((int)ptwHistoryId);

            string permitToWorkLink = BuildPtwLink(Convert.ToInt64(orgId), Convert.ToInt64(ptwId));
            // The configured format receives {0} the commenter's display name and {1} the comment
            // time. The result fills the "commented by" parameter in every message.
            string commentedOn = string.Format(ConfigurationManager.AppSettings["PTW_HISTORY_COMMENTED_BY_NAME"], historyCreatedUserDisplayName, commentedOnTime);

            if (userIds != null && userIds.Any())
            {
                // Inactive users are removed before loading details and devices, so they receive
                // neither messages nor push notifications. Devices are chosen per eventName for
                // the filtered ids only.
                userIds = GetActiveUserIdsForOrganisation(userIds, (int)orgId);
                objUserModel = userRepository.GetUserDetailsByIds(userIds);
                objUserDeviceList = GetTargetedUserDevices(eventName, (int)orgId, userIds);
            }

            // Only '\n' is replaced, so "Valve leak\nfixed" becomes "Valve leak fixed", while any
            // '\r' stays. The push body later uses the unmodified Comments.
            var detailedComments = permitToWorkHistory.Comments != null && permitToWorkHistory.Comments.Contains('\n') ? permitToWorkHistory.Comments.Replace('\n', ' ') : permitToWorkHistory.Comments;

            _objLogger.Debug("Executing sending notification to reviewer through whatsapp");
            foreach (UserDBO item in objUserModel)
            {
                // Prefers the WhatsApp number over the mobile number, prefixes the country code
                // and strips every '+'. For example, "+91" plus "9876543210" gives "919876543210".
                string mobileNumberWithCountryCode = !string.IsNullOrWhiteSpace(item.WhatsAppNumber) ? (item.CountryCode + item.WhatsAppNumber).Replace("+", "") : (item.CountryCode + item.MobileNumber).Replace("+", "");

                // Text-only case: a comment exists but no attachment was found.
                if (!string.IsNullOrWhiteSpace(permitToWorkHistory.Comments) && ptwCommentAttachment == null)
                {
                    // The property names are the named template parameters. Location falls back to
                    // a single space, so the parameter is never empty.
                    var ptwDetails = new
                    {
                        permitUID = permitToWorkUID,
                        issuedAt = startDate,
                        jobType = jobType,
                        siteName = siteName,
                        location = !string.IsNullOrWhiteSpace(workLocation) ? workLocation : " ",
                        detailedComments = detailedComments,
                        commentedBy = commentedOn,
                        Link = permitToWorkLink
                    };
                    _objLogger.Debug("Sending notification to reviewer of the comapny regarding permit to work " + permitToWorkHistory.EntityId.ToString());
                    // WhatsApp is sent without checking that the number is non-empty, unlike the
                    // rejection method.
                    if (preferredCommunication == null || preferredCommunication.Whatsapp)
                    {
                        WhatsappHelper.SendWhatsAppMessage(WhatsAppEvents.ptw_history_comments_latest_v2.ToString(), ptwDetails, mobileNumberWithCountryCode);
                    }
                    if (preferredCommunication != null && preferredCommunication.Email && !string.IsNullOrWhiteSpace(item.Email))
                    {
                        // Subject format gets {0} the commenter and {1} the permit UID. The sender
                        // address comes from the organisation mapping, or is the default value
                        // when the organisation has no entry.
                        EmailHelper.SendEmail(ConfigurationManager.AppSettings["PTW_HISTORY_EMAIL_TEMPLATE"],
                      string.Format(ConfigurationManager.AppSettings["PTW_HISTORY_EMAIL_SUBJECT"], historyCreatedUserDisplayName, permitToWorkUID),
                      ptwDetails, item.Email, string.Empty, organisationFromAddress:organisationEmailFromMappings.GetValueOrDefault((int)orgId));
                    }
                }
                else if (!string.IsNullOrWhiteSpace(permitToWorkHistory.Comments) && ptwCommentAttachment != null)
                {
                    // The attachment case builds a custom WhatsApp body whose header carries the
                    // media and whose body carries positional text parameters.
                    var modulePhoto = new WhatsappBodyDBO
                    {
                        MobileNumber = mobileNumberWithCountryCode
                    };
                    List<string> files = new List<string>();
                    var fileBasePath = ConfigurationManager.AppSettings["API_BASE_FOLDER"];


                    // These values are positional, so their order must match the template
                    // placeholders. They match ptwParameters, which is used for e-mail instead.
                    var parameterValues = new List<string>
                    {
                        permitToWorkUID,
                        startDate,
                        jobType,
                        siteName,
                        !string.IsNullOrWhiteSpace(workLocation) ? workLocation : " ",
                        detailedComments,
                        commentedOn,
                        permitToWorkLink
                    };

                    var ptwParameters = new
                    {
                        permitUID = permitToWorkUID,
                        issuedAt = startDate,
                        jobType = jobType,
                        siteName = siteName,
                        location = !string.IsNullOrWhiteSpace(workLocation) ? workLocation : " ",
                        detailedComments = detailedComments,
                        commentedBy = commentedOn,
                        Link = permitToWorkLink
                    };

                    // The attachment type picks the template and header kind. Image gives an image
                    // header, Video a video header, and Audio or File a document header named
                    // "doc.pdf". With a blank path or any other type, no header is added,
                    // TemplateName stays unset and no file is attached to the e-mail.
                    if (!string.IsNullOrWhiteSpace(ptwCommentAttachment.Path) && ptwCommentAttachment.AttachmentTypeName == AttachmentType.Image.ToString())
                    {
                        modulePhoto.TemplateName = WhatsAppEvents.telmevo_ptw_history_image_v2.ToString();
                        // WhatsApp receives a URL built from the media server setting plus the
                        // stored path. The e-mail attaches the local file found under
                        // API_BASE_FOLDER with the same relative path.
                        var file = ConfigurationManager.AppSettings["MEDIA_SERVER_URL"] + ptwCommentAttachment.Path;
                        modulePhoto.components.Add(modulePhoto.GetFileHeaderComponent(WAMessageType.image.ToString(), "telmevo.jpg", file));
                        files.Add(Path.Combine(fileBasePath, ptwCommentAttachment.Path));
                    }
                    else if (!string.IsNullOrWhiteSpace(ptwCommentAttachment.Path) && ptwCommentAttachment.AttachmentTypeName == AttachmentType.Video.ToString())
                    {
                        modulePhoto.TemplateName = WhatsAppEvents.ptw_history_video_latest_v2.ToString();
                        var file = ConfigurationManager.AppSettings["MEDIA_SERVER_URL"] + ptwCommentAttachment.Path;
                        modulePhoto.components.Add(modulePhoto.GetFileHeaderComponent(WAMessageType.video.ToString(), "video.mp4", file));
                        files.Add(Path.Combine(fileBasePath, ptwCommentAttachment.Path));
                    }
                    else if (!string.IsNullOrWhiteSpace(ptwCommentAttachment.Path) && (ptwCommentAttachment.AttachmentTypeName == AttachmentType.Audio.ToString() || ptwCommentAttachment.AttachmentTypeName == AttachmentType.File.ToString()))
                    {
                        modulePhoto.TemplateName = WhatsAppEvents.ptw_history_files_v2.ToString();
                        var file = ConfigurationManager.AppSettings["MEDIA_SERVER_URL"] + ptwCommentAttachment.Path;
                        modulePhoto.components.Add(modulePhoto.GetFileHeaderComponent(WAMessageType.document.ToString(), "doc.pdf", file));
                        files.Add(Path.Combine(fileBasePath, ptwCommentAttachment.Path));

                    }

                    // The body component is appended after any header, keeping the header first in
                    // the component list.
                    modulePhoto.components.Add(modulePhoto.GetBodyComponentWithTextParams(parameterValues));
                    LogInfo("Sending whatsapp message: ", null, nameof(SendNotificationForPTWHistory));
                    if (preferredCommunication == null || preferredCommunication.Whatsapp)
                    {
                        WhatsappHelper.SendWhatsAppWithCustomBody(modulePhoto);
                    }


                    // Same e-mail template and subject as the text-only case, plus the attachment
                    // files collected above.
                    if (preferredCommunication != null && preferredCommunication.Email && !string.IsNullOrWhiteSpace(item.Email))
                    {
                        EmailHelper.SendEmail(ConfigurationManager.AppSettings["PTW_HISTORY_EMAIL_TEMPLATE"],
                        string.Format(ConfigurationManager.AppSettings["PTW_HISTORY_EMAIL_SUBJECT"], historyCreatedUserDisplayName, permitToWorkUID),
                        ptwParameters, item.Email, string.Empty, additionalAttachmentsFilePath: files, reportAttachments: null, organisationFromAddress: organisationEmailFromMappings.GetValueOrDefault((int)orgId));
                    }
                }
            }

            // Push runs only when preferences exist and enable it, and the comment is non-blank.
            // It does not depend on whether an attachment exists.
            if (preferredCommunication != null && preferredCommunication.PushNotifications && !string.IsNullOrWhiteSpace(permitToWorkHistory.Comments))
            {
                _objLogger.Debug("Executing sending push notification to the reviewer");


                NotificationDBO notification = new NotificationDBO();
                string pushSubject = ConfigurationManager.AppSettings["PERMIT_TO_WORK_HISTORY_SUBJECT"];
                string body = ConfigurationManager.AppSettings["PERMIT_TO_WORK_HISTORY_TEMPLATE_BODY"];


                LogInfo("# Preparing notification body #", null, nameof(SendNotificationForPTWHistory));
                LogInfo($" # Push Subject for Issuer {permitToWorkUID}", null, nameof(SendNotificationForPTWHistory));
                // Subject format gets {0} the permit UID.
                pushSubject = string.Format(pushSubject, permitToWorkUID);
                LogInfo($" # string body {startDate}, {historyCreatedUserDisplayName}, {permitToWorkUID}, {permitToWorkHistory.Comments}", null, nameof(SendNotificationForPTWHistory));
                // Body format gets {0} the commenter, {1} the permit UID and {2} the raw comment.
                body = string.Format(body, historyCreatedUserDisplayName, permitToWorkUID, permitToWorkHistory.Comments);
                notification.Description = body;
                notification.LinkUrl = permitToWorkLink;
                // One properties object is shared by every device send in the loop below.
                PushNotificationProperties pushNotificationProperties = new PushNotificationProperties()
                {
                    PermitToWorkId = ptwId,
                    OrganisationId = (int)orgId,
                    NotificationType = NotificationType.PTW_GENERAL_NOTIFICATION
                };
                foreach (UserDeviceDBO item in objUserDeviceList)
                {
                    LogInfo("# Checking for device existence #", null, nameof(SendNotificationForPTWHistory));
                    // Null device entries are logged and skipped, so the loop carries on.
                    if (item != null)
                    {
                        LogInfo("# User device exists #", null, nameof(SendNotificationForPTWHistory));
                        _objLogger.Debug("Sending notification for permit to work: " + permitToWorkHistory.EntityId.ToString());
                        // A failed send is only logged; the remaining devices are still tried.
                        if (!AwsHelper.SendAppNotification(item, notification, pushSubject, connectionString, pushNotificationProperties))
                        {
                            LogInfo("# Push notification did not send #", null, nameof(SendNotificationForPTWHistory));
                        }
                        else
                        {
                            LogInfo("# Push notification sent #", null, nameof(SendNotificationForPTWHistory));
                        }
                    }
                    else
                    {
                        LogInfo("# No device exists #", null, nameof(SendNotificationForPTWHistory));
                    }

                }
            }
        }


        /// <summary>
        /// Sends a rejection notice. WhatsApp and e-mail go only to the active users in
        /// stringUserIds. Push goes to targeted devices of the union of all three id lists, and
        /// those lists are not filtered for activity. Devices load only when stringUserIds is
        /// non-empty, so empty direct recipients mean no push at all. Each successful e-mail is
        /// recorded as a user module notification.
        /// </summary>
        public void SendNotificationForRejectionStatus(String eventName, long ptwId, long orgId, String stringUserIds,
    String stringPrevStateUserIds, String stringReceieveAllPtwUserIds, string rejectionReason, string permitToWorkUID,
    string jobType, string statusChangedTime, string statusChangeUserDisplayName,
    string startDate, string workLocation, string siteName, string modeOfNotifications, string customStatusJson)
        {
            UsersRepo userRepository = new UsersRepo(connectionString);
            UserDeviceRepo deviceRepository = new UserDeviceRepo(connectionString);
            List<UserDBO> objUserModel = new List<UserDBO>();
            List<int?> userIds = DeserializeUserIds(stringUserIds);
            List<int?> prevStateUserIds = DeserializeUserIds(stringPrevStateUserIds);
            List<int?> receieveAllPtwusers = DeserializeUserIds(stringReceieveAllPtwUserIds);
            // Union drops duplicates, so [1,2] with [2,3] and [3,4] gives [1,2,3,4], and a user in
            // several lists gets each device notified once.
            List<int?> allToNotifyUserIds = userIds.Union(prevStateUserIds.Union(receieveAllPtwusers)).ToList();

            List<UserDeviceDBO> objUserDeviceList = new List<UserDeviceDBO>();
            PreferredCommunication preferredCommunication = (JsonConvert.DeserializeObject<PreferredCommunication>(modeOfNotifications));

            TaltetorRepo taltetorRepo = new TaltetorRepo(connectionString);
            // Module id for "Permit to work". It is used only when recording e-mail notifications.
            var moduleId = taltetorRepo.GetMimetoModuleIdByModuleName("Permit to work");

            // Collects users whose e-mail was reported as sent. The dictionary maps each of them
            // to the rendered content, when the helper returned any.
            List<int> userModuleNotifyIds = new List<int>();
            Dictionary<int, string> emailContentPerUser = new Dictionary<int, string>();



            if (userIds != null && userIds.Any())
            {
                userIds = GetActiveUserIdsForOrganisation(userIds, (int)orgId);
                objUserModel = userRepository.GetUserDetailsByIds(userIds);
                objUserDeviceList = GetTargetedUserDevices(eventName, (int)orgId, allToNotifyUserIds);
            }


            var permitToWorkLink = BuildPtwLink(Convert.ToInt64(orgId), Convert.ToInt64(ptwId));

            // Format receives {0} the past-tense status name, {1} the user who changed it, {2} the
            // change time and {3} the reason.
            var rejectStatus = ConfigurationManager.AppSettings["PTW_REJECTED_STATUS_FORMAT"];


            // Custom status names let an organisation rename statuses. With no JSON the list is
            // empty, so the defaults "Rejected" and "Request again" apply.
            var customStatus = !string.IsNullOrWhiteSpace(customStatusJson) ? JsonConvert.DeserializeObject<List<PtwCustomStatus>>(customStatusJson) : new List<PtwCustomStatus>();

            // Matches on status id; the first matching entry wins.
            var rejectedStatus = customStatus.FirstOrDefault(s => s.StatusId == (int)WorkPermitStatus.Rejected);
            var requestedAgainStatus = customStatus.FirstOrDefault(s => s.StatusId == (int)WorkPermitStatus.RequestAgain);
            string rejectedPastTense = rejectedStatus?.PastTenseName ?? "Rejected";
            string ResubmittedPresentTense = requestedAgainStatus?.PresentTenseName ?? "Request again";
            _objLogger.Debug("Executing sending notification for rejection status through whatsapp");
            foreach (UserDBO item in objUserModel)
            {
                string mobileNumberWithCountryCode = !string.IsNullOrWhiteSpace(item.WhatsAppNumber) ? (item.CountryCode + item.WhatsAppNumber).Replace("+", "") : (item.CountryCode + item.MobileNumber).Replace("+", "");

                // This check skips users for whom the number concatenation gives empty or
                // whitespace text, unless e-mail is enabled. A missing number on one user does not
                // stop the others.
                if (!string.IsNullOrWhiteSpace(mobileNumberWithCountryCode) || (preferredCommunication != null && preferredCommunication.Email))
                {

                    // Parameters of the generic status template. The reason field holds the fully
                    // formatted rejection sentence, not just the reason text.
                    var ptwDetails = new
                    {
                        permitUID = permitToWorkUID,
                        issuedAt = startDate,
                        jobType = jobType,
                        siteName = siteName,
                        location = !string.IsNullOrWhiteSpace(workLocation) ? workLocation : " ",
                        rejectionReason = string.Format(rejectStatus, rejectedPastTense, statusChangeUserDisplayName, statusChangedTime, rejectionReason),
                        resubmission = ResubmittedPresentTense,
                        Link = permitToWorkLink
                    };

                    _objLogger.Debug("Sending notification for rejection status regarding permit to work with Id: " + ptwId.ToString());
                    // Unlike the history method, WhatsApp also requires a non-blank number. This
                    // matters because the outer check can pass on e-mail alone.
                    if ((preferredCommunication == null || preferredCommunication.Whatsapp) && !string.IsNullOrWhiteSpace(mobileNumberWithCountryCode))
                    {
                        WhatsappHelper.SendWhatsAppMessage(WhatsAppEvents.ptw_generic_status_template_v4.ToString(), ptwDetails, mobileNumberWithCountryCode);
                    }
                    if (preferredCommunication != null && preferredCommunication.Email && !string.IsNullOrWhiteSpace(item.Email))
                    {
                        // Subject format gets {0} the permit UID, {1} the lower-cased past tense
                        // (for example "rejected") and {2} the user who changed the status.
                        var sentResult = EmailHelper.SendEmail(ConfigurationManager.AppSettings["PTW_GENERIC_EMAIL_TEMPLATE"],
                        string.Format(ConfigurationManager.AppSettings["PTW_GENERIC_SUBJECT"], permitToWorkUID, rejectedPastTense.ToLower(), statusChangeUserDisplayName),
                        ptwDetails, item.Email, string.Empty, organisationFromAddress: organisationEmailFromMappings.GetValueOrDefault((int)orgId));

                        // Only sends reported as successful are recorded. Indexer assignment means
                        // a repeated user id overwrites its content instead of throwing.
                        if (sentResult != null && sentResult.isSent)
                        {
                            userModuleNotifyIds.Add((int)item.Id);
                            if (!string.IsNullOrWhiteSpace(sentResult.TemplateContent))
                            {
                                emailContentPerUser[(int)item.Id] = sentResult.TemplateContent;
                            }
                        }
                    }
                }
            }
            if (userModuleNotifyIds.Any())
            {
                // All successful recipients are recorded in one call. The first recorded user id
                // is also passed as a separate argument.
                AddUserModuleNotificationHelper.AddUserModuleNotification(Convert.ToInt32(orgId), Convert.ToInt32(ptwId), userModuleNotifyIds, emailContentPerUser, moduleId, UserModuleNotificationType.Email,
                  Convert.ToInt32(userModuleNotifyIds.FirstOrDefault()), connectionString, permitToWorkLink);
            }


            // This push section runs without checking preferredCommunication, unlike the history
            // method, so devices are notified whatever the preferences are.
            LogInfo("Starting Execution for push notification for rejection status", null, nameof(SendNotificationForRejectionStatus));

            NotificationDBO notification = new NotificationDBO();
            string pushSubject = ConfigurationManager.AppSettings["PERMIT_TO_WORK_REJECTED_SUBJECT"];
            string body = ConfigurationManager.AppSettings["PERMIT_TO_WORK_REJECTED_TEMPLATE_BODY"];


            LogInfo("# Preparing notification body #", null, nameof(SendNotificationForRejectionStatus));
            LogInfo($" # Push Subject for Issuer {permitToWorkUID}", null, nameof(SendNotificationForRejectionStatus));
            pushSubject = string.Format(pushSubject, permitToWorkUID);
            LogInfo($" # string body {statusChangeUserDisplayName},{permitToWorkUID}, {rejectionReason}", null, nameof(SendNotificationForRejectionStatus));
            // Body format gets {0} the user who changed the status, {1} the permit UID and {2} the
            // raw rejection reason.
            body = string.Format(body, statusChangeUserDisplayName, permitToWorkUID, rejectionReason);
            notification.Description = body;
            notification.LinkUrl = permitToWorkLink;
            PushNotificationProperties pushNotificationProperties = new PushNotificationProperties()
            {
                PermitToWorkId = ptwId,
                OrganisationId = (int)orgId,
                NotificationType = NotificationType.PTW_GENERAL_NOTIFICATION
            };
            // Devices here come from the union of all three id lists, so users who received no
            // WhatsApp or e-mail may still get a push.
            foreach (UserDeviceDBO item in objUserDeviceList)
            {
                LogInfo("# Checking for device existence #", null, nameof(SendNotificationForRejectionStatus));
                if (item != null)
                {
                    LogInfo("# User device exists #", null, nameof(SendNotificationForRejectionStatus));
                    _objLogger.Debug("Sending rejected status for permit to work with Id: " + ptwId.ToString());
                    // A failed send is only logged; the loop continues with the next device.
                    if (!AwsHelper.SendAppNotification(item, notification, pushSubject, connectionString, pushNotificationProperties))
                    {
                        LogInfo("# Push notification did not send #", null, nameof(SendNotificationForRejectionStatus));
                    }
                    else
                    {
                        LogInfo("# Push notification sent #", null, nameof(SendNotificationForRejectionStatus));
                    }
                }
                else
                {
                    LogInfo("# No device exists #", null, nameof(SendNotificationForRejectionStatus));
                }
            }
        }
    }

}

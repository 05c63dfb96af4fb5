/*
 * Sends permit-to-work extension notifications at two stages: when an extension is requested, and
 * when a later step (review, approval or start of work) is due. Each method decodes recipient id
 * lists and channel preferences from JSON strings. It then resolves status wording from an
 * optional custom-status JSON list, falling back to built-in text, and messages each active
 * assigned user by WhatsApp and/or email. Users whose email went out are recorded once through
 * AddUserModuleNotificationHelper with their rendered template content. Finally a push
 * notification goes to each device returned by GetTargetedUserDevices. Both methods use only
 * locals plus connectionString, _objLogger and organisationEmailFromMappings from the rest of the
 * partial Notifier class.
 */
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.NotificationSender.Helpers;
using IncidentReporter.NotificationSender.Models;
using Newtonsoft.Json;
using NLog;
using NsqSharp;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;

namespace IncidentReporter.NotificationSender.DAL.Events
{
    public partial class Notifier:PelrivoHelper
    {
        /// <summary>
        /// Notifies the users assigned to act on a new extension request. The id lists and
        /// modeOfNotifications arrive as JSON strings. WhatsApp and email go only to assigned ids
        /// that GetActiveUserIdsForOrganisation keeps for the organisation. Push targets are looked
        /// up from the assigned ids together with the receive-all ids.
        /// </summary>
        public void SendNotificationToIssuersForExtensionPTW(string eventName,string stringUserIds,string stringReceieveAllPtwUserIds, string durationInHours,
        string requestedUserDisplayName, string permitToWorkUId, long permitId, string startDate, string statusChangedTime, string siteName,
        string jobType, long orgId, string workLocation, string assignToUserDisplayName,string nextStatus, string modeOfNotifications, string customStatusJson)
        {
            var usersRepo = new UsersRepo(connectionString);
            var userDeviceRepo = new UserDeviceRepo(connectionString);
            List<UserDBO> users = new List<UserDBO>();
            List<UserDeviceDBO> userDevices = new List<UserDeviceDBO>();
            // The preference object drives both channels below: when it is null, WhatsApp is still
            // attempted but email is not, because every email check requires a non-null object
            // with Email set.
            PreferredCommunication communications = JsonConvert.DeserializeObject<PreferredCommunication>(modeOfNotifications);
            var assignedUserIds = DeserializeUserIds(stringUserIds);
            var stringReceiveAllPtwUserIds = DeserializeUserIds(stringReceieveAllPtwUserIds);
            // Union drops duplicate ids, so an id that is in both lists is passed only once to the
            // device lookup.
            var allUserIds = assignedUserIds.Union(stringReceiveAllPtwUserIds).ToList();
            // The module id is only used when the successful email sends are recorded after the
            // loop.
            var moduleId = new TaltetorRepo(connectionString).GetMimetoModuleIdByModuleName("Permit to work");
            var userIds = new List<int>();
            var succesUserEmailTemplate = new Dictionary<int, string>();
            // Sending notification to assigned users

            if (assignedUserIds != null && assignedUserIds.Any())
            {
                // Both users and userDevices are filled only inside this block, so with no
                // assigned ids nothing is sent at all, not even pushes to receive-all users. The
                // device lookup uses the unfiltered allUserIds, not the active-filtered list.
                assignedUserIds = GetActiveUserIdsForOrganisation(assignedUserIds, (int)orgId);
                users = usersRepo.GetUserDetailsByIds(assignedUserIds);
                userDevices = GetTargetedUserDevices(eventName, (int)orgId, allUserIds);
            }

            // The same link is reused in the message parameters, the email record and the push
            // notification.
            var link = BuildPtwLink(Convert.ToInt64(orgId), Convert.ToInt64(permitId));

            // statusFormat is filled with four values in this order: status name, user display
            // name, duration in hours and status change time. The result becomes parameter R6.
            var statusFormat = ConfigurationManager.AppSettings["PTW_EXTENSION_STATUS_FORMAT"];
            // Parse custom status text for extension notifications
            List<PtwCustomStatus> customStatuses = !String.IsNullOrWhiteSpace(customStatusJson) ? JsonConvert.DeserializeObject<List<PtwCustomStatus>>(customStatusJson) : new List<PtwCustomStatus>();
            // Each record supplies a past-tense name for the current status and a present-tense
            // name for the next action.
            var extendedStatus = customStatuses.FirstOrDefault(s => s.StatusId == (int)WorkPermitStatus.ExtRequested);
            var issuedStatus = customStatuses.FirstOrDefault(s => s.StatusId == (int)WorkPermitStatus.ExtIssued);
            var approvedStatus = customStatuses.FirstOrDefault(s => s.StatusId == (int)WorkPermitStatus.ExtApproved);
            var reviewedStatus = customStatuses.FirstOrDefault(s => s.StatusId == (int)WorkPermitStatus.ExtReviewed);

            // Extract status text for WhatsApp template parameters
            var currentStatusName = extendedStatus?.PastTenseName ?? "Extension requested";
            // The request's own present-tense text is the default next action. It is replaced only
            // when nextStatus equals one of the three enum names tested below. For example,
            // nextStatus "Approved" with no ExtApproved record gives "Approve".
            var nextStatusName = extendedStatus?.PresentTenseName ?? "Requested";
            if (nextStatus == WorkPermitStatus.Issued.ToString())
            {
                nextStatusName = issuedStatus?.PresentTenseName ?? "Issue";
            }
            else if (nextStatus == WorkPermitStatus.Approved.ToString())
            {
                nextStatusName = approvedStatus?.PresentTenseName ?? "Approve";
            }
            else if (nextStatus == WorkPermitStatus.Reviewed.ToString())
            {
                nextStatusName = reviewedStatus?.PresentTenseName ?? "Review";
            }

            _objLogger.Debug("Executing sending notification to issuers for extended PTW through whatsapp");
            foreach (var user in users)
            {
                // The WhatsApp number is preferred over the mobile number, and every "+" is
                // stripped. For example, CountryCode "+91" and WhatsAppNumber "12345" give
                // "9112345".
                var mobileNumber = !String.IsNullOrWhiteSpace(user.WhatsAppNumber) ? (user.CountryCode + user.WhatsAppNumber).Replace("+", "") : (user.CountryCode + user.MobileNumber).Replace("+", "");
                // A user enters this block if a number exists or email is enabled. Each channel is
                // checked again inside, so a user with only an email address gets email only.
                if (!String.IsNullOrWhiteSpace(mobileNumber) || (communications != null && communications.Email))
                {
                    object messageParams;
                    // The two layouts differ only at the end. With an assignee name, R8 is the
                    // assignee and R9 the link; without one, R8 is the link. Each layout is paired
                    // with its own WhatsApp template and email template key, so the parameter
                    // order must stay matched to them.
                    if (!String.IsNullOrWhiteSpace(assignToUserDisplayName))
                    {


                        // These R1 to R9 values fill both the WhatsApp template and the email
                        // template. A blank work location is sent as a single space.
                        messageParams = new
                        {
                            R1 = permitToWorkUId,
                            R2 = startDate,
                            R3 = jobType,
                            R4 = siteName,
                            R5 = !String.IsNullOrWhiteSpace(workLocation) ? workLocation : " ",
                            R6 = string.Format(statusFormat, currentStatusName, requestedUserDisplayName, durationInHours, statusChangedTime),
                            R7 = nextStatusName,
                            R8 = assignToUserDisplayName,
                            R9 = link
                        };
                        _objLogger.Debug("Sending notification to issuers of the comapny regarding permit to work " + permitId.ToString());
                        // WhatsApp is sent when no preferences were given or WhatsApp is enabled,
                        // and only when a number was built.
                        if ((communications == null || communications.Whatsapp) && !String.IsNullOrWhiteSpace(mobileNumber))
                        {
                            WhatsappHelper.SendWhatsAppMessage(WhatsAppEvents.ptw_assigned_to_generic_template_v4.ToString(), messageParams, mobileNumber);
                        }

                        if (communications != null && communications.Email && !String.IsNullOrWhiteSpace(user.Email))
                        {
                            // The subject format takes the duration, the permit uid, the
                            // lowercased current status name and the requester name, in that
                            // order. The sender comes from organisationEmailFromMappings for the
                            // organisation, or the default value when the organisation has no
                            // entry.
                            var mailSender = EmailHelper.SendEmail(ConfigurationManager.AppSettings["PTW_ASSIGNED_TO_GENERIC_TEMPLATE"], string.Format(ConfigurationManager.AppSettings["PTW_EXTENSION_GENERIC_SUBJECT"], durationInHours, permitToWorkUId, currentStatusName.ToLower(), requestedUserDisplayName), messageParams, user.Email, string.Empty, null, null, null, organisationEmailFromMappings.GetValueOrDefault((int)orgId));

                            // Only confirmed sends are recorded. The template content is keyed by
                            // user id, so a later send for the same id overwrites the earlier one.
                            if (mailSender != null && mailSender.isSent)
                            {
                                userIds.Add(user.Id.Value);
                                if (!String.IsNullOrWhiteSpace(mailSender.TemplateContent))
                                {
                                    succesUserEmailTemplate[user.Id.Value] = mailSender.TemplateContent;
                                }
                            }
                        }
                    }
                    else
                    {
                        messageParams = new
                        {
                            R1 = permitToWorkUId,
                            R2 = startDate,
                            R3 = jobType,
                            R4 = siteName,
                            R5 = !String.IsNullOrWhiteSpace(workLocation) ? workLocation : " ",
                            R6 = string.Format(statusFormat, currentStatusName, requestedUserDisplayName, durationInHours, statusChangedTime),
                            R7 = nextStatusName,
                            R8 = link
                        };
                        _objLogger.Debug("Sending notification to issuers of the comapny regarding permit to work " + permitId.ToString());
                        if ((communications == null || communications.Whatsapp) && !String.IsNullOrWhiteSpace(mobileNumber))
                        {
                            WhatsappHelper.SendWhatsAppMessage(WhatsAppEvents.ptw_generic_status_template_v4.ToString(), messageParams, mobileNumber);
                        }

                        if (communications != null && communications.Email && !String.IsNullOrWhiteSpace(user.Email))
                        {
                            // This uses the same subject as the assignee branch but the generic
                            // email template key.
                            var mailSender = EmailHelper.SendEmail(ConfigurationManager.AppSettings["PTW_GENERIC_EMAIL_TEMPLATE"], string.Format(ConfigurationManager.AppSettings["PTW_EXTENSION_GENERIC_SUBJECT"], durationInHours, permitToWorkUId, currentStatusName.ToLower(), requestedUserDisplayName), messageParams, user.Email, string.Empty, null, null, null, organisationEmailFromMappings.GetValueOrDefault((int)orgId));

                            if (mailSender != null && mailSender.isSent)
                            {
                                userIds.Add(user.Id.Value);
                                if (!String.IsNullOrWhiteSpace(mailSender.TemplateContent))
                                {
                                    succesUserEmailTemplate[user.Id.Value] = mailSender.TemplateContent;
                                }
                            }
                        }
                    }
                }
            }
            // Recording happens once after the loop for all emailed users, and is skipped when no
            // email succeeded.
            if (userIds.Any())
            {
                // Records Email-type module notifications for every successful user with their
                // template content, module id and link. The first recorded id is passed as an
                // extra argument.
                AddUserModuleNotificationHelper.AddUserModuleNotification(Convert.ToInt32(orgId), Convert.ToInt32(permitId), userIds, succesUserEmailTemplate, moduleId, UserModuleNotificationType.Email, userIds.FirstOrDefault(), connectionString, link);
            }

            _objLogger.Debug("Executing sending push notification to the issuers for extended PTW");
            var notification = new NotificationDBO();
            // The push subject template takes the permit uid as {0}. The body template takes the
            // requester name, duration and permit uid as {0} to {2}.
            var subject = ConfigurationManager.AppSettings["EXTENDED_PTW_CREATED_SUBJECT"];
            var body = ConfigurationManager.AppSettings["EXTENDED_PTW_CREATED_TEMPLATE_BODY"];

            IncidentReporter.NotificationSender.Helpers.PelrivoHelper.LogInfo("# Preparing notification body #", null, "SendNotificationToIssuersForExtensionPTW");

            IncidentReporter.NotificationSender.Helpers.PelrivoHelper.LogInfo(" # Push Subject for Issuer " + permitToWorkUId, null, "SendNotificationToIssuersForExtensionPTW");

            subject = string.Format(subject, permitToWorkUId);
            IncidentReporter.NotificationSender.Helpers.PelrivoHelper.LogInfo(" # string body " + requestedUserDisplayName + ", " + durationInHours + ", " + permitToWorkUId, null, "SendNotificationToIssuersForExtensionPTW");

            // The same subject and body are used for every device.
            body = string.Format(body, requestedUserDisplayName, durationInHours, permitToWorkUId);

            notification.Description = body;
            notification.LinkUrl = link;
            // The context carries the permit id and organisation id with the general PTW
            // notification type to each push.
            var context = new PushNotificationProperties
            {
                PermitToWorkId = permitId,
                OrganisationId = (int)orgId,
                NotificationType = NotificationType.PTW_GENERAL_NOTIFICATION,

            };
            // Null entries in the device list are logged and skipped. A failed push is only logged
            // and does not stop the loop.
            foreach (var device in userDevices)
            {
                IncidentReporter.NotificationSender.Helpers.PelrivoHelper.LogInfo("# Checking for device existence #", null, "SendNotificationToIssuersForExtensionPTW");
                if (device != null)
                {
                    IncidentReporter.NotificationSender.Helpers.PelrivoHelper.LogInfo("# User device exists #", null, "SendNotificationToIssuersForExtensionPTW");
                    _objLogger.Debug("Sending notification for extended permit to work: " + permitId.ToString());

                    if (!AwsHelper.SendAppNotification(device, notification, subject, connectionString, context))
                    {
                        IncidentReporter.NotificationSender.Helpers.PelrivoHelper.LogInfo("# Push notification did not send #", null, "SendNotificationToIssuersForExtensionPTW");
                    }
                    else
                    {
                        IncidentReporter.NotificationSender.Helpers.PelrivoHelper.LogInfo("# Push notification sent #", null, "SendNotificationToIssuersForExtensionPTW");
                    }
                }
                else
                {
                    IncidentReporter.NotificationSender.Helpers.PelrivoHelper.LogInfo("# No device exists #", null, "SendNotificationToIssuersForExtensionPTW");
                }
            }
        }

        /// <summary>
        /// Notifies the users assigned to the next step after an extension has moved on: review,
        /// approval or start of work. Unlike the request method, push targets also include
        /// previous-state users. Status wording is derived from permitToWorkStatus and nextStatus,
        /// and the push body template is chosen by whether the next step is "Start work".
        /// </summary>
        public void SendNotificationToEitherReviewerOrApproverForExtendedPTW(string eventName, long ptwId, string stringUserIds,
        string stringPrevStateUserIds, string stringReceiveAllPtwUserIds,
        string permitToWorkStatus, string permitToWorkUId, string durationInHours,
        string jobType, string statusChangeUserDisplayName, string statusChangedTime,
        long orgId, string startDate, string requestedUserDisplayName, string issuerUserDisplayName, string approverDisplayName, string workLocation, string assignToUserDisplayName, string nextStatus, string siteName, string modeOfNotifications, string customStatusJson)
        {
            var ptwRepo = new PtwRepo(connectionString);
            var usersRepo = new UsersRepo(connectionString);
            var userDeviceRepo = new UserDeviceRepo(connectionString);
            // As in the request method, a null preference object means WhatsApp by default and no
            // email.
            PreferredCommunication communications = JsonConvert.DeserializeObject<PreferredCommunication>(modeOfNotifications);
            var assignedUserIds = DeserializeUserIds(stringUserIds);
            var prevStateUserIds = DeserializeUserIds(stringPrevStateUserIds);
            var receiveAllPtwUserIds = DeserializeUserIds(stringReceiveAllPtwUserIds);
            // All three lists are merged without duplicates only for the device lookup; messages
            // go to the filtered assigned users.
            var allUserIds = assignedUserIds.Union(prevStateUserIds.Union(receiveAllPtwUserIds)).ToList();
            // There is no emptiness guard here, so filtering, user lookup and device lookup always
            // run.
            assignedUserIds = GetActiveUserIdsForOrganisation(assignedUserIds, (int)orgId);
            var users = usersRepo.GetUserDetailsByIds(assignedUserIds);
            var usersToSendNotification = new List<UserDeviceDBO>();
            usersToSendNotification = GetTargetedUserDevices(eventName, (int)orgId, allUserIds);

            var notification = new NotificationDBO();
            var subject = ConfigurationManager.AppSettings["EXTENDED_PTW_APPROVED_REVIEWED_SUBJECT"];
            var body = ConfigurationManager.AppSettings["EXTENDED_PTW_APPROVED_REVIEWED_TEMPLATE_BODY"];



            // employmentDisplayStatus stays empty unless nextStatus is Approved or Reviewed, and
            // it becomes {3} of the push body.
            var employmentDisplayStatus = string.Empty;
            // by stays empty unless the next step is "Start work".
            var by = string.Empty;

            var link = BuildPtwLink(Convert.ToInt64(orgId), Convert.ToInt64(ptwId));

            var statusFormat = ConfigurationManager.AppSettings["PTW_EXTENSION_STATUS_FORMAT"];
            // Parse custom status text for extension notifications
            List<PtwCustomStatus> customStatuses = !String.IsNullOrWhiteSpace(customStatusJson) ? JsonConvert.DeserializeObject<List<PtwCustomStatus>>(customStatusJson) : new List<PtwCustomStatus>();
            var moduleId = new TaltetorRepo(connectionString).GetMimetoModuleIdByModuleName("Permit to work");

            // permitToWorkStatus must be a WorkPermitStatus name or Enum.Parse throws. The parse
            // runs inside the predicate, so with an empty status list it never runs.
            var statusToSend = customStatuses.FirstOrDefault(s => s.StatusId == (int)Enum.Parse(typeof(WorkPermitStatus), permitToWorkStatus));
            PtwCustomStatus nextActualStatusRecord = null;
            // "Start work" is kept out of the enum parse; its wording comes from the StartWork
            // record further down.
            if (nextStatus != "Start work")
            {
                nextActualStatusRecord = customStatuses.FirstOrDefault(s => s.StatusId == (int)Enum.Parse(typeof(WorkPermitStatus), nextStatus));
            }
            var issuedStatus = customStatuses.FirstOrDefault(s => s.StatusId == (int)WorkPermitStatus.ExtIssued);
            var approvedStatus = customStatuses.FirstOrDefault(s => s.StatusId == (int)WorkPermitStatus.ExtApproved);
            var startStatus = customStatuses.FirstOrDefault(s => s.StatusId == (int)WorkPermitStatus.StartWork);

            // Extract status text for WhatsApp template parameters
            var currentStatusName = statusToSend?.PastTenseName ?? permitToWorkStatus;
            // Without a matching record the raw status strings are used as display text.
            var nextStatusName = nextActualStatusRecord?.PresentTenseName ?? nextStatus;

            // Handle missing custom status records gracefully
            var statusName = currentStatusName ?? permitToWorkStatus;
            // These names are lowercased and built into the "This has been ... by ..." sentences
            // and the start-work push body.
            var issuedStatusName = issuedStatus?.PastTenseName ?? "Ext_issued";
            var approvedStatusName = approvedStatus?.PastTenseName ?? "Ext_approved";

            var userIds = new List<int>();
            var succesUserEmailTemplate = new Dictionary<int, string>();
            // For Approved with no custom records and issuer "A", this gives "This has been
            // ext_issued by A, please approve."
            if (nextStatus == WorkPermitStatus.Approved.ToString())
            {
                nextStatusName = nextActualStatusRecord?.PresentTenseName ?? "Approve";

                employmentDisplayStatus = "This has been " + issuedStatusName.ToLower() + " by " + issuerUserDisplayName + ", please " + (nextActualStatusRecord?.PresentTenseName.ToLower() ?? "approve") + ".";
            }
            else if (nextStatus == WorkPermitStatus.Reviewed.ToString())
            {
                nextStatusName = nextActualStatusRecord?.PresentTenseName ?? "Review";

                // Each block is added only when its display name is present. For example, issuer
                // "A" with no approver and no custom records gives "This has been ext_issued by A,
                // please review."
                var issuedByBlock = !String.IsNullOrWhiteSpace(issuerUserDisplayName) ? " " + issuedStatusName.ToLower() + " by " + issuerUserDisplayName : string.Empty;
                var approvedByBlock = !String.IsNullOrWhiteSpace(approverDisplayName) ? " " + approvedStatusName.ToLower() + " by " + approverDisplayName : string.Empty;

                employmentDisplayStatus = "This has been" + issuedByBlock + approvedByBlock + ", please " + (nextActualStatusRecord?.PresentTenseName.ToLower() ?? "review") + ".";
            }

            // Checked after the chain above, so a "Start work" value takes its text from the
            // StartWork record or the literal fallback.
            if (nextStatus == "Start work")
            {
                nextStatusName = startStatus?.PresentTenseName ?? "Start work";
            }

            IncidentReporter.NotificationSender.Helpers.PelrivoHelper.LogInfo("Starting Execution for whatsapp notification for users", null, "SendNotificationToEitherReviewerOrApproverForExtendedPTW");
            // Guards the loop in case the lookup returns null.
            if (users == null)
            {
                users = new List<UserDBO>();
            }

            IncidentReporter.NotificationSender.Helpers.PelrivoHelper.LogInfo("Executing sending notification to users through whatsapp", null, "SendNotificationToEitherReviewerOrApproverForExtendedPTW");
            foreach (var user in users)
            {
                var mobileNumber = !String.IsNullOrWhiteSpace(user.WhatsAppNumber)
                    ? (user.CountryCode + user.WhatsAppNumber).Replace("+", "")
                    : (user.CountryCode + user.MobileNumber).Replace("+", "");

                if (!String.IsNullOrWhiteSpace(mobileNumber) || (communications != null && communications.Email))
                {
                    object messageParams;
                    if (!String.IsNullOrWhiteSpace(assignToUserDisplayName))
                    {
                        // Same parameter layout as in the request method. R6 names the user who
                        // changed the status instead of the requester.
                        messageParams = new
                        {
                            R1 = permitToWorkUId,
                            R2 = startDate,
                            R3 = jobType,
                            R4 = siteName,
                            R5 = !String.IsNullOrWhiteSpace(workLocation) ? workLocation : " ",
                            R6 = string.Format(statusFormat, currentStatusName, statusChangeUserDisplayName, durationInHours, statusChangedTime),
                            R7 = nextStatusName,
                            R8 = assignToUserDisplayName,
                            R9 = link
                        };
                        IncidentReporter.NotificationSender.Helpers.PelrivoHelper.LogInfo("Sending notification to approver of the comapny regarding permit to work " + ptwId.ToString(), null, "SendNotificationToEitherReviewerOrApproverForExtendedPTW");
                         // Same channel rule as above: WhatsApp is sent unless preferences disable
                         // it, and only when a number exists.
                         if ((communications == null || communications.Whatsapp) && !String.IsNullOrWhiteSpace(mobileNumber))
                        {
                            WhatsappHelper.SendWhatsAppMessage(WhatsAppEvents.ptw_assigned_to_generic_template_v4.ToString(), messageParams, mobileNumber);
                        }

                        if (communications != null && communications.Email && !String.IsNullOrWhiteSpace(user.Email))
                        {
                            // The subject uses statusName and the status changer's name, whereas
                            // the request method uses the requester.
                            var mailSender = EmailHelper.SendEmail(ConfigurationManager.AppSettings["PTW_ASSIGNED_TO_GENERIC_TEMPLATE"], string.Format(ConfigurationManager.AppSettings["PTW_EXTENSION_GENERIC_SUBJECT"], durationInHours, permitToWorkUId, statusName.ToLower(), statusChangeUserDisplayName), messageParams, user.Email, string.Empty, null, null, null, organisationEmailFromMappings.GetValueOrDefault((int)orgId));

                            // As above, only confirmed sends are recorded, and a repeated user id
                            // overwrites its stored template content.
                            if (mailSender != null && mailSender.isSent)
                            {
                                userIds.Add(user.Id.Value);
                                if (!String.IsNullOrWhiteSpace(mailSender.TemplateContent))
                                {
                                    succesUserEmailTemplate[user.Id.Value] = mailSender.TemplateContent;
                                }
                            }
                        }
                    }
                    else
                    {
                        messageParams = new
                        {
                            R1 = permitToWorkUId,
                            R2 = startDate,
                            R3 = jobType,
                            R4 = siteName,
                            R5 = !String.IsNullOrWhiteSpace(workLocation) ? workLocation : " ",
                            R6 = string.Format(statusFormat, currentStatusName, statusChangeUserDisplayName, durationInHours, statusChangedTime),
                            R7 = nextStatusName,
                            R8 = link
                        };
                        IncidentReporter.NotificationSender.Helpers.PelrivoHelper.LogInfo("Sending notification to approver of the comapny regarding permit to work " + ptwId.ToString(), null, "SendNotificationToEitherReviewerOrApproverForExtendedPTW");
                        if ((communications == null || communications.Whatsapp) && !String.IsNullOrWhiteSpace(mobileNumber))
                        {
                            WhatsappHelper.SendWhatsAppMessage(WhatsAppEvents.ptw_generic_status_template_v4.ToString(), messageParams, mobileNumber);
                        }

                        if (communications != null && communications.Email && !String.IsNullOrWhiteSpace(user.Email))
                        {
                            var mailSender = EmailHelper.SendEmail(ConfigurationManager.AppSettings["PTW_GENERIC_EMAIL_TEMPLATE"], string.Format(ConfigurationManager.AppSettings["PTW_EXTENSION_GENERIC_SUBJECT"], durationInHours, permitToWorkUId, statusName.ToLower(), statusChangeUserDisplayName), messageParams, user.Email, string.Empty, null, null, null, organisationEmailFromMappings.GetValueOrDefault((int)orgId));

                            if (mailSender != null && mailSender.isSent)
                            {
                                userIds.Add(user.Id.Value);
                                if (!String.IsNullOrWhiteSpace(mailSender.TemplateContent))
                                {
                                    succesUserEmailTemplate[user.Id.Value] = mailSender.TemplateContent;
                                }
                            }
                        }
                    }
                }
            }

            // This runs once for all successful email recipients, and is skipped when none
            // succeeded.
            if (userIds.Any())
            {
                AddUserModuleNotificationHelper.AddUserModuleNotification(Convert.ToInt32(orgId), Convert.ToInt32(ptwId), userIds, succesUserEmailTemplate, moduleId, UserModuleNotificationType.Email, userIds.FirstOrDefault(), connectionString, link);
            }

            IncidentReporter.NotificationSender.Helpers.PelrivoHelper.LogInfo("# Preparing notification body #", null, "SendNotificationToEitherReviewerOrApproverForExtendedPTW");

            IncidentReporter.NotificationSender.Helpers.PelrivoHelper.LogInfo(" # Push Subject for Issuer " + permitToWorkUId, null, "SendNotificationToEitherReviewerOrApproverForExtendedPTW");

            // The subject is formatted before the body branches, so both body variants share it.
            subject = string.Format(subject, permitToWorkUId);
            IncidentReporter.NotificationSender.Helpers.PelrivoHelper.LogInfo(" # string body " + requestedUserDisplayName + ", " + durationInHours + ", " + permitToWorkUId + "," + issuerUserDisplayName +","+ approverDisplayName, null, "SendNotificationToEitherReviewerOrApproverForExtendedPTW");

            if (nextStatus == "Start work")
            {
                // The start-work body takes the status changer, a status word, the duration and
                // the permit uid. The status word is the approved name if an approver is named,
                // otherwise the issued name if an issuer is named, otherwise empty. For example,
                // with both names present, by is the approved status name.
                body = ConfigurationManager.AppSettings["EXTENDED_PTW_REVIEWED_TEMPLATE_BODY"];
                by = !String.IsNullOrWhiteSpace(issuerUserDisplayName) ? issuedStatusName : string.Empty;
                by = !String.IsNullOrWhiteSpace(approverDisplayName) ? approvedStatusName : by;
                body = string.Format(body, statusChangeUserDisplayName, by, durationInHours, permitToWorkUId);
            }
            else
            {
                // The other cases fill the approved/reviewed body with the requester, duration,
                // permit uid and employmentDisplayStatus.
                body = permitToWorkStatus == "Issued" ? string.Format(body, requestedUserDisplayName, durationInHours, permitToWorkUId, employmentDisplayStatus) : string.Format(body, requestedUserDisplayName, durationInHours, permitToWorkUId, employmentDisplayStatus);
            }

            notification.Description = body;
            notification.LinkUrl = link;
            // Each push carries the permit id, organisation id and general PTW notification type.
            var context = new PushNotificationProperties
            {
                PermitToWorkId = ptwId,
                OrganisationId = (int)orgId,
                NotificationType = NotificationType.PTW_GENERAL_NOTIFICATION,

            };
            // Pushes go to every non-null device from the merged lookup. A failure is only logged
            // and does not stop the loop.
            foreach (var device in usersToSendNotification)
            {
                IncidentReporter.NotificationSender.Helpers.PelrivoHelper.LogInfo("# Checking for device existence #", null, "SendNotificationToEitherReviewerOrApproverForExtendedPTW");
                if (device != null)
                {
                    IncidentReporter.NotificationSender.Helpers.PelrivoHelper.LogInfo("# User device exists #", null, "SendNotificationToEitherReviewerOrApproverForExtendedPTW");
                    _objLogger.Debug("Sending notification for permit to work: " + ptwId.ToString());

                    if (!AwsHelper.SendAppNotification(device, notification, subject, connectionString, context))
                    {
                        IncidentReporter.NotificationSender.Helpers.PelrivoHelper.LogInfo("# Push notification did not send #", null, "SendNotificationToEitherReviewerOrApproverForExtendedPTW");
                    }
                    else
                    {
                        IncidentReporter.NotificationSender.Helpers.PelrivoHelper.LogInfo("# Push notification sent #", null, "SendNotificationToEitherReviewerOrApproverForExtendedPTW");
                    }
                }
                else
                {
                    IncidentReporter.NotificationSender.Helpers.PelrivoHelper.LogInfo("# No device exists #", null, "SendNotificationToEitherReviewerOrApproverForExtendedPTW");
                }
            }
        }
    }
}

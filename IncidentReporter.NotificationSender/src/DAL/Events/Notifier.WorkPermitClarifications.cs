/*
 * Sends work-permit notifications: a rejection to the requestor, a creation alert to approvers, a
 * clarification request to the permit creator, and a clarification answer to the approver. Each
 * method follows the same path. It resolves the recipients, loads the organisation for its email
 * footer, and builds the portal view link. It then sends a templated email and records the
 * rendered email body as a module notification. Finally it formats a push message from
 * configuration and sends it to each device returned by GetTargetedUserDevices. Only the rejection
 * and creation methods also send WhatsApp messages. The methods use the inherited connection,
 * connectionString, organisationEmailFromMappings and loggers, and they block on asynchronous
 * repository calls with GetAwaiter().GetResult().
 */
using NLog;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.NotificationSender.Helpers;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using IncidentReporter.NotificationSender.Models;
using IncidentReporter.DAL.Models;
using System.Web;

namespace IncidentReporter.NotificationSender.DAL.Events
{
    public partial class Notifier : PelrivoHelper
    {
        /// <summary>
        /// Notifies a single requestor that a work permit was rejected, by email, WhatsApp and
        /// push. The permit details (Uid, site, initiator) come from the database rather than from
        /// the arguments, so the permit must exist for orgId. The method returns early, sending
        /// nothing, when the recipient array is empty or when no user details are found for the
        /// requestor.
        /// </summary>
        public void SendNotificationToRequestorForWorkPermitRejection(
            string eventName,
            string recipientIdsJson,
            string workPermitId,
            string rejectedByName,
            string newStatus,
            long orgId)
        {
            _objLogger.Info("Executing email and WhatsApp notifications for WorkPermit rejection to requestor");

            // The fallback covers JSON text that is the literal null, which Json.NET deserializes
            // to a null list; the emptiness check below then stops the method.
            List<int?> recipientIds = JsonConvert.DeserializeObject<List<int?>>(recipientIdsJson) ?? new List<int?>();
            if (!recipientIds.Any())
            {
                _objLogger.Warn("No recipient found for WorkPermit rejection notification");
                return;
            }

            // Only the first id is used and any further entries are ignored; for "[42, 7]" the
            // requestor is 42.
            int requestorRecipientId = recipientIds.First().Value;
            int id = Convert.ToInt32(workPermitId);
            WorkPermitRepo workPermitRepo = new WorkPermitRepo(_conn);
            // orgId arrives as a long but the repository takes an int, so it is narrowed here and
            // at every later repository or helper call.
            WorkPermitDBO workPermitDetails = workPermitRepo.GetWorkPermitById(Convert.ToInt32(orgId), id).GetAwaiter().GetResult();

            UsersRepo userRepo = new UsersRepo(connectionString);
            // The requestor id is wrapped in a one-element list so it can go through the same
            // active-user filter the creation method uses; if the filter drops it, the details
            // lookup returns nothing and the null check below ends the method.
            List<int?> userRecipientIds = GetActiveUserIdsForOrganisation(
                new List<int?> { requestorRecipientId },
                Convert.ToInt32(orgId));
            UserDBO requestorUser = userRepo.GetUserDetailsByIds(userRecipientIds).FirstOrDefault();
            if (requestorUser == null)
            {
                _objLogger.Warn("Requestor user details not found for rejection notification");
                return;
            }

            OrganisationRepo orgRepo = new OrganisationRepo(_conn);
            OrganisationDBO org = orgRepo.GetOrgById((int)orgId).GetAwaiter().GetResult();
            // The footer is read from the organisation's additional settings under the key
            // "emailFooter" and is passed to both the email and the WhatsApp payloads.
            string emailFooter = GetValueFromAdditionalSettings(org?.AdditionalSettings, "emailFooter");
            // PortalLink supplies a format string; orgId fills {0} and the raw workPermitId string
            // fills {1}. With a format of "{0}/{1}", org 5 and permit "88" give "5/88". The same
            // link is used in the email, the WhatsApp message, the module notification and the
            // push LinkUrl.
            string workPermitViewLink = string.Format(PortalLink("WORK_PERMIT_VIEW_LINK", orgId), orgId, workPermitId);

            // The name falls back in order: DisplayName, then first and last name joined, then the
            // literal "User". With a blank DisplayName, FirstName "A" and a null LastName, the
            // concatenation gives "A " and Trim makes it "A".
            string requestorDisplayName = "User";
            if (!string.IsNullOrWhiteSpace(requestorUser.DisplayName))
            {
                requestorDisplayName = requestorUser.DisplayName;
            }
            else if (!string.IsNullOrWhiteSpace(requestorUser.FirstName) || !string.IsNullOrWhiteSpace(requestorUser.LastName))
            {
                requestorDisplayName = (requestorUser.FirstName + " " + requestorUser.LastName).Trim();
            }

            string organisationName = org.OrganisationName;

            // Status comes from the newStatus argument, and the rejecting user's name is passed
            // through as given, not looked up.
            var emailData = new
            {
                RequestorName = requestorDisplayName,
                WorkPermitId = workPermitDetails.Uid,
                Status = newStatus,
                SiteName = workPermitDetails.SiteName,
                OrganisationName = organisationName,
                RejectedBy = rejectedByName,
                CreatedBy = workPermitDetails.InitiatedByName,
                WorkPermitLink = workPermitViewLink,
                EmailFooter = emailFooter
            };

            _objLogger.Info("Sending WorkPermit rejection email to: " + requestorUser.Email);
            // The sender mapping is looked up by organisation id; an organisation with no entry
            // passes the dictionary's default value. The empty string and the three nulls fill the
            // remaining optional EmailHelper parameters.
            ResponseDBO emailResponse = EmailHelper.SendEmail(
                ConfigurationManager.AppSettings["WORK_PERMIT_REJECTED_EMAIL_TEMPLATE"],
                ConfigurationManager.AppSettings["WORK_PERMIT_REJECTED_EMAIL_SUBJECT"],
                emailData,
                requestorUser.Email,
                "",
                null,
                null,
                null,
                organisationEmailFromMappings.GetValueOrDefault((int)orgId));

            // A WhatsApp number is preferred over the mobile number, and the country code is
            // prefixed before every "+" is stripped. CountryCode "+44" with a blank WhatsAppNumber
            // and MobileNumber "7000000" gives "447000000".
            string wppNumber = !string.IsNullOrWhiteSpace(requestorUser.WhatsAppNumber)
                ? (requestorUser.CountryCode + requestorUser.WhatsAppNumber).Replace("+", "")
                : (requestorUser.CountryCode + requestorUser.MobileNumber).Replace("+", "");

            // This mirrors the email payload and adds ActionLabel, which is set to the same status
            // text.
            var whatsAppParams = new
            {
                RequestorName = requestorDisplayName,
                WorkPermitId = workPermitDetails.Uid,
                Status = newStatus,
                SiteName = workPermitDetails.SiteName,
                OrganisationName = organisationName,
                ActionLabel = newStatus,
                RejectedBy = rejectedByName,
                CreatedBy = workPermitDetails.InitiatedByName,
                WorkPermitLink = workPermitViewLink,
                EmailFooter = emailFooter
            };

            _objLogger.Info("Sending WorkPermit rejection WhatsApp message to: " + wppNumber);
            // The WhatsApp message is sent whatever the email outcome was, and its result is not
            // checked.
            WhatsappHelper.SendWhatsAppMessage(WhatsAppEvents.telmevo_work_permit_rejection_template.ToString(), whatsAppParams, wppNumber);

            // A module notification is stored only when the email was reported sent and returned
            // rendered content. A failed or empty email therefore leaves no record here, unlike
            // the clarification methods, which always call the helper.
            if (emailResponse != null && emailResponse.isSent && !string.IsNullOrWhiteSpace(emailResponse.TemplateContent))
            {
                TaltetorRepo taltetorRepo = new TaltetorRepo(connectionString);
                // The module id is resolved by the fixed module name "Work Permit" on each call.
                int moduleId = taltetorRepo.GetMimetoModuleIdByModuleName("Work Permit");

                // The requestor id serves as the single recipient, as the key into the content map
                // and as the acting-user argument.
                AddUserModuleNotificationHelper.AddUserModuleNotification(
                    Convert.ToInt32(orgId),
                    id,
                    new List<int> { requestorRecipientId },
                    new Dictionary<int, string> { { requestorRecipientId, emailResponse.TemplateContent } },
                    moduleId,
                    UserModuleNotificationType.Email,
                    requestorRecipientId,
                    connectionString,
                    workPermitViewLink
                );
            }

            // The push path runs independently of the email and WhatsApp results above.
            NotificationDBO notification = new NotificationDBO();
            string Subject = ConfigurationManager.AppSettings["WORK_PERMIT_REJECTED_PUSH_NOTIFICATION_TEMPLATE_SUBJECT"];
            string Body = ConfigurationManager.AppSettings["WORK_PERMIT_REJECTED_PUSH_NOTIFICATION_TEMPLATE_BODY"];

            UserDeviceRepo userDeviceRepo = new UserDeviceRepo(connectionString);

            LogInfo("# Preparing notification body #", null, "SendNotificationToRequestorForWorkPermitRejection");
            // The configured body may use {0} for the permit Uid and {1} for the rejecting user's
            // name; a higher placeholder index makes string.Format throw.
            Body = string.Format(Body, workPermitDetails.Uid, rejectedByName);
            notification.Description = Body;
            notification.LinkUrl = workPermitViewLink;

            // These properties travel with every device send in the loop below. TitleOverride
            // carries the configured subject, because NotificationDBO only receives the
            // description and link.
            PushNotificationProperties properties = new PushNotificationProperties();
            properties.NotificationType = NotificationType.WORK_PERMIT_STATUS_UPDATE;
            properties.OrganisationId = Convert.ToInt32(orgId);
            properties.WorkPermitId = id;
            properties.SiteName = workPermitDetails.SiteName;
            properties.TitleOverride = Subject;

            // Devices are resolved from the event name, the organisation and the requestor. Each
            // device is sent to separately; a failed send is only logged and the loop continues.
            List<UserDeviceDBO> userDeviceDBOs = GetTargetedUserDevices(eventName, (int)orgId, requestorRecipientId);
            foreach (UserDeviceDBO item in userDeviceDBOs)
            {
                LogInfo("# Checking for device existence #", null, "SendNotificationToRequestorForWorkPermitRejection");
                // Null entries in the device list are logged and skipped rather than ending the
                // loop.
                if (item != null)
                {
                    LogInfo("# User device exists #", null, "SendNotificationToRequestorForWorkPermitRejection");
                    _objLogger.Debug("Sending Rejection Notification for Work Permit Id:" + id.ToString());

                    bool userDeviceDBO = AwsHelper.SendAppNotification(item, notification, organisationName, connectionString, properties);
                    if (!userDeviceDBO)
                        LogInfo("# Push notification did not send #", null, "SendNotificationToRequestorForWorkPermitRejection");
                    else
                        LogInfo("# Push notification sent #", null, "SendNotificationToRequestorForWorkPermitRejection");
                }
                else
                    LogInfo("# No device exists #", null, "SendNotificationToRequestorForWorkPermitRejection");
            }
        }

        /// <summary>
        /// Alerts every active approver in an organisation that a work permit was created. Each
        /// approver gets an individual email and WhatsApp message. One bulk module-notification
        /// insert then covers every approver whose email was reported sent, and push messages go to
        /// each approver's targeted devices. Unlike the rejection method, the display values (Uid,
        /// site, organisation name, creator) come from the arguments, not from a permit lookup.
        /// </summary>
        public void SendNotificationForWorkPermitCreation(
            string eventName,
            string approverIdsJson,
            string workPermitId,
            string organisationName,
            string siteName,
            string createdByUserName,
            string workPermitUid,
            long orgId)
        {
            _objLogger.Info("Executing email and WhatsApp notifications to WorkPermit approvers");

            // Parse approver ids from JSON
            List<int?> approverIds = JsonConvert.DeserializeObject<List<int?>>(approverIdsJson) ?? new List<int?>();

            // Unlike the rejection method, the permit is not loaded here; the parsed id is used
            // only for the module notification and the push properties.
            int id = Convert.ToInt32(workPermitId);

            TaltetorRepo taltetorRepo = new TaltetorRepo(connectionString);
            int moduleId = taltetorRepo.GetMimetoModuleIdByModuleName("Work Permit");

            // These two collections track the emails that were sent. The id list and the content
            // map can differ in size, as explained at the send check below.
            Dictionary<int, string> notificationContents = new Dictionary<int, string>();
            List<int> addedRecipientIds = new List<int>();

            UsersRepo userRepo = new UsersRepo(connectionString);
            // The parsed list is replaced by the filtered one. The later push loop iterates this
            // same variable, so push recipients match the email recipients, and the unfiltered ids
            // are no longer available.
            approverIds = GetActiveUserIdsForOrganisation(approverIds, (int)orgId);
            // An approver without stored details gets no email or WhatsApp message but still
            // passes through the push loop, because that loop iterates the ids, not these details.
            List<UserDBO> userDetails = userRepo.GetUserDetailsByIds(approverIds);
            OrganisationRepo orgRepo = new OrganisationRepo(_conn);
            OrganisationDBO org = orgRepo.GetOrgById((int)orgId).GetAwaiter().GetResult();
            string emailFooter = GetValueFromAdditionalSettings(org?.AdditionalSettings, "emailFooter");

            // The link is identical for every approver, so it is built once outside the loop.
            string workPermitViewLink = string.Format(PortalLink("WORK_PERMIT_VIEW_LINK", orgId), orgId, workPermitId);

            // Send notification per approver
            foreach (var user in userDetails)
            {
                // The same fallback as in the rejection method, applied per approver: DisplayName,
                // then trimmed first and last name, then "User".
                string displayName = "User";

                if (!string.IsNullOrWhiteSpace(user.DisplayName))
                {
                    displayName = user.DisplayName;
                }
                else if (!string.IsNullOrWhiteSpace(user.FirstName) || !string.IsNullOrWhiteSpace(user.LastName))
                {
                    displayName = (user.FirstName + " " + user.LastName).Trim();
                }

                var emailData = new
                {
                    Name = displayName,
                    WorkPermitId = workPermitUid,
                    SiteName = siteName,
                    OrganisationName = organisationName,
                    CreatedBy = createdByUserName,
                    WorkPermitLink = workPermitViewLink,
                    EmailFooter = emailFooter
                };

                _objLogger.Info("Sending WorkPermit creation email to: " + user.Email);
                ResponseDBO emailResponse = EmailHelper.SendEmail(
                    ConfigurationManager.AppSettings["WORK_PERMIT_CREATE_EMAIL_TEMPLATE"],
                    ConfigurationManager.AppSettings["WORK_PERMIT_CREATE_EMAIL_SUBJECT"],
                    emailData,
                    user.Email,
                    "",
                    null,
                    null,
                    null,
                    organisationEmailFromMappings.GetValueOrDefault((int)orgId));

                // A recipient is recorded as soon as the email is reported sent, even if no
                // rendered content came back. With three approvers all sent and one returning
                // blank content, addedRecipientIds holds 3 ids while notificationContents holds 2.
                if (emailResponse != null && emailResponse.isSent)
                {
                    addedRecipientIds.Add(user.Id.Value);

                    if (!string.IsNullOrWhiteSpace(emailResponse.TemplateContent))
                    {
                        // Indexer assignment, not Add, so a user appearing twice in the details
                        // overwrites the earlier content instead of throwing.
                        notificationContents[user.Id.Value] = emailResponse.TemplateContent;
                    }
                }

                // The number is chosen as in the rejection method: WhatsApp number first,
                // otherwise the mobile number, with the country code prefixed and "+" removed.
                string wppNumber = !string.IsNullOrWhiteSpace(user.WhatsAppNumber)
                    ? (user.CountryCode + user.WhatsAppNumber).Replace("+", "")
                    : (user.CountryCode + user.MobileNumber).Replace("+", "");

                var whatsAppParams = new
                {
                    Name = displayName,
                    WorkPermitId = workPermitUid,
                    SiteName = siteName,
                    OrganisationName = organisationName,
                    CreatedBy = createdByUserName,
                    WorkPermitLink = workPermitViewLink,
                    EmailFooter = emailFooter
                };

                _objLogger.Info("Sending WorkPermit creation WhatsApp message to: " + wppNumber);
                // Sent for every approver with details, whatever the email result was.
                WhatsappHelper.SendWhatsAppMessage(WhatsAppEvents.telmevo_work_permit_creation_alert_v3.ToString(), whatsAppParams, wppNumber);
            }

            // Bulk insert user notifications for all recipients who got emails
            if (addedRecipientIds.Any())
            {
                // A single call covers all recipients. Because of the Any() guard, FirstOrDefault
                // here always yields the first approver whose email was sent, never the default 0.
                AddUserModuleNotificationHelper.AddUserModuleNotification(
                    Convert.ToInt32(orgId),
                    id,
                    addedRecipientIds,
                    notificationContents,
                    moduleId,
                    UserModuleNotificationType.Email,
                    addedRecipientIds.FirstOrDefault(),
                    connectionString,
                    workPermitViewLink
                );
            }

            NotificationDBO notification = new NotificationDBO();
            string Subject = ConfigurationManager.AppSettings["WORK_PERMIT_CREATE_PUSH_NOTIFICATION_TEMPLATE_SUBJECT"];
            string Body = ConfigurationManager.AppSettings["WORK_PERMIT_CREATE_PUSH_NOTIFICATION_TEMPLATE_BODY"];

            UserDeviceRepo userDeviceRepo = new UserDeviceRepo(connectionString);

            LogInfo("# Preparing notification body #", null, "SendNotificationForWorkPermitCreation");
            // The configured body may use {0} for the permit Uid and {1} for the site name.
            Body = string.Format(Body, workPermitUid, siteName);
            notification.Description = Body;
            notification.LinkUrl = workPermitViewLink;

            PushNotificationProperties properties = new PushNotificationProperties();
            properties.NotificationType = NotificationType.NEW_WORK_PERMIT_CREATED;
            properties.OrganisationId = Convert.ToInt32(orgId);
            properties.WorkPermitId = id;
            properties.SiteName = siteName;
            properties.TitleOverride = Subject;

            // Resolve device-targeted recipients for the approver list.
            foreach (var userType in approverIds)
            {
                // The entries come from the filtered list; a null entry would make .Value throw.
                int userId = userType.Value;

                // Device lookup is repeated per approver with the same event name and
                // organisation, and each device is sent the same notification and properties.
                List<UserDeviceDBO> userDeviceDBOs = GetTargetedUserDevices(eventName, (int)orgId, userId);
                foreach (UserDeviceDBO item in userDeviceDBOs)
                {
                    LogInfo("# Checking for device existence #", null, "SendNotificationForWorkPermitCreation");
                    if (item != null)
                    {
                        LogInfo("# User device exists #", null, "SendNotificationForWorkPermitCreation");
                        _objLogger.Debug("Sending Assigned To Notification for Work Permit Id:" + id.ToString());

                        bool userDeviceDBO = AwsHelper.SendAppNotification(item, notification, organisationName, connectionString, properties);
                        if (!userDeviceDBO)
                            LogInfo("# Push notification did not send #", null, "SendNotificationForWorkPermitCreation");
                        else
                            LogInfo("# Push notification sent #", null, "SendNotificationForWorkPermitCreation");
                    }
                    else
                        LogInfo("# No device exists #", null, "SendNotificationForWorkPermitCreation");
                }
            }
        }

        /// <summary>
        /// Tells the permit creator that an approver asked for a clarification, by email, module
        /// notification and push; no WhatsApp message is sent. The creator is loaded directly by
        /// id, without the active-user filter the other two methods apply. All displayed values,
        /// including the clarification text and the request time, are passed in as strings and
        /// shown as given.
        /// </summary>
        public void SendNotificationToWorkPermitCreatorForClarification(
            string eventName,
            string userId,
            string workPermitId,
            string workPermitUid,
            string siteName,
            string organisationName,
            string approverName,
            string clarification,
            string requestedOn,
            long orgId)
        {
            _objLogger.Info("Executing email notifications to WorkPermit creator for clarification");

            // Convert.ToInt32 turns a null string into 0 and throws FormatException on non-numeric
            // text; the same applies to workPermitId.
            int iUserId = Convert.ToInt32(userId);
            int id = Convert.ToInt32(workPermitId);

            TaltetorRepo taltetorRepo = new TaltetorRepo(connectionString);
            int moduleId = taltetorRepo.GetMimetoModuleIdByModuleName("Work Permit");

            Dictionary<int, string> notificationContents = new Dictionary<int, string>();

            // Get creator user details
            UsersRepo userRepo = new UsersRepo(connectionString);
            // The user is fetched by primary key alone, so membership of orgId is not checked for
            // this recipient.
            UserDBO creator = userRepo.GetUserById(iUserId);
            OrganisationRepo orgRepo = new OrganisationRepo(_conn);
            OrganisationDBO org = orgRepo.GetOrgById((int)orgId).GetAwaiter().GetResult();
            string emailFooter = GetValueFromAdditionalSettings(org?.AdditionalSettings, "emailFooter");

            string workPermitViewLink = string.Format(PortalLink("WORK_PERMIT_VIEW_LINK", orgId), orgId, workPermitId);

            // Compute display name with priority logic: DisplayName > FirstName LastName > "User"
            string displayName = "User";
            // Same fallback as the other methods: DisplayName, then trimmed first and last name,
            // then "User".
            if (!string.IsNullOrWhiteSpace(creator.DisplayName))
            {
                displayName = creator.DisplayName;
            }
            else if (!string.IsNullOrWhiteSpace(creator.FirstName) || !string.IsNullOrWhiteSpace(creator.LastName))
            {
                displayName = (creator.FirstName + " " + creator.LastName).Trim();
            }

            // Here the permit identifier property is named WorkPermitUid, whereas the other
            // methods' payloads use WorkPermitId for the same value.
            var emailData = new
            {
                Name = displayName,
                WorkPermitUid = workPermitUid,
                SiteName = siteName,
                OrganisationName = organisationName,
                ApproverName = approverName,
                Clarification = clarification,
                RequestedOn = requestedOn,
                WorkPermitLink = workPermitViewLink,
                EmailFooter = emailFooter
            };

            _objLogger.Info("Sending WorkPermit Approver Clarification email to WorkPermit Creator: " + creator.Email);
            ResponseDBO emailResponse = EmailHelper.SendEmail(
                ConfigurationManager.AppSettings["WORK_PERMIT_CREATOR_CLARIFICATION_ANSWER_EMAIL_TEMPLATE"],
                ConfigurationManager.AppSettings["WORK_PERMIT_CREATOR_CLARIFICATION_ANSWER_EMAIL_SUBJECT"],
                emailData,
                creator.Email,
                "",
                null,
                null,
                null,
                organisationEmailFromMappings.GetValueOrDefault((int)orgId));

            // Content is stored only for a sent email with rendered content; otherwise the map
            // stays empty.
            if (emailResponse != null && emailResponse.isSent && !string.IsNullOrWhiteSpace(emailResponse.TemplateContent))
            {
                notificationContents[creator.Id.Value] = emailResponse.TemplateContent;
            }

            // Unlike the rejection method, this call is made even when the email failed and the
            // content map is empty.
            AddUserModuleNotificationHelper.AddUserModuleNotification(
                Convert.ToInt32(orgId),
                id,
                new List<int> { creator.Id.Value },
                notificationContents,
                moduleId,
                UserModuleNotificationType.Email,
                creator.Id.Value,
                connectionString,
                workPermitViewLink
            );

            NotificationDBO notification = new NotificationDBO();
            string Subject = ConfigurationManager.AppSettings["WORK_PERMIT_CREATOR_CLARIFICATION_ANSWER_PUSH_NOTIFICATION_TEMPLATE_SUBJECT"];
            string Body = ConfigurationManager.AppSettings["WORK_PERMIT_CREATOR_CLARIFICATION_ANSWER_PUSH_NOTIFICATION_TEMPLATE_BODY"];

            UserDeviceRepo userDeviceRepo = new UserDeviceRepo(connectionString);

            LogInfo("# Preparing notification body #", null, "SendNotificationToWorkPermitCreatorForClarification");
            // This body has a single placeholder, {0}, for the permit Uid; any other index makes
            // string.Format throw.
            Body = string.Format(Body, workPermitUid);
            notification.Description = Body;
            notification.LinkUrl = workPermitViewLink;

            PushNotificationProperties properties = new PushNotificationProperties();
            // The same type is used by the approver-answer method; the direction is carried only
            // by the configured title and body.
            properties.NotificationType = NotificationType.WORK_PERMIT_CLARIFICATION;
            properties.OrganisationId = Convert.ToInt32(orgId);
            properties.WorkPermitId = id;
            properties.SiteName = siteName;
            properties.TitleOverride = Subject;

            // Devices are resolved for the creator id parsed above, not for creator.Id, although
            // both are expected to be the same user.
            List<UserDeviceDBO> userDeviceDBOs = GetTargetedUserDevices(eventName, (int)orgId, iUserId);
            foreach (UserDeviceDBO item in userDeviceDBOs)
            {
                LogInfo("# Checking for device existence #", null, "SendNotificationToWorkPermitCreatorForClarification");
                if (item != null)
                {
                    LogInfo("# User device exists #", null, "SendNotificationToWorkPermitCreatorForClarification");
                    _objLogger.Debug("Sending Creator Clarification Notification for Work Permit Id:" + id.ToString());

                    bool userDeviceDBO = AwsHelper.SendAppNotification(item, notification, organisationName, connectionString, properties);
                    if (!userDeviceDBO)
                        LogInfo("# Push notification did not send #", null, "SendNotificationToWorkPermitCreatorForClarification");
                    else
                        LogInfo("# Push notification sent #", null, "SendNotificationToWorkPermitCreatorForClarification");
                }
                else
                    LogInfo("# No device exists #", null, "SendNotificationToWorkPermitCreatorForClarification");
            }
        }

        /// <summary>
        /// Tells the approver that the creator answered a clarification, by email, module
        /// notification and push; no WhatsApp message is sent. It follows the same steps and order
        /// as the creator clarification method, with the question, the answer and the answer time
        /// passed in as strings. The recipient is loaded by id without an organisation filter.
        /// </summary>
        public void SendNotificationToWorkPermitApproverForClarificationAnswer(
            string eventName,
            string userId,
            string workPermitId,
            string workPermitUid,
            string siteName,
            string organisationName,
            string creatorName,
            string clarification,
            string answer,
            string answeredOn,
            long orgId)
        {
            _objLogger.Info("Executing email notifications to WorkPermit Approver for clarification answer");

            // Null strings become 0, and non-numeric text throws before anything is sent.
            int iUserId = Convert.ToInt32(userId);
            int id = Convert.ToInt32(workPermitId);

            TaltetorRepo taltetorRepo = new TaltetorRepo(connectionString);
            int moduleId = taltetorRepo.GetMimetoModuleIdByModuleName("Work Permit");

            Dictionary<int, string> notificationContents = new Dictionary<int, string>();

            UsersRepo userRepo = new UsersRepo(connectionString);
            // The approver is loaded by primary key only; organisation membership is not checked.
            UserDBO approver = userRepo.GetUserById(iUserId);
            OrganisationRepo orgRepo = new OrganisationRepo(_conn);
            OrganisationDBO org = orgRepo.GetOrgById((int)orgId).GetAwaiter().GetResult();
            string emailFooter = GetValueFromAdditionalSettings(org?.AdditionalSettings, "emailFooter");

            string workPermitViewLink = string.Format(PortalLink("WORK_PERMIT_VIEW_LINK", orgId), orgId, workPermitId);

            // Compute display name with priority logic: DisplayName > FirstName LastName > "User"
            string displayName = "User";
            // Same fallback as the other methods: DisplayName, then trimmed first and last name,
            // then "User".
            if (!string.IsNullOrWhiteSpace(approver.DisplayName))
            {
                displayName = approver.DisplayName;
            }
            else if (!string.IsNullOrWhiteSpace(approver.FirstName) || !string.IsNullOrWhiteSpace(approver.LastName))
            {
                displayName = (approver.FirstName + " " + approver.LastName).Trim();
            }

            // The payload carries both the original clarification and its answer, so the email can
            // show them together.
            var emailData = new
            {
                Name = displayName,
                WorkPermitId = workPermitUid,
                SiteName = siteName,
                OrganisationName = organisationName,
                CreatorName = creatorName,
                Clarification = clarification,
                Answer = answer,
                AnsweredOn = answeredOn,
                WorkPermitLink = workPermitViewLink,
                EmailFooter = emailFooter
            };

            _objLogger.Info("Sending WorkPermit Approver Clarification email to WorkPermit Creator: " + approver.Email);
            // The sender mapping is looked up for the organisation as in the other methods; the
            // remaining optional parameters are left empty or null.
            ResponseDBO emailResponse = EmailHelper.SendEmail(
                ConfigurationManager.AppSettings["WORK_PERMIT_APPROVER_CLARIFICATION_EMAIL_TEMPLATE"],
                ConfigurationManager.AppSettings["WORK_PERMIT_APPROVER_CLARIFICATION_EMAIL_SUBJECT"],
                emailData,
                approver.Email,
                "",
                null,
                null,
                null,
                organisationEmailFromMappings.GetValueOrDefault((int)orgId));

            // As in the creator method, the content map gets an entry only when the email was sent
            // with rendered content.
            if (emailResponse != null && emailResponse.isSent && !string.IsNullOrWhiteSpace(emailResponse.TemplateContent))
            {
                notificationContents[approver.Id.Value] = emailResponse.TemplateContent;
            }

            // This call is made whether or not the email was sent; with a failed email it receives
            // an empty content map.
            AddUserModuleNotificationHelper.AddUserModuleNotification(
                Convert.ToInt32(orgId),
                id,
                new List<int> { approver.Id.Value },
                notificationContents,
                moduleId,
                UserModuleNotificationType.Email,
                approver.Id.Value,
                connectionString,
                workPermitViewLink
            );

            NotificationDBO notification = new NotificationDBO();
            string Subject = ConfigurationManager.AppSettings["WORK_PERMIT_APPROVER_CLARIFICATION_PUSH_NOTIFICATION_TEMPLATE_SUBJECT"];
            string Body = ConfigurationManager.AppSettings["WORK_PERMIT_APPROVER_CLARIFICATION_PUSH_NOTIFICATION_TEMPLATE_BODY"];

            UserDeviceRepo userDeviceRepo = new UserDeviceRepo(connectionString);

            LogInfo("# Preparing notification body #", null, "SendNotificationToWorkPermitApproverForClarificationAnswer");
            // Only {0}, the permit Uid, is substituted into the configured body.
            Body = string.Format(Body, workPermitUid);
            notification.Description = Body;
            notification.LinkUrl = workPermitViewLink;

            PushNotificationProperties properties = new PushNotificationProperties();
            // This shares its NotificationType with the creator clarification push.
            properties.NotificationType = NotificationType.WORK_PERMIT_CLARIFICATION;
            properties.OrganisationId = Convert.ToInt32(orgId);
            properties.WorkPermitId = id;
            properties.SiteName = siteName;
            properties.TitleOverride = Subject;

            // Each device returned for the approver is sent separately; failures and null entries
            // are only logged.
            List<UserDeviceDBO> userDeviceDBOs = GetTargetedUserDevices(eventName, (int)orgId, iUserId);
            foreach (UserDeviceDBO item in userDeviceDBOs)
            {
                LogInfo("# Checking for device existence #", null, "SendNotificationToWorkPermitApproverForClarificationAnswer");
                if (item != null)
                {
                    LogInfo("# User device exists #", null, "SendNotificationToWorkPermitApproverForClarificationAnswer");
                    _objLogger.Debug("Sending Approver Clarification Notification for Work Permit Id:" + id.ToString());

                    bool userDeviceDBO = AwsHelper.SendAppNotification(item, notification, organisationName, connectionString, properties);
                    if (!userDeviceDBO)
                        LogInfo("# Push notification did not send #", null, "SendNotificationToWorkPermitApproverForClarificationAnswer");
                    else
                        LogInfo("# Push notification sent #", null, "SendNotificationToWorkPermitApproverForClarificationAnswer");
                }
                else
                    LogInfo("# No device exists #", null, "SendNotificationToWorkPermitApproverForClarificationAnswer");
            }
        }
    }
}

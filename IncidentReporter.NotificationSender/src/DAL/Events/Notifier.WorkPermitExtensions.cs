/*
 * Sends notifications for four work permit events: an extension approval told to its creator, an
 * extension approval invitation to a list of users, a permit approval told to one user, and
 * extension information to a list of users. Each method loads its recipients through the
 * repositories and builds a portal link and an organisation footer. It then sends an email, sends
 * a WhatsApp message when a number can be formed, records an in-app alert through
 * AddUserModuleNotificationHelper, and pushes to each device that GetTargetedUserDevices returns.
 * The methods read the class fields connectionString, _conn, organisationEmailFromMappings and
 * _objLogger and keep no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Security.Policy;
using IncidentReporter.DAL.Models;
using Newtonsoft.Json;
using IncidentReporter.DAL.Repositories;
using NLog;
using RestSharp;
using IncidentReporter.NotificationSender.Helpers;
using IncidentReporter.NotificationSender.Models;
using UserModuleNotificationType =IncidentReporter.DAL.Models.UserModuleNotificationType;
using NotificationType = IncidentReporter.NotificationSender.Models.NotificationType;
using System.Net.NetworkInformation;

namespace IncidentReporter.NotificationSender.DAL.Events
{
    public partial class Notifier : PelrivoHelper
    {
        #region Work Permit
        /// <summary>
        /// Notifies the single user given by creatorId that their work permit extension was
        /// approved, over email, WhatsApp, in-app alert and push, in that order. creatorId and
        /// workPermitId must be numeric strings: Convert.ToInt32 throws FormatException on other
        /// text and turns a null string into 0. eventName is used only for the device lookup, and
        /// approvedOn is passed through as text without parsing.
        /// </summary>
        public void SendWorkPermitExtensionApprovedInformToCreatorNotification(string eventName, string creatorId, string approverName, string workPermitId, string workPermitUid, string siteName, string organisationName, string approvedOn, long orgId)
        {
            _objLogger.Info("Executing email notifications to WorkPermit Extension Creator about the approval by an Approver");
            int CreatorUserId = Convert.ToInt32(creatorId);
            int workPermitIdContentId = Convert.ToInt32(workPermitId);
            TaltetorRepo _taltetorRepo = new TaltetorRepo(connectionString);
            // The module id is found by the literal name "Work Permit" on every call and is used
            // only for the alert record near the end.
            int mimetoModuleId = _taltetorRepo.GetMimetoModuleIdByModuleName("Work Permit");
            // Maps a user id to that user's rendered email body. It is filled only when the email
            // helper returns non-blank content, so the alert step can receive an empty dictionary.
            Dictionary<int, string> _templateContents = new Dictionary<int, string>();

            UsersRepo _usersRepo = new UsersRepo(connectionString);
            // This user row supplies the email address, the name parts and the phone numbers.
            // Later steps read its members directly, so creatorId must resolve to an existing
            // user.
            var CreatorUserDetails = _usersRepo.GetUserById(CreatorUserId);

            OrganisationRepo _organisationRepo = new OrganisationRepo(_conn);
            // GetOrgById is asynchronous, and GetAwaiter().GetResult() blocks this thread until it
            // finishes. It rethrows any failure directly rather than wrapped in an
            // AggregateException. A missing organisation makes organisation?.AdditionalSettings
            // null instead of throwing.
            var organisation = _organisationRepo.GetOrgById((int)orgId).GetAwaiter().GetResult();
            // The "emailFooter" entry from the organisation's additional settings goes into both
            // the email object and the WhatsApp object as OrganisationFooter.
            var organisationFooter = GetValueFromAdditionalSettings(organisation?.AdditionalSettings, "emailFooter");

            // PortalLink returns a format pattern for this organisation, in which {0} takes orgId
            // and {1} takes workPermitId. With a pattern like "{0}/permits/{1}", orgId 7 and
            // workPermitId "42" give "7/permits/42". The same link is reused for email, WhatsApp,
            // alert and push.
            string urlWorkPermit = string.Format(PortalLink("WORK_PERMIT_VIEW_LINK", orgId), orgId, workPermitId);
            // The name falls back in order: DisplayName when it is not blank, else first and last
            // name joined and trimmed, else the literal "User". Example: with DisplayName null,
            // FirstName "Ana" and LastName null, the join gives "Ana ", which trims to "Ana".
            string creatorName = "User";
            if (!string.IsNullOrWhiteSpace(CreatorUserDetails.DisplayName))
            {
                creatorName = CreatorUserDetails.DisplayName;
            }
            else if (!string.IsNullOrWhiteSpace(CreatorUserDetails.FirstName) || !string.IsNullOrWhiteSpace(CreatorUserDetails.LastName))
            {
                creatorName = (CreatorUserDetails.FirstName + " " + CreatorUserDetails.LastName).Trim();
            }

            // The approver, permit uid, site, organisation and approval time come from the caller
            // as ready-made strings; only the creator name, link and footer are computed here.
            var template = new
            {
                CreatorName = creatorName,
                ApproverName = approverName,
                WorkPermitUid = workPermitUid,
                SiteName = siteName,
                OrganisationName = organisationName,
                ApprovedOn = approvedOn,
                UrlWorkPermit = urlWorkPermit,
                OrganisationFooter = organisationFooter
            };
            _objLogger.Info("Sending WorkPermit Extension Approver Clarification email to WorkPermit Creator: " + CreatorUserDetails.Email);
            // The template file and subject come from appSettings. The subject setting is a format
            // string whose {0} is the approver name. A missing subject key yields null, and
            // string.Format then throws ArgumentNullException, so none of the later channels run.
            string templateFileWorkPermit = ConfigurationManager.AppSettings["WORK_PERMIT_EXTENSION_APPROVED_INFORM_TO_CREATOR_EMAIL_TEMPLATE"];
            string emailSubjectWorkPermit = string.Format(ConfigurationManager.AppSettings["WORK_PERMIT_EXTENSION_APPROVED_INFORM_TO_CREATOR_EMAIL_SUBJECT"], approverName);
            // The trailing arguments are an empty string, three nulls and the organisation's
            // sender entry. GetValueOrDefault yields the default value when orgId has no entry in
            // organisationEmailFromMappings.
            ResponseDBO emailSendResponseWorkPermit = EmailHelper.SendEmail(templateFileWorkPermit,
                                                                          emailSubjectWorkPermit,
                                                                          template,
                                                                          CreatorUserDetails.Email, "", null, null, null, organisationEmailFromMappings.GetValueOrDefault((int)orgId));
            // Here the content is stored whenever it is not blank, whatever the send reported, and
            // the response is read without a null test.
            if (!string.IsNullOrWhiteSpace(emailSendResponseWorkPermit.TemplateContent))
            {
                _templateContents[CreatorUserDetails.Id.Value] = emailSendResponseWorkPermit.TemplateContent;
            }

            #region WhatsApp Integration
            _objLogger.Info("Executing whatsapp notifications to WorkPermit Extension Creator about the approval by an Approver");
            // The WhatsApp number is CountryCode followed by WhatsAppNumber when that is not
            // blank, otherwise by MobileNumber, with every "+" removed. Example: CountryCode "+1"
            // and WhatsAppNumber "5550100" give "15550100". Null parts join as empty strings, so
            // the result is blank only when the country code and the chosen number are both empty.
            var whatsappNumberWorkPermit = !string.IsNullOrWhiteSpace(CreatorUserDetails.WhatsAppNumber) ? (CreatorUserDetails.CountryCode + CreatorUserDetails.WhatsAppNumber).Replace("+", "") : (CreatorUserDetails.CountryCode + CreatorUserDetails.MobileNumber).Replace("+", "");

            if (!string.IsNullOrWhiteSpace(whatsappNumberWorkPermit))
            {
                // Holds the same values as the email object, but the link property is named
                // WorkPermitUrl here and UrlWorkPermit there.
                var whatsAppTemplateWorkPermit = new
                {
                    CreatorName = creatorName,
                    ApproverName = approverName,
                    WorkPermitUid = workPermitUid,
                    SiteName = siteName,
                    OrganisationName = organisationName,
                    ApprovedOn = approvedOn,
                    WorkPermitUrl = urlWorkPermit,
                    OrganisationFooter = organisationFooter
                };
                // The enum member's name, produced by ToString, is the event string given to the
                // WhatsApp sender, so renaming the member changes the string that is sent.
                string EventName = WhatsAppEvents.telmevo_work_permit_extension_approved_inform_to.ToString();
                _objLogger.Debug("Sending WhatsApp for WorkPermit Extension to user: " + CreatorUserDetails.Id.ToString());
                WhatsappHelper.SendWhatsAppMessage(EventName, whatsAppTemplateWorkPermit, whatsappNumberWorkPermit);
            }
            #endregion WhatsApp Integration

            #region Alert Notification
            // Records the in-app alert for the creator alone. The creator's id goes both in the
            // recipient list and as the seventh argument. This runs even when the email failed, in
            // which case _templateContents is empty.
            AddUserModuleNotificationHelper.AddUserModuleNotification(Convert.ToInt32(orgId),
                                                                      Convert.ToInt32(workPermitId),
                                                                      new List<int> { CreatorUserDetails.Id.Value },
                                                                      _templateContents,
                                                                      mimetoModuleId,
                                                                      UserModuleNotificationType.Email,
                                                                      CreatorUserDetails.Id.Value,
                                                                      connectionString,
                                                                      urlWorkPermit);
            #endregion Alert Notification

            #region Push Notifications
            // One NotificationDBO and one PushNotificationProperties are built here and then
            // shared by every device send in the loop below.
            NotificationDBO notification = new NotificationDBO();
            // The SUBJECT setting is used unformatted as the push title override. The BODY setting
            // is a format string where {0} takes approverName and {1} takes workPermitUid. For
            // example, "{0} approved {1}" with "Ana" and "WP-12" becomes "Ana approved WP-12".
            var notificationBodyTextTemplate = ConfigurationManager.AppSettings["WORK_PERMIT_EXTENSION_APPROVED_INFORM_PUSH_NOTIFICATION_TEMPLATE_SUBJECT"];
            var notificationBodyText = ConfigurationManager.AppSettings["WORK_PERMIT_EXTENSION_APPROVED_INFORM_PUSH_NOTIFICATION_TEMPLATE_BODY"];
            // biId is the numeric permit id put into the push properties and the debug log.
            var biId = Convert.ToInt32(workPermitId);
            var userDeviceRepo = new UserDeviceRepo(connectionString);

            PelrivoHelper.LogInfo($"# Preparing notification body #", null, "SendWorkPermitExtensionApprovedInformToCreatorNotification");
            notificationBodyText = string.Format(notificationBodyText,
                                                approverName,
                                                workPermitUid);
            notification.Description = notificationBodyText;
            notification.LinkUrl = urlWorkPermit;

            // Every push from this method is tagged WORK_PERMIT_STATUS_UPDATE and carries the
            // organisation, permit id and site, with the subject text as TitleOverride.
            var pushNotificationProps = new PushNotificationProperties
            {
                NotificationType = NotificationType.WORK_PERMIT_STATUS_UPDATE,
                OrganisationId = Convert.ToInt32(orgId),
                WorkPermitId = biId,
                SiteName = siteName,
                TitleOverride = notificationBodyTextTemplate
            };

            // Devices are fetched for the creator under eventName. An empty result means no push
            // is attempted and no per-device log lines are written.
            var creatorUserDevices = GetTargetedUserDevices(eventName, (int)orgId, CreatorUserId);

            foreach (var creatorUserDevice in creatorUserDevices)
            {
                PelrivoHelper.LogInfo($"# Checking for device existence #", null, "SendWorkPermitExtensionApprovedInformToCreatorNotification");
                // Null entries in the device list are logged and skipped rather than sent.
                if (creatorUserDevice != null)
                {
                    PelrivoHelper.LogInfo($"# User device exists #", null, "SendWorkPermitExtensionApprovedInformToCreatorNotification");
                    _objLogger.Debug("Sending Extension Approved Notification for Work Permit Id:" + biId);
                    // A false result from SendAppNotification is only logged. The loop goes on to
                    // the next device, and the method returns nothing to its caller either way.
                    if (!AwsHelper.SendAppNotification(creatorUserDevice, notification, organisationName, connectionString, pushNotificationProps))
                    {
                        PelrivoHelper.LogInfo($"# Push notification did not send #", null, "SendWorkPermitExtensionApprovedInformToCreatorNotification");
                    }
                    else
                    {
                        PelrivoHelper.LogInfo($"# Push notification sent #", null, "SendWorkPermitExtensionApprovedInformToCreatorNotification");
                    }
                }
                else
                {
                    PelrivoHelper.LogInfo($"# No device exists #", null, "SendWorkPermitExtensionApprovedInformToCreatorNotification");
                }
            }
            #endregion Push Notifications
        }

        /// <summary>
        /// Invites each listed user to act on a permit extension. userIds is a JSON array of
        /// integers such as "[3,8]". It is filtered by GetActiveUserIdsForOrganisation before both
        /// the email and WhatsApp loop and the push loop. creatorName arrives already formatted and
        /// fills ExtensionTakenBy.
        /// </summary>
        public void SendWorkPermitExtensionApprovalInvitationNotification(string eventName, string userIds, string creatorName, string workPermitId, string workPermitUid, string siteName, string organisationName, long orgId)
        {
            UsersRepo _usersRepo = new UsersRepo(connectionString);
            UserDeviceRepo _userDeviceRepo = new UserDeviceRepo(connectionString);
            int mimetoModuleId = new TaltetorRepo(connectionString).GetMimetoModuleIdByModuleName("Work Permit");
            Dictionary<int, string> _templateContents = new Dictionary<int, string>();
            // Collects the ids of users whose email reported isSent. This list, not the full
            // recipient list, decides who gets the in-app alert.
            List<int> emailSentUsers = new List<int>();
            // DeserializeObject throws a Json.NET exception when userIds is not valid JSON. The
            // push loop later reads each remaining element with .Value, which throws
            // InvalidOperationException on a null element.
            var _ids = JsonConvert.DeserializeObject<List<int?>>(userIds);
            _ids = GetActiveUserIdsForOrganisation(_ids, (int)orgId);
            // Detail rows are fetched for the filtered ids. Email and WhatsApp go to these rows,
            // while push works from the filtered ids directly.
            var SentToUsers = _usersRepo.GetUserDetailsByIds(_ids);

            _objLogger.Info("Executing email notifications to WorkPermit Extension Approvers about the Pending approval");
            string urlWorkPermit = string.Format(PortalLink("WORK_PERMIT_VIEW_LINK", orgId), orgId, workPermitId);
            OrganisationRepo _organisationRepo = new OrganisationRepo(_conn);
            // The organisation is loaded once, before the loop, so every recipient gets the same
            // footer.
            var organisation = _organisationRepo.GetOrgById((int)orgId).GetAwaiter().GetResult();
            var organisationFooter = GetValueFromAdditionalSettings(organisation?.AdditionalSettings, "emailFooter");
            // Each recipient gets one email attempt and one WhatsApp attempt. An exception from
            // either helper leaves the loop and skips the alert and push steps for everyone.
            foreach (var sentUser in SentToUsers)
            {
                // Builds the number the same way as in the single-recipient methods: the country
                // code, then the WhatsApp number or else the mobile number, with "+" removed.
                var sentToWhatsappNumber = !string.IsNullOrWhiteSpace(sentUser.WhatsAppNumber) ? (sentUser.CountryCode + sentUser.WhatsAppNumber).Replace("+", "") : (sentUser.CountryCode + sentUser.MobileNumber).Replace("+", "");
                // There is no "User" fallback here: when the display, first and last names are all
                // blank, userName becomes an empty string after Trim.
                string userName = !string.IsNullOrWhiteSpace(sentUser.DisplayName) ? sentUser.DisplayName : (sentUser.FirstName + " " + sentUser.LastName).Trim();
                // ApproverName holds the recipient's own name, and ExtensionTakenBy holds the
                // creator name supplied by the caller.
                var template = new
                {
                    ApproverName = userName,
                    WorkPermitUid = workPermitUid,
                    SiteName = siteName,
                    OrganisationName = organisationName,
                    ExtensionTakenBy = creatorName,
                    WorkPermitUrl = urlWorkPermit,
                    OrganisationFooter = organisationFooter
                };
                // The template and subject are read straight from appSettings; the subject is used
                // as it is, without formatting.
                ResponseDBO emailResponse = EmailHelper.SendEmail(ConfigurationManager.AppSettings["WORK_PERMIT_EXTENSION_APPROVAL_INVITATION_EMAIL_TEMPLATE"],
                                                                  ConfigurationManager.AppSettings["WORK_PERMIT_EXTENSION_APPROVAL_INVITATION_EMAIL_SUBJECT"],
                                                                  template,
                                                                  sentUser.Email, "", null, null, null, organisationEmailFromMappings.GetValueOrDefault((int)orgId));
                // Only a non-null response with isSent set counts as sent. A sent email with blank
                // content still goes into emailSentUsers but adds nothing to _templateContents.
                if (emailResponse != null && emailResponse.isSent)
                {
                    emailSentUsers.Add(sentUser.Id.Value);
                    if (!string.IsNullOrWhiteSpace(emailResponse.TemplateContent))
                    {
                        _templateContents[sentUser.Id.Value] = emailResponse.TemplateContent;
                    }
                }

                #region WhatsApp Integration
                _objLogger.Info("Executing whatsapp notifications to WorkPermit Extension Approvers about the Pending approval");
                // WhatsApp is attempted whatever the email outcome, so a user whose email failed
                // can still get the message.
                if (!string.IsNullOrWhiteSpace(sentToWhatsappNumber))
                {
                    var whatsAppTemplate = new
                    {
                        ApproverName = userName,
                        WorkPermitUid = workPermitUid,
                        SiteName = siteName,
                        OrganisationName = organisationName,
                        ExtensionTakenBy = creatorName,
                        WorkPermitUrl = urlWorkPermit,
                        OrganisationFooter = organisationFooter
                    };
                    _objLogger.Debug("Sending WhatsApp for WorkPermit Extension to user: " + sentUser.Id.ToString());
                    // The event string is the name of the
                    // telmevo_work_permit_extension_approval_invitation enum member.
                    WhatsappHelper.SendWhatsAppMessage(WhatsAppEvents.telmevo_work_permit_extension_approval_invitation.ToString(), whatsAppTemplate, sentToWhatsappNumber);
                }
                #endregion WhatsApp Integration
            }

            // The alert is skipped when no email was sent. Otherwise all users in emailSentUsers
            // are recorded in one call, and the first of them fills the seventh argument. Example:
            // if emails succeed for users 8 and then 3, the recipients are [8,3] and that argument
            // is 8.
            if (emailSentUsers.Any())
            {
                #region Alert Notification
                AddUserModuleNotificationHelper.AddUserModuleNotification(Convert.ToInt32(orgId),
                                                                          Convert.ToInt32(workPermitId),
                                                                          emailSentUsers,
                                                                          _templateContents,
                                                                          mimetoModuleId,
                                                                          UserModuleNotificationType.Email,
                                                                          emailSentUsers.FirstOrDefault(),
                                                                          connectionString,
                                                                          urlWorkPermit);
                #endregion Alert Notification
            }

            #region Push Notifications
            NotificationDBO notification = new NotificationDBO();
            // The subject setting becomes the title override unformatted, and {0} in the body
            // setting takes workPermitUid.
            var notificationBodyTextTemplate = ConfigurationManager.AppSettings["WORK_PERMIT_EXTENSION_APPROVAL_PUSH_NOTIFICATION_TEMPLATE_SUBJECT"];
            var notificationBodyText = ConfigurationManager.AppSettings["WORK_PERMIT_EXTENSION_APPROVAL_PUSH_NOTIFICATION_TEMPLATE_BODY"];
            var biId = Convert.ToInt32(workPermitId);

            PelrivoHelper.LogInfo($"# Preparing notification body #", null, "SendWorkPermitExtensionApprovalInvitationNotification");
            notificationBodyText = string.Format(notificationBodyText, workPermitUid);
            notification.Description = notificationBodyText;
            notification.LinkUrl = urlWorkPermit;

            // These properties and the notification above are shared by every user's devices in
            // the loop below.
            var pushNotificationProps = new PushNotificationProperties()
            {
                NotificationType = NotificationType.WORK_PERMIT_STATUS_UPDATE,
                OrganisationId = Convert.ToInt32(orgId),
                WorkPermitId = biId,
                SiteName = siteName,
                TitleOverride = notificationBodyTextTemplate,
            };
            // Push is driven by the filtered id list rather than emailSentUsers, so users get push
            // whether or not their email went out. Each user's devices are looked up separately.
            foreach (var user in _ids)
            {
                var recipientUserDevices = GetTargetedUserDevices(eventName, (int)orgId, user.Value);
                foreach (var recipientUserDevice in recipientUserDevices)
                {
                    PelrivoHelper.LogInfo($"# Checking for device existence #", null, "SendWorkPermitExtensionApprovalInvitationNotification");
                    // Null device entries are logged and skipped.
                    if (recipientUserDevice != null)
                    {
                        PelrivoHelper.LogInfo($"# User device exists #", null, "SendWorkPermitExtensionApprovalInvitationNotification");
                        _objLogger.Debug("Sending Extension Approvers about the Pending approval Notification for Work Permit Id:" + biId);
                        // A failed push is only logged, and the loops carry on with the remaining
                        // devices and users.
                        if (!AwsHelper.SendAppNotification(recipientUserDevice, notification, organisationName, connectionString, pushNotificationProps))
                        {
                            PelrivoHelper.LogInfo($"# Push notification did not send #", null, "SendWorkPermitExtensionApprovalInvitationNotification");
                        }
                        else
                        {
                            PelrivoHelper.LogInfo($"# Push notification sent #", null, "SendWorkPermitExtensionApprovalInvitationNotification");
                        }
                    }
                    else
                    {
                        PelrivoHelper.LogInfo($"# No device exists #", null, "SendWorkPermitExtensionApprovalInvitationNotification");
                    }
                }
            }
            #endregion Push Notifications
        }

        /// <summary>
        /// Tells the one user loaded from userId that a work permit was approved. Despite the local
        /// name CreatorUserId, that user is the only recipient on every channel, and their own name
        /// fills UserName and ApproverUserName.
        /// </summary>
        public void SendWorkPermitApprovedInformToRolesNotification(string eventName, string userId, string workPermitId, string workPermitUid, string siteName, string organisationName, string approvedOn, long orgId)
        {
            _objLogger.Info("Executing email notifications to Role Based User about the approval of Work Permit by an Approver");
            int CreatorUserId = Convert.ToInt32(userId);
            // workPermitIdContentId is the numeric permit id used for both the alert and the push
            // properties in this method.
            int workPermitIdContentId = Convert.ToInt32(workPermitId);
            TaltetorRepo _taltetorRepo = new TaltetorRepo(connectionString);
            int mimetoModuleId = _taltetorRepo.GetMimetoModuleIdByModuleName("Work Permit");
            Dictionary<int, string> _templateContents = new Dictionary<int, string>();
            UsersRepo _usersRepo = new UsersRepo(connectionString);
            var approverUserDetails = _usersRepo.GetUserById(CreatorUserId);
            OrganisationRepo _organisationRepo = new OrganisationRepo(_conn);
            var organisation = _organisationRepo.GetOrgById((int)orgId).GetAwaiter().GetResult();
            var organisationFooter = GetValueFromAdditionalSettings(organisation?.AdditionalSettings, "emailFooter");
            string urlWorkPermit = string.Format(PortalLink("WORK_PERMIT_VIEW_LINK", orgId), orgId, workPermitId);
            // The same three-step name fallback as the first method: DisplayName, else the trimmed
            // first and last name, else "User".
            string approverUserName = "User";
            if (!string.IsNullOrWhiteSpace(approverUserDetails.DisplayName))
            {
                approverUserName = approverUserDetails.DisplayName;
            }
            else if (!string.IsNullOrWhiteSpace(approverUserDetails.FirstName) || !string.IsNullOrWhiteSpace(approverUserDetails.LastName))
            {
                approverUserName = (approverUserDetails.FirstName + " " + approverUserDetails.LastName).Trim();
            }
            var template = new
            {
                UserName = approverUserName,
                WorkPermitUid = workPermitUid,
                SiteName = siteName,
                OrganisationName = organisationName,
                ApprovedOn = approvedOn,
                UrlWorkPermit = urlWorkPermit,
                OrganisationFooter = organisationFooter
            };
            _objLogger.Info("Sending WorkPermit Approver Clarification email to Role Based user: " + approverUserDetails.Email);
            string templateFileWorkPermit = ConfigurationManager.AppSettings["WORK_PERMIT_APPROVED_INFORM_TO_ROLES_EMAIL_TEMPLATE"];
            // The subject setting is a format string whose {0} takes workPermitUid.
            string emailSubjectWorkPermit = string.Format(ConfigurationManager.AppSettings["WORK_PERMIT_APPROVED_INFORM_TO_ROLES_EMAIL_SUBJECT"], workPermitUid);
            ResponseDBO emailSendResponseWorkPermit = EmailHelper.SendEmail(templateFileWorkPermit,
                                                                          emailSubjectWorkPermit,
                                                                          template,
                                                                          approverUserDetails.Email, "", null, null, null, organisationEmailFromMappings.GetValueOrDefault((int)orgId));
            // Content is stored only when the response is non-null, reports isSent and has
            // non-blank content. The alert below runs either way, with an empty dictionary if the
            // email failed.
            if (emailSendResponseWorkPermit != null && emailSendResponseWorkPermit.isSent && !string.IsNullOrWhiteSpace(emailSendResponseWorkPermit.TemplateContent))
            {
                _templateContents[approverUserDetails.Id.Value] = emailSendResponseWorkPermit.TemplateContent;
            }
            #region WhatsApp Integration
            _objLogger.Info("Executing whatsapp notifications to Role based User about the approval of Work Permit by an Approver");
            // Builds the number from the country code plus the WhatsApp number, or the mobile
            // number when that is blank, with "+" removed. A blank result skips WhatsApp.
            var whatsappNumberWorkPermit = !string.IsNullOrWhiteSpace(approverUserDetails.WhatsAppNumber) ? (approverUserDetails.CountryCode + approverUserDetails.WhatsAppNumber).Replace("+", "") : (approverUserDetails.CountryCode + approverUserDetails.MobileNumber).Replace("+", "");

            if (!string.IsNullOrWhiteSpace(whatsappNumberWorkPermit))
            {
                // The recipient's name is called ApproverUserName here and UserName in the email
                // object.
                var whatsAppTemplateWorkPermit = new
                {
                    ApproverUserName = approverUserName,
                    WorkPermitUid = workPermitUid,
                    SiteName = siteName,
                    OrganisationName = organisationName,
                    ApprovedOn = approvedOn,
                    WorkPermitUrl = urlWorkPermit,
                    OrganisationFooter = organisationFooter
                };
                // The event string is the name of the telmevo_work_permit_approved_inform_to_user
                // enum member.
                string EventName = WhatsAppEvents.telmevo_work_permit_approved_inform_to_user.ToString();
                _objLogger.Debug("Sending WhatsApp for WorkPermit to user: " + approverUserDetails.Id.ToString());
                WhatsappHelper.SendWhatsAppMessage(EventName, whatsAppTemplateWorkPermit, whatsappNumberWorkPermit);
            }
            #endregion WhatsApp Integration
            #region Alert Notification
            // The alert is recorded for this user alone, whose id is also the seventh argument,
            // whatever the email result.
            AddUserModuleNotificationHelper.AddUserModuleNotification(Convert.ToInt32(orgId),
                                                                      workPermitIdContentId,
                                                                      new List<int> { approverUserDetails.Id.Value },
                                                                      _templateContents,
                                                                      mimetoModuleId,
                                                                      UserModuleNotificationType.Email,
                                                                      approverUserDetails.Id.Value,
                                                                      connectionString,
                                                                      urlWorkPermit);
            #endregion Alert Notification
            #region Push Notifications
            NotificationDBO notification = new NotificationDBO();
            // The subject setting is the unformatted title override, and {0} of the body setting
            // takes workPermitUid.
            var notificationBodyTextTemplate = ConfigurationManager.AppSettings["WORK_PERMIT_APPROVED_INFORM_TO_ROLES_PUSH_NOTIFICATION_TEMPLATE_SUBJECT"];
            var notificationBodyText = ConfigurationManager.AppSettings["WORK_PERMIT_APPROVED_INFORM_TO_ROLES_PUSH_NOTIFICATION_TEMPLATE_BODY"];

            var userDeviceRepo = new UserDeviceRepo(connectionString);

            PelrivoHelper.LogInfo($"# Preparing notification body #", null, "SendWorkPermitApprovedInformToRolesNotification");
            notificationBodyText = string.Format(notificationBodyText,
                                                 workPermitUid);
            notification.Description = notificationBodyText;
            notification.LinkUrl = urlWorkPermit;

            var pushNotificationProps = new PushNotificationProperties
            {
                NotificationType = NotificationType.WORK_PERMIT_STATUS_UPDATE,
                OrganisationId = Convert.ToInt32(orgId),
                WorkPermitId = workPermitIdContentId,
                SiteName = siteName,
                TitleOverride = notificationBodyTextTemplate
            };


            // Devices are looked up for the same userId that received the email, under eventName.
            var creatorUserDevices = GetTargetedUserDevices(eventName, (int)orgId, CreatorUserId);

            foreach (var creatorUserDevice in creatorUserDevices)
            {
                PelrivoHelper.LogInfo($"# Checking for device existence #", null, "SendWorkPermitApprovedInformToRolesNotification");
                if (creatorUserDevice != null)
                {
                    PelrivoHelper.LogInfo($"# User device exists #", null, "SendWorkPermitApprovedInformToRolesNotification");
                    _objLogger.Debug("Sending Approved Notification to Roles for Work Permit Id:" + workPermitIdContentId);
                    // A false return is only logged, and the loop continues with the next device.
                    if (!AwsHelper.SendAppNotification(creatorUserDevice, notification, organisationName, connectionString, pushNotificationProps))
                    {
                        PelrivoHelper.LogInfo($"# Push notification did not send #", null, "SendWorkPermitApprovedInformToRolesNotification");
                    }
                    else
                    {
                        PelrivoHelper.LogInfo($"# Push notification sent #", null, "SendWorkPermitApprovedInformToRolesNotification");
                    }
                }
                else
                {
                    PelrivoHelper.LogInfo($"# No device exists #", null, "SendWorkPermitApprovedInformToRolesNotification");
                }
            }
            #endregion Push Notifications
        }

        /// <summary>
        /// Informs each listed user that an extension was taken on a permit. The steps are: a JSON
        /// id list filtered to active users, email and WhatsApp per user, an alert only for users
        /// whose email was sent, then push to every filtered id. extensionHours is a long printed
        /// into the templates and the push body, and extensionTakenOn is passed as text.
        /// </summary>
        public void SendWorkPermitExtensionInformationNotification(string eventName, string userIds, string creatorName, string workPermitId, string workPermitUid, string siteName, string organisationName, long orgId, string extensionTakenOn, long extensionHours)
        {
            UsersRepo _usersRepo = new UsersRepo(connectionString);
            UserDeviceRepo _userDeviceRepo = new UserDeviceRepo(connectionString);
            int mimetoModuleId = new TaltetorRepo(connectionString).GetMimetoModuleIdByModuleName("Work Permit");
            Dictionary<int, string> _templateContents = new Dictionary<int, string>();
            List<int> emailSentUsers = new List<int>();
            // Invalid JSON in userIds throws here, before any channel runs, and a null element
            // left after filtering throws later at user.Value.
            var _ids = JsonConvert.DeserializeObject<List<int?>>(userIds);
            _ids = GetActiveUserIdsForOrganisation(_ids, (int)orgId);
            var SentToUsers = _usersRepo.GetUserDetailsByIds(_ids);

            _objLogger.Info("Executing email notifications to WorkPermit Approvers about the Extension Information");
            string urlWorkPermit = string.Format(PortalLink("WORK_PERMIT_VIEW_LINK", orgId), orgId, workPermitId);
            OrganisationRepo _organisationRepo = new OrganisationRepo(_conn);
            var organisation = _organisationRepo.GetOrgById((int)orgId).GetAwaiter().GetResult();
            var organisationFooter = GetValueFromAdditionalSettings(organisation?.AdditionalSettings, "emailFooter");
            foreach (var sentUser in SentToUsers)
            {
                // Builds the number from the country code plus the WhatsApp number, or the mobile
                // number when that is blank, with "+" removed.
                var sentToWhatsappNumber = !string.IsNullOrWhiteSpace(sentUser.WhatsAppNumber) ? (sentUser.CountryCode + sentUser.WhatsAppNumber).Replace("+", "") : (sentUser.CountryCode + sentUser.MobileNumber).Replace("+", "");
                // With no display name, the trimmed first and last name is used, which can be an
                // empty string; there is no "User" fallback.
                string userName = !string.IsNullOrWhiteSpace(sentUser.DisplayName) ? sentUser.DisplayName : (sentUser.FirstName + " " + sentUser.LastName).Trim();
                // The template carries both names: ApproverName is the recipient, and CreatorName
                // comes from the caller.
                var template = new
                {
                    ApproverName = userName,
                    CreatorName = creatorName,
                    ExtensionHours = extensionHours,
                    WorkPermitUid = workPermitUid,
                    SiteName = siteName,
                    OrganisationName = organisationName,
                    ExtensionTakenOn = extensionTakenOn,
                    WorkPermitUrl = urlWorkPermit,
                    OrganisationFooter = organisationFooter
                };
                // The subject setting is used as it is, without formatting.
                ResponseDBO emailResponse = EmailHelper.SendEmail(ConfigurationManager.AppSettings["WORK_PERMIT_EXTENSION_INFORMATION_EMAIL_TEMPLATE"],
                                                                  ConfigurationManager.AppSettings["WORK_PERMIT_EXTENSION_INFORMATION_EMAIL_SUBJECT"],
                                                                  template,
                                                                  sentUser.Email, "", null, null, null, organisationEmailFromMappings.GetValueOrDefault((int)orgId));
                // A user counts as emailed only for a non-null response with isSent set; blank
                // content still counts but stores no template text.
                if (emailResponse != null && emailResponse.isSent)
                {
                    emailSentUsers.Add(sentUser.Id.Value);
                    if (!string.IsNullOrWhiteSpace(emailResponse.TemplateContent))
                    {
                        _templateContents[sentUser.Id.Value] = emailResponse.TemplateContent;
                    }
                }
                #region WhatsApp Integration
                _objLogger.Info("Executing whatsapp notifications to WorkPermit Approvers about the Extension Information");
                // WhatsApp runs whatever the email outcome.
                if (!string.IsNullOrWhiteSpace(sentToWhatsappNumber))
                {
                    var whatsAppTemplate = new
                    {
                        ApproverName = userName,
                        CreatorName = creatorName,
                        ExtensionHours = extensionHours,
                        WorkPermitUid = workPermitUid,
                        SiteName = siteName,
                        OrganisationName = organisationName,
                        ExtensionTakenOn = extensionTakenOn,
                        WorkPermitUrl = urlWorkPermit,
                        OrganisationFooter = organisationFooter
                    };
                    _objLogger.Debug("Sending WhatsApp for WorkPermit to user: " + sentUser.Id.ToString());
                    // This method uses the telmevo_workpermit_approver_notification enum member,
                    // not the invitation method's member.
                    WhatsappHelper.SendWhatsAppMessage(WhatsAppEvents.telmevo_workpermit_approver_notification.ToString(), whatsAppTemplate, sentToWhatsappNumber);
                }
                #endregion WhatsApp Integration
            }
            // No alert is recorded when every email failed. Otherwise the first emailed user fills
            // the seventh argument.
            if (emailSentUsers.Any())
            {
                #region Alert Notification
                AddUserModuleNotificationHelper.AddUserModuleNotification(Convert.ToInt32(orgId),
                                                                          Convert.ToInt32(workPermitId),
                                                                          emailSentUsers,
                                                                          _templateContents,
                                                                          mimetoModuleId,
                                                                          UserModuleNotificationType.Email,
                                                                          emailSentUsers.FirstOrDefault(),
                                                                          connectionString,
                                                                          urlWorkPermit);
                #endregion Alert Notification
            }


            #region Push Notifications
            NotificationDBO notification = new NotificationDBO();
            var notificationBodyTextTemplate = ConfigurationManager.AppSettings["WORK_PERMIT_EXTENSION_INFORMATION_PUSH_NOTIFICATION_TEMPLATE_SUBJECT"];
            var notificationBodyText = ConfigurationManager.AppSettings["WORK_PERMIT_EXTENSION_INFORMATION_PUSH_NOTIFICATION_TEMPLATE_BODY"];
            var biId = Convert.ToInt32(workPermitId);

            PelrivoHelper.LogInfo($"# Preparing notification body #", null, "SendWorkPermitExtensionInformationNotification");
            // {0} takes workPermitUid and {1} takes extensionHours. With "WP-12" and 4, a body
            // "{0} extended by {1} hours" reads "WP-12 extended by 4 hours".
            notificationBodyText = string.Format(notificationBodyText, workPermitUid, extensionHours);
            notification.Description = notificationBodyText;
            notification.LinkUrl = urlWorkPermit;
            var pushNotificationProps = new PushNotificationProperties()
            {
                NotificationType = NotificationType.WORK_PERMIT_STATUS_UPDATE,
                OrganisationId = Convert.ToInt32(orgId),
                WorkPermitId = biId,
                SiteName = siteName,
                TitleOverride = notificationBodyTextTemplate,
            };
            // Push goes to every filtered id, whether or not that user's email was sent, with a
            // separate device lookup for each user.
            foreach (var user in _ids)
            {
                var recipientUserDevices = GetTargetedUserDevices(eventName, (int)orgId, user.Value);
                foreach (var recipientUserDevice in recipientUserDevices)
                {
                    PelrivoHelper.LogInfo($"# Checking for device existence #", null, "SendWorkPermitExtensionInformationNotification");
                    // Null device entries are logged and skipped.
                    if (recipientUserDevice != null)
                    {
                        PelrivoHelper.LogInfo($"# User device exists #", null, "SendWorkPermitExtensionInformationNotification");
                        _objLogger.Debug("Sending Extension Information Notification for Work Permit Id:" + biId);
                        // A failed push is only logged; the remaining devices and users are still
                        // tried.
                        if (!AwsHelper.SendAppNotification(recipientUserDevice, notification, organisationName, connectionString, pushNotificationProps))
                        {
                            PelrivoHelper.LogInfo($"# Push notification did not send #", null, "SendWorkPermitExtensionInformationNotification");
                        }
                        else
                        {
                            PelrivoHelper.LogInfo($"# Push notification sent #", null, "SendWorkPermitExtensionInformationNotification");
                        }
                    }
                    else
                    {
                        PelrivoHelper.LogInfo($"# No device exists #", null, "SendWorkPermitExtensionInformationNotification");
                    }
                }
            }
            #endregion Push Notifications
        }
        #endregion Work Permit
    }
}

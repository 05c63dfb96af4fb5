/*
 * Sends notifications about MOC approvals and incident steps, each method using up to three
 * channels in a fixed order: email, then WhatsApp, then push. Each method loads the recipients and
 * the organisation's email footer, and builds a portal link that every channel reuses. An email
 * writes a user-module notification record only after EmailHelper reports it sent. A WhatsApp
 * message goes out only when a phone string can be built, and a push goes to each device that
 * GetTargetedUserDevices yields. The MOC methods block on the asynchronous organisation lookup.
 * The incident methods are async and return before sending anything if the incident details cannot
 * be loaded.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using IncidentReporter.DAL.Models;
using Newtonsoft.Json;
using System;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.NotificationSender.Helpers;
using System.Configuration;
using IncidentReporter.NotificationSender.Models;
using NLog;
using MySql.Data.MySqlClient;
using IncidentReporter.API.Helpers;

namespace IncidentReporter.NotificationSender.DAL.Events
{
    public partial class Notifier : PelrivoHelper
    {
        /// <summary>
        /// Tells the creator of an MOC that an approver approved it. creatorId and mocId arrive as
        /// strings and go through Convert.ToInt32, so non-numeric text throws FormatException and a
        /// null string becomes 0. approvedOn is passed on unchanged as text. orgId is a long, but
        /// every use casts or converts it to int.
        /// </summary>
        public void SendMOCApprovedInformToCreatorNotification(string eventName, string creatorId, string approverName, string mocId, string mocUid, string siteName, string organisationName, string approvedOn, long orgId)
        {
            _objLogger.Info("Executing email notifications to MOC Creator about the approval by an Approver");

            // The module id is looked up by the literal name "MOC". It tags the notification
            // record that is written after a successful email.
            int mimetoModuleId = new TaltetorRepo(connectionString).GetMimetoModuleIdByModuleName("MOC");
            // Maps a user id to the rendered email body. It stays empty when the email helper
            // returns blank template content, and the record call then receives an empty
            // dictionary.
            var userTemplateContent = new Dictionary<int, string>();
            int creatorIdInt = Convert.ToInt32(creatorId);
            int mId = Convert.ToInt32(mocId);


            // Get the creator's userdetails
            UsersRepo _usersRepo = new UsersRepo(connectionString);
            UserDBO creator = _usersRepo.GetUserById(creatorIdInt);

            // Get org-specific footer text
            OrganisationRepo organisationRepo = new OrganisationRepo(_conn);
            // GetOrgById is asynchronous. GetAwaiter().GetResult() blocks this synchronous method
            // until the lookup completes, and rethrows any failure directly rather than wrapped in
            // an AggregateException.
            OrganisationDBO organisationConfig = organisationRepo.GetOrgById((int)orgId).GetAwaiter().GetResult();
            // organisationConfig may be null because of the null-conditional access, and then a
            // null settings value is passed on. The resulting footer goes into both the email and
            // the WhatsApp payloads.
            string emailFooter = GetValueFromAdditionalSettings(organisationConfig?.AdditionalSettings, "emailFooter");

            // Get redirect URL to view the MOC
            string mocRedirectUrl = string.Format(PortalLink("MOC_VIEW_LINK", orgId), orgId, mocId);

            // The name falls back in steps. DisplayName is used if it is not blank. Otherwise
            // first and last names are joined by a space and trimmed, so FirstName "Ann" with a
            // null LastName gives "Ann". "User" remains only when all three are blank.
            string creatorName = "User";
            if (!string.IsNullOrWhiteSpace(creator.DisplayName)) { creatorName = creator.DisplayName; }
            else if (!string.IsNullOrWhiteSpace(creator.FirstName) || !string.IsNullOrWhiteSpace(creator.LastName))
            {
                creatorName = (creator.FirstName + " " + creator.LastName).Trim();
            }

            // The property names of this anonymous object are the data keys handed to
            // EmailHelper.SendEmail with the template name. Renaming one changes the key the
            // template receives.
            var dynamicEmailData = new
            {
                CreatorName = creatorName,
                ApproverName = approverName,
                MocUid = mocUid,
                SiteName = siteName,
                OrganisationName = organisationName,
                ApprovedOn = approvedOn,
                MocRedirectUrl = mocRedirectUrl,
                EmailFooter = emailFooter
            };

            // The log text says "Clarification", but the template and subject it uses are the
            // approved-inform settings below.
            _objLogger.Info("Sending MOC Approver Clarification email to MOC Creator: " + creator.Email);
            var templateName = ConfigurationManager.AppSettings["MOC_APPROVED_INFORM_TO_CREATOR_EMAIL_TEMPLATE"];
            // The subject setting is a format string whose {0} is the approver name. With
            // "Approved by {0}" and approverName "Approver A", the subject is "Approved by
            // Approver A".
            var emailSubject = string.Format(ConfigurationManager.AppSettings["MOC_APPROVED_INFORM_TO_CREATOR_EMAIL_SUBJECT"], approverName);
            var emailSentDetails = EmailHelper.SendEmail(templateName, emailSubject,
                dynamicEmailData,
                toAddress: creator.Email,
                organisationFromAddress: organisationEmailFromMappings.GetValueOrDefault((int)orgId));
            // Only a confirmed send is recorded. A null result or isSent false skips the record,
            // and WhatsApp and push still run afterwards.
            if (emailSentDetails != null && emailSentDetails.isSent)
            {
                if (!string.IsNullOrWhiteSpace(emailSentDetails.TemplateContent))
                {
                    // creator.Id is nullable, and .Value requires it to hold a value here and in
                    // the record call below.
                    userTemplateContent[creator.Id.Value] = emailSentDetails.TemplateContent;
                }
                // Writes one email record for the creator against the MOC id. The creator's id is
                // both the single recipient and the id passed after the notification type.
                AddUserModuleNotificationHelper.AddUserModuleNotification(Convert.ToInt32(orgId), mId, new List<int>() { creator.Id.Value }, userTemplateContent, mimetoModuleId, UserModuleNotificationType.Email, creator.Id.Value, connectionString,viewLink: mocRedirectUrl);
            }

            #region Whatsapp
            _objLogger.Info("Executing whatsapp notifications to MOC Creator about the approval by an Approver");
            // The WhatsApp number takes priority over the mobile number. The country code is
            // prefixed and every "+" is removed, so CountryCode "+44" with WhatsAppNumber "7700"
            // gives "447700". When all the parts are null, the concatenation yields "" and the
            // WhatsApp step is skipped.
            string recipientNumber = !string.IsNullOrWhiteSpace(creator.WhatsAppNumber)
                           ? (creator.CountryCode + creator.WhatsAppNumber).Replace("+", "")
                           : (creator.CountryCode + creator.MobileNumber).Replace("+", "");

            if (!string.IsNullOrWhiteSpace(recipientNumber))
            {
                // Carries the same values as the email payload, but the link key is MocLink rather
                // than MocRedirectUrl.
                var whatsAppData = new
                {
                    CreatorName = creatorName,
                    ApproverName = approverName,
                    MocUid = mocUid,
                    SiteName = siteName,
                    OrganisationName = organisationName,
                    ApprovedOn = approvedOn,
                    MocLink = mocRedirectUrl,
                    EmailFooter = emailFooter
                };
                // The event is the enum member's name as a string, so renaming that member changes
                // the event that is sent.
                var whatsAppEvent = WhatsAppEvents.telmevo_moc_approved_inform_to_template_v2.ToString();
                _objLogger.Debug("Sending WhatsApp for MOC to user: " + creator.Id.ToString());
                WhatsappHelper.SendWhatsAppMessage(whatsAppEvent, whatsAppData, recipientNumber);
            }
            #endregion

            #region APP Notification

            // One push body is built here and reused for every device the creator has.
            var noticationBody = new NotificationDBO();
            // The title setting is passed unformatted as TitleOverride; only the body setting is
            // formatted.
            var titleTemplate = ConfigurationManager.AppSettings["MOC_APPROVED_INFORM_TO_CREATOR_PUSH_NOTIFICATION_TEMPLATE_SUBJECT"];
            var bodyTemplate = ConfigurationManager.AppSettings["MOC_APPROVED_INFORM_TO_CREATOR_PUSH_NOTIFICATION_TEMPLATE_BODY"];


            var userDeviceRepo = new UserDeviceRepo(connectionString);


            LogInfo("# Preparing notification body #", callerName: "SendMOCApprovedInformToCreatorNotification");
            // In the body setting, {0} is the MOC uid and {1} the approver name.
            bodyTemplate = string.Format(bodyTemplate, mocUid, approverName);
            noticationBody.Description = bodyTemplate;
            noticationBody.LinkUrl = mocRedirectUrl;

            // These properties go with each push: a type of MOC_NOTIFICATION, the org, the MOC id,
            // the site and the title.
            PushNotificationProperties notificationProperties = new PushNotificationProperties();
            notificationProperties.NotificationType = NotificationType.MOC_NOTIFICATION;
            notificationProperties.OrganisationId = Convert.ToInt32(orgId);
            notificationProperties.MocId = mId;
            notificationProperties.SiteName = siteName;
            notificationProperties.TitleOverride = titleTemplate;


            // Devices are chosen by event name, organisation and user. An empty sequence sends no
            // push. A null entry is only logged.
            foreach (var userDevice in GetTargetedUserDevices(eventName, (int)orgId, creatorIdInt))
            {
                LogInfo("# Checking for device existence #", callerName: "SendMOCApprovedInformToCreatorNotification");

                if (userDevice != null)
                {
                    LogInfo("# User device exists #", callerName: "SendMOCApprovedInformToCreatorNotification");
                    _objLogger.Debug("Sending MOC Approval Confirmed To Creator Notification for MOC Id:" + mocId);
                    // A false result is logged, the loop moves on to the next device, and the push
                    // is not retried.
                    var sendAppNotification = AwsHelper.SendAppNotification(userDevice, noticationBody, organisationName, connectionString, notificationProperties);

                    if (!sendAppNotification)
                    {
                        LogInfo("# Push notification did not send #", callerName: "SendMOCApprovedInformToCreatorNotification");
                    }
                    else
                    {
                        LogInfo("# Push notification sent #", callerName: "SendMOCApprovedInformToCreatorNotification");
                    }
                }
                else
                {
                    LogInfo("# No device exists #", callerName: "SendMOCApprovedInformToCreatorNotification");
                }
            }
            #endregion
        }

        /// <summary>
        /// Invites several approvers to approve an MOC. userIds is a JSON array such as "[3,5]",
        /// and it is filtered to active users of the organisation before any lookup. Email and
        /// WhatsApp are sent per loaded user. A single shared record covers all successful emails,
        /// and push goes per filtered id.
        /// </summary>
        public void SendMOCApprovalInvitationNotification(string eventName, string userIds, string creatorName, string mocId, string mocUid, string siteName, string organisationName, long orgId)
        {
            UsersRepo _usersRepo = new UsersRepo(connectionString);
            UserDeviceRepo userDeviceRepo = new UserDeviceRepo(connectionString);
            int mimetoModuleId = new TaltetorRepo(connectionString).GetMimetoModuleIdByModuleName("MOC");
            var userTemplateContent = new Dictionary<int, string>();
            var emailNotificationSentToUserIds = new List<int>();
            // Deserialises into nullable ints, so the JSON may contain null entries. Malformed
            // JSON throws from JsonConvert.
            var userIdList = JsonConvert.DeserializeObject<List<int?>>(userIds);
            // The filtered list feeds both the detail lookup and the push loop further down, so
            // users removed here get no notification on any channel.
            userIdList = GetActiveUserIdsForOrganisation(userIdList, (int)orgId);
            List<UserDBO> users = _usersRepo.GetUserDetailsByIds(userIdList);

            #region EMAIL
            _objLogger.Info("Executing email notifications to MOC Approvers about the Pending approval");
            // The view link is built once before the loop and shared by every recipient and
            // channel.
            string mocRedirectUrl = string.Format(PortalLink("MOC_VIEW_LINK", orgId), orgId, mocId);

            // Get org-specific footer text
            OrganisationRepo organisationRepo = new OrganisationRepo(_conn);
            OrganisationDBO organisationConfig = organisationRepo.GetOrgById((int)orgId).GetAwaiter().GetResult();
            string emailFooter = GetValueFromAdditionalSettings(organisationConfig?.AdditionalSettings, "emailFooter");

            // Each user gets an email attempt and then a WhatsApp attempt. A failed email does not
            // stop that user's WhatsApp message or later users.
            foreach (var user in users)
            {
                #region Email
                // Built the same way as in the creator method: the WhatsApp number first, then the
                // mobile number, with the country code prefixed and "+" removed.
                string recipientNumber = !string.IsNullOrWhiteSpace(user.WhatsAppNumber)
                          ? (user.CountryCode + user.WhatsAppNumber).Replace("+", "")
                          : (user.CountryCode + user.MobileNumber).Replace("+", "");

                // This has no "User" fallback. A user with all names blank gets a space trimmed to
                // "".
                string displayName = !string.IsNullOrWhiteSpace(user.DisplayName) ? user.DisplayName : (user.FirstName + " " + user.LastName).Trim();
                var dynamicEmailData = new
                {
                    UserName = displayName,
                    MocUid = mocUid,
                    SiteName = siteName,
                    OrganisationName = organisationName,
                    CreatorName = creatorName,
                    MocRedirectUrl = mocRedirectUrl,
                    EmailFooter = emailFooter
                };

                // Both settings are read on every pass. The subject is used as it stands, with no
                // formatting.
                var templateName = ConfigurationManager.AppSettings["MOC_APPROVAL_INVITATION_EMAIL_TEMPLATE"];
                var emailSubject = ConfigurationManager.AppSettings["MOC_APPROVAL_INVITATION_EMAIL_SUBJECT"];

                var emailSentDetails = EmailHelper.SendEmail(templateName, emailSubject,
                    dynamicEmailData,
                    toAddress: user.Email,
                    organisationFromAddress: organisationEmailFromMappings.GetValueOrDefault((int)orgId));
                // Successful recipients are collected so that one record can cover them all after
                // the loop.
                if (emailSentDetails != null && emailSentDetails.isSent)
                {
                    emailNotificationSentToUserIds.Add(user.Id.Value);
                    if (!string.IsNullOrWhiteSpace(emailSentDetails.TemplateContent))
                    {
                        userTemplateContent[user.Id.Value] = emailSentDetails.TemplateContent;
                    }
                }
                #endregion

                #region WhatsApp
                _objLogger.Info("Executing whatsapp notifications to MOC Approvers about the Pending approval");
                if (!string.IsNullOrWhiteSpace(recipientNumber))
                {
                    // Has the same fields as the email payload, except that the link key is
                    // MocLink.
                    var whatsAppData = new
                    {
                        UserName = displayName,
                        MocUid = mocUid,
                        SiteName = siteName,
                        OrganisationName = organisationName,
                        CreatorName = creatorName,
                        MocLink = mocRedirectUrl,
                        EmailFooter = emailFooter
                    };
                    _objLogger.Debug("Sending WhatsApp for MOC to user: " + user.Id.ToString());
                    WhatsappHelper.SendWhatsAppMessage(WhatsAppEvents.telmevo_moc_approval_invitation_template_v2.ToString(), whatsAppData, recipientNumber);
                }
                #endregion
            }

            // A record is written only if at least one email went out. FirstOrDefault supplies the
            // id in the position where the other methods pass the recipient, so emails sent to
            // users 5 and 9 give 5.
            if (emailNotificationSentToUserIds.Any())
            {
                AddUserModuleNotificationHelper.AddUserModuleNotification(Convert.ToInt32(orgId), Convert.ToInt32(mocId), emailNotificationSentToUserIds, userTemplateContent, mimetoModuleId, UserModuleNotificationType.Email, emailNotificationSentToUserIds.FirstOrDefault(), connectionString, viewLink: mocRedirectUrl);
            }


            #endregion
            // One body and one set of properties are shared across all users and devices.
            var noticationBody = new NotificationDBO();
            var titleTemplate = ConfigurationManager.AppSettings["MOC_APPROVAL_INVITATION_PUSH_NOTIFICATION_TEMPLATE_SUBJECT"];
            var bodyTemplate = ConfigurationManager.AppSettings["MOC_APPROVAL_INVITATION_PUSH_NOTIFICATION_TEMPLATE_BODY"];
            LogInfo("# Preparing notification body #", callerName: "SendMOCApprovalInvitationNotification");
            // This body setting has a single placeholder: {0} is the MOC uid.
            bodyTemplate = string.Format(bodyTemplate, mocUid);
            noticationBody.Description = bodyTemplate;
            noticationBody.LinkUrl = mocRedirectUrl;

            PushNotificationProperties notificationProperties = new PushNotificationProperties();
            notificationProperties.NotificationType = NotificationType.MOC_NOTIFICATION;
            notificationProperties.OrganisationId = Convert.ToInt32(orgId);
            notificationProperties.MocId = Convert.ToInt32(mocId);
            notificationProperties.SiteName = siteName;
            notificationProperties.TitleOverride = titleTemplate;


            #region APP Notification

            // The outer loop runs over the filtered ids and the inner loop over each id's targeted
            // devices. A user with no devices adds nothing.
            foreach (int userId in userIdList)
            {
                foreach (var userDevice in GetTargetedUserDevices(eventName, (int)orgId, userId))
                {
                    LogInfo("# Checking for device existence #", callerName: "SendMOCApprovalInvitationNotification");

                    if (userDevice != null)
                    {
                        LogInfo("# User device exists #", callerName: "SendMOCApprovalInvitationNotification");
                        _objLogger.Debug("Sending MOC Approval Required Notification for MOC Id:" + mocId);
                        var sendAppNotification = AwsHelper.SendAppNotification(userDevice, noticationBody, organisationName, connectionString, notificationProperties);

                        if (!sendAppNotification)
                        {
                            LogInfo("# Push notification did not send #", callerName: "SendMOCApprovalInvitationNotification");
                        }
                        else
                        {
                            LogInfo("# Push notification sent #", callerName: "SendMOCApprovalInvitationNotification");
                        }
                    }
                    else
                    {
                        LogInfo("# No device exists #", callerName: "SendMOCApprovalInvitationNotification");
                    }
                }
            }
            #endregion
        }

        /// <summary>
        /// Tells one user that an incident was submitted. The ids arrive as strings and are parsed
        /// with Convert.ToInt32. The user and the organisation-specific template path are loaded
        /// before the incident check, but nothing is sent when the incident details are missing.
        /// injuredCount is passed through as text.
        /// </summary>
        public async Task SendIncidentSubmittedNotificationAsync(string eventName, string userId, string incidentIdString, string orgIdString, string injuredCount)
        {
            // The module id is looked up by the literal name "Incident Management" and tags the
            // email record.
            int mimetoModuleId = new TaltetorRepo(connectionString).GetMimetoModuleIdByModuleName("Incident Management");
            var userTemplateContent = new Dictionary<int, string>();
            int userIdInt = Convert.ToInt32(userId);
            // The user repository is built from _conn here, whereas the MOC methods build it from
            // connectionString.
            UsersRepo _usersRepo = new UsersRepo(_conn);
            UserDBO user = _usersRepo.GetUserById(userIdInt);
            int orgId = Convert.ToInt32(orgIdString);
            int incidentId = Convert.ToInt32(incidentIdString);

            // Get org specific notification template 
            string templatePath = GetOrgSpecificTemplatePath(orgId, ConfigurationManager.AppSettings["INCIDENT_SUBMITTED_EMAIL_TEMPLATE"]);
            // ConfigureAwait(false) lets the rest of the method continue without the captured
            // context. A null result ends the method with only a log line: no email, record,
            // WhatsApp or push.
            IncidentNotificationDetailsDTO incidentNotificationDetails = await new IncidentManagementRepo(_conn).GetIncidentNotificationDetailsAsync(orgId, incidentId).ConfigureAwait(false);
            if (incidentNotificationDetails == null)
            {
                _objLogger.Info($"Incident {incidentId} not found or inactive for org {orgId}.");
                return;
            }
            OrganisationRepo organisationRepo = new OrganisationRepo(_conn);
            // The preferences are used only to choose the email subject.
            OrganisationPreferences preferences = await organisationRepo.GetOrganisationPreferences(orgId);
            OrganisationDBO organisationConfig = await organisationRepo.GetOrgById(orgId).ConfigureAwait(false);
            string emailFooter = GetValueFromAdditionalSettings(organisationConfig?.AdditionalSettings, "emailFooter");
            // The time zone turns both IncidentDateTime and CreatedOn into local date strings for
            // the payloads.
            var timeZone = organisationRepo.GetTimeZoneByOrgId(orgId);

            #region EMAIL
            _objLogger.Info("Executing email notifications to Incident Approvers about the Pending approval");
            // The link format takes {0} as the org id and {1} as the incident id, so orgId 7 and
            // incidentId 15 fill the pattern's two slots with 7 and 15.
            string incidentReviewRedirectUrl = string.Format(PortalLink("INCIDENT_MANAGEMENT_INCIDENT_VIEW_LINK", orgId), orgId, incidentId);

            // Get formatted mobile number
            string recipientNumber = !string.IsNullOrWhiteSpace(user.WhatsAppNumber)
                          ? (user.CountryCode + user.WhatsAppNumber).Replace("+", "")
                          : (user.CountryCode + user.MobileNumber).Replace("+", "");
            string displayName = !string.IsNullOrWhiteSpace(user.DisplayName) ? user.DisplayName : (user.FirstName + " " + user.LastName).Trim();
            // A blank incident description is sent as "NA". CategoryName and ReportedDate appear
            // in this email payload but not in the WhatsApp one.
            var dynamicEmailData = new
            {
                UserName = displayName,
                IncidentUid = incidentNotificationDetails.Uid,
                ReportedByName = incidentNotificationDetails.ReportedByName,
                IncidentDate = DateConversionHelper.ConvertDateTimeToLocalString(incidentNotificationDetails.IncidentDateTime, timeZone),
                Location = incidentNotificationDetails.SiteName,
                IncidentDescription = string.IsNullOrWhiteSpace(incidentNotificationDetails.IncidentDescription) ? "NA" : incidentNotificationDetails.IncidentDescription,
                InjuredCount = injuredCount,
                IncidentLink = incidentReviewRedirectUrl,
                EmailFooter = emailFooter,
                CategoryName = incidentNotificationDetails.CategoryName,
                ReportedDate = DateConversionHelper.ConvertDateTimeToLocalString(incidentNotificationDetails.CreatedOn, timeZone)
            };
            // The subject helper receives the preferences, the incident status, the default
            // subject setting and the uid, site and category. The subject can therefore vary by
            // organisation and by status.
            string emailSubject = GetIncidentEmailSubjectByKey(preferences, incidentNotificationDetails.StatusId, ConfigurationManager.AppSettings["INCIDENT_SUBMITTED_EMAIL_SUBJECT"], incidentNotificationDetails.Uid, incidentNotificationDetails.SiteName, incidentNotificationDetails.CategoryName);

            var emailSentDetails = EmailHelper.SendEmail(templatePath, emailSubject,
                dynamicEmailData, toAddress: user.Email, organisationFromAddress: organisationEmailFromMappings.GetValueOrDefault(orgId));

            if (emailSentDetails != null && emailSentDetails.isSent)
            {
                if (!string.IsNullOrWhiteSpace(emailSentDetails.TemplateContent))
                {
                    userTemplateContent[user.Id.Value] = emailSentDetails.TemplateContent;
                }
                // Records the email against the incident id, with the user as both recipient and
                // the id that follows the notification type.
                AddUserModuleNotificationHelper.AddUserModuleNotification(Convert.ToInt32(orgId), incidentId, new List<int>() { user.Id.Value }, userTemplateContent, mimetoModuleId, UserModuleNotificationType.Email, user.Id.Value, connectionString, viewLink: incidentReviewRedirectUrl);
            }

            #endregion

            #region WhatsApp
            _objLogger.Info("Executing whatsapp notifications to Incident Approvers about the Pending approval");
            if (!string.IsNullOrWhiteSpace(recipientNumber))
            {
                // Repeats the email fields except CategoryName and ReportedDate. The description
                // again falls back to "NA".
                var whatsAppData = new
                {
                    UserName = displayName,
                    IncidentUid = incidentNotificationDetails.Uid,
                    ReportedByName = incidentNotificationDetails.ReportedByName,
                    IncidentDate = DateConversionHelper.ConvertDateTimeToLocalString(incidentNotificationDetails.IncidentDateTime, timeZone),
                    Location = incidentNotificationDetails.SiteName,
                    IncidentDescription = string.IsNullOrWhiteSpace(incidentNotificationDetails.IncidentDescription) ? "NA" : incidentNotificationDetails.IncidentDescription,
                    InjuredCount = injuredCount,
                    IncidentLink = incidentReviewRedirectUrl,
                    EmailFooter = emailFooter
                };
                _objLogger.Debug("Sending WhatsApp Notification for Incident Approval to User: " + user.Id.ToString());
                // The enum member's name is the WhatsApp event identifier.
                WhatsappHelper.SendWhatsAppMessage(WhatsAppEvents.telmevo_incident_submitted_v2.ToString(), whatsAppData, recipientNumber);
            }
            #endregion

            #region APP Notification

            var notificationBody = new NotificationDBO();
            var titleTemplate = ConfigurationManager.AppSettings["INCIDENT_SUBMITTED_PUSH_NOTIFICATION_TEMPLATE_SUBJECT"];
            var bodyTemplate = ConfigurationManager.AppSettings["INCIDENT_SUBMITTED_PUSH_NOTIFICATION_TEMPLATE_BODY"];
            var userDeviceRepo = new UserDeviceRepo(connectionString);

            LogInfo("# Preparing notification body #", callerName: "SendIncidentSubmittedNotificationAsync");
            // In the body setting, {0} is the incident uid and {1} the site name.
            bodyTemplate = string.Format(bodyTemplate, incidentNotificationDetails.Uid, incidentNotificationDetails.SiteName);
            notificationBody.Description = bodyTemplate;
            notificationBody.LinkUrl = incidentReviewRedirectUrl;

            PushNotificationProperties notificationProperties = new PushNotificationProperties();
            // Typed as NEW_INCIDENT_REPORTED, and the push carries the incident id rather than an
            // MOC id.
            notificationProperties.NotificationType = NotificationType.NEW_INCIDENT_REPORTED;
            notificationProperties.OrganisationId = orgId;
            notificationProperties.IncidentId = incidentId;
            notificationProperties.SiteName = incidentNotificationDetails.SiteName;
            notificationProperties.TitleOverride = titleTemplate;

            foreach (var userDevice in GetTargetedUserDevices(eventName, orgId, userIdInt))
            {
                LogInfo("# Checking for device existence #", callerName: "SendIncidentSubmittedNotificationAsync");

                if (userDevice != null)
                {
                    LogInfo("# User device exists #", callerName: "SendIncidentSubmittedNotificationAsync");
                    _objLogger.Debug("Sending Incident Submitted Notification for Incident Id:" + incidentId);
                    // The organisation name comes from organisationConfig and is null when that
                    // lookup found nothing. The MOC methods take the name as a parameter instead.
                    var sendAppNotification = AwsHelper.SendAppNotification(userDevice, notificationBody, organisationConfig?.OrganisationName, connectionString, notificationProperties);

                    if (!sendAppNotification)
                    {
                        LogInfo("# Push notification did not send #", callerName: "SendIncidentSubmittedNotificationAsync");
                    }
                    else
                    {
                        LogInfo("# Push notification sent #", callerName: "SendIncidentSubmittedNotificationAsync");
                    }
                }
                else
                {
                    LogInfo("# No device exists #", callerName: "SendIncidentSubmittedNotificationAsync");
                }
            }
            #endregion
        }

        /// <summary>
        /// Tells one user that an incident has been validated, and includes previousApproverName in
        /// the email and WhatsApp payloads. The incident details are loaded before the user, so a
        /// missing incident returns before any user lookup. The email template comes straight from
        /// app settings, without the organisation-specific path step that the submitted flow uses.
        /// </summary>
        public async Task SendIncidentValidatedNotificationAsync(string eventName, string userId, string incidentIdString, string orgIdString, string previousApproverName, string injuredCount)
        {
            int mimetoModuleId = new TaltetorRepo(connectionString).GetMimetoModuleIdByModuleName("Incident Management");
            var userTemplateContent = new Dictionary<int, string>();
            int orgId = Convert.ToInt32(orgIdString);
            int userIdInt = Convert.ToInt32(userId);
            int incidentId = Convert.ToInt32(incidentIdString);
            // A null result ends the method with a log line, and nothing is sent or recorded.
            IncidentNotificationDetailsDTO incidentNotificationDetails = await new IncidentManagementRepo(_conn).GetIncidentNotificationDetailsAsync(orgId, incidentId).ConfigureAwait(false);
            if (incidentNotificationDetails == null)
            {
                _objLogger.Info($"Incident {incidentId} not found or inactive for org {orgId}.");
                return;
            }
            OrganisationRepo organisationRepo = new OrganisationRepo(_conn);
            OrganisationPreferences preferences = await organisationRepo.GetOrganisationPreferences(orgId);
            OrganisationDBO organisationConfig = await organisationRepo.GetOrgById(orgId).ConfigureAwait(false);
            string emailFooter = GetValueFromAdditionalSettings(organisationConfig?.AdditionalSettings, "emailFooter");
            var timeZone = organisationRepo.GetTimeZoneByOrgId(orgId);

            #region EMAIL
            _objLogger.Info("Executing email notifications to Incident Approvers about the Pending approval");
            string incidentReviewRedirectUrl = string.Format(PortalLink("INCIDENT_MANAGEMENT_INCIDENT_VIEW_LINK", orgId), orgId, incidentId);
            // The user is loaded only after the incident is confirmed. The user's Id and contact
            // fields are dereferenced without a further check.
            UserDBO user = new UsersRepo(_conn).GetUserById(userIdInt);
            string recipientNumber = !string.IsNullOrWhiteSpace(user.WhatsAppNumber)
       ? (user.CountryCode + user.WhatsAppNumber).Replace("+", "")
       : (user.CountryCode + user.MobileNumber).Replace("+", "");
            string displayName = !string.IsNullOrWhiteSpace(user.DisplayName) ? user.DisplayName : (user.FirstName + " " + user.LastName).Trim();

            // Carries ApproverName for the previous approver and omits the CategoryName and
            // ReportedDate fields that the submitted email includes.
            var dynamicEmailData = new
            {
                UserName = displayName,
                ApproverName = previousApproverName,
                IncidentUid = incidentNotificationDetails.Uid,
                ReportedByName = incidentNotificationDetails.ReportedByName,
                IncidentDate = DateConversionHelper.ConvertDateTimeToLocalString(incidentNotificationDetails.IncidentDateTime, timeZone),
                Location = incidentNotificationDetails.SiteName,
                IncidentDescription = string.IsNullOrWhiteSpace(incidentNotificationDetails.IncidentDescription) ? "NA" : incidentNotificationDetails.IncidentDescription,
                InjuredCount = injuredCount,
                IncidentLink = incidentReviewRedirectUrl,
                EmailFooter = emailFooter
            };
            // The same subject helper as the submitted flow, but with
            // INCIDENT_VALIDATED_EMAIL_SUBJECT as the default it receives.
            string emailSubject = GetIncidentEmailSubjectByKey(preferences, incidentNotificationDetails.StatusId, ConfigurationManager.AppSettings["INCIDENT_VALIDATED_EMAIL_SUBJECT"], incidentNotificationDetails.Uid, incidentNotificationDetails.SiteName, incidentNotificationDetails.CategoryName);

            // The template name is read directly from settings, so every organisation gets the
            // same validated template.
            var emailSentDetails = EmailHelper.SendEmail(ConfigurationManager.AppSettings["INCIDENT_VALIDATED_EMAIL_TEMPLATE"], emailSubject,
                dynamicEmailData, toAddress: user.Email, organisationFromAddress: organisationEmailFromMappings.GetValueOrDefault(orgId));

            // Only a confirmed send stores the rendered body and writes the email record for this
            // user.
            if (emailSentDetails != null && emailSentDetails.isSent)
            {
                if (!string.IsNullOrWhiteSpace(emailSentDetails.TemplateContent))
                {
                    userTemplateContent[user.Id.Value] = emailSentDetails.TemplateContent;
                }
                AddUserModuleNotificationHelper.AddUserModuleNotification(Convert.ToInt32(orgId), incidentId, new List<int>() { user.Id.Value }, userTemplateContent, mimetoModuleId, UserModuleNotificationType.Email, user.Id.Value, connectionString, viewLink: incidentReviewRedirectUrl);
            }

            #endregion

            #region WhatsApp
            _objLogger.Info("Executing whatsapp notifications to Incident Approvers about the Pending approval");
            if (!string.IsNullOrWhiteSpace(recipientNumber))
            {
                // Has the same fields as the email payload, including the previous approver's
                // name.
                var whatsAppData = new
                {
                    UserName = displayName,
                    ApproverName = previousApproverName,
                    IncidentUid = incidentNotificationDetails.Uid,
                    ReportedByName = incidentNotificationDetails.ReportedByName,
                    IncidentDate = DateConversionHelper.ConvertDateTimeToLocalString(incidentNotificationDetails.IncidentDateTime, timeZone),
                    Location = incidentNotificationDetails.SiteName,
                    IncidentDescription = string.IsNullOrWhiteSpace(incidentNotificationDetails.IncidentDescription) ? "NA" : incidentNotificationDetails.IncidentDescription,
                    InjuredCount = injuredCount,
                    IncidentLink = incidentReviewRedirectUrl,
                    EmailFooter = emailFooter
                };
                _objLogger.Debug("Sending WhatsApp for Incident Validation to User: " + user.Id.ToString());
                WhatsappHelper.SendWhatsAppMessage(WhatsAppEvents.telmevo_incident_validate_v2.ToString(), whatsAppData, recipientNumber);
            }
            #endregion

            #region APP Notification

            var notificationBody = new NotificationDBO();
            var titleTemplate = ConfigurationManager.AppSettings["INCIDENT_VALIDATED_PUSH_NOTIFICATION_TEMPLATE_SUBJECT"];
            var bodyTemplate = ConfigurationManager.AppSettings["INCIDENT_VALIDATED_PUSH_NOTIFICATION_TEMPLATE_BODY"];
            var userDeviceRepo = new UserDeviceRepo(connectionString);

            LogInfo("# Preparing notification body #", callerName: "SendIncidentValidatedNotificationAsync");
            // This body setting has only {0}, the incident uid, and no site name.
            bodyTemplate = string.Format(bodyTemplate, incidentNotificationDetails.Uid);
            notificationBody.Description = bodyTemplate;
            notificationBody.LinkUrl = incidentReviewRedirectUrl;

            PushNotificationProperties notificationProperties = new PushNotificationProperties();
            // Typed as INCIDENT_STATUS_UPDATE rather than the new-incident type used for
            // submissions.
            notificationProperties.NotificationType = NotificationType.INCIDENT_STATUS_UPDATE;
            notificationProperties.OrganisationId = orgId;
            notificationProperties.IncidentId = incidentId;
            notificationProperties.SiteName = incidentNotificationDetails.SiteName;
            notificationProperties.TitleOverride = titleTemplate;

            foreach (var userDevice in GetTargetedUserDevices(eventName, orgId, userIdInt))
            {
                LogInfo("# Checking for device existence #", callerName: "SendIncidentValidatedNotificationAsync");

                if (userDevice != null)
                {
                    LogInfo("# User device exists #", callerName: "SendIncidentValidatedNotificationAsync");
                    _objLogger.Debug("Sending Incident Validated Notification for Incident Id:" + incidentId);
                    // A failed push is logged and the loop continues with the user's next device.
                    var sendAppNotification = AwsHelper.SendAppNotification(userDevice, notificationBody, organisationConfig?.OrganisationName, connectionString, notificationProperties);

                    if (!sendAppNotification)
                    {
                        LogInfo("# Push notification did not send #", callerName: "SendIncidentValidatedNotificationAsync");
                    }
                    else
                    {
                        LogInfo("# Push notification sent #", callerName: "SendIncidentValidatedNotificationAsync");
                    }
                }
                else
                {
                    LogInfo("# No device exists #", callerName: "SendIncidentValidatedNotificationAsync");
                }
            }
            #endregion
        }
    }
}

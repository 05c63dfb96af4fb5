/*
 * Sends incident-management notifications for three events: FIR released, investigation in
 * progress, and incident reverted. Each public method parses its string arguments into ints and
 * loads the incident's notification details, returning with only a log line when there are none.
 * It then reads organisation settings (footer, time zone, subject preferences) and builds a portal
 * view link. It sends an email and records a user module notification for each email that was
 * sent, optionally sends WhatsApp, and finally pushes to every device that GetTargetedUserDevices
 * returns. All three rely on connectionString, _conn, _objLogger and organisationEmailFromMappings
 * from elsewhere in the partial class. The reverted flow splits user validation, the email model,
 * the subject and the notification record into the helper methods below it.
 */
using IncidentReporter.API.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.NotificationSender.Helpers;
using IncidentReporter.NotificationSender.Models;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using NLog;
using NsqSharp;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.NotificationSender.DAL.Events
{
    public partial class Notifier : PelrivoHelper
    {
        #region Incident Management Notifications

        /// <summary>
        /// To send notification to the user with the Incident Id and Incident Site when the incident FIR is released
        /// </summary>
        public async Task SendIncidentFIRReleasedNotificationAsync(string eventName, string userId, string incidentIdString, string orgIdString, string previousApproverName, string injuredCount)
        {
            // The Incident Management module id is attached to the notification record later on.
            // It is looked up before the incident check, so this query runs even when the method
            // returns early.
            var taltetorRepo = new TaltetorRepo(connectionString);
            var mimetoModuleId = taltetorRepo.GetMimetoModuleIdByModuleName("Incident Management");

            // Maps a user id to the rendered email content that the email sender returns. It is
            // filled only when the email was sent and that content is not blank.
            Dictionary<int, string> userTemplateContent = new Dictionary<int, string>();
            // Convert.ToInt32 throws FormatException for non-numeric text and gives 0 for null, so
            // a malformed event payload stops here before anything is sent.
            int orgId = Convert.ToInt32(orgIdString);
            int userIdInt = Convert.ToInt32(userId);
            int incidentId = Convert.ToInt32(incidentIdString);
            // The template path comes from GetOrgSpecificTemplatePath, given the org id and the
            // configured FIR-released template setting.
            string templatePath = GetOrgSpecificTemplatePath(orgId, ConfigurationManager.AppSettings["INCIDENT_FIRRELEASED_EMAIL_TEMPLATE"]);
            // Every later step builds its content from these details, so they must be loaded
            // first. ConfigureAwait(false) lets the continuation run without the captured context.
            var incidentNotificationDetails = await new IncidentManagementRepo(_conn)
                .GetIncidentNotificationDetailsAsync(orgId, incidentId)
                .ConfigureAwait(false);

            // A null result ends the method here: no email, WhatsApp or push notification is sent
            // for this event.
            if (incidentNotificationDetails == null)
            {
                _objLogger.Info($"Incident {incidentId} not found or inactive for org {orgId}.");
                return;
            }

            var organisationRepo = new OrganisationRepo(_conn);
            // The preferences are used only by GetIncidentEmailSubjectByKey below, which picks a
            // subject for the incident's status.
            var orgPreferences = await organisationRepo.GetOrganisationPreferences(orgId);
            var org = await organisationRepo.GetOrgById(orgId).ConfigureAwait(false);
            // When the org lookup returns null, the null-conditional passes null settings to
            // GetValueFromAdditionalSettings.
            string emailFooter = GetValueFromAdditionalSettings(org?.AdditionalSettings, "emailFooter");
            // This time zone turns IncidentDateTime and CreatedOn into local date strings for the
            // email and the WhatsApp card.
            var timeZoneByOrgId = organisationRepo.GetTimeZoneByOrgId(orgId);

            _objLogger.Info("Executing email notifications to Incident Approvers about the Pending approval");
            // PortalLink gives a format string for this org; the org id is its argument 0 and the
            // incident id its argument 1. For example, org 7 and incident 42 are passed as 7 and
            // 42.
            string viewLink = string.Format(PortalLink("INCIDENT_MANAGEMENT_INCIDENT_VIEW_LINK", orgId), orgId, incidentId);
            var user = new UsersRepo(_conn).GetUserById(userIdInt);
            // Uses WhatsAppNumber when it is not blank and MobileNumber otherwise, prefixed with
            // CountryCode, with every '+' removed. For example, "+1" and "5550100" give
            // "15550100". If both numbers are blank, CountryCode alone can remain, which still
            // passes the check before the WhatsApp send.
            var whatsAppNumber = !string.IsNullOrWhiteSpace(user.WhatsAppNumber) ? (user.CountryCode + user.WhatsAppNumber).Replace("+", "") : (user.CountryCode + user.MobileNumber).Replace("+", "");
            // Falls back to first and last name; Trim drops the stray space when one part is
            // empty.
            var displayName = !string.IsNullOrWhiteSpace(user.DisplayName) ? user.DisplayName : (user.FirstName + " " + user.LastName).Trim();
            // This anonymous object is the model passed to EmailHelper.SendEmail. A blank
            // description is shown as "NA", and injuredCount is passed through as text.
            var emailArgs = new
            {
                userName = displayName,
                previousApproverName = previousApproverName,
                incidentUid = incidentNotificationDetails.Uid,
                reportedBy = incidentNotificationDetails.ReportedByName,
                dateTime = DateConversionHelper.ConvertDateTimeToLocalString(incidentNotificationDetails.IncidentDateTime, timeZoneByOrgId),
                site = incidentNotificationDetails.SiteName,
                description = !string.IsNullOrWhiteSpace(incidentNotificationDetails.IncidentDescription) ? incidentNotificationDetails.IncidentDescription : "NA",
                countOfInjured = injuredCount,
                viewLink = viewLink,
                emailFooter,
                incidentCategory = incidentNotificationDetails.CategoryName,
                createdDate = DateConversionHelper.ConvertDateTimeToLocalString(incidentNotificationDetails.CreatedOn, timeZoneByOrgId)
            };

            // GetIncidentEmailSubjectByKey chooses the subject from the org preferences and the
            // incident StatusId, with the FIR-released setting as the default. The incident Uid
            // and site name are supplied as values.
            var emailsubject = GetIncidentEmailSubjectByKey(
                orgPreferences,
                incidentNotificationDetails.StatusId,
                    ConfigurationManager.AppSettings["INCIDENT_FIRRELEASED_EMAIL_SUBJECT"],
                incidentNotificationDetails.Uid, incidentNotificationDetails.SiteName);

            // The sender mapping is looked up by org id; an org with no entry passes the value
            // type's default.
            var response = EmailHelper.SendEmail(templatePath, emailsubject, emailArgs, user.Email, "", null, null, null, organisationEmailFromMappings.GetValueOrDefault(orgId));
            // Only a non-null response with isSent set is recorded. A failed email leaves no
            // record but does not stop the WhatsApp and push steps.
            if (response != null && response.isSent)
            {
                if (!string.IsNullOrWhiteSpace(response.TemplateContent))
                {
                    // The content is keyed by user id so the record keeps what this user was
                    // actually sent.
                    userTemplateContent[user.Id.Value] = response.TemplateContent;
                }
                // Writes one Email-type record for this single user, passing the user id both in
                // the recipient list and as the lone id argument after the notification type.
                AddUserModuleNotificationHelper.AddUserModuleNotification(
                    Convert.ToInt32(orgId),
                    incidentId,
                    new List<int> { user.Id.Value },
                    userTemplateContent,
                    mimetoModuleId,
                    UserModuleNotificationType.Email,
                    user.Id.Value,
                    connectionString,
                    viewLink);
            }
            _objLogger.Info("Executing whatsapp notifications to Incident Approvers about the Pending approval");
            // WhatsApp is attempted whatever the email outcome was, and only when a number was
            // built above.
            if (!string.IsNullOrWhiteSpace(whatsAppNumber))
            {
                // The card data repeats the email fields except category and created date.
                var dynamicCardData = new
                {
                    userName = displayName,
                    previousApproverName = previousApproverName,
                    incidentUid = incidentNotificationDetails.Uid,
                    reportedBy = incidentNotificationDetails.ReportedByName,
                    dateTime = DateConversionHelper.ConvertDateTimeToLocalString(incidentNotificationDetails.IncidentDateTime, timeZoneByOrgId),
                    site = incidentNotificationDetails.SiteName,
                    description = !string.IsNullOrWhiteSpace(incidentNotificationDetails.IncidentDescription) ? incidentNotificationDetails.IncidentDescription : "NA",
                    countOfInjured = injuredCount,
                    viewLink = viewLink,
                    emailFooter,
                };
                _objLogger.Debug("Sending WhatsApp for Incident Approval to User: " + user.Id.ToString());
                // The WhatsApp template is named by the enum member's own name, obtained through
                // ToString.
                WhatsappHelper.SendWhatsAppMessage(WhatsAppEvents.telmevo_incident_fir_release_v2.ToString(), dynamicCardData, whatsAppNumber, null);
            }
            // One notification object and one properties object are built once and shared by every
            // device in the loop below.
            var notificationObject = new NotificationDBO();

            var pushTitle = ConfigurationManager.AppSettings["INCIDENT_FIRRELEASED_PUSH_NOTIFICATION_TEMPLATE_SUBJECT"];

            var pushBody = ConfigurationManager.AppSettings["INCIDENT_FIRRELEASED_PUSH_NOTIFICATION_TEMPLATE_BODY"];
            var userDevicesRepo = new UserDeviceRepo(connectionString);
            LogInfo("# Preparing notification body #", callerName: "SendIncidentFIRReleasedNotificationAsync");
            // The configured body receives the incident Uid as {0}. If the setting is missing,
            // string.Format throws ArgumentNullException before any push is sent.
            pushBody = string.Format(pushBody, incidentNotificationDetails.Uid);
            notificationObject.Description = pushBody;
            notificationObject.LinkUrl = viewLink;
            // Marks the push as an INCIDENT_STATUS_UPDATE and carries the org, incident and site.
            // TitleOverride holds the configured title.
            var notificationSlice = new PushNotificationProperties()
            {
                NotificationType = NotificationType.INCIDENT_STATUS_UPDATE,
                OrganisationId = orgId,
                IncidentId = incidentId,
                SiteName = incidentNotificationDetails.SiteName,
                TitleOverride = pushTitle,
            };

            // Device targeting depends on the event name as well as the user; the list may contain
            // null entries, which the loop logs and skips.
            var targetedUserDevices = GetTargetedUserDevices(eventName, orgId, userIdInt);

            foreach (var userDevice in targetedUserDevices)
            {
                LogInfo("# Checking for device existence #", callerName: "SendIncidentFIRReleasedNotificationAsync");
                if (userDevice != null)
                {
                    LogInfo("# User device exists #", callerName: "SendIncidentFIRReleasedNotificationAsync");
                    _objLogger.Debug("Sending Incident FIR Released Notification for Incident Id:" + incidentId.ToString());
                    // The boolean result is only logged; a failed push is neither retried nor
                    // allowed to stop the other devices.
                    var successStatus = AwsHelper.SendAppNotification(userDevice, notificationObject, org?.OrganisationName, connectionString, notificationSlice);
                    if (!successStatus)
                    {
                        LogInfo("# Push notification did not send #", callerName: "SendIncidentFIRReleasedNotificationAsync");
                    }
                    else
                    {
                        LogInfo("# Push notification sent #", callerName: "SendIncidentFIRReleasedNotificationAsync");
                    }
                }
                else
                {
                    LogInfo("# No device exists #", callerName: "SendIncidentFIRReleasedNotificationAsync");
                }
            }
        }


        /// <summary>
        /// To send notification to investigation owner with the Incident Id and Incident Site when the investigation is started
        /// </summary>
        public async Task SendIncidentInvestigationInProgressNotificationAsync(string eventName, string userIds, string incidentIdString, string orgIdString, string injuredCount, string previousApproverName)
        {
            // The module id is resolved up front even if no email ends up being sent.
            var taltetorRepo = new TaltetorRepo(connectionString);
            var mimetoModuleId = taltetorRepo.GetMimetoModuleIdByModuleName("Incident Management");
            Dictionary<int, string> userTemplateContent = new Dictionary<int, string>();
            // Holds the ids of users whose email was sent, so that a single notification record
            // can cover all of them after the loop.
            List<int> emailUserIds = new List<int>();
            // userIds arrives as a JSON array of ids, for example "[12,15]", or as the one id the API
            // publishes (UserId, "12"), and is parsed into nullable ints.
            var approverIds = JsonConvert.DeserializeObject<List<int?>>(userIds.StartsWith("[") ? userIds : "[" + userIds + "]");
            // The org id must be parsed before the approver ids are narrowed for that org.
            int orgId = Convert.ToInt32(orgIdString);
            // approverIds is replaced by the result for this org. That result drives both the user
            // lookup and the push loop at the end.
            approverIds = GetActiveUserIdsForOrganisation(approverIds, orgId);
            // The users are loaded before the incident check, so this query runs even when the
            // incident is not found.
            var users = new UsersRepo(_conn).GetUserDetailsByIds(approverIds);
            int incidentId = Convert.ToInt32(incidentIdString);
            var incidentNotificationDetails = await new IncidentManagementRepo(_conn)
                .GetIncidentNotificationDetailsAsync(orgId, incidentId)
                .ConfigureAwait(false);

            if (incidentNotificationDetails == null)
            {
                _objLogger.Info($"Incident {incidentId} not found or inactive for org {orgId}.");
                return;
            }

            var organisationRepo = new OrganisationRepo(_conn);
            var org = await organisationRepo.GetOrgById(orgId).ConfigureAwait(false);
            string emailFooter = GetValueFromAdditionalSettings(org?.AdditionalSettings, "emailFooter");
            var timeZoneByOrgId = organisationRepo.GetTimeZoneByOrgId(orgId);

            _objLogger.Info("Executing email notifications to Incident Approvers about the Pending approval");
            // The investigation link takes the InvestigationId from the details as argument 1, not
            // the incident id.
            string viewLink = string.Format(PortalLink("INCIDENT_MANAGEMENT_INVESTIGATION_VIEW_LINK", orgId), orgId, incidentNotificationDetails.InvestigationId);
            // Each user gets an email and then, independently, a WhatsApp message; a failure on
            // one does not skip the other.
            foreach (var user in users)
            {
                var whatsAppNumber = !string.IsNullOrWhiteSpace(user.WhatsAppNumber) ? (user.CountryCode + user.WhatsAppNumber).Replace("+", "") : (user.CountryCode + user.MobileNumber).Replace("+", "");
                var displayName = !string.IsNullOrWhiteSpace(user.DisplayName) ? user.DisplayName : (user.FirstName + " " + user.LastName).Trim();
                // A blank previous approver, category or treatment is shown as "NA". The injured
                // count appears here as bodyInvolved, but in the WhatsApp card as countOfInjured.
                var emailArgs = new
                {
                    userName = displayName,
                    previousApprover = string.IsNullOrWhiteSpace(previousApproverName) ? "NA" : previousApproverName,
                    incidentUid = incidentNotificationDetails.Uid,
                    reportedBy = incidentNotificationDetails.ReportedByName,
                    dateTime = IncidentReporter.API.Helpers.DateConversionHelper.ConvertDateTimeToLocalString(incidentNotificationDetails.IncidentDateTime, timeZoneByOrgId),
                    site = incidentNotificationDetails.SiteName,
                    description = !string.IsNullOrWhiteSpace(incidentNotificationDetails.IncidentDescription) ? incidentNotificationDetails.IncidentDescription : "NA",
                    bodyInvolved = injuredCount,
                    incidentCategory = string.IsNullOrWhiteSpace(incidentNotificationDetails.CategoryName) ? "NA" : incidentNotificationDetails.CategoryName,
                    treatmentOfInjury = string.IsNullOrWhiteSpace(incidentNotificationDetails.TreatmentOfInjury) ? "NA" : incidentNotificationDetails.TreatmentOfInjury,
                    viewLink = viewLink,
                    emailFooter,
                };

                // This subject is a plain format of the configured setting with the Uid only.
                // Unlike the other two flows, it does not consult organisation preferences.
                var emailsubject = string.Format(ConfigurationManager.AppSettings["INCIDENT_INVESTIGATION_INPROGRESS_EMAIL_SUBJECT"],
                    incidentNotificationDetails.Uid);

                // The template setting is passed as it stands, without GetOrgSpecificTemplatePath.
                var response = EmailHelper.SendEmail(ConfigurationManager.AppSettings["INCIDENT_INVESTIGATION_INPROGRESS_EMAIL_TEMPLATE"], emailsubject, emailArgs, user.Email, "", null, null, null, organisationEmailFromMappings.GetValueOrDefault(orgId));
                if (response != null && response.isSent)
                {
                    // Only users whose email was sent are collected for the record written after
                    // the loop.
                    emailUserIds.Add(user.Id.Value);
                    if (!string.IsNullOrWhiteSpace(response.TemplateContent))
                    {
                        userTemplateContent[user.Id.Value] = response.TemplateContent;
                    }
                }
                _objLogger.Info("Executing whatsapp notifications to Incident Approvers about the Pending approval");
                if (!string.IsNullOrWhiteSpace(whatsAppNumber))
                {
                    var dynamicCardData = new
                    {
                        userName = displayName,
                        incidentUid = incidentNotificationDetails.Uid,
                        reportedBy = incidentNotificationDetails.ReportedByName,
                        dateTime = IncidentReporter.API.Helpers.DateConversionHelper.ConvertDateTimeToLocalString(incidentNotificationDetails.IncidentDateTime, timeZoneByOrgId),
                        site = incidentNotificationDetails.SiteName,
                        description = !string.IsNullOrWhiteSpace(incidentNotificationDetails.IncidentDescription) ? incidentNotificationDetails.IncidentDescription : "NA",
                        countOfInjured = injuredCount,
                        viewLink = viewLink,
                        emailFooter,
                    };
                    _objLogger.Debug("Sending WhatsApp for Incident Approval to User: " + user.Id.ToString());
                    // The card uses the investigation WhatsApp template, named by its enum member.
                    WhatsappHelper.SendWhatsAppMessage(WhatsAppEvents.telmevo_incident_investigation_v2.ToString(), dynamicCardData, whatsAppNumber, null);
                }
            }
            // When no email was sent, no record is written. Otherwise FirstOrDefault supplies the
            // first sent user's id as the lone id argument.
            if (emailUserIds.Any())
            {
                AddUserModuleNotificationHelper.AddUserModuleNotification(
                    Convert.ToInt32(orgId),
                    incidentId,
                    emailUserIds,
                    userTemplateContent,
                    mimetoModuleId,
                    UserModuleNotificationType.Email,
                    emailUserIds.FirstOrDefault(),
                    connectionString,
                    viewLink);
            }

            var notificationObject = new NotificationDBO();

            var pushTitle = ConfigurationManager.AppSettings["INCIDENT_INVESTIGATION_INPROGRESS_PUSH_NOTIFICATION_TEMPLATE_SUBJECT"];

            var pushBody = ConfigurationManager.AppSettings["INCIDENT_INVESTIGATION_INPROGRESS_PUSH_NOTIFICATION_TEMPLATE_BODY"];
            var userDevicesRepo = new UserDeviceRepo(connectionString);
            LogInfo("# Preparing notification body #", callerName: "SendIncidentInvestigationInProgressNotificationAsync");
            // The configured push body receives the incident Uid as {0}; a missing setting makes
            // string.Format throw here.
            pushBody = string.Format(pushBody, incidentNotificationDetails.Uid);
            notificationObject.Description = pushBody;
            notificationObject.LinkUrl = viewLink;
            // The INVESTIGATION_IN_PROGRESS type carries the InvestigationId in addition to the
            // incident, so the push can refer to the investigation.
            var notificationSlice = new PushNotificationProperties()
            {
                NotificationType = NotificationType.INVESTIGATION_IN_PROGRESS,
                OrganisationId = orgId,
                IncidentId = incidentId,
                InvestigationId = incidentNotificationDetails.InvestigationId,
                SiteName = incidentNotificationDetails.SiteName,
                TitleOverride = pushTitle,
            };
            // The push loop runs over the narrowed id list rather than the loaded users, so device
            // lookup happens for each id even if its user details were not returned.
            foreach (var approverId in approverIds)
            {
                var targetedUserDevices = GetTargetedUserDevices(eventName, orgId, approverId.Value);
                foreach (var userDevice in targetedUserDevices)
                {
                    LogInfo("# Checking for device existence #", callerName: "SendIncidentInvestigationInProgressNotificationAsync");
                    if (userDevice != null)
                    {
                        LogInfo("# User device exists #", callerName: "SendIncidentInvestigationInProgressNotificationAsync");
                        _objLogger.Debug("Sending Investigation In Progress Notification for Investigation Id:" + incidentNotificationDetails.InvestigationId.ToString());
                        var successStatus = AwsHelper.SendAppNotification(userDevice, notificationObject, org?.OrganisationName, connectionString, notificationSlice);
                        if (!successStatus)
                        {
                            LogInfo("# Push notification did not send #", callerName: "SendIncidentInvestigationInProgressNotificationAsync");
                        }
                        else
                        {
                            LogInfo("# Push notification sent #", callerName: "SendIncidentInvestigationInProgressNotificationAsync");
                        }
                    }
                    else
                    {
                        LogInfo("# No device exists #", callerName: "SendIncidentInvestigationInProgressNotificationAsync");
                    }
                }
            }
        }

        /// <summary>
        /// Sends incident reverted notification to the user
        /// </summary>
        public async Task SendIncidentRevertedNotificationAsync(string eventName, string userId, string incidentIdString, string orgIdString, string revertComments)
        {
            // All three ids are parsed up front; non-numeric text throws before any lookup.
            int orgId = Convert.ToInt32(orgIdString);
            int userIdInt = Convert.ToInt32(userId);
            int incidentId = Convert.ToInt32(incidentIdString);

            var details = await new IncidentManagementRepo(_conn)
                .GetIncidentNotificationDetailsAsync(orgId, incidentId)
                .ConfigureAwait(false);

            // A missing incident ends the method with a log line and sends nothing.
            if (details == null)
            {
                _objLogger.Info($"Incident {incidentId} not found or inactive for org {orgId}.");
                return;
            }

            var organisationRepo = new OrganisationRepo(_conn);
            var organisation = await organisationRepo.GetOrgById(orgId).ConfigureAwait(false);
            // These preferences are used only for the subject chosen through
            // BuildIncidentsRevertedEmailSubject.
            var organisationPreferences = await organisationRepo.GetOrganisationPreferences(orgId);
            string emailFooter = GetValueFromAdditionalSettings(organisation?.AdditionalSettings, "emailFooter");
            var timeZoneByOrgId = organisationRepo.GetTimeZoneByOrgId(orgId);

            // The user may be null here; the validation call that follows handles that case.
            var user = new UsersRepo(_conn).GetUserById(userIdInt);

            // Returns when the user is null, has a blank email or has no Id. Unlike the FIR flow,
            // the push notification is then skipped as well, because it comes later in this
            // method.
            if (!TryGetValidUsersForEmail(user, userIdInt, incidentId, orgId,
                    out int userDbId, out string displayName))
            {
                return;
            }

            // The view link format is read straight from app settings, not through PortalLink; the
            // org id and incident id are arguments 0 and 1.
            string viewLink = string.Format(ConfigurationManager.AppSettings["INCIDENT_MANAGEMENT_INCIDENT_VIEW_LINK"], orgId, incidentId);

            // The helper applies the "NA" fallbacks and passes revertComments to the model
            // unchanged.
            var emailArgs = BuildIncidentRevertedEmailArgs(
             displayName,
             details,
             timeZoneByOrgId,
             viewLink,
             emailFooter,
             revertComments);

            var emailSubject = BuildIncidentsRevertedEmailSubject(
                details.Uid,
                     details.SiteName,
                    details.StatusId,
                organisationPreferences);

            // The template goes through GetOrgSpecificTemplatePath; the sender comes from the
            // org's mapping, or the value type's default when the org has none.
            var response = EmailHelper.SendEmail(
                GetOrgSpecificTemplatePath(orgId, ConfigurationManager.AppSettings["INCIDENT_REVERTED_EMAIL_TEMPLATE"]),
                emailSubject,
                emailArgs,
                user.Email,
                string.Empty, null, null, null,
                organisationEmailFromMappings.GetValueOrDefault(orgId));



            // Called whatever the send result was, because the helper itself returns early unless
            // the response reports a sent email.
            AddIncidentRevertedEmailLog(orgId, incidentId, userDbId, response, viewLink);


            // -------- PUSH NOTIFICATION --------
            var notificationObject = new NotificationDBO();
            var pushTitle = ConfigurationManager.AppSettings["INCIDENT_REVERTED_PUSH_NOTIFICATION_TEMPLATE_SUBJECT"];
            var pushBody = ConfigurationManager.AppSettings["INCIDENT_REVERTED_PUSH_NOTIFICATION_TEMPLATE_BODY"];

            var userDevicesRepo = new UserDeviceRepo(connectionString);
            LogInfo("# Preparing notification body #", callerName: "SendIncidentRevertedNotificationAsync");

            // The configured body receives the Uid as {0}; a missing setting throws here, after
            // the email has already gone.
            pushBody = string.Format(pushBody, details.Uid);
            notificationObject.Description = pushBody;
            notificationObject.LinkUrl = viewLink;

            // The push is typed INCIDENT_STATUS_UPDATE, the same type the FIR-released push uses.
            var notificationSlice = new PushNotificationProperties()
            {
                NotificationType = NotificationType.INCIDENT_STATUS_UPDATE,
                OrganisationId = orgId,
                IncidentId = incidentId,
                SiteName = details.SiteName,
                TitleOverride = pushTitle
            };

            // Devices are looked up with the parsed argument id, while the email record uses the
            // validated database id.
            var targetedUserDevices = GetTargetedUserDevices(eventName, orgId, userIdInt);

            foreach (var userDevice in targetedUserDevices)
            {
                LogInfo("# Checking for device existence #", callerName: "SendIncidentRevertedNotificationAsync");

                if (userDevice != null)
                {
                    LogInfo("# User device exists #", callerName: "SendIncidentRevertedNotificationAsync");
                    _objLogger.Debug("Sending Incident Reverted Notification for Incident Id:" + incidentId.ToString());

                    var successStatus = AwsHelper.SendAppNotification(
                        userDevice,
                        notificationObject,
                        organisation?.OrganisationName,
                        connectionString,
                        notificationSlice);

                    if (!successStatus)
                    {
                        LogInfo("# Push notification did not send #", callerName: "SendIncidentRevertedNotificationAsync");
                    }
                    else
                    {
                        LogInfo("# Push notification sent #", callerName: "SendIncidentRevertedNotificationAsync");
                    }
                }
                else
                {
                    LogInfo("# No device exists #", callerName: "SendIncidentRevertedNotificationAsync");
                }
            }
        }
        /// <summary>
        /// Validates user for email sending.
        /// Returns false if user is invalid or has no email.
        /// Populates userDbId and displayName if valid.
        /// </summary>
        private bool TryGetValidUsersForEmail(
            UserDBO user,
            int userId,
            int incidentId,
            int orgId,
            out int userDbId,
            out string displayName)
        {
            // Out parameters must be assigned on every path, so a failed check returns 0 and an
            // empty name.
            userDbId = 0;
            displayName = string.Empty;

            // A missing user and a blank email are rejected by one check and logged the same way.
            if (user == null || string.IsNullOrWhiteSpace(user.Email))
            {
                _objLogger.Info($"User {userId} invalid for incident {incidentId}, org {orgId}.");
                return false;
            }

            // A user without an Id cannot be keyed in the notification record, so it is rejected
            // too.
            if (!user.Id.HasValue)
            {
                _objLogger.Info($"User.Id null for user {userId}, incident {incidentId}.");
                return false;
            }

            userDbId = user.Id.Value;
            // Uses the same display-name fallback as the other two flows: DisplayName, else
            // trimmed first and last name.
            displayName = !string.IsNullOrWhiteSpace(user.DisplayName)
                ? user.DisplayName
                : (user.FirstName + " " + user.LastName).Trim();

            return true;
        }
        /// <summary>
        /// Builds the email model for Incident Reverted notification.
        /// </summary>
        private object BuildIncidentRevertedEmailArgs(
            string displayName,
            IncidentNotificationDetailsDTO details,
            string timeZoneByOrgId,
            string viewLink,
            string emailFooter,
            string revertComments)
        {
            // Reported-by, category, site and description fall back to "NA" when blank. Uid, the
            // local date string, link, footer and comments are passed as they are; the shorthand
            // members take their names from the parameters.
            return new
            {
                userName = displayName,
                incidentUid = details.Uid,
                reportedBy = string.IsNullOrWhiteSpace(details.ReportedByName) ? "NA" : details.ReportedByName,
                incidentCategory = string.IsNullOrWhiteSpace(details.CategoryName) ? "NA" : details.CategoryName,
                dateTime = DateConversionHelper.ConvertDateTimeToLocalString(details.IncidentDateTime, timeZoneByOrgId),
                site = string.IsNullOrWhiteSpace(details.SiteName) ? "NA" : details.SiteName,
                description = string.IsNullOrWhiteSpace(details.IncidentDescription) ? "NA" : details.IncidentDescription,
                viewLink,
                emailFooter,
                revertComments
            };
        }

        /// <summary>
        /// Builds the email subject for Incident Reverted notification.
        /// Uses status key from organisation preferences if configured,
        /// otherwise falls back to default app setting.
        /// </summary>
        public static string BuildIncidentsRevertedEmailSubject(
            string uid,
            string siteName,
            int statusId,
            OrganisationPreferences preferences)
        {
            // The configured reverted subject is used only as the fallback when the preferences
            // give no subject for the status.
            var defaultEmailSubject = ConfigurationManager.AppSettings["INCIDENT_REVERTED_EMAIL_SUBJECT"];

            // Argument order differs from this method's signature: preferences and status come
            // first, then the default, uid and site name.
            return GetIncidentEmailSubjectByKey(
                preferences,
                statusId,
                defaultEmailSubject,
                uid,
                siteName);
        }

        /// <summary>
        /// Adds a User Module Notification log if email was successfully sent.
        /// </summary>
        public static void AddIncidentRevertedEmailLog(
            int orgId,
            int incidentId,
            int userDbId,
            ResponseDBO response,
            string viewLink)
        {
            // A null or unsent response writes nothing, so only delivered emails are recorded.
            if (response == null || !response.isSent)
            {
                return;
            }

            // Unlike the other two flows, the module id is looked up only after a successful send.
            var taltetorRepo = new TaltetorRepo(connectionString);
            var mimetoModuleId = taltetorRepo.GetMimetoModuleIdByModuleName("Incident Management");

            var userTemplateContent = new Dictionary<int, string>();

            // Blank content is left out, so the dictionary can be empty while the record is still
            // written.
            if (!string.IsNullOrWhiteSpace(response.TemplateContent))
            {
                userTemplateContent[userDbId] = response.TemplateContent;
            }

            // Writes one Email-type record with the validated database id as both the single
            // recipient and the lone id argument, plus the view link.
            AddUserModuleNotificationHelper.AddUserModuleNotification(
                orgId,
                incidentId,
                new List<int> { userDbId },
                userTemplateContent,
                mimetoModuleId,
                UserModuleNotificationType.Email,
                userDbId,
                connectionString,
                viewLink);
        }

        #endregion Incident Management Notifications
    }
}

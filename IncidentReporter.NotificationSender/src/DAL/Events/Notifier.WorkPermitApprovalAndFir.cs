/*
 * Sends work-permit and incident notifications to users, by email and WhatsApp and, in three of
 * the four methods, by app push. Each public method parses its string inputs, loads recipients and
 * organisation settings through repositories, builds one template data object per recipient, and
 * records sent email content per user through AddUserModuleNotificationHelper. The push step
 * formats a body from app settings once and sends it to every device GetTargetedUserDevices
 * returns for each recipient. The methods share the class fields connectionString, _conn,
 * organisationEmailFromMappings and _objLogger, and they rely on ConfigurationManager.AppSettings
 * keys whose subject and body strings must hold exactly the placeholders the code fills. A failed
 * email, WhatsApp or push send is not retried; only the push result is logged.
 */
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.NotificationSender.Helpers;
using IncidentReporter.NotificationSender.Models;
using NLog;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Threading.Tasks;
using IncidentReporter.API.Helpers;
using MySql.Data.MySqlClient;
using NsqSharp;
using Topshelf;
using Newtonsoft.Json;
using RestSharp;
using System.Linq;
using System.Web;

namespace IncidentReporter.NotificationSender.DAL.Events
{
    public partial class Notifier : PelrivoHelper
    {
        /// <summary>
        /// Tells one work permit's creator that an approver changed its status, by email, WhatsApp,
        /// a stored notification record and push to the creator's devices, in that order; the push
        /// step runs even when the email was not sent.
        /// </summary>
        public void SendWorkPermitApprovedInformToCreatorNotification(string eventName, string creatorId, string approverName, string workPermitId,
            string workPermitUid, string siteName, string organisationName, string approvedOn, long orgId, string statusPastTenseName)
        {

            _objLogger.Info("Executing email notifications to WorkPermit Creator about the approval by an Approver");

            // creatorId and workPermitId arrive as strings; Convert.ToInt32 throws on non-numeric
            // text and turns a null string into 0, so a null id looks up user 0.
            var userId = Convert.ToInt32(creatorId);
            var wpId = Convert.ToInt32(workPermitId);
            var moduleName = "Work Permit";
            var mimetoRepo = new TaltetorRepo(connectionString);
            // The module id is looked up by the fixed name "Work Permit" and is passed on only to
            // the stored notification record.
            var mimetoModuleId = mimetoRepo.GetMimetoModuleIdByModuleName(moduleName);
            var userTemplateContent = new Dictionary<int, string>();

            UsersRepo usersRepo = new UsersRepo(connectionString);
            UserDBO user = usersRepo.GetUserById(userId);
            OrganisationRepo organisationRepo = new OrganisationRepo(_conn);
            // This method is synchronous, so it blocks on the async organisation lookup; org may
            // be null, and then a null settings value is passed when reading the footer.
            var org = organisationRepo.GetOrgById((int)orgId).GetAwaiter().GetResult();
            string footer = GetValueFromAdditionalSettings(org?.AdditionalSettings, "emailFooter");

            // PortalLink returns a format string for this organisation, filled here with orgId as
            // {0} and the permit id as {1}.
            string link = string.Format(PortalLink("WORK_PERMIT_VIEW_LINK", orgId), orgId, workPermitId);

            string displayName = "User";
            // The name falls back from DisplayName to the trimmed first and last names, then to
            // "User"; with FirstName "Ana" and a null LastName the result is "Ana".
            if (!string.IsNullOrWhiteSpace(user.DisplayName))
                displayName = user.DisplayName;
            else if (!string.IsNullOrWhiteSpace(user.FirstName) || !string.IsNullOrWhiteSpace(user.LastName))
                displayName = (user.FirstName + " " + user.LastName).Trim();
            // The anonymous object's property names are the values the email template reads, so
            // renaming one changes what the template can fill.
            object data = new { Name = displayName, ApproverName = approverName, ApproverStatus = statusPastTenseName, Uid = workPermitUid, SiteName = siteName, OrganisationName = organisationName, ApprovedOn = approvedOn, Link = link, FooterNote = footer };

            _objLogger.Info("Sending WorkPermit Approver Clarification email to WorkPermit Creator: " + user.Email);

            string template = ConfigurationManager.AppSettings["WORK_PERMIT_APPROVED_INFORM_TO_CREATOR_EMAIL_TEMPLATE"];
            string subjectConfig = ConfigurationManager.AppSettings["WORK_PERMIT_APPROVED_INFORM_TO_CREATOR_EMAIL_SUBJECT"];
            // With approverName "QA Lead" and statusPastTenseName "approved" the subject reads "QA
            // Lead has approved your Work Permit".
            var emailSubject = $"{approverName} has {statusPastTenseName} your Work Permit";
            
            // The sender comes from organisationEmailFromMappings for this organisation; when the
            // organisation has no entry, GetValueOrDefault passes the default value instead.
            var emailResponse = EmailHelper.SendEmail(template, emailSubject, data, user.Email, "", null, null, null, organisationEmailFromMappings.GetValueOrDefault((int)orgId));

            // Rendered content is kept only when the send succeeded and returned non-blank
            // content, so the dictionary may stay empty.
            if (emailResponse != null && emailResponse.isSent && !string.IsNullOrWhiteSpace(emailResponse.TemplateContent))
                userTemplateContent[user.Id.Value] = emailResponse.TemplateContent;

            _objLogger.Info("Executing whatsapp notifications to WorkPermit Creator about the approval by an Approver");
            // The WhatsApp number wins over the mobile number and is prefixed with the country
            // code, with every "+" removed; "+91" and "98765" give "9198765". A country code on
            // its own is still non-blank and passes the check below.
            string phoneNumber = !string.IsNullOrWhiteSpace(user.WhatsAppNumber) ? (user.CountryCode + user.WhatsAppNumber).Replace("+", "") : (user.CountryCode + user.MobileNumber).Replace("+", "");
            if (!String.IsNullOrWhiteSpace(phoneNumber))
            {
                
                // The WhatsApp payload carries the same fields as the email data so the message
                // template can fill the same values.
                var waData = new { Name = displayName, ApproverName = approverName, ApproverStatus = statusPastTenseName, Uid = workPermitUid, SiteName = siteName, OrganisationName = organisationName, ApprovedOn = approvedOn, Link = link, FooterNote = footer };
                var waEvent = WhatsAppEvents.telmevo_work_permit_approved_inform_to_v2.ToString();
                _objLogger.Debug("Sending WhatsApp for WorkPermit to user: " + user.Id.ToString());
                WhatsappHelper.SendWhatsAppMessage(waEvent, waData, phoneNumber);
            }


            // The record is written whether or not the email went out; the creator's id fills both
            // the recipient list and the last user argument, and the empty content dictionary is
            // passed as is.
            AddUserModuleNotificationHelper.AddUserModuleNotification(Convert.ToInt32(orgId), wpId, new List<int> { user.Id.Value }, userTemplateContent, mimetoModuleId, UserModuleNotificationType.Email, user.Id.Value, connectionString, link);

            var notificationDbo = new NotificationDBO();

            string notificationSubject = ConfigurationManager.AppSettings["WORK_PERMIT_APPROVED_INFORM_PUSH_NOTIFICATION_TEMPLATE_SUBJECT"];
            string notificationBody = ConfigurationManager.AppSettings["WORK_PERMIT_APPROVED_INFORM_PUSH_NOTIFICATION_TEMPLATE_BODY"];

            var userDevicesRepo = new UserDeviceRepo(connectionString);
            LogInfo("# Preparing notification body #", null, nameof(SendWorkPermitApprovedInformToCreatorNotification));
            // The configured body must use only {0} (approver name) and {1} (permit uid); a higher
            // placeholder makes string.Format throw before any push is sent.
            notificationBody = string.Format(notificationBody, approverName, workPermitUid);
            notificationDbo.Description = notificationBody;
            notificationDbo.LinkUrl = link;

            // One properties object is built once and shared by every device send below.
            var targetedParameters = new PushNotificationProperties()
            {
                NotificationType = NotificationType.WORK_PERMIT_STATUS_UPDATE,
                OrganisationId = Convert.ToInt32(orgId),
                WorkPermitId = wpId,
                SiteName = siteName,
                TitleOverride = notificationSubject
            };
            // Devices are fetched for this event name, organisation and user; null entries in the
            // result are logged and skipped rather than sent.
            var userDevices = GetTargetedUserDevices(eventName, (int)orgId, userId);
            foreach (var d in userDevices)
            {
                LogInfo("# Checking for device existence #", null, nameof(SendWorkPermitApprovedInformToCreatorNotification));

                if (d != null)
                {
                    LogInfo("# User device exists #", null, nameof(SendWorkPermitApprovedInformToCreatorNotification));
                    _objLogger.Debug("Sending Approved Notification for Work Permit Id:" + wpId.ToString());
                    // A failed push is only logged, and the loop goes on to the next device.
                    if (!AwsHelper.SendAppNotification(d, notificationDbo, organisationName, connectionString, targetedParameters))
                        LogInfo("# Push notification did not send #", null, nameof(SendWorkPermitApprovedInformToCreatorNotification));
                    else
                        LogInfo("# Push notification sent #", null, nameof(SendWorkPermitApprovedInformToCreatorNotification));
                }
                else
                    LogInfo("# No device exists #", null, nameof(SendWorkPermitApprovedInformToCreatorNotification));
            }

        }
        /// <summary>
        /// Asks every active listed user to act on a work permit's next status, by email and
        /// WhatsApp per user, one stored record for all successful emails, then push to each user's
        /// devices.
        /// </summary>
        public void SendWorkPermitApprovalInvitationNotification(string eventName, string userIds, string creatorName, string workPermitId, string workPermitUid, string siteName, string organisationName, long orgId, string nextStatusName)
		{
            var userRepo = new UsersRepo(connectionString);
            var userDevicesRepo = new UserDeviceRepo(connectionString);
            // userIds is a JSON array text such as "[12, 15]"; entries are nullable, and the list
            // is then narrowed to the ids GetActiveUserIdsForOrganisation returns for this
            // organisation.
            var userIdsList = JsonConvert.DeserializeObject<List<int?>>(userIds);
            userIdsList = GetActiveUserIdsForOrganisation(userIdsList, (int)orgId);
            // Email and WhatsApp go to the users found here, while the push loop below walks the
            // id list, so a push can reach an id whose details were not returned.
            var targetedUsers = userRepo.GetUserDetailsByIds(userIdsList);
            var moduleName = "Work Permit";
            var mimetoRepo = new TaltetorRepo(connectionString);
            var mimetoModuleId = mimetoRepo.GetMimetoModuleIdByModuleName(moduleName);
            var userTemplateContent = new Dictionary<int, string>();
            var emailUserIds = new List<int>();
            var wpId = Convert.ToInt32(workPermitId);

            _objLogger.Info("Executing email notifications to WorkPermit Approvers about the Pending approval");

            string link = string.Format(PortalLink("WORK_PERMIT_VIEW_LINK", orgId), orgId, workPermitId);

            OrganisationRepo organisationRepo = new OrganisationRepo(_conn);
            var org = organisationRepo.GetOrgById((int)orgId).GetAwaiter().GetResult();
            string footer = GetValueFromAdditionalSettings(org?.AdditionalSettings, "emailFooter");
            // Each user gets their own data object and subject, while link and footer are computed
            // once before the loop.
            foreach (var user in targetedUsers)
            {
                string phoneNumber = !string.IsNullOrWhiteSpace(user.WhatsAppNumber) ? (user.CountryCode + user.WhatsAppNumber).Replace("+", "") : (user.CountryCode + user.MobileNumber).Replace("+", "");
                // Unlike the creator method there is no "User" fallback, so a user with no
                // display, first or last name gets an empty Name.
                string displayName = !string.IsNullOrWhiteSpace(user.DisplayName) ? user.DisplayName : (user.FirstName + " " + user.LastName).Trim();
                object data = new { Name = displayName, NextStatus = nextStatusName, Uid = workPermitUid, SiteName = siteName, OrganisationName = organisationName, RaisedBy = creatorName, Link = link, FooterNote = footer };
                // With nextStatusName "approval" the subject reads "A Work Permit is awaiting your
                // approval".
                var subject = $"A Work Permit is awaiting your {nextStatusName}";
                var emailResponse = EmailHelper.SendEmail(ConfigurationManager.AppSettings["WORK_PERMIT_APPROVAL_INVITATION_EMAIL_TEMPLATE"], subject, data, user.Email, "", null, null, null, organisationEmailFromMappings.GetValueOrDefault((int)orgId));

                // Only users whose email was sent are counted, so a failed send leaves the user
                // out of the stored record while WhatsApp below is still tried.
                if (emailResponse != null && emailResponse.isSent)
                {
                    emailUserIds.Add(user.Id.Value);

                    if (!string.IsNullOrWhiteSpace(emailResponse.TemplateContent))
                        userTemplateContent[user.Id.Value] = emailResponse.TemplateContent;
                }

                _objLogger.Info("Executing whatsapp notifications to WorkPermit Approvers about the Pending approval");
                if (!String.IsNullOrWhiteSpace(phoneNumber))
                {
                    var waData = new { Name = displayName, NextStatus = nextStatusName, Uid = workPermitUid, SiteName = siteName, OrganisationName = organisationName, RaisedBy = creatorName, Link = link, FooterNote = footer };
                    var waEvent = WhatsAppEvents.telmevo_work_permit_approval_invitation_v3.ToString();
                    _objLogger.Debug("Sending WhatsApp for WorkPermit to user: " + user.Id.ToString());
                    WhatsappHelper.SendWhatsAppMessage(waEvent, waData, phoneNumber);
                }
            }

            // No record is written when no email went out; otherwise the first successful
            // recipient fills the last user argument, where the creator method passes the single
            // user's own id.
            if (emailUserIds.Any())
                AddUserModuleNotificationHelper.AddUserModuleNotification(Convert.ToInt32(orgId), Convert.ToInt32(workPermitId), emailUserIds, userTemplateContent, mimetoModuleId, UserModuleNotificationType.Email, emailUserIds.FirstOrDefault(), connectionString, link);

            var notificationDbo = new NotificationDBO();

            string notificationSubject = ConfigurationManager.AppSettings["WORK_PERMIT_APPROVAL_PUSH_NOTIFICATION_TEMPLATE_SUBJECT"];
            string notificationBody = ConfigurationManager.AppSettings["WORK_PERMIT_APPROVAL_PUSH_NOTIFICATION_TEMPLATE_BODY"];

            LogInfo("# Preparing notification body #", null, nameof(SendWorkPermitApprovalInvitationNotification));
            // This body format takes only {0}, the permit uid.
            notificationBody = string.Format(notificationBody, workPermitUid);
            notificationDbo.Description = notificationBody;
            notificationDbo.LinkUrl = link;

            var targetedParameters = new PushNotificationProperties()
            {
                NotificationType = NotificationType.WORK_PERMIT_STATUS_UPDATE,
                OrganisationId = Convert.ToInt32(orgId),
                WorkPermitId = wpId,
                SiteName = siteName,
                TitleOverride = notificationSubject
            };

			// userId.Value relies on the active-id filter leaving no null entries; a null here
			// throws.
			foreach (var userId in userIdsList)
			{
                var userDevices = GetTargetedUserDevices(eventName, (int)orgId, userId.Value);
                foreach (var d in userDevices)
                {
                    LogInfo("# Checking for device existence #", null, nameof(SendWorkPermitApprovalInvitationNotification));

                    if (d != null)
                    {
                        LogInfo("# User device exists #", null, nameof(SendWorkPermitApprovalInvitationNotification));
                        _objLogger.Debug("Sending Approval Invitation Notification for Work Permit Id:" + wpId.ToString());
                        if (!AwsHelper.SendAppNotification(d, notificationDbo, organisationName, connectionString, targetedParameters))
                            LogInfo("# Push notification did not send #", null, nameof(SendWorkPermitApprovalInvitationNotification));
                        else
                            LogInfo("# Push notification sent #", null, nameof(SendWorkPermitApprovalInvitationNotification));
                    }
                    else
                        LogInfo("# No device exists #", null, nameof(SendWorkPermitApprovalInvitationNotification));
                }
            }
        }
        /// <summary>
        /// Tells the listed active users that an incident was raised with a linked health request,
        /// sending email and WhatsApp with patient, location and local incident time, then a push
        /// to each user's devices.
        /// </summary>
        public async Task SendHealthIncidentFIRCreationNotificationAsync(string eventName, string userIds, string incidentIdString, string orgIdString, string healthIdString)
        {
            // Convert.ToInt32 throws on non-numeric strings and maps a null string to 0, so a
            // missing id silently becomes 0.
            var orgId = Convert.ToInt32(orgIdString);
            var incidentId = Convert.ToInt32(incidentIdString);
            var healthId = Convert.ToInt32(healthIdString);
            var moduleName = "Incident Management";
            var mimetoRepo = new TaltetorRepo(connectionString);
            var mimetoModuleId = mimetoRepo.GetMimetoModuleIdByModuleName(moduleName);
            var userTemplateContent = new Dictionary<int, string>();
            var emailUserIds = new List<int>();

            var userIdsList = JsonConvert.DeserializeObject<List<int?>>(userIds);
            userIdsList = GetActiveUserIdsForOrganisation(userIdsList, orgId);

            var userRepo = new UsersRepo(_conn);
            var users = userRepo.GetUserDetailsByIds(userIdsList);
            // The incident details and health request are awaited one after the other; both are
            // dereferenced below without a null check, so a missing record stops the method with
            // an exception before any email.
            var incidentResponse = await new IncidentManagementRepo(_conn).GetIncidentNotificationDetailsAsync(orgId, incidentId).ConfigureAwait(false);
            var healthDetails = await new HealthRepo(_conn).GetHealthRequestById(orgId, healthId).ConfigureAwait(false);

            OrganisationRepo organisationRepo = new OrganisationRepo(_conn);
            var org = await organisationRepo.GetOrgById(orgId).ConfigureAwait(false);
            // The organisation's time zone turns IncidentDateTime into the local time string shown
            // in email and WhatsApp.
            string tzInfo = organisationRepo.GetTimeZoneByOrgId(orgId);
            string footer = GetValueFromAdditionalSettings(org?.AdditionalSettings, "emailFooter");

            _objLogger.Info("Executing email notifications to Supervisor/Site EHS for incident creation for OHC");

            string link = string.Format(PortalLink("INCIDENT_MANAGEMENT_INCIDENT_VIEW_LINK", orgId), orgId, incidentId);
            // The description keeps every line but the last: "Slip\nFloor wet\nNear dock" becomes
            // "Slip\nFloor wet", and a single-line description becomes empty.
            string incidentDescription = string.IsNullOrWhiteSpace(incidentResponse.IncidentDescription) ? "NA" : string.Join("\n", incidentResponse.IncidentDescription.Split('\n').Reverse().Skip(1).Reverse());
            // An empty result after dropping the last line, such as a one-line description, is
            // shown as "NA".
            if (string.IsNullOrWhiteSpace(incidentDescription))
                incidentDescription = "NA";

            foreach (var user in users)
            {
                string phoneNumber = !string.IsNullOrWhiteSpace(user.WhatsAppNumber) ? (user.CountryCode + user.WhatsAppNumber).Replace("+", "") : (user.CountryCode + user.MobileNumber).Replace("+", "");
                string displayName = !string.IsNullOrWhiteSpace(user.DisplayName) ? user.DisplayName : (user.FirstName + " " + user.LastName).Trim();
                // PatientName is read through a cast to HealthExtendedDBO, so the health request
                // object must be of that type; a blank Location is shown as "NA".
                object data = new { Name = displayName, PatientName = ((HealthExtendedDBO)healthDetails).PatientName, IncidentId = incidentResponse.Uid, RaisedBy = incidentResponse.ReportedByName, IncidentTime = DateConversionHelper.ConvertDateTimeToLocalString(incidentResponse.IncidentDateTime, tzInfo), SiteName = incidentResponse.SiteName, IncidentDescription = string.IsNullOrWhiteSpace(incidentDescription) ? "NA" : incidentDescription, Location = string.IsNullOrWhiteSpace(healthDetails.Location) ? "NA" : healthDetails.Location, Link = link, FooterNote = footer };
                // The configured subject takes {0} as the incident uid and {1} as the health
                // request uid.
                var subject = string.Format(ConfigurationManager.AppSettings["HEALTH_INCIDENT_CREATION_EMAIL_SUBJECT"], incidentResponse.Uid, healthDetails.Uid);
                var emailResponse = EmailHelper.SendEmail(ConfigurationManager.AppSettings["HEALTH_INCIDENT_CREATION_EMAIL_TEMPLATE"], subject, data, user.Email, "", null, null, null, organisationEmailFromMappings.GetValueOrDefault(orgId));
                // As in the approval invitation, only successful sends join the stored record's
                // recipient list.
                if (emailResponse != null && emailResponse.isSent)
                {
                    emailUserIds.Add(user.Id.Value);

                    if (!string.IsNullOrWhiteSpace(emailResponse.TemplateContent))
                        userTemplateContent[user.Id.Value] = emailResponse.TemplateContent;
                }

                _objLogger.Info("Executing whatsapp notifications to Supervisor/Site EHS for incident creation for OHC");
                if (!String.IsNullOrWhiteSpace(phoneNumber))
                {
                    var waData = new { Name = displayName, PatientName = ((HealthExtendedDBO)healthDetails).PatientName, IncidentId = incidentResponse.Uid, RaisedBy = incidentResponse.ReportedByName, IncidentTime = DateConversionHelper.ConvertDateTimeToLocalString(incidentResponse.IncidentDateTime, tzInfo), SiteName = incidentResponse.SiteName, IncidentDescription = string.IsNullOrWhiteSpace(incidentDescription) ? "NA" : incidentDescription, Location = string.IsNullOrWhiteSpace(healthDetails.Location) ? "NA" : healthDetails.Location, Link = link, FooterNote = footer };
                    var waEvent = WhatsAppEvents.telmevo_health_incident_creation_notification_v1.ToString();
                    _objLogger.Debug("Sending WhatsApp for Heath incident creation to User: " + user.Id.ToString());
                    WhatsappHelper.SendWhatsAppMessage(waEvent, waData, phoneNumber);
                }
            }

            // The record is tied to the incident id under the "Incident Management" module id, not
            // to the health request.
            if (emailUserIds.Any())
                AddUserModuleNotificationHelper.AddUserModuleNotification(Convert.ToInt32(orgId), incidentId, emailUserIds, userTemplateContent, mimetoModuleId, UserModuleNotificationType.Email, emailUserIds.FirstOrDefault(), connectionString, link);

            var notificationDbo = new NotificationDBO();

            string notificationSubject = ConfigurationManager.AppSettings["HEALTH_INCIDENT_CREATION_PUSH_NOTIFICATION_TEMPLATE_SUBJECT"];
            string notificationBody = ConfigurationManager.AppSettings["HEALTH_INCIDENT_CREATION_PUSH_NOTIFICATION_TEMPLATE_BODY"];

            var userDevicesRepo = new UserDeviceRepo(connectionString);
            LogInfo("# Preparing notification body #", null, nameof(SendHealthIncidentFIRCreationNotificationAsync));
            // The push body takes the same two uids as the email subject, incident first and
            // health request second.
            notificationBody = string.Format(notificationBody, incidentResponse.Uid, healthDetails.Uid);
            notificationDbo.Description = notificationBody;
            notificationDbo.LinkUrl = link;

            // No site name is set here, unlike the work-permit pushes; the notification type marks
            // a new incident.
            var targetedParameters = new PushNotificationProperties()
            {
                NotificationType = NotificationType.NEW_INCIDENT_REPORTED,
                OrganisationId = orgId,
                IncidentId = incidentId,
                TitleOverride = notificationSubject
            };

	        // As in the invitation method, each id must be non-null by now, because Value throws
	        // otherwise.
	        foreach (var userId in userIdsList)
	        {
				var userDevices = GetTargetedUserDevices(eventName, orgId, userId.Value);
				foreach (var d in userDevices)
				{
					LogInfo("# Checking for device existence #", null, nameof(SendHealthIncidentFIRCreationNotificationAsync));

					if (d != null)
					{
						LogInfo("# User device exists #", null, nameof(SendHealthIncidentFIRCreationNotificationAsync));
						_objLogger.Debug("Sending Health Incident Creation Notification for Incident Id:" + incidentId.ToString());
						// This uses org?.OrganisationName, not a passed-in name. The other methods
						// pass the organisationName parameter instead.
						if (!AwsHelper.SendAppNotification(d, notificationDbo, org?.OrganisationName, connectionString, targetedParameters))
							LogInfo("# Push notification did not send #", null, nameof(SendHealthIncidentFIRCreationNotificationAsync));
						else
							LogInfo("# Push notification sent #", null, nameof(SendHealthIncidentFIRCreationNotificationAsync));
					}
					else
						LogInfo("# No device exists #", null, nameof(SendHealthIncidentFIRCreationNotificationAsync));
				}
			}
        }
        /// <summary>
        /// Sends one user the final investigation report for an incident, by email and WhatsApp,
        /// then stores the email record; no push step follows.
        /// </summary>
        public async Task SendIncidentInvestigationFinalReportNotificationAsync(string userId, string incidentIdString, string orgIdString)
        {
            var userIdInt = Convert.ToInt32(userId);
            var orgId = Convert.ToInt32(orgIdString);
            var incidentId = Convert.ToInt32(incidentIdString);
            var moduleName = "Incident Management";
            var mimetoRepo = new TaltetorRepo(connectionString);
            var mimetoModuleId = mimetoRepo.GetMimetoModuleIdByModuleName(moduleName);
            var userTemplateContent = new Dictionary<int, string>();

            IncidentManagementRepo incidentManagementRepo = new IncidentManagementRepo(_conn);
            var incidentInvestigationDetails = await incidentManagementRepo.GetIncidentNotificationDetailsAsync(orgId, incidentId).ConfigureAwait(false);
            // A missing incident is the one case this method checks: it logs and returns before
            // any template, user lookup or send.
            if (incidentInvestigationDetails == null)
            {
                _objLogger.Info($"Incident {incidentId} not found or inactive for org {orgId}.");
                return;
            }

            // Resolve org-specific working template if available
            string templatePath = GetOrgSpecificTemplatePath(orgId, ConfigurationManager.AppSettings["INCIDENT_INVESTIGATION_FINAL_REPORT_EMAIL_TEMPLATE"]);

            OrganisationRepo organisationRepo = new OrganisationRepo(_conn);
            var org = await organisationRepo.GetOrgById(orgId).ConfigureAwait(false);
            string footer = GetValueFromAdditionalSettings(org?.AdditionalSettings, "emailFooter");
            string tzInfo = organisationRepo.GetTimeZoneByOrgId(orgId);

            _objLogger.Info("Executing email notifications to Incident Approvers about the Pending approval");

            // The link points at the investigation, so it is filled with InvestigationId rather
            // than the incident id.
            string link = string.Format(PortalLink("INCIDENT_MANAGEMENT_INVESTIGATION_VIEW_LINK", orgId), orgId, incidentInvestigationDetails.InvestigationId);

            UsersRepo usersRepo = new UsersRepo(_conn);
            // The user is not null-checked, so an unknown id fails when the phone number is built
            // on the next line.
            var user = usersRepo.GetUserById(userIdInt);
            string phoneNumber = !string.IsNullOrWhiteSpace(user.WhatsAppNumber) ? (user.CountryCode + user.WhatsAppNumber).Replace("+", "") : (user.CountryCode + user.MobileNumber).Replace("+", "");
            string displayName = !string.IsNullOrWhiteSpace(user.DisplayName) ? user.DisplayName : (user.FirstName + " " + user.LastName).Trim();
            // Unlike the health notification, the full description is used here, with no line
            // dropped, and "NA" only when it is blank.
            object data = new { Name = displayName, IncidentId = incidentInvestigationDetails.Uid, RaisedBy = incidentInvestigationDetails.ReportedByName, Category = incidentInvestigationDetails.CategoryName, IncidentTime = DateConversionHelper.ConvertDateTimeToLocalString(incidentInvestigationDetails.IncidentDateTime, tzInfo), SiteName = incidentInvestigationDetails.SiteName, IncidentDescription = string.IsNullOrWhiteSpace(incidentInvestigationDetails.IncidentDescription) ? "NA" : incidentInvestigationDetails.IncidentDescription, Link = link, FooterNote = footer };
            var subject = string.Format(ConfigurationManager.AppSettings["INCIDENT_INVESTIGATION_FINAL_REPORT_EMAIL_SUBJECT"], incidentInvestigationDetails.Uid);
            // templatePath may be an organisation-specific template found by
            // GetOrgSpecificTemplatePath, so the data object must suit both it and the default
            // template.
            var emailResponse = EmailHelper.SendEmail(templatePath, subject, data, user.Email, "", null, null, null, organisationEmailFromMappings.GetValueOrDefault(orgId));
            // Content is stored only for a successful send with non-blank content; the record
            // below is written either way.
            if (emailResponse != null && emailResponse.isSent && !string.IsNullOrWhiteSpace(emailResponse.TemplateContent))
                userTemplateContent[user.Id.Value] = emailResponse.TemplateContent;

            _objLogger.Info("Executing whatsapp notifications to Incident Approvers about the Pending approval");
            if (!String.IsNullOrWhiteSpace(phoneNumber))
            {
                var waData = new { Name = displayName, IncidentId = incidentInvestigationDetails.Uid, RaisedBy = incidentInvestigationDetails.ReportedByName, Category = incidentInvestigationDetails.CategoryName, IncidentTime = DateConversionHelper.ConvertDateTimeToLocalString(incidentInvestigationDetails.IncidentDateTime, tzInfo), SiteName = incidentInvestigationDetails.SiteName, IncidentDescription = string.IsNullOrWhiteSpace(incidentInvestigationDetails.IncidentDescription) ? "NA" : incidentInvestigationDetails.IncidentDescription, Link = link, FooterNote = footer };
                var waEvent = WhatsAppEvents.telmevo_incident_investigation_final_report_released.ToString();
                _objLogger.Debug("Sending WhatsApp for Incident Approval to User: " + user.Id.ToString());
                WhatsappHelper.SendWhatsAppMessage(waEvent, waData, phoneNumber);
            }

            // As in the creator method, the single user's id fills both the recipient list and the
            // last user argument.
            AddUserModuleNotificationHelper.AddUserModuleNotification(Convert.ToInt32(orgId), incidentId, new List<int> { user.Id.Value }, userTemplateContent, mimetoModuleId, UserModuleNotificationType.Email, user.Id.Value, connectionString, link);
        }
    }
}

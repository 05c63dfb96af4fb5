/*
 * Sends incident, risk assessment (HIRA), bulk export and over-the-air update notifications
 * through email, WhatsApp and mobile push. Each public method loads its records through
 * repositories on the inherited connections `_conn` and `connectionString`. It builds anonymous
 * argument objects for templates and sends them through `EmailHelper`, `WhatsappHelper` or
 * `AwsHelper`. Some methods then record the sent email content with
 * `AddUserModuleNotificationHelper`. The per-organisation sender address comes from the shared
 * `organisationEmailFromMappings`. For HIRA status, the context is prepared first, then emails are
 * sent and recorded, and push notifications go out last.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Web;

using IncidentReporter.DAL;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;

using IncidentReporter.NotificationSender.DAL.Events;
using IncidentReporter.NotificationSender.Helpers;
using IncidentReporter.NotificationSender.Models;
using NLog;

using Newtonsoft.Json;
using IncidentReporter.API.Models;
using System.Threading.Tasks;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Handlers;
using MySql.Data.MySqlClient;

using NotificationType = IncidentReporter.NotificationSender.Models.NotificationType;
using CapawesomeEventType = IncidentReporter.NotificationSender.Models.CapawesomeEventType;

namespace IncidentReporter.NotificationSender.DAL.Events
{
    public partial class Notifier : PelrivoHelper
    {

        /// <summary>
        /// Tells the manager a safety alert was escalated to, by email and WhatsApp.
        /// `Convert.ToInt32` turns a null string into 0, and a non-numeric one throws a
        /// `FormatException` that the catch below logs.
        /// </summary>
        public async Task SendSafetyAlertEscalationNotification(string incidentIdStr, string incidentUid, string orgIdStr, string escalatedToUserIdStr)
        {
            // Any failure in conversion, repository lookups or sending is logged and swallowed, so
            // the caller never sees an exception from this method.
            try
            {
                int incidentId = Convert.ToInt32(incidentIdStr);
                int orgId = Convert.ToInt32(orgIdStr);
                int managerUserId = Convert.ToInt32(escalatedToUserIdStr);

                LogInfo($"[SafetyAlertEscalation] Starting notification for incident {incidentUid}");

                // The module id lookup uses `connectionString`, while the record lookups below use
                // `_conn`.
                var osmRepo = new TaltetorRepo(connectionString);
                int mimetoModuleId = osmRepo.GetMimetoModuleIdByModuleName("Tickets");

                var incidentsRepo = new IncidentsRepo(_conn);
                var incident = incidentsRepo.GetIncidentById(incidentId);
                // A missing incident or manager stops the method before anything is sent or
                // recorded.
                if (incident == null)
                {
                    LogError($"[SafetyAlertEscalation] Incident not found: {incidentId}");
                    return;
                }

                var usersRepo = new UsersRepo(_conn);
                var managerUser = usersRepo.GetUserById(managerUserId);
                if (managerUser == null)
                {
                    LogError($"[SafetyAlertEscalation] Manager user not found:{managerUserId}");
                    return;
                }

                var orgRepo = new OrganisationRepo(_conn);
                var organisation = await orgRepo.GetOrgById(orgId);
                // When no organisation is found, the null-conditional passes null settings to the
                // footer lookup instead of throwing.
                string emailFooter = GetValueFromAdditionalSettings(organisation?.AdditionalSettings, "emailFooter");

                // Falls back to "Ticket" when the organisation has no custom name for the module;
                // the name feeds the subject and both templates.
                string ticketModuleName = new TaltetorRepo(_conn).GetCustomNameForModuleByModuleName(orgId, "Tickets");
                if (string.IsNullOrWhiteSpace(ticketModuleName))
                    ticketModuleName = "Ticket";

                string description = incidentsRepo.GetChecklistAnswersByQuestion("Description", incidentId);

                // Built once and shared by the email arguments, the WhatsApp arguments and the
                // notification record.
                string incidentViewLink = BuildIncidentViewLink(orgId, incidentId);

                // Send Email
                if (!string.IsNullOrWhiteSpace(managerUser.Email))
                {
                    LogInfo($"[SafetyAlertEscalation] Sending email to {managerUser.DisplayName}");

                    // Blank description, location and division become "N/A" and a blank reporter
                    // becomes "a user". Organisation and status names are passed as they are.
                    var emailArgs = new
                    {
                        ModuleName = ticketModuleName,
                        UserDisplayName = managerUser.DisplayName,
                        IncidentUid = incidentUid,
                        Description = !string.IsNullOrWhiteSpace(description) ? description : "N/A",
                        LocationName = !string.IsNullOrWhiteSpace(incident.LocationName) ? incident.LocationName : "N/A",
                        DivisionName = !string.IsNullOrWhiteSpace(incident.DivisionName) ? incident.DivisionName : "N/A",
                        ReportedBy = !string.IsNullOrWhiteSpace(incident.ReportedBy) ? incident.ReportedBy : "a user",
                        OrganisationName = incident.OrganisationName,
                        IncidentStatusName = incident.IncidentStatusName,
                        IncidentViewLink = incidentViewLink,
                        EmailFooter = emailFooter
                    };

                    string template = ConfigurationManager.AppSettings["SAFETY_ALERT_ESCALATION_EMAIL_TEMPLATE"];
                    string subject = ConfigurationManager.AppSettings["SAFETY_ALERT_ESCALATION_EMAIL_SUBJECT"];
                    // The configured subject is a format string: {0} receives the module name and
                    // {1} the incident uid, e.g. "Ticket" and the tracker id.
                    subject = string.Format(subject, ticketModuleName, incidentUid);

                    // The sender address is chosen per organisation; `GetValueOrDefault` yields
                    // null when the organisation has no mapping.
                    var response = EmailHelper.SendEmail(template, subject, emailArgs, managerUser.Email, "", null, null, null, organisationEmailFromMappings.GetValueOrDefault(orgId));

                    // Filled only on a successful send that returned template content. The
                    // notification record below is written either way, with an empty map when
                    // sending failed. It also reads `OwnerId.Value`, which throws on a null owner
                    // and is then caught.
                    var userEmailContent = new Dictionary<int, string>();

                    if (response != null && response.isSent)
                    {
                        LogInfo($"[SafetyAlertEscalation] Email sent successfully to {managerUser.Email}");
                        if (!string.IsNullOrWhiteSpace(response.TemplateContent))
                        {
                            // `Id.Value` throws if the user has no id; the catch block handles it.
                            userEmailContent[managerUser.Id.Value] = response.TemplateContent;
                        }
                    }
                    else
                    {
                        LogError($"[SafetyAlertEscalation] Failed to send email to {managerUser.Email}");
                    }

                    // Add User Module Notification entry
                    AddUserModuleNotificationHelper.AddUserModuleNotification(
                        orgId,
                        incidentId,
                        new List<int> { managerUser.Id.Value },
                        userEmailContent,
                        mimetoModuleId,
                        UserModuleNotificationType.Email,
                        incident.OwnerId.Value,
                        connectionString,
                        incidentViewLink
                    );
                }

                // Send WhatsApp
                if (managerUser != null && !string.IsNullOrWhiteSpace(managerUser.WhatsAppNumber))
                {
                    // Joins country code and number and drops plus signs, e.g. "+91" and
                    // "9876543210" give "919876543210". A null country code simply concatenates as
                    // empty here.
                    string phoneNumber = (managerUser.CountryCode + managerUser.WhatsAppNumber).Replace("+", "");
                    LogInfo($"[SafetyAlertEscalation] Sending WhatsApp to {managerUser.DisplayName}, Number: {phoneNumber}");

                    // Unlike the email, blank fields here become a single space rather than "N/A".
                    var whatsappArgs = new
                    {
                        template_user = managerUser.DisplayName,
                        template_module_name = ticketModuleName,
                        template_tracker_id = incidentUid,
                        description = !string.IsNullOrWhiteSpace(description) ? description : " ",
                        location = !string.IsNullOrWhiteSpace(incident.LocationName) ? incident.LocationName : " ",
                        division = !string.IsNullOrWhiteSpace(incident.DivisionName) ? incident.DivisionName : " ",
                        reported_by = !string.IsNullOrWhiteSpace(incident.ReportedBy) ? incident.ReportedBy : "a user",
                        organisation_name = incident.OrganisationName,
                        incident_view_link = incidentViewLink
                    };

                    // The result is only logged; no notification record is written for WhatsApp.
                    bool sent = WhatsappHelper.SendWhatsAppMessage(WhatsAppEvents.telmevo_cron_escalate_whatsapp_template_v2.ToString(), whatsappArgs, phoneNumber);
                    if (sent)
                    {
                        LogInfo($"[SafetyAlertEscalation] WhatsApp sent successfully to {phoneNumber}");
                    }
                    else
                    {
                        LogError($"[SafetyAlertEscalation] Failed to send WhatsApp to {phoneNumber}");
                    }
                }
            }
            catch (Exception ex)
            {
                // The error goes to both the general log and the exception logger.
                LogError(ex);
                _exceptionLogger.Error(ex, $"[SafetyAlertEscalation] Error in SendSafetyAlertEscalationNotification for incident {incidentUid}");
            }
        }

        /// <summary>
        /// Sends a ticket status update to the inform-to users for the incident's current status,
        /// or to its assignees when reopened. Inactive users are filtered out. Each remaining user
        /// gets WhatsApp and email, and those whose email was sent are recorded. There is no try
        /// block, so exceptions reach the caller.
        /// </summary>
        public void SendAlternativeIncidentNotification(long incidentId, string incidentStatus)
        {
            // Custom notification templates code for TELMEVO
            var osmRepo = new TaltetorRepo(connectionString);
            int mimetoModuleId = osmRepo.GetMimetoModuleIdByModuleName("Tickets");

            Dictionary<int, string> userEmailContent = new Dictionary<int, string>();
            var sentUserIds = new List<int>();

            var incidentsRepo = new IncidentsRepo(_conn);
            // The long id is narrowed to int for the repository call.
            var incident = incidentsRepo.GetIncidentById((int)incidentId);
            if (incident == null)
            {
                return;
            }

            // Replaces the location with the site/checklist location before any template uses it.
            incident.LocationName = GetIncidentSiteWithChecklistLocation(incident, incident.LocationName);
            string dhiName = new TaltetorRepo(_conn).GetCustomNameForModuleByModuleName(incident.OrganisationId.Value, "Tickets");
            if (string.IsNullOrWhiteSpace(dhiName))
                dhiName = "Ticket";

            string description = incidentsRepo.GetChecklistAnswersByQuestion("Description", (int)incidentId);
            string timezone = new OrganisationRepo(_conn).GetTimeZoneByOrgId(incident.OrganisationId.Value);
            // `CreatedOn.Value` throws when the creation date is null. The date is rendered in the
            // organisation's time zone.
            string createdDate = DateConversionHelper.ConvertDateTimeToLocalString(incident.CreatedOn.Value, timezone);

            string incidentViewLink = BuildIncidentViewLink(Convert.ToInt64(incident.OrganisationId), Convert.ToInt64(incident.Id));
            var orgRepo = new OrganisationRepo(_conn);
            // Blocks on the asynchronous organisation lookup because this method is synchronous.
            var organisation = orgRepo.GetOrgById(incident.OrganisationId.Value).GetAwaiter().GetResult();

            string emailFooter = GetValueFromAdditionalSettings(organisation?.AdditionalSettings, "emailFooter");

            var assigneesId = incidentsRepo.GetIncidentAssignees(incidentId).Select(assignees => assignees.AssignedTo).ToList();

            // Builds e.g. "Ticket is Closed". The email variant turns newlines into `<br/>`, and
            // both trim leading and trailing spaces and commas, so a status of "Closed, " yields
            // "Ticket is Closed".
            string dhiStatuswithspace = dhiName + " is " + incidentStatus;
            string dhiStatusForWhatsapp = dhiStatuswithspace.Replace("\n", "\n").Trim(new char[] { ' ', ',' });
            string dhiStatusForEmail = dhiStatuswithspace.Replace("\n", "<br/>").Trim(new char[] { ' ', ',' });

            // Obtained by the same lookup by name as `mimetoModuleId`, and passed as the role id
            // for the inform-to query.
            int mimetoRoleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Tickets");
            List<int> notificationuserids = new List<int>();
            // The repository returns groups of user ids, which are flattened and deduplicated,
            // e.g. groups [1,2] and [2,3] give [1,2,3]. The query uses the incident's stored
            // status name, not the `incidentStatus` argument.
            notificationuserids = incidentsRepo
                .GetInformToUsersByMimetoRoleIdAndStatus(incident.OrganisationId.Value, mimetoRoleId, incident.IncidentStatusName, incident.LocationId.Value)
                .Values.SelectMany(x => x).Distinct().ToList();

            // An exact, case-sensitive match on "Reopened" discards the inform-to list and uses
            // the assignees instead; that list is not deduplicated.
            if (incidentStatus == "Reopened")
            {
                notificationuserids = assigneesId;
            }

            // Filter inactive users
            notificationuserids = GetActiveUserIdsForOrganisation(notificationuserids, incident.OrganisationId.Value);

            // Each user is loaded separately. A user that is not found is skipped by both the
            // WhatsApp and email branches.
            foreach (int userId in notificationuserids)
            {
                var userDet = new UsersRepo(_conn).GetUserById(userId);

                //send Whatsapp notification
                if (userDet != null && !string.IsNullOrWhiteSpace(userDet.CountryCode) && !string.IsNullOrWhiteSpace(userDet.WhatsAppNumber))
                {
                    // Here the country code must be non-blank before a number is built, e.g. "+91"
                    // and "9876543210" give "919876543210".
                    string phoneNumber = (userDet.CountryCode + userDet.WhatsAppNumber).Replace("+", "");
                    var WhatsappArgs = new
                    {
                        template_user = userDet.DisplayName,
                        template_module_name = dhiName,
                        template_tracker_id = incident.IncidentUid,
                        dhiStatus = dhiStatusForWhatsapp,
                        template_module = dhiName,
                        description = string.IsNullOrWhiteSpace(description) ? " " : description,
                        location = string.IsNullOrWhiteSpace(incident.LocationName) ? " " : incident.LocationName,
                        division = incident.DivisionName,
                        reported_by = incident.ReportedBy,
                        organisation_name = incident.OrganisationName,
                        incident_status = incidentStatus,
                        incident_view_link = incidentViewLink,
                        EmailFooter = emailFooter
                    };

                    _objLogger.Debug("Sending Inform-To Update WhatsApp for IncidentId:" + incident.Id.ToString());
                    // The send result is not checked or recorded.
                    WhatsappHelper.SendWhatsAppMessage(WhatsAppEvents.telmevo_ticket_update_whatsapp_template_v4.ToString(), WhatsappArgs, phoneNumber);
                }

                if (userDet != null && !string.IsNullOrWhiteSpace(userDet.Email))
                {
                    // The description goes into the email as is, with no placeholder for a blank
                    // value, and the link is wrapped in an anchor tag.
                    var emailArgs = new
                    {

                        UserDisplayName = userDet.DisplayName,
                        ModuleName = dhiName,
                        IncidentUid = incident.IncidentUid,
                        DHIStatus = dhiStatusForEmail,
                        Description = description,
                        IncidentStatusName = incidentStatus,
                        LocationName = incident.LocationName,
                        DivisionName = incident.DivisionName,
                        IncidentCreatedOn = createdDate,
                        ReportedBy = incident.ReportedBy,
                        IncidentViewLink = "<a href = \"" + incidentViewLink + "\">Click to open</a>",
                        OrganisationName = incident.OrganisationName,
                        EmailFooter = emailFooter
                    };
                    // Looks for an organisation-specific template under folder/orgId/file, e.g.
                    // folder "Tickets" and org 12 give "Tickets/12/" plus the file name.
                    var genericTemplateFileName = ConfigurationManager.AppSettings["GENERIC_TICKET_UPDATE_EMAIL_TEMPLATE"];
                    var incidentTemplate = Path.Combine(ConfigurationManager.AppSettings["ORG_SPECIFIC_FOLDER_PATH_TICKETS"], incident.OrganisationId.ToString(), genericTemplateFileName);
                    // Existence is checked on `DIRECTORY_PATH` prefixed directly to that path.
                    // When the file is absent, the generic template name is used instead.
                    if (!File.Exists(ConfigurationManager.AppSettings["DIRECTORY_PATH"] + incidentTemplate))
                    {
                        incidentTemplate = ConfigurationManager.AppSettings["GENERIC_TICKET_UPDATE_EMAIL_TEMPLATE"];
                    }
                    // Subject placeholders: {0} module name, {1} incident uid, {2} the status
                    // passed in.
                    var subject = string.Format(ConfigurationManager.AppSettings["GENERIC_TICKET_UPDATE_EMAIL_SUBJECT"], dhiName, incident.IncidentUid, incidentStatus);

                    _objLogger.Debug("Sending Alternative notification Email for IncidentId:" + incident.Id.ToString());
                    var response = EmailHelper.SendEmail(incidentTemplate, subject, emailArgs, userDet.Email, "", null, null, null, organisationEmailFromMappings.GetValueOrDefault(incident.OrganisationId.Value));
                    if (response != null && response.isSent)
                    {
                        // Only users whose email was sent are recorded; WhatsApp-only recipients
                        // are not.
                        sentUserIds.Add(userDet.Id.Value);
                        if (!string.IsNullOrWhiteSpace(response.TemplateContent))
                        {
                            userEmailContent[userDet.Id.Value] = response.TemplateContent;
                        }
                    }
                }
            }

            // The record is written only when at least one email went out, with the first sent
            // user id passed as the acting user.
            if (sentUserIds.Any())
            {
                AddUserModuleNotificationHelper.AddUserModuleNotification(Convert.ToInt32(incident.OrganisationId), Convert.ToInt32(incidentId), sentUserIds, userEmailContent, mimetoModuleId, UserModuleNotificationType.Email, sentUserIds.FirstOrDefault(), connectionString, incidentViewLink);
            }
        }

        /// <summary>
        /// Sends HIRA status emails and push notifications to the active users among the JSON list
        /// of ids. `eventName` only affects which devices are targeted.
        /// </summary>
        public void SendNotificationForHiraStatus(string eventName, string userIds, Int64 hiraId, string hiraUid, string initiatorName, string initiatedOn, Int64 orgId, string modifiedByName)
        {
            var context = PrepareHiraSubmitNotificationContext(userIds, hiraId, hiraUid, initiatorName, initiatedOn, orgId, modifiedByName);
            ProcessHiraSubmitStatusNotifications(context);

            var notificationToSend = new NotificationDBO();
            string title = ConfigurationManager.AppSettings["HIRA_SUBMIT_STATUS_PUSH_NOTIFICATION_TEMPLATE_SUBJECT"];
            string body = ConfigurationManager.AppSettings["HIRA_SUBMIT_STATUS_PUSH_NOTIFICATION_TEMPLATE_BODY"];
            // Reads `OrganisationName` from the anonymous template arguments by reflection. It
            // falls back to "Organisation" when that property is missing or null.
            string organisationName = context.TemplateArgs.GetType().GetProperty("OrganisationName")?.GetValue(context.TemplateArgs)?.ToString() ?? "Organisation";

            var userDeviceRepo = new UserDeviceRepo(connectionString);

            PelrivoHelper.LogInfo("# Preparing notification body #");
            // The configured body is a format string whose {0} receives the HIRA uid.
            body = string.Format(body, hiraUid);

            // One notification object and one set of push properties are reused for every device
            // of every user.
            notificationToSend.Description = body;
            notificationToSend.LinkUrl = context.Link;

            var snsProperties = new PushNotificationProperties
            {
                NotificationType = NotificationType.HIRA_NOTIFICATION,
                OrganisationId = Convert.ToInt32(orgId),
                HiraId = Convert.ToInt32(hiraId),
                TitleOverride = title
            };
            // Iterates the active ids from the context, the same list the email record used.
            foreach (int userId in context.UserIds)
            {
                // Devices are chosen per event, organisation and user; a user can have several,
                // and each is sent to separately.
                var userDevices = GetTargetedUserDevices(eventName, (int)orgId, userId);
                foreach (var userDevice in userDevices)
                {
                    PelrivoHelper.LogInfo("# Checking for device existence #");
                    // Null entries in the device list are logged and skipped.
                    if (userDevice != null)
                    {
                        PelrivoHelper.LogInfo("# User device exists #");
                        _objLogger.Debug("Sending HIRA Submit Status Notification for HIRA Id:" + hiraId.ToString());
                        // The push result is only logged; a failure does not stop the remaining
                        // devices.
                        if (!AwsHelper.SendAppNotification(userDevice, notificationToSend, organisationName, connectionString, snsProperties))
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

        /// <summary>
        /// Emails every user in the context with the same template arguments, then writes one
        /// notification record. Unlike the ticket update path, the record is written even when no
        /// email succeeded.
        /// </summary>
        private void ProcessHiraSubmitStatusNotifications(NotificationSender.Models.HiraNotificationContext context)
        {
            var  emailUserContent = new Dictionary<int, string>();

            foreach (UserDBO user in context.Users)
            {
                // Both the template name and the subject come straight from configuration; the
                // subject is not formatted.
                var emailResponse = EmailHelper.SendEmail(ConfigurationManager.AppSettings["HIRA_SUBMIT_NOTIFICATION"], ConfigurationManager.AppSettings["HIRA_SUBJECT_FOR_SUBMITTED_STATUS"], context.TemplateArgs, user.Email, "", null, null, null, organisationEmailFromMappings.GetValueOrDefault((int)context.OrgId));
                if (emailResponse != null && emailResponse.isSent && !string.IsNullOrWhiteSpace(emailResponse.TemplateContent))
                {
                    // Content is kept only for a successful send that returned content; `Id.Value`
                    // throws for a user without an id.
                    emailUserContent[user.Id.Value] = emailResponse.TemplateContent;
                }
            }

            // Records all active ids, including users whose email failed.
            AddUserModuleNotificationHelper.AddUserModuleNotification((int)context.OrgId, (int)context.HiraId, context.UserIds, emailUserContent, context.ModuleId, UserModuleNotificationType.Email, context.UserIds.FirstOrDefault(), connectionString,context.Link);
        }

        /// <summary>
        /// Builds the shared HIRA context: recipients, module id, organisation footer, view link
        /// and template arguments. There is no try block, so failures propagate to
        /// `SendNotificationForHiraStatus`.
        /// </summary>
        private NotificationSender.Models.HiraNotificationContext PrepareHiraSubmitNotificationContext(string userIds, long hiraId, string hiraUid, string initiatorName, string initiatedOn, long orgId, string modifiedByName)
        {
            var hiraInfo = new RiskAssessmentRepo(_conn);

            var hiraDetails = hiraInfo.GetHiraDetailsById(Convert.ToInt32(orgId), Convert.ToInt32(hiraId));

            // currentUsers keeps every non-null id and is rebuilt after the active filter, so push,
            // the notification record and emails all reach active users only.
            var usersId = JsonConvert.DeserializeObject<List<int?>>(userIds);
            // The JSON is an array of nullable ints, e.g. "[5,null,9]", and nulls are dropped,
            // giving [5,9]. A JSON literal null deserializes to a null list, and this line then
            // throws.
            var currentUsers = usersId.Where(x => x.HasValue).Select(x => x.Value).ToList();

            var usersRepo = new UsersRepo(_conn);
            usersId = GetActiveUserIdsForOrganisation(usersId, (int)orgId);
            currentUsers = usersId.Where(x => x.HasValue).Select(x => x.Value).ToList();
            // `Users` drives the emails, while `UserIds` drives push and the notification record;
            // both come from the filtered list.
            List<UserDBO> users = usersRepo.GetUserDetailsByIds(usersId);

            var osmRepo = new TaltetorRepo(_conn);
            // The module id is looked up by the name "HIRA" and stored in the context for the
            // notification record.
            int moduleId = osmRepo.GetMimetoModuleIdByModuleName("HIRA");
            var organisationRepo = new OrganisationRepo(_conn);
            var organisation = organisationRepo.GetOrgById((int)orgId).GetAwaiter().GetResult();

            string emailFooter = GetValueFromAdditionalSettings(organisation?.AdditionalSettings, "emailFooter");

            // For HIRA 42 in org 7 this gives "42?dlType=viewHIRA&orgId=7", which is inserted at
            // {0} of the configured view link.
            var viewIncident = $"{hiraId}?dlType=viewHIRA&orgId={orgId}";
            string link = string.Format(ConfigurationManager.AppSettings["HIRA_VIEW_LINK"], viewIncident);

            // Revision stays 0 when the details are not found or carry no revision number.
            decimal revisionNumber = 0;
            if (hiraDetails != null)
            {
                revisionNumber = hiraDetails.RevisionNumber.GetValueOrDefault();
            }

            // `InitiatedBy` is filled from `modifiedByName` and `CreatedBy` from `initiatorName`.
            var templateArgs = new
            {
                HiraUid = hiraUid,
                InitiatedBy = modifiedByName,
                RevisionNumber = revisionNumber,
                CreatedBy = initiatorName,
                InitiatedOn = initiatedOn,
                DetailPageLink = link,
                EmailFooter = emailFooter
            };

            return new NotificationSender.Models.HiraNotificationContext { OrgId = orgId, HiraId = hiraId, ModuleId = moduleId, Users = users, UserIds = currentUsers, TemplateArgs = templateArgs,Link=link };
        }

        /// <summary>
        /// Emails a user a download link for a finished bulk export. It uses a fixed subject and
        /// passes null where the other methods pass the organisation's sender mapping.
        /// </summary>
        public void SendBulkExportReadyEmail(int userId, string downloadLink)
        {
            try
            {
                LogInfo(string.Format("[BulkExport] Fetching user details for userId={0}", userId));
                var usersRepo = new UsersRepo(_conn);
                var user = usersRepo.GetUserById(userId);

                // A missing user or a blank email address ends the method quietly, with only an
                // info log.
                if (user == null || string.IsNullOrWhiteSpace(user.Email))
                {
                    LogInfo(string.Format("[BulkExport] Email skipped — user not found or email missing for userId={0}", userId));
                    return;
                }

                var template = ConfigurationManager.AppSettings["BULK_EXPORT_EMAIL_TEMPLATE"];
                var subject = "Your TELMEVO bulk export is ready";

                LogInfo(string.Format("[BulkExport] Sending email to={0}", user.Email));
                EmailHelper.SendEmail(template, subject, new
                {
                    UserName = user.DisplayName,
                    DownloadLink = downloadLink
                }, user.Email, string.Empty, null, null, null, null);

                LogInfo(string.Format("[BulkExport] Email sent successfully to={0}", user.Email));
            }
            catch (Exception ex)
            {
                // Failures are logged and not rethrown.
                _exceptionLogger.Error(ex);
            }
        }
        /// <summary>
        /// Publishes an over-the-air update notice to the topic configured for the current channel.
        /// The event type is compared case-insensitively, so "appdeploymentcreated" also qualifies.
        /// </summary>
        public void PublishToSnsTopic(string capawesomeEventType, string deploymentId)
        {
            try
            {
                //Only consider AppDeploymentCreated events for publishing 
                if (!string.Equals(capawesomeEventType, CapawesomeEventType.AppDeploymentCreated.ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    // Other event types are logged and ignored.
                    LogInfo("Ignored SNS Topic publish for event type: " + capawesomeEventType);
                    return;
                }

                //Read target channel from app config
                string targetChannel = AppConfig.Get("SNS_CHANNEL");

                //Construct the key dynamically (e.g., SNS_TOPIC_ARN_TELMEVO_STAGING)
                string configKey = $"SNS_TOPIC_ARN_TELMEVO_{targetChannel.ToUpper()}";
                // With SNS_CHANNEL set to "staging" the key is SNS_TOPIC_ARN_TELMEVO_STAGING. A null
                // channel throws on ToUpper and is logged by the catch.
                string topicArn = AppConfig.Get(configKey);


                // A blank or missing topic ARN ends the method without publishing.
                if (string.IsNullOrWhiteSpace(topicArn))
                {
                    LogInfo("No SNS Topic ARN found in config for key: " + configKey);
                    return;
                }

                // Construct Multi-Platform Payloads

                //Android Payload
                var fcmPayload = new FcmPayload
                {
                    Priority = DeliveryPriority.HIGH,
                    Data = new Dictionary<string, object>
                    {
                        { "NotificationType", "ota_update" },
                        { "DeploymentId", deploymentId },
                        { "Channel", targetChannel }             // Explicitly tell the app which channel this update is for
                    }
                };


                //iOS Payload
                var apnsPayload = new ApnsPayload
                {
                    Node = new ApnsAps 
                    { 
                        Sound = SoundType.DEFAULT,
                        Category = null, 
                        ContentAvailable = 1
                    },
                    CustomData = new Dictionary<string, object>
                    {
                        { "NotificationType", "ota_update" },
                        { "DeploymentId", deploymentId },
                        { "Channel", targetChannel }
                    }
                };

                // Publish to Topic
                if (AwsHelper.PublishTopicNotification(topicArn, "OTA Update Available", fcmPayload, apnsPayload))
                {
                    // The publish result only decides which message is logged; nothing is retried.
                    LogInfo("Successfully published Capawesome update to Topic: " + topicArn);
                }
                else
                {
                    LogInfo("Failed to publish Capawesome update to Topic: " + topicArn);
                }
            }
            catch (Exception ex)
            {
                // Config lookups, a null channel and publish failures all end here and are logged
                // without rethrowing.
                _exceptionLogger.Error(ex);
            }
        }

    }
}

/*
 * Sends the notifications that ticket and MOC events call for. Each public method loads what it
 * needs from the repositories, builds anonymous template models and sends email, WhatsApp or push
 * messages to the chosen users. An email whose response reports it as sent is then recorded per
 * user through AddUserModuleNotificationHelper. That record is keyed by a module id looked up by
 * name and carries the rendered template content when the response includes it. Ticket emails
 * first look for an organisation-specific template in a per-organisation folder and fall back to
 * the default template setting. The methods share the connection strings, loggers and organisation
 * sender-address map held elsewhere in the partial Notifier class and its base.
 */
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.NotificationSender.Helpers;
using IncidentReporter.NotificationSender.Models;
using NLog;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using IncidentReporter.NotificationSender.DAL.Events;

namespace IncidentReporter.NotificationSender.DAL.Events
{
    public partial class Notifier : PelrivoHelper
    {
        /// <summary>
        /// Notifies inform-to users about an update to a ticket, where the update is described by
        /// the given history entry. It returns early without sending anything when either the
        /// incident or the history entry is not found. Recipients come from roles mapped to the
        /// ticket's organisation, module, status and location, unless the caller holds one of those
        /// roles. When the status is Assigned and the ticket was not assigned recently, the
        /// recipients are the assignees instead. stringCurrentLoggedInUserRoles is a JSON array of
        /// role ids, for example "[3,7]".
        /// </summary>
        public void SendInformToUpdateNotification(long incidentId, long incidentHistoryId, bool isTicketAssignedRecently, string stringCurrentLoggedInUserRoles)
        {
            // Module id for the email records written at the end; it is looked up with
            // connectionString, while a second lookup below uses _conn.
            int mimetoModuleId = new TaltetorRepo(connectionString).GetMimetoModuleIdByModuleName("Tickets");
            Dictionary<int, string> userTemplateContent = new Dictionary<int, string>();
            // Holds only the users whose email reported as sent, since they are the ones recorded
            // at the end.
            List<int> usersToNotifyPush = new List<int>();

            IncidentsRepo incidentsRepo = new IncidentsRepo(_conn);
            IncidentDBO incident = incidentsRepo.GetIncidentById((int)incidentId);

            if (incident == null) return;

            // The location name is replaced here, before both the WhatsApp and the email models
            // read it.
            incident.LocationName = GetIncidentSiteWithChecklistLocation(incident, incident.LocationName);
            string ticketCustomName = new TaltetorRepo(_conn).GetCustomNameForModuleByModuleName(incident.OrganisationId.Value, "Tickets");
            // A blank custom module name falls back to "Ticket", which feeds the WhatsApp fields
            // and the email subject.
            if (string.IsNullOrWhiteSpace(ticketCustomName)) ticketCustomName = "Ticket";

            List<int> CurrentLoggedInUserRoles = JsonConvert.DeserializeObject<List<int>>(stringCurrentLoggedInUserRoles);
            string? ticketDescription = incidentsRepo.GetChecklistAnswersByQuestion("Description", (int)incidentId);
            incident.CheckListData = incidentsRepo.GetCheckListsByIncidentId((int)incidentId);
            string orgTimeZone = new OrganisationRepo(_conn).GetTimeZoneByOrgId(incident.OrganisationId.Value);
            // CreatedOn is read with .Value, so the incident must carry a creation time; the
            // converted string is used only in the email model.
            string formattedCreatedOn = IncidentReporter.API.Helpers.DateConversionHelper.ConvertDateTimeToLocalString(incident.CreatedOn.Value, orgTimeZone);
            // Flattens the checklist into one line of "question - answer" pairs joined by ", ". A
            // leading "Checklist" prefix is stripped along with any dashes and spaces after it, so
            // "Checklist - Area" answered "Zone B" becomes "Area - Zone B". Null questions or
            // answers become empty strings.
            var checkData = string.Join(", ", incident.CheckListData.Select(check =>
            {
                string questionName = check.Question?.Trim() ?? string.Empty;
                string answerName = check.Answer?.Trim() ?? string.Empty;

                if (questionName.StartsWith("Checklist", StringComparison.OrdinalIgnoreCase))
                {
                    questionName = questionName.Substring("Checklist".Length).TrimStart('-', ' ');
                }
                return $"{questionName} - {answerName}";
            }));
            string incidentViewLink = BuildIncidentViewLink(Convert.ToInt64(incident.OrganisationId), Convert.ToInt64(incident.Id));
            // Appends the coordinates as "lat,lng" to the configured map link base, e.g. base +
            // "12.5,77.6"; only the email's location anchor uses it.
            string locationUrlPin = ConfigurationManager.AppSettings["GOOGLE_MAPS_LINK"] + incident.Latitude.ToString() + "," + incident.Longitude.ToString();
            OrganisationRepo organisationRepo = new OrganisationRepo(_conn);
            // Blocks on the asynchronous organisation lookup because this method is synchronous;
            // when no organisation is found, null AdditionalSettings is passed on.
            OrganisationDBO? organisationDetails = organisationRepo.GetOrgById(incident.OrganisationId.Value).GetAwaiter().GetResult();
            string? orgEmailFooter = GetValueFromAdditionalSettings(organisationDetails?.AdditionalSettings, "emailFooter");

            IncidentHistoryDBO _incidentHistory = incidentsRepo.GetIncidentHistoryById(incidentHistoryId);
            if (_incidentHistory == null) return;

            // The reporter and the author of this history entry start the exclusion list; they are
            // removed from the role-based recipients below.
            List<int> usersToNotify = new List<int> { incident.UserId.Value, _incidentHistory.CreatedById };
            // User ids of all current assignees, used below either as further exclusions or as the
            // whole recipient list.
            List<int> _asignedTO = incidentsRepo.GetIncidentAssignees(incidentId).Select(assignees => assignees.AssignedTo).ToList();

            LogInfo("Current Ticket Status: " + incident.IncidentStatusName, null, "SendInformToUpdateNotification");
            // Concatenate incident update comments and additional comments
            string incidentUpdateComments = _incidentHistory.IncidentUpdateComments?.Trim() ?? "";
            // The "Comments: " prefix is added only when the history comment is non-blank.
            string additionalComments = !string.IsNullOrWhiteSpace(_incidentHistory.Comments) ? "Comments: " + _incidentHistory.Comments.Trim() : "";
            // A newline is inserted only when update comments exist. For example, "Status changed"
            // with "Need parts" gives "Status changed\nComments: Need parts", and with no update
            // comments the result is just "Comments: Need parts".
            string fullComment = incidentUpdateComments + (string.IsNullOrWhiteSpace(incidentUpdateComments) ? "" : "\n") + additionalComments;

            // Plain-text form for WhatsApp; both forms have leading and trailing spaces and commas
            // trimmed.
            string updatedCommentOneLine = fullComment.Replace("\n", "\n").Trim(new char[] { ' ', ',' });
            // HTML form for email, with each newline turned into "<br/>", giving "Status
            // changed<br/>Comments: Need parts".
            string updatedCommentBr = fullComment.Replace("\n", "<br/>").Trim(new char[] { ' ', ',' });

            int mimetoModuleIdInformTo = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Tickets");
            List<int> usersRoleMappedToIds = new List<int>();
            // Dictionary from role id to the user ids holding that role, filtered by organisation,
            // module, status name and the incident's location.
            var userRoles = incidentsRepo.GetInformToUsersByMimetoRoleIdAndStatus(incident.OrganisationId.Value, mimetoModuleIdInformTo, incident.IncidentStatusName, incident.LocationId.Value);
            // If the caller holds any mapped role, the role-based list stays empty. For example,
            // mapped roles {4,9} and caller roles [3,9] share 9, so no one is picked up this way.
            // A null result also leaves the list empty.
            if (userRoles != null && !userRoles.Keys.Intersect(CurrentLoggedInUserRoles).Any())
            {
                usersRoleMappedToIds = userRoles.Values.SelectMany(x => x).ToList();
            }

            // Status is compared by its position value against IncidentStatus.Assigned.
            if (usersRoleMappedToIds.Any() && incident.IncidentStatusPosition != (int)IncidentStatus.Assigned)
            {
                LogInfo("Sending notification to Site EHS or EHS Head for ticket status: " + incident.IncidentStatusName + " to " + JsonConvert.SerializeObject(usersRoleMappedToIds), null, "SendInformToUpdateNotification");
                // Assignees join the exclusion list and Except also drops duplicates. With role
                // users {10,11,12}, reporter and history author 10 and assignee 12, only 11
                // remains.
                usersToNotify.AddRange(_asignedTO);
                usersRoleMappedToIds = usersRoleMappedToIds.Except(usersToNotify).ToList();
            }
            else if (!isTicketAssignedRecently && incident.IncidentStatusPosition == (int)IncidentStatus.Assigned)
            {
                // For an Assigned ticket not assigned recently, the assignees replace the
                // role-based list. If it was assigned recently, the role-based list found above is
                // kept without exclusions.
                LogInfo("Sending notification only if the ticket is not assigned recently and comments are added along with status as Assigned", null, "SendInformToUpdateNotification");
                usersRoleMappedToIds = _asignedTO;
            }
            // The final ids pass through GetActiveUserIdsForOrganisation for the ticket's
            // organisation, and only the ids it returns are contacted.
            List<int> offBoardedUserIds = GetActiveUserIdsForOrganisation(usersRoleMappedToIds, incident.OrganisationId.Value);
            foreach (int userId in offBoardedUserIds)
            {
                // Ids with no user record are skipped without logging.
                var user = new UsersRepo(_conn).GetUserById(userId);
                if (user != null)
                {
                    // WhatsApp needs both a country code and a number. Email is checked
                    // separately, so a user may get either message, both or neither.
                    if (!string.IsNullOrWhiteSpace(user.CountryCode) && !string.IsNullOrWhiteSpace(user.WhatsAppNumber))
                    {
                        // Plus signs are stripped after joining, so "+44" and "7700900123" give
                        // "447700900123".
                        string whatsAppNumber = user.CountryCode + user.WhatsAppNumber; whatsAppNumber = whatsAppNumber.Replace("+", "");
                        // A blank description or location becomes a single space rather than an
                        // empty value; the comment field uses the plain-text form.
                        var userDetailsString = new { UserName = user.DisplayName, moduleName = ticketCustomName, ticketId = incident.IncidentUid, commentsDesc = updatedCommentOneLine, module = ticketCustomName, description = string.IsNullOrWhiteSpace(ticketDescription) ? " " : ticketDescription, location = string.IsNullOrWhiteSpace(incident.LocationName) ? " " : incident.LocationName, division = incident.DivisionName, reportedBy = incident.ReportedBy, organisationName = incident.OrganisationName, status = incident.IncidentStatusName, redirectLink = incidentViewLink, emailFooter = orgEmailFooter };
                        _objLogger.Debug("Sending Inform-To Update WhatsApp for IncidentId:" + incident.Id.ToString());
                        WhatsappHelper.SendWhatsAppMessage(WhatsAppEvents.telmevo_ticket_update_whatsapp_template_v4.ToString(), userDetailsString, whatsAppNumber);
                    }
                    if (!string.IsNullOrWhiteSpace(user.Email))
                    {
                        // The email model carries the HTML comment form, the flattened checklist
                        // as headers, and ready-made anchor tags for the map and ticket links.
                        var userDetails = new { UserName = user.DisplayName, ticketId = incident.IncidentUid, commentsDesc = updatedCommentBr, description = ticketDescription, location = incident.LocationName, division = incident.DivisionName, createdOn = formattedCreatedOn, reportedBy = incident.ReportedBy, countryCode = incident.CountryCode, mobileNumber = incident.MobileNumber, headers = checkData, locationUrl = "<a href = \"" + locationUrlPin + "\">Click here</a>", redirectlink = "<a href = \"" + incidentViewLink + "\">Click to open</a>", organisationName = incident.OrganisationName, emailFooter = orgEmailFooter };
                        string templateFile = ConfigurationManager.AppSettings["INFORM_TO_TICKET_UPDATE_EMAIL_TEMPLATE"];
                        // The org-specific path is folder/orgId/template; organisation 42 gives
                        // "<tickets folder>/42/<template file>".
                        string templateFileOverride = Path.Combine(ConfigurationManager.AppSettings["ORG_SPECIFIC_FOLDER_PATH_TICKETS"], incident.OrganisationId.ToString(), templateFile);
                        // Existence is checked with DIRECTORY_PATH prefixed by plain string
                        // concatenation. A missing override falls back to the default template
                        // setting.
                        if (!File.Exists(ConfigurationManager.AppSettings["DIRECTORY_PATH"] + templateFileOverride))
                        {
                            templateFileOverride = ConfigurationManager.AppSettings["INFORM_TO_TICKET_UPDATE_EMAIL_TEMPLATE"];
                        }
                        // The subject format takes the custom module name as {0} and the ticket
                        // uid as {1}.
                        string emailSubject = string.Format(ConfigurationManager.AppSettings["INFORM_TO_TICKET_UPDATE_EMAIL_SUBJECT"], ticketCustomName, incident.IncidentUid);
                        _objLogger.Debug("Sending Inform-To Update Email for IncidentId:" + incident.Id.ToString());
                        // The sender is the organisation's mapped address, or the map's default
                        // value when the organisation has no entry.
                        ResponseDBO response = EmailHelper.SendEmail(templateFileOverride, emailSubject, userDetails, user.Email, "", organisationFromAddress: organisationEmailFromMappings.GetValueOrDefault(incident.OrganisationId.Value));
                        // Only a response reporting isSent adds the user. Template content is
                        // stored only when non-blank, so a user can be recorded without content.
                        if (response != null && response.isSent)
                        {
                            usersToNotifyPush.Add(user.Id.Value);
                            if (!string.IsNullOrWhiteSpace(response.TemplateContent))
                            {
                                userTemplateContent[user.Id.Value] = response.TemplateContent;
                            }
                        }
                    }

                }
            }
            // One call records every sent email; the first recorded user id fills the argument
            // after the notification type.
            if (usersToNotifyPush.Any())
            {
                AddUserModuleNotificationHelper.AddUserModuleNotification(Convert.ToInt32(incident.OrganisationId), Convert.ToInt32(incidentId), usersToNotifyPush, userTemplateContent, mimetoModuleId, UserModuleNotificationType.Email, usersToNotifyPush.FirstOrDefault(), connectionString, incidentViewLink);
            }
        }
        /// <summary>
        /// Emails the MOC creator about an approver's clarification request, records the email when
        /// it is sent, then pushes to each device returned for the event. userId and mocId arrive
        /// as strings and are parsed with Convert.ToInt32, so non-numeric text throws a
        /// FormatException and a null string becomes 0. The push is attempted whether or not the
        /// email was sent.
        /// </summary>
        public void SendNotificationToMOCCreatorForClarification(string eventName, string userId, string mocId, string mocUid, string siteName, string organisationName, string approverName, string clarification, string requestedOn, long orgId)
        {
            _objLogger.Info("Executing email notifications to MOC creator for clarification");
            int mimetoModuleId = new TaltetorRepo(connectionString).GetMimetoModuleIdByModuleName("MOC");
            Dictionary<int, string> userTemplateContent = new Dictionary<int, string>();
            int id = Convert.ToInt32(userId);
            int mocID = Convert.ToInt32(mocId);
            UsersRepo usersRepo = new UsersRepo(connectionString);
            UserDBO? userDetails = usersRepo.GetUserById(id);
            // PortalLink returns a format string that receives orgId as {0} and mocId as {1}.
            string mocViewLink = string.Format(PortalLink("MOC_VIEW_LINK", orgId), orgId, mocId);
            OrganisationRepo organisationRepo = new OrganisationRepo(_conn);
            // Blocks on the asynchronous organisation lookup, since this method is synchronous.
            OrganisationDBO? organisationDetails = organisationRepo.GetOrgById((int)orgId).GetAwaiter().GetResult();
            string? orgEmailFooter = GetValueFromAdditionalSettings(organisationDetails?.AdditionalSettings, "emailFooter");

            // Determine user name for email - prefer DisplayName, fallback to FirstName + LastName, then "User"
            string userName = "User";
            if (!string.IsNullOrWhiteSpace(userDetails.DisplayName))
            {
                userName = userDetails.DisplayName;
            }
            else if (!string.IsNullOrWhiteSpace(userDetails.FirstName) || !string.IsNullOrWhiteSpace(userDetails.LastName))
            {
                // Trim removes the joining space when one part is missing, so FirstName "Ana" with
                // no LastName gives "Ana".
                userName = $"{userDetails.FirstName} {userDetails.LastName}".Trim();
            }

            // Template model; the "id" key carries the MOC uid, not the numeric MOC id.
            var userDetailsObj = new
            {
                userName = userName,
                id = mocUid,
                siteName = siteName,
                organisationName = organisationName,
                approverName = approverName,
                clarification = clarification,
                requestedOn = requestedOn,
                redirectLink = mocViewLink,
                emailFooter = orgEmailFooter
            };
            _objLogger.Info("Sending MOC Approver Clarification email to MOC Creator: " + userDetails.Email);
            // Template and subject come straight from settings, with no org-specific override as
            // the ticket emails have.
            ResponseDBO response = EmailHelper.SendEmail(ConfigurationManager.AppSettings["MOC_CREATOR_CLARIFICATION_ANSWER_EMAIL_TEMPLATE"], ConfigurationManager.AppSettings["MOC_CREATOR_CLARIFICATION_ANSWER_EMAIL_SUBJECT"], userDetailsObj, userDetails.Email, "", organisationFromAddress: organisationEmailFromMappings.GetValueOrDefault((int)orgId));
            // Only a sent email is recorded, with the creator's template content stored when
            // present.
            if (response != null && response.isSent)
            {
                if (!string.IsNullOrWhiteSpace(response.TemplateContent))
                {
                    userTemplateContent[userDetails.Id.Value] = response.TemplateContent;
                }
                // The recipient's id also fills the argument after the notification type.
                AddUserModuleNotificationHelper.AddUserModuleNotification(Convert.ToInt32(orgId), mocID, new List<int> { userDetails.Id.Value }, userTemplateContent, mimetoModuleId, UserModuleNotificationType.Email, userDetails.Id.Value, connectionString, mocViewLink);
            }
            NotificationDBO notification = new NotificationDBO();
            string pushTitle = ConfigurationManager.AppSettings["MOC_CREATOR_CLARIFICATION_ANSWER_PUSH_NOTIFICATION_TEMPLATE_SUBJECT"];
            string pushBody = ConfigurationManager.AppSettings["MOC_CREATOR_CLARIFICATION_ANSWER_PUSH_NOTIFICATION_TEMPLATE_BODY"];
            UserDeviceRepo userDeviceRepo = new UserDeviceRepo(connectionString);
            LogInfo("# Preparing notification body #", null, nameof(SendNotificationToMOCCreatorForClarification));
            // The push body format receives the MOC uid as {0}; the title setting is passed
            // unchanged through TitleOverride.
            pushBody = string.Format(pushBody, mocUid);
            notification.Description = pushBody;
            notification.LinkUrl = mocViewLink;
            PushNotificationProperties notificationModel = new PushNotificationProperties();
            notificationModel.NotificationType = NotificationType.MOC_NOTIFICATION;
            notificationModel.OrganisationId = Convert.ToInt32(orgId);
            notificationModel.MocId = mocID;
            notificationModel.SiteName = siteName;
            notificationModel.TitleOverride = pushTitle;
            // Devices are selected by event name, organisation and the recipient's id.
            var notificationTargetUserDevices = GetTargetedUserDevices(eventName, (int)orgId, id); ;
            foreach (UserDeviceDBO notificationTargetUserDevice in notificationTargetUserDevices)
            {
                LogInfo("# Checking for device existence #", null, nameof(SendNotificationToMOCCreatorForClarification));
                // Null entries in the device list are logged and skipped; a failed send is only
                // logged, with no retry.
                if (notificationTargetUserDevice != null)
                {
                    LogInfo("# User device exists #", null, nameof(SendNotificationToMOCCreatorForClarification));
                    _objLogger.Debug("Sending MOC Creator Clarification Notification for MOC Id:" + mocId);
                    // The organisation name is passed as the third argument of the push send.
                    var isNotificationSent = AwsHelper.SendAppNotification(notificationTargetUserDevice, notification, organisationName, connectionString, notificationModel);
                    if (!isNotificationSent)
                    {
                        LogInfo("# Push notification did not send #", null, nameof(SendNotificationToMOCCreatorForClarification));
                    }
                    else
                    {
                        LogInfo("# Push notification sent #", null, nameof(SendNotificationToMOCCreatorForClarification));
                    }
                }
                else
                {
                    LogInfo("# No device exists #", null, nameof(SendNotificationToMOCCreatorForClarification));
                }
            }
        }
        /// <summary>
        /// Does the same steps as the creator method in the other direction: it emails the MOC
        /// approver the creator's answer to a clarification, records the email when sent, then
        /// pushes to the approver's targeted devices. The same string parsing of userId and mocId
        /// and the same name fallback apply. Its template, subject and push texts come from the
        /// MOC_APPROVER_CLARIFICATION settings.
        /// </summary>
        public void SendNotificationToMOCApproverForClarificationAnswer(string eventName, string userId, string mocId, string mocUid, string siteName, string organisationName, string creatorName, string clarification, string answer, string answeredOn, long orgId)
        {
            int mimetoModuleId = new TaltetorRepo(connectionString).GetMimetoModuleIdByModuleName("MOC");
            Dictionary<int, string> userTemplateContent = new Dictionary<int, string>();
            _objLogger.Info("Executing email notifications to MOC Approver for clarification answer");
            int id = Convert.ToInt32(userId);
            int mocID = Convert.ToInt32(mocId);
            UsersRepo usersRepo = new UsersRepo(connectionString);
            UserDBO? userDetails = usersRepo.GetUserById(id);
            string mocViewLink = string.Format(PortalLink("MOC_VIEW_LINK", orgId), orgId, mocId);
            OrganisationRepo organisationRepo = new OrganisationRepo(_conn);
            OrganisationDBO? organisationDetails = organisationRepo.GetOrgById((int)orgId).GetAwaiter().GetResult();
            string? orgEmailFooter = GetValueFromAdditionalSettings(organisationDetails?.AdditionalSettings, "emailFooter");

            // Determine user name for email - prefer DisplayName, fallback to FirstName + LastName, then "User"
            string userName = "User";
            if (!string.IsNullOrWhiteSpace(userDetails.DisplayName))
            {
                userName = userDetails.DisplayName;
            }
            else if (!string.IsNullOrWhiteSpace(userDetails.FirstName) || !string.IsNullOrWhiteSpace(userDetails.LastName))
            {
                userName = $"{userDetails.FirstName} {userDetails.LastName}".Trim();
            }

            // Besides the shared fields, this model carries creatorName, the answer and
            // answeredOn.
            var userDetailsObj = new
            {
                userName = userName,
                id = mocUid,
                siteName = siteName,
                organisationName = organisationName,
                creatorName = creatorName,
                clarification = clarification,
                answer = answer,
                answeredOn = answeredOn,
                redirectLink = mocViewLink,
                emailFooter = orgEmailFooter
            };
            _objLogger.Info("Sending MOC Approver Clarification email to MOC Creator: " + userDetails.Email);
            // Template and subject are read directly from settings, without an
            // organisation-specific override.
            ResponseDBO response = EmailHelper.SendEmail(ConfigurationManager.AppSettings["MOC_APPROVER_CLARIFICATION_EMAIL_TEMPLATE"], ConfigurationManager.AppSettings["MOC_APPROVER_CLARIFICATION_EMAIL_SUBJECT"], userDetailsObj, userDetails.Email, "", organisationFromAddress: organisationEmailFromMappings.GetValueOrDefault((int)orgId));
            // Only a sent email is recorded, with the approver's template content stored when
            // present.
            if (response != null && response.isSent)
            {
                if (!string.IsNullOrWhiteSpace(response.TemplateContent))
                {
                    userTemplateContent[userDetails.Id.Value] = response.TemplateContent;
                }
                AddUserModuleNotificationHelper.AddUserModuleNotification(Convert.ToInt32(orgId), mocID, new List<int> { userDetails.Id.Value }, userTemplateContent, mimetoModuleId, UserModuleNotificationType.Email, userDetails.Id.Value, connectionString, mocViewLink);
            }
            NotificationDBO notification = new NotificationDBO();
            string pushTitle = ConfigurationManager.AppSettings["MOC_APPROVER_CLARIFICATION_PUSH_NOTIFICATION_TEMPLATE_SUBJECT"];
            string pushBody = ConfigurationManager.AppSettings["MOC_APPROVER_CLARIFICATION_PUSH_NOTIFICATION_TEMPLATE_BODY"];
            UserDeviceRepo userDeviceRepo = new UserDeviceRepo(connectionString);
            LogInfo("# Preparing notification body #", null, nameof(SendNotificationToMOCApproverForClarificationAnswer));
            // The push body format receives the MOC uid as {0}; the title goes through
            // TitleOverride as configured.
            pushBody = string.Format(pushBody, mocUid);
            notification.Description = pushBody;
            notification.LinkUrl = mocViewLink;
            PushNotificationProperties notificationModel = new PushNotificationProperties();
            notificationModel.NotificationType = NotificationType.MOC_NOTIFICATION;
            notificationModel.OrganisationId = Convert.ToInt32(orgId);
            notificationModel.MocId = mocID;
            notificationModel.SiteName = siteName;
            notificationModel.TitleOverride = pushTitle;
            // Devices are selected by event name, organisation and the approver's id.
            var notificationTargetUserDevices = GetTargetedUserDevices(eventName, (int)orgId, id); ;
            foreach (UserDeviceDBO notificationTargetUserDevice in notificationTargetUserDevices)
            {
                LogInfo("# Checking for device existence #", null, nameof(SendNotificationToMOCApproverForClarificationAnswer));
                if (notificationTargetUserDevice != null)
                {
                    LogInfo("# User device exists #", null, nameof(SendNotificationToMOCApproverForClarificationAnswer));
                    _objLogger.Debug("Sending MOC Approver Clarification Notification for MOC Id:" + mocId);
                    // A failed push is logged only, and the loop continues with the next device.
                    var isNotificationSent = AwsHelper.SendAppNotification(notificationTargetUserDevice, notification, organisationName, connectionString, notificationModel);
                    if (!isNotificationSent)
                    {
                        LogInfo("# Push notification did not send #", null, nameof(SendNotificationToMOCApproverForClarificationAnswer));
                    }
                    else
                    {
                        LogInfo("# Push notification sent #", null, nameof(SendNotificationToMOCApproverForClarificationAnswer));
                    }
                }
                else
                {
                    LogInfo("# No device exists #", null, nameof(SendNotificationToMOCApproverForClarificationAnswer));
                }
            }
        }

        /// <summary>
        /// Notifies the user given by closedById that the ticket was reopened, by email, WhatsApp
        /// and push. It returns early when the incident or that user is not found. Being async
        /// void, it returns to its caller at the first await that does not complete at once, and
        /// the caller gets no task to await.
        /// </summary>
        public async void SendIncidentReopenNotification(string eventName, long incidentId, long closedById)
        {
            OrganisationRepo _organisationRepo = new OrganisationRepo(_conn);

            TaltetorRepo taltetorRepo = new TaltetorRepo(connectionString);
            int mimetoModuleId = taltetorRepo.GetMimetoModuleIdByModuleName("Tickets");
            Dictionary<int, string> userTemplateContent = new Dictionary<int, string>();
            DivisionDBO division = new DivisionDBO();

            IncidentsRepo incidentsRepo = new IncidentsRepo(_conn);
            // Convert.ToInt32 on a long throws OverflowException for values outside the int range.
            IncidentDBO incident = incidentsRepo.GetIncidentById(Convert.ToInt32(incidentId));
            if (incident == null)
            {
                return;
            }
            incident.LocationName = GetIncidentSiteWithChecklistLocation(incident, incident.LocationName);
            string ticketDescription = incidentsRepo.GetChecklistAnswersByQuestion("Description", (int)incidentId);
            string locationUrlPin = ConfigurationManager.AppSettings["GOOGLE_MAPS_LINK"] + incident.Latitude.ToString() + "," + incident.Longitude.ToString();
            string incidentViewLink = BuildIncidentViewLink(Convert.ToInt64(incident.OrganisationId), Convert.ToInt64(incident.Id));
            // Awaits the organisation lookup here, where the other methods block on it.
            OrganisationDBO? organisationDetails = await new OrganisationRepo(_conn).GetOrgById(incident.OrganisationId.Value);
            string? orgEmailFooter = GetValueFromAdditionalSettings(organisationDetails?.AdditionalSettings, "emailFooter");
            // Attachments are loaded so the first one can supply the push notification's file URL.
            incident.IncidentAttachments = incidentsRepo.GetIncidentAttachments(Convert.ToInt32(incident.Id));
            _objLogger.Debug("Generating report.");
            IncidentReporter.API.BLL.IncidentsBLL iBLL = new IncidentReporter.API.BLL.IncidentsBLL(connectionString);
            // The returned incident replaces the loaded one, so every field read afterwards,
            // CreatedOn included, comes from GetConvertedTimeZone's result.
            incident = iBLL.GetConvertedTimeZone(incident);

            UsersRepo usersRepo = new UsersRepo(_conn);
            // An unknown user id ends the method before anything is sent.
            UserDBO closedBy = usersRepo.GetUserById((int)closedById);
            if (closedBy == null) return;

            DateTime? startDateTime = incident.CreatedOn.Value;
            // A null or empty reporter becomes "a user" in both message models.
            if (incident.ReportedBy == null || incident.ReportedBy == string.Empty)
            { incident.ReportedBy = "a user"; }

            if (!string.IsNullOrWhiteSpace(closedBy.Email))
            {
                LogInfo("## Sending email to " + closedBy.DisplayName + ", UserId : " + ((int)closedById).ToString() + " for reopen notification ##", null, "SendIncidentReopenNotification");
                // CreatedOn is written on a 12-hour clock with an AM/PM designator, or as empty
                // text when it has no value.
                var userDetails = new { UserName = closedBy.DisplayName, ticketId = incident.IncidentUid, description = ticketDescription, location = incident.LocationName, division = incident.DivisionName, organisationName = incident.OrganisationName, affectedUser = incident.ReportedBy, createdOn = incident.CreatedOn.HasValue ? incident.CreatedOn.Value.ToString("dd-MMM-yyyy hh:mm:ss tt") : string.Empty, redirectlink = "<a href = \"" + incidentViewLink + "\">Click to open</a>", emailFooter = orgEmailFooter };
                string templateFile = ConfigurationManager.AppSettings["INCIDENT_REOPEN_EMAIL_TEMPLATE"];
                // Same per-organisation override lookup as the inform-to email, falling back to
                // the default reopen template.
                string templateFileOverride = Path.Combine(ConfigurationManager.AppSettings["ORG_SPECIFIC_FOLDER_PATH_TICKETS"], incident.OrganisationId.ToString(), templateFile);
                if (!File.Exists(ConfigurationManager.AppSettings["DIRECTORY_PATH"] + templateFileOverride))
                {
                    templateFileOverride = ConfigurationManager.AppSettings["INCIDENT_REOPEN_EMAIL_TEMPLATE"];
                }
                // The subject format takes the ticket uid as {0} and the division name as {1}.
                string emailSubject = string.Format(ConfigurationManager.AppSettings["INCIDENT_REOPEN_EMAIL_SUBJECT"], incident.IncidentUid, incident.DivisionName);
                _objLogger.Debug("Sending Assigned To Email for IncidentId:" + incident.Id.ToString());
                ResponseDBO response = EmailHelper.SendEmail(templateFileOverride, emailSubject, userDetails, closedBy.Email, "", organisationFromAddress: organisationEmailFromMappings.GetValueOrDefault(incident.OrganisationId.Value));
                // Only a sent email is recorded, with template content stored when non-blank.
                if (response != null && response.isSent)
                {
                    if (!string.IsNullOrWhiteSpace(response.TemplateContent))
                    {
                        userTemplateContent[closedBy.Id.Value] = response.TemplateContent;
                    }
                    AddUserModuleNotificationHelper.AddUserModuleNotification(incident.OrganisationId.Value, Convert.ToInt32(incidentId), new List<int> { closedBy.Id.Value }, userTemplateContent, mimetoModuleId, UserModuleNotificationType.Email, closedBy.Id.Value, connectionString, incidentViewLink);
                }
            }

            // WhatsApp is sent independently of the email, whenever both a country code and a
            // number are present.
            if (!string.IsNullOrWhiteSpace(closedBy.CountryCode) && !string.IsNullOrWhiteSpace(closedBy.WhatsAppNumber))
            {
                // Plus signs are removed after joining, so "+44" and "7700900123" give
                // "447700900123".
                string whatsAppNumber = (closedBy.CountryCode + closedBy.WhatsAppNumber).Replace("+", "");
                var userDetails = new { UserName = closedBy.DisplayName, ticketId = incident.IncidentUid, createdOn = incident.CreatedOn.HasValue ? incident.CreatedOn.Value.ToString("dd-MMM-yyyy hh:mm:ss tt") : string.Empty, division = incident.DivisionName, location = incident.LocationName, description = incident.LocationName, descr2 = !string.IsNullOrWhiteSpace(ticketDescription) ? ticketDescription : "NA", reportedBy = incident.ReportedBy, redirectLink = incidentViewLink, emailFooter = orgEmailFooter };
                _objLogger.Debug("Sending Inform-To Update WhatsApp for IncidentId:" + incident.Id.ToString());
                WhatsappHelper.SendWhatsAppMessage(WhatsAppEvents.telmevo_ticket_reopen_whatsapp_template_galbetia_v2.ToString(), userDetails, whatsAppNumber);
            }

            UserDeviceRepo userDeviceRepo = new UserDeviceRepo(_conn);
            NotificationDBO notification = new NotificationDBO();
            string pushTitle = ConfigurationManager.AppSettings["INCIDENT_REOPEN_PUSH_NOTIFICATION_SUBJECT"];
            string pushBody = ConfigurationManager.AppSettings["INCIDENT_REOPEN_PUSH_NOTIFICATION_BODY"];
            // Only the title is formatted, with the ticket uid as {0}; the body setting is used
            // unchanged.
            pushTitle = string.Format(pushTitle, incident.IncidentUid);
            notification.Description = pushBody;
            notification.LinkUrl = incidentViewLink;
            // Only the first attachment is used, its MediaUrl combined with the configured media
            // server URL.
            if (incident.IncidentAttachments != null && incident.IncidentAttachments.Any())
            {
                string fileUrl = incident.IncidentAttachments[0].MediaUrl;
                notification.FileUrl = Path.Combine(IncidentReporter.API.Handlers.AppConfig.Get("MEDIA_SERVER_URL"), fileUrl);
            }
            PushNotificationProperties notificationModel = new PushNotificationProperties();
            notificationModel.NotificationType = NotificationType.INCIDENT_STATUS_UPDATE;
            notificationModel.DivisionName = incident.DivisionName;
            notificationModel.OrganisationId = incident.OrganisationId;
            notificationModel.IncidentId = incident.Id;
            List<UserDeviceDBO> notificationTargetUserDevices = new List<UserDeviceDBO>();
            // Devices are selected by event name, the ticket's organisation and the reopen
            // recipient's id.
            notificationTargetUserDevices = GetTargetedUserDevices(eventName, incident.OrganisationId.Value, closedBy.Id.Value); ;
            foreach (UserDeviceDBO notificationTargetUserDevice in notificationTargetUserDevices)
            {
                if (notificationTargetUserDevice != null)
                {
                    _objLogger.Debug("Sending Reopen Push Notification for IncidentId:" + incident.Id.ToString());
                    // The formatted title is passed as the third argument, where the MOC methods
                    // pass the organisation name; the send result is not checked.
                    AwsHelper.SendAppNotification(notificationTargetUserDevice, notification, pushTitle, connectionString, notificationModel);
                }
            }
        }
    }
}

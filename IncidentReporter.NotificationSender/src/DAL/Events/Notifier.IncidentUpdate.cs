/*
 * Sends notifications about an update to an existing incident, through email, WhatsApp and app
 * push messages. It loads the incident and its history entry once and builds shared content from
 * them: an HTML comment text, a plain comment text, a checklist list, links, the footer and the
 * ticket name. It then notifies three groups in turn: the ticket creator, the current assignees
 * (skipped when isTicketAssigned is true), and first-level escalation users for the incident's
 * division. Each group gets its own filtering by site access, active status and exclusion of users
 * already covered, and each send reuses the content built at the start.
 */
using IncidentReporter.API.BLL;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.NotificationSender.Helpers;
using IncidentReporter.NotificationSender.Models;
using System;
using IncidentReporter.API.Handlers;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;



namespace IncidentReporter.NotificationSender.DAL.Events
{
    public partial class Notifier : PelrivoHelper
    {
        /// <summary>
        /// Returns early only when the incident is not found; after that, every step runs in order
        /// and no step's failure is caught here. incidentId is a long but is narrowed with
        /// Convert.ToInt32 or an int cast for each repository call, so it must fit in an int.
        /// </summary>
        public void SendUpdateIncidentNotification(string eventName, long incidentId, long incidentHistoryId,bool isTicketAssigned)
        {
            IncidentDBO response = null;
            UserDBO ticketCreatorUser = null;
            UserDBO user;
            DivisionDBO divisionDBO = new DivisionDBO();
            IncidentsRepo incidentsRepo = new IncidentsRepo(_conn);
            response = incidentsRepo.GetIncidentById(Convert.ToInt32(incidentId));
            if (response == null)
            {
                return;
            }
            // Replaces LocationName before any message is built, so every channel below shows the
            // site text returned by GetIncidentSiteWithChecklistLocation rather than the stored
            // name.
            response.LocationName = GetIncidentSiteWithChecklistLocation(response, response.LocationName);
            string descriptionAnswer = incidentsRepo.GetChecklistAnswersByQuestion("Description", (int)response.Id);
            // The map link is the configured prefix followed by "latitude,longitude", for example
            // a prefix plus "51.5,-0.12"; it is only used inside the email anchor built later.
            string googleMapLink = ConfigurationManager.AppSettings["GOOGLE_MAPS_LINK"] + response.Latitude + "," + response.Longitude;
            string incidentViewLink = BuildIncidentViewLink(Convert.ToInt64(response.OrganisationId), Convert.ToInt64(response.Id));
            // The checklist and attachments are loaded onto response before the time-zone
            // conversion, and the rest of the method reads them from the object that
            // GetConvertedTimeZone returns.
            response.CheckListData = incidentsRepo.GetCheckListsByIncidentId((int)incidentId);
            response.IncidentAttachments = incidentsRepo.GetIncidentAttachments(Convert.ToInt32(response.Id));
            IncidentsBLL incidentsBLL = new IncidentsBLL(connectionString);
            // Later fields, including CreatedOn in the email time stamp, are read from this
            // returned object, so the conversion has to happen before the message parameters are
            // built.
            response = incidentsBLL.GetConvertedTimeZone(response);
            // One properties object is shared by every push send in this method, including the
            // creator, assignee and escalation sends, so all of them carry the same type, division
            // and organisation.
            PushNotificationProperties pushNotificationProperties = new PushNotificationProperties();
            pushNotificationProperties.NotificationType = NotificationType.INCIDENT_STATUS_UPDATE;
            pushNotificationProperties.DivisionName = response.DivisionName;
            pushNotificationProperties.OrganisationId = response.OrganisationId;
            OrganisationRepo organisationRepo = new OrganisationRepo(_conn);
            // Blocks on the asynchronous lookup with GetAwaiter().GetResult(), so this method
            // stays synchronous; a failed task rethrows its exception here.
            OrganisationDBO organisationDBO = organisationRepo.GetOrgById(response.OrganisationId.Value).GetAwaiter().GetResult();
            // When the organisation is not found, the null-conditional passes null settings to the
            // lookup rather than throwing.
            var emailFooter = GetValueFromAdditionalSettings(organisationDBO?.AdditionalSettings, "emailFooter");
            pushNotificationProperties.IncidentId = response.Id;
            string checkList = string.Empty;
            TaltetorRepo taltetorRepo = new TaltetorRepo(_conn);
            // The module's custom name is used in email subjects and WhatsApp parameters; a blank
            // or missing value falls back to "Ticket".
            string ticketCustomName = taltetorRepo.GetCustomNameForModuleByModuleName(response.OrganisationId.Value, "Tickets");
            if (string.IsNullOrWhiteSpace(ticketCustomName))
            {
                ticketCustomName = "Ticket";
            }
            // Builds an HTML list with one item per checklist entry, question and answer each
            // HTML-encoded, for example "Checklist:<ul><li>Q - A</li></ul>". With no entries,
            // checkList stays empty and the email shows no checklist section.
            if (response.CheckListData != null && response.CheckListData.Any())
            {
                checkList = "Checklist:<ul>";
                foreach (var c in response.CheckListData)
                {
                    checkList = checkList + "<li>" + WebUtility.HtmlEncode(c.Question) + " - " + WebUtility.HtmlEncode(c.Answer) + "</li>";
                }
                checkList += "</ul>";
            }
            // The history entry supplies the change text; two forms are built from it,
            // resultComments as HTML for email and comments as plain text for WhatsApp and push.
            IncidentHistoryDBO incidentHistory = incidentsRepo.GetIncidentHistoryById(incidentHistoryId);
            // The text is encoded before the newlines become ".<br/>", so the inserted tags are
            // not escaped. For example "\nStatus changed\nPriority raised" becomes "Status
            // changed.<br/>Priority raised".
            string resultComments = incidentHistory.IncidentUpdateComments != null ? WebUtility.HtmlEncode(incidentHistory.IncidentUpdateComments.TrimStart('\n')).Replace("\n", ".<br/>") : "";
            // The same input becomes ",Status changed,Priority raised", then loses its leading
            // comma, then has ", " put in for each comma, giving "Status changed, Priority
            // raised". Commas already inside the text also gain a following space.
            string comments = incidentHistory.IncidentUpdateComments != null ? incidentHistory.IncidentUpdateComments.Replace("\n", ",").TrimStart(',').Replace(",", ", ") : "";
            // Free-text comments are appended after the update text, with a separator only when
            // update text exists, so a history entry holding only comments produces "Comments are
            // added as: ..." on its own.
            if (!string.IsNullOrWhiteSpace(incidentHistory.Comments))
            {
                resultComments += (incidentHistory.IncidentUpdateComments != null ? "<br/>" : "");
                resultComments = resultComments + "Comments are added as: " + WebUtility.HtmlEncode(incidentHistory.Comments);
                comments += (incidentHistory.IncidentUpdateComments != null ? ", " : "");
                comments = comments + "Comments are added as " + incidentHistory.Comments;
            }
            // Removes trailing dots and spaces from both forms, so a text ending in "." or a
            // leftover separator does not end the message with punctuation.
            char[] charsToTrim = { '.', ' ' };
            resultComments = resultComments.TrimEnd(charsToTrim);
            comments = comments.TrimEnd(charsToTrim);
            // The creator's ID is run through the same active-user filter as the other groups; the
            // creator block below runs only when that filter returns at least one ID.
            List<int> users = new List<int>();
            users.Add(response.UserId.Value);
            List<int> assignees = GetActiveUserIdsForOrganisation(users, response.OrganisationId.Value);
            if (assignees != null && assignees.Any())
            {
                if (response.UserId.HasValue)
                {
                    // The creator is notified only if they have access to the incident's site,
                    // checked against LocationId.
                    if (CheckIfUserIdHasAccessToSite(response.UserId.Value, response.LocationId))
                    {
                        UsersRepo usersRepo = new UsersRepo(_conn);
                        ticketCreatorUser = usersRepo.GetUserById(response.UserId.Value);
                        // Email is sent only when the creator has a non-blank address; WhatsApp
                        // and push below are checked on their own, so a user without email can
                        // still get those.
                        if (!string.IsNullOrWhiteSpace(ticketCreatorUser.Email))
                        {
                            var emailParams = new
                            {
                                Requester = ticketCreatorUser.DisplayName,
                                TicketId = response.IncidentUid,
                                Comment = resultComments,
                                ChecklistDescription = WebUtility.HtmlEncode(descriptionAnswer),
                                TicketSite = WebUtility.HtmlEncode(response.LocationName),
                                TicketSiteGroup = response.DivisionName,
                                TicketCreateTime = response.CreatedOn == null ? string.Empty : response.CreatedOn.Value.ToString("dd-MMM-yyyy hh:mm:ss tt"),
                                ReportedBy = WebUtility.HtmlEncode(response.ReportedBy),
                                CountryCode = response.CountryCode,
                                MobileNumber = response.MobileNumber,
                                AdditionalInfoCheckList = checkList,
                                Url = "<a href = \"" + googleMapLink + "\">Click here</a>",
                                IncidentViewUrl = "<a href = \"" + incidentViewLink + "\">Click to open</a>",
                                OrgName = response.OrganisationName,
                                EmailFooter = emailFooter
                            };
                            // The template path is tried per organisation: the tickets folder
                            // setting, then the organisation ID, then the template name, combined.
                            // For organisation 42 this is the tickets folder, then "42", then the
                            // template file. DIRECTORY_PATH is joined by plain concatenation, so
                            // it has to end with a separator for the existence check to find the
                            // file.
                            string emailTemplateName = ConfigurationManager.AppSettings["INCIDENT_UPDATE_EMAIL_TEMPLATE"];
                            string relativeTemplatePath = Path.Combine(ConfigurationManager.AppSettings["ORG_SPECIFIC_FOLDER_PATH_TICKETS"], response.OrganisationId.ToString(), emailTemplateName);
                            string emailPath = ConfigurationManager.AppSettings["DIRECTORY_PATH"] + relativeTemplatePath;
                            // When no organisation-specific file exists, the relative path falls
                            // back to the bare template name and emailPath becomes null;
                            // EmailHelper gets that null as its path argument.
                            if (!File.Exists(emailPath))
                            {
                                emailTemplateName = relativeTemplatePath = ConfigurationManager.AppSettings["INCIDENT_UPDATE_EMAIL_TEMPLATE"];
                                emailPath = null;
                            }
                            // The subject setting is a format string with {0} as the ticket custom
                            // name and {1} as the incident's UID.
                            string emailSubject = string.Format(ConfigurationManager.AppSettings["INCIDENT_UPDATE_EMAIL_SUBJECT"], ticketCustomName, response.IncidentUid);
                            _objLogger.Debug("Sending Email for IncidentId:" + incidentId.ToString());
                            // The sender comes from the organisation's mapping; an organisation
                            // with no entry gets the dictionary's default value.
                            EmailHelper.SendEmail(relativeTemplatePath, emailSubject, emailParams, ticketCreatorUser.Email, "", null, null, emailPath, organisationEmailFromMappings.GetValueOrDefault(response.OrganisationId.Value));
                        }
                        // WhatsApp is sent only when both country code and number are non-blank.
                        if (!string.IsNullOrWhiteSpace(ticketCreatorUser.CountryCode) && !string.IsNullOrWhiteSpace(ticketCreatorUser.WhatsAppNumber))
                        {
                            // Country code and number are joined and every "+" is removed, for
                            // example "+44" and "7700900123" give "447700900123".
                            var toMobileno = (ticketCreatorUser.CountryCode + ticketCreatorUser.WhatsAppNumber).Replace("+", "");
                            // Blank description and site values are replaced by a single space, so
                            // these template parameters are never empty strings.
                            var whatsappParam = new
                            {
                                Name = ticketCreatorUser.DisplayName,
                                TicketName = ticketCustomName,
                                TicketID = response.IncidentUid,
                                TicketDescription = comments,
                                TicketDescription2 = ticketCustomName,
                                Checklist = !string.IsNullOrWhiteSpace(descriptionAnswer) ? descriptionAnswer : " ",
                                Site = !string.IsNullOrWhiteSpace(response.LocationName) ? response.LocationName : " ",
                                SiteGroup = response.DivisionName,
                                ReportedBy = response.ReportedBy,
                                OrganisationName = response.OrganisationName,
                                OrganisationStatus = response.IncidentStatusName,
                                ViewLink = incidentViewLink,
                                EmailFooter = emailFooter
                            };
                            _objLogger.Debug("Sending Assigned To Whatsapp for IncidentId:" + incidentId.ToString());
                            string templateName = WhatsAppEvents.telmevo_ticket_update_whatsapp_template_v4.ToString();
                            WhatsappHelper.SendWhatsAppMessage(templateName, whatsappParam, toMobileno);
                        }
                        UserDeviceRepo deviceRepo = new UserDeviceRepo(_conn);
                        NotificationDBO notification = new NotificationDBO();
                        // The push subject and body settings are format strings: the subject takes
                        // the incident UID as {0} and the body takes the plain comments as {0}.
                        string pushNotifyAssigneeSubject = ConfigurationManager.AppSettings["INCIDENT_UPDATE_COMMENTS_PUSH_NOTIFICATION_TEMPLATE_SUBJECT"];
                        string pushNotifyAssigneeBody = ConfigurationManager.AppSettings["INCIDENT_UPDATE_COMMENTS_PUSH_NOTIFICATION_TEMPLATE_BODY"];
                        LogInfo("# Preparing notification body #", null, "SendUpdateIncidentNotification");
                        pushNotifyAssigneeSubject = string.Format(pushNotifyAssigneeSubject, response.IncidentUid);
                        pushNotifyAssigneeBody = string.Format(pushNotifyAssigneeBody, comments);
                        notification.Description = pushNotifyAssigneeBody;
                        // Only the creator's push carries the incident view link; the assignee and
                        // escalation pushes below leave LinkUrl unset.
                        notification.LinkUrl = incidentViewLink;
                        // Only the first attachment is attached, as the media server base joined
                        // with its MediaUrl through Path.Combine.
                        if (response.IncidentAttachments != null && response.IncidentAttachments.Any())
                        {
                            string mediaUrl = response.IncidentAttachments[0].MediaUrl;
                            notification.FileUrl = Path.Combine(AppConfig.Get("MEDIA_SERVER_URL"), mediaUrl);
                        }
                        // Devices are looked up for the creator alone; the list can hold null
                        // entries, which are logged and skipped.
                        List<UserDeviceDBO> assigneeDevices = GetTargetedUserDevices(eventName, response.OrganisationId.Value, response.UserId.Value);
                        foreach (var device in assigneeDevices)
                        {
                            LogInfo("# Checking for device existence #", null, "SendUpdateIncidentNotification");
                            if (device != null)
                            {
                                LogInfo("# User device exists #", null, "SendUpdateIncidentNotification");
                                _objLogger.Debug("Sending Assigned To Notification for IncidentId:" + incidentId.ToString());
                                // A failed push is only logged; the loop goes on to the remaining
                                // devices and nothing is retried.
                                bool sendPushNotification = AwsHelper.SendAppNotification(device, notification, pushNotifyAssigneeSubject, connectionString, pushNotificationProperties);
                                if (!sendPushNotification)
                                {
                                    LogInfo("# Push notification did not send #", null, "SendUpdateIncidentNotification");
                                }
                                else
                                {
                                    LogInfo("# Push notification sent #", null, "SendUpdateIncidentNotification");
                                }
                            }
                            else
                            {
                                LogInfo("# No device exists #", null, "SendUpdateIncidentNotification");
                            }
                        }
                    }
                }
            }
            // When isTicketAssigned is true, the query runs over an empty list, so no assignee IDs
            // go into the filter and this group gets nothing from the repository.
            List<int> assigneeList = (from x in isTicketAssigned ? new List<IncidentUserDBO>() : incidentsRepo.GetIncidentAssignees((int)incidentId) select x.AssignedTo).ToList();
            assignees = GetActiveUserIdsForOrganisation(assigneeList, response.OrganisationId.Value);
            foreach (var a in assignees)
            {
                // The creator is skipped here because they were handled above. If UserId is null,
                // the lifted comparison is always true and no one is skipped.
                if (a != response.UserId)
                {
                    UsersRepo usersRepo = new UsersRepo(_conn);
                    user = usersRepo.GetUserById(a);
                    // Only a null address is skipped here, unlike the whitespace check used for
                    // the creator.
                    if (user.Email != null)
                    {
                        var emailParams = new
                        {
                            Requester = user.DisplayName,
                            TicketId = response.IncidentUid,
                            Comment = resultComments,
                            ChecklistDescription = WebUtility.HtmlEncode(descriptionAnswer),
                            TicketSite = WebUtility.HtmlEncode(response.LocationName),
                            TicketSiteGroup = response.DivisionName,
                            TicketCreateTime = response.CreatedOn == null ? string.Empty : response.CreatedOn.Value.ToString("dd-MMM-yyyy hh:mm:ss tt"),
                            ReportedBy = WebUtility.HtmlEncode(response.ReportedBy),
                            CountryCode = response.CountryCode,
                            MobileNumber = response.MobileNumber,
                            AdditionalInfoCheckList = checkList,
                            Url = "<a href = \"" + googleMapLink + "\">Click here</a>",
                            IncidentViewUrl = "<a href = \"" + incidentViewLink + "\">Click to open</a>",
                            OrgName = response.OrganisationName,
                            EmailFooter = emailFooter
                        };
                        string emailTemplateName = ConfigurationManager.AppSettings["INCIDENT_UPDATE_EMAIL_TEMPLATE"];
                        string relativeTemplatePath = Path.Combine(ConfigurationManager.AppSettings["ORG_SPECIFIC_FOLDER_PATH_TICKETS"], response.OrganisationId.ToString(), emailTemplateName);
                        string emailPath = ConfigurationManager.AppSettings["DIRECTORY_PATH"] + relativeTemplatePath;
                        if (!File.Exists(emailPath))
                        {
                            emailTemplateName = relativeTemplatePath = ConfigurationManager.AppSettings["INCIDENT_UPDATE_EMAIL_TEMPLATE"];
                            emailPath = null;
                        }
                        string emailSubject = string.Format(ConfigurationManager.AppSettings["INCIDENT_UPDATE_EMAIL_SUBJECT"], ticketCustomName, response.IncidentUid);
                        _objLogger.Debug("Sending Email for IncidentId:" + incidentId.ToString());
                        EmailHelper.SendEmail(relativeTemplatePath, emailSubject, emailParams, user.Email, "", null, null, emailPath, organisationEmailFromMappings.GetValueOrDefault(response.OrganisationId.Value));
                    }
                    if (!string.IsNullOrWhiteSpace(user.CountryCode) && !string.IsNullOrWhiteSpace(user.WhatsAppNumber))
                    {
                        var toMobileno = (user.CountryCode + user.WhatsAppNumber).Replace("+", "");
                        var whatsappParam = new
                        {
                            Name = user.DisplayName,
                            TicketName = ticketCustomName,
                            TicketID = response.IncidentUid,
                            TicketDescription = comments,
                            TicketDescription2 = ticketCustomName,
                            Checklist = !string.IsNullOrWhiteSpace(descriptionAnswer) ? descriptionAnswer : " ",
                            Site = !string.IsNullOrWhiteSpace(response.LocationName) ? response.LocationName : " ",
                            SiteGroup = response.DivisionName,
                            ReportedBy = response.ReportedBy,
                            OrganisationName = response.OrganisationName,
                            OrganisationStatus = response.IncidentStatusName,
                            ViewLink = incidentViewLink,
                            EmailFooter = emailFooter
                        };
                        _objLogger.Debug("Sending Assigned To Whatsapp for IncidentId:" + incidentId.ToString());
                        string templateName = WhatsAppEvents.telmevo_ticket_update_whatsapp_template_v4.ToString();
                        WhatsappHelper.SendWhatsAppMessage(templateName, whatsappParam, toMobileno);
                    }
                }
            }
            // One push batch goes to all filtered assignees together. Unlike the email and
            // WhatsApp loop above, this list is not filtered against the creator.
            if (assignees.Any())
            {
                UserDeviceRepo deviceRepo = new UserDeviceRepo(_conn);
                NotificationDBO notification = new NotificationDBO();
                string pushNotifyAssigneeSubject = ConfigurationManager.AppSettings["INCIDENT_UPDATE_COMMENTS_PUSH_NOTIFICATION_TEMPLATE_SUBJECT"];
                string pushNotifyAssigneeBody = ConfigurationManager.AppSettings["INCIDENT_UPDATE_COMMENTS_PUSH_NOTIFICATION_TEMPLATE_BODY"];
                LogInfo("# Preparing notification body #", null, "SendUpdateIncidentNotification");
                pushNotifyAssigneeSubject = string.Format(pushNotifyAssigneeSubject, response.IncidentUid);
                pushNotifyAssigneeBody = string.Format(pushNotifyAssigneeBody, comments);
                notification.Description = pushNotifyAssigneeBody;
                if (response.IncidentAttachments != null && response.IncidentAttachments.Any())
                {
                    string mediaUrl = response.IncidentAttachments[0].MediaUrl;
                    notification.FileUrl = Path.Combine(AppConfig.Get("MEDIA_SERVER_URL"), mediaUrl);
                }
                // The IDs are turned into nullable ints to match the list form of
                // GetTargetedUserDevices.
                List<UserDeviceDBO> assigneeDevices = GetTargetedUserDevices(eventName, response.OrganisationId.Value, assignees.Select(x => (int?)x).ToList());
                foreach (var device in assigneeDevices)
                {
                    LogInfo("# Checking for device existence #", null, "SendUpdateIncidentNotification");
                    if (device != null)
                    {
                        LogInfo("# User device exists #", null, "SendUpdateIncidentNotification");
                        _objLogger.Debug("Sending Assigned To Notification for IncidentId:" + incidentId.ToString());
                        bool sendPushNotification = AwsHelper.SendAppNotification(device, notification, pushNotifyAssigneeSubject, connectionString, pushNotificationProperties);
                        if (!sendPushNotification)
                        {
                            LogInfo("# Push notification did not send #", null, "SendUpdateIncidentNotification");
                        }
                        else
                        {
                            LogInfo("# Push notification sent #", null, "SendUpdateIncidentNotification");
                        }
                    }
                    else
                    {
                        LogInfo("# No device exists #", null, "SendUpdateIncidentNotification");
                    }
                }
            }

            #region Code to notify Level based escalation off the incident
            // Escalation levels are read by the incident's division ID, which is cast to int.
            var escalateusers = new IncidentsRepo(_conn).GetEscalationLevelsfromEscalateMasterByDivisionId((int)response.DivisionId);
            // The first level is defined by the first returned entry's TotalMins, not by a
            // computed minimum, so this relies on the order the repository returns. With an empty
            // result firstlevelmins stays 0.
            int firstlevelmins = 0;
            if (escalateusers != null && escalateusers.Count != 0)
            {
                firstlevelmins = escalateusers[0].TotalMins;
            }
            List<EscalateDBO> firstlevelusers = new List<EscalateDBO>();

            // Keeps every entry whose TotalMins equals that first value, for example entries with
            // 30, 30 and 60 give the two 30-minute entries.
            foreach (var item in escalateusers)
            {
                if (item.TotalMins == firstlevelmins)
                {
                    firstlevelusers.Add(item);
                }
            }
            // Each first-level entry has its own user list and notification type, so one user
            // listed in two entries can be notified twice.
            for (int i = 0; i < firstlevelusers.Count; i++)
            {
                // UserIds is a comma-separated string such as "5,12,40", giving [5, 12, 40];
                // int.Parse throws FormatException on an empty or non-numeric part.
                List<int> escalateusers1 = firstlevelusers[i].UserIds.Split(',').Select(int.Parse).ToList();
                List<int> escalatephoneall = new List<int>();
                UserDBO eusers = null;
                string emailAddress = null;
                string phoneno = string.Empty;
                // Only users with access to the incident's site go on to the active-user filter.
                for (int j = 0; j < escalateusers1.Count; j++)
                {
                    if (CheckIfUserIdHasAccessToSite(escalateusers1[j], response.LocationId))
                    {
                        escalatephoneall.Add(escalateusers1[j]);
                    }
                }
                List<int> assignees1 = escalatephoneall;
                escalatephoneall = GetActiveUserIdsForOrganisation(assignees1, response.OrganisationId.Value);
                foreach (var item in escalatephoneall)
                {
                    // Escalation skips both the creator and the user in AssignedToID, since those
                    // are reached by the earlier groups.
                    if (item != response.UserId)
                    {
                        if (item != response.AssignedToID)
                        {
                            UsersRepo usersRepo = new UsersRepo(_conn);
                            eusers = usersRepo.GetUserById(item);
                            emailAddress = eusers.Email;
                            // The entry's notification type picks a single channel per user. A
                            // null type becomes the enum's zero value and matches a branch only if
                            // that value is one of the three tested.
                            if (firstlevelusers[i].NotificationType.GetValueOrDefault() == EscalateNotificationType.email)
                            {
                                // Requester is the creator's name only when the creator block
                                // loaded them; otherwise the null-conditional gives null. Unlike
                                // the other emails, these parameters also carry the organisation
                                // and incident IDs.
                                var emailParams = new
                                {
                                    Requester = ticketCreatorUser?.DisplayName,
                                    TicketId = response.IncidentUid,
                                    Comment = resultComments,
                                    ChecklistDescription = WebUtility.HtmlEncode(descriptionAnswer),
                                    OrganisationId = response.OrganisationId,
                                    IncidentId = incidentId,
                                    TicketSite = WebUtility.HtmlEncode(response.LocationName),
                                    TicketSiteGroup = response.DivisionName,
                                    TicketCreateTime = response.CreatedOn == null ? string.Empty : response.CreatedOn.Value.ToString("dd-MMM-yyyy hh:mm:ss tt"),
                                    ReportedBy = WebUtility.HtmlEncode(response.ReportedBy),
                                    CountryCode = response.CountryCode,
                                    MobileNumber = response.MobileNumber,
                                    AdditionalInfoCheckList = checkList,
                                    Url = "<a href = \"" + googleMapLink + "\">Click here</a>",
                                    IncidentViewUrl = "<a href = \"" + incidentViewLink + "\">Click to open</a>",
                                    OrgName = response.OrganisationName,
                                    EmailFooter = emailFooter
                                };
                                string emailTemplateName = ConfigurationManager.AppSettings["INCIDENT_UPDATE_EMAIL_TEMPLATE"];
                                string relativeTemplatePath = Path.Combine(ConfigurationManager.AppSettings["ORG_SPECIFIC_FOLDER_PATH_TICKETS"], response.OrganisationId.ToString(), emailTemplateName);
                                string emailPath = ConfigurationManager.AppSettings["DIRECTORY_PATH"] + relativeTemplatePath;
                                // Uses the same per-organisation template lookup and fallback as
                                // the creator and assignee emails.
                                if (!File.Exists(emailPath))
                                {
                                    emailTemplateName = relativeTemplatePath = ConfigurationManager.AppSettings["INCIDENT_UPDATE_EMAIL_TEMPLATE"];
                                    emailPath = null;
                                }
                                string emailSubject = string.Empty;
                                {
                                    emailSubject = string.Format(ConfigurationManager.AppSettings["INCIDENT_UPDATE_EMAIL_SUBJECT"], ticketCustomName, response.IncidentUid);
                                    _objLogger.Debug("Sending email for incident closure");
                                }
                                // The address is sent as loaded, with no blank check, to the
                                // escalation user's email.
                                EmailHelper.SendEmail(relativeTemplatePath, emailSubject, emailParams, emailAddress, "", null, null, emailPath, organisationEmailFromMappings.GetValueOrDefault(response.OrganisationId.Value));
                            }
                            else if (firstlevelusers[i].NotificationType.GetValueOrDefault() == EscalateNotificationType.call_out)
                            {
                                if (!string.IsNullOrWhiteSpace(eusers.CountryCode) && !string.IsNullOrWhiteSpace(eusers.WhatsAppNumber))
                                {
                                    phoneno = (eusers.CountryCode + eusers.WhatsAppNumber).Replace("+", "");
                                    var whatsappParam = new
                                    {
                                        Name = eusers.DisplayName,
                                        TicketName = ticketCustomName,
                                        TicketID = response.IncidentUid,
                                        TicketDescription = comments,
                                        TicketDescription2 = ticketCustomName,
                                        Checklist = !string.IsNullOrWhiteSpace(descriptionAnswer) ? descriptionAnswer : " ",
                                        Site = !string.IsNullOrWhiteSpace(response.LocationName) ? response.LocationName : " ",
                                        SiteGroup = response.DivisionName,
                                        ReportedBy = response.ReportedBy,
                                        OrganisationName = response.OrganisationName,
                                        OrganisationStatus = response.IncidentStatusName,
                                        ViewLink = incidentViewLink,
                                        EmailFooter = emailFooter
                                    };
                                    _objLogger.Debug("Sending Assigned To Whatsapp for IncidentId:" + incidentId.ToString());
                                    string templateName = WhatsAppEvents.telmevo_ticket_update_whatsapp_template_v4.ToString();
                                    WhatsappHelper.SendWhatsAppMessage(templateName, whatsappParam, phoneno);
                                }
                            }
                            else if (firstlevelusers[i].NotificationType.GetValueOrDefault() == EscalateNotificationType.push_notification)
                            {
                                UserDeviceRepo deviceRepo = new UserDeviceRepo(_conn);
                                NotificationDBO notification = new NotificationDBO();
                                string pushNotifyAssigneeSubject = ConfigurationManager.AppSettings["INCIDENT_UPDATE_COMMENTS_PUSH_NOTIFICATION_TEMPLATE_SUBJECT"];
                                string pushNotifyAssigneeBody = ConfigurationManager.AppSettings["INCIDENT_UPDATE_COMMENTS_PUSH_NOTIFICATION_TEMPLATE_BODY"];
                                LogInfo("# Preparing notification body #", null, "SendUpdateIncidentNotification");
                                pushNotifyAssigneeSubject = string.Format(pushNotifyAssigneeSubject, response.IncidentUid);
                                pushNotifyAssigneeBody = string.Format(pushNotifyAssigneeBody, comments);
                                notification.Description = pushNotifyAssigneeBody;
                                if (response.IncidentAttachments != null && response.IncidentAttachments.Any())
                                {
                                    string mediaUrl = response.IncidentAttachments[0].MediaUrl;
                                    notification.FileUrl = Path.Combine(AppConfig.Get("MEDIA_SERVER_URL"), mediaUrl);
                                }
                                // Passes the single user ID, so each escalated user's devices are
                                // fetched and sent one user at a time.
                                List<UserDeviceDBO> assigneeDevices = GetTargetedUserDevices(eventName, response.OrganisationId.Value, item);
                                foreach (var device in assigneeDevices)
                                {
                                    LogInfo("# Checking for device existence #", null, "SendUpdateIncidentNotification");
                                    if (device != null)
                                    {
                                        LogInfo("# User device exists #", null, "SendUpdateIncidentNotification");
                                        _objLogger.Debug("Sending Assigned To Notification for IncidentId:" + incidentId.ToString());
                                        // As in the other push loops, the result is only logged
                                        // and a failure does not stop the remaining sends.
                                        bool sendPushNotification = AwsHelper.SendAppNotification(device, notification, pushNotifyAssigneeSubject, connectionString, pushNotificationProperties);
                                        if (!sendPushNotification)
                                        {
                                            LogInfo("# Push notification did not send #", null, "SendUpdateIncidentNotification");
                                        }
                                        else
                                        {
                                            LogInfo("# Push notification sent #", null, "SendUpdateIncidentNotification");
                                        }
                                    }
                                    else
                                    {
                                        LogInfo("# No device exists #", null, "SendUpdateIncidentNotification");
                                    }
                                }
                            }
                        }
                    }
                }

            }
            #endregion
        }
    }
}

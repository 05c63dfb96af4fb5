/*
 * Sends the notices that ask users to validate an incident's closure. The method loads the
 * incident and the data shared by all recipients once: site name, description answer, deep link,
 * organisation footer, attachments, converted dates and the closing user. It then picks recipients
 * from the validation preferences for the requested level. For each recipient it sends an e-mail
 * when an address is set, a WhatsApp template when a country code and number are set, and a push
 * message to each targeted device. Users whose e-mail send succeeds are gathered and recorded in
 * one call at the end.
 */
using IncidentReporter.API.BLL;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.NotificationSender.Helpers;
using IncidentReporter.NotificationSender.Models;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using NLog;
using NsqSharp;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace IncidentReporter.NotificationSender.DAL.Events
{
    public partial class Notifier : PelrivoHelper
    {
        #region Event-Specific 
        #region Send_INCIDENT_CLOSURE_INITIATED_Notification
        /// <summary>
        /// Sends the closure-validation notices for one incident to every user configured for the
        /// given validation level. Only the site safety officer level and the safety head level are
        /// handled; any other level sends nothing and records nothing. The caller awaits the
        /// returned task, so an exception reaches the caller.
        /// </summary>
        public async Task SendIncidentClosureNotification(long incidentId, long closedById, int validationLevel, string eventName)
        {
            // organisationRepo is used inside the site safety officer loop to read the
            // organisation preferences that decide whether the PDF shows the reporter.
            var organisationRepo = new OrganisationRepo(_conn);
            var userDeviceRepo = new UserDeviceRepo(_conn);
            // This module id is the one passed to the final AddUserModuleNotification call; the
            // recipient queries use the id read later into ticektModuleId.
            var ticketModuleId = new TaltetorRepo(connectionString).GetMimetoModuleIdByModuleName("Tickets");
            // Maps user id to the rendered e-mail content; writing through the indexer means a
            // later successful send for the same id replaces the earlier content instead of
            // throwing.
            var userModuleNotificationList = new Dictionary<int, string>();
            // Ids of users whose e-mail was reported as sent; if the recipient list repeats a
            // user, the id is appended once per successful send.
            var IncidentUserModuleNotifications = new List<int>();
            IncidentDBO incident = null;
            DivisionDBO division = new DivisionDBO();
            var objIncident = new IncidentsRepo(_conn);
            // Convert.ToInt32 throws OverflowException for an id outside the int range. A null
            // result skips every send and the final record step.
            incident = objIncident.GetIncidentById(Convert.ToInt32(incidentId));
            if (incident != null)
            {
                // LocationName is replaced by the value GetIncidentSiteWithChecklistLocation
                // returns, so every e-mail, WhatsApp message and PDF below shows that value.
                incident.LocationName = GetIncidentSiteWithChecklistLocation(incident, incident.LocationName);

                // Answer to the "Description" checklist question; the e-mail passes it as is,
                // while WhatsApp replaces a blank answer with "NA".
                var description = objIncident.GetChecklistAnswersByQuestion("Description", (int)incidentId);
                var endpoint = ConfigurationManager.AppSettings["GOOGLE_MAPS_LINK"] + incident.Latitude + "," + incident.Longitude;

                var notification = new NotificationDBO();

                // The same deep link goes into the e-mail anchor, WhatsApp item10, the push
                // LinkUrl and the final module notification record.
                string deepLinkUrl = BuildIncidentViewLink(Convert.ToInt64(incident.OrganisationId), Convert.ToInt64(incident.Id));
                // Reading OrganisationId.Value requires the incident to have an organisation id; a
                // null id throws InvalidOperationException before anything is sent.
                var organisationDBO = await new OrganisationRepo(_conn).GetOrgById(incident.OrganisationId.Value);
                var organisationEmailFooter = organisationDBO?.AdditionalSettings;
                // Footer text is read from the "emailFooter" entry of the organisation's
                // additional settings and is passed both to the e-mail template and to the
                // WhatsApp values.
                var footerTextContent = GetValueFromAdditionalSettings(organisationEmailFooter, "emailFooter");
                // Attachments are loaded here and then used three ways: embedded in the PDF,
                // attached as files when they exist on disk, and the first one linked from the
                // push message.
                incident.IncidentAttachments = objIncident.GetIncidentAttachments(Convert.ToInt32(incident.Id));
                _objLogger.Debug("Generating report.");
                IncidentsBLL blL = new IncidentsBLL(connectionString);
                // The returned object replaces incident, so every later read, including the
                // created date formatted for messages, comes from the converted copy.
                incident = blL.GetConvertedTimeZone(incident);
                // The closing user's display name fills the e-mail message, WhatsApp item2 and the
                // push body.
                var closedByUser = new UsersRepo(_conn).GetUserById((int)closedById);
                var ticektModuleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Tickets");
                // The level picks the branch: the site safety officer value queries recipients
                // with status Published, the safety head value with PartiallyCompleted. Any other
                // value runs neither branch, so the send list stays empty and nothing is recorded.
                if (validationLevel == (int)ValidationLevel.SiteEHSOfficer)
                {
                    PelrivoHelper.LogInfo($"## Sending notification to Site EHS user ##", null, nameof(SendIncidentClosureNotification));
                    // Recipients are the user ids configured for this organisation, module, level,
                    // status and the incident's location; LocationId must have a value for the
                    // cast.
                    var incidentValidationUsers = objIncident.GetValidationUsersFromPreferences((int)incident.OrganisationId, ticektModuleId, validationLevel, IncidentStatus.Published.ToString(), (int)incident.LocationId);
                    PelrivoHelper.LogInfo($"## Notification to be send for these users: {JsonConvert.SerializeObject(incidentValidationUsers)}", null, nameof(SendIncidentClosureNotification));
                    // A null or empty recipient list sends nothing for this level.
                    if (incidentValidationUsers != null && incidentValidationUsers.Count > 0)
                    {
                        foreach (var item in incidentValidationUsers)
                        {
                            // Each item is a user id; the user is loaded fresh for every recipient
                            // and its fields decide which channels are used.
                            var user = new UsersRepo(_conn).GetUserById(item);
                            _ = (DateTime)incident.CreatedOn;
                            // This changes the incident itself, so the "a user" default also
                            // reaches the PDF, WhatsApp item9 and every later recipient; only the
                            // first pass can change it.
                            if (incident.ReportedBy == null || incident.ReportedBy == String.Empty)
                                incident.ReportedBy = "a user";

                            // Only the e-mail depends on an address; WhatsApp and push below run
                            // for the recipient either way.
                            if (!String.IsNullOrWhiteSpace(user.Email))
                            {
                                PelrivoHelper.LogInfo("## Sending email to " + user.DisplayName + ", UserId : " + item + " for Incident Closure Validation notification ##", null, nameof(SendIncidentClosureNotification));
                                // EmailHelper.SendEmail receives this object as template data with
                                // these property names as they stand. createdDate uses day, short
                                // month name, four-digit year and a 12-hour time with an AM/PM
                                // designator, or an empty string when there is no date.
                                var emailBody = new
                                {
                                    Votinguser = user.DisplayName,
                                    TaskNumber = incident.IncidentUid,
                                    question1 = description,
                                    SiteName = incident.LocationName,
                                    DivisionName = incident.DivisionName,
                                    OrganisationName = incident.OrganisationName,
                                    reportedBy = incident.ReportedBy,
                                    createdDate = incident.CreatedOn != null ? ((DateTime)incident.CreatedOn).ToString("dd-MMM-yyyy hh:mm:ss tt") : string.Empty,

                                    Link = "<a href = \"" + deepLinkUrl + "\">Click to open</a>",
                                    Message = "The following safety alert has been resolved by " + closedByUser.DisplayName + ". Please validate the resolution.",
                                    FooterText = footerTextContent
                                };
                                var emailTemplateFilePath = ConfigurationManager.AppSettings["INCIDENT_CLOSURE_EMAIL_TEMPLATE"];
                                var orgSpecificEmailTemplateDirectoryPath = ConfigurationManager.AppSettings["ORG_SPECIFIC_FOLDER_PATH_TICKETS"];
                                // Example: folder setting "Templates", organisation 7 and template
                                // setting "closure.html" combine to "Templates\7\closure.html" on
                                // Windows.
                                var orgSpecificEmailTemplateFilePath = Path.Combine(orgSpecificEmailTemplateDirectoryPath, incident.OrganisationId.ToString(), emailTemplateFilePath);
                                // DIRECTORY_PATH is joined by plain concatenation, so any
                                // separator between it and the relative path must already be part
                                // of the setting.
                                var absoluteOrgSpecificEmailTemplateFilePath = ConfigurationManager.AppSettings["DIRECTORY_PATH"] + orgSpecificEmailTemplateFilePath;
                                // When no organisation-specific template exists on disk, the
                                // default template setting is used and the absolute path is
                                // cleared to null; otherwise both the relative and the absolute
                                // org-specific paths are passed to SendEmail.
                                if (!File.Exists(absoluteOrgSpecificEmailTemplateFilePath))
                                {
                                    orgSpecificEmailTemplateFilePath = ConfigurationManager.AppSettings["INCIDENT_CLOSURE_EMAIL_TEMPLATE"];
                                    absoluteOrgSpecificEmailTemplateFilePath = null;
                                }

                                var emailSubject = ConfigurationManager.AppSettings["INCIDENT_CLOSURE_EMAIL_SUBJECT_LEVEL_1"];
                                // The subject setting takes the incident uid as {0} and the
                                // division name as {1}.
                                var formattedEmailSubject = string.Format(emailSubject, incident.IncidentUid, incident.DivisionName);

                                // Preferences are read once per recipient inside the loop, even
                                // though they depend only on the organisation.
                                var userPreference = await organisationRepo.GetOrganisationPreferences((int)incident.OrganisationId);

                                // PageFlags is a JSON array of objects. If the organisation has no
                                // preferences row, or PageFlags is empty, no flags are read and
                                // the e-mail still goes out. Reported-by stays hidden unless some entry
                                // holds "EnableReportedByType" with a value that parses as a
                                // boolean.
                                var pageFlags = string.IsNullOrWhiteSpace(userPreference?.PageFlags) ? new List<Dictionary<string, object>>() : JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(userPreference.PageFlags) ?? new List<Dictionary<string, object>>();
                                var showReportedBy = false;
                                // Only the first entry holding the key is consulted; later entries
                                // with the same key are ignored.
                                var reportedByPreference = pageFlags.FirstOrDefault(p => p.ContainsKey("EnableReportedByType"));
                                // A JSON true becomes a boxed bool whose text "True" parses; a
                                // string such as "yes" or a number 1 fails TryParse and leaves the
                                // reporter hidden.
                                if (reportedByPreference != null
                                    && reportedByPreference["EnableReportedByType"] != null
                                    && bool.TryParse(reportedByPreference["EnableReportedByType"].ToString(),
                                    out var enableReportedByType))
                                {
                                    showReportedBy = enableReportedByType;
                                }

                                // Slashes cannot stay in a file name, so a uid "A/12/3" yields the
                                // attachment name "SafetyAlert_A_12_3.pdf".
                                var incidentNo = incident.IncidentUid.Replace('/', '_');
                                // The PDF is built once per recipient from the converted incident,
                                // the organisation banner, the "Tickets" module name and the
                                // reported-by flag.
                                var reportAsByteArray = IncidentReporter.API.Helpers.ExportIncidentPDFHelper.ExportIncidentPDFAsByteArray(incident, organisationDBO.OrganisationBanner, "Tickets", showReportedBy);
                                var attachmentName = $"SafetyAlert_{incidentNo}.pdf";
                                // The generated PDF travels as an in-memory name and byte pair,
                                // separate from the file paths collected next.
                                var mailAttachment = new List<KeyValuePair<string, byte[]>>
                                {
                                    new KeyValuePair<string, byte[]>(attachmentName, reportAsByteArray),
                                };
                                var filePathList = new List<string>();

                                #region Retrieve Attachments
                                string baseFolder = ConfigurationManager.AppSettings["API_BASE_FOLDER"];

                                foreach (var attachmentItem in incident.IncidentAttachments)
                                {
                                    // If MediaUrl is a rooted path, Path.Combine returns it
                                    // unchanged and the base folder is ignored.
                                    var attachmentFilePath = Path.Combine(baseFolder, attachmentItem.MediaUrl);
                                    // Attachments whose file is not found are left out without any
                                    // log entry, and the e-mail is still sent.
                                    if (File.Exists(attachmentFilePath))
                                    {
                                        filePathList.Add(attachmentFilePath);
                                    }
                                }
                                #endregion

                                _objLogger.Debug($"Sending Incident Closure Validation Email with Safety Alert PDF for IncidentId:{incident.Id}");
                                // The sender comes from organisationEmailFromMappings; when the
                                // organisation has no entry, GetValueOrDefault passes the type's
                                // default value.
                                var response = EmailHelper.SendEmail(orgSpecificEmailTemplateFilePath, formattedEmailSubject, emailBody, user.Email, string.Empty, mailAttachment, filePathList, absoluteOrgSpecificEmailTemplateFilePath, organisationEmailFromMappings.GetValueOrDefault((int)incident.OrganisationId));
                                // A user counts as notified only when a response exists and
                                // reports isSent; WhatsApp and push results are never recorded.
                                if (response != null && response.isSent)
                                {
                                    IncidentUserModuleNotifications.Add((int)user.Id);
                                    // Content is stored only when non-blank, so a user id can be
                                    // in the sent list without an entry in the content map.
                                    if (!string.IsNullOrWhiteSpace(response.TemplateContent))
                                    {
                                        userModuleNotificationList[(int)user.Id] = response.TemplateContent;
                                    }
                                }
                            }
                            if (!string.IsNullOrWhiteSpace(user.CountryCode) && !string.IsNullOrWhiteSpace(user.WhatsAppNumber))
                            {
                                // Every plus sign is removed from the joined number, so a country
                                // code "+1" and a number "234" become "1234".
                                var whatsAppNumber = (user.CountryCode + user.WhatsAppNumber).Replace("+", "");
                                var item1 = user.DisplayName;
                                var item2 = closedByUser.DisplayName;
                                var item3 = incident.IncidentUid;
                                var item4 = incident.CreatedOn != null ? ((DateTime)incident.CreatedOn).ToString("dd-MMM-yyyy hh:mm:ss tt") : string.Empty;
                                var item5 = incident.DivisionName;
                                var item6 = incident.LocationName;
                                // item6 and item7 both carry the site name; the values are passed
                                // by these property names, item1 to item10 plus footerTextContent.
                                var item7 = incident.LocationName;
                                var item8 = !string.IsNullOrWhiteSpace(description) ? description : "NA";
                                var item9 = incident.ReportedBy;
                                var item10 = deepLinkUrl;
                                _objLogger.Debug("Sending Inform-To Update WhatsApp for IncidentId:" + incident.Id);
                                // The template name is the enum member's name as text, so renaming
                                // the member changes the template requested.
                                var templateName = WhatsAppEvents.telmevo_ticket_validation_level_1_whatsapp_template_galbetia_v2.ToString();
                                var values = new
                                {
                                    item1,
                                    item2,
                                    item3,
                                    item4,
                                    item5,
                                    item6,
                                    item7,
                                    item8,
                                    item9,
                                    item10,
                                    footerTextContent
                                };
                                // The result is not checked, so a failed WhatsApp send neither
                                // stops the push step nor affects the final record.
                                WhatsappHelper.SendWhatsAppMessage(templateName, values, whatsAppNumber, null);
                            }
                            // A fresh notification object is built for each recipient before its
                            // push messages are sent.
                            notification = new NotificationDBO();

                            var notificationSubject = ConfigurationManager.AppSettings["INCIDENT_CLOSURE_PUSH_NOTIFICATION_SUBJECT_LEVEL_1"];
                            var notificationBody = ConfigurationManager.AppSettings["INCIDENT_CLOSURE_PUSH_NOTIFICATION_BODY_LEVEL_1"];

                            // Both push settings must exist, since string.Format throws on a null
                            // format; the subject takes the incident uid as {0} and the body the
                            // closing user's name as {0}.
                            notificationSubject = string.Format(notificationSubject, incident.IncidentUid);
                            notificationBody = string.Format(notificationBody, closedByUser.DisplayName);

                            notification.Description = notificationBody;
                            notification.LinkUrl = deepLinkUrl;

                            // Only the first attachment is linked, joined to MEDIA_SERVER_URL with
                            // Path.Combine, which inserts the platform's path separator.
                            if (incident.IncidentAttachments != null && incident.IncidentAttachments.Any())
                            {
                                var attachment = incident.IncidentAttachments[0].MediaUrl;
                                notification.FileUrl = Path.Combine(IncidentReporter.API.Handlers.AppConfig.Get("MEDIA_SERVER_URL"), attachment);
                            }

                            var pushProperties = new PushNotificationProperties();
                            // Push messages for both levels are typed as an incident status update
                            // and carry the division, organisation and incident ids.
                            pushProperties.NotificationType = Models.NotificationType.INCIDENT_STATUS_UPDATE;
                            pushProperties.DivisionName = incident.DivisionName;
                            pushProperties.OrganisationId = incident.OrganisationId;
                            pushProperties.IncidentId = incident.Id;

                            var deviceList = new List<UserDeviceDBO>();
                            // Devices are looked up per recipient for this event name and
                            // organisation; one push is sent per non-null device, whether or not
                            // the e-mail went out.
                            foreach (var item1 in GetTargetedUserDevices(eventName, (int)incident.OrganisationId, item))
                            {
                                var device = item1;
                                if (device != null)
                                {
                                    _objLogger.Debug("Sending Validation Push Notification for IncidentId:" + incident.Id);
                                    AwsHelper.SendAppNotification(device, notification, notificationSubject, connectionString, pushProperties);
                                }
                            }
                        }

                    }
                }
                else if (validationLevel == (int)ValidationLevel.EHSHead)
                {
                    PelrivoHelper.LogInfo($"## Sending notification to EHS head user ##", null, nameof(SendIncidentClosureNotification));
                    // Safety head recipients are matched on PartiallyCompleted instead of
                    // Published; everything else follows the same per-recipient order of e-mail,
                    // WhatsApp, then push.
                    var incidentValidationUsers = objIncident.GetValidationUsersFromPreferences((int)incident.OrganisationId, ticektModuleId, validationLevel, IncidentStatus.PartiallyCompleted.ToString(), (int)incident.LocationId);
                    PelrivoHelper.LogInfo($"## Notification to be send for these users: {JsonConvert.SerializeObject(incidentValidationUsers)}", null, nameof(SendIncidentClosureNotification));
                    if (incidentValidationUsers != null && incidentValidationUsers.Count > 0)
                    {
                        foreach (var item in incidentValidationUsers)
                        {
                            var user = new UsersRepo(_conn).GetUserById(item);
                            _ = (DateTime)incident.CreatedOn;
                            if (incident.ReportedBy == null || incident.ReportedBy == String.Empty)
                                incident.ReportedBy = "a user";

                            if (!String.IsNullOrWhiteSpace(user.Email))
                            {
                                PelrivoHelper.LogInfo("## Sending email to " + user.DisplayName + ", UserId : " + item + " for Incident Closure Validation notification ##", null, nameof(SendIncidentClosureNotification));
                                var emailBody = new
                                {
                                    Votinguser = user.DisplayName,
                                    TaskNumber = incident.IncidentUid,
                                    question1 = description,
                                    SiteName = incident.LocationName,
                                    DivisionName = incident.DivisionName,
                                    OrganisationName = incident.OrganisationName,
                                    reportedBy = incident.ReportedBy,
                                    createdDate = incident.CreatedOn != null ? ((DateTime)incident.CreatedOn).ToString("dd-MMM-yyyy hh:mm:ss tt") : string.Empty,

                                    Link = "<a href = \"" + deepLinkUrl + "\">Click to open</a>",
                                    Message = "The following safety alert has been validated by " + closedByUser.DisplayName + ". Please close it.",
                                    FooterText = footerTextContent

                                };
                                var emailTemplateFilePath = ConfigurationManager.AppSettings["INCIDENT_CLOSURE_EMAIL_TEMPLATE"];
                                var orgSpecificEmailTemplateDirectoryPath = ConfigurationManager.AppSettings["ORG_SPECIFIC_FOLDER_PATH_TICKETS"];
                                var orgSpecificEmailTemplateFilePath = Path.Combine(orgSpecificEmailTemplateDirectoryPath, incident.OrganisationId.ToString(), emailTemplateFilePath);
                                var absoluteOrgSpecificEmailTemplateFilePath = ConfigurationManager.AppSettings["DIRECTORY_PATH"] + orgSpecificEmailTemplateFilePath;

                                // When the organisation-specific file is missing, the default
                                // template is used, but the absolute path keeps its computed
                                // value.
                                if (!File.Exists(absoluteOrgSpecificEmailTemplateFilePath))
                                {
                                    orgSpecificEmailTemplateFilePath = ConfigurationManager.AppSettings["INCIDENT_CLOSURE_EMAIL_TEMPLATE"];
                                }

                                // The safety head subject comes from its own setting, with the
                                // same {0} uid and {1} division placeholders.
                                var emailSubject = ConfigurationManager.AppSettings["INCIDENT_CLOSURE_EMAIL_SUBJECT_LEVEL_2"];
                                var formattedEmailSubject = string.Format(emailSubject, incident.IncidentUid, incident.DivisionName);

                                _objLogger.Debug($"Sending Incident Closure Validation Email for IncidentId:{incident.Id}");
                                // This e-mail carries no PDF, no attachment files and no absolute
                                // template path, so the preference and PDF steps of the first
                                // level are not run here.
                                var response = EmailHelper.SendEmail(orgSpecificEmailTemplateFilePath, formattedEmailSubject, emailBody, user.Email, "", null, null, null, organisationEmailFromMappings.GetValueOrDefault((int)incident.OrganisationId));
                                if (response != null && response.isSent)
                                {
                                    IncidentUserModuleNotifications.Add((int)user.Id);
                                    if (!string.IsNullOrWhiteSpace(response.TemplateContent))
                                    {
                                        userModuleNotificationList[(int)user.Id] = response.TemplateContent;
                                    }
                                }
                            }
                            if (!string.IsNullOrWhiteSpace(user.CountryCode) && !string.IsNullOrWhiteSpace(user.WhatsAppNumber))
                            {
                                var whatsAppNumber = (user.CountryCode + user.WhatsAppNumber).Replace("+", "");
                                var item1 = user.DisplayName;
                                var item2 = closedByUser.DisplayName;
                                var item3 = incident.IncidentUid;
                                var item4 = incident.CreatedOn != null ? ((DateTime)incident.CreatedOn).ToString("dd-MMM-yyyy hh:mm:ss tt") : string.Empty;
                                var item5 = incident.DivisionName;
                                var item6 = incident.LocationName;
                                var item7 = incident.LocationName;
                                var item8 = !string.IsNullOrWhiteSpace(description) ? description : "NA";
                                var item9 = incident.ReportedBy;
                                var item10 = deepLinkUrl;
                                _objLogger.Debug("Sending Inform-To Update WhatsApp for IncidentId:" + incident.Id);
                                // The safety head level uses its own WhatsApp template with the
                                // same eleven values.
                                var templateName = WhatsAppEvents.telmevo_ticket_validation_level_2_whatsapp_template_galbetia_v2.ToString();
                                var values = new
                                {
                                    item1,
                                    item2,
                                    item3,
                                    item4,
                                    item5,
                                    item6,
                                    item7,
                                    item8,
                                    item9,
                                    item10,
                                    footerTextContent
                                };
                                WhatsappHelper.SendWhatsAppMessage(templateName, values, whatsAppNumber, null);
                            }
                            notification = new NotificationDBO();

                            // The push subject and body come from the level-two settings,
                            // formatted with the same placeholders as the first level.
                            var notificationSubject = ConfigurationManager.AppSettings["INCIDENT_CLOSURE_PUSH_NOTIFICATION_SUBJECT_LEVEL_2"];
                            var notificationBody = ConfigurationManager.AppSettings["INCIDENT_CLOSURE_PUSH_NOTIFICATION_BODY_LEVEL_2"];

                            notificationSubject = string.Format(notificationSubject, incident.IncidentUid);
                            notificationBody = string.Format(notificationBody, closedByUser.DisplayName);

                            notification.Description = notificationBody;
                            notification.LinkUrl = deepLinkUrl;

                            if (incident.IncidentAttachments != null && incident.IncidentAttachments.Any())
                            {
                                var attachment = incident.IncidentAttachments[0].MediaUrl;
                                notification.FileUrl = Path.Combine(IncidentReporter.API.Handlers.AppConfig.Get("MEDIA_SERVER_URL"), attachment);
                            }

                            var pushProperties = new PushNotificationProperties();
                            pushProperties.NotificationType = Models.NotificationType.INCIDENT_STATUS_UPDATE;
                            pushProperties.DivisionName = incident.DivisionName;
                            pushProperties.OrganisationId = incident.OrganisationId;
                            pushProperties.IncidentId = incident.Id;

                            var deviceList = new List<UserDeviceDBO>();
                            // As in the first level, each non-null targeted device of the
                            // recipient gets one push message.
                            foreach (var item1 in GetTargetedUserDevices(eventName, (int)incident.OrganisationId, item))
                            {
                                var device = item1;
                                if (device != null)
                                {
                                    _objLogger.Debug("Sending Validation Push Notification for IncidentId:" + incident.Id);
                                    AwsHelper.SendAppNotification(device, notification, notificationSubject, connectionString, pushProperties);
                                }
                            }
                        }

                    }
                }

                // The record step runs once after either branch and only when at least one e-mail
                // succeeded; an unhandled level or all failed e-mails record nothing.
                if (IncidentUserModuleNotifications.Any())
                {
                    // The module id read at the start is used, the type is Email, and the first
                    // successful user id is passed as a separate argument along with the full id
                    // list and content map.
                    AddUserModuleNotificationHelper.AddUserModuleNotification((int)incident.OrganisationId, Convert.ToInt32(incidentId), IncidentUserModuleNotifications, userModuleNotificationList, ticketModuleId, UserModuleNotificationType.Email, IncidentUserModuleNotifications.FirstOrDefault(), connectionString, deepLinkUrl);
                }

            }
        }

        #endregion
        #endregion
    }
}

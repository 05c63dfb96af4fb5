/*
 * Notifies people about two events. TriggerAssignedToNotification loads an incident and adds its
 * site location, checklist description, attachments and converted time zone. It renders the
 * incident to a PDF and emails that PDF to the assignee. It also sends an SMS when the
 * organisation allows SMS, a WhatsApp message when the user has a WhatsApp number, and push
 * notifications to the devices picked for the event. SendTaskEscalationMail emails each active
 * assignee of a task, then stores the organisation-local date of the escalation notice. Both
 * methods build repositories per call from the inherited _conn or connectionString, and pick the
 * sender from organisationEmailFromMappings by organisation id.
 */
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.NotificationSender.Helpers;
using IncidentReporter.NotificationSender.Models;
using Microsoft.Reporting.WebForms;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using IncidentReporter.NotificationSender.Helpers;

namespace IncidentReporter.NotificationSender.DAL.Events
{
    public partial class Notifier : PelrivoHelper
    {
        /// <summary>
        /// incidentId is narrowed to int for the incident lookups and assignedId to int for user
        /// lookups. eventName is used only to choose the target devices for push.
        /// </summary>
        public async Task TriggerAssignedToNotification(long incidentId, long assignedId, string eventName)
        {
            var orgRepo = new OrganisationRepo(_conn);
            // This module id ties the email record written further down to the "Tickets" module.
            int mimetoModuleId = new TaltetorRepo(connectionString).GetMimetoModuleIdByModuleName("Tickets");
            #region Mail and SMS
            IncidentDBO incidentDetails = null;
            DivisionDBO division = new DivisionDBO();
            IncidentsRepo incidentRepo = new IncidentsRepo(_conn);

            // When no incident is found, the method returns without sending anything on any
            // channel.
            incidentDetails = incidentRepo.GetIncidentById(Convert.ToInt32(incidentId));
            if (incidentDetails != null)
            {
                incidentDetails.LocationName = GetIncidentSiteWithChecklistLocation(incidentDetails, incidentDetails.LocationName);
                var incidentDescription = incidentRepo.GetChecklistAnswersByQuestion("Description", (int)incidentId);
                // The map link is the configured GOOGLE_MAPS_LINK prefix followed by
                // "latitude,longitude", for example prefix + "12.9,77.6".
                string location = ConfigurationManager.AppSettings["GOOGLE_MAPS_LINK"] + incidentDetails.Latitude + "," + incidentDetails.Longitude;
                string IncidentLink = BuildIncidentViewLink(Convert.ToInt64(incidentDetails.OrganisationId), Convert.ToInt64(incidentDetails.Id));
                OrganisationDBO organisationDetails = await new OrganisationRepo(_conn).GetOrgById(incidentDetails.OrganisationId.Value);
                string emailFooter = GetValueFromAdditionalSettings(organisationDetails?.AdditionalSettings, "emailFooter");
                incidentDetails.IncidentAttachments = incidentRepo.GetIncidentAttachments(Convert.ToInt32(incidentDetails.Id));

                _objLogger.Debug("Generating report.");
                var incidentsBll = new IncidentsBLL(connectionString);
                // The converted incident replaces incidentDetails, so the PDF, the email, the SMS,
                // WhatsApp and push below all read from the returned object.
                incidentDetails = incidentsBll.GetConvertedTimeZone(incidentDetails);
                //Mail
                string customModuleNameTickets = new TaltetorRepo(_conn).GetCustomNameForModuleByModuleName(incidentDetails.OrganisationId.Value, "Tickets");
                // "Ticket" is the fallback when the organisation has no custom module name. The
                // name feeds the PDF, the attachment name, the subject and WhatsApp.
                if (string.IsNullOrWhiteSpace(customModuleNameTickets))
                    customModuleNameTickets = "Ticket";
                string banner = organisationDetails != null ? organisationDetails.OrganisationBanner : string.Empty;
                var pageFlagsExists = await orgRepo.GetOrganisationPreferences(incidentDetails.OrganisationId.Value);
                // PageFlags is a JSON array of objects. A missing value ends up as an empty list
                // through the ?? fallbacks.
                List<Dictionary<string, object>> pageFlags = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(pageFlagsExists?.PageFlags ?? "") ?? new List<Dictionary<string, object>>();
                bool isReportedByTypeEnabled = false;
                // Only the first entry that has the EnableReportedByType key counts. Its value
                // must parse as a bool ("true" or "false", case-insensitive); anything else leaves
                // the flag false.
                Dictionary<string, object> incidentReportedByPageFlag = pageFlags
                    .FirstOrDefault(p => p.ContainsKey("EnableReportedByType"));
                bool result;
                if (incidentReportedByPageFlag != null && incidentReportedByPageFlag["EnableReportedByType"] != null)
                {
                    if (Boolean.TryParse(incidentReportedByPageFlag["EnableReportedByType"].ToString(), out result))
                        isReportedByTypeEnabled = result;
                }

                var bytes = ExportIncidentPDFHelper.ExportIncidentPDFAsByteArray(incidentDetails, banner, customModuleNameTickets, isReportedByTypeEnabled);
                // Slashes become underscores so the UID is usable in a file name. For example, a
                // UID of "A/7" gives the attachment "Ticket_A_7.pdf".
                string fileName = incidentDetails.IncidentUid.Replace('/', '_');
                var fileAttachments = new List<KeyValuePair<string, byte[]>>() {
                    new KeyValuePair<string, byte[]>(customModuleNameTickets + "_"+ fileName + ".pdf", bytes)
                };
                _objLogger.Debug("PDF generation successfull");
                UserDBO user = new UsersRepo(_conn).GetUserById((int)assignedId);
                var createdAt = incidentDetails.CreatedOn.Value;
                // A blank reporter is shown as "a user" in the email, the SMS and WhatsApp.
                if (incidentDetails.ReportedBy == null || incidentDetails.ReportedBy == string.Empty)
                    incidentDetails.ReportedBy = "a user";
                // Email goes out only to a non-blank address. The SMS, WhatsApp and push steps
                // below run whether or not it was sent.
                if (!string.IsNullOrWhiteSpace(user.Email))
                {
                    LogInfo($"## Sending email to {user.DisplayName}, UserId : {((int)assignedId).ToString()} for assigned to notification ##", callerName: "SendNotificationToAssignedId");
                    // The property names are the template placeholders. IncidentDate holds the map
                    // link anchor, not a date.
                    var variables = new
                    {
                        user.DisplayName,
                        incidentDetails.IncidentUid,
                        incidentDescription,
                        incidentDetails.LocationName,
                        incidentDetails.DivisionName,
                        incidentDetails.OrganisationName,
                        incidentDetails.ReportedBy,
                        CreatedOn = incidentDetails.CreatedOn.HasValue ? incidentDetails.CreatedOn.Value.ToString("dd-MMM-yyyy hh:mm:ss tt") : string.Empty,
                        IncidentDate = $"<a href = \"{location}\">Click here</a>",
                        IncidentLink = $"<a href = \"{IncidentLink}\">Click to open</a>",
                        incidentDetails.MobileNumber,
                        emailFooter
                    };
                    string template = ConfigurationManager.AppSettings["INCIDENT_ASSIGNED_EMAIL_TEMPLATE"];
                    // A template in the organisation's own folder (DIRECTORY_PATH +
                    // folder/orgId/template) wins. If that file is missing, the default template
                    // name is used and path is null.
                    string templatePath = Path.Combine(ConfigurationManager.AppSettings["ORG_SPECIFIC_FOLDER_PATH_TICKETS"], incidentDetails.OrganisationId.ToString(), template);
                    string path = ConfigurationManager.AppSettings["DIRECTORY_PATH"] + templatePath;
                    if (!File.Exists(path))
                    {
                        templatePath = ConfigurationManager.AppSettings["INCIDENT_ASSIGNED_EMAIL_TEMPLATE"];
                        path = null;
                    }
                    // The subject format receives {0} the module name, {1} the incident UID and
                    // {2} the division name.
                    string subject = string.Format(ConfigurationManager.AppSettings["INCIDENT_ASSIGNED_EMAIL_SUBJECT"], customModuleNameTickets, incidentDetails.IncidentUid, incidentDetails.DivisionName);
                    _objLogger.Debug("Sending Assigned To Email for IncidentId:" + incidentDetails.Id);
                    var mailResponse = EmailHelper.SendEmail(templatePath, subject, variables, user.Email, "", fileAttachments, null, path, organisationEmailFromMappings.GetValueOrDefault(incidentDetails.OrganisationId.Value));
                    // Template content is stored only when the mail response reports it as sent.
                    // Otherwise the map stays empty, but the notification record is still written.
                    Dictionary<int, string> templateContentMapByUserId = new Dictionary<int, string>();
                    if (mailResponse != null && mailResponse.isSent && !string.IsNullOrWhiteSpace(mailResponse.TemplateContent))
                    {
                        templateContentMapByUserId[user.Id.Value] = mailResponse.TemplateContent;
                    }
                    // Records the email notification for the assignee under the Tickets module,
                    // with the incident link and owner, whatever the send result was.
                    AddUserModuleNotificationHelper.AddUserModuleNotification(incidentDetails.OrganisationId.Value, (int)incidentDetails.Id, new List<int>{ user.Id.Value }, templateContentMapByUserId, mimetoModuleId, UserModuleNotificationType.Email, incidentDetails.OwnerId.Value, connectionString, IncidentLink);
                }
                //SMS
                if (organisationDetails.AllowSms)
                {
                    // The template id and principal entity id are passed along with the SMS
                    // template to EmailHelper.SendSMS.
                    string templateId = ConfigurationManager.AppSettings["ASSIGNED_TO_SMS_TEMPLATE_ID"];
                    string entityId = ConfigurationManager.AppSettings["INDIA_DLT_PRINCIPAL_ENTITY_ID"];
                    string template = ConfigurationManager.AppSettings["INCIDENT_ASSIGNED_SMS_TEMPLATE"];
                    UsersRepo testRepo = new UsersRepo(_conn);
                    // The user is reloaded here. From this point the WhatsApp check below uses the
                    // reloaded user.
                    user = testRepo.GetUserById((int)assignedId);
                    // The SMS number is the country code joined directly to the mobile number.
                    string phonenumber = user.CountryCode + user.MobileNumber;
                    if (user != null)
                    {
                        var variables = new {
                            user.DisplayName,
                            incidentDetails.IncidentUid,
                            incidentDetails.OrganisationName,
                            incidentDetails.ReportedBy
                        };
                        _objLogger.Debug("Sending Assigned To SMS for IncidentId:" + incidentDetails.Id);
                        EmailHelper.SendSMS(template, variables, phonenumber, templateId, entityId);
                    }
                }
                else
                {
                    _objLogger.Debug("Stopped Assigned To SMS as Org Level setting is set to false ");
                }

                // whatsapp
                if (user != null && user.WhatsAppNumber != null)
                {
                    string phonenumber = user.CountryCode + user.WhatsAppNumber;
                    phonenumber = phonenumber.Replace("+", "");
                    // A blank description or location is sent as a single space so that those
                    // template parameters are never empty.
                    var whatsappDynamicData = new
                    {
                        user.DisplayName,
                        customModuleNameTickets,
                        incidentDetails.IncidentUid,
                        incidentDescription = !string.IsNullOrWhiteSpace(incidentDescription) ? incidentDescription : " ",
                        LocationName = !string.IsNullOrWhiteSpace(incidentDetails.LocationName) ? incidentDetails.LocationName : " ",
                        incidentDetails.DivisionName,
                        incidentDetails.ReportedBy,
                        incidentDetails.OrganisationName,
                        incidentDetails.IncidentStatusName,
                        IncidentLink,
                        emailFooter
                    };
                    _objLogger.Debug("Sending Assigned To Whatsapp for IncidentId:" + incidentDetails.Id);
                    // The template name sent is the string form of the enum member.
                    WhatsappHelper.SendWhatsAppMessage(WhatsAppEvents.telmevo_assigned_to_whatsapp_template_v3.ToString(), whatsappDynamicData, phonenumber);
                };
                #endregion

                #region Push Notification
                UserDeviceRepo deviceRepo = new UserDeviceRepo(_conn);
                var notificationPayload = new NotificationDBO();
                // The configured title takes {0} as the incident UID and the body takes {0} as the
                // organisation name.
                string title = ConfigurationManager.AppSettings["INCIDENT_ASSIGNED_PUSH_NOTIFICATION_TEMPLATE_SUBJECT"];
                string body = ConfigurationManager.AppSettings["INCIDENT_ASSIGNED_PUSH_NOTIFICATION_TEMPLATE_BODY"];
                List<UserDeviceDBO> userDevices = null;
                LogInfo($"# Preparing notification body #", callerName: "SendNotificationToAssignedId");
                title = String.Format(title, incidentDetails.IncidentUid);
                body = String.Format(body, incidentDetails.OrganisationName);
                notificationPayload.Description = body;
                notificationPayload.LinkUrl = IncidentLink;
                // Only the first attachment's media URL goes into the payload, joined to
                // MEDIA_SERVER_URL with Path.Combine.
                if (incidentDetails.IncidentAttachments != null && incidentDetails.IncidentAttachments.Any())
                {
                    string mediaUrl = incidentDetails.IncidentAttachments[0].MediaUrl;
                    notificationPayload.FileUrl = Path.Combine(AppConfig.Get("MEDIA_SERVER_URL"), mediaUrl);
                }
                var notificationProperties = new PushNotificationProperties();
                // Assignment pushes are tagged with the INCIDENT_STATUS_UPDATE notification type.
                notificationProperties.NotificationType = NotificationType.INCIDENT_STATUS_UPDATE;
                notificationProperties.DivisionName = incidentDetails.DivisionName;
                notificationProperties.OrganisationId = incidentDetails.OrganisationId;
                notificationProperties.IncidentId = incidentDetails.Id;
                // The devices depend on the event name, the organisation and the assignee. A null
                // list means no push is sent.
                userDevices = GetTargetedUserDevices(eventName, incidentDetails.OrganisationId.Value, (int)assignedId);
                if (userDevices != null)
                {
                    foreach (var userDevice in userDevices)
                    {
                        LogInfo($"# Checking for device existence #", callerName: "SendNotificationToAssignedId");
                        if (userDevice != null)
                        {
                            LogInfo($"# User device exists #", callerName: "SendNotificationToAssignedId");
                            _objLogger.Debug("Sending Assigned To Notification for IncidentId:" + incidentDetails.Id);
                            // A failed push is only logged, and the loop moves on to the next
                            // device.
                            if (!AwsHelper.SendAppNotification(userDevice, notificationPayload, title, connectionString, notificationProperties))
                            {
                                LogInfo($"# Push notification did not send #", callerName: "SendNotificationToAssignedId");
                            }
                            else
                            {
                                LogInfo($"# Push notification sent #", callerName: "SendNotificationToAssignedId");
                            }
                        }
                        else
                        {
                            LogInfo($"# No device exists #", callerName: "SendNotificationToAssignedId");
                        }
                    }
                }
                #endregion
            }
        }

        /// <summary>
        /// assigneeIdList is a JSON array of user ids, for example "[3,7]". templatePath and
        /// ccEmails pass straight to each email; the escalation date is recorded even if no one is
        /// emailed.
        /// </summary>
        public async Task SendTaskEscalationMail(string assigneeIdList, long orgId, long taskId, string templatePath, string ccEmails)
        {
            TaskRepo taskRepo = new TaskRepo(connectionString);
            UsersRepo userRepo = new UsersRepo(connectionString);
            List<int?> assigneeIds = JsonConvert.DeserializeObject<List<int?>>(assigneeIdList);
            // Ids of users who are not active in the organisation are dropped before the details
            // are loaded.
            assigneeIds = GetActiveUserIdsForOrganisation(assigneeIds, (int)orgId);
            List<UserDBO> usersDetail = userRepo.GetUserDetailsByIds(assigneeIds);
            var task = taskRepo.GetTaskById((int)taskId, (int)orgId);
            string orgIdParam = string.Format("&orgID={0}", orgId);
            // TASK_VIEW_LINK for the organisation gets {0} = taskId and {1} = "&orgID=5" when
            // orgId is 5.
            string link = string.Format(PortalLink("TASK_VIEW_LINK", orgId), taskId, orgIdParam);
            TaltetorRepo taltetorRepo = new TaltetorRepo(connectionString);
            // "Task" replaces only a null custom name; an empty string is kept.
            string customChecklistName = taltetorRepo.GetCustomNameForModuleByModuleName((int)orgId, "Tasks") ?? "Task";
            var orgDetails = await new OrganisationRepo(_conn).GetOrgById((int)orgId);
            string emailFooter = GetValueFromAdditionalSettings(orgDetails?.AdditionalSettings, "emailFooter");

            foreach (var user in usersDetail)
            {
                if (!string.IsNullOrWhiteSpace(user.Email))
                {
                    // "N/A" stands in for a missing description, priority or due date. A priority
                    // is shown as its Priority enum name.
                    var variables = new
                    {
                        user.DisplayName,
                        task.TaskUid,
                        TaskDescription = string.IsNullOrWhiteSpace(task.TaskDescription) ? "N/A" : task.TaskDescription,
                        Priority = task.Priority.HasValue ? ((Priority)task.Priority).ToString() : "N/A",
                        DueDate = task.DueDate.HasValue ? task.DueDate.Value.ToString("dd-MM-yyyy") : "N/A",
                        Link = link,
                        customChecklistName,
                        emailFooter
                    };

                    string subject = string.Format(ConfigurationManager.AppSettings["TASK_ESCALATION_EMAIL_SUBJECT"], customChecklistName, task.TaskUid);
                    _objLogger?.Debug("Sending Task Escalation Email for TaskId: " + taskId + ", UserId: " + user.Id?.ToString());
                    // Each assignee gets a separate email with the same cc list and no
                    // attachments. The send result is not checked.
                    EmailHelper.SendEmail(templatePath, subject, variables, user.Email, ccEmails, null, null, null, organisationEmailFromMappings.GetValueOrDefault((int)orgId));
                }
            }
            DateTime dateTimeUtc = DateTime.UtcNow;
            var timezone = new OrganisationRepo(_conn).GetTimeZoneByOrgId((int)orgId);
            // The current UTC time is formatted in the organisation's time zone and parsed back.
            // If parsing fails, the UTC time is used instead.
            DateTime Date = DateTime.TryParse(DateConversionHelper.ConvertDateTimeToLocalString(dateTimeUtc, timezone), out DateTime tempDate) ? tempDate : dateTimeUtc;
            // Keeping only the date stores the local calendar day at midnight, not the time of
            // sending.
            Date = Date.Date;


            await taskRepo.UpdateTaskEscalationNotificationSent((int)taskId, (int)orgId, Date);
        }
    }
}

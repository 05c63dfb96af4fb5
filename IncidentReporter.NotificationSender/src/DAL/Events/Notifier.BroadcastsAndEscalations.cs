/*
 * Sends incident and portal notifications by WhatsApp, SMS, e-mail and push, and writes each
 * delivery result back to the database. Every public method builds its own repositories on the
 * shared _conn, loads the rows it needs, sends once per recipient, then stores the status. Portal
 * notifications move from Processing to Sent, or to Failed for WhatsApp, and get one
 * UserNotificationsDBO row per recipient. Escalation records are marked Passed or Failed, and
 * RetryCount goes up on each failure. The two cron senders skip any escalation record whose
 * RetryCount has reached 3, so repeated runs stop retrying it.
 */
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.NotificationSender.Helpers;
using IncidentReporter.NotificationSender.Models;

using NLog;

using RestSharp;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace IncidentReporter.NotificationSender.DAL.Events
{
    public partial class Notifier : PelrivoHelper
    {

        /// <summary>
        /// Sends one WhatsApp escalation message for an incident to the user named by the
        /// organisation's UserId, not to the reporter. It returns quietly when the incident is not
        /// found or that user has no mobile number, and the send result is not passed back to the
        /// caller.
        /// </summary>
        public async Task SendEscalatedWhatsApp(long incidentId)
        {
            // Convert.ToInt32 throws OverflowException for ids outside the int range, so such ids
            // fail before any lookup.
            var incident = new IncidentsRepo(_conn).GetIncidentById(Convert.ToInt32(incidentId));
            if (incident == null) { return; }
            incident.LocationName = GetIncidentSiteWithChecklistLocation(incident, incident.LocationName);
            var org = await new OrganisationRepo(_conn).GetOrgById((int)incident.OrganisationId);
            var user = new UsersRepo(_conn).GetUserById((int)org.UserId);
            // A whitespace-only number counts as empty, so nothing is sent and only a warning is
            // logged.
            if (string.IsNullOrWhiteSpace(user.MobileNumber))
            {
                _objLogger.Warn("Mobile number is empty");
                return;
            }
            // Country code and number are joined as stored, so "+1" and "5550100" give
            // "+15550100"; unlike the other senders in this class, the "+" is kept here.
            string mobile = user.CountryCode + user.MobileNumber;
            var body = new
            {
                username = user.DisplayName,
                prefix = incident.IncidentUid,
            };
            // The template is chosen by the enum member's name as text, so renaming
            // ir_escalated_incident changes the template requested.
            WhatsappHelper.SendWhatsAppMessage(WhatsAppEvents.ir_escalated_incident.ToString(), body, mobile);
        }

        /// <summary>
        /// Send Sms Notification to organization Users
        /// </summary>
        /// <param name="NotificationId"></param>
        public void SendSmsNotifcationsToUsers(long notificationId, List<int?> petParentId)
        {
            // Sends one SMS per listed user with the notification's Description as the text,
            // writes one tracking row per user, and marks the notification Processing and then
            // Sent. Only users in petParentId are targeted, and an empty list logs a warning and
            // returns before any status change. These locals are declared outside the try so they
            // are in scope in the catch, though the catch only logs.
            NotificationDBO notification = null;
            UserNotificationsDBO userNotification = null;
            NotificationStatus? notificationStatus = null;
            string mobile = null;
            try
            {
                NotificationsRepo notificationRepo = new NotificationsRepo(_conn);
                UserDeviceRepo userDeviceRepo = new UserDeviceRepo(_conn);
                OrganisationRepo organisationRepo = new OrganisationRepo(_conn);
                UsersRepo userRepo = new UsersRepo(_conn);
                UserDBO user = new UserDBO();
                List<UserDBO> usersList = new List<UserDBO>();
                // If this returns null, the first read of notification.OrganisationId throws
                // NullReferenceException into the catch.
                notification = notificationRepo.GetNotificationDetails(notificationId);
                // A null petParentId throws here and lands in the catch; unlike the WhatsApp
                // sender, an empty list does not fall back to all organisation users.
                if (petParentId.Count > 0)
                {
                    usersList = userRepo.GetUserByUserIdList(petParentId);
                }
                else
                {
                    _objLogger.Warn("ParentId is empty");
                    return;
                }
                string organisationName = organisationRepo.GetOrganisationName(notification.OrganisationId);
                // Processing is stored before any SMS goes out, and Sent is stored after the loop
                // whatever the individual results were, so per-user failures show only in the
                // UserNotificationsDBO rows.
                notificationStatus = NotificationStatus.Processing;
                notificationRepo.UpdateNotificationStatus(notification.Id, notificationStatus);
                foreach (UserDBO userObj in usersList)
                {
                    // Null entries in the repository result are skipped and get no tracking row.
                    if (userObj != null)
                    {
                        mobile = userObj.CountryCode + userObj.MobileNumber;
                        // Every "+" is removed, so "+1" and "5550100" become "15550100".
                        mobile = mobile.Replace("+", "");
                        LogInfo(mobile, null, nameof(SendSmsNotifcationsToUsers));
                        // The boolean from the SMS call alone sets the tracking row to Sent or
                        // Failed. An exception here skips the insert for this user and ends the
                        // whole loop in the catch.
                        bool response = EmailHelper.SendPlivoSMS(notification.Description, mobile);
                        userNotification = new UserNotificationsDBO()
                        {
                            NotificationId = notification.Id,
                            ReceiverId = Convert.ToInt64(userObj.Id),
                        };
                        if (response)
                        {
                            userNotification.Status = NotificationStatus.Sent;
                        }
                        else
                        {
                            userNotification.Status = NotificationStatus.Failed;
                        }
                        // One row is written per attempted user, keyed by notification id and
                        // receiver id.
                        notificationRepo.InsertUserNotification(userNotification);
                    }
                }
                notificationStatus = NotificationStatus.Sent;
                notificationRepo.UpdateNotificationStatus(notification.Id, notificationStatus);
            }
            catch (Exception ex)
            {
                // Exceptions are only logged and no status is written here, so the notification
                // keeps whatever status was last stored, such as Processing when the failure came
                // mid-loop.
                PelrivoHelper.LogError(ex, null, nameof(SendSmsNotifcationsToUsers));
                PelrivoHelper.LogInfo("### End Event Execution ###", null, nameof(SendSmsNotifcationsToUsers));
            }
        }

        /// <summary>
        /// Sends a portal notification by WhatsApp to the listed users or, when the list is empty,
        /// to every user of the notification's organisation. It acts only on a Pending notification
        /// and moves it to Processing first, so a second call for the same id sees a non-Pending
        /// status and only logs. The notification ends as Sent after the loop, or as Failed if
        /// something outside a single user's send throws.
        /// </summary>
        public void SendWhatsAppNotifcationsToUsers(long notificationId, List<int?> petParentId)
        {
            NotificationDBO notification = null;
            UserNotificationsDBO userNotification = null;
            NotificationStatus? notificationStatus = null;
            string mobile = null;

            // Defining Repo Objects
            NotificationsRepo notificationRepo = new NotificationsRepo(_conn);
            UserDeviceRepo userDeviceRepo = new UserDeviceRepo(_conn);
            OrganisationRepo organisationRepo = new OrganisationRepo(_conn);
            UsersRepo userRepo = new UsersRepo(_conn);

            UserDBO user = new UserDBO();
            List<UserDBO> usersList = new List<UserDBO>();

            // Step 1: Fetching notification details
            _objLogger.Debug("Obtaining notification details.");
            // This fetch sits outside any try, so a lookup exception reaches the caller, and a
            // null result throws at the status check below.
            notification = notificationRepo.GetNotificationDetails(notificationId);

            // Any status other than Pending, including Processing from a run already under way or
            // Sent, goes to the log-only else branch.
            if (notification.NotificationStatus == NotificationStatus.Pending)
            {
                try
                {
                    // Step 2: Update notification status to 'Processing'
                    LogInfo("### Updating notification status as Processing ###", null, nameof(SendWhatsAppNotifcationsToUsers));
                    notificationStatus = NotificationStatus.Processing;
                    notificationRepo.UpdateNotificationStatus(notification.Id, notificationStatus);

                    // Step 3: Get all users based on petParentId or organisationId
                    if (petParentId.Count > 0)
                    {
                        usersList = userRepo.GetUserByUserIdList(petParentId);
                    }
                    else
                    {
                        usersList = userRepo.GetUserByOrganisationId(notification.OrganisationId);
                    }

                    // Set organization name for notification body
                    notification.OrganisationName = organisationRepo.GetOrganisationName(notification.OrganisationId);

                    // Step 4: Iterate through users and send WhatsApp notifications
                    foreach (UserDBO userObj in usersList)
                    {
                        // Null entries get no tracking row. Every non-null user gets exactly one,
                        // written in the finally below even when sending throws.
                        if (userObj != null)
                        {
                            userNotification = new UserNotificationsDBO()
                            {
                                NotificationId = notification.Id,
                                ReceiverId = Convert.ToInt64(userObj.Id),
                            };
                            // This inner try stops one user's failure from ending the loop; its
                            // catch records Failed for that user only.
                            try
                            {
                                // Clean mobile number
                                mobile = userObj.CountryCode + userObj.MobileNumber;
                                mobile = mobile.Replace("+", "");
                                LogInfo($"Sending whatsapp to mobile no {mobile}, Notification Id: {notification.Id}", null, nameof(SendWhatsAppNotifcationsToUsers));

                                // Step 5: Prepare WhatsApp message body based on notification file attachments (image/pdf/video)
                                WhatsappBodyDBO whatsApp = new WhatsappBodyDBO()
                                {
                                    MobileNumber = mobile,
                                };

                                // Positional body parameters: the display name, or "User" when it
                                // is empty, then the organisation name, then the description with
                                // newlines turned into spaces. When there is a link it is appended
                                // as a fourth parameter, for example ["User", "Org", "line one
                                // line two", link].
                                var textParams = new List<string>
                                {
                                    string.IsNullOrEmpty(userObj.DisplayName) ? "User" : userObj.DisplayName,
                                    notification.OrganisationName,
                                    notification.Description.Replace('\n', ' '),
                                };

                                // Step 6: Add media to WhatsApp message if available
                                if (string.IsNullOrEmpty(notification.LinkUrl))
                                {
                                    if (!string.IsNullOrEmpty(notification.FileUrl))
                                    {
                                        if (notification.FileType == PortalNotificationFileType.other)
                                        {
                                            whatsApp.TemplateName = WhatsAppEvents.telmevo_notification_doc.ToString();
                                            // Documents are sent as a header component with the
                                            // fixed file name "doc.pdf", whatever the real file is
                                            // called.
                                            whatsApp.components.Add(whatsApp.GetFileHeaderComponent(type: "document", filename: "doc.pdf", link: notification.FileUrl));
                                        }
                                        else if (notification.FileType == PortalNotificationFileType.image)
                                        {
                                            whatsApp.TemplateName = WhatsAppEvents.telmevo_notification_img.ToString();
                                            // Images also use a fixed header file name; only
                                            // FileUrl differs between notifications.
                                            whatsApp.components.Add(whatsApp.GetFileHeaderComponent(type: "image", filename: "ValdaTra.jpg", link: notification.FileUrl));
                                        }
                                    }
                                    else
                                    {
                                        whatsApp.TemplateName = WhatsAppEvents.telmevo_notification.ToString();
                                    }
                                }
                                else
                                {
                                    // The link is added before the body component is built below,
                                    // so it becomes the fourth body parameter in the link
                                    // templates.
                                    textParams.Add(notification.LinkUrl);
                                    if (!string.IsNullOrEmpty(notification.FileUrl))
                                    {
                                        if (notification.FileType == PortalNotificationFileType.other)
                                        {
                                            whatsApp.TemplateName = WhatsAppEvents.telmevo_notification_doc_link.ToString();
                                            whatsApp.components.Add(whatsApp.GetFileHeaderComponent(type: "document", filename: "doc.pdf", link: notification.FileUrl));
                                        }
                                        else if (notification.FileType == PortalNotificationFileType.image)
                                        {
                                            whatsApp.TemplateName = WhatsAppEvents.telmevo_notification_img_link.ToString();
                                            whatsApp.components.Add(whatsApp.GetFileHeaderComponent(type: "image", filename: "ValdaTra.jpg", link: notification.FileUrl));
                                        }
                                    }
                                    else
                                    {
                                        whatsApp.TemplateName = WhatsAppEvents.telmevo_notification_link.ToString();
                                    }
                                }

                                // Step 7: Add body components (replacing placeholders for text messages)
                                whatsApp.components.Add(whatsApp.GetBodyComponentWithTextParams(textParams));

                                // Step 8: Send WhatsApp message
                                LogInfo("Sending whatsapp message: ", null, nameof(SendWhatsAppNotifcationsToUsers));
                                // Only this first send decides whether the user's row is Sent or
                                // Failed.
                                bool response = WhatsappHelper.SendWhatsAppWithCustomBody(whatsApp);

                                // Step 9:Sending Video Attachment
                                if (!string.IsNullOrEmpty(notification.VideoUrl))
                                {
                                    whatsApp = new WhatsappBodyDBO()
                                    {
                                        MobileNumber = mobile,
                                        TemplateName = WhatsAppEvents.telmevo_notification_video.ToString()
                                    };
                                    whatsApp.components.Add(whatsApp.GetFileHeaderComponent(type: "video", filename: "video.mp4", link: notification.VideoUrl));

                                    LogInfo("Sending whatsapp video message: ", null, nameof(SendWhatsAppNotifcationsToUsers));
                                    WhatsappHelper.SendWhatsAppWithCustomBody(whatsApp);
                                }

                                // Step 10: Log notification status
                                if (response)
                                {
                                    userNotification.Status = NotificationStatus.Sent;
                                }
                                else
                                {
                                    userNotification.Status = NotificationStatus.Failed;
                                }
                            }
                            catch (Exception ex)
                            {
                                // Exceptions raised while building or sending for this user, such
                                // as from a null Description, mark only this user as Failed.
                                userNotification.Status = NotificationStatus.Failed;
                                _objLogger.Error($"Error while sending whatsapp: {ex}");
                            }
                            finally
                            {
                                // Step 11: Inserting the tracking data
                                notificationRepo.InsertUserNotification(userNotification);
                            }
                        }
                    }

                    // Step 12: Update notification on completion
                    notificationStatus = NotificationStatus.Sent;
                    // Sent is stored once every user has been processed, even if some per-user
                    // rows are Failed.
                    notificationRepo.UpdateNotificationStatus(notification.Id, notificationStatus);
                }
                catch (Exception ex)
                {
                    LogError(ex, null, nameof(SendWhatsAppNotifcationsToUsers));

                    // Step 13: Catching exception
                    notificationStatus = NotificationStatus.Failed;
                    // notification cannot be null here, because the Pending check has already read
                    // it.
                    NotificationsRepo notificationRepos = new NotificationsRepo(_conn);
                    // Failed is stored only for errors outside the per-user try, such as fetching
                    // the users or the organisation name.
                    notificationRepos.UpdateNotificationStatus(notification.Id, notificationStatus);

                    _objLogger.Error(ex);
                    LogInfo("### End Event Execution ###", null, nameof(SendWhatsAppNotifcationsToUsers));
                }
            }
            else
            {
                // A notification that is not Pending is left untouched.
                LogInfo("### Whatsapp Notification is not pending ###", null, nameof(SendWhatsAppNotifcationsToUsers));
            }
        }

        /// <summary>
        /// Sends the organisation-expiry e-mail using a template, a subject format and a fourth
        /// value, EMAIL_EXPIRE, all read from app settings. The subject setting is formatted with
        /// the organisation name as argument 0 and the expiry date text as argument 1.
        /// </summary>
        public void SendExpiredOrganisationEmail(string organisationName, string eventName)
        {
            // The expiry date is worked out first, so an unknown eventName throws
            // ArgumentException here and no e-mail is sent.
            var model = new
            {
                OrganisationName = organisationName,
                ExpiryDate = GetOrgExpiryDateByEventName(eventName)
            };
            string subject = string.Format(System.Configuration.ConfigurationManager.AppSettings["EXPIRED_EMAIL_TEMPLATE_SUBJECT"], model.OrganisationName, model.ExpiryDate);
            EmailHelper.SendEmail(System.Configuration.ConfigurationManager.AppSettings["EXPIRED_EMAIL_TEMPLATE"], subject, model,
              System.Configuration.ConfigurationManager.AppSettings["EMAIL_EXPIRE"], "");
        }

        /// <summary>
        /// Maps an expiry event name to a date relative to the current UTC time: the same day, two
        /// days ahead or six days ahead. Matching is exact and case-sensitive, and any other name,
        /// null included, goes to default and throws ArgumentException.
        /// </summary>
        private static string GetOrgExpiryDateByEventName(string eventName)
        {
            DateTime designationExpiry;
            switch (eventName)
            {
                case "EXPIRED_TODAY_MAIL":
                    designationExpiry = DateTime.UtcNow;
                    break;
                case "EXPIRED_TWO_TODAYS_MAIL":
                    designationExpiry = DateTime.UtcNow.AddDays(2);
                    break;
                case "EXPIRED_ONE_WEEK_MAIL":
                    designationExpiry = DateTime.UtcNow.AddDays(6);
                    break;
                default:
                    throw new ArgumentException("Unknown expiry notification event: " + eventName);
            }

            // "dd MMM yyyy" gives a two-digit day, the month name abbreviated by the current
            // culture and a four-digit year; the time of day from UtcNow is dropped.
            const string dateFormat = "dd MMM yyyy";
            return designationExpiry.ToString(dateFormat);
        }

        /// <summary>
        /// Send push notifications to users for escalated incidents.
        /// </summary>
        /// <param name="cronData"></param>
        /// <param name="isImmediateNotification"></param>
        public void SendCronNotifcationsToUsers(List<CronDBO> cronData, string isImmediateNotification = null)
        {
            // Sends push notifications for each cronData entry to every device of that entry's
            // user, then writes the outcome to the escalation record. Records that are missing or
            // whose RetryCount is 3 or more are skipped with no update. One try wraps the whole
            // loop, so an exception on any entry ends processing of the remaining entries in this
            // call.
            try
            {
                PelrivoHelper.LogInfo("# Started  SendCronNotifcationsToUsers Execution #", null, nameof(SendCronNotifcationsToUsers));
                UserDeviceRepo userDeviceRepo = new UserDeviceRepo(_conn);
                OrganisationRepo organisationRepo = new OrganisationRepo(_conn);
                IncidentsRepo incidentsRepo = new IncidentsRepo(_conn);

                for (int i = 0; i < cronData.Count; i++)
                {
                    PelrivoHelper.LogInfo($"# Fetching details from escalate_cron table for escalate_cron id " + cronData[i].EscalateCronId + " #", null, nameof(SendCronNotifcationsToUsers));

                    EscalateCronDBO escalateCron = incidentsRepo.GetEscalatedCronById((int)cronData[i].EscalateCronId);
                    // This is logged before the null check, which is why the accesses use
                    // null-conditional operators.
                    PelrivoHelper.LogInfo($"# Retry Count of the CronId: {escalateCron?.EscalateCronId} is {escalateCron?.RetryCount}", null, nameof(SendCronNotifcationsToUsers));

                    if (escalateCron == null)
                    {
                        PelrivoHelper.LogInfo($"# Cron record not exists in DB, moving to next notification #", null, nameof(SendCronNotifcationsToUsers));
                        continue;
                    }
                    // Each failed attempt below adds one to RetryCount, so a record starting at 0
                    // gets at most three attempts across runs before it is skipped here.
                    if (escalateCron.RetryCount >= 3)
                    {
                        PelrivoHelper.LogInfo("Retry limit reached. Skipping.", null, nameof(SendCronNotifcationsToUsers));
                        continue;
                    }

                    //Get Notification Details
                    NotificationDBO notification = new NotificationDBO();
                    // The title setting is formatted with the incident UID as argument 0.
                    string notificationTitle = System.Configuration.ConfigurationManager.AppSettings["INCIDENT_CREATION_PUSH_NOTIFICATION_TEMPLATE_SUBJECT"];
                    string notificationBody = System.Configuration.ConfigurationManager.AppSettings["CRON_PUSH_NOTIFICATION_TEMPLATE_BODY"];
                    IncidentDBO incident = null;
                    PelrivoHelper.LogInfo("# Preparing notification body #", null, nameof(SendCronNotifcationsToUsers));

                    // The incident is read in both branches below, so a missing incident throws
                    // there and ends the whole batch.
                    incident = incidentsRepo.GetIncidentById(Convert.ToInt32(cronData[i].IncidentId));
                    notificationTitle = string.Format(notificationTitle, cronData[i].IncidentUID);
                    PushNotificationProperties properties = new PushNotificationProperties();

                    // Any non-null isImmediateNotification, even an empty string, forces the
                    // immediate path whatever each entry's EscalateCronType is. That path switches
                    // to the incident-creation body, with the organisation name as argument 0, and
                    // fills the push properties. The other path keeps the cron body, with the UID
                    // as argument 0 and the organisation name as argument 1, and leaves the
                    // properties at their defaults.
                    if (isImmediateNotification != null || cronData[i].EscalateCronType == EscalateType.Immediate.ToString())
                    {
                        notificationBody = System.Configuration.ConfigurationManager.AppSettings["INCIDENT_CREATION_PUSH_NOTIFICATION_TEMPLATE_BODY"];
                        notificationBody = string.Format(notificationBody, incident.OrganisationName);
                        properties.NotificationType = NotificationType.NEW_INCIDENT_REPORTED;
                        properties.DivisionName = incident.DivisionName;
                        properties.OrganisationId = incident.OrganisationId;
                        properties.IncidentId = incident.Id;
                    }
                    else
                    {
                        notificationBody = string.Format(notificationBody, cronData[i].IncidentUID, incident.OrganisationName);
                    }


                    // Only Description is set on this NotificationDBO; it is built in memory for
                    // the push payload and is not loaded from the notifications table.
                    notification.Description = notificationBody;

                    PelrivoHelper.LogInfo("# Fetching user of id:" + cronData[i].UserId.ToString() + "devices #", null, nameof(SendCronNotifcationsToUsers));
                    // A null result and an empty list are handled differently below. Null leads to
                    // the "No device exists" failure, while an empty list falls to the generic
                    // failure with Response "False".
                    List<UserDeviceDBO> devices = userDeviceRepo.GetUserDeviceDetails((int)cronData[i].UserId);

                    if (devices != null)
                    {
                        PelrivoHelper.LogInfo($"# User devices count #" + devices.Count, null, nameof(SendCronNotifcationsToUsers));
                    }
                    else
                    {
                        PelrivoHelper.LogInfo($"# User devices not exists", null, nameof(SendCronNotifcationsToUsers));
                    }

                    // Both values are reset for each entry, so results do not carry over from one
                    // escalation record to the next.
                    bool isAnyNotificationSend = false;
                    string userDevicesList = null;

                    //Sending push notifications
                    foreach (UserDeviceDBO device in devices ?? new List<UserDeviceDBO>())
                    {
                        PelrivoHelper.LogInfo($"# Checking for device existence #", null, nameof(SendCronNotifcationsToUsers));
                        if (device != null)
                        {
                            // This builds the id list with a leading comma; devices 7 and 9 give
                            // ",7,9", which becomes "7,9" after Substring(1) below.
                            userDevicesList = userDevicesList + "," + device.DeviceId;
                            PelrivoHelper.LogInfo($"# User device exists #", null, nameof(SendCronNotifcationsToUsers));
                            // One successful device is enough to mark the whole record Passed,
                            // even if the other devices failed.
                            bool result = AwsHelper.SendAppNotification(device, notification, notificationTitle, connectionString, properties);
                            if (result == false)
                            {
                                PelrivoHelper.LogInfo($"# Push notification did not send #", null, nameof(SendCronNotifcationsToUsers));
                            }
                            else
                            {
                                PelrivoHelper.LogInfo("# Push notification sent #", null, nameof(SendCronNotifcationsToUsers));
                                isAnyNotificationSend = true;
                            }

                        }
                        else
                        {
                            PelrivoHelper.LogInfo($"# No device exists #", null, nameof(SendCronNotifcationsToUsers));
                        }
                    }

                    //Updating Escalate Cron Status
                    if (isAnyNotificationSend == true)
                    {
                        escalateCron.Status = Status.Passed;
                        escalateCron.Response = isAnyNotificationSend.ToString();
                        // UserDetails is stored as JSON, for example
                        // {"UserId":"12","UserDevices":"7,9"}; UserDevices is null when no device
                        // id was collected.
                        string userDetails = Newtonsoft.Json.JsonConvert.SerializeObject(new Dictionary<string, string>
                        {
                            { "UserId", cronData[i].UserId.ToString() },
                            { "UserDevices", !string.IsNullOrWhiteSpace(userDevicesList) ? userDevicesList.Substring(1) : null}
                        });
                        escalateCron.UserDetails = userDetails;

                        incidentsRepo.UpdateEscalatedCronById(escalateCron);
                        PelrivoHelper.LogInfo("# Updating escalate cron : " + cronData[i].EscalateCronId + " Status to Passed #", null, nameof(SendCronNotifcationsToUsers));
                    }
                    else if (devices == null)
                    {
                        escalateCron.RetryCount++;
                        escalateCron.Status = Status.Failed;
                        escalateCron.Response = "No device exists";
                        string userDetails = Newtonsoft.Json.JsonConvert.SerializeObject(new Dictionary<string, string>
                        {
                            { "UserId", cronData[i].UserId.ToString() },
                            { "UserDevices", "No device exists" }
                        });
                        escalateCron.UserDetails = userDetails;

                        PelrivoHelper.LogError("Escalate_cron failed for id " + cronData[i].EscalateCronId + "Response : No device exists", null, nameof(SendCronNotifcationsToUsers));
                        PelrivoHelper.LogInfo("Updating escalte_cron to failed for id " + cronData[i].EscalateCronId, null, nameof(SendCronNotifcationsToUsers));
                        incidentsRepo.UpdateEscalatedCronById(escalateCron);

                    }
                    else
                    {
                        escalateCron.RetryCount++;
                        escalateCron.Status = Status.Failed;
                        escalateCron.Response = isAnyNotificationSend.ToString();
                        string userDetails = Newtonsoft.Json.JsonConvert.SerializeObject(new Dictionary<string, string>
                        {
                            { "UserId", cronData[i].UserId.ToString() },
                            { "UserDevices", !string.IsNullOrWhiteSpace(userDevicesList) ? userDevicesList.Substring(1) : null}
                        });
                        escalateCron.UserDetails = userDetails;

                        PelrivoHelper.LogError("Escalate_cron to failed for id " + cronData[i].EscalateCronId + "Response : " + escalateCron.Response, null, nameof(SendCronNotifcationsToUsers));
                        PelrivoHelper.LogInfo("Updating escalte_cron to failed for id " + cronData[i].EscalateCronId, null, nameof(SendCronNotifcationsToUsers));
                        incidentsRepo.UpdateEscalatedCronById(escalateCron);
                    }

                }
            }
            catch (Exception ex)
            {
                // The error is logged and swallowed; entries after the failing one are not
                // processed in this call.
                PelrivoHelper.LogError(ex, null, nameof(SendCronNotifcationsToUsers));
                PelrivoHelper.LogInfo("### End Push notification Event Execution ###", null, nameof(SendCronNotifcationsToUsers));
            }
            // This end marker is logged on every path, so after an exception the end message
            // appears twice.
            PelrivoHelper.LogInfo("### End  Push notification Event Execution ###", null, nameof(SendCronNotifcationsToUsers));
        }

        /// <summary>
        /// Send WhatsApp notifications to users for escalated incidents.
        /// </summary>
        /// <param name="cronData"></param>
        /// <param name="isImmediateNotification"></param>
        public void SendCronWhatsAppNotifcations(List<CronDBO> cronData, string isImmediateNotification = null)
        {
            // Sends one WhatsApp escalation message per cronData entry to that entry's user and
            // stores Passed or Failed on the escalation record. Missing records, records with
            // RetryCount of 3 or more, and entries whose user is not found are skipped with no
            // update. As in the push sender, one try wraps the loop, so an exception stops the
            // remaining entries.
            string mobile = null;
            bool response = false;

            try
            {
                // Defining Repo Objects
                NotificationsRepo notificationRepo = new NotificationsRepo(_conn);
                UserDeviceRepo userDeviceRepo = new UserDeviceRepo(_conn);
                OrganisationRepo organisationRepo = new OrganisationRepo(_conn);
                UsersRepo userRepo = new UsersRepo(_conn);
                UserDBO user = new UserDBO();
                IncidentDBO incident = null;

                IncidentsRepo incidentsRepo = new IncidentsRepo(_conn);

                // response and mobile are declared outside the loop but are reassigned for every
                // entry that reaches a send, so a value from an earlier entry never decides a
                // later one's status.
                for (int i = 0; i < cronData.Count; i++)
                {
                    PelrivoHelper.LogInfo($"# Fetching details from escalate_cron table for escalate_cron id " + cronData[i].EscalateCronId + " #", null, nameof(SendCronWhatsAppNotifcations));
                    EscalateCronDBO escalateCron = incidentsRepo.GetEscalatedCronById((int)cronData[i].EscalateCronId);
                    if (escalateCron == null)
                    {
                        PelrivoHelper.LogInfo($"# Cron record not exists in DB, moving to next notification #", null, nameof(SendCronWhatsAppNotifcations));
                        continue;
                    }

                    if (escalateCron.RetryCount >= 3)
                    {
                        PelrivoHelper.LogInfo("Retry limit reached. Skipping.", null, nameof(SendCronWhatsAppNotifcations));
                        continue;
                    }

                    user = userRepo.GetUserById((int)cronData[i].UserId);

                    // There is no else branch, so the escalation record is not updated when the
                    // user is missing.
                    if (user != null)
                    {
                        incident = incidentsRepo.GetIncidentById(Convert.ToInt32(cronData[i].IncidentId));
                        // The module display name is looked up for the organisation under
                        // "Tickets"; a blank or whitespace result falls back to "Ticket".
                        string customModuleName = new TaltetorRepo(_conn).GetCustomNameForModuleByModuleName((int)incident.OrganisationId, "Tickets");
                        if (string.IsNullOrWhiteSpace(customModuleName))
                        {
                            customModuleName = "Ticket";
                        }
                        // GetOrgById is async, and GetAwaiter().GetResult() blocks this
                        // synchronous method until it finishes and rethrows any exception
                        // unwrapped. org?.AdditionalSettings passes null when no organisation
                        // comes back.
                        var org = organisationRepo.GetOrgById((int)incident.OrganisationId).GetAwaiter().GetResult();
                        string footerText = GetValueFromAdditionalSettings(org?.AdditionalSettings, "emailFooter");
                        string incidentViewLink = BuildIncidentViewLink(Convert.ToInt64(incident.OrganisationId), Convert.ToInt64(incident.Id));
                        // WhatsAppNumber is used here, not MobileNumber, with every "+" removed,
                        // so "+1" and "5550100" give "15550100".
                        mobile = user.CountryCode + user.WhatsAppNumber;
                        mobile = mobile.Replace("+", "");

                        // Reads the checklist answer to the question "Description" for this
                        // incident; a blank answer becomes a single space in the message body.
                        var incidentDescription = incidentsRepo.GetChecklistAnswersByQuestion("Description", (int)incident.Id);
                        var createdOn = incident.CreatedOn.Value;

                        // A null or empty reporter name becomes "a user"; a whitespace-only name
                        // is kept as it is.
                        if (incident.ReportedBy == null || incident.ReportedBy == string.Empty)
                        {
                            incident.ReportedBy = "a user";
                        }

                        // This is the same immediate test as in the push sender: a non-null flag
                        // or an entry type of Immediate. The immediate template also carries the
                        // incident status and the footer text, which the escalation template
                        // omits. In both, a blank description or location becomes " ".
                        if (isImmediateNotification != null || cronData[i].EscalateCronType == EscalateType.Immediate.ToString())
                        {
                            var body = new
                            {
                                username = user.DisplayName,
                                ticket_name = customModuleName,
                                prefix = cronData[i].IncidentUID,
                                descp = !string.IsNullOrWhiteSpace(incidentDescription) ? incidentDescription : " ",
                                location = !string.IsNullOrWhiteSpace(incident.LocationName) ? incident.LocationName : " ",
                                region = incident.DivisionName,
                                name = incident.ReportedBy,
                                org = incident.OrganisationName,
                                status = incident.IncidentStatusName,
                                incident_url = incidentViewLink,
                                footer_text = footerText

                            };
                            // The event name's text picks the template, and renaming a property in
                            // the anonymous object changes the name under which that value is
                            // passed to SendWhatsAppMessage.
                            response = WhatsappHelper.SendWhatsAppMessage(WhatsAppEvents.telmevo_ticket_inform_to_template_v3.ToString(), body, mobile);
                        }
                        else
                        {
                            var body = new
                            {
                                username = user.DisplayName,
                                ticket_name = customModuleName,
                                prefix = cronData[i].IncidentUID,
                                descp = !string.IsNullOrWhiteSpace(incidentDescription) ? incidentDescription : " ",
                                location = !string.IsNullOrWhiteSpace(incident.LocationName) ? incident.LocationName : " ",
                                region = incident.DivisionName,
                                name = incident.ReportedBy,
                                org = incident.OrganisationName,
                                incident_url = incidentViewLink
                            };
                            response = WhatsappHelper.SendWhatsAppMessage(WhatsAppEvents.telmevo_cron_escalate_whatsapp_template_v2.ToString(), body, mobile);
                        }

                        // A failure adds one to RetryCount and stores Response "False"; a success
                        // stores "True" and leaves RetryCount unchanged. Both write UserDetails
                        // JSON holding the UserId and the cleaned number, for example
                        // {"UserId":"12","WhatsappNumber":"15550100"}.
                        if (response == false)
                        {
                            PelrivoHelper.LogInfo($"# Whatsapp did not send #", null, nameof(SendCronWhatsAppNotifcations));
                            escalateCron.RetryCount++;
                            escalateCron.Status = Status.Failed;
                            escalateCron.Response = response.ToString();
                            string userDetails = Newtonsoft.Json.JsonConvert.SerializeObject(new Dictionary<string, string>
                            {
                                { "UserId", cronData[i].UserId.ToString() },
                                { "WhatsappNumber", mobile}
                            });
                            escalateCron.UserDetails = userDetails;

                            PelrivoHelper.LogError("Escalate_cron failed for id " + cronData[i].EscalateCronId + "Response : " + escalateCron.Response, null, nameof(SendCronWhatsAppNotifcations));
                            PelrivoHelper.LogInfo("Updating escalte_cron to failed for id " + cronData[i].EscalateCronId, null, nameof(SendCronWhatsAppNotifcations));
                            incidentsRepo.UpdateEscalatedCronById(escalateCron);
                        }
                        else
                        {
                            escalateCron.Status = Status.Passed;
                            escalateCron.Response = response.ToString();
                            string userDetails = Newtonsoft.Json.JsonConvert.SerializeObject(new Dictionary<string, string>
                            {
                                { "UserId", cronData[i].UserId.ToString() },
                                { "WhatsappNumber", mobile}
                            });
                            escalateCron.UserDetails = userDetails;

                            PelrivoHelper.LogInfo("# Updating escalate cron : " + cronData[i].EscalateCronId + " Status to Passed #", null, nameof(SendCronWhatsAppNotifcations));
                            incidentsRepo.UpdateEscalatedCronById(escalateCron);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is logged and swallowed; the remaining entries are not processed in
                // this call.
                PelrivoHelper.LogError(ex, null, nameof(SendCronWhatsAppNotifcations));
                PelrivoHelper.LogInfo("### End Event Execution ###", null, nameof(SendCronWhatsAppNotifcations));
            }
        }
    }
}

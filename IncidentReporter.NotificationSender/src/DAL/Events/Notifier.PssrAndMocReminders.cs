/*
 * Sends email, WhatsApp and push notifications for PSSR status changes and for PSSR and MOC
 * due-date reminders. It also sends an unauthorized site check-in alert, a WhatsApp consent
 * request through Twilio, and an account-update email. Each public method resolves its recipients,
 * builds an anonymous payload and hands it to EmailHelper, WhatsappHelper, AwsHelper or the Twilio
 * client. After a successful email, it records a per-user entry through
 * AddUserModuleNotificationHelper under the module id that TaltetorRepo returns for "PSSR" or
 * "MOC". Reminder entry points fan each reminder out by its WhatsApp, email and push flags, and
 * ReminderTime picks the before or after template. Template paths, subjects and link formats come
 * from app settings, and the shared fields connectionString, _conn, _objLogger and
 * organisationEmailFromMappings supply connections, logging and sender addresses.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Web;
using MySql.Data.MySqlClient;
using IncidentReporter.DAL.Models;
using IncidentReporter.API.Handlers;
using IncidentReporter.NotificationSender.Helpers;
using System.Net;
using IncidentReporter.API.Models;
using System.Net.Http;
using System.Net.Http.Headers;
using IncidentReporter.DAL.Repositories;
using Newtonsoft.Json;
using IncidentReporter.NotificationSender.Models;
using Twilio.Rest.Lookups.V1;
using IncidentReporter.DAL.Helpers;
using System.Security.Cryptography;
using NLog;
using Twilio;
using Twilio.Rest.Api.V2010.Account;
using Twilio.Types;
using Amazon.Runtime;
using Amazon;

using NotificationType = IncidentReporter.NotificationSender.Models.NotificationType;

namespace IncidentReporter.NotificationSender.DAL.Events
{
    public partial class Notifier : PelrivoHelper
    {
        /// <summary>
        /// Notifies the approvers of a PSSR about a status change by email and WhatsApp. Both
        /// channels go to the same filtered user list, and each user gets one email and one
        /// WhatsApp message. pssrId and changedBy must be numeric strings, because Convert.ToInt32
        /// throws FormatException on any other text. approverIdsJson must be a JSON array of user
        /// ids, and null entries are allowed.
        /// </summary>
        public void SendNotificationToApproversForPssrStatusChange(string approverIdsJson, string pssrId, string newStatus, string changedBy, string organisationName, string siteName, string createdByUserName, string pssrUid, long orgId)
        {
            _objLogger.Info("Executing email and WhatsApp notifications to PSSR approvers");
            // A JSON "null" deserializes to null, so the fallback gives an empty list and the
            // loops below simply do nothing.
            var approverIds = JsonConvert.DeserializeObject<List<int?>>(approverIdsJson) ?? new List<int?>();
            var taltetorRepo = new TaltetorRepo(connectionString);
            // The module id is looked up once per call and reused for every email record written
            // in SendPssrEmailNotification.
            var pssrModuleId = taltetorRepo.GetMimetoModuleIdByModuleName("PSSR");
            // The link format is read straight from app settings with the org id and PSSR id as
            // arguments {0} and {1}. The reminder methods instead go through PortalLink, which
            // also takes the organisation.
            string link = string.Format(ConfigurationManager.AppSettings["PSSR_VIEW_LINK"], orgId, pssrId);
            int pssrIdInt = Convert.ToInt32(pssrId);
            int changedById = Convert.ToInt32(changedBy);
            List<int?> allUserIdsToFetch = new List<int?>(approverIds);
            // The changer is added to the lookup so that their display name can be resolved below.
            // As a side effect, the changer also passes through the approvers filter at the next
            // step and is notified when active with an email.
            if (!allUserIdsToFetch.Contains(changedById))
            {
                allUserIdsToFetch.Add(changedById);
            }
            var usersRepo = new UsersRepo(connectionString);

            // The returned list replaces the original ids, so only the ids that survive this
            // organisation filter are fetched and notified.
            allUserIdsToFetch = GetActiveUserIdsForOrganisation(allUserIdsToFetch, (int)orgId);

            var usersList = usersRepo.GetUserDetailsByIds(allUserIdsToFetch);

            var orgrepo = new OrganisationRepo(_conn);
            // The async repository call is blocked on synchronously because this method is void
            // and not async.
            OrganisationDBO orgDetails = orgrepo.GetOrgById((int)orgId).GetAwaiter().GetResult();
            // orgDetails may be null, in which case the null-conditional passes null as the
            // settings source for the "emailFooter" lookup.
            string emailFooterCondition = GetValueFromAdditionalSettings(orgDetails?.AdditionalSettings, "emailFooter");

            var changedByUser = usersList.FirstOrDefault(u => u.Id == changedById);
            // "User" is the fallback when the changer is not in the fetched list or has no usable
            // name fields.
            string changedByName = "User";

            if (changedByUser != null)
            {
                if (!string.IsNullOrWhiteSpace(changedByUser.DisplayName))
                {
                    changedByName = changedByUser.DisplayName;

                }
                else if (!string.IsNullOrWhiteSpace(changedByUser.FirstName) || !string.IsNullOrWhiteSpace(changedByUser.LastName))
                {
                    // C# concatenation treats a null part as empty, and Trim removes the leftover
                    // space. For example, FirstName "Ana" with a null LastName gives "Ana " and
                    // then "Ana".
                    changedByName = (changedByUser.FirstName + " " + changedByUser.LastName).Trim();

                }
            }
            // Only active users with a non-blank email pass this filter, so a user with a phone
            // number but no email gets no WhatsApp message either.
            var approvers = usersList.Where(u => u.Status == RecordStatus.Active && !string.IsNullOrWhiteSpace(u.Email)).ToList();
            foreach (var user in approvers)
            {
                // The name is resolved in the same order as for the changer: DisplayName first,
                // then the trimmed first and last name, then "User".
                string userDisplayName = "User";
                if (!string.IsNullOrWhiteSpace(user.DisplayName))
                {
                    userDisplayName = user.DisplayName;
                }
                else if (!string.IsNullOrWhiteSpace(user.FirstName) || !string.IsNullOrWhiteSpace(user.LastName))
                {
                    userDisplayName = (user.FirstName + " " + user.LastName).Trim();
                }
                // user.Id is cast to int for the notification record. orgId arrives as long and is
                // narrowed with Convert.ToInt32, which throws OverflowException if it exceeds int
                // range.
                SendPssrEmailNotification(user.Email, userDisplayName, pssrUid, siteName, organisationName, newStatus, changedByName, createdByUserName, link, emailFooterCondition, (int)user.Id, Convert.ToInt32(orgId), pssrIdInt, pssrModuleId);
                SendPssrWhatsAppNotification(user, userDisplayName, pssrUid, newStatus, siteName, organisationName, createdByUserName, changedByName, link, emailFooterCondition);
            }
        }

        /// <summary>
        /// Sends one status-change email and, only when the send reports success, records it as an
        /// Email-type module notification for that user against the PSSR id.
        /// </summary>
        private void SendPssrEmailNotification(string email, string displayName, string pssrUid, string siteName, string organisationName, string status, string changedByName, string createdByUserName, string link, string emailFooter, int userId, int orgId, int pssrId, int mimetoModuleId)
        {
            // The map links the recipient's user id to the rendered email body. It holds at most
            // one entry, because each call handles one recipient.
            Dictionary<int, string> toEmailTemplateMap = new Dictionary<int, string>();
            var emailModel = new
            {
                DisplayName = displayName,
                PssrUid = pssrUid,
                SiteName = siteName,
                OrganisationName = organisationName,
                Status = status,
                ChangedByName = changedByName,
                CreatedByName = createdByUserName,
                Link = link,
                EmailFooter = emailFooter
            };

            _objLogger.Info("Sending Pssr status change email to: " + email);

            // The sender address comes from the per-organisation mapping. GetValueOrDefault yields
            // null when the org has no entry.
            var response = EmailHelper.SendEmail(
                template: ConfigurationManager.AppSettings["PSSR_STATUS_CHANGE_EMAIL_TEMPLATE"],
                subject: ConfigurationManager.AppSettings["PSSR_STATUS_CHANGE_EMAIL_SUBJECT"],
                args: emailModel,
                toAddress: email,
                ccAddress: "",
                reportAttachments: null,
                organisationFromAddress: organisationEmailFromMappings.GetValueOrDefault(orgId));
            // A null response or isSent false skips the record entirely, so failed sends leave no
            // trace in module notifications.
            if (response != null && response.isSent)
            {
                if (!string.IsNullOrWhiteSpace(response.TemplateContent))
                {
                    // When the helper returns no rendered content, the record is still written
                    // below with an empty map.
                    toEmailTemplateMap[userId] = response.TemplateContent;
                }
                // The same user id is passed as both the recipient list and the final user
                // argument, and the link is stored with the record.
                AddUserModuleNotificationHelper.AddUserModuleNotification(orgId, pssrId, new List<int> { userId }, toEmailTemplateMap, mimetoModuleId, UserModuleNotificationType.Email, userId, connectionString, link);
            }
        }
        /// <summary>
        /// Processes a JSON array of PSSR reminders and routes each one independently to WhatsApp,
        /// email and push according to its flags. A flag compared with == true treats null as off.
        /// The input must be a JSON array: a JSON "null" yields a null list, and foreach then
        /// throws NullReferenceException.
        /// </summary>
        public void PssrReminderNotification(string pssrReminder)
        {
            var taltetorRepo = new TaltetorRepo(connectionString);
            var pssrModuleId = taltetorRepo.GetMimetoModuleIdByModuleName("PSSR");
            var reminders = JsonConvert.DeserializeObject<List<PssrReminderNotificationDBO>>(pssrReminder);
            foreach (var reminder in reminders)
            {
                // PortalLink returns a format string for the reminder's organisation, which is
                // then filled with the org id and PSSR id as {0} and {1}.
                string link = string.Format(PortalLink("PSSR_VIEW_LINK", reminder.OrganisationId), reminder.OrganisationId, reminder.PssrId);
                // WhatsApp requires both the flag and a non-blank number. The country code alone
                // is not checked.
                if (reminder.WhatsAppFlag == true && !string.IsNullOrWhiteSpace(reminder.WhatsAppNumber))
                {
                    var payload = new
                    {
                        UserName = reminder.UserName,
                        PssrUid = reminder.PssrUid,
                        DueDate = reminder.DueDateFormatted,
                        SiteName = reminder.SiteName,
                        PssrLink = link
                    };
                    // An anonymous type's ToString lists its properties, so the log shows the
                    // field values, for example "{ UserName = Ana, PssrUid = ... }".
                    _objLogger.Info($"Message payload: {payload}");
                    _objLogger.Info("## Sending WhatsApp notification to: " + reminder.CountryCode + reminder.WhatsAppNumber + " ##");
                    // A ReminderTime of 0 selects the "before" template and every other value
                    // selects the "after" one. The recipient is the country code plus the number
                    // with '+' removed, so "+91" and "9876543210" become "919876543210".
                    WhatsappHelper.SendWhatsAppMessage(
                        reminder.ReminderTime == 0
                        ? Models.WhatsAppEvents.telmevo_pssr_reminder_before_template.ToString()
                        : Models.WhatsAppEvents.telmevo_pssr_reminder_after_template.ToString(),
                        payload,
                        (reminder.CountryCode + reminder.WhatsAppNumber).Replace("+", "")
                    );
                }
                if (reminder.EmailFlag == true)
                {
                    // The single reminder is serialized back to JSON, because PssrReminderEmail
                    // takes a string. It starts with '{', so that method wraps it in a one-element
                    // list.
                    PssrReminderEmail(JsonConvert.SerializeObject(reminder), pssrModuleId);
                }
                if (reminder.NotificationFlag == true)
                {
                    // Push sending catches and logs its own exceptions, so a push failure does not
                    // stop the remaining reminders.
                    PushPssrReminderNotification(reminder);
                }
            }
        }
        /// <summary>
        /// Accepts either a JSON array or a single JSON object of PSSR reminders. It emails every
        /// reminder with a non-blank address and records each successful send against its PSSR.
        /// </summary>
        private void PssrReminderEmail(string pssrReminder, int mimetoModuleId)
        {
            // The map is shared across the loop, so with an array input a later record's map still
            // carries earlier recipients' entries. From PssrReminderNotification there is always
            // exactly one reminder.
            Dictionary<int, string> toEmailTemplateMap = new Dictionary<int, string>();
            List<PssrReminderNotificationDBO> reminders;

            // TrimStart lets leading whitespace precede the bracket. Any text not starting with
            // '[' is parsed as a single object.
            if (pssrReminder.TrimStart().StartsWith("["))
            {
                reminders = JsonConvert.DeserializeObject<List<PssrReminderNotificationDBO>>(pssrReminder);
            }
            else
            {
                var reminder = JsonConvert.DeserializeObject<PssrReminderNotificationDBO>(pssrReminder);
                reminders = new List<PssrReminderNotificationDBO> { reminder };
            }
            foreach (var reminder in reminders)
            {
                string link = string.Format(PortalLink("PSSR_VIEW_LINK", reminder.OrganisationId), reminder.OrganisationId, reminder.PssrId);
                // Reminders with a blank email are skipped silently, with no log line.
                if (!string.IsNullOrWhiteSpace(reminder.Email))
                {

                    // Blank optional fields are replaced by "NA" so the template never shows an
                    // empty value. UserName, DueDate and CreatedOn are passed through unchanged.
                    var payload = new
                    {
                        UserName = reminder.UserName,
                        DueDate = reminder.DueDateFormatted,
                        PssrUid = reminder.PssrUid,
                        PssrLink = link,
                        DepartmentName = string.IsNullOrWhiteSpace(reminder.DepartmentName) ? "NA" : reminder.DepartmentName,
                        CreatedByName = string.IsNullOrWhiteSpace(reminder.CreatedByName) ? "NA" : reminder.CreatedByName,
                        PssrStatusName = string.IsNullOrWhiteSpace(reminder.PssrStatusName) ? "NA" : reminder.PssrStatusName,
                        CreatedOn = reminder.CreatedOn,
                        SiteName = string.IsNullOrWhiteSpace(reminder.SiteName) ? "NA" : reminder.SiteName
                    };
                    _objLogger.Info($"Email payload: {payload}");
                    _objLogger.Info("## Sending pssr reminder email to: " + reminder.Email + " ##");
                    // As with WhatsApp, a ReminderTime of 0 picks the "before" template and
                    // subject, and any other value picks the "after" pair.
                    var templatePath = reminder.ReminderTime == 0
                        ? ConfigurationManager.AppSettings["PSSR_REMINDER_BEFORE_EMAIL_TEMPLATE"]
                        : ConfigurationManager.AppSettings["PSSR_REMINDER_AFTER_EMAIL_TEMPLATE"];
                    // The subject setting is a format string whose {0} is the PssrUid and {1} is
                    // the formatted due date. A missing setting makes string.Format throw
                    // ArgumentNullException.
                    var subject = string.Format(reminder.ReminderTime == 0
                        ? ConfigurationManager.AppSettings["PSSR_REMINDER_BEFORE_EMAIL_SUBJECT"]
                        : ConfigurationManager.AppSettings["PSSR_REMINDER_AFTER_EMAIL_SUBJECT"], reminder.PssrUid, reminder.DueDateFormatted);
                    ResponseDBO response = EmailHelper.SendEmail(
                        template: templatePath,
                        subject: subject,
                        args: payload,
                        toAddress: reminder.Email,
                        ccAddress: String.Empty,
                        reportAttachments: null,
                        organisationFromAddress: organisationEmailFromMappings.GetValueOrDefault(reminder.OrganisationId));
                    // The reminder is recorded only after a confirmed send. Its UserId serves as
                    // both the recipient and the acting user.
                    if (response != null && response.isSent)
                    {
                        if (!string.IsNullOrWhiteSpace(response.TemplateContent))
                        {
                            toEmailTemplateMap[reminder.UserId] = response.TemplateContent;
                        }
                        AddUserModuleNotificationHelper.AddUserModuleNotification(reminder.OrganisationId, reminder.PssrId, new List<int> { reminder.UserId }, toEmailTemplateMap, mimetoModuleId, UserModuleNotificationType.Email, reminder.UserId, connectionString, link);
                    }
                }
            }
        }
        /// <summary>
        /// Sends a PSSR reminder push to every registered device of the reminder's user. All work
        /// is inside the try, so a missing setting, a format mismatch or a repository failure is
        /// logged and swallowed instead of reaching the calling loop.
        /// </summary>
        public void PushPssrReminderNotification(PssrReminderNotificationDBO reminder)
        {
            string subject = string.Empty;
            string body = string.Empty;
            List<UserDeviceDBO> userDeviceList = null;
            try
            {
                subject = ConfigurationManager.AppSettings["PSSR_REMINDER_PUSH_NOTIFICATION_TEMPLATE_SUBJECT"];
                // The subject template's {0} is the PssrUid. A null setting makes string.Format
                // throw, which lands in the catch below.
                subject = string.Format(subject, reminder.PssrUid);

                body = ConfigurationManager.AppSettings["PSSR_REMINDER_PUSH_NOTIFICATION_TEMPLATE_BODY"];
                // The body template's {0} is the user name and {1} is the formatted due date.
                body = string.Format(body, reminder.UserName, reminder.DueDateFormatted);

                _objLogger.Debug("Obtaining UserDevices details for pssr reminder.");
                var userDeviceRepo = new UserDeviceRepo(_conn);
                // Devices are looked up through the _conn connection for a single-element id list
                // containing just this reminder's user.
                userDeviceList = userDeviceRepo.GetUserDevicesByUserIds(new List<int?> { reminder.UserId });

                // A null or empty device list only produces a debug log, so a user without devices
                // gets no push and no error.
                if (userDeviceList != null && userDeviceList.Count > 0)
                {
                    foreach (var userDevice in userDeviceList)
                    {
                        _objLogger.Debug($"Sending Push Notification for PssrUid: {reminder.PssrUid} and DeviceId: {userDevice.Id}");
                        // One send per device, so a user with two devices receives two pushes
                        // built from the same subject and body.
                        AwsHelper.SendNotificationForPssrReminder(reminder, userDevice, body, subject, connectionString);
                    }
                }
                else
                {
                    _objLogger.Debug($"No UserDevices found for Pssr Reminder recipient UserId: {reminder.UserId}");
                }
            }
            catch (Exception ex)
            {
                // The exception is logged under this method's name and not rethrown.
                PelrivoHelper.LogError(ex, null, nameof(PushPssrReminderNotification));
            }
        }

        /// <summary>
        /// Sends the PSSR status-change WhatsApp template to one user. It prefers the WhatsApp
        /// number and falls back to the mobile number, with the country code prefixed and '+'
        /// stripped in both cases.
        /// </summary>
        private void SendPssrWhatsAppNotification(UserDBO user, string displayName, string pssrUid, string status, string siteName, string organisationName, string createdByUserName, string changedByName, string link, string emailFooter)
        {
            var phoneNumber = !string.IsNullOrWhiteSpace(user.WhatsAppNumber)
                    ? (user.CountryCode + user.WhatsAppNumber).Replace("+", "")
                    : (user.CountryCode + user.MobileNumber).Replace("+", "");

            var messagePayload = new
            {
                UserName = displayName,
                PssrUid = pssrUid,
                Status = status,
                SiteName = siteName,
                OrganisationName = organisationName,
                CreatedByName = createdByUserName,
                ChangedByName = changedByName,
                PssrLink = link,
                EmailFooter = emailFooter
            };

            _objLogger.Info("Sending PSSR status change WhatsApp message to: " + phoneNumber);

            // Unlike the email path, the outcome of this send is neither checked nor recorded as a
            // module notification.
            WhatsappHelper.SendWhatsAppMessage(Models.WhatsAppEvents.telmevo_pssr_update_template_v6.ToString(), messagePayload, phoneNumber);
        }

        /// <summary>
        /// Alerts the given users about an unauthorized site check-in. First, each fetched user
        /// with a phone number gets a WhatsApp message. Then a push notification goes to each
        /// device returned by GetTargetedUserDevices for every remaining id. userIds must be a JSON
        /// array of ids.
        /// </summary>
        public void SendNotificationForNonSiteUserCheckIn(string eventName, string userIds, long orgId, string organisation, string site, string checkInTime, string loggedInUserName)
        {
            var usersRepo = new UsersRepo(connectionString);

            var numberWiseUserIdTable = JsonConvert.DeserializeObject<List<int?>>(userIds);

            // The filtered ids drive both the WhatsApp loop, through the fetched details, and the
            // push loop further down.
            numberWiseUserIdTable = GetActiveUserIdsForOrganisation(numberWiseUserIdTable, (int)orgId);

            var usersList = usersRepo.GetUserDetailsByIds(numberWiseUserIdTable);

            foreach (var user in usersList)
            {
                var phoneNumber = !string.IsNullOrWhiteSpace(user.WhatsAppNumber)
                    ? (user.CountryCode + user.WhatsAppNumber).Replace("+", "")
                    : (user.CountryCode + user.MobileNumber).Replace("+", "");

                // This name fallback is not trimmed, so FirstName "Ana" with no LastName yields
                // "Ana " here, unlike the PSSR path.
                string displayName = !string.IsNullOrWhiteSpace(user.DisplayName)
                    ? user.DisplayName
                    : (!string.IsNullOrWhiteSpace(user.FirstName) || !string.IsNullOrWhiteSpace(user.LastName) ? user.FirstName + " " + user.LastName : "User");
            
                // The country code is part of the concatenated number, so this check passes
                // whenever either the country code or the number is present.
                if (!string.IsNullOrWhiteSpace(phoneNumber))
                {
                    var messagePayload = new
                    {
                        UserName = displayName,
                        LoggedInUserName = loggedInUserName,
                        SiteName = site,
                        OrganisationName = organisation,
                        Time = checkInTime
                    };

                    _objLogger.Debug("Sending UNASSIGNED_SITE_USER_CHECKIN notification to user " + user.Id.ToString());

                    WhatsappHelper.SendWhatsAppMessage(Models.WhatsAppEvents.telmevo_unauthorized_site_checkin_alert.ToString(), messagePayload, phoneNumber);
                }
            }

            // One notification object and one properties object are built once and reused for
            // every device send below. Only Description is set on the notification.
            NotificationDBO notification = new NotificationDBO();
            // The subject is not formatted and is passed as the title override. The body is
            // formatted with the site as {0} and the check-in time as {1}.
            string subject = ConfigurationManager.AppSettings["UNASSIGNED_SITE_USER_CHECKIN_PUSH_NOTIFICATION_TEMPLATE_SUBJECT"];
            string body = ConfigurationManager.AppSettings["UNASSIGNED_SITE_USER_CHECKIN_PUSH_NOTIFICATION_TEMPLATE_BODY"];

            var userDevicesRepo = new UserDeviceRepo(connectionString);

            LogInfo($"# Preparing notification body #", null, nameof(SendNotificationForNonSiteUserCheckIn));
            body = string.Format(body,site, checkInTime);
            notification.Description = body;

            var properties = new PushNotificationProperties();
            properties.NotificationType = NotificationType.UNAUTHORIZED_SITE_CHECK_IN;
            properties.SiteName = site;
            properties.TitleOverride = subject;

            // The null guard handles a JSON "null" list, and ids without a value are skipped
            // before unboxing.
            foreach (int userId in (numberWiseUserIdTable ?? new List<int?>()).Where(id => id.HasValue).Select(id => id.Value))
            {
                // The event name, organisation and user decide which devices are targeted, so the
                // results can differ from the plain per-user device lookup used by the reminder
                // pushes.
                var userDevices = GetTargetedUserDevices(eventName, (int)orgId, userId);
                foreach (var userDevice in userDevices)
                {
                    
                    LogInfo($"# Checking for device existence #", null, nameof(SendNotificationForNonSiteUserCheckIn));
                    if (userDevice != null)
                    {
                       
                        LogInfo($"# User device exists #", null, nameof(SendNotificationForNonSiteUserCheckIn));
                        _objLogger.Debug("Sending Unauthorized Check In Notification for Site:"+site);
                        // SendAppNotification returns false on failure. That is only logged, and
                        // the loop continues with the next device.
                        if (!AwsHelper.SendAppNotification(userDevice, notification, organisation, connectionString, properties))
                        {
                            
                            LogInfo($"# Push notification did not send #", null, nameof(SendNotificationForNonSiteUserCheckIn));
                        }
                        else
                        {
                            LogInfo($"# Push notification sent #", null, nameof(SendNotificationForNonSiteUserCheckIn));
                        }
                    }
                    else
                    {
                           LogInfo($"# No device exists #", null, nameof(SendNotificationForNonSiteUserCheckIn));
                    }
                   
                }
            }
        }

        /// <summary>
        /// Sends a Twilio WhatsApp consent-request template to a new user. When Twilio returns a
        /// message sid, it stores that sid with a text copy of the message against the user's
        /// consent record.
        /// </summary>
        public void SendWhatsAppNotificationForConsent(string orgId, string userId, string displayName, string email, string orgName, string mobileNumber)
        {
            var whatsAppRepo = new WhatsAppRepo(_conn);

            var protocol = SecurityProtocolType.Tls12;
            // ServicePointManager.SecurityProtocol is process-wide, so this setting also applies
            // to every later HTTP connection in the process.
            ServicePointManager.SecurityProtocol = protocol;
            // The Twilio client is initialised with the account credentials on every call, before
            // any message is created.
            TwilioClient.Init(_accountSid, _authToken);

            var userName = displayName;
            // The number is used exactly as passed, with only the "whatsapp:" prefix added. No
            // country code is joined and no '+' is stripped here.
            string recipientNumber = mobileNumber;
            string fromNumber = AppConfig.Get("TWI_WA_NUMBER");
            // A blank email becomes a single space, which appears in both the template variable
            // and the stored text.
            string emailId = string.IsNullOrWhiteSpace(email) ? " " : email;

            var messageOptions = new CreateMessageOptions(new PhoneNumber("whatsapp:" + recipientNumber))
            {
                From = new PhoneNumber("whatsapp:" + fromNumber),
                ContentSid = ConfigurationManager.AppSettings["TWILIO_USER_REGISTRATION_CONSENT_TEMPLATE_SID"]
            };

            //Variables: 1-> UserName 2-> OrganisationName 3-> UserEmail 4-> UserId 5-> OrganisationId
            messageOptions.ContentVariables = $"{{\"1\": \"{userName}\", \"2\": \"{orgName}\", \"3\": \"{emailId}\", \"4\": \"{userId}\", \"5\": \"{orgId}\"}}";

            // The returned string is treated as the message sid. A null result means nothing is
            // stored.
            string response = WhatsappHelper.SendWhatsAppMessageUsingTwilio(messageOptions);
            // MessageText is composed locally and stored with the conversation. It is not the
            // content that Twilio sends, which comes from the ContentSid template.
            var conversation = new Conversation
            {
                MessageSid = response,
                MessageText = $"Hi {userName},\nWelcome to {orgName} on TELMEVO.\n\n{orgName} is adding your details as a user in their system. Please confirm if you consent to this.\n\nYour Details:\nName: {userName}\nEmail: {emailId}\n\nPlease confirm your consent to proceed."
            };
            // The consent record is updated only when a sid came back, so a failed send leaves the
            // user's consent record unchanged.
            if (response != null) {
                whatsAppRepo.UpdateUserConsentWithConversationId(userId, orgId, conversation);   
            }

        }
        /// <summary>
        /// Processes a JSON array of MOC reminders and routes each one to WhatsApp, email and push
        /// by its flags, the same way as the PSSR reminders. A null flag counts as off, and the
        /// input must be a JSON array.
        /// </summary>
        public void MocReminderNotification(string mocReminder)
        {
            var taltetorRepo = new TaltetorRepo(connectionString);
            var mocModuleId = taltetorRepo.GetMimetoModuleIdByModuleName("MOC");
            var reminders = JsonConvert.DeserializeObject<List<MocReminderNotificationDBO>>(mocReminder);
            foreach (var reminder in reminders)
            {
                // The link format comes from PortalLink for the reminder's organisation, with the
                // org id as {0} and reminder.Id as {1}.
                string link = string.Format(PortalLink("MOC_VIEW_LINK", reminder.OrganisationId), reminder.OrganisationId, reminder.Id);
                if (reminder.WhatsAppFlag == true && !string.IsNullOrWhiteSpace(reminder.WhatsAppNumber))
                {
                    var payload = new
                    {
                        UserName = reminder.UserName,
                        DueDate = reminder.DueDate,
                        SiteName = reminder.SiteName,
                        MocUid = reminder.MocUid,
                        MocLink = link
                    };
                    // Unlike the PSSR path, the payload is logged as JSON rather than through the
                    // anonymous type's ToString.
                    _objLogger.Info("WhatsApp payload: " + JsonConvert.SerializeObject(payload));
                    _objLogger.Info("## Sending WhatsApp notification to: " + reminder.CountryCode + reminder.WhatsAppNumber + " ##");
                    // A ReminderTime of 0 selects the "before" template and any other value the
                    // "after" one. The number is the country code plus the WhatsApp number with
                    // '+' removed.
                    WhatsappHelper.SendWhatsAppMessage(
                        reminder.ReminderTime == 0
                        ? Models.WhatsAppEvents.telmevo_moc_reminder_before_template.ToString()
                        : Models.WhatsAppEvents.telmevo_moc_reminder_after_template.ToString(),
                        payload,
                        (reminder.CountryCode + reminder.WhatsAppNumber).Replace("+", "")
                    );
                }
                if (reminder.EmailFlag == true)
                {
                    // The reminder is re-serialized as a single JSON object, which
                    // MocReminderEmail wraps in a one-element list.
                    MocReminderEmail(JsonConvert.SerializeObject(reminder), mocModuleId);
                }
                if (reminder.NotificationFlag == true)
                {
                    PushMocReminderNotification(reminder);
                }
            }
        }
        /// <summary>
        /// Accepts either a JSON array or a single JSON object of MOC reminders. It emails each one
        /// that has a non-blank address and records successful sends against reminder.MocId.
        /// </summary>
        private void MocReminderEmail(string mocReminder, int mimetoModuleId)
        {
            Dictionary<int, string> toEmailTemplateMap = new Dictionary<int, string>();
            List<MocReminderNotificationDBO> reminders;

            // Leading whitespace is ignored. Anything not starting with '[' is parsed as a single
            // reminder.
            if (mocReminder.TrimStart().StartsWith("["))
            {
                reminders = JsonConvert.DeserializeObject<List<MocReminderNotificationDBO>>(mocReminder);
            }
            else
            {
                var reminder = JsonConvert.DeserializeObject<MocReminderNotificationDBO>(mocReminder);
                reminders = new List<MocReminderNotificationDBO> { reminder };
            }
            foreach (var reminder in reminders)
            {
                string link = string.Format(PortalLink("MOC_VIEW_LINK", reminder.OrganisationId), reminder.OrganisationId, reminder.Id);
                if (!string.IsNullOrWhiteSpace(reminder.Email))
                {

                    // Blank text fields, including MocUid, fall back to "NA". UserName, DueDate
                    // and CreatedOn are passed through unchanged.
                    var payload = new
                    {
                        UserName = reminder.UserName,
                        DueDate = reminder.DueDate,
                        MocLink = link,
                        SiteName = string.IsNullOrWhiteSpace(reminder.SiteName) ? "NA" : reminder.SiteName,
                        MocUid = string.IsNullOrWhiteSpace(reminder.MocUid) ? "NA" : reminder.MocUid,
                        DepartmentName = string.IsNullOrWhiteSpace(reminder.DepartmentName) ? "NA" : reminder.DepartmentName,
                        CreatedByName = string.IsNullOrWhiteSpace(reminder.CreatedByName) ? "NA" : reminder.CreatedByName,
                        MocStatusName = string.IsNullOrWhiteSpace(reminder.MocStatusName) ? "NA" : reminder.MocStatusName,
                        CreatedOn = reminder.CreatedOn,
                        MocCategory = string.IsNullOrWhiteSpace(reminder.MocCategory) ? "NA" : reminder.MocCategory
                    };
                    _objLogger.Info("Email payload: " + JsonConvert.SerializeObject(payload));
                    _objLogger.Info("## Sending MOC reminder email to: " + reminder.Email + " ##");
                    var templatePath = reminder.ReminderTime == 0
                        ? ConfigurationManager.AppSettings["MOC_REMINDER_BEFORE_EMAIL_TEMPLATE"]
                        : ConfigurationManager.AppSettings["MOC_REMINDER_AFTER_EMAIL_TEMPLATE"];
                    // The MOC subject setting receives only the due date, as {0}, whereas the PSSR
                    // subject also gets the uid.
                    var subject = string.Format(reminder.ReminderTime == 0
                        ? ConfigurationManager.AppSettings["MOC_REMINDER_BEFORE_EMAIL_SUBJECT"]
                        : ConfigurationManager.AppSettings["MOC_REMINDER_AFTER_EMAIL_SUBJECT"], reminder.DueDate);
                    // The sender address is the organisation's mapped address, or null when the
                    // mapping has no entry for that org.
                    ResponseDBO response = EmailHelper.SendEmail(
                        template: templatePath,
                        subject: subject,
                        args: payload,
                        toAddress: reminder.Email,
                        ccAddress: String.Empty,
                        reportAttachments: null,
                        organisationFromAddress: organisationEmailFromMappings.GetValueOrDefault(reminder.OrganisationId));
                    if (response != null && response.isSent)
                    {
                        if (!string.IsNullOrWhiteSpace(response.TemplateContent))
                        {
                            toEmailTemplateMap[reminder.UserId] = response.TemplateContent;
                        }
                        // The record is keyed by reminder.MocId and written only after a confirmed
                        // send. It reuses the shared map, which can carry entries from earlier
                        // reminders in an array input.
                        AddUserModuleNotificationHelper.AddUserModuleNotification(reminder.OrganisationId, reminder.MocId, new List<int> { reminder.UserId }, toEmailTemplateMap, mimetoModuleId, UserModuleNotificationType.Email, reminder.UserId, connectionString, link);
                    }
                }
            }
        }
        /// <summary>
        /// Sends a MOC reminder push to each device of the reminder's user. Any exception,
        /// including a null settings template passed to string.Format, is caught and logged so the
        /// calling loop continues.
        /// </summary>
        public void PushMocReminderNotification(MocReminderNotificationDBO reminder)
        {
            string subject = string.Empty;
            string body = string.Empty;
            List<UserDeviceDBO> userDeviceList = null;
            try
            {
                subject = ConfigurationManager.AppSettings["MOC_REMINDER_PUSH_NOTIFICATION_TEMPLATE_SUBJECT"];     
                // The subject template's {0} is the MocUid.
                subject = string.Format(subject, reminder.MocUid);

                body = ConfigurationManager.AppSettings["MOC_REMINDER_PUSH_NOTIFICATION_TEMPLATE_BODY"];
                // The body template's {0} is the user name and {1} is the raw DueDate.
                body = string.Format(body, reminder.UserName, reminder.DueDate);

                _objLogger.Debug("Fetching user devices for audit reminder.");
                var userDeviceRepo = new UserDeviceRepo(_conn);
                // The device lookup is limited to this reminder's single user id.
                userDeviceList = userDeviceRepo.GetUserDevicesByUserIds(new List<int?> { reminder.UserId });

                if (userDeviceList != null && userDeviceList.Count > 0)
                {
                    foreach (var userDevice in userDeviceList)
                    {
                        _objLogger.Debug($"Sending Push Notification for AuditUid: {reminder.MocUid}, DeviceId: {userDevice.Id}");
                        AwsHelper.SendNotificationForMocReminder(reminder, userDevice, body, subject, connectionString);
                    }
                }
                else
                {
                    _objLogger.Debug($"No UserDevices found for Audit Reminder recipient UserId: {reminder.UserId}");
                }
            }
            catch (Exception ex)
            {
                // The error is logged under this method's name and swallowed.
                PelrivoHelper.LogError(ex, null, nameof(PushMocReminderNotification));
            }
        }


        /// <summary>
        /// Emails a user about an account update through one of three contents. If a non-blank
        /// password is given, the content depends on whether it is hashed. Otherwise, a non-blank
        /// oldEmail produces an email-change notice, and anything else produces the
        /// existing-credentials fallback. All branches use the same template and subject and pass a
        /// null sender instead of the per-organisation mapping.
        /// </summary>
        public void SendUpdateUserEmail(string displayName, string password, string email, string orgName, string userDivisions, string userIncidentSites, string oldEmail = null, long? organisationId = null)
        {
            // Only an exact empty string is replaced by the placeholder text. A null or whitespace
            // value passes through unchanged.
            userDivisions = userDivisions == string.Empty ? "No incident types available" : userDivisions;
            userIncidentSites = userIncidentSites == string.Empty ? "No incident sites available" : userIncidentSites;

            // The password branch takes precedence, so when both a password and oldEmail are
            // given, no email-change notice is sent.
            if (!string.IsNullOrWhiteSpace(password))
            {
                // ✅ Only show password if it is NOT encrypted
                if (PasswordHelper.IsHashedPassword(password))
                {
                    var encryptedEmailModel = new
                    {
                        OrganisationName = orgName,
                        DisplayName = displayName,
                        Sites = userIncidentSites,
                        IncidentDivisions = userDivisions,
                        Credentials = "Please use your existing credentials to login.<br><br>",
                        LoginLink = PortalLink("TELMEVO_LOGIN_PAGE_LINK", organisationId)
                           
                    };


                    NotificationSender.Helpers.PelrivoHelper.LogInfo($"Calling Send Email Function for Update User Email", null, nameof(SendUpdateUserEmail));
                    // The send result is not inspected, and no module notification is recorded for
                    // update emails.
                    var encryptedEmailResponse = EmailHelper.SendEmail(
                        template: ConfigurationManager.AppSettings["UPDATE_USER_TEMPLATE"],
                        subject: ConfigurationManager.AppSettings["UPDATE_EMAIL_SUBJECT"],
                        args: encryptedEmailModel,
                        toAddress: email,
                        ccAddress: "",
                        reportAttachments: null,
                        organisationFromAddress: null);
                }
                else
                {
                    // Credentials is HTML, so the email and password are HtmlEncoded to keep
                    // characters like '<' or '&' from being read as markup. For example, "a&b"
                    // becomes "a&amp;b".
                    var emailModel = new
                    {
                        OrganisationName = orgName,
                        DisplayName = displayName,
                        Sites = userIncidentSites,
                        IncidentDivisions = userDivisions,
                        Credentials = "Your Credentials for portal login are:<br><br>" +
                        "Email: " + HttpUtility.HtmlEncode(email) + "<br>" +
                        "Password: " + HttpUtility.HtmlEncode(password) + "<br>",
                        LoginLink = PortalLink("TELMEVO_LOGIN_PAGE_LINK", organisationId)
                    };

                    NotificationSender.Helpers.PelrivoHelper.LogInfo($"Calling Send Email Function for Update User Email", null, nameof(SendUpdateUserEmail));
                    // As in the other branches, the response is discarded.
                    var response = EmailHelper.SendEmail(
                        template: ConfigurationManager.AppSettings["UPDATE_USER_TEMPLATE"],
                        subject: ConfigurationManager.AppSettings["UPDATE_EMAIL_SUBJECT"],
                        args: emailModel,
                        toAddress: email,
                        ccAddress: "",
                        reportAttachments: null,
                        organisationFromAddress: null);
                }
            }
            else if (!string.IsNullOrWhiteSpace(oldEmail))
            {
                // This branch reports only the new email address. The old address is not included
                // in the content and is not a recipient.
                var emailModel = new
                {
                    OrganisationName = orgName,
                    DisplayName = displayName,
                    Sites = userIncidentSites,
                    IncidentDivisions = userDivisions,
                    Credentials = "Your email for portal login has been updated<br><br>" +
                    "Email: " + HttpUtility.HtmlEncode(email) + "<br>" +
                    "<br>",
                    LoginLink = PortalLink("TELMEVO_LOGIN_PAGE_LINK", organisationId)
                };

                NotificationSender.Helpers.PelrivoHelper.LogInfo($"Calling Send Email Function for Update User Email", null, nameof(SendUpdateUserEmail));
                // The message goes to the new email address only.
                var response = EmailHelper.SendEmail(
                    template: ConfigurationManager.AppSettings["UPDATE_USER_TEMPLATE"],
                    subject: ConfigurationManager.AppSettings["UPDATE_EMAIL_SUBJECT"],
                    args: emailModel,
                    toAddress: email,
                    ccAddress: "",
                    reportAttachments: null,
                    organisationFromAddress: null);
            }
            else
            {
                // fallback: show plain link for login
                var emailModel = new
                {
                    OrganisationName = orgName,
                    DisplayName = displayName,
                    Sites = userIncidentSites,
                    IncidentDivisions = userDivisions,
                    Credentials = "Please use your existing credentials to login.<br><br>",
                    LoginLink = PortalLink("TELMEVO_LOGIN_PAGE_LINK", organisationId)
                };

                NotificationSender.Helpers.PelrivoHelper.LogInfo($"Calling Send Email Function for Update User Email", null, nameof(SendUpdateUserEmail));
                // The fallback uses the same wording as the hashed-password branch and is sent
                // whenever neither a password nor an old email was provided.
                var response = EmailHelper.SendEmail(
                    template: ConfigurationManager.AppSettings["UPDATE_USER_TEMPLATE"],
                    subject: ConfigurationManager.AppSettings["UPDATE_EMAIL_SUBJECT"],
                    args: emailModel,
                    toAddress: email,
                    ccAddress: "",
                    reportAttachments: null,
                    organisationFromAddress: null);
            }
        }
    }
}

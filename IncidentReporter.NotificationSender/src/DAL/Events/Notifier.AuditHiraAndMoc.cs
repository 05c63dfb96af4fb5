/*
 * Sends audit, HIRA and MOC notifications over WhatsApp, email and mobile push, as one part of the
 * partial Notifier class. Each public entry point takes JSON or plain values, builds a portal link
 * from a per-organisation format string, and then calls the channel helpers. Reminder records
 * choose a "before" or "after" template by their ReminderTime. Each email that is sent is recorded
 * through AddUserModuleNotificationHelper against a module id, which is looked up by module name
 * once per call. Push messages go to every device found for each recipient, and both push methods
 * for reminders catch and log their own exceptions.
 */
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.NotificationSender.Helpers;
using IncidentReporter.NotificationSender.Models;
using Newtonsoft.Json;
using NLog;
using OsmMailer;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;

namespace IncidentReporter.NotificationSender.DAL.Events
{
    public partial class Notifier : PelrivoHelper
    {
        // AUDIT AND REMINDER

        public void AuditReminderNotification(string auditReminder)
        {
            // Expects a JSON array of audit reminders. Each element is handled on its own and can
            // go out on WhatsApp, email and push, depending on its three flags.
            var reminders = JsonConvert.DeserializeObject<List<AuditReminderNotificationDBO>>(auditReminder);
            foreach (var notification in reminders)
            {
                // PortalLink yields a per-organisation format string, and the audit Id fills its
                // {0} slot. The WhatsApp branch uses this link, while the email path builds its
                // own link in the same way.
                var auditLink = string.Format(PortalLink("AUDIT_VIEW_LINK", notification.OrganisationId), notification.Id);

                // WhatsApp needs both the flag and a non-blank number. A set flag with an empty
                // number skips this channel silently, and email and push are still tried.
                if (notification.WhatsAppFlag && !string.IsNullOrWhiteSpace(notification.WhatsAppNumber))
                {
                    var whatsappPayload = new
                    {
                        UserName = notification.UserName,
                        AuditName = notification.AuditName,
                        DueDate = notification.DueDateFormatted,
                        SiteName = notification.SiteName,
                        AuditUid = notification.AuditUid,
                        AuditLink = auditLink
                    };

                    // The payload is serialized to JSON before logging, so the log shows field
                    // values rather than the type name.
                    _objLogger.Info($"WhatsApp payload: {JsonConvert.SerializeObject(whatsappPayload)}");

                    _objLogger.Info("## Sending WhatsApp notification to: " + notification.CountryCode + notification.WhatsAppNumber + " ##");
                    // A ReminderTime of 0 picks the "before" template, and any other value picks
                    // the "after" template. The recipient is the country code joined to the number
                    // with every "+" removed, so "+1" and "5550100" become "15550100".
                    WhatsappHelper.SendWhatsAppMessage(
                        templateName: notification.ReminderTime == 0 ? WhatsAppEvents.telmevo_audit_reminder_before_template.ToString() : WhatsAppEvents.telmevo_audit_reminder_after_template.ToString(),
                        args: whatsappPayload,
                        mobileNumber: (notification.CountryCode + notification.WhatsAppNumber).Replace("+", "")
                    );
                }

                if (notification.EmailFlag)
                {
                    // Only this one record is serialized again, as a single JSON object, not an
                    // array. AuditReminderEmail accepts both shapes, so its loop runs once here.
                    AuditReminderEmail(JsonConvert.SerializeObject(notification));
                }

                if (notification.NotificationFlag)
                {
                    // Push errors are caught inside PushAuditReminderNotification, so a failed
                    // push does not stop the remaining reminders. The email call above has no such
                    // guard in this method.
                    PushAuditReminderNotification(notification);
                }
            }
        }

        /// <summary>
        /// Parses either a JSON array or a single JSON object of audit reminders and emails each
        /// reminder that has an address. After a successful send, it records the email as a user
        /// module notification under the "Audit Management" module.
        /// </summary>
        private void AuditReminderEmail(string auditReminder)
        {
            List<AuditReminderNotificationDBO> reminders;
            TaltetorRepo taltetorRepo = new TaltetorRepo(connectionString);
            // The module id is looked up once per call. Every record written below uses it.
            int mimeto_module_id = taltetorRepo.GetMimetoModuleIdByModuleName("Audit Management");
            // Both collections are declared outside the loop, so they keep their entries across
            // reminders within one call.
            List<int> notifyUsers = new List<int>();
            Dictionary<int, string> emailSubjectMap = new Dictionary<int, string>();

            // A leading "[" after whitespace is the only test of shape. Anything else is parsed as
            // one object and wrapped in a one-item list, so the loop below handles both forms the
            // same way.
            if (auditReminder.TrimStart().StartsWith("["))
            {
                reminders = JsonConvert.DeserializeObject<List<AuditReminderNotificationDBO>>(auditReminder);
            }
            else
            {
                var singleReminder = JsonConvert.DeserializeObject<AuditReminderNotificationDBO>(auditReminder);
                reminders = new List<AuditReminderNotificationDBO> { singleReminder };
            }

            foreach (var reminder in reminders)
            {
                var auditLink = string.Format(PortalLink("AUDIT_VIEW_LINK", reminder.OrganisationId), reminder.Id);
                // A reminder with a blank email skips both sending and recording. Its link is
                // still built but not used.
                if (!string.IsNullOrWhiteSpace(reminder.Email))
                {
                    var emailPayload = new
                    {
                        UserName = reminder.UserName,
                        AuditName = reminder.AuditName,
                        DueDate = reminder.DueDateFormatted,
                        AuditLink = auditLink
                    };

                    _objLogger.Info($"Email payload: {JsonConvert.SerializeObject(emailPayload)}");

                    _objLogger.Info("## Sending audit reminder email to: " + reminder.Email + " ##");

                    // As with WhatsApp, a ReminderTime of 0 selects the "before" template key and
                    // any other value selects the "after" key. Both are read from app settings on
                    // every reminder.
                    var emailTemplate = reminder.ReminderTime == 0
                        ? ConfigurationManager.AppSettings["AUDIT_REMINDER_BEFORE_EMAIL_TEMPLATE"]
                        : ConfigurationManager.AppSettings["AUDIT_REMINDER_AFTER_EMAIL_TEMPLATE"];
                    // The subject setting is a format string: {0} receives AuditName and {1}
                    // receives DueDateFormatted.
                    var emailSubject = string.Format(
                        reminder.ReminderTime == 0
                            ? ConfigurationManager.AppSettings["AUDIT_REMINDER_BEFORE_EMAIL_SUBJECT"]
                            : ConfigurationManager.AppSettings["AUDIT_REMINDER_AFTER_EMAIL_SUBJECT"],
                        reminder.AuditName,
                        reminder.DueDateFormatted);

                    // The sender address comes from organisationEmailFromMappings. It falls back
                    // to the type's default value when the organisation has no entry.
                    var computedEmailResponse = EmailHelper.SendEmail(emailTemplate, emailSubject, emailPayload, reminder.Email, organisationFromAddress: organisationEmailFromMappings.GetValueOrDefault(reminder.OrganisationId));

                    // Only a response that is non-null and marked sent leads to recording. If
                    // TemplateContent is blank, the user id is still added but gets no subject
                    // entry in the map.
                    if (computedEmailResponse != null && computedEmailResponse.isSent)
                    {
                        notifyUsers.Add(reminder.UserId);

                        if (!string.IsNullOrWhiteSpace(computedEmailResponse.TemplateContent))
                        {
                            emailSubjectMap[reminder.UserId] = computedEmailResponse.TemplateContent;
                        }
                    }

                    if (notifyUsers.Any())
                    {
                        // Organisation and audit ids go through Convert.ToInt32. The first
                        // collected user id and the audit link are passed with the list.
                        AddUserModuleNotificationHelper.AddUserModuleNotification(Convert.ToInt32(reminder.OrganisationId), Convert.ToInt32(reminder.AuditId), notifyUsers,
                                    emailSubjectMap, mimeto_module_id, UserModuleNotificationType.Email,
                                    notifyUsers.FirstOrDefault(), connectionString, auditLink);
                    }
                }
            }
        }

        /// <summary>
        /// Sends one audit reminder to every registered device of its UserId as a mobile push. Any
        /// exception from configuration, formatting, the repository or the AWS helper is caught and
        /// logged.
        /// </summary>
        public void PushAuditReminderNotification(AuditReminderNotificationDBO reminder)
        {
            string notificationTitle = string.Empty,
                   notificationBody = string.Empty;
            List<UserDeviceDBO> devices = null;

            try
            {
                //Setup Audit Reminder Notification Title and Body
                notificationTitle = ConfigurationManager.AppSettings["AUDIT_REMINDER_PUSH_NOTIFICATION_TEMPLATE_SUBJECT"];
                // The title setting is a format string whose {0} receives AuditUid. A missing
                // setting makes string.Format throw, and the catch below handles it.
                notificationTitle = string.Format(notificationTitle, reminder.AuditUid);

                notificationBody = ConfigurationManager.AppSettings["AUDIT_REMINDER_PUSH_NOTIFICATION_TEMPLATE_BODY"];
                // The body setting receives {0} UserName and {1} DueDateFormatted.
                notificationBody = string.Format(notificationBody, reminder.UserName, reminder.DueDateFormatted);

                _objLogger.Debug($"Fetching user devices for audit reminder.");

                //Fetch devices for the user
                UserDeviceRepo userDeviceRepo = new UserDeviceRepo(_conn);

                // The repository is queried with a one-element list that holds only this
                // reminder's user.
                devices = userDeviceRepo.GetUserDevicesByUserIds(userId: new List<int?>() { reminder.UserId });

                // A null or empty device list only writes a debug message, and nothing is sent.
                if (devices != null && devices.Count > 0)
                {
                    foreach (var device in devices)
                    {
                        _objLogger.Debug($"Sending Push Notification for AuditUid: {reminder.AuditUid}, DeviceId: {device.Id}");

                        // Each device gets its own send call with the same title and body.
                        AwsHelper.SendNotificationForAuditReminder(reminder, device, notificationBody, notificationTitle, connectionString);
                    }
                }
                else
                {
                    _objLogger.Debug($"No UserDevices found for Audit Reminder recipient UserId: {reminder.UserId}");
                }
            }
            catch(Exception ex)
            {
                // Errors are logged and not rethrown, so the caller carries on with its next
                // reminder.
                LogError(ex);
            }
        }

        // HIRA
        public void HiraReminderNotification(string hiraReminder)
        {
            // Expects a JSON array of HIRA reminders and sends each one over WhatsApp, email and
            // push, according to its flags. This mirrors the audit flow but builds its own due
            // date text and deep link.
            var reminders = JsonConvert.DeserializeObject<List<HiraReminderNotificationDBO>>(hiraReminder);
            foreach (var record in reminders)
            {
                // The due date uses a 12-hour clock with an AM/PM designator, so 14:30 becomes
                // "02:30:00 PM". A null DueDate gives an empty string.
                var formattedDueDate = record.DueDate.HasValue ? record.DueDate.Value.ToString("dd-MMM-yyyy hh:mm:ss tt") : string.Empty;

                // The HIRA link argument is a deep-link fragment, not a bare id. For example, Id
                // 42 in organisation 7 gives "42?dlType=viewHIRA&orgId=7", which then fills {0} of
                // the HIRA_VIEW_LINK format.
                var deepLinkVersion = $"{record.Id}?dlType=viewHIRA&orgId={record.OrganisationId}";
                var viewUrl = string.Format(PortalLink("HIRA_VIEW_LINK", record.OrganisationId), deepLinkVersion);
                if (record.WhatsAppFlag && !string.IsNullOrWhiteSpace(record.WhatsAppNumber))
                {
                    var whatsappPayload = new
                    {
                        UserName = record.UserName,
                        HiraTitle = record.Title,
                        DueDate = formattedDueDate,
                        SiteName = record.SiteName,
                        HiraUid = record.Uid,
                        HiraLink = viewUrl
                    };

                    // The anonymous object is interpolated directly, so the log holds its
                    // compiler-generated ToString text ("{ UserName = ..., ... }") rather than
                    // JSON.
                    _objLogger.Info($"HIRA WhatsApp payload: {whatsappPayload}");

                    _objLogger.Info("## Sending WhatsApp notification to: " + record.CountryCode + record.WhatsAppNumber + " ##");
                    // ReminderTime 0 selects the HIRA "before" template, and any other value
                    // selects the "after" template. The number is built the same way as for audit
                    // reminders.
                    WhatsappHelper.SendWhatsAppMessage(
                        templateName: record.ReminderTime == 0 ? WhatsAppEvents.telmevo_hira_reminder_before_template.ToString() : WhatsAppEvents.telmevo_hira_reminder_after_template.ToString(),
                        args: whatsappPayload,
                        mobileNumber: (record.CountryCode + record.WhatsAppNumber).Replace("+", "")
                    );
                }

                if (record.EmailFlag)
                {
                    // The record is serialized as a single object, and HiraReminderEmail wraps it
                    // in a one-item list.
                    HiraReminderEmail(JsonConvert.SerializeObject(record));
                }

                if (record.NotificationFlag)
                {
                    PushHiraReminderNotification(record);
                }
            }
        }

        /// <summary>
        /// Parses a JSON array or a single object of HIRA reminders, emails each one that has an
        /// address, and records each successful send under the "HIRA" module.
        /// </summary>
        private void HiraReminderEmail(string hiraReminder)
        {
            List<HiraReminderNotificationDBO> reminders;
            TaltetorRepo taltetorRepo = new TaltetorRepo(connectionString);
            int mimeto_module_id = taltetorRepo.GetMimetoModuleIdByModuleName("HIRA");
            List<int> notifyUsers = new List<int>();
            Dictionary<int, string> emailSubjectMap = new Dictionary<int, string>();

            // Same shape test as the audit email path: only a leading "[" is treated as an array.
            if (hiraReminder.TrimStart().StartsWith("["))
            {
                reminders = JsonConvert.DeserializeObject<List<HiraReminderNotificationDBO>>(hiraReminder);
            }
            else
            {
                var singleReminder = JsonConvert.DeserializeObject<HiraReminderNotificationDBO>(hiraReminder);
                reminders = new List<HiraReminderNotificationDBO> { singleReminder };
            }

            foreach (var reminder in reminders)
            {
                // The date text and deep link are rebuilt here because this method receives only
                // the serialized record.
                var formattedDueDate = reminder.DueDate.HasValue ? reminder.DueDate.Value.ToString("dd-MMM-yyyy hh:mm:ss tt") : string.Empty;

                var deepLinkVersion = $"{reminder.Id}?dlType=viewHIRA&orgId={reminder.OrganisationId}";
                var viewUrl = string.Format(PortalLink("HIRA_VIEW_LINK", reminder.OrganisationId), deepLinkVersion);
                if (!string.IsNullOrWhiteSpace(reminder.Email))
                {
                    // Blank optional text fields become "NA", so the template never gets an empty
                    // value for them. CreatedOn is passed as it is, without formatting.
                    var emailPayload = new
                    {
                        UserName = reminder.UserName,
                        HiraTitle = reminder.Title,
                        DueDate = formattedDueDate,
                        HiraLink = viewUrl,
                        SiteName = string.IsNullOrWhiteSpace(reminder.SiteName) ? "NA" : reminder.SiteName,
                        HiraUid = string.IsNullOrWhiteSpace(reminder.Uid) ? "NA" : reminder.Uid,
                        DepartmentName = string.IsNullOrWhiteSpace(reminder.DepartmentName) ? "NA" : reminder.DepartmentName,
                        CreatedBy = string.IsNullOrWhiteSpace(reminder.CreatedByName) ? "NA" : reminder.CreatedByName,
                        Status = string.IsNullOrWhiteSpace(reminder.StatusName) ? "NA" : reminder.StatusName,
                        CreatedOn = reminder.CreatedOn,
                        HiraType = string.IsNullOrWhiteSpace(reminder.TypeName) ? "NA" : reminder.TypeName
                    };

                    _objLogger.Info($"HIRA Email payload: {emailPayload}");

                    _objLogger.Info("## Sending HIRA reminder email to: " + reminder.Email + " ##");

                    var emailTemplate = reminder.ReminderTime == 0
                        ? ConfigurationManager.AppSettings["HIRA_REMINDER_BEFORE_EMAIL_TEMPLATE"]
                        : ConfigurationManager.AppSettings["HIRA_REMINDER_AFTER_EMAIL_TEMPLATE"];
                    // {0} receives the HIRA Title and {1} receives the formatted due date. That
                    // date is empty when DueDate is null.
                    var emailSubject = string.Format(
                        reminder.ReminderTime == 0
                            ? ConfigurationManager.AppSettings["HIRA_REMINDER_BEFORE_EMAIL_SUBJECT"]
                            : ConfigurationManager.AppSettings["HIRA_REMINDER_AFTER_EMAIL_SUBJECT"],
                        reminder.Title,
                        formattedDueDate);

                    // The sender address is chosen per organisation, as in the audit email path.
                    var computedEmailResponse = EmailHelper.SendEmail(emailTemplate, emailSubject, emailPayload, reminder.Email, organisationFromAddress: organisationEmailFromMappings.GetValueOrDefault(reminder.OrganisationId));
                    if (computedEmailResponse != null && computedEmailResponse.isSent)
                    {
                        notifyUsers.Add(reminder.UserId);

                        if (!string.IsNullOrWhiteSpace(computedEmailResponse.TemplateContent))
                        {
                            emailSubjectMap[reminder.UserId] = computedEmailResponse.TemplateContent;
                        }
                    }

                    if (notifyUsers.Any())
                    {
                        // Unlike the audit path, OrganisationId and RiskAssessmentId are passed
                        // without conversion, together with the deep-link URL.
                        AddUserModuleNotificationHelper.AddUserModuleNotification(reminder.OrganisationId, reminder.RiskAssessmentId, notifyUsers,
                                    emailSubjectMap, mimeto_module_id, UserModuleNotificationType.Email,
                                    notifyUsers.FirstOrDefault(), connectionString, viewUrl);
                    }
                }
            }
        }

        /// <summary>
        /// Sends one HIRA reminder as a mobile push to every device of its UserId. It catches and
        /// logs any exception so the caller's loop goes on.
        /// </summary>
        public void PushHiraReminderNotification(HiraReminderNotificationDBO reminder)
        {
            string notificationTitle = string.Empty,
                   notificationBody = string.Empty;
            List<UserDeviceDBO> devices = null;

            try
            {
                // The same 12-hour format as the other HIRA paths is used, so push, email and
                // WhatsApp show matching dates.
                var formattedDueDate = reminder.DueDate.HasValue ? reminder.DueDate.Value.ToString("dd-MMM-yyyy hh:mm:ss tt") : string.Empty;

                //Setup HIRA Reminder Notification Title and Body
                notificationTitle = ConfigurationManager.AppSettings["HIRA_REMINDER_PUSH_NOTIFICATION_TEMPLATE_SUBJECT"];
                // The title format receives the HIRA Uid in {0}.
                notificationTitle = string.Format(notificationTitle, reminder.Uid);

                notificationBody = ConfigurationManager.AppSettings["HIRA_REMINDER_PUSH_NOTIFICATION_TEMPLATE_BODY"];
                // The body format receives {0} UserName and {1} the formatted due date.
                notificationBody = string.Format(notificationBody, reminder.UserName, formattedDueDate);

                _objLogger.Debug($"Obtaining UserDevices details for HIRA reminder.");

                //Fetch devices for the user
                UserDeviceRepo userDeviceRepo = new UserDeviceRepo(_conn);
                devices = userDeviceRepo.GetUserDevicesByUserIds(userId: new List<int?>() { reminder.UserId });

                // With no devices, only a debug line is written.
                if (devices != null && devices.Count > 0)
                {
                    foreach (var device in devices)
                    {
                        _objLogger.Debug($"Sending Push Notification for HIRA UID: {reminder.Uid} and DeviceId: {device.Id}");

                        // Each device gets one send call with the shared title and body.
                        AwsHelper.SendNotificationForHiraReminder(reminder, device, notificationBody, notificationTitle, connectionString);
                    }
                }
                else
                {
                    _objLogger.Debug($"No UserDevices found for HIRA Reminder recipient UserId: {reminder.UserId}");
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown.
                LogError(ex);
            }
        }
        /// <summary>
        /// Tells the approvers of a MOC that its status changed. Each active approver gets an email
        /// and a WhatsApp message, and then every targeted device of each approver gets a push. The
        /// approver ids arrive as a JSON array of nullable ints, and mocId arrives as a numeric
        /// string.
        /// </summary>
        public void SendNotificationToApproversForMocStatusChange(string eventName, string approverIdsJson, string mocId,
            string newStatus, string changedByName, string organisationName, string siteName, string createdByUserName, string mocUid, long orgId)
        {
            _objLogger.Info("Executing email and WhatsApp notifications to MOC approvers");
            // A JSON null gives an empty list, so no user receives anything.
            var negotiationsApproversIds = JsonConvert.DeserializeObject<List<int?>>(approverIdsJson) ?? new List<int?>();
            TaltetorRepo taltetorRepo = new TaltetorRepo(connectionString);
            int mimeto_module_id = taltetorRepo.GetMimetoModuleIdByModuleName("MOC");
            // Convert.ToInt32 throws a FormatException if mocId is not numeric, before any message
            // is sent.
            var MocId = Convert.ToInt32(mocId);
            UsersRepo userRepo = new UsersRepo(connectionString);
            // The id list is replaced by the result of the organisation filter. The user lookup
            // and the push loop both work from this filtered list.
            negotiationsApproversIds = GetActiveUserIdsForOrganisation(negotiationsApproversIds, (int)orgId);
            List<UserDBO> notified_users = userRepo.GetUserDetailsByIds(negotiationsApproversIds);
            OrganisationRepo oorg = new OrganisationRepo(_conn);
            // The asynchronous lookup is awaited by blocking. A null organisation makes the footer
            // lookup below get a null settings value.
            OrganisationDBO orgg = oorg.GetOrgById((int)orgId).GetAwaiter().GetResult();
            string emailFooter = GetValueFromAdditionalSettings(orgg?.AdditionalSettings, "emailFooter");
            // The MOC link format receives the organisation id in {0} and the MOC id in {1}.
            var link = string.Format(PortalLink("MOC_VIEW_LINK", orgId), orgId, mocId);
            foreach (var user in notified_users)
            {
                // The display name uses DisplayName, then the trimmed first and last name, then
                // "User". With FirstName "Ana" and a blank LastName, "Ana " is trimmed to "Ana".
                string displayName = "User";
                if (!string.IsNullOrWhiteSpace(user.DisplayName))
                {
                    displayName = user.DisplayName;
                }
                else if (!string.IsNullOrWhiteSpace(user.FirstName) || !string.IsNullOrWhiteSpace(user.LastName))
                {
                    displayName = (user.FirstName + " " + user.LastName).Trim();
                }

                // Email and WhatsApp go out one after the other for each user, with no guard. An
                // exception for one user stops the remaining users and the push stage.
                SendEmailNotification(user.Email, displayName, mocUid, siteName, organisationName, newStatus, changedByName, createdByUserName, link, emailFooter, (int)user.Id, Convert.ToInt32(orgId), MocId, mimeto_module_id);
                SendWhatsAppNotification(user, displayName, mocUid, newStatus, siteName, organisationName, createdByUserName, changedByName, link, emailFooter);
            }
            // One notification object and one set of push properties are built once and shared by
            // every device send below.
            NotificationDBO notification = new NotificationDBO();
            // The title setting is passed unformatted as TitleOverride. Only the body is
            // formatted.
            string templateTitle = ConfigurationManager.AppSettings["MOC_STATUS_CHANGE_PUSH_NOTIFICATION_TEMPLATE_SUBJECT"];
            string templateBody = ConfigurationManager.AppSettings["MOC_STATUS_CHANGE_PUSH_NOTIFICATION_TEMPLATE_BODY"];
            UserDeviceRepo userDeviceRepo = new UserDeviceRepo(connectionString);
            PelrivoHelper.LogInfo($"# Preparing notification body #", null, "SendNotificationToApproversForMocStatusChange");
            // The body format receives {0} mocUid and {1} the new status.
            templateBody = String.Format(templateBody, mocUid, newStatus);
            notification.Description = templateBody;
            notification.LinkUrl = link;
            var pushNotificationProps = new PushNotificationProperties()
            {
                NotificationType = NotificationType.MOC_NOTIFICATION,
                OrganisationId = Convert.ToInt32(orgId),
                MocId = MocId,
                SiteName = siteName,
                TitleOverride = templateTitle
            };
            // Push targets come from the filtered id list, not from the fetched user details, so
            // an id with no user record can still get a push.
            foreach (var id in negotiationsApproversIds)
            {
                // .Value throws InvalidOperationException if a null id is still in the list.
                var receiverId = id.Value;
                // Device targeting depends on eventName as well as the organisation and receiver.
                // Its result is enumerated directly.
                var userDevices = GetTargetedUserDevices(eventName, (int)orgId, receiverId);

                foreach (var device in userDevices)
                {
                    PelrivoHelper.LogInfo($"# Checking for device existence #", null, "SendNotificationToApproversForMocStatusChange");
                    // A null entry in the device list is logged and skipped.
                    if (device != null)
                    {
                        PelrivoHelper.LogInfo($"# User device exists #", null, "SendNotificationToApproversForMocStatusChange");
                        _objLogger.Debug("Sending MOC Status Update Notification for MOC Id:" + mocId);


                        // The boolean result only decides which log line is written. There is no
                        // retry.
                        if (!AwsHelper.SendAppNotification(device, notification, organisationName, connectionString, pushNotificationProps))
                        {
                            PelrivoHelper.LogInfo($"# Push notification did not send #", null, "SendNotificationToApproversForMocStatusChange");
                        }
                        else
                        {
                            PelrivoHelper.LogInfo($"# Push notification sent #", null, "SendNotificationToApproversForMocStatusChange");
                        }
                    }
                    else
                    {
                        PelrivoHelper.LogInfo($"# No device exists #", null, "SendNotificationToApproversForMocStatusChange");
                    }
                }
            }
        }
        /// <summary>
        /// Emails one MOC approver about a status change. On a successful send, it records that
        /// email as a user module notification for this user alone.
        /// </summary>
        private void SendEmailNotification(string toEmail, string displayName, string mocUid, string siteName, string organisationName,
            string status, string changedByName, string createdByName, string link, string emailFooter, int userId, int orgId, int mocId, int mimetoModuleId)
        {
            // The map is local, so it holds at most this one user's subject.
            var emailAndSubject = new Dictionary<int, string>();
            var emailModel = new
            {
                DisplayName = displayName,
                MocUid = mocUid,
                SiteName = siteName,
                OrganisationName = organisationName,
                Status = status,
                ChangedByName = changedByName,
                CreatedByName = createdByName,
                Link = link,
                EmailFooter = emailFooter
            };
            _objLogger.Info("Sending MOC status change email to: " + toEmail);
            var emailTemplate = ConfigurationManager.AppSettings["MOC_STATUS_CHANGE_EMAIL_TEMPLATE"];
            // The subject setting is used as it is, with no format arguments.
            var emailSubject = ConfigurationManager.AppSettings["MOC_STATUS_CHANGE_EMAIL_SUBJECT"];
            // The sender address is looked up per organisation.
            var computedEmailResponse = EmailHelper.SendEmail(emailTemplate, emailSubject, emailModel, toEmail, organisationFromAddress: organisationEmailFromMappings.GetValueOrDefault(orgId));
            // Recording happens only for a non-null response marked sent. A blank TemplateContent
            // still records, but with an empty subject map.
            if (computedEmailResponse != null && computedEmailResponse.isSent)
            {
                if (!string.IsNullOrWhiteSpace(computedEmailResponse.TemplateContent))
                {
                    emailAndSubject[userId] = computedEmailResponse.TemplateContent;
                }
                // The recipient is both the only notified user and the argument that follows the
                // notification type.
                AddUserModuleNotificationHelper.AddUserModuleNotification(
                    orgId,
                    mocId,
                    new List<int> { userId },
                    emailAndSubject,
                    mimetoModuleId,
                    UserModuleNotificationType.Email,
                    userId,
                    connectionString,
                    link
                );
            }
        }
        /// <summary>
        /// Sends the MOC status-change WhatsApp message to one user, using the same field set as
        /// the email, footer included.
        /// </summary>
        private void SendWhatsAppNotification(UserDBO user, string displayName, string mocUid, string status, string siteName, string organisationName, string createdByName, string changedByName, string link, string emailFooter)
        {
            // WhatsAppNumber is preferred. When it is blank, MobileNumber is used instead, and
            // either one is prefixed with CountryCode and has every "+" removed. No check is made
            // that the fallback number is present.
            var toNumber = !string.IsNullOrWhiteSpace(user.WhatsAppNumber)
                ? (user.CountryCode + user.WhatsAppNumber).Replace("+", "")
                : (user.CountryCode + user.MobileNumber).Replace("+", "");
            var whatsappModel = new
            {
                DisplayName = displayName,
                MocUid = mocUid,
                Status = status,
                SiteName = siteName,
                OrganisationName = organisationName,
                CreatedByName = createdByName,
                ChangedByName = changedByName,
                Link = link,
                EmailFooter = emailFooter
            };
            _objLogger.Info("Sending MOC status change WhatsApp message to: " + toNumber);
            // The status-change template name comes from a fixed WhatsAppEvents member.
            WhatsappHelper.SendWhatsAppMessage(
                templateName: WhatsAppEvents.telmevo_moc_update_template_v6.ToString(),
                args: whatsappModel,
                mobileNumber: toNumber
            );
        }
        /// <summary>
        /// Tells the approvers that a MOC was created, with the same three-stage flow as the
        /// status-change method but without status fields. Approver ids come in as a JSON array,
        /// and null JSON gives an empty list.
        /// </summary>
        public void SendNotificationForMocCreationNew(string eventName, string approverIdsJson, string mocId,
            string organisationName, string siteName, string createdByUserName, string mocUid, long orgId)
        {
            _objLogger.Info("Executing email and WhatsApp notifications to MOC approvers");
            var negotiationsApproversIds = JsonConvert.DeserializeObject<List<int?>>(approverIdsJson) ?? new List<int?>();
            TaltetorRepo taltetorRepo = new TaltetorRepo(connectionString);
            int mimeto_module_id = taltetorRepo.GetMimetoModuleIdByModuleName("MOC");
            // A non-numeric mocId throws here, before any lookup that sends messages.
            int MocId = Convert.ToInt32(mocId);
            OrganisationRepo oorg = new OrganisationRepo(_conn);
            // The organisation is fetched by blocking on the task, and its additional settings
            // supply the email footer.
            OrganisationDBO orgg = oorg.GetOrgById((int)orgId).GetAwaiter().GetResult();
            string emailFooter = GetValueFromAdditionalSettings(orgg?.AdditionalSettings, "emailFooter");
            UsersRepo userRepo = new UsersRepo(connectionString);
            // The filtered ids drive both the user lookup and the push loop below.
            negotiationsApproversIds = GetActiveUserIdsForOrganisation(negotiationsApproversIds, (int)orgId);
            List<UserDBO> notified_users = userRepo.GetUserDetailsByIds(negotiationsApproversIds);
            var link = string.Format(PortalLink("MOC_VIEW_LINK", orgId), orgId, mocId);
            foreach (var user in notified_users)
            {
                // The same display-name fallback applies: DisplayName, then the trimmed first and
                // last name, then "User".
                string displayName = "User";
                if (!string.IsNullOrWhiteSpace(user.DisplayName))
                {
                    displayName = user.DisplayName;
                }
                else if (!string.IsNullOrWhiteSpace(user.FirstName) || !string.IsNullOrWhiteSpace(user.LastName))
                {
                    displayName = (user.FirstName + " " + user.LastName).Trim();
                }
                // Each user gets email first, then WhatsApp. An exception in either one ends the
                // whole method.
                SendMocEmailNotification(user.Email, displayName, mocUid, siteName, organisationName, createdByUserName, link, emailFooter, (int)user.Id, Convert.ToInt32(orgId), MocId, mimeto_module_id);
                SendMocWhatsAppNotification(user, displayName, mocUid, siteName, organisationName, createdByUserName, link, emailFooter);
            }
            NotificationDBO notification = new NotificationDBO();
            // The title setting becomes TitleOverride without formatting.
            string templateTitle = ConfigurationManager.AppSettings["MOC_CREATE_PUSH_NOTIFICATION_TEMPLATE_SUBJECT"];
            string templateBody = ConfigurationManager.AppSettings["MOC_CREATE_PUSH_NOTIFICATION_TEMPLATE_BODY"];
            UserDeviceRepo userDeviceRepo = new UserDeviceRepo(connectionString);
            PelrivoHelper.LogInfo($"# Preparing notification body #", null, "SendNotificationForMocCreationNew");
            // The creation body format takes only {0}, the mocUid.
            templateBody = String.Format(templateBody, mocUid);
            notification.Description = templateBody;
            notification.LinkUrl = link;
            var pushNotificationProps = new PushNotificationProperties()
            {
                NotificationType = NotificationType.MOC_NOTIFICATION,
                OrganisationId = Convert.ToInt32(orgId),
                MocId = MocId,
                SiteName = siteName,
                TitleOverride = templateTitle
            };

            // Each id's targeted devices receive the same shared notification. A null id throws at
            // .Value.
            foreach (var id in negotiationsApproversIds)
            {
                var receiverId = id.Value;
                var userDevices = GetTargetedUserDevices(eventName, (int)orgId, receiverId);

                foreach (var device in userDevices)
                {
                    PelrivoHelper.LogInfo($"# Checking for device existence #", null, "SendNotificationForMocCreationNew");
                    // Null device entries are logged and skipped.
                    if (device != null)
                    {
                        PelrivoHelper.LogInfo($"# User device exists #", null, "SendNotificationForMocCreationNew");
                        _objLogger.Debug("Sending MOC Creation Notification for MOC Id:" + mocId);


                        // A failed send is only logged.
                        if (!AwsHelper.SendAppNotification(device, notification, organisationName, connectionString, pushNotificationProps))
                        {
                            PelrivoHelper.LogInfo($"# Push notification did not send #", null, "SendNotificationForMocCreationNew");
                        }
                        else
                        {
                            PelrivoHelper.LogInfo($"# Push notification sent #", null, "SendNotificationForMocCreationNew");
                        }
                    }
                    else
                    {
                        PelrivoHelper.LogInfo($"# No device exists #", null, "SendNotificationForMocCreationNew");
                    }
                }
            }

        }
        /// <summary>
        /// Emails one approver about a new MOC, and on a successful send records it for that user
        /// under the given module id.
        /// </summary>
        private void SendMocEmailNotification(string toEmail, string displayName, string mocUid, string siteName, string organisationName,
            string createdByName, string link, string emailFooter, int userId, int orgId, int mocId, int mimetoModuleId)
        {
            var emailAndSubject = new Dictionary<int, string>();
            var emailModel = new
            {
                DisplayName = displayName,
                MocUid = mocUid,
                SiteName = siteName,
                OrganisationName = organisationName,
                CreatedByName = createdByName,
                Link = link,
                EmailFooter = emailFooter
            };
            _objLogger.Info("Sending MOC creation email to: " + toEmail);
            var emailTemplate = ConfigurationManager.AppSettings["MOC_CREATE_EMAIL_TEMPLATE"];
            // The creation subject comes straight from configuration, with no placeholders filled.
            var emailSubject = ConfigurationManager.AppSettings["MOC_CREATE_EMAIL_SUBJECT"];
            var computedEmailResponse = EmailHelper.SendEmail(emailTemplate, emailSubject, emailModel, toEmail, organisationFromAddress: organisationEmailFromMappings.GetValueOrDefault(orgId));
            // A non-null response marked sent is needed before recording. The subject map stays
            // empty when TemplateContent is blank.
            if (computedEmailResponse != null && computedEmailResponse.isSent)
            {
                if (!string.IsNullOrWhiteSpace(computedEmailResponse.TemplateContent))
                {
                    emailAndSubject[userId] = computedEmailResponse.TemplateContent;
                }
                // The call records a single-user notification, passing this user's id both in the
                // list and on its own.
                AddUserModuleNotificationHelper.AddUserModuleNotification(
                    orgId,
                    mocId,
                    new List<int> { userId },
                    emailAndSubject,
                    mimetoModuleId,
                    UserModuleNotificationType.Email,
                    userId,
                    connectionString,
                    link
                );
            }
        }
        /// <summary>
        /// Sends the MOC creation WhatsApp message to one user. It uses a smaller model than the
        /// status-change message, with no Status or ChangedByName.
        /// </summary>
        private void SendMocWhatsAppNotification(UserDBO user, string displayName, string mocUid, string siteName, string organisationName,
    string createdByName, string link, string emailFooter)
        {
            // The number is WhatsAppNumber if it is non-blank, otherwise MobileNumber, prefixed
            // with CountryCode and with "+" removed.
            var toNumber = !string.IsNullOrWhiteSpace(user.WhatsAppNumber)
                ? (user.CountryCode + user.WhatsAppNumber).Replace("+", "")
                : (user.CountryCode + user.MobileNumber).Replace("+", "");
            var whatsappModel = new
            {
                DisplayName = displayName,
                MocUid = mocUid,
                SiteName = siteName,
                OrganisationName = organisationName,
                CreatedByName = createdByName,
                Link = link,
                EmailFooter = emailFooter
            };
            _objLogger.Info("Sending MOC creation WhatsApp message to: " + toNumber);
            // The creation alert uses its own WhatsAppEvents template, separate from the
            // status-change template.
            WhatsappHelper.SendWhatsAppMessage(
                templateName: WhatsAppEvents.telmevo_moc_creation_alert_v4.ToString(),
                args: whatsappModel,
                mobileNumber: toNumber
            );
        }
    }
}

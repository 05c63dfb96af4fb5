/*
 * Sends audit notifications by email, WhatsApp and push, and relays batched summary and reminder
 * emails that arrive already built. For an audit, SendAuditNotificationInternalAsync parses the
 * JSON list of auditor ids and loads the audit with its leads and auditees. It then resolves
 * recipients, shifts the audit dates into the organisation's time zone and optionally builds
 * attachments through a delegate supplied by the caller, before handing everything to
 * DispatchNotificationsAsync. That method emails and WhatsApps each resolved recipient, records
 * the sent emails as user module notifications, then pushes only to devices of the payload
 * auditors. SendHIRAApprovedInformToCreatorNotification runs the same channels synchronously for a
 * single HIRA creator.
 */
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.NotificationSender.Helpers;
using IncidentReporter.NotificationSender.Models;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using NsqSharp;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.NotificationSender.DAL.Events
{
    /// <summary>
    /// Notifier class, contains all events.
    /// </summary>
    public partial class Notifier : PelrivoHelper
    {
        /// <summary>
        /// Shared pipeline for the audit events: the string arguments come from a message payload,
        /// and the key arguments select configuration entries and templates, so each event reuses
        /// the same steps. attachmentBuilder receives (orgId, auditId) and may be null, in which
        /// case emails go out without attachments.
        /// </summary>
        private async Task SendAuditNotificationInternalAsync(string eventName, string auditorsUserIdsString, string auditIdString, string orgIdString,
            string emailTemplateKey, string emailSubjectKey, string whatsappTemplateName, string push_notification_subject_key, string push_notification_body_key,
            Func<int, int, Task<List<KeyValuePair<string, byte[]>>>> attachmentBuilder)
        {
            // auditorsUserIdsString is a JSON array such as "[4,null,9]"; null entries survive as
            // nulls and are skipped later in the push loop. Convert.ToInt32 below throws on
            // non-numeric ids, which ends the event before anything is sent.
            List<int?> auditorsUserIds = JsonConvert.DeserializeObject<List<int?>>(auditorsUserIdsString);
            int orgId = Convert.ToInt32(orgIdString);
            int auditId = Convert.ToInt32(auditIdString);

            AuditRepo auditRepo = new AuditRepo(_conn);
            var audit = await auditRepo.GetAuditByIdAsync(auditId);
            // Null results from the lead and auditee lookups become empty lists, so later code can
            // count and iterate them safely.
            audit.AuditLeads = await auditRepo.GetAuditLeadUserIdsByAuditIdAsync(auditId).ConfigureAwait(false) ?? new List<int>();
            audit.Auditees = await auditRepo.GetAuditeesUserIdsByAuditIdAsync(auditId).ConfigureAwait(false) ?? new List<int>();

            // Recipients are resolved before the time zone step. PrepareOrganisationContextAsync
            // rewrites the audit's dates in place, and every later formatting of StartDate relies
            // on that conversion having run.
            var users = await ResolveRecipientsAsync(audit, auditorsUserIds, orgId).ConfigureAwait(false);

            var organisation = await PrepareOrganisationContextAsync(orgId, audit).ConfigureAwait(false);

            // Null means no attachment; the value is passed unchanged to EmailHelper.SendEmail.
            List<KeyValuePair<string, byte[]>> reportAttachments = null;
            if (attachmentBuilder != null)
            {
                reportAttachments = await attachmentBuilder(orgId, auditId).ConfigureAwait(false);
            }

            await DispatchNotificationsAsync(
                eventName,
                auditorsUserIds,
                users,
                audit,
                organisation,
                orgId,
                auditId,
                emailTemplateKey,
                emailSubjectKey,
                whatsappTemplateName,
                push_notification_subject_key,
                push_notification_body_key,
                reportAttachments).ConfigureAwait(false);
        }

        /// <summary>
        /// Builds the email and WhatsApp audience as the union of audit leads, auditees and payload
        /// auditors. Example: leads [3,5], auditees [5] and auditors [7] give [3,5,5,7], which
        /// Distinct reduces to [3,5,7] before the organisation filter and the user detail lookup.
        /// </summary>
        private async Task<List<UserDBO>> ResolveRecipientsAsync(AuditDBO audit, List<int?> auditorsUserIds, int orgId)
        {
            List<int?> recipients = new List<int?>();

            if (audit.AuditLeads != null && audit.AuditLeads.Count > 0)
            {
                recipients.AddRange(audit.AuditLeads.Select(x => (int?)x));
            }

            if (audit.Auditees != null && audit.Auditees.Count > 0)
            {
                recipients.AddRange(audit.Auditees.Select(x => (int?)x));
            }

            if (auditorsUserIds != null && auditorsUserIds.Count > 0)
            {
                recipients.AddRange(auditorsUserIds);
            }

            // Distinct keeps first occurrences, so a user who is both a lead and an auditee is
            // looked up and emailed once.
            recipients = recipients.Distinct().ToList();
            // Only the ids that GetActiveUserIdsForOrganisation returns for orgId reach the user
            // detail lookup.
            recipients = GetActiveUserIdsForOrganisation(recipients, orgId);

            UsersRepo usersRepo = new UsersRepo(_conn);
            return usersRepo.GetUserDetailsByIds(recipients);
        }

        /// <summary>
        /// Loads the organisation and, as a side effect, converts the audit's StartDate, EndDate
        /// and CreatedOn into the organisation's time zone. The returned organisation supplies the
        /// email footer and the organisation name for push notifications.
        /// </summary>
        private async Task<OrganisationDBO> PrepareOrganisationContextAsync(int orgId, AuditDBO audit)
        {
            var organisationRepo = new OrganisationRepo(_conn);
            var organisation = await organisationRepo.GetOrgById(orgId).ConfigureAwait(false);


            var timeZone = organisationRepo.GetTimeZoneByOrgId(orgId);
            audit.StartDate = TimeConverter.LocalTime(audit.StartDate, timeZone);
            audit.EndDate = TimeConverter.LocalTime(audit.EndDate, timeZone);
            audit.CreatedOn = TimeConverter.LocalTime(audit.CreatedOn, timeZone);

            return organisation;
        }

        /// <summary>
        /// Sends the notifications for one audit. Email and WhatsApp go to each user in users,
        /// while push goes only to the ids in auditorsUserIds, so leads and auditees who are not in
        /// that list receive no push.
        /// </summary>
        private async Task DispatchNotificationsAsync(
            string eventName,
            List<int?> auditorsUserIds,
            List<UserDBO> users,
            AuditDBO audit,
            OrganisationDBO organisation,
            int orgId,
            int auditId,
            string emailTemplateKey,
            string emailSubjectKey,
            string whatsappTemplateName,
            string push_notification_subject_key,
            string push_notification_body_key,
            List<KeyValuePair<string, byte[]>> reportAttachments)
        {
            Dictionary<int, string> userTemplateContent = new Dictionary<int, string>();
            List<int> emailUserIds = new List<int>();
            // PortalLink returns a format string whose {0} takes the audit id. Example: template
            // "X/{0}" with auditId 42 gives "X/42", and for an audit with OrganisationId 7 and Id
            // 42 the full link is "X/42/7/42". The short link is stored with the module
            // notification; the full one goes into email, WhatsApp and push.
            var auditViewLink = string.Format(PortalLink("AUDIT_VIEW_LINK", orgId), auditId);
            string fullAuditViewLink = $"{auditViewLink}/{audit.OrganisationId}/{audit.Id}";
            // organisation may be null here; the null-conditional passes null settings to the
            // footer lookup instead of throwing.
            var emailFooter = GetValueFromAdditionalSettings(organisation?.AdditionalSettings, "emailFooter");

            AuditRepo auditRepo = new AuditRepo(_conn);

            // Fetch Audit Checks
            AuditCheckDBO auditChecks = await auditRepo.GetAuditChecks(auditId);

            // Checks JSON is parsed here only to detect malformed content; a parse error is logged
            // and the notification still proceeds.
            if (!string.IsNullOrWhiteSpace(auditChecks.Checks))
            {
                try
                {
                    JToken.Parse(auditChecks.Checks);
                }
                catch (Exception ex)
                {
                    _exceptionLogger.Error(ex);
                }
            }

            // The overall score is computed once and shared by every recipient's email.
            string overAllAuditScore = FetchOverAllAuditScore(auditChecks);

            string auditorNames = await auditRepo.GetInternalAuditorNamesByAuditIdAsync(auditId, null);
            var auditLeadsList = await auditRepo.GetAllAuditLeadsNames(auditId);
            var auditeesList = await auditRepo.GetAllAuditeesNames(auditId);

            // Lead and auditee names are joined as "A, B"; a null or empty list becomes an empty
            // string for these two placeholders.
            string auditLeads = auditLeadsList != null && auditLeadsList.Any()
                ? string.Join(", ", auditLeadsList)
                : string.Empty;


            string auditees = auditeesList != null && auditeesList.Any()
                ? string.Join(", ", auditeesList)
                : string.Empty;
            string siteName = auditRepo.GetSiteName(orgId, audit.SiteId);

            var organisationRepo = new OrganisationRepo(_conn);

            // The subject is resolved once per event from the organisation's preferences, the
            // subject key and the site name, so all recipients share one subject.
            string emailSubject = GetEmailSubjectByKey(await organisationRepo.GetOrganisationPreferences(orgId), emailSubjectKey, siteName);

            foreach (var user in users)
            {
                // Built per user because only UserName varies between recipients. The dates are
                // formatted from the already converted local StartDate, as day, abbreviated month
                // and four-digit year, and as 12-hour time with AM/PM.
                object emailTemplateBodyParams = new
                {
                    AuditId = audit.Uid,
                    AuditName = audit.Name,
                    AuditDateAndTime = audit.StartDate.ToString("dd-MMM-yyyy"),
                    AuditStarts = audit.StartDate.ToString("hh:mm:ss tt"),
                    AuditViewLink = $"<a href=\"{fullAuditViewLink}\">Click to open</a>",
                    EmailFooter = emailFooter,
                    UserName = user.DisplayName,
                    AuditLeads = auditLeads,
                    Auditors = auditorNames,
                    Auditees = auditees,
                    OverAllAuditScore = overAllAuditScore,
                    SiteName = siteName
                };

                // An empty string fills the argument after the recipient address. The sender
                // mapping for orgId falls back to the default value when the organisation has no
                // entry.
                var response = EmailHelper.SendEmail(
                    emailTemplateKey,
                    emailSubject,
                    emailTemplateBodyParams,
                    user.Email,
                    "",
                    reportAttachments,
                    null,
                    null,
                    organisationEmailFromMappings.GetValueOrDefault(orgId));

                // Only confirmed sends are recorded: a null response or isSent false leaves the
                // user out of the module notification record. Template content is kept only when
                // it is not blank.
                if (response != null && response.isSent)
                {
                    emailUserIds.Add(user.Id.Value);

                    if (!string.IsNullOrWhiteSpace(response.TemplateContent))
                    {
                        userTemplateContent[user.Id.Value] = response.TemplateContent;
                    }
                }

                // WhatsApp is attempted for every user whatever the email outcome.
                SendWhatsApp(user, audit, whatsappTemplateName, fullAuditViewLink, emailFooter);
            }

            // The module notification record is written once for all successful email recipients
            // and skipped entirely when none succeeded. The first recorded id is also passed in
            // the single-user argument.
            if (emailUserIds.Any())
            {
                var taltetorRepo = new TaltetorRepo(connectionString);
                int mimetoModuleId = taltetorRepo.GetMimetoModuleIdByModuleName("Audit Management");
                AddUserModuleNotificationHelper.AddUserModuleNotification(orgId, auditId, emailUserIds, userTemplateContent, mimetoModuleId,
                    UserModuleNotificationType.Email, emailUserIds.FirstOrDefault(), connectionString, auditViewLink);
            }

            // One notification object is shared by every device push below; only its Description
            // and LinkUrl are set.
            NotificationDBO notification = new NotificationDBO();
            string push_notification_subject = ConfigurationManager.AppSettings[push_notification_subject_key];
            string push_notification_body = ConfigurationManager.AppSettings[push_notification_body_key];

            UserDeviceRepo userDeviceRepo = new UserDeviceRepo(_conn);

            LogInfo($"# Preparing notification body #", null, "DispatchNotificationsAsync");

            // The push body from configuration is a format string whose {0} receives the audit
            // name.
            push_notification_body = string.Format(push_notification_body, audit.Name);


            notification.Description = push_notification_body;
            notification.LinkUrl = fullAuditViewLink;

            var pushNotificationProperties = new PushNotificationProperties
            {
                NotificationType = NotificationType.AUDIT_NOTIFICATION,
                OrganisationId = orgId,
                AuditId = (long)auditId,
                TitleOverride = push_notification_subject
            };

            // A null auditorsUserIds list sends no pushes instead of throwing.
            foreach (int? userId in auditorsUserIds ?? new List<int?>())
            {
                // A null entry in the payload list is skipped, and the remaining pushes are sent.
                if (!userId.HasValue)
                {
                    continue;
                }
                int auditorUserId = userId.Value;
                // Each device of the auditor gets its own push. A failed push is only logged, and
                // the loop continues with the next device.
                foreach (var userDevice in GetTargetedUserDevices(eventName, orgId, auditorUserId))
                {
                    #region Send Push Notification

                    LogInfo($"# Checking for device existence #", null, "DispatchNotificationsAsync");
                    if (userDevice != null)
                    {
                        LogInfo($"# User device exists #", null, "DispatchNotificationsAsync");
                        _objLogger.Debug("Sending Audit Notification for Audit Id:" + auditId);

                        var snsSend = AwsHelper.SendAppNotification(userDevice, notification, organisation?.OrganisationName, connectionString, pushNotificationProperties);

                        if (!snsSend)
                        {
                            LogInfo($"# Push notification did not send #", null, "DispatchNotificationsAsync");
                        }
                        else
                        {
                            LogInfo($"# Push notification sent #", null, "DispatchNotificationsAsync");
                        }
                    }
                    else
                    {
                        LogInfo($"# No device exists #", null, "DispatchNotificationsAsync");
                    }
                    #endregion
                }
            }
        }

        /// <summary>
        /// Sends one templated WhatsApp message to a user. The number is the country code plus the
        /// WhatsApp number when one is set, otherwise plus the mobile number, with every '+'
        /// removed; for example "+1" and "5550100" give "15550100". When both parts are null or
        /// blank the result is empty and nothing is sent.
        /// </summary>
        private void SendWhatsApp(UserDBO user, AuditDBO audit, string whatsappTemplateName, string fullAuditViewLink, string emailFooter)
        {
            var mobileNumber = !string.IsNullOrWhiteSpace(user.WhatsAppNumber)
                ? (user.CountryCode + user.WhatsAppNumber).Replace("+", "")
                : (user.CountryCode + user.MobileNumber).Replace("+", "");

            if (string.IsNullOrWhiteSpace(mobileNumber))
            {
                return;
            }

            WhatsappBodyDBO whatsappBody = new WhatsappBodyDBO
            {
                MobileNumber = mobileNumber,
                TemplateName = whatsappTemplateName
            };

            // The list is positional, so its order must follow the WhatsApp template's
            // placeholders: uid, name, start date and time, link, footer.
            List<string> textParameters = new List<string>
            {
                audit.Uid,
                audit.Name,
                audit.StartDate.ToString("dd-MMM-yyyy hh:mm:ss tt"),
                fullAuditViewLink,
                emailFooter
            };

            whatsappBody.components.Add(whatsappBody.GetBodyComponentWithTextParams(textParameters));
            WhatsappHelper.SendWhatsAppWithCustomBody(whatsappBody);
        }

        /// <summary>
        /// Has the attachmentBuilder shape: given (orgId, auditId), it exports the audit and its
        /// checks to an Excel workbook and returns that workbook as a single named attachment.
        /// </summary>
        private async Task<List<KeyValuePair<string, byte[]>>> BuildSubmitAuditAttachmentAsync(int orgId, int auditId)
        {
            AuditRepo auditRepo = new AuditRepo(_conn);

            AuditDTO auditExportDto = await auditRepo.GetAuditById(orgId, auditId).ConfigureAwait(false);
            var auditChecks = await auditRepo.GetAuditChecksByAuditIdAsync(auditId).ConfigureAwait(false);
            // Missing or blank checks give null instead of a parse, so the export still runs
            // without rating points. Malformed JSON here throws, unlike the logged parse in
            // DispatchNotificationsAsync.
            JToken ratingPointTOTs = !string.IsNullOrWhiteSpace(auditChecks?.Checks) ? JToken.Parse(auditChecks.Checks) : null;

            byte[] fileContents = ExportAuditExcelHelper.ExportAuditExcelWithoutRating(auditExportDto, ratingPointTOTs, enableAuditNumberInsteadOfName: false);
            // Slashes in the uid would read as path separators in the file name, so they become
            // underscores: uid "AU/12" yields "Audit_AU_12.xlsx".
            string auditUid = auditExportDto.Uid.Replace("/", "_");
            string fileName = "Audit_" + auditUid + ".xlsx";

            return new List<KeyValuePair<string, byte[]>>
            {
                new KeyValuePair<string, byte[]>(fileName, fileContents)
            };
        }

        /// <summary>
        /// The body is a JSON array of prebuilt summaries; an empty array or a JSON null sends
        /// nothing. Each item becomes one email, with its recipients joined by ';' and its CC list
        /// attached.
        /// </summary>
        public async Task SendWeeklySummaryNotificationAsync(string notificationsBody)
        {
            List<WeeklyReportNotification> weeklyReportNotification = JsonConvert.DeserializeObject<List<WeeklyReportNotification>>(notificationsBody);

            if (weeklyReportNotification == null || !weeklyReportNotification.Any())
            {
                return;
            }

            foreach (var notification in weeklyReportNotification)
            {
                // The subject format takes the site name, or the organisation name when the site
                // is null, then the week start and end as {1} and {2}.
                var subject = string.Format(ConfigurationManager.AppSettings["WEEKLY_SUMMARY_SUBJECT"], notification.SiteName ?? notification.OrganisationName, notification.WeekStartDate, notification.WeekEndDate);
                await EmailHelper.SendEmailViaAlratecXAsync(string.Join(";", notification.UserEmail ?? Enumerable.Empty<string>()), subject, notification.EmailBody, organisationEmailFromMappings.GetValueOrDefault(notification.OrganisationId), notification.CcEmail);
            }
        }

        /// <summary>
        /// Unlike the weekly summary, each address gets its own email. The configured subject is
        /// read once per item but does not vary between items.
        /// </summary>
        public async Task SendWeeklyReportNotificationAsync(string notificationsBody)
        {
            List<WeeklyReportEmailNotification> weeklyReportEmailNotification = JsonConvert.DeserializeObject<List<WeeklyReportEmailNotification>>(notificationsBody);

            if (weeklyReportEmailNotification == null || !weeklyReportEmailNotification.Any())
            {
                return;
            }

            foreach (var notification in weeklyReportEmailNotification)
            {
                var subject = ConfigurationManager.AppSettings["WEEKLY_REPORT_REMINDER_SUBJECT"];

                foreach (var email in notification.UserEmail)
                {
                    await EmailHelper.SendEmailViaAlratecXAsync(email, subject, notification.EmailBody, organisationEmailFromMappings.GetValueOrDefault(notification.OrganisationId), null);
                }
            }
        }

        /// <summary>
        /// Reuses the weekly email item shape. The subject is built in code from the organisation
        /// name rather than read from configuration, and one email is sent per address, one after
        /// another.
        /// </summary>
        public async Task SendDailyReportNotificationAsync(string notificationsBody)
        {
            List<WeeklyReportEmailNotification> dailyReportEmailNotification = JsonConvert.DeserializeObject<List<WeeklyReportEmailNotification>>(notificationsBody);

            if (dailyReportEmailNotification == null || !dailyReportEmailNotification.Any())
            {
                return;
            }

            foreach (var notification in dailyReportEmailNotification)
            {
                var subject = "TELMEVO" + " Daily Reminder - " + notification.OrganisationName;
                foreach (var email in notification.UserEmail)
                {
                    await EmailHelper.SendEmailViaAlratecXAsync(email, subject, notification.EmailBody, organisationEmailFromMappings.GetValueOrDefault(notification.OrganisationId), null);
                }
            }
        }

        /// <summary>
        /// Same per-address pattern as the daily report. The subject format is read once before the
        /// loop, with {0} the organisation name and {1} the item's date.
        /// </summary>
        public async Task SendPtwDailySummaryEmailAsync(string notificationsBody)
        {
            List<PtwDailySummaryEmailNotification> notifications = JsonConvert.DeserializeObject<List<PtwDailySummaryEmailNotification>>(notificationsBody);

            if (notifications == null || !notifications.Any())
            {
                return;
            }

            string subjectFormat = ConfigurationManager.AppSettings["PTW_DAILY_SUMMARY_EMAIL_SUBJECT"];

            foreach (var notification in notifications)
            {
                var subject = string.Format(subjectFormat, notification.OrganisationName, notification.Date);
                foreach (var email in notification.RecipientEmails)
                {
                    await EmailHelper.SendEmailViaAlratecXAsync(email, subject, notification.EmailBody, organisationEmailFromMappings.GetValueOrDefault(notification.OrganisationId), null);
                }
            }
        }

        /// <summary>
        /// Sends one email per organisation item to all its addresses together. Addresses are
        /// cleaned first: blanks are dropped, whitespace is trimmed and duplicates are removed
        /// ignoring case, keeping the first form, so [" Ops@x", "ops@x", ""] becomes ["Ops@x"].
        /// </summary>
        public async Task SendSafetyAlertEhsSummaryEmailAsync(string notificationsBody)
        {
            List<SafetyAlertEhsSummaryEmailNotification> notifications = JsonConvert.DeserializeObject<List<SafetyAlertEhsSummaryEmailNotification>>(notificationsBody);

            if (notifications == null || !notifications.Any())
            {
                return;
            }

            string subjectFormat = ConfigurationManager.AppSettings["SAFETY_ALERT_EHS_SUMMARY_EMAIL_SUBJECT"];

            foreach (var notification in notifications)
            {
                var recipientEmails = (notification.RecipientEmails ?? new List<string>())
                    .Where(email => !string.IsNullOrWhiteSpace(email))
                    .Select(email => email.Trim())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // An item left with no usable address is skipped rather than sent to an empty
                // recipient list.
                if (!recipientEmails.Any())
                {
                    continue;
                }

                // A built-in subject format is used when the configuration key is absent, and a
                // null organisation name becomes empty text.
                string subject = string.Format(subjectFormat ?? "Hourly EHS Safety Alert Summary - {0}", notification.OrganisationName ?? string.Empty);

                await EmailHelper.SendEmailViaAlratecXAsync(string.Join(";", recipientEmails), subject, notification.EmailBody, organisationEmailFromMappings.GetValueOrDefault(notification.OrganisationId), null);
            }
        }

        /// <summary>
        /// Tells a HIRA creator that an approver approved their HIRA, by email, WhatsApp, a module
        /// notification record and push to the creator's devices. It runs synchronously and blocks
        /// on the organisation lookup. It uses connectionString for the users and module
        /// repositories but _conn for the organisation.
        /// </summary>
        public void SendHIRAApprovedInformToCreatorNotification(string eventName, string creatorId, string approverName, string hiraId, string hiraUid, string siteName, string organisationName, string approvedOn, long orgId)
        {
            _objLogger.Info("Executing email notifications to HIRA Creator about the approval by an Approver");

            var taltetorRepo = new TaltetorRepo(connectionString);
            int mimetoModuleId = taltetorRepo.GetMimetoModuleIdByModuleName("HIRA");
            Dictionary<int, string> userTemplateContent = new Dictionary<int, string>();
            // Convert.ToInt32 throws on non-numeric ids before any message is sent.
            int userId = Convert.ToInt32(creatorId);
            int Hiraid = Convert.ToInt32(hiraId);
            var usersRepo = new UsersRepo(connectionString);
            var creator = usersRepo.GetUserById(userId);

            var organisationRepo = new OrganisationRepo(_conn);
            var organisation = organisationRepo.GetOrgById((int)orgId).GetAwaiter().GetResult();
            var emailFooter = GetValueFromAdditionalSettings(organisation?.AdditionalSettings, "emailFooter");

            // The view link template's {0} receives the id plus query text: hiraId "15" with orgId
            // 3 gives "15?dlType=viewHIRA&orgId=3".
            string after_Id = $"{hiraId}?dlType=viewHIRA&orgId={orgId}";
            var hiraViewLink = string.Format(PortalLink("HIRA_VIEW_LINK", orgId), after_Id);

            // Name fallback: DisplayName when set; otherwise first and last name, trimmed so that
            // a first name "A" alone yields "A" with no trailing space; otherwise "User".
            string creatorDisplayName = "User";
            if (!string.IsNullOrWhiteSpace(creator.DisplayName))
            {
                creatorDisplayName = creator.DisplayName;
            }
            else if (!string.IsNullOrWhiteSpace(creator.FirstName) || !string.IsNullOrWhiteSpace(creator.LastName))
            {
                creatorDisplayName = $"{creator.FirstName} {creator.LastName}"
                    .Trim();
            }

            // The property names come from the captured variables, and the object is handed to the
            // email template as its parameters.
            object emailTemplateBodyParams = new
            {
                creatorDisplayName,
                approverName,
                hiraUid,
                siteName,
                organisationName,
                approvedOn,
                hiraViewLink,
                emailFooter
            };

            _objLogger.Info("Sending HIRA Approval email to HIRA Creator: " + creator.Email);

            // The configured subject format receives hiraUid as {0}.
            var hiraApprovedEmailSubject = string.Format(ConfigurationManager.AppSettings["HIRA_APPROVED_INFORM_TO_CREATOR_EMAIL_SUBJECT"], hiraUid);
            var response = EmailHelper.SendEmail(ConfigurationManager.AppSettings["HIRA_APPROVED_INFORM_TO_CREATOR_EMAIL_TEMPLATE"], hiraApprovedEmailSubject, emailTemplateBodyParams, creator.Email, "", null, null, null, organisationEmailFromMappings.GetValueOrDefault((int)orgId));
            if (!string.IsNullOrWhiteSpace(response.TemplateContent))
            {
                userTemplateContent[creator.Id.Value] = response.TemplateContent;
            }

            _objLogger.Info("Executing whatsapp notifications to HIRA Creator about the approval by an Approver");
            //SEND WHATSAPP FOR HIRA notification to creator on HIRA Id approval
            var mobileNumber = !string.IsNullOrWhiteSpace(creator.WhatsAppNumber) ? (creator.CountryCode + creator.WhatsAppNumber).Replace("+", "") : (creator.CountryCode + creator.MobileNumber).Replace("+", "");
            if (!string.IsNullOrWhiteSpace(mobileNumber))
            {
                var textComponent = new
                {
                    creatorDisplayName = creatorDisplayName,
                    approverName = approverName,
                    hiraUid = hiraUid,
                    siteName = siteName,
                    organisationName = organisationName,
                    approvedOn = approvedOn,
                    hiraViewLink = hiraViewLink,
                    emailFooter = emailFooter
                };

                // Here WhatsApp sends a named event with an object of parameters, unlike the
                // positional text list that SendWhatsApp uses for audits.
                var event_type = WhatsAppEvents.telmevo_risk_approval_notification_v2.ToString();
                _objLogger.Debug("Sending WhatsApp for HIRA Approval to creator user: " + creator.Id.ToString());
                WhatsappHelper.SendWhatsAppMessage(event_type, textComponent, mobileNumber);
            }

            // Unlike the audit path, the module record is written whether or not the email was
            // sent. The creator is the only recipient, and userId goes in the single-user
            // argument.
            AddUserModuleNotificationHelper.AddUserModuleNotification(Convert.ToInt32(orgId), Hiraid, new List<int>() { creator.Id.Value }, userTemplateContent, mimetoModuleId,
                UserModuleNotificationType.Email, Convert.ToInt32(userId), connectionString, hiraViewLink);

            NotificationDBO notification = new NotificationDBO();
            string push_notification_subject = ConfigurationManager.AppSettings["HIRA_APPROVED_INFORM_TO_CREATOR_PUSH_NOTIFICATION_TEMPLATE_SUBJECT"];
            string push_notification_body = ConfigurationManager.AppSettings["HIRA_APPROVED_INFORM_TO_CREATOR_PUSH_NOTIFICATION_TEMPLATE_BODY"];

            UserDeviceRepo userDeviceRepo = new UserDeviceRepo(connectionString);
            LogInfo($"# Preparing notification body #", null, "SendHIRAApprovedInformToCreatorNotification");
            // {0} receives the HIRA uid and {1} the approver name.
            push_notification_body = string.Format(push_notification_body, hiraUid, approverName);
            notification.Description = push_notification_body;
            notification.LinkUrl = hiraViewLink;

            var pushNotificationProperties = new PushNotificationProperties
            {
                NotificationType = NotificationType.HIRA_NOTIFICATION,
                OrganisationId = Convert.ToInt32(orgId),
                HiraId = Hiraid,
                SiteName = siteName,
                TitleOverride = push_notification_subject
            };

            // Push goes only to the devices returned for the creator. A failed send is logged and
            // the loop continues.
            var userDevices = GetTargetedUserDevices(eventName, (int)orgId, userId);
            foreach (var userDevice in userDevices)
            {
                LogInfo($"# Checking for device existence #", null, "SendHIRAApprovedInformToCreatorNotification");
                if (userDevice != null)
                {
                    LogInfo($"# User device exists #", null, "SendHIRAApprovedInformToCreatorNotification");
                    _objLogger.Debug("Sending Approval Notification for Hira Id:" + hiraId);
                    var snsSend = AwsHelper.SendAppNotification(userDevice, notification, organisationName, connectionString, pushNotificationProperties);

                    if (!snsSend)
                    {
                        LogInfo($"# Push notification did not send #", null, "SendHIRAApprovedInformToCreatorNotification");
                    }
                    else
                    {
                        LogInfo($"# Push notification sent #", null, "SendHIRAApprovedInformToCreatorNotification");
                    }
                }
                else
                {
                    LogInfo($"# No device exists #", null, "SendHIRAApprovedInformToCreatorNotification");
                }
            }
        }
    }
}

/*
 * Sends training-batch reminders two days or one day before a batch starts: participants get an
 * email and a push notification on each of their devices, and managers chosen by role preference
 * get a roster-confirmation email. Each public method loads the organisation, its email footer,
 * its sender mapping, its time zone and the batch. It hands the participant work to
 * ProcessParticipantBatchReminders and then emails the managers. That helper has no try block, so
 * an exception inside it reaches the caller's catch and the manager email for that run is skipped.
 */
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.NotificationSender.Helpers;
using IncidentReporter.NotificationSender.Models;
using MySql.Data.MySqlClient;
using NLog.Targets.Wrappers;
using OsmMailer;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net.Mail;
using Twilio.TwiML.Voice;

namespace IncidentReporter.NotificationSender.DAL.Events
{
    public partial class Notifier : PelrivoHelper
    {
        /// <summary>
        /// Entry point for the 2-day reminder. Async repository calls are blocked on with
        /// GetAwaiter().GetResult(), so the calling thread waits for each database round trip.
        /// </summary>
        public void SendBatchReminder2DaysNotification(string eventName, long orgId, long tniId, long batchId)
        {
            try
            {
                // Fetch context
                OrganisationRepo orgRepo = new OrganisationRepo(_conn);
                // GetResult rethrows the task's own exception rather than an AggregateException,
                // so the catch below logs the real cause.
                OrganisationDBO org = orgRepo.GetOrgById((int)orgId).GetAwaiter().GetResult();
                // org can be null here; its null AdditionalSettings is then passed straight to the
                // helper, and the organisation name later becomes null in the email data.
                string emailFooter = GetValueFromAdditionalSettings(org?.AdditionalSettings, "emailFooter");
                // An organisation with no entry in the mapping gets the type's default value as
                // its sender configuration.
                OrganisationFromConfig fromAddress = organisationEmailFromMappings.GetValueOrDefault((int)orgId);

                // Resolve Org Timezone
                string orgTzId = orgRepo.GetTimeZoneByOrgId((int)orgId) ?? "India Standard Time";
                // An unknown time zone ID throws TimeZoneNotFoundException, which the outer catch
                // logs, so neither participants nor managers are notified.
                TimeZoneInfo orgTimeZone = TimeZoneInfo.FindSystemTimeZoneById(orgTzId);

                // Get Batch Details
                CoursesRepo courseRepo = new CoursesRepo(_conn);
                CourseBatchesDBO batch = courseRepo.GetBatchDetailsByBatchId((int)batchId);
                // A missing batch ends the method quietly, with no log entry.
                if (batch == null) return;

                // 1. Process Participant Notifications
                ProcessParticipantBatchReminders(eventName, orgId, org?.OrganisationName, batch, 2, emailFooter, fromAddress, orgTimeZone);

                // 2. Process Manager Notifications
                TaltetorRepo osmguardRepo = new TaltetorRepo(_conn);
                // The module is looked up by its display name, so renaming it in the data changes
                // which managers are found.
                int trainingRegistrerModuleId = osmguardRepo.GetModuleIdByName("Training register");
                // The same "BatchReminder" preference key is used by both the 2-day and the 1-day
                // methods.
                List<int> managerIds = courseRepo.FetchInformToUserIdsBasedOnRolesFromPreference((int)orgId, trainingRegistrerModuleId, "BatchReminder").GetAwaiter().GetResult();

                // With no managers configured, only the participant notifications already sent go
                // out.
                if (managerIds != null && managerIds.Any())
                {
                    UsersRepo usersRepo = new UsersRepo(_conn);
                    // Converts the IDs to nullable because the users repository takes a
                    // List<int?>.
                    List<int?> managerIdsNullable = managerIds.Select(id => (int?)id).ToList();
                    List<string> managerEmails = usersRepo.GetUserByUserIdList(managerIdsNullable)
                                                          .Where(u => !string.IsNullOrWhiteSpace(u.Email))
                                                          .Select(u => u.Email)
                                                          .Distinct()
                                                          .ToList();

                    if (managerEmails.Any())
                    {
                        // The 2-day manager template key; the 1-day method uses the key without
                        // "_2_DAYS".
                        string template = ConfigurationManager.AppSettings["BATCH_CONFIRMATION_MANAGER_2_DAYS_EMAIL_TEMPLATE"];
                        string orgSpecificTemplateFullPath = GetOrgSpecificTemplatePath((int)orgId, template);

                        // The built-in subject is used only when the setting is absent. A
                        // configured subject with a placeholder beyond {0} makes string.Format
                        // throw FormatException.
                        string subject = string.Format(ConfigurationManager.AppSettings["BATCH_CONFIRMATION_MANAGER_2_DAYS_EMAIL_SUBJECT"] ?? "Action Required: Confirm Attendee Roster for Upcoming Batch in 2 Days ({0})", batch.BatchName);

                        string baseUrl = PortalLink("TELMEVO_PORTAL_BASE_URL", orgId);
                        // The setting's {0}, {1} and {2} receive the organisation ID, course ID
                        // and batch ID. A missing setting makes string.Format throw
                        // ArgumentNullException, and a null batch Id throws at .Value. Managers
                        // get the record view link, while participants get the view-mode link.
                        string recordLink = string.Format(ConfigurationManager.AppSettings["BATCH_RECORD_VIEW_LINK"], orgId, batch.CourseId, batch.Id.Value);
                        string fullManagerLink = baseUrl + recordLink;

                        // Format Datetime properly for email view
                        DateTime localTime = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(batch.StartDate, DateTimeKind.Utc), orgTimeZone);
                        // StartDate is treated as UTC whatever its stored Kind. For example, 04:30
                        // UTC in India Standard Time (UTC+5:30) renders as "10:00 AM" after the
                        // date part. Month abbreviations and AM/PM follow the current culture.
                        string batchDateStr = localTime.ToString("dd-MMM-yyyy hh:mm tt");

                        // Fields are in the same order as the participant email: batch name, local
                        // start time, organisation name, link, footer.
                        Tuple<string, string, string, string, string> emailDataValues = new Tuple<string, string, string, string, string>(
                            batch.BatchName,
                            batchDateStr,
                            org?.OrganisationName,
                            fullManagerLink,
                            emailFooter
                        );

                        // A single send carries every manager address, joined with semicolons; the
                        // empty string and the nulls fill the optional arguments.
                        EmailHelper.SendEmail(
                            orgSpecificTemplateFullPath,
                            subject,
                            emailDataValues,
                            string.Join(";", managerEmails),
                            "",
                            null, null, null,
                            fromAddress
                        );

                        // Reached only if SendEmail returned without throwing; the count is of
                        // distinct addresses.
                        PelrivoHelper.LogInfo($"## 2-Day Manager Confirmation Email sent to {managerEmails.Count} Managers ##");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including one from the participant step, is wrapped and logged, and
                // the method returns normally, so the caller never sees an error.
                _exceptionLogger.Error(new Exception("Failed to send 2-Day Batch Reminder via NSQ.", ex));
            }
        }

        /// <summary>
        /// Follows the same steps as the 2-day method, but passes daysLeft 1 and uses the manager
        /// template and subject keys without "_2_DAYS".
        /// </summary>
        public void SendBatchReminder1DayNotification(string eventName, long orgId, long tniId, long batchId)
        {
            try
            {
                // Fetch context
                OrganisationRepo orgRepo = new OrganisationRepo(_conn);
                OrganisationDBO org = orgRepo.GetOrgById((int)orgId).GetAwaiter().GetResult();
                string emailFooter = GetValueFromAdditionalSettings(org?.AdditionalSettings, "emailFooter");
                OrganisationFromConfig fromAddress = organisationEmailFromMappings.GetValueOrDefault((int)orgId);

                // Resolve Org Timezone
                string orgTzId = orgRepo.GetTimeZoneByOrgId((int)orgId) ?? "India Standard Time";
                TimeZoneInfo orgTimeZone = TimeZoneInfo.FindSystemTimeZoneById(orgTzId);

                // Get Batch Details
                CoursesRepo courseRepo = new CoursesRepo(_conn);
                CourseBatchesDBO batch = courseRepo.GetBatchDetailsByBatchId((int)batchId);
                if (batch == null) return;

                // 1. Process Participant Notifications
                ProcessParticipantBatchReminders(eventName, orgId, org?.OrganisationName, batch, 1, emailFooter, fromAddress, orgTimeZone);

                // 2. Process Manager Notifications
                TaltetorRepo osmguardRepo = new TaltetorRepo(_conn);
                int trainingRegistrerModuleId = osmguardRepo.GetModuleIdByName("Training register");
                List<int> managerIds = courseRepo.FetchInformToUserIdsBasedOnRolesFromPreference((int)orgId, trainingRegistrerModuleId, "BatchReminder").GetAwaiter().GetResult();

                if (managerIds != null && managerIds.Any())
                {
                    UsersRepo usersRepo = new UsersRepo(_conn);
                    List<int?> managerIdsNullable = managerIds.Select(id => (int?)id).ToList();
                    List<string> managerEmails = usersRepo.GetUserByUserIdList(managerIdsNullable)
                                                          .Where(u => !string.IsNullOrWhiteSpace(u.Email))
                                                          .Select(u => u.Email)
                                                          .Distinct()
                                                          .ToList();

                    if (managerEmails.Any())
                    {
                        string template = ConfigurationManager.AppSettings["BATCH_CONFIRMATION_MANAGER_EMAIL_TEMPLATE"];
                        string orgSpecificTemplateFullPath = GetOrgSpecificTemplatePath((int)orgId, template);

                        // This fallback subject wording assumes the batch starts tomorrow.
                        string subject = string.Format(ConfigurationManager.AppSettings["BATCH_CONFIRMATION_MANAGER_EMAIL_SUBJECT"] ?? "Action Required: Confirm Attendee Roster for Tomorrow's Batch ({0})", batch.BatchName);

                        string baseUrl = PortalLink("TELMEVO_PORTAL_BASE_URL", orgId);
                        string recordLink = string.Format(ConfigurationManager.AppSettings["BATCH_RECORD_VIEW_LINK"], orgId, batch.CourseId, batch.Id.Value);
                        string fullManagerLink = baseUrl + recordLink;

                        // Format Datetime properly for email view
                        DateTime localTime = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(batch.StartDate, DateTimeKind.Utc), orgTimeZone);
                        string batchDateStr = localTime.ToString("dd-MMM-yyyy hh:mm tt");

                        Tuple<string, string, string, string, string> emailDataValues = new Tuple<string, string, string, string, string>(
                            batch.BatchName,
                            batchDateStr,
                            org?.OrganisationName,
                            fullManagerLink,
                            emailFooter
                        );

                        EmailHelper.SendEmail(
                            orgSpecificTemplateFullPath,
                            subject,
                            emailDataValues,
                            string.Join(";", managerEmails),
                            "",
                            null, null, null,
                            fromAddress
                        );

                        PelrivoHelper.LogInfo($"## 1-Day Manager Confirmation Email sent to {managerEmails.Count} Managers ##");
                    }
                }
            }
            catch (Exception ex)
            {
                // As in the 2-day method, the caller is never told that the send failed.
                _exceptionLogger.Error(new Exception("Failed to send 1-Day Batch Reminder via NSQ.", ex));
            }
        }

        /// <summary>
        /// daysLeft is only compared with 2; any other value, such as 3, gets the 1-day template,
        /// subject and "Training Tomorrow" title. Exceptions propagate to the calling method's
        /// catch.
        /// </summary>
        private void ProcessParticipantBatchReminders(string eventName, long orgId, string orgName, CourseBatchesDBO batch, int daysLeft, string emailFooter, OrganisationFromConfig fromAddress, TimeZoneInfo orgTimeZone)
        {
            // Fetch roster
            CoursesRepo courseRepo = new CoursesRepo(_conn);
            // batch.Id.Value throws InvalidOperationException when the batch has no Id.
            List<BatchParticipantContactDto> participants = courseRepo.GetParticipantContactsByBatchId(batch.Id.Value);

            // An empty or null roster means no participant email and no push notifications.
            if (participants == null || !participants.Any())
            {
                return;
            }

            // Format Datetime with correct local timezone conversion
            DateTime localTime = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(batch.StartDate, DateTimeKind.Utc), orgTimeZone);
            // Computed the same way as the manager date, so both emails show the same local start
            // time.
            string batchDateString = localTime.ToString("dd-MMM-yyyy hh:mm tt");

            // Build Portal URLs for participant
            string baseUrl = PortalLink("TELMEVO_PORTAL_BASE_URL", orgId);
            // Uses the view-mode link setting, with the same three format arguments as the manager
            // record link.
            string viewModeLink = string.Format(ConfigurationManager.AppSettings["BATCH_RECORD_VIEW_MODE_LINK"], orgId, batch.CourseId, batch.Id.Value);
            string fullParticipantLink = baseUrl + viewModeLink;

            // Template selection based on days left
            string templateConfigKey = daysLeft == 2 ? "BATCH_REMINDER_2_DAYS_EMAIL_TEMPLATE" : "BATCH_REMINDER_1_DAY_EMAIL_TEMPLATE";
            string subjectConfigKey = daysLeft == 2 ? "BATCH_REMINDER_2_DAYS_EMAIL_SUBJECT" : "BATCH_REMINDER_1_DAY_EMAIL_SUBJECT";

            string template = ConfigurationManager.AppSettings[templateConfigKey];
            string orgSpecificTemplateFullPath = GetOrgSpecificTemplatePath((int)orgId, template);
            // There is no fallback subject here. A missing setting makes string.Format throw
            // ArgumentNullException, which also prevents the manager email in the caller.
            string subject = string.Format(ConfigurationManager.AppSettings[subjectConfigKey], batch.BatchName);

            // Same filtering and case-sensitive de-duplication as for the manager addresses.
            List<string> participantEmails = participants
                .Where(p => !string.IsNullOrWhiteSpace(p.Email))
                .Select(p => p.Email)
                .Distinct()
                .ToList();

            // Dispatch Participant Emails
            if (participantEmails.Any())
            {
                // Fields are in the same order as the manager email data, with the view-mode link
                // in the fourth position.
                Tuple<string, string, string, string, string> emailDataValues = new Tuple<string, string, string, string, string>(
                    batch.BatchName,
                    batchDateString,
                    orgName,
                    fullParticipantLink,
                    emailFooter
                );

                // One email goes to all participants together, sent before any push notification.
                EmailHelper.SendEmail(
                    orgSpecificTemplateFullPath,
                    subject,
                    emailDataValues,
                    string.Join(";", participantEmails),
                    "",
                    null, null, null,
                    fromAddress
                );
            }

            // Dispatch Participant Push Notifications (Mobile Devices)
            List<int?> participantUserIds = participants.Select(p => (int?)p.UserId).Distinct().ToList();
            // Devices are fetched once for all distinct participant user IDs and filtered per
            // participant below, which avoids one query per user.
            List<UserDeviceDBO> participantDevices = GetTargetedUserDevices(eventName, (int)orgId, participantUserIds);

            if (participantDevices != null && participantDevices.Any())
            {
                // Push titles are fixed strings; only the email subject comes from configuration.
                string pushTitle = daysLeft == 2 ? "Training in 2 Days: " + batch.BatchName : "Training Tomorrow: " + batch.BatchName;
                string pushDesc = "Your training batch for " + batch.BatchName + " starts on " + batchDateString + ". Tap to view details.";

                foreach (BatchParticipantContactDto participant in participants)
                {
                    // A linear scan of all devices for each participant, so the cost grows with
                    // the number of participants multiplied by the number of devices.
                    List<UserDeviceDBO> targetedDevices = participantDevices.Where(d => d.UserId == participant.UserId).ToList();
                    if (targetedDevices.Any())
                    {
                        // One notification object is built per participant and reused for each of
                        // that participant's devices.
                        NotificationDBO pushNotification = new NotificationDBO
                        {
                            Description = pushDesc,
                            LinkUrl = fullParticipantLink
                        };

                        // Carries the batch, the organisation and the TRAINING_BATCH_REMINDER type
                        // alongside the push.
                        PushNotificationProperties pushNotificationProperties = new PushNotificationProperties
                        {
                            BatchId = batch.Id.HasValue ? (long?)batch.Id.Value : null,
                            OrganisationId = (int)orgId,
                            NotificationType = IncidentReporter.NotificationSender.Models.NotificationType.TRAINING_BATCH_REMINDER
                        };

                        foreach (UserDeviceDBO device in targetedDevices)
                        {
                            // Each device gets its own send. An exception here stops the remaining
                            // devices and participants and propagates to the caller's catch.
                            AwsHelper.SendAppNotification(device, pushNotification, pushTitle, _conn.ConnectionString, pushNotificationProperties);
                        }
                    }
                }
            }
        }
    }
}

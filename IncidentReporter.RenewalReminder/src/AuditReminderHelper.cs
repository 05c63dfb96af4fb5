/*
 * Collects the audit reminders due at the current timestamp, converts each due date to its
 * organisation's time zone, and pushes them all as one notification event to the NSQ notifications
 * topic. AuditReminderExecuteAsync runs synchronously and shares one MySQL connection between the
 * audit and organisation repositories. It returns early, publishing nothing, when no reminders are
 * found. Failures go to both the class logger and the exception logger and are not rethrown.
 */
using IncidentReporter.API.Handlers;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;

namespace IncidentReporter.RenewalReminder.Helpers
{
    public class AuditReminderHelper : PelrivoHelper
    {
        private static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        private static NLog.Logger _exceptionLogger = NLog.LogManager.GetLogger("ExceptionLogger");

        public void AuditReminderExecuteAsync()
        {
            var connectionString = AppConfig.Get("CONNECTION_STRING");

            // The using block disposes the connection shared by both repositories on every exit
            // path, including the early return for an empty result.
            using (MySqlConnection conn = new MySqlConnection(connectionString))
            {
                AuditRepo auditRepo = new AuditRepo(conn);
                OrganisationRepo organisationRepo = new OrganisationRepo(conn);

                try
                {
                    _logger.Info("Fetching audit reminders for current timestamp...");

                    List<AuditReminderNotificationDBO> auditReminders = auditRepo.GetAuditRemindersByCurrentTimestamp();

                    if (auditReminders == null || auditReminders.Count == 0)
                    {
                        _logger.Info("No audit reminders found for the current timestamp.");
                        return;
                    }

                    foreach (var reminder in auditReminders)
                    {
                        // The time zone is looked up once per reminder, even when several
                        // reminders belong to the same organisation.
                        string orgTimezone = organisationRepo.GetTimeZoneByOrgId(reminder.OrganisationId);
                        if (reminder.DueDate.HasValue)
                        {
                            // DueDate is overwritten in place, so the serialized payload carries
                            // the organisation-local time rather than the stored value.
                            reminder.DueDate = TimeConverter.LocalTime(reminder.DueDate.Value, orgTimezone);
                        }

                        // "hh" with "tt" gives a 12-hour clock with an AM/PM designator, e.g.
                        // "03:05:00 PM". A reminder without a due date gets an empty string
                        // instead.
                        reminder.DueDateFormatted = reminder.DueDate.HasValue
                            ? reminder.DueDate.Value.ToString("dd-MMM-yyyy hh:mm:ss tt")
                            : string.Empty;
                    }


                    _logger.Info("Fetched {0} audit reminders.", auditReminders.Count);

                    IncidentReporter.DAL.Models.Event notificationObject = new IncidentReporter.DAL.Models.Event(IncidentReporter.RenewalReminder.Models.Events.NOTIFICATION_FOR_AUDIT_REMINDER.ToString());
                    // All reminders go into a single event under the "AuditReminderNotification"
                    // key as one JSON array. The topic name is read from app settings on each run.
                    notificationObject.Add("AuditReminderNotification", JsonConvert.SerializeObject(auditReminders));
                    NsqHelper.AddToNSQ(notificationObject, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"], true);

                    _logger.Info("Notification successfully pushed to NSQ.");
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error while executing AuditReminderExecuteAsync");
                    _exceptionLogger.Error(ex, "Error while executing AuditReminderExecuteAsync");
                }
            }
        }

    }
}

/*
 * Sends one notification batch holding every inspection reminder that the repo reports as due now.
 * Each reminder's due date is moved into its organisation's time zone and formatted for display,
 * then the whole list is serialised into one event and published to the notifications topic
 * through NsqHelper. One MySqlConnection is shared by both repos and disposed when the method
 * ends, and any failure goes to both the class logger and the exception logger.
 */
using IncidentReporter.RenewalReminder.Models;
using MySql.Data.MySqlClient;
using System;
using System.Linq;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.API.Handlers;
using Newtonsoft.Json;
using System.Configuration;
using IncidentReporter.DAL.Helpers;
using NLog;

namespace IncidentReporter.RenewalReminder.Helpers
{
    public class InspectionReminderHelper : PelrivoHelper
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();
        private static Logger _exceptionLogger = LogManager.GetLogger("ExceptionLogger");

        public void InspectionReminderExecuteAsync()
        {
            string connectionString = AppConfig.Get("CONNECTION_STRING");

            using (var conn = new MySqlConnection(connectionString))
            {
                var inspectionRepo = new InspectionsRepo(conn);
                var organisationRepo = new OrganisationRepo(conn);

                try
                {
                    _logger.Info("Fetching inspection reminders for current timestamp...");

                    var reminders = inspectionRepo.GetInspectionRemindersByCurrentTimestamp();

                    if (reminders == null || reminders.Count == 0)
                    {
                        _logger.Info("No inspection reminders found for the current timestamp.");
                        return;
                    }

                    // Process each inspection reminder
                    foreach (var reminder in reminders)
                    {
                        // The time zone is looked up once per reminder, so several reminders from
                        // one organisation repeat the same query.
                        var timeZone = organisationRepo.GetTimeZoneByOrgId(reminder.OrganisationId);
                        // A reminder with no due date keeps a null date and an empty formatted
                        // date.
                        if (reminder.DueDate.HasValue)
                            reminder.DueDate = TimeConverter.LocalTime(reminder.DueDate.Value, timeZone);
                        // Formats on a 12-hour clock with an AM/PM marker, so 14:05:09 prints as
                        // "02:05:09 PM" under an English culture; the month abbreviation and
                        // marker follow the current culture.
                        reminder.DueDateFormatted = reminder.DueDate.HasValue ? reminder.DueDate.Value.ToString("dd-MMM-yyyy hh:mm:ss tt") : string.Empty;
                    }

                    _logger.Info("Fetched {0} inspection reminders.", reminders.Count);

                    var guestEvent = new Event(Models.Events.INSPECTION_REMINDER_NOTIFICATION.ToString());
                    guestEvent.Add("InspectionReminderNotification", JsonConvert.SerializeObject(reminders));
                    // Passing true keeps the shared producer open after publishing, and a publish
                    // error that NsqHelper rethrows lands in the catch below.
                    NsqHelper.AddToNSQ(guestEvent, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"], true);
                    _logger.Info("Notification successfully pushed to NSQ.");
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error while executing InspectionReminderExecuteAsync");
                    _exceptionLogger.Error(ex, "Error while executing InspectionReminderExecuteAsync");
                }
            }
        }
    }

}

/*
 * Sends one notification batch holding every PSSR reminder that the repo reports as due now. Each
 * reminder's due date is moved into its organisation's time zone and formatted for display, then
 * the whole list is serialised into one event under "PSSRReminderNotification" and published to
 * the notifications topic through NsqHelper. One MySqlConnection is shared by both repos and
 * disposed when the method ends, and errors go to both the class logger and the exception logger.
 */
using IncidentReporter.API.Handlers;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.RenewalReminder.Models;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using NLog;
using System;
using System.Configuration;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.RenewalReminder.Helpers
{
    public class PssrReminderHelper : PelrivoHelper
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();
        private static Logger _exceptionLogger = LogManager.GetLogger("ExceptionLogger");

        public async Task PssrReminderExecuteAsync()
        {
            string connectionString = AppConfig.Get("CONNECTION_STRING");

            using (var conn = new MySqlConnection(connectionString))
            {
                var pssrRepo = new PssrRepo(conn);
                var organisationRepo = new OrganisationRepo(conn);

                try
                {
                    _logger.Info("Fetching Pssr reminders for current timestamp...");

                    // The repo call is synchronous, so the method does all its work before it
                    // returns its task.
                    var reminders = pssrRepo.GetPssrRemindersByCurrentTimestamp();

                    if (reminders == null || reminders.Count == 0)
                    {
                        _logger.Info("No Pssr reminders found for the current timestamp.");
                        return;
                    }

                    // Process each Pssr reminder
                    foreach (var reminder in reminders)
                    {
                        // The time zone is looked up for each reminder, even when consecutive
                        // reminders share an organisation.
                        var timeZone = organisationRepo.GetTimeZoneByOrgId(reminder.OrganisationId);
                        // A reminder with no due date keeps a null date and an empty formatted
                        // date.
                        if (reminder.DueDate.HasValue)
                            reminder.DueDate = TimeConverter.LocalTime(reminder.DueDate.Value, timeZone);
                        // Produces a 12-hour time with an AM/PM marker, for example "02:05:09 PM"
                        // for 14:05:09 under an English culture.
                        reminder.DueDateFormatted = reminder.DueDate.HasValue ? reminder.DueDate.Value.ToString("dd-MMM-yyyy hh:mm:ss tt") : string.Empty;
                    }

                    _logger.Info("Fetched {0} pssr reminders.", reminders.Count);
                    var guestEvent = new Event(Models.Events.NOTIFICATION_FOR_PSSR_REMINDER.ToString());
                    guestEvent.Add("PSSRReminderNotification", JsonConvert.SerializeObject(reminders));
                    // The producer stays open after this publish, and a publish error rethrown by
                    // NsqHelper is caught and logged below.
                    NsqHelper.AddToNSQ(guestEvent, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"], true);
                    _logger.Info("Notification successfully pushed to NSQ.");
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error while executing PssrReminderExecuteAsync");
                    _exceptionLogger.Error(ex, "Error while executing PssrReminderExecuteAsync");
                }
            }
        }
    }
}

/*
 * Collects the HIRA reminders due at the current timestamp and converts each reminder's due date
 * into its organisation's local time. It then publishes the whole list as JSON inside a single
 * notification event on the NSQ notifications topic. The connection and both repositories live
 * only for one call of HiraReminderExecuteAsync.
 */
using IncidentReporter.API.Handlers;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using NLog;
using System;
using System.Configuration;
using System.Threading.Tasks;

namespace IncidentReporter.RenewalReminder.Helpers
{
    public class HiraReminderHelper : PelrivoHelper
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();
        private static Logger _exceptionLogger = LogManager.GetLogger("ExceptionLogger");

        public async Task HiraReminderExecuteAsync()
        {
            // The using block closes the connection on every exit path, including the early return
            // when there are no reminders.
            using (var connection = new MySqlConnection(AppConfig.Get("CONNECTION_STRING")))
            {
                var _RiskAssessmentRepo = new RiskAssessmentRepo(connection);
                var _OrganisationRepo = new OrganisationRepo(connection);

                try
                {
                    _logger.Info("Fetching HIRA reminders for current timestamp...");

                    var notificationDbOs = _RiskAssessmentRepo.GetHiraRemindersByCurrentTimestamp();

                    // With no reminders nothing is published at all, not even an empty event.
                    if (notificationDbOs == null || notificationDbOs.Count == 0)
                    {
                        _logger.Info("No HIRA reminders found for the current timestamp.");
                        return;
                    }

                    // Modify the list first
                    foreach (var notification in notificationDbOs)
                    {
                        // The time zone is looked up once per reminder, so an org with several
                        // reminders is queried several times.
                        string TimeZone = _OrganisationRepo.GetTimeZoneByOrgId(notification.OrganisationId);
                        // A reminder with no due date keeps a null date.
                        if (notification.DueDate.HasValue)
                            notification.DueDate = TimeConverter.LocalTime(notification.DueDate.Value, TimeZone);
                    }


                    _logger.Info("Fetched {0} HIRA reminders.", notificationDbOs.Count);

                    var notificationObject = new Event(API.Models.Events.NOTIFICATION_FOR_HIRA_REMINDER.ToString());
                    // All reminders go into one event as a single serialized string, after the due
                    // dates above have been converted.
                    notificationObject.Add("HiraReminderNotification", JsonConvert.SerializeObject(notificationDbOs));

                    // The topic name comes from the app settings, while the connection string
                    // comes from AppConfig.
                    NsqHelper.AddToNSQ(notificationObject, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"]);
                    _logger.Info("Notification successfully pushed to NSQ.");
                }
                catch (Exception ex)
                {
                    // Failures inside the try are written to both loggers and swallowed, so the
                    // returned task completes normally either way.
                    _logger.Error(ex, "Error while executing HiraReminderExecuteAsync");
                    _exceptionLogger.Error(ex, "Error while executing HiraReminderExecuteAsync");
                }
            }
        }


    }
}

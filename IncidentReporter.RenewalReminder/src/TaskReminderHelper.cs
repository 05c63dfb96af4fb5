/*
 * Fetches the task reminders due at the current timestamp and rewrites each dated reminder's due
 * date through its organisation's time zone. It then publishes the whole list as one task-reminder
 * notification event to an NSQ topic named in app settings. Both repositories share one connection
 * that lives only for a single run.
 */
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.RenewalReminder.Models;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using NLog;
using System;
using System.Configuration;

namespace IncidentReporter.RenewalReminder.Helpers
{
   public class TaskReminderHelper : PelrivoHelper
   {
        private static Logger _logger = LogManager.GetCurrentClassLogger();
        private static Logger _exceptionLogger = LogManager.GetLogger("ExceptionLogger");

        public void TaskReminderExecute()
        {
            // The using block disposes the connection when the run ends, including after the early
            // returns and after the catch.
            using (var connection = new MySqlConnection(API.Handlers.AppConfig.Get("CONNECTION_STRING")))
            {
                TaskRepo taskRepo = new TaskRepo(connection);
                OrganisationRepo _organisationRepo = new OrganisationRepo(connection);

                try
                {
                    _logger.Info("Fetching task reminders from repository...");

                    var taskReminders = taskRepo.GetTaskRemindersByCurrentTimestamp();

                    if (taskReminders == null || taskReminders.Count == 0)
                    {
                        _logger.Info("No task reminders found for the current timestamp.");
                        return;
                    }

                    // FindAll returns a new list that holds the same reminder objects, so the
                    // updates below also show in taskReminders, which is the list serialized;
                    // reminders without a due date go out unchanged.
                    var validReminders = taskReminders.FindAll(r => r.DueDate.HasValue);

                    if (validReminders.Count == 0)
                    {
                        _logger.Info("No valid task reminders with due dates to process.");
                        return;
                    }

                    foreach (var reminder in validReminders)
                    {
                        // The time zone is looked up once per reminder, even when several
                        // reminders share an organisation.
                        string timeZone = _organisationRepo.GetTimeZoneByOrgId(reminder.OrganisationId);
                        var localTime = TimeConverter.LocalTime((DateTime)reminder.DueDate, timeZone);
                        reminder.DueDate = localTime;
                        // The pattern gives a two-digit day, a three-letter month name and a
                        // 12-hour clock with an AM/PM designator.
                        reminder.DueDateFormatted = localTime.ToString("dd-MMM-yyyy hh:mm:ss tt");
                    }

                    _logger.Info("Fetched {ReminderCount} task reminders.", taskReminders.Count);

                    // Create notification event
                    var eventPayload = new DAL.Models.Event(Events.TASK_REMINDER_NOTIFICATION.ToString());
                    eventPayload.Add("TaskReminderNotification", JsonConvert.SerializeObject(taskReminders));

                    NsqHelper.AddToNSQ(eventPayload, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"], true);

                    _logger.Info("Notification successfully pushed to NSQ.");
                }
                catch (Exception ex)
                {
                    // Any failure while fetching, converting or publishing is logged here and not
                    // rethrown, so the caller sees a normal return.
                    _logger.Error(ex, "Error while executing TaskReminderExecute");
                }
            }
        }
   }
}

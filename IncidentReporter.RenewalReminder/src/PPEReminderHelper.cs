/*
 * Reads two lists of PPE issues from the database, overdue returns and upcoming returns, and turns
 * each entry into a notification event pushed to the NSQ topic named in the
 * NOTIFICATIONS_TOPIC_NAME app setting. Both repositories share one MySQL connection that lives
 * for the duration of the call. Each entry's due time is converted into its organisation's time
 * zone before the event is built, so the pushed text shows local time. Overdue entries are handled
 * first, then return reminders, and the whole run sits in one try block that logs any exception to
 * the ExceptionLogger.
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

namespace IncidentReporter.RenewalReminder.Helpers
{
    public class PPEReminderHelper : PelrivoHelper
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Separate named logger, so failures go to the ExceptionLogger target while progress
        /// messages go to the class logger.
        /// </summary>
        private static readonly Logger _exceptionLogger = LogManager.GetLogger("ExceptionLogger");

        public void PPEReminderExecute()
        {
            // The using block disposes the connection on every exit path, including after the
            // catch below has logged an error.
            using (MySqlConnection connection = new MySqlConnection(AppConfig.Get("CONNECTION_STRING")))
            {
                var ppeRepo = new PPERepo(connection);
                // Both repositories are built on the same connection, so every query in this run
                // goes through it.
                var orgRepo = new OrganisationRepo(connection);

                try
                {
                    _logger.Info("Fetching PPE reminders from repository...");

                    // A null result from either repository becomes an empty list, so the Any and
                    // Count calls below cannot throw and the run just logs that nothing was found.
                    var overdueNotifications = ppeRepo.GetOverduePPENotificationsWithUsers() ?? new System.Collections.Generic.List<OverduePPENotification>();
                    var returnReminders = ppeRepo.GetPPEReturnReminders() ?? new System.Collections.Generic.List<PPEReturnReminderNotification>();

                    // Handle overdue PPE notifications
                    if (overdueNotifications.Any())
                    {
                        _logger.Info($"Processing {overdueNotifications.Count} overdue PPE reminders.");

                        // One try block wraps both loops, so an exception on any reminder stops
                        // the remaining overdue reminders and all return reminders for this run.
                        foreach (var reminder in overdueNotifications)
                        {
                            var notificationUserIds = new System.Collections.Generic.HashSet<int>(
                                reminder.AllNotificationUserIds?.Split(',')
                                    .Where(s => int.TryParse(s, out _))
                                    .Select(int.Parse) ?? Enumerable.Empty<int>());

                            // The time zone is looked up once per reminder, one repository call
                            // each, even when several reminders share an organisation.
                            string timeZone = orgRepo.GetTimeZoneByOrgId(reminder.OrganisationId);
                            // The converted time overwrites the reminder's own field, so both the
                            // event text and the {@Reminder} log below show local time.
                            reminder.ReturnExpectedBy = TimeConverter.LocalTime(reminder.ReturnExpectedBy, timeZone);

                            var ppeOverdueEvent = new Event(Models.Events.NOTIFICATION_FOR_PPE_OVERDUE.ToString());
                            ppeOverdueEvent.Add("SiteName", reminder.SiteName ?? string.Empty);
                            ppeOverdueEvent.Add("IssuedToUserName", reminder.IssuedToUserName ?? string.Empty);
                            ppeOverdueEvent.Add("IssuedToUserId", reminder.IssuedToUserId.ToString());
                            ppeOverdueEvent.Add("IssuedByUserName", reminder.IssuedByUserName ?? string.Empty);
                            ppeOverdueEvent.Add("IssuedByUserId", reminder.IssuedByUserId.ToString());
                            ppeOverdueEvent.Add("PPEIssueId", reminder.PPEIssueId.ToString());
                            ppeOverdueEvent.Add("OrganisationId", reminder.OrganisationId);
                            ppeOverdueEvent.Add("PPEUid", reminder.PPEUid ?? string.Empty);
                            // The hh and tt specifiers give a 12-hour clock with an AM/PM marker,
                            // so a local time of 14:05:09 is written as 02:05:09 PM after the day,
                            // month abbreviation and year.
                            ppeOverdueEvent.Add("ReturnExpectedBy", reminder.ReturnExpectedBy.ToString("dd-MMM-yyyy hh:mm:ss tt"));
                            ppeOverdueEvent.Add("AllNotificationUserIds", reminder.AllNotificationUserIds ?? string.Empty);

                            _logger.Info("Pushing Overdue PPE Reminder to NSQ: {@Reminder}", reminder);

                            NsqHelper.AddToNSQ(ppeOverdueEvent, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"], true);

                            _logger.Info($"Overdue notification for PPE Issue ID {reminder.PPEIssueId} successfully pushed to NSQ.");
                        }
                    }
                    else
                    {
                        _logger.Info("No overdue PPE reminders found.");
                    }

                    // Handle upcoming return reminders
                    if (returnReminders.Any())
                    {
                        _logger.Info($"Sending {returnReminders.Count} PPE return reminders.");

                        foreach (var retReminder in returnReminders)
                        {
                            string timeZone = orgRepo.GetTimeZoneByOrgId(retReminder.OrganisationId);
                            retReminder.ReturnTime = TimeConverter.LocalTime(retReminder.ReturnTime, timeZone);

                            // Carries the same fields as the overdue event except
                            // AllNotificationUserIds, and names its time ReturnTime instead of
                            // ReturnExpectedBy.
                            var ppeReturnEvent = new Event(Models.Events.NOTIFICATION_FOR_PPE_KIT_RETURN.ToString());
                            ppeReturnEvent.Add("SiteName", retReminder.SiteName ?? string.Empty);
                            ppeReturnEvent.Add("IssuedToUserId", retReminder.IssuedToUserId.ToString());
                            ppeReturnEvent.Add("IssuedToUserName", retReminder.IssuedToUserName ?? string.Empty);
                            ppeReturnEvent.Add("IssuedByUserId", retReminder.IssuedByUserId.ToString());
                            ppeReturnEvent.Add("IssuedByUserName", retReminder.IssuedByUserName ?? string.Empty);
                            ppeReturnEvent.Add("PPEIssueId", retReminder.PPEIssueId.ToString());
                            ppeReturnEvent.Add("PPEUid", retReminder.PPEUid ?? string.Empty);
                            ppeReturnEvent.Add("ReturnTime", retReminder.ReturnTime.ToString("dd-MMM-yyyy hh:mm:ss tt"));
                            ppeReturnEvent.Add("OrganisationId", retReminder.OrganisationId);

                            _logger.Info($"NSQ Payload for PPE Return Reminder - PPEIssueId: {retReminder.PPEIssueId}, Site: {retReminder.SiteName}");

                            NsqHelper.AddToNSQ(ppeReturnEvent, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"], true);

                            _logger.Info($"Return notification for PPE Issue ID {retReminder.PPEIssueId} successfully pushed to NSQ.");
                            // The event is serialised to JSON after the push, so the log holds its
                            // field values as they stood when it was sent.
                            _logger.Info("NSQ payload for PPE Return: " + JsonConvert.SerializeObject(ppeReturnEvent));
                        }
                    }
                    else
                    {
                        _logger.Info("No PPE return reminders found.");
                    }
                }
                catch (Exception ex)
                {
                    // The exception is logged and not rethrown, so the caller sees a normal return
                    // even when no reminder was pushed.
                    _exceptionLogger.Error(ex, "Error while executing PPEReminderExecute");
                }
            }
        }
    }
}

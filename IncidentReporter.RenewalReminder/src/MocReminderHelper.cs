/*
 * Loads the moc reminders due now and, if there are any, serialises the whole list into one event
 * and publishes it to the notifications topic through NsqHelper. The repo call is awaited, the
 * connection is disposed when the method ends, and any exception, including a publish error
 * rethrown by NsqHelper, is passed to LogError instead of reaching the caller.
 */
using IncidentReporter.RenewalReminder.Models;
using MySql.Data.MySqlClient;
using System;
using System.Configuration;
using System.Linq;
using System.Threading.Tasks;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.API.Handlers;
using Newtonsoft.Json;
using System.Net.Http;
using RestSharp;
using System.Net.Mail;
using IncidentReporter.DAL;


namespace IncidentReporter.RenewalReminder.Helpers
{
    public class MocReminderHelper : PelrivoHelper
    {
        public async Task MocReminderExecuteAsync()
        {
            string connectionString = AppConfig.Get("CONNECTION_STRING");
            using (var conn = new MySqlConnection(connectionString))
            {
                var mocRepo = new MocRepo(conn);

                try
                {
                    LogInfo("Fetching moc reminders for current timestamp...");

                    var nextdateRemindermocList = await mocRepo.GetMocRemindersByCurrentTimestamp();

                    // A null or empty result ends the run before anything is published.
                    if (nextdateRemindermocList == null || nextdateRemindermocList.Count == 0)
                    {
                        LogInfo("No moc reminders found for the current timestamp.");
                        return;
                    }

                    LogInfo("Fetched {0} moc reminders.", nextdateRemindermocList.Count);
                            var guestEvent = new Event(Models.Events.NOTIFICATION_FOR_MOC_REMINDER.ToString());
                            guestEvent.Add("MocReminderNotification", JsonConvert.SerializeObject(nextdateRemindermocList));
                            // The reminder list travels as a JSON string inside the event under
                            // the "MocReminderNotification" key, and the producer is left open for
                            // later publishes.
                            NsqHelper.AddToNSQ(guestEvent, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"], true);
                            LogInfo("Notification successfully pushed to NSQ.");
                }
                catch (Exception ex)
                {
                    LogError(ex);
                }
            }
        }
    }
}

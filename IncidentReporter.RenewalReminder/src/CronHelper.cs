using IncidentReporter.API.Handlers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using NLog;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;

namespace IncidentReporter.RenewalReminder.Helpers
{
    /// <summary>
    /// First job of CRON_EXECUTE: the incident escalations and the periodic reminders that no other
    /// event starts. It queues the scheduled escalations that have fallen due (the escalate_cron
    /// rows an incident's creation scheduled from its division's escalation matrix), then the
    /// escalation mail of each incident whose division's escalation day is today, then the overdue
    /// and return-due PPE reminders. Each part runs to its end before the next starts, and a
    /// failure in one is logged without stopping the others.
    /// </summary>
    public class CronHelper : PelrivoHelper
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// EscalateNotificationType numbers and the channel names of the ESCALATE_NOTIFICATION keys.
        /// </summary>
        private static readonly Dictionary<string, string> Channels = new Dictionary<string, string>
        {
            { ((int)EscalateNotificationType.push_notification).ToString(), "Push" },
            { ((int)EscalateNotificationType.email).ToString(), "Email" },
            { ((int)EscalateNotificationType.whats_app).ToString(), "Whatsapp" },
            { ((int)EscalateNotificationType.sms).ToString(), "SMS" },
            { ((int)EscalateNotificationType.call_out).ToString(), "Call" },
        };

        public void CronExecution()
        {
            _logger.Debug("## Started Cron Execution ##");
            try
            {
                SendDueEscalations();
            }
            catch (Exception ex)
            {
                LogError(ex, null);
            }

            try
            {
                new EscalatedIncidentHelper().SendEscaltedEmail();
            }
            catch (Exception ex)
            {
                LogError(ex, null);
            }

            try
            {
                new PPEReminderHelper().PPEReminderExecute();
            }
            catch (Exception ex)
            {
                LogError(ex, null);
            }
            _logger.Debug("## Ended Cron Execution ##");
        }

        /// <summary>
        /// Publishes one ESCALATE_NOTIFICATION event carrying every due escalation, numbered per
        /// channel from 1 (IncidentID1Email, UserID1Email, ...), in the shape the incident creation
        /// sends its immediate notifications but without IsImmediate; the sender marks each cron row
        /// passed or failed.
        /// </summary>
        private void SendDueEscalations()
        {
            using (var connection = new MySqlConnection(AppConfig.Get("CONNECTION_STRING")))
            {
                var dueCrons = new IncidentsRepo(connection).GetDueEscalationCrons(DateTime.UtcNow);
                if (dueCrons.Count == 0)
                {
                    LogInfo("## No scheduled escalations are due ##", null);
                    return;
                }

                var escalateEvent = new Event(IncidentReporter.API.Models.Events.ESCALATE_NOTIFICATION.ToString());
                foreach (var channelCrons in dueCrons.Where(c => c.NotificationType != null && Channels.ContainsKey(c.NotificationType))
                                                     .GroupBy(c => Channels[c.NotificationType]))
                {
                    string channel = channelCrons.Key;
                    int n = 0;
                    foreach (var cron in channelCrons)
                    {
                        n++;
                        escalateEvent.Add("IncidentID" + n + channel, cron.Id);
                        escalateEvent.Add("IncidentUID" + n + channel, cron.IncidentUid);
                        // E-mail goes to the comma-separated list; the other channels to one user.
                        if (channel == "Email")
                        {
                            escalateEvent.Add("UserID" + n + channel, cron.UserIds);
                            escalateEvent.Add("attachmentCount" + n + channel, cron.ImageCount ?? 0);
                        }
                        else
                        {
                            int userId;
                            int.TryParse((cron.UserIds ?? string.Empty).Split(',')[0].Trim(), out userId);
                            escalateEvent.Add("UserID" + n + channel, userId);
                        }
                        escalateEvent.Add("EscalateCronID" + n + channel, cron.CronId);
                        escalateEvent.Add("EscalateCronType" + n + channel, EscalateType.Escalation.ToString());
                    }
                    escalateEvent.Add("CronCount" + channel, n);
                }

                LogInfo($"## Queueing {dueCrons.Count} due escalations ##", null);
                NsqHelper.AddToNSQ(escalateEvent, ConfigurationManager.AppSettings["ESCALATE_NOTIFICATION_TOPIC_NAME"], true);
            }
        }
    }
}

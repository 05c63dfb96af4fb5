/*
 * Looks up the incidents that the incidents repository reports as due for escalation today and
 * queues one ESCLATED_MAIL notification event per incident on the NSQ notifications topic. The
 * connection is created inside this call and handed to the repository, and the loop pushes events
 * in list order. Any exception from the query or from a push ends the run, so incidents after the
 * failing one are not queued in that run, while those already pushed stay queued.
 */
using IncidentReporter.API;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Helpers;
using IncidentReporter.DAL;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.RenewalReminder.Models;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using NLog;
using NsqSharp;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net.Mail;

namespace IncidentReporter.RenewalReminder.Helpers
{
    /// <summary>
    /// Queues one escalation notification per incident the repository returns for today.
    /// </summary>
    public class EscalatedIncidentHelper : PelrivoHelper
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();
        private static Logger _exceptionLogger = LogManager.GetLogger("ExceptionLogger");
        public void SendEscaltedEmail()
        {
            MySqlConnection connection = new MySqlConnection(AppConfig.Get("CONNECTION_STRING"));
            try
            {
                _logger.Debug("## Started Escalted incident Email Execution ##");
                List<IncidentDBO> incidents = new List<IncidentDBO>();
                incidents = new IncidentsRepo(connection).GetEscalationIncidentToday();
                for (int i = 0; i < incidents.Count; i++)
                {
                    Event notificationObject = new Event(Events.ESCLATED_MAIL.ToString());
                    // Only the incident id is sent; the consumer has to load the rest of the
                    // incident itself.
                    notificationObject.Add("IncidentId", incidents[i].Id);
                    LogInfo("# Pushing Escalated Mail Notification Object to NSQ #", null);
                    LogInfo("NotificationObject: {@Object}", notificationObject);
                    // The topic name comes from the NOTIFICATIONS_TOPIC_NAME app setting and is
                    // read again on every iteration.
                    NsqHelper.AddToNSQ(notificationObject, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"]);
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Could not send Email");
                LogError(ex, null);
                // Returning here skips the Ended debug line, so that line appears only after every
                // incident was queued.
                return;
            }
            _logger.Debug("## Ended Escalted incident Email Execution ##");
            return;
        }
    }
}

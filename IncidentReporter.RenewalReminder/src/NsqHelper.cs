/*
 * Publishes events to NSQ through one static producer shared by every caller in the process.
 * AddToNSQ checks the enable switch in app settings on each call, creates the producer on first
 * use from the host and port settings, and publishes the event as JSON to the given topic. Callers
 * choose whether the producer stays open afterwards; CloseNSQ stops it so the next publish builds
 * a new one.
 */
using IncidentReporter.API.Handlers;
using IncidentReporter.DAL.Models;
using IncidentReporter.RenewalReminder.Models;
using Newtonsoft.Json;
using NLog;
using NsqSharp;
using System;
using System.Configuration;

namespace IncidentReporter.RenewalReminder.Helpers
{
    public class NsqHelper
    {
        private static Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Shared by all callers; null means no producer is open and the next publish creates one.
        /// </summary>
        private static Producer _objProducer = null;

        /// <summary>
        /// Host and port are read once when the class is first used, so changing them later needs a
        /// restart.
        /// </summary>
        private static string _strNSQHost = ConfigurationManager.AppSettings["NSQ_HOST"];
        private static string _strNSQPort = ConfigurationManager.AppSettings["NSQ_PORT"];

        public static void AddToNSQ(Event objEvent, string strTopicName = null, bool blnProduceMore = false)
        {
            try
            {
                
                // Early exit if the notification sender is disabled
                if (!IsNotificationSenderEnabled())
                {
                    _logger.Info("NSQ is disabled, skipping event publishing.");
                    return;
                }
                if (objEvent != null)
                {
                    // Initialize producer only once
                    _objProducer = _objProducer ?? new Producer($"{_strNSQHost}:{_strNSQPort}");
                    var eventAsString = JsonConvert.SerializeObject(objEvent);
                    { _objProducer.Publish(strTopicName, eventAsString); }
                    // When more publishes are expected the producer stays open; otherwise it is
                    // stopped and cleared here.
                    if (!blnProduceMore)
                    {
                        CloseNSQ();
                    }
                }

            }
            catch (Exception ex)
            {
                // Publish failures are logged and rethrown, so callers can tell that a message was
                // not sent.
                _logger.Error(ex);
                // The error is rethrown after logging, so each reminder helper's own catch decides
                // what happens next.
                throw;
            }
        }

        public static void CloseNSQ()
        {
            // Clearing the field after Stop lets AddToNSQ build a fresh producer next time, and
            // calling this with none open does nothing.
            if (_objProducer != null)
            {
                _objProducer.Stop();
                _objProducer = null;
            }
        }

        private static bool IsNotificationSenderEnabled()
        {
            string providerStatus = ConfigurationManager.AppSettings["NOTIFICATION_SENDER_ENABLED"];
            // Only the text "true", in any case, enables sending; a missing key or any other value
            // disables it.
            return string.Equals(providerStatus, "true", StringComparison.OrdinalIgnoreCase);
        }
    }
}

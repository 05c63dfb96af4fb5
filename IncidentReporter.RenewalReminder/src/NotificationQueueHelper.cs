/*
 * Drives a database-backed notification queue: each run loads queue items through OrganisationRepo
 * and moves each one through a status machine. Pending items are marked Processing, their stored
 * JSON is deserialised as an Event and pushed to NSQ on the item's own topic, and then they are
 * marked processed. A failed push raises the retry count and marks the item Failed, or Dead once
 * the count reaches 5. Failed items below that limit are sent again, Processing items untouched
 * for over 30 minutes go back to Pending, and Dead items are left alone. Errors are logged per
 * item, so one bad item does not stop the rest.
 */
using IncidentReporter.API.Handlers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using NLog;
using System;

namespace IncidentReporter.RenewalReminder.Helpers
{
    public class NotificationQueueHelper
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private static NLog.Logger _exceptionLogger = LogManager.GetLogger("ExceptionLogger");

        /// <summary>
        /// Processes the notification queue items returned by the repository,
        /// pushing them to NSQ for further processing.
        /// </summary>
        public void ProcessPendingNotifications()
        {
            string conStr = AppConfig.Get("CONNECTION_STRING");
            MySqlConnection conn = new MySqlConnection(conStr);

            // This catch only sees failures from building the repository or loading the list;
            // errors for a single item are caught in ProcessNotification.
            try
            {
                OrganisationRepo organisationRepo = new OrganisationRepo(conStr);
                var notifications = organisationRepo.GetPendingNotificationQueueItems();

                foreach (var notification in notifications)
                {
                    ProcessNotification(notification, organisationRepo);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        private static void ProcessNotification(NotificationQueue notification, OrganisationRepo organisationRepo)
        {
            try
            {
                // Any status not listed in the switch is left unchanged.
                switch (notification.QueueStatus)
                {
                    case NotificationQueueStatus.Pending:
                        ProcessPending(notification, organisationRepo);
                        break;
                    case NotificationQueueStatus.Processing:
                        HandleProcessing(notification, organisationRepo);
                        break;
                    case NotificationQueueStatus.Failed:
                        ProcessFailed(notification, organisationRepo);
                        break;
                    case NotificationQueueStatus.Dead:
                        // DEAD -> exhausted all retries; do nothing
                        break;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        private static void ProcessPending(NotificationQueue notification, OrganisationRepo organisationRepo)
        {
            // Marking Processing before the push lets a later run find an item stuck mid-send. If
            // this update throws, ProcessNotification logs it and no retry is counted.
            organisationRepo.UpdateQueueStatus(notification.Id, NotificationQueueStatus.Processing);

            try
            {
                var eventDetails = JsonConvert.DeserializeObject<Event>(notification.EventJson);

                NsqHelper.AddToNSQ(eventDetails, notification.TopicName, false);

                // Reached only if the push did not throw. If this update throws, HandleFailure
                // records the item as failed even though the event was already pushed, so it can
                // be sent again.
                organisationRepo.MarkNotificationProcessed(notification.Id);
            }
            catch (System.Exception ex)
            {
                HandleFailure(notification, ex, organisationRepo);
            }
        }

        private static void ProcessFailed(NotificationQueue notification, OrganisationRepo organisationRepo)
        {
            // Example: RetryCount 5 goes straight to Dead without a send; RetryCount 4 gets one
            // more attempt, and if that fails, HandleFailure computes 5 and marks it Dead.
            if (notification.RetryCount >= 5)
            {
                organisationRepo.UpdateQueueStatus(notification.Id, NotificationQueueStatus.Dead);
            }
            else
            {
                ProcessPending(notification, organisationRepo);
            }
        }

        private static void HandleProcessing(NotificationQueue notification, OrganisationRepo organisationRepo)
        {
            // An item with no ModifiedOn is never reset and stays in Processing. The check
            // compares against DateTime.UtcNow, so ModifiedOn is assumed to be UTC.
            if (notification.ModifiedOn.HasValue)
            {
                // If processing has been stuck for 30+ minutes, reset to Pending for retry
                if (notification.ModifiedOn.Value.AddMinutes(30) < DateTime.UtcNow)
                {
                    organisationRepo.UpdateQueueStatus(notification.Id, NotificationQueueStatus.Pending);
                }
            }
        }

        private static void HandleFailure(NotificationQueue notification, Exception ex, OrganisationRepo organisationRepo)
        {
            // The failure being handled counts as one more attempt. The full exception text,
            // including the stack trace, is stored with the item.
            int retryCount = notification.RetryCount + 1;

            if (retryCount >= 5)
            {
                // All retries exhausted
                organisationRepo.MarkNotificationDead(notification.Id, retryCount, ex.ToString());
            }
            else
            {
                // Retry again
                organisationRepo.MarkNotificationFailed(notification.Id, retryCount, ex.ToString());
            }
        }
    }
}

/*
 * Publishes events as JSON to NSQ topics through one shared static producer. In the Event overload
 * and the list overload, events for organisations that limit notifications to a daily time window
 * are handled differently outside that window: they are stored in a notification queue table,
 * scheduled for the window's next start, instead of being published. Each publishing method first
 * checks the NOTIFICATION_SENDER_ENABLED setting and returns unless it equals "true", ignoring
 * case. The producer is created lazily from NSQ_HOST and NSQ_PORT and stopped by CloseNSQ, so a
 * run of calls passing blnProduceMore true must end with one that closes it. Exceptions are logged
 * and not rethrown.
 */
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Services;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.NotificationOrchestrator;
using IncidentReporter.DAL.Repositories;
using Newtonsoft.Json;
using NLog;
using NsqSharp;
using System;
using System.Configuration;
using System.Linq;
using System.Collections.Generic;
using System.Web.Http;
using System.Transactions;

// Concrete Helpers for NSQ
namespace IncidentReporter.API.Helpers
{
	/// <summary>
	/// The class holds no instance state: the producer and the configuration values are static
	/// fields shared by every caller in the process.
	/// </summary>
	public class NsqHelper
	{
        private static Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Shared producer, where null means no connection is open. Each publishing path creates it
        /// on demand, and CloseNSQ stops it and sets it back to null.
        /// </summary>
        private static Producer _objProducer = null;

        /// <summary>
        /// These settings are read once, when the class is first used, and together form the
        /// "host:port" address given to every new Producer.
        /// </summary>
        private static string _strNSQHost = ConfigurationManager.AppSettings["NSQ_HOST"];
        private static string _strNSQPort = ConfigurationManager.AppSettings["NSQ_PORT"];

        /// <summary>
        /// Publishes one Event unless sending is disabled, the event is null, or
        /// ShouldQueueNotificationV1 has stored it for later. When orgId is supplied, it overrides
        /// any organisation id found in the event arguments.
        /// </summary>
        public static void AddToNSQ(Event objEvent, string strTopicName = null, bool blnProduceMore = false, int? orgId = null) // used to add messages to NSQ
        {
            try
            {
                if (!IsNotificationSenderEnabled())
                {
                    _logger.Info("NSQ is disabled, skipping event publishing.");
                    return;
                }

                // A null event is dropped before any database work is done.
                if (objEvent == null) { return; }

                // A repository is created for each call from the CONNECTION_STRING connection and
                // is used only for the time-window check.
                OrganisationRepo organisationsRepo = new OrganisationRepo(AppConfig.Conn("CONNECTION_STRING"));

                if (ShouldQueueNotificationV1(objEvent, strTopicName, organisationsRepo, orgId))
                {
                    return;
                }

                if (objEvent != null)
                {
                    // The producer is opened lazily; an earlier call that passed blnProduceMore
                    // true leaves it open, and it is reused here.
                    if (_objProducer == null) { _objProducer = new Producer($"{_strNSQHost}:{_strNSQPort}"); }

                    string msg = JsonConvert.SerializeObject(objEvent);

                    _objProducer.Publish(strTopicName, msg);
                    if (!blnProduceMore) // if this is the last message to be produced, close the NSQ connection
                    {
                        CloseNSQ();
                    }
                }
            }
            catch (Exception ex)
            {
                // Connection, publish and queue-insert failures all end here, so the caller gets
                // no sign that the event was not sent.
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// Publishes a single orchestrator request with no time-window check. When the request has
        /// no NotificationContext and an organisation id can be found, the context is filled in
        /// first.
        /// </summary>
        public static void AddToNSQ(NotificationOrchestratorRequestDto objEvent, string strTopicName = null, bool blnProduceMore = false) // used to add messages to NSQ
        {
            try
            {
                if (!IsNotificationSenderEnabled())
                {
                    _logger.Info("NSQ is disabled, skipping orchestrator event publishing.");
                    return;
                }

                if (objEvent != null)
                {
                    // The context is built before serialising so that it is part of the published
                    // JSON.
                    EnrichNotificationContext(objEvent);

                    if (_objProducer == null) { _objProducer = new Producer($"{_strNSQHost}:{_strNSQPort}"); }

                    string msg = JsonConvert.SerializeObject(objEvent);

                    _objProducer.Publish(strTopicName, msg);
                    if (!blnProduceMore) // if this is the last message to be produced, close the NSQ connection
                    {
                        CloseNSQ();
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }



        /// <summary>
        /// Publishes each request over one producer, skipping null entries and any that
        /// ShouldQueueNotificationV2 stored for later. The producer is closed once after the loop
        /// unless blnProduceMore is true. A null list throws inside the try block and is only
        /// logged.
        /// </summary>
        public static void AddToNSQ(List<NotificationOrchestratorRequestDto> objEvents, string strTopicName = null, bool blnProduceMore = false) // used to add messages to NSQ
        {
            try
            {
                if (!IsNotificationSenderEnabled())
                {
                    _logger.Info("NSQ is disabled, skipping orchestrator events publishing.");
                    return;
                }

                // One repository serves the whole batch; each item's organisation settings are
                // read through it.
                OrganisationRepo organisationsRepo = new OrganisationRepo(AppConfig.Conn("CONNECTION_STRING"));

                if (_objProducer == null)
                {
                    _objProducer = new Producer($"{_strNSQHost}:{_strNSQPort}");
                }

                foreach (NotificationOrchestratorRequestDto objEvent in objEvents)
                {
                    if (objEvent == null)
                    {
                        continue;
                    }

                    // Enrichment runs before the queue check, so a queued item's stored JSON also
                    // carries the built context.
                    EnrichNotificationContext(objEvent);

                    if (ShouldQueueNotificationV2(objEvent, strTopicName, organisationsRepo))
                    {
                        continue;
                    }

                    if (objEvent != null)
                    {
                        string msg = JsonConvert.SerializeObject(objEvent);

                        _objProducer.Publish(strTopicName, msg);
                    }
                }

                // Closing once after the loop, instead of after each message, keeps one connection
                // for the whole batch.
                if (!blnProduceMore) 
                {
                    CloseNSQ();
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// Stops the shared producer and clears the field so the next publish opens a fresh one.
        /// When nothing is open, the call does nothing.
        /// </summary>
        public static void CloseNSQ()
        {
            if (_objProducer != null)
            {
                _objProducer.Stop();
                _objProducer = null;
            }
        }

        private static bool IsNotificationSenderEnabled()
        {
            // Any other value, including a missing setting, disables every publishing method.
            return string.Equals(ConfigurationManager.AppSettings["NOTIFICATION_SENDER_ENABLED"], "true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Serialises any object and publishes it with no organisation, window or context handling.
        /// It always closes the producer afterwards, including one left open by an earlier call
        /// that passed blnProduceMore true.
        /// </summary>
        public static void PublishRawJson(object objEvent, string strTopicName) // used to add messages to NSQ
        {
            try
            {
                if (!IsNotificationSenderEnabled())
                {
                    _logger.Info("NSQ is disabled, skipping raw event publishing.");
                    return;
                }

                if (objEvent != null)
                {
                    if (_objProducer == null) { _objProducer = new Producer($"{_strNSQHost}:{_strNSQPort}"); }

                    string msg = JsonConvert.SerializeObject(objEvent);

                    _objProducer.Publish(strTopicName, msg);

                    CloseNSQ();                    
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// Returns true only when the event was stored in the notification queue. Every other path,
        /// including a failed insert, returns false, so the caller publishes at once. Checks run in
        /// this order: organisation id, settings present, priority event name, window present,
        /// restriction enabled, current time inside the window.
        /// </summary>
        private static bool ShouldQueueNotificationV1(Event objEvent, string topicName, OrganisationRepo organisationsRepo, int? orgId = null)
        {
            // An explicit orgId wins; otherwise the first OrganisationId or OrgId argument that
            // parses as an int is used.
            var resolvedOrgId = orgId ?? GetOrganisationIdFromEventV1(objEvent);

            if (!resolvedOrgId.HasValue)
            {
                return false;
            }

            AdditionalSettings additionalSettings = organisationsRepo.GetAdditionalSettings(resolvedOrgId.Value);

            if (additionalSettings == null)
            {
                return false;
            }

            // Priority events are published at once, even while the time restriction is on and the
            // current time is outside the window.
            if (IsPriorityNotification(objEvent, additionalSettings))
            {
                _logger.Info($"Priority notification detected. EventName: {objEvent.EventName}. Bypassing notification time window Validation.");
                return false;
            }

            NotificationTimeWindow notificationWindow = additionalSettings.NotificationTimeWindow;

            if (notificationWindow == null)
            {
                return false;
            }

            if (!notificationWindow.NotificationTimeRestrictionEnabled)
            {
                return false;
            }

            if (IsCurrentTimeWithinWindow(notificationWindow))
            {
                _logger.Info($"Notification is within the configured time window. OrgId: {resolvedOrgId.Value}");
                return false;
            }

            _logger.Info($"Notification is outside configured time window. OrgId: {resolvedOrgId.Value}");

            // The record keeps the topic and the fully serialised event so they can be published
            // later. ScheduledFor is the next UTC occurrence of the window start.
            NotificationQueue queue = new NotificationQueue
            {
                OrgId = resolvedOrgId.Value,
                TopicName = topicName,
                EventName = objEvent.EventName,
                EventJson = JsonConvert.SerializeObject(objEvent),
                ScheduledFor = GetNextNotificationWindowStartUtc(notificationWindow.StartTime),
                QueueStatus = NotificationQueueStatus.Pending,
                RetryCount = 0,
                LastError = null,
                ProcessedOn = null,
                CreatedBy = 1,
                ModifiedBy = 1,
                CreatedOn = DateTime.UtcNow,
                ModifiedOn = DateTime.UtcNow,
                Status = RecordStatus.Active

            };

            // A return value of zero or less counts as a failed insert, and the event then falls
            // back to immediate publishing.
            if (organisationsRepo.InsertNotificationQueue(queue) <= 0)
            {
                _logger.Warn("Failed to queue notification. Publishing normally.");
                return false;
            }

            _logger.Info($"Notification queued successfully. EventName: {objEvent.EventName}");
            return true;
        }

        /// <summary>
        /// Scans the arguments in order and returns the first OrganisationId or OrgId key (matched
        /// ignoring case) whose value text parses as an int. A matching key with an unparsable
        /// value is skipped, and the scan continues.
        /// </summary>
        private static int? GetOrganisationIdFromEventV1(Event objEvent)
        {
            if (objEvent == null || objEvent.EventArgs == null)
            {
                return null;
            }

            foreach (var arg in objEvent.EventArgs)
            {
                if (arg.Key.Equals("OrganisationId", StringComparison.OrdinalIgnoreCase) ||
                    arg.Key.Equals("OrgId", StringComparison.OrdinalIgnoreCase))
                {
                    if (arg.Value != null && int.TryParse(arg.Value.ToString(), out int orgId))
                    {
                        return orgId;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Reads "orgId" and falls back to "organisationId" only when "orgId" is absent. If "orgId"
        /// is present but does not parse, the fallback is not tried and null is returned.
        /// </summary>
        private static int? GetOrganisationIdFromEventV2(NotificationOrchestratorRequestDto objEvent)
        {
            if (objEvent?.EntityContext?.Parameters == null)
            {
                return null;
            }

            if (!objEvent.EntityContext.Parameters.TryGetValue("orgId", out var orgIdValue))
            {
                objEvent.EntityContext.Parameters.TryGetValue("organisationId", out orgIdValue);
            }

            if (!string.IsNullOrWhiteSpace(orgIdValue) && int.TryParse(orgIdValue, out var orgId))
            {
                return orgId;
            }

            return null;
        }

        /// <summary>
        /// An existing NotificationContext is left untouched. A new one is built only when an
        /// organisation id is found, with ModuleId defaulting to 0 when it is null.
        /// </summary>
        private static void EnrichNotificationContext(NotificationOrchestratorRequestDto objEvent)
        {
            if (objEvent.NotificationContext != null)
            {
                return;
            }

            var orgId = GetOrganisationIdFromEventV2(objEvent);

            if (!orgId.HasValue)
            {
                return;
            }

            objEvent.NotificationContext = new NotificationContextBuilder().Build(
                orgId.Value,
                objEvent.ModuleId ?? 0,
                objEvent.EntityType,
                GetEntityIdFromEventV2(objEvent),
                objEvent.EntityContext?.Parameters
            );
        }

        /// <summary>
        /// Tries the names in the listed order and returns the first value that parses to a
        /// positive int. For example, entityId "0" with firId "42" yields 42. When a key is
        /// missing, FirstOrDefault returns a default pair with a null value, which TryParse
        /// rejects.
        /// </summary>
        private static int? GetEntityIdFromEventV2(NotificationOrchestratorRequestDto objEvent)
        {
            if (objEvent.EntityContext?.Parameters == null)
            {
                return null;
            }

            string[] parameterNames = new[]
            {
                "entityId",
                "recordId",
                "auditId",
                "actionTrackerId",
                "firId",
                "investigationId",
                "visitorManagementId",
                "safetyKaizenId",
                "inspectionId",
                "inspectionV2Id",
                "workPermitId",
                "hiraId",
                "mocId",
                "pmcId",
                "pssrId",
                "preventiveMaintenanceId",
                "qualityManagementId",
                "safetyAlertId"
            };

            foreach (string parameterName in parameterNames)
            {
                var parameter = objEvent.EntityContext.Parameters.FirstOrDefault(candidate =>
                    string.Equals(candidate.Key, parameterName, StringComparison.OrdinalIgnoreCase));

                if (int.TryParse(parameter.Value, out var entityId) && entityId > 0)
                {
                    return entityId;
                }
            }

            return null;
        }

        /// <summary>
        /// Compares the UTC time of day with the window bounds, and both ends are inclusive. When
        /// start is later than end, the window crosses midnight: with start 22:00 and end 06:00,
        /// both 23:30 and 05:00 are inside, while 12:00 is outside.
        /// </summary>
        private static bool IsCurrentTimeWithinWindow(NotificationTimeWindow notificationWindow)
        {
            if (notificationWindow == null)
            {
                return true;
            }

            TimeSpan startTime = notificationWindow.StartTime;
            TimeSpan endTime = notificationWindow.EndTime;
            TimeSpan currentTime = DateTime.UtcNow.TimeOfDay;

            if (startTime <= endTime)
            {
                return currentTime >= startTime && currentTime <= endTime;
            }

            return currentTime >= startTime || currentTime <= endTime;
        }

        /// <summary>
        /// True when the event name matches any non-blank configured priority name, ignoring case.
        /// </summary>
        private static bool IsPriorityNotification(Event objEvent, AdditionalSettings additionalSettings)
        {
            if (objEvent == null || string.IsNullOrWhiteSpace(objEvent.EventName) || additionalSettings == null ||
                additionalSettings.PriorityNotificationEventNames == null ||
                additionalSettings.PriorityNotificationEventNames.Count == 0)
            {
                return false;
            }

            return additionalSettings.PriorityNotificationEventNames.Exists(x =>
                !string.IsNullOrWhiteSpace(x) && x.Equals(objEvent.EventName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns today's UTC date plus startTime, or the same time tomorrow if that moment is not
        /// in the future. At 15:00 UTC, a start of 09:00 gives tomorrow at 09:00, and a start of
        /// 18:00 gives today at 18:00.
        /// </summary>
        private static DateTime GetNextNotificationWindowStartUtc(TimeSpan startTime)
        {
            DateTime currentTimeUtc = DateTime.UtcNow;
            DateTime scheduledTimeUtc = currentTimeUtc.Date.Add(startTime);

            if (scheduledTimeUtc <= currentTimeUtc)
            {
                scheduledTimeUtc = scheduledTimeUtc.AddDays(1);
            }

            return scheduledTimeUtc;
        }

        /// <summary>
        /// Runs the same checks and builds the same queue record as ShouldQueueNotificationV1, with
        /// three differences: there is no priority-name bypass, the organisation id comes only from
        /// the request parameters, and EntityType is stored as the event name.
        /// </summary>
        private static bool ShouldQueueNotificationV2(
                    NotificationOrchestratorRequestDto objEvent,
                    string topicName,
                    OrganisationRepo organisationsRepo)
        {
            int? orgId = GetOrganisationIdFromEventV2(objEvent);

            if (!orgId.HasValue)
            {
                return false;
            }

            AdditionalSettings additionalSettings = organisationsRepo.GetAdditionalSettings(orgId.Value);

            if (additionalSettings == null)
            {
                return false;
            }

            NotificationTimeWindow notificationWindow = additionalSettings.NotificationTimeWindow;

            if (notificationWindow == null)
            {
                return false;
            }

            if (!notificationWindow.NotificationTimeRestrictionEnabled)
            {
                return false;
            }

            if (IsCurrentTimeWithinWindow(notificationWindow))
            {
                _logger.Info($"Notification is within the configured time window. OrgId: {orgId.Value}");
                return false;
            }

            _logger.Info($"Notification is outside configured time window. OrgId: {orgId.Value}");

            NotificationQueue queue = new NotificationQueue
            {
                OrgId = orgId.Value,
                TopicName = topicName,
                EventName = objEvent.EntityType,
                EventJson = JsonConvert.SerializeObject(objEvent),
                ScheduledFor = GetNextNotificationWindowStartUtc(notificationWindow.StartTime),
                QueueStatus = NotificationQueueStatus.Pending,
                RetryCount = 0,
                LastError = null,
                ProcessedOn = null,
                CreatedBy = 1,
                ModifiedBy = 1,
                CreatedOn = DateTime.UtcNow,
                ModifiedOn = DateTime.UtcNow,
                Status = RecordStatus.Active
            };

            if (organisationsRepo.InsertNotificationQueue(queue) <= 0)
            {
                _logger.Warn("Failed to queue notification. Publishing normally.");
                return false;
            }

            _logger.Info($"Notification queued successfully. EntityType: {objEvent.EntityType}");
            return true;
        }
    }
}

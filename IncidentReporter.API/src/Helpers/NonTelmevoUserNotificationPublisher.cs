/*
 * Checks notification entries taken from a checks payload and queues them, with recipients
 * resolved from that payload, to a notifications orchestrator. Validate parses the entries up to a
 * configured cap, then tests each entry against its template from NotificationsRepo. Publish takes
 * entries such as those Validate returns and keeps the ones for the given trigger. It resolves
 * their recipients against one recipient budget shared by all entries, logs the results, and sends
 * one request per entry that has recipients to the configured topic in a single NsqHelper.AddToNSQ
 * call. Exceptions in Publish are logged and never rethrown.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.NotificationOrchestrator;
using IncidentReporter.DAL.Repositories;
using Newtonsoft.Json.Linq;
using NLog;

namespace IncidentReporter.API.Helpers
{
    public class NonTelmevoUserNotificationPublisher
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        private const string MaxEntriesConfigKey = "NON_TELMEVO_NOTIFICATION_MAX_ENTRIES";
        private const string MaxRecipientsConfigKey = "NON_TELMEVO_NOTIFICATION_MAX_RECIPIENTS";

        private readonly string _connectionString;

        public NonTelmevoUserNotificationPublisher(string connectionString)
        {
            _connectionString = connectionString;
        }

        /// <summary>
        /// A missing, non-numeric, zero or negative setting falls back to the default, e.g. "0" or
        /// "abc" gives defaultValue.
        /// </summary>
        private static int ReadLimit(string key, int defaultValue)
        {
            var raw = ConfigurationManager.AppSettings[key];
            return int.TryParse(raw, out var v) && v > 0 ? v : defaultValue;
        }

        /// <summary>
        /// Returns null when every entry passes, otherwise the first error message. The entries
        /// output is always set to the parsed list, even when an error is returned.
        /// </summary>
        public string Validate(JToken checks, int orgId, IEnumerable<string> allowedEntityTypes,
            out List<NonTelmevoUserNotificationDto> entries)
        {
            var parsed = NonTelmevoUserNotificationHelper.Parse(checks, ReadLimit(MaxEntriesConfigKey, NonTelmevoUserNotificationHelper.DefaultMaxEntries));
            entries = parsed.Entries;

            // With no parsed entries, this returns the parser's error, which may be null.
            if (parsed.Error != null || entries.Count == 0)
            {
                return parsed.Error;
            }

            var allowed = new HashSet<string>(allowedEntityTypes ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            var repo = new NotificationsRepo(_connectionString);
            // Each template Id is loaded at most once per call, and a null (missing) result is
            // cached as well.
            var templateCache = new Dictionary<int, NotificationTemplateDBO>();

            foreach (var entry in entries)
            {
                if (!templateCache.TryGetValue(entry.TemplateId, out var template))
                {
                    template = repo.GetNotificationTemplateById(entry.TemplateId);
                    templateCache[entry.TemplateId] = template;
                }

                // A template passes only if it exists, is Active, has no organisation or matches
                // orgId, and has an entity type in the allowed set. An empty allowed set accepts
                // any type, and a null EntityType passes a non-empty set only if it contains "".
                var valid = template != null
                            && template.Status == (int)RecordStatus.Active
                            && (!template.OrganisationId.HasValue || template.OrganisationId == orgId)
                            && (allowed.Count == 0 || allowed.Contains(template.EntityType ?? string.Empty));

                if (!valid)
                {
                    // All four failures above produce this same "not found" message, and checking
                    // stops at the first failing entry.
                    return $"{"NonTelmevoUserNotifications"}: notification " +
                           $"template {entry.TemplateId} was not found.";
                }

                // Only the template's channel is normalised; the entry's channel is compared as it
                // is.
                if (NonTelmevoUserNotificationHelper.NormaliseChannel(template.Channel) != entry.NotificationChannel)
                {
                    return $"{"NonTelmevoUserNotifications"}: notification " +
                           $"template {entry.TemplateId} is not a " +
                           $"{entry.NotificationChannel} template.";
                }
            }

            return null;
        }

        public void Publish(List<NonTelmevoUserNotificationDto> entries, string trigger, JToken checks,
            string entityType, int moduleId, int entityId, Dictionary<string, string> contextParams)
        {
            try
            {
                var matching = NonTelmevoUserNotificationHelper.ForTrigger(entries, trigger);
                if (matching.Count == 0)
                {
                    return;
                }

                // The budget shrinks as entries consume it, e.g. a limit of 50 with 30 recipients
                // resolved for the first entry leaves 20 for the next.
                var remaining = ReadLimit(MaxRecipientsConfigKey, NonTelmevoUserNotificationHelper.DefaultMaxRecipients);
                var orchestratorRequests = new List<NotificationOrchestratorRequestDto>();

                foreach (var entry in matching)
                {
                    var resolved = NonTelmevoUserNotificationHelper.ResolveRecipients(entry, checks, remaining);
                    var dropped = resolved.DroppedMasked;
                    var recipients = resolved.Recipients;
                    remaining -= recipients.Count;

                    if (dropped.Count > 0)
                    {
                        Logger.Warn(
                            $"Non-TELMEVO notification: dropped {dropped.Count} recipient(s) for " +
                            $"{entityType} {entityId}, section {entry.SourceSectionId}, " +
                            $"template {entry.TemplateId}: {string.Join(", ", dropped)}");
                    }

                    // Entries left with no recipients produce no request, though any dropped
                    // recipients above have still been logged.
                    if (recipients.Count == 0)
                    {
                        continue;
                    }

                    // Recipient addresses are logged only in masked form.
                    Logger.Info(
                        $"Non-TELMEVO notification: {recipients.Count} recipient(s) for " +
                        $"{entityType} {entityId}, trigger {trigger}, section " +
                        $"{entry.SourceSectionId}, {entry.NotificationChannel} template " +
                        $"{entry.TemplateId}: " +
                        $"{string.Join(", ", recipients.Select(r => NonTelmevoUserNotificationHelper.Mask(r.Address)))}");

                    orchestratorRequests.Add(new NotificationOrchestratorRequestDto
                    {
                        TemplateId = entry.TemplateId,
                        EntityType = entityType,
                        ModuleId = moduleId,
                        EntityContext = new EntityContextDto
                        {
                            Parameters = new Dictionary<string, string>(contextParams ?? new Dictionary<string, string>())
                        },
                        NonTelmevoRecipients = recipients,
                        Metadata = new Dictionary<string, string>
                        {
                            { "nonTelmevoSourceSectionId", entry.SourceSectionId },
                            { "nonTelmevoTrigger", entry.Trigger }
                        }
                    });
                }

                // If no entry produced a request, nothing is sent to the queue.
                if (orchestratorRequests.Count == 0)
                {
                    return;
                }

                var topic = ConfigurationManager.AppSettings["NOTIFICATIONS_ORCHESTRATOR_TOPIC_NAME"];
                NsqHelper.AddToNSQ(orchestratorRequests, topic, false);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, $"Non-TELMEVO notification publish failed for {entityType} {entityId}");
            }
        }
    }
}

/*
 * Builds JSON payloads that describe a record's state and the actor IDs attached to it, and sends
 * them to a Timer Engine HTTP service. For events, CreateChecksSourcePayload builds the source
 * payload and PublishChecksEventInBackground wraps it in a DTO. PublishEventsInBackground then
 * drops null events, swaps legacy triggers for the payload's currentState, and hands the list to
 * TracedTask.Run so PublishEventsAsync can POST every event in one request.
 * CreateOrUpdateInspectionFrequencyRuleAsync is a separate awaited call that upserts a frequency
 * rule and returns its id, or null on any failure. Both HTTP paths read the base URL, the optional
 * API key and the timeout from AppConfig on each call.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using IncidentReporter.API.Models;
using IncidentReporter.API.Handlers;

namespace IncidentReporter.API.Helpers
{
    public static class TimerEngineHelper
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Null strings become empty strings. Actor IDs start from those found in the checks, and
        /// then each usable entry of actorContext replaces the key of the same name. Example: the
        /// checks yield {"assignee":[3]} and actorContext holds "assignee" → [5,5,0], so the result
        /// is "assignee":[5]. An entry with a blank key, a null list or no positive IDs is skipped,
        /// so it cannot wipe out IDs taken from the checks.
        /// </summary>
        public static JObject CreateChecksSourcePayload(
            string moduleName,
            string currentState,
            string action,
            JToken checks,
            IDictionary<string, List<int>> actorContext = null)
        {
            var payload = new JObject
            {
                ["moduleName"] = moduleName ?? string.Empty,
                ["currentState"] = currentState ?? string.Empty,
                ["action"] = action ?? string.Empty
            };

            // A JSON null token is left out rather than written as "checks": null. DeepClone keeps
            // later changes to the caller's token out of the payload.
            if (checks != null && checks.Type != JTokenType.Null)
            {
                payload["checks"] = checks.DeepClone();
            }

            // This reads the caller's original token, not the clone. It yields an empty object
            // when checks is not a JSON object.
            var resolvedActorContext = ResolveActorContextFromChecks(checks);

            if (actorContext != null)
            {
                foreach (var actor in actorContext)
                {
                    if (string.IsNullOrWhiteSpace(actor.Key) || actor.Value == null)
                        continue;

                    var uniqueValues = actor.Value
                        .Where(id => id > 0)
                        .Distinct()
                        .ToArray();

                    if (uniqueValues.Length == 0)
                        continue;

                    // This replaces any list already found under this key in the checks; the two
                    // are not merged.
                    resolvedActorContext[actor.Key] = JArray.FromObject(uniqueValues);
                }
            }

            // The actorContext property is left out when no key survived.
            if (resolvedActorContext.Properties().Any())
            {
                payload["actorContext"] = resolvedActorContext;
            }

            return payload;
        }

        /// <summary>
        /// Returns with a warning, and sends nothing, when the organisation, module or record id is
        /// not positive or the payload is null. A default(DateTime) event time becomes the current
        /// UTC time, and a blank timezone becomes "UTC". The trigger given here can still be
        /// replaced by ResolveStateBasedTriggerEvent before sending.
        /// </summary>
        public static void PublishChecksEventInBackground(
            int organisationId,
            int sourceModuleId,
            int sourceRecordId,
            string sourceRecordUid,
            string triggerEvent,
            int? currentStatusId,
            int? categoryId,
            int? siteId,
            DateTime eventTimeUtc,
            string timezone,
            int requestedBy,
            JObject sourcePayload)
        {
            if (organisationId <= 0 || sourceModuleId <= 0 || sourceRecordId <= 0 || sourcePayload == null)
            {
                Logger.Warn("Skipping Timer Engine event because required module or record context is missing.");
                return;
            }

            PublishEventsInBackground(new TimerEngineEventRequestDto
            {
                OrganisationId = organisationId,
                SourceModuleId = sourceModuleId,
                SourceRecordId = sourceRecordId,
                SourceRecordUid = sourceRecordUid,
                TriggerEvent = triggerEvent,
                CurrentStatusId = currentStatusId,
                CategoryId = categoryId,
                SiteId = siteId,
                EventTime = eventTimeUtc == default(DateTime) ? DateTime.UtcNow : eventTimeUtc,
                Timezone = string.IsNullOrWhiteSpace(timezone) ? "UTC" : timezone,
                RequestedBy = requestedBy,
                SourcePayload = sourcePayload
            });
        }

        /// <summary>
        /// Walks Sections[].Checks[] and keeps only checks whose
        /// CheckConfiguration.ModuleAssociationConfiguration has isActorContextIdentifier parsing
        /// as true and a non-blank actorKey. Property names are matched case-sensitively. When two
        /// checks share an actorKey, the later one replaces the earlier.
        /// </summary>
        private static JObject ResolveActorContextFromChecks(JToken checks)
        {
            var actorContext = new JObject();

            if (checks == null || checks.Type != JTokenType.Object)
            {
                return actorContext;
            }

            var sections = checks["Sections"] as JArray;
            if (sections == null)
            {
                return actorContext;
            }

            foreach (var section in sections)
            {
                if (section == null || section.Type != JTokenType.Object)
                {
                    continue;
                }

                var checkItems = section["Checks"] as JArray;
                if (checkItems == null)
                {
                    continue;
                }

                foreach (var check in checkItems)
                {
                    if (check == null || check.Type != JTokenType.Object)
                    {
                        continue;
                    }

                    var checkConfiguration = check["CheckConfiguration"] as JObject;
                    var moduleAssociationConfiguration = checkConfiguration?["ModuleAssociationConfiguration"] as JObject;

                    var isActorContextIdentifier = false;
                    // A JSON boolean true prints as "True", which bool.TryParse accepts. A missing
                    // or non-boolean value leaves the flag false, and the check is skipped.
                    bool.TryParse(moduleAssociationConfiguration?["isActorContextIdentifier"]?.ToString(), out isActorContextIdentifier);

                    if (!isActorContextIdentifier || moduleAssociationConfiguration == null)
                    {
                        continue;
                    }

                    var actorKey = moduleAssociationConfiguration["actorKey"]?.ToString();
                    if (string.IsNullOrWhiteSpace(actorKey))
                    {
                        continue;
                    }

                    var valueToken = check["Value"];
                    // A single scalar Value is wrapped in an array, and a missing Value gives an
                    // empty array, which adds no key.
                    var values = valueToken as JArray ?? (valueToken != null ? new JArray { valueToken } : new JArray());

                    // Tokens that are not integers map to 0 and are dropped with the non-positive
                    // IDs. Example: ["7","7","x",0] gives [7].
                    var ids = values
                        .Select(token => int.TryParse(token?.ToString(), out var parsed) ? parsed : 0)
                        .Where(userId => userId > 0)
                        .Distinct()
                        .ToArray();

                    if (ids.Length > 0)
                    {
                        actorContext[actorKey] = JArray.FromObject(ids);
                    }
                }
            }

            return actorContext;
        }

        /// <summary>
        /// An empty or all-null sequence is only logged. The caller gets no result and no
        /// exception: publish failures inside the task are logged, not rethrown.
        /// </summary>
        public static void PublishEventsInBackground(IEnumerable<TimerEngineEventRequestDto> events)
        {
            var eventList = events?
                .Where(e => e != null)
                .ToList();

            if (eventList == null || !eventList.Any())
            {
                Logger.Info("No Timer Engine events supplied. Skipping publish.");
                return;
            }

            foreach (var timerEvent in eventList)
            {
                // This runs on the caller's thread before the task starts and writes into the
                // caller's own DTO objects.
                timerEvent.TriggerEvent = ResolveStateBasedTriggerEvent(timerEvent);
            }

            TracedTask.Run(async () =>
            {
                try
                {
                    await PublishEventsAsync(eventList).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Timer Engine event publish failed.");
                }
            });
        }

        /// <summary>
        /// Calling with no arguments passes an empty array, which is logged and skipped.
        /// </summary>
        public static void PublishEventsInBackground(params TimerEngineEventRequestDto[] events)
        {
            PublishEventsInBackground((IEnumerable<TimerEngineEventRequestDto>)events);
        }

        /// <summary>
        /// Returns null without logging when frequency is blank. It logs and returns null when the
        /// context or base URL is missing, the response is unsuccessful or empty, or any exception
        /// occurs, including a timerRuleId that is not numeric. categoryId and siteId are not
        /// checked.
        /// </summary>
        public static async Task<int?> CreateOrUpdateInspectionFrequencyRuleAsync(
            int organisationId,
            int sourceModuleId,
            int inspectionId,
            string inspectionUid,
            int categoryId,
            int siteId,
            int? currentStatusId,
            string frequency,
            string timezone,
            string startTrigger,
            Dictionary<string, List<int>> actorContext,
            int requestedBy)
        {
            if (string.IsNullOrWhiteSpace(frequency))
            {
                return null;
            }

            if (organisationId <= 0 || sourceModuleId <= 0 || inspectionId <= 0 || string.IsNullOrWhiteSpace(startTrigger))
            {
                Logger.Error("Inspection frequency rule context is missing. OrgId={0}, ModuleId={1}, InspectionId={2}", organisationId, sourceModuleId, inspectionId);
                return null;
            }

            var baseUrl = AppConfig.Get("TIMER_ENGINE_BASE_URL");
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                Logger.Error("Timer Engine URL is not configured; frequency rule was not created.");
                return null;
            }

            var payload = new
            {
                organisationId,
                sourceModuleId,
                sourceRecordId = inspectionId,
                sourceRecordUid = inspectionUid,
                categoryId,
                siteId,
                currentStatusId,
                frequency,
                timezone,
                ruleName = "Inspection V2 frequency " + inspectionId,
                requestedBy,
                rules = new[]
                {
                    new
                    {
                        // Builds a single rule for record creation with fixed dueInDays and
                        // hasWindow values. actorContext is sent as given, without the filtering
                        // or removal of repeated IDs that CreateChecksSourcePayload applies, and
                        // it serializes as null when null.
                        appliesTo = "RecordCreation",
                        dueInDays = 1,
                        hasWindow = 1,
                        sourcePayload = new
                        {
                            moduleName = "DirectApi",
                            currentState = startTrigger,
                            actorContext
                        }
                    }
                }
            };

            var endpoint = "api/timer-engine/frequency-rules/upsert";

            try
            {
                // Each call creates and disposes its own HttpClient. The relative endpoint is
                // resolved against BaseAddress using the usual Uri rules, so a base URL without a
                // trailing slash loses its last path segment.
                using (var client = new HttpClient { BaseAddress = new Uri(baseUrl), Timeout = TimeSpan.FromSeconds(GetTimeoutSeconds()) })
                {
                    var apiKey = AppConfig.Get("TIMER_ENGINE_API_KEY");
                    if (!string.IsNullOrWhiteSpace(apiKey))
                    {
                        client.DefaultRequestHeaders.Add("x-api-key", apiKey);
                    }

                    var json = JsonConvert.SerializeObject(payload);
                    using (var response = await client.PostAsync(
                        endpoint,
                        new StringContent(json, Encoding.UTF8, "application/json")).ConfigureAwait(false))
                    {
                        var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        if (!response.IsSuccessStatusCode || string.IsNullOrWhiteSpace(body))
                        {
                            Logger.Error("Inspection frequency rule request failed: {0}", body);
                            return null;
                        }

                        // A missing data.timerRuleId gives a null token, which casts to null.
                        return (int?)JObject.Parse(body).SelectToken("data.timerRuleId");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Inspection frequency rule request could not be completed.");
                return null;
            }
        }

        /// <summary>
        /// Configuration is read again on every publish, so changes take effect on the next batch.
        /// If the endpoint setting is blank, the default bulk path is used.
        /// </summary>
        private static async Task PublishEventsAsync(List<TimerEngineEventRequestDto> events)
        {
            var baseUrl = AppConfig.Get("TIMER_ENGINE_BASE_URL");
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                Logger.Info("TIMER_ENGINE_BASE_URL is not configured. Skipping Timer Engine event publish.");
                return;
            }

            var endpoint = AppConfig.Get("TIMER_ENGINE_EVENTS_ENDPOINT");
            if (string.IsNullOrWhiteSpace(endpoint))
            {
                endpoint = "api/timer-engine/events/bulk";
            }

            var apiKey = AppConfig.Get("TIMER_ENGINE_API_KEY");
            var timeoutSeconds = GetTimeoutSeconds();
            // This sets the protocol for the whole process, not just this client. The
            // frequency-rule request does not set it itself.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            Logger.Info("Publishing Timer Engine events. EventCount={0}, Endpoint={1}", events.Count, endpoint);

            using (var client = new HttpClient())
            {
                client.BaseAddress = new Uri(baseUrl);
                client.Timeout = TimeSpan.FromSeconds(timeoutSeconds);

                if (!string.IsNullOrWhiteSpace(apiKey))
                {
                    client.DefaultRequestHeaders.Add("x-api-key", apiKey);
                }

                // The whole list goes as one JSON array in a single POST. A failed status is
                // logged with the body for the entire batch, and nothing is retried.
                var json = JsonConvert.SerializeObject(events);
                using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
                using (var response = await client.PostAsync(endpoint, content).ConfigureAwait(false))
                {
                    var responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                    if (!response.IsSuccessStatusCode)
                    {
                        Logger.Error("Timer Engine events POST failed. Status: {0}, Body: {1}", response.StatusCode, responseBody);
                        return;
                    }

                    Logger.Info("Timer Engine events POST succeeded. Status: {0}, Body: {1}", response.StatusCode, responseBody);
                }
            }
        }

        /// <summary>
        /// Returns 5 when the setting is missing, not an integer, zero or negative. Example: "0"
        /// gives 5, and "30" gives 30.
        /// </summary>
        private static int GetTimeoutSeconds()
        {
            var timeoutRaw = AppConfig.Get("TIMER_ENGINE_TIMEOUT_SECONDS");
            if (!int.TryParse(timeoutRaw, out var timeoutSeconds) || timeoutSeconds <= 0)
            {
                timeoutSeconds = 5;
            }

            return timeoutSeconds;
        }


        /// <summary>
        /// Keeps a non-blank trigger that is not legacy. Otherwise it returns the payload's
        /// currentState when that is non-blank, and the original trigger (possibly blank or null)
        /// when it is not. Example: "record_updated" with currentState "Closed" gives "Closed". A
        /// blank trigger is replaced the same way, although it is logged as legacy.
        /// </summary>
        private static string ResolveStateBasedTriggerEvent(TimerEngineEventRequestDto timerEvent)
        {
            if (timerEvent == null)
            {
                return null;
            }

            if (!string.IsNullOrWhiteSpace(timerEvent.TriggerEvent) && !IsLegacyRecordTrigger(timerEvent.TriggerEvent))
            {
                return timerEvent.TriggerEvent;
            }

            var currentState = timerEvent.SourcePayload?["currentState"]?.ToString();
            if (string.IsNullOrWhiteSpace(currentState))
            {
                Logger.Warn(
                    "Timer Engine event uses legacy trigger {0} and has no currentState. Keeping original trigger. OrgId={1}, ModuleId={2}, RecordId={3}",
                    timerEvent.TriggerEvent,
                    timerEvent.OrganisationId,
                    timerEvent.SourceModuleId,
                    timerEvent.SourceRecordId);

                return timerEvent.TriggerEvent;
            }

            Logger.Info(
                "Resolved Timer Engine trigger from legacy event to state. OrgId={0}, ModuleId={1}, RecordId={2}, LegacyTrigger={3}, StateTrigger={4}",
                timerEvent.OrganisationId,
                timerEvent.SourceModuleId,
                timerEvent.SourceRecordId,
                timerEvent.TriggerEvent,
                currentState);

            return currentState;
        }

        /// <summary>
        /// Matches four spellings, ignoring case, so "RECORD_CREATED" counts as legacy.
        /// </summary>
        private static bool IsLegacyRecordTrigger(string triggerEvent)
        {
            return string.Equals(triggerEvent, "record_created", StringComparison.OrdinalIgnoreCase)
                || string.Equals(triggerEvent, "record_updated", StringComparison.OrdinalIgnoreCase)
                || string.Equals(triggerEvent, "RecordCreated", StringComparison.OrdinalIgnoreCase)
                || string.Equals(triggerEvent, "RecordUpdated", StringComparison.OrdinalIgnoreCase);
        }
    }
}

/*
 * Edits the TransitionHistory array inside a JSON checks object. RestoreTransitionHistory puts the
 * history from previously saved JSON into the request's checks. AppendEntry adds one record built
 * from a TransitionHistoryEntryDto and returns a JObject, so several changes can be made before
 * serializing once. Both catch every exception and return their input, or an empty object,
 * instead.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;

namespace IncidentReporter.API.Helpers
{
    public class TransitionHistoryEntryDto
    {
        public string StateName { get; set; }
        public int? WorkflowStateId { get; set; }
        public int? StateTypeId { get; set; }
        public string Trigger { get; set; }
        public int? UserId { get; set; }
        public string UserName { get; set; }
        public int? UserMimetoRoleId { get; set; }
        public string Comments { get; set; }
        public DateTime? TransitionedAt { get; set; }
        public string CreatedByPicture { get; set; }
        public string UserAvatarUrl { get; set; }
        public JArray SectionFiles { get; set; }
    }

    public static class TransitionHistoryHelper
    {
        /// <summary>
        /// Restores the TransitionHistory key of savedChecksJson into requestChecks.
        /// Used by the return flows to keep the full audit log intact regardless of what the UI sends next.
        /// </summary>
        public static JToken RestoreTransitionHistory(JToken requestChecks, string savedChecksJson)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(savedChecksJson))
                    return requestChecks;

                var saved = JObject.Parse(savedChecksJson);
                var historyToken = saved["TransitionHistory"];
                // With no saved history the request value is returned as it is, even if it carries
                // its own TransitionHistory.
                if (historyToken == null)
                    return requestChecks;

                // JObject.FromObject throws when the request token is not an object, such as an
                // array, and the catch then returns the request unchanged. A null request gives an
                // object holding only the history.
                var existing = requestChecks != null
                    ? JObject.FromObject(requestChecks)
                    : new JObject();

                existing["TransitionHistory"] = historyToken;
                return existing;
            }
            catch
            {
                return requestChecks;
            }
        }

        /// <summary>
        /// Appends a single history entry to the TransitionHistory key.
        /// Returns the updated JSON object (not string) so callers can stack multiple mutations before serializing once.
        /// </summary>
        public static JObject AppendEntry(JToken existingChecks, TransitionHistoryEntryDto entry)
        {
            try
            {
                var checks = existingChecks != null
                    ? JObject.FromObject(existingChecks)
                    : new JObject();

                if (checks["TransitionHistory"] == null)
                    checks["TransitionHistory"] = new JArray();

                // The cast throws when TransitionHistory holds a non-array value; the catch then
                // returns the original checks without the new entry.
                var historyArray = (JArray)checks["TransitionHistory"];

                var newEntry = new JObject
                {
                    ["StateName"] = entry?.StateName,
                    ["WorkflowStateId"] = entry?.WorkflowStateId,
                    ["StateTypeId"] = entry?.StateTypeId,
                    ["Trigger"] = entry?.Trigger,
                    ["UserId"] = entry?.UserId,
                    ["UserName"] = entry?.UserName,
                    ["UserMimetoRoleId"] = entry?.UserMimetoRoleId,
                    ["Comments"] = entry?.Comments,
                    ["TransitionedAt"] = entry?.TransitionedAt?.ToString("o"),
                    ["CreatedByPicture"] = entry?.CreatedByPicture,
                    ["SectionFiles"] = entry?.SectionFiles
                };

                // The entry goes at the end, so the history stays in append order; TransitionedAt
                // is written in round-trip "o" format, or as null when unset.
                historyArray.Add(newEntry);
                return checks;
            }
            catch
            {
                // On failure a JObject input is returned as given, and anything else, such as an
                // array, becomes an empty object.
                return existingChecks as JObject ?? new JObject();
            }
        }
    }
}

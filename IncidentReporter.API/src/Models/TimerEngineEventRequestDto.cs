using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace IncidentReporter.API.Models
{
    /// <summary>
    /// One event of the bulk POST that TimerEngineHelper sends to the Timer Engine: the record it
    /// concerns, the trigger, and the record's checks payload (camelCase, as the payload itself).
    /// </summary>
    public class TimerEngineEventRequestDto
    {
        [JsonProperty("organisationId")]
        public int OrganisationId { get; set; }

        [JsonProperty("sourceModuleId")]
        public int SourceModuleId { get; set; }

        [JsonProperty("sourceRecordId")]
        public int SourceRecordId { get; set; }

        [JsonProperty("sourceRecordUid")]
        public string SourceRecordUid { get; set; }

        [JsonProperty("triggerEvent")]
        public string TriggerEvent { get; set; }

        [JsonProperty("currentStatusId")]
        public int? CurrentStatusId { get; set; }

        [JsonProperty("categoryId")]
        public int? CategoryId { get; set; }

        [JsonProperty("siteId")]
        public int? SiteId { get; set; }

        [JsonProperty("eventTime")]
        public DateTime EventTime { get; set; }

        [JsonProperty("timezone")]
        public string Timezone { get; set; }

        [JsonProperty("requestedBy")]
        public int RequestedBy { get; set; }

        [JsonProperty("sourcePayload")]
        public JObject SourcePayload { get; set; }
    }
}

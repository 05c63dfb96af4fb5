using Newtonsoft.Json;

namespace IncidentReporter.API.Models
{
    /// <summary>
    /// The body of a Capawesome (app live update) webhook call: the event's name and the deployment it is about.
    /// </summary>
    public class CapawesomeWebhookDto
    {
        [JsonProperty("event")]
        public CapawesomeEventType Event { get; set; }

        [JsonProperty("data")]
        public CapawesomeWebhookDataDto Data { get; set; }
    }

    public class CapawesomeWebhookDataDto
    {
        [JsonProperty("id")]
        public string Id { get; set; }
    }
}

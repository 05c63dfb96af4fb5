/*
 * Shapes the JSON exchanged with a task engine for batch exports: a batch request with record ids
 * or filters, a reply with a batch id and status, a webhook envelope, the batch and zip event
 * payloads carried in its data, and a zip status reply. Every property carries a JsonProperty
 * name, so the C# names differ from the snake_case keys on the wire.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class TaskEngineBatchRequestDto
    {
        [JsonProperty("task_type")]
        public string TaskType { get; set; }

        [JsonProperty("client_id")]
        public string ClientId { get; set; }

        /// <summary>csv or zip</summary>
        [JsonProperty("output_format")]
        public string OutputFormat { get; set; }

        [JsonProperty("mode")]
        public string Mode { get; set; }

        /// <summary>
        /// With default Newtonsoft settings a null list is written as JSON null under record_ids.
        /// </summary>
        [JsonProperty("record_ids")]
        public List<int> RecordIds { get; set; }

        /// <summary>
        /// Typed as object, so whatever filter object is assigned is serialized as-is under
        /// filters.
        /// </summary>
        [JsonProperty("filters")]
        public object Filters { get; set; }
    }

    public class TaskEngineBatchResponseDto
    {
        [JsonProperty("batch_id")]
        public string BatchId { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }
    }

    public class TaskEngineWebhookDto
    {
        [JsonProperty("event")]
        public string Event { get; set; }

        /// <summary>
        /// Kept as a string and not parsed into a date here.
        /// </summary>
        [JsonProperty("timestamp")]
        public string Timestamp { get; set; }

        /// <summary>
        /// Kept as a JObject, so its shape is not fixed by this type; it can be turned into
        /// TaskEngineBatchEventDto or TaskEngineZipEventDto with ToObject.
        /// </summary>
        [JsonProperty("data")]
        public Newtonsoft.Json.Linq.JObject Data { get; set; }
    }

    /// <summary>
    /// Payload inside batch_complete / batch_failed webhook: batch_id, completed_jobs, failed_jobs.
    /// </summary>
    public class TaskEngineBatchEventDto
    {
        [JsonProperty("batch_id")]
        public string BatchId { get; set; }

        /// <summary>
        /// If a count key is absent the property stays 0 after deserialization.
        /// </summary>
        [JsonProperty("completed_jobs")]
        public int CompletedJobs { get; set; }

        [JsonProperty("failed_jobs")]
        public int FailedJobs { get; set; }
    }

    /// <summary>
    /// Payload inside zip_task_complete / zip_task_failed webhook: batch_id, task_id.
    /// </summary>
    public class TaskEngineZipEventDto
    {
        [JsonProperty("batch_id")]
        public string BatchId { get; set; }

        [JsonProperty("task_id")]
        public string TaskId { get; set; }

        /// <summary>
        /// A third key beside batch_id and task_id; it stays null when the payload has no
        /// error_message.
        /// </summary>
        [JsonProperty("error_message")]
        public string ErrorMessage { get; set; }
    }

    public class TaskEngineZipStatusResponseDto
    {
        [JsonProperty("task_id")]
        public string TaskId { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("download_url")]
        public string DownloadUrl { get; set; }
    }
}

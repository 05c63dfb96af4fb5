/*
 * Reads one job's download details; JsonProperty maps each snake_case JSON key, such as job_id or
 * download_url, to its property.
 */
using Newtonsoft.Json;

namespace IncidentReporter.DAL.Models
{
    public class TaskEngineBatchDownloadDto
    {
        [JsonProperty("job_id")]
        public string JobId { get; set; }

        [JsonProperty("file_name_hint")]
        public string FileNameHint { get; set; }

        [JsonProperty("format")]
        public string Format { get; set; }

        [JsonProperty("download_url")]
        public string DownloadUrl { get; set; }
    }
}

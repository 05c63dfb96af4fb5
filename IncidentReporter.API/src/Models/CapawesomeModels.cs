/*
 * Event types and job statuses that Json.NET reads and writes as the snake_case strings in their
 * EnumMember attributes, plus a channel enum using default numbering.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace IncidentReporter.API.Models
{
    /// <summary>
    /// StringEnumConverter maps by EnumMember value, so "job_finished" reads as JobFinished, and an
    /// unlisted string fails deserialization.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum CapawesomeEventType
    {
        [EnumMember(Value = "app_build_created")]
        AppBuildCreated,
        [EnumMember(Value = "app_deployment_created")]
        AppDeploymentCreated,
        [EnumMember(Value = "job_created")]
        JobCreated,
        [EnumMember(Value = "job_finished")]
        JobFinished
    };

    [JsonConverter(typeof(StringEnumConverter))]
    public enum CapawesomeJobStatus
    {
        [EnumMember(Value = "pending")]
        Pending,
        [EnumMember(Value = "in_progress")]
        InProgress,
        [EnumMember(Value = "finished")]
        Finished,
        [EnumMember(Value = "canceled")]
        Canceled,
        [EnumMember(Value = "failed")]
        Failed
    }

    /// <summary>
    /// No converter is attached, so Json.NET writes this as a number by default: Production 0,
    /// Staging 1.
    /// </summary>
    public enum CapawesomeChannel
    {
        Production,
        Staging
    }
}

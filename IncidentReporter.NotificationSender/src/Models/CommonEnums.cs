/*
 * Declares enums that Newtonsoft writes and reads as their EnumMember strings instead of numbers,
 * through the StringEnumConverter on each type. For example, DeliveryPriority.HIGH serializes as
 * "high".
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;
using System.Web;

namespace IncidentReporter.NotificationSender.Models
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum DeliveryPriority
    {
        [EnumMember(Value = "normal")]
        NORMAL,
        [EnumMember(Value = "high")]
        HIGH
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum CapawesomeEventType
    {
        /// <summary>
        /// These event types appear in JSON as lowercase snake_case strings such as "job_finished".
        /// </summary>
        [EnumMember(Value = "app_build_created")]
        AppBuildCreated,
        [EnumMember(Value = "app_deployment_created")]
        AppDeploymentCreated,
        [EnumMember(Value = "job_created")]
        JobCreated,
        [EnumMember(Value = "job_finished")]
        JobFinished
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum ApnsCategoryType
    {
        /// <summary>
        /// Each category's JSON string is identical to its member name.
        /// </summary>
        [EnumMember(Value = "HAZARD_ACTION")]
        HAZARD_ACTION,
        [EnumMember(Value = "CHAT_REPLY")]
        CHAT_REPLY,
        [EnumMember(Value = "RICH_MEDIA_ACTION")]
        RICH_MEDIA_ACTION,
        [EnumMember(Value = "DEFAULT")]
        DEFAULT,
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum ChannelType
    {
        /// <summary>
        /// Channel ids in JSON are lowercase and hyphenated, so HAZARD_ALERTS maps to
        /// "hazard-alerts".
        /// </summary>
        [EnumMember(Value = "hazard-alerts")]
        HAZARD_ALERTS,
        [EnumMember(Value = "interaction")]
        INTERACTION,
        [EnumMember(Value = "default")]
        DEFAULT,
        [EnumMember(Value = "notif-sound-notify")]
        NOTIF_SOUND_NOTIFY,
        [EnumMember(Value = "notif-sound-alert-1")]
        NOTIF_SOUND_ALERT_1,
        [EnumMember(Value = "notif-sound-alert-2")]
        NOTIF_SOUND_ALERT_2,
        [EnumMember(Value = "notif-sound-alert-3")]
        NOTIF_SOUND_ALERT_3,
        [EnumMember(Value = "notif-sound-soft-alert")]
        NOTIF_SOUND_SOFT_ALERT,
        [EnumMember(Value = "notif-sound-level-up")]
        NOTIF_SOUND_LEVEL_UP,
        [EnumMember(Value = "notif-sound-echo-alert")]
        NOTIF_SOUND_ECHO_ALERT,
        [EnumMember(Value = "notif-sound-attention")]
        NOTIF_SOUND_ATTENTION,
        /// <summary>
        /// Code refers to the member NOTIF_SOUND_TWNIKLE, while the JSON carries
        /// "notif-sound-twinkle".
        /// </summary>
        [EnumMember(Value = "notif-sound-twinkle")]
        NOTIF_SOUND_TWNIKLE
    }
}

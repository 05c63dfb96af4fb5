/*
 * Defines the payload shapes built for call-outs, FCM and APNS push notifications and WhatsApp
 * template messages, plus lookup tables that turn configured sound and channel names into enum
 * values. The JsonProperty attributes fix the JSON field names, so renaming a C# property leaves
 * the wire format unchanged while editing an attribute string changes it.
 * NotificationSoundMappings falls back to the ALERT_1 sound and channel for unknown names.
 * PushNotificationProperties gathers per-message options, including Android- and iOS-specific
 * ones. WhatsappBodyDBO builds header and body components from media links and text parameters.
 */
using System.Collections.Generic;
using IncidentReporter.API.Helpers;
using IncidentReporter.DAL.Models;
using Newtonsoft.Json;

namespace IncidentReporter.NotificationSender.Models
{
    #region CallOutModels

    /// <summary>
    /// All four fields start as empty strings, so a fresh instance serialises "" rather than null.
    /// </summary>
    public class CallOutData
    {
        [JsonProperty("from")]
        public string From { get; set; } = string.Empty;

        [JsonProperty("to")]
        public string To { get; set; } = string.Empty;

        [JsonProperty("url")]
        public string Url { get; set; } = string.Empty;

        [JsonProperty("twiml")]
        public string Twiml { get; set; } = string.Empty;
    }

    /// <summary>
    /// Data is created up front, so its fields can be set without a null check.
    /// </summary>
    public class CallOutDBO
    {
        [JsonProperty("providerId")]
        public int ProviderId { get; set; }

        [JsonProperty("data")]
        public CallOutData Data { get; set; } = new CallOutData();
    }

    #endregion CallOutModels

    #region PushNotificationModels

    #region FCM

    public static class NotificationSoundMappings
    {
        /// <summary>
        /// Keys are exact file names, extension included, matched with the default case-sensitive
        /// comparer: "Notify.wav" misses and falls back.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, SoundType> Sounds = new Dictionary<string, SoundType>
        {
            ["default.wav"] = SoundType.DEFAULT,
            ["notify.wav"] = SoundType.NOTIFY,
            ["attention.wav"] = SoundType.ATTENTION,
            ["soft_alert.wav"] = SoundType.SOFT_ALERT,
            ["alert_1.wav"] = SoundType.ALERT_1,
            ["alert_2.wav"] = SoundType.ALERT_2,
            ["alert_3.wav"] = SoundType.ALERT_3,
            ["level_up.wav"] = SoundType.LEVEL_UP,
            ["echo_alert.wav"] = SoundType.ECHO_ALERT,
            ["twinkle.wav"] = SoundType.TWINKLE
        };

        /// <summary>
        /// Channel names are matched the same way; only the exact key "default" maps to the DEFAULT
        /// channel.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, ChannelType> Channels = new Dictionary<string, ChannelType>
        {
            ["default"] = ChannelType.DEFAULT,
            ["notif-sound-notify"] = ChannelType.NOTIF_SOUND_NOTIFY,
            ["notif-sound-attention"] = ChannelType.NOTIF_SOUND_ATTENTION,
            ["notif-sound-soft-alert"] = ChannelType.NOTIF_SOUND_SOFT_ALERT,
            ["notif-sound-alert-1"] = ChannelType.NOTIF_SOUND_ALERT_1,
            ["notif-sound-alert-2"] = ChannelType.NOTIF_SOUND_ALERT_2,
            ["notif-sound-alert-3"] = ChannelType.NOTIF_SOUND_ALERT_3,
            ["notif-sound-level-up"] = ChannelType.NOTIF_SOUND_LEVEL_UP,
            ["notif-sound-echo-alert"] = ChannelType.NOTIF_SOUND_ECHO_ALERT,
            ["notif-sound-twinkle"] = ChannelType.NOTIF_SOUND_TWNIKLE
        };

        /// <summary>
        /// Null, blank or unknown names give ALERT_1, not DEFAULT; DEFAULT comes only from the
        /// exact key "default.wav".
        /// </summary>
        public static SoundType GetSound(string? soundName)
        {
            if (!string.IsNullOrWhiteSpace(soundName) && Sounds.TryGetValue(soundName, out var notifSound))
            {
                return notifSound;
            }
            return SoundType.ALERT_1;
        }

        /// <summary>
        /// Falls back to NOTIF_SOUND_ALERT_1 rather than DEFAULT, matching the ALERT_1 fallback of
        /// GetSound.
        /// </summary>
        public static ChannelType GetChannel(string? channelName)
        {
            if (!string.IsNullOrWhiteSpace(channelName) && Channels.TryGetValue(channelName, out var channel))
            {
                return channel;
            }
            return ChannelType.NOTIF_SOUND_ALERT_1;
        }
    }

    /// <summary>
    /// Has no JSON attributes, so it is not itself a wire format. Each module's record id is a
    /// separate nullable property, and any id not set stays null.
    /// </summary>
    public class PushNotificationProperties
    {
        public NotificationType NotificationType { get; set; }

        public long? IncidentId { get; set; }

        public int? OrganisationId { get; set; }

        public int? UserId { get; set; }

        public int? NotificationId { get; set; }

        public string? OrganisationName { get; set; }

        public string? DivisionName { get; set; }

        public long? PermitToWorkId { get; set; }

        public long? InspectionId { get; set; }

        public long? WorkPermitId { get; set; }

        public string? SiteName { get; set; }

        public long? InvestigationId { get; set; }

        public long? HiraId { get; set; }

        public long? TaskId { get; set; }

        public long? AuditId { get; set; }
        public long? MocId { get; set; }

        public long? PssrId { get; set; }

        public long? CourseId { get; set; }

        public long? BatchId { get; set; }

        public long? DocumentId { get; set; }

        public long? KpiMasterId { get; set; }

        public long? KaizenId { get; set; }

        public string? Image { get; set; }

        public DeliveryPriority Priority { get; set; }

        public SoundType Sound { get; set; }

        public string? Icon { get; set; }

        #region Android related properties

        /// <summary>
        /// Unset Android options default to the DEFAULT channel, blue and DEFAULT priority, which
        /// differ from the ALERT_1 fallbacks of NotificationSoundMappings.
        /// </summary>
        public ChannelType ChannelId { get; set; } = ChannelType.DEFAULT;

        public NotificationVisibilityColor Color { get; set; } = NotificationVisibilityColor.BLUE;

        public NotificationPriority NotificationPriority { get; set; } = NotificationPriority.DEFAULT;

        #endregion

        #region Ios related properties

        /// <summary>
        /// The iOS category likewise defaults to DEFAULT.
        /// </summary>
        public ApnsCategoryType Category { get; set; } = ApnsCategoryType.DEFAULT;

        #endregion

        #region Actions

        public bool IsActionable { get; set; }

        public string? TitleOverride { get; set; }

        #endregion
    }

    #region FCM v1 specific

    /// <summary>
    /// Data starts as an empty dictionary, not null, so a payload with no entries still serialises
    /// "data": {}.
    /// </summary>
    public class FcmPayload
    {
        [JsonProperty("notification", NullValueHandling = NullValueHandling.Ignore)]
        public FcmBasicNotification? Notification { get; set; }

        [JsonProperty("priority", NullValueHandling = NullValueHandling.Ignore)]
        public DeliveryPriority Priority { get; set; }

        [JsonProperty("data", NullValueHandling = NullValueHandling.Ignore)]
        public Dictionary<string, object> Data { get; set; } = new Dictionary<string, object>();
    }

    /// <summary>
    /// Title and body have no ignore rule, so they are always written; a null image or icon is left
    /// out.
    /// </summary>
    public class FcmBasicNotification
    {
        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("body")]
        public string Body { get; set; }

        [JsonProperty("image", NullValueHandling = NullValueHandling.Ignore)]
        public string? Image { get; set; }

        [JsonProperty("sound", NullValueHandling = NullValueHandling.Ignore)]
        public SoundType Sound { get; set; }

        [JsonProperty("icon", NullValueHandling = NullValueHandling.Ignore)]
        public string? Icon { get; set; }

        /// <summary>
        /// Written as android_channel_id in this block, whereas FcmAndroidNotification writes its
        /// channel as channel_id.
        /// </summary>
        [JsonProperty("android_channel_id", NullValueHandling = NullValueHandling.Ignore)]
        public ChannelType ChannelId { get; set; } = ChannelType.DEFAULT;

        [JsonProperty("color", NullValueHandling = NullValueHandling.Ignore)]
        public NotificationVisibilityColor Color { get; set; } = NotificationVisibilityColor.BLUE;
    }

    /// <summary>
    /// Android-specific block with its own delivery priority and optional notification.
    /// </summary>
    public class FcmAndroidConfig
    {
        [JsonProperty("priority", NullValueHandling = NullValueHandling.Ignore)]
        public DeliveryPriority Priority { get; set; }

        [JsonProperty("notification", NullValueHandling = NullValueHandling.Ignore)]
        public FcmAndroidNotification? Notification { get; set; }
    }

    /// <summary>
    /// Unlike FcmBasicNotification, title and body here are omitted from the JSON when null.
    /// </summary>
    public class FcmAndroidNotification
    {
        [JsonProperty("title", NullValueHandling = NullValueHandling.Ignore)]
        public string? Title { get; set; }

        [JsonProperty("body", NullValueHandling = NullValueHandling.Ignore)]
        public string? Body { get; set; }

        [JsonProperty("sound", NullValueHandling = NullValueHandling.Ignore)]
        public SoundType Sound { get; set; }

        [JsonProperty("color", NullValueHandling = NullValueHandling.Ignore)]
        public NotificationVisibilityColor Color { get; set; }

        [JsonProperty("icon", NullValueHandling = NullValueHandling.Ignore)]
        public string? Icon { get; set; }

        [JsonProperty("channel_id", NullValueHandling = NullValueHandling.Ignore)]
        public ChannelType ChannelId { get; set; } = ChannelType.DEFAULT;

        /// <summary>
        /// This is the NotificationPriority enum, distinct from the DeliveryPriority on
        /// FcmAndroidConfig.
        /// </summary>
        [JsonProperty("priority", NullValueHandling = NullValueHandling.Ignore)]
        public NotificationPriority Priority { get; set; }

        [JsonProperty("image", NullValueHandling = NullValueHandling.Ignore)]
        public string? Image { get; set; }
    }

    #endregion

    #endregion

    #region APNS

    /// <summary>
    /// Node is written under the aps key. JsonExtensionData writes each CustomData entry as a
    /// top-level key beside aps, not under a CustomData field.
    /// </summary>
    public class ApnsPayload
    {
        [JsonProperty("aps")]
        public ApnsAps Node { get; set; }

        [JsonExtensionData]
        public Dictionary<string, object> CustomData { get; set; }
    }

    public class ApnsAps
    {
        /// <summary>
        /// Typed object so it can hold a plain string or a structured alert; it is omitted when
        /// null.
        /// </summary>
        [JsonProperty("alert", NullValueHandling = NullValueHandling.Ignore)]
        public object Alert { get; set; }

        [JsonProperty("sound", NullValueHandling = NullValueHandling.Ignore)]
        public SoundType Sound { get; set; }

        /// <summary>
        /// Nullable, so content-available and mutable-content appear only when a value is set.
        /// </summary>
        [JsonProperty("content-available", NullValueHandling = NullValueHandling.Ignore)]
        public int? ContentAvailable { get; set; }

        [JsonProperty("mutable-content", NullValueHandling = NullValueHandling.Ignore)]
        public int? MutableContent { get; set; }

        /// <summary>
        /// Starts as DEFAULT, so it is written unless it is set to null.
        /// </summary>
        [JsonProperty("category", NullValueHandling = NullValueHandling.Ignore)]
        public ApnsCategoryType? Category { get; set; } = ApnsCategoryType.DEFAULT;
    }

    #endregion

    #region Results

    public class PushNotificationResult
    {
        public bool IsSuccess { get; set; }

        public long? AlratecNotificationId { get; set; }
    }

    #endregion

    #endregion PushNotificationModels


    #region WhatsApp

    /// <summary>
    /// Lowercase property names serialise as filename and link without attributes.
    /// </summary>
    public class WhatsAppFile
    {
        public string? filename { get; set; }
        public string link { get; set; }
    }

    public class WhatsAppMedia
    {
        [JsonProperty("link")]
        public string Link { get; set; }
    }
    /// <summary>
    /// @see Reference Link: https://docs.turn.io/docs/infobip_api_whatsapp/infobip_api_message_types
    /// </summary>
    public class WhatsAppParameter
    {
        public string type { get; set; } // Parameter type to be used in the body component

        public string text { get; set; }

        [JsonProperty("image")] public WhatsAppMedia Image { get; set; }
        public WhatsAppFile document { get; set; }

        [JsonProperty("video")] public WhatsAppMedia Video { get; set; }
    }
    public class WhatsAppComponent
    {
        public string type { set; get; }//Parameter type to be used in the components component
        public List<WhatsAppParameter> parameters { set; get; } = new();
    }

    /// <summary>
    /// Represents a WhatsApp message body DBO.
    /// All other messages of TemplateName should have this body format.
    /// WhatsApp sends out different types of messages, and hence 'body' needs to be parsed accordingly, 
    /// while the overall request body looks like the DBO below, either through trigger or PHP.
    ///
    /// @see Reference Link: https://docs.turn.io/docs/infobip_api_whatsapp/infobip_api_message_types
    /// </summary>
    public class WhatsappBodyDBO
    {
        public string TemplateName { get; set; }
        public string MobileNumber { get; set; }

        /// <summary>
        /// Builds a header component with a single parameter of the given type. "document" attaches
        /// link and filename, "image" and "video" attach only the link, and any other type leaves
        /// the parameter with its type alone.
        /// </summary>
        public WhatsAppComponent GetFileHeaderComponent(string type, string filename, string link)
        {
            var component = new WhatsAppComponent()
            {
                type = "header"
            };
            var param = new WhatsAppParameter()
            {
                type = type,
            };
            // Comparisons are exact and case-sensitive, so "Image" falls through to the type-only
            // case.
            if (type == "document")
            {
                param.document = new WhatsAppFile()
                {
                    link = link,
                    filename = filename,
                };
            }
            else if (type == "image")
            {
                param.Image = new WhatsAppMedia()
                {
                    Link = link,
                };
            }
            else if (type == "video")
            {
                param.Video = new WhatsAppMedia()
                {
                    Link = link,
                };
            }
            component.parameters.Add(param);
            return component;
        }

        /// <summary>
        /// Turns each string into a text parameter, keeping list order: ["Site A", "High"] gives a
        /// body component with two text parameters in that order. A null list throws.
        /// </summary>
        public WhatsAppComponent GetBodyComponentWithTextParams(List<string> parameters)
        {
            var component = new WhatsAppComponent()
            {
                type = "body"
            };
            parameters.ForEach(param =>
            {
                var textParam = new WhatsAppParameter()
                {
                    type = "text",
                    text = param
                };
                component.parameters.Add(textParam);
            });
            return component;
        }

        /// <summary>
        /// Neither builder method adds to this list; each only returns a component, which must be
        /// appended here to become part of the body.
        /// </summary>
        public List<WhatsAppComponent> components { get; set; } = new List<WhatsAppComponent>();
    }
    #endregion WhatsApp
}

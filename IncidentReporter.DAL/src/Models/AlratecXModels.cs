using System.Collections.Generic;
using Newtonsoft.Json;

namespace IncidentReporter.DAL.Models
{
    // Requests to and answers from the notification gateway (the ALRATEC-X-* settings), as the
    // NotificationSender's and the RenewalReminder's EmailHelper, WhatsappHelper and AwsHelper
    // build and read them. Every request is {providerId, data}; the provider id setting picks the
    // provider (Mailgun, Plivo, KAPS, 360dialog, AWS SNS) and data is in that provider's shape.

    public class AlratecXMailgunDBO
    {
        /// <summary>
        /// Each JsonProperty fixes a key name on the wire. Renaming a C# property leaves the JSON
        /// unchanged, but changing a JsonProperty string changes what the gateway receives. Keys
        /// marked NullValueHandling.Ignore are left out when null. All other keys follow the
        /// serializer's own null handling.
        /// </summary>
        [JsonProperty("providerId")]
        public int ProviderId { get; set; }
        [JsonProperty("data")]
        public MailgunArgs Data { get; set; }
    }

    public class MailgunArgs
    {
        [JsonProperty("from")]
        public string From { get; set; }
        [JsonProperty("to")]
        public string To { get; set; }
        /// <summary>
        /// Cc is optional. When it is null, the key is left out of the request entirely rather than
        /// sent as null.
        /// </summary>
        [JsonProperty("cc", NullValueHandling = NullValueHandling.Ignore)]
        public string Cc { get; set; }
        [JsonProperty("subject")]
        public string Subject { get; set; }
        [JsonProperty("html")]
        public string Html { get; set; }
        /// <summary>
        /// Attachment is dropped from the JSON only when it is null, so a mail without files sends
        /// no attachment key, while an empty list is still sent.
        /// </summary>
        [JsonProperty("attachment", NullValueHandling = NullValueHandling.Ignore)]
        public List<MailgunAttachment> Attachment { get; set; }
    }

    public class MailgunAttachment
    {
        [JsonProperty("filename")]
        public string Filename { get; set; }
        /// <summary>Base64 of the file's bytes.</summary>
        [JsonProperty("content")]
        public string Content { get; set; }
    }

    public class AlratecXPlivoDBO
    {
        [JsonProperty("providerId")]
        public int ProviderId { get; set; }
        [JsonProperty("data")]
        public PlivoArgs Data { get; set; }
    }

    public class PlivoArgs
    {
        /// <summary>
        /// Plivo's destination number goes out under the key dst, not to.
        /// </summary>
        [JsonProperty("dst")]
        public string Destination { get; set; }
        [JsonProperty("text")]
        public string Text { get; set; }
    }

    public class AlratecXKAPsDBO
    {
        [JsonProperty("providerId")]
        public int ProviderId { get; set; }
        [JsonProperty("data")]
        public KAPsArgs Data { get; set; }
    }

    public class KAPsArgs
    {
        [JsonProperty("to")]
        public string To { get; set; }
        [JsonProperty("text")]
        public string Text { get; set; }
        /// <summary>
        /// IndiaDltContentTemplateId and IndiaDltPrincipalEntityId have no NullValueHandling
        /// setting, so they are not left out when null the way the optional keys in this file are.
        /// </summary>
        [JsonProperty("indiaDltContentTemplateId")]
        public string IndiaDltContentTemplateId { get; set; }
        [JsonProperty("indiaDltPrincipalEntityId")]
        public string IndiaDltPrincipalEntityId { get; set; }
    }

    public class AlratecX360WADBO
    {
        [JsonProperty("providerId")]
        public int ProviderId { get; set; }
        [JsonProperty("data")]
        public WA360Args Data { get; set; }
    }

    /// <summary>A WhatsApp template message as 360dialog takes it.</summary>
    public class WA360Args
    {
        /// <summary>
        /// MessagingProduct and Type are plain strings with no fixed values, so whoever builds the
        /// message must set them.
        /// </summary>
        [JsonProperty("messaging_product")]
        public string MessagingProduct { get; set; }
        [JsonProperty("to")]
        public string To { get; set; }
        [JsonProperty("type")]
        public string Type { get; set; }
        [JsonProperty("template")]
        public WA360Template Template { get; set; }
    }

    public class WA360Template
    {
        [JsonProperty("namespace")]
        public string Namespace { get; set; }
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("language")]
        public WA360Language Language { get; set; }
        /// <summary>
        /// Components fill the template's placeholders. Each component's Parameters are substituted
        /// in list order.
        /// </summary>
        [JsonProperty("components")]
        public List<WA360Component> Components { get; set; }
    }

    public class WA360Language
    {
        [JsonProperty("policy")]
        public string Policy { get; set; }
        [JsonProperty("code")]
        public string Code { get; set; }
    }

    public class WA360Component
    {
        [JsonProperty("type")]
        public string Type { get; set; }
        /// <summary>
        /// SubType and Index are left out when null. Body and header components can leave them
        /// unset, while button components set them.
        /// </summary>
        [JsonProperty("sub_type", NullValueHandling = NullValueHandling.Ignore)]
        public string SubType { get; set; }
        [JsonProperty("index", NullValueHandling = NullValueHandling.Ignore)]
        public int? Index { get; set; }
        [JsonProperty("parameters")]
        public List<WA360Parameter> Parameters { get; set; }
    }

    public class WA360Parameter
    {
        [JsonProperty("type")]
        public string Type { get; set; }
        [JsonProperty("text")]
        public string Text { get; set; }
    }

    public class AlratecXAWSSNSDBO
    {
        [JsonProperty("providerId")]
        public int ProviderId { get; set; }
        [JsonProperty("data")]
        public AWSSNSArgs Data { get; set; }
    }

    /// <summary>An SNS publish: to one device endpoint (Target) or to a topic (TopicArn).</summary>
    public class AWSSNSArgs
    {
        /// <summary>
        /// Target and TopicArn are both dropped when null, so setting only one sends a publish
        /// addressed only to that endpoint or that topic.
        /// </summary>
        [JsonProperty("target", NullValueHandling = NullValueHandling.Ignore)]
        public string Target { get; set; }
        [JsonProperty("topicArn", NullValueHandling = NullValueHandling.Ignore)]
        public string TopicArn { get; set; }
        [JsonProperty("message")]
        public AWSSNSMessageArgs Message { get; set; }
    }

    /// <summary>SNS's per-platform message: each platform's payload as JSON text.</summary>
    public class AWSSNSMessageArgs
    {
        /// <summary>
        /// Every key is dropped when null, so only the platforms given a payload appear. Each value
        /// is itself JSON text, nested in the request as an escaped string.
        /// </summary>
        [JsonProperty("default", NullValueHandling = NullValueHandling.Ignore)]
        public string Default { get; set; }
        [JsonProperty("GCM", NullValueHandling = NullValueHandling.Ignore)]
        public string GCM { get; set; }
        [JsonProperty("APNS", NullValueHandling = NullValueHandling.Ignore)]
        public string APNS { get; set; }
        [JsonProperty("APNS_SANDBOX", NullValueHandling = NullValueHandling.Ignore)]
        public string APNS_SANDBOX { get; set; }
    }

    /// <summary>The gateway's answer to a request: the notification it created.</summary>
    public class AlratecXNotificationResponseDBO
    {
        /// <summary>
        /// Id is nullable, so an answer without an id deserializes with Id set to null rather than
        /// failing.
        /// </summary>
        [JsonProperty("id")]
        public long? Id { get; set; }
        [JsonProperty("deliveryStatus")]
        public string DeliveryStatus { get; set; }
        [JsonProperty("result")]
        public string Result { get; set; }
    }
}

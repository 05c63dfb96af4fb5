namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// Body of an e-mail request to the notification gateway: the mail provider's id and the mail.
    /// </summary>
    public class AlratecXMailgunDBO
    {
        public int ProviderId { get; set; }
        public MailgunArgs Data { get; set; }
    }

    /// <summary>
    /// The mail itself; To and Cc hold comma-separated addresses.
    /// </summary>
    public class MailgunArgs
    {
        public string From { get; set; }
        public string To { get; set; }
        public string Cc { get; set; }
        public string Subject { get; set; }
        public string Html { get; set; }
    }

    /// <summary>
    /// A notification as the gateway reports it: its id, delivery status and provider result.
    /// </summary>
    public class AlratecXNotificationResponseDBO
    {
        public long? Id { get; set; }
        public string DeliveryStatus { get; set; }
        public string Result { get; set; }
    }

    /// <summary>
    /// The gateway's GraphQL answer to the notification query.
    /// </summary>
    public class AlratecXGraphQlResponseDBO
    {
        public AlratecXGraphQlDataDBO Data { get; set; }
    }

    public class AlratecXGraphQlDataDBO
    {
        public AlratecXGraphQlNotificationDBO Notification { get; set; }
    }

    /// <summary>
    /// The fields the notification query selects.
    /// </summary>
    public class AlratecXGraphQlNotificationDBO
    {
        public long? Id { get; set; }
        public int? ProviderId { get; set; }
        public string ChannelType { get; set; }
        public object Data { get; set; }
        public string DeliveryStatus { get; set; }
        public string Result { get; set; }
        public string Status { get; set; }
        public int? ApplicationId { get; set; }
        public string NotificationSentOn { get; set; }
    }
}

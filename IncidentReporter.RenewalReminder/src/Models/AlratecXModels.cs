namespace IncidentReporter.DAL.Models
{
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

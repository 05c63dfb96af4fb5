/*
 * Three string criteria for narrowing notification templates: entity type, event type and channel.
 */
namespace IncidentReporter.DAL.Models
{
    public class NotificationTemplateFilter
    {
        public string EntityType { get; set; }
        public string EventType { get; set; }
        public string Channel { get; set; }
    }
}

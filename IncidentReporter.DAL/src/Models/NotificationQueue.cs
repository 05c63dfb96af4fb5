/*
 * Row shape for a queued notification: an event name and payload text for a topic and
 * organisation, the time it is scheduled for, and its processing state with retry count, last
 * error and audit fields.
 */
using System;

namespace IncidentReporter.DAL.Models
{
    public class NotificationQueue
    {
        public long Id { get; set; }
        public int OrgId { get; set; }
        public string TopicName { get; set; }
        public string EventName { get; set; }
        public string EventJson { get; set; }
        public DateTime ScheduledFor { get; set; }
        public DateTime? ProcessedOn { get; set; }
        public NotificationQueueStatus QueueStatus { get; set; }
        public int RetryCount { get; set; }
        public string LastError { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
        public DateTime? CreatedOn { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public RecordStatus Status { get; set; }
    }
}

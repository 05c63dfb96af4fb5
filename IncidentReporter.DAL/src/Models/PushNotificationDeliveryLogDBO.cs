/*
 * Holds one push notification delivery log row and a numbered set of delivery states.
 */
using System;

namespace IncidentReporter.DAL.Models
{
    public class PushNotificationDeliveryLogDBO
    {
        public long Id { get; set; }
        public int UserDeviceId { get; set; }
        public long AlratecNotificationId { get; set; }
        /// <summary>
        /// Plain int, so values are not checked against the enum.
        /// </summary>
        public int DeliveryStatus { get; set; }
        public bool IsResolved { get; set; }
        /// <summary>
        /// Each status update adds one; rows reaching the poll limit are no longer fetched.
        /// </summary>
        public int CheckCount { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime? ModifiedOn { get; set; }
    }

    public enum AlratecDeliveryStatus
    {
        PENDING = 1,
        IN_PROGRESS = 2,
        AWAITING_CONFIRMATION = 3,
        QUEUED_CONFIRMATION = 4,
        SUCCESS = 5,
        FAILED = 6
    }
}

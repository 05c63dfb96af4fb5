/*
 * Maps a reminder for a work permit: recipients, a days, hours and minutes offset, delivery
 * channels for notification, email and WhatsApp, and audit fields, followed by fields on the
 * delivery of a scheduled row. Status here is a bool, not the RecordStatus enum.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class WorkPermitReminderDBO
    {
        public int Id { get; set; }
        public int OrganisationId { get; set; }
        public int WorkPermitId { get; set; }
        /// <summary>
        /// UserId is a list of ids while UserIdRaw is a separate string, and nothing in this class
        /// converts between them.
        /// </summary>
        public List<int> UserId { get; set; }
        public int Days { get; set; }
        public int Hours { get; set; }
        public int Minutes { get; set; }
        public bool Notification { get; set; }
        public bool Email { get; set; }
        public bool Whatsapp { get; set; }
        /// <summary>
        /// ReminderTime is one int next to the separate Days, Hours and Minutes, and the class does
        /// not derive one from the others.
        /// </summary>
        public int ReminderTime { get; set; }
        public string WorkPermitUid { get; set; }
        
        public int CreatedBy { get; set; }
        public System.DateTime CreatedOn { get; set; }
        public int? ModifiedBy { get; set; }
        public System.DateTime? ModifiedOn { get; set; }
        public bool Status { get; set; }
        
        
        public string UserIdRaw { get; set; }

        /// <summary>
        /// Delivery state of a scheduled reminder row (work_permit_reminders): SentStatus is the
        /// stored text such as 'Pending'; LastAttempted* record the latest send attempt.
        /// </summary>
        public int PermitId { get; set; }
        public int SiteId { get; set; }
        /// <summary>
        /// ScheduledTime, SentTime and LastAttemptedOn are not nullable, so they read
        /// DateTime.MinValue unless set.
        /// </summary>
        public System.DateTime ScheduledTime { get; set; }
        public System.DateTime SentTime { get; set; }
        public string SentStatus { get; set; }
        public System.DateTime LastAttemptedOn { get; set; }
        public int LastAttemptedBy { get; set; }
        
    }
}

/*
 * Records one trigger of a reminder for a user on a work permit, with an integer status.
 * TriggeredOn, CreatedOn and ModifiedOn are set to the current UTC time at construction.
 */
using System;

namespace IncidentReporter.DAL.Models
{
    public class WorkPermitReminderStatusDBO
    {
        public int Id { get; set; }
        public int OrganisationId { get; set; }
        public int ReminderId { get; set; }
        public int WorkPermitId { get; set; }
        public int UserId { get; set; }
        public int ReminderStatus { get; set; }
        /// <summary>
        /// ReminderTriggerDate has no default, so it reads DateTime.MinValue unless assigned.
        /// </summary>
        public DateTime ReminderTriggerDate { get; set; }
        public DateTime? TriggeredOn { get; set; } = DateTime.UtcNow;
        public DateTime CreatedOn { get; set; } = DateTime.UtcNow;
        public DateTime? ModifiedOn { get; set; } = DateTime.UtcNow;
    }
}

/*
 * Per-user status row for one reminder of one risk assessment, with a numeric status and trigger
 * dates.
 */
using System;

namespace IncidentReporter.DAL.Models
{
    public class RiskAssessmentReminderStatusDBO
    {
        public int Id { get; set; }

        public int OrganisationId { get; set; }

        public int ReminderId { get; set; }

        public int RiskAssessmentId { get; set; }
        
        public int UserId { get; set; }
        
        public int ReminderStatus { get; set; }
        
        public DateTime ReminderTriggerDate { get; set; }
        
        /// <summary>
        /// TriggeredOn, CreatedOn and ModifiedOn default to the UTC time at which the object is
        /// constructed, not the time it is saved.
        /// </summary>
        public DateTime? TriggeredOn { get; set; } = DateTime.UtcNow;

        public DateTime CreatedOn { get; set; } = DateTime.UtcNow;

        public DateTime? ModifiedOn { get; set; } = DateTime.UtcNow;
    }
}

/*
 * Stored reminder for a risk assessment. It holds the target user ids, a days, hours and minutes
 * setting, channel flags, a reminder time and audit fields.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class RiskAssessmentReminderDBO
    {
        public int Id { get; set; }

        public int OrganisationId { get; set; }

        public int RiskAssessmentId { get; set; }
        
        /// <summary>
        /// This property has no initialiser, so it stays null until something assigns it.
        /// </summary>
        public List<int> UserId { get; set; } // Parsed from userIds array in DB
        
        public int Days { get; set; }

        public int Hours { get; set; }

        public int Minutes { get; set; }

        public bool Notification { get; set; }

        public bool Email { get; set; }

        public bool Whatsapp { get; set; }
        
        public int ReminderTime { get; set; }
        
        public string RiskAssessmentUid { get; set; }

        public int CreatedBy { get; set; }

        public DateTime CreatedOn { get; set; }

        public int? ModifiedBy { get; set; }

        public DateTime? ModifiedOn { get; set; }

        /// <summary>
        /// Status here is a bool, unlike the RecordStatus used by the activity and type rows.
        /// </summary>
        public bool Status { get; set; }

        // Used internally to store raw JSON before deserialization
        public string UserIdRaw { get; set; }
    }
}

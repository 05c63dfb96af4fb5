/*
 * One row of reminder data for a HIRA. It records who to remind, on which channels and when, along
 * with descriptive fields of the related risk assessment such as title, site, department, status
 * and type.
 */
using System;

namespace IncidentReporter.DAL.Models
{
    public class HiraReminderNotificationDBO
    {
        public int Id { get; set; }
        public string Uid { get; set; }
        
        public int OrganisationId { get; set; }

        /// <summary>
        /// DueDate is nullable while ReminderTriggerDate is not, so a row can have a trigger date
        /// without a due date.
        /// </summary>
        public DateTime? DueDate { get; set; }

        public int UserId { get; set; }

        /// <summary>
        /// The three channel flags are independent booleans, so one user can be reached on several
        /// channels at once.
        /// </summary>
        public bool NotificationFlag { get; set; }

        public bool EmailFlag { get; set; }

        public bool WhatsAppFlag { get; set; }

        public string? UserName { get; set; }

        public string? Email { get; set; }

        public string? WhatsAppNumber { get; set; }
        
        public DateTime ReminderTriggerDate { get; set; }

        public int ReminderTime { get; set; }
        public string CountryCode { get; set; }
        public string Title { get; set; }
        
        public int SiteId { get; set; }
        
        public string SiteName { get; set; }
        
        public string DepartmentName { get; set; }
        
        public string CreatedByName { get; set; }
        
        public string StatusName { get; set; }
        
        public string TypeName { get; set; }

        public DateTime CreatedOn { get; set; }
        
        public int RiskAssessmentId { get; set; }
    }
}

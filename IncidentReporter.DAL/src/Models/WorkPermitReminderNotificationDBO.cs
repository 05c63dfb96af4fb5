/*
 * Carries one reminder to deliver to a single user: the permit and its due date, the channels that
 * are switched on, the user's contact details, when it triggers, and display fields such as site,
 * category, status, creator and department. CountryCode is kept apart from WhatsAppNumber.
 */
using System;

namespace IncidentReporter.DAL.Models
{
    public class WorkPermitReminderNotificationDBO
    {
        public int Id { get; set; }
        public string WorkPermitUid { get; set; }
        public int OrganisationId { get; set; }
        public DateTime? DueDate { get; set; }
        public int UserId { get; set; }
        
        /// <summary>
        /// The three channel flags are independent, so more than one channel can be on at the same
        /// time.
        /// </summary>
        public bool NotificationFlag { get; set; }
        public bool EmailFlag { get; set; }
        public bool WhatsAppFlag { get; set; }
        public string UserName { get; set; }
        public string Email { get; set; }
        public string WhatsAppNumber { get; set; }
        public DateTime ReminderTriggerDate { get; set; }
        public int ReminderTime { get; set; }
        public string CountryCode { get; set; }
        public string WorkPermitName { get; set; }
        public int SiteId { get; set; }
        public string SiteName { get; set; }
        public string WorkPermitCategory { get; set; }
        public DateTime CreatedOn { get; set; }
        public string WorkPermitStatusName { get; set; }
        public string CreatedByName { get; set; }
        public string DepartmentName { get; set; }
    }
}

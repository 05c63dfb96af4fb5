/*
 * Plain data holder for one audit reminder, with no logic of its own: the users, days, hours and
 * minutes values, three channel flags, a reminder time and the audit's uid.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class AuditReminderDTO
    {
        /// <summary>
        /// Despite the singular name, this holds a list of user ids, so one reminder can name
        /// several users.
        /// </summary>
        public List<int> UserId { get; set; }
        public int Days { get; set; }
        public int Hours { get; set; }
        public int Minutes { get; set; }
        public bool Notification { get; set; }
        public bool Email { get; set; }
        public bool Whatsapp { get; set; }
        public int ReminderTime { get; set; }
        public string AuditUid { get; set; }
    }
}

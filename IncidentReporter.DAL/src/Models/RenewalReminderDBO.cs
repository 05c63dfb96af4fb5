/*
 * Record of a renewal reminder for an organisation user, with the recipient email and the days
 * left. Every field is nullable.
 */
using System;

namespace IncidentReporter.DAL.Models
{
    public class RenewalReminderDBO
    {
        public long? Id { get; set; }

        public int? OrgId { get; set; }

        public int? UserId { get; set; }
        
        public string UserEmail { get; set; }

        public int? DaysLeft { get; set; }

        public DateTime? Created { get; set; }
    }
}

/*
 * Records one failed login: the identifier used, when it happened, the IP address it came from and
 * an optional blocked-until time.
 */
using System;

namespace IncidentReporter.DAL.Models
{
    public class FailedLoginAttemptDBO
    {
        public int Id { get; set; }
        public string LoginIdentifier { get; set; }
        public DateTime AttemptTime { get; set; }
        public string IPAddress { get; set; }
        public DateTime? BlockedUntil { get; set; }    
    }
}

/*
 * Describes one extension of a work permit: its start and end, duration in hours, and the
 * handover, takeover and initiator users, each as an id with a name. Each user id, each date and
 * the duration are nullable, so any of them may be absent.
 */
using System;

namespace IncidentReporter.DAL.Models
{
    public class WorkPermitExtensionDetailsDTO
    {
        public int Id { get; set; }
        public int WorkPermitId { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public int? HandoverUserId { get; set; }
        public string HandoverUserName { get; set; }
        public string JobPerformerName { get; set; }
        public int? TakeoverUserId { get; set; }
        public string TakeoverUserName { get; set; }
        public int? PermitInitiatorId { get; set; }
        public string PermitInitiatorName { get; set; }
        public int? DurationInHours { get; set; }
    }
}

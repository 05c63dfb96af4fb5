using System;

namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// The checks row of an Audit V2 record (audit_checks_v2): the checks, the action history, the
    /// list page values and the transition history, one active row per audit.
    /// </summary>
    public class AuditV2ChecksDbo
    {
        public int Id { get; set; }
        public int AuditId { get; set; }
        public int OrganisationId { get; set; }
        public string Checks { get; set; }
        public string ActionChecks { get; set; }
        public string ListPageChecks { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
        public string TransitionHistory { get; set; }
    }
}

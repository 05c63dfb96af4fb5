/*
 * Names an investigation for the audit log by its UID, site, department, type, status, linked
 * incident and initiator, all as plain strings.
 */
namespace IncidentReporter.DAL.Models
{
    public class AuditLogInvestigationDTO
    {
        public string Uid { get; set; }
        public string Site { get; set; }
        public string Department { get; set; }
        public string InvestigationType { get; set; }
        public string Status { get; set; }
        public string AssociatedIncident { get; set; }
        public string InitiatedBy { get; set; }
    }
}

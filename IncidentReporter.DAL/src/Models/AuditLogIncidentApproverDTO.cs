/*
 * Carries one approver's user name and whether they approved, for audit log entries.
 */
namespace IncidentReporter.DAL.Models
{
    public class AuditLogIncidentApproverDTO
    {
        public string UserName { get; set; }
        public bool IsApproved {  get; set; }
    }
}

/*
 * Extends the injured-person response with a readable name for the injured person's user type, for
 * audit logs.
 */
namespace IncidentReporter.DAL.Models
{
    public class AuditLogInjuredPersonDTO:IncidentFIRInjuredPersonResponseDTO
    {
        public string InjuredPersonUserTypeName { get; set; }
    }
}

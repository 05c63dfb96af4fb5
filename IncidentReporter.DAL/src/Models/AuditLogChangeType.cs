/*
 * Kinds of logged change: 1 is created, 2 updated and 3 deleted. Zero is unnamed.
 */
namespace IncidentReporter.DAL.Models
{
    public enum AuditLogChangeType
    {
        Created = 1,
        Updated = 2,
        Deleted = 3
    }
}

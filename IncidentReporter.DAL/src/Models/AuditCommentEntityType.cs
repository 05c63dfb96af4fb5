/*
 * Two comment targets, Audit and AuditType, numbered from 1, so zero is unnamed.
 */
namespace IncidentReporter.DAL.Models
{
    public enum AuditCommentEntityType
    {
        Audit = 1,
        AuditType = 2
    }
}

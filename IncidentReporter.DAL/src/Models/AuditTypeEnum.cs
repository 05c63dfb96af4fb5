/*
 * Defines two audit kinds, numbered from one, so the default zero matches neither.
 */
namespace IncidentReporter.DAL.Models
{
    public enum AuditTypeEnum
    {
        Internal = 1,
        External = 2
    }
}

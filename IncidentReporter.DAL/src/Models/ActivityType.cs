/*
 * Activity codes 1 to 9 for incident lifecycle steps and notification creation. The values are
 * explicit, so reordering members keeps them.
 */
namespace IncidentReporter.DAL.Models
{
    public enum ActivityType
    {
        INCIDENT_CREATION = 1,
        INCIDENT_RESOLVE = 2,
        INCIDENT_REOPEN = 3,
        INCIDENT_ASSIGNMENT = 4,
        INCIDENT_COMMENT = 5,
        NOTIFICATION_CREATION = 6,
        INCIDENT_CLOSED = 7,
        IncidentEscalate = 8,
        IncidentAccepted = 9
    }
}

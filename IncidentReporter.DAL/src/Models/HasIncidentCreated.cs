/*
 * Two-valued flag recording whether an incident was created, stored as 1 or 0.
 */
namespace IncidentReporter.DAL.Models
{
    public enum HasIncidentCreated
    {
        IncidentCreated = 1,
        IncidentNotCreated = 0
    }
}

/*
 * Lists the organisational scope levels for a recipient and a scope mode valued None, All or Any.
 */
namespace IncidentReporter.DAL.Models.DTOs.NotificationOrchestrator
{
    public enum RecipientScopeType
    {
        Site = 1,
        Department = 2,
        Section = 3,
        Area = 4,
        Company = 5
    }

    public enum RecipientScopeMode
    {
        None = 0,
        All = 1,
        Any = 2
    }
}

/*
 * Task states are numbered 1 to 6, so zero matches no named state.
 */
namespace IncidentReporter.DAL.Models
{
    public enum AutoTaskCreationStatus
    {
        Open = 1,
        Resolved = 2,
        Closed = 3,
        Assigned = 4,
        Rejected = 5,
        Validated = 6
    }
}

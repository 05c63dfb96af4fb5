/*
 * Scheduling progress starts with Pending at 0, so an unset value reads as Pending.
 */
namespace IncidentReporter.DAL.Models
{
    public enum BatchSchedulingStatus
    {
        Pending = 0,
        Processing = 1,
        Completed = 2,
        Failed = 3
    }
}

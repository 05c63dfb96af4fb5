/*
 * Allocation progress runs from Pending to Completed or Failed. Pending is 0 and so is the
 * default.
 */
namespace IncidentReporter.DAL.Models
{
    public enum AttendeeAllocationStatus
    {
        Pending = 0,
        Processing = 1,
        Completed = 2,
        Failed = 3
    }
}

/*
 * Unlike CourseBatchStatus, COMPLETED is 1 and DRAFT is 2 here, and PENDING and ABSENTEE have no
 * entry.
 */
namespace IncidentReporter.DAL.Models
{
    public enum CourseBatchStatusSort
    {
        COMPLETED = 1,
        DRAFT = 2,
        PLANNED = 3,
        STOPPED = 4
    }
}

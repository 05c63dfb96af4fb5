namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// These numbers are stored for each batch; the sort order is kept apart in
    /// CourseBatchStatusSort.
    /// </summary>
    public enum CourseBatchStatus
    {
        DRAFT = 1,
        COMPLETED = 2,
        PLANNED = 3,
        STOPPED = 4,
        PENDING = 5,
        ABSENTEE = 6,
        // Names the API gives the same states.
        WaitingForAttendance = PENDING,
        Canceled = STOPPED,
        Cancelled = STOPPED,
        Closed = COMPLETED,
    }
}

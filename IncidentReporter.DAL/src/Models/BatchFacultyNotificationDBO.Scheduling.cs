namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// A batch's faculty notification as CoursesBLL gathers it before the batches are stored: the
    /// batch (TempBatchId until it has its id), the faculty user and the schedule's settings.
    /// </summary>
    public partial class BatchFacultyNotificationDBO
    {
        public int TempBatchId { get; set; }
        public CourseBatchesDBO Batch { get; set; }
        public bool? FacultyUserNotification { get; set; }
        public CourseScheduleFrequency? BatchSchedule { get; set; }
        public int CreatedBy { get; set; }
        public int? UserId { get; set; }
        public UserDBO FacultyUserDBO { get; set; }
    }
}

using System;

namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// A batch as a course schedule creates it (CoursesBLL): the schedule's frequency, dates, times,
    /// quiz timer and faculty notification carried onto the batch, and its designation.
    /// </summary>
    public partial class CourseBatchesDBO
    {
        public bool? FacultyUserNotification { get; set; }
        public CourseScheduleFrequency? BatchSchedule { get; set; }
        public DateTime? NextScheduleDate { get; set; }
        public DateTime? BatchDate { get; set; }
        public TimeSpan? BatchStartTime { get; set; }
        public TimeSpan? BatchEndTime { get; set; }
        public string BatchTimeZone { get; set; }
        public int? BatchQuizTimer { get; set; }
        public bool? BatchIsOnlineTraining { get; set; }
        public string BatchDesignation { get; set; }
    }
}

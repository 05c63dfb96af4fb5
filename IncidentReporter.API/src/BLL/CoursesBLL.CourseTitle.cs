using IncidentReporter.DAL.Models;

namespace IncidentReporter.API.BLL
{
    public partial class CoursesBLL
    {
        /// <summary>The title a course's generated batches are named by: its name, else its short code.</summary>
        private static string ResolveCourseTitle(CoursesDBO course)
        {
            return !string.IsNullOrWhiteSpace(course?.CourseName) ? course.CourseName.Trim() : course?.CourseShortCode;
        }
    }
}

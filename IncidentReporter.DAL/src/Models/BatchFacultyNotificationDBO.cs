namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// One batch of a course schedule, told to its faculty when the batch scheduler creates it.
    /// </summary>
    public partial class BatchFacultyNotificationDBO
    {
        public string CourseName { get; set; }
        public int? FacultyUserId { get; set; }
        public string FacultyUserName { get; set; }
        public string SiteName { get; set; }
        public string StartDate { get; set; }
        public string OrganisationName { get; set; }
        public string CountryCode { get; set; }
        public string WhatsappNumber { get; set; }
        public int? CourseId { get; set; }
        public int? OrganisationId { get; set; }
        public int? BatchId { get; set; }
        public string BatchName { get; set; }
    }
}

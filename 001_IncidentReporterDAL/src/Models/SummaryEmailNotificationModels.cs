using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class AuditWeeklyReminderDTO
    {
    }

    public class PssrWeeklyReminderDTO
    {
    }

    public class WeeklyReminderReportTrainingDTO
    {
        public int BatchId { get; set; }
        public int BatchStatus { get; set; }
        public int CourseId { get; set; }
        public string CourseName { get; set; }
        public string CreatedByName { get; set; }
        public DateTime CreatedOn { get; set; }
        public bool IsOnlineTraining { get; set; }
        public int OrganisationId { get; set; }
        public int ParticipantStatus { get; set; }
        public List<int> SiteIds { get; set; }
        public string SiteNames { get; set; }
    }
}

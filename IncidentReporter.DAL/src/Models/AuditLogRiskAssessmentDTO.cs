/*
 * Flat audit-log snapshot of a risk assessment, held mostly as display strings, with nested
 * activities and the reminder configuration attached.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class AuditLogRiskAssessmentDTO
    {
        public string SiteName { get; set; }
        public string HiraType { get; set; }
        public string? HiraName { get; set; }
        public string? CompanyName { get; set; }
        public string? DepartmentName { get; set; }
        public string HiraStatus { get; set; }
        /// <summary>
        /// Held as text, not a DateTime, so this type does no date parsing or formatting.
        /// </summary>
        public string? NextRevisionDate { get; set; }
        public decimal? RevisionNumber { get; set; }
        public string? AssociatedTasks { get; set; }

        public List<AuditRiskAssessmentActivityDTO>? Activities { get; set; }
        public List<RiskAssessmentReminderDBO>? RemindersConfig { get; set; }
    }
}

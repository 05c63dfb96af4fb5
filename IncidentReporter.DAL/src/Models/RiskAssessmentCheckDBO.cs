using System;

namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// Represents a Risk Assessment check document (SurveyBotRootDBO equivalent for Risk Assessment).
    /// </summary>
    public class RiskAssessmentCheckDBO
    {
        /// <summary>
        /// One stored check set per assessment, optionally narrowed to an activity and
        /// sub-activity.
        /// </summary>
        public int Id { get; set; }
        public int RiskAssessmentId { get; set; }
        public int? ActivityId { get; set; }
        public int? SubActivityId { get; set; }
        /// <summary>
        /// ConfigChecks holds serialized JSON and may be null when no checks have been saved.
        /// </summary>
        public string? ConfigChecks { get; set; } // JSON
        public int? CreatedBy { get; set; }
        public DateTime? CreatedOn { get; set; }
        public int? ModifiedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public RecordStatus Status { get; set; }
    }
}

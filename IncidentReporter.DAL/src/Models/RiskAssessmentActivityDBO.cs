/*
 * Database row for a risk assessment activity, scoped to an organisation and optionally to a
 * department, with its sub-activities attached.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class RiskAssessmentActivityDBO
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int OrganisationId { get; set; }
        public int TypeId { get; set; } // reference to RiskAssessmentActivityTypeDBO.Id

        public int? CreatedBy { get; set; }
        public int? ModifiedBy { get; set; }

        public DateTime? CreatedOn { get; set; }
        public DateTime? ModifiedOn { get; set; }
        /// <summary>
        /// The list is nullable, so code reading it must handle an activity loaded without its
        /// sub-activities.
        /// </summary>
        public List<RiskAssessmentSubActivityDBO>? SubActivities { get; set; }

        public RecordStatus Status { get; set; }
        public int? DepartmentId { get; set; }
    }
}

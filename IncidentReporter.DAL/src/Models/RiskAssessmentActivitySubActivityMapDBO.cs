/*
 * Link row joining one activity id to one sub-activity id within an organisation, with audit
 * fields and a record status.
 */
using System;

namespace IncidentReporter.DAL.Models
{
    public class RiskAssessmentActivitySubActivityMapDBO
    {
        public int Id { get; set; }
        public int ActivityId { get; set; }
        public int SubActivityId { get; set; }

        public int? CreatedBy { get; set; }
        public DateTime? CreatedOn { get; set; }
        public int? ModifiedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }

        public RecordStatus Status { get; set; }
        public int OrganisationId { get; set; }
    }
}

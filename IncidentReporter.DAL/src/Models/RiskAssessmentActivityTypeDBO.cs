/*
 * Database row for an activity type, named per organisation, with nullable audit fields and a
 * record status.
 */
using System;

namespace IncidentReporter.DAL.Models
{
    public class RiskAssessmentActivityTypeDBO
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int OrganisationId { get; set; }

        public int? CreatedBy { get; set; }
        public int? ModifiedBy { get; set; }

        public DateTime? CreatedOn { get; set; }
        public DateTime? ModifiedOn { get; set; }

        public RecordStatus Status { get; set; }
    }
}

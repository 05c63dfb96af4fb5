/*
 * Row shape with an id, name, configuration string, organisation, risk score limit, non-nullable
 * audit fields and a record status.
 */
using System;

namespace IncidentReporter.DAL.Models
{
    public class RiskAssessmentUpdateDBO
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Configuration { get; set; }
        public int OrganisationId { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
        public int RiskScoreMaxLimit { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public RecordStatus Status { get; set; }
    }
}

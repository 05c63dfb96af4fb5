/*
 * Risk assessment type row with a string configuration, nullable audit fields, a RecordStatus and
 * an optional short code; unlike RiskAssessMentTypetDBO, it has no risk score limit.
 */
using System;

namespace IncidentReporter.DAL.Models
{
    public class RiskAssessmentTypeDBO
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Configuration { get; set; }
        public int OrganisationId { get; set; }
        public int? CreatedBy { get; set; }
        public int? ModifiedBy { get; set; }
        public DateTime? CreatedOn { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public RecordStatus Status { get; set; }
        public string? ShortCode { get; set; }
    }
}

/*
 * Database row for a risk assessment type. It stores the configuration as a plain string, the
 * status as an int, a risk score maximum and an optional short code.
 */
using System;

namespace IncidentReporter.DAL.Models
{
    public class RiskAssessMentTypetDBO
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public string Configuration { get; set; }

        public int OrganisationId { get; set; }

        public int CreatedBy { get; set; }

        public int ModifiedBy { get; set; }

        public DateTime CreatedOn { get; set; }
        public int Status { get; set; }

        public int RiskScoreMaxLimit { get; set; }
        
        public string? ShortCode { get; set; }
    }
}

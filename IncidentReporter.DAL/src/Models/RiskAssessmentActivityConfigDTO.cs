/*
 * Activity configuration of one risk assessment: a tree of activities and sub-activities with
 * their type ids and names, plus optional high, medium and low counts for RR and for residual
 * risk.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class RiskAssessmentActivityConfigDTO
    {
        public int RiskAssessmentId { get; set; }
        public List<RiskAssessmentActivityDTO>? Activities { get; set; }
        /// <summary>
        /// The counts are nullable, so an absent count stays distinct from zero.
        /// </summary>
        public int? HighRRCount { get; set; }
        public int? MediumRRCount { get; set; }
        public int? LowRRCount { get; set; }
        public int? HighResidualRiskCount { get; set; }
        public int? MediumResidualRiskCount { get; set; }
        public int? LowResidualRiskCount { get; set; }
    }

    public class RiskAssessmentActivityDTO
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int TypeId { get; set; }
        public string? TypeName { get; set; }
        public List<RiskAssessmentSubActivityDTO>? SubActivities { get; set; }
    }

    public class RiskAssessmentSubActivityDTO
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int TypeId { get; set; }
        public string? TypeName { get; set; }

        /// <summary>
        /// Newtonsoft serialization skips ConfigString in both directions, so only the
        /// Configuration token reaches JSON output or is read from JSON input.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public string? ConfigString { get; set; }

        public Newtonsoft.Json.Linq.JToken? Configuration { get; set; }
    }
}

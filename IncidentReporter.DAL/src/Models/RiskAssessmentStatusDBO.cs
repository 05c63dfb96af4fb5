/*
 * Risk assessment status row per organisation, with a name, a past-tense name, a description, a
 * Position value and audit fields.
 */
using System;

namespace IncidentReporter.DAL.Models
{
    public class RiskAssessmentStatusDBO
    {
        public int Id { get; set; }
        public int OrganisationId { get; set; }
        public string Name { get; set; }
        public string PastTenseName { get; set; }
        public string StatusDescription { get; set; }
        public DateTime? CreatedOn { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public int? CreatedBy { get; set; }
        public int? ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }

        /// <summary>
        /// Position is a plain int, and this type enforces no range or uniqueness on it.
        /// </summary>
        public int Position { get; set; }
    }
}

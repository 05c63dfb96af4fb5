/*
 * Database row for a sub-activity under one activity, with its configuration held both as raw text
 * and as a parsed JSON token.
 */
using System;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Models
{
    public class RiskAssessmentSubActivityDBO
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int OrganisationId { get; set; }
        public int TypeId { get; set; } // reference to RiskAssessmentActivityTypeDBO.Id
        public int ActivityId { get; set; }

        public int CreatedBy { get; set; }
        public int? ModifiedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public RecordStatus Status { get; set; }
        /// <summary>
        /// ConfigString and Configuration are not linked here, so changing one does not update the
        /// other.
        /// </summary>
        public string? ConfigString { get; set; }
        public JToken? Configuration { get; set; }
    }
}

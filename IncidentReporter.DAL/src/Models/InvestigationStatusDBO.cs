/*
 * Stores one investigation status for an organisation, with its name, past-tense name, position,
 * audit fields and record status.
 */
using System;

namespace IncidentReporter.DAL.Models
{
    public class InvestigationStatusDBO
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string PastTenseName { get; set; }
        public int Position { get; set; }
        public int OrganisationId { get; set; }
        /// <summary>
        /// CreatedOn and ModifiedOn are both nullable here, so a status row can lack either time.
        /// </summary>
        public DateTime? CreatedOn { get; set; }
        public DateTime? ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public int? ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
    }
}

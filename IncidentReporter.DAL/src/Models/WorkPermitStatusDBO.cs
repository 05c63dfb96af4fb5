/*
 * Stores a permit status for an organisation, with its name, past-tense name, an int Position and
 * audit fields. WorkPermitResponseDTO has matching fields.
 */
using System;

namespace IncidentReporter.DAL.Models
{
    public class WorkPermitStatusDBO
    {
        public int Id { get; set; }
        public int OrganisationId { get; set; }
        public string Name { get; set; }
        public string PastTenseName { get; set; }
        public int Position { get; set; }
        public DateTime CreatedOn { get; set; }
        public int CreatedBy { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int ModifiedBy { get; set; }
        public RecordStatus Status { get; set; }
    }
}

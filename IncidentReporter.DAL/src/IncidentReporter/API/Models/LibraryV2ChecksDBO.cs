/*
 * Row shape for checks stored against an entity, with the entity type as text and the checks as a
 * JSON string.
 */
using System;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.API.Models
{
    public class LibraryV2ChecksDBO
    {
        public int Id { get; set; }
        public int OrganisationId { get; set; }
        public int EntityId { get; set; }
        public string EntityType { get; set; }
        public string Checks { get; set; }
        public DateTime CreatedOn { get; set; }
        public DateTime ModifiedOn { get; set; }
        public int CreatedBy { get; set; }
        public int ModifiedBy { get; set; }
        public int Status { get; set; }
    }
}

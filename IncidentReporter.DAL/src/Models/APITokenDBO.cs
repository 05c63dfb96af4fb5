/*
 * Holds one API token record for an organisation, with its creator and status; every field is
 * nullable, so any of them can be null after a partial load.
 */
using Newtonsoft.Json;
using System;

namespace IncidentReporter.DAL.Models
{
    public class APITokenDBO
    {
        public int? Id { get; set; }
        public int? OrganisationId { get; set; }
        public string OrganisationName { get; set; }
        public int? CreatedBy { get; set; }
        public string Token { get; set; }
        public string CreatedByName { get; set; }
        public RecordStatus? Status { get; set; }
        public DateTime? CreatedOn { get; set; }
    }
}

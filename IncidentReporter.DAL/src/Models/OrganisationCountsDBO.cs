/*
 * Holds counts for one organisation: app users, portal users, and open, closed and resolved
 * incidents. Only the organisation id is non-nullable.
 */
namespace IncidentReporter.DAL.Models
{
 public   class OrganisationCountsDBO
    {
        public int? AppUsers { get; set; }
        public int? PortalUsers { get; set; }
        public int? OpenIncidents { get; set; }
        public int? CLosedIncidents { get; set; }
        public int? ResolvedIncidents { get; set; }
        public int OrganisationId { get; set; }
        public string OrganisationName { get; set; }
    }
}

/*
 * Holds a nullable user count for one named organisation.
 */
namespace IncidentReporter.DAL.Models
{
    public class UserCountsDBO
    {
        public int? Count { get; set; }
        public int OrganisationId { get; set; }
        public string OrganisationName { get; set; }
    }
}

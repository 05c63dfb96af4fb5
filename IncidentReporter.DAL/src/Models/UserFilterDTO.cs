/*
 * Holds a user's id and name, with non-nullable company and organisation ids.
 */
namespace IncidentReporter.DAL.Models
{
    public class UserFilterDTO
    {
        public int UserId { get; set; }
        public string UserName { get; set; }
        public int CompanyId { get; set; }
        public int OrganisationId { get; set; }
    }
}

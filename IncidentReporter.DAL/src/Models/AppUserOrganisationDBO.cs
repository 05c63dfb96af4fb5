/*
 * Pairs a user id with an organisation id, both non-nullable integers.
 */
namespace IncidentReporter.DAL.Models
{
 public   class AppUserOrganisationDBO
    {
        public int UserId { get; set; }
        public int OrgId { get; set; }
    }
}

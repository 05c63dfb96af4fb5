/*
 * Pairs a user id with an organisation id, in the same shape as AppUserOrganisationDBO.
 */
namespace IncidentReporter.DAL.Models
{
   public class PortalUserOrganisationDBO
    {
        public int UserId { get; set; }
        public int OrgId { get; set; }
    }
}

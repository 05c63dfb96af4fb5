/*
 * Links an organisation id to a user id, both required integers.
 */
namespace IncidentReporter.DAL.Models
{
  public  class OrganisationOwnersDBO
    {
        public int OrganisationId { get; set; }
        public int UserId { get; set; }
    }
}

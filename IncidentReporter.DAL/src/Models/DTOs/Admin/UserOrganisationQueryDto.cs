/*
 * Holds one user-to-organisation pairing as two integer ids read from a query.
 */
namespace IncidentReporter.DAL.Models.DTOs.Admin
{
  public class UserOrganisationQueryDto
  {
    public int UserId { get; set; }
    public int OrganisationId { get; set; }
  }
}

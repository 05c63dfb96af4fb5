/*
 * Carries one user's role as a query row: user id, role id and role name.
 */
namespace IncidentReporter.DAL.Models.DTOs.Admin
{
  // viewmodel of query results
  public class UserRoleQueryDto
  {
    public int UserId { get; set; }
    public int RoleId { get; set; }
    public string RoleName { get; set; }
  }
}

/*
 * Links a user to a MimetoRole in an organisation, and all ids are nullable.
 */
namespace IncidentReporter.DAL.Models
{
   public class UserMimetoRoleDBO
    {
        public int? Id { get; set; }
        public int? UserId { get; set; }
        public int? MimetoRoleId { get; set; }
        public int? OrgId { get; set; }
    }
}

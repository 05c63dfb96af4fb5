/*
 * Pairs a MimetoRoleId with a UserId; one instance is one mapping.
 */
namespace IncidentReporter.DAL.Models
{
    public class RoleUserMappingDto
    {
        public int MimetoRoleId { get; set; }
        public int UserId  { get; set; }
    }
}

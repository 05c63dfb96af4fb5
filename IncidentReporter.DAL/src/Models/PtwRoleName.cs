/*
 * Pairs a PTW role id with the name shown for it.
 */
namespace IncidentReporter.DAL.Models
{
    public class PtwRoleName
    {
        public int RoleId { get; set; }
        public string DisplayName { get; set; }
    }
}

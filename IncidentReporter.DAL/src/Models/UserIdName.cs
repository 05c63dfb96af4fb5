/*
 * Pairs a user id with a display name.
 */
namespace IncidentReporter.DAL.Models
{
    public class UserIdName
    {
        public int Id { get; set; }
        public string DisplayName { get; set; }
    }
}

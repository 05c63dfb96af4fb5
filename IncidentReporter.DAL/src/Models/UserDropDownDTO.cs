/*
 * Pairs a user id with a display name.
 */
namespace IncidentReporter.DAL.Models
{
 public   class UserDropDownDTO
    {
        public int UserId { get; set; }
        public string DisplayName { get; set; }
    }
}

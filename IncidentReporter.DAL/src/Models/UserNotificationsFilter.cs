/*
 * Paging for a user's notifications, optionally narrowed by read state when IsRead has a value.
 */
namespace IncidentReporter.DAL.Models
{
    public class UserNotificationsFilter
    {
        public int PageNumber { get; set; }
        public int PageLimit { get; set; }
        public bool? IsRead { get; set; }
    }
}

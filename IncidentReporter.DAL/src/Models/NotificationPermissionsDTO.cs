/*
 * Two flags saying whether ticket and PTW notifications may be sent.
 */
namespace IncidentReporter.DAL.Models
{
    public class NotificationPermissionsDTO
    {
        public bool CanSendTicketNotifications { get; set; }
        public bool CanSendPTWNotifications { get; set; }
    }
}

namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// A notification type (EscalateNotificationType number) that a ticket category notifies at once.
    /// </summary>
    public class DivisionCronDetailDBO
    {
        public int NotificationTypeId { get; set; }
    }
}

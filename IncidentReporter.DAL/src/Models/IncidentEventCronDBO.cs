namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// One immediate notification of a new ticket to one recipient on one channel.
    /// </summary>
    public class IncidentEventCronDBO
    {
        public long IncidentId { get; set; }
        public int OrganisationId { get; set; }
        public int UserOrganisationId { get; set; }
        public EscalateNotificationType NotificationType { get; set; }
        public int IncidentAttachmentCount { get; set; }
    }
}

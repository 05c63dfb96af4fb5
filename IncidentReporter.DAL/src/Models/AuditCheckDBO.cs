namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// An audit's answered checklist as the notification sender reads it for the overall score:
    /// Checks is the stored checklist JSON (an object with "Sections", or the list of sections).
    /// </summary>
    public class AuditCheckDBO
    {
        public string Checks { get; set; }
    }
}

/*
 * A task attached to an audit section, with a numeric id, a string UID and its description.
 */
namespace IncidentReporter.DAL.Models
{
    public class AuditSectionTask
    {
        public int Id { get; set; }
        public string UID { get; set; }
        public string TaskDescription { get; set; }
    }
}

/*
 * One auditor on an audit, given by auditor id and user id, with a display name and a separate
 * external user name.
 */
namespace IncidentReporter.DAL.Models
{
    public class AuditorDTO
    {
        public int AuditorId { get; set; }
        public int AuditId { get; set; }
        public int AuditorUserId { get; set; }
        public string AuditorDisplayName { get; set; }
        public string ExternalUserName { get; set; }
    }
}

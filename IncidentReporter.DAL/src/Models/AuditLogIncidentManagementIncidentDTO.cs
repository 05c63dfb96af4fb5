/*
 * Describes an incident-management incident for the audit log as plain strings: site, area,
 * department, process, asset, reporter, incident type, description, date and status.
 */
namespace IncidentReporter.DAL.Models
{
    public class AuditLogIncidentManagementIncidentDTO
    {
        public string Site { get; set; }
        public string Area { get; set; }
        public string Department { get; set; }
        public string Process { get; set; }
        public string Asset { get; set; }
        public string ReportedBy { get; set; }
        public string TypeOfIncident { get; set; }
        public string IncidentDescription { get; set; }
        /// <summary>
        /// A string rather than a DateTime, so whoever fills it chooses the date format shown in
        /// the log.
        /// </summary>
        public string IncidentDateTime { get; set; }
        public string Status { get; set; }
    }
}

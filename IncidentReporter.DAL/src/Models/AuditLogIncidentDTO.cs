/*
 * Flattens an incident into display strings for an audit log entry, covering site, category,
 * department, treatment, description, reporter and area. Even the incident date and time is held
 * as text rather than a DateTime.
 */
namespace IncidentReporter.DAL.Models
{
    public class AuditLogIncidentDTO
    {
        /// <summary>
        /// Kept as a string, so any date formatting is done before this object is filled.
        /// </summary>
        public string IncidentDateTime { get; set; }
        public string SiteName { get; set; }
        public string CategoryName { get; set; }
        public string DepartmentName { get; set; }
        public string TreatmentOfInjury { get; set; }
        public string Description { get; set; }
        public string ReportedByName { get; set; }
        public string Area { get; set; }
    }
}

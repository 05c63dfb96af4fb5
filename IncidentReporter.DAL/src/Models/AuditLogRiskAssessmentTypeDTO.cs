/*
 * Audit-log view of a risk assessment type: its name, its site names joined into one string, and
 * its sections as raw JSON.
 */
using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Models
{
    public class AuditLogRiskAssessmentTypeDTO
    {
        public string Name { get; set; }
        public string SiteNames { get; set; }
        public JToken? Sections { get; set; }
    }
}

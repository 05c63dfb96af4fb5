/*
 * Audit-log tree of activities and their sub-activities, each carrying a name and a type name;
 * only sub-activities carry a JSON object configuration.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Models
{
    public class AuditRiskAssessmentActivityDTO
    {
        public string? Name { get; set; }
        public string? TypeName { get; set; }
        public List<AuditRiskAssessmentSubActivityDTO>? SubActivities { get; set; }
    }

    public class AuditRiskAssessmentSubActivityDTO
    {
        public string? Name { get; set; }
        public string? TypeName { get; set; }
        public JObject? Configuration { get; set; }
    }
}

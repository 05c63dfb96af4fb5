/*
 * Audit-log shapes for risk assessment checks: one pairs activity and sub-activity ids with raw
 * JSON configuration and checks, and the other holds checks alone.
 */
using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Models
{
    public class AuditLogRiskAssessmentChecksDbo
    {
        public int ActivityId { get; set; }
        public int SubActivityId { get; set; }
        public JToken? Configuration { get; set; }
        public JToken? Checks { get; set; }
    }

    public class AuditLogRiskAssessmentAuditDbo
    {
        public JToken? Checks { get; set; }
    }
}

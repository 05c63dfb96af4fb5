using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Models.DTOs.WorkPermitV2
{
    /// <summary>
    /// Audit log record for a WorkPermit V2 change.
    /// </summary>
    public class AuditLogWorkPermitV2Dbo
    {
        /// <summary>Gets or sets the checks JSON snapshot.</summary>
        public JToken Checks { get; set; }

        /// <summary>Gets or sets the state label.</summary>
        public string State { get; set; }
    }
}

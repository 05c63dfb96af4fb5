using System;

using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    /// <summary>
    /// Full-file CREATE or UPDATE of safety alert rows into global AuditLogs for dashboard tiles.
    /// JSON metadata includes Checks (category checklist array) and AssignedTo (user names).
    /// </summary>
    public class AuditLogSafetyAlertsDbo
    {
        public string Description { get; set; }
        public DateTime? AlertTimestamp { get; set; }
        public DateTime? DueDate { get; set; }
        public List<string> AssignedTo { get; set; }
        /// <summary>Category checklist answers; parsed to a JSON array for metadata.</summary>
        public JToken Checks { get; set; }
        /// <summary>Optional; used with State when updating an existing log.</summary>
        public string Trigger { get; set; }
        /// <summary>Workflow transition comment for this save; empty string when there is no comment.</summary>
        public string Comments { get; set; }
        /// <summary>Downloaded-to-system S3 attachments for this save; empty array when none.</summary>
        public JArray SectionFiles { get; set; }
        /// <summary>
        /// Manual workflow step actors for audit log; {"user": [...ids], "supervisorIds": [...], "sqhIds": [...], "shsIds": [...], "checker": [...], "submitter": [...], "contractor": [...]}.
        /// Null/missing => auto-fill for manual steps with approver/ehs contextType.
        /// Empty arrays => honored as zero actors; manual steps with no context actors are skipped in the log.
        /// </summary>
        public Dictionary<string, List<int>> ActorContext { get; set; }
        /// <summary>Optional workflow state hint used with trigger during update transition lookup.</summary>
        public string State { get; set; }
    }
}

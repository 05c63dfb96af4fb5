/*
 * Models one workflow transition history entry and the upkeep around stored history: a row id with
 * its history text, a check that a table has the needed columns, and a per-table cleanup result
 * with scan, update and invalid-JSON counts.
 */
using System;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.DAL.Models
{
    public class TransitionHistoryDbo
    {
        public string StateName { get; set; }
        public int? WorkflowStateId { get; set; }
        public int? StateTypeId { get; set; }

        public string Trigger { get; set; }
        public int? UserId { get; set; }
        public string UserName { get; set; }
        public int? UserMimetoRoleId { get; set; }
        public string Comments { get; set; }
        public DateTime? TransitionedAt { get; set; }

        public string CreatedByPicture { get; set; }

        public string UserAvatarUrl { get; set; }
        /// <summary>
        /// A JArray that stays null when no section files are supplied.
        /// </summary>
        public JArray SectionFiles { get; set; }
    }

    public class TransitionHistoryUpdateDbo
    {
        public int Id { get; set; }
        public string TransitionHistory { get; set; }
    }

    public class TransitionHistoryTableCheckDbo
    {
        public bool TableExists { get; set; }
        public bool HasIdColumn { get; set; }
        public bool HasTransitionHistoryColumn { get; set; }

        /// <summary>
        /// True only when all three checks pass; for example TableExists and HasIdColumn true but
        /// HasTransitionHistoryColumn false gives false.
        /// </summary>
        public bool IsUsable => TableExists && HasIdColumn && HasTransitionHistoryColumn;
    }

    public class TransitionHistoryCleanupTableResultDto
    {
        public string TableName { get; set; }
        public string Status { get; set; }
        public string Reason { get; set; }

        public int RecordsScanned { get; set; }
        public int RecordsUpdated { get; set; }
        public int RecordsWithInvalidJson { get; set; }

        public string Error { get; set; }
    }
}

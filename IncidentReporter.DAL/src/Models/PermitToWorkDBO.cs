/*
 * Shapes for a division audit summary and a paged division history: a filter with defaults, the
 * history rows, and a result holding the rows with a count.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class AuditLogDivisionDto
    {
        public string DivisionName { get; set; }
        public string ShortCode { get; set; }
        /// <summary>
        /// Sites and AssetTypes are single strings here, while DivisionDBO keeps them as lists of
        /// ints.
        /// </summary>
        public string Sites { get; set; }
        public string AssetTypes { get; set; }
        public bool? AllowAnonymousReporting { get; set; }
        public bool? AllowUsersInvolved { get; set; }
        public bool? AllowAssetsInvolved { get; set; }
        public bool? EnableMedia { get; set; }
        public bool? AllowReportingInsideGeofenceOnly { get; set; }
        public bool? AllowThisForAllAppUsers { get; set; }
        public bool? AllowThisForAllFieldStaff { get; set; }

        // Counts
        public int? ChecklistCount { get; set; }
        public int? InvestigationChecklistCount { get; set; }
        public int? EscalateAndInformToCount { get; set; }
        public int? AssociatedAttachmentsCount { get; set; }
        public int? FieldStaffCount { get; set; }
    }
    public class DivisionHistoryDbo
    {
        public int Id { get; set; }
        public int EntityId { get; set; }
        public DivisionEntityType EntityType { get; set; }
        public string Comments { get; set; }
        public DateTime CreatedOn { get; set; }
        public int CommentedBy { get; set; }
        public RecordStatus Status { get; set; }
        public string CommentedByName { get; set; }
        public string CreatedByPicture { get; set; }
    }

    public class DivisionHistoryFilterDto
    {
        /// <summary>
        /// An object built without these values carries PageNumber 1 and PageLimit 10.
        /// </summary>
        public int PageNumber { get; set; } = 1;
        public int PageLimit { get; set; } = 10;
    }

    public class DivisionHistoryResultDto
    {
        /// <summary>
        /// RecordCount is set on its own and not computed from HistoryList, so the two can differ.
        /// </summary>
        public int RecordCount { get; set; }
        public List<DivisionHistoryDbo> HistoryList { get; set; }
    }
}

/*
 * Filter, date-range, pagination, sorting and association criteria for listing Safety Kaizen V2
 * records.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.SafetyKaizenV2
{
    /// <summary>
    /// Filter + pagination DTO for the Safety Kaizen V2 list endpoint.
    /// </summary>
    public class SafetyKaizenV2FilterParamDto
    {
        public List<int> InitiatedBy { get; set; }
        public List<int> CategoryIds { get; set; }
        public List<int> StatusTypeIds { get; set; }
        public List<int> SiteIds { get; set; }

        // ── Pending-with-me ───────────────────────────────────────────────────
        public bool ShowPendingWithMe { get; set; }
        /// <summary>
        /// Holds record IDs separately from the ShowPendingWithMe flag above. The PMC V2 filter
        /// documents the same pair as IDs resolved by the service layer.
        /// </summary>
        public List<int> PendingWithMeIds { get; set; }
        /// <summary>
        /// Nullable, so it carries a user ID only when one is supplied.
        /// </summary>
        public int? ShowOwnUserId { get; set; }

        // ── Date range ────────────────────────────────────────────────────────
        public DateTime? FromDate { get; set; }
        public DateTime? ToDate { get; set; }

        // ── Pagination & Search ───────────────────────────────────────────────
        public int? PageNumber { get; set; }
        /// <summary>
        /// Nullable with no default value, so omitted paging values arrive as null.
        /// </summary>
        public int? PageLimit { get; set; }
        public string SearchTerm { get; set; }
        public List<string> SortingColumn { get; set; }
        public List<string> SortingOrder { get; set; }

        // ── Module association filters ────────────────────────────────────────
        public List<ModuleAssociationFilterDto> AssociationFilters { get; set; }
    }
}

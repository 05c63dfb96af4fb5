using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.QualityManagementV2
{
    /// <summary>
    /// Filter + pagination DTO for the Quality Management V2 list endpoint.
    /// All multi-value filters are List<int>, consistent with the product convention.
    /// </summary>
    public class QualityManagementV2FilterParamDto
    {
        public List<int> SiteIds { get; set; }
        public List<int> CategoryIds { get; set; }

        /// <summary>Filter by specific QualityManagementStatusIds.</summary>
        public List<int> QualityManagementStatusIds { get; set; }

        /// <summary>Filter by list of CreatedBy user IDs.</summary>
        public List<int> CreatedBy { get; set; }

        public DateTime? ToDate { get; set; }
        public DateTime? FromDate { get; set; }

        // ── Pagination & Search ───────────────────────────────────────────────
        public int? PageNumber { get; set; }
        public int? PageLimit { get; set; }
        public string SearchTerm { get; set; }
        public List<string> SortingColumn { get; set; }
        public List<string> SortingOrder { get; set; }

        // ── Module association filters ────────────────────────────────────────
        public List<ModuleAssociationFilterDto> AssociationFilters { get; set; }

        // ── Pending-with-me ───────────────────────────────────────────────────
        public bool ShowPendingWithMe { get; set; }

        /// <summary>
        /// Pre-resolved IDs from IDataAccess.GetPendingWithMeQualityManagementIdsAsync.
        /// Service layer resolves and populates this; controller just sets the flag.
        /// </summary>
        public List<int> PendingWithMeQualityManagementIds { get; set; }
    }
}

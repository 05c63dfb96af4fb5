using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.TniV2
{
    /// <summary>
    /// Filter + pagination DTO for the TNI V2 list endpoint.
    /// All multi-value filters are List<int>, consistent with the product convention.
    /// </summary>
    public class TniV2FilterParamDto
    {
        public List<int> SiteIds { get; set; }
        public List<int> CategoryIds { get; set; }

        /// <summary>Filter by specific TniStatusIds.</summary>
        public List<int> TniStatusIds { get; set; }

        /// <summary>Filter by CreatedBy user ID.</summary>
        public List<int> CreatedBy { get; set; }

        public DateTime? ToDate { get; set; }
        public DateTime? FromDate { get; set; }

        // ── Pagination & Search ───────────────────────────────────────────────
        public int? PageNumber { get; set; }
        public int? PageLimit { get; set; }
        public string SearchTerm { get; set; }
        /// <summary>
        /// Sorting lists are presumably paired by index.
        /// </summary>
        public List<string> SortingColumn { get; set; }
        public List<string> SortingOrder { get; set; }

        // ── Module association filters ────────────────────────────────────────
        public List<ModuleAssociationFilterDto> AssociationFilters { get; set; }
    }
}

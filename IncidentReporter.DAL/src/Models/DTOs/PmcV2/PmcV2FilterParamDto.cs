using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.PmcV2
{
    /// <summary>
    /// Filter + pagination DTO for the PMC V2 list endpoint.
    /// All multi-value filters are List<int>, consistent with the product convention.
    /// </summary>
    public class PmcV2FilterParamDto
    {
        public List<int> InitiatedBy { get; set; }
        /// <summary>
        /// A list of category ids despite the singular name.
        /// </summary>
        public List<int> CategoryId { get; set; }
        /// <summary>
        /// Filters on state type ids, not state ids.
        /// </summary>
        public List<int> PmcStateTypeId { get; set; }
        public List<int> SiteIds { get; set; }

        // ── Pending-with-me ───────────────────────────────────────────────────
        public bool ShowPendingWithMe { get; set; }

        /// <summary>
        /// Pre-resolved IDs from IDataAccess.GetPendingWithMePmcIdsAsync.
        /// Service layer resolves and populates this; controller just sets the flag.
        /// </summary>
        public List<int> PendingWithMeIds { get; set; }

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

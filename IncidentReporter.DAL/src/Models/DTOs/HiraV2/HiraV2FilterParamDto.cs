/*
 * Filter, search, pagination, sorting and association criteria for listing HIRA V2 records.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.HiraV2
{
    /// <summary>
    /// Defines the filtering parameters for querying HIRA V2 records.
    /// </summary>
    public class HiraV2FilterParamDto
    {
        public List<int> SiteIds { get; set; }
        public List<int> CategoryIds { get; set; }
        public List<int> HiraStatusId { get; set; }
        /// <summary>
        /// This flag is kept apart from PendingWithMeIds, which holds record IDs. The PMC V2 filter
        /// pairs the same two members and documents the IDs as resolved by the service layer.
        /// </summary>
        public bool ShowPendingWithMe { get; set; }
        public List<int> PendingWithMeIds { get; set; }
        public DateTime? ToDate { get; set; }
        public DateTime? FromDate { get; set; }
        public string SearchTerm { get; set; }
        
        // Pagination and Sorting
        public int? PageNumber { get; set; }
        /// <summary>
        /// Nullable with no default, unlike the history filter's 1 and 10, so an omitted page size
        /// arrives as null.
        /// </summary>
        public int? PageLimit { get; set; }
        public List<string> SortingColumn { get; set; }
        public List<string> SortingOrder { get; set; }

        // Associations Filtering
        public List<ModuleAssociationFilterDto> AssociationFilters { get; set; }
    }
}

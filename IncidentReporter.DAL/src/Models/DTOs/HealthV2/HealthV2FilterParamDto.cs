using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.HealthV2
{
    /// <summary>
    /// Filter parameters for healths V2 list API
    /// </summary>
    public class HealthV2FilterParamDto
    {
        /// <summary>
        /// List of site IDs to filter (required)
        /// </summary>
        public List<int> SiteIds { get; set; }

        /// <summary>
        /// Filter by category IDs
        /// </summary>
        public List<int> CategoryId { get; set; }

        /// <summary>
        /// Filter by user(s) who initiated the healths
        /// </summary>
        public List<int> InitiatedBy { get; set; }

        /// <summary>
        /// Filter by current workflow state/status
        /// </summary>
        public List<int> HealthStateTypeId { get; set; }

        /// <summary>
        /// Filter by current assigned user
        /// </summary>
        public bool ShowPendingWithMe { get; set; }

        /// <summary>
        /// Filter all those ids for which current user is acting like a role or position mapping             
        /// </summary>
        public List<int> PendingWithMeIds { get; set; }

        /// <summary>
        /// Filter by date range (flag date from)
        /// </summary>
        public DateTime? FromDate { get; set; }

        /// <summary>
        /// Filter by date range (flag date to)
        /// </summary>
        public DateTime? ToDate { get; set; }

        /// <summary>
        /// Search term for heath identifier or title
        /// </summary>
        public string SearchTerm { get; set; }

        /// <summary>
        /// Sorting column names
        /// </summary>
        public List<string> SortingColumn { get; set; }

        /// <summary>
        /// Sorting order (ASC/DESC)
        /// </summary>
        public List<string> SortingOrder { get; set; }

        /// <summary>
        /// Page number for pagination
        /// </summary>
        public int? PageNumber { get; set; }

        /// <summary>
        /// Page limit for pagination
        /// </summary>
        public int? PageLimit { get; set; }

        /// <summary>
        /// Association filters for hierarchical filtering (depth-agnostic)
        /// </summary>
        public List<ModuleAssociationFilterDto> AssociationFilters { get; set; }
    }
}

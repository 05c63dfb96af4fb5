using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.LastMinuteRiskAssessment
{
    /// <summary>
    /// DTO for Last Minute Risk Assessment filter parameters.
    /// </summary>
    public class LastMinuteRiskAssessmentFilterParamDto
    {
        /// <summary>
        /// Gets or sets the initiated by filter.
        /// </summary>
        public List<int> InitiatedBy { get; set; }

        /// <summary>
        /// Gets or sets the category identifier filter.
        /// </summary>
        public List<int> CategoryIds { get; set; }

        /// <summary>
        /// Gets or sets the LMRA status identifier filter.
        /// </summary>
        public List<int> LastMinuteRiskAssessmentStatusId { get; set; }

        /// <summary>
        /// Gets or sets the site identifier filter.
        /// </summary>
        public List<int> SiteIds { get; set; }

        /// <summary>
        /// Gets or sets the to date filter.
        /// </summary>
        public DateTime? ToDate { get; set; }

        /// <summary>
        /// Gets or sets the from date filter.
        /// </summary>
        public DateTime? FromDate { get; set; }

        /// <summary>
        /// Gets or sets the page number for pagination.
        /// </summary>
        public int? PageNumber { get; set; }

        /// <summary>
        /// Gets or sets the page limit for pagination.
        /// </summary>
        public int? PageLimit { get; set; }

        /// <summary>
        /// Gets or sets the search term for keyword search.
        /// </summary>
        public string SearchTerm { get; set; }

        /// <summary>
        /// Gets or sets the sorting column for pagination.
        /// </summary>
        public List<string> SortingColumn { get; set; }

        /// <summary>
        /// Gets or sets the sorting order for pagination.
        /// </summary>
        public List<string> SortingOrder { get; set; }

        /// <summary>
        /// Gets or sets the association filters (ISO, Policies & Documents).
        /// </summary>
        public List<ModuleAssociationFilterDto> AssociationFilters { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to show only records pending with current user.
        /// </summary>
        public bool ShowPendingWithMe { get; set; }

        /// <summary>
        /// Gets or sets the pre-resolved LMRA IDs for pending-with-me filter.
        /// Resolved at service layer from user's role/team/hierarchy context.
        /// </summary>
        public List<int> PendingWithMeIds { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to show only records filtered by user role permissions.
        /// </summary>
        public bool ShowOwnOnly { get; set; }

        /// <summary>
        /// Gets or sets the current user ID for ownership filtering.
        /// </summary>
        public int CurrentUserId { get; set; }
    }
}

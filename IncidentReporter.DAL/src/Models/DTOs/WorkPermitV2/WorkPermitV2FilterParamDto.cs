using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.WorkPermitV2
{
    /// <summary>
    /// DTO for WorkPermit V2 filter parameters.
    /// </summary>
    public class WorkPermitV2FilterParamDto
    {
        /// <summary>Gets or sets the initiated by filter.</summary>
        public List<int> InitiatedBy { get; set; }

        /// <summary>Gets or sets the department IDs filter.</summary>
        public List<int> DepartmentId { get; set; }

        /// <summary>Gets or sets the work permit type IDs filter.</summary>
        public List<int> WorkPermitTypeId { get; set; }

        /// <summary>Gets or sets the work permit status IDs filter.</summary>
        public List<int> WorkPermitStatusId { get; set; }

        /// <summary>Gets or sets the site identifier filter.</summary>
        public List<int> SiteIds { get; set; }

        /// <summary>Gets or sets the to date filter.</summary>
        public DateTime? ToDate { get; set; }

        /// <summary>Gets or sets the from date filter.</summary>
        public DateTime? FromDate { get; set; }

        /// <summary>Gets or sets the page number for pagination.</summary>
        public int? PageNumber { get; set; }

        /// <summary>Gets or sets the page limit for pagination.</summary>
        public int? PageLimit { get; set; }

        /// <summary>Gets or sets the search term for keyword search.</summary>
        public string SearchTerm { get; set; }

        /// <summary>Gets or sets the sorting columns for pagination.</summary>
        public List<string> SortingColumn { get; set; }

        /// <summary>Gets or sets the sorting orders for pagination.</summary>
        public List<string> SortingOrder { get; set; }

        /// <summary>Gets or sets the association filters (ISO, Policies &amp; Documents).</summary>
        public List<ModuleAssociationFilterDto> AssociationFilters { get; set; }

        /// <summary>Gets or sets a value indicating whether to show only records pending with current user.</summary>
        public bool ShowPendingWithMe { get; set; }

        /// <summary>Gets or sets the current user id.</summary>
        public int? CurrentUserId { get; set; }

        /// <summary>Gets or sets the pre-resolved work permit IDs for the pending-with-me filter.</summary>
        public List<int> PendingWithMeWorkPermitIds { get; set; }

        /// <summary>Gets or sets a value indicating whether results should be scoped to permits the current user participated in (not exposed in the request body).</summary>
        [JsonIgnore]
        public bool ShowOwnOnly { get; set; }

        /// <summary>Gets or sets the column for the title search filter.</summary>
        public string Column { get; set; }
    }
}

/*
 * Filter for listing risk assessments. It holds optional id lists for site, department, company,
 * type and status, along with free-text search, paging, a date range, sorting and user-specific
 * switches.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class RiskAssessmentFilterDTO
    {
        public List<int>? SiteId { get; set; }
        /// <summary>
        /// Site ids are non-nullable ints, while the other id lists allow null entries, so a null
        /// element can be passed as a filter value.
        /// </summary>
        public List<int?>? DepartmentId { get; set; }
        public List<int?>? CompanyId { get; set; }
        public List<int?>? RiskAssessmentTypeId { get; set; }
        public List<int?>? RiskAssessmentStatusId { get; set; }

        // full-text / free-text search term
        public string? SearchTerm { get; set; }

        // Paging
        public int PageNumber { get; set; }
        /// <summary>
        /// PageNumber and PageLimit default to 0 when not set.
        /// </summary>
        public int PageLimit { get; set; }

        // Date range
        public DateTime? FromDate { get; set; }
        public DateTime? ToDate { get; set; }

        // Sorting
        public List<string>? SortingColumn { get; set; }
        public List<string>? SortingOrder { get; set; }

        // UI / user-specific filter
        public bool ShowPendingWithMe { get; set; }
        public int? UserId { get; set; }

        // Reviser / approver context
        public bool IsFallbackPendingUser { get; set; }

        public bool DisableSiteFiltering { get; set; }

        public bool IsLatest { get; set; }
    }
}

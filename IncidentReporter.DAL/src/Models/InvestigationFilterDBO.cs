/*
 * Holds the criteria for listing investigations: lists of site, category, status, department and
 * area ids, search text, a date range, paging, sorting and pending-with options.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class InvestigationFilterDBO
    {
        public List<int> SiteId { get; set; }
        public List<int> InvestigationCategoryId { get; set; }
        public List<int> InvestigationStatusId { get; set; }
        public string SearchTerm { get; set; }
        public string SearchText { get; set; }
        /// <summary>
        /// PageNumber and PageLimit are non-nullable, so if they are not set they read as 0.
        /// </summary>
        public int PageNumber { get; set; }
        public int PageLimit { get; set; }
        /// <summary>
        /// Both dates are nullable, so either end of the range can be left open.
        /// </summary>
        public DateTime? FromDate { get; set; }
        public DateTime? ToDate { get; set; }
        public List<string> SortingColumn { get; set; }
        public List<string> SortingOrder { get; set; }
        public bool ShowPendingWithMe { get; set; }
        public int? UserId { get; set; }
        public int? PendingWithUserId { get; set; }
        public List<int> DepartmentId { get; set; }
        public List<int> AreaIds { get; set; }
        public bool IsExcludeApproverForPendingWithMeEnabled { get; set; }
    }
}

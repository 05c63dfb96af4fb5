/*
 * Filter criteria for listing safety kaizens: id lists, an optional date range, paging, a search
 * term, sorting lists, a pending-with-me flag and an optional user id.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class SafetyKaizenFilterDTO
    {
        public List<int> InitiatedBy { get; set; }
        public List<int> DepartmentId { get; set; }
        public List<int> SafetyKaizenTypeId { get; set; }
        public List<int> SafetyKaizenStatusId { get; set; }
        public List<int> SiteIds { get; set; }
        public DateTime? ToDate { get; set; }
        public DateTime? FromDate { get; set; }
        /// <summary>
        /// Paging values are nullable, so a request can leave them unset.
        /// </summary>
        public int? PageNumber { get; set; }
        public int? PageLimit { get; set; }
        public string SearchTerm { get; set; }
        /// <summary>
        /// Columns and orders are kept in two separate lists; this type does not check that their
        /// lengths match.
        /// </summary>
        public List<string> SortingColumn { get; set; }
        public List<string> SortingOrder { get; set; }
        public bool ShowPendingWithMe { get; set; }
        public int? UserId { get; set; }
    }
}

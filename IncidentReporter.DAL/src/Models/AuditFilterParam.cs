/*
 * Filter, sort and paging input for audit lists: optional date bounds and a single status, id
 * lists to narrow the results, a search term, sort column and order lists, and the columns to
 * return.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class AuditFilterParam
    {
        public DateTime? FromDate { get; set; }

        public DateTime? ToDate { get; set; }

        /// <summary>
        /// A single optional status, alongside the StatusIds list that can hold several.
        /// </summary>
        public int? Status { get; set; }
        public List<int> StatusIds { get; set; }
        public List<int> AuditTypeIds { get; set; }
        public List<string> Types { get; set; }
        public List<int> SiteIds { get; set; }
        public string SearchTerm { get; set; }
        public List<string> SortingColumn { get; set; }
        public List<string> SortingOrder { get; set; }
        public List<int> AuditorIds { get; set; }
        /// <summary>
        /// Neither paging value is nullable, so either one defaults to 0 when it is omitted.
        /// </summary>
        public int PageNumber { get; set; }
        public int PageLimit { get; set; }
        public List<string> Columns { get; set; }
    }
}

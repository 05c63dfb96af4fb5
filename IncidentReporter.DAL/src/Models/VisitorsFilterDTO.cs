/*
 * Carries visitor list filters for organisations, sites, roles and companies, with paging,
 * sorting, search and an entry date range.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.DAL.Models
{
    public class VisitorsFilterDTO
    {
        public List<int> OrgId { get; set; }
        /// <summary>
        /// These are plain ints, so omitted paging values read as 0.
        /// </summary>
        public int PageNumber { get; set; }
        public int PageLimit { get; set; }
        public string SearchTerm { get; set; }
        public List<string> SortingColumn { get; set; }
        public List<string> SortingOrder { get; set; }
        public List<int> SiteId { get; set; }
        public List<int> RoleId { get; set; }
        public List<int> CompanyId { get; set; }
        public List<string> Column { get; set; }
        /// <summary>
        /// Nullable, so null means no status or active filter was given.
        /// </summary>
        public int? Status { get; set; }
        public bool? IsActive { get; set; }

        public DateTime? EntryFromDate { get; set; }
        public DateTime? EntryToDate { get; set; }
    }
}

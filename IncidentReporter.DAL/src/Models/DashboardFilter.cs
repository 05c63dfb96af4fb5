/*
 * Carries paging, search, sorting, package and column choices for a dashboard query; every field
 * is nullable or a list, so any of them can be left unset.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class DashboardFilter
    {
        public int? PageNumber { get; set; }
        public int? PageLimit { get; set; }
        public string SearchTerm { get; set; }
        public List<string> SortingColumn { get; set; }
        public List<string> SortingOrder { get; set; }
        public bool? Pagination { get; set; }
        public List<int> PackageId { get; set; }
        public List<string> Columns { get; set; }
    }
}

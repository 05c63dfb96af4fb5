/*
 * Search, paging and multi-column sort parameters for listing task statuses; unlike the process
 * filter it has no date range.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class TaskStatusFilter
    {
        public string SearchTerm { get; set; }
        public int PageNumber { get; set; }
        public int PageLimit { get; set; }
        public List<string> SortingColumn { get; set; }
        public List<string> SortingOrder { get; set; }
    }
}

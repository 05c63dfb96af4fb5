/*
 * Carries paging, a date range kept as strings, optional module and status ids, a search term and
 * sort lists for listing bulk export requests.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class BulkExportListRequestDto
    {
        public int PageNumber { get; set; }
        public int PageLimit { get; set; }
        public string FromDate { get; set; }
        public string ToDate { get; set; }
        public int? ModuleId { get; set; }
        public int? Status { get; set; }
        public string SearchTerm { get; set; }
        public List<string> SortingColumn { get; set; }
        public List<string> SortingOrder { get; set; }
    }
}

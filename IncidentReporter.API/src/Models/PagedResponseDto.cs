using System.Collections.Generic;

namespace IncidentReporter.API.Models
{
    /// <summary>
    /// Answer data of one page of a list: its items, the number of all matches, and the page asked for and
    /// the number of pages. AdminBll answers its user and role lists with it.
    /// </summary>
    public class PagedResponseDto<T>
    {
        public IEnumerable<T> Items { get; set; }
        public int TotalCount { get; set; }
        public int PageNumber { get; set; }
        public int PageSize { get; set; }
        public int TotalPages { get; set; }
    }
}

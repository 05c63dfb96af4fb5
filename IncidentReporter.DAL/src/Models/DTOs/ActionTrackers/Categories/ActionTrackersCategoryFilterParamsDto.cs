/*
 * Filter and paging input for category lists: site ids plus a page number and a page size.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.ActionTrackers.Categories
{
    public class ActionTrackersCategoryFilterParamsDto
    {
        public List<int> SiteIds { get; set; }
        public int PageNumber { get; set; }
        public int PageLimit { get; set; }
    }
}

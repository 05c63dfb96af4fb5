/*
 * Declares the site and category id lists and optional paging that an export filter carries.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs
{
    public interface IV2ModuleExportFilter
    {
        List<int> SiteIds { get; set; }
        List<int> CategoryIds { get; set; }
        int? PageNumber { get; set; }
        int? PageLimit { get; set; }
    }
}

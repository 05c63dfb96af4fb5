/*
 * Site filter and paging for category lists; page number and limit are 0 when omitted.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.SafetyAlerts.Categories
{
    public class SafetyAlertsCategoryFilterParamsDto
    {
        public List<int> SiteIds { get; set; }
        public int PageNumber { get; set; }
        public int PageLimit { get; set; }
    }
}

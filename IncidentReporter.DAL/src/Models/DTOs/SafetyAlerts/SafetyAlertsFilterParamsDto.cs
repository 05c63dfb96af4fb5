/*
 * Site id list and paging for safety alert lists; both page values are 0 unless set.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.SafetyAlerts
{
    public class SafetyAlertsFilterParamsDto
    {
        public List<int> SiteId { get; set; }
        public int PageNumber { get; set; }
        public int PageLimit { get; set; }
    }
}

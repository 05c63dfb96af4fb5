/*
 * Carries complaint list filters; SiteId holds several ids, and the page fields read 0 when unset.
 */
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models.DTOs.CustomerComplaints
{
    public class CustomerComplaintsFilterParamsDto
    {
        public List<int> SiteId { get; set; }
        public int PageNumber { get; set; }
        public int PageLimit { get; set; }
    }
}

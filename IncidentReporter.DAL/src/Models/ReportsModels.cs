/*
 * Filters for dashboard counts, dashboard reports and reports. DashboardCountFilter's dates are
 * non-nullable and read as DateTime.MinValue when unset, while the other two filters use nullable
 * dates that can be absent.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class DashboardCountFilter
    {
        public bool SafetyAlertV2 { get; set; }
        public List<int> IncidentLocationId { get; set; }
        public DateTime FromDate { get; set; }
        public DateTime ToDate { get; set; }
    }

    public class DashboardReportFilter
    {
        public DateTime? FromDate { get; set; }
        public DateTime? ToDate { get; set; }
        public List<int> SiteIds { get; set; }
        public int? Duration { get; set; }
    }

    public class ReportsFilter
    {
        public List<int> LocationId { get; set; }
        public List<int> DivisionId { get; set; }
        public int OrgId { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        /// <summary>
        /// ReportsFilter carries both DivisionId and DivId lists, and both a StartDate/EndDate pair
        /// and a FromDate/ToDate pair; these are independent properties with no link between them.
        /// </summary>
        public List<int> DivId { get; set; }
        public DateTime? FromDate { get; set; }
        public DateTime? ToDate { get; set; }
    }
}

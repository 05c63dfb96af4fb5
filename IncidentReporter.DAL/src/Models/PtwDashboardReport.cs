/*
 * Data shapes for the Ptw dashboard report: a filter whose ToDate setter stretches any date to the
 * last tick of that day, so an inclusive date range covers the whole end day; a response with
 * totals plus per-day and per-company lists; and a row type with per-site, per-company man-hours
 * and counts.
 */
namespace IncidentReporter.DAL.Models
{
    using System;
    using System.Collections.Generic;

    public class PtwDashboardReportFilter
    {
        public List<int?> SiteId { get; set; }
        public List<int?> CompanyId { get; set; }
        public DateTime? FromDate { get; set; }

        private DateTime? _toDate;
        public DateTime? ToDate
        {
            get
            {
                return _toDate;
            }
            set
            {
                // A value at 14:30 on some day is stored as 23:59:59.9999999 of that same day. Its
                // time of day is dropped, and AddDays throws for a value on the last representable
                // day.
                if(value.HasValue)
                {
                    // Set time to 11:59:59.9999999 PM
                    _toDate = ((DateTime)value).Date.AddDays(1).AddTicks(-1);
                }
                else
                {
                    _toDate = null;
                }
            }
        }
    }

    public class PtwsPerCompany
    {
        public int CompanyId { get; set; }
        public string CompanyName { get; set; }
        public int TotalCount { get; set; }
    }

    public class PtwDashboardReportResponse
    {
        public int TotalPTWs { get; set; }
        /// <summary>
        /// This is text, while each row in PtwDashboardReportDBO carries man-hours as a TimeSpan.
        /// </summary>
        public string TotalManHours { get; set; }
        public List<PtwsPerDay> PtwsPerDay { get; set; }
        public List<PtwsPerCompany> PtwsPerCompany { get; set; }
    }

    public class PtwDashboardReportDBO
    {
        public int Id { get; set; }
        public int OrganisationId { get; set; }
        public int SiteId { get; set; }
        public string SiteName { get; set; }
        public int CompanyId { get; set; }
        public string CompanyName { get; set; }
        public System.TimeSpan ManHours { get; set; }
        public int TotalPtwCreated { get; set; }
        public DateTime CreatedOn { get; set; }
    }
}

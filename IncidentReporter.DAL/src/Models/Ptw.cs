using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace IncidentReporter.DAL.Models
{
    public class PtwStatsResponse
    {
        public List<PtwJobTypeStat> PtwStatsBasedOnJobType { get; set; } // DTO list
        public List<PtwStatusStat> PtwTotalsBasedOnStatus { get; set; }
    }
    public class PtwJobTypeStat
    {
        public int JobTypeId { get; set; }
        public string JobTypeName { get; set; }
        public int TotalPtws { get; set; }
        public List<PtwStatusStat> PtwStatusStats { get; set; }
    }
    /// <summary>
    /// One count row per location, company, job type and status combination; JobTypeId and
    /// PtwStatusId are the keys that PtwJobTypeStat and PtwStatusStat group on.
    /// </summary>
    public class PtwStatusCountDBO
    {
        public int LocationId { get; set; }
        public int CompanyId { get; set; }
        public int JobTypeId { get; set; }
        public int PtwStatusId { get; set; }
        public int TotalPtws { get; set; }
    }
    /// <summary>
    /// Holds both present and past tense names for a status, so callers can pick the form that
    /// suits the label.
    /// </summary>
    public class PtwStatusStat
    {
        public int StatusId { get; set; }
        public string PresentTenseName { get; set; }
        public string PastTenseName { get; set; }
        public int TotalPtws { get; set; }
    }


    /// <summary>
    /// Model class for all the params needed send request to fetch ptw stats based on report conditions
    /// </summary>
    public class PtwReportFilter
    {
        private DateTime? _toDate;
        public List<int> SiteId { get; set; }
        public List<int?> CompanyId { get; set; }
        public DateTime? FromDate { get; set; }
        /// Adjusts ToDate so the DB range becomes inclusive of the entire day:
        /// Internally we store: (originalDate.Date + 1 day - 1 tick)
        /// Example: incoming 2025-01-09 00:00 -> stored as 2025-01-09 23:59:59.9999999
        public DateTime? ToDate
        {
            get => _toDate;
            // Any time of day is discarded, so a value of 2025-01-09 15:30 is stored as 2025-01-09
            // 23:59:59.9999999, the same as a bare date; a null input clears the stored value.
            set
            {
                if (value.HasValue)
                {
                    var d = value.Value.Date;
                    _toDate = d.AddDays(1).AddTicks(-1);
                }
                else _toDate = null;
            }
        }
    }

    public class PtwsPerDay
    {
        public DateTime Date { get; set; }
        public int TotalCount { get; set; }
        /// <summary>
        /// Man-hours are carried as a string, not a number.
        /// </summary>
        public string ActivePtwManHours { get; set; }
    }

    public class PtwsPerCompanyPerDay
    {
        public int CompanyId { get; set; }
        public string CompanyName { get; set; }
        public int TotalCount { get; set; }
    }

    public class PtwStatsReportResponse
    {
        public int TotalPTWs { get; set; } // total ptws created between the date range
        public string TotalManHours { get; set; } // total man-hours (approved ptw times)
        public List<PtwsPerDay> PtwsPerDay { get; set; } // ptw count based on each day in the range
        public List<PtwsPerCompanyPerDay> PtwsPerCompany { get; set; } // ptw count per company
    }

}

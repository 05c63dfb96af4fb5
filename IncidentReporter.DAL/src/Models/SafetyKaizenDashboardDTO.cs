/*
 * Dashboard counts for SafetyKaizen. It holds one site's totals, a per-site list wrapped with
 * totals aggregated across sites, and a weekly reminder row with a kaizen's category, site,
 * status, creator and approvers.
 */
using System;
using System.Collections.Generic;

namespace IncidentReporter.DAL.Models
{
    public class SafetyKaizenDashboardCountsDTO
    {
        public int TotalSafetyKaizen { get; set; }

        public int InProgressSafetyKaizen { get; set; }

        public int CompletedSafetyKaizen { get; set; }

        public int CompletedPssr { get; set; }
    }

    public class MultiSiteSafetyKaizenDashboardCountsDTO
    {
        public int SiteId { get; set; }
        public string SiteName { get; set; }
        public SafetyKaizenDashboardCountsDTO Counts { get; set; }
    }

    public class MultiSiteSafetyKaizenDashboardCountsResponseDTO
    {
        /// <summary>
        /// The aggregated totals are set on their own and are not summed from Sites by this type,
        /// so they can disagree with the per-site counts if the two are filled separately.
        /// </summary>
        public int TotalSafetyKaizenAggregated { get; set; }
        public int InProgressSafetyKaizenAggregated { get; set; }
        public int CompletedSafetyKaizenAggregated { get; set; }
        public int CompletedPssrAggregated { get; set; }
        public List<MultiSiteSafetyKaizenDashboardCountsDTO> Sites { get; set; }
    }

    public class WeeklyReminderReportSafetyKaizenDTO
    {
        public int SafetyKaizenId { get; set; }
        public string SafetyKaizenUid { get; set; }
        public int OrganisationId { get; set; }
        public int CategoryId { get; set; }
        public string CategoyName { get; set; }
        public int SiteId { get; set; }
        public string SiteName { get; set; }
        public int StatusId { get; set; }
        public string StatusName { get; set; }
        public string CreatedByName { get; set; }
        public DateTime CreatedOn { get; set; }
        public List<SafetyKaizenApproverResponseDTO> Approvers { get; set; }
    }
}

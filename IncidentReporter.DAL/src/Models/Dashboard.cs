/*
 * Carries MOC dashboard counts: four counters per site, each wrapped with its site id and name,
 * and a response holding those per-site entries beside four aggregated counters of the same kinds.
 */
namespace IncidentReporter.DAL.Models
{
    using System.Collections.Generic;

    public class MocDashboardCountsDTO
    {
        public int TotalMoc { get; set; }
        public int InProgressMoc { get; set; }
        public int CompletedMoc { get; set; }
        public int CompletedPssr { get; set; }
    }

    public class MultiSiteMocDashboardCountsDTO
    {
        public int SiteId { get; set; }
        public string SiteName { get; set; }
        public MocDashboardCountsDTO Counts { get; set; }
    }

    public class MultiSiteMocDashboardCountsResponseDTO
    {
        public int TotalMocAggregated { get; set; }
        public int InProgressMocAggregated { get; set; }
        public int CompletedMocAggregated { get; set; }
        public int CompletedPssrAggregated { get; set; }
        /// <summary>
        /// The aggregated totals above are separate settable fields, so nothing in this class sums
        /// them from this list.
        /// </summary>
        public List<MultiSiteMocDashboardCountsDTO> Sites { get; set; }
    }
}

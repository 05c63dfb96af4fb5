using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    public partial class IncidentsRepo
    {
        /// <summary>
        /// Active safety alerts (incidents) per site created in the period (last week or last
        /// month), month to date and year to date.
        /// </summary>
        private List<ReportCountRow> GetSafetyAlertCounts(int orgId, List<int> siteIds, DateTime periodStart, DateTime periodEnd,
            DateTime monthStart, DateTime monthEnd, DateTime yearStart, DateTime yearEnd)
        {
            return ModuleListQuery.ReportCounts(_conn, "i.location_id AS SiteId", "i.created", @"
                                 FROM incidents i
                                 WHERE i.organisation_id = @OrgId AND i.status = @ActiveStatus AND i.location_id IN @SiteIds
                                 GROUP BY i.location_id", orgId, siteIds, periodStart, periodEnd, monthStart, monthEnd, yearStart, yearEnd);
        }

        /// <summary>
        /// Weekly summary: safety alerts per site last week, month to date and year to date; every
        /// requested site has an entry. No annual target is stored, so none is set.
        /// </summary>
        public SafetyAlertMetrics GetSafetyAlertMetricsForOrg(MySqlConnection connection, int orgId, List<int> siteIds, WeeklyReportPeriods periods)
        {
            var metrics = new SafetyAlertMetrics();
            foreach (var siteId in siteIds ?? new List<int>())
            {
                metrics.SiteLastWeekCount[siteId] = 0;
                metrics.SiteMTDCount[siteId] = 0;
                metrics.SiteYTDCount[siteId] = 0;
            }
            foreach (var row in GetSafetyAlertCounts(orgId, siteIds, periods.LastWeekStart, periods.LastWeekEnd,
                periods.MonthStart, periods.MonthEnd, periods.YearStart, periods.YearEnd))
            {
                metrics.SiteLastWeekCount[row.SiteId] = row.PeriodCount;
                metrics.SiteMTDCount[row.SiteId] = row.MtdCount;
                metrics.SiteYTDCount[row.SiteId] = row.YtdCount;
            }
            return metrics;
        }

        /// <summary>
        /// Monthly report: safety alerts per site last month, month to date and year to date; every
        /// requested site has an entry.
        /// </summary>
        public Task<Dictionary<int, SafetyAlertMetric>> GetSafetyAlertMetricsBySite(int orgId, List<int> siteIds, MonthlyReportPeriods periods)
        {
            var result = (siteIds ?? new List<int>()).Distinct().ToDictionary(id => id, id => new SafetyAlertMetric());
            foreach (var row in GetSafetyAlertCounts(orgId, siteIds, periods.LastMonthStart, periods.LastMonthEnd,
                periods.MonthStart, periods.MonthEnd, periods.YearStart, periods.YearEnd))
            {
                result[row.SiteId] = new SafetyAlertMetric { LastMonth = row.PeriodCount, MTD = row.MtdCount, YTD = row.YtdCount };
            }
            return Task.FromResult(result);
        }
    }
}

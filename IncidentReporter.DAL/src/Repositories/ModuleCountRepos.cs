using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    /// <summary>
    /// First information reports (table fir): the site count the monthly site KPI job reads.
    /// </summary>
    public partial class FirRepo : ModuleRepoBase
    {
        public FirRepo(MySqlConnection conn) : base(conn)
        {
        }

        public FirRepo(string connectionString) : base(connectionString)
        {
        }

        /// <summary>
        /// Active reports of the given categories raised at the site in the period.
        /// </summary>
        public Task<int> GetFirCountByCategoryIds(int orgId, int siteId, List<int> categoryIds, DateTime startDate, DateTime endDate)
        {
            return CountByCategory("fir", orgId, siteId, categoryIds, startDate, endDate);
        }
    }

    /// <summary>
    /// Action trackers (table action_trackers): the site count the monthly site KPI job reads.
    /// </summary>
    public partial class ActionTrackersRepo : ModuleRepoBase
    {
        public ActionTrackersRepo(MySqlConnection conn) : base(conn)
        {
        }

        public ActionTrackersRepo(string connectionString) : base(connectionString)
        {
        }

        /// <summary>
        /// Active action trackers of the given categories raised at the site in the period.
        /// </summary>
        public Task<int> GetActionTrackerCountByCategoryIds(int orgId, int siteId, List<int> categoryIds, DateTime startDate, DateTime endDate)
        {
            return CountByCategory("action_trackers", orgId, siteId, categoryIds, startDate, endDate);
        }
    }

    /// <summary>
    /// Safety kaizens (v2, table safety_kaizen_v2): the per-site figures of the monthly report.
    /// </summary>
    public partial class SafetyKaizenV2Repo : ModuleRepoBase
    {
        public SafetyKaizenV2Repo(MySqlConnection conn) : base(conn)
        {
        }

        public SafetyKaizenV2Repo(string connectionString) : base(connectionString)
        {
        }

        /// <summary>
        /// For each site, the active kaizens raised in the report month (LastMonth) and from the
        /// start of the year to the end of that month (YTD); sites with none are absent.
        /// </summary>
        public async Task<Dictionary<int, SafetyKaizenMetric>> GetSafetyKaizenMetricsBySite(int orgId, List<int> siteIds, MonthlyReportPeriods periods)
        {
            if (siteIds == null || siteIds.Count == 0)
                return new Dictionary<int, SafetyKaizenMetric>();
            var rows = await QueryListAsync<SiteKaizenCount>(@"
                SELECT site_id AS SiteId,
                       SUM(created_on BETWEEN @MonthStart AND @MonthEnd) AS LastMonth,
                       SUM(created_on BETWEEN @YearStart AND @MonthEnd) AS YTD
                FROM safety_kaizen_v2
                WHERE organisation_id = @OrgId AND status = 1 AND site_id IN @SiteIds
                GROUP BY site_id;",
                new { OrgId = orgId, SiteIds = siteIds, periods.MonthStart, periods.MonthEnd, periods.YearStart }).ConfigureAwait(false);
            return rows.ToDictionary(r => r.SiteId, r => new SafetyKaizenMetric { LastMonth = r.LastMonth, YTD = r.YTD });
        }

        private class SiteKaizenCount
        {
            public int SiteId { get; set; }
            public int LastMonth { get; set; }
            public int YTD { get; set; }
        }
    }
}

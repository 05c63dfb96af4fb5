/*
 * Counts action tracker tasks per site for a date range, optionally limited to categories, and
 * reshapes the counts for the monthly report. The weekly method runs the site metrics query and
 * builds per-site dictionaries. The monthly shape regroups those per site, and the report entry
 * point calls it with no category filter.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    public partial class TaskRepo
    {
        /// <summary>
        /// The weekly action tracker counts per site (GetSiteMetricsQuery) for tasks created between
        /// yearStart and yearEnd, only tasks of the given categories when categoryIds is given;
        /// every requested site has an entry.
        /// </summary>
        public ActionTrackerMetrics GetActionTrackerMetricsForCategories(int orgId, List<int> siteIds, List<int> categoryIds, DateTime yearStart, DateTime yearEnd)
        {
            var metrics = new ActionTrackerMetrics();
            // A non-null but empty category list can match nothing, so the query is skipped. A
            // null list means no category filter at all.
            var noCategories = categoryIds != null && !categoryIds.Any();
            if (siteIds != null && siteIds.Any() && !noCategories)
            {
                var sql = GetSiteMetricsQuery();
                // The category test is inserted by replacing this exact text, so the query must
                // keep "GROUP BY t.site_id" spelled this way.
                if (categoryIds != null)
                    sql = sql.Replace("GROUP BY t.site_id", "AND t.category_id IN @CategoryIds\n                GROUP BY t.site_id");
                var isOpened = false;
                try
                {
                    // OpenConnection returns whether it opened the connection, so CloseConnection
                    // in the finally block closes only what was opened here, even when the query
                    // throws.
                    isOpened = OpenConnection();
                    // OverdueDate is today's UTC date minus 30 days; on 31 March it is 1 March.
                    metrics = BuildWeeklyMetricsDictionary(_conn.Query<dynamic>(sql, new
                    {
                        OrgId = orgId,
                        Status = 1,
                        SiteIds = siteIds,
                        CategoryIds = categoryIds,
                        CurrentDate = DateTime.UtcNow.Date,
                        OverdueDate = DateTime.UtcNow.Date.AddDays(-30),
                        YearStart = yearStart,
                        YearEnd = yearEnd
                    }).ToList());
                }
                finally
                {
                    CloseConnection(isOpened);
                }
            }
            // Runs even when the query was skipped, so every requested site still has an entry and
            // a null siteIds adds none.
            EnsureAllWeeklySitesRepresented(metrics, siteIds ?? new List<int>());
            return metrics;
        }

        /// <summary>The same counts per site in the monthly report's shape (overdue in total and past 30 days).</summary>
        public Dictionary<int, ActionTrackerMetric> GetActionTrackerMetricBySiteForCategories(int orgId, List<int> siteIds, List<int> categoryIds, DateTime yearStart, DateTime yearEnd)
        {
            var metrics = GetActionTrackerMetricsForCategories(orgId, siteIds, categoryIds, yearStart, yearEnd);
            // The other dictionaries are indexed with SiteTotalActions' keys. ActionsOverdue adds
            // both buckets, so 2 within 30 days plus 3 beyond gives 5.
            return metrics.SiteTotalActions.Keys.ToDictionary(siteId => siteId, siteId => new ActionTrackerMetric
            {
                TotalActions = metrics.SiteTotalActions[siteId],
                ActionsOpen = metrics.SiteOpenActions[siteId],
                ActionsClosed = metrics.SiteClosedActions[siteId],
                ActionsOverdue = metrics.SiteOverdue30Actions[siteId] + metrics.SiteOverdue30PlusActions[siteId],
                ActionsOverdue30Plus = metrics.SiteOverdue30PlusActions[siteId]
            });
        }

        /// <summary>Monthly report: all action tracker tasks per site created in the report's year.</summary>
        public Task<Dictionary<int, ActionTrackerMetric>> GetActionTrackerMetricsBySite(int orgId, List<int> siteIds, MonthlyReportPeriods periods)
        {
            // Runs synchronously and wraps the finished result. A null category list means every
            // category is counted.
            return Task.FromResult(GetActionTrackerMetricBySiteForCategories(orgId, siteIds, null, periods.YearStart, periods.YearEnd));
        }
    }
}

using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.DAL.Repositories
{
    public partial class IncidentManagementRepo
    {
        /// <summary>
        /// Active incidents per site and report class, created in the period (last week or last
        /// month), month to date and year to date, and those (of any date) whose investigation has
        /// not reached 'Final Report Released'. The class follows the incident's category name and
        /// treatment of injury as the plant KPI procedures read them: FIRE (a fire category),
        /// REPORTABLE (category 1, 2 or 3), FIRST_AID_HOSPITAL / FIRST_AID_OHC (category 4 or 5, or
        /// first aid; hospital when the treatment names a hospital).
        /// </summary>
        private List<ReportCountRow> GetIncidentClassCounts(int orgId, List<int> siteIds, DateTime periodStart, DateTime periodEnd,
            DateTime monthStart, DateTime monthEnd, DateTime yearStart, DateTime yearEnd)
        {
            return ModuleListQuery.ReportCounts(_conn, "x.SiteId, x.IncidentClass", "x.created_on", @",
                                        CAST(COALESCE(SUM(x.IsPending), 0) AS SIGNED) AS PendingCount
                                 FROM (
                                     SELECT i.site_id AS SiteId, i.created_on,
                                            CASE
                                                WHEN c.category_name LIKE '%fire%' THEN 'FIRE'
                                                WHEN CONCAT_WS(' ', c.category_name, i.treatment_of_injury) REGEXP 'cat(egory)?[ -]?[123]([^0-9]|$)' THEN 'REPORTABLE'
                                                WHEN CONCAT_WS(' ', c.category_name, i.treatment_of_injury) REGEXP 'cat(egory)?[ -]?[45]([^0-9]|$)|first aid'
                                                    THEN IF(i.treatment_of_injury LIKE '%hospital%', 'FIRST_AID_HOSPITAL', 'FIRST_AID_OHC')
                                            END AS IncidentClass,
                                            NOT EXISTS (SELECT 1 FROM incident_management_investigation inv
                                                        JOIN incident_management_investigation_statuses vs ON vs.id = inv.status_id
                                                        WHERE inv.incident_id = i.id AND inv.status = @ActiveStatus
                                                          AND vs.past_tense_name = 'Final Report Released') AS IsPending
                                     FROM incident_management_incidents i
                                     LEFT JOIN incident_management_incident_categories c ON c.id = i.category_id
                                     WHERE i.organisation_id = @OrgId AND i.status = @ActiveStatus AND i.site_id IN @SiteIds
                                 ) x
                                 WHERE x.IncidentClass IS NOT NULL
                                 GROUP BY x.SiteId, x.IncidentClass", orgId, siteIds, periodStart, periodEnd, monthStart, monthEnd, yearStart, yearEnd);
        }

        /// <summary>
        /// Weekly summary: first aid (OHC treated), reportable and fire/other incidents per site last
        /// week, month to date, year to date and pending investigation; a missing site reads as 0.
        /// </summary>
        public IncidentsMetrics GetIncidentsMetricsForOrg(MySqlConnection connection, int orgId, List<int> siteIds, WeeklyReportPeriods periods)
        {
            var metrics = new IncidentsMetrics();
            foreach (var row in GetIncidentClassCounts(orgId, siteIds, periods.LastWeekStart, periods.LastWeekEnd,
                periods.MonthStart, periods.MonthEnd, periods.YearStart, periods.YearEnd))
            {
                switch (row.IncidentClass)
                {
                    case "FIRST_AID_OHC":
                        metrics.SiteFirstAidCaseLastWeek[row.SiteId] = row.PeriodCount;
                        metrics.SiteFirstAidCaseMtd[row.SiteId] = row.MtdCount;
                        metrics.SiteFirstAidCaseYtd[row.SiteId] = row.YtdCount;
                        metrics.SiteFirstAidCasePending[row.SiteId] = row.PendingCount;
                        break;
                    case "REPORTABLE":
                        metrics.SiteReportableAccidentLastWeek[row.SiteId] = row.PeriodCount;
                        metrics.SiteReportableAccidentMtd[row.SiteId] = row.MtdCount;
                        metrics.SiteReportableAccidentYtd[row.SiteId] = row.YtdCount;
                        metrics.SiteReportableAccidentPending[row.SiteId] = row.PendingCount;
                        break;
                    case "FIRE":
                        metrics.SiteFireOthersLastWeek[row.SiteId] = row.PeriodCount;
                        metrics.SiteFireOthersMtd[row.SiteId] = row.MtdCount;
                        metrics.SiteFireOthersYtd[row.SiteId] = row.YtdCount;
                        metrics.SiteFireOthersPending[row.SiteId] = row.PendingCount;
                        break;
                }
            }
            return metrics;
        }

        /// <summary>
        /// Monthly report: the incident classes per site month to date, year to date and pending
        /// investigation; every requested site has an entry.
        /// </summary>
        public Task<Dictionary<int, IncidentMetric>> GetIncidentsMetricsBySite(int orgId, List<int> siteIds, MonthlyReportPeriods periods)
        {
            var result = (siteIds ?? new List<int>()).Distinct().ToDictionary(id => id, id => new IncidentMetric());
            foreach (var row in GetIncidentClassCounts(orgId, siteIds, periods.LastMonthStart, periods.LastMonthEnd,
                periods.MonthStart, periods.MonthEnd, periods.YearStart, periods.YearEnd))
            {
                var metric = result[row.SiteId];
                switch (row.IncidentClass)
                {
                    case "FIRST_AID_OHC":
                        metric.FirstAidOhcTreatedMtd = row.MtdCount;
                        metric.FirstAidOhcTreatedYtd = row.YtdCount;
                        metric.FirstAidOhcTreatedPending = row.PendingCount;
                        break;
                    case "FIRST_AID_HOSPITAL":
                        metric.FirstAidHospitalTreatedMtd = row.MtdCount;
                        metric.FirstAidHospitalTreatedYtd = row.YtdCount;
                        metric.FirstAidHospitalTreatedPending = row.PendingCount;
                        break;
                    case "REPORTABLE":
                        metric.ReportableAccidentMtd = row.MtdCount;
                        metric.ReportableAccidentYtd = row.YtdCount;
                        metric.ReportableAccidentPending = row.PendingCount;
                        break;
                    case "FIRE":
                        metric.FireOthersMtd = row.MtdCount;
                        metric.FireOthersYtd = row.YtdCount;
                        metric.FireOthersPending = row.PendingCount;
                        break;
                }
            }
            return Task.FromResult(result);
        }

        /// <summary>
        /// Weekly summary: incident recommendations are the action tracker tasks of the categories
        /// the organisation's summary-email setting names, counted like the actions (created in
        /// the report's year); with no categories configured every site reads zero.
        /// </summary>
        public Task<ActionTrackerMetrics> GetIncidentRecommendationsMetricsForOrg(MySqlConnection connection, int orgId, List<int> siteIds,
            List<int> incidentRecommendationCategoryIds, WeeklyReportPeriods periods)
        {
            return Task.FromResult(new TaskRepo(_conn).GetActionTrackerMetricsForCategories(orgId, siteIds,
                incidentRecommendationCategoryIds ?? new List<int>(), periods.YearStart, periods.YearEnd));
        }

        /// <summary>Monthly report: the incident recommendation tasks per site, as for the weekly summary.</summary>
        public Task<Dictionary<int, ActionTrackerMetric>> GetIncidentRecommendationsMetricsBySite(int orgId, List<int> siteIds,
            List<int> incidentRecommendationCategoryIds, MonthlyReportPeriods periods)
        {
            return Task.FromResult(new TaskRepo(_conn).GetActionTrackerMetricBySiteForCategories(orgId, siteIds,
                incidentRecommendationCategoryIds ?? new List<int>(), periods.YearStart, periods.YearEnd));
        }
    }
}

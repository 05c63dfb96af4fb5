/*
 * Builds a monthly per-site safety summary email for every organisation whose settings enable it,
 * and queues the results as one notification batch. MonthlyReportEmail drives the run over one
 * shared MySQL connection. It computes the reporting periods once. Then, for each organisation, it
 * reads the monthly email settings, fetches per-site metrics through the repositories, renders an
 * HTML template into one body per recipient and collects the notifications in a list. Each
 * Generate*Table method turns one metric dictionary keyed by site id into an HTML table whose
 * columns follow the filtered site list, and sites without data show zeros. Only after every
 * organisation has been processed is the whole list handed to SendMonthlyReportNotifications,
 * which publishes it to NSQ as a single event.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using NLog;

namespace IncidentReporter.RenewalReminder.Helpers
{
    /// <summary>
    /// Holds no instance state apart from two constants, so each call to MonthlyReportEmail starts
    /// again from the database, the organisation settings and the configuration.
    /// </summary>
    public class MonthlyReportEmailHelper:PelrivoHelper
    {
        /// <summary>
        /// Rating text treated as missing when the plant KPI rating is averaged; such entries are
        /// dropped before averaging rather than counted as zero.
        /// </summary>
        private const string DefaultNaValue = "N/A";
        /// <summary>
        /// Site name, compared case-insensitively, that is left out of every table and of the plant
        /// name list. It still stays in the organisation data and in the site list built for
        /// external recipients.
        /// </summary>
        private const string ExcludedSiteName = "Central Team";

        /// <summary>
        /// Gathers everything first and sends it in one batch at the end. An exception in any
        /// organisation, such as a missing template file or a repository error, is logged and
        /// rethrown, and nothing is queued for that run.
        /// </summary>
        public async Task MonthlyReportEmail()
        {
            // One connection is shared by every repository created in this run. The using block
            // disposes it whether the run finishes, returns early or throws.
            string conString = AppConfig.Get("CONNECTION_STRING");
            using (var conn = new MySqlConnection(conString))
            {
                LogInfo($"Starting monthly report email process...");

                // Periods are computed once before the loop, so every organisation reports on the
                // same month and financial year even if the run crosses midnight.
                try
                {
                    // Get monthly period boundaries
                    var periods = GetMonthlyReportPeriods();

                    // Organisations returned here can still lack a monthly entry in their
                    // settings. Those are skipped inside the loop when the config comes back null.
                    List<int> orgIds = await GetOrgIdsWithMonthlyReportsEnabled(conn);
                    // A null or empty list ends the run without queuing anything.
                    if (orgIds == null || !orgIds.Any())
                    {
                        LogInfo($"No organisations found with monthly report emails enabled.");
                        return;
                    }

                    LogInfo($"Found {orgIds.Count} organisations with monthly report emails enabled.");

                    var allNotifications = new List<MonthlyReportNotification>();

                    // Organisations are handled one at a time, and each repository call is awaited
                    // in turn on the shared connection.
                    foreach (var orgId in orgIds)
                    {
                        // GetMonthlyEmailConfig always assigns its out parameter, so this initial
                        // list is replaced before it is read.
                        List<TestRecipentsConfig> testingRecipents = new List<TestRecipentsConfig>();
                        // Get configuration FIRST
                        var orgRepo = new OrganisationRepo(conn);
                        // Settings are read before any metrics, so an organisation without monthly
                        // configuration costs no metric queries.
                        var orgSettings = await orgRepo.GetOrganisationSettings(orgId);
                        // A non-empty testing recipients list puts the whole organisation into
                        // test mode. Below, the real user and external addresses are replaced by
                        // the test addresses.
                        var monthlyEmailConfig = GetMonthlyEmailConfig(orgSettings, out testingRecipents);

                        if (monthlyEmailConfig == null)
                        {
                            LogInfo($"No monthly email configuration found for organisation {orgId}");
                            continue;
                        }

                        // Get report data using only requested metrics
                        var orgData = await GetOrganisationMonthlyReportData(
                            conn, orgId, periods,
                            monthlyEmailConfig.IncidentRecommendationCategoryIds);

                        // Get users WITH SITE ACCESS
                        var users = await GetUsersWithSiteAccess(conn, orgId, monthlyEmailConfig.RolesToSend);

                        // Flattens every test entry's address collection into one list. For
                        // example, two entries holding two addresses and one address give three
                        // recipients, and each of them receives every user's report.
                        List<string> testUserEmails = new List<string>();
                        if (testingRecipents.Any())
                        {
                            testUserEmails.AddRange(testingRecipents.SelectMany(x =>
                            {
                                return x.RecepientEmailAddress;
                            }).ToList());
                        }

                        // Renders one body per user because GenerateUserMonthlyReport takes the
                        // user's access. The template file is read from disk again on each call.
                        foreach (var user in users)
                        {
                            string htmlBody = GenerateUserMonthlyReport(
                                orgData,
                                user,
                                periods,
                                monthlyEmailConfig.EmailTemplateHtmlPath);

                            // A fresh copy for each user keeps notifications from sharing one list
                            // instance. In test mode it holds only the test addresses; otherwise
                            // it starts empty.
                            var recipientEmails = new List<string>(testUserEmails);
                            // The user's own address is added only outside test mode. A blank
                            // address then leaves the list empty, and that user gets no
                            // notification.
                            if (!testingRecipents.Any() && !string.IsNullOrWhiteSpace(user.UserEmail))
                            {
                                recipientEmails.Add(user.UserEmail);
                            }

                            if (recipientEmails.Any())
                            {
                                // GenerateUserMonthlyReport leaves {DisplayName} in the body, and
                                // it is filled here with the HTML-encoded user name. Month is the
                                // reported month written with the current culture's month name,
                                // e.g. a full month name followed by the four-digit year.
                                allNotifications.Add(new MonthlyReportNotification
                                {
                                    UserId = user.UserId,
                                    UserEmail = recipientEmails,
                                    OrganisationId = orgId,
                                    EmailBody = htmlBody.Replace("{DisplayName}", WebUtility.HtmlEncode(user.UserName)),
                                    EmailType = "Monthly Report",
                                    Month = periods.MonthStart.ToString("MMMM yyyy")
                                });
                            }
                        }

                        // Add external users if configured
                        if (monthlyEmailConfig.ExternalUserEmails?.Any() == true)
                        {
                            // External recipients have no user record, so this access object lists
                            // every site of the organisation by id and name.
                            var userSiteAccess = new UserSiteAccess()
                            {
                                SiteIds = orgData.Sites.Select(s => s.SiteId).ToList(),
                                SiteNames =  orgData.Sites.Select(s => s.SiteName).ToList()
                            };
                            // Rendered once and shared by every external address; only the
                            // {DisplayName} replacement differs between their notifications.
                            string htmlBody = GenerateUserMonthlyReport(
                                orgData,
                                userSiteAccess,
                                periods,
                                monthlyEmailConfig.EmailTemplateHtmlPath);

                            // In test mode the flattened test addresses replace the configured
                            // external list. Each address becomes its own single-recipient
                            // notification, greeted by its own encoded email address, with no
                            // UserId set.
                            var externalNotifications = (testingRecipents.Any() ? testingRecipents.SelectMany(x =>
                            {
                                return x.RecepientEmailAddress;
                            }).ToList() : monthlyEmailConfig.ExternalUserEmails)
                                .Select(email => new MonthlyReportNotification
                                {
                                    UserEmail = new List<string> { email },
                                    OrganisationId = orgId,
                                    EmailBody = htmlBody.Replace("{DisplayName}", WebUtility.HtmlEncode(email)),
                                    EmailType = "Monthly Report",
                                    Month = periods.MonthStart.ToString("MMMM yyyy")
                                });
                            allNotifications.AddRange(externalNotifications);
                        }
                    }

                    // Send notifications
                    await SendMonthlyReportNotifications(allNotifications);

                    // The count here is of notifications collected before
                    // SendMonthlyReportNotifications groups them, so it can be higher than the
                    // number pushed.
                    LogInfo($"Monthly report email process completed. Total notifications: {allNotifications.Count}");
                }
                catch (Exception ex)
                {
                    // Only the message is logged. The bare throw passes the original exception and
                    // stack trace on to the caller.
                    LogError($"Error in MonthlyReportEmail: {ex.Message}");
                    throw;
                }
            }
        }

        #region Organisation Data Methods

        /// <summary>
        /// Combines the organisation name, its site list and all metric data into one object. Every
        /// site must have an Id, because Nullable.Value throws on a missing one. The same ids drive
        /// both the metric queries and the table columns, so data and columns line up by site id.
        /// </summary>
        private async Task<MonthlyReportOrganisationData> GetOrganisationMonthlyReportData(
            MySqlConnection conn,
            int orgId,
            MonthlyReportPeriods periods,
            List<int> incidentRecommendationCategoryIds)
        {
            var orgRepo = new OrganisationRepo(conn);
            string orgName = orgRepo.GetOrganisationName(orgId);
            var sites = await orgRepo.GetSiteIdsAndNamesByOrgId(orgId);
            var metricsData = await FetchAllMonthlyMetrics(
                conn, orgId, sites.Select(s => s.Id.Value).ToList(),
                periods, incidentRecommendationCategoryIds);

            return new MonthlyReportOrganisationData
            {
                OrganisationId = orgId,
                OrganisationName = orgName,
                Sites = sites.Select(s => new SiteInfo
                {
                    SiteId = s.Id.Value,
                    SiteName = s.LocationName
                }).ToList(),
                MetricsData = metricsData
            };
        }

        /// <summary>
        /// Runs the ten repository queries strictly one after another on the shared connection, all
        /// over the same periods and site ids. Only the incident recommendations query is also
        /// narrowed by the configured category ids. A null or empty category list is passed through
        /// unchanged for the repository to interpret.
        /// </summary>
        private async Task<MonthlyMetricsData> FetchAllMonthlyMetrics(
            MySqlConnection conn,
            int orgId,
            List<int> siteIds,
            MonthlyReportPeriods periods,
            List<int> incidentRecommendationCategoryIds)
        {
            var incidentRepo = new IncidentsRepo(conn);
            var taskRepo = new TaskRepo(conn);
            var trainingRepo = new CoursesRepo(conn);
            var workPermitRepo = new WorkPermitRepo(conn);
            var healthRepo = new HealthRepo(conn);
            var incidentManagementRepo = new IncidentManagementRepo(conn);
            var inspectionRepo = new InspectionsRepo(conn);
            var employeeKpiRepo = new EmployeeKpiRepo(conn);
            var safetyKaizenRepo = new SafetyKaizenV2Repo(conn);

            var metrics = new MonthlyMetricsData
            {
                SafetyAlerts = await incidentRepo.GetSafetyAlertMetricsBySite(orgId, siteIds, periods),
                ActionTracker = await taskRepo.GetActionTrackerMetricsBySite(orgId, siteIds, periods),
                Training = await trainingRepo.GetTrainingMetricsBySite(orgId, siteIds, periods),
                WorkPermits = await workPermitRepo.GetWorkPermitsMetricsBySite(orgId, siteIds, periods),
                OHCWalkins = await healthRepo.GetOHCWalkinsMetricsBySite(orgId, siteIds, periods),
                Incidents = await incidentManagementRepo.GetIncidentsMetricsBySite(orgId, siteIds, periods),
                IncidentRecommendations = await incidentManagementRepo.GetIncidentRecommendationsMetricsBySite(orgId, siteIds, incidentRecommendationCategoryIds, periods),
                Inspections = await inspectionRepo.GetInspectionsMetricsBySite(orgId, siteIds, periods),
                HSEKPIs = await employeeKpiRepo.GetHseKpiMetricsWithDetails(orgId, siteIds, periods),
                SafetyKaizenV2 = await safetyKaizenRepo.GetSafetyKaizenMetricsBySite(orgId, siteIds, periods)
            };

            return metrics;
        }

        #endregion

        #region Template Generation Methods

        /// <summary>
        /// Fills the template placeholders through a fixed sequence of string replacements. Every
        /// table gets the same site list without the excluded site, so all tables share one column
        /// order. {DisplayName} is not touched here; the caller replaces it for each recipient. A
        /// placeholder that is absent from the template is simply not filled, because Replace finds
        /// nothing to change.
        /// </summary>
        private string GenerateUserMonthlyReport(
            MonthlyReportOrganisationData orgData,
            UserSiteAccess user,
            MonthlyReportPeriods periods,
            string templatePath)
        {
            var filteredSites = orgData.Sites
                .Where(s => !s.SiteName.Equals(ExcludedSiteName, StringComparison.OrdinalIgnoreCase))
                .ToList();

            var html = GetMonthlyReportEmailTemplate(templatePath);

            // The title is fixed text and does not depend on the recipient.
            html = html.Replace("{ReportTitle}", "CMO, Plant Head, Site EHS & EHS Head");
            html = html.Replace("{Month}", periods.MonthStart.ToString("MMMM yyyy"));
            // Applies the same filter as filteredSites, joined with commas, and encodes the result
            // because site names come from the database.
            string plantNames = string.Join(", ", orgData.Sites.Where(s => !s.SiteName.Equals(ExcludedSiteName, StringComparison.OrdinalIgnoreCase)).Select(s => s.SiteName));
            html = html.Replace("{PlantName}", WebUtility.HtmlEncode(plantNames));
            // Uses the server's local clock at render time, unlike the UTC-based periods, so this
            // shows the date of sending rather than the reported month.
            html = html.Replace("{ReportDate}", DateTime.Now.ToString("MMM dd, yyyy"));

            // Safety Alert Raised
            html = html.Replace("{SafetyAlertRaisedTable}",
                GenerateSafetyAlertTable(filteredSites, orgData.MetricsData.SafetyAlerts));

            // Action Tracker YTD
            html = html.Replace("{ActionTrackerTable}",
                GenerateActionTrackerTable(filteredSites, orgData.MetricsData.ActionTracker));

            // HSE Training YTD
            html = html.Replace("{HSETrainingTable}",
                GenerateHseTrainingTable(filteredSites, orgData.MetricsData.Training));

            // Work Permits Raised
            html = html.Replace("{WorkPermitsRaisedTable}",
                GenerateWorkPermitsTable(filteredSites, orgData.MetricsData.WorkPermits));

            // OHC Walkins
            html = html.Replace("{OHCWalkinsTable}",
                GenerateOHCWalkinsTable(filteredSites, orgData.MetricsData.OHCWalkins));

            // Incidents Reported
            html = html.Replace("{IncidentsReportedTable}",
                GenerateIncidentsTable(filteredSites, orgData.MetricsData.Incidents));

            // Incident Recommendations YTD
            html = html.Replace("{IncidentRecommendationsTable}",
                GenerateIncidentRecommendationsTable(filteredSites, orgData.MetricsData.IncidentRecommendations));

            // Scheduled Inspections
            html = html.Replace("{ScheduledInspectionsTable}",
                GenerateInspectionsTable(filteredSites, orgData.MetricsData.Inspections));

            // Plant HSE KPI
            html = html.Replace("{PlantHSEKPITable}",
                GeneratePlantHSEKPITable(filteredSites, orgData.MetricsData.HSEKPIs));

            // Safety Kaizen Raised
            html = html.Replace("{SafetyKaizenRaisedTable}",
                GenerateSafetyKaizenTable(filteredSites, orgData.MetricsData.SafetyKaizenV2));

            return html;
        }

        /// <summary>
        /// Sets the layout shared by the single-value tables: a section cell spanning all rows, a
        /// Site label, one header column per site, then one row per measure. A site missing from
        /// the dictionary shows 0 rather than an empty cell.
        /// </summary>
        private string GenerateSafetyAlertTable(List<SiteInfo> sites, Dictionary<int, SafetyAlertMetric> metricsData)
        {
            var sb = new StringBuilder();
            sb.Append("<h4>Safety Alert Raised</h4>");
            // rowspan 4 covers the header row plus the three data rows below.
            sb.Append("<table><tr><td class='section-header' rowspan='4'>Safety Alert Raised</td>");
            sb.Append("<td class='label-cell'>Site</td>");

            foreach (var site in sites)
                sb.Append($"<th>{WebUtility.HtmlEncode(site.SiteName)}</th>");
            sb.Append("</tr>");

            // Last Month
            sb.Append("<tr><td class='label-cell'>No. of Alert Raised - Last Month</td>");
            foreach (var site in sites)
            {
                var data = metricsData.ContainsKey(site.SiteId) ? metricsData[site.SiteId] : null;
                sb.Append($"<td>{data?.LastMonth ?? 0}</td>");
            }
            sb.Append("</tr>");

            // YTD
            sb.Append("<tr><td class='label-cell'>No. of Alert Raised - YTD</td>");
            foreach (var site in sites)
            {
                var data = metricsData.ContainsKey(site.SiteId) ? metricsData[site.SiteId] : null;
                sb.Append($"<td>{data?.YTD ?? 0}</td>");
            }
            sb.Append("</tr>");

            // Target
            sb.Append("<tr><td class='label-cell'>No. of Alert Raised - YTD Target</td>");
            foreach (var site in sites)
            {
                var data = metricsData.ContainsKey(site.SiteId) ? metricsData[site.SiteId] : null;
                sb.Append($"<td>{data?.YTDTarget ?? 0}</td>");
            }
            sb.Append("</tr>");

            sb.Append("</table>");
            return sb.ToString();
        }

        private string GenerateActionTrackerTable(List<SiteInfo> sites, Dictionary<int, ActionTrackerMetric> metricsData)
        {
            var sb = new StringBuilder();
            sb.Append("<h4>Action Tracker YTD</h4>");
            // rowspan 7 covers the header row plus the six label rows.
            sb.Append("<table><tr><td class='section-header' rowspan='7'>Action Tracker<br/>YTD</td>");
            sb.Append("<td class='label-cell'>Site</td>");

            foreach (var site in sites)
                sb.Append($"<th>{WebUtility.HtmlEncode(site.SiteName)}</th>");
            sb.Append("</tr>");

            // Each label's text is also its switch key in GetActionTrackerValue. Renaming an entry
            // here without changing the matching case makes that row fall to the default "0".
            string[] labels = {
                "Total Action",
                "Actions (Open / Assigned / Extension Requested)",
                "Actions (Closed / Resolved / Validated / Rejected)",
                "Actions Closed % (Target - 80%)",
                "Actions Overdue",
                "Actions Overdue - > 30 days"
            };

            foreach (var label in labels)
            {
                sb.Append("<tr>");
                sb.Append($"<td class='label-cell'>{label}</td>");

                foreach (var site in sites)
                {
                    var metric = metricsData.ContainsKey(site.SiteId) ? metricsData[site.SiteId] : null;
                    string value = GetActionTrackerValue(metric, label);
                    sb.Append($"<td>{value}</td>");
                }
                sb.Append("</tr>");
            }

            sb.Append("</table>");
            return sb.ToString();
        }

        /// <summary>
        /// Maps a row label to one field of the metric. A null metric, meaning a site with no data,
        /// shows "0" on every row, including the percentage row, which then carries no % sign.
        /// </summary>
        private string GetActionTrackerValue(ActionTrackerMetric metric, string label)
        {
            if (metric == null) return "0";

            switch (label)
            {
                case "Total Action":
                    return metric.TotalActions.ToString();
                case "Actions (Open / Assigned / Extension Requested)":
                    return metric.ActionsOpen.ToString();
                case "Actions (Closed / Resolved / Validated / Rejected)":
                    return metric.ActionsClosed.ToString();
                case "Actions Closed % (Target - 80%)":
                    // Gives the closed share of the total to one decimal place, e.g. 45 closed of
                    // 60 total gives 75.0%. A total of zero gives 0.0% instead of dividing by
                    // zero.
                    double percentage = metric.TotalActions > 0 ?
                        (double)metric.ActionsClosed / metric.TotalActions * 100 : 0;
                    return $"{percentage:F1}%";
                case "Actions Overdue":
                    return metric.ActionsOverdue.ToString();
                case "Actions Overdue - > 30 days":
                    return metric.ActionsOverdue30Plus.ToString();
                default:
                    return "0";
            }
        }

        private string GenerateHseTrainingTable(List<SiteInfo> sites, Dictionary<int, TrainingMetric> metricsData)
        {
            var sb = new StringBuilder();
            sb.Append("<h4>HSE Training YTD</h4>");
            // rowspan 5 covers the header row plus the four training rows.
            sb.Append("<table><tr><td class='section-header' rowspan='5'>HSE Training<br/>YTD</td>");
            sb.Append("<td class='label-cell'>Site</td>");

            foreach (var site in sites)
                sb.Append($"<th>{WebUtility.HtmlEncode(site.SiteName)}</th>");
            sb.Append("</tr>");

            string[] labels = {
                "No. of People Trained (On / Off Role)",
                "No. of Manhour Trained (On / Off Role)",
                "On Role - 8Hrs Complied",
                "On Role - Average Training Manhours"
            };

            foreach (var label in labels)
            {
                sb.Append("<tr>");
                sb.Append($"<td class='label-cell'>{label}</td>");

                foreach (var site in sites)
                {
                    var metric = metricsData.ContainsKey(site.SiteId) ? metricsData[site.SiteId] : null;
                    string value = GetTrainingValue(metric, label);
                    sb.Append($"<td>{value}</td>");
                }
                sb.Append("</tr>");
            }

            sb.Append("</table>");
            return sb.ToString();
        }

        /// <summary>
        /// A null metric yields "0/0" for the three paired rows, so they keep the same on/off or
        /// completed/total shape as real data. The average row stays a single "0".
        /// </summary>
        private string GetTrainingValue(TrainingMetric metric, string label)
        {
            if (metric == null)
            {
                switch (label)
                {
                    case "No. of People Trained (On / Off Role)":
                    case "No. of Manhour Trained (On / Off Role)":
                        return "0/0";
                    case "On Role - 8Hrs Complied":
                        return "0/0";
                    case "On Role - Average Training Manhours":
                        return "0";
                    default:
                        return "0";
                }
            }

            switch (label)
            {
                case "No. of People Trained (On / Off Role)":
                    return $"{metric.OnRolePeopleTrained}/{metric.OffRolePeopleTrained}";
                case "No. of Manhour Trained (On / Off Role)":
                    // Hours are shown with one decimal each, e.g. 12.5/3.0 for on-role and
                    // off-role hours.
                    return $"{metric.OnRoleHours:F1}/{metric.OffRoleHours:F1}";
                case "On Role - 8Hrs Complied":
                    // Shows on-role people who completed the eight-hour requirement out of all
                    // on-role people, e.g. 18/25.
                    return $"{metric.OnRolePeopleCompleted8Hrs}/{metric.OnRoleTotalPeople}";
                case "On Role - Average Training Manhours":
                    return $"{metric.OnRoleAverageHours:F1}";
                default:
                    return "0";
            }
        }

        private string GenerateWorkPermitsTable(List<SiteInfo> sites, Dictionary<int, WorkPermitMetric> metricsData)
        {
            var sb = new StringBuilder();
            sb.Append("<h4>Work Permits Raised</h4>");
            // rowspan 3 covers the header row plus the two count rows.
            sb.Append("<table><tr><td class='section-header' rowspan='3'>Work Permits Raised</td>");
            sb.Append("<td class='label-cell'>Site</td>");

            foreach (var site in sites)
                sb.Append($"<th>{WebUtility.HtmlEncode(site.SiteName)}</th>");
            sb.Append("</tr>");

            string[] labels = {
                "No. of Work permit Raised - Last Month",
                "No. of Work permit Raised - YTD"
            };

            foreach (var label in labels)
            {
                sb.Append("<tr>");
                sb.Append($"<td class='label-cell'>{label}</td>");

                foreach (var site in sites)
                {
                    var metric = metricsData.ContainsKey(site.SiteId) ? metricsData[site.SiteId] : null;
                    // The row is chosen by whether its label contains "Last Month". Any other
                    // label reads the YTD count, so the label wording decides which field is
                    // shown.
                    string value = label.Contains("Last Month") ?
                        ((metric?.LastMonth ?? 0)).ToString() :
                        ((metric?.YTD ?? 0)).ToString();
                    sb.Append($"<td>{value}</td>");
                }
                sb.Append("</tr>");
            }

            sb.Append("</table>");
            return sb.ToString();
        }

        private string GenerateOHCWalkinsTable(List<SiteInfo> sites, Dictionary<int, OHCWalkinMetric> metricsData)
        {
            var sb = new StringBuilder();
            sb.Append("<h4>OHC Walkins - Last Month</h4>");
            sb.Append("<table><tr><td class='section-header' rowspan='5'>OHC Walkins<br/>Last Month</td>");
            sb.Append("<td class='label-cell'>Site</td>");

            foreach (var site in sites)
                sb.Append($"<th>{WebUtility.HtmlEncode(site.SiteName)}</th>");
            sb.Append("</tr>");

            // These strings must match the cases in GetOHCWalkinValue exactly, or the row shows 0
            // for every site.
            string[] labels = {
                "Health Illness",
                "New Joinee Medical Checkup",
                "Workplace Injury"
            };

            foreach (var label in labels)
            {
                sb.Append("<tr>");
                sb.Append($"<td class='label-cell'>{label}</td>");

                foreach (var site in sites)
                {
                    var metric = metricsData.ContainsKey(site.SiteId) ? metricsData[site.SiteId] : null;
                    int value = GetOHCWalkinValue(metric, label);
                    sb.Append($"<td>{value}</td>");
                }
                sb.Append("</tr>");
            }

            sb.Append("</table>");
            return sb.ToString();
        }

        /// <summary>
        /// Returns the walk-in count for one label, and 0 for a null metric or an unmatched label.
        /// </summary>
        private int GetOHCWalkinValue(OHCWalkinMetric metric, string type)
        {
            if (metric == null) return 0;

            switch (type)
            {
                case "Health Illness":
                    return metric.HealthIllness;
                case "Health Review with Doctor":
                    return metric.HealthReview;
                case "New Joinee Medical Checkup":
                    return metric.NewJoineeCheckup;
                case "Workplace Injury":
                    return metric.WorkplaceInjury;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Uses two header rows. The first gives each site three columns through colspan, and the
        /// second names those columns MTD, YTD and Inv. Pending. Each data row then writes three
        /// cells per site in that same order.
        /// </summary>
        private string GenerateIncidentsTable(List<SiteInfo> sites, Dictionary<int, IncidentMetric> metricsData)
        {
            var sb = new StringBuilder();
            sb.Append("<h4>Incidents Reported</h4>");
            sb.Append("<table>");

            // Header Row 1
            sb.Append("<tr>");
            // rowspan 6 covers the two header rows plus the four incident rows.
            sb.Append("<td class='section-header' rowspan='6'>Incidents Reported</td>");
            sb.Append("<td class='label-cell'>Site</td>");

            foreach (var site in sites)
                sb.Append($"<th colspan='3'>{WebUtility.HtmlEncode(site.SiteName)}</th>");
            sb.Append("</tr>");

            // Header Row 2
            sb.Append("<tr>");
            sb.Append("<td class='label-cell'>Type</td>");

            foreach (var site in sites)
                sb.Append("<th style='font-size: 11px;'>MTD</th><th style='font-size: 11px;'>YTD</th><th style='font-size: 11px;'>Inv. Pending</th>");
            sb.Append("</tr>");

            // Data Rows
            string[] labels = {
                "First aid Case - OHC Treated",
                "First aid Case - Hospital Treated",
                "Reportable Accident",
                "Fire & Others"
            };

            foreach (var label in labels)
            {
                sb.Append("<tr>");
                sb.Append($"<td class='label-cell'>{label}</td>");

                foreach (var site in sites)
                {
                    var metric = metricsData.ContainsKey(site.SiteId) ? metricsData[site.SiteId] : null;
                    var values = GetIncidentValues(metric, label);
                    sb.Append($"<td>{values.Item1}</td><td>{values.Item2}</td><td>{values.Item3}</td>");
                }
                sb.Append("</tr>");
            }

            sb.Append("</table>");
            return sb.ToString();
        }

        /// <summary>
        /// The tuple order is MTD, YTD, pending, matching the second header row. A null metric or
        /// an unmatched label gives three zeros.
        /// </summary>
        private Tuple<int, int, int> GetIncidentValues(IncidentMetric metric, string type)
        {
            if (metric == null) return Tuple.Create(0, 0, 0);

            switch (type)
            {
                case "First aid Case - OHC Treated":
                    return Tuple.Create(metric.FirstAidOhcTreatedMtd, metric.FirstAidOhcTreatedYtd, metric.FirstAidOhcTreatedPending);
                case "First aid Case - Hospital Treated":
                    return Tuple.Create(metric.FirstAidHospitalTreatedMtd, metric.FirstAidHospitalTreatedYtd, metric.FirstAidHospitalTreatedPending);
                case "Reportable Accident":
                    return Tuple.Create(metric.ReportableAccidentMtd, metric.ReportableAccidentYtd, metric.ReportableAccidentPending);
                case "Fire & Others":
                    return Tuple.Create(metric.FireOthersMtd, metric.FireOthersYtd, metric.FireOthersPending);
                default:
                    return Tuple.Create(0, 0, 0);
            }
        }

        /// <summary>
        /// Has the same rows and value logic as the action tracker table but is fed from the
        /// incident recommendation metrics. Those are also ActionTrackerMetric, so
        /// GetActionTrackerValue serves both tables.
        /// </summary>
        private string GenerateIncidentRecommendationsTable(List<SiteInfo> sites, Dictionary<int, ActionTrackerMetric> metricsData)
        {
            var sb = new StringBuilder();
            sb.Append("<h4>Incident Recommendations YTD</h4>");
            sb.Append("<table><tr><td class='section-header' rowspan='7'>Incident Recommendations<br/>YTD</td>");
            sb.Append("<td class='label-cell'>Site</td>");

            foreach (var site in sites)
                sb.Append($"<th>{WebUtility.HtmlEncode(site.SiteName)}</th>");
            sb.Append("</tr>");

            string[] labels = {
                "Total Action",
                "Actions (Open / Assigned / Extension Requested)",
                "Actions (Closed / Resolved / Validated / Rejected)",
                "Actions Closed % (Target - 80%)",
                "Actions Overdue",
                "Actions Overdue - > 30 days"
            };

            foreach (var label in labels)
            {
                sb.Append("<tr>");
                sb.Append($"<td class='label-cell'>{label}</td>");

                foreach (var site in sites)
                {
                    var metric = metricsData.ContainsKey(site.SiteId) ? metricsData[site.SiteId] : null;
                    string value = GetActionTrackerValue(metric, label);
                    sb.Append($"<td>{value}</td>");
                }
                sb.Append("</tr>");
            }

            sb.Append("</table>");
            return sb.ToString();
        }

        private string GenerateInspectionsTable(List<SiteInfo> sites, Dictionary<int, InspectionMetric> metricsData)
        {
            var sb = new StringBuilder();
            sb.Append("<h4>Scheduled Inspections</h4>");
            // rowspan 4 covers the header row plus the three inspection rows.
            sb.Append("<table><tr><td class='section-header' rowspan='4'>Scheduled Inspections</td>");
            sb.Append("<td class='label-cell'>Site</td>");

            foreach (var site in sites)
                sb.Append($"<th>{WebUtility.HtmlEncode(site.SiteName)}</th>");
            sb.Append("</tr>");

            string[] labels = {
                "Inspections Scheduled",
                "Inspections Completed",
                "Inspections Not Completed & Overdue"
            };

            foreach (var label in labels)
            {
                sb.Append("<tr>");
                sb.Append($"<td class='label-cell'>{label}</td>");

                foreach (var site in sites)
                {
                    var metric = metricsData.ContainsKey(site.SiteId) ? metricsData[site.SiteId] : null;
                    int value = GetInspectionValue(metric, label);
                    sb.Append($"<td>{value}</td>");
                }
                sb.Append("</tr>");
            }

            sb.Append("</table>");
            return sb.ToString();
        }

        /// <summary>
        /// Returns the inspection count for one label, and 0 for a null metric or an unmatched
        /// label.
        /// </summary>
        private int GetInspectionValue(InspectionMetric metric, string label)
        {
            if (metric == null) return 0;

            switch (label)
            {
                case "Inspections Scheduled":
                    return metric.Scheduled;
                case "Inspections Completed":
                    return metric.Completed;
                case "Inspections Not Completed & Overdue":
                    return metric.Overdue;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Unlike the other tables, the columns here are serial number and KPI name, then one
        /// column per site. Rows are matched across sites by position in each site's list, not by
        /// KPI name.
        /// </summary>
        private string GeneratePlantHSEKPITable(List<SiteInfo> sites, Dictionary<int, List<HSEKPIItem>> metricsData)
        {
            var sb = new StringBuilder();
            sb.Append("<div class='kpi-section-header'>Plant HSE KPI Rating (Out of 5 Star) - Current Month Rating</div>");
            sb.Append("<table><tr><th style='width: 10%;'>S.No</th><th style='width: 30%;'>KPIs</th>");

            foreach (var site in sites)
                sb.Append($"<th>{WebUtility.HtmlEncode(site.SiteName)}</th>");
            sb.Append("</tr>");

            // Plant Rating Row
            sb.Append("<tr><td></td><td class='label-cell'>Plant Rating :</td>");
            foreach (var site in sites)
            {
                var kpis = metricsData.ContainsKey(site.SiteId) ? metricsData[site.SiteId] : null;
                decimal overallRating = 0;
                if (kpis != null && kpis.Any())
                {
                    // Averages only ratings that parse as decimals and skips "N/A" and any other
                    // text. For example, "4", "3" and "N/A" average to 3.5, which is shown as
                    // three stars, a half star and 3.50. A site with no parsable rating gets 0 and
                    // no stars.
                    var validRatings = kpis
                        .Where(k => k.Rating != DefaultNaValue && decimal.TryParse(k.Rating, out _))
                        .Select(k => decimal.Parse(k.Rating))
                        .ToList();
                    overallRating = validRatings.Any() ? validRatings.Average() : 0;
                }
                string stars = GenerateStarRating(overallRating);
                sb.Append($"<td style='font-weight: bold;'>{stars} {overallRating:F2}</td>");
            }
            sb.Append("</tr>");

            // Actual Row - Get count from any site (assuming all sites have same KPIs)
            var kpiCount = metricsData.Values.FirstOrDefault()?.Count ?? 0;
            // kpiCount above is the length of the first list the dictionary yields, and a site
            // whose list is shorter shows "0" at the missing positions. This Actual row is only a
            // label, with one empty cell spanning all the site columns.
            sb.Append("<tr><td></td><td class='label-cell'>Actual</td>");
            sb.Append($"<td colspan='{sites.Count}'></td>");
            sb.Append("</tr>");

            // KPI Rows
            for (int i = 0; i < kpiCount; i++)
            {
                // Get KPI name from first available site that has data for this index
                var kpiName = metricsData.Values.FirstOrDefault(list => list != null && list.Count > i)?[i];
                // The KPI name comes from the first list that is long enough for this index. If no
                // name is found, the row is skipped, and S.No still follows the index.
                if (kpiName != null)
                {
                    sb.Append($"<tr><td>{i + 1}</td>");
                    sb.Append($"<td class='label-cell'>{WebUtility.HtmlEncode(kpiName.KPIName)}</td>");

                    foreach (var site in sites)
                    {
                        var kpis = metricsData.ContainsKey(site.SiteId) ? metricsData[site.SiteId] : null;
                        // Actual values are text from the KPI data, so they are encoded like the
                        // names.
                        string value = kpis != null && kpis.Count > i ? kpis[i].Actual : "0";
                        sb.Append($"<td>{WebUtility.HtmlEncode(value)}</td>");
                    }
                    sb.Append("</tr>");
                }
            }

            sb.Append("</table>");
            return sb.ToString();
        }

        /// <summary>
        /// Turns a rating into star characters: the whole part becomes full stars, plus one
        /// half-star character when the fraction falls in [0.25, 0.75). Fractions of 0.75 or more
        /// are not rounded up. For example, 3.8 gives three stars, 3.6 gives three and a half, and
        /// 3.2 gives three.
        /// </summary>
        private static string GenerateStarRating(decimal rating)
        {
            var sb = new StringBuilder();
            sb.Append("<span style='color: #FFD700;'>");

            int fullStars = (int)Math.Floor(rating);
            decimal decimalPart = rating - fullStars;

            bool hasHalfStar = decimalPart >= 0.25m && decimalPart < 0.75m;

            for (int i = 0; i < fullStars; i++)
                sb.Append("★");

            if (hasHalfStar)
                sb.Append("⯨");

            sb.Append("</span>");
            return sb.ToString();
        }

        private string GenerateSafetyKaizenTable(List<SiteInfo> sites, Dictionary<int, SafetyKaizenMetric> metricsData)
        {
            var sb = new StringBuilder();
            sb.Append("<h4>Safety Kaizen Raised</h4>");
            // rowspan 3 covers the header row plus the Last Month and YTD rows.
            sb.Append("<table><tr><td class='section-header' rowspan='3'>Safety Kaizen Raised</td>");
            sb.Append("<td class='label-cell'>Site</td>");

            foreach (var site in sites)
                sb.Append($"<th>{WebUtility.HtmlEncode(site.SiteName)}</th>");
            sb.Append("</tr>");

            string[] labels = {
                "No. of Safety Kaizen Raised - Last Month",
                "No. of Safety Kaizen Raised - YTD"
            };

            foreach (var label in labels)
            {
                sb.Append("<tr>");
                sb.Append($"<td class='label-cell'>{label}</td>");

                foreach (var site in sites)
                {
                    var metric = metricsData.ContainsKey(site.SiteId) ? metricsData[site.SiteId] : null;
                    // As in the work permits table, a label containing "Last Month" picks that
                    // count; every other label shows YTD.
                    string value = label.Contains("Last Month") ?
                        (metric?.LastMonth ?? 0).ToString() :
                        (metric?.YTD ?? 0).ToString();
                    sb.Append($"<td>{value}</td>");
                }
                sb.Append("</tr>");
            }

            sb.Append("</table>");
            return sb.ToString();
        }

        #endregion

        #region Configuration Methods

        /// <summary>
        /// Asks the repository for organisations with summary emails enabled. Whether a monthly
        /// entry exists is checked later, per organisation, in GetMonthlyEmailConfig.
        /// </summary>
        private async Task<List<int>> GetOrgIdsWithMonthlyReportsEnabled(MySqlConnection conn)
        {
            var orgRepo = new OrganisationRepo(conn);
            return await orgRepo.GetOrgIdsWithSummaryEmailsEnabled();
        }

        /// <summary>
        /// Returns null when the settings, the additional settings or the summary email list are
        /// missing, or when no entry has the monthly id. The out list is assigned on every path,
        /// and it stays empty unless testing recipients are configured. It is set before the
        /// monthly-entry check, so any non-null config comes with the final test list.
        /// </summary>
        private SummaryEmailConfig GetMonthlyEmailConfig(OrganisationSettings orgSettings, out List<TestRecipentsConfig> testingRecipents)
        {
            testingRecipents = new List<TestRecipentsConfig>();
            if (orgSettings?.AdditionalSettings?.SummaryEmail == null)
                return null;
            if (orgSettings.AdditionalSettings.TestingRecipents != null && orgSettings.AdditionalSettings.TestingRecipents.Any())
                testingRecipents = orgSettings.AdditionalSettings.TestingRecipents;
            var monthlyEmails = orgSettings.AdditionalSettings.SummaryEmail
                .FirstOrDefault(x => x.SummaryEmailId == 2); // 2 = Monthly Report

            if (monthlyEmails== null)
                return null;

            // Copies only the four fields this job reads into a new config object: roles, external
            // addresses, template file name and recommendation categories.
            return new SummaryEmailConfig
            {
                RolesToSend = monthlyEmails.RolesToSend,
                ExternalUserEmails = monthlyEmails.ExternalUserEmails,
                EmailTemplateHtmlPath = monthlyEmails.EmailTemplateHtmlPath,
                IncidentRecommendationCategoryIds = monthlyEmails.IncidentRecommendationCategoryIds
            };
        }

        /// <summary>
        /// Selects users by organisation and by the role ids from the monthly config. Each result
        /// supplies the id, name, email and site access that the recipient loop reads.
        /// </summary>
        private async Task<List<UserSiteAccess>> GetUsersWithSiteAccess(
            MySqlConnection conn, int orgId, List<int> roleIds)
        {
            var userRepo = new UsersRepo(conn);
            return await userRepo.GetUsersWithSiteAccessByRoles(orgId, roleIds);
        }

        /// <summary>
        /// Builds the path by joining DIRECTORY_PATH, "Templates/" and the configured file name as
        /// plain strings, so DIRECTORY_PATH needs its own trailing separator. A missing file
        /// throws, and MonthlyReportEmail's catch then ends the whole run.
        /// </summary>
        private string GetMonthlyReportEmailTemplate(string template)
        {
            return File.ReadAllText(
                $"{ConfigurationManager.AppSettings["DIRECTORY_PATH"]}Templates/{template}");
        }



        /// <summary>
        /// Derives the reported month and the April-to-March year that contains it, all in UTC. For
        /// a run on any day of May in year Y, MonthStart is 1 April of Y and MonthEnd is one tick
        /// before 1 May. Last month is April (4 &gt;= 4), so the year runs from 1 April of Y to one
        /// tick before 1 April of Y+1. A run in April reports March, whose year began in April of
        /// Y-1.
        /// </summary>
        private MonthlyReportPeriods GetMonthlyReportPeriods()
        {
            var today = DateTime.UtcNow.Date;

            // Last Month (complete month)
            var monthStart = new DateTime(today.Year, today.Month, 1, 0, 0, 0, DateTimeKind.Utc).AddMonths(-1);
            // One tick before the first of the current month is the last instant of the reported
            // month, so each range can be inclusive at both ends.
            var monthEnd = new DateTime(today.Year, today.Month, 1, 0, 0, 0, DateTimeKind.Utc).AddTicks(-1);

            // YTD (April 1st - March 31st)
            var lastMonth = today.AddMonths(-1);
            // The year is chosen from last month rather than from today, so a run early in April
            // still reports March within the year that is ending.
            var indianFiscalStartYear = lastMonth.Month >= 4 ? lastMonth.Year : lastMonth.Year - 1;
            var yearStart = new DateTime(indianFiscalStartYear, 4, 1, 0, 0, 0, DateTimeKind.Utc);
            var yearEnd = new DateTime(indianFiscalStartYear + 1, 4, 1, 0, 0, 0, DateTimeKind.Utc).AddTicks(-1);
            // LastMonthStart and LastMonthEnd repeat MonthStart and MonthEnd.
            return new MonthlyReportPeriods
            {
                MonthStart = monthStart,
                MonthEnd = monthEnd,
                YearStart = yearStart,
                YearEnd = yearEnd,
                LastMonthStart = monthStart,
                LastMonthEnd = monthEnd
            };
        }

        /// <summary>
        /// Logs and returns when nothing was collected. Otherwise it groups the notifications on
        /// the recipient list together with the organisation id and keeps the first of each group.
        /// The result is serialised as JSON into a single event, which is pushed to the configured
        /// notifications topic.
        /// </summary>
        private async Task SendMonthlyReportNotifications(List<MonthlyReportNotification> notifications)
        {
            if (notifications == null || !notifications.Any())
            {
                LogInfo("No monthly report notifications to send.");
                return;
            }
            var uniqueNotifications = notifications
                .GroupBy(n => new { n.UserEmail, n.OrganisationId })
                .Select(g => g.First())
                .ToList();
            if (uniqueNotifications.Any())
            {
                // The event type comes from the MONTHLY_SUMMARY_EMAIL_NOTIFICATION member of the
                // shared Events enumeration, and the whole batch is carried under one key.
                Event notificationObject = new Event(IncidentReporter.API.Models.Events.MONTHLY_SUMMARY_EMAIL_NOTIFICATION.ToString());
                notificationObject.Add("MonthlyReportNotifications", JsonConvert.SerializeObject(uniqueNotifications));
                LogInfo($"Pushing {uniqueNotifications.Count} Monthly Report Notifications to NSQ");
                // {@Object} is an NLog structured-logging placeholder, so the event object is
                // captured with its properties rather than as plain text.
                LogInfo($"NotificationObject: {{@Object}}", notificationObject);
                NsqHelper.AddToNSQ(notificationObject, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"], true);
            }
        }

        #endregion
    }
}

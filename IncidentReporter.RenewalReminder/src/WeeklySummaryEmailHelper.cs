/*
 * Collects weekly per-site counts for safety alerts, action items, training, work permits, walk-in
 * visits, incidents, incident recommendations, inspections and plant KPI ratings for each
 * organisation returned as having summary emails enabled, renders them into an HTML template and
 * publishes the results as one queued event. WeeklySummaryEmail computes the report periods once
 * and then calls ProcessOrganisationWeeklyReport for each organisation. That method reads the
 * organisation's settings, fetches its metrics for all sites in one pass, slices them per site
 * with the Calculate methods, and turns each site into at most one notification. Rendering goes
 * through GenerateSiteEmailBody, the Aggregate methods and PopulateWeeklyReportTemplate, and the
 * KPI table is swapped in last. One MySqlConnection is handed down to every repository, and the
 * static dateFormat formats all week date strings.
 */
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.RenewalReminder.Models;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace IncidentReporter.RenewalReminder.Helpers
{
    /// <summary>
    /// The Log and queue helpers used below come from the base class; everything here runs against
    /// the connection passed in from WeeklySummaryEmail.
    /// </summary>
    public class WeeklySummaryEmailHelper : PelrivoHelper
    {
        /// <summary>
        /// Read once, when the class is first used, from the DATE_FORMAT app setting; every
        /// WeekStartDate and WeekEndDate string on a notification is formatted with it. If the
        /// setting is absent the value is null, and DateTime.ToString(null) falls back to the
        /// general date-time format.
        /// </summary>
        static string dateFormat = ConfigurationManager.AppSettings["DATE_FORMAT"];

        /// <summary>
        /// Runs one complete pass: periods, organisations, per-organisation notifications, then a
        /// single send. The using block scopes one connection for the whole run and disposes it
        /// even when the catch below rethrows.
        /// </summary>
        public async Task WeeklySummaryEmail()
        {
            string connectionString = IncidentReporter.API.Handlers.AppConfig.Get("CONNECTION_STRING");

            using (var conn = new MySqlConnection(connectionString))
            {
                LogInfo("Starting weekly report email process...");

                try
                {
                    // The periods are computed once, before the loop, so every organisation in a
                    // run reports on the same week, month and year windows, even if the run lasts
                    // past midnight.
                    var periods = GetWeeklyReportPeriods();
                    var orgIds = await GetOrgIdsWithWeeklyReportsEnabled(conn);

                    // With no enabled organisations nothing is fetched and nothing is published;
                    // the method returns before the send step.
                    if (orgIds == null || !orgIds.Any())
                    {
                        LogInfo("No organisations found with weekly report emails enabled.");
                        return;
                    }

                    LogInfo($"Found {orgIds.Count} organisations with " +
                        $"weekly report emails enabled.");

                    // Notifications from all organisations accumulate here and go out in one batch
                    // after the loop.
                    var allNotifications = new
                        List<WeeklyReportNotification>();

                    foreach (var orgId in orgIds)
                    {
                        // Organisations are handled one after another, each awaited before the
                        // next begins, so the shared connection serves one organisation at a time.
                        var orgNotifications = await
                        ProcessOrganisationWeeklyReport(conn, orgId, periods);

                        allNotifications.AddRange(orgNotifications);
                    }

                    // A single call publishes the whole batch; an empty batch only logs a message
                    // there.
                    await SendWeeklyReportNotifications(allNotifications);

                    LogInfo($"Weekly summary email process completed. " +
                        $"Total notifications: {allNotifications.Count}");
                }
                catch (Exception ex)
                {
                    // Only the message is logged before the exception is rethrown unchanged.
                    // Because sending happens after the loop, an exception from any organisation
                    // leaves the whole batch unsent for this run.
                    LogError($"Error in WeeklySummaryEmail: {ex.Message}");
                    throw;
                }
            }
        }

        #region Per-Organization Notification Creation

        /// <summary>
        /// Builds the notifications for one organisation in a fixed order: settings, email config,
        /// organisation metrics, users by role, a shared context, then per-site notifications.
        /// Returning an empty list when no config exists lets the caller's AddRange work unchanged.
        /// When testing recipients are configured they replace the normal recipients for every site
        /// of this organisation.
        /// </summary>
        private async Task<List<WeeklyReportNotification>>
            ProcessOrganisationWeeklyReport(MySqlConnection conn,
            int orgId,
            WeeklyReportPeriods periods)
        {
            var orgSettings = await new OrganisationRepo(conn)
                .GetOrganisationSettings(orgId);

            // GetWeeklyEmailConfig always assigns its out parameter before returning, so this
            // initial null is never the value read below.
            List<TestRecipentsConfig> testingRecipents = null;

            // The config is null when the settings lack a summary email section or hold no entry
            // with the id the helper looks for; the organisation is then skipped.
            var weeklyEmailConfig = GetWeeklyEmailConfig(orgSettings, out testingRecipents);

            if (weeklyEmailConfig == null)
            {
                LogInfo($"No weekly email configuration found " +
                    $"for organisation {orgId}");
                return new List<WeeklyReportNotification>();
            }

            LogInfo("Weekly Email Config: {@Object}", weeklyEmailConfig);

            // Step 3: Get organisation-wide metrics
            var orgData = await GetOrganisationWeeklyReportData(conn,
                orgId,
                periods,
                weeklyEmailConfig.IncidentRecommendationCategoryIds);

            // Step 4: Get users with their site access
            var users = await GetUsersWithSiteAccess(conn,
                orgId,
                weeklyEmailConfig.RolesToSend);

            // The context bundles the organisation data, the users split into EHS heads and
            // regular users, the email config and the periods, so the per-site methods need only
            // the context and the site.
            var context = BuildWeeklyReportContext(orgData,
                users,
                weeklyEmailConfig,
                periods);

            // Flattens the testing recipient lists: a null address list counts as empty, blank
            // entries are dropped, the rest are trimmed, and duplicates are removed with exact,
            // case-sensitive comparison. For example the entries " one ", "one" and "" reduce to
            // the single entry "one".
            if (testingRecipents != null && testingRecipents.Any())
            {
                context.TestingRecipientEmails = testingRecipents
                    .SelectMany(x => x.RecepientEmailAddress ?? new List<string>())
                    .Where(e => !string.IsNullOrWhiteSpace(e))
                    .Select(e => e.Trim())
                    .Distinct()
                    .ToList();
            }

            // Each site in the organisation data yields zero or one notification, depending on
            // whether it has any recipients.
            return GenerateAllSiteNotifications(context);
        }

        /// <summary>
        /// Splits the users by role and picks the address to copy on each site's email.
        /// </summary>
        private static WeeklyReportContext BuildWeeklyReportContext(
            WeeklyReportOrganisationData orgData,
            List<UserSiteAccess> users,
            SummaryEmailConfig emailConfig,
            WeeklyReportPeriods periods)
        {
            // The role is matched as a whole string, ignoring case, so "ehs head" counts but "EHS
            // Head Deputy" does not.
            var ehsHeads = users
                .Where(u => string.Equals(u.MimetoRole, "EHS Head", StringComparison.OrdinalIgnoreCase))
                .ToList();

            // Removal is by UserId, so any entry sharing an id with an EHS Head entry is excluded,
            // even if that entry carries a different role.
            var regularUsers = users
                .Where(u => !ehsHeads.Any(e => e.UserId == u.UserId))
                .ToList();

            // Only the first EHS Head with a non-blank email is kept as the copy address. Any
            // further EHS Heads are excluded from the regular users above and are not copied, so
            // they receive no email.
            var ehsHeadEmail = ehsHeads
                .Where(u => !string.IsNullOrWhiteSpace(u.UserEmail))
                .Select(u => u.UserEmail)
                .FirstOrDefault();

            return new WeeklyReportContext
            {
                OrganisationData = orgData,
                RegularUsers = regularUsers,
                EhsHeadEmail = ehsHeadEmail,
                EmailConfig = emailConfig,
                Periods = periods
            };
        }

        /// <summary>
        /// Walks the sites in the order SitesData holds them and concatenates their notification
        /// lists; the log reports the organisation total.
        /// </summary>
        private List<WeeklyReportNotification>
            GenerateAllSiteNotifications(WeeklyReportContext context)
        {
            var notifications = new List<WeeklyReportNotification>();

            foreach (var siteData in context.OrganisationData.SitesData)
            {
                var siteNotifications = GenerateSiteNotifications(context, siteData);
                notifications.AddRange(siteNotifications);
            }

            LogInfo($"Generated {notifications.Count} notifications " +
                $"for organisation " +
                $"{context.OrganisationData.OrganisationId}");

            return notifications;
        }

        /// <summary>
        /// Returns at most one notification for the site. In the testing path the testing list
        /// receives it, with no copy address, no organisation name and the previous week's dates.
        /// In the normal path the site's users plus the external addresses receive it, with the EHS
        /// Head copied and the current week's dates.
        /// </summary>
        private List<WeeklyReportNotification>
            GenerateSiteNotifications(WeeklyReportContext context,
            WeeklyReportSiteData siteData)
        {
            var notifications = new List<WeeklyReportNotification>();

            // A non-empty testing list short-circuits the normal recipient logic entirely for this
            // site.
            if (context.TestingRecipientEmails != null &&
                context.TestingRecipientEmails.Any())
            {
                // The rendered body is used unchanged in this path; the {DisplayName} substitution
                // further down is applied only on the normal path.
                string emailBody = GenerateSiteEmailBody(siteData, context);
                notifications.Add(new WeeklyReportNotification
                {
                    UserEmail = context.TestingRecipientEmails.Distinct().ToList(),
                    OrganisationId = context.OrganisationData.OrganisationId,
                    EmailBody = emailBody,
                    SiteName = siteData.SiteName,
                    WeekStartDate =
                    context.Periods.LastWeekStart.ToString(dateFormat),
                    WeekEndDate =
                    context.Periods.LastWeekEnd.ToString(dateFormat),
                });

                return notifications;
            }

            // Get users who have access to THIS specific site
            var siteSpecificUsers = GetSiteUsers(context.RegularUsers, siteData.SiteId);
            // Site users' addresses are trimmed, blanks are dropped and exact duplicates are
            // removed before the external addresses are added.
            var recipientEmails = siteSpecificUsers
                .Where(u => !string.IsNullOrWhiteSpace(u.UserEmail))
                .Select(u => u.UserEmail.Trim())
                .Distinct()
                .ToList();

            // External addresses are appended exactly as configured, without trimming or blank
            // filtering, and then the combined list is de-duplicated again. For example, site
            // users p and q plus external q and r give p, q and r.
            if (context.EmailConfig.ExternalUserEmails != null)
            {
                recipientEmails.AddRange(context.EmailConfig.ExternalUserEmails);
                recipientEmails = recipientEmails.Distinct().ToList();
            }

            // A site with neither site users nor external addresses produces no notification, only
            // a log line.
            if (!recipientEmails.Any())
            {
                LogInfo($"No recipients found for site {siteData.SiteName}");
                return notifications;
            }
            // All recipients share one body, so the personal name placeholder becomes the generic
            // word "Team".
            string siteEmailBody = GenerateSiteEmailBody(siteData, context)
                .Replace("{DisplayName}", "Team"); // Generic greeting

            // Create ONE notification with ALL recipients for this site
            notifications.Add(new WeeklyReportNotification
            {
                UserEmail = recipientEmails, // All users for this site
                OrganisationId = context.OrganisationData.OrganisationId,
                EmailBody = siteEmailBody,
                OrganisationName = context.OrganisationData.OrganisationName,
                CcEmail = context.EhsHeadEmail,
                WeekStartDate =
                context.Periods.WeekStart.ToString(dateFormat),
                WeekEndDate =
                context.Periods.WeekEnd.ToString(dateFormat),
                SiteName = siteData.SiteName
            });

            return notifications;
        }

        /// <summary>
        /// Keeps users whose SiteIds contain the site id; a user linked to several sites appears in
        /// each of those sites' lists.
        /// </summary>
        private static List<UserSiteAccess> GetSiteUsers(
            List<UserSiteAccess> allUsers, int siteId)
        {
            return allUsers
                .Where(u => u.SiteIds.Contains(siteId))
                .ToList();
        }

        /// <summary>
        /// Renders one site by wrapping it in a temporary UserSiteAccess that holds only that
        /// site's id and name, then reusing the user-level aggregation. The sums therefore cover
        /// just this site, and the plant name shown is the site name. The temporary user's id,
        /// email and name stay at their defaults.
        /// </summary>
        private string GenerateSiteEmailBody(
            WeeklyReportSiteData siteData,
            WeeklyReportContext context)
        {
            var tempUserData = new UserSiteAccess
            {
                SiteIds = new List<int> { siteData.SiteId },
                SiteNames = new List<string> { siteData.SiteName }
            };

            // The aggregation filters the organisation's sites down to the single site id set
            // above.
            var reportData = GenerateUserWeeklyReport(context.OrganisationData,
                tempUserData,
                context.Periods);

            // The template file named in the email config is read and filled for every site, so
            // each notification has its own body.
            return PopulateWeeklyReportTemplate(reportData,
                context.EmailConfig.EmailTemplateHtmlPath);
        }

        /// <summary>
        /// Adds one notification per site user with a non-blank email, each addressed to that user
        /// alone. The {DisplayName} placeholder is replaced with the user's name, the EHS Head is
        /// copied, and the current week's dates are used. Users with blank emails are skipped
        /// silently.
        /// </summary>
        private static void AddUserNotifications(
            List<WeeklyReportNotification> notifications,
            List<UserSiteAccess> siteUsers,
            string htmlBody,
            WeeklyReportContext context,
            string siteName)
        {
            foreach (var siteUser in siteUsers)
            {
                if (!string.IsNullOrWhiteSpace(siteUser.UserEmail))
                {
                    // Each user gets a separate copy of the body, so one user's name never appears
                    // in another user's email.
                    var personalizedBody = htmlBody
                        .Replace("{DisplayName}", siteUser.UserName);

                    notifications.Add(new WeeklyReportNotification
                    {
                        UserId = siteUser.UserId,
                        UserEmail = new List<string> { siteUser.UserEmail },
                        OrganisationId = context.OrganisationData.OrganisationId,
                        EmailBody = personalizedBody,
                        OrganisationName = context.OrganisationData.OrganisationName,
                        CcEmail = context.EhsHeadEmail,
                        WeekStartDate =
                        context.Periods.WeekStart.ToString(dateFormat),
                        WeekEndDate =
                        context.Periods.WeekEnd.ToString(dateFormat),
                        SiteName = siteName
                    });
                }
            }
        }

        /// <summary>
        /// Adds one notification per configured external address, each sent to that address alone
        /// with the shared, unpersonalised body and the EHS Head copied. Returns at once when the
        /// list is null or empty.
        /// </summary>
        private static void AddExternalUserNotifications(
            List<WeeklyReportNotification> notifications,
            string htmlBody,
            WeeklyReportContext context,
            string siteName)
        {
            if (context.EmailConfig.ExternalUserEmails == null ||
                !context.EmailConfig.ExternalUserEmails.Any())
                return;

            foreach (var email in context.EmailConfig.ExternalUserEmails)
            {
                notifications.Add(new WeeklyReportNotification
                {
                    UserEmail = new List<string> { email },
                    OrganisationId = context.OrganisationData.OrganisationId,
                    EmailBody = htmlBody,
                    OrganisationName = context.OrganisationData.OrganisationName,
                    CcEmail = context.EhsHeadEmail,
                    WeekStartDate =
                    context.Periods.WeekStart.ToString(dateFormat),
                    WeekEndDate =
                    context.Periods.WeekEnd.ToString(dateFormat),
                    SiteName = siteName
                });
            }
        }

        #endregion Per-Organization Notification Creation

        #region Organization-Level Data

        /// <summary>
        /// Loads the organisation's name and sites, drops the site named "Central Team", and
        /// fetches all metrics for the remaining site ids in one call. Each site's data is then
        /// built by looking its id up in the shared metric maps, so a site with no rows in a map
        /// gets zeros or empty lists for that section.
        /// </summary>
        private async Task<WeeklyReportOrganisationData>
            GetOrganisationWeeklyReportData(MySqlConnection conn,
            int orgId,
            WeeklyReportPeriods periods,
            List<int> incidentRecommendationCategoryIds)
        {
            var orgRepo = new OrganisationRepo(conn);
            var orgName = orgRepo.GetOrganisationName(orgId);
            var siteLocations = await orgRepo.GetSiteIdsAndNamesByOrgId(orgId);

            // The name is matched exactly, ignoring case, and the excluded site is left out of
            // both the metric queries and the report. Each site needs a non-null LocationName,
            // because Equals is called on it.
            var sites = siteLocations
                .Where(s => !s.LocationName.Equals("Central Team", StringComparison.OrdinalIgnoreCase))
                .ToList();

            // Get all metrics for organization (filtered by site later)
            var metricsData =  await GetAllOrganisationMetrics(conn,
                orgId,
                sites.Select(s => s.Id.Value).ToList(),
                periods,
                incidentRecommendationCategoryIds);

            // Every remaining site needs a non-null Id, because Id.Value is read for the query
            // list and for each lookup. All sections for one site use the same id, which keeps the
            // figures consistent within a site.
            var sitesData = sites.Select(site => new WeeklyReportSiteData
            {
                SiteId = site.Id.Value,
                SiteName = site.LocationName,
                ReportPeriods = periods,
                SafetyAlerts = CalculateSafetyAlertData(metricsData.SafetyAlertMetrics, site.Id.Value),
                ActionTrackerData = CalculateActionTrackerData(metricsData.ActionTrackerMetrics, site.Id.Value),
                TrainingData = CalculateTrainingData(metricsData.TrainingMetrics, site.Id.Value),
                IndividualTrainingCompliance = CalculateIndividualTrainingData(metricsData.TrainingMetrics, site.Id.Value),
                WorkPermits = CalculateWorkPermitsData(metricsData.WorkPermitsMetrics, site.Id.Value),
                OHCWalkins = CalculateOHCWalkinsData(metricsData.OHCWalkinsMetrics, site.Id.Value),
                Incidents = CalculateIncidentsData(metricsData.IncidentsMetrics, site.Id.Value),
                IncidentRecommendations = CalculateIncidentRecommendationsData(metricsData.IncidentRecommendationsMetrics, site.Id.Value),
                ScheduledInspections = CalculateInspectionsData(metricsData.InspectionsMetrics, site.Id.Value),
                PlantHSEKPIs = CalculateHSEKPIData(metricsData.HSEKPIMetrics, site.Id.Value)
            }
            ).ToList();

            return new WeeklyReportOrganisationData
            {
                OrganisationId = orgId,
                OrganisationName = orgName,
                SitesData = sitesData
            };
        }

        /// <summary>
        /// Creates one repository per data source over the shared connection and gathers every
        /// metric set for the given sites and periods. Incident recommendations are narrowed to the
        /// configured category ids. The KPI report is read for the current calendar month and
        /// reshaped into per-site lists by MapPlantKpiToHSEMetrics.
        /// </summary>
        private async Task<AllOrganisationMetrics> GetAllOrganisationMetrics(
            MySqlConnection conn,
            int orgId,
            List<int> siteIds,
            WeeklyReportPeriods periods,
            List<int> incidentRecommendationCategoryIds)
        {
            var orgRepo = new OrganisationRepo(conn);
            var incidentsRepo = new IncidentsRepo(conn);
            var incidentMgmtRepo = new IncidentManagementRepo(conn);
            var taskRepo = new TaskRepo(conn);
            var inspectionsRepo = new InspectionsRepo(conn);
            var coursesRepo = new CoursesRepo(conn);
            var workPermitRepo = new WorkPermitRepo(conn);
            var healthRepo = new HealthRepo(conn);
            var employeeKpiRepo = new EmployeeKpiRepo(conn);

            var safetyAlertTask = incidentsRepo.GetSafetyAlertMetricsForOrg(conn, orgId, 
                siteIds, 
                periods);

            var actionTrackerTask = 
                taskRepo.GetActionTrackerMetricsForOrg(conn, orgId, 
                siteIds, 
                periods);

            var trainingTask = 
                coursesRepo.GetTrainingMetricsForOrg(conn, orgId, 
                siteIds, 
                periods);

            var workPermitsTask = 
                workPermitRepo.GetWorkPermitsMetricsForOrg(conn, orgId, 
                siteIds, 
                periods);

            var ohcWalkinsTask = 
                healthRepo.GetOHCWalkinsMetricsForOrg(conn, orgId, 
                siteIds, 
                periods);

            var incidentsTask = 
                incidentMgmtRepo.GetIncidentsMetricsForOrg(conn, orgId, 
                siteIds, 
                periods);

            var inspectionsTask = 
                inspectionsRepo.GetInspectionsMetricsForOrg(conn, orgId, 
                siteIds, 
                periods);

            // Only this query takes the category id list from the email config; the other metric
            // queries use just organisation, sites and periods.
            var incidentRecommendationsTask = 
                await incidentMgmtRepo.GetIncidentRecommendationsMetricsForOrg(conn, 
                orgId, 
                siteIds, 
                incidentRecommendationCategoryIds, 
                periods);

            // Fetch KPI data
            var monthStart = periods.MonthStart;
            // The KPI data uses the month window, not the week, so its figures cover the whole
            // calendar month in which the run happens.
            var monthEnd = periods.MonthEnd;

            var plantKpiData = await employeeKpiRepo.GetKPIReportByDateRange(orgId, 
            0, 
            siteIds, 
            monthStart, 
            monthEnd);

            // Reshapes the flat KPI rows into lists keyed by site id, which CalculateHSEKPIData
            // looks up per site.
            var hseKpiMetrics = MapPlantKpiToHSEMetrics(plantKpiData);

            return new AllOrganisationMetrics
            {
                SafetyAlertMetrics = safetyAlertTask,
                ActionTrackerMetrics = actionTrackerTask,
                TrainingMetrics = trainingTask,
                WorkPermitsMetrics = workPermitsTask,
                OHCWalkinsMetrics = ohcWalkinsTask,
                IncidentsMetrics = incidentsTask,
                InspectionsMetrics = inspectionsTask,
                HSEKPIMetrics = hseKpiMetrics,
                IncidentRecommendationsMetrics = incidentRecommendationsTask
            };
        }

        /// <summary>
        /// Keeps the organisation sites present in user.SiteIds, sums each section across them and
        /// wraps the result with the user's details. PlantName is the single site name, or the
        /// names joined with ", " when the user has several. ReportDate is the local DateTime.Now,
        /// while the week dates come from the UTC-based periods.
        /// </summary>
        private UserWeeklyReportData GenerateUserWeeklyReport(
            WeeklyReportOrganisationData orgData,
            UserSiteAccess user,
            WeeklyReportPeriods periods)
        {
            LogInfo("$Inside Generate User Weekly Report");

            // Filter sites data based on user's access
            var userSitesData = orgData.SitesData
                .Where(s => user.SiteIds.Contains(s.SiteId))
                .ToList();

            // Aggregate data across user's sites
            var aggregatedData = new WeeklyReportData
            {
                PlantName = user.SiteNames.Count == 1 ? user.SiteNames.First() : string.Join(", ", user.SiteNames),
                SafetyAlert = AggregateSafetyAlertData(userSitesData),
                ActionTracker = AggregateActionTrackerData(userSitesData),
                Training = AggregateTrainingData(userSitesData),
                IndividualTrainingCompliance = AggregateIndividualTrainingData(userSitesData),
                WorkPermits = AggregateWorkPermitsData(userSitesData),
                OHCWalkins = AggregateOHCWalkinsData(userSitesData),
                Incidents = AggregateIncidentsData(userSitesData),
                IncidentRecommendations = AggregateIncidentRecommendationsData(userSitesData),
                ScheduledInspections = AggregateInspectionsData(userSitesData),
                PlantHSEKPIs = AggregateHSEKPIData(userSitesData),
                ReportDate = DateTime.Now,
                WeekStartDate = periods.WeekStart,
                WeekEndDate = periods.WeekEnd
            };

            // SiteNamesDisplay repeats the plant name so the display string and the aggregated
            // data always match.
            return new UserWeeklyReportData
            {
                UserId = user.UserId,
                UserEmail = user.UserEmail,
                UserName = user.UserName,
                AccessibleSiteIds = user.SiteIds,
                SiteNamesDisplay = aggregatedData.PlantName,
                AggregatedData = aggregatedData
            };
        }

        /// <summary>
        /// Groups the flat rows by SiteId and numbers each site's KPIs from 1 in the order the rows
        /// arrive, since GroupBy keeps the source order within a group. A missing achieved number
        /// or rating is shown as "0". For example, rows for site 5 (A), site 7 (B) and site 5 (C)
        /// give site 5 entries A=1 and C=2, and site 7 entry B=1.
        /// </summary>
        public HSEKPIMetrics MapPlantKpiToHSEMetrics(List<PlantKpiFlatDTO> plantKpiData)
        {
            var hseMetrics = new HSEKPIMetrics();

            foreach (var siteGroup in plantKpiData.GroupBy(x => x.SiteId))
            {
                int siteId = siteGroup.Key;
                var siteKPIsList = new List<PlantHSEKPIData>();
                // The counter restarts for each site, so serial numbers are per site, not per
                // organisation.
                int serialNumber = 1;

                foreach (var kpi in siteGroup)
                {
                    siteKPIsList.Add(new PlantHSEKPIData
                    {
                        SerialNumber = serialNumber++,
                        KPIName = kpi.Description,
                        Rating_0 = kpi.Rating_0,
                        Rating_1 = kpi.Rating_1,
                        Rating_2 = kpi.Rating_2,
                        Rating_3 = kpi.Rating_3,
                        Rating_4 = kpi.Rating_4,
                        Rating_5 = kpi.Rating_5,
                        Actual = kpi.AchievedNumber?.ToString() ?? "0",
                        Rating = kpi.AchievedRating?.ToString() ?? "0"
                    });
                }

                // GroupBy yields one group per site id, so each site's list is written once.
                hseMetrics.SiteKPIs[siteId] = siteKPIsList;
            }

            return hseMetrics;
        }

        #endregion Organization-Level Data

        #region Metric Calculation Methods

        /// <summary>
        /// When a map lacks the site key, TryGetValue leaves its out variable at the default of
        /// zero, so a site without rows reports zeros instead of failing.
        /// </summary>
        private SafetyAlertData CalculateSafetyAlertData(SafetyAlertMetrics metrics, int siteId)
        {
            metrics.SiteLastWeekCount.TryGetValue(siteId, out var lastWeek);
            metrics.SiteMTDCount.TryGetValue(siteId, out var mtd);
            metrics.SiteYTDCount.TryGetValue(siteId, out var ytd);
            metrics.SiteAnnualTarget.TryGetValue(siteId, out var annualTarget);

            return new SafetyAlertData
            {
                LastWeekNumbers = lastWeek,
                MTDNumbers = mtd,
                YTDNumbers = ytd,
                AnnualTargetNumbers = annualTarget
            };
        }

        /// <summary>
        /// Percentages run from 0 to 100 and are guarded against a zero total. For example, 8
        /// total, 6 closed and 2 open give 75.0 and 25.0. Closed and open counts come from separate
        /// maps, so the two percentages need not add up to 100.
        /// </summary>
        private ActionTrackerData CalculateActionTrackerData(ActionTrackerMetrics metrics, int siteId)
        {
            metrics.SiteTotalActions.TryGetValue(siteId, out var totalActions);
            metrics.SiteClosedActions.TryGetValue(siteId, out var closedActions);
            metrics.SiteOpenActions.TryGetValue(siteId, out var openActions);
            metrics.SiteOverdue30Actions.TryGetValue(siteId, out var overdue30);
            metrics.SiteOverdue30PlusActions.TryGetValue(siteId, out var overdue30Plus);

            return new ActionTrackerData
            {
                TotalAction = totalActions,
                ActionsClosed = closedActions,
                ActionsClosedPercentage = totalActions > 0 ? (double)closedActions / totalActions * 100 : 0,
                ActionsOpen = openActions,
                ActionsOpenPercentage = totalActions > 0 ? (double)openActions / totalActions * 100 : 0,
                ActionsOverdueLess30 = overdue30,
                ActionsOverdueMore30 = overdue30Plus
            };
        }

        /// <summary>
        /// Missing site keys give zero counts and hours. The per-site average comes straight from
        /// the stored average, while the multi-site aggregation recomputes it from hours and
        /// people. TargetOnRolePeople is fixed at 50 here and in SumTrainingTotals.
        /// </summary>
        private TrainingData CalculateTrainingData(TrainingMetrics metrics, int siteId)
        {
            metrics.SiteOnRoleTrainedCount.TryGetValue(siteId, out var onRoleTrained);
            metrics.SiteOffRoleTrainedCount.TryGetValue(siteId, out var offRoleTrained);
            metrics.SiteOnRoleHours.TryGetValue(siteId, out var onRoleHours);
            metrics.SiteOffRoleHours.TryGetValue(siteId, out var offRoleHours);
            metrics.SiteYearlyOnRoleTotalPeople.TryGetValue(siteId, out var actualPeople);
            metrics.SiteAverageTrainingHours.TryGetValue(siteId, out var averageManhour);
            metrics.SiteYearlyOnRoleHours.TryGetValue(siteId, out var yearlyOnRoleHours);

            return new TrainingData
            {
                OnRoleTrained = onRoleTrained,
                OffRoleTrained = offRoleTrained,
                OnRoleHours = onRoleHours,
                OffRoleHours = offRoleHours,
                ActualPeople = actualPeople,
                YearlyOnRoleHours = yearlyOnRoleHours,
                IndividualAverageManhoursAchieved = averageManhour,
                TargetOnRolePeople = 50
            };
        }

        /// <summary>
        /// Reads the yearly on-role head count, the number of people who reached 8 hours, and the
        /// average hours; TargetHours is fixed at 8. Missing keys leave zeros.
        /// </summary>
        private IndividualTrainingComplianceData CalculateIndividualTrainingData(TrainingMetrics metrics, int siteId)
        {
            metrics.SiteYearlyOnRoleTotalPeople.TryGetValue(siteId, out var onRolePeopleCount);
            metrics.SiteYearlyPeopleCompleted8Hrs.TryGetValue(siteId, out var peopleCompleted8Hrs);
            metrics.SiteAverageTrainingHours.TryGetValue(siteId, out var averageTrainingHours);

            return new IndividualTrainingComplianceData
            {
                OnRolePeopleCount = onRolePeopleCount,
                PeopleCompleted8Hrs = peopleCompleted8Hrs,
                AverageTrainingHours = averageTrainingHours,
                TargetHours = 8
            };
        }

        /// <summary>
        /// Weekly, month-to-date and year-to-date permit counts for the site, each zero when the
        /// site has no entry.
        /// </summary>
        private WorkPermitsData CalculateWorkPermitsData(WorkPermitsMetrics metrics, int siteId)
        {
            metrics.SiteWeeklyPermits.TryGetValue(siteId, out var weekly);
            metrics.SiteMTDPermits.TryGetValue(siteId, out var mtd);
            metrics.SiteYTDPermits.TryGetValue(siteId, out var ytd);

            return new WorkPermitsData
            {
                WorkPermitsRaised = weekly,
                WorkPermitsMTD = mtd,
                WorkPermitsYTD = ytd
            };
        }

        /// <summary>
        /// Each period map holds counts keyed by walk-in type name. A site missing from a map gets
        /// an empty dictionary, so its sums below come out as zero rather than throwing.
        /// </summary>
        private OHCWalkinsData CalculateOHCWalkinsData(OHCWalkinsMetrics metrics, int siteId)
        {
            // Get site-specific data
            if (!metrics.SiteWalkinsLastWeek.TryGetValue(siteId, out var lastWeekData))
                lastWeekData = new Dictionary<string, int>();

            if (!metrics.SiteWalkinsMTD.TryGetValue(siteId, out var mtdData))
                mtdData = new Dictionary<string, int>();

            if (!metrics.SiteWalkinsYTD.TryGetValue(siteId, out var ytdData))
                ytdData = new Dictionary<string, int>();

            return new OHCWalkinsData
            {
                HealthIllnessLastWeek = SumMatchingTypes(lastWeekData, "Health Illness"),
                HealthIllnessMTD = SumMatchingTypes(mtdData, "Health Illness"),
                HealthIllnessYTD = SumMatchingTypes(ytdData, "Health Illness"),

                HealthReviewLastWeek = SumMatchingTypes(lastWeekData, "Health Review"),
                HealthReviewMTD = SumMatchingTypes(mtdData, "Health Review"),
                HealthReviewYTD = SumMatchingTypes(ytdData, "Health Review"),

                NewJoineeLastWeek = SumMatchingTypes(lastWeekData, "New Joinee"),
                NewJoineeMTD = SumMatchingTypes(mtdData, "New Joinee"),
                NewJoineeYTD = SumMatchingTypes(ytdData, "New Joinee"),

                WorkplaceInjuryLastWeek = SumMatchingTypes(lastWeekData, "Workplace Injury"),
                WorkplaceInjuryMTD = SumMatchingTypes(mtdData, "Workplace Injury"),
                WorkplaceInjuryYTD = SumMatchingTypes(ytdData, "Workplace Injury")
            };
        }

        /// <summary>
        /// Sums every entry whose key contains the substring, ignoring case. For example, "Health
        /// Illness - Minor"=3, "health illness"=2 and "Health Review"=4 give 5 for "Health
        /// Illness". A key containing two of the category names counts toward both.
        /// </summary>
        private static int SumMatchingTypes(Dictionary<string, int> data, string typeNameSubstring)
        {
            return data
                .Where(kvp => kvp.Key.IndexOf(typeNameSubstring, StringComparison.OrdinalIgnoreCase) >= 0)
                .Sum(kvp => kvp.Value);
        }

        /// <summary>
        /// Reads twelve counters per site, covering first aid, reportable and fire-or-other
        /// incidents, each for last week, month-to-date, year-to-date and pending.
        /// </summary>
        private IncidentsData CalculateIncidentsData(IncidentsMetrics metrics, int siteId)
        {
            // Returns 0 for a site that is absent from a map, the same fallback the TryGetValue
            // calls elsewhere rely on.
            int GetVal(Dictionary<int, int> map) =>
                map.TryGetValue(siteId, out var v) ? v : 0;

            var firstAidLastWeek = GetVal(metrics.SiteFirstAidCaseLastWeek);
            var firstAidMtd = GetVal(metrics.SiteFirstAidCaseMtd);
            var firstAidYtd = GetVal(metrics.SiteFirstAidCaseYtd);
            var firstAidPending = GetVal(metrics.SiteFirstAidCasePending);

            var reportableLastWeek = GetVal(metrics.SiteReportableAccidentLastWeek);
            var reportableMtd = GetVal(metrics.SiteReportableAccidentMtd);
            var reportableYtd = GetVal(metrics.SiteReportableAccidentYtd);
            var reportablePending = GetVal(metrics.SiteReportableAccidentPending);

            var fireOthersLastWeek = GetVal(metrics.SiteFireOthersLastWeek);
            var fireOthersMtd = GetVal(metrics.SiteFireOthersMtd);
            var fireOthersYtd = GetVal(metrics.SiteFireOthersYtd);
            var fireOthersPending = GetVal(metrics.SiteFireOthersPending);

            return new IncidentsData
            {
                FirstAidLastWeek = firstAidLastWeek,
                FirstAidMTD = firstAidMtd,
                FirstAidYTD = firstAidYtd,
                FirstAidPending = firstAidPending,

                ReportableLastWeek = reportableLastWeek,
                ReportableMTD = reportableMtd,
                ReportableYTD = reportableYtd,
                ReportablePending = reportablePending,

                FireOthersLastWeek = fireOthersLastWeek,
                FireOthersMTD = fireOthersMtd,
                FireOthersYTD = fireOthersYtd,
                FireOthersPending = fireOthersPending
            };
        }

        /// <summary>
        /// Reads the same map shape as the action tracker, but from the incident recommendation
        /// metrics. Only a closed percentage is computed, guarded against a zero total; for
        /// example, 4 total and 1 closed give 25.0.
        /// </summary>
        private IncidentRecommendationsData CalculateIncidentRecommendationsData(ActionTrackerMetrics metrics, int siteId)
        {
            metrics.SiteTotalActions.TryGetValue(siteId, out var totalActions);
            metrics.SiteClosedActions.TryGetValue(siteId, out var closedActions);
            metrics.SiteOpenActions.TryGetValue(siteId, out var openActions);
            metrics.SiteOverdue30Actions.TryGetValue(siteId, out var overdue30);
            metrics.SiteOverdue30PlusActions.TryGetValue(siteId, out var overdue30Plus);

            return new IncidentRecommendationsData
            {
                TotalAction = totalActions,
                ActionsClosed = closedActions,
                ActionsClosedPercentage = totalActions > 0 ? (double)closedActions / totalActions * 100 : 0,
                ActionsOpen = openActions,
                ActionsOverdueLess30 = overdue30,
                ActionsOverdueMore30 = overdue30Plus
            };
        }

        /// <summary>
        /// Scheduled, completed and overdue inspection counts for the site, zero when absent.
        /// </summary>
        private ScheduledInspectionsData CalculateInspectionsData(InspectionsMetrics metrics, int siteId)
        {
            metrics.SiteScheduledInspections.TryGetValue(siteId, out var scheduled);
            metrics.SiteCompletedInspections.TryGetValue(siteId, out var completed);
            metrics.SiteOverdueInspections.TryGetValue(siteId, out var overdue);

            return new ScheduledInspectionsData
            {
                InspectionsScheduled = scheduled,
                InspectionsCompleted = completed,
                InspectionsOverdue = overdue
            };
        }

        /// <summary>
        /// Returns the site's stored list itself, not a copy, or a new empty list when the map is
        /// null or lacks the site.
        /// </summary>
        private List<PlantHSEKPIData> CalculateHSEKPIData(HSEKPIMetrics metrics, int siteId)
        {
            return metrics.SiteKPIs != null && metrics.SiteKPIs.TryGetValue(siteId, out var kpis)
                ? kpis
                : new List<PlantHSEKPIData>();
        }

        #endregion Metric Calculation Methods

        #region Data Aggregation Methods

        /// <summary>
        /// A site whose section is null adds 0. Annual targets are summed too, so a multi-site
        /// target is the sum of the site targets.
        /// </summary>
        private SafetyAlertData AggregateSafetyAlertData(List<WeeklyReportSiteData> sitesData)
        {
            return new SafetyAlertData
            {
                LastWeekNumbers = sitesData.Sum(s => s.SafetyAlerts?.LastWeekNumbers ?? 0),
                MTDNumbers = sitesData.Sum(s => s.SafetyAlerts?.MTDNumbers ?? 0),
                YTDNumbers = sitesData.Sum(s => s.SafetyAlerts?.YTDNumbers ?? 0),
                AnnualTargetNumbers = sitesData.Sum(s => s.SafetyAlerts?.AnnualTargetNumbers ?? 0)
            };
        }

        /// <summary>
        /// Percentages are recomputed from the summed counts, not averaged across sites. For
        /// example, site A with 10 total and 5 closed (50%) plus site B with 30 total and 27 closed
        /// (90%) gives 32 of 40, which is 80%, not 70%.
        /// </summary>
        private ActionTrackerData AggregateActionTrackerData(List<WeeklyReportSiteData> sitesData)
        {
            var totalActions = sitesData.Sum(s => s.ActionTrackerData?.TotalAction ?? 0);
            var closedActions = sitesData.Sum(s => s.ActionTrackerData?.ActionsClosed ?? 0);

            return new ActionTrackerData
            {
                TotalAction = totalActions,
                ActionsClosed = closedActions,
                ActionsClosedPercentage = totalActions > 0 ? (double)closedActions / totalActions * 100 : 0,
                ActionsOpen = sitesData.Sum(s => s.ActionTrackerData?.ActionsOpen ?? 0),
                ActionsOpenPercentage = totalActions > 0 ? (double)sitesData.Sum(s => s.ActionTrackerData?.ActionsOpen ?? 0) / totalActions * 100 : 0,
                ActionsOverdueLess30 = sitesData.Sum(s => s.ActionTrackerData?.ActionsOverdueLess30 ?? 0),
                ActionsOverdueMore30 = sitesData.Sum(s => s.ActionTrackerData?.ActionsOverdueMore30 ?? 0)
            };
        }

        /// <summary>
        /// Sums the raw totals first, then derives the average from them, so larger sites weigh
        /// more in the result.
        /// </summary>
        private TrainingData AggregateTrainingData(List<WeeklyReportSiteData> sitesData)
        {
            TrainingData result = SumTrainingTotals(sitesData);

            // For example, site A with 100 yearly hours and 20 people plus site B with 60 hours
            // and 10 people gives 160 / 30 ≈ 5.3, whereas averaging 5.0 and 6.0 would give 5.5.
            result.IndividualAverageManhoursAchieved = CalculateWeightedAverage(
                result.YearlyOnRoleHours,
                result.ActualPeople);

            return result;
        }

        /// <summary>
        /// Sites with null training data are skipped. The average field is left at its default for
        /// the caller to fill in.
        /// </summary>
        private static TrainingData SumTrainingTotals(List<WeeklyReportSiteData> sitesData)
        {
            TrainingData train = new TrainingData
            {
                TargetOnRolePeople = 50
            };

            // Six fields are summed across the remaining sites; the target stays at its fixed
            // value.
            foreach (var t in sitesData.Select(site => site.TrainingData).Where(t => t != null))
            {
                train.OnRoleTrained += t.OnRoleTrained;
                train.OffRoleTrained += t.OffRoleTrained;
                train.OnRoleHours += t.OnRoleHours;
                train.OffRoleHours += t.OffRoleHours;
                train.ActualPeople += t.ActualPeople;
                train.YearlyOnRoleHours += t.YearlyOnRoleHours;
            }

            return train;
        }

        /// <summary>
        /// Returns 0 when there are no people, to avoid dividing by zero.
        /// </summary>
        private static double CalculateWeightedAverage(double totalHours, int totalPeople)
        {
            if (totalPeople <= 0)
                return 0;

            return totalHours / totalPeople;
        }

        /// <summary>
        /// Returns a people-weighted average of the per-site averages and sums the 8-hour
        /// completions; the target stays at 8.
        /// </summary>
        private IndividualTrainingComplianceData AggregateIndividualTrainingData(List<WeeklyReportSiteData> sitesData)
        {
            var onRolePeopleCount = sitesData.Sum(s => s.IndividualTrainingCompliance?.OnRolePeopleCount ?? 0);
            // Total hours are rebuilt per site as head count × average. For example, 20 people at
            // 5.0 plus 10 people at 6.0 give 160 hours over 30 people, about 5.3.
            var totalHours = sitesData.Sum(s => (s.IndividualTrainingCompliance?.OnRolePeopleCount ?? 0) * (s.IndividualTrainingCompliance?.AverageTrainingHours ?? 0));

            return new IndividualTrainingComplianceData
            {
                OnRolePeopleCount = onRolePeopleCount,
                PeopleCompleted8Hrs = sitesData.Sum(s => s.IndividualTrainingCompliance?.PeopleCompleted8Hrs ?? 0),
                AverageTrainingHours = onRolePeopleCount > 0 ? totalHours / onRolePeopleCount : 0,
                TargetHours = 8
            };
        }

        /// <summary>
        /// Sums the three permit counts across sites, with a null section counting as 0.
        /// </summary>
        private WorkPermitsData AggregateWorkPermitsData(List<WeeklyReportSiteData> sitesData)
        {
            return new WorkPermitsData
            {
                WorkPermitsRaised = sitesData.Sum(s => s.WorkPermits?.WorkPermitsRaised ?? 0),
                WorkPermitsMTD = sitesData.Sum(s => s.WorkPermits?.WorkPermitsMTD ?? 0),
                WorkPermitsYTD = sitesData.Sum(s => s.WorkPermits?.WorkPermitsYTD ?? 0)
            };
        }

        /// <summary>
        /// Sums all twelve walk-in counters field by field; a site with null walk-in data adds
        /// nothing.
        /// </summary>
        private OHCWalkinsData AggregateOHCWalkinsData(List<WeeklyReportSiteData> sitesData)
        {
            return new OHCWalkinsData
            {
                HealthIllnessLastWeek = sitesData.Sum(s => s.OHCWalkins?.HealthIllnessLastWeek ?? 0),
                HealthIllnessMTD = sitesData.Sum(s => s.OHCWalkins?.HealthIllnessMTD ?? 0),
                HealthIllnessYTD = sitesData.Sum(s => s.OHCWalkins?.HealthIllnessYTD ?? 0),
                HealthReviewLastWeek = sitesData.Sum(s => s.OHCWalkins?.HealthReviewLastWeek ?? 0),
                HealthReviewMTD = sitesData.Sum(s => s.OHCWalkins?.HealthReviewMTD ?? 0),
                HealthReviewYTD = sitesData.Sum(s => s.OHCWalkins?.HealthReviewYTD ?? 0),
                NewJoineeLastWeek = sitesData.Sum(s => s.OHCWalkins?.NewJoineeLastWeek ?? 0),
                NewJoineeMTD = sitesData.Sum(s => s.OHCWalkins?.NewJoineeMTD ?? 0),
                NewJoineeYTD = sitesData.Sum(s => s.OHCWalkins?.NewJoineeYTD ?? 0),
                WorkplaceInjuryLastWeek = sitesData.Sum(s => s.OHCWalkins?.WorkplaceInjuryLastWeek ?? 0),
                WorkplaceInjuryMTD = sitesData.Sum(s => s.OHCWalkins?.WorkplaceInjuryMTD ?? 0),
                WorkplaceInjuryYTD = sitesData.Sum(s => s.OHCWalkins?.WorkplaceInjuryYTD ?? 0)
            };
        }

        /// <summary>
        /// Sums all twelve incident counters field by field, with a null section counting as 0,
        /// pending counts included.
        /// </summary>
        private IncidentsData AggregateIncidentsData(List<WeeklyReportSiteData> sitesData)
        {
            return new IncidentsData
            {
                FirstAidLastWeek = sitesData.Sum(s => s.Incidents?.FirstAidLastWeek ?? 0),
                FirstAidMTD = sitesData.Sum(s => s.Incidents?.FirstAidMTD ?? 0),
                FirstAidYTD = sitesData.Sum(s => s.Incidents?.FirstAidYTD ?? 0),
                FirstAidPending = sitesData.Sum(s => s.Incidents?.FirstAidPending ?? 0),
                ReportableLastWeek = sitesData.Sum(s => s.Incidents?.ReportableLastWeek ?? 0),
                ReportableMTD = sitesData.Sum(s => s.Incidents?.ReportableMTD ?? 0),
                ReportableYTD = sitesData.Sum(s => s.Incidents?.ReportableYTD ?? 0),
                ReportablePending = sitesData.Sum(s => s.Incidents?.ReportablePending ?? 0),
                FireOthersLastWeek = sitesData.Sum(s => s.Incidents?.FireOthersLastWeek ?? 0),
                FireOthersMTD = sitesData.Sum(s => s.Incidents?.FireOthersMTD ?? 0),
                FireOthersYTD = sitesData.Sum(s => s.Incidents?.FireOthersYTD ?? 0),
                FireOthersPending = sitesData.Sum(s => s.Incidents?.FireOthersPending ?? 0)
            };
        }

        /// <summary>
        /// Like the action tracker aggregation, the closed percentage comes from the summed totals,
        /// guarded against zero; no open percentage is produced here.
        /// </summary>
        private IncidentRecommendationsData AggregateIncidentRecommendationsData(List<WeeklyReportSiteData> sitesData)
        {
            var totalActions = sitesData.Sum(s => s.IncidentRecommendations?.TotalAction ?? 0);
            var closedActions = sitesData.Sum(s => s.IncidentRecommendations?.ActionsClosed ?? 0);

            return new IncidentRecommendationsData
            {
                TotalAction = totalActions,
                ActionsClosed = closedActions,
                ActionsClosedPercentage = totalActions > 0 ? (double)closedActions / totalActions * 100 : 0,
                ActionsOpen = sitesData.Sum(s => s.IncidentRecommendations?.ActionsOpen ?? 0),
                ActionsOverdueLess30 = sitesData.Sum(s => s.IncidentRecommendations?.ActionsOverdueLess30 ?? 0),
                ActionsOverdueMore30 = sitesData.Sum(s => s.IncidentRecommendations?.ActionsOverdueMore30 ?? 0)
            };
        }

        /// <summary>
        /// Sums the scheduled, completed and overdue counts across sites, with nulls counting as 0.
        /// </summary>
        private ScheduledInspectionsData AggregateInspectionsData(List<WeeklyReportSiteData> sitesData)
        {
            return new ScheduledInspectionsData
            {
                InspectionsScheduled = sitesData.Sum(s => s.ScheduledInspections?.InspectionsScheduled ?? 0),
                InspectionsCompleted = sitesData.Sum(s => s.ScheduledInspections?.InspectionsCompleted ?? 0),
                InspectionsOverdue = sitesData.Sum(s => s.ScheduledInspections?.InspectionsOverdue ?? 0)
            };
        }

        /// <summary>
        /// Concatenates the KPI lists in site order. Serial numbers keep their per-site values, so
        /// with several sites the numbering restarts at each site's first row.
        /// </summary>
        private List<PlantHSEKPIData> AggregateHSEKPIData(List<WeeklyReportSiteData> sitesData)
        {
            return sitesData.SelectMany(s => s.PlantHSEKPIs ?? new List<PlantHSEKPIData>())
                           .ToList();
        }
        #endregion Data Aggregation Methods

        #region Helper Methods

        /// <summary>
        /// Returns the ids of the organisations to process; WeeklySummaryEmail treats a null or
        /// empty result as nothing to do.
        /// </summary>
        private async Task<List<int>> GetOrgIdsWithWeeklyReportsEnabled(MySqlConnection conn)
        {
            var orgRepo = new OrganisationRepo(conn);
            return await orgRepo.GetOrgIdsWithSummaryEmailsEnabled();
        }

        /// <summary>
        /// Picks the summary email entry whose SummaryEmailId equals 1 and copies its four fields
        /// into a new SummaryEmailConfig, or returns null. The out parameter is assigned on every
        /// path: it stays an empty list unless the settings hold testing recipients.
        /// </summary>
        private SummaryEmailConfig GetWeeklyEmailConfig(OrganisationSettings orgSettings,
            out List<TestRecipentsConfig> testingRecipents)
        {
            // Assigned first, so even the early null returns leave the caller with a non-null
            // list.
            testingRecipents = new List<TestRecipentsConfig>();

            if (orgSettings?.AdditionalSettings?.SummaryEmail == null)
                return null;

            // Testing recipients are read only when a summary email section exists, because the
            // check above returns first. The settings' own list is handed back as is, not copied.
            if (orgSettings.AdditionalSettings.TestingRecipents != null &&
                orgSettings.AdditionalSettings.TestingRecipents.Any())
            {
                testingRecipents = orgSettings.AdditionalSettings.TestingRecipents;
            }

            // Only the first entry with that id is used; other entries in the section are ignored.
            var config = orgSettings.AdditionalSettings.SummaryEmail
                .FirstOrDefault(x => x.SummaryEmailId == 1);

            if (config == null)
                return null;

            return new SummaryEmailConfig
            {
                RolesToSend = config.RolesToSend,
                ExternalUserEmails = config.ExternalUserEmails,
                EmailTemplateHtmlPath = config.EmailTemplateHtmlPath,
                IncidentRecommendationCategoryIds = config.IncidentRecommendationCategoryIds
            };
        }

        /// <summary>
        /// Fetches users of the organisation whose roles are among the configured role ids,
        /// together with the sites each one can access.
        /// </summary>
        private async Task<List<UserSiteAccess>> GetUsersWithSiteAccess(MySqlConnection conn,
            int orgId,
            List<int> roleIds)
        {
            var usersRepo = new UsersRepo(conn);
            return await usersRepo.GetUsersWithSiteAccessByRoles(orgId, roleIds);
        }

        /// <summary>
        /// Reads the template file, replaces each bracketed token with a formatted figure, and then
        /// rebuilds the KPI table. Counts are inserted as integers, while hours and averages use
        /// one decimal (F1). Replace is ordinal and case-sensitive, so template tokens must match
        /// these spellings exactly, brackets included.
        /// </summary>
        private string PopulateWeeklyReportTemplate(UserWeeklyReportData userReportData,
            string relativeTemplate)
        {
            LogInfo("$Inside PopulateWeeklyReportTemplate");
            // The variable holds the template's contents returned by GetWeeklyReportEmailTemplate,
            // not a path, and the next line logs that whole text.
            string emailTemplatePath = GetWeeklyReportEmailTemplate(relativeTemplate);
            LogInfo("Weekly email template - " + emailTemplatePath);

            var data = userReportData.AggregatedData;
            // Each Replace substitutes every occurrence of its token, except the first
            // [PERCENTAGE], which alone takes the closed percentage. Tokens missing from the
            // template are left alone.
            string emailTemplate = ReplaceFirst(emailTemplatePath, "[PERCENTAGE]", $"{data.ActionTracker?.ActionsClosedPercentage:F1}%")
                .Replace("[PLANT_NAME]", data.PlantName)
                .Replace("[REPORT_DATE]", data.ReportDate.ToString("MMM dd, yyyy"))
                .Replace("[LAST_WEEK_NUMBERS]", data.SafetyAlert?.LastWeekNumbers.ToString() ?? "0")
                .Replace("[MTD_NUMBERS]", data.SafetyAlert?.MTDNumbers.ToString() ?? "0")
                .Replace("[YTD_NUMBERS]", data.SafetyAlert?.YTDNumbers.ToString() ?? "0")
                .Replace("[ANNUAL_TARGET_NUMBERS]", data.SafetyAlert?.AnnualTargetNumbers.ToString() ?? "0")
                .Replace("[TOTAL_ACTION]", data.ActionTracker?.TotalAction.ToString() ?? "0")
                .Replace("[ACTIONS_CLOSED]", data.ActionTracker?.ActionsClosed.ToString() ?? "0")
                .Replace("[ACTIONS_OPEN]", data.ActionTracker?.ActionsOpen.ToString() ?? "0")
                .Replace("[ACTIONS_OVERDUE_30]", data.ActionTracker?.ActionsOverdueLess30.ToString() ?? "0")
                .Replace("[ACTIONS_OVERDUE_30_PLUS]", data.ActionTracker?.ActionsOverdueMore30.ToString() ?? "0")
                .Replace("[PERCENTAGE]", $"{data.ActionTracker?.ActionsOpenPercentage:F1}%" ?? "0%")
                .Replace("[ON_ROLE_TRAINED]", data.Training?.OnRoleTrained.ToString() ?? "0")
                .Replace("[OFF_ROLE_TRAINED]", data.Training?.OffRoleTrained.ToString() ?? "0")
                .Replace("[ON_ROLE_HOURS]", data.Training?.OnRoleHours.ToString("F1") ?? "0")
                .Replace("[OFF_ROLE_HOURS]", data.Training?.OffRoleHours.ToString("F1") ?? "0")
                .Replace("[ACTUAL_PEOPLE]", data.Training?.ActualPeople.ToString() ?? "0")
                .Replace("[AVERAGE_MANHOUR]", data.Training?.IndividualAverageManhoursAchieved.ToString("F1") ?? "0")

                .Replace("[ON_ROLE_PEOPLE_COUNT]", data.IndividualTrainingCompliance?.OnRolePeopleCount.ToString() ?? "0")
                .Replace("[PEOPLE_COMPLETED_8HRS]", data.IndividualTrainingCompliance?.PeopleCompleted8Hrs.ToString() ?? "0")
                .Replace("[AVERAGE_TRAINING_HOURS]", data.IndividualTrainingCompliance?.AverageTrainingHours.ToString("F1") ?? "0")

                .Replace("[WORK_PERMITS_RAISED]", data.WorkPermits?.WorkPermitsRaised.ToString() ?? "0")
                .Replace("[WORK_PERMITS_MTD]", data.WorkPermits?.WorkPermitsMTD.ToString() ?? "0")
                .Replace("[WORK_PERMITS_YTD]", data.WorkPermits?.WorkPermitsYTD.ToString() ?? "0")

                .Replace("[HEALTH_ILLNESS_LAST_WEEK]", data.OHCWalkins?.HealthIllnessLastWeek.ToString() ?? "0")
                .Replace("[HEALTH_ILLNESS_MTD]", data.OHCWalkins?.HealthIllnessMTD.ToString() ?? "0")
                .Replace("[HEALTH_ILLNESS_YTD]", data.OHCWalkins?.HealthIllnessYTD.ToString() ?? "0")
                .Replace("[HEALTH_REVIEW_LAST_WEEK]", data.OHCWalkins?.HealthReviewLastWeek.ToString() ?? "0")
                .Replace("[HEALTH_REVIEW_MTD]", data.OHCWalkins?.HealthReviewMTD.ToString() ?? "0")
                .Replace("[HEALTH_REVIEW_YTD]", data.OHCWalkins?.HealthReviewYTD.ToString() ?? "0")
                .Replace("[NEW_JOINEE_LAST_WEEK]", data.OHCWalkins?.NewJoineeLastWeek.ToString() ?? "0")
                .Replace("[NEW_JOINEE_MTD]", data.OHCWalkins?.NewJoineeMTD.ToString() ?? "0")
                .Replace("[NEW_JOINEE_YTD]", data.OHCWalkins?.NewJoineeYTD.ToString() ?? "0")
                .Replace("[WORKPLACE_INJURY_LAST_WEEK]", data.OHCWalkins?.WorkplaceInjuryLastWeek.ToString() ?? "0")
                .Replace("[WORKPLACE_INJURY_MTD]", data.OHCWalkins?.WorkplaceInjuryMTD.ToString() ?? "0")
                .Replace("[WORKPLACE_INJURY_YTD]", data.OHCWalkins?.WorkplaceInjuryYTD.ToString() ?? "0")

                .Replace("[FIRST_AID_LAST_WEEK]", data.Incidents?.FirstAidLastWeek.ToString() ?? "0")
                .Replace("[FIRST_AID_MTD]", data.Incidents?.FirstAidMTD.ToString() ?? "0")
                .Replace("[FIRST_AID_YTD]", data.Incidents?.FirstAidYTD.ToString() ?? "0")
                .Replace("[FIRST_AID_PENDING]", data.Incidents?.FirstAidPending.ToString() ?? "0")
                .Replace("[REPORTABLE_LAST_WEEK]", data.Incidents?.ReportableLastWeek.ToString() ?? "0")
                .Replace("[REPORTABLE_MTD]", data.Incidents?.ReportableMTD.ToString() ?? "0")
                .Replace("[REPORTABLE_YTD]", data.Incidents?.ReportableYTD.ToString() ?? "0")
                .Replace("[REPORTABLE_PENDING]", data.Incidents?.ReportablePending.ToString() ?? "0")
                .Replace("[FIRE_OTHERS_LAST_WEEK]", data.Incidents?.FireOthersLastWeek.ToString() ?? "0")
                .Replace("[FIRE_OTHERS_MTD]", data.Incidents?.FireOthersMTD.ToString() ?? "0")
                .Replace("[FIRE_OTHERS_YTD]", data.Incidents?.FireOthersYTD.ToString() ?? "0")
                .Replace("[FIRE_OTHERS_PENDING]", data.Incidents?.FireOthersPending.ToString() ?? "0")

                .Replace("[INCIDENT_TOTAL_ACTION]", data.IncidentRecommendations?.TotalAction.ToString() ?? "0")
                .Replace("[INCIDENT_ACTIONS_CLOSED]", data.IncidentRecommendations?.ActionsClosed.ToString() ?? "0")
                .Replace("[INCIDENT_ACTIONS_OPEN]", data.IncidentRecommendations?.ActionsOpen.ToString() ?? "0")
                .Replace("[INCIDENT_OVERDUE_30]", data.IncidentRecommendations?.ActionsOverdueLess30.ToString() ?? "0")
                .Replace("[INCIDENT_OVERDUE_30_PLUS]", data.IncidentRecommendations?.ActionsOverdueMore30.ToString() ?? "0")
                .Replace("[INCIDENT_CLOSED_PERCENTAGE]", $"{data.IncidentRecommendations?.ActionsClosedPercentage:F1}%" ?? "0%")

                .Replace("[INSPECTIONS_SCHEDULED]", data.ScheduledInspections?.InspectionsScheduled.ToString() ?? "0")
                .Replace("[INSPECTIONS_COMPLETED]", data.ScheduledInspections?.InspectionsCompleted.ToString() ?? "0")
                .Replace("[INSPECTIONS_OVERDUE]", data.ScheduledInspections?.InspectionsOverdue.ToString() ?? "0");

            // The KPI table is replaced after the token pass, so any token inside the replaced
            // table region is discarded along with it.
            emailTemplate = ReplaceKPIDataDynamically(emailTemplate,
                data.PlantHSEKPIs);

            LogInfo("Outside ReplaceKPIDataDynamically");
            return emailTemplate;
        }

        /// <summary>
        /// Replaces only the first ordinal match and returns the text unchanged when the token is
        /// absent. For example, "x [P] y [P]" with "5%" becomes "x 5% y [P]".
        /// </summary>
        private static string ReplaceFirst(string text, string token, string value)
        {
            int index = text.IndexOf(token, StringComparison.Ordinal);
            if (index < 0)
                return text;

            // Splicing around the match leaves every later occurrence for the following Replace
            // calls to handle.
            return text.Substring(0, index) + value + text.Substring(index + token.Length);
        }

        /// <summary>
        /// Chooses between real KPI rows and a single placeholder row, then hands either one to the
        /// same table splicer.
        /// </summary>
        private string ReplaceKPIDataDynamically(string template, List<PlantHSEKPIData> kpis)
        {
            LogInfo("$Inside ReplaceKPIDataDynamically");

            // A null or empty KPI list still rebuilds the table, with a one-row "no data" body, so
            // the template's own sample rows never appear in the sent email.
            if (kpis == null || !kpis.Any())
            {
                return GenerateEmptyKPITable(template);
            }

            // Generate dynamic KPI rows (just the <tr> elements)
            string kpiTableRows = GenerateKPITableRows(kpis);
            LogInfo("Outside GenerateKPITableRows");

            LogInfo("Template passed to replaceKPITableInTemplate - " + template);
            LogInfo("Value of kpiTableRows - " + kpiTableRows);

            // Find and replace the entire KPI table in the template
            return ReplaceKPITableInTemplate(template, kpiTableRows);
        }

        /// <summary>
        /// Emits one ten-cell row per KPI in list order: serial, name, the six ratings, actual and
        /// rating. A null name, actual or rating becomes an empty cell.
        /// </summary>
        private string GenerateKPITableRows(List<PlantHSEKPIData> kpis)
        {
            LogInfo("$Inside GenerateKPITableRows");

            var rowsHtml = new StringBuilder();

            // Rows are appended without any header; ReplaceKPITableInTemplate supplies the two
            // header rows.
            for (int i = 0; i < kpis.Count; i++)
            {
                var kpi = kpis[i];

                // Generate each KPI row (using existing <td> formats)
                rowsHtml.AppendLine($@"
            <tr>
                <td style=""padding: 8px; border: 1px solid #ccc; text-align: center;"">{kpi.SerialNumber}</td>
                <td style=""padding: 8px; border: 1px solid #ccc; text-align: left;"">{kpi.KPIName ?? ""}</td>
                <td style=""padding: 8px; border: 1px solid #ccc; text-align: center;"">{kpi.Rating_0}</td>
                <td style=""padding: 8px; border: 1px solid #ccc; text-align: center;"">{kpi.Rating_1}</td>
                <td style=""padding: 8px; border: 1px solid #ccc; text-align: center;"">{kpi.Rating_2}</td>
                <td style=""padding: 8px; border: 1px solid #ccc; text-align: center;"">{kpi.Rating_3}</td>
                <td style=""padding: 8px; border: 1px solid #ccc; text-align: center;"">{kpi.Rating_4}</td>
                <td style=""padding: 8px; border: 1px solid #ccc; text-align: center;"">{kpi.Rating_5}</td>
                <td style=""padding: 8px; border: 1px solid #ccc; text-align: center;"">{kpi.Actual ?? ""}</td>
                <td style=""padding: 8px; border: 1px solid #ccc; text-align: center;"">{kpi.Rating ?? ""}</td>
            </tr>");
            }

            return rowsHtml.ToString();
        }

        /// <summary>
        /// Finds the marker comment, then the first "&lt;table" after it, then the first
        /// "&lt;/table&gt;" after that, and replaces that span with a rebuilt table. The marker and
        /// everything before the table are kept. If any of the three pieces is missing, the
        /// template is returned unchanged and nothing is logged.
        /// </summary>
        private string ReplaceKPITableInTemplate(string template, string kpiTableRows)
        {
            // Find the KPI table in the template
            string tableStartMarker = "<!-- KPI Table - This entire table will be dynamically replaced -->";
            string tableEndMarker = "</table>";

            // The marker is matched ignoring case but otherwise must appear exactly as written,
            // spaces and hyphens included.
            int tableStart = template.IndexOf(tableStartMarker, StringComparison.OrdinalIgnoreCase);
            if (tableStart == -1)
            {
                return template;
            }

            // Find the end of the table
            int tableStartPos = template.IndexOf("<table", tableStart, StringComparison.OrdinalIgnoreCase);
            // The search starts at the marker, so a table placed before the marker is never
            // touched.
            if (tableStartPos == -1)
            {
                return template;
            }

            // The end is the first closing tag after the opening tag, so a table nested inside
            // this one would end the replaced span at the inner table's closing tag.
            int tableEnd = template.IndexOf(tableEndMarker, tableStartPos, StringComparison.OrdinalIgnoreCase);
            if (tableEnd == -1)
            {
                return template;
            }

            // Moves past the closing tag so the old tag is removed with the table. For example, a
            // tag starting at index 500 gives tableEnd 508, and Substring(508) begins right after
            // it.
            tableEnd += tableEndMarker.Length;

            // Generate the complete KPI table with dynamic rows
            string dynamicKPITable = $@"
        <table style=""width: 100%; border-collapse: collapse"">
            <tr>
                <td rowspan=""2"" style=""padding: 8px; border: 1px solid #ccc; font-weight: bold; text-align: center; vertical-align: middle; width: 10%;"">S.No</td>
                <td rowspan=""2"" style=""padding: 8px; border: 1px solid #ccc; font-weight: bold; text-align: center; vertical-align: middle; width: 40%;"">Category</td>
                <td colspan=""6"" style=""padding: 8px; border: 1px solid #ccc; font-weight: bold; text-align: center; width: 30%;"">Measure</td>
                <td rowspan=""2"" style=""padding: 8px; border: 1px solid #ccc; font-weight: bold; text-align: center; vertical-align: middle; width: 10%;"">Actual</td>
                <td rowspan=""2"" style=""padding: 8px; border: 1px solid #ccc; font-weight: bold; text-align: center; vertical-align: middle; width: 10%;"">Rating</td>
            </tr>
            <tr>
                <td style=""padding: 8px; border: 1px solid #ccc; font-weight: bold; text-align: center; width: 5%;"">0</td>
                <td style=""padding: 8px; border: 1px solid #ccc; font-weight: bold; text-align: center; width: 5%;"">1</td>
                <td style=""padding: 8px; border: 1px solid #ccc; font-weight: bold; text-align: center; width: 5%;"">2</td>
                <td style=""padding: 8px; border: 1px solid #ccc; font-weight: bold; text-align: center; width: 5%;"">3</td>
                <td style=""padding: 8px; border: 1px solid #ccc; font-weight: bold; text-align: center; width: 5%;"">4</td>
                <td style=""padding: 8px; border: 1px solid #ccc; font-weight: bold; text-align: center; width: 5%;"">5</td>
            </tr>
            {kpiTableRows}
        </table>";

            // Replace the entire table section
            return template.Substring(0, tableStartPos) +
                   dynamicKPITable +
                   template.Substring(tableEnd);
        }

        /// <summary>
        /// A single cell spanning all ten columns of the rebuilt header tells readers that no KPI
        /// data exists for the period.
        /// </summary>
        private string GenerateEmptyKPITable(string template)
        {
            string emptyRows = $@"
        <tr>
            <td colspan=""10"" style=""padding: 8px; border: 1px solid #ccc; text-align: center; color: #999;"">
                No KPI data available for this period
            </td>
        </tr>";

            return ReplaceKPITableInTemplate(template, emptyRows);
        }

        /// <summary>
        /// Removes duplicate notifications and publishes the remainder as one event; a null or
        /// empty list only logs a message.
        /// </summary>
        private async Task SendWeeklyReportNotifications( List<WeeklyReportNotification> notifications)
        {
            if (notifications == null || !notifications.Any())
            {
                LogInfo("No weekly report notifications to send.");
                return;
            }

            // Notifications are grouped by the pair of recipient list and organisation id, and
            // only the first of each group is kept.
            var uniqueNotifications = notifications
                .GroupBy(n => new { n.UserEmail, n.OrganisationId })
                .Select(g => g.First())
                .ToList();

            if (uniqueNotifications.Any())
            {
                // The event type comes from the Events enum value, and the notifications travel as
                // a single JSON string under the "WeeklyReportNotifications" key.
                var notificationObject = new Event(Models.Events.WEEKLY_SUMMARY_EMAIL_NOTIFICATION.ToString());
                notificationObject.Add("WeeklyReportNotifications",
                    JsonConvert.SerializeObject(uniqueNotifications));

                LogInfo($"Pushing {uniqueNotifications.Count} Weekly Report Notifications to NSQ");
                LogInfo("NotificationObject: {@Object}", notificationObject);

                // The topic name is read from the NOTIFICATIONS_TOPIC_NAME app setting on each
                // call.
                NsqHelper.AddToNSQ(notificationObject,
                    System.Configuration.ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"],
                    true);
            }
        }

        /// <summary>
        /// Builds every window from today's UTC date: the Sunday-to-Saturday week containing today,
        /// the week before it, today's calendar month, and an April-to-March year that contains the
        /// start of last week. Every end value is the last tick before the next window starts, so
        /// each range is inclusive.
        /// </summary>
        private WeeklyReportPeriods GetWeeklyReportPeriods()
        {
            // Taking .Date drops the time, so all windows start at midnight UTC no matter when the
            // run happens.
            DateTime today = DateTime.UtcNow.Date;
            // DayOfWeek counts Sunday as 0 through Saturday as 6. For example, a Wednesday (3)
            // steps back 3 days, and on a Sunday the week starts today.
            DateTime weekStart = today.AddDays(-(int)today.DayOfWeek); // Sunday of current week
            DateTime weekEnd = weekStart.AddDays(7).AddTicks(-1);       // Saturday 23:59:59.999

            // The month is today's month, not last week's, so early in a month the month-to-date
            // window already covers the new month.
            DateTime monthStart = new DateTime(today.Year, today.Month, 1, 0, 0, 0, DateTimeKind.Utc);
            DateTime monthEnd = monthStart.AddMonths(1).AddTicks(-1);

            // Last week is the seven days just before weekStart and ends one tick before it, so
            // the two weeks never overlap.
            DateTime lastWeekStart = weekStart.AddDays(-7);
            DateTime lastWeekEnd = weekStart.AddTicks(-1);

            // Months from April onward start the year in the same calendar year, and January to
            // March belong to the year that began the previous April. For example, a last-week
            // start in February of year Y gives Y−1, and one in May of year Y gives Y.
            int fiscalStartYear = (lastWeekStart.Month >= 4)
                ? lastWeekStart.Year
                : lastWeekStart.Year - 1;

            // The year runs from 1 April of the start year to the last tick before 1 April of the
            // next year.
            var yearStart = new DateTime(fiscalStartYear, 4, 1, 0, 0, 0, DateTimeKind.Utc);
            var yearEnd = new DateTime(fiscalStartYear + 1, 4, 1, 0, 0, 0, DateTimeKind.Utc)
                              .AddTicks(-1);

            return new WeeklyReportPeriods
            {
                WeekStart = weekStart,
                WeekEnd = weekEnd,
                MonthStart = monthStart,
                MonthEnd = monthEnd,
                YearStart = yearStart,
                YearEnd = yearEnd,
                LastWeekStart = lastWeekStart,
                LastWeekEnd = lastWeekEnd
            };
        }

        /// <summary>
        /// The path is plain string concatenation, so DIRECTORY_PATH must end with a separator. The
        /// configured template name may include subfolders under Templates. A missing file makes
        /// ReadAllText throw, and that exception ends the run in WeeklySummaryEmail's catch.
        /// </summary>
        private string GetWeeklyReportEmailTemplate(string template)
        {
            return File.ReadAllText(ConfigurationManager.AppSettings["DIRECTORY_PATH"] + "Templates/" + template);
        }

        #endregion Helper Methods

    }
}

/*
 * Builds one HTML summary email per user for each organisation that has report configuration,
 * listing that user's pending items across several modules, and queues it as a notification event.
 * ExecuteSendingWeeklyReportToUsersAsync loads the configuration and resolves module ids by name.
 * It then splits each organisation's configuration by module and calls one report builder per
 * module, each returning a dictionary whose keys are treated as user ids. The union of those keys
 * decides who gets a report. ConstructEmailBody and BuildTableSection render the template, and
 * SendWeeklyReportNotifications serialises each user's notification into an Event pushed to a
 * configured topic.
 */
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.API.Handlers;
using NLog;
using System;
using System.Threading.Tasks;
using System.Linq;
using IncidentReporter.API.Helpers;
using System.Collections.Generic;
using IncidentReporter.RenewalReminder.Models;
using Newtonsoft.Json;
using System.Configuration;
using System.IO;
using MySql.Data.MySqlClient;
using System.Net.Mail;
using System.Net;
using MySql.Data;
namespace IncidentReporter.RenewalReminder.Helpers
{
    /// <summary>
    /// Stateless apart from the two static loggers, so each call to the entry method builds its own
    /// repositories and report builders from the connection string.
    /// </summary>
    public class SendWeeklyReportToUsers : PelrivoHelper
    {
        /// <summary>
        /// The reportType value goes into the log text, the {ReportType} placeholder and the
        /// notification event choice. ReportType.Weekly selects the weekly event and payload key,
        /// and any other value selects the daily ones.
        /// </summary>
        public async Task ExecuteSendingWeeklyReportToUsersAsync(ReportType reportType)
        {
            var connectionString = AppConfig.Get("CONNECTION_STRING");
            // All three repositories share the one connection string read above. They are created
            // outside the try block, so a failure here is not caught by the handler below.
            UsersRepo _usersRepo = new UsersRepo(connectionString);
            TaltetorRepo _taltetorRepo = new TaltetorRepo(connectionString);
            OrganisationRepo _organisationRepo = new OrganisationRepo(connectionString);
            try
            {
                var orgLevelTestRecipents = new Dictionary<int, List<TestRecipentsConfig>>();
                var fetchReportConfigHelper = new FetchOrgReportConfiguration(connectionString);
                // The out dictionary of test recipients is filled by the configuration helper. The
                // returned dictionary is keyed by organisation id, with that organisation's list
                // of configuration rows as its value.
                var orgLevelReportConfigurations = fetchReportConfigHelper.FetchOrgLevelReportConfiguration(out orgLevelTestRecipents);

                // With no configuration at all there is nothing to group, so the run ends before
                // any module lookup or report query.
                if (orgLevelReportConfigurations == null || orgLevelReportConfigurations.Count == 0)
                {
                    LogInfo($"No report configuration found; skipping {reportType.ToString()} report generation.", null, "ExecuteSendingWeeklyReportToUsersAsync");
                    return;
                }

                // Module ids are looked up once per run, before the organisation loop, so every
                // organisation is filtered against the same ids. A module whose id matches no
                // configuration row simply yields an empty filtered list.
                int taskModuleId = _taltetorRepo.GetMimetoModuleIdByModuleName("Tasks");
                int mocModuleId = _taltetorRepo.GetMimetoModuleIdByModuleName("MOC");
                int safetyAlertModuleId = _taltetorRepo.GetMimetoModuleIdByModuleName("Tickets");
                int auditModuleId = _taltetorRepo.GetMimetoModuleIdByModuleName("Audit Management");
                int pssrModuleId = _taltetorRepo.GetMimetoModuleIdByModuleName("PSSR");
                int trainingModuleId = _taltetorRepo.GetMimetoModuleIdByModuleName("Training register");

                foreach (var orgConfig in orgLevelReportConfigurations)
                {
                    var orgId = orgConfig.Key;
                    // The organisation name is fetched before the empty-configuration check, so
                    // even a skipped organisation costs one lookup.
                    var organisationName = _organisationRepo.GetOrganisationName(orgId);
                    var orgConfigs = orgConfig.Value;
                    if (orgConfigs == null || orgConfigs.Count == 0)
                        continue;

                    // Rows whose ModuleId equals taskModuleId are kept here. This list feeds the
                    // task report builder, whose result fills ActionTrackerReports below.
                    var trainingConfigs = orgConfigs
                        .Where(cfg => cfg.ModuleId == taskModuleId)
                        .ToList();
                    var taskReports = new WeeklyReportForTaskModule().ExecuteWeeklyReport(orgId, trainingConfigs);

                    var mocConfigs = orgConfigs
                        .Where(cfg => cfg.ModuleId == mocModuleId)
                        .ToList();
                    // This is the only module builder that is awaited. The others run
                    // synchronously on the same thread of the loop.
                    var mocReports = await new WeeklyReportForMocModule().ExecuteWeeklyReportForMocModuleAsync(orgId, mocConfigs);


                    var trainingReportConfigs = orgConfigs
                        .Where(cfg => cfg.ModuleId == trainingModuleId)
                        .ToList();
                    var trainingReports = new WeeklyReminderForTrainingModule().ExecuteWeeklyReminderForTrainingModule(orgId, trainingReportConfigs);

                    var safetyAlertConfigs = orgConfigs
                        .Where(cfg => cfg.ModuleId == safetyAlertModuleId)
                        .ToList();

                    var auditConfigs = orgConfigs
                        .Where(cfg => cfg.ModuleId == auditModuleId)
                        .ToList();

                    var pssrConfigs = orgConfigs
                        .Where(cfg => cfg.ModuleId == pssrModuleId)
                        .ToList();

                    // These three dictionaries start empty so that the key union and ContainsKey
                    // lookups below still work when a module has no configuration and its builder
                    // is never called.
                    Dictionary<int, List<SafetyAlertWeeklyReminderDTO>> safetyAlertSiteGroup = new Dictionary<int, List<SafetyAlertWeeklyReminderDTO>>();
                    Dictionary<int, List<AuditWeeklyReminderDTO>> auditSiteGroup = new Dictionary<int, List<AuditWeeklyReminderDTO>>();
                    Dictionary<int, List<PssrWeeklyReminderDTO>> pssrSiteGroup = new Dictionary<int, List<PssrWeeklyReminderDTO>>();

                    // The builder is called only when the organisation has configuration for that
                    // module, so organisations without it run no query for it.
                    if (safetyAlertConfigs.Any())
                    {
                        safetyAlertSiteGroup = new WeeklyReportForSafetyAlert(connectionString).ExecuteWeeklyReport(orgId, safetyAlertConfigs);
                        // The count logged is the total across all keys, for example two keys
                        // holding 3 and 4 items log 7. The keys themselves are merged into the
                        // user id list below.
                        _logger.Info($"Fetched {safetyAlertSiteGroup.Values.Sum(x => x.Count)} open safety alerts for OrgId {orgId}.");
                    }

                    if (auditConfigs.Any())
                    {
                        auditSiteGroup = new WeeklyReportForAuditModule(connectionString).ExecuteWeeklyReport(orgId, auditConfigs);
                        _logger.Info($"Fetched {auditSiteGroup.Values.Sum(x => x.Count)} in-progress audits for OrgId {orgId}.");
                    }

                    if (pssrConfigs.Any())
                    {
                        pssrSiteGroup = new WeeklyReportForPssrModule(connectionString).ExecuteWeeklyReport(orgId, pssrConfigs);
                        _logger.Info($"Fetched {pssrSiteGroup.Values.Sum(x => x.Count)} PSSR requests for OrgId {orgId}.");
                    }

                    // Unlike the modules above, these four builders receive the organisation's
                    // whole configuration list unfiltered and are called for every organisation.
                    var inspectionReports = new WeeklyReportForInspectionModule().ExecuteWeeklyReport(orgId, orgConfigs);
                    var imsReports = new WeeklyReportForImsModule().ExecuteWeeklyReport(orgId, orgConfigs);
                    var ipReports = new WeeklyReportForIncidentManagementModule().ExecuteWeeklyReport(orgId, orgConfigs);
                    var healthReports = new DailyReportForHealthModule().ExecuteDailyReport(orgId, orgConfigs);

                    // Distinct gives each user one combined report even when they appear in
                    // several modules. For example, task keys {5, 7} and audit keys {7, 9} give
                    // users 5, 7 and 9.
                    var allUserIds = taskReports.Keys
                        .Concat(safetyAlertSiteGroup.Keys)
                        .Concat(ipReports.Keys)
                        .Concat(mocReports.Keys)
                        .Concat(pssrSiteGroup.Keys)
                        .Concat(inspectionReports.Keys)
                        .Concat(imsReports.Keys)
                        .Concat(auditSiteGroup.Keys)
                        .Concat(trainingReports.Keys)
                        .Concat(healthReports.Keys)
                        .Distinct()
                        .ToList();

                    List<WeeklyReportDataDTO> weeklyReports = new List<WeeklyReportDataDTO>();

                    foreach(var userId in allUserIds)
                    {
                        // Every list property falls back to a new empty list when the user has no
                        // entry for that module. This means the emptiness checks and counts below
                        // always have a list to work on for absent keys.
                        var report = new WeeklyReportDataDTO
                        {
                            UserId = userId,
                            OrganisationId = orgId,
                            OrganisationName = organisationName,
                            ReportType = reportType,
                            ActionTrackerReports = taskReports.ContainsKey(userId) ? taskReports[userId] : new List<WeeklyReminderReportTaskDTO>(),
                            SafetyAlertReports = safetyAlertSiteGroup.ContainsKey(userId) ? safetyAlertSiteGroup[userId] : new List<SafetyAlertWeeklyReminderDTO>(),
                            IncidentManagementReports = ipReports.ContainsKey(userId) ? ipReports[userId] : new List<IncidentInvestigationReminderResponseDTO>(),
                            MocReports = mocReports.ContainsKey(userId) ? mocReports[userId] : new List<WeeklyReminderReportMocDTO>(),
                            PssrReports = pssrSiteGroup.ContainsKey(userId) ? pssrSiteGroup[userId] : new List<PssrWeeklyReminderDTO>(),
                            InspectionReports = inspectionReports.ContainsKey(userId) ? inspectionReports[userId] : new List<InspectionReminderResponseDTO>(),
                            RiskAssessmentReports = imsReports.ContainsKey(userId) ? imsReports[userId]: new List<RiskAssessmentReminderResponseDTO>(),
                            AuditReports = auditSiteGroup.ContainsKey(userId) ? auditSiteGroup[userId] : new List<AuditWeeklyReminderDTO>(),
                            TrainingReports = trainingReports.ContainsKey(userId) ? trainingReports[userId] : new List<WeeklyReminderReportTrainingDTO>(),
                            HealthReports = healthReports.ContainsKey(userId) ? healthReports[userId] : new List<HealthDraftReminderResponseDto>()
                        };
                        weeklyReports.Add(report);
                    }

                    foreach (var weeklyReport in weeklyReports)
                    {
                        // A user can reach this point with nothing to report when a builder
                        // returned their key with an empty list. Such users get no email, only a
                        // log entry.
                        if (!weeklyReport.ActionTrackerReports.Any()
                                                               && !weeklyReport.SafetyAlertReports.Any()
                                                               && !weeklyReport.IncidentManagementReports.Any()
                                                               && !weeklyReport.MocReports.Any()
                                                               && !weeklyReport.PssrReports.Any() 
                                                               && !weeklyReport.InspectionReports.Any()
                                                               && !weeklyReport.RiskAssessmentReports.Any()
                                                               && !weeklyReport.AuditReports.Any()
                                                               && !weeklyReport.TrainingReports.Any()
                                                               && !weeklyReport.HealthReports.Any())
                        {
                            LogInfo($"Skipping {reportType} Report email for UserId:" +
                                    $" {weeklyReport.UserId} as no records found.", null, "ExecuteSendingWeeklyReportToUsersAsync");
                            continue;
                        }
                        // A fresh list per user means each send below carries at most one
                        // notification.
                        var allNotifications = new List<WeeklyReportEmailNotification>();
                        // This inner try keeps a failure for one user, whether from the user
                        // lookup, template reading or the send, from stopping the other users of
                        // this organisation.
                        try
                        {
                            var mainUser = _usersRepo.GetUserById(weeklyReport.UserId);
                            var emailList = new List<string>();
                            // A user id with no user record, or a user whose email is blank, gets
                            // no notification. The body is still built, and the completion log
                            // below reports a count of 0.
                            if (mainUser != null && !string.IsNullOrWhiteSpace(mainUser.Email))
                            {
                                emailList.Add(mainUser.Email);
                            }

                            // The body is rendered before the email check, so the template file is
                            // read for every non-empty report even when no email goes out.
                            var emailBody = ConstructEmailBody(weeklyReport);

                            if (emailList.Any())
                            { 
                                // The display name is filled in here rather than in
                                // ConstructEmailBody because only this method holds the user
                                // record. It is HTML-encoded like every other inserted value.
                                allNotifications.Add(new WeeklyReportEmailNotification
                                {
                                    UserId = weeklyReport.UserId,
                                    UserEmail = emailList,
                                    OrganisationId = orgId,
                                    OrganisationName = organisationName,
                                    EmailBody = emailBody.Replace("{DisplayName}", HtmlText(mainUser.DisplayName))
                                });

                                // Each notification is sent on its own batch of one, so a failure for
                                // one user is logged and the run moves on to the next user.
                                await SendWeeklyReportNotifications(allNotifications, reportType).ConfigureAwait(false);
                            }
                            // This is logged once per user, not once per run, so the count is
                            // either 0 or 1.
                            LogInfo($"Weekly Report email Process completed. Total notifications: {allNotifications.Count}", null, "ExecuteSendingWeeklyReportToUsersAsync");
                        }
                        catch (Exception ex)
                        {
                            // Each per-user failure is written both to this class's logger and
                            // through LogError, and the loop then moves on.
                            _logger.Error(ex, $"Error while sending {reportType} report to UserId {weeklyReport.UserId}.");
                            LogError(ex, null, "ExecuteSendingWeeklyReportToUsersAsync");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Anything thrown outside the per-user try lands here and ends the whole run, such
                // as a configuration fetch, a module id lookup or a module builder. Later
                // organisations are then not processed, and the return skips the final completion
                // log.
                _logger.Error(ex, "Error while sending weekly reports to users.");
                LogError(ex, null, "ExecuteSendingWeeklyReportToUsersAsync");
                return;
            }
            // This is reached only when every organisation was processed without an exception
            // escaping the per-user handlers.
            LogInfo("Weekly report processing completed for all organisations.", null, "ExecuteSendingWeeklyReportToUsersAsync");
        }

        /// <summary>
        /// Scalar placeholders are filled first, then the counts, then the table sections. The
        /// {DisplayName} placeholder is left in place for the caller to fill.
        /// </summary>
        private string ConstructEmailBody(WeeklyReportDataDTO weeklyReport)
        {
            // The template is read from disk on each call, which is once per user with something
            // to report.
            string template = GetEmailTemplate();

            template = template.Replace("{OrganisationName}", HtmlText(weeklyReport.OrganisationName));
            // The enum name is inserted as-is, not encoded, which is what ToString gives for a
            // named ReportType value.
            template = template.Replace("{ReportType}", weeklyReport.ReportType.ToString());
            // The week-end date is the current UTC time at the moment this user's body is built,
            // formatted by DateConversionHelper.
            template = template.Replace("{WeekEndDate}", DateConversionHelper.ConvertDateToString(DateTime.UtcNow));

            template = ReplaceCountPlaceholders(template, weeklyReport);
            template = ReplaceTableData(template, weeklyReport);

            return template;
        }

        /// <summary>
        /// Both settings are read on each call, so a changed configuration value applies to the
        /// next report without holding any cached template.
        /// </summary>
        private string GetEmailTemplate()
        {
            string filename = System.Configuration.ConfigurationManager.AppSettings["WEEKLY_REPORT_EMAIL_TEMPLATE"];
            string basePath = System.Configuration.ConfigurationManager.AppSettings["DIRECTORY_PATH"];
            // The path is plain concatenation with no separator added, so DIRECTORY_PATH needs its
            // own trailing separator. If the file is missing, ReadAllText throws into the per-user
            // catch of the caller.
            string templatePath = basePath + filename;
            return System.IO.File.ReadAllText(templatePath);
        }

        /// <summary>
        /// Each Replace swaps every occurrence of its placeholder, so a count can appear several
        /// times in the template. Placeholders absent from the template are left alone without
        /// error.
        /// </summary>
        private string ReplaceCountPlaceholders(string template, WeeklyReportDataDTO weeklyReport)
        {
            return template
                .Replace("{ActionTrackersPendingCount}", weeklyReport.ActionTrackerReports.Count.ToString())
                .Replace("{SafetyAlertsPendingCount}", weeklyReport.SafetyAlertReports.Count.ToString())
                .Replace("{IncidentsPendingCount}", weeklyReport.IncidentManagementReports.Count.ToString())
                .Replace("{MOCsPendingCount}", weeklyReport.MocReports.Count.ToString())
                .Replace("{PSSRsPendingCount}", weeklyReport.PssrReports.Count.ToString())
                .Replace("{InspectionsPendingCount}", weeklyReport.InspectionReports.Count.ToString())
                .Replace("{HIRAsPendingCount}", weeklyReport.RiskAssessmentReports.Count.ToString())
                .Replace("{AuditsPendingCount}", weeklyReport.AuditReports.Count.ToString())
                .Replace("{HealthsPendingCount}", weeklyReport.HealthReports.Count().ToString())
                .Replace("{TrainingsPendingCount}", weeklyReport.TrainingReports.Count().ToString());
        }

        /// <summary>
        /// Every section uses the report's organisation id to pick the portal base link through
        /// PortalLinkHelper, while most links also embed each item's own OrganisationId. Dates in
        /// every row use the abbreviated month, two-digit day and four-digit year pattern under the
        /// current culture.
        /// </summary>
        private string ReplaceTableData(string template, WeeklyReportDataDTO weeklyReport)
        {
            var orgId = weeklyReport.OrganisationId;

            template = BuildTableSection(
                template,
                "ActionTrackers",
                weeklyReport.ActionTrackerReports,
                item =>
                {
                    var refineQuery = $"&orgID={item.OrganisationId}";
                    // The configured link is a format string receiving the task id as {0} and the
                    // org query fragment as {1}.
                    var taskLink = string.Format(PortalLinkHelper.PortalLink("TASK_VIEW_LINK", orgId), item.TaskId, refineQuery);
                    return $@"<tr>
                            <td style=""font-size: 12px;padding: 5px;"">{HtmlText(item.TaskUId)}</td>
                            <td style=""font-size: 12px;padding: 5px;"">{item.CreatedOn:MMM dd, yyyy}</td>
                            <td style=""font-size: 12px;padding: 5px;"">{HtmlText(item.SiteName)}</td>
                            <td style=""font-size: 12px;padding: 5px;"">{HtmlText(item.CategoryName)}</td>
                            <td style=""font-size: 12px;padding: 5px;"">{HtmlText(item.CreatedByName)}</td>
                            <td style=""font-size: 12px;padding: 5px;""><a href=""{taskLink}"" class=""link-btn"">View</a></td>
                        </tr>";
                });

            template = BuildTableSection(
                template,
                "SafetyAlerts",
                weeklyReport.SafetyAlertReports,
                item =>
                {
                    var refineQuery = $"{item.Id}?dlType=viewTicket";
                    // This link is concatenated, not formatted: base link, a slash, the item's
                    // organisation id, a slash, then the id with the dlType query.
                    var incidentLink = $"{PortalLinkHelper.PortalLink("INCIDENT_VIEW_LINK", orgId)}/{item.OrganisationId}/{refineQuery}";
                    return $@"<tr>
                            <td style=""font-size: 12px;padding: 5px;"">{HtmlText(item.Uid)}</td>
                            <td style=""font-size: 12px;padding: 5px;"">{item.CreatedOn:MMM dd, yyyy}</td>
                            <td style=""font-size: 12px;padding: 5px;"">{HtmlText(item.SiteName)}</td>
                            <td style=""font-size: 12px;padding: 5px;"">{HtmlText(item.DivisionName)}</td>
                            <td style=""font-size: 12px;padding: 5px;"">{HtmlText(item.CreatedByName)}</td>
                            <td style=""font-size: 12px;padding: 5px;""><a href=""{incidentLink}"" class=""link-btn"">View</a></td>
                        </tr>";
                });

            template = BuildTableSection(
                template,
                "Incidents",
                weeklyReport.IncidentManagementReports,
                item =>
                {
                    // When the incident has no investigation yet, the cell shows NA instead of an
                    // empty value.
                    var investigationUid = string.IsNullOrEmpty(item.InvestigationUid) ? "NA" : item.InvestigationUid;
                    // The configured link receives the item's organisation id as {0} and the
                    // incident id as {1}.
                    var incidentLink = string.Format(PortalLinkHelper.PortalLink("INCIDENT_MANAGEMENT_INCIDENT_VIEW_LINK", orgId),
                                                     item.OrganisationId, item.IncidentId);
                    return $@"<tr>
                            <td style=""font-size: 12px;padding: 5px;"">{HtmlText(item.IncidentUid)}</td>
                            <td style=""font-size: 12px;padding: 5px;"">{item.IncidentCreatedOn:MMM dd, yyyy}</td>
                            <td style=""font-size: 12px;padding: 5px;"">{HtmlText(investigationUid)}</td>
                            <td style=""font-size: 12px;padding: 5px;"">{HtmlText(item.IncidentCurrentStatus)}</td>
                            <td style=""font-size: 12px;padding: 5px;"">{HtmlText(item.IncidentCreatedByName)}</td>
                            <td style=""font-size: 12px;padding: 5px;""><a href=""{incidentLink}"" class=""link-btn"">View</a></td>
                        </tr>";
                });

            template = BuildTableSection(
                template,
                "MOCs",
                weeklyReport.MocReports,
                item =>
                {
                    var mocLink = string.Format(PortalLinkHelper.PortalLink("MOC_VIEW_LINK", orgId), item.OrganisationId, item.MocId);
                    return $@"<tr>
                            <td style=""font-size: 12px;padding: 5px;"">{HtmlText(item.MocUid)}</td>
                            <td style=""font-size: 12px;padding: 5px;"">{item.CreatedOn:MMM dd, yyyy}</td>
                            <td style=""font-size: 12px;padding: 5px;"">{HtmlText(item.SiteName)}</td>
                            <td style=""font-size: 12px;padding: 5px;"">{HtmlText(item.CategoyName)}</td>
                            <td style=""font-size: 12px;padding: 5px;"">{HtmlText(item.CreatedByName)}</td>
                            <td style=""font-size: 12px;padding: 5px;""><a href=""{mocLink}"" class=""link-btn"">View</a></td>
                        </tr>";
                });

            template = BuildTableSection(
                template,
                "PSSRs",
                weeklyReport.PssrReports,
                item =>
                {
                    // The PSSR row shows the linked MOC uid in its fourth column. Its link takes
                    // organisation id and PSSR id in that order.
                    var pssrLink = string.Format(PortalLinkHelper.PortalLink("PSSR_VIEW_LINK", orgId), item.OrganisationId, item.Id);
                    return $@"<tr>
                            <td style=""font-size: 12px;padding: 5px;"">{HtmlText(item.Uid)}</td>
                            <td style=""font-size: 12px;padding: 5px;"">{item.CreatedOn:MMM dd, yyyy}</td>
                            <td style=""font-size: 12px;padding: 5px;"">{HtmlText(item.SiteName)}</td>
                            <td style=""font-size: 12px;padding: 5px;"">{HtmlText(item.MocUid)}</td>
                            <td style=""font-size: 12px;padding: 5px;"">{HtmlText(item.InitiatedByName)}</td>
                            <td style=""font-size: 12px;padding: 5px;""><a href=""{pssrLink}"" class=""link-btn"">View</a></td>
                        </tr>";
                });

            template = BuildTableSection(
                template,
                "Inspections",
                weeklyReport.InspectionReports,
                item =>
                {
                    // Only the inspection id is passed, so the configured link needs a single {0}
                    // slot.
                    var inspectionLink = string.Format(PortalLinkHelper.PortalLink("INSPECTION_VIEW_LINK", orgId), item.Id);
                    return $@"<tr>
                            <td style=""font-size: 12px;padding: 5px;"">{HtmlText(item.Uid)}</td>
                            <td style=""font-size: 12px;padding: 5px;"">{item.CreatedOn:MMM dd, yyyy}</td>
                            <td style=""font-size: 12px;padding: 5px;"">{HtmlText(item.SiteName)}</td>
                            <td style=""font-size: 12px;padding: 5px;"">{HtmlText(item.TypeName)}</td>
                            <td style=""font-size: 12px;padding: 5px;"">{HtmlText(item.CreatedByName)}</td>
                            <td style=""font-size: 12px;padding: 5px;""><a href=""{inspectionLink}"" class=""link-btn"">View</a></td>
                        </tr>";
                });
            template = BuildTableSection(
                template,
                "HIRAs",
                weeklyReport.RiskAssessmentReports,
                item =>
                {
                    // The id and the query string are built together and inserted as the one {0}
                    // argument of the configured link.
                    var id = $"{item.Id}?dlType=viewHIRA&orgId={item.OrganisationId}";
                    var riskAssessmentLink = string.Format(PortalLinkHelper.PortalLink("HIRA_VIEW_LINK", orgId), id);
                    return $@"<tr>
                            <td style=""font-size: 12px;padding: 5px;"">{HtmlText(item.Uid)}</td>
                            <td style=""font-size: 12px;padding: 5px;"">{item.CreatedOn:MMM dd, yyyy}</td>
                            <td style=""font-size: 12px;padding: 5px;"">{HtmlText(item.SiteName)}</td>
                            <td style=""font-size: 12px;padding: 5px;"">{HtmlText(item.TypeName)}</td>
                            <td style=""font-size: 12px;padding: 5px;"">{HtmlText(item.CreatedByName)}</td>
                            <td style=""font-size: 12px;padding: 5px;""><a href=""{riskAssessmentLink}"" class=""link-btn"">View</a></td>
                        </tr>";
                });
            template = BuildTableSection(
                template,
                "Audits",
                weeklyReport.AuditReports,
                item =>
                {
                    var auditLink = string.Format(PortalLinkHelper.PortalLink("AUDIT_VIEW_LINK", orgId), item.OrganisationId, item.Id);
                    return $@"<tr>
                            <td style=""font-size: 12px;padding: 5px;"">{HtmlText(item.Uid)}</td>
                            <td style=""font-size: 12px;padding: 5px;"">{item.CreatedOn:MMM dd, yyyy}</td>
                            <td style=""font-size: 12px;padding: 5px;"">{HtmlText(item.SiteName)}</td>
                            <td style=""font-size: 12px;padding: 5px;"">{HtmlText(item.TypeName)}</td>
                            <td style=""font-size: 12px;padding: 5px;"">{HtmlText(item.CreatedByName)}</td>
                            <td style=""font-size: 12px;padding: 5px;""><a href=""{auditLink}"" class=""link-btn"">View</a></td>
                        </tr>";
                });

            template = BuildTableSection(
                template,
                "Training",
                weeklyReport.TrainingReports,
                item =>
                {
                    // No separator is added between the base link and the organisation id, so the
                    // configured base link needs to end with one.
                    var trainingLink = $"{PortalLinkHelper.PortalLink("BATCH_VIEW_LINK", orgId)}{item.OrganisationId}/{item.CourseId}/{item.BatchId}?dlType=viewBatch";
                    var onlineTraining = item.IsOnlineTraining ? "Online" : "Offline";

                    return $@"<tr>
                            <td style=""font-size: 12px;padding: 5px;"">{HtmlText(item.CourseName)}</td>
                            <td style=""font-size: 12px;padding: 5px;"">{item.CreatedOn:MMM dd, yyyy}</td>
                            <td style=""font-size: 12px;padding: 5px;"">{HtmlText(item.SiteNames)}</td>
                            <td style=""font-size: 12px;padding: 5px;"">{HtmlText(item.CreatedByName)}</td>
                            <td style=""font-size: 12px;padding: 5px;"">{onlineTraining}</td>
                            <td style=""font-size: 12px;padding: 5px;""><a href=""{trainingLink}"" class=""link-btn"">View</a></td>
                        </tr>";
                });

            template = BuildTableSection(
                template,
                "HealthReports",
                weeklyReport.HealthReports,
                item =>
                {
                    // The health link is read straight from app settings, not through
                    // PortalLinkHelper. It therefore does not vary with the organisation and is
                    // formatted with only the health record id.
                    var healthLink = string.Format(ConfigurationManager.AppSettings["HEALTH_VIEW_LINK"], item.HealthRecordId);
                    return $@"<tr>
                            <td style=""font-size: 12px;padding: 5px;"">{HtmlText(item.Uid)}</td>
                            <td style=""font-size: 12px;padding: 5px;"">{item.CreatedOn:MMM dd, yyyy}</td>
                            <td style=""font-size: 12px;padding: 5px;"">{HtmlText(item.SiteName)}</td>
                            <td style=""font-size: 12px;padding: 5px;"">{HtmlText(item.TypeName)}</td>
                            <td style=""font-size: 12px;padding: 5px;"">{HtmlText(item.DisplayName)}</td>
                            <td style=""font-size: 12px;padding: 5px;""><a href=""{healthLink}"" class=""link-btn"">View</a></td>
                        </tr>";
                });

            return template;
        }

        /// <summary>
        /// Encodes characters such as &lt;, &gt; and &amp; so that stored text cannot break the
        /// surrounding HTML. A null value yields null, which interpolation renders as an empty
        /// cell.
        /// </summary>
        private static string HtmlText(object value)
        {
            return WebUtility.HtmlEncode(value?.ToString());
        }

        /// <summary>
        /// For a section named MOCs, the method replaces {MOCsDisplay} with block or none. It also
        /// handles the block from &lt;!-- {MOCsRows} --&gt; to &lt;!-- {/MOCsRows} --&gt; and the
        /// matching NoData block. Only the first occurrence of each marker pair is handled, and a
        /// section whose markers are missing leaves the template unchanged apart from the display
        /// value.
        /// </summary>
        private string BuildTableSection<T>(string template, string sectionName, List<T> data, Func<T, string> rowBuilder)
        {
            string displayValue = data.Any() ? "block" : "none";
            template = template.Replace($"{{{sectionName}Display}}", displayValue);

            if (data.Any())
            {
                // Rows are joined with a newline and indentation for readable HTML source only.
                // The order follows the order of the list the builder returned.
                var rows = string.Join("\n            ", data.Select(rowBuilder));

                string startMarker = $"<!-- {{{sectionName}Rows}} -->";
                string endMarker = $"<!-- {{/{sectionName}Rows}} -->";

                int startIndex = template.IndexOf(startMarker);
                int endIndex = template.IndexOf(endMarker);

                if (startIndex != -1 && endIndex != -1)
                {
                    int removeStart = startIndex;
                    int removeEnd = endIndex + endMarker.Length;
                    template = template.Remove(removeStart, removeEnd - removeStart);
                    // The markers are removed together with everything between them, so the rows
                    // replace the whole block and no markers remain for this section.
                    template = template.Insert(removeStart, rows);
                }

                string noDataStart = $"<!-- {{{sectionName}NoData}} -->";
                string noDataEnd = $"<!-- {{/{sectionName}NoData}} -->";

                int noDataStartIndex = template.IndexOf(noDataStart);
                int noDataEndIndex = template.IndexOf(noDataEnd);

                // When rows exist, the no-data block and its markers are cut out so that only the
                // table content remains.
                if (noDataStartIndex != -1 && noDataEndIndex != -1)
                {
                    int removeStart = noDataEndIndex + noDataEnd.Length;
                    template = template.Remove(noDataStartIndex, removeStart - noDataStartIndex);
                    template = template.Insert(noDataStartIndex, "");
                }
            }
            else
            {
                // With no items, the rows block is removed but the no-data block is left in place,
                // so its text is what the email shows for this section.
                string startMarker = $"<!-- {{{sectionName}Rows}} -->";
                string endMarker = $"<!-- {{/{sectionName}Rows}} -->";

                int startIndex = template.IndexOf(startMarker);
                int endIndex = template.IndexOf(endMarker);

                if (startIndex != -1 && endIndex != -1)
                {
                    int removeLength = endIndex + endMarker.Length;
                    template = template.Remove(startIndex, removeLength - startIndex);
                    template = template.Insert(startIndex, "");
                }
            }

            return template;
        }

        /// <summary>
        /// Receives the per-user list built by the caller. An empty or null list is logged and
        /// nothing is queued.
        /// </summary>
        private async Task SendWeeklyReportNotifications(List<WeeklyReportEmailNotification> notifications, ReportType reportType)
        {
            if (notifications == null || !notifications.Any())
            {
                LogInfo("No summary email notifications to send.", null, "SendWeeklyReportNotifications");
                return;
            }
            
            // Duplicates with the same user and organisation are collapsed, keeping the first. As
            // called above, the list never holds more than one entry.
            var uniqueNotifications = notifications
                .GroupBy(n => new { n.UserId, n.OrganisationId })
                .Select(g => g.First())
                .ToList();

            if (uniqueNotifications.Any())
            {
                LogInfo($"Preparing to send {uniqueNotifications.Count} " +
                    $"{(reportType == ReportType.Weekly ? "Weekly" : "Daily")} Report Notifications.", null, "SendWeeklyReportNotifications");

                // Weekly selects the weekly event name and payload key, and any other report type
                // selects the daily pair. The payload is the JSON string of the whole list stored
                // under that key.
                var notificationObject = new Event(reportType == ReportType.Weekly ? Events.WEEKLY_REPORT_EMAIL_NOTIFICATION.ToString() : Events.DAILY_REPORT_EMAIL_NOTIFICATION.ToString());
                notificationObject.Add(reportType == ReportType.Weekly ? "WeeklyReportNotifications": "DailyReportNotifications",JsonConvert.SerializeObject(uniqueNotifications));

                LogInfo($"Pushing {uniqueNotifications.Count} Weekly Report Notifications to NSQ", null, "SendWeeklyReportNotifications");
                LogInfo("NotificationObject: {@Object}", notificationObject, "SendWeeklyReportNotifications");

                // The event is pushed to the topic named by NOTIFICATIONS_TOPIC_NAME. Any
                // exception from here propagates to the per-user catch of the caller.
                NsqHelper.AddToNSQ(
                  notificationObject,
                  ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"],
                  true
                );
            }
        }

        /// <summary>
        /// A static NLog logger named after this class, shared by all instances and used for the
        /// per-module counts and error logging.
        /// </summary>
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private static readonly Logger _exceptionLogger = LogManager.GetLogger("ExceptionLogger");
    }
}

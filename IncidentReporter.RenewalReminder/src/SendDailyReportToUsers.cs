/*
 * Builds and sends a per-user daily email listing pending items from the incident management, MOC
 * and health modules. ExecuteSendingDailyReportToUsersAsync loads report configuration for each
 * organisation. It asks one builder per module for lists keyed by user id and merges them into one
 * WeeklyReportDataDTO per user. That object is rendered into an HTML template read from disk, and
 * one notification event per user is published to NSQ. ConstructEmailBody fills the template
 * placeholders, and BuildTableSection replaces marked comment blocks with table rows. HtmlText
 * encodes the text values taken from data, while {DisplayName} is left for the caller to fill once
 * the user record is loaded.
 */
using IncidentReporter.API.Handlers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.RenewalReminder.Models;
using NLog;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json;
using IncidentReporter.API.Helpers;

namespace IncidentReporter.RenewalReminder.Helpers
{
    /// <summary>
    /// LogInfo, LogError and AppConfig used below come through PelrivoHelper.
    /// </summary>
    public class SendDailyReportToUsers:PelrivoHelper
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// An exception while building or sending one user's report is logged and skips only that
        /// user; any other exception aborts the whole run, including organisations not yet processed.
        /// </summary>
        public async Task ExecuteSendingDailyReportToUsersAsync()
        {
            // These repositories are created before the try block, so anything thrown while
            // creating them escapes this method rather than being logged by the handlers below.
            var connectionString = AppConfig.Get("CONNECTION_STRING");
            var usersRepo = new UsersRepo(connectionString);
            var objTaltetorRepo = new TaltetorRepo(connectionString);
            OrganisationRepo organisationRepo = new OrganisationRepo(connectionString);
           
            try
            {
                Dictionary<int, List<TestRecipentsConfig>> orgLevelTestRecipents = new Dictionary<int, List<TestRecipentsConfig>>();
                FetchOrgReportConfiguration fetchOrgReportConfiguration = new FetchOrgReportConfiguration(connectionString);
                // Returns organisation id mapped to that organisation's report configurations.
                // Test recipients come back through the out parameter, which replaces the empty
                // dictionary created just above.
                var orgConfigLookup = fetchOrgReportConfiguration
                        .FetchOrgLevelDailyReportConfiguration(out orgLevelTestRecipents);
                // With no configuration the method returns here, so the final completion message
                // is not logged.
                if (orgConfigLookup == null || orgConfigLookup.Count == 0)
                {
                    LogInfo("No Daily report configuration found; skipping Daily report generation.",
                   methodNameOrCallerName: nameof(ExecuteSendingDailyReportToUsersAsync));
                    return;
                }
                // The MOC module id is looked up once for all organisations. Only configurations
                // with that ModuleId reach the MOC builder, while the incident and health builders
                // receive the organisation's full configuration list.
                int mocModuleId = objTaltetorRepo.GetMimetoModuleIdByModuleName("MOC");
                foreach (var kvp in orgConfigLookup)
                {
                    int orgId = kvp.Key;
                    var organisationName = organisationRepo.GetOrganisationName(orgId);
                    var orgConfigs = kvp.Value;
                    // An organisation with a null or empty configuration list is skipped after its
                    // name has already been fetched.
                    if (orgConfigs == null || orgConfigs.Count == 0)
                        continue;
                    var mocConfigs = orgConfigs.Where(cfg => cfg.ModuleId == mocModuleId).ToList();
                    // Organisations are processed one at a time, because each MOC build is awaited
                    // before the next organisation starts.
                    var mocReports = await new WeeklyReportForMocModule()
                        .ExecuteWeeklyReportForMocModuleAsync(orgId, mocConfigs);

                    var incidentManagementReports = new WeeklyReportForIncidentManagementModule()
                                                       .ExecuteWeeklyReport(orgId, orgConfigs);

                    var healthReports = new DailyReportForHealthModule()
                        .ExecuteDailyReport(orgId, orgConfigs);

                    // Every builder result is keyed by user id. The union with Distinct gives each
                    // user one report, even when they have items in several modules.
                    var uniqueUserIds = incidentManagementReports.Keys
                        .Concat(mocReports.Keys)
                        .Concat(healthReports.Keys)
                        .Distinct()
                        .ToList();

                    var reports = new List<WeeklyReportDataDTO>();

                    foreach (var userId in uniqueUserIds)
                    {
                        // A module with no entry for this user gets an empty list. Its count then
                        // renders as 0, and BuildTableSection hides that module's table.
                        var report = new WeeklyReportDataDTO
                        {
                            UserId = userId,
                            OrganisationId = orgId,
                            OrganisationName = organisationName,
                            IncidentManagementReports = incidentManagementReports.ContainsKey(userId)
                                ? incidentManagementReports[userId]
                                : new List<IncidentInvestigationReminderResponseDTO>(),
                            MocReports = mocReports.ContainsKey(userId)
                                ? mocReports[userId]
                                : new List<WeeklyReminderReportMocDTO>(),
                            HealthReports = healthReports.ContainsKey(userId)
                                ? healthReports[userId]
                                : new List<HealthDraftReminderResponseDto>()
                        };
                        reports.Add(report);
                    }

                    foreach (var weeklyReport in reports)
                    {
                      // A fresh list per user means each send carries at most this one user's
                      // notification.
                      var notifications = new List<WeeklyReportEmailNotification>();
                        try
                        {
                            // If the user is not found or has a blank email, nothing is sent, yet
                            // the completion message below is still logged with a count of 0.
                            var user = usersRepo.GetUserById(weeklyReport.UserId);

                            var recipientEmails = new List<string>();
                            if (user != null && !string.IsNullOrWhiteSpace(user.Email))
                            {
                                recipientEmails.Add(user.Email);
                            }
                            // The body is rendered, including a template read from disk, even when
                            // there is no recipient to send it to.
                            var htmlBody = ConstructEmailBody(weeklyReport);
                            if (recipientEmails.Any())
                            { 
                                notifications.Add(new WeeklyReportEmailNotification
                                {
                                    UserId = weeklyReport.UserId,
                                    UserEmail = recipientEmails,
                                    OrganisationId = orgId,
                                    OrganisationName = organisationName,
                                    EmailBody = htmlBody.Replace("{DisplayName}",HtmlText(user.DisplayName))
                                });
                                SendDailyReportNotifications(notifications);
                            }     
                            LogInfo($"Daily Report email Process completed. " +
                                  $"Total notifications: {notifications.Count}",
                       methodNameOrCallerName: nameof(ExecuteSendingDailyReportToUsersAsync));
                        }
                        catch (Exception ex)
                        {
                            _logger.Error(ex, $"Error while sending Daily report to UserId {weeklyReport.UserId}.");
                            LogError(ex, methodNameOrCallerName: nameof(ExecuteSendingDailyReportToUsersAsync));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error while sending Daily reports to users.");
                LogError(ex, methodNameOrCallerName: nameof(ExecuteSendingDailyReportToUsersAsync));
                return;
            }

            LogInfo("Daily report processing completed for all organisations.",
                   methodNameOrCallerName: nameof(ExecuteSendingDailyReportToUsersAsync));
        }

        private string ConstructEmailBody(WeeklyReportDataDTO weeklyReport)
        {
            // The template file is read again for every user's email, so template edits take
            // effect between users in the same run.
            string emailTemplate = GetEmailTemplate();

            // Replace organization name and data
            emailTemplate = emailTemplate.Replace("{OrganisationName}", HtmlText(weeklyReport.OrganisationName));
            // The report date is the current UTC date at render time, in whatever format
            // DateConversionHelper produces.
            emailTemplate = emailTemplate.Replace("{WeekEndDate}", DateConversionHelper.ConvertDateToString( DateTime.UtcNow));
            emailTemplate = ReplaceCountPlaceholders(emailTemplate, weeklyReport);

            // Counts are filled before tables, both from the same lists, so a section's count
            // always equals its number of rows.
            emailTemplate = ReplaceTableData(emailTemplate, weeklyReport);

            return emailTemplate;
        }

        private static string HtmlText(object value)
        {
            // Convert.ToString turns a null object into an empty string, and HtmlEncode then
            // escapes characters such as <, >, & and quotes so data cannot alter the markup.
            return WebUtility.HtmlEncode(Convert.ToString(value));
        }

        private static string GetEmailTemplate()
        {
           
            string template_file = ConfigurationManager.AppSettings["DAILY_REPORT_EMAIL_TEMPLATE"];
           // The path is built by plain string concatenation, so DIRECTORY_PATH must end with a
           // directory separator for the file to be found.
           return  File.ReadAllText(ConfigurationManager.AppSettings["DIRECTORY_PATH"] + template_file);  
        }

        /// <summary>
        /// Replaces count placeholders in the email template
        /// </summary>
        private static string ReplaceCountPlaceholders(string template, WeeklyReportDataDTO weeklyReport)
        {
            return template
                .Replace("{IncidentsPendingCount}", weeklyReport.IncidentManagementReports.Count.ToString())
                .Replace("{MOCsPendingCount}", weeklyReport.MocReports.Count.ToString())
                .Replace("{HealthsPendingCount}", weeklyReport.HealthReports.Count.ToString());
        }

        /// <summary>
        /// Replaces table data with actual report information
        /// </summary>
        private string ReplaceTableData(string template, WeeklyReportDataDTO weeklyReport)
        {
            // Incident Management Module
            var incidentInvestigationModuleData = weeklyReport.IncidentManagementReports;
            // The configured link is a format string taking organisation id as {0} and incident id
            // as {1}. An empty investigation uid is shown as "NA".
            template = BuildTableSection(template, "Incidents", incidentInvestigationModuleData, item => {
                string Uid = string.IsNullOrEmpty(item.InvestigationUid) ? "NA" : item.InvestigationUid;
                string viewLink = string.Format(ConfigurationManager.AppSettings["INCIDENT_MANAGEMENT_INCIDENT_VIEW_LINK"], item.OrganisationId, item.IncidentId);
                return $@"<tr>
                            <td style=""font-size: 12px;padding: 5px;"">{HtmlText(item.IncidentUid)}</td>
                            <td style=""font-size: 12px;padding: 5px;"">{item.IncidentCreatedOn:MMM dd, yyyy}</td>
                            <td style=""font-size: 12px;padding: 5px;"">{HtmlText(Uid)}</td>
                            <td style=""font-size: 12px;padding: 5px;"">{HtmlText(item.IncidentCurrentStatus)}</td>
                            <td style=""font-size: 12px;padding: 5px;"">{HtmlText(item.IncidentCreatedByName)}</td>
                            <td style=""font-size: 12px;padding: 5px;""><a href=""{viewLink}"" class=""link-btn"">View</a></td>
                        </tr>";
            });

            // MOC Module
            var mocModuleData = weeklyReport.MocReports;
            template = BuildTableSection(template, "MOCs", mocModuleData, item => {
                // The MOC link format likewise takes organisation id as {0} and MOC id as {1}.
                string viewLink= string.Format(ConfigurationManager.AppSettings["MOC_VIEW_LINK"],item.OrganisationId,item.MocId) ;
                return $@"<tr>
                            <td style=""font-size: 12px;padding: 5px;"">{HtmlText(item.MocUid)}</td>
                            <td style=""font-size: 12px;padding: 5px;"">{item.CreatedOn:MMM dd, yyyy}</td>
                            <td style=""font-size: 12px;padding: 5px;"">{HtmlText(item.SiteName)}</td>
                            <td style=""font-size: 12px;padding: 5px;"">{HtmlText(item.CategoyName)}</td>
                            <td style=""font-size: 12px;padding: 5px;"">{HtmlText(item.CreatedByName)}</td>
                            <td style=""font-size: 12px;padding: 5px;""><a href=""{viewLink}"" class=""link-btn"">View</a></td>
                        </tr>";
            });

            // Health Module
            var healthModuleData = weeklyReport.HealthReports;
            template = BuildTableSection(template, "HealthReports",healthModuleData, item => {
                // The health link format takes only the health record id, as {0}.
                string viewLink = string.Format(ConfigurationManager.AppSettings["HEALTH_VIEW_LINK"], item.HealthRecordId);
                return $@"<tr>
                            <td style=""font-size: 12px;padding: 5px;"">{HtmlText(item.Uid)}</td>
                            <td style=""font-size: 12px;padding: 5px;"">{item.CreatedOn:MMM dd, yyyy}</td>
                            <td style=""font-size: 12px;padding: 5px;"">{HtmlText(item.SiteName)}</td>
                            <td style=""font-size: 12px;padding: 5px;"">{HtmlText(item.TypeName)}</td>
                            <td style=""font-size: 12px;padding: 5px;"">{HtmlText(item.DisplayName)}</td>
                            <td style=""font-size: 12px;padding: 5px;""><a href=""{viewLink}"" class=""link-btn"">View</a></td>
                        </tr>";
            });
            
            return template;
        }


        /// <summary>
        /// Helper method to build table sections more efficiently
        /// </summary>
        private static string BuildTableSection<T>(string template, string sectionName, List<T> data, Func<T, string> rowBuilder)
        {
            // Placeholder names are derived from sectionName: for "MOCs" the code looks for
            // "{MOCsDisplay}", "<!-- {MOCsRows} -->", "<!-- {/MOCsRows} -->" and the matching
            // NoData markers. The Display placeholder becomes "block" when there are rows and
            // "none" otherwise.
            var displayValue = data.Any() ? "block" : "none";
            template = template.Replace($"{{{sectionName}Display}}", displayValue);

            if (data.Any())
            {
                // Rows are joined with a newline plus indentation, which only affects the layout
                // of the HTML source.
                var rowsContent = string.Join("\n            ", data.Select(rowBuilder));

                // Try to replace marker like: <!-- {SectionNameRows} --> ... <!-- {/SectionNameRows} -->
                string markerStart = $"<!-- {{{sectionName}Rows}} -->";
                string markerEnd = $"<!-- {{/{sectionName}Rows}} -->";

                // Only the first occurrence of each marker is used, and the end marker must come
                // after the start marker. Otherwise Remove receives a negative length and throws.
                int startIndex = template.IndexOf(markerStart);
                int endIndex = template.IndexOf(markerEnd);

                if (startIndex != -1 && endIndex != -1)
                {
                    int replaceStart = startIndex;
                    int replaceEnd = endIndex + markerEnd.Length;

                    // The whole span, both markers included, is replaced by the rows, so any
                    // sample rows between the markers in the template are dropped. If either
                    // marker is missing, the rows are not inserted anywhere.
                    template = template.Remove(replaceStart, replaceEnd - replaceStart);
                    template = template.Insert(replaceStart, rowsContent);
                }

                // Handle NoData block
                string noDataStart = $"<!-- {{{sectionName}NoData}} -->";
                string noDataEnd = $"<!-- {{/{sectionName}NoData}} -->";

                int noDataStartIndex = template.IndexOf(noDataStart);
                int noDataEndIndex = template.IndexOf(noDataEnd);

                // When data exists, the NoData block and its markers are cut out so only the rows
                // remain.
                if (noDataStartIndex != -1 && noDataEndIndex != -1)
                {
                    int removeStart = noDataStartIndex;
                    int removeEnd = noDataEndIndex + noDataEnd.Length;

                    template = template.Remove(removeStart, removeEnd - removeStart);
                    template = template.Insert(removeStart, ""); // Remove NoData content
                }
            }
            else
            {
                // Data is EMPTY => Remove Rows section
                string markerStart = $"<!-- {{{sectionName}Rows}} -->";
                string markerEnd = $"<!-- {{/{sectionName}Rows}} -->";

                int startIndex = template.IndexOf(markerStart);
                int endIndex = template.IndexOf(markerEnd);

                // With no data, the rows block is cut out and the NoData block is left as written
                // in the template.
                if (startIndex != -1 && endIndex != -1)
                {
                    int removeEnd = endIndex + markerEnd.Length;

                    template = template.Remove(startIndex, removeEnd - startIndex);
                    template = template.Insert(startIndex, ""); // Remove Rows content
                }

                
            }

            return template;
        }
        private static void SendDailyReportNotifications(List<WeeklyReportEmailNotification> notifications)
        {

            if (notifications == null || !notifications.Any())
            {
                LogInfo("No summary email notifications to send.",
                    methodNameOrCallerName: nameof(SendDailyReportNotifications));
                return;
            }
            // Notifications are reduced to one per user and organisation pair, keeping the first
            // in list order.
            var notificationstoSend = notifications
               .GroupBy(n => new { n.UserId, n.OrganisationId })
               .Select(g => g.First()).ToList();

            if (notificationstoSend.Any())
            {
                var notificationObject = new IncidentReporter.DAL.Models.Event(Models.Events.DAILY_REPORT_EMAIL_NOTIFICATION.ToString());
                // The de-duplicated list is sent as one JSON array under the
                // "DailyReportNotifications" key of a single event.
                notificationObject.Add("DailyReportNotifications", JsonConvert.SerializeObject(notificationstoSend));

                LogInfo($"Pushing {notificationstoSend.Count} Daily Report Notifications to NSQ",
                    methodNameOrCallerName: nameof(SendDailyReportNotifications));

                LogInfo("NotificationObject: {@Object}", notificationObject,
                    methodNameOrCallerName: nameof(SendDailyReportNotifications));

                // The topic name is read from app settings on each send.
                NsqHelper.AddToNSQ(notificationObject,
                    ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"],
                    true);
            }
                 


        }
    }
}

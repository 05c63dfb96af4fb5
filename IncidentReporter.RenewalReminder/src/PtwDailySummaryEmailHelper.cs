/*
 * Builds a daily HTML summary of each organisation's active permits to work and queues it to NSQ
 * as a notification event, sent when the organisation's local clock reaches its configured hour.
 * ExecutePtwDailySummaryEmail parses every organisation's preferences JSON and passes each usable
 * daily-summary block to ProcessOrg. ProcessOrg checks the local hour, loads the permits active on
 * the local date and resolves recipient emails. It then fills a file-based template with encoded
 * table rows and posts one event. The time zone found during the hour check is reused to show
 * permit times in local time. A failure for one organisation is logged and the loop carries on.
 */
using IncidentReporter.API.Handlers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.RenewalReminder.Models;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;

namespace IncidentReporter.RenewalReminder.Helpers
{
    public class PtwDailySummaryEmailHelper : PelrivoHelper
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Full exceptions go to the separately named "ExceptionLogger", while _logger gets only a
        /// one-line message. Both are static, so every instance shares them.
        /// </summary>
        private static readonly Logger _exceptionLogger = LogManager.GetLogger("ExceptionLogger");

        /// <summary>
        /// The outer catch covers connection setup and the preference query. Per-organisation
        /// errors are caught inside ProcessOrg, so one bad organisation does not end the loop. The
        /// end marker sits after the try/catch and is logged even after a failure.
        /// </summary>
        public void ExecutePtwDailySummaryEmail()
        {
            LogInfo("## Started PTW daily summary email execution ##");
            try
            {
                string connectionString = AppConfig.Get("CONNECTION_STRING");
                PtwRepo ptwRepo = new PtwRepo(connectionString);
                UsersRepo usersRepo = new UsersRepo(connectionString);
                OrganisationRepo orgRepo = new OrganisationRepo(connectionString);

                // The dictionary is keyed by organisation id. It only holds organisations whose
                // JSON produced a non-null PtwDailySummaryEmail block.
                Dictionary<int, PtwDailySummaryEmailConfig> summaryConfigs = GetDailySummaryConfigs(ptwRepo.GetOrganisationPreferencesWithDailySummaryEnabled());

                if (!summaryConfigs.Any())
                {
                    LogInfo("No organisations have valid PTW daily summary configuration.");
                    return;
                }

                foreach (var kvp in summaryConfigs)
                {
                    ProcessOrg(kvp.Key, kvp.Value, ptwRepo, usersRepo, orgRepo);
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error in PTW daily summary email execution.");
                _exceptionLogger.Error(ex);
            }
            LogInfo("## Ended PTW daily summary email execution ##");
        }

        /// <summary>
        /// Blank preference strings are skipped silently, and malformed JSON is logged as a warning
        /// and skipped. If the same organisation id appears twice, the later row overwrites the
        /// earlier one.
        /// </summary>
        private static Dictionary<int, PtwDailySummaryEmailConfig> GetDailySummaryConfigs(List<PtwOrganisationPreference> allPrefs) 
        {
            Dictionary<int, PtwDailySummaryEmailConfig> configs = new Dictionary<int, PtwDailySummaryEmailConfig>();
            foreach (var pref in allPrefs)
            {
                if (string.IsNullOrWhiteSpace(pref.PtwPreferences)) // no preferences found
                    continue;

                try
                {
                    var prefs = JsonConvert.DeserializeObject<PtwPreferences>(pref.PtwPreferences);
                    if (prefs?.PtwDailySummaryEmail != null)
                    {
                        configs[pref.OrganisationId] = prefs.PtwDailySummaryEmail;
                    }
                }
                catch (Exception ex)
                {
                    _exceptionLogger.Warn(ex, $"Failed to parse preferences for OrgId: {pref.OrganisationId}. Skipping.");
                }
            }
            return configs;
        }

        private static void ProcessOrg(
            int orgId,
            PtwDailySummaryEmailConfig config,
            PtwRepo ptwRepo,
            UsersRepo usersRepo,
            OrganisationRepo orgRepo)
        {
            try
            {
                // This gate compares only the local hour, so an organisation matches on any run
                // within that hour. dateLabel is the organisation's local "now". For example, with
                // send hour 7 and a UTC+10 zone, a run at 21:30 UTC gives local 07:30 on the next
                // day, which passes, and the next day's date is used for both the query and the
                // heading.
                if (!IsTimeToSend(orgId, config.SendTimeHour, orgRepo, out DateTime dateLabel, out TimeZoneInfo orgTimeZone))
                    return;

                // The status check comes before any permit query, so organisations without
                // statuses cost no database work.
                if (config.ActiveStatuses == null || !config.ActiveStatuses.Any())
                {
                    LogInfo($"No active statuses configured for OrgId {orgId}. Skipping email.");
                    return;
                }

                List<int> activeStatuses = config.ActiveStatuses;
                string formattedDate = dateLabel.ToString("yyyy-MM-dd");
                // The query date is the organisation's local calendar date, written as yyyy-MM-dd,
                // not the UTC date.
                var activePtws = ptwRepo.GetActivePtwsForDailySummary(orgId, activeStatuses, formattedDate);

                if (!activePtws.Any())
                {
                    LogInfo($"No active PTWs for OrgId {orgId} on {formattedDate}." + " Skipping email.");
                    return;
                }

                // get userIds from json recipient list
                if (config.RecipientUserIds == null || !config.RecipientUserIds.Any())
                {
                    LogInfo($"No recipient user IDs configured for OrgId {orgId}. Skipping email.");
                    return;
                }

                // fetch emails from user ids
                List<string> recipientEmails = usersRepo.GetUserEmailsByIds(config.RecipientUserIds)
                    .Where(u => !string.IsNullOrWhiteSpace(u.Email))
                    .Select(u => u.Email)
                    .ToList();

                // Users with a blank email were filtered out above. If none are left, no event is
                // queued, even though permits were found.
                if (!recipientEmails.Any())
                {
                    LogInfo($"No valid email addresses found for OrgId {orgId}. Skipping email.");
                    return;
                }

                var organisationName = orgRepo.GetOrganisationName(orgId);
                var formattedDateLabel = dateLabel.ToString("dd MMM yyyy");
                // Row times are converted with the time zone resolved by IsTimeToSend.
                var ptwTableRows = BuildPtwTableRows(activePtws, orgTimeZone);
                var emailBody = BuildEmailBody(formattedDateLabel, organisationName, activePtws.Count, ptwTableRows);

                // A null organisation name becomes an empty string in the event payload.
                // BuildEmailBody handles a null name separately on its own.
                var event_ = new PtwDailySummaryEmailNotification
                {
                    OrganisationId = orgId,
                    OrganisationName = organisationName ?? string.Empty,
                    RecipientEmails = recipientEmails,
                    Date = formattedDateLabel,
                    EmailBody = emailBody
                };

                LogInfo($"Pushing PTW daily summary email notification for OrgId {orgId}."
                    + $" PTW count: {activePtws.Count}");

                // Each organisation that passes every check produces exactly one event.
                SendPtwDailySummaryNotification(event_);
            }
            catch (Exception ex)
            {
                _logger.Error($"Error processing PTW daily summary for OrgId {orgId}.");
                _exceptionLogger.Error(ex);
            }
        }

        // builds the email body from the html template
        private static string BuildEmailBody(
            string dateLabel,
            string orgName,
            int totalCount,
            string tableRows)
        {
            // The template is read from disk again for each organisation. A missing setting or
            // file throws here, which reaches ProcessOrg's catch, so only that organisation's
            // email is lost.
            string templatePath = ConfigurationManager.AppSettings["DIRECTORY_PATH"];
            string templateName = ConfigurationManager.AppSettings["PTW_DAILY_SUMMARY_EMAIL_TEMPLATE"];

            var template = File.ReadAllText(Path.Combine(templatePath, templateName));

            // Replace is ordinal and replaces every occurrence. A placeholder missing from the
            // template is simply left unfilled. tableRows is already HTML, so it goes in as is.
            return template
                .Replace("{Date}", dateLabel)
                .Replace("{OrganisationName}", orgName ?? string.Empty)
                .Replace("{TotalCount}", totalCount.ToString())
                .Replace("{PtwTableRows}", tableRows);
        }

        // Dispatches the email notification to NSQ for async processing.
        private static void SendPtwDailySummaryNotification(PtwDailySummaryEmailNotification notification)
        {
            // The single notification is wrapped in a list, so the "PtwDailySummaryNotifications"
            // value is a JSON array with one element.
            List<PtwDailySummaryEmailNotification> notifications = new List<PtwDailySummaryEmailNotification> { notification };

            Event event_ = new Event(
                Models.Events.PTW_DAILY_SUMMARY_EMAIL_NOTIFICATION.ToString());

            event_.Add("PtwDailySummaryNotifications", JsonConvert.SerializeObject(notifications));

            NsqHelper.AddToNSQ(event_,
                ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"],
                true);
        }

        /// <summary>
        /// Returns false without logging when the organisation has no time zone id. An unknown id
        /// or a repository error is logged as a warning and also returns false. On those paths
        /// orgNow stays at UTC and orgTimeZone stays null, but callers only use them after a true
        /// result.
        /// </summary>
        private static bool IsTimeToSend(
            int orgId,
            int sendTimeHour,
            OrganisationRepo orgRepo,
            out DateTime orgNow,
            out TimeZoneInfo orgTimeZone)
        {
            orgNow = DateTime.UtcNow;
            orgTimeZone = null;

            try
            {
                string tzId = orgRepo.GetTimeZoneByOrgId(orgId);
                if (string.IsNullOrWhiteSpace(tzId))
                    return false;

                // An unrecognised id throws here, and the exception is handled by the catch below.
                orgTimeZone = TimeZoneInfo.FindSystemTimeZoneById(tzId);
                orgNow = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, orgTimeZone);
                return orgNow.Hour == sendTimeHour;
            }
            catch (Exception ex)
            {
                _exceptionLogger.Warn(ex, $"Could not resolve timezone for OrgId {orgId}.");
                return false;
            }
        }

        /// <summary>
        /// Emits one row per permit, in list order. Location falls back in this order: the checks
        /// JSON "Work Location", then WorkLocation, then SiteName, then empty. Workers fall back
        /// from the checks JSON "Number of Workers" to NoOfWorkers. The checks JSON is parsed twice
        /// per permit, once for each field.
        /// </summary>
        private static string BuildPtwTableRows(List<PermitToWorkDBO> ptws, TimeZoneInfo orgTimeZone)
        {
            StringBuilder rows = new StringBuilder();

            foreach (var ptw in ptws)
            {
                // The start date is printed as stored, without the time-zone conversion that the
                // times below receive.
                string date = ptw.PermitToWorkStartDate?.ToString("dd MMM yyyy") ?? string.Empty;
                string time = FormatTimeRange(ptw.PtwStartTime, ptw.PtwEndTime, orgTimeZone);
                string jobType = ptw.JobTypeNamesString ?? string.Empty;

                // ?? only skips nulls. The JSON lookup returns null for blank values, but an empty
                // WorkLocation string stops the chain and leaves the cell empty.
                string location = ExtractLocationFromChecksJson(ptw.PermitToWorkChecksString) 
                    ?? ptw.WorkLocation 
                    ?? ptw.SiteName 
                    ?? string.Empty;

                string company = ptw.CompanyName ?? string.Empty;
                // A non-numeric checks value such as "abc" fails to parse and becomes null, so
                // NoOfWorkers is used instead.
                int? numWorkers = ExtractNoOfWorkersFromChecksJson(ptw.PermitToWorkChecksString) ?? ptw.NoOfWorkers;
                string workers = numWorkers?.ToString() ?? string.Empty;

                rows.Append(BuildTableRow(date, time, jobType, location, company, workers));
            }

            return rows.ToString();
        }

        private static string BuildTableRow(
            string date, 
            string time, 
            string jobType, 
            string location, 
            string company, 
            string workers)
        {
            // All six cells pass through Encode. The column order is fixed as date, time, job
            // type, location, company and workers.
            return $"<tr>" +
                $"<td style=\"padding:10px 8px;border:1px solid #dee2e6;font-size:13px;word-break:break-all\">{Encode(date)}</td>" +
                $"<td style=\"padding:10px 8px;border:1px solid #dee2e6;font-size:13px;word-break:break-all\">{Encode(time)}</td>" +
                $"<td style=\"padding:10px 8px;border:1px solid #dee2e6;font-size:13px;word-break:break-all\">{Encode(jobType)}</td>" +
                $"<td style=\"padding:10px 8px;border:1px solid #dee2e6;font-size:13px;word-break:break-all\">{Encode(location)}</td>" +
                $"<td style=\"padding:10px 8px;border:1px solid #dee2e6;font-size:13px;word-break:break-all\">{Encode(company)}</td>" +
                $"<td style=\"padding:10px 8px;border:1px solid #dee2e6;font-size:13px;text-align:center\">{Encode(workers)}</td>" +
                $"</tr>";
        }

        // helper to extract workers
        private static int? ExtractNoOfWorkersFromChecksJson(string jsonString)
        {
            // The value arrives trimmed. "12" gives 12, while "12.5" or a blank value gives null,
            // so the caller falls back to the stored count.
            var value = GetCheckValueFromJson(jsonString, "Number of Workers");
            if (int.TryParse(value, out int result))
            {
                return result;
            }
            return null;
        }

        // helper to extract location
        private static string ExtractLocationFromChecksJson(string jsonString)
        {
            // Returns null when no section has a non-blank "Work Location" check.
            return GetCheckValueFromJson(jsonString, "Work Location");
        }

        // helper to parse fields from checks json
        private static string GetCheckValueFromJson(string jsonString, string checkName)
        {
            // Expects a JSON array of sections, each with a Checks list. It scans sections in
            // order and takes the first check whose trimmed name matches case-insensitively. If
            // that check's value is blank, the search moves on to the next section, not to later
            // checks in the same section. Any parse failure returns null.
            if (string.IsNullOrWhiteSpace(jsonString))
                return null;

            try
            {
                var sections = JsonConvert.DeserializeObject<List<PermitToWorkSection>>(jsonString);
                if (sections == null)
                    return null;

                foreach (var section in sections)
                {
                    if (section?.Checks == null)
                        continue;

                    var check = section.Checks.FirstOrDefault(c =>
                        c?.Check != null &&
                        c.Check.Trim().Equals(checkName, StringComparison.OrdinalIgnoreCase));

                    if (check != null)
                    {
                        // The value is turned into text. Null or whitespace counts as not found,
                        // and anything else is returned trimmed.
                        string valueStr = System.Convert.ToString(check.Value);
                        if (!string.IsNullOrWhiteSpace(valueStr))
                        {
                            return valueStr.Trim();
                        }
                    }
                }
            }
            catch
            {
                return null;
            }
            return null;
        }

        /// <summary>
        /// Formats UTC time ranges into org-local time.
        /// Example output: "21:15 - 01:15"
        /// </summary>
        private static string FormatTimeRange(
            TimeSpan? start,
            TimeSpan? end,
            TimeZoneInfo orgTimeZone)
        {
            // Only both values missing gives an empty cell. A single missing side shows "--:--",
            // as in "09:00 - --:--".
            if (!start.HasValue && !end.HasValue)
                return string.Empty;

            string startStr = ConvertTimeToOrg(start, orgTimeZone);
            string endStr = ConvertTimeToOrg(end, orgTimeZone);

            return $"{startStr} - {endStr}";
        }

        /// <summary>
        /// Converts UTC TimeSpan -> org-local HH:mm. 
        /// Note: Crosses midnight if the UTC time + offset exceeds 24 hours.
        /// Returns "--:--" if utcTime is null.
        /// Falls back to UTC HH:mm if timezone conversion fails.
        /// </summary>
        private static string ConvertTimeToOrg(TimeSpan? utcTime, TimeZoneInfo orgTimeZone)
        {
            // Example: 21:15 UTC with an organisation at UTC+4 on the current day gives "01:15".
            // The date part is dropped, so the range can look reversed.
            if (!utcTime.HasValue)
                return "--:--";

            // Without a time zone, the raw UTC hours and minutes are shown zero-padded, such as
            // 09:05.
            if (orgTimeZone == null)
                return $"{utcTime.Value.Hours:D2}:{utcTime.Value.Minutes:D2}";

            try
            {
                // Place the UTC time on today's date
                DateTime now = DateTime.UtcNow.Date; // Today at 00:00:00
                // The offset is the one in force on today's UTC date, not on the permit's date, so
                // daylight-saving changes follow the run day. A TimeSpan of 24 hours or more rolls
                // into the next day, and HH:mm then keeps only the time.
                DateTime utcDateTime = DateTime.SpecifyKind(now.Add(utcTime.Value), DateTimeKind.Utc);

                // Convert to org timezone using the offset at the time of send
                DateTime localDateTime = TimeZoneInfo.ConvertTimeFromUtc(utcDateTime, orgTimeZone);

                return localDateTime.ToString("HH:mm");
            }
            catch
            {
                // Fallback: raw UTC HH:mm
                return $"{utcTime.Value.Hours:D2}:{utcTime.Value.Minutes:D2}";
            }
        }

        /// <summary>
        /// Null or empty input gives an empty string. &amp; is replaced first so that the &amp;
        /// inside the entities added afterwards is not escaped again.
        /// </summary>
        private static string Encode(string value)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;

            return value
                .Replace("&", "&amp;")
                .Replace("<", "&lt;")
                .Replace(">", "&gt;")
                .Replace("\"", "&quot;");
        }
    }
}

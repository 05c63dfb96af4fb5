/*
 * Builds an hourly HTML email for each organisation that summarises Safety Alert records by
 * department, open or closed state and severity, then queues it as a notification event.
 * ExecuteHourlyReport looks up the module id once. For each organisation it reads the report
 * config from the PageFlags JSON, checks and normalises it, and goes on only when the
 * organisation's local hour equals the configured hour. BuildSummary groups the matching rows,
 * using GetChecks to pull department and severity out of each row's checks JSON; the summary is
 * then filled into a template file and published. IsValidConfig rewrites the config lists that the
 * later steps read, so it must run first. A failure for one organisation is logged and the loop
 * moves on to the next.
 */
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using IncidentReporter.RenewalReminder.Models;

namespace IncidentReporter.RenewalReminder.Helpers
{
    public class SafetyAlertEhsSummaryEmailHelper : PelrivoHelper
    {
        /// <summary>
        /// Property name, inside the module's own PageFlags object, that holds the report config.
        /// </summary>
        private const string ConfigKey = "SafetyAlertHourlyEhsReport";
        /// <summary>
        /// Label for rows whose checks give no non-blank department; all such rows are grouped into
        /// one department row.
        /// </summary>
        private const string UnassignedRole = "Unassigned";
        /// <summary>
        /// Windows-style zone id used when the organisation has no zone or its zone id cannot be
        /// resolved.
        /// </summary>
        private const string DefaultTimeZoneId = "India Standard Time";
        /// <summary>
        /// Compared, trimmed and case-insensitively, with each check's "Check" name.
        /// </summary>
        private const string DepartmentCheckName = "Assign To (Dept.)";

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private static readonly Logger ExceptionLogger = LogManager.GetLogger("ExceptionLogger");

        /// <summary>
        /// Nothing records that a report was sent, so every call made during the matching local
        /// hour queues another email.
        /// </summary>
        public void ExecuteHourlyReport()
        {
            try
            {
                string connectionString = API.Handlers.AppConfig.Get("CONNECTION_STRING");
                OrganisationRepo organisationRepo = new OrganisationRepo(connectionString);
                SafetyAlertsRepo safetyAlertsRepo = new SafetyAlertsRepo(connectionString);
                // A result of zero or below means the module does not exist, and no organisation
                // is processed.
                int safetyAlertModuleId = new TaltetorRepo(connectionString).GetMimetoModuleIdByModuleName("Safety Alerts");

                if (safetyAlertModuleId <= 0)
                {
                    LogInfo("Safety Alert v2 module was not found; skipping hourly EHS report.");
                    return;
                }

                foreach (OrganisationSettings organisation in organisationRepo.GetAllOrgOrganisationSettings())
                {
                    // Each organisation has its own try block, so a bad config, a missing id or a
                    // template error skips only that organisation.
                    try
                    {
                        // Blocks on the async call. If OrganisationId is null, .Value throws and
                        // the inner catch logs it.
                        var org = organisationRepo.GetOrganisationPreferences(organisation.OrganisationId.Value).GetAwaiter().GetResult();
                        // A null org passes null to GetConfig, which returns null, and
                        // IsValidConfig then rejects it.
                        SafetyAlertHourlyEhsReportConfig config = GetConfig(org?.PageFlags, safetyAlertModuleId);
                        if (!IsValidConfig(config, organisation.OrganisationId.GetValueOrDefault()))
                        {
                            continue;
                        }

                        if (!IsScheduledSendHour(organisationRepo, organisation.OrganisationId.Value, config.SendHour, DateTime.UtcNow))
                        {
                            continue;
                        }

                        // IsValidConfig has already made the two lists disjoint; for example open
                        // [1,2] and closed [5] query statuses [1,2,5].
                        List<int> configuredStatusIds = config.OpenStatusTypeIds.Concat(config.ClosedStatusTypeIds).Distinct().ToList();
                        List<SafetyAlertEhsSummaryRowDbo> rows = safetyAlertsRepo.GetHourlyEhsSummaryRows(organisation.OrganisationId.Value, configuredStatusIds);
                        if (rows == null || !rows.Any())
                        {
                            LogInfo($"No configured Safety Alert v2 records for OrgId {organisation.OrganisationId.Value}; skipping hourly EHS report.");
                            continue;
                        }

                        EhsSummary summary = BuildSummary(rows, config.OpenStatusTypeIds, config.ClosedStatusTypeIds);
                        string emailBody = BuildEmailBody(organisation.OrganisationName, summary);
                        // One notification per organisation carries every recipient. GeneratedOn
                        // is an ISO 8601 round-trip string, separate from the readable time
                        // written into the body.
                        SendNotification(new SafetyAlertEhsSummaryEmailNotification
                        {
                            OrganisationId = organisation.OrganisationId.Value,
                            OrganisationName = organisation.OrganisationName ?? string.Empty,
                            RecipientEmails = config.RecipientEmails,
                            EmailBody = emailBody,
                            GeneratedOn = DateTime.UtcNow.ToString("o")
                        });
                    }
                    catch (Exception exception)
                    {
                        ExceptionLogger.Error(exception, $"Failed to generate hourly Safety Alert EHS report for OrgId {organisation.OrganisationId}.");
                    }
                }
            }
            catch (Exception exception)
            {
                ExceptionLogger.Error(exception, "Failed to execute hourly Safety Alert EHS report.");
            }
        }

        /// <summary>
        /// Returns true only during the one local hour that equals sendHour. For example, 06:30 UTC
        /// in India Standard Time (+5:30) is 12:00, so a sendHour of 12 matches. A blank id, or an
        /// id that throws either zone exception, falls back to the default zone.
        /// </summary>
        private static bool IsScheduledSendHour(OrganisationRepo organisationRepo, int organisationId, int sendHour, DateTime utcNow)
        {
            string timeZoneId = organisationRepo.GetTimeZoneByOrgId(organisationId);
            TimeZoneInfo timeZone;
            try
            {
                timeZone = string.IsNullOrWhiteSpace(timeZoneId)
                    ? TimeZoneInfo.FindSystemTimeZoneById(DefaultTimeZoneId)
                    : TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
            }
            catch (TimeZoneNotFoundException)
            {
                timeZone = TimeZoneInfo.FindSystemTimeZoneById(DefaultTimeZoneId);
            }
            catch (InvalidTimeZoneException)
            {
                timeZone = TimeZoneInfo.FindSystemTimeZoneById(DefaultTimeZoneId);
            }

            return TimeZoneInfo.ConvertTimeFromUtc(utcNow, timeZone).Hour == sendHour;
        }

        /// <summary>
        /// PageFlags is a JSON array of per-module objects; the first object whose mimetoModuleId
        /// equals moduleId supplies the config under ConfigKey. Missing, blank or unparsable JSON
        /// yields null, which IsValidConfig treats as not configured.
        /// </summary>
        private static SafetyAlertHourlyEhsReportConfig GetConfig(string pageFlagsJson, int moduleId)
        {
            if (string.IsNullOrWhiteSpace(pageFlagsJson))
            {
                return null;
            }

            try
            {
                JArray pageFlags = JArray.Parse(pageFlagsJson);
                // A mimetoModuleId that cannot convert to int throws, and the catch below then
                // discards the whole config.
                JObject moduleFlags = pageFlags.OfType<JObject>().FirstOrDefault(flag => flag["mimetoModuleId"] != null && flag["mimetoModuleId"].Value<int>() == moduleId);
                // A missing module entry or a missing key yields null instead of throwing.
                return moduleFlags?[ConfigKey]?.ToObject<SafetyAlertHourlyEhsReportConfig>();
            }
            catch (Exception exception)
            {
                Logger.Warn(exception, "Invalid Safety Alert hourly EHS PageFlags configuration.");
                return null;
            }
        }

        private static bool IsValidConfig(SafetyAlertHourlyEhsReportConfig config, int orgId)
        {
            List<string> recipients = config?.RecipientEmails?.Where(email => !string.IsNullOrWhiteSpace(email)).Select(email => email.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            List<int> openStatusIds = config?.OpenStatusTypeIds?.Distinct().ToList();
            List<int> closedStatusIds = config?.ClosedStatusTypeIds?.Distinct().ToList();
            if (config == null ||
                !config.IsEnabled ||
                config.SendHour < 0 ||
                config.SendHour > 23 ||
                recipients == null || !recipients.Any() ||
                openStatusIds == null || !openStatusIds.Any() ||
                closedStatusIds == null || !closedStatusIds.Any())
            {
                Logger.Info($"Safety Alert hourly EHS report is not configured for OrgId {orgId}.");
                return false;
            }

            // A status in both lists would always be counted as open by BuildSummary, which tests
            // isOpen first, so such configs are refused.
            if (openStatusIds.Intersect(closedStatusIds).Any())
            {
                Logger.Warn($"Safety Alert hourly EHS report has overlapping Open/Closed status IDs for OrgId {orgId}; skipping.");
                return false;
            }

            // Writing the cleaned lists back to the config is what lets ExecuteHourlyReport use
            // config directly after this call.
            config.RecipientEmails = recipients;
            config.OpenStatusTypeIds = openStatusIds;
            config.ClosedStatusTypeIds = closedStatusIds;
            return true;
        }

        /// <summary>
        /// The totals count distinct alert ids for each state. The department rows count each alert
        /// and department pair once, so one alert assigned to two departments adds 1 to OpenTotal
        /// but 1 to each department's Open.
        /// </summary>
        private static EhsSummary BuildSummary(List<SafetyAlertEhsSummaryRowDbo> rows, List<int> openStatusTypeIds, List<int> closedStatusTypeIds)
        {
            HashSet<int> openStatuses = new HashSet<int>(openStatusTypeIds);
            HashSet<int> closedStatuses = new HashSet<int>(closedStatusTypeIds);
            HashSet<int> openAlerts = new HashSet<int>();
            HashSet<int> closedAlerts = new HashSet<int>();
            HashSet<string> countedCombinations = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, DepartmentSummary> departmentSummaries = new Dictionary<string, DepartmentSummary>(StringComparer.OrdinalIgnoreCase);

            foreach (SafetyAlertEhsSummaryRowDbo row in rows)
            {
                // Rows with a null state, or a state in neither list, are skipped entirely.
                bool isOpen = row.StateTypeId.HasValue && openStatuses.Contains(row.StateTypeId.Value);
                bool isClosed = row.StateTypeId.HasValue && closedStatuses.Contains(row.StateTypeId.Value);
                if (!isOpen && !isClosed)
                {
                    continue;
                }

                if (isOpen)
                {
                    // Alerts are added to the totals before the pair check, so an alert seen open
                    // on one row and closed on another counts in both totals.
                    openAlerts.Add(row.AlertId);
                }
                else
                {
                    closedAlerts.Add(row.AlertId);
                }

                string department = GetDepartment(row.Checks);
                string combinationKey = row.AlertId + "|" + department;
                // The pair key ignores state, so for a repeated pair the first row's state and
                // severity decide that department's counts.
                if (!countedCombinations.Add(combinationKey))
                {
                    continue;
                }

                if (!departmentSummaries.TryGetValue(department, out DepartmentSummary departmentSummary))
                {
                    departmentSummary = new DepartmentSummary { DepartmentName = department };
                    departmentSummaries.Add(department, departmentSummary);
                }

                if (isOpen)
                {
                    departmentSummary.Open++;
                }
                else
                {
                    departmentSummary.Close++;
                }

                // Each counted pair falls into exactly one severity bucket, so a department's
                // SeverityTotal always equals its Open plus Close.
                switch (GetSeverity(row.Checks))
                {
                    case "A":
                        departmentSummary.SeverityA++;
                        break;
                    case "B":
                        departmentSummary.SeverityB++;
                        break;
                    case "C":
                        departmentSummary.SeverityC++;
                        break;
                    default:
                        departmentSummary.Unclassified++;
                        break;
                }
            }

            // The default string comparer orders departments by culture, not by ordinal value.
            return new EhsSummary
            {
                OpenTotal = openAlerts.Count,
                CloseTotal = closedAlerts.Count,
                Rows = departmentSummaries.Values.OrderBy(summary => summary.DepartmentName).ToList()
            };
        }

        /// <summary>
        /// Only the first check named "Severity" decides the result. Its DisplayValue is used, or
        /// its Value when DisplayValue is blank. The upper-cased text must begin with A, B or C
        /// followed by a valid separator or nothing; for example "b - Moderate" gives "B", but
        /// "Critical" gives "Unclassified".
        /// </summary>
        private static string GetSeverity(string checksJson)
        {
            if (string.IsNullOrWhiteSpace(checksJson))
            {
                return "Unclassified";
            }

            try
            {
                foreach (JObject check in GetChecks(checksJson))
                {
                    if (!string.Equals(check["Check"]?.ToString(), "Severity", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    string value = check["DisplayValue"]?.ToString()?.Trim();
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        value = check["Value"]?.ToString()?.Trim();
                    }

                    if (string.IsNullOrWhiteSpace(value))
                    {
                        return "Unclassified";
                    }

                    string normalisedValue = value.ToUpperInvariant();
                    if (IsSeverityValue(normalisedValue, 'A'))
                    {
                        return "A";
                    }

                    if (IsSeverityValue(normalisedValue, 'B'))
                    {
                        return "B";
                    }

                    if (IsSeverityValue(normalisedValue, 'C'))
                    {
                        return "C";
                    }

                    // Later Severity checks are never looked at, even when the first one is
                    // unrecognised.
                    return "Unclassified";
                }
            }
            catch (Exception exception)
            {
                Logger.Warn(exception, "Unable to parse Safety Alert severity check JSON.");
            }

            return "Unclassified";
        }

        /// <summary>
        /// Returns the trimmed DisplayValue of the first check whose name is DepartmentCheckName.
        /// Unlike GetSeverity, it does not fall back to Value, so a blank DisplayValue gives
        /// UnassignedRole.
        /// </summary>
        private static string GetDepartment(string checksJson)
        {
            if (string.IsNullOrWhiteSpace(checksJson))
            {
                return UnassignedRole;
            }

            try
            {
                foreach (JObject check in GetChecks(checksJson))
                {
                    if (!string.Equals(check["Check"]?.ToString()?.Trim(), DepartmentCheckName, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    string value = check["DisplayValue"]?.ToString()?.Trim();
                    return string.IsNullOrWhiteSpace(value) ? UnassignedRole : value;
                }
            }
            catch (Exception exception)
            {
                Logger.Warn(exception, "Unable to parse Safety Alert department check JSON.");
            }

            return UnassignedRole;
        }

        /// <summary>
        /// Accepts two shapes: a root "Checks" array, which takes precedence, or a "Sections" array
        /// whose "Checks" arrays are joined in order. Elements that are not objects are dropped.
        /// Input whose root is not an object fails to parse, is logged, and gives an empty list.
        /// </summary>
        private static List<JObject> GetChecks(string checksJson)
        {
            List<JObject> checks = new List<JObject>();
            if (string.IsNullOrWhiteSpace(checksJson))
            {
                return checks;
            }

            try
            {
                JObject root = JObject.Parse(checksJson);
                if (root["Checks"] is JArray rootChecks)
                {
                    checks.AddRange(rootChecks.OfType<JObject>());
                    return checks;
                }

                JArray sections = root["Sections"] as JArray;
                if (sections == null)
                {
                    return checks;
                }

                foreach (JObject section in sections.OfType<JObject>())
                {
                    if (section["Checks"] is JArray sectionChecks)
                    {
                        checks.AddRange(sectionChecks.OfType<JObject>());
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.Warn(exception, "Unable to parse Safety Alert checks JSON.");
            }

            return checks;
        }

        /// <summary>
        /// The value must already be upper-case. "A", "A: High" and "A-1" match 'A'; "AB" and "A1"
        /// do not.
        /// </summary>
        private static bool IsSeverityValue(string value, char severity)
        {
            return value.Length > 0 && value[0] == severity && (value.Length == 1 || char.IsWhiteSpace(value[1]) || value[1] == ':' || value[1] == '-');
        }

        /// <summary>
        /// The template is read from disk on every call. Placeholders are swapped by plain string
        /// replacement: text values are HTML-encoded and numbers go in as they are. {Total} counts
        /// distinct alerts, while {StatusTotal} sums the department pair counts, so an alert in two
        /// departments makes {Total} 1 and {StatusTotal} 2.
        /// </summary>
        private static string BuildEmailBody(string organisationName, EhsSummary summary)
        {
            string templatePath = Path.Combine(ConfigurationManager.AppSettings["DIRECTORY_PATH"], ConfigurationManager.AppSettings["SAFETY_ALERT_EHS_SUMMARY_EMAIL_TEMPLATE"]);
            return File.ReadAllText(templatePath)
                .Replace("{OrganisationName}", Encode(organisationName))
                .Replace("{GeneratedOn}", Encode(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm 'UTC'")))
                .Replace("{OpenTotal}", summary.OpenTotal.ToString())
                .Replace("{CloseTotal}", summary.CloseTotal.ToString())
                .Replace("{Total}", (summary.OpenTotal + summary.CloseTotal).ToString())
                .Replace("{StatusOpenTotal}", summary.StatusOpenTotal.ToString())
                .Replace("{StatusCloseTotal}", summary.StatusCloseTotal.ToString())
                .Replace("{StatusTotal}", (summary.StatusOpenTotal + summary.StatusCloseTotal).ToString())
                .Replace("{StatusRows}", BuildStatusRows(summary.Rows))
                .Replace("{SeverityRows}", BuildSeverityRows(summary.Rows));
        }

        /// <summary>
        /// Column order is department, closed, open, then their sum.
        /// </summary>
        private static string BuildStatusRows(List<DepartmentSummary> rows)
        {
            return string.Join(Environment.NewLine, rows.Select(row => $"<tr><td>{Encode(row.DepartmentName)}</td><td>{row.Close}</td><td>{row.Open}</td><td>{row.Close + row.Open}</td></tr>"));
        }

        /// <summary>
        /// Appends a grand total row whose last cell equals {StatusTotal}. An empty list gives only
        /// that row, filled with zeros.
        /// </summary>
        private static string BuildSeverityRows(List<DepartmentSummary> rows)
        {
            string departmentRows = string.Join(Environment.NewLine, rows.Select(row => $"<tr><td>{Encode(row.DepartmentName)}</td><td>{row.SeverityA}</td><td>{row.SeverityB}</td><td>{row.SeverityC}</td><td>{row.Unclassified}</td><td>{row.SeverityTotal}</td></tr>"));
            int totalA = rows.Sum(row => row.SeverityA);
            int totalB = rows.Sum(row => row.SeverityB);
            int totalC = rows.Sum(row => row.SeverityC);
            int totalUnclassified = rows.Sum(row => row.Unclassified);
            return departmentRows + Environment.NewLine + $"<tr style=\"font-weight:bold;background:#56616e;color:#fff\"><td>Grand Total</td><td>{totalA}</td><td>{totalB}</td><td>{totalC}</td><td>{totalUnclassified}</td><td>{totalA + totalB + totalC + totalUnclassified}</td></tr>";
        }

        /// <summary>
        /// Null becomes an empty string, so the template never receives the text "null".
        /// </summary>
        private static string Encode(string value)
        {
            return WebUtility.HtmlEncode(value ?? string.Empty);
        }

        /// <summary>
        /// The single notification is wrapped in a one-element JSON list under the key that the
        /// consumer reads, then published to the topic named in app settings.
        /// </summary>
        private static void SendNotification(SafetyAlertEhsSummaryEmailNotification notification)
        {
            Event data = new Event(Events.SAFETY_ALERT_EHS_SUMMARY_EMAIL_NOTIFICATION.ToString());
            data.Add("SafetyAlertEhsSummaryNotifications", JsonConvert.SerializeObject(new List<SafetyAlertEhsSummaryEmailNotification> { notification }));
            NsqHelper.AddToNSQ(data, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"], true);
        }

        /// <summary>
        /// StatusOpenTotal and StatusCloseTotal are recomputed from Rows each time they are read,
        /// so Rows must not be null when they are.
        /// </summary>
        private class EhsSummary
        {
            public int OpenTotal { get; set; }
            public int CloseTotal { get; set; }
            public List<DepartmentSummary> Rows { get; set; }
            public int StatusOpenTotal => Rows.Sum(row => row.Open);
            public int StatusCloseTotal => Rows.Sum(row => row.Close);
        }

        /// <summary>
        /// The counts are per alert and department pair, not per row; the state and severity counts
        /// each add up to the same number of pairs.
        /// </summary>
        private class DepartmentSummary
        {
            public string DepartmentName { get; set; }
            public int Open { get; set; }
            public int Close { get; set; }
            public int SeverityA { get; set; }
            public int SeverityB { get; set; }
            public int SeverityC { get; set; }
            public int Unclassified { get; set; }
            public int SeverityTotal => SeverityA + SeverityB + SeverityC + Unclassified;
        }
    }
}

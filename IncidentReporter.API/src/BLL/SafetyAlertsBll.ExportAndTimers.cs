/*
 * Turns safety alert data into an export table and a list-page column set, reads values out of
 * checks JSON, and queues timer-engine events for alerts. For export, a fixed column catalogue is
 * filtered against the requested column keys and then filled row by row. The list-page keys come
 * from module-scoped page flags in the organisation preferences, and they match the catalogue
 * aliases, so both paths name columns the same way. Timer publishing builds a source payload from
 * the checks JSON, adding a description, a due date and a link, and hands it to a background
 * publisher. Small helpers reformat dates, move date filters to UTC and build file-name tokens,
 * header labels and three-letter category codes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using IncidentReporter.API.Helpers;
using IncidentReporter.DAL;
using IncidentReporter.DAL.Models;

namespace IncidentReporter.API.BLL
{
    public partial class SafetyAlertsBll : BaseBLL
    {
        /// <summary>
        /// Builds one string column for each catalogue entry whose IsSelected check passes against
        /// the requested keys, then adds one row per export item.
        /// </summary>
        private DataTable ConvertSafetyAlertsToDataTable(
            List<SafetyAlertExportRow> data,
            SafetyAlertListFilter exportFilter,
            string moduleName)
        {
            // A null data list gives a table that has the selected headers and no rows. A null
            // filter or null Columns list passes an empty key list to IsSelected.
            data = data ?? new List<SafetyAlertExportRow>();
            var selectedColumns = exportFilter?.Columns ?? new List<string>();
            // The header follows the module name. For example, "Safety Observations" drops
            // "Safety" and its trailing "s" and becomes "Observation date and time". That header
            // is also listed as an alias, so a requested key equal to it selects the column.
            var timestampColumnName = BuildSafetyAlertTimestampColumnName(moduleName);

            // Each entry pairs a header, a selector over the export row and the alias keys that
            // can select it. Timestamp and due date use the precomputed display string when it is
            // non-blank, and otherwise format the raw date.
            var exportColumns = new List<SafetyAlertExportColumn>
            {
                new SafetyAlertExportColumn("UID", r => r.Uid, new[] { "Uid", "UID", "UID" }),
                new SafetyAlertExportColumn("Created On", r => FormatSafetyAlertExportDateTime(r.CreatedOn), new[] { "CreatedOn", "Created On" }),
                new SafetyAlertExportColumn(timestampColumnName, r => !string.IsNullOrWhiteSpace(r.AlertTimestampDisplay) ? r.AlertTimestampDisplay : FormatSafetyAlertExportDateTime(r.AlertTimestamp), new[] { "AlertTimestamp", timestampColumnName, "Observation date and time", "Observation Date and Time", "Alert Date and Time", "Alert Date & Time", "Alert Date and Time" }),
                new SafetyAlertExportColumn("Site", r => r.LocationName, new[] { "LocationName", "SiteName", "Site" }),
                new SafetyAlertExportColumn("Location", r => r.Location, new[] { "Location", "SubLocation", "SubLocationName" }),
                new SafetyAlertExportColumn("Area", r => r.AreaName, new[] { "AreaName", "Area" }),
                new SafetyAlertExportColumn("Project", r => r.ProjectName, new[] { "ProjectName", "Project" }),
                new SafetyAlertExportColumn("User Type", r => r.UserType, new[] { "UserType" }),
                new SafetyAlertExportColumn("Department", r => r.Departments, new[] { "DepartmentName" }),
                new SafetyAlertExportColumn("Category Name", r => r.CategoryName, new[] { "CategoryName", "Category", "Category Name" }),
                new SafetyAlertExportColumn("Severity", r => r.Severity, new[] { "Severity" }),
                new SafetyAlertExportColumn("Reported By", r => r.ReportedByName, new[] { "ReportedBy", "ReportedByName", "Reported By" }),
                new SafetyAlertExportColumn("Resolved On", r => FormatSafetyAlertExportDateTime(r.ResolvedOn), new[] { "ResolvedOn", "Resolved On" }),
                new SafetyAlertExportColumn("Confirmed On", r => FormatSafetyAlertExportDateTime(r.ResolvedOn), new[] { "ConfirmedOn", "Confirmed On" }),
                new SafetyAlertExportColumn("Resolved By", r => r.ResolvedByName, new[] { "ResolvedBy", "ResolvedByName", "Resolved By" }),
                new SafetyAlertExportColumn("Confirmed By", r => r.ResolvedByName, new[] { "ConfirmedBy", "ConfirmedByName", "Confirmed By" }),
                new SafetyAlertExportColumn("Days to Close", r => r.DaysToClose, new[] { "DaysToClose", "Days to Close" }),
                new SafetyAlertExportColumn("Closed On", r => r.ClosedOn, new[] { "ClosedOn", "Closed On" }),
                new SafetyAlertExportColumn("Due Date", r => !string.IsNullOrWhiteSpace(r.DueDateDisplay) ? r.DueDateDisplay : FormatSafetyAlertExportDateTime(r.DueDate), new[] { "DueDate", "Due Date" }),
                new SafetyAlertExportColumn("Overdue (Days)", r => r.OverdueDays, new[] { "OverdueDays" }),
                new SafetyAlertExportColumn("Assigned To", r => r.AssignedToName, new[] { "AssignedTo", "AssignedToName", "Assigned To" }),
                new SafetyAlertExportColumn("Description", r => r.Description, new[] { "Description", "Description" }),
                new SafetyAlertExportColumn("Logs", r => r.Logs, new[] { "Logs" }),
                new SafetyAlertExportColumn("Status", r => r.AlertState, new[] { "AlertState", "Status", "Status" }),
                new SafetyAlertExportColumn("Pending With", r => r.PendingWith, new[] { "PendingWith", "Pending With" })
            };

            // Filtering keeps catalogue order, so the columns come out in this fixed order however
            // the caller orders its keys.
            var columns = exportColumns
                .Where(column => column.IsSelected(selectedColumns))
                .ToList();

            var table = new DataTable();

            foreach (var column in columns)
            {
                // Columns are added by name with the default string type. Headers must stay
                // distinct, because a DataTable rejects a duplicate column name.
                table.Columns.Add(column.Header);
            }

            foreach (var rowData in data)
            {
                var row = table.NewRow();

                foreach (var column in columns)
                {
                    // A null selector result is stored as an empty string rather than DBNull, so
                    // the cell is blank.
                    row[column.Header] = column.GetValue(rowData) ?? string.Empty;
                }

                table.Rows.Add(row);
            }

            return table;
        }

        /// <summary>
        /// Returns the list-page column keys for one module in display order. Some keys are always
        /// present, some are dropped by the module's "HideColumns" page flag, and some appear only
        /// when a module-scoped boolean flag is on.
        /// </summary>
        private static List<string> GetSafetyAlertListColumnKeys(OrganisationPreferences preferences, int moduleId)
        {
            var hiddenColumns = Utils.GetModuleScopedValueFromPageFlags(
                preferences,
                moduleId,
                "HideColumns",
                new List<string>()) ?? new List<string>();
            // An unset flag reads as false, so these optional columns stay off unless they are
            // switched on.
            Func<string, bool> isAlertEnabled = flag => Utils.GetModuleScopedBooleanFlagFromPageFlags(preferences, moduleId, flag, false);
            // Hidden-column matching ignores case, so "logs" in HideColumns also hides "Logs".
            Func<string, bool> isVisible = columnKey => !hiddenColumns.Contains(columnKey, StringComparer.OrdinalIgnoreCase);

            var columnKeys = new List<string>();

            // Uid, CreatedOn, LocationName, CategoryName, ReportedByName, Description and
            // AlertState are added with no condition, so the result always holds at least these
            // seven keys.
            columnKeys.Add("Uid");
            columnKeys.Add("CreatedOn");
            if (isVisible("AlertTimestamp"))
            {
                columnKeys.Add("AlertTimestamp");
            }
            columnKeys.Add("LocationName");
            if (isAlertEnabled("EnableLocationColumnInSafetyAlertsv2")) columnKeys.Add("Location");
            // Area and Project need both their column flag and the organisation-level visibility
            // of the matching module.
            if (isAlertEnabled("EnableAreaColumnInSafetyAlertsv2") && Utils.IsOrgModuleVisible(preferences, "Areas")) columnKeys.Add("AreaName");
            if (isAlertEnabled("EnableProjectColumnInSafetyAlertsv2") && Utils.IsOrgModuleVisible(preferences, "Projects")) columnKeys.Add("ProjectName");
            if (isAlertEnabled("EnableUserTypeColumnInSafetyAlertsv2")) columnKeys.Add("UserType");
            if (isVisible("DepartmentName")) columnKeys.Add("DepartmentName");
            columnKeys.Add("CategoryName");
            // Severity shows if either flag is on.
            if (isAlertEnabled("EnableSeverityColumnInSafetyAlertsv2") || isAlertEnabled("EnableClosureColumns")) columnKeys.Add("Severity");
            columnKeys.Add("ReportedByName");
            // When the confirmed-column flag is on, ResolvedOn and ResolvedByName are left out
            // whatever HideColumns says, and no other key takes their place here.
            var showConfirmedColumn = isAlertEnabled("EnableConfirmedColumn");
            if (!showConfirmedColumn && isVisible("ResolvedOn"))
            {
                columnKeys.Add("ResolvedOn");
            }
            if (!showConfirmedColumn && isVisible("ResolvedByName"))
            {
                columnKeys.Add("ResolvedByName");
            }
            // These three keys depend only on the hidden list and are added in this fixed order.
            foreach (var columnKey in new[] { "DueDate", "OverdueDays", "AssignedToName" })
            {
                if (isVisible(columnKey))
                {
                    columnKeys.Add(columnKey);
                }
            }
            columnKeys.Add("Description");
            if (isVisible("Logs")) columnKeys.Add("Logs");
            columnKeys.Add("AlertState");
            if (isAlertEnabled("EnablePendingWithColumnInSafetyAlertsv2")) columnKeys.Add("PendingWith");

            return columnKeys;
        }

        /// <summary>
        /// Prefers the names of associated records in the given modules. When the helper returns
        /// blank, it falls back to the first list-page check property whose name matches one of the
        /// labels. It gives null when neither is found.
        /// </summary>
        private static string GetSafetyAlertAssociatedOrCheckValue(SafetyAlertsDbo alert, string[] moduleNames, params string[] listPageCheckLabels)
        {
            var associated = ListPageChecksHelper.GetAssociatedRecordNames(alert.AssociatedModules, moduleNames);
            if (!string.IsNullOrWhiteSpace(associated))
            {
                return associated;
            }

            // If ListPageChecks is not a JToken the cast yields null, and the lookup then returns
            // null.
            return GetSafetyAlertListPageCheckValue(alert.ListPageChecks as JToken, listPageCheckLabels);
        }

        /// <summary>
        /// Trims the value, then replaces each invalid file-name character and each whitespace
        /// character with an underscore. For example, " North Site/A " becomes "North_Site_A". Null
        /// or blank input gives an empty string.
        /// </summary>
        private static string SanitizeFileNameToken(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            var invalidChars = Path.GetInvalidFileNameChars();
            var chars = value.Trim().Select(c => invalidChars.Contains(c) || char.IsWhiteSpace(c) ? '_' : c).ToArray();
            return new string(chars);
        }

        /// <summary>
        /// Builds the timestamp column header from a module name. Blank input, or a name made only
        /// of separators, gives the fixed "Alert Date and Time" label. Any other name gives
        /// "&lt;name&gt; date and time".
        /// </summary>
        private static string BuildSafetyAlertTimestampColumnName(string moduleName)
        {
            if (string.IsNullOrWhiteSpace(moduleName))
            {
                return "Alert Date and Time";
            }

            var tokens = moduleName.Split(new[] { ' ', '-', '_', '(', ')' }, StringSplitOptions.RemoveEmptyEntries).ToList();

            if (tokens.Count == 0)
            {
                return "Alert Date and Time";
            }

            // A leading "Safety" is dropped only when another token follows it, so a name of just
            // "Safety" gives "Safety date and time".
            if (tokens.Count > 1 && string.Equals(tokens[0], "Safety", StringComparison.OrdinalIgnoreCase))
            {
                tokens = tokens.Skip(1).ToList();
            }

            var displayName = string.Join(" ", tokens).Trim();
            if (string.IsNullOrWhiteSpace(displayName))
            {
                displayName = tokens[tokens.Count - 1];
            }

            // One trailing "s" is stripped as a plural, for example "Incidents" becomes
            // "Incident". The length check keeps a lone "s" intact.
            if (displayName.EndsWith("s", StringComparison.OrdinalIgnoreCase) && displayName.Length > 1)
            {
                displayName = displayName.Substring(0, displayName.Length - 1);
            }

            return $"{displayName} date and time";
        }

        /// <summary>
        /// Returns the comma-joined user names linked to checks whose module-association
        /// configuration carries the given actorKey. Null or blank JSON, a null record list,
        /// malformed JSON or an unexpected shape all give an empty string.
        /// </summary>
        private static string ResolveActorUserNames(string checksJson, List<AssociatedModuleRecordDto> associatedRecords, string actorKey)
        {
            if (string.IsNullOrWhiteSpace(checksJson) || associatedRecords == null) return string.Empty;

            JToken parsed;
            try { parsed = JToken.Parse(checksJson); }
            catch (Newtonsoft.Json.JsonException) { return string.Empty; }

            // The checks JSON can be a bare array of sections or an object with a "Sections"
            // array. Any other shape ends the lookup.
            var sections = parsed as JArray ?? (parsed as JObject)?["Sections"] as JArray;
            if (sections == null) return string.Empty;

            var actorCheckIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var section in sections)
            {
                var checks = section["Checks"] as JArray;
                if (checks == null) continue;
                foreach (var check in checks)
                {
                    // Checks without an Id are skipped. The configured key is trimmed and compared
                    // without case, but actorKey itself is used as given.
                    var configActorKey = check["CheckConfiguration"]?["ModuleAssociationConfiguration"]?["actorKey"]?.ToString();
                    var checkId = check["Id"]?.ToString();
                    if (string.IsNullOrWhiteSpace(checkId)) continue;
                    if (string.Equals(configActorKey?.Trim(), actorKey, StringComparison.OrdinalIgnoreCase))
                        actorCheckIds.Add(checkId);
                }
            }

            // Keeps records whose ModuleName is exactly "Users", whose name is non-blank and whose
            // CheckId is in the set. A null CheckId becomes an empty string, which never matches
            // because blank ids were skipped. Distinct is case-sensitive and keeps the order in
            // which names first appear.
            var names = associatedRecords
                .Where(am => am.ModuleName == "Users"
                    && !string.IsNullOrWhiteSpace(am.RecordName)
                    && actorCheckIds.Contains(am.CheckId ?? string.Empty))
                .Select(am => am.RecordName)
                .Distinct()
                .ToList();

            return string.Join(", ", names);
        }

        /// <summary>
        /// Returns the string value of the first property whose trimmed name matches any candidate
        /// key, ignoring case. Array order comes first, then property order. Non-array input, no
        /// keys or no match gives null, and items that are not objects are skipped.
        /// </summary>
        private static string GetSafetyAlertListPageCheckValue(JToken listPageChecks, params string[] candidateKeys)
        {
            if (!(listPageChecks is JArray checksArray) || candidateKeys == null || candidateKeys.Length == 0)
            {
                return null;
            }

            foreach (var token in checksArray)
            {
                if (!(token is JObject item))
                {
                    continue;
                }

                foreach (var property in item.Properties())
                {
                    if (candidateKeys.Any(key => string.Equals(property.Name?.Trim(), key?.Trim(), StringComparison.OrdinalIgnoreCase)))
                    {
                        return property.Value?.ToString();
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Reformats a day-month-name-year date-time, written with a 24-hour or 12-hour clock and
        /// with or without seconds, into a 12-hour form without seconds. For example, a time of
        /// 14:30:15 comes out as 02:30 PM.
        /// </summary>
        private static string FormatSafetyAlertListPageCheckDateTime(string rawValue)
        {
            if (string.IsNullOrWhiteSpace(rawValue))
            {
                return rawValue;
            }

            var supportedFormats = new[]
            {
                "dd-MMM-yyyy HH:mm:ss",
                "dd-MMM-yyyy H:mm:ss",
                "dd-MMM-yyyy HH:mm",
                "dd-MMM-yyyy H:mm",
                "dd-MMM-yyyy hh:mm:ss tt",
                "dd-MMM-yyyy h:mm:ss tt",
                "dd-MMM-yyyy hh:mm tt",
                "dd-MMM-yyyy h:mm tt"
            };

            // Parsing uses the invariant culture, so month abbreviations must be English. Input
            // that is blank or does not parse is returned unchanged.
            if (!DateTime.TryParseExact(rawValue.Trim(), supportedFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
            {
                return rawValue;
            }

            return parsed.ToString("dd-MMM-yyyy hh:mm tt");
        }

        /// <summary>
        /// Changes the filter in place, turning inclusive local calendar days in the organisation
        /// time zone into UTC bounds. For example, in a UTC+5:30 zone the start day's local
        /// midnight becomes 18:30 UTC on the day before.
        /// </summary>
        private void NormalizeDateFilterToUtc(SafetyAlertListFilter filter, TimeZoneInfo orgTimeZone)
        {
            if (filter.StartDate.HasValue)
            {
                var localStart = filter.StartDate.Value.Date;
                // .Date keeps the incoming Kind. ConvertTimeToUtc throws ArgumentException if that
                // Kind conflicts with the zone, such as Utc with a non-UTC zone, so unspecified
                // dates are expected here.
                filter.StartDate = TimeZoneInfo.ConvertTimeToUtc(localStart, orgTimeZone);
            }

            if (filter.EndDate.HasValue)
            {
                var localEnd = filter.EndDate.Value.Date;
                // The end bound is the last tick before the next local midnight, so an inclusive
                // comparison covers the whole end day.
                var localEndExclusive = localEnd.AddDays(1).AddTicks(-1);
                filter.EndDate = TimeZoneInfo.ConvertTimeToUtc(localEndExclusive, orgTimeZone);
            }
        }

        /// <summary>
        /// Builds the event payload and queues a background publish without waiting for it. A null
        /// alert is logged and skipped.
        /// </summary>
        private void PublishSafetyAlertTimerEvent(
            int moduleId,
            SafetyAlertsDbo alert,
            JToken checks,
            string triggerEvent,
            DateTime eventTimeUtc,
            int requestedBy,
            string siteName,
            string emailFooter,
            string userName,
            string action,
            Dictionary<string, List<int>> actorContext = null)
        {
            if (alert == null)
            {
                LogInfo(
                    "Skipping Safety Alert Timer Engine publish because alert payload is null.",
                    null,
                    "PublishSafetyAlertTimerEvent");
                return;
            }

            var generatedLink = string.Empty;
            try
            {
                // GenerateAlertLink throws when the base URL is not configured. The failure is
                // only logged, and the event still goes out with an empty link.
                generatedLink = GenerateAlertLink(alert.OrganisationId, alert.Id);
            }
            catch (Exception ex)
            {
                LogInfo(
                    $"Safety Alert link generation failed for Timer Engine event. AlertId={alert.Id}, Error={ex.Message}",
                    null,
                    "PublishSafetyAlertTimerEvent");
            }

            // The helper creates the base payload first. The assignments below then set each key,
            // replacing any value the base payload already has under the same key.
            var sourcePayload = TimerEngineHelper.CreateChecksSourcePayload(
                "Safety Alerts",
                alert.AlertState,
                action,
                checks,
                actorContext);

            sourcePayload["description"] = GetDescriptionFromChecksInternal(checks);
            sourcePayload["siteName"] = siteName ?? string.Empty;
            sourcePayload["alertLink"] = generatedLink ?? string.Empty;
            sourcePayload["EmailFooter"] = emailFooter ?? string.Empty;
            sourcePayload["UserName"] = userName ?? string.Empty;
            // A due date found in the checks wins over the alert's stored DueDate.
            var dueDate = ResolveSafetyAlertDueDate(checks);
            var effectiveDueDate = dueDate ?? alert.DueDate;
            if (effectiveDueDate.HasValue)
            {
                // ToUniversalTime treats a Local or Unspecified value as server local time. "o"
                // writes the round-trip ISO 8601 form.
                sourcePayload["dueDate"] = effectiveDueDate.Value.ToUniversalTime().ToString("o");
            }

            // A blank trigger falls back to the alert's current state.
            var resolvedTriggerEvent = !string.IsNullOrWhiteSpace(triggerEvent) ? triggerEvent : alert.AlertState;
            LogInfo(
                $"Queueing Safety Alert Timer Engine event. OrgId={alert.OrganisationId}, ModuleId={moduleId}, AlertId={alert.Id}, TriggerEvent={resolvedTriggerEvent}",
                null,
                "PublishSafetyAlertTimerEvent");

            // The zone is always passed as "UTC", so eventTimeUtc must already be in UTC.
            TimerEngineHelper.PublishChecksEventInBackground(
                alert.OrganisationId,
                moduleId,
                alert.Id,
                alert.Uid,
                resolvedTriggerEvent,
                alert.AlertStateTypeId,
                alert.CategoryId,
                alert.SiteId,
                eventTimeUtc,
                "UTC",
                requestedBy,
                sourcePayload);
        }

        /// <summary>
        /// Walks Sections, then each section's Checks, and returns the parsed Value of the first
        /// due-date check whose value parses. A due-date check with a value that does not parse is
        /// passed over and the search goes on. The checks token is expected to be an object that
        /// carries "Sections".
        /// </summary>
        private static DateTime? ResolveSafetyAlertDueDate(JToken checks)
        {
            if (checks == null || checks.Type == JTokenType.Null)
            {
                return null;
            }

            var sections = checks["Sections"] as JArray;
            if (sections == null)
            {
                return null;
            }

            foreach (var section in sections)
            {
                if (section == null || section.Type == JTokenType.Null)
                {
                    continue;
                }

                var sectionChecks = section["Checks"] as JArray;
                if (sectionChecks == null)
                {
                    continue;
                }

                foreach (var item in sectionChecks)
                {
                    if (item == null || item.Type == JTokenType.Null)
                    {
                        continue;
                    }

                    var checkName = item["Check"]?.ToString();
                    if (!IsSafetyAlertDueDateCheck(checkName))
                    {
                        continue;
                    }

                    var parsedDueDate = ParseSafetyAlertDueDate(item["Value"]?.ToString());
                    if (parsedDueDate.HasValue)
                    {
                        return parsedDueDate.Value;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Matches exactly three labels, ignoring case but not surrounding spaces.
        /// </summary>
        private static bool IsSafetyAlertDueDateCheck(string checkName)
        {
            if (string.IsNullOrWhiteSpace(checkName))
            {
                return false;
            }

            return string.Equals(checkName, "Due date", StringComparison.OrdinalIgnoreCase)
                || string.Equals(checkName, "Due date & time", StringComparison.OrdinalIgnoreCase)
                || string.Equals(checkName, "Target Date and Time", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Tries the fixed formats first, then a general parse under the invariant culture, and
        /// returns null when both fail. AssumeLocal gives values without an offset the Local kind.
        /// </summary>
        private static DateTime? ParseSafetyAlertDueDate(string checkValue)
        {
            if (string.IsNullOrWhiteSpace(checkValue))
            {
                return null;
            }

            var supportedFormats = new[]
            {
                "dd-MM-yyyy",
                "dd-MMM-yyyy",
                "dd-MMM-yyyy HH:mm:ss",
                "dd-MMM-yyyy HH:mm",
                "dd-MM-yyyy HH:mm:ss",
                "dd-MM-yyyy HH:mm",
                "yyyy-MM-dd",
                "yyyy-MM-dd HH:mm:ss",
                "yyyy-MM-ddTHH:mm:ss",
                "yyyy-MM-ddTHH:mm:ss.fff",
                "o"
            };

            if (DateTime.TryParseExact(
                    checkValue,
                    supportedFormats,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeLocal,
                    out var parsed))
            {
                return parsed;
            }

            // The fallback accepts whatever the invariant culture can read, such as month-first
            // dates with slashes.
            if (DateTime.TryParse(
                    checkValue,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeLocal,
                    out var fallbackParsed))
            {
                return fallbackParsed;
            }

            return null;
        }

        /// <summary>
        /// Appends the edit route and alert id to the organisation's configured portal base URL,
        /// and throws when that URL is blank.
        /// </summary>
        private string GenerateAlertLink(int orgId, int alertId)
        {
            var baseUrl = PortalLinkHelper.PortalLink("SAFETY_ALERT_BASE_URL", orgId);
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                throw new Exception("SAFETY_ALERT_BASE_URL is not configured.");
            }

            return $"{baseUrl}/#/safety-alerts-v2/edit-safety-alert-v2/{alertId}";
        }

        /// <summary>
        /// Returns the value under the key when it is a JSON string. Blank JSON, a missing key or a
        /// non-string value gives a fixed fallback string.
        /// </summary>
        private string GetValueFromAdditionalSettings(string additionalSettingsJson, string key)
        {
            if (!string.IsNullOrWhiteSpace(additionalSettingsJson))
            {
                // Malformed JSON or a non-object root throws here, and nothing in this method
                // catches it.
                JToken additionalSettings = JObject.Parse(additionalSettingsJson);

                JToken token = additionalSettings?[key];

                if (token != null && token.Type == JTokenType.String)
                {
                    return token.ToString();
                }
            }

            return "TELMEVO Team";
        }

        /// <summary>
        /// Builds a three-letter code from the first letters of letter-only words. For example,
        /// "Slip-and-Trip Hazard" gives SLIP, AND, TRIP, HAZARD, then "SATH", then "SAT". "Fire
        /// (Electrical)" gives "FE", padded to "FEX".
        /// </summary>
        private string GenerateCategoryCode(string categoryName)
        {
            if (string.IsNullOrWhiteSpace(categoryName))
            {
                return "GEN";
            }

            // Split category name by spaces, hyphens, or underscores
            var words = categoryName.ToUpperInvariant().Split(new[] { ' ', '-', '_', '(', ')' }, StringSplitOptions.RemoveEmptyEntries)
                                   .Where(x => x.All(char.IsLetter))
                                   .ToList();

            // Words with digits or symbols are dropped first, so "Zone 5 Spill" gives "ZSX", and a
            // name with no letter-only word gives "GEN", the same as blank input.
            if (words.Count == 0)
            {
                return "GEN";
            }

            // Take first character of each word
            var firstChars = string.Concat(words.Select(x => x[0])).Trim();

            // Ensure exactly 3 characters
            if (firstChars.Length >= 3)
            {
                return firstChars.Substring(0, 3);
            }

            // Pad with X to reach 3 characters
            while (firstChars.Length < 3)
            {
                firstChars += "X";
            }

            return firstChars;
        }
    }
}

/*
 * Builds export files for safety alerts and returns the file's relative path in a BaseResponse.
 * The single-alert export loads the organisation, module and alert, then parses the alert's action
 * checks to find a resolved time. It collects user IDs from "module-association" check fields and
 * assembles a SafetyAlertExportDBO. It tries a JsReport render first, falls back to
 * SafetyAlertPDFHelper, and uploads the result to S3. The list export gathers filtered rows batch
 * by batch and tries a JsReport list render, falling back to an Excel file. The private helpers
 * derive closure dates, durations and severity from the ActionsTaken entries and list-page checks.
 */
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.SafetyAlerts;
using IncidentReporter.DAL.Repositories;
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Web;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using IncidentReporter.DAL.Helpers;

namespace IncidentReporter.API.BLL
{
    public partial class SafetyAlertsBll : BaseBLL
    {
        /// <summary>
        /// On success, Data.ExportResponse.FilePath holds the path relative to the site root. A
        /// missing organisation, a missing alert or any exception gives Error status with a message
        /// instead.
        /// </summary>
        public async Task<BaseResponse> ExportSafetyAlertPDFAsync(int orgId, int alertId)
        {
            // Fail is only the starting value, because every exit path below sets its own status.
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                var organisationRepo = new OrganisationRepo(_connectionString);
                var organisation = await organisationRepo.GetOrgById(orgId);

                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.Status = ResponseStatus.Error;
                    return response;
                }
                
                // A missing banner becomes an empty string, so the fallback PDF helper never
                // receives null.
                string orgBannerPath = organisation.OrganisationBanner ?? string.Empty;
                string orgName = organisation.OrganisationName;
                // The module ID is looked up by its fixed name and scopes both the alert query and
                // the file-extension lookup.
                var safetyAlertsModuleId = new TaltetorRepo(_connectionString).GetMimetoModuleIdByModuleName("Safety Alerts");
                var customModuleName = new TaltetorRepo(_connectionString).GetCustomNameForModuleByModuleName(orgId, "Safety Alerts");
                // If the organisation has no custom module name, the default is used, and it later
                // becomes part of the file name prefix.
                if (string.IsNullOrWhiteSpace(customModuleName)) { customModuleName = "Safety Alerts"; }
                var alert = await _safetyAlertsRepo.GetSafetyAlertsDetailsByIdAsync(orgId, safetyAlertsModuleId, alertId);

                if (alert == null)
                {
                    response.Message = "Safety alert not found by given ID";
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                // This time zone is passed both to the file name builder and to the fallback PDF
                // helper.
                var timeZone = new OrganisationRepo(_connectionString).GetTimeZoneByOrgId(orgId);
                DateTime? alertTimestamp = null;
                // The timestamp is stored as a string and parsed with the invariant culture. A
                // blank or unparsable value leaves alertTimestamp null, which makes Time empty
                // below.
                if (!string.IsNullOrWhiteSpace(alert.AlertTimestamp) && DateTime.TryParse(alert.AlertTimestamp, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var parsedTimestamp))
                {
                    alertTimestamp = parsedTimestamp;
                }
                // The raw Uid string is still used for ReportNo and the file name; only a valid
                // GUID is copied into Details.Uid.
                bool uidParsed = Guid.TryParse(alert.Uid, out var parsedUid);

                string transitionHistoryJson = await _safetyAlertsRepo.GetSafetyAlertTransitionHistoryAsync(alertId, orgId);

                // Deserialize ActionChecksString into ActionChecks JToken
                if (!string.IsNullOrWhiteSpace(alert.ActionChecksString) && alert.ActionChecksString != "null")
                {
                    // The literal text "null" is skipped above, and malformed JSON sets
                    // ActionChecks to null so the export continues. If the string is blank,
                    // ActionChecks keeps whatever value it already had.
                    try { alert.ActionChecks = JToken.Parse(alert.ActionChecksString); }
                    catch (Newtonsoft.Json.JsonException) { alert.ActionChecks = null; }
                }

                // Derive Resolved On from the actionsTaken Resolved entry
                var resolvedEntry = GetActionCheckByState(alert.ActionChecks, "Resolved");
                // Uses the last "Resolved" entry and prefers Timestamp over ActedOn, which is the
                // reverse of the order in InjectClosureFields. A missing entry or field yields
                // null, so alert.ResolvedOn is used later.
                DateTime? resolvedOn = (DateTime?)resolvedEntry?["Timestamp"] ?? (DateTime?)resolvedEntry?["ActedOn"];

                // Resolve user IDs from the alert's Checks module-association fields
                var _ModuleAssociationUserMap = new Dictionary<int, string>();
                // Fills a map from user ID to display name, which goes into Details.UserIdNameMap
                // for the renderers.
                if (!string.IsNullOrWhiteSpace(alert.Checks))
                {
                    // Any parse or lookup failure in this block is swallowed, leaving the map
                    // empty or partly filled while the export continues.
                    try
                    {
                        // Holds distinct positive association IDs gathered from both plain checks
                        // and table checks.
                        var checksHasAssoc = new HashSet<int>();
                        var _ChecksJson = JObject.Parse(alert.Checks);
                        // If Sections is missing or is not an array, an empty array is used and no
                        // IDs are collected.
                        var _Sections = _ChecksJson["Sections"] as JArray ?? new JArray();
                        foreach (var _Sec in _Sections)
                        {
                            // Regular checks
                            var _Checks = _Sec["Checks"];
                            if (_Checks != null && _Checks.Type == JTokenType.Array)
                            {
                                foreach (var _Chk in _Checks)
                                {
                                    // A check counts when its Type is "module-association" and its
                                    // Value parses to a positive int. For example, Value "42" adds
                                    // 42, while "0" or "abc" is ignored.
                                    if (_Chk["Type"]?.ToString() == "module-association" &&
                                        int.TryParse(_Chk["Value"]?.ToString(), out int _AssocId) && _AssocId > 0 && !checksHasAssoc.Contains(_AssocId))
                                        checksHasAssoc.Add(_AssocId);
                                }
                            }

                            // Table config checks
                            var _Rows = _Sec["TableConfig"]?["Rows"];
                            // Table sections describe their check columns separately from the row
                            // data, so both parts must be arrays before any rows are read.
                            var _CheckCols = _Sec["TableConfig"]?["CheckConfiguration"]?["columnsItems"];
                            if (_Rows != null && _Rows.Type == JTokenType.Array &&
                                _CheckCols != null && _CheckCols.Type == JTokenType.Array)
                            {
                                var _AssocKeys = new HashSet<string>();
                                // Column indexes start at 1 and count every column, so a
                                // module-association column in third position is read from the row
                                // key "check_3".
                                int _ColIdx = 1;
                                foreach (var _Col in _CheckCols)
                                {
                                    if (_Col["type"]?.ToString() == "module-association")
                                        _AssocKeys.Add("check_" + _ColIdx);

                                    _ColIdx++;
                                }
                                foreach (var _Row in _Rows)
                                {
                                    // For each row, every association column key is read, and
                                    // values that parse to a positive int are added to the set.
                                    foreach (var key in _AssocKeys)
                                    if (int.TryParse(_Row[key]?.ToString(), out int _RowAssocId) && _RowAssocId > 0)
                                        if (!checksHasAssoc.Contains(_RowAssocId))
                                            checksHasAssoc.Add(_RowAssocId);
                                }
                            }
                        }

                        if (checksHasAssoc.Any())
                        {
                            // All collected IDs are resolved in a single repository call, and only
                            // when at least one ID was found.
                            var _Users = new UsersRepo(_connectionString).GetUserNamesByIds(checksHasAssoc);
                            // Users with no ID or a blank display name are left out; if an ID
                            // repeats, the later name overwrites the earlier one.
                            foreach (var _U in _Users)
                                if (_U.Id.HasValue && !string.IsNullOrWhiteSpace(_U.DisplayName))
                                    _ModuleAssociationUserMap[_U.Id.Value] = _U.DisplayName;
                        }
                    }
                    catch { /* non-critical */ }
                }

                // This single DBO feeds both the JsReport payload and the fallback PDF helper.
                // ResolvedOn prefers the value derived from the action checks over the stored
                // column. Time uses the 24-hour "HH:mm" format, and assignee names are joined with
                // ", ".
                var exportData = new SafetyAlertExportDBO
                {
                    Details = new SafetyAlertDetailsDBO
                    {
                        AlertId = alert.Id,
                        ConfigChecks = alert.Checks,
                        TransitionHistory = transitionHistoryJson,
                        SafetyAlertType = alert.CategoryName,
                        CategoryId = alert.CategoryId,
                        OrganisationId = orgId,
                        SiteName = alert.LocationName,
                        Uid = uidParsed ? parsedUid : (Guid?)null,
                        CreatedOn = alert.CreatedOn,
                        ModifiedOn = alert.ModifiedOn,
                        ReportNo = alert.Uid,
                        DateObservedIdentified = alertTimestamp,
                        Time = alertTimestamp.HasValue ? alertTimestamp.Value.ToString("HH:mm") : string.Empty,
                        ProjectSite = alert.LocationName,
                        OrganisationName = organisation.OrganisationName,
                        DueDate = !string.IsNullOrWhiteSpace(alert.DueDate) ? DateTime.Parse(alert.DueDate) : (DateTime?)null,
                        AssignedToName = alert.AssignedTo != null ? string.Join(", ", alert.AssignedTo.Select(a => a.UserName)) : null,
                        ResolvedOn = resolvedOn ?? alert.ResolvedOn,
                        ReportedByMobileNumber = alert.ReportedByMobileNumber,
                        RaisedByName = alert.ReportedByName,
                        StatusName = alert.AlertState,
                        UserIdNameMap = _ModuleAssociationUserMap
                    }
                };

                // Export files are written under this configured folder, which is resolved against
                // the application root.
                var exportsFolder = ConfigurationManager.AppSettings["SAFETY_ALERT_EXPORTS_FOLDER"];
                // The file extension is configured per organisation, module and alert category.
                var ext = await JsReportPdfExportHelper.GetConfiguredFileExtensionAsync(_connectionString, orgId, safetyAlertsModuleId, alert.CategoryId, null);
                var tokenSafe = SanitizeFileNameToken(customModuleName);
                // The sanitised custom module name becomes the middle part of the file name
                // prefix; an empty token falls back to a generic SafetyAlert prefix.
                var reportType = string.IsNullOrWhiteSpace(tokenSafe) ? "TELMEVO_SafetyAlert_" : $"TELMEVO_{tokenSafe}_";
                // Slashes in the Uid are replaced with underscores so they cannot add extra folder
                // levels to the path.
                var relativePath = Path.Combine(exportsFolder, JsReportPdfExportHelper.BuildExportFileName(reportType, alert.Uid.ToString().Replace("/", "_"), alert.CategoryName, ext, timeZone));
                // Maps the "~"-rooted relative path to a physical server path, which needs an
                // active HttpContext.
                var filePath = HttpContext.Current.Server.MapPath(Path.Combine("~", relativePath));

                // If ToToken returns null, an empty JObject is used so the association-name lookup
                // and the payload builder still receive a token.
                var checksToken = InspectionV2JsReportPayloadBuilder.ToToken(alert.Checks) ?? new JObject();
                var moduleAssociationNameMap = await ModuleAssociationHelper.GetAssociatedEntityNamesFromChecksAsync(_connectionString, checksToken).ConfigureAwait(false);

                var associatedActionTrackers = await JsReportPdfExportHelper.GetAssociatedActionTrackersAsync(_connectionString, orgId, alertId, safetyAlertsModuleId).ConfigureAwait(false);
                // The payload is passed as a factory and built by the switch helper when it
                // renders. A false return means no JsReport output was produced, and the code
                // falls back below.
                var rendered = await PdfExportSwitchHelper.TryRenderPdfViaJsReportAsync(
                    _connectionString,
                    orgId,
                    safetyAlertsModuleId,
                    alert.CategoryId,
                    () => JsReportDataPayloadHelper.BuildSafetyAlertPayloadAsync(
                        checksToken,
                        alert.Checks,
                        exportData.Details.ConfigChecks,
                        moduleAssociationNameMap,
                        organisation,
                        exportData,
                        associatedActionTrackers,
                        alert.CategoryId,
                        transitionHistoryJson),
                    filePath,
                    message => LogInfo(message, null, nameof(ExportSafetyAlertPDFAsync)),
                    exception => LogError(exception, null, nameof(ExportSafetyAlertPDFAsync))).ConfigureAwait(false);

                if (!rendered)
                {
                    // The fallback writes to the same filePath, so the upload and the returned
                    // path do not depend on which renderer ran.
                    await SafetyAlertPDFHelper.ExportSafetyAlertPDFAsync(
                        exportData,
                        orgBannerPath,
                        orgName,
                        filePath,
                        timeZone).ConfigureAwait(false);
                }

                // The local file is uploaded under the same relative path that the caller
                // receives.
                AttachmentsHelper.UploadFileToS3(filePath, relativePath);

                response.Data = new BaseResponseData
                {
                    ExportResponse = new ExportResponse
                    {
                        FilePath = relativePath
                    }
                };
                response.Status = ResponseStatus.Success;
                response.Message = "Safety alert exported successfully.";
            }
            catch (Exception ex)
            {
                // The exception itself is only logged, and the caller gets a generic message.
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(ExportSafetyAlertPDFAsync));
            }

            return response;
        }

        /// <summary>Walks the alerts list and attaches ClosedOn, DaysToClose and Severity.</summary>
        private static void InjectClosureFields(List<SafetyAlertsDbo> alerts, string timeZoneId, List<string> finalActionNames)
        {
            // Each alert is handled on its own. An exception on one alert leaves any fields not
            // yet set unchanged and moves on to the next alert.
            foreach (var alert in alerts)
            {
                try
                {
                    // Read the ActionChecks as a JToken
                    var rawToken = alert.ActionChecks as JToken;

                    // Derive Resolved time from the latest entry among the final actions
                    var finalActionEntry = ActionChecksHelper.GetLatestActionByNames(rawToken, finalActionNames);
                    // Uses the latest entry among the configured final action names and prefers
                    // ActedOn over Timestamp.
                    DateTime? resolvedUtcDate = (DateTime?)finalActionEntry?["ActedOn"] ?? (DateTime?)finalActionEntry?["Timestamp"];

                    if (resolvedUtcDate.HasValue)
                    {
                        // The stored time is treated as UTC and converted to the organisation's
                        // zone. It is shown as day, short month name and year, followed by a
                        // 12-hour time with AM/PM.
                        var localResolved = IncidentReporter.DAL.Helpers.TimeConverter.LocalTime(resolvedUtcDate.Value, timeZoneId);
                        alert.ClosedOn = localResolved.ToString("dd-MMM-yyyy hh:mm tt");
                    }


                    // Derive creation time from the "Assigned" entry
                    var assignedEntry = GetActionCheckByState(rawToken, "Assigned");
                    // The start time comes from the last "Assigned" entry that
                    // GetActionCheckByState finds.
                    DateTime? createdUtcDate = (DateTime?)assignedEntry?["ActedOn"] ?? (DateTime?)assignedEntry?["Timestamp"];

                    if (createdUtcDate.HasValue && resolvedUtcDate.HasValue)
                    {
                        var resolvedUtc = resolvedUtcDate.Value;
                        var createdUtc = createdUtcDate.Value;
                        // DaysToClose is set only when the resolved time is strictly after the
                        // assigned time; otherwise it is left untouched.
                        if (resolvedUtc > createdUtc)
                        {
                            // For example, a 37-hour gap has TotalDays of about 1.54, which
                            // formats as "1 day 13 hours".
                            alert.DaysToClose = FormatDuration(resolvedUtc - createdUtc);
                        }
                    }

                    // Severity is read from the alert's list-page checks, not from its action
                    // checks.
                    alert.Severity = GetSafetyAlertListPageCheckValue(alert.ListPageChecks as JToken, "Severity");
                }
                catch (Exception)
                {
                    // Leave fields null on unexpected parse errors; do not break the export
                }
            }
        }

        /// <summary>Formats a TimeSpan into a human-readable string (e.g. "1 day 13 hours").</summary>
        private static string FormatDuration(TimeSpan span)
        {
            // A zero or negative span returns the same placeholder as a span too short to produce
            // any part.
            if (span <= TimeSpan.Zero)
            {
                return "< 1 minute";
            }

            // Days are truncated from TotalDays, while Hours and Minutes are the remainders within
            // the last day and hour. For 1 day 13 h 20 m this gives 1, 13 and 20.
            int totalDays = (int)span.TotalDays;
            int hours = span.Hours;
            int minutes = span.Minutes;

            var parts = new List<string>();

            if (totalDays > 0)
            {
                parts.Add(totalDays == 1 ? "1 day" : $"{totalDays} days");
            }

            if (hours > 0)
            {
                parts.Add(hours == 1 ? "1 hour" : $"{hours} hours");
            }

            // Minutes are shown only for spans under a day, so 1 day 13 h 20 m becomes "1 day 13
            // hours", while 2 h 5 m becomes "2 hours 5 minutes".
            if (minutes > 0 && totalDays == 0)
            {
                parts.Add(minutes == 1 ? "1 minute" : $"{minutes} minutes");
            }

            // A positive span under a minute, such as 40 seconds, produces no parts and falls
            // through to here.
            if (parts.Count == 0)
            {
                return "< 1 minute";
            }

            return string.Join(" ", parts);
        }

        /// <summary>
        /// Returns the most-recent entry from the alert's ActionChecks ActionsTaken array
        /// whose StateName equals <paramref name="stateName"/>, or null if not found.
        /// </summary>
        private static JToken GetActionCheckByState(JToken actionChecks, string stateName)
        {
            // A missing, non-array or empty ActionsTaken gives null.
            var actionsTakenToken = actionChecks?["ActionsTaken"] as JArray;
            if (actionsTakenToken == null || actionsTakenToken.Count == 0)
            {
                return null;
            }

            // Walking from the end means the match closest to the end of the array wins. The
            // comparison ignores case, and entries with no StateName never match.
            foreach (JToken item in actionsTakenToken.Reverse())
            {
                var itemState = item["StateName"]?.ToString();
                if (string.Equals(itemState, stateName, StringComparison.OrdinalIgnoreCase))
                {
                    return item;
                }
            }

            return null;
        }

        /// <summary>
        /// Exports every alert that matches the filter as one file. JsReport is tried first and an
        /// Excel workbook is the fallback. The response has the same shape as the single-alert
        /// export.
        /// </summary>
        public async Task<BaseResponse> ExportSafetyAlertsAsync(int orgId, SafetyAlertListFilter filter)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                var organisationRepo = new OrganisationRepo(_connectionString);
                var organisation = await organisationRepo.GetOrgById(orgId);

                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                var safetyAlertsModuleId = new TaltetorRepo(_connectionString).GetMimetoModuleIdByModuleName("Safety Alerts");
                var moduleRepo = new TaltetorRepo(_connectionString);
                // The custom name is looked up under "Safety Alert". If it is blank, the module's
                // own name is used, and that name appears in the Excel helper and in the success
                // message.
                var safetyAlertDisplayName = moduleRepo.GetCustomNameForModuleByModuleName(orgId, "Safety Alert");
                if (string.IsNullOrWhiteSpace(safetyAlertDisplayName))
                {
                    safetyAlertDisplayName = await new UsersRepo(_connectionString).GetModuleNameById(safetyAlertsModuleId);
                }

                var rows = new List<SafetyAlertExportRow>();
                string timeZoneId = null;
                // The repository delivers results in batches, and this callback keeps every row in
                // memory. The first non-null time zone reported by any batch is the one kept.
                await _safetyAlertsRepo.ProcessAllSafetyAlertsForExportAsync(
                    orgId,
                    safetyAlertsModuleId,
                    filter,
                    batch =>
                    {
                        timeZoneId = timeZoneId ?? batch.TimeZoneId;
                        rows.AddRange(batch.Rows);
                        return Task.CompletedTask;
                    });

                // An empty result counts as Success but has no Data, so the caller gets a message
                // and no file path.
                if (rows.Count == 0)
                {
                    response.Message = "No records found matching the given filter.";
                    response.Status = ResponseStatus.Success;
                    return response;
                }

                var orgDateTime = organisationRepo.GetOrganisationDateTimeByOrgId(orgId);
                var exportsFolder = ConfigurationManager.AppSettings["SAFETY_ALERT_EXPORTS_FOLDER"];
                // The name has no extension; each export path adds its own. The timestamp is in
                // server local time, to the millisecond.
                var fileName = $"Safety_Alerts_{DateTime.Now:yyyyMMddHHmmssfff}";

                if (string.IsNullOrWhiteSpace(exportsFolder))
                {
                    // This is caught below and reported as a generic Error response.
                    throw new InvalidOperationException("SAFETY_ALERT_EXPORTS_FOLDER appsetting is not configured.");
                }

                var jsReportResponse = await TryExportSafetyAlertsViaJsReportAsync(orgId, safetyAlertsModuleId, safetyAlertDisplayName, rows, filter, timeZoneId, orgDateTime, exportsFolder, fileName);
                // A non-null response means JsReport has already rendered and uploaded the file,
                // so the Excel path is skipped.
                if (jsReportResponse != null)
                {
                    return jsReportResponse;
                }

                var excelFileHelper = new SafetyAlertsListExcelFileHelper(exportsFolder, safetyAlertDisplayName);
                // The Excel helper picks the file's extension and location and returns the
                // relative path, which is then mapped and uploaded like the PDF.
                var relativePath = excelFileHelper.GenerateSafetyAlertsListExcel(rows, fileName);
                var fullPath = HttpContext.Current.Server.MapPath(System.IO.Path.Combine("~", relativePath));

                AttachmentsHelper.UploadFileToS3(fullPath, relativePath);

                response.Data = new BaseResponseData
                {
                    ExportResponse = new ExportResponse
                    {
                        FilePath = relativePath
                    }
                };
                response.Status = ResponseStatus.Success;
                // The plural is formed by appending "s" to the display name.
                response.Message = $"{safetyAlertDisplayName}s exported successfully.";
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(ExportSafetyAlertsAsync));
            }

            return response;
        }

        /// <summary>
        /// Returns null when JsReport did not render, which tells the caller to fall back to Excel.
        /// On success it uploads the file and returns a Success response with only the path,
        /// without setting a message.
        /// </summary>
        private async Task<BaseResponse> TryExportSafetyAlertsViaJsReportAsync(
            int orgId,
            int moduleId,
            string moduleDisplayName,
            List<SafetyAlertExportRow> exportRows,
            SafetyAlertListFilter filter,
            string timeZoneId,
            DateTime orgDateTime,
            string exportsFolder,
            string fileName)
        {
            // Category 0 is passed because a list export covers alerts from any category.
            var fileExt = await JsReportPdfExportHelper.GetConfiguredFileExtensionAsync(_connectionString, orgId, moduleId, 0, null);
            var relativePath = Path.Combine(exportsFolder, $"{fileName}{fileExt}");
            var fullPath = HttpContext.Current.Server.MapPath(Path.Combine("~", relativePath));
            var organisationRepo = new OrganisationRepo(_connectionString);
            var organisation = await organisationRepo.GetOrgById(orgId);

            // Passing null for the info logger means only exceptions from the render are logged.
            var rendered = await PdfExportSwitchHelper.TryRenderListViaJsReportAsync(
                _connectionString,
                orgId,
                moduleId,
                () => JsReportDataPayloadHelper.BuildSafetyAlertListPayloadAsync(
                    filter,
                    orgDateTime,
                    timeZoneId,
                    organisation,
                    BuildSafetyAlertListRecords(exportRows)),
                fullPath,
                null,
                exception => LogError(exception, null, nameof(TryExportSafetyAlertsViaJsReportAsync))).ConfigureAwait(false);

            if (!rendered)
            {
                return null;
            }

            AttachmentsHelper.UploadFileToS3(fullPath, relativePath);

            return new BaseResponse(ResponseStatus.Success)
            {
                Data = new BaseResponseData
                {
                    ExportResponse = new ExportResponse
                    {
                        FilePath = relativePath
                    }
                }
            };
        }

        /// <summary>
        /// Flattens each row into a JObject for the list payload. Null strings become empty strings
        /// and dates become display text. A null list gives an empty array.
        /// </summary>
        private static JArray BuildSafetyAlertListRecords(List<SafetyAlertExportRow> exportRows)
        {
            var records = new JArray();

            foreach (var row in exportRows ?? new List<SafetyAlertExportRow>())
            {
                // The precomputed display strings for AlertTimestamp and DueDate are preferred
                // over formatting the raw dates. Checks are reduced with BuildSlimChecks.
                records.Add(new JObject
                {
                    ["Uid"] = row.Uid ?? string.Empty,
                    ["CategoryName"] = row.CategoryName ?? string.Empty,
                    ["LocationName"] = row.LocationName ?? string.Empty,
                    ["Location"] = row.Location ?? string.Empty,
                    ["Description"] = row.Description ?? string.Empty,
                    ["ReportedByName"] = row.ReportedByName ?? string.Empty,
                    ["ReportedByDesignation"] = row.ReportedByDesignation ?? string.Empty,
                    ["Departments"] = row.Departments ?? string.Empty,
                    ["AssignedToName"] = row.AssignedToName ?? string.Empty,
                    ["AlertState"] = row.AlertState ?? string.Empty,
                    ["PendingWith"] = row.PendingWith ?? string.Empty,
                    ["ResolvedByName"] = row.ResolvedByName ?? string.Empty,
                    ["CreatedOn"] = FormatSafetyAlertExportDateTime(row.CreatedOn),
                    ["ModifiedOn"] = FormatSafetyAlertExportDateTime(row.ModifiedOn),
                    ["ResolvedOn"] = FormatSafetyAlertExportDateTime(row.ResolvedOn),
                    ["AlertTimestamp"] = !string.IsNullOrWhiteSpace(row.AlertTimestampDisplay)
                        ? row.AlertTimestampDisplay
                        : FormatSafetyAlertExportDateTime(row.AlertTimestamp),
                    ["DueDate"] = !string.IsNullOrWhiteSpace(row.DueDateDisplay)
                        ? row.DueDateDisplay
                        : FormatSafetyAlertExportDateTime(row.DueDate),
                    ["Checks"] = JsReportListExportHelper.BuildSlimChecks(row.Checks),
                    ["DaysToClose"] = row.DaysToClose ?? string.Empty,
                    ["ClosedOn"] = row.ClosedOn ?? string.Empty,
                    ["Severity"] = row.Severity ?? string.Empty
                });
            }

            return records;
        }

        private static string FormatSafetyAlertExportDateTime(DateTime value)
        {
            // An unset DateTime, which is default(DateTime), is shown as an empty cell. Any other
            // value uses the same 12-hour pattern as ClosedOn.
            return value == default ? string.Empty : value.ToString("dd-MMM-yyyy hh:mm tt");
        }

    }
}

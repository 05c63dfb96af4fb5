/*
 * Exports an organisation's safety alerts to a downloadable file. The filter is scoped to the
 * organisation, the alerts are fetched and enriched, and each alert is flattened into a
 * SafetyAlertExportRow with times in the organisation's time zone. Module settings can append
 * extra columns such as confirmation, closure and location. The rows go first to the JsReport
 * router, and if it returns null they are written to a spreadsheet under the configured exports
 * folder and uploaded to S3. The caller gets back a BaseResponse carrying either the file path or
 * a failure message.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using IncidentReporter.DAL.Helpers;

namespace IncidentReporter.API.BLL
{
    /// <summary>
    /// Safety Alerts BLL.
    /// </summary>
    public partial class SafetyAlertsBll : BaseBLL
    {
        #region Safety Alert Export

        /// <summary>
        /// Returns whatever the JsReport router returns, and ExportSafetyAlertsAsync treats null as
        /// the signal to use its own spreadsheet export instead. The org data helper is initialised
        /// and the organisation is loaded before the router is called, because the buildData
        /// callback reads the organisation through its closure.
        /// </summary>
        private async Task<BaseResponse> TryExportSafetyAlertsViaJsReportAsync(
            int orgId,
            int moduleId,
            string moduleDisplayName,
            List<SafetyAlertExportRow> exportRows,
            SafetyAlertListFilter filter,
            string timeZoneId,
            DateTime orgDateTime,
            string exportFilePath,
            string exportFileName)
        {
            await new TaltetorDataHelper().InitialiseAsync(orgId);
            var organisation = await new OrganisationRepo(_conn).GetOrganisationById(orgId);

            var baseResponse = await JsReportExportRouter.TryExportAsync(
                orgId,
                moduleId,
                exportFilePath,
                exportFileName,
                buildData: () =>
                {
                    // Report header data. A null organisation, module name or time zone becomes an
                    // empty string rather than a missing field. SelectedColumns reflects
                    // filter.Columns after the caller has appended any flag-driven columns.
                    var data = new JObject
                    {
                        ["OrganisationId"] = orgId,
                        ["OrganisationName"] = organisation?.OrganisationName ?? string.Empty,
                        ["OrganisationBanner"] = organisation?.OrganisationBanner ?? string.Empty,
                        ["ModuleCustomName"] = moduleDisplayName ?? string.Empty,
                        ["TimeZone"] = timeZoneId ?? string.Empty,
                        ["GeneratedOn"] = orgDateTime.ToString("dd-MMM-yyyy hh:mm tt"),
                        ["TotalRecords"] = exportRows.Count,
                        ["SelectedColumns"] = (filter?.Columns != null)
                            ? JArray.FromObject(filter.Columns)
                            : new JArray()
                    };

                    // The list title is always the fixed "Safety Alerts". The organisation's
                    // custom module name travels separately in ModuleCustomName.
                    var payload = JsReportListExportHelper.BuildListPayload(
                        "Safety Alerts",
                        data,
                        BuildSafetyAlertListRecords(exportRows));

                    // Its return value is not used, so it is called only for its effect on payload
                    // before the payload is handed back.
                    JsReportNormaliser.NormaliseMediaUrls(payload);
                    // The payload is built synchronously, and Task.FromResult wraps it to fit the
                    // callback's Task-returning shape.
                    return Task.FromResult(payload);
                }
            );

            return baseResponse;
        }

        /// <summary>
        /// Any exception is caught and turned into an Error response with a generic message. A
        /// filter that matches nothing returns Fail with "No records found." and writes no file.
        /// </summary>
        public async Task<BaseResponse> ExportSafetyAlertsAsync(
            SafetyAlertListFilter filter,
            int orgId)
        {
            var baseResponse = new BaseResponse(ResponseStatus.Fail);

            try
            {
                // A null filter is allowed and means no restrictions beyond the organisation. The
                // caller's object is mutated from here on, including its Columns list.
                if (filter == null) filter = new SafetyAlertListFilter();
                // Any organisation ids the caller supplied are replaced, so the export can only
                // cover orgId.
                filter.OrgId = new List<int> { orgId };
                // Clears any paging values the caller set, so the list page's current page does
                // not carry into the export query.
                filter.PageNumber = 0;
                filter.PageLimit = 0;

                var organisationRepo = new OrganisationRepo(_conn);
                var timeZoneId = organisationRepo.GetTimeZoneByOrgId(orgId);
                // FindSystemTimeZoneById throws for an unknown or null id, and that throw lands in
                // the catch below as an Error response.
                var orgTimeZone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);

                // Date bounds are converted to UTC before ApplyFiltersAsync and the repository
                // query, because stored timestamps are compared in UTC.
                NormalizeDateFilterToUtc(filter, orgTimeZone);
                filter = await ApplyFiltersAsync(filter);
                var safetyAlerts = _safetyAlertsRepo.GetForExport(filter);

                if (safetyAlerts == null || safetyAlerts.Count == 0)
                {
                    baseResponse.Message = "No records found.";
                    return baseResponse;
                }

                // Both JSON normalisations run before the row loop, which reads ListPageChecks and
                // ActionChecks as JToken and gets null from the as-casts if they are another type.
                IncidentReporter.API.Helpers.ListPageChecksHelper.NormalizeListPageChecksOnList(
                    safetyAlerts,
                    x => x.ListPageChecks,
                    (x, value) => x.ListPageChecks = value
                );

                IncidentReporter.API.Helpers.ActionChecksHelper.NormalizeActionChecksOnList(
                    safetyAlerts,
                    x => x.ActionChecks,
                    (x, value) => x.ActionChecks = value
                );

                var taltetorRepo = new TaltetorRepo(_connectionString);
                // The module id is looked up by the fixed module name, not the custom one. It is
                // reused for overdue days, associations, pending names, org page flags and the
                // JsReport call.
                int moduleId = taltetorRepo.GetMimetoModuleIdByModuleName("Safety Alerts");

                // This runs before the row loop, which reads from these same alert objects.
                await CalculateAndInjectOverdueDaysAsync(orgId, moduleId, safetyAlerts).ConfigureAwait(false);

                string customModuleName = taltetorRepo.GetCustomNameForModuleByModuleName(orgId, "Safety Alerts");
                string moduleName = "Safety Alerts";
                if (!string.IsNullOrWhiteSpace(customModuleName))
                    moduleName = customModuleName;

                // The sanitised name is used only in the file name. The unsanitised moduleName is
                // what the report and the spreadsheet receive.
                var moduleDisplayName = SanitizeFileNameToken(moduleName);

                var safetyAlertIds = safetyAlerts.Select(a => a.Id).ToList();
                var associatedRecordsByAlertId = await ModuleAssociationHelper.GetAssociatedRecordsForListAsync(
                    _connectionString, orgId, moduleId, safetyAlertIds, true).ConfigureAwait(false);

                // Each of these lookups is keyed by alert id and fetched once for the whole list
                // rather than per alert.
                var reporterNamesByAlertId = _safetyAlertsRepo.GetPendingWithNames(orgId, moduleId, safetyAlertIds);
                var checksByAlertId = _safetyAlertsRepo.GetChecksByAlertIds(safetyAlertIds);

                var userRepo = new UsersRepo(_connectionString);
                // Designations are fetched only for alerts that have a ReportedBy user, and the
                // result is keyed by user id.
                var reporterDesignationByUserId = userRepo.GetUserDesignationsByIds(safetyAlerts.Where(a => a.ReportedBy.HasValue).Select(a => a.ReportedBy.Value), orgId);

                // Every alert ends up with a non-null AssociatedModules list, so the later helpers
                // that read it see an empty list instead of null.
                foreach (var sa in safetyAlerts)
                {
                    if (associatedRecordsByAlertId.TryGetValue(sa.Id, out var associatedModules))
                        sa.AssociatedModules = associatedModules;
                    else
                        sa.AssociatedModules = new List<AssociatedModuleRecordDto>();
                }

                var timestampColumn = BuildSafetyAlertTimestampColumnName(moduleName);
                var exportRows = new List<SafetyAlertExportRow>();
                // These are organisation preferences, which hold the module-scoped page flags read
                // below. This is a separate lookup from the organisation record loaded for the
                // report header.
                var organisation = await new OrganisationRepo(_conn).GetOrganisationPreferences(orgId).ConfigureAwait(false);
                var enableConfirmedColumn = Utils.GetModuleScopedBooleanFlagFromPageFlags(organisation, moduleId, "EnableConfirmedColumn");
                // With no columns chosen, the module's default keys are used. Otherwise "Location"
                // is appended only when its flag is on and "LocationName" is selected, matched
                // case-insensitively.
                if (filter.Columns == null || filter.Columns.Count == 0)
                {
                    filter.Columns = GetSafetyAlertListColumnKeys(organisation, moduleId);
                }
                else if (Utils.GetModuleScopedBooleanFlagFromPageFlags(organisation, moduleId, "EnableLocationColumnInSafetyAlertsv2")
                    && filter.Columns.Contains("LocationName", StringComparer.OrdinalIgnoreCase))
                {
                    filter.Columns.Add("Location");
                }
                // The confirmed and closure columns are appended whenever their flags are on,
                // after either branch above, so they appear even if the caller did not select
                // them.
                if (enableConfirmedColumn)
                {
                    filter.Columns.Add("ConfirmedOn");
                    filter.Columns.Add("ConfirmedByName");
                }
                // This flag also decides whether the closing action names are parsed and whether
                // DaysToClose and ClosedOn are computed per row.
                var enableClosureColumns = Utils.GetModuleScopedBooleanFlagFromPageFlags(organisation, moduleId, "EnableClosureColumns");
                if (enableClosureColumns)
                {
                    filter.Columns.Add("DaysToClose");
                    filter.Columns.Add("ClosedOn");
                    filter.Columns.Add("Severity");
                }

                // Action check names used to derive Days to Close / Closed On.  Module-settings driven.
                var resolveActionNames = enableClosureColumns
                    ? ActionChecksHelper.ParseActionNames(
                        Utils.GetModuleScopedValueFromPageFlags<JToken>(organisation, moduleId, "FinalActionName"),
                        "Closed")
                    : null;

                foreach (var safetyAlert in safetyAlerts)
                {
                    // The page-check "Description" wins over the entity's own Description. A
                    // non-string value falls back to the entity value, because the as-cast yields
                    // null.
                    var description = GetSafetyAlertListPageCheckValue(safetyAlert.ListPageChecks as JToken, "Description") as string ?? safetyAlert.Description;

                    // Candidate labels are tried in order, starting with the module-specific
                    // timestamp column name, so both renamed and older form labels are covered.
                    var alertDateTime = GetSafetyAlertListPageCheckValue(safetyAlert.ListPageChecks as JToken,
                        timestampColumn, "Observation date and time", "Observation Date and Time", "Alert Date and Time", "Alert Date & Time");
                    alertDateTime = FormatSafetyAlertListPageCheckDateTime(alertDateTime as string);

                    var dueDateTime = GetSafetyAlertListPageCheckValue(safetyAlert.ListPageChecks as JToken, "Due date & time", "Target Date and Time", "Due Date");
                    dueDateTime = FormatSafetyAlertListPageCheckDateTime(dueDateTime as string);

                    var actionChecks = safetyAlert.ActionChecks as JToken;
                    // With confirmation enabled, a "Confirmed" action replaces "Resolved" as the
                    // source of ResolvedOn and ResolvedByName. If there is no Confirmed action,
                    // Resolved is still used.
                    var resolvedAction = GetActionCheckByState(actionChecks, "Resolved");
                    if (enableConfirmedColumn)
                    {
                        resolvedAction = GetActionCheckByState(actionChecks, "Confirmed") ?? resolvedAction;
                    }
                    // For the resolved time, Timestamp is preferred over ActedOn. The closing time
                    // below uses the reverse order. A missing or null token yields a null
                    // DateTime?.
                    DateTime? resolvedOn = (DateTime?)resolvedAction?["Timestamp"] ?? (DateTime?)resolvedAction?["ActedOn"];
                    var resolvedByName = resolvedAction?["UserName"]?.ToString();

                    string pendingWith = null;
                    // If a lookup dictionary is null, the null-conditional skips TryGetValue and
                    // the variable stays null. A missing key also leaves it null.
                    reporterNamesByAlertId?.TryGetValue(safetyAlert.Id, out pendingWith);
                    string checks = null;
                    checksByAlertId?.TryGetValue(safetyAlert.Id, out checks);
                    string reportedByDesignation = null;
                    if (safetyAlert.ReportedBy.HasValue)
                        reporterDesignationByUserId?.TryGetValue(safetyAlert.ReportedBy.Value, out reportedByDesignation);

                    string daysToClose = null;
                    string closedOn = null;
                    if (enableClosureColumns)
                    {
                        // The closing action is the latest action whose name is in
                        // resolveActionNames, which was parsed from the module's FinalActionName
                        // setting with "Closed" passed as the default.
                        var closingAction = ActionChecksHelper.GetLatestActionByNames(actionChecks, resolveActionNames);
                        DateTime? closedAt = (DateTime?)closingAction?["ActedOn"] ?? (DateTime?)closingAction?["Timestamp"];
                        if (closedAt.HasValue)
                        {
                            // ClosedOn is converted to the organisation's local time and shown on
                            // a 12-hour clock with an AM/PM marker.
                            var closedAtLocal = IncidentReporter.DAL.Helpers.TimeConverter.LocalTime(closedAt.Value, timeZoneId);
                            closedOn = closedAtLocal.ToString("dd-MMM-yyyy hh:mm tt");
                        }

                        // Days to close = closingAction.ActedOn - Assigned action's ActedOn.
                        var assignedAction = GetActionCheckByState(actionChecks, "Assigned");
                        DateTime? assignedAt = (DateTime?)assignedAction?["ActedOn"] ?? (DateTime?)assignedAction?["Timestamp"];
                        // Both times must exist and closing must come strictly after assignment,
                        // otherwise DaysToClose stays null. For example, assignment at 09:00 and
                        // closing at 15:00 two days later gives a 2 day 6 hour TimeSpan for
                        // FormatDuration.
                        if (assignedAt.HasValue && closedAt.HasValue && closedAt.Value > assignedAt.Value)
                            daysToClose = FormatDuration(closedAt.Value - assignedAt.Value);
                    }

                    var listPageChecksToken = safetyAlert.ListPageChecks as JToken;

                    var location = GetSafetyAlertListPageCheckValue(listPageChecksToken, "Location") as string;

                    // Assigned To and Department: pull from the named page-check fields ("Assigned To"
                    // / "Assign To (Person)" and "Assign To (Dept.)") with the associated-module
                    // actor / safety-alert assignee as a fallback.
                    var assignedTo = GetSafetyAlertListPageCheckValue(listPageChecksToken, "Assigned To", "Assign To (Person)") as string;
                    // Fallback order is person field, then department option text, then actor
                    // names from checks or associated modules, then the alert's own assignee. Each
                    // step runs only if the previous result is null or whitespace.
                    if (string.IsNullOrWhiteSpace(assignedTo))
                        assignedTo = ListPageChecksHelper.ParseOptionText(GetSafetyAlertListPageCheckValue(listPageChecksToken, "Assign To (Dept.)") as string);
                    if (string.IsNullOrWhiteSpace(assignedTo))
                        assignedTo = ResolveActorUserNames(checks, safetyAlert.AssociatedModules, "AssignedTo");
                    if (string.IsNullOrWhiteSpace(assignedTo))
                        assignedTo = safetyAlert.AssignedToName;
                    // Formatting is applied whichever source supplied the value, including null.
                    assignedTo = ListPageChecksHelper.FormatAssignedTo(assignedTo);

                    // The same lookup helper fills Department, Area and Project, each by the
                    // plural and singular name followed by the page-check label.
                    var departments = GetSafetyAlertAssociatedOrCheckValue(safetyAlert,
                        new[] { "Departments", "Department" },
                        new[] { "Department" });

                    // Missing timestamps are stored as default(DateTime) rather than null, so a
                    // downstream consumer has to treat DateTime.MinValue as empty.
                    exportRows.Add(new SafetyAlertExportRow
                    {
                        Uid = safetyAlert.Uid,
                        CreatedOn = TimeConverter.LocalTime(safetyAlert.CreatedOn, timeZoneId),
                        ModifiedOn = TimeConverter.LocalTime(safetyAlert.ModifiedOn, timeZoneId),
                        LocationName = safetyAlert.LocationName,
                        Location = location,
                        CategoryName = safetyAlert.CategoryName,
                        Description = description,
                        ReportedByName = safetyAlert.ReportedByName,
                        ReportedByDesignation = reportedByDesignation,
                        Departments = departments,
                        AssignedToName = assignedTo,
                        ResolvedOn = resolvedOn.HasValue ? TimeConverter.LocalTime(resolvedOn.Value, timeZoneId) : default(DateTime),
                        ResolvedByName = resolvedByName,
                        AlertState = safetyAlert.AlertState,
                        AlertTimestamp = safetyAlert.AlertTimestamp.HasValue ? TimeConverter.LocalTime(safetyAlert.AlertTimestamp.Value, timeZoneId) : default(DateTime),
                        DueDate = safetyAlert.DueDate.HasValue ? TimeConverter.LocalTime(safetyAlert.DueDate.Value, timeZoneId) : default(DateTime),
                        AlertTimestampDisplay = alertDateTime,
                        DueDateDisplay = dueDateTime,
                        PendingWith = pendingWith,
                        Checks = checks,
                        DaysToClose = daysToClose,
                        ClosedOn = closedOn,
                        Severity = ListPageChecksHelper.ParseOptionText(GetSafetyAlertListPageCheckValue(listPageChecksToken, "Severity") as string),
                        AreaName = GetSafetyAlertAssociatedOrCheckValue(safetyAlert,
                            new[] { "Areas", "Area" },
                            new[] { "Area" }),
                        ProjectName = GetSafetyAlertAssociatedOrCheckValue(safetyAlert,
                            new[] { "Projects", "Project" },
                            new[] { "Project" }),
                        UserType = GetSafetyAlertListPageCheckValue(listPageChecksToken, "User Type") as string,
                        OverdueDays = GetSafetyAlertListPageCheckValue(listPageChecksToken, "Overdue (days)", "Overdue Days", "Overdue"),
                        Logs = GetSafetyAlertListPageCheckValue(listPageChecksToken, "Remarks/Comments", "Remarks", "Comments", "Logs")
                    });
                }

                // One UTC instant, converted once to org local time, drives both the file name and
                // the report's GeneratedOn.
                var currentMillis = DateTime.UtcNow;
                var orgDateTime = TimeConverter.LocalTime(currentMillis, timeZoneId);
                var exportFilesName = ConfigurationManager.AppSettings["INCIDENTS_EXPORTS_FOLDER"];
                var fileDateFormat = ConfigurationManager.AppSettings["EXPORTED_FILE_DATE_FORMAT"];
                // The file name is the sanitised module name, an underscore, and the local time
                // formatted with the configured EXPORTED_FILE_DATE_FORMAT.
                var exportFileName = $"{moduleDisplayName}_{orgDateTime.ToString(fileDateFormat)}";

                // The custom module name goes in as moduleDisplayName. The exports folder setting
                // is passed as the path, with the name passed separately.
                var jsReportResponse = await TryExportSafetyAlertsViaJsReportAsync(
                    orgId,
                    moduleId,
                    moduleName,
                    exportRows,
                    filter,
                    timeZoneId,
                    orgDateTime,
                    exportFilesName,
                    exportFileName
                ).ConfigureAwait(false);

                // A non-null router response is returned as is, whether it succeeded or failed.
                // Only null falls through to the spreadsheet export.
                if (jsReportResponse != null)
                    return jsReportResponse;

                // The DataTable is shaped by filter.Columns, including any columns appended above.
                DataTable dt = ConvertSafetyAlertsToDataTable(exportRows, filter, moduleName);

                var filePath = Path.Combine(exportFilesName, $"{exportFileName}{".csv"}");
                // The relative path under the exports folder is mapped to a physical path under
                // the application root. That physical file is written, and the same relative path
                // is used as the S3 key.
                var savePath = System.Web.Hosting.HostingEnvironment.MapPath(Path.Combine("~", filePath));
                var emptyDataSets = new Dictionary<string, DataTable>();
                ExcelHelper.WriteMultipleSheetsDataToExcel(new KeyValuePair<string, DataTable>(exportFileName, dt), emptyDataSets, savePath);
                AttachmentsHelper.UploadFileToS3(savePath, filePath);

                // Success is set only after the write and the upload have both returned, and the
                // caller receives the relative path.
                baseResponse.Status = ResponseStatus.Success;
                baseResponse.Data = new BaseResponseData
                {
                    ExportResponse = new ExportResponse
                    {
                        FilePath = filePath
                    }
                };
            }
            catch (Exception ex)
            {
                // Exceptions from any step end here, including the time zone lookup, the
                // repository calls, the JsReport attempt, the file write and the upload.
                LogError(ex, null, "ExportSafetyAlertsAsync");
                baseResponse.Message = "An unexpected error occurred.";
                baseResponse.Status = ResponseStatus.Error;
            }

            return baseResponse;
        }

        #endregion
    }
}

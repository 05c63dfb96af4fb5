/*
 * Exports an organisation's action tracker list as a downloadable file. ExportActionTrackersAsync
 * fixes up the filter (org id, paging, dates in UTC, default sites and categories), loads the rows
 * and adds assignee names, departments, parsed list-page checks, overdue days, pending-with names
 * and associated modules to each one. It then flattens the rows into ActionTrackerExportRow
 * objects with times in the organisation's zone. It tries a JSReport export first, which builds
 * its records through BuildActionTrackerListRecords. Only when that returns null does it build a
 * DataTable, write it with ExcelHelper and upload it. Any exception is logged and becomes an Error
 * response.
 */
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Helpers = IncidentReporter.API.Helpers;
using Models = IncidentReporter.DAL.Models;

namespace IncidentReporter.API.BLL
{
    public partial class ActionTrackersBll : BaseBLL
    {
        /// <summary>
        /// Returns a Fail response with "No records found." when the query is empty, a Success
        /// response carrying the relative file path when the fallback file is written, or the
        /// JSReport response as it stands.
        /// </summary>
        public async Task<BaseResponse> ExportActionTrackersAsync(int orgId, ActionTrackerListFilter filter)
    {
        // The response starts as Fail, so the early "No records found" return keeps a Fail status
        // without setting it again.
        BaseResponse response = new BaseResponse(ResponseStatus.Fail);

        try
        {
            // A null filter becomes an empty one, so the defaulting below (all accessible sites,
            // all accessible categories) applies.
            if (filter == null)
            {
                filter = new ActionTrackerListFilter();
            }

            // The org id always comes from the argument and overwrites any value the filter
            // carried. Both paging fields are reset to zero for the export query.
            filter.OrgId = orgId;
            filter.PageNumber = 0;
            filter.PageLimit = 0;

            var organisationRepo = new OrganisationRepo(_conn);
            string timeZoneId = organisationRepo.GetTimeZoneByOrgId(orgId);
            // FindSystemTimeZoneById throws when the stored id is unknown. The catch block turns
            // that into an Error response before any query runs.
            TimeZoneInfo tzi = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
            // The filter's dates are normalised against the organisation's zone here, and the same
            // zone id is used later to convert the results back to local time.
            NormalizeDateFilterToUtc(filter, tzi);

            // An empty or missing site list is not treated as "no sites". It is replaced with
            // every site the current user can access.
            if (filter.SiteId == null || !filter.SiteId.Any())
            {
                filter.SiteId = new IncidentsRepo(_conn)
                    .GetUserAccessibleSites(orgId, _currentUserDetails.CurentUserId);
            }

            var taltetorRepo = new TaltetorRepo(_conn);
            int moduleId = taltetorRepo.GetMimetoModuleIdByModuleName("Action Trackers");
            // The caller's category ids are passed in and replaced by the resolved set of module
            // type ids this user may see for the Action Trackers module.
            filter.CategoryId = ResolveAccessibleModuleTypeIds(
                _connectionString,
                _currentUserDetails.CurentUserId,
                orgId,
                moduleId,
                filter.CategoryId,
                true);

            List<ActionTrackersDbo> data = _actionTrackersRepo.GetForExport(filter);
            // The enrichment steps run only when rows came back. The null or empty case falls
            // through to the "No records found" return below.
            if (data != null && data.Any())
            {
                // This one id list drives the assignee, department, pending-with and
                // associated-module lookups, so every map below is keyed by tracker id.
                var actionTrackerIds = data.Select(x => x.Id).ToList();
                var assignees = _actionTrackersRepo.GetActionTrackerAssigneesByActionTrackerIds(actionTrackerIds);

                // Grouping first guarantees unique keys for ToDictionary, so a tracker with
                // several assignees gets one list instead of a duplicate-key exception.
                var assigneeMap = assignees
                    .GroupBy(x => x.ActionTrackerId)
                    .ToDictionary(g => g.Key, g => g.ToList());

                foreach (var row in data)
                {
                    // Trackers with no assignee rows keep whatever AssignedToUsers value the
                    // export query returned. For example, display names "Ann" and "Raj" become
                    // "Ann, Raj".
                    if (assigneeMap.ContainsKey(row.Id))
                    {
                        var usernames = assigneeMap[row.Id]
                            .Select(x => x.AssignedToDisplayName)
                            .ToList();

                        row.AssignedToUsers = string.Join(", ", usernames);
                    }
                }

                // The Action Trackers module id is looked up again by name and should match
                // moduleId. The Departments module id is needed for the department query.
                var taltetorRepoForDepts = new TaltetorRepo(_conn);
                int actionTrackerModuleId = taltetorRepoForDepts.GetMimetoModuleIdByModuleName("Action Trackers");
                int departmentModuleId = taltetorRepoForDepts.GetMimetoModuleIdByModuleName("Departments");

                var departmentRows = _actionTrackersRepo.GetDepartmentsByActionTrackerIds(
                    orgId,
                    actionTrackerIds,
                    actionTrackerModuleId,
                    departmentModuleId);

                // Null department names become empty strings before joining. For example, ["Ops",
                // null] joins to "Ops, ".
                var departmentMap = departmentRows
                    .GroupBy(x => x.ActionTrackerId)
                    .ToDictionary(
                        g => g.Key,
                        g => g.Select(x => x.DepartmentName ?? string.Empty).ToList());

                foreach (var row in data)
                {
                    // Unlike the assignee loop, this always overwrites the value: a tracker with
                    // no department rows gets an empty string.
                    row.Departments = departmentMap.TryGetValue(row.Id, out var names)
                        ? string.Join(", ", names)
                        : string.Empty;
                }

                foreach (var row in data)
                {
                    // An already-parsed token is kept. Otherwise the raw string is parsed, so
                    // later location and check lookups work on a JToken.
                    row.ListPageChecks = ParseListPageChecksForExport(
                        row.ListPageChecks,
                        row.ListPageChecksString);
                }

                // Overdue days are filled on the same list in place, before the rows are copied
                // into export rows that read OverDue.
                await CalculateOverdueDaysAsync(orgId, actionTrackerModuleId, data)
                    .ConfigureAwait(false);

                var pendingWithMap = _actionTrackersRepo.GetPendingWithNames(orgId, actionTrackerModuleId, actionTrackerIds);

                var associatedModulesMap = await ModuleAssociationHelper.GetAssociatedRecordsForListAsync(
                    _connectionString,
                    orgId,
                    actionTrackerModuleId,
                    actionTrackerIds,
                    true).ConfigureAwait(false);

                foreach (var row in data)
                {
                    // A missing pending-with entry becomes null. A missing association entry
                    // becomes an empty list, so GetActionTrackerLocation never receives a null
                    // collection.
                    row.PendingWith = pendingWithMap.TryGetValue(row.Id, out var pendingWith) ? pendingWith : null;
                    row.AssociatedModules = associatedModulesMap.TryGetValue(row.Id, out var know) ? know : new List<AssociatedModuleRecordDto>();
                }
            }
            

            // This check covers both a null result and an empty list, because the enrichment block
            // above did nothing in either case.
            if (data == null || data.Count == 0)
            {
                response.Message = "No records found.";
                return response;
            }

            // The department flag is read once and passed to both the JSReport builder and the
            // DataTable builders, so both outputs show or hide the column alike.
            bool showDepartment = GetActionTrackerPageFlag(orgId, "ShowDepartment");

            // Build export rows once for both DataTable and JSReport builders.
            var exportRows = new List<ActionTrackerExportRow>();
            foreach (var at in data)
            {
                // CreatedOn, ModifiedOn and a present DueDate are converted to the organisation's
                // local time here. A null DueDate stays null, and the cell becomes empty in the
                // outputs.
                exportRows.Add(new ActionTrackerExportRow
                {
                    Id = at.Id,
                    Uid = at.Uid,
                    LocationName = at.LocationName,
                    ActionTrackerState = at.ActionTrackerState,

                    CreatedOn = TimeConverter.LocalTime(at.CreatedOn, timeZoneId),
                    ModifiedOn = TimeConverter.LocalTime(at.ModifiedOn, timeZoneId),
                    DueDate = at.DueDate.HasValue
                        ? TimeConverter.LocalTime(at.DueDate.Value, timeZoneId)
                        : (DateTime?)null,

                    ReportedBy = at.ReportedByName,
                    AssignedToUsers = at.AssignedToUsers,
                    ActionTrackerDescription = at.Description,
                    Category = at.CategoryName,
                    Priority = at.Priority,
                    Departments = at.Departments,
                    ListPageChecks = at.ListPageChecks,
                    Location = GetActionTrackerLocation(at),

                    OverdueDays = at.OverDue,
                    PendingWith = at.PendingWith
                });
            }

            // The current local time of the organisation supplies the file name suffix and the
            // OrgDateTime passed to JSReport.
            DateTime olsonTimeNow = TimeConverter.LocalTime(DateTime.UtcNow, timeZoneId);
            string exportsFolder = System.Configuration.ConfigurationManager.AppSettings["ACTION_TRACKER_EXPORTS_FOLDER"];
            // If EXPORTED_FILE_DATE_FORMAT is missing, DateTime.ToString(null) falls back to the
            // general format.
            string fileDateFormat = System.Configuration.ConfigurationManager.AppSettings["EXPORTED_FILE_DATE_FORMAT"];
            string fileName = string.Format("{0}{1}", "Action_Trackers_", olsonTimeNow.ToString(fileDateFormat));

            // JSReport with CSV fallback
            var jsReportResponse = await JsReportListExporter.TryExportAsync(new JsReportListExportRequest
            {
                ConnectionString = _connectionString,
                OrgId = orgId,
                ModuleId = moduleId,
                ModuleKey = "Action Trackers",
                TimeZoneId = timeZoneId,
                OrgDateTime = olsonTimeNow,
                ExportsFolder = exportsFolder,
                FileName = fileName,
                SelectedColumns = filter.Column,
                ChecksTable = ModuleChecksTable.ActionTrackers,
                RecordIds = exportRows.Select(record => record.Id),
                BuildRecords = checks => BuildActionTrackerListRecords(exportRows, showDepartment, checks),
                LogError = exception => LogError(exception, null, "ExportActionTrackersAsync")
            }).ConfigureAwait(false);

            // A non-null result means JSReport produced the export, and it is returned as is. Null
            // sends control to the DataTable fallback below.
            if (jsReportResponse != null)
            {
                return jsReportResponse;
            }
            // JSReport failed — CSV fallback below (reuses existing DataTable builders)
            DataTable ActionTrackersDataTable = filter.Column != null && filter.Column.Any()
                            ? ConvertActionTrackersToDataTableWithColumns(exportRows, filter.Column, showDepartment)
                            : ConvertActionTrackersToDataTable(exportRows, showDepartment);

            // The path stays relative to the exports folder. It is used as the upload key and as
            // the FilePath returned to the caller.
            string columnFilePath = Path.Combine(
                exportsFolder,
                string.Format("{0}{1}", fileName, ".csv"));

                    // MapPath resolves "~/" plus the relative path to a physical location. It
                    // depends on HttpContext.Current, so outside a web request this throws and
                    // ends in the Error response.
                    string JobFilePath = System.Web.HttpContext.Current.Server.MapPath(Path.Combine("~", columnFilePath));

            // A single sheet named after the file is written; the empty dictionary means no extra
            // sheets.
            ExcelHelper.WriteMultipleSheetsDataToExcel(
                new KeyValuePair<string, DataTable>(fileName, ActionTrackersDataTable),
                new Dictionary<string, DataTable>(),
                JobFilePath);

            // The local file is uploaded under the same relative path that the response reports.
            AttachmentsHelper.UploadFileToS3(JobFilePath, columnFilePath);

            response.Status = ResponseStatus.Success;
            response.Data = new BaseResponseData
            {
                ExportResponse = new ExportResponse
                {
                    FilePath = columnFilePath
                }
            };
        }
        catch (Exception ex)
        {
            // The exception details go to the log only; the caller sees a generic message and
            // Error status.
            LogError(ex, null, "ExportActionTrackersAsync");
            response.Message = "An unexpected error occurred.";
            response.Status = ResponseStatus.Error;
        }

        return response;
    }
        /// <summary>
        /// Maps export rows to the JSON records JSReport renders. Department is null when the flag
        /// is off, and DueDate uses a date-only format while CreatedOn and ModifiedOn pass a null
        /// format. Check values from checksByRecordId are attached by matching each row's Id.
        /// </summary>
        private static Newtonsoft.Json.Linq.JArray BuildActionTrackerListRecords(
            List<ActionTrackerExportRow> rows,
            bool showDepartment,
            IDictionary<int, string> checksByRecordId)
        {
            return new JsReportRecordMapper<ActionTrackerExportRow>(null)
                .Text("Uid", row => row.Uid)
                .Date("CreatedOn", row => row.CreatedOn, null)
                .Date("ModifiedOn", row => row.ModifiedOn, null)
                .Text("LocationName", row => row.LocationName)
                .Text("Location", row => row.Location)
                .Text("Department", row => showDepartment ? row.Departments : null)
                .Text("CategoryName", row => row.Category)
                .Text("Priority", row => row.Priority)
                .Date("DueDate", row => row.DueDate, "dd-MMM-yyyy")
                .Text("OverdueDays", row => row.OverdueDays)
                .Text("ReportedByName", row => row.ReportedBy)
                .Text("AssignedToUsers", row => row.AssignedToUsers)
                .Text("Description", row => row.ActionTrackerDescription)                
                .Text("ActionTrackerState", row => row.ActionTrackerState)
                .Text("PendingWith", row => row.PendingWith)
                .ListPageChecks(row => row.ListPageChecks)
                .Checks(checksByRecordId, record => record.Id)
                .Build(rows);
        }
        /// <summary>
        /// Builds the fallback table when no columns were selected. It has a fixed column set with
        /// no Location, Overdue Days, Pending With or check columns. Due Date uses "dd-MM-yyyy"
        /// here, whereas the selected-column variant uses "dd-MMM-yyyy".
        /// </summary>
        private static DataTable ConvertActionTrackersToDataTable(List<ActionTrackerExportRow> data, bool showDepartment = false)
        {
            var dt = new DataTable();
            dt.Columns.Add("Action Tracker UID");
            dt.Columns.Add("Created On");
            dt.Columns.Add("Site");
            // The Department column exists only when the org flag is on, and its cell is set only
            // under the same flag, so the indexer never hits a missing column.
            if (showDepartment)
            {
                dt.Columns.Add("Department");
            }
            dt.Columns.Add("Category");
            dt.Columns.Add("Priority");
            dt.Columns.Add("Due Date");
            dt.Columns.Add("Created By");
            dt.Columns.Add("Assigned To");
            dt.Columns.Add("Action Tracker Description");
            dt.Columns.Add("Status");

            foreach (var actionTracker in data)
            {
                var row = dt.NewRow();

                row["Action Tracker UID"] = actionTracker.Uid ?? string.Empty;
                row["Site"] = actionTracker.LocationName ?? string.Empty;
                if (showDepartment)
                {
                    row["Department"] = actionTracker.Departments ?? string.Empty;
                }

                row["Status"] = actionTracker.ActionTrackerState ?? string.Empty;
                row["Due Date"] = actionTracker.DueDate?.ToString("dd-MM-yyyy") ?? string.Empty;
                row["Priority"] = actionTracker.Priority;

                // An unset CreatedOn gives an empty cell instead of a formatted minimum date.
                row["Created On"] = actionTracker.CreatedOn != default(DateTime)
                        ? actionTracker.CreatedOn.ToString("dd-MMM-yyyy hh:mm tt")
                        : string.Empty;

                row["Category"] = actionTracker.Category;
                row["Assigned To"] = actionTracker.AssignedToUsers;
                row["Action Tracker Description"] = actionTracker.ActionTrackerDescription;
                row["Created By"] = actionTracker.ReportedBy;

                dt.Rows.Add(row);
            }

            return dt;
        }

        /// <summary>
        /// Builds the fallback table from the caller's selected column keys. Fixed columns always
        /// appear in this method's order whatever the selection order. Unknown keys are added
        /// afterwards as check columns.
        /// </summary>
        private static DataTable ConvertActionTrackersToDataTableWithColumns(
            List<ActionTrackerExportRow> data,
            List<string> columns,
            bool showDepartment = false)
        {
            var dt = new DataTable();
            // Keys match case-insensitively, so "uid" selects "Uid". A null column list gives an
            // empty set and a table with no columns.
            var selected = new HashSet<string>(columns ?? new List<string>(), StringComparer.OrdinalIgnoreCase);

            AddColumnIfExists(dt, selected, "Uid", "Action Tracker UID");
            AddColumnIfExists(dt, selected, "CreatedOn", "Created On");
            AddColumnIfExists(dt, selected, "LocationName", "Site");
            AddColumnIfExists(dt, selected, "Location", "Location");
            if (showDepartment)
            {
                AddColumnIfExists(dt, selected, "Department", "Department");
            }
            AddColumnIfExists(dt, selected, "CategoryName", "Category");
            AddColumnIfExists(dt, selected, "Priority", "Priority");
            AddColumnIfExists(dt, selected, "DueDate", "Due Date");
            AddColumnIfExists(dt, selected, "OverdueDays", "Overdue Days");
            AddColumnIfExists(dt, selected, "ReportedByName", "Created By");
            AddColumnIfExists(dt, selected, "AssignedToUsers", "Assigned To");
            AddColumnIfExists(dt, selected, "Description", "Action Tracker Description");
            AddColumnIfExists(dt, selected, "ActionTrackerState", "Status");
            AddColumnIfExists(dt, selected, "PendingWith", "Pending With");

            // Check columns are added only after all fixed columns, so they appear at the right of
            // the sheet.
            AddListPageCheckColumns(dt, selected);

            foreach (var at in data)
            {
                var row = dt.NewRow();

                // Values for columns that were not selected are skipped rather than throwing on a
                // missing column.
                SetValueIfExists(row, dt, "Action Tracker UID", at.Uid);
                SetValueIfExists(row, dt, "Created On", at.CreatedOn != default(DateTime)
                    ? at.CreatedOn.ToString("dd-MMM-yyyy hh:mm tt")
                    : string.Empty);
                SetValueIfExists(row, dt, "Site", at.LocationName);
                SetValueIfExists(row, dt, "Location", at.Location);
                if (showDepartment)
                {
                    SetValueIfExists(row, dt, "Department", at.Departments ?? string.Empty);
                }
                SetValueIfExists(row, dt, "Category", at.Category);
                SetValueIfExists(row, dt, "Priority", at.Priority);
                SetValueIfExists(row, dt, "Due Date", at.DueDate?.ToString("dd-MMM-yyyy") ?? string.Empty);
                SetValueIfExists(row, dt, "Overdue Days", at.OverdueDays);
                SetValueIfExists(row, dt, "Created By", at.ReportedBy);
                SetValueIfExists(row, dt, "Assigned To", at.AssignedToUsers);
                SetValueIfExists(row, dt, "Action Tracker Description", at.ActionTrackerDescription);
                SetValueIfExists(row, dt, "Status", at.ActionTrackerState);
                SetValueIfExists(row, dt, "Pending With", at.PendingWith);

                // This runs last, so fixed columns that already have values keep them. Only
                // still-blank cells are filled from the checks.
                SetListPageCheckValues(row, dt, at.ListPageChecks);

                dt.Rows.Add(row);
            }

            return dt;
        }

        /// <summary>
        /// Adds a column under its display name only when its key was selected; the key and the
        /// display name can differ (for example, "ReportedByName" becomes "Created By").
        /// </summary>
        private static void AddColumnIfExists(DataTable dt, HashSet<string> selected, string key, string columnName)
        {
            if (selected.Contains(key))
            {
                dt.Columns.Add(columnName);
            }
        }

        /// <summary>
        /// Null values are stored as empty strings, so a blank cell reads as "" instead of DBNull.
        /// </summary>
        private static void SetValueIfExists(DataRow row, DataTable dt, string columnName, object value)
        {
            if (dt.Columns.Contains(columnName))
            {
                row[columnName] = value ?? string.Empty;
            }
        }

        /// <summary>
        /// Every selected key that is not a fixed-field key becomes its own column. A selected
        /// "Department" with the flag off is a known key, so no column is added at all.
        /// </summary>
        private static void AddListPageCheckColumns(DataTable dt, HashSet<string> selectedColumns)
        {
            foreach (var column in selectedColumns)
            {
                // The Contains check avoids a duplicate column. For example, a check key "Status"
                // is skipped when "ActionTrackerState" already added a "Status" column, because
                // DataTable column names match case-insensitively.
                if (!IsKnownActionTrackerExportColumnKey(column) && !dt.Columns.Contains(column))
                {
                    dt.Columns.Add(column);
                }
            }
        }

        /// <summary>
        /// Tries a check value for every blank cell, fixed columns included. So a "Pending With"
        /// column left empty by null data is filled from a check named "Pending With", if one
        /// exists.
        /// </summary>
        private static void SetListPageCheckValues(DataRow row, DataTable dt, Newtonsoft.Json.Linq.JToken listPageChecks)
        {
            foreach (DataColumn column in dt.Columns)
            {
                var columnName = column.ColumnName;
                // A column never set holds DBNull, whose ToString is empty, so such cells count as
                // blank here.
                if (!string.IsNullOrWhiteSpace(row[columnName]?.ToString()))
                {
                    continue;
                }

                var checkValue = GetListPageCheckValue(listPageChecks, columnName);
                if (!string.IsNullOrWhiteSpace(checkValue))
                {
                    row[columnName] = checkValue;
                }
            }
        }

        /// <summary>
        /// Lists the keys that map to fixed fields; every other key is treated as a check name.
        /// Blank keys are not known keys, so they would become columns.
        /// </summary>
        private static bool IsKnownActionTrackerExportColumnKey(string column)
        {
            if (string.IsNullOrWhiteSpace(column))
            {
                return false;
            }

            return string.Equals(column, "Uid", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(column, "CreatedOn", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(column, "LocationName", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(column, "Department", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(column, "CategoryName", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(column, "Priority", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(column, "DueDate", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(column, "ReportedByName", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(column, "AssignedToUsers", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(column, "Description", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(column, "ActionTrackerState", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(column, "Location", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(column, "OverdueDays", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(column, "PendingWith", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// An associated Sections or Section record name takes priority. Only when that is blank
        /// does the "Location" entry in the list-page checks supply the value.
        /// </summary>
        private static string GetActionTrackerLocation(ActionTrackersDbo actionTracker)
        {
            var linkedLocation = ListPageChecksHelper.GetAssociatedRecordNames(
                actionTracker.AssociatedModules,
                new[] { "Sections", "Section" });

            if (!string.IsNullOrWhiteSpace(linkedLocation))
            {
                return linkedLocation;
            }

            return ListPageChecksHelper.GetValue(
                actionTracker.ListPageChecks,
                new[] { "Location" });
        }

        /// <summary>
        /// Returns null for a blank string or the literal "null", and also when parsing throws, so
        /// malformed JSON never aborts the export.
        /// </summary>
        private static Newtonsoft.Json.Linq.JToken ParseListPageChecksForExport(
            Newtonsoft.Json.Linq.JToken listPageChecks,
            string listPageChecksString)
        {
            if (listPageChecks != null)
            {
                return listPageChecks;
            }

            if (string.IsNullOrWhiteSpace(listPageChecksString) ||
                string.Equals(listPageChecksString, "null", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            try
            {
                return Newtonsoft.Json.Linq.JToken.Parse(listPageChecksString);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Accepts either a single object or an array of objects. In an array the first entry with
        /// a non-blank value wins, and entries that are not objects are skipped.
        /// </summary>
        private static string GetListPageCheckValue(Newtonsoft.Json.Linq.JToken listPageChecks, string propertyName)
        {
            if (listPageChecks == null || string.IsNullOrWhiteSpace(propertyName))
            {
                return string.Empty;
            }

            if (!(listPageChecks is Newtonsoft.Json.Linq.JArray array))
            {
                // A token that is neither array nor object, such as a plain string, casts to null
                // and yields an empty string.
                return GetListPageCheckValueFromObject(listPageChecks as Newtonsoft.Json.Linq.JObject, propertyName);
            }

            foreach (var entry in array)
            {
                var value = GetListPageCheckValueFromObject(entry as Newtonsoft.Json.Linq.JObject, propertyName);
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
            }

            return string.Empty;
        }

        private static string GetListPageCheckValueFromObject(Newtonsoft.Json.Linq.JObject entry, string propertyName)
        {
            if (entry == null)
            {
                return string.Empty;
            }

            // Names are compared trimmed and case-insensitively, so " location " matches
            // "Location". The first matching property wins, and its value is formatted for export.
            var property = entry.Properties().FirstOrDefault(x =>
                string.Equals(x.Name?.Trim(), propertyName.Trim(), StringComparison.OrdinalIgnoreCase));

            return FormatExportListPageCheckValue(property?.Value);
        }
    }
}

/*
 * Builds a full-list export of an organisation's work permits and returns the relative path of the
 * produced file, or a response from the report exporter. ExportWorkPermitsV2Async fills in filter
 * defaults from the user's site and type access and loads every matching permit. It then enriches
 * the permits in place with closure dates, associated modules, department names and pending-with
 * and next-status names, and converts their dates to the organisation's time zone. It tries
 * JsReportListExporter first and, when that returns null, writes an .xls file itself and uploads
 * it. The steps are ordered: normalised checks must exist before the closure and department steps
 * read them, and associated modules must be attached before department names fall back to them.
 */
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.WorkPermitV2;
using IncidentReporter.DAL.Repositories;
using Newtonsoft.Json.Linq;
using System;
using System.Data;
using System.IO;
using System.Threading.Tasks;
using System.Linq;
using System.Collections.Generic;

namespace IncidentReporter.API.BLL
{
    public partial class WorkPermitV2Bll : BaseBLL
    {
        public async Task<BaseResponse> ExportWorkPermitsV2Async(int orgId, WorkPermitV2FilterParamDto filter)
        {
            // The response starts as Fail, so every early return before the success block reports
            // failure with only its message set.
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var organisationRepo = new OrganisationRepo(_conn);
                var organisation = await organisationRepo.GetOrgById(orgId).ConfigureAwait(false);
                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }
                WorkPermitV2ListResponseDto exportData;

                // A null filter is replaced by an empty one, so the property writes below cannot
                // throw.
                filter = filter ?? new WorkPermitV2FilterParamDto();

                // With no sites chosen, the export is limited to the sites the current user can
                // access.
                if (filter.SiteIds == null || !filter.SiteIds.Any())
                {
                    filter.SiteIds = new IncidentsRepo(_conn).GetUserAccessibleSites(orgId, _currentUserDetails.CurentUserId);
                }

                int moduleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Work Permit V2");
                // The requested permit type ids are replaced by what
                // ResolveAccessibleModuleTypeIds returns for this user, organisation and module.
                filter.WorkPermitTypeId = ResolveAccessibleModuleTypeIds(_connectionString, _currentUserDetails.CurentUserId, orgId, moduleId, filter.WorkPermitTypeId, true);

                // Page number and limit are nulled so that no paging from the caller's filter is
                // passed to the query.
                filter.PageNumber = null;
                filter.PageLimit = null;

                exportData = await _workPermitV2Repo.GetAllWorkPermitsV2Async(orgId, filter).ConfigureAwait(false);
                // Both check fields are normalised here because ApplyClosureColumnsAsync reads
                // ActionChecks and PopulateDepartmentNames reads ListPageChecks.
                ListPageChecksHelper.NormalizeListPageChecksOnList(exportData?.WorkPermitList,
                    x => x.ListPageChecks,
                    (x, v) => x.ListPageChecks = v);
                ActionChecksHelper.NormalizeActionChecksOnList(exportData?.WorkPermitList,
                    x => x.ActionChecks,
                    (x, v) => x.ActionChecks = v);
                // The returned flag is used only by the DataTable fallback, to decide whether
                // closure columns are included.
                var enableClosureColumns = await ApplyClosureColumnsAsync(exportData?.WorkPermitList, orgId, moduleId).ConfigureAwait(false);
                // This runs before PopulateDepartmentNames, which falls back to the attached
                // Department modules when a permit has no department check value.
                await AttachAssociatedModulesToWorkPermitListAsync(orgId, moduleId, exportData?.WorkPermitList).ConfigureAwait(false);
                PopulateDepartmentNames(exportData?.WorkPermitList);
                // Pending-with and next-status names are fetched in two calls for all permit ids
                // at once; a permit missing from either dictionary gets null.
                if (exportData?.WorkPermitList != null && exportData.WorkPermitList.Any())
                {
                    var recordIds = exportData.WorkPermitList.Select(x => x.Id).ToList();
                    var pendingWithNames = _workPermitV2Repo.GetPendingWithNames(orgId, moduleId, recordIds);
                    var nextStatusNames = _workPermitV2Repo.GetNextStatusNames(orgId, moduleId, recordIds);
                    foreach (var permit in exportData.WorkPermitList)
                    {
                        permit.PendingWith = pendingWithNames.TryGetValue(permit.Id, out var pendingWith) ? pendingWith : null;
                        permit.NextStatus = nextStatusNames.TryGetValue(permit.Id, out var nextStatus) ? nextStatus : null;
                    }
                }

                // An empty result ends the export as a failure, after the enrichment steps have
                // run on the empty list.
                if (exportData?.WorkPermitList == null || !exportData.WorkPermitList.Any())
                {
                    response.Message = "Permit to work not found for the given permit to work id";
                    return response;
                }
                var folder = System.Configuration.ConfigurationManager.AppSettings["WORK_PERMIT_V2_EXPORTS_FOLDER"];
                var dateFormat = System.Configuration.ConfigurationManager.AppSettings["EXPORTED_FILE_DATE_FORMAT"];
                var timeZoneName = organisationRepo.GetTimeZoneByOrgId(orgId);
                // The current UTC time is converted to the organisation's zone, so the file name's
                // timestamp, formatted with the configured date format, is the organisation's
                // local time.
                var orgDateTime = TimeConverter.LocalTime(DateTime.UtcNow, timeZoneName);
                var fileName = $"{"TELMEVO_WORK_PERMIT_"}{orgDateTime.ToString(dateFormat)}";

                // Dates are converted in place, so both the report exporter and the DataTable
                // fallback see local times; ClosedOnDisplay was already converted when it was
                // built and is not touched here.
                foreach (var workPermit in exportData.WorkPermitList)
                {
                    workPermit.CreatedOn = TimeConverter.LocalTime(workPermit.CreatedOn, timeZoneName);
                    workPermit.ModifiedOn = TimeConverter.LocalTime(workPermit.ModifiedOn, timeZoneName);
                    workPermit.StartDate = TimeConverter.LocalTime(workPermit.StartDate, timeZoneName);
                    workPermit.EndDate = TimeConverter.LocalTime(workPermit.EndDate, timeZoneName);
                }

                // A non-null result from the exporter is returned as is; null means the exporter
                // did not produce the file, and the code falls back to writing an .xls below.
                // BuildRecords is handed the checks text per record id.
                var exportResponse = await JsReportListExporter.TryExportAsync(new JsReportListExportRequest
                {
                    ConnectionString = _connectionString,
                    OrgId = orgId,
                    ModuleId = moduleId,
                    ModuleKey = "Work Permit V2",
                    Organisation = organisation,
                    TimeZoneId = timeZoneName,
                    OrgDateTime = orgDateTime,
                    ExportsFolder = folder,
                    FileName = fileName,
                    SelectedColumns = ParseColumnFilter(filter?.Column),
                    ChecksTable = ModuleChecksTable.WorkPermitV2,
                    RecordIds = exportData.WorkPermitList.Select(record => record.Id).ToList(),
                    BuildRecords = checksByRecordId => BuildWorkPermitV2ListRecords(exportData.WorkPermitList, checksByRecordId),
                    LogError = exception => LogError(exception, null, nameof(ExportWorkPermitsV2Async))
                }).ConfigureAwait(false);
                if (exportResponse != null)
                {
                    return exportResponse;
                }
                // The same relative path is used as the upload key and as the FilePath returned to
                // the caller.
                var relativePath = Path.Combine(folder, $"{fileName}{".xls"}");
                // Maps through the hosting environment, so it does not depend on the request
                // context that the awaits above do not keep.
                var filePath = System.Web.Hosting.HostingEnvironment.MapPath("~/" + relativePath);
                // The target directory is created when missing, so the Excel writer can save to
                // it.
                var directory = Path.GetDirectoryName(filePath);
                if (!Directory.Exists(directory))
                    Directory.CreateDirectory(directory);
                var organisationPreferences = await organisationRepo.GetOrganisationPreferences(orgId).ConfigureAwait(false);

                // GetColumnsOffByPageFlags reads this module's page flags from the organisation
                // preferences and passes them to the conversion.
                var dataTable = ConvertWorkPermitV2ToDataTable(exportData.WorkPermitList, filter, enableClosureColumns, GetColumnsOffByPageFlags(organisationPreferences, moduleId));
                // The data goes into a single sheet named after the file, with an empty set of
                // extra sheets.
                ExcelHelper.WriteMultipleSheetsDataToExcel(new KeyValuePair<string, DataTable>(fileName, dataTable), new Dictionary<string, DataTable>(), filePath);
                AttachmentsHelper.UploadFileToS3(filePath, relativePath);

                response.Status = ResponseStatus.Success;
                response.Data = new BaseResponseData()
                {
                    ExportResponse = new ExportResponse
                    {
                        FilePath = relativePath
                    }
                };
            }
            catch (Exception e)
            {
                // Any exception, including those from file or upload steps, is logged and reported
                // only as a generic Error message.
                LogError(e, null, nameof(ExportWorkPermitsV2Async));
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            return response;
        }

        /// <summary>
        /// Maps each permit to a JSON record under fixed keys. Start and end dates use the
        /// dd-MMM-yyyy format, Location comes from the list-page checks, and ClosedOn uses the text
        /// already formatted by ApplyClosureColumnsAsync. The permit's own list-page checks and the
        /// checks looked up by its id are then added.
        /// </summary>
        private static JArray BuildWorkPermitV2ListRecords(
            List<WorkPermitV2ResponseDto> workPermits,
            IDictionary<int, string> checksByRecordId)
        {
            return new JsReportRecordMapper<WorkPermitV2ResponseDto>()
                .Text("Uid", permit => permit.Uid)
                .Date("StartDate", permit => permit.StartDate, "dd-MMM-yyyy")
                .Date("EndDate", permit => permit.EndDate, "dd-MMM-yyyy")
                .Text("SiteName", permit => permit.SiteName)
                .Text("Location", permit => ListPageChecksHelper.GetValue(permit.ListPageChecks, "Location"))
                .Text("DepartmentName", permit => permit.DepartmentName)
                .Text("CategoryName", permit => permit.CategoryNameString)
                .Text("InitiatedByName", permit => permit.InitiatedByName)
                .Text("WorkPermitStatusName", permit => permit.WorkPermitStatusName)
                .Text("NextStatus", permit => permit.NextStatus)
                .Date("CreatedOn", permit => permit.CreatedOn)
                .Date("ModifiedOn", permit => permit.ModifiedOn)
                .Text("ClosedOn", permit => permit.ClosedOnDisplay)
                .ListPageChecks(permit => permit.ListPageChecks)
                .Checks(checksByRecordId, record => record.Id)
                .Build(workPermits);
        }

        /// <summary>
        /// Reads the module's EnableClosureColumns flag from the organisation preferences and
        /// returns it in every case. When the flag is on, each permit's ClosedOnDisplay is set from
        /// its latest action whose name is in FinalActionName, which defaults to "Closed". For
        /// example, an ActedOn of 14:30 UTC for a zone at UTC+1 displays as "05-Mar-2024 03:30 PM".
        /// </summary>
        private async Task<bool> ApplyClosureColumnsAsync(
            System.Collections.Generic.List<WorkPermitV2ResponseDto> workPermits,
            int orgId,
            int moduleId)
        {
            var organisationRepo = new OrganisationRepo(_conn);
            var organisationPreferences = await organisationRepo.GetOrganisationPreferences(orgId).ConfigureAwait(false);
            var enableClosureColumns = Utils.GetModuleScopedBooleanFlagFromPageFlags(organisationPreferences, moduleId, "EnableClosureColumns");
            // When closure columns are off, ClosedOnDisplay is left unset even for closed permits.
            if (!enableClosureColumns || workPermits == null || !workPermits.Any())
            {
                return enableClosureColumns;
            }
            var actionNames = ActionChecksHelper.ParseActionNames(
                Utils.GetModuleScopedValueFromPageFlags<JToken>(organisationPreferences, moduleId, "FinalActionName"),
                "Closed");
            var timeZoneName = organisationRepo.GetTimeZoneByOrgId(orgId);

            foreach (var workPermit in workPermits)
            {
                // Each permit has its own try, so a malformed action leaves only that permit
                // without a closed-on value.
                try
                {
                    var action = ActionChecksHelper.GetLatestActionByNames(workPermit.ActionChecks as JToken, actionNames);
                    // ActedOn is preferred, and Timestamp is used only when ActedOn is absent or
                    // null; when neither is present, ClosedOnDisplay stays unset.
                    var closedOnUtc = (DateTime?)action?["ActedOn"] ?? (DateTime?)action?["Timestamp"];
                    if (closedOnUtc.HasValue)
                    {
                        workPermit.ClosedOnDisplay = TimeConverter.LocalTime(closedOnUtc.Value, timeZoneName).ToString("dd-MMM-yyyy hh:mm tt");
                    }
                }
                catch (Exception)
                {
                    // Ignore closed-on lookup failures for export
                }
            }

            return enableClosureColumns;
        }

        /// <summary>
        /// Sets DepartmentName from the Department or Departments list-page check, or from
        /// associated modules when that check is blank. An empty or null list is left untouched.
        /// </summary>
        private void PopulateDepartmentNames(System.Collections.Generic.List<WorkPermitV2ResponseDto> workPermits)
        {
            if (workPermits == null || !workPermits.Any())
            {
                return;
            }

            // One repository is reused, and GetDepartmentById is called once per permit with a
            // numeric value, with no caching between permits.
            var departmentsRepo = new DepartmentsRepo(_conn);
            foreach (var workPermit in workPermits)
            {
                var departmentRaw = ListPageChecksHelper.GetValue(workPermit.ListPageChecks, "Department", "Departments");
                if (!string.IsNullOrWhiteSpace(departmentRaw))
                {
                    // A numeric value that matches a department becomes its name. An unmatched
                    // number such as "12", or text such as "Plant Ops", is kept as written.
                    if (int.TryParse(departmentRaw, out int departmentId))
                    {
                        var department = departmentsRepo.GetDepartmentById(departmentId);
                        if (department != null)
                        {
                            workPermit.DepartmentName = department.Name;
                            continue;
                        }
                    }

                    workPermit.DepartmentName = departmentRaw;
                    continue;
                }

                // Distinct non-blank record names from Department modules are joined
                // case-insensitively, so "Stores", "stores" and "Yard" give "Stores, Yard". Null
                // or no matching modules gives an empty string.
                workPermit.DepartmentName = string.Join(", ", (workPermit.AssociatedModules?.Where(am => am.ModuleName == "Departments" || am.ModuleName == "Department").Select(am => am.RecordName).Where(name => !string.IsNullOrWhiteSpace(name)).Distinct(StringComparer.OrdinalIgnoreCase) ?? Enumerable.Empty<string>()));
            }
        }
    }
}

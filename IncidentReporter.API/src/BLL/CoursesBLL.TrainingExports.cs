/*
 * Builds the training reports for one organisation: a participant training export, a paged TNI
 * progress list and its export, and a summary of completed batches. Each export normalises the
 * filter and queries the repository. It then turns the rows into a DataTable, writes the table to
 * a file under a configured folder inside the web root, uploads that file to S3 and returns the
 * relative path. The participant export reads organisation page flags to choose the query and the
 * columns. Every public method catches all exceptions, logs them and returns an error BaseResponse
 * instead of throwing. The methods share the partial class's _conn, _connectionString, _repo and
 * _logger.
 */
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.DAL.Helpers;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Transactions;
using System.Web;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using NLog;

namespace IncidentReporter.API.BLL
{
    /// <summary>
    ///     Delegate to BLL level
    /// </summary>
    public partial class CoursesBLL : BaseBLL
    {
        /// <summary>
        ///  Function to Export Participants Training List.
        /// </summary>
        /// <param name="filter"></param>
        /// <returns></returns>
        public async Task<BaseResponse> ExportParticipantsTrainingList(ParticipantTrainingFilter filter, int orgId)
        {
            // The response starts as Fail. Only the end of the try block sets Success, and the
            // catch sets Error, so an early exit keeps Fail.
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            // The repository fills this through its out parameter, but the export does not return
            // the count.
            int totalCount = 0;

            try
            {
                // A null filter becomes a default one, and the orgId argument replaces any
                // organisation id the caller put in the filter.
                filter = filter ?? new ParticipantTrainingFilter();
                filter.OrganisationId = orgId;

                // When no sites are requested, the export is limited to the sites the current user
                // can access, not to every site of the organisation.
                if (filter.SiteIds == null || !filter.SiteIds.Any())
                {
                    var siteIds = new IncidentReporter.DAL.Repositories.IncidentsRepo(_conn).GetUserAccessibleSites(orgId, _currentUserDetails.CurentUserId).ToList();
                    filter.SiteIds = siteIds;
                }

                // The requested page size is capped by MAX_PAGE_LIMIT. For example, with a cap of
                // 500 a request for 1000 rows becomes 500, and a request for 200 stays 200.
                int orgMaxRowsAllowed = Convert.ToInt32(ConfigurationManager.AppSettings["MAX_PAGE_LIMIT"]);
                filter.PageLimit = filter.PageLimit > orgMaxRowsAllowed ? orgMaxRowsAllowed : filter.PageLimit;
                var orgRepo = new IncidentReporter.DAL.Repositories.OrganisationRepo(_conn);
                var timeZoneId = orgRepo.GetTimeZoneByOrgId(orgId);
                // FindSystemTimeZoneById throws when the stored id is unknown to the host. That
                // ends up in the catch below as a generic error.
                var timeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
                // Dates are converted only when both bounds are present. A single bound is passed
                // on as the caller sent it.
                if (filter.FromDate.HasValue && filter.ToDate.HasValue)
                {
                    // The time of day is dropped and local midnight in the organisation's zone is
                    // turned into UTC. For example, in a UTC+05:30 zone, midnight of the From day
                    // becomes 18:30 UTC of the day before.
                    filter.FromDate = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(filter.FromDate.Value.Date, DateTimeKind.Unspecified), timeZoneInfo);

                    // The To bound becomes the last tick of that local day (23:59:59.9999999)
                    // before conversion, so rows from any time on the To day are included.
                    filter.ToDate = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(filter.ToDate.Value.Date, DateTimeKind.Unspecified).AddDays(1).AddTicks(-1), timeZoneInfo);
                }

                // RollRoleIds is replaced with whatever FilterOnOfRoll returns for this filter and
                // organisation, before the repository query uses the filter.
                filter.RollRoleIds = await FilterOnOfRoll(filter, orgId);
                OrganisationPreferences preferences =  await orgRepo.GetOrganisationPreferences(orgId);
                // PageFlags holds a JSON array with one object per MIMETO module. Each module's flags
                // are found by matching its "mimetoModuleId" entry.
                var organisationPreference = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(preferences.PageFlags);
                // The TNI module id is looked up by its name, so a rename on the module side
                // changes which flags entry matches.
                int tniModuleId = new TaltetorRepo(_connectionString).GetMimetoModuleIdByModuleName("TNI");
                // If no entry matches the module, the flag stays false. An entry that has no
                // "mimetoModuleId" key is skipped.
                var tniPageFlagsData = organisationPreference.FirstOrDefault(p => p.ContainsKey("mimetoModuleId") && Convert.ToInt32(p["mimetoModuleId"]) == tniModuleId);
                // When this flag is on, the rows come from the pipeline query instead of the plain
                // list query.
                var isTNINominationEnabled = false;
                var pageFlagKey = "EnableTniNominationButton";
                if (tniPageFlagsData != null && tniPageFlagsData.ContainsKey(pageFlagKey))
                {
                    // Convert.ToBoolean accepts a JSON boolean or the strings "true" and "false".
                    // Any other value throws and the export fails through the catch.
                    isTNINominationEnabled = Convert.ToBoolean(tniPageFlagsData[pageFlagKey]);
                }
                // The training report module's entry controls four options: the department column
                // and lookup, the employee code column, the pre/post marks columns and the
                // employee detail columns.
                int trainingReportModuleId = new TaltetorRepo(_connectionString).GetMimetoModuleIdByModuleName("Training report");
                var trainingReportPageFlagsData = organisationPreference.FirstOrDefault(p => p.ContainsKey("mimetoModuleId") && Convert.ToInt32(p["mimetoModuleId"]) == trainingReportModuleId);
                bool isDepartmentFilterEnabled = false;
                string pageDepartmentFilterFlagKey = "EnableDepartmentFilter";
                if (trainingReportPageFlagsData != null && trainingReportPageFlagsData.ContainsKey(pageDepartmentFilterFlagKey))
                {
                    isDepartmentFilterEnabled = Convert.ToBoolean(trainingReportPageFlagsData[pageDepartmentFilterFlagKey]);
                }

                bool isEmpCodeEnabled = false;
                string pageEmpCodeFilterFlagKey = "EnableEmployeeCodeColumn";
                if (trainingReportPageFlagsData != null && trainingReportPageFlagsData.ContainsKey(pageEmpCodeFilterFlagKey))
                {
                    isEmpCodeEnabled = Convert.ToBoolean(trainingReportPageFlagsData[pageEmpCodeFilterFlagKey]);
                }
                bool showPrePostColumn = false;
                if (trainingReportPageFlagsData != null && trainingReportPageFlagsData.ContainsKey("ShowPrePostColumn"))
                {
                    showPrePostColumn = Convert.ToBoolean(trainingReportPageFlagsData["ShowPrePostColumn"]);
                }
                bool showEmployeeDetails = false;
                string showEmpDetialsKey = "ShowEmployeeDetailsInTrainingReport";
                if (trainingReportPageFlagsData != null && trainingReportPageFlagsData.ContainsKey(showEmpDetialsKey))
                {
                    showEmployeeDetails = Convert.ToBoolean(trainingReportPageFlagsData[showEmpDetialsKey]);
                }
                List<ParticipantTrainingDBO> data;
                // Either flag switches to the pipeline query. Both queries take the same filter
                // and report the total count.
                if (isTNINominationEnabled || isDepartmentFilterEnabled)
                {
                    data = _repo.GetParticipantsTrainingPipelineList(filter, out totalCount);
                }
                else
                {
                    data = _repo.GetParticipantsTrainingList(filter, out totalCount);
                }
                // With no rows, the enrichment is skipped and the export still writes a file that
                // holds only the header row.
                if (data.Any())
                {
                    // Rows without a batch are left out, and the distinct ids let one call fetch
                    // site names for all the batches.
                    List<int> batchIds = data
                                         .Where(p => p.BatchId.HasValue)
                                         .Select(p => p.BatchId.Value)
                                         .Distinct()
                                         .ToList();
                    // This starts empty so the lookups in the loop work even when no batch ids
                    // were found and the repository is not called.
                    Dictionary<int, List<string>> sitesByBatch = new Dictionary<int, List<string>>();
                    if (batchIds.Any())
                    {
                        sitesByBatch = await _repo.GetSitesByBatchIdsAsync(batchIds, orgId);
                    }

                    Dictionary<int, List<string>> departmentsByUserId = new Dictionary<int, List<string>>();

                    // Department names are fetched only when the department column will be
                    // written, which saves a query otherwise.
                    if (isDepartmentFilterEnabled)
                    {
                        List<int> userIds = data.Select(p => p.UserId).Distinct().ToList();
                        departmentsByUserId = await _repo.GetDepartmentNamesByUserIdsAsync(userIds, orgId);
                    }
                    foreach (var item in data)
                    {
                        // A row whose batch has no entry in the lookup keeps the SiteNames the
                        // repository returned.
                        if (item.BatchId.HasValue && sitesByBatch.ContainsKey(item.BatchId.Value))
                        {
                            item.SiteNames = sitesByBatch[item.BatchId.Value];
                        }
                        if (isDepartmentFilterEnabled && departmentsByUserId.ContainsKey(item.UserId))
                        {
                            item.DepartmentNames = departmentsByUserId[item.UserId];
                        }
                    }
                }

                //Local Folder Path For Exported File
                string fileLocation = ConfigurationManager.AppSettings["TRAINING_EXPORT_FOLDER"];
                string dateFormat = ConfigurationManager.AppSettings["EXPORTED_FILE_DATE_FORMAT"];
                // The file name is the prefix plus the current time in the organisation's zone,
                // formatted with EXPORTED_FILE_DATE_FORMAT. Two exports that format to the same
                // text get the same path.
                DateTime localDateTime = TimeConverter.LocalTime(DateTime.UtcNow, timeZoneId);
                string fileName = $@"{"TELMEVO_TRAINING_LIST_"}{localDateTime.ToString(dateFormat)}";
                // This relative path is used three ways: as the S3 key, as the path returned to
                // the caller, and as the base for the physical path mapped below.
                string exportedFilePath = Path.Combine(fileLocation, $@"{fileName + ".csv"}");
                // MapPath needs HttpContext.Current, so this method must run inside a web request
                // context.
                var path = HttpContext.Current.Server.MapPath("~/" + exportedFilePath);
                var directory = Path.GetDirectoryName(path);
                // The folder is created on demand so that the first export on a fresh host does
                // not fail on a missing directory.
                if (!Directory.Exists(directory))
                    Directory.CreateDirectory(directory);

                // Convert List<ParticipantTrainingDBO> To DataTable
                var toConvert = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Courses");
                var exportAllColumnsFlag = Utils.GetExportAllColumnsByDefaultFlag(preferences, toConvert);
                DataTable dt;
                if (exportAllColumnsFlag)
                {
                    // The full layout follows the organisation page flags read above.
                    dt = ConvertTrainingParticipantToDataTable(data, isDepartmentFilterEnabled, isEmpCodeEnabled, showPrePostColumn, showEmployeeDetails);
                }
                else
                {
                    // The custom layout follows only filter.Column and ignores the page flags.
                    dt = ConvertTrainingParticipantToDataTableWithCustomColumns(data, filter);
                }
                // The export has a single sheet named after the file. The empty dictionary means
                // no extra sheets are added.
                ExcelHelper.WriteMultipleSheetsDataToExcel(new KeyValuePair<string, DataTable>(fileName, dt), new Dictionary<string, DataTable>(), path);
                // The upload runs after the local file is written. Success is set only if both
                // steps finish without an exception.
                AttachmentsHelper.UploadFileToS3(path, exportedFilePath);

                response.Status = ResponseStatus.Success;
                response.Data = new BaseResponseData
                {
                    ExportResponse = new ExportResponse { FilePath = exportedFilePath }
                };
            }
            catch (Exception ex)
            {
                // The full exception goes to the log, while the caller receives only a generic
                // message.
                _logger.Error(ex);
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;

        }

        /// <summary>
        /// Columns are string columns in a fixed order, and optional groups are inserted at fixed
        /// positions. For example, with only the employee code and pre/post flags on, the order is
        /// Site, User name, Employee code, Batch name, Pre marks, Post marks, TNI name, Course
        /// name, Mode of course, Start date, Status.
        /// </summary>
        private DataTable ConvertTrainingParticipantToDataTable(List<ParticipantTrainingDBO> list,
                                                               bool isDepartmentFilterEnabled = false,
                                                               bool isEmpCodeEnabled = false,
                                                               bool showPrePostColumn = false,
                                                               bool showEmployeeDetails = false)
        {
            DataTable dt = new DataTable();

            // This format applies only to Start date. Date of joining always uses dd-MMM-yyyy.
            var date = ConfigurationManager.AppSettings["EXPORTS_DATE_FORMAT"];
            dt.Columns.Add("Site");
            dt.Columns.Add("User name");
            if (isEmpCodeEnabled)
            {
                dt.Columns.Add("Employee code");
            }
            if (showEmployeeDetails)
            {
                dt.Columns.Add("Father's name");
                dt.Columns.Add("Designation");
                dt.Columns.Add("Date of joining");
            }
            if (isDepartmentFilterEnabled)
            {
                dt.Columns.Add("Department");
            }
            dt.Columns.Add("Batch name");
            if (showPrePostColumn)
            {
                dt.Columns.Add("Pre marks");
                dt.Columns.Add("Post marks");
            }
            dt.Columns.Add("TNI name");
            dt.Columns.Add("Course name");
            dt.Columns.Add("Mode of course");
            dt.Columns.Add("Start date");
            dt.Columns.Add("Status");

            foreach (ParticipantTrainingDBO roster in list)
            {
                DataRow dr = dt.NewRow();
                // Several sites are joined with a comma and no space, for example "North,South".
                dr["Site"] = string.Join(",", roster.SiteNames);
                dr["User name"] = roster.UserName;
                // Each optional cell is set under the same flag that added its column, so a row
                // never writes to a column that does not exist.
                if (isEmpCodeEnabled)
                {
                    dr["Employee code"] = roster.EmpCode;
                }
                if (showEmployeeDetails)
                {
                    dr["Father's name"] = roster.FatherName;
                    dr["Designation"] = roster.Designation;
                    // A missing joining date becomes an empty string.
                    dr["Date of joining"] = roster.DateOfJoining.HasValue ? roster.DateOfJoining.Value.ToString("dd-MMM-yyyy") : string.Empty;
                }
                if (isDepartmentFilterEnabled)
                {
                    // Department names, like site names, are joined with a bare comma.
                    dr["Department"] = string.Join(",", roster.DepartmentNames);
                }
                dr["Batch name"] = roster.BatchName;
                if (showPrePostColumn)
                {
                    dr["Pre marks"] = roster.PreMarks;
                    dr["Post marks"] = roster.PostMarks;
                }
                dr["TNI name"] = roster.TNIName;
                dr["Course name"] = roster.CourseName;
                dr["Mode of course"] = roster.Mode;
                dr["Start date"] = roster.StartDate?.ToString(date);
                dr["Status"] = roster.BatchStatus;
                dt.Rows.Add(dr);
            }
            return dt;
        }

        /// <summary>
        /// Builds the table from the columns the caller asked for in filter.Column. The header
        /// order is set by the sequence of tests in this method, not by the order of names in the
        /// request. Names that match no test are ignored. This layout has no department or pre/post
        /// marks columns.
        /// </summary>
        private DataTable ConvertTrainingParticipantToDataTableWithCustomColumns(List<ParticipantTrainingDBO> list, ParticipantTrainingFilter exportFilter)
        {
            var dt = new DataTable();

            // As in the full layout, the configured format is used only for Start date.
            var date = ConfigurationManager.AppSettings["EXPORTS_DATE_FORMAT"];
            if (exportFilter.Column.Contains("SiteName"))
            {
                dt.Columns.Add("Site");
            }
            if (exportFilter.Column.Contains("UserName"))
            {
                dt.Columns.Add("User name");
            }
            if (exportFilter.Column.Contains("EmpCode"))
            {
                dt.Columns.Add("Employee code");
            }
            if (exportFilter.Column.Contains("FatherName"))
            {
                dt.Columns.Add("Father's name");
            }
            if (exportFilter.Column.Contains("Designation"))
            {
                dt.Columns.Add("Designation");
            }
            if (exportFilter.Column.Contains("DateOfJoining"))
            {
                dt.Columns.Add("Date of joining");
            }
            if (exportFilter.Column.Contains("BatchName"))
            {
                dt.Columns.Add("Batch name");
            }
            if (exportFilter.Column.Contains("TNIName"))
            {
                dt.Columns.Add("TNI name");
            }
            if (exportFilter.Column.Contains("CourseName"))
            {
                dt.Columns.Add("Course name");
            }
            if (exportFilter.Column.Contains("CourseMode"))
            {
                dt.Columns.Add("Mode of course");
            }
            if (exportFilter.Column.Contains("StartDate"))
            {
                dt.Columns.Add("Start date");
            }
            if (exportFilter.Column.Contains("Status"))
            {
                dt.Columns.Add("Status");
            }
            // Each cell uses the same test as its header, so cells are written only to columns
            // that were added above.
            foreach (ParticipantTrainingDBO roster in list)
            {
                var dr = dt.NewRow();
                if (exportFilter.Column.Contains("SiteName"))
                {
                    dr["Site"] = string.Join(",", roster.SiteNames);
                }
                if (exportFilter.Column.Contains("UserName"))
                {
                    dr["User name"] = roster.UserName;
                }
                if (exportFilter.Column.Contains("EmpCode"))
                {
                    dr["Employee code"] = roster.EmpCode;
                }
                if (exportFilter.Column.Contains("FatherName"))
                {
                    dr["Father's name"] = roster.FatherName;
                }
                if (exportFilter.Column.Contains("Designation"))
                {
                    dr["Designation"] = roster.Designation;
                }
                if (exportFilter.Column.Contains("DateOfJoining"))
                {
                    // As in the full layout, the joining date is fixed to dd-MMM-yyyy, and an
                    // empty string is written when it is missing.
                    dr["Date of joining"] = roster.DateOfJoining.HasValue ? roster.DateOfJoining.Value.ToString("dd-MMM-yyyy") : string.Empty;
                }
                if (exportFilter.Column.Contains("BatchName"))
                {
                    dr["Batch name"] = roster.BatchName;
                }
                if (exportFilter.Column.Contains("TNIName"))
                {
                    dr["TNI name"] = roster.TNIName;
                }
                if (exportFilter.Column.Contains("CourseName"))
                {
                    dr["Course name"] = roster.CourseName;
                }
                if (exportFilter.Column.Contains("CourseMode"))
                {
                    dr["Mode of course"] = roster.Mode;
                }
                if (exportFilter.Column.Contains("StartDate"))
                {
                    dr["Start date"] = roster.StartDate?.ToString(date);
                }
                if (exportFilter.Column.Contains("Status"))
                {
                    dr["Status"] = roster.BatchStatus;
                }
                dt.Rows.Add(dr);
            }

            return dt;
        }

        /// <summary>
        ///   Function to get TNI progress list
        /// </summary>
        /// <param name="filter"></param>
        /// <returns></returns>
        public async Task<BaseResponse> GetTNIProgressList(TniProgressFilters filter, int orgId)
        {

            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                filter = filter ?? new TniProgressFilters();

                var orgRepo = new OrganisationRepo(_conn);
                // The organisation is loaded only to check that it exists; the query below still
                // uses orgId directly.
                var org = await orgRepo.GetOrgById(orgId);

                if (org == null)
                {
                    // A missing organisation returns a 404 with status Fail, not Error.
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    return response;
                }

                // The one-based page number is turned into a row offset in place. For example,
                // page 3 with a limit of 20 becomes 40. The caller's filter object keeps this
                // changed value.
                filter.PageNumber = (filter.PageNumber - 1) * filter.PageLimit;
                var tniProgressList = await _repo.GetTNIProgressAsync(filter, orgId);


                response.Status = ResponseStatus.Success;
                // The repository result is returned as it is, without reshaping.
                response.Data = tniProgressList;

            }
            catch (Exception ex)
            {
                // Logged with the method name, and the caller receives only a generic message.
                LogError(ex, null, "GetTNIProgressList");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;

        }

        /// <summary>
        ///  Function to Export TNI List.
        /// </summary>
        /// <param name="filter"></param>
        /// <returns></returns>
        public async Task<BaseResponse> ExportTNIProgressList(TniProgressFilters filter, int orgId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // This export does not check that the organisation exists and does not cap the
                // page limit with MAX_PAGE_LIMIT.
                filter = filter ?? new TniProgressFilters();
                // The one-based page number becomes a row offset, as for the progress list.
                filter.PageNumber = (filter.PageNumber - 1) * filter.PageLimit;
                // The same offset and limit go to the repository as for the paged list.
                var data = await _repo.GetTNIProgressAsync(filter, orgId);


                //Local Folder Path For Exported File
                string fileLocation = ConfigurationManager.AppSettings["TRAINING_EXPORT_FOLDER"];
                string dateFormat = ConfigurationManager.AppSettings["EXPORTED_FILE_DATE_FORMAT"];
                // The time zone is used here only to stamp the file name. The filter has no dates
                // to convert.
                var timeZoneId = new OrganisationRepo(_conn).GetTimeZoneByOrgId(orgId);
                DateTime localDateTime = TimeConverter.LocalTime(DateTime.UtcNow, timeZoneId);
                string fileName = $@"{"TELMEVO_TNI_PROGRESS_"}{localDateTime.ToString(dateFormat)}";
                string exportedFilePath = Path.Combine(fileLocation, $@"{fileName + ".csv"}");
                var path = HttpContext.Current.Server.MapPath("~/" + exportedFilePath);
                var directory = Path.GetDirectoryName(path);
                if (!Directory.Exists(directory))
                    Directory.CreateDirectory(directory);

                // Only the TNIProgress collection of the result goes into the file.
                var dt = ConvertTNIProgressToDataTable(data.TNIProgress);
                ExcelHelper.WriteMultipleSheetsDataToExcel(new KeyValuePair<string, DataTable>(fileName, dt), new Dictionary<string, DataTable>(), path);
                AttachmentsHelper.UploadFileToS3(path, exportedFilePath);

                response.Status = ResponseStatus.Success;
                response.Data = new BaseResponseData
                {
                    ExportResponse = new ExportResponse { FilePath = exportedFilePath }
                };

            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }

        /// <summary>
        /// Converts the TNI progress list to a DataTable
        /// </summary>
        /// <param name="list"></param>
        /// <returns>Returns DataTable</returns>
        private DataTable ConvertTNIProgressToDataTable(List<TNIProgressResponseDTO> list)
        {
            // The layout has eight fixed string columns with no flags or column selection.
            DataTable dt = new DataTable();

            var date = ConfigurationManager.AppSettings["EXPORTS_DATE_FORMAT"];
            dt.Columns.Add("TNI UID");
            dt.Columns.Add("TNI Name");
            dt.Columns.Add("Role");
            dt.Columns.Add("Course");
            dt.Columns.Add("Created On");
            dt.Columns.Add("Modified On");
            dt.Columns.Add("Assigned Count");
            dt.Columns.Add("Completed Count");


            foreach (TNIProgressResponseDTO roster in list)
            {
                DataRow dr = dt.NewRow();
                dr["TNI UID"] = roster.Uid;
                dr["TNI Name"] = roster.Name;
                dr["Role"] = roster.RoleNames;
                dr["Course"] = roster.CourseName;
                // The created and modified values are stored in the string column's default text
                // form, not with a configured date format.
                dr["Created On"] = roster.CreatedOn;
                dr["Modified On"] = roster.ModifiedOn;
                dr["Assigned Count"] = roster.AssignedCount;
                dr["Completed Count"] = roster.CompletedCount;

                dt.Rows.Add(dr);
            }
            return dt;
        }

        /// <summary>
        ///  Function to view batch summary.
        /// </summary>
        /// <param name="batchFilters"></param>
        /// <returns></returns>
        public BaseResponse GetBatchSummary(BatchFilters batchFilters, int orgId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                if (batchFilters == null)
                    batchFilters = new BatchFilters();
                // Any organisation ids in the filter are replaced by the single orgId argument.
                batchFilters.OrgId = new List<int>() { orgId };
                // PrepareBatchFilters receives the filter by ref after the organisation is set, so
                // it works on the restricted filter and may replace the object.
                PrepareBatchFilters(ref batchFilters);
                var summary = _repo.GetCompletedBatchesSummary(batchFilters);
                var responseData = new BatchSummaryResponseDTO
                {
                    TotalTrainingManHours = summary.TotalTrainingManHours,
                    TotalTrainingCompletedCount = summary.TotalTrainingCompletedCount,
                    TotalParticipantsTrained = summary.TotalParticipantsTrained,
                    UserEmployeeParticipantsCount = summary.UserEmployeeParticipantsCount,
                    UserContractorParticipantsCount = summary.UserContractorParticipantsCount,
                    ContractorParticipantsCount = summary.ContractorParticipantsCount,
                    Labels = ConstantsDBO.TrainingSummaryConstants.Labels
                };
                response.Data = responseData;
                response.Status = ResponseStatus.Success;

            }
            catch (Exception ex)
            {
                _logger.Error(ex);
                // Unlike the other methods, this one returns the exception's own message to the
                // caller.
                response.Message = ex.Message;
                response.Status = ResponseStatus.Error;
            }

            return response;

        }
    }

}

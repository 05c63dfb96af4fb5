/*
 * Work permit records are turned into a CSV or PDF export, extension approvals are moved to the
 * next sequence, and permit-to-work dashboard counts are fetched. The CSV writer builds its header
 * and each row from the same checks on the column selection, so the columns always line up, and
 * EscapeCsvValue quotes each cell. The PDF export gathers the permit, its history merged with
 * audit-log comments, extensions, categories and closure checks into one export object. It shifts
 * stored dates into the organisation's time zone, writes the file under the configured export
 * folder and uploads it with AttachmentsHelper.UploadFileToS3. The dashboard count method turns
 * the filter's date range into UTC day bounds before the repository query.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Web;
using System.Net.Http;
using System.Net.Sockets;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;
using IncidentReporter.DAL.Repositories;
using System.Threading.Tasks;
using IncidentReporter.API.Models;
using System.Text;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.API.Helpers;
using System.Configuration;
using Newtonsoft.Json;
using DocumentService;

namespace IncidentReporter.API.BLL {
	public partial class WorkPermitBLL : BaseBLL
	{
		private async Task WriteWorkPermitExportToCsv(string filePath, List<WorkPermitResponseDTO> workPermits, WorkPermitFilterDTO exportFilter, bool exportAllColumns)
        {
            // A null filter or a blank Column string with exportAllColumns false falls back to
            // exporting every column, so the file never has an empty header.
            string columnSelection = exportFilter?.Column ?? string.Empty;
            if (!exportAllColumns && string.IsNullOrWhiteSpace(columnSelection))
            {
                exportAllColumns = true;
            }
            LogInfo($"[WorkPermit] Starting CSV export", new { filePath, totalRecords = workPermits?.Count ?? 0, exportAllColumns }, "WriteWorkPermitExportToCsv");

			using (var writer = new StreamWriter(filePath, false, Encoding.UTF8))
			{
                var columnsToExport = new List<string>();
                if (exportAllColumns)
                {
                    // This fixed order is also the order of the cells in each full row, so the two
                    // lists must change together.
                    columnsToExport.AddRange(new[] { "Permit UID", "From date", "To date", "Sites", "Department", "Type of permit", "Requested by", "Status", "Pending with" });
                }
                else
                {
                    // Column matching is a case-sensitive substring test on the raw selection
                    // string, so the header order stays fixed whatever order the caller lists
                    // columns in. Only PendingWith is matched without regard to case.
                    if (columnSelection.Contains("Uid")) columnsToExport.Add("Permit UID");
                    if (columnSelection.Contains("StartDate")) columnsToExport.Add("From date");
                    if (columnSelection.Contains("EndDate")) columnsToExport.Add("To date");
                    if (columnSelection.Contains("SiteName")) columnsToExport.Add("Sites");
                    if (columnSelection.Contains("DepartmentName")) columnsToExport.Add("Department");
                    if (columnSelection.Contains("CategoryName")) columnsToExport.Add("Type of permit");
                    if (columnSelection.Contains("InitiatedByName")) columnsToExport.Add("Requested by");
                    if (columnSelection.Contains("WorkPermitStatusPastTenseName")) columnsToExport.Add("Status");
                    if (columnSelection.IndexOf("PendingWith", StringComparison.OrdinalIgnoreCase) >= 0) columnsToExport.Add("Pending with");
                }

                // The header cells go through the same escaping as the data cells, so a label with
                // a comma would still come out as one column.
                await writer.WriteLineAsync(string.Join(",", columnsToExport.Select(EscapeCsvValue)));

                // This loop has no null check on workPermits, unlike the two log calls, which use
                // a count of 0 for null.
                foreach (var workPermit in workPermits)
                {
                    var row = new List<string>();
                    // Dates are written as a tab followed by dd-MMM-yyyy. A DateTime left at its
                    // default value gives an empty cell rather than a formatted minimum date.
                    string startDate = workPermit.StartDate != default(DateTime) ? "\t" + workPermit.StartDate.ToString("dd-MMM-yyyy") : string.Empty;
                    string endDate = workPermit.EndDate != default(DateTime) ? "\t" + workPermit.EndDate.ToString("dd-MMM-yyyy") : string.Empty;
                    if (exportAllColumns)
                    {
                        row.Add(EscapeCsvValue(workPermit.Uid));
                        row.Add(EscapeCsvValue(startDate));
                        row.Add(EscapeCsvValue(endDate));
                        row.Add(EscapeCsvValue(workPermit.SiteName));
                        row.Add(EscapeCsvValue(workPermit.DepartmentName));
                        row.Add(EscapeCsvValue(workPermit.CategoryNameString));
                        row.Add(EscapeCsvValue(workPermit.InitiatedByName));
                        row.Add(EscapeCsvValue(workPermit.WorkPermitStatusPastTenseName));
                        row.Add(EscapeCsvValue(workPermit.PendingWith));
                    }
                    else
                    {
                        // These checks must match the header checks one for one and in the same
                        // order, or the cells would sit under the wrong headings.
                        if (columnSelection.Contains("Uid")) row.Add(EscapeCsvValue(workPermit.Uid));
                        if (columnSelection.Contains("StartDate")) row.Add(EscapeCsvValue(startDate));
                        if (columnSelection.Contains("EndDate")) row.Add(EscapeCsvValue(endDate));
                        if (columnSelection.Contains("SiteName")) row.Add(EscapeCsvValue(workPermit.SiteName));
                        if (columnSelection.Contains("DepartmentName")) row.Add(EscapeCsvValue(workPermit.DepartmentName));
                        if (columnSelection.Contains("CategoryName")) row.Add(EscapeCsvValue(workPermit.CategoryNameString));
                        if (columnSelection.Contains("InitiatedByName")) row.Add(EscapeCsvValue(workPermit.InitiatedByName));
                        if (columnSelection.Contains("WorkPermitStatusPastTenseName")) row.Add(EscapeCsvValue(workPermit.WorkPermitStatusPastTenseName));
                        if (columnSelection.IndexOf("PendingWith", StringComparison.OrdinalIgnoreCase) >= 0) row.Add(EscapeCsvValue(workPermit.PendingWith));
                    }
                    // The cells were already escaped as they were added, so they are joined with
                    // plain commas here.
                    await writer.WriteLineAsync(string.Join(",", row));
                }
			}
            LogInfo($"[WorkPermit] CSV export completed", new { filePath, totalRecords = workPermits?.Count ?? 0, exportAllColumns }, "WriteWorkPermitExportToCsv");
		}

		/// <summary>
		/// Null and empty both become an empty cell. A value with a comma, quote or line break is
		/// wrapped in quotes with inner quotes doubled, so a"b,c is written as "a""b,c". Any other
		/// value is returned as is.
		/// </summary>
		private string EscapeCsvValue(string value)
		{
			if (string.IsNullOrEmpty(value))
				return string.Empty;
			// If value contains comma, quote, or newline, wrap in quotes and escape quotes
			if (value.Contains(",") || value.Contains("\"") || value.Contains("\r") || value.Contains("\n"))
				return "\"" + value.Replace("\"", "\"\"") + "\"";
			return value;
		}

		/// <summary>
		/// The status returned depends only on level-two approvers for this extension.
		/// </summary>
		public async Task<WorkPermitStatusDBO> ProcessWorkPermitExtensionNextApproversAsync(int orgId, int workPermitId, int sequence, int extensionId)
		{
			int currentUserId = _currentUserDetails.CurentUserId;
			// When the current user has no approver row at this sequence, nothing is marked and no
			// creator notice goes out, but the next sequence is still notified and the status is
			// still worked out.
			var approverRecord = _repo.GetExtensionApproverByUserIdSequenceWorkPermitId(currentUserId, workPermitId, orgId, sequence, extensionId);
			// 1. Mark current user's approval as complete with timestamp
			if (approverRecord != null)
			{
				_repo.MarkExtensionApproverAsApproved(approverRecord.Id, workPermitId, orgId, currentUserId, extensionId);
				await SendExtensionWorkPermitApprovedInformToCreatorNotificationAsync(currentUserId, workPermitId, orgId, DateTime.UtcNow).ConfigureAwait(false);
			}

			// 2. Send to next L2 approvers (next sequence)
			int nextSequence = sequence + 1;
			await SendExtensionNotificationToNextL2Approvers(workPermitId, orgId, nextSequence).ConfigureAwait(false);

			// 3. Check if all approvers are complete
			var allApprovers = _repo.GetExtensionApproversByLevelAndWorkPermitId(workPermitId, orgId, ApproverLevel.LevelTwo, extensionId);
			var totalCount = allApprovers.Count;
			var completedCount = allApprovers.Count(a => a.IsApproved);
			// For example, with 3 approvers of whom 2 have approved, the partially approved status
			// is chosen, and with 3 of 3 the approved status is chosen. An empty list gives 0 == 0
			// and so picks the approved status.
			var newStatusId = totalCount == completedCount ? _repo.GetWorkPermitStatusByOrgIdAndPosition(orgId, (int)WorkPermitStatusEnum.ExtensionApprove) : _repo.GetWorkPermitStatusByOrgIdAndPosition(orgId, (int)WorkPermitStatusEnum.ExtensionPartiallyApprove);
			// 4. Return response appropriately
			return newStatusId;
		}
		/// <summary>
		/// Missing organisation or permit returns Error with HTTP 404. Any exception returns Error
		/// with the exception message. Success sets Data.ExportResponse.FilePath to the relative
		/// path used for both the local file and the upload.
		/// </summary>
		public async Task<BaseResponse> ExportWorkPermitPdfAsync(int orgId, int permitId)
		{
		    var response = new BaseResponse(ResponseStatus.Fail);
		    try
		    {
			var orgRepo = new OrganisationRepo(_conn);
			var orgDetails = await orgRepo.GetOrgById(orgId);
			if (orgDetails == null)
			{
			    response.Message = "No Organisation found for given orgId";
			    response.Status = ResponseStatus.Error;
			    response.HttpStatusCode = 404;
			    return response;
			}
			var orgBannerPath = orgDetails?.OrganisationBanner;
			var orgName = orgDetails.OrganisationName;
			var permitDetails = await _repo.GetWorkPermitById(orgId, permitId);
			if (permitDetails == null)
			{
			    response.Message = "Work permit not found for given id";
			    response.Status = ResponseStatus.Error;
			    response.HttpStatusCode = 404;
			    return response;
			}
			string shiftName = string.Empty;
			// A shift is looked up only for a positive ShiftId. Otherwise ShiftName stays an empty
			// string.
			if (permitDetails.ShiftId.HasValue && permitDetails.ShiftId.Value > 0)
			{
				var shiftObj = await _repo.GetShiftByIdAsync(permitDetails.ShiftId.Value);
				if (shiftObj != null) shiftName = shiftObj.Name;
			}
		var extensions = await _repo.GetWorkPermitExtensionDetailsById(permitId);
			var jobCategories = _repo.GetJobCategoriesByWorkPermitId(permitDetails.Id, orgId);
			var categories = await _repo.GetWorkPermitCategoriesByIds(orgId, jobCategories);
			var closureChecks = await _repo.GetClosureCheckByWorkPermitId(permitId);

			// ChecksConfig is deserialized from the stored JSON only when that JSON is not blank,
			// and a null approver list becomes an empty one.
			var permit = new WorkPermitResponseDTO
			{
			    Uid = permitDetails.Uid,
			    SiteName = permitDetails.SiteName,
			    DepartmentName = permitDetails.DepartmentName,
			    Approvers = await _repo.GetWorkPermitApproversWithStatusById(permitDetails.Id) ?? new List<WorkPermitApproverResponseDTO>(),
			    ChecksConfig = !string.IsNullOrWhiteSpace(permitDetails.ChecksJson) ? JsonConvert.DeserializeObject<WorkPermitCheckConfig>(permitDetails.ChecksJson) : null,
			    CreatedBy = permitDetails.CreatedBy,
			    CreatedOn = permitDetails.CreatedOn,
			    Description = permitDetails.Description,
			    DueDate = permitDetails.DueDate,
			    InitiatedBy = permitDetails.InitiatedBy,
			    InitiatedByName = permitDetails.InitiatedByName,
			    EndDate = permitDetails.EndDate,
			    Id = permitDetails.Id,
			    OrganisationId = permitDetails.OrganisationId,
			    StartDate = permitDetails.StartDate,
			    StartTime = permitDetails.StartTime,
			    EndTime = permitDetails.EndTime,
			    WorkPermitStatusId = permitDetails.WorkPermitStatusId,
			    WorkPermitStatusName = permitDetails.WorkPermitStatusName,
			    ShiftId = permitDetails.ShiftId,
			    ShiftName = shiftName,
			    Contractor = permitDetails.Contractor,
			    CategoryNameString = _repo.GetCategoryNamesByWorkPermitId(orgId, permitId)
			};
			// This time zone string is used for every later conversion and also for the timestamp
			// in the file name.
			var timeZone = new OrganisationRepo(_conn).GetTimeZoneByOrgId(orgId);
			// Convert section created dates (ChecksConfig.Sections) to org timezone
			if (permit.ChecksConfig?.Sections != null)
			{
			    foreach (var section in permit.ChecksConfig.Sections)
			    {
				// Null sections are skipped. The section's own CreatedOn and every check under it,
				// nested sub-checks included, are shifted into the organisation's time zone.
				if (section == null) continue;
				section.CreatedOn = TimeConverter.LocalTime(section.CreatedOn, timeZone);

				// Process all checks and subchecks recursively
				if (section.Checks != null)
				{
				    foreach (var check in section.Checks)
				    {
					ConvertCheckDates(check, timeZone, orgId);
				    }
				}
			    }
			}

			// These values are converted from permitDetails rather than from permit, so the
			// earlier copy into the DTO is replaced here.
			permit.CreatedOn = TimeConverter.LocalTime(permitDetails.CreatedOn, timeZone);
			permit.ModifiedOn = TimeConverter.LocalTime(permitDetails.ModifiedOn, timeZone);
			var historyFilter = new WorkPermitHistoryFilterDTO();
			int totalCount = 0;
			// The default history filter is passed, and totalCount is filled by the out parameter.
			var workPermitHistoryDetails = _repo.GetWorkPermitHistoryByEntityIdAndType(
			    historyFilter,
			    permitId,
			    WorkPermitCommentEntityType.WorkPermit,
			    out totalCount);
			// Attachments for all history entries are fetched at the same time. A null result
			// becomes an empty list, so the PDF code does not meet a null attachments collection.
			await Task.WhenAll(workPermitHistoryDetails.Select(async history =>
			{
			    history.Attachments = (await _repo.GetWorkPermitHistoryAttachments(history.Id, EntityType.WorkPermitHistory)) ?? new List<WorkPermitHistoryAttachmentDBO>();
			}));

			var auditlogBLL = new AuditLogBLL(_connectionString, _currentUserDetails);
			var permitComments = await auditlogBLL.GetEntityComments(orgId, null, permitId, WorkPermitCommentEntityType.WorkPermit.ToString());
			// Audit-log comments are reshaped into history records so both kinds can be sorted
			// together. Comment and Comments both hold the text, and the modified fields copy the
			// created fields.
			var legacyWorkPermitComments = permitComments.Select(c => new WorkPermitHistoryDBO
			{
			    Id = c.Id,
			    WorkPermitId = permitId,
			    EntityId = permitId,
			    EntityType = WorkPermitCommentEntityType.WorkPermit,
			    Comments = c.Comments,
			    Comment = c.Comments,
			    CreatedOn = c.CreatedOn,
			    CreatedBy = c.CreatedBy,
			    CreatedByName = c.CommentedByName,
			    ModifiedByName = c.CommentedByName,
			    CreatedByPicture = c.CreatedByPicture,
			    Status = (RecordStatus)c.Status,
			    ModifiedOn = c.CreatedOn,
			    ModifiedBy = c.CreatedBy
			}).ToList();

			if (workPermitHistoryDetails == null)
			    workPermitHistoryDetails = new List<WorkPermitHistoryDBO>();
			// History and comments are merged newest first by CreatedOn.
			workPermitHistoryDetails = workPermitHistoryDetails.Concat(legacyWorkPermitComments)
			    .OrderByDescending(x => x.CreatedOn)
			    .ToList();

			var exportData = new WorkPermitExportDTO
			{
			    WorkPermitDetails = permit,
			    WorkPermitHistoryDetails = workPermitHistoryDetails,
			    WorkPermitExtensionDetails = extensions,
			    WorkPermitCategoryDetails = categories,
			    ClosureChecks = closureChecks
			};
			string exportFolder = ConfigurationManager.AppSettings["WORK_PERMIT_EXPORT_FOLDER"];
			// Slashes in the UID are replaced so they do not become folder separators. For
			// example, WP/12 gives Work_Permit_WP_12_<timestamp>.pdf.
			string permitUid = permit.Uid.Replace("/", "_");
		string relativePath = Path.Combine(exportFolder, $"{"Work_Permit_"}{permitUid}_{JsReportPdfExportHelper.GetExportTimestamp(timeZone)}{".pdf"}");
		// MapPath resolves the relative path against the application root, so the PDF is first
		// written to local disk at the same relative location later used for the upload.
		string filePath = HttpContext.Current.Server.MapPath(Path.Combine("~", relativePath));
		// The value of the inspection flag named EnableTwoColumnsBasicDetails is passed to the PDF
		// helper as its remarks-in-details switch.
		bool enableRemarksInPermitDetails = await FetchBooleanInspectionFlag(orgId, "EnableTwoColumnsBasicDetails");
		IncidentReporter.API.Helpers.ExportWorkPermitPDFHelper.ExportWorkPermitPDF(exportData, orgBannerPath, orgName, filePath, timeZone, enableRemarksInPermitDetails);
			// The upload runs after the PDF has been written to filePath, since it reads that
			// file.
			AttachmentsHelper.UploadFileToS3(filePath, relativePath);
			response.Data = new BaseResponseData
			{
			    ExportResponse = new ExportResponse
			    {
				FilePath = relativePath
			    }
			};
			response.Status = ResponseStatus.Success;
		    }
		    catch (Exception ex)
		    {
			// The exception is logged and its message goes back to the caller. HttpStatusCode is
			// not set on this path.
			LogError(ex, null, "ExportWorkPermitPdfAsync");
			response.Message = ex.Message;
			response.Status = ResponseStatus.Error;
		    }
		    return response;
		}

		/// <summary>
		/// Changes the check in place and then walks its SubChecks depth first, so every level of
		/// nesting is converted.
		/// </summary>
		private void ConvertCheckDates(WorkPermitSectionCheck check, string timeZone, int orgId)
		{
		    if (check == null)
			return;

		    // Convert check date
		    if (check.Type == "datetime" && check.Value != null)
		    {
			// Only checks of type "datetime" are converted. The value may already be a DateTime,
			// or text that DateTime.TryParse accepts, and text that fails to parse is left
			// unchanged.
			if (check.Value is DateTime dateValue)
			{
			    check.Value = TimeConverter.LocalTime(dateValue, timeZone);
			}
			else if (DateTime.TryParse(check.Value.ToString(), out DateTime parsedDateValue))
			{
			    check.Value = TimeConverter.LocalTime(parsedDateValue, timeZone);
			}
		    }

		    // Convert signature date
		    if (check.SignatureConfiguration != null && check.SignatureConfiguration.SignedDateAndTime.HasValue)
		    {
			// The signed time is converted only when it has a value, using the same
			// DateTime-or-parse pattern as the check value.
			if (check.SignatureConfiguration.SignedDateAndTime is DateTime dtValue)
			{
			    check.SignatureConfiguration.SignedDateAndTime = TimeConverter.LocalTime(dtValue, timeZone);
			}
			else if (DateTime.TryParse(check.SignatureConfiguration.SignedDateAndTime.ToString(), out DateTime parsedDtValue))
			{
			    check.SignatureConfiguration.SignedDateAndTime = TimeConverter.LocalTime(parsedDtValue, timeZone);
			}
		    }

		    // Recursively process sub-checks
		    if (check.SubChecks != null)
		    {
			foreach (var subCheck in check.SubChecks)
			{
			    ConvertCheckDates(subCheck, timeZone, orgId);
			}
		    }
		}

        /// <summary>
        /// A null filter is treated as an empty one. The filter passed in is changed in place, so
        /// the caller sees its dates turned into UTC.
        /// </summary>
        public async Task<BaseResponse> GetDashboardPermitToWorkCounts(int orgId, int siteId, DashboardCountFilters filter)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                filter = filter ?? new DashboardCountFilters();
                var orgRepo = new OrganisationRepo(_conn);
                var tzId = orgRepo.GetTimeZoneByOrgId(orgId);
                // FindSystemTimeZoneById throws for an unknown id. The catch below turns that into
                // a generic error message and logs the details.
                var orgTimeZone = TimeZoneInfo.FindSystemTimeZoneById(tzId);
                ApplyDateFilters(filter, orgTimeZone);

                var counts = await _repo.GetDashboardPermitToWorkCounts(orgId, siteId, filter);

                response.Status = ResponseStatus.Success;
                response.Data = new BaseResponseData<PermitToWorkDashboardCountsDTO> { Response = counts };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "GetDashboardPermitToWorkCounts");
            }
            return response;
        }

        /// <summary>
        /// The time of day on each bound is dropped, and whole days in the organisation's zone are
        /// turned into a UTC range.
        /// </summary>
        private void ApplyDateFilters(DashboardCountFilters filter, TimeZoneInfo orgTimeZone)
        {
            if (filter.FromDate.HasValue)
            {
                var orgDate = filter.FromDate.Value.Date;
                // FromDate becomes the start of that local day in UTC. For example, in a zone at
                // UTC+05:30, local midnight on day D becomes 18:30 UTC on the day before.
                filter.FromDate = TimeZoneInfo.ConvertTimeToUtc(orgDate, orgTimeZone);
            }

            if (filter.ToDate.HasValue)
            {
                var orgDate = filter.ToDate.Value.Date;
                // ToDate becomes the last tick of that local day, so records from the whole end
                // day are included. For example, at UTC+05:30, day D ends at 18:29:59.9999999 UTC
                // on D.
                filter.ToDate = TimeZoneInfo.ConvertTimeToUtc(orgDate.AddDays(1).AddTicks(-1), orgTimeZone);
            }
        }
	}
}

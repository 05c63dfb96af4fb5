/*
 * Serves the PSSR endpoints. Every public method returns a BaseResponse that starts as Fail and
 * ends as Success, or as Error with a message and sometimes a 400 or 404 code. SetError catches
 * exceptions and turns them into Error. All reads and writes go through one PssrRepo and other
 * repos sharing the single MySqlConnection made in the constructor, and every record is stamped
 * with the caller's user id. Create, update and comment write history entries through AddHistory,
 * while create, update and delete record before-and-after snapshots through ToAuditLog and
 * LogAuditAsync. Details, updates and the PDF export assemble a review through
 * BuildPssrDetailsAsync, while uploads and exports rely on HttpContext.Current for posted files
 * and disk paths before copying files to S3.
 */
using DocumentService.Pdf;
using DocumentService.Pdf.Models;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web;

namespace IncidentReporter.API.BLL
{
    /// <summary>
    /// Business logic of the pre-startup safety reviews (PSSR) raised under a MOC: the review, its
    /// approvers, checks, attachments, comments and reminders, its list, export and PDF.
    /// </summary>
    public class PssrBLL : BaseBLL
    {
        /// <summary>
        /// Every repository call in this class goes through this repo or another repo built on the
        /// same _conn.
        /// </summary>
        private readonly PssrRepo _repo;
        /// <summary>
        /// Source of the acting user's id (CurentUserId), written into the created-by, modified-by
        /// and initiated-by fields and used to pick the user's accessible sites.
        /// </summary>
        private readonly RequestParams _currentUserDetails;
        /// <summary>
        /// One connection per instance, shared by the PssrRepo, IncidentsRepo, OrganisationRepo and
        /// UsersRepo objects constructed in this class.
        /// </summary>
        private readonly MySqlConnection _conn;
        /// <summary>
        /// Used only by LogAuditAsync, whose UsersRepo is built from the connection string instead
        /// of _conn.
        /// </summary>
        private readonly string _connectionString;

        /// <summary>
        /// Both arguments are stored as given; nothing touches the database until a method runs.
        /// </summary>
        public PssrBLL(string connectionString, RequestParams currentUserDetails)
        {
            _connectionString = connectionString;
            _currentUserDetails = currentUserDetails;
            _conn = new MySqlConnection(connectionString);
            _repo = new PssrRepo(_conn);
        }

        /// <summary>
        /// Lists the reviews matching the filter; a null filter is treated as an empty one.
        /// </summary>
        public async Task<BaseResponse> GetAllPssrRequests(int orgId, PssrRequestFilterDTO filter)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                filter = filter ?? new PssrRequestFilterDTO();
                // With no sites requested, the list is limited to the sites the current user can
                // access in orgId, so an empty SiteId never means every site.
                if (filter.SiteId == null || !filter.SiteId.Any())
                {
                    filter.SiteId = new IncidentsRepo(_conn).GetUserAccessibleSites(orgId, _currentUserDetails.CurentUserId);
                }
                // ShowPendingWithMe narrows to the current user only when no UserId was supplied;
                // an explicit UserId wins.
                if (filter.ShowPendingWithMe && filter.UserId == null)
                {
                    filter.UserId = _currentUserDetails.CurentUserId;
                }
                response.Data = await _repo.GetAllPssrRequestsAsync(orgId, filter).ConfigureAwait(false);
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                SetError(response, ex);
            }
            return response;
        }

        /// <summary>
        /// Returns the assembled review, or a 404 response when no review with that id exists in
        /// orgId.
        /// </summary>
        public async Task<BaseResponse> GetPssrDetailsById(int orgId, int pssrId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var details = await BuildPssrDetailsAsync(orgId, pssrId).ConfigureAwait(false);
                if (details == null)
                {
                    return NotFound(response);
                }
                response.Status = ResponseStatus.Success;
                response.Data = details;
            }
            catch (Exception ex)
            {
                SetError(response, ex);
            }
            return response;
        }

        /// <summary>
        /// Returns whatever status list the repo holds for orgId as a success, even when it is
        /// empty.
        /// </summary>
        public async Task<BaseResponse> GetPssrStatuses(int orgId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                response.Data = await _repo.GetPssrStatusesByOrgId(orgId).ConfigureAwait(false);
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                SetError(response, ex);
            }
            return response;
        }

        /// <summary>
        /// Raises a review in the organisation the request names; the approvers are informed
        /// through the queue.
        /// </summary>
        public async Task<BaseResponse> CreatePssrAsync(PssrRequestDTO request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                string error = null;
                // The checks run in order and the first failure wins: a missing request,
                // organisation or site, then a status not defined for the organisation, then a
                // MocId naming no MOC there. A null MocId skips the MOC check.
                if (request == null || request.OrganisationId <= 0 || request.SiteId <= 0)
                    error = "Organisation and site are required.";
                else if (_repo.GetPssrStatusById(request.OrganisationId, request.StatusId) == null)
                    error = "PSSR status not found.";
                else if (request.MocId.HasValue && !_repo.MocRequestExists(request.OrganisationId, request.MocId.Value))
                    error = "MOC not found.";
                // A validation failure returns 400 before anything is written.
                if (error != null)
                {
                    response.Status = ResponseStatus.Error;
                    response.HttpStatusCode = 400;
                    response.Message = error;
                    return response;
                }

                int orgId = request.OrganisationId;
                var organisation = await new OrganisationRepo(_conn).GetOrgById(orgId).ConfigureAwait(false);
                var site = new IncidentsRepo(_conn).GetLocationByOrgIdAndId(orgId, request.SiteId);
                // The UID is built before the insert. A missing organisation or site passes a null
                // short code, which becomes an empty segment in string.Join, or is skipped when
                // SiteShortCode is optional.
                string uid = await GeneratePssrUidAsync(orgId, organisation?.OrganisationShortCode, site?.SiteShortCode).ConfigureAwait(false);

                var pssr = new PssrRequestDBO
                {
                    Uid = uid,
                    OrganisationId = orgId,
                    SiteId = request.SiteId,
                    InitiatedBy = _currentUserDetails.CurentUserId,
                    Location = request.Location,
                    DepartmentId = request.DepartmentId,
                    MocId = request.MocId,
                    StatusId = request.StatusId,
                    DueDate = request.DueDate,
                    CreatedBy = _currentUserDetails.CurentUserId,
                    CreatedOn = DateTime.UtcNow,
                    ModifiedBy = _currentUserDetails.CurentUserId,
                    ModifiedOn = DateTime.UtcNow,
                    Status = RecordStatus.Active
                };
                // The insert's return value becomes the id that approvers, checks, reminders,
                // history and the audit entry are keyed to, so all of them must follow this line.
                pssr.Id = _repo.InsertPssrRequest(pssr);

                // A null approver list yields no approvers; each entry keeps its role and user id
                // and is tied to the new review id.
                var approvers = (request.Approvers ?? new List<PssrApproverDTO>())
                    .Select(a => new PssrApproverDBO { PssrId = pssr.Id, MimetoRoleId = a.MimetoRoleId, UserId = a.UserId, Status = RecordStatus.Active }).ToList();
                _repo.ReplacePssrApprovers(pssr.Id, approvers, _currentUserDetails.CurentUserId);
                if (request.PssrChecks != null)
                {
                    // The checks are stored as one JSON string, which BuildPssrDetailsAsync later
                    // reads back and parses.
                    _repo.SavePssrChecks(pssr.Id, JsonConvert.SerializeObject(request.PssrChecks), _currentUserDetails.CurentUserId);
                }
                // SaveReminders copies each reminder's organisation, review id and UID from pssr,
                // which by now has its Id set.
                SaveReminders(pssr, request.RemindersConfig);
                AddHistory(pssr.Id, "Created the PSSR " + uid);

                // The row is re-read so the audit snapshot and the notification carry joined names
                // such as site and initiator, which were never set on pssr.
                var created = _repo.GetPssrDetailsById(orgId, pssr.Id);
                // Creation logs null as the old value and the full snapshot as the new one.
                await LogAuditAsync(pssr.Id, AuditLogChangeType.Created, null, ToAuditLog(created, approvers)).ConfigureAwait(false);

                // With no approvers no notification message is sent.
                if (approvers.Any())
                {
                    var notificationObject = new Event(Events.NOTIFICATION_FOR_PSSR_ASSIGNMENT.ToString());
                    // UserIds is sent as a JSON string of distinct ids, so approver user ids 4, 4
                    // and 9 are sent as [4,9] and user 4 is notified once.
                    notificationObject.Add("UserIds", JsonConvert.SerializeObject(approvers.Select(a => a.UserId).Distinct().ToList()));
                    notificationObject.Add("PssrId", pssr.Id);
                    notificationObject.Add("PssrUid", uid);
                    notificationObject.Add("OrganisationName", organisation?.OrganisationName);
                    notificationObject.Add("SiteName", created?.SiteName);
                    notificationObject.Add("CreatedByUserName", created?.InitiatedByName);
                    notificationObject.Add("OrgId", orgId);
                    LogInfo("NotificationObject: {@Object}", notificationObject, nameof(CreatePssrAsync));
                    // The event is published to the topic named by the NOTIFICATIONS_TOPIC_NAME
                    // app setting.
                    NsqHelper.AddToNSQ(notificationObject, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"]);
                }

                response.Status = ResponseStatus.Success;
                response.Message = "PSSR created successfully.";
                // The response echoes the saved fields and approvers; DueDate is saved but not
                // part of this DTO.
                response.Data = new CreatePssrResponseDTO
                {
                    Id = pssr.Id,
                    Uid = uid,
                    OrganisationId = orgId,
                    SiteId = pssr.SiteId,
                    Location = pssr.Location,
                    DepartmentId = pssr.DepartmentId,
                    MocId = pssr.MocId,
                    StatusId = pssr.StatusId,
                    CreatedBy = pssr.CreatedBy,
                    CreatedOn = pssr.CreatedOn,
                    InitiatedBy = pssr.InitiatedBy,
                    ModifiedOn = pssr.ModifiedOn,
                    Approvers = approvers.Select(a => new PssrApproverResponseDTO { MimetoRoleId = a.MimetoRoleId, UserId = a.UserId }).ToList()
                };
            }
            catch (Exception ex)
            {
                SetError(response, ex);
            }
            return response;
        }

        /// <summary>
        /// Overwrites the review's editable fields from the request; approvers, checks and
        /// reminders that are null in the request are left as they were.
        /// </summary>
        public async Task<BaseResponse> UpdatePssrDetailsById(int orgId, int pssrId, UpdatePssrRequestDTO request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // Existence is checked before validation, so a bad request for an unknown id gets
                // 404 rather than 400.
                var existing = _repo.GetPssrDetailsById(orgId, pssrId);
                if (existing == null)
                {
                    return NotFound(response);
                }
                string error = null;
                // Same checks as CreatePssrAsync, except that the organisation comes from the
                // argument instead of the request.
                if (request == null || request.SiteId <= 0)
                    error = "Site is required.";
                else if (_repo.GetPssrStatusById(orgId, request.StatusId) == null)
                    error = "PSSR status not found.";
                else if (request.MocId.HasValue && !_repo.MocRequestExists(orgId, request.MocId.Value))
                    error = "MOC not found.";
                if (error != null)
                {
                    response.Status = ResponseStatus.Error;
                    response.HttpStatusCode = 400;
                    response.Message = error;
                    return response;
                }

                // Approvers are read before any change so the audit entry can show the old list.
                var oldApprovers = _repo.GetPssrApprovers(pssrId);
                // Only the editable fields are set: the UID is carried over and the created-by and
                // record-status fields are not set here.
                var updated = new PssrRequestDBO
                {
                    Id = pssrId,
                    Uid = existing.Uid,
                    OrganisationId = orgId,
                    SiteId = request.SiteId,
                    Location = request.Location,
                    DepartmentId = request.DepartmentId,
                    MocId = request.MocId,
                    StatusId = request.StatusId,
                    DueDate = request.DueDate,
                    ModifiedBy = _currentUserDetails.CurentUserId,
                    ModifiedOn = DateTime.UtcNow
                };
                _repo.UpdatePssrRequest(updated);

                if (request.Approvers != null)
                {
                    // request.Approvers goes to the repo as sent, without being rebuilt as in
                    // CreatePssrAsync.
                    _repo.ReplacePssrApprovers(pssrId, request.Approvers, _currentUserDetails.CurentUserId);
                }
                if (request.PssrChecks != null)
                {
                    _repo.SavePssrChecks(pssrId, JsonConvert.SerializeObject(request.PssrChecks), _currentUserDetails.CurentUserId);
                }
                // Only the listed attachment ids are removed; a null or empty list leaves every
                // attachment.
                if (request.DeleteAttachmentIds != null && request.DeleteAttachmentIds.Any())
                {
                    _repo.DeletePssrAttachmentsByIds(pssrId, request.DeleteAttachmentIds);
                }
                if (request.RemindersConfig != null)
                {
                    // Reminders are deleted and then rebuilt from the request, so an empty list
                    // clears them all while a null list keeps them.
                    _repo.DeletePssrReminders(pssrId);
                    SaveReminders(updated, request.RemindersConfig);
                }
                // A status change adds a history line made of the new status's past-tense name
                // plus " the PSSR"; an unchanged status adds none.
                if (existing.StatusId != request.StatusId)
                {
                    AddHistory(pssrId, _repo.GetPssrStatusPastTenseName(orgId, request.StatusId) + " the PSSR");
                }
                // The comment is written after the status line, as a separate history entry.
                if (!string.IsNullOrWhiteSpace(request.Comment))
                {
                    AddHistory(pssrId, request.Comment);
                }

                var after = _repo.GetPssrDetailsById(orgId, pssrId);
                // The old snapshot uses the pre-update row and approvers; the new one re-reads
                // both after all the writes.
                await LogAuditAsync(pssrId, AuditLogChangeType.Updated, ToAuditLog(existing, oldApprovers), ToAuditLog(after, _repo.GetPssrApprovers(pssrId))).ConfigureAwait(false);

                response.Status = ResponseStatus.Success;
                response.Message = "PSSR updated successfully.";
                // The response carries the full assembled review, the same shape
                // GetPssrDetailsById returns.
                response.Data = await BuildPssrDetailsAsync(orgId, pssrId).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                SetError(response, ex);
            }
            return response;
        }

        /// <summary>
        /// Adds a comment to the review's history; with a StatusId the review moves to that status.
        /// </summary>
        public async Task<BaseResponse> CreatePssrCommentAsync(int orgId, int pssrId, CreatePssrCommentRequestDTO request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // A missing review returns 404 before the comment is validated.
                if (_repo.GetPssrDetailsById(orgId, pssrId) == null)
                {
                    return NotFound(response);
                }
                if (request == null || string.IsNullOrWhiteSpace(request.Comment))
                {
                    response.Status = ResponseStatus.Error;
                    response.HttpStatusCode = 400;
                    response.Message = "Comment is required.";
                    return response;
                }
                // The status is validated and changed before the comment is written; an unknown
                // status returns 400 with nothing written.
                if (request.StatusId.HasValue)
                {
                    if (_repo.GetPssrStatusById(orgId, request.StatusId.Value) == null)
                    {
                        response.Status = ResponseStatus.Error;
                        response.HttpStatusCode = 400;
                        response.Message = "PSSR status not found.";
                        return response;
                    }
                    _repo.UpdatePssrRequestStatus(pssrId, orgId, request.StatusId.Value, _currentUserDetails.CurentUserId);
                }

                // AddHistory returns the new entry's id, which is used to pick that entry out for
                // the response.
                int commentId = AddHistory(pssrId, request.Comment);
                response.Status = ResponseStatus.Success;
                response.Message = "Comment added successfully.";
                // This is read straight from the repo rather than through LoadHistory;
                // FirstOrDefault yields null if the id is not among the review's history entries.
                response.Data = _repo.GetPssrHistory(pssrId, PssrEntityType.PssrHistory).FirstOrDefault(h => h.Id == commentId);
            }
            catch (Exception ex)
            {
                SetError(response, ex);
            }
            return await Task.FromResult(response);
        }

        /// <summary>
        /// Attaches the request's uploaded files to one comment, the history entry with id
        /// commentId.
        /// </summary>
        public async Task<BaseResponse> UploadPssrCommentAttachments(int orgId, int pssrId, int commentId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            // The comment must belong to this review. These lookups run outside any try, so a
            // database error here reaches the caller instead of becoming an Error response.
            if (_repo.GetPssrDetailsById(orgId, pssrId) == null || !_repo.PssrCommentExists(pssrId, commentId))
            {
                return NotFound(response);
            }
            return await Task.FromResult(SaveUploadedFiles(response, orgId, PssrEntityType.PssrHistory, commentId));
        }

        /// <summary>
        /// Attaches the request's uploaded files to the review itself.
        /// </summary>
        public async Task<BaseResponse> UploadPssrAttachments(int orgId, int pssrId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            if (_repo.GetPssrDetailsById(orgId, pssrId) == null)
            {
                return NotFound(response);
            }
            return await Task.FromResult(SaveUploadedFiles(response, orgId, PssrEntityType.PssrAttachment, pssrId));
        }

        /// <summary>
        /// Writes every review matching the filter to an .xls file and returns its relative path.
        /// </summary>
        public async Task<BaseResponse> ExportAllPssrAsync(int orgId, PssrRequestFilterDTO filter)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                filter = filter ?? new PssrRequestFilterDTO();
                // As in GetAllPssrRequests, an empty site list defaults to the user's accessible
                // sites; the filter object passed in is itself changed.
                if (filter.SiteId == null || !filter.SiteId.Any())
                {
                    filter.SiteId = new IncidentsRepo(_conn).GetUserAccessibleSites(orgId, _currentUserDetails.CurentUserId);
                }
                // Paging is cleared so the export covers every matching review.
                filter.PageNumber = 0;
                filter.PageLimit = 0;
                var result = await _repo.GetAllPssrRequestsAsync(orgId, filter).ConfigureAwait(false);
                // No matching rows leaves the status as Fail with a message, and no file is
                // written.
                if (result.PssrRequests == null || !result.PssrRequests.Any())
                {
                    response.Message = "No records found.";
                    return response;
                }

                string timeZone = new OrganisationRepo(_conn).GetTimeZoneByOrgId(orgId);
                // The file name is "Pssr_" plus the current time in the organisation's time zone,
                // formatted by the EXPORTED_FILE_DATE_FORMAT setting.
                string fileName = "Pssr_" + TimeConverter.LocalTime(DateTime.UtcNow, timeZone).ToString(ConfigurationManager.AppSettings["EXPORTED_FILE_DATE_FORMAT"]);
                string filePathToExport = Path.Combine(ConfigurationManager.AppSettings["PSSR_EXPORTS_FOLDER"], fileName + ".xls");
                // MapPath turns the relative export path into a disk path under the site root; the
                // next line creates its folder if missing.
                string webRootPath = HttpContext.Current.Server.MapPath("~/" + filePathToExport);
                Directory.CreateDirectory(Path.GetDirectoryName(webRootPath));

                // This array fixes the sheet's column order; a requested name that matches none of
                // these entries, ignoring case, is dropped.
                var columns = new[] { "Uid", "SiteName", "Location", "DepartmentName", "MocUID", "StatusName", "InitiatedByName", "DueDate", "CreatedOn" };
                // The requested columns, when given, choose and order the sheet's columns.
                var selected = filter.Columns != null && filter.Columns.Any()
                    ? columns.Where(c => filter.Columns.Contains(c, StringComparer.OrdinalIgnoreCase)).ToArray()
                    : columns;
                var table = new DataTable();
                foreach (var column in selected) table.Columns.Add(column);
                foreach (var pssr in result.PssrRequests)
                {
                    // The keys match the column names exactly, so each selected column can be
                    // looked up per row.
                    var values = new Dictionary<string, object>
                    {
                        ["Uid"] = pssr.Uid,
                        ["SiteName"] = pssr.SiteName,
                        ["Location"] = pssr.Location,
                        ["DepartmentName"] = pssr.DepartmentName,
                        ["MocUID"] = pssr.MocUID,
                        ["StatusName"] = pssr.StatusName,
                        ["InitiatedByName"] = pssr.InitiatedByName,
                        ["DueDate"] = pssr.DueDate.HasValue ? DateConversionHelper.ConvertDateToString(pssr.DueDate.Value) : string.Empty,
                        ["CreatedOn"] = DateConversionHelper.ConvertDateTimeToLocalString(pssr.CreatedOn, timeZone)
                    };
                    // Each row follows the selected column order, and null values become empty
                    // strings; a review with no department gets an empty DepartmentName cell.
                    table.Rows.Add(selected.Select(c => values[c] ?? string.Empty).ToArray());
                }

                // The table is written as a single sheet named fileName, with no extra sheets.
                ExcelHelper.WriteMultipleSheetsDataToExcel(new KeyValuePair<string, DataTable>(fileName, table), new Dictionary<string, DataTable>(), webRootPath);
                // The local file is uploaded under the same relative path that is returned to the
                // caller.
                AttachmentsHelper.UploadFileToS3(webRootPath, filePathToExport);
                response.Status = ResponseStatus.Success;
                response.Data = new BaseResponseData { ExportResponse = new ExportResponse { FilePath = filePathToExport } };
            }
            catch (Exception ex)
            {
                SetError(response, ex);
            }
            return response;
        }

        /// <summary>
        /// Soft-deletes the review with its approvers, attachments and comments.
        /// </summary>
        public BaseResponse DeletePssr(int orgId, int pssrId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var existing = _repo.GetPssrDetailsById(orgId, pssrId);
                if (existing == null)
                {
                    return NotFound(response);
                }
                // The repo's delete methods take id lists, so the one id is wrapped in a list.
                var ids = new List<int> { pssrId };
                // Comment attachments go first, then comments, review attachments, approvers and
                // reminders, and the review row last.
                _repo.DeletePssrHistoryAttachmentsByPssrIds(ids);
                _repo.DeletePssrCommentsByPssrIds(ids);
                _repo.DeletePssrAttachmentsByPssrIds(ids);
                _repo.DeletePssrApproversByPssrIds(ids);
                _repo.DeletePssrReminders(pssrId);
                _repo.DeletePssrByIds(orgId, ids);
                // The audit call is waited on synchronously because this method is not async; the
                // snapshot carries no approver list.
                LogAuditAsync(pssrId, AuditLogChangeType.Deleted, ToAuditLog(existing, null), null).GetAwaiter().GetResult();

                response.Status = ResponseStatus.Success;
                response.Message = "PSSR deleted successfully.";
            }
            catch (Exception ex)
            {
                SetError(response, ex);
            }
            return response;
        }

        /// <summary>
        /// Writes the review (details, approvers, checks, history) as a PDF from the PSSR template
        /// and returns its path.
        /// </summary>
        public async Task<BaseResponse> ExportPssrPdf(int orgId, int pssrId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // BuildPssrDetailsAsync supplies the approvers, checks and history that the PDF
                // lists.
                var details = await BuildPssrDetailsAsync(orgId, pssrId).ConfigureAwait(false);
                if (details == null)
                {
                    return NotFound(response);
                }
                var organisation = await new OrganisationRepo(_conn).GetOrgById(orgId).ConfigureAwait(false);
                string timeZone = new OrganisationRepo(_conn).GetTimeZoneByOrgId(orgId);
                // The path is the exports folder, then the org id, then the UID with "/" turned
                // into "_" plus the current UTC ticks, so UID ORG/S1/PSSR/00008 gives
                // ORG_S1_PSSR_00008_<ticks>.pdf. Without a UID the review id is used.
                string relativePath = Path.Combine(ConfigurationManager.AppSettings["PSSR_EXPORTS_FOLDER"], orgId.ToString(),
                    (details.Uid ?? pssrId.ToString()).Replace("/", "_") + "_" + DateTime.UtcNow.Ticks + ".pdf");
                string filePath = HttpContext.Current.Server.MapPath(Path.Combine("~", relativePath));
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));

                // Every value taken from data is HTML-encoded, with null printed as empty, before
                // it enters the template; only the fragments built here are passed as markup.
                string Encode(object value) => WebUtility.HtmlEncode(value?.ToString() ?? string.Empty);
                var userNames = new UsersRepo(_conn);
                // One list item per approver, showing the display name looked up by user id.
                var approversHtml = new StringBuilder("<ul>");
                foreach (var approver in details.PssrApprovers ?? new List<PssrApproverDBO>())
                    approversHtml.Append("<li>").Append(Encode(userNames.GetUserDisplayName(approver.UserId))).Append("</li>");
                approversHtml.Append("</ul>");

                var checksHtml = new StringBuilder();
                // Each stored checks document is read for a Sections array; a null document, or
                // one without Sections, adds nothing.
                foreach (var section in (details.PssrChecks ?? new List<PssrCheckResponseDTO>()).SelectMany(c => c.Checks?["Sections"] as JArray ?? new JArray()))
                {
                    // Each section becomes a heading and a table with one row per check, giving
                    // its Check, Value and Remarks; missing fields print empty.
                    checksHtml.Append("<h3>").Append(Encode(section["SectionName"])).Append("</h3><table>");
                    foreach (var check in section["Checks"] as JArray ?? new JArray())
                        checksHtml.Append("<tr><td>").Append(Encode(check["Check"])).Append("</td><td>").Append(Encode(check["Value"])).Append("</td><td>").Append(Encode(check["Remarks"])).Append("</td></tr>");
                    checksHtml.Append("</table>");
                }

                var historyHtml = new StringBuilder("<ul>");
                // Each history line reads the local time, the commenter's name and the comment.
                foreach (var entry in details.PssrHistory ?? new List<PssrHistoryDBO>())
                    historyHtml.Append("<li>").Append(Encode(DateConversionHelper.ConvertDateTimeToLocalString(entry.CreatedOn, timeZone))).Append(" ")
                        .Append(Encode(entry.CommentedByName)).Append(": ").Append(Encode(entry.Comment)).Append("</li>");
                historyHtml.Append("</ul>");

                // Each Placeholder names a slot in the PSSR template that receives its Content.
                var contents = new List<ContentMetaData>
                {
                    new ContentMetaData { Placeholder = "Organisation", Content = Encode(organisation?.OrganisationName) },
                    new ContentMetaData { Placeholder = "PssrUID", Content = Encode(details.Uid) },
                    new ContentMetaData { Placeholder = "Status", Content = Encode(details.StatusName) },
                    new ContentMetaData { Placeholder = "Site", Content = Encode(details.SiteName) },
                    new ContentMetaData { Placeholder = "Location", Content = Encode(details.Location) },
                    new ContentMetaData { Placeholder = "Department", Content = Encode(details.DepartmentName) },
                    new ContentMetaData { Placeholder = "MocUID", Content = Encode(details.MocUID) },
                    new ContentMetaData { Placeholder = "InitiatedByName", Content = Encode(details.InitiatedByName) },
                    new ContentMetaData { Placeholder = "CreatedOn", Content = Encode(DateConversionHelper.ConvertDateTimeToLocalString(details.CreatedOn, timeZone)) },
                    new ContentMetaData { Placeholder = "Approvers", Content = approversHtml.ToString() },
                    new ContentMetaData { Placeholder = "Checks", Content = checksHtml.ToString() },
                    new ContentMetaData { Placeholder = "History", Content = historyHtml.ToString() }
                };
                string basePath = ConfigurationManager.AppSettings["API_BASE_FOLDER"];
                // The template path and the PDF executable path are both resolved under
                // API_BASE_FOLDER from app settings.
                string templatePath = Path.Combine(basePath, ConfigurationManager.AppSettings["TEMPLATES_FOLDER"], ConfigurationManager.AppSettings["EXPORT_PSSR_PDF_TEMPLATE"]);
                // The generator writes filePath on disk, which is then uploaded under
                // relativePath, the path returned.
                PdfDocumentGenerator.GeneratePdfByTemplate(Path.Combine(basePath, ConfigurationManager.AppSettings["EXPORT_PDF_EXECUTABLE_FILEPATH"]), templatePath, contents, filePath);
                AttachmentsHelper.UploadFileToS3(filePath, relativePath);

                response.Status = ResponseStatus.Success;
                response.Data = new BaseResponseData { ExportResponse = new ExportResponse { FilePath = relativePath } };
            }
            catch (Exception ex)
            {
                SetError(response, ex);
            }
            return response;
        }

        /// <summary>
        /// The organisation's PSSR category of the given name, with its checks configuration.
        /// </summary>
        public async Task<BaseResponse> GetPssrCategoryById(int orgId, PssrChecksDTO categoryFilter)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // The category is found by CategoryName; a blank name returns 400 and an unknown
                // one 404.
                if (categoryFilter == null || string.IsNullOrWhiteSpace(categoryFilter.CategoryName))
                {
                    response.Status = ResponseStatus.Error;
                    response.HttpStatusCode = 400;
                    response.Message = "Category name is required.";
                    return response;
                }
                var category = _repo.GetPssrCategoryByName(orgId, categoryFilter.CategoryName);
                if (category == null)
                {
                    return NotFound(response);
                }
                // A blank ConfigurationJson leaves Configuration unset; otherwise it is parsed
                // into a PssrChecksRequestDTO.
                if (!string.IsNullOrWhiteSpace(category.ConfigurationJson))
                {
                    category.Configuration = JsonConvert.DeserializeObject<PssrChecksRequestDTO>(category.ConfigurationJson);
                }
                response.Status = ResponseStatus.Success;
                response.Data = category;
            }
            catch (Exception ex)
            {
                SetError(response, ex);
            }
            return await Task.FromResult(response);
        }

        /// <summary>
        /// Returns the review's history of the given entity type with each entry's attachments, or
        /// 404 for an unknown review.
        /// </summary>
        public async Task<BaseResponse> GetPssrHistory(int orgId, int pssrId, PssrEntityType entityType)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                if (_repo.GetPssrDetailsById(orgId, pssrId) == null)
                {
                    return NotFound(response);
                }
                response.Status = ResponseStatus.Success;
                response.Data = LoadHistory(pssrId, entityType);
            }
            catch (Exception ex)
            {
                SetError(response, ex);
            }
            return await Task.FromResult(response);
        }

        /// <summary>
        /// Runs synchronously and wraps its result in a finished task. A missing review gives a
        /// null result, which callers turn into 404.
        /// </summary>
        private Task<GetPssrResponseDTO> BuildPssrDetailsAsync(int orgId, int pssrId)
        {
            var pssr = _repo.GetPssrDetailsById(orgId, pssrId);
            if (pssr == null)
            {
                return Task.FromResult<GetPssrResponseDTO>(null);
            }
            // Round-tripping through JObject copies every property whose name matches between the
            // repo row and the response DTO.
            var details = JObject.FromObject(pssr).ToObject<GetPssrResponseDTO>();
            // Status here is a bool, true only for an Active record.
            details.Status = pssr.Status == RecordStatus.Active;
            details.PssrApprovers = _repo.GetPssrApprovers(pssrId);
            details.PssrAttachments = _repo.GetPssrAttachments(PssrEntityType.PssrAttachment, pssrId).Select(ToAttachment).ToList();
            details.PssrHistory = LoadHistory(pssrId, PssrEntityType.PssrHistory);
            details.PssrReminders = _repo.GetPssrReminders(pssrId);
            // Each stored checks string is parsed into a JToken, with blank ones becoming null;
            // every row is marked Active.
            details.PssrChecks = _repo.GetPssrChecks(pssrId).Select(c => new PssrCheckResponseDTO
            {
                Id = c.Id,
                PssrId = pssrId,
                Checks = string.IsNullOrWhiteSpace(c.Checks) ? null : JToken.Parse(c.Checks),
                Status = RecordStatus.Active
            }).ToList();
            return Task.FromResult(details);
        }

        /// <summary>
        /// Runs one attachment query per history entry, each keyed by PssrHistory and the entry's
        /// id.
        /// </summary>
        private List<PssrHistoryDBO> LoadHistory(int pssrId, PssrEntityType entityType)
        {
            var history = _repo.GetPssrHistory(pssrId, entityType);
            foreach (var entry in history)
            {
                // The attachment lookup uses PssrHistory whatever entityType was asked for.
                entry.Attachments = _repo.GetPssrAttachments(PssrEntityType.PssrHistory, entry.Id).Select(ToAttachment).ToList();
            }
            return history;
        }

        /// <summary>
        /// EntityId is copied into PssrId for every entity type, so for a comment attachment it
        /// holds the comment's id. A type name that is not a member of AttachmentTypeDBO maps to
        /// the enum's default value.
        /// </summary>
        private static PssrAttachmentsDTO ToAttachment(PssrAttachmentsDBO attachment)
        {
            return new PssrAttachmentsDTO
            {
                Id = attachment.Id,
                PssrId = attachment.EntityId,
                EntityType = attachment.EntityType,
                FilePath = attachment.FilePath,
                AttachmentType = Enum.TryParse(attachment.AttachmentTypeName, out AttachmentTypeDBO type) ? type : default(AttachmentTypeDBO),
                CreatedBy = attachment.CreatedBy,
                CreatedOn = attachment.CreatedOn
            };
        }

        /// <summary>
        /// Every posted file must convert and have a known attachment type. The first that fails
        /// ends the method with 400 and InvalidImage before any record is inserted.
        /// </summary>
        private BaseResponse SaveUploadedFiles(BaseResponse response, int orgId, PssrEntityType entityType, int entityId)
        {
            try
            {
                var attachments = new List<PssrAttachmentsDBO>();
                for (int i = 0; i < HttpContext.Current.Request.Files.Count; i++)
                {
                    var attachment = AttachmentsHelper.ConvertToAttachment(HttpContext.Current.Request.Files[i]);
                    var attachmentType = attachment == null ? null : AttachmentsHelper.GetFileAttachmentType(AttachmentsHelper.GetFileExtension(attachment.FileName));
                    if (attachmentType == null)
                    {
                        response.Status = ResponseStatus.Error;
                        response.ErrorCode = DAL.Models.ErrorCode.InvalidImage;
                        response.HttpStatusCode = 400;
                        return response;
                    }
                    // Each file is saved under PSSR_ATTACHMENTS_FOLDER for the organisation as its
                    // record is built, and the returned path is what the record stores.
                    attachments.Add(new PssrAttachmentsDBO
                    {
                        EntityType = entityType,
                        EntityId = entityId,
                        AttachmentTypeName = attachmentType.Value.ToString(),
                        FilePath = AttachmentsHelper.SaveAttachment(attachment, ConfigurationManager.AppSettings["PSSR_ATTACHMENTS_FOLDER"], orgId),
                        CreatedBy = _currentUserDetails.CurentUserId,
                        CreatedOn = DateTime.UtcNow
                    });
                }
                // All records are inserted together after the loop.
                _repo.InsertPssrAttachments(attachments);
                response.Status = ResponseStatus.Success;
                // The response lists every attachment of that entity, not only the new ones.
                response.Data = _repo.GetPssrAttachments(entityType, entityId).Select(ToAttachment).ToList();
            }
            catch (Exception ex)
            {
                SetError(response, ex);
            }
            return response;
        }

        /// <summary>
        /// A null list saves nothing. Each reminder is completed from pssr and inserted with its
        /// user ids and pssr's due date.
        /// </summary>
        private void SaveReminders(PssrRequestDBO pssr, List<PssrReminderDBO> reminders)
        {
            foreach (var reminder in reminders ?? new List<PssrReminderDBO>())
            {
                reminder.OrganisationId = pssr.OrganisationId;
                reminder.PssrId = pssr.Id;
                reminder.PssrUid = pssr.Uid;
                // The user ids are also kept as a JSON string, so ids 3 and 5 become "[3,5]" and a
                // null list is stored as "[]".
                reminder.UserIdRaw = JsonConvert.SerializeObject(reminder.UserId ?? new List<int>());
                reminder.CreatedBy = _currentUserDetails.CurentUserId;
                reminder.CreatedOn = DateTime.UtcNow;
                _repo.InsertPssrReminder(reminder, reminder.UserId, pssr.DueDate);
            }
        }

        /// <summary>
        /// Writes one active history entry for the review under the current user and returns the id
        /// the repo gives it.
        /// </summary>
        private int AddHistory(int pssrId, string comment)
        {
            return _repo.InsertPssrHistory(new PssrHistoryDBO
            {
                EntityId = pssrId,
                EntityType = PssrEntityType.PssrHistory,
                Comment = comment,
                CreatedBy = _currentUserDetails.CurentUserId,
                CreatedOn = DateTime.UtcNow,
                ModifiedBy = _currentUserDetails.CurentUserId,
                ModifiedOn = DateTime.UtcNow,
                Status = RecordStatus.Active
            });
        }

        /// <summary>
        /// The UID in the organisation's PssrUIDFormatOptions form, its serial one more than the
        /// highest among the organisation's PSSR UIDs of the same prefix.
        /// </summary>
        private async Task<string> GeneratePssrUidAsync(int orgId, string organisationShortCode, string siteShortCode)
        {
            // PageFlags in the organisation's preferences is a JSON array of objects, and the
            // first object holding a PssrUIDFormatOptions key supplies the format.
            var preferences = await new OrganisationRepo(_conn).GetOrganisationPreferences(orgId).ConfigureAwait(false);
            // Missing preferences or flags act as an empty array, which leads to the exception
            // below.
            var pageFlags = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(preferences?.PageFlags ?? "[]") ?? new List<Dictionary<string, object>>();
            var setting = pageFlags.FirstOrDefault(p => p.ContainsKey("PssrUIDFormatOptions"));
            // A key whose value is not a JSON object also yields no options.
            var options = (setting?["PssrUIDFormatOptions"] as JObject)?.ToObject<PssrUIDFormatOptions>();
            if (options?.Attributes == null || !options.Attributes.Any())
                throw new InvalidOperationException("PSSR UID format options not found.");

            // The separator defaults to "/".
            string separator = options.Separator ?? "/";
            var optional = options.OptionalAttributes ?? new List<string>();
            var parts = new List<string>();
            foreach (var attribute in options.Attributes)
            {
                // Only SiteShortCode can be skipped, and only when it is listed as optional and is
                // empty; other optional attributes are always included.
                if (optional.Contains(attribute) && attribute == "SiteShortCode" && string.IsNullOrEmpty(siteShortCode))
                    continue;
                switch (attribute)
                {
                    // FiveDigitSerialNumber adds nothing here; the serial is always appended last,
                    // wherever it sits in Attributes.
                    case "FiveDigitSerialNumber": break;
                    case "OrganisationShortCode": parts.Add(organisationShortCode); break;
                    case "SiteShortCode": parts.Add(siteShortCode); break;
                    // Keeps the last two digits of the four-digit UTC year.
                    case "CurrentYear": parts.Add(DateTime.UtcNow.Year.ToString().Substring(2)); break;
                    case "PSSR": parts.Add("PSSR"); break;
                    case "PS_SSC": parts.Add("PS"); break;
                    // Any other attribute name throws, and the calling method reports the
                    // exception as an error.
                    default: throw new InvalidOperationException($"Unknown PSSR UID attribute: {attribute}");
                }
            }
            // With attributes OrganisationShortCode, SiteShortCode, PSSR and FiveDigitSerialNumber
            // and codes ORG and S1, the prefix is "ORG/S1/PSSR/".
            string prefix = string.Join(separator, parts) + separator;
            // Only UIDs starting with the prefix count, and their tails are parsed as numbers, a
            // non-numeric tail counting as 0. An existing ORG/S1/PSSR/00007 makes next 8; with no
            // match, next is 1.
            int next = _repo.GetExistingPssrUids(orgId).Where(u => u.StartsWith(prefix))
                .Select(u => int.TryParse(u.Substring(prefix.Length), out int n) ? n : 0)
                .DefaultIfEmpty(0).Max() + 1;
            // D5 pads to five digits, so 8 gives "ORG/S1/PSSR/00008"; serials past 99999 simply
            // grow longer.
            parts.Add(next.ToString("D5"));
            return string.Join(separator, parts);
        }

        /// <summary>
        /// Flattens a review into the audit fields. A null review gives null, and a null approver
        /// list leaves Approvers null rather than empty.
        /// </summary>
        private AuditLogPssrDTO ToAuditLog(PssrRequestDBO pssr, List<PssrApproverDBO> approvers)
        {
            if (pssr == null) return null;
            var users = new UsersRepo(_conn);
            return new AuditLogPssrDTO
            {
                SiteName = pssr.SiteName,
                Location = pssr.Location,
                Department = pssr.DepartmentName,
                AssociatedMoc = pssr.MocUID,
                Status = pssr.StatusName,
                InitiatedByName = pssr.InitiatedByName,
                Approvers = approvers == null ? null : string.Join(", ", approvers.Select(a => users.GetUserDisplayName(a.UserId)))
            };
        }

        /// <summary>
        /// Attributes the audit entry to the current user, whose name is looked up through a
        /// UsersRepo built on the connection string.
        /// </summary>
        private async Task LogAuditAsync(int pssrId, AuditLogChangeType changeType, object oldValue, object newValue)
        {
            int userId = _currentUserDetails.CurentUserId;
            var user = new AuditLogUser(userId, new UsersRepo(_connectionString).GetUserNameById(userId));
            await new AuditLogHelper().LogAuditAsync(pssrId, AuditLogEntityType.Pssr, changeType, oldValue, newValue, user).ConfigureAwait(false);
        }

        /// <summary>
        /// Shared 404 shape for every missing review.
        /// </summary>
        private static BaseResponse NotFound(BaseResponse response)
        {
            response.Status = ResponseStatus.Error;
            response.HttpStatusCode = 404;
            response.Message = "No PSSR found for the given Id.";
            return response;
        }

        /// <summary>
        /// Sets Error with the exception's message and logs the exception; HttpStatusCode is left
        /// as it was.
        /// </summary>
        private void SetError(BaseResponse response, Exception ex)
        {
            response.Status = ResponseStatus.Error;
            response.Message = ex.Message;
            LogError(ex);
        }
    }
}

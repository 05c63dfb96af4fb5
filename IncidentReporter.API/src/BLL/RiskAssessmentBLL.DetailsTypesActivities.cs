/*
 * Handles the HIRA risk-assessment requests on top of RiskAssessmentRepo and a few other
 * repositories: reading, listing and deleting assessments, exporting sheets and PDFs, comments
 * with their files, assessment types with their site mappings, and activities with sub-activities.
 * Every public method starts from a BaseResponse in Fail state and sets Data and Success on the
 * normal path. It returns early with Error and a 400 or 404 code on bad input, and it turns any
 * exception into Error carrying the exception's message after logging it. The private helpers
 * build UIDs, document numbers, check rows, reminders, notification events and audit entries;
 * those given an IDbTransaction pass it on to the repository. The organisation's PageFlags
 * preference JSON drives both the UID format and the PDF display flags.
 */
using IncidentReporter.DAL;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using MySql.Data.MySqlClient;
using IncidentReporter.DAL.Repositories;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web;

namespace IncidentReporter.API.BLL
{
    /// <summary>
    /// Business logic of the HIRA (risk assessment) module: assessments, their types, activities
    /// and sub-activities, comments, attachments, exports. One connection per instance, shared by
    /// the repository and the helper repositories the methods create.
    /// </summary>
    public partial class RiskAssessmentBLL : BaseBLL
    {
        private readonly RiskAssessmentRepo _repo;
        private readonly RequestParams _currentUserDetails;
        /// <summary>
        /// This single connection is created once per instance and is not opened here. _repo and
        /// most helper repositories created in the methods are given this same object, while
        /// TaltetorRepo and UsersRepo in LogAuditAsync are given the connection string instead.
        /// </summary>
        private readonly MySqlConnection _conn;
        private readonly string _connectionString;
        private readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public RiskAssessmentBLL(string connectionString, RequestParams currentUserDetails)
        {
            _connectionString = connectionString;
            _currentUserDetails = currentUserDetails;
            // The connection string is kept as well, because some helper repositories are built
            // from the string rather than from _conn.
            _conn = new MySqlConnection(connectionString);
            _repo = new RiskAssessmentRepo(_conn);
        }

        #region Assessment

        public async Task<BaseResponse> GetRiskAssessmentDetailsById(int orgId, int riskAssessmentId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var riskAssessment = await _repo.GetRiskAssessmentDetailsById(orgId, riskAssessmentId).ConfigureAwait(false);
                if (riskAssessment == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.HttpStatusCode = 404;
                    response.Message = "No Risk Assessment found for the given Id.";
                    return response;
                }

                // The activity config holds the risk counts, and they are copied onto the
                // assessment's own fields so the response carries them both inside
                // RiskAssessmentActivityConfig and at top level.
                var config = await _repo.GetRiskAssessmentActivityConfigAsync(riskAssessmentId).ConfigureAwait(false);
                riskAssessment.RiskAssessmentActivityConfig = config;
                riskAssessment.HighRRCount = config.HighRRCount;
                riskAssessment.MediumRRCount = config.MediumRRCount;
                riskAssessment.LowRRCount = config.LowRRCount;
                riskAssessment.HighResidualRiskCount = config.HighResidualRiskCount;
                riskAssessment.MediumResidualRiskCount = config.MediumResidualRiskCount;
                riskAssessment.LowResidualRiskCount = config.LowResidualRiskCount;
                riskAssessment.Attachments = await _repo.GetAttachmentsByEntityIdAndType(riskAssessmentId, EntityType.RiskAssessments).ConfigureAwait(false);
                riskAssessment.Approvers = await _repo.GetRiskAssessmentApproversByRiskAssessmentId(orgId, riskAssessmentId).ConfigureAwait(false);
                // Reminders and approver names come from synchronous repository calls, unlike the
                // awaited lookups above.
                riskAssessment.RemindersConfig = _repo.GetRiskAssessmentRemindersById(riskAssessmentId);
                riskAssessment.ApprovedByNames = _repo.GetApprovedByNames(orgId, riskAssessmentId);

                response.Status = ResponseStatus.Success;
                response.Data = riskAssessment;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = ex.Message;
                _logger.Error(ex);
            }
            return response;
        }

        public async Task<BaseResponse> GetAllRiskAssessments(int orgId, RiskAssessmentFilterDTO filter, RiskFilter riskFilter)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // A null filter becomes an empty one, and the caller's filter object itself is
                // changed when its SiteId list is filled in below.
                filter = filter ?? new RiskAssessmentFilterDTO();
                // With no site filter the list covers the sites the current user can access.
                if (filter.SiteId == null || !filter.SiteId.Any())
                {
                    filter.SiteId = new IncidentsRepo(_conn).GetUserAccessibleSites(orgId, _currentUserDetails.CurentUserId);
                }

                var result = await _repo.GetAllRiskAssessments(orgId, filter, riskFilter).ConfigureAwait(false);
                response.Status = ResponseStatus.Success;
                response.Data = result;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = ex.Message;
                _logger.Error(ex);
            }
            return response;
        }

        public async Task<BaseResponse> GetAllRiskAssessmentStatuses(int orgId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                response.Data = await _repo.GetRiskAssessmentStatusesByOrganisationId(orgId).ConfigureAwait(false);
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = ex.Message;
                _logger.Error(ex);
            }
            return response;
        }

        public async Task<BaseResponse> GetRiskAssessmentActivityTypes(int orgId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                response.Data = await _repo.GetRiskAssessmentActivityTypesByOrganisationId(orgId).ConfigureAwait(false);
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = ex.Message;
                _logger.Error(ex);
            }
            return response;
        }

        public async Task<BaseResponse> GetRiskAssessmentAssociatedTasks(int orgId, int riskAssessmentId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                response.Data = await _repo.GetRiskAssessmentAssociatedTasksAsync(orgId, riskAssessmentId).ConfigureAwait(false);
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = ex.Message;
                _logger.Error(ex);
            }
            return response;
        }

        public async Task<BaseResponse> GetRiskAssessmentDetailsByHiraStatus(int orgId, int riskAssessmentTypeId, int? riskAssessmentStatusId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // A null status id is passed to the repository as it is, and the repository
                // decides how it narrows the search.
                response.Data = await _repo.GetRiskAssessmentsByTypeIdAndStatusId(orgId, riskAssessmentTypeId, riskAssessmentStatusId).ConfigureAwait(false);
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = ex.Message;
                _logger.Error(ex);
            }
            return response;
        }

        public async Task<BaseResponse> DeleteRiskAssessment(int orgId, int riskAssessmentId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // The record is read before anything is deleted so that its title is still
                // available for the audit entry, and a missing or foreign id ends in 404 before
                // any write.
                var riskAssessment = _repo.GetRiskAssessmentById(riskAssessmentId, orgId);
                if (riskAssessment == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.HttpStatusCode = 404;
                    response.Message = "No Risk Assessment found for the given Id.";
                    return response;
                }

                // The assessment is soft-deleted first, then its reminders and their per-user
                // status rows are removed, and only after these succeed is the deletion audited.
                await _repo.SoftDeleteRiskAssessment(orgId, riskAssessmentId).ConfigureAwait(false);
                await _repo.DeleteRiskAssessmentRemindersById(riskAssessmentId).ConfigureAwait(false);
                await _repo.DeleteRiskAssessmentReminderStatusById(riskAssessmentId).ConfigureAwait(false);
                // The audit entry records the old title as the old value and null as the new
                // value, which marks the change as a deletion.
                await LogAuditAsync(riskAssessmentId, AuditLogEntityType.RiskAssessment, AuditLogChangeType.Deleted, new { HiraName = riskAssessment.Title }, null);

                response.Status = ResponseStatus.Success;
                response.Message = "Risk Assessment deleted successfully.";
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = ex.Message;
                _logger.Error(ex);
            }
            return response;
        }

        /// <summary>
        /// Saves the request's files in the risk assessment attachments folder and returns their
        /// paths; the files are linked to a record when it is created or commented on.
        /// </summary>
        public async Task<BaseResponse> UploadFiles(int orgId, HttpRequest request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var savedFiles = new List<RiskAssessmentAttachmentDTO>();
                // With no files in the request the loop does nothing and the method returns
                // Success with an empty list.
                for (int i = 0; i < request.Files.Count; i++)
                {
                    var attachment = AttachmentsHelper.ConvertToAttachment(request.Files[i]);
                    // A null attachment or an extension that GetFileAttachmentType does not map
                    // gives a null type, and that stops the whole upload with 400 and
                    // InvalidImage. Files before it in the loop have already been written by
                    // SaveAttachment, but the response carries none of their paths.
                    var attachmentType = attachment == null ? null : AttachmentsHelper.GetFileAttachmentType(AttachmentsHelper.GetFileExtension(attachment.FileName));
                    if (attachmentType == null)
                    {
                        response.Status = ResponseStatus.Error;
                        response.ErrorCode = DAL.Models.ErrorCode.InvalidImage;
                        response.HttpStatusCode = 400;
                        return response;
                    }

                    // The folder comes from the RISK_ASSESSMENT_ATTACHMENTS_FOLDER setting
                    // together with orgId, and the path SaveAttachment returns is what the client
                    // later sends back to link the file.
                    var savedPath = AttachmentsHelper.SaveAttachment(attachment, ConfigurationManager.AppSettings["RISK_ASSESSMENT_ATTACHMENTS_FOLDER"], orgId);
                    savedFiles.Add(new RiskAssessmentAttachmentDTO
                    {
                        AttachmentTypeName = Convert.ToString(attachmentType.Value),
                        Path = savedPath,
                        FileName = attachment.FileName,
                        Created = DateTime.UtcNow,
                        CreatedBy = _currentUserDetails.CurentUserId
                    });
                }

                response.Status = ResponseStatus.Success;
                response.Data = savedFiles;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = ex.Message;
                _logger.Error(ex);
            }
            return await Task.FromResult(response);
        }

        public async Task<BaseResponse> ExportRiskAssessments(int orgId, RiskAssessmentExportFilter filters)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // A null filter becomes an empty one, and an empty site list falls back to the
                // sites the current user can access, as in GetAllRiskAssessments.
                filters = filters ?? new RiskAssessmentExportFilter();
                if (filters.SiteId == null || !filters.SiteId.Any())
                {
                    filters.SiteId = new IncidentsRepo(_conn).GetUserAccessibleSites(orgId, _currentUserDetails.CurentUserId);
                }
                // Paging is cleared so the export covers every matching record.
                filters.PageNumber = 0;
                filters.PageLimit = 0;

                // This is the same repository list query as the listing call, but without a
                // RiskFilter argument and with paging switched off.
                var result = await _repo.GetAllRiskAssessments(orgId, filters).ConfigureAwait(false);
                // An empty result leaves the status at Fail rather than Error, with only a message
                // and no HTTP code, so callers can tell "nothing to export" apart from a failure.
                if (result?.RiskAssessments == null || !result.RiskAssessments.Any())
                {
                    response.Message = "No records found.";
                    return response;
                }

                var organisationRepo = new OrganisationRepo(_conn);
                string timeZone = organisationRepo.GetTimeZoneByOrgId(orgId);
                // The file name is stamped with the organisation's local time rather than UTC,
                // using the time zone stored for the organisation.
                DateTime orgDateTime = TimeConverter.LocalTime(DateTime.UtcNow, timeZone);
                string exportsFolder = ConfigurationManager.AppSettings["RISK_ASSESSMENT_EXPORT_CSV_FOLDER"];
                // The name is "Hira_" followed by the time formatted with
                // EXPORTED_FILE_DATE_FORMAT. Two exports whose formatted times are equal get the
                // same name.
                string fileName = "Hira_" + orgDateTime.ToString(ConfigurationManager.AppSettings["EXPORTED_FILE_DATE_FORMAT"]);
                string filePathToExport = Path.Combine(exportsFolder, fileName + ".xls");
                // The relative path under the export folder is mapped to a physical path under the
                // web root; the relative form is the one returned to the client.
                string webRootPath = HttpContext.Current.Server.MapPath("~/" + filePathToExport);
                // CreateDirectory does nothing when the folder already exists, so repeated exports
                // need no separate existence check.
                Directory.CreateDirectory(Path.GetDirectoryName(webRootPath));

                var table = new DataTable();
                var columns = new[] { "UID", "Title", "Document Number", "Site", "Department", "Company", "Type", "Status", "Revision Number", "Next Revision Date", "Created By", "Created On" };
                // The requested columns, when given, choose and order the sheet's columns.
                var selected = filters.Column != null && filters.Column.Any()
                    ? columns.Where(c => filters.Column.Contains(c, StringComparer.OrdinalIgnoreCase)).ToArray()
                    : columns;
                // Columns keep the order of the fixed list whatever order the request gives. Names
                // are matched without regard to case, unknown names are ignored, and if no
                // requested name matches, the sheet gets no columns.
                foreach (var column in selected) table.Columns.Add(column);
                foreach (var ra in result.RiskAssessments)
                {
                    // Every value is keyed by its column title, so each row can be cut down to
                    // exactly the selected columns in the same order as the header.
                    var values = new Dictionary<string, object>
                    {
                        ["UID"] = ra.Uid,
                        ["Title"] = ra.Title,
                        ["Document Number"] = ra.DocumentNumber,
                        ["Site"] = ra.SiteName,
                        ["Department"] = ra.DepartmentName,
                        ["Company"] = ra.CompanyName,
                        ["Type"] = ra.RiskAssessmentTypeName,
                        ["Status"] = ra.RiskAssessmentStatusName,
                        ["Revision Number"] = ra.RevisionNumber,
                        ["Next Revision Date"] = ra.NextRevisionDate.HasValue ? DateConversionHelper.ConvertDateToString(ra.NextRevisionDate.Value) : string.Empty,
                        ["Created By"] = ra.CreatedByName,
                        ["Created On"] = DateConversionHelper.ConvertDateTimeToLocalString(ra.CreatedOn, timeZone)
                    };
                    // Null values become empty strings so that missing fields show as blank cells.
                    table.Rows.Add(selected.Select(c => values[c] ?? string.Empty).ToArray());
                }

                // One sheet, named after the file, holds the table; the empty dictionary means no
                // further sheets are added.
                ExcelHelper.WriteMultipleSheetsDataToExcel(new KeyValuePair<string, DataTable>(fileName, table), new Dictionary<string, DataTable>(), webRootPath);
                // The local file goes to AttachmentsHelper.UploadFileToS3 under the same relative
                // path that the response returns as FilePath.
                AttachmentsHelper.UploadFileToS3(webRootPath, filePathToExport);

                response.Status = ResponseStatus.Success;
                response.Data = new BaseResponseData { ExportResponse = new ExportResponse { FilePath = filePathToExport } };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = ex.Message;
                _logger.Error(ex);
            }
            return response;
        }

        /// <summary>
        /// Writes one assessment as a PDF (from the organisation's HIRA template) and returns its
        /// path.
        /// </summary>
        public async Task<BaseResponse> ExportRiskAssessmentPdf(int riskAssessmentId, int orgId, bool? exportCsv)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // A missing organisation and a missing assessment both give the same 404 message
                // about the assessment.
                var organisation = await new OrganisationRepo(_conn).GetOrgById(orgId).ConfigureAwait(false);
                var riskAssessment = await _repo.GetRiskAssessmentDetailsById(orgId, riskAssessmentId).ConfigureAwait(false);
                if (organisation == null || riskAssessment == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.HttpStatusCode = 404;
                    response.Message = "No Risk Assessment found for the given Id.";
                    return response;
                }

                // The details query does not fill these fields, so the organisation name, activity
                // config, approvers and approver names are added before the PDF is drawn.
                riskAssessment.OrganisationName = organisation.OrganisationName;
                riskAssessment.RiskAssessmentActivityConfig = await _repo.GetRiskAssessmentActivityConfigAsync(riskAssessmentId).ConfigureAwait(false);
                riskAssessment.Approvers = await _repo.GetRiskAssessmentApproversByRiskAssessmentId(orgId, riskAssessmentId).ConfigureAwait(false);
                riskAssessment.ApprovedByNames = _repo.GetApprovedByNames(orgId, riskAssessmentId);

                string timeZone = new OrganisationRepo(_conn).GetTimeZoneByOrgId(orgId);
                // The UID's slashes become underscores so the UID does not create sub-folders, and
                // the UTC tick count keeps repeated exports apart. For example, UID "ORG/S1/00008"
                // becomes "ORG_S1_00008_" followed by the ticks and ".pdf", inside a folder named
                // after orgId.
                string relativePath = Path.Combine(ConfigurationManager.AppSettings["RISK_ASSESSMENT_EXPORT_CSV_FOLDER"], orgId.ToString(),
                    riskAssessment.Uid.Replace("/", "_") + "_" + DateTime.UtcNow.Ticks + ".pdf");
                string filePath = HttpContext.Current.Server.MapPath(Path.Combine("~", relativePath));
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));

                var exportData = new RiskAssessmentExportDataDTO
                {
                    RiskAssessment = riskAssessment,
                    OrganisationBannerPath = organisation.OrganisationBanner,
                    OutputFilePath = filePath,
                    TimeZone = timeZone,
                    RiskAssessmentHistory = _repo.GetHistoryByEntityIdAndType(riskAssessmentId, RiskAssessmentCommentEntityType.RiskAssessment)
                };

                var riskScoreColors = await FetchRiskScoreColorConfiguration(orgId).ConfigureAwait(false);
                var signatures = await FetchSignatureConfigurationsFromHiraTypeId(riskAssessment.RiskAssessmentTypeId).ConfigureAwait(false);
                // A flag counts as set only when it reads exactly 1; a missing flag comes back
                // null and therefore leaves the name shown.
                bool hideRiskAssessmentName = await FetchIntegerHiraFlag(orgId, "HideRiskAssessmentNameInPdf").ConfigureAwait(false) == 1;
                bool hideSubActivityName = await FetchIntegerHiraFlag(orgId, "HideSubActivityNameInPdf").ConfigureAwait(false) == 1;
                ExportRiskAssessmentPDFHelper.ExportRiskAssessmentPDF(exportData, hideRiskAssessmentName, hideSubActivityName, riskScoreColors, signatures);
                // The PDF is written to the mapped local path first and only then passed on under
                // its relative path, which is also what the response returns.
                AttachmentsHelper.UploadFileToS3(filePath, relativePath);

                response.Status = ResponseStatus.Success;
                response.Data = new BaseResponseData { ExportResponse = new ExportResponse { FilePath = relativePath } };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = ex.Message;
                _logger.Error(ex);
            }
            return response;
        }

        #endregion

        #region Comments

        public async Task<BaseResponse> GetRiskAssessmentCommentsAsync(int orgId, int entityId, RiskAssessmentCommentEntityType entityType)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // Each history entry gets its attachments through a separate repository call, so
                // the number of queries grows with the number of comments.
                var history = _repo.GetHistoryByEntityIdAndType(entityId, entityType);
                foreach (var entry in history)
                {
                    entry.HistoryAttachments = await _repo.GetAttachmentsByEntityIdAndType(entry.Id, EntityType.RiskAssessmentHistory).ConfigureAwait(false);
                }
                response.Status = ResponseStatus.Success;
                response.Data = history;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = ex.Message;
                _logger.Error(ex);
            }
            return response;
        }

        public async Task<BaseResponse> AddRiskAssessmentCommentAsync(int orgId, int riskAssessmentId, CreateRiskAssessmentCommentRequestDTO request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // The comment text is checked before the assessment is looked up, so an empty
                // comment gets 400 even for an id that does not exist.
                if (request == null || string.IsNullOrWhiteSpace(request.Comment))
                {
                    response.Status = ResponseStatus.Error;
                    response.HttpStatusCode = 400;
                    response.Message = "Comment is required.";
                    return response;
                }
                if (_repo.GetRiskAssessmentById(riskAssessmentId, orgId) == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.HttpStatusCode = 404;
                    response.Message = "No Risk Assessment found for the given Id.";
                    return response;
                }

                // The insert returns the new row's id, and the response then carries the row read
                // back by assessment id and comment id rather than the object built here.
                int id = _repo.InsertRiskAssessmentComment(new RiskAssessmentHistoryDBO
                {
                    EntityId = riskAssessmentId,
                    EntityType = RiskAssessmentCommentEntityType.RiskAssessment,
                    Comments = request.Comment,
                    CommentedBy = _currentUserDetails.CurentUserId,
                    CreatedBy = _currentUserDetails.CurentUserId,
                    ModifiedBy = _currentUserDetails.CurentUserId,
                    CreatedOn = DateTime.UtcNow,
                    ModifiedOn = DateTime.UtcNow,
                    Status = RecordStatus.Active
                });
                response.Status = ResponseStatus.Success;
                response.Data = _repo.GetRiskAssessmentCommentById(riskAssessmentId, id);
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = ex.Message;
                _logger.Error(ex);
            }
            return await Task.FromResult(response);
        }

        public async Task<BaseResponse> UploadRiskAssessmentHistoryAttachments(int orgId, int riskAssessmentId, int riskAssessmentCommentId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // The lookup takes both the assessment id and the comment id, so a comment id that
                // belongs to another assessment is treated as not found.
                if (_repo.GetRiskAssessmentCommentById(riskAssessmentId, riskAssessmentCommentId) == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.HttpStatusCode = 404;
                    response.Message = "No comment found for the given Id.";
                    return response;
                }

                var attachments = new List<RiskAssessmentHistoryAttachmentDBO>();
                // The files are read from HttpContext.Current.Request rather than from a
                // parameter, so this method needs a live request context.
                for (int i = 0; i < HttpContext.Current.Request.Files.Count; i++)
                {
                    var attachment = AttachmentsHelper.ConvertToAttachment(HttpContext.Current.Request.Files[i]);
                    var attachmentType = attachment == null ? null : AttachmentsHelper.GetFileAttachmentType(AttachmentsHelper.GetFileExtension(attachment.FileName));
                    // An invalid file returns 400 before any attachment row is inserted, although
                    // files earlier in the loop have already been saved to disk.
                    if (attachmentType == null)
                    {
                        response.Status = ResponseStatus.Error;
                        response.ErrorCode = DAL.Models.ErrorCode.InvalidImage;
                        response.HttpStatusCode = 400;
                        return response;
                    }
                    attachments.Add(new RiskAssessmentHistoryAttachmentDBO
                    {
                        EntityType = EntityType.RiskAssessmentHistory,
                        EntityId = riskAssessmentCommentId,
                        AttachmentTypeName = Convert.ToString(attachmentType.Value),
                        Path = AttachmentsHelper.SaveAttachment(attachment, ConfigurationManager.AppSettings["RISK_ASSESSMENT_ATTACHMENTS_FOLDER"], orgId),
                        FileName = attachment.FileName,
                        Created = DateTime.UtcNow,
                        CreatedBy = _currentUserDetails.CurentUserId
                    });
                }

                // Rows are inserted only when at least one file came in; with no files the method
                // still returns the comment's current attachments.
                if (attachments.Any())
                {
                    _repo.InsertRiskAssessmentHistoryAttachments(attachments);
                }
                response.Status = ResponseStatus.Success;
                // The response lists every attachment of the comment, including those from earlier
                // uploads, not only the files sent in this request.
                response.Data = await _repo.GetAttachmentsByEntityIdAndType(riskAssessmentCommentId, EntityType.RiskAssessmentHistory).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = ex.Message;
                _logger.Error(ex);
            }
            return response;
        }

        #endregion

        #region Types

        public async Task<BaseResponse> GetRiskAssessmentTypes(int orgId, RiskAssessmentTypeFilterParams filterParams)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // A null filter becomes an empty RiskAssessmentTypeFilterParams so the repository
                // always receives an object.
                filterParams = filterParams ?? new RiskAssessmentTypeFilterParams();
                response.Data = await _repo.GetRiskAssessmentTypes(orgId, filterParams).ConfigureAwait(false);
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = ex.Message;
                _logger.Error(ex);
            }
            return response;
        }

        public async Task<BaseResponse> GetRiskAssessmentTypesById(int orgId, int riskAssessmentTypeId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var type = await _repo.GetRiskAssessmentTypesById(riskAssessmentTypeId).ConfigureAwait(false);
                // A type belonging to another organisation gets the same 404 as a missing one, so
                // ids from other organisations are not revealed.
                if (type == null || type.OrganisationId != orgId)
                {
                    response.Status = ResponseStatus.Error;
                    response.HttpStatusCode = 404;
                    response.Message = "No Risk Assessment Type found for the given Id.";
                    return response;
                }
                // Only site mappings that are currently active are attached; inactive ones are
                // left out.
                type.SiteIds = await _repo.GetActiveSiteIdsByRiskAssessmentTypeId(riskAssessmentTypeId).ConfigureAwait(false);
                response.Status = ResponseStatus.Success;
                response.Data = type;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = ex.Message;
                _logger.Error(ex);
            }
            return response;
        }

        public async Task<BaseResponse> CreateRiskAssessmentTypesAsync(int orgId, RiskAssessmentTypeRequestDto request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                if (request == null || string.IsNullOrWhiteSpace(request.Name))
                {
                    response.Status = ResponseStatus.Error;
                    response.HttpStatusCode = 400;
                    response.Message = "Risk Assessment Type name is required.";
                    return response;
                }
                // Any type in the organisation with the same name blocks creation, and whether the
                // comparison ignores case depends on the repository query.
                if (_repo.GetRiskAssessmentTypeByName(orgId, request.Name) != null)
                {
                    response.Status = ResponseStatus.Error;
                    response.HttpStatusCode = 400;
                    response.Message = "A Risk Assessment Type with this name already exists.";
                    return response;
                }

                // The configuration JSON is stored compact, or as null when the request has none.
                // The short code comes from the name's initials (see GenerateShortCode) and is
                // fixed at creation.
                int id = await _repo.InsertRiskAssessmentTypesAsync(new RiskAssessMentTypetDBO
                {
                    Name = request.Name,
                    Configuration = request.Configuration?.ToString(Formatting.None),
                    OrganisationId = orgId,
                    CreatedBy = _currentUserDetails.CurentUserId,
                    ModifiedBy = _currentUserDetails.CurentUserId,
                    RiskScoreMaxLimit = request.RiskScoreMaxLimit,
                    ShortCode = GenerateShortCode(request.Name)
                }).ConfigureAwait(false);

                // Site mappings are written after the type row exists, because they need its new
                // id.
                await _repo.InsertRiskAssessmentTypeSitesAsync(id, request.SiteIds, _currentUserDetails.CurentUserId).ConfigureAwait(false);

                // The audit entry resolves site names for display, and a null site list is turned
                // into an empty one before the lookup.
                await LogAuditAsync(id, AuditLogEntityType.RiskAssessmentType, AuditLogChangeType.Created, null, new { Name = request.Name, SiteNames = _repo.GetSiteNames(orgId, request.SiteIds ?? new List<int>()) });

                response.Status = ResponseStatus.Success;
                response.Message = "Risk Assessment Type created successfully.";
                response.Data = await _repo.GetRiskAssessmentTypesById(id).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = ex.Message;
                _logger.Error(ex);
            }
            return response;
        }

        public async Task<BaseResponse> UpdateRiskAssessmentTypesAsync(int orgId, int riskAssessmentTypeId, RiskAssessmentTypeRequestDto request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // The existing type is loaded first, both for the organisation check and because
                // later steps need its old name, configuration and short code.
                var existing = await _repo.GetRiskAssessmentTypesById(riskAssessmentTypeId).ConfigureAwait(false);
                if (existing == null || existing.OrganisationId != orgId)
                {
                    response.Status = ResponseStatus.Error;
                    response.HttpStatusCode = 404;
                    response.Message = "No Risk Assessment Type found for the given Id.";
                    return response;
                }
                if (request == null || string.IsNullOrWhiteSpace(request.Name))
                {
                    response.Status = ResponseStatus.Error;
                    response.HttpStatusCode = 400;
                    response.Message = "Risk Assessment Type name is required.";
                    return response;
                }
                var sameName = _repo.GetRiskAssessmentTypeByName(orgId, request.Name);
                // The name lookup returns an id; the update is refused only when that id belongs
                // to a different type, so saving a type under its own name is allowed.
                if (sameName != null && sameName != riskAssessmentTypeId)
                {
                    response.Status = ResponseStatus.Error;
                    response.HttpStatusCode = 400;
                    response.Message = "A Risk Assessment Type with this name already exists.";
                    return response;
                }

                // A request without Configuration keeps the stored JSON, and the update always
                // sets the type back to Active.
                await _repo.UpdateRiskAssessmentTypeAsync(new RiskAssessmentUpdateDBO
                {
                    Id = riskAssessmentTypeId,
                    Name = request.Name,
                    Configuration = request.Configuration?.ToString(Formatting.None) ?? existing.ConfigurationJson,
                    OrganisationId = orgId,
                    ModifiedBy = _currentUserDetails.CurentUserId,
                    RiskScoreMaxLimit = request.RiskScoreMaxLimit,
                    ModifiedOn = DateTime.UtcNow,
                    Status = RecordStatus.Active
                }).ConfigureAwait(false);
                // A short code is generated only when the type has none, so renaming a type never
                // changes an existing short code.
                if (string.IsNullOrWhiteSpace(existing.ShortCode))
                {
                    _repo.UpdateRiskAssessmentTypeShortCode(riskAssessmentTypeId, GenerateShortCode(request.Name), _currentUserDetails.CurentUserId);
                }

                // Sites named in DeleteSiteIds are unmapped; new SiteIds are mapped, re-activating
                // earlier mappings of the same site.
                var activeSites = await _repo.GetActiveSiteIdsByRiskAssessmentTypeId(riskAssessmentTypeId).ConfigureAwait(false);
                if (request.DeleteSiteIds != null && request.DeleteSiteIds.Any())
                {
                    await _repo.RemoveSpecificRiskAssessmentTypeSiteMappings(riskAssessmentTypeId, request.DeleteSiteIds).ConfigureAwait(false);
                }
                // Active sites are read before the removal, so SiteIds only adds sites and never
                // replaces the list. Example: active {1,2}, DeleteSiteIds {1}, SiteIds {2,3,4},
                // inactive {3}: site 1 is removed, 3 is reactivated and 4 is inserted. A site that
                // is active and named in both lists is removed and not added back.
                var newSites = (request.SiteIds ?? new List<int>()).Except(activeSites).ToList();
                if (newSites.Any())
                {
                    // Sites that were mapped before and later deactivated are switched back on
                    // rather than inserted again, so one type never holds two rows for the same
                    // site.
                    var inactiveSites = await _repo.GetInactiveSiteIdsByRiskAssessmentTypeId(riskAssessmentTypeId).ConfigureAwait(false);
                    var reactivate = newSites.Intersect(inactiveSites).ToList();
                    if (reactivate.Any())
                    {
                        await _repo.ReactivateRiskAssessmentSiteMappings(riskAssessmentTypeId, reactivate, _currentUserDetails.CurentUserId).ConfigureAwait(false);
                    }
                    var insert = newSites.Except(reactivate).ToList();
                    if (insert.Any())
                    {
                        await _repo.BulkInsertRiskAssessmentTypeSiteMappings(insert.Select(siteId => new RiskAssessmentTypeSiteDBO
                        {
                            RiskAssessmentTypeId = riskAssessmentTypeId,
                            SiteId = siteId,
                            CreatedBy = _currentUserDetails.CurentUserId,
                            ModifiedBy = _currentUserDetails.CurentUserId,
                            Status = RecordStatus.Active
                        }).ToList()).ConfigureAwait(false);
                    }
                }

                // The audit records only the old and new names; site and configuration changes are
                // not part of the entry.
                await LogAuditAsync(riskAssessmentTypeId, AuditLogEntityType.RiskAssessmentType, AuditLogChangeType.Updated, new { Name = existing.Name }, new { Name = request.Name });

                response.Status = ResponseStatus.Success;
                response.Message = "Risk Assessment Type updated successfully.";
                response.Data = await _repo.GetRiskAssessmentTypesById(riskAssessmentTypeId).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = ex.Message;
                _logger.Error(ex);
            }
            return response;
        }

        /// <summary>
        /// Deletes a type and, with it, the assessments of that type.
        /// </summary>
        public async Task<BaseResponse> DeleteRiskAssessmentType(int orgId, int riskAssessmentTypeId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var existing = await _repo.GetRiskAssessmentTypesById(riskAssessmentTypeId).ConfigureAwait(false);
                if (existing == null || existing.OrganisationId != orgId)
                {
                    response.Status = ResponseStatus.Error;
                    response.HttpStatusCode = 404;
                    response.Message = "No Risk Assessment Type found for the given Id.";
                    return response;
                }

                // The type's assessments are soft-deleted before the type itself, so none remain
                // pointing to a deleted type if the second step fails.
                var assessmentIds = await _repo.GetAllRiskAssessmentByRiskAssessmentTypeId(orgId, riskAssessmentTypeId).ConfigureAwait(false);
                if (assessmentIds != null && assessmentIds.Any())
                {
                    await _repo.SoftDeleteRiskAssessmentsBulk(assessmentIds, orgId).ConfigureAwait(false);
                }
                await _repo.SoftDeleteRiskAssessmentType(orgId, riskAssessmentTypeId).ConfigureAwait(false);
                // The old name is read from the row loaded before the delete, because the record
                // cannot be relied on after deletion.
                await LogAuditAsync(riskAssessmentTypeId, AuditLogEntityType.RiskAssessmentType, AuditLogChangeType.Deleted, new { Name = existing.Name }, null);

                response.Status = ResponseStatus.Success;
                response.Message = "Risk Assessment Type deleted successfully.";
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = ex.Message;
                _logger.Error(ex);
            }
            return response;
        }

        #endregion

        #region Activities

        /// <summary>
        /// Creates an activity (or takes the given ActivityId) and a sub-activity under it, linked
        /// to each other.
        /// </summary>
        public async Task<BaseResponse> CreateRiskAssessmentActivityAsync(int orgId, RiskAssessmentActivitiesRequestDTO request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // A sub-activity name is always required, while the activity can be given either
                // by ActivityId or by ActivityName.
                if (request == null || (request.ActivityId == null && string.IsNullOrWhiteSpace(request.ActivityName)) || string.IsNullOrWhiteSpace(request.SubactivityName))
                {
                    response.Status = ResponseStatus.Error;
                    response.HttpStatusCode = 400;
                    response.Message = "Activity and sub-activity names are required.";
                    return response;
                }

                int activityId;
                // A supplied ActivityId is used as it is, and ActivityName is then ignored.
                if (request.ActivityId.HasValue)
                {
                    activityId = request.ActivityId.Value;
                }
                else
                {
                    // An activity with the same name in the organisation and department is reused;
                    // only when the lookup returns null is a new one inserted, so repeated calls
                    // with one name share one activity.
                    activityId = await _repo.GetRiskAssessmentActivityIdByNameAsync(request.ActivityName, orgId, request.DepartmentId, null).ConfigureAwait(false)
                        ?? await _repo.InsertRiskAssessmentActivityAsync(new RiskAssessmentActivityDBO
                        {
                            Name = request.ActivityName,
                            OrganisationId = orgId,
                            DepartmentId = request.DepartmentId,
                            CreatedBy = _currentUserDetails.CurentUserId,
                            CreatedOn = DateTime.UtcNow,
                            ModifiedBy = _currentUserDetails.CurentUserId,
                            ModifiedOn = DateTime.UtcNow,
                            Status = RecordStatus.Active
                        }, null).ConfigureAwait(false);
                }

                // A new sub-activity row is inserted every time, even when one with the same name
                // exists, and it is then linked to the activity.
                int subActivityId = await _repo.InsertRiskAssessmentSubActivityAsync(new RiskAssessmentSubActivityDBO
                {
                    Name = request.SubactivityName,
                    OrganisationId = orgId,
                    CreatedBy = _currentUserDetails.CurentUserId,
                    CreatedOn = DateTime.UtcNow,
                    ModifiedBy = _currentUserDetails.CurentUserId,
                    ModifiedOn = DateTime.UtcNow,
                    Status = RecordStatus.Active
                }, null).ConfigureAwait(false);
                await _repo.InsertActivitySubactivityLinkAsync(orgId, activityId, subActivityId, _currentUserDetails.CurentUserId).ConfigureAwait(false);

                response.Status = ResponseStatus.Success;
                response.Message = "Activity created successfully.";
                // Both ids are returned so the client can refer to the new pair without listing
                // activities again.
                response.Data = new { ActivityId = activityId, SubActivityId = subActivityId };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = ex.Message;
                _logger.Error(ex);
            }
            return response;
        }

        public async Task<BaseResponse> GetRiskAssessmentActivitiesAsync(int orgId, int? departmentId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // A null departmentId is passed to the repository as it is, and the repository
                // decides whether that means all departments.
                response.Data = await _repo.GetRiskAssessmentActivitiesAsync(orgId, departmentId).ConfigureAwait(false);
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = ex.Message;
                _logger.Error(ex);
            }
            return response;
        }

        public async Task<BaseResponse> GetRiskAssessmentSubActivitiesAsync(int orgId, int activityId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                response.Data = await _repo.GetSubactivitiesByActivityIdAsync(orgId, activityId).ConfigureAwait(false);
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = ex.Message;
                _logger.Error(ex);
            }
            return response;
        }

        #endregion

        #region Helpers of create and update

        private async Task<BaseResponse> ValidateRiskAssessmentCreateRequestAsync(int orgId, CreateRiskAssessmentDTO model)
        {
            var response = new BaseResponse(ResponseStatus.Success);
            string error = null;
            // The checks run in this order and only the first failure is reported. Title comes
            // first, then whether the type and status exist in the organisation, then title
            // uniqueness, which is the only awaited check.
            if (model == null || string.IsNullOrWhiteSpace(model.Title))
                error = "Title is required.";
            else if (_repo.GetRiskAssessmentType(orgId, model.RiskAssessmentTypeId) == null)
                error = "Risk Assessment Type not found.";
            else if (_repo.GetRiskAssessmentStatus(orgId, model.RiskAssessmentStatusId) == null)
                error = "Risk Assessment Status not found.";
            else if (await _repo.IsRiskAssessmentTitleDuplicate(model.Title, orgId).ConfigureAwait(false))
                error = "A Risk Assessment with this title already exists.";

            // On success the response keeps its Success status with no data, so callers go by
            // Status alone.
            if (error != null)
            {
                response.Status = ResponseStatus.Error;
                response.HttpStatusCode = 400;
                response.Message = error;
            }
            return response;
        }

        private async Task<BaseResponse> ValidateRiskAssessmentUpdateRequestAsync(int orgId, int riskAssessmentId, UpdateRiskAssessmentDTO request)
        {
            var response = new BaseResponse(ResponseStatus.Success);
            string error = null;
            // The update check differs from the create check in three ways: the type is not
            // checked, the status id must be present, and the duplicate-title test leaves out the
            // assessment being updated.
            if (request == null || string.IsNullOrWhiteSpace(request.Title))
                error = "Title is required.";
            else if (request.RiskAssessmentStatusId == null)
                error = "Risk Assessment Status is required.";
            else if (_repo.GetRiskAssessmentStatus(orgId, request.RiskAssessmentStatusId.Value) == null)
                error = "Risk Assessment Status not found.";
            else if (await _repo.IsRiskAssessmentTitleDuplicateForUpdate(request.Title, orgId, riskAssessmentId).ConfigureAwait(false))
                error = "A Risk Assessment with this title already exists.";

            if (error != null)
            {
                response.Status = ResponseStatus.Error;
                response.HttpStatusCode = 400;
                response.Message = error;
            }
            return response;
        }

        /// <summary>
        /// The UID in the organisation's HiraUIDFormatOptions form, its serial one more than the
        /// highest serial among the organisation's risk assessment UIDs of the same prefix.
        /// </summary>
        private async Task<string> GenerateHiraUidAsync(int orgId, HIRAShortCodesDTO shortCodes)
        {
            // PageFlags is a JSON array of objects; a missing preference row or a null PageFlags
            // value is read as an empty array.
            var preferences = await new OrganisationRepo(_conn).GetOrganisationPreferences(orgId).ConfigureAwait(false);
            var pageFlags = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(preferences?.PageFlags ?? "[]") ?? new List<Dictionary<string, object>>();
            // The first entry that has a HiraUIDFormatOptions key is used, whatever module it
            // belongs to, unlike FetchIntegerHiraFlag, which filters by module id.
            var uidSetting = pageFlags.FirstOrDefault(p => p.ContainsKey("HiraUIDFormatOptions"));
            // The value must be a JSON object to be converted; any other shape, or a format with
            // no attributes, ends in an InvalidOperationException.
            var formatOptions = (uidSetting?["HiraUIDFormatOptions"] as JObject)?.ToObject<InspectionUIDFormatOptions>();
            if (formatOptions == null || formatOptions.Attributes == null || !formatOptions.Attributes.Any())
                throw new InvalidOperationException("HIRA UID format options not found.");

            // Without a separator in the preferences, parts are joined with "/".
            string separator = formatOptions.Separator ?? "/";
            var optional = formatOptions.OptionalAttributes ?? new List<string>();
            var parts = new List<string>();
            foreach (var attribute in formatOptions.Attributes)
            {
                // A site short code listed as optional and empty is left out entirely, so the UID
                // has no empty segment in its place.
                if (optional.Contains(attribute) && attribute == "SiteShortCode" && string.IsNullOrEmpty(shortCodes.SiteShortCode))
                    continue;
                switch (attribute)
                {
                    // The serial attribute adds nothing here, because the serial is always
                    // appended last, wherever it sits in the attribute list.
                    case "FiveDigitSerialNumber": break;
                    case "OrganisationShortCode": parts.Add(shortCodes.OrganisationShortCode); break;
                    case "SiteShortCode": parts.Add(shortCodes.SiteShortCode); break;
                    case "HiraTypeShortCode": parts.Add(shortCodes.HiraTypeShortCode); break;
                    // The year is written as its last two digits, in UTC.
                    case "CurrentYear": parts.Add(DateTime.UtcNow.Year.ToString().Substring(2)); break;
                    // This attribute always adds the fixed letter "H".
                    case "H_SSC": parts.Add("H"); break;
                    // Any attribute name this switch does not know stops UID generation with an
                    // exception rather than producing a partial UID.
                    default: throw new InvalidOperationException($"Unknown HIRA UID attribute: {attribute}");
                }
            }

            // The prefix ends with the separator so that only UIDs with exactly this leading part
            // are counted when finding the next serial.
            string prefix = string.Join(separator, parts) + separator;
            var existing = await _repo.GetExistingHiraUids(orgId).ConfigureAwait(false);
            // Example: with prefix "ORG/S1/" and existing UIDs "ORG/S1/00007" and
            // "ORG/S1/X/00003", the second gives "X/00003", which does not parse and counts as 0,
            // so the next serial is 8. With no matching UIDs the serial starts at 1.
            int next = existing.Where(u => u != null && u.StartsWith(prefix))
                .Select(u => int.TryParse(u.Substring(prefix.Length), out int n) ? n : 0)
                .DefaultIfEmpty(0).Max() + 1;
            // The serial is padded to five digits (8 becomes "00008"); from 100000 on it simply
            // grows longer.
            parts.Add(next.ToString("D5"));
            return string.Join(separator, parts);
        }

        /// <summary>
        /// Document number ORG/SITE/TYPE/NNNN (site left out when the assessment has none), the
        /// serial one more than the highest among the organisation's numbers of the same prefix.
        /// </summary>
        private async Task<string> GenerateHiraDocumentNumberAsync(int orgId, HIRAShortCodesDTO shortCodes)
        {
            // Blank short codes are dropped, so an assessment without a site gets ORG/TYPE/
            // instead of a double slash.
            var parts = new List<string> { shortCodes.OrganisationShortCode, shortCodes.SiteShortCode, shortCodes.HiraTypeShortCode }
                .Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
            string prefix = string.Join("/", parts) + "/";
            var existing = await _repo.GetExistingHiraDocNumbersByOrg(orgId).ConfigureAwait(false);
            // Example: with prefix "ORG/T/" and existing "ORG/T/0012", the next number is 13 and
            // the result is "ORG/T/0013". Numbers whose remainder does not parse count as 0.
            int next = existing.Where(d => d != null && d.StartsWith(prefix))
                .Select(d => int.TryParse(d.Substring(prefix.Length), out int n) ? n : 0)
                .DefaultIfEmpty(0).Max() + 1;
            // D4 pads to four digits, while serials of 10000 and above keep all their digits.
            return prefix + next.ToString("D4");
        }

        private static string GenerateShortCode(string name)
        {
            var words = (name ?? string.Empty).Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // The code is the first letters of up to three space-separated words, upper-cased,
            // with the last letter repeated until the code has three letters. "fire safety" gives
            // "FS" and then "FSS", "x" gives "XXX", and a blank name gives an empty code, because
            // the padding loop requires at least one letter.
            var code = string.Concat(words.Take(3).Select(w => char.ToUpperInvariant(w[0])));
            while (code.Length < 3 && code.Length > 0) code += code[code.Length - 1];
            return code;
        }

        /// <summary>
        /// The assessment's risk score: the highest "RR" equation value among its sub-activities'
        /// sections, or null when none carries one.
        /// </summary>
        private Task<int?> GetRiskScoreAsync(List<RiskAssessmentActivityDTO> activities, int orgId)
        {
            // Only checks whose trimmed Check is "RR" and whose Type is "equation" count. Their
            // Value must parse as a decimal and is rounded to an int, so "12.6" gives 13, while
            // "12.5" gives 12 because Convert.ToInt32 rounds ties to even.
            var scores = (activities ?? new List<RiskAssessmentActivityDTO>())
                .SelectMany(a => a.SubActivities ?? new List<RiskAssessmentSubActivityDTO>())
                .Where(s => s.Configuration != null)
                .SelectMany(s => s.Configuration.SelectTokens("Sections[*].Checks[*]"))
                .Where(c => c["Check"]?.ToString()?.Trim() == "RR" && c["Type"]?.ToString() == "equation")
                .Select(c => decimal.TryParse(c["Value"]?.ToString(), out var v) ? (int?)Convert.ToInt32(v) : null)
                .Where(v => v.HasValue)
                .ToList();
            // The result is computed synchronously and wrapped in a finished task; with no
            // qualifying check it is null rather than 0.
            return Task.FromResult(scores.Any() ? scores.Max() : null);
        }

        private async Task InsertRiskAssessmentActivityConfig(RiskAssessmentActivityConfigDTO config, int orgId, int riskAssessmentId, int? departmentId, IDbTransaction transaction)
        {
            // Check rows are built from the config and bulk-inserted inside the given transaction,
            // one row per activity and sub-activity pair.
            var checks = BuildCheckRows(config, riskAssessmentId);
            await _repo.BulkInsertRiskAssessmentChecksAsync(checks, transaction).ConfigureAwait(false);
        }

        /// <summary>
        /// Replaces the assessment's check rows with those of the request's activity config.
        /// </summary>
        private async Task UpdateRiskAssessmentActivityConfigAsync(int orgId, int riskAssessmentId, UpdateRiskAssessmentDTO request, IDbTransaction transaction)
        {
            // A request without an activity config leaves the stored check rows untouched.
            if (request.RiskAssessmentActivityConfig == null)
                return;

            var existing = await _repo.GetRiskAssessmentActivityConfigAsync(riskAssessmentId).ConfigureAwait(false);
            // The ids to clear come from what is stored now, not from the request, so pairs
            // dropped from the request are removed too.
            var activityIds = existing.Activities?.Select(a => a.Id).ToList() ?? new List<int>();
            var subActivityIds = existing.Activities?.SelectMany(a => a.SubActivities ?? new List<RiskAssessmentSubActivityDTO>()).Select(s => s.Id).ToList() ?? new List<int>();
            // Deletion runs only when the stored config has at least one activity and one
            // sub-activity; otherwise the new rows are simply inserted.
            if (activityIds.Any() && subActivityIds.Any())
            {
                await _repo.DeleteRiskAssessmentChecksAsync(riskAssessmentId, activityIds, subActivityIds, _currentUserDetails.CurentUserId, DateTime.UtcNow, transaction).ConfigureAwait(false);
            }
            // The new rows are inserted in the same transaction as the deletion, so the
            // replacement can be committed or rolled back as one step.
            await _repo.BulkInsertRiskAssessmentChecksAsync(BuildCheckRows(request.RiskAssessmentActivityConfig, riskAssessmentId), transaction).ConfigureAwait(false);
        }

        private List<RiskAssessmentCheckDBO> BuildCheckRows(RiskAssessmentActivityConfigDTO config, int riskAssessmentId)
        {
            // An activity without sub-activities produces no row. ConfigChecks prefers the
            // sub-activity's Configuration serialised compact and falls back to its ConfigString
            // when Configuration is null.
            return (config?.Activities ?? new List<RiskAssessmentActivityDTO>())
                .SelectMany(a => (a.SubActivities ?? new List<RiskAssessmentSubActivityDTO>()).Select(s => new RiskAssessmentCheckDBO
                {
                    RiskAssessmentId = riskAssessmentId,
                    ActivityId = a.Id,
                    SubActivityId = s.Id,
                    ConfigChecks = s.Configuration?.ToString(Formatting.None) ?? s.ConfigString,
                    CreatedBy = _currentUserDetails.CurentUserId,
                    CreatedOn = DateTime.UtcNow,
                    ModifiedBy = _currentUserDetails.CurentUserId,
                    ModifiedOn = DateTime.UtcNow,
                    Status = RecordStatus.Active
                }))
                .ToList();
        }

        private async Task CreateRiskAssessmentRemindersAsync(CreateRiskAssessmentDTO model, RiskAssessmentDBO riskAssessment, IDbTransaction transaction)
        {
            // Creation only inserts, since a new assessment has no earlier reminders to clear.
            await InsertRemindersAsync(model.RemindersConfig, riskAssessment, transaction).ConfigureAwait(false);
        }

        private async Task UpdateRiskAssessmentRemindersAsync(UpdateRiskAssessmentDTO request, RiskAssessmentDBO riskAssessment, IDbTransaction transaction)
        {
            // Updating removes all existing reminders and their status rows and then inserts the
            // requested set, so the request must carry every reminder that is meant to remain.
            await _repo.DeleteRiskAssessmentRemindersById(riskAssessment.Id).ConfigureAwait(false);
            await _repo.DeleteRiskAssessmentReminderStatusById(riskAssessment.Id).ConfigureAwait(false);
            await InsertRemindersAsync(request.RemindersConfig, riskAssessment, transaction).ConfigureAwait(false);
        }

        /// <summary>
        /// One reminder row per configured reminder, and one status row per reminded user, due the
        /// reminder's days/hours/minutes before the assessment's due date (or its next revision).
        /// </summary>
        private async Task InsertRemindersAsync(List<RiskAssessmentReminderDBO> reminders, RiskAssessmentDBO riskAssessment, IDbTransaction transaction)
        {
            // Trigger times count back from DueDate, or from NextRevisionDate when there is no due
            // date.
            var dueDate = riskAssessment.DueDate ?? riskAssessment.NextRevisionDate;
            foreach (var reminder in reminders ?? new List<RiskAssessmentReminderDBO>())
            {
                // The incoming reminder objects are filled in place with the assessment's ids, UID
                // and audit fields before insertion.
                reminder.OrganisationId = riskAssessment.OrganisationId;
                reminder.RiskAssessmentId = riskAssessment.Id;
                reminder.RiskAssessmentUid = riskAssessment.Uid;
                // The user list is stored as JSON text, so users 4 and 7 become "[4,7]", and a
                // null list becomes "[]".
                reminder.UserIdRaw = JsonConvert.SerializeObject(reminder.UserId ?? new List<int>());
                reminder.CreatedBy = _currentUserDetails.CurentUserId;
                reminder.CreatedOn = DateTime.UtcNow;
                reminder.Status = true;
                int reminderId = await _repo.InsertRiskAssessmentReminder(reminder, transaction).ConfigureAwait(false);
                // Without a due or revision date the reminder row is still saved, but no per-user
                // status rows are made, so nothing is scheduled to fire.
                if (dueDate == null)
                    continue;

                // Example: a due time of 09:00 with Days 1, Hours 2 and Minutes 30 gives a trigger
                // at 06:30 on the previous day.
                var triggerDate = dueDate.Value.AddDays(-reminder.Days).AddHours(-reminder.Hours).AddMinutes(-reminder.Minutes);
                foreach (var userId in reminder.UserId ?? new List<int>())
                {
                    await _repo.InsertRiskAssessmentReminderStatus(new RiskAssessmentReminderStatusDBO
                    {
                        OrganisationId = riskAssessment.OrganisationId,
                        ReminderId = reminderId,
                        RiskAssessmentId = riskAssessment.Id,
                        UserId = userId,
                        ReminderStatus = (int)ReminderStatus.Pending,
                        ReminderTriggerDate = triggerDate
                    }).ConfigureAwait(false);
                }
            }
        }

        private async Task SendApprovalInvitationNotificationAsync(List<int> userIds, int riskAssessmentId, int orgId)
        {
            // Missing assessment or organisation data leaves the matching event fields null rather
            // than stopping the notification.
            var riskAssessment = await _repo.GetRiskAssessmentDetailsById(orgId, riskAssessmentId).ConfigureAwait(false);
            var organisation = await new OrganisationRepo(_conn).GetOrgById(orgId).ConfigureAwait(false);
            var notificationObject = new Event(Events.HIRA_APPROVAL_INVITATION_NOTIFICATION.ToString());
            // The user ids go into the event as a JSON array string, not as a list.
            notificationObject.Add("UserIds", JsonConvert.SerializeObject(userIds));
            notificationObject.Add("CreatorName", riskAssessment?.CreatedByName);
            notificationObject.Add("HiraId", riskAssessmentId.ToString());
            notificationObject.Add("HiraUid", riskAssessment?.Uid);
            notificationObject.Add("SiteName", riskAssessment?.SiteName);
            notificationObject.Add("OrganisationName", organisation?.OrganisationName);
            notificationObject.Add("OrgId", orgId);
            notificationObject.Add("InitiatedById", _currentUserDetails.CurentUserId);
            LogInfo("NotificationObject: {@Object}", notificationObject, nameof(SendApprovalInvitationNotificationAsync));
            // The event is logged and then queued on the topic named by NOTIFICATIONS_TOPIC_NAME;
            // nothing is awaited, so the send is not confirmed here.
            NsqHelper.AddToNSQ(notificationObject, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"]);
        }

        /// <summary>
        /// Informs the users that the organisation's preferences name for a new HIRA in its status.
        /// </summary>
        private Task NotifyUsersOnHiraCreationForAllSites(int orgId, RiskAssessmentResponseDTO riskAssessment)
        {
            // The HIRA module id is looked up by name so that the inform-to preferences of the
            // right module are read.
            var hiraModuleId = new TaltetorRepo(_connectionString).GetMimetoModuleIdByModuleName("HIRA");
            // A null status id is looked up as 0.
            var userIds = _repo.FetchInformToUserIdsFromPreference(orgId, hiraModuleId, riskAssessment.RiskAssessmentStatusId ?? 0);
            // The user who created the assessment is removed from the list, so nobody is notified
            // about their own action.
            userIds.RemoveAll(x => x == _currentUserDetails.CurentUserId);
            if (userIds.Any())
            {
                string orgTimeZone = new OrganisationRepo(_conn).GetTimeZoneByOrgId(orgId);
                var notificationObject = new Event(Events.INFORM_TO_USERS_FOR_HIRA_CREATION_ALL_SITES.ToString());
                notificationObject.Add("UserIds", JsonConvert.SerializeObject(userIds));
                notificationObject.Add("HiraId", riskAssessment.Id);
                notificationObject.Add("HiraUid", riskAssessment.Uid);
                notificationObject.Add("InitiatorName", riskAssessment.CreatedByName);
                // The creation time is shown in the organisation's local time, formatted with
                // BATCH_START_DATE_FORMAT.
                notificationObject.Add("InitiatedOn", TimeConverter.LocalTime(riskAssessment.CreatedOn, orgTimeZone).ToString(ConfigurationManager.AppSettings["BATCH_START_DATE_FORMAT"]));
                notificationObject.Add("OrgId", orgId);
                LogInfo("NotificationObject: {@Object}", notificationObject, nameof(NotifyUsersOnHiraCreationForAllSites));
                NsqHelper.AddToNSQ(notificationObject, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"]);
            }
            // Everything runs synchronously, and a finished task is returned so the method fits
            // async call sites.
            return Task.FromResult(0);
        }

        /// <summary>
        /// After a status change: when the current user is one of the assessment's approvers their
        /// approval is recorded; once every approver has approved, the creator is informed. Returns
        /// the status in force when it changed here (PartiallyApproved while approvals are pending
        /// on an Approved status), else null.
        /// </summary>
        private async Task<RiskAssessmentStatusDBO> ProcessRiskAssessmentStatusUpdateApprovals(int orgId, int riskAssessmentId, int statusId)
        {
            // With no approvers there is nothing to record and the status is left as it is.
            var approvers = _repo.GetApproversByRiskAssessmentId(riskAssessmentId, orgId);
            if (approvers == null || !approvers.Any())
                return null;

            // The current user's approval is recorded whatever the new status is, and the
            // in-memory flag is updated too, so the all-approved test below sees it.
            var mine = approvers.Where(a => a.UserId == _currentUserDetails.CurentUserId && !a.IsApproved).ToList();
            foreach (var approver in mine)
            {
                await _repo.MarkApproverAsApproved(approver.Id, riskAssessmentId, orgId, _currentUserDetails.CurentUserId, null).ConfigureAwait(false);
                approver.IsApproved = true;
            }

            // Only a change to the status named Approved goes on to the completion check; any
            // other status ends here.
            var status = _repo.GetRiskAssessmentStatus(orgId, statusId);
            if (status == null || status.Name != RiskAssessmentStatusEnum.Approved.ToString())
                return null;

            // Example: with three approvers, if the current user approves last, all flags are
            // true, the creator is notified and null is returned. If one approver is still
            // pending, the status is moved to PartiallyApproved and that status is returned.
            if (approvers.All(a => a.IsApproved))
            {
                var riskAssessment = await _repo.GetRiskAssessmentDetailsById(orgId, riskAssessmentId).ConfigureAwait(false);
                var organisation = await new OrganisationRepo(_conn).GetOrgById(orgId).ConfigureAwait(false);
                var notificationObject = new Event(Events.HIRA_APPROVED_INFORM_TO_CREATOR_NOTIFICATION.ToString());
                notificationObject.Add("CreatorId", riskAssessment.CreatedBy.ToString());
                notificationObject.Add("ApproverName", new UsersRepo(_conn).GetUserDisplayName(_currentUserDetails.CurentUserId));
                notificationObject.Add("HiraId", riskAssessmentId.ToString());
                notificationObject.Add("HiraUid", riskAssessment.Uid);
                notificationObject.Add("SiteName", riskAssessment.SiteName);
                notificationObject.Add("OrganisationName", organisation?.OrganisationName);
                notificationObject.Add("ApprovedOn", DateTime.UtcNow.ToString("o"));
                notificationObject.Add("OrgId", orgId);
                NsqHelper.AddToNSQ(notificationObject, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"]);
                return null;
            }

            // When the organisation has no PartiallyApproved status, the Approved status stays in
            // place even though approvals are still pending.
            var partial = _repo.GetRiskAssessmentStatusByName(orgId, RiskAssessmentStatusEnum.PartiallyApproved.ToString());
            if (partial == null)
                return null;
            // No transaction is passed here, so this status change is written on its own rather
            // than together with the caller's update.
            await _repo.UpdateRiskAssessmentStatusAsync(orgId, riskAssessmentId, partial.Id, _currentUserDetails.CurentUserId, null).ConfigureAwait(false);
            return partial;
        }

        private async Task<int?> FetchIntegerHiraFlag(int orgId, string flagName)
        {
            // The flags are stored per module, so the HIRA module id is needed to choose the right
            // entry in PageFlags.
            int hiraModuleId = new TaltetorRepo(_connectionString).GetMimetoModuleIdByModuleName("HIRA");
            var preferences = await new OrganisationRepo(_conn).GetOrganisationPreferences(orgId).ConfigureAwait(false);
            if (preferences == null || string.IsNullOrWhiteSpace(preferences.PageFlags))
                return null;

            // Missing or blank PageFlags gives null, which callers comparing with 1 treat as not
            // set.
            var flags = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(preferences.PageFlags);
            // The HIRA entry is the first one whose mimetoModuleId reads as an integer equal to
            // the HIRA module id; entries for other modules are skipped.
            var hiraFlags = flags?.FirstOrDefault(flag =>
                flag.ContainsKey("mimetoModuleId") && TryGetIntValue(flag["mimetoModuleId"], out var moduleId) && moduleId == hiraModuleId);
            if (hiraFlags == null || !hiraFlags.ContainsKey(flagName))
                return null;
            // A flag value that is present but does not read as an integer also gives null.
            return TryGetIntValue(hiraFlags[flagName], out var value) ? value : (int?)null;
        }

        private static bool TryGetIntValue(object value, out int result)
        {
            result = 0;
            // The value's text form is parsed, so both the number 1 and the string "1" give 1,
            // while a JSON true gives "True" and fails.
            return value != null && int.TryParse(value.ToString(), out result);
        }

        private async Task LogAuditAsync(int entityId, AuditLogEntityType entityType, AuditLogChangeType changeType, object oldValue, object newValue, string comment = null)
        {
            var userId = _currentUserDetails.CurentUserId;
            // The user name is read through a repository built from the connection string, not
            // from the shared _conn.
            var userName = new UsersRepo(_connectionString).GetUserNameById(userId);
            await new AuditLogHelper().LogAuditAsync(entityId, entityType, changeType, oldValue, newValue, new AuditLogUser(userId, userName)).ConfigureAwait(false);
            // A comment is saved only when it is not blank, and it is always filed as a
            // RiskAssessment history entry with entityId, whatever entityType was passed.
            if (!string.IsNullOrWhiteSpace(comment))
            {
                _repo.InsertRiskAssessmentComment(new RiskAssessmentHistoryDBO
                {
                    EntityId = entityId,
                    EntityType = RiskAssessmentCommentEntityType.RiskAssessment,
                    Comments = comment,
                    CommentedBy = userId,
                    CreatedBy = userId,
                    ModifiedBy = userId,
                    CreatedOn = DateTime.UtcNow,
                    ModifiedOn = DateTime.UtcNow,
                    Status = RecordStatus.Active
                });
            }
        }

        /// <summary>
        /// The audit record's checks: one entry per activity/sub-activity pair with its sections.
        /// </summary>
        private static JToken BuildAuditChecksFromConfig(RiskAssessmentActivityConfigDTO config)
        {
            // Each activity and sub-activity pair becomes one entry whose Checks are its Sections
            // token, or null when it has no configuration; a null config gives an empty array.
            var entries = (config?.Activities ?? new List<RiskAssessmentActivityDTO>())
                .SelectMany(a => (a.SubActivities ?? new List<RiskAssessmentSubActivityDTO>()).Select(s => new AuditLogRiskAssessmentChecksDbo
                {
                    ActivityId = a.Id,
                    SubActivityId = s.Id,
                    Configuration = s.Configuration,
                    Checks = s.Configuration?["Sections"]
                }))
                .ToList();
            // The entries are turned into a JToken so the audit log stores them as JSON.
            return JToken.FromObject(entries);
        }

        private static List<RiskAssessmentActivityDTO> MapToAuditActivities(List<RiskAssessmentActivityDTO> activities)
        {
            // A null list becomes an empty one; the list itself is returned as it is, without
            // copying.
            return activities ?? new List<RiskAssessmentActivityDTO>();
        }

        /// <summary>
        /// Holds the single comment and the combined section files taken out of an activity config.
        /// </summary>
        private class ActivityConfigComment
        {
            public string Comment { get; set; }
            public JArray SectionFiles { get; set; }
        }

        /// <summary>
        /// The comment and files that the config's sections carry (Comment, SectionFiles).
        /// </summary>
        private static ActivityConfigComment ExtractCommentFromActivityConfig(RiskAssessmentActivityConfigDTO config)
        {
            // Sections are collected from every sub-activity with a configuration, in activity
            // order and then sub-activity order.
            var sections = (config?.Activities ?? new List<RiskAssessmentActivityDTO>())
                .SelectMany(a => a.SubActivities ?? new List<RiskAssessmentSubActivityDTO>())
                .Where(s => s.Configuration != null)
                .SelectMany(s => s.Configuration.SelectTokens("Sections[*]"))
                .ToList();
            var files = new JArray();
            foreach (var section in sections)
            {
                // Files from every section are merged into one array, and a SectionFiles value
                // that is not an array is ignored.
                if (section["SectionFiles"] is JArray sectionFiles)
                    foreach (var file in sectionFiles) files.Add(file);
            }
            // Only the first non-blank section comment is kept, so comments in later sections are
            // dropped, and with none the Comment is null.
            return new ActivityConfigComment
            {
                Comment = sections.Select(s => s["Comment"]?.ToString()).FirstOrDefault(c => !string.IsNullOrWhiteSpace(c)),
                SectionFiles = files
            };
        }

        #endregion
    }
}

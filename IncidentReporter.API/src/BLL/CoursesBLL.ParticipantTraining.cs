/*
 * Reads and writes TNI comments and participant training data for an organisation through the
 * class's repository and connection, returning BaseResponse objects. LogAuditAsync records a
 * change through the audit helper and stores the generated text as a TNI history comment, which
 * GetTniComments returns later with other comments. GetParticipantsTrainingList reads organisation
 * page flags to choose between two repository queries, then fills site and department names.
 * ExportTrainingCertificateAsync prepares certificate data in the organisation's local time,
 * writes a PDF under the site root and uploads it.
 */
using Amazon.S3.Model;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.API.BLL
{
    public partial class CoursesBLL : BaseBLL
    {
        /// <summary>
        /// The organisation must exist. The entity is checked only when type is Tni, and other
        /// types go straight to the history. Both not-found cases return HTTP 404 with Status still
        /// Fail rather than Error.
        /// </summary>
        public async Task<BaseResponse> GetTniComments(int orgId, int entityId, TniCommentEntityType type)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // Validate organisation
                var orgRepo = new OrganisationRepo(_conn);
                var org = await orgRepo.GetOrgById(orgId);
                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    return response;
                }

                // Check TNI/TNA exists if type is TNI
                if (type == TniCommentEntityType.Tni)
                {
                    var tni = await _repo.GetTniByIdAsync(orgId, entityId);
                    if (tni == null)
                    {
                        response.Message = "TNI not found for the given Id.";
                        response.HttpStatusCode = 404;
                        return response;
                    }
                }

                // Get comments
                var comments = await _repo.GetTniHistory(entityId, type);
                // A null comment list counts as 0 and is returned as null. The data has the shape
                // { entityId, totalComments: { count, comments } }.
                var count = comments?.Count ?? 0;
                response.Status = ResponseStatus.Success;
                response.Data = new
                {
                    entityId,
                    totalComments = new { count, comments }
                };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, additionalData: null, callerName: "GetTniComments");
            }
            return response;
        }

        /// <summary>
        /// Exceptions are not caught here and reach the caller. A blank generated comment stores
        /// nothing, so only changes that produce text appear in the TNI history.
        /// </summary>
        public async Task LogAuditAsync(int entityId, AuditLogEntityType entityType, AuditLogChangeType changeType, object oldValue, object newValue)
        {
            var userId = _currentUserDetails.CurentUserId;
            // This repository is built from the connection string rather than the shared
            // connection.
            var userRepo = new UsersRepo(_connectionString);
            var userName = userRepo.GetUserNameById(userId);
            var user = new AuditLogUser(userId, userName);
            var dto = await _auditLogHelper.LogAuditAsync(entityId, entityType, changeType, oldValue, newValue, user);
            var comment = _auditLogHelper.GenerateAuditComment(dto);
            if (!string.IsNullOrWhiteSpace(comment))
            {
                var history = new TniHistoryDBO
                {
                    EntityId = entityId,
                    EntityType = TniCommentEntityType.Tni,
                    Comment = comment,
                    CreatedBy = userId,
                    CreatedOn = DateTime.UtcNow,
                    Status = (int)RecordStatus.Active
                };
                history.EntityType = TniCommentEntityType.Tni;
                await _repo.AddTniComment(history);
            }
        }
        /// <summary>
        /// The steps run in order: default the filter, scope it to orgId and accessible sites, cap
        /// the page size, convert dates to UTC, read page flags to pick a query, then fill site and
        /// department names.
        /// </summary>
        public async Task<BaseResponse> GetParticipantsTrainingList(ParticipantTrainingFilter filter, int orgId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            int totalCount = 0;
            try
            {
                if (filter == null)
                {
                    filter = new ParticipantTrainingFilter();
                }

                filter.OrganisationId = orgId;

                // When no sites are asked for, the list is limited to the sites the current user
                // can access.
                if (filter.SiteIds == null || !filter.SiteIds.Any())
                {
                    filter.SiteIds = new IncidentsRepo(_conn).GetUserAccessibleSites(orgId, _currentUserDetails.CurentUserId);
                }

                var globalPageLimit = Convert.ToInt32(ConfigurationManager.AppSettings["MAX_PAGE_LIMIT"]);

                // Only the upper bound is enforced. A limit of 500 with MAX_PAGE_LIMIT 100 becomes
                // 100, and zero or negative limits pass through. A missing setting converts to 0,
                // which then caps every positive limit to 0.
                filter.PageLimit = filter.PageLimit > globalPageLimit ? globalPageLimit : filter.PageLimit;

                var orgRepo = new OrganisationRepo(_conn);

                var timezone = orgRepo.GetTimeZoneByOrgId(orgId);

                // FindSystemTimeZoneById throws for an unknown zone id, which ends in the generic
                // error.
                var orgTimeZone = TimeZoneInfo.FindSystemTimeZoneById(timezone);

                // Dates convert only when both are given, each as a whole local day. In a zone
                // five hours ahead of UTC, 00:00 becomes 19:00 UTC of the previous day and
                // 23:59:59.9999999 becomes 18:59:59.9999999 UTC. A single date is passed on
                // unconverted.
                if (filter.FromDate.HasValue && filter.ToDate.HasValue)
                {
                    filter.FromDate = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(filter.FromDate.Value.Date, DateTimeKind.Unspecified), orgTimeZone);
                    filter.ToDate = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(filter.ToDate.Value.Date, DateTimeKind.Unspecified).AddDays(1).AddTicks(-1), orgTimeZone);
                }

                filter.RollRoleIds = await FilterOnOfRoll(filter, orgId).ConfigureAwait(false);

                var org = await orgRepo.GetOrganisationPreferences(orgId);

                var pageFlagsList = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(org.PageFlags);

                var taltetorRepo = new TaltetorRepo(_connectionString);
                int tniModuleId = taltetorRepo.GetMimetoModuleIdByModuleName("TNI");
                // A flag entry matches when its mimetoModuleId equals the id found by module name.
                // A missing entry or key leaves the switch off.
                var tniModule = pageFlagsList.FirstOrDefault(p => p.ContainsKey("mimetoModuleId") && Convert.ToInt32(p["mimetoModuleId"]) == tniModuleId);
                bool isTniNominationEnabled = false;
                string tniNominationEnabled = "EnableTniNominationButton";
                if (tniModule != null && tniModule.ContainsKey(tniNominationEnabled))
                {
                    isTniNominationEnabled = Convert.ToBoolean(tniModule[tniNominationEnabled]);
                }

                int trainingReportModuleId = new IncidentReporter.DAL.Repositories.TaltetorRepo(_connectionString).GetMimetoModuleIdByModuleName("Training report");
                var trainingReportModule = pageFlagsList.FirstOrDefault(p => p.ContainsKey("mimetoModuleId") && Convert.ToInt32(p["mimetoModuleId"]) == trainingReportModuleId);

                bool isDepartmentFilterEnabled = false;
                string departmentFilter = "EnableDepartmentFilter";
                if (trainingReportModule != null && trainingReportModule.ContainsKey(departmentFilter))
                {
                    isDepartmentFilterEnabled = Convert.ToBoolean(trainingReportModule[departmentFilter]);
                }

                // Either switch selects the pipeline query. Its rows carry sites as
                // comma-separated text in SiteName instead of needing a lookup per batch.
                bool isNewPipeline = isTniNominationEnabled || isDepartmentFilterEnabled;

                List<ParticipantTrainingDBO> data;

                if (isNewPipeline)
                {
                    data = _repo.GetParticipantsTrainingPipelineList(filter, out totalCount);
                }
                else
                {
                    data = _repo.GetParticipantsTrainingList(filter, out totalCount);
                }

                if (data.Any())
                {
                 
                    Dictionary<int, List<string>> sitesByBatch = new Dictionary<int, List<string>>();
                    if (!isNewPipeline)
                    {
                        // Distinct batch ids are collected so the sites for the whole page come
                        // from one query.
                        var distinctBatchIds = data.Where(p => p.BatchId.HasValue).Select(p => p.BatchId.Value).Distinct().ToList();

                        if (distinctBatchIds.Any())
                        {
                            sitesByBatch = await _repo.GetSitesByBatchIdsAsync(distinctBatchIds, orgId);
                        }
                    }
                   
                    Dictionary<int, List<string>> departmentsByUser = new Dictionary<int, List<string>>();
                    // Department names are loaded only for the department filter, so with only TNI
                    // nomination on, DepartmentNames stay as the query returned them.
                    if (isDepartmentFilterEnabled)
                    {
                        var distinctUserIds = data.Select(p => p.UserId).Distinct().ToList();
                        departmentsByUser = await _repo.GetDepartmentNamesByUserIdsAsync(distinctUserIds, orgId);
                    }

                    foreach (var participant in data)
                    {
                        if (isNewPipeline)
                        {
                            if (!string.IsNullOrWhiteSpace(participant.SiteName))
                            {
                                // "North, South," gives North and South, and a blank SiteName
                                // gives an empty list.
                                participant.SiteNames = participant.SiteName.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToList();
                            }
                            else
                            {
                                participant.SiteNames = new List<string>();
                            }
                        }
                        else
                        {
                            // Rows without a batch, or whose batch has no sites, keep the
                            // SiteNames the query set.
                            if (participant.BatchId.HasValue && sitesByBatch.ContainsKey(participant.BatchId.Value))
                            {
                                participant.SiteNames = sitesByBatch[participant.BatchId.Value];
                            }
                        }

                        if (isDepartmentFilterEnabled && departmentsByUser.ContainsKey(participant.UserId))
                        {
                            participant.DepartmentNames = departmentsByUser[participant.UserId];
                        }
                    }
                }

                response.Status = ResponseStatus.Success;

                // totalCount comes from the repository's out parameter and counts all matches, not
                // just this page.
                response.Data = new { data, totalCount };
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
        /// Uses the same whole-day conversion as GetParticipantsTrainingList, but each bound
        /// converts on its own, so a lone FromDate or ToDate also moves to UTC.
        /// </summary>
        private void ApplyDateFilters(ParticipantTrainingFilter filter, TimeZoneInfo orgTimeZone)
        {
            if (filter.FromDate.HasValue)
            {
                var fromDate = DateTime.SpecifyKind(filter.FromDate.Value.Date, DateTimeKind.Unspecified);
                filter.FromDate = TimeZoneInfo.ConvertTimeToUtc(fromDate, orgTimeZone);
            }

            if (filter.ToDate.HasValue)
            {
                var toDate = DateTime.SpecifyKind(filter.ToDate.Value.Date, DateTimeKind.Unspecified);
                filter.ToDate = TimeZoneInfo.ConvertTimeToUtc(toDate.AddDays(1).AddTicks(-1), orgTimeZone);
            }
        }
        public async Task<BaseResponse> ExportTrainingCertificateAsync(int orgId, int batchId, int participantId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var orgRepo = new OrganisationRepo(_conn);
                var organisation = await orgRepo.GetOrgById(orgId);

                if (organisation == null)
                {
                    response.ErrorCode = ErrorCode.INVALID_PARAMETER;
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    return response;
                }

                // Null means the batch has no such participant, which returns 404.
                var certificateData = _repo.GetTrainingCertificateDetails(batchId, participantId);

                if (certificateData == null)
                {
                    response.ErrorCode = ErrorCode.INVALID_PARAMETER;
                    response.Message = "Batch participant not found.";
                    response.HttpStatusCode = 404;
                    return response;
                }

                var batchFacultyDisplayNames = _repo.GetBatchFacultiesDisplayNameByBatchId(batchId);
                // The external trainer comes first, followed by the batch faculties' trimmed
                // display names. Blanks are dropped, so trainer X with faculties Y and Z gives "X,
                // Y, Z", and no trainer gives "Y, Z".
                certificateData.BatchFacultyName = certificateData.ExternalTrainerName ?? string.Empty;

                var facultyNames = string.Join(", ", (batchFacultyDisplayNames ?? Enumerable.Empty<BatchFacultiesDBO>()).Where(x => !string.IsNullOrWhiteSpace(x.DisplayName)).Select(x => x.DisplayName.Trim()));
                certificateData.BatchFacultyName = string.Join(", ", new[] { certificateData.BatchFacultyName, facultyNames }.Where(x => !string.IsNullOrWhiteSpace(x)));

                var orgTimeZone = TimeZoneInfo.FindSystemTimeZoneById(orgRepo.GetTimeZoneByOrgId(orgId));
                // CompletionDate is treated as UTC and shown in the organisation's local time on
                // the certificate.
                certificateData.CompletionDate = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(certificateData.CompletionDate, DateTimeKind.Utc), orgTimeZone);

                var timezone = orgRepo.GetTimeZoneByOrgId(orgId);
                // For batch 12 and participant 34, the file is Certificate_Batch12_User34_ plus a
                // timestamp and ".pdf", inside TRAINING_EXPORT_FOLDER.
                var exportFileRelativePath = System.IO.Path.Combine(
                    ConfigurationManager.AppSettings["TRAINING_EXPORT_FOLDER"],
                    $"Certificate_Batch{batchId}_User{participantId}_{JsReportPdfExportHelper.GetExportTimestamp(timezone)}.pdf"
                );

                var exportFilePath = System.Web.HttpContext.Current.Server.MapPath(System.IO.Path.Combine("~", exportFileRelativePath));
                var exportDirectory = System.IO.Path.GetDirectoryName(exportFilePath);

                // The folder is created when missing, so the PDF can be written into a fresh
                // location.
                if (!System.IO.Directory.Exists(exportDirectory))
                {
                    System.IO.Directory.CreateDirectory(exportDirectory);
                }

                ExportTrainingCertificateHelper.ExportCertificate(
                    certificateData: certificateData,
                    outputPath: exportFilePath,
                    orgId: orgId);

                // The relative path is both passed to UploadFileToS3 and returned as FilePath.
                AttachmentsHelper.UploadFileToS3(exportFilePath, exportFileRelativePath);
                
                response.Status = ResponseStatus.Success;
                response.Data = new BaseResponseData
                {
                    ExportResponse = new ExportResponse
                    {
                        FilePath = exportFileRelativePath
                    }
                };
                response.Message = "Training certificate exported successfully.";

                return response;
            }
            catch (Exception ex)
            {
                LogError(ex, additionalData: null, callerName: "ExportTrainingCertificateAsync");
                response.Message = ex.Message;
                response.Status = ResponseStatus.Error;
                return response;
            }
        }

    }
}

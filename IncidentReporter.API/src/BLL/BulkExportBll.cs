/*
 * Runs bulk exports of permit-to-work, work permit V2 and periodic health checkup records through
 * an external Task Engine service. Each trigger method checks the request and organisation,
 * gathers the record ids, enforces a configured size limit and inserts an export row in Processing
 * state. It then starts a batch post to the Task Engine without awaiting it, and that post saves
 * the returned batch id on the row. The Task Engine later calls HandleWebhookAsync, which finds
 * the row by batch id, asks for a zip (permit modules) or reads the single-file download (health
 * checkup), stores a host-less file path, marks the row completed and queues a notification event
 * with a portal link. A failed batch or zip request, or a missing download URL after completion,
 * marks the row failed, while GetExportListAsync and GetExportByIdAsync read rows back and fetch a
 * full download URL for completed exports.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net.Http;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using IncidentReporter.API.Handlers;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.DAL.Models.DTOs.Ptw;
using IncidentReporter.DAL.Models.DTOs.WorkPermitV2;
using System.Dynamic;

namespace IncidentReporter.API.BLL
{
    /// <summary>
    /// Background work started from an instance (the Task Engine post, zip request, completion
    /// handling and email) keeps using this instance's _bulkExportRepo and connection string after
    /// the triggering method has returned.
    /// </summary>
    public class BulkExportBll : BaseBLL
    {
        /// <summary>
        /// Each method builds its own OrganisationRepo, PtwRepo, TaltetorRepo or
        /// PeriodicHealthCheckupRepo from this string at the point of use; only the bulk export
        /// repository is created once per instance.
        /// </summary>
        private readonly string _connectionString;
        /// <summary>
        /// Supplies CurentUserId for RequestedBy, CreatedBy and ModifiedBy on inserted export rows.
        /// It stays null under the single-argument constructor, so the trigger methods need the
        /// two-argument one; otherwise reading it throws and the catch returns the Error response.
        /// </summary>
        private readonly RequestParams _currentUserDetails;
        /// <summary>
        /// Holds every read and status change of the export row: insert, batch id update, lookups
        /// by batch id and by id, completed, failed and the paged list.
        /// </summary>
        private readonly BulkExportRepo _bulkExportRepo;

        /// <summary>
        /// Constructor for the trigger methods, which record the current user on the export row
        /// they insert.
        /// </summary>
        public BulkExportBll(string connectionString, RequestParams currentUserDetails)
        {
            _connectionString = connectionString;
            _currentUserDetails = currentUserDetails;
            _bulkExportRepo = new BulkExportRepo(connectionString);
        }

        /// <summary>
        /// Leaves _currentUserDetails null; HandleWebhookAsync, GetExportListAsync and
        /// GetExportByIdAsync never read it, so they can run on an instance built this way.
        /// </summary>
        public BulkExportBll(string connectionString)
        {
            _connectionString = connectionString;
            _bulkExportRepo = new BulkExportRepo(connectionString);
        }

        /// <summary>
        /// Starts a permit-to-work PDF export. It returns Fail with a message for a null request,
        /// unknown organisation, no matching permits or too many permits, and Error if anything
        /// throws. Success only means the row was inserted and the Task Engine post was started.
        /// </summary>
        public async Task<BaseResponse> TriggerBulkExportAsync(int orgId, TriggerBulkExportRequestDto request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                if (request is null)
                {
                    response.Message = "Invalid input Request";
                    return response;
                }

                // The organisation must exist before any permit query runs; only its presence is
                // checked here.
                var org = await new OrganisationRepo(_connectionString)
                    .GetOrgById(orgId)
                    .ConfigureAwait(false);
                if (org is null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                // Fetch all PTW IDs matching the current filters
                var filters = request.Filters ?? new PermitToWorkFilterParam();
                // These assignments change the caller's own filter object when one was sent, so
                // the FiltersJson stored below also carries OrgId equal to orgId and both paging
                // values as 0, not what the client posted. OrgId always overrides the request's
                // value.
                filters.OrgId = orgId;
                filters.PageNumber = 0;
                filters.PageLimit = 0;

                var ptwListResult = await new PtwRepo(_connectionString)
                    .GetAllPermitToWork(filters)
                    .ConfigureAwait(false);
                // Permits without an Id are skipped; a null result or null list gives an empty id
                // list, which the next check rejects.
                var recordIds = ptwListResult?.PermitList
                    ?.Where(p => p.Id.HasValue)
                    .Select(p => p.Id.Value)
                    .ToList() ?? new List<int>();

                if (recordIds.Count == 0)
                {
                    response.Message = "No records found.";
                    return response;
                }

                var maxLimit = GetMaxBulkExportLimit();
                // The check runs on the full id list. With the default limit of 100, 101 permits
                // are rejected and 100 pass; the message text stays the same whatever the
                // configured limit is.
                if (recordIds.Count > maxLimit)
                {
                    response.Message = "Bulk export is limited to 100 records. Please apply filters.";
                    return response;
                }

                // The module id is stored on the row; HandleWebhookAsync later compares it with
                // the health checkup module id to choose between the zip and single-file paths.
                var moduleId = new TaltetorRepo(_connectionString).GetMimetoModuleIdByModuleName("Permit to work");

                // Insert record before calling Task Engine so the webhook can always find it
                var exportId = await _bulkExportRepo.InsertBulkExportRequestAsync(new BulkExportRequestDbo
                {
                    OrgId = orgId,
                    ModuleId = moduleId,
                    FiltersJson = request.Filters != null ? JsonConvert.SerializeObject(request.Filters) : null,
                    RequestedBy = _currentUserDetails.CurentUserId,
                    Status = BulkExportStatus.Processing,
                    CreatedBy = _currentUserDetails.CurentUserId,
                    ModifiedBy = _currentUserDetails.CurentUserId,
                }).ConfigureAwait(false);

                // Copies captured by the lambda that runs after this method has returned.
                var capturedExportId = exportId;
                var capturedRecordIds = recordIds;
                // The returned task is not awaited, so the response is sent before the Task Engine
                // answers; CallTaskEngineAsync itself writes the batch id or the failed status
                // onto the row.
                TracedTask.Run(() => CallTaskEngineAsync(capturedExportId, orgId, "telmevo-ptw-export", capturedRecordIds, "pdf"));

                response.Status = ResponseStatus.Success;
                response.Message = "Request will be processed and you will receive a link to download on your email.";
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(TriggerBulkExportAsync));
            }

            return response;
        }

        /// <summary>
        /// Starts a work permit V2 PDF export. It follows the same checks and outcomes as
        /// TriggerBulkExportAsync, but the records come from WorkPermitV2Bll and the limit is
        /// checked against that call's total count.
        /// </summary>
        public async Task<BaseResponse> TriggerWorkPermitV2BulkExportAsync(int orgId, TriggerWorkPermitV2BulkExportRequestDto request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                if (request is null)
                {
                    response.Message = "Invalid input Request";
                    return response;
                }

                var org = await new OrganisationRepo(_connectionString)
                    .GetOrgById(orgId)
                    .ConfigureAwait(false);
                if (org is null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                // Serialized before the query and from the request's untouched filter object, so
                // the stored JSON holds only what the client sent.
                var filtersJson = request.Filters != null
                    ? JsonConvert.SerializeObject(request.Filters)
                    : null;

                var maxLimit = GetMaxBulkExportLimit();

                // The limit is passed into the query, and this call uses the current user details
                // held by this instance.
                var countResult = await new WorkPermitV2Bll(_connectionString, _currentUserDetails)
                    .GetWorkPermitsForBulkExportAsync(orgId, request.Filters, maxLimit)
                    .ConfigureAwait(false);

                // Id is read directly here with no null filter, unlike the permit-to-work path.
                var recordIds = countResult?.WorkPermitList
                    ?.Select(p => p.Id)
                    .ToList() ?? new List<int>();

                if (recordIds.Count == 0)
                {
                    response.Message = "No records found.";
                    return response;
                }

                // countResult is non-null here because an empty id list has already returned.
                // TotalRecords is compared rather than the list length, so a filter matching 250
                // permits is rejected under a limit of 100 even if the returned list is shorter.
                if (countResult.TotalRecords > maxLimit)
                {
                    response.Message = "Bulk export is limited to 100 records. Please apply filters.";
                    return response;
                }

                var moduleId = new TaltetorRepo(_connectionString).GetMimetoModuleIdByModuleName("Work Permit V2");

                var exportId = await _bulkExportRepo.InsertBulkExportRequestAsync(new BulkExportRequestDbo
                {
                    OrgId = orgId,
                    ModuleId = moduleId,
                    FiltersJson = filtersJson,
                    RequestedBy = _currentUserDetails.CurentUserId,
                    Status = BulkExportStatus.Processing,
                    CreatedBy = _currentUserDetails.CurentUserId,
                    ModifiedBy = _currentUserDetails.CurentUserId,
                }).ConfigureAwait(false);

                var capturedExportId = exportId;
                var capturedRecordIds = recordIds;
                // Task type and output format select the Task Engine job; the record ids are
                // posted exactly as gathered above.
                TracedTask.Run(() => CallTaskEngineAsync(capturedExportId, orgId, "telmevo-work-permit-v2-export", capturedRecordIds, "pdf"));

                response.Status = ResponseStatus.Success;
                response.Message = "Request will be processed and you will receive a link to download on your email.";
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(TriggerWorkPermitV2BulkExportAsync));
            }

            return response;
        }

        /// <summary>
        /// Read from AppSettings on every call, with 100 when the key is absent. A non-numeric
        /// value makes Convert.ToInt32 throw a FormatException, which each caller's catch turns
        /// into the Error response.
        /// </summary>
        private static int GetMaxBulkExportLimit()
        {
            return Convert.ToInt32(
                ConfigurationManager.AppSettings["MAX_BULK_EXPORT_LIMIT"] ?? "100"
            );
        }

        /// <summary>
        /// Starts a periodic health checkup export. Distinct user ids are gathered only to apply
        /// the empty and limit checks; the Task Engine receives a single record, the orgId, with
        /// zip output, the organisation name and a batch name.
        /// </summary>
        public async Task<BaseResponse> TriggerPmcBulkExportAsync(int orgId, TriggerPmcBulkExportRequestDto request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                if (request is null)
                {
                    response.Message = "Invalid input Request";
                    return response;
                }

                var orgRepo = new OrganisationRepo(_connectionString);
                var organisation = await orgRepo.GetOrgById(orgId).ConfigureAwait(false);
                if (organisation is null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                // A request without filters gets a default filter object, so filters is never null
                // after this line.
                var filters = request.Filters ?? new PeriodicHealthCheckupFilterDto();
                PeriodicHealthCheckupRepo _periodicHealthCheckupRepo = new PeriodicHealthCheckupRepo(_connectionString);
                // Uses the organisation's stored time zone id, or "India Standard Time" when none
                // is stored. An id unknown to the system makes FindSystemTimeZoneById throw, and
                // the catch then returns Error.
                var timeZone = TimeZoneInfo.FindSystemTimeZoneById(orgRepo.GetTimeZoneByOrgId(orgId) ?? "India Standard Time");
                if (filters != null)
                    DateConversionHelper.ApplyDateFilters(filters, timeZone);

                List<int> recordIds;
                Dictionary<int, string> bulkExportDisplayNames;

                // When UserIds are given, they decide the record set directly, even for users with
                // no checkups; for example [5, 5, 9] becomes [5, 9]. The name lookup that follows
                // sends only those ids with paging zeroed, so other filters play no part.
                if (filters.UserIds != null && filters.UserIds.Any())
                {
                    recordIds = filters.UserIds.Distinct().ToList();

                    var usersResult = _periodicHealthCheckupRepo.GetAllPeriodicHealthCheckups(orgId, new PeriodicHealthCheckupFilterDto
                    {
                        UserIds = recordIds,
                        PageNumber = 0,
                        PageLimit = 0
                    });
                    // Groups rows by user and takes the first row's UserName for each, so a user
                    // with several checkups appears once.
                    bulkExportDisplayNames = usersResult?.Data?
                        .GroupBy(c => c.UserId)
                        .ToDictionary(g => g.Key, g => g.First().UserName) ?? new Dictionary<int, string>();
                }
                else
                {
                    // Without UserIds, paging is zeroed on the filter object (the request's own
                    // when one was sent) and the record set is the distinct users across the
                    // returned checkup rows.
                    filters.PageNumber = 0;
                    filters.PageLimit = 0;

                    var pmcListResult = _periodicHealthCheckupRepo.GetAllPeriodicHealthCheckups(orgId, filters);
                    recordIds = pmcListResult?.Data?
                        .Select(c => c.UserId)
                        .Distinct()
                        .ToList() ?? new List<int>();
                    bulkExportDisplayNames = pmcListResult?.Data?
                        .GroupBy(c => c.UserId)
                        .ToDictionary(g => g.Key, g => g.First().UserName) ?? new Dictionary<int, string>();
                }

                if (recordIds.Count == 0)
                {
                    response.Message = "No records found.";
                    return response;
                }

                // The limit counts distinct users, not checkup rows: 150 checkups spread over 80
                // users pass a limit of 100.
                var maxLimit = GetMaxBulkExportLimit();
                if (recordIds.Count > maxLimit)
                {
                    response.Message = "Bulk export is limited to 100 records. Please apply filters.";
                    return response;
                }

                // This module name is also what HandleWebhookAsync and GetExportByIdAsync use to
                // pick the single-file download path.
                var moduleId = new TaltetorRepo(_connectionString).GetMimetoModuleIdByModuleName("Periodic Health Checkup");

                var exportId = await _bulkExportRepo.InsertBulkExportRequestAsync(new BulkExportRequestDbo
                {
                    OrgId = orgId,
                    ModuleId = moduleId,
                    FiltersJson = request.Filters != null ? JsonConvert.SerializeObject(request.Filters) : null,
                    RequestedBy = _currentUserDetails.CurentUserId,
                    Status = BulkExportStatus.Processing,
                    CreatedBy = _currentUserDetails.CurentUserId,
                    ModifiedBy = _currentUserDetails.CurentUserId,
                }).ConfigureAwait(false);

                var capturedExportId = exportId;
                // Spaces become underscores; a null organisation name leaves an empty segment
                // between the two underscores in the batch name.
                var safeOrgName = organisation.OrganisationName?.Replace(" ", "_");
                // The date part uses UTC, not the organisation time zone loaded above.
                var batchName = $"telmevo-pmc-bulk-export_{safeOrgName}_{DateTime.UtcNow.ToString("yyyy-MM-dd")}";
                // The display-name map built above is replaced here: the PHC batch is sent as one
                // record keyed by orgId, and its only display name is the batch name, e.g.
                // "telmevo-pmc-bulk-export_Acme_Ltd_2024-03-05" for an organisation named "Acme
                // Ltd".
                bulkExportDisplayNames = new Dictionary<int, string> { { orgId, batchName } };
                // Captured for the background call so the organisation name goes to the Task
                // Engine in the filter payload.
                var orgNameForTask = organisation.OrganisationName;
                // One record id (the orgId) and "zip" output, which is why this module later reads
                // a single download rather than requesting a zip.
                TracedTask.Run(() => CallTaskEngineAsync(
                    capturedExportId,
                    orgId,
                    "telmevo-pmc-bulk-export",
                    new List<int> { orgId },
                    "zip",
                    orgNameForTask,
                    bulkExportDisplayNames));

                response.Status = ResponseStatus.Success;
                response.Message = "Request will be processed and you will receive a link to download on your email.";
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(TriggerPmcBulkExportAsync));
            }

            return response;
        }

        /// <summary>
        /// Handles Task Engine callbacks by event name. It returns Fail only for a malformed
        /// payload, a missing batch id on completion events, or no row for that batch id. Failure
        /// events, unknown events and URL problems all return Success after any status change, and
        /// follow-up work runs in the background.
        /// </summary>
        public async Task<BaseResponse> HandleWebhookAsync(TaskEngineWebhookDto webhookDto)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                // Event and Data must both be present before Data is cast; every branch reads Data
                // as a JToken.
                if (webhookDto is null || string.IsNullOrWhiteSpace(webhookDto.Event) || webhookDto.Data is null)
                {
                    response.Message = "Invalid input Request";
                    return response;
                }

                var eventName = webhookDto.Event;

                if (eventName == "batch.completed" || eventName == "batch.partially_failed")
                {
                    // The cast throws if Data was not bound as a JToken, and the catch below turns
                    // that into Error.
                    var batchData = ((JToken)webhookDto.Data).ToObject<TaskEngineBatchEventDto>();
                    if (string.IsNullOrWhiteSpace(batchData?.BatchId))
                    {
                        response.Message = "Invalid input Request";
                        return response;
                    }

                    // The batch id is found only after CallTaskEngineAsync has saved it on the
                    // row; until then this lookup has nothing to match.
                    var exportRequest = await _bulkExportRepo.GetBulkExportByBatchIdAsync(batchData.BatchId);
                    if (exportRequest is null)
                    {
                        response.Message = "Safety alert not found by given ID";
                        return response;
                    }

                    // The module id is looked up by name again and compared with the row's stored
                    // ModuleId.
                    var periodicHealthCheckupModuleId = new TaltetorRepo(_connectionString).GetMimetoModuleIdByModuleName("Periodic Health Checkup");
                    if (exportRequest.ModuleId == periodicHealthCheckupModuleId)
                    {
                        // Health checkup batches already hold a single file, so the download path
                        // is read at once; other modules get a zip request, whose outcome comes
                        // back later as zip.completed or zip.failed. Neither call is awaited.
                        TracedTask.Run(() => HandleSingleFileExportCompletedAsync(exportRequest.Id, batchData.BatchId));
                    }
                    else
                    {
                        TracedTask.Run(() => TriggerZipAsync(exportRequest.Id, batchData.BatchId));
                    }

                    response.Status = ResponseStatus.Success;
                    return response;
                }
                else if (eventName == "batch.failed")
                {
                    // The row is marked failed only when both the batch id and the row are found,
                    // and the answer is Success either way.
                    var batchData = ((JToken)webhookDto.Data).ToObject<TaskEngineBatchEventDto>();
                    if (!string.IsNullOrWhiteSpace(batchData?.BatchId))
                    {
                        var exportRequest = await _bulkExportRepo.GetBulkExportByBatchIdAsync(batchData.BatchId);
                        if (exportRequest != null)
                            await _bulkExportRepo.UpdateBulkExportFailedAsync(exportRequest.Id);
                    }
                    response.Status = ResponseStatus.Success;
                    return response;
                }
                else if (eventName == "zip.completed")
                {
                    // Completes a zip export: the stored path comes from the Task Engine zip
                    // status, then the row is marked completed and the notification is queued.
                    var zipData = ((JToken)webhookDto.Data).ToObject<TaskEngineZipEventDto>();
                    if (string.IsNullOrWhiteSpace(zipData?.BatchId))
                    {
                        response.Message = "Invalid input Request";
                        return response;
                    }

                    LogInfo($"[BulkExport] zip.completed received batchId={zipData.BatchId}", null, nameof(HandleWebhookAsync));

                    var exportRequest = await _bulkExportRepo.GetBulkExportByBatchIdAsync(zipData.BatchId);
                    if (exportRequest is null)
                    {
                        LogWarn($"[BulkExport] zip.completed — no export record found for batchId={zipData.BatchId}", null, nameof(HandleWebhookAsync));
                        response.Message = "Safety alert not found by given ID";
                        return response;
                    }

                    // Returns null on an HTTP error, an empty URL or an exception, and every one
                    // of those cases takes the failed branch below.
                    var downloadUrl = await GetZipDownloadUrlAsync(zipData.BatchId).ConfigureAwait(false);
                    if (string.IsNullOrWhiteSpace(downloadUrl))
                    {
                        LogWarn($"[BulkExport] ZIP download URL empty for batchId={zipData.BatchId} exportId={exportRequest.Id} — marking failed", null, nameof(HandleWebhookAsync));
                        await _bulkExportRepo.UpdateBulkExportFailedAsync(exportRequest.Id);
                        // Success is returned even though the export failed, because the callback
                        // itself was handled.
                        response.Status = ResponseStatus.Success;
                        return response;
                    }

                    LogInfo($"[BulkExport] ZIP URL fetched for exportId={exportRequest.Id} — updating DB to Processed", null, nameof(HandleWebhookAsync));
                    // The status is written before the email is queued, so the notification's link
                    // points at a row that is already completed.
                    await _bulkExportRepo.UpdateBulkExportCompletedAsync(exportRequest.Id, downloadUrl);
                    LogInfo($"[BulkExport] exportId={exportRequest.Id} status=Processed — triggering email", null, nameof(HandleWebhookAsync));
                    // Fire-and-forget email — response returns to Task Engine immediately
                    TracedTask.Run(() => SendBulkExportEmailAsync(exportRequest));

                    response.Status = ResponseStatus.Success;
                    return response;
                }
                else if (eventName == "zip.failed")
                {
                    // Handled like batch.failed: the row is marked failed when it can be found,
                    // and Success is returned in every case.
                    var zipData = ((JToken)webhookDto.Data).ToObject<TaskEngineZipEventDto>();
                    if (!string.IsNullOrWhiteSpace(zipData?.BatchId))
                    {
                        var exportRequest = await _bulkExportRepo.GetBulkExportByBatchIdAsync(zipData.BatchId);
                        if (exportRequest != null)
                            await _bulkExportRepo.UpdateBulkExportFailedAsync(exportRequest.Id);
                    }
                    response.Status = ResponseStatus.Success;
                    return response;
                }

                // Events not named above are acknowledged with Success and leave every row
                // unchanged.
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(HandleWebhookAsync));
            }

            return response;
        }

        /// <summary>
        /// Posts a batch to the Task Engine and records the outcome on the export row. It never
        /// throws: an HTTP error or an exception marks the row failed, while a success without a
        /// batch id is only logged and leaves the row in Processing.
        /// </summary>
        private async Task CallTaskEngineAsync(int exportId, int orgId, string taskType, List<int> recordIds, string outputFormat, string orgName = null, Dictionary<int, string> userDisplayNames = null)
        {
            try
            {
                // Picks one of three payload shapes. The health checkup call, which has an org
                // name and a one-entry map, sends org_id, org_name and user_display_names, where
                // Json.NET writes the int keys as strings (for example {"7": batch name}). Permit
                // calls pass neither and send only org_id.
                object filters = !string.IsNullOrWhiteSpace(orgName) && userDisplayNames != null && userDisplayNames.Any()
                    ? new { org_id = orgId, org_name = orgName, user_display_names = userDisplayNames }
                    : !string.IsNullOrWhiteSpace(orgName)
                        ? new { org_id = orgId, org_name = orgName }
                        : new { org_id = orgId };

                // ClientId and Mode are fixed values; only the task type, output format, record
                // ids and filters vary between modules.
                var batchRequest = new TaskEngineBatchRequestDto
                {
                    TaskType = taskType,
                    ClientId = "telmevo",
                    OutputFormat = outputFormat,
                    Mode = "standard",
                    RecordIds = recordIds,
                    Filters = filters
                };

                // Both values are read from configuration on every call; a missing or malformed
                // base URL makes new Uri throw, and the catch marks the row failed.
                string baseUrl = AppConfig.Get("TASK_ENGINE_BASE_URL");
                string apiKey = AppConfig.Get("TASK_ENGINE_API_KEY");

                // ServicePointManager is process-wide, so this sets TLS 1.2 for every outgoing
                // connection in the process, not only this client.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                // A new HttpClient is created and disposed for each call; the API key goes in an
                // x-api-key header.
                using (var client = new HttpClient())
                {
                    client.BaseAddress = new Uri(baseUrl);
                    client.DefaultRequestHeaders.Add("x-api-key", apiKey);

                    var json = JsonConvert.SerializeObject(batchRequest);
                    var content = new StringContent(json, Encoding.UTF8, "application/json");

                    // The leading slash makes this path resolve from the host root, so any path
                    // segment in TASK_ENGINE_BASE_URL is dropped.
                    var httpResponse = await client.PostAsync("/api/v1/batches", content).ConfigureAwait(false);
                    var responseBody = await httpResponse.Content.ReadAsStringAsync().ConfigureAwait(false);

                    if (httpResponse.IsSuccessStatusCode)
                    {
                        // The saved batch id is the key HandleWebhookAsync later uses to find this
                        // row.
                        var batchResponse = JsonConvert.DeserializeObject<TaskEngineBatchResponseDto>(responseBody);
                        if (!string.IsNullOrWhiteSpace(batchResponse?.BatchId))
                        {
                            await _bulkExportRepo.UpdateBulkExportBatchIdAsync(exportId, batchResponse.BatchId).ConfigureAwait(false);
                        }
                        else
                        {
                            LogError(new Exception($"[DEBUG] Task Engine POST success but BatchId was empty! Body: {responseBody}"),
                                null,
                                nameof(CallTaskEngineAsync));
                        }
                    }
                    else
                    {
                        // A non-success status is logged with its body and the row is marked
                        // failed, so it never stays in Processing waiting for a callback.
                        LogError(new Exception($"Task Engine POST batch failed. Status: {httpResponse.StatusCode}, Body: {responseBody}"),
                            null,
                            nameof(CallTaskEngineAsync));
                        await _bulkExportRepo.UpdateBulkExportFailedAsync(exportId).ConfigureAwait(false);
                    }
                }
            }
            catch (Exception ex)
            {
                // Covers network errors, bad configuration and JSON or repository errors; the row
                // is marked failed, and an error from that update itself would escape this method.
                LogError(ex, null, nameof(CallTaskEngineAsync));
                await _bulkExportRepo.UpdateBulkExportFailedAsync(exportId).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Asks the Task Engine to zip a finished batch. On success it does nothing more, because
        /// the result arrives later as a zip.completed or zip.failed callback; an HTTP error or
        /// exception marks the row failed.
        /// </summary>
        private async Task TriggerZipAsync(int exportId, string batchId)
        {
            try
            {
                string baseUrl = AppConfig.Get("TASK_ENGINE_BASE_URL");
                string apiKey = AppConfig.Get("TASK_ENGINE_API_KEY");

                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                using (var client = new HttpClient())
                {
                    client.BaseAddress = new Uri(baseUrl);
                    client.DefaultRequestHeaders.Add("x-api-key", apiKey);
                    // The body is an empty JSON object; only the batch id in the path identifies
                    // the batch.
                    var zipResponse = await client.PostAsync($"/api/v1/batches/{batchId}/zip", new StringContent("{}", Encoding.UTF8, "application/json")).ConfigureAwait(false);
                    var zipResponseBody = await zipResponse.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!zipResponse.IsSuccessStatusCode)
                    {
                        LogError(new Exception($"Task Engine POST zip failed for batch {batchId}. Status: {zipResponse.StatusCode}, Body: {zipResponseBody}"), null, nameof(TriggerZipAsync));
                        await _bulkExportRepo.UpdateBulkExportFailedAsync(exportId).ConfigureAwait(false);
                    }
                }
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(TriggerZipAsync));
                await _bulkExportRepo.UpdateBulkExportFailedAsync(exportId).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// GET /api/v1/batches/{batchId}/zip and returns the path of the download URL without scheme and host
        /// (e.g. "bulk-export/{orgId}/{id}/file.zip"), suitable for storing in FilePath.
        /// </summary>
        private async Task<string> GetZipDownloadUrlAsync(string batchId)
        {
            try
            {
                string baseUrl = AppConfig.Get("TASK_ENGINE_BASE_URL");
                string apiKey = AppConfig.Get("TASK_ENGINE_API_KEY");

                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                using (var client = new HttpClient())
                {
                    client.BaseAddress = new Uri(baseUrl);
                    client.DefaultRequestHeaders.Add("x-api-key", apiKey);
                    var getZipResponse = await client.GetAsync($"/api/v1/batches/{batchId}/zip").ConfigureAwait(false);
                    var getZipBody = await getZipResponse.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // Returns null for an HTTP error (logged), an empty DownloadUrl or any
                    // exception. A relative DownloadUrl makes new Uri throw, which also ends in
                    // null.
                    if (getZipResponse.IsSuccessStatusCode)
                    {
                        var zipStatus = JsonConvert.DeserializeObject<TaskEngineZipStatusResponseDto>(getZipBody);
                        if (!string.IsNullOrWhiteSpace(zipStatus?.DownloadUrl))
                        {
                            // Strip scheme + host; store only path e.g. "bulk-export/1/42/file.zip"
                            var uri = new Uri(zipStatus.DownloadUrl);
                            // AbsolutePath keeps percent-encoding and drops the query string, so
                            // the stored FilePath has no signed query; GetExportByIdAsync fetches
                            // a full URL again when an export is opened.
                            return uri.AbsolutePath.TrimStart('/');
                        }
                        return null;
                    }
                    LogError(new Exception($"Task Engine GET zip failed for batch {batchId}. Status: {getZipResponse.StatusCode}, Body: {getZipBody}"), null, nameof(GetZipDownloadUrlAsync));
                }
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(GetZipDownloadUrlAsync));
            }

            return null;
        }

        /// <summary>
        /// Returns the full DownloadUrl, query string included, of the first entry in the batch's
        /// downloads list; later entries are ignored, and an empty list, an HTTP error or an
        /// exception gives null.
        /// </summary>
        private async Task<string> GetDownloadsSignedUrlAsync(string batchId)
        {
            try
            {
                string baseUrl = AppConfig.Get("TASK_ENGINE_BASE_URL");
                string apiKey = AppConfig.Get("TASK_ENGINE_API_KEY");

                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                using (var client = new HttpClient())
                {
                    client.BaseAddress = new Uri(baseUrl);
                    client.DefaultRequestHeaders.Add("x-api-key", apiKey);
                    var response = await client.GetAsync($"/api/v1/batches/{batchId}/downloads").ConfigureAwait(false);
                    var responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (response.IsSuccessStatusCode)
                    {
                        var downloads = JsonConvert.DeserializeObject<List<TaskEngineBatchDownloadDto>>(responseBody);
                        if (downloads != null && downloads.Any() && !string.IsNullOrWhiteSpace(downloads.First().DownloadUrl))
                        {
                            return downloads.First().DownloadUrl;
                        }
                        return null;
                    }
                    LogError(new Exception($"Task Engine GET downloads failed for batch {batchId}. Status: {response.StatusCode}, Body: {responseBody}"), null, nameof(GetDownloadsSignedUrlAsync));
                }
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(GetDownloadsSignedUrlAsync));
            }

            return null;
        }

        /// <summary>
        /// Returns the zip status DownloadUrl unchanged; unlike GetZipDownloadUrlAsync it does not
        /// check for an empty value, so an empty string can reach the caller.
        /// </summary>
        private async Task<string> GetZipSignedUrlAsync(string batchId)
        {
            try
            {
                string baseUrl = AppConfig.Get("TASK_ENGINE_BASE_URL");
                string apiKey = AppConfig.Get("TASK_ENGINE_API_KEY");

                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                using (var client = new HttpClient())
                {
                    client.BaseAddress = new Uri(baseUrl);
                    client.DefaultRequestHeaders.Add("x-api-key", apiKey);
                    var response = await client.GetAsync($"/api/v1/batches/{batchId}/zip").ConfigureAwait(false);
                    var responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (response.IsSuccessStatusCode)
                    {
                        var zipStatus = JsonConvert.DeserializeObject<TaskEngineZipStatusResponseDto>(responseBody);
                        return zipStatus?.DownloadUrl;
                    }
                    LogError(new Exception($"Task Engine GET zip signed URL failed for batch {batchId}. Status: {response.StatusCode}, Body: {responseBody}"), null, nameof(GetZipSignedUrlAsync));
                }
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(GetZipSignedUrlAsync));
            }

            return null;
        }

        /// <summary>
        /// Completes a single-file export from the batch's downloads list. The row is read again by
        /// id, and the same success and failure steps as zip.completed are applied.
        /// </summary>
        private async Task HandleSingleFileExportCompletedAsync(int exportId, string batchId)
        {
            try
            {
                var exportRequest = await _bulkExportRepo.GetBulkExportByIdAsync(exportId);
                if (exportRequest is null)
                {
                    LogWarn($"[BulkExport] HandleSingleFileExportCompletedAsync — no export record found for exportId={exportId}", null, nameof(HandleSingleFileExportCompletedAsync));
                    return;
                }

                // Null covers an HTTP error, an empty list or URL, and an exception, and each of
                // these marks the row failed below.
                var downloadUrl = await GetJobDownloadUrlAsync(batchId).ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(downloadUrl))
                {
                    LogWarn($"[BulkExport] Job download URL empty for batchId={batchId} exportId={exportRequest.Id} — marking failed", null, nameof(HandleSingleFileExportCompletedAsync));
                    await _bulkExportRepo.UpdateBulkExportFailedAsync(exportRequest.Id);
                    return;
                }

                // The row object was read before this update, so its Status and FilePath still
                // hold the earlier values; the email only reads Id and RequestedBy.
                await _bulkExportRepo.UpdateBulkExportCompletedAsync(exportRequest.Id, downloadUrl);

                // Not awaited; errors while sending are handled inside SendBulkExportEmailAsync.
                Task.Run(() => SendBulkExportEmailAsync(exportRequest));
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(HandleSingleFileExportCompletedAsync));
                // Reached when a repository call throws; the row is marked failed even if an
                // earlier step had already marked it completed.
                await _bulkExportRepo.UpdateBulkExportFailedAsync(exportId).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Fetches the download URL for the exported artifact (single file).
        /// Returns the path of that URL without scheme and host (e.g. "bulk-export/1/195/report.pdf")
        /// to be stored as FilePath.
        /// </summary>
        private async Task<string> GetJobDownloadUrlAsync(string batchId)
        {
            try
            {
                string baseUrl = AppConfig.Get("TASK_ENGINE_BASE_URL");
                string apiKey = AppConfig.Get("TASK_ENGINE_API_KEY");

                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                using (var client = new HttpClient())
                {
                    client.BaseAddress = new Uri(baseUrl);
                    client.DefaultRequestHeaders.Add("x-api-key", apiKey);
                    var response = await client.GetAsync($"/api/v1/batches/{batchId}/downloads").ConfigureAwait(false);
                    var responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (response.IsSuccessStatusCode)
                    {
                        var downloads = JsonConvert.DeserializeObject<List<TaskEngineBatchDownloadDto>>(responseBody);
                        // Only the first download entry is used, and its path is stored without
                        // scheme, host or query string, like the zip path.
                        if (downloads != null && downloads.Any() && !string.IsNullOrWhiteSpace(downloads.First().DownloadUrl))
                        {
                            var uri = new Uri(downloads.First().DownloadUrl);
                            return uri.AbsolutePath.TrimStart('/');
                        }
                        return null;
                    }
                    LogError(new Exception($"Task Engine GET downloads failed for batch {batchId}. Status: {response.StatusCode}, Body: {responseBody}"), null, nameof(GetJobDownloadUrlAsync));
                }
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(GetJobDownloadUrlAsync));
            }

            return null;
        }

        /// <summary>
        /// Queues a bulk-export-ready event for the requesting user instead of sending mail
        /// directly. Any exception is logged with the export id and user and goes no further, so
        /// the row stays completed even when nothing was queued.
        /// </summary>
        private async Task SendBulkExportEmailAsync(BulkExportRequestDbo exportRequest)
        {
            try
            {
                LogInfo($"[BulkExport] Sending email notification for exportId={exportRequest.Id} requestedBy={exportRequest.RequestedBy}", null, nameof(SendBulkExportEmailAsync));
                var portalBaseUrl = AppConfig.Get("TELMEVO_PORTAL_BASE_URL");
                // The link points at the portal downloads route, for example
                // "{base}/#/downloads?exportId=42" for export 42; it carries the export id, not
                // the stored file path.
                var downloadLink = $"{portalBaseUrl}/#/downloads?exportId={exportRequest.Id}";
                // All event values are added as strings, including the numeric user and export
                // ids.
                var bulkExportReadyEvent = new Event(Events.BULK_EXPORT_READY.ToString());
                bulkExportReadyEvent.Add("UserId", exportRequest.RequestedBy.ToString());
                bulkExportReadyEvent.Add("DownloadLink", downloadLink);
                bulkExportReadyEvent.Add("ExportId", exportRequest.Id.ToString());
                // Read on each send; a missing key passes a null topic name to the NSQ helper.
                var notificationsTopicName = ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"];
                LogInfo($"[BulkExport] Pushing email notification to NSQ for exportId={exportRequest.Id} userId={exportRequest.RequestedBy}", null, nameof(SendBulkExportEmailAsync));
                NsqHelper.AddToNSQ(bulkExportReadyEvent, notificationsTopicName, true);
                LogInfo($"[BulkExport] Email notification queued successfully for exportId={exportRequest.Id}", null, nameof(SendBulkExportEmailAsync));
            }
            catch (Exception ex)
            {
                LogError(ex, new { exportRequest.Id, exportRequest.RequestedBy }, nameof(SendBulkExportEmailAsync));
            }
        }

        /// <summary>
        /// Rebuilds the stored work permit V2 filters into a fixed set of keys for the list
        /// response. Any key missing from the JSON comes back null, and keys not listed here are
        /// left out.
        /// </summary>
        private static object BuildWorkPermitV2FilterEcho(JObject filters)
        {
            return new
            {
                FromDate = filters["FromDate"]?.Value<string>(),
                ToDate = filters["ToDate"]?.Value<string>(),
                SearchTerm = filters["SearchTerm"]?.Value<string>(),
                WorkPermitStatusId = filters["WorkPermitStatusId"]?.ToObject<List<int>>(),
                SiteIds = filters["SiteIds"]?.ToObject<List<int>>(),
                WorkPermitTypeId = filters["WorkPermitTypeId"]?.ToObject<List<int>>(),
                DepartmentId = filters["DepartmentId"]?.ToObject<List<int>>(),
                InitiatedBy = filters["InitiatedBy"]?.ToObject<List<int>>(),
                ShowPendingWithMe = filters["ShowPendingWithMe"]?.Value<bool?>(),
            };
        }

        /// <summary>
        /// Returns one page of export rows for the organisation, each with its stored filters
        /// echoed back in a module-specific shape and with paging totals.
        /// </summary>
        public async Task<BaseResponse> GetExportListAsync(int orgId, BulkExportListRequestDto request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                if (request is null)
                {
                    response.Message = "Invalid input Request";
                    return response;
                }

                // Values below 1 fall back to page 1 and 10 per page. For example page 3 with
                // limit 20 gives offset 40, and page 0 with limit 0 gives page 1, limit 10, offset
                // 0.
                var pageNumber = request.PageNumber < 1 ? 1 : request.PageNumber;
                var pageLimit = request.PageLimit < 1 ? 10 : request.PageLimit;
                var offset = (pageNumber - 1) * pageLimit;

                var result = await _bulkExportRepo.GetBulkExportListAsync(orgId, request, pageLimit, offset).ConfigureAwait(false);

                var items = result.Items.Select(exportRequest =>
                {
                    // Stored JSON is parsed for every row; invalid JSON throws, and the whole list
                    // returns Error.
                    var filters = !string.IsNullOrWhiteSpace(exportRequest.FiltersJson)
                        ? JsonConvert.DeserializeObject<JObject>(exportRequest.FiltersJson)
                        : null;

                    // Only an exact module name match, ignoring case, takes the work permit V2
                    // shape; every other module, health checkup included, gets the permit-to-work
                    // keys, and keys absent from its JSON come back null.
                    var isWorkPermitV2 = string.Equals(exportRequest.ModuleName, "Work Permit V2", StringComparison.OrdinalIgnoreCase);

                    return (object)new
                    {
                        exportRequest.Id,
                        exportRequest.OrgId,
                        exportRequest.ModuleId,
                        exportRequest.ModuleName,
                        Status = exportRequest.Status.ToString(),
                        StatusInt = (int)exportRequest.Status,
                        exportRequest.TaskEngineBatchId,
                        exportRequest.FilePath,
                        exportRequest.RequestedBy,
                        exportRequest.RequestedByFirstName,
                        exportRequest.RequestedByLastName,
                        exportRequest.RequestedByEmail,
                        exportRequest.CreatedOn,
                        exportRequest.ModifiedOn,
                        Filters = filters is null ? null : isWorkPermitV2
                            ? BuildWorkPermitV2FilterEcho(filters)
                            : new
                            {
                                FromDate = filters["FromDate"]?.Value<string>(),
                                ToDate = filters["ToDate"]?.Value<string>(),
                                SearchTerm = filters["SearchTerm"]?.Value<string>(),
                                PermitToWorkStatus = filters["PermitToWorkStatus"]?.ToObject<List<int>>(),
                                SiteId = filters["SiteId"]?.ToObject<List<int>>(),
                                CompanyId = filters["CompanyId"]?.ToObject<List<int>>(),
                                JobType = filters["JobType"]?.ToObject<List<int>>(),
                                UserId = filters["UserId"]?.ToObject<List<int>>(),
                                Live = filters["Live"]?.Value<bool?>(),
                                Pending = filters["Pending"]?.Value<bool?>(),
                            }
                    };
                }).ToList();

                response.Status = ResponseStatus.Success;
                response.Data = new
                {
                    TotalCount = result.TotalCount,
                    PageNumber = pageNumber,
                    PageLimit = pageLimit,
                    TotalPages = (int)Math.Ceiling((double)result.TotalCount / pageLimit),
                    Items = items,
                };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(GetExportListAsync));
            }

            return response;
        }

        /// <summary>
        /// Returns one export's summary for the organisation, with a download URL fetched from the
        /// Task Engine only when the export is completed.
        /// </summary>
        public async Task<BaseResponse> GetExportByIdAsync(int orgId, int exportId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                var exportRequest = await _bulkExportRepo.GetBulkExportByIdAsync(exportId);

                // A row belonging to another organisation gets the same answer as a missing one,
                // so export ids cannot be probed across organisations.
                if (exportRequest is null || exportRequest.OrgId != orgId)
                {
                    response.Message = "Bulk export not found.";
                    return response;
                }

                var filters = !string.IsNullOrWhiteSpace(exportRequest.FiltersJson)
                    ? JsonConvert.DeserializeObject<JObject>(exportRequest.FiltersJson)
                    : null;

                string signedUrl = null;
                // Url stays null unless the row is completed and has a batch id, and a failed
                // fetch also leaves it null while still returning Success.
                if (exportRequest.Status == BulkExportStatus.Processed && !string.IsNullOrWhiteSpace(exportRequest.TaskEngineBatchId))
                {
                    // PHC uses a single file (/downloads); PTW + WPV2 bundle into a zip (/zip).
                    var isPhc = string.Equals(exportRequest.ModuleName, "Periodic Health Checkup", StringComparison.OrdinalIgnoreCase);
                    signedUrl = isPhc
                        ? await GetDownloadsSignedUrlAsync(exportRequest.TaskEngineBatchId).ConfigureAwait(false)
                        : await GetZipSignedUrlAsync(exportRequest.TaskEngineBatchId).ConfigureAwait(false);
                }

                response.Status = ResponseStatus.Success;
                response.Data = new
                {
                    Id = exportRequest.Id,
                    ModuleName = exportRequest.ModuleName,
                    FromDate = filters?["FromDate"]?.Value<DateTime?>()?.ToString("yyyy-MM-dd"),
                    ToDate = filters?["ToDate"]?.Value<DateTime?>()?.ToString("yyyy-MM-dd"),
                    Status = exportRequest.Status.ToString(),
                    Url = signedUrl
                };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(GetExportByIdAsync));
            }

            return response;
        }
    }
}

/*
 * Runs the batch side of a training need identification (TNI): it starts attendee allocation,
 * reads what has been allocated, moves or swaps participants between batches, exports a batch's
 * participant list to PDF, and lists batches or participants by department. Each public method
 * validates its input, calls the shared `_repo` (or a repo built on `_conn`) and wraps the result
 * in a `BaseResponse`. Problems are reported through `Status` and `Message` rather than thrown.
 * Allocation depends on a process-wide semaphore and a strict order: check the TNI status, mark it
 * Processing, then queue the work. Move and swap publish notification events only after the
 * repository reports success.
 */
using AutoMapper;
using DocumentService;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.API.Services;
using IncidentReporter.DAL;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using Microsoft.Reporting.WebForms;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web;
using System.Web.Hosting;
using MySql.Data.MySqlClient;
using System.Threading;

namespace IncidentReporter.API.BLL
{
    public partial class CoursesBLL : BaseBLL
    {
        /// <summary>
        /// Static with a count of one, so every `CoursesBLL` instance in this process shares it and
        /// only one allocation request at a time can be between reading the TNI status and writing
        /// Processing. It lives in process memory, so it orders only the requests this process
        /// handles.
        /// </summary>
        private static readonly SemaphoreSlim _allocationLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Checks run cheapest first: organisation, then request shape, both before the lock so bad
        /// requests never wait. Then, under the lock, come the TNI status and batch existence
        /// checks, the Processing update and the queueing. A missing org returns Fail with 404, and
        /// a bad request or unknown TNI returns Fail. Processing, Completed or no batches return
        /// Error with a specific `ErrorCode`, and a successful start returns Success with no data.
        /// </summary>
        public async Task<BaseResponse> AllocateAttendeesForTniAsync(int orgId, AllocateBatchesToTniDto request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            // Set only after `WaitAsync` completes, so the `finally` block releases the semaphore
            // only when this call acquired it. Releasing on the early returns above would push the
            // count past its maximum of one and make `SemaphoreSlim.Release` throw.
            bool lockTaken = false;
            try
            {
                // 0. Validate the Organisation exists
                var orgRepo = new OrganisationRepo(_conn);
                var orgDetails = await orgRepo.GetOrgById(orgId);
                if (orgDetails == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = (int)HttpStatusCode.NotFound;
                    return response;
                }
                // 1. Validate and parse the IDs
                if (request == null || request.TrainingNeedIdentificationId <= 0)
                {
                    response.Message = "Invalid request. TrainingNeedIdentificationId is required.";
                    return response;
                }

                int tniId = request.TrainingNeedIdentificationId;

                // From here until the `finally` block runs, no other request in this process can
                // check or change allocation status. The queued background work itself runs after
                // the lock is released.
                await _allocationLock.WaitAsync().ConfigureAwait(false);
                lockTaken = true;
                // 3. Fetch details using the repo
                var tniDetails = await _repo.GetTniByIdAsync(orgId, tniId);

                if (tniDetails == null)
                {
                    response.Message = "Training Need Identification record not found.";
                    return response;
                }
                // A TNI already marked InProgress is rejected so that only one background
                // allocation runs for it at a time; the check and the later status update run
                // under a shared lock, so two requests arriving together cannot both pass here.
                if (tniDetails.AttendeeAllocationStatus == AttendeeAllocationStatus.Processing)
                {
                    response.Status = ResponseStatus.Error;
                    response.ErrorCode = IncidentReporter.DAL.Models.ErrorCode.ALLOCATION_IN_PROGRESS;
                    response.Message = "Attendees are currently being allocated. Please wait for the process to complete.";
                    return response;
                }
                if (tniDetails.AttendeeAllocationStatus == AttendeeAllocationStatus.Completed)
                {
                    response.Status = ResponseStatus.Error;
                    response.ErrorCode = IncidentReporter.DAL.Models.ErrorCode.ALREADY_ALLOCATED;
                    response.Message = "Attendees have already been allocated to batches for this TNI.";
                    return response;
                }
                // 3. Validate that batches exist before allowing allocation
                var batchesExist = await _repo.CheckIfBatchesExistForTniAsync(tniId).ConfigureAwait(false);
                if (!batchesExist)
                {
                    response.Status = ResponseStatus.Error;
                    response.ErrorCode = IncidentReporter.DAL.Models.ErrorCode.BATCHES_DOES_NOT_EXIST;
                    response.Message = "No batches exist for this TNI. Please schedule batches before attempting to allocate attendees.";
                    return response;
                }

                // The user id and connection string are copied into locals before queuing. The
                // background call therefore receives the values as they were for this request.
                var currentUserId = _currentUserDetails.CurentUserId;
                // The status is written as Processing before the work item is queued and before
                // the lock is released. A request arriving next then sees Processing and is turned
                // away by the check above.
                var capturedConnectionString = _connectionString;

                // 1. Lock the TNI
                await _repo.UpdateTniAllocationStatusAsync(tniId, AttendeeAllocationStatus.Processing, currentUserId).ConfigureAwait(false);

                // 2. Fire the background task, passing the captured variables
                HostingEnvironment.QueueBackgroundWorkItem(ct => ProcessAllocationsInBackground(capturedConnectionString, orgId, tniDetails, currentUserId));

                // 3. Respond to the Frontend immediately
                response.Status = ResponseStatus.Success;
                // Success here only means the status was set and the work was queued. The
                // allocation outcome is not part of this response, and callers have to read the
                // TNI status later to learn it.
                response.Message = "Attendee allocation has been initiated in the background. Please wait for the process to complete.";
                response.Data = null;
                return response;
            }
            catch (InvalidOperationException ex)
            {
                // Handled apart from other exceptions: its message goes back to the caller, the
                // status stays Fail, and nothing is logged.
                response.Message = ex.Message;
            }
            catch (Exception ex)
            {
                LogError(ex, null, "AllocateAttendeesForTniAsync");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            finally
            {
                // The `finally` block runs on every exit from the `try`, including the early
                // returns, so a held lock is never left behind.
                if (lockTaken)
                {
                    _allocationLock.Release();
                }
            }

            // Reached only after one of the `catch` blocks; every path through the `try` returns
            // on its own.
            return response;
        }

        /// <summary>
        /// Unlike allocation, this only rejects a non-positive `orgId` and does not look the
        /// organisation up. Whatever the repository returns becomes `Data`, and an empty summary
        /// still counts as Success.
        /// </summary>
        public async Task<BaseResponse> GetAllocatedAttendeesSummaryForTniAsync(int orgId, AllocateAttendeesFilterParams filters)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // 1. Validate the Organisation exists
                if (orgId <= 0)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }


                // 3. Ensure filters object isn't null to prevent DB query errors
                if (filters == null)
                {
                    // A null filter is swapped for a default instance so the repository always
                    // receives an object. Callers that send no filters get the same result as
                    // sending empty ones.
                    filters = new AllocateAttendeesFilterParams();
                }
                var summary = await _repo.GetAllocatedAttendeesSummaryForTniAsync(orgId,filters).ConfigureAwait(false);

                response.Status = ResponseStatus.Success;
                response.Message = "Allocated attendees summary fetched successfully.";
                response.Data = summary;
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetAllocatedAttendeesSummaryForTniAsync");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            return response;
        }

        /// <summary>
        /// Both ids are range-checked before any database call. A null from the repository covers
        /// both a missing batch and one outside the organisation, and both come back as Fail with a
        /// single message.
        /// </summary>
        public async Task<BaseResponse> GetAllocatedAttendeesForBatchAsync(int orgId, int batchId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // 1. Validate the Organisation exists
                if (orgId <= 0)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }
                if (batchId <= 0)
                {
                    response.Message = "Invalid Batch ID.";
                    return response;
                }
                var batchDetails = await _repo.GetAllocatedAttendeesForBatchAsync(orgId, batchId).ConfigureAwait(false);
                if (batchDetails == null)
                {
                    response.Message = "Batch not found or you do not have permission to view it.";
                    return response;
                }
                response.Status = ResponseStatus.Success;
                response.Message = "Batch details fetched successfully.";
                response.Data = batchDetails;
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetAllocatedAttendeesForBatchAsync");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            return response;
        }

        /// <summary>
        /// Validation runs from cheapest to most expensive. Ids must be positive, different and
        /// have at least one user, which needs no database call. Both batches must then belong to
        /// the org and share the same course and TNI. For example, `FromBatchId` 5 and `ToBatchId`
        /// 5 is rejected before the repository is touched.
        /// </summary>
        public async Task<BaseResponse> MoveAttendeesBetweenBatchesAsync(int orgId, MoveBatchAttendeesDto request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                if (request == null || request.FromBatchId <= 0 || request.ToBatchId <= 0)
                {
                    response.Message = "Invalid batch identifiers provided.";
                    return response;
                }

                if (request.FromBatchId == request.ToBatchId)
                {
                    response.Message = "Source and destination batches cannot be the same.";
                    return response;
                }

                if (request.UserIds == null || !request.UserIds.Any())
                {
                    response.Message = "No participants selected to move.";
                    return response;
                }

                // 1. Fetch Data for validation
                var batchValidations = await _repo.GetBatchValidationDetailsAsync(orgId, new List<int> { request.FromBatchId, request.ToBatchId }).ConfigureAwait(false);
                // The repository returns a dictionary keyed by batch id. A missing key means that
                // batch was not found for this organisation, so both keys must be present before
                // indexing into it.
                if (!batchValidations.ContainsKey(request.FromBatchId) || !batchValidations.ContainsKey(request.ToBatchId))
                {
                    response.Message = "One or both batches could not be found or do not belong to this organization.";
                    return response;
                }

                // Safe to index directly because both keys were confirmed present just above.
                var fromBatchValidation = batchValidations[request.FromBatchId];
                var toBatch = batchValidations[request.ToBatchId];

                // 4. Validate Course & TNI Uniformity
                if (fromBatchValidation.CourseId != toBatch.CourseId || fromBatchValidation.TrainingNeedIdentificationId != toBatch.TrainingNeedIdentificationId)
                {
                    response.Message = "Participants can only be moved between batches of the same Course and Training Program.";
                    return response;
                }


                var currentUserId = _currentUserDetails.CurentUserId;
                // The repository reports the move as a bool. False becomes a Fail response and no
                // event is published, so notifications go out only for moves that took effect.
                bool moveSuccess = await _repo.MoveBatchParticipantsAsync(request.FromBatchId, request.ToBatchId, request.UserIds, currentUserId).ConfigureAwait(false);
                if (moveSuccess)
                {
                    // The event takes its TNI and course from the destination batch, which equal
                    // the source's after the uniformity check. The user ids are sent as a JSON
                    // string; for example, a list of 12 and 15 becomes "[12,15]".
                    var eventpayload = new IncidentReporter.DAL.Models.Event(Events.NOTIFICATION_FOR_BATCH_PARTICIPANTS_MOVED.ToString());
                    eventpayload.Add("OrganisationId", orgId);
                    eventpayload.Add("TniId", toBatch.TrainingNeedIdentificationId);
                    eventpayload.Add("CourseId", toBatch.CourseId);
                    eventpayload.Add("FromBatchId", request.FromBatchId);
                    eventpayload.Add("ToBatchId", request.ToBatchId);
                    eventpayload.Add("MovedById", currentUserId);
                    eventpayload.Add("MovedUserIds", JsonConvert.SerializeObject(request.UserIds));
                    LogInfo("Triggering NOTIFICATION_FOR_BATCH_PARTICIPANTS_MOVED to NSQ", null, "MoveAttendeesBetweenBatchesAsync");
                    // Published to the topic named by the NOTIFICATIONS_TOPIC_NAME app setting.
                    // This happens inside the `try`, so a publishing exception turns the response
                    // into Error even though the move has already been saved.
                    NsqHelper.AddToNSQ(
                        eventpayload,
                        ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"],
                        true);

                    response.Status = ResponseStatus.Success;
                    response.Message = "Participants successfully moved to the new batch.";
                }
                else
                {
                    response.Message = "Failed to move participants. Please verify the users are currently in the source batch.";
                }
            }
            catch (Exception ex)
            {
                LogError(ex, null, "MoveAttendeesBetweenBatchesAsync");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }

        /// <summary>
        /// Loads the batch export data and applies the attendance filters. It then converts dates
        /// to the organisation's time zone, renders a PDF to a local path, uploads it and returns
        /// the relative path. A missing org or missing batch `Details` returns Fail with 404.
        /// </summary>
        public async Task<BaseResponse> ExportBatchParticipants(int orgId, int courseId, int batchId, AttendanceEnum? attendanceStatus = null)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var organisationRepo = new OrganisationRepo(_conn);
                // This await omits `ConfigureAwait(false)` and is the only await in the method.
                // The rest therefore continues on the request context, where `HttpContext.Current`
                // used for `MapPath` below is available.
                var orgResponse = await organisationRepo.GetOrgById(orgId);
                if (orgResponse == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = (int)HttpStatusCode.NotFound;
                    return response;
                }
                // `orgResponse` is non-null at this point, so the banner path is taken directly
                // from it.
                var orgBannerPath = orgResponse != null ? orgResponse.OrganisationBanner : string.Empty;
                // Fetched synchronously; the export needs `Details` to be non-null, which is
                // checked next.
                var batchExportData = _repo.GetBatchExportData(orgId, courseId, batchId);
                if (batchExportData.Details == null)
                {
                    response.Message = "Batch not found.";
                    response.HttpStatusCode = (int)HttpStatusCode.NotFound;
                    return response;
                }
                // When a status is given, participants and contractors are both narrowed to that
                // status. Empty or null lists are left as they are.
                if (attendanceStatus.HasValue)
                {
                    var targetStatus = attendanceStatus.Value;

                    // Filter Participants
                    if (batchExportData.Participants != null && batchExportData.Participants.Any())
                    {
                        batchExportData.Participants = batchExportData.Participants
                            .Where(p => p.Attendance == targetStatus)
                            .ToList();
                    }
                    if (batchExportData.Contractors != null && batchExportData.Contractors.Any())
                    {
                        batchExportData.Contractors = batchExportData.Contractors
                            .Where(c => c.Attendance == targetStatus)
                            .ToList();
                    }
                }
                // Contractors are then narrowed to INCOMING whether or not a status was given. For
                // example, with a status filter of some other value, the first pass keeps only
                // contractors with that value and this pass keeps none of them.
                if (batchExportData.Contractors != null && batchExportData.Contractors.Any())
                {
                    batchExportData.Contractors = batchExportData.Contractors
                        .Where(c => c.Attendance == AttendanceEnum.INCOMING)
                        .ToList();
                }
                var timezone = organisationRepo.GetTimeZoneByOrgId(orgId);
                // `StartDate.Value` throws if the date is null. That exception lands in the
                // general `catch` and the response becomes Error.
                batchExportData.Details.StartDate = TimeConverter.LocalTime(batchExportData.Details.StartDate.Value, timezone);
                if (batchExportData.Participants != null)
                {
                    // Only signed dates that exist are converted, so participants with no
                    // signature keep a null date.
                    foreach (var participant in batchExportData.Participants)
                    {
                        if (participant.InchargeSignedDate.HasValue)
                        {
                            participant.InchargeSignedDate = TimeConverter.LocalTime(participant.InchargeSignedDate.Value, timezone);
                        }
                    }
                }
                batchExportData.OrganisationName = orgResponse.OrganisationName;
                batchExportData.OrganisationBannerPath = orgBannerPath;
                // The timestamp uses the organisation's time zone. The file name is a fixed
                // prefix, the batch id and that timestamp; for example, batch 42 gives a name
                // ending in "_42_" followed by the timestamp and ".pdf".
                string exportTimestampFileName = JsReportPdfExportHelper.GetExportTimestamp(timezone);
                // The BATCH_EXPORTS_FOLDER setting is used as a format string with the org id
                // filling its placeholder. The result is a relative path that serves both as the
                // upload key and as the value returned to the caller.
                var exportPath = Path.Combine(string.Format(ConfigurationManager.AppSettings["BATCH_EXPORTS_FOLDER"], orgId), $"{"TELMEVO_BatchParticipants_"}{batchId}_{exportTimestampFileName}.pdf");
                // Anchored at "~" so `MapPath` resolves it under the application root on disk.
                string pdfPath = HttpContext.Current.Server.MapPath(Path.Combine("~", exportPath));
                string folderPath = Path.GetDirectoryName(pdfPath);
                // The organisation's export folder is created on first use, because writing the
                // PDF into a missing directory would fail.
                if (!Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                }
                // The PDF is written to the local physical path first and then uploaded under the
                // relative path. The local file is not removed here.
                ExportBatchParticipantsHelper.GenerateBatchParticipantsPDF(orgId, batchExportData, pdfPath);
                AttachmentsHelper.UploadFileToS3(pdfPath, exportPath);
                response.Status = ResponseStatus.Success;
                response.Data = new BaseResponseData()
                {
                    ExportResponse = new ExportResponse
                    {
                        FilePath = exportPath
                    }
                };
            }
            catch (Exception ex)
            {
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
                LogError(ex, null, "ExportBatchParticipants");
            }

            return response;
        }

        /// <summary>
        /// `courseId` is not used for validation; batches are checked only against each other and
        /// the org. It appears only in the event payloads, alongside a `TniId` of 0.
        /// </summary>
        public async Task<BaseResponse> SwapBatchParticipantsAsync(int orgId, int courseId, IncidentReporter.DAL.Models.SwapParticipantsRequestDTO request)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {

                    // The `if` bodies check the payload, then the selection, then the batch ids.
                    // The direction lists are read with `Any()` with no null check, so a null list
                    // ends in the general `catch`.
                    if (request == null || request.SourceBatchId <= 0 || request.TargetBatchId <= 0)
                    {
                        response.Message = "Invalid swap request payload.";
                        return response;
                    }

                    // Only an empty selection in both directions is rejected. A one-directional
                    // list is accepted, so a swap can act as a one-way move.
                    if (!request.ParticipantIdsFromSourceToTarget.Any() && !request.ParticipantIdsFromTargetToSource.Any())
                    {
                        response.Message = "No participants selected for swapping.";
                        return response;
                    }

                    if (request.SourceBatchId == request.TargetBatchId)
                    {
                        response.Message = "Source and destination batches cannot be the same.";
                        return response;
                    }

                    var batchValidations = await _repo.GetBatchValidationDetailsAsync(orgId, new List<int> { request.SourceBatchId, request.TargetBatchId }).ConfigureAwait(false);
                    // Same ownership rule as the move: both batch ids must be returned for this
                    // organisation before either is indexed.
                    if (!batchValidations.ContainsKey(request.SourceBatchId) || !batchValidations.ContainsKey(request.TargetBatchId))
                    {
                        response.Message = "One or both batches could not be found or do not belong to this organization.";
                        return response;
                    }

                    var sourceBatch = batchValidations[request.SourceBatchId];
                    var targetBatch = batchValidations[request.TargetBatchId];

                    // 4. Validate Course & TNI Uniformity
                    if (sourceBatch.CourseId != targetBatch.CourseId || sourceBatch.TrainingNeedIdentificationId != targetBatch.TrainingNeedIdentificationId)
                    {
                        response.Message = "Participants can only be moved between batches of the same Course and Training Program.";
                        return response;
                    }


                    var currentUserId = _currentUserDetails.CurentUserId;
                    // The whole request, both directions, goes to the repository in one call.
                    // Events are published only if it returns true.
                    bool swapSuccess = await _repo.SwapParticipantsAsync(request, currentUserId);
                    if (swapSuccess)
                    {
                        // One event is published per non-empty direction. For example, three ids
                        // going source to target and none coming back produce a single event.
                        if (request.ParticipantIdsFromSourceToTarget.Any())
                        {
                            // SourceBatch -> TargetBatch
                            var payload1 = new IncidentReporter.DAL.Models.Event(Events.NOTIFICATION_FOR_BATCH_PARTICIPANTS_MOVED.ToString());
                            payload1.Add("OrganisationId", orgId);
                            payload1.Add("TniId", 0);
                            payload1.Add("CourseId", courseId);
                            payload1.Add("FromBatchId", request.SourceBatchId);
                            payload1.Add("ToBatchId", request.TargetBatchId);
                            payload1.Add("MovedById", currentUserId);
                            payload1.Add("MovedUserIds", JsonConvert.SerializeObject(request.ParticipantIdsFromSourceToTarget));
                            NsqHelper.AddToNSQ(payload1, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"], true);
                        }

                        if (request.ParticipantIdsFromTargetToSource.Any())
                        {
                            // TargetBatch -> SourceBatch
                            var payload2 = new IncidentReporter.DAL.Models.Event(Events.NOTIFICATION_FOR_BATCH_PARTICIPANTS_MOVED.ToString());
                            payload2.Add("OrganisationId", orgId);
                            payload2.Add("TniId", 0);
                            payload2.Add("CourseId", courseId);
                            payload2.Add("FromBatchId", request.TargetBatchId);
                            payload2.Add("ToBatchId", request.SourceBatchId);
                            payload2.Add("MovedById", currentUserId);
                            payload2.Add("MovedUserIds", JsonConvert.SerializeObject(request.ParticipantIdsFromTargetToSource));
                            NsqHelper.AddToNSQ(payload2, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"], true);
                        }

                        response.Status = ResponseStatus.Success;
                        response.Message = "Participants swapped successfully.";
                    }
                    else
                    {
                        // A false from the repository gives Fail and publishes nothing, even if
                        // only one direction was at fault.
                        response.Message = "Failed to swap participants. Please verify the provided Batch and User IDs.";
                    }
                
            }
            catch (Exception ex)
            {
                LogError(ex, null, "SwapBatchParticipantsAsync");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred while swapping participants.";
            }

            return response;
        }

        /// <summary>
        /// Only a null request is rejected; all other filtering is left to the repository query. An
        /// empty result is still Success, with the message changed to say nothing was found.
        /// </summary>
        public async Task<BaseResponse> GetBatchParticipantsByDepartmentAsync(int orgId, GetBatchParticipantsByDepartmentRequestDTO request)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                if (request == null)
                {
                    response.Message = "Invalid request payload.";
                    return response;
                }

                // The receiver just performs the call and maps the output
                var participants = await _repo.GetOtherBatchParticipantsByDepartmentAsync(orgId, request);

                response.Status = ResponseStatus.Success;
                response.Data = participants;
                // `Any()` is called on the repository result, so a null list would throw into the
                // `catch` block.
                response.Message = participants.Any()
                    ? "Participants fetched successfully."
                    : "No participants found in other batches for this department.";
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetBatchParticipantsByDepartmentAsync");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }

        /// <summary>
        /// The date range is normalised to whole days and missing sites are filled in before the
        /// repository is queried. The response wraps the list with its count.
        /// </summary>
        public async Task<BaseResponse> GetBatchesByDepartmentAsync(int orgId, GetBatchesByDepartmentRequestDTO request)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                if (request == null)
                {
                    response.Message = "Invalid request payload";
                    return response;
                }
                if (request.FromDate.HasValue)
                {
                    // The start is moved to midnight, so a FromDate at 14:30 includes that whole
                    // day.
                    request.FromDate = request.FromDate.Value.Date;
                }
                if (request.ToDate.HasValue)
                {
                    // The end becomes the last second of its day. A ToDate at 14:30 becomes
                    // 23:59:59 of the same day, making the range inclusive at one-second
                    // precision.
                    request.ToDate = request.ToDate.Value.Date.AddDays(1).AddSeconds(-1);
                }
                // With no sites given, the query is limited to the sites the current user can
                // access rather than left open.
                if (request.SiteIds == null || !request.SiteIds.Any())
                {
                    var incidentsRepo = new IncidentsRepo(_conn);
                    request.SiteIds = incidentsRepo.GetUserAccessibleSites(orgId, _currentUserDetails.CurentUserId);
                }
                // The receiver just performs the call and maps the output
                var participants = await _repo.GetCourseBatchesByDepartmentAsync(orgId, request);
                // `TotalNumberOfRecords` is just the length of the returned list, not a separate
                // total count from the database.
                var result = new GetBatchesByDepartmentResponseDTO
                {
                    TotalNumberOfRecords = participants.Count,
                    CourseBatches = participants
                };
                response.Status = ResponseStatus.Success;
                response.Data = result;
                // An empty list still returns Success; only the message tells the caller that no
                // batches matched.
                response.Message = participants.Any()
                    ? "Batches fetched successfully."
                    : "No batches found containing participants from this department.";
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetBatchesByDepartmentAsync");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }
    }
}

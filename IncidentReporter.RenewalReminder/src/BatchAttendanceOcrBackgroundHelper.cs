/*
 * Turns pending attendance-sheet OCR jobs into batch participants and notifications. Pending jobs
 * are fetched once and handled one at a time, all sharing one repository. For each job, image
 * files are chosen from the batch's attachments, or from its attendance sheet if no attachment
 * qualifies, and each is sent to the document extractor. Participant rows from every page are then
 * split: rows with an employee id are looked up as users, bulk-added and notified, and rows
 * without one are stored as contractors unless a match exists. A summary event is queued and the
 * job marked processed, except when OCR calls failed and yielded nothing, in which case the job
 * stays pending.
 */
using IncidentReporter.API;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using Newtonsoft.Json;
using NLog;
using NsqSharp;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace IncidentReporter.RenewalReminder.Helpers
{
    public class BatchAttendanceOcrBackgroundHelper : PelrivoHelper
    {
        private readonly string _conn;

        private static readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        public BatchAttendanceOcrBackgroundHelper(string connectionString = null)
        {
            // A null argument falls back to the configured connection string, but an empty string
            // is kept as given.
            _conn = connectionString ?? AppConfig.Get("CONNECTION_STRING");
        }

        public async Task ProcessBatchAttendanceAsync()
        {
            try
            {
                _logger.Info("Starting Batch Attendance OCR background job");

                var courseRepo = new CoursesRepo(_conn);
                var jobs = courseRepo.GetPendingDocumentExtractorJobs(50);

                if (jobs == null || jobs.Count == 0)
                {
                    _logger.Info("No pending OCR jobs found");
                    return;
                }

                // This base may be an http(s) URL or a local folder. BuildAbsolutePath and
                // ValidateFileExists both branch on that prefix, so every image path is resolved
                // against it.
                string basePhysicalPath = AppConfig.Get("MEDIA_SERVER_URL_S3_bucket");

                foreach (var job in jobs)
                {
                    // Jobs are awaited one after another, and each job's exceptions are contained
                    // by the wrapper, so one bad job does not stop the rest.
                    await ProcessSingleJobSafeAsync(job, courseRepo, basePhysicalPath);
                }

                _logger.Info("Batch Attendance OCR background job completed");
            }
            catch (Exception ex)
            {
                // Only failures outside the per-job wrapper reach here, such as the job query
                // itself; the run then ends with nothing rethrown.
                _logger.Error(ex, "Fatal error in OCR background job");
            }
        }

        // ---------------- SAFE WRAPPER ----------------
        private async Task ProcessSingleJobSafeAsync(
            BatchAttendanceDocumentExtractorJobsDto job,
            CoursesRepo courseRepo,
            string basePhysicalPath)
        {
            // Any exception is logged with the batch id and swallowed. The job's state is not
            // changed here, so a job that throws before being marked processed is fetched again on
            // a later run.
            try
            {
                await ProcessSingleJobAsync(job, courseRepo, basePhysicalPath);
            }
            catch (Exception ex)
            {
                _logger.Error(ex,
                    $"OCR job failed for BatchId={job.BatchId}");
            }
        }

        // ---------------- CORE JOB PROCESSOR ----------------
        private async Task ProcessSingleJobAsync(
            BatchAttendanceDocumentExtractorJobsDto job,
            CoursesRepo courseRepo,
            string basePhysicalPath)
        {
            var batch = courseRepo.GetBatchAttendanceNotificationContextByBatchId(job.BatchId);
            // A batch that is missing, or has no attendance sheet path, has its job deleted rather
            // than marked processed. This applies even when it has attachments.
            if (IsInvalidBatch(batch))
            {
                courseRepo.DeleteBatchAttendanceOcrJobByBatchId(job.BatchId);
                return;
            }

            var attachments = courseRepo.GetBatchAttendanceAttachmentsByBatchId(batch.BatchId);
            var imagePaths = new List<string>();

            if (attachments != null && attachments.Any())
            {
                foreach (var att in attachments)
                {
                    // The extension is lowercased, so "sheet.PNG" gives ".png" and is accepted.
                    // Any attachment that is not jpg, jpeg or png is ignored.
                    var ext = Path.GetExtension(att.Path)?.ToLower();
                    if (ext == ".jpg" || ext == ".jpeg" || ext == ".png")
                        imagePaths.Add(att.Path);
                }
            }

            // The sheet path is only a fallback. It is used only when no attachment passed the
            // extension check, and it must pass the same check.
            if (!imagePaths.Any() && !string.IsNullOrWhiteSpace(batch.AttendanceSheetPath))
            {
                var ext = Path.GetExtension(batch.AttendanceSheetPath)?.ToLower();
                if (ext == ".jpg" || ext == ".jpeg" || ext == ".png")
                    imagePaths.Add(batch.AttendanceSheetPath);
            }
            // With no usable image, the job is closed as processed rather than left pending, so it
            // is not retried.
            if (!imagePaths.Any())
            {
                _logger.Info($"No valid image attachments found for BatchId={batch.BatchId}. Marking job as processed.");
                courseRepo.UpdateDocumentExtractorJobAsProcessed(job.Id);
                return;
            }

            var allParticipants = new List<BatchAttendanceParticipantEmailDto>();
            // The flag is set by any image whose extractor call returned null or a non-success
            // status, even if other images succeed.
            var ocrCallFailed = false;

            foreach (var imgRelativePath in imagePaths)
            {
                var absolutePath = BuildAbsolutePath(basePhysicalPath, imgRelativePath);
                _logger.Info($"[OCR-BG] Computed absolute path: {absolutePath}");

                // A missing local file is skipped without setting the failure flag. If every file
                // is missing, the job ends up marked processed through HandleEmptyParticipants.
                if (!ValidateFileExists(absolutePath))
                    continue;

                var ocrResponse = await ExecuteOcrAsync(absolutePath, batch.OrganisationId);

                if (ocrResponse == null || ocrResponse.Status != ResponseStatus.Success)
                    ocrCallFailed = true;

                // A successful response without a page list does not count as a failed call, but
                // contributes no participants.
                if (!IsValidOcrResponse(ocrResponse))
                    continue;

                var participants = ExtractParticipants(ocrResponse);

                if (participants != null && participants.Any())
                    allParticipants.AddRange(participants);
            }

            // When no image produced a participant and an OCR call failed, the job stays pending
            // for a later run.
            if (!allParticipants.Any() && ocrCallFailed)
            {
                _logger.Warn($"OCR call failed and no participants extracted for BatchId={batch.BatchId}. Leaving job pending.");
                return;
            }
            // When no image produced a participant otherwise, the job is marked processed here and
            // nothing is registered or notified.
            if (!HandleEmptyParticipants(allParticipants, batch.BatchId, job.Id, courseRepo))
                return;
            // Rows are de-duplicated by exact, case-sensitive employee id, and the first row wins.
            // For example, two "E12" rows become one, but "E12" and "e12" both stay.
            var registeredParticipants = allParticipants
                 .Where(p => !string.IsNullOrWhiteSpace(p.EmployeeId))
                 .GroupBy(p => p.EmployeeId)
                 .Select(g => g.First())
                 .ToList();

            // Rows with a blank employee id are not de-duplicated here;
            // InsertContractorParticipants filters them against stored contractors.
            var contractorParticipants = allParticipants
                .Where(p => string.IsNullOrWhiteSpace(p.EmployeeId))
                .ToList();
            if (registeredParticipants.Any())
            {
                var employeeIds = registeredParticipants.Select(p => p.EmployeeId).ToList();
                var users = await courseRepo
                    .GetUsersByEmployeeNumbersNotInBatchAsync(
                        batch.BatchId,
                        batch.OrganisationId,
                        employeeIds
                    ).ConfigureAwait(false);

                if (users != null && users.Any())
                {
                    courseRepo.BulkAddBatchParticipants(users);
                    // After the bulk insert, the batch's participant rows are read back. Every
                    // row's Id goes into the notification, not only the rows just added.
                    var participants = courseRepo.GetbatchParticipantsBybatchId(batch.BatchId);
                    var batchParticipantIds = participants.Select(p => p.Id.Value).ToList();
                    SendBatchNotificationToParticipants(batch.BatchId, batchParticipantIds);

                }  
            }

            if (contractorParticipants.Any())
            {
                InsertContractorParticipants(
                    batch.BatchId,
                    batch.CreatedBy,
                    contractorParticipants,
                    courseRepo
                );
            }
            // The summary event lists all extracted rows, including duplicates and contractors.
            // The job is marked processed only after the push, so an exception in either step
            // leaves the job pending for the next run.
            PushOcrNotification(batch.OrganisationId, batch.BatchId,batch.CourseId, batch.BatchName, allParticipants);
            courseRepo.UpdateDocumentExtractorJobAsProcessed(job.Id);
        }
        /// <summary>
        /// Does nothing for a null or empty id list. Otherwise it queues one event carrying the ids
        /// as a JSON array, plus the batch id, to the configured notifications topic.
        /// </summary>
        private static void SendBatchNotificationToParticipants(int batchId, List<int> batchParticipantIds)
        {
            if (batchParticipantIds != null && batchParticipantIds.Any())
            {
                IncidentReporter.DAL.Models.Event objEvent = new IncidentReporter.DAL.Models.Event(IncidentReporter.RenewalReminder.Models.Events.TRAINING_ATTENDANCE_SHEET_REGISTRATION.ToString());
                objEvent.Add("BatchParticipantIds", JsonConvert.SerializeObject(batchParticipantIds));
                objEvent.Add("BatchId", batchId);

                _logger.Info("Pushing Batch Participant Notification to NSQ ");
                _logger.Info("NotificationObject: {@Object}", objEvent);

                NsqHelper.AddToNSQ(objEvent, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"], true);
            }
        }
        /// <summary>
        /// Rows without a name are dropped. The company comes from CompanyContractor, then
        /// Department, then null. For example, a row with a blank contractor and department
        /// "Stores" gets company "Stores".
        /// </summary>
        private void InsertContractorParticipants(
    int batchId,
    int createdBy,
    List<BatchAttendanceParticipantEmailDto> contractorParticipants,
    CoursesRepo courseRepo)
        {
            var createdOn = DateTime.UtcNow;

            // Convert OCR participants → DB rows
            var participantDbos = contractorParticipants
                .Where(p => !string.IsNullOrWhiteSpace(p.EmployeeName))
                .Select(p => new BatchContractorParticipantsDBO
                {
                    BatchId = batchId,
                    WorkerName = p.EmployeeName.Trim(),
                    CompanyName = !string.IsNullOrWhiteSpace(p.CompanyContractor)
                        ? p.CompanyContractor.Trim()
                        : (!string.IsNullOrWhiteSpace(p.Department) ? p.Department.Trim() : null),
                    CreatedBy = createdBy,
                    CreatedOn = createdOn,
                    Status = RecordStatus.Active
                })
                .ToList();

            if (!participantDbos.Any())
                return;

            // Fetch existing
            var workerCompanyPairs = participantDbos
                .Where(x => !string.IsNullOrWhiteSpace(x.WorkerName)
                         && !string.IsNullOrWhiteSpace(x.CompanyName))
                .Select(x => new WorkerCompanyDTO
                {
                    WorkerName = x.WorkerName.Trim(),
                    CompanyName = x.CompanyName.Trim()
                })
                .Distinct()
                .ToList();

            // Only pairs where both the worker and company names are present are sent for the
            // lookup.
            var existingContractors = courseRepo.GetContractorParticipantsByWorkerAndCompanyNames(batchId, workerCompanyPairs, false);

            // Matching trims and ignores case, so "Worker One"/"ACME" matches a stored "worker one
            // "/"acme". A row whose company is null never matches and is always inserted.
            // Duplicate rows within one sheet are also not collapsed here.
            var newContractors = participantDbos
                 .Where(x => !existingContractors
                     .Any(ec =>
                         ec.WorkerName?.Trim().Equals(x.WorkerName?.Trim(), StringComparison.OrdinalIgnoreCase) == true
                      && ec.CompanyName?.Trim().Equals(x.CompanyName?.Trim(), StringComparison.OrdinalIgnoreCase) == true))
                 .ToList();

            if (newContractors.Any())
            {
                _logger.Info($"Inserting {newContractors.Count} contractor participant(s) " +
                             $"for BatchId={batchId}");

                courseRepo.AddBatchContractorParticipantsBulk(newContractors);
            }
            else
            {
                _logger.Info($"No new contractor participants to insert for BatchId={batchId} " +
                             "(all already exist)");
            }
        }

        // ---------------- HELPERS ----------------
        private async Task<DocumentExtractorBaseResponse<DocumentExtractorOcrResponseDTO>> ExecuteOcrAsync(
            string absolutePath,
            int orgId)
        {
            try
            {
                // A new extractor helper is created for each image, with no request parameters.
                var helper = new DocumentExtractorHelper(_conn, (RequestParams)null);
                var response = await helper
                    .ExtractFromFilePathAsync(absolutePath, orgId);

                return response;
            }
            catch (TaskCanceledException ex)
            {
                // Timeouts and other failures both return null. The caller counts null as a failed
                // call, which can keep the job pending.
                _logger.Error(ex, $"OCR request timed out | File={absolutePath}");
                return null;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"OCR request failed | File={absolutePath}");
                return null;
            }
        }

        /// <summary>
        /// URLs are assumed to exist and are not checked; only local paths are tested on disk.
        /// </summary>
        private static bool ValidateFileExists(string absolutePath)
        {
            if (absolutePath.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                absolutePath.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            var exists = File.Exists(absolutePath);
            if (!exists)
                _logger.Warn("Attendance file not found: " + absolutePath);

            return exists;
        }

        private static bool HandleEmptyParticipants(
            List<BatchAttendanceParticipantEmailDto> participants,
            int batchId,
            int jobId,
            CoursesRepo courseRepo)
        {
            // Returns true to let processing continue. On an empty list it marks the job processed
            // and returns false so the caller stops.
            if (participants.Count > 0)
                return true;

            _logger.Warn($"No participants extracted for BatchId={batchId}");

            courseRepo.UpdateDocumentExtractorJobAsProcessed(jobId);
            return false;
        }

        private static bool IsInvalidBatch(BatchAttendanceNotificationDto batch)
        {
            return batch == null || string.IsNullOrWhiteSpace(batch.AttendanceSheetPath);
        }

        private static bool IsValidOcrResponse(DocumentExtractorBaseResponse<DocumentExtractorOcrResponseDTO> response)
        {
            // Besides success, the page list must be present, because ExtractParticipants iterates
            // it without a null check.
            return response != null &&
                   response.Status == ResponseStatus.Success &&
                   response.Data?.structured_output_per_page != null;
        }

        private static string BuildAbsolutePath(string basePath, string relativePath)
        {
            if (basePath.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                basePath.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                var relativeUrlPart = relativePath
                    .Replace("\\", "/")
                    .TrimStart('/');

                return basePath.TrimEnd('/') + "/" + relativeUrlPart;
            }
            else
            {
                return Path.Combine(
                    basePath,
                    relativePath.Replace("/", "\\").TrimStart('\\'));
            }
        }

        private List<BatchAttendanceParticipantEmailDto> ExtractParticipants(
            DocumentExtractorBaseResponse<DocumentExtractorOcrResponseDTO> ocrResponse)
        {
            var participants = new List<BatchAttendanceParticipantEmailDto>();

            // Rows from all pages are appended to one list, in page order.
            foreach (var page in ocrResponse.Data.structured_output_per_page)
            {
                ExtractParticipantsFromPage(page, participants);
            }

            return participants;
        }

        private void ExtractParticipantsFromPage(
            DocumentExtractorPageDTO page,
            List<BatchAttendanceParticipantEmailDto> participants)
        {
            // A null page or a page without participant details is skipped. Rows with a blank name
            // are dropped, and the employee id is copied as-is, so a blank id later makes the row
            // a contractor.
            if (page?.structured_output?.participant_details == null)
                return;

            foreach (var row in page.structured_output.participant_details)
            {
                if (string.IsNullOrWhiteSpace(row.employee_name))
                    continue;

                participants.Add(new BatchAttendanceParticipantEmailDto
                {
                    EmployeeId = row.employee_id,
                    EmployeeName = row.employee_name,
                    Department = row.department,
                    CompanyContractor = row.company_contractor
                });
            }
        }

        // ---------------- NOTIFICATION ----------------
        private static void PushOcrNotification(
            int orgId,
            int batchId,
            int courseId,
            string batchName,
            List<BatchAttendanceParticipantEmailDto> participants)
        {
            // All values are added as strings. The participant list arrives as pre-built HTML
            // table rows rather than structured data.
            var objEvent = new IncidentReporter.DAL.Models.Event(
                Models.Events.TRAINING_ATTENDANCE_DOCUMENT_EXTRACTOR.ToString());

            var participantTableRows = BuildParticipantTableRows(participants);

            objEvent.Add("OrgId", orgId.ToString());
            objEvent.Add("BatchId", batchId.ToString());
            objEvent.Add("CourseId", courseId.ToString());
            objEvent.Add("BatchName", batchName);
            objEvent.Add("ParticipantTableRows", participantTableRows);

            NsqHelper.AddToNSQ(
                objEvent,
                ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"],
                true);

            _logger.Info($"OCR notification pushed | BatchId={batchId}");
        }

        /// <summary>
        /// Builds three cells per participant: id, name, and department, or "N/A" when the
        /// department is blank. Each value is HTML-encoded. An empty or null list yields a single
        /// placeholder row spanning three columns.
        /// </summary>
        private static string BuildParticipantTableRows(
            List<BatchAttendanceParticipantEmailDto> participants)
        {
            if (participants == null || participants.Count == 0)
            {
                return "<tr><td colspan='3'>No participants identified</td></tr>";
            }

            var sb = new StringBuilder();

            foreach (var p in participants)
            {
                sb.Append("<tr>");
                sb.AppendFormat("<td>{0}</td>", WebUtility.HtmlEncode(p.EmployeeId));
                sb.AppendFormat("<td>{0}</td>", WebUtility.HtmlEncode(p.EmployeeName));
                sb.AppendFormat("<td>{0}</td>",
                    WebUtility.HtmlEncode(string.IsNullOrWhiteSpace(p.Department) ? "N/A" : p.Department));
                sb.Append("</tr>");
            }

            return sb.ToString();
        }
    }
}

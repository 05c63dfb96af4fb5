/*
 * Releases a batch's pre-training or post-training quiz, and creates course batches with their
 * sites, participants, faculty and contractor workers. It also holds helpers for quiz import and
 * export: loading questions with their options, checking imported question IDs, counting import
 * changes, building download file names and deleting temp files. Releasing runs a chain of checks:
 * quiz type, then course within the organisation, then batch within the course, then batch start
 * time, then release flag. A conditional update catches concurrent releases. Batch creation
 * validates the request, writes all batch rows inside one MySQL transaction on the shared
 * connection, and pushes notification events only after the commit succeeds.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using OfficeOpenXml;

namespace IncidentReporter.API.BLL
{
    public partial class CoursesBLL : BaseBLL
    {
        /// <summary>
        /// Release the Pre-Training or Post-Training quiz for a batch. Once released the quiz
        /// questions become live for participants and cannot be released again.
        /// </summary>
        /// <param name="orgId"></param>
        /// <param name="courseId"></param>
        /// <param name="batchId"></param>
        /// <param name="quizType">PreTraining or PostTraining</param>
        /// <returns></returns>
        public BaseResponse ReleaseCourseQuiz(int orgId, int courseId, int batchId, CourseQuizType quizType)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // A quiz type cast from an out-of-range integer still reaches this method, so it
                // is rejected here before any lookup.
                if (!Enum.IsDefined(typeof(CourseQuizType), quizType))
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Specify quizType as either PreTraining or PostTraining.";
                    response.HttpStatusCode = 400;
                    return response;
                }

                // The course is looked up together with the organisation, so a course ID that
                // belongs to another organisation gives the same 404 as a missing course.
                var course = _repo.GetCourseByIdAndOrgId(orgId, courseId);
                if (course == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Course not found.";
                    response.HttpStatusCode = 404;
                    return response;
                }

                var batch = _repo.GetCourseBatchByIdAndCourseId(courseId, batchId);
                if (batch == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Batch not found.";
                    response.HttpStatusCode = 404;
                    return response;
                }

                // Batch start dates are stored in UTC - compare against "now" in UTC.
                var orgRepo = new OrganisationRepo(_conn);
                // The organisation's time zone is used only to show the start date in local time
                // in the messages and status data. The availability check itself stays in UTC.
                var orgTimeZone = orgRepo.GetTimeZoneByOrgId(orgId);
                var batchStartsOnLocal = TimeConverter.LocalTime(batch.StartDate, orgTimeZone);

                if (DateTime.UtcNow < batch.StartDate)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = $"These quiz questions become available once the batch starts on {Utils.FormatDateTime(batchStartsOnLocal, ConfigurationManager.AppSettings["DATE_FORMAT"])}.";
                    response.HttpStatusCode = 400;
                    response.Data = BuildQuizReleaseStatus(batch, batchStartsOnLocal);
                    return response;
                }

                // Each quiz type has its own release flag on the batch, so releasing the
                // pre-training quiz leaves the post-training quiz releasable.
                var alreadyReleased = quizType == CourseQuizType.PreTraining ? batch.IsPreTrainingQuizReleased : batch.IsPostTrainingQuizReleased;
                if (alreadyReleased)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "These quiz questions have already been released for this batch.";
                    response.HttpStatusCode = 400;
                    response.Data = BuildQuizReleaseStatus(batch, batchStartsOnLocal);
                    return response;
                }

                // The update reports how many rows it changed. A count of zero is treated as a
                // lost race with another release, not as a missing batch, because the batch was
                // loaded just above.
                var affected = _repo.MarkCourseBatchQuizReleased(batchId, quizType, _currentUserDetails.CurentUserId);
                if (affected == 0)
                {
                    // Another request marked it released between the check above and the update.
                    response.Status = ResponseStatus.Error;
                    response.Message = "These quiz questions have already been released for this batch.";
                    response.HttpStatusCode = 400;
                    // The batch object was read before the update, so its flag still shows
                    // unreleased. Passing quizType makes the status show the quiz as released,
                    // which matches the stored state.
                    response.Data = BuildQuizReleaseStatus(batch, batchStartsOnLocal, quizType);
                    return response;
                }

                response.Status = ResponseStatus.Success;
                response.Message = "Quiz questions released successfully.";
                // As above, justReleased overrides the stale flag. Without it the client would be
                // told it can still release the quiz it just released.
                response.Data = BuildQuizReleaseStatus(batch, batchStartsOnLocal, quizType);
            }
            catch (Exception e)
            {
                // Any repository or formatting failure is logged and turned into a generic error.
                // No exception reaches the caller.
                LogError(e, null, "ReleaseCourseQuiz");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            return response;
        }

        /// <summary>
        /// Builds the release status for the client. A quiz can be released only once the batch has
        /// started and that quiz is not yet released. For example, with a started batch, the
        /// pre-training flag already set and justReleased = PostTraining, both quizzes report
        /// released and neither can be released.
        /// </summary>
        private static CourseQuizReleaseStatusDTO BuildQuizReleaseStatus(CourseBatchesDBO batch, DateTime batchStartsOnLocal, CourseQuizType? justReleased = null)
        {
            // The start check is worked out again here, so the status reflects the time of the
            // response, not the time of the earlier check.
            var hasBatchStarted = DateTime.UtcNow >= batch.StartDate;
            var preReleased = batch.IsPreTrainingQuizReleased || justReleased == CourseQuizType.PreTraining;
            var postReleased = batch.IsPostTrainingQuizReleased || justReleased == CourseQuizType.PostTraining;
            return new CourseQuizReleaseStatusDTO
            {
                CourseId = batch.CourseId,
                BatchId = batch.Id ?? 0,
                BatchName = batch.BatchName,
                BatchStartsOn = batchStartsOnLocal,
                HasBatchStarted = hasBatchStarted,
                IsPreTrainingQuizReleased = preReleased,
                IsPostTrainingQuizReleased = postReleased,
                CanReleasePreTrainingQuiz = hasBatchStarted && !preReleased,
                CanReleasePostTrainingQuiz = hasBatchStarted && !postReleased
            };
        }

        /// <summary>
        /// Load the quiz questions of the given type for a course, each with its child options in display order.
        /// </summary>
        private List<CourseQuizQuestionDBO> GetQuizQuestionsWithOptions(int courseId, CourseQuizType quizType)
        {
            // Two queries load everything: one for the questions and one for all their options.
            // The options are then matched to their questions in memory, which avoids a query per
            // question.
            var questions = _repo.GetCourseQuizQuestionsByCourseId(courseId, quizType);
            var questionIds = questions.Where(q => q.Id.HasValue).Select(q => q.Id.Value).ToList();
            var options = _repo.GetCourseQuizOptionsByQuestionIds(questionIds);
            foreach (var question in questions)
            {
                // Options with the same DisplayOrder are ordered by ID, and a null ID counts as 0,
                // so the order stays stable between loads.
                question.QuestionOptions = options
                    .Where(o => o.QuestionId == question.Id)
                    .OrderBy(o => o.DisplayOrder)
                    .ThenBy(o => o.Id ?? 0)
                    .ToList();
            }
            return questions;
        }

        /// <summary>
        /// Verify the Question IDs found in an import file belong to this course and sit on the quiz they are filed
        /// under. Anything else is rejected, so nothing of this course can be rewritten through the import.
        /// </summary>
        private void ValidateImportedQuestionIds(CourseQuizImportResult parsed, List<CourseQuizQuestionDBO> existingPre, List<CourseQuizQuestionDBO> existingPost)
        {
            // Maps each stored question ID to the quiz it sits on. Post-training entries are
            // written second, so an ID found in both lists ends up mapped to post-training.
            var existingTypeById = new Dictionary<int, CourseQuizType>();
            foreach (var question in existingPre.Where(q => q.Id.HasValue))
            {
                existingTypeById[question.Id.Value] = CourseQuizType.PreTraining;
            }
            foreach (var question in existingPost.Where(q => q.Id.HasValue))
            {
                existingTypeById[question.Id.Value] = CourseQuizType.PostTraining;
            }

            // Problems are recorded on the parse result per sheet, row and column rather than
            // thrown. This lets one import report every bad row at once.
            foreach (var row in parsed.AllRows)
            {
                // A row with no Question ID is a new question, so there is nothing existing to
                // check it against.
                if (!row.Question.Id.HasValue)
                {
                    continue;
                }
                var questionId = row.Question.Id.Value;
                // For example, Question ID 57 on a row when this course only has questions 10 to
                // 20 gives the "not a question on this course" error.
                if (!existingTypeById.TryGetValue(questionId, out var existingType))
                {
                    parsed.AddError(row.SheetName, row.RowNumber, "Question ID", $"Question ID {questionId} is not a question on this course. Clear the cell to add this as a new question.");
                    continue;
                }
                // The row's quiz type comes from the sheet it was read from. A pre-training
                // question pasted onto the post-training sheet is therefore caught here.
                if (existingType != row.Question.QuizType)
                {
                    parsed.AddError(row.SheetName, row.RowNumber, "Question ID", $"Question ID {questionId} belongs to the {(existingType == CourseQuizType.PreTraining ? "pre-training" : "post-training")} quiz. Move the row back to that sheet, or clear the Question ID to add it here as a new question.");
                }
            }
        }

        /// <summary>
        /// Counts what an import will change. For example, with 5 pre and 3 post questions stored,
        /// and an import of 6 rows with distinct existing IDs plus 2 rows without IDs, the result
        /// is 2 added, 6 updated and 8 − 6 = 2 removed.
        /// </summary>
        private static CourseQuizImportSummary BuildImportSummary(List<CourseQuizQuestionDBO> preQuestions, List<CourseQuizQuestionDBO> postQuestions, List<CourseQuizQuestionDBO> existingPre, List<CourseQuizQuestionDBO> existingPost)
        {
            var importedQuestions = preQuestions.Concat(postQuestions).ToList();
            // A HashSet is used so that the same ID on two rows counts as one update. The removed
            // count assumes every kept ID is a stored question, which ValidateImportedQuestionIds
            // checks.
            var keptIds = new HashSet<int>(importedQuestions.Where(q => q.Id.HasValue).Select(q => q.Id.Value));
            var existingCount = existingPre.Count(q => q.Id.HasValue) + existingPost.Count(q => q.Id.HasValue);

            return new CourseQuizImportSummary
            {
                QuestionsAdded = importedQuestions.Count(q => !q.Id.HasValue),
                QuestionsUpdated = keptIds.Count,
                QuestionsRemoved = existingCount - keptIds.Count,
                PreTrainingQuestions = preQuestions.Count,
                PostTrainingQuestions = postQuestions.Count
            };
        }

        /// <summary>
        /// Reduce a course title to a safe fragment for a download file name. Any character outside
        /// letters and digits becomes an underscore, so the result is always a valid, un-traversable stem.
        /// </summary>
        private static string SanitiseForFileName(string value)
        {
            // Null, empty or whitespace titles fall back to "Course", so a file name always has a
            // stem.
            if (string.IsNullOrWhiteSpace(value))
            {
                return "Course";
            }
            var sb = new StringBuilder();
            var trimmedInput = value.Trim();
            foreach (var ch in trimmedInput)
            {
                // char.IsLetterOrDigit also accepts non-Latin letters and digits, so those are
                // kept. For example, "Fire Safety: Level 2" becomes "Fire_Safety__Level_2".
                sb.Append(char.IsLetterOrDigit(ch) ? ch : '_');
            }
            // Leading and trailing underscores are removed. A title made only of punctuation, such
            // as "!!!", reduces to an empty string and takes the fallback below.
            var sanitised = sb.ToString().Trim('_');
            // The stem is cut to at most 40 characters after sanitising, so very long titles still
            // give a short file name.
            return string.IsNullOrWhiteSpace(sanitised) ? "Course" : sanitised.Substring(0, Math.Min(sanitised.Length, 40));
        }

        /// <summary>
        /// Cleanup is best effort. A delete that fails is logged and swallowed, so it never changes
        /// the outcome of the request that made the file.
        /// </summary>
        private void DeleteTempFile(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                return;
            }
            try
            {
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
            }
            catch (Exception e)
            {
                LogError(e, null, "DeleteTempFile");
            }
        }

        public BaseResponse CreateBatch(CourseBatchesDBO batch, int orgId, int courseId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction transaction = null;
            try
            {
                // The course is checked against the organisation before the request is validated,
                // so a batch cannot be attached to another organisation's course.
                if (_repo.GetCourseByIdAndOrgId(orgId, courseId) == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Course not found.";
                    response.HttpStatusCode = 404;
                    return response;
                }

                // ValidateBatchRequest returns null when the request is valid. Otherwise its own
                // Fail response, with its message, is returned to the caller.
                var validationResponse = ValidateBatchRequest(batch);
                if (validationResponse != null)
                {
                    response.HttpStatusCode = 400;
                    return validationResponse;
                }

                // The batch row, its QR file name, sites, participants, faculty and contractors
                // are all written between BeginTransaction and Commit. A failure at any step rolls
                // back the whole batch.
                _conn.Open();
                transaction = _conn.BeginTransaction();

                var batchParticipantIds = ProcessBatchCreation(batch, courseId, orgId);
                ProcessBatchCompanies(batch);

                transaction.Commit();
                // Clearing the reference after the commit keeps the catch block from calling
                // Rollback on a committed transaction if sending notifications throws.
                transaction = null;

                // Notifications are queued only after the commit, so no event refers to a batch
                // that was rolled back.
                SendBatchNotifications(batch, batchParticipantIds);

                response.Status = ResponseStatus.Success;
                response.Data = new { batch };
            }
            catch (Exception ex)
            {
                // The reference is null when the failure happened before BeginTransaction or after
                // Commit. In those cases there is nothing to roll back.
                if (transaction != null)
                {
                    transaction.Rollback();
                }
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "CreateBatch");
            }
            return response;
        }

        private BaseResponse ValidateBatchRequest(CourseBatchesDBO batch)
        {
            if (string.IsNullOrWhiteSpace(batch.BatchName))
            {
                return new BaseResponse(ResponseStatus.Fail) { Message = "Batch name is required" };
            }

            // A batch needs at least one site. Null and empty lists are both rejected.
            if (batch.SiteIds == null || !batch.SiteIds.Any())
            {
                return new BaseResponse(ResponseStatus.Fail) { Message = "SiteIds is required" };
            }

            return null;
        }

        private List<int> ProcessBatchCreation(CourseBatchesDBO batch, int courseId, int orgId)
        {
            var orgRepo = new OrganisationRepo(_conn);
            // The organisation's page flags are stored as a JSON array of objects. The entry for
            // the training register module says whether the employee code and role columns are
            // turned on.
            var prefs = orgRepo.GetOrganisationPreferences(orgId).GetAwaiter().GetResult();
            var pageFlags = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(prefs.PageFlags);
            // Get the mimetoModuleId of the "Training register" module, to find its page flags below
            var taltetorRepo = new TaltetorRepo(_connectionString);
            var trainingModuleId = taltetorRepo.GetMimetoModuleIdByModuleName("Training register");
            // The module ID in the JSON may be a number or a string, so it is converted before
            // comparing. If no entry matches, both columns stay off.
            var audienceFlags = pageFlags.FirstOrDefault(p => p.ContainsKey("mimetoModuleId") && Convert.ToInt32(p["mimetoModuleId"]) == trainingModuleId);
            bool enableEmployeeCodeColumn = false;
            if (audienceFlags != null && audienceFlags.ContainsKey("EnableEmployeeCodeColumn"))
            {
                // A missing flag, a null flag or one that is not "true" or "false" leaves the
                // column off.
                bool.TryParse(audienceFlags["EnableEmployeeCodeColumn"]?.ToString(), out enableEmployeeCodeColumn);
            }
            bool enableRoleColumn = false;
            if (audienceFlags != null && audienceFlags.ContainsKey("EnableRoleColumn"))
            {
                bool.TryParse(audienceFlags["EnableRoleColumn"]?.ToString(), out enableRoleColumn);
            }

            batch.CourseId = courseId;
            batch.CreatedBy = _currentUserDetails.CurentUserId;
            // The new batch ID returned here is needed by every later step: the QR image, sites,
            // participants, faculty and contractors.
            batch.Id = _repo.AddCourseBatch(batch, null);

            // Generate the batch QR PNG and store its file name on the batch.
            var batchQrPngFileName = GenerateBatchQrPng(batch.Id.Value, orgId, courseId);
            _repo.UpdateBatchForQrCode(batch.Id.Value, batchQrPngFileName, _currentUserDetails.CurentUserId);
            batch.QrCodeImage = batchQrPngFileName;

            _repo.InsertBatchSites(batch.Id.Value, batch.SiteIds, orgId, _currentUserDetails.CurentUserId, null);

            var batchParticipantIds = new List<int>();

            if (batch.BatchParticipants != null && batch.BatchParticipants.Any())
            {
                var now = DateTime.UtcNow;

                foreach (var participant in batch.BatchParticipants)
                {
                    participant.CreatedOn = now;
                    participant.CreatedBy = _currentUserDetails.CurentUserId;
                    participant.BatchId = batch.Id.Value;

                    // Participants are matched by user ID when there is one, otherwise by trimmed
                    // name. A repeated user or name later in the same request finds the row
                    // inserted earlier in this loop and is skipped.
                    var existing = participant.UserId.HasValue
                        ? _repo.GetBatchParticipantByUserIdAndBatchId(batch.Id.Value, participant.UserId.Value)
                        : _repo.GetBatchParticipantByPaticipantNameAndBatchId(batch.Id.Value, participant.ParticipantName?.Trim());

                    if (existing == null)
                    {
                        // A batch created as Completed gives its participants Completed status at
                        // once. Any other status starts them as Planned.
                        participant.ParticipantCourseStatus = batch.BatchStatus == CourseBatchStatus.COMPLETED
                            ? ParticipantCourseStatus.Completed.ToString()
                            : ParticipantCourseStatus.Planned.ToString();
                        participant.Id = _repo.AddBatchParticipant(participant);
                        // Only newly inserted participants are collected. These IDs decide whether
                        // the participant message is sent.
                        batchParticipantIds.Add(participant.Id.Value);
                    }
                }
            }

            if (batch.NewBatchFacultyIds != null && batch.NewBatchFacultyIds.Any())
            {
                foreach (var id in batch.NewBatchFacultyIds)
                {
                    // Faculty are matched by user ID, so a user listed twice is added only once.
                    var existing = _repo.GetBatchFacultyByUserIdAndBatchId(batch.Id.Value, id.Id);
                    if (existing == null)
                    {
                        var faculty = new BatchFacultiesDBO
                        {
                            BatchId = batch.Id.Value,
                            CreatedBy = _currentUserDetails.CurentUserId,
                            UserId = id.Id
                        };
                        faculty.Id = _repo.AddBatchFaculty(faculty);
                    }
                }
            }

            if (batch.ContractorParticipants != null && batch.ContractorParticipants.Any())
            {
                var now = DateTime.UtcNow;

                foreach (var x in batch.ContractorParticipants)
                {
                    // When a column is turned off, its value is cleared rather than stored, even
                    // if the client sent one.
                    x.EmpCode = enableEmployeeCodeColumn ? x.EmpCode?.Trim() : null;
                    x.Role = enableRoleColumn ? x.Role?.Trim() : null;

                    x.BatchId = batch.Id.Value;
                    x.CreatedBy = _currentUserDetails.CurentUserId;
                    x.CreatedOn = now;
                    x.Status = RecordStatus.Active;
                }

                // Builds the distinct worker and company pairs to look up. Names are compared
                // trimmed and lower-cased, together with the employee code. Rows missing a worker
                // or company name are left out of the lookup, and each group keeps its first row's
                // spelling.
                var distinctWorkerCompanies = batch.ContractorParticipants
                    .Where(x => !string.IsNullOrWhiteSpace(x.WorkerName) && !string.IsNullOrWhiteSpace(x.CompanyName))
                    .GroupBy(x => new
                    {
                        Worker = x.WorkerName.Trim().ToLower(),
                        Company = x.CompanyName.Trim().ToLower(),
                        EmpCode = x.EmpCode?.ToLower()
                    })
                    .Select(g => new WorkerCompanyDTO
                    {
                        WorkerName = g.First().WorkerName.Trim(),
                        CompanyName = g.First().CompanyName.Trim(),
                        EmpCode = g.First().EmpCode
                    })
                    .ToList();

                var existingContractors = _repo.GetContractorParticipantsByWorkerAndCompanyNames(
                    batch.Id.Value,
                    distinctWorkerCompanies,
                    enableEmployeeCodeColumn);

                // A row is dropped when a stored contractor has the same worker and company name,
                // compared case-insensitively after trimming. The employee code is not part of
                // this match.
                var newContractors = batch.ContractorParticipants
                    .Where(x => !existingContractors.Any(ec =>
                        ec.WorkerName?.Trim().Equals(x.WorkerName?.Trim(), StringComparison.OrdinalIgnoreCase) == true &&
                        ec.CompanyName?.Trim().Equals(x.CompanyName?.Trim(), StringComparison.OrdinalIgnoreCase) == true))
                    .ToList();

                if (newContractors.Any())
                {
                    // All remaining contractor rows are inserted in one bulk call.
                    _repo.AddBatchContractorParticipantsBulk(newContractors);
                }
            }

            return batchParticipantIds;
        }

        private void SendBatchNotifications(CourseBatchesDBO batch, List<int> batchParticipantIds)
        {
            // The participant message goes out only for a Planned batch that has new
            // participants. Completed and Stopped batches each raise their own event instead.
            if (batchParticipantIds.Any() && batch.BatchStatus == CourseBatchStatus.PLANNED)
            {
                var eventObj = new Event(Events.WHATSAPP_TO_BATCH_PARTICIPANTS.ToString());
                eventObj.Add("BatchParticipantIds", JsonConvert.SerializeObject(batchParticipantIds));
                eventObj.Add("BatchId", batch.Id);

                LogInfo("Pushing Batch Participant Notification to NSQ ");
                LogInfo("NotificationObject: {@Object}", eventObj);
                // All three events go to the same topic, read from the NOTIFICATIONS_TOPIC_NAME
                // app setting, and the event type tells them apart.
                NsqHelper.AddToNSQ(eventObj, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"]);
            }

            // The status checks are independent, and a batch has one status, so at most one status
            // event is sent. The Planned participant message can only come together with none of
            // them.
            if (batch.BatchStatus == CourseBatchStatus.COMPLETED)
            {
                var batchCompletionEventObj = new Event(Events.COMPLETED_BATCH.ToString());
                batchCompletionEventObj.Add("BatchId", batch.Id);
                LogInfo("Pushing Batch Completion Notification to NSQ ");
                NsqHelper.AddToNSQ(batchCompletionEventObj, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"]);
            }

            if (batch.BatchStatus == CourseBatchStatus.STOPPED)
            {
                var batchStoppedEventObj = new Event(Events.STOPPED_BATCH.ToString());
                batchStoppedEventObj.Add("BatchId", batch.Id);
                LogInfo("Pushing Batch Stopped Notification to NSQ ");
                NsqHelper.AddToNSQ(batchStoppedEventObj, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"]);
            }
        }
    }
}

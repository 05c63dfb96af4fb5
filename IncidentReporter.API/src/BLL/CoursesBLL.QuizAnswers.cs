/*
 * Scores a participant's quiz submission for a course batch, stores it in one database
 * transaction, then applies training-completion rules. The method opens the shared connection,
 * checks the course, batch and answer list, then inserts a quiz row, one response row per question
 * and one answer row per chosen option. Expected answers and multi-select flags are fetched in
 * bulk, each question is worth one mark, and 80 percent or more passes. An organisation page flag
 * decides whether pre/post marks and attendance are written or the course status is set directly.
 * A post-training pass in a default visitor-management batch also builds a gate pass attachment
 * and queues a completion notification, and all writes commit together or roll back on any
 * exception.
 */
using IncidentReporter.API.BLL;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.API.Services;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.VisitorManagement;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace IncidentReporter.API.BLL
{
    public partial class CoursesBLL : BaseBLL
    {
        /// <summary>
        /// Returns a BaseResponse whose Data is a QuizSubmissionResultDTO on success. Validation
        /// failures return early with a 404 or 400 code, and unexpected exceptions give an Error
        /// status with a generic message.
        /// </summary>
        public async Task<BaseResponse> AddQuizAnswersAsync(int participantId, QuizAnswersRequest request, int orgId, int courseId, int batchId)
        {
            // Starts as Fail, so each early validation return below carries a Fail status without
            // setting it again.
            var response = new BaseResponse(ResponseStatus.Fail);
            // UTC time for DB operations
            var nowUtc = DateTime.UtcNow;

            List<QuizAnswersDTO> quizAnswers = request.QuizAnswers;

            try
            {
                // The connection is opened here and closed in the finally block, which runs on
                // every path, including the early returns.
                _conn.Open();
                var transaction = _conn.BeginTransaction();

                // Validate course + batch
                var course = _repo.GetCourseByIdAndOrgId(orgId, courseId);
                if (course==null)
                {
                    response.Message = "Course not found.";
                    response.HttpStatusCode = 404;
                    return response;

                }

                var batch = _repo.GetBatchByIdAndOrgId(batchId, orgId);
                if (batch==null)
                {
                    response.Message = "Batch not found.";
                    response.HttpStatusCode = 404;
                    return response;

                }
                // An empty answer list is answered with 404 rather than 400.
                if (quizAnswers.Count == 0)
                {
                    response.Message = $"No answers provided.";
                    response.HttpStatusCode = 404;
                    return response;
                }
                // Rejects a repeated question id, or a repeated option id within one question.
                // Because of this check, the multi-select comparison below can treat each answer's
                // options as a set.
                if (quizAnswers.Select(q => q.QuestionId).Distinct().Count() != quizAnswers.Count
                    || quizAnswers.Any(q => q.OptionIds != null && q.OptionIds.Distinct().Count() != q.OptionIds.Count))
                {
                    response.Message = "Each question and option may only be answered once.";
                    response.HttpStatusCode = 400;
                    return response;
                }

                try
                {

                    var org_repo = new OrganisationRepo(_conn);
                    var flags = await org_repo.GetOrganisationPreferences(orgId);
                    // PageFlags holds a JSON array of objects, which is read as a list of
                    // string-keyed dictionaries.
                    var pageFlags = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(flags.PageFlags);

                    var alratec_repo = new TaltetorRepo(_conn);
                    var trainingModuleId = alratec_repo.GetMimetoModuleIdByModuleName("Training register");
                    // Picks the flag entry whose mimetoModuleId equals the id returned for the
                    // "Training register" module name. If no entry matches, or it has no
                    // ShowPrePostColumn key, auto-completion stays false.
                    var pageFlag = pageFlags.FirstOrDefault(d => d.ContainsKey("mimetoModuleId") && Convert.ToInt32(d["mimetoModuleId"]) == trainingModuleId);
                    var isAutoCompletionEnabled = false;
                    if (pageFlag != null && pageFlag.ContainsKey("ShowPrePostColumn"))
                    {
                        isAutoCompletionEnabled = Convert.ToBoolean(pageFlag["ShowPrePostColumn"]);
                    }

                    // ---------------------------------------------
                    // 1) Calculate score
                    // ---------------------------------------------
                    int totalMarks = 0;
                    // Each submitted question is worth one mark, so the maximum equals the number
                    // of answers. Questions without an expected answer still count toward this
                    // maximum.
                    int maxMarks = quizAnswers.Count;

                    // Insert user quiz entry
                    string uniqueIdentifier = Guid.NewGuid().ToString();
                    var currentUserId = _currentUserDetails.CurentUserId;

                    // Timezone used for display/frontend; organisation-specific TimeZone string
                    string tzInfo = org_repo.GetTimeZoneByOrgId(orgId);

                    int quizId;
                    // Creates the quiz row inside the transaction. The returned id links the
                    // response rows and the score update made later.
                    quizId = await _repo.InsertParticipantUserQuizAsync(courseId, batchId, participantId, request.QuizType, nowUtc, currentUserId, uniqueIdentifier, transaction);

                    // ---------------------------------------------
                    // 2) Prepare DTO list for bulk response insert
                    // ---------------------------------------------
                    var responsesDTO = quizAnswers.Select(q => new UserQuestionResponseDTO
                    {
                        ParticipantQuizId = quizId,
                        QuestionId = q.QuestionId
                    }).ToList();
                    // Each answer is paired below with the id at the same index, so the ids are
                    // taken to come back in the same order as responsesDTO.
                    List<int> responseIds = await _repo.InsertUserQuestionResponsesBulkAsync(responsesDTO, transaction);

                    List<UserQuestionResponseAnswerDTO> answersDTO = new List<UserQuestionResponseAnswerDTO>();
                    // Step 2: Loop through questions and insert answers
                    for (int i = 0; i < quizAnswers.Count; i++)
                    {
                        int responseId = responseIds[i];

                        // Adds one answer row per selected option, all sharing the response id of
                        // their question.
                        foreach (int optionId in quizAnswers[i].OptionIds)
                        {
                            answersDTO.Add(new UserQuestionResponseAnswerDTO()
                            {
                                ResponseId = responseId,
                                OptionId = optionId,
                                CreatedOn = nowUtc,
                                CreatedBy = _currentUserDetails.CurentUserId
                            });
                        }
                    }
                    await _repo.InsertUserQuestionResponseAnswersBulkAsync(answersDTO, transaction);
                    // The duplicate check above already makes the ids unique. Distinct keeps the
                    // list safe for the lookup queries.
                    var distinctQuestionIds = quizAnswers.Select(q => q.QuestionId).Distinct().ToList();

                    // Fetch expected answers in batch
                    var expectedAnswersDict = await _repo.GetExpectedAnswersForQuestionsAsync(distinctQuestionIds, transaction);
                    // Fetch multi-select flags for all questions in one query
                    var multiSelectMap = await _repo.GetQuestionMultiSelectMapAsync(distinctQuestionIds, transaction);

                    // ---------------------------------------------
                    // 3) Calculate score using expected answers
                    // ---------------------------------------------
                    for (int i = 0; i < quizAnswers.Count; i++)
                    {
                        var q = quizAnswers[i];

                        // A question with no expected answer earns no mark, but it still counts in
                        // maxMarks.
                        if (!expectedAnswersDict.TryGetValue(q.QuestionId, out var correctOptions))
                            continue; // question has no expected answer defined

                        bool isCorrect = false;

                        // A question missing from the multi-select map is scored as single select.
                        // For multi-select, equal counts plus no missing expected option means the
                        // two sets are equal: expected {3,5} against chosen {5,3} is correct,
                        // while chosen {3,5,7} fails on count.
                        if (multiSelectMap.TryGetValue(q.QuestionId, out var isMultiSelect) && isMultiSelect)
                        {
                            // For multi-select: all expected options must match exactly
                            isCorrect =
                                correctOptions.Count == q.OptionIds.Count &&
                                !correctOptions.Except(q.OptionIds).Any();
                        }
                        else
                        {
                            // For single select
                            isCorrect =
                                correctOptions.Count == 1 &&
                                q.OptionIds.Count == 1 &&
                                correctOptions[0] == q.OptionIds[0];
                        }

                        // An answer only scores when it is fully right; partly correct
                        // multi-select answers score zero.
                        if (isCorrect)
                            totalMarks++;
                    }
                    // 4) Calculate percentage
                    decimal percentage = (decimal)totalMarks / maxMarks * 100;
                    // Pass threshold: 4 of 5 gives 80 and passes, while 3 of 4 gives 75 and fails.
                    var result = percentage >= 80 ? "Pass" : "Fail";

                    // Update quiz result with percentage
                    await _repo.UpdateParticipantUserQuizAsync(quizId, totalMarks, percentage, nowUtc, _currentUserDetails.CurentUserId, transaction);

                    // When the organisation shows the pre/post column, marks are written to the
                    // participant record. A post-training quiz also marks attendance as Present,
                    // and the direct status updates below are skipped.
                    if (isAutoCompletionEnabled)
                    {
                        _repo.UpdateParticipantPrePostMarks(participantId, batchId, totalMarks, request.QuizType, nowUtc, currentUserId, transaction);
                        if (request.QuizType == CourseQuizType.PostTraining)
                            _repo.UpdateParticipantAttendance(participantId, batchId, AttendanceEnum.Present.ToString(), nowUtc, currentUserId, transaction);
                    }
                    // ---------------------------------------------
                    // 5) Business Rules: Training Completion logic
                    // ---------------------------------------------
                    if (request.QuizType == CourseQuizType.PostTraining)
                    {
                        // Only post-training passes go through completion. Pre-training quizzes
                        // only store their score.
                        if (result == "Pass")
                        {
                            //  Pass Logic
                            //  Mark course completed
                            if (!isAutoCompletionEnabled)
                                _repo.UpdateParticipantCourseStatus(participantId, batchId, ParticipantCourseStatus.Completed, nowUtc, currentUserId, transaction);

                            // Kiosk / visitor-management defaults
                            if (_repo.IsVisitorDefaultPwaBatch(batchId) && !isAutoCompletionEnabled)
                            {

                                // Records a successful result with the marks, only for visitor
                                // default PWA batches without auto-completion.
                                _repo.UpdateParticipantResult(participantId, batchId, true, totalMarks, nowUtc, currentUserId, transaction);
                            }

                            if (!isAutoCompletionEnabled)
                                _repo.UpdateCurrentBatchParticipantStatusByBatchId(batch, participantId, transaction);

                            // Check batch completion
                            var participants = _repo.GetbatchParticipantsBybatchId(batchId);
                            // Default PWA batches get a gate pass and a notification here, and
                            // their batch status is never set to completed below.
                            bool isVisitorManagementDefaultBatch = _repo.IsDefaultPwaBatch(batchId);
                            if (isVisitorManagementDefaultBatch)
                            {
                                // The notification carries the time in the organisation's time
                                // zone, taken from the UTC submission time.
                                var localTime = TimeConverter.LocalTime(nowUtc, tzInfo);
                                string completionAttachmentPath = null;
                                // Create gate pass so the export is available with the completion notification.
                                var dummyParticipant = participants.FirstOrDefault(p => p.ParticipantId == participantId && p.UserId.HasValue && p.UserId.Value > 0);
                                if (dummyParticipant != null && dummyParticipant.UserId.HasValue && dummyParticipant.UserId.Value > 0)
                                {
                                    var integrationRepo = new VisitorManagementRepo(_conn);
                                    // These repository calls are async and are waited on
                                    // synchronously at this point.
                                    var vmId = integrationRepo.GetVisitorManagementIdByUserIdAsync(orgId, dummyParticipant.UserId.Value).GetAwaiter().GetResult();
                                    if (vmId.HasValue)
                                    {
                                        var vm = integrationRepo.GetByIdAsync(orgId, vmId.Value).GetAwaiter().GetResult();
                                        // The visitor Uid, with '/' replaced by '_', is the QR
                                        // content; no pass is made when it is blank.
                                        var qr = vm?.Uid?.Replace('/', '_');
                                        if (!string.IsNullOrWhiteSpace(qr))
                                        {
                                            // When the VM_PASS_USE_HARDCODED_OTP setting is "true"
                                            // in any letter case, the OTP comes from the
                                            // VM_PASS_OTP setting or a fixed fallback. Otherwise
                                            // it is a random six-digit string.
                                            var random = string.Equals(ConfigurationManager.AppSettings["VM_PASS_USE_HARDCODED_OTP"], "true", StringComparison.OrdinalIgnoreCase)
                                                ? (ConfigurationManager.AppSettings["VM_PASS_OTP"] ?? "999999")
                                                : RandomGenerationHelper.GenerateRandomString(6, "0123456789");
                                            integrationRepo.SetPassOtpAsync(vmId.Value, random, null).GetAwaiter().GetResult();
                                            var user = new UsersRepo(_conn).GetUserById(dummyParticipant.UserId.Value);
                                            // The gate pass image is tried first. If it returns
                                            // null, a check-in QR PNG is made and wrapped in a PDF
                                            // with the visitor and user details.
                                            completionAttachmentPath = TryGenerateVisitorGatePassImage(vmId.Value, orgId, vm, random);
                                            if (completionAttachmentPath == null)
                                            {
                                                var checkInQrPng = GenerateVisitorGateCheckInQrPng(vmId.Value, orgId, qr, random);
                                                completionAttachmentPath = GenerateVisitorGateCheckInQrPdf(vmId.Value, orgId, vm, user, checkInQrPng, random);
                                            }
                                        }
                                    }
                                }

                                // The notification is queued even when no attachment was produced,
                                // in which case the path is null.
                                AddCompletionNotificationEventToQueue(participantId, batchId, localTime, completionAttachmentPath);
                            }
                            // The batch is marked completed only once every participant in it has
                            // a completed batch status.
                            if (participants.All(p => p.BatchStatus == (int)BatchStatus.Completed))
                            {
                                if (!isVisitorManagementDefaultBatch)
                                {
                                    // Mark batch completed
                                    batch.BatchStatus = CourseBatchStatus.COMPLETED;
                                    _repo.UpdateBatch(batch, 0);
                                }
                            }
                        }
                        else if (request.QuizType == CourseQuizType.PostTraining && result == "Fail" && _repo.IsVisitorDefaultPwaBatch(batchId) && _repo.IsParticipantPwaSystemUser(participantId))
                        {
                            //  Fail Logic - only for visitor-management (PWA), IsSuccess = false, CompletionStatus = Incomplete
                            if (!isAutoCompletionEnabled)
                            {
                                _repo.UpdateParticipantResult(participantId, batchId, false, totalMarks, nowUtc, currentUserId, transaction);
                                _repo.UpdateParticipantCourseStatus(participantId, batchId, ParticipantCourseStatus.Incomplete, nowUtc, currentUserId, transaction);
                            }
                        }

                    }

                    // ---------------------------------------------
                    // 6) Final response
                    // ---------------------------------------------
                    response.Data = new QuizSubmissionResultDTO
                    {
                        QuizId = quizId,
                        ParticipantId = participantId,
                        TotalMarks = totalMarks,
                        MaxMarks = maxMarks,
                        Percentage = Math.Round(percentage, 2),
                        Result = result
                    };

                    // The commit sits inside the inner try, so a failing commit is also handled by
                    // the rollback below.
                    transaction.Commit();

                    response.Status = ResponseStatus.Success;
                    response.Message = "Quiz submitted successfully";
                }
                catch (Exception ex)
                {
                    // Undoes the quiz, response and answer rows, and any status updates that were
                    // sent with this transaction.
                    transaction.Rollback();
                    LogError(ex, null, "AddQuizAnswersAsync");

                    response.Status = ResponseStatus.Error;
                    response.Message = "An unexpected error occurred.";
                }
            }
            finally
            {
                _conn.Close();
            }

            return response;
        }

    }
}

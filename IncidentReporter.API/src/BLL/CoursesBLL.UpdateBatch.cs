/*
 * Updates a course batch and all of its linked rows inside one database transaction, then queues
 * follow-up events to NSQ topics named in app settings. UpdateBatch checks that the course and
 * batch exist in the organisation and reads the organisation's page flags. It validates the name
 * and sites, then opens a transaction on the shared connection. Inside it, it rewrites batch
 * fields, cleans up attendance sheets, replaces sites, deletes and upserts participants, faculty
 * and contractors, cascades completion status and removes attachments. Only after commit does it
 * push events for schedule changes, newly added participants, and transitions to completed or
 * stopped. SendGroupPhotoForFaceRecognition queues a single batch event, and
 * DeleteBatchParticipant removes one participant by user id; both public update paths report
 * failures through BaseResponse instead of throwing.
 */
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Transactions;
using System.Net;
using System.Net.Http;
using NLog;
using Newtonsoft.Json;
using static IncidentReporter.DAL.Repositories.BaseRepo;
using MySql.Data.MySqlClient;

using OfficeOpenXml;
using System.Data;
using System.Data.SqlClient;
using static IncidentReporter.API.Controllers.CoursesController;
using System.Net.Http.Headers;
using System.Data.Common;
namespace IncidentReporter.API.BLL
{
    public partial class CoursesBLL : BaseBLL
    {

      

        /// <summary>
        /// Builds a BATCH_GROUP_PHOTO_RECOGNITION event that carries only the batch id and pushes
        /// it to the topic named by the FACE_RECOGNITION_TOPIC_NAME setting; the id is not checked
        /// against any stored batch here.
        /// </summary>
        public void SendGroupPhotoForFaceRecognition(int batchId)
        {
            var notificationObject = new DAL.Models.Event(Models.Events.BATCH_GROUP_PHOTO_RECOGNITION.ToString());
            notificationObject.Add("BatchId", batchId);

            LogInfo("Pushing batch id to NSQ ", callerName: "SendGroupPhotoForFaceRecognition");
            LogInfo("NotificationObject: {@Object}", notificationObject, "SendGroupPhotoForFaceRecognition");
            NsqHelper.AddToNSQ(notificationObject, ConfigurationManager.AppSettings["FACE_RECOGNITION_TOPIC_NAME"], true);
        }

        /// <summary>
        /// The response starts as Fail. It becomes Error with 404 for a missing course or batch,
        /// Error with 400 for a missing name or sites, Error with a generic message on any
        /// exception, and Success only after commit and all queue pushes. courseId and batchId come
        /// from the caller, while batch carries the edits, and most blank fields in it fall back to
        /// the stored values.
        /// </summary>
        public BaseResponse UpdateBatch(CourseBatchesDBO batch, int orgId, int courseId, int batchId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            // Declared outside the try so the catch can roll back. It is reset to null after
            // commit, so an exception while queuing notifications does not attempt to roll back
            // work that is already committed.
            MySqlTransaction transaction = null;
            try
            {
                // The course must belong to orgId, which scopes the whole update to that
                // organisation.
                if (_repo.GetCourseByIdAndOrgId(orgId, courseId) == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Course not found.";
                    response.HttpStatusCode = (int)HttpStatusCode.NotFound;
                    return response;
                }
                // existingBatch is kept for the rest of the method as the source for fallbacks
                // (location, comments, CommentedBy) and for detecting status transitions and start
                // date changes.
                var existingBatch = _repo.GetCourseBatchByIdAndCourseId(courseId, batchId);
                if (existingBatch == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Batch not found.";
                    response.HttpStatusCode = (int)HttpStatusCode.NotFound;
                    return response;
                }
                // A batch can be moved to another course: a positive batch.CourseId wins,
                // otherwise the route course stays. For example, route course 5 with
                // batch.CourseId 0 keeps 5, while batch.CourseId 9 requires course 9 to also exist
                // in the same organisation.
                var updatedCourseId = batch.CourseId > 0 ? batch.CourseId : courseId;
                if (updatedCourseId != courseId && _repo.GetCourseByIdAndOrgId(orgId, updatedCourseId) == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Course not found.";
                    response.HttpStatusCode = (int)HttpStatusCode.NotFound;
                    return response;
                }

                // PageFlags is a JSON array of objects, each tagged with a mimetoModuleId. The
                // entry whose id matches the module found by the name "TNI" supplies
                // EnableTniNominationButton. .Result waits synchronously for the preferences, and
                // a null or malformed PageFlags string throws, which ends in the generic error
                // response.
                int tniModuleId = new TaltetorRepo(_connectionString).GetMimetoModuleIdByModuleName("TNI");
                var organizationRepo = new OrganisationRepo(_conn);
                var orgPreferences = organizationRepo.GetOrganisationPreferences(orgId).Result;
                var pageFlags = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(orgPreferences.PageFlags);
                // Convert.ToInt32 accepts the value whether Json.NET produced a long or a numeric
                // string. pageFlags is reused later for the "Training register" module lookups.
                var tniPref = pageFlags.FirstOrDefault(x => x.ContainsKey("mimetoModuleId") && Convert.ToInt32(x["mimetoModuleId"]) == tniModuleId);

                bool enableTniButton = false;
                if (tniPref != null && tniPref.ContainsKey("EnableTniNominationButton"))
                {
                    // TryParse leaves enableTniButton false on null or non-boolean text; "True" or
                    // "false" parse, while "yes" or "1" leave it false.
                    bool.TryParse(tniPref["EnableTniNominationButton"]?.ToString(), out enableTniButton);
                }

                // When the nomination button is off, overlap handling runs with the incoming batch
                // and the route course, before name and site validation and before the transaction
                // is opened.
                if (!enableTniButton)
                {
                    HandleTniBatchOverlap(orgId, batch, courseId);
                }

                // These validation failures put their text in Data rather than Message, unlike the
                // not-found responses above.
                if (string.IsNullOrWhiteSpace(batch.BatchName))
                {
                    response.Status = ResponseStatus.Error;
                    response.Data = "Batch name is required";
                    response.HttpStatusCode = (int)HttpStatusCode.BadRequest;
                    return response;
                }


                 if ( batch.SiteIds == null || !batch.SiteIds.Any())
                {
                    response.Status = ResponseStatus.Error;
                    response.Data = "SiteIds is required";
                    response.HttpStatusCode = (int)HttpStatusCode.BadRequest;
                    return response;
                }
                // Whitespace-only trainer name or company values are turned into null before
                // saving.
                batch.ExternalTrainerName = string.IsNullOrWhiteSpace(batch.ExternalTrainerName) ? null : batch.ExternalTrainerName;
                batch.ExternalTrainerCompany = string.IsNullOrWhiteSpace(batch.ExternalTrainerCompany) ? null : batch.ExternalTrainerCompany;


                // The connection is opened and the transaction begun only after every check has
                // passed, so the early returns above never leave a transaction open.
                _conn.Open();
                transaction = _conn.BeginTransaction();
                // Route ids and the current user overwrite whatever the client sent. A blank
                // location or comment keeps the stored value, and CommentedBy moves to the current
                // user only when new comment text arrives.
                batch.Id = batchId;
                batch.CourseId = updatedCourseId;
                batch.ModifiedBy = _currentUserDetails.CurentUserId;
                batch.Location = !string.IsNullOrWhiteSpace(batch.Location) ? batch.Location : existingBatch.Location;
                batch.CommentedBy = !string.IsNullOrWhiteSpace(batch.Comments) ? _currentUserDetails.CurentUserId : existingBatch.CommentedBy;
                batch.Comments = !string.IsNullOrWhiteSpace(batch.Comments) ? batch.Comments : existingBatch.Comments;
                // Receives the route courseId alongside batch, whose CourseId now holds the
                // possibly changed course.
                _repo.UpdateBatch(batch, courseId);

                if (batch.DeleteAttendanceAttachmentIds != null && batch.DeleteAttendanceAttachmentIds.Any())
                {
                    // After the requested attendance attachments are removed, the stored
                    // attendance sheet path is recomputed from what remains. It is written back
                    // only when it differs, ignoring case, from the path the client sent, and
                    // batch is updated to match.
                    _repo.DeleteBatchAttendanceAttachments(batch.DeleteAttendanceAttachmentIds, batchId, EntityType.BatchAttendance);

                    // refetch the updated list of attendance sheet and store it in the table
                    string updatedAttendanceSheetPath = _repo.GetLatestAttendanceSheetPathForBatch(batchId);

                    if (!string.Equals(updatedAttendanceSheetPath, batch.AttendanceSheetPath, StringComparison.OrdinalIgnoreCase))
                    {
                        _repo.UpdateAttendanceSheetPath(batchId, updatedAttendanceSheetPath, _currentUserDetails.CurentUserId);
                        batch.AttendanceSheetPath = updatedAttendanceSheetPath;
                    }
                }


                // Sites are replaced wholesale by deleting every current site link and inserting
                // the submitted list. Because the check above rejects an empty list, the batch
                // always ends with at least one site.
                if (batch.SiteIds != null && batch.SiteIds.Any())
                {
                    _repo.DeleteBatchSites(batchId, orgId, _currentUserDetails.CurentUserId);
                    _repo.InsertBatchSites(batchId, batch.SiteIds, orgId, _currentUserDetails.CurentUserId);
                }

                if (batch.DeleteBatchParticipantIds != null && batch.DeleteBatchParticipantIds.Any())
                {
                    // Each id is looked up within this batch first, so ids from other batches or
                    // already removed ones are skipped without error. ModifiedBy is set so the
                    // delete records who removed the row.
                    foreach (var participantId in batch.DeleteBatchParticipantIds)
                    {
                        var batchParticipant = _repo.GetBatchParticipantByIdAndBatchId(batchId, participantId);
                        if (batchParticipant != null)
                        {
                            batchParticipant.ModifiedBy = batch.ModifiedBy;
                            _repo.DeleteBatchParticipantByIdAndBatchId(batchParticipant);
                        }
                    }
                }

                // Same lookup-then-delete rule as participants: faculty ids not linked to this
                // batch are ignored.
                if (batch.DeleteBatchFacultyIds != null && batch.DeleteBatchFacultyIds.Any())
                {
                    foreach (var facultyId in batch.DeleteBatchFacultyIds)
                    {
                        var batchFaculty = _repo.GetBatchFacultyByIdAndBatchId(batchId, facultyId);
                        if (batchFaculty != null)
                        {
                            batchFaculty.ModifiedBy = batch.ModifiedBy;
                            _repo.DeleteBatchFacultyByIdAndBatchId(batchFaculty);
                        }
                    }
                }
                // Collects ids of participants inserted by this call; after commit it decides
                // whether the WhatsApp event is sent.
                List<int> batchParticipantIds = new List<int>();

                if (batch.BatchParticipants != null && batch.BatchParticipants.Any())
                {
                    var utcNow = DateTime.UtcNow;
                    //Check if the batch participant exists or not
                    foreach (var participant in batch.BatchParticipants)
                    {
                        // Participants with an Id are updates. Unknown ids are skipped, and each
                        // blank or null field falls back to the stored value, so a client can send
                        // only the fields it changes.
                        if (participant.Id.HasValue)
                        {
                            var existingparticipant = _repo.GetBatchParticipantByIdAndBatchId(batchId, participant.Id.Value);
                            if (existingparticipant == null)
                            {
                                continue;
                            }
                            // The status becomes Completed only when the participant already has
                            // some status and the batch is saved as COMPLETED. Otherwise the
                            // stored status is kept and any status the client sent is discarded.
                            var shouldMarkCompleted = !string.IsNullOrWhiteSpace(existingparticipant.ParticipantCourseStatus) && batch.BatchStatus == CourseBatchStatus.COMPLETED;
                            participant.ParticipantCourseStatus= shouldMarkCompleted ? ParticipantCourseStatus.Completed.ToString() : existingparticipant.ParticipantCourseStatus;
                            participant.EmpCode = !string.IsNullOrWhiteSpace(participant.EmpCode) ? participant.EmpCode : existingparticipant.EmpCode;
                            participant.BatchStatus = participant?.BatchStatus ?? existingparticipant.BatchStatus;
                            participant.Marks = participant.Marks ?? existingparticipant.Marks;
                            participant.PreMarks = participant.PreMarks ?? existingparticipant.PreMarks;
                            participant.PostMarks = participant.PostMarks ?? existingparticipant.PostMarks;
                            participant.Remarks = !string.IsNullOrWhiteSpace(participant.Remarks) ? participant.Remarks : existingparticipant.Remarks;
                            participant.Result = participant?.Result ?? existingparticipant.Result;
                            participant.ParticipantName = !string.IsNullOrWhiteSpace(participant.ParticipantName) ? participant.ParticipantName : existingparticipant.ParticipantName;
                            participant.ModifiedBy = _currentUserDetails.CurentUserId;
                            participant.ModifiedOn = DateTime.UtcNow;
                            participant.Attendance = participant.Attendance ?? existingparticipant.Attendance;
                            participant.InchargeId = participant.InchargeId ?? existingparticipant.InchargeId;
                            participant.InchargeSignedDate = participant.InchargeSignedDate ?? existingparticipant.InchargeSignedDate;
                            _repo.UpdateBatchParticipant(participant);
                        }
                        else
                        {
                            // Participants without an Id are inserts. They are deduplicated within
                            // this batch by user id, or else by trimmed name.
                            participant.CreatedOn = utcNow;
                            participant.CreatedBy = _currentUserDetails.CurentUserId;
                            participant.BatchId = batch.Id.Value;

                            // Because this starts as a non-null empty object, a participant with
                            // neither UserId nor a name fails the null check below and is never
                            // inserted.
                            BatchParticipantsDBO existingParticipant = new BatchParticipantsDBO();
                            if (participant.UserId.HasValue)
                                existingParticipant = _repo.GetBatchParticipantByUserIdAndBatchId(batch.Id.Value, participant.UserId.Value);
                            else if (!string.IsNullOrWhiteSpace(participant.ParticipantName))
                                existingParticipant = _repo.GetBatchParticipantByPaticipantNameAndBatchId(batch.Id.Value, participant.ParticipantName.Trim());

                            if (existingParticipant == null)
                            {
                                // A participant added to a batch that is being saved as COMPLETED
                                // starts as Completed; otherwise the status sent by the client is
                                // kept.
                                participant.ParticipantCourseStatus = batch.BatchStatus == CourseBatchStatus.COMPLETED
                                    ? ParticipantCourseStatus.Completed.ToString()
                                    : participant.ParticipantCourseStatus;
                                participant.Id = _repo.AddBatchParticipant(participant);
                                batchParticipantIds.Add(participant.Id.Value);
                            }
                        }
                    }
                }


                // Contractor participants are loaded once, before any deletions. The same list
                // selects rows to delete and matches the updates and duplicates below, so a
                // contractor deleted in this call is still visible in it.
                var collateralParticipants = _repo.GetBatchContractorParticipantsByBatchId(batch.Id.Value);

                if (batch.DeleteContractorParticipantIds != null && batch.DeleteContractorParticipantIds.Any())
                {
                    // Only requested ids that belong to this batch's loaded contractors are
                    // deleted. ep.Id ?? 0 lets rows with a null id pass through Contains, and such
                    // a row matches only when 0 was requested.
                    var contractorsToDelete = collateralParticipants
                                                .Where(ep => batch.DeleteContractorParticipantIds.Contains(ep.Id ?? 0))
                                                .ToList();

                    foreach (var contractorToDelete in contractorsToDelete)
                    {
                        contractorToDelete.ModifiedBy = batch.ModifiedBy;
                        _repo.DeleteContractorParticipantByIdAndBatchId(contractorToDelete);
                    }
                }

                if (batch.ContractorParticipants != null && batch.ContractorParticipants.Any())
                {
                    
                    var utcNow = DateTime.UtcNow;
                    var newContractors = new List<BatchContractorParticipantsDBO>();

                    foreach (var contractor in batch.ContractorParticipants)
                    {
                        contractor.BatchId = batch.Id.Value;
                        // Uses the same merge rule as employee participants: ids not found for
                        // this batch are ignored and blank fields keep their stored values. Course
                        // status is not recomputed for contractors here.
                        if (contractor.Id.HasValue)
                        {
                            var existingContractor = collateralParticipants.FirstOrDefault(x => x.Id == contractor.Id);
                            if (existingContractor != null)
                            {
                                contractor.Role = !string.IsNullOrWhiteSpace(contractor.Role) ? contractor.Role : existingContractor.Role;
                                contractor.EmpCode = !string.IsNullOrWhiteSpace(contractor.EmpCode) ? contractor.EmpCode : existingContractor.EmpCode;
                                contractor.BatchStatus = contractor?.BatchStatus ?? existingContractor.BatchStatus;
                                contractor.Marks = contractor.Marks ?? existingContractor.Marks;
                                contractor.PreMarks = contractor.PreMarks ?? existingContractor.PreMarks;
                                contractor.PostMarks = contractor.PostMarks ?? existingContractor.PostMarks;
                                contractor.Remarks = !string.IsNullOrWhiteSpace(contractor.Remarks) ? contractor.Remarks : existingContractor.Remarks;
                                contractor.Result = contractor?.Result ?? existingContractor.Result;
                                contractor.ModifiedBy = _currentUserDetails.CurentUserId;
                                contractor.ModifiedOn = DateTime.UtcNow;
                                contractor.Attendance = contractor.Attendance ?? existingContractor.Attendance;
                                _repo.UpdateBatchContractorParticipant(contractor);
                            }
                        }
                        else
                        {
                            // A new contractor is skipped when the batch already has one with the
                            // same ContractorId and EmpCode. The comparison is made only against
                            // the loaded list, not against other new entries in the same request.
                            bool isNewDuplicatedContractor = collateralParticipants.Any(x => x.ContractorId == contractor.ContractorId && x.EmpCode == contractor.EmpCode);
                            if (!isNewDuplicatedContractor)
                            {
                                contractor.CreatedOn = utcNow;
                                contractor.ModifiedOn = utcNow;
                                contractor.CreatedBy = _currentUserDetails.CurentUserId;
                                contractor.ModifiedBy = _currentUserDetails.CurentUserId;
                                contractor.Status = RecordStatus.Active;
                                newContractors.Add(contractor);
                            }
                        }
                    }
                    // The accepted new contractors are written in one bulk insert instead of one
                    // call each.
                    if (newContractors.Any())
                    {
                        _repo.AddBatchContractorParticipantsBulk(newContractors);
                    }
                }
                // The status cascade runs only on the transition into COMPLETED, so saving an
                // already completed batch again does not repeat it.
                if (batch.BatchStatus == CourseBatchStatus.COMPLETED &&
                  existingBatch.BatchStatus != CourseBatchStatus.COMPLETED)
                {
                    _repo.UpdateBatchParticipantStatusByBatchId(batch);
                    _repo.UpdateBatchContractorParticipantStatusByBatchId(batch);

                    #region Check for the pre and post marks column
                    // Reuses pageFlags for the "Training register" module. Convert.ToBoolean
                    // throws on text that is not a boolean, which leads to the rollback path.
                    var TrainingRegisterModuleId = new TaltetorRepo(_connectionString).GetMimetoModuleIdByModuleName("Training register");
                    var trainingRegisterPref = pageFlags.FirstOrDefault(x => x.ContainsKey("mimetoModuleId") && Convert.ToInt32(x["mimetoModuleId"]) == TrainingRegisterModuleId);
                    var showMarksColumn = false;
                    if (trainingRegisterPref != null && trainingRegisterPref.ContainsKey("ShowPrePostColumn"))
                    {
                        showMarksColumn = Convert.ToBoolean(trainingRegisterPref["ShowPrePostColumn"]);
                    }
                    if (showMarksColumn)
                    {
                        // This is the only repository call here that receives the transaction
                        // explicitly; it records missing post marks as absent, stamped with the
                        // current UTC time and user.
                        _repo.UpdateMissingPostMarksToAbsent(batch.Id.Value, DateTime.UtcNow, _currentUserDetails.CurentUserId, transaction);
                    }
                    #endregion
                }

                // Faculty are added by user id only when they are not already linked to the batch,
                // so resending an existing faculty user has no effect.
                if (batch.NewBatchFacultyIds != null && batch.NewBatchFacultyIds.Any())
                {
                    foreach (var facultyUser in batch.NewBatchFacultyIds)
                    {
                        if (_repo.GetBatchFacultyByUserIdAndBatchId(batch.Id.Value, facultyUser.Id) == null)
                        {
                            var batchFaculty = new BatchFacultiesDBO
                            {
                                BatchId = batch.Id.Value,
                                CreatedBy = _currentUserDetails.CurentUserId,
                                UserId = facultyUser.Id,
                            };
                            batchFaculty.Id = _repo.AddBatchFaculty(batchFaculty);
                        }
                    }
                }
                if (batch.DeleteAttachmentIds != null && batch.DeleteAttachmentIds.Any())
                {
                    _repo.DeleteAttachmentsByIds(batch.DeleteAttachmentIds, _currentUserDetails.CurentUserId);
                }

                // Runs last inside the transaction, with the fully merged batch.
                ProcessBatchCompaniesOnUpdate(batch);

                // Events are queued only after the commit succeeds, so a failed update never sends
                // notifications.
                transaction.Commit();
                transaction = null;

                // The schedule update event fires only when the nomination button is on, the start
                // date differs from the stored one, and the saved status is neither COMPLETED nor
                // STOPPED.
                if (enableTniButton && existingBatch.StartDate != batch.StartDate
                        && batch.BatchStatus != CourseBatchStatus.COMPLETED
                        && batch.BatchStatus != CourseBatchStatus.STOPPED)
                {
                    var notificationObject = new IncidentReporter.DAL.Models.Event(Models.Events.NOTIFICATION_FOR_BATCH_SCHEDULE_UPDATED.ToString());
                    notificationObject.Add("OrganisationId", orgId);
                    notificationObject.Add("CourseId", courseId);
                    notificationObject.Add("BatchId", batch.Id);
                    notificationObject.Add("UpdaterId", _currentUserDetails.CurentUserId);

                    LogInfo("Pushing Batch Schedule Updated Notification to NSQ", callerName: "UpdateBatch");
                    LogInfo("NotificationObject: {@Object}", notificationObject, "UpdateBatch");
                    NsqHelper.AddToNSQ(notificationObject, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"], true);
                }


                // Sent only for participants inserted by this call, and only while the batch is
                // PLANNED; the ids are passed as a JSON array string such as "[12,15]".
                if (batchParticipantIds.Any() && batch.BatchStatus == CourseBatchStatus.PLANNED)
                {
                    var notificationObject = new IncidentReporter.DAL.Models.Event(Models.Events.WHATSAPP_TO_BATCH_PARTICIPANTS.ToString());
                    string serializedBatchParticipantIds = JsonConvert.SerializeObject(batchParticipantIds);
                    notificationObject.Add("BatchParticipantIds", serializedBatchParticipantIds);
                    notificationObject.Add("BatchId", batch.Id);
                    LogInfo("Pushing Batch Participant Notification to NSQ ", callerName: "UpdateBatch");
                    LogInfo("NotificationObject: {@Object}", notificationObject, "UpdateBatch");
                    NsqHelper.AddToNSQ(notificationObject, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"], true);
                }

                // Uses the same transition test as the completion cascade above, so the completion
                // event fires once, when the batch first becomes COMPLETED.
                if (batch.BatchStatus == CourseBatchStatus.COMPLETED && existingBatch.BatchStatus != batch.BatchStatus)
                {

                    var notificationObject = new IncidentReporter.DAL.Models.Event(Models.Events.COMPLETED_BATCH.ToString());
                    notificationObject.Add("BatchId", batch.Id);
                    LogInfo("Pushing Batch Participant Notification to NSQ ", callerName: "UpdateBatch");
                    LogInfo("NotificationObject: {@Object}", notificationObject, "UpdateBatch");
                    NsqHelper.AddToNSQ(notificationObject, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"], true);

                    // Check if EnableBatchCompletionRoleNotification is enabled
                    var TrainingRegisterModuleId = new TaltetorRepo(_connectionString).GetMimetoModuleIdByModuleName("Training register");

                    // Looks up the "Training register" entry in pageFlags again. A missing entry
                    // or key, or a value that does not parse as a boolean, leaves role
                    // notifications off.
                    var trainingRegisterPref = pageFlags.FirstOrDefault(x => x.ContainsKey("mimetoModuleId") && Convert.ToInt32(x["mimetoModuleId"]) == TrainingRegisterModuleId);

                    string enableBatchCompletionRoleNotification = "EnableBatchCompletionRoleNotification";
                    bool roleNotification = false;

                    if (trainingRegisterPref != null && trainingRegisterPref.ContainsKey(enableBatchCompletionRoleNotification))
                    {
                        bool.TryParse(trainingRegisterPref[enableBatchCompletionRoleNotification]?.ToString(), out roleNotification);
                    }


                    // The role event carries both the batch and the organisation, which lets it be
                    // resolved without reloading the batch's course.
                    if (roleNotification)
                    {
                        var roleNotificationObject = new DAL.Models.Event(Models.Events.NOTIFICATION_FOR_BATCH_COMPLETION_ROLE_USERS.ToString());
                        roleNotificationObject.Add("BatchId", batch.Id);
                        roleNotificationObject.Add("OrganisationId", orgId);
                        LogInfo("Pushing Batch Completion Role Notification to NSQ", callerName: "UpdateBatch");
                        NsqHelper.AddToNSQ(roleNotificationObject, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"], true);
                    }
                }

                // The stop event fires only on the change into STOPPED, not when an already
                // stopped batch is saved again.
                if (batch.BatchStatus == CourseBatchStatus.STOPPED && existingBatch.BatchStatus != batch.BatchStatus)
                {
                    var notificationObject = new IncidentReporter.DAL.Models.Event(Models.Events.STOPPED_BATCH.ToString());
                    notificationObject.Add("BatchId", batch.Id);
                    LogInfo("Pushing Batch Participant Notification to NSQ ", callerName: "UpdateBatch");
                    LogInfo("NotificationObject: {@Object}", notificationObject, "UpdateBatch");
                    NsqHelper.AddToNSQ(notificationObject, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"], true);
                }

                // Success is set only after every queue push has finished. An exception from a
                // push after commit still reports Error even though the data is already saved.
                response.Status = ResponseStatus.Success;

            }
            catch (Exception e)
            {
                // transaction is null both before it begins and after commit, so a rollback
                // happens only for failures inside the transactional section.
                transaction?.Rollback();

                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(e, callerName: "UpdateBatch");
            }
            return response;
        }

        /// <summary>
        /// Removes the participant linked to userId, which is a user id and not the participant row
        /// id, after checking that the course is in the organisation and the batch is in the
        /// course. Success requires the delete to report at least one row; zero rows leaves the
        /// initial Fail status with no message.
        /// </summary>
        public BaseResponse DeleteBatchParticipant(int orgId, int courseId, int batchId, int userId)
        {
            var resp = new BaseResponse(ResponseStatus.Fail);
            try
            {
                if (_repo.GetCourseByIdAndOrgId(orgId, courseId) == null)
                {
                    resp.Status = ResponseStatus.Error;
                    resp.Message = "Course not found.";
                    resp.HttpStatusCode = (int)HttpStatusCode.NotFound;
                    return resp;
                }
                if (_repo.GetCourseBatchByIdAndCourseId(courseId, batchId) == null)
                {
                    resp.Status = ResponseStatus.Error;
                    resp.Message = "Batch not found.";
                    resp.HttpStatusCode = (int)HttpStatusCode.NotFound;
                    return resp;
                }
                var existingParticipant = _repo.GetBatchParticipantByUserIdAndBatchId(batchId, userId);
                if (existingParticipant == null)
                {
                    resp.Status = ResponseStatus.Error;
                    resp.Message = "Batch participant not found.";
                    resp.HttpStatusCode = (int)HttpStatusCode.NotFound;
                    return resp;
                }
                // ModifiedBy is set before the delete so that the removal records the acting user.
                existingParticipant.ModifiedBy = _currentUserDetails.CurentUserId;
                // The affected row count is returned to the caller as TotalCount.
                int deleteRow = _repo.DeleteBatchParticipantByIdAndBatchId(existingParticipant);
                if (deleteRow > 0)
                {
                    resp.Status = ResponseStatus.Success;
                    resp.Data = new { TotalCount = deleteRow };
                }

            }
            catch (Exception e)
            {
                resp.Status = ResponseStatus.Error;
                resp.Message = "An unexpected error occurred.";
                LogError(e, callerName: "DeleteBatchParticipant");
            }
            return resp;
        }

     }
    }

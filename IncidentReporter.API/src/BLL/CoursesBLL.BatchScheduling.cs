/*
 * Batch-scheduling operations on CoursesBLL: freezing or unfreezing batches, moving a batch start
 * date from the calendar, confirming a batch schedule for the caller's departments, and rebuilding
 * absentee batches for a training need and course. Each public method runs its work inside a
 * try/catch and returns a BaseResponse that starts as Fail and is moved to Success or Error, with
 * the acting user taken from _currentUserDetails. Freezing and schedule acceptance push an event
 * to the NSQ topic named by the NOTIFICATIONS_TOPIC_NAME app setting, but only after the
 * repository reports changed rows. SyncAbsenteesBatch opens _conn itself, runs its writes in one
 * MySQL transaction, and closes the connection in finally.
 */
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;

namespace IncidentReporter.API.BLL
{
    public partial class CoursesBLL : BaseBLL
    {
        /// <summary>
        /// Sets the freeze flag on the listed batches and returns the changed-row count in Data. An
        /// empty BatchIds list is rejected before any database call. Zero changed rows still counts
        /// as Success, with a different message.
        /// </summary>
        public async Task<BaseResponse> UpdateBatchFreezeStatusAsync(int orgId, UpdateBatchFreezeStatusRequestDTO request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                if (request == null || request.BatchIds == null || !request.BatchIds.Any())
                {
                    response.Message = "Invalid request. At least one BatchId is required.";
                    return response;
                }

                int userId = _currentUserDetails.CurentUserId;
                int rowsAffected = await _repo.UpdateBatchFreezeStatusAsync(orgId, request.BatchIds, request.IsFrozen, userId);

                // The notification goes out only when rows changed and IsFrozen is true, so
                // unfreezing never sends one.
                if (rowsAffected > 0)
                {
                    // Trigger NSQ notification when the batch is being frozen 
                    if (request.IsFrozen)
                    {
                        Event nsqEvent = new Event(Events.NOTIFICATION_FOR_BATCHES_FROZEN.ToString());
                        nsqEvent.Add("OrganisationId", orgId);
                        // BatchIds travel as a JSON string, so the list 3, 7 is sent as "[3,7]".
                        nsqEvent.Add("BatchIds", JsonConvert.SerializeObject(request.BatchIds));

                        LogInfo("Triggering NOTIFICATION_FOR_BATCHES_FROZEN to NSQ", null, "UpdateBatchFreezeStatusAsync");
                        NsqHelper.AddToNSQ(nsqEvent, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"]);
                    }

                    response.Message = $"Successfully {(request.IsFrozen ? "frozen" : "unfrozen")} {rowsAffected} batch(es).";
                }
                else
                {
                    response.Message = "No active batches found to update.";
                }

                // Success is set on both the updated and the nothing-updated branch; only an
                // exception yields Error.
                response.Status = ResponseStatus.Success;
                response.Data = rowsAffected;
            }
            catch (Exception ex)
            {
                // On failure Data is left unset and the caller sees a generic message; the details
                // go only to the log.
                LogError(ex, null, "UpdateBatchFreezeStatusAsync");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            return response;
        }

        /// <summary>
        /// A simplified update method specifically for the Calendar UI. 
        /// Only updates the start date of the batch to prevent accidental overwrites 
        /// of the complex Site and Participant joined tables.
        /// </summary>
        public async Task<IncidentReporter.API.Models.BaseResponse> UpdateBatchFromCalendarPageAsync(int orgId, int batchId, IncidentReporter.DAL.Models.UpdateBatchDateRequestDTO request)
        {
            var response = new IncidentReporter.API.Models.BaseResponse(IncidentReporter.API.Models.ResponseStatus.Fail);

            try
            {
                // The default DateTime value is treated as an absent date.
                if (request == null || request.NewStartDate == DateTime.MinValue)
                {
                    response.Message = "A valid start date is required.";
                    return response;
                }

                // SpecifyKind relabels the value as UTC without converting it, so 09:00 of any
                // Kind is stored as 09:00 UTC.
                DateTime utcStartDate = DateTime.SpecifyKind(request.NewStartDate, DateTimeKind.Utc);
                int userId = _currentUserDetails.CurentUserId;

                // The update is scoped by both batchId and orgId, so a batch from another
                // organisation matches no rows.
                int rowsAffected = await _repo.UpdateBatchStartDateAsync(batchId, orgId, utcStartDate, userId);

                if (rowsAffected > 0)
                {
                    response.Status = IncidentReporter.API.Models.ResponseStatus.Success;
                    response.Message = "Batch schedule updated successfully.";
                }
                else
                {
                    // Zero rows leaves the status at Fail rather than Error.
                    response.Message = "Failed to update schedule. Batch not found or access denied.";
                }
            }
            catch (Exception ex)
            {
                LogError(ex, null, "UpdateBatchFromCalendarPageAsync");
                response.Status = IncidentReporter.API.Models.ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }

        /// <summary>
        /// Confirms the schedule only for unconfirmed participants who share a department with the
        /// caller, then notifies them. Other departments' participants in the same batch are left
        /// untouched.
        /// </summary>
        public BaseResponse AcceptBatchSchedule(int orgId, int batchId) {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try {
                int currentUserId = _currentUserDetails.CurentUserId;

                // 1. Fetch the logged-in user's departments
                DepartmentsRepo deptRepo = new DepartmentsRepo(_conn);
                // The department lookup runs through a new DepartmentsRepo on the same _conn.
                List<int> userDepartmentIds = deptRepo.GetDepartmentIdsByUserId(currentUserId, orgId);

                // A caller with no departments gets Error, not Fail, and nothing is written.
                if (userDepartmentIds == null || !userDepartmentIds.Any()) {
                    response.Status = ResponseStatus.Error;
                    response.Message = "You are not assigned to any department to confirm this schedule.";
                    return response;
                }

                // 2. Fetch the UserIds of non-confirmed participants filtered by those departments
                List<int> targetUserIds = _repo.GetUnconfirmedBatchParticipantUserIdsByDepartments(batchId, userDepartmentIds);

                // Having nobody pending is treated as Success, with no write and no event.
                if (targetUserIds == null || !targetUserIds.Any()) {
                    response.Status = ResponseStatus.Success;
                    response.Message = "No pending participants found for your department(s) in this batch.";
                    return response;
                }

                // 3. Update their confirmation status directly in bulk
                DateTime confirmationTime = DateTime.UtcNow;
                int rows = _repo.UpdateBatchParticipantsScheduleConfirmation(batchId, targetUserIds, currentUserId, confirmationTime);

                // When the update touches zero rows, no event is sent, yet the method still
                // reports Success with the confirmed message.
                if (rows > 0) {
                    // Fire NSQ Event to send email and internal notification
                    Event nsqEvent = new Event(Events.NOTIFICATION_FOR_SCHEDULE_ACCEPTED.ToString());
                    nsqEvent.Add("OrganisationId", orgId);
                    nsqEvent.Add("BatchId", batchId);
                    // ParticipantIds carries the user ids chosen in step 2.
                    nsqEvent.Add("ParticipantIds", JsonConvert.SerializeObject(targetUserIds));

                    // The whole serialized event is written to the info log before it is queued.
                    LogInfo($"Pushing Schedule Accepted Notification to NSQ: {JsonConvert.SerializeObject(nsqEvent)}", null, MethodBase.GetCurrentMethod().Name);
                    NsqHelper.AddToNSQ(nsqEvent, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"]);
                }

                response.Status = ResponseStatus.Success;
                response.Message = "Schedule confirmed successfully for your department participants.";
            }
            catch (Exception ex) {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, MethodBase.GetCurrentMethod().Name);
            }
            return response;
        }

        /// <summary>
        /// Finds users absent from completed batches of a training need and course, then places
        /// them in absentee batches. Users who are no longer absentees are removed from existing
        /// absentee batches, the remaining existing batches are topped up to the batch size, and
        /// new batches are created for whoever is left over.
        /// </summary>
        public BaseResponse SyncAbsenteesBatch(int orgId, SyncAbsenteesBatchRequestDTO request) {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction transaction = null;

            try {
                // A bad payload returns Error with HTTP 400, whereas a missing course below
                // returns Error with no status code.
                if (request == null || request.TniId <= 0 || request.CourseId <= 0) {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Invalid request payload. TniId and CourseId are required.";
                    response.HttpStatusCode = 400;
                    return response;
                }

                int TNIId = request.TniId;
                int courseId = request.CourseId;

                CoursesDBO course = _repo.GetCourseByIdAndOrgId(orgId, courseId);
                if (course == null) {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Course not found.";
                    return response;
                }

                // When the course has no positive batch size, batches are filled up to 40 participants.
                int batchSize = course.BatchSize > 0 ? course.BatchSize.Value : 40;

                // Returning here happens before the transaction starts, so there is nothing to
                // roll back.
                var baseBatches = _repo.GetCompletedBatchesByTniAndCourse(orgId, TNIId, courseId);

                if (baseBatches == null || !baseBatches.Any()) {
                    response.Status = ResponseStatus.Success;
                    response.Message = "No completed batches found to sync.";
                    return response;
                }

                // This is the union of site ids across the completed batches, so sites {1,2} and
                // {2,5} give [1,2,5]. The list is applied to every absentee batch, whether
                // existing or new.
                List<int> sitesToApply = baseBatches
                    .Where(b => b.SiteIds != null)
                    .SelectMany(b => b.SiteIds)
                    .Distinct()
                    .ToList();

                // Batches without an Id are skipped when loading participants.
                var baseBatchIds = baseBatches.Where(b => b.Id.HasValue).Select(b => b.Id.Value).ToList();

                List<BatchParticipantsDBO> allParticipants = new List<BatchParticipantsDBO>();
                if (baseBatchIds.Any()) {
                    allParticipants = _repo.GetBatchParticipantsByBatchIds(baseBatchIds);
                }

                // A user counts as cleared if they were Present in any completed batch of this
                // need and course.
                HashSet<int> clearedUserIds = new HashSet<int>(
                    allParticipants
                        .Where(p => p.Attendance == AttendanceEnum.Present && p.UserId.HasValue)
                        .Select(p => p.UserId.Value)
                );

                HashSet<int> inFlightUserIds = _repo.GetInFlightParticipantUserIds(TNIId, courseId);
                // Users the repository reports as in flight are cleared as well, so they are not
                // scheduled again.
                clearedUserIds.UnionWith(inFlightUserIds);

                // Keeps one row per absent, uncleared user. A user absent in two batches and
                // present in a third is dropped; a user absent in two batches only yields the
                // first row found.
                List<BatchParticipantsDBO> trueAbsentees = allParticipants
                    .Where(p => p.Attendance == AttendanceEnum.Absent && p.UserId.HasValue && !clearedUserIds.Contains(p.UserId.Value))
                    .GroupBy(p => p.UserId.Value)
                    .Select(g => g.First())
                    .ToList();

                // Use the latest batch date, falling back to the current time
                DateTime freezeDate = _repo.GetLatestBatchDateByTniAndCourse(TNIId, courseId) ?? DateTime.UtcNow;
                DateTime now = DateTime.UtcNow;
                List<BatchParticipantsDBO> newParticipantMappings = new List<BatchParticipantsDBO>();

                _conn.Open();
                transaction = _conn.BeginTransaction();

                // Existing absentee batches and their participants are read after the transaction
                // begins, but the transaction is not passed to these reads.
                List<CourseBatchesDBO> existingAbsenteeBatches = _repo.GetAbsenteesBatches(orgId, TNIId, courseId);
                List<int> existingBatchIds = existingAbsenteeBatches.Select(b => b.Id.Value).ToList();

                List<BatchParticipantsDBO> currentBatchParticipants = new List<BatchParticipantsDBO>();
                if (existingBatchIds.Any()) {
                    currentBatchParticipants = _repo.GetBatchParticipantsByBatchIds(existingBatchIds);
                }

                // Only Id and ModifiedBy are filled for deletion. The match is on UserId, so
                // anyone in an absentee batch who is no longer a true absentee is removed.
                var participantsToRemove = currentBatchParticipants
                    .Where(p => p.UserId.HasValue && !trueAbsentees.Any(ta => ta.UserId == p.UserId))
                    .Select(p => new BatchParticipantsDBO {
                        Id = p.Id,
                        ModifiedBy = _currentUserDetails.CurentUserId
                    })
                    .ToList();

                if (participantsToRemove.Any()) {
                    _repo.DeleteBatchParticipants(participantsToRemove, transaction);
                }

                // Users who keep their place are excluded from the queue, so nobody is allocated
                // twice.
                HashSet<int> userIdsAlreadyAllocated = new HashSet<int>(
                    currentBatchParticipants
                        .Where(p => p.UserId.HasValue && !participantsToRemove.Select(r => r.Id).Contains(p.Id.Value))
                        .Select(p => p.UserId.Value)
                );

                // The queue order follows trueAbsentees, which decides who fills existing batches
                // first.
                var unassignedAbsenteesQueue = new Queue<BatchParticipantsDBO>(
                    trueAbsentees.Where(ta => ta.UserId.HasValue && !userIdsAlreadyAllocated.Contains(ta.UserId.Value))
                );

                foreach (var existingBatch in existingAbsenteeBatches) {
                    int batchId = existingBatch.Id.Value;

                    // Every existing absentee batch gets the new date and site list, even when it
                    // has no free places.
                    _repo.UpdateBatchStartDate(batchId, freezeDate, _currentUserDetails.CurentUserId, transaction);

                    _repo.SyncBatchSites(batchId, sitesToApply, orgId, _currentUserDetails.CurentUserId, transaction);

                    int currentParticipantCount = currentBatchParticipants.Count(p => p.BatchId == batchId && !participantsToRemove.Select(r => r.Id).Contains(p.Id.Value));
                    // With batchSize 40, a batch keeping 35 participants has 5 places, while one
                    // keeping 42 is clamped to 0.
                    int spaceAvailable = Math.Max(0, batchSize - currentParticipantCount);

                    int toFill = spaceAvailable;
                    while (toFill > 0 && unassignedAbsenteesQueue.Any()) {
                        BatchParticipantsDBO absentee = unassignedAbsenteesQueue.Dequeue();
                        // The dequeued object is the participant row read from a completed batch;
                        // it is changed in place and queued for insert.
                        absentee.BatchId = batchId;
                        absentee.ParticipantCourseStatus = ParticipantCourseStatus.InProgress.ToString();
                        absentee.CreatedOn = now;
                        absentee.ModifiedOn = now;
                        absentee.CreatedBy = _currentUserDetails.CurentUserId;
                        absentee.ModifiedBy = _currentUserDetails.CurentUserId;
                        absentee.Status = (int)RecordStatus.Active;

                        newParticipantMappings.Add(absentee);
                        toFill--;
                    }
                }

                // Numbering continues after the existing batches, so with 2 existing absentee
                // batches the first new one is named Batch-3.
                int newBatchNumbering = existingAbsenteeBatches.Count + 1;
                while (unassignedAbsenteesQueue.Any()) {
                    CourseBatchesDBO batch = new CourseBatchesDBO {
                        CourseId = courseId,
                        TrainingNeedIdentificationId = TNIId,
                        BatchName = $"Absentees - {course.CourseName} - Batch-{newBatchNumbering}",
                        StartDate = freezeDate,
                        BatchStatus = CourseBatchStatus.PLANNED,
                        CreatedBy = _currentUserDetails.CurentUserId
                    };

                    // The new batch id returned inside the transaction is used for its sites and
                    // its participants.
                    int newDynamicBatchId = _repo.AddCourseBatch(batch, transaction);
                    _repo.InsertBatchSites(newDynamicBatchId, sitesToApply, orgId, _currentUserDetails.CurentUserId, transaction);

                    int assignedInThisNewBatch = 0;
                    // With batchSize 40 and 95 users left, this loop creates batches of 40, 40 and
                    // 15.
                    while (assignedInThisNewBatch < batchSize && unassignedAbsenteesQueue.Any()) {
                        BatchParticipantsDBO absentee = unassignedAbsenteesQueue.Dequeue();
                        absentee.BatchId = newDynamicBatchId;
                        absentee.ParticipantCourseStatus = ParticipantCourseStatus.InProgress.ToString();
                        absentee.CreatedOn = now;
                        absentee.ModifiedOn = now;
                        absentee.CreatedBy = _currentUserDetails.CurentUserId;
                        absentee.ModifiedBy = _currentUserDetails.CurentUserId;
                        absentee.Status = (int)RecordStatus.Active;

                        newParticipantMappings.Add(absentee);
                        assignedInThisNewBatch++;
                    }

                    newBatchNumbering++;
                }

                // All new participant rows are inserted in one bulk call, after the deletes and
                // batch updates.
                if (newParticipantMappings.Any()) {
                    _repo.InsertAbsenteesBulkParticipants(newParticipantMappings, transaction);
                }

                // Nothing above becomes permanent until this commit; any exception before it rolls
                // back every delete, update and insert.
                transaction.Commit();

                response.Status = ResponseStatus.Success;
                response.Message = "Absentees batch synced successfully.";
            }
            catch (Exception ex) {
                // The transaction is null when the failure happens before BeginTransaction, for
                // example while loading the course or the participants.
                if (transaction != null) {
                    transaction.Rollback();
                }
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, MethodBase.GetCurrentMethod().Name);
            }
            finally {
                // The connection is closed on every path, including the early returns that happen
                // before it was opened.
                _conn.Close();
            }

            return response;
        }
    }
}

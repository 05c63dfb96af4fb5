/*
 * Creates and deletes training need identification (TNI) records for an organisation. Creation
 * also sets up per-course batches, role and course link rows, an audit DTO and queued
 * notifications. Both public methods first confirm the organisation exists and read the
 * "EnableTniNominationButton" preference. In CreateTniAsync that flag picks one of two flows:
 * build batches with participants right away, or announce the new TNI to users chosen from
 * preferences. The TNI row is written first because its id links every batch, role and course row
 * written after it. Exceptions are logged and returned as an Error response, not rethrown.
 */
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Configuration;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Data;
using Microsoft.Reporting.WebForms;
using System.Web.Configuration;
using System.Net;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using System.Drawing.Drawing2D;
using IncidentReporter.API.Helpers;
using IncidentReporter.DAL.Constants;
using MySql.Data.MySqlClient;

namespace IncidentReporter.API.BLL
{
    public partial class CoursesBLL : BaseBLL
    {
        /// <summary>
        /// Returns a BaseResponse whose Data holds the new TniId on success. Early exits leave
        /// nothing written: a missing organisation gives Fail with 404, and a duplicate name gives
        /// Error with no HTTP code set.
        /// </summary>
        public async Task<BaseResponse> CreateTniAsync(TniRequestDTO request, int orgId)
        {
            // Starts as Fail, so any early return that does not change Status still reports
            // failure.
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var organisation = await new OrganisationRepo(_conn).GetOrgById(orgId);
                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = (int)HttpStatusCode.NotFound;
                    return response;
                }
                var preferences = await new OrganisationRepo(_conn).GetOrganisationPreferences(orgId);
                // When this flag is off, batches and participants are built in the loop below.
                // When it is on, batch setup is skipped and the TNI-created notification near the
                // end is queued instead.
                bool isNominationsEnabled = Helpers.Utils.GetValueFromPageFlags(preferences, "EnableTniNominationButton", false);

               

                // Check if TNI name already exists
                bool exists = await _repo.IsTniNameExistsAsync(orgId, request.TniName);
                // The name check runs before any insert, so a duplicate name returns without
                // writing the TNI or anything tied to it.
                if (exists)
                {
                    response.Message = "TNI Name already exist.";
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                var uid = GenerateTniUid();
                var currentUserId = _currentUserDetails.CurentUserId;
                // EndDate may be null, as the later EndDate?.ToString call shows. Each timestamp
                // reads DateTime.UtcNow on its own.
                var tni = new TrainingNeedIdentificationDBO
                {
                    OrganisationId = orgId,
                    Name = request.TniName,
                    Uid = uid,
                    CreatedOn = DateTime.UtcNow,
                    CreatedBy = currentUserId,
                    ModifiedOn = DateTime.UtcNow,
                    ModifiedBy = currentUserId,
                    Status = RecordStatus.Active,
                    StartDate = request.StartDate,
                    EndDate = request.EndDate
                };
                // The returned id is the foreign key for every batch, role row and course row that
                // follows.
                var tniId = await _repo.CreateTniAsync(tni);
                // Only courses with IsEnabled equal to 1 get a batch. A missing CourseDetails
                // list skips batch setup, as further down.
                if (!isNominationsEnabled && request.CourseDetails != null)
                {
                    // For CourseDetails whose IsEnabled values are 1, 0 and 1, two batches are
                    // made. A TNI named "Q1 Safety" and a course "First Aid" give the batch name
                    // "Q1 Safety - First Aid (System)".
                    foreach (var course in request.CourseDetails.Where(c => c.IsEnabled == 1))
                    {
                        // 1. Create batch for course
                        var batch = new CourseBatchesDBO
                        {
                            CourseId = course.CourseId,
                            BatchName = $"{request.TniName} - {course.CourseName} (System)",
                            StartDate = request.StartDate,
                            BatchStatus = CourseBatchStatus.PLANNED,
                            CreatedBy = currentUserId,
                            ModifiedBy = currentUserId,
                            CreatedOn = DateTime.UtcNow,
                            ModifiedOn = DateTime.UtcNow,
                            Status = (int)RecordStatus.Active,
                            CreatedSource = CreatedSource.System,
                            TrainingNeedIdentificationId = tniId
                        };
                        // The new id is copied onto the batch object because
                        // SendTNIBatchNotifications reads batch.Id for its BatchId field.
                        int batchId = _repo.AddCourseBatch(batch);
                        batch.Id = batchId;


                        // 2. Get sites for course
                        var sites = _repo.GetSiteIdsForCourse(course.CourseId, orgId);
                        // Site links are written only when the course has at least one site for
                        // this organisation.
                        if (sites != null && sites.Any())
                        {
                            _repo.InsertBatchSites(batchId, sites, orgId, currentUserId);
                        }

                        // 3. Get users by roles for TNI
                        var users = await new UsersRepo(_conn).GetUsersByRoles(new List<int> { orgId }, request.RoleIds);

                        // Users are looked up inside the loop with the same organisation and role
                        // ids each time, so every batch gets the same set of people. A user
                        // holding role 6 gets ParticipantType 3. Every other user gets 1,
                        // including one whose UserRoles is null. For example, roles [2, 6] give 3
                        // and roles [2] give 1.
                        var batchParticipants = users.Select(u => new BatchParticipantsDBO
                        {
                            CourseBatchesId = batchId,
                            ParticipantId = u.UserId,
                            ParticipantType = u.UserRoles == null ? 1 : u.UserRoles.Any(x => x == 6) ? 3 : 1,
                            CreatedSource = (int)CreatedSource.System,
                            CreatedOn = DateTime.UtcNow,
                            ModifiedOn = DateTime.UtcNow,
                            CreatedBy = currentUserId,
                            ModifiedBy = currentUserId,
                            CompanyName = u.CompanyName ?? null
                        }).ToList();

                        // The participant ids are read back by batch id after the bulk insert.
                        // These row ids, not user ids, are what the notification carries.
                        if (batchParticipants != null && batchParticipants.Any())
                        {
                            _repo.BulkAddBatchParticipants(batchParticipants);

                            var batchParticipantIds = _repo.GetbatchParticipantsBybatchId(batchId).Select(p => p.Id.Value).ToList();

                            // The batch was built as PLANNED above, so this call queues the
                            // participant event only when the id list is non-empty.
                            SendTNIBatchNotifications(batch, batchParticipantIds);

                        }

                    }
                }
                    // 2. ✅ Insert into TrainingNeedIdentificationRoleDBO table if roles exist
                    if (request.RoleIds != null && request.RoleIds.Any())
                {
                    // One role row is made per entry in RoleIds. Duplicate ids are not removed
                    // here. This runs in both flag modes.
                    var roleEntities = request.RoleIds.Select(roleId => new TrainingNeedIdentificationRoleDBO
                    {
                        TrainingNeedIdentificationId = tniId,
                        RoleId = roleId,
                        CreatedOn = DateTime.UtcNow,
                        ModifiedOn = DateTime.UtcNow,
                        CreatedBy = currentUserId,
                        ModifiedBy = currentUserId
                    }).ToList();

                    await _repo.InsertTniRolesAsync(roleEntities);
                }
                if (request.CourseDetails != null && request.CourseDetails.Any())
                {
                    // All course details are stored with their own IsEnabled and Remark values,
                    // including disabled ones, unlike the batch loop, which takes only enabled
                    // courses.
                    var courseEntities = request.CourseDetails.Select(course => new TrainingNeedIdentificationCourseDBO
                    {
                        TrainingNeedIdentificationId = tniId,
                        CourseId = course.CourseId,
                        IsEnabled = course.IsEnabled,
                        Remark = course.Remark,
                        CreatedOn = DateTime.UtcNow,
                        ModifiedOn = DateTime.UtcNow,
                        CreatedBy = currentUserId,
                        ModifiedBy = currentUserId
                    }).ToList();

                    await _repo.InsertTniCoursesAsync(courseEntities);
                }

                // Course names are read back from the database by TNI id. If the map has no entry
                // for this id, an empty list is used.
                var courseMappings = _repo.GetCourseNamesByTniIds(new List<int> { tniId }, orgId);

                var courseNames = courseMappings.ContainsKey(tniId) ? courseMappings[tniId] : new List<string>();

                

                var roleNames = new List<string>();
                if (request.RoleIds != null && request.RoleIds.Any())
                {
                    // Role names are fetched only when role ids were sent. Otherwise the list
                    // stays empty and Roles becomes null below.
                    roleNames = await _repo.GetRoleNamesByIds(request.RoleIds);
                }

                var remarks = new List<string>();
                if (request.CourseDetails != null)
                {
                    foreach (var course in request.CourseDetails)
                    {
                        if (!string.IsNullOrWhiteSpace(course.Remark))
                        {
                            // A remark "Needs refresher" on course "First Aid" becomes "Needs
                            // refresher" for "First Aid", with both parts in double quotes. Blank
                            // or whitespace-only remarks are skipped.
                            remarks.Add($"\"{course.Remark}\" for \"{course.CourseName}\"");
                        }
                    }
                }


                // Dates use the dd-MMM-yyyy pattern. A null EndDate stays null, and empty role,
                // course or remark lists become null rather than empty strings. Remarks are joined
                // with Environment.NewLine, one per line.
                var dto = new AuditLogTniDTO
                {
                    TniName = request.TniName,
                    Roles = roleNames.Any() ? string.Join(", ", roleNames) : null,
                    StartDate = request.StartDate.ToString("dd-MMM-yyyy"),
                    EndDate = request.EndDate?.ToString("dd-MMM-yyyy"),
                    Courses = courseNames.Any() ? string.Join(", ", courseNames) : null,
                     Remarks = remarks.Count > 0 ? string.Join(Environment.NewLine, remarks) : null
                };

                if (isNominationsEnabled)
                {
                    // Recipients come from the preferences stored for the module named "TNI" under
                    // the "TniCreated" key. If that lookup returns null or nothing, no event is
                    // queued.
                    var moduleId = new TaltetorRepo(_conn).GetModuleIdByName("TNI");

                    var userIdsToNotify = await _repo.FetchInformToUserIdsBasedOnRolesFromPreference(orgId, moduleId, "TniCreated");

                   

                    if (userIdsToNotify != null && userIdsToNotify.Any())
                    {
                       
                        // The event carries the organisation id and name, the TNI id and name, and
                        // the recipient ids serialised as a JSON string. A null organisation name
                        // is sent as an empty string.
                        var SendTniCreatedNotificationEventObject = new Event(Events.NOTIFICATION_FOR_TNI_CREATED.ToString());
                        SendTniCreatedNotificationEventObject.Add("OrganisationId", orgId);
                        SendTniCreatedNotificationEventObject.Add("OrganisationName", organisation.OrganisationName ?? "");
                        SendTniCreatedNotificationEventObject.Add("TniId", tniId);
                        SendTniCreatedNotificationEventObject.Add("TniName",request.TniName);
                        SendTniCreatedNotificationEventObject.Add("UserIds", JsonConvert.SerializeObject(userIdsToNotify));
                        LogInfo("Triggering NOTIFICATION_FOR_TNI_CREATED to NSQ", callerName: "CreateTniAsync");
                        LogInfo("NotificationEventObject: {@Object}", SendTniCreatedNotificationEventObject, "CreateTniAsync");
                        // The topic name is read from the NOTIFICATIONS_TOPIC_NAME app setting on
                        // each call.
                        NsqHelper.AddToNSQ(SendTniCreatedNotificationEventObject, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"],true);
                    }
                }
                // Only the new id is returned, wrapped in an anonymous object.
                response.Data = new
                {
                    TniId = tniId
                };
                response.Message = "TNI created successfully.";
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                // The exception is logged under this method's name, and the caller receives only a
                // generic message.
                LogError(ex, callerName: "CreateTniAsync");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }

        /// <summary>
        /// Runs the same organisation check as CreateTniAsync, then hands the whole removal to
        /// DeleteTniCompleteFlowAsync. Success depends only on the boolean that method returns.
        /// </summary>
        public async Task<BaseResponse> DeleteTniAsync( int tniId, int orgId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // A zero or negative id is rejected before any database call, leaving status Fail
                // with no HTTP code.
                if (tniId <= 0)
                {
                    response.Message = "Invalid TNI ID.";
                    return response;
                }

                var organisation = await new OrganisationRepo(_conn).GetOrgById(orgId);
                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = (int)HttpStatusCode.NotFound;
                    return response;
                }
                var preferences = await new OrganisationRepo(_conn).GetOrganisationPreferences(orgId);
                bool isNominationsEnabled = Helpers.Utils.GetValueFromPageFlags(preferences, "EnableTniNominationButton", false);
                var currentUserId = _currentUserDetails.CurentUserId;
                // The nomination flag read at creation time is passed through together with the
                // acting user id.
                bool isDeleted = await _repo.DeleteTniCompleteFlowAsync(tniId, orgId,isNominationsEnabled, currentUserId);

                // A false result keeps status Fail. The message covers both a missing TNI and a
                // failed delete, since the two cases are not told apart here.
                if (!isDeleted)
                {
                    response.Message = "Failed to delete the TNI or it does not exist.";
                    return response;
                }

                response.Status = ResponseStatus.Success;
                response.Message = "Training Need Identification and all related records have been deleted successfully.";
            }
            catch (Exception ex)
            {
                LogError(ex, callerName: "DeleteTniAsync");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }

        /// <summary>
        /// Emits at most one event per call, chosen by batch status. Batches made in CreateTniAsync
        /// are always Planned, so only the participant event fires from there.
        /// </summary>
        private void SendTNIBatchNotifications(CourseBatchesDBO batch,List<int> batchParticipantIds)
        {
            // The participant event is skipped when the list is null or empty, even for a Planned
            // batch.
            if (batchParticipantIds != null && batchParticipantIds.Any() && batch.BatchStatus == CourseBatchStatus.PLANNED)
            {
                // Participant row ids are sent as a JSON string alongside the batch id.
                var pushBatchParticipantNotificationsEventObject = new Event(Events.WHATSAPP_TO_BATCH_PARTICIPANTS.ToString());
                pushBatchParticipantNotificationsEventObject.Add("BatchParticipantIds", JsonConvert.SerializeObject(batchParticipantIds));
                pushBatchParticipantNotificationsEventObject.Add("BatchId", batch.Id);
                LogInfo("Pushing Batch Participant Notification to NSQ ", callerName: "SendTNIBatchNotifications");
                LogInfo("NotificationObject: {@Object}", pushBatchParticipantNotificationsEventObject, "SendTNIBatchNotifications");
                
                NsqHelper.AddToNSQ(pushBatchParticipantNotificationsEventObject, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"], true);
               
            }
            // Completed and stopped batches queue events that carry only the batch id and do not
            // need participant ids.
            if(batch.BatchStatus == CourseBatchStatus.COMPLETED)
            {
                var completedBatchEventObject = new Event(Events.COMPLETED_BATCH.ToString());
                completedBatchEventObject.Add("BatchId", batch.Id);
                LogInfo("Pushing Batch Completion Notification to NSQ ", callerName: "SendTNIBatchNotifications");
               
                NsqHelper.AddToNSQ(completedBatchEventObject, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"], true);
            }
            // This check is independent of the ones above, but BatchStatus holds one value, so at
            // most one of these blocks runs.
            if(batch.BatchStatus == CourseBatchStatus.STOPPED)
            {
                var StoppedBatchEventObject = new Event(Events.STOPPED_BATCH.ToString());
                StoppedBatchEventObject.Add("BatchId", batch.Id);
                LogInfo("Pushing Batch Stopped Notification to NSQ ", callerName: "SendTNIBatchNotifications");
                
                NsqHelper.AddToNSQ(StoppedBatchEventObject, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"], true);
            }
        }
    }
}

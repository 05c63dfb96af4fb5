/*
 * Updates and reads TNI records for one organisation through the shared repository `_repo` and
 * connection `_conn`. UpdateTniAsync first checks that the organisation and the TNI exist and that
 * the new name is free. It then snapshots the old name, dates, roles and courses. When the
 * organisation's nomination flag is off, it creates system batches with nominated participants for
 * newly enabled courses. It then rewrites the TNI row, replaces its roles and courses, writes an
 * audit entry built from an old/new course diff and, when the flag is on, queues a notification
 * event. GetTniByIdAsync returns the TNI with its courses and roles attached, and both methods
 * report failures through a BaseResponse instead of throwing.
 */
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Configuration;
using IncidentReporter.API.Helpers;
using Newtonsoft.Json;

namespace IncidentReporter.API.BLL
{
    public partial class CoursesBLL:BaseBLL
    {
        /// <summary>
        /// The response starts as Fail, so the early returns keep that status. Missing organisation
        /// or TNI gives HttpStatusCode 404, a name clash gives Error with no HTTP code, any caught
        /// exception gives Error with a generic message, and a full run ends in Success.
        /// </summary>
        public async Task<BaseResponse> UpdateTniAsync(TniRequestDTO request, int orgId, int tniId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                OrganisationRepo repo = new OrganisationRepo(_conn);
                OrganisationDBO organisation = await repo.GetOrgById(orgId);

                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    return response;
                }
                OrganisationPreferences organisationPreferences = await new OrganisationRepo(_conn).GetOrganisationPreferences(orgId);
                // This flag picks between two paths: batch creation below when it is false, and
                // the update notification at the end when it is true. False is passed as the third
                // argument.
                bool isNominationsEnabled = Utils.GetValueFromPageFlags(organisationPreferences, "EnableTniNominationButton", false);
                var tniDetails = await _repo.GetTniByIdAsync(orgId, tniId);
                if (tniDetails == null)
                {
                    response.Message = "TNI not found for the given Id.";
                    response.HttpStatusCode = 404;
                    return response;
                }
                if (await _repo.IsTniNameExistsAsync(orgId, request.TniName, tniId))
                {
                    response.Message = "TNI Name already exist.";
                    response.Status = ResponseStatus.Error;
                    return response;
                }
                int currentUserId = _currentUserDetails.CurentUserId;
                var tniIdsToRoles = _repo.GetCourseNamesByTniIds(new List<int> { tniId }, orgId);
                var oldCourseNames = tniIdsToRoles.ContainsKey(tniId)
                    ? tniIdsToRoles[tniId]
                    : new List<string>();
                // Role names are sorted so that the old and new role strings in the audit entry
                // list names in the same order.
                var oldRoles = await _repo.GetRolesByTniIdAsync(orgId, tniId);
                var oldRoleNames = oldRoles.Select(r => r.RoleName).OrderBy(r => r).ToList();
                // This maps course name to remark. It must be read before the course rows are soft
                // deleted, because it feeds both the old audit text and the later added, removed
                // and remark diff.
                var oldCoursesWithRemarks = await _repo.GetCoursesWithRemarksByTniId(tniId, orgId);
                var oldCourseNamesForAudit = new List<string>();
                if (oldCoursesWithRemarks != null)
                {
                    foreach (var oc in oldCoursesWithRemarks)
                    {
                        // A blank remark gives just the course name; remark "x" on course "A"
                        // gives "A (Remark: x)".
                        if (string.IsNullOrWhiteSpace(oc.Value))
                            oldCourseNamesForAudit.Add(oc.Key);
                        else
                            oldCourseNamesForAudit.Add($"{oc.Key} (Remark: {oc.Value})");
                    }
                }
                // This snapshot is taken before any write. Empty role or course lists become null
                // rather than an empty string.
                var oldTniData = new AuditLogTniDTO
                {
                    TniName = tniDetails.Name,
                    StartDate = tniDetails.StartDate.ToString("dd-MMM-yyyy"),
                    EndDate = tniDetails.EndDate?.ToString("dd-MMM-yyyy"),
                    Roles = oldRoleNames.Any() ? string.Join(", ", oldRoleNames) : null,
                    Courses = oldCourseNamesForAudit.Any() ? string.Join(", ", oldCourseNamesForAudit) : null
                };
                if (!isNominationsEnabled)
                {
                    // These are the course ids that already have a batch for this TNI. An enabled
                    // course found here gets no new batch, so saving the same TNI twice does not
                    // add a second batch for it.
                    var existingBatchCourses = _repo.GetBatchCoursesByTniId(tniId);
                    if (request.CourseDetails != null && request.CourseDetails.Any(c => c.IsEnabled==1))
                    {
                        foreach (var course in request.CourseDetails.Where(c => c.IsEnabled == 1))
                        {
                            if (!existingBatchCourses.Contains(course.CourseId))
                            {
                                // The system batch is named from the requested TNI name and the
                                // course name. It starts PLANNED on the request's start date and
                                // is linked back to this TNI.
                                CourseBatchesDBO batch = new CourseBatchesDBO()
                                {
                                    CourseId = course.CourseId,
                                    BatchName = $"{request.TniName} - {course.CourseName} (System)",
                                    StartDate = request.StartDate,
                                    BatchStatus= CourseBatchStatus.PLANNED,
                                    CreatedBy = currentUserId,
                                    ModifiedBy = currentUserId,
                                    CreatedOn = DateTime.UtcNow,
                                    ModifiedOn = DateTime.UtcNow,
                                    Status = (int)RecordStatus.Active,
                                    CreatedSource = CreatedSource.System,
                                    TrainingNeedIdentificationId = tniId
                                };
                                int batchId = _repo.AddCourseBatch(batch);
                                // The new id is stored on the object because the same batch object
                                // is passed to SendTNIBatchNotifications below.
                                batch.Id = batchId;
                                // Sites linked to the course are copied onto the batch only when
                                // there is at least one.
                                var sites = _repo.GetSiteIdsForCourse(course.CourseId,orgId);
                                if (sites != null && sites.Any())
                                {
                                    _repo.InsertBatchSites(batchId, sites, orgId,currentUserId);
                                }
                                // Users of this organisation who hold any requested role are
                                // nominated. This lookup runs again for each new batch.
                                var users = await new UsersRepo(_conn).GetUsersByRoles(new List<int> { orgId }, request.RoleIds);
                                var batchParticipants = users.Select(u => new BatchParticipantsDBO
                                {
                                    BatchId = batchId,
                                    ParticipantCourseStatus = ParticipantCourseStatus.Nominated.ToString(),
                                    UserId = u.UserId,
                                    NominatedBy = currentUserId,
                                }).ToList();
                                if (batchParticipants != null && batchParticipants.Any())
                                {
                                    _repo.BulkAddBatchParticipants(batchParticipants);
                                    // Participant ids are re-read after the bulk insert, because
                                    // the objects built above set no Id. Those ids go to the
                                    // notifications.
                                    var participantIds = _repo.GetbatchParticipantsBybatchId(batchId).Select(p => p.Id.Value).ToList();
                                    SendTNIBatchNotifications(batch, participantIds);
                                }
                            }
                        }
                    }
                    // This write is followed by the soft delete at 160 and a second insert of the
                    // same rows, so only the rows from 170 stay active. It is skipped when
                    // CourseDetails is null.
                    if (request.CourseDetails != null)
                    {
                        var trainingNeedIdentificationCourses = request.CourseDetails.Select(c => new TrainingNeedIdentificationCourseDBO
                        {
                            TrainingNeedIdentificationId = tniId,
                            CourseId = c.CourseId,
                            IsEnabled =Convert.ToInt32(c.IsEnabled),
                        }).ToList();
                        await _repo.InsertTniCoursesAsync(trainingNeedIdentificationCourses);
                    }
                }
                // The TNI row is rebuilt entirely from the request, and Status is set to Active.
                var trainingNeedIdentification = new TrainingNeedIdentificationDBO()
                {
                    Id = tniId,
                    OrganisationId = orgId,
                    Name = request.TniName,
                    CreatedOn = DateTime.UtcNow,
                    CreatedBy = currentUserId,
                    ModifiedOn = DateTime.UtcNow,
                    ModifiedBy = currentUserId,
                    Status = RecordStatus.Active,
                    StartDate = request.StartDate,
                    EndDate = request.EndDate,
                };
                await _repo.UpdateTniAsync(trainingNeedIdentification);
                // Roles are replaced, not merged. Every existing row is soft deleted first, so a
                // null or empty RoleIds leaves the TNI with no active roles.
                await _repo.SoftDeleteTniRolesByMasterId(tniId);
                if (request.RoleIds != null && request.RoleIds.Any())
                {
                    var trainingRoles = request.RoleIds.Select(x => new TrainingNeedIdentificationRoleDBO()
                    {
                        TrainingNeedIdentificationId = tniId,
                        RoleId = x,
                    }).ToList();

                    await _repo.InsertTniRolesAsync(trainingRoles);
                }
                // Courses follow the same replace pattern as roles, and this insert is the one
                // that carries each course's Remark.
                await _repo.SoftDeleteTniCoursesByMasterId(tniId);
                if (request.CourseDetails != null && request.CourseDetails.Any())
                {
                    var courseDetails = request.CourseDetails.Select(c => new TrainingNeedIdentificationCourseDBO
                    {
                        TrainingNeedIdentificationId = tniId,
                        CourseId = c.CourseId,
                        IsEnabled = Convert.ToInt32(c.IsEnabled),
                        Remark = c.Remark,
                    }).ToList();

                    await _repo.InsertTniCoursesAsync(courseDetails);
                }
                // The courses are re-read after the rewrite so that the diff compares against what
                // the store now holds.
                var newCoursesWithRemarks = await _repo.GetCoursesWithRemarksByTniId(tniId, orgId);

                // Example: old {A: "", B: "x"} and new {B: "y", C: ""} give "Added: C" here,
                // "Removed: A" below, and an updated remark "\"y\" for \"B\"".
                var addedCourses = new List<string>();
                foreach (var nc in newCoursesWithRemarks)
                {
                    if (!oldCoursesWithRemarks.Any(oc => oc.Key == nc.Key))
                    {
                        string courseDesc = string.IsNullOrWhiteSpace(nc.Value) ? nc.Key : $"{nc.Key} (Remark: {nc.Value})";
                        addedCourses.Add($"Added: {courseDesc}");
                    }
                }
                // A course counts as removed when its name no longer appears among the new
                // courses. Its old remark is kept in the text.
                var removedCourses = oldCoursesWithRemarks
                    .Where(oc => !newCoursesWithRemarks.Any(nc => nc.Key == oc.Key))
                    .Select(oc => string.IsNullOrWhiteSpace(oc.Value) ? $"Removed: {oc.Key}" : $"Removed: {oc.Key} (Remark: {oc.Value})")
                    .ToList();
                var updatedRemarks = new List<string>();
                foreach (var nc in newCoursesWithRemarks)
                {
                    var oldCourse = oldCoursesWithRemarks.FirstOrDefault(x => x.Key == nc.Key);
                    // FirstOrDefault over key/value pairs returns a pair with a null Key when
                    // nothing matches. The Key check therefore limits this to courses present both
                    // before and after, and added courses are reported only in the added list.
                    if (oldCourse.Key != null && nc.Value != oldCourse.Value)
                    {
                        updatedRemarks.Add("\"" + nc.Value + "\" for \"" + nc.Key + "\"");
                    }
                }
                // New role names are looked up from the requested ids and sorted like the old
                // ones. No roles gives an empty list, which leaves Roles null in the audit entry.
                var newRoleNames = request.RoleIds != null && request.RoleIds.Any()
                    ? (await _repo.GetRoleNamesByIds(request.RoleIds)).OrderBy(r => r).ToList()
                    : new List<string>();

                // TniName is filled only when the name changed. Dates and Roles always carry the
                // full new values. Courses holds only the added and removed entries, and Remarks
                // puts each changed remark on its own line.
                var newTniData = new AuditLogTniDTO
                {
                    TniName = request.TniName != tniDetails.Name ? request.TniName : null,
                    StartDate = request.StartDate.ToString("dd-MMM-yyyy"),
                    EndDate = request.EndDate?.ToString("dd-MMM-yyyy"),
                    Roles = newRoleNames.Any() ? string.Join(", ", newRoleNames) : null,
                    Courses = addedCourses.Any() || removedCourses.Any()
                               ? string.Join(", ", addedCourses.Concat(removedCourses))
                               : null,
                    Remarks = updatedRemarks.Count > 0
                              ? string.Join(Environment.NewLine, updatedRemarks)
                              : null
                };
                // The audit entry is written after all TNI writes and before any notification is
                // queued.
                await LogAuditAsync(tniId, AuditLogEntityType.Tni, AuditLogChangeType.Updated, oldTniData, newTniData);
                if (isNominationsEnabled)
                {
                    TaltetorRepo orepo = new TaltetorRepo(_conn);
                    // The module id is looked up by the name "TNI". The recipients are the users
                    // whose roles the organisation's preferences link to the "TniUpdated" event
                    // for that module.
                    int moduleId = orepo.GetModuleIdByName("TNI");
                    var userIds = await _repo.FetchInformToUserIdsBasedOnRolesFromPreference(orgId,moduleId, "TniUpdated");
                    // No recipients means no event is queued, and the update still reports
                    // success.
                    if (userIds != null && userIds.Any())
                    {
                        var eventObject = new Event(Events.NOTIFICATION_FOR_TNI_UPDATED.ToString());
                        eventObject.Add("OrganisationId", orgId);
                        eventObject.Add("OrganisationName", organisation.OrganisationName ?? "");
                        eventObject.Add("TniId", tniId);
                        eventObject.Add("TniName", request.TniName);
                        // The user id list travels inside the event as a JSON string, not as a
                        // list.
                        eventObject.Add("UserIds", JsonConvert.SerializeObject(userIds));
                        LogInfo("Triggering NOTIFICATION_FOR_TNI_UPDATED to NSQ", null, "UpdateTniAsync");
                        LogInfo("NotificationEventObject: {@Object}", eventObject, "UpdateTniAsync");
                        // The topic name comes from the NOTIFICATIONS_TOPIC_NAME app setting.
                        NsqHelper.AddToNSQ(eventObject, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"], true);
                    }
                }

                response.Message = "TNI updated successfully.";
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                // The exception is only logged. The caller sees a generic message whatever failed,
                // including failures after some writes have already run.
                LogError(ex, null, "UpdateTniAsync");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }
        /// <summary>
        /// This method applies the same organisation and TNI 404 checks as the update. It then
        /// loads courses and roles separately, attaches them to the fetched TNI object and returns
        /// that object as Data.
        /// </summary>
        public async Task<BaseResponse> GetTniByIdAsync(int orgId, int tniId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                OrganisationRepo repo = new OrganisationRepo(_conn);
                OrganisationDBO organisation = await repo.GetOrgById(orgId);

                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    return response;
                }
                var trainingNeedIdentification = await _repo.GetTniByIdAsync(orgId, tniId);
                if (trainingNeedIdentification == null)
                {
                    response.Message = "TNI not found for the given Id.";
                    response.HttpStatusCode = 404;
                    return response;
                }
                trainingNeedIdentification.Courses = await _repo.GetCoursesByTniIdAsync(orgId, tniId);
                trainingNeedIdentification.Roles = await _repo.GetRolesByTniIdAsync(orgId, tniId);
                response.Status = ResponseStatus.Success;
                response.Data = trainingNeedIdentification;
            }
            catch (Exception ex)
            {
                // As in the update, a caught exception is logged and turned into an Error response
                // with a generic message.
                LogError(ex, null, "GetTniByIdAsync");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;

        }
    }
}

/*
 * Updates one risk assessment of an organisation. It first checks that the organisation and the
 * record exist and validates the request, then copies the request's fields onto the stored row and
 * recomputes the risk score. The activity config, the main row, the organisation-level approvers
 * and the due date are written through one MySQL transaction on the shared `_conn`, which is
 * opened just before the transaction starts and closed in `finally` on every path. After the
 * commit it runs the status-change approvals, writes two audit records that compare the details
 * read before the writes with those read after them, and sends the submit and admin notifications.
 * Every outcome, including exceptions, comes back in the BaseResponse rather than being thrown.
 */
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using static IncidentReporter.API.BLL.RiskAssessmentBLL;

namespace IncidentReporter.API.BLL
{
    public partial class RiskAssessmentBLL : BaseBLL
    {
        /// <summary>
        /// Returns 404/Error for a missing organisation or record, the validator's own response
        /// when that response has status Error, Error when the main row update reports false, and
        /// Success with `Data` set to the re-read details otherwise.
        /// </summary>
        public async Task<BaseResponse> UpdateRiskAssessmentAsync(int orgId, int riskAssessmentId, UpdateRiskAssessmentDTO request)
        {
            // Starts as Fail and is replaced by the validator's response object at step 3, so any
            // Message or Status the validator set is carried forward until the success path
            // overwrites them.
            var response = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction transaction = null;

            try
            {
                // 1.Validate Organization
                var organisation = await new OrganisationRepo(_conn).GetOrgById(orgId);
                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404;
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                // 2. Fetch HIRA Details
                var riskAssessment = await _repo.GetRiskAssessmentDetailsById(orgId, riskAssessmentId).ConfigureAwait(false);
                // `riskAssessment` is the "before" snapshot for both audit records, so it must be
                // read before any write below.
                if (riskAssessment == null)
                {
                    response.Message = "No RiskAssessment Status found for the given Id.";
                    response.HttpStatusCode = 404;
                    response.Status = ResponseStatus.Error;
                    return response;
                }
                // The snapshot's activity config is attached here because the audit mapping and
                // `BuildAuditChecksFromConfig` later read `RiskAssessmentActivityConfig` from it.
                riskAssessment.RiskAssessmentActivityConfig = await _repo.GetRiskAssessmentActivityConfigAsync(riskAssessmentId).ConfigureAwait(false);
                // Task ids are captured before `UpdateRiskAssessmentAssociatedTasks` replaces
                // them, so the audit's previous AssociatedTasks reflects the old set.
                var existingTaskIds = await _repo.GetHiraAssociatedTaskIds(riskAssessmentId);
                response = await ValidateRiskAssessmentUpdateRequestAsync(orgId, riskAssessmentId, request).ConfigureAwait(false);
                // Only an Error status stops the update; any other status lets it continue with
                // the same response object.
                if (response.Status == ResponseStatus.Error)
                {
                    return response;
                }
                // 4. Load TalteTor integration
                int moduleId = new TaltetorRepo(_connectionString).GetMimetoModuleIdByModuleName("HIRA");

                //HIRA submit notification config to be fetched once risk assesment get created.
                var isPreference = await new OrganisationRepo(_conn).GetOrganisationPreferences(orgId).ConfigureAwait(false);
                // A null result means the submit notification at the end is skipped.
                var hiraSubmitNotificationConfig = (FetchHiraSubmitNotificationConfig(moduleId, isPreference, "HiraSubmitNotificationConfig"));

                // Title and DepartmentId are always overwritten from the request; every other
                // field below is copied only when the request sends it, so a null there keeps the
                // stored value.
                var updatedRiskAssessment = _repo.GetRiskAssessmentById(riskAssessmentId, orgId);
                updatedRiskAssessment.Title = request.Title;
                updatedRiskAssessment.DepartmentId = request.DepartmentId;
                if(request.CompanyId != null)
                    updatedRiskAssessment.CompanyId = request.CompanyId;
                if (request.NextRevisionDate != null)
                    updatedRiskAssessment.NextRevisionDate = request.NextRevisionDate;

                var fetchNextRevisionDate = false;
                if (request.RiskAssessmentStatusId != null)
                {
                    // True only when a status is sent and it differs from the stored one. For
                    // example, stored 2 and requested 5 gives true; stored 2 and requested 2 gives
                    // false. This flag also gates `ProcessRiskAssessmentStatusUpdateApprovals`
                    // after the commit.
                    fetchNextRevisionDate = updatedRiskAssessment.RiskAssessmentStatusId != request.RiskAssessmentStatusId;
                    updatedRiskAssessment.RiskAssessmentStatusId = request.RiskAssessmentStatusId;
                    if(fetchNextRevisionDate)
                    {
                        var status = _repo.GetRiskAssessmentStatus(orgId, request.RiskAssessmentStatusId.Value);
                        // Only a status whose Position is 3 recalculates the revision date. The
                        // calculated date overrides any NextRevisionDate copied from the request
                        // above.
                        if (status != null && status.Position == 3)
                        {
                            var value = await FetchIntegerHiraFlag(orgId, "SetNextHiraRevisionDays").ConfigureAwait(false);
                            // With SetNextHiraRevisionDays = 90, NextRevisionDate becomes the
                            // current UTC time plus 90 days. A null, zero or negative setting
                            // leaves the date as it was.
                            if (value != null && value > 0)
                            {
                                updatedRiskAssessment.NextRevisionDate = DateTime.UtcNow.AddDays((double)value);
                            }
                        }
                    }


                }

                if (request.RevisionNumber != null)
                    updatedRiskAssessment.RevisionNumber = request.RevisionNumber;

                if (request.AspectImpactId != null)
                    updatedRiskAssessment.AspectImpactId = request.AspectImpactId;

                // Calculate and assign RiskScore regardless of RiskAssessmentStatusId presence
                updatedRiskAssessment.RiskScore = await GetRiskScoreAsync(request.RiskAssessmentActivityConfig?.Activities,orgId);

                // The writes below that receive `transaction` become permanent only at
                // `transaction.Commit()`.
                _conn.Open(); // Open connection BEFORE creating the transaction
                transaction = _conn.BeginTransaction();

                // 6. Update RiskAssessment DBO
                await UpdateRiskAssessmentActivityConfigAsync(orgId, riskAssessmentId, request, transaction).ConfigureAwait(false);
                // The activity config is written before the main row. If the row update reports
                // false, the method returns before Commit, so that config write is not committed
                // either.
                var hiraUpdated = await _repo.UpdateRiskAssessment(updatedRiskAssessment, transaction).ConfigureAwait(false);

                if (!hiraUpdated)
                {
                    // No HttpStatusCode is set on this path, unlike the 404 paths above.
                    response.Message = "Failed to Update Risk Assessment.";
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                // `postHira` is the "after" snapshot. It becomes the response Data and the source
                // of the updated audit values.
                var postHira = await _repo.GetRiskAssessmentDetailsById(orgId, riskAssessmentId).ConfigureAwait(false);
                postHira.RiskAssessmentActivityConfig = await _repo.GetRiskAssessmentActivityConfigAsync(updatedRiskAssessment.Id).ConfigureAwait(false);

                // Organisation-level approvers are always deleted. A request with null or empty
                // Approvers therefore leaves the assessment without any.
                var deleteorgHiraApprovers = await _repo.DeleteRiskAssessmentApproversByLevelAsync(riskAssessmentId, _currentUserDetails.CurentUserId, RiskAssessmentApproverLevel.Organisation, transaction).ConfigureAwait(false);

                // 7. Insert new approvers for the updated RA
                if (request.Approvers != null && request.Approvers.Any())
                {
                    // Only approvers at the Organisation level are kept. Because of that filter,
                    // IsApproved is always true and ModifiedBy/ModifiedOn are always set for the
                    // rows built here.
                    var allApprovers = request.Approvers.Where(x => x.LevelOfApprover == RiskAssessmentApproverLevel.Organisation).Select(x => new RiskAssessmentApproverDBO
                    {
                        RiskAssessmentId = riskAssessmentId,
                        LevelOfApprover = x.LevelOfApprover,
                        LevelOfApproverString = x.LevelOfApprover.ToString(),
                        MimetoRoleId = x.MimetoRoleId,
                        UserId = x.UserId,
                        Status = RecordStatus.Active,
                        IsApproved = x.LevelOfApprover == RiskAssessmentApproverLevel.Organisation,
                        Sequence = x.Sequence,
                        CreatedBy = _currentUserDetails.CurentUserId,
                        CreatedOn = DateTime.UtcNow,
                        ModifiedBy = x.LevelOfApprover == RiskAssessmentApproverLevel.Organisation ? _currentUserDetails.CurentUserId : (int?)null,
                        ModifiedOn = x.LevelOfApprover == RiskAssessmentApproverLevel.Organisation ? DateTime.UtcNow : (DateTime?)null
                    }).ToList();

                    var insertedCount = await _repo.BulkInsertRiskAssessmentApproversAsync(allApprovers, transaction);
                    //Start sending notification from here.
                    var status = _repo.GetRiskAssessmentStatus(orgId, request.RiskAssessmentStatusId.Value);
                    // Invitations are sent only when the requested status is named "Submit" or
                    // "Submitted".
                    if (status.Name == "Submit" || status.Name == "Submitted")
                    {
                        List<RiskAssessmentApproverDBO> sect = allApprovers.Where(x => x.LevelOfApprover == RiskAssessmentApproverLevel.Organisation).ToList();
                        List<RiskAssessmentApproverDBO> deptOrgApprover = allApprovers.Where(x => x.LevelOfApprover == RiskAssessmentApproverLevel.Department && x.Sequence == 1).ToList();
                        List<int> allUsersToNotify = new List<int>();
                        if (sect.Count > 0)
                        {
                            // Users with UserId 0 or below are skipped, so entries without a user
                            // do not receive a notification.
                            allUsersToNotify = sect.Where(a => a.UserId > 0).Select(a => a.UserId).ToList();
                        }
                        else if (deptOrgApprover.Count > 0)
                        {
                            allUsersToNotify = deptOrgApprover.Where(a => a.UserId > 0).Select(a => a.UserId).ToList();
                        }
                        if (allUsersToNotify.Count > 0)
                        {
                            // Duplicates are removed so that each user gets one invitation. For
                            // example, [7, 7, 9] becomes [7, 9].
                            var distinctAPerons = allUsersToNotify.Distinct().ToList();
                            await SendApprovalInvitationNotificationAsync(distinctAPerons, updatedRiskAssessment.Id, orgId).ConfigureAwait(false);
                        }
                    }
                    //End
                }

                // 7.1. Update or Insert Risk Assessment Associated Tasks.
                if (request.TaskIds != null && request.TaskIds.Any())
                    await _repo.UpdateRiskAssessmentAssociatedTasks(updatedRiskAssessment.Id, request.TaskIds);

                if (request.DueDate != null && request.DueDate.HasValue)
                {
                    // The row object is updated after the repository call so that later code sees
                    // the new due date.
                    await _repo.UpdateRiskAssessmentDueDate(riskAssessmentId, request.DueDate, _currentUserDetails.CurentUserId, transaction).ConfigureAwait(false);
                    updatedRiskAssessment.DueDate = request.DueDate.Value;
                }

                // 8 Save reminders for Risk Assessment
                // 8.1 Update RiskAssessment Reminders
                if (request.RemindersConfig != null)
                {

                    // An empty list deletes both the existing reminders and their status rows. A
                    // null RemindersConfig leaves them untouched. For example, [] clears the
                    // reminders, while an omitted field keeps them.
                    if (request.RemindersConfig.Count > 0)
                    {
                        _logger.Info("[RISK ASSESSMENT] Updating risk assessment reminders");
                        await UpdateRiskAssessmentRemindersAsync(request, updatedRiskAssessment, transaction);

                    }
                    else
                    {
                        _logger.Info("[RISK ASSESSMENT] No reminders provided. Deleting existing reminders for risk assessment: {RiskAssessmentId}", updatedRiskAssessment.Id);
                        await _repo.DeleteRiskAssessmentRemindersById(updatedRiskAssessment.Id);
                        await _repo.DeleteRiskAssessmentReminderStatusById(updatedRiskAssessment.Id);
                    }

                }
                else
                {
                    // 8.2 No reminders provided – skip
                    _logger.Info("[RISK ASSESSMENT] No reminder config present in request. Skipping reminder update.");
                }
                // 7. Commit transaction
                transaction.Commit();
                // These approvals run after the commit. A returned status replaces the status id
                // and name in `postHira`, so the response and audit show the status that results.
                if (fetchNextRevisionDate)
                {
                    var status = await ProcessRiskAssessmentStatusUpdateApprovals(orgId, riskAssessmentId, request.RiskAssessmentStatusId.Value).ConfigureAwait(false);
                    if (status != null)
                    {
                        postHira.RiskAssessmentStatusId = status.Id;
                        postHira.RiskAssessmentStatusName = status.Name;
                    }
                }
                // Activities of both snapshots are mapped so that date and time check values can
                // be compared position by position below.
                var previousOrgActivity = MapToAuditActivities(riskAssessment.RiskAssessmentActivityConfig.Activities);
                var currentOrgActivity = MapToAuditActivities(postHira.RiskAssessmentActivityConfig.Activities);

                // The organisation's time zone is used to render datetime and time check values as
                // local strings.
                var timeZone = new OrganisationRepo(_conn).GetTimeZoneByOrgId(orgId);

                // The previous task names come from the ids captured before the update. The
                // updated task names come from `request.TaskIds` as sent.
                var previous = new AuditLogRiskAssessmentDTO
                {
                    SiteName = riskAssessment.SiteName,
                    HiraType = riskAssessment.RiskAssessmentTypeName,
                    HiraName = riskAssessment.Title,
                    CompanyName = riskAssessment.CompanyName,
                    DepartmentName = riskAssessment.DepartmentName,
                    NextRevisionDate = riskAssessment.NextRevisionDate.ToString(),
                    HiraStatus = riskAssessment.RiskAssessmentStatusName,
                    RevisionNumber = riskAssessment.RevisionNumber,
                    AssociatedTasks = _repo.GetTaskNames(orgId, existingTaskIds),
                };
                var updated = new AuditLogRiskAssessmentDTO
                {
                    SiteName = postHira.SiteName,
                    HiraType = postHira.RiskAssessmentTypeName,
                    HiraName = postHira.Title,
                    CompanyName = postHira.CompanyName,
                    DepartmentName = postHira.DepartmentName,
                    NextRevisionDate = postHira.NextRevisionDate.ToString(),
                    HiraStatus = postHira.RiskAssessmentStatusName,
                    RevisionNumber = postHira.RevisionNumber,
                    AssociatedTasks = _repo.GetTaskNames(orgId, request.TaskIds),
                };
                // The value is reformatted only when it differs from the previous one. It is
                // parsed back from its `ToString` text and then rendered by
                // `DateConversionHelper`, while the previous value keeps its raw `ToString` form.
                if (updated.NextRevisionDate != null && updated.NextRevisionDate != previous.NextRevisionDate)
                {
                    DateTime date = DateTime.Parse(updated.NextRevisionDate);
                    updated.NextRevisionDate = DateConversionHelper.ConvertDateToString(date);
                }

                // Activities are paired by index, and the extra items of the longer list are not
                // compared. For example, 3 current and 2 previous activities compare only the
                // first 2. The same rule applies to sub-activities, sections and checks below.
                int count = Math.Min(currentOrgActivity.Count, previousOrgActivity.Count);
                for (int i = 0; i < count; i++)
                {
                    var prevActivity = currentOrgActivity[i];
                    var curActivity = previousOrgActivity[i];

                    if (prevActivity?.SubActivities != null && curActivity?.SubActivities != null)
                    {
                        int subCount = Math.Min(prevActivity.SubActivities.Count, curActivity.SubActivities.Count);
                        for (int j = 0; j < subCount; j++)
                        {
                            var prevSub = prevActivity.SubActivities[j];
                            var curSub = curActivity.SubActivities[j];

                            // The "Sections" token of each sub-activity's JSON Configuration is
                            // converted to a typed list. A missing Configuration or key yields
                            // null, and that pair is skipped.
                            var prevSections = prevSub?.Configuration?["Sections"]?.ToObject<List<RiskAssessmentSection>>();
                            var curSections = curSub?.Configuration?["Sections"]?.ToObject<List<RiskAssessmentSection>>();

                            if (prevSections != null && curSections != null)
                            {
                                int sectionCount = Math.Min(prevSections.Count, curSections.Count);
                                for (int l = 0; l < sectionCount; l++)
                                {
                                    var prevSection = prevSections[l];
                                    var curSection = curSections[l];

                                    if (prevSection?.Checks != null && curSection?.Checks != null)
                                    {
                                        int checkCount = Math.Min(prevSection.Checks.Count, curSection.Checks.Count);
                                        for (int k = 0; k < checkCount; k++)
                                        {
                                            var prevCheck = prevSection.Checks[k];
                                            var curCheck = curSection.Checks[k];

                                            if (prevCheck != null)
                                            {
                                                // A changed datetime value is replaced by a
                                                // local-time string in the organisation's zone. The
                                                // cast requires the value to hold a DateTime.
                                                if (prevCheck.Type == "datetime" && prevCheck.Value != null)
                                                {
                                                    if (!object.Equals(prevCheck.Value, curCheck?.Value))
                                                    {
                                                        prevCheck.Value = DateConversionHelper.ConvertDateTimeToLocalString((DateTime)prevCheck.Value, timeZone);
                                                    }
                                                }

                                                // A changed date value is replaced by the date-only
                                                // string from `ConvertDateToString`.
                                                if (prevCheck.Type == "date" && prevCheck.Value != null)
                                                {
                                                    if (!object.Equals(prevCheck.Value, curCheck?.Value))
                                                    {
                                                        DateTime date = (DateTime)prevCheck.Value;
                                                        prevCheck.Value = DateConversionHelper.ConvertDateToString(date);
                                                    }
                                                }

                                                // A changed time value is converted only when its
                                                // string passes `IsValidTimeSpan`; otherwise it is
                                                // left as it is.
                                                if (prevCheck.Type == "time" && prevCheck.Value != null)
                                                {
                                                    if (!object.Equals(prevCheck.Value, curCheck?.Value))
                                                    {
                                                        // Ensure value is in TimeSpan format before conversion
                                                       
                                                            if (DateConversionHelper.IsValidTimeSpan((string)prevCheck.Value))
                                                            {
                                                                prevCheck.Value = DateConversionHelper.ConvertTimeToLocalString((string)prevCheck.Value, timeZone);
                                                            }
                                                        
                                                    }
                                                }
                                            }

                                        }
                                    }
                                }
                            }
                        }
                    }

                }

                // Records the field-level change of the assessment with the optional comment from
                // the request.
                await LogAuditAsync(riskAssessmentId, AuditLogEntityType.RiskAssessment, AuditLogChangeType.Updated, previous, updated, 
                   request.CommentRequest?.Comment
                );
                // The second audit record stores the check values of the old and new activity
                // configs.
                var oldChecks = BuildAuditChecksFromConfig(riskAssessment.RiskAssessmentActivityConfig);
                var newChecks = BuildAuditChecksFromConfig(postHira.RiskAssessmentActivityConfig);
                var userDetails = await new UsersRepo(_connectionString).GetUserDetailsAsync(_currentUserDetails.CurentUserId, orgId);
                var userDetailForAllUsers = await new UsersRepo(_connectionString).GetUserDetailsAsync(_currentUserDetails.CurentUserId, orgId);
                var mimetoRoles = new UsersRepo(_connectionString).GetUserMimetoRoleByUserIdOrgId(_currentUserDetails.CurentUserId, orgId)
                   .Where(r => r.MimetoRoleId != null)
                   .Select(r => (int)r.MimetoRoleId)
                   .ToList();
                // The first non-null role of the current user in the organisation is used, or null
                // when the user has none.
                var mimetoRoleId = mimetoRoles.Count > 0 ? mimetoRoles.First() : (int?)null;

                // Files attached to sections in the request's activity config go into the
                // transition history of the audit record.
                var commentMeta = ExtractCommentFromActivityConfig(request.RiskAssessmentActivityConfig);
                var sectionFiles = commentMeta.SectionFiles;

                var workflowTransitionData = new AuditLogTransitionHistoryDbo
                {
                    StateName = "", // optional
                    WorkflowStateId = null,
                    StateTypeId = null,
                    Trigger = "",
                    UserId = _currentUserDetails.CurentUserId,
                    UserName = userDetailForAllUsers?.DisplayName,
                    UserMimetoRoleId = mimetoRoleId,
                    TransitionedAt = DateTime.UtcNow,
                    CreatedByPicture = userDetailForAllUsers?.Photo,
                    SectionFiles = sectionFiles
                };

                var newAuditLog = new AuditLogRecordsDbo
                {
                    ModuleId = moduleId,
                    EntityId = riskAssessmentId,
                    OrganisationId = orgId,
                    OldValue = new AuditLogRiskAssessmentAuditDbo { Checks = oldChecks },
                    NewValue = new AuditLogRiskAssessmentAuditDbo { Checks = newChecks },
                    CreatedBy = _currentUserDetails.CurentUserId,
                    CreatedByName = userDetails?.DisplayName,
                    CreatedOn = DateTime.UtcNow,
                    TransitionHistoryData = workflowTransitionData
                };

                await new AuditLogHistoryRepo(_conn).InsertAuditLogRecordAsync(newAuditLog);

                // 11. Return Updated Risk Assessment
                response.Data = new Data<RiskAssessmentResponseDTO>(postHira);

                // 12. Post-Submit Notification
                var statusPostHira = _repo.GetRiskAssessmentStatus(orgId, request.RiskAssessmentStatusId.Value);
                // The admin is notified for the statuses "Submit", "Submitted" and "Published".
                if (statusPostHira.Name == "Submit" || statusPostHira.Name == "Submitted" || statusPostHira.Name == "Published")
                {
                    await NotifyAdminOnHiraModification(orgId, postHira);
                }
                if (hiraSubmitNotificationConfig != null)
                {
                    await SendRiskAssessmentSubmitNotification(hiraSubmitNotificationConfig, postHira);
                }
                response.Message = "Risk Assessment Updated successfully.";
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                // Exceptions thrown after the commit, such as those from audit or notification
                // steps, also end here. An Error response therefore does not always mean the
                // update was discarded.
                response.Message = ex.Message;
                response.Status = ResponseStatus.Error;
                _logger.Error(ex);
            }
            finally
            {
                // Closing the connection rolls back any transaction that was not committed.
                _conn.Close();
            }

            return response;
        }
    }
}

/*
 * Applies a user's comment and/or requested status change to a work permit and returns the
 * resulting history entry. The single method first checks that the organisation and the permit
 * exist and loads the permit's current status. It then branches on the requested status's
 * position: approval, partial approval, clarification, extension approval, or a direct status set.
 * Each branch computes the new status and records approver sign-offs, clarifications or extension
 * times along the way. Finally it writes one combined history row, updates the status, sends
 * notifications for the new state and sets the permit's approved flag, turning any exception into
 * an Error response.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Repositories;
using Newtonsoft.Json;
using IncidentReporter.DAL.Models;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace IncidentReporter.API.BLL
{
    public partial class WorkPermitBLL : BaseBLL
    {

        /// <summary>
        /// The request may carry a Comment, a StatusId, or both. ApproverLevel and Sequence choose
        /// which approver row the current user is matched to, and ClarificationId marks a comment
        /// as the answer to an existing clarification. On success, Data holds the permit id and the
        /// list of history rows that were inserted.
        /// </summary>
        public async Task<BaseResponse> AddWorkPermitCommentAsync(int orgId, int workPermitId, CreateWorkPermitCommentRequestDTO createWorkPermitCommentRequest)
        {
            // The response starts as Fail. Every early exit overwrites it with Error, and Success
            // is set only after all writes and notifications have completed.
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {

                // The organisation is loaded through a separate OrganisationRepo on the shared
                // _conn, and only its existence is checked. A missing organisation returns Error
                // with HTTP 404.
                var org = await new OrganisationRepo(_conn).GetOrgById(orgId);

                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.Status = ResponseStatus.Error;
                    response.HttpStatusCode = (int)HttpStatusCode.NotFound;

                    return response;
                }

                // The permit lookup is scoped by orgId, so an id that belongs to another
                // organisation comes back null and is reported as not found.
                var workPermit = await _repo.GetWorkPermitById(orgId, workPermitId).ConfigureAwait(false);
                if (workPermit == null)
                {
                    response.Message = "Work Permit Not Found";
                    response.Status = ResponseStatus.Error;
                    response.HttpStatusCode = (int)HttpStatusCode.NotFound;
                    return response;
                }
                // currentUserId is the actor in every audit field and the key for matching
                // approver rows. dateTimeNow is one timestamp shared by all history rows built in
                // this call, while notifications are passed a fresh DateTime.UtcNow.
                var currentUserId = _currentUserDetails.CurentUserId;
                var dateTimeNow = DateTime.UtcNow;
                WorkPermitApproverDBO approver = null;
                WorkPermitHistoryDBO statusHistory = null;
                WorkPermitHistoryDBO commentHistory = null;
                // An empty or null Comment counts as no comment. A request with neither a comment
                // nor a StatusId passes through every step without writing anything and still
                // returns Success with an empty history list.
                bool isComment = !string.IsNullOrEmpty(createWorkPermitCommentRequest.Comment);
                bool isStatusChange = createWorkPermitCommentRequest.StatusId != null;

                // currentStatus is the baseline for the whole method. Each branch compares the
                // computed newStatus against its Position to decide whether to write status
                // history, update the permit and send notifications.
                var currentStatus = _repo.GetWorkPermitStatusById(workPermit.WorkPermitStatusId,orgId);
                WorkPermitStatusDBO newStatus = null;

                if (isStatusChange)
                {
                    // The requested status is resolved within the organisation. An unknown id
                    // stops processing with Error before anything is written.
                    var requestedStatus = _repo.GetWorkPermitStatusById(createWorkPermitCommentRequest.StatusId.Value, orgId);
                    if (requestedStatus is null)
                    {
                        response.Message = "Work Permit Status Not Found";
                        response.Status = ResponseStatus.Error;
                        return response;
                    }

                    // Branches are chosen by the status row's Position matched against
                    // WorkPermitStatusEnum, not by Id, so each organisation's status rows map onto
                    // the workflow through their positions.
                    if (requestedStatus.Position == (int)WorkPermitStatusEnum.Approve)
                    {
                        //Mark Approver As Signed
                        approver = null;
                        // When both ApproverLevel and Sequence are given, the exact approver row
                        // is fetched; otherwise the row is found from the user alone. Only a
                        // level-one approver is marked approved here, and that also notifies the
                        // permit's creator.
                        if (createWorkPermitCommentRequest.ApproverLevel != null && createWorkPermitCommentRequest.Sequence != null)
                            approver = _repo.GetApproverByLevelSequenceUserId(currentUserId, createWorkPermitCommentRequest.ApproverLevel.Value, createWorkPermitCommentRequest.Sequence.Value, workPermitId, orgId);
                        else
                            approver = _repo.GetApproverById(currentUserId, workPermitId, orgId);
                        if (approver != null && approver.ApproverLevel == ApproverLevel.LevelOne)
                        {
                            _repo.MarkApproverAsApproved(approver.Id, workPermitId, orgId, currentUserId);

                            await SendWorkPermitApprovedInformToCreatorNotificationAsync(approver.UserId, workPermitId, orgId, DateTime.UtcNow).ConfigureAwait(false);
                        }

                        // Any pending clarification on the permit caps the outcome at
                        // PartiallyApprove, even if every approver has signed.
                        var clarifications = await _repo.GetPendingClarificationsByWorkPermitId(workPermitId).ConfigureAwait(false);
                        newStatus = clarifications.Count == 0 ? _repo.GetWorkPermitStatusByOrgIdAndPosition(orgId, (int)WorkPermitStatusEnum.Approve) : _repo.GetWorkPermitStatusByOrgIdAndPosition(orgId, (int)WorkPermitStatusEnum.PartiallyApprove);

                        // Example: with 3 level-one approvers of whom 2 have approved,
                        // approvalStatus is PartiallyApprove, and it becomes Approve once all 3
                        // have. With zero level-one approvers, 0 == 0 also yields Approve.
                        var approversLevel1 = _repo.GetApproversByLevelAndWorkPermitId(workPermitId, orgId, ApproverLevel.LevelOne);
                        int totalApprovers = approversLevel1.Count();
                        int totalApproved = approversLevel1.Count(a => a.IsApproved);



                        var approvalStatus = (totalApprovers == totalApproved ? _repo.GetWorkPermitStatusByOrgIdAndPosition(orgId, (int)WorkPermitStatusEnum.Approve) : _repo.GetWorkPermitStatusByOrgIdAndPosition(orgId, (int)WorkPermitStatusEnum.PartiallyApprove));
                        // newStatus stays Approve only when both checks agree: there are no
                        // pending clarifications and every level-one approver has approved. For
                        // example, 3 of 3 approved but 1 clarification pending gives
                        // PartiallyApprove.
                        if (approvalStatus.Position == (int)WorkPermitStatusEnum.Approve && newStatus.Position == (int)WorkPermitStatusEnum.Approve)
                        {
                            newStatus = _repo.GetWorkPermitStatusByOrgIdAndPosition(orgId, (int)WorkPermitStatusEnum.Approve);
                        }
                        else
                        {
                            newStatus = _repo.GetWorkPermitStatusByOrgIdAndPosition(orgId, (int)WorkPermitStatusEnum.PartiallyApprove);
                        }



                        // A level-two stage exists when any active level-two approver is attached.
                        // Once level one is complete, the level-one signer's call notifies the
                        // first level-two approvers (sequence 1), and the permit is held at
                        // PartiallyApprove instead of Approve.
                        var l2Approvers = _repo.GetApproversByWorkPermitId(workPermitId, orgId);
                        if (l2Approvers.Where(a => a.ApproverLevel == ApproverLevel.LevelTwo && a.Status == RecordStatus.Active).ToList().Count > 0 && newStatus.Position == (int)WorkPermitStatusEnum.Approve)
                        {
                            if (approver != null && approver.ApproverLevel == ApproverLevel.LevelOne)
                            {
                                await SendNotificationToNextL2Approvers(workPermitId, orgId, 1).ConfigureAwait(false);
                            }

                            // Only a level-two approver who sends a Sequence hands the decision to
                            // ProcessWorkPermitNextApproversAsync, whose returned status replaces
                            // the PartiallyApprove set just above.
                            newStatus = _repo.GetWorkPermitStatusByOrgIdAndPosition(orgId, (int)WorkPermitStatusEnum.PartiallyApprove);
                            if (createWorkPermitCommentRequest.Sequence != null && approver != null && approver.ApproverLevel == ApproverLevel.LevelTwo)
                            {
                                //Process Next NEAR ME Approver
                                newStatus = await ProcessWorkPermitNextApproversAsync(orgId, workPermitId, createWorkPermitCommentRequest.Sequence.Value, requestedStatus).ConfigureAwait(false);
                            }
                        }

                        // Status history is built only when the computed position differs from the
                        // current one. A second partial approval while already PartiallyApprove
                        // therefore adds no status line.
                        if (newStatus != null && newStatus.Position != currentStatus.Position)
                        {
                            //Adding Status Change History
                            statusHistory = new WorkPermitHistoryDBO()
                            {
                                EntityId = workPermitId,
                                EntityType = IncidentReporter.DAL.Models.WorkPermitCommentEntityType.WorkPermit,
                                StatusId = newStatus.Id,
                                Comment = $@"Status has been updated to {newStatus.PastTenseName}",
                                CreatedBy = currentUserId,
                                ModifiedBy = currentUserId,
                                CreatedOn = dateTimeNow,
                                ModifiedOn = dateTimeNow,
                                Status = RecordStatus.Active
                            };
                        }
                    }
                    else if (requestedStatus.Position == (int)WorkPermitStatusEnum.PartiallyApprove)
                    {
                        // In the PartiallyApprove branch, newStatus is set only for a level-two
                        // approver who sends a Sequence. In every other case it stays null, so the
                        // permit's status is untouched and at most the comment is recorded.
                        if (createWorkPermitCommentRequest.ApproverLevel != null && createWorkPermitCommentRequest.Sequence != null)
                            approver = _repo.GetApproverByLevelSequenceUserId(currentUserId, createWorkPermitCommentRequest.ApproverLevel.Value, createWorkPermitCommentRequest.Sequence.Value, workPermitId, orgId);
                        else
                            approver = _repo.GetApproverById(currentUserId, workPermitId, orgId);
                        if (createWorkPermitCommentRequest.Sequence != null && approver != null && approver.ApproverLevel == ApproverLevel.LevelTwo)
                        {
                            //Process Next NEAR ME Approver
                            newStatus = await ProcessWorkPermitNextApproversAsync(orgId, workPermitId, createWorkPermitCommentRequest.Sequence.Value, requestedStatus).ConfigureAwait(false);
                        }
                    }
                    else if (requestedStatus.Position == (int)WorkPermitStatusEnum.Clarify)
                    {
                        // The clarify branch matches the approver by user alone and ignores any
                        // ApproverLevel or Sequence in the request.
                        approver = _repo.GetApproverById(currentUserId, workPermitId, orgId);

                        // This branch compares status Ids, while the other branches compare
                        // Positions. A Clarify request on a permit already in Clarify just records
                        // the comment.
                        if (requestedStatus.Id != currentStatus.Id)
                        {
                            newStatus = requestedStatus;

                            statusHistory = new WorkPermitHistoryDBO()
                            {
                                EntityId = workPermitId,
                                EntityType = IncidentReporter.DAL.Models.WorkPermitCommentEntityType.WorkPermit,
                                StatusId = newStatus.Id,
                                Comment = $@"Status has been updated to {newStatus.PastTenseName}",
                                CreatedBy = currentUserId,
                                ModifiedBy = currentUserId,
                                CreatedOn = dateTimeNow,
                                ModifiedOn = dateTimeNow,
                                Status = RecordStatus.Active
                            };
                        }

                        // Clarification records are created or answered only when there is comment
                        // text. A Clarify request without a comment only changes the status.
                        if (isComment)
                        {
                            // Added/sending by creator
                            if (workPermit.CreatedBy == currentUserId)
                            {
                                // When the creator sends no ClarificationId, a new clarification
                                // is raised only if the creator also has an approver row on the
                                // permit; otherwise nothing is stored here. When a ClarificationId
                                // is present, the comment is treated as an answer.
                                if (createWorkPermitCommentRequest.ClarificationId == null && (createWorkPermitCommentRequest.ClarificationId == null || createWorkPermitCommentRequest.ClarificationId < 1))
                                {
                                    if (approver != null)
                                    {
                                        //New Clarification
                                        var newClarification = new WorkPermitClarificationDBO()
                                        {
                                            WorkPermitId = workPermitId,
                                            ApproverId = approver.Id,
                                            UserId = currentUserId,
                                            Clarification = createWorkPermitCommentRequest.Comment,
                                            ClarificationStatus = WorkPermitClarificationStatusEnum.Pending,
                                            ClarificationStatusString = WorkPermitClarificationStatusEnum.Pending.ToString(),
                                            CreatedBy = currentUserId,
                                            ModifiedBy = currentUserId,
                                            CreatedOn = dateTimeNow,
                                            ModifiedOn = null,
                                            Status = RecordStatus.Active
                                        };
                                        newClarification.Id = _repo.InsertWorkPermitClarification(newClarification);
                                        await SendNotificationToWorkPermitCreatorForClarification(workPermitId, orgId, currentUserId, newClarification.Clarification).ConfigureAwait(false);
                                    }
                                }
                                else
                                {
                                    // The clarification must exist and belong to this permit.
                                    // Otherwise the call stops with Error, although a status
                                    // change from this branch has not yet been written.
                                    var currentClarification = await _repo.GetClarificationById(createWorkPermitCommentRequest.ClarificationId.Value).ConfigureAwait(false);
                                    if (currentClarification == null || currentClarification.WorkPermitId != workPermitId)
                                    {
                                        response.Message = "Invalid Clarification.";
                                        response.Status = ResponseStatus.Error;
                                        return response;
                                    }
                                    // Only the answer, the Clarified state and the modification
                                    // audit fields are filled in, for the update keyed by
                                    // ClarificationId. The answer notification goes to the user
                                    // who raised the clarification, using its stored question
                                    // text.
                                    var clarificationToAdd = new WorkPermitClarificationDBO()
                                    {
                                        Answer = createWorkPermitCommentRequest.Comment,
                                        ClarificationStatus = WorkPermitClarificationStatusEnum.Clarified,
                                        ClarificationStatusString = WorkPermitClarificationStatusEnum.Clarified.ToString(),
                                        ModifiedBy = currentUserId,
                                        ModifiedOn = dateTimeNow
                                    };
                                    _repo.UpdateWorkPermitClarification(createWorkPermitCommentRequest.ClarificationId.Value, clarificationToAdd);
                                    await SendNotificationToWorkPermitApproverForClarificationAnswer(workPermitId, orgId, currentClarification.UserId, currentClarification.Clarification, createWorkPermitCommentRequest.Comment).ConfigureAwait(false);
                                }
                            }
                            else
                            {
                                // When a user who is not the creator raises a clarification and
                                // has an approver row, that row's Id is stored as ApproverId.
                                // Without a row, the user's own id is stored in ApproverId
                                // instead. Both paths notify the creator.
                                if (approver != null)
                                {
                                    //New Clarification
                                    var newClarification = new WorkPermitClarificationDBO()
                                    {
                                        WorkPermitId = workPermitId,
                                        ApproverId = approver.Id,
                                        UserId = currentUserId,
                                        Clarification = createWorkPermitCommentRequest.Comment,
                                        ClarificationStatus = WorkPermitClarificationStatusEnum.Pending,
                                        ClarificationStatusString = WorkPermitClarificationStatusEnum.Pending.ToString(),
                                        CreatedBy = currentUserId,
                                        ModifiedBy = currentUserId,
                                        CreatedOn = dateTimeNow,
                                        ModifiedOn = null,
                                        Status = RecordStatus.Active
                                    };
                                    newClarification.Id = _repo.InsertWorkPermitClarification(newClarification);
                                    await SendNotificationToWorkPermitCreatorForClarification(workPermitId, orgId, currentUserId, newClarification.Clarification).ConfigureAwait(false);
                                }
                                else
                                {
                                    //New Clarification
                                    var newClarification = new WorkPermitClarificationDBO()
                                    {
                                        WorkPermitId = workPermitId,
                                        ApproverId = currentUserId,
                                        UserId = currentUserId,
                                        Clarification = createWorkPermitCommentRequest.Comment,
                                        ClarificationStatus = WorkPermitClarificationStatusEnum.Pending,
                                        ClarificationStatusString = WorkPermitClarificationStatusEnum.Pending.ToString(),
                                        CreatedBy = currentUserId,
                                        ModifiedBy = currentUserId,
                                        CreatedOn = dateTimeNow,
                                        ModifiedOn = null,
                                        Status = RecordStatus.Active
                                    };
                                    newClarification.Id = _repo.InsertWorkPermitClarification(newClarification);
                                    await SendNotificationToWorkPermitCreatorForClarification(workPermitId, orgId, currentUserId, newClarification.Clarification).ConfigureAwait(false);
                                }
                            }

                            approver = null;
                        }
                        
                    }
                    else if (requestedStatus.Position == (int)WorkPermitStatusEnum.ExtensionApprove)
                    {
                        // Extension approval acts on the permit's latest active extension. Without
                        // one, the call returns Error before any change.
                        var activeExtension = await _repo.GetLastActiveWorkPermitExtensionId(workPermitId).ConfigureAwait(false);
                        if (!activeExtension.HasValue || !activeExtension.HasValue)
                        {
                            response.Message = "No Active Extension Present for Given Work Permit";
                            response.Status = ResponseStatus.Error;
                            return response;
                        }

                        // Whether extensions need approvers comes from the organisation's
                        // PageFlags JSON, a list of objects. The first object with a non-null
                        // "ExtensionApprovers" key decides. A missing key is logged (moduleId is
                        // used only in that message) and treated as false.
                        var optionalModules = await new OrganisationRepo(_conn).GetOrganisationPreferences(orgId);
                        var jToken = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>
                            (optionalModules.PageFlags);
                        int moduleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Work Permit");
                        var key = "ExtensionApprovers";
                        var config = jToken.FirstOrDefault(c => c.ContainsKey(key) && c[key] != null);
                        if (config == null)
                            LogInfo($"Configuration '{key}' not found for module {moduleId}");

                        // Convert.ToBoolean turns values such as true or "true" into true. When
                        // the result is false, the extension is approved at once, with no approver
                        // bookkeeping.
                        bool approversNeedToApprove = config != null ? Convert.ToBoolean(config[key]) : false;
                        if (approversNeedToApprove)
                        {
                            //Mark Extension Approver As Signed
                            WorkPermitExtensionApproverDBO extensionApprover = _repo.GetExtensionApproverById(currentUserId, workPermitId, orgId, activeExtension.Value);
                            // Only an extension approver row with Sequence 0 is marked approved
                            // and triggers the creator notification. Rows at other sequences go
                            // through the level-two path below.
                            if (extensionApprover != null && extensionApprover.Sequence == 0)
                            {
                                _repo.MarkExtensionApproverAsApproved(extensionApprover.Id, workPermitId, orgId, currentUserId, activeExtension.Value);
                                await SendExtensionWorkPermitApprovedInformToCreatorNotificationAsync(extensionApprover.UserId, workPermitId, orgId, DateTime.UtcNow).ConfigureAwait(false);
                            }

                            // The rule is the same as for permit approval. Example: 1 of 2
                            // level-one extension approvers approved gives
                            // ExtensionPartiallyApprove, and 2 of 2 gives ExtensionApprove.
                            var extensionApprovers = _repo.GetExtensionApproversByLevelAndWorkPermitId(workPermitId, orgId, ApproverLevel.LevelOne, activeExtension.Value);

                            int totalApprovers = extensionApprovers.Count();
                            int totalApproved = extensionApprovers.Count(a => a.IsApproved);



                            newStatus = totalApprovers == totalApproved ? _repo.GetWorkPermitStatusByOrgIdAndPosition(orgId, (int)WorkPermitStatusEnum.ExtensionApprove) : _repo.GetWorkPermitStatusByOrgIdAndPosition(orgId, (int)WorkPermitStatusEnum.ExtensionPartiallyApprove);



                            var l2Approvers = _repo.GetExtensionApproversByWorkPermitId(workPermitId, orgId, activeExtension.Value);
                            // If any active level-two extension approver exists, a complete level
                            // one is held at ExtensionPartiallyApprove. Here any request carrying
                            // a Sequence hands the decision to
                            // ProcessWorkPermitExtensionNextApproversAsync, without checking the
                            // approver's level.
                            if (l2Approvers.Where(a => a.ApproverLevel == ApproverLevel.LevelTwo && a.Status == RecordStatus.Active).ToList().Count > 0 && newStatus.Position == (int)WorkPermitStatusEnum.ExtensionApprove)
                            {
                                if (extensionApprover != null && extensionApprover.Sequence == 0)
                                {
                                    await SendExtensionNotificationToNextL2Approvers(workPermitId, orgId, 1).ConfigureAwait(false);
                                }

                                newStatus = _repo.GetWorkPermitStatusByOrgIdAndPosition(orgId, (int)WorkPermitStatusEnum.ExtensionPartiallyApprove);
                                if (createWorkPermitCommentRequest.Sequence != null)
                                {
                                    //Process Next NEAR ME Approver
                                    newStatus = await ProcessWorkPermitExtensionNextApproversAsync(orgId, workPermitId, createWorkPermitCommentRequest.Sequence.Value, activeExtension.Value).ConfigureAwait(false);
                                }
                            }
                        }
                        else
                            newStatus = _repo.GetWorkPermitStatusByOrgIdAndPosition(orgId, (int)WorkPermitStatusEnum.ExtensionApprove);

                        if (newStatus != null && newStatus.Position != currentStatus.Position)
                        {
                            //Adding Status Change History
                            statusHistory = new WorkPermitHistoryDBO()
                            {
                                EntityId = workPermitId,
                                EntityType = IncidentReporter.DAL.Models.WorkPermitCommentEntityType.WorkPermit,
                                StatusId = newStatus.Id,
                                Comment = $@"Status has been updated to {newStatus.PastTenseName}",
                                CreatedBy = currentUserId,
                                ModifiedBy = currentUserId,
                                CreatedOn = dateTimeNow,
                                ModifiedOn = dateTimeNow,
                                Status = RecordStatus.Active
                            };
                        }

                        // The extension row's status is written on every pass through this branch,
                        // even when it matches the permit's current status. newStatus must be
                        // non-null at this point.
                        await _repo.UpdateWorkPermitExtensionStatus(activeExtension.Value, newStatus.Id).ConfigureAwait(false);

                        // New times are applied only when the final status is ExtensionApprove and
                        // the extension has a duration. Example: EndTime 22:00 plus
                        // DurationInHours 4 gives 02:00 on the next day, which is stored back as a
                        // separate Date and TimeOfDay. The start is rebuilt unchanged from
                        // StartDate and StartTime.
                        var extension = await _repo.GetWorkPermitExtensionById(activeExtension.Value).ConfigureAwait(false);
                        if (extension != null && extension.DurationInHours.HasValue && extension.DurationInHours.HasValue && newStatus.Position == (int)WorkPermitStatusEnum.ExtensionApprove)
                        {
                            var startDateAndTime = workPermit.StartDate.Date.Add(workPermit.StartTime);
                            var endDateAndTime = workPermit.EndDate.Date.Add(workPermit.EndTime).AddHours(extension.DurationInHours.Value);
                            await _repo.UpdateWorkPermitExtensionTimes(activeExtension.Value, startDateAndTime, endDateAndTime, _currentUserDetails.CurentUserId).ConfigureAwait(false);

                            await _repo.UpdateWorkPermitEndDateTime(workPermitId, endDateAndTime.Date, endDateAndTime.TimeOfDay).ConfigureAwait(false);

                            // Only when no extension approvers are required are all approvers told
                            // about the extension, and the handover user notified if
                            // HandoverUserId is positive.
                            if (!approversNeedToApprove)
                            {
                                await SendExtensionInformationNotificationToAllApprovers(workPermitId, orgId, extension.DurationInHours.Value).ConfigureAwait(false);
                                if (extension.HandoverUserId > 0)
                                {
                                    await SendExtensionHandoverWorkPermitNotificationAsync(workPermitId, extension.HandoverUserId, orgId).ConfigureAwait(false);
                                }
                            }
                        }
                    }
                    else
                    {
                        // Any other requested status, such as submit, cancel, close or reject, is
                        // applied as given without approver checks.
                        newStatus = requestedStatus;
                        if (newStatus != null)
                        {
                            if (newStatus.Position != currentStatus.Position)
                            {
                                //Adding Status Change History
                                statusHistory = new WorkPermitHistoryDBO()
                                {
                                    EntityId = workPermitId,
                                    EntityType = IncidentReporter.DAL.Models.WorkPermitCommentEntityType.WorkPermit,
                                    StatusId = newStatus.Id,
                                    Comment = $@"Status has been updated to {newStatus.PastTenseName}",
                                    CreatedBy = currentUserId,
                                    ModifiedBy = currentUserId,
                                    CreatedOn = dateTimeNow,
                                    ModifiedOn = dateTimeNow,
                                    Status = RecordStatus.Active
                                };
                            }
                        }
                    }
                }

                // The comment history is stamped with the pre-change status id, but only its text
                // is carried into the stored row below.
                if (isComment)
                {
                    //Adding Comment History
                    commentHistory = new WorkPermitHistoryDBO()
                    {
                        EntityId = workPermitId,
                        EntityType = IncidentReporter.DAL.Models.WorkPermitCommentEntityType.WorkPermit,
                        StatusId = currentStatus.Id,
                        Comment = createWorkPermitCommentRequest.Comment,
                        CreatedBy = currentUserId,
                        ModifiedBy = currentUserId,
                        CreatedOn = dateTimeNow,
                        ModifiedOn = dateTimeNow,
                        Status = RecordStatus.Active
                    };
                }

                // One combined row is stored per call, and its StatusId is left unset. Example: a
                // status change plus the comment "Checked" gives "Status has been updated to
                // <PastTenseName>\nChecked". A comment alone gives "\nChecked", because the null
                // first part formats as empty.
                var history = new WorkPermitHistoryDBO()
                {
                    EntityId = workPermitId,
                    EntityType = IncidentReporter.DAL.Models.WorkPermitCommentEntityType.WorkPermit,
                    CreatedBy = currentUserId,
                    ModifiedBy = currentUserId,
                    CreatedOn = dateTimeNow,
                    ModifiedOn = dateTimeNow,
                    Status = RecordStatus.Active
                };

                if (statusHistory != null && !string.IsNullOrEmpty(statusHistory.Comment))
                {
                    history.Comment = statusHistory.Comment;
                }

                if (commentHistory != null && !string.IsNullOrEmpty(commentHistory.Comment))
                {
                    history.Comment = string.Format("{0}\n{1}", history.Comment, commentHistory.Comment);
                }

                List<WorkPermitHistoryDBO> workPermitHistory = new List<WorkPermitHistoryDBO>();
                // The row is inserted only when there is text, so the returned history list holds
                // either zero or one entry.
                if (!string.IsNullOrEmpty(history.Comment))
                {
                    history.Id = _repo.InsertWorkPermitHistory(history);
                    workPermitHistory.Add(history);
                }


                // The permit's status and its notifications follow the new position. Submit
                // notifies both the usual recipients and the department in-charge, while cancel,
                // close and reject share one status-change notification.
                if (newStatus != null && newStatus.Position != currentStatus.Position)
                {
                    _repo.UpdateWorkPermitStatus(workPermitId, orgId, newStatus.Id);
                    if (newStatus.Position == (int)WorkPermitStatusEnum.Submit)
                    {
                        await SendWorkPermitSubmitNotificationAsync(workPermitId, newStatus.Id, orgId).ConfigureAwait(false);

                        await SendWorkPermitSubmitNotificationDepartmentIncharge(workPermitId, newStatus.Id, orgId);
                    }
                    else if (newStatus.Position == (int)WorkPermitStatusEnum.Cancel)
                    {
                        await SendWorkPermitStatusChangeNotificationAsync(workPermitId, newStatus.Position, orgId).ConfigureAwait(false);
                    }
                    else if (newStatus.Position == (int)WorkPermitStatusEnum.Close)
                    {
                        await SendWorkPermitStatusChangeNotificationAsync(workPermitId, newStatus.Position, orgId).ConfigureAwait(false);
                    }
                    else if (newStatus.Position == (int)WorkPermitStatusEnum.Reject)
                    {
                        await SendWorkPermitStatusChangeNotificationAsync(workPermitId, newStatus.Position, orgId).ConfigureAwait(false);
                    }

                    // On Approve, the inform-to users are read from module preferences by the
                    // status Name and the permit's SiteId, with duplicates removed, and the
                    // contractor supervisor is also notified. SiteId.Value throws when SiteId is
                    // null, and the catch below handles it.
                    if (newStatus.Position == (int)WorkPermitStatusEnum.Approve)
                    {
                        var moduleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Work Permit");
                        var approvers = new IncidentsRepo(_conn).GetInformToUsersFromModulePreferences(orgId, moduleId, newStatus.Name, workPermit.SiteId.Value).Distinct().ToList();
                        await SendWorkPermitApprovedInformToRoleBasedUsers(approvers, workPermitId, orgId, DateTime.UtcNow);


                        await SendWorkPermitApprovedToContractorSupervisor(workPermitId, orgId, DateTime.UtcNow);
                    }

                }
                // The approved flag is set to whether all active approvers have approved only on a
                // move to Close. Every other status change sets it to null.
                if (newStatus != null && newStatus.Position != currentStatus.Position)
                {
                    var available = newStatus.Position == (int)WorkPermitStatusEnum.Close
                      ? await _repo.AreAllActiveWorkPermitApproversApproved(workPermitId).ConfigureAwait(false) : (bool?)null;
                    await _repo.UpdateWorkPermitIsApproved(workPermitId, available).ConfigureAwait(false);
                }

                response.Status = ResponseStatus.Success;
                // Data is an anonymous object, so its property names workPermitId and history are
                // what callers receive after serialisation.
                response.Data = new
                {
                    workPermitId = workPermitId,
                    history = workPermitHistory
                };
                return response;

            }

            catch (Exception ex)
            {
                // Any exception becomes an Error response carrying the exception's message and is
                // logged. Writes completed before the failure are not undone by this method.
                response.Status = ResponseStatus.Error;
                response.Message = ex.Message;
                LogError(ex, null);
            }

            // This line is reached only after the catch, since the success path returns earlier.
            return response;
        }
    }
}

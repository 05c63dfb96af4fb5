/*
 * Records a comment and/or a status change on a MOC request, and keeps approver sign-off,
 * clarification threads and notifications in step with it. AddMOCCommentAsync checks that the
 * organisation and request exist and loads the current status. It then branches on the requested
 * status's Position: 5 runs the approval rules, 4 creates or answers clarifications, and any other
 * position is taken as given. The status text and the comment are merged into at most one history
 * row, and the request status is then saved when its position changed.
 * SendMocStatusChangeNotificationAsync pushes a status-change event for every approver onto the
 * notification topic. All methods share the class's _repo, _conn and _currentUserDetails.
 */
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using Newtonsoft.Json;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Web.UI.WebControls;

namespace IncidentReporter.API.BLL
{
    public partial class MocBLL : BaseBLL
    {
        /// <summary>
        /// Returns a BaseResponse whose Data holds the mocId and the history rows actually inserted
        /// (zero or one). Any exception becomes an Error response with a generic message. Status
        /// changes are detected by comparing Position, except in the clarified branch, which
        /// compares Id.
        /// </summary>
        public async Task<BaseResponse> AddMOCCommentAsync(int orgId, int mocId, CreateMOCCommentRequestDTO createMocCommentRequest)
        {
            // Starts as Fail and is set to Success only after every write and notification below
            // has completed.
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var org = await new OrganisationRepo(_conn).GetOrgById(orgId);
                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 404; response.Status = ResponseStatus.Error;
                    return response;
                }

                // The lookup is scoped to orgId, so a mocId that belongs to another organisation
                // is reported as not found.
                if (!_repo.MocRequestExists(mocId, orgId))
                {
                    response.Message = "MOC Request not found";
                    response.HttpStatusCode = 404; response.Status = ResponseStatus.Error;
                    return response;
                }

                // A single timestamp is shared by every row built below, so the status and comment
                // texts carry identical times.
                int currentUserId = _currentUserDetails.CurentUserId;
                DateTime now = DateTime.UtcNow;


                // Neither object is inserted itself; only their Comment strings are merged into
                // the single history row built after the branches.
                MocHistoryDBO commentHistory = null;
                MocHistoryDBO statusHistory = null; // To be inserted only if a valid and new status is being set

                // IsNullOrEmpty means a whitespace-only comment still counts as a comment and
                // creates history and clarification rows.
                bool hasComment = !string.IsNullOrEmpty(createMocCommentRequest.Comment);
                bool hasStatus = createMocCommentRequest.StatusId.HasValue && createMocCommentRequest.StatusId.HasValue;

                MocDBO mocDetails = await _repo.GetMocInfo(orgId, mocId).ConfigureAwait(false);
                // The existing status is the baseline for every "did it change" check and is the
                // StatusId stored with a plain comment.
                MocStatusDBO existingMocStatus = _repo.GetMocStatusById(mocDetails.MocStatusId, orgId);
                MocStatusDBO updatedMocStatus = null; // Only assign if the status is actually getting updated

                // Without a StatusId the request status is left alone and only comment history is
                // written.
                if (hasStatus)
                {
                    var status = _repo.GetMocStatusById(createMocCommentRequest.StatusId.Value, orgId);

                    // An unknown status id returns before anything has been written.
                    if (status == null)
                    {
                        response.Message = "Moc Status not found for given Id";
                        response.Status = ResponseStatus.Error;
                        return response;
                    }

                   
                    // Approval path: the current user's approver row is marked approved only when
                    // its Sequence is 0, and the resulting status is then recomputed from all
                    // level-one approvers.
                    if (status.Position == 5) // Approved
                    {
                        // The approver is looked up by the current user id; it is null when the
                        // user is not an approver of this request, and the status recomputation
                        // below still runs in that case.
                        var approver = _repo.GetApproverById(currentUserId, mocId, orgId);

                        if (approver!=null && approver.Sequence == 0)
                        {
                            _repo.MarkApproverAsApproved(approver.Id, mocId, orgId, currentUserId);
                            await SendMocApprovedInformToCreatorNotificationAsync(approver.UserId, mocId, orgId, DateTime.UtcNow).ConfigureAwait(false);
                        }

                        // The approvers are read after MarkApproverAsApproved, so keep that call
                        // first if the current approval should be counted. Example: 3 L1 approvers
                        // with 2 approved gives position 3 (Assigned); with all 3 approved it
                        // gives position 5. With no L1 approvers the counts are 0 and 0, so it
                        // gives 5.
                        var l1Approvers = _repo.GetApproversByLevelAndMocId(mocId, orgId, ApproverLevel.LevelOne);
                        int l1ApproverCount = l1Approvers.Count;
                        int approvedL1ApproverCount = l1Approvers.Count(a => a.IsApproved);

                        // New status position depends on whether L1 approvals are done, or moving to L2
                        updatedMocStatus = (l1ApproverCount == approvedL1ApproverCount)
                                               ? _repo.GetMocStatusByOrgIdAndPosition(orgId, 5) // Approved
                                               : _repo.GetMocStatusByOrgIdAndPosition(orgId, 3); // Assigned

                        //Check if L2 Approvers exists
                        var l2Approvers = _repo.GetApproversByMocId(mocId, orgId)
                            .Where(a => a.ApproverLevel == ApproverLevel.LevelTwo && a.Status == RecordStatus.Active)
                            .ToList();
                        // When active level-two approvers exist, completing level one does not
                        // make the request Approved. It is held at position 3, and only a Sequence
                        // 0 approver triggers the notification to the next L2 approvers.
                        if (l2Approvers.Count > 0 && updatedMocStatus.Position == 5)
                        {
                            if (approver != null && approver.Sequence == 0)
                                await SendNotificationToNextL2Approvers(mocId, orgId, 1).ConfigureAwait(false);

                            updatedMocStatus = _repo.GetMocStatusByOrgIdAndPosition(orgId, 3);

                            // When the request carries a Sequence, ProcessMocNextApproversAsync
                            // decides the status instead. If it returns null, the null checks
                            // further down skip both the status history and the status update.
                            if (createMocCommentRequest.Sequence.HasValue)
                            {
                                if (createMocCommentRequest.Sequence.HasValue)
                                {
                                    var nextApprovedStatus = await ProcessMocNextApproversAsync(orgId, mocId, (int)createMocCommentRequest.Sequence).ConfigureAwait(false);

                                    updatedMocStatus = nextApprovedStatus;
                                                                                                                        
                                }
                                
                            }
                        }
                        

                        // Status text is recorded only when the position really differs. For
                        // example, approving a request that is already at position 5 and stays at
                        // 5 adds no status text.
                        if (updatedMocStatus != null && updatedMocStatus.Position != existingMocStatus.Position)
                        {
                            statusHistory = new MocHistoryDBO()
                            {
                                EntityId = mocId,
                                EntityType = MocCommentEntityType.Moc,
                                StatusId = updatedMocStatus.Id,
                                Comment = $"Status has been updated to {updatedMocStatus.PastTenseName}",
                                CreatedBy = currentUserId,
                                ModifiedBy = currentUserId,
                                CreatedOn = now,
                                ModifiedOn = now,
                                Status = RecordStatus.Active
                            };
                        }
                    }
                    else if (status.Position == 4) // Clarified
                    {
                        // This lookup is used only for clarifications; a null result sends the
                        // non-creator case to the fallback that has no approver row.
                        var approver = _repo.GetApproverById(currentUserId, mocId, orgId);

                        // Unlike the other branches, this one compares Id rather than Position.
                        if (status.Id != existingMocStatus.Id)
                        {
                            updatedMocStatus = status;
                            statusHistory = new MocHistoryDBO()
                            {
                                EntityId = mocId,
                                EntityType = MocCommentEntityType.Moc,
                                StatusId = updatedMocStatus.Id,
                                Comment = $"Status has been updated to {updatedMocStatus.PastTenseName}",
                                CreatedBy = currentUserId,
                                ModifiedBy = currentUserId,
                                CreatedOn = now,
                                ModifiedOn = now,
                                Status = RecordStatus.Active
                            };
                        }
                        // Clarification rows are touched only when there is comment text; a bare
                        // status change to Clarified creates none.
                        if (hasComment)
                        {
                            int createdBy = mocDetails.CreatedBy;

                            // When the creator gives no ClarificationId, a clarification is raised
                            // only if the creator is also an approver; otherwise only the comment
                            // history is kept.
                            if (currentUserId == createdBy)
                            {
                                if (!createMocCommentRequest.ClarificationId.HasValue)
                                {
                                    // CASE 1: Moc Creator adds a comment defining a clarification 

                                    if (approver!=null)
                                    {
                                        MocClarificationDBO clarification = new MocClarificationDBO
                                        {
                                            MocId = mocId,
                                            ApproverId = approver.Id,
                                            UserId = currentUserId,
                                            Clarification = createMocCommentRequest.Comment,
                                            ClarificationStatus = MocClarificationStatusEnum.Pending, // Open
                                            ClarificationStatusString = MocClarificationStatusEnum.Pending.ToString(),
                                            CreatedBy = currentUserId,
                                            ModifiedBy = currentUserId,
                                            CreatedOn = now,
                                            Status = RecordStatus.Active
                                        };

                                        // Insert clarification
                                        clarification.Id = _repo.InsertMocClarification(clarification);
                                        await SendNotificationToMOCCreatorForClarification(mocId, orgId, currentUserId, clarification.Clarification).ConfigureAwait(false);

                                    }
                                }
                                else
                                {
                                    // CASE 2: Moc Creator adds a comment that Answers a clarification 
                                    MocClarificationDBO clarification = await _repo.GetClarificationById(createMocCommentRequest.ClarificationId.Value).ConfigureAwait(false);
                                    // The clarification must belong to this MOC. Nothing has been
                                    // written yet in this branch, so returning here leaves the
                                    // request unchanged.
                                    if (clarification == null || clarification.MocId != mocId)
                                    {
                                        response.Message = "Invalid Clarification.";
                                        response.Status = ResponseStatus.Error;
                                        return response;
                                    }

                                    // Only the answer, the clarification status and the modifier
                                    // fields are filled; the row to change is identified by the id
                                    // passed to UpdateMocClarification.
                                    MocClarificationDBO updatedClarification = new MocClarificationDBO
                                    {
                                        Answer = createMocCommentRequest.Comment,
                                        ClarificationStatus = MocClarificationStatusEnum.Clarified, // Resolved
                                        ClarificationStatusString = MocClarificationStatusEnum.Clarified.ToString(),
                                        ModifiedBy = currentUserId,
                                        ModifiedOn = now
                                    };

                                    // The answer notification goes to clarification.UserId, the
                                    // user who raised the clarification.
                                    _repo.UpdateMocClarification((int)createMocCommentRequest.ClarificationId, updatedClarification);

                                    //clarification created by approver
                                    await SendNotificationToMOCApproverForClarificationAnswer(mocId, orgId, clarification.UserId, clarification.Clarification, createMocCommentRequest.Comment).ConfigureAwait(false);
                                }
                            }
                            else
                            {
                                // A non-creator who is an approver raises a clarification linked
                                // to their approver row.
                                if (approver!=null)
                                {
                                    // CASE 3: Approver adds a comment defining a clarification 
                                    MocClarificationDBO clarification = new MocClarificationDBO
                                    {
                                        MocId = mocId,
                                        ApproverId = approver.Id,
                                        UserId = currentUserId,
                                        Clarification = createMocCommentRequest.Comment,
                                        ClarificationStatus = MocClarificationStatusEnum.Pending, //open
                                        ClarificationStatusString = MocClarificationStatusEnum.Pending.ToString(),
                                        CreatedBy = currentUserId,
                                        ModifiedBy = currentUserId,
                                        CreatedOn = now,
                                        Status = RecordStatus.Active
                                    };

                                    // Insert clarification
                                    clarification.Id = _repo.InsertMocClarification(clarification);

                                    await SendNotificationToMOCCreatorForClarification(mocId, orgId, currentUserId, clarification.Clarification).ConfigureAwait(false);
                                }
                                else
                                {
                                    // With no approver row, ApproverId takes the current user's
                                    // id.
                                    MocClarificationDBO clarification = new MocClarificationDBO
                                    {
                                        MocId = mocId,
                                        ApproverId = currentUserId,
                                        UserId = currentUserId,
                                        Clarification = createMocCommentRequest.Comment,
                                        ClarificationStatus = MocClarificationStatusEnum.Pending, // Open
                                        ClarificationStatusString = MocClarificationStatusEnum.Pending.ToString(),
                                        CreatedBy = currentUserId,
                                        ModifiedBy = currentUserId,
                                        CreatedOn = now,
                                        Status = RecordStatus.Active
                                    };

                                    // Insert clarification
                                    clarification.Id = _repo.InsertMocClarification(clarification);

                                    await SendNotificationToMOCCreatorForClarification(mocId, orgId, currentUserId, clarification.Clarification).ConfigureAwait(false);
                                }
                                
                            }
                        }
                    }
                    else // Submit (2), Cancel (6)
                    {
                        // Any other position is applied exactly as requested, without the approval
                        // rules.
                        updatedMocStatus = status;
                        if (updatedMocStatus != null && updatedMocStatus.Position != existingMocStatus.Position)
                        {
                            statusHistory = new MocHistoryDBO()
                            {
                                EntityId = mocId,
                                EntityType = MocCommentEntityType.Moc,
                                StatusId = updatedMocStatus.Id,
                                Comment = $"Status has been updated to {updatedMocStatus.PastTenseName}",
                                CreatedBy = currentUserId,
                                ModifiedBy = currentUserId,
                                CreatedOn = now,
                                ModifiedOn = now,
                                Status = RecordStatus.Active
                            };
                        }
                    }
                }

                if (hasComment)
                {
                    // StatusId here is the pre-change status, even when a status change happens in
                    // the same call.
                    commentHistory = new MocHistoryDBO()
                    {
                        EntityId = mocId,
                        EntityType = MocCommentEntityType.Moc,
                        StatusId = existingMocStatus.Id,
                        Comment = createMocCommentRequest.Comment,
                        CreatedBy = currentUserId,
                        ModifiedBy = currentUserId,
                        CreatedOn = now,
                        ModifiedOn = now,
                        Status = RecordStatus.Active
                    };
                }

                // HISTORY CREATION
                MocHistoryDBO history = new MocHistoryDBO()
                {
                    EntityId = mocId,
                    EntityType = MocCommentEntityType.Moc,
                    StatusId = statusHistory != null ? updatedMocStatus.Id : existingMocStatus.Id,
                    CreatedBy = currentUserId,
                    ModifiedBy = currentUserId,
                    CreatedOn = now,
                    ModifiedOn = now,
                    Status = RecordStatus.Active
                };

                // Set Comment based on conditions
                if (statusHistory != null && !string.IsNullOrEmpty(statusHistory.Comment))
                {
                    // When a status change was recorded, its text comes first in the merged
                    // comment.
                    history.Comment = statusHistory.Comment;
                }

                if (commentHistory != null && !string.IsNullOrEmpty(commentHistory.Comment))
                {
                    // Example: the texts "Status has been updated to Approved" and "ok" become two
                    // lines joined by a newline. With no status text, history.Comment is null, so
                    // the result starts with a newline.
                    history.Comment = $"{history.Comment}\n{commentHistory.Comment}";
                }

                // Holds at most one row and is returned to the caller as the new history.
                var historyList = new List<MocHistoryDBO>();

                // Insert if there's a non-empty comment
                if (!string.IsNullOrEmpty(history.Comment))
                {
                    // The history row is inserted before the request status is updated, and the
                    // two writes are separate calls.
                    history.Id = _repo.InsertMocHistory(history);
                    historyList.Add(history);
                }

                // Uses the same position test as the status text, so the saved status and the
                // history agree outside the clarified branch.
                if (updatedMocStatus != null && updatedMocStatus.Position != existingMocStatus.Position)
                {
                    _repo.UpdateMocRequestStatus(mocId, orgId, updatedMocStatus.Id);

                    // Only submit and cancel notify here; approval and clarification notifications
                    // are sent inside their branches.
                    if (updatedMocStatus.Position == 2) // Submitted
                    {
                        await SendMocSubmitNotificationAsync(mocId, updatedMocStatus.Id, orgId).ConfigureAwait(false);
                    }
                    else if (updatedMocStatus.Position == 6) // Cancelled
                    {
                        // The literal 6 is mapped to "Cancelled" by
                        // SendMocStatusChangeNotificationAsync.
                        await SendMocStatusChangeNotificationAsync(mocId, 6, orgId).ConfigureAwait(false);
                    }
                }

                response.Status = ResponseStatus.Success;
                response.Data = new { mocId = mocId, history = historyList };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";

                // The caller sees only the generic message; the details go to the log.
                LogError(ex, null, nameof(AddMOCCommentAsync));
            }

            return response;
        }


        /// <summary>
        /// Builds a MOC_STATUS_CHANGE_TO_APPROVERS event for all approvers of the request. Any
        /// position other than 2, 4, 5 or 6 is labelled "Updated".
        /// </summary>
        private async Task SendMocStatusChangeNotificationAsync(int mocId, int statusPosition, int orgId)
        {
            var approvers = _repo.GetApproversByMocId(mocId, orgId);
            // Distinct removes duplicate user ids; for example, approver rows with UserIds 7, 7
            // and 9 serialise to [7,9].
            var approverIds = approvers.Select(a => a.UserId).Distinct().ToList();

            OrganisationRepo _orgRepo = new OrganisationRepo(_conn);
            var _org = await _orgRepo.GetOrgById(orgId);

            MocNotifyDTO mocDetails = _repo.GetMocDetails(mocId, orgId);
            string approverIdsJson = JsonConvert.SerializeObject(approverIds);

            string status = "Updated";
            switch (statusPosition)
            {
                case 2: status = "Submitted"; break;
                case 6: status = "Cancelled"; break;
                case 5: status = "Approved"; break;
                case 4: status = "Clarified"; break;
            }
            // The changer is whoever made the current request, not necessarily the MOC's creator.
            int changedByUserId = _currentUserDetails.CurentUserId;

            UsersRepo _userRepo = new UsersRepo(_conn);
            string changedByName = _userRepo.GetUserNameById(changedByUserId);

            var notificationObj = new Event("MOC_STATUS_CHANGE_TO_APPROVERS");
            notificationObj.Add("MocId", mocId.ToString());
            notificationObj.Add("NewStatus", status);
            notificationObj.Add("ApproverIds", approverIdsJson);
            notificationObj.Add("ChangedByName", changedByName);
            notificationObj.Add("SiteName", mocDetails.SiteName);
            notificationObj.Add("CreatedBy", mocDetails.CreatedByUserName);
            notificationObj.Add("MocUid",mocDetails.MocUid);
            notificationObj.Add("OrgId", orgId);
            notificationObj.Add("OrganisationName", _org.OrganisationName);
            LogInfo("NotificationObject: {@Object}", notificationObj, nameof(SendMocStatusChangeNotificationAsync));

            LogInfo("Pushing MOC status change notification to NSQ", null, nameof(SendMocStatusChangeNotificationAsync));
            // The topic name comes from the NOTIFICATIONS_TOPIC_NAME app setting.
            NsqHelper.AddToNSQ(notificationObj, ConfigurationManager.AppSettings["NOTIFICATIONS_TOPIC_NAME"], true);

        }

        /// <summary>
        /// Checks only that the organisation exists; on success Message is left unset.
        /// </summary>
        private async Task<MocInputValidation> ValidateMocUpdateInput(int organisationId)
        {
            OrganisationRepo _orgRepo = new OrganisationRepo(_conn);
            var org = await _orgRepo.GetOrgById(organisationId);

            if (org == null)
                return new MocInputValidation { IsValid = false, Message = "No Organisation found for given orgId" };

            return new MocInputValidation { IsValid = true };
        }

    }


}

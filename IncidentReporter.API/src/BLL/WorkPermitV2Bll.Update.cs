/*
 * Updates one Work Permit V2 record for an organisation. It validates the request, runs the
 * workflow transition for the requested trigger and writes an audit record, then saves the permit
 * row, its job types, its checks and its module associations in one MySQL transaction. Values
 * worked out before the transaction, such as the new state, the dates read from the checks and the
 * action history entry, feed the rows written inside it. After the commit it may mark the
 * lifecycle closed, then publishes notification, timer and trigger events. The shared connection
 * is opened only for the transaction and is closed in the finally block whenever it is open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AutoMapper;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
using IncidentReporter.DAL.Models.DTOs.NotificationOrchestrator;
using IncidentReporter.DAL.Models.DTOs.ModuleTrigger;
using IncidentReporter.DAL.Models.DTOs.WorkPermitV2;
using IncidentReporter.DAL.Repositories;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MySql.Data;
using MySql.Data.MySqlClient;
using UserOrganisation = IncidentReporter.DAL.Models.UserOrganisationDBO;

namespace IncidentReporter.API.BLL
{
    /// <summary>
    /// Business logic for Work Permit V2 operations.
    /// </summary>
    public partial class WorkPermitV2Bll : BaseBLL
    {
        public async Task<BaseResponse> UpdateWorkPermitV2ByIdAsync(int orgId, int workPermitId, UpdateWorkPermitV2RequestDto request)
        {
            // The response starts as Fail, so each early return below only has to set a message.
            // The catch block relies on the status to tell whether the commit has already
            // happened.
            var response = new BaseResponse(ResponseStatus.Fail);
            // Stays null until the transaction is begun and is set back to null after the commit,
            // so the catch block rolls back only a transaction that is still open.
            MySqlTransaction transaction = null;

            try
            {
                // A null payload is turned away before any repository call is made.
                if (request == null)
                {
                    response.Message = "Invalid request payload. Missing required fields.";
                    return response;
                }

                var existingWorkPermit = await _workPermitV2Repo
                    .GetWorkPermitV2RecordByIdAsync(orgId, workPermitId)
                    .ConfigureAwait(false);

                // Captured with a null-conditional read, ahead of the not-found check, so a
                // missing permit leaves this null rather than throwing. It later becomes the
                // trigger event's previous state.
                var oldStateTypeId = existingWorkPermit?.WorkPermitStateTypeId;
                int moduleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Work Permit V2");

                if (existingWorkPermit == null)
                {
                    response.Message = "Work permit not found for given id";
                    return response;
                }

                var previousStateTypeId = existingWorkPermit.WorkPermitStateTypeId;

                string OldState = existingWorkPermit.WorkPermitState;

                // Any non-blank message counts as a failure and is returned as it is. A null or
                // blank message lets the update go on.
                var inputValidationMessage = await ValidateUpdateInputAsync(request, orgId, moduleId).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(inputValidationMessage))
                {
                    response.Message = inputValidationMessage;
                    return response;
                }

                // Non-TELMEVO users are collected here and notified separately after the update.
                var nonTelmevoValidation = TakeNonTelmevoUserNotifications(request.Checks, orgId, out var nonTelmevoUserNotifications);
                if (!string.IsNullOrWhiteSpace(nonTelmevoValidation))
                {
                    response.Message = nonTelmevoValidation;
                    return response;
                }


                // Load old Checks for state extraction
                var oldChecks = await _workPermitV2Repo.GetWorkPermitV2ChecksAsync(workPermitId);

                var workflowDimensions = EntityStateWorkflowHandler.GetWorkflowDimensions(request.CategoryIds);
                // The actions already on record come from the stored action checks, not from the
                // request, so the workflow judges the transition against what was saved before.
                var actionsTaken = ActionChecksHelper.ExtractActionsTaken(oldChecks?.ActionChecks);
                var participantRoleIds = new UsersRepo(_conn)
                    .GetUserMimetoRoleByUserIdOrgId(_currentUserDetails.CurentUserId, orgId)
                    .Where(x => x.MimetoRoleId.HasValue)
                    .Select(x => x.MimetoRoleId.Value)
                    .ToList();
                // The same response object is handed to the workflow handler and is returned
                // unchanged below when the transition fails. The handler receives the permit's
                // current state and creator, the caller's MIMETO role ids and the requested
                // trigger.
                var transitionResult = await new EntityStateWorkflowHandler()
                    .ExecuteWorkflowTransitionAsync(
                        orgId,
                        moduleId,
                        existingWorkPermit.Id,
                        existingWorkPermit.WorkPermitState,
                        _currentUserDetails.CurentUserId,
                        participantRoleIds,
                        existingWorkPermit.CreatedBy,
                        request.Trigger,
                        request.Comments,
                        response,
                        actionsTaken,
                        workflowDimensions,
                        request.ActorContext
                    )
                    .ConfigureAwait(false);

                if (!transitionResult.IsSuccess)
                {
                    return response;
                }

                bool isEntityStateChanged = transitionResult.IsEntityStateChanged;
                string newEntityState = transitionResult.NewState;
                int? newStateTypeId = transitionResult.NewStateTypeId;
                string nextUiScreen = transitionResult.NextUiScreen;
                var notifications = transitionResult.Notifications;

                // A reported state change without a state type id cannot be written, because the
                // permit row's type id is non-nullable here. It ends as Error before anything is
                // saved.
                if (isEntityStateChanged && !newStateTypeId.HasValue)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "An unexpected error occurred.";
                    return response;
                }

                int currentUserId = _currentUserDetails.CurentUserId;
                // One timestamp is shared by the permit row, job types, checks, action entry and
                // lifecycle call, so all rows written by this update carry the same time.
                var utcNow = DateTime.UtcNow;
                var isCategoryUpdateRequested = request.CategoryIds != null && request.CategoryIds.Any();
                var categoryIds = isCategoryUpdateRequested
                    ? request.CategoryIds.Where(x => x > 0).Distinct().ToList()
                    : new List<int>();
                // Non-positive ids are dropped and duplicates removed first, so the first entry is
                // 0 only when the list is empty. For example, [0, 7, 3, 7] becomes [7, 3] and the
                // association category is 7; a null or empty list gives null.
                int? associationCategoryId = categoryIds.FirstOrDefault() > 0 ? categoryIds.FirstOrDefault() : (int?)null;

                string timeZoneId = new OrganisationRepo(_conn).GetTimeZoneByOrgId(orgId);
                // Dates are read from the checks in the organisation's time zone. A date the
                // checks do not supply keeps the stored value.
                var extractedDates = ExtractDatesFromChecks(request.Checks, timeZoneId);
                var startDateFromChecks = extractedDates.StartDate ?? existingWorkPermit.StartDate;
                var endDateFromChecks = extractedDates.EndDate ?? existingWorkPermit.EndDate;

                // Identity, creation and status fields are copied from the stored record. SiteId
                // and DueDate are taken from the request as given, even when null. State fields
                // change only when the transition reported a change.
                var workPermitToUpdate = new WorkPermitV2Dbo
                {
                    Id = existingWorkPermit.Id,
                    Uid = existingWorkPermit.Uid,
                    OrganisationId = existingWorkPermit.OrganisationId,
                    SiteId = request.SiteId,
                    DueDate = request.DueDate,
                    StartDate = startDateFromChecks,
                    EndDate = endDateFromChecks,
                    WorkPermitState = isEntityStateChanged ? newEntityState : existingWorkPermit.WorkPermitState,
                    WorkPermitStateTypeId = isEntityStateChanged ? newStateTypeId.Value : existingWorkPermit.WorkPermitStateTypeId,
                    CreatedOn = existingWorkPermit.CreatedOn,
                    ModifiedOn = utcNow,
                    CreatedBy = existingWorkPermit.CreatedBy,
                    ModifiedBy = currentUserId,
                    Status = existingWorkPermit.Status,
                };

                // The files of the last section whose SectionType is "comment" (case ignored) go
                // into the transition history. If that section has no SectionFiles array, the cast
                // yields null, so the history may carry null instead of an empty array.
                JArray attachedFiles = new JArray();
                var sections = request.Checks?["Sections"] as JArray;
                if (sections != null)
                {
                    foreach (JObject section in sections)
                    {
                        if (string.Equals(section["SectionType"]?.ToString(), "comment", StringComparison.OrdinalIgnoreCase))
                        {
                            attachedFiles = section["SectionFiles"] as JArray;
                        }
                    }
                }

                // The user's display name and photo feed both the transition history and the audit
                // record; each read is null-conditional, so missing details leave those fields
                // null.
                var userDetails = await new UsersRepo(_connectionString)
                    .GetUserDetailsAsync(_currentUserDetails.CurentUserId, orgId);
                UserOrganisation transitionUserAuditLog = userDetails;

                var transitionRoleIds = new UsersRepo(_connectionString)
                    .GetUserMimetoRoleByUserIdOrgId(_currentUserDetails.CurentUserId, orgId)
                    .Where(r => r.MimetoRoleId.HasValue)
                    .Select(r => r.MimetoRoleId.Value)
                    .ToList();
                // The first MIMETO role found is recorded as the acting role in the transition
                // history. It is null when the user has none.
                int? selectedRoleId = transitionRoleIds.Count > 0 ? transitionRoleIds.First() : (int?)null;
                var location = GeoHelper.ExtractLocationFromChecks(request.Checks);

                var transitionHistory = new AuditLogTransitionHistoryDbo
                {
                    StateName = newEntityState,
                    WorkflowStateId = null,
                    StateTypeId = newStateTypeId,
                    Trigger = request.Trigger,
                    UserId = _currentUserDetails.CurentUserId,
                    UserName = transitionUserAuditLog?.DisplayName,
                    UserMimetoRoleId = selectedRoleId,
                    TransitionedAt = DateTime.UtcNow,
                    CreatedByPicture = transitionUserAuditLog?.Photo,
                    SectionFiles = attachedFiles,
                    Location = location
                };

                // Old checks are stored as a JSON string and are parsed first, so both sides go
                // through the same date helper and reach the audit record in the same JToken form.
                var oldChecksJToken = oldChecks?.Checks != null
                    ? DateConversionHelper.StripTimeFromDateChecks(
                        JsonConvert.DeserializeObject<JToken>(oldChecks.Checks))
                    : null;
                var newChecksJToken = request.Checks != null
                    ? DateConversionHelper.StripTimeFromDateChecks(request.Checks)
                    : null;

                // The new state falls back to the stored state when the transition produced none,
                // so an update with no state change logs the same state on both sides.
                var transitionAuditLog = new AuditLogRecordsDbo
                {
                    ModuleId = moduleId,
                    EntityId = workPermitId,
                    OrganisationId = orgId,
                    OldValue = new AuditLogWorkPermitV2Dbo
                    {
                        Checks = oldChecksJToken,
                        State = existingWorkPermit.WorkPermitState
                    } as object,
                    NewValue = new AuditLogWorkPermitV2Dbo
                    {
                        Checks = newChecksJToken,
                        State = string.IsNullOrEmpty(newEntityState)
                            ? existingWorkPermit.WorkPermitState
                            : newEntityState
                    } as object,
                    CreatedBy = _currentUserDetails.CurentUserId,
                    CreatedByName = transitionUserAuditLog?.DisplayName,
                    CreatedOn = DateTime.UtcNow,
                    TransitionHistoryData = transitionHistory,
                };

                // The audit record is written on its own, before the transaction below is begun,
                // so a later rollback or failed update does not remove it.
                await new AuditLogHistoryRepo(_conn).InsertAuditLogRecordAsync(transitionAuditLog);

                // Build the action history entry from the action recorded by the workflow.
                var recorded = transitionResult.RecordedAction;
                // The entry is labelled with the state the permit was in when the action was
                // taken, falling back to the new state only when the stored state is blank. Every
                // workflow field is null when the transition recorded no action.
                var actionEntry = new ActionCheckEntryDto
                {
                    UserId = currentUserId,
                    UserName = transitionUserAuditLog?.DisplayName,
                    StateName = !string.IsNullOrWhiteSpace(OldState) ? OldState : newEntityState,
                    DynamicActor = recorded?.DynamicActorKey,
                    TimestampUtc = utcNow,
                    ActionType = recorded?.ActionType,
                    TransitionId = recorded?.TransitionId,
                    Trigger = recorded?.Trigger,
                    MatchedRuleId = recorded?.MatchedRuleId,
                    StageOrder = recorded?.StageOrder,
                    IsFinalizingAction = recorded?.IsFinalizingAction,
                    GroupKey = recorded?.GroupKey,
                    Comments = recorded?.Comments,
                    ActedOn = recorded?.ActedOn
                };

                // The new entry is added to the stored action history and the merged JSON is held
                // until the checks row is written.
                var actionChecksJson = ActionChecksHelper.AppendAction(
                    oldChecks?.ActionChecks,
                    request.Checks,
                    null,
                    actionEntry);

                // Every write from here to the commit uses this one transaction, so a rollback
                // undoes the permit row, job types, checks and associations together.
                _conn.Open();
                transaction = _conn.BeginTransaction();

                var updateCount = await _workPermitV2Repo.UpdateWorkPermitV2Async(workPermitToUpdate, transaction)
                    .ConfigureAwait(false);

                // A count of zero or less is treated as no row updated; the transaction is rolled
                // back and the response stays Fail.
                if (updateCount <= 0)
                {
                    transaction.Rollback();
                    response.Message = "Failed to update work permit v2.";
                    return response;
                }

                // Job types are replaced, not merged: every existing row is deleted, then one row
                // per filtered id is inserted. A request of only non-positive ids, such as [0],
                // still counts as a category update and leaves the permit with no job types.
                if (isCategoryUpdateRequested)
                {
                    await _workPermitV2Repo.DeleteWorkPermitV2JobTypesByWorkPermitIdAsync(workPermitId, transaction)
                        .ConfigureAwait(false);

                    var workPermitJobTypes = categoryIds.Select(categoryId => new WorkPermitV2JobTypeDbo
                    {
                        WorkPermitId = workPermitId,
                        CategoryId = categoryId,
                        CreatedOn = utcNow,
                        ModifiedOn = utcNow,
                        CreatedBy = currentUserId,
                        ModifiedBy = currentUserId,
                        Status = RecordStatus.Active
                    }).ToList();

                    await _workPermitV2Repo.InsertWorkPermitV2JobTypesAsync(workPermitJobTypes, transaction)
                        .ConfigureAwait(false);
                }

                // The checks row, and with it the appended action history, is written only when
                // the request carries checks.
                if (request.Checks != null)
                {
                    // Checks are stored as compact JSON, and the list page form is derived from
                    // the same request checks so the two stay in step.
                    var checksJson = request.Checks.ToString(Formatting.None);
                    var listPageChecksJson = ListPageChecksHelper.BuildListPageChecksJson(request.Checks);
                    var workPermitChecksToUpdate = new WorkPermitV2ChecksDbo
                    {
                        WorkPermitId = workPermitId,
                        OrganisationId = orgId,
                        Checks = checksJson,
                        ActionChecks = actionChecksJson,
                        ListPageChecks = listPageChecksJson,
                        CreatedOn = utcNow,
                        ModifiedOn = utcNow,
                        CreatedBy = currentUserId,
                        ModifiedBy = currentUserId,
                        Status = RecordStatus.Active
                    };

                    await _workPermitV2Repo.UpdateWorkPermitV2ChecksAsync(workPermitChecksToUpdate, transaction)
                        .ConfigureAwait(false);
                }

                // Associations are synced inside the same transaction with the filtered first
                // category, so their rows commit or roll back with the permit.
                var associationSyncSucceeded = await ModuleAssociationHelper.SyncAssociationsAsync(
                    _conn,
                    transaction,
                    orgId,
                    moduleId,
                    workPermitId,
                    associationCategoryId,
                    request.Checks,
                    currentUserId,
                    isUpdate: true
                ).ConfigureAwait(false);

                if (!associationSyncSucceeded)
                {
                    transaction.Rollback();
                    response.Message = "Failed to sync module associations.";
                    return response;
                }

                // Clearing the reference right after the commit keeps the catch block from calling
                // Rollback on a committed transaction.
                transaction.Commit();
                transaction = null;
                // Success is reported once the commit is done, whether or not the steps and events
                // below go through.
                response.Status = ResponseStatus.Success;
                response.Message = "Work permit v2 updated successfully.";
                response.Data = new { WorkPermitId = workPermitId };
                response.NextUiScreen = nextUiScreen;

                // A permit closed by its user (moved to the lifecycle's closed state) gets its lifecycle row, as
                // 002's auto close gives one, so that it can be renewed.
                var lifecycleConfig = await new ModuleLifecycleConfigRepo(_conn).GetConfigAsync(orgId, moduleId).ConfigureAwait(false);
                // Runs only on a real state change into the configured close state type; with no
                // lifecycle config for this organisation and module nothing is marked.
                if (isEntityStateChanged && lifecycleConfig != null && newStateTypeId == lifecycleConfig.AutoCloseToStateTypeId)
                    await new ModuleLifecycleBll(_conn).MarkEntityClosedAsync(orgId, moduleId, workPermitId, lifecycleConfig, utcNow, currentUserId).ConfigureAwait(false);

                // These publish calls have no try block of their own, so a throw here goes to the
                // outer catch, which keeps the Success response already set.
                var organisation = await new OrganisationRepo(_conn).GetOrgById(orgId).ConfigureAwait(false);
                var actorRoles = request.ActorContext;
                PublishWorkPermitV2NotificationEvents(
                    notifications,
                    orgId,
                    workPermitId,
                    organisation,
                    actorRoles,
                    "update",
                    moduleId);

                PublishWorkPermitV2NonTelmevoUserNotifications(
                    nonTelmevoUserNotifications,
                    request.Trigger,
                    request.Checks,
                    orgId,
                    workPermitId,
                    organisation,
                    moduleId);

                // Each step after the commit has its own try block. A failure is logged and does
                // not change the response the caller receives.
                // Publish timer event
                try
                {
                    // The permit is read again after the commit so the timer event sees the saved
                    // row. The request's checks are preferred, and the stored checks are used only
                    // when the request has none.
                    var workPermitForView = await _workPermitV2Repo.GetWorkPermitV2ByIdAsync(orgId, workPermitId)
                        .ConfigureAwait(false);
                    PublishWorkPermitV2TimerEvent(moduleId, workPermitForView, utcNow, currentUserId,
                        request.Checks ?? workPermitForView.Checks as JToken, request.ActorContext, request.Trigger);
                }
                catch (Exception ex)
                {
                    LogError(ex, callerName: "UpdateWorkPermitV2ByIdAsync");
                }

                try
                {
                    var moduleTriggerConfigsRepo = new ModuleTriggerConfigsRepo(_connectionString);
                    // The trigger event is published only when an active "record_updated" config
                    // exists for the category. With no category in the request, the permit's
                    // primary category is looked up instead, both for this check and for the
                    // event.
                    if (await moduleTriggerConfigsRepo.HasActiveTriggerConfigAsync(
                            orgId,
                            moduleId,
                            "record_updated",
                            associationCategoryId ?? _workPermitV2Repo.GetPrimaryCategoryIdByWorkPermitId(workPermitId)).ConfigureAwait(false))
                    {
                        // The new state type falls back to the old one when the state did not
                        // change. For example, an unchanged permit of type 4 reports 4 as both
                        // previous and new.
                        var triggerEvent = new ModuleTriggerEventDto
                        {
                            OrgId = orgId,
                            SourceModuleId = moduleId,
                            SourceRecordId = workPermitId,
                            TriggerEvent = "record_updated",
                            CurrentUserId = currentUserId,
                            PreviousStateTypeId = oldStateTypeId,
                            NewStateTypeId = isEntityStateChanged && newStateTypeId.HasValue
                                ? newStateTypeId.Value
                                : oldStateTypeId,
                            SourceModuleTypeId = associationCategoryId
                                ?? _workPermitV2Repo.GetPrimaryCategoryIdByWorkPermitId(workPermitId),
                            SourceChecksJson = request.Checks != null ? JsonConvert.SerializeObject(request.Checks) : null,
                            SourceDbColumns = ModuleTriggerHelper.ExtractDbColumns(workPermitToUpdate),
                        };

                        ModuleTriggerHelper.PublishTriggerEvent(triggerEvent);
                    }
                }
                catch (Exception ex)
                {
                    LogError(ex, callerName: "UpdateWorkPermitV2ByIdAsync");
                }
                return response;
            }
            catch (Exception ex)
            {
                // Rolls back only when the failure came between beginning the transaction and the
                // commit; before that point and after it, the reference is null.
                transaction?.Rollback();
                LogError(ex, callerName: "UpdateWorkPermitV2ByIdAsync");
                // A failure after the commit leaves the saved update with its Success answer.
                if (response.Status == ResponseStatus.Success) return response;
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                return response;
            }
            finally
            {
                // Runs on every exit, including early returns made before the connection was
                // opened; the open-state check makes the close a no-op in those cases.
                if (_conn.State == System.Data.ConnectionState.Open)
                    _conn.Close();
            }
        }
    }
}

/*
 * Updates one action tracker for an organisation and returns a BaseResponse. It first checks that
 * the organisation, tracker, site and category exist, then runs the state workflow so every state
 * change is worked out before anything is written. Next it builds and inserts an audit record
 * holding the old and new values plus a transition history entry. Inside one MySQL transaction on
 * _conn it then updates the tracker row, its checks, module associations, assignees and department
 * associations. After the commit it sends one notification per resolved user and template to NSQ.
 * The same response object is handed to the workflow handler, so a message the handler sets there
 * is what the caller gets back on a workflow failure.
 */
using AutoMapper;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
using IncidentReporter.DAL.Models.DTOs.ActionTrackers;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.API.BLL
{
    public partial class ActionTrackersBll : BaseBLL
    {
        // ── UPDATE ────────────────────────────────────────────────────────────

        public async Task<BaseResponse> UpdateActionTrackerByIdAsync(int orgId, int actionTrackerId, UpdateActionTrackersRequestDto request)
        {
            // The response starts as Fail, and each early return sends it back with only Message
            // set. Status becomes Success only at the end, or Error in the catch block.
            var response = new BaseResponse(ResponseStatus.Fail);
            // Declared outside the try so the catch block can roll back. It is set back to null
            // after the commit so the catch never rolls back work that has already been committed.
            MySqlTransaction transaction = null;
            // Starts as an empty array and ends up in the transition history's SectionFiles. It is
            // replaced only when the request has a comment section.
            Newtonsoft.Json.Linq.JArray newCommentFiles = new Newtonsoft.Json.Linq.JArray();

            try
            {
                var orgDetails = await new OrganisationRepo(_connectionString)
                    .GetOrgById(orgId);
                // Checks run in order: organisation, tracker, site, then category. The first one
                // that fails returns at once, before any write.
                if (orgDetails == null) { response.Message = "No Organisation found for given orgId"; return response; }

                var actionTracker = await _actionTrackersRepo
                    .GetActionTrackerByIdAsync(orgId, actionTrackerId);
                if (actionTracker == null) { response.Message = "Action tracker not found by given ID"; return response; }

                var currentState = actionTracker.ActionTrackerState;

                // The site must belong to the organisation. This lookup is synchronous, unlike the
                // awaited repository calls around it.
                if (new IncidentsRepo(_connectionString).GetLocationByOrgIdAndId(orgId, request.SiteId) == null)
                {
                    response.Message = "Site not found or inactive for given site Id"; return response;
                }

                // The module id is looked up by the name "Action Trackers". It is then used for
                // the category lookup, the workflow, the audit record and the association sync.
                int actionTrackerMimetoModuleId = new TaltetorRepo(_connectionString)
                    .GetMimetoModuleIdByModuleName("Action Trackers");

                var categoryConfigsData = await new CategoryConfigurationsRepo(_connectionString)
                    .GetCategoryConfigurationByIdAsync(orgId, actionTrackerMimetoModuleId, request.CategoryId);
                if (categoryConfigsData == null) { response.Message = "Action tracker category not found by ID"; return response; }

                // Checks is read as an object with a "Sections" array; if that is missing or not
                // an array, the block is skipped. The loop casts each element to JObject, so an
                // element that is not an object throws, and the catch turns that into an Error
                // response.
                if (request.Checks?["Sections"] is Newtonsoft.Json.Linq.JArray sections)
                {
                    foreach (Newtonsoft.Json.Linq.JObject section in sections)
                    {
                        // The match on "comment" ignores case. If several sections are comment
                        // sections, the last one wins. If its SectionFiles is missing or not an
                        // array, the 'as' cast yields null, so the history gets null rather than
                        // an empty array.
                        if (string.Equals(section["SectionType"]?.ToString(), "comment",
                                StringComparison.OrdinalIgnoreCase))
                            newCommentFiles = section["SectionFiles"] as Newtonsoft.Json.Linq.JArray;
                        var checks = section["Checks"] as Newtonsoft.Json.Linq.JArray;
                        if (checks != null)
                            foreach (Newtonsoft.Json.Linq.JObject check in checks)
                                if (string.Equals(check["Type"]?.ToString(), "comment",
                                        StringComparison.OrdinalIgnoreCase))
                                    _ = check["Value"]?.ToString();
                    }
                }

                // Loads the stored checks record for the tracker. It may be null, which is why the
                // later reads use '?.'.
                var actionTrackerChecksData = await _actionTrackersRepo
                    .GetActionTrackerChecksByIdAsync(actionTracker.Id);

                // Actions already recorded in the stored ActionChecks are passed to the workflow
                // together with the dimensions for the requested category.
                var actionsTaken = ActionChecksHelper.ExtractActionsTaken(actionTrackerChecksData?.ActionChecks);
                var dimensions = EntityStateWorkflowHandler.GetWorkflowDimensions(request.CategoryId);

                // Execute unified workflow first — compute all state changes before any DB writes
                var result = await new EntityStateWorkflowHandler().ExecuteWorkflowTransitionAsync(
                    orgId,
                    actionTrackerMimetoModuleId,
                    actionTracker.Id,
                    actionTracker.ActionTrackerState,
                    _currentUserDetails.CurentUserId,
                    new UsersRepo(_connectionString)
                        .GetUserMimetoRoleByUserIdOrgId(_currentUserDetails.CurentUserId, orgId)
                        .Where(mimetoRole => mimetoRole.MimetoRoleId != null)
                        .Select(mimetoRole => mimetoRole.MimetoRoleId.Value)
                        .ToList(),
                    actionTracker.CreatedBy,
                    request.Trigger,
                    request.Comments,
                    response,
                    actionsTaken,
                    dimensions,
                    request.ActorContext).ConfigureAwait(false);

                // A failed transition returns before any audit or database write. The handler has
                // already written into the same response object, so its message reaches the
                // caller.
                if (!result.IsSuccess) { return response; }

                // Every later step reads the transition outcome from these locals.
                var isEntityStateChanged = result.IsEntityStateChanged;
                var hasExplicitWorkflowResponse = true;
                var newState = result.NewState;
                var newStateTypeId = result.NewStateTypeId;
                var nextUi = result.NextUiScreen;
                var workflowNotifications = result.Notifications;

                var userDetailsForOrg = await new UsersRepo(_connectionString)
                    .GetUserDetailsAsync(_currentUserDetails.CurentUserId, orgId);

                var userDetails = await new UsersRepo(_connectionString)
                    .GetUserDetailsAsync(_currentUserDetails.CurentUserId, orgId);

                var actUgIds = new UsersRepo(_connectionString)
                    .GetUserMimetoRoleByUserIdOrgId(_currentUserDetails.CurentUserId, orgId)
                    .Where(r => r.MimetoRoleId != null).Select(r => r.MimetoRoleId.Value).ToList();
                // The history entry records only the first MIMETO role of the current user. With no
                // roles it is null.
                int? uaId = actUgIds.Count > 0 ? (int?)actUgIds.First() : null;

                // The location taken from the request checks is stored with the transition history
                // entry.
                var locData = GeoHelper.ExtractLocationFromChecks(request.Checks);
                // StateName and StateTypeId come from the workflow result exactly as returned. The
                // timestamp is in UTC.
                var historyPayloadObj = new AuditLogTransitionHistoryDbo
                {
                    StateName = newState,
                    WorkflowStateId = null,
                    StateTypeId = newStateTypeId,
                    Trigger = request.Trigger,
                    UserId = _currentUserDetails.CurentUserId,
                    UserName = userDetails?.DisplayName,
                    UserMimetoRoleId = uaId,
                    TransitionedAt = DateTime.UtcNow,
                    CreatedByPicture = userDetails?.Photo,
                    SectionFiles = newCommentFiles,
                    Location = locData
                };

                // The stored checks are a JSON string, so they are parsed to a JToken first. Both
                // old and new checks go through StripTimeFromDateChecks, so the audit compares
                // them in the same form. Either side is null when there are no checks.
                var oldValueJson = actionTrackerChecksData?.Checks != null
                    ? DateConversionHelper.StripTimeFromDateChecks(
                        Newtonsoft.Json.JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JToken>(actionTrackerChecksData.Checks))
                    : null;
                var newValueJson = request.Checks != null
                    ? DateConversionHelper.StripTimeFromDateChecks(request.Checks)
                    : null;

                var actionTrackerAssignedUsers = await _actionTrackersRepo
                    .GetActionTrackerAssigneesAsync(actionTracker.Id);

                // This old-value snapshot must be built before the tracker fields are overwritten
                // further down. Otherwise the old and new values in the audit would be the same.
                var oldAuditLog = new AuditLogActionTrackerDbo
                {
                    Description = actionTracker.Description,
                    DueDate = actionTracker.DueDate?.ToString("dd-MMM-yyyy"),
                    Priority = actionTracker.Priority,
                    AssignedTo = actionTrackerAssignedUsers.Select(u => u.UserName).ToList(),
                    Checks = oldValueJson,
                    State = currentState
                };

                // Names are looked up only when assignees are given. A null or empty AssignedTo
                // gives an empty list, and the audit shows no new assignees.
                var newAuditAssignedUsers = new List<string>();
                if (request.AssignedTo != null && request.AssignedTo.Any())
                {
                    var newUsers = await _actionTrackersRepo.GetUsersByIdsAsync(request.AssignedTo);
                    newAuditAssignedUsers = newUsers.Select(u => u.UserName).ToList();
                }

                // In the new value, State falls back to the current state when the workflow
                // returned a null or empty state.
                var actuatorAudit = new AuditLogRecordsDbo
                {
                    ModuleId = actionTrackerMimetoModuleId,
                    EntityId = actionTrackerId,
                    OrganisationId = orgId,
                    OldValue = oldAuditLog,
                    NewValue = new AuditLogActionTrackerDbo
                    {
                        Description = request.Description,
                        DueDate = request.DueDate?.ToString("dd-MMM-yyyy"),
                        Priority = request.Priority,
                        AssignedTo = newAuditAssignedUsers,
                        Checks = newValueJson,
                        State = string.IsNullOrEmpty(newState) ? currentState : newState,
                    },
                    CreatedBy = _currentUserDetails.CurentUserId,
                    CreatedByName = userDetails?.DisplayName,
                    CreatedOn = DateTime.UtcNow,
                    TransitionHistoryData = historyPayloadObj
                };

                var auditLogHistoryRepo = new AuditLogHistoryRepo(_conn);
                // The audit record is written before the tracker row and its related rows are
                // changed.
                await auditLogHistoryRepo.InsertAuditLogRecordAsync(actuatorAudit);

                var utcNow = DateTime.UtcNow;
                var modBy = _currentUserDetails.CurentUserId;
                var effState = !string.IsNullOrWhiteSpace(newState) ? newState : actionTracker.ActionTrackerState;

                var existingActionChecksJson = actionTrackerChecksData?.ActionChecks;
                var checksToRecord = request.Checks;

                // This captures a reference to the request's actor context before ActorContext is
                // replaced after the commit. The action entry therefore uses the context the
                // client sent.
                var _actorAdded = request.ActorContext;
                // The actor, state and time are always filled in. Every field taken from
                // RecordedAction is null when the workflow recorded no action.
                var _ae = new ActionCheckEntryDto
                {
                    UserId = modBy,
                    UserName = userDetails?.DisplayName,
                    StateName = effState,
                    TimestampUtc = utcNow,
                    ActionType = result.RecordedAction?.ActionType,
                    TransitionId = result.RecordedAction?.TransitionId,
                    Trigger = result.RecordedAction?.Trigger,
                    MatchedRuleId = result.RecordedAction?.MatchedRuleId,
                    DynamicActor = result.RecordedAction?.DynamicActorKey,
                    StageOrder = result.RecordedAction?.StageOrder,
                    IsFinalizingAction = result.RecordedAction?.IsFinalizingAction,
                    GroupKey = result.RecordedAction?.GroupKey,
                    ActedOn = result.RecordedAction?.ActedOn,
                    Comments = result.RecordedAction?.Comments
                };

                // Adds this entry, together with the request checks and actor context, to the
                // existing action log. The result is saved only when request.Checks is not null.
                var updatedActionChecksJson = ActionChecksHelper.AppendAction(existingActionChecksJson, checksToRecord, _actorAdded, _ae);
                // The list-page projection is rebuilt from the request checks alone.
                var updatedListPageChecksJson = ListPageChecksHelper.BuildListPageChecksJson(request.Checks);

                // These assignments only change the loaded tracker object in memory. They reach
                // the database through UpdateActionTrackerAsync inside the transaction.
                actionTracker.SiteId = request.SiteId;
                actionTracker.CategoryId = request.CategoryId;
                actionTracker.Description = request.Description;
                actionTracker.ReportedBy = request.ReportedBy;
                actionTracker.ActionTrackerTimestamp = request.ActionTrackerTimestamp;
                actionTracker.DueDate = request.DueDate;
                actionTracker.ModifiedOn = utcNow;
                actionTracker.ModifiedBy = modBy;
                actionTracker.Priority = request.Priority;
                // Apply state update directly on the DBO
                if (isEntityStateChanged && !string.IsNullOrWhiteSpace(newState))
                {
                    actionTracker.ActionTrackerState = newState;
                    actionTracker.ActionTrackerStateTypeId = newStateTypeId;

                    // The match ignores case, so "Resolved" also stamps ResolvedOn and ResolvedBy.
                    // Moving to any other state leaves the earlier resolved fields as they are.
                    if (!string.IsNullOrWhiteSpace(newState) && newState.Equals("resolved", StringComparison.OrdinalIgnoreCase))
                    {
                        actionTracker.ResolvedOn = utcNow;
                        actionTracker.ResolvedBy = modBy;
                    }
                }

                // Every write from here to the commit uses this connection and transaction.
                _conn.Open();
                transaction = _conn.BeginTransaction();

                // Attachments are processed after the transaction has begun. A Fail result is
                // returned to the caller directly as the response.
                var resultAttachments = await ProcessAttachmentsAsync(request, actionTrackerId);
                if (resultAttachments.Status == ResponseStatus.Fail) { return resultAttachments; }

                var affectedRows = await _actionTrackersRepo.UpdateActionTrackerAsync(
                    actionTracker, _conn, transaction);

                // Zero affected rows means the row was not updated. The transaction is rolled back
                // and the call returns before checks or assignees are touched.
                if (affectedRows <= 0) { transaction.Rollback(); response.Message = "Action tracker update failed"; return response; }

                // When the request has no checks, the checks row and the module associations stay
                // as they are.
                if (request.Checks != null)
                {
                    await _actionTrackersRepo.UpdateTrackerChecksAsync(new ActionTrackerChecksDbo
                    {
                        ActionTrackerId = actionTracker.Id,
                        OrganisationId = orgId,
                        Checks = Newtonsoft.Json.JsonConvert.SerializeObject(request.Checks),
                        ActionChecks = updatedActionChecksJson,
                        ListPageChecks = updatedListPageChecksJson,
                        CreatedOn = utcNow,
                        ModifiedOn = utcNow,
                        CreatedBy = modBy,
                        ModifiedBy = modBy,
                        Status = RecordStatus.Active
                    }, _conn, transaction);

                    // Associations come from the request checks through
                    // GetActionTrackerAssociationChecks. A false result rolls back every write
                    // made in this transaction.
                    var syncResult = await Helpers.ModuleAssociationHelper.SyncAssociationsAsync(
                        _conn, transaction,
                        orgId,
                        actionTrackerMimetoModuleId,
                        actionTrackerId,
                        (int?)request.CategoryId,
                        GetActionTrackerAssociationChecks(request.Checks),
                        modBy,
                        isUpdate: true);

                    if (!syncResult)
                    {
                        transaction.Rollback();
                        response.Message = "Failed to sync module associations.";
                        return response;
                    }
                }

                // Assignees are replaced, not merged: all existing rows are removed first. For
                // example, AssignedTo [4, 7] leaves exactly two rows, while a null or empty
                // AssignedTo leaves the tracker with no assignees.
                await _actionTrackersRepo.DeleteActionTrackerAssigneesByActionTrackerIdAsync(
                    actionTrackerId, modBy, _conn, transaction);

                if (request.AssignedTo != null && request.AssignedTo.Any())
                {
                    var newAssignees = new List<DAL.Models.ActionTrackersAssigneesDbo>();
                    foreach (var userId in request.AssignedTo)
                    {
                        newAssignees.Add(new DAL.Models.ActionTrackersAssigneesDbo
                        {
                            ActionTrackerId = actionTrackerId,
                            AssignedTo = userId,
                            OrganisationId = orgId,
                            CreatedOn = utcNow,
                            ModifiedOn = utcNow,
                            CreatedBy = modBy,
                            ModifiedBy = modBy,
                            Status = RecordStatus.Active
                        });
                    }
                    await _actionTrackersRepo.InsertActionTrackerAssigneesAsync(newAssignees, _conn, transaction);
                }

                // Department associations are always upserted. A null Department list is sent as
                // an empty list.
                int departmentSectionModuleId = new TaltetorRepo(_connectionString)
                    .GetMimetoModuleIdByModuleName("Departments");

                await ModuleAssociationHelper.UpsertActionTrackerDepartmentAssociationsAsync(
                    _conn,
                    transaction,
                    orgId,
                    actionTrackerMimetoModuleId,
                    departmentSectionModuleId,
                    actionTrackerId,
                    request.Department ?? new List<int>(),
                    modBy,
                    isUpdate: true);

                // Clearing the transaction after the commit stops the catch block from calling
                // Rollback on a finished transaction.
                transaction.Commit();
                transaction = null;

                // The whole ActorContext is replaced by a single "AssignedUser" entry holding the
                // new assignees. Notification rules keyed on "AssignedUser" then reach those
                // users, and the other keys the client sent are not available to notifications.
                if (request.AssignedTo != null && request.AssignedTo.Any())
                    request.ActorContext = new Dictionary<string, List<int>> { { "AssignedUser", request.AssignedTo } };

                // Notifications are sent only when the workflow returned at least one notification
                // rule.
                if (hasExplicitWorkflowResponse && workflowNotifications != null && workflowNotifications.Any())
                {
                    // These template parameters are shared by every notification in this call. The
                    // user name falls back to an empty string.
                    var emailFooter = GetValueFromAdditionalSettings(orgDetails?.AdditionalSettings, "emailFooter");
                    var templateParams = new Dictionary<string, string>
                    {
                        { "ActionTrackerId", actionTrackerId.ToString() },
                        { "OrgId", orgId.ToString() },
                        { "ActionTrackerLink", GenerateAlertLink(orgId, actionTrackerId) },
                        { "EmailFooter", emailFooter },
                        { "UserName", userDetailsForOrg?.DisplayName ?? string.Empty }
                    };

                    var notificationsToEnqueue = new List<DAL.Models.DTOs.NotificationOrchestrator.NotificationOrchestratorRequestDto>();
                    var usersRepoForNotifications = new UsersRepo(_connectionString);
                    // Each distinct role is resolved once, limited to the tracker's site, which
                    // has just been set from request.SiteId. A null result becomes an empty list.
                    var resolvedRoleUsers = new Dictionary<int, List<int>>();
                    foreach (var roleId in workflowNotifications
                        .Where(n => n.NotifyRoleId.HasValue)
                        .Select(n => n.NotifyRoleId.Value)
                        .Distinct())
                    {
                        resolvedRoleUsers[roleId] = usersRepoForNotifications
                            .GetUsersIdByRoleIds(orgId, new List<int> { roleId }, actionTracker.SiteId) ?? new List<int>();
                    }

                    // Rules are grouped by template. Direct users, role members and dynamic-actor
                    // users are combined in a HashSet, so a user is notified once per template.
                    // For example, template 5 with user 9 directly and role 3 containing users 9
                    // and 12 gives notifications for 9 and 12 only.
                    foreach (var group in workflowNotifications.GroupBy(n => n.TemplateId))
                    {
                        var resolvedUserIds = new HashSet<int>();

                        foreach (var notificationRule in group)
                        {
                            if (notificationRule.NotifyUserId.HasValue)
                                resolvedUserIds.Add(notificationRule.NotifyUserId.Value);

                            if (notificationRule.NotifyRoleId.HasValue &&
                                resolvedRoleUsers.TryGetValue(notificationRule.NotifyRoleId.Value, out var rUsers))
                            {
                                foreach (var rid in rUsers) resolvedUserIds.Add(rid);
                            }

                            if (!string.IsNullOrWhiteSpace(notificationRule.DynamicActorKey) &&
                                request.ActorContext != null &&
                                request.ActorContext.TryGetValue(notificationRule.DynamicActorKey, out var dUsers) &&
                                dUsers != null)
                            {
                                foreach (var did in dUsers) resolvedUserIds.Add(did);
                            }
                        }

                        // Each queued item targets a single user id. The role and dynamic actor
                        // fields are null because they have already been turned into user ids.
                        foreach (var finalUserId in resolvedUserIds)
                        {
                            notificationsToEnqueue.Add(new DAL.Models.DTOs.NotificationOrchestrator.NotificationOrchestratorRequestDto
                            {
                                TemplateId = group.Key,
                                EntityType = "action_trackers",
                                NotifyUserId = finalUserId,
                                NotifyRoleId = null,
                                NotifyDynamicActor = null,
                                EntityContext = new DAL.Models.DTOs.NotificationOrchestrator.EntityContextDto { Parameters = templateParams },
                                ActorContext = request.ActorContext
                            });
                        }
                    }

                    // Nothing is queued when no user was resolved. The topic name is read from the
                    // NOTIFICATIONS_ORCHESTRATOR_TOPIC_NAME app setting.
                    if (notificationsToEnqueue.Any())
                    {
                        LogInfo("Pushing action tracker update notification events to NSQ", null, "UpdateActionTrackerByIdAsync");
                        string notificationTopicName = ConfigurationManager.AppSettings["NOTIFICATIONS_ORCHESTRATOR_TOPIC_NAME"];
                        NsqHelper.AddToNSQ(notificationsToEnqueue, notificationTopicName, false);
                    }
                }


                // On success, Data carries the tracker id and NextUiScreen comes from the workflow
                // result.
                response.Status = ResponseStatus.Success;
                response.Message = "Action tracker updated successfully.";
                response.Data = new DynamicIdResponse<int>(actionTrackerId);
                response.NextUiScreen = nextUi;
            }
            catch (Exception ex)
            {
                // Rolls back only while a transaction is still open. The caller gets a generic
                // Error message, and the exception is logged.
                transaction?.Rollback();
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "UpdateActionTrackerByIdAsync");
            }

            return response;
        }
    }
}

/*
 * Updates one safety alert for an organisation and returns a BaseResponse that stays Fail unless
 * every required step succeeds. It first checks that the organisation, the alert, the site and the
 * category exist. It then runs the workflow transition for the requested trigger and writes an
 * audit record holding the old and new snapshots. Inside one MySQL transaction it saves the alert
 * row, upserts its checks row, syncs module associations and replaces the assignees. Only after
 * commit does it publish the trigger event, the timer event and, when the workflow returned any,
 * notification requests to NSQ.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Threading.Tasks;
using Amazon.SimpleNotificationService.Model;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Data;
using DocumentService;
using System.Web;
using System.Reflection;
using IncidentReporter.DAL.Models.DTOs.SafetyAlerts;
using System.Security.Cryptography.X509Certificates;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
using IncidentReporter.DAL.Models.DTOs.ModuleTrigger;
using IncidentReporter.DAL.Models.DTOs.NotificationOrchestrator;

namespace IncidentReporter.API.BLL
{
    public partial class SafetyAlertsBll : BaseBLL
    {
        /// <summary>
        /// Lookups and the audit insert run before any transactional write, so every early return
        /// before the transaction leaves the stored alert untouched.
        /// </summary>
        public async Task<BaseResponse> UpdateSafetyAlertByIdAsync(int orgId, int alertId, UpdateSafetyAlertRequestDto request)
        {
            // The response starts as Fail, so each early return below only has to set a message;
            // Success is set in one place, after commit.
            var response = new BaseResponse(ResponseStatus.Fail);
            // Declared outside the try so the finally block can close it on every exit path,
            // including rollbacks and exceptions.
            MySqlConnection conn = null;
            try
            {
                // The validations run in a fixed order (organisation, alert, site, category), and
                // the first missing item decides the failure message.
                var organisation = await new OrganisationRepo(_connectionString).GetOrgById(orgId);
                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                var alert = await _safetyAlertsRepo.GetSafetyAlertByIdAsync(orgId, alertId);
                if (alert == null)
                {
                    response.Message = "Safety alert not found by given ID";
                    return response;
                }

                // Captured before the workflow call and before the alert fields are overwritten,
                // so the audit and timer code can still fall back to the state the alert had on
                // entry.
                string OldState = alert.AlertState;
                var site = new IncidentsRepo(_connectionString).GetLocationByOrgIdAndId(orgId, request.SiteId);
                if (site == null)
                {
                    response.Message = "Site not found or inactive for given site Id";
                    return response;
                }

                // The module id is looked up by the name "Safety Alerts" and reused for the
                // category lookup, the workflow, the audit record, association sync, trigger
                // config and notifications.
                int moduleId = new TaltetorRepo(_connectionString).GetMimetoModuleIdByModuleName("Safety Alerts");
                var category = await new CategoryConfigurationsRepo(_connectionString).GetCategoryConfigurationByIdAsync(orgId, moduleId, request.CategoryId);
                if (category == null)
                {
                    response.Message = "Safety alert category not found by ID";
                    return response;
                }

                // Scans every section, and the last section whose SectionType equals "comment"
                // (case-insensitive) wins. When SectionFiles is missing or is not a JSON array,
                // the `as` cast leaves attachedFiles null rather than empty.
                JArray attachedFiles = new JArray();
                var sections = request.Checks["Sections"] as JArray;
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

                // The stored checks are read before anything is written. They feed the old audit
                // snapshot, the existing action history and notification recipient resolution.
                var oldChecks = await _safetyAlertsRepo.GetSafetyAlertChecksAsync(alert.Id, orgId);

                // Requested assignee ids are copied into ActorContext under "AssignedUser" before
                // the workflow call, so the transition and the notifications can resolve that
                // dynamic actor. An empty or null list leaves ActorContext as it was, possibly
                // null.
                if (request.AssignedTo != null && request.AssignedTo.Any())
                {
                    request.ActorContext = request.ActorContext ?? new Dictionary<string, List<int>>();
                    request.ActorContext["AssignedUser"] = request.AssignedTo;
                }

                // Actions already recorded on this alert are passed to the workflow, which can use
                // them when evaluating the transition.
                var actionChecks = ActionChecksHelper.ExtractActionsTaken(oldChecks?.ActionChecks);
                var workflowDimensions = EntityStateWorkflowHandler.GetWorkflowDimensions(request.CategoryId);
                // Only roles that have a MimetoRoleId are kept; users with none pass an empty
                // list.
                var userMimetoRoles = new UsersRepo(_connectionString).GetUserMimetoRoleByUserIdOrgId(_currentUserDetails.CurentUserId, orgId)
                    .Where(mimetoRole => mimetoRole.MimetoRoleId.HasValue)
                    .Select(mimetoRole => mimetoRole.MimetoRoleId.Value)
                    .ToList();

                // Saved before the alert is mutated, because the trigger event needs the state
                // type from before this update.
                var previousStateTypeId = alert.AlertStateTypeId;
                // The response object is handed to the handler so that, on failure, the handler
                // can fill in the reason, which is returned unchanged.
                var transitionResult = await new EntityStateWorkflowHandler()
                    .ExecuteWorkflowTransitionAsync(
                        orgId,
                        moduleId,
                        alert.Id,
                        alert.AlertState,
                        _currentUserDetails.CurentUserId,
                        userMimetoRoles,
                        alert.CreatedBy,
                        request.Trigger,
                        request.Comments,
                        response,
                        actionChecks,
                        workflowDimensions,
                        request.ActorContext).ConfigureAwait(false);
                if (!transitionResult.IsSuccess)
                {
                    return response;
                }

                // When the workflow reports no state change, the other fields are still updated
                // and only the state columns are left as they were.
                var isEntityStateChanged = transitionResult.IsEntityStateChanged;
                var didStateAdvance = true;
                var newEntityState = transitionResult.NewState;
                var newStateTypeId = transitionResult.NewStateTypeId;
                var nextUiScreen = transitionResult.NextUiScreen;
                var notifications = transitionResult.Notifications;
                var recordedAction = transitionResult.RecordedAction;

                var transitionUser = await new UsersRepo(_connectionString).GetUserDetailsAsync(_currentUserDetails.CurentUserId, orgId);
                // The stored checks are a JSON string and are parsed first. Both old and new
                // checks then go through the same steps (dates stripped of time, date-times shown
                // in 12-hour format), so the two audit snapshots use one date form.
                var oldChecksToken = oldChecks?.Checks != null
                        ? DateConversionHelper.ConvertDateTimeChecksTo12HrFormat(
                            DateConversionHelper.StripTimeFromDateChecks(JsonConvert.DeserializeObject<JToken>(oldChecks.Checks)))
                        : null;
                var requestChecksToken = request.Checks != null
                    ? DateConversionHelper.ConvertDateTimeChecksTo12HrFormat(
                        DateConversionHelper.StripTimeFromDateChecks(request.Checks))
                    : null;

                // Assignees are reloaded from the repository, so the old snapshot and the
                // notification fallback reflect the stored assignee rows rather than whatever the
                // alert object held.
                alert.AssignedTo = await _safetyAlertsRepo.GetSafetyAlertAssigneesAsync(alertId);
                var assignToOld = alert.AssignedTo.Select(u => u.UserName).ToList();

                var oldAudit = new AuditLogSafetyAlertsDbo
                {
                    Description = alert.Description,
                    AlertTimestamp = alert.AlertTimestamp,
                    DueDate = alert.DueDate,
                    AssignedTo = assignToOld,
                    Checks = oldChecksToken,
                    State = OldState
                };

                // Stays empty when no assignees are requested, so the new audit snapshot then
                // shows no assignees.
                var assignedTo = new List<string>();
                if (request.AssignedTo != null && request.AssignedTo.Any())
                {
                    var reportedUsers = await _safetyAlertsRepo.GetUsersByIdsAsync(request.AssignedTo);
                    assignedTo = reportedUsers.Select(u => u.UserName).ToList();
                }

                // One timestamp is shared by the alert's ModifiedOn, the action entry, the checks
                // rows, the assignee rows and the timer event, so all of them carry the same time.
                var currentTimestamp = DateTime.UtcNow;
                var currentUserId = _currentUserDetails.CurentUserId;
                var timerActorName = transitionUser?.DisplayName ?? string.Empty;
                // Falls back to the entry state when the workflow returns no state name. For
                // example, if the old state is "Open" and NewState is empty, the action entry
                // records "Open".
                var timerState = !string.IsNullOrWhiteSpace(newEntityState) ? newEntityState : OldState;
                // Produces the full action-checks JSON: the existing history plus one new entry
                // describing this transition, built from the workflow's recorded action. Every
                // recorded-action field is null when the workflow recorded none.
                var actionChecksJson = ActionChecksHelper.AppendAction(
                    oldChecks?.ActionChecks,
                    request.Checks,
                    request.ActorContext,
                    new ActionCheckEntryDto
                    {
                        UserId = currentUserId,
                        UserName = transitionUser?.DisplayName,
                        StateName = timerState,
                        DynamicActor = recordedAction?.DynamicActorKey, 
                        TimestampUtc = currentTimestamp,
                        ActionType = recordedAction?.ActionType,
                        TransitionId = recordedAction?.TransitionId,
                        Trigger = recordedAction?.Trigger,
                        MatchedRuleId = recordedAction?.MatchedRuleId,
                        StageOrder = recordedAction?.StageOrder,
                        IsFinalizingAction = recordedAction?.IsFinalizingAction,
                        GroupKey = recordedAction?.GroupKey,
                        Comments = recordedAction?.Comments,
                        ActedOn = recordedAction?.ActedOn
                    });
                // A separate projection of the request checks is stored alongside them for list
                // pages.
                var listPageChecksJson = ListPageChecksHelper.BuildListPageChecksJson(request.Checks);

                // StateName and StateTypeId come straight from the transition result, so they may
                // be empty when the state did not change. The role recorded is the user's first
                // role, or null when the user has none.
                var transitionHistoryDoc = new AuditLogTransitionHistoryDbo
                {
                    StateName = transitionResult.NewState,
                    WorkflowStateId = null,
                    StateTypeId = transitionResult.NewStateTypeId,
                    Trigger = request.Trigger,
                    UserId = _currentUserDetails.CurentUserId,
                    UserName = transitionUser?.DisplayName,
                    UserMimetoRoleId = userMimetoRoles.Count > 0 ? userMimetoRoles.First() : (int?)null,
                    TransitionedAt = DateTime.UtcNow,
                    CreatedByPicture = transitionUser.Photo,
                    SectionFiles = attachedFiles,
                    Location = GeoHelper.ExtractLocationFromChecks(request.Checks)
                };

                // The new snapshot uses the request values and falls back to the old state name
                // when the workflow gave none, mirroring the timer-state rule above.
                var auditDoc = new AuditLogRecordsDbo
                {
                    ModuleId = moduleId,
                    EntityId = alert.Id,
                    OrganisationId = orgId,
                    OldValue = oldAudit,
                    NewValue = new AuditLogSafetyAlertsDbo
                    {
                        Description = request.Description,
                        AlertTimestamp = request.AlertTimestamp,
                        DueDate = request.DueDate,
                        AssignedTo = assignedTo,
                        Checks = requestChecksToken,
                        State = string.IsNullOrEmpty(newEntityState) ? OldState : newEntityState
                    },
                    CreatedBy = _currentUserDetails.CurentUserId,
                    CreatedByName = transitionUser?.DisplayName,
                    CreatedOn = DateTime.UtcNow,
                    TransitionHistoryData = transitionHistoryDoc
                };

                // The audit record goes through _conn, not the transaction opened below, so it
                // stays in place even when a later step rolls back.
                await new AuditLogHistoryRepo(_conn).InsertAuditLogRecordAsync(auditDoc);

                // Fields are copied onto the loaded entity, so columns the request does not carry
                // keep their stored values when the whole row is written back.
                alert.SiteId = request.SiteId;
                alert.CategoryId = request.CategoryId;
                alert.Description = request.Description;
                alert.ReportedBy = alert.ReportedBy;
                alert.AlertTimestamp = request.AlertTimestamp;
                alert.DueDate = request.DueDate;
                alert.ModifiedOn = currentTimestamp;
                alert.ModifiedBy = currentUserId;

                if (isEntityStateChanged)
                {
                    alert.AlertState = newEntityState;
                    alert.AlertStateTypeId = newStateTypeId;
                }

                // A dedicated connection is opened so that the transaction below can span the
                // alert, checks, associations and assignee writes.
                conn = new MySqlConnection(_connectionString);
                await conn.OpenAsync();
                using (var transaction = await conn.BeginTransactionAsync())
                {
                    // The repository is built on conn, so the alert, checks and assignee writes
                    // take part in this transaction with the association sync.
                    var transactionRepo = new SafetyAlertsRepo(conn);
                    int rowsUpdated = await transactionRepo.UpdateSafetyAlertAsync(alert);
                    // Zero rows means the alert row was not updated. Nothing has been written in
                    // this transaction yet, so rolling back leaves the stored data unchanged.
                    if (rowsUpdated <= 0)
                    {
                        transaction.Rollback();
                        response.Message = "Safety alert update failed";
                        return response;
                    }

                    // The checks are written as an upsert, with the update attempted first. When
                    // the request has no checks, the Checks column is written as null, but action
                    // and list-page checks are still saved.
                    var rowsCheckUpdated = await transactionRepo.UpdateSafetyAlertChecksAsync(new SafetyAlertChecksDbo
                    {
                        SafetyAlertId = alert.Id,
                        OrganisationId = orgId,
                        Checks = request.Checks != null ? JsonConvert.SerializeObject(request.Checks) : null,
                        ActionChecks = actionChecksJson,
                        ListPageChecks = listPageChecksJson,
                        ModifiedOn = currentTimestamp,
                        ModifiedBy = currentUserId,
                        Status = RecordStatus.Active
                    });

                    // An insert happens only when the request carries checks and no existing row
                    // was updated. If the request has no checks and no row exists, no checks row
                    // is created.
                    if (request.Checks != null && rowsCheckUpdated <= 0)
                    {
                        await transactionRepo.InsertSafetyAlertChecksAsync(new SafetyAlertChecksDbo
                        {
                            SafetyAlertId = alert.Id,
                            OrganisationId = orgId,
                            Checks = request.Checks != null ? JsonConvert.SerializeObject(request.Checks) : null,
                            ActionChecks = actionChecksJson,
                            ListPageChecks = listPageChecksJson,
                            CreatedOn = currentTimestamp,
                            ModifiedOn = currentTimestamp,
                            CreatedBy = currentUserId,
                            ModifiedBy = currentUserId,
                            Status = RecordStatus.Active
                        }).ConfigureAwait(false);
                    }

                    // The sync runs on the same connection and transaction. A false result rolls
                    // back the alert and checks writes made above as well.
                    bool synced = await ModuleAssociationHelper.SyncAssociationsAsync(
                        conn, transaction,
                        orgId, moduleId, alertId,
                        request.CategoryId,
                        request.Checks,
                        currentUserId,
                        isUpdate: true);

                    if (!synced)
                    {
                        transaction.Rollback();
                        response.Message = "Failed to sync module associations.";
                        return response;
                    }
                    
                    // Assignees are replaced, not merged: every current row is deleted first, then
                    // the requested ids are inserted. An empty or null AssignedTo therefore leaves
                    // the alert with no assignees. Duplicate ids in the request each produce their
                    // own row.
                    await transactionRepo.DeleteSafetyAlertAssigneesByAlertIdAsync(alertId, currentUserId);
                    if (request.AssignedTo != null && request.AssignedTo.Any())
                    {
                        var assigneesList = new List<SafetyAlertAssigneeDbo>();
                        foreach (var assignedToUserId in request.AssignedTo)
                        {
                            assigneesList.Add(new SafetyAlertAssigneeDbo
                            {
                                SafetyAlertId = alertId,
                                AssignedTo = assignedToUserId,
                                CreatedOn = currentTimestamp,
                                ModifiedOn = currentTimestamp,
                                CreatedBy = currentUserId,
                                ModifiedBy = currentUserId,
                                Status = RecordStatus.Active
                            });
                        }
                        await transactionRepo.InsertSafetyAlertAssigneesAsync(assigneesList);
                    }

                    // Committed before any event is published, so subscribers never see an update
                    // that could still be rolled back.
                    transaction.Commit();

                    // Module trigger event — failures never affect the response.
                    try
                    {
                        // The trigger config is looked up by organisation, module, the
                        // "record_updated" event and the category id. Without an active config, no
                        // event is sent.
                        bool triggerSet = await new ModuleTriggerConfigsRepo(_connectionString)
                            .HasActiveTriggerConfigAsync(orgId, moduleId, "record_updated", category.Id)
                            .ConfigureAwait(false);
                        if (triggerSet)
                        {
                            // NewStateTypeId is read from the alert after the update, so it equals
                            // the previous type id whenever the workflow did not change the state.
                            ModuleTriggerHelper.PublishTriggerEvent(new ModuleTriggerEventDto
                            {
                                OrgId                = orgId,
                                SourceModuleId       = moduleId,
                                SourceRecordId       = alertId,
                                TriggerEvent         = "record_updated",
                                CurrentUserId        = currentUserId,
                                PreviousStateTypeId  = previousStateTypeId,
                                NewStateTypeId       = alert.AlertStateTypeId,
                                SourceModuleTypeId   = category.Id,
                                SourceChecksJson     = request.Checks != null
                                                           ? JsonConvert.SerializeObject(request.Checks)
                                                           : null,
                                SourceDbColumns      = ModuleTriggerHelper.ExtractDbColumns(alert)
                            });
                        }
                    }
                    catch (Exception triggerEx)
                    {
                        // The error is only logged; the trigger step has its own catch, so the
                        // response can still become Success.
                        LogError(triggerEx, null, nameof(UpdateSafetyAlertByIdAsync));
                    }


                    var emailFooter = GetValueFromAdditionalSettings(organisation?.AdditionalSettings, "emailFooter");

                    // The timer event receives the alert state after the update and the site name
                    // resolved during validation. Unlike the trigger step, it has no catch of its
                    // own, so an exception here reaches the outer handler.
                    PublishSafetyAlertTimerEvent(moduleId, alert, request.Checks, alert.AlertState, currentTimestamp, currentUserId, site?.LocationName, emailFooter, timerActorName, "updated", request.ActorContext);

                    // Success is set after commit and after both publishing steps; the
                    // notification block below runs once the transaction scope has ended.
                    response.Status = ResponseStatus.Success;
                    response.Message = "Safety alert updated successfully.";
                    response.Data = new { AlertId = alertId };
                    response.NextUiScreen = nextUiScreen;
                }

                // Workflow notifications
                if (didStateAdvance && notifications != null && notifications.Any())
                {
                    // Notifications are built only when the workflow returned at least one.
                    var emailFooter = GetValueFromAdditionalSettings(organisation?.AdditionalSettings, "emailFooter");
                    var alertDescription = GetDescriptionFromChecksInternal(request.Checks);
                    var alertFollower = transitionUser?.DisplayName ?? string.Empty;
                    // Falls back to the assignees loaded before the update when the request names
                    // none. For example, a request with an empty AssignedTo and stored assignees
                    // "A" and "B" makes the notifications list "A" and "B".
                    var notificationAssignees = assignedTo != null && assignedTo.Any() ? assignedTo : assignToOld;
                    // Every notification shares one parameter set. Department, section and the
                    // assignee roles are resolved from the new checks, with the old checks token
                    // passed as a second source.
                    var contextParams = new Dictionary<string, string>
                    {
                        { "alertId", alertId.ToString() },
                        { "orgId", orgId.ToString() },
                        { "alertLink", GenerateAlertLink(orgId, alertId) },
                        { "EmailFooter", emailFooter },
                        { "UserName", alertFollower },
                        { "Changes", request.Comments ?? string.Empty },
                        { "description", alertDescription },
                        { "Department", ResolveCheckValueInternal(request.Checks, oldChecksToken, ConstantsDBO.DepartmentCheckLabels) },
                        { "Section", ResolveCheckValueInternal(request.Checks, oldChecksToken, ConstantsDBO.SectionCheckLabels) },
                        { "AssignedTo", ResolveAssignedToInternal(request.Checks, oldChecksToken, notificationAssignees, ConstantsDBO.AssignedToUserCheckLabels) },
                        { "AssignedToSectionIncharge", ResolveCheckValueInternal(request.Checks, oldChecksToken, ConstantsDBO.AssignedToSectionInchargeCheckLabels) },
                        { "AssignedToDso", ResolveCheckValueOrNaInternal(request.Checks, oldChecksToken, ConstantsDBO.AssignedToDsoCheckLabels) },
                        { "AssignedToAso", ResolveCheckValueInternal(request.Checks, oldChecksToken, ConstantsDBO.AssignedToAsoCheckLabels) }
                    };

                    var allNotificationRequests = new List<NotificationOrchestratorRequestDto>();

                    // Each workflow notification becomes one orchestrator request tagged as a
                    // "safety_alerts" Update. The recipient user is resolved from the alert
                    // creator and the action history as it was before this update.
                    var notificationRequests = notifications
                        .Select(n => new NotificationOrchestratorRequestDto
                        {
                            TemplateId = n.TemplateId,
                            TargetType = n.TargetType,
                            RecipientScopePolicy = n.RecipientScopePolicy,
                            EntityType = "safety_alerts",
                            EventType = "Update",
                            ModuleId = moduleId,
                            NotifyUserId = EntityStateWorkflowHandler.ResolveNotifyUserId(n, alert.CreatedBy, oldChecks?.ActionChecks),
                            NotifyRoleId = n.NotifyRoleId,
                            NotifyDynamicActor = n.DynamicActorKey,
                            EntityContext = new EntityContextDto { Parameters = contextParams },
                            ActorContext = request.ActorContext
                        })
                        .ToList();

                    allNotificationRequests.AddRange(notificationRequests);

                    if (allNotificationRequests.Any())
                    {
                        LogInfo("Pushing safety alert update notification events to NSQ", null, nameof(UpdateSafetyAlertByIdAsync));
                        // The topic name is read from app settings on each call.
                        var notificationsTopic = ConfigurationManager.AppSettings["NOTIFICATIONS_ORCHESTRATOR_TOPIC_NAME"];
                        NsqHelper.AddToNSQ(allNotificationRequests, notificationsTopic, false);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one thrown after commit, turns the response into Error
                // with a generic message. In that case the database changes already committed stay
                // in place.
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(UpdateSafetyAlertByIdAsync));
            }
            finally
            {
                // Closing is skipped when the connection was never created or never opened, as on
                // the early returns before the transaction.
                if (conn != null && conn.State == System.Data.ConnectionState.Open)
                {
                    await conn.CloseAsync();
                }
            }

            // Reached after the catch or after the notification step, returning whichever status
            // the response holds at that point.
            return response;
        }
    }
}

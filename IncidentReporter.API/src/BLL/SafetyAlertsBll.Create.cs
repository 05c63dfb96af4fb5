/*
 * Creates a safety alert for an organisation. It first checks the organisation, site, category and
 * start trigger, and asks the entity-state workflow for the alert's initial state. It then writes
 * the alert row, its audit record, its checks, its module associations and its assignees on one
 * MySQL connection inside a single transaction, and rolls back when the insert or the association
 * sync reports failure. Only after commit does it publish record-created trigger events, a timer
 * event and workflow notifications. Failures in trigger or notification publishing are logged and
 * do not change the result. Every exit path returns a BaseResponse whose status starts as Fail and
 * becomes Success only at the end of the happy path.
 */
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
using IncidentReporter.DAL.Models.DTOs.ModuleTrigger;
using IncidentReporter.DAL.Models.DTOs.NotificationOrchestrator;
using IncidentReporter.DAL.Models.DTOs.SafetyAlerts;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Web;

namespace IncidentReporter.API.BLL
{
    public partial class SafetyAlertsBll : BaseBLL
    {
        public async Task<BaseResponse> CreateSafetyAlertAsync(
            int orgId,
            CreateSafetyAlertRequestDto request)
        {
            // The status starts as Fail, so each early return below only has to set a message;
            // only the final success block and the outer catch change the status.
            var response = new BaseResponse(ResponseStatus.Fail);
            // The referrer URL is read null-safely, so it can be null outside an HTTP request; it
            // is only passed on to the QR code path update for the checks.
            var requestUrl = System.Web.HttpContext.Current?.Request?.UrlReferrer?.ToString();
            // The connection is declared outside the try so that the outer finally can close it;
            // it stays null on every validation return before the transaction step.
            MySqlConnection connection = null;

            try
            {
                // The organisation, site, category and start trigger are all checked before any
                // write, so failing any of them leaves the database untouched.
                var organisation = await new OrganisationRepo(_connectionString).GetOrgById(orgId);
                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                var site = new IncidentsRepo(_connectionString)
                    .GetLocationByOrgIdAndId(orgId, request.SiteId);
                if (site == null)
                {
                    response.Message = "Site not found or inactive for given site Id";
                    return response;
                }

                // The module id comes from the module name and is reused for the category lookup,
                // the workflow, the audit record, the association sync, the trigger config lookup
                // and the notifications.
                var moduleId = new TaltetorRepo(_connectionString).GetMimetoModuleIdByModuleName("Safety Alerts");
                var category = await new CategoryConfigurationsRepo(_connectionString)
                    .GetCategoryConfigurationByIdAsync(orgId, moduleId, request.CategoryId);
                if (category == null)
                {
                    response.Message = "Safety alert category not found by ID";
                    return response;
                }

                var startTrigger = request.StartTrigger;
                if (string.IsNullOrWhiteSpace(startTrigger))
                {
                    response.Message = "Start trigger for record is not found.";
                    return response;
                }

                // The assignee ids are stored under the "AssignedUser" key, replacing any entry
                // the caller sent there. This happens before the workflow call because the same
                // ActorContext is passed to it and later to the timer and notification events.
                if (request.AssignedTo != null && request.AssignedTo.Any())
                {
                    request.ActorContext = request.ActorContext ?? new Dictionary<string, List<int>>();
                    request.ActorContext["AssignedUser"] = request.AssignedTo;
                }
                // The workflow dimensions are derived from the requested category id alone, not
                // from the category record loaded above.
                var workflowDimensions = EntityStateWorkflowHandler.GetWorkflowDimensions(request.CategoryId);

                // Roles with a null MIMETO role id are dropped. An empty list is still passed to the
                // workflow, and the audit entry below then records no role.
                var roles = new UsersRepo(_connectionString)
                    .GetUserMimetoRoleByUserIdOrgId(_currentUserDetails.CurentUserId, orgId)
                    .Where(r => r.MimetoRoleId != null)
                    .Select(r => r.MimetoRoleId.Value)
                    .ToList();

                var initialStateResult = await new EntityStateWorkflowHandler().InitializeWorkflowStateAsync(
                    orgId,
                    moduleId,
                    new InitializeWorkflowStateRequestDto
                    {
                        Dimensions = workflowDimensions,
                        StartTriggerName = request.StartTrigger,
                        User = new UserContextDto
                        {
                            UserId = _currentUserDetails.CurentUserId,
                            Roles = roles
                        }
                    },
                    request.ActorContext).ConfigureAwait(false);

                // A workflow failure returns its own error message with status Fail; no connection
                // has been opened at this point.
                if (!initialStateResult.IsSuccess)
                {
                    response.Message = initialStateResult.ErrorMessage;
                    return response;
                }

                // Only the first remaining role is kept for the audit transition. For example,
                // roles [7, 12] record 7, and an empty list records null.
                var firstRoleModel = roles.Count > 0 ? roles.First() : (int?)null;

                var alertState = initialStateResult.StateName;
                var alertStateTypeId = initialStateResult.StateTypeId;
                // This one UTC instant stamps CreatedOn and ModifiedOn on the alert, the checks
                // and the assignees, and also the transition and the action-check entry, so all
                // rows written for the creation share the same time.
                var actionTimestampUtc = DateTime.UtcNow;
                var currentUserId = _currentUserDetails.CurentUserId;

                // For an anonymous report, ReportedBy is left null while CreatedBy and ModifiedBy
                // still hold the current user id.
                var isAnonymous = IsAnonymousReportingRequested(request);

                // The UID is generated from the organisation, site and category before the
                // transaction starts, so it is not part of the rollback.
                var uid = await GenerateUIDAsync(orgId, request.SiteId, category.Id);
                var safetyAlert = new SafetyAlertsDbo
                {
                    OrganisationId = orgId,
                    SiteId = request.SiteId,
                    CategoryId = category.Id,
                    Uid = uid,
                    Description = request.Description,
                    AlertState = alertState,
                    AlertStateTypeId = alertStateTypeId,
                    ReportedBy = isAnonymous ? (int?)null : currentUserId,
                    IsAnonymous = isAnonymous,
                    AlertTimestamp = request.AlertTimestamp,
                    DueDate = request.DueDate,
                    CreatedOn = actionTimestampUtc,
                    ModifiedOn = actionTimestampUtc,
                    CreatedBy = currentUserId,
                    ModifiedBy = currentUserId,
                    Status = RecordStatus.Active
                };

                // userName is declared outside the transaction block because the timer event and
                // the notification parameters use it after commit. It stays empty if the display
                // name cannot be resolved.
                string userName = string.Empty;

                // Step 1: Insert safety alert first (parent) within a transaction
                connection = new MySqlConnection(_connectionString);
                // OpenAsync must complete before BeginTransactionAsync, and every write below must
                // use this same connection to be covered by the transaction.
                await connection.OpenAsync();
                var transaction = await connection.BeginTransactionAsync();

                try
                {
                    // The alert, its audit record, checks and assignees are written through
                    // repositories on the connection opened above, so they take part in its
                    // transaction with the association sync and a rollback undoes them all.
                    var transactionRepo = new SafetyAlertsRepo(connection);
                    // A non-positive id is treated as a failed insert: the transaction is rolled
                    // back and the response keeps status Fail.
                    var insertedAlertId = await transactionRepo.InsertSafetyAlertAsync(safetyAlert);

                    if (insertedAlertId <= 0)
                    {
                        transaction.Rollback();
                        response.Message = "Safety alert creation failed";
                        return response;
                    }

                    // The new id is copied back onto the alert object so the trigger event's DB
                    // columns and the response data carry it.
                    safetyAlert.Id = insertedAlertId;

                    // Resolve actor name and identity details from current user context
                    var currentUser = await new UsersRepo(_connectionString)
                        .GetUserDetailsAsync(currentUserId, orgId);

                    // Anonymous submissions are attributed only to "Anonymous" and persist no reporter photo.
                    string currentUserName = isAnonymous ? "Anonymous" : currentUser?.DisplayName;
                    // userName becomes "Anonymous" for anonymous reports, the display name
                    // otherwise, and an empty string when the user lookup returns no name.
                    userName = currentUserName ?? string.Empty;

                    List<string> assignedUserNames = new List<string>();
                    if (request.AssignedTo != null && request.AssignedTo.Any())
                    {
                        // Assignee names for the audit record are read through the
                        // _safetyAlertsRepo field rather than transactionRepo. The same names also
                        // feed the AssignedTo notification parameter.
                        assignedUserNames = (await _safetyAlertsRepo.GetUsersByIdsAsync(request.AssignedTo))
                            .Select(u => u.UserName).ToList();
                    }

                    // The audit record stores checks with date-times in 12-hour format, while the
                    // checks row stores the request's checks unformatted.
                    var formattedChecks = DateConversionHelper.ConvertDateTimeChecksTo12HrFormat(request.Checks);
                    // The location taken from the checks is attached only to the audit transition
                    // entry.
                    var capturedLocation = GeoHelper.ExtractLocationFromChecks(request.Checks);
                    var transitionData = new AuditLogTransitionHistoryDbo
                    {
                        StateName = alertState,
                        WorkflowStateId = null,
                        StateTypeId = alertStateTypeId,
                        Trigger = "Create",
                        UserId = currentUserId,
                        UserName = currentUserName,
                        UserMimetoRoleId = firstRoleModel,
                        TransitionedAt = actionTimestampUtc,
                        CreatedByPicture = isAnonymous ? null : currentUser?.Photo,
                        Location = capturedLocation
                    };

                    // Step 2.7: Insert audit log record
                    var auditLogRepo = new AuditLogHistoryRepo(connection);
                    // OldValue is null because this is a creation; NewValue snapshots the request
                    // fields and the assignee names.
                    var auditLogRecord = new AuditLogRecordsDbo
                    {
                        ModuleId = moduleId,
                        EntityId = insertedAlertId,
                        OrganisationId = orgId,
                        OldValue = null,
                        NewValue = new AuditLogSafetyAlertsDbo
                        {
                            Description = request.Description,
                            AlertTimestamp = request.AlertTimestamp,
                            DueDate = request.DueDate,
                            AssignedTo = assignedUserNames,
                            Checks = formattedChecks
                        },
                        CreatedBy = _currentUserDetails.CurentUserId,
                        CreatedByName = currentUserName,
                        CreatedOn = DateTime.UtcNow,
                        TransitionHistoryData = transitionData
                    };
                    // The audit insert uses a repository built on the transaction's connection, so
                    // a later rollback also removes this record.
                    await auditLogRepo.InsertAuditLogRecordAsync(auditLogRecord);

                    // Step 3: Insert checks
                    if (request.Checks != null)
                    {
                        // The subdomain and the deep link are built only when checks were
                        // supplied, and only after the insert, because the link needs the new
                        // alert id.
                        var subdomain = await new OrganisationRepo(_conn).GetSubDomainByOrgIdAsync(orgId).ConfigureAwait(false);
                        // With alert id 42 and orgId 5 the link is
                        // "/#/safety-alerts-v2/edit-safety-alert-v2/42?dlType=viewRecord&orgId=5".
                        var updatedRequestUrl = $"/#/safety-alerts-v2/edit-safety-alert-v2/{insertedAlertId}?dlType=viewRecord&orgId={orgId}";
                        // This runs before request.Checks is serialized for the checks row and the
                        // trigger event, so any change it makes to the checks is what gets stored
                        // and published.
                        new Utils().UpdateQrCodePath(
                            request.Checks,
                            "Safety Alerts",
                            insertedAlertId,
                            updatedRequestUrl,
                            subdomain,
                            requestUrl);

                        // The first argument is null because no action log exists yet, so the log
                        // starts with the single creation entry. Every field comes from
                        // RecordedAction through ?., so a missing recorded action yields null
                        // fields rather than an exception.
                        var actionChecksJson = ActionChecksHelper.AppendAction(
                            null,
                            request.Checks,
                            null,
                            new ActionCheckEntryDto
                            {
                                UserId = currentUserId,
                                UserName = currentUserName,
                                StateName = alertState,
                                DynamicActor = initialStateResult.RecordedAction?.DynamicActorKey,
                                TimestampUtc = actionTimestampUtc,
                                ActionType = initialStateResult.RecordedAction?.ActionType,
                                TransitionId = initialStateResult.RecordedAction?.TransitionId,
                                Trigger = initialStateResult.RecordedAction?.Trigger,
                                MatchedRuleId = initialStateResult.RecordedAction?.MatchedRuleId,
                                StageOrder = initialStateResult.RecordedAction?.StageOrder,
                                IsFinalizingAction = initialStateResult.RecordedAction?.IsFinalizingAction,
                                GroupKey = initialStateResult.RecordedAction?.GroupKey,
                                Comments = initialStateResult.RecordedAction?.Comments,
                                ActedOn = initialStateResult.RecordedAction?.ActedOn
                            });
                        // The list-page checks JSON is built from the same checks and stored
                        // alongside them in one row.
                        var listPageChecksJson = ListPageChecksHelper.BuildListPageChecksJson(request.Checks);
                        var alertChecks = new SafetyAlertChecksDbo
                        {
                            SafetyAlertId = insertedAlertId,
                            OrganisationId = orgId,
                            Checks = JsonConvert.SerializeObject(request.Checks),
                            ActionChecks = actionChecksJson,
                            ListPageChecks = listPageChecksJson,
                            CreatedOn = actionTimestampUtc,
                            ModifiedOn = actionTimestampUtc,
                            CreatedBy = currentUserId,
                            ModifiedBy = currentUserId,
                            Status = RecordStatus.Active
                        };
                        // The checks row is written only when checks were supplied; the
                        // association sync below still runs and receives the possibly null checks.
                        await transactionRepo.InsertSafetyAlertChecksAsync(alertChecks);
                    }

                    // The connection and transaction are passed explicitly so the associations
                    // commit or roll back with the alert. isUpdate is false because the record is
                    // new.
                    var associationSyncResult = await ModuleAssociationHelper.SyncAssociationsAsync(
                        connection,
                        transaction,
                        orgId,
                        moduleId,
                        insertedAlertId,
                        request.CategoryId,
                        request.Checks,
                        currentUserId,
                        isUpdate: false);
                    // A false result rolls back everything written so far, including the alert,
                    // audit record and checks, and returns status Fail.
                    if (!associationSyncResult)
                    {
                        transaction.Rollback();
                        response.Message = "Failed to sync module associations.";
                        return response;
                    }

                    // Step 5: Insert assignees
                    if (request.AssignedTo != null && request.AssignedTo.Any())
                    {
                        // Assignees are written last, one row per entry in AssignedTo, in list
                        // order, each with the shared creation timestamp.
                        var assignees = new List<SafetyAlertAssigneeDbo>();
                        foreach (var userId in request.AssignedTo)
                        {
                            assignees.Add(new SafetyAlertAssigneeDbo
                            {
                                SafetyAlertId = insertedAlertId,
                                AssignedTo = userId,
                                CreatedOn = actionTimestampUtc,
                                ModifiedOn = actionTimestampUtc,
                                CreatedBy = currentUserId,
                                ModifiedBy = currentUserId,
                                Status = RecordStatus.Active
                            });
                        }
                        await transactionRepo.InsertSafetyAlertAssigneesAsync(assignees);
                    }

                    // After Commit the alert is durable. None of the publishing steps below can
                    // undo it, and an exception thrown before this point leaves the inner block
                    // without committing.
                    transaction.Commit();

                    // Record-created trigger events are published only after the transaction commits.
                    try
                    {
                        // The lookup is scoped by module, the "record_created" event and the
                        // category id, so an event is published only when a matching active config
                        // exists.
                        var hasRecordCreatedTriggers = await new ModuleTriggerConfigsRepo(_connectionString)
                            .HasActiveTriggerConfigAsync(orgId, moduleId, "record_created", category.Id)
                            .ConfigureAwait(false);
                        if (hasRecordCreatedTriggers)
                        {
                            // PreviousStateTypeId is null because a new record has no earlier
                            // state; the new state type is the workflow's initial state.
                            ModuleTriggerHelper.PublishTriggerEvent(new ModuleTriggerEventDto
                            {
                                OrgId = orgId,
                                SourceModuleId = moduleId,
                                SourceRecordId = insertedAlertId,
                                TriggerEvent = "record_created",
                                CurrentUserId = currentUserId,
                                PreviousStateTypeId = null,
                                NewStateTypeId = safetyAlert.AlertStateTypeId,
                                SourceModuleTypeId = category.Id,
                                SourceChecksJson = request.Checks != null ? JsonConvert.SerializeObject(request.Checks) : null,
                                SourceDbColumns = ModuleTriggerHelper.ExtractDbColumns(safetyAlert)
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        // A trigger lookup or publish failure is only logged and the creation
                        // still reports success.
                        LogError(ex, null, nameof(CreateSafetyAlertAsync));
                    }

                    // The email footer comes from the organisation's additional settings under the
                    // "emailFooter" key.
                    var emailFooter = GetValueFromAdditionalSettings(organisation?.AdditionalSettings, "emailFooter");

                    // Publish timer event for safety alert creation
                    PublishSafetyAlertTimerEvent(
                        moduleId,
                        safetyAlert,
                        request.Checks,
                        safetyAlert.AlertState,
                        actionTimestampUtc,
                        currentUserId,
                        site?.LocationName,
                        emailFooter,
                        userName,
                        "Created",
                        request.ActorContext);

                    // Publish workflow transition notifications
                    try
                    {
                        // Notifications are built only when the initial workflow state returned
                        // some; otherwise nothing is pushed.
                        if (initialStateResult?.Notifications != null && initialStateResult.Notifications.Any())
                        {
                            var emailFooter1 = GetValueFromAdditionalSettings(organisation?.AdditionalSettings, "emailFooter");
                            // The topic name is read from the
                            // NOTIFICATIONS_ORCHESTRATOR_TOPIC_NAME app setting.
                            var nsqTopic = ConfigurationManager.AppSettings["NOTIFICATIONS_ORCHESTRATOR_TOPIC_NAME"];

                            var orchestrationRequests = new List<NotificationOrchestratorRequestDto>();
                            // The description parameter is taken from the checks rather than from
                            // request.Description.
                            var description = GetDescriptionFromChecksInternal(request.Checks);
                            // Each parameter is resolved from check labels listed in ConstantsDBO.
                            // AssignedTo also falls back to the assignee names loaded earlier, and
                            // the DSO value goes through the OrNa variant of the lookup.
                            var contextParams = new Dictionary<string, string>
                            {
                                { "alertId", insertedAlertId.ToString() },
                                { "orgId", orgId.ToString() },
                                { "alertLink", GenerateAlertLink(orgId, insertedAlertId) },
                                { "EmailFooter", emailFooter1 },
                                { "UserName", userName ?? string.Empty },
                                { "description", description },
                                { "Department", GetCheckValueFromChecksInternal(request.Checks, ConstantsDBO.DepartmentCheckLabels) },
                                { "Section", GetCheckValueFromChecksInternal(request.Checks, ConstantsDBO.SectionCheckLabels) },
                                { "AssignedTo", ResolveAssignedToInternal(request.Checks, null, assignedUserNames, ConstantsDBO.AssignedToUserCheckLabels) },
                                { "AssignedToSectionIncharge", GetCheckValueFromChecksInternal(request.Checks, ConstantsDBO.AssignedToSectionInchargeCheckLabels) },
                                { "AssignedToDso", GetCheckValueOrNaInternal(request.Checks, ConstantsDBO.AssignedToDsoCheckLabels) },
                                { "AssignedToAso", GetCheckValueFromChecksInternal(request.Checks, ConstantsDBO.AssignedToAsoCheckLabels) }
                            };

                            // Every notification shares the same contextParams instance.
                            orchestrationRequests.AddRange(initialStateResult.Notifications.Select(notification => new NotificationOrchestratorRequestDto
                            {
                                TemplateId = notification.TemplateId,
                                TargetType = notification.TargetType,
                                RecipientScopePolicy = notification.RecipientScopePolicy,
                                EntityType = "safety_alerts",
                                EventType = "Create",
                                ModuleId = moduleId,
                                NotifyUserId = EntityStateWorkflowHandler.ResolveNotifyUserId(notification, currentUserId, null),
                                NotifyRoleId = notification.NotifyRoleId,
                                NotifyDynamicActor = notification.DynamicActorKey,
                                EntityContext = new EntityContextDto { Parameters = contextParams },
                                ActorContext = request.ActorContext
                            }));

                            // One log entry and one NSQ push cover the whole batch of notification
                            // requests.
                            if (orchestrationRequests.Any())
                            {
                                LogInfo($"Pushing safety alert create notification events to NSQ for orgId={orgId}", null, nameof(CreateSafetyAlertAsync));
                                // The notify user is resolved per notification from the current
                                // user id, with null passed as the third argument. Role and
                                // dynamic actor are copied from the notification as they are.
                                NsqHelper.AddToNSQ(orchestrationRequests, nsqTopic);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Like trigger publishing, a notification failure is logged but does not
                        // change the Success result set below.
                        LogError(ex, null, nameof(CreateSafetyAlertAsync));
                        // Do not fail alert creation if publishing fails
                    }

                    // Success is set only here, after commit and after publishing has been
                    // attempted; the response data exposes only the new id.
                    response.Status = ResponseStatus.Success;
                    response.Message = "Safety alert created successfully.";
                    response.Data = new { id = safetyAlert.Id };
                }
                finally
                {
                    // The transaction is disposed on every path out of the inner block, including
                    // the early returns after a rollback.
                    if (transaction != null) transaction.Dispose();
                }

            }
            catch (Exception ex)
            {
                // Any unhandled exception, from validation through the timer event, returns status
                // Error with a generic message, and the details go only to the log.
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(CreateSafetyAlertAsync));
            }
            finally
            {
                // The state check skips validation returns, where the connection was never
                // created, and any case where it has already closed.
                if (connection != null && connection.State == ConnectionState.Open)
                    await connection.CloseAsync();
            }

            return response;
        }
    }
}

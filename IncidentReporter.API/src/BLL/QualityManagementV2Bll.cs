/*
 * Creates, updates, reads, lists, exports and soft-deletes quality management records through
 * QualityManagementV2Repo. Each record has a main row plus a checks row that holds the checks
 * JSON, the action log, the transition history and the list-page checks. Create and update follow
 * the same order: validate the organisation, site and category; ask EntityStateWorkflowHandler for
 * the initial or next workflow state; then write the record, the checks row, the audit entry and
 * the module associations on the shared _conn inside one MySqlTransaction, which is committed only
 * if the record write and the association sync succeed. After commit, update queues workflow
 * notifications, and both methods publish a "record_updated" trigger event. Create, update and
 * delete open _conn themselves and close it in finally, so calls on one instance should not
 * overlap. Exports produce a list spreadsheet or a single-record PDF locally, upload it and return
 * its relative path.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
using IncidentReporter.DAL.Models.DTOs.ModuleTrigger;
using IncidentReporter.DAL.Models.DTOs.NotificationOrchestrator;
using IncidentReporter.DAL.Models.DTOs.QualityManagementV2;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.API.BLL
{
    /// <summary>
    /// Holds the current user's request details and a single MySqlConnection for the lifetime of
    /// the instance. LogError, LogInfo and ResolveAccessibleModuleTypeIds are called unqualified
    /// and are not declared here, so they come from BaseBLL.
    /// </summary>
    public class QualityManagementV2Bll : BaseBLL
    {
        /// <summary>
        /// Supplies CurentUserId, which is used for created/modified-by stamps, role lookups, audit
        /// entries, list and export access filtering, and the organisation membership check in the
        /// PDF export.
        /// </summary>
        private readonly RequestParams _currentUserDetails;
        /// <summary>
        /// Passed to repos and helpers that are constructed from a connection string rather than
        /// from the shared _conn.
        /// </summary>
        private readonly string _connectionString;
        /// <summary>
        /// Shared by _repo and by every repo built inline with _conn. It is opened only right
        /// before a transaction begins, and each method that opens it closes it again in its
        /// finally block.
        /// </summary>
        private readonly MySqlConnection _conn;
        /// <summary>
        /// Built once on _conn, so its transactional calls must receive the transaction that was
        /// begun on this same connection.
        /// </summary>
        private readonly QualityManagementV2Repo _repo;

        /// <summary>
        /// Only creates the connection object without opening it. No database work happens until
        /// one of the public methods runs.
        /// </summary>
        public QualityManagementV2Bll(string connectionString, RequestParams currentUserDetails)
        {
            _currentUserDetails = currentUserDetails;
            _connectionString = connectionString;
            _conn = new MySqlConnection(connectionString);
            _repo = new QualityManagementV2Repo(_conn);
        }

        /// <summary>
        /// Returns Fail with a message for validation problems, Error for an unexpected exception
        /// or a missing initial state type, and Success with the new record id in Data. The record,
        /// its checks row and its associations are committed together, or none of them are.
        /// </summary>
        public async Task<BaseResponse> CreateQualityManagementV2Async(
            int orgId,
            CreateQualityManagementV2RequestDto request)
        {
            // The response starts as Fail, so every early return below reports failure unless a
            // branch changes the status explicitly.
            var response = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction transaction = null;
            // Read before any await. HttpContext.Current can be null on continuations that
            // ConfigureAwait(false) moves off the request context, and the referrer is needed
            // later to build QR code links.
            var sourceUrl = HttpContext.Current?.Request?.UrlReferrer?.ToString();

            try
            {
                // A null body is rejected before anything else, because every later step reads
                // fields from request.
                if (request == null)
                {
                    response.Message = "Invalid request payload. Missing required fields.";
                    return response;
                }

                // The id comes from a lookup by module name and can be zero or negative when
                // neither name matches; ValidateCreateInputAsync turns that case into a message.
                var moduleId = GetQualityManagementV2ModuleId();
                // A null or blank result means validation passed; any other string is the first
                // failed check and is returned to the caller unchanged.
                var validationError = await ValidateCreateInputAsync(request, orgId, moduleId).ConfigureAwait(false);

                if (!string.IsNullOrWhiteSpace(validationError))
                {
                    response.Message = validationError;
                    return response;
                }

                // The workflow cannot choose a starting state without a trigger name, so a blank
                // trigger stops the call before the workflow handler is invoked.
                if (string.IsNullOrWhiteSpace(request.StartTrigger))
                {
                    response.Message = "Start trigger for record is not found.";
                    return response;
                }

                // Only roles with an MimetoRoleId are passed to the workflow, so a user with no
                // mapped roles is evaluated with an empty role list.
                var userMimetoRoles = new UsersRepo(_conn)
                    .GetUserMimetoRoleByUserIdOrgId(_currentUserDetails.CurentUserId, orgId)
                    .Where(x => x.MimetoRoleId.HasValue)
                    .Select(x => x.MimetoRoleId.Value)
                    .ToList();
                // Chooses the starting state from the category's workflow dimensions, the start
                // trigger and the user's id and mapped roles. The same result later supplies
                // StateName, StateTypeId and RecordedAction.
                var initialStateResult = await new EntityStateWorkflowHandler().InitializeWorkflowStateAsync(orgId, moduleId, new InitializeWorkflowStateRequestDto
                {
                    Dimensions = EntityStateWorkflowHandler.GetWorkflowDimensions(request.CategoryId),
                    StartTriggerName = request.StartTrigger,
                    User = new UserContextDto
                    {
                        UserId = _currentUserDetails.CurentUserId,
                        Roles = userMimetoRoles
                    }
                }).ConfigureAwait(false);

                // The workflow's own error message is passed back, and the status stays Fail.
                if (!initialStateResult.IsSuccess)
                {
                    response.Message = initialStateResult.ErrorMessage;
                    return response;
                }

                // This case is reported as Error rather than Fail because StateTypeId.Value is
                // read when the record object is built below.
                if (initialStateResult.StateTypeId == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Unable to find any valid initial workflow state for the given organisation and module";
                    return response;
                }
                
                var currentUserId = _currentUserDetails.CurentUserId;
                var utcNow = DateTime.UtcNow;

                // The organisation, site and category are loaded only to supply the short codes
                // for the UID. GenerateQualityManagementV2UidAsync uses ?. on each of them, so a
                // missing entity yields a null short code instead of an exception here.
                var organisation = await new OrganisationRepo(_connectionString)
                    .GetOrgById(orgId).ConfigureAwait(false);
                var site = new IncidentsRepo(_connectionString)
                    .GetLocationByOrgIdAndId(orgId, request.SiteId);
                // This repeats the module-name lookup from above, and its result is used only to
                // scope the category lookup.
                var moduleForCategory = GetQualityManagementV2ModuleId();
                var category = await new CategoryConfigurationsRepo(_connectionString)
                    .GetCategoryConfigurationByIdAsync(orgId, moduleForCategory, request.CategoryId).ConfigureAwait(false);

                // Computed before the transaction opens. The serial part comes from the highest
                // existing UID that has the same prefix, so it depends on the rows already
                // committed.
                var uid = await GenerateQualityManagementV2UidAsync(
                    orgId,
                    organisation,
                    site,
                    category).ConfigureAwait(false);

                // Created and modified stamps share one utcNow value, so a new record shows
                // identical timestamps. The state columns take the workflow's initial state.
                var course = new QualityManagementV2Dbo
                {
                    Uid = uid,
                    OrganisationId = orgId,
                    SiteId = request.SiteId,
                    CategoryId = request.CategoryId,
                    QualityManagementState = initialStateResult.StateName,
                    QualityManagementStateTypeId = initialStateResult.StateTypeId.Value,
                    CreatedOn = utcNow,
                    ModifiedOn = utcNow,
                    CreatedBy = currentUserId,
                    ModifiedBy = currentUserId,
                    Status = RecordStatus.Active
                };

                // The display name and photo loaded here go into the transition history, the
                // action entry and the audit entry. A null result leaves those name fields null.
                var userDetails = await new UsersRepo(_connectionString)
                    .GetUserDetailsAsync(currentUserId, orgId).ConfigureAwait(false);

                // The first history entry always carries the trigger label "Create", whatever
                // start trigger name the request used.
                var transitionHistory = BuildTransitionHistory(
                    initialStateResult.StateName,
                    initialStateResult.StateTypeId,
                    "Create",
                    userDetails,
                    userMimetoRoles);

                // Extract location from geo attribute in checks and attach to transition history
                transitionHistory.Location = GeoHelper.ExtractLocationFromChecks(request.Checks);

                // Opened only after every read, so the transaction spans the inserts, the checks
                // row and the association sync.
                _conn.Open();
                transaction = _conn.BeginTransaction();

                // Returns the new record id. A value of zero or less is treated as a failed
                // insert.
                var newId = await _repo.InsertQualityManagementV2Async(course, transaction).ConfigureAwait(false);

                if (newId <= 0)
                {
                    // Rolled back explicitly because the early return skips the commit; the
                    // finally block then closes the connection.
                    transaction.Rollback();
                    response.Message = "Failed to create Quality Management.";
                    return response;
                }

                // After insert, inject QR code URL into baseUrlQrRecords and baseUrlQrWebview
                // then save the updated checks back to the database.
                if (request.Checks != null)
                {
                    // Runs on the connection that is already open, but no transaction is passed to
                    // it.
                    var subDomain = await new OrganisationRepo(_conn).GetSubDomainByOrgIdAsync(orgId).ConfigureAwait(false);
                    // Writes the record's QR code URL into request.Checks, so the JSON serialized
                    // on the next line contains the injected links. The deep-link path embeds the
                    // new id and the organisation id.
                    new Utils().UpdateQrCodePath(
                        request.Checks,
                        "Quality Management",
                        newId,
                        $"/#/quality-management/edit-quality-management/{newId}?dlType=viewRecord&orgId={orgId}",
                        subDomain,
                        sourceUrl);

                    // The checks are serialized compactly after the QR code update, so the stored
                    // JSON carries the injected URLs.
                    var updatedChecksJson = request.Checks.ToString(Formatting.None);

                    // With no existing action log (null), this starts a new one from the checks
                    // and a single creation entry. Every RecordedAction field becomes null when
                    // the workflow recorded no action.
                    var actionChecksJson = ActionChecksHelper.AppendAction(
                        null,
                        request.Checks,
                        null,
                        new ActionCheckEntryDto
                        {
                            UserId = currentUserId,
                            UserName = userDetails?.DisplayName,
                            StateName = initialStateResult.StateName,
                            DynamicActor = initialStateResult.RecordedAction?.DynamicActorKey,
                            TimestampUtc = utcNow,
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

                    // Derived from the same updated checks, so the list-page values match the
                    // stored checks JSON.
                    var listPageChecksJson = ListPageChecksHelper.BuildListPageChecksJson(request.Checks);

                    // A checks row is written only when the request carried checks. A record
                    // created without checks has no checks row, and the update path inserts one in
                    // that case.
                    var checksDbo = new QualityManagementChecksV2Dbo
                    {
                        QualityManagementId = newId,
                        OrganisationId = orgId,
                        Checks = updatedChecksJson,
                        ActionChecks = actionChecksJson,
                        TransitionHistory = AppendTransitionHistory(null, transitionHistory),
                        ListPageChecks = listPageChecksJson,
                        CreatedOn = utcNow,
                        ModifiedOn = utcNow,
                        CreatedBy = currentUserId,
                        ModifiedBy = currentUserId,
                        Status = RecordStatus.Active
                    };

                    // Inserted inside the same transaction as the record, so a later rollback
                    // removes both rows.
                    await _repo.InsertQualityManagementChecksV2Async(checksDbo, transaction).ConfigureAwait(false);
                }

                // OldValue is null for a create; NewValue captures the submitted site, category
                // and checks.
                var auditEntry = new AuditLogRecordsDbo
                {
                    ModuleId = moduleId,
                    EntityId = newId,
                    OrganisationId = orgId,
                    OldValue = null,
                    NewValue = BuildAuditValue(request),
                    CreatedBy = currentUserId,
                    CreatedByName = userDetails?.DisplayName,
                    CreatedOn = DateTime.UtcNow,
                    TransitionHistoryData = transitionHistory
                };

                // The audit repo is built on the shared _conn, which is open at this point.
                await new AuditLogHistoryRepo(_conn).InsertAuditLogRecordAsync(auditEntry).ConfigureAwait(false);

                // The final false argument is the create-mode flag; the update path passes true.
                // The sync receives the transaction, so its writes commit or roll back together
                // with the record.
                var syncAssociations = await ModuleAssociationHelper.SyncAssociationsAsync(
                    _conn,
                    transaction,
                    orgId,
                    moduleId,
                    newId,
                    request.CategoryId,
                    request.Checks,
                    currentUserId,
                    false).ConfigureAwait(false);

                // A failed sync rolls back the record and checks rows that were already inserted.
                if (!syncAssociations)
                {
                    transaction.Rollback();
                    response.Message = "Failed to sync module associations.";
                    return response;
                }

                // Everything after this line runs on committed data. A later exception still
                // produces an Error response, but the record remains saved.
                transaction.Commit();

                // Populate Id so trigger event has the correct InsertedId
                course.Id = newId;

                // previousStateTypeId is null because the record had no earlier state.
                // PublishTriggerEventAsync logs its own exceptions, so trigger problems do not
                // change the response.
                await PublishTriggerEventAsync(orgId, moduleId, course, request.CategoryId,
                    previousStateTypeId: null, newStateTypeId: initialStateResult.StateTypeId,
                    checks: request.Checks).ConfigureAwait(false);

                response.Status = ResponseStatus.Success;
                response.Message = "Quality Management created successfully.";
                response.Data = new BaseResponseData<int>(newId);
            }
            catch (Exception ex)
            {
                // transaction is null when the failure happened before BeginTransaction, and the
                // ?. skips the rollback in that case.
                transaction?.Rollback();
                LogError(ex, null, "CreateQualityManagementV2Async");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            finally
            {
                // Reads that happen before Open leave the connection closed, so Close is called
                // only when it is actually open.
                if (_conn.State == System.Data.ConnectionState.Open)
                {
                    _conn.Close();
                }
            }

            return response;
        }

        /// <summary>
        /// Runs a workflow transition for request.Trigger, then rewrites the record and its checks
        /// row, appends to the action log and transition history, writes an audit entry and syncs
        /// associations in one transaction. After commit it queues notifications and publishes a
        /// trigger event.
        /// </summary>
        public async Task<BaseResponse> UpdateQualityManagementV2ByIdAsync(
            int orgId,
            int qualityManagementId,
            UpdateQualityManagementV2RequestDto request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction transaction = null;

            try
            {
                // A null body is rejected before any repo call is made.
                if (request == null)
                {
                    response.Message = "Invalid request payload. Missing required fields.";
                    return response;
                }

                var moduleId = GetQualityManagementV2ModuleId();
                // The stored record is loaded first, so a wrong id fails before validation. Its
                // state, creator and category also feed the workflow call, the audit OldValue and
                // the trigger event.
                var existingCourse = await _repo.GetQualityManagementV2RecordByIdAsync(orgId, qualityManagementId)
                    .ConfigureAwait(false);

                if (existingCourse == null)
                {
                    response.Message = "Quality Management not found.";
                    return response;
                }

                // Runs the same organisation, module, site and category checks as create, against
                // the values in the update request.
                var validationError = await ValidateUpdateInputAsync(request, orgId, moduleId, qualityManagementId)
                    .ConfigureAwait(false);

                if (!string.IsNullOrWhiteSpace(validationError))
                {
                    response.Message = validationError;
                    return response;
                }

                // Can return null for a record that was created without checks. The later code
                // uses ?. on every access to this value.
                var existingChecks = await _repo.GetQualityManagementChecksV2Async(orgId, qualityManagementId)
                    .ConfigureAwait(false);
                // The actions already recorded for the record are handed to the workflow so its
                // rules can see earlier actions. A null ActionChecks value is passed straight to
                // ExtractActionsTaken.
                var existingActions = ActionChecksHelper.ExtractActionsTaken(existingChecks?.ActionChecks);

                var workflowDimensions = EntityStateWorkflowHandler.GetWorkflowDimensions(request.CategoryId);
                // Only roles that have an MimetoRoleId are kept, the same filtering that create
                // applies.
                var userRepo = new UsersRepo(_conn);
                var userMimetoRoles = userRepo
                    .GetUserMimetoRoleByUserIdOrgId(_currentUserDetails.CurentUserId, orgId)
                    .Where(x => x.MimetoRoleId.HasValue)
                    .Select(x => x.MimetoRoleId.Value)
                    .ToList();

                // Receives the current state, the user and roles, the record creator, the trigger,
                // comments, past actions and the actor context. The response object is passed in,
                // so on failure it is returned exactly as the handler left it.
                var transitionResult = await new EntityStateWorkflowHandler()
                    .ExecuteWorkflowTransitionAsync(
                        orgId,
                        moduleId,
                        existingCourse.Id,
                        existingCourse.QualityManagementState,
                        _currentUserDetails.CurentUserId,
                        userMimetoRoles,
                        existingCourse.CreatedBy,
                        request.Trigger,
                        request.Comments,
                        response,
                        existingActions,
                        workflowDimensions,
                        request.ActorContext)
                    .ConfigureAwait(false);

                // No message is set here; the caller sees whatever the workflow handler wrote into
                // response.
                if (!transitionResult.IsSuccess)
                {
                    return response;
                }

                // When this flag is false, the stored state name and state type stay on the
                // record.
                var isEntityStateChanged = transitionResult.IsEntityStateChanged;
                var newEntityState = transitionResult.NewState;
                var newStateTypeId = transitionResult.NewStateTypeId;
                var currentUserId = _currentUserDetails.CurentUserId;
                var utcNow = DateTime.UtcNow;

                var transitionUserAuditLog = await new UsersRepo(_connectionString)
                    .GetUserDetailsAsync(currentUserId, orgId).ConfigureAwait(false);

                // A blank request trigger is recorded as "Update" in the history entry. The state
                // name and type come from the transition result even when the state did not
                // change.
                var history = BuildTransitionHistory(
                    newEntityState,
                    newStateTypeId,
                    string.IsNullOrWhiteSpace(request.Trigger) ? "Update" : request.Trigger,
                    transitionUserAuditLog,
                    userMimetoRoles);

                // Extract location from geo attribute in checks and attach to transition history
                history.Location = GeoHelper.ExtractLocationFromChecks(request.Checks);

                // CreatedOn and CreatedBy are not set on this object. newStateTypeId.Value is read
                // only when the state changed, so the handler must return a type id whenever it
                // reports a change.
                var course = new QualityManagementV2Dbo
                {
                    Id = qualityManagementId,
                    OrganisationId = orgId,
                    SiteId = request.SiteId,
                    CategoryId = request.CategoryId,
                    QualityManagementState = isEntityStateChanged ? newEntityState : existingCourse.QualityManagementState,
                    QualityManagementStateTypeId = isEntityStateChanged ? newStateTypeId.Value : existingCourse.QualityManagementStateTypeId,
                    ModifiedOn = utcNow,
                    ModifiedBy = currentUserId,
                    Status = RecordStatus.Active
                };

                // The connection is opened here because the reads above ran without it being open.
                _conn.Open();
                transaction = _conn.BeginTransaction();

                // A count of zero or less means no row matched, and the transaction is rolled
                // back.
                var updatedCount = await _repo.UpdateQualityManagementV2Async(course, transaction).ConfigureAwait(false);

                if (updatedCount <= 0)
                {
                    transaction.Rollback();
                    response.Message = "Failed to update Quality Management.";
                    return response;
                }

                // Falls back to the stored state when the transition returned a blank name. For
                // example, a comment-only action with an empty NewState records the record's
                // current state name in the action entry.
                var effectiveStateName = string.IsNullOrWhiteSpace(newEntityState)
                    ? existingCourse.QualityManagementState
                    : newEntityState;

                // Appends one entry to the stored action log, together with the request checks and
                // the actor context. The entry fields are null when the workflow recorded no
                // action.
                var actionChecksJson = ActionChecksHelper.AppendAction(
                    existingChecks?.ActionChecks,
                    request.Checks,
                    request.ActorContext,
                    new ActionCheckEntryDto
                    {
                        UserId = currentUserId,
                        UserName = transitionUserAuditLog?.DisplayName,
                        StateName = effectiveStateName,
                        DynamicActor = transitionResult.RecordedAction?.DynamicActorKey,
                        TimestampUtc = utcNow,
                        ActionType = transitionResult.RecordedAction?.ActionType,
                        TransitionId = transitionResult.RecordedAction?.TransitionId,
                        Trigger = transitionResult.RecordedAction?.Trigger,
                        MatchedRuleId = transitionResult.RecordedAction?.MatchedRuleId,
                        StageOrder = transitionResult.RecordedAction?.StageOrder,
                        IsFinalizingAction = transitionResult.RecordedAction?.IsFinalizingAction,
                        GroupKey = transitionResult.RecordedAction?.GroupKey,
                        Comments = transitionResult.RecordedAction?.Comments,
                        ActedOn = transitionResult.RecordedAction?.ActedOn
                    });

                var listPageChecksJson = ListPageChecksHelper.BuildListPageChecksJson(request.Checks);

                // The request replaces the whole checks JSON. When request.Checks is null, the
                // Checks column is written as null.
                var checksDbo = new QualityManagementChecksV2Dbo
                {
                    QualityManagementId = qualityManagementId,
                    OrganisationId = orgId,
                    Checks = request.Checks?.ToString(Formatting.None),
                    ActionChecks = actionChecksJson,
                    TransitionHistory = AppendTransitionHistory(existingChecks?.TransitionHistory, history),
                    ListPageChecks = listPageChecksJson,
                    CreatedOn = utcNow,
                    ModifiedOn = utcNow,
                    CreatedBy = currentUserId,
                    ModifiedBy = currentUserId,
                    Status = RecordStatus.Active
                };

                // A record that was created without checks has no checks row yet, so the first
                // update inserts one instead of updating.
                if (existingChecks == null)
                {
                    await _repo.InsertQualityManagementChecksV2Async(checksDbo, transaction).ConfigureAwait(false);
                }
                else
                {
                    await _repo.UpdateQualityManagementChecksV2Async(checksDbo, transaction).ConfigureAwait(false);
                }

                var auditEntry = new AuditLogRecordsDbo
                {
                    ModuleId = moduleId,
                    EntityId = qualityManagementId,
                    OrganisationId = orgId,
                    OldValue = BuildAuditValue(existingCourse, existingChecks?.Checks),
                    NewValue = BuildAuditValue(request),
                    CreatedBy = currentUserId,
                    CreatedByName = transitionUserAuditLog?.DisplayName,
                    CreatedOn = DateTime.UtcNow,
                    TransitionHistoryData = history
                };

                await new AuditLogHistoryRepo(_conn).InsertAuditLogRecordAsync(auditEntry).ConfigureAwait(false);

                // The final true argument is the update-mode flag, compared with false on create.
                var syncAssociations = await ModuleAssociationHelper.SyncAssociationsAsync(
                    _conn,
                    transaction,
                    orgId,
                    moduleId,
                    qualityManagementId,
                    request.CategoryId,
                    request.Checks,
                    currentUserId,
                    true).ConfigureAwait(false);

                if (!syncAssociations)
                {
                    transaction.Rollback();
                    response.Message = "Failed to sync module associations.";
                    return response;
                }

                // From here on the changes are committed; the notification and trigger steps below
                // cannot undo them.
                transaction.Commit();

                // The organisation is loaded again after commit only to read emailFooter from its
                // additional settings.
                var organisationAdditionalSettings = await new OrganisationRepo(_conn)
                    .GetOrgById(orgId).ConfigureAwait(false);
                var emailFooter = Utils.GetValueFromAdditionalSettings(organisationAdditionalSettings.AdditionalSettings, "emailFooter");

                // Every notification request shares this one parameter dictionary instance.
                var contextParams = new Dictionary<string, string>
                {
                    { "qualityManagementId", qualityManagementId.ToString() },
                    { "orgId", orgId.ToString() },
                    { "emailFooter", emailFooter }
                };

                var notificationRequests = new List<NotificationOrchestratorRequestDto>();
                var notifications = transitionResult.Notifications;

                if (notifications != null && notifications.Any())
                {
                    // Each notification returned by the transition becomes one orchestrator
                    // request. The user to notify is resolved from the notification, the record
                    // creator and the stored action log, while role and dynamic-actor targets pass
                    // through unchanged.
                    notificationRequests.AddRange(notifications.Select(n => new NotificationOrchestratorRequestDto
                    {
                        TemplateId = n.TemplateId,
                        TargetType = n.TargetType,
                        RecipientScopePolicy = n.RecipientScopePolicy,
                        EntityType = "quality_management_v2",
                        NotifyUserId = EntityStateWorkflowHandler.ResolveNotifyUserId(n, existingCourse.CreatedBy, (JToken)existingChecks?.ActionChecks),
                        NotifyRoleId = n.NotifyRoleId,
                        NotifyDynamicActor = n.DynamicActorKey,
                        EntityContext = new EntityContextDto { Parameters = contextParams },
                        ActorContext = request.ActorContext
                    }));
                }

                // Nothing is queued when the transition produced no notifications. The topic name
                // comes from the NOTIFICATIONS_ORCHESTRATOR_TOPIC_NAME app setting.
                if (notificationRequests.Any())
                {
                    LogInfo("Pushing QualityManagementV2 update notification events to NSQ", null, "UpdateQualityManagementV2ByIdAsync");
                    var notificationTopicName = ConfigurationManager.AppSettings["NOTIFICATIONS_ORCHESTRATOR_TOPIC_NAME"];
                    NsqHelper.AddToNSQ(notificationRequests, notificationTopicName);
                }

                // Success is set before the trigger event is published, which is safe because
                // PublishTriggerEventAsync catches its own exceptions.
                response.Status = ResponseStatus.Success;
                response.Message = "Quality Management updated successfully.";
                response.Data = new BaseResponseData<int>(qualityManagementId);

                // The previous state type and the category come from the stored record, and the
                // new state type comes from the transition result.
                await PublishTriggerEventAsync(orgId, moduleId, course,
                    existingCourse.CategoryId, existingCourse.QualityManagementStateTypeId,
                    newStateTypeId, request.Checks).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                transaction?.Rollback();
                LogError(ex, null, "UpdateQualityManagementV2ByIdAsync");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            finally
            {
                if (_conn.State == System.Data.ConnectionState.Open)
                {
                    _conn.Close();
                }
            }

            return response;
        }

        /// <summary>
        /// Never opens _conn itself; it relies on the repo and on the association helper, which is
        /// built from the connection string. A missing record returns Fail with a not-found
        /// message.
        /// </summary>
        public async Task<BaseResponse> GetQualityManagementV2ByIdAsync(int orgId, int qualityManagementId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                var course = await _repo.GetQualityManagementV2ByIdAsync(orgId, qualityManagementId).ConfigureAwait(false);

                if (course == null)
                {
                    response.Message = "Quality Management not found.";
                    return response;
                }

                var moduleId = GetQualityManagementV2ModuleId();

                // Fills AssociatedModules on the loaded record when the association map has an
                // entry for its id.
                await AttachAssociatedModulesToQualityManagementAsync(orgId, moduleId, course)
                    .ConfigureAwait(false);

                response.Status = ResponseStatus.Success;
                response.Data = course;
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetQualityManagementV2ByIdAsync");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }

        /// <summary>
        /// Narrows the filter to the categories the user may access and, optionally, to records
        /// pending with the user. It then loads the page, normalises the JSON columns on each row
        /// and attaches associated modules.
        /// </summary>
        public async Task<BaseResponse> GetQualityManagementV2ListAsync(
            int orgId,
            QualityManagementV2FilterParamDto filter)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                // A null filter is replaced with a default filter object, so the property
                // assignments below are safe.
                filter = filter ?? new QualityManagementV2FilterParamDto();
                var moduleId = GetQualityManagementV2ModuleId();

                // The requested CategoryIds are replaced by the ones the current user can access
                // for this module.
                filter.CategoryIds = ResolveAccessibleModuleTypeIds(_connectionString, _currentUserDetails.CurentUserId, orgId, moduleId, filter.CategoryIds, true);

                if (filter.ShowPendingWithMe)
                {
                    var currentUserId = _currentUserDetails.CurentUserId;
                    var ids = _repo.GetPendingWithMeQualityManagementIds(orgId, moduleId, currentUserId);
                    // When nothing is pending with the user, the id list becomes { -1 } instead of
                    // an empty list, so the repo still receives a non-empty id filter.
                    filter.PendingWithMeQualityManagementIds = ids.Any() ? ids : new List<int> { -1 };
                }

                var data = await _repo.GetAllQualityManagementV2Async(orgId, moduleId, filter).ConfigureAwait(false);

                // The getter and setter pairs let the shared helpers rewrite the ActionChecks and
                // ListPageChecks strings in place on each row. The ?. passes null through when no
                // data came back.
                ActionChecksHelper.NormalizeActionChecksOnList(data?.QualityManagementRecords, x => x.ActionChecks, (x, v) => x.ActionChecks = v);
                ListPageChecksHelper.NormalizeListPageChecksOnList(data?.QualityManagementRecords, x => x.ListPageChecks, (x, v) => x.ListPageChecks = v);

                // One batched association lookup covers every record on the page.
                await AttachAssociatedModulesToQualityManagementListAsync(
                        orgId,
                        moduleId,
                        data.QualityManagementRecords)
                    .ConfigureAwait(false);

                response.Status = ResponseStatus.Success;
                response.Data = data;
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetQualityManagementV2ListAsync");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }

        /// <summary>
        /// Exports every matching record, not one page. It tries JsReportListExporter first and
        /// otherwise writes a spreadsheet locally, uploads it and returns its relative path.
        /// </summary>
        public async Task<BaseResponse> ExportQualityManagementV2Async(
            int orgId,
            QualityManagementV2FilterParamDto filter)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                // This repo instance is reused for the time zone lookup below.
                var organisationRepo = new OrganisationRepo(_conn);
                var organisation = await organisationRepo.GetOrgById(orgId).ConfigureAwait(false);
                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                filter = filter ?? new QualityManagementV2FilterParamDto();
                // With no sites requested, the export is limited to the sites the current user can
                // access.
                if (filter.SiteIds == null || !filter.SiteIds.Any())
                {
                    filter.SiteIds = new IncidentsRepo(_conn).GetUserAccessibleSites(orgId, _currentUserDetails.CurentUserId);
                }

                var moduleId = GetQualityManagementV2ModuleId();

                // Narrows categories the same way the list endpoint does.
                filter.CategoryIds = ResolveAccessibleModuleTypeIds(_connectionString, _currentUserDetails.CurentUserId, orgId, moduleId, filter.CategoryIds, true);

                // Export should include all matching rows, not only one paged page.
                filter.PageNumber = null;
                filter.PageLimit = null;

                var exportData = await _repo.GetAllQualityManagementV2Async(orgId, moduleId, filter).ConfigureAwait(false);

                // An empty result returns Fail, and no file is produced.
                if (exportData?.QualityManagementRecords == null || !exportData.QualityManagementRecords.Any())
                {
                    response.Message = "Quality Management not found.";
                    return response;
                }

                await AttachAssociatedModulesToQualityManagementListAsync(
                        orgId,
                        moduleId,
                        exportData.QualityManagementRecords)
                    .ConfigureAwait(false);

                // The folder doubles as the upload key prefix and as the app-relative directory
                // used by MapPath.
                var folder = ConfigurationManager.AppSettings["QUALITY_MANAGEMENT_V2_EXPORTS_FOLDER"];
                var dateFormat = ConfigurationManager.AppSettings["EXPORTED_FILE_DATE_FORMAT"];
                var timeZone = organisationRepo.GetTimeZoneByOrgId(orgId);
                // Converts the current UTC time to the organisation's time zone, and the file name
                // stamp is formatted with the EXPORTED_FILE_DATE_FORMAT setting.
                var orgDateTime = TimeConverter.LocalTime(DateTime.UtcNow, timeZone);
                var fileName = $"{"TELMEVO_Quality_Management_"}{orgDateTime.ToString(dateFormat)}";
                // A non-null response is returned as-is; null falls through to the local
                // spreadsheet path. BuildRecords receives a map from record id to checks JSON and
                // maps the same rows that were fetched above.
                var jsReportExportResponse = await JsReportListExporter.TryExportAsync(
                    new JsReportListExportRequest
                    {
                        ConnectionString = _connectionString,
                        OrgId = orgId,
                        ModuleId = moduleId,
                        ModuleKey = "Quality Management",
                        Organisation = organisation,
                        TimeZoneId = timeZone,
                        OrgDateTime = orgDateTime,
                        ExportsFolder = folder,
                        FileName = fileName,
                        ChecksTable = ModuleChecksTable.QualityManagementV2,
                        RecordIds = exportData.QualityManagementRecords.Select(record => record.Id).ToList(),
                        BuildRecords = checks => BuildQualityManagementV2ListRecords(
                            exportData.QualityManagementRecords,
                            timeZone,
                            checks),
                        LogError = exception => LogError(exception, null, "ExportQualityManagementV2Async")
                    }).ConfigureAwait(false);

                if (jsReportExportResponse != null)
                {
                    return jsReportExportResponse;
                }

                // The relative path keeps forward-compatible pieces from Path.Combine; the same
                // string is later used as the upload key and returned to the caller.
                var relativePath = Path.Combine(folder, $"{fileName}{".csv"}");
                var filePath = HttpContext.Current.Server.MapPath($"~/{relativePath}");
                var directory = Path.GetDirectoryName(filePath);
                // The local exports directory is created on demand the first time it is needed.
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // Only this fallback path converts the record times in place. The JsReport mapper
                // converts each date itself through LocalDate.
                foreach (var record in exportData.QualityManagementRecords)
                {
                    record.CreatedOn = TimeConverter.LocalTime(record.CreatedOn, timeZone);
                    record.ModifiedOn = TimeConverter.LocalTime(record.ModifiedOn, timeZone);
                }

                // Expects CreatedOn and ModifiedOn to be already converted, since it only formats
                // them.
                var dataTable = ConvertQualityManagementV2ToDataTable(exportData.QualityManagementRecords);

                // Writes one sheet named after the file; the empty dictionary means no extra
                // sheets are added.
                ExcelHelper.WriteMultipleSheetsDataToExcel(
                    new KeyValuePair<string, DataTable>($"{fileName}", dataTable),
                    new Dictionary<string, DataTable>(),
                    filePath);

                // The file is uploaded with relativePath as its key, so the returned FilePath
                // names the uploaded object.
                AttachmentsHelper.UploadFileToS3(filePath, relativePath);

                response.Status = ResponseStatus.Success;
                response.Data = new BaseResponseData
                {
                    ExportResponse = new ExportResponse
                    {
                        FilePath = relativePath
                    }
                };
            }
            catch (Exception ex)
            {
                LogError(ex, null, "ExportQualityManagementV2Async");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }

        /// <summary>
        /// Soft-deletes the record and then its checks row in one transaction. A record that is
        /// missing, or that the soft delete reports as not deleted, returns Fail with the same
        /// not-found message.
        /// </summary>
        public async Task<BaseResponse> DeleteQualityManagementV2ByIdAsync(int orgId, int qualityManagementId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction transaction = null;

            try
            {
                // Checked before opening the connection, so an unknown id never starts a
                // transaction.
                var existingCourse = await _repo.GetQualityManagementV2RecordByIdAsync(orgId, qualityManagementId)
                    .ConfigureAwait(false);

                if (existingCourse == null)
                {
                    response.Message = "Quality Management not found.";
                    return response;
                }

                var currentUserId = _currentUserDetails.CurentUserId;

                _conn.Open();
                transaction = _conn.BeginTransaction();

                var deleteResult = await _repo.SoftDeleteQualityManagementV2ByIdAsync(
                    orgId,
                    qualityManagementId,
                    currentUserId,
                    transaction).ConfigureAwait(false);

                // A false result rolls back and is reported with the same message as a missing
                // record.
                if (!deleteResult)
                {
                    transaction.Rollback();
                    response.Message = "Quality Management not found.";
                    return response;
                }

                // The return value of this call is not consulted, so a record with no checks row
                // still deletes successfully.
                await _repo.SoftDeleteQualityManagementChecksV2ByQualityManagementIdAsync(
                    orgId,
                    qualityManagementId,
                    currentUserId,
                    transaction).ConfigureAwait(false);

                transaction.Commit();

                response.Status = ResponseStatus.Success;
                response.Message = "Quality Management deleted successfully.";
            }
            catch (Exception ex)
            {
                transaction?.Rollback();
                LogError(ex, null, "DeleteQualityManagementV2ByIdAsync");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            finally
            {
                if (_conn.State == System.Data.ConnectionState.Open)
                {
                    _conn.Close();
                }
            }

            return response;
        }

        /// <summary>
        /// Create-specific validation adds nothing beyond the checks shared with update.
        /// </summary>
        private async Task<string> ValidateCreateInputAsync(
            CreateQualityManagementV2RequestDto request,
            int orgId,
            int moduleId)
        {
            return await ValidateCommonInputAsync(
                orgId,
                moduleId,
                request.SiteId,
                request.CategoryId).ConfigureAwait(false);
        }

        /// <summary>
        /// Publishes a "record_updated" module trigger event only when the organisation has an
        /// active trigger configuration for this module and category. Every exception is logged and
        /// swallowed, so the caller's result never depends on it.
        /// </summary>
        private async Task PublishTriggerEventAsync(
            int orgId,
            int moduleId,
            QualityManagementV2Dbo record,
            int categoryId,
            int? previousStateTypeId,
            int? newStateTypeId,
            Newtonsoft.Json.Linq.JToken checks)
        {
            try
            {
                // The category id doubles as the trigger's module type filter. Without an active
                // configuration no event is built.
                var hasTrigger = await new ModuleTriggerConfigsRepo(_connectionString)
                    .HasActiveTriggerConfigAsync(orgId, moduleId, "record_updated", categoryId)
                    .ConfigureAwait(false);
                if (!hasTrigger)
                {
                    return;
                }

                // Called synchronously. The checks are serialized to JSON when present, and the
                // record's column values are extracted from the record object, which is why create
                // sets course.Id before calling.
                ModuleTriggerHelper
                    .PublishTriggerEvent(new ModuleTriggerEventDto
                    {
                        OrgId = orgId,
                        SourceModuleId = moduleId,
                        SourceRecordId = record.Id,
                        TriggerEvent = "record_updated",
                        CurrentUserId = _currentUserDetails.CurentUserId,
                        PreviousStateTypeId = previousStateTypeId,
                        NewStateTypeId = newStateTypeId,
                        SourceModuleTypeId = categoryId,
                        SourceChecksJson = checks != null ? JsonConvert.SerializeObject(checks) : null,
                        SourceDbColumns = ModuleTriggerHelper.ExtractDbColumns(record)
                    });
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(PublishTriggerEventAsync));
            }
        }

        /// <summary>
        /// Looks the module up by the name "Quality Management" and tries "Training Courses V2"
        /// only when the first lookup returns zero or less. Each call queries the repo again, and a
        /// result of zero or less means neither name matched.
        /// </summary>
        private int GetQualityManagementV2ModuleId()
        {
            var moduleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Quality Management");
            if (moduleId <= 0)
                moduleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Training Courses V2");
            return moduleId;
        }

        /// <summary>
        /// Forwards the update request's site and category to the shared checks.
        /// </summary>
        private async Task<string> ValidateUpdateInputAsync(
            UpdateQualityManagementV2RequestDto request,
            int orgId,
            int moduleId,
            int qualityManagementId)
        {
            return await ValidateCommonInputAsync(
                orgId,
                moduleId,
                request.SiteId,
                request.CategoryId,
                qualityManagementId).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns the message of the first failed check, in the order organisation, module, site
        /// id, site existence, category id, category existence; it returns null when all pass. For
        /// example, siteId 0 returns "SiteId is Required" without querying the site table.
        /// </summary>
        private async Task<string> ValidateCommonInputAsync(
            int orgId,
            int moduleId,
            int siteId,
            int categoryId,
            int? qualityManagementId = null)
        {
            var organisation = await new OrganisationRepo(_conn).GetOrgById(orgId).ConfigureAwait(false);
            if (organisation == null)
            {
                return "No Organisation found for given orgId";
            }

            if (moduleId <= 0)
            {
                return "Quality Management module not found.";
            }

            // Ids that are zero or negative are rejected before the database lookup.
            if (siteId <= 0)
            {
                return "SiteId is Required";
            }

            var siteExists = await _repo.IsValidQualityManagementSiteIdAsync(orgId, siteId).ConfigureAwait(false);
            if (!siteExists)
            {
                return "No Site found for the given Id";
            }

            if (categoryId <= 0)
            {
                return "Training course category is required.";
            }

            // The category must belong to the organisation and to the resolved module.
            var categoryExists = await _repo.IsValidQualityManagementCategoryIdAsync(orgId, categoryId, moduleId).ConfigureAwait(false);
            if (!categoryExists)
            {
                return "Category configuration not found by ID";
            }

            return null;
        }

        /// <summary>
        /// Collects the organisation, site and category short codes, using null for any entity that
        /// was not found, and delegates the formatting.
        /// </summary>
        private async Task<string> GenerateQualityManagementV2UidAsync(
            int orgId,
            OrganisationDBO organisation,
            LocationDBO site,
            CategoryConfigurationsDbo category)
        {
            var shortCodes = new QualityManagementV2ShortCodesDto
            {
                SiteShortCode = site?.SiteShortCode,
                OrganisationShortCode = organisation?.OrganisationShortCode,
                CategoryShortCode = category?.ShortCode
            };

            return await GetFormattedQualityManagementV2UidAsync(orgId, shortCodes).ConfigureAwait(false);
        }

        /// <summary>
        /// Builds a UID from the organisation's configured attribute list, joins the parts with the
        /// configured separator, and appends a five-digit serial one higher than the largest serial
        /// among existing UIDs that share the same prefix. A missing or empty configuration throws
        /// InvalidOperationException, which create turns into an Error response.
        /// </summary>
        private async Task<string> GetFormattedQualityManagementV2UidAsync(
            int orgId,
            QualityManagementV2ShortCodesDto shortCodes)
        {
            var organisationPreferences = await new OrganisationRepo(_connectionString)
                .GetOrganisationPreferences(orgId).ConfigureAwait(false);

            // PageFlags is stored as a JSON array of objects, and each object is read into a
            // dictionary.
            var pageFlags = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(organisationPreferences.PageFlags);

            var qualityManagementV2UIDFormatOptions = pageFlags
                .FirstOrDefault(p => p.ContainsKey("QualityManagementV2UIDFormatOptions"));

            if (qualityManagementV2UIDFormatOptions == null)
            {
                throw new InvalidOperationException("QualityManagementV2UIDFormatOptions not found in PageFlags.");
            }

            // Json.NET deserializes a nested object inside a Dictionary<string, object> as a
            // JObject, so anything other than an object yields null and falls into the
            // invalid-configuration exception below.
            var format = qualityManagementV2UIDFormatOptions["QualityManagementV2UIDFormatOptions"] as JObject;
            var qualityManagementV2UidFormatOptions = format?.ToObject<QualityManagementV2UidFormatOptions>();

            if (qualityManagementV2UidFormatOptions == null
                || qualityManagementV2UidFormatOptions.Attributes == null
                || !qualityManagementV2UidFormatOptions.Attributes.Any())
            {
                throw new InvalidOperationException("Invalid Quality Management V2 UID format configuration.");
            }

            // With no separator configured, the parts are joined with "/".
            var separator = qualityManagementV2UidFormatOptions.Separator ?? "/";
            var optionalAttributes = qualityManagementV2UidFormatOptions.OptionalAttributes ?? new List<string>();
            var parts = new List<string>();

            foreach (var attribute in qualityManagementV2UidFormatOptions.Attributes)
            {
                // Only SiteShortCode can be skipped, and only when it is listed as optional and is
                // empty. A non-optional empty site code is still added as an empty part.
                if (optionalAttributes.Contains(attribute) && attribute == "SiteShortCode" && string.IsNullOrEmpty(shortCodes.SiteShortCode))
                {
                    continue;
                }

                switch (attribute)
                {
                    // The serial is not placed here. It is appended after the loop, so it ends up
                    // last wherever this attribute appears in the list.
                    case "FiveDigitSerialNumber":
                        break;

                    case "OrganisationShortCode":
                        parts.Add(shortCodes.OrganisationShortCode);
                        break;

                    case "SiteShortCode":
                        parts.Add(shortCodes.SiteShortCode);
                        break;

                    case "CategoryShortCode":
                        parts.Add(shortCodes.CategoryShortCode);
                        break;

                    case "CurrentYear":
                        // Substring(2) keeps the last two digits of the four-digit UTC year.
                        parts.Add(DateTime.UtcNow.Year.ToString().Substring(2));
                        break;

                    case "QUALITY_MANAGEMENT_V2_SSC":
                        parts.Add("QM");
                        break;

                    default:
                        // Any unrecognised attribute name aborts UID generation with an exception.
                        throw new InvalidOperationException($"Unknown Quality Management V2 UID attribute: {attribute}.");
                }
            }

            // For example, the attributes OrganisationShortCode, SiteShortCode and
            // QUALITY_MANAGEMENT_V2_SSC with codes "ORG" and "S1" and separator "/" give the
            // prefix "ORG/S1/QM".
            var basePrefix = string.Join(separator, parts);
            var existingUids = await _repo.GetExistingQualityManagementV2Uids(orgId).ConfigureAwait(false);
            var slots = new List<int>();

            foreach (var existingUid in existingUids)
            {
                // Only UIDs whose whole remainder after prefix plus separator parses as an integer
                // count. With prefix "ORG/S1/QM", "ORG/S1/QM/00007" yields 7, while
                // "ORG/S1/QM/X/00001" is skipped.
                if (existingUid.StartsWith(basePrefix + separator) &&
                    int.TryParse(existingUid.Substring((basePrefix + separator).Length), out var seq))
                {
                    slots.Add(seq);
                }
            }

            // One more than the largest serial found, or 1 when none match. With 7 as the largest,
            // this gives 8, formatted "00008", so the UID becomes "ORG/S1/QM/00008".
            var uidcount = slots.Any() ? slots.Max() + 1 : 1;
            parts.Add(uidcount.ToString("D5"));

            return string.Join(separator, parts);
        }

        /// <summary>
        /// Builds one history entry for the current user. Only the first mapped role is recorded,
        /// and it is null when the user has no roles.
        /// </summary>
        private AuditLogTransitionHistoryDbo BuildTransitionHistory(
            string stateName,
            int? stateTypeId,
            string trigger,
            UserOrganisationDBO user,
            List<int> userMimetoRoles)
        {
            var userMimetoRoleId = userMimetoRoles == null || userMimetoRoles.Count <= 0
                ? (int?)null
                : userMimetoRoles.First();

            // WorkflowStateId is left null, and the timestamp is taken at build time rather than
            // from the caller's utcNow.
            return new AuditLogTransitionHistoryDbo
            {
                StateName = stateName,
                WorkflowStateId = null,
                StateTypeId = stateTypeId,
                Trigger = trigger,
                UserId = _currentUserDetails.CurentUserId,
                UserName = user?.DisplayName,
                UserMimetoRoleId = userMimetoRoleId,
                TransitionedAt = DateTime.UtcNow,
                CreatedByPicture = user?.Photo
            };
        }

        /// <summary>
        /// Parses the stored history JSON array, appends the new entry and returns the whole list
        /// as JSON. Blank, null-valued or unparseable stored history starts a new list, so in that
        /// case earlier entries are not carried over.
        /// </summary>
        private string AppendTransitionHistory(
            string existingTransitionHistory,
            AuditLogTransitionHistoryDbo history)
        {
            var historyList = new List<AuditLogTransitionHistoryDbo>();

            if (!string.IsNullOrWhiteSpace(existingTransitionHistory))
            {
                try
                {
                    historyList = JsonConvert.DeserializeObject<List<AuditLogTransitionHistoryDbo>>(existingTransitionHistory)
                                 ?? new List<AuditLogTransitionHistoryDbo>();
                }
                catch
                {
                    historyList = new List<AuditLogTransitionHistoryDbo>();
                }
            }

            historyList.Add(history);
            // For example, a stored array with two entries comes back serialized with three.
            return JsonConvert.SerializeObject(historyList);
        }

        /// <summary>
        /// Captures the submitted site, category and checks token as the audit value of a create.
        /// </summary>
        private AuditLogQualityManagementV2Dbo BuildAuditValue(
            CreateQualityManagementV2RequestDto request)
        {
            return new AuditLogQualityManagementV2Dbo
            {
                SiteId = request.SiteId,
                CategoryId = request.CategoryId,
                Checks = request.Checks
            };
        }

        /// <summary>
        /// Same shape as the create overload, built from the update request.
        /// </summary>
        private AuditLogQualityManagementV2Dbo BuildAuditValue(
            UpdateQualityManagementV2RequestDto request)
        {
            return new AuditLogQualityManagementV2Dbo
            {
                SiteId = request.SiteId,
                CategoryId = request.CategoryId,
                Checks = request.Checks
            };
        }

        /// <summary>
        /// Builds the audit value from the stored record. The checks JSON string is parsed to a
        /// token, and a blank or malformed string becomes null instead of failing the update.
        /// </summary>
        private AuditLogQualityManagementV2Dbo BuildAuditValue(
            QualityManagementV2Dbo course,
            string checksJson)
        {
            JToken parsedChecks = null;

            if (!string.IsNullOrWhiteSpace(checksJson))
            {
                try
                {
                    parsedChecks = JToken.Parse(checksJson);
                }
                catch
                {
                    parsedChecks = null;
                }
            }

            return new AuditLogQualityManagementV2Dbo
            {
                SiteId = course.SiteId,
                CategoryId = course.CategoryId,
                Checks = parsedChecks
            };
        }

        /// <summary>
        /// Builds the spreadsheet table with a fixed column order. The dates are formatted as
        /// 12-hour times with an AM/PM marker, from values the caller has already converted to
        /// local time.
        /// </summary>
        private DataTable ConvertQualityManagementV2ToDataTable(List<QualityManagementV2ResponseDto> records)
        {
            var dataTable = new DataTable();
            dataTable.Columns.Add("Quality Management UID");
            dataTable.Columns.Add("Created On");
            dataTable.Columns.Add("Modified On");
            dataTable.Columns.Add("Site");
            dataTable.Columns.Add("Initiated By");
            dataTable.Columns.Add("Quality Management Type");
            dataTable.Columns.Add("Status");

            foreach (var record in records)
            {
                var row = dataTable.NewRow();
                row["Quality Management UID"] = record.Uid;
                row["Site"] = record.SiteName;
                row["Initiated By"] = record.CreatedByName;
                row["Quality Management Type"] = record.CategoryName;
                row["Status"] = record.QualityManagementStatusName;
                row["Created On"] = record.CreatedOn.ToString("dd-MMM-yyyy hh:mm tt");
                row["Modified On"] = record.ModifiedOn.ToString("dd-MMM-yyyy hh:mm tt");

                dataTable.Rows.Add(row);
            }

            return dataTable;
        }

        /// <summary>
        /// Maps each record to a JSON object for the list exporter. The dates are converted to the
        /// given time zone by the mapper, and each record's checks are looked up by its Id in
        /// checksByRecordId.
        /// </summary>
        private static JArray BuildQualityManagementV2ListRecords(
            List<QualityManagementV2ResponseDto> records,
            string timeZoneId,
            IDictionary<int, string> checksByRecordId)
        {
            return new JsReportRecordMapper<QualityManagementV2ResponseDto>(null)
                .Text("Uid", item => item.Uid)
                .Text("SiteName", item => item.SiteName)
                .Text("CreatedByName", item => item.CreatedByName)
                .Text("CategoryName", item => item.CategoryName)
                .Text("QualityManagementStatusName", item => item.QualityManagementStatusName)
                .LocalDate("CreatedOn", item => item.CreatedOn, timeZoneId)
                .LocalDate("ModifiedOn", item => item.ModifiedOn, timeZoneId)
                .ListPageChecks(item => item.ListPageChecks)
                .Checks(checksByRecordId, record => record.Id)
                .Build(records);
        }

        /// <summary>
        /// Reuses the batched list lookup with a single id. When the map has no entry for the
        /// record, AssociatedModules is left as it was.
        /// </summary>
        private async Task AttachAssociatedModulesToQualityManagementAsync(
            int orgId,
            int moduleId,
            QualityManagementV2ResponseDto course)
        {
            var associationMap = await ModuleAssociationHelper
                .GetAssociatedRecordsForListAsync(
                    _connectionString,
                    orgId,
                    moduleId,
                    new List<int> { course.Id },
                    true)
                .ConfigureAwait(false);

            if (associationMap.ContainsKey(course.Id))
            {
                course.AssociatedModules = associationMap[course.Id];
            }
        }

        /// <summary>
        /// Makes one lookup for all ids and assigns each record its entry. An empty or null list
        /// returns early without calling the helper.
        /// </summary>
        private async Task AttachAssociatedModulesToQualityManagementListAsync(
            int orgId,
            int moduleId,
            List<QualityManagementV2ResponseDto> courses)
        {
            if (courses == null || !courses.Any())
            {
                return;
            }

            var associationMap = await ModuleAssociationHelper
                .GetAssociatedRecordsForListAsync(
                    _connectionString,
                    orgId,
                    moduleId,
                    courses.Select(x => x.Id).ToList(),
                    true)
                .ConfigureAwait(false);

            foreach (var course in courses)
            {
                if (associationMap.ContainsKey(course.Id))
                {
                    course.AssociatedModules = associationMap[course.Id];
                }
            }
        }

        /// <summary>
        /// Exports a single Quality Management V2 record to a PDF file via JsReport and
        /// saves it to the configured exports folder in S3. Returns the relative S3 path
        /// in <see cref="BaseResponse.Data"/>.
        /// </summary>
        /// <param name="orgId">Organisation ID of the requesting user.</param>
        /// <param name="qualityManagementId">ID of the record to export.</param>
        /// <returns>
        /// A <see cref="BaseResponse"/> with <see cref="BaseResponseData.ExportResponse"/>
        /// containing the relative S3 <c>FilePath</c> on success.
        /// </returns>
        public async Task<BaseResponse> ExportQualityManagementV2PDFAsync(int orgId, int qualityManagementId)
        {
            // The response starts as Fail; the membership and not-found branches also set
            // HttpStatusCode to 404.
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                var organisationRepo = new OrganisationRepo(_connectionString);

                // Rejects users whose associated organisations do not include orgId, before any
                // record is read.
                if (!organisationRepo.GetAssociatedOrganisation(_currentUserDetails.CurentUserId).Contains(orgId))
                {
                    response.Message = "You are not part of the requested organisation";
                    response.HttpStatusCode = 404;
                    return response;
                }

                // Uses only the "Quality Management" name, without the fallback name that
                // GetQualityManagementV2ModuleId tries.
                var moduleId = new TaltetorRepo(_connectionString).GetMimetoModuleIdByModuleName("Quality Management");

                var qmMgmt = await _repo.GetQualityManagementV2ByIdAsync(orgId, qualityManagementId).ConfigureAwait(false);

                if (qmMgmt == null)
                {
                    // Not found sets an error code and a 404 but no message text.
                    response.ErrorCode = IncidentReporter.DAL.Models.ErrorCode.RecordNotFound;
                    response.HttpStatusCode = 404;
                    return response;
                }

                var timeZone = organisationRepo.GetTimeZoneByOrgId(orgId);
                // The times are converted to the organisation's zone before the payload is built,
                // so the "o" strings below carry local times.
                qmMgmt.CreatedOn = TimeConverter.LocalTime(qmMgmt.CreatedOn, timeZone);
                qmMgmt.ModifiedOn = TimeConverter.LocalTime(qmMgmt.ModifiedOn, timeZone);

                // Defaults to an empty object so the payload builders always get a token. Stored
                // checks are round-tripped through their string form into a JToken.
                JToken checksToken = new JObject();
                if (qmMgmt.Checks != null)
                {
                    var checksJson = qmMgmt.Checks.ToString();
                    if (!string.IsNullOrWhiteSpace(checksJson))
                        checksToken = JsonConvert.DeserializeObject<JToken>(checksJson);
                }

                var qualityManagementV2Checks = await _repo.GetQualityManagementChecksV2Async(orgId, qualityManagementId).ConfigureAwait(false);
                // Null when the record has no checks row, and passed on as-is to both renderers.
                var transitionHistory = qualityManagementV2Checks?.TransitionHistory;

                var integrationDbo = await organisationRepo.GetOrgById(orgId).ConfigureAwait(false);
                // A missing organisation leaves the banner and the name empty instead of failing
                // the export.
                var orgBannerPath = integrationDbo != null ? integrationDbo.OrganisationBanner : string.Empty;
                var organisationName = integrationDbo != null ? integrationDbo.OrganisationName : string.Empty;

                // Used only by the fallback renderer. A blank custom name falls back to "Quality
                // Management".
                var moduleCustomName = new TaltetorRepo(_connectionString)
                    .GetCustomNameForModuleByModuleName(orgId, "Quality Management");
                if (string.IsNullOrWhiteSpace(moduleCustomName))
                    moduleCustomName = "Quality Management";

                var attachmentsFolder = ConfigurationManager.AppSettings["QUALITY_MANAGEMENT_V2_EXPORTS_FOLDER"];
                // A missing exports folder setting is reported as Error, and no file is written.
                if (string.IsNullOrWhiteSpace(attachmentsFolder))
                {
                    response.Message = "Configuration key 'QUALITY_MANAGEMENT_V2_EXPORTS_FOLDER' is missing or empty.";
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                // Slashes in the UID would become directory separators in the path, so
                // "ORG/S1/QM/00008" becomes "ORG_S1_QM_00008" in the file name.
                var uidForFile = qmMgmt.Uid?.Replace('/', '_');
                // The file extension is configured per organisation, module and category.
                var fileExtension = await JsReportPdfExportHelper.GetConfiguredFileExtensionAsync(_connectionString, orgId, moduleId, qmMgmt.CategoryId).ConfigureAwait(false);
                var relativePath = Path.Combine(attachmentsFolder, JsReportPdfExportHelper.BuildExportFileName("TELMEVO_Quality_Management_", uidForFile, qmMgmt.CategoryName, fileExtension, timeZone));
                var filePath = HttpContext.Current.Server.MapPath(Path.Combine("~", relativePath));
                var directory = Path.GetDirectoryName(filePath);
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // Maps user ids found in the checks to names so the rendered PDF can show names
                // instead of ids.
                var userIdNameMap = UserAssociationMapBuilder.BuildForConfigChecksToken(checksToken, _connectionString);

                // Resolves the names of the entities that the checks reference through module
                // associations.
                var moduleAssociationNameMap = await ModuleAssociationHelper
                    .GetAssociatedEntityNamesFromChecksAsync(_connectionString, checksToken)
                    .ConfigureAwait(false);

                var associatedActionTrackers = await JsReportPdfExportHelper
                    .GetAssociatedActionTrackersAsync(_connectionString, orgId, qualityManagementId, moduleId)
                    .ConfigureAwait(false);

                // Captures the values prepared above and is passed as a delegate, so the payload
                // is built only when TryRenderPdfViaJsReportAsync invokes it.
                Task<JObject> BuildPdfPayload()
                {
                    var qualityManagementV2Token = new JObject
                    {
                        ["Id"] = qmMgmt.Id,
                        ["Uid"] = qmMgmt.Uid ?? string.Empty,
                        ["OrganisationId"] = orgId,
                        ["OrganisationName"] = organisationName ?? string.Empty,
                        ["OrganisationBanner"] = orgBannerPath ?? string.Empty,
                        ["SiteId"] = qmMgmt.SiteId,
                        ["SiteName"] = qmMgmt.SiteName ?? string.Empty,
                        ["CategoryId"] = qmMgmt.CategoryId,
                        ["CategoryName"] = qmMgmt.CategoryName ?? string.Empty,
                        ["StatusName"] = qmMgmt.QualityManagementStatusName ?? string.Empty,
                        ["CreatedOn"] = qmMgmt.CreatedOn.ToString("o"),
                        ["ModifiedOn"] = qmMgmt.ModifiedOn.ToString("o"),
                        ["InitiatedBy"] = qmMgmt.CreatedBy,
                        ["InitiatedByName"] = qmMgmt.CreatedByName ?? string.Empty
                    };

                    // Combines the record header, the checks, the transition history converted by
                    // InspectionV2JsReportPayloadBuilder.ToToken, the time zone and both name maps
                    // into the base payload.
                    var payload = JsReportNormaliser.BuildBasePayload(
                        "Quality Management",
                        qualityManagementV2Token,
                        checksToken,
                        InspectionV2JsReportPayloadBuilder.ToToken(transitionHistory),
                        null,
                        timeZone,
                        userIdNameMap,
                        moduleAssociationNameMap);

                    // Adds the associated action trackers to the payload, then media URLs are
                    // normalised for rendering.
                    JsReportPdfExportHelper.ApplyAssociatedActionTracker(payload, associatedActionTrackers);

                    JsReportNormaliser.NormaliseMediaUrls(payload);

                    return Task.FromResult(payload);
                }

                // Returns false when the JsReport route did not render the file. Both routes write
                // to the same filePath.
                var renderedByJsReport = await PdfExportSwitchHelper.TryRenderPdfViaJsReportAsync(
                        _connectionString,
                        orgId,
                        moduleId,
                        qmMgmt.CategoryId,
                        BuildPdfPayload,
                        filePath,
                        message => LogInfo(message, null, nameof(ExportQualityManagementV2PDFAsync)),
                        exception => LogError(exception, null, nameof(ExportQualityManagementV2PDFAsync))).ConfigureAwait(false);

                if (!renderedByJsReport)
                {
                    // The fallback renderer takes the record, the organisation branding, the
                    // module display name and the transition history, and writes the PDF itself.
                    ExportQualityManagementV2PDFHelper.ExportQualityManagementV2PDF(
                        qmMgmt,
                        organisationName,
                        orgBannerPath,
                        filePath,
                        moduleCustomName,
                        transitionHistory);
                }

                // Uploaded under the relative path that is returned in ExportResponse.FilePath.
                AttachmentsHelper.UploadFileToS3(filePath, relativePath);

                response.Data = new BaseResponseData
                {
                    ExportResponse = new ExportResponse
                    {
                        FilePath = relativePath
                    }
                };

                response.Status = ResponseStatus.Success;
                return response;
            }
            catch (Exception ex)
            {
                LogError(ex, null, "ExportQualityManagementV2PDFAsync");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }

            return response;
        }
    }
}

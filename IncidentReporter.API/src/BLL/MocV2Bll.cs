/*
 * Implements the business logic for "Moc V2" records: create, update through workflow transitions,
 * fetch one, list, delete, export a list, and export one record as a PDF. Create asks
 * EntityStateWorkflowHandler for an initial state from a start trigger. Update runs a transition
 * from the stored state. Each write opens its own MySQL connection and transaction, which covers
 * the record, its checks row and module associations, with the audit record written on the same
 * connection. Notifications are built from the workflow result and pushed to a message queue only
 * after commit. List and export share the same site, category and org-timezone date narrowing.
 * Every public method except GenerateMocV2UidAsync catches its own exceptions and reports them
 * through BaseResponse.
 */
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
using IncidentReporter.DAL.Models.DTOs.NotificationOrchestrator;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.Description;


namespace IncidentReporter.API.BLL
{
    /// <summary>
    /// Holds per-request state: the caller's RequestParams, a repository, and a MySqlConnection,
    /// all built once in the constructor from the connection string. The shared connection is
    /// handed to repositories that take a connection object. Each transactional write opens a
    /// separate connection of its own, so its transaction and its closing stay local to that call.
    /// </summary>
    public class MocV2Bll : BaseBLL
    {
        /// <summary>
        /// Only the two-argument constructor sets this. Create, update, list, delete and both
        /// exports read CurentUserId from it, so they depend on that constructor having been used.
        /// </summary>
        private readonly RequestParams _currentUserDetails;
        private readonly string _connectionString;
        private readonly MocV2Repo _mocV2Repo;
        /// <summary>
        /// This class never opens or closes this connection itself. It only passes it to UsersRepo,
        /// OrganisationRepo and similar repositories that accept a connection.
        /// </summary>
        private readonly MySqlConnection _conn;

        public MocV2Bll(string connectionString, RequestParams currentUserDetails)
        {
            _connectionString = connectionString;
            _mocV2Repo = new MocV2Repo(_connectionString);
            _conn = new MySqlConnection(_connectionString);
            _currentUserDetails = currentUserDetails;
        }

        /// <summary>
        /// Leaves _currentUserDetails null. That suits GenerateMocV2UidAsync and GetMocV2ByIdAsync,
        /// which never read the current user.
        /// </summary>
        public MocV2Bll(string connectionString)
        {
            _connectionString = connectionString;
            _mocV2Repo = new MocV2Repo(_connectionString);
            _conn = new MySqlConnection(_connectionString);
        }

        /// <summary>
        /// Create a new MoC V2 record
        /// </summary>
        /// <param name="orgId">Organisation ID</param>
        /// <param name="request">Create MoC payload</param>
        /// <returns>BaseResponse indicating result of operation</returns>
        public async Task<BaseResponse> CreateMocV2Async(int orgId, [FromBody] CreateMocV2RequestDto request)
        {
            // Starts as Fail, so every early return below reports Fail with only a message set.
            // Error is set only for exceptions and for a workflow result that lacks a state type.
            var response = new BaseResponse(ResponseStatus.Fail);

            MySqlConnection conn = null;

            // Read before the first await. The later continuations run with ConfigureAwait(false),
            // and on those threads HttpContext.Current is not guaranteed to be available. The
            // value is used later when building QR code paths.
            var urlReferer = HttpContext.Current?.Request?.UrlReferrer?.ToString();

            try
            {
                if (request == null)
                {
                    response.Message = "Invalid request payload. Missing required fields.";
                    return response;
                }

                // The start trigger is required because InitializeWorkflowStateAsync receives it
                // as StartTriggerName to choose the initial state.
                if (string.IsNullOrWhiteSpace(request.StartTrigger))
                {
                    response.Message = "Start trigger for record is not found.";
                    return response;
                }

                // This step checks the org, site and category in that order and returns the first
                // failure message. On success it also supplies the module id used for the
                // workflow, the audit record and associations.
                var validationContext = await GetMocV2ValidationContextAsync(orgId, request.SiteId, request.CategoryId).ConfigureAwait(false);
                if (!validationContext.IsSuccess)
                {
                    response.Message = validationContext.Message;
                    return response;
                }

                var organisation = validationContext.Organisation;
                var site = validationContext.Site;
                var category = validationContext.Category;
                var moduleId = validationContext.ModuleId;

                // The workflow dimensions are derived from the category id alone. A different
                // category can therefore resolve to a different workflow.
                var workflowDimensions = EntityStateWorkflowHandler.GetWorkflowDimensions(request.CategoryId.Value);

                // These are the current user's role ids in this org, with null ids dropped. They
                // are passed to the workflow as the user's roles, so the start transition can
                // depend on role.
                var currentUserMimetoRolesIds = new UsersRepo(_conn)
                    .GetUserMimetoRoleByUserIdOrgId(_currentUserDetails.CurentUserId, orgId)
                    .Where(x => x.MimetoRoleId.HasValue).Select(x => x.MimetoRoleId.Value).ToList();

                var workflowHandler = new EntityStateWorkflowHandler();

                var initialWorkflow = await workflowHandler.InitializeWorkflowStateAsync(
                    orgId,
                    moduleId,
                    new InitializeWorkflowStateRequestDto
                    {
                        Dimensions = workflowDimensions,
                        StartTriggerName = request.StartTrigger,
                        User = new UserContextDto { UserId = _currentUserDetails.CurentUserId, Roles = currentUserMimetoRolesIds }
                    }
                ).ConfigureAwait(false);

                // A handler failure returns Fail with the handler's own error text. A success that
                // carries no StateTypeId is treated as Error below, because the record stores a
                // state type.
                if (!initialWorkflow.IsSuccess)
                {
                    response.Message = initialWorkflow.ErrorMessage;
                    return response;
                }

                if (!initialWorkflow.StateTypeId.HasValue)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Unable to find any valid initial workflow state for the given organisation and module";
                    return response;
                }

                var mocState = initialWorkflow.StateName;
                var mocStateTypeId = initialWorkflow.StateTypeId;

                var now = DateTime.UtcNow;
                var currentUserId = _currentUserDetails.CurentUserId;

                // These short codes feed only the UID format. Which of them appear in the UID, and
                // in what order, is set by the org's preferences in GenerateMocV2UidAsync.
                var shortCodesDto = new MocV2ShortCodesDto
                {
                    OrganisationShortCode = organisation.OrganisationShortCode,
                    SiteShortCode = site?.SiteShortCode,
                    CategoryShortCode = category.ShortCode
                };

                // The UID is computed from the UIDs already stored, before the transaction for the
                // insert is opened.
                var generatedUid = await GenerateMocV2UidAsync(orgId, shortCodesDto).ConfigureAwait(false);

                var moc = new MocV2Dbo
                {
                    OrganisationId = orgId,
                    SiteId = request.SiteId.Value,
                    CategoryId = request.CategoryId.Value,
                    MocUid = generatedUid,
                    MocState = mocState,
                    MocStateTypeId = mocStateTypeId,
                    InitiatedBy = currentUserId,
                    MocStartDate = request.MocStartDate,
                    MocEndDate = request.MocEndDate,
                    Description = request.Description,
                    CategoryOfChange = request.CategoryOfChange,
                    CreatedOn = now,
                    ModifiedOn = now,
                    CreatedBy = currentUserId,
                    ModifiedBy = currentUserId,
                    Status = (int)RecordStatus.Active
                };

                // This is a fresh connection rather than _conn. The transaction, and the close in
                // the inner finally, therefore belong to this call only.
                conn = new MySqlConnection(_connectionString);
                await conn.OpenAsync().ConfigureAwait(false);

                MySqlTransaction transaction = null;

                try
                {
                    // The record insert, the checks insert and the association sync all receive
                    // this transaction. The audit insert receives only the connection.
                    transaction = await conn.BeginTransactionAsync().ConfigureAwait(false);
                    var mocId = await _mocV2Repo.InsertMocV2Async(moc, conn, transaction);

                    // A non-positive id is treated as a failed insert. The transaction is rolled
                    // back and the caller gets Fail.
                    if (mocId <= 0)
                    {
                        transaction.Rollback();
                        response.Message = "Failed to create MoC.";
                        return response;
                    }

                    // The display name, photo and role list are fetched through repositories built
                    // from the connection string, not through the transaction's connection. They
                    // fill the history and audit fields below.
                    var transitionUser = await new UsersRepo(_connectionString).GetUserDetailsAsync(currentUserId, orgId);
                    var userMimetoRoles = new UsersRepo(_connectionString)
                    .GetUserMimetoRoleByUserIdOrgId(currentUserId, orgId)
                    .Where(r => r.MimetoRoleId.HasValue)
                    .Select(r => r.MimetoRoleId.Value)
                    .ToList();

                    // Only the first MIMETO role returned is stored on the transition history. Any
                    // further roles are not recorded.
                    var userAcrRoleId = userMimetoRoles.Count > 0 ? userMimetoRoles.First() : (int?)null;

                    // A location found in the submitted checks is stored on the transition history
                    // entry.
                    var extractedLocation = GeoHelper.ExtractLocationFromChecks(request.Checks);
                    // The creation history always records the trigger "Create", whatever
                    // StartTrigger the request named. WorkflowStateId is left null.
                    var transitionHistory = new AuditLogTransitionHistoryDbo
                    {
                        StateName = mocState,
                        WorkflowStateId = null,
                        StateTypeId = mocStateTypeId,
                        Trigger = "Create",
                        UserId = currentUserId,
                        UserName = transitionUser?.DisplayName,
                        UserMimetoRoleId = userAcrRoleId,
                        TransitionedAt = now,
                        CreatedByPicture = transitionUser?.Photo,
                        Location = extractedLocation
                    };

                    // A checks row is written only when checks were submitted. A record created
                    // without checks gets its checks row later, through the insert fallback in
                    // UpdateMocV2ByIdAsync.
                    if (request.Checks != null)
                    {
                        var subDomain = await new OrganisationRepo(_conn).GetSubDomainByOrgIdAsync(orgId).ConfigureAwait(false);
                        // This call needs the new mocId for the deep link, so it can only run
                        // after the insert has returned the id. It works on request.Checks itself,
                        // and the JSON is serialised after this call, so the updated paths are
                        // what get stored.
                        new Utils().UpdateQrCodePath(request.Checks, "Moc V2", mocId, $"/#/moc-v2/edit-moc-v2/{mocId}?dlType=viewRecord&orgId={orgId}", subDomain, urlReferer);

                        // Every workflow field is read through RecordedAction with
                        // null-conditional access. If the handler recorded no action, those fields
                        // stay null and only the user, the state and the timestamp are filled.
                        var recordedActionCreate = new ActionCheckEntryDto
                        {
                            UserId = currentUserId,
                            UserName = transitionUser?.DisplayName,
                            StateName = mocState,
                            DynamicActor = initialWorkflow.RecordedAction?.DynamicActorKey,
                            TimestampUtc = now,
                            ActionType = initialWorkflow.RecordedAction?.ActionType,
                            TransitionId = initialWorkflow.RecordedAction?.TransitionId,
                            Trigger = initialWorkflow.RecordedAction?.Trigger,
                            MatchedRuleId = initialWorkflow.RecordedAction?.MatchedRuleId,
                            StageOrder = initialWorkflow.RecordedAction?.StageOrder,
                            IsFinalizingAction = initialWorkflow.RecordedAction?.IsFinalizingAction,
                            GroupKey = initialWorkflow.RecordedAction?.GroupKey,
                            Comments = initialWorkflow.RecordedAction?.Comments,
                            ActedOn = initialWorkflow.RecordedAction?.ActedOn
                        };
                        // No existing action checks and no actor context are passed in. The action
                        // history therefore starts with this single create entry.
                        var actionChecksJson = ActionChecksHelper.AppendAction(null, request.Checks, null, recordedActionCreate);
                        // The list-page projection is derived from the same submitted checks and
                        // stored alongside them, so list queries can read it without parsing the
                        // full checks JSON.
                        var listPageChecksJson = ListPageChecksHelper.BuildListPageChecksJson(request.Checks);

                        await _mocV2Repo.InsertMocV2ChecksAsync(new MocV2ChecksDbo
                        {
                            MocId = mocId,
                            OrganisationId = orgId,
                            Checks = JsonConvert.SerializeObject(request.Checks),
                            ActionChecks = actionChecksJson,
                            ListPageChecks = listPageChecksJson,
                            CreatedOn = now,
                            ModifiedOn = now,
                            CreatedBy = currentUserId,
                            ModifiedBy = currentUserId,
                            Status = (int)RecordStatus.Active
                        }, conn, transaction).ConfigureAwait(false);
                    }

                    // OldValue is null because nothing existed before. NewValue holds the initial
                    // state and the raw submitted checks, and the transition history rides along
                    // on the same audit record.
                    var auditRecord = new AuditLogRecordsDbo
                    {
                        ModuleId = moduleId,
                        EntityId = mocId,
                        OrganisationId = orgId,
                        OldValue = null,
                        NewValue = new AuditLogAuditV2Dbo
                        {
                            State = mocState,
                            Checks = request.Checks
                        },
                        CreatedBy = currentUserId,
                        CreatedByName = transitionUser?.DisplayName,
                        CreatedOn = now,
                        TransitionHistoryData = transitionHistory
                    };

                    await new AuditLogHistoryRepo(conn).InsertAuditLogRecordAsync(auditRecord);

                    // The association sync runs with isUpdate false. Its result is not checked
                    // here, whereas the update path rolls back when it returns false.
                    await ModuleAssociationHelper.SyncAssociationsAsync(
                        conn, transaction, orgId, moduleId, mocId, moc.CategoryId, request.Checks, currentUserId, isUpdate: false).ConfigureAwait(false);

                    // Commit happens before any notification work, so the record is already stored
                    // when the notification requests are built and pushed.
                    transaction.Commit();
                    response.Status = ResponseStatus.Success;
                    response.Message = "MoC created successfully.";
                    response.Data = new ResIdDto<int>(mocId);

                    // Create sends notifications only when the initial workflow state returned at
                    // least one.
                    if (initialWorkflow.Notifications != null && initialWorkflow.Notifications.Any())
                    {
                        var emailFooter = GetValueFromAdditionalSettings(organisation?.AdditionalSettings, "emailFooter");
                        var contextParams = BuildMocV2ContextParams(orgId, mocId, emailFooter);

                        var notificationRequests = new List<NotificationOrchestratorRequestDto>();

                        foreach (var note in initialWorkflow.Notifications)
                        {
                            // On create, a workflow notification is sent only when it names a
                            // dynamic actor key that the request's ActorContext contains. Other
                            // notifications are dropped here, whereas the update path sends them
                            // to a resolved user or role.
                            if (!string.IsNullOrEmpty(note.DynamicActorKey) && request.ActorContext != null && request.ActorContext.ContainsKey(note.DynamicActorKey))
                            {
                                notificationRequests.Add(new NotificationOrchestratorRequestDto
                                {
                                    TemplateId = note.TemplateId,
                                    TargetType = note.TargetType,
                                    RecipientScopePolicy = note.RecipientScopePolicy,
                                    EntityType = "MocV2",
                                    NotifyDynamicActor = note.DynamicActorKey,
                                    EventType = "moc_v2_created",
                                    EntityContext = new EntityContextDto { Parameters = contextParams },
                                    ActorContext = request.ActorContext
                                });
                            }
                        }

                        // This extra role-targeted notification comes from the app setting
                        // MOC_V2_CREATE_TEMPLATE_ID and goes to the role id from
                        // GetToolPusherRoleIdAsync. Because it sits inside the check on
                        // initialWorkflow.Notifications, it is sent only when the workflow
                        // returned at least one notification. A blank or non-numeric setting skips
                        // it.
                        var createMocTemplateIdStr = ConfigurationManager.AppSettings["MOC_V2_CREATE_TEMPLATE_ID"];
                        if (!string.IsNullOrWhiteSpace(createMocTemplateIdStr) && int.TryParse(createMocTemplateIdStr, out int createMocTemplateId))
                        {
                            var toolPusherRoleId = await new FirRepo(_connectionString).GetToolPusherRoleIdAsync().ConfigureAwait(false);
                            notificationRequests.Add(new NotificationOrchestratorRequestDto
                            {
                                TemplateId = createMocTemplateId,
                                EntityType = "MocV2",
                                NotifyRoleId = toolPusherRoleId,
                                EventType = "moc_v2_created",
                                EntityContext = new EntityContextDto { Parameters = contextParams }
                            });
                        }

                        // All requests are pushed in one call, and only when at least one was
                        // built.
                        if (notificationRequests.Any())
                        {
                            LogInfo($"Pushing MocV2 create notification events to NSQ");
                            await PushMocV2NotificationToNsqAsync(notificationRequests).ConfigureAwait(false);
                        }
                    }
                }
                catch (Exception ex)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "An unexpected error occurred.";
                    LogError(ex);
                }
                finally
                {
                    if (conn != null && conn.State == ConnectionState.Open)
                    {
                        await conn.CloseAsync().ConfigureAwait(false);
                    }
                }
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex);
            }

            return response;
        }

        /// <summary>
        /// Update MoC V2 by Id
        /// </summary>
        /// <param name="orgId">Organisation ID</param>
        /// <param name="mocId">MoC Id</param>
        /// <param name="request">Update MoC payload</param>
        /// <returns>BaseResponse indicating result of operation</returns>
        public async Task<BaseResponse> UpdateMocV2ByIdAsync(
            int orgId,
            int mocId, UpdateMocV2RequestDto request)
        {
            // This follows the same status rule as create: Fail on validation and lookup failures,
            // Error on exceptions and when a changed state has no type.
            var response = new BaseResponse(ResponseStatus.Fail);

            MySqlConnection conn = null;

            try
            {
                if (request == null)
                {
                    response.Message = "Invalid request payload. Missing required fields.";
                    return response;
                }

                var validationContext = await GetMocV2ValidationContextAsync(orgId, request.SiteId, request.CategoryId).ConfigureAwait(false);
                if (!validationContext.IsSuccess)
                {
                    response.Message = validationContext.Message;
                    return response;
                }

                var organisation = validationContext.Organisation;
                var moduleId = validationContext.ModuleId;

                // The lookup is scoped by org, so an id that belongs to another org reads as not
                // found.
                var moc = await _mocV2Repo.GetMocV2ByIdAsync(orgId, mocId);
                if (moc == null)
                {
                    response.Message = "MoC record not found.";
                    return response;
                }

                // The old state and state type are captured before the fields are overwritten. The
                // audit OldValue and the record_updated trigger event need them.
                var oldState = moc.MocState;
                var oldStateTypeId = moc.MocStateTypeId;

                // This row can be missing for a record created without checks. In that case
                // ExtractActionsTaken receives null and the action history later starts from
                // scratch.
                var oldChecks = await _mocV2Repo.GetMocV2ChecksAsync(mocId);
                // The actions already recorded are passed to the transition. This lets the handler
                // take earlier actions on this record into account.
                var actionsTaken = ActionChecksHelper.ExtractActionsTaken(oldChecks?.ActionChecks);

                var workflowDimensions = EntityStateWorkflowHandler.GetWorkflowDimensions(request.CategoryId.Value);

                var currentUserMimetoRolesIds = new UsersRepo(_conn)
                    .GetUserMimetoRoleByUserIdOrgId(_currentUserDetails.CurentUserId, orgId)
                    .Where(x => x.MimetoRoleId.HasValue).Select(x => x.MimetoRoleId.Value).ToList();

                var workflowHandler = new EntityStateWorkflowHandler();

                // The transition runs from the stored state using the request's trigger. The
                // handler is given this response object. On failure, this method returns it
                // without setting a message of its own, so any message comes from the handler.
                var transitionResult = await workflowHandler.ExecuteWorkflowTransitionAsync(
                    orgId,
                    moduleId,
                    entityId: moc.Id,
                    currentEntityState: moc.MocState,
                    userId: _currentUserDetails.CurentUserId,
                    userMimetoRoles: currentUserMimetoRolesIds,
                    createdBy: moc.CreatedBy,
                    trigger: request.Trigger,
                    comments: request.Comments,
                    response: response,
                    actionsTaken: actionsTaken,
                    dimensions: workflowDimensions,
                    actorContext: request.ActorContext
                ).ConfigureAwait(false);

                if (!transitionResult.IsSuccess)
                {
                    return response;
                }

                bool isEntityStateChanged = transitionResult.IsEntityStateChanged;
                string newEntityState = transitionResult.NewState;
                int? newStateTypeId = transitionResult.NewStateTypeId;
                string nextUiScreen = transitionResult.NextUiScreen;
                List<WorkflowTransitionNotificationDto> notifications = transitionResult.Notifications;

                var now = DateTime.UtcNow;
                var currentUserId = _currentUserDetails.CurentUserId;

                // These field changes exist only in memory until UpdateMocV2Async runs inside the
                // transaction. The early return below discards them.
                moc.SiteId = request.SiteId.Value;
                moc.CategoryId = request.CategoryId.Value;
                moc.Description = request.Description;
                moc.CategoryOfChange = request.CategoryOfChange;
                moc.MocStartDate = request.MocStartDate;
                moc.MocEndDate = request.MocEndDate;
                moc.ModifiedOn = now;
                moc.ModifiedBy = currentUserId;

                // The stored state is replaced only when the handler reports a change. A change
                // without a state type id stops the update with Error before any write.
                if (isEntityStateChanged)
                {
                    if (!newStateTypeId.HasValue)
                    {
                        response.Status = ResponseStatus.Error;
                        response.Message = "Unable to find any valid initial workflow state for the given organisation and module";
                        return response;
                    }
                    moc.MocState = newEntityState;
                    moc.MocStateTypeId = newStateTypeId;
                }

                conn = new MySqlConnection(_connectionString);
                await conn.OpenAsync().ConfigureAwait(false);

                // The using block disposes the transaction. A return or an exception inside it,
                // before Commit, therefore leaves nothing committed.
                using (var transaction = await conn.BeginTransactionAsync().ConfigureAwait(false))
                {
                    var updatedCount = await _mocV2Repo.UpdateMocV2Async(moc, conn, transaction);

                    // Zero updated rows means the record was not written. The transaction is
                    // rolled back and Fail is returned before any audit or checks write.
                    if (updatedCount > 0)
                    {
                        var comments = string.Empty;
                        var attachedFiles = new JArray();

                        // The section files for the history entry come from the submitted checks.
                        // The explicit JObject cast in the foreach throws on a non-object entry,
                        // and that exception ends in the outer catch.
                        if (request.Checks?["Sections"] is JArray sections)
                        {
                            foreach (JObject section in sections)
                            {
                                if (string.Equals(section["SectionType"]?.ToString(), "comment", StringComparison.OrdinalIgnoreCase))
                                {
                                    // When several sections have type "comment", the files of the
                                    // last one win. A SectionFiles value that is not an array
                                    // gives null.
                                    attachedFiles = section["SectionFiles"] as JArray;
                                }

                                if (section["Checks"] is JArray checks)
                                {
                                    foreach (JObject check in checks)
                                    {
                                        if (string.Equals(check["Type"]?.ToString(), "comment", StringComparison.OrdinalIgnoreCase))
                                            comments = check["Value"]?.ToString();
                                    }
                                }
                            }
                        }

                        var transitionUser = await new UsersRepo(_connectionString).GetUserDetailsAsync(currentUserId, orgId);
                        // Only the first role id is stored on the history, as in create. It is
                        // taken from the role list already fetched for the transition.
                        var userAcrRoleId = currentUserMimetoRolesIds.Count > 0
                            ? (int?)currentUserMimetoRolesIds.First()
                            : null;

                        var extractedLocation = GeoHelper.ExtractLocationFromChecks(request.Checks);
                        // Because moc.MocState has already been updated, the history entry records
                        // the state after the transition together with the request's trigger.
                        var transitionHistory = new AuditLogTransitionHistoryDbo
                        {
                            StateName = moc.MocState,
                            WorkflowStateId = null,
                            StateTypeId = moc.MocStateTypeId,
                            Trigger = request.Trigger,
                            UserId = currentUserId,
                            UserName = transitionUser?.DisplayName,
                            UserMimetoRoleId = userAcrRoleId,
                            TransitionedAt = now,
                            CreatedByPicture = transitionUser?.Photo,
                            SectionFiles = attachedFiles,
                            Location = extractedLocation
                        };

                        // OldValue is rebuilt from the stored checks JSON string and the state
                        // captured before the transition. It stays null when no checks row
                        // existed.
                        var oldAudit = new AuditLogAuditV2Dbo
                        {
                            Checks = oldChecks?.Checks != null
                                ? JsonConvert.DeserializeObject<JToken>(oldChecks.Checks)
                                : null,
                            State = oldState
                        };

                        var auditRecord = new AuditLogRecordsDbo
                        {
                            ModuleId = moduleId,
                            EntityId = mocId,
                            OrganisationId = orgId,
                            OldValue = oldAudit,
                            NewValue = new AuditLogAuditV2Dbo
                            {
                                State = moc.MocState,
                                Checks = request.Checks
                            },
                            CreatedBy = currentUserId,
                            CreatedByName = transitionUser?.DisplayName,
                            CreatedOn = now,
                            TransitionHistoryData = transitionHistory
                        };
                        await new AuditLogHistoryRepo(conn).InsertAuditLogRecordAsync(auditRecord);

                        // When the handler returns no new state name, the action is recorded under
                        // the state the record was already in.
                        var effectiveStateForAction = string.IsNullOrWhiteSpace(newEntityState)
                            ? oldState
                            : newEntityState;
                        var recordedActionUpd = new ActionCheckEntryDto
                        {
                            UserId = currentUserId,
                            UserName = transitionUser?.DisplayName,
                            StateName = effectiveStateForAction,
                            DynamicActor = transitionResult.RecordedAction?.DynamicActorKey,
                            TimestampUtc = now,
                            ActionType = transitionResult.RecordedAction?.ActionType,
                            TransitionId = transitionResult.RecordedAction?.TransitionId,
                            Trigger = transitionResult.RecordedAction?.Trigger,
                            MatchedRuleId = transitionResult.RecordedAction?.MatchedRuleId,
                            StageOrder = transitionResult.RecordedAction?.StageOrder,
                            IsFinalizingAction = transitionResult.RecordedAction?.IsFinalizingAction,
                            GroupKey = transitionResult.RecordedAction?.GroupKey,
                            Comments = transitionResult.RecordedAction?.Comments,
                            ActedOn = transitionResult.RecordedAction?.ActedOn
                        };
                        // The new action is appended to the existing action checks, together with
                        // the submitted checks and the actor context, so the history grows with
                        // each update.
                        var actionChecksJson = ActionChecksHelper.AppendAction(oldChecks?.ActionChecks, request.Checks, request.ActorContext, recordedActionUpd);
                        var listPageChecksJson = ListPageChecksHelper.BuildListPageChecksJson(request.Checks);

                        // Checks are serialised only when submitted. The number of updated rows
                        // decides whether the insert fallback below runs.
                        var checksUpdated = await _mocV2Repo.UpdateMocV2ChecksAsync(new MocV2ChecksDbo
                        {
                            MocId = moc.Id,
                            OrganisationId = orgId,
                            Checks = request.Checks != null ? JsonConvert.SerializeObject(request.Checks) : null,
                            ActionChecks = actionChecksJson,
                            ListPageChecks = listPageChecksJson,
                            ModifiedOn = now,
                            ModifiedBy = currentUserId
                        }, conn, transaction).ConfigureAwait(false);

                        // No updated row together with submitted checks means the record had no
                        // checks row yet, as happens after a create without checks. A new row is
                        // inserted within the same transaction.
                        if (request.Checks != null && checksUpdated <= 0)
                        {
                            await _mocV2Repo.InsertMocV2ChecksAsync(new MocV2ChecksDbo
                            {
                                MocId = moc.Id,
                                OrganisationId = orgId,
                                Checks = JsonConvert.SerializeObject(request.Checks),
                                ActionChecks = actionChecksJson,
                                ListPageChecks = listPageChecksJson,
                                CreatedOn = now,
                                ModifiedOn = now,
                                CreatedBy = currentUserId,
                                ModifiedBy = currentUserId,
                                Status = (int)RecordStatus.Active
                            }, conn, transaction).ConfigureAwait(false);
                        }

                        // Associations are re-synced with isUpdate true. A false result rolls back
                        // the record, the checks and the sync together and returns Fail.
                        var assocSynced = await ModuleAssociationHelper.SyncAssociationsAsync(
                            conn, transaction, orgId, moduleId, moc.Id, moc.CategoryId, request.Checks, currentUserId, isUpdate: true).ConfigureAwait(false);

                        if (!assocSynced)
                        {
                            transaction.Rollback();
                            response.Message = "Failed to sync module associations.";
                            return response;
                        }

                        transaction.Commit();
                        response.Status = ResponseStatus.Success;
                        response.Message = "MoC updated successfully.";
                        response.Data = new ResIdDto<int>(mocId);
                        // The next UI screen chosen by the workflow transition is passed back to
                        // the caller.
                        response.NextUiScreen = nextUiScreen;

                        // ── Fire record_updated trigger event (after successful commit) ──
                        try
                        {
                            // The trigger event is published only when an active record_updated
                            // config exists for this org, module and category.
                            var triggerConfigRepo = new ModuleTriggerConfigsRepo(_connectionString);
                            var hasTriggerConfig = await triggerConfigRepo.HasActiveTriggerConfigAsync(
                                orgId, moduleId, "record_updated", moc.CategoryId).ConfigureAwait(false);

                            if (hasTriggerConfig)
                            {
                                ModuleTriggerHelper.PublishTriggerEvent(new DAL.Models.DTOs.ModuleTrigger.ModuleTriggerEventDto
                                {
                                    OrgId = orgId,
                                    SourceModuleId = moduleId,
                                    SourceRecordId = mocId,
                                    TriggerEvent = "record_updated",
                                    CurrentUserId = currentUserId,
                                    PreviousStateTypeId = oldStateTypeId,
                                    NewStateTypeId = isEntityStateChanged && newStateTypeId.HasValue
                                        ? newStateTypeId.Value
                                        : oldStateTypeId,
                                    SourceModuleTypeId = moc.CategoryId,
                                    SourceChecksJson = request.Checks != null
                                        ? JsonConvert.SerializeObject(request.Checks)
                                        : null,
                                    SourceDbColumns = ModuleTriggerHelper.ExtractDbColumns(moc)
                                });
                            }
                        }
                        catch (Exception triggerEx)
                        {
                            LogError(triggerEx);
                            // Non-fatal: trigger failure must not fail the update
                        }
                    }
                    else
                    {
                        transaction.Rollback();
                        response.Message = "Failed to update MoC.";
                        return response;
                    }
                }

                // ── Notifications (after successful commit) ──
                if (isEntityStateChanged && notifications != null && notifications.Any())
                {
                    var emailFooter = GetValueFromAdditionalSettings(organisation?.AdditionalSettings, "emailFooter");
                    var contextParams = BuildMocV2ContextParams(orgId, mocId, emailFooter);

                    // The state name is lower-cased and its spaces become underscores. "Under
                    // Review" gives the key "under_review" and the event type
                    // "moc_v2_under_review".
                    var entityStateKey = newEntityState.ToLower().Replace(" ", "_");
                    var notificationRequests = new List<NotificationOrchestratorRequestDto>();

                    foreach (var note in notifications)
                    {
                        // A notification whose dynamic actor key is present in ActorContext goes
                        // to that actor. Any other goes to the user from ResolveNotifyUserId and
                        // to the note's role id. That user is resolved from the creator and from
                        // the action checks as they were before this update's action was appended.
                        if (!string.IsNullOrEmpty(note.DynamicActorKey) && request.ActorContext != null && request.ActorContext.ContainsKey(note.DynamicActorKey))
                        {
                            notificationRequests.Add(new NotificationOrchestratorRequestDto
                            {
                                TemplateId = note.TemplateId,
                                TargetType = note.TargetType,
                                RecipientScopePolicy = note.RecipientScopePolicy,
                                EntityType = "MocV2",
                                NotifyDynamicActor = note.DynamicActorKey,
                                EventType = $"moc_v2_{entityStateKey}",
                                EntityContext = new EntityContextDto { Parameters = contextParams },
                                ActorContext = request.ActorContext
                            });
                        }
                        else
                        {
                            notificationRequests.Add(new NotificationOrchestratorRequestDto
                            {
                                TemplateId = note.TemplateId,
                                TargetType = note.TargetType,
                                RecipientScopePolicy = note.RecipientScopePolicy,
                                EntityType = "MocV2",
                                EventType = $"moc_v2_{entityStateKey}",
                                NotifyUserId = EntityStateWorkflowHandler.ResolveNotifyUserId(note, moc.CreatedBy, oldChecks?.ActionChecks),
                                NotifyRoleId = note.NotifyRoleId,
                                EntityContext = new EntityContextDto { Parameters = contextParams }
                            });
                        }
                    }

                    if (notificationRequests.Any())
                    {
                        LogInfo($"Pushing MocV2 update notification events to NSQ");
                        await PushMocV2NotificationToNsqAsync(notificationRequests).ConfigureAwait(false);
                    }
                }
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex);
            }
            finally
            {
                if (conn != null && conn.State == ConnectionState.Open)
                {
                    await conn.CloseAsync().ConfigureAwait(false);
                }
            }

            return response;
        }

        /// <summary>
        /// Get MoC V2 by Id
        /// </summary>
        /// <param name="orgId">Organisation ID</param>
        /// <param name="mocId">MoC Id</param>
        /// <returns>BaseResponse containing MoC data</returns>
        public async Task<BaseResponse> GetMocV2ByIdAsync(int orgId, int mocId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                // The org is checked first, so an unknown org gives its own message before any
                // record lookup.
                var organisation = await new OrganisationRepo(_connectionString).GetOrgById(orgId);

                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                var moduleId = new TaltetorRepo(_connectionString).GetMimetoModuleIdByModuleName("Moc V2");
                // The details query takes the module id and returns the config checks and action
                // checks as raw strings. Both are parsed below.
                var moc = await _mocV2Repo.GetMocV2DetailsByIdAsync(orgId, mocId, moduleId);

                if (moc == null)
                {
                    response.Message = "MoC record not found.";
                    return response;
                }

                // Invalid config JSON becomes an empty array. The raw string is cleared in finally
                // in either case, so the response carries only the parsed form.
                if (!string.IsNullOrWhiteSpace(moc.ConfigChecks))
                {
                    try
                    {
                        moc.ConfigChecksJson = JsonConvert.DeserializeObject<JToken>(moc.ConfigChecks);
                    }
                    catch (JsonException)
                    {
                        moc.ConfigChecksJson = new JArray();
                    }
                    finally
                    {
                        moc.ConfigChecks = null;
                    }
                }

                // Invalid action-checks JSON becomes null instead of failing the fetch. The raw
                // string is always cleared.
                if (!string.IsNullOrWhiteSpace(moc.ActionChecksString))
                {
                    try
                    {
                        moc.ActionChecks = JToken.Parse(moc.ActionChecksString);
                    }
                    catch (JsonException) { moc.ActionChecks = null; }
                    finally { moc.ActionChecksString = null; }
                }

                // The id of an associated FIR record is looked up using both module ids. It is
                // returned as the second value of the response data.
                var firModuleId = new TaltetorRepo(_connectionString).GetMimetoModuleIdByModuleName("FIR");
                var associatedFirId = await _mocV2Repo.GetAssociatedFirIdAsync(orgId, mocId, moduleId, firModuleId).ConfigureAwait(false);

                var mocAssociations = await ModuleAssociationHelper.GetAssociatedRecordsForListAsync(
                    _connectionString, orgId, moduleId, new List<int> { mocId }).ConfigureAwait(false);
                // A record with no associations gets an empty list, so AssociatedModules is never
                // null in this response.
                moc.AssociatedModules = mocAssociations.TryGetValue(mocId, out var mocAssoc) ? mocAssoc : new List<AssociatedModuleRecordDto>();

                response.Status = ResponseStatus.Success;
                response.Message = "MoC fetched successfully.";
                response.Data = new BaseResponseData<MocV2ResponseDto, int?>(moc, associatedFirId);
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex);
            }

            return response;
        }

        /// <summary>
        /// Get MoC V2 list
        /// </summary>
        /// <param name="orgId">Organisation ID</param>
        /// <param name="filter">List filter parameters</param>
        /// <returns>BaseResponse containing list of MoC V2 records and total count</returns>
        public async Task<BaseResponse> GetMocV2ListAsync(int orgId, MocV2ListFilter filter)
        {
            // The list starts as Success, unlike the other methods. The normal path never sets a
            // status, and only the catch changes it.
            var response = new BaseResponse(ResponseStatus.Success);

            try
            {
                if (filter == null)
                {
                    filter = new MocV2ListFilter();
                }

                // The org filter is forced to the route's org, replacing any org ids the client
                // sent.
                filter.OrgId = new List<int> { orgId };

                // An empty site filter is replaced with the sites the user can access, and a given
                // one keeps only those, so a list never spans inaccessible sites.
                filter.SiteId = ResolveAccessibleSiteIds(orgId, filter.SiteId);

                var moduleId = new TaltetorRepo(_connectionString).GetMimetoModuleIdByModuleName("Moc V2");

                // The categories are narrowed to those the user may access for this module, in the
                // same way as the sites above.
                filter.CategoryId = ResolveAccessibleModuleTypeIds(_connectionString, _currentUserDetails.CurentUserId, orgId, moduleId, filter.CategoryId);

                if (filter.ShowPendingWithMe)
                {
                    var currentUserId = _currentUserDetails.CurentUserId;
                    LogInfo($"[MocV2] ShowPendingWithMe: orgId={orgId}, moduleId={moduleId}, userId={currentUserId}");
                    var pendingIds = _mocV2Repo.GetPendingWithMeMocV2Ids(orgId, moduleId, currentUserId);
                    LogInfo($"[MocV2] ShowPendingWithMe: pendingIds=[{string.Join(",", pendingIds)}]");
                    // An empty pending list is replaced with the id -1, which matches no record.
                    // Asking for pending-with-me with nothing pending therefore yields an empty
                    // page.
                    filter.PendingWithMeIds = pendingIds.Any() ? pendingIds : new List<int> { -1 };
                }

                // The org's time zone id is converted to TimeZoneInfo. An unknown id throws, and
                // the catch reports Error.
                var orgTimeZone = TimeZoneInfo.FindSystemTimeZoneById(
                    new OrganisationRepo(_conn).GetTimeZoneByOrgId(filter.OrgId.FirstOrDefault()));
                NormalizeDateFilterToUtc(filter, orgTimeZone);

                // The repository returns one page of rows together with the total record count.
                var mocsDto = await _mocV2Repo.GetMocV2ListAsync(orgId, filter, moduleId);
                var mocs = mocsDto.Mocs;

                if (mocs != null && mocs.Count > 0)
                {
                    // Action checks are normalised and the list-page checks string is parsed for
                    // each row through getter and setter delegates.
                    ActionChecksHelper.NormalizeActionChecksOnList(mocs,
                        x => x.ActionChecks, (x, v) => x.ActionChecks = v);

                    ListPageChecksHelper.ParseListPageChecksStringOnList(mocs,
                        x => x.ListPageChecksString, (x, v) => x.ListPageChecks = v);

                    var mocIds = mocs.Select(m => m.Id).ToList();
                    // The pending-with names and the associations are fetched in one batch for all
                    // ids on the page, not once per row.
                    var pendingWithMap = _mocV2Repo.GetPendingWithNames(orgId, moduleId, mocIds);
                    var mocAssociations = await ModuleAssociationHelper.GetAssociatedRecordsForListAsync(
                        _connectionString, orgId, moduleId, mocIds);
                    foreach (var moc in mocs)
                    {
                        // A row missing from the pending map gets null. Associations are set only
                        // when present, so otherwise the value from the repository is kept.
                        moc.PendingWith = pendingWithMap.TryGetValue(moc.Id, out var pw) ? pw : null;
                        if (mocAssociations.TryGetValue(moc.Id, out var assoc))
                            moc.AssociatedModules = assoc;
                    }
                }

                response.Data = new BaseResponseData<List<MocV2Dbo>, long>(mocs, mocsDto.RecordCount);
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex);
            }

            return response;
        }

        /// <summary>
        /// Delete MoC V2 by Id
        /// </summary>
        /// <param name="orgId">Organisation ID</param>
        /// <param name="mocId">MoC Id</param>
        /// <returns>BaseResponse indicating result of operation</returns>
        public async Task<BaseResponse> DeleteMocV2Async(int orgId, int mocId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            MySqlConnection conn = null;

            try
            {
                var organisation = await new OrganisationRepo(_connectionString).GetOrgById(orgId);

                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                // The existence check is scoped by org, so another org's record reads as not found
                // before any delete runs.
                var moc = await _mocV2Repo.GetMocV2ByIdAsync(orgId, mocId);
                if (moc == null)
                {
                    response.Message = "MoC record not found.";
                    return response;
                }

                conn = new MySqlConnection(_connectionString);
                await conn.OpenAsync();

                var currentUserId = _currentUserDetails.CurentUserId;

                using (var transaction = await conn.BeginTransactionAsync())
                {
                    // The checks are deleted first and then the record, both in one transaction
                    // and both with the current user id. Only the record's delete count decides
                    // between commit and rollback.
                    await _mocV2Repo.DeleteMocV2ChecksByMocIdAsync(moc.Id, currentUserId, conn, transaction);
                    var deletedCount = await _mocV2Repo.DeleteMocV2Async(moc.Id, currentUserId, conn, transaction);

                    if (deletedCount > 0)
                    {
                        transaction.Commit();
                        response.Status = ResponseStatus.Success;
                        response.Message = "MoC deleted successfully.";
                    }
                    else
                    {
                        transaction.Rollback();
                        response.Message = "Failed to delete MoC.";
                    }
                }
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex);
            }
            finally
            {
                if (conn != null && conn.State == ConnectionState.Open)
                {
                    await conn.CloseAsync();
                }
            }

            return response;
        }

        public async Task<BaseResponse> ExportMocV2ListAsync(int orgId, MocV2ListFilter filter)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                if (filter == null)
                {
                    filter = new MocV2ListFilter();
                }

                filter.OrgId = new List<int> { orgId };
                // Both paging values are set to 0 for the export, replacing any page the client
                // sent.
                filter.PageNumber = 0;
                filter.PageLimit = 0;

                var orgRepo = new OrganisationRepo(_conn);
                string timeZoneId = orgRepo.GetTimeZoneByOrgId(orgId);
                TimeZoneInfo orgTimeZone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);

                NormalizeDateFilterToUtc(filter, orgTimeZone);

                // The export applies the same site and category narrowing as the list. It does not
                // apply the pending-with-me filter.
                filter.SiteId = ResolveAccessibleSiteIds(orgId, filter.SiteId);

                var moduleId = new TaltetorRepo(_connectionString).GetMimetoModuleIdByModuleName("Moc V2");
                filter.CategoryId = ResolveAccessibleModuleTypeIds(_connectionString, _currentUserDetails.CurentUserId, orgId, moduleId, filter.CategoryId);

                var mocsDto = await _mocV2Repo.GetMocV2ListAsync(orgId, filter, moduleId);
                // A null list is treated as empty. An empty result returns Fail with "No records
                // found." and writes no file.
                var mocs = mocsDto.Mocs ?? new List<MocV2Dbo>();

                if (!mocs.Any())
                {
                    response.Message = "No records found.";
                    return response;
                }

                if (mocs != null && mocs.Count > 0)
                {
                    var mocIds = mocs.Select(m => m.Id).ToList();
                    var pendingWithMap = _mocV2Repo.GetPendingWithNames(orgId, moduleId, mocIds);
                    var mocAssociations = await ModuleAssociationHelper.GetAssociatedRecordsForListAsync(
                        _connectionString, orgId, moduleId, mocIds);
                    foreach (var moc in mocs)
                    {
                        moc.PendingWith = pendingWithMap.TryGetValue(moc.Id, out var pw) ? pw : null;
                        if (mocAssociations.TryGetValue(moc.Id, out var assoc))
                            moc.AssociatedModules = assoc;
                    }
                }

                // Each Description is replaced with the value found in that record's checks JSON
                // wherever a checks row exists.
                PopulateDescriptionsFromChecks(orgId, mocs);

                // The created and modified times are converted to org local time. Departments
                // joins the distinct names of associations whose module is "Departments" or
                // "Department" with ", ", so HR, HR and Ops give "HR, Ops". ListPageChecks falls
                // back to the raw string when parsing left it null.
                var exportRows = mocs.Select(m => new MocV2ExportRow
                {
                    Id = m.Id,
                    MocUid = m.MocUid,
                    SiteName = m.LocationName,
                    CreatedOn = TimeConverter.LocalTime(m.CreatedOn, timeZoneId),
                    ModifiedOn = TimeConverter.LocalTime(m.ModifiedOn, timeZoneId),
                    CategoryName = m.CategoryName,
                    Departments = string.Join(", ", (m.AssociatedModules ?? new List<AssociatedModuleRecordDto>())
                        .Where(am => am.ModuleName == "Departments" || am.ModuleName == "Department")
                        .Select(am => am.RecordName).Distinct() ?? Enumerable.Empty<string>()),
                    Description = m.Description,
                    InitiatedBy = m.CreatedByName,
                    PendingWith = m.PendingWith,
                    Status = m.MocState,
                    ListPageChecks = (object)m.ListPageChecks ?? m.ListPageChecksString
                }).ToList();

                DateTime localDateTime = TimeConverter.LocalTime(DateTime.UtcNow, timeZoneId);
                var exportsFolder = ConfigurationManager.AppSettings["MOC_V2_EXPORTS_FOLDER"];
                string dateTimeFormat = ConfigurationManager.AppSettings["EXPORTED_FILE_DATE_FORMAT"];
                // The exports folder is mapped under the application root and created if it is
                // missing.
                string webRootPathForExport = HttpContext.Current.Server.MapPath(Path.Combine("~", exportsFolder));

                if (!Directory.Exists(webRootPathForExport)) Directory.CreateDirectory(webRootPathForExport);

                // The file name is "MocV2_Export_" followed by the org-local time, formatted with
                // the EXPORTED_FILE_DATE_FORMAT setting.
                var fileName = $"{"MocV2_Export_"}{localDateTime.ToString(dateTimeFormat)}";

                // The JsReport route is tried first, and a non-null response from it is returned
                // as is. BuildRecords receives the checks keyed by record id and maps the export
                // rows against them.
                var jsReportResponse = await JsReportListExporter.TryExportAsync(new JsReportListExportRequest
                {
                    ConnectionString = _connectionString,
                    OrgId = orgId,
                    ModuleId = moduleId,
                    ModuleKey = "Moc V2",
                    TimeZoneId = timeZoneId,
                    OrgDateTime = localDateTime,
                    ExportsFolder = exportsFolder,
                    FileName = fileName,
                    ChecksTable = ModuleChecksTable.MocV2,
                    RecordIds = exportRows.Select(record => record.Id),
                    BuildRecords = checks => BuildMocV2ListRecords(exportRows, checks),
                    LogError = exception => LogError(exception)
                }).ConfigureAwait(false);
                if (jsReportResponse != null)
                {
                    return jsReportResponse;
                }

                // This is the fallback when JsReport returned null. The rows are written as a
                // single-sheet .xls file, uploaded to S3 under the relative path, and that
                // relative path is returned.
                var dataTable = ConvertMocV2ListToDataTable(exportRows);

                string exportFilePath = Path.Combine(exportsFolder, $"{fileName}{".xls"}");
                string filePath = System.Web.Hosting.HostingEnvironment.MapPath(Path.Combine("~", exportFilePath));
                ExcelHelper.WriteMultipleSheetsDataToExcel(
                    new KeyValuePair<string, DataTable>(fileName, dataTable), new Dictionary<string, DataTable>(), filePath);

                AttachmentsHelper.UploadFileToS3(filePath, exportFilePath);

                response.Status = ResponseStatus.Success;
                response.Data = new BaseResponseData
                {
                    ExportResponse = new ExportResponse
                    {
                        FilePath = exportFilePath
                    }
                };
            }
            catch (Exception ex)
            {
                LogError(ex);
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }

            return response;
        }

        /// <summary>
        /// Generate a unique MoC UID based on the organisation's format settings
        /// </summary>
        public async Task<string> GenerateMocV2UidAsync(int orgId, MocV2ShortCodesDto shortCodes)
        {
            // The UID format lives in the org preferences. PageFlags is a JSON list of objects,
            // and the first one holding MocV2UIDFormatOptions is used.
            var orgRepo = new OrganisationRepo(_conn);
            var orgPreferences = await orgRepo.GetOrganisationPreferences(orgId);

            var pageFlags = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(orgPreferences.PageFlags);
            var MocV2UIDOptionsObj = pageFlags.FirstOrDefault(p => p.ContainsKey("MocV2UIDFormatOptions"));

            if (MocV2UIDOptionsObj == null)
                throw new InvalidOperationException("MocV2 UID format options not found in organisation preferences.");

            // Newtonsoft leaves nested objects as JObject when it deserialises into
            // Dictionary<string, object>, which is why the as-cast succeeds. A non-object value
            // gives null and the throw below.
            var uidFormatOptions = (MocV2UIDOptionsObj["MocV2UIDFormatOptions"] as JObject)
                ?.ToObject<MocV2UIDFormatOptions>();

            if (uidFormatOptions == null || uidFormatOptions.Attributes == null || !uidFormatOptions.Attributes.Any())
                throw new InvalidOperationException("MocV2 UID format is invalid or has no attributes configured.");

            // The separator defaults to "/". Optional attributes default to none.
            var separator = uidFormatOptions.Separator ?? "/";
            var optionalAttributes = uidFormatOptions.OptionalAttributes ?? new List<string>();

            var parts = new List<string>();
            foreach (var attribute in uidFormatOptions.Attributes)
            {
                // SiteShortCode is the only attribute that can be skipped, and only when it is
                // listed as optional and the site has no short code. Other optional attributes are
                // still added.
                if (optionalAttributes.Contains(attribute) && attribute == "SiteShortCode" && string.IsNullOrEmpty(shortCodes.SiteShortCode))
                {
                    continue;
                }
                switch (attribute)
                {
                    // The serial number contributes nothing inside the loop. It is always appended
                    // last, wherever it appears in the attribute list.
                    case "FiveDigitSerialNumber":
                        break;
                    case "MOC_SSC":
                        parts.Add("MOC");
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
                        // The last two digits of the UTC year are used.
                        parts.Add(DateTime.UtcNow.Year.ToString().Substring(2));
                        break;
                    default:
                        // An attribute name not handled above fails the whole UID, and through it
                        // the create call.
                        throw new InvalidOperationException($"Unknown MocV2 UID attribute: {attribute}");
                }
            }

            var basePrefix = string.Join(separator, parts);

            // For example, with the attributes MOC_SSC, OrganisationShortCode, CategoryShortCode
            // and FiveDigitSerialNumber, org "ABC", category "ENG" and separator "/", the prefix
            // is "MOC/ABC/ENG". Stored "MOC/ABC/ENG/00007" and "MOC/ABC/ENG/00012" give 7 and 12,
            // so the new UID is "MOC/ABC/ENG/00013".
            var existingUids = await _mocV2Repo.GetExistingMocV2UidsAsync(orgId);
            var maxSerial = new List<int>();
            foreach (var uid in existingUids)
            {
                var prefix = basePrefix + separator;
                // The remainder after the prefix must parse as a whole integer. A UID with extra
                // segments such as "MOC/ABC/ENG/X/00001" is ignored, as is any UID with a
                // different prefix.
                if (uid.StartsWith(prefix) && int.TryParse(uid.Substring(prefix.Length), out int serial))
                {
                    maxSerial.Add(serial);
                }
            }
            // With no match the serial starts at 1.
            int newSerial = maxSerial.Any() ? (maxSerial.Max() + 1) : 1;

            // D5 pads to at least five digits, so 13 becomes "00013", while 123456 stays six
            // digits.
            parts.Add(newSerial.ToString("D5"));

            return string.Join(separator, parts);
        }

        /// <summary>
        /// Validates organisation, site and category for MoC V2 operations
        /// </summary>
        /// <param name="orgId">Organisation ID</param>
        /// <param name="siteId">Site ID</param>
        /// <param name="categoryId">Category ID</param>
        /// <returns>Validation context with organisation, site and category</returns>
        private async Task<MocV2ValidationContext> GetMocV2ValidationContextAsync(int orgId, int? siteId, int? categoryId)
        {
            // The result stays unsuccessful, carrying the message of the first failing check. The
            // checks run in the order organisation, site, category.
            var context = new MocV2ValidationContext { IsSuccess = false };

            var organisation = await new OrganisationRepo(_connectionString).GetOrgById(orgId).ConfigureAwait(false);
            if (organisation == null)
            {
                context.Message = "No Organisation found for given orgId";
                return context;
            }

            // A null site id is looked up as 0. The message covers both a missing site and an
            // inactive one.
            var site = new IncidentsRepo(_connectionString)
                .GetLocationByOrgIdAndId(orgId, siteId.GetValueOrDefault());

            if (site == null)
            {
                context.Message = "Site not found or inactive for given site Id";
                return context;
            }

            var moduleId = new TaltetorRepo(_connectionString).GetMimetoModuleIdByModuleName("Moc V2");

            // The category is a category configuration looked up by org, by the "Moc V2" module id
            // and by id. A null category id is looked up as 0.
            var categoryConfig = await new CategoryConfigurationsRepo(_connectionString).GetCategoryConfigurationByIdAsync(
                orgId, moduleId, categoryId.GetValueOrDefault()).ConfigureAwait(false);

            if (categoryConfig == null)
            {
                context.Message = "MoC category not found.";
                return context;
            }

            context.IsSuccess = true;
            context.Organisation = organisation;
            context.Site = site;
            context.Category = categoryConfig;
            context.ModuleId = moduleId;

            return context;
        }

        // ── Bulk description population for export using the checks table ──

        /// <summary>
        /// Batch-loads checks for all MoCs in the list from the checks table and populates
        /// the <see cref="MocV2Dbo.Description"/> field by extracting it from the checks JSON.
        /// </summary>
        private void PopulateDescriptionsFromChecks(int orgId, List<MocV2Dbo> mocs)
        {
            if (mocs == null || !mocs.Any())
                return;

            var mocIds = mocs.Select(m => m.Id).ToList();
            // The checks for every id are loaded in one repository call, which is waited on
            // synchronously.
            var checksList = _mocV2Repo.GetMocV2ChecksByMocIdsAsync(orgId, mocIds).GetAwaiter().GetResult();

            if (checksList == null || !checksList.Any())
                return;

            // ToDictionary throws ArgumentException when two rows share a MocId. That exception
            // propagates to the export's catch.
            var checksByMocId = checksList
                .ToDictionary(c => c.MocId, c => c.Checks);

            foreach (var moc in mocs)
            {
                // A record without checks, or with blank checks, keeps its Description. A parse
                // failure is logged and the Description is also kept.
                if (checksByMocId.TryGetValue(moc.Id, out var checksString) && !string.IsNullOrWhiteSpace(checksString))
                {
                    try
                    {
                        var checksToken = JsonConvert.DeserializeObject<JToken>(checksString);
                        // When the checks hold no description, this returns an empty string, and
                        // that empty value replaces the Description.
                        moc.Description = GetMocDescriptionFromChecksInternal(checksToken);
                    }
                    catch (Exception ex)
                    {
                        LogError(ex);
                    }
                }
            }
        }

        /// <summary>
        /// Extracts the MoC description from a checks token.
        /// </summary>
        private string GetMocDescriptionFromChecksInternal(JToken checksToken)
        {
            if (checksToken == null)
                return string.Empty;

            try
            {
                // The section checks are searched first. The first check named "MOC Description"
                // or "Description", in any letter case, wins, and a null Value gives an empty
                // string.
                if (checksToken is JObject checksObj && checksObj.ContainsKey("Sections"))
                {
                    if (checksObj["Sections"] is JArray sections)
                    {
                        foreach (var section in sections)
                        {
                            var checks = section["Checks"] as JArray;
                            if (checks != null)
                            {
                                foreach (var check in checks)
                                {
                                    var checkName = check["Check"]?.ToString();
                                    if (checkName != null)
                                    {
                                        if (checkName.Equals("MOC Description", StringComparison.OrdinalIgnoreCase) ||
                                            checkName.Equals("Description", StringComparison.OrdinalIgnoreCase))
                                        {
                                            return check["Value"]?.ToString() ?? string.Empty;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // A top-level Description property is used only when no section check matched.
                if (checksToken is JObject mocObj && mocObj.ContainsKey("Description"))
                {
                    return mocObj["Description"]?.ToString() ?? string.Empty;
                }
            }
            catch (Exception ex)
            {
                LogError(ex);
            }

            return string.Empty;
        }

        /// <summary>
        /// Builds the JsReport records array for the MoC V2 list export.
        /// </summary>
        private static JArray BuildMocV2ListRecords(
            List<MocV2ExportRow> rows,
            IDictionary<int, string> checksByRecordId)
        {
            // The column keys here must match the JsReport template for this module. Checks are
            // joined to rows by record id. The method is static and reads only its arguments.
            return new JsReportRecordMapper<MocV2ExportRow>()
                .Text("MocUid", row => row.MocUid)
                .Text("SiteName", row => row.SiteName)
                .Date("CreatedOn", row => row.CreatedOn)
                .Date("ModifiedOn", row => row.ModifiedOn)
                .Text("CategoryName", row => row.CategoryName)
                .Text("Departments", row => row.Departments)
                .Text("Description", row => row.Description)
                .Text("InitiatedBy", row => row.InitiatedBy)
                .Text("PendingWith", row => row.PendingWith)
                .Text("Status", row => row.Status)
                .ListPageChecks(row => row.ListPageChecks)
                .Checks(checksByRecordId, record => record.Id)
                .Build(rows);
        }

        /// <summary>
        /// Converts MoC V2 list records to a DataTable for Excel export.
        /// </summary>
        private DataTable ConvertMocV2ListToDataTable(List<MocV2ExportRow> data)
        {
            var dataTable = new DataTable();

            // The Excel fallback has nine columns. "Assigned To" holds PendingWith, while
            // ModifiedOn and the list-page checks are left out.
            dataTable.Columns.Add("UID");
            dataTable.Columns.Add("Created On");
            dataTable.Columns.Add("Site");
            dataTable.Columns.Add("Category Name");
            dataTable.Columns.Add("Department");
            dataTable.Columns.Add("Description");
            dataTable.Columns.Add("Initiated By");
            dataTable.Columns.Add("Assigned To");
            dataTable.Columns.Add("Status");

            // Empty or null data gives a table with headers only.
            if (data == null || !data.Any())
                return dataTable;

            foreach (var record in data)
            {
                if (record != null)
                {
                    DataRow row = dataTable.NewRow();
                    row["UID"] = record.MocUid ?? string.Empty;
                    // A default CreatedOn gives an empty cell. Other times use a 12-hour format
                    // with an AM/PM marker.
                    row["Created On"] = record.CreatedOn != DateTime.MinValue ? record.CreatedOn.ToString("dd-MMM-yyyy hh:mm tt") : string.Empty;
                    row["Site"] = record.SiteName ?? string.Empty;
                    row["Category Name"] = record.CategoryName ?? string.Empty;
                    row["Department"] = record.Departments ?? string.Empty;
                    row["Description"] = record.Description ?? string.Empty;
                    row["Initiated By"] = record.InitiatedBy ?? string.Empty;
                    row["Assigned To"] = record.PendingWith ?? string.Empty;
                    row["Status"] = record.Status ?? string.Empty;

                    dataTable.Rows.Add(row);
                }
            }

            return dataTable;
        }

        /// <summary>
        /// The site filter kept to the sites the current user can access: every accessible site when
        /// none is given, else the given sites the user can access, or the id -1, which matches no
        /// record, when the user can access none of them.
        /// </summary>
        private List<int> ResolveAccessibleSiteIds(int orgId, List<int> siteIds)
        {
            var accessibleSiteIds = new IncidentsRepo(_connectionString).GetUserAccessibleSites(orgId, _currentUserDetails.CurentUserId);
            // For example, with accessible sites 5 and 7, a request for 2 and 5 gives 5 and a
            // request for 2 gives -1. No requested sites gives 5 and 7.
            return siteIds == null || !siteIds.Any() ? accessibleSiteIds : siteIds.Intersect(accessibleSiteIds).DefaultIfEmpty(-1).ToList();
        }

        /// <summary>
        /// Adjusts filter dates to convert org-local dates to UTC boundaries.
        /// StartDate: org-local midnight → UTC. EndDate: org-local end-of-day → UTC.
        /// </summary>
        private void NormalizeDateFilterToUtc(MocV2ListFilter filter, TimeZoneInfo orgTimeZone)
        {
            if (filter.StartDate.HasValue)
            {
                // The time of day is dropped, so the start becomes local midnight. In a zone five
                // and a half hours ahead of UTC, local midnight is 18:30 UTC on the previous day.
                filter.StartDate = TimeZoneInfo.ConvertTimeToUtc(
                    filter.StartDate.Value.Date, orgTimeZone);
            }

            if (filter.EndDate.HasValue)
            {
                // Adding one day and subtracting one tick gives the last instant of the local day.
                // In a zone five and a half hours ahead of UTC, that converts to just before 18:30
                // UTC on the same day.
                filter.EndDate = TimeZoneInfo.ConvertTimeToUtc(
                    filter.EndDate.Value.Date.AddDays(1).AddTicks(-1), orgTimeZone);
            }
        }

        /// <summary>
        /// Generate MOC V2 portal link.
        /// </summary>
        private string GenerateMocV2Link(int orgId, int mocId)
        {
            // The base URL is resolved per org from the MOC_V2_BASE_URL key. A blank result
            // throws, and the exception reaches whichever method built the notification
            // parameters.
            var baseUrl = PortalLinkHelper.PortalLink("MOC_V2_BASE_URL", orgId);

            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                throw new Exception("MOC_V2_BASE_URL is not configured.");
            }

            // For org 12 and MoC 345 the link is "{base}/Organisations/12/moc-v2/345".
            return $"{baseUrl}/Organisations/{orgId}/moc-v2/{mocId}";
        }

        /// <summary>
        /// Extract a value from additionalSettings JSON, defaulting to "TELMEVO Team" if not found.
        /// </summary>
        private string GetValueFromAdditionalSettings(string additionalSettingsJson, string key)
        {
            if (!string.IsNullOrWhiteSpace(additionalSettingsJson))
            {
                // JObject.Parse throws on text that is not a JSON object. Only a string-typed
                // value under the key is returned, so a number or an object falls back to the
                // fixed default text.
                var settings = JObject.Parse(additionalSettingsJson);
                var value = settings?[key];
                if (value != null && value.Type == JTokenType.String)
                {
                    return value.ToString();
                }
            }
            return "TELMEVO Team";
        }

        /// <summary>
        /// Build standard contextParams dictionary for MoC V2 notifications.
        /// </summary>
        private Dictionary<string, string> BuildMocV2ContextParams(int orgId, int mocId, string emailFooter)
        {
            // These are the four parameters every MoC notification carries. Building viewLink can
            // throw when the base URL is not configured.
            return new Dictionary<string, string>
            {
                { "mocId", mocId.ToString() },
                { "orgId", orgId.ToString() },
                { "viewLink", GenerateMocV2Link(orgId, mocId) },
                { "emailFooter", emailFooter },
            };
        }

        /// <summary>
        /// Export a MoC V2 record to PDF via the shared JsReport route.
        /// </summary>
        public async Task<BaseResponse> ExportMocV2PDFAsync(int orgId, int mocId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                var organisationRepo = new OrganisationRepo(_connectionString);
                // The caller must belong to the org. Otherwise the response is 404 with a message,
                // before the record is even looked up.
                var associatedOrgs = organisationRepo.GetAssociatedOrganisation(_currentUserDetails.CurentUserId);
                if (!associatedOrgs.Contains(orgId))
                {
                    response.Message = "You are not part of the requested organisation";
                    response.HttpStatusCode = 404;
                    return response;
                }

                var moduleId = new TaltetorRepo(_connectionString).GetMimetoModuleIdByModuleName("Moc V2");
                var moc = await _mocV2Repo.GetMocV2DetailsByIdAsync(orgId, mocId, moduleId).ConfigureAwait(false);

                // A missing record gets a specific error code and a 404, with the status left at
                // Fail.
                if (moc == null)
                {
                    response.ErrorCode = DAL.Models.ErrorCode.MocNotFound;
                    response.HttpStatusCode = 404;
                    return response;
                }

                var timeZone = organisationRepo.GetTimeZoneByOrgId(orgId);
                // The times are converted to org local time before rendering, so both the JsReport
                // payload and the fallback PDF show local times.
                moc.CreatedOn = TimeConverter.LocalTime(moc.CreatedOn, timeZone);
                moc.ModifiedOn = TimeConverter.LocalTime(moc.ModifiedOn, timeZone);

                if (moc.MocStartDate.HasValue)
                    moc.MocStartDate = TimeConverter.LocalTime(moc.MocStartDate.Value, timeZone);
                if (moc.MocEndDate.HasValue)
                    moc.MocEndDate = TimeConverter.LocalTime(moc.MocEndDate.Value, timeZone);

                // An empty object stands in when the record has no config checks. The name maps
                // and the payload therefore always receive a token.
                JToken checksToken = new JObject();
                if (!string.IsNullOrWhiteSpace(moc.ConfigChecks))
                {
                    checksToken = JsonConvert.DeserializeObject<JToken>(moc.ConfigChecks);
                    moc.ConfigChecksJson = checksToken;
                }

                var mocChecks = await _mocV2Repo.GetMocV2ChecksAsync(mocId).ConfigureAwait(false);
                var transitionHistory = mocChecks?.TransitionHistory;

                var orgInfo = await organisationRepo.GetOrgById(orgId).ConfigureAwait(false);
                var orgBannerPath = orgInfo != null ? orgInfo.OrganisationBanner : string.Empty;
                var organisationName = orgInfo != null ? orgInfo.OrganisationName : string.Empty;

                var moduleCustomName = new TaltetorRepo(_connectionString)
                    .GetCustomNameForModuleByModuleName(orgId, "Moc V2");
                // When the org has no custom module name, the fallback PDF uses "MOC".
                if (string.IsNullOrWhiteSpace(moduleCustomName))
                    moduleCustomName = "MOC";

                // The export folder setting is required here, and a blank value returns Error
                // before any file work.
                var attachmentsFolder = ConfigurationManager.AppSettings["MOC_V2_EXPORTS_FOLDER"];
                if (string.IsNullOrWhiteSpace(attachmentsFolder))
                {
                    response.Message = "Configuration key 'MOC_V2_EXPORTS_FOLDER' is missing or empty.";
                    response.Status = ResponseStatus.Error;
                    return response;
                }
                // Slashes in the UID become underscores so they do not turn into folders in the
                // file path, for example "MOC/ABC/00001" becomes "MOC_ABC_00001".
                var mocUid = moc.MocUid?.Replace('/', '_');
                var metaFileExtension = await JsReportPdfExportHelper.GetConfiguredFileExtensionAsync(
                    _connectionString, orgId, moduleId, moc.CategoryId).ConfigureAwait(false);
                var relativePath = Path.Combine(
                    attachmentsFolder,
                    JsReportPdfExportHelper.BuildExportFileName(
                        "TELMEVO_MOC_", mocUid, moc.CategoryName, metaFileExtension, timeZone));
                var filePath = System.Web.Hosting.HostingEnvironment.MapPath(Path.Combine("~", relativePath));

                var dirPath = Path.GetDirectoryName(filePath);
                if (!Directory.Exists(dirPath))
                    Directory.CreateDirectory(dirPath);

                // These user and associated-record name maps are resolved from the config checks
                // so the JsReport payload can show names in place of ids.
                var userIdNameMap = UserAssociationMapBuilder.BuildForConfigChecksToken(checksToken, _connectionString);
                var moduleAssociationNameMap = await ModuleAssociationHelper
                    .GetAssociatedEntityNamesFromChecksAsync(_connectionString, checksToken)
                    .ConfigureAwait(false);

                var associatedActionTrackers = await JsReportPdfExportHelper.GetAssociatedActionTrackersAsync(
                    _connectionString,
                    orgId,
                    mocId,
                    moduleId).ConfigureAwait(false);

                // The JsReport route decides whether it handles this category. The payload is
                // passed as a factory, and false means the record is rendered by the fallback PDF
                // helper instead.
                var handledByJsReport = await PdfExportSwitchHelper.TryRenderPdfViaJsReportAsync(
                    _connectionString,
                    orgId,
                    moduleId,
                    moc.CategoryId,
                    () =>
                    {
                        var data = new JObject
                        {
                            ["Id"] = moc.Id,
                            ["Uid"] = moc.MocUid ?? string.Empty,
                            ["OrganisationId"] = orgId,
                            ["OrganisationName"] = organisationName ?? string.Empty,
                            ["OrganisationBanner"] = orgBannerPath ?? string.Empty,
                            ["SiteId"] = moc.SiteId,
                            ["LocationName"] = moc.LocationName ?? string.Empty,
                            ["CategoryId"] = moc.CategoryId,
                            ["CategoryName"] = moc.CategoryName ?? string.Empty,
                            ["StatusName"] = moc.MocState ?? string.Empty,
                            ["CategoryOfChange"] = moc.CategoryOfChange ?? string.Empty,
                            ["MocStartDate"] = moc.MocStartDate.HasValue ? moc.MocStartDate.Value.ToString("o") : string.Empty,
                            ["MocEndDate"] = moc.MocEndDate.HasValue ? moc.MocEndDate.Value.ToString("o") : string.Empty,
                            ["CreatedOn"] = moc.CreatedOn.ToString("o"),
                            ["ModifiedOn"] = moc.ModifiedOn.ToString("o"),
                            ["InitiatedBy"] = moc.InitiatedBy,
                            ["InitiatedByName"] = moc.InitiatedByName ?? string.Empty
                        };

                        var payload = JsReportNormaliser.BuildBasePayload(
                            "Moc V2",
                            data,
                            checksToken,
                            InspectionV2JsReportPayloadBuilder.ToToken(transitionHistory),
                            null,
                            timeZone,
                            userIdNameMap,
                            moduleAssociationNameMap);
                        JsReportPdfExportHelper.ApplyAssociatedActionTracker(payload, associatedActionTrackers);
                        JsReportNormaliser.NormaliseMediaUrls(payload);
                        return Task.FromResult(payload);
                    },
                    filePath,
                    message => LogInfo(message),
                    exception => LogError(exception)).ConfigureAwait(false);

                if (!handledByJsReport)
                {
                    ExportMocV2PDFHelper.ExportMocV2PDF(moc, organisationName, orgBannerPath, filePath, moduleCustomName, transitionHistory);
                }

                // Whichever renderer wrote the file, it is uploaded to S3 under the relative path,
                // and that path is returned to the caller.
                AttachmentsHelper.UploadFileToS3(filePath, relativePath);

                response.Data = new BaseResponseData
                {
                    ExportResponse = new ExportResponse
                    {
                        FilePath = relativePath
                    }
                };
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                LogError(ex);
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }

            return response;
        }

        /// <summary>
        /// Push notification events to NSQ for async processing.
        /// </summary>
        private async Task PushMocV2NotificationToNsqAsync(List<NotificationOrchestratorRequestDto> notificationRequests)
        {
            // The topic name setting is required. A blank value throws, and the exception reaches
            // the create or update catch after the commit.
            var topicName = ConfigurationManager.AppSettings["NOTIFICATIONS_ORCHESTRATOR_TOPIC_NAME"];
            if (string.IsNullOrWhiteSpace(topicName))
            {
                throw new InvalidOperationException("Configuration key 'NOTIFICATIONS_ORCHESTRATOR_TOPIC_NAME' is missing or empty.");
            }

            // All requests are sent to the message queue in one NsqHelper call.
            NsqHelper.AddToNSQ(notificationRequests, topicName, false);
        }
    }
}

using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models.DTOs.Fir;
using IncidentReporter.DAL.Repositories;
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
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.API.Services;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Helpers;
using IncidentReporter.DAL.Models.DTOs.NotificationOrchestrator;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
using IncidentReporter.DAL.Models.DTOs.ModuleTrigger;
using MySql.Data.MySqlClient;

namespace IncidentReporter.API.BLL
{
    /// <summary>
    /// Each instance is bound to one connection string and one caller. The caller's CurentUserId is
    /// stamped on every created, modified and audit row and is used for role and visibility
    /// lookups.
    /// </summary>
    public class FirBll : BaseBLL
    {
        /// <summary>
        /// The request's user details. Only CurentUserId is read from them in this class.
        /// </summary>
        private readonly RequestParams _currentUserDetails;
        private readonly string _connectionString;
        /// <summary>
        /// This repo works from the connection string. It serves reads and the non-transactional
        /// delete, while the transactional writes in create and update use a separate FirRepo bound
        /// to their own opened connection.
        /// </summary>
        private readonly FirRepo _firRepo;
        /// <summary>
        /// This connection object is passed to several repos for lookups outside the transactions.
        /// This class never opens or closes it itself.
        /// </summary>
        private readonly MySqlConnection _conn;

        /// <summary>
        /// The constructor only stores values and builds objects. No database work happens until a
        /// method is called.
        /// </summary>
        public FirBll(string connectionString, RequestParams currentUserDetails)
        {
            _currentUserDetails = currentUserDetails;
            _connectionString = connectionString;
            _firRepo = new FirRepo(connectionString);
            _conn = new MySqlConnection(connectionString);
        }


        /// <summary>
        /// Returns the new record id in Data on success. Validation, start-trigger, workflow,
        /// insert and association failures return Fail with a message, and any exception returns
        /// Error.
        /// </summary>
        public async Task<BaseResponse> CreateFirAsync(int orgId, CreateFirRequestDto request)
        {
            // Starting as Fail lets each early return carry only a message.
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            // This is declared outside the try so the finally block can close whatever connection
            // the transactional part opened.
            MySqlConnection conn = null;
            // The referrer is read before the first await because HttpContext.Current may not be
            // available on the thread that continues after ConfigureAwait(false).
            var urlReferrer = HttpContext.Current?.Request?.UrlReferrer?.ToString();

            try
            {
                // The organisation, site, category and module id resolved here are reused below
                // for the UID, the timer event and the email footer, so they are not queried
                // again.
                var context = await GetFirValidationContextAsync(orgId, request.SiteId, request.CategoryId).ConfigureAwait(false);
                if (!context.IsSuccess)
                {
                    response.Message = context.Message;
                    return response;
                }

                OrganisationDBO organisation = context.Organisation;
                LocationDBO site = context.Site;
                CategoryConfigurationsDbo category = context.Category;
                int moduleId = context.ModuleId;

                // The workflow cannot choose an initial state without a start trigger, so the
                // request is rejected before any workflow or database work.
                if (string.IsNullOrWhiteSpace(request.StartTrigger))
                {
                    response.Message = "Start trigger for record is not found.";
                    return response;
                }

                // The workflow dimensions are derived from the category id alone, so records of
                // the same category share the same workflow choice.
                var dimensions = IncidentReporter.API.Handlers.EntityStateWorkflowHandler.GetWorkflowDimensions(request.CategoryId);
                // Role rows whose MimetoRoleId is null are dropped. The same list feeds both the
                // workflow's user context and the role recorded in the audit entry.
                var userMimetoRoles = new UsersRepo(_conn).GetUserMimetoRoleByUserIdOrgId(_currentUserDetails.CurentUserId, orgId);
                List<int> mimetoRoleIds = userMimetoRoles.Where(x => x.MimetoRoleId.HasValue).Select(x => x.MimetoRoleId.Value).ToList();

                var workflowHandler = new EntityStateWorkflowHandler();
                // The result supplies the initial state name and type id, the notifications to
                // send and the recorded action that becomes the first action-history entry.
                InitialWorkflowStateResult workflowResult = await workflowHandler.InitializeWorkflowStateAsync(orgId, moduleId, new InitializeWorkflowStateRequestDto
                {
                    Dimensions = dimensions,
                    StartTriggerName = request.StartTrigger,
                    User = new UserContextDto { UserId = _currentUserDetails.CurentUserId, Roles = mimetoRoleIds }
                }, null).ConfigureAwait(false);

                if (!workflowResult.IsSuccess)
                {
                    response.Message = workflowResult.ErrorMessage;
                    return response;
                }

                string firState = workflowResult.StateName;
                int? firStateTypeId = workflowResult.StateTypeId;
                // One timestamp is reused for the record, the checks row, the action entry and the
                // timer event so they match exactly. The audit entries take their own
                // DateTime.UtcNow readings.
                DateTime utcNow = DateTime.UtcNow;
                int currentUserId = _currentUserDetails.CurentUserId;
                // The UID is computed before the transaction from the UIDs stored at this moment.
                // Two creates running at the same time could therefore compute the same serial.
                string firUid = await GenerateFirUidAsync(orgId, organisation, site, category).ConfigureAwait(false);

                // FirTimestamp comes from the first incident date check that parses. It stays null
                // when there are no checks or no such check.
                var firDbo = new FirDbo
                {
                    OrganisationId = orgId,
                    SiteId = request.SiteId,
                    CategoryId = request.CategoryId,
                    Uid = firUid,
                    FirState = firState,
                    FirStateTypeId = firStateTypeId,
                    FirTimestamp = GetFirTimestampFromChecksInternal(request.Checks),
                    CreatedOn = utcNow,
                    ModifiedOn = utcNow,
                    CreatedBy = currentUserId,
                    ModifiedBy = currentUserId,
                    Status = RecordStatus.Active,
                };

                // A null user is tolerated: every later use goes through ?. so the display name
                // and photo are simply left null.
                var userDBO = await new UsersRepo(_connectionString).GetUserDetailsAsync(_currentUserDetails.CurentUserId, orgId);

                // This is the same list object as mimetoRoleIds, not a copy.
                List<int> roleIdsForAudit = mimetoRoleIds;

                // Only the first MIMETO role is recorded in the audit entry. A user with no roles is
                // recorded with a null role.
                int? transitionUserRoleId = roleIdsForAudit.Count > 0 ? roleIdsForAudit.First() : (int?)null;
                // The location found in the checks is stored on the transition history so the
                // audit shows where the record was created.
                JToken auditLocation = GeoHelper.ExtractLocationFromChecks(request.Checks);

                // WorkflowStateId is left null and the trigger is recorded as "Create", whatever
                // start trigger the request named.
                var auditLogTransitionJson = new AuditLogTransitionHistoryDbo
                {
                    StateName = firState,
                    WorkflowStateId = null,
                    StateTypeId = firStateTypeId,
                    Trigger = "Create",
                    UserId = _currentUserDetails.CurentUserId,
                    UserName = userDBO?.DisplayName,
                    UserMimetoRoleId = transitionUserRoleId,
                    TransitionedAt = DateTime.UtcNow,
                    CreatedByPicture = userDBO?.Photo,
                    Location = auditLocation,
                };

                // This new connection is separate from _conn. The transaction below belongs to it,
                // so every write that must roll back together has to use conn.
                conn = new MySqlConnection(_connectionString);
                await conn.OpenAsync().ConfigureAwait(false);
                // Repo calls through firRepo join the transaction, while _firRepo calls would not.
                var firRepo = new FirRepo(conn);
                // The transaction is opened on this method's own connection, and the repo inserts,
                // the audit insert and the association sync all run on it.
                using (var transaction = await conn.BeginTransactionAsync().ConfigureAwait(false))
                {

                    // The returned value is the new row id.
                    int firId = await firRepo.InsertFirAsync(firDbo).ConfigureAwait(false);
                    // A non-positive id means the insert failed, and the method stops before any
                    // checks, audit or association rows are written.
                    if (firId <= 0)
                    {
                        // The using block disposes the transaction and the finally block closes
                        // conn, so this return needs no further cleanup.
                        transaction.Rollback();
                        response.Message = "FIR creation failed";
                        return response;
                    }

                    // The id is copied back so the timer event published after commit carries it.
                    firDbo.Id = firId;

                    // Without checks, no checks row is written at create time, and no QR paths or
                    // action history are created.
                    if (request.Checks != null)
                    {
                        // The sub-domain lookup uses _conn, so it runs outside the transaction.
                        string subDomainName = await new OrganisationRepo(_conn).GetSubDomainByOrgIdAsync(orgId).ConfigureAwait(false);
                        // The QR link embeds the new record id, so this step must run after the
                        // insert returns firId.
                        new Utils().UpdateQrCodePath(request.Checks,
                            "FIR",
                            firId,
                            $"/#/fir-v2/view/{orgId}/{firId}?dlType=viewRecord&orgId={orgId}",
                            subDomainName, urlReferrer);

                        // Passing null as the existing history makes this the first entry. When
                        // the workflow recorded no action, every RecordedAction field below
                        // becomes null and only the user, state and time are filled in.
                        string actionChecksJson = ActionChecksHelper.AppendAction(null, request.Checks,
                            null,
                            new ActionCheckEntryDto
                            {
                                UserId = currentUserId,
                                UserName = userDBO?.DisplayName,
                                StateName = firState,
                                DynamicActor = workflowResult.RecordedAction?.DynamicActorKey,
                                TimestampUtc = utcNow,
                                ActionType = workflowResult.RecordedAction?.ActionType,
                                TransitionId = workflowResult.RecordedAction?.TransitionId,
                                Trigger = workflowResult.RecordedAction?.Trigger,
                                MatchedRuleId = workflowResult.RecordedAction?.MatchedRuleId,
                                StageOrder = workflowResult.RecordedAction?.StageOrder,
                                IsFinalizingAction = workflowResult.RecordedAction?.IsFinalizingAction,
                                GroupKey = workflowResult.RecordedAction?.GroupKey,
                                Comments = workflowResult.RecordedAction?.Comments,
                                ActedOn = workflowResult.RecordedAction?.ActedOn,
                            });

                        // The list-page projection is stored beside the full checks so list
                        // queries can read a smaller JSON value.
                        string listPageChecksJson = ListPageChecksHelper.BuildListPageChecksJson(request.Checks);

                        // Serialization happens after the QR step, so the stored JSON is the
                        // checks token as it stands after that call.
                        await firRepo.InsertFirChecksAsync(new FirChecksDbo
                        {
                            FirId = firId,
                            OrganisationId = orgId,
                            Checks = JsonConvert.SerializeObject(request.Checks),
                            ActionChecks = actionChecksJson,
                            ListPageChecks = listPageChecksJson,
                            CreatedOn = utcNow,
                            ModifiedOn = utcNow,
                            CreatedBy = currentUserId,
                            ModifiedBy = currentUserId,
                            Status = RecordStatus.Active,
                        }).ConfigureAwait(false);
                    }

                    // OldValue is null because a created record has no earlier state. NewValue
                    // holds only the submitted checks.
                    var auditLogDbo = new AuditLogRecordsDbo
                    {
                        ModuleId = moduleId,
                        EntityId = firId,
                        OrganisationId = orgId,
                        OldValue = null,
                        NewValue = new AuditLogFirRequestDto
                        {
                            Checks = request.Checks
                        },
                        CreatedBy = _currentUserDetails.CurentUserId,
                        CreatedByName = userDBO?.DisplayName,
                        CreatedOn = DateTime.UtcNow,
                        TransitionHistoryData = auditLogTransitionJson,
                    };
                    // The audit row is written before the association sync, on this connection, so a
                    // later rollback removes it with the record.
                    await new AuditLogHistoryRepo(conn).InsertAuditLogRecordAsync(auditLogDbo).ConfigureAwait(false);

                    // Sync association relationships for fir (create path)
                    bool assocUpdated = await ModuleAssociationHelper.SyncAssociationsAsync(
                        conn, transaction, orgId, moduleId, firId, request.CategoryId, request.Checks, currentUserId, false);
                    // A false result rolls back the record, its checks row and the audit row,
                    // because all three were written through conn.
                    if (!assocUpdated)
                    {
                        transaction.Rollback();
                        response.Message = "Failed to sync module associations.";
                        return response;
                    }

                    // Timer events and notifications are sent only after commit, so a rolled-back
                    // record never triggers them.
                    transaction.Commit();

                    // The actor context names the creator under the "requestor" key. Publishing
                    // errors are logged inside the helper and do not change the response.
                    PublishFirTimerEvent(
                        orgId,
                        moduleId,
                        firDbo,
                        request.Checks,
                        "RecordCreated",
                        utcNow,
                        currentUserId,
                        new Dictionary<string, List<int>>
                        {
                            { "requestor", new List<int> { currentUserId } },
                        },
                        site?.LocationName,
                        organisation?.TimezoneDBO?.TimezoneRegion);

                    // The status is set before the notification steps. An exception there, such as
                    // a missing FIR_BASE_URL in GenerateFirLink, reaches the catch block and
                    // changes the response to Error even though the record is already committed.
                    response.Status = ResponseStatus.Success;
                    response.Message = "FIR created successfully.";
                    response.Data = new BaseResponseData<int>(firId);

                    // Send notifications via Notification Orchestrator AFTER successful DB commit
                    string emailFooter = GetValueFromAdditionalSettings(organisation?.AdditionalSettings, "emailFooter");
                    string firDescription = GetDescriptionFromChecksInternal(request.Checks);
                    // This one dictionary instance is shared by every notification request built
                    // below.
                    var contextParams = new Dictionary<string, string>
                    {
                        { "firId", firId.ToString() },
                        { "orgId", orgId.ToString() },
                        { "viewLink", GenerateFirLink(orgId, firId) },
                        { "emailFooter", emailFooter },
                        { "description", firDescription }
                    };
                    var notificationRequests = new List<NotificationOrchestratorRequestDto>();

                    // Add standard workflow notifications evaluated by the state machine
                    if (workflowResult.Notifications != null && workflowResult.Notifications.Any())
                    {
                        // Each workflow notification becomes one orchestrator request.
                        // NotifyUserId is taken as the workflow gave it, whereas update resolves
                        // it against the creator and the action history.
                        notificationRequests.AddRange(workflowResult.Notifications.Select(n => new NotificationOrchestratorRequestDto
                        {
                            TemplateId = n.TemplateId,
                            TargetType = n.TargetType,
                            RecipientScopePolicy = n.RecipientScopePolicy,
                            NotificationContext = new NotificationContextBuilder().Build(orgId, moduleId, "fir", firId, contextParams),
                            EntityType = "fir",
                            NotifyUserId = n.NotifyUserId,
                            NotifyRoleId = n.NotifyRoleId,
                            EntityContext = new EntityContextDto
                            {
                                Parameters = contextParams
                            }
                        }));
                    }

                    // Nothing is sent when the workflow produced no notifications. The topic name
                    // comes from configuration at the time of the call.
                    if (notificationRequests.Any())
                    {
                        LogInfo("Pushing FIR create notification events to NSQ", null, "CreateFirAsync");
                        string topicName = ConfigurationManager.AppSettings["NOTIFICATIONS_ORCHESTRATOR_TOPIC_NAME"];
                        NsqHelper.AddToNSQ(notificationRequests, topicName, false);
                    }
                }
            }
            catch (Exception ex)
            {
                // The catch reports a generic message. Details go only to the log.
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(CreateFirAsync));
            }
            finally
            {
                // The connection is closed only if it is still open. Early returns before it is
                // created leave conn null.
                if (conn != null && conn.State == System.Data.ConnectionState.Open)
                {
                    await conn.CloseAsync().ConfigureAwait(false);
                }
            }

            return response;
        }

        // Method to update FIR
        public async Task<BaseResponse> UpdateFirByIdAsync(int orgId, int firId, UpdateFirRequestDto request)
        {

            // An update validates the context, loads the record, runs the workflow transition and
            // builds the audit and action entries. It then updates the record and its checks row
            // and syncs associations in a transaction. After commit it publishes a timer event and
            // a module trigger event, then builds notifications. The workflow step can end the
            // call with the response it filled in itself.
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            MySqlConnection conn = null;
            try
            {
                // 1) Validate required org/site/category context
                var context = await GetFirValidationContextAsync(orgId, request.SiteId, request.CategoryId).ConfigureAwait(false);
                if (!context.IsSuccess)
                {
                    response.Message = context.Message;
                    return response;
                }
                OrganisationDBO organisation = context.Organisation;
                int moduleId = context.ModuleId;

                // 2) Get FIR
                var fir = await _firRepo.GetFirByIdAsync(orgId, firId).ConfigureAwait(false);
                if (fir == null)
                {
                    response.Message = "FIR not found by given ID";
                    return response;
                }

                // The state is captured before the record object is changed, so the audit's old
                // value and the fallbacks below keep the stored state.
                string OldState = fir.FirState;

                // 3) Execute workflow transition
                var dimensions = EntityStateWorkflowHandler.GetWorkflowDimensions(request.CategoryId);
                // The stored checks row gives the previous checks, action history and list-page
                // projection, and all three are used as fallbacks or as the base of the new
                // values.
                var oldChecks = await _firRepo.GetFirChecksAsync(firId);

                // If the frontend didn't provide checks or provided null, keep the existing ones.
                JToken effectiveChecks = (request.Checks == null || request.Checks.Type == JTokenType.Null)
                    ? ParseStoredChecks(oldChecks?.Checks)
                    : request.Checks;

                // The actions already taken are passed to the transition so the workflow can judge
                // the next step against what has already happened on the record.
                var existingPerformedActions = ActionChecksHelper.ExtractActionsTaken(oldChecks?.ActionChecks);
                // As in create, only roles with a MimetoRoleId are kept.
                List<int> userRoleIdsForRecord = new UsersRepo(_conn).GetUserMimetoRoleByUserIdOrgId(_currentUserDetails.CurentUserId, orgId)
                    .Where(x => x.MimetoRoleId.HasValue)
                    .Select(x => x.MimetoRoleId.Value)
                    .ToList();

                var workflowHandler = new EntityStateWorkflowHandler();
                // The record's creator and the request's actor context let the workflow resolve
                // creator-based and dynamic actors for this transition.
                var transitionResult = await workflowHandler.ExecuteWorkflowTransitionAsync(
                    orgId,
                    moduleId,
                    fir.Id,
                    fir.FirState,
                    _currentUserDetails.CurentUserId,
                    userRoleIdsForRecord,
                    fir.CreatedBy,
                    request.Trigger,
                    request.Comments,
                    response,
                    existingPerformedActions,
                    dimensions,
                    request.ActorContext
                ).ConfigureAwait(false);

                // The transition handler writes its own failure details into response, so the
                // response is returned without setting a message here.
                if (!transitionResult.IsSuccess)
                {
                    return response;
                }

                bool isEntityStateChanged = transitionResult.IsEntityStateChanged;
                string newEntityState = transitionResult.NewState;
                int? newStateTypeId = transitionResult.NewStateTypeId;
                string nextUiScreen = transitionResult.NextUiScreen;
                DateTime utcNow = DateTime.UtcNow;
                int currentUserId = _currentUserDetails.CurentUserId;
                // The state type id is taken before any state change so the module trigger event
                // can report both the previous and the new type id.
                int? previousStateTypeId = fir.FirStateTypeId;

                // Site, category and timestamp are always overwritten from the request, even when
                // the transition leaves the state unchanged.
                fir.SiteId = request.SiteId;
                fir.CategoryId = request.CategoryId;
                fir.FirTimestamp = GetFirTimestampFromChecksInternal(effectiveChecks);
                fir.ModifiedOn = utcNow;
                fir.ModifiedBy = currentUserId;

                var notifications = transitionResult.Notifications;

                // Only update the entity state when a transition actually succeeded.
                if (isEntityStateChanged)
                {
                    fir.FirState = newEntityState;
                    fir.FirStateTypeId = newStateTypeId;
                }

                // This starts as an empty array, so the audit shows no files when no comment
                // section exists.
                JArray attachedFiles = new JArray();

                if (effectiveChecks?["Sections"] is JArray sectionsCheck)
                {
                    // Each element is cast to JObject, so a non-object entry in Sections throws
                    // and the update ends as Error.
                    foreach (JObject section in sectionsCheck)
                    {
                        if (string.Equals(section["SectionType"]?.ToString(), "comment", StringComparison.OrdinalIgnoreCase))
                        {
                            // If several "comment" sections exist, the last one wins. A section
                            // with no file array sets attachedFiles to null.
                            attachedFiles = section["SectionFiles"] as JArray;
                        }
                    }
                }

                var transitionUserAuditLog = await new UsersRepo(_connectionString).GetUserDetailsAsync(_currentUserDetails.CurentUserId, orgId);

                // Role is single even if user has multiple arm roles, we just store one.
                List<int> roleIds = new UsersRepo(_connectionString)
                    .GetUserMimetoRoleByUserIdOrgId(_currentUserDetails.CurentUserId, orgId)
                    .Where(r => r.MimetoRoleId.HasValue)
                    .Select(r => r.MimetoRoleId.Value)
                    .ToList();

                // Only the first role id is kept. A user with no roles is recorded with a null
                // role.
                int? transitionUserRoleId = roleIds.Count > 0 ? roleIds.First() : (int?)null;
                JToken location = GeoHelper.ExtractLocationFromChecks(effectiveChecks);
                // Unlike the audit NewValue below, StateName takes newEntityState as it is, with
                // no fallback to OldState.
                var auditLogTransitionJson = new AuditLogTransitionHistoryDbo
                {
                    StateName = newEntityState,
                    WorkflowStateId = null,
                    StateTypeId = newStateTypeId,
                    Trigger = request.Trigger,
                    UserId = _currentUserDetails.CurentUserId,
                    UserName = transitionUserAuditLog?.DisplayName,
                    UserMimetoRoleId = transitionUserRoleId,
                    TransitionedAt = DateTime.UtcNow,
                    CreatedByPicture = transitionUserAuditLog?.Photo,
                    SectionFiles = attachedFiles,
                    Location = location,
                };

                // Date checks have their time removed on both sides so the old and new values in
                // the audit compare like with like.
                var oldChecksToken = oldChecks?.Checks != null ? DateConversionHelper.StripTimeFromDateChecks(JsonConvert.DeserializeObject<JToken>(oldChecks.Checks)) : null;
                var newChecksToken = effectiveChecks != null ? DateConversionHelper.StripTimeFromDateChecks(effectiveChecks) : null;

                // The old value pairs the stored state with the stored checks that have had their
                // time removed.
                var oldValue = new AuditLogInspectionV2Dbo
                {
                    State = OldState,
                    Checks = oldChecksToken,
                };

                // NewValue.State falls back to OldState when the transition returned no state
                // name.
                var auditLog = new AuditLogRecordsDbo
                {
                    ModuleId = moduleId,
                    EntityId = firId,
                    OrganisationId = orgId,
                    OldValue = oldValue,
                    NewValue = new AuditLogInspectionV2Dbo
                    {
                        State = string.IsNullOrEmpty(newEntityState) ? OldState : newEntityState,
                        Checks = newChecksToken,
                    },
                    CreatedBy = _currentUserDetails.CurentUserId,
                    CreatedByName = transitionUserAuditLog?.DisplayName,
                    CreatedOn = DateTime.UtcNow,
                    TransitionHistoryData = auditLogTransitionJson,
                };
                // The audit row is inserted before the transaction starts, so it remains even if
                // the record update later fails or is rolled back.
                await new AuditLogHistoryRepo(_conn).InsertAuditLogRecordAsync(auditLog);

                // This fallback uses IsNullOrWhiteSpace, while the audit NewValue uses
                // IsNullOrEmpty, so a state name of spaces falls back here but not there.
                string stateNameForAction = string.IsNullOrWhiteSpace(newEntityState) ? OldState : newEntityState;
                // The new entry is appended to the stored history, and the request's actor context
                // is passed along with it.
                string actionChecksJson = ActionChecksHelper.AppendAction(
                    oldChecks?.ActionChecks,
                    effectiveChecks,
                    request.ActorContext,
                    new ActionCheckEntryDto
                    {
                        UserId = currentUserId,
                        UserName = transitionUserAuditLog?.DisplayName,
                        StateName = stateNameForAction,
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
                        ActedOn = transitionResult.RecordedAction?.ActedOn,
                    });

                // When there are no effective checks, the stored list-page projection is kept, so
                // list pages still show the previous values.
                string listPageChecksJson = effectiveChecks != null
                    ? ListPageChecksHelper.BuildListPageChecksJson(effectiveChecks)
                    : oldChecks?.ListPageChecks;

                // As in create, this dedicated connection owns the transaction. The audit row
                // written earlier through _conn is not part of it.
                conn = new MySqlConnection(_connectionString);
                await conn.OpenAsync().ConfigureAwait(false);
                var firRepo = new FirRepo(conn);
                using (var transaction = await conn.BeginTransactionAsync().ConfigureAwait(false))
                {
                    // A result of zero affected rows rolls back before any checks are touched.
                    int affectedRows = await firRepo.UpdateFirAsync(fir).ConfigureAwait(false);
                    if (affectedRows <= 0)
                    {
                        transaction.Rollback();
                        response.Message = "FIR update failed";
                        return response;
                    }

                    // When there are no effective checks, the stored JSON string is written back
                    // unchanged instead of a re-serialized copy.
                    string serializedChecks = effectiveChecks != null
                        ? JsonConvert.SerializeObject(effectiveChecks)
                        : oldChecks?.Checks;

                    // The returned count decides below whether a checks row already existed.
                    int checksAffectedRows = await firRepo.UpdateFirChecksByFirIdAsync(
                        orgId,
                        fir.Id,
                        serializedChecks,
                        actionChecksJson,
                        listPageChecksJson,
                        currentUserId,
                        utcNow).ConfigureAwait(false);

                    // If no checks row exists yet, for example a record created without checks,
                    // one is inserted. When neither new nor stored checks exist, no row is
                    // created.
                    if (checksAffectedRows <= 0 && serializedChecks != null)
                    {
                        await firRepo.InsertFirChecksAsync(new FirChecksDbo
                        {
                            FirId = fir.Id,
                            OrganisationId = orgId,
                            Checks = serializedChecks,
                            ActionChecks = actionChecksJson,
                            ListPageChecks = listPageChecksJson,
                            CreatedOn = utcNow,
                            ModifiedOn = utcNow,
                            CreatedBy = currentUserId,
                            ModifiedBy = currentUserId,
                            Status = RecordStatus.Active,
                        }).ConfigureAwait(false);
                    }

                    // Sync association relationships for fir (bidirectional)
                    bool assocUpdated = await ModuleAssociationHelper.SyncAssociationsAsync(
                        conn, transaction, orgId, moduleId, firId, request.CategoryId, effectiveChecks, currentUserId, true);
                    // A failed sync rolls back both the record update and the checks write. The
                    // audit row and nothing sent so far remain.
                    if (!assocUpdated)
                    {
                        transaction.Rollback();
                        response.Message = "Failed to sync module associations.";
                        return response;
                    }

                    // The timer and trigger events follow the commit, so they only describe saved
                    // data.
                    transaction.Commit();

                    // The trigger event is the new state name when the state changed, and
                    // "record_updated" otherwise. The site name and time zone come from the
                    // validation context.
                    PublishFirTimerEvent(
                        orgId,
                        moduleId,
                        fir,
                        effectiveChecks,
                        isEntityStateChanged ? newEntityState : "record_updated",
                        utcNow,
                        currentUserId,
                        request.ActorContext,
                        context.Site?.LocationName,
                        context.Organisation?.TimezoneDBO?.TimezoneRegion);

                    response.Status = ResponseStatus.Success;
                    response.Message = "FIR updated successfully.";
                    response.Data = new BaseResponseData<int>(firId);
                    // The workflow's next screen is passed to the caller along with the success
                    // status.
                    response.NextUiScreen = nextUiScreen;

                    // Errors while publishing the module trigger are only logged, because the
                    // update has already been committed and still reports success.
                    try
                    {
                        // The trigger event is published only when an active "record_updated"
                        // configuration exists for this module and category.
                        bool hasTriggerConfig = await new ModuleTriggerConfigsRepo(_connectionString).HasActiveTriggerConfigAsync(
                            orgId, moduleId, "record_updated", fir.CategoryId).ConfigureAwait(false);
                        if (hasTriggerConfig)
                        {
                            // The event carries the serialized checks and the record's database
                            // columns, so listeners get the record as it was committed.
                            ModuleTriggerHelper.PublishTriggerEvent(new ModuleTriggerEventDto
                            {
                                OrgId = orgId,
                                SourceModuleId = moduleId,
                                SourceRecordId = firId,
                                TriggerEvent = "record_updated",
                                CurrentUserId = currentUserId,
                                PreviousStateTypeId = previousStateTypeId,
                                NewStateTypeId = newStateTypeId,
                                SourceModuleTypeId = fir.CategoryId,
                                SourceChecksJson = serializedChecks,
                                SourceDbColumns = ModuleTriggerHelper.ExtractDbColumns(fir)
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        LogError(ex, null, nameof(UpdateFirByIdAsync));
                    }
                }

                // Send notifications via Notification Orchestrator AFTER successful DB commit
                string emailFooter = GetValueFromAdditionalSettings(organisation?.AdditionalSettings, "emailFooter");
                // The description is read from the checks that were just saved, or from the stored
                // ones when the request sent none.
                string firDescription = GetDescriptionFromChecksInternal(effectiveChecks);
                // This falls back to the stored description when the checks no longer contain a
                // description field.
                if (string.IsNullOrEmpty(firDescription) && !string.IsNullOrEmpty(fir.Description))
                {
                    firDescription = fir.Description;
                }

                // The parameters have the same keys as in create, so templates can be shared
                // between create and update notifications.
                var contextParams = new Dictionary<string, string>
                {
                    { "firId", firId.ToString() },
                    { "orgId", orgId.ToString() },
                    { "viewLink", GenerateFirLink(orgId, firId) },
                    { "emailFooter", emailFooter },
                    { "description", firDescription }
                };
                var notificationRequests = new List<NotificationOrchestratorRequestDto>();

                // 1. Add standard workflow notifications evaluated by the state machine
                if (isEntityStateChanged && notifications != null && notifications.Any())
                {
                    // Workflow notifications are sent only when the state really changed.
                    // NotifyUserId is resolved against the creator and the history as it stood
                    // before this update.
                    notificationRequests.AddRange(notifications.Select(n => new NotificationOrchestratorRequestDto
                    {
                        TemplateId = n.TemplateId,
                        TargetType = n.TargetType,
                        RecipientScopePolicy = n.RecipientScopePolicy,
                        NotificationContext = new NotificationContextBuilder().Build(orgId, moduleId, "fir", firId, contextParams),
                        EntityType = "fir",
                        NotifyUserId = EntityStateWorkflowHandler.ResolveNotifyUserId(n, fir.CreatedBy, oldChecks?.ActionChecks),
                        NotifyRoleId = n.NotifyRoleId,
                        EntityContext = new EntityContextDto
                        {
                            Parameters = contextParams
                        }
                    }));
                }

                // 2. Add investigator notifications for the users in the actor context
                if (!notificationRequests.Any() && request.ActorContext != null && request.ActorContext.Any())
                {
                    // The investigator path runs only when the workflow added no notifications and
                    // the request named at least one actor.
                    var orgRepo = new OrganisationRepo(_connectionString);
                    var prefs = await orgRepo.GetOrganisationPreferences(orgId);
                    // Either template id may be set without the other, and only the channels that
                    // are set get requests.
                    int? emailTemplateId = Utils.GetValueFromPageFlags<int?>(prefs, "FirInvestigatorsEmailTemplateId");
                    int? whatsappTemplateId = Utils.GetValueFromPageFlags<int?>(prefs, "FirInvestigatorsWhatsappTemplateId");

                    if (emailTemplateId.HasValue || whatsappTemplateId.HasValue)
                    {
                        // A HashSet removes duplicate ids, so a user listed under several actor
                        // keys gets one message per channel.
                        var investigatorUserIds = new HashSet<int>();
                        // Actor keys whose user list is null are skipped.
                        foreach (var kvp in request.ActorContext)
                        {
                            if (kvp.Value != null)
                            {
                                foreach (var id in kvp.Value)
                                    investigatorUserIds.Add(id);
                            }
                        }

                        // For example, actors {"a":[5,7],"b":[7]} give users 5 and 7. With both
                        // templates configured that makes four requests, one email and one
                        // WhatsApp message for each user.
                        foreach (var investigatorUserId in investigatorUserIds)
                        {
                            if (emailTemplateId.HasValue)
                            {
                                notificationRequests.Add(new NotificationOrchestratorRequestDto
                                {
                                    TemplateId = emailTemplateId,
                                    EntityType = "fir",
                                    NotifyUserId = investigatorUserId,
                                    NotifyRoleId = null,
                                    NotifyDynamicActor = null,
                                    EntityContext = new EntityContextDto { Parameters = contextParams },
                                    ActorContext = request.ActorContext
                                });
                            }

                            if (whatsappTemplateId.HasValue)
                            {
                                notificationRequests.Add(new NotificationOrchestratorRequestDto
                                {
                                    TemplateId = whatsappTemplateId,
                                    EntityType = "fir",
                                    NotifyUserId = investigatorUserId,
                                    NotifyRoleId = null,
                                    NotifyDynamicActor = null,
                                    EntityContext = new EntityContextDto { Parameters = contextParams },
                                    ActorContext = request.ActorContext
                                });
                            }
                        }
                    }
                }
                // The same topic setting as in create is used for update notifications.
                if (notificationRequests.Any())
                {
                    LogInfo("Pushing FIR update notification events to NSQ", null, "UpdateFirByIdAsync");
                    string topicName = ConfigurationManager.AppSettings["NOTIFICATIONS_ORCHESTRATOR_TOPIC_NAME"];
                    NsqHelper.AddToNSQ(notificationRequests, topicName, false);
                }
            }
            catch (Exception ex)
            {
                // An exception raised after the commit also ends here, so a saved update can still
                // be reported as Error.
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(UpdateFirByIdAsync));
            }
            finally
            {
                // The connection is closed only if this method opened it and it is still open.
                if (conn != null && conn.State == System.Data.ConnectionState.Open)
                {
                    await conn.CloseAsync().ConfigureAwait(false);
                }
            }

            return response;
        }

        // Method to get FIR by Id
        public async Task<BaseResponse> GetFirByIdAsync(int orgId, int firId)
        {

            // The record's details are read through the FIR module id, and the stored JSON strings
            // are turned into tokens before the record is returned as Data.
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {

                var org = await new OrganisationRepo(_connectionString).GetOrgById(orgId).ConfigureAwait(false);
                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                // The module id is looked up by the name "FIR" on every call.
                int moduleId = new TaltetorRepo(_connectionString).GetMimetoModuleIdByModuleName("FIR");
                var fir = await _firRepo.GetFirDetailsByIdAsync(orgId, moduleId, firId).ConfigureAwait(false);
                if (fir == null)
                {
                    response.Message = "FIR not found by given ID";
                    return response;
                }

                // Unparsable checks are only logged, so the record is still returned, with Checks
                // left unset.
                ParseChecksJson(fir);

                response.Status = ResponseStatus.Success;
                response.Message = "FIR fetched successfully.";
                response.Data = new BaseResponseData<FirResponseDto>(fir);
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(GetFirByIdAsync));
            }

            return response;
        }

        /// <summary>
        /// A soft delete: the checks are removed first, then the record is marked deleted for the
        /// current user at the current UTC time. No transaction or workflow is involved.
        /// </summary>
        public async Task<BaseResponse> DeleteFirByIdAsync(int orgId, int firId)
        {

            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {

                var org = await new OrganisationRepo(_connectionString).GetOrgById(orgId).ConfigureAwait(false);
                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                var fir = await _firRepo.GetFirByIdAsync(orgId, firId).ConfigureAwait(false);
                if (fir == null)
                {
                    response.Message = "FIR not found by given ID";
                    return response;
                }

                DateTime utcNow = DateTime.UtcNow;
                int currentUserId = _currentUserDetails.CurentUserId;

                // The checks are removed before the record is soft-deleted, and not inside a
                // transaction, so a failed soft delete can leave the record with its checks
                // already gone.
                await _firRepo.DeleteFirChecksByFirIdAsync(orgId, firId, currentUserId).ConfigureAwait(false);
                // A result of zero affected rows, for example a record already deleted by another
                // request, returns Fail.
                int affectedRows = await _firRepo.SoftDeleteFirByIdAsync(orgId, firId, currentUserId, utcNow).ConfigureAwait(false);
                if (affectedRows <= 0)
                {
                    response.Message = "FIR delete failed";
                    return response;
                }

                response.Status = ResponseStatus.Success;
                response.Message = "FIR deleted successfully.";
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(DeleteFirByIdAsync));
            }

            return response;
        }

        /// <summary>
        /// The caller's filter is overwritten with the organisation, the user, the accessible
        /// categories and sites, a paging offset and a UTC date range. The repo's page is then
        /// enriched with associations, descriptions from checks and pending-with names before it is
        /// returned with an optional total count.
        /// </summary>
        public async Task<BaseResponse> GetFirsAsync(int orgId, FirListFilter filter)
        {
            // Unlike the other methods, this one starts as Success, so any path that does not
            // throw reports success.
            BaseResponse response = new BaseResponse(ResponseStatus.Success);
            try
            {
                // A missing MAX_PAGE_LIMIT gives 0 through Convert.ToInt32, and the clamp below
                // then lowers any positive page limit to 0.
                int pageLimitMaximum = Convert.ToInt32(ConfigurationManager.AppSettings["MAX_PAGE_LIMIT"]);
                int moduleId = new TaltetorRepo(_connectionString).GetMimetoModuleIdByModuleName("FIR");

                if (filter == null)
                {
                    filter = new FirListFilter();
                }

                // The org and user set here replace any values sent by the client, so the filter
                // cannot target another organisation.
                filter.OrgId = orgId;
                filter.CurrentUserId = _currentUserDetails.CurentUserId;
                // The requested categories are passed through the access resolver, which decides
                // which category ids the user may see.
                filter.CategoryId = ResolveAccessibleModuleTypeIds(_connectionString, _currentUserDetails.CurentUserId, orgId, moduleId, filter.CategoryId, isV2Module: true);

                // If no site filter was explicitly provided (null or empty), apply all user-accessible sites
                if (filter.SiteId == null || !filter.SiteId.Any())
                {
                    filter.SiteId = new IncidentsRepo(_conn).GetUserAccessibleSites(orgId, _currentUserDetails.CurentUserId);
                }

                // The limit is clamped to MAX_PAGE_LIMIT. A limit of 0 or less means no paging,
                // and PageNumber is left unchanged.
                filter.PageLimit = filter.PageLimit > pageLimitMaximum ? pageLimitMaximum : filter.PageLimit;
                if (filter.PageLimit > 0)
                {
                    int curPageNumber = filter.PageNumber > 0 ? filter.PageNumber : 1;
                    // From here on, PageNumber holds a row offset rather than a page number. For
                    // example, page 3 with a limit of 20 becomes offset 40. A page number of 0 or
                    // less is treated as page 1.
                    filter.PageNumber = (curPageNumber - 1) * filter.PageLimit;
                }

                var orgRepo = new OrganisationRepo(_conn);
                string timeZoneId = orgRepo.GetTimeZoneByOrgId(orgId);
                // FindSystemTimeZoneById throws for an id the server does not know, and the call
                // then returns Error.
                var orgTimeZone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
                NormalizeDateFilterToUtc(filter, orgTimeZone);

                // Pending-with-me filter
                if (filter.ShowPendingWithMe)
                {
                    int meUserId = _currentUserDetails.CurentUserId;
                    // The ids are for records where the current user is a pending actor in this
                    // module.
                    var pendingIds = _firRepo.GetPendingWithMeFirIds(orgId, moduleId, meUserId);
                    // The value -1 is not a valid id and is used when nothing is pending. It keeps
                    // the id filter from being empty, so the query returns no rows instead of
                    // ignoring the filter.
                    filter.PendingWithMeIds = pendingIds.Any() ? pendingIds : new System.Collections.Generic.List<int> { -1 };
                }

                // Axis 1 — Record:My: show only FIRs created by the current user.
                {
                    int meUserId = _currentUserDetails.CurentUserId;
                    // The visibility helper decides from the user's settings whether the list is
                    // limited to records they created.
                    if (VisibilityQueryHelper.ShouldApplyShowOwnFilter(_conn, orgId, meUserId, moduleId))
                        filter.ShowOwnUserId = meUserId;
                }

                var firResult = await _firRepo.GetAllFirsAsync(filter).ConfigureAwait(false);
                // firResult is null-checked here but not in the blocks below, so a null result
                // reaches the catch block there.
                ActionChecksHelper.NormalizeActionChecksOnList(firResult?.Firs, x => x.ActionChecks, (x, v) => x.ActionChecks = v);
                // The raw list-page JSON string of each row is parsed onto its ListPageChecks
                // property.
                ListPageChecksHelper.ParseListPageChecksStringOnList(firResult?.Firs,
                    x => x.ListPageChecksString,
                    (x, v) => x.ListPageChecks = v);

                // Populate associated records for each FIR (single DB round-trip)
                if (firResult.Firs != null && firResult.Firs.Count > 0)
                {
                    var firIds = new System.Collections.Generic.List<int>();
                    foreach (var f in firResult.Firs)
                        firIds.Add(f.Id);
                    // One call returns the associations for the whole page, keyed by record id.
                    var associatedRecordsMap = await ModuleAssociationHelper.GetAssociatedRecordsForListAsync(
                        _connectionString,
                        orgId,
                        moduleId,
                        firIds,
                        primaryOnly: true // FIR is primary side
                    );
                    foreach (var f in firResult.Firs)
                    {
                        // Records with no entry in the map keep whatever AssociatedModules the
                        // repo returned.
                        if (associatedRecordsMap.TryGetValue(f.Id, out var assocList))
                            f.AssociatedModules = assocList;
                    }
                }

                if (firResult.Firs != null && firResult.Firs.Count > 0)
                {
                    // Descriptions are taken from each record's stored checks and replace the repo
                    // values.
                    PopulateDescriptionsFromChecks(orgId, firResult.Firs);
                }

                // Populate "Pending With" display names for every FIR in the page.
                if (firResult.Firs != null && firResult.Firs.Count > 0)
                {
                    var pageFirIds = firResult.Firs
                        .Select(f => f.Id)
                        .ToList();
                    // Names are fetched for the page's ids in one call. A record with no pending
                    // entry gets null.
                    var pendingNames = _firRepo.GetPendingWithNames(orgId, moduleId, pageFirIds);
                    foreach (var f in firResult.Firs)
                    {
                        f.PendingWith = pendingNames.TryGetValue(f.Id, out var n) ? n : null;
                    }
                }

                // The total count is returned only when paging is in use. For example, page 1 with
                // a limit of 20 has offset 0, but the limit is positive, so the count is returned.
                // With no limit and offset 0, the count is null.
                response.Data = new BaseResponseData<System.Collections.Generic.List<FirDbo>, int?>(firResult.Firs,
                    (filter.PageNumber > 0 || filter.PageLimit > 0) ? (int?)firResult.RecordCount : null);
            }
            catch (Exception ex)
            {
                // Because the response started as Success, only this catch can report a failure
                // from this method.
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(GetFirsAsync));
            }

            return response;
        }

        /// <summary>
        /// The spreadsheet export uses the same filter preparation as the list but removes paging.
        /// It writes one sheet to the exports folder under the web root, uploads it to S3 and
        /// returns the relative path. An empty result returns Fail with no file written.
        /// </summary>
        public async Task<BaseResponse> ExportFirsAsync(int orgId, FirListFilter filter)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                if (filter == null)
                {
                    filter = new FirListFilter();
                }

                filter.OrgId = orgId;
                // Setting both the offset and the limit to zero turns paging off, so the export
                // includes every matching record.
                filter.PageNumber = 0;
                filter.PageLimit = 0;

                filter.CurrentUserId = _currentUserDetails.CurentUserId;

                int moduleId = new TaltetorRepo(_connectionString).GetMimetoModuleIdByModuleName("FIR");

                // The category and site restrictions match the list, so the export cannot include
                // records the user could not list.
                filter.CategoryId = ResolveAccessibleModuleTypeIds(_connectionString, _currentUserDetails.CurentUserId, orgId, moduleId, filter.CategoryId, isV2Module: true);

                // If no site filter was explicitly provided (null or empty), apply all user-accessible sites
                if (filter.SiteId == null || filter.SiteId.Count == 0)
                {
                    filter.SiteId = new IncidentsRepo(_conn).GetUserAccessibleSites(orgId, _currentUserDetails.CurentUserId);
                }

                var orgRepo = new OrganisationRepo(_conn);
                string timeZoneId = orgRepo.GetTimeZoneByOrgId(orgId);
                var orgTimeZone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
                NormalizeDateFilterToUtc(filter, orgTimeZone);

                // Fetch all FIRs matching the filter (no pagination)
                var firResult = await _firRepo.GetAllFirsAsync(filter).ConfigureAwait(false);
                // firs and firResult.Firs refer to the same list, so the enrichment below through
                // either name changes the rows that are exported.
                var firs = firResult.Firs;

                // Populate associated records for export (single DB round-trip)
                if (firResult.Firs != null && firResult.Firs.Count > 0)
                {
                    var firIds = new System.Collections.Generic.List<int>();
                    foreach (var f in firResult.Firs)
                        firIds.Add(f.Id);
                    // primaryOnly is true here, as in the list, so the export shows the same
                    // associations as the list page.
                    var associatedRecordsMap = await ModuleAssociationHelper.GetAssociatedRecordsForListAsync(
                        _connectionString,
                        orgId,
                        moduleId,
                        firIds,
                        primaryOnly: true
                    );
                    foreach (var f in firResult.Firs)
                    {
                        if (associatedRecordsMap.TryGetValue(f.Id, out var assocList))
                            f.AssociatedModules = assocList;
                    }
                }

                if (firs != null && firs.Count > 0)
                {
                    PopulateDescriptionsFromChecks(orgId, firs);
                }

                // This check runs after descriptions are filled in. An empty result returns Fail
                // with a message and no file is written.
                if (firs == null || firs.Count == 0)
                {
                    response.Message = "No records found.";
                    return response;
                }

                // Map to export row shape so the Excel column headers remain stable
                var exportRows = firs
                    .Select(fir => new FirExportRow
                    {
                        Uid = fir.Uid,
                        LocationName = fir.LocationName,
                        FirState = fir.FirState,
                        FirTimestamp = fir.FirTimestamp.HasValue
                            ? TimeConverter.LocalTime(fir.FirTimestamp.Value, timeZoneId)
                            : (DateTime?)null,
                        CategoryName = fir.CategoryName,
                        ReportedByName = fir.ReportedByName,
                        Description = fir.Description,
                        CreatedOn = TimeConverter.LocalTime(fir.CreatedOn, timeZoneId),
                        Departments = string.Join(", ", fir.AssociatedModules?
                            .Where(am => am.ModuleName == "Departments" || am.ModuleName == "Department")
                            .Select(am => am.RecordName)
                            .Distinct() ?? Enumerable.Empty<string>()),
                        AssociatedInvestigations = string.Join(", ", fir.AssociatedModules?
                            .Where(am => am.ModuleName == "Investigations" || am.ModuleName == "Investigation")
                            .Select(am => am.RecordName)
                            .Distinct() ?? Enumerable.Empty<string>())
                    })
                    .ToList();

                // The export rows built above already hold local times. Departments and
                // AssociatedInvestigations are distinct, comma-joined record names: two
                // "Department" links to the same record name give that name once, and no links
                // give an empty string.
                DataTable dtFirs = ConvertFirsToDataTable(exportRows);

                // The file timestamp uses the organisation's local time, matching the time zone of
                // the times in the rows.
                DateTime currentDateTime = TimeConverter.LocalTime(DateTime.UtcNow, timeZoneId);
                string dateTimeFormat = ConfigurationManager.AppSettings["EXPORTED_FILE_DATE_FORMAT"];
                string exportsFolder = ConfigurationManager.AppSettings["FIRS_EXPORTS_FOLDER"];
                if (string.IsNullOrWhiteSpace(exportsFolder))
                {
                    response.Message = "FIR exports folder configuration is missing.";
                    return response;
                }
                // The file is named ".csv" but is passed to the Excel writer. The timestamp in the
                // name uses the organisation's local time and the EXPORTED_FILE_DATE_FORMAT
                // setting.
                string sheetName = $"{"TELMEVO_FIR_"}{currentDateTime.ToString(dateTimeFormat)}";
                string fileName = $"{sheetName}{".csv"}";

                // This relative path is used three times: mapped under the web root for writing,
                // as the S3 key and as the path returned to the caller.
                string relativeDirectoryPath = Path.Combine(exportsFolder, fileName);
                string serverPath = System.Web.Hosting.HostingEnvironment.MapPath(Path.Combine("~", relativeDirectoryPath));
                // A path that maps to no directory returns Fail before anything is written.
                string directoryPath = Path.GetDirectoryName(serverPath);
                if (string.IsNullOrWhiteSpace(directoryPath))
                {
                    response.Message = "Unable to create FIR export directory.";
                    return response;
                }

                // CreateDirectory does nothing when the folder already exists.
                Directory.CreateDirectory(directoryPath);
                // Only the one sheet is written. The empty dictionary adds no further sheets.
                ExcelHelper.WriteMultipleSheetsDataToExcel(new KeyValuePair<string, DataTable>(sheetName, dtFirs), new Dictionary<string, DataTable>(), serverPath);

                // The same relative path is used as the S3 key, and the response returns that
                // path.
                AttachmentsHelper.UploadFileToS3(serverPath, relativeDirectoryPath);

                // The response carries the relative path, not the server path, so callers do not
                // see the server's file layout.
                response.Status = ResponseStatus.Success;
                response.Data = new BaseResponseData
                {
                    ExportResponse = new ExportResponse
                    {
                        FilePath = relativeDirectoryPath
                    }
                };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(ExportFirsAsync));
            }

            return response;
        }

        /// <summary>
        /// Checks that the organisation exists, then the site, then the category. It returns at the
        /// first one missing, with a message for that step, and resolves the module id of "FIR".
        /// </summary>
        private async Task<FirValidationContext> GetFirValidationContextAsync(int orgId, int siteId, int categoryId)
        {
            // The result starts as unsuccessful, and its data fields are set only once all three
            // checks pass, so a failed result carries only a message.
            var result = new FirValidationContext
            {
                IsSuccess = false
            };

            OrganisationDBO organisation = await new OrganisationRepo(_connectionString).GetOrgById(orgId).ConfigureAwait(false);
            if (organisation == null)
            {
                result.Message = "No Organisation found for given orgId";
                return result;
            }

            // The site is looked up within the organisation, so a site id from another
            // organisation fails here.
            LocationDBO site = new IncidentsRepo(_connectionString).GetLocationByOrgIdAndId(orgId, siteId);


            if (site == null)
            {
                result.Message = "Site not found or inactive for given site Id";
                return result;
            }

            // The category must belong both to this organisation and to the FIR module.
            int moduleId = new TaltetorRepo(_connectionString).GetMimetoModuleIdByModuleName("FIR");
            var category = await new CategoryConfigurationsRepo(_connectionString)
                .GetCategoryConfigurationByIdAsync(orgId, moduleId, categoryId)
                .ConfigureAwait(false);
            if (category == null)
            {
                result.Message = "FIR category not found by ID";
                return result;
            }

            result.IsSuccess = true;
            result.Organisation = organisation;
            result.Site = site;
            result.Category = category;
            result.ModuleId = moduleId;

            return result;
        }

        /// <summary>
        /// Converts the filter's start and end dates from the organisation's local calendar days to
        /// a UTC range. The filter is changed in place.
        /// </summary>
        private void NormalizeDateFilterToUtc(FirListFilter filter, TimeZoneInfo orgTimeZone)
        {
            // Either bound may be missing, and a missing bound is left null.
            if (filter.StartDate.HasValue)
            {
                // Only the calendar date is used, so any time part sent by the client is dropped
                // and the day starts at local midnight in the organisation's time zone.
                var localStart = filter.StartDate.Value.Date;
                // In a UTC+05:30 zone a start day begins at 18:30 UTC on the previous day.
                // ConvertTimeToUtc throws when the value's Kind is Utc or Local and does not match
                // the zone, and the caller then returns Error.
                filter.StartDate = TimeZoneInfo.ConvertTimeToUtc(localStart, orgTimeZone);
            }

            if (filter.EndDate.HasValue)
            {
                var localEnd = filter.EndDate.Value.Date;
                // The end date is widened to the last tick of that local day, so a filter ending
                // on 5 March includes everything up to 23:59:59.9999999 local time on that date
                // before it is converted to UTC.
                var localEndExclusive = localEnd.AddDays(1).AddTicks(-1);
                // In a UTC+05:30 zone the end of a day becomes 18:29:59.9999999 UTC on that same
                // day.
                filter.EndDate = TimeZoneInfo.ConvertTimeToUtc(localEndExclusive, orgTimeZone);
            }
        }

        /// <summary>
        /// Every column is untyped, so each cell holds preformatted text and the writer receives no
        /// dates or numbers.
        /// </summary>
        private DataTable ConvertFirsToDataTable(List<FirExportRow> data)
        {
            var dataTable = new DataTable();
            // Column order and header text set the exported sheet layout. They are kept in step
            // with the row assignments below by using the names as keys.
            dataTable.Columns.Add("UID");
            dataTable.Columns.Add("Site");
            dataTable.Columns.Add("Department");
            dataTable.Columns.Add("Incident Type");
            dataTable.Columns.Add("Incident Time and Date");
            dataTable.Columns.Add("Associated investigation");
            dataTable.Columns.Add("Reported By");
            dataTable.Columns.Add("Description");
            dataTable.Columns.Add("Created On");
            dataTable.Columns.Add("Fir Status");

            foreach (var record in data)
            {
                var row = dataTable.NewRow();
                // Null text values become empty cells so the sheet has no null cells.
                row["UID"] = record.Uid ?? string.Empty;
                row["Site"] = record.LocationName ?? string.Empty;
                row["Department"] = record.Departments ?? string.Empty;
                row["Incident Type"] = record.CategoryName ?? string.Empty;
                // DateTime.MinValue is treated as unset, the same as null, and is written as an
                // empty cell.
                row["Incident Time and Date"] = record.FirTimestamp.HasValue && record.FirTimestamp.Value != DateTime.MinValue
                    ? record.FirTimestamp.Value.ToString("dd-MMM-yyyy hh:mm tt")
                    : string.Empty;
                row["Associated investigation"] = record.AssociatedInvestigations ?? string.Empty;
                row["Reported By"] = record.ReportedByName ?? string.Empty;
                row["Description"] = record.Description ?? string.Empty;
                // CreatedOn cannot be null, so only DateTime.MinValue is treated as unset. Under
                // an English culture a time of 14:05 is written as "02:05 PM" after the date.
                row["Created On"] = record.CreatedOn == DateTime.MinValue
                    ? string.Empty
                    : record.CreatedOn.ToString("dd-MMM-yyyy hh:mm tt");
                row["Fir Status"] = record.FirState ?? string.Empty;
                dataTable.Rows.Add(row);
            }

            return dataTable;
        }

        /// <summary>
        /// A missing organisation, site or category gives null for its short code. Whether that
        /// matters depends on the configured UID attributes.
        /// </summary>
        private async Task<string> GenerateFirUidAsync(
            int orgId,
            OrganisationDBO organisation,
            LocationDBO site,
            CategoryConfigurationsDbo category)
        {
            var shortCodes = new FirShortCodesDto
            {
                SiteShortCode = site?.SiteShortCode,
                OrganisationShortCode = organisation?.OrganisationShortCode,
                CategoryShortCode = category?.ShortCode,
            };

            return await GetFormattedFirUidAsync(orgId, shortCodes).ConfigureAwait(false);
        }

        /// <summary>
        /// Builds the UID from the organisation's "FirUidFormatOptions" page flag: the configured
        /// attributes are joined by the separator, which defaults to "/", and a five-digit serial
        /// is added at the end. It throws when the flag is absent or has no attributes.
        /// </summary>
        private async Task<string> GetFormattedFirUidAsync(int orgId, FirShortCodesDto shortCodes)
        {
            var prefs = await new OrganisationRepo(_connectionString)
                .GetOrganisationPreferences(orgId)
                .ConfigureAwait(false);
            // This assumes PageFlags is a JSON array of objects. Only the first object that has
            // the key is used.
            var pageFlags = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(prefs.PageFlags);

            // Entries are checked in order, and the first dictionary with the key wins.
            var firUidFormatOptions = pageFlags
                .FirstOrDefault(p => p.ContainsKey("FirUidFormatOptions"));

            if (firUidFormatOptions == null)
                throw new InvalidOperationException("FIR UID format options not found.");

            // A flag value that is not a JSON object becomes null through the "as" cast and is
            // reported below as an invalid configuration.
            var firUidFormatOptionsMap = (firUidFormatOptions["FirUidFormatOptions"] as JObject)
                ?.ToObject<FirUidFormatOptions>();

            if (firUidFormatOptionsMap == null ||
                firUidFormatOptionsMap.Attributes == null ||
                !firUidFormatOptionsMap.Attributes.Any())
                throw new InvalidOperationException("Invalid FIR UID format configuration.");

            // A missing separator defaults to "/", and a missing optional list to an empty one, so
            // only SiteShortCode named there can be skipped.
            string separator = firUidFormatOptionsMap.Separator ?? "/";
            var optional = firUidFormatOptionsMap.OptionalAttributes ?? new List<string>();

            var parts = new List<string>();

            foreach (var attribute in firUidFormatOptionsMap.Attributes)
            {
                // Only SiteShortCode can be skipped when it is configured as optional and empty.
                // Any other empty code is still added and leaves an empty segment between
                // separators.
                if (optional.Contains(attribute) &&
                    attribute == "SiteShortCode" &&
                    string.IsNullOrEmpty(shortCodes.SiteShortCode))
                    continue;

                // Each known attribute adds at most one segment, in the configured order.
                switch (attribute)
                {
                    // No text is added here because the serial is appended after the loop, once
                    // the prefix is known.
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
                        // This keeps the last two digits of the UTC year, so 2031 becomes "31".
                        parts.Add(DateTime.UtcNow.Year.ToString().Substring(2));
                        break;

                    case "FIR_SSC":
                        parts.Add("FIR");
                        break;

                    // An attribute name not in this list stops UID generation, which makes the
                    // create fail.
                    default:
                        throw new InvalidOperationException(
                            $"Unknown FIR UID attribute: {attribute}"
                        );
                }
            }

            // For example, attributes OrganisationShortCode, CategoryShortCode and
            // FiveDigitSerialNumber, with separator "-" and codes "ABC" and "XY", give the prefix
            // "ABC-XY".
            string basePrefix = string.Join(separator, parts);

            // Every UID stored for the organisation is read, and the serial is derived from those
            // that share the prefix.
            var existingUids = await _firRepo
                .GetExistingFirUids(orgId)
                .ConfigureAwait(false);

            var existingSerials = new List<int>();

            foreach (var uid in existingUids)
            {
                // Only UIDs with exactly this prefix and separator count, so records built under
                // another format or with other codes do not affect the serial.
                if (uid.StartsWith(basePrefix + separator))
                {
                    var serialPart = uid.Substring((basePrefix + separator).Length);
                    // Suffixes that are not a plain integer, such as a value with an extra
                    // segment, are skipped instead of failing the whole generation.
                    if (int.TryParse(serialPart, out int serial))
                    {
                        existingSerials.Add(serial);
                    }
                }
            }

            // For the prefix "ABC-XY", existing UIDs "ABC-XY-00007" and "ABC-XY-00012" give a next
            // serial of 13 and the UID "ABC-XY-00013". With no matches the serial is 1.
            int nextSerial = existingSerials.Any()
                ? existingSerials.Max() + 1
                : 1;
            // The serial is always appended last, whatever position "FiveDigitSerialNumber" holds
            // in the configured attributes. "D5" pads to five digits, for example 42 becomes
            // "00042", and larger values keep all their digits.
            parts.Add(nextSerial.ToString("D5"));
            // The final join places the serial after the prefix segments, so the UID has the same
            // shape that the prefix matching above expects.
            return string.Join(separator, parts);
        }

        /// <summary>
        /// The base URL is resolved per organisation. A missing value throws, which fails the
        /// notification step in create and update but is only logged inside PublishFirTimerEvent.
        /// </summary>
        private string GenerateFirLink(int orgId, int firId)
        {
            const string firBaseUrlKey = "FIR_BASE_URL";
            string firBaseUrl = Helpers.PortalLinkHelper.PortalLink(firBaseUrlKey, orgId);
            if (string.IsNullOrWhiteSpace(firBaseUrl))
                throw new Exception("FIR_BASE_URL is not configured.");
            // The base URL is trimmed of a trailing slash so the link never contains "//#".
            return $"{firBaseUrl.TrimEnd('/')}/#/fir-v2/view/{orgId}/{firId}";
        }
        /// <summary>
        /// Returns the string value for the key from the organisation's settings JSON, or the
        /// default team name when the settings are empty, the key is absent or the value is not a
        /// string. Invalid JSON throws.
        /// </summary>
        private string GetValueFromAdditionalSettings(string additionalSettingsJson, string key)
        {
            // Parsing is attempted only for a non-blank string, so null or blank settings go
            // straight to the default.
            if (!string.IsNullOrWhiteSpace(additionalSettingsJson))
            {
                var jObj = JObject.Parse(additionalSettingsJson);
                var value = jObj[key];

                // A number, boolean or object under the key counts as absent, so the default is
                // returned for it.
                if (value != null && value.Type == JTokenType.String)
                    return value.ToString();
            }

            return "TELMEVO Team";
        }

        /// <summary>
        /// Exports a single FIR to PDF using jsreport, falling back to the built-in PDF generator.
        /// </summary>
        public async Task<BaseResponse> ExportFirPDFAsync(int orgId, int firId)
        {
            // Unlike the other methods, a missing organisation or record is returned here with
            // Error status rather than Fail.
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // 1. Validate org exists
                var organisation = await new OrganisationRepo(_connectionString).GetOrgById(orgId).ConfigureAwait(false);
                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                // A missing banner becomes an empty string for the built-in generator.
                string orgBannerPath = organisation.OrganisationBanner ?? string.Empty;
                string orgName = organisation.OrganisationName;

                // 2. Fetch FIR details
                int moduleId = new TaltetorRepo(_connectionString).GetMimetoModuleIdByModuleName("FIR");
                // The same detail query as GetFirByIdAsync is used, so the PDF shows what the view
                // endpoint shows.
                var fir = await _firRepo.GetFirDetailsByIdAsync(orgId, moduleId, firId).ConfigureAwait(false);
                if (fir == null)
                {
                    response.Message = "FIR not found by given ID";
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                ParseChecksJson(fir);

                // The time zone id is used both for the local date and time fields and for the
                // file name.
                string timeZone = new OrganisationRepo(_connectionString).GetTimeZoneByOrgId(orgId);

                // The incident date and time are shown in local time in the fallback PDF data,
                // while the jsreport payload carries the raw value in ISO form.
                var localTimestamp = fir.FirTimestamp.HasValue
                    ? TimeConverter.LocalTime(fir.FirTimestamp.Value, timeZone)
                    : (DateTime?)null;

                List<AssociatedModuleRecordDto> associated;
                // primaryOnly is false here, so the PDF includes associations from both sides,
                // unlike the list and the spreadsheet export.
                var associatedMap = await ModuleAssociationHelper.GetAssociatedRecordsForListAsync(
                    _connectionString,
                    orgId,
                    moduleId,
                    new List<int> { firId },
                    primaryOnly: false
                );
                associated = associatedMap.TryGetValue(firId, out var assoc)
                    ? assoc
                    : new List<AssociatedModuleRecordDto>();
                // exportData is used only when the built-in generator runs, though it is always
                // built.
                FirExportDbo exportData = new FirExportDbo
                {
                    Details = new FirExportDetailsBaseDbo
                    {
                        ConfigChecks = fir.ChecksString,   // kept for any sub-paths that call FirPDFHelper
                        CategoryId = fir.CategoryId,
                        OrganisationId = orgId,
                        SiteName = fir.LocationName,
                        ReportedBy = fir.ReportedBy,
                        StatusName = fir.FirState,
                        Uid = fir.Uid,
                        CreatedOn = fir.CreatedOn,
                        ModifiedOn = fir.ModifiedOn,
                        FirTimestamp = fir.FirTimestamp,
                        FirUid = fir.Uid,
                        FirDate = localTimestamp?.ToString("dd-MMM-yyyy") ?? string.Empty,
                        FirTime = localTimestamp?.ToString("HH:mm") ?? string.Empty,
                        CategoryName = fir.CategoryName,
                        FirDescription = null,
                        OrganisationName = organisation.OrganisationName,
                        AssociatedModules = associated,
                        UserIdNameMap = UserAssociationMapBuilder.BuildForConfigChecksJson(
                            fir.ChecksString,
                            _connectionString)
                    }
                };

                // 5. Build output file path
                string exportsFolder = ConfigurationManager.AppSettings["FIRS_EXPORTS_FOLDER"];
                // The file extension is configured per category, so the name follows what that
                // category's jsreport template produces.
                string extension = await JsReportPdfExportHelper.GetConfiguredFileExtensionAsync(_connectionString, orgId, moduleId, fir.CategoryId).ConfigureAwait(false);
                // Slashes in the UID are replaced so that a UID like "ORG/FIR/00001" does not
                // create folders in the file name.
                string relativePath = Path.Combine(exportsFolder, JsReportPdfExportHelper.BuildExportFileName(
                    "TELMEVO_FIR_",
                    fir.Uid.ToString().Replace("/", "_"),
                    fir.CategoryName,
                    extension,
                    timeZone));
                // The mapped path is where the file is written, and relativePath is kept for the
                // upload and the response.
                string filePath = System.Web.Hosting.HostingEnvironment.MapPath(Path.Combine("~", relativePath));

                // Action trackers linked to this record are fetched in advance and merged into the
                // payload inside the delegate.
                var associatedActionTrackers = await JsReportPdfExportHelper.GetAssociatedActionTrackersAsync(
                    _connectionString,
                    orgId,
                    firId,
                    moduleId).ConfigureAwait(false);

                // The user name map and the association name map are both derived from the stored
                // checks JSON, so the template can show names in place of ids.
                var userIdNameMap = UserAssociationMapBuilder.BuildForConfigChecksJson(fir.ChecksString, _connectionString);
                // An empty object stands in for missing or unreadable checks, so the payload
                // builder always receives a token.
                var checksTokenForJs = InspectionV2JsReportPayloadBuilder.ToToken(fir.ChecksString) ?? new JObject();
                var moduleAssociationNameMap = await ModuleAssociationHelper.GetAssociatedEntityNamesFromChecksAsync(
                    _connectionString,
                    checksTokenForJs).ConfigureAwait(false);
                // The transition history is read as raw JSON and turned into a token only inside
                // the payload delegate.
                string transitionHistoryJson = await _firRepo.GetFirTransitionHistoryAsync(firId).ConfigureAwait(false);
                // The payload is supplied as a delegate, so the switch helper decides whether to
                // build it. A false return means jsreport did not produce the file.
                bool jsReportRendered = await PdfExportSwitchHelper.TryRenderPdfViaJsReportAsync(
                    connectionString: _connectionString,
                    orgId: orgId,
                    moduleId: moduleId,
                    categoryId: fir.CategoryId,
                    buildPayloadAsync: () =>
                    {
                        // Dates use the round-trip "o" format so the template receives unambiguous
                        // ISO 8601 strings. Null texts become empty strings.
                        var recordPayload = new JObject
                        {
                            ["Id"] = firId,
                            ["Uid"] = fir.Uid ?? string.Empty,
                            ["OrganisationId"] = orgId,
                            ["OrganisationName"] = organisation.OrganisationName ?? string.Empty,
                            ["OrganisationBanner"] = organisation.OrganisationBanner ?? string.Empty,
                            ["SiteName"] = fir.LocationName ?? string.Empty,
                            ["CategoryId"] = fir.CategoryId,
                            ["CategoryName"] = fir.CategoryName ?? string.Empty,
                            ["StatusName"] = fir.FirState ?? string.Empty,
                            ["ReportedBy"] = fir.ReportedBy,
                            ["ReportedByName"] = fir.ReportedBy ?? string.Empty,
                            ["FirTimestamp"] = fir.FirTimestamp?.ToString("o") ?? string.Empty,
                            ["CreatedOn"] = fir.CreatedOn.ToString("o"),
                            ["ModifiedOn"] = fir.ModifiedOn.ToString("o"),
                        };

                        JObject payload = JsReportNormaliser.BuildBasePayload(
                            "FIR",
                            recordPayload,
                            checksTokenForJs,
                            InspectionV2JsReportPayloadBuilder.ToToken(transitionHistoryJson),
                            InspectionV2JsReportPayloadBuilder.ToToken(fir.ActionChecksString),
                            timeZone,
                            userIdNameMap,
                            moduleAssociationNameMap);
                        // The associations are added after the base payload is built, so they
                        // replace any "AssociatedModules" value the normaliser set.
                        payload["AssociatedModules"] = JToken.FromObject(associated ?? new List<AssociatedModuleRecordDto>());
                        JsReportPdfExportHelper.ApplyAssociatedActionTracker(payload, associatedActionTrackers);
                        // Media URLs are normalised last, after all the parts that may contain
                        // media have been added.
                        JsReportNormaliser.NormaliseMediaUrls(payload);
                        return Task.FromResult(payload);
                    },
                    outputFilePath: filePath,
                    logInfo: message => LogInfo(message, null, nameof(ExportFirPDFAsync)),
                    logError: exception => LogError(exception, null, nameof(ExportFirPDFAsync))).ConfigureAwait(false);
                // The built-in generator runs only when jsreport did not render. Both write to the
                // same filePath, which is then uploaded.
                if (!jsReportRendered)
                {
                    // The fallback receives the same file path, so the upload below picks up
                    // whichever generator wrote the file.
                    await FirPDFHelper.ExportFirPDFAsync(exportData, orgBannerPath, orgName, filePath, timeZone).ConfigureAwait(false);
                }

                // 7. Upload to S3 with the relative path
                AttachmentsHelper.UploadFileToS3(filePath, relativePath);

                // 8. Build response — uses relative path so the caller can serve/link correctly
                response.Data = new BaseResponseData
                {
                    ExportResponse = new ExportResponse
                    {
                        FilePath = relativePath
                    }
                };
                response.Status = ResponseStatus.Success;
                response.Message = "FIR exported successfully.";
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(ExportFirPDFAsync));
            }
            return response;
        }

        private void PopulateDescriptionsFromChecks(int orgId, List<FirDbo> firs)
        {
            // An empty or null list returns at once without a database call.
            if (firs == null || !firs.Any()) return;

            var firIds = firs.Select(f => f.Id).ToList();
            // This blocks on the async repo call because the helper is synchronous.
            var checksList = _firRepo.GetFirChecksByFirIdsAsync(orgId, firIds).GetAwaiter().GetResult();

            // When no checks rows are found, every record keeps the description the repo returned.
            if (checksList == null || !checksList.Any()) return;

            // ToDictionary throws if a record has more than one checks row. The catch in the
            // caller then turns the whole list request into an Error.
            var checksDict = checksList
                .ToDictionary(c => c.FirId, c => c.Checks);

            // A record with a checks row gets a description, possibly an empty string. A record
            // without one keeps its earlier value.
            foreach (var fir in firs)
            {
                if (checksDict.TryGetValue(fir.Id, out string checksJson) &&
                    !string.IsNullOrWhiteSpace(checksJson))
                {
                    try
                    {
                        var checksToken = JsonConvert.DeserializeObject<JToken>(checksJson);
                        fir.Description = GetDescriptionFromChecksInternal(checksToken);
                    }
                    catch (Exception ex)
                    {
                        // A parse failure is logged for that record only, and the loop goes on
                        // with the rest.
                        LogError(ex, null, nameof(PopulateDescriptionsFromChecks));
                    }
                }
            }
        }

        /// <summary>
        /// Returns the value of the first check whose name matches a known description label,
        /// searching section by section. If none matches, it uses a top-level "Description", and
        /// otherwise returns an empty string. It never returns null.
        /// </summary>
        private string GetDescriptionFromChecksInternal(JToken checksToken)
        {
            if (checksToken == null) return string.Empty;

            try
            {
                // A token that is not an object, such as an array, gives a null root and ends with
                // an empty string.
                var root = checksToken as JObject;
                if (root != null && root.ContainsKey("Sections"))
                {
                    var sections = root["Sections"] as JArray;
                    if (sections != null)
                    {
                        foreach (var section in sections)
                        {
                            // A section or check that is not an object makes the indexer throw.
                            // The catch logs the error and returns an empty string.
                            var checksArr = section["Checks"] as JArray;
                            if (checksArr != null)
                            {
                                foreach (var c in checksArr)
                                {
                                    var check = c["Check"]?.ToString();
                                    if (check != null)
                                    {
                                        // Check typical description field names
                                        if (check.Equals("Description", StringComparison.OrdinalIgnoreCase) ||
                                            check.Equals("Fir Description", StringComparison.OrdinalIgnoreCase) ||
                                            check.Equals("Incident description", StringComparison.OrdinalIgnoreCase) ||
                                            check.Equals("Short Description of Incident", StringComparison.OrdinalIgnoreCase) ||
                                            check.Equals("Description of incident", StringComparison.OrdinalIgnoreCase))
                                        {
                                            // The first matching check wins even if its value is
                                            // empty. For example, an empty "Description" check
                                            // ends the search before a filled "Fir Description" in
                                            // a later section.
                                            return c["Value"]?.ToString() ?? string.Empty;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // The top-level "Description" is used only when no section check matched.
                if (root != null && root.ContainsKey("Description"))
                {
                    return root["Description"]?.ToString() ?? string.Empty;
                }
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(GetDescriptionFromChecksInternal));
            }
            return string.Empty;
        }

        /// <summary>
        /// Returns the first incident date check whose value parses. It uses DateTime.TryParse
        /// under the server culture, with no time zone conversion. If nothing parses, it returns
        /// null.
        /// </summary>
        private DateTime? GetFirTimestampFromChecksInternal(JToken checksToken)
        {
            if (checksToken == null) return null;
            try
            {
                var root = checksToken as JObject;
                if (root != null && root.ContainsKey("Sections"))
                {
                    var sections = root["Sections"] as JArray;
                    if (sections != null)
                    {
                        foreach (var section in sections)
                        {
                            var checksArr = section["Checks"] as JArray;
                            if (checksArr != null)
                            {
                                foreach (var c in checksArr)
                                {
                                    var check = c["Check"]?.ToString();
                                    if (check != null)
                                    {
                                        if (check.Equals("Incident Date and Time", StringComparison.OrdinalIgnoreCase) ||
                                            check.Equals("Incident Date & Time", StringComparison.OrdinalIgnoreCase) ||
                                            check.Equals("Incident Date", StringComparison.OrdinalIgnoreCase))
                                        {
                                            var dateStr = c["Value"]?.ToString();
                                            // A matching check whose value does not parse is
                                            // skipped, and the search continues with later checks.
                                            if (!string.IsNullOrWhiteSpace(dateStr) && DateTime.TryParse(dateStr, out var parsedDate))
                                            {
                                                // The result has Kind Unspecified unless the string
                                                // carries an offset, in which case DateTime.TryParse
                                                // converts it to server local time.
                                                return parsedDate;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(GetFirTimestampFromChecksInternal));
            }
            return null;
        }

        /// <summary>
        /// Both blank and invalid JSON give null. In update, that null means there are no effective
        /// checks, so the stored strings are written back unchanged.
        /// </summary>
        private JToken ParseStoredChecks(string checksJson)
        {
            if (string.IsNullOrWhiteSpace(checksJson))
            {
                return null;
            }

            try
            {
                return JsonConvert.DeserializeObject<JToken>(checksJson);
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(ParseStoredChecks));
                return null;
            }
        }

        /// <summary>
        /// Errors are logged and not thrown, so a failure to publish a timer event never fails the
        /// save that called it.
        /// </summary>
        private void PublishFirTimerEvent(int orgId,
            int moduleId,
            FirDbo fir,
            JToken checks,
            string triggerEvent,
            DateTime eventTimeUtc,
            int requestedBy,
            IDictionary<string, List<int>> actorContext,
            string siteName,
            string timezone)
        {
            // The catch also covers GenerateFirLink, so a missing base URL stops only this event.
            try
            {
                // A null record publishes nothing.
                if (fir == null)
                {
                    return;
                }

                // The helper builds the base payload from the module name, the current state, the
                // trigger, the checks and the actor context. The record fields are added to it
                // after that.
                var payload = TimerEngineHelper.CreateChecksSourcePayload("FIR", fir.FirState, triggerEvent, checks, actorContext);
                payload["firId"] = fir.Id;
                payload["uid"] = fir.Uid ?? string.Empty;
                payload["siteName"] = siteName ?? string.Empty;
                // The description uses the same label search as notifications, so it is an empty
                // string when the checks have no description field.
                payload["description"] = GetDescriptionFromChecksInternal(checks);
                payload["viewLink"] = GenerateFirLink(orgId, fir.Id);

                // The record's state type, category and site go with the event, so the timer
                // engine can match rules on them.
                TimerEngineHelper.PublishChecksEventInBackground(
                    orgId,
                    moduleId,
                    fir.Id,
                    fir.Uid,
                    triggerEvent,
                    fir.FirStateTypeId,
                    fir.CategoryId,
                    fir.SiteId,
                    eventTimeUtc,
                    timezone,
                    requestedBy,
                    payload);
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(PublishFirTimerEvent));
            }
        }

        /// <summary>
        /// Checks must parse as a JSON object, and on failure the property stays unset. Action and
        /// list-page checks accept any JSON and fall back to the raw string.
        /// </summary>
        private void ParseChecksJson(FirResponseDto fir)
        {
            // The literal string "null" is skipped because it can be stored for a missing value
            // and would not parse as an object.
            if (fir != null && !string.IsNullOrWhiteSpace(fir.ChecksString) && fir.ChecksString != "null")
            {
                try
                {
                    // Checks stored as a JSON array fail JObject.Parse and are left unset, with
                    // the error logged.
                    fir.Checks = JObject.Parse(fir.ChecksString);
                }
                catch (Exception ex)
                {
                    LogError(ex, null, nameof(ParseChecksJson));
                }
            }

            if (fir != null && !string.IsNullOrWhiteSpace(fir.ActionChecksString) && fir.ActionChecksString != "null")
            {
                try
                {
                    fir.ActionChecks = JToken.Parse(fir.ActionChecksString);
                }
                catch (Exception ex)
                {
                    LogError(ex, null, nameof(ParseChecksJson));
                    // When parsing fails, the raw string is returned instead of dropping the
                    // value, so callers still see the stored data.
                    fir.ActionChecks = fir.ActionChecksString;
                }
            }

            // The list-page projection follows the same rules as the action history, including the
            // fallback to the raw string.
            if (fir != null && !string.IsNullOrWhiteSpace(fir.ListPageChecksString) && fir.ListPageChecksString != "null")
            {
                try
                {
                    fir.ListPageChecks = JToken.Parse(fir.ListPageChecksString);
                }
                catch (Exception ex)
                {
                    LogError(ex, null, nameof(ParseChecksJson));
                    fir.ListPageChecks = fir.ListPageChecksString;
                }
            }
        }
    }
}

/*
 * Manages investigation records for one organisation: creating, updating through a workflow,
 * fetching, listing, deleting, and exporting them to Excel or PDF. Create and update follow the
 * same path. They validate the organisation, site and category, ask EntityStateWorkflowHandler for
 * the starting or next state, and write the investigation row, its checks row and its module
 * associations in one MySQL transaction. After the commit they publish timer and module-trigger
 * events, write an audit record and push notification payloads to an NSQ topic. Listing and the
 * Excel export prepare the filter the same way: accessible sites, allowed categories, and
 * org-local date bounds converted to UTC.
 */
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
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
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Services;
using static IncidentReporter.DAL.Repositories.InvestigationsRepo;
using IncidentReporter.DAL.Models.DTOs.Fir;
using IncidentReporter.DAL.Models.DTOs.ModuleTrigger;
using IncidentReporter.DAL.Models.DTOs.NotificationOrchestrator;

namespace IncidentReporter.API.BLL
{
    /// <summary>
    /// Holds per-instance state that all methods share: the connection string, one
    /// InvestigationsRepo, an unopened MySqlConnection handed to several repositories, and the
    /// caller's identity. Transactional writes never use the shared connection; each write method
    /// opens its own connection and closes it in a finally block.
    /// </summary>
    public class InvestigationsBll : BaseBLL
    {
        /// <summary>
        /// Caller identity used for CreatedBy, ModifiedBy, audit entries, workflow role checks and
        /// site visibility. It is only set by the two-argument constructor. Every public method
        /// except GetInvestigationByIdAsync, ExportInvestigationPDFAsync and
        /// GenerateInvestigationUidAsync reads CurentUserId from it.
        /// </summary>
        private RequestParams _currentUserDetails;
        private InvestigationsRepo _investigationsRepo;
        /// <summary>
        /// Shared connection passed to UsersRepo, OrganisationRepo, AuditLogHistoryRepo and
        /// VisibilityQueryHelper for reads and audit writes made outside a transaction. This class
        /// never opens it; the transactional paths create a separate connection.
        /// </summary>
        MySqlConnection _conn = null;

        private string _connectionString = string.Empty;

        /// <summary>
        /// Constructor for request handling. It keeps the caller's details, so the create, update,
        /// list, delete and Excel export paths can resolve the current user.
        /// </summary>
        public InvestigationsBll(string connectionString, RequestParams currentUserDetails)
        {
            _connectionString = connectionString;
            _investigationsRepo = new InvestigationsRepo(_connectionString);
            _conn = new MySqlConnection(_connectionString);
            _currentUserDetails = currentUserDetails;
        }
        /// <summary>
        /// Constructor without user details, which leaves _currentUserDetails null. Any method that
        /// reads the current user then fails with a NullReferenceException, and that method's own
        /// catch block turns it into an Error response.
        /// </summary>
        public InvestigationsBll(string connectionString)
        {
            _connectionString = connectionString;
            _investigationsRepo = new InvestigationsRepo(_connectionString);
            _conn = new MySqlConnection(_connectionString);
        }

        /// <summary>
        /// Creates an investigation and returns a BaseResponse whose Data holds the new
        /// InvestigationId. It returns Fail with a message when validation, the start trigger,
        /// workflow initialisation, the row insert or the association sync fails. It returns Error
        /// when an exception occurs. The investigation, checks and association writes share one
        /// transaction. Timer events, trigger events, the audit record and notifications happen
        /// only after that transaction commits.
        /// </summary>
        public async Task<BaseResponse> CreateInvestigationAsync(int orgId, [FromBody] CreateInvestigationRequestDto request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            MySqlConnection conn = null;
            // The referrer is read before the first await. Every later await uses
            // ConfigureAwait(false), so continuations may run where HttpContext.Current is not
            // available. The null-conditional chain gives null when there is no request.
            var urlReferrer = HttpContext.Current?.Request?.UrlReferrer?.ToString();

            try
            {
                // validating site, category with org and get moduleId
                var validationContext = await GetInvestigationValidationContextAsync(orgId, request.SiteId, request.CategoryId).ConfigureAwait(false);
                // Validation fails on the first of three checks: organisation missing, site
                // missing, or category missing for this module. The response keeps status Fail,
                // and nothing has been written yet.
                if (!validationContext.IsSuccess)
                {
                    response.Message = validationContext.Message;
                    return response;
                }

                var moduleId = validationContext.ModuleId;

                // Define dimension overrides for EntityStateWorkflowHandler
                Dictionary<string, List<string>> dimensions = null;
                // Workflow dimensions are derived from the category, so the workflow handler can
                // pick category-specific rules. Without a category, the handler gets null
                // dimensions.
                if (request.CategoryId.HasValue)
                {
                    dimensions = EntityStateWorkflowHandler.GetWorkflowDimensions(request.CategoryId.Value);
                }

                // The start trigger selects the workflow's entry transition. It is checked before
                // any lookup of roles or state, so a blank trigger costs no further database
                // calls.
                if (string.IsNullOrWhiteSpace(request.StartTrigger))
                {
                    response.Message = "Start trigger for record is not found.";
                    return response;
                }

                // set current user based on mimeto role, if configured
                var userMimetoRoles = new UsersRepo(_conn).GetUserMimetoRoleByUserIdOrgId(_currentUserDetails.CurentUserId, orgId)
                                   .Where(x => x.MimetoRoleId.HasValue)
                                   .Select(x => x.MimetoRoleId.Value).ToList();

                // Fetch initial state from stage 0
                var initResult = await new EntityStateWorkflowHandler().InitializeWorkflowStateAsync(orgId, moduleId, new InitializeWorkflowStateRequestDto
                {
                    Dimensions = dimensions,
                    StartTriggerName = request.StartTrigger,
                    User = new UserContextDto
                    {
                        UserId = _currentUserDetails.CurentUserId,
                        Roles = userMimetoRoles
                    }
                }).ConfigureAwait(false);

                // When the workflow has no valid starting state for this trigger, user and roles,
                // the handler's error message is returned as-is. At this point no UID has been
                // generated and no row has been written.
                if (!initResult.IsSuccess)
                {
                    response.Message = initResult.ErrorMessage;
                    return response;
                }

                // One timestamp is shared by CreatedOn and ModifiedOn on the investigation row, by
                // the checks row, and by the first action-log entry, so all of them match exactly.
                var currentDatetime = DateTime.UtcNow;
                int currentMimetoUserId = _currentUserDetails.CurentUserId;
                // The site was validated as present, but its short code may still be empty.
                // GenerateInvestigationUidAsync can leave out an empty SiteShortCode only when the
                // format marks it as optional.
                var shortCodes = new InvestigationShortCodesDto
                {
                    OrganisationShortCode = validationContext.Organisation.OrganisationShortCode,
                    SiteShortCode = validationContext.Site?.SiteShortCode,
                    CategoryShortCode = validationContext.Category.ShortCode
                };
                // The UID is built before the transaction opens. Its serial is one more than the
                // highest serial among the organisation's existing UIDs that share the same
                // prefix. A missing or invalid UID format throws, and the outer catch turns that
                // into an Error response.
                var uid = await GenerateInvestigationUidAsync(orgId, shortCodes).ConfigureAwait(false);
                var investigation = new InvestigationDbo
                {
                    OrganisationId = orgId,
                    SiteId = request.SiteId.Value,
                    CategoryId = request.CategoryId.Value,
                    InvestigationUid = uid,
                    InvestigationState = initResult.StateName,
                    InvestigationStateTypeId = initResult.StateTypeId,
                    CreatedOn = currentDatetime,
                    ModifiedOn = currentDatetime,
                    CreatedBy = currentMimetoUserId,
                    ModifiedBy = currentMimetoUserId,
                    Status = RecordStatus.Active
                };
                
                // Display name and photo for the audit entries come from this lookup. It may
                // return null, so every use goes through the null-conditional operator.
                var usersRepo = new UsersRepo(_connectionString);
                UserOrganisationDBO userData = await usersRepo.GetUserDetailsAsync(_currentUserDetails.CurentUserId, orgId);
                // Only the first MIMETO role is recorded on the history entry when the user has
                // several.
                var selectedMimetoRoleId = userMimetoRoles.Count > 0 ? (int?)userMimetoRoles.First() : null;

                // The location recorded on the history entry is extracted from the submitted
                // checks, so a create without checks records whatever the helper returns for null
                // input.
                var checksToken = GeoHelper.ExtractLocationFromChecks(request.Checks);

                // The first transition-history entry always uses the fixed trigger "Create",
                // whatever StartTrigger was sent, and leaves WorkflowStateId null. It is only
                // attached to the audit record written after the commit.
                var initialHistory = new AuditLogTransitionHistoryDbo
                {
                    StateName = initResult.StateName,
                    WorkflowStateId = null,
                    StateTypeId = initResult.StateTypeId,
                    Trigger = "Create",
                    UserId = _currentUserDetails.CurentUserId,
                    UserName = userData?.DisplayName,
                    UserMimetoRoleId = selectedMimetoRoleId,
                    TransitionedAt = DateTime.UtcNow,
                    CreatedByPicture = userData?.Photo,
                    Location = checksToken
                };

                // --- OPEN TRANSACTION SCOPE -----
                conn = new MySqlConnection(_connectionString);
                // A fresh connection carries the transaction. If an exception escapes the using
                // block, the transaction is disposed without a commit, which rolls back all three
                // writes.
                await conn.OpenAsync().ConfigureAwait(false);
                using (var transaction = await conn.BeginTransactionAsync().ConfigureAwait(false))
                {
                    var insertedId = await _investigationsRepo.InsertInvestigationAsync(investigation, conn, transaction);
                    // A non-positive ID from the repository is treated as a failed insert. The
                    // transaction is rolled back explicitly before the Fail response returns.
                    if (insertedId <= 0)
                    {
                        transaction.Rollback();
                        response.Message = "Failed to create investigation.";
                        return response;
                    }

                    // The new ID is stored on the entity because the timer event, the trigger
                    // event's column extraction and the notification payloads all read
                    // investigation.Id later.
                    investigation.Id = insertedId;

                    // Insert checks separately into investigation_checks
                    if (request.Checks != null)
                    {
                        // A checks row is written only when checks were sent. A create without
                        // checks leaves no investigation_checks row, and the update path inserts
                        // one later when needed. The subdomain lookup uses the shared connection,
                        // outside the transaction.
                        var subdomain = await new OrganisationRepo(_conn).GetSubDomainByOrgIdAsync(orgId).ConfigureAwait(false);
                        // The return value is ignored, so any effect lands on request.Checks
                        // itself. The call has to follow the insert because the deep link embeds
                        // insertedId, and it has to precede serialisation so the stored checks
                        // carry the updated paths.
                        new Utils().UpdateQrCodePath(request.Checks, "Investigations", insertedId,
                            $"/#/investigation-v2/edit/{insertedId}?dlType=viewRecord&orgId={orgId}", subdomain, urlReferrer);

                        // Passing null as the existing log starts a new action log whose first
                        // entry describes the workflow's initial action. When the workflow
                        // recorded no action, every action field in the entry is null, but user,
                        // state and time are still set.
                        var actionChecksJson = ActionChecksHelper.AppendAction(
                            null,
                            request.Checks,
                            null,
                            new IncidentReporter.API.Helpers.ActionCheckEntryDto
                            {
                                UserId = currentMimetoUserId,
                                UserName = userData?.DisplayName,
                                StateName = initResult.StateName,
                                DynamicActor = initResult.RecordedAction?.DynamicActorKey,
                                TimestampUtc = currentDatetime,
                                ActionType = initResult.RecordedAction?.ActionType,
                                TransitionId = initResult.RecordedAction?.TransitionId,
                                Trigger = initResult.RecordedAction?.Trigger,
                                MatchedRuleId = initResult.RecordedAction?.MatchedRuleId,
                                StageOrder = initResult.RecordedAction?.StageOrder,
                                IsFinalizingAction = initResult.RecordedAction?.IsFinalizingAction,
                                GroupKey = initResult.RecordedAction?.GroupKey,
                                Comments = initResult.RecordedAction?.Comments,
                                ActedOn = initResult.RecordedAction?.ActedOn
                            });

                        // Builds the reduced checks projection stored alongside the full checks,
                        // which the list endpoint later parses into ListPageChecks.
                        var listPageChecksJson = ListPageChecksHelper.BuildListPageChecksJson(request.Checks);

                        // The checks are serialised here, after the QR path update, so the stored
                        // JSON and the later audit NewValue contain the same modified token.
                        await _investigationsRepo.InsertInvestigationChecksAsync(new InvestigationChecksDbo
                        {
                            InvestigationId = insertedId,
                            OrganisationId = orgId,
                            Checks = JsonConvert.SerializeObject(request.Checks),
                            ActionChecks = actionChecksJson,
                            ListPageChecks = listPageChecksJson,
                            CreatedOn = currentDatetime,
                            ModifiedOn = currentDatetime,
                            CreatedBy = currentMimetoUserId,
                            ModifiedBy = currentMimetoUserId,
                            Status = RecordStatus.Active
                        },  conn, transaction);
                    }

                    // Associations derived from the category and checks are written on the same
                    // connection and transaction. A false result rolls back the investigation and
                    // checks rows too. The final argument is false here and true on the update
                    // path.
                    var associationsSynced = await ModuleAssociationHelper.SyncAssociationsAsync(conn, transaction, orgId, moduleId, insertedId, request.CategoryId, request.Checks, currentMimetoUserId, false);
                    if (!associationsSynced)
                    {
                        transaction.Rollback();
                        response.Message = "Failed to sync module associations.";
                        return response;
                    }

                    // Everything after this commit runs with the record already saved. A later
                    // exception sends control to the outer catch, which returns Error even though
                    // the investigation exists.
                    transaction.Commit();

                    // publish timer event
                    PublishInvestigationTimerEvent(orgId, moduleId, investigation, request.Checks, "RecordCreated", DateTime.UtcNow, currentMimetoUserId, new Dictionary<string, List<int>> { { "requestor", new List<int> { currentMimetoUserId } } }, validationContext.Site?.LocationName, validationContext.Organisation?.TimezoneDBO?.TimezoneRegion);

                    // The module-trigger lookup and publish sit in their own try block. A failure
                    // here is only logged and does not stop the audit write or the notifications.
                    try
                    {
                        var repo = new ModuleTriggerConfigsRepo(_connectionString);
                        // Only organisations with an active "record_created" configuration for
                        // this module and category get a trigger event. The category ID is also
                        // sent as SourceModuleTypeId.
                        var hasTriggerConfig = await repo.HasActiveTriggerConfigAsync(orgId, moduleId, "record_created", investigation.CategoryId).ConfigureAwait(false);

                        if (hasTriggerConfig)
                        {
                            var triggerEvent = new ModuleTriggerEventDto
                            {
                                OrgId = orgId,
                                SourceModuleId = moduleId,
                                SourceRecordId = insertedId,
                                TriggerEvent = "record_created",
                                CurrentUserId = currentMimetoUserId,
                                PreviousStateTypeId = null,
                                NewStateTypeId = investigation.InvestigationStateTypeId,
                                SourceModuleTypeId = investigation.CategoryId,
                                SourceChecksJson = request.Checks != null ? JsonConvert.SerializeObject(request.Checks) : null,
                                SourceDbColumns = ModuleTriggerHelper.ExtractDbColumns(investigation)
                            };
                            ModuleTriggerHelper.PublishTriggerEvent(triggerEvent);
                        }
                    }
                    catch (Exception ex)
                    {
                        LogError(ex, null, "CreateInvestigationAsync");
                    }

                    // OldValue is null because the record is new. NewValue holds the checks as
                    // stored, after the QR update. The record is written on the shared connection,
                    // outside the committed transaction.
                    var auditLogInfo = new AuditLogRecordsDbo
                    {
                        ModuleId = moduleId,
                        EntityId = insertedId,
                        OrganisationId = orgId,
                        OldValue = null,
                        NewValue = new AuditLogInvestigationDbo
                        {
                            Checks = request.Checks
                        },
                        CreatedBy = _currentUserDetails.CurentUserId,
                        CreatedByName = userData?.DisplayName,
                        CreatedOn = DateTime.UtcNow,
                        TransitionHistoryData = initialHistory
                    };

                    await new AuditLogHistoryRepo(_conn).InsertAuditLogRecordAsync(auditLogInfo);

                    // Success is set before the notifications are sent. If building or pushing
                    // them throws, the outer catch overwrites the status with Error, although the
                    // record and audit entry remain.
                    response.Status = ResponseStatus.Success;
                    response.Message = "Investigation created successfully.";
                    response.Data = new
                    {
                        InvestigationId = insertedId
                    };

                    // Publish notifications AFTER the response
                    if (initResult.Notifications != null && initResult.Notifications.Any())
                    {
                        // The organisation already loaded during validation supplies the email
                        // footer, so no second organisation lookup is needed.
                        var org = validationContext.Organisation;
                        // An organisation without a string "emailFooter" setting gets the fixed
                        // default signature from GetValueFromAdditionalSettings.
                        string emailFooter = GetValueFromAdditionalSettings(org?.AdditionalSettings, "emailFooter");
                        // The linked FIR's description and date feed the notification parameters.
                        // Both stay empty strings when there is no FIR or the lookup fails.
                        var notificationContext = await BuildInvestigationNotificationContextAsync(orgId, insertedId).ConfigureAwait(false);
                        var contextParams = await BuildInvestigationContextParamsAsync(orgId, insertedId, emailFooter, notificationContext).ConfigureAwait(false);
                        var eventPayloads = new List<NotificationOrchestratorRequestDto>();
                        // Each workflow notification becomes one orchestrator request with the
                        // fixed event type "investigation.investigation_created". NotifyUserId is
                        // copied as given; the update path resolves it against the action log
                        // instead. All payloads share the same parameter dictionary.
                        eventPayloads.AddRange(initResult.Notifications.Select(n => new NotificationOrchestratorRequestDto
                        {
                            TemplateId = n.TemplateId,
                            TargetType = n.TargetType,
                            RecipientScopePolicy = n.RecipientScopePolicy,
                            NotificationContext = new NotificationContextBuilder().Build(orgId, moduleId, "investigation", insertedId, contextParams),
                            EntityType = "investigation",
                            NotifyUserId = n.NotifyUserId,
                            NotifyRoleId = n.NotifyRoleId,
                            EventType = "investigation.investigation_created",
                            EntityContext = new EntityContextDto { Parameters = contextParams }
                        }));

                        // The payload list has exactly as many entries as
                        // initResult.Notifications, which was checked as non-empty above, so this
                        // branch runs whenever the outer one does.
                        if (eventPayloads.Any())
                        {
                            LogInfo("Pushing Investigation create notification events to NSQ", null, "CreateInvestigationAsync");
                            await PushInvestigationNotificationToNsqAsync(eventPayloads).ConfigureAwait(false);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "CreateInvestigationAsync");
            }
            finally
            {
                // Only the transactional connection is closed here. The shared _conn is left as it
                // is, and the check covers early returns made before conn was created.
                if (conn != null && conn.State == System.Data.ConnectionState.Open)
                {
                    await conn.CloseAsync().ConfigureAwait(false);
                }
            }
            return response;
        }

        /// <summary>
        /// Applies an update by running the workflow transition for request.Trigger, then rewriting
        /// site, category, state and checks. Before the transaction it writes an audit entry and
        /// builds the new action log. After the commit it publishes timer and trigger events, and
        /// it notifies only when the state actually changed. On success, NextUiScreen from the
        /// workflow is returned to the caller.
        /// </summary>
        public async Task<BaseResponse> UpdateInvestigationByIdAsync(int orgId, int investigationId, UpdateInvestigationRequestDto request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            MySqlConnection conn = null; // Declare conn outside try block
            try
            {
                // The site and category sent in the request are validated again, so an update can
                // move the investigation to a different site or category that belongs to the same
                // organisation.
                var validationContext = await GetInvestigationValidationContextAsync(orgId, request.SiteId, request.CategoryId).ConfigureAwait(false);
                if (!validationContext.IsSuccess)
                {
                    response.Message = validationContext.Message;
                    return response;
                }

                var organisation = validationContext.Organisation;

                var moduleId = validationContext.ModuleId;
                // The stored entity is loaded before any workflow call. Its current state, state
                // type and creator drive the transition and the audit OldValue.
                var investigation = await _investigationsRepo.GetInvestigationByIdAsync(orgId, investigationId);
                if (investigation == null)
                {
                    response.Message = "Investigation not found for given id";
                    return response;
                }

                // The state is captured before the entity is changed, because the audit record and
                // the action-log entry fall back to it when the workflow returns no new state.
                var OldState = investigation.InvestigationState;

                // Define dimension overrides for EntityStateWorkflowHandler
                Dictionary<string, List<string>> dimensions = null;
                if (request.CategoryId.HasValue)
                {
                    dimensions = EntityStateWorkflowHandler.GetWorkflowDimensions(request.CategoryId.Value);
                }

                // Fetch existing checks
                var oldChecks = await _investigationsRepo.GetInvestigationChecksAsync(investigationId);

                // Fall back to the stored checks when the request carries none
                JToken effectiveChecks = (request.Checks == null || request.Checks.Type == JTokenType.Null)
                    ? this.ParseStoredChecks(oldChecks?.Checks)
                    : request.Checks;

                // Actions already recorded in the previous action log are passed to the workflow,
                // so it can decide which transitions or grouped actions remain open.
                var actionsTaken = ActionChecksHelper.ExtractActionsTaken(oldChecks?.ActionChecks);
                var userMimetoRoles = new UsersRepo(_conn).GetUserMimetoRoleByUserIdOrgId(_currentUserDetails.CurentUserId, orgId)
                    .Where(x => x.MimetoRoleId.HasValue)
                    .Select(x => x.MimetoRoleId.Value).ToList();

                // Execute state machine in memory
                var previousStateTypeId = investigation.InvestigationStateTypeId;
                // The response object is passed into the handler. On failure this method returns
                // it without setting a message, so any failure text comes from the handler. The
                // transition is computed in memory; nothing is persisted by this call here.
                var transitionResult = await new EntityStateWorkflowHandler().ExecuteWorkflowTransitionAsync(
                    orgId: orgId,
                    moduleId: moduleId,
                    entityId: investigation.Id,
                    currentEntityState: investigation.InvestigationState,
                    userId: _currentUserDetails.CurentUserId,
                    userMimetoRoles: userMimetoRoles,
                    createdBy: investigation.CreatedBy,
                    trigger: request.Trigger,
                    comments: request.Comments,
                    response: response,
                    actionsTaken: actionsTaken,
                    dimensions: dimensions,
                    actorContext: request.ActorContext
                ).ConfigureAwait(false);

                if (!transitionResult.IsSuccess)
                {
                    return response;
                }

                // A successful transition may still leave the state unchanged, for example when an
                // action is recorded within the same stage. In that case state fields are not
                // touched and no notifications are sent.
                var isEntityStateChanged = transitionResult.IsEntityStateChanged;
                var newEntityState = transitionResult.NewState;
                var newStateTypeId = transitionResult.NewStateTypeId;
                var nextUiScreen = transitionResult.NextUiScreen;
                var notifications = transitionResult.Notifications;

                var currentDatetime = DateTime.UtcNow;
                var currentUserId = _currentUserDetails.CurentUserId;

                // Site and category are overwritten on every update with the validated request
                // values, even when the state does not change.
                investigation.SiteId = request.SiteId.Value;
                investigation.CategoryId = request.CategoryId.Value;
                investigation.ModifiedOn = currentDatetime;
                investigation.ModifiedBy = currentUserId;
                if (isEntityStateChanged)
                {
                    investigation.InvestigationState = newEntityState;
                    investigation.InvestigationStateTypeId = newStateTypeId;
                }

                // Attached files for the history entry come from the comment section. If several
                // sections have type "comment", the last one wins. A comment section without a
                // SectionFiles array sets attachedFiles to null.
                JArray attachedFiles = new JArray();
                
                // Collect attached files from the comment section
                var sections = effectiveChecks?["Sections"] as JArray;
                if (sections != null)
                {
                    // Each element of Sections is cast to JObject, so a non-object element throws
                    // InvalidCastException. The outer catch then turns the update into an Error
                    // response before anything is written.
                    foreach (JObject section in sections)
                    {
                        var type = section?["SectionType"]?.ToString();
                        if (string.Equals(type, "comment", StringComparison.OrdinalIgnoreCase))
                        {
                            attachedFiles = section?["SectionFiles"] as JArray;
                        }
                    }
                }
                
                var usersRepo = new UsersRepo(_connectionString);
                UserOrganisationDBO transitionUserAuditLog = await usersRepo.GetUserDetailsAsync(_currentUserDetails.CurentUserId, orgId);
                // As on create, only the first mimeto role ID is stored on the history entry, and
                // none is stored when the user has no such roles.
                var selectedMimetoRoleId = userMimetoRoles.Count > 0 ? (int?)userMimetoRoles.First() : null;
                var checksToken = GeoHelper.ExtractLocationFromChecks(effectiveChecks);

                // The history entry takes the trigger from the request and the state name and type
                // directly from the transition result, even when the state did not change.
                var transitionHistoryData = new AuditLogTransitionHistoryDbo
                {
                    StateName = newEntityState,
                    WorkflowStateId = null,
                    StateTypeId = newStateTypeId,
                    Trigger = request.Trigger,
                    UserId = _currentUserDetails.CurentUserId,
                    UserName = transitionUserAuditLog?.DisplayName,
                    UserMimetoRoleId = selectedMimetoRoleId,
                    TransitionedAt = DateTime.UtcNow,
                    CreatedByPicture = transitionUserAuditLog?.Photo,
                    SectionFiles = attachedFiles,
                    Location = checksToken
                };

                // Both old and new checks go through StripTimeFromDateChecks, so the audit
                // comparison ignores time parts of date answers. The stored checks are parsed here
                // without a guard, so malformed stored JSON throws into the outer catch.
                var oldCheckRecords = oldChecks?.Checks != null
                    ? DateConversionHelper.StripTimeFromDateChecks(JsonConvert.DeserializeObject<JToken>(oldChecks.Checks))
                    : null;
                var newCheckRecords = effectiveChecks != null
                    ? DateConversionHelper.StripTimeFromDateChecks(effectiveChecks)
                    : null;

                // NewValue.State falls back to OldState when the workflow returns a null or empty
                // state name, so the audit entry always shows a state on both sides.
                var auditLogInfo = new AuditLogRecordsDbo
                {
                    ModuleId = moduleId,
                    EntityId = investigationId,
                    OrganisationId = orgId,
                    OldValue = new AuditLogInvestigationDbo
                    {
                        State = OldState,
                        Checks = oldCheckRecords
                    },
                    NewValue = new AuditLogInvestigationDbo
                    {
                        State = string.IsNullOrEmpty(newEntityState) ? OldState : newEntityState,
                        Checks = newCheckRecords
                    },
                    CreatedBy = _currentUserDetails.CurentUserId,
                    CreatedByName = transitionUserAuditLog?.DisplayName,
                    CreatedOn = DateTime.UtcNow,
                    TransitionHistoryData = transitionHistoryData
                };

                // The audit record is written before the transaction opens, on the shared
                // connection. A rollback below does not remove it.
                await new AuditLogHistoryRepo(_conn).InsertAuditLogRecordAsync(auditLogInfo);

                // Append entry to the action checks log
                var actionState = string.IsNullOrWhiteSpace(newEntityState) ? OldState : newEntityState;
                // The new entry is appended to the existing action log, with the effective checks
                // and the request's actor context passed alongside. The result is the full JSON
                // written to the checks row.
                var actionChecksJson = ActionChecksHelper.AppendAction(oldChecks?.ActionChecks, effectiveChecks,
                    request.ActorContext,
                    new IncidentReporter.API.Helpers.ActionCheckEntryDto
                    {
                        UserId = currentUserId,
                        UserName = transitionUserAuditLog?.DisplayName,
                        StateName = actionState,
                        DynamicActor = transitionResult.RecordedAction?.DynamicActorKey,
                        TimestampUtc = currentDatetime,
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

                // The list-page projection is rebuilt from the effective checks when there are
                // any. Otherwise the previously stored projection is kept unchanged.
                var listPageChecksJson = effectiveChecks != null ? ListPageChecksHelper.BuildListPageChecksJson(effectiveChecks) : oldChecks?.ListPageChecks;

                // A new connection carries the transaction for the investigation row, the checks
                // row and the associations. Each failure branch rolls back before returning Fail.
                conn = new MySqlConnection(_connectionString);
                await conn.OpenAsync().ConfigureAwait(false);
                using (var transaction = await conn.BeginTransactionAsync().ConfigureAwait(false))
                {
                    var updateRowsAffectedCount = await _investigationsRepo.UpdateInvestigationAsync(investigation, conn, transaction);
                    // Zero affected rows is treated as failure, for example when no row matches
                    // the ID and organisation. Nothing has been written inside the transaction yet
                    // when this happens.
                    if (updateRowsAffectedCount <= 0)
                    {
                        transaction.Rollback();
                        response.Message = "Failed to update investigation.";
                        return response;
                    }

                    // Update in new investigation_checks table
                    var serializedChecks = effectiveChecks != null ? JsonConvert.SerializeObject(effectiveChecks) : oldChecks?.Checks;
                    // The existing checks row is updated first. When the checks are null, the old
                    // serialised JSON is written back, so the stored checks are never cleared by
                    // an update.
                    var updated = await _investigationsRepo.UpdateInvestigationChecksByIdAsync(
                        orgId, investigation.Id,
                        serializedChecks,
                        actionChecksJson,
                        listPageChecksJson,
                        currentUserId, currentDatetime,
                        conn, transaction
                    ).ConfigureAwait(false);
                    // An update that matched no row means the investigation has no checks row.
                    // Example: a record created without checks gets its first row here when the
                    // update carries checks. When serializedChecks is also null, nothing is
                    // written.
                    if (updated <= 0)
                    {
                        if (serializedChecks != null)
                        {
                            await _investigationsRepo.InsertInvestigationChecksAsync(new InvestigationChecksDbo
                            {
                                InvestigationId = investigation.Id,
                                OrganisationId = orgId,
                                Checks = serializedChecks,
                                ActionChecks = actionChecksJson,
                                ListPageChecks = listPageChecksJson,
                                CreatedOn = currentDatetime,
                                ModifiedOn = currentDatetime,
                                CreatedBy = currentUserId,
                                ModifiedBy = currentUserId,
                                Status = RecordStatus.Active
                            }, conn, transaction);
                        }
                    }

                    // Associations are synced against the effective checks within the same
                    // transaction, so a failed sync also undoes the row and checks updates.
                    var associationsSynced = await ModuleAssociationHelper.SyncAssociationsAsync(conn, transaction, orgId, moduleId, investigation.Id, request.CategoryId, effectiveChecks, currentUserId, true);
                    if (!associationsSynced)
                    {
                        transaction.Rollback();
                        response.Message = "Failed to sync module associations.";
                        return response;
                    }

                    // After the commit, a later exception is only caught by the outer block, which
                    // reports Error although the update is saved.
                    transaction.Commit();

                    // publish timer event
                    this.PublishInvestigationTimerEvent(orgId, moduleId, investigation, effectiveChecks, isEntityStateChanged ? newEntityState : "record_updated", DateTime.UtcNow, currentUserId, request.ActorContext, validationContext.Site?.LocationName, validationContext.Organisation?.TimezoneDBO?.TimezoneRegion);

                    try
                    {
                        var repo = new ModuleTriggerConfigsRepo(_connectionString);
                        // A trigger event is sent only when an active "record_updated"
                        // configuration exists. Its previous state type was read before the
                        // transition, and the new one comes from the updated entity.
                        var hasTriggerConfig = await repo.HasActiveTriggerConfigAsync(orgId, moduleId, "record_updated", investigation.CategoryId).ConfigureAwait(false);
                        
                        if (hasTriggerConfig)
                        {
                            var triggerEvent = new ModuleTriggerEventDto
                            {
                                OrgId = orgId,
                                SourceModuleId = moduleId,
                                SourceRecordId = investigationId,
                                TriggerEvent = "record_updated",
                                CurrentUserId = currentUserId,
                                PreviousStateTypeId = previousStateTypeId,
                                NewStateTypeId = investigation.InvestigationStateTypeId,
                                SourceModuleTypeId = investigation.CategoryId,
                                SourceChecksJson = serializedChecks,
                                SourceDbColumns = ModuleTriggerHelper.ExtractDbColumns(investigation)
                            };
                            ModuleTriggerHelper.PublishTriggerEvent(triggerEvent);
                        }
                    }
                    catch (Exception ex)
                    {
                        LogError(ex, null, "UpdateInvestigationByIdAsync");
                    }

                    response.Status = ResponseStatus.Success;
                    response.Message = "Investigation updated successfully.";
                    response.Data = new
                    {
                        InvestigationId = investigationId
                    };
                    // The workflow's next screen hint is passed through to the client only on
                    // success. Failure responses leave it unset.
                    response.NextUiScreen = nextUiScreen;
                }

                // Publish notifications AFTER the database transaction commit
                if (isEntityStateChanged && notifications != null && notifications.Any())
                {
                    // Notifications run after the transaction block closes and only when the state
                    // changed. Example: an action recorded without a state change sends nothing,
                    // even if the workflow listed notifications.
                    string emailFooter = GetValueFromAdditionalSettings(organisation?.AdditionalSettings, "emailFooter");
                    var notificationContext = await BuildInvestigationNotificationContextAsync(orgId, investigationId).ConfigureAwait(false);
                    var contextParams = await BuildInvestigationContextParamsAsync(orgId, investigationId, emailFooter, notificationContext).ConfigureAwait(false);
                    // The event type is derived from the new state name. Example: a state named
                    // "Under Review" gives "investigation.under_review".
                    var eventTypeSuffix = newEntityState.ToLower().Replace(" ", "_");
                    // NotifyUserId is resolved from the notification definition, the record
                    // creator and the action log as it was before this update. All payloads share
                    // one parameter dictionary.
                    var eventPayloads = notifications.Select(n => new NotificationOrchestratorRequestDto
                    {
                        TemplateId = n.TemplateId,
                        TargetType = n.TargetType,
                        RecipientScopePolicy = n.RecipientScopePolicy,
                        NotificationContext = new NotificationContextBuilder().Build(orgId, moduleId, "investigation", investigationId, contextParams),
                        EntityType = "investigation",
                        EventType = $"investigation.{eventTypeSuffix}",
                        NotifyUserId = EntityStateWorkflowHandler.ResolveNotifyUserId(n, investigation.CreatedBy, oldChecks?.ActionChecks),
                        NotifyRoleId = n.NotifyRoleId,
                        EntityContext = new IncidentReporter.DAL.Models.DTOs.NotificationOrchestrator.EntityContextDto { Parameters = contextParams }
                    }).ToList();

                    LogInfo("Pushing Investigation update notification events to NSQ", null, "UpdateInvestigationByIdAsync");
                    await PushInvestigationNotificationToNsqAsync(eventPayloads).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "UpdateInvestigationByIdAsync");
            }
            finally
            {
                // Only the transactional connection is closed. Early returns before it is created
                // leave conn null, which this check allows for.
                if (conn != null && conn.State == System.Data.ConnectionState.Open)
                {
                    await conn.CloseAsync().ConfigureAwait(false);
                }
            }
            return response;
        }

        /// <summary>
        /// Returns one investigation's details and the ID of its associated FIR record. Only the
        /// organisation is validated here, not site or category.
        /// </summary>
        public async Task<BaseResponse> GetInvestigationByIdAsync(int orgId, int investigationId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // validating org
                var validateOrg = await new OrganisationRepo(_connectionString).GetOrgById(orgId);
                if (validateOrg == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }
                // The module ID is looked up by module name on every call, and it scopes both the
                // details query and the association lookup.
                var moduleId = new TaltetorRepo(_connectionString).GetMimetoModuleIdByModuleName("Investigations");
                var investigation = await _investigationsRepo.GetInvestigationDetailsByIdAsync(orgId, investigationId, moduleId);
                if (investigation == null)
                {
                    response.Message = "Investigation not found for given id";
                    return response;
                }

                // Parse Raw Checks JSON dynamic payload
                if (!string.IsNullOrWhiteSpace(investigation.ConfigChecks))
                {
                    // Stored checks that fail to parse become an empty JArray rather than an
                    // error. The finally block clears the raw string in both cases, so the
                    // response carries only the parsed form.
                    try
                    {
                        investigation.ConfigChecksJson = JsonConvert.DeserializeObject<JToken>(investigation.ConfigChecks);
                    }
                    catch (JsonException)
                    {
                        investigation.ConfigChecksJson = new JArray();
                    }
                    finally
                    {
                        investigation.ConfigChecks = null;
                    }
                }

                // Parse Action Checks string into JToken
                if (!string.IsNullOrWhiteSpace(investigation.ActionChecksString) && investigation.ActionChecksString != "null")
                {
                    // The literal string "null" is skipped as well as blank values. When the
                    // action log does not parse as JSON, the raw string is returned in
                    // ActionChecks instead.
                    try
                    {
                        investigation.ActionChecks = JsonConvert.DeserializeObject<JToken>(investigation.ActionChecksString);
                    }
                    catch (JsonException)
                    {
                        investigation.ActionChecks = investigation.ActionChecksString;
                    }
                }

                int firModuleId = new TaltetorRepo(_connectionString).GetMimetoModuleIdByModuleName("FIR");
                // The FIR link is resolved through the module association between the two modules.
                // It can be null when no FIR is associated, and it is returned as FirId either
                // way.
                var associatedFirId = await _investigationsRepo.GetAssociatedFirIdAsync(orgId, investigationId, moduleId, firModuleId).ConfigureAwait(false);

                
                response.Status = ResponseStatus.Success;
                response.Message = "Investigation fetched successfully.";
                response.Data = new
                {
                    InvestigationDetails = investigation,
                    FirId = associatedFirId
                };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "GetInvestigationByIdAsync");
            }
            return response;
        }
        /// <summary>
        /// Lists investigations for the organisation using the caller's filter. The filter is
        /// narrowed to the user's accessible sites and categories, optional "pending with me" and
        /// "own records" limits, and org-local dates converted to UTC. Each row is then enriched
        /// with action checks, list-page checks, associated modules and pending-with names. The
        /// response starts as Success and is only changed to Error by the catch.
        /// </summary>
        public async Task<BaseResponse> GetInvestigationsAsync(int orgId, InvestigationListFilter filter)
        {
            var response = new BaseResponse(ResponseStatus.Success);
            try
            {
                // A null filter is replaced with a default filter, so the steps below can write to
                // it.
                if (filter == null)
                {
                    filter = new InvestigationListFilter();
                }

                // The organisation filter is always forced to the path organisation, whatever the
                // client sent.
                filter.OrgId = new List<int> { orgId };

                // An empty site filter means "all sites the user may access", not "all sites".
                // Explicitly sent site IDs are passed on as given.
                if (filter.SiteId == null || !filter.SiteId.Any())
                {
                    filter.SiteId = new IncidentsRepo(_connectionString).GetUserAccessibleSites(orgId, _currentUserDetails.CurentUserId);
                }
                var moduleId = new TaltetorRepo(_connectionString).GetMimetoModuleIdByModuleName("Investigations");
                // The requested categories are resolved against the categories the user may access
                // for this module, and the result replaces the filter value.
                filter.CategoryId = ResolveAccessibleModuleTypeIds(
                    _connectionString,
                    _currentUserDetails.CurentUserId,
                    orgId,
                    moduleId,
                    filter.CategoryId,
                    true);

                // Normalize date range filters to UTC (convert org-local date boundaries to UTC)
                var orgTimeZone = TimeZoneInfo.FindSystemTimeZoneById(
                    new OrganisationRepo(_conn).GetTimeZoneByOrgId(filter.OrgId.FirstOrDefault()));
                // Date bounds are converted once, here. Calling NormalizeDateFilterToUtc a second
                // time on the same filter would shift the bounds again.
                NormalizeDateFilterToUtc(filter, orgTimeZone);

                // When no investigation is pending with the user, a single -1 is used instead of
                // an empty list, so the filter is never left empty.
                if(filter.ShowPendingWithMe)
                {
                    var contextMimetoUserId = _currentUserDetails.CurentUserId;
                    var pendingWithMeIds = _investigationsRepo.GetPendingWithMeInvestigationIds(orgId, moduleId, contextMimetoUserId);
                    filter.PendingWithMeIds = pendingWithMeIds.Any() ? pendingWithMeIds : new List<int> { -1 };
                }

                var ownerMimetoUserId = _currentUserDetails.CurentUserId;
                // When the visibility rule for this user and module applies, results are limited
                // to records tied to the current user through ShowOwnUserId.
                if (VisibilityQueryHelper.ShouldApplyShowOwnFilter(_conn, orgId, ownerMimetoUserId, moduleId))
                {
                    filter.ShowOwnUserId = ownerMimetoUserId;
                }

                var investigations = await _investigationsRepo.GetInvestigationsAsync(orgId, filter, moduleId);

                // Normalize Action Checks for all investigations
                IncidentReporter.API.Helpers.ActionChecksHelper.NormalizeActionChecksOnList(
                    investigations?.Investigations,
                    x => x.ActionChecks,
                    (x, val) => x.ActionChecks = val);

                // The stored list-page checks string is parsed into the ListPageChecks property on
                // each row.
                IncidentReporter.API.Helpers.ListPageChecksHelper.ParseListPageChecksStringOnList(
                    investigations?.Investigations,
                    x => x.ListPageChecksString,
                    (x, val) => x.ListPageChecks = val);

                // Associations are fetched in one batched call for all IDs on the page.
                // Investigations without an entry in the map keep their AssociatedModules
                // unchanged.
                if (investigations.Investigations != null && investigations.Investigations.Count > 0)
                {
                    var investigationIds = new List<int>();
                    foreach (var investigation in investigations.Investigations)
                    {
                        investigationIds.Add(investigation.Id);
                    }

                    var associationsMap = await IncidentReporter.API.Helpers.ModuleAssociationHelper.GetAssociatedRecordsForListAsync(
                        _connectionString, orgId, moduleId, investigationIds, true);

                    foreach (var investigation in investigations.Investigations)
                    {
                        if (associationsMap.TryGetValue(investigation.Id, out var associated))
                        {
                            investigation.AssociatedModules = associated;
                        }
                    }
                }

                if (investigations.Investigations != null && investigations.Investigations.Count > 0)
                {
                    var investigationIds = investigations.Investigations.Select(i => i.Id).ToList();
                    // Pending-with names are also fetched in one call. Rows missing from the map
                    // get null rather than an empty value.
                    var pendingWithMap = _investigationsRepo.GetPendingWithNames(orgId, moduleId, investigationIds);
                    foreach (var investigation in investigations.Investigations)
                        investigation.PendingWith = pendingWithMap.TryGetValue(investigation.Id, out var names) ? names : null;
                }

                // Only the page of investigations and the total record count are returned; the
                // filter values set above are not echoed back.
                response.Data = new
                {
                    Investigations = investigations.Investigations,
                    RecordCount = investigations.RecordCount,
                };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "GetInvestigationsAsync");
            }
            return response;
        }

        /// <summary>
        /// Deletes an investigation after checking that the organisation exists and the record
        /// exists. The repository call runs in a transaction that commits only when it reports
        /// affected rows. No audit record, timer event or notification is produced on this path.
        /// </summary>
        public async Task<BaseResponse> DeleteInvestigationAsync(int orgId, int investigationId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            MySqlConnection conn = null; // Declare conn outside try block
            try
            {
                // validating org
                var validateOrg = await new OrganisationRepo(_connectionString).GetOrgById(orgId);
                if (validateOrg == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                var investigation = await _investigationsRepo.GetInvestigationByIdAsync(orgId, investigationId);
                if (investigation == null)
                {
                    response.Message = "Investigation not found for given id";
                    return response;
                }

                conn = new MySqlConnection(_connectionString);
                await conn.OpenAsync();
                using (var transaction = await conn.BeginTransactionAsync())
                {
                    // The current user's ID is passed with the delete call. Zero affected rows
                    // rolls back and returns Fail.
                    var rowsAffected = await _investigationsRepo.DeleteInvestigationAsync(investigation.Id, _currentUserDetails.CurentUserId, conn, transaction);
                    if (rowsAffected > 0)
                    {
                        transaction.Commit();
                        response.Status = ResponseStatus.Success;
                        response.Message = "Investigation deleted successfully.";
                    }
                    else
                    {
                        transaction.Rollback();
                        response.Message = "Failed to delete investigation.";
                    }
                }
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "DeleteInvestigationAsync");
            }
            finally
            {
                if (conn != null && conn.State == System.Data.ConnectionState.Open)
                {
                    await conn.CloseAsync();
                }
            }
            return response;
        }

        /// <summary>
        /// Builds an Excel file of every investigation matching the filter, uploads it to S3, and
        /// returns the relative path. Filter preparation mirrors the list endpoint, but pagination
        /// is turned off. An empty result returns Fail with "No records found." and produces no
        /// file.
        /// </summary>
        public async Task<BaseResponse> ExportInvestigationsAsync(int orgId, InvestigationListFilter filter)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // Like the list, the export fills SiteId with the user's accessible sites when it
                // is empty.
                if (filter == null) filter = new InvestigationListFilter();
                if (filter.SiteId == null || !filter.SiteId.Any())
                {
                    filter.SiteId = new IncidentsRepo(_connectionString).GetUserAccessibleSites(orgId, _currentUserDetails.CurentUserId);
                }

                // force orgId and disable pagination
                filter.OrgId = new List<int> { orgId };
                filter.PageNumber = 0;
                filter.PageLimit = 0;

                var moduleId = new TaltetorRepo(_connectionString).GetMimetoModuleIdByModuleName("Investigations");
                filter.CategoryId = ResolveAccessibleModuleTypeIds(
                    _connectionString,
                    _currentUserDetails.CurentUserId,
                    orgId,
                    moduleId,
                    filter.CategoryId,
                    true);

                // Normalize date range filters to UTC
                var orgRepo = new OrganisationRepo(_conn);
                // The organisation's time zone ID is kept, because it is used again to convert
                // each row's CreatedOn and the file-name timestamp into org-local time.
                var timeZoneId = orgRepo.GetTimeZoneByOrgId(orgId);
                var orgTimeZone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
                NormalizeDateFilterToUtc(filter, orgTimeZone);

                // get investigations list using repo (same as list endpoint)
                moduleId = new TaltetorRepo(_connectionString).GetMimetoModuleIdByModuleName("Investigations");

                // The same repository query as the list endpoint is used, so the export returns
                // the same records a user would see page by page, without the pending-with-me and
                // own-records limits.
                var dto = await _investigationsRepo.GetInvestigationsAsync(orgId, filter, moduleId);
                // A null list from the repository becomes an empty list, which the check below
                // reports as no records.
                var investigations = dto.Investigations ?? new List<InvestigationDbo>();

                // Get Associations for all investigations in list
                if (investigations != null && investigations.Count > 0)
                {
                    var investigationIds = new List<int>();
                    foreach (var investigation in investigations)
                    {
                        investigationIds.Add(investigation.Id);
                    }

                    var associationsMap = await IncidentReporter.API.Helpers.ModuleAssociationHelper.GetAssociatedRecordsForListAsync(
                        _connectionString, orgId, moduleId, investigationIds, true);

                    foreach (var investigation in investigations)
                    {
                        if (associationsMap.TryGetValue(investigation.Id, out var associated))
                        {
                            investigation.AssociatedModules = associated;
                        }
                    }
                }

                
                // The empty check comes after the association step, which is skipped for an empty
                // list, so an empty result makes no association call.
                if (investigations == null || investigations.Count == 0)
                {
                    response.Message = "No records found.";
                    return response;
                }

                // Build flattened export rows (one row per investigation, with comma-separated departments and associated incidents)
                var exportRows = new List<InvestigationExportRow>();
                // One flat row is built per investigation. Example: associated departments "Ops",
                // "Ops", "HR" become "Ops, HR". Both module names "Departments" and "Department"
                // count as departments, and duplicates are removed.
                foreach (var i in investigations)
                {
                    exportRows.Add(new InvestigationExportRow
                    {
                        InvestigationUid = i.InvestigationUid,
                        SiteName = i.LocationName,
                        CategoryName = i.CategoryName,
                        InvestigationState = i.InvestigationState,
                        CreatedByName = i.CreatedByName,
                        CreatedOn = TimeConverter.LocalTime(i.CreatedOn, timeZoneId),
                        Departments = string.Join(", ", i.AssociatedModules?
                                .Where(am => am.ModuleName == "Departments" || am.ModuleName == "Department")
                                .Select(am => am.RecordName)
                                .Distinct() ?? Enumerable.Empty<string>()),
                        AssociatedFirs = string.Join(", ", i.AssociatedModules?
                                .Where(am => am.ModuleName == "FIR")
                                .Select(am => am.RecordName)
                                .Distinct() ?? Enumerable.Empty<string>())
                    });
                }

                // The column order is fixed by ConvertInvestigationsToDataTable, not by the order
                // of properties on the export row.
                var dataTable = ConvertInvestigationsToDataTable(exportRows);

                // The file name is stamped with org-local time in the configured date format, so
                // repeated exports within the same formatted instant share a name.
                var orgLocalTime = TimeConverter.LocalTime(DateTime.UtcNow, timeZoneId);
                var exportsFolder = ConfigurationManager.AppSettings["INVESTIGATIONS_EXPORTS_FOLDER"];
                var exportFileDateFormat = ConfigurationManager.AppSettings["EXPORTED_FILE_DATE_FORMAT"];
                // Relative export folders are mapped to physical paths under the site root, and
                // the folder is created when it does not exist.
                var reportOutputFolder = HttpContext.Current.Server.MapPath(Path.Combine("~", exportsFolder));
                if (!Directory.Exists(reportOutputFolder))
                {
                    Directory.CreateDirectory(reportOutputFolder);
                }

                var primaryReportFileName = "Investigations_" + orgLocalTime.ToString(exportFileDateFormat);
                
                // construct file path and name for web socket, file access & S3 path
                var crashReportFileName = Path.Combine(exportsFolder, string.Format("{0}{1}", primaryReportFileName, ".xls"));
                // crashReportFileName stays relative and is used both as the S3 key and as the
                // returned FilePath. crashReportFile is the physical path the workbook is written
                // to.
                var crashReportFile = HttpContext.Current.Server.MapPath(Path.Combine("~", crashReportFileName));

                // create the report with data tables.
                ExcelHelper.WriteMultipleSheetsDataToExcel(
                    new KeyValuePair<string, DataTable>(primaryReportFileName, dataTable),
                    new Dictionary<string, DataTable>(),
                    crashReportFile);

                // The local file is uploaded after it is written. The response returns the
                // relative path only, not a URL.
                AttachmentsHelper.UploadFileToS3(crashReportFile, crashReportFileName);
                response.Status = ResponseStatus.Success;
                response.Data = new BaseResponseData
                {
                    ExportResponse = new ExportResponse
                    {
                        FilePath = crashReportFileName
                    }
                };
            }
            catch (Exception ex)
            {
                LogError(ex, null, "ExportInvestigationsAsync");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }

            return response;
        }

        /// <summary>
        /// Converts export rows into a DataTable with eight text columns in a fixed order. Null
        /// rows are skipped and null values become empty strings. An empty or null list returns a
        /// table with headers and no rows.
        /// </summary>
        private DataTable ConvertInvestigationsToDataTable(List<InvestigationExportRow> data)
        {
            var table = new DataTable();

            table.Columns.Add("UID");
            table.Columns.Add("Site");
            table.Columns.Add("Departments");
            table.Columns.Add("Category");
            table.Columns.Add("Status");
            table.Columns.Add("Created On");
            table.Columns.Add("Created By");
            table.Columns.Add("Associated Incident");

            if (data == null || data.Count == 0)
                return table;

            foreach (var i in data)
            {
                if (i == null) continue;

                var row = table.NewRow();

                row["UID"] = i.InvestigationUid ?? string.Empty;
                row["Site"] = i.SiteName ?? string.Empty;
                row["Category"] = i.CategoryName ?? string.Empty;
                row["Status"] = i.InvestigationState ?? string.Empty;
                // An unset CreatedOn shows as blank. Other values are formatted with a 12-hour
                // clock, for example 14:30 becomes "02:30 PM".
                row["Created On"] = i.CreatedOn != default(DateTime) ? i.CreatedOn.ToString("dd-MMM-yyyy hh:mm tt") : string.Empty;
                row["Created By"] = i.CreatedByName ?? string.Empty;
                row["Departments"] = i.Departments ?? string.Empty;
                row["Associated Incident"] = i.AssociatedFirs ?? string.Empty;

                table.Rows.Add(row);
            }
            return table;
        }

        /// <summary>
        /// Turns org-local calendar-day bounds into UTC instants, covering the whole start day and
        /// the whole end day. Example for an organisation at UTC+05:30: a start day D becomes D-1
        /// 18:30 UTC. An end day D becomes D 23:59:59.9999999 local, which is D 18:29:59.9999999
        /// UTC.
        /// </summary>
        private void NormalizeDateFilterToUtc(InvestigationListFilter filter, TimeZoneInfo orgTimeZone)
        {
            if (filter.StartDate.HasValue)
            {
                DateTime localStart = filter.StartDate.Value.Date;
                filter.StartDate = TimeZoneInfo.ConvertTimeToUtc(localStart, orgTimeZone);
            }

            if (filter.EndDate.HasValue)
            {
                DateTime localEnd = filter.EndDate.Value.Date;
                // Adding one day and subtracting one tick keeps the end bound inclusive of the
                // last moment of the end day, without reaching midnight of the next day.
                DateTime lastMoment = localEnd.AddDays(1).AddTicks(-1);
                filter.EndDate = TimeZoneInfo.ConvertTimeToUtc(lastMoment, orgTimeZone);
            }
        }

        /// <summary>
        /// Builds a single-investigation PDF, or another configured file type, and uploads it to
        /// S3. It gathers the details, the stored checks, the linked FIR's description, date and
        /// UID, associations, action trackers and transition history. It tries a JsReport render
        /// through PdfExportSwitchHelper and falls back to ExportInvestigationsPdfHelper when that
        /// returns false. Not-found cases here return status Error rather than Fail.
        /// </summary>
        public async Task<BaseResponse> ExportInvestigationPDFAsync(int orgId, int investigationId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var organisation = await new OrganisationRepo(_connectionString).GetOrgById(orgId).ConfigureAwait(false);
                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.Status = ResponseStatus.Error;
                    return response;
                }
                var orgBannerPath = organisation.OrganisationBanner ?? string.Empty;
                var orgName = organisation.OrganisationName;
                var alratecRepo = new TaltetorRepo(_connectionString);
                int investigationModuleId = alratecRepo.GetMimetoModuleIdByModuleName("Investigations");
                int firModuleId = alratecRepo.GetMimetoModuleIdByModuleName("FIR");
                var investigationDetails = await _investigationsRepo.GetInvestigationDetailsByIdAsync(orgId, investigationId, investigationModuleId).ConfigureAwait(false);
                if (investigationDetails == null)
                {
                    response.Message = "Investigation not found for given id";
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                // The raw checks are fetched separately and replace ConfigChecks, so every later
                // step uses the checks row as stored.
                string rawChecksStr = await _investigationsRepo.GetInvestigationChecksByInvestigationIdAsync(investigationId).ConfigureAwait(false);
                investigationDetails.ConfigChecks = rawChecksStr;

                // Parse Raw Checks JSON dynamic payload
                if (!string.IsNullOrWhiteSpace(investigationDetails.ConfigChecks))
                {
                    // This parse has no guard, so malformed stored checks throw into the outer
                    // catch and the export returns Error.
                    investigationDetails.ConfigChecksJson = JToken.Parse(investigationDetails.ConfigChecks);
                }

                var timeZone = new OrganisationRepo(_connectionString).GetTimeZoneByOrgId(orgId);

                var associatedFirId = await _investigationsRepo.GetAssociatedFirIdAsync(orgId, investigationId, investigationModuleId, firModuleId).ConfigureAwait(false);
                // FIR enrichment is optional and sits in its own try block. Any failure is logged
                // and the export continues without the FIR fields.
                if (associatedFirId.HasValue && associatedFirId.Value > 0)
                {
                    try
                    {
                        var firData = await new FirRepo(_connectionString)
                            .GetFirDetailsByIdAsync(orgId, firModuleId, associatedFirId.Value)
                            .ConfigureAwait(false);

                        if (firData != null)
                        {
                            if (!string.IsNullOrWhiteSpace(firData.ChecksString))
                            {
                                try
                                {
                                    var firChecksToken = JsonConvert.DeserializeObject<JToken>(firData.ChecksString);
                                    investigationDetails.IncidentDescription = GetDescriptionFromChecksInternal(firChecksToken);
                                }
                                catch (Exception ex)
                                {
                                    LogError(ex, null, "ExportInvestigationPDFAsync");
                                }
                            }

                            // The accident date is copied only when the FIR has a non-default
                            // timestamp. The FIR's UID replaces the existing one only when it is
                            // not null.
                            if (firData.FirTimestamp.HasValue && firData.FirTimestamp != default(DateTime))
                            {
                                investigationDetails.DateOfAccident = firData.FirTimestamp;
                            }
                            investigationDetails.FirUid = firData.Uid ?? investigationDetails.FirUid;
                        }
                    }
                    catch (Exception ex)
                    {
                        LogError(ex, null, "ExportInvestigationPDFAsync");
                    }
                }

                // Fetch associated modules for the investigation
                var associatedModulesMap = await IncidentReporter.API.Helpers.ModuleAssociationHelper.GetAssociatedRecordsForListAsync(
                    _connectionString,
                    orgId,
                    investigationModuleId,
                    new List<int> { investigationId },
                    false).ConfigureAwait(false);
                
                // The list starts empty, so the payload always carries an AssociatedModules array
                // even when the investigation has no associations.
                var associatedModules = new List<AssociatedModuleRecordDto>();
                if (associatedModulesMap.TryGetValue(investigationId, out var associated))
                {
                    associatedModules = associated;
                }
                investigationDetails.AssociatedModules = associatedModules;

                investigationDetails.UserIdNameMap = UserAssociationMapBuilder.BuildForConfigChecksJson(
                    investigationDetails.ConfigChecks,
                    _connectionString);

                // start generating PDF flow
                var exportData = new InvestigationExportDto
                {
                    InvestigationDetails = investigationDetails
                };
                // Single-record exports use a different folder setting from the list export.
                var exportsFolder = ConfigurationManager.AppSettings["INVESTIGATION_EXPORT_FOLDER"];
                // The file extension comes from the export configuration for this module and
                // category, so the output is not always a PDF.
                var extension = await JsReportPdfExportHelper.GetConfiguredFileExtensionAsync(
                    _connectionString, orgId, investigationModuleId, investigationDetails.CategoryId).ConfigureAwait(false);
                // Slashes in the UID are replaced so it can be used as a file name. Example:
                // "INV/AB/00012" becomes "INV_AB_00012".
                var relativePath = Path.Combine(
                    exportsFolder,
                    JsReportPdfExportHelper.BuildExportFileName(
                        "TELMEVO_Investigation_",
                        investigationDetails.InvestigationUid.Replace("/", "_"),
                        investigationDetails.CategoryName,
                        extension,
                        timeZone));
                var filePath = HttpContext.Current.Server.MapPath(Path.Combine("~", relativePath));
                var associatedActionTrackers = await JsReportPdfExportHelper.GetAssociatedActionTrackersAsync(
                    _connectionString,
                    orgId,
                    investigationId,
                    investigationModuleId).ConfigureAwait(false);
                var userIdNameMap = UserAssociationMapBuilder.BuildForConfigChecksJson(
                    investigationDetails.ConfigChecks,
                    _connectionString);
                // When the checks are missing or cannot be turned into a token, an empty object is
                // used, so the payload builders never receive null checks.
                var checksToken = InspectionV2JsReportPayloadBuilder.ToToken(investigationDetails.ConfigChecks) ?? new JObject();
                var moduleAssociationNameMap = await ModuleAssociationHelper
                    .GetAssociatedEntityNamesFromChecksAsync(_connectionString, checksToken)
                    .ConfigureAwait(false);
                var transitionHistoryJson = await _investigationsRepo.GetInvestigationTransitionHistoryAsync(investigationId).ConfigureAwait(false);
                // The payload is passed as a delegate, so it is only built if the helper calls it.
                // The delegate reads values gathered above and does no I/O of its own.
                var pdfGenerated = await PdfExportSwitchHelper.TryRenderPdfViaJsReportAsync(
                    _connectionString,
                    orgId,
                    investigationModuleId,
                    investigationDetails.CategoryId,
                    () =>
                    {
                        // The base fields use empty strings instead of nulls, and dates use the
                        // round-trip "o" format. A missing accident date becomes an empty string.
                        var payload = new JObject
                        {
                            ["Id"] = investigationDetails.Id,
                            ["Uid"] = investigationDetails.InvestigationUid ?? string.Empty,
                            ["OrganisationId"] = orgId,
                            ["OrganisationName"] = organisation.OrganisationName ?? string.Empty,
                            ["OrganisationBanner"] = organisation.OrganisationBanner ?? string.Empty,
                            ["SiteId"] = investigationDetails.SiteId,
                            ["SiteName"] = investigationDetails.LocationName ?? string.Empty,
                            ["CategoryId"] = investigationDetails.CategoryId,
                            ["CategoryName"] = investigationDetails.CategoryName ?? string.Empty,
                            ["StatusName"] = investigationDetails.InvestigationState ?? string.Empty,
                            ["CreatedOn"] = investigationDetails.CreatedOn.ToString("o"),
                            ["ModifiedOn"] = investigationDetails.ModifiedOn.ToString("o"),
                            ["FirUid"] = investigationDetails.FirUid ?? string.Empty,
                            ["IncidentDescription"] = investigationDetails.IncidentDescription ?? string.Empty,
                            ["DateOfAccident"] = investigationDetails.DateOfAccident.HasValue ? investigationDetails.DateOfAccident.Value.ToString("o") : string.Empty
                        };

                        var basePayload = JsReportNormaliser.BuildBasePayload(
                            "Investigations",
                            payload,
                            checksToken,
                            InspectionV2JsReportPayloadBuilder.ToToken(transitionHistoryJson),
                            InspectionV2JsReportPayloadBuilder.ToToken(investigationDetails.ActionChecksString),
                            timeZone,
                            userIdNameMap,
                            moduleAssociationNameMap);
                        // Associations, action trackers and media URL normalisation are applied to
                        // the built payload in that order, so media URLs inside the tracker data
                        // are normalised as well.
                        basePayload["AssociatedModules"] = JToken.FromObject(investigationDetails.AssociatedModules ?? new List<AssociatedModuleRecordDto>());
                        JsReportPdfExportHelper.ApplyAssociatedActionTracker(basePayload, associatedActionTrackers);
                        JsReportNormaliser.NormaliseMediaUrls(basePayload);

                        return Task.FromResult(basePayload);
                    },
                    filePath,
                    message => LogInfo(message, null, "ExportInvestigationPDFAsync"),
                    ex => LogError(ex, null, "ExportInvestigationPDFAsync")).ConfigureAwait(false);

                // When the JsReport path reports no output, the fallback renderer writes to the
                // same filePath, so the upload below does not depend on which renderer ran.
                if (!pdfGenerated)
                {
                    await ExportInvestigationsPdfHelper.ExportInvestigationPDFAsync(exportData, orgBannerPath, orgName, filePath, timeZone).ConfigureAwait(false);
                }

                AttachmentsHelper.UploadFileToS3(filePath, relativePath);
                response.Data = new BaseResponseData
                {
                    ExportResponse = new ExportResponse
                    {
                        FilePath = relativePath
                    }
                };
                response.Status = ResponseStatus.Success;
                response.Message = "Investigation PDR exported successfully";
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, "ExportInvestigationPDFAsync");
            }
            return response;
        }

        /// <summary>
        /// Builds the next UID from the organisation's "InvestigationsUIDFormatOptions" page flag.
        /// It joins the configured attribute values with the separator and appends a five-digit
        /// serial. The serial is one more than the highest serial among existing UIDs with the same
        /// prefix. A missing or invalid format, or an unknown attribute, throws
        /// InvalidOperationException.
        /// </summary>
        public async Task<string> GenerateInvestigationUidAsync(
    int orgId,
    InvestigationShortCodesDto shortCodes)
        {
            var configs = await new OrganisationRepo(_conn)
                .GetOrganisationPreferences(orgId);

            // PageFlags is a JSON list of objects. The first object that has the format key is
            // used, and any later duplicates are ignored.
            var formatConfig = JsonConvert.DeserializeObject<List<Dictionary<string, dynamic>>>(configs.PageFlags)
                .FirstOrDefault(p => p.ContainsKey("InvestigationsUIDFormatOptions"));

            if (formatConfig == null)
                throw new InvalidOperationException(
                    "UID format config for Investigation Report not found in organisation preferences.");

            // The value must deserialise as a JSON object. Any other shape makes the cast return
            // null, which the check below reports as an invalid format.
            var options = (formatConfig["InvestigationsUIDFormatOptions"] as JObject)
                ?.ToObject<InvestigationsUIDFormatOptions>();

            if (options == null || options.Attributes == null || !options.Attributes.Any())
                throw new InvalidOperationException(
                    "Investigation Report UID format is invalid or missing required attributes.");

            // A separator missing from the format defaults to "/".
            var separator = options.Separator ?? "/";
            var optionalAttributes = options.OptionalAttributes ?? new List<string>();

            var parts = new List<string>();

            foreach (var attribute in options.Attributes)
            {
                // Only SiteShortCode can be skipped, and only when it is listed as optional and
                // the site's short code is null or empty. Other optional attributes are still
                // added even when empty.
                if (optionalAttributes.Contains(attribute) && attribute == "SiteShortCode" && string.IsNullOrEmpty(shortCodes.SiteShortCode))
                    continue; // skip optional attribute

                switch (attribute)
                {
                    case "FiveDigitSerialNumber":
                        // last part is always serial, handled below
                        break;
                    case "INV_SSC":
                        // INV_SSC stands for "INV", "INC" for incident, cannot be modified from frontend
                        parts.Add("INV");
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
                        parts.Add(DateTime.UtcNow.Year.ToString().Substring(2)); // last 2 digits of year, e.g. "24"
                        break;
                    default:
                        // Any attribute name outside the six handled cases stops UID generation
                        // with an exception.
                        throw new InvalidOperationException("Unknown UID attribute found while generating Investigation Report UID.");
                }
            }

            // joining the saprator
            var basePrefix = string.Join(separator, parts);

            // All existing UIDs for the organisation are scanned in memory to find the highest
            // serial for this prefix.
            var allUids = await _investigationsRepo.GetExistingInvestigationsUidsAsync(orgId);

            var currentSerials = new List<int>();
            foreach (var existingUid in allUids)
            {
                // Check if this investigation belongs to this exact prefix
                var expectedPrefix = basePrefix + separator;
                // A UID counts only when it starts with the prefix plus a separator and the rest
                // parses as an integer. Example: for prefix "INV/AB", the UIDs "INV/AB/00007" and
                // "INV/AB/00012" give 7 and 12, while "INV/ABX/00099" does not match.
                if (existingUid.StartsWith(expectedPrefix))
                {
                    var serialStr = existingUid.Substring(expectedPrefix.Length);
                    if (int.TryParse(serialStr, out int parsedSerial))
                        currentSerials.Add(parsedSerial);
                }
            }

            // Continuing the example, the highest serial 12 gives 13, which becomes
            // "INV/AB/00013". D5 sets a minimum width, so serials above 99999 keep all their
            // digits.
            var nextSerial = currentSerials.Any() ? currentSerials.Max() + 1 : 1;
            parts.Add(nextSerial.ToString("D5"));
            return string.Join(separator, parts);
        }

        /// <summary>
        /// Builds the portal link to the investigation's edit page. It throws when the portal base
        /// URL setting is empty, which aborts the timer event inside its try block and propagates
        /// out of BuildInvestigationContextParamsAsync.
        /// </summary>
        private string GenerateInvestigationLink(int orgId, int investigationId)
        {
            var portalBaseUrl = PortalLinkHelper.PortalLink("TELMEVO_PORTAL_BASE_URL", orgId);
            if (string.IsNullOrWhiteSpace(portalBaseUrl))
            {
                throw new Exception("TELMEVO_PORTAL_BASE_URL is not configured.");
            }
            // A trailing slash on the configured base is trimmed, so the joined link never
            // contains a double slash.
            return $"{portalBaseUrl.TrimEnd('/')}/Organisations/{orgId}/investigation-v2/edit/{investigationId}";
        }

        /// <summary>
        /// GetValueFromAdditionalSettings returns "TELMEVO Team" whenever the settings are empty
        /// or the key is missing or not a string. Malformed JSON throws instead.
        /// </summary>
        private string GetValueFromAdditionalSettings(string additionalSettingsJson, string key)
        {
            if (!string.IsNullOrWhiteSpace(additionalSettingsJson))
            {
                // JObject.Parse also throws when the settings JSON is valid but its top level is
                // an array rather than an object.
                var json = JObject.Parse(additionalSettingsJson);
                var tokenAdminEmail = json?[key];
                if (tokenAdminEmail != null && tokenAdminEmail.Type == JTokenType.String)
                {
                    return tokenAdminEmail.ToString();
                }
            }
            return "TELMEVO Team";
        }

        /// <summary>
        /// Validates, in order, the organisation, the site within it, and the category for the
        /// Investigations module, and stops at the first failure with its message. A null site or
        /// category ID is looked up as 0. Organisation, site, category and module ID are filled in
        /// only on success.
        /// </summary>
        private async Task<InvestigationValidationContext> GetInvestigationValidationContextAsync(int orgId, int? siteId, int? categoryId)
        {
            var context = new InvestigationValidationContext { IsSuccess = false };

            var organisation = await new OrganisationRepo(_connectionString).GetOrgById(orgId).ConfigureAwait(false);
            if (organisation == null)
            {
                context.Message = "No Organisation found for given orgId";
                return context;
            }

            var site = new IncidentsRepo(_connectionString).GetLocationByOrgIdAndId(orgId, siteId ?? 0);
            if (site == null)
            {
                context.Message = "Site not found or inactive for given site Id";
                return context;
            }

            var moduleId = new TaltetorRepo(_connectionString).GetMimetoModuleIdByModuleName("Investigations");
            // The category is scoped by organisation and module, so a category that belongs to
            // another module fails here even when the ID exists.
            var category = await new CategoryConfigurationsRepo(_connectionString).GetCategoryConfigurationByIdAsync(orgId, moduleId, categoryId ?? 0).ConfigureAwait(false);
            if (category == null)
            {
                context.Message = "Investigations category not found by ID";
                return context;
            }

            context.IsSuccess = true;
            context.Organisation = organisation;
            context.Site = site;
            context.Category = category;
            context.ModuleId = moduleId;

            return context;
        }

        /// <summary>
        /// Builds the incident description and date text for notifications from the FIR associated
        /// with the investigation. It never throws: every failure is logged and leaves the relevant
        /// field as an empty string.
        /// </summary>
        private async Task<InvestigationNotificationContext> BuildInvestigationNotificationContextAsync(int orgId, int investigationId)
        {
            var result = new InvestigationNotificationContext
            {
                IncidentDescription = string.Empty,
                IncidentDateTime = string.Empty
            };
            try
            {
                var taltetorRepo = new TaltetorRepo(_connectionString);
                var firModuleId = taltetorRepo.GetMimetoModuleIdByModuleName("FIR");
                int investigationModuleId = taltetorRepo.GetMimetoModuleIdByModuleName("Investigations");
                var firId = await _investigationsRepo.GetAssociatedFirIdAsync(orgId, investigationId, investigationModuleId, firModuleId).ConfigureAwait(false);
                // No associated FIR, or a non-positive ID, returns both fields empty.
                if (!firId.HasValue || firId <= 0)
                    return result;

                var firRepo = new FirRepo(_connectionString);
                var firData = await firRepo.GetFirDetailsByIdAsync(orgId, firModuleId, firId.Value).ConfigureAwait(false);
                if (firData == null)
                    return result;
                // Extract incident description and datetime from FIR checks
                if (!string.IsNullOrWhiteSpace(firData.ChecksString))
                {
                    try
                    {
                        var checksToken = JsonConvert.DeserializeObject<JToken>(firData.ChecksString);
                        result.IncidentDescription = GetDescriptionFromChecksInternal(checksToken);
                    }
                    catch (Exception ex)
                    {
                        LogError(ex, null, "BuildInvestigationNotificationContextAsync");
                    }
                }

                // The FIR timestamp is treated as UTC and converted to the organisation's zone. If
                // the zone is blank or the conversion fails, the UTC value is formatted instead,
                // for example 14:30 as "02:30 PM".
                if (firData.FirTimestamp.HasValue && firData.FirTimestamp.Value != default(DateTime))
                {
                    var localTime = firData.FirTimestamp.Value;
                    try
                    {
                        var timezone = new OrganisationRepo(_connectionString).GetTimeZoneByOrgId(orgId);
                        if (!string.IsNullOrEmpty(timezone))
                        {
                            var tz = TimeZoneInfo.FindSystemTimeZoneById(timezone);
                            localTime = TimeZoneInfo.ConvertTimeFromUtc(localTime, tz);
                        }
                    }
                    catch (Exception ex)
                    {
                        LogError(ex, null, "BuildInvestigationNotificationContextAsync");
                    }
                    result.IncidentDateTime = localTime.ToString("dd-MMM-yyyy hh:mm tt");
                }
            }
            catch (Exception ex)
            {
                LogError(ex, null, "BuildInvestigationNotificationContextAsync");
            }
            return result;
        }


        /// <summary>
        /// Returns the first answer whose check name matches one of four description labels,
        /// ignoring case, searching the sections in order. When no label matches, it falls back to
        /// a top-level "Description" value. A non-object token, no match, or any exception returns
        /// an empty string.
        /// </summary>
        private string GetDescriptionFromChecksInternal(JToken checksToken)
        {
            if (checksToken == null) return string.Empty;
            try
            {
                var checksObj = checksToken as JObject;
                if (checksObj != null && checksObj.ContainsKey("Sections"))
                {
                    var sections = checksObj["Sections"] as JArray;
                    if (sections != null)
                    {
                        foreach (var section in sections)
                        {
                            // Sections without a Checks array are skipped. The first matching
                            // check across all sections wins, even if its value is empty.
                            var subChecks = section["Checks"] as JArray;
                            if (subChecks != null)
                            {
                                foreach (var subCheck in subChecks)
                                {
                                    var checkName = subCheck["Check"]?.ToString();
                                    if (checkName != null)
                                    {
                                        if (checkName.Equals("Fir Description", StringComparison.OrdinalIgnoreCase) ||
                                            checkName.Equals("Incident description", StringComparison.OrdinalIgnoreCase) ||
                                            checkName.Equals("Short Description of Incident", StringComparison.OrdinalIgnoreCase) ||
                                            checkName.Equals("Description of incident", StringComparison.OrdinalIgnoreCase))
                                        {
                                            return subCheck["Value"]?.ToString() ?? string.Empty;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                if (checksObj != null && checksObj.ContainsKey("Description"))
                {
                    return checksObj["Description"]?.ToString() ?? string.Empty;
                }
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetDescriptionFromChecksInternal");
            }
            return string.Empty;
        }

        /// <summary>
        /// Parses stored checks for the update fallback. It returns null for blank input and for
        /// malformed JSON, logging the latter, so the caller never throws on bad stored data.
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
                LogError(ex, null, "ParseStoredChecks");
                return null;
            }
        }

        /// <summary>
        /// Publishes a timer-engine event for the investigation in the background. The event type
        /// is "RecordCreated" from create, and the new state name or "record_updated" from update.
        /// All failures, including a missing portal link setting, are logged and never reach the
        /// caller.
        /// </summary>
        private void PublishInvestigationTimerEvent(
            int orgId,
            int moduleId,
            InvestigationDbo investigation,
            JToken checks,
            string triggerEvent,
            DateTime eventTimeUtc,
            int requestedBy,
            IDictionary<string, List<int>> actorContext,
            string siteName,
            string timezone)
        {
            try
            {
                if (investigation == null)
                {
                    return;
                }

                // The source payload starts from the checks, state, event and actor context. The
                // extra fields added below let timer templates show the ID, UID, site, description
                // and link without a further lookup.
                var sourcePayload = TimerEngineHelper.CreateChecksSourcePayload(
                    "Investigations",
                    investigation.InvestigationState,
                    triggerEvent,
                    checks,
                    actorContext);
                sourcePayload["investigationId"] = investigation.Id;
                sourcePayload["uid"] = investigation.InvestigationUid ?? string.Empty;
                sourcePayload["siteName"] = siteName ?? string.Empty;
                sourcePayload["description"] = this.GetDescriptionFromChecksInternal(checks);
                sourcePayload["viewLink"] = this.GenerateInvestigationLink(orgId, investigation.Id);

                TimerEngineHelper.PublishChecksEventInBackground(
                    orgId,
                    moduleId,
                    investigation.Id,
                    investigation.InvestigationUid,
                    triggerEvent,
                    investigation.InvestigationStateTypeId,
                    investigation.CategoryId,
                    investigation.SiteId,
                    eventTimeUtc,
                    timezone,
                    requestedBy,
                    sourcePayload);
            }
            catch (Exception ex)
            {
                this.LogError(ex, null, "PublishInvestigationTimerEvent");
            }
        }
        /// <summary>
        /// Sends the notification requests to the NSQ topic named in configuration. A missing topic
        /// throws, and because callers reach this after their commit, the request is then reported
        /// as Error even though the record was saved.
        /// </summary>
        private async Task PushInvestigationNotificationToNsqAsync(List<NotificationOrchestratorRequestDto> notificationRequests)
        {
            var topicName = System.Configuration.ConfigurationManager.AppSettings["NOTIFICATIONS_ORCHESTRATOR_TOPIC_NAME"];
            if (string.IsNullOrWhiteSpace(topicName))
            {
                // This should throw an exception on local devs if its not configured
                throw new InvalidOperationException("Configuration key 'NOTIFICATIONS_ORCHESTRATOR_TOPIC_NAME' is missing or empty. NSQ publish cannot proceed.");
            }
            NsqHelper.AddToNSQ(notificationRequests, topicName, false);
        }

        /// <summary>
        /// Builds the six string parameters shared by the notification context and the entity
        /// context. GenerateInvestigationLink can throw here when the portal base URL is not
        /// configured, and that exception reaches the caller's catch.
        /// </summary>
        private async Task<Dictionary<string, string>> BuildInvestigationContextParamsAsync(int orgId, int investigationId, string emailFooter, InvestigationNotificationContext notificationContext)
        {
            return new Dictionary<string, string>
            {
                { "investigationId", investigationId.ToString() },
                { "orgId", orgId.ToString() },
                { "viewLink", GenerateInvestigationLink(orgId, investigationId) },
                { "emailFooter", emailFooter },
                { "incidentDescription", notificationContext.IncidentDescription },
                { "incidentDateTime", notificationContext.IncidentDateTime }
            };
        }
    }
}

/*
 * Creates, updates, reads, lists, soft-deletes and exports Health V2 records, and each public
 * method returns a BaseResponse instead of throwing. Write methods check the request, site,
 * category and workflow first. Only then do they open the shared MySQL connection and run the
 * record, checks, audit and association writes in one transaction. Trigger and notification events
 * are published only after commit. Every repository built on _conn shares one connection, which
 * write methods open just before BeginTransaction and close in their finally blocks. List and
 * export queries are narrowed to the caller's accessible sites and categories before they reach
 * the repository.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Web.Hosting;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
using IncidentReporter.DAL.Models.DTOs.HealthV2;
using IncidentReporter.DAL.Models.DTOs.ModuleTrigger;
using IncidentReporter.DAL.Models.DTOs.NotificationOrchestrator;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.API.BLL
{
    /// <summary>
    /// Holds per-request state: the caller's identity and one MySQL connection are fixed at
    /// construction, so every call on an instance shares that connection's open or closed state.
    /// </summary>
    public class HealthV2Bll : BaseBLL
    {
        /// <summary>
        /// Supplies CurentUserId, which is used for authorisation, the created and modified fields,
        /// audit entries and site and category scoping.
        /// </summary>
        private readonly RequestParams _currentUserDetails;
        /// <summary>
        /// Kept alongside _conn for repositories and helpers that are built from the string rather
        /// than the shared connection, such as some user lookups, trigger-config checks and
        /// association lookups.
        /// </summary>
        private readonly string _connectionString;
        /// <summary>
        /// Shared by _healthV2Repo and by the repositories created inside each method. It is opened
        /// explicitly only around transactions and closed again in each write method's finally
        /// block.
        /// </summary>
        private readonly MySqlConnection _conn;
        /// <summary>
        /// Built on _conn, so its calls that take a transaction run on the same connection that
        /// BeginTransaction opened.
        /// </summary>
        private readonly HealthV2Repo _healthV2Repo;

        /// <summary>
        /// Creates the connection object without opening it.
        /// </summary>
        public HealthV2Bll(string connectionString, RequestParams currentUserDetails)
        {
            _currentUserDetails = currentUserDetails;
            _connectionString = connectionString;
            _conn = new MySqlConnection(connectionString);
            _healthV2Repo = new HealthV2Repo(_conn);
        }

        #region Public Methods

        /// <summary>
        /// Checks run in a fixed order and the method returns on the first failure: payload, module
        /// id, site, category, creation role, start trigger, initial workflow state, then category
        /// short code. The connection is opened and the transaction begun only after the UID and
        /// every model are ready, so no lookup runs inside the transaction. The health row, its
        /// checks row and the association sync share the transaction. The trigger event is
        /// published after commit, and a failure there is only logged. On success the new id is
        /// returned in Data.
        /// </summary>
        public async Task<BaseResponse> CreateHealthV2Async(int orgId, CreateHealthV2RequestDto request)
        {
            // Starts as Fail. Some early exits below keep that status instead of switching to
            // Error, such as a missing start trigger, a failed workflow initialisation or a failed
            // association sync.
            var response = new BaseResponse(ResponseStatus.Fail);
            // Stays null until BeginTransaction, so the catch block's conditional rollback is
            // skipped for failures that happen before the transaction exists.
            MySqlTransaction transaction = null;
            // Read before the first await, because HttpContext.Current is tied to the request
            // thread and continuations after ConfigureAwait(false) may run where it is null.
            var referrerUrl = HttpContext.Current?.Request?.UrlReferrer?.ToString();

            try
            {
                if (request == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Invalid request payload. Missing required fields.";
                    return response;
                }

                var mimetoRepo = new TaltetorRepo(_conn);
                // The module id is used by the category, workflow, association, audit and trigger
                // steps below. Zero or a negative value means the module lookup failed.
                var moduleId = mimetoRepo.GetMimetoModuleIdByModuleName("Health V2");
                if (moduleId <= 0)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Health V2 module not found.";
                    return response;
                }

                var siteRepo = new IncidentsRepo(_conn);
                var location = siteRepo.GetLocationByOrgIdAndId(orgId, request.SiteId);

                if (location == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Site not found or inactive for given site Id";
                    return response;
                }

                // An empty result means no valid category matched this organisation, category id
                // and module, so creation stops.
                var categories = await _healthV2Repo.GetValidHealthV2CategoryIdsAsync(orgId, request.CategoryId, moduleId).ConfigureAwait(false);
                if (!categories.Any())
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Category configuration not found by ID";
                    return response;
                }

                // Role gate read from the organisation's PageFlags. See
                // IsRoleAllowedToCreateHealthV2Async for the cases where everyone is allowed.
                var isAuthorized = await IsRoleAllowedToCreateHealthV2Async(orgId, moduleId).ConfigureAwait(false);
                if (!isAuthorized)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "You are not authorized to create health.";
                    return response;
                }

                var organisationRepo = new OrganisationRepo(_conn);
                // Only its short code is used, through a null-conditional, so a missing
                // organisation does not stop creation here; it just leaves that UID part null.
                var organisation = await organisationRepo.GetOrgById(orgId).ConfigureAwait(false);

                // The start trigger names the workflow's entry transition. Without it no initial
                // state can be resolved, and the status stays Fail.
                if (string.IsNullOrWhiteSpace(request.StartTrigger))
                {
                    response.Message = "Start trigger for record is not found.";
                    return response;
                }

                // Dimensions are derived from the category id alone. Update makes the same call,
                // so both paths resolve the workflow against the same dimensions.
                var dimensions = EntityStateWorkflowHandler.GetWorkflowDimensions(request.CategoryId);
                // Only roles that carry a MimetoRoleId are kept. The same list feeds workflow
                // initialisation and the audit history below.
                var createUserRoles = new UsersRepo(_conn)
                    .GetUserMimetoRoleByUserIdOrgId(_currentUserDetails.CurentUserId, orgId)
                    .Where(x => x.MimetoRoleId.HasValue)
                    .Select(x => x.MimetoRoleId.Value)
                    .ToList();
                var workflowHandler = new EntityStateWorkflowHandler();
                // Resolves the initial state from the start trigger, the dimensions and the user's
                // roles. It also returns the action that becomes the first action-checks entry.
                var initializeWorkflowState = await workflowHandler
                    .InitializeWorkflowStateAsync(orgId, moduleId, new InitializeWorkflowStateRequestDto()
                    {
                        Dimensions = dimensions,
                        StartTriggerName = request.StartTrigger,
                        User = new UserContextDto { UserId = _currentUserDetails.CurentUserId, Roles = createUserRoles }
                    })
                    .ConfigureAwait(false);

                if (!initializeWorkflowState.IsSuccess)
                {
                    response.Message = initializeWorkflowState.ErrorMessage;
                    return response;
                }

                // A successful result can still lack a state type. The insert model reads
                // StateTypeId.Value below, so that case is rejected first.
                if (initializeWorkflowState.StateTypeId == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Unable to find any valid initial workflow state for the given organisation and module";
                    return response;
                }

                // The category short code is the one UID part that must be present; the
                // organisation and site codes may be null.
                var healthCategoryShortCode = await _healthV2Repo
                    .GetHealthV2CategoryShortCodeByIdAsync(orgId, request.CategoryId, moduleId)
                    .ConfigureAwait(false);
                if (string.IsNullOrEmpty(healthCategoryShortCode))
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Health V2 category short code not found.";
                    return response;
                }

                var shortCodes = new HealthV2ShortCodesDto
                {
                    OrganisationShortCode = organisation?.OrganisationShortCode,
                    SiteShortCode = location?.SiteShortCode,
                    CategoryShortCode = healthCategoryShortCode
                };

                // Generated before the transaction opens, from the UIDs already stored. See
                // GenerateHealthV2UidAsync for how the serial is chosen.
                var generatedUid = await GenerateHealthV2UidAsync(orgId, shortCodes).ConfigureAwait(false);
                var currentXUserId = _currentUserDetails.CurentUserId;
                // One timestamp is shared by CreatedOn and ModifiedOn on both the record and its
                // checks row, so the values match exactly.
                var utcNow = DateTime.UtcNow;
                var insertModel = new HealthV2Dbo
                {
                    Uid = generatedUid,
                    OrganisationId = orgId,
                    SiteId = request.SiteId,
                    CategoryId = request.CategoryId,
                    HealthState = initializeWorkflowState.StateName,
                    HealthStateTypeId = initializeWorkflowState.StateTypeId.Value,
                    CreatedOn = utcNow,
                    ModifiedOn = utcNow,
                    CreatedBy = currentXUserId,
                    ModifiedBy = currentXUserId,
                    Status = RecordStatus.Active
                };

                var userRepo = new UsersRepo(_connectionString);
                var transitionUserAuditLog = await userRepo.GetUserDetailsAsync(_currentUserDetails.CurentUserId, orgId).ConfigureAwait(false);
                var userMimetoRoleIds = createUserRoles;
                // Only the first MIMETO role is written to the audit history, even when the user
                // holds several. With no roles the value is null.
                var transitionUserMimetoRoleId = userMimetoRoleIds.Any() ? userMimetoRoleIds.First() : (int?)null;
                // Location data is extracted from the submitted checks for the transition history.
                // request.Checks may be null at this point.
                var locationPayload = GeoHelper.ExtractLocationFromChecks(request.Checks);

                // WorkflowStateId is left null, and the trigger is recorded as the literal Create
                // rather than the start trigger name.
                var transitionHistory = new AuditLogTransitionHistoryDbo
                {
                    StateName = initializeWorkflowState.StateName,
                    WorkflowStateId = null,
                    StateTypeId = initializeWorkflowState.StateTypeId,
                    Trigger = "Create",
                    UserId = _currentUserDetails.CurentUserId,
                    UserName = transitionUserAuditLog?.DisplayName,
                    UserMimetoRoleId = transitionUserMimetoRoleId,
                    TransitionedAt = DateTime.UtcNow,
                    CreatedByPicture = transitionUserAuditLog?.Photo,
                    Location = locationPayload
                };

                // Opened explicitly because BeginTransaction needs an open connection. The finally
                // block closes it on every path.
                _conn.Open();
                transaction = _conn.BeginTransaction();

                // A non-positive id is treated as a failed insert, and the transaction is rolled
                // back before anything else is written.
                int insertedHealthV2Id = await _healthV2Repo.InsertHealthV2Async(insertModel, transaction).ConfigureAwait(false);
                if (insertedHealthV2Id <= 0)
                {
                    transaction.Rollback();
                    response.Status = ResponseStatus.Error;
                    response.Message = "Failed to create Health V2 record.";
                    return response;
                }

                // Without checks, no checks row, action-checks history or QR update is written,
                // and the audit record stores null Checks.
                if (request.Checks != null)
                {
                    // The subdomain and the referrer URL captured earlier let the QR helper build
                    // a link to the new record's edit view.
                    var subDomain = await new OrganisationRepo(_conn).GetSubDomainByOrgIdAsync(orgId).ConfigureAwait(false);
                    // Runs before request.Checks is serialised below, so anything it changes in
                    // the token ends up in the stored JSON and in the audit record.
                    new Utils().UpdateQrCodePath(
                        request.Checks,
                        "Health",
                        insertedHealthV2Id,
                        $"/#/health-v2/edit-health-v2/{insertedHealthV2Id}?dlType=viewRecord&orgId={orgId}",
                        subDomain,
                        referrerUrl);

                    // The existing action checks argument is null because a new record has no
                    // earlier history. The entry records who performed the initial state action,
                    // and when.
                    var insertActionChecksJson = ActionChecksHelper.AppendAction(null, request.Checks, null, new ActionCheckEntryDto
                    {
                        UserId = currentXUserId,
                        UserName = transitionUserAuditLog?.DisplayName,
                        StateName = initializeWorkflowState.StateName,
                        DynamicActor = initializeWorkflowState.RecordedAction?.DynamicActorKey,
                        TimestampUtc = utcNow,
                        ActionType = initializeWorkflowState.RecordedAction?.ActionType,
                        TransitionId = initializeWorkflowState.RecordedAction?.TransitionId,
                        Trigger = initializeWorkflowState.RecordedAction?.Trigger,
                        MatchedRuleId = initializeWorkflowState.RecordedAction?.MatchedRuleId,
                        StageOrder = initializeWorkflowState.RecordedAction?.StageOrder,
                        IsFinalizingAction = initializeWorkflowState.RecordedAction?.IsFinalizingAction,
                        GroupKey = initializeWorkflowState.RecordedAction?.GroupKey,
                        Comments = initializeWorkflowState.RecordedAction?.Comments,
                        ActedOn = initializeWorkflowState.RecordedAction?.ActedOn
                    });
                    // Builds a reduced copy of the checks for list pages, stored next to the full
                    // JSON.
                    var insertListPageChecksJson = ListPageChecksHelper.BuildListPageChecksJson(request.Checks);
                    // Checks are stored as compact JSON (Formatting.None) and share the record's
                    // timestamp and user fields.
                    var checksDbo = new HealthV2ChecksDbo
                    {
                        HealthV2Id = insertedHealthV2Id,
                        OrganisationId = orgId,
                        Checks = request.Checks.ToString(Formatting.None),
                        ActionChecks = insertActionChecksJson,
                        ListPageChecks = insertListPageChecksJson,
                        CreatedOn = utcNow,
                        ModifiedOn = utcNow,
                        CreatedBy = currentXUserId,
                        ModifiedBy = currentXUserId,
                        Status = RecordStatus.Active
                    };
                    await _healthV2Repo.InsertHealthV2ChecksAsync(checksDbo, transaction).ConfigureAwait(false);
                }

                var auditLogRepo = new AuditLogHistoryRepo(_conn);
                var auditLogRecord = new AuditLogRecordsDbo
                {
                    ModuleId = moduleId,
                    EntityId = insertedHealthV2Id,
                    OrganisationId = orgId,
                    OldValue = null,
                    NewValue = new AuditLogHealthV2Dbo
                    {
                        Checks = request.Checks
                    },
                    CreatedBy = _currentUserDetails.CurentUserId,
                    CreatedByName = transitionUserAuditLog?.DisplayName,
                    CreatedOn = DateTime.UtcNow,
                    TransitionHistoryData = transitionHistory
                };

                // Records the creation with OldValue null and the initial state transition
                // attached as TransitionHistoryData.
                await auditLogRepo.InsertAuditLogRecordAsync(auditLogRecord).ConfigureAwait(false);

                // On create no existing links are compared (isUpdate: false).
                // Update passes true instead.
                var assocSynced = await ModuleAssociationHelper.SyncAssociationsAsync(
                    _conn, transaction, orgId, moduleId, insertedHealthV2Id,
                    categoryId: request.CategoryId, sectionsJson: request.Checks, currentUserId: currentXUserId, isUpdate: false).ConfigureAwait(false);
                // A failed sync rolls back the health and checks inserts, and the status stays
                // Fail.
                if (!assocSynced)
                {
                    transaction.Rollback();
                    response.Message = "Failed to sync module associations.";
                    return response;
                }

                // Everything after commit is best effort: the record exists even if publishing the
                // trigger fails.
                transaction.Commit();

                // Has its own catch, so a trigger failure is only logged and the create still
                // reports success.
                try
                {
                    // The event is published only when an active record_updated trigger is
                    // configured for this module and category. Creation reuses that event name,
                    // with PreviousStateTypeId null.
                    var hasTriggerConfig = await new ModuleTriggerConfigsRepo(_connectionString)
                        .HasActiveTriggerConfigAsync(orgId, moduleId, "record_updated", request.CategoryId)
                        .ConfigureAwait(false);
                    if (hasTriggerConfig)
                    {
                        ModuleTriggerHelper.PublishTriggerEvent(new ModuleTriggerEventDto
                        {
                            OrgId = orgId,
                            SourceModuleId = moduleId,
                            SourceRecordId = insertedHealthV2Id,
                            TriggerEvent = "record_updated",
                            CurrentUserId = currentXUserId,
                            PreviousStateTypeId = null,
                            NewStateTypeId = initializeWorkflowState.StateTypeId,
                            SourceModuleTypeId = request.CategoryId,
                            SourceChecksJson = request.Checks?.ToString(Formatting.None),
                            SourceDbColumns = ModuleTriggerHelper.ExtractDbColumns(insertModel)
                        });
                    }
                }
                catch (Exception exNsq)
                {
                    LogError(exNsq, null, "CreateHealthV2Async");
                }

                response.Status = ResponseStatus.Success;
                response.Message = "Health V2 created successfully.";
                response.Data = new { healthId = insertedHealthV2Id };
            }
            catch (Exception exception)
            {
                // Rolls back only when a transaction exists; earlier failures have nothing to
                // undo.
                transaction?.Rollback();
                LogError(exception, null, "CreateHealthV2Async");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            finally
            {
                // Closes only if the connection is open, because the early validation returns
                // never open it.
                if (_conn.State == ConnectionState.Open)
                {
                    _conn.Close();
                }
            }

            return response;
        }

        /// <summary>
        /// Runs the workflow transition named by request.Trigger before any transaction. It then
        /// updates the record, replaces its checks row, syncs associations and writes an audit
        /// record with old and new checks, all in one transaction. After commit it pushes workflow
        /// notifications to NSQ and publishes a record_updated trigger event. Site and category
        /// come from the request and overwrite the stored values.
        /// </summary>
        public async Task<BaseResponse> UpdateHealthV2ByIdAsync(int orgId, int healthId, UpdateHealthV2RequestDto request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction transaction = null;

            try
            {
                if (request == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Invalid request payload. Missing required fields.";
                    return response;
                }

                var mimetoRepo = new TaltetorRepo(_conn);
                var moduleId = mimetoRepo.GetMimetoModuleIdByModuleName("Health V2");
                if (moduleId <= 0)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Health V2 module not found.";
                    return response;
                }

                // Loaded as the database model so it can be changed in place and written back by
                // UpdateHealthV2Async.
                var existingHealth = await _healthV2Repo.GetHealthV2RecordByIdAsync(orgId, healthId).ConfigureAwait(false);
                if (existingHealth == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "No Health V2 record found for given ID.";
                    return response;
                }

                // May be null when the record has no active checks row. Every later use goes
                // through a null-conditional.
                var existingChecksDbo = await _healthV2Repo.GetHealthV2ChecksAsync(healthId).ConfigureAwait(false);

                var siteRepo = new IncidentsRepo(_conn);
                var location = siteRepo.GetLocationByOrgIdAndId(orgId, request.SiteId);
                if (location == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Site not found or inactive for given site Id";
                    return response;
                }

                var categories = await _healthV2Repo.GetValidHealthV2CategoryIdsAsync(orgId, request.CategoryId, moduleId).ConfigureAwait(false);
                if (!categories.Any())
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Category configuration not found by ID";
                    return response;
                }

                var dimensions = EntityStateWorkflowHandler.GetWorkflowDimensions(request.CategoryId);
                // Actions already recorded in the stored action checks are passed to the workflow
                // handler, together with the creator's id and the actor context.
                var actionsTakenByActors = ActionChecksHelper.ExtractActionsTaken(existingChecksDbo?.ActionChecks);
                var actorUserMimetoRoleIds = new UsersRepo(_conn)
                    .GetUserMimetoRoleByUserIdOrgId(_currentUserDetails.CurentUserId, orgId)
                    .Where(x => x.MimetoRoleId.HasValue)
                    .Select(x => x.MimetoRoleId.Value)
                    .ToList();
                var workflowHandler = new EntityStateWorkflowHandler();
                // The response object is passed in, so the handler can write its own status and
                // message into it when the transition is refused.
                var transitionResult = await workflowHandler
                    .ExecuteWorkflowTransitionAsync(
                        orgId,
                        moduleId,
                        existingHealth.Id,
                        existingHealth.HealthState,
                        _currentUserDetails.CurentUserId,
                        actorUserMimetoRoleIds,
                        existingHealth.CreatedBy,
                        request.Trigger,
                        request.Comments,
                        response,
                        actionsTakenByActors,
                        dimensions,
                        request.ActorContext)
                    .ConfigureAwait(false);

                // Returns without setting anything, which leaves whatever the workflow handler
                // wrote into response.
                if (!transitionResult.IsSuccess)
                {
                    return response;
                }

                // A state change without a state type id cannot be stored, so it is reported as an
                // unexpected error before anything is written.
                if (transitionResult.IsEntityStateChanged && transitionResult.NewStateTypeId == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "An unexpected error occurred.";
                    return response;
                }

                // Captured before the state may be overwritten below, for PreviousStateTypeId in
                // the trigger event.
                var previousStateTypeId = existingHealth.HealthStateTypeId;

                existingHealth.SiteId = request.SiteId;
                existingHealth.CategoryId = request.CategoryId;

                existingHealth.ModifiedOn = DateTime.UtcNow;
                existingHealth.ModifiedBy = _currentUserDetails.CurentUserId;

                // When the trigger does not change the state, HealthState and HealthStateTypeId
                // keep their stored values, and only site, category and the modified fields
                // change.
                if (transitionResult.IsEntityStateChanged)
                {
                    existingHealth.HealthState = transitionResult.NewState;
                    existingHealth.HealthStateTypeId = transitionResult.NewStateTypeId.Value;
                }

                var currentUserId = _currentUserDetails.CurentUserId;
                var utcNow = DateTime.UtcNow;
                var userRepo = new UsersRepo(_connectionString);
                var transitionUserAuditLog = await userRepo.GetUserDetailsAsync(_currentUserDetails.CurentUserId, orgId).ConfigureAwait(false);
                // After the assignment above, both branches give the same name. The ternary keeps
                // the choice explicit for the unchanged-state case.
                var resolvedStateName = transitionResult.IsEntityStateChanged ? transitionResult.NewState : existingHealth.HealthState;
                // Appends to the previously stored action checks. With no earlier checks row the
                // first argument is null, and the history starts from this entry.
                var actionChecksJson = ActionChecksHelper.AppendAction(
                    existingChecksDbo?.ActionChecks,
                    request.Checks,
                    request.ActorContext,
                    new ActionCheckEntryDto
                    {
                        UserId = currentUserId,
                        UserName = transitionUserAuditLog?.DisplayName,
                        StateName = resolvedStateName,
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

                // Opened only now; the transition and the lookups above all ran before the
                // transaction began.
                _conn.Open();
                transaction = _conn.BeginTransaction();

                // Zero affected rows means nothing was updated, so the transaction is rolled back.
                var updateHealthV2Count = await _healthV2Repo.UpdateHealthV2Async(existingHealth, transaction).ConfigureAwait(false);
                if (updateHealthV2Count <= 0)
                {
                    transaction.Rollback();
                    response.Status = ResponseStatus.Error;
                    response.Message = "Failed to update Health V2 record.";
                    return response;
                }

                // Every existing checks row is soft-deleted before the new one is inserted, so at
                // most one active row remains. When request.Checks is null, the record is left
                // with no active checks row.
                await _healthV2Repo.SoftDeleteHealthV2ChecksByHealthIdAsync(healthId, currentUserId, transaction).ConfigureAwait(false);

                if (request.Checks != null)
                {
                    var checksDbo = new HealthV2ChecksDbo
                    {
                        HealthV2Id = healthId,
                        OrganisationId = orgId,
                        Checks = request.Checks.ToString(Formatting.None),
                        ActionChecks = actionChecksJson,
                        ListPageChecks = listPageChecksJson,
                        CreatedOn = utcNow,
                        ModifiedOn = utcNow,
                        CreatedBy = currentUserId,
                        ModifiedBy = currentUserId,
                        Status = RecordStatus.Active
                    };
                    await _healthV2Repo.InsertHealthV2ChecksAsync(checksDbo, transaction).ConfigureAwait(false);
                }

                // isUpdate: true on update, while create passes false.
                var assocSynced = await ModuleAssociationHelper.SyncAssociationsAsync(
                    _conn, transaction, orgId, moduleId, healthId,
                    categoryId: request.CategoryId, sectionsJson: request.Checks, currentUserId: currentUserId, isUpdate: true).ConfigureAwait(false);
                // A failed sync rolls back the record update and the checks replacement.
                if (!assocSynced)
                {
                    transaction.Rollback();
                    response.Message = "Failed to sync module associations.";
                    return response;
                }

                // The roles are fetched again through a repository built from the connection
                // string. Only the first one goes into the transition history, as in create.
                var userMimetoRoleIds = new UsersRepo(_connectionString)
                    .GetUserMimetoRoleByUserIdOrgId(_currentUserDetails.CurentUserId, orgId)
                    .Where(r => r.MimetoRoleId.HasValue)
                    .Select(r => r.MimetoRoleId.Value)
                    .ToList();
                var transitionUserMimetoRoleId = userMimetoRoleIds.Any() ? userMimetoRoleIds.First() : (int?)null;
                // Follows the same rule as the state name: the new type when the state changed,
                // the stored type otherwise.
                var resolvedStateTypeId = transitionResult.IsEntityStateChanged
                    ? transitionResult.NewStateTypeId
                    : existingHealth.HealthStateTypeId;

                var locationPayload = GeoHelper.ExtractLocationFromChecks(request.Checks);

                var transitionHistory = new AuditLogTransitionHistoryDbo
                {
                    StateName = resolvedStateName,
                    WorkflowStateId = null,
                    StateTypeId = resolvedStateTypeId,
                    Trigger = request.Trigger,
                    UserId = _currentUserDetails.CurentUserId,
                    UserName = transitionUserAuditLog?.DisplayName,
                    UserMimetoRoleId = transitionUserMimetoRoleId,
                    TransitionedAt = DateTime.UtcNow,
                    CreatedByPicture = transitionUserAuditLog?.Photo,
                    Location = locationPayload
                };

                // The previous checks are parsed from their stored string, so the audit record
                // holds old and new checks as JSON tokens. The value is null when there was no
                // checks row.
                var auditLogPreviousState = new AuditLogHealthV2Dbo
                {
                    Checks = existingChecksDbo?.Checks != null
                        ? JsonConvert.DeserializeObject<JToken>(existingChecksDbo.Checks)
                        : null
                };

                var auditLogRecord = new AuditLogRecordsDbo
                {
                    ModuleId = moduleId,
                    EntityId = healthId,
                    OrganisationId = orgId,
                    OldValue = auditLogPreviousState,
                    NewValue = new AuditLogHealthV2Dbo
                    {
                        Checks = request.Checks
                    },
                    CreatedBy = _currentUserDetails.CurentUserId,
                    CreatedByName = transitionUserAuditLog?.DisplayName,
                    CreatedOn = DateTime.UtcNow,
                    TransitionHistoryData = transitionHistory
                };

                var auditLogRepo = new AuditLogHistoryRepo(_conn);
                await auditLogRepo.InsertAuditLogRecordAsync(auditLogRecord).ConfigureAwait(false);

                // Committed before notifications and trigger events, so those never run for a
                // rolled-back update.
                transaction.Commit();

                var organisationRepo = new OrganisationRepo(_conn);
                // Loaded after commit only to read the email footer used in the notification
                // context.
                var organisation = await organisationRepo.GetOrgById(orgId).ConfigureAwait(false);
                // These parameters are shared by every notification request as its entity context.
                var contextParams = new Dictionary<string, string>
                {
                    { "healthId", healthId.ToString() },
                    { "orgId", orgId.ToString() },
                    { "emailFooter", Utils.GetValueFromAdditionalSettings(organisation.AdditionalSettings, "emailFooter") }
                };

                var notificationRequests = new List<NotificationOrchestratorRequestDto>();
                if (transitionResult.Notifications != null && transitionResult.Notifications.Any())
                {
                    // Each workflow notification becomes one orchestrator request. The user to
                    // notify is resolved from the record's creator and from the action checks as
                    // they were before this update.
                    notificationRequests.AddRange(transitionResult.Notifications.Select(n => new NotificationOrchestratorRequestDto
                    {
                        TemplateId = n.TemplateId,
                        TargetType = n.TargetType,
                        RecipientScopePolicy = n.RecipientScopePolicy,
                        EntityType = "audit_v2",
                        NotifyUserId = EntityStateWorkflowHandler.ResolveNotifyUserId(
                            n,
                            existingHealth.CreatedBy,
                            existingChecksDbo?.ActionChecks),
                        NotifyRoleId = n.NotifyRoleId,
                        NotifyDynamicActor = n.DynamicActorKey,
                        EntityContext = new EntityContextDto { Parameters = contextParams },
                        ActorContext = request.ActorContext
                    }));
                }

                // Nothing is pushed when the transition produced no notifications.
                if (notificationRequests.Any())
                {
                    LogInfo("Pushing Health update notification events to NSQ", null, "UpdateHealthV2ByIdAsync");
                    // The NSQ topic name is read from configuration.
                    var topicName = ConfigurationManager.AppSettings["NOTIFICATIONS_ORCHESTRATOR_TOPIC_NAME"];
                    NsqHelper.AddToNSQ(notificationRequests, topicName);
                }

                try
                {
                    var hasTriggerConfig = await new ModuleTriggerConfigsRepo(_connectionString)
                        .HasActiveTriggerConfigAsync(orgId, moduleId, "record_updated", request.CategoryId)
                        .ConfigureAwait(false);
                    if (hasTriggerConfig)
                    {
                        // Mirrors resolvedStateTypeId: the new type on a state change, the stored
                        // type otherwise. It is paired with previousStateTypeId captured before
                        // the update.
                        var newStateTypeIdForEvent = transitionResult.IsEntityStateChanged
                            ? transitionResult.NewStateTypeId
                            : existingHealth.HealthStateTypeId;
                        // ExtractDbColumns reads the updated model, so the event carries the new
                        // site, category and state values.
                        ModuleTriggerHelper.PublishTriggerEvent(new ModuleTriggerEventDto
                        {
                            OrgId = orgId,
                            SourceModuleId = moduleId,
                            SourceRecordId = healthId,
                            TriggerEvent = "record_updated",
                            CurrentUserId = currentUserId,
                            PreviousStateTypeId = previousStateTypeId,
                            NewStateTypeId = newStateTypeIdForEvent,
                            SourceModuleTypeId = request.CategoryId,
                            SourceChecksJson = request.Checks?.ToString(Formatting.None),
                            SourceDbColumns = ModuleTriggerHelper.ExtractDbColumns(existingHealth)
                        });
                    }
                }
                catch (Exception exNsq)
                {
                    LogError(exNsq, null, "UpdateHealthV2ByIdAsync");
                }

                response.Status = ResponseStatus.Success;
                response.Message = "Health V2 updated successfully.";
                response.Data = new { healthId = healthId };
                // The next UI screen chosen by the workflow transition is returned with the
                // success response.
                response.NextUiScreen = transitionResult.NextUiScreen;
            }
            catch (Exception exception)
            {
                transaction?.Rollback();
                LogError(exception, null, "UpdateHealthV2ByIdAsync");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            finally
            {
                if (_conn.State == ConnectionState.Open)
                {
                    _conn.Close();
                }
            }

            return response;
        }

        /// <summary>
        /// Returns the record projection with its associated module records attached, or an error
        /// when no record is found for this organisation and id.
        /// </summary>
        public async Task<BaseResponse> GetHealthV2ByIdAsync(int orgId, int healthId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                var health = await _healthV2Repo.GetHealthV2ByIdAsync(orgId, healthId).ConfigureAwait(false);
                if (health == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "No Health V2 record found for given ID.";
                    return response;
                }

                var mimetoRepo = new TaltetorRepo(_conn);
                // The module id keys the association lookup for this single record.
                var moduleId = mimetoRepo.GetMimetoModuleIdByModuleName("Health V2");
                var associatedModulesByRecordId = await ModuleAssociationHelper
                    .GetAssociatedRecordsForListAsync(_connectionString, orgId, moduleId, new List<int> { healthId })
                    .ConfigureAwait(false);
                // Falls back to an empty list, so AssociatedModules is never null in the response.
                health.AssociatedModules = associatedModulesByRecordId.TryGetValue(healthId, out var associatedModules)
                    ? associatedModules
                    : new List<AssociatedModuleRecordDto>();

                response.Status = ResponseStatus.Success;
                response.Data = health;
            }
            catch (Exception exception)
            {
                LogError(exception, null, "GetHealthV2ByIdAsync");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }

        /// <summary>
        /// Narrows the filter to the caller before querying. Pagination is normalised, site and
        /// category lists are reduced to what the user may access, and pending-with-me becomes an
        /// explicit id list. The returned rows then have their action and list-page checks
        /// normalised and their associated modules attached.
        /// </summary>
        public async Task<BaseResponse> GetHealthV2ListAsync(int orgId, HealthV2FilterParamDto filter)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var organisationRepo = new OrganisationRepo(_conn);
                var organisation = await organisationRepo.GetOrgById(orgId).ConfigureAwait(false);
                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                // A null filter becomes an empty one, so the scoping below always has an object to
                // write into.
                filter = filter ?? new HealthV2FilterParamDto();
                // Page numbers are clamped only when a positive page size is given. For example,
                // PageNumber null or 0 with PageLimit 20 becomes 1; without a limit, PageNumber is
                // left as sent.
                if (filter.PageLimit.HasValue && filter.PageLimit.Value > 0)
                {
                    filter.PageNumber = Math.Max(filter.PageNumber ?? 1, 1);
                }

                // Mandatory site RBAC scoping for list queries.
                filter.SiteIds = ResolveAccessibleSiteIds(orgId, filter.SiteIds);

                var mimetoRepo = new TaltetorRepo(_conn);
                var moduleId = mimetoRepo.GetMimetoModuleIdByModuleName("Health V2");
                // The requested category ids are replaced by the result of the shared
                // accessibility check for this user and module.
                filter.CategoryId = ResolveAccessibleModuleTypeIds(
                    _connectionString,
                    _currentUserDetails.CurentUserId,
                    orgId,
                    moduleId,
                    filter.CategoryId);

                // Ids of records pending with this user. When there are none, a single -1 is used
                // so the filter is not left empty.
                if (filter.ShowPendingWithMe)
                {
                    int userId = _currentUserDetails.CurentUserId;
                    List<int> pendingWithMeIds = _healthV2Repo.GetPendingWithMeHealthIds(orgId, moduleId, userId);
                    filter.PendingWithMeIds = pendingWithMeIds.Any() ? pendingWithMeIds : new List<int> { -1 };
                }

                var healthList = await _healthV2Repo.GetAllHealthV2Async(orgId, moduleId, filter).ConfigureAwait(false);
                // Normalises the stored ActionChecks and ListPageChecks on each row through getter
                // and setter delegates. The null-conditional lets an empty result pass through.
                ActionChecksHelper.NormalizeActionChecksOnList(healthList?.HealthList, x => x.ActionChecks, (x, v) => x.ActionChecks = v);
                ListPageChecksHelper.NormalizeListPageChecksOnList(healthList?.HealthList, x => x.ListPageChecks, (x, v) => x.ListPageChecks = v);
                await AttachAssociatedModulesToHealthListAsync(orgId, moduleId, healthList?.HealthList).ConfigureAwait(false);

                response.Status = ResponseStatus.Success;
                response.Data = healthList;
            }
            catch (Exception exception)
            {
                LogError(exception, null, "GetHealthV2ListAsync");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }

        /// <summary>
        /// Soft-deletes the record and then its checks rows in one transaction; nothing is
        /// physically removed. A missing organisation or record returns Fail with a message.
        /// </summary>
        public async Task<BaseResponse> DeleteHealthV2ByIdAsync(int orgId, int healthId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction transaction = null;
            try
            {
                var organisationRepo = new OrganisationRepo(_conn);
                var organisation = await organisationRepo.GetOrgById(orgId).ConfigureAwait(false);
                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                var existingHealth = await _healthV2Repo.GetHealthV2RecordByIdAsync(orgId, healthId).ConfigureAwait(false);
                if (existingHealth == null)
                {
                    response.Message = "No Health V2 record found for given ID.";
                    return response;
                }

                var currentUserId = _currentUserDetails.CurentUserId;
                _conn.Open();
                transaction = _conn.BeginTransaction();

                // False means the soft delete matched no row, which is reported the same way as a
                // missing record.
                var deleteHealthV2Status = await _healthV2Repo.SoftDeleteHealthV2ByIdAsync(orgId, healthId, currentUserId, transaction).ConfigureAwait(false);
                if (!deleteHealthV2Status)
                {
                    transaction.Rollback();
                    response.Message = "No Health V2 record found for given ID.";
                    return response;
                }

                // The checks rows follow the record inside the same transaction, so both are
                // soft-deleted or neither is.
                await _healthV2Repo.SoftDeleteHealthV2ChecksByHealthIdAsync(healthId, currentUserId, transaction).ConfigureAwait(false);

                transaction.Commit();
                response.Status = ResponseStatus.Success;
                response.Message = "Health V2 deleted successfully.";
            }
            catch (Exception exception)
            {
                transaction?.Rollback();
                LogError(exception, null, "DeleteHealthV2ByIdAsync");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            finally
            {
                if (_conn.State == ConnectionState.Open)
                {
                    _conn.Close();
                }
            }

            return response;
        }

        /// <summary>
        /// Exports every record matching the filter, with the same site and category scoping as the
        /// list. A jsreport-based export is tried first. When it returns null, the method writes a
        /// spreadsheet file under the configured exports folder, uploads it to S3 and returns its
        /// relative path.
        /// </summary>
        public async Task<BaseResponse> ExportHealthV2Async(int orgId, HealthV2FilterParamDto filter)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                filter = filter ?? new HealthV2FilterParamDto();

                // Force all matching records for export (PageNumber and PageLimit are null)
                filter.PageNumber = null;
                filter.PageLimit = null;

                var organisationRepo = new OrganisationRepo(_conn);
                var organisation = await organisationRepo.GetOrgById(orgId).ConfigureAwait(false);
                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                // Mandatory site RBAC scoping for list DB export queries.
                filter.SiteIds = ResolveAccessibleSiteIds(orgId, filter.SiteIds);

                var mimetoRepo = new TaltetorRepo(_conn);
                var moduleId = mimetoRepo.GetMimetoModuleIdByModuleName("Health V2");
                filter.CategoryId = ResolveAccessibleModuleTypeIds(
                    _connectionString,
                    _currentUserDetails.CurentUserId,
                    orgId,
                    moduleId,
                    filter.CategoryId);

                var exportData = await _healthV2Repo.GetAllHealthV2Async(orgId, moduleId, filter).ConfigureAwait(false);
                // An empty result ends the export with Fail instead of producing an empty file.
                if (exportData?.HealthList == null || !exportData.HealthList.Any())
                {
                    response.Message = "No Health V2 record found for given ID.";
                    return response;
                }

                await AttachAssociatedModulesToHealthListAsync(orgId, moduleId, exportData.HealthList).ConfigureAwait(false);

                var folder = ConfigurationManager.AppSettings["HEALTH_V2_EXPORTS_FOLDER"];
                var configuredDateFormat = ConfigurationManager.AppSettings["EXPORTED_FILE_DATE_FORMAT"];
                // The organisation's time zone is used for the file name timestamp and for the
                // local dates in the jsreport records.
                var timeZone = organisationRepo.GetTimeZoneByOrgId(orgId);
                var timeNow = TimeConverter.LocalTime(DateTime.UtcNow, timeZone);
                // The name carries the organisation-local time formatted with
                // EXPORTED_FILE_DATE_FORMAT.
                var fileName = $"TELMEVO_HealthV2_{timeNow.ToString(configuredDateFormat)}";

                // BuildRecords is a callback: the exporter supplies the checks for each record id,
                // and the mapper turns the rows into JSON records.
                var jsReportResponse = await JsReportListExporter.TryExportAsync(new JsReportListExportRequest
                {
                    ConnectionString = _connectionString,
                    OrgId = orgId,
                    ModuleId = moduleId,
                    ModuleKey = "Health V2",
                    Organisation = organisation,
                    TimeZoneId = timeZone,
                    OrgDateTime = timeNow,
                    ExportsFolder = folder,
                    FileName = fileName,
                    ChecksTable = ModuleChecksTable.HealthV2,
                    RecordIds = exportData.HealthList.Select(record => record.Id),
                    BuildRecords = checks => BuildHealthV2ListRecords(exportData.HealthList, timeZone, checks),
                    LogError = exception => LogError(exception, null, "ExportHealthV2Async")
                }).ConfigureAwait(false);
                // A non-null response means jsreport handled the export, and it is returned as is.
                // Null means fall back to the spreadsheet path below.
                if (jsReportResponse != null)
                {
                    return jsReportResponse;
                }

                var fileRelativePath = Path.Combine(folder, $"{fileName}.csv");
                // The relative path is mapped under the application root to get a physical file
                // path.
                var filepath = HostingEnvironment.MapPath($"~/{fileRelativePath}");

                var directory = Path.GetDirectoryName(filepath);
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                var dataTable = ConvertHealthV2ToDataTable(exportData.HealthList);
                ExcelHelper.WriteMultipleSheetsDataToExcel(
                    new KeyValuePair<string, DataTable>(fileName, dataTable),
                    new Dictionary<string, DataTable>(),
                    filepath);

                // The upload key is the same relative path that is returned to the client.
                AttachmentsHelper.UploadFileToS3(filepath, fileRelativePath);

                response.Status = ResponseStatus.Success;
                response.Data = new BaseResponseData
                {
                    ExportResponse = new ExportResponse
                    {
                        FilePath = fileRelativePath
                    }
                };
            }
            catch (Exception exception)
            {
                LogError(exception, null, "ExportHealthV2Async");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }

        /// <summary>
        /// Defines the export columns in order. CreatedOn and ModifiedOn are converted to the
        /// organisation's time zone, and each record's checks are looked up by its Id in
        /// checksByRecordId.
        /// </summary>
        private static JArray BuildHealthV2ListRecords(List<HealthV2ResponseDto> items, string timeZoneId,
            IDictionary<int, string> checksByRecordId)
        {
            return new JsReportRecordMapper<HealthV2ResponseDto>()
                .Text("Uid", item => item.Uid)
                .Text("SiteName", item => item.SiteName)
                .Text("Departments", item => ListPageChecksHelper.GetAssociatedRecordNames(item.AssociatedModules, "Departments", "Department"))
                .Text("CreatedByName", item => item.CreatedByName)
                .Text("CategoryName", item => item.CategoryName)
                .Text("HealthStateName", item => item.HealthStateName)
                .LocalDate("CreatedOn", item => item.CreatedOn, timeZoneId)
                .LocalDate("ModifiedOn", item => item.ModifiedOn, timeZoneId)
                .ListPageChecks(item => item.ListPageChecks)
                .Checks(checksByRecordId, record => record.Id)
                .Build(items);
        }

        /// <summary>
        /// Builds a UID from the HealthV2UIDFormatOptions entry in the organisation's PageFlags.
        /// Each configured attribute adds one part, the parts are joined with the separator, and a
        /// five-digit serial is appended. The serial is one more than the highest numeric suffix
        /// among existing UIDs with the same prefix. Any configuration gap throws, and the create
        /// method's outer catch turns that into an error response.
        /// </summary>
        private async Task<string> GenerateHealthV2UidAsync(int orgId, HealthV2ShortCodesDto shortCodes)
        {
            var preferences = await new OrganisationRepo(_conn).GetOrganisationPreferences(orgId).ConfigureAwait(false);
            // Each page flag is a dictionary; the UID options sit in the first one that has the
            // HealthV2UIDFormatOptions key.
            var pageFlagsList = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(preferences.PageFlags);
            var healthV2UIFormat = pageFlagsList.FirstOrDefault(p => p.ContainsKey("HealthV2UIDFormatOptions"));
            if (healthV2UIFormat == null)
            {
                throw new InvalidOperationException("HealthV2UIDFormatOptions not found in PageFlags.");
            }

            // Newtonsoft deserialises nested objects inside Dictionary<string, object> as JObject,
            // hence the cast. Any other shape yields null and throws below.
            var uidFormat = (healthV2UIFormat["HealthV2UIDFormatOptions"] as JObject)?.ToObject<InspectionUIDFormatOptions>();
            if (uidFormat == null || uidFormat.Attributes == null || !uidFormat.Attributes.Any())
            {
                throw new InvalidOperationException("Invalid Health V2 UID format configuration.");
            }

            // The separator defaults to a slash, and the optional list defaults to empty.
            var separator = uidFormat.Separator ?? "/";
            var optional = uidFormat.OptionalAttributes ?? new List<string>();
            var parts = new List<string>();

            foreach (var attr in uidFormat.Attributes)
            {
                // Only SiteShortCode can be skipped: it must be listed as optional and the site
                // must have no short code. A missing code that is not optional still adds an empty
                // part, because string.Join writes null as empty.
                if (optional.Contains(attr) && attr == "SiteShortCode" && string.IsNullOrEmpty(shortCodes.SiteShortCode))
                {
                    continue;
                }

                switch (attr)
                {
                    // The serial is not placed here. It is always appended after the loop, so its
                    // position in Attributes has no effect.
                    case "FiveDigitSerialNumber":
                        continue;

                    case "OrganisationShortCode":
                        parts.Add(shortCodes.OrganisationShortCode);
                        break;

                    case "SiteShortCode":
                        parts.Add(shortCodes.SiteShortCode);
                        break;

                    case "HealthTypeShortCode":
                        parts.Add(shortCodes.CategoryShortCode);
                        break;

                    case "CurrentYear":
                        // Adds the last two digits of the UTC year.
                        parts.Add(DateTime.UtcNow.Year.ToString().Substring(2));
                        break;

                    case "HT_SSC":
                        // Adds a fixed literal part.
                        parts.Add("HV2");
                        break;

                    default:
                        // Any unrecognised attribute aborts UID generation.
                        throw new InvalidOperationException($"Unknown Health V2 UID attribute: {attr}.");
                }
            }

            // For example, separator '-', attributes OrganisationShortCode, SiteShortCode and
            // HT_SSC, and codes AB and NYC give the prefix AB-NYC-HV2.
            var basePrefix = string.Join(separator, parts);
            var existingUids = await _healthV2Repo.GetExistingHealthV2UidsAsync(orgId).ConfigureAwait(false);
            var usedSerials = new List<int>();

            foreach (var uid in existingUids)
            {
                // Only UIDs that start with the prefix followed by the separator are counted.
                if (!uid.StartsWith(basePrefix + separator))
                {
                    continue;
                }

                // The remainder must parse as an int. AB-NYC-HV2-00012 gives 12, while a longer
                // suffix such as 00012-X is ignored.
                var serialStr = uid.Substring((basePrefix + separator).Length);
                if (int.TryParse(serialStr, out var serial))
                {
                    usedSerials.Add(serial);
                }
            }

            // With existing serials 7 and 12 the next is 13, giving AB-NYC-HV2-00013; with none it
            // is 1. Gaps are not reused, and D5 pads to at least five digits, so 100000 prints in
            // full.
            var nextSerial = usedSerials.Any() ? usedSerials.Max() + 1 : 1;
            parts.Add(nextSerial.ToString("D5"));

            return string.Join(separator, parts);
        }

        /// <summary>
        /// Renders one record to PDF through a configured jsreport template and uploads it to S3.
        /// The caller must belong to the organisation. Record times are converted to
        /// organisation-local time and combined with the checks, transition history and action
        /// checks into one payload. sectionId is passed through to the extension lookup and to the
        /// renderer.
        /// </summary>
        public async Task<BaseResponse> ExportHealthV2PDFAsync(int orgId, int healthId, int? sectionId = null)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var organisationRepo = new OrganisationRepo(_conn);
                var orgListOfUser = organisationRepo.GetAssociatedOrganisation(_currentUserDetails.CurentUserId);
                // A user outside the organisation gets 404, the same code as a missing record.
                if (!orgListOfUser.Contains(orgId))
                {
                    response.Message = "You are not part of the requested organisation";
                    response.HttpStatusCode = 404;
                    return response;
                }

                var mimetoRepo = new TaltetorRepo(_conn);
                var moduleId = mimetoRepo.GetMimetoModuleIdByModuleName("Health V2");

                var health = await _healthV2Repo.GetHealthV2ByIdAsync(orgId, healthId).ConfigureAwait(false);
                if (health == null)
                {
                    response.ErrorCode = ErrorCode.RecordNotFound;
                    response.HttpStatusCode = 404;
                    return response;
                }

                var timeZone = organisationRepo.GetTimeZoneByOrgId(orgId);
                // Converted in place before the payload serialises them with the round-trip o
                // format.
                health.CreatedOn = TimeConverter.LocalTime(health.CreatedOn, timeZone);
                health.ModifiedOn = TimeConverter.LocalTime(health.ModifiedOn, timeZone);
                // Missing checks become an empty object, so the payload builders always receive a
                // token. Action checks may stay null.
                var checksToken = InspectionV2JsReportPayloadBuilder.ToToken(health.Checks) ?? new JObject();
                var actionChecksToken = InspectionV2JsReportPayloadBuilder.ToToken(health.ActionChecks);

                var checksDbo = await _healthV2Repo.GetHealthV2ChecksAsync(healthId).ConfigureAwait(false);
                // The transition history comes from the checks row, not from the record
                // projection.
                var transitionHistory = checksDbo?.TransitionHistory;
                var organisation = await organisationRepo.GetOrgById(orgId).ConfigureAwait(false);
                var orgBannerPath = organisation != null ? organisation.OrganisationBanner : string.Empty;
                var organisationName = organisation != null ? organisation.OrganisationName : string.Empty;
                var moduleCustomName = new TaltetorRepo(_conn).GetCustomNameForModuleByModuleName(orgId, "Health V2");
                // Falls back to the module's own name when the organisation has no custom name.
                if (string.IsNullOrWhiteSpace(moduleCustomName)) moduleCustomName = "Health V2";

                var attachmentsFolder = ConfigurationManager.AppSettings["HEALTH_V2_EXPORTS_FOLDER"];
                if (string.IsNullOrWhiteSpace(attachmentsFolder))
                {
                    response.Message = "Configuration key 'HEALTH_V2_EXPORTS_FOLDER' is missing or empty.";
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                // UIDs use the configured separator, a slash by default, which would create
                // subfolders in a file name. AB/NYC/HV2/00013 becomes AB_NYC_HV2_00013.
                var healthUid = health.Uid?.Replace('/', '_');
                var extension = await JsReportPdfExportHelper.GetConfiguredFileExtensionAsync(_connectionString, orgId, moduleId, health.CategoryId, sectionId).ConfigureAwait(false);
                var relativePath = Path.Combine(attachmentsFolder,
                    JsReportPdfExportHelper.BuildExportFileName("TELMEVO_HealthV2_", healthUid, health.CategoryName, extension, timeZone));

                var filePath = HostingEnvironment.MapPath(Path.Combine("~", relativePath));
                var directory = Path.GetDirectoryName(filePath);
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // Maps user ids and associated entity ids found in the checks to display names for
                // the template.
                var userIdNameMap = UserAssociationMapBuilder.BuildForConfigChecksToken(checksToken, _connectionString);
                var moduleAssociationNameMap = await ModuleAssociationHelper.GetAssociatedEntityNamesFromChecksAsync(_connectionString, checksToken).ConfigureAwait(false);

                var associatedActionTrackers = await JsReportPdfExportHelper.GetAssociatedActionTrackersAsync(_connectionString, orgId, healthId, moduleId).ConfigureAwait(false);

                // The payload is passed as a factory delegate, so it is built only when the render
                // helper invokes it.
                var jsReportRendered = await PdfExportSwitchHelper.TryRenderPdfViaJsReportAsync(
                    _connectionString, orgId, moduleId, health.CategoryId,
                    () =>
                    {
                        var normalizedPayload = new JObject
                        {
                            ["Id"] = health.Id,
                            ["Uid"] = health.Uid ?? string.Empty,
                            ["OrganisationId"] = orgId,
                            ["OrganisationName"] = organisationName ?? string.Empty,
                            ["OrganisationBanner"] = orgBannerPath ?? string.Empty,
                            ["SiteId"] = health.SiteId,
                            ["SiteName"] = health.SiteName ?? string.Empty,
                            ["CategoryId"] = health.CategoryId,
                            ["CategoryName"] = health.CategoryName ?? string.Empty,
                            ["StatusName"] = health.HealthStateName ?? string.Empty,
                            ["HealthStateName"] = health.HealthStateName ?? string.Empty,
                            ["HealthStateTypeId"] = health.HealthStateTypeId,
                            ["CreatedOn"] = health.CreatedOn.ToString("o"),
                            ["ModifiedOn"] = health.ModifiedOn.ToString("o"),
                            ["InitiatedBy"] = health.CreatedById,
                            ["InitiatedByName"] = health.CreatedByName ?? string.Empty,
                            ["ModuleCustomName"] = moduleCustomName ?? string.Empty
                        };

                        var basePayload = JsReportNormaliser.BuildBasePayload(
                            "Health V2",
                            normalizedPayload,
                            checksToken,
                            InspectionV2JsReportPayloadBuilder.ToToken(transitionHistory),
                            actionChecksToken,
                            timeZone,
                            userIdNameMap,
                            moduleAssociationNameMap);

                        JsReportPdfExportHelper.ApplyAssociatedActionTracker(basePayload, associatedActionTrackers);
                        JsReportNormaliser.NormaliseMediaUrls(basePayload);
                        return Task.FromResult(basePayload);
                    },
                    filePath,
                    message => LogInfo(message, null, "ExportHealthV2PDFAsync"),
                    exception => LogError(exception, null, "ExportHealthV2PDFAsync"),
                    sectionId).ConfigureAwait(false);

                // False means no template is configured for this module and category. The response
                // stays Fail and no file is uploaded.
                if (!jsReportRendered)
                {
                    response.Message = "PDF template is not configured for this module/category.";
                    return response;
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
                return response;
            }
            catch (Exception exception)
            {
                LogError(exception, null, "ExportHealthV2PDFAsync");
                // Unlike the other methods, this one returns the exception's own message to the
                // caller.
                response.Message = exception.Message;
                response.Status = ResponseStatus.Error;
                return response;
            }
        }

        /// <summary>
        /// Returns true when the organisation has no preferences, no flag entry for this module, no
        /// role list, or an empty role list. Otherwise the user needs at least one listed MIMETO role.
        /// </summary>
        private async Task<bool> IsRoleAllowedToCreateHealthV2Async(int orgId, int moduleId)
        {
            var organisationRepo = new OrganisationRepo(_conn);
            var preferences = await organisationRepo.GetOrganisationPreferences(orgId).ConfigureAwait(false);
            if (preferences == null || string.IsNullOrWhiteSpace(preferences.PageFlags))
                return true;

            var pageFlagsList = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(preferences.PageFlags);
            // The flag entry is matched by its numeric mimetoModuleId. Convert.ToInt32 accepts the
            // long or string values that JSON deserialisation produces.
            var healthFlag = pageFlagsList?
                .FirstOrDefault(p => p.TryGetValue("mimetoModuleId", out var mid) && Convert.ToInt32(mid) == moduleId);

            if (healthFlag == null || !healthFlag.ContainsKey("AllowAddHealthRecordRoles"))
                return true;

            // The role list is read from the value's JSON text. For example, [2,5] gives roles 2
            // and 5, and a user holding roles 5 and 7 is allowed.
            var allowedRoles = JsonConvert.DeserializeObject<List<int>>(healthFlag["AllowAddHealthRecordRoles"].ToString());
            if (!allowedRoles.Any()) return true;

            // Only roles that carry a MimetoRoleId are compared.
            var userRoles = new UsersRepo(_connectionString)
                .GetUserMimetoRoleByUserIdOrgId(_currentUserDetails.CurentUserId, orgId)
                .Where(r => r.MimetoRoleId.HasValue)
                .Select(r => r.MimetoRoleId.Value)
                .ToList();

            return userRoles.Any(r => allowedRoles.Contains(r));
        }

        /// <summary>
        /// Builds the fallback spreadsheet table with fixed column headers. Dates use the 12-hour
        /// dd-MMM-yyyy hh:mm tt pattern on the values as loaded, without the time-zone conversion
        /// the jsreport path applies.
        /// </summary>
        private DataTable ConvertHealthV2ToDataTable(List<HealthV2ResponseDto> items)
        {
            var dataTable = new DataTable();
            dataTable.Columns.Add("UID");
            dataTable.Columns.Add("Created On");
            dataTable.Columns.Add("Modified On");
            dataTable.Columns.Add("Site");
            dataTable.Columns.Add("Department");
            dataTable.Columns.Add("Created By");
            dataTable.Columns.Add("Category");
            dataTable.Columns.Add("Status");
            foreach (var item in items)
            {
                var row = dataTable.NewRow();
                row["UID"] = item.Uid;
                row["Site"] = item.SiteName;
                row["Category"] = item.CategoryName;
                row["Created By"] = item.CreatedByName;
                row["Status"] = item.HealthStateName;
                row["Created On"] = item.CreatedOn.ToString("dd-MMM-yyyy hh:mm tt");
                row["Modified On"] = item.ModifiedOn.ToString("dd-MMM-yyyy hh:mm tt");
                // Department names are deduplicated and joined with commas. Null AssociatedModules
                // yields an empty string.
                row["Department"] = string.Join(", ",
                    item.AssociatedModules?
                        .Where(am => am.ModuleName == "Departments" || am.ModuleName == "Department")
                        .Select(am => am.RecordName)
                        .Distinct()
                    ?? Enumerable.Empty<string>());
                dataTable.Rows.Add(row);
            }

            return dataTable;
        }

        /// <summary>
        /// Intersects the requested site ids with the sites the user can access. With no requested
        /// ids it returns every accessible site. For example, requested 3 and 9 with accessible 3
        /// and 5 gives 3, while requested 9 alone gives -1, so the filter is never empty after
        /// every requested id was rejected.
        /// </summary>
        private List<int> ResolveAccessibleSiteIds(int orgId, List<int> requestedSiteIds)
        {
            var accessibleSites = new IncidentsRepo(_conn).GetUserAccessibleSites(orgId, _currentUserDetails.CurentUserId);
            if (requestedSiteIds == null || !requestedSiteIds.Any())
            {
                return accessibleSites;
            }

            // A null accessible list rejects every requested id.
            var allowedSiteIds = requestedSiteIds
                .Where(id => accessibleSites != null && accessibleSites.Contains(id))
                .ToList();
            return allowedSiteIds.Any() ? allowedSiteIds : new List<int> { -1 };
        }

        /// <summary>
        /// Fetches associations for the whole list in one call keyed by record id, then gives each
        /// record its own list or an empty one, so AssociatedModules is never null afterwards. A
        /// null or empty list returns without any lookup.
        /// </summary>
        private async Task AttachAssociatedModulesToHealthListAsync(int orgId, int moduleId, List<HealthV2ResponseDto> healthList)
        {
            if (healthList == null || !healthList.Any())
            {
                return;
            }

            var healthIds = healthList.Select(h => h.Id).ToList();
            var associatedModulesByRecordId = await ModuleAssociationHelper
                .GetAssociatedRecordsForListAsync(_connectionString, orgId, moduleId, healthIds)
                .ConfigureAwait(false);

            foreach (var health in healthList)
            {
                health.AssociatedModules = associatedModulesByRecordId.TryGetValue(health.Id, out var associatedModules)
                    ? associatedModules
                    : new List<AssociatedModuleRecordDto>();
            }
        }
        #endregion
    }
}

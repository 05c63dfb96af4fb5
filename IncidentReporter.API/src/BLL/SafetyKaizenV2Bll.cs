/*
 * Runs the business logic for Safety Kaizen V2 records: creating them, moving them through
 * workflow transitions, reading and listing them, soft-deleting them, exporting them to PDF or
 * CSV, and producing an organisation QR-code sheet. Create and update follow the same path. They
 * validate, ask the workflow handler for the state and notifications, write the entity, its checks
 * row and its module associations in one transaction, commit, and only then build and queue
 * notification requests. Reads parse the stored JSON strings with ParseChecksJson. The list and
 * bulk export prepare the caller's filter in place (sites, category access, local-day date bounds)
 * before querying the repository. Every method uses the current user, the connection string, the
 * shared repository and the unopened `_conn` set in the constructor.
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
using IncidentReporter.API.Services;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
using IncidentReporter.DAL.Models.DTOs.NotificationOrchestrator;
using IncidentReporter.DAL.Models.DTOs.SafetyKaizenV2;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.API.BLL
{
    /// <summary>
    /// Each public method that returns a BaseResponse catches exceptions, logs them and reports a
    /// generic error message, so callers get a status rather than an exception. Validation failures
    /// mostly return the initial Fail status with a specific message.
    /// </summary>
    public class SafetyKaizenV2Bll : BaseBLL
    {
        /// <summary>
        /// Supplies CurentUserId. That id is written as the creating and modifying user, is used to
        /// look up the user's roles for workflow checks, and scopes site access and the visibility
        /// filters in list queries.
        /// </summary>
        private readonly RequestParams _currentUserDetails;
        private readonly string _connectionString;
        /// <summary>
        /// One repository instance is shared by every method. Create and update pass it an explicit
        /// transaction for their writes, while delete and the reads call it without one.
        /// </summary>
        private readonly SafetyKaizenV2Repo _repo;
        /// <summary>
        /// This class never opens or closes this connection object. It is only handed to
        /// repositories and helpers (users, organisation, incidents, module lookup, visibility)
        /// that accept a connection instead of a connection string.
        /// </summary>
        private readonly MySqlConnection _conn;

        /// <summary>
        /// Only builds objects; nothing touches the database until a method is called.
        /// </summary>
        public SafetyKaizenV2Bll(string connectionString, RequestParams currentUserDetails)
        {
            _currentUserDetails = currentUserDetails;
            _connectionString = connectionString;
            _repo = new SafetyKaizenV2Repo(connectionString);
            _conn = new MySqlConnection(connectionString);
        }

        /// <summary>
        /// Returns Success with the new Id and Uid, Fail with a message when a lookup, the start
        /// trigger, the workflow start, the insert or the association sync fails, and Error when
        /// anything throws. Validation, UID generation and workflow initialisation all happen
        /// before any write. Only the entity, checks and association writes share a transaction.
        /// </summary>
        public async Task<BaseResponse> CreateSafetyKaizenV2Async(int orgId,
            CreateSafetyKaizenV2RequestDto request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            MySqlConnection conn = null;
            try
            {
                // Null when there is no current request or it carries no referrer. The value is
                // only passed on to UpdateQrCodePath when checks are stored.
                var currentUrl = System.Web.HttpContext.Current?.Request?.UrlReferrer?.ToString();

                // Validate organisation
                var organisation = await new OrganisationRepo(_connectionString)
                    .GetOrgById(orgId).ConfigureAwait(false);

                // Every later lookup depends on the organisation's short code, settings and
                // existence, so a missing organisation stops the create before any other query.
                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                // Validate site
                var site = new IncidentsRepo(_connectionString).GetLocationByOrgIdAndId(orgId, request.SiteId);
                // The site is looked up synchronously and must belong to the given organisation.
                // Its short code later becomes part of the UID.
                if (site == null)
                {
                    response.Message = "Site not found or inactive for given site Id";
                    return response;
                }

                // Validate category
                var category = await new CategoryConfigurationsRepo(_connectionString)
                        .GetCategoryConfigurationByIdAsync(orgId, new TaltetorRepo(_connectionString).GetMimetoModuleIdByModuleName("Safety Kaizen V2"),request.CategoryId)
                        .ConfigureAwait(false);

                // The category is looked up under the module id resolved from the module name, so
                // a category id from another module is reported as not found here.
                if (category == null)
                {
                    response.Message = "Safety Kaizen V2 category not found by ID";
                    return response;
                }

                // The same name lookup as in the category check runs again. This id feeds the
                // workflow start, the association sync and every notification context.
                var moduleId = new TaltetorRepo(_connectionString).GetMimetoModuleIdByModuleName("Safety Kaizen V2");
                // Generate UID
                var shortCodes = new SafetyKaizenV2ShortCodesDto
                {
                    OrganisationShortCode = organisation.OrganisationShortCode,
                    SiteShortCode = site.SiteShortCode,
                    CategoryShortCode = category.ShortCode
                };
                // The UID is generated before the record is inserted and outside the transaction.
                // Two creates running at the same time can read the same existing UIDs.
                var uid = await GenerateSafetyKaizenV2UidAsync(orgId, shortCodes).ConfigureAwait(false);

             
                // This check runs after UID generation, so a missing trigger still costs a
                // preferences read and a UID scan.
                if (string.IsNullOrWhiteSpace(request.StartTrigger))
                { 
                    response.Message = "Start trigger for record is not found.";
                    return response;  
                }

                // Only roles with an MIMETO role id are passed to the workflow. Entries with a null
                // role id are dropped.
                var userMimetoRoleList = new UsersRepo(_conn).GetUserMimetoRoleByUserIdOrgId(_currentUserDetails.CurentUserId, orgId);
                // The workflow dimensions come only from the category id, so which workflow
                // applies to a record depends on its category.
                var dimensions = EntityStateWorkflowHandler.GetWorkflowDimensions(request.CategoryId);
                // Nothing has been written yet. A failed start therefore leaves no trace in the
                // database. On success the result supplies the initial state name, its type id,
                // the recorded action used in the history entry, and any notifications to send.
                var initialStateResult = await new EntityStateWorkflowHandler().InitializeWorkflowStateAsync(
                    orgId,
                    moduleId,
                    new InitializeWorkflowStateRequestDto
                    {
                        Dimensions = dimensions,
                        StartTriggerName = request.StartTrigger,
                        User = new UserContextDto
                        {
                            UserId = _currentUserDetails.CurentUserId,
                            Roles = userMimetoRoleList.Where(x => x.MimetoRoleId.HasValue).Select(x => x.MimetoRoleId.Value).ToList()
                        }
                    }).ConfigureAwait(false);

                // The handler's own error text is passed through unchanged as the response
                // message.
                if (!initialStateResult.IsSuccess)
                {
                    response.Message = initialStateResult.ErrorMessage;
                    return response;
                }

                // One timestamp is shared by the entity, the checks row and the first history
                // entry, so all of their created and modified times match exactly.
                var utcNow = DateTime.UtcNow;
                var userId = _currentUserDetails.CurentUserId;
                // Only the display name is used, for the history entry. A null user gives a null
                // UserName rather than failing.
                var user = await new UsersRepo(_connectionString).GetUserDetailsAsync(userId, orgId).ConfigureAwait(false);
                // Create entity
                var entity = new SafetyKaizenV2Dbo
                {
                    OrganisationId = orgId,
                    SiteId = request.SiteId,
                    CategoryId = request.CategoryId,
                    Uid = uid,
                    State = initialStateResult.StateName,
                    StateTypeId = initialStateResult.StateTypeId,
                    CreatedOn = utcNow,
                    ModifiedOn = utcNow,
                    CreatedBy = userId,
                    ModifiedBy = userId,
                    Status = RecordStatus.Active
                };

                // A fresh connection separate from `_conn`. It is assigned to the outer variable
                // so the finally block can close it on every exit.
                conn = new MySqlConnection(_connectionString);
                await conn.OpenAsync().ConfigureAwait(false);
                // InsertAsync, InsertChecksAsync and the association sync all run on this
                // transaction, so Rollback undoes the record and its checks with the sync.
                var transaction = await conn.BeginTransactionAsync().ConfigureAwait(false);
                int id;
                // The using block disposes the transaction on every exit path. That includes the
                // exception path, where no explicit Rollback is called.
                using (transaction)
                {
                    // The returned value is taken as the new record's id. It is used as the
                    // foreign key for the checks row, in the QR code path, in the associations and
                    // in notifications.
                    id = await _repo.InsertAsync(entity, transaction).ConfigureAwait(false);
                    // Zero or a negative id means the insert did not produce a row. In that case
                    // nothing after this point is written.
                    if (id <= 0)
                    {
                        transaction.Rollback();
                        response.Message = "An unexpected error occurred.";
                        return response;
                    }

                    // Insert checks JSON if provided
                    if (request.Checks != null)
                    {
                        // This runs before the checks are serialised, so the QR code path it sets
                        // on request.Checks is included in the stored JSON.
                        new Utils().UpdateQrCodePath(request.Checks, "Safety Kaizen V2", id,
                          $"/#/kaizen-v2/edit-kaizen-v2/{id}?dlType=viewRecord&orgId={orgId}",
                          await new OrganisationRepo(_conn).GetSubDomainByOrgIdAsync(orgId).ConfigureAwait(false)
                          , currentUrl);
                        // The first action entry starts from no previous history. On create it
                        // records the initial state and the start-trigger details.
                        var completedActionCheckJson = ActionChecksHelper.AppendAction(
                            null,
                            request.Checks,
                            null,
                            new ActionCheckEntryDto
                            {
                                UserId = userId,
                                UserName = user?.DisplayName,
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
                        // Built from the same checks after the QR path has been set. It is stored
                        // beside the full checks so list pages can read a smaller JSON.
                        var listPageChecksJson = ListPageChecksHelper.BuildListPageChecksJson(request.Checks);

                        // One row holds three JSON strings: the submitted checks, the action
                        // history and the list-page subset. The read methods turn them back into
                        // tokens through ParseChecksJson.
                        await _repo.InsertChecksAsync(new SafetyKaizenV2ChecksDbo
                        {
                            SafetyKaizenV2Id = id,
                            OrganisationId = orgId,
                            Checks = Newtonsoft.Json.JsonConvert.SerializeObject(request.Checks),
                            ActionChecks = completedActionCheckJson,
                            ListPageChecks = listPageChecksJson,
                            CreatedOn = utcNow,
                            ModifiedOn = utcNow,
                            CreatedBy = userId,
                            ModifiedBy = userId,
                            Status = RecordStatus.Active
                        }, transaction).ConfigureAwait(false);
                    }

                    // Sync module associations
                    var syncSuccess = await ModuleAssociationHelper.SyncAssociationsAsync(
                        conn, transaction, orgId, moduleId, id, request.CategoryId, request.Checks, userId, false).ConfigureAwait(false);
                    // The sync runs even when no checks were sent. It gets the same connection and
                    // transaction, and its last argument is false here and true on update.
                    if (!syncSuccess)
                    {
                        transaction.Rollback();
                        response.Message = "Failed to sync module associations.";
                        return response;
                    }

                    // The commit happens before notifications are built. If a later step throws,
                    // the record stays saved while the response reports an error.
                    transaction.Commit();

                    // Safety Kaizen V2 notifications
                    var emailFooter = GetValueFromAdditionalSettings(organisation?.AdditionalSettings,
                        "emailFooter");
                    // A single dictionary instance is shared by every notification request built
                    // below, both in the notification context and in the entity context.
                    // GenerateSafetyKaizenV2Link throws when the portal base URL is not
                    // configured, and because this runs after commit, the record stays saved and
                    // the response becomes an error.
                    var contextParams = new Dictionary<string, string>
                    {
                        { "safetyKaizenId", id.ToString() },
                        { "orgId", orgId.ToString() },
                        { "viewLink", GenerateSafetyKaizenV2Link(orgId, id) },
                        { "emailFooter", emailFooter }
                    };
                    // Stays empty when the workflow returned no notifications, which skips the
                    // queue push below.
                    var notificationRequests = new List<NotificationOrchestratorRequestDto>();

                    LogInfo($"Safety Kaizen V2 Notification Count from State Router: {initialStateResult.Notifications?.Count ?? 0}");
                    LogInfo($"Safety Kaizen V2 ActorContext from State Router: {request.ActorContext}");
                    // Only notifications returned by the workflow are queued. With none, nothing
                    // is pushed to NSQ.
                    if (initialStateResult.Notifications != null && initialStateResult.Notifications.Any())
                    {
                        // Each workflow notification maps to exactly one request. NotifyUserId is
                        // copied as given, whereas the update path resolves static actor keys into
                        // a user id.
                        notificationRequests.AddRange(initialStateResult.Notifications.Select(n => new NotificationOrchestratorRequestDto
                        {
                            TemplateId = n.TemplateId,
                            TargetType = n.TargetType,
                            RecipientScopePolicy = n.RecipientScopePolicy,
                            NotificationContext = new NotificationContextBuilder().Build(orgId, moduleId, "safety_kaizen_v2", id, contextParams),
                            EntityType = "safety_kaizen_v2",
                            NotifyUserId = n.NotifyUserId,
                            NotifyRoleId = n.NotifyRoleId,
                            NotifyDynamicActor = n.DynamicActorKey,
                            ActorContext = request.ActorContext,
                            EntityContext = new EntityContextDto
                            {
                                Parameters = contextParams
                            }
                        }));
                    }

                    LogInfo($"Safety Kaizen V2 NotificationRequest Count: {notificationRequests?.Count ?? 0}");
                    if (notificationRequests.Any())
                    {
                        LogInfo("Pushing Safety Kaizen V2 create notification events to NSQ");
                        // The topic name comes from app settings and is read only when there is
                        // something to send.
                        var topicName = ConfigurationManager.AppSettings["NOTIFICATIONS_ORCHESTRATOR_TOPIC_NAME"];
                        // Queued after commit, so a queue failure cannot roll back the saved
                        // record.
                        NsqHelper.AddToNSQ(notificationRequests, topicName, false);
                    }

                    // Success is set only after commit and after the queue push, and Data carries
                    // both the numeric id and the generated UID.
                    response.Status = ResponseStatus.Success;
                    response.Data = new
                    {
                        Id = id,
                        Uid = uid
                    };
                }
            }
            catch (Exception ex)
            {
                // The client sees only a generic message. The exception itself goes to the log
                // under this method's name.
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(CreateSafetyKaizenV2Async));
            }
            finally
            {
                // The connection is closed on every exit path, including early returns inside the
                // using block.
                if (conn != null && conn.State == ConnectionState.Open)
                    await conn.CloseAsync().ConfigureAwait(false);
            }

            return response;
        }

        /// <summary>
        /// Runs the requested workflow trigger against the stored state, then rewrites the entity,
        /// its checks and the action history in one transaction. After commit it queues
        /// notifications. A successful response carries the record id and the next UI screen
        /// suggested by the workflow.
        /// </summary>
        public async Task<BaseResponse> UpdateSafetyKaizenV2Async(
            int orgId, int id, UpdateSafetyKaizenV2RequestDto request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            MySqlConnection conn = null;
            try
            {
                // The module id is resolved before the existence check and is needed for the
                // transition, the association sync and notifications.
                var moduleId = new TaltetorRepo(_connectionString).GetMimetoModuleIdByModuleName("Safety Kaizen V2");
                // Check entity exists
                var entity = await _repo.GetByIdAsync(orgId, id).ConfigureAwait(false);
                // The lookup is scoped by organisation, so an id belonging to another organisation
                // is reported as not found.
                if (entity == null)
                {
                    response.Message = "Safety Kaizen V2 not found by given ID";
                    return response;
                }


                // Dimensions come from the category in the request, not the stored category, so a
                // category change in the same request already selects the new category's workflow.
                var dimensions = EntityStateWorkflowHandler.GetWorkflowDimensions(request.CategoryId);

                // Read once, before the transaction. It is null when the record has no checks row.
                // The stored history is used three times: to extract actions taken for the
                // transition, as the base that the new entry is appended to, and to resolve static
                // actors for notifications.
                var oldChecks = await _repo.GetChecksBySafetyKaizenIdAsync(orgId, id).ConfigureAwait(false);

                // The actions already taken are passed to the transition so the workflow can
                // decide on the current record's history.
                var actionsTaken = ActionChecksHelper.ExtractActionsTaken(oldChecks?.ActionChecks);
                var userMimetoRoleList = new UsersRepo(_conn).GetUserMimetoRoleByUserIdOrgId(_currentUserDetails.CurentUserId, orgId);
                // Same filtering as on create: only roles that carry an MIMETO role id are passed
                // to the workflow.
                var roleIds = userMimetoRoleList.Where(x => x.MimetoRoleId.HasValue).Select(x => x.MimetoRoleId.Value).ToList();

                // The handler writes failure details into response itself. That is why a failed
                // transition returns response without setting a message here.
                var transitionResult = await new EntityStateWorkflowHandler()
                    .ExecuteWorkflowTransitionAsync(orgId, moduleId, entity.Id, entity.State, _currentUserDetails.CurentUserId,
                    roleIds, entity.CreatedBy, request.Trigger, request.Comments, response, actionsTaken, dimensions, actorContext: request.ActorContext).ConfigureAwait(false);

                if (!transitionResult.IsSuccess)
                    return response;

                // Captured from the transition result. These values drive the entity update, the
                // history entry and the response.
                var isEntityStateChanged = transitionResult.IsEntityStateChanged;
                var newEntityState = transitionResult.NewState;
                var newStateTypeId = transitionResult.NewStateTypeId;
                var nextUiScreen = transitionResult.NextUiScreen;
                // A state change without a state type would leave the entity inconsistent, so it
                // is rejected before any write.
                if (isEntityStateChanged && !newStateTypeId.HasValue)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "An unexpected error occurred.";
                    return response;
                }
                
                // Notifications come from the transition result and are mapped after commit below.
                var notifications = transitionResult.Notifications;

                var utcNow = DateTime.UtcNow;
                var currentUserId = _currentUserDetails.CurentUserId;
                // Used only for the display name in the new history entry. A missing user gives a
                // null name.
                var actionUser = await new UsersRepo(_connectionString).GetUserDetailsAsync(currentUserId, orgId).ConfigureAwait(false);

                // Without a state change the entity keeps its stored state and state type. The
                // rest of the update still runs, so a trigger that stays in the same state still
                // records an action and rewrites the checks.
                if (transitionResult.IsEntityStateChanged)
                {
                    entity.State = newEntityState;
                    entity.StateTypeId = newStateTypeId;
                }

                // Site and category are always taken from the request, even when the state does
                // not change.
                entity.SiteId = request.SiteId;
                entity.CategoryId = request.CategoryId;
                entity.ModifiedOn = utcNow;
                entity.ModifiedBy = currentUserId;

                // The update opens its own connection, as create does, and the finally block
                // closes it.
                conn = new MySqlConnection(_connectionString);
                await conn.OpenAsync().ConfigureAwait(false);
                var transaction = await conn.BeginTransactionAsync().ConfigureAwait(false);

                using (transaction)
                {
                    // Zero rows means the entity was not updated. The rollback below then leaves
                    // the checks and the associations untouched as well.
                    var rows = await _repo.UpdateAsync(entity, transaction).ConfigureAwait(false);
                    if (rows <= 0)
                    {
                        transaction.Rollback();
                        response.Message = "An unexpected error occurred.";
                        return response;
                    }

                    // A null Checks value is passed to UpdateChecksAsync as null rather than
                    // serialised.
                    string checksJson = request.Checks != null
                        ? Newtonsoft.Json.JsonConvert.SerializeObject(request.Checks)
                        : null;

                    // Falls back to the stored state when the transition returns no new state
                    // name, so the action entry always carries a state.
                    var actionState = string.IsNullOrWhiteSpace(newEntityState) ? entity.State : newEntityState;
                    // The new action is appended to the previously stored action history, so
                    // earlier entries are kept.
                    var actionChecksJson = ActionChecksHelper.AppendAction(
                        oldChecks?.ActionChecks,
                        request.Checks,
                        request.ActorContext,
                        new ActionCheckEntryDto
                        {
                            UserId = currentUserId,
                            UserName = actionUser?.DisplayName,
                            StateName = actionState,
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
                    // Built from the request's checks. With null Checks the helper's result is
                    // passed along to the update as is.
                    var listPageChecksJson = ListPageChecksHelper.BuildListPageChecksJson(request.Checks);                    

                    // The checks, the history and the list-page JSON are updated together in one
                    // call under the same transaction as the entity.
                    var checksRows = await _repo.UpdateChecksAsync(
                        orgId, id, checksJson, actionChecksJson, listPageChecksJson, currentUserId, utcNow, transaction)
                        .ConfigureAwait(false);

                    // Falls back to inserting when no checks row was updated, for example a record
                    // created without checks. With null Checks no row is inserted.
                    if (request.Checks != null && checksRows <= 0)
                    {
                        // The fallback insert reuses the JSON already built above, so the inserted
                        // row matches what the update would have written.
                        await _repo.InsertChecksAsync(new SafetyKaizenV2ChecksDbo
                        {
                            SafetyKaizenV2Id = id,
                            OrganisationId = orgId,
                            Checks = checksJson,
                            ActionChecks = actionChecksJson,
                            ListPageChecks = listPageChecksJson,
                            CreatedOn = utcNow,
                            ModifiedOn = utcNow,
                            CreatedBy = currentUserId,
                            ModifiedBy = currentUserId,
                            Status = RecordStatus.Active
                        }, transaction).ConfigureAwait(false);
                    }

                    // Sync module associations
                    var syncSuccess = await ModuleAssociationHelper.SyncAssociationsAsync(
                        conn, transaction, orgId, moduleId, id, request.CategoryId, request.Checks, currentUserId, true).ConfigureAwait(false);
                    if (!syncSuccess)
                    {
                        transaction.Rollback();
                        response.Message = "Failed to sync module associations.";
                        return response;
                    }

                    // After this point the write is final. Everything below only builds and queues
                    // notifications, and a failure there sends the method to the catch with the
                    // record already saved.
                    transaction.Commit();

                    // Notifications
                    var orgDbo = await new OrganisationRepo(_connectionString).GetOrgById(orgId).ConfigureAwait(false);
                    // The organisation is fetched only after commit, just for the footer. A
                    // missing organisation or missing settings gives the default footer.
                    var emailFooter = GetValueFromAdditionalSettings(orgDbo?.AdditionalSettings,
                        "emailFooter");
                    var contextParams = new Dictionary<string, string>
                    {
                        { "safetyKaizenId", id.ToString() },
                        { "orgId", orgId.ToString() },
                        { "viewLink", GenerateSafetyKaizenV2Link(orgId, id) },
                        { "emailFooter", emailFooter }
                    };
                    var notificationRequests = new List<NotificationOrchestratorRequestDto>();
                    LogInfo($"Safety Kaizen V2 Notification Count from State Router: {notifications?.Count ?? 0}");
                    LogInfo($"Safety Kaizen V2 ActorContext from State Router: {request.ActorContext}");
                    LogInfo($"STATIC_ACTOR_KEY - Safety Kaizen V2 Notifications from State Router: {notifications}");
                    if (notifications != null && notifications.Any())
                    {
                        // NotifyUserId is resolved from the history as it was before this update,
                        // because `oldChecks` was read before the new entry was appended. A static
                        // actor key that names the state just entered therefore does not see the
                        // current user's action.
                        notificationRequests.AddRange(notifications.Select(n => new NotificationOrchestratorRequestDto
                        {
                            TemplateId = n.TemplateId,
                            TargetType = n.TargetType,
                            RecipientScopePolicy = n.RecipientScopePolicy,
                            NotificationContext = new NotificationContextBuilder().Build(orgId, moduleId, "safety_kaizen_v2", id, contextParams),
                            EntityType = "safety_kaizen_v2",
                            NotifyUserId = ResolveNotifyUserId(n, entity.CreatedBy, oldChecks?.ActionChecks),
                            NotifyRoleId = n.NotifyRoleId,
                            NotifyDynamicActor = n.DynamicActorKey,
                            ActorContext = request.ActorContext,
                            EntityContext = new EntityContextDto
                            {
                                Parameters = contextParams
                            }
                        }));
                    }
                    LogInfo($"STATIC_ACTOR_KEY - Safety Kaizen V2 Notifications After Processing: {notificationRequests}");
                    LogInfo($"Safety Kaizen V2 NotificationRequest Count: {notificationRequests?.Count ?? 0}");
                    if (notificationRequests.Any())
                    {
                        LogInfo("Pushing Safety Kaizen V2 update notification events to NSQ");
                        var topicName = ConfigurationManager.AppSettings["NOTIFICATIONS_ORCHESTRATOR_TOPIC_NAME"];
                        NsqHelper.AddToNSQ(notificationRequests, topicName, false);
                    }

                    response.Status = ResponseStatus.Success;
                    response.Data = new { Id = id };
                    // The next screen suggested by the workflow is returned alongside the id so
                    // the client can navigate after saving.
                    response.NextUiScreen = nextUiScreen;
                }
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(UpdateSafetyKaizenV2Async));
            }
            finally
            {
                if (conn != null && conn.State == ConnectionState.Open)
                    await conn.CloseAsync().ConfigureAwait(false);
            }

            return response;
        }

        /// <summary>
        /// Returns the creator's id for the "Creator" key. Otherwise it returns the user of the
        /// latest ActionsTaken entry whose StateName matches the key. Returns 0 when nothing can be
        /// resolved, and 0 means no user.
        /// </summary>
        public int GetStaticActorUserId(string staticActorKey, int createdById, JToken actionChecks)
        {
            LogInfo($"STATIC_ACTOR_KEY - Static Actor Key in GetStaticActorUserId: {staticActorKey}");
            // The Creator check, which ignores case, comes before the blank and null checks, so
            // the creator's id is returned even when there is no action history at all.
            if (string.Equals(staticActorKey, "Creator", StringComparison.OrdinalIgnoreCase))
            {
                LogInfo($"STATIC_ACTOR_KEY - Static Actor Key is Creator in GetStaticActorUserId, Returning the method result");
                return createdById;
            }
            LogInfo($"STATIC_ACTOR_KEY - Static Actor Key is not Creator in GetStaticActorUserId, Continuing with ActionChecks Processing");

            // A blank key or a missing history resolves to 0, which callers treat as no user.
            if (string.IsNullOrWhiteSpace(staticActorKey) || actionChecks == null)
                return 0;
            LogInfo($"STATIC_ACTOR_KEY - Parsing Action Checks in GetStaticActorUserId");
            // Action checks may be stored as a JSON string inside a token. Unparseable text
            // resolves to no user rather than throwing.
            if (actionChecks.Type == JTokenType.String)
            {
                try { actionChecks = JToken.Parse((string)actionChecks); }
                catch (Exception) { return 0; }
            }

            LogInfo($"STATIC_ACTOR_KEY - Action Checks Parsed in GetStaticActorUserId");
            LogInfo($"STATIC_ACTOR_KEY - Extracting ActionsTaken in GetStaticActorUserId");
            var actionChecksObj = actionChecks as JObject;
            LogInfo($"STATIC_ACTOR_KEY - ActionChecks Object in GetStaticActorUserId: {actionChecksObj}");
            // The history must be a JSON object. A top-level array, or any other token type,
            // resolves to 0.
            if (actionChecksObj == null)
                return 0;

            // The object must hold an `ActionsTaken` array. A missing key or a non-array value
            // resolves to 0.
            var actionChecksModel = actionChecksObj["ActionsTaken"] as JArray;
            LogInfo($"STATIC_ACTOR_KEY - ActionsTaken Extracted in GetStaticActorUserId: {actionChecksModel}");
            if (actionChecksModel == null)
                return 0;
            
            LogInfo($"STATIC_ACTOR_KEY - Fetching Latest ActionsTaken in GetStaticActorUserId");
            // Entries are matched by StateName, not by an actor field, and the newest ActedOn
            // wins. Entries without ActedOn sort last.
            var latest = actionChecksModel
                .Where(x => string.Equals((string)x["StateName"], staticActorKey, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(x => (DateTime?)x["ActedOn"])
                .FirstOrDefault();
            // Example: the key "reviewed" with two entries whose StateName is "Reviewed", one with
            // UserId 12 and an earlier ActedOn, the other with UserId 15 and a later ActedOn,
            // resolves to 15.
            LogInfo($"STATIC_ACTOR_KEY - Latest ActionsTaken in GetStaticActorUserId: {latest}");
            if (latest == null)
                return 0;
            LogInfo($"STATIC_ACTOR_KEY - Fetching UserId from Latest ActionsTaken: {latest["UserId"]}");
            // A missing or null UserId gives 0.
            return (int?)latest["UserId"] ?? 0;
        }

        /// <summary>
        /// An explicit NotifyUserId always takes precedence. Otherwise the static actor key
        /// decides, and null means target by role or dynamic actor only.
        /// </summary>
        public int? ResolveNotifyUserId(WorkflowTransitionNotificationDto notification, int createdById, JToken actionChecks)
        {
            // An explicit user id skips the history entirely, even when a static actor key is also
            // set.
            if (notification.NotifyUserId.HasValue)
                return notification.NotifyUserId;
            LogInfo($"STATIC_ACTOR_KEY - ActionChecks in ResolveNotifyUserId: {actionChecks}");
            // With neither a user id nor a static actor key, the notification is left to role or
            // dynamic-actor targeting.
            if (string.IsNullOrWhiteSpace(notification.StaticActorKey))
                return null;
            LogInfo($"STATIC_ACTOR_KEY - StaticActorKey in ResolveNotifyUserId: {notification.StaticActorKey}");
            // The history here may be a JSON string token read from storage. GetStaticActorUserId
            // parses it itself.
            var userId = GetStaticActorUserId(notification.StaticActorKey, createdById, actionChecks);
            LogInfo($"STATIC_ACTOR_KEY - UserId from ActionsTaken in ResolveNotifyUserId: {userId}");
            // Turns the 0 sentinel into null so no user is targeted.
            return userId > 0 ? userId : (int?)null;
        }

        /// <summary>
        /// Returns the single record with its checks, history and list-page JSON turned into
        /// tokens. An unknown organisation or record gives Fail with a message rather than an
        /// exception.
        /// </summary>
        public async Task<BaseResponse> GetSafetyKaizenV2ByIdAsync(int orgId, int id)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var organisation = await new OrganisationRepo(_connectionString)
                    .GetOrgById(orgId).ConfigureAwait(false);

                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                // The details query is scoped by organisation as well as by id.
                var dto = await _repo.GetDetailsByIdAsync(orgId, id).ConfigureAwait(false);
                if (dto == null)
                {
                    response.Message = "Safety Kaizen V2 not found by given ID";
                    return response;
                }

                // Parse errors in the stored JSON are logged and absorbed, so a malformed column
                // does not fail the read.
                ParseChecksJson(dto);

                response.Status = ResponseStatus.Success;
                response.Data = dto;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(GetSafetyKaizenV2ByIdAsync));
            }
            return response;
        }

        /// <summary>
        /// Validation failures here set Error rather than leaving Fail, unlike the other methods.
        /// The PDF is first written to a local path under the application root and then uploaded.
        /// The response carries the relative path, which is shared by the local copy and the
        /// upload.
        /// </summary>
        public async Task<BaseResponse> ExportSafetyKaizenV2PDFAsync(int orgId, int id)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var organisation = await new OrganisationRepo(_connectionString)
                    .GetOrgById(orgId).ConfigureAwait(false);

                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                // Fetch single record with checks
                var dto = await _repo.GetDetailsByIdAsync(orgId, id).ConfigureAwait(false);

                if (dto == null)
                {
                    response.Message = "Safety Kaizen V2 not found by given ID";
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                // Must run before the maps and payload below are built, because they read the
                // parsed Checks and ActionChecks tokens rather than the raw strings.
                ParseChecksJson(dto);

                // Build file path and generate PDF
                var exportsFolder = ConfigurationManager.AppSettings["SAFETY_KAIZEN_EXPORT_FOLDER"];
                if (string.IsNullOrWhiteSpace(exportsFolder))
                {
                    response.Message = "Safety Kaizen V2 exports folder configuration is missing.";
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                // The organisation's time zone id is used both in the export file name and in the
                // JsReport payload.
                var timeZone = new OrganisationRepo(_conn).GetTimeZoneByOrgId(orgId);

                var moduleId = new TaltetorRepo(_connectionString).GetMimetoModuleIdByModuleName("Safety Kaizen V2");
                // The file extension comes from configuration per organisation, module and
                // category, and is combined into the file name by the export helper.
                var fileExtension = await JsReportPdfExportHelper.GetConfiguredFileExtensionAsync(
                    _connectionString,
                    orgId,
                    moduleId,
                    dto.CategoryId).ConfigureAwait(false);
                // Slashes in the UID are replaced because they would otherwise become directory
                // separators in the file name.
                var relativePath = Path.Combine(exportsFolder,
                    JsReportPdfExportHelper.BuildExportFileName(
                        "TELMEVO_SafetyKaizen_",
                        dto.Uid.ToString().Replace("/", "_"),
                        dto.CategoryName,
                        fileExtension,
                        timeZone));
                // MapPath turns the relative path into a physical path under the web application's
                // root, so the file is written inside the site folder before upload.
                var filePath = HttpContext.Current.Server.MapPath("~/" + relativePath);
                var directoryPath = Path.GetDirectoryName(filePath);
                // The export folder is created on first use. Later calls find it already there.
                if (!Directory.Exists(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                }
                var organisationBannerPath = organisation.OrganisationBanner ?? string.Empty;
                // Both name maps are built once and shared by the JsReport payload and the
                // built-in renderer, so whichever renderer runs, user ids and linked records show
                // as names.
                var userIdNameMap = UserAssociationMapBuilder.BuildForConfigChecksToken(dto.Checks, _connectionString);
                var moduleAssociationNameMap = await ModuleAssociationHelper.GetAssociatedEntityNamesFromChecksAsync(_connectionString, dto.Checks).ConfigureAwait(false);
                // Read from the parsed history, so it relies on ParseChecksJson having run above.
                var submittedByName = GetSubmittedByNameFromActionChecks(dto.ActionChecks);
                // Fetched before the renderer is chosen, but used only inside the JsReport payload
                // builder.
                var associatedActionTrackers = await JsReportPdfExportHelper.GetAssociatedActionTrackersAsync(
                    _connectionString,
                    orgId,
                    id,
                    moduleId).ConfigureAwait(false);

                // The payload builder only runs if the JsReport path is attempted. When it returns
                // false, the built-in PDF helper renders to the same filePath.
                var jsReportGenerated = await PdfExportSwitchHelper.TryRenderPdfViaJsReportAsync(
                    _connectionString,
                    orgId,
                    moduleId,
                    dto.CategoryId,
                    () =>
                    {
                        // Null names become empty strings so the template always sees every key.
                        // InitiatedBy and InitiatedByName carry the same value, and both dates are
                        // written in the round-trip "o" format.
                        var payload = new JObject
                        {
                            ["Id"] = dto.Id,
                            ["Uid"] = dto.Uid ?? string.Empty,
                            ["OrganisationId"] = orgId,
                            ["OrganisationName"] = organisation.OrganisationName ?? string.Empty,
                            ["OrganisationBanner"] = organisation.OrganisationBanner ?? string.Empty,
                            ["SiteId"] = dto.SiteId,
                            ["SiteName"] = dto.SiteName ?? string.Empty,
                            ["CategoryId"] = dto.CategoryId,
                            ["CategoryName"] = dto.CategoryName ?? string.Empty,
                            ["InitiatedBy"] = dto.InitiatedByName ?? string.Empty,
                            ["InitiatedByName"] = dto.InitiatedByName ?? string.Empty,
                            ["StateName"] = dto.StateName ?? string.Empty,
                            ["CreatedOn"] = dto.CreatedOn.ToString("o"),
                            ["ModifiedOn"] = dto.ModifiedOn.ToString("o"),
                            ["SubmittedByName"] = submittedByName ?? string.Empty
                        };
                        // The base payload merges the record fields with the checks and the
                        // history, using the time zone and both name maps. The null argument is
                        // passed at that parameter's position.
                        var dynamicPayload = JsReportNormaliser.BuildBasePayload(
                            "Safety Kaizen V2",
                            payload,
                            dto.Checks,
                            null,
                            dto.ActionChecks,
                            timeZone,
                            userIdNameMap,
                            moduleAssociationNameMap);
                        // The trackers are applied, then media URLs are normalised, both on the
                        // same payload object before it is returned.
                        JsReportPdfExportHelper.ApplyAssociatedActionTracker(dynamicPayload, associatedActionTrackers);
                        JsReportNormaliser.NormaliseMediaUrls(dynamicPayload);
                        return Task.FromResult(dynamicPayload);
                    },
                    filePath,
                    message => LogInfo(message, null, nameof(ExportSafetyKaizenV2PDFAsync)),
                    exception => LogError(exception, null, nameof(ExportSafetyKaizenV2PDFAsync))).ConfigureAwait(false);

                // The built-in renderer receives the banner path, the name maps and the submitter
                // name, but not the time zone or the configured extension.
                if (!jsReportGenerated)
                {
                    ExportSafetyKaizenV2PdfHelper.ExportSafetyKaizenV2PDF(
                        dto,
                        organisationBannerPath,
                        userIdNameMap,
                        moduleAssociationNameMap,
                        filePath,
                        submittedByName);
                }
                // Uploads whichever renderer produced the file. The returned path is relative, for
                // S3 and the site root.
                AttachmentsHelper.UploadFileToS3(filePath, relativePath);

                // Success is reported only after the upload call returns. Any exception from
                // rendering or upload goes to the catch instead.
                response.Status = ResponseStatus.Success;
                response.Data = new BaseResponseData
                {
                    ExportResponse = new ExportResponse { FilePath = relativePath }
                };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(ExportSafetyKaizenV2PDFAsync));
            }
            return response;
        }

        /// <summary>
        /// Soft-deletes the checks row and then the entity. The two calls run separately with no
        /// shared transaction, and only the entity's row count decides the response. The deleting
        /// user is recorded by both calls.
        /// </summary>
        public async Task<BaseResponse> DeleteSafetyKaizenV2Async(int orgId, int id)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                var organisation = await new OrganisationRepo(_connectionString).GetOrgById(orgId).ConfigureAwait(false);
                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                // The existence check is scoped by organisation, so another organisation's id
                // gives the not-found message.
                var entity = await _repo.GetByIdAsync(orgId, id).ConfigureAwait(false);
                if (entity == null)
                {
                    response.Message = "Safety Kaizen V2 not found by given ID";
                    return response;
                }

                var currentUserId = _currentUserDetails.CurentUserId;
                var utcNow = DateTime.UtcNow;

                // Soft-delete checks first, then the entity
                await _repo.DeleteChecksAsync(orgId, id, currentUserId).ConfigureAwait(false);

                // Zero rows from the entity delete gives Fail with the generic message.
                var rows = await _repo.SoftDeleteAsync(orgId, id, currentUserId, utcNow).ConfigureAwait(false);

                if (rows <= 0)
                {
                    response.Message = "An unexpected error occurred.";
                    return response;
                }

                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(DeleteSafetyKaizenV2Async));
            }

            return response;
        }

        /// <summary>
        /// Returns one page of records the current user may see, each with its checks parsed, its
        /// associated modules and a pending-with value. The caller's filter object is changed in
        /// place: its site, category, date, pending and show-own fields are rewritten before the
        /// query.
        /// </summary>
        public async Task<BaseResponse> GetSafetyKaizenV2ListAsync(
            int orgId, SafetyKaizenV2FilterParamDto filter)
        {
            // Starts as Success, unlike the other methods, because an empty list is a valid
            // result.
            var response = new BaseResponse(ResponseStatus.Success);
            try
            {
                // A null filter becomes a default one, so every later step can write to it.
                if (filter == null)
                    filter = new SafetyKaizenV2FilterParamDto();

                // Resolve user's accessible sites
                if (filter.SiteIds == null || !filter.SiteIds.Any())
                    filter.SiteIds = new IncidentsRepo(_conn).GetUserAccessibleSites(orgId, _currentUserDetails.CurentUserId);


                // Convert FromDate/ToDate from org timezone to UTC
                var timeZone = new OrganisationRepo(_conn).GetTimeZoneByOrgId(orgId);
                // An unknown time zone id throws here, and the catch turns that into an error
                // response.
                var tz = TimeZoneInfo.FindSystemTimeZoneById(timeZone);

                // FromDate is taken as the start of that local day and converted to UTC.
                if (filter.FromDate.HasValue)
                    filter.FromDate = TimeZoneInfo.ConvertTimeToUtc(filter.FromDate.Value.Date, tz);

                // ToDate is widened to the last tick of that local day, so records from the whole
                // end date are included. In a UTC+5:30 zone, a ToDate of 10 Jan becomes 10 Jan
                // 18:29:59.9999999 UTC.
                if (filter.ToDate.HasValue)
                    filter.ToDate = TimeZoneInfo.ConvertTimeToUtc(filter.ToDate.Value.Date.AddDays(1).AddTicks(-1), tz);

                // The module id lookup gets the shared `_conn` object here, where other methods
                // pass the connection string.
                var moduleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Safety Kaizen V2");

                // Requested category ids are narrowed to those the user may access in this module.
                // The last argument is true here and in the bulk export.
                filter.CategoryIds = ResolveAccessibleModuleTypeIds(
                    _connectionString,
                    _currentUserDetails.CurentUserId,
                    orgId,
                    moduleId,
                    filter.CategoryIds,
                    true);

                if (filter.ShowPendingWithMe)
                {
                    var userId = _currentUserDetails.CurentUserId;
                    // These ids are records waiting on the current user in this module. They
                    // become an extra filter for the query.
                    var eligibleIds = _repo.GetPendingWithMeKaizenIds(orgId, moduleId, userId);
                    // -1 matches no id. It keeps an empty pending list from being treated as "no
                    // filter" and returning every record.
                    filter.PendingWithMeIds = eligibleIds.Any() ? eligibleIds : new List<int> { -1 };
                }

                var currentUserId = _currentUserDetails.CurentUserId;
                // When the visibility rules say so, the query is limited to the current user's own
                // records through ShowOwnUserId.
                if (VisibilityQueryHelper.ShouldApplyShowOwnFilter(_conn, orgId, currentUserId, moduleId))
                    filter.ShowOwnUserId = currentUserId;

                // The repository applies all filter fields, paging included, and returns the page
                // together with the total record count.
                var result = await _repo.GetAllAsync(orgId, filter).ConfigureAwait(false);

                if (result?.SafetyKaizenList != null)
                {
                    // Parse errors are absorbed per record, so one bad row does not fail the page.
                    foreach (var item in result.SafetyKaizenList)
                        ParseChecksJson(item);
                }

                // Runs even when the result is null. The method itself returns early for a null or
                // empty list.
                await AttachAssociatedModulesToSafetyKaizenListAsync(orgId, moduleId, result?.SafetyKaizenList).ConfigureAwait(false);

                // Fetch PendingWith for all records in the page
                if (result?.SafetyKaizenList != null && result.SafetyKaizenList.Any())
                {
                    // The pending-with names are fetched in one call for all ids on the page,
                    // rather than per record.
                    var ids = result.SafetyKaizenList.Select(x => x.Id).ToList();
                    // Pending names are fetched for the current page only. Records missing from
                    // the map get null.
                    var pendingMap = _repo.GetPendingWithNames(orgId, moduleId, ids);
                    foreach (var item in result.SafetyKaizenList)
                        item.PendingWith = pendingMap.TryGetValue(item.Id, out var pw) ? pw : null;
                }

                // If the repository returned null, this dereference throws and the catch reports
                // an error.
                response.Data = new SafetyKaizenV2ListResponseDto
                {
                    SafetyKaizenList = result.SafetyKaizenList,
                    TotalRecords = result.RecordCount
                };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(GetSafetyKaizenV2ListAsync));
            }
            return response;
        }

        /// <summary>
        /// Exports the whole filtered set, first through the JsReport list exporter and then as a
        /// CSV if that returns null. The filter preparation matches the list method, but without
        /// the pending-with-me and show-own filters. An empty result gives Fail with "No records
        /// found." and no file is written.
        /// </summary>
        public async Task<BaseResponse> ExportSafetyKaizenV2Async(
            int orgId, SafetyKaizenV2FilterParamDto filter)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                if (filter == null)
                    filter = new SafetyKaizenV2FilterParamDto();

                // Zero page number and limit are set for export, which here means the full
                // filtered set rather than one page.
                filter.PageNumber = 0;
                filter.PageLimit = 0;

                // One repository instance supplies both the organisation and its time zone id. An
                // unknown zone id makes FindSystemTimeZoneById throw into the catch.
                var organisationRepo = new OrganisationRepo(_connectionString);
                var organisation = await organisationRepo.GetOrgById(orgId).ConfigureAwait(false);
                var timeZone = organisationRepo.GetTimeZoneByOrgId(orgId);
                var tz = TimeZoneInfo.FindSystemTimeZoneById(timeZone);

                // The export folder and the date format for the file name both come from app
                // settings.
                var folder = ConfigurationManager.AppSettings["SAFETY_KAIZEN_EXPORT_FOLDER"];
                var format = ConfigurationManager.AppSettings["EXPORTED_FILE_DATE_FORMAT"];

                // Resolve user's accessible sites once
                if (filter.SiteIds == null || !filter.SiteIds.Any())
                    filter.SiteIds = new IncidentsRepo(_conn).GetUserAccessibleSites(orgId, _currentUserDetails.CurentUserId);

                // Resolved by name, as in the other methods, and passed to both the category
                // access check and the JsReport exporter.
                var moduleId = new TaltetorRepo(_connectionString).GetMimetoModuleIdByModuleName("Safety Kaizen V2");

                filter.CategoryIds = ResolveAccessibleModuleTypeIds(
                    _connectionString,
                    _currentUserDetails.CurentUserId,
                    orgId,
                    moduleId,
                    filter.CategoryIds,
                    true);
                // Same local-day conversion as the list method: FromDate becomes the start of that
                // local day in UTC, and ToDate becomes the last tick of that local day in UTC.
                if (filter.FromDate.HasValue)
                    filter.FromDate = TimeZoneInfo.ConvertTimeToUtc(filter.FromDate.Value.Date, tz);
                if (filter.ToDate.HasValue)
                    filter.ToDate = TimeZoneInfo.ConvertTimeToUtc(filter.ToDate.Value.Date.AddDays(1).AddTicks(-1), tz);

                var result = await _repo.GetAllAsync(orgId, filter).ConfigureAwait(false);
                if (result?.SafetyKaizenList == null || !result.SafetyKaizenList.Any())
                {
                    response.Message = "No records found.";
                    return response;
                }
                // The file name is the fixed prefix followed by the current organisation-local
                // time, formatted with the configured export date format.
                var orgDateTime = TimeConverter.LocalTime(DateTime.UtcNow, timeZone);
                var fileName = string.Format("TELMEVO_SafetyKaizen_{0}", orgDateTime.ToString(format));
                // The exporter gets the record ids to load checks from the Safety Kaizen V2 checks
                // table. It then calls BuildRecords with those checks keyed by record id. The list
                // entries still hold UTC times at this point.
                var jsReportExportResponse = await JsReportListExporter.TryExportAsync(new JsReportListExportRequest
                {
                    ConnectionString = _connectionString,
                    OrgId = orgId,
                    ModuleId = moduleId,
                    ModuleKey = "Safety Kaizen V2",
                    Organisation = organisation,
                    TimeZoneId = timeZone,
                    OrgDateTime = orgDateTime,
                    ExportsFolder = folder,
                    FileName = fileName,
                    ChecksTable = ModuleChecksTable.SafetyKaizenV2,
                    RecordIds = result.SafetyKaizenList.Select(record => record.Id),
                    BuildRecords = checks => BuildSafetyKaizenV2ListRecords(result.SafetyKaizenList, timeZone, checks),
                    LogError = exception => LogError(exception, null, nameof(ExportSafetyKaizenV2Async))
                }).ConfigureAwait(false);
                // A non-null result means JsReport handled the export and its response is returned
                // as is. CSV is only the fallback.
                if (jsReportExportResponse != null)
                {
                    return jsReportExportResponse;
                }

                // The CSV fallback uses the same file name with a .csv extension inside the same
                // export folder.
                var relativePath = Path.Combine(folder, string.Format("{0}{1}", fileName, ".csv"));
                var filePath = HttpContext.Current.Server.MapPath("~/" + relativePath);
                var directoryPath = Path.GetDirectoryName(filePath);
                if (!Directory.Exists(directoryPath))
                    Directory.CreateDirectory(directoryPath);

                // Timestamps are shifted to local time in place, and only on the CSV path.
                // JsReport converts them itself through LocalDate.
                foreach (var item in result.SafetyKaizenList)
                {
                    item.CreatedOn = TimeConverter.LocalTime(item.CreatedOn, timeZone);
                    item.ModifiedOn = TimeConverter.LocalTime(item.ModifiedOn, timeZone);
                }

                // The table is built from the list after its timestamps were shifted to local
                // time, so the CSV shows local times.
                ExcelHelper.WriteDataToCSV(
                    ConvertSafetyKaizenV2ToDataTable(result.SafetyKaizenList), filePath);
                // The local file is uploaded under the same relative path that the response
                // returns.
                AttachmentsHelper.UploadFileToS3(filePath, relativePath);

                response.Status = ResponseStatus.Success;
                response.Data = new BaseResponseData
                {
                    ExportResponse = new ExportResponse { FilePath = relativePath }
                };
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(ExportSafetyKaizenV2Async));
            }
            return response;
        }

        /// <summary>
        /// Maps each list record to one JSON record for the JsReport list export. Text fields are
        /// copied, and the two timestamps are converted to local dates with the given time zone id.
        /// List-page checks use the parsed token when present and otherwise the raw string. The
        /// full checks are looked up by record id in the dictionary the exporter supplies.
        /// </summary>
        private static JArray BuildSafetyKaizenV2ListRecords(
            List<SafetyKaizenV2ResponseDto> kaizens,
            string timeZoneId,
            IDictionary<int, string> checksByRecordId)
        {
            return new JsReportRecordMapper<SafetyKaizenV2ResponseDto>()
                .Text("Uid", kaizen => kaizen.Uid)
                .Text("InitiatedByName", kaizen => kaizen.InitiatedByName)
                .Text("SiteName", kaizen => kaizen.SiteName)
                .Text("CategoryName", kaizen => kaizen.CategoryName)
                .Text("StateName", kaizen => kaizen.StateName)
                .Text("PendingWith", kaizen => kaizen.PendingWith)
                .LocalDate("CreatedOn", kaizen => kaizen.CreatedOn, timeZoneId)
                .LocalDate("ModifiedOn", kaizen => kaizen.ModifiedOn, timeZoneId)
                .ListPageChecks(kaizen => (object)kaizen.ListPageChecks ?? kaizen.ListPageChecksString)
                .Checks(checksByRecordId, record => record.Id)
                .Build(kaizens);
        }


        /// <summary>
        /// Builds a UID from the organisation's configured attributes joined by the separator, then
        /// appends the next free five-digit serial for that prefix. It throws when the
        /// configuration is absent or invalid.
        /// </summary>
        private async Task<string> GenerateSafetyKaizenV2UidAsync(int orgId, SafetyKaizenV2ShortCodesDto shortCodes)
        {
            // UID settings live in the organisation's preferences, inside the PageFlags JSON
            // string.
            var response = await new OrganisationRepo(_connectionString)
                .GetOrganisationPreferences(orgId).ConfigureAwait(false);

            // PageFlags is a JSON array of single-key objects. The first object with the UID
            // options key wins, and later duplicates are ignored.
            var pageFlags = Newtonsoft.Json.JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(response.PageFlags);
            var flag = pageFlags.FirstOrDefault(p => p.ContainsKey("SafetyKaizenV2UIDFormatOptions"));
            if (flag == null)
                throw new InvalidOperationException("Safety Kaizen V2 UID format options not found in organisation preferences");

            // Nested JSON objects come back from the dictionary deserialisation as JObject. Any
            // other value type makes this null, which the check below reports as invalid
            // configuration.
            var formatToken = flag["SafetyKaizenV2UIDFormatOptions"] as JObject;
            // The options are read with the inspection UID options type, so both modules use the
            // same shape of settings.
            var formatOptions = formatToken?.ToObject<InspectionUIDFormatOptions>();

            if (formatOptions == null || formatOptions.Attributes == null || !formatOptions.Attributes.Any())
                throw new InvalidOperationException("Invalid Safety Kaizen V2 UID format configuration");

            // The separator defaults to "/" when it is not configured.
            var separator = formatOptions.Separator ?? "/";
            var optionalAttributes = formatOptions.OptionalAttributes ?? new List<string>();

            var parts = new List<string>();

            // Parts are added in configured order. Example: attributes OrganisationShortCode,
            // SiteShortCode, CurrentYear and FiveDigitSerialNumber, with organisation code ABC,
            // site code S1 and a two-digit year of 25, give the prefix ABC/S1/25.
            foreach (var attr in formatOptions.Attributes)
            {
                // Skip optional attribute if its value is empty
                if (optionalAttributes.Contains(attr) && attr == "SiteShortCode" && string.IsNullOrEmpty(shortCodes.SiteShortCode))
                    continue;

                switch (attr)
                {
                    // The serial is always appended last, after the loop, so its position in the
                    // configured attribute list has no effect here.
                    case "FiveDigitSerialNumber":
                        break;
                    case "OrganisationShortCode":
                        // A configured organisation short-code value takes precedence over the
                        // organisation's own short code.
                        parts.Add(!string.IsNullOrEmpty(formatOptions.OrganisationShortCodeValue)
                            ? formatOptions.OrganisationShortCodeValue
                            : shortCodes.OrganisationShortCode);
                        break;
                    case "SiteShortCode":
                        parts.Add(shortCodes.SiteShortCode);
                        break;
                    case "CategoryShortCode":
                        parts.Add(shortCodes.CategoryShortCode);
                        break;
                    case "CurrentYear":
                        // Two-digit year from UTC, so 2025 gives "25". Near midnight on New Year
                        // this can differ from the organisation's local year.
                        parts.Add(DateTime.UtcNow.Year.ToString().Substring(2));
                        break;
                    case "SK":
                        parts.Add("SK");
                        break;
                    case "CustomPrefix":
                        // A missing custom prefix adds an empty part, which leaves two separators
                        // next to each other. CustomPrefix followed by the serial then gives
                        // "/00001" with the default separator.
                        parts.Add(formatOptions.CustomPrefixValue ?? "");
                        break;
                    default:
                        // An unrecognised attribute name aborts UID generation. The caller's catch
                        // then turns this into a generic error response.
                        throw new InvalidOperationException($"Unknown Safety Kaizen V2 UID attribute: {attr}");
                }
            }

            // This prefix leaves out the serial. It is compared against stored UIDs to find the
            // highest serial already used.
            var basePrefix = string.Join(separator, parts);

            // All existing UIDs for the organisation are loaded and filtered here in memory.
            var existingUids = await _repo.GetExistingUidsAsync(orgId).ConfigureAwait(false);
            var existingNumbers = new List<int>();
            foreach (var u in existingUids)
            {
                // Only UIDs that extend the current prefix plus one separator count toward the
                // serial; a UID with another site or category code is ignored, so each prefix
                // keeps its own sequence.
                if (u.StartsWith(basePrefix + separator))
                {
                    // Example: with the prefix ABC/S1/25, the UID ABC/S1/25/00012 yields the
                    // suffix 00012, which parses to 12. With the shorter prefix ABC, that same UID
                    // yields S1/25/00012, which fails to parse and is skipped.
                    var suffix = u.Substring((basePrefix + separator).Length);
                    // Suffixes that are not plain integers are skipped, so they never raise the
                    // next serial.
                    if (int.TryParse(suffix, out var num))
                        existingNumbers.Add(num);
                }
            }

            // The next serial is the highest existing one plus one, starting at 1 when none match.
            // With existing suffixes 00003 and 00007 the new UID ends in 00008. Gaps are not
            // refilled.
            var nextNumber = existingNumbers.Any() ? existingNumbers.Max() + 1 : 1;
            // "D5" pads to five digits, so 42 becomes "00042". Past 99999 the number simply grows
            // wider.
            parts.Add(nextNumber.ToString("D5"));

            // The parts, now including the serial, are joined again, so with existing serials up
            // to 12 the example UID becomes ABC/S1/25/00013.
            return string.Join(separator, parts);
        }

        /// <summary>
        /// Builds the link to a record's edit page used in notification emails. It throws when the
        /// portal base URL for the organisation is not configured.
        /// </summary>
        private string GenerateSafetyKaizenV2Link(int orgId, int id)
        {
            var portalUrl = PortalLinkHelper.PortalLink("TELMEVO_PORTAL_BASE_URL", orgId);
            if (string.IsNullOrWhiteSpace(portalUrl))
                throw new Exception("TELMEVO_PORTAL_BASE_URL is not configured.");

            // A trailing slash on the configured URL is removed so the joined link never has a
            // double slash.
            return $"{portalUrl.TrimEnd('/')}/#/kaizen-v2/edit-kaizen-v2/{id}";
        }

        /// <summary>
        /// Reads one string value from the organisation's additional settings JSON. Null, empty or
        /// blank JSON also gives the default footer.
        /// </summary>
        private string GetValueFromAdditionalSettings(string additionalSettingsJson, string key)
        {
            if (!string.IsNullOrWhiteSpace(additionalSettingsJson))
            {
                var settings = JObject.Parse(additionalSettingsJson);
                
                // Only a string value is used. A missing or non-string key falls back to the
                // default footer. Malformed JSON throws.
                if (settings?[key] != null && settings[key].Type == JTokenType.String)
                    return settings[key].ToString();
            }
            return "TELMEVO Team";
        }

       

        /// <summary>
        /// Fills the three token fields from their stored strings on the given record. Each field
        /// is parsed independently, so a failure in one leaves the other two unaffected. Blank text
        /// or the literal "null" leaves a field untouched.
        /// </summary>
        private void ParseChecksJson(SafetyKaizenV2ResponseDto dto)
        {
            // The literal text "null" is treated like an empty value, so Checks stays null.
            if (dto != null && !string.IsNullOrWhiteSpace(dto.ChecksString) && dto.ChecksString != "null")
            {
                try
                {
                    // JObject.Parse accepts only a JSON object. Stored checks that are an array or
                    // a scalar therefore fail here and are logged, leaving Checks null.
                    dto.Checks = JObject.Parse(dto.ChecksString);
                }
                catch (Exception ex)
                {
                    LogError(ex, null, nameof(ParseChecksJson));
                    // Leaves Checks as null — serialises cleanly in the response
                }
            }

            if (dto != null && !string.IsNullOrWhiteSpace(dto.ActionChecksString) && dto.ActionChecksString != "null")
            {
                try
                {
                    // The history is parsed as any JSON token, so it is not limited to an object
                    // as the checks are.
                    dto.ActionChecks = JToken.Parse(dto.ActionChecksString);
                }
                catch (Exception ex)
                {
                    LogError(ex, null, nameof(ParseChecksJson));
                    // On parse failure the raw text is kept as a string token so the client still
                    // receives it.
                    dto.ActionChecks = (JToken)dto.ActionChecksString; // serializes as plain string — still readable by client
                }
            }

            if (dto != null && !string.IsNullOrWhiteSpace(dto.ListPageChecksString) && dto.ListPageChecksString != "null")
            {
                try
                {
                    // List-page checks follow the same rule as the history: any valid token is
                    // accepted, and on failure the raw text is kept as a string token.
                    dto.ListPageChecks = JToken.Parse(dto.ListPageChecksString);
                }
                catch (Exception ex)
                {
                    LogError(ex, null, nameof(ParseChecksJson));
                    dto.ListPageChecks = (JToken)dto.ListPageChecksString;
                }
            }
        }

        /// <summary>
        /// Finds the name of the user who submitted the record, for the PDF export. It reads only a
        /// parsed object holding an ActionsTaken array; a history left as a string token gives
        /// null.
        /// </summary>
        private string GetSubmittedByNameFromActionChecks(JToken actionChecks)
        {
            if (actionChecks == null || actionChecks.Type == JTokenType.Null)
                return null;

            // Returns the first action with a non-blank name whose state is "Submitted", in stored
            // order, not the latest one.
            var actionsTaken = (actionChecks as JObject)?["ActionsTaken"] as JArray;
            if (actionsTaken == null || !actionsTaken.Any())
                return null;

            foreach (var action in actionsTaken)
            {
                var stateName = action?["StateName"]?.ToString();
                if (string.Equals(stateName, "Submitted", StringComparison.OrdinalIgnoreCase))
                {
                    // An entry in the Submitted state with a blank name is skipped, and the search
                    // continues to later entries.
                    var userName = action["UserName"]?.ToString();
                    if (!string.IsNullOrWhiteSpace(userName))
                        return userName;
                }
            }

            return null;
        }

        /// <summary>
        /// Adds each record's linked module records using one lookup for the whole page instead of
        /// one per record.
        /// </summary>
        private async Task AttachAssociatedModulesToSafetyKaizenListAsync(
            int orgId,
            int moduleId,
            List<SafetyKaizenV2ResponseDto> safetyKaizens)
        {
            if (safetyKaizens == null || !safetyKaizens.Any())
                return;

            var recordIds = safetyKaizens.Select(i => i.Id).ToList();
            var associatedMap = await ModuleAssociationHelper
                .GetAssociatedRecordsForListAsync(_connectionString, orgId, moduleId, recordIds)
                .ConfigureAwait(false);

            foreach (var record in safetyKaizens)
            {
                // Records with no associations get an empty list rather than null.
                record.AssociatedModules = associatedMap.TryGetValue(record.Id, out var modules)
                    ? modules
                    : new List<AssociatedModuleRecordDto>();
            }
        }

        /// <summary>
        /// Builds the CSV table for the bulk export with seven fixed columns. The Status column
        /// shows the workflow state name.
        /// </summary>
        private DataTable ConvertSafetyKaizenV2ToDataTable(
            List<SafetyKaizenV2ResponseDto> safetyKaizens)
        {
            var dt = new System.Data.DataTable();

            dt.Columns.Add("Kaizen UID");
            dt.Columns.Add("Created on");
            dt.Columns.Add("Modified on");
            dt.Columns.Add("Initiated by");
            dt.Columns.Add("Site");
            dt.Columns.Add("Category");
            dt.Columns.Add("Status");

            foreach (var item in safetyKaizens)
            {
                var row = dt.NewRow();
                row["Kaizen UID"] = item.Uid;
                // Wrapping the date as ="..." makes spreadsheet apps show it as text instead of
                // reformatting it.
                row["Created on"] = "=\"" + item.CreatedOn.ToString("dd-MMM-yyyy hh:mm tt") + "\"";
                row["Modified on"] = "=\"" + item.ModifiedOn.ToString("dd-MMM-yyyy hh:mm tt") + "\"";
                row["Initiated by"] = item.InitiatedByName;
                row["Site"] = item.SiteName;
                row["Category"] = item.CategoryName;
                row["Status"] = item.StateName;
                dt.Rows.Add(row);
            }

            return dt;
        }

        /// <summary>
        /// The organisation's Safety Kaizen QR code, made as the site and user QR codes are: a PNG of the link to
        /// a new kaizen on the organisation's portal (TELMEVO_BASE_LINK_DOMAIN), saved in the organisation's
        /// SAFETY_KAIZEN_ATTACHMENTS_FOLDER and uploaded; answers its relative path.
        /// </summary>
        private async Task<string> GenerateKaizenQrCodeAsync(int orgId)
        {
            string subDomain = await new OrganisationRepo(_conn).GetSubDomainByOrgIdAsync(orgId).ConfigureAwait(false);
            // A missing subdomain falls back to "portal" as the value for the configured link
            // format. The QR code opens the page for adding a new kaizen for this organisation.
            string link = string.Format(ConfigurationManager.AppSettings["TELMEVO_BASE_LINK_DOMAIN"], subDomain ?? "portal")
                + $"/#/kaizen-v2/add-kaizen-v2?orgId={orgId}";
            // Error correction level Q is used, and each QR module is drawn 20 pixels wide in the
            // image.
            using (var qrCode = new QRCoder.QRCode(new QRCoder.QRCodeGenerator().CreateQrCode(link, QRCoder.QRCodeGenerator.ECCLevel.Q)))
            using (var image = qrCode.GetGraphic(20))
            {
                // A new GUID is used for every file name, so each generation writes a new image
                // instead of replacing the earlier one.
                string relativePath = Path.Combine(string.Format(ConfigurationManager.AppSettings["SAFETY_KAIZEN_ATTACHMENTS_FOLDER"], orgId), $"KaizenQrCode_{Guid.NewGuid()}.png");
                string filePath = HttpContext.Current.Server.MapPath(Path.Combine("~", relativePath));
                // CreateDirectory does nothing when the folder already exists, so no existence
                // check is needed here.
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                image.Save(filePath, System.Drawing.Imaging.ImageFormat.Png);
                AttachmentsHelper.UploadFileToS3(filePath, relativePath);
                return relativePath;
            }
        }

        /// <summary>
        /// Returns a printable PDF with the organisation's kaizen QR code, banner and name. It
        /// creates the QR image on first use and stores both the image path and the PDF path in the
        /// organisation's additional settings. Missing settings give 400, and missing configuration
        /// gives 404.
        /// </summary>
        public async Task<BaseResponse> GetSafetyKaizenV2QrCodePDFAsync(int orgId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // get organisation settings
                var orgSettings = new OrganisationRepo(_conn)
                    .GetOrganisationSettingByOrgId(orgId);

                var additional = orgSettings?.AdditionalSettings;
                // Without additional settings there is nowhere to keep the QR code, so the method
                // stops with status 400.
                if (additional == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    response.HttpStatusCode = 400;
                    return response;
                }

                // The QR code is made on the first call and kept in the settings (saved below).
                if (string.IsNullOrWhiteSpace(additional.KaizenQRCode))
                {
                    // The new path is held only in this settings object until the settings update
                    // at the end. An early return before that leaves it unsaved, and the next call
                    // creates another image.
                    additional.KaizenQRCode = await GenerateKaizenQrCodeAsync(orgId).ConfigureAwait(false);
                }
                var relativeQrImagePath = additional.KaizenQRCode;

                var organisationRepo = new OrganisationRepo(_conn);

                // organisation detail
                var orgDbo = await organisationRepo.GetOrgById(orgId);
                // The banner falls back to an empty string so the PDF helper always gets a value.
                var organisationBanner = orgDbo?.OrganisationBanner ?? string.Empty;

                // organisation name
                var organisationName =
                    organisationRepo.GetOrganisationName(orgId);

                // export file path
                var pdfFilesFolder = ConfigurationManager.AppSettings["SAFETY_KAIZEN_ATTACHMENTS_FOLDER"];
                if (string.IsNullOrWhiteSpace(pdfFilesFolder))
                {
                    response.Message = "Configuration Not found ";
                    response.HttpStatusCode = 404;
                    return response;
                }

                // The attachments folder setting is a format string, and the org id fills its {0}
                // placeholder.
                var exportsFolderWithOrg = string.Format(pdfFilesFolder, orgId);

                // qr code file path
                var qrCodePDFFilePathSetting = ConfigurationManager.AppSettings["EXPORT_KAIZEN_QR_PDF_TEMPLATE"];
                // This setting names the template that the PDF helper uses to lay out the QR
                // sheet.
                if (string.IsNullOrWhiteSpace(qrCodePDFFilePathSetting))
                {
                    response.Message = "Configuration Not found ";
                    response.HttpStatusCode = 404;
                    return response;
                }

                // The file name is fixed per organisation, so each call overwrites the previous QR
                // sheet.
                var outputFileRelativePath = System.IO.Path.Combine(
                    exportsFolderWithOrg,
                    $"{"TELMEVO_Safety_Kaizen_"}{".pdf"}");

                // The PDF is written under the application root and then uploaded under the same
                // relative path.
                var exportPdfFilePath = HttpContext.Current.Server.MapPath(
                    System.IO.Path.Combine("~", outputFileRelativePath));

                var directoryPath = Path.GetDirectoryName(exportPdfFilePath);

                if (!Directory.Exists(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                }
                // generate pdf
                ExportSafetyKaizenV2PdfHelper.ExportQrCodePDF(
                    relativeQrImagePath,
                    organisationBanner,
                    organisationName,
                    exportPdfFilePath,
                    qrCodePDFFilePathSetting
                );

                AttachmentsHelper.UploadFileToS3(exportPdfFilePath, outputFileRelativePath);

                // store pdf path
                additional.KaizenQRCodePdf = outputFileRelativePath;
                // The stored PDF path is written into the same settings object that holds the QR
                // code path. The update then sends its JSON form, so both paths are saved
                // together.
                orgSettings.AdditionalSettings = additional;
                // The return value of the update is discarded, and the response does not depend on
                // it.
                _ = new OrganisationRepo(_conn).UpdateAdditionalOrganisationSettings(orgId, orgSettings.AdditionalSettingsJson);

                response.Data = new BaseResponseData
                {
                    ExportResponse = new ExportResponse
                    {
                        FilePath = outputFileRelativePath
                    }
                };

                // Success is set only after the PDF has been written, uploaded and the settings
                // update has been issued.
                response.Status = ResponseStatus.Success;
                return response;
            }
            catch (Exception ex)
            {
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                LogError(ex, null, nameof(GetSafetyKaizenV2QrCodePDFAsync));
                return response;
            }
        }
    }
}

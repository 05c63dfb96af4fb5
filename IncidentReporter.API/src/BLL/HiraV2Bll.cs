/*
 * Business logic for HIRA V2 records: create, update, single read, filtered list, export, soft
 * delete and UID generation. Create and update first validate the module, site and category
 * through repositories and run the entity-state workflow (initialising a state or executing a
 * transition). They then write the record, its checks JSON and its module associations inside one
 * MySQL transaction on the shared connection. List and export narrow the filter to the user's
 * accessible sites and category ids, query the repository and attach associated module records to
 * each row; export tries a report template before falling back to an Excel file. All repositories
 * built on `_conn` share one connection object per instance, which create and update open just
 * before their transaction and close in `finally`.
 */
using IncidentReporter.API.BLL;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
using IncidentReporter.DAL.Models.DTOs.HiraV2;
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
using models = IncidentReporter.API.Models;

namespace IncidentReporter.API.BLL
{
    /// <summary>
    /// Business logic layer for HIRA V2 (Hazard Identification and Risk Assessment V2) module.
    /// </summary>
    public class HiraV2Bll : BaseBLL
    {
        /// <summary>
        /// Source of `CurentUserId`, which is used as the actor for every write, the role lookup,
        /// accessible-site resolution and workflow checks.
        /// </summary>
        private readonly RequestParams _currentUserDetails;
        /// <summary>
        /// Shared by `HiraV2Repo` and the other repositories created on it; this class opens it
        /// only around the create and update transactions and closes it again in their `finally`
        /// blocks.
        /// </summary>
        private readonly MySqlConnection _conn;
        private readonly HiraV2Repo _hiraV2Repo;
        /// <summary>
        /// Kept for helpers that take a connection string rather than `_conn`, such as user
        /// details, accessible category ids, list associations and the report exporter, so they do
        /// not depend on the open state of `_conn`.
        /// </summary>
        private readonly string _connectionString;

        public HiraV2Bll(string connectionString, RequestParams currentUserDetails)
        {
            _currentUserDetails = currentUserDetails;
            _connectionString = connectionString;
            // The connection is created but not opened here; because `HiraV2Repo` is bound to this
            // same object, a transaction begun on `_conn` can be passed to its write methods.
            _conn = new MySqlConnection(connectionString);
            _hiraV2Repo = new HiraV2Repo(_conn);
        }


        /// <summary>
        /// Creates a new HIRA V2 record.
        /// </summary>
        public async Task<BaseResponse> CreateHiraV2Async(int orgId, CreateHiraV2RequestDto request)
        {
            // Starts as `Fail`: the validation branches switch it to `Error`, but a missing start
            // trigger or a failed workflow initialisation return with `Fail` and only a message.
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction transaction = null;
            // The referrer is read before any await and later passed to the QR code path update;
            // it is null when there is no HTTP context, request or referrer.
            string returnUrl = HttpContext.Current?.Request?.UrlReferrer?.ToString();

            try
            {
                if (request == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Invalid request payload. Missing required fields.";
                    return response;
                }

                // A module id of zero or less means the "HIRA V2" module name is not configured,
                // and the method stops before touching the workflow or the database writes.
                int moduleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("HIRA V2");
                if (moduleId <= 0)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "HIRA V2 module not found.";
                    return response;
                }

                var location = new IncidentsRepo(_conn).GetLocationByOrgIdAndId(orgId, request.SiteId);
                if (location == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Site not found or inactive for given site Id";
                    return response;
                }

                // The category must be valid for this organisation and module; its id also drives
                // the workflow dimensions and the UID short code below.
                bool isValidCategory = await _hiraV2Repo.IsValidHiraCategoryIdAsync(orgId, request.CategoryId, moduleId).ConfigureAwait(false);
                if (!isValidCategory)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Category configuration not found by ID";
                    return response;
                }

                // The organisation may come back null; it is only read through `?.` for its short
                // code, so a null org yields a null organisation part in the UID.
                var org = await new OrganisationRepo(_conn).GetOrgById(orgId).ConfigureAwait(false);

                // The start trigger is required because workflow initialisation uses it to pick
                // the starting transition.
                if (string.IsNullOrWhiteSpace(request.StartTrigger))
                {
                    response.Message = "Start trigger for record is not found.";
                    return response;
                }
                // Workflow dimensions are derived from the category id, so the state rules applied
                // can differ per category.
                var dimensions = EntityStateWorkflowHandler.GetWorkflowDimensions(request.CategoryId);
                // Role rows without a `MimetoRoleId` are dropped; for example, role values [3,
                // null, 7] become [3, 7] for the workflow's role checks.
                var roleIds = new UsersRepo(_conn).GetUserMimetoRoleByUserIdOrgId(_currentUserDetails.CurentUserId, orgId)
                  .Where(x => x.MimetoRoleId.HasValue)
                  .Select(x => x.MimetoRoleId.Value)
                  .ToList();

                // Initialisation runs before anything is inserted, so a failure here leaves no
                // record, checks or associations behind; its result supplies the starting state,
                // its type id and the recorded action used for the action history.
                var stateResult = await new EntityStateWorkflowHandler()
                    .InitializeWorkflowStateAsync(orgId, moduleId, new InitializeWorkflowStateRequestDto
                    {
                        Dimensions = dimensions,
                        StartTriggerName = request.StartTrigger,
                        User = new UserContextDto { UserId = _currentUserDetails.CurentUserId, Roles = roleIds }
                    }).ConfigureAwait(false);
                if (!stateResult.IsSuccess)
                {
                    response.Message = stateResult.ErrorMessage;
                    return response;
                }
                string initialState = stateResult.StateName;
                int? initialStateTypeId = stateResult.StateTypeId;

                // `HiraStateTypeId` is stored on the record, so a state name without a type id is
                // rejected rather than persisted.
                if (!initialStateTypeId.HasValue)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Unable to find any valid initial workflow state for the given organisation and module";
                    return response;
                }

                string hiraTypeShortCode = await _hiraV2Repo.GetCategoryShortCodeByIdAsync(orgId, request.CategoryId, moduleId).ConfigureAwait(false);
                var shortCodes = new HIRAShortCodesDTO()
                {
                    OrganisationShortCode = org?.OrganisationShortCode,
                    SiteShortCode = location?.SiteShortCode,
                    HiraTypeShortCode = hiraTypeShortCode
                };

                // Runs before the transaction and reads the existing UIDs to pick the next serial;
                // configuration problems surface as `InvalidOperationException`, which the catch
                // below turns into the generic error.
                string uid = await GenerateHiraUidAsync(orgId, shortCodes).ConfigureAwait(false);
                // One timestamp is shared by the record and its checks row, so their created and
                // modified times match exactly.
                DateTime utcNow = DateTime.UtcNow;
                int createdBy = _currentUserDetails.CurentUserId;
                // Uses the connection-string repository, so this lookup does not depend on `_conn`
                // being open; a null user leaves `UserName` null in the action entry.
                var createUser = await new UsersRepo(_connectionString).GetUserDetailsAsync(createdBy, orgId).ConfigureAwait(false);

                var hiraV2Dbo = new HiraV2Dbo
                {
                    Uid = uid,
                    OrganisationId = orgId,
                    SiteId = request.SiteId,
                    CategoryId = request.CategoryId,
                    HiraState = initialState,
                    HiraStateTypeId = initialStateTypeId,
                    CreatedOn = utcNow,
                    ModifiedOn = utcNow,
                    CreatedBy = createdBy,
                    ModifiedBy = createdBy,
                    Status = RecordStatus.Active
                };

                // The connection is opened only now, so all the validation reads above stay
                // outside the transaction; the `finally` block closes it on every path.
                _conn.Open();
                transaction = _conn.BeginTransaction();
                int hiraId = await _hiraV2Repo.InsertHiraV2Async(hiraV2Dbo, transaction).ConfigureAwait(false);
                // A non-positive id is treated as a failed insert and the empty transaction is
                // rolled back.
                if (hiraId <= 0)
                {
                    transaction.Rollback();
                    response.Status = ResponseStatus.Error;
                    response.Message = "Failed to create HIRA V2.";
                    return response;
                }

                // Checks are optional; when they are null, no checks row is written, but
                // associations are still synced below with null checks.
                if (request.Checks != null)
                {
                    string redirectionSubdomain = await new OrganisationRepo(_conn).GetSubDomainByOrgIdAsync(orgId).ConfigureAwait(false);
                    // Needs the new `hiraId` for the deep link, so it must follow the insert; it
                    // runs before `Checks` is serialised below, so anything it sets on the object
                    // is what gets stored.
                    new Utils().UpdateQrCodePath(request.Checks, "HIRA V2", hiraId, $"/#/hira-v2/edit-hira-v2/{hiraId}?dlType=viewRecord&orgId={orgId}", redirectionSubdomain, returnUrl);

                    var recordedChecks = stateResult.RecordedAction;
                    // Passing null as the existing history starts a new action history whose
                    // single entry records the start action; each workflow field is
                    // null-propagated, so a missing recorded action leaves those fields null.
                    string actionChecksJson = ActionChecksHelper.AppendAction(null, request.Checks, null, new ActionCheckEntryDto
                    {
                        UserId = createdBy,
                        UserName = createUser?.DisplayName,
                        StateName = initialState,
                        DynamicActor = recordedChecks?.DynamicActorKey,
                        TimestampUtc = utcNow,
                        ActionType = recordedChecks?.ActionType,
                        TransitionId = recordedChecks?.TransitionId,
                        Trigger = recordedChecks?.Trigger,
                        MatchedRuleId = recordedChecks?.MatchedRuleId,
                        StageOrder = recordedChecks?.StageOrder,
                        IsFinalizingAction = recordedChecks?.IsFinalizingAction,
                        GroupKey = recordedChecks?.GroupKey,
                        Comments = recordedChecks?.Comments,
                        ActedOn = recordedChecks?.ActedOn
                    });

                    // A separate list-page JSON is derived from the same checks and stored
                    // alongside them for list views.
                    string listPageChecksJson = ListPageChecksHelper.BuildListPageChecksJson(request.Checks);

                    HiraV2ChecksDbo checksDbo = new HiraV2ChecksDbo
                    {
                        HiraId = hiraId,
                        OrganisationId = orgId,
                        Checks = request.Checks.ToString(Formatting.None),
                        ActionChecks = actionChecksJson,
                        ListPageChecks = listPageChecksJson,
                        CreatedOn = utcNow,
                        ModifiedOn = utcNow,
                        CreatedBy = createdBy,
                        ModifiedBy = createdBy,
                        Status = RecordStatus.Active
                    };
                    // Written with the same transaction as the record, so a later association
                    // failure rolls this row back too.
                    await _hiraV2Repo.InsertHiraV2ChecksAsync(checksDbo, transaction).ConfigureAwait(false);
                }

                // Associations are synced inside the same transaction with the final flag false,
                // whereas the update path passes true; a false result rolls back the record and
                // checks together.
                bool assocSynced = await ModuleAssociationHelper.SyncAssociationsAsync(_conn, transaction, orgId, moduleId, hiraId, request.CategoryId, request.Checks, createdBy, false).ConfigureAwait(false);
                if (!assocSynced)
                {
                    transaction.Rollback();
                    response.Message = "Failed to sync module associations.";
                    return response;
                }

                // Commit happens only after the record, checks and associations have all
                // succeeded.
                transaction.Commit();

                response.Status = ResponseStatus.Success;
                response.Message = "HIRA V2 created successfully.";
                response.Data = new { HiraV2Id = hiraId };
            }
            catch (Exception ex)
            {
                // The transaction is null if the failure came before `BeginTransaction`, so only a
                // begun transaction is rolled back.
                transaction?.Rollback();
                LogError(ex, null, "CreateHiraV2Async");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            finally
            {
                // Closes only when this method actually opened the connection, since early returns
                // before `Open` leave it closed.
                if (_conn.State == System.Data.ConnectionState.Open)
                    _conn.Close();
            }

            return response;
        }

        /// <summary>
        /// Updates an existing HIRA V2 record by its ID.
        /// </summary>
        public async Task<BaseResponse> UpdateHiraV2ByIdAsync(int orgId, int hiraId, UpdateHiraV2RequestDto request)
        {
            // Follows the same status pattern as create: validation errors set `Error`, while a
            // failed transition returns whatever the workflow handler wrote into `response`.
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction transaction = null;

            try
            {
                if (request == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Invalid request payload. Missing required fields.";
                    return response;
                }

                int moduleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("HIRA V2");
                if (moduleId <= 0)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "HIRA V2 module not found.";
                    return response;
                }

                // The stored record is required because its current state and creator feed the
                // transition, and it is the object later written back.
                var existing = await _hiraV2Repo.GetHiraV2RecordByIdAsync(orgId, hiraId).ConfigureAwait(false);
                if (existing == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "HIRA V2 not found.";
                    return response;
                }

                // Site and category are revalidated because the update overwrites both from the
                // request.
                var location = new IncidentsRepo(_conn).GetLocationByOrgIdAndId(orgId, request.SiteId);
                if (location == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Site not found or inactive for given site Id";
                    return response;
                }

                bool isValidCategory = await _hiraV2Repo.IsValidHiraCategoryIdAsync(orgId, request.CategoryId, moduleId).ConfigureAwait(false);
                if (!isValidCategory)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Category configuration not found by ID";
                    return response;
                }

                var dimensions = EntityStateWorkflowHandler.GetWorkflowDimensions(request.CategoryId);
                // The current checks row is read before the transaction; its `ActionChecks` JSON
                // supplies the prior action history and is also used to resolve notification
                // recipients.
                var existingChecks = await _hiraV2Repo.GetHiraV2ChecksByHiraIdAsync(orgId, hiraId).ConfigureAwait(false);

                // A missing checks row passes null, so the transition sees whatever
                // `ExtractActionsTaken` makes of an empty history.
                var actionsTakenEntries = ActionChecksHelper.ExtractActionsTaken(existingChecks?.ActionChecks);

                var roleIds = new UsersRepo(_conn).GetUserMimetoRoleByUserIdOrgId(_currentUserDetails.CurentUserId, orgId)
                    .Where(x => x.MimetoRoleId.HasValue)
                    .Select(x => x.MimetoRoleId.Value)
                    .ToList();

                // `response` is passed in so the handler can fill in the failure status and
                // message itself, which is why the failure branch below returns `response`
                // unchanged.
                var transitionResult = await new EntityStateWorkflowHandler().ExecuteWorkflowTransitionAsync(
                    orgId,
                    moduleId,
                    existing.Id,
                    existing.HiraState,
                    _currentUserDetails.CurentUserId,
                    roleIds,
                    existing.CreatedBy,
                    request.Trigger,
                    request.Comments,
                    response,
                    actionsTakenEntries,
                    dimensions,
                    request.ActorContext
                ).ConfigureAwait(false);

                if (!transitionResult.IsSuccess)
                {
                    return response;
                }

                // A transition can succeed without changing the state; in that case the stored
                // state name and type id stay as they are.
                bool isEntityStateChanged = transitionResult.IsEntityStateChanged;
                var newEntityState = transitionResult.NewState;
                var newStateTypeId = transitionResult.NewStateTypeId;
                // A changed state with no type id would leave `HiraStateTypeId` inconsistent, so
                // it is rejected before anything is written.
                if (isEntityStateChanged && !newStateTypeId.HasValue)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "An unexpected error occurred.";
                    return response;
                }

                var updateUser = await new UsersRepo(_connectionString).GetUserDetailsAsync(_currentUserDetails.CurentUserId, orgId).ConfigureAwait(false);
                DateTime checksUtcNow = DateTime.UtcNow;
                // The action entry records the state the record will be in after this update: the
                // new state if it changed, otherwise the current one.
                string currentStateName = isEntityStateChanged ? newEntityState : existing.HiraState;

                var recordedChecks = transitionResult.RecordedAction;
                // Appends one entry to the stored history instead of replacing it, so earlier
                // actions are kept in the new checks row.
                string actionChecksJson = ActionChecksHelper.AppendAction(existingChecks?.ActionChecks, request.Checks, null, new ActionCheckEntryDto
                {
                    UserId = _currentUserDetails.CurentUserId,
                    UserName = updateUser?.DisplayName,
                    StateName = currentStateName,
                    DynamicActor = recordedChecks?.DynamicActorKey,
                    TimestampUtc = checksUtcNow,
                    ActionType = recordedChecks?.ActionType,
                    TransitionId = recordedChecks?.TransitionId,
                    Trigger = recordedChecks?.Trigger,
                    MatchedRuleId = recordedChecks?.MatchedRuleId,
                    StageOrder = recordedChecks?.StageOrder,
                    IsFinalizingAction = recordedChecks?.IsFinalizingAction,
                    GroupKey = recordedChecks?.GroupKey,
                    Comments = recordedChecks?.Comments,
                    ActedOn = recordedChecks?.ActedOn
                });

                string listPageChecksJson = ListPageChecksHelper.BuildListPageChecksJson(request.Checks);

                // `ModifiedOn` takes its own `UtcNow`, so it can differ slightly from the checks
                // timestamp `checksUtcNow`.
                existing.SiteId = request.SiteId;
                existing.CategoryId = request.CategoryId;
                existing.ModifiedOn = DateTime.UtcNow;
                existing.ModifiedBy = _currentUserDetails.CurentUserId;
                if (isEntityStateChanged)
                {
                    existing.HiraState = newEntityState;
                    existing.HiraStateTypeId = newStateTypeId;
                }

                // As in create, the connection is opened only for the writes, after all reads and
                // the workflow step are done.
                _conn.Open();
                transaction = _conn.BeginTransaction();

                // An update count of zero or less is treated as failure and rolls back before the
                // checks are touched.
                int updated = await _hiraV2Repo.UpdateHiraV2Async(existing, transaction).ConfigureAwait(false);
                if (updated <= 0)
                {
                    transaction.Rollback();
                    response.Status = ResponseStatus.Error;
                    response.Message = "Failed to update HIRA V2.";
                    return response;
                }

                // All active checks rows for the record are soft-deleted and replaced by one new
                // row; if `request.Checks` is null, nothing replaces them and the record is left
                // without an active checks row.
                await _hiraV2Repo.SoftDeleteHiraV2ChecksByHiraIdAsync(hiraId, _currentUserDetails.CurentUserId, transaction).ConfigureAwait(false);
                if (request.Checks != null)
                {
                    HiraV2ChecksDbo checksDbo = new HiraV2ChecksDbo
                    {
                        HiraId = hiraId,
                        OrganisationId = orgId,
                        Checks = request.Checks.ToString(Formatting.None),
                        ActionChecks = actionChecksJson,
                        ListPageChecks = listPageChecksJson,
                        CreatedOn = checksUtcNow,
                        ModifiedOn = checksUtcNow,
                        CreatedBy = _currentUserDetails.CurentUserId,
                        ModifiedBy = _currentUserDetails.CurentUserId,
                        Status = RecordStatus.Active
                    };
                    await _hiraV2Repo.InsertHiraV2ChecksAsync(checksDbo, transaction).ConfigureAwait(false);
                }

                // Same association sync as create, but with the final flag true, and inside the
                // same transaction so a failure undoes the record and checks changes.
                bool assocSynced = await ModuleAssociationHelper.SyncAssociationsAsync(_conn, transaction, orgId, moduleId, hiraId, request.CategoryId, request.Checks, _currentUserDetails.CurentUserId, true).ConfigureAwait(false);
                if (!assocSynced)
                {
                    transaction.Rollback();
                    response.Message = "Failed to sync module associations.";
                    return response;
                }

                transaction.Commit();

                // Runs after the commit, so the notification work below does not affect what was
                // saved; the footer comes from the organisation's additional settings.
                var org = await new OrganisationRepo(_conn).GetOrgById(orgId).ConfigureAwait(false);
                string emailFooter = Utils.GetValueFromAdditionalSettings(org.AdditionalSettings, "emailFooter");
                // These parameters identify the record and organisation for notification
                // templates.
                var contextParams = new Dictionary<string, string>
                {
                    { "hiraId", hiraId.ToString() },
                    { "orgId", orgId.ToString() },
                    { "emailFooter",  emailFooter}
                };

                var nsqList = new List<NotificationOrchestratorRequestDto>();

                // Each notification returned by the transition becomes one orchestrator request.
                // The user to notify is resolved from the notification, the record creator and the
                // action history as it stood before this update.
                if (transitionResult.Notifications != null && transitionResult.Notifications.Any())
                {
                    nsqList.AddRange(transitionResult.Notifications.Select(n => new NotificationOrchestratorRequestDto
                    {
                        TemplateId = n.TemplateId,
                        TargetType = n.TargetType,
                        RecipientScopePolicy = n.RecipientScopePolicy,
                        EntityType = "hira_v2",
                        NotifyUserId = EntityStateWorkflowHandler.ResolveNotifyUserId(n, existing.CreatedBy, existingChecks?.ActionChecks),
                        NotifyRoleId = n.NotifyRoleId,
                        NotifyDynamicActor = n.DynamicActorKey,
                        EntityContext = new EntityContextDto { Parameters = contextParams }, 
                        ActorContext = request.ActorContext
                    }));
                }

                // Events are published only when there is at least one; the topic name comes from
                // app settings.
                if (nsqList.Any()) 
                {
                    LogInfo("Pushing HIRA update notification events to NSQ", null, "UpdateHiraV2ByIdAsync");
                    string nsqTopic = ConfigurationManager.AppSettings["NOTIFICATIONS_ORCHESTRATOR_TOPIC_NAME"];
                    NsqHelper.AddToNSQ(nsqList, nsqTopic, false);
                }

                response.Status = ResponseStatus.Success;
                response.Message = "HIRA V2 updated successfully.";
                response.Data = new { hiraId };
            }
            catch (Exception ex)
            {
                transaction?.Rollback();
                LogError(ex, null, "UpdateHiraV2ByIdAsync");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            finally
            {
                if (_conn.State == System.Data.ConnectionState.Open)
                    _conn.Close();
            }

            return response;
        }

        /// <summary>
        /// Gets a single HIRA V2 record by its ID.
        /// </summary>
        public async Task<BaseResponse> GetHiraV2ByIdAsync(int orgId, int hiraId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // A null result means no record with this id in this organisation, and is reported
                // as `Error`.
                var result = await _hiraV2Repo.GetHiraV2ByIdAsync(orgId, hiraId).ConfigureAwait(false);
                if (result == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "HIRA V2 not found.";
                    return response;
                }

                response.Status = ResponseStatus.Success;
                response.Data = result;
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetHiraV2ByIdAsync");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }

        /// <summary>
        /// Gets a list of HIRA V2 records with optional filtering and pagination.
        /// </summary>
        public async Task<BaseResponse> GetHiraV2ListAsync(int orgId, HiraV2FilterParamDto filter)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // An unknown organisation returns `Fail` with a message and skips the query
                // entirely.
                OrganisationDBO org = await new OrganisationRepo(_conn).GetOrgById(orgId).ConfigureAwait(false);
                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                // A null filter is replaced with a default instance so the fields below can be
                // assigned on it.
                filter = filter ?? new HiraV2FilterParamDto();

                // Clamp page number to at least 1 when paging is requested
                if (filter.PageLimit.HasValue)
                {
                    // The page number is clamped only when a positive limit is given. For example,
                    // `PageLimit` 20 with `PageNumber` null or -3 becomes page 1; with a null or
                    // zero limit, `PageNumber` is left as sent.
                    if (filter.PageLimit.Value > 0)
                    {
                        filter.PageNumber = Math.Max(filter.PageNumber.GetValueOrDefault(1), 1);
                    }
                }

                // An empty or missing site filter is replaced by the sites the user can access, so
                // the list never falls back to every site.
                if (filter.SiteIds == null || !filter.SiteIds.Any())
                {
                    filter.SiteIds = new IncidentsRepo(_conn)
                  .GetUserAccessibleSites(orgId, _currentUserDetails.CurentUserId);
                }

                int moduleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("HIRA V2");
                // Requested category ids are passed through the access check, so the query is
                // limited to categories the user may see.
                filter.CategoryIds = ResolveAccessibleModuleTypeIds(
                    _connectionString,
                    _currentUserDetails.CurentUserId,
                    orgId,
                    moduleId,
                    filter.CategoryIds);

                if (filter.ShowPendingWithMe)
                {
                    int userId = _currentUserDetails.CurentUserId;
                    var pendingWithMeIds = _hiraV2Repo.GetPendingWithMeHiraIds(orgId, moduleId, userId);
                    // When nothing is pending, the list is set to { -1 } rather than left empty,
                    // so the repository still receives a non-empty pending filter.
                    filter.PendingWithMeIds = pendingWithMeIds.Any() ? pendingWithMeIds : new List<int> { -1 };
                }

                var result = await _hiraV2Repo.GetAllHiraV2Async(orgId, filter).ConfigureAwait(false);

                // Stored JSON strings on each row are parsed into the object properties returned
                // to the client.
                ActionChecksHelper.ParseActionChecksStringOnList(result?.Hiras,
                    x => x.ActionChecksString,
                    (x, v) => x.ActionChecks = v);

                (result?.Hiras).ParseListPageChecksStringOnList(
                    x => x.ListPageChecksString,
                    (x, v) => x.ListPageChecks = v);

                // Attach module associations for list view
                await AttachAssociatedModulesToHiraAsync(orgId, moduleId, result?.Hiras).ConfigureAwait(false);

                response.Status = ResponseStatus.Success;
                // Returns the page of rows together with the total count, so the client can page.
                response.Data = new { result.Hiras, result.RecordCount };
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetHiraV2ListAsync");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }

        /// <summary>
        /// Resolves associated module records for each of the given HIRA V2 records
        /// and attaches them to each record's <c>AssociatedModules</c> property.
        /// </summary>
        private async Task AttachAssociatedModulesToHiraAsync(int orgId, int moduleId, List<HiraV2ResponseDto> hiras)
        {
            // A null or empty list returns at once and issues no association query.
            if (hiras == null || !hiras.Any())
            {
                return;
            }

            var hiraIds = hiras.Select(i => i.Id).ToList();

            // One batched lookup covers all ids and returns associations keyed by record id, so
            // there is no query per row.
            var byRecord = await ModuleAssociationHelper.GetAssociatedRecordsForListAsync(
                _connectionString, orgId, moduleId, hiraIds, true).ConfigureAwait(false);

            foreach (var hira in hiras)
            {
                // Records with no associations get an empty list rather than null, so every
                // returned record carries a list.
                if (byRecord.TryGetValue(hira.Id, out var associated))
                {
                    hira.AssociatedModules = associated;
                }
                else
                {
                    hira.AssociatedModules = new List<AssociatedModuleRecordDto>();
                }
            }
        }

        /// <summary>
        /// Exports HIRA V2 list data through a report template when one is available,
        /// otherwise as an Excel file uploaded to storage.
        /// </summary>
        public async Task<BaseResponse> ExportHiraV2Async(int orgId, HiraV2FilterParamDto filter)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                // The repository instance is kept because it is used again below for the
                // organisation's time zone.
                OrganisationRepo organisationRepo = new OrganisationRepo(_conn);
                OrganisationDBO organisation = await organisationRepo.GetOrgById(orgId).ConfigureAwait(false);
                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                filter = filter ?? new HiraV2FilterParamDto();
                // Paging is cleared so the export covers every record matching the filter, not
                // just one page.
                filter.PageNumber = null;
                filter.PageLimit = null;

                // Site and category narrowing match the list endpoint; the pending-with-me filter
                // is not applied here.
                if (filter.SiteIds == null || !filter.SiteIds.Any())
                {
                    filter.SiteIds = new IncidentsRepo(_conn)
                        .GetUserAccessibleSites(orgId, _currentUserDetails.CurentUserId);
                }

                int moduleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("HIRA V2");
                filter.CategoryIds = ResolveAccessibleModuleTypeIds(
                    _connectionString,
                    _currentUserDetails.CurentUserId,
                    orgId,
                    moduleId,
                    filter.CategoryIds);

                var result = await _hiraV2Repo.GetAllHiraV2Async(orgId, filter).ConfigureAwait(false);

                // Associations are attached before the empty check; the helper itself returns
                // early when there are no rows.
                await AttachAssociatedModulesToHiraAsync(orgId, moduleId, result?.Hiras).ConfigureAwait(false);

                if (result?.Hiras == null || !result.Hiras.Any())
                {
                    response.Message = "No records found.";
                    return response;
                }

                // The organisation's time zone is used both for the file-name timestamp and for
                // the date columns in either export path.
                string timeZone = organisationRepo.GetTimeZoneByOrgId(orgId);
                DateTime orgDateTime = DAL.Helpers.TimeConverter.LocalTime(DateTime.UtcNow, timeZone);
                string exportsFolder = ConfigurationManager.AppSettings["RISK_ASSESSMENT_EXPORT_CSV_FOLDER"];
                string dateFormat = ConfigurationManager.AppSettings["EXPORTED_FILE_DATE_FORMAT"];
                // The file name is built from the organisation-local time, formatted with the
                // configured date format.
                string fileName = "TELMEVO_Hira_" + orgDateTime.ToString(dateFormat);

                // The report exporter returns a response when it handles the export; null means no
                // report path applied and the Excel fallback below runs. Its `BuildRecords`
                // callback maps the rows with checks looked up per record id.
                BaseResponse jsReportResponse = await JsReportListExporter.TryExportAsync(new JsReportListExportRequest
                {
                    ConnectionString = _connectionString,
                    OrgId = orgId,
                    ModuleId = moduleId,
                    ModuleKey = "HIRA V2",
                    Organisation = organisation,
                    TimeZoneId = timeZone,
                    OrgDateTime = orgDateTime,
                    ExportsFolder = exportsFolder,
                    FileName = fileName,
                    ChecksTable = ModuleChecksTable.HiraV2,
                    RecordIds = result.Hiras.Select(record => record.Id),
                    BuildRecords = checks => BuildHiraV2ListRecords(result.Hiras, timeZone, checks),
                    LogError = exception => LogError(exception, null, "ExportHiraV2Async")
                }).ConfigureAwait(false);
                if (jsReportResponse != null)
                {
                    return jsReportResponse;
                }

                // The relative path under the exports folder is mapped to a physical path under
                // the web root, and its directory is created if missing before the write.
                string filePathToExport = Path.Combine(exportsFolder, fileName + ".xls");
                string webRootPath = System.Web.Hosting.HostingEnvironment.MapPath("~/" + filePathToExport);
                Directory.CreateDirectory(Path.GetDirectoryName(webRootPath));

                DataTable mainDataTable = ConvertHiraV2ToDataTable(result.Hiras, timeZone);

                // The workbook has a single sheet named after the file, and no additional sheets.
                var mainSheet = new KeyValuePair<string, DataTable>(fileName, mainDataTable);
                var additionalSheets = new Dictionary<string, DataTable>();

                ExcelHelper.WriteMultipleSheetsDataToExcel(mainSheet, additionalSheets, webRootPath);
                // The file is written locally and then uploaded under the same relative path,
                // which is what the response returns.
                AttachmentsHelper.UploadFileToS3(webRootPath, filePathToExport);

                response.Status = ResponseStatus.Success;
                response.Data = new BaseResponseData
                {
                    ExportResponse = new ExportResponse { FilePath = filePathToExport }
                };
            }
            catch (Exception ex)
            {
                LogError(ex, null, "ExportHiraV2Async");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }

        /// <summary>
        /// Maps each record to a JSON object for the report template: fixed text fields, creation
        /// and modification dates converted to local time, list-page checks (preferring the parsed
        /// object over the raw string) and checks looked up by record id.
        /// </summary>
        private static JArray BuildHiraV2ListRecords(
            List<HiraV2ResponseDto> hiras,
            string timeZoneId,
            IDictionary<int, string> checksByRecordId)
        {
            return new JsReportRecordMapper<HiraV2ResponseDto>()
                .Text("Uid", hira => hira.Uid)
                .Text("SiteName", hira => hira.SiteName)
                .Text("CategoryName", hira => hira.CategoryName)
                .Text("HiraState", hira => hira.HiraState)
                .Text("CreatedByName", hira => hira.CreatedByName)
                .LocalDate("CreatedOn", hira => hira.CreatedOn, timeZoneId)
                .LocalDate("ModifiedOn", hira => hira.ModifiedOn, timeZoneId)
                .ListPageChecks(hira => hira.ListPageChecks ?? hira.ListPageChecksString)
                .Checks(checksByRecordId, record => record.Id)
                .Build(hiras);
        }


        /// <summary>
        /// Builds the Excel fallback table with user-facing column headers; null strings become
        /// empty cells, and a `DateTime.MinValue` date is treated as no date and shown as an empty
        /// cell.
        /// </summary>
        private DataTable ConvertHiraV2ToDataTable(List<HiraV2ResponseDto> data, string timeZone)
        {
            DataTable dataTable = new DataTable("HiraV2");

            dataTable.Columns.Add("RA UID");
            dataTable.Columns.Add("Created On");
            dataTable.Columns.Add("Modified On");
            dataTable.Columns.Add("Site");
            dataTable.Columns.Add("Raised by");
            dataTable.Columns.Add("RA activity");
            dataTable.Columns.Add("Status");

            // 12-hour clock with an abbreviated month name and AM/PM, applied after conversion to
            // the organisation's time zone.
            string dateFormat = "dd-MMM-yyyy hh:mm tt";

            foreach (var item in data)
            {
                DataRow row = dataTable.NewRow();
                row["RA UID"] = item.Uid ?? string.Empty;
                row["Site"] = item.SiteName ?? string.Empty;
                row["RA activity"] = item.CategoryName ?? string.Empty;
                row["Status"] = item.HiraState ?? string.Empty;

                row["Created On"] = item.CreatedOn == DateTime.MinValue ? string.Empty :
                    DAL.Helpers.TimeConverter.LocalTime(item.CreatedOn, timeZone).ToString(dateFormat);

                row["Modified On"] = item.ModifiedOn == DateTime.MinValue ? string.Empty :
                    DAL.Helpers.TimeConverter.LocalTime(item.ModifiedOn, timeZone).ToString(dateFormat);

                row["Raised by"] = item.CreatedByName ?? string.Empty;

                dataTable.Rows.Add(row);
            }

            return dataTable;
        }

        /// <summary>
        /// Soft-deletes a HIRA V2 record by its ID (cascades to child checks).
        /// </summary>
        public async Task<BaseResponse> DeleteHiraV2ByIdAsync(int orgId, int hiraId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                // Zero affected rows means no matching record in this organisation, reported as
                // not found; the two soft deletes are separate calls with no shared transaction.
                int affected = await _hiraV2Repo.SoftDeleteHiraV2ByIdAsync(orgId, hiraId, _currentUserDetails.CurentUserId).ConfigureAwait(false);
                if (affected <= 0)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "HIRA V2 not found.";
                    return response;
                }

                // Uses the overload without a transaction, so it runs as its own statement after
                // the record's soft delete.
                await _hiraV2Repo.SoftDeleteHiraV2ChecksByHiraIdAsync(hiraId, _currentUserDetails.CurentUserId).ConfigureAwait(false);

                response.Status = ResponseStatus.Success;
                response.Message = "HIRA V2 deleted successfully.";
            }
            catch (Exception ex)
            {
                LogError(ex, null, "DeleteHiraV2ByIdAsync");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }

        /// <summary>
        /// Builds a UID from the organisation's configured format: the listed attributes in order,
        /// joined by the separator, followed by a five-digit serial one above the highest serial
        /// already used with the same prefix.
        /// </summary>
        public async Task<string> GenerateHiraUidAsync(int orgId, HIRAShortCodesDTO shortCodes)
        {
            var preferences = await new OrganisationRepo(_conn).GetOrganisationPreferences(orgId);
            // `PageFlags` is a JSON array of objects; the first object containing
            // `HiraUIDFormatOptions` is used, and its absence throws.
            var pageFlags = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(preferences.PageFlags);
            var uidSetting = pageFlags.FirstOrDefault(p => p.ContainsKey("HiraUIDFormatOptions"));

            if (uidSetting == null)
                throw new InvalidOperationException("HIRA UID format options not found.");

            // The setting must be a JSON object with at least one attribute, otherwise this
            // throws; it is read into the same options type used for inspection UIDs.
            var formatOptions = (uidSetting["HiraUIDFormatOptions"] as JObject)?.ToObject<InspectionUIDFormatOptions>();
            if (formatOptions == null || formatOptions.Attributes == null || !formatOptions.Attributes.Any())
                throw new InvalidOperationException("Invalid HIRA UID format configuration.");

            // The separator defaults to "/" when it is not configured.
            string separator = formatOptions.Separator ?? "/";
            var optional = formatOptions.OptionalAttributes ?? new List<string>();
            List<string> parts = new List<string>();

            foreach (var attribute in formatOptions.Attributes)
            {
                // Only `SiteShortCode` is ever skipped, and only when it is both listed as
                // optional and empty; any other empty short code is still added, and `string.Join`
                // writes a null part as an empty string.
                if (optional.Contains(attribute) && attribute == "SiteShortCode" && string.IsNullOrEmpty(shortCodes.SiteShortCode))
                    continue;

                switch (attribute)
                {
                    // The serial is not placed here; it is always appended at the end, whatever
                    // its position in `Attributes`, and even when it is not listed.
                    case "FiveDigitSerialNumber":
                        // Deferred
                        break;
                    case "OrganisationShortCode":
                        parts.Add(shortCodes.OrganisationShortCode);
                        break;
                    case "SiteShortCode":
                        parts.Add(shortCodes.SiteShortCode);
                        break;
                    case "HiraTypeShortCode":
                        parts.Add(shortCodes.HiraTypeShortCode);
                        break;
                    case "CurrentYear":
                        // Keeps the last two digits of the four-digit UTC year.
                        parts.Add(DateTime.UtcNow.Year.ToString().Substring(2));
                        break;
                    case "H_SSC":
                        parts.Add("H");
                        break;
                    default:
                        // An unknown attribute throws, which the create path catches and reports
                        // as the generic error.
                        throw new InvalidOperationException($"Unknown HIRA UID attribute: {attribute}");
                }
            }

            // For example, with separator "/" and parts ["ORG", "S1", "RA"], the prefix is
            // "ORG/S1/RA".
            string basePrefix = string.Join(separator, parts);

            var existingUids = await _hiraV2Repo.GetExistingHiraV2UidsAsync(orgId);
            var sequenceNumbers = new List<int>();
            foreach (var u in existingUids)
            {
                // A UID counts only if it starts with the prefix plus separator and the rest
                // parses as an integer. With prefix "ORG/S1/RA", "ORG/S1/RA/00042" yields 42,
                // while "ORG/S1/RA/X" and UIDs under other prefixes are ignored.
                if (u.StartsWith(basePrefix + separator) &&
                    int.TryParse(u.Substring((basePrefix + separator).Length), out int seq))
                {
                    sequenceNumbers.Add(seq);
                }
            }

            int startingSequence = 1;
            // For existing serials {7, 42}, the next is 43 and is formatted as "00043"; with none
            // found it is "00001". "D5" pads to at least five digits, so 100000 prints as six
            // digits.
            int nextSequence = sequenceNumbers.Any() ? sequenceNumbers.Max() + 1 : startingSequence;
            parts.Add(nextSequence.ToString("D5"));

            return string.Join(separator, parts);
        }
    }
}

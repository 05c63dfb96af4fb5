/*
 * Runs the business operations for activity records: create, update through a workflow transition,
 * read one, list with paging and filters, soft delete, and export as CSV or PDF. Each instance
 * holds one MySqlConnection that its repositories share; methods that write open it just before
 * beginning a transaction and close it in finally, so all reads and workflow calls run before the
 * connection is opened. Creation goes through validation, workflow initialisation, UID generation
 * under a process-wide lock, then inserts of the record, its checks, an audit entry and module
 * associations, and commits only when each step succeeds. Updates let the workflow transition
 * decide the new state before the record and checks are rewritten in a transaction. Every public
 * method returns a BaseResponse that starts as Fail, becomes Error on an exception and Success
 * only at the end of the happy path.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.Activities;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IncidentReporter.API.BLL
{
    /// <summary>
    /// Each instance is bound to one user's request details and one connection string, so it serves
    /// a single caller; every public method reports its outcome through BaseResponse rather than by
    /// throwing.
    /// </summary>
    public class ActivitiesBll : BaseBLL
    {
        /// <summary>
        /// Source of CurentUserId, used as the actor for workflow calls, audit entries and the
        /// CreatedBy and ModifiedBy columns.
        /// </summary>
        private readonly RequestParams _currentUserDetails;
        /// <summary>
        /// Kept alongside the shared connection for calls that are given the raw string instead,
        /// such as user details lookups, association lookups for lists and the PDF export request.
        /// </summary>
        private readonly string _connectionString;
        /// <summary>
        /// Shared by every repository built in this class; write methods open it before beginning a
        /// transaction and close it in finally.
        /// </summary>
        private readonly MySqlConnection _conn;
        /// <summary>
        /// Built on the same connection as the transaction, so its inserts and updates can be
        /// enlisted in the transaction begun on that connection.
        /// </summary>
        private readonly ActivitiesRepo _activitiesRepo;
        /// <summary>
        /// Configuration key passed to GetExportsFolder by both the CSV and PDF exports; the
        /// default folder below is its fallback.
        /// </summary>
        private const string ExportsFolderConfigKey = "ACTIVITIES_EXPORTS_FOLDER";
        private const string DefaultExportsFolder = @"attachments\activities\exports";
        /// <summary>
        /// Static, so it is shared by every instance in the process; with a count and maximum of 1
        /// it admits one create at a time, and it is held from UID generation until the create's
        /// finally block.
        /// </summary>
        private static readonly System.Threading.SemaphoreSlim UidCreateLock = new System.Threading.SemaphoreSlim(1, 1);

        /// <summary>
        /// The connection is created here but not opened.
        /// </summary>
        public ActivitiesBll(string connectionString, RequestParams currentUserDetails)
        {
            _currentUserDetails = currentUserDetails;
            _connectionString = connectionString;
            _conn = new MySqlConnection(connectionString);
            _activitiesRepo = new ActivitiesRepo(_conn);
        }

        /// <summary>
        /// Returns the new activity id in Data on success. Any validation or workflow failure
        /// returns before the lock is taken or the connection opened; every failure after the
        /// transaction begins rolls back the record insert.
        /// </summary>
        public async Task<BaseResponse> CreateActivitiesAsync(int orgId, CreateActivitiesRequestDto request)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            // Stays null until the transaction begins, so the rollback in catch is skipped for
            // failures that happen earlier.
            MySqlTransaction transaction = null;
            // Release is called only when WaitAsync has completed; releasing an unheld
            // SemaphoreSlim with a maximum count of 1 throws SemaphoreFullException.
            bool uidLockHeld = false;
            try
            {
                if (request == null)
                {
                    response.Message = "Invalid request payload. Missing required fields.";
                    return response;
                }
                // Module id resolved by the module name "Activities"; it scopes category
                // validation, workflow configuration, audit entries and associations.
                var moduleId = GetActivitiesModuleId();
                // The validator returns null when all checks pass, otherwise the first failing
                // message, which is returned with Fail status.
                var validationMessage = await ValidateCreateInputAsync(request, orgId, moduleId).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(validationMessage))
                {
                    response.Message = validationMessage;
                    return response;
                }
                // Workflow initialisation needs a trigger name to select the starting transition,
                // so an empty or whitespace value stops here.
                if (string.IsNullOrWhiteSpace(request.StartTrigger))
                {
                    response.Message = "Start trigger for record is not found.";
                    return response;
                }
                // Dimensions are derived from the category id, so the workflow configuration used
                // can differ per activity category.
                var dimensions = EntityStateWorkflowHandler.GetWorkflowDimensions(request.CategoryId);
                // Role ids with no value are dropped; the remaining ids form the user context the
                // workflow checks start permissions against.
                var userMimetoRoles = new UsersRepo(_conn).GetUserMimetoRoleByUserIdOrgId(_currentUserDetails.CurentUserId, orgId)
                            .Where(x => x.MimetoRoleId.HasValue).Select(x => x.MimetoRoleId.Value).ToList();
                // Returns the initial state name and state type id and may carry a RecordedAction
                // that is later written into the action checks log.
                var initResult = await new EntityStateWorkflowHandler().InitializeWorkflowStateAsync(orgId, moduleId,
                            new IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow.InitializeWorkflowStateRequestDto
                            {
                                Dimensions = dimensions,
                                StartTriggerName = request.StartTrigger,
                                User = new IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow.UserContextDto
                                {
                                    UserId = _currentUserDetails.CurentUserId,
                                    Roles = userMimetoRoles
                                }
                            }).ConfigureAwait(false);

                if (!initResult.IsSuccess)
                {
                    response.Message = initResult.ErrorMessage;
                    return response;
                }

                var initialStateName = initResult.StateName;
                var initialStateTypeId = initResult.StateTypeId;

                // The state type id is needed because the insert below reads
                // initialStateTypeId.Value; this guard returns Error before that could throw.
                if (initialStateTypeId == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Unable to find any valid initial workflow state for the given organisation and module";
                    return response;
                }
                var currentUserId = _currentUserDetails.CurentUserId;
                var utcNow = DateTime.UtcNow;
                // The category short code is both a required attribute of the category and a
                // possible segment of the UID.
                var categoryShortCode = await _activitiesRepo.GetActivitiesCategoryShortCodeByIdAsync(orgId, request.CategoryId, moduleId).ConfigureAwait(false);
                if (string.IsNullOrEmpty(categoryShortCode))
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Activity type not found or has no short code.";
                    return response;
                }
                // Validation above already returned a message when the organisation was missing,
                // so org is dereferenced without a null check.
                var org = await new OrganisationRepo(_conn).GetOrgById(orgId).ConfigureAwait(false);
                // SiteShortCode becomes null if the site lookup returns nothing; UID generation
                // then skips the site segment only when that attribute is listed as optional.
                var shortCodes = new ActivitiesShortCodesDto
                {
                    OrganisationShortCode = org.OrganisationShortCode,
                    SiteShortCode = new IncidentsRepo(_conn).GetLocationByOrgIdAndId(orgId, request.SiteId)?.SiteShortCode,
                    ActivitiesTypeShortCode = categoryShortCode
                };
                // Taken before reading existing UIDs and held until finally, so the max-plus-one
                // serial is read and the insert committed without another create in this process
                // interleaving.
                await UidCreateLock.WaitAsync().ConfigureAwait(false);
                // Set right after acquiring so finally releases exactly once, including when UID
                // generation throws.
                uidLockHeld = true;
                // Throws when the organisation's UID format configuration is missing, invalid or
                // names an unknown attribute; the catch turns that into an Error response.
                var uid = await GenerateActivitiesUidAsync(orgId, shortCodes).ConfigureAwait(false);
                var activitiesToInsert = new ActivitiesDbo
                {
                    Uid = uid,
                    OrganisationId = orgId,
                    SiteId = request.SiteId,
                    CategoryId = request.CategoryId,
                    ActivitiesState = initialStateName,
                    ActivitiesStateTypeId = initialStateTypeId.Value,
                    CreatedOn = utcNow,
                    ModifiedOn = utcNow,
                    CreatedBy = currentUserId,
                    ModifiedBy = currentUserId,
                    Status = RecordStatus.Active
                };
                // User details are read through a repository built from the connection string;
                // DisplayName and Photo feed the audit and action entries and may be null.
                var userDetailsMimeto = await new UsersRepo(_connectionString).GetUserDetailsAsync(_currentUserDetails.CurentUserId, orgId);
                // Only the first non-null role id is recorded on the history entry; with no roles
                // the entry's role id is null.
                var userRoleIdList = new UsersRepo(_connectionString).GetUserMimetoRoleByUserIdOrgId(_currentUserDetails.CurentUserId, orgId)
                            .Where(r => r.MimetoRoleId.HasValue).Select(r => r.MimetoRoleId.Value).ToList();
                int? mimetoRoleId = userRoleIdList.Count > 0 ? userRoleIdList.First() : (int?)null;
                // The geo location is pulled from the submitted checks and stored on the
                // transition history entry.
                var geoCheckpointCreate = GeoHelper.ExtractLocationFromChecks(request.Checks);
                // History entry for the create itself: fixed trigger "Create", no workflow state
                // id, and the initial state returned by workflow initialisation.
                var wfHistoryCreate = new AuditLogTransitionHistoryDbo
                {
                    StateName        = initialStateName,
                    WorkflowStateId  = null,
                    StateTypeId      = initialStateTypeId,
                    Trigger          = "Create",
                    UserId           = _currentUserDetails.CurentUserId,
                    UserName         = userDetailsMimeto?.DisplayName,
                    UserMimetoRoleId    = mimetoRoleId,
                    TransitionedAt   = DateTime.UtcNow,
                    CreatedByPicture = userDetailsMimeto?.Photo,
                    Location         = geoCheckpointCreate
                };
                // Opened only now; all lookups above ran before the transaction.
                _conn.Open();
                transaction = _conn.BeginTransaction();
                // An id of zero or less is treated as a failed insert and the transaction is
                // rolled back.
                int activitiesId = await _activitiesRepo.InsertActivitiesAsync(activitiesToInsert, transaction).ConfigureAwait(false);
                if (activitiesId <= 0)
                {
                    transaction.Rollback();
                    response.Message = "Failed to create Activity.";
                    return response;
                }
                // A checks row is written only when checks are submitted; a create without checks
                // leaves the activity with no checks row.
                if (request.Checks != null)
                {
                    // Stored as compact JSON with no indentation.
                    var checksJson = request.Checks.ToString(Formatting.None);
                    // Starts the action log from nothing (no previous ActionChecks, no actor
                    // context) with one entry built from the workflow initialisation result.
                    var actionChecksJson = ActionChecksHelper.AppendAction(null, request.Checks, null,
                        new ActionCheckEntryDto
                        {
                            UserId           = currentUserId,
                            UserName         = userDetailsMimeto?.DisplayName,
                            StateName        = initialStateName,
                            DynamicActor     = initResult.RecordedAction?.DynamicActorKey,
                            TimestampUtc     = utcNow,
                            ActionType       = initResult.RecordedAction?.ActionType,
                            TransitionId     = initResult.RecordedAction?.TransitionId,
                            Trigger          = initResult.RecordedAction?.Trigger,
                            MatchedRuleId    = initResult.RecordedAction?.MatchedRuleId,
                            StageOrder       = initResult.RecordedAction?.StageOrder,
                            IsFinalizingAction = initResult.RecordedAction?.IsFinalizingAction,
                            GroupKey         = initResult.RecordedAction?.GroupKey,
                            Comments         = initResult.RecordedAction?.Comments,
                            ActedOn          = initResult.RecordedAction?.ActedOn
                        });
                    // A reduced projection of the checks used by the list page, stored beside the
                    // full JSON.
                    var listPageChecksJson = ListPageChecksHelper.BuildListPageChecksJson(request.Checks);
                    var activitiesChecksToInsert = new ActivitiesChecksDbo
                    {
                        ActivitiesId    = activitiesId,
                        OrganisationId  = orgId,
                        Checks          = checksJson,
                        ActionChecks    = actionChecksJson,
                        ListPageChecks  = listPageChecksJson,
                        CreatedOn       = utcNow,
                        ModifiedOn      = utcNow,
                        CreatedBy       = currentUserId,
                        ModifiedBy      = currentUserId,
                        Status          = RecordStatus.Active
                    };
                    await _activitiesRepo.InsertActivitiesChecksAsync(activitiesChecksToInsert, transaction).ConfigureAwait(false);
                }
                // OldValue is null because there is no previous state to compare on a create.
                var insertRecordAuditLog = new AuditLogRecordsDbo
                {
                    ModuleId            = moduleId,
                    EntityId            = activitiesId,
                    OrganisationId      = orgId,
                    OldValue            = null,
                    NewValue            = new AuditLogActivitiesDbo { Checks = request.Checks },
                    CreatedBy           = _currentUserDetails.CurentUserId,
                    CreatedByName       = userDetailsMimeto?.DisplayName,
                    CreatedOn           = DateTime.UtcNow,
                    TransitionHistoryData = wfHistoryCreate
                };
                await new AuditLogHistoryRepo(_conn).InsertAuditLogRecordAsync(insertRecordAuditLog);
                // The last argument is false here and true in UpdateActivitiesAsync. A failed sync
                // rolls back the record and checks inserts.
                var associationSyncSucceeded = await ModuleAssociationHelper.SyncAssociationsAsync(
                    _conn, transaction, orgId, moduleId, activitiesId,
                    request.CategoryId, request.Checks, currentUserId, false).ConfigureAwait(false);
                if (!associationSyncSucceeded)
                {
                    transaction.Rollback();
                    response.Message = "Failed to sync module associations.";
                    return response;
                }
                // Commit happens only after the record, checks and association steps all
                // succeeded.
                transaction.Commit();
                response.Status = ResponseStatus.Success;
                response.Message = "Activity created successfully.";
                response.Data = new BaseResponseData<int>(activitiesId);
            }
            catch (Exception ex)
            {
                // Rolls back only when the transaction was begun; earlier exceptions have nothing
                // to undo.
                transaction?.Rollback();
                LogError(ex, null, nameof(CreateActivitiesAsync));
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            finally
            {
                // Closing happens before the lock is released, so the next create starts after
                // this connection's work is finished.
                if (_conn.State == System.Data.ConnectionState.Open)
                {
                    _conn.Close();
                }
                if (uidLockHeld)
                {
                    UidCreateLock.Release();
                }
            }
            return response;
        }

        /// <summary>
        /// Loads the existing record, validates, runs a workflow transition from its current state,
        /// chooses the resulting state by outcome, writes an audit entry, then updates the record
        /// and checks and re-syncs associations in one transaction. On success Data holds the id
        /// and NextUiScreen comes from the transition.
        /// </summary>
        public async Task<BaseResponse> UpdateActivitiesAsync(int orgId, int activitiesId, UpdateActivitiesRequestDto request)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction transaction = null;
            try
            {
                if (request == null)
                {
                    response.Message = "Invalid request payload. Missing required fields.";
                    return response;
                }
                // The organisation is checked here and again inside ValidateUpdateInputAsync.
                var orgDetails = await new OrganisationRepo(_conn).GetOrgById(orgId).ConfigureAwait(false);
                if (orgDetails == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }
                // Fetched before the module id, but checked for null only after that lookup.
                var existingActivities = await _activitiesRepo.GetActivitiesByIdRecordAsync(orgId, activitiesId).ConfigureAwait(false);
                // Same name-based lookup that GetActivitiesModuleId performs.
                var moduleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Activities");
                if (existingActivities == null)
                {
                    response.Message = "Activity not found.";
                    return response;
                }
                var validationMessage = await ValidateUpdateInputAsync(request, orgId, moduleId).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(validationMessage))
                {
                    response.Message = validationMessage;
                    return response;
                }
                var dimensions = EntityStateWorkflowHandler.GetWorkflowDimensions(request.CategoryId);
                // Read before anything is overwritten: it supplies the audit entry's old value and
                // the previous action log to append to; null when no checks row exists.
                var oldChecks = await _activitiesRepo.GetActivitiesChecksAsync(activitiesId);
                // Actions already taken are passed to the transition so it can account for earlier
                // approvals or repeated actions.
                var relevantActions = ActionChecksHelper.ExtractActionsTaken(oldChecks?.ActionChecks);
                var userMimetoRoles = new UsersRepo(_conn).GetUserMimetoRoleByUserIdOrgId(_currentUserDetails.CurentUserId, orgId)
                            .Where(x => x.MimetoRoleId.HasValue).Select(x => x.MimetoRoleId.Value).ToList();
                // The response object is passed in so the handler can write its own status and
                // message into it; when the transition reports failure, that response is returned
                // unchanged.
                var transitionResult = await new EntityStateWorkflowHandler().ExecuteWorkflowTransitionAsync(
                    orgId, moduleId, existingActivities.Id, existingActivities.ActivitiesState,
                    _currentUserDetails.CurentUserId, userMimetoRoles, existingActivities.CreatedBy,
                    request.Trigger, request.Comments, response, relevantActions, dimensions,
                    request.ActorContext).ConfigureAwait(false);

                if (!transitionResult.IsSuccess) return response;

                // Only when this flag is set does the record take the new state; otherwise it
                // keeps its existing state and type id.
                var stateChanged = transitionResult.IsEntityStateChanged;
                var newEntityState = transitionResult.NewState;
                var newStateTypeId = transitionResult.NewStateTypeId;
                var nextUiScreen = transitionResult.NextUiScreen;

                // A refused transition (AlreadyRecorded) is reported as an error, not a plain failure, even
                // when the transition call succeeded.
                if (transitionResult.Outcome == TransitionOutcome.AlreadyRecorded)
                {
                    response.Message = transitionResult.ErrorMessage;
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                // These two outcomes keep the transition's target state and state type id.
                if (transitionResult.Outcome == TransitionOutcome.StateAdvanced ||
                    transitionResult.Outcome == TransitionOutcome.RejectedFinal)
                {
                    newEntityState = transitionResult.NewState;
                    newStateTypeId = transitionResult.NewStateTypeId;
                }
                else if (transitionResult.Outcome == TransitionOutcome.ApprovalRecorded)
                {
                    // While the approval is pending (ApprovalRecorded), the record moves to the intermediate
                    // state, not the target state.
                    newEntityState = transitionResult.ApprovalProgress?.IntermediateState;
                    newStateTypeId = transitionResult.ApprovalProgress?.IntermediateStateTypeId;
                }

                // Guards the newStateTypeId.Value read below; a state change with no type id
                // returns Error instead of throwing.
                if (stateChanged && newStateTypeId == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "An unexpected error occurred.";
                    return response;
                }
                var currentUserId = _currentUserDetails.CurentUserId;
                var utcNow = DateTime.UtcNow;
                // Identity and creation fields come from the stored record; only site, category,
                // state and modification fields take new values.
                var activitiesToUpdate = new ActivitiesDbo
                {
                    Id = existingActivities.Id,
                    Uid = existingActivities.Uid,
                    OrganisationId = existingActivities.OrganisationId,
                    SiteId = request.SiteId,
                    CategoryId = request.CategoryId,
                    ActivitiesState = stateChanged ? newEntityState : existingActivities.ActivitiesState,
                    ActivitiesStateTypeId = stateChanged ? newStateTypeId.Value : existingActivities.ActivitiesStateTypeId,
                    CreatedOn = existingActivities.CreatedOn,
                    ModifiedOn = utcNow,
                    CreatedBy = existingActivities.CreatedBy,
                    ModifiedBy = currentUserId,
                    Status = existingActivities.Status
                };
                string commentsText = string.Empty;
                JArray attachedFiles = new JArray();
                // Each element of Sections is cast to JObject, so a non-object element throws and
                // ends in the catch with an Error response.
                if (request.Checks?["Sections"] is JArray sectionsFromRequest)
                {
                    foreach (JObject section in sectionsFromRequest)
                    {
                        if (string.Equals(section["SectionType"]?.ToString(), "comment", StringComparison.OrdinalIgnoreCase))
                        {
                            // When several sections have SectionType "comment" (compared
                            // case-insensitively), the last one wins; if it has no SectionFiles
                            // array, attachedFiles becomes null.
                            attachedFiles = section["SectionFiles"] as JArray;
                        }
                        if (section["Checks"] is JArray checksFromSections)
                        {
                            foreach (JObject checkFromSection in checksFromSections)
                            {
                                if (string.Equals(checkFromSection["Type"]?.ToString(), "comment", StringComparison.OrdinalIgnoreCase))
                                {
                                    commentsText = checkFromSection["Value"]?.ToString() ?? string.Empty;
                                }
                            }
                        }
                    }
                }
                // Display name and photo for the history and action entries; both may be null.
                var userDetailsMimeto = await new UsersRepo(_connectionString).GetUserDetailsAsync(_currentUserDetails.CurentUserId, orgId);
                // The first role from the same list given to the transition is recorded on the
                // history entry, or null when the user has none.
                int? mimetoRoleId = userMimetoRoles.Count > 0 ? userMimetoRoles.First() : (int?)null;
                var geoCheckpoint = GeoHelper.ExtractLocationFromChecks(request.Checks);
                // StateName and StateTypeId are the values chosen above, so for ApprovalRecorded
                // they hold the intermediate state rather than the target.
                var wfHistoryUpdate = new AuditLogTransitionHistoryDbo
                {
                    StateName        = newEntityState,
                    WorkflowStateId  = null,
                    StateTypeId      = newStateTypeId,
                    Trigger          = request.Trigger,
                    UserId           = _currentUserDetails.CurentUserId,
                    UserName         = userDetailsMimeto?.DisplayName,
                    UserMimetoRoleId    = mimetoRoleId,
                    TransitionedAt   = DateTime.UtcNow,
                    CreatedByPicture = userDetailsMimeto?.Photo,
                    SectionFiles     = attachedFiles,
                    Location         = geoCheckpoint
                };
                // The old checks are parsed back from the stored JSON string; when no checks row
                // existed OldValue holds null checks.
                var updateRecordAuditLog = new AuditLogRecordsDbo
                {
                    ModuleId = moduleId,
                    EntityId = activitiesId,
                    OrganisationId = orgId,
                    OldValue = new AuditLogActivitiesDbo
                    {
                        Checks = oldChecks?.Checks != null ? JsonConvert.DeserializeObject<JToken>(oldChecks.Checks) : null
                    },
                    NewValue = new AuditLogActivitiesDbo { Checks = request.Checks },
                    CreatedBy = _currentUserDetails.CurentUserId,
                    CreatedByName = userDetailsMimeto?.DisplayName,
                    CreatedOn = DateTime.UtcNow,
                    TransitionHistoryData = wfHistoryUpdate
                };
                await new AuditLogHistoryRepo(_conn).InsertAuditLogRecordAsync(updateRecordAuditLog);
                // Falls back to the stored state when no new state name was resolved, for example
                // ApprovalRecorded with no ApprovalProgress.
                var actionStateName = string.IsNullOrWhiteSpace(newEntityState) ? existingActivities.ActivitiesState : newEntityState;
                var actionCheckEntry = new ActionCheckEntryDto
                {
                    UserId             = currentUserId,
                    UserName           = userDetailsMimeto?.DisplayName,
                    StateName          = actionStateName,
                    DynamicActor       = transitionResult.RecordedAction?.DynamicActorKey,
                    TimestampUtc       = utcNow,
                    ActionType         = transitionResult.RecordedAction?.ActionType,
                    TransitionId       = transitionResult.RecordedAction?.TransitionId,
                    Trigger            = transitionResult.RecordedAction?.Trigger,
                    MatchedRuleId      = transitionResult.RecordedAction?.MatchedRuleId,
                    StageOrder         = transitionResult.RecordedAction?.StageOrder,
                    IsFinalizingAction = transitionResult.RecordedAction?.IsFinalizingAction,
                    GroupKey           = transitionResult.RecordedAction?.GroupKey,
                    Comments           = transitionResult.RecordedAction?.Comments,
                    ActedOn            = transitionResult.RecordedAction?.ActedOn
                };
                // Appends this action to the previous log, passing the request's actor context;
                // the list page projection is rebuilt from the new checks.
                var actionChecksJson    = ActionChecksHelper.AppendAction(oldChecks?.ActionChecks, request.Checks, request.ActorContext, actionCheckEntry);
                var listPageChecksJson  = ListPageChecksHelper.BuildListPageChecksJson(request.Checks);
                // Opened only now; the transition, audit insert and lookups above all ran before
                // the transaction.
                _conn.Open();
                transaction = _conn.BeginTransaction();
                // A result of zero or less means no row was updated, so the transaction is rolled
                // back with Fail status.
                var result = await _activitiesRepo.UpdateActivitiesAsync(activitiesToUpdate, transaction).ConfigureAwait(false);
                if (result <= 0)
                {
                    transaction.Rollback();
                    response.Message = "Failed to update Activity.";
                    return response;
                }
                // When no checks are submitted, the stored checks row is left as it was and the
                // action and list page JSON computed above are not written.
                if (request.Checks != null)
                {
                    var checksJson = request.Checks.ToString(Formatting.None);
                    var activitiesChecksToUpdate = new ActivitiesChecksDbo
                    {
                        ActivitiesId    = activitiesId,
                        OrganisationId  = orgId,
                        Checks          = checksJson,
                        ActionChecks    = actionChecksJson,
                        ListPageChecks  = listPageChecksJson,
                        CreatedOn       = utcNow,
                        ModifiedOn      = utcNow,
                        CreatedBy       = currentUserId,
                        ModifiedBy      = currentUserId,
                        Status          = RecordStatus.Active
                    };
                    await _activitiesRepo.UpdateActivitiesChecksAsync(activitiesChecksToUpdate, transaction).ConfigureAwait(false);
                }
                // The last argument is true for updates; a failed sync rolls back the record and
                // checks updates.
                var associationSyncSucceeded = await ModuleAssociationHelper.SyncAssociationsAsync(
                    _conn, transaction, orgId, moduleId, activitiesId,
                    request.CategoryId, request.Checks, currentUserId, true).ConfigureAwait(false);
                if (!associationSyncSucceeded)
                {
                    transaction.Rollback();
                    response.Message = "Failed to sync module associations.";
                    return response;
                }
                transaction.Commit();
                response.Status = ResponseStatus.Success;
                response.Message = "Activity updated successfully.";
                response.Data = new BaseResponseData<int>(activitiesId);
                // Only a fully successful update passes the transition's next screen back to the
                // caller.
                response.NextUiScreen = nextUiScreen;
            }
            catch (Exception ex)
            {
                transaction?.Rollback();
                LogError(ex, null, nameof(UpdateActivitiesAsync));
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
        /// Checks the organisation exists, then returns the repository's detail DTO as Data; a
        /// missing record gives Fail with "Activity not found."
        /// </summary>
        public async Task<BaseResponse> GetActivitiesDetailsByIdAsync(int orgId, int activitiesId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var org = await new OrganisationRepo(_conn).GetOrgById(orgId).ConfigureAwait(false);
                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }
                var activities = await _activitiesRepo.GetActivitiesDetailsByIdAsync(orgId, activitiesId).ConfigureAwait(false);
                if (activities == null)
                {
                    response.Message = "Activity not found.";
                    return response;
                }
                response.Status = ResponseStatus.Success;
                response.Data = activities;
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(GetActivitiesDetailsByIdAsync));
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            return response;
        }

        /// <summary>
        /// Returns one page of activities for the organisation after clamping the page size,
        /// turning the page number into a row offset, filling in accessible sites and categories,
        /// and attaching associated modules to each item.
        /// </summary>
        public async Task<BaseResponse> GetAllActivities(int orgId, ActivitiesFilterParamDto filter)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var org = await new OrganisationRepo(_conn).GetOrgById(orgId).ConfigureAwait(false);
                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }
                filter = filter ?? new ActivitiesFilterParamDto();
                // A missing setting converts to 0 through Convert.ToInt32, and a non-numeric value
                // throws and returns Error.
                int MAX_PAGE_LIMIT = Convert.ToInt32(ConfigurationManager.AppSettings["MAX_PAGE_LIMIT"]);
                // Example: with MAX_PAGE_LIMIT 100, a requested limit of 500 becomes 100 while 20
                // stays 20.
                filter.PageLimit = filter.PageLimit > MAX_PAGE_LIMIT ? MAX_PAGE_LIMIT : filter.PageLimit;
                // With no positive limit PageNumber is left untouched; otherwise it is turned into
                // an offset.
                if (filter.PageLimit > 0)
                {
                    // Example: limit 20 and page 3 give offset (3 − 1) × 20 = 40; a missing, zero
                    // or negative page counts as page 1, offset 0.
                    int pageNumber = !filter.PageNumber.HasValue || filter.PageNumber <= 0 ? 1 : filter.PageNumber.Value;
                    filter.PageNumber = (pageNumber - 1) * filter.PageLimit;
                }
                // An absent or empty site list is replaced by every site the user can access, so
                // the list never runs unrestricted by site.
                if (filter.SiteIds == null || !filter.SiteIds.Any())
                {
                    filter.SiteIds = new IncidentsRepo(_conn).GetUserAccessibleSites(orgId, _currentUserDetails.CurentUserId);
                }
                var moduleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Activities");
                // The requested category ids are passed through ResolveAccessibleModuleTypeIds
                // before querying.
                filter.CategoryIds = ResolveAccessibleModuleTypeIds(_connectionString, _currentUserDetails.CurentUserId, orgId, moduleId, filter.CategoryIds);
                if (filter.ShowPendingWithMe)
                {
                    var userId = _currentUserDetails.CurentUserId;
                    var pendingIds = _activitiesRepo.GetPendingWithMeActivitiesIds(orgId, moduleId, userId);
                    // When nothing is pending, a list holding only -1 is passed so the filter is
                    // never empty; inserted ids must be positive, so -1 matches no record.
                    filter.PendingWithMeIds = pendingIds.Any() ? pendingIds : new List<int> { -1 };
                }
                var activities = await _activitiesRepo.GetAllActivitiesAsync(orgId, filter).ConfigureAwait(false);
                var activitiesList = activities?.ActivitiesList;
                // Each item's ActionChecks and ListPageChecks are normalised in place through the
                // getter and setter pairs.
                ActionChecksHelper.NormalizeActionChecksOnList(activitiesList, x => x.ActionChecks, (x, v) => x.ActionChecks = v);
                ListPageChecksHelper.NormalizeListPageChecksOnList(activitiesList, x => x.ListPageChecks, (x, v) => x.ListPageChecks = v);
                // Fills AssociatedModules on every listed item; a null or empty list is left as
                // is.
                await AttachAssociatedModulesToActivitiesListAsync(orgId, moduleId, activitiesList).ConfigureAwait(false);
                response.Status = ResponseStatus.Success;
                response.Data = activities;
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(GetAllActivities));
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            return response;
        }

        /// <summary>
        /// Soft-deletes the activity and then its checks inside one transaction; the checks step's
        /// result is not inspected, so only the record step decides success.
        /// </summary>
        public async Task<BaseResponse> DeleteActivitiesAsync(int orgId, int activitiesId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction transaction = null;
            try
            {
                var org = await new OrganisationRepo(_conn).GetOrgById(orgId).ConfigureAwait(false);
                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }
                var existingActivities = await _activitiesRepo.GetActivitiesByIdRecordAsync(orgId, activitiesId).ConfigureAwait(false);
                if (existingActivities == null)
                {
                    response.Message = "Activity not found.";
                    return response;
                }
                var currentUserId = _currentUserDetails.CurentUserId;
                _conn.Open();
                transaction = _conn.BeginTransaction();
                var deleted = await _activitiesRepo.SoftDeleteActivitiesAsync(orgId, activitiesId, currentUserId, transaction).ConfigureAwait(false);
                // False from the record step is reported as "Activity not found." after rolling
                // back.
                if (!deleted)
                {
                    transaction.Rollback();
                    response.Message = "Activity not found.";
                    return response;
                }
                await _activitiesRepo.SoftDeleteActivitiesChecksByActivitiesIdAsync(activitiesId, currentUserId, transaction).ConfigureAwait(false);
                transaction.Commit();
                response.Status = ResponseStatus.Success;
                response.Message = "Activity deleted successfully.";
            }
            catch (Exception ex)
            {
                transaction?.Rollback();
                LogError(ex, null, nameof(DeleteActivitiesAsync));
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
        /// Builds the UID from the organisation's configured attribute order and separator, then
        /// appends a five-digit serial one above the highest serial already used with the same
        /// prefix. Example: attributes OrganisationShortCode, Activities_SSC and
        /// FiveDigitSerialNumber with org code "ABC" give prefix "ABC/ACT"; existing
        /// "ABC/ACT/00002" and "ABC/ACT/00007" yield "ABC/ACT/00008".
        /// </summary>
        private async Task<string> GenerateActivitiesUidAsync(int orgId, ActivitiesShortCodesDto shortCodes)
        {
            var orgPreferences = await new OrganisationRepo(_conn).GetOrganisationPreferences(orgId).ConfigureAwait(false);
            // PageFlags is read as a JSON array of objects, and the first object that has an
            // ActivitiesUIDFormatOptions key is used.
            var uidFormatOptionsObj = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(orgPreferences.PageFlags)
                .FirstOrDefault(p => p.ContainsKey("ActivitiesUIDFormatOptions"));
            if (uidFormatOptionsObj == null)
            {
                throw new InvalidOperationException("ActivitiesUIDFormatOptions not found in PageFlags.");
            }
            // Nested JSON objects come back from Newtonsoft as JObject; any other value type makes
            // this null and the next check throws.
            var uidFormatOptions = (uidFormatOptionsObj["ActivitiesUIDFormatOptions"] as JObject)?.ToObject<InspectionUIDFormatOptions>();
            if (uidFormatOptions == null || uidFormatOptions.Attributes == null || !uidFormatOptions.Attributes.Any())
            {
                throw new InvalidOperationException("Invalid Activity UID format configuration.");
            }
            // A null separator defaults to "/".
            string separator = uidFormatOptions.Separator ?? "/";
            var optionalAttributes = uidFormatOptions.OptionalAttributes ?? new List<string>();
            var parts = new List<string>();
            foreach (var attribute in uidFormatOptions.Attributes)
            {
                // The site segment is skipped only when it is listed as optional and the site code
                // is empty; a required site with no code adds a null part, which string.Join
                // renders as empty, giving "ABC//ACT".
                if (optionalAttributes.Contains(attribute)
                    && attribute == nameof(FiveDigitSerialNumberTypeEnum.SiteShortCode)
                    && string.IsNullOrEmpty(shortCodes.SiteShortCode))
                {
                    continue;
                }
                // The activity type segment is skipped whenever its code is empty, optional or
                // not.
                if (attribute == nameof(FiveDigitSerialNumberTypeEnum.ActivitiesTypeShortCode)
                    && string.IsNullOrEmpty(shortCodes.ActivitiesTypeShortCode))
                {
                    continue;
                }
                switch (attribute)
                {
                    // Adds nothing here; the serial is always appended after the loop, at the end,
                    // wherever this attribute sits in the list.
                    case nameof(FiveDigitSerialNumberTypeEnum.FiveDigitSerialNumber):
                        break;
                    case nameof(FiveDigitSerialNumberTypeEnum.OrganisationShortCode):
                        parts.Add(shortCodes.OrganisationShortCode);
                        break;
                    case nameof(FiveDigitSerialNumberTypeEnum.SiteShortCode):
                        parts.Add(shortCodes.SiteShortCode);
                        break;
                    case nameof(FiveDigitSerialNumberTypeEnum.ActivitiesTypeShortCode):
                        parts.Add(shortCodes.ActivitiesTypeShortCode);
                        break;
                    case nameof(FiveDigitSerialNumberTypeEnum.CurrentYear):
                        // Keeps the last two digits of the four-digit UTC year.
                        parts.Add(DateTime.UtcNow.Year.ToString().Substring(2));
                        break;
                    case nameof(FiveDigitSerialNumberTypeEnum.Activities_SSC):
                        // Fixed literal segment.
                        parts.Add("ACT");
                        break;
                    default:
                        // An unrecognised attribute throws; in CreateActivitiesAsync that becomes
                        // an Error response and the lock is still released in finally.
                        throw new InvalidOperationException($"Unknown Activity UID attribute: {attribute}.");
                }
            }
            // The prefix uses only the segments kept above, so existing UIDs are matched against
            // the same shape.
            string basePrefix = string.Join(separator, parts);
            var existingUids = await _activitiesRepo.GetExistingActivitiesUidsAsync(orgId).ConfigureAwait(false);
            var existingSerialNumbers = new List<int>();
            foreach (var uid in existingUids)
            {
                // Prefix plus separator is required so that "ABC/ACT" does not match
                // "ABC/ACTX/00001".
                if (uid.StartsWith(basePrefix + separator))
                {
                    var serialStr = uid.Substring((basePrefix + separator).Length);
                    // The remainder must parse as a whole integer; for prefix "ABC" the UID
                    // "ABC/S1/00003" leaves "S1/00003" and is ignored.
                    if (int.TryParse(serialStr, out int serial))
                    {
                        existingSerialNumbers.Add(serial);
                    }
                }
            }
            int startValue = 1;
            // Max + 1, not count + 1, so gaps from deleted records are not reused. Example:
            // existing 00001 and 00004 give 00005. Creates in this process are serialised until
            // commit, so two of them do not read the same max.
            int serialNumber = existingSerialNumbers.Any() ? existingSerialNumbers.Max() + 1 : startValue;
            // Pads to five digits, for example 8 becomes "00008"; serials above 99999 print with
            // more digits.
            parts.Add(serialNumber.ToString("D5"));
            return string.Join(separator, parts);
        }

        /// <summary>
        /// Applies the shared organisation and site checks, then requires a positive category id
        /// that is valid for this organisation and module; returns the first failing message, or
        /// null when all pass.
        /// </summary>
        private async Task<string> ValidateCreateInputAsync(CreateActivitiesRequestDto request, int orgId, int moduleId)
        {
            var basicValidation = await ValidateOrganisationAndSiteAsync(orgId, request.SiteId).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(basicValidation))
            {
                return basicValidation;
            }
            if (request.CategoryId <= 0)
            {
                return "At least one Activity type is required.";
            }
            var isValidCategory = await _activitiesRepo.IsValidActivitiesCategoryIdAsync(orgId, request.CategoryId, moduleId).ConfigureAwait(false);
            if (!isValidCategory)
            {
                return "One or more Activity type ids are invalid.";
            }
            return null;
        }

        /// <summary>
        /// Same rules as ValidateCreateInputAsync, applied to the update request.
        /// </summary>
        private async Task<string> ValidateUpdateInputAsync(UpdateActivitiesRequestDto request, int orgId, int moduleId)
        {
            var basicValidation = await ValidateOrganisationAndSiteAsync(orgId, request.SiteId).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(basicValidation))
            {
                return basicValidation;
            }
            if (request.CategoryId <= 0)
            {
                return "At least one Activity type is required.";
            }
            var isValidCategory = await _activitiesRepo.IsValidActivitiesCategoryIdAsync(orgId, request.CategoryId, moduleId).ConfigureAwait(false);
            if (!isValidCategory)
            {
                return "One or more Activity type ids are invalid.";
            }
            return null;
        }

        /// <summary>
        /// Returns a message when the organisation or the site within it is not found, otherwise
        /// null; the site lookup is synchronous.
        /// </summary>
        private async Task<string> ValidateOrganisationAndSiteAsync(int orgId, int siteId)
        {
            var org = await new OrganisationRepo(_conn).GetOrgById(orgId).ConfigureAwait(false);
            if (org == null)
            {
                return "No Organisation found for given orgId";
            }
            var site = new IncidentsRepo(_conn).GetLocationByOrgIdAndId(orgId, siteId);
            if (site == null)
            {
                return "Site not found or inactive for given site Id";
            }
            return null;
        }

        /// <summary>
        /// Looks up associations for all listed ids in one call and sets AssociatedModules on every
        /// item, using an empty list for items with no entry, so none is left null.
        /// </summary>
        private async Task AttachAssociatedModulesToActivitiesListAsync(int orgId, int moduleId, List<ActivitiesResponseDto> activitiesList)
        {
            if (activitiesList == null || !activitiesList.Any())
            {
                return;
            }
            var recordIds = activitiesList.Select(i => i.Id).ToList();
            var associatedMap = await ModuleAssociationHelper.GetAssociatedRecordsForListAsync(
                _connectionString, orgId, moduleId, recordIds).ConfigureAwait(false);
            foreach (var item in activitiesList)
            {
                if (associatedMap.TryGetValue(item.Id, out var associated))
                {
                    item.AssociatedModules = associated;
                }
                else
                {
                    item.AssociatedModules = new List<AssociatedModuleRecordDto>();
                }
            }
        }

        /// <summary>
        /// Resolves the module id by the fixed name "Activities" on each call.
        /// </summary>
        private int GetActivitiesModuleId()
        {
            return new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Activities");
        }

    /// <summary>
    /// Writes the filtered, unpaged list of activities to a CSV file and returns its path; an empty
    /// result returns Fail. Timestamps are converted to the organisation's time zone before the
    /// rows are built.
    /// </summary>
    public async Task<BaseResponse> ExportActivitiesAsync(int orgId, ActivitiesFilterParamDto filter)
    {
        BaseResponse response = new BaseResponse(ResponseStatus.Fail);
        try
        {
            var organisationRepo = new OrganisationRepo(_conn);
            var org = await organisationRepo.GetOrgById(orgId).ConfigureAwait(false);
            if (org == null)
            {
                response.Message = "No Organisation found for given orgId";
                return response;
            }

            int moduleId = GetActivitiesModuleId();

            int currentUserId = _currentUserDetails.CurentUserId;
            // The site and category resolvers are handed over as delegates, so the helper decides
            // when to call them; they capture the current user and module id.
            filter = V2ModuleExportHelper.PrepareExportFilter(
                filter ?? new ActivitiesFilterParamDto(),
                () => new IncidentsRepo(_conn).GetUserAccessibleSites(orgId, currentUserId),
                categoryIds => ResolveAccessibleModuleTypeIds(_connectionString, currentUserId, orgId, moduleId, categoryIds));
            var exportData = await _activitiesRepo.GetAllActivitiesAsync(orgId, filter).ConfigureAwait(false);
            if (exportData?.ActivitiesList == null || !exportData.ActivitiesList.Any())
            {
                response.Message = "Activity not found.";
                return response;
            }

            await AttachAssociatedModulesToActivitiesListAsync(orgId, moduleId, exportData.ActivitiesList).ConfigureAwait(false);
            // The same time zone is applied to the timestamps and passed to the file upload; the
            // DTOs are changed in place and used only for this export.
            var timeZone = organisationRepo.GetTimeZoneByOrgId(orgId);
            foreach (var item in exportData.ActivitiesList)
            {
                item.CreatedOn = TimeConverter.LocalTime(item.CreatedOn, timeZone);
                item.ModifiedOn = TimeConverter.LocalTime(item.ModifiedOn, timeZone);
            }
            // The returned file name is what the caller receives as FilePath.
            string fileName = V2ModuleExportHelper.SaveCsvAndUpload(
                BuildActivitiesDataTable(exportData.ActivitiesList),
                "TELMEVO_Activities_",
                V2ModuleExportHelper.GetExportsFolder(ExportsFolderConfigKey, DefaultExportsFolder),
                timeZone);
            response.Status = ResponseStatus.Success;
            response.Data = new BaseResponseData
            {
                ExportResponse = new ExportResponse
                {
                    FilePath = fileName
                }
            };
        }
        catch (Exception ex)
        {
            LogError(ex, null, nameof(ExportActivitiesAsync));
            response.Status = ResponseStatus.Error;
            response.Message = "An unexpected error occurred.";
        }
        return response;
    }

    /// <summary>
    /// Builds an eight-column string table in a fixed column order; null text fields become empty
    /// strings. Dates print as day, abbreviated month, four-digit year and a 12-hour time with
    /// AM/PM designator, using the current culture. Department is derived from AssociatedModules,
    /// so those must be attached before this runs.
    /// </summary>
    private static DataTable BuildActivitiesDataTable(List<ActivitiesResponseDto> records)
    {
        var dt = new DataTable();
        dt.Columns.Add("Activity UID");
        dt.Columns.Add("Created On");
        dt.Columns.Add("Modified On");
        dt.Columns.Add("Site");
        dt.Columns.Add("Department");
        dt.Columns.Add("Raised by");
        dt.Columns.Add("Category");
        dt.Columns.Add("Status");
        foreach (var r in records)
        {
            var row = dt.NewRow();
            row["Activity UID"] = r.Uid ?? string.Empty;
            row["Created On"] = r.CreatedOn.ToString("dd-MMM-yyyy hh:mm tt");
            row["Modified On"] = r.ModifiedOn.ToString("dd-MMM-yyyy hh:mm tt");
            row["Site"] = r.SiteName ?? string.Empty;
            row["Department"] = V2ModuleExportHelper.ResolveDepartment(r.AssociatedModules);
            row["Raised by"] = r.InitiatedByName ?? string.Empty;
            row["Category"] = r.CategoryName ?? string.Empty;
            row["Status"] = r.ActivitiesStatusName ?? string.Empty;
            dt.Rows.Add(row);
        }
        return dt;
    }

    /// <summary>
    /// Renders one activity as a PDF through the export helper and returns its path. A missing
    /// record sets ActivityNotFound and HTTP 404 with Fail status and no message; an empty path
    /// from the helper is reported as a failure.
    /// </summary>
    public async Task<BaseResponse> ExportActivitiesPDFAsync(int orgId, int activitiesId)
    {
        BaseResponse response = new BaseResponse(ResponseStatus.Fail);
        try
        {
            var organisationRepo = new OrganisationRepo(_conn);
            var org = await organisationRepo.GetOrgById(orgId).ConfigureAwait(false);
            if (org == null)
            {
                response.Message = "No Organisation found for given orgId";
                return response;
            }

            var record = await _activitiesRepo.GetActivitiesDetailsByIdAsync(orgId, activitiesId).ConfigureAwait(false);
            if (record == null)
            {
                response.ErrorCode = ErrorCode.ActivityNotFound;
                response.HttpStatusCode = 404;
                return response;
            }

            // Times are converted before the metadata is built, so the metadata's "o" strings
            // carry the converted values.
            var timeZone = organisationRepo.GetTimeZoneByOrgId(orgId);
            record.CreatedOn  = TimeConverter.LocalTime(record.CreatedOn,  timeZone);
            record.ModifiedOn = TimeConverter.LocalTime(record.ModifiedOn, timeZone);

            // History is read by the record's own id, which came from the detail lookup above.
            var transitionHistory = await _activitiesRepo.GetActivitiesTransitionHistoryAsync(record.Id).ConfigureAwait(false);

            var pdfPath = await V2ModuleExportHelper.RenderPdfAndUploadAsync(new V2ModulePdfExportRequest
            {
                ConnectionString = _connectionString,
                OrgId = orgId,
                ModuleId = GetActivitiesModuleId(),
                ModuleKey = "Activities",
                RecordId = record.Id,
                Uid = record.Uid,
                CategoryId = record.CategoryId,
                CategoryName = record.CategoryName,
                Checks = record.Checks,
                TransitionHistory = transitionHistory,
                FileNamePrefix = "TELMEVO_Activities_",
                ExportsFolder = V2ModuleExportHelper.GetExportsFolder(ExportsFolderConfigKey, DefaultExportsFolder),
                TimeZone = timeZone,
                Metadata = BuildJsReportMetadata(record, org),
                LogInfo = message => LogInfo(message, null, nameof(ExportActivitiesPDFAsync)),
                LogError = ex => LogError(ex, null, nameof(ExportActivitiesPDFAsync))
            }).ConfigureAwait(false);

            if (string.IsNullOrEmpty(pdfPath))
            {
                response.Message = "Failed to generate PDF via JsReport template.";
                return response;
            }

            response.Data = new BaseResponseData
            {
                ExportResponse = new ExportResponse
                {
                    FilePath = pdfPath
                }
            };
            response.Status = ResponseStatus.Success;
        }
        catch (Exception ex)
        {
            LogError(ex, null, nameof(ExportActivitiesPDFAsync));
            response.Message = "An unexpected error occurred.";
            response.Status = ResponseStatus.Error;
        }
        return response;
    }

    /// <summary>
    /// Flattens the record and organisation into report metadata; null text fields become empty
    /// strings and both timestamps use the round-trip "o" format.
    /// </summary>
    private static JObject BuildJsReportMetadata(ActivitiesResponseDto record, OrganisationDBO org)
    {
        return new JObject
        {
            ["Id"] = record.Id,
            ["Uid"] = record.Uid ?? string.Empty,
            ["OrganisationId"] = org.Id,
            ["OrganisationName"] = org.OrganisationName ?? string.Empty,
            ["OrganisationBanner"] = org.OrganisationBanner ?? string.Empty,
            ["SiteId"] = record.SiteId,
            ["SiteName"] = record.SiteName ?? string.Empty,
            ["CategoryId"] = record.CategoryId,
            ["CategoryName"] = record.CategoryName ?? string.Empty,
            ["StatusName"] = record.ActivitiesStatusName ?? string.Empty,
            ["CreatedOn"] = record.CreatedOn.ToString("o"),
            ["ModifiedOn"] = record.ModifiedOn.ToString("o"),
            ["InitiatedBy"] = record.InitiatedBy,
            ["InitiatedByName"] = record.InitiatedByName ?? string.Empty
        };
    }
}
}

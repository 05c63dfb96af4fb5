/*
 * Creates, updates, reads, lists, soft-deletes and exports LOTO execution records for one
 * organisation, and reports every outcome as a BaseResponse that starts as Fail and becomes
 * Success only at the end of a completed path. Create and update check the site and category, run
 * the entity state workflow to get the state to store, and build an audit record and an appended
 * action log. They then write the record, its checks and its module associations in one
 * transaction on the shared connection, which is rolled back when any of those steps fails or
 * throws. Listing and export first narrow the filter to the sites and categories the caller can
 * access. Export then converts dates to the organisation's time zone, writes a file, uploads it
 * and returns its relative path. Exceptions are logged and become a generic error message.
 */
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
using IncidentReporter.DAL.Models.DTOs.LotoExecution;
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

namespace IncidentReporter.API.BLL
{
    /// <summary>
    /// Business logic for LOTO executions. A single connection is shared by all
    /// repositories in an instance, and every write method opens and closes it itself. An instance
    /// is therefore not meant for concurrent calls.
    /// </summary>
    public class LotoExecutionBll : BaseBLL
    {
        /// <summary>
        /// Caller identity; CurentUserId is the user id used for role lookups, audit entries,
        /// created and modified stamps, accessible sites and pending-with-me lookups.
        /// </summary>
        private readonly RequestParams _currentUserDetails;
        /// <summary>
        /// Passed to repositories and helpers that take a connection string instead of the shared
        /// connection, such as the UsersRepo instances that load the audit user's display name and
        /// photo.
        /// </summary>
        private readonly string _connectionString;
        /// <summary>
        /// Created closed in the constructor. Write methods open it just before BeginTransaction,
        /// and their finally blocks close it again so the next call on this instance can open it.
        /// </summary>
        private readonly MySqlConnection _conn;
        /// <summary>
        /// Built on _conn, so its writes join whichever transaction on that connection is passed to
        /// them.
        /// </summary>
        private readonly LotoExecutionRepo _lotoExecutionRepo;

        /// <summary>
        /// Only builds objects; no connection is opened and no query runs until a method is called.
        /// </summary>
        public LotoExecutionBll(string connectionString, RequestParams currentUserDetails)
        {
            _currentUserDetails = currentUserDetails;
            _connectionString = connectionString;
            _conn = new MySqlConnection(connectionString);
            _lotoExecutionRepo = new LotoExecutionRepo(_conn);
        }

        /// <summary>
        /// All validation, workflow work and reads happen before the connection is opened; only the
        /// inserts and the association sync run under the transaction. Returns Error rather than
        /// Fail when the workflow yields no state type, when the category has no short code, or
        /// when an exception is caught.
        /// </summary>
        public async Task<BaseResponse> CreateLotoExecutionAsync(int orgId, CreateLotoExecutionRequestDto request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction transaction = null;

            try
            {
                // A null request returns Fail before any database lookup.
                if (request == null)
                {
                    response.Message = "Invalid request payload. Missing required fields.";
                    return response;
                }

                // The module id is looked up by the name "LotoExecution" and reused for
                // validation, workflow setup, the short code lookup, the audit record and the
                // association sync, so all of them refer to the same module.
                int lotoExecutionModuleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("LotoExecution");
                // ValidateInputAsync returns null or whitespace when the input is valid, and
                // otherwise a message that is returned with Fail status.
                var validationError = await ValidateInputAsync(request.SiteId, request.CategoryId, orgId, lotoExecutionModuleId).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(validationError))
                {
                    response.Message = validationError;
                    return response;
                }

                // Checked after ValidateInputAsync, so site and category errors are reported
                // before a missing start trigger.
                if (string.IsNullOrWhiteSpace(request.StartTrigger))
                {
                    response.Message = "Start trigger for record is not found.";
                    return response;
                }

                // Workflow dimensions come from the category alone, so records in different
                // categories can get different initial states.
                var dimensions = EntityStateWorkflowHandler.GetWorkflowDimensions(request.CategoryId);
                var mimetoRoles = new UsersRepo(_conn).GetUserMimetoRoleByUserIdOrgId(_currentUserDetails.CurentUserId, orgId);
                // Role rows whose MimetoRoleId is null are dropped; only the remaining ids go into
                // the user context given to the workflow.
                var userMimetoRoles = mimetoRoles.Where(x => x.MimetoRoleId.HasValue).Select(x => x.MimetoRoleId.Value).ToList();

                var initialStateResult = await new EntityStateWorkflowHandler().InitializeWorkflowStateAsync(orgId, lotoExecutionModuleId, new InitializeWorkflowStateRequestDto
                {
                    Dimensions = dimensions,
                    StartTriggerName = request.StartTrigger,
                    User = new UserContextDto { UserId = _currentUserDetails.CurentUserId, Roles = userMimetoRoles }
                }).ConfigureAwait(false);

                // A workflow failure keeps the Fail status and passes the workflow's own error
                // message through.
                if (!initialStateResult.IsSuccess)
                {
                    response.Message = initialStateResult.ErrorMessage;
                    return response;
                }

                var initialState = initialStateResult.StateName;
                var initialStateTypeId = initialStateResult.StateTypeId;

                if (!initialStateTypeId.HasValue)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Unable to find any valid initial workflow state for the given organisation and module";
                    return response;
                }

                var currentUserId = _currentUserDetails.CurentUserId;
                var now = DateTime.UtcNow;
                // An empty or null short code stops creation here. GenerateLotoExecutionUidAsync
                // therefore always receives a type short code and never skips that attribute on
                // this path.
                var lotoExecutionShortCode = await _lotoExecutionRepo.GetLotoExecutionCategoryShortCodeByIdAsync(orgId, request.CategoryId, lotoExecutionModuleId).ConfigureAwait(false);
                if (string.IsNullOrEmpty(lotoExecutionShortCode))
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = ErrorConstants.LotoExecutionCategoryShortCodeNotFound;
                    return response;
                }

                var org = await new OrganisationRepo(_conn).GetOrgById(orgId).ConfigureAwait(false);
                // Location may be null, which leaves SiteShortCode null. The UID builder can drop
                // that part only when SiteShortCode is listed as optional.
                var location = new IncidentsRepo(_conn).GetLocationByOrgIdAndId(orgId, request.SiteId);

                var shortCodes = new LotoExecutionShortCodesDto
                {
                    OrganisationShortCode = org.OrganisationShortCode,
                    SiteShortCode = location?.SiteShortCode,
                    LotoExecutionTypeShortCode = lotoExecutionShortCode
                };

                // Throws InvalidOperationException when the organisation's UID format preference
                // is missing or malformed; the catch below turns that into an Error response.
                var uid = await GenerateLotoExecutionUidAsync(orgId, shortCodes).ConfigureAwait(false);

                var lotoExecutionToInsert = new LotoExecutionDbo
                {
                    Uid = uid,
                    OrganisationId = orgId,
                    SiteId = request.SiteId,
                    CategoryId = request.CategoryId,
                    LotoExecutionState = initialState,
                    LotoExecutionStateTypeId = initialStateTypeId.Value,
                    CreatedOn = now,
                    ModifiedOn = now,
                    CreatedBy = currentUserId,
                    ModifiedBy = currentUserId,
                    Status = (int)RecordStatus.Active
                };

                // A separate repository on the connection string loads the display name and photo.
                // When it returns null, the audit and action entries carry null names and
                // pictures.
                var transitionUserAuditLog = await new UsersRepo(_connectionString).GetUserDetailsAsync(_currentUserDetails.CurentUserId, orgId);

                // These roles are read again through a connection-string repository, separate from
                // the list already given to the workflow above.
                var auditUserMimetoRoles = new UsersRepo(_connectionString).GetUserMimetoRoleByUserIdOrgId(_currentUserDetails.CurentUserId, orgId)
                    .Where(r => r.MimetoRoleId.HasValue)
                    .Select(r => r.MimetoRoleId.Value)
                    .ToList();
                // Only the first MIMETO role is recorded in the audit history, even when the user has
                // several. The order comes from the repository.
                int? userMimetoRoleId = auditUserMimetoRoles.Count > 0 ? auditUserMimetoRoles.First() : (int?)null;
                // The history entry's location is extracted from the submitted checks, not from
                // the site.
                var locationFromChecks = GeoHelper.ExtractLocationFromChecks(request.Checks);

                // The creation step is recorded with the fixed trigger "Create" and the initial
                // state and type from the workflow; WorkflowStateId is left null.
                var transitionHistory = new AuditLogTransitionHistoryDbo
                {
                    StateName = initialState,
                    WorkflowStateId = null,
                    StateTypeId = initialStateTypeId,
                    Trigger = "Create",
                    UserId = _currentUserDetails.CurentUserId,
                    UserName = transitionUserAuditLog?.DisplayName,
                    UserMimetoRoleId = userMimetoRoleId,
                    TransitionedAt = DateTime.UtcNow,
                    CreatedByPicture = transitionUserAuditLog?.Photo,
                    Location = locationFromChecks,
                };

                // The connection is opened only once a transaction is needed. Every return after
                // this point still reaches the finally block that closes it.
                _conn.Open();
                transaction = _conn.BeginTransaction();

                var insertedId = await _lotoExecutionRepo.InsertLotoExecutionAsync(lotoExecutionToInsert, transaction).ConfigureAwait(false);
                // An id of zero or less is treated as a failed insert: the transaction is rolled
                // back and the status stays Fail.
                if (insertedId <= 0)
                {
                    transaction.Rollback();
                    response.Message = ErrorConstants.LotoExecutionCreateFailed;
                    return response;
                }

                // A checks row is written only when checks were sent. The audit record below is
                // written either way, with null Checks when none were sent.
                if (request.Checks != null)
                {
                    var checksStr = request.Checks.ToString(Newtonsoft.Json.Formatting.None);
                    // Passing null as the existing log starts a new action log whose first entry
                    // describes the workflow's recorded action. Every action field is null when
                    // the workflow recorded no action.
                    var actionChecks = ActionChecksHelper.AppendAction(
                            null,
                            request.Checks,
                            null,
                            new ActionCheckEntryDto
                            {
                                UserId = currentUserId,
                                UserName = transitionUserAuditLog?.DisplayName,
                                StateName = initialState,
                                DynamicActor = initialStateResult.RecordedAction?.DynamicActorKey,
                                TimestampUtc = now,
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

                    // A second JSON derived from the same checks is stored alongside them;
                    // GetAllLotoExecution later normalises it on each listed record.
                    var listPageChecksJson = ListPageChecksHelper.BuildListPageChecksJson(request.Checks);

                    var checksToInsert = new LotoExecutionChecksDbo
                    {
                        LotoExecutionId = insertedId,
                        OrganisationId = orgId,
                        Checks = checksStr,
                        ActionChecks = actionChecks,
                        ListPageChecks = listPageChecksJson,
                        CreatedOn = now,
                        ModifiedOn = now,
                        CreatedBy = currentUserId,
                        ModifiedBy = currentUserId,
                        Status = RecordStatus.Active
                    };

                    // The result of this insert is not inspected, so only an exception stops the
                    // create at this step.
                    await _lotoExecutionRepo.InsertLotoExecutionChecksAsync(checksToInsert, transaction).ConfigureAwait(false);
                }

                var auditLogChecks = new AuditLogLotoExecutionDbo
                {
                    Checks = request.Checks
                };

                // OldValue is null because there is no earlier version of a newly created record.
                var auditLog = new AuditLogRecordsDbo
                {
                    ModuleId = lotoExecutionModuleId,
                    EntityId = insertedId,
                    OrganisationId = orgId,
                    OldValue = null,
                    NewValue = auditLogChecks,
                    CreatedBy = _currentUserDetails.CurentUserId,
                    CreatedByName = transitionUserAuditLog?.DisplayName,
                    CreatedOn = DateTime.UtcNow,
                    TransitionHistoryData = transitionHistory
                };

                await new AuditLogHistoryRepo(_conn).InsertAuditLogRecordAsync(auditLog);

                // isUpdate is false for a new record. Associations are derived from the category
                // and checks; a false result rolls back the record and checks inserts as well.
                var synced = await ModuleAssociationHelper.SyncAssociationsAsync(
                    _conn, transaction, orgId, lotoExecutionModuleId, insertedId,
                    request.CategoryId, request.Checks, currentUserId, isUpdate: false).ConfigureAwait(false);

                if (!synced)
                {
                    transaction.Rollback();
                    response.Message = "Failed to sync module associations.";
                    return response;
                }

                // Commit happens only after the record, checks and association steps have all
                // succeeded.
                transaction.Commit();

                response.Status = ResponseStatus.Success;
                response.Message = "LOTO Execution created successfully.";
                response.Data = new { Id = insertedId };
            }
            catch (Exception ex)
            {
                // The transaction is null when the exception happened before BeginTransaction, so
                // nothing is rolled back in that case.
                transaction?.Rollback();
                LogError(ex, null, nameof(CreateLotoExecutionAsync));
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            finally
            {
                // Early returns before Open leave the connection closed, so it is closed only when
                // it is actually open.
                if (_conn.State == ConnectionState.Open)
                {
                    _conn.Close();
                }
            }

            return response;
        }

        /// <summary>
        /// Loads the stored record and its checks, runs the workflow transition from the stored
        /// state, and decides which state and type to keep. It then builds the audit record and the
        /// appended action log and writes the record, checks and associations under one
        /// transaction.
        /// </summary>
        public async Task<BaseResponse> UpdateLotoExecutionAsync(int orgId, int lotoExecutionId, UpdateLotoExecutionRequestDto request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction transaction = null;

            try
            {
                // A null request returns Fail before any lookup.
                if (request == null)
                {
                    response.Message = "Invalid request payload. Missing required fields.";
                    return response;
                }

                var org = await new OrganisationRepo(_conn).GetOrgById(orgId).ConfigureAwait(false);
                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                // The record is read with both orgId and id, and a null result returns the
                // not-found message. The module id is looked up by name in the same way as in
                // create.
                var existingLotoExecution = await _lotoExecutionRepo.GetLotoExecutionByIdRecordAsync(orgId, lotoExecutionId).ConfigureAwait(false);
                var lotoExecutionModuleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("LotoExecution");
                if (existingLotoExecution == null)
                {
                    response.Message = ErrorConstants.LotoExecutionNotFound;
                    return response;
                }

                var validationError = await ValidateInputAsync(request.SiteId, request.CategoryId, orgId, lotoExecutionModuleId).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(validationError))
                {
                    response.Message = validationError;
                    return response;
                }

                var dimensions = EntityStateWorkflowHandler.GetWorkflowDimensions(request.CategoryId);
                // The previous checks are read before anything is written. They supply the audit
                // OldValue and the existing action log to append to, and the earlier actions are
                // passed to the transition.
                var oldChecks = await _lotoExecutionRepo.GetLotoExecutionChecksAsync(lotoExecutionId);
                var oldActions = ActionChecksHelper.ExtractActionsTaken(oldChecks?.ActionChecks);
                var mimetoRoles = new UsersRepo(_conn).GetUserMimetoRoleByUserIdOrgId(_currentUserDetails.CurentUserId, orgId);
                var userMimetoRoles = mimetoRoles
                    .Where(x => x.MimetoRoleId.HasValue)
                    .Select(x => x.MimetoRoleId.Value)
                    .ToList();

                var handler = new EntityStateWorkflowHandler();
                // The handler receives the stored state, the record's creator, the caller's roles,
                // the earlier actions and the same response object this method returns.
                var transitionResult = await handler.ExecuteWorkflowTransitionAsync(
                          orgId,
                          lotoExecutionModuleId,
                          existingLotoExecution.Id,
                          existingLotoExecution.LotoExecutionState,
                          _currentUserDetails.CurentUserId,
                          userMimetoRoles,
                          existingLotoExecution.CreatedBy,
                          request.Trigger,
                          request.Comments,
                          response,
                          oldActions,
                          dimensions,
                          request.ActorContext)
                      .ConfigureAwait(false);

                // On failure the response given to the handler is returned as is; this method sets
                // no message of its own.
                if (!transitionResult.IsSuccess)
                {
                    return response;
                }

                // Only isNewEntityState decides whether the stored state changes. The state and
                // type read here may be replaced below, depending on the outcome.
                var isNewEntityState = transitionResult.IsEntityStateChanged;
                string newEntityState = transitionResult.NewState;
                int? newStateTypeId = transitionResult.NewStateTypeId;
                var nextUiScreen = transitionResult.NextUiScreen;

                // An action the workflow reports as already recorded returns Error with the
                // handler's message, and nothing is written.
                if (transitionResult.Outcome == TransitionOutcome.AlreadyRecorded)
                {
                    response.Message = transitionResult.ErrorMessage;
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                // The state to record depends on the outcome. StateAdvanced and RejectedFinal use the
                // transition's new state. ApprovalRecorded uses the intermediate approval state, which
                // may be null.
                if (transitionResult.Outcome == TransitionOutcome.StateAdvanced || transitionResult.Outcome == TransitionOutcome.RejectedFinal)
                {
                    newEntityState = transitionResult.NewState;
                    newStateTypeId = transitionResult.NewStateTypeId;
                }
                else if (transitionResult.Outcome == TransitionOutcome.ApprovalRecorded)
                {
                    newEntityState = transitionResult.ApprovalProgress?.IntermediateState;
                    newStateTypeId = transitionResult.ApprovalProgress?.IntermediateStateTypeId;
                }

                // A state change without a state type id returns Error before any write, because
                // the record's type id column would have no value to take.
                if (isNewEntityState && !newStateTypeId.HasValue)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "An unexpected error occurred.";
                    return response;
                }

                var currentUserId = _currentUserDetails.CurentUserId;
                var now = DateTime.UtcNow;

                // Uid, organisation, creation fields and status are copied from the stored record.
                // Site and category come from the request, so an update can move the record to
                // another validated site or category.
                var lotoExecutionToUpdate = new LotoExecutionDbo
                {
                    Id = existingLotoExecution.Id,
                    Uid = existingLotoExecution.Uid,
                    OrganisationId = existingLotoExecution.OrganisationId,
                    SiteId = request.SiteId,
                    CategoryId = request.CategoryId,
                    LotoExecutionState = isNewEntityState ? newEntityState : existingLotoExecution.LotoExecutionState,
                    LotoExecutionStateTypeId = isNewEntityState ? newStateTypeId.Value : existingLotoExecution.LotoExecutionStateTypeId,
                    CreatedOn = existingLotoExecution.CreatedOn,
                    ModifiedOn = now,
                    CreatedBy = existingLotoExecution.CreatedBy,
                    ModifiedBy = currentUserId,
                    Status = existingLotoExecution.Status
                };
                
                // Files attached to the history entry come from sections whose SectionType is
                // "comment", compared case-insensitively. When several such sections exist the
                // last one wins, and if that section has no SectionFiles array, the as cast leaves
                // attachedFiles null.
                JArray attachedFiles = new JArray();
                if (request.Checks["Sections"] is JArray sections)
                {
                    foreach (JObject section in sections)
                    {
                        if (string.Equals(section["SectionType"]?.ToString(), "comment", StringComparison.OrdinalIgnoreCase))
                        {
                            attachedFiles = section["SectionFiles"] as JArray;
                        }

                        if (section["Checks"] is JArray checks)
                        {
                            foreach (JObject check in checks)
                            {
                                if (string.Equals(check["Type"]?.ToString(), "comment", StringComparison.OrdinalIgnoreCase))
                                {
                                    var commentOverview = check["Value"]?.ToString();
                                }
                            }
                        }
                    }
                }

                // Display name and photo are loaded through a separate connection-string
                // repository; a null result leaves them null in the audit data.
                var transitionUserAuditLog = await new UsersRepo(_connectionString).GetUserDetailsAsync(_currentUserDetails.CurentUserId, orgId);

                // As in create, only the first role id is kept for the history entry, here taken
                // from the list already given to the workflow.
                int? userMimetoRoleId = userMimetoRoles.Count > 0 ? userMimetoRoles.First() : (int?)null;
                var locationFromChecks = GeoHelper.ExtractLocationFromChecks(request.Checks);

                // StateName can be null here when an approval was recorded without an intermediate
                // state, even though the record itself keeps its stored state.
                var transitionHistory = new AuditLogTransitionHistoryDbo
                {
                    StateName = newEntityState,
                    WorkflowStateId = null,
                    StateTypeId = newStateTypeId,
                    Trigger = request.Trigger,
                    UserId = _currentUserDetails.CurentUserId,
                    UserName = transitionUserAuditLog?.DisplayName,
                    UserMimetoRoleId = userMimetoRoleId,
                    TransitionedAt = DateTime.UtcNow,
                    CreatedByPicture = transitionUserAuditLog?.Photo,
                    SectionFiles = attachedFiles,
                    Location = locationFromChecks,
                };

                // The stored checks string is parsed back into a token so OldValue and NewValue
                // have the same shape. It is null when no checks row existed.
                var auditLogChecksOldValue = new AuditLogLotoExecutionDbo
                {
                    Checks = (oldChecks?.Checks != null) ? JsonConvert.DeserializeObject<JToken>(oldChecks.Checks) : null
                };

                var auditLogChecksNewValue = new AuditLogLotoExecutionDbo
                {
                    Checks = request.Checks
                };

                var auditLog = new AuditLogRecordsDbo
                {
                    ModuleId = lotoExecutionModuleId,
                    EntityId = lotoExecutionId,
                    OrganisationId = orgId,
                    OldValue = auditLogChecksOldValue,
                    NewValue = auditLogChecksNewValue,
                    CreatedBy = _currentUserDetails.CurentUserId,
                    CreatedByName = transitionUserAuditLog?.DisplayName,
                    CreatedOn = DateTime.UtcNow,
                    TransitionHistoryData = transitionHistory
                };

                await new AuditLogHistoryRepo(_conn).InsertAuditLogRecordAsync(auditLog);
                
                // Falls back to the stored state when no new state name was produced. For example,
                // an ApprovalRecorded outcome with no intermediate state logs the action under the
                // current state.
                string newCheckState = string.IsNullOrWhiteSpace(newEntityState)
                    ? existingLotoExecution.LotoExecutionState
                    : newEntityState;

                // Appends to the existing action log. Unlike create, the request's actor context
                // is passed through.
                string actionChecksJson = ActionChecksHelper.AppendAction(
                    oldChecks?.ActionChecks,
                    request.Checks,
                    request.ActorContext,
                    new ActionCheckEntryDto
                    {
                        UserId = currentUserId,
                        UserName = transitionUserAuditLog?.DisplayName,
                        StateName = newCheckState,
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
                    });

                string listPageChecksJson = ListPageChecksHelper.BuildListPageChecksJson(request.Checks);

                // The connection is opened only now; every read and payload above ran before the
                // transaction began.
                _conn.Open();
                transaction = _conn.BeginTransaction();

                var updateLotoExecutionResult = await _lotoExecutionRepo.UpdateLotoExecutionAsync(lotoExecutionToUpdate, transaction).ConfigureAwait(false);

                // Zero or fewer affected rows counts as a failed update, so the transaction is
                // rolled back with Fail status.
                if (updateLotoExecutionResult <= 0)
                {
                    transaction.Rollback();
                    response.Message = ErrorConstants.LotoExecutionUpdateFailed;
                    return response;
                }

                // The checks row is rewritten only when checks were sent, and its result is not
                // inspected.
                if (request.Checks != null)
                {
                    var checksStr = request.Checks.ToString(Newtonsoft.Json.Formatting.None);
                    var lotoExecutionChecksToUpdate = new LotoExecutionChecksDbo
                    {
                        LotoExecutionId = lotoExecutionId,
                        OrganisationId = orgId,
                        Checks = checksStr,
                        ActionChecks = actionChecksJson,
                        ListPageChecks = listPageChecksJson,
                        CreatedOn = now,
                        ModifiedOn = now,
                        CreatedBy = currentUserId,
                        ModifiedBy = currentUserId,
                        Status = RecordStatus.Active
                    };

                    await _lotoExecutionRepo.UpdateLotoExecutionChecksAsync(lotoExecutionChecksToUpdate, transaction).ConfigureAwait(false);
                }

                // isUpdate is true here; a false result rolls back the record and checks updates.
                var synced = await ModuleAssociationHelper.SyncAssociationsAsync(
                    _conn, transaction, orgId, lotoExecutionModuleId, lotoExecutionId,
                    request.CategoryId, request.Checks, currentUserId, isUpdate: true).ConfigureAwait(false);

                if (!synced)
                {
                    transaction.Rollback();
                    response.Message = "Failed to sync module associations.";
                    return response;
                }

                transaction.Commit();

                response.Status = ResponseStatus.Success;
                response.Message = "LOTO Execution updated successfully.";
                response.Data = new { Id = lotoExecutionId };
                // The next screen chosen by the transition is returned only on success.
                response.NextUiScreen = nextUiScreen;
            }
            catch (Exception ex)
            {
                transaction?.Rollback();
                LogError(ex, null, nameof(UpdateLotoExecutionAsync));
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
        /// Read-only: checks the organisation, then returns the record details as Data, or Fail
        /// with the not-found message. This path opens no transaction.
        /// </summary>
        public async Task<BaseResponse> GetLotoExecutionDetailsByIdAsync(int orgId, int lotoExecutionId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var org = await new OrganisationRepo(_conn).GetOrgById(orgId).ConfigureAwait(false);
                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                var result = await _lotoExecutionRepo.GetLotoExecutionDetailsByIdAsync(orgId, lotoExecutionId).ConfigureAwait(false);
                if (result == null)
                {
                    response.Message = ErrorConstants.LotoExecutionNotFound;
                    return response;
                }

                response.Status = ResponseStatus.Success;
                response.Data = result;
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(GetLotoExecutionDetailsByIdAsync));
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }

        /// <summary>
        /// Normalises paging, narrows the filter to what the caller can access, optionally limits
        /// it to records pending with the caller, then normalises JSON columns and attaches
        /// associated modules on the returned list.
        /// </summary>
        public async Task<BaseResponse> GetAllLotoExecution(int orgId, LotoExecutionFilterParamDto filter)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var org = await new OrganisationRepo(_conn).GetOrgById(orgId).ConfigureAwait(false);
                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                // A null filter becomes an empty one, so the caller's access limits below still
                // apply.
                filter = filter ?? new LotoExecutionFilterParamDto();
                // If MAX_PAGE_LIMIT is absent, Convert.ToInt32 of a null string gives 0, and any
                // positive requested limit is then cut to 0.
                int maxPageLimit = Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["MAX_PAGE_LIMIT"]);
                filter.PageLimit = (filter.PageLimit > maxPageLimit) ? maxPageLimit : filter.PageLimit;
                if (filter.PageLimit > 0)
                {
                    // PageNumber is turned from a one-based page into a row offset. For example,
                    // page 3 with a limit of 20 gives (3 - 1) * 20 = 40, and a missing or
                    // non-positive page counts as page 1, giving offset 0.
                    int pageNumber = (filter.PageNumber > 0 ? filter.PageNumber.Value : 1);
                    filter.PageNumber = (pageNumber - 1) * filter.PageLimit;
                }

                // With no sites requested, the filter is filled with every site the caller can
                // access.
                if (filter.SiteIds == null || filter.SiteIds.Any() == false)
                {
                    filter.SiteIds = new IncidentsRepo(_conn).GetUserAccessibleSites(orgId, _currentUserDetails.CurentUserId);
                }

                int lotoExecutionModuleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("LotoExecution");
                // Requested category ids are replaced by what ResolveAccessibleModuleTypeIds
                // returns for this user and module.
                filter.CategoryIds = ResolveAccessibleModuleTypeIds(
                                        _connectionString, _currentUserDetails.CurentUserId,
                                        orgId, lotoExecutionModuleId,
                                        filter.CategoryIds, isV2Module: true);

                if (filter.ShowPendingWithMe)
                {
                    var userId = _currentUserDetails.CurentUserId;
                    var pendingIds = _lotoExecutionRepo.GetPendingWithMeLotoExecutionIds(orgId, lotoExecutionModuleId, userId);
                    // An empty pending list is replaced by a list holding only -1, so the
                    // repository always receives a non-empty id list when ShowPendingWithMe is
                    // set.
                    filter.PendingWithMeIds = pendingIds.Any() ? pendingIds : new List<int> { -1 };
                }

                var lotoExecutionList = await _lotoExecutionRepo.GetAllLotoExecutionAsync(orgId, filter).ConfigureAwait(false);
                // The getter and setter let the helper rewrite ActionChecks on each item. A null
                // result passes a null list through the null-conditional operator.
                ActionChecksHelper.NormalizeActionChecksOnList(lotoExecutionList?.LotoExecutionList,
                    x => x.ActionChecks,
                    (x, v) => x.ActionChecks = v);

                ListPageChecksHelper.NormalizeListPageChecksOnList(
                    lotoExecutionList?.LotoExecutionList,
                    x => x.ListPageChecks,
                    (x, v) => x.ListPageChecks = v);
                
                // Associated modules are loaded through the connection string and set on each item
                // by its Id.
                await AttachAssociatedModulesToLotoExecutionListAsync(orgId, lotoExecutionModuleId, lotoExecutionList?.LotoExecutionList).ConfigureAwait(false);

                response.Status = ResponseStatus.Success;
                response.Data = lotoExecutionList;
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(GetAllLotoExecution));
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }
        
        /// <summary>
        /// Marks the record and its checks as deleted under one transaction instead of removing
        /// rows.
        /// </summary>
        public async Task<BaseResponse> DeleteLotoExecutionAsync(int orgId, int lotoExecutionId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction transaction = null;

            try
            {
                var org = await new OrganisationRepo(_conn).GetOrgById(orgId).ConfigureAwait(false);

                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                var existingLotoExecution = await _lotoExecutionRepo.GetLotoExecutionByIdRecordAsync(orgId, lotoExecutionId).ConfigureAwait(false);
                if (existingLotoExecution == null)
                {
                    response.Message = ErrorConstants.LotoExecutionNotFound;
                    return response;
                }

                var currentUserId = _currentUserDetails.CurentUserId;

                _conn.Open();
                transaction = _conn.BeginTransaction();

                // A false result is treated as not found and rolls back.
                var deleted = await _lotoExecutionRepo.SoftDeleteLotoExecutionAsync(orgId, lotoExecutionId, currentUserId, transaction).ConfigureAwait(false);
                if (!deleted)
                {
                    transaction.Rollback();
                    response.Message = ErrorConstants.LotoExecutionNotFound;
                    return response;
                }

                // The checks soft delete is not inspected; only an exception would roll it back.
                await _lotoExecutionRepo.SoftDeleteLotoExecutionChecksByLotoExecutionIdAsync(lotoExecutionId, currentUserId, transaction).ConfigureAwait(false);

                transaction.Commit();

                response.Status = ResponseStatus.Success;
                response.Message = "LOTO Execution deleted successfully.";
            }
            catch (Exception ex)
            {
                transaction?.Rollback();
                LogError(ex, null, nameof(DeleteLotoExecutionAsync));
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
        /// Reads the LotoExecutionUIDFormatOptions page flag from the organisation preferences,
        /// maps each listed attribute to a text part, and passes the parts with the separator and
        /// the organisation's existing UIDs to AppendNextSerial, whose result is returned. Missing
        /// or invalid configuration throws InvalidOperationException.
        /// </summary>
        private async Task<string> GenerateLotoExecutionUidAsync(
            int orgId,
            LotoExecutionShortCodesDto shortCodes)
        {
            var organisationPreferences = await new OrganisationRepo(_conn).GetOrganisationPreferences(orgId).ConfigureAwait(false);

            // PageFlags is a JSON array of objects; the first object that has the key
            // LotoExecutionUIDFormatOptions is used.
            var pageFlags = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(organisationPreferences.PageFlags);
            var pageFlag = pageFlags.FirstOrDefault(p => p.ContainsKey("LotoExecutionUIDFormatOptions"));

            if (pageFlag == null)
            {
                throw new InvalidOperationException(ErrorConstants.LotoExecutionUIDFormatOptionsNotFound);
            }

            // With Json.NET the nested object arrives as a JObject. Any other value makes the cast
            // yield null, which is rejected below as an invalid format.
            var uidFormatOptions = (pageFlag["LotoExecutionUIDFormatOptions"] as JObject)?.ToObject<InspectionUIDFormatOptions>();

            if (uidFormatOptions == null || uidFormatOptions.Attributes == null || !uidFormatOptions.Attributes.Any())
            {
                throw new InvalidOperationException(ErrorConstants.InvalidLotoExecutionUIDFormat);
            }

            // The separator defaults to "/" when none is configured.
            string separator = uidFormatOptions.Separator ?? "/";
            var optionalAttributes = uidFormatOptions.OptionalAttributes ?? new List<string>();

            var parts = new List<string>();

            foreach (var attribute in uidFormatOptions.Attributes)
            {
                // SiteShortCode is skipped only when it is listed as optional and empty; an empty
                // but required site code still adds a null part. An empty type short code is
                // always skipped.
                if (optionalAttributes.Contains(attribute) && attribute == "SiteShortCode" && string.IsNullOrEmpty(shortCodes.SiteShortCode))
                    continue;
                if (attribute == "LotoExecutionTypeShortCode" && string.IsNullOrEmpty(shortCodes.LotoExecutionTypeShortCode)) continue;

                switch (attribute)
                {
                    // Adds no part here; the parts and existing UIDs are handed to
                    // AppendNextSerial at the end.
                    case "FiveDigitSerialNumber":
                        break;

                    case "OrganisationShortCode":
                        parts.Add(shortCodes.OrganisationShortCode);
                        break;

                    case "SiteShortCode":
                        parts.Add(shortCodes.SiteShortCode);
                        break;

                    case "LotoExecutionTypeShortCode":
                        parts.Add(shortCodes.LotoExecutionTypeShortCode);
                        break;

                    case "CurrentYear":
                        // Keeps the last two digits of the four-digit UTC year.
                        parts.Add(DateTime.UtcNow.Year.ToString().Substring(2));
                        break;

                    case "LotoExecution_SSC":
                        parts.Add("LE");
                        break;

                    // Any unrecognised attribute name aborts generation, with the name formatted
                    // into the message.
                    default:
                        throw new InvalidOperationException(string.Format(ErrorConstants.UnknownLotoExecutionUidAttribute, attribute));
                }
            }

            // For example, attributes OrganisationShortCode, SiteShortCode, LotoExecution_SSC and
            // FiveDigitSerialNumber, with organisation code "ABC", an empty optional site code and
            // the default separator, give the parts "ABC" and "LE" before AppendNextSerial runs.
            return WorkflowRecordHelper.AppendNextSerial(parts, separator,
                await _lotoExecutionRepo.GetExistingLotoExecutionUidsAsync(orgId).ConfigureAwait(false));
        }

        /// <summary>
        /// Checks run in order, and the first failure's message is returned: the organisation and
        /// site, then a positive category id, then that the category exists for the organisation
        /// and module. Returns null when every check passes.
        /// </summary>
        private async Task<string> ValidateInputAsync(int siteId, int categoryId, int orgId, int moduleId)
        {
            var orgError = await WorkflowRecordHelper.ValidateOrganisationAndSiteAsync(_conn, orgId, siteId).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(orgError))
            {
                return orgError;
            }

            if (categoryId <= 0)
            {
                return ErrorConstants.LotoExecutionTypeRequired;
            }

            var isValidCategory = await _lotoExecutionRepo.IsValidLotoExecutionCategoryIdAsync(orgId, categoryId, moduleId).ConfigureAwait(false);
            if (!isValidCategory)
            {
                return ErrorConstants.LotoExecutionTypeIdsNotFound;
            }

            return null;
        }

        /// <summary>
        /// Hands the list to the shared helper together with an id selector and a setter that
        /// stores each record's associated modules.
        /// </summary>
        private Task AttachAssociatedModulesToLotoExecutionListAsync(int orgId, int moduleId, List<LotoExecutionResponseDto> lotoExecutionList)
        {
            return WorkflowRecordHelper.AttachAssociatedModulesAsync(_connectionString, orgId, moduleId, lotoExecutionList, i => i.Id, (i, modules) => i.AssociatedModules = modules);
        }

        /// <summary>
        /// Uses the same by-name lookup as the inline calls in create, update and listing.
        /// </summary>
        private int GetLotoExecutionModuleId()
        {
            return new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("LotoExecution");
        }

        /// <summary>
        /// Applies the same site and category narrowing as listing but with paging cleared. It
        /// fails when nothing matches, otherwise writes a dated file of the rows and returns its
        /// relative path as Data.
        /// </summary>
        public async Task<BaseResponse> ExportLotoExecutionAsync(int orgId, LotoExecutionFilterParamDto filter)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var organisationRepo = new OrganisationRepo(_conn);
                var org = await organisationRepo.GetOrgById(orgId).ConfigureAwait(false);
                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                filter = filter ?? new LotoExecutionFilterParamDto();
                if (filter.SiteIds == null || filter.SiteIds.Any() == false)
                {
                    filter.SiteIds = new IncidentsRepo(_conn).GetUserAccessibleSites(orgId, _currentUserDetails.CurentUserId);
                }

                var lotoExecutionModuleId = GetLotoExecutionModuleId();
                filter.CategoryIds = ResolveAccessibleModuleTypeIds(
                                        _connectionString, _currentUserDetails.CurentUserId,
                                        orgId, lotoExecutionModuleId,
                                        filter.CategoryIds, isV2Module: true);
                // Paging is cleared so the export covers the whole filtered set rather than one
                // page.
                filter.PageNumber = null;
                filter.PageLimit = null;

                var exportData = await _lotoExecutionRepo.GetAllLotoExecutionAsync(orgId, filter).ConfigureAwait(false);

                // An empty or missing result returns Fail with the not-found message, and no file
                // is written.
                if (exportData?.LotoExecutionList == null || !exportData.LotoExecutionList.Any())
                {
                    response.Message = ErrorConstants.LotoExecutionNotFound;
                    return response;
                }

                await AttachAssociatedModulesToLotoExecutionListAsync(orgId, lotoExecutionModuleId, exportData.LotoExecutionList).ConfigureAwait(false);
                
                // The organisation's time zone is used both for the row dates and for the
                // timestamp in the file name.
                var timeZone = organisationRepo.GetTimeZoneByOrgId(orgId);
                ConvertDatesToOrgTimeZone(exportData.LotoExecutionList, timeZone);

                var url = GenerateAndSaveCsvFile(exportData.LotoExecutionList, timeZone);
                response.Status = ResponseStatus.Success;
                response.Data = new BaseResponseData
                {
                    ExportResponse = new ExportResponse
                    {
                        FilePath = url,
                    }
                };
                return response;
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(ExportLotoExecutionAsync));
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }

        /// <summary>
        /// Changes CreatedOn and ModifiedOn in place on the given records.
        /// </summary>
        private void ConvertDatesToOrgTimeZone(List<LotoExecutionResponseDto> records, string timeZone)
        {
            foreach (var record in records)
            {
                record.CreatedOn = TimeConverter.LocalTime(record.CreatedOn, timeZone);
                record.ModifiedOn = TimeConverter.LocalTime(record.ModifiedOn, timeZone);
            }
        }
        
        /// <summary>
        /// The folder comes from configuration, with a default. The file name is a fixed prefix
        /// plus the organisation-local current time in the configured date format, with a .csv
        /// extension.
        /// </summary>
        private string GenerateAndSaveCsvFile(List<LotoExecutionResponseDto> records, string timeZone)
        {
            var folderPath = ConfigurationManager.AppSettings["LOTO_EXECUTION_EXPORTS_FOLDER"] ?? @"attachments\loto-execution\exports";
            var dateFormat = ConfigurationManager.AppSettings["EXPORTED_FILE_DATE_FORMAT"];
            var currentTimeZoneTime = TimeConverter.LocalTime(DateTime.UtcNow, timeZone);
            var exportedFileNamePrefix = "TELMEVO_Loto_Execution_";
            string exportFileName = $"{exportedFileNamePrefix}{currentTimeZoneTime.ToString(dateFormat)}";
            var relativePath = Path.Combine(folderPath, $"{exportFileName}{".csv"}");
            // MapPath needs an active ASP.NET request, because HttpContext.Current is null outside
            // one.
            var filePath = HttpContext.Current.Server.MapPath("~/" + relativePath);
            var directory = Path.GetDirectoryName(filePath);
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            DataTable lotoExecutionDt = BuildLotoExecutionDataTable(records);

            // The single sheet is named after the file, and no extra sheets are passed.
            ExcelHelper.WriteMultipleSheetsDataToExcel(new KeyValuePair<string, DataTable>(exportFileName, lotoExecutionDt), new Dictionary<string, DataTable>(), filePath);

            // The relative path serves both as the upload key and as the value returned to the
            // caller.
            AttachmentsHelper.UploadFileToS3(filePath, relativePath);

            return relativePath;
        }

        /// <summary>
        /// One row per record, with blanks for null text fields. Dates use a 12-hour clock with AM
        /// or PM and are already converted to the organisation's time zone by the caller.
        /// </summary>
        private DataTable BuildLotoExecutionDataTable(List<LotoExecutionResponseDto> records)
        {
            DataTable dt = new DataTable();
            dt.Columns.Add("LOTO Execution UID");
            dt.Columns.Add("Created On");
            dt.Columns.Add("Modified On");
            dt.Columns.Add("Site");
            dt.Columns.Add("Department");
            dt.Columns.Add("Raised by");
            dt.Columns.Add("LOTO Execution Category");
            dt.Columns.Add("Status");

            foreach (var item in records)
            {
                DataRow row = dt.NewRow();
                row["LOTO Execution UID"] = item.Uid ?? string.Empty;
                row["Created On"] = item.CreatedOn.ToString("dd-MMM-yyyy hh:mm tt");
                row["Modified On"] = item.ModifiedOn.ToString("dd-MMM-yyyy hh:mm tt");
                row["Site"] = item.SiteName ?? string.Empty;
                row["Department"] = ResolveDepartmentFromAssociatedModules(item);
                row["Raised by"] = item.InitiatedByName ?? string.Empty;
                row["LOTO Execution Category"] = item.CategoryName ?? string.Empty;
                row["Status"] = item.LotoExecutionStatusName ?? string.Empty;
                dt.Rows.Add(row);
            }

            return dt;
        }

        /// <summary>
        /// Joins the distinct names of associated records from modules named "Departments" or
        /// "Department". For example, names Ops, Ops and Stores give "Ops, Stores", and a record
        /// with no associations gives an empty string.
        /// </summary>
        private string ResolveDepartmentFromAssociatedModules(LotoExecutionResponseDto item)
        {
            if (item.AssociatedModules == null || item.AssociatedModules.Any() == false)
            {
                return string.Empty;
            }

            return string.Join(", ", item.AssociatedModules
                .Where(am => am.ModuleName == "Departments" || am.ModuleName == "Department")
                .Select(am => am.RecordName).Distinct() ?? Enumerable.Empty<string>());
        }

        /// <summary>
        /// Loads one record, converts its dates to the organisation's time zone, and renders and
        /// uploads a document through the template helper, returning its relative path. sectionId
        /// is passed through to select the configured extension and template.
        /// </summary>
        public async Task<BaseResponse> ExportLotoExecutionPDFAsync(int orgId, int lotoExecutionId, int? sectionId = null)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var organisationRepo = new OrganisationRepo(_conn);
                var org = await organisationRepo.GetOrgById(orgId).ConfigureAwait(false);
                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                var lotoExecution = await _lotoExecutionRepo
                    .GetLotoExecutionDetailsByIdAsync(orgId, lotoExecutionId)
                    .ConfigureAwait(false);

                // A missing record sets EntityNotFound and HTTP 404 but leaves Message unset and
                // the status at Fail.
                if (lotoExecution == null)
                {
                    response.ErrorCode = ErrorCode.EntityNotFound;
                    response.HttpStatusCode = 404;
                    return response;
                }

                var timeZone = organisationRepo.GetTimeZoneByOrgId(orgId);
                // Dates are converted before rendering, so the payload's ISO timestamps are in
                // organisation-local time.
                lotoExecution.CreatedOn = TimeConverter.LocalTime(lotoExecution.CreatedOn, timeZone);
                lotoExecution.ModifiedOn = TimeConverter.LocalTime(lotoExecution.ModifiedOn, timeZone);

                var lotoExecutionModuleId = GetLotoExecutionModuleId();
                var url = await RenderAndUploadPdfViaJsReportAsync(orgId, lotoExecutionModuleId, lotoExecution, org, timeZone, sectionId).ConfigureAwait(false);
                if (string.IsNullOrEmpty(url))
                {
                    response.Message = "Failed to generate PDF via JsReport template.";
                    response.Status = ResponseStatus.Fail;
                    return response;
                }

                response.Data = new BaseResponseData
                {
                    ExportResponse = new ExportResponse { FilePath = url }
                };
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(ExportLotoExecutionPDFAsync));
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }

            return response;
        }

        private async Task<string> RenderAndUploadPdfViaJsReportAsync(
            int orgId,
            int moduleId,
            LotoExecutionResponseDto lotoExecution,
            OrganisationDBO org,
            string timeZone,
            int? sectionId)
        {
            var attachmentsFolder = ConfigurationManager.AppSettings["LOTO_EXECUTION_EXPORTS_FOLDER"] ?? @"attachments\loto-execution\exports";
            // '/' is a path separator to Path.Combine and MapPath, so it is replaced to keep a UID
            // such as one built with the default separator from creating subfolders.
            var uidForFile = lotoExecution.Uid?.Replace('/', '_');
            // The file extension is configured per organisation, module, category and optional
            // section.
            var extension = await JsReportPdfExportHelper.GetConfiguredFileExtensionAsync(_connectionString, orgId, moduleId, lotoExecution.CategoryId, sectionId);
            var relativePath = Path.Combine(
                attachmentsFolder,
                JsReportPdfExportHelper.BuildExportFileName(
                    "TELMEVO_Loto_Execution_",
                    uidForFile,
                    lotoExecution.CategoryName,
                    extension,
                    timeZone));

            var filePath = HttpContext.Current.Server.MapPath(Path.Combine("~", relativePath));
            var directory = Path.GetDirectoryName(filePath);
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Everything the payload needs is loaded before rendering: parsed checks, transition
            // history, user and association name maps, and linked action trackers.
            var checksToken = V2ModuleExportHelper.ParseChecksToken(lotoExecution.Checks);
            var transitionHistory = await _lotoExecutionRepo.GetLotoExecutionTransitionHistoryAsync(lotoExecution.Id).ConfigureAwait(false);
            var userIdNameMap = UserAssociationMapBuilder.BuildForConfigChecksToken(checksToken, _connectionString);
            var moduleAssocNameMap = await ModuleAssociationHelper.GetAssociatedEntityNamesFromChecksAsync(_connectionString, checksToken).ConfigureAwait(false);
            var associatedActionTrackers = await JsReportPdfExportHelper.GetAssociatedActionTrackersAsync(_connectionString, orgId, lotoExecution.Id, moduleId).ConfigureAwait(false);

            // The payload is passed as a delegate, so BuildJsReportPayload runs only if the helper
            // calls it. A false result returns null, and the caller reports that as a failure.
            var rendered = await PdfExportSwitchHelper.TryRenderPdfViaJsReportAsync(
                    _connectionString,
                    orgId,
                    moduleId,
                    lotoExecution.CategoryId,
                    () => Task.FromResult(BuildJsReportPayload(lotoExecution, org, timeZone, checksToken, transitionHistory, userIdNameMap, moduleAssocNameMap, associatedActionTrackers)),
                    filePath,
                    msg => LogInfo(msg, null, nameof(RenderAndUploadPdfViaJsReportAsync)),
                    err => LogError(err, null, nameof(RenderAndUploadPdfViaJsReportAsync)),
                    sectionId)
                .ConfigureAwait(false);
            if (!rendered) return null;

            // The file is uploaded only after a successful render, and its relative path is
            // returned.
            AttachmentsHelper.UploadFileToS3(filePath, relativePath);
            return relativePath;
        }

        /// <summary>
        /// Puts record and organisation fields into a metadata object, builds the base payload with
        /// checks, history and name maps, then adds linked action trackers and normalises media
        /// URLs.
        /// </summary>
        private JObject BuildJsReportPayload(
            LotoExecutionResponseDto lotoExecution,
            OrganisationDBO org,
            string timeZone,
            JToken checksToken,
            string transitionHistory,
            Dictionary<int, string> userIdNameMap,
            Dictionary<int, Dictionary<int, string>> moduleAssocNameMap,
            List<ActionTrackerLinkedDbo> associatedActionTrackers)
        {
            // Null text fields become empty strings, and dates use the round-trip "o" format.
            var recordInfo = new JObject
            {
                ["Id"] = lotoExecution.Id,
                ["Uid"] = lotoExecution.Uid ?? string.Empty,
                ["OrganisationId"] = org.Id,
                ["OrganisationName"] = org.OrganisationName ?? string.Empty,
                ["OrganisationBanner"] = org.OrganisationBanner ?? string.Empty,
                ["SiteId"] = lotoExecution.SiteId,
                ["SiteName"] = lotoExecution.SiteName ?? string.Empty,
                ["CategoryId"] = lotoExecution.CategoryId,
                ["CategoryName"] = lotoExecution.CategoryName ?? string.Empty,
                ["StatusName"] = lotoExecution.LotoExecutionStatusName ?? string.Empty,
                ["CreatedOn"] = lotoExecution.CreatedOn.ToString("o"),
                ["ModifiedOn"] = lotoExecution.ModifiedOn.ToString("o"),
                ["InitiatedBy"] = lotoExecution.InitiatedBy,
                ["InitiatedByName"] = lotoExecution.InitiatedByName ?? string.Empty
            };

            // The action log is not included in the document payload; actionChecksToken is passed
            // as null.
            var payload = JsReportNormaliser.BuildBasePayload(
                "LOTO Execution",
                metadata: recordInfo,
                checksToken: checksToken,
                transitionHistoryToken: InspectionV2JsReportPayloadBuilder.ToToken(transitionHistory),
                actionChecksToken: null,
                timeZone: timeZone,
                userIdNameMap: userIdNameMap,
                associationNameMapByModuleId: moduleAssocNameMap);

            JsReportPdfExportHelper.ApplyAssociatedActionTracker(payload, associatedActionTrackers);

            // Media URLs are normalised last, after the action trackers have been added to the
            // payload.
            JsReportNormaliser.NormaliseMediaUrls(payload);

            return payload;
        }
    }
}

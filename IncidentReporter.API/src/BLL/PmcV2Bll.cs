/*
 * Runs the create, update, read, list, soft-delete and export operations for PMC V2 records. Every
 * write follows the same order: it validates the input, asks EntityStateWorkflowHandler for the
 * workflow state, gathers audit and user data, and only then opens the shared connection and runs
 * the database writes in one transaction, which it commits or rolls back. The list and export
 * paths narrow the caller's filter to the sites and categories the current user can reach, then
 * enrich the rows with associated modules. Export also converts dates to the organisation's time
 * zone and writes a spreadsheet file that is uploaded.
 */
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
using IncidentReporter.DAL.Models.DTOs.PmcV2;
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
    /// Business logic for PMC records. A single connection is shared by all
    /// repositories in an instance, and every write method opens and closes it itself. An instance
    /// is therefore not meant for concurrent calls.
    /// </summary>
    public class PmcV2Bll : BaseBLL
    {
        /// <summary>
        /// Caller identity. CurentUserId is used for role lookups, audit entries, ownership fields
        /// and site access.
        /// </summary>
        private readonly RequestParams _currentUserDetails;
        private readonly string _connectionString;
        /// <summary>
        /// Created closed in the constructor and shared with _pmcV2Repo and with repositories built
        /// per call. The write methods open it just before their transaction and close it in their
        /// finally blocks.
        /// </summary>
        private readonly MySqlConnection _conn;
        /// <summary>
        /// Bound to _conn, so its transactional calls must receive a transaction begun on that same
        /// connection.
        /// </summary>
        private readonly PmcV2Repo _pmcV2Repo;

        /// <summary>
        /// Only stores the arguments and builds the connection and repository. Nothing is opened or
        /// queried here.
        /// </summary>
        public PmcV2Bll(string connectionString, RequestParams currentUserDetails)
        {
            _currentUserDetails = currentUserDetails;
            _connectionString = connectionString;
            _conn = new MySqlConnection(connectionString);
            _pmcV2Repo = new PmcV2Repo(_conn);
        }

        /// <summary>
        /// Returns a response whose Status is Fail for validation problems, Error for a missing
        /// workflow state, a missing short code or an exception, and Success with the new Id when
        /// the record, its checks, the audit record and the module associations have all been
        /// written.
        /// </summary>
        public async Task<BaseResponse> CreatePmcV2Async(int orgId, CreatePmcV2RequestDto request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction transaction = null;

            try
            {
                // A null payload is rejected before any database work.
                if (request == null)
                {
                    response.Message = "Invalid request payload. Missing required fields.";
                    return response;
                }

                // The module id is looked up by its fixed name on every call. The category check,
                // the workflow and the audit record all use it.
                int pmcV2ModuleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("PMC V2");
                // The helper returns the first error text, or null when the site and category are
                // valid for this organisation and module.
                var validationError = await ValidateInputAsync(request.SiteId, request.CategoryId, orgId, pmcV2ModuleId).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(validationError))
                {
                    response.Message = validationError;
                    return response;
                }

                // The start trigger names the workflow transition that creates the record, so
                // without it no initial state can be chosen.
                if (string.IsNullOrWhiteSpace(request.StartTrigger))
                {
                    response.Message = "Start trigger for record is not found.";
                    return response;
                }

                // Dimensions come from the category, so the same trigger can lead to different
                // initial states for different categories.
                var dimensions = EntityStateWorkflowHandler.GetWorkflowDimensions(request.CategoryId);
                var mimetoRoles = new UsersRepo(_conn).GetUserMimetoRoleByUserIdOrgId(_currentUserDetails.CurentUserId, orgId);
                // Role rows without a MimetoRoleId are dropped, leaving only the role ids the
                // workflow can match against.
                var userMimetoRoles = mimetoRoles.Where(x => x.MimetoRoleId.HasValue).Select(x => x.MimetoRoleId.Value).ToList();

                // The handler picks the initial state from the trigger, the dimensions and the
                // user's roles. Its RecordedAction is later copied into the action history.
                var initialStateResult = await new EntityStateWorkflowHandler().InitializeWorkflowStateAsync(orgId, pmcV2ModuleId, new InitializeWorkflowStateRequestDto
                {
                    Dimensions = dimensions,
                    StartTriggerName = request.StartTrigger,
                    User = new UserContextDto { UserId = _currentUserDetails.CurentUserId, Roles = userMimetoRoles }
                }).ConfigureAwait(false);

                if (!initialStateResult.IsSuccess)
                {
                    response.Message = initialStateResult.ErrorMessage;
                    return response;
                }

                var initialState = initialStateResult.StateName;
                var initialStateTypeId = initialStateResult.StateTypeId;

                // A successful result can still lack a state type. The record row needs one, so
                // creation stops here.
                if (!initialStateTypeId.HasValue)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Unable to find any valid initial workflow state for the given organisation and module";
                    return response;
                }

                var currentUserId = _currentUserDetails.CurentUserId;
                var now = DateTime.UtcNow;
                // The category short code must exist before the UID is built. An empty value ends
                // creation with an Error status.
                var pmcV2ShortCode = await _pmcV2Repo.GetPmcCategoryShortCodeByIdAsync(orgId, request.CategoryId, pmcV2ModuleId).ConfigureAwait(false);
                if (string.IsNullOrEmpty(pmcV2ShortCode))
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = ErrorConstants.PmcV2CategoryShortCodeNotFound;
                    return response;
                }

                var org = await new OrganisationRepo(_conn).GetOrgById(orgId).ConfigureAwait(false);
                // The location may be null, and then SiteShortCode is null. GeneratePmcV2UidAsync
                // drops that part only when the format marks SiteShortCode as optional.
                var location = new IncidentsRepo(_conn).GetLocationByOrgIdAndId(orgId, request.SiteId);

                var shortCodes = new PmcV2ShortCodesDto
                {
                    OrganisationShortCode = org.OrganisationShortCode,
                    SiteShortCode = location?.SiteShortCode,
                    PmcTypeShortCode = pmcV2ShortCode
                };

                // An exception thrown while building the UID (missing preferences or an unknown
                // attribute) reaches the catch below before any transaction exists, so nothing
                // needs rolling back.
                var uid = await GeneratePmcV2UidAsync(orgId, shortCodes).ConfigureAwait(false);

                var pmcV2ToInsert = new PmcV2Dbo
                {
                    Uid = uid,
                    OrganisationId = orgId,
                    SiteId = request.SiteId,
                    CategoryId = request.CategoryId,
                    PmcState = initialState,
                    PmcStateTypeId = initialStateTypeId.Value,
                    CreatedOn = now,
                    ModifiedOn = now,
                    CreatedBy = currentUserId,
                    ModifiedBy = currentUserId,
                    Status = RecordStatus.Active
                };

                // Display name and photo for the audit entries. They come from a repository that
                // has its own connection string, and a null result leaves those fields null.
                var transitionUserAuditLog = await new UsersRepo(_connectionString).GetUserDetailsAsync(_currentUserDetails.CurentUserId, orgId);

                var auditUserMimetoRoles = new UsersRepo(_connectionString).GetUserMimetoRoleByUserIdOrgId(_currentUserDetails.CurentUserId, orgId)
                    .Where(r => r.MimetoRoleId.HasValue)
                    .Select(r => r.MimetoRoleId.Value)
                    .ToList();
                // Only the first MIMETO role is recorded in the audit history, even when the user has
                // several. The order comes from the repository.
                int? userMimetoRoleId = auditUserMimetoRoles.Count > 0 ? auditUserMimetoRoles.First() : (int?)null;
                // Any location found in the submitted checks is stored with the transition
                // history.
                var locationFromChecks = GeoHelper.ExtractLocationFromChecks(request.Checks);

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

                // Every read and lookup above runs before this point. The transaction covers only
                // the inserts and the association sync below.
                _conn.Open();
                transaction = _conn.BeginTransaction();

                // A non-positive id means the insert failed. It is rolled back and reported as
                // Fail.
                var insertedId = await _pmcV2Repo.InsertPmcV2Async(pmcV2ToInsert, transaction).ConfigureAwait(false);
                if (insertedId <= 0)
                {
                    transaction.Rollback();
                    response.Message = ErrorConstants.PmcV2CreateFailed;
                    return response;
                }

                // A checks row is written only when checks were sent. The record row itself does
                // not depend on it.
                if (request.Checks != null)
                {
                    // The checks are stored as compact JSON with no indentation.
                    var checksStr = request.Checks.ToString(Newtonsoft.Json.Formatting.None);
                    // The first argument is null because a new record has no earlier action
                    // history. The single entry records the create action returned by the
                    // initial-state workflow call.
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

                    // A separate JSON projection of the checks for list pages is stored next to
                    // the full checks.
                    var listPageChecksJson = ListPageChecksHelper.BuildListPageChecksJson(request.Checks);

                    var checksToInsert = new PmcV2ChecksDbo
                    {
                        PmcId = insertedId,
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

                    await _pmcV2Repo.InsertPmcV2ChecksAsync(checksToInsert, transaction).ConfigureAwait(false);
                }

                // The audit NewValue holds the submitted checks, and OldValue stays null because
                // nothing existed before.
                var auditLogChecks = new AuditLogPmcV2Dbo
                {
                    Checks = request.Checks
                };

                var auditLog = new AuditLogRecordsDbo
                {
                    ModuleId = pmcV2ModuleId,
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

                // Associations derived from the category and checks are written inside the same
                // transaction. With isUpdate false they are treated as new.
                var synced = await ModuleAssociationHelper.SyncAssociationsAsync(
                    _conn, transaction, orgId, pmcV2ModuleId, insertedId,
                    request.CategoryId, request.Checks, currentUserId, isUpdate: false).ConfigureAwait(false);

                if (!synced)
                {
                    transaction.Rollback();
                    response.Message = "Failed to sync module associations.";
                    return response;
                }

                // The commit happens only after the record, the checks and the associations have
                // all succeeded.
                transaction.Commit();

                response.Status = ResponseStatus.Success;
                response.Message = "PMC V2 created successfully.";
                response.Data = new { Id = insertedId };
            }
            catch (Exception ex)
            {
                // Rollback is attempted only when the failure happened after the transaction
                // began. The caller gets a generic message, and the exception details go to
                // LogError.
                transaction?.Rollback();
                LogError(ex, null, nameof(CreatePmcV2Async));
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            finally
            {
                // The connection is closed on every exit path, including the early returns, so the
                // next call on this instance can open it again.
                if (_conn.State == ConnectionState.Open)
                {
                    _conn.Close();
                }
            }

            return response;
        }

        /// <summary>
        /// Moves an existing record through a workflow transition and replaces its site, category
        /// and checks in one transaction. On success, the response also carries the next UI screen
        /// that the transition returns.
        /// </summary>
        public async Task<BaseResponse> UpdatePmcV2ByIdAsync(int orgId, int pmcV2Id, UpdatePmcV2RequestDto request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction transaction = null;

            try
            {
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

                // The record is fetched by organisation and id. A null result is reported as not
                // found before any validation or workflow work.
                var existingPmcV2 = await _pmcV2Repo.GetPmcV2RecordByIdAsync(orgId, pmcV2Id).ConfigureAwait(false);
                var pmcV2ModuleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("PMC V2");
                if (existingPmcV2 == null)
                {
                    response.Message = ErrorConstants.PmcV2NotFound;
                    return response;
                }

                // The same checks as in create run against the new site and category, so an update
                // cannot move a record to an invalid category.
                var validationError = await ValidateInputAsync(request.SiteId, request.CategoryId, orgId, pmcV2ModuleId).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(validationError))
                {
                    response.Message = validationError;
                    return response;
                }

                var dimensions = EntityStateWorkflowHandler.GetWorkflowDimensions(request.CategoryId);
                // The previous checks row is used three ways: its action history goes to the
                // workflow, its checks become the audit OldValue, and its ActionChecks are the
                // base the new action is appended to.
                var oldChecks = await _pmcV2Repo.GetPmcChecksAsync(pmcV2Id);
                var oldActions = ActionChecksHelper.ExtractActionsTaken(oldChecks?.ActionChecks);
                var mimetoRoles = new UsersRepo(_conn).GetUserMimetoRoleByUserIdOrgId(_currentUserDetails.CurentUserId, orgId);
                var userMimetoRoles = mimetoRoles
                    .Where(x => x.MimetoRoleId.HasValue)
                    .Select(x => x.MimetoRoleId.Value)
                    .ToList();

                var handler = new EntityStateWorkflowHandler();
                // The handler receives the response object itself. When it reports failure, that
                // response is returned as it stands, with no message added here.
                var transitionResult = await handler.ExecuteWorkflowTransitionAsync(
                          orgId,
                          pmcV2ModuleId,
                          existingPmcV2.Id,
                          existingPmcV2.PmcState,
                          _currentUserDetails.CurentUserId,
                          userMimetoRoles,
                          existingPmcV2.CreatedBy,
                          request.Trigger,
                          request.Comments,
                          response,
                          oldActions,
                          dimensions,
                          request.ActorContext)
                      .ConfigureAwait(false);

                // Any message on a failed transition comes from the handler, because this method
                // returns the response unchanged.
                if (!transitionResult.IsSuccess)
                {
                    return response;
                }

                var isNewEntityState = transitionResult.IsEntityStateChanged;
                string newEntityState = transitionResult.NewState;
                int? newStateTypeId = transitionResult.NewStateTypeId;
                var nextUiScreen = transitionResult.NextUiScreen;

                // AlreadyRecorded counts as a successful call but ends the update with an Error
                // status and the handler's message, and nothing is written.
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

                // When the state changes but the chosen outcome gives no state type (for example
                // an approval step with no intermediate type), the update stops because the row
                // needs a type.
                if (isNewEntityState && !newStateTypeId.HasValue)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "An unexpected error occurred.";
                    return response;
                }

                var currentUserId = _currentUserDetails.CurentUserId;
                var now = DateTime.UtcNow;

                // Uid, organisation, creation fields and status are kept from the stored row.
                // State and state type change only when the transition reports a changed entity
                // state.
                var pmcV2ToUpdate = new PmcV2Dbo
                {
                    Id = existingPmcV2.Id,
                    Uid = existingPmcV2.Uid,
                    OrganisationId = existingPmcV2.OrganisationId,
                    SiteId = request.SiteId,
                    CategoryId = request.CategoryId,
                    PmcState = isNewEntityState ? newEntityState : existingPmcV2.PmcState,
                    PmcStateTypeId = isNewEntityState ? newStateTypeId.Value : existingPmcV2.PmcStateTypeId,
                    CreatedOn = existingPmcV2.CreatedOn,
                    ModifiedOn = now,
                    CreatedBy = existingPmcV2.CreatedBy,
                    ModifiedBy = currentUserId,
                    Status = existingPmcV2.Status
                };
                
                // Starts empty so the history gets an empty array when no comment section exists.
                JArray attachedFiles = new JArray();
                if (request.Checks["Sections"] is JArray sections)
                {
                    // Each element is cast to JObject, so an element that is not a JSON object
                    // throws and ends in the generic error response.
                    foreach (JObject section in sections)
                    {
                        // The match is case-insensitive. When several sections are comment
                        // sections, the last one wins.
                        if (string.Equals(section["SectionType"]?.ToString(), "comment", StringComparison.OrdinalIgnoreCase))
                        {
                            // If SectionFiles is missing or not an array, the as-cast sets
                            // attachedFiles to null rather than keeping the empty array.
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

                // Display name and photo for the audit entries. A null result leaves those fields
                // null.
                var transitionUserAuditLog = await new UsersRepo(_connectionString).GetUserDetailsAsync(_currentUserDetails.CurentUserId, orgId);

                // This reuses the filtered role list from the workflow call instead of querying
                // roles again. As in create, only the first role is kept.
                int? userMimetoRoleId = userMimetoRoles.Count > 0 ? userMimetoRoles.First() : (int?)null;
                var locationFromChecks = GeoHelper.ExtractLocationFromChecks(request.Checks);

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

                // The stored checks text is parsed back into a JToken, so old and new values in
                // the audit record have the same shape.
                var auditLogChecksOldValue = new AuditLogPmcV2Dbo
                {
                    Checks = (oldChecks?.Checks != null) ? JsonConvert.DeserializeObject<JToken>(oldChecks.Checks) : null
                };

                var auditLogChecksNewValue = new AuditLogPmcV2Dbo
                {
                    Checks = request.Checks
                };

                var auditLog = new AuditLogRecordsDbo
                {
                    ModuleId = pmcV2ModuleId,
                    EntityId = pmcV2Id,
                    OrganisationId = orgId,
                    OldValue = auditLogChecksOldValue,
                    NewValue = auditLogChecksNewValue,
                    CreatedBy = _currentUserDetails.CurentUserId,
                    CreatedByName = transitionUserAuditLog?.DisplayName,
                    CreatedOn = DateTime.UtcNow,
                    TransitionHistoryData = transitionHistory
                };

                await new AuditLogHistoryRepo(_conn).InsertAuditLogRecordAsync(auditLog);
                
                // When the outcome gives no state name (for example an approval with no
                // intermediate state), the action entry records the record's current state
                // instead.
                string newCheckState = string.IsNullOrWhiteSpace(newEntityState)
                    ? existingPmcV2.PmcState
                    : newEntityState;

                // The new action is appended to the stored ActionChecks, so the history grows with
                // each update. The actor context is passed so the helper can record who acted in a
                // dynamic role.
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

                // As in create, the transaction is opened only after every read, so it covers only
                // the writes that follow.
                _conn.Open();
                transaction = _conn.BeginTransaction();

                var updatePmcV2Result = await _pmcV2Repo.UpdatePmcV2Async(pmcV2ToUpdate, transaction).ConfigureAwait(false);

                if (updatePmcV2Result <= 0)
                {
                    transaction.Rollback();
                    response.Message = ErrorConstants.PmcV2UpdateFailed;
                    return response;
                }

                // The checks row is rewritten only when checks are sent. Otherwise the earlier
                // checks and action history stay as they were.
                if (request.Checks != null)
                {
                    var checksStr = request.Checks.ToString(Newtonsoft.Json.Formatting.None);
                    var pmcV2ChecksToUpdate = new PmcV2ChecksDbo
                    {
                        PmcId = pmcV2Id,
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

                    await _pmcV2Repo.UpdatePmcV2ChecksAsync(pmcV2ChecksToUpdate, transaction).ConfigureAwait(false);
                }

                // With isUpdate true the helper brings the stored associations in line with the
                // new category and checks, inside the same transaction.
                var synced = await ModuleAssociationHelper.SyncAssociationsAsync(
                    _conn, transaction, orgId, pmcV2ModuleId, pmcV2Id,
                    request.CategoryId, request.Checks, currentUserId, isUpdate: true).ConfigureAwait(false);

                if (!synced)
                {
                    transaction.Rollback();
                    response.Message = "Failed to sync module associations.";
                    return response;
                }

                transaction.Commit();

                response.Status = ResponseStatus.Success;
                response.Message = "PMC V2 updated successfully.";
                response.Data = new { Id = pmcV2Id };
                // The screen comes from the transition result so the client can move to the view
                // that matches the new state.
                response.NextUiScreen = nextUiScreen;
            }
            catch (Exception ex)
            {
                transaction?.Rollback();
                LogError(ex, null, nameof(UpdatePmcV2ByIdAsync));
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
        /// A read-only lookup. It returns Fail with a message when the organisation or record is
        /// missing, and Success with the repository result otherwise.
        /// </summary>
        public async Task<BaseResponse> GetPmcV2ByIdAsync(int orgId, int pmcV2Id)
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

                // This calls a different repository method from the record fetch used by update
                // and delete. Its result object becomes the response data unchanged.
                var result = await _pmcV2Repo.GetPmcV2ByIdAsync(orgId, pmcV2Id).ConfigureAwait(false);
                if (result == null)
                {
                    response.Message = ErrorConstants.PmcV2NotFound;
                    return response;
                }

                response.Status = ResponseStatus.Success;
                response.Data = result;
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(GetPmcV2ByIdAsync));
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }

        /// <summary>
        /// Builds a filtered page of records. Missing filter values are filled from the user's
        /// access, and the page number is turned into a row offset before the query.
        /// </summary>
        public async Task<BaseResponse> GetPmcV2ListAsync(int orgId, PmcV2FilterParamDto filter)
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

                // A null filter becomes an empty one, so every later step can read and assign its
                // properties.
                filter = filter ?? new PmcV2FilterParamDto();
                // A missing or non-numeric setting makes Convert.ToInt32 give 0 or throw. The cap
                // below trusts whatever value comes out.
                int maxPageLimit = Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["MAX_PAGE_LIMIT"]);
                // A null PageLimit compares as false and stays null. Any limit above the
                // configured maximum is reduced to it.
                filter.PageLimit = (filter.PageLimit > maxPageLimit) ? maxPageLimit : filter.PageLimit;
                if (filter.PageLimit > 0)
                {
                    // PageNumber arrives as a one-based page and leaves as a row offset. With a
                    // limit of 20, page 3 becomes 40, and a missing or non-positive page becomes 1
                    // and then 0.
                    int pageNumber = (filter.PageNumber > 0 ? filter.PageNumber.Value : 1);
                    filter.PageNumber = (pageNumber - 1) * filter.PageLimit;
                }

                // When no sites are given, the list covers every site the user can reach rather
                // than all sites.
                if (filter.SiteIds == null || filter.SiteIds.Any() == false)
                {
                    filter.SiteIds = new IncidentsRepo(_conn).GetUserAccessibleSites(orgId, _currentUserDetails.CurentUserId);
                }

                int pmcV2ModuleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("PMC V2");
                // The requested category ids are replaced by those the user may access in this
                // module.
                filter.CategoryId = ResolveAccessibleModuleTypeIds(
                                        _connectionString, _currentUserDetails.CurentUserId,
                                        orgId, pmcV2ModuleId,
                                        filter.CategoryId, isV2Module: true);

                if (filter.ShowPendingWithMe)
                {
                    var userId = _currentUserDetails.CurentUserId;
                    var pendingIds = _pmcV2Repo.GetPendingWithMePmcIds(orgId, pmcV2ModuleId, userId);
                    // When nothing is pending for the user, a list holding only -1 is passed
                    // instead of an empty one, so the pending filter is never empty.
                    filter.PendingWithMeIds = pendingIds.Any() ? pendingIds : new List<int> { -1 };
                }

                var pmcV2List = await _pmcV2Repo.GetAllPmcV2Async(orgId, filter).ConfigureAwait(false);
                // Both normalisers rewrite each row's stored JSON in place through the getter and
                // setter lambdas. The null-conditional lets a null list pass through.
                ActionChecksHelper.NormalizeActionChecksOnList(pmcV2List?.PmcList,
                    x => x.ActionChecks,
                    (x, v) => x.ActionChecks = v);

                ListPageChecksHelper.NormalizeListPageChecksOnList(
                    pmcV2List?.PmcList,
                    x => x.ListPageChecks,
                    (x, v) => x.ListPageChecks = v);
                
                // Each row gets its associated modules, matched by record Id.
                await AttachAssociatedModulesToPmcV2ListAsync(orgId, pmcV2ModuleId, pmcV2List?.PmcList).ConfigureAwait(false);

                response.Status = ResponseStatus.Success;
                response.Data = pmcV2List;
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(GetPmcV2ListAsync));
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }
        
        /// <summary>
        /// Soft-deletes a record and then its checks in one transaction. A missing organisation or
        /// record gives Fail, and so does a delete that reports no change.
        /// </summary>
        public async Task<BaseResponse> DeletePmcV2ByIdAsync(int orgId, int pmcV2Id)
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

                var existingPmcV2 = await _pmcV2Repo.GetPmcV2RecordByIdAsync(orgId, pmcV2Id).ConfigureAwait(false);
                if (existingPmcV2 == null)
                {
                    response.Message = ErrorConstants.PmcV2NotFound;
                    return response;
                }

                var currentUserId = _currentUserDetails.CurentUserId;

                _conn.Open();
                transaction = _conn.BeginTransaction();

                // A false result is reported as not found, because the row may have disappeared
                // between the lookup and this call.
                var deleted = await _pmcV2Repo.SoftDeletePmcV2ByIdAsync(orgId, pmcV2Id, currentUserId, transaction).ConfigureAwait(false);
                if (!deleted)
                {
                    transaction.Rollback();
                    response.Message = ErrorConstants.PmcV2NotFound;
                    return response;
                }

                // The result of the checks soft-delete is not examined. A record with no checks
                // row still commits.
                await _pmcV2Repo.SoftDeletePmcV2ChecksByPmcIdAsync(pmcV2Id, currentUserId, transaction).ConfigureAwait(false);

                transaction.Commit();

                response.Status = ResponseStatus.Success;
                response.Message = "PMC V2 deleted successfully.";
            }
            catch (Exception ex)
            {
                transaction?.Rollback();
                LogError(ex, null, nameof(DeletePmcV2ByIdAsync));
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
        /// Builds the record UID from the organisation's PMCV2UIDFormatOptions page flag. Each
        /// attribute in order adds one part, and AppendNextSerial finishes the string from those
        /// parts, the separator and the UIDs already used in the organisation.
        /// </summary>
        private async Task<string> GeneratePmcV2UidAsync(
            int orgId,
            PmcV2ShortCodesDto shortCodes)
        {
            var organisationPreferences = await new OrganisationRepo(_conn).GetOrganisationPreferences(orgId).ConfigureAwait(false);

            // PageFlags is a JSON array of objects. Each object becomes a dictionary, with nested
            // objects held as JObject values.
            var pageFlags = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(organisationPreferences.PageFlags);
            // Only the first flag object that has the key is used.
            var pageFlag = pageFlags.FirstOrDefault(p => p.ContainsKey("PMCV2UIDFormatOptions"));

            if (pageFlag == null)
            {
                throw new InvalidOperationException(ErrorConstants.PmcV2UIDFormatOptionsNotFound);
            }

            // A value that is not a JSON object gives null here and is reported as an invalid
            // format below.
            var uidFormatOptions = (pageFlag["PMCV2UIDFormatOptions"] as JObject)?.ToObject<InspectionUIDFormatOptions>();

            if (uidFormatOptions == null || uidFormatOptions.Attributes == null || !uidFormatOptions.Attributes.Any())
            {
                throw new InvalidOperationException(ErrorConstants.InvalidPmcV2UIDFormat);
            }

            // With no separator configured, "/" is used.
            string separator = uidFormatOptions.Separator ?? "/";
            var optionalAttributes = uidFormatOptions.OptionalAttributes ?? new List<string>();

            var parts = new List<string>();

            // Example: attributes OrganisationShortCode, SiteShortCode, CurrentYear and
            // FiveDigitSerialNumber, with SiteShortCode optional and no site code, give the parts
            // organisation code and two-digit year. AppendNextSerial then finishes the UID.
            foreach (var attribute in uidFormatOptions.Attributes)
            {
                // SiteShortCode is skipped only when it is listed as optional and empty. If it is
                // not optional, an empty site code is still added as a part.
                if (optionalAttributes.Contains(attribute) && attribute == "SiteShortCode" && string.IsNullOrEmpty(shortCodes.SiteShortCode))
                    continue;
                // An empty category code is skipped whether or not it is marked optional. Create
                // stops before this point when the code is empty.
                if (attribute == "PmcTypeShortCode" && string.IsNullOrEmpty(shortCodes.PmcTypeShortCode)) continue;

                switch (attribute)
                {
                    // Adds no part. The serial is supplied by AppendNextSerial after the loop.
                    case "FiveDigitSerialNumber":
                        break;

                    case "OrganisationShortCode":
                        parts.Add(shortCodes.OrganisationShortCode);
                        break;

                    case "SiteShortCode":
                        parts.Add(shortCodes.SiteShortCode);
                        break;

                    case "PmcTypeShortCode":
                        parts.Add(shortCodes.PmcTypeShortCode);
                        break;

                    case "CurrentYear":
                        // Keeps the last two digits of the four-digit UTC year.
                        parts.Add(DateTime.UtcNow.Year.ToString().Substring(2));
                        break;

                    // Adds the fixed text "PMC" as a part.
                    case "PMC_SSC":
                        parts.Add("PMC");
                        break;

                    default:
                        throw new InvalidOperationException(string.Format(ErrorConstants.UnknownPmcV2UidAttribute, attribute));
                }
            }

            // The existing UIDs are read outside any transaction, before the insert.
            return WorkflowRecordHelper.AppendNextSerial(parts, separator,
                await _pmcV2Repo.GetExistingPmcV2UidsAsync(orgId).ConfigureAwait(false));
        }

        /// <summary>
        /// Returns the first failing check's message, or null when all pass. The order is
        /// organisation and site, then a positive category id, then the category belonging to this
        /// organisation and module.
        /// </summary>
        private async Task<string> ValidateInputAsync(int siteId, int categoryId, int orgId, int moduleId)
        {
            var orgError = await WorkflowRecordHelper.ValidateOrganisationAndSiteAsync(_conn, orgId, siteId).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(orgError))
            {
                return orgError;
            }

            // Zero or negative category ids are rejected without a database lookup.
            if (categoryId <= 0)
            {
                return ErrorConstants.PmcV2TypeRequired;
            }

            var isValidCategory = await _pmcV2Repo.IsValidPmcCategoryIdAsync(orgId, categoryId, moduleId).ConfigureAwait(false);
            if (!isValidCategory)
            {
                return ErrorConstants.PmcV2TypeIdsNotFound;
            }

            return null;
        }

        /// <summary>
        /// Sets AssociatedModules on each item by its Id. It opens its own connection from the
        /// connection string rather than using _conn.
        /// </summary>
        private Task AttachAssociatedModulesToPmcV2ListAsync(int orgId, int moduleId, List<PmcV2ResponseDto> pmcV2List)
        {
            return WorkflowRecordHelper.AttachAssociatedModulesAsync(_connectionString, orgId, moduleId, pmcV2List, i => i.Id, (i, modules) => i.AssociatedModules = modules);
        }

        /// <summary>
        /// The same fixed-name lookup that create, update and list do inline.
        /// </summary>
        private int GetPmcV2ModuleId()
        {
            return new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("PMC V2");
        }

        /// <summary>
        /// Exports every matching record, without paging, to a file that is written locally and
        /// uploaded. The response carries the file's relative path.
        /// </summary>
        public async Task<BaseResponse> ExportPmcV2Async(int orgId, PmcV2FilterParamDto filter)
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

                // As in the list path, a null filter is replaced, and missing sites default to
                // those the user can reach.
                filter = filter ?? new PmcV2FilterParamDto();
                if (filter.SiteIds == null || filter.SiteIds.Any() == false)
                {
                    filter.SiteIds = new IncidentsRepo(_conn).GetUserAccessibleSites(orgId, _currentUserDetails.CurentUserId);
                }

                var pmcV2ModuleId = GetPmcV2ModuleId();
                filter.CategoryId = ResolveAccessibleModuleTypeIds(
                                        _connectionString, _currentUserDetails.CurentUserId,
                                        orgId, pmcV2ModuleId,
                                        filter.CategoryId, isV2Module: true);
                // Clearing both paging fields makes the query return the full filtered set.
                filter.PageNumber = null;
                filter.PageLimit = null;

                var exportData = await _pmcV2Repo.GetAllPmcV2Async(orgId, filter).ConfigureAwait(false);

                // An empty result is reported as not found with Fail status, and no file is
                // written.
                if (exportData?.PmcList == null || !exportData.PmcList.Any())
                {
                    response.Message = ErrorConstants.PmcV2NotFound;
                    return response;
                }

                await AttachAssociatedModulesToPmcV2ListAsync(orgId, pmcV2ModuleId, exportData.PmcList).ConfigureAwait(false);
                
                // The organisation's time zone is read once and used both for the record dates and
                // for the file name's timestamp.
                var timeZone = organisationRepo.GetTimeZoneByOrgId(orgId);
                // The records are changed in place, so the table below shows local times.
                ConvertDatesToOrgTimeZone(exportData.PmcList, timeZone);

                // Returns the relative path built inside the helper, not the local mapped path.
                var url = GenerateAndSaveCsvFile(exportData.PmcList, timeZone);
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
                LogError(ex, null, nameof(ExportPmcV2Async));
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }

        /// <summary>
        /// Overwrites CreatedOn and ModifiedOn on each record with the time converted to the given
        /// zone, so this should run only once per list.
        /// </summary>
        private void ConvertDatesToOrgTimeZone(List<PmcV2ResponseDto> records, string timeZone)
        {
            foreach (var record in records)
            {
                record.CreatedOn = TimeConverter.LocalTime(record.CreatedOn, timeZone);
                record.ModifiedOn = TimeConverter.LocalTime(record.ModifiedOn, timeZone);
            }
        }
        
        /// <summary>
        /// Writes the records to a file named from a fixed prefix and the current local time, under
        /// the configured exports folder. The file is uploaded and its relative path returned.
        /// </summary>
        private string GenerateAndSaveCsvFile(List<PmcV2ResponseDto> records, string timeZone)
        {
            // Without the setting, a default folder relative to the application root is used.
            var folderPath = ConfigurationManager.AppSettings["PMC_V2_EXPORTS_FOLDER"] ?? @"attachments\pmc-v2\exports";
            var dateFormat = ConfigurationManager.AppSettings["EXPORTED_FILE_DATE_FORMAT"];
            var currentTimeZoneTime = TimeConverter.LocalTime(DateTime.UtcNow, timeZone);
            var exportedFileNamePrefix = "TELMEVO_PMC_V2_";
            // The timestamp uses the configured format string, so two exports in the same
            // formatted moment get the same name.
            string exportFileName = $"{exportedFileNamePrefix}{currentTimeZoneTime.ToString(dateFormat)}";
            var relativePath = Path.Combine(folderPath, $"{exportFileName}{".csv"}");
            // MapPath needs a live HTTP request, because it reads HttpContext.Current.
            var filePath = HttpContext.Current.Server.MapPath("~/" + relativePath);
            var directory = Path.GetDirectoryName(filePath);
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            DataTable pmcV2Dt = BuildPmcV2DataTable(records);

            // One sheet named after the file holds the table, and the empty dictionary means no
            // extra sheets.
            ExcelHelper.WriteMultipleSheetsDataToExcel(new KeyValuePair<string, DataTable>(exportFileName, pmcV2Dt), new Dictionary<string, DataTable>(), filePath);

            // The relative path is passed as the second argument of the upload, alongside the
            // local file path.
            AttachmentsHelper.UploadFileToS3(filePath, relativePath);

            return relativePath;
        }

        /// <summary>
        /// Every column is text. Null names become empty strings so no cell holds DBNull.
        /// </summary>
        private DataTable BuildPmcV2DataTable(List<PmcV2ResponseDto> records)
        {
            DataTable dt = new DataTable();
            dt.Columns.Add("PMC V2 UID");
            dt.Columns.Add("Created On");
            dt.Columns.Add("Modified On");
            dt.Columns.Add("Site");
            dt.Columns.Add("Department");
            dt.Columns.Add("Raised by");
            dt.Columns.Add("PMC V2 Category");
            dt.Columns.Add("Status");

            foreach (var item in records)
            {
                DataRow row = dt.NewRow();
                row["PMC V2 UID"] = item.Uid ?? string.Empty;
                // The 12-hour format with AM/PM shows a time of 14:05 as 02:05 PM.
                row["Created On"] = item.CreatedOn.ToString("dd-MMM-yyyy hh:mm tt");
                row["Modified On"] = item.ModifiedOn.ToString("dd-MMM-yyyy hh:mm tt");
                row["Site"] = item.SiteName ?? string.Empty;
                row["Department"] = ResolveDepartmentFromAssociatedModules(item);
                row["Raised by"] = item.InitiatedByName ?? string.Empty;
                row["PMC V2 Category"] = item.CategoryName ?? string.Empty;
                row["Status"] = item.PmcStatusName ?? string.Empty;
                dt.Rows.Add(row);
            }

            return dt;
        }

        /// <summary>
        /// Returns the distinct record names of associated modules named "Departments" or
        /// "Department", joined with ", ". It returns an empty string when there are none.
        /// </summary>
        private string ResolveDepartmentFromAssociatedModules(PmcV2ResponseDto item)
        {
            if (item.AssociatedModules == null || item.AssociatedModules.Any() == false)
            {
                return string.Empty;
            }

            // Duplicates are removed before joining, so two department links to the same record
            // name give that name only once.
            return string.Join(", ", item.AssociatedModules
                .Where(am => am.ModuleName == "Departments" || am.ModuleName == "Department")
                .Select(am => am.RecordName).Distinct() ?? Enumerable.Empty<string>());
        }
    }
}

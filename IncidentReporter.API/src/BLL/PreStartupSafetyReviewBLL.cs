/*
 * Creates, updates, reads, lists, soft-deletes and exports pre-startup safety review records for
 * one organisation. Each public method returns a BaseResponse that starts at Fail and is set to
 * Success, or to Error when something throws. Create and update follow the same path. They resolve
 * the module id by its display name, validate the organisation, site and category, and ask
 * EntityStateWorkflowHandler for an initial state or a transition. They then build audit data, and
 * finally write the review row, its checks row and the module associations inside one
 * MySqlTransaction on the shared connection. List and export calls first narrow the filter to the
 * sites and categories the current user can reach. The CSV and PDF exports write a file under a
 * configured folder, upload it with AttachmentsHelper and return its relative path.
 */
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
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
    /// Business logic for pre-startup safety reviews. A single connection is shared by all
    /// repositories in an instance, and every write method opens and closes it itself. An instance
    /// is therefore not meant for concurrent calls.
    /// </summary>
    public class PreStartupSafetyReviewBLL : BaseBLL
    {
        /// <summary>
        /// Identity of the caller. CurentUserId is used as the creator, the modifier, the workflow
        /// actor and the audit user in every write.
        /// </summary>
        private readonly RequestParams _currentUserDetails;
        /// <summary>
        /// Kept for repositories and helpers that take a connection string instead of the shared
        /// connection, such as the user-details lookup, the accessible-category resolution and the
        /// associated-module attachment.
        /// </summary>
        private readonly string _connectionString;
        /// <summary>
        /// Built once in the constructor and handed to every repository created on it. Those
        /// repositories and the write transactions therefore all run on this one connection object.
        /// </summary>
        private readonly MySqlConnection _conn;
        /// <summary>
        /// Bound to _conn, so its writes can join the MySqlTransaction that a write method begins
        /// on that same connection.
        /// </summary>
        private readonly PreStartupSafetyReviewRepo _preStartupSafetyReviewRepo;

        /// <summary>
        /// Only stores the inputs and builds the connection object. No database work happens until
        /// a method is called.
        /// </summary>
        public PreStartupSafetyReviewBLL(string connectionString, RequestParams currentUserDetails)
        {
            _currentUserDetails = currentUserDetails;
            _connectionString = connectionString;
            _conn = new MySqlConnection(connectionString);
            _preStartupSafetyReviewRepo = new PreStartupSafetyReviewRepo(_conn);
        }

        /// <summary>
        /// Creates a review in this order: null check, module id, validation, start-trigger check,
        /// workflow initialisation, UID generation and building the audit data. It then opens the
        /// connection and begins a transaction to insert the review, insert its checks if any, add
        /// the audit record and sync associations, and commits last. Validation and workflow
        /// failures return Fail with a message. A missing state type id or an exception returns
        /// Error. Success carries the new id in Data.
        /// </summary>
        public async Task<BaseResponse> CreatePreStartupSafetyReviewAsync(int orgId, CreatePreStartupSafetyReviewRequestDto request)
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

                // The module id is looked up by display name on every call. It is then passed to
                // validation, workflow initialisation, the audit record and the association sync,
                // so all of them depend on this exact name.
                int preStartupSafetyReviewModuleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Pre Startup Safety Review");
                // The validator returns null when everything passes, or the first failing message,
                // which is returned here with Status still Fail.
                var validationError = await ValidateCreateInputAsync(request, orgId, preStartupSafetyReviewModuleId).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(validationError))
                {
                    response.Message = validationError;
                    return response;
                }

                // Checked after validation, so an invalid site or category is reported before a
                // missing trigger.
                if (string.IsNullOrWhiteSpace(request.StartTrigger))
                {
                    response.Message = "Start trigger for record is not found.";
                    return response;
                }

                // Dimensions come from the category, so the workflow handler can choose a
                // different starting state for each category.
                var dimensions = EntityStateWorkflowHandler.GetWorkflowDimensions(request.CategoryId);
                var mimetoRoles = new UsersRepo(_conn).GetUserMimetoRoleByUserIdOrgId(_currentUserDetails.CurentUserId, orgId);
                // Role rows without a MimetoRoleId are dropped. A user with no such roles is
                // passed an empty role list rather than null.
                var userMimetoRoles = mimetoRoles.Where(x => x.MimetoRoleId.HasValue).Select(x => x.MimetoRoleId.Value).ToList();

                // The handler picks the starting state from the named start trigger, the category
                // dimensions and the user's roles. On failure its ErrorMessage becomes the
                // response message, and Status stays Fail.
                var initialStateResult = await new EntityStateWorkflowHandler().InitializeWorkflowStateAsync(orgId, preStartupSafetyReviewModuleId, new InitializeWorkflowStateRequestDto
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

                // A successful initialisation without a state type id is treated as Error. The
                // insert below stores initialStateTypeId.Value, which needs a value.
                if (!initialStateTypeId.HasValue)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Unable to find any valid initial workflow state for the given organisation and module";
                    return response;
                }

                var currentUserId = _currentUserDetails.CurentUserId;
                var now = DateTime.UtcNow;
                // The review's UID is built from the organisation's and the site's short codes; a missing
                // one is left null and handled by the UID rules for SiteShortCode.
                var shortCodes = _preStartupSafetyReviewRepo.GetPreStartupSafetyReviewShortCodesByOrgId(orgId, request.SiteId);

                // Throws InvalidOperationException when the organisation's UID format is missing
                // or invalid. The catch block turns that into Status Error before any connection
                // or transaction has been opened.
                var uid = await GeneratePreStartupSafetyReviewUidAsync(orgId, shortCodes).ConfigureAwait(false);

                // Created and modified fields share the single timestamp now, so a new record
                // starts with CreatedOn equal to ModifiedOn and CreatedBy equal to ModifiedBy.
                var preStartupSafetyReviewToInsert = new PreStartupSafetyReviewDbo
                {
                    Uid = uid,
                    OrganisationId = orgId,
                    SiteId = request.SiteId,
                    CategoryId = request.CategoryId,
                    Location = request.Location,
                    DepartmentId = request.DepartmentId,
                    MocId = request.MocId,
                    PssrState = initialState,
                    PssrStateTypeId = initialStateTypeId.Value,
                    CreatedOn = now,
                    ModifiedOn = now,
                    CreatedBy = currentUserId,
                    ModifiedBy = currentUserId,
                    Status = RecordStatus.Active
                };

                // Read through a repository built on the connection string. A null result leaves
                // the user name and photo null in the audit data through the ?. accesses below.
                var transitionUserAuditLog = await new UsersRepo(_connectionString).GetUserDetailsAsync(_currentUserDetails.CurentUserId, orgId);

                // Roles are read a second time through a connection-string repository for the
                // audit entry, using the same filter that drops rows without a role id.
                var auditUserMimetoRoles = new UsersRepo(_connectionString).GetUserMimetoRoleByUserIdOrgId(_currentUserDetails.CurentUserId, orgId)
                    .Where(r => r.MimetoRoleId.HasValue)
                    .Select(r => r.MimetoRoleId.Value)
                    .ToList();
                // Only the first MIMETO role is recorded in the audit history, even when the user has
                // several. The order comes from the repository.
                int? userMimetoRoleId = auditUserMimetoRoles.Count > 0 ? auditUserMimetoRoles.First() : (int?)null;
                // Any location stored in the transition history is taken from the submitted checks
                // JSON.
                var locationFromChecks = GeoHelper.ExtractLocationFromChecks(request.Checks);

                // Transition history for a create uses the fixed trigger "Create", no workflow
                // state id, and the initial state name and type id returned by the handler.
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

                // The connection is opened only after all reads and computations, just before the
                // transaction that holds the writes.
                _conn.Open();
                transaction = _conn.BeginTransaction();

                // An id of zero or less counts as a failed insert. The transaction is rolled back
                // and Status stays Fail.
                var insertedId = await _preStartupSafetyReviewRepo.InsertPreStartupSafetyReviewAsync(preStartupSafetyReviewToInsert, transaction).ConfigureAwait(false);
                if (insertedId <= 0)
                {
                    transaction.Rollback();
                    response.Message = "Failed to create Pre Startup Safety Review.";
                    return response;
                }

                // When Checks is null, no checks row is written, but the audit record below is
                // still added with null Checks.
                if (request.Checks != null)
                {
                    // Stored as compact JSON with no indentation.
                    var checksStr = request.Checks.ToString(Newtonsoft.Json.Formatting.None);
                    // No earlier actions exist on a new record, so the first argument is null. The
                    // entry records the initial state and the fields of the handler's
                    // RecordedAction, each of which is null when RecordedAction is null.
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

                    // A second JSON derived from the checks is stored next to them; the list
                    // endpoint reads it back as ListPageChecksString.
                    var listPageChecksJson = ListPageChecksHelper.BuildListPageChecksJson(request.Checks);

                    // PssrId is the id just returned by the insert, which ties this checks row to
                    // the new review inside the same transaction.
                    var checksToInsert = new PreStartupSafetyReviewChecksDbo
                    {
                        PssrId = insertedId,
                        OrganisationId = orgId,
                        Checks = checksStr,
                        ActionChecks = actionChecks,
                        ListPageChecks = listPageChecksJson,
                        CreatedOn = now,
                        ModifiedOn = now,
                        CreatedBy = currentUserId,
                        ModifiedBy = currentUserId,
                        Status = (int)RecordStatus.Active
                    };

                    await _preStartupSafetyReviewRepo.InsertPreStartupSafetyReviewChecksAsync(checksToInsert, transaction).ConfigureAwait(false);
                }

                // The new value of the audit record is the submitted checks; the old value is null
                // for a create.
                var auditLogChecks = new AuditLogPreStartupSafetyReviewDbo
                {
                    Checks = request.Checks
                };

                var auditLog = new AuditLogRecordsDbo
                {
                    ModuleId = preStartupSafetyReviewModuleId,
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

                // isUpdate false marks the first sync for this id. A false result rolls back the
                // transaction, undoing the review and checks inserts made in it, and returns Fail.
                var synced = await ModuleAssociationHelper.SyncAssociationsAsync(
                    _conn, transaction, orgId, preStartupSafetyReviewModuleId, insertedId,
                    request.CategoryId, request.Checks, currentUserId, isUpdate: false).ConfigureAwait(false);

                if (!synced)
                {
                    transaction.Rollback();
                    response.Message = "Failed to sync module associations.";
                    return response;
                }

                // Commit is reached only after the review insert and the association sync have
                // both succeeded.
                transaction.Commit();

                response.Status = ResponseStatus.Success;
                response.Message = "Pre Startup Safety Review created successfully.";
                // Only the new id is returned; the caller reads the full record through the
                // details endpoint.
                response.Data = new { Id = insertedId };
            }
            catch (Exception ex)
            {
                // transaction is still null when the failure came before BeginTransaction, for
                // example in validation or UID generation, so the rollback is skipped.
                transaction?.Rollback();
                LogError(ex, null, nameof(CreatePreStartupSafetyReviewAsync));
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            finally
            {
                // Early returns before the connection was opened leave it closed, so Close runs
                // only when State is Open.
                if (_conn.State == ConnectionState.Open)
                {
                    _conn.Close();
                }
            }

            return response;
        }

        /// <summary>
        /// Applies a workflow trigger and new field values to an existing review. It reads the
        /// stored record and its old checks, runs ExecuteWorkflowTransitionAsync, and chooses the
        /// state to store from the transition outcome. It then builds the audit entry and the
        /// extended action history, and updates the review, its checks and its associations in one
        /// transaction. The response object is handed to the handler, and when the transition fails
        /// it is returned exactly as the handler left it.
        /// </summary>
        public async Task<BaseResponse> UpdatePreStartupSafetyReviewByIdAsync(int orgId, int preStartupSafetyReviewId, UpdatePreStartupSafetyReviewRequestDto request)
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

                // A missing organisation returns Fail before the review is read.
                var org = await new OrganisationRepo(_conn).GetOrgById(orgId).ConfigureAwait(false);
                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                // The lookup is scoped to orgId, so an id that belongs to another organisation is
                // reported as not found.
                var existingPreStartupSafetyReview = await _preStartupSafetyReviewRepo.GetPreStartupSafetyReviewByIdAsync(orgId, preStartupSafetyReviewId).ConfigureAwait(false);
                var preStartupSafetyReviewModuleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Pre Startup Safety Review");
                if (existingPreStartupSafetyReview == null)
                {
                    response.Message = "Pre Startup Safety Review not found.";
                    return response;
                }

                // The update request may leave the category out; the review then keeps its own.
                int categoryId = request.CategoryId ?? existingPreStartupSafetyReview.CategoryId;
                // Validation uses the stored SiteId. The update DBO also copies that site, so an
                // update never moves a review to another site.
                var validationError = await ValidateUpdateInputAsync(request, orgId, existingPreStartupSafetyReview.SiteId, categoryId, preStartupSafetyReviewModuleId).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(validationError))
                {
                    response.Message = validationError;
                    return response;
                }

                var dimensions = EntityStateWorkflowHandler.GetWorkflowDimensions(categoryId);
                // The previous checks row supplies the prior action history for the handler and
                // the old value for the audit record. Without a row, both inputs are null.
                var oldChecks = await _preStartupSafetyReviewRepo.GetPreStartupSafetyReviewChecksAsync(preStartupSafetyReviewId);
                // The actions already taken are passed to the handler as oldActions. The handler
                // compares them with the current trigger, and a repeat comes back as the
                // AlreadyRecorded outcome.
                var oldActions = ActionChecksHelper.ExtractActionsTaken(oldChecks?.ActionChecks);
                var mimetoRoles = new UsersRepo(_conn).GetUserMimetoRoleByUserIdOrgId(_currentUserDetails.CurentUserId, orgId);
                var userMimetoRoles = mimetoRoles
                    .Where(x => x.MimetoRoleId.HasValue)
                    .Select(x => x.MimetoRoleId.Value)
                    .ToList();

                var handler = new EntityStateWorkflowHandler();
                // The transition is computed from the stored PssrState, the record creator, the
                // current user and roles, the trigger with its comments, the actor context, the
                // prior actions and the category dimensions.
                var transitionResult = await handler.ExecuteWorkflowTransitionAsync(
                          orgId,
                          preStartupSafetyReviewModuleId,
                          existingPreStartupSafetyReview.Id,
                          existingPreStartupSafetyReview.PssrState,
                          _currentUserDetails.CurentUserId,
                          userMimetoRoles,
                          existingPreStartupSafetyReview.CreatedBy,
                          request.Trigger,
                          request.Comments,
                          response,
                          oldActions,
                          dimensions,
                          request.ActorContext)
                      .ConfigureAwait(false);

                // No message is set here; whatever the handler wrote to the shared response object
                // is returned.
                if (!transitionResult.IsSuccess)
                {
                    return response;
                }

                // IsEntityStateChanged decides below whether the stored PssrState is replaced.
                // NewState and NewStateTypeId are defaults that the outcome checks may override.
                var isNewEntityState = transitionResult.IsEntityStateChanged;
                string newEntityState = transitionResult.NewState;
                int? newStateTypeId = transitionResult.NewStateTypeId;
                var nextUiScreen = transitionResult.NextUiScreen;

                // A repeated action is reported as Error with the handler's message, and nothing
                // is written.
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

                // A state change without a type id cannot be stored, because the DBO below takes
                // newStateTypeId.Value. It returns Error before any write.
                if (isNewEntityState && !newStateTypeId.HasValue)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "An unexpected error occurred.";
                    return response;
                }

                var currentUserId = _currentUserDetails.CurentUserId;
                var now = DateTime.UtcNow;

                // Uid, organisation, site, creation fields and status are copied from the stored
                // record. Location, DepartmentId and MocId are taken from the request as sent.
                // When no state change happened, for example an ApprovalRecorded outcome with
                // IsEntityStateChanged false, PssrState and its type id keep their stored values.
                var preStartupSafetyReviewToUpdate = new PreStartupSafetyReviewDbo
                {
                    Id = existingPreStartupSafetyReview.Id,
                    Uid = existingPreStartupSafetyReview.Uid,
                    OrganisationId = existingPreStartupSafetyReview.OrganisationId,
                    SiteId = existingPreStartupSafetyReview.SiteId,
                    CategoryId = categoryId,
                    Location = request.Location,
                    DepartmentId = request.DepartmentId,
                    MocId = request.MocId,
                    PssrState = isNewEntityState ? newEntityState : existingPreStartupSafetyReview.PssrState,
                    PssrStateTypeId = isNewEntityState ? newStateTypeId.Value : existingPreStartupSafetyReview.PssrStateTypeId,
                    CreatedOn = existingPreStartupSafetyReview.CreatedOn,
                    ModifiedOn = now,
                    CreatedBy = existingPreStartupSafetyReview.CreatedBy,
                    ModifiedBy = currentUserId,
                    Status = existingPreStartupSafetyReview.Status
                };
                
                // Starts as an empty array. A section whose SectionType equals "comment", ignoring
                // case, replaces it with that section's SectionFiles. With several such sections
                // the last one wins, and a comment section without a SectionFiles array sets it to
                // null.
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

                // Read through a connection-string repository. A null result leaves the name and
                // photo null in both audit objects.
                var transitionUserAuditLog = await new UsersRepo(_connectionString).GetUserDetailsAsync(_currentUserDetails.CurentUserId, orgId);

                // Unlike create, the audit role here comes from the same role list passed to the
                // handler; only the first role is kept.
                int? userMimetoRoleId = userMimetoRoles.Count > 0 ? userMimetoRoles.First() : (int?)null;
                var locationFromChecks = GeoHelper.ExtractLocationFromChecks(request.Checks);

                // StateName and StateTypeId are the outcome-chosen values. For ApprovalRecorded
                // they are the intermediate approval values, which may be null, even when the
                // stored state does not change.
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

                // The stored checks text is parsed back into a JToken so the old and new audit
                // values have the same shape; it is null when no checks row existed.
                var auditLogChecksOldValue = new AuditLogPreStartupSafetyReviewDbo
                {
                    Checks = (oldChecks?.Checks != null) ? JsonConvert.DeserializeObject<JToken>(oldChecks.Checks) : null
                };

                var auditLogChecksNewValue = new AuditLogPreStartupSafetyReviewDbo
                {
                    Checks = request.Checks
                };

                var auditLog = new AuditLogRecordsDbo
                {
                    ModuleId = preStartupSafetyReviewModuleId,
                    EntityId = preStartupSafetyReviewId,
                    OrganisationId = orgId,
                    OldValue = auditLogChecksOldValue,
                    NewValue = auditLogChecksNewValue,
                    CreatedBy = _currentUserDetails.CurentUserId,
                    CreatedByName = transitionUserAuditLog?.DisplayName,
                    CreatedOn = DateTime.UtcNow,
                    TransitionHistoryData = transitionHistory
                };

                await new AuditLogHistoryRepo(_conn).InsertAuditLogRecordAsync(auditLog);
                
                // Falls back to the current stored state when no new state was resolved, for
                // example when ApprovalRecorded has no intermediate state.
                string newCheckState = string.IsNullOrWhiteSpace(newEntityState)
                    ? existingPreStartupSafetyReview.PssrState
                    : newEntityState;

                // Extends the previous action history instead of replacing it. The entry's state
                // is newCheckState, and the actor context from the request is passed along with
                // the new checks.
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

                // Built from the submitted checks before the transaction opens. It is written only
                // when Checks is not null.
                string listPageChecksJson = ListPageChecksHelper.BuildListPageChecksJson(request.Checks);

                // The connection opens only after the transition, the audit record and the JSON
                // building are done, so the transaction spans just the review, checks and
                // association writes.
                _conn.Open();
                transaction = _conn.BeginTransaction();

                // A result of zero or less counts as no row updated. The transaction is rolled
                // back and Status stays Fail.
                var updatePreStartupSafetyReviewResult = await _preStartupSafetyReviewRepo.UpdatePreStartupSafetyReviewAsync(preStartupSafetyReviewToUpdate, transaction).ConfigureAwait(false);

                if (updatePreStartupSafetyReviewResult <= 0)
                {
                    transaction.Rollback();
                    response.Message = "Failed to update Pre Startup Safety Review.";
                    return response;
                }

                // When Checks is null, the stored checks row is left as it was.
                if (request.Checks != null)
                {
                    var checksStr = request.Checks.ToString(Newtonsoft.Json.Formatting.None);
                    var preStartupSafetyReviewChecksToUpdate = new PreStartupSafetyReviewChecksDbo
                    {
                        PssrId = preStartupSafetyReviewId,
                        OrganisationId = orgId,
                        Checks = checksStr,
                        ActionChecks = actionChecksJson,
                        ListPageChecks = listPageChecksJson,
                        CreatedOn = now,
                        ModifiedOn = now,
                        CreatedBy = currentUserId,
                        ModifiedBy = currentUserId,
                        Status = (int)RecordStatus.Active
                    };

                    await _preStartupSafetyReviewRepo.UpdatePreStartupSafetyReviewChecksAsync(preStartupSafetyReviewChecksToUpdate, transaction).ConfigureAwait(false);
                }

                // isUpdate true marks a re-sync. The category passed is request.CategoryId as
                // sent, which may be null, not the resolved categoryId used elsewhere in this
                // method.
                var synced = await ModuleAssociationHelper.SyncAssociationsAsync(
                    _conn, transaction, orgId, preStartupSafetyReviewModuleId, preStartupSafetyReviewId,
                    request.CategoryId, request.Checks, currentUserId, isUpdate: true).ConfigureAwait(false);

                if (!synced)
                {
                    transaction.Rollback();
                    response.Message = "Failed to sync module associations.";
                    return response;
                }

                transaction.Commit();

                response.Status = ResponseStatus.Success;
                response.Message = "Pre Startup Safety Review updated successfully.";
                response.Data = new { Id = preStartupSafetyReviewId };
                // The NextUiScreen from the transition result is passed back to the caller
                // together with the id.
                response.NextUiScreen = nextUiScreen;
            }
            catch (Exception ex)
            {
                // Null when the exception came before BeginTransaction, so no rollback is
                // attempted then.
                transaction?.Rollback();
                LogError(ex, null, nameof(UpdatePreStartupSafetyReviewByIdAsync));
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            finally
            {
                // Early returns before the connection was opened leave it closed, so Close is
                // called only when State is Open.
                if (_conn.State == ConnectionState.Open)
                {
                    _conn.Close();
                }
            }

            return response;
        }

        /// <summary>
        /// Returns one review in full. It returns Fail with a message when the organisation or the
        /// record is missing, and Success with the repository's result as Data otherwise. This path
        /// neither opens nor closes the shared connection itself.
        /// </summary>
        public async Task<BaseResponse> GetPreStartupSafetyReviewDetailsByIdAsync(int orgId, int preStartupSafetyReviewId)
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

                // The module id is resolved by name and passed together with the organisation and
                // review id, so the repository can read module-scoped data for the record.
                var result = await _preStartupSafetyReviewRepo.GetPreStartupSafetyReviewDetailsByIdAsync(orgId, preStartupSafetyReviewId, new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Pre Startup Safety Review")).ConfigureAwait(false);
                if (result == null)
                {
                    response.Message = "Pre Startup Safety Review not found.";
                    return response;
                }

                response.Status = ResponseStatus.Success;
                response.Data = result;
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(GetPreStartupSafetyReviewDetailsByIdAsync));
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }

        /// <summary>
        /// Returns one page of reviews visible to the current user. It normalises the filter,
        /// limits it to accessible sites and categories, and optionally restricts it to reviews
        /// pending with the user. After the query it parses the check columns and attaches
        /// associated modules to each row.
        /// </summary>
        public async Task<BaseResponse> GetPreStartupSafetyReviewListAsync(int orgId, PreStartupSafetyReviewFilterParamDto filter)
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

                // A null filter is replaced by defaults, so a call without a filter is still
                // capped and scoped like any other.
                filter = filter ?? new PreStartupSafetyReviewFilterParamDto();
                int maxPageLimit = Convert.ToInt32(System.Configuration.ConfigurationManager.AppSettings["MAX_PAGE_LIMIT"]);
                // Caps the page size at MAX_PAGE_LIMIT from app settings. A missing setting
                // converts to 0, and the cap then forces every positive limit down to 0.
                filter.PageLimit = (filter.PageLimit > maxPageLimit) ? maxPageLimit : filter.PageLimit;
                // A missing or non-positive page is page 1; the repository turns the page into a row offset.
                if (filter.PageLimit > 0 && !(filter.PageNumber > 0))
                {
                    filter.PageNumber = 1;
                }

                // An absent or empty SiteIds is replaced with the site ids returned for the
                // current user, so the query always receives an explicit site list.
                if (filter.SiteIds == null || filter.SiteIds.Any() == false)
                {
                    filter.SiteIds = new IncidentsRepo(_conn).GetUserAccessibleSites(orgId, _currentUserDetails.CurentUserId);
                }

                int preStartupSafetyReviewModuleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Pre Startup Safety Review");
                // Requested category ids are replaced by the result of the access resolution for
                // this user and module, so the query only sees categories that resolution allows.
                filter.CategoryIds = ResolveAccessibleModuleTypeIds(
                                        _connectionString, _currentUserDetails.CurentUserId,
                                        orgId, preStartupSafetyReviewModuleId,
                                        filter.CategoryIds, isV2Module: true);

                // When no review is pending with the user, the list becomes { -1 }. The create
                // path rejects ids of zero or less, so no review has that id, and the filter
                // matches nothing instead of being treated as empty.
                if (filter.ShowPendingWithMe)
                {
                    var userId = _currentUserDetails.CurentUserId;
                    var pendingIds = _preStartupSafetyReviewRepo.GetPendingWithMePssrIds(orgId, preStartupSafetyReviewModuleId, userId);
                    filter.PendingWithMeIds = pendingIds.Any() ? pendingIds : new List<int> { -1 };
                }

                var preStartupSafetyReviewList = await _preStartupSafetyReviewRepo.GetAllPreStartupSafetyReviewsAsync(orgId, filter).ConfigureAwait(false);
                // The list reads both check columns as text; they are parsed for the response.
                ActionChecksHelper.ParseActionChecksStringOnList(preStartupSafetyReviewList?.PssrList,
                    x => x.ActionChecksString,
                    (x, v) => x.ActionChecks = v);

                ListPageChecksHelper.ParseListPageChecksStringOnList(
                    preStartupSafetyReviewList?.PssrList,
                    x => x.ListPageChecksString,
                    (x, v) => x.ListPageChecks = v);
                
                // Attached after parsing, so every returned row carries its checks, its action
                // checks and its AssociatedModules.
                await AttachAssociatedModulesToPreStartupSafetyReviewListAsync(orgId, preStartupSafetyReviewModuleId, preStartupSafetyReviewList?.PssrList).ConfigureAwait(false);

                response.Status = ResponseStatus.Success;
                response.Data = preStartupSafetyReviewList;
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(GetPreStartupSafetyReviewListAsync));
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }
        
        /// <summary>
        /// Soft-deletes a review and then its checks row in one transaction. It returns Fail with a
        /// message when the organisation or the record is missing or the soft delete reports false,
        /// Success on commit, and Error on an exception.
        /// </summary>
        public async Task<BaseResponse> DeletePreStartupSafetyReviewByIdAsync(int orgId, int preStartupSafetyReviewId)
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

                // Read before the connection is opened; only records of this organisation are
                // found.
                var existingPreStartupSafetyReview = await _preStartupSafetyReviewRepo.GetPreStartupSafetyReviewByIdAsync(orgId, preStartupSafetyReviewId).ConfigureAwait(false);
                if (existingPreStartupSafetyReview == null)
                {
                    response.Message = "Pre Startup Safety Review not found.";
                    return response;
                }

                var currentUserId = _currentUserDetails.CurentUserId;

                _conn.Open();
                transaction = _conn.BeginTransaction();

                // Runs in the transaction. A false result rolls back and is reported as not found
                // with Status Fail.
                var deleted = await _preStartupSafetyReviewRepo.SoftDeletePreStartupSafetyReviewByIdAsync(orgId, preStartupSafetyReviewId, currentUserId, transaction).ConfigureAwait(false);
                if (!deleted)
                {
                    transaction.Rollback();
                    response.Message = "Pre Startup Safety Review not found.";
                    return response;
                }

                // Runs in the same transaction, so it commits or rolls back together with the
                // review's soft delete.
                await _preStartupSafetyReviewRepo.SoftDeletePreStartupSafetyReviewChecksByPssrIdAsync(preStartupSafetyReviewId, currentUserId, transaction).ConfigureAwait(false);

                transaction.Commit();

                response.Status = ResponseStatus.Success;
                response.Message = "Pre Startup Safety Review deleted successfully.";
            }
            catch (Exception ex)
            {
                transaction?.Rollback();
                LogError(ex, null, nameof(DeletePreStartupSafetyReviewByIdAsync));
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
        /// Builds a new UID from the organisation's format settings. It reads PageFlags from the
        /// organisation preferences and takes the first flag that holds
        /// "PreStartupSafetyReviewUIDFormatOptions". It turns each listed attribute into a part in
        /// list order and lets AppendNextSerial add the serial using the UIDs that already exist.
        /// Worked example: attributes OrganisationShortCode, PreStartupSafetyReview_SSC,
        /// CurrentYear and FiveDigitSerialNumber, no separator set and organisation code "ABC" give
        /// the parts "ABC", "PSSR" and the two-digit year, joined with "/".
        /// </summary>
        private async Task<string> GeneratePreStartupSafetyReviewUidAsync(
            int orgId,
            ShortCodeDTO shortCodes)
        {
            var organisationPreferences = await new OrganisationRepo(_conn).GetOrganisationPreferences(orgId).ConfigureAwait(false);

            // PageFlags must be a JSON array of objects. Newtonsoft turns nested objects inside
            // each dictionary into JObject values, which is what the as JObject cast below relies
            // on.
            var pageFlags = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(organisationPreferences.PageFlags);
            var pageFlag = pageFlags.FirstOrDefault(p => p.ContainsKey("PreStartupSafetyReviewUIDFormatOptions"));

            if (pageFlag == null)
            {
                throw new InvalidOperationException("PreStartupSafetyReviewUIDFormatOptions not found in PageFlags.");
            }

            // A flag value that is not a JSON object gives null here and ends in the configuration
            // exception below.
            var uidFormatOptions = (pageFlag["PreStartupSafetyReviewUIDFormatOptions"] as JObject)?.ToObject<InspectionUIDFormatOptions>();

            if (uidFormatOptions == null || uidFormatOptions.Attributes == null || !uidFormatOptions.Attributes.Any())
            {
                throw new InvalidOperationException("Invalid Pre Startup Safety Review UID format configuration.");
            }

            // The separator defaults to "/" when the format does not set one.
            string separator = uidFormatOptions.Separator ?? "/";
            var optionalAttributes = uidFormatOptions.OptionalAttributes ?? new List<string>();

            var parts = new List<string>();

            foreach (var attribute in uidFormatOptions.Attributes)
            {
                // Only SiteShortCode can be skipped, and only when it is listed as optional and
                // the site has no code. If it is required, it is added even when the code is null
                // or empty.
                if (optionalAttributes.Contains(attribute) && attribute == "SiteShortCode" && string.IsNullOrEmpty(shortCodes.SiteShortCode))
                    continue;

                switch (attribute)
                {
                    // Adds no part in this loop. The serial is left to AppendNextSerial, which
                    // receives the finished parts.
                    case "FiveDigitSerialNumber":
                        break;

                    case "OrganisationShortCode":
                        parts.Add(shortCodes.OrganisationShortCode);
                        break;

                    case "SiteShortCode":
                        parts.Add(shortCodes.SiteShortCode);
                        break;

                    case "CurrentYear":
                        // Keeps the last two digits of the four-digit UTC year string;
                        // "Substring(2)" drops the first two.
                        parts.Add(DateTime.UtcNow.Year.ToString().Substring(2));
                        break;

                    case "PreStartupSafetyReview_SSC":
                        parts.Add("PSSR");
                        break;

                    default:
                        // Any attribute not handled above throws, which ends a create with Status
                        // Error.
                        throw new InvalidOperationException($"Unknown Pre Startup Safety Review UID attribute: {attribute}.");
                }
            }

            // The existing UIDs of the organisation are passed so the helper can append a serial
            // after them.
            return WorkflowRecordHelper.AppendNextSerial(parts, separator,
                await _preStartupSafetyReviewRepo.GetExistingPSSRUidsAsync(orgId).ConfigureAwait(false));
        }

        /// <summary>
        /// Returns null when the input passes, otherwise the first failing message. It checks the
        /// organisation and site with the shared helper, then requires a positive category id that
        /// is valid for this organisation and module.
        /// </summary>
        private async Task<string> ValidateCreateInputAsync(CreatePreStartupSafetyReviewRequestDto request, int orgId, int moduleId)
        {
            var orgError = await WorkflowRecordHelper.ValidateOrganisationAndSiteAsync(_conn, orgId, request.SiteId).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(orgError))
            {
                return orgError;
            }

            // A zero or negative id is rejected without a database call.
            if (request.CategoryId <= 0)
            {
                return "At least one Pre Startup Safety Review type is required.";
            }

            var isValidCategory = await new VisitorManagementRepo(_conn).IsValidCategoryIdAsync(orgId, request.CategoryId, moduleId).ConfigureAwait(false);
            if (!isValidCategory)
            {
                return "One or more Pre Startup Safety Review type ids are invalid.";
            }

            return null;
        }

        /// <summary>
        /// Same checks as create, but the site is the stored one and the category is the one
        /// resolved from the request or the stored record.
        /// </summary>
        private async Task<string> ValidateUpdateInputAsync(UpdatePreStartupSafetyReviewRequestDto request, int orgId, int siteId, int categoryId, int moduleId)
        {
            var orgError = await WorkflowRecordHelper.ValidateOrganisationAndSiteAsync(_conn, orgId, siteId).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(orgError))
            {
                return orgError;
            }

            if (categoryId <= 0)
            {
                return "At least one Pre Startup Safety Review type is required.";
            }

            var isValidCategory = await new VisitorManagementRepo(_conn).IsValidCategoryIdAsync(orgId, categoryId, moduleId).ConfigureAwait(false);
            if (!isValidCategory)
            {
                return "One or more Pre Startup Safety Review type ids are invalid.";
            }

            return null;
        }

        /// <summary>
        /// Fills AssociatedModules on each row, matched by the row's Id, using a helper that works
        /// from the connection string.
        /// </summary>
        private Task AttachAssociatedModulesToPreStartupSafetyReviewListAsync(int orgId, int moduleId, List<PreStartupSafetyReviewResponseDto> preStartupSafetyReviewList)
        {
            return WorkflowRecordHelper.AttachAssociatedModulesAsync(_connectionString, orgId, moduleId, preStartupSafetyReviewList, i => i.Id, (i, modules) => i.AssociatedModules = modules);
        }

        /// <summary>
        /// The same by-name module lookup that create, update and list perform inline.
        /// </summary>
        private int GetPreStartupSafetyReviewModuleId()
        {
            return new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Pre Startup Safety Review");
        }

        /// <summary>
        /// Builds a CSV export of all matching reviews. The site and category scoping matches the
        /// list endpoint, but paging is dropped. It returns Fail when nothing matches and otherwise
        /// returns the relative path of the uploaded file.
        /// </summary>
        public async Task<BaseResponse> ExportPreStartupSafetyReviewsAsync(int orgId, PreStartupSafetyReviewFilterParamDto filter)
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

                filter = filter ?? new PreStartupSafetyReviewFilterParamDto();
                if (filter.SiteIds == null || filter.SiteIds.Any() == false)
                {
                    filter.SiteIds = new IncidentsRepo(_conn).GetUserAccessibleSites(orgId, _currentUserDetails.CurentUserId);
                }

                var preStartupSafetyReviewModuleId = GetPreStartupSafetyReviewModuleId();
                filter.CategoryIds = ResolveAccessibleModuleTypeIds(
                                        _connectionString, _currentUserDetails.CurentUserId,
                                        orgId, preStartupSafetyReviewModuleId,
                                        filter.CategoryIds, isV2Module: true);
                // Paging values sent by the caller are cleared before the query.
                filter.PageNumber = null;
                filter.PageLimit = null;

                var exportData = await _preStartupSafetyReviewRepo.GetAllPreStartupSafetyReviewsAsync(orgId, filter).ConfigureAwait(false);

                if (exportData?.PssrList == null || !exportData.PssrList.Any())
                {
                    response.Message = "Pre Startup Safety Review not found.";
                    return response;
                }

                // Attached before the table is built, because the Department column is read from
                // the associated modules.
                await AttachAssociatedModulesToPreStartupSafetyReviewListAsync(orgId, preStartupSafetyReviewModuleId, exportData.PssrList).ConfigureAwait(false);
                
                // Dates in the export rows are converted in place to the organisation's time zone
                // before they are formatted.
                var timeZone = organisationRepo.GetTimeZoneByOrgId(orgId);
                ConvertDatesToOrgTimeZone(exportData.PssrList, timeZone);

                // Returns the relative path under the export folder, which is the same key used
                // for the upload.
                var url = GenerateAndSaveCsvFile(exportData.PssrList, timeZone);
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
                LogError(ex, null, nameof(ExportPreStartupSafetyReviewsAsync));
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }

        /// <summary>
        /// Changes the records in place. Both dates are converted with the same time zone string.
        /// </summary>
        private void ConvertDatesToOrgTimeZone(List<PreStartupSafetyReviewResponseDto> records, string timeZone)
        {
            foreach (var record in records)
            {
                record.CreatedOn = TimeConverter.LocalTime(record.CreatedOn, timeZone);
                record.ModifiedOn = TimeConverter.LocalTime(record.ModifiedOn, timeZone);
            }
        }
        
        /// <summary>
        /// Names the file with the fixed prefix followed by the organisation-local current time,
        /// formatted with EXPORTED_FILE_DATE_FORMAT. It maps that name under the export folder, or
        /// under the default folder when the setting is absent. It creates the directory if needed,
        /// writes the table, uploads the file and returns the relative path.
        /// </summary>
        private string GenerateAndSaveCsvFile(List<PreStartupSafetyReviewResponseDto> records, string timeZone)
        {
            var folderPath = ConfigurationManager.AppSettings["PRE_STARTUP_SAFETY_REVIEW_EXPORTS_FOLDER"] ?? @"attachments\pre-startup-safety-review\exports";
            var dateFormat = ConfigurationManager.AppSettings["EXPORTED_FILE_DATE_FORMAT"];
            var currentTimeZoneTime = TimeConverter.LocalTime(DateTime.UtcNow, timeZone);
            var exportedFileNamePrefix = "TELMEVO_Non_Conformance_Report_";
            string exportFileName = $"{exportedFileNamePrefix}{currentTimeZoneTime.ToString(dateFormat)}";
            var relativePath = Path.Combine(folderPath, $"{exportFileName}{".csv"}");
            // MapPath goes through HttpContext.Current, so this method needs a current HTTP
            // request.
            var filePath = HttpContext.Current.Server.MapPath("~/" + relativePath);
            var directory = Path.GetDirectoryName(filePath);
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            DataTable preStartupSafetyReviewDt = BuildPreStartupSafetyReviewDataTable(records);

            // Writes one sheet named after the file, with no extra sheets, to the mapped path; the
            // upload below uses that same file.
            ExcelHelper.WriteMultipleSheetsDataToExcel(new KeyValuePair<string, DataTable>(exportFileName, preStartupSafetyReviewDt), new Dictionary<string, DataTable>(), filePath);

            AttachmentsHelper.UploadFileToS3(filePath, relativePath);

            return relativePath;
        }

        /// <summary>
        /// One row per record, with the columns in the order added. Null strings become empty
        /// strings. Both dates use "dd-MMM-yyyy hh:mm tt", a 12-hour clock with an AM or PM marker.
        /// </summary>
        private DataTable BuildPreStartupSafetyReviewDataTable(List<PreStartupSafetyReviewResponseDto> records)
        {
            DataTable dt = new DataTable();
            dt.Columns.Add("Pre-startup safety review UID");
            dt.Columns.Add("Created On");
            dt.Columns.Add("Modified On");
            dt.Columns.Add("Site");
            dt.Columns.Add("Department");
            dt.Columns.Add("Raised by");
            dt.Columns.Add("PSSR Category");
            dt.Columns.Add("Status");

            foreach (var item in records)
            {
                DataRow row = dt.NewRow();
                row["Pre-startup safety review UID"] = item.Uid ?? string.Empty;
                row["Created On"] = item.CreatedOn.ToString("dd-MMM-yyyy hh:mm tt");
                row["Modified On"] = item.ModifiedOn.ToString("dd-MMM-yyyy hh:mm tt");
                row["Site"] = item.SiteName ?? string.Empty;
                row["Department"] = ResolveDepartmentFromAssociatedModules(item);
                row["Raised by"] = item.CreatedByName ?? string.Empty;
                row["PSSR Category"] = item.CategoryName ?? string.Empty;
                row["Status"] = item.PssrState ?? string.Empty;
                dt.Rows.Add(row);
            }

            return dt;
        }

        /// <summary>
        /// Returns the distinct RecordName values of associated modules named "Departments" or
        /// "Department", joined with ", ". For example, records named "Ops", "Ops" and "Lab" give
        /// "Ops, Lab". It returns an empty string when there are no associated modules.
        /// </summary>
        private string ResolveDepartmentFromAssociatedModules(PreStartupSafetyReviewResponseDto item)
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
        /// Exports one review as a document rendered through JsReport. It reads the details,
        /// converts the dates to the organisation's time zone, renders and uploads the file, and
        /// returns its relative path. A missing record sets ErrorCode EntityNotFound and
        /// HttpStatusCode 404 and leaves Status Fail without a message. A failed render returns
        /// Fail with a message.
        /// </summary>
        public async Task<BaseResponse> ExportPreStartupSafetyReviewPdfAsync(int orgId, int preStartupSafetyReviewId, int? sectionId)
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

                var preStartupSafetyReviewModuleId = GetPreStartupSafetyReviewModuleId();
                var pssr = await _preStartupSafetyReviewRepo
                    .GetPreStartupSafetyReviewDetailsByIdAsync(orgId, preStartupSafetyReviewId, preStartupSafetyReviewModuleId)
                    .ConfigureAwait(false);

                if (pssr == null)
                {
                    response.ErrorCode = ErrorCode.EntityNotFound;
                    response.HttpStatusCode = 404;
                    return response;
                }

                // The dates are converted here and passed on as already local, and the payload
                // keeps them as they are.
                var timeZone = organisationRepo.GetTimeZoneByOrgId(orgId);
                pssr.CreatedOn = TimeConverter.LocalTime(pssr.CreatedOn, timeZone);
                pssr.ModifiedOn = TimeConverter.LocalTime(pssr.ModifiedOn, timeZone);

                var url = await RenderAndUploadPdfViaJsReportAsync(orgId, preStartupSafetyReviewModuleId, pssr, org, timeZone, sectionId).ConfigureAwait(false);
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
                LogError(ex, null, nameof(ExportPreStartupSafetyReviewPdfAsync));
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }

            return response;
        }

        /// <summary>
        /// Builds the target path, renders the payload to a file there and uploads it. It returns
        /// the relative path, or null when rendering did not succeed. Slashes in the UID are
        /// replaced with underscores so separators do not add folders, turning "A/B/C" into
        /// "A_B_C". The file extension comes from the per-category export configuration.
        /// </summary>
        private async Task<string> RenderAndUploadPdfViaJsReportAsync(
            int orgId,
            int moduleId,
            PreStartupSafetyReviewResponseDto pssr,
            OrganisationDBO org,
            string timeZone,
            int? sectionId)
        {
            var attachmentsFolder = ConfigurationManager.AppSettings["PRE_STARTUP_SAFETY_REVIEW_EXPORTS_FOLDER"] ?? @"attachments\pre-startup-safety-review\exports";
            var uidForFile = pssr.Uid?.Replace('/', '_');
            var extension = await JsReportPdfExportHelper.GetConfiguredFileExtensionAsync(_connectionString, orgId, moduleId, pssr.CategoryId);
            var relativePath = Path.Combine(
                attachmentsFolder,
                JsReportPdfExportHelper.BuildExportFileName(
                    "TELMEVO_Pre_Startup_Safety_Review_",
                    uidForFile,
                    pssr.CategoryName,
                    extension,
                    timeZone));

            var filePath = HttpContext.Current.Server.MapPath(Path.Combine("~", relativePath));
            var directory = Path.GetDirectoryName(filePath);
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Every input to the payload is gathered before rendering. These are the parsed
            // checks, the transition history text, the user names referenced in the checks, the
            // associated entity names and the linked action trackers.
            var checksToken = V2ModuleExportHelper.ParseChecksToken(pssr.Checks);
            var transitionHistory = await _preStartupSafetyReviewRepo.GetPreStartupSafetyReviewTransitionHistoryAsync(pssr.Id).ConfigureAwait(false);
            var userIdNameMap = UserAssociationMapBuilder.BuildForConfigChecksToken(checksToken, _connectionString);
            var moduleAssocNameMap = await ModuleAssociationHelper.GetAssociatedEntityNamesFromChecksAsync(_connectionString, checksToken).ConfigureAwait(false);
            var associatedActionTrackers = await JsReportPdfExportHelper.GetAssociatedActionTrackersAsync(_connectionString, orgId, pssr.Id, moduleId).ConfigureAwait(false);

            // The payload is supplied through a delegate, together with the category and the
            // optional sectionId. A false result makes this method return null without uploading.
            var rendered = await PdfExportSwitchHelper.TryRenderPdfViaJsReportAsync(
                    _connectionString,
                    orgId,
                    moduleId,
                    pssr.CategoryId,
                    () => Task.FromResult(BuildJsReportPayload(pssr, org, timeZone, checksToken, transitionHistory, userIdNameMap, moduleAssocNameMap, associatedActionTrackers)),
                    filePath,
                    msg => LogInfo(msg, null, nameof(RenderAndUploadPdfViaJsReportAsync)),
                    err => LogError(err, null, nameof(RenderAndUploadPdfViaJsReportAsync)),
                    sectionId)
                .ConfigureAwait(false);
            if (!rendered) return null;

            // The upload happens only after a successful render, and its key is the same relative
            // path that is returned.
            AttachmentsHelper.UploadFileToS3(filePath, relativePath);
            return relativePath;
        }

        /// <summary>
        /// Builds the render payload from the record metadata and the gathered data. Null strings
        /// become empty strings, and the dates are written in the round-trip "o" format from values
        /// that are already local. Action checks are passed as null, so no action history token
        /// goes into the base payload. Associated action trackers are applied first and media URLs
        /// are normalised last.
        /// </summary>
        private JObject BuildJsReportPayload(
            PreStartupSafetyReviewResponseDto pssr,
            OrganisationDBO org,
            string timeZone,
            JToken checksToken,
            string transitionHistory,
            Dictionary<int, string> userIdNameMap,
            Dictionary<int, Dictionary<int, string>> moduleAssocNameMap,
            List<ActionTrackerLinkedDbo> associatedActionTrackers)
        {
            var recordInfo = new JObject
            {
                ["Id"] = pssr.Id,
                ["Uid"] = pssr.Uid ?? string.Empty,
                ["OrganisationId"] = org.Id,
                ["OrganisationName"] = org.OrganisationName ?? string.Empty,
                ["OrganisationBanner"] = org.OrganisationBanner ?? string.Empty,
                ["SiteId"] = pssr.SiteId,
                ["SiteName"] = pssr.SiteName ?? string.Empty,
                ["CategoryId"] = pssr.CategoryId,
                ["CategoryName"] = pssr.CategoryName ?? string.Empty,
                ["StatusName"] = pssr.PssrState ?? string.Empty,
                ["CreatedOn"] = pssr.CreatedOn.ToString("o"),
                ["ModifiedOn"] = pssr.ModifiedOn.ToString("o"),
                ["InitiatedBy"] = pssr.CreatedBy,
                ["InitiatedByName"] = pssr.CreatedByName ?? string.Empty
            };

            // The fixed module title "Pre Startup Safety Review" heads the payload. The user and
            // association name maps let the normaliser replace ids found in the checks with names.
            var payload = JsReportNormaliser.BuildBasePayload(
                "Pre Startup Safety Review",
                metadata: recordInfo,
                checksToken: checksToken,
                transitionHistoryToken: InspectionV2JsReportPayloadBuilder.ToToken(transitionHistory),
                actionChecksToken: null,
                timeZone: timeZone,
                userIdNameMap: userIdNameMap,
                associationNameMapByModuleId: moduleAssocNameMap);

            JsReportPdfExportHelper.ApplyAssociatedActionTracker(payload, associatedActionTrackers);

            JsReportNormaliser.NormaliseMediaUrls(payload);

            return payload;
        }
    }
}

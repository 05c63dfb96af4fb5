/*
 * Creates, updates, lists, soft-deletes and exports Reports V2 records for an organisation, and
 * wraps every outcome in a BaseResponse that starts as Fail and becomes Success only at the end of
 * the normal path. Create and update first ask the workflow handler for the record's state. They
 * then write the record, its checks JSON with action and list-page summaries, an audit entry and
 * the module associations, and the writes that take the transaction commit together. All methods
 * share one MySqlConnection held by the instance, which is opened only for transactional writes
 * and closed in finally blocks. Exports reuse the listing and try a jsReport renderer first.
 */
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.DAL.Helpers;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using IncidentReporter.API.Handlers;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
using IncidentReporter.API.Helpers;
using System.IO;
using System.Web;
using IncidentReporter.DAL.Models.DTOs.ActionTrackers;
using Newtonsoft.Json;
using MySql.Data.MySqlClient;
using System.Configuration;
using IncidentReporter.DAL.Models.DTOs;
using TimeConverter = IncidentReporter.DAL.Helpers.TimeConverter;

namespace IncidentReporter.API.BLL
{
    /// <summary>
    /// Business logic for Reports V2. Every public method catches its own exceptions, logs them
    /// through LogError with the method name, and reports a generic error message instead of
    /// throwing to the caller.
    /// </summary>
    public class ReportsV2Bll : BaseBLL
    {
        /// <summary>
        /// Identity of the caller. CurentUserId is used as creator and modifier, as the workflow
        /// actor, for role and site lookups, and for the organisation membership checks in the
        /// export methods.
        /// </summary>
        private readonly RequestParams _currentUserDetails;
        /// <summary>
        /// Kept for the repositories and helpers that are built from a connection string instead of
        /// from the shared connection object.
        /// </summary>
        private readonly string _connectionString;
        /// <summary>
        /// Single connection object shared by _reportsV2Repo and by every repository this class
        /// builds from it. Write methods open it just before beginning a transaction and close it
        /// in their finally blocks.
        /// </summary>
        private readonly MySqlConnection _conn;
        /// <summary>
        /// Built on _conn, so its writes join a transaction begun on that connection whenever the
        /// transaction object is passed in.
        /// </summary>
        private readonly ReportsV2Repo _reportsV2Repo;

        /// <summary>
        /// Only creates the connection object without opening it, so nothing touches the database
        /// until a method runs.
        /// </summary>
        public ReportsV2Bll(string connectionString, RequestParams currentUserDetails)
        {
            _currentUserDetails = currentUserDetails;
            _connectionString = connectionString;
            _conn = new MySqlConnection(connectionString);
            _reportsV2Repo = new ReportsV2Repo(_conn);
        }

        /// <summary>
        /// Validates the request, asks the workflow for the start state and generates a UID. It
        /// then inserts the record, its checks and its associations in one transaction, and returns
        /// the new id in Data.
        /// </summary>
        public async Task<BaseResponse> CreateReportsV2Async(int orgId, IncidentReporter.DAL.Models.DTOs.ReportsV2.CreateReportsV2RequestDto request)
        {
            // Starts as Fail, so every early return that only sets Message reports failure without
            // touching Status.
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            // Stays null until the transaction begins, so the catch block rolls back only when a
            // transaction actually exists.
            MySqlTransaction transaction = null;

            try
            {
                if (request == null)
                {
                    response.Message = "Invalid request payload. Missing required fields.";
                    return response;
                }

                // The module id is looked up by its fixed name once. It is reused for validation,
                // the workflow, the category short code, the audit record and the association
                // sync.
                int moduleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Reports V2");

                // Returns null when the request is valid, or an error message otherwise. Any
                // non-blank text stops the create with status Fail before the workflow runs.
                string validationResult = await ValidateCreateInputAsync(request, orgId, moduleId).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(validationResult))
                {
                    response.Message = validationResult;
                    return response;
                }

                // The start trigger names the workflow transition that opens the record. Without
                // it no initial state can be chosen, so the create stops here.
                if (string.IsNullOrWhiteSpace(request.StartTrigger))
                {
                    response.Message = "Start trigger for record is not found.";
                    return response;
                }

                // Dimensions are derived from the category, so the workflow can pick the start
                // state configured for that category.
                var initialDimensions = EntityStateWorkflowHandler.GetWorkflowDimensions(request.CategoryId);
                // Only roles that have a value are passed on; entries whose MimetoRoleId is null
                // are dropped before the list is built.
                var currentUserRoles = new UsersRepo(_conn).GetUserMimetoRoleByUserIdOrgId(_currentUserDetails.CurentUserId, orgId)
                    .Where(x => x.MimetoRoleId.HasValue)
                    .Select(x => x.MimetoRoleId.Value)
                    .ToList();
                var initialWorkflowState = await new EntityStateWorkflowHandler().InitializeWorkflowStateAsync(
                    orgId,
                    moduleId,
                    new IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow.InitializeWorkflowStateRequestDto
                    {
                        Dimensions = initialDimensions,
                        StartTriggerName = request.StartTrigger,
                        User = new UserContextDto
                        {
                            UserId = _currentUserDetails.CurentUserId,
                            Roles = currentUserRoles
                        }
                    }).ConfigureAwait(false);

                // A workflow error is passed back verbatim as the message, with status Fail.
                if (!initialWorkflowState.IsSuccess)
                {
                    response.Message = initialWorkflowState.ErrorMessage;
                    return response;
                }

                string status = initialWorkflowState.StateName;
                int? statusTypeId = initialWorkflowState.StateTypeId;

                // A successful result without a state type id is reported as Error, because the
                // record row stores both the state name and its type id.
                if (statusTypeId == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Unable to find any valid initial workflow state for the given organisation and module";
                    return response;
                }

                int currentUserId = _currentUserDetails.CurentUserId;
                DateTime utcNow = DateTime.UtcNow;

                // The category short code is needed to build the UID. A null or empty code aborts
                // with Error before any write.
                string reportsV2TypeShortCode = await _reportsV2Repo.GetReportsV2CategoryShortCodeByIdAsync(orgId, request.CategoryId, moduleId).ConfigureAwait(false);
                if (string.IsNullOrEmpty(reportsV2TypeShortCode))
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "reportsV2 type not found or has no short code.";
                    return response;
                }
                // Validation has already confirmed that the organisation and the site exist, so
                // organisation is dereferenced directly. The site still goes through a
                // null-conditional read.
                var organisation = await new OrganisationRepo(_conn).GetOrgById(orgId).ConfigureAwait(false);
                var site = new IncidentsRepo(_conn).GetLocationByOrgIdAndId(orgId, request.SiteId);
                var shortCodes = new IncidentReporter.DAL.Models.ReportsV2ShortCodesDto
                {
                    OrganisationShortCode = organisation.OrganisationShortCode,
                    SiteShortCode = site?.SiteShortCode,
                    ReportsV2TypeShortCode = reportsV2TypeShortCode
                };
                // Generated before the transaction opens, from the highest serial among the
                // organisation's existing UIDs that share the same prefix.
                string generatedUid = await GenerateReportsV2UidAsync(orgId, shortCodes).ConfigureAwait(false);

                // New record row, stamped with the initial workflow state and with the same UTC
                // instant for both the created and modified times.
                var reportsV2ToInsert = new ReportsV2Dbo
                {
                    Uid = generatedUid,
                    OrganisationId = orgId,
                    SiteId = request.SiteId,
                    CategoryId = request.CategoryId,
                    ReportsV2State = status,
                    ReportsV2StateTypeId = statusTypeId.Value,
                    CreatedOn = utcNow,
                    ModifiedOn = utcNow,
                    CreatedBy = currentUserId,
                    ModifiedBy = currentUserId,
                    Status = RecordStatus.Active
                };
                


                // Roles are read again, through a repository built on the connection string, to
                // choose the role recorded on the transition entry.
                var userMimetoRoles = new UsersRepo(_connectionString)
                    .GetUserMimetoRoleByUserIdOrgId(_currentUserDetails.CurentUserId, orgId)
                    .Where(r => r.MimetoRoleId.HasValue)
                    .Select(r => r.MimetoRoleId.Value)
                    .ToList();

                // Supplies the display name and photo for the history and audit entries. A null
                // result leaves those fields null.
                var transitionUserAuditLog = await new UsersRepo(_connectionString).GetUserDetailsAsync(_currentUserDetails.CurentUserId, orgId);

                // Only the first role is recorded on the transition; a user with no roles gets
                // null.
                int? firstUserMimetoRoleId = userMimetoRoles.Count > 0 ? userMimetoRoles.First() : (int?)null;

                // Any location captured in the submitted checks is copied onto the transition
                // entry.
                JToken createGeoLocation = GeoHelper.ExtractLocationFromChecks(request.Checks);

                // First transition entry, with the fixed trigger Create and no workflow state id.
                // It seeds both the stored transition history and the audit record.
                var createTransitionEntry = new AuditLogTransitionHistoryDbo
                {
                    StateName = status,
                    WorkflowStateId = null,
                    StateTypeId = statusTypeId,
                    Trigger = "Create",
                    UserId = _currentUserDetails.CurentUserId,
                    UserName = transitionUserAuditLog?.DisplayName,
                    UserMimetoRoleId = firstUserMimetoRoleId,
                    TransitionedAt = DateTime.UtcNow,
                    CreatedByPicture = transitionUserAuditLog?.Photo,
                    Location = createGeoLocation
                };

                // The connection is opened only after all lookups are done. The transaction covers
                // the record insert, the checks insert and the association sync, which each
                // receive it as an argument.
                _conn.Open();
                transaction = _conn.BeginTransaction();

                int insertedReportsV2Id = await _reportsV2Repo.InsertReportsV2Async(reportsV2ToInsert, transaction).ConfigureAwait(false);
                // An id of zero or less means nothing was inserted, so the transaction is rolled
                // back and Fail is returned.
                if (insertedReportsV2Id <= 0)
                {
                    transaction.Rollback();
                    response.Message = "Failed to create reportsV2.";
                    return response;
                }

                // When no checks are submitted, no checks row is written, so such a record has no
                // stored action checks, list-page checks or transition history.
                if (request.Checks != null)
                {
                    // Checks are stored as compact JSON without indentation.
                    var checksJson = request.Checks.ToString(Newtonsoft.Json.Formatting.None);
                    // The existing action checks are null because the record is new. The entry
                    // copies every field of the workflow's recorded action, and all of them are
                    // null when no action was recorded.
                    var actionChecksJson = ActionChecksHelper.AppendAction(null, request.Checks, null, new ActionCheckEntryDto
                    {
                        UserId = currentUserId,
                        UserName = transitionUserAuditLog?.DisplayName,
                        StateName = status,
                        DynamicActor = initialWorkflowState.RecordedAction?.DynamicActorKey,
                        TimestampUtc = utcNow,
                        ActionType = initialWorkflowState.RecordedAction?.ActionType,
                        TransitionId = initialWorkflowState.RecordedAction?.TransitionId,
                        Trigger = initialWorkflowState.RecordedAction?.Trigger,
                        MatchedRuleId = initialWorkflowState.RecordedAction?.MatchedRuleId,
                        StageOrder = initialWorkflowState.RecordedAction?.StageOrder,
                        IsFinalizingAction = initialWorkflowState.RecordedAction?.IsFinalizingAction,
                        GroupKey = initialWorkflowState.RecordedAction?.GroupKey,
                        Comments = initialWorkflowState.RecordedAction?.Comments,
                        ActedOn = initialWorkflowState.RecordedAction?.ActedOn
                    });
                    // Summary JSON that list pages read, derived from the full submitted checks.
                    var listPageChecksJson = ListPageChecksHelper.BuildListPageChecksJson(request.Checks);
                    // TransitionHistory starts as a JSON array that holds only the Create entry.
                    var reportsV2Checks = new IncidentReporter.DAL.Models.ReportsV2ChecksDbo
                    {
                        ReportsV2Id = insertedReportsV2Id,
                        OrganisationId = orgId,
                        Checks = checksJson,
                        ActionChecks = actionChecksJson,
                        ListPageChecks = listPageChecksJson,
                        CreatedOn = utcNow,
                        ModifiedOn = utcNow,
                        CreatedBy = currentUserId,
                        ModifiedBy = currentUserId,
                        Status = RecordStatus.Active,
                        TransitionHistory = Newtonsoft.Json.JsonConvert.SerializeObject(
                            new List<AuditLogTransitionHistoryDbo> { createTransitionEntry }
                        )
                    };

                    await _reportsV2Repo.InsertReportsV2ChecksAsync(reportsV2Checks, transaction).ConfigureAwait(false);
                }

                // Audit record for the create: it has no old value, uses the submitted checks as
                // the new value and carries the Create transition.
                var auditLog = new IncidentReporter.DAL.Models.AuditLogRecordsDbo
                {
                    ModuleId = moduleId,
                    EntityId = insertedReportsV2Id,
                    OrganisationId = orgId,
                    OldValue = null,
                    NewValue = new AuditLogReportsV2Dbo()
                    {
                        Checks = request.Checks,
                    },
                    CreatedBy = _currentUserDetails.CurentUserId,
                    CreatedByName = transitionUserAuditLog?.DisplayName,
                    CreatedOn = DateTime.UtcNow,
                    TransitionHistoryData = createTransitionEntry
                };
                await new AuditLogHistoryRepo(_conn).InsertAuditLogRecordAsync(auditLog);
                //save association checks to module association table
                bool isAssociationSynced = await ModuleAssociationHelper.SyncAssociationsAsync(
                    _conn,
                    transaction,
                    orgId,
                    moduleId,
                    insertedReportsV2Id,
                    request.CategoryId,
                    request.Checks,
                    currentUserId,
                    false).ConfigureAwait(false);

                // A failed association sync rolls back the record and checks inserts, so no
                // half-created record is left behind.
                if (!isAssociationSynced)
                {
                    transaction.Rollback();
                    response.Message = "Failed to sync module associations.";
                    return response;
                }

                // The commit is reached only after the insert, the checks write and the
                // association sync have all succeeded.
                transaction.Commit();

                response.Status = ResponseStatus.Success;
                response.Message = "Reports V2 created successfully.";
                // Only the new numeric id is returned; the generated UID is not part of the
                // response.
                response.Data = new { ReportsV2Id = insertedReportsV2Id };
            }
            catch (Exception ex)
            {
                // Any exception rolls back a transaction that has begun and is reported as a
                // generic Error. An exception raised before the transaction starts leaves nothing
                // to undo.
                transaction?.Rollback();
                LogError(ex, null, nameof(CreateReportsV2Async));
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            finally
            {
                // Closes the shared connection on every exit path, so a later call on this
                // instance can open it again.
                if (_conn.State == System.Data.ConnectionState.Open)
                {
                    _conn.Close();
                }
            }

            return response;
        }

        /// <summary>
        /// Runs a workflow transition for the requested trigger, then rewrites the record, its
        /// checks and its associations in one transaction. Returns the id and the next UI screen
        /// chosen by the workflow.
        /// </summary>
        public async Task<BaseResponse> UpdateReportsV2Async(int orgId, int reportsV2Id, IncidentReporter.DAL.Models.DTOs.ReportsV2.UpdateReportsV2RequestDto request)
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

                // The organisation is checked here, and again inside ValidateUpdateInputAsync.
                var org = await new OrganisationRepo(_conn).GetOrgById(orgId).ConfigureAwait(false);
                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                // The stored record is loaded before validation, so a missing record is reported
                // even when the request is otherwise invalid.
                var existingReportsV2 = await _reportsV2Repo.GetReportsV2ByIdRecordAsync(orgId, reportsV2Id).ConfigureAwait(false);
                int moduleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Reports V2");

                if (existingReportsV2 == null)
                {
                    response.Message = "reportsV2 not found.";
                    return response;
                }

                string validationResult = await ValidateUpdateInputAsync(request, orgId, moduleId).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(validationResult))
                {
                    response.Message = validationResult;
                    return response;
                }

                // Dimensions follow the category in the request, which may differ from the
                // category stored on the record.
                var dimensions = EntityStateWorkflowHandler.GetWorkflowDimensions(request.CategoryId);
                // The stored checks row may be null. Its action checks tell the workflow which
                // actions have already been taken on this record.
                var reportsV2Checks = await _reportsV2Repo.GetReportsV2ChecksAsync(reportsV2Id);
                var oldActionsTaken = ActionChecksHelper.ExtractActionsTaken(reportsV2Checks?.ActionChecks);
                var userMimetoRoles = new UsersRepo(_conn)
                    .GetUserMimetoRoleByUserIdOrgId(_currentUserDetails.CurentUserId, orgId)
                    .Where(x => x.MimetoRoleId.HasValue)
                    .Select(x => x.MimetoRoleId.Value)
                    .ToList();
                // The handler decides the transition from the stored state, the caller's roles,
                // the record's creator, the trigger, the comments, the actor context and the prior
                // actions. The response object is passed in as well.
                var transitionResult = await new EntityStateWorkflowHandler()
                    .ExecuteWorkflowTransitionAsync(
                        orgId,
                        moduleId,
                        existingReportsV2.Id,
                        existingReportsV2.ReportsV2State,
                        _currentUserDetails.CurentUserId,
                        userMimetoRoles,
                        existingReportsV2.CreatedBy,
                        request.Trigger,
                        request.Comments,
                        response,
                        oldActionsTaken,
                        dimensions,
                        request.ActorContext,
                        null).ConfigureAwait(false);
                // No message is set here; the same response object given to the handler is
                // returned as it stands.
                if (!transitionResult.IsSuccess)
                {
                    return response;
                }

                bool stateChanged = transitionResult.IsEntityStateChanged;
                string newEntityState = transitionResult.NewState;
                int? newStateTypeId = transitionResult.NewStateTypeId;
                string nextUiScreen = transitionResult.NextUiScreen;
                // An action that was already recorded is reported as Error with the handler's
                // message, and nothing is written.
                if (transitionResult.Outcome == TransitionOutcome.AlreadyRecorded)
                {
                    response.Message = transitionResult.ErrorMessage;
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                // A full advance or a final rejection moves the record to the transition's target
                // state and type.
                if (transitionResult.Outcome == TransitionOutcome.StateAdvanced || transitionResult.Outcome == TransitionOutcome.RejectedFinal)
                {
                    newEntityState = transitionResult.NewState;
                    newStateTypeId = transitionResult.NewStateTypeId;
                }
                else if (transitionResult.Outcome == TransitionOutcome.ApprovalRecorded)
                {
                    // When only an approval was recorded, the intermediate state from the approval
                    // progress is used, which is null if no progress was reported.
                    newEntityState = transitionResult.ApprovalProgress?.IntermediateState;
                    newStateTypeId = transitionResult.ApprovalProgress?.IntermediateStateTypeId;
                }

                // A state change must come with a type id, because the row below reads
                // newStateTypeId.Value whenever stateChanged is true.
                if (stateChanged && !newStateTypeId.HasValue)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "An unexpected error occurred.";
                    return response;
                }

                int currentUserId = _currentUserDetails.CurentUserId;
                DateTime utcNow = DateTime.UtcNow;

                // Identity, UID, creation fields and status are kept from the stored record. Site
                // and category come from the request, and the state fields change only when the
                // workflow reports a state change.
                var reportsV2ToUpdate = new ReportsV2Dbo
                {
                    Id = existingReportsV2.Id,
                    Uid = existingReportsV2.Uid,
                    OrganisationId = existingReportsV2.OrganisationId,
                    SiteId = request.SiteId,
                    CategoryId = request.CategoryId,
                    ReportsV2State = stateChanged ? newEntityState : existingReportsV2.ReportsV2State,
                    ReportsV2StateTypeId = stateChanged ? newStateTypeId.Value : existingReportsV2.ReportsV2StateTypeId,
                    CreatedOn = existingReportsV2.CreatedOn,
                    ModifiedOn = utcNow,
                    CreatedBy = existingReportsV2.CreatedBy,
                    ModifiedBy = currentUserId,
                    Status = existingReportsV2.Status
                };


                // Stays an empty array when the checks have no comment section.
                var attachedFiles = new JArray();

                // Extract Comment section files
                if (request.Checks?["Sections"] is JArray sectionsToken)
                {
                    // Each element is cast to JObject, so an element that is not an object throws
                    // and ends in the generic error. If several comment sections exist, the last
                    // one's files win, and a SectionFiles value that is not an array yields null.
                    foreach (JObject sectionObj in sectionsToken)
                    {
                        // Attached files from Comment section
                        if (string.Equals(sectionObj["SectionType"]?.ToString(), "comment", StringComparison.OrdinalIgnoreCase))
                        {
                            attachedFiles = sectionObj["SectionFiles"] as JArray;
                        }
                    }
                }

                var transitionUserAuditLog = await new UsersRepo(_connectionString).GetUserDetailsAsync(_currentUserDetails.CurentUserId, orgId);

                int? firstUserMimetoRoleId = userMimetoRoles.Count > 0 ? userMimetoRoles.First() : (int?)null;
                JToken geoLocation = GeoHelper.ExtractLocationFromChecks(request.Checks);

                // Transition entry for this update. It carries the state name and type chosen
                // above even when the record's state did not change, plus the comment-section
                // files and location.
                var transitionEntry = new AuditLogTransitionHistoryDbo
                {
                    StateName = newEntityState,
                    WorkflowStateId = null,
                    StateTypeId = newStateTypeId,
                    Trigger = request.Trigger,
                    UserId = _currentUserDetails.CurentUserId,
                    UserName = transitionUserAuditLog?.DisplayName,
                    UserMimetoRoleId = firstUserMimetoRoleId,
                    TransitionedAt = DateTime.UtcNow,
                    CreatedByPicture = transitionUserAuditLog?.Photo,
                    SectionFiles = attachedFiles,
                    Location = geoLocation
                };

                // The stored checks from before this update, parsed from their JSON, become the
                // audit's old value. It is null when there is no checks row or no stored checks.
                var newValues = new AuditLogReportsV2Dbo
                {
                    Checks = reportsV2Checks?.Checks != null ? JsonConvert.DeserializeObject<JToken>(reportsV2Checks.Checks) : null,
                };
                var auditLog = new IncidentReporter.DAL.Models.AuditLogRecordsDbo
                {
                    ModuleId = moduleId,
                    EntityId = reportsV2Id,
                    OrganisationId = orgId,
                    OldValue = newValues,
                    NewValue = new AuditLogReportsV2Dbo()
                    {
                        Checks = request.Checks,
                    },
                    CreatedBy = _currentUserDetails.CurentUserId,
                    CreatedByName = transitionUserAuditLog?.DisplayName,
                    CreatedOn = DateTime.UtcNow,
                    TransitionHistoryData = transitionEntry
                };
                await new AuditLogHistoryRepo(_conn).InsertAuditLogRecordAsync(auditLog);

                // Falls back to the current state when no new state name was produced, so every
                // action entry names a state.
                string actionTakenState = string.IsNullOrWhiteSpace(newEntityState) ? existingReportsV2.ReportsV2State : newEntityState;
                // Appends this action to the stored action checks. It is computed before the
                // transaction opens but is stored only when checks were submitted.
                var actionChecksJson = ActionChecksHelper.AppendAction(
                    reportsV2Checks?.ActionChecks,
                    request.Checks,
                    request.ActorContext,
                    new ActionCheckEntryDto
                    {
                        UserId = currentUserId,
                        UserName = transitionUserAuditLog?.DisplayName,
                        StateName = actionTakenState,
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

                // As in create, the connection opens only for the transactional writes: the record
                // update, the checks update and the association sync.
                _conn.Open();
                transaction = _conn.BeginTransaction();

                int rowsAffectedByReportsV2 = await _reportsV2Repo.UpdateReportsV2Async(reportsV2ToUpdate, transaction).ConfigureAwait(false);
                // Zero affected rows is treated as a failure, and the transaction is rolled back.
                if (rowsAffectedByReportsV2 <= 0)
                {
                    transaction.Rollback();
                    response.Message = "Failed to update reportsV2.";
                    return response;
                }

                if (request.Checks != null)
                {
                    var checksJson = request.Checks.ToString(Newtonsoft.Json.Formatting.None);
                    // The checks row is rewritten with the submitted checks and the recomputed
                    // action and list-page summaries; its transition history field is not set
                    // here.
                    var reportsV2ChecksToUpdate = new IncidentReporter.DAL.Models.ReportsV2ChecksDbo
                    {
                        ReportsV2Id = reportsV2Id,
                        OrganisationId = orgId,
                        Checks = checksJson,
                        ActionChecks = actionChecksJson,
                        ListPageChecks = listPageChecksJson,
                        CreatedOn = utcNow,
                        ModifiedOn = utcNow,
                        CreatedBy = currentUserId,
                        ModifiedBy = currentUserId,
                        Status = RecordStatus.Active
                    };

                    await _reportsV2Repo.UpdateReportsV2ChecksAsync(reportsV2ChecksToUpdate, transaction).ConfigureAwait(false);
                }

                // The sync is called with true here, while the create path passes false.
                bool isAssociationSynced = await ModuleAssociationHelper.SyncAssociationsAsync(
                    _conn,
                    transaction,
                    orgId,
                    moduleId,
                    reportsV2Id,
                    request.CategoryId,
                    request.Checks,
                    currentUserId,
                    true).ConfigureAwait(false);

                if (!isAssociationSynced)
                {
                    transaction.Rollback();
                    response.Message = "Failed to sync module associations.";
                    return response;
                }

                transaction.Commit();
                response.Status = ResponseStatus.Success;
                response.Message = "Reports V2 updated successfully.";
                response.Data = new { ReportsV2Id = reportsV2Id };
                // The next UI screen from the workflow result reaches the caller only on success.
                response.NextUiScreen = nextUiScreen;
            }
            catch (Exception ex)
            {
                transaction?.Rollback();
                LogError(ex, null, nameof(UpdateReportsV2Async));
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
        /// Returns the detailed record for the organisation, or Fail with a message when the
        /// organisation or the record is missing.
        /// </summary>
        public async Task<BaseResponse> GetReportsV2DetailsByIdAsync(int orgId, int reportsV2Id)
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

                var reportsV2 = await _reportsV2Repo.GetReportsV2DetailsByIdAsync(orgId, reportsV2Id).ConfigureAwait(false);
                if (reportsV2 == null)
                {
                    response.Message = "reportsV2 not found.";
                    return response;
                }

                response.Status = ResponseStatus.Success;
                response.Data = reportsV2;
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(GetReportsV2DetailsByIdAsync));
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }

        /// <summary>
        /// Lists records after normalising paging, defaulting the sites to those the user can
        /// access and optionally keeping only records pending with the user. The stored JSON is
        /// normalised and associated modules are attached before returning.
        /// </summary>
        public async Task<BaseResponse> GetAllReportsV2(int orgId, IncidentReporter.DAL.Models.DTOs.ReportsV2.ReportsV2FilterParamDto filter)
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

                // A null filter is replaced by a default one, so the steps below can set its
                // fields.
                filter = filter ?? new IncidentReporter.DAL.Models.DTOs.ReportsV2.ReportsV2FilterParamDto();
                // A missing MAX_PAGE_LIMIT setting converts to 0, which then clamps every positive
                // page limit to 0.
                int maxPageLimit = Convert.ToInt32(ConfigurationManager.AppSettings["MAX_PAGE_LIMIT"]);
                // Example: a limit of 500 with a maximum of 100 becomes 100. A null limit compares
                // as false and stays null.
                filter.PageLimit = filter.PageLimit > maxPageLimit ? maxPageLimit : filter.PageLimit;
                // With paging on, a page number below 1 becomes 1, so 0 turns into 1. Without a
                // positive limit the page number is left unchanged, which keeps null as null for
                // exports.
                filter.PageNumber = filter.PageLimit > 0
                    ? (filter.PageNumber > 0 ? filter.PageNumber : 1)
                    : filter.PageNumber;
                // When no sites are requested, the list covers all sites the user can access, not
                // every site of the organisation.
                if (filter.SiteIds == null || !filter.SiteIds.Any())
                {
                    filter.SiteIds = new IncidentsRepo(_conn).GetUserAccessibleSites(orgId, _currentUserDetails.CurentUserId);
                }
                int moduleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Reports V2");
                if (filter.ShowPendingWithMe)
                {
                    int currentUserId = _currentUserDetails.CurentUserId;
                    var pendingWithMeIds = _reportsV2Repo.GetPendingWithMeReportsV2Ids(orgId, moduleId, currentUserId);
                    // An empty result is replaced by a single -1, so the filter still holds an id
                    // when nothing is pending with the user.
                    filter.PendingWithMeIds = pendingWithMeIds.Any() ? pendingWithMeIds : new List<int> { -1 };
                }
                var reportsV2List = await _reportsV2Repo.GetAllReportsV2Async(orgId, filter).ConfigureAwait(false);
                // Each item's stored JSON is normalised in place through the getter and setter
                // pair. When the repository returns no list, the helpers receive null.
                ActionChecksHelper.NormalizeActionChecksOnList(
                    reportsV2List?.ReportsV2List,
                    x => x.ActionChecks,
                    (x, v) => x.ActionChecks = v);
                ListPageChecksHelper.NormalizeListPageChecksOnList(
                    reportsV2List?.ReportsV2List,
                    x => x.ListPageChecks,
                    (x, v) => x.ListPageChecks = v);
                // One batched lookup attaches associated modules to every listed record.
                await AttachAssociatedModulesToReportsV2ListAsync(
                    orgId,
                    moduleId,
                    reportsV2List?.ReportsV2List).ConfigureAwait(false);

                response.Status = ResponseStatus.Success;
                response.Data = reportsV2List;
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(GetAllReportsV2));
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }

        /// <summary>
        /// Soft-deletes the record and its checks in one transaction. The record must belong to the
        /// given organisation.
        /// </summary>
        public async Task<BaseResponse> DeleteReportsV2Async(int orgId, int reportsV2Id)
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

                var existingReportsV2 = await _reportsV2Repo.GetReportsV2ByIdRecordAsync(orgId, reportsV2Id).ConfigureAwait(false);
                if (existingReportsV2 == null)
                {
                    response.Message = "reportsV2 not found.";
                    return response;
                }

                int currentUserId = _currentUserDetails.CurentUserId;

                _conn.Open();
                transaction = _conn.BeginTransaction();

                // False means no row was marked as deleted, which is reported as not found after
                // the rollback.
                bool deletedReportsV2 = await _reportsV2Repo.SoftDeleteReportsV2Async(orgId, reportsV2Id, currentUserId, transaction).ConfigureAwait(false);
                if (!deletedReportsV2)
                {
                    transaction.Rollback();
                    response.Message = "reportsV2 not found.";
                    return response;
                }

                // Checks rows are marked as deleted by the same user, inside the same transaction.
                await _reportsV2Repo.SoftDeleteReportsV2ChecksByReportsV2IdAsync(reportsV2Id, currentUserId, transaction).ConfigureAwait(false);

                transaction.Commit();
                response.Status = ResponseStatus.Success;
                response.Message = "Reports V2 deleted successfully.";
            }
            catch (Exception ex)
            {
                transaction?.Rollback();
                LogError(ex, null, nameof(DeleteReportsV2Async));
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
        /// Builds the UID from the organisation's configured attribute order, joined by the
        /// configured separator, and then appends the next five-digit serial for that prefix.
        /// </summary>
        public async Task<string> GenerateReportsV2UidAsync(int orgId, IncidentReporter.DAL.Models.ReportsV2ShortCodesDto shortCodes)
        {
            var pageFlags = await new OrganisationRepo(_conn).GetOrganisationPreferences(orgId).ConfigureAwait(false);

            // PageFlags is a JSON array of objects; the first object that has the
            // ReportsV2UIDFormatOptions key holds the UID format.
            var uidFormatFlag = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(pageFlags.PageFlags)
                                    .FirstOrDefault(p => p.ContainsKey("ReportsV2UIDFormatOptions"));

            // A missing format throws. In CreateReportsV2Async this surfaces as the generic error
            // before any write takes place.
            if (uidFormatFlag == null)
            {
                throw new InvalidOperationException("ReportsV2UIDFormatOptions not found in PageFlags.");
            }
            // Json.NET returns nested objects inside a Dictionary<string, object> as JObject, so
            // the cast works for an object value. Any other value gives null, and the next check
            // throws.
            var uidConfig = (uidFormatFlag["ReportsV2UIDFormatOptions"] as JObject)?.ToObject<IncidentReporter.DAL.Models.InspectionUIDFormatOptions>();
            if (uidConfig == null || uidConfig.Attributes == null || !uidConfig.Attributes.Any())
            {
                throw new InvalidOperationException("Invalid reportsV2 UID format configuration.");
            }
            // The separator defaults to a slash when it is not configured.
            string separator = uidConfig.Separator ?? "/";
            var optionalAttributes = uidConfig.OptionalAttributes ?? new List<string>();
            var parts = new List<string>();

            foreach (var attribute in uidConfig.Attributes)
            {
                // A missing site code is skipped only when SiteShortCode is listed as optional.
                // Otherwise the null is added, and string.Join renders it as an empty part.
                if (optionalAttributes.Contains(attribute) && attribute == "SiteShortCode" && string.IsNullOrEmpty(shortCodes.SiteShortCode))
                {
                    continue;
                }
                // A missing category short code is always skipped, whether or not it is listed as
                // optional.
                if (attribute == "ReportsV2TypeShortCode" && string.IsNullOrEmpty(shortCodes.ReportsV2TypeShortCode))
                {
                    continue;
                }
                switch (attribute)
                {
                    // No serial is placed here. The serial is always appended last, whatever its
                    // position in the list, and even when it is not listed at all.
                    case "FiveDigitSerialNumber":
                        break;
                    case "OrganisationShortCode":
                        parts.Add(shortCodes.OrganisationShortCode);
                        break;
                    case "SiteShortCode":
                        parts.Add(shortCodes.SiteShortCode);
                        break;
                    case "ReportsV2TypeShortCode":
                        parts.Add(shortCodes.ReportsV2TypeShortCode);
                        break;
                    case "CurrentYear":
                        // Keeps the last two digits of the four-digit year.
                        parts.Add(DateTime.UtcNow.Year.ToString().Substring(2));
                        break;
                    case "ReportsV2_SSC":
                        // Adds a fixed text part.
                        parts.Add("RPT");
                        break;
                    // Unknown attribute names throw instead of being skipped, so a misspelt
                    // configuration entry blocks record creation.
                    default:
                        throw new InvalidOperationException($"Unknown reportsV2 UID attribute: {attribute}.");
                }
            }
            string basePrefix = string.Join(separator, parts);

            // Only UIDs that start with the prefix plus the separator count, so a longer code that
            // merely shares the prefix is excluded. Example: with prefix ORG/INC, the UIDs
            // ORG/INC/00007, ORG/INC/00012 and ORG/INC/OLD give serials 7 and 12, because OLD
            // fails to parse.
            var existingUids = await _reportsV2Repo.GetExistingReportsV2UidsAsync(orgId).ConfigureAwait(false);
            var serialNumbers = new List<int>();

            foreach (var uid in existingUids)
            {
                if (uid.StartsWith(basePrefix + separator))
                {
                    string serialStr = uid.Substring((basePrefix + separator).Length);
                    if (int.TryParse(serialStr, out int serial))
                    {
                        serialNumbers.Add(serial);
                    }
                }
            }

            int nextSerial = 1;
            // The next serial is one above the highest found, so 12 gives 13, written as
            // ORG/INC/00013. With no match it starts at 1, and gaps below the highest serial are
            // never reused.
            int finalSerial = serialNumbers.Any() ? serialNumbers.Max() + 1 : nextSerial;

            // D5 pads to at least five digits; serials of 100000 and above print with six or more
            // digits.
            parts.Add(finalSerial.ToString("D5"));

            return string.Join(separator, parts);
        }

        /// <summary>
        /// Returns null when valid, or the first error text found. It checks the organisation and
        /// site first, then that the category id is positive, then that the category exists for the
        /// organisation and module.
        /// </summary>
        private async Task<string> ValidateCreateInputAsync(IncidentReporter.DAL.Models.DTOs.ReportsV2.CreateReportsV2RequestDto request, int orgId, int moduleId)
        {
            string baseValidationResult = await ValidateOrganisationAndSiteAsync(orgId, request.SiteId).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(baseValidationResult))
            {
                return baseValidationResult;
            }

            // A non-positive id is rejected before any category lookup.
            if (request.CategoryId <= 0)
            {
                return "At least one reportsV2 type is required.";
            }

            bool typesValid = await _reportsV2Repo.IsValidReportsV2CategoryIdAsync(orgId, request.CategoryId, moduleId).ConfigureAwait(false);
            if (!typesValid)
            {
                return "One or more reportsV2 type ids are invalid.";
            }

            return null;
        }

        /// <summary>
        /// Runs the same checks as for create, in the same order, on the update request.
        /// </summary>
        private async Task<string> ValidateUpdateInputAsync(IncidentReporter.DAL.Models.DTOs.ReportsV2.UpdateReportsV2RequestDto request, int orgId, int moduleId)
        {
            string baseValidationResult = await ValidateOrganisationAndSiteAsync(orgId, request.SiteId).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(baseValidationResult))
            {
                return baseValidationResult;
            }

            if (request.CategoryId <= 0)
            {
                return "At least one reportsV2 type is required.";
            }

            bool typesValid = await _reportsV2Repo.IsValidReportsV2CategoryIdAsync(orgId, request.CategoryId, moduleId).ConfigureAwait(false);
            if (!typesValid)
            {
                return "One or more reportsV2 type ids are invalid.";
            }

            return null;
        }

        /// <summary>
        /// Returns null when the organisation exists and the site exists for that organisation, or
        /// the first matching error text otherwise.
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
        /// Sets AssociatedModules on every item, using an empty list when a record has no
        /// associations, so later code can enumerate it without null checks. A null or empty list
        /// returns at once.
        /// </summary>
        private async Task AttachAssociatedModulesToReportsV2ListAsync(
            int orgId,
            int moduleId,
            List<IncidentReporter.DAL.Models.DTOs.ReportsV2.ReportsV2ResponseDto> reportsV2List)
        {
            if (reportsV2List == null || !reportsV2List.Any())
            {
                return;
            }

            var reportsV2Ids = reportsV2List
                .Select(i => i.Id)
                .ToList();

            // One lookup for all the ids, returned as a dictionary keyed by record id.
            var associationsByReportsV2Id = await ModuleAssociationHelper
                .GetAssociatedRecordsForListAsync(_connectionString, orgId, moduleId, reportsV2Ids)
                .ConfigureAwait(false);

            foreach (var reportsV2 in reportsV2List)
            {
                if (associationsByReportsV2Id.TryGetValue(reportsV2.Id, out var associations))
                {
                    reportsV2.AssociatedModules = associations;
                }
                else
                {
                    reportsV2.AssociatedModules = new List<IncidentReporter.DAL.Models.AssociatedModuleRecordDto>();
                }
            }
        }

        /// <summary>
        /// Flattens records into a spreadsheet table with fixed column headers. Dates are formatted
        /// as they are, so callers convert them to local time first.
        /// </summary>
        private DataTable ConvertReportsV2ToDataTable(List<IncidentReporter.DAL.Models.DTOs.ReportsV2.ReportsV2ResponseDto> records)
        {
            var dataTable = new DataTable();

            dataTable.Columns.Add("Reports UID");
            dataTable.Columns.Add("Created On");
            dataTable.Columns.Add("Modified On");
            dataTable.Columns.Add("Site");
            dataTable.Columns.Add("Department");
            dataTable.Columns.Add("Raised By");
            dataTable.Columns.Add("Reports Category");
            dataTable.Columns.Add("Status");

            foreach (var reportsV2 in records)
            {
                var dataRow = dataTable.NewRow();

                dataRow["Reports UID"] = reportsV2.Uid;
                dataRow["Site"] = reportsV2.SiteName;
                // Distinct names of associated Department or Departments records, separated by
                // commas. A record with no associated modules gets an empty cell.
                dataRow["Department"] = string.Join(
                    ", ",
                    reportsV2.AssociatedModules?
                        .Where(am => am.ModuleName == "Departments" || am.ModuleName == "Department")
                        .Select(am => am.RecordName)
                        .Distinct() ?? Enumerable.Empty<string>());
                dataRow["Raised By"] = reportsV2.InitiatedByName;
                dataRow["Reports Category"] = reportsV2.CategoryName;
                dataRow["Status"] = reportsV2.ReportsV2StatusName;
                // Twelve-hour clock with an AM/PM marker.
                dataRow["Created On"] = reportsV2.CreatedOn.ToString("dd-MMM-yyyy hh:mm tt");
                dataRow["Modified On"] = reportsV2.ModifiedOn.ToString("dd-MMM-yyyy hh:mm tt");

                dataTable.Rows.Add(dataRow);
            }

            return dataTable;
        }

        /// <summary>
        /// Maps records to jsReport rows. Column keys come from nameof on the base DTO so they
        /// follow property renames, dates are converted with the given time zone, and each record's
        /// checks are looked up by its id.
        /// </summary>
        private static JArray BuildReportsV2ListRecords(
            List<IncidentReporter.DAL.Models.DTOs.ReportsV2.ReportsV2ResponseDto> records,
            string timeZoneId,
            IDictionary<int, string> checksByRecordId)
        {
            return new JsReportRecordMapper<IncidentReporter.DAL.Models.DTOs.ReportsV2.ReportsV2ResponseDto>()
                .Text(nameof(IncidentReporter.DAL.Models.DTOs.ReportsV2.BaseReportsV2ResponseDto.Uid), item => item.Uid)
                .Text(nameof(IncidentReporter.DAL.Models.DTOs.ReportsV2.BaseReportsV2ResponseDto.SiteName), item => item.SiteName)
                .Text("Departments", item => ListPageChecksHelper.GetAssociatedRecordNames(item.AssociatedModules, "Departments", "Department"))
                .Text(nameof(IncidentReporter.DAL.Models.DTOs.ReportsV2.BaseReportsV2ResponseDto.InitiatedByName), item => item.InitiatedByName)
                .Text(nameof(IncidentReporter.DAL.Models.DTOs.ReportsV2.BaseReportsV2ResponseDto.CategoryName), item => item.CategoryName)
                .Text(nameof(IncidentReporter.DAL.Models.DTOs.ReportsV2.BaseReportsV2ResponseDto.ReportsV2StatusName), item => item.ReportsV2StatusName)
                .LocalDate(nameof(IncidentReporter.DAL.Models.DTOs.ReportsV2.BaseReportsV2ResponseDto.CreatedOn), item => item.CreatedOn, timeZoneId)
                .LocalDate(nameof(IncidentReporter.DAL.Models.DTOs.ReportsV2.BaseReportsV2ResponseDto.ModifiedOn), item => item.ModifiedOn, timeZoneId)
                .ListPageChecks(item => item.ListPageChecks)
                .Checks(checksByRecordId, record => record.Id)
                .Build(records);
        }

        /// <summary>
        /// Exports the filtered list. It checks membership, loads the list without paging, then
        /// tries a jsReport export and otherwise writes a spreadsheet file that is uploaded to
        /// storage.
        /// </summary>
        public async Task<BaseResponse> ExportReportsV2Async(int orgId, IncidentReporter.DAL.Models.DTOs.ReportsV2.ReportsV2FilterParamDto filter)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                var organisationRepo = new OrganisationRepo(_conn);
                var organisations = organisationRepo.GetAssociatedOrganisation(_currentUserDetails.CurentUserId);

                // A user outside the organisation gets Fail with HTTP 404.
                if (!organisations.Contains(orgId))
                {
                    response.Message = "You are not part of the requested organisation";
                    response.HttpStatusCode = 404;
                    return response;
                }

                int moduleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Reports V2");

                // Clearing paging makes GetAllReportsV2 leave both values null, so the export
                // covers every matching record. A null filter is replaced there by a default one.
                if (filter != null)
                {
                    filter.PageNumber = null;
                    filter.PageLimit = null;
                }
                // Failures from the listing are returned unchanged.
                var allReportsV2Response = await GetAllReportsV2(orgId, filter).ConfigureAwait(false);
                if (allReportsV2Response.Status != ResponseStatus.Success)
                {
                    return allReportsV2Response;
                }

                var exportData = allReportsV2Response.Data as IncidentReporter.DAL.Models.DTOs.ReportsV2.ReportsV2ListResponseDto;
                if (exportData?.ReportsV2List == null || !exportData.ReportsV2List.Any())
                {
                    response.Message = "reportsV2 not found.";
                    return response;
                }

                // Reloads the associations for the exported list, overwriting the ones set during
                // listing.
                await AttachAssociatedModulesToReportsV2ListAsync(
                    orgId,
                    moduleId,
                    exportData.ReportsV2List).ConfigureAwait(false);

                string exportFilePath = ConfigurationManager.AppSettings["REPORTS_V2_EXPORTS_FOLDER"];

                if (string.IsNullOrWhiteSpace(exportFilePath))
                {
                    response.Message = "Configuration key 'REPORTS_V2_EXPORTS_FOLDER' is missing or empty.";
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                // A missing date format setting is null, which DateTime.ToString treats as the
                // general format.
                string exportFormatDate = ConfigurationManager.AppSettings["EXPORTED_FILE_DATE_FORMAT"];
                string baseFileName = "TELMEVO_Reports_";
                var timeZone = organisationRepo.GetTimeZoneByOrgId(orgId);
                // Current time in the organisation's time zone, used in the file name.
                var orgDateTime = DAL.Helpers.TimeConverter.LocalTime(DateTime.UtcNow, timeZone);

                // A non-null result from the jsReport exporter is the final response, while null
                // falls through to the spreadsheet path. Dates reach BuildRecords still in UTC,
                // because the in-place conversion below runs after this call.
                var jsReportExportResult = await JsReportListExporter.TryExportAsync(
                    new JsReportListExportRequest
                    {
                        ConnectionString = _connectionString,
                        OrgId = orgId,
                        ModuleId = moduleId,
                        ModuleKey = "Reports V2",
                        TimeZoneId = timeZone,
                        OrgDateTime = orgDateTime,
                        ExportsFolder = exportFilePath,
                        FileName = baseFileName + orgDateTime.ToString(exportFormatDate),
                        ChecksTable = ModuleChecksTable.ReportsV2,
                        RecordIds = exportData.ReportsV2List.Select(record => record.Id).ToList(),
                        BuildRecords = checks => BuildReportsV2ListRecords(exportData.ReportsV2List, timeZone, checks),
                        LogError = exception => LogError(exception, null, nameof(ExportReportsV2Async))
                    }).ConfigureAwait(false);

                if (jsReportExportResult != null)
                {
                    return jsReportExportResult;
                }

                // Relative path under the exports folder, mapped to a physical path under the
                // application root. The relative form is also the upload key and the path returned
                // to the caller.
                var filePath = Path.Combine(exportFilePath, $"{baseFileName + orgDateTime.ToString(exportFormatDate)}{".csv"}");
                string physicalPath = HttpContext.Current.Server.MapPath("~/" + filePath);
                string directoryPath = Path.GetDirectoryName(physicalPath);

                if (!Directory.Exists(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                }

                // Converts dates in place so the table shows local times; this changes the listed
                // records themselves.
                foreach (var record in exportData.ReportsV2List)
                {
                    record.CreatedOn = TimeConverter.LocalTime(record.CreatedOn, timeZone);
                    record.ModifiedOn = TimeConverter.LocalTime(record.ModifiedOn, timeZone);
                }

                var records = ConvertReportsV2ToDataTable(exportData.ReportsV2List);
                // Written as one sheet named like the file, with no extra sheets.
                ExcelHelper.WriteMultipleSheetsDataToExcel(new KeyValuePair<string, DataTable>(baseFileName + orgDateTime.ToString(exportFormatDate), records), new Dictionary<string, DataTable>(), physicalPath);
                // Uploads the written file under its relative path.
                AttachmentsHelper.UploadFileToS3(physicalPath, filePath);

                response.Status = ResponseStatus.Success;
                response.Data = new BaseResponseData
                {
                    ExportResponse = new ExportResponse
                    {
                        FilePath = filePath,
                    }
                };
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(ExportReportsV2Async));
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }

            return response;
        }

        /// <summary>
        /// Renders one record as a PDF through a jsReport template configured for its module and
        /// category. Saves it under the exports folder, uploads it and returns the relative path.
        /// </summary>
        public async Task<BaseResponse> ExportReportsV2PDFAsync(int orgId, int reportsV2Id)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                var organisationRepo = new OrganisationRepo(_connectionString);

                // A user outside the organisation gets Fail with HTTP 404.
                if (!organisationRepo.GetAssociatedOrganisation(_currentUserDetails.CurentUserId).Contains(orgId))
                {
                    response.Message = "You are not part of the requested organisation";
                    response.HttpStatusCode = 404;
                    return response;
                }
                int moduleId = new TaltetorRepo(_connectionString).GetMimetoModuleIdByModuleName("Reports V2");
                var reportsV2 = await _reportsV2Repo.GetReportsV2DetailsByIdAsync(orgId, reportsV2Id).ConfigureAwait(false);

                // A missing record sets DataNotFound and HTTP 404, with status Fail and no
                // message.
                if (reportsV2 == null)
                {
                    response.ErrorCode = ErrorCode.DataNotFound;
                    response.HttpStatusCode = 404;
                    return response;
                }

                string timeZone = organisationRepo.GetTimeZoneByOrgId(orgId);
                // Dates are converted to local time before they are written into the payload
                // below.
                reportsV2.CreatedOn = TimeConverter.LocalTime(reportsV2.CreatedOn, timeZone);
                reportsV2.ModifiedOn = TimeConverter.LocalTime(reportsV2.ModifiedOn, timeZone);
                // Defaults to an empty object when there are no checks or they are blank, so the
                // helpers below always receive a token.
                JToken checksToken = new JObject();
                if (reportsV2.Checks != null)
                {
                    var checksJson = reportsV2.Checks.ToString();
                    if (!string.IsNullOrWhiteSpace(checksJson))
                    {
                        checksToken = JsonConvert.DeserializeObject<JToken>(checksJson);
                    }
                }
                // The transition history comes from the checks row and is null when there is no
                // checks row.
                var historyData = await _reportsV2Repo.GetReportsV2ChecksAsync(reportsV2Id).ConfigureAwait(false);
                var transitionHistory = historyData?.TransitionHistory;

                var organisation = await organisationRepo.GetOrgById(orgId).ConfigureAwait(false);
                string orgBannerPath = organisation != null ? organisation.OrganisationBanner : string.Empty;
                string organisationName = organisation != null ? organisation.OrganisationName : string.Empty;

                string attachmentsFolder = System.Configuration.ConfigurationManager.AppSettings["REPORTS_V2_EXPORTS_FOLDER"];
                if (string.IsNullOrWhiteSpace(attachmentsFolder))
                {
                    response.Message = "Configuration key 'REPORTS_V2_EXPORTS_FOLDER' is missing or empty.";
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                // Slashes in the UID are replaced so it stays a single file name; for example,
                // A/B/00012 becomes A_B_00012. A null UID stays null.
                string uidForFile = reportsV2.Uid?.Replace('/', '_');
                // The file extension is the one configured for the record's category export.
                string extension = await JsReportPdfExportHelper.GetConfiguredFileExtensionAsync(
                    _connectionString,
                    orgId,
                    moduleId,
                    reportsV2.CategoryId).ConfigureAwait(false);

                string relativePath = Path.Combine(
                    attachmentsFolder,
                    JsReportPdfExportHelper.BuildExportFileName("TELMEVO_Reports_", uidForFile, reportsV2.CategoryName, extension, timeZone));

                string filePath = HttpContext.Current.Server.MapPath(Path.Combine("~", relativePath));
                string directoryPath = Path.GetDirectoryName(filePath);

                if (!Directory.Exists(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                }

                // Maps the user ids and associated entity ids found in the checks to display names
                // for the rendered document.
                var userIdNameMap = UserAssociationMapBuilder.BuildForConfigChecksToken(checksToken, _connectionString);
                var moduleAssociationNameMap = await ModuleAssociationHelper.GetAssociatedEntityNamesFromChecksAsync(_connectionString, checksToken).ConfigureAwait(false);
                var associatedActionTrackers = await JsReportPdfExportHelper.GetAssociatedActionTrackersAsync(_connectionString, orgId, reportsV2Id, moduleId).ConfigureAwait(false);

                // The payload is wrapped in a delegate that returns a completed task, so it is
                // built only if and when the renderer calls it.
                Func<Task<JObject>> buildPayload = () =>
                {
                    var reportsV2Token = new JObject
                    {
                        ["Id"] = reportsV2.Id,
                        ["Uid"] = reportsV2.Uid ?? string.Empty,
                        ["OrganisationId"] = orgId,
                        ["OrganisationName"] = organisationName ?? string.Empty,
                        ["OrganisationBanner"] = orgBannerPath ?? string.Empty,
                        ["SiteId"] = reportsV2.SiteId,
                        ["SiteName"] = reportsV2.SiteName ?? string.Empty,
                        ["CategoryId"] = reportsV2.CategoryId,
                        ["CategoryName"] = reportsV2.CategoryName ?? string.Empty,
                        ["StatusName"] = reportsV2.ReportsV2StatusName ?? string.Empty,
                        ["CreatedOn"] = reportsV2.CreatedOn.ToString("o"),
                        ["ModifiedOn"] = reportsV2.ModifiedOn.ToString("o"),
                        ["InitiatedBy"] = reportsV2.CreatedBy,
                        ["InitiatedByName"] = reportsV2.InitiatedByName ?? string.Empty,
                    };

                    // Builds the common payload from the record summary, checks, transition
                    // history and name maps. Associated action trackers are then added and media
                    // URLs normalised.
                    var payload = JsReportNormaliser.BuildBasePayload(
                        "Reports V2",
                        reportsV2Token,
                        checksToken,
                        InspectionV2JsReportPayloadBuilder.ToToken(transitionHistory),
                        null,
                        timeZone,
                        userIdNameMap,
                        moduleAssociationNameMap);
                    JsReportPdfExportHelper.ApplyAssociatedActionTracker(payload, associatedActionTrackers);
                    JsReportNormaliser.NormaliseMediaUrls(payload);
                    return System.Threading.Tasks.Task.FromResult(payload);
                };

                var exported = await PdfExportSwitchHelper.TryRenderPdfViaJsReportAsync(
                    _connectionString,
                    orgId,
                    moduleId,
                    reportsV2.CategoryId,
                    buildPayload,
                    filePath,
                    logInfo: message => LogInfo(message, null, nameof(ExportReportsV2PDFAsync)),
                    logError: ex => LogError(ex, null, nameof(ExportReportsV2PDFAsync))).ConfigureAwait(false);

                // False means no template is configured, so this returns Fail and nothing is
                // uploaded.
                if (!exported)
                {
                    response.Message = "PDF template is not configured for this module/category.";
                    return response;
                }

                // Uploads under the same relative path that is returned to the caller.
                AttachmentsHelper.UploadFileToS3(filePath, relativePath);

                response.Data = new BaseResponseData
                {
                    ExportResponse = new ExportResponse { FilePath = relativePath }
                };
                response.Status = ResponseStatus.Success;
                return response;
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(ExportReportsV2PDFAsync));
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }

            return response;
        }
    }
}

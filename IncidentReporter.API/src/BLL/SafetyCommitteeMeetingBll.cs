/*
 * Creates, updates, reads, lists, soft-deletes and exports safety committee meeting records, and
 * moves each record through a configurable workflow. Every method shares one MySQL connection and
 * the repository built on it. The create, update and delete methods do their lookups first, then
 * open the connection and begin a transaction for the writes. They commit or roll back, and their
 * finally blocks close the connection if it is open. Creation sets the initial workflow state and
 * generates a serial UID. Update runs a workflow transition, then writes the new state, checks,
 * action history, audit log and module associations. Listing and CSV export narrow the same filter
 * to the user's sites and categories before querying.
 */
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
using IncidentReporter.DAL.Models.DTOs.SafetyCommitteeMeeting;
using IncidentReporter.DAL.Repositories;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.API.BLL
{
    /// <summary>
    /// Holds one request's user context and connection, so each instance serves the user passed to
    /// its constructor; failures are logged and returned as a BaseResponse rather than thrown.
    /// </summary>
    public class SafetyCommitteeMeetingBll : BaseBLL
    {
        /// <summary>
        /// Supplies CurentUserId for created-by and modified-by values, audit entries, workflow
        /// role checks and the site and category access rules.
        /// </summary>
        private readonly RequestParams _currentUserDetails;
        /// <summary>
        /// Kept for the components that are given a connection string instead of the shared
        /// connection object.
        /// </summary>
        private readonly string _connectionString;
        /// <summary>
        /// Shared by the repository and by most repositories created in this class; the write
        /// methods open it, and their finally blocks close it only when its state is Open.
        /// </summary>
        private readonly MySql.Data.MySqlClient.MySqlConnection _conn;
        /// <summary>
        /// Bound to _conn, so the transaction begun on _conn can be handed to its write methods.
        /// </summary>
        private readonly SafetyCommitteeMeetingRepo _safetyCommitteeMeetingRepo;
        /// <summary>
        /// App setting that names the folder for export files; the CSV and PDF exports both fall
        /// back to DefaultExportsFolder through GetExportsFolder.
        /// </summary>
        private const string ExportsFolderConfigKey = "SAFETY_COMMITTEE_MEETING_EXPORTS_FOLDER";
        private const string DefaultExportsFolder = @"attachments\safety-committee-meeting\exports";

        /// <summary>
        /// Only builds the connection and repository; the connection stays closed until a write
        /// method opens it.
        /// </summary>
        public SafetyCommitteeMeetingBll(string connectionString, RequestParams currentUserDetails)
        {
            _currentUserDetails = currentUserDetails;
            _connectionString = connectionString;
            _conn = new MySql.Data.MySqlClient.MySqlConnection(connectionString);
            _safetyCommitteeMeetingRepo = new SafetyCommitteeMeetingRepo(_conn);
        }

        /// <summary>
        /// Returns Fail with a message for a bad request or a rejected workflow start, Error when
        /// no initial state type or category short code is found or an exception occurs, and
        /// Success with the new record's Id in Data.
        /// </summary>
        public async Task<BaseResponse> CreateSafetyCommitteeMeetingAsync(
            int orgId,
            CreateSafetyCommitteeMeetingRequestDto request)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            MySql.Data.MySqlClient.MySqlTransaction transaction = null;

            try
            {
                // Every later step reads fields of the request, so a null payload is rejected
                // before any lookup.
                if (request == null)
                {
                    response.Message = "Invalid request payload. Missing required fields.";
                    return response;
                }

                // The module id is resolved by name once and then used for validation, workflow
                // setup, the short code lookup, the audit log and the association sync.
                int moduleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Safety Committee Meeting");

                // Checks the organisation, the site and the category in that order; the first
                // message found is returned with Fail status.
                string validationError = await ValidateCreateInputAsync(request, orgId, moduleId).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(validationError))
                {
                    response.Message = validationError;
                    return response;
                }

                // Workflow initialization is driven by the start trigger name, so a record cannot
                // be created without one.
                if (string.IsNullOrWhiteSpace(request.StartTrigger))
                {
                    response.Message = "Start trigger for record is not found.";
                    return response;
                }

                // Dimensions are derived from the category id and are passed to the workflow
                // handler to pick the configuration that applies.
                Dictionary<string, List<string>> dimensions =
                    EntityStateWorkflowHandler.GetWorkflowDimensions(request.CategoryId);

                // Role assignments without an MIMETO role id are dropped, so a user with only such
                // rows has an empty role list for workflow checks.
                List<int> userMimetoRoles = new UsersRepo(_conn).GetUserMimetoRoleByUserIdOrgId(
                    _currentUserDetails.CurentUserId, orgId)
                    .Where(x => x.MimetoRoleId.HasValue)
                    .Select(x => x.MimetoRoleId.Value)
                    .ToList();

                // Resolves the first workflow state from the start trigger, the user id and the
                // user's roles; on success it also carries the action that is recorded below.
                EntityStateWorkflowHandler workflowHandler = new EntityStateWorkflowHandler();
                InitialWorkflowStateResult initialState = await workflowHandler.InitializeWorkflowStateAsync(
                    orgId,
                    moduleId,
                    new InitializeWorkflowStateRequestDto
                    {
                        Dimensions = dimensions,
                        StartTriggerName = request.StartTrigger,
                        User = new UserContextDto
                        {
                            UserId = _currentUserDetails.CurentUserId,
                            Roles = userMimetoRoles
                        }
                    }).ConfigureAwait(false);

                // The handler's error message is returned as it is, with Fail status.
                if (!initialState.IsSuccess)
                {
                    response.Message = initialState.ErrorMessage;
                    return response;
                }

                string stateName = initialState.StateName;
                int? stateTypeId = initialState.StateTypeId;

                // The record column takes a plain int, so a missing state type id ends creation
                // with Error before anything is written.
                if (!stateTypeId.HasValue)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Unable to find any valid initial workflow state for the given organisation and module";
                    return response;
                }

                int currentUserId = _currentUserDetails.CurentUserId;
                DateTime utcNow = DateTime.UtcNow;

                // An empty or missing category short code ends creation here with Error, even
                // though the UID builder can skip an empty type code.
                string safetyCommitteeMeetingTypeShortCode = await _safetyCommitteeMeetingRepo
                    .GetSafetyCommitteeMeetingCategoryShortCodeByIdAsync(
                        orgId,
                        request.CategoryId,
                        moduleId).ConfigureAwait(false);

                if (string.IsNullOrEmpty(safetyCommitteeMeetingTypeShortCode))
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Safety Committee Meeting type not found or has no short code.";
                    return response;
                }

                // Validation has already found this organisation. The site lookup may return null,
                // which leaves SiteShortCode null for the UID builder.
                OrganisationDBO organisation = await new OrganisationRepo(_conn).GetOrgById(orgId);
                LocationDBO site = new IncidentsRepo(_conn).GetLocationByOrgIdAndId(orgId, request.SiteId);

                SafetyCommitteeMeetingShortCodesDto shortCodes = new SafetyCommitteeMeetingShortCodesDto
                {
                    OrganisationShortCode = organisation.OrganisationShortCode,
                    SiteShortCode = site?.SiteShortCode,
                    SafetyCommitteeMeetingTypeShortCode = safetyCommitteeMeetingTypeShortCode
                };

                // The UID is built from the stored UIDs before the transaction starts; it reads
                // the organisation preferences and throws when the format configuration is missing
                // or invalid, which the catch block turns into Error.
                string uid = await GenerateSafetyCommitteeMeetingUidAsync(orgId, shortCodes);

                // Created and modified fields share one timestamp and the current user; state name
                // and type id come from the initial workflow state.
                SafetyCommitteeMeetingDbo safetyCommitteeMeetingDbo = new SafetyCommitteeMeetingDbo
                {
                    Uid = uid,
                    OrganisationId = orgId,
                    SiteId = request.SiteId,
                    CategoryId = request.CategoryId,
                    SafetyCommitteeMeetingState = stateName,
                    SafetyCommitteeMeetingStateTypeId = stateTypeId.Value,
                    CreatedOn = utcNow,
                    ModifiedOn = utcNow,
                    CreatedBy = currentUserId,
                    ModifiedBy = currentUserId,
                    Status = RecordStatus.Active
                };

                // Used only for the display name and photo in the audit entries; the
                // null-conditional reads leave both null when no user details are returned.
                UserOrganisationDBO transitionUserAuditLog = await new UsersRepo(_connectionString)
                    .GetUserDetailsAsync(_currentUserDetails.CurentUserId, orgId);
                // The location stored with the transition history is taken from the submitted
                // Checks.
                var location = GeoHelper.ExtractLocationFromChecks(request.Checks);

                // Only the first MIMETO role is recorded as the acting role in the audit history. The
                // order of roles is whatever the repository returns.
                int? createdByActor = userMimetoRoles.Count > 0
                    ? userMimetoRoles.First()
                    : (int?)null;

                // The history entry records the trigger as the fixed text "Create", not the start
                // trigger name, and has no workflow state id.
                AuditLogTransitionHistoryDbo auditHistory = new AuditLogTransitionHistoryDbo
                {
                    StateName = stateName,
                    WorkflowStateId = null,
                    StateTypeId = stateTypeId,
                    Trigger = "Create",
                    UserId = _currentUserDetails.CurentUserId,
                    UserName = transitionUserAuditLog?.DisplayName,
                    UserMimetoRoleId = createdByActor,
                    TransitionedAt = DateTime.UtcNow,
                    CreatedByPicture = transitionUserAuditLog?.Photo,
                    Location = location
                };

                // All reads above run before this point; the connection is opened here only for
                // the writes that share the transaction.
                await _conn.OpenAsync();
                transaction = _conn.BeginTransaction();

                int safetyCommitteeMeetingId =
                    await _safetyCommitteeMeetingRepo.InsertSafetyCommitteeMeetingAsync(
                        safetyCommitteeMeetingDbo,
                        transaction).ConfigureAwait(false);

                // An id of zero or less means the insert did not produce a row, so the transaction
                // is rolled back and Fail is returned.
                if (safetyCommitteeMeetingId <= 0)
                {
                    transaction.Rollback();
                    response.Message = "Failed to create Safety Committee Meeting.";
                    return response;
                }

                // The checks row is written only when Checks were sent, so a meeting created
                // without them has no checks row; the update path handles that case through
                // oldChecks being null.
                if (request.Checks != null)
                {
                    // Checks are stored as compact JSON text with no indentation.
                    string checksJson = request.Checks.ToString(Formatting.None);

                    // The action history starts from nothing and gets one entry for the creation;
                    // each workflow field of the entry is null when the initial state recorded no
                    // action.
                    string initialActionChecks = ActionChecksHelper.AppendAction(
                        existingActionChecksJson: null,
                        requestChecks: request.Checks,
                        actorContext: null,
                        entry: new ActionCheckEntryDto
                        {
                            UserId = currentUserId,
                            UserName = transitionUserAuditLog?.DisplayName,
                            StateName = stateName,
                            DynamicActor = initialState.RecordedAction?.DynamicActorKey,
                            TimestampUtc = utcNow,
                            ActionType = initialState.RecordedAction?.ActionType,
                            TransitionId = initialState.RecordedAction?.TransitionId,
                            Trigger = initialState.RecordedAction?.Trigger,
                            MatchedRuleId = initialState.RecordedAction?.MatchedRuleId,
                            StageOrder = initialState.RecordedAction?.StageOrder,
                            IsFinalizingAction = initialState.RecordedAction?.IsFinalizingAction,
                            GroupKey = initialState.RecordedAction?.GroupKey,
                            Comments = initialState.RecordedAction?.Comments,
                            ActedOn = initialState.RecordedAction?.ActedOn
                        });

                    // Holds a list-view form of the checks, derived from the same Checks object.
                    string initialListPageChecks = ListPageChecksHelper.BuildListPageChecksJson(request.Checks);

                    SafetyCommitteeMeetingChecksDbo checksPayload = new SafetyCommitteeMeetingChecksDbo
                    {
                        SafetyCommitteeMeetingId = safetyCommitteeMeetingId,
                        OrganisationId = orgId,
                        Checks = checksJson,
                        ActionChecks = initialActionChecks,
                        ListPageChecks = initialListPageChecks,
                        CreatedOn = utcNow,
                        ModifiedOn = utcNow,
                        CreatedBy = currentUserId,
                        ModifiedBy = currentUserId,
                        Status = RecordStatus.Active
                    };

                    await _safetyCommitteeMeetingRepo.InsertSafetyCommitteeMeetingChecksAsync(
                        checksPayload,
                        transaction).ConfigureAwait(false);
                }

                // OldValue is null because there is no prior state; NewValue holds the submitted
                // Checks and TransitionHistoryData holds the entry built above.
                AuditLogRecordsDbo auditLog = new AuditLogRecordsDbo
                {
                    ModuleId = moduleId,
                    EntityId = safetyCommitteeMeetingId,
                    OrganisationId = orgId,
                    OldValue = null,
                    NewValue = new AuditLogSafetyCommitteeMeetingDbo { Checks = request.Checks },
                    CreatedBy = _currentUserDetails.CurentUserId,
                    CreatedByName = transitionUserAuditLog?.DisplayName,
                    CreatedOn = DateTime.UtcNow,
                    TransitionHistoryData = auditHistory
                };

                // The audit record is written after the meeting and checks rows and before the
                // associations are synced.
                await new AuditLogHistoryRepo(_conn).InsertAuditLogRecordAsync(auditLog);

                // Links to other modules are synced from the category and the Checks; creation
                // passes false where the update path passes true in the same position.
                bool isAssociationSynced = await ModuleAssociationHelper.SyncAssociationsAsync(
                    _conn,
                    transaction,
                    orgId,
                    moduleId,
                    safetyCommitteeMeetingId,
                    request.CategoryId,
                    request.Checks,
                    currentUserId,
                    false,
                    null,
                    0).ConfigureAwait(false);

                // A failed sync rolls back everything written under this transaction, including
                // the meeting and checks rows, and returns Fail.
                if (!isAssociationSynced)
                {
                    transaction.Rollback();
                    response.Message = "Failed to sync module associations.";
                    return response;
                }

                // Commit happens only after every write has succeeded; any early return before it
                // has already rolled back.
                transaction.Commit();

                response.Status = ResponseStatus.Success;
                response.Message = "Safety Committee Meeting created successfully.";
                // Only the new record's id is returned, not the UID or state.
                response.Data = new
                {
                    Id = safetyCommitteeMeetingId
                };
            }
            catch (Exception ex)
            {
                // The transaction is still null when the exception happens before
                // BeginTransaction, hence the null-conditional rollback; the caller gets a generic
                // message and the details go to the log.
                transaction?.Rollback();
                LogError(ex, null, nameof(CreateSafetyCommitteeMeetingAsync));
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            finally
            {
                // The early returns before OpenAsync leave the connection closed, so it is closed
                // only when it is actually open.
                if (_conn.State == System.Data.ConnectionState.Open)
                    _conn.Close();
            }

            return response;
        }

        /// <summary>
        /// Applies the requested workflow trigger to an existing record and saves the new site,
        /// category, checks and state in one transaction; the response carries the record id and
        /// the next UI screen on success.
        /// </summary>
        public async Task<BaseResponse> UpdateSafetyCommitteeMeetingAsync(
            int orgId,
            int safetyCommitteeMeetingId,
            UpdateSafetyCommitteeMeetingRequestDto request)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            MySql.Data.MySqlClient.MySqlTransaction transaction = null;
            try
            {
                if (request == null)
                {
                    response.Message = "Invalid request payload. Missing required fields.";
                    return response;
                }

                var orgRepo = new OrganisationRepo(_conn);
                // The organisation must exist before the record is looked up; a missing one
                // returns Fail.
                var org = await orgRepo.GetOrgById(orgId).ConfigureAwait(false);
                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                // The record is fetched scoped to the organisation, so an id from another
                // organisation returns Fail as not found.
                var existingSafetyCommitteeMeeting =
                    await _safetyCommitteeMeetingRepo.GetSafetyCommitteeMeetingByIdRecordAsync(orgId, safetyCommitteeMeetingId).ConfigureAwait(false);

                var taltetorRepo = new TaltetorRepo(_conn);
                int moduleId = taltetorRepo.GetMimetoModuleIdByModuleName("Safety Committee Meeting");

                if (existingSafetyCommitteeMeeting == null)
                {
                    response.Message = "Safety Committee Meeting not found.";
                    return response;
                }

                // Runs the same organisation, site and category checks as creation, against the
                // update request.
                string validationError = await ValidateUpdateInputAsync(request, orgId, moduleId).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(validationError))
                {
                    response.Message = validationError;
                    return response;
                }

                // Dimensions come from the category in the request, not the stored one, so a
                // changed category selects its own workflow configuration.
                Dictionary<string, List<string>> dimensions =
                    EntityStateWorkflowHandler.GetWorkflowDimensions(request.CategoryId);

                // The stored checks row may be absent, in which case the existing action history
                // is extracted from null.
                var oldChecks = await _safetyCommitteeMeetingRepo.GetSafetyCommitteeMeetingChecksAsync(safetyCommitteeMeetingId);
                List<ActorActionEntryDto> existingActionsTaken = ActionChecksHelper.ExtractActionsTaken(oldChecks?.ActionChecks);

                List<int> userMimetoRoles = new UsersRepo(_conn).GetUserMimetoRoleByUserIdOrgId(
                    _currentUserDetails.CurentUserId, orgId)
                    .Where(x => x.MimetoRoleId.HasValue)
                    .Select(x => x.MimetoRoleId.Value)
                    .ToList();

                // The handler gets the current state, the record's creator, the user's roles, the
                // trigger, the prior actions and the response object. When the transition fails,
                // that response is returned unchanged, so its status and message are whatever the
                // handler set.
                var transitionResult = await new EntityStateWorkflowHandler().ExecuteWorkflowTransitionAsync(
                    orgId, moduleId,
                    existingSafetyCommitteeMeeting.Id,
                    existingSafetyCommitteeMeeting.SafetyCommitteeMeetingState,
                    _currentUserDetails.CurentUserId,
                    userMimetoRoles,
                    existingSafetyCommitteeMeeting.CreatedBy,
                    request.Trigger,
                    request.Comments,
                    response,
                    existingActionsTaken,
                    dimensions,
                    request.ActorContext).ConfigureAwait(false);

                if (!transitionResult.IsSuccess)
                {
                    return response;
                }

                // These values are the defaults; the outcome checks below may replace the state
                // and type id.
                bool isEntityStateChanged = transitionResult.IsEntityStateChanged;
                string newEntityState = transitionResult.NewState;
                int? newStateTypeId = transitionResult.NewStateTypeId;

                // A refused transition (AlreadyRecorded) is returned as an error with the handler's message.
                // Nothing is written for it.
                if (transitionResult.Outcome == TransitionOutcome.AlreadyRecorded)
                {
                    response.Message = transitionResult.ErrorMessage;
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                // StateAdvanced and RejectedFinal use the result's new state. ApprovalRecorded
                // uses the intermediate state from the approval progress, which becomes null when
                // no progress is returned. Any other outcome keeps the defaults.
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

                // The state type id is read with .Value below whenever the state changed, so a
                // changed state without a type id is stopped here with Error.
                if (isEntityStateChanged && !newStateTypeId.HasValue)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "An unexpected error occurred.";
                    return response;
                }

                int currentUserId = _currentUserDetails.CurentUserId;
                DateTime utcNow = DateTime.UtcNow;

                // Id, UID, organisation, creation fields and status come from the stored row; site
                // and category come from the request; the state fields change only when the
                // transition reports a state change.
                SafetyCommitteeMeetingDbo safetyCommitteeMeetingToUpdate = new SafetyCommitteeMeetingDbo
                {
                    Id = existingSafetyCommitteeMeeting.Id,
                    Uid = existingSafetyCommitteeMeeting.Uid,
                    OrganisationId = existingSafetyCommitteeMeeting.OrganisationId,
                    SiteId = request.SiteId,
                    CategoryId = request.CategoryId,
                    SafetyCommitteeMeetingState = isEntityStateChanged ? newEntityState : existingSafetyCommitteeMeeting.SafetyCommitteeMeetingState,
                    SafetyCommitteeMeetingStateTypeId = isEntityStateChanged ? newStateTypeId.Value : existingSafetyCommitteeMeeting.SafetyCommitteeMeetingStateTypeId,
                    CreatedOn = existingSafetyCommitteeMeeting.CreatedOn,
                    ModifiedOn = utcNow,
                    CreatedBy = existingSafetyCommitteeMeeting.CreatedBy,
                    ModifiedBy = currentUserId,
                    Status = existingSafetyCommitteeMeeting.Status
                };

                // Takes the files of the section whose SectionType is "comment" in any letter
                // case; if several match, the last one wins, and SectionFiles that is not an array
                // gives null.
                JArray attachedFiles = new JArray();
                if (request.Checks?["Sections"] is JArray sections)
                {
                    // Each element of Sections is cast to a JSON object, so a non-object element
                    // throws and the catch block returns Error.
                    foreach (JObject item in sections)
                    {
                        var sectionType = item["SectionType"]?.ToString();
                        if (string.Equals(sectionType, "comment", StringComparison.OrdinalIgnoreCase))
                        {
                            attachedFiles = item["SectionFiles"] as JArray;
                        }
                    }
                }

                UserOrganisationDBO transitionUserAuditLog = await new UsersRepo(_connectionString)
                    .GetUserDetailsAsync(_currentUserDetails.CurentUserId, orgId);

                // As in creation, the first role returned for the user is recorded as the acting
                // role.
                int? createdByActor = userMimetoRoles.Count > 0
                    ? userMimetoRoles.First()
                    : (int?)null;

                var location = GeoHelper.ExtractLocationFromChecks(request.Checks);

                // The history entry records the state and type id as resolved above, which may be
                // null when the transition changed neither, together with the request trigger and
                // the comment section files.
                var auditHistory = new AuditLogTransitionHistoryDbo
                {
                    StateName = newEntityState,
                    WorkflowStateId = null,
                    StateTypeId = newStateTypeId,
                    Trigger = request.Trigger,
                    UserId = _currentUserDetails.CurentUserId,
                    UserName = transitionUserAuditLog?.DisplayName,
                    UserMimetoRoleId = createdByActor,
                    TransitionedAt = DateTime.UtcNow,
                    CreatedByPicture = transitionUserAuditLog?.Photo,
                    SectionFiles = attachedFiles,
                    Location = location
                };

                // The previous checks are parsed from the stored JSON text for the audit's old
                // value; they stay null when there is no checks row or no stored text.
                var beforePayload = oldChecks?.Checks != null
                    ? JsonConvert.DeserializeObject<JToken>(oldChecks.Checks)
                    : null;

                var auditLog = new AuditLogRecordsDbo
                {
                    ModuleId = moduleId,
                    EntityId = safetyCommitteeMeetingId,
                    OrganisationId = orgId,
                    OldValue = new AuditLogSafetyCommitteeMeetingDbo
                    {
                        Checks = beforePayload
                    },
                    NewValue = new AuditLogSafetyCommitteeMeetingDbo
                    {
                        Checks = request.Checks
                    },
                    CreatedBy = _currentUserDetails.CurentUserId,
                    CreatedByName = transitionUserAuditLog?.DisplayName,
                    CreatedOn = DateTime.UtcNow,
                    TransitionHistoryData = auditHistory
                };

                // This insert runs before the transaction below begins, so a later rollback does
                // not cover it.
                await new AuditLogHistoryRepo(_conn).InsertAuditLogRecordAsync(auditLog);

                // Falls back to the stored state when no new state name was resolved; for example,
                // ApprovalRecorded with no approval progress leaves newEntityState null, so the
                // action entry records the current state.
                string updatedState = string.IsNullOrWhiteSpace(newEntityState)
                        ? existingSafetyCommitteeMeeting.SafetyCommitteeMeetingState
                        : newEntityState;

                // The workflow fields of the entry are copied from the action recorded by the
                // handler and are each null when none was recorded.
                var newActionEntry = new ActionCheckEntryDto
                {
                    UserId = currentUserId,
                    UserName = transitionUserAuditLog?.DisplayName,
                    StateName = updatedState,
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
                };

                // Adds this entry to the stored action history, together with the request checks
                // and the actor context.
                string actionChecksJson = ActionChecksHelper.AppendAction(
                    oldChecks?.ActionChecks,
                    request.Checks,
                    request.ActorContext,
                    newActionEntry);

                // Computed even when Checks is null; it is only used when the request carries
                // Checks.
                string listPageChecksJson = ListPageChecksHelper.BuildListPageChecksJson(request.Checks);

                // Opened only for the writes below, after all reads and the audit insert.
                _conn.Open();
                transaction = _conn.BeginTransaction();

                int updateResult = await _safetyCommitteeMeetingRepo.UpdateSafetyCommitteeMeetingAsync(
                    safetyCommitteeMeetingToUpdate,
                    transaction).ConfigureAwait(false);

                // Zero or fewer affected rows counts as a failed update, so nothing further is
                // written and the transaction is rolled back.
                if (updateResult <= 0)
                {
                    transaction.Rollback();
                    response.Message = "Failed to update Safety Committee Meeting.";
                    return response;
                }

                // When Checks is null, the stored checks and list checks are kept as they are, but
                // this transition's action entry is still added to the stored action history.
                if (request.Checks != null || oldChecks != null)
                {
                    // With no new Checks, the stored checks text is written back unchanged. This
                    // branch is reached only when one of the two is present, so oldChecks is not
                    // null here.
                    string checksJson = request.Checks != null
                        ? request.Checks.ToString(Formatting.None)
                        : oldChecks.Checks;

                    SafetyCommitteeMeetingChecksDbo safetyCommitteeMeetingChecksToUpdate =
                        new SafetyCommitteeMeetingChecksDbo
                        {
                            SafetyCommitteeMeetingId = safetyCommitteeMeetingId,
                            OrganisationId = orgId,
                            Checks = checksJson,
                            ActionChecks = actionChecksJson,
                            ListPageChecks = request.Checks != null ? listPageChecksJson : oldChecks.ListPageChecks,
                            CreatedOn = utcNow,
                            ModifiedOn = utcNow,
                            CreatedBy = currentUserId,
                            ModifiedBy = currentUserId,
                            Status = RecordStatus.Active
                        };

                    await _safetyCommitteeMeetingRepo.UpdateSafetyCommitteeMeetingChecksAsync(
                        safetyCommitteeMeetingChecksToUpdate,
                        transaction).ConfigureAwait(false);
                }

                // Associations are re-synced from the request Checks, with true in the position
                // where creation passes false.
                bool isAssociationSynced = await ModuleAssociationHelper.SyncAssociationsAsync(
                    _conn,
                    transaction,
                    orgId,
                    moduleId,
                    safetyCommitteeMeetingId,
                    request.CategoryId,
                    request.Checks,
                    currentUserId,
                    true,
                    null,
                    0).ConfigureAwait(false);

                // A failed sync rolls back the meeting and checks updates and returns Fail.
                if (!isAssociationSynced)
                {
                    transaction.Rollback();
                    response.Message = "Failed to sync module associations.";
                    return response;
                }

                transaction.Commit();

                response.Status = ResponseStatus.Success;
                response.Message = "Safety Committee Meeting updated successfully.";
                response.Data = new
                {
                    Id = safetyCommitteeMeetingId
                };
                // Passes on the screen the transition result names for the caller to show next.
                response.NextUiScreen = transitionResult.NextUiScreen;
            }
            catch (Exception ex)
            {
                transaction?.Rollback();
                LogError(ex, null, nameof(UpdateSafetyCommitteeMeetingAsync));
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
        /// Returns the repository's detail DTO as Data; an unknown organisation or a record not
        /// found returns Fail with a message, and no transaction or explicit open is used.
        /// </summary>
        public async Task<BaseResponse> GetSafetyCommitteeMeetingDetailsByIdAsync(int orgId, int safetyCommitteeMeetingId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                OrganisationRepo organisationRepo = new OrganisationRepo(_conn);
                OrganisationDBO org = await organisationRepo.GetOrgById(orgId).ConfigureAwait(false);
                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                SafetyCommitteeMeetingResponseDto safetyCommitteeMeeting = await
                    _safetyCommitteeMeetingRepo.GetSafetyCommitteeMeetingDetailsByIdAsync(orgId, safetyCommitteeMeetingId).ConfigureAwait(false);

                if (safetyCommitteeMeeting == null)
                {
                    response.Message = "Safety Committee Meeting not found.";
                    return response;
                }

                response.Status = ResponseStatus.Success;
                response.Data = safetyCommitteeMeeting;
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(GetSafetyCommitteeMeetingDetailsByIdAsync));
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }

        /// <summary>
        /// Returns a page of meetings filtered to the user's sites and accessible categories, with
        /// normalized check fields and associated module records attached to each item.
        /// </summary>
        public async Task<BaseResponse> GetAllSafetyCommitteeMeeting(
            int orgId,
            SafetyCommitteeMeetingFilterParamDto filter)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                OrganisationRepo organisationRepo = new OrganisationRepo(_conn);
                OrganisationDBO org = await organisationRepo.GetOrgById(orgId).ConfigureAwait(false);

                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                // A missing filter is replaced by a default one, so all filter reads below are
                // safe.
                filter = filter ?? new SafetyCommitteeMeetingFilterParamDto();

                // A missing MAX_PAGE_LIMIT setting converts to 0, which then caps any positive
                // page limit to 0 and turns paging off below.
                int maxPageLimit = Convert.ToInt32(ConfigurationManager.AppSettings["MAX_PAGE_LIMIT"]);
                filter.PageLimit = filter.PageLimit > maxPageLimit ? maxPageLimit : filter.PageLimit;

                // PageNumber is turned into a row offset: page 3 with a limit of 20 gives (3 - 1)
                // * 20 = 40, and a missing or non-positive page counts as page 1, giving offset 0.
                // After this step the field holds an offset, not a page number.
                if (filter.PageLimit > 0)
                {
                    int pageNumber = (filter.PageNumber > 0 ? filter.PageNumber.Value : 1);
                    filter.PageNumber = (pageNumber - 1) * filter.PageLimit;
                }

                // When no sites are requested, the query is limited to every site the user can
                // access rather than left unfiltered.
                if (filter.SiteIds == null || !filter.SiteIds.Any())
                {
                    filter.SiteIds = new IncidentsRepo(_conn).GetUserAccessibleSites(orgId, _currentUserDetails.CurentUserId);
                }

                int moduleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Safety Committee Meeting");

                // Requested categories are narrowed to those the user may access.
                // isV2Module: true limits this to categories the user can initiate.
                filter.CategoryIds = ResolveAccessibleModuleTypeIds(
                    _connectionString,
                    _currentUserDetails.CurentUserId,
                    orgId,
                    moduleId,
                    filter.CategoryIds,
                    isV2Module: true);

                // The pending-with-me ids are computed for this user and module; an empty result
                // becomes a list holding -1, so the list passed on is never empty.
                if (filter.ShowPendingWithMe)
                {
                    int currentUserId = _currentUserDetails.CurentUserId;
                    List<int> pendingWithMeIds = _safetyCommitteeMeetingRepo.GetPendingWithMeSafetyCommitteeMeetingIds(orgId, moduleId, currentUserId);
                    filter.PendingWithMeIds = pendingWithMeIds.Any() ? pendingWithMeIds : new List<int> { -1 };
                }

                SafetyCommitteeMeetingListResponseDto safetyCommitteeMeetingList = await
                    _safetyCommitteeMeetingRepo.GetAllSafetyCommitteeMeetingAsync(orgId, filter).ConfigureAwait(false);

                // Each listed item's stored action history is normalized in place through the
                // given getter and setter; the list is passed as null when the repository returned
                // nothing.
                ActionChecksHelper.NormalizeActionChecksOnList(
                    safetyCommitteeMeetingList?.SafetyCommitteeMeetingList,
                    x => x.ActionChecks,
                    (x, v) => x.ActionChecks = v);

                // The list-page checks of each item are normalized the same way.
                ListPageChecksHelper.NormalizeListPageChecksOnList(
                    safetyCommitteeMeetingList?.SafetyCommitteeMeetingList,
                    x => x.ListPageChecks,
                    (x, v) => x.ListPageChecks = v);

                await AttachAssociatedModulesToSafetyCommitteeMeetingListAsync(orgId, moduleId, safetyCommitteeMeetingList?.SafetyCommitteeMeetingList).ConfigureAwait(false);

                response.Status = ResponseStatus.Success;
                response.Data = safetyCommitteeMeetingList;
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(GetAllSafetyCommitteeMeeting));
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }

        /// <summary>
        /// Soft-deletes the meeting and then its checks row in one transaction; a soft delete that
        /// reports nothing changed rolls back and returns Fail as not found.
        /// </summary>
        public async Task<BaseResponse> DeleteSafetyCommitteeMeetingAsync(int orgId, int safetyCommitteeMeetingId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            MySql.Data.MySqlClient.MySqlTransaction transaction = null;
            try
            {
                OrganisationRepo organisationRepo = new OrganisationRepo(_conn);
                OrganisationDBO org = await organisationRepo.GetOrgById(orgId).ConfigureAwait(false);
                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                SafetyCommitteeMeetingDbo safetyCommitteeMeeting =
                    await _safetyCommitteeMeetingRepo.GetSafetyCommitteeMeetingByIdRecordAsync(orgId, safetyCommitteeMeetingId).ConfigureAwait(false);

                if (safetyCommitteeMeeting == null)
                {
                    response.Message = "Safety Committee Meeting not found.";
                    return response;
                }

                int currentUserId = _currentUserDetails.CurentUserId;
                _conn.Open();
                transaction = _conn.BeginTransaction();

                // Runs after the organisation and record lookups, within the transaction,
                // recording the current user as the one who deleted it.
                bool isDeleted = await _safetyCommitteeMeetingRepo.SoftDeleteSafetyCommitteeMeetingAsync(
                    orgId,
                    safetyCommitteeMeetingId,
                    currentUserId,
                    transaction).ConfigureAwait(false);

                if (!isDeleted)
                {
                    transaction.Rollback();
                    response.Message = "Safety Committee Meeting not found.";
                    return response;
                }

                // Its result is not checked, so a meeting with no checks row is still deleted and
                // committed.
                await _safetyCommitteeMeetingRepo.SoftDeleteSafetyCommitteeMeetingChecksBySafetyCommitteeMeetingIdAsync(
                    safetyCommitteeMeetingId,
                    currentUserId,
                    transaction).ConfigureAwait(false);

                transaction.Commit();

                response.Status = ResponseStatus.Success;
                response.Message = "Safety Committee Meeting deleted successfully.";
            }
            catch (Exception ex)
            {
                transaction?.Rollback();
                LogError(ex, null, nameof(DeleteSafetyCommitteeMeetingAsync));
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
        /// Builds the UID from the configured attributes joined by the configured separator and
        /// ends it with the next free five-digit serial for that prefix.
        /// </summary>
        private async Task<string> GenerateSafetyCommitteeMeetingUidAsync(int orgId, SafetyCommitteeMeetingShortCodesDto shortCodes)
        {
            // Keeps the last two digits of the four-digit UTC year.
            var currentYear = DateTime.UtcNow.Year.ToString().Substring(2);

            // PageFlags is parsed as a list of JSON objects, and the first one with the
            // SafetyCommitteeMeetingUIDFormatOptions key is used; without it the method throws.
            var orgPreferences = await new OrganisationRepo(_conn).GetOrganisationPreferences(orgId).ConfigureAwait(false);
            var safetyCommitteeMeetingUIDFormatOptions = JsonConvert
                .DeserializeObject<List<Dictionary<string, object>>>(orgPreferences.PageFlags)
                .FirstOrDefault(p => p.ContainsKey("SafetyCommitteeMeetingUIDFormatOptions"));

            if (safetyCommitteeMeetingUIDFormatOptions == null)
            {
                throw new InvalidOperationException("SafetyCommitteeMeetingUIDFormatOptions not found in PageFlags.");
            }

            // The option value must be a JSON object, which is mapped to
            // InspectionUIDFormatOptions; any other value gives null and the throw below.
            var safetyCommitteeMeetingUIDFormatOptionsConfig = (safetyCommitteeMeetingUIDFormatOptions["SafetyCommitteeMeetingUIDFormatOptions"] as JObject)
                ?.ToObject<InspectionUIDFormatOptions>();

            if (safetyCommitteeMeetingUIDFormatOptionsConfig == null || safetyCommitteeMeetingUIDFormatOptionsConfig.Attributes == null || !safetyCommitteeMeetingUIDFormatOptionsConfig.Attributes.Any())
            {
                throw new InvalidOperationException("Invalid Safety Committee Meeting UID format configuration.");
            }

            // The separator defaults to "/" and the optional attribute list defaults to empty.
            var separator = safetyCommitteeMeetingUIDFormatOptionsConfig.Separator ?? "/";
            var optionalAttributes = safetyCommitteeMeetingUIDFormatOptionsConfig.OptionalAttributes ?? new List<string>();

            var parts = new List<string>();
            foreach (var attribute in safetyCommitteeMeetingUIDFormatOptionsConfig.Attributes)
            {
                // SiteShortCode is skipped only when it is listed as optional and the site has no
                // code; if it is not optional, an empty code still adds an empty segment between
                // two separators.
                if (optionalAttributes.Contains(attribute) && attribute == "SiteShortCode" && string.IsNullOrEmpty(shortCodes.SiteShortCode))
                {
                    continue;
                }
                // The category short code is skipped whenever it is empty, whether or not it is
                // listed as optional.
                if (attribute == "SafetyCommitteeMeetingTypeShortCode" && string.IsNullOrEmpty(shortCodes.SafetyCommitteeMeetingTypeShortCode))
                {
                    continue;
                }

                switch (attribute)
                {
                    // Its place in the attribute list has no effect; the serial always ends the
                    // UID.
                    case "FiveDigitSerialNumber":
                        // Serial number is appended below.
                        break;

                    case "OrganisationShortCode":
                        parts.Add(shortCodes.OrganisationShortCode);
                        break;

                    case "SiteShortCode":
                        parts.Add(shortCodes.SiteShortCode);
                        break;

                    case "SafetyCommitteeMeetingTypeShortCode":
                        parts.Add(shortCodes.SafetyCommitteeMeetingTypeShortCode);
                        break;

                    case "CurrentYear":
                        parts.Add(currentYear);
                        break;

                    // Adds a fixed text segment.
                    case "SafetyCommitteeMeeting_SSC":
                        parts.Add("SCM");
                        break;

                    // Any attribute name not handled here aborts UID generation with an exception.
                    default:
                        throw new InvalidOperationException($"Unknown Safety Committee Meeting UID attribute: {attribute}.");
                }
            }

            // With attributes OrganisationShortCode and SiteShortCode, codes "AB" and "S1" and
            // separator "/", the prefix is "AB/S1".
            string basePrefix = string.Join(separator, parts);
            var existingUids = await _safetyCommitteeMeetingRepo.GetExistingSafetyCommitteeMeetingUidsAsync(orgId).ConfigureAwait(false);
            var usedSerialNumbers = new List<int>();
            // Only stored UIDs that start with the prefix and one separator count. For "AB/S1",
            // "AB/S1/00007" gives 7, while "AB/S1/X" and "AB/S1/00007/2" are ignored because their
            // suffixes are not integers.
            foreach (var existingUid in existingUids)
            {
                if (!existingUid.StartsWith(basePrefix + separator))
                {
                    continue;
                }

                var suffix = existingUid.Substring((basePrefix + separator).Length);

                if (int.TryParse(suffix, out int serial))
                {
                    usedSerialNumbers.Add(serial);
                }
            }

            var serialNumber = 1;

            // The next serial is one above the highest used, so used serials 1, 2 and 7 give 8 and
            // gaps are not reused; with none used it starts at 1.
            serialNumber = usedSerialNumbers.Any()
                ? usedSerialNumbers.Max() + 1
                : serialNumber;

            // D5 sets a minimum width, so serial 8 becomes "00008" and serial 100000 keeps all six
            // digits.
            parts.Add(serialNumber.ToString("D5")); // Pad serial number to 5 digits

            return string.Join(separator, parts);
        }

        /// <summary>
        /// Returns null when the input is valid, otherwise the first failing message: organisation
        /// and site, then a positive category id, then whether the category belongs to this
        /// organisation and module.
        /// </summary>
        private async Task<string> ValidateCreateInputAsync(CreateSafetyCommitteeMeetingRequestDto request, int orgId, int moduleId)
        {
            string scopeValidation = await ValidateOrganisationAndSiteAsync(orgId, request.SiteId).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(scopeValidation))
            {
                return scopeValidation;
            }

            // A zero or negative category id is rejected before any database check.
            if (request.CategoryId <= 0)
            {
                return "At least one Safety Committee Meeting type is required.";
            }

            bool isValidTypes = await _safetyCommitteeMeetingRepo.IsValidSafetyCommitteeMeetingCategoryIdAsync(
                orgId,
                request.CategoryId,
                moduleId).ConfigureAwait(false);

            if (!isValidTypes)
            {
                return "One or more Safety Committee Meeting type ids are invalid.";
            }

            return null;
        }

        /// <summary>
        /// Runs the same checks, in the same order, for the update request type.
        /// </summary>
        private async Task<string> ValidateUpdateInputAsync(UpdateSafetyCommitteeMeetingRequestDto request, int orgId, int moduleId)
        {
            string scopeValidation = await ValidateOrganisationAndSiteAsync(orgId, request.SiteId).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(scopeValidation))
            {
                return scopeValidation;
            }

            if (request.CategoryId <= 0)
            {
                return "At least one Safety Committee Meeting type is required.";
            }

            bool isValidTypes = await _safetyCommitteeMeetingRepo.IsValidSafetyCommitteeMeetingCategoryIdAsync(
                orgId,
                request.CategoryId,
                moduleId).ConfigureAwait(false);

            if (!isValidTypes)
            {
                return "One or more Safety Committee Meeting type ids are invalid.";
            }

            return null;
        }

        /// <summary>
        /// Returns a message when the organisation is missing or the site is not found for that
        /// organisation, and null when both exist.
        /// </summary>
        private async Task<string> ValidateOrganisationAndSiteAsync(int orgId, int siteId)
        {
            OrganisationDBO org = await new OrganisationRepo(_conn).GetOrgById(orgId).ConfigureAwait(false);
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
        /// Fills AssociatedModules on each meeting in place, using one batched lookup for all ids
        /// rather than one per record.
        /// </summary>
        private async Task AttachAssociatedModulesToSafetyCommitteeMeetingListAsync(
            int orgId,
            int moduleId,
            List<SafetyCommitteeMeetingResponseDto> safetyCommitteeMeetingList)
        {
            // A null or empty list needs no lookup.
            if (safetyCommitteeMeetingList == null || !safetyCommitteeMeetingList.Any())
            {
                return;
            }

            List<int> safetyCommitteeMeetingIds = safetyCommitteeMeetingList.Select(i => i.Id).ToList();
            var associatedRecordsMap = await ModuleAssociationHelper.GetAssociatedRecordsForListAsync(
                _connectionString,
                orgId,
                moduleId,
                safetyCommitteeMeetingIds).ConfigureAwait(false);

            foreach (var safetyCommitteeMeeting in safetyCommitteeMeetingList)
            {
                // Meetings without associations get an empty list instead of null, so later
                // readers such as the CSV department column always get a list.
                if (associatedRecordsMap.TryGetValue(safetyCommitteeMeeting.Id, out var modules))
                {
                    safetyCommitteeMeeting.AssociatedModules = modules;
                }
                else
                {
                    safetyCommitteeMeeting.AssociatedModules = new List<AssociatedModuleRecordDto>();
                }
            }
        }

        /// <summary>
        /// Used by the two export methods to resolve the module id by name.
        /// </summary>
        private int GetSafetyCommitteeMeetingModuleId()
        {
            return new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Safety Committee Meeting");
        }

        /// <summary>
        /// Writes the filtered meetings to a CSV file and returns its path; an empty result returns
        /// Fail and no file is made.
        /// </summary>
        public async Task<BaseResponse> ExportSafetyCommitteeMeetingAsync(
            int orgId,
            SafetyCommitteeMeetingFilterParamDto filter)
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

                int moduleId = GetSafetyCommitteeMeetingModuleId();
                int currentUserId = _currentUserDetails.CurentUserId;

                // The helper prepares the filter and is given delegates that load the user's
                // accessible sites and resolve accessible categories, rather than values computed
                // in advance.
                filter = V2ModuleExportHelper.PrepareExportFilter(
                    filter ?? new SafetyCommitteeMeetingFilterParamDto(),
                    () => new IncidentsRepo(_conn).GetUserAccessibleSites(orgId, currentUserId),
                    categoryIds => ResolveAccessibleModuleTypeIds(
                        _connectionString,
                        currentUserId,
                        orgId,
                        moduleId,
                        categoryIds,
                        isV2Module: true));

                // Uses the same repository query as the list method, with the prepared filter.
                var exportData = await _safetyCommitteeMeetingRepo
                    .GetAllSafetyCommitteeMeetingAsync(orgId, filter)
                    .ConfigureAwait(false);

                if (exportData?.SafetyCommitteeMeetingList == null || !exportData.SafetyCommitteeMeetingList.Any())
                {
                    response.Message = "Safety Committee Meeting not found.";
                    return response;
                }

                // Associations are attached before the rows are built because the Department
                // column is resolved from them.
                await AttachAssociatedModulesToSafetyCommitteeMeetingListAsync(
                    orgId,
                    moduleId,
                    exportData.SafetyCommitteeMeetingList).ConfigureAwait(false);

                // Timestamps are converted to the organisation's time zone in place on the DTOs
                // before they are formatted into rows.
                var timeZone = organisationRepo.GetTimeZoneByOrgId(orgId);

                foreach (var m in exportData.SafetyCommitteeMeetingList)
                {
                    m.CreatedOn = TimeConverter.LocalTime(m.CreatedOn, timeZone);
                    m.ModifiedOn = TimeConverter.LocalTime(m.ModifiedOn, timeZone);
                }

                var exportsFolder = V2ModuleExportHelper.GetExportsFolder(
                    ExportsFolderConfigKey,
                    DefaultExportsFolder);

                // Saves the table as CSV in the exports folder under the given file name prefix
                // and returns the stored path.
                var filePath = V2ModuleExportHelper.SaveCsvAndUpload(
                    BuildSafetyCommitteeMeetingDataTable(exportData.SafetyCommitteeMeetingList),
                    "TELMEVO_Safety_Committee_Meeting_",
                    exportsFolder,
                    timeZone);

                response.Status = ResponseStatus.Success;
                response.Data = new BaseResponseData
                {
                    ExportResponse = new ExportResponse
                    {
                        FilePath = filePath
                    }
                };
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(ExportSafetyCommitteeMeetingAsync));
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }

        /// <summary>
        /// Builds an eight-column table of text values, one row per meeting; null text fields
        /// become empty strings.
        /// </summary>
        private static System.Data.DataTable BuildSafetyCommitteeMeetingDataTable(
            List<SafetyCommitteeMeetingResponseDto> records)
        {
            var dataTable = new System.Data.DataTable();
            dataTable.Columns.Add("Safety Committee Meeting UID");
            dataTable.Columns.Add("Created On");
            dataTable.Columns.Add("Modified On");
            dataTable.Columns.Add("Site");
            dataTable.Columns.Add("Department");
            dataTable.Columns.Add("Raised by");
            dataTable.Columns.Add("Category");
            dataTable.Columns.Add("Status");

            foreach (var record in records)
            {
                var row = dataTable.NewRow();
                row["Safety Committee Meeting UID"] = record.Uid ?? string.Empty;
                // Dates use the 12-hour clock with an AM or PM marker, for example "05-Mar-2024
                // 02:30 PM".
                row["Created On"] = record.CreatedOn.ToString("dd-MMM-yyyy hh:mm tt");
                row["Modified On"] = record.ModifiedOn.ToString("dd-MMM-yyyy hh:mm tt");
                row["Site"] = record.SiteName ?? string.Empty;
                // The Department value is worked out by the export helper from the meeting's
                // associated module records.
                row["Department"] = V2ModuleExportHelper.ResolveDepartment(record.AssociatedModules);
                row["Raised by"] = record.InitiatedByName ?? string.Empty;
                row["Category"] = record.CategoryName ?? string.Empty;
                row["Status"] = record.SafetyCommitteeMeetingStatusName ?? string.Empty;
                dataTable.Rows.Add(row);
            }

            return dataTable;
        }

        /// <summary>
        /// Renders one meeting as a PDF through a report template and returns the uploaded file
        /// path; a missing record returns Fail with a not-found error code and HTTP status 404 but
        /// no message.
        /// </summary>
        public async Task<BaseResponse> ExportSafetyCommitteeMeetingPDFAsync(int orgId, int safetyCommitteeMeetingId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                OrganisationRepo organisationRepo = new OrganisationRepo(_conn);
                OrganisationDBO org = await organisationRepo.GetOrgById(orgId).ConfigureAwait(false);
                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                SafetyCommitteeMeetingResponseDto record = await _safetyCommitteeMeetingRepo
                    .GetSafetyCommitteeMeetingDetailsByIdAsync(orgId, safetyCommitteeMeetingId)
                    .ConfigureAwait(false);

                if (record == null)
                {
                    response.ErrorCode = ErrorCode.EntityStateRecordNotFound;
                    response.HttpStatusCode = 404;
                    return response;
                }

                // The timestamps are converted to local time before the metadata is built, so the
                // PDF shows local times.
                string timeZone = organisationRepo.GetTimeZoneByOrgId(orgId);
                record.CreatedOn = TimeConverter.LocalTime(record.CreatedOn, timeZone);
                record.ModifiedOn = TimeConverter.LocalTime(record.ModifiedOn, timeZone);

                // The transition history is fetched as a string and passed to the renderer with
                // the record's checks.
                string transitionHistory = await _safetyCommitteeMeetingRepo
                    .GetSafetyCommitteeMeetingTransitionHistoryAsync(record.Id)
                    .ConfigureAwait(false);

                // The request carries the record, its checks and history, the metadata, and
                // logging callbacks that tag messages with this method's name.
                string filePath = await V2ModuleExportHelper.RenderPdfAndUploadAsync(new V2ModulePdfExportRequest
                {
                    ConnectionString = _connectionString,
                    OrgId = orgId,
                    ModuleId = GetSafetyCommitteeMeetingModuleId(),
                    ModuleKey = "Safety Committee Meeting",
                    RecordId = record.Id,
                    Uid = record.Uid,
                    CategoryId = record.CategoryId,
                    CategoryName = record.CategoryName,
                    Checks = record.Checks,
                    TransitionHistory = transitionHistory,
                    FileNamePrefix = "TELMEVO_Safety_Committee_Meeting_",
                    ExportsFolder = V2ModuleExportHelper.GetExportsFolder(
                        ExportsFolderConfigKey,
                        DefaultExportsFolder),
                    TimeZone = timeZone,
                    Metadata = BuildJsReportMetadata(record, org),
                    LogInfo = msg => LogInfo(msg, null, nameof(ExportSafetyCommitteeMeetingPDFAsync)),
                    LogError = err => LogError(err, null, nameof(ExportSafetyCommitteeMeetingPDFAsync))
                }).ConfigureAwait(false);

                // An empty path from the renderer means no PDF was produced, so Fail is returned.
                if (string.IsNullOrEmpty(filePath))
                {
                    response.Message = "Failed to generate PDF via JsReport template.";
                    return response;
                }

                response.Data = new BaseResponseData
                {
                    ExportResponse = new ExportResponse
                    {
                        FilePath = filePath
                    }
                };
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(ExportSafetyCommitteeMeetingPDFAsync));
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }

            return response;
        }

        /// <summary>
        /// Builds the metadata object for the report template; null text fields become empty
        /// strings, and dates use the "o" round-trip format, for example
        /// "2024-03-05T14:30:00.0000000".
        /// </summary>
        private static JObject BuildJsReportMetadata(
            SafetyCommitteeMeetingResponseDto record,
            OrganisationDBO org)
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
                ["StatusName"] = record.SafetyCommitteeMeetingStatusName ?? string.Empty,
                ["CreatedOn"] = record.CreatedOn.ToString("o"),
                ["ModifiedOn"] = record.ModifiedOn.ToString("o"),
                ["InitiatedBy"] = record.InitiatedBy,
                ["InitiatedByName"] = record.InitiatedByName ?? string.Empty
            };
        }
    }
}

/*
 * Handles create, update, detail read, list, soft delete and CSV or PDF export of PPE Issuance V2
 * records for one organisation, acting for the user in the RequestParams it is built with. Writes
 * follow one path: validate organisation, site and category, resolve the module id by name, and
 * ask EntityStateWorkflowHandler for the initial state or the transition result. They then write
 * the record row, its checks row with the appended action history and list-page projection, an
 * audit entry and the module associations, committing only when each checked step succeeds. Repos
 * built on the shared MySqlConnection use one connection that the write methods open just before
 * BeginTransaction and close in finally. List and export first resolve the accessible sites and
 * categories, then attach associated module records to each returned row.
 */
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Handlers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models.DTOs.PpeIssuanceV2;
using IncidentReporter.DAL.Repositories;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;

namespace IncidentReporter.API.BLL
{
    /// <summary>
    /// One instance holds the caller's identity and a single connection, so each public method acts
    /// for that user; each public method builds a BaseResponse that starts as Fail and is set to
    /// Success only at the end of a full run.
    /// </summary>
    public class PpeIssuanceV2Bll : BaseBLL
    {
        /// <summary>
        /// Source of CurentUserId, used for role lookups, created and modified stamps, audit
        /// entries and accessible-site resolution.
        /// </summary>
        private readonly RequestParams _currentUserDetails;
        /// <summary>
        /// Kept beside _conn because some callees take the string instead of the connection:
        /// UsersRepo for user details, ModuleAssociationHelper list lookups,
        /// ResolveAccessibleModuleTypeIds and the PDF export request.
        /// </summary>
        private readonly string _connectionString;
        /// <summary>
        /// Single connection shared by every repo built on it in this class; the write methods open
        /// it right before BeginTransaction, and their finally blocks close it if it is still open.
        /// </summary>
        private readonly MySqlConnection _conn;
        /// <summary>
        /// Built once on _conn, so the inserts, updates and soft deletes that take a transaction
        /// run on the same connection that transaction was begun on.
        /// </summary>
        private readonly PpeIssuanceV2Repo _ppeIssuanceV2Repo;
        /// <summary>
        /// Passed with DefaultExportsFolder to V2ModuleExportHelper.GetExportsFolder to choose
        /// where the CSV and PDF exports are written.
        /// </summary>
        private const string ExportsFolderConfigKey = "PPE_ISSUANCE_V2_EXPORTS_FOLDER";
        private const string DefaultExportsFolder = "attachments\\ppe-issuance-v2\\exports";

        /// <summary>
        /// Builds a new connection from the string and the PPE repo on top of it; nothing is opened
        /// here, so the first database work happens in a later method call.
        /// </summary>
        public PpeIssuanceV2Bll(string connectionString, RequestParams currentUserDetails)
        {
            _currentUserDetails = currentUserDetails;
            _connectionString = connectionString;
            _conn = new MySqlConnection(connectionString);
            _ppeIssuanceV2Repo = new PpeIssuanceV2Repo(_conn);
        }

        #region Create PPE Issuance V2 (Migrated from V1 sequential flow)
        /// <summary>
        /// Creates a new PPE Issuance V2 record.
        /// State is NOT pre-populated — the caller must pass StartTrigger in the request body.
        /// </summary>
        public async Task<BaseResponse> CreatePpeIssuanceV2Async(int orgId, CreatePpeIssuanceV2RequestDto request)
        {
            // Early returns before the commit keep Fail for validation-style problems, while a
            // missing state type id, a missing short code and any exception set Error instead.
            var response = new BaseResponse(ResponseStatus.Fail);
            // Stays null until BeginTransaction, so the catch block's transaction?.Rollback() does
            // nothing for failures that happen during the lookups before the write phase.
            MySqlTransaction transaction = null;

            try
            {
                if (request == null)
                {
                    response.Message = "Invalid request payload. Missing required fields.";
                    return response;
                }

                // Looked up by module display name on every call; the same id keys the category
                // validation, workflow initialisation, short-code lookup, audit entry and
                // association sync below.
                int moduleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("PPE Issuance V2");

                // Validate input (org, site, ppe issuance type active)
                string validationError = await ValidateCreateInputAsync(request, orgId, moduleId).ConfigureAwait(false);
                // ValidateCreateInputAsync returns null when all checks pass, otherwise the first
                // failing message, which is returned with status Fail.
                if (!string.IsNullOrWhiteSpace(validationError))
                {
                    response.Message = validationError;
                    return response;
                }

                // Validate StartTrigger is provided
                if (string.IsNullOrWhiteSpace(request.StartTrigger))
                {
                    // The trigger is checked only after validation, so a request that fails both
                    // checks reports the validation message rather than this one.
                    response.Message = "Start trigger for record is not found.";
                    return response;
                }

                // Build workflow dimensions from request
                Dictionary<string, List<string>> dimensions = EntityStateWorkflowHandler.GetWorkflowDimensions(request.CategoryId);
                // Get matching roles fro user

                var matchingRoles = new UsersRepo(_conn).GetUserMimetoRoleByUserIdOrgId(_currentUserDetails.CurentUserId, orgId);
                // Role assignments without an MIMETO role id are dropped before being passed to the
                // workflow.
                List<int> userMimetoRoles = matchingRoles.Where(x => x.MimetoRoleId.HasValue).Select(x => x.MimetoRoleId.Value).ToList();

                // Resolve the initial state bound to the start trigger.
                EntityStateWorkflowHandler ppeIssuanceWorkflowHandler = new EntityStateWorkflowHandler();
                // The handler receives the category dimensions, the start trigger name and the
                // user id with its MIMETO role ids; its StateName, StateTypeId and RecordedAction
                // then seed the record, the audit transition and the first action-history entry.
                InitialWorkflowStateResult initWorkflowStateResult = await ppeIssuanceWorkflowHandler.InitializeWorkflowStateAsync(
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

                // On failure the handler's ErrorMessage is returned with status Fail; nothing has
                // been written yet at this point.
                if (!initWorkflowStateResult.IsSuccess)
                {
                    response.Message = initWorkflowStateResult.ErrorMessage;
                    return response;
                }

                string initialState = initWorkflowStateResult.StateName;
                int? stateTypeId = initWorkflowStateResult.StateTypeId;

                // A successful result can still lack a state type id; this is treated as Error
                // because the record below reads stateTypeId.Value.
                if (!stateTypeId.HasValue)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Unable to find any valid initial workflow state for the given organisation and module";
                    return response;
                }

                int currentUserId = _currentUserDetails.CurentUserId;
                // One timestamp is reused for CreatedOn and ModifiedOn on the record and checks
                // rows and for the action entry so they match; the audit entry and transition
                // history read DateTime.UtcNow again.
                DateTime utcNow = DateTime.UtcNow;

                // Get PPE Issuance V2 Type short code — RESOLVED ONCE
                string categoryShortCode = await _ppeIssuanceV2Repo.GetPpeIssuanceV2CategoryShortCodeByIdAsync(orgId, request.CategoryId, moduleId).ConfigureAwait(false);
                // Returned as Error because the category short code is a segment of the generated
                // UID.
                if (string.IsNullOrEmpty(categoryShortCode))
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "PPE Issuance type not found or has no short code.";
                    return response;
                }

                // Resolve organisation details
                OrganisationDBO organisation = await new OrganisationRepo(_conn).GetOrgById(orgId).ConfigureAwait(false);

                // Get location
                LocationDBO location = new IncidentsRepo(_conn).GetLocationByOrgIdAndId(orgId, request.SiteId);

                // Used for UID generation.
                var shortCodes = new PpeIssuanceV2ShortCodesDto
                {
                    OrganisationShortCode = organisation.OrganisationShortCode,
                    SiteShortCode = location?.SiteShortCode,
                    PpeIssuanceV2TypeShortCode = categoryShortCode
                };

                // Generate PPE Issuance UID
                string newPpeIssuanceV2Uid = await GeneratePpeIssuanceV2UidAsync(orgId, shortCodes).ConfigureAwait(false);

	                // The record starts Active with the workflow's initial state and type id and
	                // the current user as both creator and modifier. Its Uid used
	                // organisation.OrganisationShortCode above, which relies on
	                // ValidateCreateInputAsync having already returned early when the organisation
	                // lookup found nothing.
	                PpeIssuanceV2Dbo newPpeIssuanceV2 = new PpeIssuanceV2Dbo
	                {
	                    Uid = newPpeIssuanceV2Uid,
	                    OrganisationId = orgId,
	                    SiteId = request.SiteId,
	                    CategoryId = request.CategoryId,
	                    PpeIssuanceV2State = initialState,
	                    PpeIssuanceV2StateTypeId = stateTypeId.Value,
	                    CreatedOn = utcNow,
	                    ModifiedOn = utcNow,
	                    CreatedBy = currentUserId,
	                    ModifiedBy = currentUserId,
	                    Status = RecordStatus.Active
	                };

                // User details come from a UsersRepo built on the connection string; DisplayName
                // and Photo are read with ?. so a missing account leaves those audit and history
                // fields null.
                var userAccount = await new UsersRepo(_connectionString).GetUserDetailsAsync(_currentUserDetails.CurentUserId, orgId);

                // Only the first MIMETO role is stored on the audit transition; with no roles it
                // is null.
                var roleId = userMimetoRoles.Count > 0 ? userMimetoRoles.First() : (int?)null;

                // Resolve location (GPS) from checks for audit tracking
                var locationJson = GeoHelper.ExtractLocationFromChecks(request.Checks);

                // Captures the creator's name, photo, first role and the GPS JSON taken from the
                // checks; the workflow's own recorded trigger goes to the action-history entry
                // instead, and WorkflowStateId is left null.
                var transitionHistory = new AuditLogTransitionHistoryDbo()
                {
                    StateName = initialState,
                    WorkflowStateId = null,
                    StateTypeId = stateTypeId,
                    Trigger = "Create",    // Explicit trigger for creation audit
                    UserId = _currentUserDetails.CurentUserId,
                    UserName = userAccount?.DisplayName,
                    UserMimetoRoleId = roleId,
                    TransitionedAt = DateTime.UtcNow,
                    CreatedByPicture = userAccount?.Photo,
                    Location = locationJson //JSON saved as jtoken (resolved from checks)
                };

	                // Opened only now, after every lookup and the UID generation, so the
	                // transaction spans just the writes that follow.
	                _conn.Open();
	                transaction = _conn.BeginTransaction();

	                // 1. Insert PPE Issuance V2 record
	                int ppeIssuanceV2Id = await _ppeIssuanceV2Repo.InsertPpeIssuanceV2Async(newPpeIssuanceV2, transaction).ConfigureAwait(false);

	                // A non-positive id means the insert produced no row; the transaction is
	                // rolled back and the method returns Fail.
	                if (ppeIssuanceV2Id <= 0)
	                {
	                    transaction.Rollback();
	                    response.Message = "Failed to create PPE Issuance.";
	                    return response;
	                }

	                // 2. Insert checks (if any) together with server-generated action history
	                if (request.Checks != null)
	                {
	                    // Stored compact, without indentation.
	                    string checksJson = request.Checks.ToString(Formatting.None);

	                    // Fields are copied from the workflow's RecordedAction; if the handler
	                    // recorded none, those copied fields are null, but the entry still carries
	                    // the user, state and timestamp.
	                    var actionEntry = new ActionCheckEntryDto
	                    {
	                        UserId = currentUserId,
	                        UserName = userAccount?.DisplayName,
	                        StateName = initialState,
	                        DynamicActor = initWorkflowStateResult.RecordedAction?.DynamicActorKey,
	                        TimestampUtc = utcNow,
	                        ActionType = initWorkflowStateResult.RecordedAction?.ActionType,
	                        TransitionId = initWorkflowStateResult.RecordedAction?.TransitionId,
	                        Trigger = initWorkflowStateResult.RecordedAction?.Trigger,
	                        MatchedRuleId = initWorkflowStateResult.RecordedAction?.MatchedRuleId,
	                        StageOrder = initWorkflowStateResult.RecordedAction?.StageOrder,
	                        IsFinalizingAction = initWorkflowStateResult.RecordedAction?.IsFinalizingAction,
	                        GroupKey = initWorkflowStateResult.RecordedAction?.GroupKey,
	                        Comments = initWorkflowStateResult.RecordedAction?.Comments,
	                        ActedOn = initWorkflowStateResult.RecordedAction?.ActedOn
	                    };
	                    // With no existing history the helper builds the action list starting from
	                    // this entry; no actor context is passed at creation.
	                    string actionChecksJson = ActionChecksHelper.AppendAction(
	                        existingActionChecksJson: null, // first action — history is seeded with this entry
	                        requestChecks: request.Checks,
	                        actorContext: null,
	                        entry: actionEntry);

	                    // Extract ListPageChecks and persist a pre-filtered structure so list endpoints can read it directly.
	                    string listPageChecksJson = IncidentReporter.API.Helpers.ListPageChecksHelper.BuildListPageChecksJson(request.Checks);

	                    // Checks, action history and list-page JSON share one child row keyed by
	                    // the new record id; when request.Checks is null this row is not written
	                    // at all.
	                    var ppeIssuanceV2Checks = new PpeIssuanceV2ChecksDbo
	                    {
	                        PpeIssuanceV2Id = ppeIssuanceV2Id,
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
	                    // Only an exception from this insert stops the create here, which reaches
	                    // the rollback in the catch block.
	                    await _ppeIssuanceV2Repo.InsertPpeIssuanceV2ChecksAsync(ppeIssuanceV2Checks, transaction).ConfigureAwait(false);
	                }

                // 3. Log audit entry
                var auditLogEntry = new AuditLogRecordsDbo
                {
                    ModuleId = moduleId,
                    EntityId = ppeIssuanceV2Id,
                    OrganisationId = orgId,
                    OldValue = null,
                    NewValue = new AuditLogPpeIssuanceV2Dbo
                    {
                        Checks = request.Checks
                    },
                    CreatedBy = _currentUserDetails.CurentUserId,
                    CreatedByName = userAccount?.DisplayName,
                    CreatedOn = DateTime.UtcNow,
                    TransitionHistoryData = transitionHistory
                };
                // The audit entry has no old value and the request checks as its new value, and it
                // carries the Create transition history built above.
                await new AuditLogHistoryRepo(_conn)
                    .InsertAuditLogRecordAsync(auditLogEntry).ConfigureAwait(false);

                // 4. Extract and sync associated modules
                bool associationSynced = await ModuleAssociationHelper.SyncAssociationsAsync(
                    _conn, transaction, orgId, moduleId, ppeIssuanceV2Id,
                    request.CategoryId, request.Checks, currentUserId, isUpdate: false).ConfigureAwait(false);
                // SyncAssociationsAsync runs on the same connection and transaction with isUpdate
                // false; a false result rolls back the record and checks rows written above.
                if (!associationSynced)
                {
                    transaction.Rollback();
                    response.Message = "Failed to sync module associations.";
                    return response;
                }

                // Reached only after the record insert, the checks insert and the association sync
                // all went through.
                transaction.Commit();

                response.Status = ResponseStatus.Success;
                response.Message = "PPE Issuance created successfully.";
                // Only the new numeric id is returned; the generated UID is not part of the
                // response.
                response.Data = new { PpeIssuanceV2Id = ppeIssuanceV2Id };
            }
            catch (Exception ex)
            {
                // Rolls back only if BeginTransaction was reached; failures before that point have
                // written nothing through the transaction.
                transaction?.Rollback();
                LogError(ex, null, "CreatePpeIssuanceV2Async");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            finally
            {
                // Runs on every exit, including early returns after BeginTransaction, so the
                // shared connection is closed again before the next method opens it.
                if (_conn.State == ConnectionState.Open)
                {
                    _conn.Close();
                }
            }

            return response;
        }
        #endregion

        #region Update PPE Issuance V2 (Migrated from V1 flat-level update)
        /// <summary>
        /// Applies a workflow trigger to an existing record and saves its new site, category and
        /// checks. The transition runs before any write and its outcome decides the stored state;
        /// the audit entry is inserted next, and only then is the transaction opened for the record
        /// update, checks update and association sync.
        /// </summary>
        public async Task<BaseResponse> UpdatePpeIssuanceV2Async(int orgId, int ppeIssuanceV2Id, UpdatePpeIssuanceV2RequestDto request)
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

                OrganisationDBO organisation = await new OrganisationRepo(_conn).GetOrgById(orgId).ConfigureAwait(false);
                // The organisation is checked here and again inside ValidateUpdateInputAsync.
                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                // Fetch existing record
                PpeIssuanceV2Dbo existingPpeIssuanceV2 = await _ppeIssuanceV2Repo.GetPpeIssuanceV2ByIdRecordAsync(orgId, ppeIssuanceV2Id).ConfigureAwait(false);
                int moduleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("PPE Issuance V2");
                // The record is fetched with orgId as well as its id; a null result returns Fail
                // before any workflow call.
                if (existingPpeIssuanceV2 == null)
                {
                    response.Message = "PPE Issuance not found.";
                    return response;
                }

                // Validate update inputs
                string validationError = await ValidateUpdateInputAsync(request, orgId, moduleId).ConfigureAwait(false);
                // Same contract as in create: null means valid, otherwise the first failing
                // message is returned with Fail.
                if (!string.IsNullOrWhiteSpace(validationError))
                {
                    response.Message = validationError;
                    return response;
                }

                // Build workflow dimensions from request
                Dictionary<string, List<string>> dimensions = EntityStateWorkflowHandler.GetWorkflowDimensions(request.CategoryId);

                // Checks 
                PpeIssuanceV2ChecksDbo oldChecks = await _ppeIssuanceV2Repo.GetPpeIssuanceV2ChecksAsync(ppeIssuanceV2Id);
                // Prior actions are read from the stored checks row and passed to the transition
                // call; with no checks row, oldChecks is null and null is passed to
                // ExtractActionsTaken.
                var actionsTaken = ActionChecksHelper.ExtractActionsTaken(oldChecks?.ActionChecks);

                // Get matching roles
                var userMimetoRoles = new UsersRepo(_conn).GetUserMimetoRoleByUserIdOrgId(_currentUserDetails.CurentUserId, orgId).Where(x => x.MimetoRoleId.HasValue).Select(x => x.MimetoRoleId.Value).ToList();

                // Execute Workflow Transition
                EntityStateTransitionResponseDto transitionResult = await new EntityStateWorkflowHandler().ExecuteWorkflowTransitionAsync(
                    orgId,
                    moduleId,
                    existingPpeIssuanceV2.Id,
                    existingPpeIssuanceV2.PpeIssuanceV2State,
                    _currentUserDetails.CurentUserId,
                    userMimetoRoles,
                    existingPpeIssuanceV2.CreatedBy,
                    request.Trigger,
                    request.Comments,			
                    response,
                    actionsTaken,
                    dimensions,
                    request.ActorContext
                ).ConfigureAwait(false);

                // The same response object was handed to ExecuteWorkflowTransitionAsync, so on
                // failure it is returned exactly as that call left it.
                if (!transitionResult.IsSuccess) return response;

                // Verify if entity state is changed so return new state
                bool isEntityStateChanged = transitionResult.IsEntityStateChanged;
                // NewState and NewStateTypeId are read first as defaults; the outcome checks below
                // may replace them.
                string newEntityState = transitionResult.NewState;
                int? newStateTypeId = transitionResult.NewStateTypeId;
                // Copied to response.NextUiScreen only on a successful save.
                string nextUiScreen = transitionResult.NextUiScreen;
                // A refused transition (AlreadyRecorded) overrides any state values that were read above.
                if (transitionResult.Outcome == TransitionOutcome.AlreadyRecorded)
                {
                    // AlreadyRecorded returns Error with the result's message before anything is
                    // written.
                    response.Message = transitionResult.ErrorMessage;
                    response.Status = ResponseStatus.Error;
                    return response;
                }
                // For a move to the new state, or a final rejection, the result's
                // NewState is used. This restates the values already read above.
                if (transitionResult.Outcome == TransitionOutcome.StateAdvanced
                    || transitionResult.Outcome == TransitionOutcome.RejectedFinal)
                {
                    newEntityState = transitionResult.NewState;
                    newStateTypeId = transitionResult.NewStateTypeId;
                }
                else if (transitionResult.Outcome == TransitionOutcome.ApprovalRecorded)
                {
                    // Mid-chain action — use the recorded stage's intermediate state.
                    newEntityState = transitionResult.ApprovalProgress?.IntermediateState;
                    // When ApprovalProgress is null both values become null; if the result also
                    // reports a state change, the guard below returns Error.
                    newStateTypeId = transitionResult.ApprovalProgress?.IntermediateStateTypeId;
                }

                // Guards the newStateTypeId.Value read below: a changed state must come with a
                // type id. When the state is unchanged a null type id is allowed, because the
                // existing state and type id are kept.
                if (isEntityStateChanged && newStateTypeId == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "An unexpected error occurred.";
                    return response;
                }

                int currentUserId = _currentUserDetails.CurentUserId;
                DateTime utcNow = DateTime.UtcNow;

	                // Site and category always come from the request, while Id, Uid, organisation,
	                // creator, CreatedOn and Status are copied from the existing record.
	                PpeIssuanceV2Dbo ppeIssuanceV2ToUpdate = new PpeIssuanceV2Dbo
	                {
	                    Id = existingPpeIssuanceV2.Id,
	                    Uid = existingPpeIssuanceV2.Uid,
	                    OrganisationId = existingPpeIssuanceV2.OrganisationId,
	                    SiteId = request.SiteId,
	                    CategoryId = request.CategoryId,
	                    PpeIssuanceV2State = isEntityStateChanged ? newEntityState : existingPpeIssuanceV2.PpeIssuanceV2State,
	                    PpeIssuanceV2StateTypeId = isEntityStateChanged ? newStateTypeId.Value : existingPpeIssuanceV2.PpeIssuanceV2StateTypeId,
	                    CreatedOn = existingPpeIssuanceV2.CreatedOn,
	                    ModifiedOn = utcNow,
	                    CreatedBy = existingPpeIssuanceV2.CreatedBy,
	                    ModifiedBy = currentUserId,
	                    Status = existingPpeIssuanceV2.Status
	                };
	                // Initialize attachedFiles as an empty JArray and fetch section files for audit.
	                JArray attachedFiles = new JArray();
	                // Only the Sections array is scanned; if request.Checks is null or has no
	                // Sections array, attachedFiles stays an empty array.
	                if (request.Checks?["Sections"] is JArray sections)
	                {
	                    foreach (JObject section in sections)
	                    {
	                        //Make a statement to check the sectionType is comment and assign section files to attachedFiles
	                        var sectionType = section["SectionType"]?.ToString();
	                        // Section types match regardless of case, and when several comment
	                        // sections exist the SectionFiles of the last one are kept.
	                        if (string.Equals(sectionType, "comment", StringComparison.OrdinalIgnoreCase))
	                        {
	                            attachedFiles = section["SectionFiles"] as JArray;
	                        }
	                    }
	                }

	                // Resolve user details for captured human action
                    var userAccount = await new UsersRepo(_connectionString).GetUserDetailsAsync(_currentUserDetails.CurentUserId, orgId);

	                // Transition History	
	                int? roleId = userMimetoRoles.Count > 0 ? userMimetoRoles.First() : (int?)null;

                    // Resolve location (GPS) from checks for audit tracking
                    var locationJson = GeoHelper.ExtractLocationFromChecks(request.Checks);

	                // Unlike the create audit, this transition records request.Trigger and the
	                // comment-section files; StateName and StateTypeId hold the outcome-resolved
	                // values even when the stored state was kept.
	                var transitionHistory = new AuditLogTransitionHistoryDbo()
	                {
	                    StateName = newEntityState,
	                    WorkflowStateId = null,
	                    StateTypeId = newStateTypeId,
	                    Trigger = request.Trigger,
	                    UserId = _currentUserDetails.CurentUserId,
	                    UserName = userAccount?.DisplayName,
	                    UserMimetoRoleId = roleId,
	                    TransitionedAt = DateTime.UtcNow,
	                    CreatedByPicture = userAccount?.Photo,
	                    SectionFiles = attachedFiles,
	                    Location = locationJson //JSON saved as JToken (resolved from checks)
	                };

                // Audit fields in AuditLogRecordsDbo are union of all modules.
                AuditLogPpeIssuanceV2Dbo oldAuditLogPpeIssuanceV2 = new AuditLogPpeIssuanceV2Dbo
                {
	                    Checks = oldChecks?.Checks != null ? JsonConvert.DeserializeObject<JToken>(oldChecks.Checks) : null
	                };

	                // The old value is the stored checks parsed back into a JToken, or null when
	                // no checks row existed, and the new value is the request checks, so the audit
	                // shows both before and after.
	                AuditLogRecordsDbo auditLogEntry = new AuditLogRecordsDbo
	                {
	                    ModuleId = moduleId,
                    EntityId = ppeIssuanceV2Id,
                    OrganisationId = orgId,
                    OldValue = oldAuditLogPpeIssuanceV2,
                    NewValue = new AuditLogPpeIssuanceV2Dbo
                    {
                        Checks = request.Checks
                    },
                    CreatedBy = _currentUserDetails.CurentUserId,
                    CreatedByName = userAccount?.DisplayName,
                    CreatedOn = DateTime.UtcNow,
                    TransitionHistoryData = transitionHistory
                };
	                // Written before the transaction below begins.
	                await new AuditLogHistoryRepo(_conn)
	                    .InsertAuditLogRecordAsync(auditLogEntry).ConfigureAwait(false);

                // Server-generated action history
                var actionLogState = string.IsNullOrWhiteSpace(newEntityState) ? existingPpeIssuanceV2.PpeIssuanceV2State : newEntityState;
                // actionLogState falls back to the existing state when the resolved state is
                // blank, so the history entry always names a state.
                var actionEntry = new ActionCheckEntryDto
                {
                    UserId = currentUserId,
                    UserName = userAccount?.DisplayName,
                    StateName = actionLogState,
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
                // Appends this entry to the stored history, which is null when there was no checks
                // row, passing the request checks and the client's ActorContext along.
                string actionChecksJson = ActionChecksHelper.AppendAction(
                    existingActionChecksJson: oldChecks?.ActionChecks,
                    requestChecks: request.Checks,
                    actorContext: request.ActorContext,
                    entry: actionEntry);

                // Extract ListPageChecks and persist a pre-filtered structure so list endpoints can read it directly.
                string listPageChecksJson = IncidentReporter.API.Helpers.ListPageChecksHelper.BuildListPageChecksJson(request.Checks);

	                // Opened only after the transition, audit and JSON work above, so the
	                // transaction covers the record update, the checks update and the association
	                // sync.
	                _conn.Open();
	                transaction = _conn.BeginTransaction();

	                // 1-3.
	                int updatePpeIssuanceV2Result = await _ppeIssuanceV2Repo.UpdatePpeIssuanceV2Async(ppeIssuanceV2ToUpdate, transaction).ConfigureAwait(false);
	                // A non-positive result means no row was updated; the transaction is rolled
	                // back and Fail is returned.
	                if (updatePpeIssuanceV2Result <= 0)
	                {
	                    transaction.Rollback();
	                    response.Message = "Failed to update PPE Issuance.";
	                    return response;
	                }

	                // When request.Checks is null the stored checks row and its action history
	                // stay as they were, even though an action entry was built above.
	                if (request.Checks != null)
	                {
	                    string checksJson = request.Checks.ToString(Formatting.None);
	                    // The checks row gets the new checks, the merged action history and the
	                    // rebuilt list-page JSON.
	                    PpeIssuanceV2ChecksDbo ppeIssuanceV2Checks = new PpeIssuanceV2ChecksDbo
	                    {
	                        PpeIssuanceV2Id = ppeIssuanceV2Id,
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
	                    await _ppeIssuanceV2Repo.UpdatePpeIssuanceV2ChecksAsync(ppeIssuanceV2Checks, transaction).ConfigureAwait(false);
                }

                // 4. Extract and sync associated modules
                bool associationSynced = await ModuleAssociationHelper.SyncAssociationsAsync(
                    _conn, transaction, orgId, moduleId, ppeIssuanceV2Id,
                    request.CategoryId, request.Checks, currentUserId,
                    isUpdate: true).ConfigureAwait(false);
                // Same sync as in create but with isUpdate true; a false result rolls back both
                // updates made above.
                if (!associationSynced)
                {
                    transaction.Rollback();
                    response.Message = "Failed to sync module associations.";
                    return response;
                }

                transaction.Commit();

                response.Status = ResponseStatus.Success;
                response.Message = "PPE Issuance updated successfully.";
                response.Data = new { ppeIssuanceV2Id = ppeIssuanceV2Id };
                // Passes on the screen named by the transition result.
                response.NextUiScreen = nextUiScreen;
            }
            catch (Exception ex)
            {
                transaction?.Rollback();
                LogError(ex, null, "UpdatePpeIssuanceV2Async");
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
        #endregion


        #region Get PPE Issuance V2 Details By Id
        /// <summary>
        /// Checks the organisation first so an unknown org gets its own message, then returns the
        /// repo's detail DTO unchanged as Data.
        /// </summary>
        public async Task<BaseResponse> GetPpeIssuanceV2DetailsByIdAsync(int orgId, int ppeIssuanceV2Id)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                var organisationRepo = new OrganisationRepo(_conn);
                OrganisationDBO organisation = await organisationRepo.GetOrgById(orgId).ConfigureAwait(false);
                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                // Fetched by orgId and id; a null result gives Fail with a not-found message.
                PpeIssuanceV2ResponseDto ppeIssuanceV2 = await _ppeIssuanceV2Repo.GetPpeIssuanceV2DetailsByIdAsync(orgId, ppeIssuanceV2Id).ConfigureAwait(false);
                if (ppeIssuanceV2 == null)
                {
                    response.Message = "PPE Issuance not found.";
                    return response;
                }

	                response.Status = ResponseStatus.Success;
	                response.Data = ppeIssuanceV2;
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetPpeIssuanceV2DetailsByIdAsync");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }
        #endregion


        #region Get All PPE Issuance V2 List
        public async Task<BaseResponse> GetAllPpeIssuanceV2(int orgId, PpeIssuanceV2FilterParamDto filter)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                OrganisationDBO organisation = await new OrganisationRepo(_conn).GetOrgById(orgId).ConfigureAwait(false);
                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                // A null filter becomes an empty one so the steps below can assign to its
                // properties.
                if (filter == null)
                {
                    filter = new PpeIssuanceV2FilterParamDto();
                }

                // MAX_PAGE_LIMIT from app settings caps the page size: with a cap of 100, a
                // request for 500 rows becomes 100.
                int maxPageLimit = Convert.ToInt32(ConfigurationManager.AppSettings["MAX_PAGE_LIMIT"]);
                filter.PageLimit = filter.PageLimit > maxPageLimit ? maxPageLimit : filter.PageLimit;

                // After this PageNumber holds a row offset, not a page number: PageLimit 20 and
                // page 3 give (3 - 1) * 20 = 40, and a missing or non-positive page counts as page
                // 1. With PageLimit 0 or less the conversion is skipped.
                if (filter.PageLimit > 0)
                {
                    int pageNumber = filter.PageNumber.HasValue && filter.PageNumber > 0 ? filter.PageNumber.Value : 1;
                    filter.PageNumber = (pageNumber - 1) * filter.PageLimit;
                }

                // No requested sites means every site the user can access, as returned by
                // GetUserAccessibleSites.
                if (filter.SiteIds == null || !filter.SiteIds.Any())
                {
                    filter.SiteIds = new IncidentsRepo(_conn).GetUserAccessibleSites(orgId, _currentUserDetails.CurentUserId);
                }

                // PPE Issuance V2 module id — used for the category permission check
                // and the pending-with-me lookup that follows.
                var enforcementRepo = new TaltetorRepo(_conn);
                int moduleId = enforcementRepo.GetMimetoModuleIdByModuleName("PPE Issuance V2");

                // The requested categories are narrowed to those this user may access for the
                // module, and the result replaces filter.CategoryIds.
                filter.CategoryIds = ResolveAccessibleModuleTypeIds(
                    _connectionString,
                    _currentUserDetails.CurentUserId,
                    orgId,
                    moduleId,
                    filter.CategoryIds,
                    isV2Module: true);

                // My Tasks: pending-with-me lookup (falls back to -1 so the filter
                // returns zero rows when the user has no pending records).
                if (filter.ShowPendingWithMe)
                {
                    var currentUserId = _currentUserDetails.CurentUserId;
                    List<int> ppeIssuanceV2PendingWithMeIds = _ppeIssuanceV2Repo
                        .GetPendingWithMePpeIssuanceV2Ids(orgId, moduleId, currentUserId);
                    filter.PendingWithMeIds = ppeIssuanceV2PendingWithMeIds.Any()
                        ? ppeIssuanceV2PendingWithMeIds
                        : new List<int> { -1 };
                }

                PpeIssuanceV2ListResponseDto ppeIssuanceV2List = await _ppeIssuanceV2Repo.GetAllPpeIssuanceV2Async(orgId, filter).ConfigureAwait(false);

                // Pre-process ActionChecks/ListPageChecks BEFORE serializing the response.
                ActionChecksHelper.NormalizeActionChecksOnList(ppeIssuanceV2List?.PpeIssuanceV2List, x => x.ActionChecks, (x, v) => x.ActionChecks = v);
                // Both normalisers run on the raw rows before modules are attached; the ?. passes
                // null when the repo returned no list object.
                ListPageChecksHelper.NormalizeListPageChecksOnList(ppeIssuanceV2List?.PpeIssuanceV2List, x => x.ListPageChecks, (x, v) => x.ListPageChecks = v);

                // Skipped for a null or empty list; otherwise every row ends up with a non-null
                // AssociatedModules.
                await AttachAssociatedModulesToPpeIssuanceV2ListAsync(orgId, moduleId, ppeIssuanceV2List?.PpeIssuanceV2List)
                    .ConfigureAwait(false);

                response.Status = ResponseStatus.Success;
                response.Data = ppeIssuanceV2List;
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetAllPpeIssuanceV2");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }

        #endregion

        #region Delete PPE Issuance V2
        /// <summary>
        /// Soft deletes a PPE Issuance V2 and its cached checks for a specific organisation.
        /// </summary>
        public async Task<BaseResponse> DeletePpeIssuanceV2Async(int orgId, int ppeIssuanceV2Id)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction transaction = null;

            try
            {
                OrganisationDBO organisation = await new OrganisationRepo(_conn).GetOrgById(orgId).ConfigureAwait(false);
                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                // Existence is checked before the transaction; the soft delete below can still
                // report false, which is rolled back and reported as not found.
                PpeIssuanceV2Dbo ppeIssuanceV2 = await _ppeIssuanceV2Repo.GetPpeIssuanceV2ByIdRecordAsync(orgId, ppeIssuanceV2Id).ConfigureAwait(false);
                if (ppeIssuanceV2 == null)
                {
                    response.Message = "PPE Issuance not found.";
                    return response;
                }

                int currentUserId = _currentUserDetails.CurentUserId;

                _conn.Open();
                transaction = _conn.BeginTransaction();

                // The parent row is marked deleted first, then its checks rows, both in one
                // transaction, so an exception in the second step rolls back the first.
                bool parentDeleted = await _ppeIssuanceV2Repo.SoftDeletePpeIssuanceV2Async(
                    orgId, ppeIssuanceV2Id, currentUserId, transaction).ConfigureAwait(false);

                if (!parentDeleted)
                {
                    transaction.Rollback();
                    response.Message = "PPE Issuance not found.";
                    return response;
                }

                // Cascade soft delete to child checks table
                await _ppeIssuanceV2Repo.SoftDeletePpeIssuanceV2ChecksByPpeIssuanceV2IdAsync(
                    ppeIssuanceV2Id, currentUserId, transaction).ConfigureAwait(false);

                transaction.Commit();

                response.Status = ResponseStatus.Success;
                response.Message = "PPE Issuance deleted successfully.";
            }
            catch (Exception ex)
            {
                transaction?.Rollback();
                LogError(ex, null, "DeletePpeIssuanceV2Async");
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
        #endregion

        #region Helper Methods
        
        /// <summary>
        /// Generates a sequential PPE Issuance UID: ORG_SHORT_CODE/SITE_SHORT_CODE/CATEGORY_SHORT_CODE/26/00001
        /// </summary>
        private async Task<string> GeneratePpeIssuanceV2UidAsync(int orgId, PpeIssuanceV2ShortCodesDto shortCodes)
        {
            // Organisation preferences (lookup via page flags)
            OrganisationPreferences settings = await new OrganisationRepo(_conn).GetOrganisationPreferences(orgId).ConfigureAwait(false);
            // PageFlags holds a JSON array of objects; the first object that has the
            // PpeIssuanceV2UIDFormatOptions key supplies the format, and its absence throws, which
            // the create catch turns into Error.
            var uidSettings = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(settings.PageFlags);
            var ppeIssuanceUIDFormatOptions = uidSettings.FirstOrDefault(p => p.ContainsKey("PpeIssuanceV2UIDFormatOptions"));

            if (ppeIssuanceUIDFormatOptions == null)
                throw new InvalidOperationException("PpeIssuanceV2UIDFormatOptions not found in PageFlags.");

            // The value must be a JObject to be mapped onto InspectionUIDFormatOptions; any other
            // shape gives null here and the method throws.
            var uidFormatOptions = (ppeIssuanceUIDFormatOptions["PpeIssuanceV2UIDFormatOptions"] as JObject)?.ToObject<InspectionUIDFormatOptions>();
            if (uidFormatOptions == null || uidFormatOptions.Attributes == null || !uidFormatOptions.Attributes.Any())
                throw new InvalidOperationException("Invalid PPE Issuance UID format configuration.");

            // Separator defaults to a slash and OptionalAttributes to an empty list.
            string separator = uidFormatOptions.Separator ?? "/";
            var optional = uidFormatOptions.OptionalAttributes ?? new List<string>();
            var parts = new List<string>();

            foreach (var attr in uidFormatOptions.Attributes)
            {
                // A site segment is dropped only when SiteShortCode is listed as optional and the
                // location has no code; otherwise a missing site code adds an empty segment. A
                // type segment is dropped whenever the type code is empty.
                if (optional.Contains(attr) && attr == "SiteShortCode" && string.IsNullOrEmpty(shortCodes.SiteShortCode)) continue;
                if (attr == "PpeIssuanceV2TypeShortCode" && string.IsNullOrEmpty(shortCodes.PpeIssuanceV2TypeShortCode)) continue;

                switch (attr)
                {
                    // Adds nothing here: the serial is always appended as the last segment below,
                    // wherever this attribute sits in the list.
                    case "FiveDigitSerialNumber":
                        break;
                    case "OrganisationShortCode":
                        parts.Add(shortCodes.OrganisationShortCode);
                        break;
                    case "SiteShortCode":
                        parts.Add(shortCodes.SiteShortCode);
                        break;
                    case "PpeIssuanceV2TypeShortCode":
                        parts.Add(shortCodes.PpeIssuanceV2TypeShortCode);
                        break;
                    case "CurrentYear":
                        // Last two digits of the four-digit UTC year.
                        parts.Add(DateTime.UtcNow.Year.ToString().Substring(2));
                        break;
                    case "PpeIssuanceV2_SSC":
                        parts.Add("PPE");
                        break;
                    default:
                        // Any attribute not handled above stops UID generation with an exception.
                        throw new InvalidOperationException($"Unknown PPE Issuance UID attribute: {attr}.");
                }
            }

            // Example: attributes OrganisationShortCode, SiteShortCode, PpeIssuanceV2TypeShortCode
            // and FiveDigitSerialNumber with codes ORG, S1 and GLV give the basePrefix ORG/S1/GLV.
            string basePrefix = string.Join(separator, parts);
            var existingUids = await _ppeIssuanceV2Repo.GetExistingPpeIssuanceV2UidsAsync(orgId).ConfigureAwait(false);
            var usedSerialNumbers = new List<int>();

            // Only UIDs starting with basePrefix plus separator count, and their remainder must
            // parse as an integer. With ORG/S1/GLV/00007 and ORG/S1/GLV/00012 stored, the used
            // serials are 7 and 12; ORG/S2/GLV/00050 does not match, and a remainder such as
            // 00003/X fails to parse and is ignored.
            foreach (var uid in existingUids)
            {
                if (uid.StartsWith(basePrefix + separator))
                {
                    if (int.TryParse(uid.Substring((basePrefix + separator).Length), out int value))
                        usedSerialNumbers.Add(value);
                }
            }

            const int startSerial = 1;
            // The next serial is the highest used value plus one, so gaps are not reused: with 7
            // and 12 used the next is 13, and with none it is 1.
            int nextSerial = usedSerialNumbers.Any() ? usedSerialNumbers.Max() + 1 : startSerial;

            // D5 left-pads to five digits, so 13 becomes 00013 and the example UID is
            // ORG/S1/GLV/00013; a serial of 100000 or more keeps all its digits.
            parts.Add(nextSerial.ToString("D5"));
            return string.Join(separator, parts);
        }

        /// <summary>
        /// Returns the first failing check as a message, or null when all pass: organisation and
        /// site first, then a positive CategoryId, then the repo's category check for this org and
        /// module.
        /// </summary>
        private async Task<string> ValidateCreateInputAsync(CreatePpeIssuanceV2RequestDto request, int orgId, int moduleId)
        {
            string orgSiteValidationError = await ValidateOrganisationAndSiteAsync(orgId, request.SiteId).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(orgSiteValidationError)) return orgSiteValidationError;

            if (request.CategoryId <= 0) return "At least one PPE Issuance type is required.";

            bool isValidType = await _ppeIssuanceV2Repo.IsValidPpeIssuanceV2CategoryIdAsync(orgId, request.CategoryId, moduleId).ConfigureAwait(false);
            if (!isValidType) return "One or more PPE Issuance type ids are invalid.";

            return null;
        }

        /// <summary>
        /// Runs the same checks, in the same order, as ValidateCreateInputAsync, on the update
        /// request.
        /// </summary>
        private async Task<string> ValidateUpdateInputAsync(UpdatePpeIssuanceV2RequestDto request, int orgId, int moduleId)
        {
            string orgSiteValidationError = await ValidateOrganisationAndSiteAsync(orgId, request.SiteId).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(orgSiteValidationError)) return orgSiteValidationError;

            if (request.CategoryId <= 0) return "At least one PPE Issuance type is required.";

            bool isValidType = await _ppeIssuanceV2Repo.IsValidPpeIssuanceV2CategoryIdAsync(orgId, request.CategoryId, moduleId).ConfigureAwait(false);
            if (!isValidType) return "One or more PPE Issuance type ids are invalid.";

            return null;
        }

        /// <summary>
        /// Returns the organisation message when GetOrgById finds nothing, the site message when
        /// the location lookup for this org and site id finds nothing, and null otherwise.
        /// </summary>
        private async Task<string> ValidateOrganisationAndSiteAsync(int orgId, int siteId)
        {
            OrganisationDBO organisation = await new OrganisationRepo(_conn).GetOrgById(orgId).ConfigureAwait(false);
            if (organisation == null) return "No Organisation found for given orgId";

            LocationDBO location = new IncidentsRepo(_conn).GetLocationByOrgIdAndId(orgId, siteId);
            if (location == null) return "Site not found or inactive for given site Id";

            return null;
        }

        /// <summary>
        /// Fetches the associations for all listed ids in one call and gives each record its list,
        /// or an empty list when the map has no entry for its id.
        /// </summary>
        private async Task AttachAssociatedModulesToPpeIssuanceV2ListAsync(
            int orgId, int moduleId, List<PpeIssuanceV2ResponseDto> ppeIssuanceV2List)
        {
            if (ppeIssuanceV2List == null || !ppeIssuanceV2List.Any())
                return;

            List<int> ppeIssuanceV2Ids = ppeIssuanceV2List.Select(i => i.Id).ToList();
            var associationsMap = await ModuleAssociationHelper.GetAssociatedRecordsForListAsync(
                _connectionString, orgId, moduleId, ppeIssuanceV2Ids, true).ConfigureAwait(false);

            foreach (var record in ppeIssuanceV2List)
            {
                if (associationsMap.TryGetValue(record.Id, out var modules))
                {
                    record.AssociatedModules = modules;
                }
                else
                {
                    record.AssociatedModules = new List<AssociatedModuleRecordDto>();
                }
            }
        }

        /// <summary>
        /// Resolves the module id by name, the same lookup that create, update and list perform
        /// inline.
        /// </summary>
        private int GetPpeIssuanceV2ModuleId()
        {
            return new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("PPE Issuance V2");
        }

        /// <summary>
        /// Exports a PPE Issuance V2 list to CSV format.
        /// </summary>
        public async Task<BaseResponse> ExportPpeIssuanceV2Async(int orgId, PpeIssuanceV2FilterParamDto filter)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                var organisationRepo = new OrganisationRepo(_conn);
                OrganisationDBO organisation = await organisationRepo.GetOrgById(orgId).ConfigureAwait(false);
                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                // Needed for the category access check and the association lookup below.
                int moduleId = GetPpeIssuanceV2ModuleId();
                int currentUserId = _currentUserDetails.CurentUserId;

	                // Prepare the export filter (default site ids, accessible category ids).
	                filter = V2ModuleExportHelper.PrepareExportFilter(
	                    filter ?? new global::IncidentReporter.DAL.Models.DTOs.PpeIssuanceV2.PpeIssuanceV2FilterParamDto(),
	                    getAccessibleSiteIds: () => new IncidentsRepo(_conn).GetUserAccessibleSites(orgId, currentUserId),
	                    resolveCategoryIds: (categoryIds) => ResolveAccessibleModuleTypeIds(
	                        _connectionString, currentUserId, orgId, moduleId, categoryIds, isV2Module: true));

                // Fetch records
                PpeIssuanceV2ListResponseDto exportData = await _ppeIssuanceV2Repo.GetAllPpeIssuanceV2Async(orgId, filter).ConfigureAwait(false);

                // An empty result is returned as Fail with a not-found message, so no empty file
                // is produced.
                if (exportData?.PpeIssuanceV2List == null || !exportData.PpeIssuanceV2List.Any())
                {
                    response.Message = "PPE Issuance not found.";
                    return response;
                }

                // Attached before the rows are built because the Department column is derived from
                // AssociatedModules.
                await AttachAssociatedModulesToPpeIssuanceV2ListAsync(orgId, moduleId, exportData.PpeIssuanceV2List)
                    .ConfigureAwait(false);

                // Timestamps are converted to the organisation's time zone in place, so the CSV
                // shows local times.
                string timeZone = organisationRepo.GetTimeZoneByOrgId(orgId);

                // Local Time mapping
                foreach (var record in exportData.PpeIssuanceV2List)
                {
                    record.CreatedOn = IncidentReporter.DAL.Helpers.TimeConverter.LocalTime(record.CreatedOn, timeZone);
                    record.ModifiedOn = IncidentReporter.DAL.Helpers.TimeConverter.LocalTime(record.ModifiedOn, timeZone);
                }

                // Build DataTable and CSV
                DataTable dt = BuildPpeIssuanceV2DataTable(exportData.PpeIssuanceV2List);

	                // Save export file and complete upload pipeline
	                var filePath = V2ModuleExportHelper.SaveCsvAndUpload(
	                    dt,
	                    fileNamePrefix: "TELMEVO_PPE_Issuance_",
	                    exportsFolder: V2ModuleExportHelper.GetExportsFolder(ExportsFolderConfigKey, DefaultExportsFolder),
	                    timeZone: timeZone);

                // Only the saved file path is returned to the caller.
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
                LogError(ex, null, "ExportPpeIssuanceV2Async");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }

        /// <summary>
        /// Builds the standard PPE Issuance v2 list DataTable structure.
        /// </summary>
        private static DataTable BuildPpeIssuanceV2DataTable(List<PpeIssuanceV2ResponseDto> records)
        {
            // Eight text columns in CSV order; null strings become empty cells.
            var dt = new DataTable();
            dt.Columns.Add("PPE Issuance UID");
            dt.Columns.Add("Created On");
            dt.Columns.Add("Modified On");
            dt.Columns.Add("Site");
            dt.Columns.Add("Department");
            dt.Columns.Add("Raised by");
            dt.Columns.Add("Category");
            dt.Columns.Add("Status");

            foreach (var record in records)
            {
                DataRow dr = dt.NewRow();
                dr["PPE Issuance UID"] = record.Uid ?? string.Empty;
                // 12-hour clock with an AM/PM marker, applied to the local times set by the
                // caller.
                dr["Created On"] = record.CreatedOn.ToString("dd-MMM-yyyy hh:mm tt");
                dr["Modified On"] = record.ModifiedOn.ToString("dd-MMM-yyyy hh:mm tt");
                dr["Site"] = record.SiteName ?? string.Empty;
                // Department is not a record field; V2ModuleExportHelper derives it from the
                // attached associated modules.
                dr["Department"] = V2ModuleExportHelper.ResolveDepartment(record.AssociatedModules);
                dr["Raised by"] = record.InitiatedByName ?? string.Empty;
                dr["Category"] = record.CategoryName ?? string.Empty;
                dr["Status"] = record.PpeIssuanceV2StatusName ?? string.Empty;
                dt.Rows.Add(dr);
            }

            return dt;
        }

        /// <summary>
        /// Exports a PPE Issuance V2 details as a PDF document and returns its file path.
        /// </summary>
        public async Task<BaseResponse> ExportPpeIssuanceV2PDFAsync(int orgId, int ppeIssuanceV2Id)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var organisationRepo = new OrganisationRepo(_conn);
                OrganisationDBO org = await organisationRepo.GetOrgById(orgId).ConfigureAwait(false);
                if (org == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                PpeIssuanceV2ResponseDto record = await _ppeIssuanceV2Repo.GetPpeIssuanceV2DetailsByIdAsync(orgId, ppeIssuanceV2Id).ConfigureAwait(false);
                if (record == null)
                {
                    // A missing record sets ErrorCode PpeIssuanceV2NotFound and HTTP 404, keeps
                    // status Fail and sets no message, unlike the other not-found paths in this
                    // class.
                    response.ErrorCode = ErrorCode.PpeIssuanceV2NotFound;
                    response.HttpStatusCode = 404;
                    return response;
                }

                // Converted to local time before BuildJsReportMetadata writes them in round-trip
                // "o" format.
                string timeZone = organisationRepo.GetTimeZoneByOrgId(orgId);
                record.CreatedOn = IncidentReporter.DAL.Helpers.TimeConverter.LocalTime(record.CreatedOn, timeZone);
                record.ModifiedOn = IncidentReporter.DAL.Helpers.TimeConverter.LocalTime(record.ModifiedOn, timeZone);

                // The transition history arrives as an HTML string and is passed to the renderer
                // together with the record's checks.
                string transitionHistoryHtml = await _ppeIssuanceV2Repo.GetPpeIssuanceV2TransitionHistoryAsync(record.Id).ConfigureAwait(false);
                // The request bundles the record fields, the flat metadata and logging callbacks;
                // an empty returned path is reported as Fail.
                var filePath = await V2ModuleExportHelper.RenderPdfAndUploadAsync(new V2ModulePdfExportRequest
                {
                    ConnectionString = _connectionString,
                    OrgId = orgId,
                    ModuleId = GetPpeIssuanceV2ModuleId(),
                    ModuleKey = "PPE Issuance V2",
                    RecordId = record.Id,
                    Uid = record.Uid,
                    CategoryId = record.CategoryId,
                    CategoryName = record.CategoryName,
                    Checks = record.Checks,
                    TransitionHistory = transitionHistoryHtml,
                    FileNamePrefix = "TELMEVO_PPE_Issuance_",
                    ExportsFolder = V2ModuleExportHelper.GetExportsFolder(ExportsFolderConfigKey, DefaultExportsFolder),
                    TimeZone = timeZone,
                    Metadata = BuildJsReportMetadata(record, org),
                    LogInfo = m => LogInfo(m, null, "ExportPpeIssuanceV2PDFAsync"),
                    LogError = ex => LogError(ex, null, "ExportPpeIssuanceV2PDFAsync")
                }).ConfigureAwait(false);

                if (string.IsNullOrEmpty(filePath))
                {
                    response.Message = "Failed to generate PDF via JsReport template.";
                    return response;
                }

                response.Data = new BaseResponseData
                {
                    ExportResponse = new ExportResponse { FilePath = filePath }
                };
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                LogError(ex, null, "ExportPpeIssuanceV2PDFAsync");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }

            return response;
        }

        /// <summary>
        /// Builds the flat metadata object for JsReport.
        /// </summary>
        private static Newtonsoft.Json.Linq.JObject BuildJsReportMetadata(PpeIssuanceV2ResponseDto record, OrganisationDBO org)
        {
            // Flat key-value object in which each nullable string field is replaced by an empty
            // string when null, while ids and InitiatedBy are written as stored and both dates use
            // the round-trip "o" format.
            return new Newtonsoft.Json.Linq.JObject
            {
                { "Id", record.Id },
                { "Uid", record.Uid ?? string.Empty },
                { "OrganisationId", org.Id },
                { "OrganisationName", org.OrganisationName ?? string.Empty },
                { "OrganisationBanner", org.OrganisationBanner ?? string.Empty },
                { "SiteId", record.SiteId },
                { "SiteName", record.SiteName ?? string.Empty },
                { "CategoryId", record.CategoryId },
                { "CategoryName", record.CategoryName ?? string.Empty },
                { "StatusName", record.PpeIssuanceV2StatusName ?? string.Empty },
                { "CreatedOn", record.CreatedOn.ToString("o") },
                { "ModifiedOn", record.ModifiedOn.ToString("o") },
                { "InitiatedBy", record.InitiatedBy },
                { "InitiatedByName", record.InitiatedByName ?? string.Empty }
            };
        }

        #endregion

    }
}

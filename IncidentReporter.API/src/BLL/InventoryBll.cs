/*
 * Implements inventory business operations for an organisation: create, update, fetch one, list,
 * soft delete and export to a file. The write methods share one pattern. They validate the
 * organisation, sites and category, and consult EntityStateWorkflowHandler for the workflow state.
 * Next they build the row, audit and action-check objects, then open the shared MySqlConnection
 * and do their writes inside one MySqlTransaction. Create and update also sync module associations
 * before commit, and any failure rolls back. Every repository created in a call shares the
 * instance's single connection, which the write methods close in their finally blocks. Each public
 * method reports through a BaseResponse that starts as Fail and turns any exception into Error
 * with a generic message.
 */
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
using IncidentReporter.DAL.Models.DTOs.Inventory;
using IncidentReporter.DAL.Repositories;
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
using MySql.Data.MySqlClient;

namespace IncidentReporter.API.BLL
{
    /// <summary>
    /// Built per caller with that caller's RequestParams, and runs all repository work over one
    /// MySqlConnection. Calls on one instance therefore cannot overlap, since one MySqlConnection
    /// cannot run concurrent commands.
    /// </summary>
    public class InventoryBll : BaseBLL
    {
        /// <summary>
        /// Identity of the caller; CurentUserId is recorded as creator, modifier, workflow actor
        /// and audit author in every write.
        /// </summary>
        private readonly RequestParams _currentUserDetails;
        /// <summary>
        /// Used by lookups and helpers that take a connection string rather than the shared
        /// connection, such as GetUserDetailsAsync, the second role query and the association list
        /// helper.
        /// </summary>
        private readonly string _connectionString;
        /// <summary>
        /// Shared by every repository this class creates; this class opens it only just before
        /// beginning a transaction and closes it in the write methods' finally blocks.
        /// </summary>
        private readonly MySqlConnection _conn;
        /// <summary>
        /// Bound to _conn, so the transaction handed to its write calls must be one begun on that
        /// same connection.
        /// </summary>
        private readonly InventoryRepo _inventoryRepo;

        /// <summary>
        /// Only creates the connection object without opening it; nothing touches the database
        /// until a method runs.
        /// </summary>
        public InventoryBll(
            string connectionString,
            RequestParams currentUserDetails)
        {
            _currentUserDetails = currentUserDetails;
            _connectionString = connectionString;
            _conn = new MySqlConnection(connectionString);
            _inventoryRepo = new InventoryRepo(_conn);
        }

        /// <summary>
        /// Creates an inventory record in its workflow start state. Every read and check that can
        /// refuse the request runs before the connection is opened, so each early return leaves
        /// nothing written. After that, the inventory row, its site links, its checks row and the
        /// association sync run under one transaction, with the audit record inserted between them.
        /// On success Data carries the new id as { inventoryId }.
        /// </summary>
        public async Task<BaseResponse> CreateInventoryAsync(
            int orgId,
            CreateInventoryRequestDto request)
        {
            // Starts as Fail so each early return below reports failure unless a later line sets
            // Success or Error.
            var response = new BaseResponse(ResponseStatus.Fail);
            // Declared outside the try so the catch can roll back; it stays null when the failure
            // comes before BeginTransaction.
            MySqlTransaction transaction = null;

            try
            {
                if (request == null)
                {
                    response.Message = "Invalid request payload. Missing required fields.";
                    return response;
                }

                // Module id looked up by the name "Inventory"; it scopes category validation, the
                // workflow lookup, the audit record and the association sync below.
                int moduleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Inventory");

                // Returns null when valid; otherwise the message of the first failing check is
                // returned with status Fail.
                var validationMessage = await ValidateCreateInputAsync(request, orgId, moduleId).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(validationMessage))
                {
                    response.Message = validationMessage;
                    return response;
                }

                // InitializeWorkflowStateAsync is given this trigger name to find the initial
                // state, so a blank one is refused here.
                if (string.IsNullOrWhiteSpace(request.StartTrigger))
                {
                    response.Message = "Start trigger for record is not found.";
                    return response;
                }

                // The workflow dimensions are derived from the category alone, so the chosen
                // category decides which workflow the record enters.
                var dimensions = EntityStateWorkflowHandler.GetWorkflowDimensions(
                    categoryId: request.CategoryId
                );

                // Only roles that have an MimetoRoleId are passed to the workflow; rows with a null
                // role id are dropped.
                var userMimetoRoles = new UsersRepo(_conn)
                    .GetUserMimetoRoleByUserIdOrgId(_currentUserDetails.CurentUserId, orgId)
                    .Where(r => r.MimetoRoleId.HasValue)
                    .Select(r => r.MimetoRoleId.Value)
                    .ToList();

                var handler = new EntityStateWorkflowHandler();

                // Asks for the state reached by the start trigger for this user and role ids. The
                // result also carries RecordedAction, whose fields are copied into the
                // action-check entry further down.
                var initialWorkflowStateResult = await handler.InitializeWorkflowStateAsync(
                    organisationId: orgId,
                    moduleId: moduleId,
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

                // A handler failure returns Fail with the handler's own message, before anything
                // is written.
                if (!initialWorkflowStateResult.IsSuccess)
                {
                    response.Message = initialWorkflowStateResult.ErrorMessage;
                    return response;
                }

                string stateName = initialWorkflowStateResult.StateName;
                int? workflowStateTypeId = initialWorkflowStateResult.StateTypeId;

                // A successful result without a state type id is reported as Error, since
                // InventoryStateTypeId is set from .Value below.
                if (!workflowStateTypeId.HasValue)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Unable to find any valid initial workflow state for the given organisation and module";
                    return response;
                }

                // One timestamp is reused for the created and modified fields on the inventory and
                // checks rows and for the action-check entry, so they match exactly.
                int currentUserId = _currentUserDetails.CurentUserId;
                DateTime utcNow = DateTime.UtcNow;

                // The UID builder silently skips an empty InventoryTypeShortCode, so requiring a
                // value here keeps that part in every UID created by this method.
                string inventoryTypeShortCode = await _inventoryRepo.GetInventoryCategoryShortCodeByIdAsync(
                    orgId,
                    request.CategoryId,
                    moduleId).ConfigureAwait(false);

                if (string.IsNullOrEmpty(inventoryTypeShortCode))
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Inventory type not found or has no short code.";
                    return response;
                }

                // Supplies OrganisationShortCode for the UID; validation already returned an error
                // if the organisation was missing, so this is not null-checked again.
                OrganisationDBO organisation =
                    await new OrganisationRepo(_conn).GetOrgById(orgId).ConfigureAwait(false);

                // Only the first requested site contributes a short code; with no sites, or when
                // the location lookup returns null, it stays null and the UID builder may then
                // drop that part.
                string siteShortCode = null;
                if (request.SiteIds != null && request.SiteIds.Any())
                {
                    siteShortCode = new IncidentsRepo(_conn)
                        .GetLocationByOrgIdAndId(orgId, request.SiteIds.First())?.SiteShortCode;
                }

                InventoryShortCodesDto shortCodes = new InventoryShortCodesDto
                {
                    OrganisationShortCode = organisation.OrganisationShortCode,
                    SiteShortCode = siteShortCode,
                    InventoryTypeShortCode = inventoryTypeShortCode
                };

                // Computed before the transaction from UIDs already stored for the organisation.
                string inventoryUid = await GenerateInventoryUidAsync(orgId, shortCodes).ConfigureAwait(false);

                // SiteId stays null on the row itself; site links are written separately through
                // InsertInventorySitesAsync once the id is known.
                InventoryDbo inventoryDbo = new InventoryDbo
                {
                    Uid = inventoryUid,
                    InventoryName = InventoryNameHelper.BuildInventoryName(request.Checks),
                    OrganisationId = orgId,
                    SiteId = null,
                    CategoryId = request.CategoryId,
                    InventoryState = stateName,
                    InventoryStateTypeId = workflowStateTypeId.Value,
                    CreatedOn = utcNow,
                    ModifiedOn = utcNow,
                    CreatedBy = currentUserId,
                    ModifiedBy = currentUserId,
                    Status = RecordStatus.Active
                };

                // Display name and photo for the audit and action-check entries; the
                // null-conditional reads below leave those fields null when no user row comes
                // back.
                var userOrganisationDbo = await new UsersRepo(_connectionString).GetUserDetailsAsync(_currentUserDetails.CurentUserId,
                    orgId);

                // Same role query as above through a connection-string repository; only its first
                // role id is kept, for the transition history.
                var userMimetoRolesTrans = new UsersRepo(_connectionString)
                    .GetUserMimetoRoleByUserIdOrgId(_currentUserDetails.CurentUserId, orgId)
                    .Where(r => r.MimetoRoleId.HasValue)
                    .Select(r => r.MimetoRoleId.Value)
                    .ToList();
                // Roles [4, 9] give 4; no roles give null.
                int? userMimetoRoleIdTrans = userMimetoRolesTrans.Count > 0 ? userMimetoRolesTrans.First() : (int?)null;

                // The location extracted from the checks payload is stored on the transition
                // history entry.
                JToken location = GeoHelper.ExtractLocationFromChecks(request.Checks);

                // The history uses the fixed trigger "Create", not the request's StartTrigger, and
                // leaves WorkflowStateId null.
                AuditLogTransitionHistoryDbo transitionHistory = new AuditLogTransitionHistoryDbo
                {
                    StateName = stateName,
                    WorkflowStateId = null,
                    StateTypeId = workflowStateTypeId,
                    Trigger = "Create",
                    UserId = _currentUserDetails.CurentUserId,
                    UserName = userOrganisationDbo?.DisplayName,
                    UserMimetoRoleId = userMimetoRoleIdTrans,
                    TransitionedAt = DateTime.UtcNow,
                    CreatedByPicture = userOrganisationDbo?.Photo,
                    Location = location
                };

                // The connection is opened only now, after every read and check, so the
                // transaction spans just the writes.
                _conn.Open();
                transaction = _conn.BeginTransaction();

                // Inserted first because every later write needs the new id.
                int inventoryId =
                    await _inventoryRepo
                        .InsertInventoryAsync(inventoryDbo, transaction)
                        .ConfigureAwait(false);

                // A non-positive id counts as a failed insert; the transaction is rolled back and
                // Fail returned.
                if (inventoryId <= 0)
                {
                    transaction.Rollback();
                    response.Message = "Failed to create Inventory.";
                    return response;
                }

                // SiteIds is passed as sent; validation compared only a de-duplicated copy of it.
                if (request.SiteIds != null && request.SiteIds.Any())
                {
                    await _inventoryRepo.InsertInventorySitesAsync(
                        request.SiteIds,
                        inventoryId,
                        orgId,
                        currentUserId,
                        transaction).ConfigureAwait(false);
                }

                // With null Checks no checks row is written for the new inventory.
                if (request.Checks != null)
                {
                    // Stored as compact JSON without indentation.
                    string checksJson = request.Checks.ToString(
                        Newtonsoft.Json.Formatting.None);

                    // Starts a fresh action-check history, with no existing JSON and no actor
                    // context, holding one entry for the creation. Each RecordedAction field is
                    // null when the handler recorded no action.
                    string actionChecksJson = ActionChecksHelper.AppendAction(
                        existingActionChecksJson: null,
                        requestChecks: request.Checks,
                        actorContext: null,
                        entry: new ActionCheckEntryDto
                        {
                            UserId = currentUserId,
                            UserName = userOrganisationDbo?.DisplayName,
                            StateName = stateName,
                            DynamicActor = initialWorkflowStateResult.RecordedAction?.DynamicActorKey,
                            TimestampUtc = utcNow,
                            ActionType = initialWorkflowStateResult.RecordedAction?.ActionType,
                            TransitionId = initialWorkflowStateResult.RecordedAction?.TransitionId,
                            Trigger = initialWorkflowStateResult.RecordedAction?.Trigger,
                            MatchedRuleId = initialWorkflowStateResult.RecordedAction?.MatchedRuleId,
                            StageOrder = initialWorkflowStateResult.RecordedAction?.StageOrder,
                            IsFinalizingAction = initialWorkflowStateResult.RecordedAction?.IsFinalizingAction,
                            GroupKey = initialWorkflowStateResult.RecordedAction?.GroupKey,
                            Comments = initialWorkflowStateResult.RecordedAction?.Comments,
                            ActedOn = initialWorkflowStateResult.RecordedAction?.ActedOn
                        });

                    // Derived from the same checks and stored alongside them; GetAllInventory
                    // normalizes this column when reading.
                    string listPageChecksJson =
                        ListPageChecksHelper.BuildListPageChecksJson(request.Checks);

                    InventoryChecksDbo checksDbo = new InventoryChecksDbo
                    {
                        InventoryId = inventoryId,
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

                    await _inventoryRepo.InsertInventoryChecksAsync(checksDbo, transaction).ConfigureAwait(false);
                }

                // OldValue is null because nothing existed before; NewValue wraps the raw request
                // checks.
                AuditLogRecordsDbo auditLogRecord = new AuditLogRecordsDbo
                {
                    ModuleId = moduleId,
                    EntityId = inventoryId,
                    OrganisationId = orgId,
                    OldValue = null,
                    NewValue = new AuditLogInventoryDbo
                    {
                        Checks = request.Checks
                    },
                    CreatedBy = currentUserId,
                    CreatedByName = userOrganisationDbo?.DisplayName,
                    CreatedOn = DateTime.UtcNow,
                    TransitionHistoryData = transitionHistory
                };

                await new AuditLogHistoryRepo(_conn).InsertAuditLogRecordAsync(auditLogRecord);

                // The trailing false selects the create variant of the sync; UpdateInventoryAsync
                // passes true. A false result undoes every write made in the transaction.
                bool syncSuccess = await ModuleAssociationHelper.SyncAssociationsAsync(
                    _conn,
                    transaction,
                    orgId,
                    moduleId,
                    inventoryId,
                    request.CategoryId,
                    request.Checks,
                    currentUserId,
                    false).ConfigureAwait(false);

                if (!syncSuccess)
                {
                    transaction.Rollback();
                    response.Message = "Failed to sync module associations.";
                    return response;
                }
                // Reached only after the inventory insert, sites, checks and association sync have
                // all succeeded.
                transaction.Commit();

                response.Status = ResponseStatus.Success;
                response.Message = "Inventory created successfully.";
                response.Data = new { inventoryId };
            }
            catch (Exception ex)
            {
                // Rolls back only if the transaction was begun; an exception before that has
                // nothing to undo.
                transaction?.Rollback();
                LogError(ex,null,"CreateInventoryAsync");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            finally
            {
                // Runs on every path, including the early returns after a rollback, so the shared
                // connection is closed and can be opened again on the next call.
                if (_conn.State == ConnectionState.Open)
                {
                    _conn.Close();
                }
            }

            return response;
        }

        /// <summary>
        /// Applies a workflow trigger and new content to an existing inventory record. The
        /// transition runs first. Only if it succeeds and yields a usable state does the method
        /// build the new row, audit record and action-check history. It then writes the row, the
        /// site differences, the checks and the associations in one transaction. The transition's
        /// NextUiScreen is returned only with success.
        /// </summary>
        public async Task<BaseResponse> UpdateInventoryAsync(int orgId, int inventoryId, UpdateInventoryRequestDto request)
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

                // Checked here and again inside ValidateUpdateInputAsync.
                var organisation = await new OrganisationRepo(_conn).GetOrgById(orgId).ConfigureAwait(false);
                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                // Fetched before validation; the module id is looked up whether or not the record
                // exists.
                var existingInventory = await _inventoryRepo.GetInventoryByIdRecordAsync(orgId, inventoryId).ConfigureAwait(false);
                int moduleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Inventory");
                if (existingInventory == null)
                {
                    response.Message = "Inventory not found.";
                    return response;
                }

                // Same rules as on creation: organisation, every requested site, and a positive,
                // valid category id.
                var validationMessage = await ValidateUpdateInputAsync(request, orgId, moduleId).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(validationMessage))
                {
                    response.Message = validationMessage;
                    return response;
                }

                // Dimensions come from the category in the request, which may differ from the one
                // stored on the record.
                var dimensions = EntityStateWorkflowHandler.GetWorkflowDimensions(request.CategoryId);

                // The stored checks row serves as the audit OldValue and as the action-check
                // history that the new entry is appended to.
                var inventoryChecks = await _inventoryRepo.GetInventoryChecksAsync(inventoryId);

                var oldChecks = inventoryChecks;
                // Actions already recorded are handed to the transition; a missing checks row
                // gives this helper null input.
                var actionsTaken = ActionChecksHelper.ExtractActionsTaken(oldChecks?.ActionChecks);

                // Only non-null role ids; the list goes to the transition and its first entry goes
                // into the history.
                var userMimetoRoles = new UsersRepo(_conn).GetUserMimetoRoleByUserIdOrgId(_currentUserDetails.CurentUserId, orgId)
                    .Where(x => x.MimetoRoleId.HasValue)
                    .Select(x => x.MimetoRoleId.Value)
                    .ToList();

                // Transitions from the stored InventoryState with request.Trigger, passing the
                // creator id, the comments and ActorContext. The response object itself is also
                // passed, before this method has set anything on it.
                var transitionResult = await new EntityStateWorkflowHandler().ExecuteWorkflowTransitionAsync(
                    orgId,
                    moduleId,
                    existingInventory.Id,
                    existingInventory.InventoryState,
                    _currentUserDetails.CurentUserId,
                    userMimetoRoles,
                    existingInventory.CreatedBy,
                    request.Trigger,
                    request.Comments,
                    response,
                    actionsTaken,
                    dimensions,
                    request.ActorContext).ConfigureAwait(false);

                // On failure response is returned as it stands after the handler call; this method
                // adds no message of its own.
                if (!transitionResult.IsSuccess)
                {
                    return response;
                }

                // Decides below whether InventoryState and InventoryStateTypeId are overwritten;
                // when false the stored values stay.
                bool isEntityStateChanged = transitionResult.IsEntityStateChanged;

                string newEntityState = transitionResult.NewState;
                int? newStateTypeId = transitionResult.NewStateTypeId;

                var nextUiScreen = transitionResult.NextUiScreen;
                // A repeated approval (AlreadyRecorded) is handled as an error here and returns the
                // handler's ErrorMessage without saving anything.
                if (transitionResult.Outcome == TransitionOutcome.AlreadyRecorded)
                {
                    response.Message = transitionResult.ErrorMessage;

                    response.Status = ResponseStatus.Error;
                    return response;
                }

                else if (transitionResult.Outcome == TransitionOutcome.StateAdvanced || transitionResult.Outcome == TransitionOutcome.RejectedFinal)
                {
                    // Keeps the values already read above; outcomes not named in this chain keep
                    // them too.
                    newEntityState = transitionResult.NewState;
                    newStateTypeId = transitionResult.NewStateTypeId;

                }
                else if (transitionResult.Outcome == TransitionOutcome.ApprovalRecorded)
                {
                    // For ApprovalRecorded the intermediate state from ApprovalProgress replaces
                    // NewState; both values become null if ApprovalProgress is null.
                    newEntityState = transitionResult.ApprovalProgress?.IntermediateState;
                    newStateTypeId = transitionResult.ApprovalProgress?.IntermediateStateTypeId;
                }

                // Guards the .Value read below: a changed state must come with a type id.
                // ApprovalRecorded with IsEntityStateChanged true but no ApprovalProgress ends
                // here with Error.
                if (isEntityStateChanged && !newStateTypeId.HasValue)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "An unexpected error occurred.";
                    return response;
                }

                int currentUserId = _currentUserDetails.CurentUserId;
                var utcNow = DateTime.UtcNow;

                // Id, Uid, creator, creation time and status are copied from the stored row; the
                // name and category follow the request.
                InventoryDbo inventoryToUpdate = new InventoryDbo
                {
                    Id = existingInventory.Id,
                    Uid = existingInventory.Uid,
                    InventoryName = InventoryNameHelper.BuildInventoryName(request.Checks),
                    OrganisationId = existingInventory.OrganisationId,
                    SiteId = null,
                    CategoryId = request.CategoryId,
                    InventoryState = isEntityStateChanged ? newEntityState : existingInventory.InventoryState,
                    InventoryStateTypeId = isEntityStateChanged ? newStateTypeId.Value : existingInventory.InventoryStateTypeId,
                    CreatedOn = existingInventory.CreatedOn,
                    ModifiedOn = utcNow,
                    CreatedBy = existingInventory.CreatedBy,
                    ModifiedBy = currentUserId,
                    Status = existingInventory.Status
                };

                // Files of the last section whose SectionType equals "comment" ignoring case go
                // into the history; with no such section the array stays empty.
                JArray attachedFiles = new JArray();
                var sections = request.Checks["Sections"] as JArray;
                if (sections != null)
                {
                    foreach (JObject section in sections)
                    {
                        var sectionType = section["SectionType"]?.ToString();
                        if (string.Equals(sectionType, "comment", StringComparison.OrdinalIgnoreCase))
                        {
                            attachedFiles = section["SectionFiles"] as JArray;
                        }
                    }
                }

                // Same user lookup as on creation, feeding the display name and photo.
                var userOrganisationDbo = await new UsersRepo(_connectionString).GetUserDetailsAsync(_currentUserDetails.CurentUserId, orgId);
                // First role id, or null when the user has no roles.
                int? userMimetoRoleId = userMimetoRoles.Count > 0 ? userMimetoRoles.First() : (int?)null;

                var location = GeoHelper.ExtractLocationFromChecks(request.Checks);

                // StateName and StateTypeId take the values computed above, whether or not the
                // row's stored state changes.
                var transitionHistory = new AuditLogTransitionHistoryDbo
                {
                    StateName = newEntityState,
                    WorkflowStateId = null,
                    StateTypeId = newStateTypeId,
                    Trigger = request.Trigger,
                    UserId = _currentUserDetails.CurentUserId,
                    UserName = userOrganisationDbo?.DisplayName,
                    UserMimetoRoleId = userMimetoRoleId,
                    TransitionedAt = DateTime.UtcNow,
                    CreatedByPicture = userOrganisationDbo?.Photo,
                    SectionFiles = attachedFiles,
                    Location = location,
                };
                // Stored checks are a JSON string, parsed back into a JToken so the audit holds
                // structured old and new values; null when there is no checks row or its Checks is
                // null.
                var oldState = new AuditLogInventoryDbo()
                {
                    Checks = oldChecks?.Checks != null
                                        ? JsonConvert.DeserializeObject<JToken>(oldChecks.Checks)
                                        : null,
                };
                AuditLogRecordsDbo auditLogRecord = new AuditLogRecordsDbo
                {
                    ModuleId = moduleId,
                    EntityId = inventoryId,
                    OrganisationId = orgId,
                    OldValue = oldState,
                    NewValue = new AuditLogInventoryDbo
                    {
                        Checks = request.Checks
                    },
                    CreatedBy = _currentUserDetails.CurentUserId,
                    CreatedByName = userOrganisationDbo?.DisplayName,
                    CreatedOn = DateTime.UtcNow,
                    TransitionHistoryData = transitionHistory

                };
                await new AuditLogHistoryRepo(_conn).InsertAuditLogRecordAsync(auditLogRecord);

                // An ApprovalRecorded outcome with no ApprovalProgress leaves newEntityState null,
                // so the action entry records the stored state instead.
                var effectiveStateName = string.IsNullOrWhiteSpace(newEntityState)
                    ? existingInventory.InventoryState
                    : newEntityState;

                // Appends one entry to the existing action-check JSON, together with the request's
                // actor context.
                string actionChecksJson = ActionChecksHelper.AppendAction(
                    existingActionChecksJson: oldChecks?.ActionChecks,
                    requestChecks: request.Checks,
                    actorContext: request.ActorContext,
                    entry: new ActionCheckEntryDto
                    {
                        UserId = currentUserId,
                        UserName = userOrganisationDbo?.DisplayName,
                        StateName = effectiveStateName,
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

                string listPageChecksJson =
                    ListPageChecksHelper.BuildListPageChecksJson(request.Checks);

                // As on creation, the connection opens only after everything is prepared.
                _conn.Open();
                transaction = _conn.BeginTransaction();

                // A result of zero or less counts as failure: rolled back and returned as Fail.
                int result = await _inventoryRepo.UpdateInventoryAsync(inventoryToUpdate, transaction).ConfigureAwait(false);
                if (result <= 0)
                {
                    transaction.Rollback();
                    response.Message = "Failed to update Inventory.";
                    return response;
                }

                // Sites change only when the request lists some; null or empty SiteIds leave
                // existing links untouched. Example: stored {1, 2, 3} and requested [2, 3, 4, 4]
                // give distinct {2, 3, 4}, so 1 is removed and 4 added.
                if (request.SiteIds != null && request.SiteIds.Any())
                {
                    List<int> requestedSites = request.SiteIds.Distinct().ToList();
                    List<int> existingSites = await _inventoryRepo.GetInventorySiteIdsAsync(inventoryId).ConfigureAwait(false);
                    List<int> sitesToRemove = existingSites.Except(requestedSites).ToList();
                    List<int> sitesToAdd = requestedSites.Except(existingSites).ToList();

                    if (sitesToRemove.Any())
                    {
                        await _inventoryRepo.DeleteInventorySitesAsync(
                            inventoryId, sitesToRemove, currentUserId, transaction)
                            .ConfigureAwait(false);
                    }

                    if (sitesToAdd.Any())
                    {
                        await _inventoryRepo.InsertInventorySitesAsync(
                            sitesToAdd, inventoryId, orgId, currentUserId, transaction)
                            .ConfigureAwait(false);
                    }
                }

                // With null Checks the stored checks row, including its action-check history, is
                // left as it was.
                if (request.Checks != null)
                {
                    string updatedChecksJson = request.Checks.ToString(Newtonsoft.Json.Formatting.None);
                    InventoryChecksDbo checksDbo = new InventoryChecksDbo
                    {
                        InventoryId = inventoryId,
                        OrganisationId = orgId,
                        Checks = updatedChecksJson,
                        ActionChecks = actionChecksJson,
                        ListPageChecks = listPageChecksJson,
                        CreatedOn = utcNow,
                        ModifiedOn = utcNow,
                        CreatedBy = currentUserId,
                        ModifiedBy = currentUserId,
                        Status = RecordStatus.Active
                    };

                    await _inventoryRepo.UpdateInventoryChecksAsync(checksDbo, transaction).ConfigureAwait(false);
                }

                // True selects the update variant of the sync; a false result aborts the whole
                // transaction.
                bool syncSuccess = await ModuleAssociationHelper.SyncAssociationsAsync(
                    _conn,
                    transaction,
                    orgId,
                    moduleId,
                    inventoryId,
                    request.CategoryId,
                    request.Checks,
                    currentUserId,
                    true).ConfigureAwait(false);

                if (!syncSuccess)
                {
                    transaction.Rollback();
                    response.Message = "Failed to sync module associations.";
                    return response;
                }

                transaction.Commit();

                response.Status = ResponseStatus.Success;
                response.Message = "Inventory updated successfully.";
                response.Data = new { inventoryId };
                // The next UI screen from the transition is passed back only on this success path.
                response.NextUiScreen = nextUiScreen;
            }
            catch (Exception ex)
            {
                // Rolls back only if the transaction was begun.
                transaction?.Rollback();
                LogError(ex, null, "UpdateInventoryAsync");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            finally
            {
                // Same close on every path as in creation.
                if (_conn.State == ConnectionState.Open)
                {
                    _conn.Close();
                }
            }

            return response;
        }

        /// <summary>
        /// Returns the detail DTO in Data, or Fail with a message when the organisation or record
        /// is missing. It uses no transaction and does not open or close the connection itself.
        /// </summary>
        public async Task<BaseResponse> GetInventoryDetailsByIdAsync(int orgId, int inventoryId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                var organisation = await new OrganisationRepo(_conn).GetOrgById(orgId).ConfigureAwait(false);
                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                var inventory = await _inventoryRepo.GetInventoryDetailsByIdAsync(orgId, inventoryId).ConfigureAwait(false);
                if (inventory == null)
                {
                    response.Message = "Inventory not found.";
                    return response;
                }

                response.Status = ResponseStatus.Success;
                response.Data = inventory;
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetInventoryDetailsByIdAsync");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }

        /// <summary>
        /// Lists inventory after narrowing the filter to what the user can see: sites default to
        /// the user's accessible sites, and category ids pass through
        /// ResolveAccessibleModuleTypeIds. The stored action and list-page check JSON is normalized
        /// on each item, and associated module records are attached before return.
        /// </summary>
        public async Task<BaseResponse> GetAllInventory(
            int orgId,
            InventoryFilterParamDto filter)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                var organisation = await new OrganisationRepo(_conn).GetOrgById(orgId).ConfigureAwait(false);
                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                // A missing filter becomes an empty one; a caller-supplied filter object is
                // changed in place by the lines below.
                filter = filter ?? new InventoryFilterParamDto();

                // Page number is clamped only when paging is on: with PageLimit 20, a PageNumber
                // of null, 0 or -3 becomes 1 while 5 stays 5. A missing or non-positive PageLimit
                // leaves PageNumber as sent.
                if (filter.PageLimit.HasValue && filter.PageLimit.Value > 0)
                {
                    filter.PageNumber = Math.Max(filter.PageNumber ?? 1, 1);
                }

                // An empty site list means every site the user may access, not every site of the
                // organisation.
                if (filter.SiteIds == null || !filter.SiteIds.Any())
                {
                    filter.SiteIds = new IncidentsRepo(_conn)
                        .GetUserAccessibleSites(orgId, _currentUserDetails.CurentUserId);
                }

                int moduleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Inventory");
                // Overwrites the requested category ids with what ResolveAccessibleModuleTypeIds
                // returns for this user and module.
                filter.CategoryIds = ResolveAccessibleModuleTypeIds(_connectionString, _currentUserDetails.CurentUserId, orgId, moduleId, filter.CategoryIds);

                var inventoryList = await _inventoryRepo.GetAllInventoryAsync(orgId, filter).ConfigureAwait(false);

                // Each item's ActionChecks is read and rewritten through the getter and setter
                // lambdas; the null-conditional passes null when the repository returned no
                // result.
                ActionChecksHelper.NormalizeActionChecksOnList(inventoryList?.InventoryList,
                    x => x.ActionChecks,
                    (x, v) => x.ActionChecks = v);

                // Same pattern for each item's ListPageChecks.
                ListPageChecksHelper.NormalizeListPageChecksOnList(inventoryList?.InventoryList,
                    x => x.ListPageChecks,
                    (x, v) => x.ListPageChecks = v);

                await AttachAssociatedModulesToInventoryListAsync(orgId, moduleId, inventoryList?.InventoryList).ConfigureAwait(false);

                response.Status = ResponseStatus.Success;
                response.Data = inventoryList;
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetAllInventory");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }

        /// <summary>
        /// Soft-deletes an inventory and its checks rows in one transaction. The row is checked for
        /// existence first, and a false result from SoftDeleteInventoryAsync is also reported as
        /// not found.
        /// </summary>
        public async Task<BaseResponse> DeleteInventoryAsync(int orgId, int inventoryId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction transaction = null;

            try
            {
                var organisation = await new OrganisationRepo(_conn).GetOrgById(orgId).ConfigureAwait(false);
                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                var existingInventory = await _inventoryRepo.GetInventoryByIdRecordAsync(orgId, inventoryId).ConfigureAwait(false);
                if (existingInventory == null)
                {
                    response.Message = "Inventory not found.";
                    return response;
                }

                int currentUserId = _currentUserDetails.CurentUserId;

                _conn.Open();
                transaction = _conn.BeginTransaction();

                // False rolls back and returns Fail with the not-found message.
                bool deleted = await _inventoryRepo.SoftDeleteInventoryAsync(orgId, inventoryId, currentUserId, transaction).ConfigureAwait(false);
                if (!deleted)
                {
                    transaction.Rollback();
                    response.Message = "Inventory not found.";
                    return response;
                }

                // Its result is not inspected; only an exception stops the commit.
                await _inventoryRepo.SoftDeleteInventoryChecksByInventoryIdAsync(inventoryId, currentUserId, transaction).ConfigureAwait(false);

                transaction.Commit();

                response.Status = ResponseStatus.Success;
                response.Message = "Inventory deleted successfully.";
            }
            catch (Exception ex)
            {
                transaction?.Rollback();
                LogError(ex, null, "DeleteInventoryAsync");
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
        /// Builds the UID from the organisation's InventoryUIDFormatOptions page flag. The
        /// configured attributes are joined with the separator (default "/"), and a five-digit
        /// serial one above the highest existing serial for the same prefix is appended. For
        /// example, with parts "MIMETO","WH","26" and existing "MIMETO/WH/26/00007", the result is
        /// "MIMETO/WH/26/00008". Throws on a missing or invalid configuration or an unknown attribute.
        /// </summary>
        private async Task<string> GenerateInventoryUidAsync(int orgId, InventoryShortCodesDto shortCodes)
        {
            // Preferences hold PageFlags as a JSON array of objects; the first object containing
            // the key InventoryUIDFormatOptions is used.
            OrganisationPreferences preferences = await new OrganisationRepo(_conn)
                .GetOrganisationPreferences(orgId).ConfigureAwait(false);

            var pageFlags = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(preferences.PageFlags);
            var inventoryUidOptions = pageFlags?.FirstOrDefault(p => p.ContainsKey("InventoryUIDFormatOptions"));

            if (inventoryUidOptions == null)
            {
                throw new InvalidOperationException("InventoryUIDFormatOptions not found in PageFlags.");
            }

            // Newtonsoft reads nested objects held in a Dictionary<string, object> as JObject, so
            // the cast works for an object value and gives null for anything else, which then
            // throws below.
            InspectionUIDFormatOptions uidFormatOptions =
                (inventoryUidOptions["InventoryUIDFormatOptions"] as JObject)?.ToObject<InspectionUIDFormatOptions>();

            if (uidFormatOptions == null || uidFormatOptions.Attributes == null || !uidFormatOptions.Attributes.Any())
            {
                throw new InvalidOperationException("Invalid Inventory UID format configuration.");
            }

            // A null Separator falls back to "/".
            string separator = uidFormatOptions.Separator ?? "/";
            List<string> optionalAttributes = uidFormatOptions.OptionalAttributes ?? new List<string>();
            List<string> parts = new List<string>();

            // Attributes are handled in configured order, which becomes the order of the UID
            // parts.
            foreach (string attribute in uidFormatOptions.Attributes)
            {
                // SiteShortCode is dropped only when it is listed in OptionalAttributes and empty;
                // otherwise an empty site code still adds a part, which string.Join writes as an
                // empty segment.
                if (optionalAttributes.Contains(attribute) &&
                    attribute == "SiteShortCode" &&
                    string.IsNullOrEmpty(shortCodes.SiteShortCode))
                {
                    continue;
                }

                // InventoryTypeShortCode is dropped whenever it is empty, optional or not;
                // CreateInventoryAsync never calls this method with an empty one.
                if (attribute == "InventoryTypeShortCode" &&
                    string.IsNullOrEmpty(shortCodes.InventoryTypeShortCode))
                {
                    continue;
                }

                switch (attribute)
                {
                    // Adds nothing here: the serial is appended after the loop, so it always ends
                    // the UID whatever position this attribute has, and even when it is absent.
                    case "FiveDigitSerialNumber":
                        break;
                    case "OrganisationShortCode":
                        parts.Add(shortCodes.OrganisationShortCode);
                        break;
                    case "SiteShortCode":
                        parts.Add(shortCodes.SiteShortCode);
                        break;
                    case "InventoryTypeShortCode":
                        parts.Add(shortCodes.InventoryTypeShortCode);
                        break;
                    case "CurrentYear":
                        // Two-digit year from UTC: the four-digit year with its first two
                        // characters removed.
                        parts.Add(DateTime.UtcNow.Year.ToString().Substring(2));
                        break;
                    case "INV_SSC":
                        // Adds the literal "INV" rather than a looked-up short code.
                        parts.Add("INV");
                        break;
                    default:
                        // Any other name throws, which CreateInventoryAsync turns into an Error
                        // response.
                        throw new InvalidOperationException($"Unknown Inventory UID attribute: {attribute}.");
                }
            }

            // Prefix without the serial, used to find serials already taken under it.
            string basePrefix = string.Join(separator, parts);

            var existingInventoryUids = await _inventoryRepo.GetExistingInventoryUidsAsync(orgId).ConfigureAwait(false);
            var existingSerialNumbers = new List<int>();

            foreach (string uid in existingInventoryUids)
            {
                // Counts only UIDs whose remainder after prefix plus separator parses as an
                // integer. With prefix "ORG/26", "ORG/26/00012" yields 12, while "ORG/26/A/00003"
                // and "ORG/2600004" are ignored.
                if (uid.StartsWith(basePrefix + separator) && int.TryParse(uid.Substring((basePrefix + separator).Length), out int existingNumber))
                {
                    existingSerialNumbers.Add(existingNumber);
                }
            }

            const int initialSerialNumber = 1;
            // Highest found plus one, or 1 when none: serials {3, 12} give 13, written by D5 as
            // "00013". Gaps are never reused, and a value above 99999 gets six digits.
            int serialNumber = existingSerialNumbers.Any() ? existingSerialNumbers.Max() + 1 : initialSerialNumber;
            parts.Add(serialNumber.ToString("D5"));

            return string.Join(separator, parts);
        }

        /// <summary>
        /// Returns the first error message in check order, or null when the organisation, sites and
        /// category all pass.
        /// </summary>
        private async Task<string> ValidateCreateInputAsync(
           CreateInventoryRequestDto request,
           int orgId,
           int moduleId)
        {
            string organisationAndSiteValidationError =
                await ValidateOrganisationAndSiteAsync(orgId, request.SiteIds).ConfigureAwait(false);

            if (!string.IsNullOrWhiteSpace(organisationAndSiteValidationError))
            {
                return organisationAndSiteValidationError;
            }

            // The category id must be positive before the database check runs.
            if (request.CategoryId <= 0)
            {
                return "At least one Inventory type is required.";
            }

            bool allInventoryCategoryIdsValid =
                await _inventoryRepo.IsValidInventoryCategoryIdAsync(
                    orgId,
                    request.CategoryId,
                    moduleId).ConfigureAwait(false);

            if (!allInventoryCategoryIdsValid)
            {
                return "One or more Inventory type ids are invalid.";
            }

            return null;
        }

        /// <summary>
        /// Same checks and messages as ValidateCreateInputAsync, applied to the update request.
        /// </summary>
        private async Task<string> ValidateUpdateInputAsync(
            UpdateInventoryRequestDto request,
            int orgId,
            int moduleId)
        {
            string organisationAndSiteValidationError =
                await ValidateOrganisationAndSiteAsync(orgId, request.SiteIds).ConfigureAwait(false);

            if (!string.IsNullOrWhiteSpace(organisationAndSiteValidationError))
            {
                return organisationAndSiteValidationError;
            }

            if (request.CategoryId <= 0)
            {
                return "At least one Inventory type is required.";
            }

            bool allInventoryCategoryIdsValid =
                await _inventoryRepo.IsValidInventoryCategoryIdAsync(
                    orgId,
                    request.CategoryId,
                    moduleId).ConfigureAwait(false);

            if (!allInventoryCategoryIdsValid)
            {
                return "One or more Inventory type ids are invalid.";
            }

            return null;
        }

        /// <summary>
        /// Returns an error when the organisation is missing or a requested site is not returned by
        /// GetLocationsByOrgIdAndIds; null or empty siteIds skip the site check.
        /// </summary>
        private async Task<string> ValidateOrganisationAndSiteAsync(
            int orgId,
            List<int> siteIds)
        {
            OrganisationDBO organisation = await new OrganisationRepo(_conn)
                .GetOrgById(orgId).ConfigureAwait(false);

            if (organisation == null)
            {
                return "No Organisation found for given orgId";
            }

            if (siteIds != null && siteIds.Any())
            {
                // Duplicates are removed before counting: [5, 5, 7] asks for {5, 7} and needs two
                // locations back, so one missing site fails the whole request.
                var requestedSiteIds = siteIds.Distinct().ToList();
                var locations = new IncidentsRepo(_conn).GetLocationsByOrgIdAndIds(orgId, requestedSiteIds.ToArray());

                if (locations == null || locations.Count != requestedSiteIds.Count)
                {
                    return "Site not found or inactive for given site Id";
                }
            }

            return null;
        }

        /// <summary>
        /// Gives every item a non-null AssociatedModules list, fetched for all items with one call
        /// keyed by inventory id. Items without an entry get an empty list, and a null or empty
        /// input returns without querying.
        /// </summary>
        private async Task AttachAssociatedModulesToInventoryListAsync(int orgId, int moduleId, List<InventoryResponseDto> inventoryList)
        {
            if (inventoryList == null || !inventoryList.Any())
            {
                return;
            }

            List<int> inventoryIds = inventoryList.Select(i => i.Id).ToList();

            var associationsMap = await ModuleAssociationHelper.GetAssociatedRecordsForListAsync(
                _connectionString, orgId, moduleId, inventoryIds).ConfigureAwait(false);

            foreach (InventoryResponseDto item in inventoryList)
            {
                if (associationsMap.TryGetValue(item.Id, out var associations))
                {
                    item.AssociatedModules = associations;
                }
                else
                {
                    item.AssociatedModules = new List<AssociatedModuleRecordDto>();
                }
            }
        }

        /// <summary>
        /// Writes the full filtered inventory list to a file under the configured exports folder
        /// and returns its relative path. The filter is narrowed as in GetAllInventory, but paging
        /// is cleared so every matching row is exported. Dates are converted to the organisation's
        /// time zone before the table is built.
        /// </summary>
        public async Task<BaseResponse> ExportInventoriesAsync(
            int orgId,
            InventoryFilterParamDto filter)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                // Read before the first await; the continuations below use ConfigureAwait(false)
                // and may run where HttpContext.Current is not set.
                HttpContext httpContext = HttpContext.Current;
                var organisationRepo = new OrganisationRepo(_conn);
                var organisation = await organisationRepo.GetOrgById(orgId).ConfigureAwait(false);
                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                filter = filter ?? new InventoryFilterParamDto();
                if (filter.SiteIds == null || !filter.SiteIds.Any())
                {
                    filter.SiteIds = new IncidentsRepo(_conn)
                        .GetUserAccessibleSites(orgId, _currentUserDetails.CurentUserId);
                }

                int moduleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Inventory");
                filter.CategoryIds = ResolveAccessibleModuleTypeIds(_connectionString, _currentUserDetails.CurentUserId, orgId, moduleId, filter.CategoryIds);
                // Clearing both turns paging off, so the repository returns every matching row.
                filter.PageNumber = null;
                filter.PageLimit = null;

                var inventoryList = await _inventoryRepo.GetAllInventoryAsync(orgId, filter).ConfigureAwait(false);

                await AttachAssociatedModulesToInventoryListAsync(orgId, moduleId, inventoryList?.InventoryList).ConfigureAwait(false);

                // No matching rows returns Fail and creates no file.
                if (inventoryList?.InventoryList == null || !inventoryList.InventoryList.Any())
                {
                    response.Message = "Inventory not found.";
                    return response;
                }

                string folderPath = ConfigurationManager.AppSettings["INVENTORY_EXPORTS_FOLDER"];
                string dateFormat = ConfigurationManager.AppSettings["EXPORTED_FILE_DATE_FORMAT"];
                string timeZone = organisationRepo.GetTimeZoneByOrgId(orgId);

                // The file name is a fixed prefix followed by the organisation's local time,
                // formatted with the EXPORTED_FILE_DATE_FORMAT setting.
                var currentTime = TimeConverter.LocalTime(DateTime.UtcNow, timeZone);
                string mainSheetName = $"{"TELMEVO_INV_"}{currentTime.ToString(dateFormat)}";
                // Kept relative because this path is returned to the client; MapPath resolves it
                // under the application root for writing.
                string exportFileName = Path.Combine(folderPath, $"{mainSheetName}{".csv"}");
                string absoluteFilePath = httpContext.Server.MapPath("~/" + exportFileName);
                string directoryPath = Path.GetDirectoryName(absoluteFilePath);

                // Creates the exports folder the first time it is needed.
                if (!Directory.Exists(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                }

                // Converts the timestamps in place on the DTOs, so the table below formats local
                // times.
                foreach (var item in inventoryList.InventoryList)
                {
                    item.CreatedOn = TimeConverter.LocalTime(item.CreatedOn, timeZone);
                    item.ModifiedOn = TimeConverter.LocalTime(item.ModifiedOn, timeZone);
                }

                DataTable mainSheetData = ConvertInventoryToDataTable(inventoryList.InventoryList);

                // Writes a main sheet only; the dictionary of extra sheets is empty.
                ExcelHelper.WriteMultipleSheetsDataToExcel(
                    new KeyValuePair<string, DataTable>(mainSheetName, mainSheetData),
                    new Dictionary<string, DataTable>(),
                    absoluteFilePath);

                response.Status = ResponseStatus.Success;
                response.Data = new BaseResponseData
                {
                    ExportResponse = new ExportResponse
                    {
                        FilePath = exportFileName
                    }
                };
            }
            catch (Exception ex)
            {
                LogError(ex, null, "ExportInventoriesAsync");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }

        /// <summary>
        /// Adds one string column per heading and one row per item, in list order.
        /// </summary>
        private DataTable ConvertInventoryToDataTable(List<InventoryResponseDto> inventoryList)
        {
            var dataTable = new DataTable();

            // Day, abbreviated month, four-digit year and 12-hour time with an AM/PM marker.
            const string timeFormat = "dd-MMM-yyyy hh:mm tt";

            dataTable.Columns.Add("Inventory UID");
            dataTable.Columns.Add("Created On");
            dataTable.Columns.Add("Modified On");
            dataTable.Columns.Add("Site");
            dataTable.Columns.Add("Raised by");
            dataTable.Columns.Add("Inventory Category");
            dataTable.Columns.Add("Status");

            foreach (var item in inventoryList)
            {
                var row = dataTable.NewRow();

                row["Inventory UID"] = item.Uid;
                row["Created On"] = item.CreatedOn.ToString(timeFormat);
                row["Modified On"] = item.ModifiedOn.ToString(timeFormat);
                // Site names joined with ", ", or an empty string when the item has no sites.
                row["Site"] = (item.Sites != null && item.Sites.Any()) ? string.Join(", ", item.Sites.Select(s => s.SiteName)) : string.Empty;
                row["Raised by"] = item.InitiatedByName;
                row["Inventory Category"] = item.CategoryName;
                row["Status"] = item.InventoryStatusName;

                dataTable.Rows.Add(row);
            }

            return dataTable;
        }
    }
}

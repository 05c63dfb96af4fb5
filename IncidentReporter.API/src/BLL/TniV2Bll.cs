/*
 * Creates, updates, fetches, lists and soft-deletes TNI V2 records for an organisation, and each
 * public method returns a BaseResponse whose status starts as Fail and becomes Success, or Error
 * on an exception. Create and update first check the organisation, module, category and site. They
 * then resolve the caller's role ids and ask EntityStateWorkflowHandler for the record's workflow
 * state, all before the shared MySqlConnection is opened and a transaction begun. After that, the
 * main row and its checks row are written through the repository with that transaction, an audit
 * entry is recorded and module associations are synced, and a failed insert, update or sync rolls
 * back. Each write method's finally block closes the connection if it is open, and the reads
 * attach associated module records to every item they return.
 */
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.TniV2;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MySql.Data.MySqlClient;
using IncidentReporter.DAL.Repositories;
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Helpers;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;

namespace IncidentReporter.API.BLL
{
    public class TniV2Bll : BaseBLL
    {
        /// <summary>
        /// Caller identity; its CurentUserId becomes CreatedBy/ModifiedBy, the workflow user and
        /// the user on each transition-history entry.
        /// </summary>
        private readonly RequestParams _currentUserDetails;
        /// <summary>
        /// Kept for the calls that take a connection string instead of the shared connection: user
        /// details, accessible-category resolution and association lookups.
        /// </summary>
        private readonly string _connectionString;
        /// <summary>
        /// One connection per instance, shared by the repository, the other repositories built on
        /// it and the transactions; write methods open it just before BeginTransaction and close it
        /// in their finally blocks.
        /// </summary>
        private readonly MySqlConnection _conn;
        /// <summary>
        /// Bound to the shared connection, so the writes that receive a transaction run inside the
        /// transaction begun on that connection.
        /// </summary>
        private readonly TniV2Repo _repo;

        /// <summary>
        /// The connection is created here but not opened; each write method opens it itself right
        /// before its transaction.
        /// </summary>
        public TniV2Bll(string connectionString, RequestParams currentUserDetails)
        {
            _currentUserDetails = currentUserDetails;
            _connectionString = connectionString;
            _conn = new MySqlConnection(connectionString);
            _repo = new TniV2Repo(_conn);
        }

        /// <summary>
        /// Creates a record in its initial workflow state, with optional checks, an audit entry and
        /// module associations. It returns Fail with a message for bad input or a refused workflow
        /// start, Error for a missing initial state type or any exception, and Success with the new
        /// Id otherwise.
        /// </summary>
        public async Task<BaseResponse> CreateTniV2Async(int orgId, CreateTniV2RequestDto request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            // Stays null until the connection is opened, so the catch block rolls back only when a
            // transaction was actually begun.
            MySqlTransaction transaction = null;
            try
            {
                if (request == null)
                {
                    response.Message = "Invalid request payload. Missing required fields.";
                    return response;
                }


                // The module id is looked up by name on each call and feeds validation, workflow
                // initialisation, the audit entry and association sync.
                var moduleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("TNI V2");

                // Validation returns the message of the first failing rule, or null when all pass;
                // any non-blank message ends the call with Fail.
                var validationError = await ValidateCreateInputAsync(request, orgId, moduleId).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(validationError))
                {
                    response.Message = validationError;
                    return response;
                }

                // The start trigger names the workflow trigger that opens the record, so the
                // initial state cannot be resolved without it.
                if (string.IsNullOrWhiteSpace(request.StartTrigger))
                {
                    response.Message = "Start trigger for record is not found.";
                    return response;
                }

                // Only roles with an id take part in workflow permission checks. Entries with a
                // null MimetoRoleId are dropped.
                var userMimetoRoles = new UsersRepo(_conn)
                    .GetUserMimetoRoleByUserIdOrgId(_currentUserDetails.CurentUserId, orgId)
                    .Where(x => x.MimetoRoleId.HasValue)
                    .Select(x => x.MimetoRoleId.Value)
                    .ToList();

                // Workflow dimensions are derived from the category, so different categories can
                // resolve to different initial states.
                var workflowDimensions = EntityStateWorkflowHandler.GetWorkflowDimensions(request.CategoryId);

                // The handler chooses the initial state from the start trigger, the dimensions and
                // the caller's id and role ids; only IsSuccess, ErrorMessage, StateName and
                // StateTypeId are read from its result.
                var initialWorkflowResult = await new EntityStateWorkflowHandler().InitializeWorkflowStateAsync(
                    orgId,
                    moduleId,
                    new InitializeWorkflowStateRequestDto
                    {
                        Dimensions = workflowDimensions,
                        StartTriggerName = request.StartTrigger,
                        User = new UserContextDto
                        {
                            UserId = _currentUserDetails.CurentUserId,
                            Roles = userMimetoRoles
                        }
                    }
                ).ConfigureAwait(false);

                if (!initialWorkflowResult.IsSuccess)
                {
                    response.Message = initialWorkflowResult.ErrorMessage;
                    return response;
                }

                // A successful result with no state type id is reported as Error rather than Fail,
                // because the row needs a TniStateTypeId value.
                if (!initialWorkflowResult.StateTypeId.HasValue)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Unable to find any valid initial workflow state for the given organisation and module";
                    return response;
                }

                var createdBy = _currentUserDetails.CurentUserId;
                // One timestamp is reused for CreatedOn and ModifiedOn on both the TNI row and the
                // checks row, so they match exactly.
                var utcNow = DateTime.UtcNow;
                // The Uid is built before the transaction from the organisation's serial, e.g.
                // serial 42 gives "TNIV2/00042".
                var uid = await GenerateTniV2UidAsync(orgId).ConfigureAwait(false);

                var dbo = new TniV2Dbo
                {
                    Uid = uid,
                    OrganisationId = orgId,
                    SiteId = request.SiteId,
                    CategoryId = request.CategoryId,
                    TniState = initialWorkflowResult.StateName,
                    TniStateTypeId = initialWorkflowResult.StateTypeId.Value,
                    CreatedOn = utcNow,
                    ModifiedOn = utcNow,
                    CreatedBy = createdBy,
                    ModifiedBy = createdBy,
                    Status = RecordStatus.Active
                };

                // These user details supply the display name for the audit entry and the name and
                // photo for the history entry; a null result leaves those fields null.
                var transitionUserAuditLog = await new UsersRepo(_connectionString)
                    .GetUserDetailsAsync(createdBy, orgId)
                    .ConfigureAwait(false);

                // The history entry records the fixed trigger "Create", not the request's
                // StartTrigger.
                var transitionHistory = BuildTransitionHistory(
                    stateName: initialWorkflowResult.StateName,
                    stateTypeId: initialWorkflowResult.StateTypeId.Value,
                    trigger: "Create",
                    user: transitionUserAuditLog,
                    userMimetoRoles: userMimetoRoles);
                // The history entry takes its location from the submitted checks payload.
                transitionHistory.Location = GeoHelper.ExtractLocationFromChecks(request.Checks);

                // All lookups and object building happen before this point, so the connection is
                // open and the transaction held only for the writes.
                _conn.Open();
                transaction = _conn.BeginTransaction();

                // A non-positive id counts as a failed insert; the transaction is rolled back and
                // nothing else is written.
                var tniId = await _repo.InsertTniV2Async(dbo, transaction).ConfigureAwait(false);
                if (tniId <= 0)
                {
                    transaction.Rollback();
                    response.Message = "Failed to create TNI V2.";
                    return response;
                }

                // Checks are optional on create. When they are absent no checks row is inserted,
                // and a later update inserts one instead of updating it. When present they are
                // stored as compact JSON with no indentation.
                if (request.Checks != null)
                {
                    var checksDbo = new TniChecksV2Dbo
                    {
                        TniId = tniId,
                        OrganisationId = orgId,
                        Checks = request.Checks.ToString(Formatting.None),
                        CreatedOn = utcNow,
                        ModifiedOn = utcNow,
                        CreatedBy = createdBy,
                        ModifiedBy = createdBy,
                        Status = RecordStatus.Active
                    };

                    await _repo.InsertTniChecksV2Async(checksDbo, transaction).ConfigureAwait(false);
                }

                // OldValue is null because the record had no prior state; NewValue holds the site,
                // category and checks token from the request.
                var auditLog = new AuditLogRecordsDbo
                {
                    ModuleId = moduleId,
                    EntityId = tniId,
                    OrganisationId = orgId,
                    OldValue = null,
                    NewValue = BuildAuditValue(request),
                    CreatedBy = createdBy,
                    CreatedByName = transitionUserAuditLog?.DisplayName,
                    CreatedOn = DateTime.UtcNow,
                    TransitionHistoryData = transitionHistory
                };
                await new AuditLogHistoryRepo(_conn).InsertAuditLogRecordAsync(auditLog).ConfigureAwait(false);

                // Associations are synced from the category and checks with isUpdate false, since
                // the record is new; a false result rolls back the TNI and checks inserts made on
                // this transaction.
                var associationSynced = await ModuleAssociationHelper.SyncAssociationsAsync(
                    _conn,
                    transaction,
                    orgId,
                    moduleId,
                    tniId,
                    request.CategoryId,
                    request.Checks,
                    createdBy,
                    isUpdate: false).ConfigureAwait(false);

                if (!associationSynced)
                {
                    transaction.Rollback();
                    response.Message = "Failed to sync module associations.";
                    return response;
                }

                // The commit is reached only after the insert succeeded and the association sync
                // returned true.
                transaction.Commit();
                response.Status = ResponseStatus.Success;
                response.Message = "TNI V2 created successfully.";
                response.Data = new { Id = tniId };
                return response;
            }
            catch (Exception ex)
            {
                // A failure before BeginTransaction leaves the transaction null, so there is
                // nothing to roll back.
                transaction?.Rollback();
                LogError(ex, null, nameof(CreateTniV2Async));
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                return response;
            }
            finally
            {
                // Runs on success, Fail and exception alike, closing the shared connection only
                // when it is open.
                if (_conn.State == System.Data.ConnectionState.Open)
                {
                    _conn.Close();
                }
            }
        }

        /// <summary>
        /// Applies edits and a workflow transition to an existing record, then inserts or updates
        /// its checks row with the history appended. It records old and new values in the audit log
        /// and uses the same Fail, Error and Success pattern as creation.
        /// </summary>
        public async Task<BaseResponse> UpdateTniV2ByIdAsync(int orgId, int tniId, UpdateTniV2RequestDto request)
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

                var moduleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("TNI V2");
                // The stored row supplies the current state, the creator and the old values for
                // the audit entry; a missing row ends the call with Fail.
                var existingTni = await _repo.GetTniV2RecordByIdAsync(orgId, tniId).ConfigureAwait(false);
                if (existingTni == null)
                {
                    response.Message = "TNI V2 not found.";
                    return response;
                }

                var validationError = await ValidateUpdateInputAsync(request, orgId, moduleId, tniId).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(validationError))
                {
                    response.Message = validationError;
                    return response;
                }

                // Same role-id filtering as on create.
                var userMimetoRoles = new UsersRepo(_conn)
                    .GetUserMimetoRoleByUserIdOrgId(_currentUserDetails.CurentUserId, orgId)
                    .Where(x => x.MimetoRoleId.HasValue)
                    .Select(x => x.MimetoRoleId.Value)
                    .ToList();

                var workflowDimensions = EntityStateWorkflowHandler.GetWorkflowDimensions(request.CategoryId);

                // The handler receives the current state, trigger, comments and actor context,
                // along with this response object. On failure the response is returned exactly as
                // the handler left it.
                var workflowTransitionResult = await new EntityStateWorkflowHandler().ExecuteWorkflowTransitionAsync(
                    orgId,
                    moduleId,
                    existingTni.Id,
                    existingTni.TniState,
                    _currentUserDetails.CurentUserId,
                    userMimetoRoles,
                    existingTni.CreatedBy,
                    request.Trigger,
                    request.Comments,
                    response,
                    null,
                    workflowDimensions,
                    request.ActorContext
                ).ConfigureAwait(false);

                if (!workflowTransitionResult.IsSuccess)
                {
                    return response;
                }

                // When the transition leaves the state unchanged, these new state values are not
                // written; the stored state is kept below.
                var isEntityStateChanged = workflowTransitionResult.IsEntityStateChanged;
                var newEntityState = workflowTransitionResult.NewState;
                var newStateTypeId = workflowTransitionResult.NewStateTypeId;

                var currentUserId = _currentUserDetails.CurentUserId;
                var utcNow = DateTime.UtcNow;

                // Read before the transaction. The existing checks row decides insert versus
                // update, and supplies the prior history and the old checks for the audit entry.
                var existingChecks = await _repo.GetTniChecksV2Async(orgId, tniId).ConfigureAwait(false);
                var transitionUserAuditLog = await new UsersRepo(_connectionString)
                    .GetUserDetailsAsync(currentUserId, orgId)
                    .ConfigureAwait(false);

                // A blank trigger is recorded as "Update", so plain edits still leave a history
                // entry.
                var transitionHistory = BuildTransitionHistory(
                    stateName: newEntityState,
                    stateTypeId: newStateTypeId,
                    trigger: string.IsNullOrWhiteSpace(request.Trigger)
                        ? "Update"
                        : request.Trigger,
                    user: transitionUserAuditLog,
                    userMimetoRoles: userMimetoRoles);
                    
                transitionHistory.Location = GeoHelper.ExtractLocationFromChecks(request.Checks);

                // State fields come from the transition only when it changed the state; otherwise
                // the stored TniState and TniStateTypeId are written back unchanged.
                var dbo = new TniV2Dbo
                {
                    Id = tniId,
                    OrganisationId = orgId,
                    SiteId = request.SiteId,
                    CategoryId = request.CategoryId,
                    TniState = isEntityStateChanged ? newEntityState : existingTni.TniState,
                    TniStateTypeId = isEntityStateChanged ? newStateTypeId.Value : existingTni.TniStateTypeId,
                    ModifiedOn = utcNow,
                    ModifiedBy = currentUserId,
                    Status = RecordStatus.Active
                };

                _conn.Open();
                transaction = _conn.BeginTransaction();

                // A non-positive count means the row was not updated, so the transaction is rolled
                // back before the checks row is touched.
                var updated = await _repo.UpdateTniV2Async(dbo, transaction).ConfigureAwait(false);
                if (updated <= 0)
                {
                    transaction.Rollback();
                    response.Message = "Failed to update TNI V2.";
                    return response;
                }

                // The whole history is rewritten with the new entry at the end; e.g. a stored
                // array of two entries comes back with three.
                var mergedTransitionHistory = AppendTransitionHistory(existingChecks?.TransitionHistory, transitionHistory);

                // Unlike create, a checks row is always written on update; a null Checks stores
                // null checks while still keeping the merged history.
                var checksDbo = new TniChecksV2Dbo
                {
                    TniId = tniId,
                    OrganisationId = orgId,
                    Checks = request.Checks?.ToString(Formatting.None),
                    TransitionHistory = mergedTransitionHistory,
                    CreatedOn = utcNow,
                    ModifiedOn = utcNow,
                    CreatedBy = currentUserId,
                    ModifiedBy = currentUserId,
                    Status = RecordStatus.Active
                };

                // No checks row exists when the record was created without checks, so one is
                // inserted here instead.
                if (existingChecks == null)
                {
                    await _repo.InsertTniChecksV2Async(checksDbo, transaction).ConfigureAwait(false);
                }
                else
                {
                    await _repo.UpdateTniChecksV2Async(checksDbo, transaction).ConfigureAwait(false);
                }

                // OldValue is rebuilt from the stored row's site and category plus its parsed
                // checks; NewValue mirrors the request.
                var auditLog = new AuditLogRecordsDbo
                {
                    ModuleId = moduleId,
                    EntityId = tniId,
                    OrganisationId = orgId,
                    OldValue = BuildAuditValue(existingTni, existingChecks?.Checks),
                    NewValue = BuildAuditValue(request),
                    CreatedBy = currentUserId,
                    CreatedByName = transitionUserAuditLog?.DisplayName,
                    CreatedOn = DateTime.UtcNow,
                    TransitionHistoryData = transitionHistory
                };
                await new AuditLogHistoryRepo(_conn).InsertAuditLogRecordAsync(auditLog).ConfigureAwait(false);

                // isUpdate true is passed for an existing record; a false result rolls back the
                // TNI and checks writes.
                var associationSynced = await ModuleAssociationHelper.SyncAssociationsAsync(
                    _conn,
                    transaction,
                    orgId,
                    moduleId,
                    tniId,
                    request.CategoryId,
                    request.Checks,
                    currentUserId,
                    isUpdate: true).ConfigureAwait(false);

                if (associationSynced == false)
                {
                    transaction.Rollback();
                    response.Message = "Failed to sync module associations.";
                    return response;
                }

                transaction.Commit();
                response.Status = ResponseStatus.Success;
                response.Message = "TNI V2 updated successfully.";
                response.Data = new { Id = tniId };
                return response;
            }
            catch (Exception ex)
            {
                // As on create, rollback happens only if the failure came after BeginTransaction.
                transaction?.Rollback();
                LogError(ex, null, nameof(UpdateTniV2ByIdAsync));
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                return response;
            }
            finally
            {
                if (_conn.State == System.Data.ConnectionState.Open)
                {
                    _conn.Close();
                }
            }
        }

        /// <summary>
        /// Fetches one record and attaches its associated modules; a missing record returns Fail
        /// with a message, and an exception returns Error.
        /// </summary>
        public async Task<BaseResponse> GetTniV2ByIdAsync(int orgId, int tniId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // This read returns the TniV2ResponseDto shape used for output, not the stored row
                // that the write paths load.
                var tni = await _repo.GetTniV2ByIdAsync(orgId, tniId).ConfigureAwait(false);
                if (tni == null)
                {
                    response.Message = "TNI V2 not found.";
                    return response;
                }

                var moduleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("TNI V2");
                await AttachAssociatedModulesToTniAsync(orgId, moduleId, tni).ConfigureAwait(false);

                response.Status = ResponseStatus.Success;
                response.Data = tni;
                return response;
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(GetTniV2ByIdAsync));
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                return response;
            }
        }

        /// <summary>
        /// Lists the organisation's records, limited to categories the caller may access, and
        /// attaches associated modules to every returned item.
        /// </summary>
        public async Task<BaseResponse> GetTniV2ListAsync(int orgId, TniV2FilterParamDto filter)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                // A null filter is replaced with a default one so the category resolution and the
                // repository query always get an object.
                filter = filter ?? new TniV2FilterParamDto();
                var moduleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("TNI V2");

                // The caller's requested CategoryIds are overwritten with the resolved accessible
                // ids, so the query only covers categories this user may see.
                filter.CategoryIds = ResolveAccessibleModuleTypeIds(
                    _connectionString,
                    _currentUserDetails.CurentUserId,
                    orgId,
                    moduleId,
                    filter.CategoryIds,
                    true);

                var data = await _repo.GetAllTniV2Async(orgId, moduleId, filter).ConfigureAwait(false);
                // Associations are loaded in one batch for all returned ids rather than one lookup
                // per record.
                await AttachAssociatedModulesToTniListAsync(orgId, moduleId, data.Tnis).ConfigureAwait(false);

                response.Status = ResponseStatus.Success;
                response.Data = data;
                return response;
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(GetTniV2ListAsync));
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                return response;
            }
        }

        /// <summary>
        /// Soft-deletes a record and its checks in one transaction; returns Fail when the record is
        /// missing or the delete reports no change.
        /// </summary>
        public async Task<BaseResponse> DeleteTniV2ByIdAsync(int orgId, int tniId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction transaction = null;
            try
            {
                // The existence check runs before the connection is opened, so a missing record
                // never starts a transaction.
                var tni = await _repo.GetTniV2RecordByIdAsync(orgId, tniId).ConfigureAwait(false);
                if (tni == null)
                {
                    response.Message = "TNI V2 not found.";
                    return response;
                }

                var currentUserId = _currentUserDetails.CurentUserId;
                _conn.Open();
                transaction = _conn.BeginTransaction();

                var deleted = await _repo.SoftDeleteTniV2ByIdAsync(orgId, tniId, currentUserId, transaction).ConfigureAwait(false);
                // A false result is reported with the same not-found message as a missing record.
                if (!deleted)
                {
                    transaction.Rollback();
                    response.Message = "TNI V2 not found.";
                    return response;
                }

                // Only the main row's result decides the outcome, so a record with no checks row
                // still deletes successfully.
                await _repo.SoftDeleteTniChecksV2ByTniIdAsync(orgId, tniId, currentUserId, transaction).ConfigureAwait(false);

                transaction.Commit();
                response.Status = ResponseStatus.Success;
                response.Message = "TNI V2 deleted successfully.";
                return response;
            }
            catch (Exception ex)
            {
                transaction?.Rollback();
                LogError(ex, null, nameof(DeleteTniV2ByIdAsync));
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
                return response;
            }
            finally
            {
                if (_conn.State == System.Data.ConnectionState.Open)
                {
                    _conn.Close();
                }
            }
        }

        /// <summary>
        /// Create and update share the same rules; these wrappers only pick the category and site
        /// from their request type.
        /// </summary>
        private async Task<string> ValidateCreateInputAsync(CreateTniV2RequestDto request, int orgId, int moduleId)
        {
            return await ValidateCommonInputAsync(orgId, moduleId, request.CategoryId, request.SiteId).ConfigureAwait(false);
        }

        private async Task<string> ValidateUpdateInputAsync(UpdateTniV2RequestDto request, int orgId, int moduleId, int tniId)
        {
            return await ValidateCommonInputAsync(orgId, moduleId, request.CategoryId, request.SiteId, tniId).ConfigureAwait(false);
        }

        /// <summary>
        /// Checks run in a fixed order and stop at the first failure: organisation exists, module
        /// id is positive, category id is positive and valid for the organisation and module, site
        /// id is positive and valid for the organisation. Returns null when all pass. E.g.
        /// categoryId 0 returns "TNI category is required." after the organisation lookup but
        /// before any category or site lookup.
        /// </summary>
        private async Task<string> ValidateCommonInputAsync(int orgId, int moduleId, int categoryId, int siteId, int? tniId = null)
        {
            var org = await new OrganisationRepo(_conn).GetOrgById(orgId).ConfigureAwait(false);
            if (org == null)
            {
                return "No Organisation found for given orgId";
            }

            if (moduleId <= 0)
            {
                return "TNI V2 module not found.";
            }

            if (categoryId <= 0)
            {
                return "TNI category is required.";
            }

            var hasValidCategory = await _repo.IsValidTrainingTniCategoryIdAsync(orgId, categoryId, moduleId).ConfigureAwait(false);
            if (!hasValidCategory)
            {
                return "Category configuration not found by ID";
            }

            if (siteId <= 0)
            {
                return "Site is required.";
            }

            var hasValidSite = await _repo.IsValidTniSiteIdAsync(orgId, siteId).ConfigureAwait(false);
            if (!hasValidSite)
            {
                return "No Site found for the given Id";
            }
            return null;
        }

        /// <summary>
        /// Pads the organisation's serial to at least five digits: 42 becomes "TNIV2/00042", while
        /// 123456 keeps all six digits as "TNIV2/123456".
        /// </summary>
        private async Task<string> GenerateTniV2UidAsync(int orgId)
        {
            var serialNumber = await _repo.GetTniV2SerialAsync(orgId).ConfigureAwait(false);
            var serial = serialNumber.ToString("D5");
            return string.Join("/", new List<string> { "TNIV2", serial });
        }

        /// <summary>
        /// Builds one history entry for the current user. Only the first role id is recorded, or
        /// null when the list is empty or null. WorkflowStateId is left null, and TransitionedAt is
        /// stamped here separately from the caller's timestamp.
        /// </summary>
        private AuditLogTransitionHistoryDbo BuildTransitionHistory(
            string stateName, int? stateTypeId, string trigger, UserOrganisationDBO user, List<int> userMimetoRoles)
        {
            var firstRoleId = userMimetoRoles?.Count > 0 ? (int?)userMimetoRoles.First() : null;
            return new AuditLogTransitionHistoryDbo
            {
                StateName = stateName,
                WorkflowStateId = null,
                StateTypeId = stateTypeId,
                Trigger = trigger,
                UserId = _currentUserDetails.CurentUserId,
                UserName = user?.DisplayName,
                UserMimetoRoleId = firstRoleId,
                TransitionedAt = DateTime.UtcNow,
                CreatedByPicture = user?.Photo
            };
        }

        /// <summary>
        /// Deserialises the stored JSON array, appends the entry and serialises it again. Blank
        /// input, JSON null and unparseable text all start a fresh list, so malformed history is
        /// replaced by a one-entry array instead of failing the update.
        /// </summary>
        private string AppendTransitionHistory(string existingTransitionHistory, AuditLogTransitionHistoryDbo history)
        {
            var historyList = new List<AuditLogTransitionHistoryDbo>();
            if (!string.IsNullOrWhiteSpace(existingTransitionHistory))
            {
                try
                {
                    historyList = JsonConvert.DeserializeObject<List<AuditLogTransitionHistoryDbo>>(existingTransitionHistory)
                                  ?? new List<AuditLogTransitionHistoryDbo>();
                }
                catch
                {
                    historyList = new List<AuditLogTransitionHistoryDbo>();
                }
            }
            historyList.Add(history);
            return JsonConvert.SerializeObject(historyList);
        }

        /// <summary>
        /// Audit snapshot of a create request; Checks carries the request's JSON token as given.
        /// </summary>
        private AuditLogTniV2Dbo BuildAuditValue(CreateTniV2RequestDto request)
        {
            return new AuditLogTniV2Dbo
            {
                SiteId = request.SiteId,
                CategoryId = request.CategoryId,
                Checks = request.Checks
            };
        }

        /// <summary>
        /// Same snapshot shape for an update request, so old and new values compare field by field.
        /// </summary>
        private AuditLogTniV2Dbo BuildAuditValue(UpdateTniV2RequestDto request)
        {
            return new AuditLogTniV2Dbo
            {
                SiteId = request.SiteId,
                CategoryId = request.CategoryId,
                Checks = request.Checks
            };
        }

        /// <summary>
        /// Rebuilds the audit snapshot of the stored record. Checks text that is blank or fails to
        /// parse becomes null instead of stopping the audit.
        /// </summary>
        private AuditLogTniV2Dbo BuildAuditValue(TniV2Dbo tni, string checksJson)
        {
            JToken checks = null;
            if (!string.IsNullOrWhiteSpace(checksJson))
            {
                try
                {
                    checks = JToken.Parse(checksJson);
                }
                catch
                {
                    checks = null;
                }
            }

            return new AuditLogTniV2Dbo
            {
                SiteId = tni.SiteId,
                CategoryId = tni.CategoryId,
                Checks = checks
            };
        }

        /// <summary>
        /// Uses the list lookup with a one-id list. If the returned map has no entry for the
        /// record, AssociatedModules keeps whatever the repository set.
        /// </summary>
        private async Task AttachAssociatedModulesToTniAsync(int orgId, int moduleId, TniV2ResponseDto tni)
        {
            var associatedModulesMap = await ModuleAssociationHelper.GetAssociatedRecordsForListAsync(
                _connectionString,
                orgId,
                moduleId,
                new List<int> { tni.Id },
                true).ConfigureAwait(false);

            if (associatedModulesMap.ContainsKey(tni.Id))
            {
                tni.AssociatedModules = associatedModulesMap[tni.Id];
            }
        }

        private async Task AttachAssociatedModulesToTniListAsync(int orgId, int moduleId, List<TniV2ResponseDto> tnis)
        {
            // A null or empty list returns early and skips the association lookup.
            if (tnis == null || !tnis.Any())
            {
                return;
            }

            var associatedModulesMap = await ModuleAssociationHelper.GetAssociatedRecordsForListAsync(
                _connectionString,
                orgId,
                moduleId,
                tnis.Select(x => x.Id).ToList(),
                true).ConfigureAwait(false);

            // Only records found in the map are updated; the rest keep their existing
            // AssociatedModules.
            foreach (var t in tnis)
            {
                if (associatedModulesMap.ContainsKey(t.Id))
                {
                    t.AssociatedModules = associatedModulesMap[t.Id];
                }
            }
        }
    }
}

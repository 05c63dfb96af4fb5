/*
 * Shared business logic for numbered record modules: create, update through a workflow trigger,
 * read, list and soft delete, with each subclass supplying the SQL through abstract hooks. Create
 * and update first validate the organisation, site and category and ask EntityStateWorkflowHandler
 * for the state. They then build a transition entry and an audit record. Only after that do they
 * open the shared connection and write the record, its checks row and its module associations in
 * one transaction. Any failed write rolls back, and finally closes the connection on every path.
 * Reads and lists check the organisation first, and the list also clamps paging and fills in the
 * site and pending-with-me filters.
 */
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
using IncidentReporter.DAL.Models.DTOs.NumberedRecords;
using IncidentReporter.DAL.Models.DTOs.ReportsV2;
using IncidentReporter.DAL.Repositories;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace IncidentReporter.API.BLL
{
    /// <summary>
    /// The business layer of the numbered record modules (R6 to R12). They have the Reports V2 shape: a record is
    /// created in the organisation's workflow (the State Router gives its first state), moved by the update's trigger,
    /// read, listed and soft-deleted; its checks, action checks and transition history live in the module's checks
    /// table. Each module's class (R6Bll ...) names its repository's methods; the logic is here once.
    /// </summary>
    public abstract class NumberedRecordBll<TRow, TChecksRow, TFilter> : BaseBLL
        where TRow : INumberedRecordRow, new()
        where TChecksRow : INumberedRecordChecksRow, new()
        where TFilter : INumberedRecordFilter, new()
    {
        protected readonly RequestParams _currentUserDetails;
        /// <summary>
        /// Kept for UsersRepo, which is built from the string rather than from the shared
        /// connection.
        /// </summary>
        protected readonly string _connectionString;
        /// <summary>
        /// One connection per instance, created closed. Repositories built here share it, and it is
        /// opened only around the transactions in create, update and delete.
        /// </summary>
        protected readonly MySqlConnection _conn;
        // The module's name in mimeto_modules and in its UID format page flag ("R6" -> R6UIDFormatOptions).
        private readonly string _moduleName;

        protected NumberedRecordBll(string connectionString, RequestParams currentUserDetails, string moduleName)
        {
            _currentUserDetails = currentUserDetails;
            _connectionString = connectionString;
            _conn = new MySqlConnection(connectionString);
            _moduleName = moduleName;
        }

        /// <summary>
        /// Used by ValidateInputAsync; false becomes the invalid type message.
        /// </summary>
        protected abstract Task<bool> IsValidCategoryIdAsync(int orgId, int categoryId, int moduleId);
        protected abstract Task<string> GetCategoryShortCodeByIdAsync(int orgId, int categoryId, int moduleId);
        /// <summary>
        /// Every UID the organisation already has in this module; GenerateUidAsync takes the next
        /// serial from these.
        /// </summary>
        protected abstract Task<List<string>> GetExistingUidsAsync(int orgId);
        /// <summary>
        /// The write hooks receive the open transaction. InsertRecordAsync must return the new id,
        /// and zero or less is read as failure. UpdateRecordAsync returns the affected row count,
        /// and zero or less also fails.
        /// </summary>
        protected abstract Task<int> InsertRecordAsync(TRow row, IDbTransaction tx);
        protected abstract Task<int> UpdateRecordAsync(TRow row, IDbTransaction tx);
        protected abstract Task<int> InsertChecksAsync(TChecksRow row, IDbTransaction tx);
        protected abstract Task<int> UpdateChecksAsync(TChecksRow row, IDbTransaction tx);
        protected abstract Task<TRow> GetRecordAsync(int orgId, int recordId);
        protected abstract Task<TChecksRow> GetChecksAsync(int recordId);
        protected abstract Task<object> GetDetailsAsync(int orgId, int recordId);
        protected abstract Task<object> QueryAllAsync(int orgId, TFilter filter);
        /// <summary>
        /// False is reported as not found and rolls back the transaction.
        /// </summary>
        protected abstract Task<bool> SoftDeleteAsync(int orgId, int recordId, int currentUserId, IDbTransaction tx);
        protected abstract Task<int> SoftDeleteChecksAsync(int recordId, int currentUserId, IDbTransaction tx);
        /// <summary>
        /// Ids of records waiting on the user; GetAllAsync uses them when ShowPendingWithMe is set.
        /// </summary>
        protected abstract List<int> GetPendingWithMeIds(int orgId, int moduleId, int currentUserId);

        /// <summary>
        /// Looks the module id up from _moduleName on every call; nothing is cached.
        /// </summary>
        private int ModuleId()
        {
            return new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName(_moduleName);
        }

        /// <summary>
        /// The current user's role ids in this organisation, with null ids dropped. The first one
        /// becomes UserMimetoRoleId on transition entries.
        /// </summary>
        private List<int> CurrentUserRoles(int orgId)
        {
            return new UsersRepo(_conn).GetUserMimetoRoleByUserIdOrgId(_currentUserDetails.CurentUserId, orgId)
                .Where(x => x.MimetoRoleId.HasValue)
                .Select(x => x.MimetoRoleId.Value)
                .ToList();
        }

        /// <summary>
        /// Builds one action-check entry. With a null action, only the user, state and time are
        /// set, and every workflow field stays null.
        /// </summary>
        private static ActionCheckEntryDto ActionEntry(int userId, string userName, string state, DateTime utcNow, ActorActionEntryDto action)
        {
            return new ActionCheckEntryDto
            {
                UserId = userId,
                UserName = userName,
                StateName = state,
                DynamicActor = action?.DynamicActorKey,
                TimestampUtc = utcNow,
                ActionType = action?.ActionType,
                TransitionId = action?.TransitionId,
                Trigger = action?.Trigger,
                MatchedRuleId = action?.MatchedRuleId,
                StageOrder = action?.StageOrder,
                IsFinalizingAction = action?.IsFinalizingAction,
                GroupKey = action?.GroupKey,
                Comments = action?.Comments,
                ActedOn = action?.ActedOn
            };
        }

        /// <summary>
        /// Creates a record in the workflow's initial state with a generated UID. Invalid input
        /// returns Fail with a message. A missing state type or category short code returns Error.
        /// Success returns the new id under the module name plus Id, such as R6Id.
        /// </summary>
        public async Task<BaseResponse> CreateAsync(int orgId, CreateReportsV2RequestDto request)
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

                int moduleId = ModuleId();

                // Validation runs before any workflow or UID work, so bad input leaves nothing
                // written.
                string validationResult = await ValidateInputAsync(orgId, request.SiteId, request.CategoryId, moduleId).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(validationResult))
                {
                    response.Message = validationResult;
                    return response;
                }

                // The start trigger names the transition the workflow starts from; a blank one
                // stops creation before the handler is called.
                if (string.IsNullOrWhiteSpace(request.StartTrigger))
                {
                    response.Message = "Start trigger for record is not found.";
                    return response;
                }

                var userRoles = CurrentUserRoles(orgId);
                // The workflow dimensions come from the category, and the handler also receives
                // the current user's id and roles.
                var initialWorkflowState = await new EntityStateWorkflowHandler().InitializeWorkflowStateAsync(
                    orgId,
                    moduleId,
                    new InitializeWorkflowStateRequestDto
                    {
                        Dimensions = EntityStateWorkflowHandler.GetWorkflowDimensions(request.CategoryId),
                        StartTriggerName = request.StartTrigger,
                        User = new UserContextDto
                        {
                            UserId = _currentUserDetails.CurentUserId,
                            Roles = userRoles
                        }
                    }).ConfigureAwait(false);

                if (!initialWorkflowState.IsSuccess)
                {
                    response.Message = initialWorkflowState.ErrorMessage;
                    return response;
                }

                string status = initialWorkflowState.StateName;
                int? statusTypeId = initialWorkflowState.StateTypeId;
                // A state without a type id cannot be stored, because the row's StateTypeId takes
                // a non-null value.
                if (statusTypeId == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Unable to find any valid initial workflow state for the given organisation and module";
                    return response;
                }

                int currentUserId = _currentUserDetails.CurentUserId;
                DateTime utcNow = DateTime.UtcNow;

                // The category's short code is a UID part, so a category without one stops
                // creation.
                string typeShortCode = await GetCategoryShortCodeByIdAsync(orgId, request.CategoryId, moduleId).ConfigureAwait(false);
                if (string.IsNullOrEmpty(typeShortCode))
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = _moduleName + " type not found or has no short code.";
                    return response;
                }
                var organisation = await new OrganisationRepo(_conn).GetOrgById(orgId).ConfigureAwait(false);
                var site = new IncidentsRepo(_conn).GetLocationByOrgIdAndId(orgId, request.SiteId);
                // A missing site gives a null short code, which GenerateUidAsync skips only when
                // SiteShortCode is optional. The serial is worked out here, before the
                // transaction, from the UIDs stored at this moment.
                string generatedUid = await GenerateUidAsync(orgId, organisation.OrganisationShortCode, site?.SiteShortCode, typeShortCode).ConfigureAwait(false);

                var toInsert = new TRow
                {
                    Uid = generatedUid,
                    OrganisationId = orgId,
                    SiteId = request.SiteId,
                    CategoryId = request.CategoryId,
                    State = status,
                    StateTypeId = statusTypeId.Value,
                    CreatedOn = utcNow,
                    ModifiedOn = utcNow,
                    CreatedBy = currentUserId,
                    ModifiedBy = currentUserId,
                    Status = RecordStatus.Active
                };

                var user = await new UsersRepo(_connectionString).GetUserDetailsAsync(currentUserId, orgId);
                // This Create entry starts the record's transition history and is also used as the
                // audit record's transition data.
                var createTransitionEntry = new AuditLogTransitionHistoryDbo
                {
                    StateName = status,
                    WorkflowStateId = null,
                    StateTypeId = statusTypeId,
                    Trigger = "Create",
                    UserId = currentUserId,
                    UserName = user?.DisplayName,
                    UserMimetoRoleId = userRoles.Count > 0 ? userRoles.First() : (int?)null,
                    TransitionedAt = DateTime.UtcNow,
                    CreatedByPicture = user?.Photo,
                    Location = GeoHelper.ExtractLocationFromChecks(request.Checks)
                };

                // The connection opens only here, after every read above, and all hook writes
                // below run on this transaction.
                _conn.Open();
                transaction = _conn.BeginTransaction();

                int insertedId = await InsertRecordAsync(toInsert, transaction).ConfigureAwait(false);
                // An id of zero or less means no row was inserted; rollback leaves nothing behind.
                if (insertedId <= 0)
                {
                    transaction.Rollback();
                    response.Message = "Failed to create " + _moduleName + ".";
                    return response;
                }

                // Without Checks, no checks row is made, so the record stores no checks, action
                // checks or transition history.
                if (request.Checks != null)
                {
                    await InsertChecksAsync(new TChecksRow
                    {
                        RecordId = insertedId,
                        OrganisationId = orgId,
                        Checks = request.Checks.ToString(Formatting.None),
                        ActionChecks = ActionChecksHelper.AppendAction(null, request.Checks, null,
                            ActionEntry(currentUserId, user?.DisplayName, status, utcNow, initialWorkflowState.RecordedAction)),
                        ListPageChecks = ListPageChecksHelper.BuildListPageChecksJson(request.Checks),
                        CreatedOn = utcNow,
                        ModifiedOn = utcNow,
                        CreatedBy = currentUserId,
                        ModifiedBy = currentUserId,
                        Status = RecordStatus.Active,
                        TransitionHistory = JsonConvert.SerializeObject(new List<AuditLogTransitionHistoryDbo> { createTransitionEntry })
                    }, transaction).ConfigureAwait(false);
                }

                // No transaction is passed to this audit insert.
                await new AuditLogHistoryRepo(_conn).InsertAuditLogRecordAsync(new AuditLogRecordsDbo
                {
                    ModuleId = moduleId,
                    EntityId = insertedId,
                    OrganisationId = orgId,
                    OldValue = null,
                    NewValue = new AuditLogNumberedRecordDbo { Checks = request.Checks },
                    CreatedBy = currentUserId,
                    CreatedByName = user?.DisplayName,
                    CreatedOn = DateTime.UtcNow,
                    TransitionHistoryData = createTransitionEntry
                });

                // Called with false here, where UpdateAsync passes true. A failed sync rolls back
                // the record and its checks.
                bool isAssociationSynced = await ModuleAssociationHelper.SyncAssociationsAsync(
                    _conn, transaction, orgId, moduleId, insertedId, request.CategoryId, request.Checks, currentUserId, false).ConfigureAwait(false);
                if (!isAssociationSynced)
                {
                    transaction.Rollback();
                    response.Message = "Failed to sync module associations.";
                    return response;
                }

                transaction.Commit();

                response.Status = ResponseStatus.Success;
                response.Message = _moduleName + " created successfully.";
                response.Data = new Dictionary<string, int> { { _moduleName + "Id", insertedId } };
            }
            catch (Exception ex)
            {
                // Rolls back only if the transaction was begun; an exception before
                // BeginTransaction skips this.
                transaction?.Rollback();
                LogError(ex, null, _moduleName + "." + nameof(CreateAsync));
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            finally
            {
                // Runs for every path, including the early returns inside try, so the shared
                // connection is always left closed.
                if (_conn.State == ConnectionState.Open)
                {
                    _conn.Close();
                }
            }

            return response;
        }

        /// <summary>
        /// Applies the request's trigger to an existing record, then saves the record, checks,
        /// action checks and associations. Uid, organisation and creation fields always come from
        /// the stored row, while site and category come from the request.
        /// </summary>
        public async Task<BaseResponse> UpdateAsync(int orgId, int recordId, UpdateReportsV2RequestDto request)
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

                // The record is read first, so an unknown id is reported as not found before
                // validation runs.
                var existing = await GetRecordAsync(orgId, recordId).ConfigureAwait(false);
                int moduleId = ModuleId();
                if (existing == null)
                {
                    response.Message = _moduleName + " not found.";
                    return response;
                }

                string validationResult = await ValidateInputAsync(orgId, request.SiteId, request.CategoryId, moduleId).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(validationResult))
                {
                    response.Message = validationResult;
                    return response;
                }

                // ExtractActionsTaken turns the stored action checks into the actions already
                // taken, and the workflow receives these with the trigger.
                var existingChecks = await GetChecksAsync(recordId).ConfigureAwait(false);
                var userRoles = CurrentUserRoles(orgId);
                // The handler receives the response object and may set its status and message. A
                // failed transition therefore returns response as the handler left it.
                var transitionResult = await new EntityStateWorkflowHandler()
                    .ExecuteWorkflowTransitionAsync(
                        orgId,
                        moduleId,
                        existing.Id,
                        existing.State,
                        _currentUserDetails.CurentUserId,
                        userRoles,
                        existing.CreatedBy,
                        request.Trigger,
                        request.Comments,
                        response,
                        ActionChecksHelper.ExtractActionsTaken(existingChecks?.ActionChecks),
                        EntityStateWorkflowHandler.GetWorkflowDimensions(request.CategoryId),
                        request.ActorContext,
                        null).ConfigureAwait(false);
                if (!transitionResult.IsSuccess)
                {
                    return response;
                }

                bool stateChanged = transitionResult.IsEntityStateChanged;
                string newEntityState = transitionResult.NewState;
                int? newStateTypeId = transitionResult.NewStateTypeId;
                // An AlreadyRecorded outcome is returned as an error carrying the handler's
                // message.
                if (transitionResult.Outcome == TransitionOutcome.AlreadyRecorded)
                {
                    response.Message = transitionResult.ErrorMessage;
                    response.Status = ResponseStatus.Error;
                    return response;
                }

                // For ApprovalRecorded, the state and type come from ApprovalProgress's
                // intermediate values instead of NewState; both become null if ApprovalProgress is
                // null.
                if (transitionResult.Outcome == TransitionOutcome.ApprovalRecorded)
                {
                    newEntityState = transitionResult.ApprovalProgress?.IntermediateState;
                    newStateTypeId = transitionResult.ApprovalProgress?.IntermediateStateTypeId;
                }

                // A changed state must carry a type id, because the row stores that id as a
                // non-null value.
                if (stateChanged && !newStateTypeId.HasValue)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "An unexpected error occurred.";
                    return response;
                }

                int currentUserId = _currentUserDetails.CurentUserId;
                DateTime utcNow = DateTime.UtcNow;

                // State and StateTypeId change only when the workflow reports a state change;
                // otherwise the stored values are kept.
                var toUpdate = new TRow
                {
                    Id = existing.Id,
                    Uid = existing.Uid,
                    OrganisationId = existing.OrganisationId,
                    SiteId = request.SiteId,
                    CategoryId = request.CategoryId,
                    State = stateChanged ? newEntityState : existing.State,
                    StateTypeId = stateChanged ? newStateTypeId.Value : existing.StateTypeId,
                    CreatedOn = existing.CreatedOn,
                    ModifiedOn = utcNow,
                    CreatedBy = existing.CreatedBy,
                    ModifiedBy = currentUserId,
                    Status = existing.Status
                };

                // Files attached in the comment section travel with the transition entry.
                var attachedFiles = new JArray();
                // Every section is scanned, and when several have SectionType comment, the last
                // one's SectionFiles is used. Each element must be a JSON object, or the cast
                // throws and the generic error is returned. A SectionFiles value that is not an
                // array sets attachedFiles to null.
                if (request.Checks?["Sections"] is JArray sections)
                {
                    foreach (JObject section in sections)
                    {
                        if (string.Equals(section["SectionType"]?.ToString(), "comment", StringComparison.OrdinalIgnoreCase))
                        {
                            attachedFiles = section["SectionFiles"] as JArray;
                        }
                    }
                }

                var user = await new UsersRepo(_connectionString).GetUserDetailsAsync(currentUserId, orgId);
                var transitionEntry = new AuditLogTransitionHistoryDbo
                {
                    StateName = newEntityState,
                    WorkflowStateId = null,
                    StateTypeId = newStateTypeId,
                    Trigger = request.Trigger,
                    UserId = currentUserId,
                    UserName = user?.DisplayName,
                    UserMimetoRoleId = userRoles.Count > 0 ? userRoles.First() : (int?)null,
                    TransitionedAt = DateTime.UtcNow,
                    CreatedByPicture = user?.Photo,
                    SectionFiles = attachedFiles,
                    Location = GeoHelper.ExtractLocationFromChecks(request.Checks)
                };

                // Old checks are parsed from the stored JSON so both sides of the audit record
                // hold tokens. This insert runs before BeginTransaction, so it is not part of the
                // transaction below.
                await new AuditLogHistoryRepo(_conn).InsertAuditLogRecordAsync(new AuditLogRecordsDbo
                {
                    ModuleId = moduleId,
                    EntityId = recordId,
                    OrganisationId = orgId,
                    OldValue = new AuditLogNumberedRecordDbo
                    {
                        Checks = existingChecks?.Checks != null ? JsonConvert.DeserializeObject<JToken>(existingChecks.Checks) : null
                    },
                    NewValue = new AuditLogNumberedRecordDbo { Checks = request.Checks },
                    CreatedBy = currentUserId,
                    CreatedByName = user?.DisplayName,
                    CreatedOn = DateTime.UtcNow,
                    TransitionHistoryData = transitionEntry
                });

                // Uses the stored state when the workflow gives no new state name.
                string actionTakenState = string.IsNullOrWhiteSpace(newEntityState) ? existing.State : newEntityState;
                // Built before the transaction but stored only when the request has Checks.
                var actionChecksJson = ActionChecksHelper.AppendAction(existingChecks?.ActionChecks, request.Checks, request.ActorContext,
                    ActionEntry(currentUserId, user?.DisplayName, actionTakenState, utcNow, transitionResult.RecordedAction));

                _conn.Open();
                transaction = _conn.BeginTransaction();

                int rows = await UpdateRecordAsync(toUpdate, transaction).ConfigureAwait(false);
                // Zero affected rows fails the update and rolls back.
                if (rows <= 0)
                {
                    transaction.Rollback();
                    response.Message = "Failed to update " + _moduleName + ".";
                    return response;
                }

                if (request.Checks != null)
                {
                    await UpdateChecksAsync(new TChecksRow
                    {
                        RecordId = recordId,
                        OrganisationId = orgId,
                        Checks = request.Checks.ToString(Formatting.None),
                        ActionChecks = actionChecksJson,
                        ListPageChecks = ListPageChecksHelper.BuildListPageChecksJson(request.Checks),
                        CreatedOn = utcNow,
                        ModifiedOn = utcNow,
                        CreatedBy = currentUserId,
                        ModifiedBy = currentUserId,
                        Status = RecordStatus.Active
                    }, transaction).ConfigureAwait(false);
                }

                // Called with true here, where CreateAsync passes false; a failed sync rolls back
                // the record and checks updates.
                bool isAssociationSynced = await ModuleAssociationHelper.SyncAssociationsAsync(
                    _conn, transaction, orgId, moduleId, recordId, request.CategoryId, request.Checks, currentUserId, true).ConfigureAwait(false);
                if (!isAssociationSynced)
                {
                    transaction.Rollback();
                    response.Message = "Failed to sync module associations.";
                    return response;
                }

                transaction.Commit();
                response.Status = ResponseStatus.Success;
                response.Message = _moduleName + " updated successfully.";
                response.Data = new Dictionary<string, int> { { _moduleName + "Id", recordId } };
                // Passes the workflow's NextUiScreen through to the caller.
                response.NextUiScreen = transitionResult.NextUiScreen;
            }
            catch (Exception ex)
            {
                transaction?.Rollback();
                LogError(ex, null, _moduleName + "." + nameof(UpdateAsync));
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
        /// Returns Fail when the organisation or the record is missing. On success, Data is
        /// whatever GetDetailsAsync returned.
        /// </summary>
        public async Task<BaseResponse> GetDetailsByIdAsync(int orgId, int recordId)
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

                var record = await GetDetailsAsync(orgId, recordId).ConfigureAwait(false);
                if (record == null)
                {
                    response.Message = _moduleName + " not found.";
                    return response;
                }

                response.Status = ResponseStatus.Success;
                response.Data = record;
            }
            catch (Exception ex)
            {
                LogError(ex, null, _moduleName + "." + nameof(GetDetailsByIdAsync));
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }

        /// <summary>
        /// Lists records through QueryAllAsync after normalising the filter, which is changed in
        /// place.
        /// </summary>
        public async Task<BaseResponse> GetAllAsync(int orgId, TFilter filter)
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

                filter = filter == null ? new TFilter() : filter;
                // A missing MAX_PAGE_LIMIT setting converts to 0, which then clamps every positive
                // PageLimit to 0.
                int maxPageLimit = Convert.ToInt32(ConfigurationManager.AppSettings["MAX_PAGE_LIMIT"]);
                // Example with a limit of 100: PageLimit 500 becomes 100, and PageNumber 0 then
                // becomes 1. With PageLimit 0 or less, PageNumber is left as given.
                filter.PageLimit = filter.PageLimit > maxPageLimit ? maxPageLimit : filter.PageLimit;
                filter.PageNumber = filter.PageLimit > 0
                    ? (filter.PageNumber > 0 ? filter.PageNumber : 1)
                    : filter.PageNumber;
                // An empty or null SiteIds is replaced with every site the current user can
                // access.
                if (filter.SiteIds == null || !filter.SiteIds.Any())
                {
                    filter.SiteIds = new IncidentsRepo(_conn).GetUserAccessibleSites(orgId, _currentUserDetails.CurentUserId);
                }
                if (filter.ShowPendingWithMe)
                {
                    var pendingWithMeIds = GetPendingWithMeIds(orgId, ModuleId(), _currentUserDetails.CurentUserId);
                    // When nothing is pending, the query still receives a non-empty list. Its only
                    // id, -1, matches no record, since CreateAsync treats ids of zero or less as
                    // failed inserts.
                    filter.PendingWithMeIds = pendingWithMeIds.Any() ? pendingWithMeIds : new List<int> { -1 };
                }

                response.Status = ResponseStatus.Success;
                response.Data = await QueryAllAsync(orgId, filter).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                LogError(ex, null, _moduleName + ".GetAll");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }

        /// <summary>
        /// Soft-deletes the record and then its checks in one transaction; the organisation and the
        /// record must both exist first.
        /// </summary>
        public async Task<BaseResponse> DeleteAsync(int orgId, int recordId)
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

                var existing = await GetRecordAsync(orgId, recordId).ConfigureAwait(false);
                if (existing == null)
                {
                    response.Message = _moduleName + " not found.";
                    return response;
                }

                int currentUserId = _currentUserDetails.CurentUserId;

                _conn.Open();
                transaction = _conn.BeginTransaction();

                // A false result rolls back and is reported as not found.
                if (!await SoftDeleteAsync(orgId, recordId, currentUserId, transaction).ConfigureAwait(false))
                {
                    transaction.Rollback();
                    response.Message = _moduleName + " not found.";
                    return response;
                }

                // The returned count is not checked, so a record without a checks row still
                // deletes.
                await SoftDeleteChecksAsync(recordId, currentUserId, transaction).ConfigureAwait(false);

                transaction.Commit();
                response.Status = ResponseStatus.Success;
                response.Message = _moduleName + " deleted successfully.";
            }
            catch (Exception ex)
            {
                transaction?.Rollback();
                LogError(ex, null, _moduleName + "." + nameof(DeleteAsync));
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
        /// The record number follows the organisation's "{Module}UIDFormatOptions" page flag, as Reports V2 does:
        /// its attributes in order, then a five-digit serial one above the highest already used under that prefix.
        /// </summary>
        private async Task<string> GenerateUidAsync(int orgId, string organisationShortCode, string siteShortCode, string typeShortCode)
        {
            string flagName = _moduleName + "UIDFormatOptions";
            var pageFlags = await new OrganisationRepo(_conn).GetOrganisationPreferences(orgId).ConfigureAwait(false);

            // PageFlags is a JSON array of objects, and the first object that has the flag's key
            // is used. Its nested value arrives as a JObject.
            var uidFormatFlag = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(pageFlags.PageFlags)
                                    .FirstOrDefault(p => p.ContainsKey(flagName));
            if (uidFormatFlag == null)
            {
                throw new InvalidOperationException(flagName + " not found in PageFlags.");
            }
            // Attributes must be present and non-empty. The exception thrown otherwise is caught
            // by CreateAsync and returned as the generic error.
            var uidConfig = (uidFormatFlag[flagName] as JObject)?.ToObject<InspectionUIDFormatOptions>();
            if (uidConfig == null || uidConfig.Attributes == null || !uidConfig.Attributes.Any())
            {
                throw new InvalidOperationException("Invalid " + _moduleName + " UID format configuration.");
            }
            string separator = uidConfig.Separator ?? "/";
            var optionalAttributes = uidConfig.OptionalAttributes ?? new List<string>();
            var parts = new List<string>();

            // Example: Attributes OrganisationShortCode, SiteShortCode, R6TypeShortCode,
            // CurrentYear and FiveDigitSerialNumber with separator / give the organisation code,
            // site code, type code and a two-digit year as parts. AppendNextSerial then adds the
            // serial.
            foreach (var attribute in uidConfig.Attributes)
            {
                // Only SiteShortCode can be skipped, and only when it is listed as optional and
                // the site has no code. Other optional attributes are handled as usual.
                if (optionalAttributes.Contains(attribute) && attribute == "SiteShortCode" && string.IsNullOrEmpty(siteShortCode))
                {
                    continue;
                }
                // The module's type attribute adds the category short code, or nothing when that
                // code is empty.
                if (attribute == _moduleName + "TypeShortCode")
                {
                    if (!string.IsNullOrEmpty(typeShortCode))
                        parts.Add(typeShortCode);
                    continue;
                }
                // The _SSC attribute adds the module name itself, such as R6.
                if (attribute == _moduleName + "_SSC")
                {
                    parts.Add(_moduleName);
                    continue;
                }
                switch (attribute)
                {
                    // No part is added for the serial here; AppendNextSerial adds it from the
                    // existing UIDs.
                    case "FiveDigitSerialNumber":
                        break;
                    case "OrganisationShortCode":
                        parts.Add(organisationShortCode);
                        break;
                    case "SiteShortCode":
                        parts.Add(siteShortCode);
                        break;
                    case "CurrentYear":
                        // Keeps the last two digits of the four-digit UTC year.
                        parts.Add(DateTime.UtcNow.Year.ToString().Substring(2));
                        break;
                    // An unrecognised attribute stops creation rather than producing a UID with a
                    // part missing.
                    default:
                        throw new InvalidOperationException("Unknown " + _moduleName + " UID attribute: " + attribute + ".");
                }
            }
            return WorkflowRecordHelper.AppendNextSerial(parts, separator, await GetExistingUidsAsync(orgId).ConfigureAwait(false));
        }

        /// <summary>
        /// Returns the first problem as a message, or null when the input is valid; callers treat
        /// any non-blank result as failure. Checks run in order: organisation and site, then a
        /// positive category id, then the category's validity for this organisation and module.
        /// </summary>
        private async Task<string> ValidateInputAsync(int orgId, int siteId, int categoryId, int moduleId)
        {
            var orgError = await WorkflowRecordHelper.ValidateOrganisationAndSiteAsync(_conn, orgId, siteId).ConfigureAwait(false);
            if (orgError != null)
            {
                return orgError;
            }

            if (categoryId <= 0)
            {
                return "At least one " + _moduleName + " type is required.";
            }

            if (!await IsValidCategoryIdAsync(orgId, categoryId, moduleId).ConfigureAwait(false))
            {
                return "One or more " + _moduleName + " type ids are invalid.";
            }

            return null;
        }
    }
}

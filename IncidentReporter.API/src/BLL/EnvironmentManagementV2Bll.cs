/*
 * Business layer for Environment Management records: it creates, updates, reads, lists and
 * soft-deletes them, and exports them to a spreadsheet or a PDF. Each method returns a
 * BaseResponse that starts as Fail and becomes Success only at the end of the normal path. Create
 * and update first validate the organisation, module, category and site, then run the entity state
 * workflow to get the record's state. They then write the main row, a checks row (checks JSON plus
 * transition history), an audit log entry and module associations inside one MySQL transaction,
 * which is rolled back when a checked step fails or anything throws. Reads and exports attach
 * associated module records by record id. Both exports try a jsReport path first and otherwise
 * write the file with a local helper and upload it with UploadFileToS3.
 */
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
using IncidentReporter.DAL.Models.DTOs.EnvironmentManagementV2;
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
    /// LogError, LogInfo and ResolveAccessibleModuleTypeIds are called unqualified here and come
    /// from BaseBLL.
    /// </summary>
    public class EnvironmentManagementV2Bll : BaseBLL
    {
        /// <summary>
        /// Caller identity: CurentUserId is stamped as creator or modifier, drives the role lookups
        /// and becomes the user id on every transition history entry.
        /// </summary>
        private readonly RequestParams _currentUserDetails;
        /// <summary>
        /// Used by repositories and helpers that are constructed from the connection string rather
        /// than from _conn.
        /// </summary>
        private readonly string _connectionString;
        /// <summary>
        /// One connection per instance, shared by _repo and by other repositories built on it.
        /// Write methods open it just before BeginTransaction and close it in finally, so they
        /// expect it closed on entry; two such calls must not overlap on one instance, because
        /// opening an already open MySqlConnection throws.
        /// </summary>
        private readonly MySqlConnection _conn;
        /// <summary>
        /// Repository for the record and checks tables, bound to _conn so that its write calls can
        /// be given the transaction begun on that connection.
        /// </summary>
        private readonly IncidentReporter.DAL.Repositories.EnvironmentManagementV2Repo _repo;

        /// <summary>
        /// Only builds the connection and repository; nothing is opened until a write method begins
        /// its transaction.
        /// </summary>
        public EnvironmentManagementV2Bll(string connectionString, RequestParams currentUserDetails)
        {
            _currentUserDetails = currentUserDetails;
            _connectionString = connectionString;
            _conn = new MySqlConnection(connectionString);
            _repo = new IncidentReporter.DAL.Repositories.EnvironmentManagementV2Repo(_conn);
        }

        /// <summary>
        /// Creates a record for orgId and puts the new id in Data. Validation, workflow
        /// initialisation, lookups and UID generation all run before the connection is opened, so a
        /// failure there returns with no transaction to undo. From the main insert onward, every
        /// write shares one transaction, which is committed only after the association sync
        /// succeeds.
        /// </summary>
        public async Task<BaseResponse> CreateEnvironmentManagementV2Async(int orgId, CreateEnvironmentManagementV2RequestDto request)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction transaction = null;
            // Captured at the start, before any awaited call; it is used later only when building
            // the QR code link for the checks.
            var urlReferrer = HttpContext.Current?.Request?.UrlReferrer?.ToString();

            try
            {
                // A null body fails at once, before any database call, with status Fail.
                if (request == null)
                {
                    response.Message = "Invalid request payload. Missing required fields.";
                    return response;
                }

                // Resolved through the module name lookup with its fallback;
                // ValidateCreateInputAsync rejects a non-positive result.
                var moduleId = GetEnvironmentManagementV2ModuleId();
                var validationMessage = await ValidateCreateInputAsync(request, orgId, moduleId).ConfigureAwait(false);

                if (!string.IsNullOrWhiteSpace(validationMessage))
                {
                    response.Message = validationMessage;
                    return response;
                }

                // Checked after the shared validation because the workflow initialisation below
                // passes it as StartTriggerName; a blank trigger returns Fail.
                if (string.IsNullOrWhiteSpace(request.StartTrigger))
                {
                    response.Message = "Start trigger for record is not found.";
                    return response;
                }

                // Only role rows that have an MimetoRoleId are kept. The workflow and the transition
                // history both see only those ids.
                var userMimetoRoles = new IncidentReporter.DAL.Repositories.UsersRepo(_conn)
                    .GetUserMimetoRoleByUserIdOrgId(_currentUserDetails.CurentUserId, orgId)
                    .Where(x => x.MimetoRoleId.HasValue)
                    .Select(x => x.MimetoRoleId.Value)
                    .ToList();

                // Builds the initial workflow request: dimensions come from the category, and the
                // user context carries the caller id and the filtered role ids.
                var setWorkFlow = new IncidentReporter.API.Handlers.EntityStateWorkflowHandler();

                var workflowRequest = new DAL.Models.DTOs.EntityStateWorkflow.InitializeWorkflowStateRequestDto
                {
                    Dimensions = Handlers.EntityStateWorkflowHandler.GetWorkflowDimensions(request.CategoryId),
                    StartTriggerName = request.StartTrigger,
                    User = new DAL.Models.DTOs.EntityStateWorkflow.UserContextDto
                    {
                        UserId = _currentUserDetails.CurentUserId,
                        Roles = userMimetoRoles
                    }
                };

                var initResult = await setWorkFlow.InitializeWorkflowStateAsync(orgId, moduleId, workflowRequest).ConfigureAwait(false);

                // A failed initialisation passes the handler's ErrorMessage through, and the
                // status stays Fail.
                if (!initResult.IsSuccess)
                {
                    response.Message = initResult.ErrorMessage;
                    return response;
                }

                // A success without a state type id is reported as Error, not Fail, because
                // StateTypeId.Value is read below to fill the record's non-nullable state type
                // column.
                if (initResult.StateTypeId == null)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Unable to find any valid initial workflow state for the given organisation and module";
                    return response;
                }

                var currentUserId = _currentUserDetails.CurentUserId;
                var utcNow = DateTime.UtcNow;
                // The organisation, site and category are used here only to build the UID; any of
                // them may be null, and GenerateEnvironmentManagementV2UidAsync then passes a null
                // short code on.
                var organisation = await new IncidentReporter.DAL.Repositories.OrganisationRepo(_connectionString).GetOrgById(orgId).ConfigureAwait(false);
                var site = new IncidentReporter.DAL.Repositories.IncidentsRepo(_connectionString).GetLocationByOrgIdAndId(orgId, request.SiteId);
                var category = await new IncidentReporter.DAL.Repositories.CategoryConfigurationsRepo(_connectionString)
                    .GetCategoryConfigurationByIdAsync(orgId, GetEnvironmentManagementV2ModuleId(), request.CategoryId).ConfigureAwait(false);
                // The UID is computed from the UIDs already stored for the organisation, before
                // the transaction is opened; configuration errors thrown inside surface as the
                // generic error from the catch below.
                var uid = await GenerateEnvironmentManagementV2UidAsync(orgId, organisation, site, category).ConfigureAwait(false);

                // Supplies the display name and photo for the transition history and the audit
                // log; a null result leaves those fields null.
                var userdetails = await new IncidentReporter.DAL.Repositories.UsersRepo(_connectionString).GetUserDetailsAsync(currentUserId, orgId).ConfigureAwait(false);
                // The first history entry uses the trigger label "Create" and the state returned
                // by workflow initialisation.
                var transitionHistory = BuildTransitionHistory(initResult.StateName, initResult.StateTypeId, "Create", userdetails, userMimetoRoles);
                transitionHistory.Location = GeoHelper.ExtractLocationFromChecks(request.Checks);
                // The variable holds the new Environment Management row; its state name and type
                // come from the workflow, and the created and modified stamps share one UTC
                // instant.
                var trainingRegister = new EnvironmentManagementV2Dbo
                {
                    Uid = uid,
                    OrganisationId = orgId,
                    SiteId = request.SiteId,
                    CategoryId = request.CategoryId,
                    EnvironmentManagementState = initResult.StateName,
                    EnvironmentManagementStateTypeId = initResult.StateTypeId.Value,
                    CreatedOn = utcNow,
                    ModifiedOn = utcNow,
                    CreatedBy = currentUserId,
                    ModifiedBy = currentUserId,
                    Status = RecordStatus.Active
                };

                // The connection is opened only here, so the early returns above never need to
                // close it.
                _conn.Open();
                transaction = _conn.BeginTransaction();

                var environmentManagementId = await _repo.InsertEnvironmentManagementV2Async(trainingRegister, transaction).ConfigureAwait(false);

                // A non-positive id is treated as a failed insert; the transaction is rolled back
                // and the status stays Fail.
                if (environmentManagementId <= 0)
                {
                    transaction.Rollback();
                    response.Message = "Failed to create Environment Management.";
                    return response;
                }

                //QR Code part
                if (request.Checks != null)
                {
                    // The checks row, and with it the first transition history entry, is written
                    // only when Checks is present. A create without checks stores no history row,
                    // although the audit log below still records the entry.
                    var orgSubdomain = await new IncidentReporter.DAL.Repositories.OrganisationRepo(_conn)
                   .GetSubDomainByOrgIdAsync(orgId).ConfigureAwait(false);
                    // Runs before Checks is serialised, so any change it makes to the checks token
                    // ends up in the stored JSON; the deep link it receives is built from the new
                    // id and orgId.
                    new IncidentReporter.API.Helpers.Utils().UpdateQrCodePath(request.Checks, "Environment Management", environmentManagementId, $"/#/environment-management/edit-environment-management/{environmentManagementId}?dlType=viewRecord&orgId={orgId}", orgSubdomain, urlReferrer);
                    // Checks are stored as compact JSON; TransitionHistory starts as a one-element
                    // JSON array, which later updates extend through AppendTransitionHistory.
                    var newChecks = new EnvironmentManagementChecksV2Dbo
                    {
                        EnvironmentManagementId = environmentManagementId,
                        OrganisationId = orgId,
                        Checks = request.Checks.ToString(Formatting.None),
                        TransitionHistory = JsonConvert.SerializeObject(new List<AuditLogTransitionHistoryDbo> { transitionHistory }),
                        CreatedOn = utcNow,
                        ModifiedOn = utcNow,
                        CreatedBy = currentUserId,
                        ModifiedBy = currentUserId,
                        Status = RecordStatus.Active
                    };

                    await _repo.InsertEnvironmentManagementChecksV2Async(newChecks, transaction).ConfigureAwait(false);
                }

                // OldValue is null because nothing existed before; NewValue holds the site,
                // category and checks from the request, and TransitionHistoryData repeats the
                // history entry stored with the checks.
                var auditLogRecord = new AuditLogRecordsDbo
                {
                    ModuleId = moduleId,
                    EntityId = environmentManagementId,
                    OrganisationId = orgId,
                    OldValue = null,
                    NewValue = BuildAuditValue(request),
                    CreatedBy = currentUserId,
                    CreatedByName = userdetails?.DisplayName,
                    CreatedOn = DateTime.UtcNow,
                    TransitionHistoryData = transitionHistory
                };

                await new IncidentReporter.DAL.Repositories.AuditLogHistoryRepo(_conn).InsertAuditLogRecordAsync(auditLogRecord).ConfigureAwait(false);

                // Association sync receives the open transaction, so a false result can undo the
                // record, checks and other transactional writes together; isUpdate is false for a
                // new record.
                var associationSaveResult = await ModuleAssociationHelper.SyncAssociationsAsync(_conn, transaction, orgId, moduleId, environmentManagementId, request.CategoryId, request.Checks, currentUserId, isUpdate: false).ConfigureAwait(false);

                if (!associationSaveResult)
                {
                    transaction.Rollback();
                    response.Message = "Failed to sync module associations.";
                    return response;
                }

                // Commit happens only after every step above has succeeded; only then is the
                // status set to Success with the new id.
                transaction.Commit();
                response.Status = ResponseStatus.Success;
                response.Message = "Environment Management created successfully.";
                response.Data = new BaseResponseData<int>(environmentManagementId);
            }
            catch (Exception ex)
            {
                // The transaction is still null when the exception came before BeginTransaction,
                // for example from validation or UID generation, hence the null-conditional call.
                transaction?.Rollback();
                LogError(ex, null, "CreateEnvironmentManagementV2Async");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            finally
            {
                // Covers both the exception path and the early returns made after the connection
                // was opened.
                if (_conn.State == ConnectionState.Open)
                {
                    _conn.Close();
                }
            }

            return response;
        }

        /// <summary>
        /// Updates site, category and checks for an existing record and runs the workflow
        /// transition named by request.Trigger. The state fields change only when the workflow
        /// reports a state change; otherwise the stored state is kept. Writes share one
        /// transaction, and the checks row is inserted or updated depending on whether one already
        /// exists.
        /// </summary>
        public async Task<BaseResponse> UpdateEnvironmentManagementV2ByIdAsync(int orgId, int environmentManagementId, UpdateEnvironmentManagementV2RequestDto request)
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

                // Loaded before validation so that a missing record returns "not found" with
                // status Fail; its current state and creator are also inputs to the workflow
                // transition.
                var existingTrainingRegister = await _repo.GetEnvironmentManagementV2RecordByIdAsync(orgId, environmentManagementId).ConfigureAwait(false);

                if (existingTrainingRegister == null)
                {
                    response.Message = "Environment Management not found.";
                    return response;
                }

                var moduleId = GetEnvironmentManagementV2ModuleId();
                // The same checks as create, with the record id passed along.
                var validationMessage = await ValidateUpdateInputAsync(request, orgId, moduleId, environmentManagementId).ConfigureAwait(false);

                if (!string.IsNullOrWhiteSpace(validationMessage))
                {
                    response.Message = validationMessage;
                    return response;
                }

                // Same role filtering as create: rows without an MimetoRoleId are dropped before
                // the workflow sees the caller's roles.
                var userMimetoRoles = new IncidentReporter.DAL.Repositories.UsersRepo(_conn)
                    .GetUserMimetoRoleByUserIdOrgId(_currentUserDetails.CurentUserId, orgId)
                    .Where(x => x.MimetoRoleId.HasValue)
                    .Select(x => x.MimetoRoleId.Value)
                    .ToList();

                var workflowDimensions = Handlers.EntityStateWorkflowHandler.GetWorkflowDimensions(request.CategoryId);
                var handler = new Handlers.EntityStateWorkflowHandler();
                // The transition is evaluated from the record's current state, the caller and
                // their roles, the record's creator, the trigger and comments, and the
                // category-based dimensions; the shared response object is passed in as well.
                var executionResult = await handler.ExecuteWorkflowTransitionAsync(
                    orgId,
                    moduleId,
                    environmentManagementId,
                    existingTrainingRegister.EnvironmentManagementState,
                    _currentUserDetails.CurentUserId,
                    userMimetoRoles,
                    existingTrainingRegister.CreatedBy,
                    request.Trigger,
                    request.Comments,
                    response,
                    null,
                    workflowDimensions,
                    request.ActorContext).ConfigureAwait(false);

                // On failure the response is returned as it stands, carrying whatever status and
                // message the handler set on it.
                if (!executionResult.IsSuccess)
                {
                    return response;
                }

                var isEntityStateChanged = executionResult.IsEntityStateChanged;
                var newState = executionResult.NewState;
                var newStateTypeId = executionResult.NewStateTypeId;

                var currentUserId = _currentUserDetails.CurentUserId;
                var utcNow = DateTime.UtcNow;

                // A reported state change without a state type id cannot be written to the
                // non-nullable column, so the update stops with status Error.
                if (executionResult.IsEntityStateChanged && !newStateTypeId.HasValue)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "An unexpected error occurred.";
                    return response;
                }

                // Read before the transaction starts; it decides between inserting and updating
                // the checks row, and it supplies both the old history to append to and the old
                // checks for the audit log.
                var existingChecks = await _repo.GetEnvironmentManagementChecksV2Async(orgId, environmentManagementId).ConfigureAwait(false);
                var userdetails = await new IncidentReporter.DAL.Repositories.UsersRepo(_connectionString).GetUserDetailsAsync(currentUserId, orgId).ConfigureAwait(false);
                // With no trigger the history entry is labelled "Update"; newState and
                // newStateTypeId are recorded as the handler returned them, even when the state
                // did not change.
                var transitionHistory = BuildTransitionHistory(newState, newStateTypeId, string.IsNullOrWhiteSpace(request.Trigger) ? "Update" : request.Trigger, userdetails, userMimetoRoles);
                transitionHistory.Location = GeoHelper.ExtractLocationFromChecks(request.Checks);
                // When the state is unchanged, the stored state name and type id are copied back,
                // so the row keeps its current workflow position. Creation stamps are not set on
                // this object.
                var trainingRegister = new EnvironmentManagementV2Dbo
                {
                    Id = environmentManagementId,
                    OrganisationId = orgId,
                    SiteId = request.SiteId,
                    CategoryId = request.CategoryId,
                    EnvironmentManagementState = isEntityStateChanged ? newState : existingTrainingRegister.EnvironmentManagementState,
                    EnvironmentManagementStateTypeId = isEntityStateChanged ? newStateTypeId.Value : existingTrainingRegister.EnvironmentManagementStateTypeId,
                    ModifiedOn = utcNow,
                    ModifiedBy = currentUserId,
                    Status = RecordStatus.Active
                };

                _conn.Open();
                transaction = _conn.BeginTransaction();

                var updated = await _repo.UpdateEnvironmentManagementV2Async(trainingRegister, transaction).ConfigureAwait(false);

                // Zero affected rows counts as a failed update and rolls back.
                if (updated <= 0)
                {
                    transaction.Rollback();
                    response.Message = "Failed to update Environment Management.";
                    return response;
                }

                // For example, a stored history of [A] becomes [A, new]; a missing or unreadable
                // stored history gives [new].
                var updatedTransitionHistory = AppendTransitionHistory(existingChecks?.TransitionHistory, transitionHistory);

                // A null request.Checks leaves Checks null in the row written below.
                var checksDbo = new EnvironmentManagementChecksV2Dbo
                {
                    EnvironmentManagementId = environmentManagementId,
                    OrganisationId = orgId,
                    Checks = request.Checks?.ToString(Formatting.None),
                    TransitionHistory = updatedTransitionHistory,
                    CreatedOn = utcNow,
                    ModifiedOn = utcNow,
                    CreatedBy = currentUserId,
                    ModifiedBy = currentUserId,
                    Status = RecordStatus.Active
                };

                // A record created without checks has no checks row yet, so the first update
                // inserts one instead of updating.
                if (existingChecks == null)
                {
                    await _repo.InsertEnvironmentManagementChecksV2Async(checksDbo, transaction).ConfigureAwait(false);
                }
                else
                {
                    await _repo.UpdateEnvironmentManagementChecksV2Async(checksDbo, transaction).ConfigureAwait(false);
                }

                // OldValue is rebuilt from the row read before the update and from its stored
                // checks JSON, so the audit log holds the values before and after the change.
                var auditLogRecord = new AuditLogRecordsDbo
                {
                    ModuleId = moduleId,
                    EntityId = environmentManagementId,
                    OrganisationId = orgId,
                    OldValue = BuildAuditValue(existingTrainingRegister, existingChecks?.Checks),
                    NewValue = BuildAuditValue(request),
                    CreatedBy = currentUserId,
                    CreatedByName = userdetails?.DisplayName,
                    CreatedOn = DateTime.UtcNow,
                    TransitionHistoryData = transitionHistory
                };

                await new IncidentReporter.DAL.Repositories.AuditLogHistoryRepo(_conn).InsertAuditLogRecordAsync(auditLogRecord).ConfigureAwait(false);

                // isUpdate is true here; a false result rolls back everything written in this
                // transaction.
                var associationSynced = await ModuleAssociationHelper.SyncAssociationsAsync(_conn, transaction, orgId, moduleId, environmentManagementId, request.CategoryId, request.Checks, currentUserId, true).ConfigureAwait(false);

                if (!associationSynced)
                {
                    transaction.Rollback();
                    response.Message = "Failed to sync module associations.";
                    return response;
                }

                transaction.Commit();
                response.Status = ResponseStatus.Success;
                response.Message = "Environment Management updated successfully.";
                response.Data = new BaseResponseData<int>(environmentManagementId);
            }
            catch (Exception ex)
            {
                // Null when the failure came before BeginTransaction, as with the create path.
                transaction?.Rollback();
                LogError(ex, null, "UpdateEnvironmentManagementV2ByIdAsync");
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
        /// Reads one record through the response-shaped query, which differs from the row query
        /// used by the write methods, and attaches its associated module records. A missing record
        /// returns Fail with a not-found message.
        /// </summary>
        public async Task<BaseResponse> GetEnvironmentManagementV2ByIdAsync(int orgId, int environmentManagementId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                var trainingRegister = await _repo.GetEnvironmentManagementV2ByIdAsync(orgId, environmentManagementId).ConfigureAwait(false);

                if (trainingRegister == null)
                {
                    response.Message = "Environment Management not found.";
                    return response;
                }
                var moduleId = GetEnvironmentManagementV2ModuleId();
                await AttachAssociatedModulesToEnvironmentManagementAsync(orgId, moduleId, trainingRegister).ConfigureAwait(false);
                response.Status = ResponseStatus.Success;
                response.Data = trainingRegister;
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetEnvironmentManagementV2ByIdAsync");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }

        /// <summary>
        /// Returns the filtered list of records for orgId, with associated module records attached
        /// to each.
        /// </summary>
        public async Task<BaseResponse> GetEnvironmentManagementV2ListAsync(int orgId, EnvironmentManagementV2FilterParamDto filter)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                // A null filter becomes an empty one so that its category and pending flags can be
                // set below.
                filter = filter ?? new EnvironmentManagementV2FilterParamDto();
                var moduleId = GetEnvironmentManagementV2ModuleId();
                // The requested category ids are replaced by the result of
                // ResolveAccessibleModuleTypeIds for this user and module.
                filter.CategoryIds = ResolveAccessibleModuleTypeIds(_connectionString, _currentUserDetails.CurentUserId, orgId, moduleId, filter.CategoryIds, true);

                if (filter.ShowPendingWithMe)
                {
                    var currentUserId = _currentUserDetails.CurentUserId;
                    var pendingWithMeIds = _repo.GetPendingWithMeEnvironmentManagementIds(orgId, moduleId, currentUserId);
                    // When nothing is pending with the user, a list holding only -1 is passed
                    // instead of an empty list, so the pending filter is never an empty list.
                    filter.PendingWithMeEnvironmentManagementIds = pendingWithMeIds.Any() ? pendingWithMeIds : new List<int> { -1 };
                }

                var data = await _repo.GetAllEnvironmentManagementV2Async(orgId, moduleId, filter).ConfigureAwait(false);
                // Associations are fetched in one batch for all returned records, not one record
                // at a time.
                await AttachAssociatedModulesToEnvironmentManagementListAsync(orgId, moduleId, data.EnvironmentManagementRecords).ConfigureAwait(false);
                response.Status = ResponseStatus.Success;
                response.Data = data;
            }
            catch (Exception ex)
            {
                LogError(ex, null, "GetEnvironmentManagementV2ListAsync");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }

        /// <summary>
        /// Exports all matching records without paging. A jsReport export is tried first, and its
        /// response is returned when it is non-null. Otherwise the records are written to an .xls
        /// file under the configured exports folder, uploaded, and the relative path is returned in
        /// Data.ExportResponse.
        /// </summary>
        public async Task<BaseResponse> ExportEnvironmentManagementV2Async(int orgId, EnvironmentManagementV2FilterParamDto filter)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                // Built on the shared connection and reused below for the time zone lookup.
                var organisationRepo = new DAL.Repositories.OrganisationRepo(_conn);
                var organisation = await organisationRepo.GetOrgById(orgId).ConfigureAwait(false);

                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                filter = filter ?? new EnvironmentManagementV2FilterParamDto();

                // With no sites requested, the export is limited to the sites this user can access
                // rather than left unfiltered.
                if (filter.SiteIds == null || !filter.SiteIds.Any())
                {
                    filter.SiteIds = new IncidentReporter.DAL.Repositories.IncidentsRepo(_conn).GetUserAccessibleSites(orgId, _currentUserDetails.CurentUserId);
                }

                var moduleId = GetEnvironmentManagementV2ModuleId();
                filter.CategoryIds = ResolveAccessibleModuleTypeIds(_connectionString, _currentUserDetails.CurentUserId, orgId, moduleId, filter.CategoryIds, true);
                // Clearing both paging values asks the repository for every matching record.
                filter.PageNumber = null;
                filter.PageLimit = null;

                var exportData = await _repo.GetAllEnvironmentManagementV2Async(orgId, moduleId, filter).ConfigureAwait(false);

                // An empty result returns Fail instead of producing an empty file.
                if (exportData?.EnvironmentManagementRecords == null || !exportData.EnvironmentManagementRecords.Any())
                {
                    response.Message = "Environment Management not found.";
                    return response;
                }

                await AttachAssociatedModulesToEnvironmentManagementListAsync(orgId, moduleId, exportData.EnvironmentManagementRecords).ConfigureAwait(false);

                var folder = ConfigurationManager.AppSettings["ENVIRONMENT_MANAGEMENT_V2_EXPORTS_FOLDER"];
                var dateFormat = ConfigurationManager.AppSettings["EXPORTED_FILE_DATE_FORMAT"];
                var timeZone = organisationRepo.GetTimeZoneByOrgId(orgId);
                // The organisation's local time is used only for the file name, formatted with the
                // EXPORTED_FILE_DATE_FORMAT setting.
                var localTime = TimeConverter.LocalTime(DateTime.UtcNow, timeZone);
                var fileName = string.Format("{0}{1}", "TELMEVO_Environment_Management_", localTime.ToString(dateFormat));
                // The jsReport request carries the record ids, a builder that maps records and
                // their checks into rows, and the organisation's time zone. Dates are still in UTC
                // at this point, because the local conversion below runs after this call.
                var jsReportExportResponse = await JsReportListExporter.TryExportAsync(new JsReportListExportRequest
                {
                    ConnectionString = _connectionString,
                    OrgId = orgId,
                    ModuleId = moduleId,
                    ModuleKey = "Environment Management",
                    Organisation = organisation,
                    TimeZoneId = timeZone,
                    OrgDateTime = localTime,
                    ExportsFolder = folder,
                    FileName = fileName,
                    ChecksTable = IncidentReporter.DAL.Repositories.ModuleChecksTable.EnvironmentManagementV2,
                    RecordIds = exportData.EnvironmentManagementRecords.Select(record => record.Id),
                    BuildRecords = checks => BuildEnvironmentManagementV2ListRecords(exportData.EnvironmentManagementRecords, timeZone, checks),
                    LogError = exception => LogError(exception, null, "ExportEnvironmentManagementV2Async")
                }).ConfigureAwait(false);
                // A non-null response from the jsReport path is final; the Excel fallback below
                // runs only when it returns null.
                if (jsReportExportResponse != null)
                {
                    return jsReportExportResponse;
                }

                // The path gets an ".xls" extension because it is written by ExcelHelper.
                var relativeFilePath = Path.Combine(folder, $"{fileName}{".xls"}");

                // Maps the relative path under the application root to a file system path for
                // writing; the relative path is what is uploaded and returned.
                var needToUploadFilePath = HttpContext.Current.Server.MapPath("~/" + relativeFilePath);

                // Ensure directory exists
                var directoryPath = Path.GetDirectoryName(needToUploadFilePath);
                if (!Directory.Exists(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                }

                // Converts each record's dates to organisation local time in place, so the
                // DataTable shows local times.
                foreach (var record in exportData.EnvironmentManagementRecords)
                {
                    record.CreatedOn = TimeConverter.LocalTime(record.CreatedOn, timeZone);
                    record.ModifiedOn = TimeConverter.LocalTime(record.ModifiedOn, timeZone);
                }

                var dataTable = ConvertEnvironmentManagementV2ToDataTable(exportData.EnvironmentManagementRecords);

                // Left empty: the workbook gets only the main sheet, which is named after the
                // file.
                var dataTables = new Dictionary<string, DataTable>();

                ExcelHelper.WriteMultipleSheetsDataToExcel(new KeyValuePair<string, DataTable>(fileName, dataTable), dataTables, needToUploadFilePath);

                // Uploaded from the local path to the same relative key that is returned to the
                // caller.
                AttachmentsHelper.UploadFileToS3(needToUploadFilePath, relativeFilePath);
                response.Status = ResponseStatus.Success;
                response.Data = new BaseResponseData
                {
                    ExportResponse = new ExportResponse
                    {
                        FilePath = relativeFilePath
                    }
                };
            }
            catch (Exception ex)
            {
                LogError(ex, null, "ExportEnvironmentManagementV2Async");
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }

        /// <summary>
        /// Defines the jsReport export columns in order: five text fields, two dates converted with
        /// timeZoneId, then each record's checks looked up by its Id in checksByRecordId.
        /// </summary>
        private static JArray BuildEnvironmentManagementV2ListRecords(List<EnvironmentManagementV2ResponseDto> records, string timeZoneId, IDictionary<int, string> checksByRecordId)
        {
            return new JsReportRecordMapper<EnvironmentManagementV2ResponseDto>()
                .Text("Uid", item => item.Uid)
                .Text("SiteName", item => item.SiteName)
                .Text("CreatedByName", item => item.CreatedByName)
                .Text("CategoryName", item => item.CategoryName)
                .Text("EnvironmentManagementStatusName", item => item.EnvironmentManagementStatusName)
                .LocalDate("CreatedOn", item => item.CreatedOn, timeZoneId)
                .LocalDate("ModifiedOn", item => item.ModifiedOn, timeZoneId)
                .Checks(checksByRecordId, record => record.Id)
                .Build(records);
        }

        /// <summary>
        /// Soft-deletes a record and its checks row in one transaction. A record that cannot be
        /// found, or whose soft delete reports false, returns Fail with "not found".
        /// </summary>
        public async Task<BaseResponse> DeleteEnvironmentManagementV2ByIdAsync(int orgId, int environmentManagementId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction transaction = null;

            try
            {
                // The existence check runs before the connection is opened, so a missing record
                // returns without starting a transaction.
                var existingTrainingRegister = await _repo.GetEnvironmentManagementV2RecordByIdAsync(orgId, environmentManagementId).ConfigureAwait(false);

                if (existingTrainingRegister == null)
                {
                    response.Message = "Environment Management not found.";
                    return response;
                }

                var currentUserId = _currentUserDetails.CurentUserId;

                _conn.Open();
                transaction = _conn.BeginTransaction();

                // A false result rolls back and is reported as not found.
                var deleted = await _repo.SoftDeleteEnvironmentManagementV2ByIdAsync(orgId, environmentManagementId, currentUserId, transaction).ConfigureAwait(false);

                if (!deleted)
                {
                    transaction.Rollback();
                    response.Message = "Environment Management not found.";
                    return response;
                }

                // Runs in the same transaction as the record delete, so both soft deletes are
                // committed together.
                await _repo.SoftDeleteEnvironmentManagementChecksV2ByEnvironmentManagementIdAsync(orgId, environmentManagementId, currentUserId, transaction).ConfigureAwait(false);

                transaction.Commit();
                response.Status = ResponseStatus.Success;
                response.Message = "Environment Management deleted successfully.";
            }
            catch (Exception ex)
            {
                transaction?.Rollback();
                LogError(ex, null, "DeleteEnvironmentManagementV2ByIdAsync");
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
        /// Create has no checks of its own beyond the shared ones.
        /// </summary>
        private async Task<string> ValidateCreateInputAsync(CreateEnvironmentManagementV2RequestDto request, int orgId, int moduleId)
        {
            return await ValidateCommonInputAsync(orgId, moduleId, request.CategoryId, request.SiteId).ConfigureAwait(false);
        }

        /// <summary>
        /// Looks up the module named "Environment Management"; when that gives zero or less, it
        /// returns the id for "Training Register V2" instead. The result can still be non-positive,
        /// which ValidateCommonInputAsync rejects.
        /// </summary>
        private int GetEnvironmentManagementV2ModuleId()
        {
            var talteTorRepo = new IncidentReporter.DAL.Repositories.TaltetorRepo(_conn);
            var moduleId = talteTorRepo.GetMimetoModuleIdByModuleName("Environment Management");
            return moduleId > 0 ? moduleId : talteTorRepo.GetMimetoModuleIdByModuleName("Training Register V2");
        }

        private async Task<string> ValidateUpdateInputAsync(UpdateEnvironmentManagementV2RequestDto request, int orgId, int moduleId, int environmentManagementId)
        {
            return await ValidateCommonInputAsync(orgId, moduleId, request.CategoryId, request.SiteId, environmentManagementId).ConfigureAwait(false);
        }

        /// <summary>
        /// Runs the checks in a fixed order and returns the first failure message, or null when all
        /// pass. For example, categoryId 0 returns the category message before the site is looked
        /// at, and a valid category with siteId 0 returns "Site is required."
        /// </summary>
        private async Task<string> ValidateCommonInputAsync(int orgId, int moduleId, int categoryId, int siteId, int? environmentManagementId = null)
        {
            var organisation = await new IncidentReporter.DAL.Repositories.OrganisationRepo(_conn).GetOrgById(orgId).ConfigureAwait(false);

            if (organisation == null)
            {
                return "No Organisation found for given orgId";
            }

            if (moduleId <= 0)
            {
                return "Environment Management module not found.";
            }


            if (categoryId <= 0)
            {
                return "Training register category is required.";
            }

            var isValidCategory = await _repo.IsValidEnvironmentManagementCategoryIdAsync(orgId, categoryId, moduleId).ConfigureAwait(false);

            if (!isValidCategory)
            {
                return "Category configuration not found by ID";
            }

            if (siteId <= 0)
            {
                return "Site is required.";
            }

            var isValidSite = await _repo.IsValidEnvironmentManagementSiteIdAsync(orgId, siteId).ConfigureAwait(false);

            if (!isValidSite)
            {
                return "No Site found for the given Id";
            }

            return null;
        }

        /// <summary>
        /// Collects the site, organisation and category short codes, with null where the source
        /// object is null, and formats them into a UID.
        /// </summary>
        private async Task<string> GenerateEnvironmentManagementV2UidAsync(int orgId, OrganisationDBO organisation, LocationDBO site, CategoryConfigurationsDbo category)
        {
            var shortCodes = new EnvironmentManagementV2ShortCodesDto
            {
                SiteShortCode = site?.SiteShortCode,
                OrganisationShortCode = organisation?.OrganisationShortCode,
                CategoryShortCode = category?.ShortCode
            };

            return await GetFormattedEnvironmentManagementV2UidAsync(orgId, shortCodes).ConfigureAwait(false);
        }

        /// <summary>
        /// Builds the UID from the organisation's EnvironmentManagementV2UIDFormatOptions in
        /// PageFlags. Each listed attribute adds one segment, and a five-digit serial is always
        /// appended last, one above the highest serial already used under the same prefix. Missing
        /// or empty configuration and unknown attributes throw InvalidOperationException.
        /// </summary>
        private async Task<string> GetFormattedEnvironmentManagementV2UidAsync(int orgId, EnvironmentManagementV2ShortCodesDto shortCodes)
        {
            var activityPreferences = await new IncidentReporter.DAL.Repositories.OrganisationRepo(_connectionString).GetOrganisationPreferences(orgId).ConfigureAwait(false);
            // PageFlags is a JSON array of objects; the first object that holds the format key is
            // used.
            var pageFlags = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(activityPreferences.PageFlags);
            var pageSettings = pageFlags.FirstOrDefault(p => p.ContainsKey("EnvironmentManagementV2UIDFormatOptions"));

            if (pageSettings == null)
            {
                throw new InvalidOperationException("EnvironmentManagementV2UIDFormatOptions not found in PageFlags.");
            }

            // The value must be a JSON object; any other shape gives null and falls into the
            // invalid configuration error below.
            var uidFormatOptions = (pageSettings["EnvironmentManagementV2UIDFormatOptions"] as JObject)?.ToObject<EnvironmentManagementV2UidFormatOptions>();
            if (uidFormatOptions == null || uidFormatOptions.Attributes == null || !uidFormatOptions.Attributes.Any())
            {
                throw new InvalidOperationException("Invalid Environment Management V2 UID format configuration.");
            }

            // When no separator is configured, "/" is used.
            var separator = uidFormatOptions.Separator ?? "/" ;
            var optionalAttributes = uidFormatOptions.OptionalAttributes ?? new List<string>();
            var parts = new List<string>();

            foreach (var attribute in uidFormatOptions.Attributes)
            {
                // Only SiteShortCode can be skipped, and only when it is both listed as optional
                // and empty. A null short code for any other attribute joins as an empty segment.
                if (optionalAttributes.Contains(attribute) && attribute == "SiteShortCode" && string.IsNullOrEmpty(shortCodes.SiteShortCode))
                {
                    continue;
                }

                switch (attribute)
                {
                    // Adds nothing at its position; the serial is always appended at the end after
                    // the loop, wherever this attribute is listed.
                    case "FiveDigitSerialNumber":
                        break;
                    case "OrganisationShortCode":
                        parts.Add(shortCodes.OrganisationShortCode);
                        break;
                    case "SiteShortCode":
                        parts.Add(shortCodes.SiteShortCode);
                        break;
                    case "CategoryShortCode":
                        parts.Add(shortCodes.CategoryShortCode);
                        break;
                    case "CurrentYear":
                        // Keeps the last two digits of the four-digit UTC year.
                        parts.Add(DateTime.UtcNow.Year.ToString().Substring(2));
                        break;
                    case "ENVIRONMENT_MANAGEMENT_V2_SSC":
                        parts.Add("EVM");
                        break;
                    // Any attribute not handled above aborts UID generation.
                    default:
                        throw new InvalidOperationException($"Unknown Environment Management V2 UID attribute: {attribute}.");
                }
            }

            // For example, attributes OrganisationShortCode, SiteShortCode, CurrentYear and
            // FiveDigitSerialNumber, with codes ORG and S1 and separator "/", give the prefix
            // "ORG/S1/yy", where yy is the two-digit year.
            var basePrefix = string.Join(separator, parts);
            var existingUids = await _repo.GetExistingEnvironmentManagementV2Uids(orgId).ConfigureAwait(false);
            var existingNumberGroups = new List<int>();

            foreach (var uid in existingUids)
            {
                // Counts a stored UID only when it is the prefix plus the separator plus a plain
                // integer. With prefix "ORG/S1/yy", "ORG/S1/yy/00007" yields 7, while
                // "ORG/S1/yy/X/00001" fails to parse and is ignored.
                if (uid.StartsWith(basePrefix + separator) && int.TryParse(uid.Substring((basePrefix + separator).Length), out int number))
                {
                    existingNumberGroups.Add(number);
                }
            }

            // The highest serial found plus one, or 1 when none match; with 7 found, the next
            // serial is 8.
            var maxNumber = existingNumberGroups.Any() ? existingNumberGroups.Max() + 1 : 1;
            // Padded to five digits, so 8 becomes "00008" and the UID becomes "ORG/S1/yy/00008";
            // values above 99999 simply print with more digits.
            parts.Add(maxNumber.ToString("D5"));

            return string.Join(separator, parts);
        }

        /// <summary>
        /// Builds one history entry stamped with the current UTC time. WorkflowStateId is always
        /// null, and only the first of the caller's role ids is recorded, or null when the caller
        /// has none.
        /// </summary>
        private AuditLogTransitionHistoryDbo BuildTransitionHistory(string stateName, int? stateTypeId, string trigger, UserOrganisationDBO user, List<int> userMimetoRoles)
        {
            return new AuditLogTransitionHistoryDbo
            {
                StateName = stateName,
                WorkflowStateId = null,
                StateTypeId = stateTypeId,
                Trigger = trigger,
                UserId = _currentUserDetails.CurentUserId,
                UserName = user?.DisplayName,
                UserMimetoRoleId = userMimetoRoles != null && userMimetoRoles.Count > 0 ? (int?)userMimetoRoles.First() : null,
                TransitionedAt = DateTime.UtcNow,
                CreatedByPicture = user?.Photo
            };
        }

        /// <summary>
        /// Parses the stored history as a JSON list, appends the new entry and serialises the
        /// result. Empty, null-valued or malformed stored JSON is replaced by an empty list, so
        /// that history is dropped rather than stopping the write.
        /// </summary>
        private string AppendTransitionHistory(string existingTransitionHistory, AuditLogTransitionHistoryDbo history)
        {
            var list = new List<AuditLogTransitionHistoryDbo>();

            if (!string.IsNullOrWhiteSpace(existingTransitionHistory))
            {
                try
                {
                    list = JsonConvert.DeserializeObject<List<AuditLogTransitionHistoryDbo>>(existingTransitionHistory) ?? new List<AuditLogTransitionHistoryDbo>();
                }
                catch
                {
                    list = new List<AuditLogTransitionHistoryDbo>();
                }
            }

            list.Add(history);
            return JsonConvert.SerializeObject(list);
        }

        /// <summary>
        /// The new values for a create audit entry: site, category and the checks token as
        /// received.
        /// </summary>
        private AuditLogEnvironmentManagementV2Dbo BuildAuditValue(CreateEnvironmentManagementV2RequestDto request)
        {
            return new AuditLogEnvironmentManagementV2Dbo
            {
                SiteId = request.SiteId,
                CategoryId = request.CategoryId,
                Checks = request.Checks
            };
        }

        /// <summary>
        /// The new values for an update audit entry, with the same fields as for create.
        /// </summary>
        private AuditLogEnvironmentManagementV2Dbo BuildAuditValue(UpdateEnvironmentManagementV2RequestDto request)
        {
            return new AuditLogEnvironmentManagementV2Dbo
            {
                SiteId = request.SiteId,
                CategoryId = request.CategoryId,
                Checks = request.Checks
            };
        }

        /// <summary>
        /// The old values for an update audit entry. The stored checks JSON is parsed back into a
        /// token, and blank or unparsable JSON gives null checks instead of an exception.
        /// </summary>
        private AuditLogEnvironmentManagementV2Dbo BuildAuditValue(EnvironmentManagementV2Dbo trainingRegister, string checksJson)
        {
            JToken parsedChecks = null;

            if (!string.IsNullOrWhiteSpace(checksJson))
            {
                try
                {
                    parsedChecks = JToken.Parse(checksJson);
                }
                catch
                {
                    parsedChecks = null;
                }
            }

            return new AuditLogEnvironmentManagementV2Dbo
            {
                SiteId = trainingRegister.SiteId,
                CategoryId = trainingRegister.CategoryId,
                Checks = parsedChecks
            };
        }

        /// <summary>
        /// Looks up associations for a single record through the list helper with a one-element id
        /// list; a record with no entry in the result keeps its AssociatedModules unchanged.
        /// </summary>
        private async Task AttachAssociatedModulesToEnvironmentManagementAsync(int orgId, int moduleId, EnvironmentManagementV2ResponseDto trainingRegister)
        {
            var associatedModulesByRecordId = await ModuleAssociationHelper.GetAssociatedRecordsForListAsync( _connectionString, orgId, moduleId, new List<int> { trainingRegister.Id } , true).ConfigureAwait(false);

            if (associatedModulesByRecordId.ContainsKey(trainingRegister.Id))
            {
                trainingRegister.AssociatedModules = associatedModulesByRecordId[trainingRegister.Id];
            }
        }

        /// <summary>
        /// Builds the fallback Excel sheet with seven text columns, one row per record, in the
        /// order given.
        /// </summary>
        private System.Data.DataTable ConvertEnvironmentManagementV2ToDataTable(List<EnvironmentManagementV2ResponseDto> records)
        {
            var dt = new System.Data.DataTable();

            dt.Columns.Add("Environment Management UID");
            dt.Columns.Add("Created On");
            dt.Columns.Add("Modified On");
            dt.Columns.Add("Site");
            dt.Columns.Add("Initiated By");
            dt.Columns.Add("Environment Management Type");
            dt.Columns.Add("Status");

            foreach (var record in records)
            {
                var row = dt.NewRow();
                row["Environment Management UID"] = record.Uid;
                row["Site"] = record.SiteName;
                row["Initiated By"] = record.CreatedByName;
                row["Environment Management Type"] = record.CategoryName;
                row["Status"] = record.EnvironmentManagementStatusName;
                // Dates are formatted as day, abbreviated month and year with a 12-hour clock and
                // AM/PM; by this point the caller has already converted them to local time.
                row["Created On"] = record.CreatedOn.ToString("dd-MMM-yyyy hh:mm tt");
                row["Modified On"] = record.ModifiedOn.ToString("dd-MMM-yyyy hh:mm tt");
                dt.Rows.Add(row);
            }

            return dt;
        }

        /// <summary>
        /// Attaches associated modules to every record from one batched lookup; a null or empty
        /// list returns without querying.
        /// </summary>
        private async Task AttachAssociatedModulesToEnvironmentManagementListAsync(int orgId, int moduleId, List<EnvironmentManagementV2ResponseDto> trainingRegisters)
        {
            if (trainingRegisters == null || !trainingRegisters.Any())
            {
                return;
            }

            var associatedModulesByRecordId = await ModuleAssociationHelper.GetAssociatedRecordsForListAsync(_connectionString, orgId, moduleId, trainingRegisters.Select(x => x.Id).ToList(), true
                ).ConfigureAwait(false);

            foreach (var trainingRegister in trainingRegisters)
            {
                if (associatedModulesByRecordId.ContainsKey(trainingRegister.Id))
                {
                    trainingRegister.AssociatedModules = associatedModulesByRecordId[trainingRegister.Id];
                }
            }
        }

        /// <summary>
        /// Renders a single record to a PDF, tried through jsReport first with the local PDF helper
        /// as the fallback, then uploads it and returns the relative path. Callers outside the
        /// requested organisation, and missing records, get HttpStatusCode 404.
        /// </summary>
        public async Task<BaseResponse> ExportEnvironmentManagementV2PDFAsync(int orgId, int environmentManagementId)
        {
            var response = new BaseResponse(ResponseStatus.Fail);

            try
            {
                var organisationRepo = new DAL.Repositories.OrganisationRepo(_connectionString);
                // Membership is checked against the organisations linked to the caller; a caller
                // outside the organisation gets a 404 with a message.
                var associatedOrgIds = organisationRepo.GetAssociatedOrganisation(_currentUserDetails.CurentUserId);

                if (!associatedOrgIds.Contains(orgId))
                {
                    response.Message = "You are not part of the requested organisation";
                    response.HttpStatusCode = 404;
                    return response;
                }

                // Unlike GetEnvironmentManagementV2ModuleId, this lookup uses only the
                // "Environment Management" name.
                var talteTorRepo = new DAL.Repositories.TaltetorRepo(_connectionString);
                var moduleId = talteTorRepo.GetMimetoModuleIdByModuleName("Environment Management");
                var envMgmt = await _repo.GetEnvironmentManagementV2ByIdAsync(orgId, environmentManagementId).ConfigureAwait(false);

                // A missing record sets ErrorCode RecordNotFound and 404 but leaves Message unset.
                if (envMgmt == null)
                {
                    response.ErrorCode = DAL.Models.ErrorCode.RecordNotFound;
                    response.HttpStatusCode = 404;
                    return response;
                }

                var timeZone = organisationRepo.GetTimeZoneByOrgId(orgId);
                // Converted before the payload is built, so the "o" formatted dates below carry
                // local time.
                envMgmt.CreatedOn = TimeConverter.LocalTime(envMgmt.CreatedOn, timeZone);
                envMgmt.ModifiedOn = TimeConverter.LocalTime(envMgmt.ModifiedOn, timeZone);

                // Defaults to an empty object, so the payload helpers always receive a token even
                // when the record has no checks.
                JToken checksToken = new JObject();

                if (envMgmt.Checks != null)
                {
                    var checksString = envMgmt.Checks.ToString();
                    if (!string.IsNullOrWhiteSpace(checksString))
                    {
                        checksToken = JsonConvert.DeserializeObject<JToken>(checksString);
                    }
                }

                // The transition history comes from the checks row and is null when no such row
                // exists.
                var moduleChecks = await _repo.GetEnvironmentManagementChecksV2Async(orgId, environmentManagementId).ConfigureAwait(false);
                var transitionHistory = moduleChecks?.TransitionHistory;
                var organisation = await organisationRepo.GetOrgById(orgId).ConfigureAwait(false);
                // A missing organisation gives an empty banner and name instead of failing the
                // export.
                var orgBannerPath = organisation != null ? organisation.OrganisationBanner : string.Empty;
                var organisationName = organisation != null ? organisation.OrganisationName : string.Empty;
                // The organisation's custom module name, defaulting to "Environment Management";
                // it is passed only to the fallback PDF helper.
                var moduleCustomName = talteTorRepo.GetCustomNameForModuleByModuleName(orgId, "Environment Management");
                if (string.IsNullOrWhiteSpace(moduleCustomName))
                {
                    moduleCustomName = "Environment Management";
                }
                var attachmentsFolder = ConfigurationManager.AppSettings["ENVIRONMENT_MANAGEMENT_V2_EXPORTS_FOLDER"];
                // Without the exports folder setting no file path can be built, so the export
                // stops with status Error.
                if (string.IsNullOrWhiteSpace(attachmentsFolder))
                {
                    response.Message = "Configuration key 'ENVIRONMENT_MANAGEMENT_V2_EXPORTS_FOLDER' is missing or empty.";
                    response.Status = ResponseStatus.Error;
                    return response;
                }
                // Slashes in the UID are replaced with underscores so the UID does not add
                // directory levels to the file name; for example "ORG/S1/yy/00008" becomes
                // "ORG_S1_yy_00008".
                var uidForFile = envMgmt.Uid?.Replace('/', '_');
                // The file extension comes from configuration for this organisation, module and
                // category, and is passed to BuildExportFileName.
                var fileExtension = await JsReportPdfExportHelper.GetConfiguredFileExtensionAsync(
                    _connectionString,
                    orgId,
                    moduleId,
                    envMgmt.CategoryId).ConfigureAwait(false);
                var relativeFilePath = Path.Combine(
                    attachmentsFolder,
                    JsReportPdfExportHelper.BuildExportFileName("TELMEVO_Environment_Management_", uidForFile, envMgmt.CategoryName, fileExtension, timeZone));
                // Maps the relative export path under the application root to the file system; its
                // directory is created below if it does not exist.
                var filePath = HttpContext.Current.Server.MapPath(Path.Combine("~", relativeFilePath));
                var directoryPath = Path.GetDirectoryName(filePath);

                if (!Directory.Exists(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                }

                // User name and associated entity name maps are built from the checks before
                // rendering, for use by the payload builder.
                var userIdNameMap = Helpers.UserAssociationMapBuilder.BuildForConfigChecksToken(checksToken, _connectionString);
                var moduleAssociationNameMap = await Helpers.ModuleAssociationHelper.GetAssociatedEntityNamesFromChecksAsync(_connectionString, checksToken).ConfigureAwait(false);
                var associatedActionTrackers = await JsReportPdfExportHelper.GetAssociatedActionTrackersAsync(
                    _connectionString,
                    orgId,
                    environmentManagementId,
                    moduleId).ConfigureAwait(false);
                // The payload is built lazily by the callback: record fields are merged with the
                // checks, the transition history, the time zone and the name maps, then the
                // associated action trackers are applied and media URLs are normalised. A false
                // result means the jsReport path did not produce the file.
                var renderedViaJsReport = await PdfExportSwitchHelper.TryRenderPdfViaJsReportAsync(
                    _connectionString,
                    orgId,
                    moduleId,
                    envMgmt.CategoryId,
                    () =>
                    {
                        var payload = new JObject
                        {
                            ["Id"] = envMgmt.Id,
                            ["Uid"] = envMgmt.Uid ?? string.Empty,
                            ["OrganisationId"] = orgId,
                            ["OrganisationName"] = organisationName ?? string.Empty,
                            ["OrganisationBanner"] = orgBannerPath ?? string.Empty,
                            ["SiteId"] = envMgmt.SiteId,
                            ["SiteName"] = envMgmt.SiteName ?? string.Empty,
                            ["CategoryId"] = envMgmt.CategoryId,
                            ["CategoryName"] = envMgmt.CategoryName ?? string.Empty,
                            ["StatusName"] = envMgmt.EnvironmentManagementStatusName ?? string.Empty,
                            ["CreatedOn"] = envMgmt.CreatedOn.ToString("o"),
                            ["ModifiedOn"] = envMgmt.ModifiedOn.ToString("o"),
                            ["InitiatedBy"] = envMgmt.CreatedBy,
                            ["InitiatedByName"] = envMgmt.CreatedByName ?? string.Empty
                        };
                        var normalisedPayload = JsReportNormaliser.BuildBasePayload(
                            "Environment Management",
                            payload,
                            checksToken,
                            InspectionV2JsReportPayloadBuilder.ToToken(transitionHistory),
                            null,
                            timeZone,
                            userIdNameMap,
                            moduleAssociationNameMap);
                        JsReportPdfExportHelper.ApplyAssociatedActionTracker(normalisedPayload, associatedActionTrackers);
                        JsReportNormaliser.NormaliseMediaUrls(normalisedPayload);
                        return Task.FromResult(normalisedPayload);
                    },
                    filePath,
                    message => LogInfo(message, null, "ExportEnvironmentManagementV2PDFAsync"),
                    exception => LogError(exception, null, "ExportEnvironmentManagementV2PDFAsync")).ConfigureAwait(false);

                // The fallback helper writes the PDF to the same file path, so the upload below
                // works for either renderer.
                if (!renderedViaJsReport)
                {
                    ExportEnvironmentManagementV2PDFHelper.ExportEnvironmentManagementV2PDF(
                        envMgmt,
                        organisationName,
                        orgBannerPath,
                        filePath,
                        moduleCustomName,
                        transitionHistory);
                }

                // The file is uploaded from the local path to the relative key returned in
                // Data.ExportResponse; status becomes Success only after the upload call returns.
                AttachmentsHelper.UploadFileToS3(filePath, relativeFilePath);
                response.Data = new BaseResponseData
                {
                    ExportResponse = new ExportResponse
                    {
                        FilePath = relativeFilePath
                    }
                };
                response.Status = ResponseStatus.Success;
                return response;
            }
            catch (Exception ex)
            {
                LogError(ex, null, "ExportEnvironmentManagementV2PDFAsync");
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
                return response;
            }
        }
    }
}

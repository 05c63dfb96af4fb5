/*
 * Creates, updates, reads, lists, deletes and exports preventive maintenance records for an
 * organisation. State changes go through EntityStateWorkflowHandler and data is stored through
 * PreventiveMaintenanceRepo. Create and update first validate and gather every lookup. Then they
 * open the shared connection and write the record, its checks row and its module associations
 * inside one MySQL transaction, rolling back when the main write or the association sync reports
 * failure or an exception is thrown. Each public method returns a BaseResponse that starts as
 * Fail, becomes Success at the end of the happy path, and becomes Error with a generic message
 * when an exception is caught. Most methods resolve the module id by the name "Preventive
 * Maintenance", and that id keys workflow, audit, association and access lookups.
 */
using IncidentReporter.API.Handlers;
using IncidentReporter.API.Helpers;
using IncidentReporter.API.Models;
using IncidentReporter.DAL;
using IncidentReporter.DAL.Helpers;
using IncidentReporter.DAL.Models;
using IncidentReporter.DAL.Models.DTOs.EntityStateWorkflow;
using IncidentReporter.DAL.Models.DTOs.NotificationOrchestrator;
using IncidentReporter.DAL.Models.DTOs.PreventiveMaintenance;
using IncidentReporter.DAL.Repositories;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MySql.Data.MySqlClient;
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
    /// Holds one MySqlConnection per instance, shared by the repositories it builds, and opens it
    /// only around the transactional writes. Helpers that open their own connections receive the
    /// raw connection string instead.
    /// </summary>
    public class PreventiveMaintenanceBll : BaseBLL
    {
        /// <summary>
        /// Caller identity; CurentUserId is the acting user for workflow checks, audit entries,
        /// action history authorship and category access filtering.
        /// </summary>
        private readonly RequestParams _currentUserDetails;
        /// <summary>
        /// Passed to helpers and repositories that manage their own connections, such as the second
        /// UsersRepo and the export and association helpers.
        /// </summary>
        private readonly string _connectionString;
        /// <summary>
        /// The connection behind _preventiveMaintenanceRepo and the other repos built from it.
        /// BeginTransaction requires it open, so each mutating method opens it immediately before
        /// its transaction and closes it in finally.
        /// </summary>
        private readonly MySqlConnection _conn;
        private readonly PreventiveMaintenanceRepo _preventiveMaintenanceRepo;

        /// <summary>
        /// Builds the connection without opening it; the repository gets the same connection
        /// object, so its transactional calls run on the connection that owns the transaction.
        /// </summary>
        public PreventiveMaintenanceBll(string connectionString, RequestParams currentUserDetails)
        {
            _currentUserDetails = currentUserDetails;
            _connectionString = connectionString;
            _conn = new MySqlConnection(connectionString);
            _preventiveMaintenanceRepo = new PreventiveMaintenanceRepo(_conn);
        }

        /// <summary>
        /// Validates the request, resolves the workflow's initial state and builds a UID from
        /// organisation, site and category short codes. It then inserts the record, its checks and
        /// its module associations in one transaction and writes an audit record. Validation or
        /// lookup failures return before the connection is opened: most with Fail, but a missing
        /// state type or category short code with Error. On success Data carries the new Id.
        /// </summary>
        public async Task<BaseResponse> CreatePreventiveMaintenanceAsync(int orgId, CreatePreventiveMaintenanceRequestDto request)
        {
            // Starts as Fail so every early return reports failure without setting Status again.
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            // Stays null until BeginTransaction, which lets the catch block tell whether there is
            // anything to roll back.
            MySqlTransaction transaction = null;
            // Read before the first await, because the continuations use ConfigureAwait(false) and
            // may run without the request context, where HttpContext.Current is null. The referrer
            // is later handed to the QR-code step.
            string websiteUrl = HttpContext.Current?.Request?.UrlReferrer?.ToString();
            try
            {
                if (request == null)
                {
                    response.Message = "Invalid request payload. Missing required fields.";
                    return response;
                }

                var taltetorRepo = new TaltetorRepo(_conn);
                // The module id keys category validation, the workflow lookup, the audit record
                // and association sync, so it is resolved before any of them.
                int moduleId = taltetorRepo.GetMimetoModuleIdByModuleName("Preventive Maintenance");

                // Returns null when the request passes, otherwise the message of the first failing
                // rule, which is returned to the caller unchanged.
                string validationMessage = await ValidateCreateInputAsync(request, orgId, moduleId).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(validationMessage))
                {
                    response.Message = validationMessage;
                    return response;
                }

                // The start trigger names the transition that yields the initial state, so without
                // it no state can be assigned.
                if (string.IsNullOrWhiteSpace(request.StartTrigger))
                {
                    response.Message = "Start trigger for record is not found.";
                    return response;
                }

                // Workflow rules can differ by category, so the category id is turned into the
                // dimensions the handler matches on.
                var workflowDimensions = EntityStateWorkflowHandler.GetWorkflowDimensions(request.CategoryId);
                // Only roles that have a MimetoRoleId are passed on; entries with a null id are
                // dropped.
                List<int> userMimetoRoles = new UsersRepo(_conn).GetUserMimetoRoleByUserIdOrgId(_currentUserDetails.CurentUserId, orgId).Where(r => r.MimetoRoleId.HasValue).Select(r => r.MimetoRoleId.Value).ToList();
                // Asks the workflow which state results from firing the start trigger as this user
                // with these roles; a failed result returns the handler's own error message.
                var initialStateResult = await new EntityStateWorkflowHandler().InitializeWorkflowStateAsync(orgId, moduleId, new InitializeWorkflowStateRequestDto { Dimensions = workflowDimensions, StartTriggerName = request.StartTrigger, User = new UserContextDto { UserId = _currentUserDetails.CurentUserId, Roles = userMimetoRoles } }).ConfigureAwait(false);
                if (!initialStateResult.IsSuccess)
                {
                    response.Message = initialStateResult.ErrorMessage;
                    return response;
                }
                string maintenanceState = initialStateResult.StateName;
                int? maintenanceStateTypeId = initialStateResult.StateTypeId;
                // MaintenanceStateTypeId on the new record is filled with .Value below, so a state
                // without a type id must stop here with Error.
                if(!maintenanceStateTypeId.HasValue)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Unable to find any valid initial workflow state for the given organisation and module";
                    return response;
                }

                var organisation = await new OrganisationRepo(_conn).GetOrgById(orgId).ConfigureAwait(false);
                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                int currentUserId = _currentUserDetails.CurentUserId;
                DateTime utcNow = DateTime.UtcNow;

                // The category short code is one of the UID inputs; an empty result stops creation
                // with Error status.
                string maintenanceCategoryShortCode = await _preventiveMaintenanceRepo.GetMaintenanceCategoryShortCodeByIdAsync(orgId, request.CategoryId, moduleId).ConfigureAwait(false);
                if (string.IsNullOrEmpty(maintenanceCategoryShortCode))
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "Preventive Maintenance category short code not found.";
                    return response;
                }

                // The site supplies SiteShortCode for the UID.
                var siteDetails = new IncidentsRepo(_conn).GetLocationByOrgIdAndId(orgId, request.SiteId);
                if (siteDetails == null)
                {
                    response.Message = "No Site found for the given Id";
                    return response;
                }

                // The inspection short-code DTO is reused here: InspectionTypeShortCode carries
                // the maintenance category code, which GenerateMaintenanceUidAsync reads for the
                // PreventiveMaintenanceTypeShortCode attribute.
                var shortCodes = new InspectionShortCodesDTO
                {
                    OrganisationShortCode = organisation.OrganisationShortCode,
                    SiteShortCode = siteDetails.SiteShortCode,
                    InspectionTypeShortCode = maintenanceCategoryShortCode
                };

                // The serial part of the UID is derived from UIDs already stored for the
                // organisation, and this runs before the transaction opens.
                string uid = await GenerateMaintenanceUidAsync(orgId, shortCodes).ConfigureAwait(false);
                // CreatedOn and ModifiedOn share one timestamp, and both author fields are set to
                // the current user.
                var maintenance = new PreventiveMaintenanceDbo
                {
                    Uid = uid,
                    OrganisationId = orgId,
                    SiteId = request.SiteId,
                    CategoryId = request.CategoryId,
                    DueDate = request.DueDate,
                    MaintenanceState = maintenanceState,
                    MaintenanceStateTypeId = maintenanceStateTypeId.Value,
                    CreatedOn = utcNow,
                    ModifiedOn = utcNow,
                    CreatedBy = currentUserId,
                    ModifiedBy = currentUserId,
                    Status = RecordStatus.Active
                };

                // This UsersRepo is built from the connection string rather than _conn. It
                // supplies the display name and photo for the audit and action entries, both read
                // through ?. so a missing user leaves them null.
                UsersRepo usersRepo = new UsersRepo(_connectionString);
                UserOrganisationDBO transitionUserAuditLog = await usersRepo.GetUserDetailsAsync(_currentUserDetails.CurentUserId, orgId);

                var roles = usersRepo.GetUserMimetoRoleByUserIdOrgId(_currentUserDetails.CurentUserId, orgId)
                    .Where(r => r.MimetoRoleId.HasValue)
                    .Select(r => r.MimetoRoleId.Value)
                    .ToList();

                // Only the first MIMETO role is recorded for a user who has several.
                int? role = roles.Count > 0 ? roles.First() : (int?)null;

                // The location stored with the transition history is pulled out of the submitted
                // checks.
                JToken locationFromChecks = GeoHelper.ExtractLocationFromChecks(request.Checks);

                // The history entry records the initial state under the fixed trigger name
                // "Create", not under the workflow's start trigger.
                AuditLogTransitionHistoryDbo auditLogTransitionHistory = new AuditLogTransitionHistoryDbo
                {
                    StateName = maintenanceState,
                    WorkflowStateId = null,
                    StateTypeId = maintenanceStateTypeId,
                    Trigger = "Create",
                    UserId = _currentUserDetails.CurentUserId,
                    UserName = transitionUserAuditLog?.DisplayName,
                    UserMimetoRoleId = role,
                    TransitionedAt = DateTime.UtcNow,
                    CreatedByPicture = transitionUserAuditLog?.Photo,
                    Location = locationFromChecks,
                };

                // Opened only now, after all reads and lookups, so the transaction covers just the
                // writes that follow.
                _conn.Open();
                transaction = _conn.BeginTransaction();

                // Zero or a negative id counts as a failed insert; every later write needs this
                // id.
                int maintenanceId = await _preventiveMaintenanceRepo.InsertPreventiveMaintenanceAsync(maintenance, transaction).ConfigureAwait(false);
                if (maintenanceId <= 0)
                {
                    transaction.Rollback();
                    response.Message = "Failed to create Preventive Maintenance.";
                    return response;
                }

                // A checks row is written only when checks were sent; otherwise the new record has
                // no checks row.
                if (request.Checks != null)
                {
                    // UpdateQrCodePath receives the record id, a deep-link route to this record's
                    // view screen, the sub-domain and the referrer captured earlier. Because the
                    // route embeds maintenanceId, this step has to follow the insert.
                    string subDomain = await new OrganisationRepo(_conn).GetSubDomainByOrgIdAsync(orgId).ConfigureAwait(false);
                    new Utils().UpdateQrCodePath(
                        request.Checks,
                        "Preventive Maintenance",
                        maintenanceId,
                        $"/#/preventive-maintenance/edit-preventive-maintenance/{maintenanceId}?dlType=viewRecord&orgId={orgId}",
                        subDomain,
                        websiteUrl);

                    // Serialized in compact form after the QR-code step, so any change that step
                    // makes to the token is what gets stored.
                    var checksJson = request.Checks.ToString(Newtonsoft.Json.Formatting.None);
                    // Null is passed as the prior history because a new record has none; the first
                    // entry stamps the current user, the initial state and the shared timestamp.
                    string actionChecksJson = ActionChecksHelper.AppendAction(
                        null,
                        request.Checks,
                        null,
                        new ActionCheckEntryDto
                        {
                            UserId = currentUserId,
                            UserName = transitionUserAuditLog?.DisplayName,
                            StateName = maintenanceState,
                            DynamicActor = null,
                            TimestampUtc = utcNow
                        });

                    var checksRow = new PreventiveMaintenanceChecksDbo
                    {
                        MaintenanceId = maintenanceId,
                        OrganisationId = orgId,
                        Checks = checksJson,
                        ActionChecks = actionChecksJson,
                        CreatedOn = utcNow,
                        ModifiedOn = utcNow,
                        CreatedBy = currentUserId,
                        ModifiedBy = currentUserId,
                        Status = RecordStatus.Active
                    };
                    await _preventiveMaintenanceRepo.InsertPreventiveMaintenanceChecksAsync(checksRow, transaction).ConfigureAwait(false);
                }

                // OldValue is null on create; NewValue holds only the submitted checks and the due
                // date.
                var auditRecord = new AuditLogRecordsDbo
                {
                    ModuleId = moduleId,
                    EntityId = maintenanceId,
                    OrganisationId = orgId,
                    OldValue = null,
                    NewValue = new
                    {
                        checks = request.Checks,
                        dueDate = request.DueDate
                    },
                    CreatedBy = _currentUserDetails.CurentUserId,
                    CreatedByName = transitionUserAuditLog?.DisplayName,
                    CreatedOn = DateTime.UtcNow,
                    TransitionHistoryData = auditLogTransitionHistory
                };

                await new AuditLogHistoryRepo(_conn).InsertAuditLogRecordAsync(auditRecord);

                // Associations are derived from the submitted checks and written under the same
                // transaction with isUpdate false. A false result rolls back the record and the
                // checks row as well.
                bool moduleAssociationSynced = await ModuleAssociationHelper.SyncAssociationsAsync(
                    _conn, transaction, orgId, moduleId, maintenanceId, request.CategoryId, request.Checks, currentUserId, isUpdate: false).ConfigureAwait(false);
                if (!moduleAssociationSynced)
                {
                    transaction.Rollback();
                    response.Message = "Failed to sync module associations.";
                    return response;
                }

                // Commit happens only after the insert and the association sync have both reported
                // success.
                transaction.Commit();

                response.Status = ResponseStatus.Success;
                response.Message = "Preventive Maintenance created successfully.";
                response.Data = new { Id = maintenanceId };
            }
            catch (Exception ex)
            {
                // Null-conditional because the exception may come before BeginTransaction, when
                // there is nothing to roll back.
                transaction?.Rollback();
                LogError(ex, null, nameof(CreatePreventiveMaintenanceAsync));
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }
            finally
            {
                // Closes the shared connection whether the method returned early, committed or
                // failed; opening an already open connection throws, so the next call on this
                // instance depends on this.
                if (_conn.State == ConnectionState.Open)
                {
                    _conn.Close();
                }
            }

            return response;
        }

        /// <summary>
        /// Fires the requested workflow trigger on the stored record and applies only the fields
        /// the request sets. It then writes an audit record and updates the record, its checks and
        /// its associations in one transaction. Notifications produced by the transition are queued
        /// only after commit. Data returns the Id and the NextUiScreen from the transition result.
        /// </summary>
        public async Task<BaseResponse> UpdatePreventiveMaintenanceByIdAsync(int orgId, int maintenanceId, UpdatePreventiveMaintenanceRequestDto request)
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

                var organisation = await new OrganisationRepo(_conn).GetOrgById(orgId).ConfigureAwait(false);
                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                // The stored record supplies the current state and the creator. It also supplies
                // category, site and due date whenever the request leaves them out.
                var existingMaintenance = await _preventiveMaintenanceRepo.GetPreventiveMaintenanceByIdAsync(orgId, maintenanceId).ConfigureAwait(false);
                if (existingMaintenance == null)
                {
                    response.Message = "Preventive Maintenance not found.";
                    return response;
                }

                var taltetorRepo = new TaltetorRepo(_conn);
                int moduleId = taltetorRepo.GetMimetoModuleIdByModuleName("Preventive Maintenance");

                // A category in the request takes precedence, so a category change is checked
                // against the new category's workflow rules.
                var workflowDimensions = EntityStateWorkflowHandler.GetWorkflowDimensions(request.CategoryId ?? existingMaintenance.CategoryId);
                List<int> userMimetoRoles = new UsersRepo(_conn).GetUserMimetoRoleByUserIdOrgId(_currentUserDetails.CurentUserId, orgId).Where(x => x.MimetoRoleId.HasValue).Select(x => x.MimetoRoleId.Value).ToList();

                // The response object itself is passed in, and on failure it is returned
                // unchanged, so any message for a rejected transition is whatever the handler
                // wrote into it. The record's creator is passed along with the current user and
                // roles.
                var transitionResult = await new EntityStateWorkflowHandler().ExecuteWorkflowTransitionAsync(
                    orgId,
                    moduleId,
                    existingMaintenance.Id,
                    existingMaintenance.MaintenanceState,
                    _currentUserDetails.CurentUserId,
                    userMimetoRoles,
                    existingMaintenance.CreatedBy,
                    request.Trigger,
                    request.Comments,
                    response,
                    null,
                    workflowDimensions,
                    request.ActorContext)
                    .ConfigureAwait(false);
                if (!transitionResult.IsSuccess)
                {
                    return response;
                }
                // A trigger can succeed without moving the record to a new state, so the new state
                // and type are applied only when this flag is set.
                bool isEntityStateChanged = transitionResult.IsEntityStateChanged;
                string newState = transitionResult.NewState;
                int? newStateTypeId = transitionResult.NewStateTypeId;
                string nextUiScreen = transitionResult.NextUiScreen;

                // A state change without a type id cannot be stored, because the type id is read
                // with .Value below.
                if (isEntityStateChanged && !newStateTypeId.HasValue)
                {
                    response.Status = ResponseStatus.Error;
                    response.Message = "An unexpected error occurred.";
                    return response;
                }

                int currentUserId = _currentUserDetails.CurentUserId;
                DateTime utcNow = DateTime.UtcNow;

                // The nullable request fields act as a patch: a null leaves the stored value as it
                // is.
                if (request.SiteId.HasValue)
                {
                    existingMaintenance.SiteId = request.SiteId.Value;
                }

                if (request.CategoryId.HasValue)
                {
                    existingMaintenance.CategoryId = request.CategoryId.Value;
                }

                // Kept before any overwrite so the audit OldValue shows the previous due date.
                var oldDueDate = existingMaintenance.DueDate;
                if (request.DueDate.HasValue)
                {
                    existingMaintenance.DueDate = request.DueDate;
                }

                existingMaintenance.ModifiedOn = utcNow;
                existingMaintenance.ModifiedBy = currentUserId;
                existingMaintenance.MaintenanceState = isEntityStateChanged ? newState : existingMaintenance.MaintenanceState;
                existingMaintenance.MaintenanceStateTypeId = isEntityStateChanged ? newStateTypeId.Value : existingMaintenance.MaintenanceStateTypeId;

                // The previous checks row feeds both the audit OldValue and the existing action
                // history that the new entry is appended to.
                var oldChecksDbo = await _preventiveMaintenanceRepo.GetPreventiveMaintenanceChecksRecordByIdAsync(orgId, maintenanceId).ConfigureAwait(false);

                UsersRepo usersRepo = new UsersRepo(_connectionString);
                UserOrganisationDBO transitionUserAuditLog = await usersRepo.GetUserDetailsAsync(_currentUserDetails.CurentUserId, orgId);

                // Uses the roles already loaded for the transition and keeps the first one, as
                // creation does.
                int? role = userMimetoRoles.Count > 0 ? userMimetoRoles.First() : (int?)null;

                JToken locationFromChecks = GeoHelper.ExtractLocationFromChecks(request.Checks);

                // Records the state after this update under the fixed trigger name "Update",
                // whichever trigger was actually fired.
                AuditLogTransitionHistoryDbo auditLogTransitionHistory = new AuditLogTransitionHistoryDbo
                {
                    StateName = existingMaintenance.MaintenanceState,
                    WorkflowStateId = null,
                    StateTypeId = existingMaintenance.MaintenanceStateTypeId,
                    Trigger = "Update",
                    UserId = _currentUserDetails.CurentUserId,
                    UserName = transitionUserAuditLog?.DisplayName,
                    UserMimetoRoleId = role,
                    TransitionedAt = DateTime.UtcNow,
                    CreatedByPicture = transitionUserAuditLog?.Photo,
                    Location = locationFromChecks,
                };

                // OldValue parses the stored checks string back into JSON, or uses null when none
                // is stored. NewValue holds the request's checks and due date, which are null when
                // not sent.
                var auditRecord = new AuditLogRecordsDbo
                {
                    ModuleId = moduleId,
                    EntityId = maintenanceId,
                    OrganisationId = orgId,
                    OldValue = new
                    {
                        dueDate = oldDueDate,
                        checks = !string.IsNullOrEmpty(oldChecksDbo?.Checks) ? JsonConvert.DeserializeObject<JToken>(oldChecksDbo.Checks) : null
                    },
                    NewValue = new
                    {
                        checks = request.Checks,
                        dueDate = request.DueDate,
                    },
                    CreatedBy = _currentUserDetails.CurentUserId,
                    CreatedByName = transitionUserAuditLog?.DisplayName,
                    CreatedOn = DateTime.UtcNow,
                    TransitionHistoryData = auditLogTransitionHistory
                };

                await new AuditLogHistoryRepo(_conn).InsertAuditLogRecordAsync(auditRecord);

                _conn.Open();
                transaction = _conn.BeginTransaction();
                // 'mimeto' holds the affected-row count; zero or less is treated as a failed
                // update and rolls back.
                int mimeto = await _preventiveMaintenanceRepo.UpdatePreventiveMaintenanceAsync(existingMaintenance, transaction).ConfigureAwait(false);
                if (mimeto <= 0)
                {
                    transaction.Rollback();
                    response.Message = "Failed to update Preventive Maintenance.";
                    return response;
                }

                // When the request carries no checks, the stored checks row and its action history
                // are left untouched.
                if (request.Checks != null)
                {
                    string checksJson = request.Checks.ToString(Newtonsoft.Json.Formatting.None);
                    // The new action entry is appended to the stored history (null if there was no
                    // checks row) and carries the state after this update.
                    string actionChecksJson = ActionChecksHelper.AppendAction(
                        oldChecksDbo?.ActionChecks,
                        request.Checks,
                        null,
                        new ActionCheckEntryDto
                        {
                            UserId = currentUserId,
                            UserName = transitionUserAuditLog?.DisplayName,
                            StateName = existingMaintenance.MaintenanceState,
                            DynamicActor = null,
                            TimestampUtc = utcNow
                        });

                    // Only the modified fields are stamped; the creation fields are not set on
                    // this row.
                    var currentChecksRow = new PreventiveMaintenanceChecksDbo
                    {
                        MaintenanceId = maintenanceId,
                        OrganisationId = orgId,
                        Checks = checksJson,
                        ActionChecks = actionChecksJson,
                        ModifiedOn = utcNow,
                        ModifiedBy = currentUserId,
                        Status = RecordStatus.Active
                    };
                    await _preventiveMaintenanceRepo.UpdatePreventiveMaintenanceChecksAsync(currentChecksRow, transaction).ConfigureAwait(false);
                }

                // Uses the same category fallback as the workflow lookup and passes isUpdate true.
                // It runs even when checks is null.
                bool moduleAssociationSynced = await ModuleAssociationHelper.SyncAssociationsAsync(
                    _conn, transaction, orgId, moduleId, maintenanceId, request.CategoryId ?? existingMaintenance.CategoryId, request.Checks, currentUserId, isUpdate: true).ConfigureAwait(false);
                if (!moduleAssociationSynced)
                {
                    transaction.Rollback();
                    response.Message = "Failed to sync module associations.";
                    return response;
                }

                // The notifications below are built only after commit, so a rolled-back update
                // sends none.
                transaction.Commit();

                // The organisation's email footer is put into the context parameters shared by
                // every notification.
                string emailFooter = Utils.GetValueFromAdditionalSettings(organisation.AdditionalSettings, "emailFooter");
                var contextParams = new Dictionary<string, string>
                {
                    { "preventiveMaintenanceId", maintenanceId.ToString() },
                    { "orgId", orgId.ToString() },
                    { "emailFooter", emailFooter }
                };

                var notifyOrchestratorEvents = new List<NotificationOrchestratorRequestDto>();
                var transitionNotifications = transitionResult.Notifications;
                if (transitionNotifications != null && transitionNotifications.Any())
                {
                    // Each workflow notification becomes one orchestrator request. NotifyUserId is
                    // resolved from the notification, the record creator and the action history as
                    // it stood before this update.
                    notifyOrchestratorEvents.AddRange(
                        transitionNotifications.Select(n => new NotificationOrchestratorRequestDto
                        {
                            TemplateId = n.TemplateId,
                            TargetType = n.TargetType,
                            RecipientScopePolicy = n.RecipientScopePolicy,
                            EntityType = "audit_v2",
                            NotifyUserId = EntityStateWorkflowHandler.ResolveNotifyUserId(n, existingMaintenance.CreatedBy, oldChecksDbo?.ActionChecks),
                            NotifyRoleId = n.NotifyRoleId,
                            NotifyDynamicActor = n.DynamicActorKey,
                            EntityContext = new EntityContextDto
                            {
                                Parameters = contextParams,
                            },
                            ActorContext = request.ActorContext
                        }));
                }

                // Nothing is queued when the transition produced no notifications; the topic name
                // comes from app settings.
                if (notifyOrchestratorEvents.Any())
                {
                    LogInfo($"Pushing PreventiveMaintenance update notification events to NSQ", null, nameof(UpdatePreventiveMaintenanceByIdAsync));
                    var topicName = ConfigurationManager.AppSettings["NOTIFICATIONS_ORCHESTRATOR_TOPIC_NAME"];
                    NsqHelper.AddToNSQ(notifyOrchestratorEvents, topicName);
                }

                response.Status = ResponseStatus.Success;
                response.Message = "Preventive Maintenance updated successfully.";
                // NextUiScreen is taken from the transition result and returned so the caller can
                // move to the screen the workflow selected.
                response.Data = new
                {
                    Id = maintenanceId,
                    NextUiScreen = nextUiScreen,
                };
            }
            catch (Exception ex)
            {
                transaction?.Rollback();
                LogError(ex, null, nameof(UpdatePreventiveMaintenanceByIdAsync));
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
        /// Returns the record with its checks and action history parsed, or Fail with a not-found
        /// message when BuildPreventiveMaintenanceResponseDtoAsync finds nothing.
        /// </summary>
        public async Task<BaseResponse> GetPreventiveMaintenanceByIdAsync(int orgId, int maintenanceId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var dto = await BuildPreventiveMaintenanceResponseDtoAsync(orgId, maintenanceId).ConfigureAwait(false);
                if (dto == null)
                {
                    response.Message = "Preventive Maintenance not found.";
                    return response;
                }

                response.Status = ResponseStatus.Success;
                response.Data = dto;
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(GetPreventiveMaintenanceByIdAsync));
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }

        /// <summary>
        /// Limits categories to those the user can access and can further limit the list to records
        /// pending with the user. It then loads one page and the total count under the same filter,
        /// attaches associations and normalizes the JSON fields of each row.
        /// </summary>
        public async Task<BaseResponse> GetPreventiveMaintenanceListAsync(int orgId, PreventiveMaintenanceFilterParamDto filter)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var taltetorRepo = new TaltetorRepo(_conn);
                int moduleId = taltetorRepo.GetMimetoModuleIdByModuleName("Preventive Maintenance");

                // The caller's CategoryIds is replaced by what ResolveAccessibleModuleTypeIds
                // returns for this user and module, so both the page query and the count use the
                // restricted set.
                filter.CategoryIds = ResolveAccessibleModuleTypeIds(_connectionString, _currentUserDetails.CurentUserId, orgId, moduleId, filter.CategoryIds, true);

                if (filter.ShowPendingWithMe)
                {
                    int currentUserId = _currentUserDetails.CurentUserId;
                    var pendingWithMePreventiveMaintenanceIds = _preventiveMaintenanceRepo.GetPendingWithMePreventiveMaintenanceIds(orgId, moduleId, currentUserId);
                    // An empty result is replaced with a single -1 so the filter still carries a
                    // value. Record ids are positive (the insert treats zero or less as failure),
                    // so -1 matches no record.
                    filter.PendingWithMeIds = pendingWithMePreventiveMaintenanceIds.Any() ? pendingWithMePreventiveMaintenanceIds : new List<int> { -1 };
                }

                var maintenanceList = await _preventiveMaintenanceRepo.GetPreventiveMaintenanceListAsync(orgId, filter).ConfigureAwait(false);
                await AttachAssociatedModulesToPreventiveMaintenanceListAsync(orgId, moduleId, maintenanceList).ConfigureAwait(false);
                // The count runs under the same filter as the page query, including the category
                // and pending restrictions.
                int totalCount = await _preventiveMaintenanceRepo.GetPreventiveMaintenanceCountAsync(orgId, filter).ConfigureAwait(false);

                // Action history, list-page checks and checks are each normalized in place on
                // every row through getter and setter pairs.
                ActionChecksHelper.NormalizeActionChecksOnList(
                    maintenanceList,
                    x => x.ActionChecks,
                    (x, v) => x.ActionChecks = v);

                ListPageChecksHelper.NormalizeListPageChecksOnList(maintenanceList, x => x.ListPageChecks, (x, v) => x.ListPageChecks = v);
                ListPageChecksHelper.NormalizeListPageChecksOnList(maintenanceList, x => x.Checks, (x, v) => x.Checks = v);

                response.Status = ResponseStatus.Success;
                response.Data = new
                {
                    PreventiveMaintenanceRecords = maintenanceList,
                    TotalCount = totalCount
                };
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(GetPreventiveMaintenanceListAsync));
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }

        /// <summary>
        /// Confirms the record exists in the organisation, then deletes it inside a transaction,
        /// passing the current user to the repository. Zero affected rows rolls back and returns
        /// Fail.
        /// </summary>
        public async Task<BaseResponse> DeletePreventiveMaintenanceByIdAsync(int orgId, int maintenanceId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            MySqlTransaction transaction = null;
            try
            {
                // Looked up first, so an unknown id reports not found instead of reaching the
                // write.
                var existingMaintenance = await _preventiveMaintenanceRepo.GetPreventiveMaintenanceByIdAsync(orgId, maintenanceId).ConfigureAwait(false);
                if (existingMaintenance == null)
                {
                    response.Message = "Preventive Maintenance not found.";
                    return response;
                }

                _conn.Open();
                transaction = _conn.BeginTransaction();
                int rowsAffected = await _preventiveMaintenanceRepo.DeletePreventiveMaintenanceAsync(orgId, maintenanceId, _currentUserDetails.CurentUserId, transaction).ConfigureAwait(false);
                if (rowsAffected <= 0)
                {
                    transaction.Rollback();
                    response.Message = "Failed to update Preventive Maintenance.";
                    return response;
                }

                transaction.Commit();
                response.Status = ResponseStatus.Success;
                response.Message = "Preventive Maintenance deleted successfully.";
            }
            catch (Exception ex)
            {
                transaction?.Rollback();
                LogError(ex, null, nameof(DeletePreventiveMaintenanceByIdAsync));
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
        /// Loads every record that matches the filter and converts its times to the organisation's
        /// time zone. It writes the rows through ExcelHelper to a file under the configured exports
        /// folder, uploads that file with AttachmentsHelper.UploadFileToS3 and returns its relative
        /// path.
        /// </summary>
        public async Task<BaseResponse> ExportPreventiveMaintenancesAsync(int orgId, PreventiveMaintenanceFilterParamDto filter)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var organisationRepo = new OrganisationRepo(_conn);
                var organisation = await organisationRepo.GetOrgById(orgId).ConfigureAwait(false);
                if (organisation == null)
                {
                    response.Message = "No Organisation found for given orgId";
                    return response;
                }

                // A null filter becomes an empty one, and paging values are cleared so the export
                // is not restricted to the caller's current page.
                filter = filter ?? new PreventiveMaintenanceFilterParamDto();
                filter.PageNumber = null;
                filter.PageSize = null;

                var taltetorRepo = new TaltetorRepo(_conn);
                int moduleId = taltetorRepo.GetMimetoModuleIdByModuleName("Preventive Maintenance");

                // Category access is restricted the same way as in the list view.
                filter.CategoryIds = ResolveAccessibleModuleTypeIds(_connectionString, _currentUserDetails.CurentUserId, orgId, moduleId, filter.CategoryIds, true);

                var exportData = await _preventiveMaintenanceRepo.GetPreventiveMaintenanceListAsync(orgId, filter).ConfigureAwait(false);
                await AttachAssociatedModulesToPreventiveMaintenanceListAsync(orgId, moduleId, exportData).ConfigureAwait(false);
                // This check comes after association attachment, which returns at once for a null
                // or empty list.
                if (exportData == null || !exportData.Any())
                {
                    response.Message = "Preventive Maintenance not found.";
                    return response;
                }

                // Get base directory from AppSettings
                string baseFolder = ConfigurationManager.AppSettings["PREVENTIVE_MAINTENANCE_EXPORTS_FOLDER"];
                // A missing setting falls back to a fixed relative folder.
                if (string.IsNullOrWhiteSpace(baseFolder))
                {
                    baseFolder = @"attachments\preventive-maintenance\exports"; // default fallback
                }

                // The date format comes from configuration and the time zone from the
                // organisation. The resulting timestamp string is used as the sheet name and, with
                // the extension added, as the file name.
                string dateFormat = ConfigurationManager.AppSettings["EXPORTED_FILE_DATE_FORMAT"];
                var timeZone = organisationRepo.GetTimeZoneByOrgId(orgId);
                var orgTime = TimeConverter.LocalTime(DateTime.UtcNow, timeZone);
                string timestamp = $"{"TELMEVO_PM_"}{orgTime.ToString(dateFormat)}";
                string fileName = $"{timestamp}{".csv"}";

                string relativeFilePath = Path.Combine(baseFolder, fileName);

                // Absolute path for actual writing
                string fullPath = HttpContext.Current.Server.MapPath("~/" + relativeFilePath);

                string directory = Path.GetDirectoryName(fullPath);
                // The folder is created on the first export if it does not exist.
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // Times are converted in memory on the loaded rows, before formatting, so the file
                // shows organisation-local times; nothing is saved back.
                foreach (var item in exportData)
                {
                    item.CreatedOn = TimeConverter.LocalTime(item.CreatedOn, timeZone);
                    item.ModifiedOn = TimeConverter.LocalTime(item.ModifiedOn, timeZone);

                    if (item.DueDate.HasValue)
                    {
                        item.DueDate = TimeConverter.LocalTime(item.DueDate.Value, timeZone);
                    }
                }

                // Builds one DataTable row per record.
                var csv = ConvertPreventiveMaintenanceToDataTable(exportData);

                // The table is written as a single sheet keyed by the timestamp, with an empty
                // dictionary for additional sheets.
                ExcelHelper.WriteMultipleSheetsDataToExcel(new KeyValuePair<string, DataTable>(timestamp, csv), new Dictionary<string, DataTable>(), fullPath);
                AttachmentsHelper.UploadFileToS3(fullPath, relativeFilePath);

                response.Status = ResponseStatus.Success;
                response.Data = new BaseResponseData { ExportResponse = new ExportResponse { FilePath = relativeFilePath } };
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(ExportPreventiveMaintenancesAsync));
                response.Status = ResponseStatus.Error;
                response.Message = "An unexpected error occurred.";
            }

            return response;
        }

        /// <summary>
        /// Checks that the user belongs to the organisation, loads the record and converts its
        /// times to the organisation's time zone. It then renders a PDF through the JsReport path,
        /// or through ExportPreventiveMaintenancePDFHelper when that path does not render. The file
        /// is uploaded and its relative path returned.
        /// </summary>
        public async Task<BaseResponse> ExportPreventiveMaintenancePDFAsync(int orgId, int maintenanceId)
        {
            BaseResponse response = new BaseResponse(ResponseStatus.Fail);
            try
            {
                var organisationRepo = new OrganisationRepo(_conn);
                var associatedOrganisations = organisationRepo.GetAssociatedOrganisation(_currentUserDetails.CurentUserId);
                // A user outside the organisation gets HTTP status 404 with a membership message.
                if (!associatedOrganisations.Contains(orgId))
                {
                    response.Message = "You are not part of the requested organisation";
                    response.HttpStatusCode = 404;
                    return response;
                }

                var maintenance = await BuildPreventiveMaintenanceResponseDtoAsync(orgId, maintenanceId).ConfigureAwait(false);
                if (maintenance == null)
                {
                    response.ErrorCode = ErrorCode.ResourceNotFound;
                    response.HttpStatusCode = 404;
                    return response;
                }

                // Null checks become an empty object, so the payload builders always receive a
                // token; the action history may stay null.
                JToken checksToken = maintenance.Checks ?? new JObject();
                JToken actionChecksToken = maintenance.ActionChecks;
                string timeZone = organisationRepo.GetTimeZoneByOrgId(orgId);
                // Times are converted before either render path runs, so both print
                // organisation-local values.
                maintenance.CreatedOn = TimeConverter.LocalTime(maintenance.CreatedOn, timeZone);
                maintenance.ModifiedOn = TimeConverter.LocalTime(maintenance.ModifiedOn, timeZone);
                if (maintenance.DueDate.HasValue)
                {
                    maintenance.DueDate = TimeConverter.LocalTime(maintenance.DueDate.Value, timeZone);
                }
                var organisation = await organisationRepo.GetOrgById(orgId).ConfigureAwait(false);
                // A missing organisation leaves the banner and name empty instead of failing the
                // export.
                string orgBannerPath = organisation != null ? organisation.OrganisationBanner : string.Empty;
                string organisationName = organisation != null ? organisation.OrganisationName : string.Empty;

                // The organisation's custom module label is used by the fallback renderer, with
                // the standard name when none is set.
                string moduleCustomName = new TaltetorRepo(_conn).GetCustomNameForModuleByModuleName(orgId, "Preventive Maintenance");
                if (string.IsNullOrWhiteSpace(moduleCustomName))
                {
                    moduleCustomName = "Preventive Maintenance";
                }

                string attachmentsFolder = ConfigurationManager.AppSettings["PREVENTIVE_MAINTENANCE_EXPORTS_FOLDER"];
                if (string.IsNullOrWhiteSpace(attachmentsFolder))
                {
                    attachmentsFolder = @"attachments\preventive-maintenance\exports";
                }

                int moduleId = new TaltetorRepo(_conn).GetMimetoModuleIdByModuleName("Preventive Maintenance");

                // Slashes, the default UID separator, are replaced so the UID adds no folder
                // levels when combined into the path. The numeric id is used when the UID is null.
                string safeUid = (maintenance.Uid ?? maintenance.Id.ToString()).Replace('/', '_');
                // The extension comes from per-category configuration. The file name combines the
                // prefix, UID, category name, extension and time zone.
                string fileExtension = await JsReportPdfExportHelper.GetConfiguredFileExtensionAsync(_connectionString, orgId, moduleId, maintenance.CategoryId, null).ConfigureAwait(false);
                string relativePath = Path.Combine(attachmentsFolder, JsReportPdfExportHelper.BuildExportFileName("TELMEVO_PM_", safeUid, maintenance.CategoryName, fileExtension, timeZone));
                string filePath = HttpContext.Current.Server.MapPath(Path.Combine("~", relativePath));
                string directory = Path.GetDirectoryName(filePath);
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // These maps are built before rendering so user ids and associated records
                // referenced in the checks can be shown by name.
                var userIdNameMap = UserAssociationMapBuilder.BuildForConfigChecksToken(checksToken, _connectionString);

                var moduleAssociationNameMap = await ModuleAssociationHelper.GetAssociatedEntityNamesFromChecksAsync(_connectionString, checksToken).ConfigureAwait(false);

                var associatedActionTrackers = await JsReportPdfExportHelper.GetAssociatedActionTrackersAsync(_connectionString, orgId, maintenanceId, moduleId).ConfigureAwait(false);

                // The payload is passed as a factory. It combines the record fields with the
                // normalized checks and action history, applies the associated action trackers and
                // normalizes media URLs. It returns a completed task because all inputs are
                // already loaded. When this call returns false, the fallback renderer writes
                // filePath instead.
                bool renderedViaJsReport = await PdfExportSwitchHelper.TryRenderPdfViaJsReportAsync(
                    _connectionString,
                    orgId,
                    moduleId,
                    maintenance.CategoryId,
                    () =>
                    {
                        // DueDate is empty when unset, all dates use the round-trip "o" format,
                        // and StatusName and MaintenanceState carry the same value.
                        var basePayload = new JObject
                        {
                            ["Id"] = maintenance.Id,
                            ["Uid"] = maintenance.Uid ?? string.Empty,
                            ["OrganisationId"] = orgId,
                            ["OrganisationName"] = organisationName ?? string.Empty,
                            ["OrganisationBanner"] = orgBannerPath ?? string.Empty,
                            ["SiteId"] = maintenance.SiteId,
                            ["SiteName"] = maintenance.SiteName ?? string.Empty,
                            ["CategoryId"] = maintenance.CategoryId,
                            ["CategoryName"] = maintenance.CategoryName ?? string.Empty,
                            ["StatusName"] = maintenance.MaintenanceState ?? string.Empty,
                            ["MaintenanceState"] = maintenance.MaintenanceState ?? string.Empty,
                            ["MaintenanceStateTypeId"] = maintenance.MaintenanceStateTypeId,
                            ["DueDate"] = maintenance.DueDate.HasValue ? maintenance.DueDate.Value.ToString("o") : string.Empty,
                            ["CreatedOn"] = maintenance.CreatedOn.ToString("o"),
                            ["ModifiedOn"] = maintenance.ModifiedOn.ToString("o"),
                            ["CreatedByName"] = maintenance.CreatedByName ?? string.Empty,
                            ["ModifiedByName"] = maintenance.ModifiedByName ?? string.Empty,
                        };
                        var result = JsReportNormaliser.BuildBasePayload(
                            "Preventive Maintenance",
                            basePayload,
                            checksToken,
                            transitionHistoryToken: null,
                            actionChecksToken: actionChecksToken,
                            timeZone: timeZone,
                            userIdNameMap: userIdNameMap,
                            associationNameMapByModuleId: moduleAssociationNameMap);
                        JsReportPdfExportHelper.ApplyAssociatedActionTracker(result, associatedActionTrackers);
                        JsReportNormaliser.NormaliseMediaUrls(result);
                        return System.Threading.Tasks.Task.FromResult(result);
                    },
                    filePath,
                    message => LogInfo(message, null, nameof(ExportPreventiveMaintenancePDFAsync)),
                    exception => LogError(exception, null, nameof(ExportPreventiveMaintenancePDFAsync))).ConfigureAwait(false);

                if (!renderedViaJsReport)
                {
                    ExportPreventiveMaintenancePDFHelper.ExportPreventiveMaintenancePDF(maintenance, organisationName, orgBannerPath, filePath, moduleCustomName, null);
                }
                // The upload runs whichever renderer produced the file.
                AttachmentsHelper.UploadFileToS3(filePath, relativePath);

                response.Data = new BaseResponseData { ExportResponse = new ExportResponse { FilePath = relativePath } };
                response.Status = ResponseStatus.Success;
            }
            catch (Exception ex)
            {
                LogError(ex, null, nameof(ExportPreventiveMaintenancePDFAsync));
                response.Message = "An unexpected error occurred.";
                response.Status = ResponseStatus.Error;
            }

            return response;
        }

        /// <summary>
        /// Checks, in a fixed order, for a positive SiteId, a positive CategoryId, a category valid
        /// for this organisation and module, and a site found for the organisation. It returns the
        /// first failing message, or null when all pass. An invalid category returns the same
        /// message as a missing one.
        /// </summary>
        private async Task<string> ValidateCreateInputAsync(CreatePreventiveMaintenanceRequestDto request, int orgId, int moduleId)
        {
            if (request.SiteId <= 0)
            {
                return "SiteId is Required";
            }

            if (request.CategoryId <= 0)
            {
                return "CategoryId is Required.";
            }

            bool isValidMaintenanceTypeId = await _preventiveMaintenanceRepo.IsValidMaintenanceCategoryIdAsync(orgId, request.CategoryId, moduleId).ConfigureAwait(false);
            if (!isValidMaintenanceTypeId)
            {
                return "CategoryId is Required.";
            }

            var org = new IncidentsRepo(_conn).GetLocationByOrgIdAndId(orgId, request.SiteId);
            if (org == null)
            {
                return "No Site found for the given Id";
            }

            return null;
        }

        /// <summary>
        /// Builds the UID from the organisation's configured attribute list and joins the parts
        /// with the configured separator, "/" by default. It then appends a five-digit serial one
        /// higher than the largest serial already used with that prefix. Throws
        /// InvalidOperationException when the format is missing or empty, or names an unknown
        /// attribute; the caller's catch turns that into an Error response.
        /// </summary>
        private async Task<string> GenerateMaintenanceUidAsync(int orgId, InspectionShortCodesDTO shortCodes)
        {
            OrganisationPreferences multiFlags = await new OrganisationRepo(_conn).GetOrganisationPreferences(orgId).ConfigureAwait(false);
            // PageFlags is a JSON array of objects; the first object that has a
            // PreventiveMaintenanceUIDFormatOptions key holds the format.
            var incidentPageFlags = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(multiFlags.PageFlags);

            var uidFormatRaw = incidentPageFlags.FirstOrDefault(p => p.ContainsKey("PreventiveMaintenanceUIDFormatOptions"));
            if (uidFormatRaw == null)
            {
                throw new InvalidOperationException("PreventiveMaintenanceUIDFormatOptions not found in PageFlags.");
            }

            // Json.NET deserializes a nested object inside Dictionary<string, object> as a
            // JObject, so the value is read that way; any other shape yields null and the
            // configuration is rejected.
            var uidFormat = (uidFormatRaw["PreventiveMaintenanceUIDFormatOptions"] as JObject)?.ToObject<InspectionUIDFormatOptions>();
            if (uidFormat == null || uidFormat.Attributes == null || !uidFormat.Attributes.Any())
            {
                throw new InvalidOperationException("Invalid Preventive Maintenance UID format configuration.");
            }

            var separator = uidFormat.Separator ?? "/";
            var optionalAttributes = uidFormat.OptionalAttributes ?? new List<string>();
            var parts = new List<string>();

            foreach (var attr in uidFormat.Attributes)
            {
                // An empty SiteShortCode is skipped only when it is listed as optional, while an
                // empty category code is skipped whether or not it is listed.
                if (optionalAttributes.Contains(attr))
                {
                    if (attr == "SiteShortCode" && string.IsNullOrEmpty(shortCodes.SiteShortCode)) continue;
                }
                if (attr == "PreventiveMaintenanceTypeShortCode" && string.IsNullOrEmpty(shortCodes.InspectionTypeShortCode)) continue;

                switch (attr)
                {
                    // The serial's position in the attribute list is ignored here; the serial is
                    // always appended as the last part.
                    case "FiveDigitSerialNumber":
                        break;
                    case "OrganisationShortCode":
                        parts.Add(shortCodes.OrganisationShortCode);
                        break;
                    case "SiteShortCode":
                        parts.Add(shortCodes.SiteShortCode);
                        break;
                    case "PreventiveMaintenanceTypeShortCode":
                        parts.Add(shortCodes.InspectionTypeShortCode);
                        break;
                    case "CurrentYear":
                        // The two-digit year is taken from the UTC year string by dropping its
                        // first two characters, so it follows UTC rather than the organisation's
                        // zone.
                        parts.Add(DateTime.UtcNow.Year.ToString().Substring(2));
                        break;
                    case "PM_SSC":
                        parts.Add("PM");
                        break;
                    default:
                        throw new InvalidOperationException($"Unknown Preventive Maintenance UID attribute: {attr}.");
                }
            }

            // Worked example: attributes OrganisationShortCode, SiteShortCode and
            // FiveDigitSerialNumber, with codes ORG and S1, give the prefix ORG/S1. Existing
            // ORG/S1/00007 and ORG/S1/00012 yield 13, so the result is ORG/S1/00013.
            string basePrefix = string.Join(separator, parts);
            var existingUids = await _preventiveMaintenanceRepo.GetExistingPreventiveMaintenanceUidsAsync(orgId).ConfigureAwait(false);

            var numericSuffixes = new List<int>();
            foreach (var uid in existingUids)
            {
                // A UID counts only when it starts with the prefix plus the separator and the
                // whole remainder parses as an int; ORG/S1/X/00003 leaves X/00003 and is ignored.
                if (uid.StartsWith(basePrefix + separator))
                {
                    string suffixPart = uid.Substring((basePrefix + separator).Length);
                    if (int.TryParse(suffixPart, out var num))
                    {
                        numericSuffixes.Add(num);
                    }
                }
            }

            int defaultSerialNumber = 1;
            // With no matching UID the serial starts at 1, giving 00001; D5 pads but does not
            // truncate, so 100000 stays six digits.
            int nextNumber = numericSuffixes.Any() ? numericSuffixes.Max() + 1 : defaultSerialNumber;
            parts.Add(nextNumber.ToString("D5"));

            return string.Join(separator, parts);
        }

        /// <summary>
        /// Creates one text column per export field and one row per record. Created and modified
        /// times are formatted as day-month-year with a 12-hour clock (14:05 shows as 02:05 PM),
        /// and the due date without a time.
        /// </summary>
        private DataTable ConvertPreventiveMaintenanceToDataTable(List<BasePreventiveMaintenanceResponseDto> maintenanceList)
        {
            var dataTable = new DataTable();
            dataTable.Columns.Add("Preventive Maintenance UID");
            dataTable.Columns.Add("Created On");
            dataTable.Columns.Add("Modified On");
            dataTable.Columns.Add("Site");
            dataTable.Columns.Add("Assign To");
            dataTable.Columns.Add("Raised by");
            dataTable.Columns.Add("Category");
            dataTable.Columns.Add("Status");
            dataTable.Columns.Add("Due Date");

            foreach (var item in maintenanceList)
            {
                var row = dataTable.NewRow();
                row["Preventive Maintenance UID"] = item.Uid;
                row["Created On"] = item.CreatedOn.ToString("dd-MMM-yyyy hh:mm tt");
                row["Modified On"] = item.ModifiedOn.ToString("dd-MMM-yyyy hh:mm tt");
                row["Site"] = item.SiteName;
                // Lists the distinct record names of associated entries whose module is Users,
                // joined with commas; the cell is blank when there are none.
                row["Assign To"] = string.Join(", ", item.AssociatedModules?.Where(am => am.ModuleName == "Users")?.Select(am => am.RecordName).Distinct() ?? Enumerable.Empty<string>());
                row["Raised by"] = item.CreatedByName;
                row["Category"] = item.CategoryName;
                row["Status"] = item.MaintenanceState;
                // A missing due date gives an empty cell.
                row["Due Date"] = item.DueDate?.ToString("dd-MMM-yyyy") ?? string.Empty;
                dataTable.Rows.Add(row);
            }

            return dataTable;
        }

        /// <summary>
        /// Loads the detailed record and turns its stored checks and action history, which may
        /// arrive as strings or as other objects, into JTokens. Null or empty values become null
        /// tokens. Returns null when no record matches, so callers can report not found.
        /// </summary>
        private async Task<PreventiveMaintenanceResponseDto> BuildPreventiveMaintenanceResponseDtoAsync(int orgId, int maintenanceId)
        {
            var taltetorRepo = new TaltetorRepo(_conn);
            int moduleId = taltetorRepo.GetMimetoModuleIdByModuleName("Preventive Maintenance");
            var maintenance = await _preventiveMaintenanceRepo.GetPreventiveMaintenanceDetailsByIdAsync(orgId, maintenanceId).ConfigureAwait(false);
            if (maintenance == null)
            {
                return null;
            }

            string checksJson = GetChecksJsonString(maintenance.Checks);
            string actionChecksJson = GetChecksJsonString(maintenance.ActionChecks);

            return new PreventiveMaintenanceResponseDto
            {
                Id = maintenance.Id,
                Uid = maintenance.Uid,
                OrganisationId = maintenance.OrganisationId,
                SiteId = maintenance.SiteId,
                SiteName = maintenance.SiteName,
                CategoryId = maintenance.CategoryId,
                CategoryName = maintenance.CategoryName,
                DueDate = maintenance.DueDate,
                MaintenanceState = maintenance.MaintenanceState,
                MaintenanceStateTypeId = maintenance.MaintenanceStateTypeId,
                CreatedOn = maintenance.CreatedOn,
                ModifiedOn = maintenance.ModifiedOn,
                CreatedBy = maintenance.CreatedBy,
                CreatedByName = maintenance.CreatedByName,
                ModifiedBy = maintenance.ModifiedBy,
                ModifiedByName = maintenance.ModifiedByName,
                Checks = !string.IsNullOrEmpty(checksJson) ? JToken.Parse(checksJson) : null,
                ActionChecks = !string.IsNullOrEmpty(actionChecksJson) ? JToken.Parse(actionChecksJson) : null,
            };
        }

        /// <summary>
        /// Returns a non-empty string as it is; any other non-null value, such as an already parsed
        /// token, goes through ToString. An empty string also goes through ToString and stays
        /// empty, which the caller treats as no data.
        /// </summary>
        private string GetChecksJsonString(object checksValue)
        {
            if (checksValue == null)
            {
                return null;
            }

            var jsonString = checksValue as string;
            return string.IsNullOrEmpty(jsonString) ? checksValue.ToString() : jsonString;
        }
        /// <summary>
        /// Fetches associations for all listed ids in one call, then sets each record's
        /// AssociatedModules, using an empty list for a record with no entry in the map. Returns at
        /// once for a null or empty list.
        /// </summary>
        private async Task AttachAssociatedModulesToPreventiveMaintenanceListAsync(int orgId, int moduleId, List<BasePreventiveMaintenanceResponseDto> maintenanceList)
        {
            if (maintenanceList == null || !maintenanceList.Any()) return;

            var pmIds = maintenanceList.Select(i => i.Id).ToList();

            var associationMap = await ModuleAssociationHelper.GetAssociatedRecordsForListAsync(_connectionString, orgId, moduleId, pmIds, true).ConfigureAwait(false);

            foreach (var pm in maintenanceList)
            {
                if (associationMap.TryGetValue(pm.Id, out var assoc))
                {
                    pm.AssociatedModules = assoc;
                }
                else
                {
                    pm.AssociatedModules = new List<AssociatedModuleRecordDto>();
                }
            }
        }
    }
}
